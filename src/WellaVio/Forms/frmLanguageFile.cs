using System;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 8
    public class frmLanguageFile : Form
    {
        public frmLanguageFile(Setting settings, string languageFile) { throw new NotImplementedException(); }
    }
}
