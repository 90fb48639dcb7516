using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetOffice.ExcelApi;
using SDControls;
using Xunit;
using WinApp = System.Windows.Forms.Application;

namespace WellaVio.Tests
{
    // The chat window and the cell command against the OpenAI stand-in server (OpenAIServerFixture).
    public class ChatTests : IClassFixture<OpenAIServerFixture>
    {
        static readonly string NL = Environment.NewLine;

        static Setting NewSetting()
        {
            Setting settings = TestHost.NewSetting();
            settings.OpenAIApiKey = "sk-test";
            return settings;
        }

        [Fact]
        public void ExplainCode_SendsFencedCodeAtOnceAndShowsAnswer()
        {
            Setting settings = NewSetting();
            string code = "Sub Demo()" + NL + "    x = 1" + NL + "End Sub";
            AddInHelpers.ShowForm("frmOpenAI_Explain_Code", settings, code);
            Form frm = WinApp.OpenForms["frmOpenAI"];
            Assert.NotNull(frm);
            try
            {
                Control view = frm.Controls.Find("txtConversation", true).Single();
                DateTime end = DateTime.Now.AddSeconds(20);
                while (!view.Text.Contains("choice 1") && DateTime.Now < end)
                {
                    WinApp.DoEvents();
                    Thread.Sleep(20);
                }
                // the question holds the fenced code, the stand-in's answer quotes the code it found in the fence
                Assert.Contains("```vba" + NL + code, view.Text);
                Assert.Contains("choice 1:" + NL + "```vba" + NL + "' complete request" + NL + code + NL + "```", view.Text);
            }
            finally
            {
                frm.Close();
            }
        }

        [Fact]
        public void CreateFormulaDirect_WritesAnswerIntoCellAsFormula()
        {
            Setting settings = NewSetting();
            Worksheet ws = (Worksheet)settings.ExcelApplication.ActiveSheet;
            ws.Range("B2").Value = "total";
            ws.Range("B2").Select();
            string offered = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var box = WinApp.OpenForms.OfType<frmInputBoxAddIn>().FirstOrDefault();
                if (box == null)
                    return;
                timer.Stop();
                Control input = box.Controls.Find("txtInput", true).Single();
                offered = input.Text;
                input.Text = "total of C2:C9";
                box.AcceptButton.PerformClick();
            };
            timer.Start();
            AddInHelpers.DoOpenAITextAction("create_formula_direct", settings);
            timer.Dispose();
            Assert.Equal("total", offered);
            Assert.Equal("=SUM(C2:C9)", ws.Range("B2").Formula);
        }
    }
}
