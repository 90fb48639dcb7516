using System.Windows.Forms;

namespace SDScintillaHelper
{
    // skeleton, filled by issue 5
    public class CodeEditorControl : TextBox
    {
        public void AddText(string text) { AppendText(text); }
    }
}
