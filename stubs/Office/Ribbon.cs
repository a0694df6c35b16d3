// Stand-in for the VSTO ribbon designer runtime (Microsoft.Office.Tools.Ribbon), written for the
// GaldeBex add-in's tests and host: ribbons and their controls as plain objects, made per
// inspector by the Outlook stand-in, with Perform* methods for a test to act as the user.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Tools.Outlook;
using OL = Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        internal RibbonControlEventArgs(RibbonControl control) { Control = control; }
        public RibbonControl Control { get; private set; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
        internal RibbonUIEventArgs() { }
    }

    public enum RibbonControlIdType { Custom = 0, Office = 1 }

    public class RibbonControlId
    {
        internal RibbonControlId() { }
        public RibbonControlIdType ControlIdType { get; set; }
        public string OfficeId { get; set; }
    }

    /// <summary>Where a group goes: after (or before) a built-in control.</summary>
    public class RibbonPosition
    {
        internal RibbonPosition(string officeId, bool after)
        {
            OfficeId = officeId;
            After = after;
        }

        public string OfficeId { get; private set; }
        public bool After { get; private set; }
    }

    public class RibbonPositionBuilder
    {
        internal RibbonPositionBuilder() { }
        public RibbonPosition AfterOfficeId(string officeId) { return new RibbonPosition(officeId, true); }
    }

    /// <summary>Makes ribbon controls; one per add-in Factory.</summary>
    public class RibbonFactory
    {
        internal RibbonFactory(Factory factory)
        {
            Factory = factory;
            RibbonPosition = new RibbonPositionBuilder();
        }

        internal Factory Factory { get; private set; }
        public RibbonPositionBuilder RibbonPosition { get; private set; }

        public RibbonTab CreateRibbonTab() { return new RibbonTab(); }
        public RibbonGroup CreateRibbonGroup() { return new RibbonGroup(); }
        public RibbonButton CreateRibbonButton() { return new RibbonButton(); }
        public RibbonCheckBox CreateRibbonCheckBox() { return new RibbonCheckBox(); }
        public RibbonComboBox CreateRibbonComboBox() { return new RibbonComboBox(); }
        public RibbonDropDown CreateRibbonDropDown() { return new RibbonDropDown(); }
        public RibbonEditBox CreateRibbonEditBox() { return new RibbonEditBox(); }
        public RibbonLabel CreateRibbonLabel() { return new RibbonLabel(); }
        public RibbonSeparator CreateRibbonSeparator() { return new RibbonSeparator(); }
        public RibbonDropDownItem CreateRibbonDropDownItem() { return new RibbonDropDownItem(); }
    }

    /// <summary>
    /// The base of the add-in's ribbons. When an inspector opens, the Outlook stand-in makes one
    /// of each ribbon class whose RibbonType fits the item, sets Context to the inspector and
    /// raises Load; closing the inspector raises Close.
    /// </summary>
    public abstract class RibbonBase : Component
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            Tabs = new List<RibbonTab>();
        }

        public RibbonFactory Factory { get; private set; }
        public string Name { get; set; }
        /// <summary>The ribbon ids it is for, comma-separated, e.g. "Microsoft.Outlook.Mail.Read".</summary>
        public string RibbonType { get; set; }
        public IList<RibbonTab> Tabs { get; private set; }
        /// <summary>The inspector it was made for (null for one the add-in made itself).</summary>
        public object Context { get; internal set; }

        public event RibbonUIEventHandler Load;
        public event EventHandler Close;

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }

        internal void RaiseLoad()
        {
            OL.Raise.Each(Load, GetType().Name + ".Load", h => ((RibbonUIEventHandler)h)(this, new RibbonUIEventArgs()));
        }

        internal void RaiseClose()
        {
            OL.Raise.Each(Close, GetType().Name + ".Close", h => ((EventHandler)h)(this, EventArgs.Empty));
        }

        /// <summary>
        /// One instance of each concrete ribbon class with a public parameterless constructor in
        /// the assembly whose RibbonType lists ribbonType; the others made are disposed.
        /// </summary>
        internal static List<RibbonBase> CreateFor(Assembly assembly, string ribbonType, object context)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            List<RibbonBase> made = new List<RibbonBase>();
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(RibbonBase).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                RibbonBase ribbon;
                try
                {
                    ribbon = (RibbonBase)Activator.CreateInstance(type);
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine("[Outlook stand-in] ribbon " + type.Name + " could not be made: " + ex.InnerException);
                    continue;
                }
                bool fits = (ribbon.RibbonType ?? "").Split(',').Any(t => t.Trim() == ribbonType);
                if (fits)
                {
                    ribbon.Context = context;
                    made.Add(ribbon);
                }
                else
                {
                    ribbon.Dispose();
                }
            }
            return made;
        }
    }

    /// <summary>The base of the add-in's ThisRibbonCollection.</summary>
    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            _factory = factory;
        }

        /// <summary>The ribbon of that class in the most recently opened inspector that has one, or null.</summary>
        protected T GetRibbon<T>() where T : RibbonBase
        {
            foreach (OL.Inspector inspector in _factory.Factory.Application.Inspectors.List.AsEnumerable().Reverse())
                foreach (RibbonBase ribbon in inspector.RibbonList)
                    if (ribbon is T) return (T)ribbon;
            return null;
        }
    }

    public abstract class RibbonComponent
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public class RibbonTab : RibbonComponent
    {
        internal RibbonTab()
        {
            ControlId = new RibbonControlId();
            Groups = new List<RibbonGroup>();
        }

        public string Label { get; set; }
        public RibbonControlId ControlId { get; private set; }
        public IList<RibbonGroup> Groups { get; private set; }
    }

    public class RibbonGroup : RibbonComponent
    {
        internal RibbonGroup()
        {
            Items = new List<RibbonControl>();
        }

        public string Label { get; set; }
        public RibbonPosition Position { get; set; }
        public IList<RibbonControl> Items { get; private set; }
    }

    public class RibbonDropDownItem : RibbonComponent
    {
        internal RibbonDropDownItem() { }
        public string Label { get; set; }
    }

    /// <summary>What the add-in's ribbon controls share.</summary>
    public abstract class RibbonControl : RibbonComponent
    {
        internal RibbonControl()
        {
            Enabled = true;
            Visible = true;
        }

        public string Label { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public Image Image { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowLabel { get; set; }

        /// <summary>A user cannot use a disabled or hidden control.</summary>
        internal void CheckUsable()
        {
            if (!Enabled || !Visible)
                throw new InvalidOperationException("The ribbon control '" + Name + "' is " + (Enabled ? "hidden" : "disabled") + "; a user cannot use it.");
        }

        internal void RaiseEvent(RibbonControlEventHandler handlers, string what)
        {
            OL.Raise.Each(handlers, Name + "." + what, h => ((RibbonControlEventHandler)h)(this, new RibbonControlEventArgs(this)));
        }
    }

    public class RibbonButton : RibbonControl
    {
        internal RibbonButton() { }

        public event RibbonControlEventHandler Click;

        /// <summary>The user clicking the button.</summary>
        public void PerformClick()
        {
            CheckUsable();
            RaiseEvent(Click, "Click");
        }
    }

    public class RibbonCheckBox : RibbonControl
    {
        internal RibbonCheckBox() { }

        public bool Checked { get; set; }
        public event RibbonControlEventHandler Click;

        /// <summary>The user clicking the box: Checked toggles, then Click.</summary>
        public void PerformClick()
        {
            CheckUsable();
            Checked = !Checked;
            RaiseEvent(Click, "Click");
        }
    }

    public class RibbonComboBox : RibbonControl
    {
        internal RibbonComboBox()
        {
            Items = new List<RibbonDropDownItem>();
        }

        public string Text { get; set; }
        public IList<RibbonDropDownItem> Items { get; private set; }
        public event RibbonControlEventHandler TextChanged;

        /// <summary>The user typing (or picking) text and committing it: Text is set, then TextChanged.</summary>
        public void PerformTextChanged(string text)
        {
            CheckUsable();
            Text = text;
            RaiseEvent(TextChanged, "TextChanged");
        }
    }

    public class RibbonEditBox : RibbonControl
    {
        internal RibbonEditBox() { }

        public string Text { get; set; }
        public event RibbonControlEventHandler TextChanged;

        /// <summary>The user typing text and committing it: Text is set, then TextChanged.</summary>
        public void PerformTextChanged(string text)
        {
            CheckUsable();
            Text = text;
            RaiseEvent(TextChanged, "TextChanged");
        }
    }

    public class RibbonDropDown : RibbonControl
    {
        private int _selectedIndex;

        internal RibbonDropDown()
        {
            Items = new List<RibbonDropDownItem>();
        }

        public IList<RibbonDropDownItem> Items { get; private set; }

        /// <summary>0-based; the first item is selected until another is.</summary>
        public int SelectedItemIndex
        {
            get { return Items.Count == 0 ? 0 : Math.Min(_selectedIndex, Items.Count - 1); }
            set
            {
                if (value < 0 || (Items.Count > 0 && value >= Items.Count)) throw new ArgumentOutOfRangeException("value");
                _selectedIndex = value;
            }
        }

        public RibbonDropDownItem SelectedItem
        {
            get { return Items.Count == 0 ? null : Items[SelectedItemIndex]; }
            set
            {
                int index = Items.IndexOf(value);
                if (index < 0) throw new ArgumentException("The item is not in the drop-down.");
                _selectedIndex = index;
            }
        }

        public event RibbonControlEventHandler SelectionChanged;

        /// <summary>The user picking the item at a 0-based index: it is selected, then SelectionChanged.</summary>
        public void PerformSelect(int index)
        {
            CheckUsable();
            SelectedItem = Items[index];
            RaiseEvent(SelectionChanged, "SelectionChanged");
        }
    }

    public class RibbonLabel : RibbonControl
    {
        internal RibbonLabel() { }
    }

    public class RibbonSeparator : RibbonControl
    {
        internal RibbonSeparator() { }
    }
}
