/*
 * Read-only dialog built with frmSettings' table and button helpers, translated when a language
 * file is set.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WellaVio.Forms
{
    // Name and version of the add-in, licence holder and key.
    public class frmProgramInfo : Form
    {
        private readonly Setting _settings;

        public frmProgramInfo(Setting settings)
        {
            _settings = settings;
            Name = "frmProgramInfo";
            Text = "Programminfo";
            Size = new Size(480, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            TableLayoutPanel tbl = frmSettings.NewTable(2);
            // The program name goes through Setting.AddInDisplayName rather than being shown raw.
            frmSettings.AddRow(tbl, "lblProgram", "Programm", new TextBox { Name = "txtProgram", ReadOnly = true, Text = Setting.AddInDisplayName(settings.AddInName) });
            frmSettings.AddRow(tbl, "lblLicenseCompanyName", "Lizenznehmer", new TextBox { Name = "txtLicenseCompanyName", ReadOnly = true, Text = settings.LicenseCompanyName });
            frmSettings.AddRow(tbl, "lblLicenseKey", "Lizenzschlüssel", new TextBox { Name = "txtLicenseKey", ReadOnly = true, Text = settings.LicenseKey });

            Button btnClose = frmSettings.NewButton("btnClose", "Schließen", (s, e) => Close());
            frmSettings.AddContent(this, tbl, btnClose);
            // Both Enter and Esc close the dialog, since there is nothing to save.
            AcceptButton = CancelButton = btnClose;
            // Focus starts on the button rather than on the first read-only text box.
            ActiveControl = btnClose;

            Load += (s, e) => _settings.RestoreFormPosition(this);
            FormClosing += (s, e) => _settings.SaveFormPosition(this);
            if (!String.IsNullOrEmpty(settings.LanguageFile))
                frmSettings.TranslateControls(settings, this);
        }
    }
}
