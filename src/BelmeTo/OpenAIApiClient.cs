/*
 * Keeps a chat conversation as a list of role/content turns and sends it, plus a new prompt, to
 * the chat completions endpoint. Send builds and posts the request. GetCompletionResult waits for
 * the whole JSON answer, while GetCompletionResultStream reads server-sent event lines as they
 * arrive. Both add the prompt and the first answer to the conversation only after a successful
 * reply, so a failed call leaves the conversation as it was. Streaming reports text of the first
 * choice through OpenAIChunk_Recieved and then raises OpenAIStreaming_Finished. The small classes
 * at the end carry one answer string per choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelmeTo
{
    // Client of the OpenAI chat completions API: POST {base}/chat/completions, plain or streamed (server-sent events).
    // Errors of the API or the network land in Errors, they are never thrown at the caller.
    public class OpenAIApiClient
    {
        /// <summary>
        /// Endpoint root used when OPENAI_BASE_URL is unset or blank.
        /// </summary>
        public const string DefaultBaseUrl = "https://api.openai.com/v1";

        private readonly string msApiKey;
        private readonly string msOrganisation;
        /// <summary>
        /// Conversation turns, oldest first; each dictionary holds exactly the keys "role" and
        /// "content".
        /// </summary>
        private readonly List<Dictionary<string, string>> lstMessages = new List<Dictionary<string, string>>();

        /// <summary>
        /// Runs once, before the first instance or static member is used; a failure to switch
        /// protocols is ignored and requests go out with the default list.
        /// </summary>
        static OpenAIApiClient()
        {
            // Mono's default protocol list may lack TLS 1.2, which the API demands
            if (Type.GetType("Mono.Runtime") != null)
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch (Exception) { }
            }
        }

        public OpenAIApiClient(string apiKey, string organisation)
        {
            msApiKey = apiKey;
            msOrganisation = organisation;
        }

        /// <summary>
        /// Sent as "model"; its first letter also decides which token-limit field Send writes.
        /// </summary>
        public string Engine { get; set; } = "gpt-3.5-turbo";
        /// <summary>
        /// Zero or less sends no token limit at all.
        /// </summary>
        public int MaxTokens { get; set; }
        /// <summary>
        /// Only values above 1 add "n" to the request, so the API's own default of one choice
        /// applies otherwise.
        /// </summary>
        public int NumberOfChoices { get; set; } = 1;
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Raised only for non-empty content of choice 0, on the thread that called
        /// GetCompletionResultStream.
        /// </summary>
        public event EventHandler<OpenAIStreamingEventArgs> OpenAIChunk_Recieved;
        public event EventHandler<OpenAIStreamingEventArgs> OpenAIStreaming_Finished;

        // why this client may send no request (no licence, no key: OpenAIBackgroundTask), else null
        internal string Refusal { get; set; }

        /// <summary>
        /// Read from the environment on every access, so a changed variable takes effect with the
        /// next request.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                string sUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
                // Trailing slashes are cut so that appending "/chat/completions" gives exactly one
                // slash, e.g. a value ending in "/v1/" becomes one ending in "/v1".
                return (String.IsNullOrWhiteSpace(sUrl) ? DefaultBaseUrl : sUrl.Trim()).TrimEnd('/');
            }
        }

        public void InsertPrompt(string text) { lstMessages.Add(Turn("user", text)); }
        public void InsertAnswer(string text) { lstMessages.Add(Turn("assistant", text)); }
        public void ClearPromptsAndAnswers() { lstMessages.Clear(); }

        // the last turn when it is a prompt without answer, taken out of the conversation (frmOpenAI puts it in its prompt box); else null
        public string TakeUnansweredPrompt()
        {
            if (lstMessages.Count == 0 || lstMessages[lstMessages.Count - 1]["role"] != "user")
                return null;
            string sPrompt = lstMessages[lstMessages.Count - 1]["content"];
            lstMessages.RemoveAt(lstMessages.Count - 1);
            return sPrompt;
        }

        private static Dictionary<string, string> Turn(string role, string text)
        {
            // Null text becomes "", so no turn is ever serialised with a null content.
            return new Dictionary<string, string> { { "role", role }, { "content", text ?? "" } };
        }

        /// <summary>
        /// Returns one answer per choice in index order, or null after any failure, with the
        /// message added to Errors; a choice without message content gives "".
        /// </summary>
        public OpenAIResponse GetCompletionResult(string message)
        {
            try
            {
                JObject answer;
                using (var resp = Send(message, false))
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    answer = JObject.Parse(reader.ReadToEnd());

                var result = new OpenAIResponse();
                // Choices without an index sort as 0; a reply without "choices" throws here and
                // ends up in Errors.
                foreach (var choice in answer["choices"].OrderBy(c => (int?)c["index"] ?? 0))
                    result.Answers.Add((string)choice["message"]?["content"] ?? "");
                // A reply with an empty choice list counts as a failure, so nothing joins the
                // conversation.
                if (result.Answers.Count == 0)
                    throw new InvalidDataException("The answer holds no choices.");

                // Only the first answer is kept as the assistant turn, even when several choices
                // came back.
                InsertPrompt(message);
                InsertAnswer(result.Answers[0]);
                return result;
            }
            catch (Exception ex)
            {
                Errors.Add(ErrorMessage(ex));
                return null;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread until the stream ends; id is passed through
        /// unchanged to both events so listeners can tell streams apart.
        /// </summary>
        public void GetCompletionResultStream(string message, string id)
        {
            var processor = new StreamProcessor();
            try
            {
                using (var resp = Send(message, true))
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string sLine;
                    while ((sLine = reader.ReadLine()) != null)
                    {
                        // Lines without the data prefix (blank separators, event names, comments)
                        // carry no payload.
                        if (!sLine.StartsWith("data:"))
                            continue;
                        // "data: {...}" loses its five prefix characters and surrounding spaces.
                        string sData = sLine.Substring(5).Trim();
                        // The sentinel marks the end of the stream; anything after it is not read.
                        if (sData == "[DONE]")
                            break;
                        var chunk = JObject.Parse(sData);
                        // An error object inside the stream is thrown so that the catch below
                        // records its message.
                        if (chunk["error"] != null)
                            throw new InvalidDataException((string)chunk["error"]["message"]);
                        foreach (var choice in chunk["choices"] ?? new JArray())
                        {
                            // Choices may arrive out of order: a first chunk with index 2 grows an
                            // empty list to three empty strings before appending.
                            int i = (int?)choice["index"] ?? 0;
                            while (processor.Answers.Count <= i)
                                processor.Answers.Add("");
                            string sText = (string)choice["delta"]?["content"];
                            // Deltas with only a role or empty content add nothing and raise no
                            // event.
                            if (String.IsNullOrEmpty(sText))
                                continue;
                            processor.Answers[i] += sText;
                            // CurrentChunk holds just this piece; Answers[0] holds everything of
                            // choice 0 so far.
                            if (i == 0)
                            {
                                processor.CurrentChunk = sText;
                                OpenAIChunk_Recieved?.Invoke(this, new OpenAIStreamingEventArgs { ID = id, Processor = processor });
                            }
                        }
                    }
                }
                // Reached only without an exception, so a stream broken midway leaves the
                // conversation unchanged.
                if (processor.Answers.Count > 0)
                {
                    InsertPrompt(message);
                    InsertAnswer(processor.Answers[0]);
                }
            }
            catch (Exception ex)
            {
                Errors.Add(ErrorMessage(ex));
            }
            // Listeners of the finish event always find at least one (possibly empty) answer and
            // an empty CurrentChunk.
            if (processor.Answers.Count == 0)
                processor.Answers.Add("");
            processor.CurrentChunk = "";
            OpenAIStreaming_Finished?.Invoke(this, new OpenAIStreamingEventArgs { ID = id, Processor = processor });
        }

        /// <summary>
        /// Posts the conversation plus message without storing message; callers add it after
        /// success. Throws when Refusal is set and, through GetResponse, on network errors or an
        /// error status.
        /// </summary>
        private HttpWebResponse Send(string message, bool bStream)
        {
            if (Refusal != null)
                throw new InvalidOperationException(Refusal);
            // A copy, so the stored conversation is untouched by this request.
            var messages = new List<Dictionary<string, string>>(lstMessages) { Turn("user", message) };
            var body = new Dictionary<string, object> { { "model", Engine }, { "messages", messages } };
            if (MaxTokens > 0)
                body[Engine.StartsWith("o") ? "max_completion_tokens" : "max_tokens"] = MaxTokens;
            if (NumberOfChoices > 1)
                body["n"] = NumberOfChoices;
            if (bStream)
                body["stream"] = true;
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));

            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/chat/completions");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Accept = bStream ? "text/event-stream" : "application/json";
            // 300000 ms, five minutes, for the connection and the response headers.
            req.Timeout = 300000;
            req.Headers["Authorization"] = "Bearer " + msApiKey;
            if (!String.IsNullOrEmpty(msOrganisation))
                req.Headers["OpenAI-Organization"] = msOrganisation;
            // The length is set before the request stream is opened and the body written.
            req.ContentLength = data.Length;
            using (var stream = req.GetRequestStream())
                stream.Write(data, 0, data.Length);
            // A 4xx or 5xx status makes GetResponse throw a WebException that still carries the
            // response, which ErrorMessage reads.
            return (HttpWebResponse)req.GetResponse();
        }

        // the API's own error text ({"error":{"message":...}}) when there is one, else the network's
        private static string ErrorMessage(Exception ex)
        {
            // Only a WebException with an HTTP response has a body to read; timeouts or name
            // failures give the exception's own message.
            var resp = (ex as WebException)?.Response as HttpWebResponse;
            if (resp == null)
                return ex.Message;
            // E.g. status 401 with description "Unauthorized" gives "401 Unauthorized".
            string sBody = "", sStatus = (int)resp.StatusCode + " " + resp.StatusDescription;
            try
            {
                // The response is disposed here after its body is read.
                using (resp)
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    sBody = reader.ReadToEnd();
                string sMessage = (string)JObject.Parse(sBody)["error"]?["message"];
                if (!String.IsNullOrEmpty(sMessage))
                    return sMessage;
            }
            catch (Exception) { }
            // Used when the body is no JSON or has no error message, e.g. "502 Bad Gateway: "
            // followed by the raw body.
            return sStatus + (String.IsNullOrEmpty(sBody) ? "" : ": " + sBody);
        }
    }

    /// <summary>
    /// Result of a non-streamed call; ToString gives the first choice or "".
    /// </summary>
    public class OpenAIResponse
    {
        public List<string> Answers { get; } = new List<string>();
        public override string ToString() { return Answers.Count > 0 ? Answers[0] : ""; }
    }

    /// <summary>
    /// One instance is shared by all events of one stream and keeps changing until the finish
    /// event.
    /// </summary>
    public class StreamProcessor
    {
        public List<string> Answers { get; } = new List<string>();
        public string CurrentChunk { get; set; }
    }

    /// <summary>
    /// ID is the id passed to GetCompletionResultStream.
    /// </summary>
    public class OpenAIStreamingEventArgs : EventArgs
    {
        public string ID { get; set; }
        public StreamProcessor Processor { get; set; }
    }
}
