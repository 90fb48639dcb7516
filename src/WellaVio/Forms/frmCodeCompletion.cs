/*
 * Shows one answer in a code editor view, with a marquee progress bar and a button bar below it.
 * Background task threads drive it through SetProgressbarVisible and SetSwitchCodeButtonVisible,
 * and both methods move themselves onto the UI thread first. SetProgressbarVisible(true) clears
 * the view for a new answer. SetSwitchCodeButtonVisible resets the shown index and shows the
 * switch button only when CurrentTask has alternatives. SwitchCode then steps through the task's
 * answers and passes each one to AddInHelpers. The buttons for replacing, copying and switching
 * all rely on CurrentTask and _settings being set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SDScintillaHelper;

namespace WellaVio.Forms
{
    // Shows the code of an answer from the VBA editor's completion requests; the background tasks
    // fill it through AddInHelpers (Assigne/AddCodeToCompletionForm), Replace puts it into the module.
    public class frmCodeCompletion : Form
    {
        /// <summary>
        /// Used on Load for translation and restoring the position, on closing for saving it, and
        /// passed to every AddInHelpers call.
        /// </summary>
        private readonly Setting _settings;
        /// <summary>
        /// Docked at the bottom but added before the button panel, so it sits just above the
        /// buttons and is hidden until an answer is awaited.
        /// </summary>
        private readonly ProgressBar prgWait = new ProgressBar { Name = "prgWait", Dock = DockStyle.Bottom, Height = 12, Style = ProgressBarStyle.Marquee, Visible = false };
        private readonly Button btnSwitch = new Button { Name = "btnSwitch", Text = "Alternative", AutoSize = true, Visible = false };
        /// <summary>
        /// Index into the list that SwitchCode builds: 0 is Answer and 1 onward are the
        /// alternatives.
        /// </summary>
        private int _iShownAnswer;

        public frmCodeCompletion(Setting settings)
        {
            _settings = settings;
            Name = "frmCodeCompletion";
            Text = settings.AddInName + " - Code";
            Size = new System.Drawing.Size(700, 500);
            CodeControl = new CodeEditorControl { Name = "CodeControl", Dock = DockStyle.Fill };
            var btnReplace = new Button { Name = "btnReplace", Text = "Ersetzen", AutoSize = true };
            var btnCopy = new Button { Name = "btnCopy", Text = "Kopieren", AutoSize = true };
            var btnClose = new Button { Name = "btnClose", Text = "Schließen", AutoSize = true };
            var pnlButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            // With right-to-left flow, the first control in this array, btnClose, lands at the
            // right edge and btnSwitch ends up leftmost.
            pnlButtons.Controls.AddRange(new Control[] { btnClose, btnCopy, btnReplace, btnSwitch });
            // WinForms docks controls from the back of the z-order, so pnlButtons takes the bottom
            // first, prgWait goes above it, and CodeControl, added first, fills what is left.
            Controls.AddRange(new Control[] { CodeControl, prgWait, pnlButtons });
            btnReplace.Click += (s, e) => AddInHelpers.ReplaceCode(this, _settings);
            btnCopy.Click += (s, e) => CopyCode();
            btnClose.Click += (s, e) => Close();
            btnSwitch.Click += (s, e) => SwitchCode();
            Load += (s, e) =>
            {
                // Translation runs only when a language file is set; the form and each button in
                // the panel are passed one by one.
                if (!String.IsNullOrEmpty(_settings.LanguageFile))
                {
                    _settings.Translate(this);
                    foreach (Control ctlX in pnlButtons.Controls)
                        _settings.Translate(ctlX);
                }
                _settings.RestoreFormPosition(this);
            };
            FormClosing += (s, e) => _settings.SaveFormPosition(this);
        }

        public CodeEditorControl CodeControl { get; private set; }
        public OpenAIBackgroundTask CurrentTask { get; set; }

        // Shown while an answer is awaited; a new request starts with an empty code view, so that
        // streamed chunks are not appended to the previous answer.
        public void SetProgressbarVisible(bool visible)
        {
            // Task threads call this, so the call is re-posted with BeginInvoke and the worker
            // does not wait for the UI.
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { SetProgressbarVisible(visible); });
                return;
            }
            if (visible)
                CodeControl.Text = "";
            prgWait.Visible = visible;
        }

        public void SetSwitchCodeButtonVisible()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)SetSwitchCodeButtonVisible);
                return;
            }
            // Resetting to 0 makes the first Switch click show the first alternative (index 1).
            _iShownAnswer = 0;
            btnSwitch.Visible = CurrentTask != null && CurrentTask.AlternativeAnswers != null && CurrentTask.AlternativeAnswers.Count > 0;
        }

        // Cycles through Answer and each alternative; CurrentTask stays, so Replace keeps its place.
        private void SwitchCode()
        {
            // Example: Answer plus two alternatives gives three entries, so successive clicks show
            // 1, 2, 0, 1 and so on.
            var lstAnswers = new List<string> { CurrentTask.Answer };
            lstAnswers.AddRange(CurrentTask.AlternativeAnswers);
            _iShownAnswer = (_iShownAnswer + 1) % lstAnswers.Count;
            AddInHelpers.AssigneCodeToCompletionForm(this, lstAnswers[_iShownAnswer], _settings);
        }

        public void CopyCode()
        {
            try
            {
                // An empty view leaves the clipboard untouched, and a failing clipboard call is
                // stored as the last error instead of leaving the click handler.
                if (!String.IsNullOrEmpty(CodeControl.Text))
                    Clipboard.SetText(CodeControl.Text);
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, _settings, "CopyCode");
            }
        }
    }
}
