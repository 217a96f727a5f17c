/*
 * Runs the 2D scene: a spreadsheet filling the screen with a keyboard strip at the bottom, and one
 * cat that performs short episodes. Update waits out a random pause and picks an episode different
 * from the last one. Each frame it finds the current phase from the Ends table, moves the cat,
 * sets a target pose and the highlight flag, and may type letters into the sheet. Draw paints the
 * sheet, the keyboard, the cat and, during CursorPlay, a mouse cursor. Both call Layout whenever
 * the size changes, and every random choice comes from the one seeded Random.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NekoSaver
{
    /// <summary>
    /// 2D版の場面：画面いっぱいの表計算と、その下の端のキーボード。猫はキーの上を歩き、
    /// 短いめあて（Episode）を一つずつこなします。乱数はすべて seed から。
    /// </summary>
    internal sealed class Director : IDisposable
    {
        /// <summary>
        /// Keys supplies both the key-cap labels and the typed letters. In Ends, indexed by
        /// (int)Episode, each array rises and its last value is the episode length; for SitBlock at
        /// time 6 the ends 5 and 5.6 have passed, so the phase is 2 (grooming with its back
        /// turned).
        /// </summary>
        private const string Keys = "QWERTYUIOPASDFGHJKLZXCVBNM";
        // めあてごとの区切り（秒）。最初の区切りまでは歩いて入り、最後の区間で歩いて出ていく。
        private static readonly double[][] Ends =
        {
            null,
            new double[] { 12 },                          // KeyWalk：キーを踏んで横切る
            new double[] { 5, 5.6, 7.6, 9, 12, 12.5, 16.5 }, // SitBlock：座る、毛づくろい、後ろ姿、振り返る
            new double[] { 3.5, 4.6, 5.6, 7, 8, 12 },       // CursorPlay：見つめる、手を出す、逃げられる
            new double[] { 5, 7, 8, 20, 21, 25 },           // SleepKeys：伸び、寝そべる、寝る
        };

        private readonly Random rnd;
        private readonly Settings st;
        private readonly Cat cat = new Cat();
        /// <summary>
        /// lastEp keeps the next pick from repeating the previous episode.
        /// </summary>
        private Episode ep = Episode.Idle, lastEp = Episode.Idle;
        /// <summary>
        /// time is seconds into the episode; pause counts down while Idle; nextKey is the episode
        /// time at which the next letter may be typed.
        /// </summary>
        private double time, pause, nextKey;
        /// <summary>
        /// pressed is the index of the key under the cat, or -1 for none; row is the sheet row
        /// being typed into.
        /// </summary>
        private int dir = 1, row, rows = 1, pressed = -1;
        private float midFrac, scale, floorY, rh, kw, top, kbY;   // top は表の最初の行、kbY はキーボードの上の端
        private bool highlight;
        private PointF cursor, dart;
        /// <summary>
        /// Typed text per row; its length also caps how many rows Layout allows.
        /// </summary>
        private readonly string[] cells = new string[200];
        private Size size;
        private Font font;
        private readonly Font zfont = new Font("Yu Gothic UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);

        public Director(int seed, Settings st)
        {
            // The same seed gives the same sequence of episodes, directions and pauses.
            rnd = new Random(seed);
            this.st = st;
            cat.CoatIndex = st.Coat;
            pause = Pause();
        }

        public bool Highlight { get { return highlight; } }

        public string EpisodeName { get { return ep.ToString(); } }

        /// <summary>次のめあてまでの間（Frequency 0 は長く、2 は短く）。</summary>
        private double Pause()
        {
            // Base seconds per Frequency, multiplied by 1 to 2; Frequency 1 gives 15 to 30 s.
            // Out-of-range settings are clamped.
            double[] min = { 40, 15, 2 };
            int f = Math.Max(0, Math.Min(2, st.Frequency));
            return min[f] * (1 + rnd.NextDouble());
        }

        public void Force(Episode e)
        {
            // Restarts the given episode from time 0 and clears typing and highlight state.
            ep = e; time = 0; nextKey = 0; highlight = false;
            dir = rnd.Next(2) == 0 ? 1 : -1;
            // SitBlock always stops mid-screen; the others stop between 40 % and 60 % of the
            // width.
            midFrac = e == Episode.SitBlock ? 0.5f : 0.4f + (float)rnd.NextDouble() * 0.2f;
            // Cloned because Update blends cat.Pose in place, which would otherwise change the
            // shared Walk pose.
            cat.Pose = (float[])Poses.Walk.Clone();
            cat.SetBack(false, 0);
            // Parked off screen until CursorPlay moves it.
            cursor = new PointF(-1000, -1000);
        }

        private void Layout(Size s)
        {
            size = s;
            float[] k = { 0.75f, 1f, 1.3f };
            // Scale is relative to a 720 px height, times 1.5 and the size factor; 1080 px at Size
            // 1 gives 2.25.
            scale = s.Height / 720f * 1.5f * k[Math.Max(0, Math.Min(2, st.Size))];
            // Row height, at least 4 px, so a tiny preview still has rows.
            rh = Math.Max(4, s.Height / 28f);
            kw = s.Height * 0.085f;
            top = rh * 2.6f;
            kbY = s.Height * 0.86f;
            // The cat's feet stand 40 % of the way down the keyboard strip.
            floorY = kbY + (s.Height - kbY) * 0.4f;
            // Rows that fit between the header and the keyboard, kept between 1 and the length of
            // cells.
            rows = Math.Max(1, Math.Min(cells.Length, (int)((kbY - top) / rh)));
            // Keeps the current row valid after the window shrinks.
            row %= rows;
            if (font != null) font.Dispose();
            // The font depends on the row height, so the old font is disposed before a new one is
            // made.
            font = new Font("Yu Gothic UI", rh * 0.55f, GraphicsUnit.Pixel);
        }

        public void Update(double dt, Size size)
        {
            // Layout runs before anything reads the size-dependent fields.
            if (size != this.size) Layout(size);
            if (ep == Episode.Idle)
            {
                pressed = -1;
                if ((pause -= dt) > 0) return;
                // 前と違うめあてを選ぶ
                Episode next = (Episode)(1 + rnd.Next(4));
                while (next == lastEp) next = (Episode)(1 + rnd.Next(4));
                // Picks 1 to 4 until the pick differs from the last episode; on the first pick
                // lastEp is Idle, so any value is accepted.
                Force(next);
            }
            time += dt;
            double[] ends = Ends[(int)ep];
            int ph = 0;
            while (ph < ends.Length && time >= ends[ph]) ph++;
            // Past the last end the cat has walked out, so the scene returns to Idle with a new
            // pause.
            if (ph == ends.Length)
            {
                // 歩いて出ていったら Idle へ戻る
                lastEp = ep; ep = Episode.Idle; highlight = false; pause = Pause();
                return;
            }
            // m is the off-screen margin of 90 cat units; x0 keeps the old X so the distance
            // walked can be measured.
            float m = 90 * scale, w = size.Width, x0 = cat.X;
            float start = dir == 1 ? -m : w + m, exit = dir == 1 ? w + m : -m, mid = w * midFrac;
            // k is progress through the current phase, from 0 to 1; at SitBlock time 2.5 s in
            // phase 0, k = 2.5 / 5 = 0.5, halfway from the entry edge to mid.
            double t0 = ph == 0 ? 0 : ends[ph - 1], k = (time - t0) / (ends[ph] - t0);
            // The first and last phases walk; KeyWalk has only one phase, so it is both.
            bool walking = ph == 0 || ph == ends.Length - 1;
            float[] pose = Poses.Walk;
            float paw = 0;
            bool back = false;
            int look = 0;
            highlight = false;
            if (ep == Episode.KeyWalk)
            {
                // KeyWalk crosses the whole width in 12 s without stopping.
                cat.X = Lerp(start, exit, k);
                // Types only while the cat is on screen; off screen no key is pressed.
                highlight = cat.X > 0 && cat.X < w;
                if (highlight) Type(0.3); else pressed = -1;
            }
            else if (walking) cat.X = ph == 0 ? Lerp(start, mid, k) : Lerp(mid, exit, k);
            if (ep == Episode.SitBlock)
            {
                // Phases 1–5 sit, with grooming in phase 2; phases 0 and 6 keep the walk pose.
                if (ph >= 1 && ph <= 5) pose = ph == 2 ? Poses.Groom : Poses.Sit;
                back = ph >= 2 && ph <= 4;   // 背中を向けて毛づくろいし、肩ごしに振り返る
                look = ph == 4 ? 1 : 0;
                highlight = ph == 4;
            }
            else if (ep == Episode.CursorPlay)
            {
                // カーソルは猫の前をうろうろし、手を出されると遠くへ逃げる
                float s = scale, tt = (float)time;
                // Hover point ahead of the cat, wobbling at two different rates so the path does
                // not repeat closely.
                PointF near = new PointF(cat.X + dir * (62 + 14 * (float)Math.Sin(tt * 2.1)) * s,
                    floorY - (52 + 18 * (float)Math.Sin(tt * 3.3)) * s);
                // In phases 0–1 the cursor follows the hover point and the escape point is fixed
                // in the top corner ahead of the cat. In phase 2 it is held at the paw. After that
                // it eases toward the escape point, covering dt × 8 of the gap each frame.
                if (ph <= 1) { cursor = near; dart = new PointF(w * (dir == 1 ? 0.9f : 0.1f), size.Height * 0.2f); }
                else if (ph == 2) cursor = new PointF(cat.X + dir * 56 * s, floorY - 50 * s);
                else cursor = new PointF(cursor.X + (dart.X - cursor.X) * (float)Math.Min(1, dt * 8), cursor.Y + (dart.Y - cursor.Y) * (float)Math.Min(1, dt * 8));
                // Watch pose while the cursor is near or fleeing; the walking phases keep the walk
                // pose.
                if (ph >= 1 && ph <= 4) pose = Poses.Watch;
                // The paw is raised between 0.3 and 1.0 and flicks at 12 rad/s, about twice a
                // second.
                if (ph == 2) paw = 0.65f + 0.35f * (float)Math.Sin(time * 12);
                highlight = ph == 2;
            }
            else if (ep == Episode.SleepKeys)
            {
                // Stretch before and after sleeping; the sleep pose holds in phases 2 and 3.
                if (ph == 1 || ph == 4) pose = Poses.Stretch;
                if (ph == 2 || ph == 3) pose = Poses.Sleep;
                highlight = ph == 3;
                if (highlight) Type(0.12);   // 体の下のキーが押しっぱなし
                else pressed = -1;
            }

            // ポーズはなめらかに移る
            float a = (float)Math.Min(1, dt * 6);
            // Each pose value moves a fraction a toward the target; at dt = 0.016, a ≈ 0.1, so
            // about a tenth of the gap closes each frame.
            for (int i = 0; i < P.N; i++) cat.Pose[i] += (pose[i] - cat.Pose[i]) * a;
            // A raised paw bypasses the smoothing so its quick flicks show; otherwise PAW keeps
            // the blended value.
            cat.Pose[P.PAW] = paw > 0 ? paw : cat.Pose[P.PAW];
            cat.SetBack(back, look);
            // Below, while walking, the cat's clock advances by distance over 46 cat units so the
            // stride matches ground speed; otherwise it advances by real time.
            cat.Dir = dir; cat.Y = floorY; cat.Scale = scale;
            // 歩く間は、進んだ道のりに合わせて脚を動かす
            cat.T += walking ? Math.Abs(cat.X - x0) / (46 * scale) : dt;
        }

        private static float Lerp(float a, float b, double k) { return a + (b - a) * (float)k; }

        /// <summary>猫の下のキーを押し、その字を今のセルへ打つ。セルがいっぱいなら次の行へ。</summary>
        private void Type(double every)
        {
            // Key under the cat's foot point, counted in key widths from the left edge; the index
            // is negative while the cat is left of the screen.
            pressed = (int)Math.Floor(cat.X / kw);
            // The key stays pressed every frame, but a letter is typed only once per `every`
            // seconds.
            if (time < nextKey) return;
            nextKey = time + every;
            // The double modulo wraps negative indices into the 26 letters.
            char ch = char.ToLowerInvariant(Keys[((pressed % Keys.Length) + Keys.Length) % Keys.Length]);
            // A cell holds up to 12 letters. Typing then moves to the next row, wrapping to the
            // top, and clears that row.
            if (cells[row] != null && cells[row].Length >= 12) { row = (row + 1) % rows; cells[row] = null; }
            // Concatenating onto a null cell starts a new string.
            cells[row] += ch;
        }

        public void Draw(Graphics g, Size size)
        {
            if (size != this.size) Layout(size);
            int w = size.Width, h = size.Height;
            // hw is the row-header width and cw a column width.
            float hw = rh * 1.6f, cw = rh * 3.6f;
            g.SmoothingMode = SmoothingMode.None;
            g.Clear(Color.White);
            using (SolidBrush bar = new SolidBrush(Color.FromArgb(33, 115, 70)), head = new SolidBrush(Color.FromArgb(238, 238, 238)))
            using (Pen grid = new Pen(Color.FromArgb(214, 214, 214)), sel = new Pen(Color.FromArgb(33, 115, 70), Math.Max(1, rh / 8)))
            {
                // 題の帯、数式の帯、列と行の見出し、罫線
                g.FillRectangle(bar, 0, 0, w, rh);
                g.DrawString("表計算 - Book1", font, Brushes.White, rh * 0.3f, rh * 0.15f);
                g.FillRectangle(head, 0, rh * 1.6f, w, rh);
                g.FillRectangle(head, 0, top, hw, h);
                // The formula bar shows the current cell's address and its text.
                g.DrawString("B" + (row + 1) + "   " + cells[row], font, Brushes.Black, rh * 0.3f, rh * 1.15f);
                for (int c = 0; hw + c * cw < w; c++)
                {
                    float x = hw + c * cw;
                    g.DrawLine(grid, x, rh * 1.6f, x, kbY);
                    // Column letters wrap around after Z.
                    g.DrawString(((char)('A' + c % 26)).ToString(), font, Brushes.DimGray, x + cw / 2 - rh * 0.2f, rh * 1.75f);
                }
                for (int r = 0; top + r * rh < kbY; r++)
                {
                    float y = top + r * rh;
                    g.DrawLine(grid, 0, y, w, y);
                    g.DrawString((r + 1).ToString(), font, Brushes.DimGray, rh * 0.2f, y + rh * 0.15f);
                    // Typed text goes in the second column.
                    if (r < cells.Length && cells[r] != null) g.DrawString(cells[r], font, Brushes.Black, hw + cw + 2, y + rh * 0.15f);
                }
                // The selection box sits on the current row of that same column.
                g.DrawRectangle(sel, hw + cw, top + row * rh, cw, rh);
            }
            // 下の端のキーボード
            using (SolidBrush kb = new SolidBrush(Color.FromArgb(54, 56, 62)), cap = new SolidBrush(Color.FromArgb(222, 224, 230)),
                down = new SolidBrush(Color.FromArgb(150, 154, 166)))
            {
                g.FillRectangle(kb, 0, kbY, w, h - kbY);
                // The two key rows share the strip's height equally.
                float kh = (h - kbY) / 2;
                for (int r = 0; r < 2; r++)
                    for (int i = 0; i * kw < w + kw; i++)
                    {
                        // 二段目は半分ずらし、押されたキーは沈んで暗く
                        bool on = r == 0 && i == pressed;
                        // The second row is shifted 0.4 of a key to the left. The pressed key
                        // sinks a little; it matches i because Type also counts key widths from x
                        // = 0, and only the first row shows it.
                        float x = i * kw - r * kw * 0.4f, y = kbY + r * kh + kh * 0.1f + (on ? kh * 0.06f : 0);
                        g.FillRectangle(on ? down : cap, x + kw * 0.06f, y, kw * 0.88f, kh * 0.8f);
                        // Second-row labels start ten letters later in Keys.
                        g.DrawString(Keys[(i + r * 10) % Keys.Length].ToString(), font, Brushes.Black, x + kw * 0.15f, y + kh * 0.08f);
                    }
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // No cat is drawn between episodes.
            if (ep == Episode.Idle) return;
            cat.Draw(g, zfont);
            if (ep == Episode.CursorPlay)
            {
                // 矢印のマウスカーソル
                float c = rh * 1.1f, x = cursor.X, y = cursor.Y;
                PointF[] arrow = { new PointF(x, y), new PointF(x, y + c), new PointF(x + c * 0.28f, y + c * 0.75f),
                    new PointF(x + c * 0.5f, y + c * 1.15f), new PointF(x + c * 0.62f, y + c * 1.08f),
                    new PointF(x + c * 0.45f, y + c * 0.7f), new PointF(x + c * 0.75f, y + c * 0.7f) };
                g.FillPolygon(Brushes.White, arrow);
                g.DrawPolygon(Pens.Black, arrow);
            }
        }

        /// <summary>
        /// zfont is created with the object and always disposed; font exists only after the first
        /// Layout.
        /// </summary>
        public void Dispose()
        {
            if (font != null) { font.Dispose(); font = null; }
            zfont.Dispose();
        }
    }
}
