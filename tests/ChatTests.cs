using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetOffice.ExcelApi;
using NetOffice.OfficeApi;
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

        // The conversation once the answer to the last question has come (an answer ends with an empty line).
        static string Answered(Control view)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!view.Text.EndsWith(NL + NL) && DateTime.Now < end)
            {
                WinApp.DoEvents();
                Thread.Sleep(20);
            }
            return view.Text;
        }

        // Clicks the ribbon button and hands its chat window (and the conversation view) to the check.
        static void WithChat(WellaVio addin, string id, Action<Form, Control> check)
        {
            addin.Ribbon_OnAction(new RibbonControl { Id = id });
            Form frm = WinApp.OpenForms["frmOpenAI"];
            Assert.NotNull(frm);
            try { check(frm, frm.Controls.Find("txtConversation", true).Single()); }
            finally { frm.Close(); }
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
                string text = Answered(frm.Controls.Find("txtConversation", true).Single());
                // the question holds the fenced code, the stand-in's answer quotes the code it found in the fence
                Assert.Contains("```vba" + NL + code, text);
                Assert.Contains("choice 1:" + NL + "```vba" + NL + "' complete request" + NL + code + NL + "```", text);
            }
            finally
            {
                frm.Close();
            }
        }

        // The ribbon's worksheet commands: explain formula sends the formula with its precedents' values,
        // table leaves the table's description in the prompt box, create formula seeds the range context
        // (with the formula role prompt: three messages with the typed prompt).
        [Fact]
        public void Ribbon_ExplainFormula_Table_CreateFormula()
        {
            Setting settings = NewSetting();
            var addin = new WellaVio { Settings = settings };
            Worksheet ws = (Worksheet)settings.ExcelApplication.ActiveSheet;
            ws.Range("A1").Value = "Price"; ws.Range("B1").Value = "Qty";
            ws.Range("A2").Value = "4"; ws.Range("B2").Value = "3";
            ws.AddListObject(ws.Range("A1:B2"));
            ws.Range("C2").Formula = "=A2*B2";
            ws.Range("C2").Select();

            WithChat(addin, "btnExplainFormula", (frm, view) =>
            {
                string text = Answered(view);
                Assert.Contains("Erkläre mir die folgende Formel: =A2*B2 ($A$2=4, $B$2=3)", text);
                Assert.Contains("Antwort:" + NL + "=SUM(A2)" + NL, text);
            });
            // no reference on the same sheet: the other sheet's value still goes with the formula
            settings.ExcelApplication.ActiveWorkbook.AddWorksheet("Prices").Range("A1").Value = "5";
            ws.Range("D2").Formula = "=Prices!A1*2";
            ws.Range("D2").Select();
            WithChat(addin, "btnExplainFormula", (frm, view) => Assert.Contains("Formel: =Prices!A1*2 (Prices!A1=5)", Answered(view)));
            ws.Range("B2").Select();
            WithChat(addin, "btnTable", (frm, view) => Assert.Equal("A1=Price, B1=Qty, A2=4, B2=3", frm.Controls.Find("txtPrompt", true).Single().Text));
            WithChat(addin, "btnCreateFormula", (frm, view) =>
            {
                frm.Controls.Find("txtPrompt", true).Single().Text = "What does the table hold?";
                frm.Controls.Find("btnSend", true).OfType<Button>().Single().PerformClick();
                Assert.Contains("you wrote \"What does the table hold?\" in a conversation of 3 messages.", Answered(view));
            });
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
