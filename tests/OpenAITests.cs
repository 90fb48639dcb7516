/*
 * Starts the OpenAIStandIn server once per test class on a free loopback port and points the
 * client at it through OPENAI_BASE_URL. The tests check four ways the add-in calls it: a plain
 * call returning the trimmed answer, and a streamed background task that fills the completion
 * window in chunks and collects an alternative. They also check a refused key, which leaves an
 * empty answer with the reason in Errors, and an unlicensed task, which sends nothing. Dispose
 * stops the server and clears the variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using OpenAIServer;
using WellaVio.Forms;
using Xunit;

namespace WellaVio.Tests
{
    // The OpenAI stand-in server runs in this process on a free port; OPENAI_BASE_URL points the client at it.
    public class OpenAIServerFixture : IDisposable
    {
        public OpenAIServerFixture()
        {
            // Port 0 makes the system pick a free port; the probe listener is stopped at once so
            // that the server can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            OpenAIStandIn.Start(port);
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", "http://127.0.0.1:" + port + "/v1");
        }

        public void Dispose()
        {
            OpenAIStandIn.Stop();
            // Null removes the variable from the process environment.
            Environment.SetEnvironmentVariable("OPENAI_BASE_URL", null);
        }
    }

    public class OpenAITests : IClassFixture<OpenAIServerFixture>
    {
        const string Code = "Sub Demo()\r\n    x = 1\r\nEnd Sub";

        static Setting NewSetting(string key, bool licensed = true)
        {
            Setting settings = TestHost.NewSetting(licensed);
            settings.OpenAIApiKey = key;
            return settings;
        }

        [Fact]
        public void PlainCall_WaitWindowReturnsTrimmedAnswer()
        {
            Setting settings = NewSetting("sk-test");
            // The create_formula_direct prompt plus the user's text; the server answers with a SUM
            // over the range named in it.
            string answer = settings.GetOpenAICompletitionTask(OpenAIHelpers.Prompts["create_formula_direct"] + "total of B2:B9 ");
            Assert.Equal("=SUM(B2:B9)", answer);
            Assert.Empty(settings.OpenAIClient.Errors);
        }

        [Fact]
        public void StreamedTask_ChunksThenWholeAnswerAndAlternative()
        {
            Setting settings = NewSetting("sk-test");
            // Streaming and alternatives are both on, so the task must carry the first choice in
            // Answer and the second in AlternativeAnswers.
            settings.OpenAIStreamResults = true;
            settings.UseCodeAlternatives = true;
            // the completion window needs the window icon: without it ShowForm's error box would block the run
            SDImages.GraphicsHelper.GetIconFromImage(SDImages.ImageLoader.GetImageFromList(settings.ImageList16, 133));

            settings.GetOpenAICompletitionTaskBackground(OpenAIHelpers.Prompts["VBACodeOptimization"] + " " + Code, "CodeCompletion", null, false, "Function Helper()\r\nEnd Function");
            var frm = (frmCodeCompletion)AddInHelpers.GetOpenForm("frmCodeCompletion");
            try
            {
                // chunks reach the window through Setting's handler as appended text, seen when the queue is pumped
                var texts = new List<string>();
                frm.CodeControl.TextChanged += (s, e) => texts.Add(frm.CodeControl.Text);

                DateTime until = DateTime.Now.AddSeconds(20);
                // Waits without pumping messages, since the answer is set outside the UI thread;
                // the window's text changes pile up until DoEvents runs below.
                while ((frm.CurrentTask == null || frm.CurrentTask.Answer == null) && DateTime.Now < until)
                    Thread.Sleep(20);
                Application.DoEvents();
                OpenAIBackgroundTask task = frm.CurrentTask;

                Assert.NotNull(task);
                Assert.True(task.UseStreaming);
                // ThreadId must parse as a Guid.
                Assert.True(Guid.TryParse(task.ThreadId, out Guid id));
                Assert.Equal("gpt-3.5-turbo choice 1:\n```vba\n' optimize request\n" + Code + "\n```", task.Answer);
                Assert.Equal(new[] { "gpt-3.5-turbo choice 2:\n```vba\n' optimize request, choice 2\n" + Code + "\n```" }, task.AlternativeAnswers);
                Assert.Empty(task.Client.Errors);
                // the code control shows the answer's "\n" as Windows line ends
                Assert.True(texts.Select(t => t.Replace("\r\n", "\n")).Count(t => t.Length > 0 && t.Length < task.Answer.Length && task.Answer.StartsWith(t)) > 1, "chunks: " + string.Join(" | ", texts));
            }
            finally
            {
                frm.Close();
            }
        }

        [Fact]
        public void RefusedKey_CallReturnsEmptyAndErrorsSayWhy()
        {
            Setting settings = NewSetting("wrong-key");
            // A refused key gives an empty string rather than an exception.
            Assert.Equal("", settings.GetOpenAICompletitionTask("Hello"));
            Assert.StartsWith("Incorrect API key provided", settings.OpenAIClient.Errors.Last());
        }

        [Fact]
        public void NoLicence_TaskSendsNoRequest()
        {
            Setting settings = NewSetting("sk-test", false);
            Assert.False(settings.IsLicensed);
            var task = new OpenAIBackgroundTask(settings);
            var finished = new ManualResetEventSlim();
            // The handler is attached before the start, so the finish cannot be missed.
            task.OpenAIBackgroundTask_Finished += (s, e) => finished.Set();
            task.StartOpenAICompletitionTaskBackground("Hello");

            Assert.True(finished.Wait(20000));
            Assert.Equal("", task.Answer);
            // the licence message alone: a request would have brought the server's 401 for the missing key
            Assert.Equal(new[] { "Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen" }, task.Client.Errors);
        }
    }
}
