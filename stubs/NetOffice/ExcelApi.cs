// Stand-in for NetOffice.ExcelApi (Excel's object model): an in-memory Excel whose cells hold what is
// written to them (no calculation engine), with workbooks, sheets, tables, names and a VBA editor (VBIDEApi).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using NetOffice.VBIDEApi.Enums;

namespace NetOffice.ExcelApi.Enums
{
    public enum XlFileFormat { xlExcel7 = 39, xlOpenXMLWorkbookMacroEnabled = 52 }
}

namespace NetOffice.ExcelApi.Tools.Contribution
{
    public class CommonUtils
    {
        public CommonUtils(Application application) { }
    }
}

namespace NetOffice.ExcelApi
{
    public class Application
    {
        public string Name { get { return "Microsoft Excel"; } }
        public string Version { get; set; } = "16.0";
        public NetOffice.VBIDEApi.VBE VBE { get; } = new NetOffice.VBIDEApi.VBE();
        public Workbook ActiveWorkbook { get; private set; }
        public object ActiveSheet { get { return ActiveWorkbook?.ActiveSheet; } }
        public Range ActiveCell { get { return ActiveWorkbook?.ActiveSheet?.ActiveCell; } }
        public object Selection { get { return ActiveWorkbook?.ActiveSheet?.Selection; } }
        public Sheets Sheets { get { return ActiveWorkbook?.Sheets; } }

        // Host API: the new workbook becomes the active one and its project the editor's active project.
        public Workbook AddWorkbook(string name)
        {
            ActiveWorkbook = new Workbook(name);
            VBE.ActiveVBProject = ActiveWorkbook.VBProject;
            return ActiveWorkbook;
        }

        public Range Intersect(Range a, Range b)
        {
            if (a == null || b == null || a.Worksheet != b.Worksheet)
                return null;
            var areas = new List<Area>();
            foreach (Area x in a.Areas)
                foreach (Area y in b.Areas)
                {
                    var r = new Area(Math.Max(x.R1, y.R1), Math.Max(x.C1, y.C1), Math.Min(x.R2, y.R2), Math.Min(x.C2, y.C2));
                    if (r.R1 <= r.R2 && r.C1 <= r.C2)
                        areas.Add(r);
                }
            return areas.Count == 0 ? null : new Range(a.Worksheet, areas);
        }

        // "^c" (Ctrl+C) copies the active cell's text as Excel's copy does.
        public void SendKeys(string keys)
        {
            if (keys == "^c")
            {
                try { System.Windows.Forms.Clipboard.SetText(ActiveCell.Text); }
                catch (Exception) { }
            }
        }
    }

    public class Workbook
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private readonly List<Name> _names = new List<Name>();

        internal Workbook(string name)
        {
            Name = name;
            VBProject = new NetOffice.VBIDEApi.VBProject();
            VBProject.VBComponents.AddNamed("ThisWorkbook", vbext_ComponentType.vbext_ct_Document);
            Sheets = new Sheets(_sheets);
            Names = new Names(_names);
        }

        public string Name { get; }
        public bool HasVBProject { get { return true; } }
        public NetOffice.VBIDEApi.VBProject VBProject { get; }
        public Names Names { get; }
        public Sheets Sheets { get; }
        internal Worksheet ActiveSheet { get; set; }

        // Host API: the first sheet becomes the active one; its document module is named like its CodeName.
        public Worksheet AddWorksheet(string name)
        {
            int i = 1;
            while (VBProject.VBComponents.Find("Sheet" + i) != null)
                i++;
            var ws = new Worksheet(this, name, "Sheet" + i);
            VBProject.VBComponents.AddNamed(ws.CodeName, vbext_ComponentType.vbext_ct_Document);
            _sheets.Add(ws);
            if (ActiveSheet == null)
                ActiveSheet = ws;
            return ws;
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> _items;

        internal Sheets(List<Worksheet> items) { _items = items; }

        public int Count { get { return _items.Count; } }
        public object this[int index] { get { return _items[index - 1]; } }

        public IEnumerator GetEnumerator() { return _items.ToList().GetEnumerator(); }
    }

    public class Worksheet
    {
        internal const int MaxRow = 1048576, MaxColumn = 16384;
        internal readonly Dictionary<(int, int), object> Data = new Dictionary<(int, int), object>();
        private readonly List<ListObject> _tables = new List<ListObject>();

        internal Worksheet(Workbook book, string name, string codeName)
        {
            Book = book;
            Name = name;
            CodeName = codeName;
            ListObjects = new ListObjects(_tables);
            ActiveCell = Selection = new Range(this, 1, 1, 1, 1);
        }

        internal Workbook Book { get; }
        internal Range ActiveCell { get; set; }
        internal Range Selection { get; set; }

        public string Name { get; set; }
        public string CodeName { get; }
        public ListObjects ListObjects { get; }
        public Range Cells { get { return new Range(this, 1, 1, MaxRow, MaxColumn); } }

        // "A1", "$A$1", "A1:C3" or several areas separated by commas.
        public Range Range(string address)
        {
            var areas = new List<Area>();
            foreach (string part in (address ?? "").Split(','))
            {
                Match m = Regex.Match(part.Trim().Replace("$", "").ToUpperInvariant(), @"^([A-Z]{1,3})(\d+)(?::([A-Z]{1,3})(\d+))?$");
                if (!m.Success)
                    throw new COMException("Exception from HRESULT: 0x800A03EC");
                int r1 = int.Parse(m.Groups[2].Value), c1 = Area.ColumnNumber(m.Groups[1].Value);
                int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1;
                int c2 = m.Groups[3].Success ? Area.ColumnNumber(m.Groups[3].Value) : c1;
                areas.Add(new Area(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2)));
            }
            return new Range(this, areas);
        }

        public void Activate() { Book.ActiveSheet = this; }

        // Host API: makes the range a table (ListObject) named Table1, Table2, ...
        public ListObject AddListObject(Range range)
        {
            var lo = new ListObject(range, "Table" + (_tables.Count + 1));
            _tables.Add(lo);
            return lo;
        }
    }

    internal class Area
    {
        public readonly int R1, C1, R2, C2;

        public Area(int r1, int c1, int r2, int c2) { R1 = r1; C1 = c1; R2 = r2; C2 = c2; }

        public long Count { get { return (long)(R2 - R1 + 1) * (C2 - C1 + 1); } }

        public bool Contains(int r, int c) { return r >= R1 && r <= R2 && c >= C1 && c <= C2; }

        public string Address
        {
            get
            {
                string s = "$" + ColumnName(C1) + "$" + R1;
                return R1 == R2 && C1 == C2 ? s : s + ":$" + ColumnName(C2) + "$" + R2;
            }
        }

        public static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters)
                n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public static string ColumnName(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26)
                s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }
    }

    // A block of cells on one sheet (one or more rectangular areas); rows and columns are 1-based.
    public class Range : IEnumerable<Range>
    {
        internal readonly List<Area> Areas;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) : this(sheet, new List<Area> { new Area(r1, c1, r2, c2) }) { }

        internal Range(Worksheet sheet, List<Area> areas) { Worksheet = sheet; Areas = areas; }

        private Area First { get { return Areas[0]; } }

        public Worksheet Worksheet { get; }
        public int Row { get { return First.R1; } }
        public int Column { get { return First.C1; } }
        public int Count { get { return checked((int)Areas.Sum(a => a.Count)); } }
        public string Address { get { return string.Join(",", Areas.Select(a => a.Address)); } }
        public Range Cells { get { return new Range(Worksheet, Areas); } }

        public object this[int row, int column]
        {
            get { return new Range(Worksheet, First.R1 + row - 1, First.C1 + column - 1, First.R1 + row - 1, First.C1 + column - 1); }
        }

        private bool IsCell { get { return Areas.Count == 1 && First.Count == 1; } }

        private object Stored { get { object v; return Worksheet.Data.TryGetValue((Row, Column), out v) ? v : null; } }

        // A string starting with "=" is a formula; anything else is a constant. Several cells give object[,].
        public object Formula
        {
            get { return IsCell ? (object)(Convert.ToString(Stored) ?? "") : Grid(v => Convert.ToString(v) ?? ""); }
            set { Write(value); }
        }

        // No calculation engine: a formula cell's value is its formula text.
        public object Value
        {
            get { return IsCell ? Stored : Grid(v => v); }
            set { Write(value); }
        }

        public string Text { get { return Convert.ToString(Stored) ?? ""; } }

        // The cells the formula names on the same sheet, directly or through other formulas, as Excel's Precedents.
        public Range Precedents
        {
            get
            {
                var found = new List<(int, int)>();
                var todo = new Queue<string>();
                todo.Enqueue(Convert.ToString(Stored));
                while (todo.Count > 0)
                {
                    string f = todo.Dequeue();
                    if (f == null || !f.StartsWith("="))
                        continue;
                    f = Regex.Replace(f, "\"[^\"]*\"", "");
                    foreach (Match m in Regex.Matches(f, @"(?<![A-Za-z0-9_!.$'])\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?(?![A-Za-z0-9_(!])"))
                    {
                        Area a = Worksheet.Range(m.Value).First;
                        for (int r = a.R1; r <= a.R2; r++)
                            for (int c = a.C1; c <= a.C2; c++)
                                if (!found.Contains((r, c)))
                                {
                                    found.Add((r, c));
                                    object v;
                                    if (Worksheet.Data.TryGetValue((r, c), out v))
                                        todo.Enqueue(Convert.ToString(v));
                                }
                    }
                }
                if (found.Count == 0)
                    throw new COMException("No cells were found.");
                return new Range(Worksheet, found.Select(p => new Area(p.Item1, p.Item2, p.Item1, p.Item2)).ToList());
            }
        }

        // The range becomes the sheet's selection and its first cell the active cell.
        public void Select()
        {
            Worksheet.Activate();
            Worksheet.Selection = this;
            Worksheet.ActiveCell = (Range)this[1, 1];
        }

        // The cell becomes the active cell; outside the current selection it also becomes the selection.
        public void Activate()
        {
            Worksheet.Activate();
            var cell = (Range)this[1, 1];
            if (!Worksheet.Selection.Areas.Any(a => a.Contains(cell.Row, cell.Column)))
                Worksheet.Selection = this;
            Worksheet.ActiveCell = cell;
        }

        public void ClearContents() { Write(null); }

        private void Write(object value)
        {
            foreach (Area a in Areas)
            {
                foreach (var key in Worksheet.Data.Keys.Where(k => a.Contains(k.Item1, k.Item2)).ToList())
                    Worksheet.Data.Remove(key);
                if (value != null && !"".Equals(value))
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            Worksheet.Data[(r, c)] = value;
            }
        }

        private object[,] Grid(Func<object, object> conv)
        {
            var g = new object[First.R2 - First.R1 + 1, First.C2 - First.C1 + 1];
            for (int r = 0; r < g.GetLength(0); r++)
                for (int c = 0; c < g.GetLength(1); c++)
                {
                    object v;
                    Worksheet.Data.TryGetValue((First.R1 + r, First.C1 + c), out v);
                    g[r, c] = conv(v);
                }
            return g;
        }

        // Cell by cell, row by row within each area.
        public IEnumerator<Range> GetEnumerator()
        {
            foreach (Area a in Areas)
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return new Range(Worksheet, r, c, r, c);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ListObject
    {
        internal ListObject(Range range, string name) { Range = range; Name = name; }

        public Range Range { get; }
        public string Name { get; set; }
    }

    public class ListObjects : IEnumerable<ListObject>
    {
        private readonly List<ListObject> _items;

        internal ListObjects(List<ListObject> items) { _items = items; }

        public int Count { get { return _items.Count; } }

        public IEnumerator<ListObject> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    // An interface, as in NetOffice, because a class may not have a member named like itself.
    public interface Name
    {
        string Name { get; set; }
    }

    public class Names : IEnumerable<Name>
    {
        private readonly List<Name> _items;

        internal Names(List<Name> items) { _items = items; }

        public IEnumerator<Name> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
