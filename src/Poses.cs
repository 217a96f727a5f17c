namespace NekoSaver
{
    // Pose parameter slots.
    internal static class P
    {
        public const int BX = 0;    // body ellipse center X/Y, semi-axes W/H
        public const int BY = 1;
        public const int BW = 2;
        public const int BH = 3;
        public const int BR = 4;
        public const int HX = 5;    // head center
        public const int HY = 6;
        public const int HR = 7;    // head radius
        public const int HF = 8;    // how far the face turns to the viewer
        public const int HROT = 9;  // head rotation (deg)
        public const int MOUTH = 10;
        public const int EYES = 11;
        public const int LEG = 12;
        public const int HAUNCH = 13;
        public const int STRETCH = 14;
        public const int PAW = 15;
        public const int STRIDE = 16;
        public const int BOB = 17;
        /// <summary>
        /// T0X through T3Y hold the four leg origins as X then Y pairs, so leg k uses slots 18+2k
        /// and 19+2k.
        /// </summary>
        public const int T0X = 18;
        public const int T0Y = 19;
        public const int T1X = 20;
        public const int T1Y = 21;
        public const int T2X = 22;
        public const int T2Y = 23;
        public const int T3X = 24;
        public const int T3Y = 25;
        public const int TSWAY = 26;
        public const int ZZZ = 27;
        public const int TFRONT = 28;
        /// <summary>
        /// N must stay one more than the highest slot, so appending a slot means raising it.
        /// </summary>
        public const int N = 29;    // count
    }

    /// <summary>
    /// ポーズ。値の並びは P の順：BX BY BW BH BR, HX HY HR HF HROT, MOUTH EYES LEG HAUNCH STRETCH,
    /// PAW STRIDE BOB, T0X T0Y T1X T1Y T2X T2Y T3X T3Y, TSWAY ZZZ TFRONT。
    /// 長さは猫の単位（足もとが原点、前が +X、上が -Y）。脚 0,1 が前脚、2,3 が後ろ脚（偶数が手前）。
    /// </summary>
    internal static class Poses
    {
        public static readonly float[] Walk =
            { 0, -40, 34, 17, 0, 38, -56, 15, 0.15f, 0, 0, 1, 30, 12, 0, 0, 9, 1.5f, 22, -34, 17, -34, -22, -34, -17, -34, 6, 0, 0 };
        public static readonly float[] Watch =
            { 0, -40, 34, 17, 0, 38, -58, 15, 0.8f, -8, 0, 1, 30, 12, 0, 0, 0, 0, 22, -34, 17, -34, -22, -34, -17, -34, 10, 0, 0 };
        public static readonly float[] Sit =
            { -8, -32, 27, 18, -58, 10, -70, 15, 0.55f, 0, 0, 1, 36, 18, 0, 0, 0, 0, 10, -34, 5, -34, -12, -8, -6, -8, 3, 0, 1 };
        public static readonly float[] Groom =
            { -8, -32, 27, 18, -58, 14, -62, 15, 0.3f, 22, 0.25f, 0.25f, 36, 18, 0, 1, 0, 0, 10, -34, 5, -34, -12, -8, -6, -8, 2, 0, 1 };
        public static readonly float[] Yawn =
            { -8, -32, 27, 18, -58, 9, -72, 15, 0.55f, -22, 1, 0, 36, 18, 0, 0, 0, 0, 10, -34, 5, -34, -12, -8, -6, -8, 4, 0, 1 };
        public static readonly float[] Stretch =
            { -6, -36, 35, 15, 14, 36, -36, 15, 0.3f, 8, 0.5f, 0.15f, 44, 12, 22, 0, 0, 0, 20, -26, 15, -26, -26, -42, -21, -42, 8, 0, 0 };
        public static readonly float[] Sleep =
            { 0, -15, 34, 15, 0, 30, -15, 13, 0.6f, 14, 0, 0, 5, 15, 0, 0, 0, 0, 20, -8, 14, -8, -18, -8, -12, -8, 1, 3, 1 };
    }

    internal enum Episode { Idle, KeyWalk, SitBlock, CursorPlay, SleepKeys }
}
