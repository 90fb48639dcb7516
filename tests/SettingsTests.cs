using System;
using System.Linq;
using System.Windows.Forms;
using WellaVio;
using Xunit;
using ZallaFen;

namespace WellaVio.Tests
{
    // Shortcuts: their text form, the hotkey list built from the saved ones, and the action a pressed key starts.
    public class SettingsTests
    {
        [Fact]
        public void HotKey_ParseReadsWhatToStringWrites()
        {
            Assert.Equal("Ctrl+Shift+K", new HotKey(Keys.K, Keys.Shift | Keys.Control).ToString());
            foreach (string s in new[] { "Ctrl+Shift+K", "Alt+F5", "Ctrl+Shift+Alt+D1", "Shift+Oemplus" })
                Assert.Equal(s, HotKey.Parse(s).ToString());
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

            Assert.Equal(new[] { "Ctrl+Shift+K|VBE_BarButton_Complete_Code", "Ctrl+Alt+O|VBE_BarButton_Open_CodeWindow", "Ctrl+Shift+C|", "Ctrl+Shift+V|" },
                s.HotKeyList.Select(h => h.ToString() + "|" + h.ButtonTag).ToArray());
        }

        [Fact]
        public void HotKeyPressed_OpenCodeWindowKeyOpensTheCodeWindow()
        {
            Setting s = TestHost.NewSetting();
            s.Shortcut_CompleteCode = "Ctrl+Shift+K";
            s.Shortcut_OpenCodeWindow = "Ctrl+Shift+O";

            s.HotKeyManager_OnHotKeyPressed(null, new HotKeyEventArgs { Key = Keys.O, Modifiers = Keys.Control | Keys.Shift });

            Form frm = AddInHelpers.GetOpenForm("frmCodeCompletion");
            Assert.NotNull(frm);
            frm.Close();
        }
    }
}
