/*
 * Draws one cat with GDI+ around a foot point (X, Y), mirrored by Dir and scaled by Scale, from a
 * pose array and a clock T. Draw sets up the transform and creates the shared outline pen, then
 * hands off to DrawSide or DrawBack. Afterwards it draws the floating Z letters outside that
 * transform. Both views are built back to front from Oval, Stroke, Leg, Body and Head, which all
 * draw with that pen, so they can only be called from inside Draw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NekoSaver
{
    /// <summary>
    /// 猫一匹の絵。足もと (X, Y) に立ち、ポーズ（P の並び）と時刻 T（秒）で GDI+ の図形で描きます。
    /// ポーズの長さは猫の単位で、Scale 倍して描きます。
    /// </summary>
    internal sealed class Cat
    {
        /// <summary>
        /// Foot position in the caller's coordinates. In the cat's own drawing, y = 0 is at the
        /// feet and negative y is upward.
        /// </summary>
        public float X, Y;
        public int Dir = 1;            // 1 = 右向き、-1 = 左向き
        public int CoatIndex;
        /// <summary>
        /// T is in seconds and drives the walk phase, tail sway, blinking and the Z letters, so
        /// advancing it faster makes the legs move faster.
        /// </summary>
        public double Scale = 1, T;
        /// <summary>
        /// Read by index through the P constants and used as is, so it must hold at least P.N
        /// values.
        /// </summary>
        public float[] Pose = new float[P.N];
        private bool back;
        private int look;
        /// <summary>
        /// Outline pen that Draw creates and disposes; outside a Draw call it refers to a disposed
        /// pen.
        /// </summary>
        private Pen line;

        public static Cat Demo(float x, float y, int dir, int coat, double scale, float[] pose, double t)
        {
            // The pose is cloned, so the caller can keep changing its own array without moving
            // this cat.
            return new Cat { X = x, Y = y, Dir = dir, CoatIndex = coat, Scale = scale, Pose = (float[])pose.Clone(), T = t };
        }

        /// <summary>後ろ姿にします。look が 1 なら肩ごしに振り返ります。</summary>
        public void SetBack(bool back, int look) { this.back = back; this.look = look; }

        /// <summary>
        /// k is not clamped: 0 gives a, 1 gives b, and values outside 0..1 extrapolate.
        /// </summary>
        private static float Lerp(float a, float b, float k) { return a + (b - a) * k; }

        private static PointF Lerp(PointF a, PointF b, float k) { return new PointF(Lerp(a.X, b.X, k), Lerp(a.Y, b.Y, k)); }

        private static Color Shade(Color c, float k)
        {
            // Scales each colour channel by k, keeps alpha and caps at 255; for example R = 200
            // with k = 1.7 gives 340, which is capped to 255.
            return Color.FromArgb(c.A, Math.Min(255, (int)(c.R * k)), Math.Min(255, (int)(c.G * k)), Math.Min(255, (int)(c.B * k)));
        }

        public void Draw(Graphics g, Font f)
        {
            Coat c = Coat.All[CoatIndex];
            float[] p = Pose;
            // Eight radians per second of T, so one full stride takes 2π/8 ≈ 0.79 s.
            double ph = T * 8;                                        // 歩きの位相
            // Because of the absolute value the body bobs twice per stride, once for each diagonal
            // pair's footfall.
            float bob = p[P.BOB] * (float)Math.Abs(Math.Sin(ph));     // 一歩ごとの上下
            float sway = p[P.TSWAY] * (float)Math.Sin(T * 2.3);       // 尾の揺れ
            // For the first 0.15 s of every 4 s, eyes is 0, which Head draws as closed arcs.
            float eyes = T % 4 < 0.15 ? 0 : p[P.EYES];                // 4 秒ごとのまばたき
            // Dark coats get a light grey outline and lighter far legs (factor 1.7) instead of
            // darker ones (0.8); fur (38, 36, 42) has brightness (42 + 36) / 510 ≈ 0.15.
            bool dark = c.Fur.GetBrightness() < 0.3f;
            // The transforms below must not leak to the caller, so the state is restored as soon
            // as the body is drawn.
            GraphicsState gs = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(X, Y);
            // A negative X scale for Dir = -1 mirrors everything, so both views are written facing
            // right in cat units.
            g.ScaleTransform((float)Scale * Dir, (float)Scale);
            using (line = new Pen(dark ? Color.FromArgb(120, 120, 132) : Shade(c.Fur, 0.55f), 1.3f))
            {
                if (back) DrawBack(g, c, p, sway, eyes);
                else DrawSide(g, c, p, ph, bob, sway, eyes, Shade(c.Fur, dark ? 1.7f : 0.8f));
            }
            g.Restore(gs);

            // Z の字：頭の上から斜めに浮かんで消えていく
            int n = (int)Math.Round(p[P.ZZZ]);
            // The count is rounded, so a pose can blend ZZZ smoothly while the number of letters
            // stays whole; 0 draws none.
            for (int i = 0; i < n; i++)
            {
                // Each letter has its own phase in [0, 1), repeating every 2.5 s and staggered by
                // i / n; with n = 3 at T = 0 the phases are 0, 1/3 and 2/3.
                float k = (float)((T * 0.4 + (double)i / n) % 1.0);
                float s = (float)Scale;
                GraphicsState zs = g.Save();
                // This is outside the mirrored transform, so Dir and Scale are applied by hand.
                // Over one phase a letter drifts 24 units forward and 40 up from above the head.
                g.TranslateTransform(X + Dir * (p[P.HX] + 10 + k * 24) * s, Y + (p[P.HY] - p[P.HR] - 8 - k * 40) * s);
                // Grows from 0.6 to 1.2 times the font size as it rises.
                g.ScaleTransform(s * (0.6f + k * 0.6f), s * (0.6f + k * 0.6f));
                // Alpha falls from 255 toward 0 as the phase runs, so each letter fades out before
                // it wraps back.
                using (SolidBrush zb = new SolidBrush(Color.FromArgb((int)(255 * (1 - k)), 120, 140, 210)))
                    g.DrawString("Z", f, zb, 0, 0);
                g.Restore(zs);
            }
        }

        private void Oval(Graphics g, Color col, float cx, float cy, float rx, float ry)
        {
            // Fill first, then outline with the shared pen, so every oval gets the same edge.
            using (SolidBrush b = new SolidBrush(col)) g.FillEllipse(b, cx - rx, cy - ry, rx * 2, ry * 2);
            g.DrawEllipse(line, cx - rx, cy - ry, rx * 2, ry * 2);
        }

        /// <summary>太い線で描く脚や尾（縁どりつき）。</summary>
        private void Stroke(Graphics g, Color col, float w, params PointF[] pts)
        {
            // The edge pen is 2.4 units wider and drawn first, so the fill on top leaves a
            // 1.2-unit outline on each side; round caps close the ends.
            using (Pen edge = new Pen(line.Color, w + 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (Pen fill = new Pen(col, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // Two points give a straight line; more points give a smooth curve through all of
                // them.
                if (pts.Length == 2) { g.DrawLine(edge, pts[0], pts[1]); g.DrawLine(fill, pts[0], pts[1]); }
                else { g.DrawCurve(edge, pts); g.DrawCurve(fill, pts); }
            }
        }

        private void Leg(Graphics g, Color col, PointF hip, PointF foot)
        {
            Stroke(g, col, 8.5f, hip, foot);
            // The paw oval sits at the end of the stroke, shifted slightly forward and up.
            Oval(g, col, foot.X + 1.5f, foot.Y - 2, 5.5f, 3.2f);
        }

        private void DrawSide(Graphics g, Coat c, float[] p, double ph, float bob, float sway, float eyes, Color farCol)
        {
            // Body and head rise with the bob, and the hips below use the same bob.
            float by = p[P.BY] - bob, hy = p[P.HY] - bob;
            PointF[] hip = new PointF[4], foot = new PointF[4];
            // Index 0 is the near front leg, 1 the far front, 2 the near hind and 3 the far hind,
            // as the use of farCol, the haunch and STRETCH below shows.
            for (int k = 0; k < 4; k++)
            {
                // 斜めの二本ずつ（手前の前脚と奥の後ろ脚、奥の前脚と手前の後ろ脚）が揃って動く
                double o = (k == 1 || k == 2) ? Math.PI : 0;
                // Legs 1 and 2 run half a cycle behind, so 0 moves with 3 and 1 moves with 2.
                float swing = p[P.STRIDE] * (float)Math.Sin(ph + o);
                // A foot lifts only while the cosine is positive, which is half its cycle, and by
                // at most half the stride.
                float lift = p[P.STRIDE] * 0.5f * (float)Math.Max(0, Math.Cos(ph + o));
                hip[k] = new PointF(p[P.T0X + 2 * k], p[P.T0Y + 2 * k] - bob);
                // Min(0, …) keeps a foot from going below the floor line y = 0, and STRETCH
                // reaches only the front feet forward. The paw lerp just below then moves the near
                // front foot toward the face as PAW goes from 0 to 1.
                foot[k] = new PointF(hip[k].X + swing + (k < 2 ? p[P.STRETCH] : 0),
                    Math.Min(0, p[P.T0Y + 2 * k] + p[P.LEG]) - lift);
            }
            // 上げた前足は顔の前へ
            foot[0] = Lerp(foot[0], new PointF(p[P.HX] + p[P.HR] * 0.8f, hy + p[P.HR] * 0.7f), p[P.PAW]);

            // 尾：付け根は体の後ろの端。TFRONT で足の前へ巻きつける
            double br = p[P.BR] * Math.PI / 180;
            // Tail root is the rear end of the body ellipse, 0.9 of its half-width along the BR
            // rotation (converted to radians just above), so the tail stays attached when the body
            // tilts.
            PointF b0 = new PointF(p[P.BX] - p[P.BW] * 0.9f * (float)Math.Cos(br), by - p[P.BW] * 0.9f * (float)Math.Sin(br));
            // Raised tail curving up behind the body; sway moves the tip most (1.5×) and the base
            // least.
            PointF[] up = { b0, new PointF(b0.X - 12, b0.Y - 8 + sway * 0.3f), new PointF(b0.X - 18 + sway, b0.Y - 26),
                new PointF(b0.X - 12 + sway * 1.5f, b0.Y - 40) };
            // Wrapped tail lying near the floor (y from -5 to -3) and ending just ahead of the far
            // front foot.
            PointF[] wrap = { b0, new PointF(b0.X - 4, -4), new PointF(p[P.BX], -3), new PointF(foot[1].X + 8 + sway * 0.3f, -5) };
            PointF[] tail = new PointF[4];
            // TFRONT 0 gives the raised tail and 1 the wrapped one; values in between blend each
            // point, so the tail sweeps between the two.
            for (int i = 0; i < 4; i++) tail[i] = Lerp(up[i], wrap[i], p[P.TFRONT]);
            // Past halfway the tail is drawn last, over the front legs; otherwise it is drawn
            // before the body, which covers it.
            bool tailFront = p[P.TFRONT] > 0.5f;

            // Painter's order from back to front: far legs, tail, body, near hind leg with haunch,
            // near front leg, head.
            Leg(g, farCol, hip[1], foot[1]);
            Leg(g, farCol, hip[3], foot[3]);
            if (!tailFront) Stroke(g, c.Fur, 6, tail);

            GraphicsState s = g.Save();
            // The body is rotated BR degrees about its own centre (BX, by), not about the feet.
            g.TranslateTransform(p[P.BX], by);
            g.RotateTransform(p[P.BR]);
            Body(g, c, p[P.BW], p[P.BH], false);
            g.Restore(s);

            Leg(g, c.Fur, hip[2], foot[2]);
            float hn = p[P.HAUNCH];
            // Haunch oval over the near hind hip, raised by 0.35 of its radius to round out the
            // hip.
            Oval(g, c.Fur, hip[2].X, hip[2].Y - hn * 0.35f, hn, hn * 1.05f);
            Leg(g, c.Fur, hip[0], foot[0]);
            // How far the face turns toward the viewer comes from the pose value HF.
            Head(g, c, p, p[P.HX], hy, p[P.HF], true, eyes);
            if (tailFront) Stroke(g, c.Fur, 6, tail);
        }

        /// <summary>体の楕円（原点が中心）。お腹の色と、しま・ぶちを楕円の中に描く。</summary>
        private void Body(Graphics g, Coat c, float rx, float ry, bool across)
        {
            // Marks are clipped to the body ellipse: the clip is intersected with the path, then
            // restored before the outline is drawn.
            using (GraphicsPath body = new GraphicsPath())
            using (SolidBrush mark = new SolidBrush(c.Mark), mark2 = new SolidBrush(c.Mark2), belly = new SolidBrush(c.Belly))
            {
                body.AddEllipse(-rx, -ry, rx * 2, ry * 2);
                using (SolidBrush fur = new SolidBrush(c.Fur)) g.FillPath(fur, body);
                // Saved so the caller's clip comes back afterwards.
                Region old = g.Clip;
                g.SetClip(body, CombineMode.Intersect);
                // The belly is drawn only in side view; in the back view (across) the ellipse
                // shows the back alone.
                if (!across) g.FillEllipse(belly, -rx * 0.8f, ry * 0.25f, rx * 1.6f, ry * 1.3f);
                // Five stripes, drawn only for Pattern 1. Side stripes run down from the back at
                // steps of 0.27 rx; back-view stripes run across at steps of 0.38 ry.
                for (int i = 0; c.Pattern == 1 && i < 5; i++)
                {
                    // しまは背中から下へ（後ろ姿では横向き）
                    if (across) g.FillRectangle(mark, -rx, -ry * 0.8f + i * ry * 0.38f, rx * 2, ry * 0.12f);
                    else g.FillRectangle(mark, -rx * 0.6f + i * rx * 0.27f, -ry, rx * 0.1f, ry * 1.1f);
                }
                // Two patches in the two mark colours near the top of the body.
                if (c.Pattern == 2)
                {
                    g.FillEllipse(mark, -rx * 0.7f, -ry * 1.1f, rx * 0.8f, ry * 1.1f);
                    g.FillEllipse(mark2, rx * 0.1f, -ry * 1.2f, rx * 0.6f, ry * 0.9f);
                }
                g.Clip = old;
                // The outline is drawn after the clip is restored, so its full width shows.
                g.DrawPath(line, body);
            }
        }

        /// <summary>頭。hf は顔がこちらを向く度合い（0 = 真横、1 = 正面）。face が false なら後ろ頭。</summary>
        private void Head(Graphics g, Coat c, float[] p, float x, float y, float hf, bool face, float eyes)
        {
            // r is the head radius from the pose; every part of the head scales with it.
            float r = p[P.HR];
            GraphicsState s = g.Save();
            g.TranslateTransform(x, y);
            // The head tilt HROT is in degrees, about the head centre.
            g.RotateTransform(p[P.HROT]);
            using (SolidBrush fur = new SolidBrush(c.Fur), pink = new SolidBrush(Color.FromArgb(236, 150, 160)))
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // Ears move with hf. At hf = 0 they sit at -0.6r and 0.05r, toward the back of
                    // a side view; at hf = 1 they are symmetric at ±0.55r.
                    float ex = side < 0 ? Lerp(-r * 0.6f, -r * 0.55f, hf) : Lerp(r * 0.05f, r * 0.55f, hf);
                    PointF[] ear = { new PointF(ex - r * 0.4f, -r * 0.5f), new PointF(ex + r * 0.05f, -r * 1.4f), new PointF(ex + r * 0.4f, -r * 0.5f) };
                    // Ears are drawn before the head oval, so the oval covers their bases.
                    g.FillPolygon(fur, ear);
                    g.DrawPolygon(line, ear);
                    if (face) g.FillPolygon(pink, new[] { new PointF(ex - r * 0.2f, -r * 0.7f), new PointF(ex + r * 0.04f, -r * 1.2f), new PointF(ex + r * 0.2f, -r * 0.7f) });
                }
                Oval(g, c.Fur, 0, 0, r, r * 0.92f);
                // The face centre moves forward as the face turns away: 0.5r at hf = 0, 0 at hf =
                // 1.
                float fx = r * 0.5f * (1 - hf);
                // Pattern 2 uses its second mark colour on the head.
                using (SolidBrush mark = new SolidBrush(c.Pattern == 2 ? c.Mark2 : c.Mark))
                {
                    if (c.Pattern == 1)
                        for (int i = -1; i <= 1; i++) g.FillRectangle(mark, fx * 0.4f + i * r * 0.25f - r * 0.05f, -r * 0.9f, r * 0.1f, r * 0.4f);
                    // A pie starting at 180° and sweeping 100° paints a patch over the upper left
                    // of the head.
                    if (c.Pattern == 2) g.FillPie(mark, -r * 0.9f, -r * 0.85f, r * 1.8f, r * 1.7f, 180, 100);
                }
                // The back of the head skips the face. The state must be restored here, because
                // this return bypasses the restore at the end.
                if (!face) { g.Restore(s); return; }

                // マズル、目、鼻、口、ひげ
                float nx = fx + r * 0.45f * (1 - hf), ny = r * 0.15f;
                // The muzzle sits ahead of the face centre; in full profile (hf = 0) the nose is
                // at 0.5r + 0.45r = 0.95r.
                using (SolidBrush muzzle = new SolidBrush(c.Belly)) g.FillEllipse(muzzle, nx - r * 0.5f, r * 0.05f, r * 0.8f, r * 0.6f);
                // Eye spacing grows with hf; in profile both eyes would sit at fx.
                float d = r * 0.4f * hf;
                for (int e = -1; e <= 1; e += 2)
                {
                    if (e < 0 && hf < 0.25f) continue;   // 横顔では奥の目は見えない
                    // Eye height scales with eyes, capped at 1, while the width stays fixed.
                    float ex = fx + e * d, ey = -r * 0.12f, w = r * 0.26f, h = r * 0.32f * Math.Min(1, eyes);
                    // Above 0.12 the eye is drawn open (iris, slit pupil, highlight). At or below
                    // 0.12 it is drawn as a closed arc, which covers the blink value 0.
                    if (eyes > 0.12f)
                    {
                        using (SolidBrush iris = new SolidBrush(c.Eye)) g.FillEllipse(iris, ex - w / 2, ey - h / 2, w, h);
                        g.FillEllipse(Brushes.Black, ex - w * 0.15f, ey - h * 0.45f, w * 0.3f, h * 0.9f);
                        g.FillEllipse(Brushes.White, ex + w * 0.05f, ey - h * 0.35f, w * 0.2f, w * 0.2f);
                    }
                    else g.DrawArc(line, ex - w / 2, ey - r * 0.12f, w, r * 0.2f, 20, 140);
                }
                g.FillPolygon(pink, new[] { new PointF(nx - r * 0.1f, ny - r * 0.05f), new PointF(nx + r * 0.1f, ny - r * 0.05f), new PointF(nx, ny + r * 0.08f) });
                float mo = p[P.MOUTH];
                // Above 0.05 the mouth opens, with a dark inside and a tongue both scaled by mo;
                // otherwise a short line is drawn under the nose.
                if (mo > 0.05f)
                {
                    using (SolidBrush inside = new SolidBrush(Color.FromArgb(120, 30, 40)))
                        g.FillEllipse(inside, nx - r * 0.22f, ny + r * 0.12f, r * 0.44f, r * 0.6f * mo);
                    g.FillEllipse(pink, nx - r * 0.14f, ny + r * 0.12f + r * 0.35f * mo, r * 0.28f, r * 0.22f * mo);
                }
                else g.DrawLine(line, nx, ny + r * 0.08f, nx, ny + r * 0.25f);
                // Three whiskers on the near side; the far-side ones are drawn only when the face
                // is turned more than a quarter.
                for (int i = -1; i <= 1; i++)
                {
                    g.DrawLine(line, nx + r * 0.2f, ny + r * 0.1f, nx + r * 0.95f, ny + i * r * 0.18f);
                    if (hf > 0.25f) g.DrawLine(line, nx - r * 0.2f, ny + r * 0.1f, nx - r * 0.95f, ny + i * r * 0.18f);
                }
            }
            g.Restore(s);
        }

        /// <summary>後ろ姿：腰を下ろした体を背中から。体の楕円は立てて、尾は床に沿って横へ。</summary>
        private void DrawBack(Graphics g, Coat c, float[] p, float sway, float eyes)
        {
            float hn = p[P.HAUNCH], bw = p[P.BW], bh = p[P.BH], r = p[P.HR];
            double br = p[P.BR] * Math.PI / 180;
            // Vertical half-extent of the side-view body ellipse rotated by BR, so the back view
            // keeps the same height: at BR = 90° it equals BW, at 0° it equals BH.
            float ry = (float)Math.Sqrt(Math.Pow(bw * Math.Sin(br), 2) + Math.Pow(bh * Math.Cos(br), 2));
            // Two hind feet at ±0.8 of the haunch size, then the seated haunch, all under the
            // body.
            Oval(g, c.Fur, -hn * 0.8f, -3, 5.5f, 3.2f);
            Oval(g, c.Fur, hn * 0.8f, -3, 5.5f, 3.2f);
            Oval(g, c.Fur, 0, -hn * 0.95f, hn * 1.55f, hn * 0.95f);
            GraphicsState s = g.Save();
            g.TranslateTransform(0, p[P.BY]);
            // The body is BH × 1.05 wide, the upright back seen across.
            Body(g, c, bh * 1.05f, ry, true);
            g.Restore(s);
            // The tail runs along the floor to the forward side, with sway moving its tip.
            Stroke(g, c.Fur, 6, new PointF(0, -4), new PointF(bw * 0.5f, -2), new PointF(bw * 0.9f + sway * 0.3f, -4),
                new PointF(bw * 1.1f + sway * 0.6f, -14));
            // When look is 1, a face turned about a third toward the viewer is drawn, offset to
            // one side; otherwise the back of the head is drawn.
            if (look == 1) Head(g, c, p, r * 0.35f, p[P.HY], 0.35f, true, eyes);
            else Head(g, c, p, 0, p[P.HY], 1, false, eyes);
        }
    }
}
