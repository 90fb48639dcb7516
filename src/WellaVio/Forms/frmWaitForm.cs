using System;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 4
    public class frmWaitForm : Form
    {
        public frmWaitForm(Action<string> action, string message, string waitMessage, string caption) { throw new NotImplementedException(); }
    }
}
