using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WellaVio
{
    // skeleton, filled by issue 3
    [ComVisible(true)]
    public class UserControlHost : UserControl
    {
    }
}
