/*
 * Drives the VBA editor's code completion window against the in-process OpenAIStandIn server. It
 * covers the bar button that starts a completion, AssigneCodeToCompletionForm reducing an answer
 * to its fenced code, and Replace writing that code over the lines kept in the task's
 * CurrentSelection. It also checks Switch moving between the answer and its alternative. Each test
 * builds its own Setting and module through TestHost, and WithForm shows and closes the windows a
 * test creates itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using NetOffice.OfficeApi;
using WellaVio;
using WellaVio.Forms;
using Xunit;
using ZallaFen;

namespace WellaVio.Tests
{
    // The code completion window of the VBA editor: answers shown, switched and put into the module.
    public class CompletionTests : IClassFixture<OpenAIServerFixture>
    {
        /// <summary>
        /// Nine lines: 1 Option Explicit, 2 empty, 3-5 function F, 6 empty, 7-9 sub S; the line
        /// numbers used in the tests refer to this layout.
        /// </summary>
        private const string Module = "Option Explicit\r\n\r\nPublic Function F(a)\r\n    F = a + 1\r\nEnd Function\r\n\r\nPublic Sub S()\r\n    Debug.Print 1\r\nEnd Sub";

        // Shows a completion window for the test and closes it afterwards, whatever happens.
        private static void WithForm(Setting s, Action<frmCodeCompletion> test)
        {
            // The window is closed only if still open, because Replace closes it itself.
            var frm = new frmCodeCompletion(s);
            frm.Show();
            try { test(frm); }
            finally { if (!frm.IsDisposed) frm.Close(); }
        }

        private static void Click(Form frm, string name) { ((Button)frm.Controls.Find(name, true)[0]).PerformClick(); }

        private static string ModuleText(Setting s)
        {
            var cm = s.ExcelApplication.VBE.ActiveCodePane.CodeModule;
            // Lines(1, CountOfLines) returns the whole text of the active module.
            return cm.Lines(1, cm.CountOfLines);
        }

        // Cursor inside the function, the bar's Complete button: the stand-in server's answer (the
        // request's code in a vba fence, text before it) reaches the window streamed, without fences.
        [Fact]
        public void CompleteButton_AnswerCodeReachesTheWindow()
        {
            Setting s = TestHost.NewSetting();
            s.OpenAIApiKey = "sk-test";
            s.SetupGui();
            TestHost.AddModule(s, "Module1", Module);
            s.ExcelApplication.VBE.ActiveCodePane.SetSelection(4, 5, 4, 5);
            ((CommandBarButton)s.ExcelApplication.VBE.CommandBars[Setting.AddInBarName].FindControl(MsoControlType.msoControlButton, Type.Missing, "VBE_BarButton_Complete_Code")).Execute();
            var frm = (frmCodeCompletion)AddInHelpers.GetOpenForm("frmCodeCompletion");
            try
            {
                // The wait bar is showing as soon as the button returns, so the request is still
                // running while the test goes on.
                Assert.True(frm.Controls.Find("prgWait", true)[0].Visible);
                DateTime until = DateTime.Now.AddSeconds(20);
                // Pumps the message queue until the task holds an answer and the wait bar is
                // hidden, or 20 seconds pass, so that the window's updates get applied.
                while ((frm.CurrentTask == null || frm.CurrentTask.Answer == null || frm.Controls.Find("prgWait", true)[0].Visible) && DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Assert.Equal("' complete request\r\nPublic Function F(a)\r\n    F = a + 1\r\nEnd Function", frm.CodeControl.Text.TrimEnd());
            }
            finally
            {
                frm.Close();
                // The handler is taken off the static HotKeyPressed event, so that it does not
                // stay attached once this Setting is gone.
                HotKeyManager.HotKeyPressed -= s.HotKeyManager_OnHotKeyPressed;
            }
        }

        [Fact]
        public void AssigneCode_KeepsOnlyTheFencedCode()
        {
            Setting s = TestHost.NewSetting();
            WithForm(s, frm =>
            {
                // The answer uses "\n" line ends and has text around the fence; the window must
                // show only the fenced lines, with "\r\n" line ends.
                var task = new OpenAIBackgroundTask(s) { Answer = "Here it is:\n```vba\nPublic Function F()\n    F = 1\nEnd Function\n```\nHope it helps." };
                AddInHelpers.AssigneCodeToCompletionForm(frm, task, s);
                Assert.Equal("Public Function F()\r\n    F = 1\r\nEnd Function", frm.CodeControl.Text.TrimEnd());
                Assert.Same(task, frm.CurrentTask);
                // two blocks: both codes, without either block's fence line
                task.Answer = "```vba\nSub A()\nEnd Sub\n```\nand\n```vba\nSub B()\nEnd Sub\n```";
                AddInHelpers.AssigneCodeToCompletionForm(frm, task, s);
                Assert.Equal("Sub A()\r\nEnd Sub\r\nSub B()\r\nEnd Sub", frm.CodeControl.Text.TrimEnd());
            });
        }

        // Complete code takes the procedure under the cursor (position overload; the cursor on its End
        // line), a custom prompt the selected lines (selection overload): both must give the lines
        // Replace overwrites.
        [Theory]
        [InlineData(false, 5, 5, "Option Explicit\r\n\r\nNEW 1\r\nNEW 2\r\n\r\nPublic Sub S()")]
        [InlineData(true, 4, 4, "Option Explicit\r\n\r\nPublic Function F(a)\r\nNEW 1\r\nNEW 2\r\nEnd Function\r\n\r\nPublic Sub S()")]
        public void Replace_PutsTheAnswerInPlaceOfTheSelection(bool bSelection, int iLine0, int iLine1, string sExpectedStart)
        {
            Setting s = TestHost.NewSetting();
            TestHost.AddModule(s, "Module1", Module);
            s.ExcelApplication.VBE.ActiveCodePane.SetSelection(iLine0, 1, iLine1, 1);
            var task = new OpenAIBackgroundTask(s) { Answer = "```vba\nNEW 1\nNEW 2\n```" };
            task.CurrentSelection = bSelection ? NetOfficeHelpers.GetCode_Context(s) : NetOfficeHelpers.GetCode_Context(s, NetOfficeHelpers.GetCode_Position(s), true);
            WithForm(s, frm =>
            {
                AddInHelpers.AssigneCodeToCompletionForm(frm, task, s);
                Click(frm, "btnReplace");
                Assert.True(frm.IsDisposed);
            });
            // In both cases sub S must follow unchanged after the replaced lines.
            Assert.StartsWith(sExpectedStart + "\r\n    Debug.Print 1", ModuleText(s));
        }

        [Fact]
        public void Replace_InAnotherModule_ChangesNothing()
        {
            Setting s = TestHost.NewSetting();
            TestHost.AddModule(s, "Module1", Module);
            s.ExcelApplication.VBE.ActiveCodePane.SetSelection(4, 1, 4, 1);
            var task = new OpenAIBackgroundTask(s) { Answer = "NEW" };
            // The context comes from Module1 before a second module is added; Replace must then
            // leave Module1's nine lines untouched.
            task.CurrentSelection = NetOfficeHelpers.GetCode_Context(s, NetOfficeHelpers.GetCode_Position(s), true);
            TestHost.AddModule(s, "Module2", Module);
            WithForm(s, frm =>
            {
                AddInHelpers.AssigneCodeToCompletionForm(frm, task, s);
                Click(frm, "btnReplace");
            });
            Assert.Equal(Module, s.ExcelApplication.VBE.ActiveVBProject.VBComponents["Module1"].CodeModule.Lines(1, 9));
        }

        [Fact]
        public void Switch_ShowsTheAlternativeThenTheFirstAnswerAgain()
        {
            Setting s = TestHost.NewSetting();
            WithForm(s, frm =>
            {
                var task = new OpenAIBackgroundTask(s) { Answer = "```vba\nFIRST\n```", AlternativeAnswers = new List<string> { "```vba\nSECOND\n```" } };
                AddInHelpers.AssigneCodeToCompletionForm(frm, task, s);
                // PerformClick does nothing on a hidden button, so the Switch button must be shown
                // first.
                frm.SetSwitchCodeButtonVisible();
                Click(frm, "btnSwitch");
                Assert.Equal("SECOND", frm.CodeControl.Text.Trim());
                // The second click returns to the first answer instead of staying on the last
                // alternative.
                Click(frm, "btnSwitch");
                Assert.Equal("FIRST", frm.CodeControl.Text.Trim());
            });
        }
    }
}
