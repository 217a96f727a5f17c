/*
 * Lists the three display modes: full screen, preview and window.
 */
namespace NekoSaver
{
    internal enum SaverMode { FullScreen, Preview, Window }
}
