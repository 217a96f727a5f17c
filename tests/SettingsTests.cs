/*
 * Checks that saved settings load back unchanged and that a missing key gives the defaults. The
 * stored settings are put back in the finally block, or the key is removed if none existed before.
 */
using Xunit;

namespace NekoSaver.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedValuesLoadBackAndAMissingKeyGivesTheDefaults()
        {
            Settings original = Settings.Load();
            bool existed = Settings.KeyExists();
            try
            {
                // Deleting the key first makes the defaults come from a missing key rather than
                // from leftover values.
                Settings.DeleteKey();
                Assert.False(Settings.KeyExists());
                Settings d = Settings.Load();
                Assert.Equal(new[] { 0, 0, 1, 1, 1 }, new[] { d.Mode, d.Coat, d.Frequency, d.Size, d.Desk });

                new Settings { Mode = 1, Coat = 3, Frequency = 2, Size = 0, Desk = 2 }.Save();
                Settings back = Settings.Load();
                Assert.Equal(new[] { 1, 3, 2, 0, 2 }, new[] { back.Mode, back.Coat, back.Frequency, back.Size, back.Desk });
            }
            finally
            {
                if (existed) original.Save(); else Settings.DeleteKey();
            }
        }
    }
}
