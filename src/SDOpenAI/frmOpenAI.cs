/*
 * Runs a chat window over an OpenAIApiClient. StartProcessWithPrompt echoes the prompt, sends it
 * on a background thread, brings streamed pieces or the full answer back to the UI thread with
 * BeginInvoke and enables the send button again at the end. Setting the key or organisation swaps
 * in a new client that keeps model and token limit. On Load a prompt left unanswered in the client
 * moves into the prompt box. Labels come from the language file when one is set, otherwise German
 * text is shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BelmeTo;
using WellaVio;

namespace SDOpenAI
{
    // The chat window: Client holds the conversation (AddInHelpers.ShowForm seeds it before Show); each prompt sent
    // goes on with it, and the answers are added below the earlier ones.
    public class frmOpenAI : Form
    {
        private readonly Setting _settings;
        private readonly TextBox txtConversation, txtPrompt;
        private readonly Button btnSend;
        /// <summary>
        /// The values the current client was made with; the setters compare against them to decide
        /// whether a new client is needed.
        /// </summary>
        private string msApiKey, msOrganisation;
        /// <summary>
        /// Set and cleared only on the UI thread; it blocks a second send while an answer is still
        /// coming.
        /// </summary>
        private bool mbBusy;

        public frmOpenAI(Setting settings)
        {
            _settings = settings;
            msApiKey = settings.OpenAIApiKey;
            msOrganisation = settings.OpenAIOrganisation;
            // The first client takes its model from the settings' default code engine.
            Client = NewClient(null);

            Name = "frmOpenAI";
            Text = "OpenAI Chat";
            MinimumSize = new Size(300, 250);
            txtConversation = new TextBox { Name = "txtConversation", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
            txtPrompt = new TextBox { Name = "txtPrompt", Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            btnSend = new Button { Name = "btnSend", Text = "Senden", Dock = DockStyle.Right, Width = 90 };
            btnSend.Click += (s, e) => StartProcessWithPrompt(txtPrompt.Text);
            Panel pnlPrompt = new Panel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(0, 4, 0, 0) };
            pnlPrompt.Controls.Add(txtPrompt);
            pnlPrompt.Controls.Add(btnSend);
            // The prompt panel, added last, docks at the bottom first; the conversation fills what
            // is left.
            Controls.Add(txtConversation);
            Controls.Add(pnlPrompt);

            Load += frmOpenAI_Load;
            FormClosing += (s, e) => _settings.SaveFormPosition(this);
        }

        // A changed key or organisation gives a new client with the same model and token limit; ShowForm sets
        // them before it seeds the conversation, so nothing seeded is lost.
        public string OpenAI_APIKey
        {
            get { return msApiKey; }
            set { if (value != msApiKey) { msApiKey = value; Client = NewClient(Client); } }
        }

        public string OpenAI_ApiOrganisation
        {
            get { return msOrganisation; }
            set { if (value != msOrganisation) { msOrganisation = value; Client = NewClient(Client); } }
        }

        public bool StreamResults { get; set; }
        public OpenAIApiClient Client { get; set; }

        /// <summary>
        /// Copies only Engine and MaxTokens from the old client; the new client's conversation
        /// starts empty.
        /// </summary>
        private OpenAIApiClient NewClient(OpenAIApiClient old)
        {
            OpenAIApiClient client = new OpenAIApiClient(msApiKey, msOrganisation);
            client.Engine = old != null ? old.Engine : _settings.OpenAIDefaultCodeEngine;
            if (old != null)
                client.MaxTokens = old.MaxTokens;
            return client;
        }

        private void frmOpenAI_Load(object sender, EventArgs e)
        {
            try
            {
                _settings.RestoreFormPosition(this);
                if (!string.IsNullOrEmpty(_settings.LanguageFile))
                {
                    _settings.Translate(this);
                    _settings.Translate(btnSend);
                }
                // a prompt inserted before the window showed (the general and table windows) waits in the prompt box
                string sPrompt = Client.TakeUnansweredPrompt();
                if (!string.IsNullOrEmpty(sPrompt))
                    txtPrompt.Text = Lines(sPrompt);
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, _settings, "frmOpenAI_Load");
            }
        }

        // Sends the text with the conversation off the UI thread; the answer (or the client's error) is added below.
        public void StartProcessWithPrompt(string text)
        {
            // A blank prompt or a send while one is running does nothing.
            if (mbBusy || string.IsNullOrWhiteSpace(text))
                return;
            mbBusy = true;
            btnSend.Enabled = false;
            txtPrompt.Clear();
            txtConversation.AppendText(T("frmOpenAI_Question", "Frage", "Question") + ":" + Environment.NewLine + Lines(text) + Environment.NewLine + Environment.NewLine
                                       + T("frmOpenAI_Answer", "Antwort", "Answer") + ":" + Environment.NewLine);
            // Client, stream flag and error count are read on the UI thread, so property changes
            // during the request do not reach the worker.
            OpenAIApiClient client = Client;
            bool bStream = StreamResults;
            int iErrors = client.Errors.Count;
            Thread thread = new Thread(() =>
            {
                string sAnswer = "", sError = "";
                // Raised on the worker thread by GetCompletionResultStream, so each piece is
                // posted to the UI thread.
                EventHandler<OpenAIStreamingEventArgs> onChunk = (s, e) =>
                {
                    string sChunk = Lines(e.Processor.CurrentChunk); // the processor changes with the next chunk
                    OnUi(() => txtConversation.AppendText(sChunk));
                };
                try
                {
                    if (bStream)
                    {
                        client.OpenAIChunk_Recieved += onChunk;
                        // The form's Name serves as the stream id.
                        client.GetCompletionResultStream(text, Name);
                    }
                    else
                    {
                        OpenAIResponse response = client.GetCompletionResult(text);
                        if (response != null)
                            sAnswer = response.ToString();
                    }
                    // Only errors added during this call are shown: with 2 earlier errors and 1
                    // new, Skip(2) yields the new one.
                    sError = string.Join(Environment.NewLine, client.Errors.Skip(iErrors));
                }
                catch (Exception ex)
                {
                    sError = ex.Message;
                    AddInHelpers.StoreLastError(ex, _settings, "frmOpenAI.StartProcessWithPrompt");
                }
                finally
                {
                    // Runs for non-streamed calls too; removing a handler that was never added
                    // changes nothing.
                    client.OpenAIChunk_Recieved -= onChunk;
                }
                // With streaming, sAnswer stays "" because the pieces are already in the
                // conversation; this append then only adds an error, if any, and the blank lines.
                OnUi(() =>
                {
                    if (!string.IsNullOrEmpty(sError))
                        sAnswer += T("frmOpenAI_Error", "Fehler", "Error") + ": " + sError;
                    txtConversation.AppendText(Lines(sAnswer) + Environment.NewLine + Environment.NewLine);
                    mbBusy = false;
                    btnSend.Enabled = true;
                });
            });
            // A background thread does not keep the process alive after the windows close.
            thread.IsBackground = true;
            thread.Start();
        }

        private void OnUi(Action action)
        {
            try
            {
                // Nothing is posted once the form is disposed or before its handle exists.
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(action);
            }
            catch (InvalidOperationException) { } // closed meanwhile
        }

        private string T(string sId, string sGerman, string sEnglish)
        {
            // Without a language file the German text is used; with one, the id and the English
            // text go to Translate.
            return string.IsNullOrEmpty(_settings.LanguageFile) ? sGerman : _settings.Translate(sId, sEnglish);
        }

        private static string Lines(string s)
        {
            // "\n" and "\r\n" both become Environment.NewLine; null gives "".
            return Regex.Replace(s ?? "", "\r?\n", Environment.NewLine);
        }
    }
}
