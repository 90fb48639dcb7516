/*
 * Wraps one OpenAI request with its own client, built in the constructor from the settings. When
 * the licence or the key is missing, the client gets a refusal text. The caller sets options such
 * as StartMessage and UseAlternative, then calls one of the two start methods, and both go through
 * Start. Start sets the number of choices, inserts the start prompt and runs the request on a
 * background thread. The non-streaming path stores Answer and AlternativeAnswers and then raises
 * OpenAIBackgroundTask_Finished with ThreadId. The streaming path leaves results to the client's
 * own events for the given id. Exceptions are stored as the last error, tagged with ThreadId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelmeTo;
using ZallaFen.VBE;

namespace WellaVio
{
    // One request to OpenAI that runs beside the editor. Each task has its own client, so that two tasks at once
    // share neither handlers nor conversation.
    public class OpenAIBackgroundTask
    {
        private readonly Setting _settings;

        public OpenAIBackgroundTask(Setting settings)
        {
            _settings = settings;

            // same conditions as Setting.OpenAIClient (licence and key); without them the client sends nothing
            // and its Errors says why, when a start is asked for
            Client = new OpenAIApiClient(settings.IsLicensed ? settings.OpenAIApiKey : "", settings.OpenAIOrganisation);
            Client.Engine = settings.OpenAIDefaultCodeEngine;
            bool bTranslate = !String.IsNullOrEmpty(settings.LanguageFile);
            // The licence is checked before the key, so an unlicensed user sees only the licence
            // message; with a language file the text is translated, otherwise it is German.
            if (!settings.IsLicensed)
                Client.Refusal = bTranslate ? settings.Translate("Message_NotLicensed", "Please first enter your license in the settings") : "Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen";
            else if (String.IsNullOrEmpty(settings.OpenAIApiKey))
                Client.Refusal = bTranslate ? settings.Translate("Message_NoOpenAIApiKey", "Please first enter your OpenAI Api Key in the settings") : "Bitte hinterlegen Sie zuerst ihren OpenAI Api Key in den Einstellungen";
        }

        /// <summary>
        /// Set by each start: a new GUID for a plain request, or the caller's id for streaming.
        /// </summary>
        public string ThreadId { get; set; }
        public object CurrentContext { get; set; }
        public VBECodeSelection CurrentSelection { get; set; }
        public bool UseAlternative { get; set; }
        public string StartMessage { get; set; }
        public bool UseStreaming { get; set; }
        public OpenAIApiClient Client { get; set; }
        public string Answer { get; set; }
        /// <summary>
        /// Starts as an empty list, so the switch button stays hidden until a result brings
        /// alternatives.
        /// </summary>
        public List<string> AlternativeAnswers { get; set; } = new List<string>();
        /// <summary>
        /// Raised on the worker thread, so handlers that touch forms must marshal to the UI thread.
        /// </summary>
        public event EventHandler<OpenAIBackgroundTaskEventArgs> OpenAIBackgroundTask_Finished;

        public void StartOpenAICompletitionTaskBackground(string message)
        {
            ThreadId = Guid.NewGuid().ToString();
            Start(() =>
            {
                OpenAIResponse response = Client.GetCompletionResult(message);
                // A null response leaves Answer empty and keeps the previous AlternativeAnswers;
                // the event is still raised.
                Answer = response != null ? response.ToString() : "";
                if (response != null)
                    AlternativeAnswers = response.Answers.Skip(1).ToList();
                OpenAIBackgroundTask_Finished?.Invoke(this, new OpenAIBackgroundTaskEventArgs { ThreadId = ThreadId });
            });
        }

        // the client raises OpenAIChunk_Recieved / OpenAIStreaming_Finished with the id
        public void StartOpenAICompletitionStreamBackground(string message, string id)
        {
            ThreadId = id;
            UseStreaming = true;
            Start(() => Client.GetCompletionResultStream(message, id));
        }

        private void Start(Action request)
        {
            // UseAlternative is read here, so it must be set before a start method is called.
            Client.NumberOfChoices = UseAlternative ? 2 : 1;
            if (!String.IsNullOrEmpty(StartMessage))
                Client.InsertPrompt(StartMessage);

            Thread thread = new Thread(() =>
            {
                try
                {
                    request();
                }
                catch (Exception ex)
                {
                    // If the request throws, the Finished event above is not raised, and the error
                    // is only stored.
                    AddInHelpers.StoreLastError(ex, _settings, "OpenAIBackgroundTask " + ThreadId);
                }
            });
            // A background thread does not keep the host process alive once the add-in shuts down.
            thread.IsBackground = true;
            thread.Start();
        }
    }

    public class OpenAIBackgroundTaskEventArgs : EventArgs
    {
        public string ThreadId { get; set; }
    }
}
