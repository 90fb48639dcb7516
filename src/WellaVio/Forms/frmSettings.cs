using System;
using DevExpress.XtraEditors;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 8
    public class frmSettings : XtraForm
    {
        public frmSettings(Setting settings) { throw new NotImplementedException(); }
    }
}
