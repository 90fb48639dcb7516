using System;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 7
    public class frmObjectProperties : Form
    {
        public frmObjectProperties(Setting settings, object context) { throw new NotImplementedException(); }
    }
}
