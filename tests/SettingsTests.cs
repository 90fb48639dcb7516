/*
 * Tests the settings window and the language file window through their controls: each is opened
 * with AddInHelpers.ShowForm, edited through controls found by name, and saved with its Save
 * button. The test then reads back the ini file, the hotkey list or the translation. Further tests
 * check the HotKey text format, how RefillHotKeyList turns the Shortcut_ properties into entries,
 * and what HotKeyManager_OnHotKeyPressed opens for a key.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WellaVio;
using Xunit;
using ZallaFen;

namespace WellaVio.Tests
{
    // The settings and language file windows; shortcuts: their text form, the hotkey list built from the saved
    // ones, and the action a pressed key starts.
    public class SettingsTests
    {
        /// <summary>
        /// Single makes the test fail if the name is missing or occurs more than once.
        /// </summary>
        private static Control Find(Form frm, string name) { return frm.Controls.Find(name, true).Single(); }

        [Fact]
        public void SettingsWindow_SaveWritesIniFileAndHotKeyList()
        {
            Setting s = TestHost.NewSetting();
            AddInHelpers.ShowForm("frmSettings", s, null);
            Form frm = AddInHelpers.GetOpenForm("frmSettings");
            Find(frm, "txtOpenAIApiKey").Text = "sk-entered";
            ((CheckBox)Find(frm, "chkUseCodeAlternatives")).Checked = true;
            ((CheckBox)Find(frm, "chkShowUserRibbon")).Checked = false;
            // The shortcut is typed in lower case; saving must store the normalized
            // "Ctrl+Shift+K".
            Find(frm, "txtShortcut_CompleteCode").Text = "ctrl+shift+k";
            ((Button)Find(frm, "btnSave")).PerformClick();

            Assert.True(frm.IsDisposed);
            // The ini name joins WellaVio._iniFile, "_" and the Windows user name.
            string[] ini = File.ReadAllLines(Path.Combine(s.AddInPath, WellaVio._iniFile + "_" + Environment.UserName + ".ini"));
            Assert.Contains("OpenAIApiKey=sk-entered", ini);
            Assert.Contains("UseCodeAlternatives=True", ini);
            Assert.Contains("ShowUserRibbon=False", ini);
            Assert.Contains("ShortcutVBE_BarButton_Complete_Code=Ctrl+Shift+K", ini);
            // Only the complete-code shortcut is set here, so the list holds one entry with its
            // button tag.
            Assert.Equal(new[] { "Ctrl+Shift+K|VBE_BarButton_Complete_Code" }, s.HotKeyList.Select(h => h.ToString() + "|" + h.ButtonTag).ToArray());
        }

        [Fact]
        public void LanguageFileWindow_SavedTextIsWrittenAndTranslated()
        {
            Setting s = TestHost.NewSetting();
            string sFile = Path.Combine(s.AddInPath, "english.lng");
            File.WriteAllLines(sFile, new[] { "OpenAI_WaitMessage=Please wait ...", "frmTest_btnOK=OK" });
            s.LanguageFile = sFile;
            Assert.Equal("Please wait ...", s.Translate("OpenAI_WaitMessage", "")); // the file is loaded before the edit

            AddInHelpers.ShowForm("frmLanguageFile", s, sFile);
            Form frm = AddInHelpers.GetOpenForm("frmLanguageFile");
            ((DataGridView)Find(frm, "grdTexts")).Rows[0].Cells[1].Value = "One moment = please";
            ((Button)Find(frm, "btnSave")).PerformClick();

            // The new text contains " = "; the grid's first row is the OpenAI_WaitMessage entry,
            // with its text in the second cell.
            Assert.Contains("OpenAI_WaitMessage=One moment = please", File.ReadAllLines(sFile));
            // The passed default is not used, because the Setting picks up the saved text without
            // LanguageFile being assigned again.
            Assert.Equal("One moment = please", s.Translate("OpenAI_WaitMessage", "Bitte warten ..."));
        }

        [Fact]
        public void HotKey_ParseReadsWhatToStringWrites()
        {
            Assert.Equal("Ctrl+Shift+K", new HotKey(Keys.K, Keys.Shift | Keys.Control).ToString());
            foreach (string s in new[] { "Ctrl+Shift+K", "Alt+F5", "Ctrl+Shift+Alt+D1", "Shift+Oemplus" })
                Assert.Equal(s, HotKey.Parse(s).ToString());
            // Parse ignores case and reads "control" as Ctrl; the round trips above show ToString
            // writing modifiers in the order Ctrl, Shift, Alt.
            Assert.Equal("Ctrl+Alt+F5", HotKey.Parse("control+ALT+f5").ToString());
        }

        [Fact]
        public void RefillHotKeyList_TakesTheSavedShortcutsWithTheirButtonTags()
        {
            Setting s = TestHost.NewSetting();
            s.Shortcut_CompleteCode = "Ctrl+Shift+K";
            s.Shortcut_OpenCodeWindow = "Ctrl+Alt+O";
            s.Shortcut_CopyCode = "Ctrl+Shift+C";
            s.Shortcut_PasteCode = "Ctrl+Shift+V";

            s.RefillHotKeyList();

            // The copy and paste shortcuts get an empty button tag; the entries follow the order
            // complete code, open code window, copy, paste.
            Assert.Equal(new[] { "Ctrl+Shift+K|VBE_BarButton_Complete_Code", "Ctrl+Alt+O|VBE_BarButton_Open_CodeWindow", "Ctrl+Shift+C|", "Ctrl+Shift+V|" },
                s.HotKeyList.Select(h => h.ToString() + "|" + h.ButtonTag).ToArray());
        }

        [Fact]
        public void HotKeyPressed_OpenCodeWindowKeyOpensTheCodeWindow()
        {
            Setting s = TestHost.NewSetting();
            s.Shortcut_CompleteCode = "Ctrl+Shift+K";
            s.Shortcut_OpenCodeWindow = "Ctrl+Shift+O";

            // The handler is called directly, with a null sender. The complete-code shortcut is
            // set too, so the handler must tell the two keys apart.
            s.HotKeyManager_OnHotKeyPressed(null, new HotKeyEventArgs { Key = Keys.O, Modifiers = Keys.Control | Keys.Shift });

            Form frm = AddInHelpers.GetOpenForm("frmCodeCompletion");
            Assert.NotNull(frm);
            frm.Close();
        }
    }
}
