using System;

namespace NekoSaver
{
    internal sealed class Zukan
    {
        public static string FilePath { get { throw new NotImplementedException(); } }
        public static Zukan Load(string path) { throw new NotImplementedException(); }
    }
}
