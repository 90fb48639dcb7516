using System;
using System.Collections.Generic;

namespace BelmeTo
{
    // skeleton, filled by issue 4
    public class OpenAIApiClient
    {
        public OpenAIApiClient(string apiKey, string organisation) { }
        public string Engine { get; set; }
        public int MaxTokens { get; set; }
        public int NumberOfChoices { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public event EventHandler<OpenAIStreamingEventArgs> OpenAIChunk_Recieved;
        public event EventHandler<OpenAIStreamingEventArgs> OpenAIStreaming_Finished;
        public void InsertPrompt(string text) { throw new NotImplementedException(); }
        public void InsertAnswer(string text) { throw new NotImplementedException(); }
        public void ClearPromptsAndAnswers() { }
        // the last turn when it is a prompt without answer, taken out of the conversation (frmOpenAI puts it in its prompt box); else null
        public string TakeUnansweredPrompt() { throw new NotImplementedException(); }
        public OpenAIResponse GetCompletionResult(string message) { throw new NotImplementedException(); }
        public void GetCompletionResultStream(string message, string id) { throw new NotImplementedException(); }
    }

    public class OpenAIResponse
    {
        public List<string> Answers { get; } = new List<string>();
        public override string ToString() { return Answers.Count > 0 ? Answers[0] : ""; }
    }

    public class StreamProcessor
    {
        public List<string> Answers { get; } = new List<string>();
        public string CurrentChunk { get; set; }
    }

    public class OpenAIStreamingEventArgs : EventArgs
    {
        public string ID { get; set; }
        public StreamProcessor Processor { get; set; }
    }
}
