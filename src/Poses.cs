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
        /// <summary>
        /// T0X through T3Y hold the four leg origins as X then Y pairs, so leg k uses slots 18+2k
        /// and 19+2k.
        /// </summary>
        public const int HF = 8;
        public const int HROT = 9;  // head rotation (deg)
        public const int MOUTH = 10;
        public const int EYES = 11;
        public const int LEG = 12;
        public const int HAUNCH = 13;
        public const int STRETCH = 14;
        public const int PAW = 15;
        public const int STRIDE = 16;
        public const int BOB = 17;
        public const int T0X = 18;  // four leg origins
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

    internal static class Poses
    {
        public static readonly float[] Walk = new float[P.N], Watch = new float[P.N], Sit = new float[P.N],
            Groom = new float[P.N], Yawn = new float[P.N], Stretch = new float[P.N], Sleep = new float[P.N];
    }

    internal enum Episode { Idle, KeyWalk, SitBlock, CursorPlay, SleepKeys }
}
