/*
 * Holds the add-in's runtime state for an Excel VBA editor extension: per-user options kept in INI
 * files, license or trial status, and the routing of toolbar clicks and hotkeys to OpenAI requests
 * and forms. InitSettings must run first, because it fills the paths, reads the settings and
 * window-position files and opens the log, and most properties read or write the settings handler
 * on every access. Background completion requests are kept in lstOpenAIBackgroundTask. When their
 * chunk or finish events fire, the handlers find the task by thread id and pass the text to an
 * open frmCodeCompletion. VBE window activation events register or remove hotkeys, apply the
 * stored command bar position once, and save its current position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using VBEditor.Events;
using BelmeTo;
using ZallaFen;
using ZallaFen.VBE;
using ZallaFen.Encryption;
using WellaVio.Forms;
using NetOffice.OfficeApi;
using NetOffice.ExcelApi.Tools.Contribution;
using SDImages;

namespace WellaVio
{
    /// <summary>
    ///     CLS Setting
    /// </summary>
    public partial class Setting
    {
        #region private 
        /// <summary>
        /// Set to true by LoadLicense for a matching license file or a running trial, or through
        /// IsLicensed. Once it is true, LoadLicense returns at once, and OpenAIClient builds no
        /// client while it is false.
        /// </summary>
        private bool _isLicensed = false;
        /// <summary>
        /// Last activity state seen by VbeNativeServices_OnVBEWindowStatusChanged. The handler acts
        /// only when the incoming state differs from this value, so repeated activations of an
        /// already active window do nothing.
        /// </summary>
        private bool _isVBEActive;
        /// <summary>
        /// Ensures the stored toolbar position is applied only on the first activation where the
        /// bar exists. Later activations leave wherever the user has since moved the bar.
        /// </summary>
        private bool _commandBarPosSet = false;
        
        /// <summary>
        /// Folder of the add-in assembly, filled from GetAddInPath by InitSettings when empty. The
        /// settings, window-position, log and license file paths are all built from it with
        /// AddSlashToPath.
        /// </summary>
        private string _AddInPath = "";
        /// <summary>
        /// Joined directly with _AddInProgId, with no separator added, to form the subkey under
        /// HKEY_CURRENT_USER used by CheckDefaultRegistryKey and LoadLicense. Any separator must
        /// therefore already be part of this value.
        /// </summary>
        private string _AddInRegistryPath = "";
        private string _AddInProgId = "";
        /// <summary>
        /// Holds either the decrypted key from the license file or a "DEMO - " text with the trial
        /// end date. WriteAzureLogInfos sends it along, as does the LicenseKey property.
        /// </summary>
        private string _LicenseKey = "";
        private string _skinName = "Black";

        private string _AddInName = "";
        /// <summary>
        /// First line of the license file with every "***" removed, filled by LoadLicense.
        /// </summary>
        private string _LicenseCompanyName = "";

        /// <summary>
        /// Each started background request is added here before it starts, so several requests can
        /// run at once. The chunk and finish handlers search it from the newest entry backwards to
        /// match an event to its task.
        /// </summary>
        private List<OpenAIBackgroundTask> lstOpenAIBackgroundTask = new List<OpenAIBackgroundTask>();

        private ImageList _imageList16;
        private ImageList _imageList32;
        private ZallaFen.ExHandler _exHandler;
        /// <summary>
        /// Opened by InitSettings in append mode with AutoFlush. LogEvent writes only while this is
        /// set and EnableLogging is true.
        /// </summary>
        private StreamWriter _logFileHandler;

        private LizenzDatei _lizFileHandler;
        /// <summary>
        /// Main per-user settings. Most properties read it on each get with a default, so a missing
        /// key gives the default passed to GetValue.
        /// </summary>
        private IniFileHandler _iniFileHandler;
        /// <summary>
        /// Separate per-user file of window positions keyed by form name. SaveFormPosition and
        /// RestoreFormPosition do nothing while this field is null, which is the case before
        /// InitSettings.
        /// </summary>
        private IniFileHandler _winIniFileHandler;
        /// <summary>
        /// Filled lazily by Translate on its first call with an existing LanguageFile. After that,
        /// changing LanguageFile does not reload it, because Translate loads only while this is
        /// null.
        /// </summary>
        private IniFileHandler _languageFileHandler;

        /// <summary>
        /// Rebuilt from the shortcut settings by RefillHotKeyList, which SetupGui calls.
        /// </summary>
        private List<HotKey> _lstHotKeys;
        private List<CommandBarButton> _lstButtons;

        /// <summary>
        /// Cached client created on the first read of OpenAIClient that has a key and a license.
        /// Once it exists, later changes to the key, organisation or engine settings do not reach
        /// it.
        /// </summary>
        private BelmeTo.OpenAIApiClient mclsOpenAI;
        /// <summary>
        /// Result of the last modal request. GetCompletitionMethod sets it while the wait form is
        /// shown, and GetOpenAICompletitionTask reads it after the form closes.
        /// </summary>
        private BelmeTo.OpenAIResponse msResponse;

        #endregion

        #region new / finalize

        /// <summary>
        /// Only prepares the error handler and the empty hotkey and button lists. Paths, settings,
        /// log and license are loaded later by InitSettings and LoadLicense. The handler's BaseName
        /// also serves as the title of ShowError message boxes.
        /// </summary>
        public Setting()
        {
             _exHandler = new ExHandler();
            _exHandler.BaseName = "GardaDor";
            _exHandler.DialogTitle = _exHandler.BaseName;
            _exHandler.ErrorMessagesLevel = ExHandler.enuMessageLevel.eExLevel1;

            _lstHotKeys = new List<HotKey>();
            _lstButtons = new List<CommandBarButton>();
        }


        #endregion

        #region public properties

        public static string AddInDisplayName(string _addinName)
        {
            Version vVersion = AddInVersion;
            string strVersion = vVersion.Major.ToString() + "." + vVersion.Minor.ToString() + "." + vVersion.Build.ToString();

            return _addinName + " " + strVersion;
        }

        /// <summary>
        /// Reads the version of the assembly this code runs in. If getting the assembly name
        /// throws, it returns 0.0.0 instead of passing the error on.
        /// </summary>
        public static Version AddInVersion
        {
            get
            {
                Version vVersion = new Version(0, 0, 0);
                try
                {
                    var addInAssembly = Assembly.GetExecutingAssembly();
                    var assemblyName = addInAssembly.GetName();
                    vVersion = assemblyName.Version;
                }
                catch (Exception) { }

                return vVersion;
            }
        }

        /// <summary>
        /// Fixed caption used to find the add-in's VBE command bar, both in BarExists checks and in
        /// the CommandBars lookup when the position is saved or restored.
        /// </summary>
        public static string AddInBarName
        {
            get { return "BelmeTo"; }
        }

        #endregion
        #region i/o properties

        /// <summary>
        /// Created on demand. LoadLicense sets it back to null after reading, so the next access
        /// starts with a fresh instance.
        /// </summary>
        public LizenzDatei LizFileHandler
        {
            get
            {
                if (_lizFileHandler == null)
                    _lizFileHandler = new LizenzDatei();
                return _lizFileHandler;
            }
            set { _lizFileHandler = value; }
        }

        /// <summary>
        /// Read from the settings on every get and empty when missing. OpenAIClient checks it only
        /// while no client has been cached yet.
        /// </summary>
        public string OpenAIApiKey
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("OpenAIApiKey", ""));
            }
            set
            {
                IniFileHandler.SetValue("OpenAIApiKey", value);
            }
        }

        public string OpenAIOrganisation
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("OpenAIOrganisation", ""));
            }
            set
            {
                IniFileHandler.SetValue("OpenAIOrganisation", value);
            }
        }

        /// <summary>
        /// Defaults to true when the key is missing. GetOpenAICompletitionTaskBackground streams
        /// only when this is true and the engine name does not start with "o1".
        /// </summary>
        public bool OpenAIStreamResults
        {
            get
            {
                return ZallaFen.DataHandler.CBoolean(IniFileHandler.GetValue("OpenAIStreamResults", true));
            }
            set
            {
                IniFileHandler.SetValue("OpenAIStreamResults", value);
            }
        }

        /// <summary>
        /// Builds the client once, from the key, organisation and default engine, and only when a
        /// key exists and IsLicensed is true; otherwise it returns null, which callers check. Every
        /// read clears the cached client's prompts and answers, so two reads share one instance and
        /// the second read wipes what the first one stored.
        /// </summary>
        public OpenAIApiClient OpenAIClient
        {
            get
            {
                if (mclsOpenAI == null)
                {
                    if (!String.IsNullOrEmpty(OpenAIApiKey) && IsLicensed == true)
                    {
                        mclsOpenAI = new OpenAIApiClient(OpenAIApiKey, OpenAIOrganisation);
                        mclsOpenAI.Engine = OpenAIDefaultCodeEngine;
                    }
                }
                if (mclsOpenAI != null)
                    mclsOpenAI.ClearPromptsAndAnswers();
                return mclsOpenAI;
            }
        }

        /// <summary>
        /// Falls back to "gpt-3.5-turbo" when the setting is missing. It is applied only when
        /// OpenAIClient first builds its client.
        /// </summary>
        public string OpenAIDefaultCodeEngine
        {
            get
            {
                
                    return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("OpenAIDefaultCodeEngine", "gpt-3.5-turbo"));
                
            }
            set
            {
                IniFileHandler.SetValue("OpenAIDefaultCodeEngine", value);
            }
        }


        /// <summary>
        /// The property name differs from its stored key "OpenAI_UseModuleContext". Keep that key
        /// if the property is renamed, so existing settings files still load.
        /// </summary>
        public bool OpenAI_UseCodeContext
        {
            get
            {
                return ZallaFen.DataHandler.CBoolean(IniFileHandler.GetValue("OpenAI_UseModuleContext", false));
            }
            set
            {
                IniFileHandler.SetValue("OpenAI_UseModuleContext", value);
            }
        }


        /// <summary>
        /// Assigned by the hosting code. HasVBProject, WriteAzureLogInfos and SetupToolWindow test
        /// it for null before use.
        /// </summary>
        public NetOffice.ExcelApi.Application ExcelApplication
        {
            get
            {
                return _clsExcelAppplication;
            }
            set
            {
                _clsExcelAppplication = value;
            }
        }

        public NetOffice.VBIDEApi.AddIn AddInInst
        {
            get
            {
                return _AddInInst;
            }
            set
            {
                _AddInInst = value;
            }
        }
        public NetOffice.OfficeApi.IRibbonUI RibbonUI
        {
            get
            {
                return _ribbonUI;
            }
            set
            {
                _ribbonUI = value;
            }
        }


        /// <summary>
        /// Filled by RefillHotKeyList with parsed shortcuts. Its entries carry the button tag of
        /// the function they trigger.
        /// </summary>
        public List<HotKey> HotKeyList
        {
            get { return _lstHotKeys; }
            set { _lstHotKeys = value; }
        }

        public List<CommandBarButton> CommandBarButtonList
        {
            get { return _lstButtons; }
            set { _lstButtons = value; }
        }



        /// <summary>
        /// Path of the translation INI. While it is empty, Translate returns the default texts
        /// unchanged, and several callers skip Translate and use their built-in text.
        /// </summary>
        public string LanguageFile
        {
            get { return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("LanguageFile", "")); }
            set { IniFileHandler.SetValue("LanguageFile", value); }
        }

        /// <summary>
        /// Read from the settings on each LogEvent call, so switching it takes effect on the next
        /// log line without a restart.
        /// </summary>
        public bool EnableLogging
        {
            get
            {
                return ZallaFen.DataHandler.CBoolean(IniFileHandler.GetValue("EnableLogging", false));
            }
            set
            {
                IniFileHandler.SetValue("EnableLogging", value);
            }
        }

        /// <summary>
        /// Defaults to true when the setting is missing.
        /// </summary>
        public bool ShowUserRibbon
        {
            get
            {
                return ZallaFen.DataHandler.CBoolean(IniFileHandler.GetValue("ShowUserRibbon", true));
            }
            set
            {
                IniFileHandler.SetValue("ShowUserRibbon", value);
            }
        }

        /// <summary>
        /// Copied into each background task as UseAlternative when
        /// GetOpenAICompletitionTaskBackground creates it.
        /// </summary>
        public bool UseCodeAlternatives
        {
            get
            {
                return ZallaFen.DataHandler.CBoolean(IniFileHandler.GetValue("UseCodeAlternatives", false));
            }
            set
            {
                IniFileHandler.SetValue("UseCodeAlternatives", value);
            }
        }


        /// <summary>
        /// Shortcut text later parsed by HotKey.Parse, with empty meaning unassigned. This key and
        /// the next four follow the pattern "Shortcut" plus the button tag they trigger. The copy,
        /// comments, paste and prompt shortcuts use keys of their own.
        /// </summary>
        public string Shortcut_OpenAIChat
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_BelmeTo_Chat", ""));
            }
            set
            {
                IniFileHandler.SetValue("ShortcutVBE_BarButton_BelmeTo_Chat", value);
            }
        }

        public string Shortcut_ExplainCode
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Explain_Code", ""));
            }
            set
            {
                IniFileHandler.SetValue("ShortcutVBE_BarButton_Explain_Code", value);
            }
        }

        public string Shortcut_CompleteCode
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Complete_Code", ""));
            }
            set
            {
                IniFileHandler.SetValue("ShortcutVBE_BarButton_Complete_Code", value);
            }
        }

        public string Shortcut_OptimizeCode
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Optimize_Code", ""));
            }
            set
            {
                IniFileHandler.SetValue("ShortcutVBE_BarButton_Optimize_Code", value);
            }
        }

        public string Shortcut_OpenCodeWindow
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Open_CodeWindow", ""));
            }
            set
            {
                IniFileHandler.SetValue("ShortcutVBE_BarButton_Open_CodeWindow", value);
            }
        }

        /// <summary>
        /// Has no matching toolbar button. The hotkey handler uses it to call CopyCode on an open
        /// frmCodeCompletion.
        /// </summary>
        public string Shortcut_CopyCode
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("Shortcut_CopyCode", ""));
            }
            set
            {
                IniFileHandler.SetValue("Shortcut_CopyCode", value);
            }
        }

        public string Shortcut_AddComments
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("Shortcut_AddComments", ""));
            }
            set
            {
                IniFileHandler.SetValue("Shortcut_AddComments", value);
            }
        }

        /// <summary>
        /// Has no matching toolbar button. The hotkey handler uses it to let
        /// AddInHelpers.ReplaceCode work on an open frmCodeCompletion.
        /// </summary>
        public string Shortcut_PasteCode
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("Shortcut_PasteCode", ""));
            }
            set
            {
                IniFileHandler.SetValue("Shortcut_PasteCode", value);
            }
        }

        public string Shortcut_CustomPrompt
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("Shortcut_CustomPrompt", ""));
            }
            set
            {
                IniFileHandler.SetValue("Shortcut_CustomPrompt", value);
            }
        }

        /// <summary>
        /// Toolbar position as ParamString text with ";" between parameters. It is applied on the
        /// first activation where the bar exists, and rewritten with the current position on each
        /// change of VBE activity.
        /// </summary>
        public string CommandBarPosition
        {
            get
            {
                return ZallaFen.DataHandler.CString(IniFileHandler.GetValue("CommandBarPosition", ""));
            }
            set
            {
                IniFileHandler.SetValue("CommandBarPosition", value);
            }
        }



        public string AddInPath
        {
            get
            {
                return _AddInPath;
            }
            set
            {
                _AddInPath = value;
            }
        }
        /// <summary>
        /// The license file "System.liz" in the add-in folder. AddSlashToPath puts a separator
        /// between folder and file name.
        /// </summary>
        public string AddInLicensePath
        {
            get
            {
                return Routines.AddSlashToPath(_AddInPath) + "System.liz";
            }
        }


        public string AddInRegistryPath
        {
            get
            {
                return _AddInRegistryPath;
            }
            set
            {
                _AddInRegistryPath = value;
            }
        }

        public string AddInProgId
        {
            get
            {
                return _AddInProgId;
            }
            set
            {
                _AddInProgId = value;
            }
        }

        public string AddInName
        {
            get { return _AddInName; }
            set { _AddInName = value; }
        }

        /// <summary>
        /// Read-only view of the last activity state recorded by the window status handler.
        /// </summary>
        public bool IsVBEActive
        {
            get { return _isVBEActive; }
        }

        public bool IsLicensed
        {
            get { return _isLicensed; }
            set { _isLicensed = value; }
        }

        public string LicenseKey
        {
            get { return _LicenseKey; }
            set { _LicenseKey = value; }
        }

        public string LicenseCompanyName
        {
            get { return _LicenseCompanyName; }
            set { _LicenseCompanyName = value; }
        }

        public string SkinName
        {
            get { return _skinName; }
            set { _skinName = value; }
        }


        public ZallaFen.ExHandler ExHandler
        {
            get { return _exHandler; }
            set { _exHandler = value; }
        }

        public ImageList ImageList16
        {
            get { return _imageList16; }
            set { _imageList16 = value; }
        }
        public ImageList ImageList32
        {
            get { return _imageList32; }
            set { _imageList32 = value; }
        }
        public StreamWriter LogFileHandler
        {
            get
            {
                return _logFileHandler;
            }
            set
            {
                _logFileHandler = value;
            }
        }
        /// <summary>
        /// Created on demand if missing. InitSettings reads a file into it only while
        /// _iniFileHandler is still null, so a handler assigned through this setter beforehand is
        /// kept as it is.
        /// </summary>
        public IniFileHandler IniFileHandler
        {
            get
            {
                if (_iniFileHandler == null)
                    _iniFileHandler = new IniFileHandler();
                return _iniFileHandler;
            }
            set
            {
                _iniFileHandler = value;
            }
        }
        /// <summary>
        /// Created on demand like IniFileHandler. InitSettings reads the per-user window-position
        /// file into it only while the field is null.
        /// </summary>
        public IniFileHandler WinIniFileHandler
        {
            get
            {
                if (_winIniFileHandler == null)
                    _winIniFileHandler = new IniFileHandler();
                return _winIniFileHandler;
            }
            set
            {
                _winIniFileHandler = value;
            }
        }
        /// <summary>
        /// Created empty on demand. Translate loads the language file itself and checks the field,
        /// not this property.
        /// </summary>
        public IniFileHandler LanguageFileHandler
        {
            get
            {
                if (_languageFileHandler == null)
                    _languageFileHandler = new IniFileHandler();
                return _languageFileHandler;
            }
            set { _languageFileHandler = value; }
        }

        #endregion

        #region Visual Basic Editor

        private VBEEnvironment _vbeEnvironment;
        /// <summary>
        /// Built by LoadVBEEnvironment. The window status handler calls LoadVBEEnvironment when
        /// this is still null.
        /// </summary>
        public VBEEnvironment VBEEnvironment
        {
            get { return _vbeEnvironment; }
            set { _vbeEnvironment = value; }
        }

        private VbeNativeServices _vbServices;
        /// <summary>
        /// Holds the hook service created by StartVBEServices and cleared by StopVBEServices.
        /// </summary>
        public VbeNativeServices VBEServices
        {
            get { return _vbServices; }
            set { _vbServices = value; }
        }

        private NetOffice.ExcelApi.Tools.Contribution.CommonUtils _utils;
        public NetOffice.ExcelApi.Tools.Contribution.CommonUtils ExcelUtils
        {
            get { return _utils; }
            set { _utils = value; }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Adds the current time in the current culture's format in parentheses, for example
        /// "Loading... (date time)", plus an optional dashed separator line. It writes nothing when
        /// logging is off or the log writer has not been opened.
        /// </summary>
        public void LogEvent(string sEventMessage, bool bAddEndLine = true)
        {
            if (EnableLogging == true)
            {
                if (_logFileHandler != null)
                {
                    _logFileHandler.WriteLine(sEventMessage + " (" + DateTime.Now.ToString() + ")");
                    if (bAddEndLine == true)
                        _logFileHandler.WriteLine("------------------------------------");
                }
            }
        }

        /// <summary>
        /// Builds the text with ExHandlerFunctions at the handler's configured message level, adds
        /// additionalInfo on a new line only when given, and shows it as an error box titled with
        /// ExHandler.BaseName.
        /// </summary>
        public void ShowError(Exception ex, string additionalInfo = "")
        {
            string sMsg = ExHandlerFunctions.ExMessage(ex, ExHandler.ErrorMessagesLevel);
            if (!String.IsNullOrEmpty(additionalInfo))
                sMsg += Environment.NewLine + additionalInfo;

            MessageBox.Show(sMsg, ExHandler.BaseName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Builds a mailto URI with the subject and, only when it is not empty, a body.
        /// Process.Start passes the URI to the shell, which opens the user's default mail program.
        /// </summary>
        public void SendEmail(string subject, string body = "")
        {
            string sAdress = "office@vendor.example";
            string mailto = "mailto:" + sAdress + "?subject=" + subject;
            if (!string.IsNullOrEmpty(body)) mailto += "&body=" + body;

            System.Diagnostics.Process.Start(mailto);
        }

        /// <summary>
        /// Stores "Top:Left:Width:Height" under the form's Name, for example "100:200:800:600", or
        /// just "Maximized" for a maximized form. Errors go to AddInHelpers.StoreLastError and are
        /// not shown to the user.
        /// </summary>
        public void SaveFormPosition(Form frmX)
        {
            try
            {
                if (_winIniFileHandler != null)
                {
                    string strPos = DataHandler.CString(frmX.Top) + ":" + DataHandler.CString(frmX.Left) + ":" + DataHandler.CString(frmX.Width) + ":" + DataHandler.CString(frmX.Height);

                    if (frmX.WindowState == FormWindowState.Maximized)
                        strPos = "Maximized";

                    _winIniFileHandler.SetValue(frmX.Name, strPos);
                }
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, this, "SaveFormPosition");
            }

        }

        /// <summary>
        /// Reverses SaveFormPosition. StartPosition is set to Manual first, so Windows does not
        /// place the form itself. Each part is applied only when it is above zero: for
        /// "0:150:800:600", Top keeps its designer value and Left becomes 150. A stored value with
        /// fewer than four parts throws when it is indexed; the catch records the error, and the
        /// parts already applied stay.
        /// </summary>
        public void RestoreFormPosition(Form frmX)
        {
            try
            {
                if (_winIniFileHandler != null)
                {
                    string strPos = DataHandler.CString(_winIniFileHandler.GetValue(frmX.Name, ""));

                    if (!String.IsNullOrEmpty(strPos))
                    {
                        if (strPos == "Maximized")
                            frmX.WindowState = FormWindowState.Maximized;
                        else
                        {
                            frmX.StartPosition = FormStartPosition.Manual;

                            string[] strParts = strPos.Split(':');
                            if (DataHandler.CInt(strParts[0]) > 0)
                                frmX.Top = DataHandler.CInt(strParts[0]);
                            if (DataHandler.CInt(strParts[1]) > 0)
                                frmX.Left = DataHandler.CInt(strParts[1]);
                            if (DataHandler.CInt(strParts[2]) > 0)
                                frmX.Width = DataHandler.CInt(strParts[2]);
                            if (DataHandler.CInt(strParts[3]) > 0)
                                frmX.Height = DataHandler.CInt(strParts[3]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, this, "RestoreFormPosition");
            }
        }

        /// <summary>
        /// Builds a new VBEEnvironment only when none exists or a reload is forced, and only if the
        /// active workbook has a VB project. The finished handler is attached to each new instance
        /// before ReloadEnvironment starts, and it only logs the completion.
        /// </summary>
        public void LoadVBEEnvironment(bool bForceReload = false)
        {
            if (VBEEnvironment == null || bForceReload == true)
            {
                if (HasVBProject() == true)
                {
                    // Den thread im Hintergrund starten
                    LogEvent("Loading VBE Environment...");
                    VBEEnvironment = new VBEEnvironment(this);
                    VBEEnvironment.LogFileHandler = LogFileHandler;
                    VBEEnvironment.ReloadEnvironmentTask_Finished += new EventHandler<EventArgs>(ReloadVBEEnvironmentTask_Finished);
                    VBEEnvironment.ReloadEnvironment();
                }
            }
        }


        /// <summary>
        /// Returns false when there is no Excel application or active workbook, or when reading
        /// HasVBProject throws. That error is stored, not shown.
        /// </summary>
        public bool HasVBProject()
        {
            bool bHasVBProject = false;

            try
            {
                if (ExcelApplication != null && ExcelApplication.ActiveWorkbook != null)
                    bHasVBProject = ExcelApplication.ActiveWorkbook.HasVBProject;
            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, this, "HasVBProject");
            }

            return bHasVBProject;
        }

        /// <summary>
        /// Fills each identity field only when it is empty, so values set before the call win.
        /// Paths, image lists, settings, window positions and the log are set up in that order,
        /// because the file names need AddInPath and the Windows user name. An exception stops the
        /// remaining steps at that point.
        /// </summary>
        public void InitSettings()
        {
            try
            {
                if (String.IsNullOrEmpty(AddInPath))
                    AddInPath = GetAddInPath();

                if (String.IsNullOrEmpty(AddInName))
                    AddInName = WellaVio._addinName;

                if (String.IsNullOrEmpty(AddInProgId))
                    AddInProgId = WellaVio._progId;

                if (String.IsNullOrEmpty(AddInRegistryPath))
                    AddInRegistryPath = WellaVio._addinRegistryKey;

                if (ImageList16 == null)
                    ImageList16 = ImageLoader.GetImageList16;

                if (ImageList32 == null)
                    ImageList32 = ImageLoader.GetImageList32;

                string sWinUserName = RoutinesWin32.WindowsUserName;

                // ini
                if (_iniFileHandler == null)
                {
                    // For example, AddInPath "C:\Addin", _iniFile "Set" and user "user1" give
                    // "C:\Addin\Set_user1.ini" and the shared fallback "C:\Addin\Set.ini". The
                    // shared file is read only when no per-user file exists. When neither exists,
                    // the per-user path is read, giving a new, empty set of settings.
                    string sIni = Routines.AddSlashToPath(AddInPath) + WellaVio._iniFile + "_" + sWinUserName + ".ini";
                    string sIni2 = Routines.AddSlashToPath(AddInPath) + WellaVio._iniFile + ".ini"; // Ohne Username für bestimmte Steuerungen
                    if (File.Exists(sIni))
                        IniFileHandler.Read(sIni); // Read Ini-Settings
                    else if (File.Exists(sIni2))
                        IniFileHandler.Read(sIni2); // Read Ini-Settings 2
                    else
                        IniFileHandler.Read(sIni); // new Ini-Settings :-(
                }

                if (_winIniFileHandler == null)
                    WinIniFileHandler.Read(Routines.AddSlashToPath(AddInPath) + WellaVio._winIniFile + "_" + sWinUserName + ".ini"); // Read Ini-WinPos-Settings

                if (LogFileHandler == null)
                {
                    // Opened in append mode with UTF-8, and AutoFlush is set on the next line, so
                    // each log line reaches the file as soon as it is written.
                    LogFileHandler = new StreamWriter(Routines.AddSlashToPath(AddInPath) + WellaVio._logFile + "_" + sWinUserName + ".txt", true, System.Text.Encoding.UTF8);
                    LogFileHandler.AutoFlush = true;
                }

            }
            catch (Exception ex)
            {
                // The log writer passed here may still be null if opening it was the step that
                // failed.
                StoreLastError(ex, "InitSettings", LogFileHandler);
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it if missing, with read and write access. The
        /// method returns true when a key came back and false when the call throws. LoadLicense
        /// calls it so the trial key exists before OpenSubKey.
        /// </summary>
        public bool CheckDefaultRegistryKey()
        {
            bool bKey = false;

            try
            {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(_AddInRegistryPath + _AddInProgId, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                    bKey = true;
            }
            catch (Exception) { }

            return bKey;
        }

        /// <summary>
        /// Has three outcomes. If the license file exists, it is licensed only when a check value
        /// matches. Without the file, a trial starts on first use, or continues while both stored
        /// start dates agree and are less than 30 days old. Otherwise it stays unlicensed and, with
        /// bShowMessage, offers to write an email. An earlier successful call makes it return at
        /// once.
        /// </summary>
        public void LoadLicense(bool bShowMessage = true)
        {
            string license_File = "";
            string license_Key = "";
            try
            {
                if (_isLicensed == true)
                    return; // nicht neu laden

                LogEvent("Loading license file...");

                license_File = AddInLicensePath;

                SelteNix clsEncryption = new SelteNix();
                if (File.Exists(license_File))
                {
                    // The license file holds, at indexes 1 to 5, the company name and then four
                    // encrypted values: key, count, date and check value. The count is read but
                    // not used by the check below.
                    _LicenseCompanyName = LizFileHandler.ReadLine(license_File, 1).Replace("***", "");

                    // Read license Key
                    license_Key = clsEncryption.Decrypt(LizFileHandler.ReadLine(license_File, 2));

                    // Read LicenseAnzahl
                    string sBla = clsEncryption.Decrypt(LizFileHandler.ReadLine(license_File, 3));

                    // Read LicDate
                    string sLicDate = clsEncryption.Decrypt(LizFileHandler.ReadLine(license_File, 4));

                    // Read Control
                    string sHashLic = clsEncryption.Decrypt(LizFileHandler.ReadLine(license_File, 5));

                    // Clears the handler, so the next use of LizFileHandler gets a new instance.
                    LizFileHandler = null;

                    // The multiplier is 7, or 14 when the operating system reports itself as
                    // Windows Server, so a license file matches only one of these two kinds of
                    // system.
                    int nSysAnzahl = 7;
                    if (RoutinesWin32.OSInfo.IsWindowsServer())
                        nSysAnzahl = 14;

                    // Uses the number before the first dot of the decrypted date. For example, a
                    // date starting "12." with key 250 on a non-server system gives 12 × 7 × 250 =
                    // 21000, and the check value must decrypt to 21000.
                    int nHashAnzahl = DataHandler.CInt(sLicDate.Split('.')[0]) * nSysAnzahl * DataHandler.CInt(license_Key);

                    // On a mismatch, nothing is set and no message is shown, so the add-in simply
                    // stays unlicensed.
                    if (DataHandler.CInt(sHashLic) == nHashAnzahl)
                    {
                        _LicenseKey = license_Key;
                        _isLicensed = true;
                    }
                }
                else
                {

                    // Trial-Release
                    const string cTrialStartDate = "TrailStartDate";
                    DateTime dteCurDate = DateTime.Today;

                    // The trial start is kept in two places, the settings file and the registry
                    // key below. Both hold the same encrypted text.
                    string sTrialStartIni = DataHandler.CString(_iniFileHandler.GetValue(cTrialStartDate, ""));
                    string sTrialStartReg = "";

                    CheckDefaultRegistryKey();

                    RegistryKey r2 = Registry.CurrentUser.OpenSubKey(_AddInRegistryPath + _AddInProgId, true);
                    if (r2 != null)
                        sTrialStartReg = DataHandler.CString(r2.GetValue(cTrialStartDate, ""));

                    // Neither store has a date, so this is the first run: the encrypted current
                    // date is written to both stores and a 30-day demo key is granted at once. If
                    // only one store holds a value, the check below fails and the licensing-failed
                    // message is offered.
                    if (string.IsNullOrEmpty(sTrialStartIni) && string.IsNullOrEmpty(sTrialStartReg))
                    {
                        LogEvent("Generate Demo - " + dteCurDate.AddDays(30).ToShortDateString());

                        // The same encrypted text goes to both stores, so the later check can
                        // compare the stored texts directly, without decrypting first.
                        string sTxt = clsEncryption.Encrypt(dteCurDate.ToShortDateString());
                        _iniFileHandler.SetValue(cTrialStartDate, sTxt);
                        r2.SetValue(cTrialStartDate, sTxt);

                        _LicenseKey = "DEMO - " + dteCurDate.AddDays(30).ToShortDateString();
                        _isLicensed = true;
                    }
                    else
                    {
                        LogEvent("License Dates : (Ini-->" + sTrialStartIni + ", Registry-->" + sTrialStartReg + ")");

                        // Compares the encrypted texts as stored and decrypts only after they
                        // match.
                        if (sTrialStartIni == sTrialStartReg)
                        {
                            DateTime dteStart = DataHandler.CDate(clsEncryption.Decrypt(sTrialStartIni));
                            // The trial ends once start + 30 days lies before today. Example: a
                            // start 31 days ago gives a limit of yesterday, so it has expired. A
                            // start exactly 30 days ago gives a limit of today, which is not
                            // earlier, so it is still licensed.
                            if (dteStart.AddDays(30) < dteCurDate)
                            {
                                if (bShowMessage)
                                {
                                    if (MessageBox.Show("DEMO License expired !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to order a license ?", _AddInName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        // The edition text becomes the email body, chosen by the
                                        // same server check used for the license multiplier.
                                        string strEdition = "Standard Edition";
                                        if (RoutinesWin32.OSInfo.IsWindowsServer())
                                            strEdition = "Server Edition";

                                        SendEmail(_AddInName, strEdition);
                                    }
                                }
                            }
                            else
                            {
                                _LicenseKey = "DEMO - " + dteStart.AddDays(30).ToShortDateString();
                                _isLicensed = true;
                            }
                        }
                        else
                        {
                            if (bShowMessage)
                            {
                                if (MessageBox.Show("Licensing failed !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to write an email ?", _AddInName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                    SendEmail(_AddInName);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the licensing code ends here and leaves _isLicensed unchanged.
                // With bShowMessage set, the user is offered an email that contains the error
                // text.
                if (bShowMessage)
                {
                    if (MessageBox.Show("Licensing failed !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to write an email ?", _AddInName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        string strBody = "Error: " + ExHandlerFunctions.ExMessage(ex, ExHandler.ErrorMessagesLevel) + Environment.NewLine;
                        SendEmail(_AddInName, strBody);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one request modally. GetCompletitionMethod and the message go to frmWaitForm,
        /// ShowDialog blocks until the form closes, and the trimmed text of msResponse is returned,
        /// or an empty string when no response object exists. The wait text is translated only when
        /// a language file is set.
        /// </summary>
        public string GetOpenAICompletitionTask(string sMessage)
        {
            LogEvent("GetOpenAICompletitionTask: " + sMessage);

            string sWaitMessage = "Bitte warten ...";
            if (!String.IsNullOrEmpty(LanguageFile))
                sWaitMessage = Translate("OpenAI_WaitMessage", sWaitMessage);

            Action<string> msgAction = new Action<string>(GetCompletitionMethod);
            using (frmWaitForm frmWait = new frmWaitForm(msgAction, sMessage, sWaitMessage, AddInName))
            {
                frmWait.StartPosition = FormStartPosition.CenterScreen;
                frmWait.ShowDialog();
            }

            if (msResponse != null)
                return msResponse.ToString().Trim();
            else
                return "";
        }

        /// <summary>
        /// Does nothing when OpenAIClient is null, that is when no key is set or the add-in is not
        /// licensed. Reading OpenAIClient also clears earlier prompts before the request.
        /// </summary>
        void GetCompletitionMethod(string sMessage)
        {
            if (OpenAIClient != null)
            {
                msResponse = OpenAIClient.GetCompletionResult(sMessage);
            }
        }

        /// <summary>
        /// Starts a request without blocking. The completion form is shown first, so the finish and
        /// chunk handlers can find it. The task gets the caller's context object, the selection and
        /// the alternatives flag, and an optional code context is put in front of it. Streaming or
        /// a single finish event is then chosen, and the task is stored so the handlers can match
        /// events to it.
        /// </summary>
        public void GetOpenAICompletitionTaskBackground(string sMessage,
                                                        object context,
                                                        VBECodeSelection codeSelection,
                                                        bool bUseCurrentContext = false,
                                                        string sOverrideContext = "")
        {
            // das ist für das fenster, dass dann anmeldet, dass die Aufrufe alle eingetroffen sind
            AddInHelpers.ShowForm("frmCodeCompletion", this, null);

            // mehrere Aufrufe gleichzeitig möglich, daher in Liste speichern
            OpenAIBackgroundTask newTask = new OpenAIBackgroundTask(this);
            newTask.CurrentContext = context;
            newTask.CurrentSelection = codeSelection;
            newTask.UseAlternative = UseCodeAlternatives;

            string sContext = "";
            // The code context comes from the selection; when that gives nothing, the whole code
            // of the selection's module is used instead.
            if (bUseCurrentContext == true && codeSelection != null)
            {
                sContext = AddInHelpers.GetCode_ContextFromSelection(this, codeSelection);
                if (String.IsNullOrEmpty(sContext))
                    sContext = NetOfficeHelpers.GetCode_ModuleCode(this, codeSelection.Modulename);
            }

            // A non-empty override replaces whatever context was gathered above, even when
            // bUseCurrentContext was false.
            if (!string.IsNullOrEmpty(sOverrideContext))
            {
                sContext = sOverrideContext;
            }


            if (!String.IsNullOrEmpty(sContext))
            {
                LogEvent("VBACodeCompletionContext: " + sContext);

                // The stored prompt is put in front, separated by a space, as "prompt context". If
                // the prompt is empty, StartMessage stays unset and the gathered context is
                // dropped.
                string strContextMessage = OpenAIHelpers.Prompts["VBACodeCompletionContext"];
                if (!String.IsNullOrEmpty(LanguageFile))
                    strContextMessage = Translate("OpenAI_Prompt_complete_context", strContextMessage);

                if (!String.IsNullOrEmpty(strContextMessage))
                    newTask.StartMessage = strContextMessage + " " + sContext;
            }

            // Streaming is used only when enabled and the task client's engine name does not start
            // with "o1". A new GUID serves as the stream id, and the handlers compare it with the
            // task's ThreadId. The task is added to the list before the start, so an early chunk
            // can already be matched.
            if (this.OpenAIStreamResults == true && !newTask.Client.Engine.StartsWith("o1"))
            {
                string sTempId = System.Guid.NewGuid().ToString();

                newTask.UseStreaming = true;
                newTask.Client.OpenAIChunk_Recieved += new EventHandler<OpenAIStreamingEventArgs>(Client_OpenAIChunk_Recieved);
                newTask.Client.OpenAIStreaming_Finished += new EventHandler<OpenAIStreamingEventArgs>(Client_OpenAIStreaming_Finished);
                lstOpenAIBackgroundTask.Add(newTask);

                newTask.StartOpenAICompletitionStreamBackground(sMessage, sTempId);
            }
            else
            {
                // Non-streaming path: one finish event per task. Here too the task is added to the
                // list before it starts, so the handler can find it.
                newTask.OpenAIBackgroundTask_Finished += new EventHandler<OpenAIBackgroundTaskEventArgs>(newTask_OpenAIBackgroundTask_Finished);
                lstOpenAIBackgroundTask.Add(newTask);

                newTask.StartOpenAICompletitionTaskBackground(sMessage);
            }
        }

        /// <summary>
        /// Finds the task by stream id, searching from the newest entry, and stores the answers on
        /// it. It then passes the result to frmCodeCompletion only when the task's context is
        /// "CodeCompletion" and that form is open. Exceptions are logged, not shown.
        /// </summary>
        private void Client_OpenAIStreaming_Finished(object sender, OpenAIStreamingEventArgs e)
        {
            try
            {
                // finde die entsprechende Datei
                LogEvent("OpenAIBackgroundStream_Finished, StreamId: " + e.ID, false);

                OpenAIBackgroundTask selectedThread = null;
                for (int i = lstOpenAIBackgroundTask.Count - 1; i >= 0; i--)
                {
                    if (lstOpenAIBackgroundTask[i].ThreadId == e.ID)
                    {
                        selectedThread = lstOpenAIBackgroundTask[i];
                        break;
                    }
                }

                // Thread gefunden
                if (selectedThread != null)
                {
                    // The first answer becomes the main answer and every later one an alternative.
                    // For example, three answers give Answer = [0] and AlternativeAnswers = [1],
                    // [2]. An empty answer list throws here and is logged by the catch.
                    selectedThread.Answer = e.Processor.Answers[0];
                    if (e.Processor.Answers.Count > 1)
                    {
                        // multiple Answers Alternativen Beantworten
                        List<string> lstAlternativeAnswers = new List<string>();
                        for (int i = 0; i < e.Processor.Answers.Count; i++)
                        {
                            if (i > 0)
                                lstAlternativeAnswers.Add(e.Processor.Answers[i]);
                        }
                        selectedThread.AlternativeAnswers = lstAlternativeAnswers;
                    }

                    // Prüfen ob das Code-Completion-Fenster ist. In diesen Fall die Antwort in den Text einfügen
                    string sContext = DataHandler.CString(selectedThread.CurrentContext);
                    // The context is the object passed to GetOpenAICompletitionTaskBackground,
                    // turned into a string. Only "CodeCompletion" does anything; the other cases
                    // are empty.
                    switch (sContext)
                    {
                        case "CodeCompletion":
                            // das Fenster holen
                            frmCodeCompletion frmCC = null;
                            var frmPTR = AddInHelpers.GetOpenForm("frmCodeCompletion");
                            if (frmPTR != null)
                            {
                                frmCC = (frmCodeCompletion)frmPTR;
                                frmCC.CurrentTask = selectedThread;
                                AddInHelpers.AssigneCodeToCompletionForm(frmCC, selectedThread, this);

                                // Progressbar ausblenden 
                                frmCC.SetProgressbarVisible(false);

                                // Of the client's recorded errors, only the most recent one is
                                // shown.
                                if (selectedThread.Client.Errors.Count > 0)
                                    MessageBox.Show(selectedThread.Client.Errors[selectedThread.Client.Errors.Count - 1]);

                                frmCC.SetSwitchCodeButtonVisible();
                            }

                            break;
                        case "ExpalinCode":
                            break;
                        case "Chat":
                            break;
                        default: break;
                    }

                }
            }
            catch (Exception ex)
            {
                LogEvent("Error on OpenAIBackgroundStream_Finished: " + ex.ExMessage(), true);
            }

        }

        /// <summary>
        /// Finds the streaming task the same way as the finish handler. For a "CodeCompletion" task
        /// with the form open, it appends the new chunk to the form's text and sets the form's
        /// current task. The existing comment ties that to the progress bar.
        /// </summary>
        void Client_OpenAIChunk_Recieved(object sender, OpenAIStreamingEventArgs e)
        {
            try
            {
                // finde die entsprechende Datei
                OpenAIBackgroundTask selectedThread = null;
                for (int i = lstOpenAIBackgroundTask.Count - 1; i >= 0; i--)
                {
                    if (lstOpenAIBackgroundTask[i].ThreadId == e.ID)
                    {
                        selectedThread = lstOpenAIBackgroundTask[i];
                        break;
                    }
                }

                // Thread gefunden
                if (selectedThread != null)
                {
                    // Prüfen ob das Code-Completion-Fenster ist. In diesen Fall die Antwort in den Text einfügen
                    string sContext = DataHandler.CString(selectedThread.CurrentContext);
                    switch (sContext)
                    {
                        case "CodeCompletion":
                            // das Fenster holen
                            frmCodeCompletion frmCC = null;
                            var frmPTR = AddInHelpers.GetOpenForm("frmCodeCompletion");
                            if (frmPTR != null)
                            {
                                frmCC = (frmCodeCompletion)frmPTR;
                                AddInHelpers.AddCodeToCompletionForm(frmCC, e.Processor.CurrentChunk, this, false);
                                // lasse die Progressbar drehen
                                frmCC.CurrentTask = selectedThread;
                            }

                            break;
                        case "ExpalinCode":
                            break;
                        case "Chat":
                            break;
                        default: break;
                    }

                }
            }
            catch (Exception ex)
            {
                LogEvent("Error on Client_OpenAIChunk_Recieved: " + ex.ExMessage(), true);
            }

        }


        /// <summary>
        /// Finds the task by its ThreadId from the newest entry backwards. When the form is open
        /// and the answer is not empty, the code is put into the form. When the answer is empty,
        /// the progress bar is hidden and the client's last error, if any, is shown.
        /// </summary>
        void newTask_OpenAIBackgroundTask_Finished(object sender, OpenAIBackgroundTaskEventArgs e)
        {
            try
            {
                // finde die entsprechende Datei
                LogEvent("OpenAIBackgroundTask_Finished, ThreadId: " + e.ThreadId, false);

                OpenAIBackgroundTask selectedThread = null;
                for (int i = lstOpenAIBackgroundTask.Count - 1; i >= 0; i--)
                {
                    if (lstOpenAIBackgroundTask[i].ThreadId == e.ThreadId)
                    {
                        selectedThread = lstOpenAIBackgroundTask[i];
                        break;
                    }
                }

                // Thread gefunden
                if (selectedThread != null)
                {
                    string sContext = DataHandler.CString(selectedThread.CurrentContext);
                    LogEvent("Task found: " + selectedThread.Answer + " - Context: " + sContext, false);

                    // Prüfen ob das Code-Completion-Fenster ist. In diesen Fall die Antwort in den Text einfügen
                    switch (sContext)
                    {
                        case "CodeCompletion":
                            // das Fenster holen
                            frmCodeCompletion frmCC = null;
                            var frmPTR = AddInHelpers.GetOpenForm("frmCodeCompletion");
                            if (frmPTR != null)
                            {
                                frmCC = (frmCodeCompletion)frmPTR;
                                if (!String.IsNullOrEmpty(selectedThread.Answer))
                                    AddInHelpers.AssigneCodeToCompletionForm(frmCC, selectedThread, this);
                                else
                                {
                                    // Progressbar ausblenden 
                                    frmCC.SetProgressbarVisible(false);
                                    // errors prüfen
                                    if (selectedThread.Client.Errors.Count > 0)
                                        MessageBox.Show(selectedThread.Client.Errors[selectedThread.Client.Errors.Count - 1]);

                                }

                                // prüfen ob switch button aktiviert werden soll
                                frmCC.SetSwitchCodeButtonVisible();
                            }

                            break;
                        case "ExpalinCode":
                            break;
                        case "Chat":
                            break;
                        default: break;
                    }

                }
            }
            catch (Exception ex)
            {
                LogEvent("Error on OpenAIBackgroundTask_Finished: " + ex.ExMessage(), true);
            }

        }

        /// <summary>
        /// Returns sDefaultText unless a non-empty translation exists for sMessageId. The language
        /// file is loaded on the first call where its path is set and the file exists. A missing
        /// file leaves the handler null, so later calls check again. Errors are shown and the
        /// default is returned.
        /// </summary>
        public string Translate(string sMessageId, string sDefaultText)
        {
            string sTransText = sDefaultText;

            try
            {
                if (!String.IsNullOrEmpty(sMessageId))
                {
                    if (_languageFileHandler == null && !String.IsNullOrEmpty(LanguageFile))
                    {
                        if (File.Exists(LanguageFile))
                        {
                            LogEvent("Initialize language: " + LanguageFile);
                            _languageFileHandler = new IniFileHandler();
                            _languageFileHandler.Read(LanguageFile);
                        }
                    }

                    if (_languageFileHandler != null)
                    {
                        string sTrans = DataHandler.CString(_languageFileHandler.GetValue(sMessageId, ""));
                        if (!String.IsNullOrEmpty(sTrans))
                            sTransText = sTrans;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }

            return sTransText;
        }

        /// <summary>
        /// Builds the message id from the control's form and name, for example "frmSettings_btnOk".
        /// The text is replaced only when the translation differs. A control not yet placed on a
        /// form has no FindForm result, and this overload throws for it.
        /// </summary>
        public void Translate(System.Windows.Forms.Control ctlX)
        {
            string sTransText = ctlX.Text;
            string sFormName = ctlX.FindForm().Name;
            string sControlName = ctlX.Name;

            string sMessageId = sFormName + "_" + sControlName;

            string sTrans = Translate(sMessageId, sTransText);
            if (sTrans != sTransText)
                ctlX.Text = sTrans;
        }

        /// <summary>
        /// Same lookup as the overload above, but the caller supplies the form name, so the control
        /// need not be on a form yet.
        /// </summary>
        public void Translate(System.Windows.Forms.Control ctlX, string sFormName)
        {
            string sTransText = ctlX.Text;
            string sControlName = ctlX.Name;

            string sMessageId = sFormName + "_" + sControlName;

            string sTrans = Translate(sMessageId, sTransText);
            if (sTrans != sTransText)
                ctlX.Text = sTrans;
        }



        /// <summary>
        /// Rebuilds the GUI through SetupGui only when a workbook is open and the add-in's command
        /// bar is missing. Errors are recorded with the log writer.
        /// </summary>
        public void CheckVBEGui()
        {
            try
            {
                LogEvent("Checking VBE GUI...", false);
                if (null != this.ExcelApplication.ActiveWorkbook)
                {
                    if (!NetOfficeHelpers.BarExists(this, AddInBarName))
                    {
                        LogEvent("Reloading VBE GUI...", false);
                        SetupGui();
                    }
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, "CheckVBEGui", LogFileHandler);
            }
        }

        /// <summary>
        /// Stops any running service first, so hooks and handlers are not added twice. The status
        /// events are static and belong to the VbeNativeServices type rather than the new instance,
        /// so StopVBEServices must remove them explicitly.
        /// </summary>
        public void StartVBEServices()
        {
            try
            {
                if (_vbServices != null)
                {
                    StopVBEServices();
                }

                _vbServices = new VbeNativeServices(this);
                LogEvent("Starting VBE Hooks...");

                _vbServices.HookAllEvents();

                VbeNativeServices.VBEWindowStatusChanged += new EventHandler<VBEWindowStatusEventArgs>(VbeNativeServices_OnVBEWindowStatusChanged);
                VbeNativeServices.VBEModuleStatusChanged += new EventHandler<VBEModuleStatusEventArgs>(VbeNativeServices_VBEModuleStatusChanged);

            }
            catch (Exception ex)
            {
                StoreLastError(ex, "StartVBEServices", LogFileHandler);
            }
        }

        /// <summary>
        /// Unhooks and drops the service, then removes the static handlers. Removing with a newly
        /// created delegate works because delegate equality compares target and method.
        /// </summary>
        public void StopVBEServices()
        {
            try
            {
                LogEvent("Stopping VBE Hooks...", false);

                if (_vbServices != null)
                    _vbServices.UnhookAll();

                _vbServices = null;

                // Removing a handler that was never added has no effect, so this is harmless when
                // StartVBEServices never ran.
                VbeNativeServices.VBEWindowStatusChanged -= new EventHandler<VBEWindowStatusEventArgs>(VbeNativeServices_OnVBEWindowStatusChanged);
                VbeNativeServices.VBEModuleStatusChanged -= new EventHandler<VBEModuleStatusEventArgs>(VbeNativeServices_VBEModuleStatusChanged);

            }
            catch (Exception ex)
            {
                StoreLastError(ex, "StopVBEServices", LogFileHandler);
            }
        }

        /// <summary>
        /// Sends the add-in name, version, license company and key, an empty field, and
        /// "application name + version" to AzureDB. Errors are recorded, not shown.
        /// </summary>
        public void WriteAzureLogInfos()
        {
            try
            {
                string sAppInfo = "";
                if (this.ExcelApplication != null)
                {
                    sAppInfo = this.ExcelApplication.Name + " " + this.ExcelApplication.Version;
                }

                AzureDB.WriteLogInformation(_AddInName, AddInVersion.ToString(), LicenseCompanyName, LicenseKey, "", sAppInfo);
            }
            catch (Exception ex)
            {
                StoreLastError(ex, "WriteLogInfos", LogFileHandler);
            }
        }

        /// <summary>
        /// Works only with an open workbook. It builds the GUI, rebuilds the hotkey list, and
        /// removes the hotkey handler before adding it again, so repeated calls, such as those from
        /// CheckVBEGui, leave exactly one subscription.
        /// </summary>
        public void SetupGui()
        {
            try
            {
                if (null != this.ExcelApplication.ActiveWorkbook)
                {
                    SetupGuiInternal();
                    RefillHotKeyList();
                    HotKeyManager.HotKeyPressed -= new EventHandler<HotKeyEventArgs>(HotKeyManager_OnHotKeyPressed);
                    HotKeyManager.HotKeyPressed += new EventHandler<HotKeyEventArgs>(HotKeyManager_OnHotKeyPressed);
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, "SetupGui", LogFileHandler);
            }

        }

        #endregion

        #region private methods

        /// <summary>
        /// Creates a VBE tool window for the given control under the add-in instance and the
        /// control host's prog id, then makes it visible. It does nothing without an Excel
        /// application and records any error.
        /// </summary>
        private void SetupToolWindow(string caption, string toolWindowGuid, UserControl toolWindowControl)
        {
            try
            {
                if (null != ExcelApplication)
                {

                    LogEvent("Setup VBE SetupToolWindow", false);

                    // Setup the UserControlHost
                    var host = new UserControlHost();

                    // Create the ToolWindow
                    var toolWindow = ExcelApplication.VBE.Windows.CreateToolWindow(AddInInst, WellaVio._progIdControlHost, caption, toolWindowGuid, toolWindowControl);
                    toolWindow.Visible = true;
                    LogEvent("Setup VBE SetupToolWindow - End");
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, "SetupToolWindow", LogFileHandler);
            }
        }

        /// <summary>
        /// Dispatches on the clicked button's Tag. Several cases first take the selected code; when
        /// that is empty, they ask for the code at the cursor position instead. Errors are recorded
        /// along with the tag of the button that failed.
        /// </summary>
        private void _barBtn_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            try
            {
                VBECodePosition curPos = null;
                VBECodeSelection curSelection = null;
                string sCode = "";

                LogEvent("Button Click: " + Ctrl.Tag, true);

                // Toolbar and context-menu tags often share a case, so both entry points run the
                // same code.
                switch (Ctrl.Tag)
                {
                    case "VBE_BarButton_Explain_Code":
                    case "VBE_BarButton_BelmeTo_Chat":
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                            sCode = curSelection.Code.Trim();

                        if (string.IsNullOrEmpty(sCode))
                        {
                            curPos = NetOfficeHelpers.GetCode_Position(this);
                            if (curPos != null)
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPos, true);

                            if (curSelection != null)
                                sCode = curSelection.Code.Trim();
                        }

                        // Explaining needs code and does nothing without it, while the chat form
                        // opens even when no code was found.
                        if (Ctrl.Tag == "VBE_BarButton_Explain_Code")
                        {
                            if (!String.IsNullOrEmpty(sCode))
                                AddInHelpers.ShowForm("frmOpenAI_Explain_Code", this, sCode);
                        }
                        else
                            AddInHelpers.ShowForm("frmOpenAI", this, sCode);
                        break;
                    case "VBE_ContextMenu_BarButton_Explain_Code":
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                            sCode = curSelection.Code.Trim();

                        if (string.IsNullOrEmpty(sCode))
                        {
                            curPos = NetOfficeHelpers.GetCode_Position(this);
                            if (curPos != null)
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPos, true);

                            if (curSelection != null)
                                sCode = curSelection.Code.Trim();
                        }

                        if (!String.IsNullOrEmpty(sCode))
                            AddInHelpers.ShowForm("frmOpenAI_Explain_Code", this, sCode);
                        break;
                    case "VBE_BarButton_Complete_Code":
                    case "VBE_ContextMenu_BarButton_Complete_Code":
                        AddInHelpers.StartOpenAIBackgroundProcess(this);
                        break;
                    case "VBE_BarButton_Optimize_Code":
                    case "VBE_ContextMenu_BarButton_Optimize_Code":
                        AddInHelpers.StartOpenAIOptimizeBackgroundProcess(this);
                        break;
                    case "VBE_BarButton_AddComments":
                    case "VBE_ContextMenu_BarButton_AddComments":
                        AddInHelpers.StartOpenAIAddCommentsBackgroundProcess(this);
                        break;

                    case "VBE_BarButton_Custom_Prompt":
                    case "VBE_ContextMenu_BarButton_Custom_Prompt":

                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                            sCode = curSelection.Code.Trim();

                        if (string.IsNullOrEmpty(sCode))
                        {
                            curPos = NetOfficeHelpers.GetCode_Position(this);
                            if (curPos != null)
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPos, true);

                            if (curSelection != null)
                                sCode = curSelection.Code.Trim();
                        }


                        // An empty input box result, including a cancelled one, ends the click
                        // without a request.
                        string sEingabe = AddInHelpers.GetValueFromInputBox("", this, "");
                        if (String.IsNullOrEmpty(sEingabe))
                            return;

                        // Joins prompt and code with ": ", or only with " " when the prompt
                        // already ends with a colon. For example, "Refactor" gives "Refactor:
                        // code" and "Refactor:" gives "Refactor: code". The result goes to the
                        // completion window.
                        GetOpenAICompletitionTaskBackground(sEingabe + (sEingabe.TrimEnd().EndsWith(":") ? " " : ": ") + sCode, "CodeCompletion", curSelection, OpenAI_UseCodeContext);
                        break;

                    case "VBE_BarButton_VBAModule_Inspector":
                        if (ExcelApplication.VBE.ActiveCodePane != null)
                        {
                            var sModuleName = ExcelApplication.VBE.ActiveCodePane.CodeModule.Name;
                            // Inspects the module shown in the active code pane; with no pane
                            // open, nothing happens.
                            VBECodeModule cmod = new VBECodeModule(ExcelApplication, sModuleName);
                            AddInHelpers.ShowForm("frmObjectProperties", this, cmod);
                        }
                        break;

                    case "VBE_BarButton_Open_CodeWindow":
                        AddInHelpers.ShowForm("frmCodeCompletion", this, "NoProgressBar");
                        break;

                    case "VBE_BarButton_BelmeTo_Settings":
                        AddInHelpers.ShowForm("frmSettings", this, null);
                        break;

                    case "VBE_BarButton_Import_VBA_Classes":

                        // Importing the bundled VBA classes needs a license. The message is
                        // translated only when a language file is set.
                        if (IsLicensed == false)
                        {
                            if (!String.IsNullOrEmpty(LanguageFile))
                                MessageBox.Show(Translate("Message_NotLicensed", "Please first enter your license in the settings"), AddInName);
                            else
                                MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", AddInName);

                            return;
                        }

                        // Each entry is a "FileName=...|Code=..." parameter string read from
                        // resources. The second and third files get the disclaimer text added; the
                        // first does not.
                        List<ParamString> lstSources = new List<ParamString>();
                        lstSources.Add(new ParamString("FileName=" + WellaVio._openAIVBAFileName1 + "|Code=" + WellaVio.ReadTextFileFromRessource(WellaVio._openAIVBAFileName1)));

                        string sDisclaimer = WellaVio.ReadTextFileFromRessource(WellaVio._DisclaimerFileName);
                        lstSources.Add(new ParamString("FileName=" + WellaVio._openAIVBAFileName2 + "|Code=" + AddInHelpers.AddDisclaimerInformation(sDisclaimer, WellaVio.ReadTextFileFromRessource(WellaVio._openAIVBAFileName2), this)));
                        lstSources.Add(new ParamString("FileName=" + WellaVio._openAIVBAFileName3 + "|Code=" + AddInHelpers.AddDisclaimerInformation(sDisclaimer, WellaVio.ReadTextFileFromRessource(WellaVio._openAIVBAFileName3), this)));

                        AddInHelpers.ImportVBAClasses(this, lstSources);

                        break;

                    default:
                        // Tags not listed above show their caption as an unknown function.
                        MessageBox.Show("Unknown function: " + Ctrl.Caption);
                        break;
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, "barBtn_ClickEvent: " + Ctrl.Tag, LogFileHandler);
            }
        }

        #endregion

        #region static methods

        /// <summary>
        /// Static, so it passes the constant registry key and prog id from WellaVio instead of the
        /// instance fields, which may still be empty.
        /// </summary>
        private static void StoreLastError(Exception throwedException, string Function, StreamWriter logFileHandler = null)
        {
            AddInHelpers.StoreLastError(throwedException, WellaVio._addinRegistryKey, WellaVio._progId, Function, logFileHandler);
        }

        #endregion

        #region events

        /// <summary>
        /// Compares the pressed key with each configured shortcut through their ToString forms,
        /// reading and parsing the settings anew on each press. The checks run in a fixed order,
        /// Complete, Optimize, Copy, Explain, Chat, Code window, Paste, Comments, Prompt, and the
        /// first match returns. So if two functions share one key combination, the earlier one
        /// wins.
        /// </summary>
        internal void HotKeyManager_OnHotKeyPressed(object sender, HotKeyEventArgs e)
        {
            HotKey newHotkey;

            try
            {
                HotKey pressedHotKey = new HotKey(e.Key, e.Modifiers);
                LogEvent("HotKeyManager_OnHotKeyPressed, Key: " + pressedHotKey.ToString(), false);

                VBECodePosition curPos = null;
                VBECodeSelection curSelection = null;
                string sCode = "";

                if (!String.IsNullOrEmpty(Shortcut_CompleteCode))
                {
                    newHotkey = HotKey.Parse(Shortcut_CompleteCode);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        AddInHelpers.StartOpenAIBackgroundProcess(this);
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_OptimizeCode))
                {
                    newHotkey = HotKey.Parse(Shortcut_OptimizeCode);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        AddInHelpers.StartOpenAIOptimizeBackgroundProcess(this);
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_CopyCode))
                {
                    newHotkey = HotKey.Parse(Shortcut_CopyCode);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        // das Fenster holen
                        frmCodeCompletion frmCC = null;
                        // Copying needs an open completion form; without one, the key press is
                        // used up and nothing happens.
                        var frmPTR = AddInHelpers.GetOpenForm("frmCodeCompletion");
                        if (frmPTR != null)
                        {
                            frmCC = (frmCodeCompletion)frmPTR;
                            frmCC.CopyCode();
                        }
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_ExplainCode))
                {
                    newHotkey = HotKey.Parse(Shortcut_ExplainCode);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                            sCode = curSelection.Code.Trim();

                        if (string.IsNullOrEmpty(sCode))
                        {
                            curPos = NetOfficeHelpers.GetCode_Position(this);
                            if (curPos != null)
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPos, true);

                            if (curSelection != null)
                                sCode = curSelection.Code.Trim();
                        }


                        if (!String.IsNullOrEmpty(sCode))
                        {
                            AddInHelpers.ShowForm("frmOpenAI_Explain_Code", this, sCode);
                        }
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_OpenAIChat))
                {
                    newHotkey = HotKey.Parse(Shortcut_OpenAIChat);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        // Unlike the toolbar chat button, the hotkey opens the chat form without
                        // passing the current code.
                        AddInHelpers.ShowForm("frmOpenAI", this, null);
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_OpenCodeWindow))
                {
                    newHotkey = HotKey.Parse(Shortcut_OpenCodeWindow);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        AddInHelpers.ShowForm("frmCodeCompletion", this, "NoProgressBar");
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_PasteCode))
                {
                    newHotkey = HotKey.Parse(Shortcut_PasteCode);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        // das Fenster holen
                        frmCodeCompletion frmCC = null;
                        var frmPTR = AddInHelpers.GetOpenForm("frmCodeCompletion");
                        if (frmPTR != null)
                        {
                            frmCC = (frmCodeCompletion)frmPTR;
                            AddInHelpers.ReplaceCode(frmCC, this);
                        }

                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_AddComments))
                {
                    newHotkey = HotKey.Parse(Shortcut_AddComments);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        AddInHelpers.StartOpenAIAddCommentsBackgroundProcess(this);
                        return;
                    }
                }

                if (!String.IsNullOrEmpty(Shortcut_CustomPrompt))
                {
                    newHotkey = HotKey.Parse(Shortcut_CustomPrompt);
                    if (pressedHotKey.ToString() == newHotkey.ToString())
                    {
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                            sCode = curSelection.Code.Trim();

                        if (string.IsNullOrEmpty(sCode))
                        {
                            curPos = NetOfficeHelpers.GetCode_Position(this);
                            if (curPos != null)
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPos, true);

                            if (curSelection != null)
                                sCode = curSelection.Code.Trim();
                        }


                        string sEingabe = AddInHelpers.GetValueFromInputBox("", this, "");
                        // Same prompt joining as in the toolbar Custom Prompt case, but an empty
                        // input simply skips the request.
                        if (!string.IsNullOrEmpty(sEingabe))
                            GetOpenAICompletitionTaskBackground(sEingabe + (sEingabe.TrimEnd().EndsWith(":") ? " " : ": ") + sCode, "CodeCompletion", curSelection, OpenAI_UseCodeContext);

                        return;
                    }
                }


            }
            catch (Exception ex)
            {
                LogEvent("Error on HotKeyManager_OnHotKeyPressed: " + ex.ExMessage(), true);
            }
        }


        /// <summary>
        /// Acts only when the activity state changes. Activation registers all hotkeys and applies
        /// the stored bar position once; deactivation removes the hotkeys. After either, it loads
        /// the environment if none exists yet, checks the GUI and saves the bar's current position
        /// to the settings.
        /// </summary>
        internal void VbeNativeServices_OnVBEWindowStatusChanged(object sender, VBEWindowStatusEventArgs e)
        {
            try
            {
                if (_isVBEActive != e.IsActive)
                {
                    if (e.IsActive)
                    {
                        // setzte reghotkeys
                        AddInHelpers.RegisterAllHotkeys(this);
                        LogEvent("RegisterAllHotkeys");

                        if (NetOfficeHelpers.BarExists(this, AddInBarName) && !_commandBarPosSet)
                        {
                            ParamString clsPos = new ParamString(CommandBarPosition);
                            clsPos.ParamDelimiter = ";";
                             NetOfficeHelpers.SetCommandBarPosition(this, ExcelApplication.VBE.CommandBars[AddInBarName], clsPos);
                            _commandBarPosSet = true;
                        }
                    }
                    else
                    {
                        AddInHelpers.UnRegisterAllHotkeys(this);
                        LogEvent("UnRegisterAllHotkeys");
                    }

                    // Updated before the follow-up work, so an exception below does not make the
                    // same transition run again.
                    _isVBEActive = e.IsActive;

                    if (_vbeEnvironment == null)
                        LoadVBEEnvironment();

                    CheckVBEGui();

                    // die aktuelle Position noch speichern
                    ParamString clsCurPos = NetOfficeHelpers.GetCommandBarPosition(this, ExcelApplication.VBE.CommandBars[AddInBarName]);
                    if (clsCurPos != null)
                        CommandBarPosition = clsCurPos.String;
                }
            }
            catch (Exception ex)
            {
                LogEvent("Error on VbeNativeServices_OnVBEWindowStatusChanged: " + ex.ExMessage(), true);
            }
        }

        /// <summary>
        /// Reloads only the module named in the event and does nothing before an environment
        /// exists. The handler is removed before it is added, so repeated events keep exactly one
        /// subscription.
        /// </summary>
        internal void VbeNativeServices_VBEModuleStatusChanged(object sender, VBEModuleStatusEventArgs e)
        {
            try
            {
                if (_vbeEnvironment != null)
                {
                    _vbeEnvironment.ReloadSingleModuleTask_Finished -= new EventHandler<EventArgs>(ReloadSingleModuleTask_Finished);
                    _vbeEnvironment.ReloadSingleModuleTask_Finished += new EventHandler<EventArgs>(ReloadSingleModuleTask_Finished);
                    _vbeEnvironment.ReloadSingleModule(e.ModuleName);
                }
            }
            catch (Exception ex)
            {
                LogEvent("Error on VbeNativeServices_VBEModuleStatusChanged: " + ex.ExMessage(), true);
            }
        }

        /// <summary>
        /// Clears the list and adds one parsed hotkey per non-empty shortcut, tagged with the
        /// toolbar button it stands for. The copy and paste hotkeys get no tag, since no toolbar
        /// button matches them.
        /// </summary>
        public void RefillHotKeyList()
        {
            try
            {
                _lstHotKeys.Clear();

                HotKey hkX = null;

                if (!String.IsNullOrEmpty(Shortcut_CompleteCode))
                {
                    hkX = HotKey.Parse(Shortcut_CompleteCode);
                    hkX.ButtonTag = "VBE_BarButton_Complete_Code";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_OptimizeCode))
                {
                    hkX = HotKey.Parse(Shortcut_OptimizeCode);
                    hkX.ButtonTag = "VBE_BarButton_Optimize_Code";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_ExplainCode))
                {
                    hkX = HotKey.Parse(Shortcut_ExplainCode);
                    hkX.ButtonTag = "VBE_BarButton_Explain_Code";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_OpenAIChat))
                {
                    hkX = HotKey.Parse(Shortcut_OpenAIChat);
                    hkX.ButtonTag = "VBE_BarButton_BelmeTo_Chat";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_OpenCodeWindow))
                {
                    hkX = HotKey.Parse(Shortcut_OpenCodeWindow);
                    hkX.ButtonTag = "VBE_BarButton_Open_CodeWindow";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_AddComments))
                {
                    hkX = HotKey.Parse(Shortcut_AddComments);
                    hkX.ButtonTag = "VBE_BarButton_AddComments";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_CustomPrompt))
                {
                    hkX = HotKey.Parse(Shortcut_CustomPrompt);
                    hkX.ButtonTag = "VBE_BarButton_Custom_Prompt";
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_CopyCode))
                {
                    hkX = HotKey.Parse(Shortcut_CopyCode);
                    _lstHotKeys.Add(hkX);
                }

                if (!String.IsNullOrEmpty(Shortcut_PasteCode))
                {
                    hkX = HotKey.Parse(Shortcut_PasteCode);
                    _lstHotKeys.Add(hkX);
                }

            }
            catch (Exception ex)
            {
                LogEvent("Error on RefillHotKeyList: " + ex.ExMessage(), true);
            }
        }


        /// <summary>
        /// Only logs completion. It is attached in LoadVBEEnvironment to each new environment.
        /// </summary>
        public void ReloadVBEEnvironmentTask_Finished(object sender, EventArgs e)
        {
            try
            {
                LogEvent("Reload VBE Environment Finished");

            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, this, "ReloadVBEEnvironmentTask_Finished");
            }

        }

        /// <summary>
        /// The sender is expected to be the VBEEnvironment that raised the event. Its
        /// LastLoadedModule names the module that was reloaded.
        /// </summary>
        private void ReloadSingleModuleTask_Finished(object sender, EventArgs e)
        {
            try
            {
                VBEEnvironment env = (VBEEnvironment)sender;

                LogEvent("Reload VBE Single Module Finished: " + env.LastLoadedModule);

            }
            catch (Exception ex)
            {
                AddInHelpers.StoreLastError(ex, this, "ReloadSingleModuleTask_Finished");
            }

        }

        #endregion

        #region public  methods

        /// <summary>
        /// Wraps the main window handle of the current process in a NativeWindow, so the dialog
        /// opens owned by the host window. The handle is released afterwards, so the wrapper no
        /// longer holds on to it.
        /// </summary>
        public static DialogResult ShowDialog(Form dialog)
        {
            var window = new NativeWindow();
            window.AssignHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
            DialogResult result = dialog.ShowDialog(window);
            window.ReleaseHandle();
            return result;
        }

        public static string GetAddInPath()
        {
            // get path of xla-file
            string path = "";
            var addInAssembly = Assembly.GetExecutingAssembly();
            Uri uriCodeBase = new Uri(addInAssembly.CodeBase);
            path = Path.GetDirectoryName(uriCodeBase.LocalPath);

            return path;
        }

        #endregion

        #region private members

        /// <summary>
        /// Backing fields for ExcelApplication, AddInInst and RibbonUI, which only store and return
        /// them.
        /// </summary>
        private NetOffice.ExcelApi.Application _clsExcelAppplication;
        private NetOffice.VBIDEApi.AddIn _AddInInst;
        private NetOffice.OfficeApi.IRibbonUI _ribbonUI;

        #endregion


    }
}
