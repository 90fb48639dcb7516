// Stand-in for DevExpress WinForms (XtraForm and its skinnable LookAndFeel): a plain Windows Forms form that remembers the skin name.
namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public string SkinName { get; private set; } = "";

        public void SetSkinStyle(string skinName) { SkinName = skinName ?? ""; }
    }
}

namespace DevExpress.XtraEditors
{
    public class XtraForm : System.Windows.Forms.Form
    {
        public DevExpress.LookAndFeel.UserLookAndFeel LookAndFeel { get; } = new DevExpress.LookAndFeel.UserLookAndFeel();
    }
}
