/*
 * Dispatches the screensaver's command-line modes: full-screen, embedded preview, windowed,
 * settings dialog, and developer modes that write rendered scenes, sheets, timings or a self-test
 * to files. For "/s" with Mode 0 it first tries to launch a separate 3D executable beside this one
 * and falls back to 2D SaverForms when that launch is missing or fails quickly. An optional
 * desktop picture is passed along: a direct screen copy on the "Default" desktop, or a background
 * thread that switches to that desktop and paints the wallpaper and visible windows. Logging and
 * screenshots happen only when a "Debug" registry value exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NekoSaver
{
    /// <summary>
    /// Every member is static; the Win32 declarations below serve the preview embedding, the
    /// desktop-name lookup and the desktop compositing, and the rest are the per-mode handlers
    /// called from Main.
    /// </summary>
    internal static class Program
    {
        // ---- プレビュー用（設定画面の小窓へ埋め込む） ----
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        /// <summary>
        /// SetParent, GetWindowLong and SetWindowLong are used together by RunPreview to move the
        /// saver form into the host window given on the command line.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
        /// <summary>
        /// Sequential layout of four ints matches the Win32 RECT, so it can be filled through the
        /// out parameters of GetClientRect, GetWindowRect and DwmGetWindowAttribute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        private const int GWL_STYLE = -16;
        /// <summary>
        /// OR-ed into the window style in RunPreview so the re-parented form behaves as a child of
        /// the host window.
        /// </summary>
        private const int WS_CHILD = 0x40000000;

        // ---- 今のデスクトップの名前 ----
        [DllImport("user32.dll")] private static extern IntPtr GetThreadDesktop(uint threadId);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        /// <summary>
        /// The length argument is in bytes, which is why DesktopName passes twice the StringBuilder
        /// capacity.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr obj, int index,
            StringBuilder info, int length, out int needed);

        // ---- デスクトップの合成：壁紙と各ウィンドウを描き重ねる ----
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenDesktop(string name, uint flags, bool inherit, uint access);
        /// <summary>
        /// SetLastError is set so ComposeDefaultDesktop can log Marshal.GetLastWin32Error when
        /// switching desktops fails.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetThreadDesktop(IntPtr desk);
        [DllImport("user32.dll")] private static extern bool CloseDesktop(IntPtr desk);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int count);
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT rect, int size);
        /// <summary>
        /// A second binding of the same DWM function that reads the attribute into an int instead
        /// of a RECT; DrawWindow uses it for the value stored in cloaked.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        private static extern int DwmGetWindowAttributeInt(IntPtr hWnd, int attr, out int value, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(uint action, uint param, StringBuilder buf, uint winIni);
        /// <summary>
        /// Callback type for EnumWindows; returning true keeps the enumeration going.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        /// <summary>
        /// Windows Forms needs the main thread to be STA.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Wrapped in try so a failing call does not stop startup; as a DPI-aware process,
            // Screen bounds and CopyFromScreen work in physical pixels.
            try { SetProcessDPIAware(); } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Trimmed and lowercased so "/S" and "/s" match; with no arguments the mode is "/c",
            // which matches no branch and so opens the settings dialog.
            string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "/c";
            string rest = null;
            int colon = mode.IndexOf(':');
            // A value can follow a colon in the same argument, e.g. "/P:1234" gives mode "/p" and
            // rest "1234"; rest is cut from the lowercased string, so it is lowercase too.
            if (colon > 0) { rest = mode.Substring(colon + 1); mode = mode.Substring(0, colon); }
            else if (args.Length > 1) rest = args[1];
            // Settings are read once and the same object is handed to whichever mode runs.
            Settings st = Settings.Load();

            if (mode == "/s")
            {
                // Mode が 0 なら3D版を起こし、起こせない・すぐ失敗した時は2D版に落ちる。
                if (st.Mode != 0 || !Run3D(st)) RunFullScreen(st);
            }
            else if (mode == "/p")
            {
                // The host window handle arrives as a decimal number; if it is missing or not
                // numeric, nothing is shown and the process ends.
                long h;
                if (rest != null && long.TryParse(rest, out h)) RunPreview(new IntPtr(h), st);
            }
            else if (mode == "/w") Application.Run(new SaverForm(Rectangle.Empty, SaverMode.Window, IntPtr.Zero, st, Environment.TickCount));
            else if (mode == "/snap") Snapshot(rest ?? "neko_snapshot.png");
            else if (mode == "/sim") Simulate(rest ?? "neko_sim.png");
            else if (mode == "/episodes") EpisodeSheet(rest ?? "neko_episodes.png");
            else if (mode == "/poses") PoseSheet(rest ?? "neko_poses.png");
            else if (mode == "/cshot") SettingsShot(rest ?? "neko_settings.png");
            else if (mode == "/zshot") ZukanShot(rest ?? "neko_zukan.png", args.Length > 2 ? args[2] : Zukan.FilePath);
            else if (mode == "/perf") Perf(rest ?? "neko_perf.txt");
            else if (mode == "/selftest") SelfTest(rest ?? "neko_selftest.txt");
            else if (mode == "/deskcompose")
            {
                // 既定のデスクトップを合成して保存する（別スレッドで）。
                string outPath = rest ?? "neko_desk_compose.png";
                // ComposeDesk switches the calling thread's desktop, so it runs on its own thread;
                // Join makes Main wait until the file is written or the attempt is logged as
                // failed.
                Thread ct = new Thread(delegate() { ComposeDesk(false, outPath); });
                ct.Start(); ct.Join();
            }
            else if (mode == "/deskshot")
            {
                // 画面を撮ってぼかした画像と、結果のテキストを書き出す。
                string dp = CaptureDesk(true, rest ?? "neko_desk.png");
                // Writes OK or NG plus the primary screen bounds to a text file next to the image;
                // NG means CaptureDesk returned null.
                File.WriteAllText((rest ?? "neko_desk.png") + ".txt", (dp == null ? "NG" : "OK") + " "
                    + Screen.PrimaryScreen.Bounds);
            }
            else if (mode == "/a") { /* 何もしない */ }
            else Application.Run(new SettingsForm(st));
        }

        // ------------------------------------------------------------
        //  全画面
        // ------------------------------------------------------------
        private static void RunFullScreen(Settings st)
        {
            // Each screen gets a different seed, spaced by 977: with two screens the seeds are
            // TickCount and TickCount + 977.
            int seed = 0;
            foreach (Screen s in Screen.AllScreens)
            {
                SaverForm f = new SaverForm(s.Bounds, SaverMode.FullScreen, IntPtr.Zero, st, Environment.TickCount + seed++ * 977);
                f.Show();
            }
            // The loop has no main form, so it keeps running until Application.Exit or ExitThread
            // is called; closing one form does not end it by itself.
            Application.Run();
        }

        // ------------------------------------------------------------
        //  3D版：この exe の隣に置いてあるのを起こします
        // ------------------------------------------------------------
        /// <summary>3D版の実行ファイル。</summary>
        public static string Exe3D
        {
            // Built from the application base directory, so the lookup does not depend on the
            // current working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NyanNyanSaver3D.exe"); }
        }

        private static bool Run3D(Settings st)
        {
            // Returning false makes Main fall back to RunFullScreen.
            if (!File.Exists(Exe3D)) return false;

            // デスクトップの絵を3D版へ渡す（Desk が 1 ならぼかす）。
            string desk = null; Thread deskJob = null;
            // Desk 0 means no desktop picture, 1 means a blurred one, and any other nonzero value
            // an unblurred one.
            if (st.Desk != 0)
            {
                string dn = DesktopName();
                bool blur = st.Desk == 1;
                // The name comparison ignores case; only on this desktop is the current screen
                // copied directly with CopyFromScreen.
                if (dn.Equals("Default", StringComparison.OrdinalIgnoreCase))
                {
                    desk = CaptureDesk(blur, null);
                }
                else if (!ScreenSaverIsSecure())
                {
                    // 別のデスクトップにいる時は、既定のデスクトップを裏のスレッドで合成する。
                    string path = DeskPath(); desk = path;
                    deskJob = new Thread(delegate() { ComposeDesk(blur, path); });
                    deskJob.IsBackground = true; deskJob.Start();
                }
                else
                {
                    // On a secure screensaver desk stays null, so no --desk argument is added and
                    // nothing is composed.
                    DebugLog("secure screensaver: 表計算を映す");
                }
            }
            // Run3DWith blocks until the 3D process ends; the finally block runs whether it
            // returns or throws.
            try { return Run3DWith(st, desk); }
            finally
            {
                // Waits up to 3 s for the compose thread; as a background thread it cannot keep
                // the process alive if it is still running afterwards.
                if (deskJob != null) deskJob.Join(3000);   // 合成が終わるのを少し待つ
                // Each delete has its own try, so a failure on the picture does not skip removing
                // a leftover ".part" file.
                if (desk != null) { try { File.Delete(desk); } catch {} try { File.Delete(desk + ".part"); } catch {} }
            }
        }

        /// <summary>スクリーンセーバーの「再開時にログオン画面に戻る」（ScreenSaverIsSecure=1）が有効か。ポリシーを先に見る。</summary>
        private static bool ScreenSaverIsSecure()
        {
            // The policy key is checked first, so a policy value wins over the user's own setting;
            // the first key holding a string value decides the result.
            string[] keys = { "Software\\Policies\\Microsoft\\Windows\\Control Panel\\Desktop", "Control Panel\\Desktop" };
            foreach (string k in keys)
            {
                try
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(k))
                    {
                        // The "as string" cast turns a missing or non-string value into null, and
                        // the search moves on to the next key.
                        string v = rk == null ? null : rk.GetValue("ScreenSaverIsSecure") as string;
                        if (v != null) return v.Trim() == "1";
                    }
                }
                catch { }
            }
            // When neither key has a string value, the screensaver is treated as not secure.
            return false;
        }

        /// <summary>
        /// 絵のしまい場（%TEMP%\NekoSaver\desk_{pid}.png）を決めて、前の残りを消します。
        /// </summary>
        private static string DeskPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "NekoSaver");
            Directory.CreateDirectory(dir);
            // Every earlier "desk_*" file, including ".part" leftovers, is removed before a new
            // name is built from this process id, e.g. id 4120 gives desk_4120.png.
            foreach (string f in Directory.GetFiles(dir, "desk_*"))
                try { File.Delete(f); } catch { }
            return Path.Combine(dir, "desk_" + Process.GetCurrentProcess().Id + ".png");
        }

        /// <summary>
        /// 絵を .part に書いてから置き換えます。
        /// </summary>
        private static void SaveDesk(Bitmap full, bool blur, string path)
        {
            // Both branches write the ".part" name first; the final path is replaced only at the
            // end.
            string part = path + ".part";
            if (!blur)
            {
                full.Save(part, ImageFormat.Png);
            }
            else
            {
                // ぼかしは幅160に縮めて作る。
                int w = 160, h = Math.Max(1, full.Height * w / Math.Max(1, full.Width));
                using (Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(full, new Rectangle(0, 0, w, h));
                    }
                    b.Save(part, ImageFormat.Png);
                }
            }
            // File.Move throws if the target exists, so an older picture at the same path is
            // deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }

        /// <summary>
        /// 既定のデスクトップを合成して保存します。
        /// </summary>
        private static void ComposeDesk(bool blur, string path)
        {
            try
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                Bitmap full = ComposeDefaultDesktop(screen);
                // Null means the Default desktop could not be opened or switched to; the reason is
                // already logged and no file is written.
                if (full == null) return;
                // The using disposes the bitmap even when SaveDesk throws; any exception only ends
                // up in the debug log.
                using (full) SaveDesk(full, blur, path);
                DebugLog("compose saved " + path);
            }
            catch (Exception ex) { DebugLog("compose NG " + ex.Message); }
        }

        /// <summary>
        /// 既定（Default）のデスクトップへ移り、壁紙と見えている窓を描き重ねた絵を作ります。
        /// </summary>
        private static Bitmap ComposeDefaultDesktop(Rectangle screen)
        {
            // The thread's current desktop is saved so the finally block can switch back to it
            // after drawing.
            IntPtr orig = GetThreadDesktop(GetCurrentThreadId());
            IntPtr def = OpenDesktop("Default", 0, false, 0x02000000); // MAXIMUM_ALLOWED
            if (def == IntPtr.Zero) { DebugLog("OpenDesktop NG " + Marshal.GetLastWin32Error()); return null; }
            // The finally restores the original desktop and closes the handle on every path,
            // including the early null return.
            try
            {
                if (!SetThreadDesktop(def))
                {
                    DebugLog("SetThreadDesktop NG " + Marshal.GetLastWin32Error()); return null;
                }
                // Format32bppRgb has no alpha, so the composite is fully opaque.
                Bitmap bmp = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppRgb);
                using (Graphics cg = Graphics.FromImage(bmp))
                {
                    // This colour stays visible wherever neither the wallpaper nor a window is
                    // drawn.
                    cg.Clear(Color.FromArgb(20, 22, 28));
                    DrawWallpaper(cg, screen);
                    List<IntPtr> wins = new List<IntPtr>();
                    // The callback collects every top-level window handle without filtering;
                    // DrawWindow decides later what is drawn.
                    EnumWindowsProc proc = delegate(IntPtr h, IntPtr l) { wins.Add(h); return true; };
                    EnumWindows(proc, IntPtr.Zero);
                    // Keeps the delegate reachable until EnumWindows has returned, so the
                    // collector cannot reclaim it during the native callbacks.
                    GC.KeepAlive(proc);
                    int drawn = 0;
                    // Walking the list backward paints the last-listed windows first, so windows
                    // listed earlier are drawn over them.
                    for (int i = wins.Count - 1; i >= 0; i--)   // 先に並べたものほど手前です
                        if (DrawWindow(cg, wins[i], screen)) drawn++;
                    DebugLog("compose windows=" + wins.Count + " drawn=" + drawn + " from " + DesktopName());
                }
                // The bitmap is returned undisposed; ComposeDesk owns it and disposes it after
                // saving.
                return bmp;
            }
            finally { SetThreadDesktop(orig); CloseDesktop(def); }
        }

        private static void DrawWallpaper(Graphics g, Rectangle screen)
        {
            try
            {
                // 520 characters of room; the capacity is passed as the buffer size to
                // SystemParametersInfo.
                StringBuilder sb = new StringBuilder(520);
                if (!SystemParametersInfo(0x0073, (uint)sb.Capacity, sb, 0)) return; // SPI_GETDESKWALLPAPER
                string file = sb.ToString();
                // An empty result or a path that no longer exists leaves only the background
                // colour.
                if (file.Length == 0 || !File.Exists(file)) return;
                using (Image img = Image.FromFile(file))
                {
                    // Taking the larger ratio makes the image cover the screen and be cropped,
                    // centred: a 1600x1200 image on 1920x1080 gets max(1.2, 0.9) = 1.2, so
                    // 1920x1440 drawn at y = -180.
                    float scale = Math.Max((float)screen.Width / img.Width, (float)screen.Height / img.Height);
                    int w = (int)(img.Width * scale), h = (int)(img.Height * scale);
                    g.DrawImage(img, (screen.Width - w) / 2, (screen.Height - h) / 2, w, h);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the window was actually painted into g; every skipped case
        /// returns false.
        /// </summary>
        private static bool DrawWindow(Graphics g, IntPtr h, Rectangle screen)
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return false;
            int cloaked;
            // Only a successful call (return 0) with a nonzero value skips the window; if the call
            // fails the window is still drawn.
            if (DwmGetWindowAttributeInt(h, 14, out cloaked, 4) == 0 && cloaked != 0) return false;
            StringBuilder cls = new StringBuilder(256);
            GetClassName(h, cls, cls.Capacity);
            string c = cls.ToString();
            if (c == "Progman" || c == "WorkerW") return false;            // 壁紙の窓は描かない（壁紙は別に描く）
            if ((GetWindowLong(h, -20) & 0x20) != 0) return false;             // WS_EX_TRANSPARENT
            RECT r;
            if (!GetWindowRect(h, out r)) return false;
            // H is the window height; the capital letter keeps it apart from the handle parameter
            // h.
            int w = r.Right - r.Left, H = r.Bottom - r.Top;
            // Windows under 16 px or over 16384 px on either side are skipped before any bitmap is
            // allocated.
            if (w < 16 || H < 16 || w > 16384 || H > 16384) return false;
            RECT vis;
            // Attribute 9 is read into vis; when the call fails, the window rectangle r is used
            // instead.
            if (DwmGetWindowAttribute(h, 9, out vis, Marshal.SizeOf(typeof(RECT))) != 0) vis = r;
            Rectangle drawn = Rectangle.Intersect(Rectangle.FromLTRB(vis.Left, vis.Top, vis.Right, vis.Bottom), screen);
            // Windows with under 8 px visible on the screen in either direction are skipped.
            if (drawn.Width < 8 || drawn.Height < 8) return false;
            // Sized to the whole window rectangle, since PrintWindow paints the full window into
            // the DC.
            using (Bitmap wb = new Bitmap(w, H, PixelFormat.Format32bppRgb))
            {
                // PrintWindow には PW_RENDERFULLCONTENT (2) を渡します。
                using (Graphics g2 = Graphics.FromImage(wb))
                {
                    // The HDC is released in finally even if PrintWindow throws, and before g2 is
                    // disposed, since the Graphics cannot be used while the HDC is held.
                    IntPtr hdc = g2.GetHdc();
                    bool ok;
                    try { ok = PrintWindow(h, hdc, 2); }
                    finally { g2.ReleaseHdc(hdc); }
                    if (!ok) return false;
                }
                // Source offsets are relative to the window's own top-left: a window with r.Left =
                // -100 and drawn.X = 0 gives src.X = 100, cutting off the off-screen part.
                Rectangle src = new Rectangle(drawn.X - r.Left, drawn.Y - r.Top, drawn.Width, drawn.Height);
                // The destination subtracts the screen origin so screen coordinates map onto the
                // bitmap's pixels.
                g.DrawImage(wb, new Rectangle(drawn.X - screen.X, drawn.Y - screen.Y, drawn.Width, drawn.Height),
                    src, GraphicsUnit.Pixel);
            }
            return true;
        }

        /// <summary>今のスレッドのデスクトップの名前（取れなければ "?"）。</summary>
        public static string DesktopName()
        {
            try
            {
                StringBuilder sb = new StringBuilder(256);
                int needed;
                // Index 2 is requested with a byte length of Capacity * 2 = 512 for 256 UTF-16
                // characters; a failed call gives "?".
                if (!GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()), 2, sb, sb.Capacity * 2, out needed))
                    return "?";
                return sb.ToString();
            }
            catch { return "?"; }
        }

        /// <summary>
        /// HKCU\Software\NekoSaver にあるデバッグ用の値。
        /// </summary>
        private static string DebugValue(string name)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\NekoSaver"))
                    return rk == null ? null : rk.GetValue(name) as string;
            }
            catch { return null; }
        }

        public static void DebugLog(string line)
        {
            // The registry is read on every call, so setting or removing "Debug" takes effect at
            // the next log line; any string value enables logging.
            if (DebugValue("Debug") == null) return;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "NekoSaver");
                Directory.CreateDirectory(dir);
                // Only the time of day is written, with milliseconds, one line per call appended.
                File.AppendAllText(Path.Combine(dir, "debug.txt"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
            catch { }
        }

        private static void DebugShot(string name)
        {
            try
            {
                Rectangle b = Screen.PrimaryScreen.Bounds;
                using (Bitmap bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    // Saved at a third of the size, e.g. 1920x1080 gives 640x360; it relies on the
                    // NekoSaver temp folder existing, which DebugLog creates earlier in Run3DWith
                    // when debugging is on, and any error is only logged.
                    using (Bitmap small = new Bitmap(bmp, new Size(b.Width / 3, b.Height / 3)))
                        small.Save(Path.Combine(Path.GetTempPath(), "NekoSaver", name), ImageFormat.Png);
                }
                DebugLog("shot " + name + " OK");
            }
            catch (Exception ex) { DebugLog("shot " + name + " NG " + ex.Message); }
        }

        /// <summary>
        /// 3D版を起こし、終わるか覆いの窓が閉じられるまで待ちます。起こせない・すぐ失敗した時は false。
        /// </summary>
        private static bool Run3DWith(Settings st, string desk)
        {
            // The start time drives the quick-failure rule at the end of this method.
            DateTime started = DateTime.UtcNow;
            bool debug = DebugValue("Debug") != null;
            Process proc;
            try
            {
                // The environment variable replaces the whole default argument string; the --desk
                // and --zukan arguments are still appended, and Extra3DArgs is put in front.
                string cmd = Environment.GetEnvironmentVariable("NEKOSAVER_3D_ARGS")
                    ?? string.Format("-- --saver --coat={0} --freq={1} --size={2}", st.Coat, st.Frequency, st.Size);
                // The path is quoted so spaces in the temp folder do not split it.
                if (desk != null) cmd += " --desk=\"" + desk + "\"";
                cmd += " --zukan=\"" + Zukan.FilePath + "\"";
                string extra = DebugValue("Extra3DArgs");
                if (extra != null) cmd = extra + " " + cmd;
                DebugLog("desktop=" + DesktopName() + " args=" + cmd);
                ProcessStartInfo psi = new ProcessStartInfo(Exe3D, cmd);
                // Without shell execute the executable is started directly, with its own folder as
                // working directory.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(Exe3D);
                proc = Process.Start(psi);
            }
            catch (Exception ex) { DebugLog("start NG " + ex.Message); return false; }

            // 主画面以外は覆いの窓で隠す。
            List<CoverForm> covers = new List<CoverForm>();
            // Only non-primary screens get a cover window; the primary screen is left uncovered.
            foreach (Screen s in Screen.AllScreens)
                if (!s.Primary) covers.Add(new CoverForm(s.Bounds));
            // An ApplicationContext without a main form, so the message loop ends only through the
            // ExitThread call in the poll timer.
            ApplicationContext ctx = new ApplicationContext();
            System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
            poll.Interval = 200;
            // Checked every 200 ms on the UI thread: the loop ends when the 3D process has exited
            // or any cover reports Quit.
            poll.Tick += delegate(object sender, EventArgs e)
            {
                bool done = proc.HasExited;
                foreach (CoverForm cf in covers)
                    if (cf.Quit) done = true;
                if (done) { poll.Stop(); ctx.ExitThread(); }
            };
            foreach (CoverForm cf in covers) cf.Show();
            poll.Start();
            // With debugging on, screenshots are taken at 2, 5, 8 and 16 seconds, after which the
            // timer stops.
            if (debug)
            {
                System.Windows.Forms.Timer shots = new System.Windows.Forms.Timer();
                shots.Interval = 1000;
                int sec = 0;
                shots.Tick += delegate(object sender, EventArgs e)
                {
                    sec++;
                    if (sec == 2 || sec == 5 || sec == 8 || sec == 16) DebugShot("debug_" + sec + ".png");
                    if (sec >= 16) shots.Stop();
                };
                shots.Start();
            }
            // Blocks here until the poll timer calls ExitThread.
            Application.Run(ctx);
            DebugLog("end exited=" + proc.HasExited + (proc.HasExited ? " code=" + proc.ExitCode : "")
                + " after " + (DateTime.UtcNow - started).TotalSeconds.ToString("0.0") + "s");
            foreach (CoverForm cf in covers) cf.Close();
            // A still-running process means a cover ended the loop; it is killed and true is
            // returned, so no 2D fallback starts.
            if (!proc.HasExited)
            {
                try { proc.Kill(); } catch { }
                return true;
            }
            // A nonzero exit code within 5 s returns false and Main starts the 2D version: exiting
            // with code 1 after 2.3 s gives false, after 7 s gives true; exit code 0 always gives
            // true.
            if (proc.ExitCode != 0) return (DateTime.UtcNow - started).TotalSeconds >= 5;   // すぐ失敗したら2D版へ
            return true;
        }

        /// <summary>
        /// 主画面を撮って保存し、保存先を返します（失敗時は null）。
        /// </summary>
        public static string CaptureDesk(bool blur, string path)
        {
            try
            {
                Rectangle b = Screen.PrimaryScreen.Bounds;
                // With no path the picture goes to the per-process temp name, and older desk files
                // are cleared first.
                if (path == null) path = DeskPath();
                using (Bitmap bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                    DebugLog("desk capture " + b + " on " + DesktopName());
                    SaveDesk(bmp, blur, path);
                }
                return path;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------
        //  プレビュー（設定の小さな窓の中）
        // ------------------------------------------------------------
        private static void RunPreview(IntPtr parent, Settings st)
        {
            RECT rc;
            // The saver form is sized to the host window's client area.
            GetClientRect(parent, out rc);
            Size size = new Size(rc.Right - rc.Left, rc.Bottom - rc.Top);
            SaverForm f = new SaverForm(new Rectangle(Point.Empty, size), SaverMode.Preview, parent, st, Environment.TickCount);
            // Reading Handle creates the native window, which must exist before it can be
            // re-parented.
            IntPtr hwnd = f.Handle;
            SetParent(hwnd, parent);
            // The existing style bits are kept and only the child flag is added.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) | WS_CHILD);
            f.Location = Point.Empty;
            f.Size = size;
            // Runs until the preview form closes.
            Application.Run(f);
        }

        // ------------------------------------------------------------
        //  開発用（非公開の引数）— 画面を使わずに描いて画像へ落とす
        // ------------------------------------------------------------
        /// <summary>指定のめあてを 1 フレームぶん描いて絵に落とす。</summary>
        private static Bitmap RenderEpisode(Episode e, double seconds, Size size, int seed, int coat)
        {
            Settings st = new Settings(); st.Coat = coat;
            Director d = new Director(seed, st);
            // One tiny step runs before Force, the same order Perf uses.
            d.Update(0.001, size);
            d.Force(e);
            double t = 0;
            // Steps of 1/60 s up to the requested time, e.g. 4.2 s is about 252 updates; the next
            // loop adds at most 20 s (about 1200 updates) and stops as soon as Highlight becomes
            // true.
            for (; t < seconds; t += 1.0 / 60.0) d.Update(1.0 / 60.0, size);
            // 見せ場（Highlight）が来るまで、さらに最大 20 秒送る
            for (; t < seconds + 20 && !d.Highlight; t += 1.0 / 60.0) d.Update(1.0 / 60.0, size);
            // The caller owns the returned bitmap and must dispose it; the director is disposed
            // here.
            Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp)) d.Draw(g, size);
            d.Dispose();
            return bmp;
        }

        private static void Snapshot(string path)
        {
            // Fixed episode, time, size, seed and coat for one 1280x720 image.
            using (Bitmap bmp = RenderEpisode(Episode.KeyWalk, 4.2, new Size(1280, 720), 11, 1))
                bmp.Save(path, ImageFormat.Png);
        }

        /// <summary>4 つのめあてを 1 枚に並べる（/episodes）。</summary>
        private static void EpisodeSheet(string path)
        {
            // The four arrays are parallel: index i gives the episode, its time, its caption and
            // its coat.
            Episode[] eps = { Episode.KeyWalk, Episode.SitBlock, Episode.CursorPlay, Episode.SleepKeys };
            double[] ts = { 4.2, 9.5, 5.0, 14.0 };
            string[] names = { "キーボードを踏んで打つ", "画面の真ん中に座る", "カーソルにちょっかい", "画面の上で寝そべる" };
            int[] coats = { 1, 2, 5, 4 };
            using (Bitmap sheet = new Bitmap(1920, 1080))
            using (Graphics sg = Graphics.FromImage(sheet))
            using (Font f = new Font("Yu Gothic UI", 20, FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
            {
                for (int i = 0; i < eps.Length; i++)
                {
                    // Two columns and two rows of 960x540 tiles: i = 3 gives x = 960, y = 540;
                    // each render is 1280x720 scaled down.
                    int x = (i % 2) * 960, y = (i / 2) * 540;
                    using (Bitmap b = RenderEpisode(eps[i], ts[i], new Size(1280, 720), 20 + i, coats[i]))
                        sg.DrawImage(b, x, y, 960, 540);
                    SizeF sz = sg.MeasureString(names[i], f);
                    // The caption sits on a translucent box at the bottom-left of each tile, sized
                    // from the measured text.
                    sg.FillRectangle(bg, x + 8, y + 540 - sz.Height - 16, sz.Width + 12, sz.Height + 6);
                    sg.DrawString(names[i], f, Brushes.White, x + 14, y + 540 - sz.Height - 13);
                    sg.DrawRectangle(Pens.DimGray, x, y, 959, 539);
                }
                sheet.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// 時間を進めながら 6 つの時点の絵を 1 枚に並べる（/sim）。
        /// </summary>
        private static void Simulate(string path)
        {
            Size size = new Size(1280, 720);
            Settings st = new Settings(); st.Frequency = 2;
            Director d = new Director(2026, st);
            // One director runs continuously; a frame is drawn the first time elapsed time reaches
            // each mark in seconds.
            double[] marks = { 8, 20, 32, 44, 56, 68 };
            using (Bitmap sheet = new Bitmap(1920, 720))
            using (Graphics sg = Graphics.FromImage(sheet))
            using (Bitmap b = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(b))
            using (Font f = new Font("Segoe UI", 14, FontStyle.Bold))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
            {
                double t = 0; int next = 0;
                while (next < marks.Length)
                {
                    d.Update(1.0 / 60.0, size); t += 1.0 / 60.0;
                    if (t >= marks[next])
                    {
                        d.Draw(g, size);
                        // Three columns and two rows of 640x360 tiles: next = 4 gives x = 640, y =
                        // 360.
                        int x = (next % 3) * 640, y = (next / 3) * 360;
                        sg.DrawImage(b, x, y, 640, 360);
                        string label = marks[next].ToString("0") + "s " + d.EpisodeName;
                        SizeF sz = sg.MeasureString(label, f);
                        sg.FillRectangle(bg, x + 4, y + 360 - sz.Height - 8, sz.Width + 8, sz.Height + 4);
                        sg.DrawString(label, f, Brushes.White, x + 8, y + 360 - sz.Height - 6);
                        sg.DrawRectangle(Pens.DimGray, x, y, 639, 359);
                        next++;
                    }
                }
                sheet.Save(path, ImageFormat.Png);
            }
            d.Dispose();
        }

        /// <summary>
        /// ポーズと毛色の一覧を 1 枚に並べる（/poses）。
        /// </summary>
        private static void PoseSheet(string path)
        {
            string[] names = { "歩く", "見つめる", "座る", "毛づくろい", "あくび", "伸び", "寝る", "後ろ姿", "振り返る" };
            float[][] poses = { Poses.Walk, Poses.Watch, Poses.Sit, Poses.Groom, Poses.Yawn, Poses.Stretch, Poses.Sleep, Poses.Sit, Poses.Sit };
            int n = Coat.All.Length;
            // A 110 px label column plus 230 px per coat, and 190 px per pose row; nine poses give
            // a height of 1710.
            using (Bitmap sheet = new Bitmap(110 + 230 * n, 190 * poses.Length))
            using (Graphics sg = Graphics.FromImage(sheet))
            using (Font f = new Font("Yu Gothic UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font f2 = new Font("Segoe UI Semibold", 14, GraphicsUnit.Pixel))
            using (Pen floor = new Pen(Color.FromArgb(90, 96, 128), 2))
            {
                sg.Clear(Color.FromArgb(22, 26, 48));
                sg.SmoothingMode = SmoothingMode.AntiAlias;
                sg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                for (int p = 0; p < poses.Length; p++)
                {
                    sg.DrawString(names[p], f, Brushes.White, 8, p * 190 + 95 - 10);
                    for (int c = 0; c < n; c++)
                    {
                        float x = 110 + 230 * c, y = p * 190 + 190 - 20;
                        sg.DrawLine(floor, x + 8, y, x + 230 - 8, y);
                        Cat cat = Cat.Demo(x + 115 - 10, y, 1, c, 1.3, poses[p], 0.6);
                        if (p >= 7) cat.SetBack(true, p == 8 ? 1 : 0);   // 後ろ姿・振り返る
                        cat.Draw(sg, f2);
                    }
                }
                sheet.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>設定画面を画像に落とす（/cshot）。</summary>
        private static void SettingsShot(string path)
        {
            // Placed far off-screen and kept out of the taskbar so it is not seen; DoEvents lets
            // it lay out and paint before DrawToBitmap.
            using (SettingsForm sf = new SettingsForm(new Settings()))
            {
                sf.StartPosition = FormStartPosition.Manual;
                sf.Location = new Point(-20000, -20000);
                sf.ShowInTaskbar = false;
                sf.Show();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(sf.Width, sf.Height))
                {
                    sf.DrawToBitmap(bmp, new Rectangle(Point.Empty, sf.Size));
                    bmp.Save(path, ImageFormat.Png);
                }
            }
        }

        /// <summary>猫の図鑑を画像に落とす（/zshot）。</summary>
        private static void ZukanShot(string path, string zukan)
        {
            // The data file is the third argument when given, otherwise Zukan.FilePath.
            using (ZukanForm zf = new ZukanForm(Zukan.Load(zukan)))
            {
                zf.StartPosition = FormStartPosition.Manual;
                zf.Location = new Point(-20000, -20000);
                zf.Show();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(zf.Width, zf.Height))
                {
                    zf.DrawToBitmap(bmp, new Rectangle(Point.Empty, zf.Size));
                    bmp.Save(path, ImageFormat.Png);
                }
            }
        }

        private static void Perf(string path)
        {
            List<string> lines = new List<string>();
            Episode[] eps = { Episode.KeyWalk, Episode.SitBlock, Episode.CursorPlay, Episode.SleepKeys };
            Size size = new Size(1920, 1080);
            foreach (Episode ep in eps)
            {
                // A fresh director with seed 7 and default settings for each episode.
                Director d = new Director(7, new Settings());
                d.Update(0.001, size); d.Force(ep);
                using (Bitmap b = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb))
                using (Graphics g = Graphics.FromImage(b))
                {
                    // 150 warm-up updates (2.5 s at 60 fps) are left out of the timing; the next
                    // 240 frames are timed with update and draw, then averaged per frame.
                    for (int i = 0; i < 150; i++) d.Update(1.0 / 60.0, size);   // 助走
                    Stopwatch sw = Stopwatch.StartNew();
                    for (int i = 0; i < 240; i++) { d.Update(1.0 / 60.0, size); d.Draw(g, size); }
                    sw.Stop();
                    lines.Add(string.Format("{0}: {1:0.00} ms/frame", ep, sw.Elapsed.TotalMilliseconds / 240));
                }
                d.Dispose();
            }
            File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// 設定の読み書きと長時間の走行を確かめ、結果をファイルへ書く（/selftest）。
        /// </summary>
        private static void SelfTest(string path)
        {
            List<string> lines = new List<string>();
            // 設定の保存→読込で値が落ちないか（終わったら元に戻す）
            Settings original = Settings.Load();
            bool existed = Settings.KeyExists();
            try
            {
                // The finally below restores the previous state even if saving or loading throws.
                new Settings { Coat = 4, Frequency = 0, Size = 2, Desk = 2 }.Save();
                Settings back = Settings.Load();
                bool ok = back.Coat == 4 && back.Frequency == 0 && back.Size == 2 && back.Desk == 2;
                lines.Add("roundtrip " + (ok ? "OK" : "NG") + string.Format(
                    " (Coat={0} Frequency={1} Size={2} Desk={3})", back.Coat, back.Frequency, back.Size, back.Desk));
            }
            finally
            {
                // 元の値に戻します（キーが元から無ければ消す）
                if (existed) original.Save(); else Settings.DeleteKey();
                lines.Add("restored " + (existed ? "previous values" : "(key removed)") + " exists=" + Settings.KeyExists());
            }
            // 3 つの画面サイズで 10 分ぶん走らせ、落ちないか・どのめあてが何回出たかを見る
            Size[] sizes = { new Size(1920, 1080), new Size(152, 112), new Size(3440, 1440) };
            foreach (Size sz in sizes)
            {
                Settings cycSettings = new Settings();
                cycSettings.Frequency = 2;
                using (Director cyc = new Director(99, cycSettings))
                {
                    Dictionary<string, int> seen = new Dictionary<string, int>();
                    string last = null;
                    using (Bitmap b = new Bitmap(sz.Width, sz.Height, PixelFormat.Format32bppPArgb))
                    {
                        try
                        {
                            using (Graphics g = Graphics.FromImage(b))
                            {
                                // 18000 steps of 1/30 s make 600 s, the ten minutes in the report.
                                for (int i = 0; i < 18000; i++)
                                {
                                    cyc.Update(1.0 / 30.0, sz);
                                    // Counts changes of EpisodeName, not frames; last starts null,
                                    // so the first name seen counts once.
                                    if (cyc.EpisodeName != last) { last = cyc.EpisodeName; int c; seen.TryGetValue(last, out c); seen[last] = c + 1; }
                                    // Drawing only every tenth step keeps the run shorter while
                                    // still exercising Draw.
                                    if (i % 10 == 0) cyc.Draw(g, sz);   // 10 回に 1 回描く
                                }
                            }
                            List<string> parts = new List<string>();
                            foreach (KeyValuePair<string, int> kv in seen) parts.Add(kv.Key + "=" + kv.Value);
                            lines.Add(string.Format("soak {0}x{1} 10min OK: {2}", sz.Width, sz.Height, string.Join(" / ", parts.ToArray())));
                        }
                        catch (Exception ex) { lines.Add(string.Format("soak {0}x{1} NG: {2}", sz.Width, sz.Height, ex)); }
                    }
                }
            }
            // The report is written only after all steps; an exception outside the caught sections
            // means no file is written.
            File.WriteAllLines(path, lines.ToArray());
        }
    }
}
