using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SDScintillaHelper
{
    // The code view of the completion window: a plain multi-line text box in a monospace font.
    // Answers may come with bare "\n" line ends, which a Windows text box does not break on.
    public class CodeEditorControl : TextBox
    {
        public CodeEditorControl()
        {
            Multiline = true;
            WordWrap = false;
            AcceptsTab = true;
            ScrollBars = ScrollBars.Both;
            Font = new Font(FontFamily.GenericMonospace, 10f);
        }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = ToNewLines(value); }
        }

        public void AddText(string text) { AppendText(ToNewLines(text)); }

        private static string ToNewLines(string text) { return text == null ? "" : Regex.Replace(text, "\r?\n", "\r\n"); }
    }
}
