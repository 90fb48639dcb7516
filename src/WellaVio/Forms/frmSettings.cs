/*
 * Builds one three-column table (label, input, optional extra button) whose inputs start from the
 * current Setting values. The shortcut rows are created from _shortcuts and read their Setting
 * properties by reflection. Save first converts every shortcut, then assigns each value to
 * Setting. After that it swaps the registered hotkeys for the new list and refreshes the ribbon.
 * The static helpers NewTable, AddRow, NewButton, AddContent and TranslateControls lay out and
 * translate frmLanguageFile and frmProgramInfo as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using ZallaFen;

namespace WellaVio.Forms
{
    // Edits the add-in's settings (each Setting setter writes the ini file), shows the licence and takes a licence file.
    public class frmSettings : XtraForm
    {
        // Shortcut_<name> properties of Setting and their captions
        private static readonly string[,] _shortcuts = {
            { "CompleteCode", "Code vervollständigen" }, { "OptimizeCode", "Code optimieren" }, { "ExplainCode", "Code erklären" },
            { "AddComments", "Kommentare hinzufügen" }, { "CustomPrompt", "Eigene Anweisung" }, { "OpenAIChat", "OpenAI Chat" },
            { "OpenCodeWindow", "Codefenster öffnen" }, { "CopyCode", "Code kopieren" }, { "PasteCode", "Code einfügen" } };

        private readonly Setting _settings;
        private readonly TableLayoutPanel _tbl;
        /// <summary>
        /// Keyed by the short name without the "Shortcut_" prefix; filled in the constructor and
        /// read on save.
        /// </summary>
        private readonly Dictionary<string, TextBox> _txtShortcuts = new Dictionary<string, TextBox>();
        private readonly TextBox txtOpenAIApiKey, txtOpenAIOrganisation, txtLanguageFile, txtLicenseCompanyName, txtLicenseKey;
        private readonly ComboBox cboOpenAIDefaultCodeEngine;
        private readonly CheckBox chkOpenAIStreamResults, chkOpenAI_UseCodeContext, chkUseCodeAlternatives, chkEnableLogging, chkShowUserRibbon;

        public frmSettings(Setting settings)
        {
            _settings = settings;
            Name = "frmSettings";
            Text = "Einstellungen";
            Size = new Size(640, 760);
            // Three columns: label, input that stretches, and an optional button.
            _tbl = NewTable(3);

            txtOpenAIApiKey = AddText("OpenAIApiKey", "OpenAI API-Schlüssel", settings.OpenAIApiKey);
            txtOpenAIApiKey.UseSystemPasswordChar = true;
            txtOpenAIOrganisation = AddText("OpenAIOrganisation", "OpenAI Organisation", settings.OpenAIOrganisation);
            // DropDown style lets a model name that is not in the list be typed, and Text shows
            // the saved name even when it is not listed.
            cboOpenAIDefaultCodeEngine = new ComboBox { Name = "cboOpenAIDefaultCodeEngine", DropDownStyle = ComboBoxStyle.DropDown };
            cboOpenAIDefaultCodeEngine.Items.AddRange(new object[] { "gpt-3.5-turbo", "gpt-4", "gpt-4-turbo", "gpt-4o", "gpt-4o-mini" });
            cboOpenAIDefaultCodeEngine.Text = settings.OpenAIDefaultCodeEngine;
            AddRow(_tbl, "lblOpenAIDefaultCodeEngine", "Modell", cboOpenAIDefaultCodeEngine);

            chkOpenAIStreamResults = AddCheck("OpenAIStreamResults", "Antworten fortlaufend anzeigen (Streaming)", settings.OpenAIStreamResults);
            chkOpenAI_UseCodeContext = AddCheck("OpenAI_UseCodeContext", "Code-Kontext des Moduls mitsenden", settings.OpenAI_UseCodeContext);
            chkUseCodeAlternatives = AddCheck("UseCodeAlternatives", "Alternativen Code anfordern", settings.UseCodeAlternatives);
            chkEnableLogging = AddCheck("EnableLogging", "Protokoll schreiben", settings.EnableLogging);
            chkShowUserRibbon = AddCheck("ShowUserRibbon", "Menüband anzeigen", settings.ShowUserRibbon);

            txtLanguageFile = AddText("LanguageFile", "Sprachdatei", settings.LanguageFile, NewButton("btnLanguageFileBrowse", "...", btnLanguageFileBrowse_Click));
            // This row has no label; the button goes in the input column and keeps its own size
            // because AddRow leaves buttons undocked.
            AddRow(_tbl, null, null, NewButton("btnLanguageFileEdit", "Sprachdatei bearbeiten...", btnLanguageFileEdit_Click));

            for (int i = 0; i < _shortcuts.GetLength(0); i++)
            {
                string sName = _shortcuts[i, 0];
                // Every entry of _shortcuts needs a matching string-compatible "Shortcut_<name>"
                // property on Setting; otherwise GetProperty returns null and the call throws.
                TextBox txt = AddText("Shortcut_" + sName, _shortcuts[i, 1], DataHandler.CString(typeof(Setting).GetProperty("Shortcut_" + sName).GetValue(settings)));
                txt.KeyDown += txtShortcut_KeyDown;
                _txtShortcuts[sName] = txt;
            }

            // These start empty and are filled by ShowLicense, which runs again after a licence
            // file is loaded.
            txtLicenseCompanyName = AddText("LicenseCompanyName", "Lizenznehmer", "");
            txtLicenseKey = AddText("LicenseKey", "Lizenzschlüssel", "", NewButton("btnLoadLicense", "Lizenzdatei laden...", btnLoadLicense_Click));
            txtLicenseCompanyName.ReadOnly = txtLicenseKey.ReadOnly = true;
            ShowLicense();

            Button btnSave = NewButton("btnSave", "Speichern", btnSave_Click);
            Button btnCancel = NewButton("btnCancel", "Abbrechen", (s, e) => Close());
            // btnCancel is passed first, so it sits rightmost with Save to its left.
            AddContent(this, _tbl, btnCancel, btnSave);
            // Enter saves, and Esc closes without saving.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            Load += (s, e) => _settings.RestoreFormPosition(this);
            FormClosing += (s, e) => _settings.SaveFormPosition(this);
            if (!String.IsNullOrEmpty(settings.LanguageFile))
                TranslateControls(settings, this);
        }

        #region layout and translation, also used by frmLanguageFile and frmProgramInfo

        internal static TableLayoutPanel NewTable(int columns)
        {
            TableLayoutPanel tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, AutoScroll = true, Padding = new Padding(6) };
            // Only column 1 takes a percentage, so it gets all remaining width while the label and
            // button columns size to their content.
            for (int i = 0; i < columns; i++)
                tbl.ColumnStyles.Add(i == 1 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));
            return tbl;
        }

        // One row: a label (when labelName is set), the control, optionally a button behind it.
        internal static T AddRow<T>(TableLayoutPanel tbl, string labelName, string caption, T ctl, Control extra = null) where T : Control
        {
            // The post-increment returns the old count as the new row's index: in an empty table
            // the row is 0 and RowCount becomes 1.
            int iRow = tbl.RowCount++;
            tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (labelName != null)
                tbl.Controls.Add(new Label { Name = labelName, Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, iRow);
            // Buttons keep their auto size; every other control stretches across its cell.
            if (!(ctl is ButtonBase))
                ctl.Dock = DockStyle.Fill;
            tbl.Controls.Add(ctl, 1, iRow);
            if (extra != null)
                tbl.Controls.Add(extra, 2, iRow);
            return ctl;
        }

        internal static Button NewButton(string name, string caption, EventHandler click)
        {
            Button btn = new Button { Name = name, Text = caption, AutoSize = true };
            btn.Click += click;
            return btn;
        }

        // Fills the form with the content and a bar of buttons below, right aligned, the first one rightmost.
        internal static void AddContent(Form frm, Control content, params Button[] buttons)
        {
            FlowLayoutPanel pnl = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            pnl.Controls.AddRange(buttons);
            TableLayoutPanel tbl = content as TableLayoutPanel;
            if (tbl != null)
            {
                tbl.RowCount++; // an empty last row takes the free space, so the rows keep their height
                tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            }
            // The content is added before the button panel, so the panel is docked at the bottom
            // first and the content fills the rest.
            content.Dock = DockStyle.Fill;
            frm.Controls.Add(content);
            frm.Controls.Add(pnl);
        }

        // The form's caption, labels, buttons and check boxes; message id "<form name>_<control name>".
        internal static void TranslateControls(Setting settings, Control parent)
        {
            // Only the form itself gets its caption translated; nested containers are just walked
            // through.
            if (parent is Form)
                settings.Translate(parent);
            foreach (Control ctl in parent.Controls)
            {
                if (ctl is Label || ctl is ButtonBase)
                    settings.Translate(ctl);
                // Recursion reaches labels and buttons inside tables and panels; text boxes and
                // combo boxes are left as they are.
                TranslateControls(settings, ctl);
            }
        }

        #endregion

        private TextBox AddText(string name, string caption, string value, Control extra = null)
        {
            return AddRow(_tbl, "lbl" + name, caption, new TextBox { Name = "txt" + name, Text = value }, extra);
        }

        private CheckBox AddCheck(string name, string caption, bool value)
        {
            return AddRow(_tbl, null, null, new CheckBox { Name = "chk" + name, Text = caption, Checked = value, AutoSize = true });
        }

        private void ShowLicense()
        {
            txtLicenseCompanyName.Text = _settings.LicenseCompanyName;
            // When unlicensed, the key box shows the licence message instead of a key.
            txtLicenseKey.Text = _settings.IsLicensed ? _settings.LicenseKey : Message("Message_NotLicensed", "Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", "Please first enter your license in the settings");
        }

        private string Message(string sMessageId, string sGerman, string sEnglish)
        {
            // Without a language file the German text is used; otherwise the id is translated,
            // with the English text passed along.
            return String.IsNullOrEmpty(_settings.LanguageFile) ? sGerman : _settings.Translate(sMessageId, sEnglish);
        }

        // Pressing a key together with Ctrl/Shift/Alt writes its text form, e.g. "Ctrl+Shift+K".
        private void txtShortcut_KeyDown(object sender, KeyEventArgs e)
        {
            // A plain key without Ctrl, Shift or Alt is typed normally. A modifier pressed on its
            // own is ignored until the actual key follows.
            if (e.Modifiers == Keys.None || e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu)
                return;
            ((TextBox)sender).Text = new HotKey(e.KeyCode, e.Modifiers).ToString();
            // Stops the pressed key's character from being inserted after the text has been
            // replaced.
            e.SuppressKeyPress = true;
        }

        private void btnLanguageFileBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Sprachdatei (*.ini;*.txt;*.lng)|*.ini;*.txt;*.lng|*.*|*.*" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    txtLanguageFile.Text = dlg.FileName;
            }
        }

        private void btnLanguageFileEdit_Click(object sender, EventArgs e)
        {
            // The file named in the box is edited, even before it has been saved as the setting.
            if (!String.IsNullOrEmpty(txtLanguageFile.Text.Trim()))
                AddInHelpers.ShowForm("frmLanguageFile", _settings, txtLanguageFile.Text.Trim());
        }

        // Copies the chosen file to AddInLicensePath and loads it. LoadLicense keeps a licence that is
        // already loaded (also the trial), so then the file counts from the next start on.
        private void btnLoadLicense_Click(object sender, EventArgs e)
        {
            try
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Lizenzdatei (*.liz)|*.liz|*.*|*.*" })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;
                    // Overwrite is true, so an existing file at the licence path is replaced.
                    File.Copy(dlg.FileName, _settings.AddInLicensePath, true);
                }
                // Taken before LoadLicense, which decides whether the next-start message is
                // needed.
                bool bWasLicensed = _settings.IsLicensed;
                _settings.LoadLicense();
                ShowLicense();
                if (bWasLicensed)
                    MessageBox.Show(Message("Message_LicenseNextStart", "Die Lizenzdatei wurde gespeichert und gilt ab dem nächsten Start.", "The license file has been stored and applies from the next start on."), _settings.AddInName);
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // read every shortcut first, so that nothing is saved while one of them is wrong
                Dictionary<string, string> dicShortcuts = new Dictionary<string, string>();
                foreach (var kvp in _txtShortcuts)
                    dicShortcuts[kvp.Key] = kvp.Value.Text.Trim() == "" ? "" : HotKey.Parse(kvp.Value.Text).ToString();

                string sLanguageFile = txtLanguageFile.Text.Trim();
                // This compares against the old value, so it must run before LanguageFile is
                // assigned below; afterwards both would always be equal.
                if (sLanguageFile != _settings.LanguageFile)
                    _settings.LanguageFileHandler = null; // Translate loads the new file

                _settings.OpenAIApiKey = txtOpenAIApiKey.Text.Trim();
                _settings.OpenAIOrganisation = txtOpenAIOrganisation.Text.Trim();
                _settings.OpenAIDefaultCodeEngine = cboOpenAIDefaultCodeEngine.Text.Trim();
                _settings.OpenAIStreamResults = chkOpenAIStreamResults.Checked;
                _settings.OpenAI_UseCodeContext = chkOpenAI_UseCodeContext.Checked;
                _settings.UseCodeAlternatives = chkUseCodeAlternatives.Checked;
                _settings.EnableLogging = chkEnableLogging.Checked;
                _settings.ShowUserRibbon = chkShowUserRibbon.Checked;
                _settings.LanguageFile = sLanguageFile;
                foreach (var kvp in dicShortcuts)
                    typeof(Setting).GetProperty("Shortcut_" + kvp.Key).SetValue(_settings, kvp.Value);

                // the registered keys belong to the old list: release them, refill, register again while the editor is active
                AddInHelpers.UnRegisterAllHotkeys(_settings, false);
                _settings.RefillHotKeyList();
                // Hotkeys are registered again only while the VBA editor is active.
                if (_settings.IsVBEActive)
                    AddInHelpers.RegisterAllHotkeys(_settings);
                // The ribbon may not exist, so the refresh is skipped when RibbonUI is null.
                _settings.RibbonUI?.Invalidate();
                Close();
            }
            catch (Exception ex)
            {
                _settings.ShowError(ex);
            }
        }
    }
}
