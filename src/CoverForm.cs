/*
 * A black, borderless, topmost window over a given screen area. Any key, any click, or a mouse
 * move past the SaverForm.Moved threshold sets the Quit flag; the window does not close itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NekoSaver
{
    /// <summary>3D版が動いている間、主画面以外を黒く覆う窓。全画面の SaverForm と同じ入力で Quit を立てる。</summary>
    internal sealed class CoverForm : Form
    {
        public bool Quit;
        /// <summary>
        /// First mouse position seen by this window, kept separately from SaverForm's own.
        /// </summary>
        private Point? first;

        public CoverForm(Rectangle bounds)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.Black;
            Bounds = bounds;
        }

        protected override void OnKeyDown(KeyEventArgs e) { Quit = true; }
        protected override void OnMouseDown(MouseEventArgs e) { Quit = true; }
        /// <summary>
        /// Screen coordinates, so the threshold is measured in the same units as SaverForm's.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { if (SaverForm.Moved(ref first, PointToScreen(e.Location))) Quit = true; }
    }
}
