/*
 * Drives the add-in end to end through its connection entry point. Connect gives each test a fresh
 * Excel application with one workbook and sheet, and a Setting tied to a new temporary folder and
 * a unique registry path, then calls OnConnection. The first test checks the VBE command bar and
 * Code Window context menu after connecting, their rebuild after the bar is deleted, a click
 * reaching the log, and removal on disconnection. The second clicks the import button twice. The
 * third parses the ribbon XML and checks that each callback it names resolves on the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Extensibility;
using NetOffice.ExcelApi;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi;
using Xunit;

namespace WellaVio.Tests
{
    public class StartTests
    {
        // Connects the add-in as Excel does, handing in a Setting with its own folder and registry path.
        private static WellaVio Connect(bool bLogging = false)
        {
            // The GUID in "N" form (32 hex digits, no hyphens) makes both the folder and the
            // registry key unique per call, so repeated or parallel runs never share ini, log or
            // registry state.
            string sId = Guid.NewGuid().ToString("N");
            string sDir = Path.Combine(Path.GetTempPath(), "wellavio-tests", sId);
            Directory.CreateDirectory(sDir);
            // The ini file is written before OnConnection, so EnableLogging=True is already in
            // place when the add-in connects and the log file exists for the click check in the
            // first test.
            if (bLogging)
                File.WriteAllText(Path.Combine(sDir, WellaVio._iniFile + "_" + Environment.UserName + ".ini"), "EnableLogging=True\r\n");

            var app = new NetOffice.ExcelApi.Application();
            // Sheet1 and the workbook's ThisWorkbook are the two components the import test
            // expects ahead of the imported ones.
            app.AddWorkbook("Book1").AddWorksheet("Sheet1");

            var addin = new WellaVio();
            addin.Settings = new Setting { AddInPath = sDir, AddInRegistryPath = "Software\\WellaVioTests\\" + sId + "\\" };
            // OnConnection takes the custom array by ref, so it needs a variable; an empty object
            // array passes no custom arguments.
            Array custom = new object[0];
            addin.OnConnection(app, ext_ConnectMode.ext_cm_AfterStartup, new AddIn(WellaVio._progId), ref custom);
            return addin;
        }

        private static string[] Tags(Setting s, string barName)
        {
            // The tags come back in control order, so the Equal checks on this array also check
            // the order of the buttons.
            return s.ExcelApplication.VBE.CommandBars[barName].Controls.Select(c => c.Tag).ToArray();
        }

        [Fact]
        public void Connection_BuildsBarAndContextMenu_ClicksReachHandler_DisconnectRemovesThem()
        {
            WellaVio addin = Connect(true);
            Setting s = addin.Settings;
            string[] barTags = { "VBE_BarButton_BelmeTo_Chat", "VBE_BarButton_Explain_Code", "VBE_BarButton_Complete_Code",
                "VBE_BarButton_Optimize_Code", "VBE_BarButton_AddComments", "VBE_BarButton_Custom_Prompt", "VBE_BarButton_Open_CodeWindow",
                "VBE_BarButton_VBAModule_Inspector", "VBE_BarButton_Import_VBA_Classes", "VBE_BarButton_BelmeTo_Settings" };
            // Skip(1).Take(5) keeps the entries from Explain_Code to Custom_Prompt (indexes 1 to
            // 5) and swaps their prefix, e.g. VBE_BarButton_Explain_Code becomes
            // VBE_ContextMenu_BarButton_Explain_Code.
            string[] contextTags = barTags.Skip(1).Take(5).Select(t => t.Replace("VBE_BarButton_", "VBE_ContextMenu_BarButton_")).ToArray();

            Assert.True(s.IsLicensed);
            // The registry path is new and holds no key, yet after connecting the add-in must
            // count as licensed with a key starting with the DEMO prefix.
            Assert.StartsWith("DEMO - ", s.LicenseKey);
            Assert.True(s.ExcelApplication.VBE.CommandBars[Setting.AddInBarName].Visible);
            Assert.Equal(barTags, Tags(s, Setting.AddInBarName));
            Assert.Equal(contextTags, Tags(s, "Code Window"));
            // 15 is the 10 bar buttons plus the 5 context-menu buttons, so every created button
            // must be in the list.
            Assert.Equal(15, s.CommandBarButtonList.Count);

            // the bar vanished: CheckVBEGui builds it again without doubling the context menu
            ZallaFen.NetOfficeHelpers.DeleteBar(s, Setting.AddInBarName);
            s.CheckVBEGui();
            Assert.Equal(barTags, Tags(s, Setting.AddInBarName));
            // Comparing the whole array fails with ten entries if the five context buttons were
            // added a second time.
            Assert.Equal(contextTags, Tags(s, "Code Window"));

            // a click reaches _barBtn_ClickEvent (no code pane: the inspector does nothing more)
            var btn = (CommandBarButton)s.ExcelApplication.VBE.CommandBars[Setting.AddInBarName].FindControl(MsoControlType.msoControlButton, Type.Missing, "VBE_BarButton_VBAModule_Inspector");
            // Execute fires the button's click, so the handler runs and writes its log line before
            // the log is read below.
            btn.Execute();
            string sLog = Path.Combine(s.AddInPath, WellaVio._logFile + "_" + Environment.UserName + ".txt");
            // FileShare.ReadWrite lets the read succeed while the add-in may still have the log
            // open for writing.
            using (var reader = new StreamReader(new FileStream(sLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("Button Click: VBE_BarButton_VBAModule_Inspector", reader.ReadToEnd());
            Assert.True(File.Exists(Path.Combine(s.AddInPath, WellaVio._iniFile + "_" + Environment.UserName + ".ini")));

            Array custom = new object[0];
            // Host shutdown must remove the bar, leave the Code Window menu with no controls and
            // set the log handler to null.
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Assert.Null(s.ExcelApplication.VBE.CommandBars[Setting.AddInBarName]);
            Assert.Empty(Tags(s, "Code Window"));
            Assert.Null(s.LogFileHandler);
        }

        [Fact]
        public void ImportButton_TwiceImportsTheThreeModulesOnce()
        {
            Setting s = Connect().Settings;
            var btn = (CommandBarButton)s.ExcelApplication.VBE.CommandBars[Setting.AddInBarName].FindControl(MsoControlType.msoControlButton, Type.Missing, "VBE_BarButton_Import_VBA_Classes");

            // each import ends in a message box with the results: close it
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (o, e) => System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close());
            timer.Start();
            btn.Execute();
            // The second click hits modules that already exist; the component list below must
            // still name each of them once.
            btn.Execute();
            // Disposing stops the timer so it cannot close forms after this test.
            timer.Dispose();

            VBComponents comps = s.ExcelApplication.VBE.ActiveVBProject.VBComponents;
            // Equal over the whole list checks count and order: five components, the two from the
            // workbook first, then the module and the two classes.
            Assert.Equal(new[] { "ThisWorkbook", "Sheet1", "OpenAI", "clsOpenAIRequest", "clsOpenAIMessage" }, comps.Select(c => c.Name).ToArray());
            Assert.Equal(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule, comps["OpenAI"].Type);
            Assert.Contains("Public Function AskOpenAI(", comps["OpenAI"].CodeModule.Lines(1, 100));
            foreach (string sClass in new[] { "clsOpenAIRequest", "clsOpenAIMessage" })
            {
                CodeModule cm = comps[sClass].CodeModule;
                Assert.Equal(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_ClassModule, comps[sClass].Type);
                Assert.StartsWith("'****", cm.Lines(1, 1));
                // Both header lines of each class are exactly 75 characters long.
                Assert.Equal(75, cm.Lines(1, 1).Length);
                Assert.Equal(75, cm.Lines(2, 1).Length);
                Assert.StartsWith("'" + s.AddInName + " (Standard Edition) built ", cm.Lines(2, 1));
            }
        }

        [Fact]
        public void RibbonXml_NamesOnlyCallbacksTheClassHas()
        {
            XDocument doc = XDocument.Parse(new WellaVio().GetCustomUI("Microsoft.Excel.Workbook"));
            // Every attribute whose local name starts with on or get counts as a callback;
            // Distinct keeps each name once even when several buttons share it.
            var callbacks = doc.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Select(a => a.Value).Distinct().ToList();

            Assert.Contains("Ribbon_OnLoad", callbacks);
            Assert.Equal(9, doc.Descendants().Count(e => e.Name.LocalName == "button"));
            // Type.GetMethod(string) searches public methods only, so each callback must be a
            // public method of WellaVio.
            foreach (string sName in callbacks)
                Assert.NotNull(typeof(WellaVio).GetMethod(sName));
        }
    }
}
