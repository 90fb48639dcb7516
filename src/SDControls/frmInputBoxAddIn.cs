/*
 * Builds the prompt dialog entirely in code: a label, a multi-line text box and OK/Cancel buttons,
 * with the window position restored on load and saved on close through the given Setting, which
 * also translates the buttons when a language file is set.
 */
using System;
using System.Windows.Forms;
using WellaVio;

namespace SDControls
{
    // Asks for one text: Prompt is shown above the box and offered in it (selected, so typing
    // replaces it); Result is the box's text on OK and "" on Cancel or close.
    public class frmInputBoxAddIn : Form
    {
        private readonly Label lblPrompt = new Label { Name = "lblPrompt", Dock = DockStyle.Top, AutoSize = false, Height = 36 };
        private readonly TextBox txtInput = new TextBox { Name = "txtInput", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };

        public frmInputBoxAddIn(Setting settings)
        {
            Name = "frmInputBoxAddIn";
            Text = settings.AddInName;
            // Stays "" until FormClosing sets it.
            Result = "";
            Size = new System.Drawing.Size(480, 240);
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            var btnOK = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK };
            var btnCancel = new Button { Name = "btnCancel", Text = "Abbrechen", DialogResult = DialogResult.Cancel };
            var pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            // Right-to-left flow puts the first control, Cancel, at the right edge and OK to its
            // left.
            pnlButtons.Controls.AddRange(new Control[] { btnCancel, btnOK });
            // The button panel, added last, docks first at the bottom, the label takes the top and
            // the text box fills the rest.
            Controls.AddRange(new Control[] { txtInput, lblPrompt, pnlButtons });
            // The text box does not accept Return, so Enter presses OK even though it is
            // multi-line.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Load += (s, e) =>
            {
                if (!String.IsNullOrEmpty(settings.LanguageFile))
                    foreach (Control ctlX in new Control[] { btnOK, btnCancel })
                        settings.Translate(ctlX);
                settings.RestoreFormPosition(this);
                txtInput.SelectAll();
            };
            FormClosing += (s, e) =>
            {
                // Closing by the title bar or Escape leaves DialogResult other than OK, so Result
                // is "".
                Result = DialogResult == DialogResult.OK ? txtInput.Text : "";
                settings.SaveFormPosition(this);
            };
        }

        public string Prompt
        {
            get { return lblPrompt.Text; }
            // The prompt also becomes the starting text, which Load then selects.
            set { lblPrompt.Text = value; txtInput.Text = value; }
        }

        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        public string Result { get; set; }
    }
}
