/*
 * Loads each line of the language file that has a key before its first "=" into a two-column grid,
 * with the key cells read-only. Save re-reads the file with IniFileHandler and writes only the
 * rows whose text differs from the file. It then clears the cached language handler so that the
 * next translation reads the file again. Layout and translation reuse the static helpers of
 * frmSettings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZallaFen;

namespace WellaVio.Forms
{
    // Edits the key=value texts of a language file; Save writes the changed ones back through IniFileHandler.
    public class frmLanguageFile : Form
    {
        private readonly Setting _settings;
        /// <summary>
        /// The path is read here in the constructor and again by IniFileHandler when saving.
        /// </summary>
        private readonly string _languageFile;
        private readonly DataGridView grdTexts;

        public frmLanguageFile(Setting settings, string languageFile)
        {
            _settings = settings;
            _languageFile = languageFile;
            Name = "frmLanguageFile";
            Text = "Sprachdatei - " + languageFile;
            Size = new Size(800, 600);

            // Loaded rows cannot be deleted, but the grid still offers its new-row line, so a key
            // typed there is written on save as well.
            grdTexts = new DataGridView { Name = "grdTexts", AllowUserToDeleteRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            grdTexts.Columns.Add("colKey", "Schlüssel");
            grdTexts.Columns.Add("colText", "Text");
            // The other column keeps the default fill weight of 100, so the key column gets about
            // 35/135 of the width.
            grdTexts.Columns[0].FillWeight = 35;
            if (File.Exists(languageFile))
            {
                // same rule as IniFileHandler: split at the first "="
                foreach (string sLine in File.ReadAllLines(languageFile, Encoding.UTF8))
                {
                    int iPos = sLine.IndexOf('=');
                    // iPos > 0 skips lines without "=" and lines that start with "=". For example,
                    // "a=b=c" gives the key "a" and the text "b=c".
                    if (iPos > 0)
                        grdTexts.Rows[grdTexts.Rows.Add(sLine.Substring(0, iPos), sLine.Substring(iPos + 1))].Cells[0].ReadOnly = true;
                }
            }

            Button btnSave = frmSettings.NewButton("btnSave", "Speichern", btnSave_Click);
            Button btnClose = frmSettings.NewButton("btnClose", "Schließen", (s, e) => Close());
            frmSettings.AddContent(this, grdTexts, btnClose, btnSave);
            CancelButton = btnClose;

            Load += (s, e) => _settings.RestoreFormPosition(this);
            FormClosing += (s, e) => _settings.SaveFormPosition(this);
            if (!String.IsNullOrEmpty(settings.LanguageFile))
                frmSettings.TranslateControls(settings, this);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Commits a cell that is still being edited, so the loop sees the value just
                // typed.
                grdTexts.EndEdit();
                IniFileHandler iniLanguage = new IniFileHandler();
                // Reading the file first makes the comparison below use what the file holds at
                // save time.
                iniLanguage.Read(_languageFile);
                foreach (DataGridViewRow row in grdTexts.Rows)
                {
                    string sKey = DataHandler.CString(row.Cells[0].Value).Trim();
                    string sText = DataHandler.CString(row.Cells[1].Value);
                    // The grid's trailing new row and rows with empty keys are skipped; a row
                    // whose text matches the file is not written at all.
                    if (!row.IsNewRow && sKey != "" && DataHandler.CString(iniLanguage.GetValue(sKey, null)) != sText)
                        iniLanguage.SetValue(sKey, sText);
                }
                _settings.LanguageFileHandler = null; // Setting.Translate reads the changed file again
                Close();
            }
            catch (Exception ex)
            {
                // On an error the message is shown and Close is not reached, so the edits stay in
                // the grid.
                _settings.ShowError(ex);
            }
        }
    }
}
