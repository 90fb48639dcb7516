/*
 * Checks the add-in's VBE code analysis and property window against modules added to a fresh
 * project by TestHost. The mapping table is filled by a background load, so LoadEnvironment blocks
 * until the finished event fires or IsLoaded is already set. Rows and ShownProperties turn results
 * into sorted or name=value strings for comparison. The tests cover the module inspector button,
 * the properties window for several selected cells, context built from called procedures, call
 * extraction, and the reload of one changed module after a status-change event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NetOffice.ExcelApi;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi;
using VBEditor.Events;
using Xunit;
using ZallaFen;
using ZallaFen.VBE;

namespace WellaVio.Tests
{
    public class VBETests
    {
        private const string Helpers = "Public Function Twice(ByVal n As Long) As Long\r\n    Twice = n * 2\r\nEnd Function\r\n" +
            "Private Sub Hidden()\r\nEnd Sub\r\nPublic Sub Report(ByVal s As String, Optional ByVal b As Boolean)\r\n    MsgBox s\r\nEnd Sub";

        private static VBEEnvironment LoadEnvironment(Setting settings)
        {
            settings.LoadVBEEnvironment();
            var loaded = new ManualResetEvent(false);
            // The handler is attached before IsLoaded is checked, so a load that finishes between
            // the two is still caught either way; WaitOne(5000) fails the test after five seconds
            // instead of hanging.
            settings.VBEEnvironment.ReloadEnvironmentTask_Finished += (s, e) => loaded.Set();
            if (settings.VBEEnvironment.IsLoaded)
                loaded.Set();
            Assert.True(loaded.WaitOne(5000));
            return settings.VBEEnvironment;
        }

        private static string[] Rows(VBEEnvironment env, string module)
        {
            // Rows are filtered by module name and formatted as procedure=IsPublic, then sorted,
            // e.g. Hidden=0, Report=1, Twice=1 for Helpers.
            return env.MappingTable.Select("ModuleName = '" + module + "'").Select(r => r["ProcedureName"] + "=" + r["IsPublic"]).OrderBy(s => s).ToArray();
        }

        // The rows of the open properties window as "name=value", which it closes.
        private static string[] ShownProperties()
        {
            Form frm = AddInHelpers.GetOpenForm("frmObjectProperties");
            // The form must still be open after being shown.
            Assert.NotNull(frm);
            try
            {
                // The grid shows a DataRowView, so each column of its table is one property row,
                // taken in table order.
                DataRowView row = (DataRowView)((PropertyGrid)frm.Controls.Find("pgProperties", true).Single()).SelectedObject;
                return row.Row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + row[c.ColumnName]).ToArray();
            }
            finally { frm.Close(); }
        }

        [Fact]
        public void ModuleInspectorButton_ShowsEachProcedureWithKindAccessibilityAndLines()
        {
            Setting settings = TestHost.NewSetting();
            settings.SetupGui();
            TestHost.AddModule(settings, "Helpers", Helpers);
            ((CommandBarButton)settings.ExcelApplication.VBE.CommandBars[Setting.AddInBarName].FindControl(MsoControlType.msoControlButton, Type.Missing, "VBE_BarButton_VBAModule_Inspector")).Execute();

            // After the module name, each procedure shows its kind, accessibility and line range
            // as laid out in Helpers.
            Assert.Equal(new[] { "Name=Helpers", "Twice=Function, Public, Zeilen 1-3", "Hidden=Sub, Private, Zeilen 4-5", "Report=Sub, Public, Zeilen 6-8" }, ShownProperties());
        }

        // As the ribbon's Properties button: the Excel selection; several cells show each cell in one line.
        [Fact]
        public void PropertiesOfSelection_SeveralCellsShowEachCell()
        {
            Setting settings = TestHost.NewSetting();
            Worksheet ws = (Worksheet)settings.ExcelApplication.ActiveSheet;
            ws.Range("A1").Value = "Price"; ws.Range("B1").Value = 4; ws.Range("A2").Value = "Sum"; ws.Range("B2").Formula = "=B1*2";
            ws.Range("A1:B2").Select();
            AddInHelpers.ShowForm("frmObjectProperties", settings, null);

            string[] rows = ShownProperties();
            // The four cells are joined with "; " in row order A1, B1, A2, B2, e.g. B2 contributes
            // =B1*2 to both rows.
            Assert.Contains("Formula=Price; 4; Sum; =B1*2", rows);
            Assert.Contains("Value=Price; 4; Sum; =B1*2", rows);
        }

        [Fact]
        public void ContextFromSelection_AddsCalledPublicAndOwnPrivateProcedures_NotPrivateOfOtherModule()
        {
            Setting settings = TestHost.NewSetting();
            TestHost.AddModule(settings, "Helpers", Helpers);
            VBComponent main = TestHost.AddModule(settings, "Main", "Option Explicit\r\nPrivate Function Local1(x)\r\n    Local1 = x\r\nEnd Function\r\n" +
                "Public Sub Run()\r\n    Dim i As Long\r\n    i = Twice(2) + Local1(3)\r\n    Call Hidden\r\n    Report \"x\", True\r\nEnd Sub");
            LoadEnvironment(settings);
            main.CodePane.SetSelection(7, 1, 7, 1);

            VBECodeSelection selection = NetOfficeHelpers.GetCode_Context(settings, NetOfficeHelpers.GetCode_Position(settings), true);
            string context = AddInHelpers.GetCode_ContextFromSelection(settings, selection);

            // The whole body of Twice is expected, not just its signature line.
            Assert.Contains("Public Function Twice(ByVal n As Long) As Long\r\n    Twice = n * 2\r\nEnd Function", context);
            Assert.Contains("Private Function Local1(x)", context);
            Assert.Contains("Public Sub Report(", context);
            // Hidden is private to Helpers and so not reachable from Main, while Local1, private
            // but in Main itself, is included.
            Assert.DoesNotContain("Hidden()", context);
        }

        [Fact]
        public void ExtractFunctionCalls_LeavesOutKeywordsVariablesAndOwnName()
        {
            // Each line holds a case to leave out: IsNumeric, Len and Format are built-ins, Calc(a
            // - 1) is the function's own name, arr(1) indexes a declared array, Fake(1) sits in a
            // string literal, Mention(2) in a comment, and ws.Cells is a member of a variable;
            // only DoIt, Helper, Compute and Baz remain.
            string code = "Public Function Calc(ByVal a As Long) As Long\r\n    Dim ws As Worksheet, arr(3) As Long\r\n" +
                "    If IsNumeric(a) Then DoIt Else Calc = Calc(a - 1)\r\n    arr(1) = Helper(a) + Len(\"Fake(1)\")\r\n" +
                "    ws.Cells(1, 1) = arr(1) ' Mention(2)\r\n    Call Compute(a)\r\n    Baz\r\n    Debug.Print Format(Now, \"yyyy\")\r\nEnd Function";

            VBECodeProcedureSignature signature = VBECodeAnalyzer.ExtractFunctionSignature(code);
            // The signature supplies the own name Calc and the extracted variables let arr and ws
            // be told apart from calls.
            List<VBECallFunction> calls = VBECodeAnalyzer.ExtractFunctionCalls(code, signature, VBECodeAnalyzer.ExtractVariables(code));

            // The calls are expected in the order they appear in the code.
            Assert.Equal(new[] { "DoIt", "Helper", "Compute", "Baz" }, calls.Select(c => c.FunctionName));
        }

        [Fact]
        public void Environment_MappingTable_ReloadsAllModulesThenOneChangedModule()
        {
            Setting settings = TestHost.NewSetting();
            VBComponent helpers = TestHost.AddModule(settings, "Helpers", Helpers);
            TestHost.AddModule(settings, "Main", "Sub Run()\r\nEnd Sub");
            VBEEnvironment env = LoadEnvironment(settings);

            Assert.Equal(new[] { "Hidden=0", "Report=1", "Twice=1" }, Rows(env, "Helpers"));
            Assert.Equal(new[] { "Run=1" }, Rows(env, "Main"));

            helpers.CodeModule.DeleteLines(4, 2);
            helpers.CodeModule.InsertLines(1, "Private Function Added()\r\nEnd Function");
            var reloaded = new ManualResetEvent(false);
            // Attaching the handler before raising the change makes sure the finished signal
            // cannot be missed.
            env.ReloadSingleModuleTask_Finished += (s, e) => reloaded.Set();
            // The status-change handler is called directly with the module name; LastLoadedModule
            // and the unchanged Main rows show that only Helpers was reloaded.
            settings.VbeNativeServices_VBEModuleStatusChanged(null, new VBEModuleStatusEventArgs("Helpers"));

            Assert.True(reloaded.WaitOne(5000));
            Assert.Equal("Helpers", env.LastLoadedModule);
            Assert.Equal(new[] { "Added=0", "Report=1", "Twice=1" }, Rows(env, "Helpers"));
            Assert.Equal(new[] { "Run=1" }, Rows(env, "Main"));
            // The lower-case name "report" still finds Report, and its code must equal the three
            // lines exactly, with no trailing line break.
            Assert.Equal("Public Sub Report(ByVal s As String, Optional ByVal b As Boolean)\r\n    MsgBox s\r\nEnd Sub", env.Modules["Helpers"].GetProcedure("report").ProcCode);
        }
    }
}
