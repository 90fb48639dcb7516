using System;
using System.Windows.Forms;
using WellaVio;

namespace SDControls
{
    // skeleton, filled by issue 5
    public class frmInputBoxAddIn : Form
    {
        public frmInputBoxAddIn(Setting settings) { throw new NotImplementedException(); }
        public string Prompt { get; set; }
        public string Caption { get; set; }
        public string Result { get; set; }
    }
}
