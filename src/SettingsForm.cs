using System;
using System.Windows.Forms;

namespace NekoSaver
{
    internal sealed class SettingsForm : Form
    {
        public SettingsForm(Settings st) { throw new NotImplementedException(); }
    }
}
