/*
 * Exercises ZallaFen base library rules through the WellaVio code that calls them: command bar
 * positions, splitting answers into code blocks, message clean-up, the disclaimer header and the
 * mapping table filter. It also covers persisted settings, translation from a language file and
 * the licence check. Several tests simulate a restart with Reopen, which builds a second Setting
 * over the first one's add-in folder and registry path, so that InitSettings reads back what the
 * first one stored. The licence tests write the trial start date into both stores through
 * WriteTrialStart before calling LoadLicense.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using WellaVio;
using Xunit;
using ZallaFen;
using ZallaFen.Encryption;

namespace WellaVio.Tests
{
    // The base library's rules, through the first commit's code that calls them.
    public class BaseTests
    {
        private static readonly string NL = Environment.NewLine;

        // A second Setting over the same add-in folder and registry path (a new start of the add-in).
        private static Setting Reopen(Setting s1)
        {
            Setting s2 = new Setting();
            s2.AddInPath = s1.AddInPath;
            s2.AddInRegistryPath = s1.AddInRegistryPath;
            s2.ExcelApplication = s1.ExcelApplication;
            s2.LogFileHandler = s1.LogFileHandler;
            // InitSettings runs only after the paths are copied, so it loads what the first
            // instance stored; the Excel instance and log handler are shared, not recreated.
            s2.InitSettings();
            return s2;
        }

        private static void WriteTrialStart(Setting s, string sIni, string sReg)
        {
            // The date goes into the ini file and into the current user's registry key under the
            // add-in's ProgId. Tests pass equal values for a consistent trial, or different ones
            // to make the two stores disagree.
            s.IniFileHandler.SetValue("TrailStartDate", sIni);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(s.AddInRegistryPath + s.AddInProgId))
                key.SetValue("TrailStartDate", sReg);
        }

        [Fact]
        public void CommandBarPosition_SurvivesIniAndSemicolonDelimiterSetAfterConstruction()
        {
            Setting s = TestHost.NewSetting();
            CommandBar bar = s.ExcelApplication.VBE.CommandBars.Add("BaseTestBar", MsoBarPosition.msoBarTop, false, true);
            // Non-zero values make the restore visible: Left and RowIndex are reset to 0 below and
            // must come back as 120 and 3.
            bar.Left = 120; bar.RowIndex = 3; bar.Top = 40;

            ParamString ps = NetOfficeHelpers.GetCommandBarPosition(s, bar);
            s.CommandBarPosition = ps.String;

            // as Setting.VbeNativeServices_OnVBEWindowStatusChanged restores it on the next start
            ParamString clsPos = new ParamString(Reopen(s).CommandBarPosition);
            // The delimiter is set after the ParamString is built from the stored string, the
            // order the restoring code uses, and the stored position must still parse that way.
            clsPos.ParamDelimiter = ";";
            bar.Left = 0; bar.RowIndex = 0;
            NetOfficeHelpers.SetCommandBarPosition(s, bar, clsPos);

            Assert.Equal(120, bar.Left);
            Assert.Equal(3, bar.RowIndex);
        }

        [Fact]
        public void SplitCodeBlocks_KeepsCodeWithEqualSignsAndLanguage()
        {
            // The fenced block holds "=" and "|" and the language tag "vba". The split must keep
            // the whole fenced text, fences included, as the Code entry and report the tag under
            // Language.
            string sCode = "```vba" + NL + "Sub A()" + NL + "  x = 1 | 2" + NL + "End Sub" + NL + "```";
            var lst = AddInHelpers.SplitCodeBlocks("Intro" + NL + sCode + NL + "Outro");

            // Three entries: the text before the fence with its trailing newline, the code block,
            // and the text after it with its leading newline.
            Assert.Equal(3, lst.Count);
            Assert.Equal("Text", lst[0].GetValue("TextType"));
            Assert.Equal("Intro" + NL, lst[0].GetValue("Text"));
            Assert.Equal("Code", lst[1].GetValue("TextType"));
            Assert.Equal(sCode, lst[1].GetValue("Text"));
            Assert.Equal("vba", lst[1].GetValue("Language"));
            Assert.Equal(NL + "Outro", lst[2].GetValue("Text"));
        }

        [Fact]
        public void PrepareMessage_RemovesRepeatedSentencesEmptyLinesQuotesAndColons()
        {
            string sMsg = "Sort the list. Sort the list. Keep \"names\": yes." + NL + NL + "Line two" + NL + "Line two";
            string sRet = AddInHelpers.PrepareMessage(sMsg);

            // The repeated sentence goes but leaves its period as " .", the empty line and the
            // second "Line two" are dropped, and so are the quotes and the colon.
            Assert.Equal("Sort the list. . Keep names yes." + NL + "Line two", sRet);
        }

        [Fact]
        public void AddDisclaimerInformation_PadsBuildLineTo73AndPrependsIt()
        {
            Setting s = TestHost.NewSetting();
            // Expected result: "'" plus the build text padded to 73 characters plus "*" replaces
            // the placeholder line, followed by the rest of the template and then the code. For
            // example, a 50-character build text gets 23 spaces, so the "*" lands in column 75.
            string sRet = AddInHelpers.AddDisclaimerInformation("'{BuildInformation}" + NL + "'***", "Sub A()", s);

            string sBuild = s.AddInName + " (Standard Edition) built " + DateTime.Today.ToShortDateString();
            Assert.Equal("'" + sBuild.PadRight(73) + "*" + NL + "'***" + NL + "Sub A()", sRet);
        }

        [Fact]
        public void GetWhereMappingTable_QuoteInNameSelectsOwnModuleOrPublic()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("ProcedureName", typeof(string));
            dt.Columns.Add("ModuleName", typeof(string));
            dt.Columns.Add("IsPublic", typeof(bool));
            dt.Rows.Add("O'Neil", "Mod1", false);
            dt.Rows.Add("O'Neil", "Mod2", true);
            dt.Rows.Add("Other", "Mod1", true);

            // The single quote in "O'Neil" must survive inside the filter expression, where an
            // unescaped one would end the string literal. From Mod1 both the private Mod1 row and
            // the public Mod2 row match, while "Other" is excluded by name.
            Assert.Equal(2, dt.Select(AddInHelpers.GetWhere_MappingTable("O'Neil", "Mod1")).Length);
            // From Mod3 the private Mod1 row is out of reach, leaving only the public one.
            DataRow[] rows = dt.Select(AddInHelpers.GetWhere_MappingTable("O'Neil", "Mod3"));
            Assert.Single(rows);
            Assert.Equal("Mod2", rows[0]["ModuleName"]);
            // Without a module only the public row matches.
            Assert.Single(dt.Select(AddInHelpers.GetWhere_MappingTable("O'Neil")));
        }

        [Fact]
        public void Settings_PersistInIniFileForTheNextStart()
        {
            Setting s1 = TestHost.NewSetting();
            // The key holds "=", which must survive the ini file's key=value format when read
            // back.
            s1.OpenAIApiKey = "sk-abc=def";
            s1.UseCodeAlternatives = true;

            Setting s2 = Reopen(s1);
            Assert.Equal("sk-abc=def", s2.OpenAIApiKey);
            Assert.True(s2.UseCodeAlternatives);
        }

        [Fact]
        public void Translate_UsesLanguageFileByIdAndControlName()
        {
            Setting s = TestHost.NewSetting();
            string sFile = Path.Combine(s.AddInPath, "english.lng");
            // The second value contains " = ", so only the first "=" may split key from value.
            // Control entries are keyed by form name and control name joined with "_".
            File.WriteAllLines(sFile, new[] { "OpenAI_WaitMessage=Please wait ...", "frmTest_btnOK=Go = on" });
            s.LanguageFile = sFile;

            Assert.Equal("Please wait ...", s.Translate("OpenAI_WaitMessage", "Bitte warten ..."));
            // An id missing from the file yields the passed default.
            Assert.Equal("Standard", s.Translate("Missing_Id", "Standard"));
            using (Form frm = new Form { Name = "frmTest" })
            {
                Button btn = new Button { Name = "btnOK", Text = "OK" };
                frm.Controls.Add(btn);
                s.Translate(btn);
                Assert.Equal("Go = on", btn.Text);
            }
        }

        [Fact]
        public void LoadLicense_NewTrialIsLicensedAndStaysSoOnTheNextStart()
        {
            Setting s1 = TestHost.NewSetting();
            // A fresh trial is licensed, and its key is "DEMO - " plus the date 30 days from
            // today.
            Assert.True(s1.IsLicensed);
            Assert.Equal("DEMO - " + DateTime.Today.AddDays(30).ToShortDateString(), s1.LicenseKey);

            Setting s2 = Reopen(s1);
            s2.LoadLicense(false);
            Assert.True(s2.IsLicensed);
        }

        [Fact]
        public void LoadLicense_ExpiredTrialIsNotLicensed()
        {
            Setting s = TestHost.NewSetting(false);
            // The date lies 31 days back, one day beyond the 30-day trial, and is written to both
            // ini and registry so that the two agree.
            string sOld = new SelteNix().Encrypt(DateTime.Today.AddDays(-31).ToShortDateString());
            WriteTrialStart(s, sOld, sOld);

            s.LoadLicense(false);
            Assert.False(s.IsLicensed);
        }

        [Fact]
        public void LoadLicense_MadeUpLicenceFileIsNotLicensed()
        {
            Setting s = TestHost.NewSetting(false);
            // The lines follow the file's shape but hold no real licence.
            File.WriteAllLines(s.AddInLicensePath, new[] { "***Example Company***", "AAAA", "BBBB", "CCCC", "DDDD" });

            s.LoadLicense(false);
            Assert.False(s.IsLicensed);
        }

        [Fact]
        public void LoadLicense_IniAndRegistryDisagreeingIsNotLicensed()
        {
            Setting s = TestHost.NewSetting(false);
            SelteNix clsEnc = new SelteNix();
            // The ini holds today and the registry yesterday; the mismatch alone must refuse the
            // licence, although both dates lie within the trial.
            WriteTrialStart(s, clsEnc.Encrypt(DateTime.Today.ToShortDateString()), clsEnc.Encrypt(DateTime.Today.AddDays(-1).ToShortDateString()));

            s.LoadLicense(false);
            Assert.False(s.IsLicensed);
        }
    }
}
