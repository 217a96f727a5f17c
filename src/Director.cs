using System;
using System.Drawing;

namespace NekoSaver
{
    internal sealed class Director : IDisposable
    {
        public Director(int seed, Settings st) { throw new NotImplementedException(); }
        public bool Highlight { get { throw new NotImplementedException(); } }
        public string EpisodeName { get { throw new NotImplementedException(); } }
        public void Update(double dt, Size size) { throw new NotImplementedException(); }
        public void Draw(Graphics g, Size size) { throw new NotImplementedException(); }
        public void Force(Episode e) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
