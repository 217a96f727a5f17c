using System;
using System.Drawing;

namespace NekoSaver
{
    internal sealed class Cat
    {
        public static Cat Demo(float x, float y, int dir, int coat, double scale, float[] pose, double t) { throw new NotImplementedException(); }
        public void SetBack(bool back, int look) { throw new NotImplementedException(); }
        public void Draw(Graphics g, Font f) { throw new NotImplementedException(); }
    }
}
