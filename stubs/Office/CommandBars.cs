// Stand-in for Office command bars (Microsoft.Office.Core) and the OLE picture type (stdole),
// written for the GaldeBex add-in's tests and host: the explorer toolbar the add-in builds, with
// Execute() on its controls for a test to act as the user. Not Office.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace stdole
{
    /// <summary>An OLE picture, as command bar buttons take for Picture and Mask.</summary>
    public interface IPictureDisp
    {
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoControlType
    {
        msoControlCustom = 0, msoControlButton = 1, msoControlEdit = 2, msoControlDropdown = 3,
        msoControlComboBox = 4, msoControlPopup = 10
    }

    public enum MsoBarPosition
    {
        msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4,
        msoBarPopup = 5, msoBarMenuBar = 6
    }

    public enum MsoButtonStyle
    {
        msoButtonAutomatic = 0, msoButtonIcon = 1, msoButtonCaption = 2, msoButtonIconAndCaption = 3,
        msoButtonIconAndWrapCaption = 7, msoButtonIconAndCaptionBelow = 11, msoButtonWrapCaption = 14,
        msoButtonIconAndWrapCaptionBelow = 15
    }

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);
    public delegate void _CommandBarComboBoxEvents_ChangeEventHandler(CommandBarComboBox Ctrl);

    /// <summary>The bars of an explorer window, by name or 1-based position.</summary>
    public class CommandBars : IEnumerable
    {
        internal readonly List<CommandBar> List = new List<CommandBar>();
        internal CommandBars() { }

        public int Count { get { return List.Count; } }

        public CommandBar this[object Index]
        {
            get
            {
                string name = Index as string;
                CommandBar bar = name != null
                    ? List.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                    : (Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= List.Count ? List[Convert.ToInt32(Index) - 1] : null);
                if (bar == null) throw new COMException("Invalid procedure call or argument.");
                return bar;
            }
        }

        /// <summary>A new bar; a name already taken is refused, as in Office.</summary>
        public CommandBar Add(object Name = null, object Position = null, object MenuBar = null, object Temporary = null)
        {
            string name = Name as string ?? ("Custom " + (List.Count + 1));
            if (List.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Invalid procedure call or argument.");
            CommandBar bar = new CommandBar(this, name);
            if (Position is MsoBarPosition || Position is int) bar.Position = (MsoBarPosition)Convert.ToInt32(Position);
            List.Add(bar);
            return bar;
        }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }

    public class CommandBar
    {
        private readonly CommandBars _owner;

        internal CommandBar(CommandBars owner, string name)
        {
            _owner = owner;
            Name = name;
            Position = MsoBarPosition.msoBarTop;
            Controls = new CommandBarControls();
        }

        public string Name { get; set; }
        public bool Visible { get; set; }
        public MsoBarPosition Position { get; set; }
        public CommandBarControls Controls { get; private set; }

        public void Delete()
        {
            _owner.List.Remove(this);
        }
    }

    /// <summary>The controls of a bar, 1-based.</summary>
    public class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> _list = new List<CommandBarControl>();
        internal CommandBarControls() { }

        public int Count { get { return _list.Count; } }

        public CommandBarControl this[object Index]
        {
            get
            {
                string caption = Index as string;
                CommandBarControl control = caption != null
                    ? _list.FirstOrDefault(c => string.Equals(c.Caption, caption, StringComparison.OrdinalIgnoreCase))
                    : (Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= _list.Count ? _list[Convert.ToInt32(Index) - 1] : null);
                if (control == null) throw new COMException("Invalid procedure call or argument.");
                return control;
            }
        }

        /// <summary>
        /// A button (the default), or a combo box for msoControlComboBox, msoControlEdit and
        /// msoControlDropdown; placed before the 1-based Before position when given.
        /// </summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            MsoControlType type = Type is MsoControlType || Type is int ? (MsoControlType)Convert.ToInt32(Type) : MsoControlType.msoControlButton;
            CommandBarControl control;
            switch (type)
            {
                case MsoControlType.msoControlButton:
                    control = new CommandBarButton();
                    break;
                case MsoControlType.msoControlComboBox:
                case MsoControlType.msoControlEdit:
                case MsoControlType.msoControlDropdown:
                    control = new CommandBarComboBox();
                    break;
                default:
                    throw new COMException("The stand-in has no command bar control of type " + type + ".");
            }
            if ((Before is int) && (int)Before >= 1 && (int)Before <= _list.Count)
                _list.Insert((int)Before - 1, control);
            else
                _list.Add(control);
            return control;
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    public class CommandBarControl
    {
        internal CommandBarControl()
        {
            Enabled = true;
            Visible = true;
        }

        public string Caption { get; set; }
        public string Tag { get; set; }
        public string TooltipText { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }

        internal void CheckUsable()
        {
            if (!Enabled || !Visible)
                throw new InvalidOperationException("The control '" + Caption + "' is " + (Enabled ? "hidden" : "disabled") + "; a user cannot use it.");
        }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton() { }

        public MsoButtonStyle Style { get; set; }
        public stdole.IPictureDisp Picture { get; set; }
        public stdole.IPictureDisp Mask { get; set; }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>The user clicking the button: raises Click. A disabled or hidden button throws.</summary>
        public void Execute()
        {
            CheckUsable();
            bool cancel = false;
            Microsoft.Office.Interop.Outlook.Raise.Each(Click, "CommandBarButton.Click (" + Caption + ")",
                h => ((_CommandBarButtonEvents_ClickEventHandler)h)(this, ref cancel));
        }
    }

    /// <summary>A combo box; list positions (ListIndex, List) are 1-based, 0 meaning none.</summary>
    public class CommandBarComboBox : CommandBarControl
    {
        private readonly List<string> _list = new List<string>();
        private string _text;

        internal CommandBarComboBox()
        {
            _text = "";
        }

        /// <summary>Setting it (as a test typing) picks the matching entry, if any, for ListIndex.</summary>
        public string Text
        {
            get { return _text; }
            set { _text = value ?? ""; }
        }

        public int ListCount { get { return _list.Count; } }

        public int ListIndex
        {
            get { return _list.IndexOf(_text) + 1; }
            set
            {
                if (value < 0 || value > _list.Count) throw new COMException("Invalid procedure call or argument.");
                _text = value == 0 ? "" : _list[value - 1];
            }
        }

        public event _CommandBarComboBoxEvents_ChangeEventHandler Change;

        /// <summary>The entry at a 1-based position.</summary>
        public string get_List(int Index)
        {
            return _list[Index - 1];
        }

        public void AddItem(string Text, object Index = null)
        {
            if ((Index is int) && (int)Index >= 1 && (int)Index <= _list.Count)
                _list.Insert((int)Index - 1, Text);
            else
                _list.Add(Text);
        }

        /// <summary>Empties the list (the text stays).</summary>
        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>Nothing to do: the stand-in has no keyboard focus.</summary>
        public void SetFocus()
        {
        }

        /// <summary>The user committing the text (Enter or a pick): raises Change. Disabled throws.</summary>
        public void Execute()
        {
            CheckUsable();
            Microsoft.Office.Interop.Outlook.Raise.Each(Change, "CommandBarComboBox.Change (" + Caption + ")",
                h => ((_CommandBarComboBoxEvents_ChangeEventHandler)h)(this));
        }
    }
}
