using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WellaVio
{
    // The COM-visible control that the VBA editor's tool window holds (Setting.SetupToolWindow makes it).
    [ComVisible(true), ProgId(WellaVio._progIdControlHost)]
    public class UserControlHost : UserControl
    {
    }
}
