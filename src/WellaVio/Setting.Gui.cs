using System;

namespace WellaVio
{
    public partial class Setting
    {
        // skeleton, filled by issue 3
        private void SetupGuiInternal() { throw new NotImplementedException(); }
    }
}
