using System;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 8
    public class frmProgramInfo : Form
    {
        public frmProgramInfo(Setting settings) { throw new NotImplementedException(); }
    }
}
