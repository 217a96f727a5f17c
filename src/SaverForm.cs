using System;
using System.Drawing;
using System.Windows.Forms;

namespace NekoSaver
{
    internal sealed class SaverForm : Form
    {
        public SaverForm(Rectangle bounds, SaverMode mode, IntPtr parent, Settings st, int seed) { throw new NotImplementedException(); }
    }
}
