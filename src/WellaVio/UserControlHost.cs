using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WellaVio
{
    // The COM-visible control the VBA editor's tool window holds; it shows the tool window's control.
    [ComVisible(true), ProgId(WellaVio._progIdControlHost)]
    public class UserControlHost : UserControl
    {
        public void AddUserControl(Control control)
        {
            Controls.Clear();
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }
    }
}
