/*
 * Static helpers that give the add-in access to Excel's command bars, worksheet cells, sheets and
 * names, and to the VBA projects, modules and references of the editor, all through the NetOffice
 * wrappers. Most methods reach Excel through the Setting's ExcelApplication, catch every
 * exception, report it through AddInHelpers.StoreLastError with the add-in's registry path,
 * ProgId, a method tag and the log handler, and then return a default such as null, "", false or
 * an empty list. A few overloads take an Application directly; some of these have no try/catch and
 * let errors reach the caller, and some swallow them without logging. The VBIDE part reads module
 * text through the editor and finds procedures by plain string prefixes and substrings.
 * GetCode_Position produces the VBECodePosition that the positional GetCode_Context overload
 * consumes.
 */
using System;
using System.Globalization;
using ZallaFen.VBE;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using WellaVio;
using NetOffice.ExcelApi;
using NetOffice.OfficeApi;

namespace ZallaFen
{
    #region NetOffice Helpers

    /// <summary>
    /// Holds no state of its own. Every call reads the live Excel or editor objects again, so
    /// results follow whatever is active at the moment of the call.
    /// </summary>
    public static class NetOfficeHelpers
    {

        /// <summary>
        /// Returns null when the bar is null or a property read fails, so callers must handle a
        /// missing snapshot.
        /// </summary>
        public static ParamString GetCommandBarPosition(Setting _settings, CommandBar _bar)
        {
            ParamString psPosition = null;

            try
            {
                if (_bar != null)
                {
                    // The snapshot is a single "key=value" string with ";" between pairs, for
                    // example "Top=120;RowIndex=3;Left=0;Width=400;Index=5;Position=1". The
                    // MsoBarPosition enum is stored as its integer value.
                    psPosition = new ParamString("Top=" + _bar.Top +
                                        ";RowIndex=" + _bar.RowIndex +
                                        ";Left=" + _bar.Left +
                                        ";Width=" + _bar.Width +
                                        ";Index=" + _bar.Index +
                                        ";Position=" + (int)_bar.Position);

                    // The delimiter is set explicitly so that GetValue splits on ";", matching the
                    // separator used in the string built above.
                    psPosition.ParamDelimiter = ";";
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCommandBarPosition: " + _bar.Name, _settings.LogFileHandler);
            }

            return psPosition;
        }

        /// <summary>
        /// Only Left and RowIndex are written back from the snapshot. Top, Width, Index and
        /// Position are stored by GetCommandBarPosition but are ignored here.
        /// </summary>
        public static void SetCommandBarPosition(Setting _settings, CommandBar _bar, ParamString _ps)
        {
            try
            {
                if (_bar != null && _ps != null && !String.IsNullOrEmpty(_ps.String))
                {
                    // Left is assigned before RowIndex, and the values are converted with
                    // DataHandler.CInt. A null or empty parameter string leaves the bar untouched.
                    _bar.Left = DataHandler.CInt(_ps.GetValue("Left"));
                    _bar.RowIndex = DataHandler.CInt(_ps.GetValue("RowIndex"));
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "SetCommandBarPosition: " + _bar.Name, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Removes only the first popup on the editor's main menu bar whose tag equals controlName.
        /// Nothing happens when no such popup exists.
        /// </summary>
        public static void DeleteControl(Setting _settings, string controlName)
        {
            try
            {
                // The main menu bar is first looked up under its German caption and then under its
                // English one. On COM, an unknown index throws rather than returning null, so the
                // German name is only used as an index when BarExists finds it.
                CommandBar cb = BarExists(_settings, "Menüleiste") ? _settings.ExcelApplication.VBE.CommandBars["Menüleiste"] : null;
                // When "Menüleiste" is absent, the English caption is used directly as an index.
                // If that name is also missing, execution ends in the catch block and the error is
                // logged.
                if (cb == null)
                {
                    // try again for english name
                    cb = _settings.ExcelApplication.VBE.CommandBars["Menu Bar"];
                }
                if (cb != null)
                {
                    // FindControl's third argument is the control's Tag, not its caption. The Id
                    // is left as Type.Missing, so only the popup type and the tag narrow the
                    // search.
                    CommandBarControl ctrl = cb.FindControl(MsoControlType.msoControlPopup, Type.Missing, controlName);
                    if (ctrl != null)
                    {
                        ctrl.Delete();
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "DeleteControl: " + controlName, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Looks up the bar by name in the VBE command bar collection, not in Excel's worksheet
        /// command bars.
        /// </summary>
        public static void DeleteBar(Setting _settings, string barName)
        {
            try
            {
                // No BarExists check is made here. An unknown barName lands in the catch block and
                // is logged instead of being skipped silently.
                CommandBar cb = _settings.ExcelApplication.VBE.CommandBars[barName];
                if (cb != null)
                {
                    // The log entry is written before Delete, so it still appears if Delete itself
                    // throws.
                    _settings.LogEvent("DeleteBar: " + cb.Name, true);
                    cb.Delete();
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "DeleteBar: " + barName, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Performs a linear scan of all VBE command bars and stops at the first match. It returns
        /// false both when no bar matches and when the enumeration fails.
        /// </summary>
        public static bool BarExists(Setting _settings, string barName)
        {
            bool bFound = false;

            try
            {
                foreach (CommandBar cb in _settings.ExcelApplication.VBE.CommandBars)
                {
                    // String == is ordinal and case-sensitive, so "menu bar" would not match "Menu
                    // Bar".
                    if (cb.Name == barName)
                    {
                        bFound = true;
                        break;
                    }
                }
            }

            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "BarExists: " + barName, _settings.LogFileHandler);
            }

            return bFound;
        }

        /// <summary>
        /// Uses the same German-then-English lookup as DeleteControl, but returns the popup instead
        /// of deleting it. The result is null when nothing is found or on error.
        /// </summary>
        public static CommandBarControl GetMainBarPopup(Setting _settings, string barPopupName)
        {
            CommandBarControl ctrl = null;

            try
            {
                CommandBar cb = BarExists(_settings, "Menüleiste") ? _settings.ExcelApplication.VBE.CommandBars["Menüleiste"] : null;
                if (cb == null)
                {
                    // try again for english name
                    cb = _settings.ExcelApplication.VBE.CommandBars["Menu Bar"];
                }
                if (cb != null)
                {
                    // This matches by the popup's Tag. If several popups share the tag, only the
                    // first one found is returned.
                    ctrl = cb.FindControl(MsoControlType.msoControlPopup, Type.Missing, barPopupName);
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetMainBarPopup: " + barPopupName, _settings.LogFileHandler);
            }

            return ctrl;
        }

        /// <summary>
        /// The caller receives the raw bar, or null if the lookup throws. GetMainBarButton builds
        /// on this method.
        /// </summary>
        public static CommandBar GetMainBar(Setting _settings)
        {
            CommandBar bar = null;

            try
            {
                CommandBar cb = BarExists(_settings, "Menüleiste") ? _settings.ExcelApplication.VBE.CommandBars["Menüleiste"] : null;
                // The English fallback is not guarded by BarExists. A host with neither caption
                // ends in the catch block and returns null.
                if (cb == null)
                {
                    // try again for english name
                    cb = _settings.ExcelApplication.VBE.CommandBars["Menu Bar"];
                }
                bar = cb;
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetMainBar", _settings.LogFileHandler);
            }

            return bar;
        }

        /// <summary>
        /// Searches the editor's main menu bar for a plain button (msoControlButton) with the given
        /// tag and returns it typed as a CommandBarButton.
        /// </summary>
        public static CommandBarButton GetMainBarButton(Setting _settings, string buttonTag)
        {
            CommandBarButton button = null;

            try
            {
                CommandBar cb = GetMainBar(_settings);
                if (cb != null)
                {
                    // FindControl returns the generic CommandBarControl type, so a button-specific
                    // property such as ShortcutText cannot be reached without the wrap below.
                    CommandBarControl ctrl = cb.FindControl(MsoControlType.msoControlButton, Type.Missing, buttonTag);
                    if (ctrl != null)
                    {
                        // The NetOffice constructor re-wraps the same underlying COM object as a
                        // CommandBarButton. The first argument passes the found control as its
                        // parent wrapper.
                        button = new CommandBarButton(ctrl, ctrl.UnderlyingObject);
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetMainBarButton: " + buttonTag, _settings.LogFileHandler);
            }

            return button;

        }

        /// <summary>
        /// Only the button's ShortcutText, the text shown next to the caption, is set here, taken
        /// from key.ToString(). Nothing in this method registers a key handler.
        /// </summary>
        public static void AssignHotKey(Setting _settings, CommandBarButton button, HotKey key)
        {
            try
            {
                // A null button is a silent no-op rather than an error.
                if (button != null)
                    button.ShortcutText = key.ToString();
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "AssignHotKey: " + button.Tag, _settings.LogFileHandler);
            }
        }

        public static void RemoveHotKey(Setting _settings, CommandBarButton button)
        {
            try
            {
                if (button != null)
                    button.ShortcutText = "";
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "RemoveHotKey: " + button.Tag, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Unlike GetMainBarButton, this overload looks for the tagged button on the add-in's own
        /// bar, named by Setting.AddInBarName, not on the main menu bar.
        /// </summary>
        public static void AssignHotKey(Setting _settings, string buttonTag, HotKey key)
        {
            CommandBarButton button = null;
            try
            {
                // When the add-in bar does not exist, the indexer lookup ends in the catch block
                // and the attempt is logged under the button tag.
                CommandBar cb = _settings.ExcelApplication.VBE.CommandBars[Setting.AddInBarName];
                if (cb != null)
                {
                    CommandBarControl ctrl = cb.FindControl(MsoControlType.msoControlButton, Type.Missing, buttonTag);
                    if (ctrl != null)
                    {
                        button = new CommandBarButton(ctrl, ctrl.UnderlyingObject);
                    }
                    if (button != null)
                        button.ShortcutText = key.ToString();
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "AssignHotKey: " + buttonTag, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// This mirrors the tag-based AssignHotKey and searches the same add-in bar, but clears
        /// ShortcutText to "" instead of setting it.
        /// </summary>
        public static void RemoveHotKey(Setting _settings, string buttonTag)
        {
            CommandBarButton button = null;
            try
            {
                CommandBar cb = _settings.ExcelApplication.VBE.CommandBars[Setting.AddInBarName];
                if (cb != null)
                {
                    CommandBarControl ctrl = cb.FindControl(MsoControlType.msoControlButton, Type.Missing, buttonTag);
                    if (ctrl != null)
                    {
                        button = new CommandBarButton(ctrl, ctrl.UnderlyingObject);
                    }
                    if (button != null)
                        button.ShortcutText = "";
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "RemoveHotKey: " + buttonTag, _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Searches an in-memory list instead of asking Office, so it finds only buttons the caller
        /// has already collected. A null list is caught and logged, and the method returns null.
        /// </summary>
        public static CommandBarButton FindButtonByTag(Setting _settings, List<CommandBarButton> lstButtons, string buttonTag)
        {
            CommandBarButton button = null;

            try
            {
                for (int i = 0; i < lstButtons.Count; i++)
                {
                    // The comparison is ordinal and case-sensitive, and the first button with the
                    // tag wins. For example, tags "Run", "run", "Run" with buttonTag "Run" return
                    // index 0.
                    if (lstButtons[i].Tag == buttonTag)
                    {
                        button = lstButtons[i];
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "FindButtonByTag: " + buttonTag, _settings.LogFileHandler);
            }

            return button;
        }

        /// <summary>
        /// Returns the active cell's Formula property converted to a string. For a cell holding a
        /// constant, this is the constant itself rather than a formula.
        /// </summary>
        public static string ActiveSelectedFormula(Setting _settings)
        {
            string sSelected = "";

            try
            {
                Range range = _settings.ExcelApplication.ActiveCell;
                sSelected = DataHandler.CString(range.Formula);
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveSelectedFormula", _settings.LogFileHandler);
            }
            return sSelected;
        }

        /// <summary>
        /// Returns what the active cell displays, rather than its stored value or formula.
        /// </summary>
        public static string ActiveSelectedText(Setting _settings)
        {
            string sSelected = "";

            try
            {
                Range range = _settings.ExcelApplication.ActiveCell;
                // Range.Text is the formatted display text, so 0.5 shown as a percentage comes
                // back as "50%".
                sSelected = DataHandler.CString(range.Text);
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveSelectedText", _settings.LogFileHandler);
            }
            return sSelected;
        }

        /// <summary>
        /// Selects the cell one row below the active cell and then reselects the original cell. The
        /// selection therefore ends on the cell where it started.
        /// </summary>
        public static void SaveActiveCell(Setting _settings)
        {
            try
            {
                Range activeCell = _settings.ExcelApplication.ActiveCell;
                // GetRange uses the active sheet because sheet is null. On the sheet's last row,
                // row + 1 is out of range, GetRange returns null, and r.Select() throws into the
                // catch block below.
                Range r = GetRange(null, activeCell.Row + 1, activeCell.Column, _settings);
                r.Select();
                activeCell.Select();
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "SaveActiveCell", _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Returns "" when both clipboard reads come back empty or when any step throws. In the
        /// worst case the method waits about one second in total.
        /// </summary>
        public static string ActiveSelectedTextForced(Setting _settings)
        {
            string sReturn = "";

            try
            {
                string sPreviousText = DataHandler.CString(Clipboard.GetText());
                Range range = _settings.ExcelApplication.ActiveCell;
                // The cell is activated first so that the keystroke sent below copies this cell
                // and not some other focused element.
                range.Activate();
                // This copies the active cell through a simulated Ctrl+C. The clipboard is
                // emptied first, so that the previous text is not taken for the copy. The Sleep
                // gives the application time to fill the clipboard and DoEvents lets this thread
                // process the keystroke; the second read is a retry for when it is still empty.
                // Any previous clipboard text is put back afterwards. Windows Forms clipboard
                // calls require an STA thread.
                Clipboard.Clear();
                _settings.ExcelApplication.SendKeys("^c");
                Thread.Sleep(500);
                System.Windows.Forms.Application.DoEvents();
                sReturn = DataHandler.CString(Clipboard.GetText());
                if (String.IsNullOrEmpty(sReturn))
                {
                    Thread.Sleep(500);
                    System.Windows.Forms.Application.DoEvents();
                    sReturn = DataHandler.CString(Clipboard.GetText());
                }
                // The earlier text is restored only if there was some. When the clipboard held no
                // text before, the copied cell text stays on the clipboard.
                if (!String.IsNullOrEmpty(sPreviousText))
                    Clipboard.SetText(sPreviousText);
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveSelectedTextForced", _settings.LogFileHandler);
            }
            return sReturn;
        }

        public static void SaveFormulaToActiveCell(string sFormula, Setting _settings)
        {
            SaveFormulaToCell(_settings.ExcelApplication.ActiveCell, sFormula, _settings);
        }

        /// <summary>
        /// Writes sFormula into the given range, which may span several cells. The range's old
        /// Formula is kept so it can be put back if the write fails.
        /// </summary>
        public static void SaveFormulaToCell(NetOffice.ExcelApi.Range range, string sFormula, Setting _settings)
        {
            object oldFormula = null;
            try
            {
                // The cell contents are cleared before the new formula is written. If the formula
                // assignment then fails, the old contents are written back and the error is logged.
                oldFormula = range.Formula;
                range.ClearContents();
                range.Formula = sFormula;
            }
            catch (Exception exc)
            {
                // oldFormula stays null when reading the old Formula was the step that threw. In
                // that case nothing is restored before the error is logged.
                if (oldFormula != null)
                    range.Formula = oldFormula;
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "SaveFormulaToCell", _settings.LogFileHandler);
            }
        }

        /// <summary>
        /// Returns the range of the table (ListObject) that contains the active cell, or null when
        /// the cell is outside every table or there is no active cell.
        /// </summary>
        public static Range GetTableRangeFromActiveCell(Setting _settings)
        {
            NetOffice.ExcelApi.Range range = null;

            try
            {
                NetOffice.ExcelApi.Range loc = _settings.ExcelApplication.ActiveCell;
                if (loc != null)
                {
                    range = GetTableRangeFromActiveCell(_settings, loc);
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetTableRangeFromActiveCell", _settings.LogFileHandler);
            }
            return range;
        }

        /// <summary>
        /// Walks the ListObjects of the cell's own worksheet in collection order and returns the
        /// complete range of the first table that overlaps activeCell.
        /// </summary>
        public static Range GetTableRangeFromActiveCell(Setting _settings, NetOffice.ExcelApi.Range activeCell)
        {
            NetOffice.ExcelApi.Range range = null;
            Worksheet sheet = null;

            try
            {
                if (activeCell != null)
                {
                    sheet = activeCell.Worksheet;
                    // Only tables on the cell's worksheet are examined. Tables on other sheets can
                    // never match.
                    foreach (ListObject lo in sheet.ListObjects)
                    {
                        if (lo.Range != null)
                        {
                            // Intersect returns null when the two ranges do not overlap. A
                            // multi-cell range passed as activeCell therefore matches any table it
                            // touches.
                            if (_settings.ExcelApplication.Intersect(lo.Range, activeCell) != null)
                            {
                                range = lo.Range;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetTableRangeFromActiveCell", _settings.LogFileHandler);
            }
            return range;
        }

        /// <summary>
        /// Unlike ActiveSelectedText, this hands back the Range object itself, or null when reading
        /// ActiveCell fails.
        /// </summary>
        public static NetOffice.ExcelApi.Range ActiveCell(Setting _settings)
        {
            NetOffice.ExcelApi.Range range = null;

            try
            {
                range = _settings.ExcelApplication.ActiveCell;
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveCell", _settings.LogFileHandler);
            }
            return range;
        }

        /// <summary>
        /// Returns the current selection as a Range, which can span many cells unlike ActiveCell.
        /// </summary>
        public static NetOffice.ExcelApi.Range ActiveRange(Setting _settings)
        {
            NetOffice.ExcelApi.Range range = null;

            try
            {
                // The cast uses "as", so a selection that is not a Range, such as a chart or
                // shape, yields null rather than an exception.
                range = _settings.ExcelApplication.Selection as Range;
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveRange", _settings.LogFileHandler);
            }
            return range;
        }

        /// <summary>
        /// iRow and iColumn are 1-based worksheet coordinates. For example, (1, 1) is A1 and (3, 2)
        /// is B3.
        /// </summary>
        public static Range GetRange(Worksheet sheet, int iRow, int iColumn, Setting _settings)
        {
            NetOffice.ExcelApi.Range range = null;

            try
            {
                // A null sheet defaults to the active sheet. If that is a chart sheet, ActiveSheet
                // returns null and the Cells access below ends in the catch block.
                if (sheet == null)
                {
                    sheet = ActiveSheet(_settings);
                }

                NetOffice.ExcelApi.Range cells = sheet.Cells;
                // Indexing Cells returns an object, so it is cast to a Range. Coordinates outside
                // the sheet throw and leave the result null.
                range = cells[iRow, iColumn] as NetOffice.ExcelApi.Range;
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetRange", _settings.LogFileHandler);
            }

            return range;
        }

        /// <summary>
        /// The cast yields null when the active sheet is a chart sheet rather than a worksheet.
        /// </summary>
        public static Worksheet ActiveSheet(Setting _settings)
        {
            Worksheet sheet = null;

            try
            {
                // Application.ActiveSheet refers to the active workbook's active sheet. With no
                // workbook open, the read fails and is logged.
                sheet = _settings.ExcelApplication.ActiveSheet as Worksheet;
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ActiveSheet", _settings.LogFileHandler);
            }

            return sheet;
        }

        public static NetOffice.ExcelApi.Enums.XlFileFormat GetFileFormat(Setting _settings)
        {
            return GetFileFormat(_settings.ExcelApplication);
        }

        /// <summary>
        /// Chooses the file format for saving from the host's version number alone. There is no
        /// try/catch, so a version string that cannot be parsed throws to the caller.
        /// </summary>
        public static NetOffice.ExcelApi.Enums.XlFileFormat GetFileFormat(NetOffice.ExcelApi.Application application)
        {
            NetOffice.ExcelApi.Enums.XlFileFormat ff = NetOffice.ExcelApi.Enums.XlFileFormat.xlExcel7;
            // The invariant culture makes the "." in a version such as "16.0" parse as a decimal
            // point even on systems whose locale uses ",".
            double excelVersion = Convert.ToDouble(application.Version, CultureInfo.InvariantCulture);
            // For example, "16.0" parses to 16, which is at least 12, so the macro-enabled Open
            // XML format is chosen. "11.0" parses to 11, which is below 12, so xlExcel7 is kept.
            if (excelVersion >= 12)
            {
                ff = NetOffice.ExcelApi.Enums.XlFileFormat.xlOpenXMLWorkbookMacroEnabled;
            }
            return ff;
        }

        /// <summary>
        /// Accepts either "Sheet!Address" or a bare address resolved on the active sheet, and
        /// returns the cell's displayed text. The result is "" when the sheet or the address cannot
        /// be resolved.
        /// </summary>
        public static string GetValueFromAdress(string sAdress, Setting _settings)
        {
            string sValue = "";

            try
            {
                NetOffice.ExcelApi.Range r = null;
                Worksheet sheet = null;
                // The text before "!" is looked up by GetSheetByName against sheet names and code
                // names exactly as written. A name given in quotes such as "'My Sheet'" therefore
                // does not match.
                if (sAdress.Contains("!"))
                {
                    string[] parts = sAdress.Split('!');
                    sheet = GetSheetByName(parts[0], _settings);
                    if (sheet != null)
                    {
                        // Only parts[1] is used as the address, so any text after a second "!" is
                        // dropped. For example, "Data!B2" reads B2 on the sheet named Data.
                        r = sheet.Range(parts[1]);
                    }
                }
                else
                {
                    // Without a "!", the address is read on the active sheet. If that is a chart
                    // sheet, the cast gives null and the result stays "".
                    sheet = _settings.ExcelApplication.ActiveSheet as Worksheet;
                    if (sheet != null)
                    {
                        r = sheet.Range(sAdress);
                    }
                }
                if (r != null)
                    sValue = DataHandler.CString(r.Text);
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetValueFromAdress", _settings.LogFileHandler);
            }

            return sValue;
        }

        /// <summary>
        /// Searches the active workbook's sheets in order and returns the first worksheet whose tab
        /// name or VBA code name equals sName exactly (case-sensitive). Returns null if none
        /// matches.
        /// </summary>
        public static NetOffice.ExcelApi.Worksheet GetSheetByName(string sName, Setting _settings)
        {
            NetOffice.ExcelApi.Worksheet sheet = null;

            try
            {
                NetOffice.ExcelApi.Sheets sheets = _settings.ExcelApplication.Sheets;

                foreach (object o in sheets)
                {
                    // Chart sheets do not cast to Worksheet, so s is null for them and they are
                    // passed over.
                    Worksheet s = o as Worksheet;
                    if (s != null && (s.Name == sName || s.CodeName == sName))
                    {
                        sheet = s;
                        break;
                    }
                }
            }

            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetSheetByName", _settings.LogFileHandler);
            }

            return sheet;
        }

        public static Dictionary<string, NetOffice.ExcelApi.Worksheet> GetSheets(Setting _settings)
        {
            return GetSheets(_settings.ExcelApplication);
        }

        /// <summary>
        /// Builds a map from tab name to worksheet for the active workbook. Chart sheets are left
        /// out, and the dictionary keys use the default case-sensitive comparison.
        /// </summary>
        public static Dictionary<string, NetOffice.ExcelApi.Worksheet> GetSheets(NetOffice.ExcelApi.Application application)
        {
            Dictionary<string, NetOffice.ExcelApi.Worksheet> dicSheets = new Dictionary<string, NetOffice.ExcelApi.Worksheet>();

            Sheets sheets = application.Sheets;
            NetOffice.ExcelApi.Worksheet sheet = null;
            // Sheets is 1-based. A chart sheet does not cast to Worksheet and is left out. This
            // method has no try/catch, so a duplicate name makes it throw to the caller.
            for (int i = 1; i <= sheets.Count; i++)
            {
                sheet = sheets[i] as NetOffice.ExcelApi.Worksheet;
                if (sheet != null)
                    dicSheets.Add(sheet.Name, sheet);
            }
            return dicSheets;
        }

        public static Name GetNameByName(Setting _settings, string rangeName)
        {
            return GetNameByName(_settings.ExcelApplication, rangeName);
        }

        /// <summary>
        /// Performs a linear, case-sensitive scan of the active workbook's Names collection and
        /// returns the first Name whose Name equals rangeName, or null if none does.
        /// </summary>
        public static Name GetNameByName(NetOffice.ExcelApi.Application application, string rangeName)
        {
            Name name = null;

            // There is no try/catch here. With no active workbook, reading Names throws to the
            // caller.
            NetOffice.ExcelApi.Names names = application.ActiveWorkbook.Names;

            foreach (Name n in names)
            {
                if (rangeName == n.Name)
                {
                    name = n;
                    break;
                }
            }

            return name;
        }

        #endregion

        #region VBIDE Helpers

        /// <summary>
        /// Returns the editor's current selection as whole lines of code plus its module name. It
        /// returns null when no code pane is active or the selection has no valid line.
        /// </summary>
        public static VBECodeSelection GetCode_Context(Setting _settings)
        {
            VBECodeSelection sel = null;

            try
            {
                _settings.LogEvent("GetCode_Context");
                if (_settings.ExcelApplication.VBE.ActiveCodePane != null)
                {
                    int iLine0 = 0;
                    int iLine1 = 0;
                    int iCol0 = 0;
                    int iCol1 = 0;

                    // GetSelection fills start line, start column, end line and end column in that
                    // order. This is why the out variables are passed as line0, col0, line1, col1.
                    _settings.ExcelApplication.VBE.ActiveCodePane.GetSelection(out iLine0, out iCol0, out iLine1, out iCol1);

                    // A start line of 0 is treated as "no usable selection" and leaves the result
                    // null.
                    if (iLine0 > 0)
                    {
                        sel = new VBECodeSelection();
                        sel.StartLine = iLine0;
                        sel.StartColumn = iCol0;
                        sel.EndLine = iLine1;
                        sel.EndColumn = iCol1;
                        sel.Modulename = _settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.Name;
                        sel.Code = _settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.Lines(iLine0, iLine1 - iLine0 + 1);
                    }
                }
            }

            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_Context", _settings.LogFileHandler);
            }

            return sel;
        }

        /// <summary>
        /// Widens a single cursor position to the whole surrounding procedure, from its header, or
        /// from the comments directly above it, down to the first unindented End line. Returns null
        /// when either boundary is not found.
        /// </summary>
        public static VBECodeSelection GetCode_Context(Setting _settings, VBECodePosition _position, bool _includePrecedingComments = true)
        {
            VBECodeSelection sel = null;

            try
            {
                if (_position != null)
                {
                    _settings.LogEvent("GetCode_Context From Position");
                    string sCode = GetCode_ModuleCode(_settings, _position.Modulename);
                    if (!String.IsNullOrEmpty(sCode))
                    {
                        string[] lines = StringUtilities.SplitInLines(sCode);
                        int endLine = 0;
                        int startLine = 0;

                        // The scan starts at the position's line, which the editor reports 1-based,
                        // so Line - 1 is its 0-based index into the split lines.
                        // Only an exact, unindented "End Sub", "End Function" or "End Property"
                        // line counts as the end.
                        for (int i = _position.Line - 1; i < lines.Length; i++)
                        {
                            if (lines[i] == "End Sub" || lines[i] == "End Function" || lines[i] == "End Property")
                            {
                                endLine = i;
                                break;
                            }
                        }

                        // commentline holds the 0-based index where the selection will start. It
                        // stays at -1 until a procedure header is met while scanning upward from
                        // the cursor.
                        int commentline = -1;

                        for (int i = _position.Line - 1; i >= 0; i--)
                        {
                            // This branch only runs after a header has been found, since
                            // commentline stays -1 until then.
                            if (commentline >= 0)
                            {
                                if (!lines[i].StartsWith("'"))
                                {
                                    break;
                                }
                                else
                                {
                                    commentline = i;
                                }
                            }

                            // Only these nine prefixes count as headers, and a match must begin in
                            // column 1. A header written without Public, Private or Friend, or
                            // with leading spaces, is not recognised.
                            if (lines[i].StartsWith("Private Function") ||
                                lines[i].StartsWith("Public Function") ||
                                lines[i].StartsWith("Friend Function") ||
                                lines[i].StartsWith("Private Sub") ||
                                lines[i].StartsWith("Public Sub") ||
                                lines[i].StartsWith("Friend Sub") ||
                                lines[i].StartsWith("Private Property") ||
                                lines[i].StartsWith("Public Property") ||
                                lines[i].StartsWith("Friend Property")
                                )
                            {
                                commentline = i;
                                if (!_includePrecedingComments)
                                {
                                    break;
                                }
                            }
                        }


                        if (commentline >= 0 && (endLine > 0 && commentline < endLine))
                        {
                            sel = new VBECodeSelection();
                            // StartLine and EndLine hold the editor's 1-based lines, as the
                            // overload without a position does (commentline and endLine are 0-based).
                            sel.StartLine = commentline + 1;
                            sel.StartColumn = 1;
                            sel.EndLine = endLine + 1;
                            // EndColumn is the length of the End line, for example 7 for "End
                            // Sub". StartColumn is always 1.
                            sel.EndColumn = lines[endLine].Length;
                            sel.Modulename = _position.Modulename;
                            string selectedCode = "";
                            // Lines are joined with "\r\n" and there is no trailing newline after
                            // the last line.
                            for (int j = commentline; j <= endLine; j++)
                            {
                                if (!(String.IsNullOrEmpty(selectedCode)))
                                    selectedCode += "\r\n";
                                selectedCode += lines[j];
                            }
                            sel.Code = selectedCode;
                        }
                    }
                }
            }

            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_Context", _settings.LogFileHandler);
            }

            return sel;
        }

        /// <summary>
        /// Captures only the start line, start column and module name of the editor's selection.
        /// This is the input that GetCode_Context(settings, position) expands into a whole
        /// procedure.
        /// </summary>
        public static VBECodePosition GetCode_Position(Setting _settings)
        {
            VBECodePosition sel = null;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveCodePane != null)
                {
                    _settings.LogEvent("GetCode_Position");

                    int iLine0 = 0;
                    int iLine1 = 0;
                    int iCol0 = 0;
                    int iCol1 = 0;
                    _settings.ExcelApplication.VBE.ActiveCodePane.GetSelection(out iLine0, out iCol0, out iLine1, out iCol1);
                    // As in GetCode_Context, a start line of 0 means there is no selection, and
                    // null is returned.
                    if (iLine0 > 0)
                    {
                        sel = new VBECodePosition();
                        sel.Line = iLine0;
                        sel.Column = iCol0;
                        sel.Modulename = _settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.Name;
                    }
                }
            }

            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_Position", _settings.LogFileHandler);
            }

            return sel;
        }

        /// <summary>
        /// Returns the names of standard (.bas-type) modules in the editor's active VB project.
        /// Class, form and document modules are excluded.
        /// </summary>
        public static List<string> GetStandardModules(Setting _settings)
        {
            List<string> lstItem = new List<string>();

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("GetCode_StandardModules");

                    foreach (NetOffice.VBIDEApi.VBComponent component in _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents)
                    {
                        // The filter is on the component type only. An empty list means either
                        // that no project is active, that no module matched, or that an error was
                        // logged.
                        if (component.Type == NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule)
                        {
                            lstItem.Add(component.Name);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetStandardModules", _settings.LogFileHandler);
            }

            return lstItem;
        }

        public static List<string> GetClassModules(Setting _settings)
        {
            List<string> lstItem = new List<string>();

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("GetClassModules");

                    foreach (NetOffice.VBIDEApi.VBComponent component in _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents)
                    {
                        if (component.Type == NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_ClassModule)
                        {
                            lstItem.Add(component.Name);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetClassModules", _settings.LogFileHandler);
            }

            return lstItem;
        }

        /// <summary>
        /// Returns the complete text of the named component in the editor's active VB project, or
        /// "" when there is no project or the lookup fails.
        /// </summary>
        public static string GetCode_ModuleCode(Setting _settings, string _modulename)
        {
            string sCode = "";

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("GetCode_ModuleCode: " + _modulename);
                    // The VBComponents indexer is keyed by component name. A name that is not in
                    // the collection ends in the catch block, so sCode stays "".
                    NetOffice.VBIDEApi.VBComponent component = _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents[_modulename];
                    if (component != null)
                    {
                        sCode = component.CodeModule.Lines(1, component.CodeModule.CountOfLines);
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_ModuleCode", _settings.LogFileHandler);
            }

            return sCode;
        }

        /// <summary>
        /// This returns "" for unknown member types. Every name is cut at the first "(", so
        /// parameters never stay in the name.
        /// </summary>
        public static string GetCode_ProcName(string _codeLine)
        {
            string sReturn = "";
            // The member type decides which keyword the name follows. For example, "Public
            // Function Foo(a As Long) As Long" is classified as a function and yields "Foo".
            MemberType type = GetCode_MemberType(_codeLine);

            switch (type)
            {
                case MemberType.mt_PropertyGetter:
                case MemberType.mt_PropertyLetter:
                case MemberType.mt_PropertySetter:
                    // The offset of 13 skips "Property " (9 characters) plus the four characters
                    // of "Get ", "Let " or "Set ".
                    sReturn = _codeLine.Substring(_codeLine.IndexOf("Property ") + 13);
                    break;
                case MemberType.mt_Function:
                    int iInd1 = _codeLine.IndexOf("(");
                    int iInd0 = _codeLine.IndexOf("Function ") + 9;
                    if (iInd1 > 0)
                    {
                        // iInd1 - iInd0 is the length between the end of "Function " and the "(".
                        // In "Function Foo(x)", that is 12 - 9 = 3, which gives "Foo".
                        sReturn = _codeLine.Substring(iInd0, iInd1 - iInd0);
                    }
                    else
                        sReturn = _codeLine.Substring(iInd0);
                    break;
                case MemberType.mt_Sub:
                    // For "Private Sub Bar(x)", the text after "Sub " is "Bar(x)". The final Split
                    // and Trim then reduce it to "Bar".
                    sReturn = _codeLine.Substring(_codeLine.IndexOf("Sub ") + 4);
                    break;
                default:
                    break;
            }
            // Split('(')[0] keeps only the text before the first "(", and Trim removes the
            // surrounding spaces. For "Public Property Get Value() As Long" the result is "Value".
            return sReturn.Split('(')[0].Trim();
        }

        /// <summary>
        /// Reads the access keyword only at the very start of the line and includes its trailing
        /// space. An indented line, or one starting with another keyword such as "Static", returns
        /// ma_Unknown.
        /// </summary>
        public static MemberAccessibility GetCode_Accessibility(string _codeLine)
        {
            MemberAccessibility eReturn = MemberAccessibility.ma_Unknown;

            if (_codeLine.StartsWith("Public "))
            {
                eReturn = MemberAccessibility.ma_Public;
            }
            else if (_codeLine.StartsWith("Private "))
            {
                eReturn = MemberAccessibility.ma_Private;
            }
            else if (_codeLine.StartsWith("Friend "))
            {
                eReturn = MemberAccessibility.ma_Friend;
            }
            return eReturn;
        }

        /// <summary>
        /// Classifies a line by case-sensitive substring tests, so the keywords may appear anywhere
        /// in it, including inside a comment or a string literal.
        /// </summary>
        public static MemberType GetCode_MemberType(string _codeLine)
        {
            MemberType eReturn = MemberType.mt_Unknown;
            // The order of the tests matters. A line containing both "Function " and "Sub " counts
            // as a Function, and the Property tests are reached only when neither of those
            // appears.
            if (_codeLine.Contains("Function "))
            {
                eReturn = MemberType.mt_Function;
            }
            else if (_codeLine.Contains("Sub "))
            {
                eReturn = MemberType.mt_Sub;
            }
            else if (_codeLine.Contains("Property Get "))
            {
                eReturn = MemberType.mt_PropertyGetter;
            }
            else if (_codeLine.Contains("Property Let "))
            {
                eReturn = MemberType.mt_PropertyLetter;
            }
            else if (_codeLine.Contains("Property Set "))
            {
                eReturn = MemberType.mt_PropertySetter;
            }

            return eReturn;
        }

        /// <summary>
        /// Reports whether the editor's active project has a component with this name. Each check
        /// is also written to the event log.
        /// </summary>
        public static bool ModuleExists(Setting _settings, string _modulename)
        {
            bool bFound = false;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("ModuleExists: " + _modulename);
                    // An unknown name is caught and logged as an error as well as returning false,
                    // so a plain negative answer still leaves an error entry in the log.
                    NetOffice.VBIDEApi.VBComponent component = _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents[_modulename];
                    if (component != null)
                    {
                        bFound = true;
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ModuleExists", _settings.LogFileHandler);
            }

            return bFound;
        }

        /// <summary>
        /// Lists every line of the module that GetCode_MemberType recognises as a member, each
        /// paired with its 0-based line index i. Returns an empty list if the module does not
        /// exist.
        /// </summary>
        public static List<VBECodeProcedure> GetCode_ListAllMembers(Setting _settings, string _modulename)
        {
            List<VBECodeProcedure> lstItem = new List<VBECodeProcedure>();

            try
            {
                // ModuleExists is called first so that the direct indexer access below is only
                // reached for a name that was just confirmed to exist.
                if (ModuleExists(_settings, _modulename) == true)
                {
                    NetOffice.VBIDEApi.VBComponent component = _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents[_modulename];
                    int linecount = component.CodeModule.CountOfLines;
                    string sCode = component.CodeModule.Lines(1, linecount);
                    string[] lines = StringUtilities.SplitInLines(sCode);
                    // Lines are neither trimmed nor checked for a leading "'". Indented
                    // declarations and comment lines containing "Sub " or "Function " are
                    // therefore also returned as members.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string codeLine = lines[i];
                        MemberAccessibility ma = GetCode_Accessibility(codeLine);
                        MemberType mt = GetCode_MemberType(codeLine);

                        if (mt != MemberType.mt_Unknown)
                        {
                            // Each procedure receives the full module text and the code module
                            // along with its own header line. Its name comes from GetCode_ProcName
                            // applied to that same line.
                            VBECodeProcedure proc = new VBECodeProcedure(GetCode_ProcName(codeLine), component.CodeModule, sCode, ma, mt, codeLine, i);
                            lstItem.Add(proc);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_ListAllMembers", _settings.LogFileHandler);
            }

            return lstItem;
        }

        /// <summary>
        /// Does the same work as the Setting overload, but takes the Application directly and skips
        /// ModuleExists. Nothing is logged.
        /// </summary>
        public static List<VBECodeProcedure> GetCode_ListAllMembers(NetOffice.ExcelApi.Application _application, string _modulename)
        {
            List<VBECodeProcedure> lstItem = null;

            try
            {
                // An unknown module name makes the indexer throw, and the catch below returns
                // null. An existing module with no members returns an empty list instead.
                NetOffice.VBIDEApi.VBComponent component = _application.VBE.ActiveVBProject.VBComponents[_modulename];
                if (component != null)
                {
                    lstItem = new List<VBECodeProcedure>();
                    int linecount = component.CodeModule.CountOfLines;
                    string sCode = component.CodeModule.Lines(1, linecount);
                    string[] lines = StringUtilities.SplitInLines(sCode);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string codeLine = lines[i];
                        MemberAccessibility ma = GetCode_Accessibility(codeLine);
                        MemberType mt = GetCode_MemberType(codeLine);

                        if (mt != MemberType.mt_Unknown)
                        {
                            VBECodeProcedure proc = new VBECodeProcedure(GetCode_ProcName(codeLine), component.CodeModule, sCode, ma, mt, codeLine, i);
                            lstItem.Add(proc);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure yields null rather than a partly filled list, so callers can tell a
                // failure apart from "no members".
                lstItem = null;
            }

            return lstItem;
        }

        /// <summary>
        /// Parses module text the caller already has, using a CodeModule the caller already holds,
        /// without touching the editor's project. Leading whitespace is trimmed and comment lines
        /// are skipped.
        /// </summary>
        public static List<VBECodeProcedure> GetCode_ListAllMembers(NetOffice.VBIDEApi.CodeModule _codeModule, string _moduleCode)
        {
            List<VBECodeProcedure> lstItem = null;

            try
            {
                lstItem = new List<VBECodeProcedure>();
                string[] lines = StringUtilities.SplitInLines(_moduleCode);
                for (int i = 0; i < lines.Length; i++)
                {
                    // After TrimStart, indented declarations also begin with their keyword, so
                    // GetCode_Accessibility can recognise them.
                    string codeLine = lines[i].TrimStart();
                    // A line whose first non-blank character is "'" is a comment and is never
                    // classified as a member.
                    if (!codeLine.StartsWith("'"))
                    {
                        MemberAccessibility ma = GetCode_Accessibility(codeLine);
                        MemberType mt = GetCode_MemberType(codeLine);

                        if (mt != MemberType.mt_Unknown)
                        {
                            VBECodeProcedure proc = new VBECodeProcedure(GetCode_ProcName(codeLine), _codeModule, _moduleCode, ma, mt, codeLine, i);
                            // After construction, StartLine is overwritten with one less than the
                            // 0-based index i. For example, a header at index 5 gets StartLine 4.
                            proc.StartLine = i - 1;
                            lstItem.Add(proc);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return lstItem;
        }

        /// <summary>
        /// Builds a VBECodeModule for every component of the active workbook's VB project, of any
        /// type. It reads ActiveWorkbook.VBProject rather than the editor's ActiveVBProject used by
        /// most other helpers.
        /// </summary>
        public static List<VBECodeModule> GetCode_ListAllModules(Setting _settings)
        {
            List<VBECodeModule> lstItem = new List<VBECodeModule>();

            try
            {
                // When the workbook has no VB project, no enumeration is attempted and the list
                // stays empty.
                if (_settings.ExcelApplication.ActiveWorkbook.HasVBProject == true)
                {
                    foreach (NetOffice.VBIDEApi.VBComponent component in _settings.ExcelApplication.ActiveWorkbook.VBProject.VBComponents)
                    {
                        lstItem.Add(new VBECodeModule(_settings.ExcelApplication, component.Name));
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetCode_ListAllModules", _settings.LogFileHandler);
            }

            return lstItem;
        }

        /// <summary>
        /// Creates a new module in the editor's active project and fills it with the given code. It
        /// returns true only when a component was added, renamed and filled.
        /// </summary>
        public static bool ImportModuleFromString(Setting _settings, string _modulename, string _code)
        {
            bool bReturn = false;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    // The component name comes from Routines.FileName(_modulename, false), and the
                    // extension from Routines.FileExtension. Both are derived from the one
                    // _modulename argument.
                    string sBaseName = Routines.FileName(_modulename, false);
                    string sExtension = Routines.FileExtension(_modulename);
                    // An existing component with the same name is never overwritten, and in that
                    // case false is returned. The lookup uses the base name the component gets.
                    if (ModuleExists(_settings, sBaseName) == false)
                    {
                        NetOffice.VBIDEApi.VBComponent comp = null;
                        // Only an extension equal to "bas" creates a standard module. For example,
                        // "Tools.bas" becomes a standard module, while "Tools.cls" or any other
                        // extension becomes a class module.
                        if (sExtension == "bas")
                        {
                            comp = _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents.Add(
                                                                        NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule);
                        }
                        else
                            comp = _settings.ExcelApplication.VBE.ActiveVBProject.VBComponents.Add(
                                                                        NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_ClassModule);

                        if (comp != null)
                        {
                            comp.Name = sBaseName;
                            comp.CodeModule.AddFromString(_code);
                            // After the code is added, the module's last line is checked. If it is
                            // exactly "()", it is deleted.
                            if (comp.CodeModule.Lines(comp.CodeModule.CountOfLines, 1) == "()")
                            {
                                comp.CodeModule.DeleteLines(comp.CodeModule.CountOfLines, 1);
                            }
                            bReturn = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "ImportModuleFromString: " + _modulename, _settings.LogFileHandler);
            }

            return bReturn;
        }

        /// <summary>
        /// With _broken false, returns the names of all references of the editor's active project.
        /// With _broken true, returns only the references whose IsBroken is true.
        /// </summary>
        public static List<string> GetReferences(Setting _settings, bool _broken = false)
        {
            List<string> lstItem = new List<string>();

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("GetReferences");

                    foreach (NetOffice.VBIDEApi.Reference reference in _settings.ExcelApplication.VBE.ActiveVBProject.References)
                    {
                        // The flag is tested for each reference. Either way, the names are
                        // collected in the References collection's order.
                        if (_broken == false)
                        {
                            lstItem.Add(reference.Name);
                        }
                        else
                        {
                            if (reference.IsBroken == true)
                            {
                                lstItem.Add(reference.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetReferences", _settings.LogFileHandler);
            }

            return lstItem;
        }

        /// <summary>
        /// Returns true when a reference with this name exists in the active project. It does not
        /// check whether that reference is broken.
        /// </summary>
        public static bool CheckReference(Setting _settings, string _referenceName)
        {
            bool bReturn = false;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("CheckReference");

                    // The References indexer is keyed by name. An unknown name ends in the catch
                    // block and is logged, so the method returns false.
                    NetOffice.VBIDEApi.Reference reference = _settings.ExcelApplication.VBE.ActiveVBProject.References[_referenceName];
                    if (reference != null)
                    {
                        bReturn = true;
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "CheckReference: " + _referenceName, _settings.LogFileHandler);
            }

            return bReturn;
        }

        /// <summary>
        /// Adds a type-library reference by GUID to the active project. It returns false when the
        /// add fails, for example when the library is not registered.
        /// </summary>
        public static bool AddReference_Guid(Setting _settings, string _referenceGuid)
        {
            bool bReturn = false;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("AddReference_Guid");

                    // Both version arguments to AddFromGuid are passed as 0.
                    NetOffice.VBIDEApi.Reference reference = _settings.ExcelApplication.VBE.ActiveVBProject.References.AddFromGuid(_referenceGuid, 0, 0);
                    if (reference != null)
                    {
                        bReturn = true;
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "AddReference_Guid: " + _referenceGuid, _settings.LogFileHandler);
            }

            return bReturn;
        }

        /// <summary>
        /// Adds a reference from a library file on disk. A path that does not exist returns false
        /// without an error being logged.
        /// </summary>
        public static bool AddReference_Path(Setting _settings, string _referencePath)
        {
            bool bReturn = false;

            try
            {
                if (_settings.ExcelApplication.VBE.ActiveVBProject != null)
                {
                    _settings.LogEvent("AddReference_Path");

                    // File.Exists is checked first, so AddFromFile is only called for an existing
                    // file.
                    if (File.Exists(_referencePath))
                    {
                        NetOffice.VBIDEApi.Reference reference = _settings.ExcelApplication.VBE.ActiveVBProject.References.AddFromFile(_referencePath);
                        if (reference != null)
                        {
                            bReturn = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "AddReference_Path: " + _referencePath, _settings.LogFileHandler);
            }

            return bReturn;
        }

        /// <summary>
        /// Returns a VBComponent for every component of the active workbook's VB project. It
        /// returns an empty list if the workbook has no project or enumeration fails.
        /// </summary>
        public static List<NetOffice.VBIDEApi.VBComponent> GetAllModules(Setting _settings)
        {
            List<NetOffice.VBIDEApi.VBComponent> lstItem = new List<NetOffice.VBIDEApi.VBComponent>();

            try
            {
                if (_settings.ExcelApplication.ActiveWorkbook.HasVBProject == true)
                {
                    foreach (NetOffice.VBIDEApi.VBComponent component in _settings.ExcelApplication.ActiveWorkbook.VBProject.VBComponents)
                    {
                        // Each component is re-wrapped by the NetOffice constructor around the
                        // same underlying COM object, as is done for CommandBarButton above.
                        NetOffice.VBIDEApi.VBComponent _comp = new NetOffice.VBIDEApi.VBComponent(component, component.UnderlyingObject);
                        lstItem.Add(_comp);
                    }
                }
            }
            catch (Exception exc)
            {
                AddInHelpers.StoreLastError(exc, _settings.AddInRegistryPath, _settings.AddInProgId, "GetAllModules", _settings.LogFileHandler);
            }

            return lstItem;
        }

        /// <summary>
        /// Returns the Saved flag of the named component in the active workbook's project. Errors
        /// and unknown names are swallowed without logging.
        /// </summary>
        public static bool GetObjectSavedState(NetOffice.ExcelApi.Application _application, string _objectName)
        {
            bool bReturn = false;

            try
            {
                NetOffice.VBIDEApi.VBComponent component = _application.ActiveWorkbook.VBProject.VBComponents[_objectName];
                if (component != null)
                {
                    // False is returned both for an unsaved component and on any failure, so
                    // callers cannot tell these two cases apart.
                    bReturn = component.Saved;
                }
            }
            catch (Exception)
            {
            }

            return bReturn;
        }

        #endregion
    }
}
