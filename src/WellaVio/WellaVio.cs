/*
 * This is the COM add-in that Excel loads through IDTExtensibility2, and it also supplies the
 * ribbon through IRibbonExtensibility. OnConnection creates one Setting unless a caller set one
 * first, hands it the Excel application and the add-in instance, and runs its start-up steps in a
 * fixed order that ends with the usage-log write. OnDisconnection reverses this: it removes the
 * hotkeys, services, buttons, bar and log file. The ribbon callbacks read the same Setting, and
 * Ribbon_OnAction maps each control id to a form or action. Exceptions in connection,
 * disconnection and ribbon actions are stored through AddInHelpers.StoreLastError and do not reach
 * Excel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Extensibility;
using NetOffice.ExcelApi;
using NetOffice.OfficeApi;
using ZallaFen;

namespace WellaVio
{
    /// <summary>
    ///     The COM add-in Excel loads: connects Setting, the VBA editor bar and the ribbon.
    /// </summary>
    [ComVisible(true), ProgId(_progId)]
    public class WellaVio : IDTExtensibility2, IRibbonExtensibility
    {
        public const string _addinName = "WellaVio";
        public const string _progId = "WellaVio.Connect";
        /// <summary>
        /// Registry path under which StoreLastError records errors from OnConnection and
        /// OnDisconnection.
        /// </summary>
        public const string _addinRegistryKey = "Software\\WellaVio\\";
        public const string _iniFile = "WellaVio";
        public const string _winIniFile = "WellaVio_WinPos";
        public const string _logFile = "WellaVio_Log";
        /// <summary>
        /// UserControlHost takes its ProgId from this constant, so the tool window's control and
        /// this name always agree.
        /// </summary>
        public const string _progIdControlHost = "WellaVio.UserControlHost";
        public const string _openAIVBAFileName1 = "OpenAI.bas";
        public const string _openAIVBAFileName2 = "clsOpenAIRequest.cls";
        public const string _openAIVBAFileName3 = "clsOpenAIMessage.cls";
        public const string _DisclaimerFileName = "Disclaimer.txt";

        /// <summary>
        /// Null until OnConnection runs, unless a caller sets it first. OnDisconnection and the
        /// ribbon callbacks read it.
        /// </summary>
        public Setting Settings { get; set; }

        #region IDTExtensibility2

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            try
            {
                // Tests and hosts may hand in a Setting with their own AddInPath/AddInRegistryPath
                if (Settings == null)
                    Settings = new Setting();

                // A host object of another type makes this cast throw, and the catch below stores
                // the error.
                Settings.ExcelApplication = (NetOffice.ExcelApi.Application)Application;
                Settings.AddInInst = (NetOffice.VBIDEApi.AddIn)AddInInst;

                // These steps run in this order. An exception in any of them skips the remaining
                // ones, including the usage-log write.
                Settings.InitSettings();
                Settings.LoadLicense();
                Settings.StartVBEServices();
                Settings.SetupGui();
                Settings.LoadVBEEnvironment();
                // AzureDB is static, so the connection string must be set before
                // WriteAzureLogInfos. While it is empty, AzureDB.WriteLogInformation writes
                // nothing.
                AzureDB.ConnectionString = Settings.LogDatabaseConnection;
                Settings.WriteAzureLogInfos();
            }
            catch (Exception ex)
            {
                // Settings can still be null here if its construction threw, so no log handler is
                // passed in that case.
                AddInHelpers.StoreLastError(ex, _addinRegistryKey, _progId, "OnConnection", Settings == null ? null : Settings.LogFileHandler);
            }
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                // Nothing needs undoing when OnConnection never created a Setting.
                if (Settings == null)
                    return;

                AddInHelpers.UnRegisterAllHotkeys(Settings, false);
                // HotKeyManager.HotKeyPressed is a static event, so it would keep calling this
                // Setting after unload unless the handler is removed here.
                HotKeyManager.HotKeyPressed -= Settings.HotKeyManager_OnHotKeyPressed;
                Settings.StopVBEServices();

                // the bar's buttons go with the bar, the context menu's must be removed one by one
                foreach (CommandBarButton btn in Settings.CommandBarButtonList)
                    btn.Delete();
                // Emptied so the list holds no buttons that have already been deleted.
                Settings.CommandBarButtonList.Clear();
                NetOfficeHelpers.DeleteBar(Settings, Setting.AddInBarName);

                if (Settings.LogFileHandler != null)
                {
                    Settings.LogFileHandler.Close();
                    Settings.LogFileHandler = null;
                }
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, _addinRegistryKey, _progId, "OnDisconnection", null);
            }
        }

        /// <summary>
        /// The interface requires these three callbacks, and the add-in has nothing to do in them.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { }
        public void OnBeginShutdown(ref Array custom) { }

        #endregion

        #region Ribbon

        public string GetCustomUI(string RibbonID)
        {
            // Returns the same embedded Ribbon.xml whatever RibbonID is asked for. A missing
            // resource gives an empty string.
            return ReadTextFileFromRessource("Ribbon.xml");
        }

        public void Ribbon_OnLoad(IRibbonUI ribbonUI)
        {
            Settings.RibbonUI = ribbonUI;
        }

        public bool Ribbon_GetVisible(IRibbonControl control)
        {
            // getVisible callback. It reads ShowUserRibbon each time Excel asks for it.
            return Settings.ShowUserRibbon;
        }

        public void Ribbon_OnAction(IRibbonControl control)
        {
            try
            {
                Settings.LogEvent("Ribbon Click: " + control.Id, true);
                // This can be null, for example when no sheet is active. The two formula cases
                // check for that.
                Range cell = NetOfficeHelpers.ActiveCell(Settings);

                // Ids not listed here match no case and do nothing.
                switch (control.Id)
                {
                    case "btnChat":
                        AddInHelpers.ShowForm("frmOpenAI", Settings, null);
                        break;
                    case "btnExplainFormula":
                        // With no cell, or a blank cell, the action ends without opening a form.
                        string sFormula = cell == null ? "" : DataHandler.CString(cell.Formula);
                        if (String.IsNullOrEmpty(sFormula))
                            return;

                        string sDescription = AddInHelpers.GetValueDescriptionFromFormula(cell, Settings);

                        // Built-in prompt used when no language file is set. Otherwise the prompt
                        // is translated, with an English default.
                        string sSendText = "Erkläre mir die folgende Formel";
                        if (!String.IsNullOrEmpty(Settings.LanguageFile))
                            sSendText = Settings.Translate("OpenAI_Prompt_explain_formula", "explain the following formula");

                        // For a cell holding =SUM(A1:A3), the English text sent is "explain the
                        // following formula: =SUM(A1:A3) " followed by the value description.
                        AddInHelpers.ShowForm("frmOpenAI_Explain_Formula", Settings, sSendText + ": " + sFormula + " " + sDescription);
                        break;
                    case "btnCreateFormula":
                        // Describes the active range around the cell. With no active cell, the
                        // form opens with an empty context.
                        string sContext = cell == null ? "" : AddInHelpers.GetExtendedRangeDescription(NetOfficeHelpers.ActiveRange(Settings), cell, Settings);
                        AddInHelpers.ShowForm("frmOpenAI_Create_Formula", Settings, sContext);
                        break;
                    case "btnTable":
                        string sTable = AddInHelpers.GetRangeDescription(NetOfficeHelpers.GetTableRangeFromActiveCell(Settings), Settings);
                        // An empty description becomes null, the same argument the plain forms
                        // receive.
                        AddInHelpers.ShowForm("frmOpenAI_Table", Settings, String.IsNullOrEmpty(sTable) ? null : sTable);
                        break;
                    case "btnFormulaInCell":
                        AddInHelpers.DoOpenAITextAction("create_formula_direct", Settings);
                        break;
                    case "btnObjectProperties":
                        AddInHelpers.ShowForm("frmObjectProperties", Settings, null);
                        break;
                    case "btnSettings":
                        AddInHelpers.ShowForm("frmSettings", Settings, null);
                        break;
                    case "btnProgramInfo":
                        AddInHelpers.ShowForm("frmProgramInfo", Settings, null);
                        break;
                    case "btnLanguageFile":
                        // The form receives the path of the current language file.
                        AddInHelpers.ShowForm("frmLanguageFile", Settings, Settings.LanguageFile);
                        break;
                }
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, Settings, "Ribbon_OnAction: " + control.Id);
            }
        }

        #endregion

        // The text of an embedded resource (Resources/), "" when there is none of that name
        public static string ReadTextFileFromRessource(string name)
        {
            // The name must match a manifest resource name exactly. If no resource has that name,
            // the stream is null.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                    return "";
                // Reads the text as UTF-8. StreamReader still honours a byte-order mark if the
                // resource has one.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
