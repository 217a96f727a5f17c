using System;
using System.Drawing;
using System.Windows.Forms;

namespace NekoSaver
{
    internal sealed class CoverForm : Form
    {
        public bool Quit;
        public CoverForm(Rectangle bounds) { throw new NotImplementedException(); }
    }
}
