// Stand-in for NetOffice.OfficeApi (Office command bars and the ribbon interfaces): in-memory command bars
// whose controls keep their state on one shared underlying object, so every wrapper sees the same control.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NetOffice.OfficeApi
{
    public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }

    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5 }

    public enum MsoButtonStyle { msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3 }

    public delegate void CommandBarButton_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    // The shared state of one control (what a COM control object is); wrappers point to it.
    internal class ControlCore
    {
        public MsoControlType Type;
        public string Tag = "", Caption = "", ShortcutText = "";
        public bool Visible = true, Enabled = true, BeginGroup;
        public MsoButtonStyle Style = MsoButtonStyle.msoButtonIcon;
        public CommandBarButton_ClickEventHandler Click;
        public CommandBarControls Owner;
        public CommandBarControls Children;
    }

    public class CommandBars : IEnumerable<CommandBar>
    {
        internal readonly List<CommandBar> Items = new List<CommandBar>();

        public CommandBars()
        {
            // Only these two bars exist here, while the VBE holds many more built-in bars such as
            // Standard and Debug, so looking up any other built-in name gives null.
            Add("Menu Bar", MsoBarPosition.msoBarTop, true, false).Visible = true;
            Add("Code Window", MsoBarPosition.msoBarPopup, false, false);
        }

        public int Count { get { return Items.Count; } }

        public CommandBar this[string name] { get { return Items.Find(b => b.Name == name); } }

        public CommandBar Add(object name, object position, object menuBar, object temporary)
        {
            string sName = IsSet(name) ? name.ToString() : "Custom " + (Items.Count + 1);
            if (this[sName] != null)
                throw new ArgumentException("A command bar named '" + sName + "' already exists.");
            var bar = new CommandBar(this, sName);
            if (IsSet(position))
                bar.Position = (MsoBarPosition)Convert.ToInt32(position);
            Items.Add(bar);
            return bar;
        }

        internal static bool IsSet(object o) { return o != null && o != Type.Missing; }

        public IEnumerator<CommandBar> GetEnumerator() { return Items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CommandBar
    {
        private readonly CommandBars _owner;

        internal CommandBar(CommandBars owner, string name)
        {
            _owner = owner;
            Name = name;
            Controls = new CommandBarControls(this);
        }

        public string Name { get; set; }
        public bool Visible { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public int RowIndex { get; set; }
        public int Width { get; set; } = 200;
        public int Height { get; set; } = 26;
        public MsoBarPosition Position { get; set; } = MsoBarPosition.msoBarTop;
        public int Index { get { return _owner.Items.IndexOf(this) + 1; } }
        public CommandBarControls Controls { get; }

        public CommandBarControl FindControl(object type, object id, object tag)
        {
            // The id argument is ignored here, unlike Office, which also matches a control's Id.
            // Nested popups are always searched here, while Office searches them only when
            // Recursive is true.
            return Controls.Find(type, tag);
        }

        public void Delete() { _owner.Items.Remove(this); }
    }

    public class CommandBarControls : IEnumerable<CommandBarControl>
    {
        internal readonly List<ControlCore> Items = new List<ControlCore>();
        private readonly object _parent;

        internal CommandBarControls(object parent) { _parent = parent; }

        public int Count { get { return Items.Count; } }

        public CommandBarControl this[int index] { get { return Wrap(Items[index - 1]); } }

        /// <summary>
        /// The id, parameter and temporary arguments are ignored, so no built-in control is ever
        /// copied, unlike Office, which adds the built-in control with the given Id.
        /// </summary>
        public CommandBarControl Add(object type, object id, object parameter, object before, object temporary)
        {
            var core = new ControlCore { Owner = this };
            core.Type = CommandBars.IsSet(type) ? (MsoControlType)Convert.ToInt32(type) : MsoControlType.msoControlButton;
            // Any type other than a button becomes a popup here, whereas Office makes types such
            // as msoControlEdit a CommandBarComboBox.
            if (core.Type != MsoControlType.msoControlButton)
                core.Children = new CommandBarControls(core);
            if (CommandBars.IsSet(before))
                Items.Insert(Math.Max(0, Math.Min(Items.Count, Convert.ToInt32(before) - 1)), core);
            else
                Items.Add(core);
            return Wrap(core);
        }

        internal CommandBarControl Wrap(ControlCore core)
        {
            if (core.Type == MsoControlType.msoControlButton)
                return new CommandBarButton(_parent, core);
            return new CommandBarPopup(_parent, core);
        }

        // Depth-first search as Office's FindControl does, popups included.
        internal CommandBarControl Find(object type, object tag)
        {
            foreach (ControlCore c in Items)
            {
                bool bType = !CommandBars.IsSet(type) || Convert.ToInt32(type) == (int)c.Type;
                bool bTag = !CommandBars.IsSet(tag) || c.Tag == tag.ToString();
                if (bType && bTag)
                    return Wrap(c);
                if (c.Children != null)
                {
                    CommandBarControl inner = c.Children.Find(type, tag);
                    if (inner != null)
                        return inner;
                }
            }
            return null;
        }

        public IEnumerator<CommandBarControl> GetEnumerator()
        {
            foreach (ControlCore c in Items.ToArray())
                yield return Wrap(c);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CommandBarControl
    {
        internal readonly ControlCore Core;

        public CommandBarControl(object parentObject, object underlyingObject)
        {
            Core = underlyingObject as ControlCore ?? (underlyingObject as CommandBarControl)?.Core;
            if (Core == null)
                throw new ArgumentException("underlyingObject is not a command bar control.");
        }

        public object UnderlyingObject { get { return Core; } }
        public string Tag { get { return Core.Tag; } set { Core.Tag = value ?? ""; } }
        public string Caption { get { return Core.Caption; } set { Core.Caption = value ?? ""; } }
        public bool Visible { get { return Core.Visible; } set { Core.Visible = value; } }
        public bool Enabled { get { return Core.Enabled; } set { Core.Enabled = value; } }
        public bool BeginGroup { get { return Core.BeginGroup; } set { Core.BeginGroup = value; } }
        public MsoControlType Type { get { return Core.Type; } }
        public int Index { get { return Core.Owner.Items.IndexOf(Core) + 1; } }

        public void Delete() { Core.Owner.Items.Remove(Core); }
    }

    public class CommandBarButton : CommandBarControl
    {
        public CommandBarButton(object parentObject, object underlyingObject) : base(parentObject, underlyingObject) { }

        public string ShortcutText { get { return Core.ShortcutText; } set { Core.ShortcutText = value ?? ""; } }
        public MsoButtonStyle Style { get { return Core.Style; } set { Core.Style = value; } }

        public event CommandBarButton_ClickEventHandler ClickEvent
        {
            add { Core.Click += value; }
            remove { Core.Click -= value; }
        }

        // What a click on the button does: raises ClickEvent (Office skips disabled buttons).
        public void Execute()
        {
            bool bCancel = false;
            if (Core.Enabled && Core.Click != null)
                Core.Click(this, ref bCancel);
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBarPopup(object parentObject, object underlyingObject) : base(parentObject, underlyingObject) { }

        public CommandBarControls Controls { get { return Core.Children; } }
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    // The ribbon object the host hands to the add-in's onLoad; the example host asks getVisible again
    // after every click, so an invalidation needs no work here.
    public class RibbonUI : IRibbonUI
    {
        public void Invalidate() { }
    }

    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
    }
}
