// 3D版（NyanNyanSaver3D.exe）の代わりに置く簡単な窓です。本物の 3D エンジンのプログラムではありません。
// NekoSaver の Run3DWith が渡す引数を受け取り、--desk の絵があれば主画面いっぱいに映して、受け取った引数を書き込みます。
// キー、クリック、マウスの移動で終了コード 0。知らない引数なら、すぐに終了コード 2。
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        string desk = null;
        foreach (string a in args)
        {
            if (a.StartsWith("--desk=")) desk = a.Substring(7);
            else if (a != "--" && a != "--saver" && !a.StartsWith("--coat=") && !a.StartsWith("--freq=")
                && !a.StartsWith("--size=") && !a.StartsWith("--zukan=")) return 2;
        }
        Image img = desk != null && File.Exists(desk) ? Image.FromFile(desk) : null;
        string text = "3D版の代わり（stand-in）\n" + string.Join("\n", args);
        Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true,
            Bounds = Screen.PrimaryScreen.Bounds, BackColor = Color.Black, Text = "NyanNyanSaver3D" };
        f.Paint += (s, e) =>
        {
            if (img != null) e.Graphics.DrawImage(img, f.ClientRectangle);
            using (Font font = new Font(FontFamily.GenericSansSerif, 20, GraphicsUnit.Pixel))
            using (Brush shade = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            {
                SizeF size = e.Graphics.MeasureString(text, font);
                e.Graphics.FillRectangle(shade, 16, 16, size.Width + 16, size.Height + 16);
                e.Graphics.DrawString(text, font, Brushes.White, 24, 24);
            }
        };
        Point? first = null;
        f.KeyDown += delegate { f.Close(); };
        f.MouseDown += delegate { f.Close(); };
        f.MouseMove += delegate
        {
            Point p = Cursor.Position;
            if (first == null) first = p;
            else if (Math.Abs(p.X - first.Value.X) > 4 || Math.Abs(p.Y - first.Value.Y) > 4) f.Close();
        };
        Application.Run(f);
        return 0;
    }
}
