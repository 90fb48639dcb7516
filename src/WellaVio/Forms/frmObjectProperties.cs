/*
 * Shows properties in a PropertyGrid by building a DataTable with a single row, where each shown
 * property is a read-only string column. AddRow adds the column and collects its value. Once every
 * row is known, the collected values become the table's one row, and that row's DataRowView is
 * what the grid displays. The context decides the entries: a VBECodeModule gives its name and one
 * entry per procedure, and an Excel Range gives address, formula, value and text. Any other object
 * is shown by its string form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZallaFen.VBE;

namespace WellaVio.Forms
{
    // Shows a VBECodeModule (name, one row per procedure) or an Excel selection (address, formula, value, text).
    public class frmObjectProperties : Form
    {
        /// <summary>
        /// Its columns are the displayed entries, and it holds exactly one row once the constructor
        /// has run.
        /// </summary>
        private readonly DataTable _table = new DataTable();
        /// <summary>
        /// Values kept in the same order as the columns AddRow creates.
        /// </summary>
        private readonly List<object> _values = new List<object>();

        public frmObjectProperties(Setting settings, object context)
        {
            // This is the fallback caption; a module or a range replaces it with its name or
            // address.
            string sCaption = Convert.ToString(context);
            VBECodeModule module = context as VBECodeModule;
            NetOffice.ExcelApi.Range range = context as NetOffice.ExcelApi.Range;
            if (module != null)
            {
                sCaption = module.Name;
                AddRow("Name", module.Name);
                // Substring(3) drops the first three characters of each enum name. Line numbers
                // are shown one higher than stored, so StartLine 9 and EndLine 14 appear as 10-15.
                foreach (VBECodeProcedure proc in module.Procedures)
                    AddRow(proc.Name, proc.Type.ToString().Substring(3) + ", " + proc.Accessibility.ToString().Substring(3) + ", " + settings.Translate("frmObjectProperties_Lines", "Zeilen") + " " + (proc.StartLine + 1) + "-" + (proc.EndLine + 1));
            }
            else if (range != null)
            {
                sCaption = range.Address;
                AddRow("Address", range.Address);
                AddRow("Formula", CellsText(range.Formula));
                AddRow("Value", CellsText(range.Value));
                AddRow("Text", range.Text);
            }
            else
                AddRow("Object", sCaption);
            // This must come after the last AddRow, so the value array has one entry per column.
            _table.Rows.Add(_values.ToArray());

            Name = "frmObjectProperties";
            Text = "Eigenschaften";
            Size = new Size(460, 420);
            PropertyGrid pgProperties = new PropertyGrid { Name = "pgProperties", Dock = DockStyle.Fill, ToolbarVisible = false, HelpVisible = false, PropertySort = PropertySort.NoSort };
            // The grid lists the columns of this DataRowView as properties, and NoSort keeps them
            // in the order AddRow created them.
            pgProperties.SelectedObject = _table.DefaultView[0];
            Controls.Add(pgProperties);
            // Translation runs before the caption is appended, so the object's name or address
            // stays as it is.
            if (!string.IsNullOrEmpty(settings.LanguageFile))
                settings.Translate(this);
            Text += ": " + sCaption;
            Load += (s, e) => settings.RestoreFormPosition(this);
            FormClosing += (s, e) => settings.SaveFormPosition(this);
        }

        // A single cell's value as it is; several cells (object[,]) row by row in one line, separated by "; ".
        private static string CellsText(object value)
        {
            Array ar = value as Array;
            // A 2D array is enumerated row by row, so A1:B2 holding 1, 2 / 3, 4 gives "1; 2; 3;
            // 4".
            return ar == null ? Convert.ToString(value) : string.Join("; ", ar.Cast<object>());
        }

        // One grid row: a read-only column of the single table row; a repeated name (Property Get/Let) gets a number.
        private void AddRow(string name, string value)
        {
            string sName = name;
            // Each try starts from the original name: with "Value" taken, the next is "Value (2)",
            // then "Value (3)".
            for (int i = 2; _table.Columns.Contains(sName); i++)
                sName = name + " (" + i + ")";
            _table.Columns.Add(sName, typeof(string)).ReadOnly = true;
            _values.Add(value);
        }
    }
}
