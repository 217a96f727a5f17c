/*
 * Five integer settings kept as DWORD values under one key in HKEY_CURRENT_USER. Load starts from
 * the field defaults and overwrites only the values that exist and are DWORDs; Save writes all
 * five. Values are not range-checked here.
 */
using Microsoft.Win32;

namespace NekoSaver
{
    /// <summary>
    /// 設定。HKCU\Software\NekoSaver に DWORD で 5 つ置きます。キーや値が無ければ既定のまま。
    /// </summary>
    internal sealed class Settings
    {
        private const string KeyPath = @"Software\NekoSaver";

        public int Mode = 0;       // 0 = 3D版があれば3D版、1 = 2D版
        public int Coat = 0;       // 毛色（Coat.All の番号）
        public int Frequency = 1;  // 出てくる頻度：0 まれ、1 ふつう、2 よく
        public int Size = 1;       // 猫の大きさ：0 小、1 ふつう、2 大
        public int Desk = 1;       // 3D版へ渡すデスクトップの絵：0 なし、1 ぼかす、2 そのまま

        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                // If the key does not exist, the defaults are returned.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    if (rk == null) return s;
                    s.Mode = Read(rk, "Mode", s.Mode);
                    s.Coat = Read(rk, "Coat", s.Coat);
                    s.Frequency = Read(rk, "Frequency", s.Frequency);
                    s.Size = Read(rk, "Size", s.Size);
                    s.Desk = Read(rk, "Desk", s.Desk);
                }
            }
            catch { }
            // Any registry error is ignored, and the values read before it are kept.
            return s;
        }

        private static int Read(RegistryKey rk, string name, int def)
        {
            object v = rk.GetValue(name);
            // Only a DWORD reads back as int; values of any other kind keep the default.
            return v is int ? (int)v : def;
        }

        public void Save()
        {
            // Creates the key if it does not exist yet.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                rk.SetValue("Mode", Mode, RegistryValueKind.DWord);
                rk.SetValue("Coat", Coat, RegistryValueKind.DWord);
                rk.SetValue("Frequency", Frequency, RegistryValueKind.DWord);
                rk.SetValue("Size", Size, RegistryValueKind.DWord);
                rk.SetValue("Desk", Desk, RegistryValueKind.DWord);
            }
        }

        public static bool KeyExists()
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(KeyPath)) return rk != null;
        }

        public static void DeleteKey()
        {
            // false means no error is raised when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }
    }
}
