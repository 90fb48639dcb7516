using System;
using System.Windows.Forms;
using SDScintillaHelper;

namespace WellaVio.Forms
{
    // skeleton, filled by issue 5
    public class frmCodeCompletion : Form
    {
        public frmCodeCompletion(Setting settings) { Name = "frmCodeCompletion"; CodeControl = new CodeEditorControl(); Controls.Add(CodeControl); }
        public CodeEditorControl CodeControl { get; private set; }
        public OpenAIBackgroundTask CurrentTask { get; set; }
        public void SetProgressbarVisible(bool visible) { }
        public void SetSwitchCodeButtonVisible() { }
        public void CopyCode() { throw new NotImplementedException(); }
    }
}
