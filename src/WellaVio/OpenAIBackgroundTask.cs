using System;
using System.Collections.Generic;
using BelmeTo;
using ZallaFen.VBE;

namespace WellaVio
{
    // skeleton, filled by issue 4
    public class OpenAIBackgroundTask
    {
        public OpenAIBackgroundTask(Setting settings) { }
        public string ThreadId { get; set; }
        public object CurrentContext { get; set; }
        public VBECodeSelection CurrentSelection { get; set; }
        public bool UseAlternative { get; set; }
        public string StartMessage { get; set; }
        public bool UseStreaming { get; set; }
        public OpenAIApiClient Client { get; set; }
        public string Answer { get; set; }
        public List<string> AlternativeAnswers { get; set; } = new List<string>();
        public event EventHandler<OpenAIBackgroundTaskEventArgs> OpenAIBackgroundTask_Finished;
        public void StartOpenAICompletitionTaskBackground(string message) { throw new NotImplementedException(); }
        public void StartOpenAICompletitionStreamBackground(string message, string id) { throw new NotImplementedException(); }
    }

    public class OpenAIBackgroundTaskEventArgs : EventArgs
    {
        public string ThreadId { get; set; }
    }
}
