using System;
using System.Windows.Forms;

namespace NekoSaver
{
    internal sealed class ZukanForm : Form
    {
        public ZukanForm(Zukan z) { throw new NotImplementedException(); }
    }
}
