/*
 * Connects an Excel add-in's VBA editor and worksheet cells to OpenAI requests, using the shared
 * Setting object for translations, licensing, logging and error display. ShowForm opens the
 * add-in's forms and lets the OpenAI ones open only when a license and an API key are present. The
 * StartOpenAI…BackgroundProcess methods read the code at the editor caret and pass a prompt to a
 * background task on Setting. AssigneCodeToCompletionForm and AddCodeToCompletionForm put text
 * into the code-completion form, keeping only fenced code found by SplitCodeBlocks, and
 * ReplaceCode writes that form's text back over the lines recorded in its task. DoOpenAITextAction
 * does a blocking request for the active cell, using the range and formula descriptions built
 * here; the remaining helpers handle hotkeys, form lookup and error logging, and many methods
 * report exceptions through Setting.ShowError instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NetOffice.ExcelApi;
using Newtonsoft.Json.Linq;
using SDControls;
using SDImages;
using SDOpenAI;
using SDScintillaHelper;
using ZallaFen;
using ZallaFen.VBE;
using Win32 = Microsoft.Win32;

namespace WellaVio
{
    /// <summary>
    /// Allows access to common functions useful for various addins/applications.
    /// </summary>
    public class AddInHelpers
    {

        /// <summary>
        /// Fence of three backticks that opens and closes code blocks in answers; CheckCodeBlocks
        /// searches for it, the completion-form methods strip fence lines that start with it, and
        /// ShowForm wraps code in it for frmOpenAI_Explain_Code.
        /// </summary>
        private const string _CodeMarkup = "```";

        //--------------------------------------------------------------------------------------------------------------------
        #region public static string VBABasePrompt(Setting settings)

        public static string VBABasePrompt(Setting settings)
        {
            // Builds the role text that primes a chat about VBA. With no language file set, a
            // fixed German text is used; otherwise Translate looks up the key VBABasePrompt and
            // falls back to the English default given here. ShowForm inserts the result into
            // frmOpenAI and the two explain forms.
            string sEdit = "";
            if (string.IsNullOrEmpty(settings.LanguageFile))
            {
                sEdit = @"Du bist ein sehr erfahrener VBA Programmierer mit vielen Jahren Erfahrung und versuchst deine Antworten immer mit Codebeispielen zu erweitern. ";
                sEdit += @"Du versuchst auch komplexe Zusammenhänge in einer leicht verständlichen Sprache zu erläutern. Aktuell bist du in einer MS Excel Arbeitsmappe.";
            }
            else
            {
                sEdit = settings.Translate("VBABasePrompt", "You are a very experienced VBA programmer with many years of experience and always try to expand your answers with code examples. You allways try to explain even complex tasks as simple as possible. Currently you are in a MS Excel workbook.");
            }
            return sEdit;
        }

        #endregion

        #region public static string ExcelFormulaBasePrompt(Setting settings)

        /// <summary>
        /// Role text for formula help, chosen like VBABasePrompt: German when LanguageFile is
        /// empty, else the translation of OpenAI_Prompt_create_formula with the English text as
        /// fallback. ShowForm uses it only for frmOpenAI_Create_Formula.
        /// </summary>
        public static string ExcelFormulaBasePrompt(Setting settings)
        {
            string sEdit = "";
            if (string.IsNullOrEmpty(settings.LanguageFile))
            {
                sEdit = @"Du bist ein sehr erfahrener MS Excel Programmierer mit vielen Jahren Erfahrung und versuchst deine Antworten immer in Einzelschritten mit Beispielen für Formeln zu ergänzen. ";
                sEdit += @"Du versuchst auch komplexe Zusammenhänge in einer leicht verständlichen Sprache zu erläutern. Aktuell bist du in einer MS Excel Arbeitsmappe und wir versuchen eine Formel zu schreiben.";
            }
            else
            {
                sEdit = settings.Translate("OpenAI_Prompt_create_formula", "You are a very experienced MS Excel programmer with many years of experience and always try to supplement your answers with examples of formulas in individual steps. You also try to explain complex relationships in an easy to understand language. Currently you are in an MS Excel workbook and we are trying to write a formula.");
            }
            return sEdit;
        }

        #endregion

        #region public static void ImportVBAClasses(Setting _settings, List<ParamString> _lstFiles)

        /// <summary>
        /// Imports VBA modules from source text through NetOfficeHelpers.ImportModuleFromString.
        /// Each list entry is a ParamString holding FileName and Code, and the import's boolean
        /// result decides the line written for that file, so a failed file does not stop the ones
        /// after it. Only an exception ends the loop early.
        /// </summary>
        public static void ImportVBAClasses(Setting _settings, List<ParamString> _lstFiles)
        {
            // Collects a per-file result line, shown when all files are handled; when an exception
            // aborts the loop, it holds the outcome of the files handled so far.
            string sInfo = "";
            try
            {
                for (int i = 0; i < _lstFiles.Count; i++)
                {
                    string sFileName = DataHandler.CString(_lstFiles[i].GetValue("FileName"));
                    string sCode = DataHandler.CString(_lstFiles[i].GetValue("Code"));
                    // A newline goes only between entries, so the summary has no leading or
                    // trailing break; two files give e.g. 'A.bas successfully imported.' and
                    // 'B.cls error on import.' on two lines.
                    if (!string.IsNullOrEmpty(sInfo))
                    {
                        sInfo += Environment.NewLine;
                    }
                    if (NetOfficeHelpers.ImportModuleFromString(_settings, sFileName, sCode))
                    {
                        sInfo += sFileName + " successfully imported.";
                    }
                    else
                    {
                        sInfo += sFileName + " error on import.";
                    }
                }
                // The summary box appears once, after every file was tried.
                MessageBox.Show(sInfo, _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Wrapping keeps the real exception as InnerException while the message shows
                // which files were already handled.
                _settings.ShowError(new Exception(sInfo, ex));
            }
        }
        #endregion

        #region public static void ShowForm(string formName, Setting settings, object context = null)

        /// <summary>
        /// Opens a form chosen by its name string; a name not listed in the switch does nothing.
        /// context carries form-specific input: prompt or code text for the OpenAI forms, the
        /// object to inspect for frmObjectProperties, a string for frmLanguageFile and the flag
        /// NoProgressBar for frmCodeCompletion. Exceptions while building or showing a form go to
        /// ShowError.
        /// </summary>
        public static void ShowForm(string formName, Setting settings, object context = null)
        {
            try
            {
                // One icon is made up front from ImageList16 and set on most forms opened below;
                // frmCodeCompletion is created without it.
                Icon icon = GraphicsHelper.GetIconFromImage(ImageLoader.GetImageFromList(settings.ImageList16, 133));
                switch (formName)
                {
                    case "frmSettings":
                        Forms.frmSettings frm = new Forms.frmSettings(settings);
                        // Of the forms opened here, only the settings form gets the skin named in
                        // the settings.
                        frm.LookAndFeel.SetSkinStyle(settings.SkinName);
                        frm.StartPosition = FormStartPosition.CenterScreen;
                        frm.Icon = icon;
                        frm.Show();
                        break;
                    case "frmOpenAI":
                    case "frmOpenAI_Explain_Code":
                    case "frmOpenAI_Explain_Formula":
                    case "frmOpenAI_Create_Formula":
                    case "frmOpenAI_Table":
                        // Both a stored API key and a license are needed; otherwise the else
                        // branch tells the user which one is missing.
                        if (!string.IsNullOrEmpty(settings.OpenAIApiKey) && settings.IsLicensed)
                        {
                            frmOpenAI frmOpenAI = new frmOpenAI(settings);
                            frmOpenAI.Icon = icon;
                            frmOpenAI.OpenAI_APIKey = settings.OpenAIApiKey;
                            frmOpenAI.OpenAI_ApiOrganisation = settings.OpenAIOrganisation;
                            // Answers for this form come back unstreamed, and its client is capped
                            // at 2500 tokens.
                            frmOpenAI.StreamResults = false;
                            frmOpenAI.Client.MaxTokens = 2500;
                            // frmOpenAI and the two explain forms start with the VBA role text;
                            // the table form gets no role text, and the formula-creation form gets
                            // the formula one just below.
                            if (formName != "frmOpenAI_Table" && formName != "frmOpenAI_Create_Formula")
                            {
                                frmOpenAI.Client.InsertAnswer(VBABasePrompt(settings));
                            }

                            if (formName == "frmOpenAI_Create_Formula")
                            {
                                frmOpenAI.Client.InsertAnswer(ExcelFormulaBasePrompt(settings));
                                // For formula creation the context goes in as a second inserted
                                // answer, not as a prompt; a context that converts to an empty
                                // string adds nothing.
                                if (!string.IsNullOrEmpty(DataHandler.CString(context)))
                                {
                                    frmOpenAI.Client.InsertAnswer(DataHandler.CString(context));
                                }
                            }

                            // Only frmOpenAI and frmOpenAI_Table place the context in the prompt
                            // field; the explain modes send it themselves once the form is shown.
                            if (context != null)
                            {
                                switch (formName)
                                {
                                    case "frmOpenAI":
                                    case "frmOpenAI_Table":
                                        frmOpenAI.Client.InsertPrompt(DataHandler.CString(context));
                                        break;
                                }
                            }

                            // The form is sized from the working area of the screen under the
                            // mouse cursor: a 1920 x 1040 working area gives a 480 x 520 form.
                            var ScreenArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                            frmOpenAI.Width = ScreenArea.Width / 4;
                            frmOpenAI.Height = ScreenArea.Height / 2;
                            frmOpenAI.StartPosition = FormStartPosition.CenterScreen;
                            // Show is called first; the explain modes below start their request
                            // only after the form is visible.
                            frmOpenAI.Show();

                            if (formName == "frmOpenAI_Explain_Code")
                            {
                                string sSendText = "Erkläre mir den folgenden Code";
                                if (!string.IsNullOrEmpty(settings.LanguageFile))
                                {
                                    sSendText = settings.Translate("OpenAI_Prompt_explain", "explain the given code");
                                }
                                // The code is sent inside a fence tagged vba: the lead-in with ':
                                // ', a line of three backticks followed by vba, the code with
                                // trailing whitespace trimmed, and a closing fence line.
                                sSendText += ": " + Environment.NewLine + _CodeMarkup + "vba" + Environment.NewLine + DataHandler.CString(context).TrimEnd() + Environment.NewLine + _CodeMarkup;
                                frmOpenAI.StartProcessWithPrompt(sSendText);
                            }

                            if (formName == "frmOpenAI_Explain_Formula")
                            {
                                // For formulas the context is sent as the whole prompt, with no
                                // lead-in text added here.
                                frmOpenAI.StartProcessWithPrompt(DataHandler.CString(context));
                            }
                        }
                        else
                        {
                            // The license is tested first, so a user with neither a license nor a
                            // key only sees the license message.
                            if (!settings.IsLicensed)
                            {
                                if (string.IsNullOrEmpty(settings.LanguageFile))
                                {
                                    MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    MessageBox.Show(settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(settings.OpenAIApiKey))
                                {
                                    if (string.IsNullOrEmpty(settings.LanguageFile))
                                    {
                                        MessageBox.Show("Bitte hinterlegen Sie zuerst ihren OpenAI Api Key in den Einstellungen", settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                    else
                                    {
                                        MessageBox.Show(settings.Translate("Message_NoOpenAIApiKey", "Please first enter your OpenAI Api Key in the settings"), settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                }
                            }
                        }
                        break;
                    case "frmObjectProperties":
                        // Without a license the form is refused with a message box that has no
                        // icon or button options set.
                        if (settings.IsLicensed)
                        {
                            // With no context the current Excel selection is inspected; if that is
                            // null too, no form opens and nothing is reported.
                            if (context == null)
                            {
                                context = settings.ExcelApplication.Selection;
                            }
                            if (context != null)
                            {
                                Forms.frmObjectProperties frmObjectProperties = new Forms.frmObjectProperties(settings, context);
                                frmObjectProperties.StartPosition = FormStartPosition.CenterScreen;
                                frmObjectProperties.Icon = icon;
                                frmObjectProperties.Show();
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(settings.LanguageFile))
                            {
                                MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", settings.AddInName);
                            }
                            else
                            {
                                MessageBox.Show(settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), settings.AddInName);
                            }
                        }
                        break;
                    case "frmProgramInfo":
                        Forms.frmProgramInfo frmProgramInfo = new Forms.frmProgramInfo(settings);
                        frmProgramInfo.StartPosition = FormStartPosition.CenterScreen;
                        frmProgramInfo.Icon = icon;
                        frmProgramInfo.Show();
                        break;
                    case "frmLanguageFile":
                        // The context is converted with DataHandler.CString and handed to the
                        // language-file form.
                        Forms.frmLanguageFile frmLanguageFile = new Forms.frmLanguageFile(settings, DataHandler.CString(context));
                        frmLanguageFile.Icon = icon;
                        frmLanguageFile.Show();
                        break;
                    case "frmCodeCompletion":
                        // The progress bar is shown unless the context is exactly the string
                        // NoProgressBar.
                        bool bSetProgress = true;
                        if (context != null)
                        {
                            if (DataHandler.CString(context) == "NoProgressBar")
                            {
                                bSetProgress = false;
                            }
                        }
                        Forms.frmCodeCompletion frmCodeCompletion = null;
                        // An open code-completion form found by its Name is reused and brought to
                        // the front through its window handle; otherwise a new one is created and
                        // shown.
                        var openForm = GetOpenForm("frmCodeCompletion");
                        if (openForm == null)
                        {
                            settings.LogEvent("Creating new form ...", false);
                            frmCodeCompletion = new Forms.frmCodeCompletion(settings);
                            frmCodeCompletion.StartPosition = FormStartPosition.CenterScreen;
                            frmCodeCompletion.Show();
                        }
                        else
                        {
                            settings.LogEvent("Loading present form ...", false);
                            frmCodeCompletion = (Forms.frmCodeCompletion)openForm;
                            ZallaFen.RoutinesWin32.Window.Activate(frmCodeCompletion.Handle);
                        }
                        // Runs for both the new and the reused form, so reopening also resets the
                        // progress bar state.
                        frmCodeCompletion.SetProgressbarVisible(bSetProgress);
                        break;
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }

        }
        #endregion

        //--------------------------------------------------------------------------------------------------------------------
        #region public static void AssigneCodeToCompletionForm(Forms.frmCodeCompletion frmX, OpenAIBackgroundTask task, Setting settings)

        public static void AssigneCodeToCompletionForm(Forms.frmCodeCompletion frmX, OpenAIBackgroundTask task, Setting settings)
        {
            // Puts an OpenAI task's answer into the code-completion form. Called off the UI
            // thread, it posts itself to the control's thread with BeginInvoke and returns at
            // once, so the caller does not wait; the posted call then takes the else branch. The
            // task is stored as CurrentTask, which ReplaceCode later reads for the target module
            // and lines.
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    settings.LogEvent("AssigneCodeToCompletionForm: " + task.ThreadId, true);
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AssigneCodeToCompletionForm(frmX, task, settings);
                    });
                }
                else
                {
                    // ReadOnly is cleared before the text is written and is left cleared
                    // afterwards.
                    frmX.CodeControl.ReadOnly = false;
                    var StrCode = task.Answer;
                    // Without any fence the answer is used as it stands; with fences, the parts
                    // marked Code are joined with newlines and the prose between them is dropped,
                    // so 'Here:' + block + 'Done.' leaves only the block.
                    if (StrCode.Contains(_CodeMarkup))
                    {
                        var lstBlocks = SplitCodeBlocks(StrCode);
                        var StrCode2 = "";
                        for (int i = 0; i < lstBlocks.Count; i++)
                        {
                            if (lstBlocks[i].GetValue("TextType").ToString() == "Code")
                            {
                                if (!string.IsNullOrEmpty(StrCode2))
                                {
                                    StrCode2 += Environment.NewLine;
                                }
                                StrCode2 += lstBlocks[i].GetValue("Text").ToString();
                            }
                        }
                        // When no complete block was found, such as a lone opening fence with no
                        // closing one, StrCode2 stays empty and the full answer is shown
                        // unchanged.
                        if (!string.IsNullOrEmpty(StrCode2))
                        {
                            // When the joined code begins with a fence, every fence line (the
                            // fence plus language tag) of every block is dropped.
                            if (StrCode2.StartsWith(_CodeMarkup))
                            {
                                StrCode2 = Regex.Replace(StrCode2, "^" + _CodeMarkup + @".*(\r?\n)?", "", RegexOptions.Multiline);
                            }
                            // With the fence lines gone, a block such as '```vba\r\nDim a\r\n```'
                            // has become 'Dim a\r\n', and that text replaces the answer.
                            StrCode = StrCode2;
                        }
                    }
                    frmX.CodeControl.Text = StrCode;
                    // Storing the task gives ReplaceCode the module and line range the code came
                    // from.
                    frmX.CurrentTask = task;
                    frmX.SetProgressbarVisible(false);
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }

        /// <summary>
        /// Same extraction as the task overload, for a plain string; it does not touch CurrentTask,
        /// so a later ReplaceCode still targets the selection of the task stored before.
        /// </summary>
        public static void AssigneCodeToCompletionForm(Forms.frmCodeCompletion frmX, string code, Setting settings)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AssigneCodeToCompletionForm(frmX, code, settings);
                    });
                }
                else
                {
                    frmX.CodeControl.ReadOnly = false;
                    if (code.Contains(_CodeMarkup))
                    {
                        var lstBlocks = SplitCodeBlocks(code);
                        var StrCode2 = "";
                        for (int i = 0; i < lstBlocks.Count; i++)
                        {
                            if (lstBlocks[i].GetValue("TextType").ToString() == "Code")
                            {
                                if (!string.IsNullOrEmpty(StrCode2))
                                {
                                    StrCode2 += Environment.NewLine;
                                }
                                StrCode2 += lstBlocks[i].GetValue("Text").ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(StrCode2))
                        {
                            if (StrCode2.StartsWith(_CodeMarkup))
                            {
                                StrCode2 = Regex.Replace(StrCode2, "^" + _CodeMarkup + @".*(\r?\n)?", "", RegexOptions.Multiline);
                            }
                            code = StrCode2;
                        }
                    }
                    frmX.CodeControl.Text = code;
                    frmX.SetProgressbarVisible(false);
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }

        /// <summary>
        /// Appends text to the code control, moving to the UI thread like the methods above; no
        /// fence stripping happens here. With cancelProgressBar false the progress bar is left as
        /// it is, so a caller can keep it visible across several calls.
        /// </summary>
        public static void AddCodeToCompletionForm(Forms.frmCodeCompletion frmX, string codePart, Setting settings, bool cancelProgressBar = true)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        AddCodeToCompletionForm(frmX, codePart, settings, cancelProgressBar);
                    });
                }
                else
                {
                    frmX.CodeControl.ReadOnly = false;
                    frmX.CodeControl.AddText(codePart);
                    if (cancelProgressBar)
                    {
                        frmX.SetProgressbarVisible(false);
                    }
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        #endregion

        #region public static void ReplaceCode(Forms.frmCodeCompletion frmX, Setting settings, bool closeWindow = true)

        /// <summary>
        /// Writes the form's code back into the VBA editor over the lines recorded in
        /// CurrentTask.CurrentSelection, moving to the UI thread first when needed. Empty editor
        /// text changes nothing and leaves the form open. CurrentTask must already be set, for
        /// example by the task overload of AssigneCodeToCompletionForm, because its selection is
        /// read here without a null check.
        /// </summary>
        public static void ReplaceCode(Forms.frmCodeCompletion frmX, Setting settings, bool closeWindow = true)
        {
            try
            {
                if (frmX.CodeControl.InvokeRequired)
                {
                    settings.LogEvent("ReplaceCode", true);
                    frmX.CodeControl.BeginInvoke((MethodInvoker)delegate
                    {
                        ReplaceCode(frmX, settings, closeWindow);
                    });
                }
                else
                {
                    if (!string.IsNullOrEmpty(frmX.CodeControl.Text))
                    {
                        var code = frmX.CodeControl.Text;
                        // A task without a selection also leaves the form open and the module
                        // untouched.
                        if (!string.IsNullOrEmpty(code) && frmX.CurrentTask.CurrentSelection != null)
                        {
                            // Lines are replaced only when the active code pane shows the module
                            // the selection came from; after a switch to another module nothing is
                            // edited, but the form still closes when closeWindow is set.
                            if (settings.ExcelApplication.VBE.ActiveCodePane != null && settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.Name == frmX.CurrentTask.CurrentSelection.Modulename)
                            {
                                int iStartLine = frmX.CurrentTask.CurrentSelection.StartLine;
                                // StartLine and EndLine are the editor's 1-based lines, so the
                                // selection spans EndLine - StartLine + 1 lines; e.g. StartLine 10,
                                // EndLine 14 deletes lines 10 to 14 (five lines).
                                int iLineCount = (frmX.CurrentTask.CurrentSelection.EndLine - frmX.CurrentTask.CurrentSelection.StartLine) + 1;
                                settings.LogEvent("Replacing Code Lines " + iStartLine + "(" + iLineCount + ")", false);
                                // Deleting before inserting matters: inserting first would push
                                // the old lines down, and a DeleteLines at StartLine would then
                                // remove new code instead.
                                settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.DeleteLines(iStartLine, iLineCount);
                                // arLines is used only to log how many lines the new code has.
                                var arLines = code.SplitInLines();
                                settings.LogEvent("Inserting new Code Lines " + iStartLine + "(" + arLines.Length + ")", false);
                                // The new code goes in at StartLine, in place of the deleted
                                // lines; trailing line breaks would add empty lines.
                                settings.ExcelApplication.VBE.ActiveCodePane.CodeModule.InsertLines(frmX.CurrentTask.CurrentSelection.StartLine, code.TrimEnd());
                            }
                            if (closeWindow)
                            {
                                frmX.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                settings.ShowError(ex);
            }
        }
        #endregion

        //--------------------------------------------------------------------------------------------------------------------
        #region public static MatchCollection CheckCodeBlocks(string sMessageText)

        public static MatchCollection CheckCodeBlocks(string sMessageText)
        {
            // [\w\W] matches any character including line breaks, and the lazy *? stops at the
            // nearest following fence, so each pair of fences forms one match. A fence without a
            // partner stays unmatched, and prose between two blocks is not taken as a block
            // because matching resumes after each closing fence.
            string pattern = @"```[\w\W]*?```";
            return Regex.Matches(sMessageText, pattern);
        }


        #endregion

        #region public static List<ParamString> SplitCodeBlocks(string code)

        /// <summary>
        /// Cuts a text into an ordered list of Text and Code parts around the blocks from
        /// CheckCodeBlocks, each a ParamString with TextType and Text, and Language for code.
        /// Example: 'Intro ```vba\nx\n``` end' gives Text 'Intro ', Code '```vba\nx\n```' with
        /// Language vba, then Text ' end'. Text without a complete block gives an empty list, not
        /// one Text part.
        /// </summary>
        public static List<ParamString> SplitCodeBlocks(string code)
        {
            List<ParamString> lstRet = new List<ParamString>();
            var matches = CheckCodeBlocks(code);
            int iStartPos = 0;
            int iEndPos = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                iStartPos = matches[i].Index;
                // Leading text is added only when the first block does not start at position 0.
                if (i == 0)
                {
                    if (iStartPos > 0)
                    {
                        lstRet.Add(new ParamString("TextType=Text|Text=" + code.Substring(0, iStartPos)));
                    }
                }
                else
                {
                    // For later blocks, the gap from the end of the previous match to this one's
                    // start becomes a Text part, even when it is empty; two adjacent blocks give a
                    // Text part with no text between them.
                    iEndPos = matches[i - 1].Index + matches[i - 1].Length;
                    lstRet.Add(new ParamString("TextType=Text|Text=" + code.Substring(iEndPos, iStartPos - iEndPos)));
                }
                // The language is the rest of the block's first line once the fences are removed,
                // so a bare opening fence yields an empty Language, and a one-line block '```x```'
                // yields x.
                lstRet.Add(new ParamString("TextType=Code|Text=" + matches[i].Value + "|Language=" + matches[i].Value.SplitInLines()[0].Replace(_CodeMarkup, "")));
                if (i == matches.Count - 1)
                {
                    // The trailing text starts right after the last block's own position.
                    iStartPos = matches[i].Index + matches[i].Length;
                    // Trailing text is added only when something follows the last closing fence.
                    if (iStartPos < code.Length)
                    {
                        lstRet.Add(new ParamString("TextType=Text|Text=" + code.Substring(iStartPos)));
                    }
                }
            }
            return lstRet;
        }


        #endregion


        //--------------------------------------------------------------------------------------------------------------------
        #region public static void StartOpenAIBackgroundProcess(Setting _settings)

        public static void StartOpenAIBackgroundProcess(Setting _settings)
        {
            // Asks OpenAI to complete the VBA code at the editor caret. The caret position is read
            // first and turned into a code selection, with true passed as the third argument to
            // GetCode_Context; no position, no selection or empty code means nothing is sent. The
            // prompt stored under VBACodeCompletion, translated when a language file is set, is
            // joined to the code with one space.
            try
            {
                string sCode = "";
                VBECodeSelection codeSelection = null;
                VBECodePosition codePosition = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePosition != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePosition, true);
                }
                if (codeSelection != null)
                {
                    sCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(sCode))
                {
                    string sPrompt = OpenAIHelpers.Prompts["VBACodeCompletion"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                    {
                        sPrompt = _settings.Translate("OpenAI_Prompt_complete", sPrompt);
                    }
                    // A prompt that comes back empty from the translation stops the request.
                    if (!string.IsNullOrEmpty(sPrompt))
                    {
                        // The request is tagged CodeCompletion and carries the selection and the
                        // OpenAI_UseCodeContext flag with it.
                        _settings.GetOpenAICompletitionTaskBackground(sPrompt + " " + sCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
        #endregion

        #region public static void StartOpenAIOptimizeBackgroundProcess(Setting _settings)

        /// <summary>
        /// Same flow as StartOpenAIBackgroundProcess, with the VBACodeOptimization prompt and the
        /// translation key OpenAI_Prompt_optimize_code; the request is still tagged CodeCompletion.
        /// </summary>
        public static void StartOpenAIOptimizeBackgroundProcess(Setting _settings)
        {
            try
            {
                string sCode = "";
                VBECodeSelection codeSelection = null;
                VBECodePosition codePosition = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePosition != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePosition, true);
                }
                if (codeSelection != null)
                {
                    sCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(sCode))
                {
                    string sPrompt = OpenAIHelpers.Prompts["VBACodeOptimization"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                    {
                        sPrompt = _settings.Translate("OpenAI_Prompt_optimize_code", sPrompt);
                    }
                    if (!string.IsNullOrEmpty(sPrompt))
                    {
                        _settings.GetOpenAICompletitionTaskBackground(sPrompt + " " + sCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }

        #endregion

        #region public static void StartOpenAIAddCommentsBackgroundProcess(Setting _settings)

        /// <summary>
        /// Same flow again, with the VBACodeAddComments prompt and the key
        /// OpenAI_Prompt_add_comments, also tagged CodeCompletion.
        /// </summary>
        public static void StartOpenAIAddCommentsBackgroundProcess(Setting _settings)
        {
            try
            {
                string sCode = "";
                VBECodeSelection codeSelection = null;
                VBECodePosition codePosition = NetOfficeHelpers.GetCode_Position(_settings);
                if (codePosition != null)
                {
                    codeSelection = NetOfficeHelpers.GetCode_Context(_settings, codePosition, true);
                }
                if (codeSelection != null)
                {
                    sCode = codeSelection.Code;
                }
                if (!string.IsNullOrEmpty(sCode))
                {
                    string sPrompt = OpenAIHelpers.Prompts["VBACodeAddComments"];
                    if (!string.IsNullOrEmpty(_settings.LanguageFile))
                    {
                        sPrompt = _settings.Translate("OpenAI_Prompt_add_comments", sPrompt);
                    }
                    if (!string.IsNullOrEmpty(sPrompt))
                    {
                        _settings.GetOpenAICompletitionTaskBackground(sPrompt + " " + sCode, "CodeCompletion", codeSelection, _settings.OpenAI_UseCodeContext, "");
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
        #endregion

        #region public static string GetCode_ContextFromSelection(Setting _settings, VBECodeSelection codeSelection)

        /// <summary>
        /// Passes the selection's code and module name to the string overload; codeSelection must
        /// not be null.
        /// </summary>
        public static string GetCode_ContextFromSelection(Setting _settings, VBECodeSelection codeSelection)
        {
            return AddInHelpers.GetCode_ContextFromSelection(_settings, codeSelection.Code, codeSelection.Modulename);
        }

        /// <summary>
        /// Collects the source of procedures related to a piece of VBA code, as extra context for a
        /// prompt. Two inputs feed it: the calls VBECodeAnalyzer finds in the code, and every word
        /// in the code's comments that names a procedure. Each hit is looked up in the
        /// environment's MappingTable and then in its Modules, and the procedure's code is appended
        /// on a new line. Without a loaded environment the result is empty; after an exception
        /// ShowError runs and the text gathered so far is returned.
        /// </summary>
        public static string GetCode_ContextFromSelection(Setting _settings, string _vbaCode, string _moduleName = "")
        {
            string sRet = "";
            try
            {
                if (_settings.VBEEnvironment != null && _settings.VBEEnvironment.IsLoaded)
                {
                    VBECodeProcedureSignature signature = VBECodeAnalyzer.ExtractFunctionSignature(_vbaCode);
                    List<VBEParameter> variables = VBECodeAnalyzer.ExtractVariables(_vbaCode);
                    List<VBECallFunction> calls = VBECodeAnalyzer.ExtractFunctionCalls(_vbaCode, signature, variables);
                    string sSqlWhere = "";
                    string sCallModule = "";
                    for (int i = 0; i < calls.Count; i++)
                    {
                        sCallModule = "";
                        sSqlWhere = GetWhere_MappingTable(calls[i].FunctionName, _moduleName);
                        // Only the first row that Select returns is used; when a procedure in the
                        // same module and a public one elsewhere both match, the where clause
                        // alone does not fix which of them comes first.
                        DataRow[] rows = _settings.VBEEnvironment.MappingTable.Select(sSqlWhere);
                        if (rows.Length > 0)
                        {
                            sCallModule = DataHandler.CString(rows[0]["ModuleName"]);
                            VBECodeModule codeModule = null;
                            // A module name from the table that is missing in Modules, or a
                            // procedure not found in that module, is skipped without any message.
                            if (_settings.VBEEnvironment.Modules.TryGetValue(sCallModule, out codeModule))
                            {
                                var procCall = codeModule.GetProcedure(calls[i].FunctionName);
                                if (procCall != null)
                                {
                                    if (!string.IsNullOrEmpty(sRet))
                                    {
                                        sRet += Environment.NewLine;
                                    }
                                    sRet += procCall.ProcCode;
                                }
                            }
                        }
                    }
                    var comments = VBECodeAnalyzer.ExtractComments(_vbaCode);
                    for (int i = 0; i < comments.Count; i++)
                    {
                        // Comments are split on single spaces only; tabs inside a comment stay
                        // part of a word.
                        string[] arWords = comments[i].Split(new Char[] { ' ' });
                        for (int j = 0; j < arWords.Length; j++)
                        {
                            sCallModule = "";
                            // Apostrophes, commas, semicolons and parentheses are stripped before
                            // the lookup, so 'CalcTotal(), becomes CalcTotal. Every word is tried,
                            // common words too, each costing one Select on MappingTable.
                            string sWord = arWords[j].Replace("'", "").Replace(",", "").Replace(";", "").Replace("(", "").Replace(")", "").Trim();
                            sSqlWhere = GetWhere_MappingTable(sWord, _moduleName);
                            DataRow[] rows = _settings.VBEEnvironment.MappingTable.Select(sSqlWhere);
                            if (rows.Length > 0)
                            {
                                sCallModule = DataHandler.CString(rows[0]["ModuleName"]);
                                VBECodeModule codeModule = null;
                                if (_settings.VBEEnvironment.Modules.TryGetValue(sCallModule, out codeModule))
                                {
                                    VBECodeProcedure procCall = codeModule.GetProcedure(sWord);
                                    if (procCall != null)
                                    {
                                        if (!string.IsNullOrEmpty(sRet))
                                        {
                                            sRet += Environment.NewLine;
                                        }
                                        sRet += procCall.ProcCode;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
            return sRet;
        }

        #endregion

        #region public static string GetWhere_MappingTable(string _procName, string _moduleName = "")

        /// <summary>
        /// Builds a DataTable.Select filter for MappingTable rows: with a module name, the
        /// procedure in that module or a public one in any other module; without one, only public
        /// procedures. Single quotes are doubled so they stay inside the string literal, e.g. It's
        /// becomes It''s. Calc and Mod1 give (ProcedureName = 'Calc' AND ModuleName = 'Mod1') OR
        /// (ProcedureName = 'Calc' AND ModuleName &lt;&gt; 'Mod1' AND IsPublic = 1).
        /// </summary>
        public static string GetWhere_MappingTable(string _procName, string _moduleName = "")
        {
            string sRet = "";
            string sProcName = (_procName ?? "").Replace("'", "''");
            string sModuleName = (_moduleName ?? "").Replace("'", "''");
            // The test reads the raw argument, so null and empty module names both take the
            // public-only branch.
            if (!string.IsNullOrEmpty(_moduleName))
            {
                sRet = "(ProcedureName = '" + sProcName + "' AND ModuleName = '" + sModuleName + "') OR (ProcedureName = '" + sProcName + "' AND ModuleName <> '" + sModuleName + "' AND IsPublic = 1)";
            }
            else
            {
                sRet = "(ProcedureName = '" + sProcName + "' AND IsPublic = 1)";
            }
            return sRet;
        }

        #endregion


        //--------------------------------------------------------------------------------------------------------------------
        #region public static void UnRegisterAllHotkeys(Setting _settings, bool logError = true)

        public static void UnRegisterAllHotkeys(Setting _settings, bool logError = true)
        {
            // Uses the hotkey list and command-bar button list held by the settings.
            UnRegisterAllHotkeys(_settings, _settings.HotKeyList, _settings.CommandBarButtonList, logError);
        }

        /// <summary>
        /// Unregisters each hotkey with a non-zero HotKeyId and, when it has a ButtonTag, calls
        /// RemoveHotKey for the button found by that tag. An exception ends the loop, so later keys
        /// stay registered; it is written through StoreLastError only when logError is true and is
        /// never rethrown.
        /// </summary>
        public static void UnRegisterAllHotkeys(Setting _settings, List<HotKey> lstHotKeys, List<NetOffice.OfficeApi.CommandBarButton> lstButtons, bool logError = true)
        {
            try
            {
                for (int i = 0; i < lstHotKeys.Count; i++)
                {
                    // A HotKeyId of 0 is taken to mean not registered; such keys are skipped.
                    if (lstHotKeys[i].HotKeyId != 0)
                    {
                        lstHotKeys[i].Unregister();
                        if (!string.IsNullOrEmpty(lstHotKeys[i].ButtonTag))
                        {
                            NetOfficeHelpers.RemoveHotKey(_settings, NetOfficeHelpers.FindButtonByTag(_settings, lstButtons, lstHotKeys[i].ButtonTag));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    StoreLastError(ex, _settings, "UnRegisterAllHotkeys");
                }
            }
        }
        #endregion

        #region public static void RegisterAllHotkeys(Setting _settings)
        public static void RegisterAllHotkeys(Setting _settings)
        {
            RegisterAllHotkeys(_settings, _settings.HotKeyList, _settings.CommandBarButtonList);
        }

        /// <summary>
        /// Counterpart of UnRegisterAllHotkeys: only keys whose HotKeyId is 0 are registered, and
        /// each one with a ButtonTag is assigned to the button carrying that tag. Any exception
        /// goes to StoreLastError and ends the loop, so keys after a failing one stay unregistered.
        /// </summary>
        public static void RegisterAllHotkeys(Setting _settings, List<HotKey> lstHotKeys, List<NetOffice.OfficeApi.CommandBarButton> lstButtons)
        {
            try
            {
                for (int i = 0; i < lstHotKeys.Count; i++)
                {
                    if (lstHotKeys[i].HotKeyId == 0)
                    {
                        lstHotKeys[i].Register();
                        if (!string.IsNullOrEmpty(lstHotKeys[i].ButtonTag))
                        {
                            NetOfficeHelpers.AssignHotKey(_settings, NetOfficeHelpers.FindButtonByTag(_settings, lstButtons, lstHotKeys[i].ButtonTag), lstHotKeys[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StoreLastError(ex, _settings, "RegisterAllHotkeys");
            }
        }
        #endregion


        #region public static bool IsFormOpen(string sFormName)

        /// <summary>
        /// Looks a form up by its Name property among Application.OpenForms rather than by its
        /// type, stopping at the first match.
        /// </summary>
        public static bool IsFormOpen(string sFormName)
        {
            bool bRet = false;
            var openForms = System.Windows.Forms.Application.OpenForms;
            for (int i = 0; i < openForms.Count; i++)
            {
                if (openForms[i].Name == sFormName)
                {
                    bRet = true;
                    break;
                }
            }
            return bRet;
        }

        #endregion

        #region public static Form GetOpenForm(string sFormName)

        /// <summary>
        /// Same search as IsFormOpen but returns the form itself, or null when no open form has
        /// that Name; ShowForm uses it to reuse frmCodeCompletion.
        /// </summary>
        public static Form GetOpenForm(string sFormName)
        {
            Form formRet = null;
            var openForms = System.Windows.Forms.Application.OpenForms;
            for (int i = 0; i < openForms.Count; i++)
            {
                if (openForms[i].Name == sFormName)
                {
                    formRet = openForms[i];
                    break;
                }
            }
            return formRet;
        }

        #endregion

        //--------------------------------------------------------------------------------------------------------------------
        #region public static string PrepareMessage(string message) 

        public static string PrepareMessage(string message)
        {
            // Cleans a text in stages: sentences found repeated when split at '.' are removed,
            // then lines found repeated, then empty lines, after which a fixed chain of
            // replacements runs. Null or empty input gives an empty string.
            string sRet = "";
            if (!string.IsNullOrEmpty(message))
            {
                // Any phrases FindRepeatingSentences reports are passed to ReplacePhrases with an
                // empty replacement; with none, the message is kept as it is.
                string[] arDoubles = message.FindRepeatingSentences(".");
                if (arDoubles.Length > 0)
                {
                    sRet = message.ReplacePhrases(arDoubles, "");
                }
                else
                {
                    sRet = message;
                }
                string[] arDoubles2 = sRet.FindRepeatingSentences(Environment.NewLine);
                if (arDoubles2.Length > 0)
                {
                    sRet = sRet.ReplacePhrases(arDoubles2, "");
                }
                // Each replacement runs once, left to right: double quotes are dropped; colons,
                // vertical tabs and the nbsp spellings become spaces; double spaces are halved in
                // a single pass, so four spaces become two, not one; two backslashes become one.
                sRet = sRet.RemoveEmptyLines(true).Replace("\"", "").Replace(":", " ").Replace("\u000B", " ").Replace("&nbsp", " ").Replace("NBSP", " ").Replace("nbsp", " ").Replace("&amp;nbsp;", " ").Replace("  ", " ").Replace(" ", " ").Replace("\\\\", "\\");
            }
            return sRet;
        }


        #endregion

        #region public static string AddDisclaimerInformation(string sDisclaimerInfo, string sCode, Setting _settings)

        /// <summary>
        /// Puts a header in front of code when a disclaimer template is given; an empty template
        /// returns the code unchanged. The {BuildInformation} placeholder receives the add-in name,
        /// the fixed edition text and today's date in the current culture's short format, passed
        /// through Fill(73, ' ') and ended with an asterisk. One line break separates the header
        /// from the code.
        /// </summary>
        public static string AddDisclaimerInformation(string sDisclaimerInfo, string sCode, Setting _settings)
        {
            string sRet = "";
            if (!string.IsNullOrEmpty(sDisclaimerInfo))
            {
                string sConfigInfo = _settings.AddInName + " (Standard Edition) built " + DateTime.Today.ToShortDateString();
                sConfigInfo = sConfigInfo.Fill(73, ' ') + "*";
                sDisclaimerInfo = sDisclaimerInfo.Replace("{BuildInformation}", sConfigInfo);
                sRet += sDisclaimerInfo + Environment.NewLine;
            }
            sRet += sCode;
            return sRet;
        }

        #endregion

        #region public static List<string> ExtractComplexFieldsFromFormula(Range cell)

        /// <summary>
        /// Lists sheet-qualified references from the cell's formula text, one entry per regex match
        /// in order, repeats included. Only the start of a range is caught: in =SUM(Data!L24:L81)
        /// the match is Data!L24. The sheet part must be word characters, so a quoted name with a
        /// space, such as 'My Sheet'!A1, gives no match.
        /// </summary>
        public static List<string> ExtractComplexFieldsFromFormula(Range cell)
        {
            // SUM(Anwendungsfälle!L24:L81)
            string StrFormula = DataHandler.CString(cell.Formula);
            List<string> lstRet = new List<string>();
            string sPattern = @"(\w+!\$?[A-Za-z]+\d+\$?\d*|\w+\![\w\$\d]+)";
            var matches = Regex.Matches(StrFormula, sPattern, RegexOptions.Multiline);
            for (int i = 0; i < matches.Count; i++)
            {
                lstRet.Add(matches[i].Value);
            }
            return lstRet;
        }

        #endregion

        #region public static List<string> ExtractDirectFieldsFromFormula(Range cell)

        /// <summary>
        /// Returns the precedents' addresses, one string for each item the range enumeration
        /// yields; Range.Address gives the absolute form, e.g. $B$2.
        /// </summary>
        public static List<string> ExtractDirectFieldsFromFormula(Range cell)
        {
            List<string> lstRet = new List<string>();
            // Precedents covers only direct and indirect references on the same sheet; Excel
            // raises an error when the cell has none, which gives an empty list.
            try
            {
                Range ranges = cell.Precedents;
                foreach (Range range in ranges)
                {
                    lstRet.Add(range.Address);
                }
            }
            catch (Exception)
            {
            }
            return lstRet;
        }

        #endregion

        #region public static string GetValueDescriptionFromFormula(Range cell, Setting _settings)

        /// <summary>
        /// Describes the values a formula reads, e.g. (Data!L24=12, $B$2=7): first the
        /// sheet-qualified references from the formula text, then the precedents, each resolved
        /// with GetValueFromAdress. References whose value comes back empty are left out; if none
        /// remain, or cell is null, the result is an empty string.
        /// </summary>
        public static string GetValueDescriptionFromFormula(Range cell, Setting _settings)
        {
            string sRet = "";
            if (cell != null)
            {
                StringBuilder sbDescription = new StringBuilder();
                List<string> lstResult = ExtractComplexFieldsFromFormula(cell);
                for (int i = 0; i < lstResult.Count; i++)
                {
                    string sValue = NetOfficeHelpers.GetValueFromAdress(lstResult[i], _settings);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        if (sbDescription.Length > 0)
                        {
                            sbDescription.Append(", ");
                        }
                        sbDescription.Append(lstResult[i] + "=" + sValue);
                    }
                }
                lstResult = ExtractDirectFieldsFromFormula(cell);
                for (int i = 0; i < lstResult.Count; i++)
                {
                    string sValue = NetOfficeHelpers.GetValueFromAdress(lstResult[i], _settings);
                    if (!string.IsNullOrEmpty(sValue))
                    {
                        if (sbDescription.Length > 0)
                        {
                            sbDescription.Append(", ");
                        }
                        sbDescription.Append(lstResult[i] + "=" + sValue);
                    }
                }
                if (sbDescription.Length > 0)
                {
                    sRet = "(" + sbDescription.ToString() + ")";
                }
            }
            return sRet;
        }

        #endregion

        #region public static string GetRangeDescription(Range range, Setting _settings)

        /// <summary>
        /// Lists every cell of the range as address=shown text, e.g. A1=Name, B1=Age for A1:B1. The
        /// address loses its $ signs, and Text is the displayed value rather than the raw one;
        /// empty cells still appear, as A3=. A null range gives an empty string.
        /// </summary>
        public static string GetRangeDescription(Range range, Setting _settings)
        {
            string sRet = "";
            if (range != null)
            {
                StringBuilder sbDescription = new StringBuilder();
                foreach (Range rCell in range.Cells)
                {
                    if (sbDescription.Length > 0)
                    {
                        sbDescription.Append(", ");
                    }

                    sbDescription.Append(rCell.Address.Replace("$", "") + "=" + rCell.Text);
                }
                sRet = sbDescription.ToString();
            }
            return sRet;
        }

        #endregion

        #region public static string GetExtendedRangeDescription(Range range, Range activeCell, Setting _settings)

        /// <summary>
        /// Builds the context sent with a direct formula request: the range address, the active
        /// cell's address, text and formula, and a full cell listing from GetRangeDescription when
        /// the range is small enough. activeCell is used without a null check, so it must be set
        /// whenever range is; a null range gives an empty string.
        /// </summary>
        public static string GetExtendedRangeDescription(Range range, Range activeCell, Setting _settings)
        {
            string sRet = "";
            if (range != null)
            {
                if (range != null)
                {
                    sRet = "(Range: " + range.Address + ", ";
                    sRet += "ActiveCell: " + activeCell.Address + ", ActiveCellText: " + activeCell.Text + ", ActiveCellFormula: " + DataHandler.CString(activeCell.Formula);
                    // Cell limit for the listing: 5000 by default, 100000 for the two engine names
                    // checked below. Under the default, a 100 x 60 selection (6000 cells) is sent
                    // without its Table part, while a 70 x 70 one (4900 cells) includes it.
                    int ZellenLimit = 5000;
                    if(_settings.OpenAIDefaultCodeEngine == "gpt-4-turbo" || _settings.OpenAIDefaultCodeEngine == "o1-preview")
                    {
                        ZellenLimit = 100000;
                    }
                    if (range.Cells.Count < ZellenLimit)
                    {
                        sRet += ", Table: " + GetRangeDescription(range, _settings);
                    }
                    sRet += ")";
                }
                if (string.IsNullOrEmpty(sRet))
                {
                    sRet = " (ActiveCell = " + activeCell.Address + ")";
                }
            }
            return sRet;
        }

        #endregion


        //--------------------------------------------------------------------------------------------------------------------
        #region public static void DoOpenAITextAction(string sMethod, Setting _settings, string sCustomPrompt = "")

        public static void DoOpenAITextAction(string sMethod, Setting _settings, string sCustomPrompt = "")
        {
            // Runs one OpenAI request for the active cell and waits for the answer before writing
            // it back into the cell. sMethod picks the prompt from OpenAIHelpers.Prompts, or its
            // translation under OpenAI_Prompt_ plus sMethod, unless sCustomPrompt is given;
            // create_formula_direct also adds the range context and sets a formula instead of a
            // value. sInfo holds the formula being set so ShowError can show it if setting it
            // fails.
            string sInfo = "";
            try
            {
                // The license is checked before the API key; either one missing shows a German or
                // translated message and ends the method.
                if (!_settings.IsLicensed)
                {

                    if (string.IsNullOrEmpty(_settings.LanguageFile))
                    {
                        MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(_settings.Translate("Message_NotLicensed", "Please first enter your license in the settings"), _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                if (string.IsNullOrEmpty(_settings.OpenAIApiKey))
                {
                    if (string.IsNullOrEmpty(_settings.LanguageFile))
                    {
                        MessageBox.Show("Bitte hinterlegen Sie zuerst ihren OpenAI Api Key in den Einstellungen", _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(_settings.Translate("Message_NoOpenAIApiKey", "Please first enter your OpenAI Api Key in the settings"), _settings.AddInName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                Range cell = NetOfficeHelpers.ActiveCell(_settings);
                if (cell != null)
                {
                    Range range = NetOfficeHelpers.ActiveRange(_settings);
                    string StrFormula = DataHandler.CString(cell.Text);
                    // The cell's displayed text only pre-fills an input box; the text the user
                    // confirms becomes the request, and an empty result stops here.
                    StrFormula = GetValueFromInputBox(StrFormula, _settings);
                    if (!string.IsNullOrEmpty(StrFormula))
                    {
                        string StrFormulaReplace = StrFormula;
                        string sMoreInfo = "";
                        if (sMethod == "create_formula_direct")
                        {
                            sMoreInfo = " " + GetExtendedRangeDescription(range, cell, _settings);
                        }
                        string sPrompt = "";
                        if (string.IsNullOrEmpty(sCustomPrompt))
                        {
                            if (string.IsNullOrEmpty(_settings.LanguageFile))
                            {
                                // The stored prompt and the user text are joined with no
                                // separator, unlike the custom prompt below, which gets one space.
                                sPrompt = OpenAIHelpers.Prompts[sMethod] + StrFormulaReplace + sMoreInfo;
                            }
                            else
                            {
                                sPrompt = _settings.Translate("OpenAI_Prompt_" + sMethod, OpenAIHelpers.Prompts[sMethod]) + StrFormulaReplace + sMoreInfo;
                            }
                        }
                        else
                        {
                            sPrompt = sCustomPrompt + " " + StrFormulaReplace + sMoreInfo;
                        }
                        string sResponse = _settings.GetOpenAICompletitionTask(sPrompt);
                        if (!string.IsNullOrEmpty(sResponse))
                        {
                            // Cleanup of the answer: outer whitespace is trimmed, one leading
                            // colon removed, then any line feeds right after it, and the lines
                            // re-joined with Environment.NewLine; ':\n=SUM(A1:A3)' becomes
                            // '=SUM(A1:A3)'.
                            sResponse = sResponse.Trim();
                            if (sResponse.StartsWith(":") == true)
                            {
                                sResponse = sResponse.Substring(1);
                            }
                            while (sResponse.StartsWith("\n") == true)
                            {
                                sResponse = sResponse.Substring(1);
                            }
                            sResponse = string.Join(Environment.NewLine, sResponse.SplitInLines());
                            _settings.LogEvent("OpenAI Response: " + sResponse, true);
                            // StrFormulaReplace is the same string as StrFormula, so this yields
                            // the cleaned response itself.
                            string StrFormula3 = StrFormula.Replace(StrFormulaReplace, sResponse);
                            if (sMethod == "create_formula_direct")
                            {
                                // A formula answer is made to start with '=': text before the
                                // first '=' is cut off, and an answer with none gets '=' in front.
                                // 'Use =SUM(A1:A3)' becomes '=SUM(A1:A3)', and 'SUM(A1:A3)'
                                // becomes '=SUM(A1:A3)'.
                                if (!StrFormula3.StartsWith("="))
                                {
                                    if (StrFormula3.Contains("="))
                                    {
                                        StrFormula3 = StrFormula3.Substring(StrFormula3.IndexOf('='));
                                    }
                                    else
                                    {
                                        StrFormula3 = "=" + StrFormula3;
                                    }
                                }
                                sInfo = "Formula: " + StrFormula3;
                                cell.Formula = StrFormula3;
                            }
                            else
                            {
                                // Every other method writes the answer to the cell's Value rather
                                // than its Formula.
                                cell.Value = StrFormula3;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex, sInfo);
            }
        }

        /// <summary>
        /// Shows the add-in's input box modally with the given prompt and returns its Result; the
        /// caption changes only when one is passed. Result is read before Dispose, which releases
        /// the form after the dialog has closed.
        /// </summary>
        public static string GetValueFromInputBox(string prompt, Setting _settings, string caption = "")
        {
            string StrResult = "";
            frmInputBoxAddIn fRead = new frmInputBoxAddIn(_settings);
            fRead.Prompt = prompt;
            if (!string.IsNullOrEmpty(caption))
            {
                fRead.Caption = caption;
            }
            fRead.ShowDialog();
            StrResult = fRead.Result;
            fRead.Dispose();
            return StrResult;
        }
        #endregion

        //--------------------------------------------------------------------------------------------------------------------
        #region public static void StoreLastError(Exception throwedException, Setting _settings, string Function)

        public static void StoreLastError(Exception throwedException, Setting _settings, string Function)
        {
            // Takes the registry path, ProgId and log writer from the settings.
            StoreLastError(throwedException, _settings.AddInRegistryPath, _settings.AddInProgId, Function, _settings.LogFileHandler);
        }

        /// <summary>
        /// Records an error in two places: a three-line entry in the log when a writer is given,
        /// then LastError, LastException and, when present, LastInnerException under
        /// HKEY_CURRENT_USER. Every exception raised in here is caught and dropped, so recording an
        /// error does not raise a new one.
        /// </summary>
        public static void StoreLastError(Exception throwedException, string addinRegistryKey, string progId, string Function, StreamWriter logFileHandler = null)
        {
            try
            {
                if (logFileHandler != null)
                {
                    logFileHandler.WriteLine("Error in function:" + Function);
                    logFileHandler.WriteLine(ExHandlerFunctions.ExMessage(throwedException, true));
                    logFileHandler.WriteLine("------------------------------------");
                }
                // CreateSubKey opens the key when it exists and creates it otherwise. Path and
                // ProgId are joined as they are, so any separator has to be the last character of
                // addinRegistryKey.
                Win32.RegistryKey regKey = Win32.Registry.CurrentUser.CreateSubKey(addinRegistryKey + progId, Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                regKey.SetValue("LastError", "An error occured in " + Function);
                regKey.SetValue("LastException", throwedException.Message);
                // Without an inner exception LastInnerException is not written, so a value from an
                // earlier error stays in place.
                if (throwedException.InnerException != null)
                {
                    regKey.SetValue("LastInnerException", throwedException.InnerException.Message);
                }
                regKey.Close();
            }
            catch (Exception)
            {
            }
        }

        #endregion

    }
}
