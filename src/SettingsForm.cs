/*
 * A dialog with five drop-down lists, one per setting, built from parallel arrays of labels, item
 * lists and current values. Each list's selected index is the setting's value, so OK writes the
 * five indexes straight back and saves, while Cancel only closes. The Book button opens a
 * ZukanForm over the data from Zukan.Load.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NekoSaver
{
    /// <summary>設定の窓。五つの設定を選び、OK で保存して閉じ、キャンセルでそのまま閉じます。</summary>
    internal sealed class SettingsForm : Form
    {
        private readonly Settings st;
        internal readonly ComboBox[] Boxes = new ComboBox[5];
        internal readonly Button Ok, Cancel, Book;

        public SettingsForm(Settings st)
        {
            this.st = st;
            Text = "NekoSaver の設定";
            Font = new Font("Yu Gothic UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 260);
            string coats = "";
            // Coat names are joined with | to match the other item strings, then split again
            // below.
            foreach (Coat c in Coat.All) coats += (coats.Length > 0 ? "|" : "") + c.Name;
            string[] labels = { "表示", "毛色", "出てくる頻度", "猫の大きさ", "3D版に渡すデスクトップ" };
            string[] items =
            {
                (File.Exists(Program.Exe3D) ? "3D版（あり）" : "3D版（見つかりません）") + "|2D版",
                coats, "まれ|ふつう|よく", "小さい|ふつう|大きい", "なし|ぼかす|そのまま",
            };
            // Same order as labels and items, and as the Boxes read back in OK.
            int[] values = { st.Mode, st.Coat, st.Frequency, st.Size, st.Desk };
            for (int i = 0; i < 5; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(16, 20 + i * 36), AutoSize = true });
                Boxes[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(190, 16 + i * 36), Width = 230 };
                Boxes[i].Items.AddRange(items[i].Split('|'));
                // Stored values outside a list's range are clamped into it, so the dialog always
                // opens with a valid selection.
                Boxes[i].SelectedIndex = Math.Max(0, Math.Min(Boxes[i].Items.Count - 1, values[i]));
                Controls.Add(Boxes[i]);
            }
            Book = new Button { Text = "図鑑", Location = new Point(16, 214), Size = new Size(90, 30) };
            Ok = new Button { Text = "OK", Location = new Point(230, 214), Size = new Size(90, 30) };
            // The Cancel DialogResult together with CancelButton lets Esc close the dialog without
            // saving.
            Cancel = new Button { Text = "キャンセル", Location = new Point(330, 214), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            Book.Click += delegate { using (ZukanForm zf = new ZukanForm(Zukan.Load(Zukan.FilePath))) zf.ShowDialog(this); };
            Ok.Click += delegate
            {
                st.Mode = Boxes[0].SelectedIndex;
                st.Coat = Boxes[1].SelectedIndex;
                st.Frequency = Boxes[2].SelectedIndex;
                st.Size = Boxes[3].SelectedIndex;
                st.Desk = Boxes[4].SelectedIndex;
                st.Save();
                Close();
            };
            Cancel.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { Book, Ok, Cancel });
            // Enter triggers OK, which saves.
            AcceptButton = Ok;
            CancelButton = Cancel;
        }
    }
}
