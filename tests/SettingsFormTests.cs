/*
 * Tests the settings dialog and the zukan file. Choose opens a SettingsForm, sets its five boxes,
 * clicks one button and reloads the stored settings. The zukan tests check Zukan.Load parsing
 * directly, and run the exe's /zshot and /cshot jobs to check which coat cells show fur color.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace NekoSaver.Tests
{
    public class SettingsFormTests
    {
        private static Settings Choose(Func<SettingsForm, System.Windows.Forms.Button> button)
        {
            using (SettingsForm f = new SettingsForm(Settings.Load()))
            {
                f.Show();
                // The box order matches Mode, Coat, Frequency, Size and Desk, as compared after
                // OK.
                int[] chosen = { 1, 5, 2, 0, 2 };
                for (int i = 0; i < 5; i++) f.Boxes[i].SelectedIndex = chosen[i];
                button(f).PerformClick();
            }
            // Settings are read back only after the form is disposed, so the result shows just
            // what the button stored.
            return Settings.Load();
        }

        [Fact]
        public void OkSavesTheChoicesAndCancelDoesNot()
        {
            Settings original = Settings.Load();
            bool existed = Settings.KeyExists();
            try
            {
                // Saving the defaults first means that, after Cancel, the stored values must still
                // read 0, 0, 1, 1, 1.
                new Settings().Save();
                Settings s = Choose(f => f.Cancel);
                Assert.Equal(new[] { 0, 0, 1, 1, 1 }, new[] { s.Mode, s.Coat, s.Frequency, s.Size, s.Desk });
                s = Choose(f => f.Ok);
                Assert.Equal(new[] { 1, 5, 2, 0, 2 }, new[] { s.Mode, s.Coat, s.Frequency, s.Size, s.Desk });
            }
            finally
            {
                if (existed) original.Save(); else Settings.DeleteKey();
            }
        }

        [Fact]
        public void ZukanLoadSkipsMalformedLinesAndAMissingFileIsEmpty()
        {
            string path = Neko.Temp("zukan.txt");
            // Only "1 3 2025-04-01" and "5 7 2024-12-24" parse. The others fail on field count, a
            // non-number, the slash date format, or an extra fourth field.
            File.WriteAllLines(path, new[] { "1 3 2025-04-01", "bad line", "2 x 2025-01-01", "3 4 2025/01/01", "4 12 2024-12-24 extra", "5 7 2024-12-24" });
            Zukan z = Zukan.Load(path);
            Assert.Equal(new[] { 1, 5 }, z.Met.Keys.OrderBy(k => k));
            Assert.Equal(3, z.Met[1].Count);
            Assert.Equal(new DateTime(2024, 12, 24), z.Met[5].First);
            Assert.Empty(Zukan.Load(Neko.Temp("no_such_zukan.txt")).Met);
        }

        [Fact]
        public void ZshotDrawsMetCoatsAndSilhouettesAndCshotWritesTheWindow()
        {
            string book = Neko.Temp("book.txt"), zshot = Neko.Temp("zshot.png"), cshot = Neko.Temp("cshot.png");
            File.WriteAllLines(book, new[] { "1 3 2025-04-01", "4 12 2024-12-24" });
            // The book file is passed as a second argument, so only coats 1 and 4 count as met.
            Assert.Equal(0, Neko.Run("/zshot \"" + zshot + "\" \"" + book + "\""));
            using (Bitmap b = new Bitmap(zshot))
                for (int i = 0; i < Coat.All.Length; i++)
                {
                    // 枠は 4 列で 198 ずつ、絵は各枠の上 150 px
                    Rectangle cell = new Rectangle(12 + i % 4 * 198, 56 + i / 4 * 218, 190, 150);
                    bool met = i == 1 || i == 4;
                    // The cell area minus its non-fur count gives the number of pixels exactly in
                    // the coat's Fur color, out of 190 * 150 = 28500. Met coats must have more
                    // than 100 such pixels, and darkened silhouettes must not.
                    Assert.True(met == cell.Width * cell.Height - Neko.Ink(b, cell, Coat.All[i].Fur) > 100, "coat " + i);   // 毛の色の画素
                }
            Assert.Equal(0, Neko.Run("/cshot \"" + cshot + "\""));
            Assert.True(File.Exists(cshot));
        }
    }
}
