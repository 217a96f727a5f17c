/*
 * Tests when the saver ends. In process, SaverForm.Wakes is checked in full-screen and window
 * modes. Out of process, the exe is started with /s, a key is sent through xdotool, and the saved
 * settings are restored afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace NekoSaver.Tests
{
    public class SaverFormTests
    {
        [Fact]
        public void FullScreenEndsOnAKeyAClickOrALargerMoveAndWindowIgnoresInput()
        {
            using (SaverForm full = new SaverForm(new Rectangle(0, 0, 320, 240), SaverMode.FullScreen, IntPtr.Zero, new Settings(), 1))
            {
                // The first point sets the reference. A move of (3, -2) from it does not wake, a
                // move of 10 pixels down does, and null wakes at once.
                Assert.False(full.Wakes(new Point(100, 100)));
                Assert.False(full.Wakes(new Point(103, 98)));
                Assert.True(full.Wakes(new Point(100, 110)));
                Assert.True(full.Wakes(null));
            }
            using (SaverForm window = new SaverForm(Rectangle.Empty, SaverMode.Window, IntPtr.Zero, new Settings(), 1))
            {
                // In window mode no point, and not null either, ends the saver.
                Assert.False(window.Wakes(new Point(0, 0)));
                Assert.False(window.Wakes(new Point(300, 300)));
                Assert.False(window.Wakes(null));
            }
        }

        [Theory]
        [InlineData(0)]   // 3D版がこの exe の隣に無いので 2D版になる
        [InlineData(1)]
        public void TheSaverIn2DEndsOnAKey(int mode)
        {
            Settings original = Settings.Load();
            bool existed = Settings.KeyExists();
            try
            {
                new Settings { Mode = mode }.Save();
                using (Process p = Neko.Start("mono", "\"" + Neko.Exe + "\" /s"))
                {
                    // The saver must still be running after 6 seconds, so it does not end without
                    // input.
                    Assert.False(p.WaitForExit(6000));
                    Neko.Start("xdotool", "key a").WaitForExit();
                    bool ended = p.WaitForExit(10000);
                    if (!ended) p.Kill();
                    Assert.True(ended);
                }
            }
            finally
            {
                // Puts back the stored settings, or removes the key if there was none before the
                // test.
                if (existed) original.Save(); else Settings.DeleteKey();
            }
        }
    }
}
