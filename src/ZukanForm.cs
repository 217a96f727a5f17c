/*
 * Shows a fixed-size window with one cell per coat in Coat.All, four cells to a row, all painted
 * in OnPaint from the Zukan given to the constructor. A coat counts as met when its index is a key
 * of Met. Met coats get their picture, name, count and first date. Others get the same picture
 * drawn through a darkening color matrix, and question marks instead of text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace NekoSaver
{
    /// <summary>猫の図鑑の窓。毛色ごとに一枠：会った猫は絵と名前と回数と日付、まだの猫は黒い影と「？？？」。</summary>
    internal sealed class ZukanForm : Form
    {
        private const int Cols = 4, CellW = 190, CellH = 210;
        private readonly Zukan z;

        public ZukanForm(Zukan z)
        {
            this.z = z;
            Text = "猫の図鑑";
            Font = new Font("Yu Gothic UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(250, 246, 236);
            // The row count is a ceiling division. For 10 coats, (10 + 3) / 4 = 3 rows, so the
            // client area is 16 + 4 * 198 = 808 wide and 60 + 3 * 218 = 714 high.
            ClientSize = new Size(16 + Cols * (CellW + 8), 60 + (Coat.All.Length + Cols - 1) / Cols * (CellH + 8));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int met = 0;
            // Only indexes inside Coat.All are counted, so Met keys outside that range never raise
            // the total.
            for (int i = 0; i < Coat.All.Length; i++) if (z.Met.ContainsKey(i)) met++;
            // 影は、描いた猫の色を全部暗い灰色に置き換えて作る
            ColorMatrix shadow = new ColorMatrix(new[] { new float[5], new float[5], new float[5],
                new float[] { 0, 0, 0, 1, 0 }, new[] { 0.22f, 0.22f, 0.26f, 0, 1 } });
            using (Font big = new Font("Yu Gothic UI", 18, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font small = new Font("Yu Gothic UI", 13, GraphicsUnit.Pixel))
            using (ImageAttributes dark = new ImageAttributes())
            {
                // The matrix zeroes every color channel and then adds a fixed gray, while the
                // alpha row passes alpha through unchanged. Opaque cat pixels become one flat dark
                // tone, and transparent pixels stay transparent, so only the outline shows.
                dark.SetColorMatrix(shadow);
                g.DrawString("出会った猫 " + met + " / " + Coat.All.Length, big, Brushes.Black, 14, 16);
                for (int i = 0; i < Coat.All.Length; i++)
                {
                    // For example, i = 5 is column 1 of row 1, giving x = 12 + 198 = 210 and y =
                    // 56 + 218 = 274.
                    int x = 12 + i % Cols * (CellW + 8), y = 56 + i / Cols * (CellH + 8);
                    g.FillRectangle(Brushes.White, x, y, CellW, CellH);
                    g.DrawRectangle(Pens.Tan, x, y, CellW, CellH);
                    Zukan.Entry en;
                    bool known = z.Met.TryGetValue(i, out en);
                    // A new bitmap starts fully transparent, so the shadow matrix darkens only
                    // what the cat drew, not the cell's white background.
                    using (Bitmap b = new Bitmap(CellW, 150))
                    {
                        using (Graphics cg = Graphics.FromImage(b))
                            Cat.Demo(CellW / 2 - 8, 140, 1, i, 1.0, Poses.Sit, 0.6).Draw(cg, small);
                        if (known) g.DrawImage(b, x, y);
                        else g.DrawImage(b, new Rectangle(x, y, CellW, 150), 0, 0, CellW, 150, GraphicsUnit.Pixel, dark);
                    }
                    // en is only read when known is true, because TryGetValue leaves it null for a
                    // coat that has not been met.
                    string text = known ? Coat.All[i].Name + "\n会った回数 " + en.Count + " 回\n初めて " + en.First.ToString("yyyy/MM/dd") : "？？？";
                    g.DrawString(text, small, Brushes.Black, x + 10, y + 146);
                }
            }
        }
    }
}
