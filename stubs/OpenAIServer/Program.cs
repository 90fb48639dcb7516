// Stands in for the OpenAI chat completions API (POST /v1/chat/completions, plain and streamed, n choices).
// A missing key, or one not shaped like the API's "sk-..." keys, is refused with 401 as the API does.
// Listens on 127.0.0.1 only; every answer is computed from the request: VBA code comes back in a ```vba
// fence, a formula request gets "=" + a function over the first cell reference, else a sentence quoting it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OpenAIServer
{
    public static class OpenAIStandIn
    {
        static HttpListener listener;
        static readonly Regex rxCode = new Regex(@"\b((Public|Private|Friend)[ \t]+)?(Static[ \t]+)?(Sub|Function|Property[ \t]+[GLS]et)[ \t]+\w+[ \t]*\(");
        static readonly Regex rxFence = new Regex(@"```(vba|vb)?[ \t]*\r?\n(.*?)(```|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex rxRef = new Regex(@"\$?\b[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?\b");
        static readonly string[] formulaFunctions = { "SUM", "AVERAGE", "MAX", "MIN" };

        public static void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var l = listener;
            new Thread(() => Loop(l)) { IsBackground = true }.Start();
        }

        public static void Stop()
        {
            try { listener?.Close(); } catch { }
            listener = null;
        }

        static void Loop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                if (ctx.Request.HttpMethod != "POST" || (path != "/v1/chat/completions" && path != "/chat/completions"))
                {
                    Error(res, 404, "Invalid URL (" + ctx.Request.HttpMethod + " " + path + ")", "invalid_request_error", null);
                    return;
                }
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim() == "")
                {
                    Error(res, 401, "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", "invalid_request_error", "invalid_api_key");
                    return;
                }
                string key = auth.Substring(7).Trim();
                // Only the prefix is checked, so any key starting with sk- is accepted, while the
                // real API rejects keys that belong to no account.
                if (!key.StartsWith("sk-"))
                {
                    Error(res, 401, "Incorrect API key provided: " + (key.Length > 6 ? key.Substring(0, 3) + "****" + key.Substring(key.Length - 2) : "****") + ".", "invalid_request_error", "invalid_api_key");
                    return;
                }
                JObject req;
                using (var rd = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    try { req = JObject.Parse(rd.ReadToEnd()); }
                    catch (JsonException ex) { Error(res, 400, "We could not parse the JSON body of your request. (" + ex.Message + ")", "invalid_request_error", null); return; }
                }
                var messages = req["messages"] as JArray;
                if (messages == null || messages.Count == 0)
                {
                    Error(res, 400, "'messages' is a required property and must not be empty", "invalid_request_error", null);
                    return;
                }
                // A missing model becomes an empty string here, while the real API answers 400
                // when model is absent.
                string model = (string)req["model"] ?? "";
                int n = req["n"] != null ? (int)req["n"] : 1;
                bool stream = req["stream"] != null && (bool)req["stream"];
                // An n below 1 still yields one choice here, whereas the real API refuses it with
                // 400.
                var answers = Enumerable.Range(0, Math.Max(1, n)).Select(i => Answer(model, messages, i)).ToList();
                string id = "chatcmpl-" + Guid.NewGuid().ToString("N");
                long created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (!stream)
                {
                    // Usage counts whitespace-separated words, not the tokenizer tokens the real
                    // API reports, so these numbers differ from real usage.
                    int prompt = messages.Sum(m => Words((string)m["content"]).Count), completion = answers.Sum(a => Words(a).Count);
                    Write(res, 200, "application/json", JsonConvert.SerializeObject(new
                    {
                        id, @object = "chat.completion", created, model,
                        choices = answers.Select((a, i) => new { index = i, message = new { role = "assistant", content = a }, finish_reason = "stop" }),
                        usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion }
                    }));
                    return;
                }
                res.StatusCode = 200;
                res.ContentType = "text/event-stream";
                res.SendChunked = true;
                var pieces = answers.Select(a => Pieces(a)).ToList();
                var os = res.OutputStream;
                Action<int, object, string> send = (i, delta, finish) =>
                {
                    var chunk = new { id, @object = "chat.completion.chunk", created, model, choices = new[] { new { index = i, delta, finish_reason = finish } } };
                    byte[] b = Encoding.UTF8.GetBytes("data: " + JsonConvert.SerializeObject(chunk) + "\n\n");
                    os.Write(b, 0, b.Length);
                    os.Flush();
                };
                for (int i = 0; i < answers.Count; i++)
                    send(i, new { role = "assistant", content = "" }, null);
                for (int k = 0; k < pieces.Max(p => p.Count); k++)
                    for (int i = 0; i < answers.Count; i++)
                        if (k < pieces[i].Count) send(i, new { content = pieces[i][k] }, null);
                for (int i = 0; i < answers.Count; i++)
                    send(i, new { }, "stop");
                byte[] done = Encoding.UTF8.GetBytes("data: [DONE]\n\n");
                os.Write(done, 0, done.Length);
                os.Close();
            }
            catch (Exception ex)
            {
                try { Error(res, 500, "The server had an error while processing your request. (" + ex.Message + ")", "server_error", null); } catch { }
            }
        }

        // The answer of choice i (0-based) computed from the conversation.
        public static string Answer(string model, JArray messages, int i)
        {
            // Answers follow fixed rules rather than sampling, so the same request always gets the
            // same text, unlike the real API.
            var last = messages.LastOrDefault(m => (string)m["role"] == "user") ?? messages.Last();
            string msg = (string)last["content"] ?? "";
            string lower = msg.ToLowerInvariant();
            var fence = rxFence.Match(msg);
            var code = rxCode.Match(msg);
            if (fence.Success || code.Success)
            {
                string sCode = (fence.Success ? fence.Groups[2].Value : msg.Substring(code.Index)).Trim('\r', '\n');
                string kind = lower.Contains("optimi") ? "optimize" : lower.Contains("comment") || lower.Contains("kommentar") ? "comment" : "complete";
                return model + " choice " + (i + 1) + ":\n```vba\n' " + kind + " request" + (i > 0 ? ", choice " + (i + 1) : "") + "\n" + sCode + "\n```";
            }
            if (lower.Contains("formula") || lower.Contains("formel"))
            {
                var r = rxRef.Match(msg);
                if (r.Success) return "=" + formulaFunctions[i % formulaFunctions.Length] + "(" + r.Value + ")";
                var w = Words(msg);
                return "=" + (w.Count > 0 ? w[0].Trim() : "0") + (i > 0 ? "_" + (i + 1) : "");
            }
            string first = msg.Split('\n')[0].Trim();
            return model + " answers" + (i > 0 ? " (choice " + (i + 1) + ")" : "") + ": you wrote \"" + first + "\" in a conversation of " + messages.Count + " message" + (messages.Count == 1 ? "" : "s") + ".";
        }

        static List<string> Words(string s)
        {
            return Regex.Matches(s ?? "", @"\s*\S+\s*").Cast<Match>().Select(m => m.Value).ToList();
        }

        // a few words per streamed piece
        static List<string> Pieces(string s)
        {
            var w = Words(s);
            var list = new List<string>();
            // Pieces of three words each take the place of the API's streamed token deltas.
            for (int i = 0; i < w.Count; i += 3) list.Add(string.Concat(w.Skip(i).Take(3)));
            return list;
        }

        static void Error(HttpListenerResponse res, int status, string message, string type, string code)
        {
            Write(res, status, "application/json", JsonConvert.SerializeObject(new { error = new { message, type, param = (string)null, code } }));
        }

        static void Write(HttpListenerResponse res, int status, string type, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = b.Length;
            res.OutputStream.Write(b, 0, b.Length);
            res.OutputStream.Close();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5111;
            OpenAIStandIn.Start(port);
            Console.WriteLine("OpenAI stand-in listening on http://127.0.0.1:" + port + "/v1 (OPENAI_BASE_URL)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
