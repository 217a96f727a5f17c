/*
 * Helpers shared by the tests: run the built NekoSaver assembly under mono as a separate process
 * and return its exit code, build temp file paths, and count pixels that differ from a background
 * color.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]   // 設定（レジストリ）と画面を共有するため

namespace NekoSaver.Tests
{
    /// <summary>組み立てた NekoSaver.exe を mono で起こし、終わるまで待つ。</summary>
    internal static class Neko
    {
        /// <summary>
        /// The path of the assembly that holds Settings, which the tests launch as the saver.
        /// </summary>
        public static string Exe { get { return typeof(Settings).Assembly.Location; } }

        public static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        public static int Run(string args, int timeoutMs = 120000)
        {
            using (Process p = Start("mono", "\"" + Exe + "\" " + args))
            {
                // On timeout the process is killed and -1 is returned, an exit code no test
                // accepts.
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); return -1; }
                return p.ExitCode;
            }
        }

        public static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "neko_test_" + name); }

        /// <summary>四角の中に bg と違う画素がいくつあるか。</summary>
        public static int Ink(Bitmap b, Rectangle r, Color bg)
        {
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                    if (b.GetPixel(x, y).ToArgb() != bg.ToArgb()) n++;
            return n;
        }
    }
}
