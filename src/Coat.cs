namespace NekoSaver
{
    internal sealed class Coat
    {
        public static Coat[] All { get { throw new System.NotImplementedException(); } }
        public string Name;
    }
}
