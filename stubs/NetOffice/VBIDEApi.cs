// Stand-in for NetOffice.VBIDEApi (the VBA editor's object model): an in-memory VBA editor whose modules
// hold lines (1-based, as the editor counts) and whose code pane has a selection that the host sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NetOffice.VBIDEApi.Enums;

namespace NetOffice.VBIDEApi.Enums
{
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2, vbext_ct_MSForm = 3, vbext_ct_Document = 100 }
}

namespace NetOffice.VBIDEApi
{
    public class VBE
    {
        public CodePane ActiveCodePane { get; set; }
        public VBProject ActiveVBProject { get; set; }
        public NetOffice.OfficeApi.CommandBars CommandBars { get; } = new NetOffice.OfficeApi.CommandBars();
        public Windows Windows { get; } = new Windows();
    }

    public class Windows : IEnumerable<Window>
    {
        private readonly List<Window> _items = new List<Window>();

        /// <summary>
        /// ProgId and GuidPosition are ignored and DocObj is kept as given, while the VBE creates
        /// the control named by ProgId and returns it through DocObj.
        /// </summary>
        public Window CreateToolWindow(AddIn AddInInst, string ProgId, string Caption, string GuidPosition, object DocObj)
        {
            var w = new Window(Caption, DocObj);
            _items.Add(w);
            return w;
        }

        public IEnumerator<Window> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Window
    {
        internal Window(string caption, object userControl) { Caption = caption; UserControl = userControl; }

        public string Caption { get; set; }
        public bool Visible { get; set; }
        public object UserControl { get; }
    }

    public class AddIn
    {
        public AddIn(string progId) { ProgId = progId; }

        public string ProgId { get; }
    }

    public class VBProject
    {
        public VBProject(string name = "VBAProject")
        {
            Name = name;
            VBComponents = new VBComponents();
            References = new References();
        }

        public string Name { get; set; }
        public VBComponents VBComponents { get; }
        public References References { get; }
    }

    // The shared state of one component (what the COM object is); VBComponent wrappers point to it.
    internal class ComponentCore
    {
        public string Name;
        public vbext_ComponentType Type;
        public bool Saved = true;
        public VBComponents Owner;
        public CodeModule Module;
        public CodePane Pane;
        public readonly List<string> Lines = new List<string>();
    }

    public class VBComponents : IEnumerable<VBComponent>
    {
        internal readonly List<ComponentCore> Items = new List<ComponentCore>();

        public int Count { get { return Items.Count; } }

        public VBComponent this[object index]
        {
            get
            {
                ComponentCore c = null;
                if (index is int)
                    c = (int)index >= 1 && (int)index <= Items.Count ? Items[(int)index - 1] : null;
                else if (index != null)
                    c = Find(index.ToString());
                if (c == null)
                    throw new COMException("Subscript out of range");
                return new VBComponent(this, c);
            }
        }

        // The editor names a new component with the first free number: Module1, Module2, ...
        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            string sBase = ComponentType == vbext_ComponentType.vbext_ct_StdModule ? "Module"
                : ComponentType == vbext_ComponentType.vbext_ct_ClassModule ? "Class"
                : ComponentType == vbext_ComponentType.vbext_ct_MSForm ? "UserForm" : "Sheet";
            int i = 1;
            while (Find(sBase + i) != null)
                i++;
            return AddNamed(sBase + i, ComponentType);
        }

        internal VBComponent AddNamed(string name, vbext_ComponentType type)
        {
            if (Find(name) != null)
                throw new COMException("Name conflicts with existing module, project, or object library");
            var c = new ComponentCore { Name = name, Type = type, Owner = this };
            c.Module = new CodeModule(c);
            c.Pane = new CodePane(c);
            Items.Add(c);
            return new VBComponent(this, c);
        }


        internal ComponentCore Find(string name)
        {
            return Items.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<VBComponent> GetEnumerator()
        {
            foreach (ComponentCore c in Items.ToArray())
                yield return new VBComponent(this, c);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class VBComponent
    {
        internal readonly ComponentCore Core;

        public VBComponent(object parentObject, object underlyingObject)
        {
            Core = underlyingObject as ComponentCore ?? (underlyingObject as VBComponent)?.Core;
            if (Core == null)
                throw new ArgumentException("underlyingObject is not a VBA component.");
        }

        public object UnderlyingObject { get { return Core; } }
        public vbext_ComponentType Type { get { return Core.Type; } }
        public CodeModule CodeModule { get { return Core.Module; } }
        public CodePane CodePane { get { return Core.Pane; } }

        // Read by the add-in; the host sets it to true to stand for a saved workbook.
        public bool Saved { get { return Core.Saved; } set { Core.Saved = value; } }

        public string Name
        {
            get { return Core.Name; }
            set
            {
                // Any string passes here, even an empty one, while the VBE refuses names that are
                // not valid VBA identifiers.
                ComponentCore other = Core.Owner.Find(value);
                if (other != null && other != Core)
                    throw new COMException("Name conflicts with existing module, project, or object library");
                Core.Name = value;
                Core.Module.Touch();
            }
        }
    }

    public class CodeModule
    {
        private readonly ComponentCore _core;

        internal CodeModule(ComponentCore core) { _core = core; }

        // Raised after every change of the module's lines, so the host can refresh its view.
        public event EventHandler Changed;

        public string Name { get { return _core.Name; } }
        public int CountOfLines { get { return _core.Lines.Count; } }
        public CodePane CodePane { get { return _core.Pane; } }

        public string Lines(int StartLine, int Count)
        {
            if (StartLine < 1 || Count < 0)
                throw new COMException("Invalid procedure call or argument");
            if (StartLine > _core.Lines.Count)
                return "";
            return string.Join("\r\n", _core.Lines.Skip(StartLine - 1).Take(Count));
        }

        public void DeleteLines(int StartLine, int Count = 1)
        {
            if (StartLine < 1 || Count < 0 || StartLine + Count - 1 > _core.Lines.Count)
                throw new COMException("Invalid procedure call or argument");
            _core.Lines.RemoveRange(StartLine - 1, Count);
            Touch();
        }

        public void InsertLines(int Line, string Code)
        {
            if (Line < 1)
                throw new COMException("Invalid procedure call or argument");
            _core.Lines.InsertRange(Math.Min(Line - 1, _core.Lines.Count), Split(Code));
            Touch();
        }

        public void AddFromString(string String)
        {
            _core.Lines.InsertRange(0, Split(String));
            Touch();
        }

        internal void Touch()
        {
            _core.Saved = false;
            // Only this stub raises Changed; the VBIDE CodeModule has no such event.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private static string[] Split(string code) { return Regex.Split(code ?? "", "\r\n|\r|\n"); }
    }

    public class CodePane
    {
        private readonly ComponentCore _core;
        private int _l0, _c0, _l1, _c1;
        private Window _window;

        internal CodePane(ComponentCore core) { _core = core; }

        public CodeModule CodeModule { get { return _core.Module; } }

        /// <summary>
        /// This window never joins VBE.Windows, unlike the VBE's code windows, which appear in that
        /// collection.
        /// </summary>
        public Window Window { get { return _window ?? (_window = new Window(_core.Name + " (Code)", null)); } }

        public void GetSelection(out int StartLine, out int StartColumn, out int EndLine, out int EndColumn)
        {
            StartLine = _l0; StartColumn = _c0; EndLine = _l1; EndColumn = _c1;
        }

        public void SetSelection(int StartLine, int StartColumn, int EndLine, int EndColumn)
        {
            _l0 = StartLine; _c0 = StartColumn; _l1 = EndLine; _c1 = EndColumn;
        }
    }

    public class References : IEnumerable<Reference>
    {
        // A new project refers to these libraries, as in Excel.
        private readonly List<Reference> _items = new List<Reference>
        {
            new Reference("VBA", ""),
            new Reference("Excel", ""),
            new Reference("stdole", ""),
            new Reference("Office", ""),
        };

        public Reference this[object index]
        {
            get
            {
                Reference r = null;
                if (index is int)
                    r = (int)index >= 1 && (int)index <= _items.Count ? _items[(int)index - 1] : null;
                else if (index != null)
                    r = _items.Find(x => string.Equals(x.Name, index.ToString(), StringComparison.OrdinalIgnoreCase));
                if (r == null)
                    throw new COMException("Subscript out of range");
                return r;
            }
        }

        /// <summary>
        /// Major and Minor are ignored and the GUID string itself becomes the name, while the VBE
        /// names the reference after the registered type library.
        /// </summary>
        public Reference AddFromGuid(string Guid, int Major, int Minor) { return Add(new Reference(Guid, "")); }

        public Reference AddFromFile(string FileName)
        {
            // No file is loaded or checked here, while the VBE fails on a missing file and names
            // the reference after the library itself.
            return Add(new Reference(Path.GetFileNameWithoutExtension(FileName), FileName));
        }

        private Reference Add(Reference r)
        {
            if (_items.Exists(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Name conflicts with existing module, project, or object library");
            _items.Add(r);
            return r;
        }

        public IEnumerator<Reference> GetEnumerator() { return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Reference
    {
        internal Reference(string name, string fullPath) { Name = name; FullPath = fullPath; }

        public string Name { get; }
        public string FullPath { get; }

        // A file reference is broken once its file is gone; guid references resolve through the registry here.
        public bool IsBroken { get { return FullPath.Length > 0 && !File.Exists(FullPath); } }
    }
}
