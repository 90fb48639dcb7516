using System;
using System.IO;
using NetOffice.ExcelApi;
using NetOffice.VBIDEApi;
using WellaVio;

namespace WellaVio.Tests
{
    // Builds a Setting on the stand-in Excel, each in its own add-in folder and registry path.
    public static class TestHost
    {
        public static Setting NewSetting(bool licensed = true)
        {
            string sId = Guid.NewGuid().ToString("N");
            string sDir = Path.Combine(Path.GetTempPath(), "wellavio-tests", sId);
            Directory.CreateDirectory(sDir);

            Application app = new Application();
            Workbook wb = app.AddWorkbook("Book1");
            wb.AddWorksheet("Sheet1");

            Setting settings = new Setting();
            settings.AddInPath = sDir;
            settings.AddInRegistryPath = "Software\\WellaVioTests\\" + sId + "\\";
            settings.ExcelApplication = app;
            settings.InitSettings();
            if (licensed)
                settings.LoadLicense(false);
            return settings;
        }

        // Adds a standard module with the code and makes its code pane the active one.
        public static VBComponent AddModule(Setting settings, string name, string code)
        {
            VBComponent comp = settings.ExcelApplication.VBE.ActiveVBProject.VBComponents.Add(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule);
            comp.Name = name;
            comp.CodeModule.AddFromString(code);
            settings.ExcelApplication.VBE.ActiveCodePane = comp.CodePane;
            return comp;
        }
    }
}
