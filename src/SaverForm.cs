/*
 * Hosts a Director in a double-buffered window driven by a 16 ms timer. Each tick measures the
 * real time since the last tick, updates the scene and repaints. The constructor sets the window
 * up for full screen, preview or an ordinary window. Only full screen ends on input, through Wakes
 * and Application.Exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace NekoSaver
{
    /// <summary>
    /// Director をタイマーで動かし、二重バッファで描く窓。全画面・プレビュー・普通の窓の三通り。
    /// </summary>
    internal sealed class SaverForm : Form
    {
        private readonly SaverMode mode;
        private readonly IntPtr parent;
        private readonly Director director;
        private readonly Timer timer = new Timer { Interval = 16 };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Point? first;

        public SaverForm(Rectangle bounds, SaverMode mode, IntPtr parent, Settings st, int seed)
        {
            this.mode = mode;
            this.parent = parent;
            director = new Director(seed, st);
            // Painting only in OnPaint, into a back buffer, avoids flicker from the Invalidate on
            // every tick.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            if (mode == SaverMode.Window)
            {
                Text = "NekoSaver";
                // Empty bounds give a 960 × 540 client area.
                if (bounds.IsEmpty) ClientSize = new Size(960, 540);
                else { StartPosition = FormStartPosition.Manual; Bounds = bounds; }
            }
            else
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                Bounds = bounds;
                // Full screen also hides the mouse pointer.
                if (mode == SaverMode.FullScreen) { TopMost = true; Cursor.Hide(); }
                else Enabled = false;   // プレビューは入力を受けない
            }
            timer.Tick += delegate
            {
                // プレビューは設定画面の小窓が消えたら閉じる
                if (mode == SaverMode.Preview && !Program.IsWindow(this.parent)) { Close(); return; }
                // Capped at 0.25 s so that after a stall the cat does not jump.
                double dt = Math.Min(0.25, clock.Elapsed.TotalSeconds);
                clock.Restart();
                // A minimized or zero-size window is neither updated nor drawn.
                if (ClientSize.Width > 0 && ClientSize.Height > 0) { director.Update(dt, ClientSize); Invalidate(); }
            };
            timer.Start();
        }

        /// <summary>マウスが最初の位置から数ピクセルより多く動いたか（最初の一回は位置を覚えるだけ）。</summary>
        internal static bool Moved(ref Point? first, Point now)
        {
            // The first call only records the position, so the first move event never counts as
            // movement.
            if (first == null) { first = now; return false; }
            // More than 4 px on either axis counts as movement.
            return Math.Abs(now.X - first.Value.X) > 4 || Math.Abs(now.Y - first.Value.Y) > 4;
        }

        /// <summary>この入力で終わるか。mouse が null ならキーかボタン。全画面の時だけ終わる。</summary>
        internal bool Wakes(Point? mouse)
        {
            if (mode != SaverMode.FullScreen) return false;
            // Keys and clicks (null) wake at once; mouse moves must pass the threshold.
            return mouse == null || Moved(ref first, mouse.Value);
        }

        private void Input(Point? mouse)
        {
            // RunFullScreen の Application.Run() には窓が無いので、全部の画面をまとめて終える
            if (Wakes(mouse)) Application.Exit();
        }

        protected override void OnKeyDown(KeyEventArgs e) { Input(null); }
        protected override void OnMouseDown(MouseEventArgs e) { Input(null); }
        protected override void OnMouseMove(MouseEventArgs e) { Input(PointToScreen(e.Location)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (ClientSize.Width > 0 && ClientSize.Height > 0) director.Draw(e.Graphics, ClientSize);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { timer.Dispose(); director.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
