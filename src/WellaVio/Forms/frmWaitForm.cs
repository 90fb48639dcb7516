using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // Shows the wait message while the action runs with the message on a background thread; closes itself when
    // the action ends.
    public class frmWaitForm : Form
    {
        private readonly Action<string> _action;
        private readonly string _message;
        private bool _finished;

        public frmWaitForm(Action<string> action, string message, string waitMessage, string caption)
        {
            _action = action;
            _message = message;
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 90);
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Bottom, Height = 20 });
            Controls.Add(new Label { Text = waitMessage, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Thread thread = new Thread(() =>
            {
                try
                {
                    _action(_message);
                }
                catch (Exception ex)
                {
                    // the caller's action logs its own errors; this one would end the process on this thread
                    System.Diagnostics.Trace.TraceError("frmWaitForm: " + ex);
                }
                finally
                {
                    BeginInvoke((MethodInvoker)delegate { _finished = true; Close(); });
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        // only the end of the action closes the window
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            e.Cancel = !_finished && e.CloseReason == CloseReason.UserClosing;
            base.OnFormClosing(e);
        }
    }
}
