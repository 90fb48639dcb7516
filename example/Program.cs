// The example host: does Excel's part and no more. It makes the stand-in Excel with a workbook (a sheet with
// values, formulas and a table, a VBA module), connects the add-in as Excel would, and shows one window with
// the add-in's ribbon, its VBA editor bar and code window menu, the module's code and the sheet's cells.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi;
using Excel = NetOffice.ExcelApi;

namespace ExampleHost
{
    /// <summary>
    /// Builds the workbook and connects the add-in in the constructor, then mirrors the active VBA
    /// module into a text box and the sheet's cells A1:F15 into a grid. Before each button runs,
    /// typed code is written back to the module, and afterwards RefreshAll reads the module list,
    /// the ribbon's visibility and the cells again.
    /// </summary>
    public class HostForm : Form
    {
        /// <summary>
        /// The doubled quotes are escapes of the verbatim string, so the module receives single
        /// quotes.
        /// </summary>
        private const string _moduleCode = @"Option Explicit

' Net price of a gross price
Public Function NetPrice(ByVal dGross As Double, ByVal dRate As Double) As Double
    LogValue ""Gross"", dGross
    NetPrice = dGross / (1 + dRate)
End Function

Private Sub LogValue(ByVal sName As String, ByVal vValue As Variant)
    Debug.Print sName & "": "" & vValue
End Sub

Public Sub FillTotals()
    Range(""D2:D4"").Formula = ""=B2*C2""
End Sub
";
        private readonly Excel.Application _app = new Excel.Application();
        private readonly Excel.Worksheet _ws;
        private readonly WellaVio.WellaVio _addin = new WellaVio.WellaVio();
        private readonly FlowLayoutPanel _ribbon;
        private readonly XElement _tab;
        private readonly ComboBox _modules = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox _code = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, HideSelection = false, Font = new Font(FontFamily.GenericMonospace, 9) };
        /// <summary>
        /// Six columns and 15 rows, so the grid shows A1:F15 through single-letter Address results.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ColumnCount = 6, RowCount = 15 };
        /// <summary>
        /// The module shown in the text box; ShowModule sets it and moves the Changed subscription
        /// along, and SaveCode and SyncSelection do nothing while it is null.
        /// </summary>
        private CodeModule _module;

        [STAThread]
        public static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostForm());
        }

        public HostForm()
        {
            Text = "WellaVio example host - stand-in Excel";
            Size = new Size(1240, 820);

            // Excel's part: a workbook with a sheet (values, formulas, a table) and a VBA module
            Excel.Workbook wb = _app.AddWorkbook("Book1");
            _ws = wb.AddWorksheet("Sheet1");
            // Row r, column c goes to Address(r, c): data[1][3] lands in D2.
            object[][] data = {
                new object[] { "Item", "Price", "Count", "Total" },
                new object[] { "Pen", 1.5, 10, "=B2*C2" },
                new object[] { "Paper", 4.2, 3, "=B3*C3" },
                new object[] { "Ink", 12.0, 2, "=B4*C4" } };
            for (int r = 0; r < data.Length; r++)
                for (int c = 0; c < data[r].Length; c++)
                    _ws.Range(Address(r, c)).Value = data[r][c];
            // The table covers the header row and the three item rows.
            _ws.AddListObject(_ws.Range("A1:D4"));
            _ws.Range("C6").Value = "Sum";
            _ws.Range("D6").Value = "=SUM(D2:D4)";
            VBComponent comp = wb.VBProject.VBComponents.Add(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule);
            comp.Name = "Invoice";
            comp.CodeModule.AddFromString(_moduleCode);
            // RefreshAll selects the active pane's module in the module list, so this module is
            // the one shown first.
            _app.VBE.ActiveCodePane = comp.CodePane;

            // connect the add-in as Excel does
            Array custom = new object[0];
            // The empty array stands for the custom parameters passed by reference in
            // OnConnection.
            _addin.OnConnection(_app, ext_ConnectMode.ext_cm_AfterStartup, new AddIn(WellaVio.WellaVio._progId), ref custom);
            _addin.Ribbon_OnLoad(new RibbonUI());

            // the ribbon: its buttons call their onAction callback as Office does
            XDocument ui = XDocument.Parse(_addin.GetCustomUI("Microsoft.Excel.Workbook"));
            _ribbon = Row("Ribbon");
            // Buttons are matched by local name so the custom UI's XML namespace does not matter;
            // each click invokes the add-in method named by onAction.
            foreach (XElement btn in ui.Descendants().Where(e => e.Name.LocalName == "button"))
            {
                // Declared inside the loop, so each lambda keeps its own id and action.
                string sId = (string)btn.Attribute("id"), sAction = (string)btn.Attribute("onAction");
                AddButton(_ribbon, (string)btn.Attribute("label"), () => Callback(sAction, sId));
            }
            // First throws when the custom UI has no tab; RefreshAll asks this tab's getVisible
            // callback whether the ribbon row shows.
            _tab = ui.Descendants().First(e => e.Name.LocalName == "tab");

            FlowLayoutPanel bar = Row("VBA editor bar"), menu = Row("Code window menu");
            // Each control there is cast to CommandBarButton, and the cast throws for any other
            // control type.
            foreach (CommandBarControl ctl in _app.VBE.CommandBars[WellaVio.Setting.AddInBarName].Controls)
                AddButton(bar, ctl.Caption, ((CommandBarButton)ctl).Execute);
            foreach (CommandBarControl ctl in _app.VBE.CommandBars["Code Window"].Controls)
                AddButton(menu, ctl.Caption, ((CommandBarButton)ctl).Execute);

            // the code pane (left) and the sheet (right)
            var split = new SplitContainer { Dock = DockStyle.Fill };
            // Set on Load, once the form has its final size, to split the window in half.
            Load += (s, e) => split.SplitterDistance = ClientSize.Width / 2;
            // Controls added later dock first, so the combo box takes the top and the text box
            // fills the rest.
            split.Panel1.Controls.Add(_code);
            split.Panel1.Controls.Add(_modules);
            split.Panel2.Controls.Add(_grid);
            // Headers A to F and 1 to 15 match the addresses Address produces.
            for (int c = 0; c < _grid.ColumnCount; c++)
                _grid.Columns[c].HeaderText = ((char)('A' + c)).ToString();
            for (int r = 0; r < _grid.RowCount; r++)
                _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            // Docking order follows from the adding order: the ribbon, added last, sits topmost,
            // then the editor bar, then the code window menu, and the split fills the rest.
            Controls.Add(split);
            Controls.Add(menu);
            Controls.Add(bar);
            Controls.Add(_ribbon);

            _modules.SelectedIndexChanged += (s, e) => ShowModule();
            // Mouse and key release cover both ways the text box's selection can change.
            _code.MouseUp += (s, e) => SyncSelection();
            _code.KeyUp += (s, e) => SyncSelection();
            _code.Leave += (s, e) => SaveCode();
            _grid.SelectionChanged += (s, e) => SyncCells();
            // Grid edits go into the sheet when a cell's edit ends.
            _grid.CellEndEdit += (s, e) => WriteCell(e.RowIndex, e.ColumnIndex);
            Activated += (s, e) => RefreshAll(); // focus back from the add-in's windows
            // Closing the window disconnects the add-in with the host-shutdown mode.
            FormClosed += (s, e) => { Array c = new object[0]; _addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref c); };
            // Filling the module list selects a module, which runs ShowModule and loads the text
            // box.
            RefreshAll();
        }

        /// <summary>
        /// Zero-based row and column to an A1 address: (2, 3) gives "D3"; columns past Z would not
        /// give valid letters.
        /// </summary>
        private static string Address(int row, int col)
        {
            return (char)('A' + col) + (row + 1).ToString();
        }

        /// <summary>
        /// Makes a top-docked, auto-sized panel headed by a bold label; the caller adds it to the
        /// form.
        /// </summary>
        private FlowLayoutPanel Row(string title)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            row.Controls.Add(new Label { Text = title + ":", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 3, 3) });
            return row;
        }

        private void AddButton(FlowLayoutPanel row, string caption, Action click)
        {
            var btn = new Button { Text = caption, AutoSize = true };
            // The module gets the typed code before the add-in runs, and the view is read again
            // afterwards to show what the add-in changed.
            btn.Click += (s, e) => { SaveCode(); click(); RefreshAll(); };
            row.Controls.Add(btn);
        }

        private object Callback(string name, string id)
        {
            // Calls the public add-in method of that name with a RibbonControl carrying the
            // button's or tab's id; a name without such a method makes GetMethod return null and
            // the call throw.
            return _addin.GetType().GetMethod(name).Invoke(_addin, new object[] { new RibbonControl { Id = id } });
        }

        private void RefreshAll()
        {
            _ribbon.Visible = (bool)Callback((string)_tab.Attribute("getVisible"), (string)_tab.Attribute("id"));
            // Items.Clear drops the selection, so the current module name is remembered first.
            string sSelected = _module == null ? null : _module.Name;
            _modules.Items.Clear();
            foreach (VBComponent comp in _app.VBE.ActiveVBProject.VBComponents)
                _modules.Items.Add(comp.Name);
            // The active code pane's module wins; with none, the earlier choice is restored. After
            // the clear, this selection change runs ShowModule again, which reloads the module
            // text.
            _modules.SelectedItem = _app.VBE.ActiveCodePane != null ? _app.VBE.ActiveCodePane.CodeModule.Name : sSelected;
            RefreshCells();
        }

        // the chosen module becomes the editor's active code pane
        private void ShowModule()
        {
            // Only the shown module may update the text box, so the previous one loses its
            // handler.
            if (_module != null)
                _module.Changed -= Module_Changed;
            // The list holds component names, so the selected name indexes the components.
            _module = _app.VBE.ActiveVBProject.VBComponents[_modules.SelectedItem].CodeModule;
            _module.Changed += Module_Changed;
            _app.VBE.ActiveCodePane = _module.CodePane;
            // Loads the text at once instead of waiting for the module's next change.
            Module_Changed(_module, EventArgs.Empty);
        }

        private void Module_Changed(object sender, EventArgs e)
        {
            // The caret is kept where possible: at 120 in a new text of 80 characters it moves to
            // 80.
            int iStart = _code.SelectionStart;
            _code.Text = _module.Lines(1, _module.CountOfLines);
            _code.Select(Math.Min(iStart, _code.TextLength), 0);
            // Marks the loaded text as unchanged, so SaveCode does not write it straight back.
            _code.Modified = false;
        }

        // what the person typed goes into the module before the add-in reads it
        private void SaveCode()
        {
            // Without user edits the module is left untouched.
            if (_module == null || !_code.Modified)
                return;
            string sCode = _code.Text;
            // The text is copied before the module is touched, since Module_Changed overwrites the
            // text box whenever the module raises Changed.
            _code.Modified = false;
            // The whole module is replaced: every line deleted, then the text added as one string.
            if (_module.CountOfLines > 0)
                _module.DeleteLines(1, _module.CountOfLines);
            _module.AddFromString(sCode);
        }

        // the text box's selection is the code pane's selection (1-based lines and columns)
        private void SyncSelection()
        {
            if (_module == null)
                return;
            int l0, c0, l1, c1;
            // Start and end of the selection become the 1-based line and column pairs SetSelection
            // takes.
            Position(_code.SelectionStart, out l0, out c0);
            Position(_code.SelectionStart + _code.SelectedText.Length, out l1, out c1); // Mono miscounts SelectionLength
            _module.CodePane.SetSelection(l0, c0, l1, c1);
        }

        private void Position(int index, out int line, out int column)
        {
            string[] lines = _code.Text.Substring(0, index).Split('\n');
            line = lines.Length;
            // The trailing "\r" is dropped so an index just after it counts as the end of that
            // line.
            column = lines[lines.Length - 1].TrimEnd('\r').Length + 1;
        }

        // the grid's selection is the sheet's Selection, its current cell the ActiveCell
        private void SyncCells()
        {
            // The sheet selection is the smallest rectangle around all selected cells: B2 and D4
            // give "B2:D4" even if cells between them are not selected.
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (cells.Count == 0)
                return;
            _ws.Range(Address(cells.Min(c => c.RowIndex), cells.Min(c => c.ColumnIndex)) + ":" + Address(cells.Max(c => c.RowIndex), cells.Max(c => c.ColumnIndex))).Select();
            // The grid's current cell becomes the ActiveCell inside that selection.
            if (_grid.CurrentCell != null)
                _ws.Range(Address(_grid.CurrentCell.RowIndex, _grid.CurrentCell.ColumnIndex)).Activate();
        }

        private void RefreshCells()
        {
            // Skipped while a cell is being edited so a refresh does not overwrite half-typed
            // input.
            if (_grid.IsCurrentCellInEditMode)
                return;
            for (int r = 0; r < _grid.RowCount; r++)
                for (int c = 0; c < _grid.ColumnCount; c++)
                    _grid[c, r].Value = _ws.Range(Address(r, c)).Text;
        }

        private void WriteCell(int row, int col)
        {
            // An empty cell gives "" from Convert.ToString.
            string sText = Convert.ToString(_grid[col, row].Value);
            double d;
            // Text that parses as a number in the current culture is stored as a double, anything
            // else as a string, e.g. "12" becomes 12.0 and "Pen" stays text.
            _ws.Range(Address(row, col)).Value = double.TryParse(sText, out d) ? (object)d : sText;
        }
    }
}
