// Stand-in for Microsoft Outlook's object model (Microsoft.Office.Interop.Outlook): the
// application, its store, folders, explorers and inspectors. Written for the GaldeBex add-in's
// tests and host; only what the add-in uses, doing the work in memory. Not Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2 }

    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6,
        olFolderCalendar = 9, olFolderContacts = 10, olFolderDrafts = 16
    }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_BeforeFolderSwitchEventHandler(object NewFolder, ref bool Cancel);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void MAPIFolderEvents_12_BeforeItemMoveEventHandler(object Item, MAPIFolder MoveTo, ref bool Cancel);
    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface MAPIFolderEvents_12_Event
    {
        event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
    }

    /// <summary>Calls each handler on its own; what a handler throws stops here, as in Outlook.</summary>
    internal static class Raise
    {
        internal static void Each(Delegate handlers, string what, Action<Delegate> call)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    call(handler);
                }
                catch (System.Exception ex)
                {
                    Console.Error.WriteLine("[Outlook stand-in] an add-in handler of " + what + " threw: " + ex);
                }
            }
        }
    }

    /// <summary>
    /// The Outlook application: a fresh in-memory store for one user, one explorer on the Inbox.
    /// </summary>
    public class Application
    {
        private readonly NameSpace _session;
        private long _lastId;
        /// <summary>Guards the folders' contents (the add-in moves mail from a timer thread).</summary>
        internal readonly object Sync = new object();
        internal readonly List<OutlookAddInBase> AddIns = new List<OutlookAddInBase>();

        public Application() : this("Outlook User", "user@example.com") { }

        /// <summary>A store whose current user has this display name and SMTP address.</summary>
        public Application(string userName, string userAddress)
        {
            _session = new NameSpace(this, userName, userAddress);
            Inspectors = new Inspectors();
            Explorers = new Explorers();
            Explorers.List.Add(new Explorer(this, _session.GetDefaultFolder(OlDefaultFolders.olFolderInbox)));
        }

        public NameSpace Session { get { return _session; } }
        public Explorers Explorers { get; private set; }
        public Inspectors Inspectors { get; private set; }

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;

        public NameSpace GetNamespace(string Type)
        {
            return _session;
        }

        public Explorer ActiveExplorer()
        {
            return Explorers.Count > 0 ? Explorers[1] : null;
        }

        /// <summary>A new, unsaved item; its first Save files it in the default folder of its kind.</summary>
        public dynamic CreateItem(OlItemType ItemType)
        {
            switch (ItemType)
            {
                case OlItemType.olMailItem: return new MailItem(this);
                case OlItemType.olAppointmentItem: return new AppointmentItem(this);
                case OlItemType.olContactItem: return new ContactItem(this);
                default: throw new COMException("The stand-in cannot create items of type " + ItemType + ".");
            }
        }

        /// <summary>
        /// Host/test hook, new mail arriving: the mail is marked received (sent, unread, received
        /// now by the current user), filed in the Inbox (raising ItemAdd), then NewMailEx is raised
        /// with its EntryID.
        /// </summary>
        public MailItem DeliverMail(MailItem mail)
        {
            if (mail.Folder != null) throw new InvalidOperationException("Only a new, unsaved mail can be delivered.");
            DateTime now = DateTime.Now;
            mail.MarkReceived(now, _session.CurrentUser.Name);
            _session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).FileItem(mail);
            RaiseNewMailEx(mail.EntryID);
            return mail;
        }

        /// <summary>
        /// Host/test hook, a meeting request arriving from another organizer: the appointment is
        /// marked received and tentative and filed in the Calendar; a MeetingItem for it is filed
        /// in the Inbox; then NewMailEx is raised with the meeting item's EntryID.
        /// </summary>
        public MeetingItem DeliverMeeting(AppointmentItem appointment)
        {
            if (appointment.Organizer == _session.CurrentUser.Name)
                throw new InvalidOperationException("Set the appointment's Organizer to someone else first.");
            appointment.MeetingStatus = OlMeetingStatus.olMeetingReceived;
            appointment.BusyStatus = OlBusyStatus.olTentative;
            if (appointment.Folder == null)
                _session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).FileItem(appointment);
            MeetingItem meeting = new MeetingItem(this, appointment);
            meeting.Subject = appointment.Subject;
            meeting.UnRead = true;
            meeting.ReceivedTime = DateTime.Now;
            _session.GetDefaultFolder(OlDefaultFolders.olFolderInbox).FileItem(meeting);
            RaiseNewMailEx(meeting.EntryID);
            return meeting;
        }

        internal string NewId()
        {
            long id = System.Threading.Interlocked.Increment(ref _lastId);
            return "00000000" + "5A3C1E00" + id.ToString("X16");
        }

        internal bool RaiseItemSend(object item)
        {
            bool cancel = false;
            Raise.Each(ItemSend, "Application.ItemSend", h => ((ApplicationEvents_11_ItemSendEventHandler)h)(item, ref cancel));
            return cancel;
        }

        private void RaiseNewMailEx(string entryIds)
        {
            Raise.Each(NewMailEx, "Application.NewMailEx", h => ((ApplicationEvents_11_NewMailExEventHandler)h)(entryIds));
        }

        /// <summary>Opens an inspector on the item (or returns the one already open).</summary>
        internal Inspector OpenInspector(OutlookItem item)
        {
            foreach (Inspector open in Inspectors.List)
                if (open.Item == item) return open;

            Inspector inspector = new Inspector(this, item);
            Inspectors.List.Add(inspector);
            string ribbonType = item.RibbonType;
            foreach (OutlookAddInBase addIn in AddIns.ToArray())
                inspector.RibbonList.AddRange(RibbonBase.CreateFor(addIn.GetType().Assembly, ribbonType, inspector));
            foreach (RibbonBase ribbon in inspector.RibbonList)
                ribbon.RaiseLoad();
            return inspector;
        }

        internal Inspector FindInspector(OutlookItem item)
        {
            return Inspectors.List.FirstOrDefault(i => i.Item == item);
        }
    }

    /// <summary>The MAPI session: the current user and the default folders.</summary>
    public class NameSpace
    {
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaults = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal NameSpace(Application app, string userName, string userAddress)
        {
            Application = app;
            CurrentUser = new Recipient(userName, userAddress);
            Folders = new Folders(app, this);
            MAPIFolder root = Folders.Add(userAddress, OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderInbox] = root.Folders.Add("Inbox", OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderOutbox] = root.Folders.Add("Outbox", OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderDrafts] = root.Folders.Add("Drafts", OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderSentMail] = root.Folders.Add("Sent Items", OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderDeletedItems] = root.Folders.Add("Deleted Items", OlItemType.olMailItem);
            _defaults[OlDefaultFolders.olFolderCalendar] = root.Folders.Add("Calendar", OlItemType.olAppointmentItem);
            _defaults[OlDefaultFolders.olFolderContacts] = root.Folders.Add("Contacts", OlItemType.olContactItem);
        }

        public Application Application { get; private set; }
        public Recipient CurrentUser { get; private set; }
        /// <summary>The store's root folder; the default folders are its subfolders.</summary>
        public Folders Folders { get; private set; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            MAPIFolder folder;
            if (!_defaults.TryGetValue(FolderType, out folder))
                throw new COMException("The stand-in has no default folder " + FolderType + ".");
            return folder;
        }

        /// <summary>A recipient for a name or address; a contact's name resolves to its e-mail.</summary>
        public Recipient CreateRecipient(string RecipientName)
        {
            return Recipient.For(Application, RecipientName, 1);
        }

        internal MAPIFolder DefaultFolderFor(OutlookItem item)
        {
            if (item is AppointmentItem) return GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            if (item is ContactItem) return GetDefaultFolder(OlDefaultFolders.olFolderContacts);
            if (item is MeetingItem) return GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            return GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
        }
    }

    /// <summary>The store a folder lives in (there is one).</summary>
    public class Store
    {
        internal Store(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
    }

    /// <summary>A folder of the store. Every folder is in fact a <see cref="Folder"/>.</summary>
    public class MAPIFolder : MAPIFolderEvents_12_Event
    {
        internal readonly List<OutlookItem> Contents = new List<OutlookItem>();
        private readonly object _parent;

        internal MAPIFolder(Application app, string name, OlItemType type, object parent)
        {
            Application = app;
            Name = name;
            DefaultItemType = type;
            _parent = parent;
            EntryID = app.NewId();
            Folders = new Folders(app, this);
            Items = new Items(this, null);
            MAPIFolder parentFolder = parent as MAPIFolder;
            FolderPath = (parentFolder != null ? parentFolder.FolderPath : "\\") + "\\" + name;
            Store = parentFolder != null ? parentFolder.Store : new Store(name);
        }

        public Application Application { get; private set; }
        public string Name { get; private set; }
        public string EntryID { get; private set; }
        public OlItemType DefaultItemType { get; private set; }
        public string FolderPath { get; private set; }
        public Store Store { get; private set; }
        /// <summary>The parent folder, or the NameSpace for the root.</summary>
        public dynamic Parent { get { return _parent; } }
        public Folders Folders { get; private set; }
        /// <summary>The folder's items; always the same object, so handlers stay attached.</summary>
        public Items Items { get; private set; }

        public int UnReadItemCount
        {
            get { return Items.Snapshot().Count(i => i.IsUnRead); }
        }

        public event MAPIFolderEvents_12_BeforeItemMoveEventHandler BeforeItemMove;

        /// <summary>Raises BeforeItemMove; true when a handler cancelled.</summary>
        internal bool RaiseBeforeItemMove(OutlookItem item, MAPIFolder moveTo)
        {
            bool cancel = false;
            Raise.Each(BeforeItemMove, Name + ".BeforeItemMove", h => ((MAPIFolderEvents_12_BeforeItemMoveEventHandler)h)(item, moveTo, ref cancel));
            return cancel;
        }

        /// <summary>Files an item here (new or moved in) and raises ItemAdd.</summary>
        internal void FileItem(OutlookItem item)
        {
            if (item.EntryID == null) item.EntryID = Application.NewId();
            lock (Application.Sync)
            {
                item.Folder = this;
                Contents.Add(item);
            }
            Items.RaiseItemAdd(item);
        }

        /// <summary>Takes an item out.</summary>
        internal void UnfileItem(OutlookItem item)
        {
            lock (Application.Sync)
            {
                Contents.Remove(item);
                item.Folder = null;
            }
        }
    }

    public sealed class Folder : MAPIFolder
    {
        internal Folder(Application app, string name, OlItemType type, object parent) : base(app, name, type, parent) { }
    }

    /// <summary>The subfolders of a folder (or the root folders of the NameSpace).</summary>
    public class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> _list = new List<MAPIFolder>();
        private readonly Application _app;
        private readonly object _owner;

        internal Folders(Application app, object owner)
        {
            _app = app;
            _owner = owner;
        }

        public int Count { get { return _list.Count; } }

        /// <summary>By 1-based position or by name (case-insensitive).</summary>
        public MAPIFolder this[object Index]
        {
            get
            {
                string name = Index as string;
                MAPIFolder found = name != null
                    ? _list.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                    : (Convert.ToInt32(Index) >= 1 && Convert.ToInt32(Index) <= _list.Count ? _list[Convert.ToInt32(Index) - 1] : null);
                if (found == null) throw new COMException("The attempted operation failed. An object could not be found.");
                return found;
            }
        }

        /// <summary>
        /// A new subfolder. Type is an OlDefaultFolders value (calendar, contacts, mail kinds);
        /// without it the folder takes its parent's item type. A name already there is refused.
        /// </summary>
        public MAPIFolder Add(string Name, object Type = null)
        {
            if (_list.Any(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new COMException("Cannot create the folder. A folder named '" + Name + "' already exists.");
            MAPIFolder parent = _owner as MAPIFolder;
            OlItemType type = parent != null ? parent.DefaultItemType : OlItemType.olMailItem;
            if (Type is OlItemType) type = (OlItemType)Type;
            else if (Type is OlDefaultFolders || Type is int)
            {
                OlDefaultFolders kind = (OlDefaultFolders)Convert.ToInt32(Type);
                type = kind == OlDefaultFolders.olFolderCalendar ? OlItemType.olAppointmentItem
                     : kind == OlDefaultFolders.olFolderContacts ? OlItemType.olContactItem
                     : OlItemType.olMailItem;
            }
            Folder folder = new Folder(_app, Name, type, _owner);
            _list.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// A folder's items (live, raising ItemAdd/ItemChange) or the result of Restrict
    /// (a fixed list). Indexes are 1-based.
    /// </summary>
    public class Items : IEnumerable
    {
        private readonly MAPIFolder _folder;
        private readonly List<OutlookItem> _fixed;
        private string _findFilter;
        private int _findPosition;

        internal Items(MAPIFolder folder, List<OutlookItem> fixedList)
        {
            _folder = folder;
            _fixed = fixedList;
        }

        internal List<OutlookItem> Snapshot()
        {
            if (_fixed != null) return _fixed.ToList();
            lock (_folder.Application.Sync) return _folder.Contents.ToList();
        }

        public int Count { get { return Snapshot().Count; } }

        public dynamic this[object Index]
        {
            get
            {
                List<OutlookItem> list = Snapshot();
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > list.Count) throw new COMException("Array index out of bounds.");
                return list[i - 1];
            }
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        public event ItemsEvents_ItemChangeEventHandler ItemChange;

        /// <summary>
        /// A new, unsaved item of the folder's kind (or of the OlItemType given); its first Save
        /// files it in this folder.
        /// </summary>
        public dynamic Add(object Type = null)
        {
            OutlookItem item = (OutlookItem)_folder.Application.CreateItem(Type is OlItemType ? (OlItemType)Type : _folder.DefaultItemType);
            item.SaveFolder = _folder;
            return item;
        }

        /// <summary>The first item matching the filter, or null; FindNext goes on from it.</summary>
        public dynamic Find(string Filter)
        {
            _findFilter = Filter;
            _findPosition = 0;
            return FindNext();
        }

        public dynamic FindNext()
        {
            if (_findFilter == null) return null;
            Func<OutlookItem, bool> match = Outlook.Filter.Parse(_findFilter);
            List<OutlookItem> list = Snapshot();
            for (int i = _findPosition; i < list.Count; i++)
            {
                if (match(list[i]))
                {
                    _findPosition = i + 1;
                    return list[i];
                }
            }
            _findPosition = list.Count;
            return null;
        }

        /// <summary>The items matching the filter, as a new collection.</summary>
        public Items Restrict(string Filter)
        {
            Func<OutlookItem, bool> match = Outlook.Filter.Parse(Filter);
            return new Items(_folder, Snapshot().Where(match).ToList());
        }

        public IEnumerator GetEnumerator()
        {
            return Snapshot().GetEnumerator();
        }

        internal void RaiseItemAdd(object item)
        {
            Raise.Each(ItemAdd, _folder.Name + " Items.ItemAdd", h => ((ItemsEvents_ItemAddEventHandler)h)(item));
        }

        internal void RaiseItemChange(object item)
        {
            Raise.Each(ItemChange, _folder.Name + " Items.ItemChange", h => ((ItemsEvents_ItemChangeEventHandler)h)(item));
        }
    }

    /// <summary>The main window: current folder, selection and command bars.</summary>
    public class Explorer
    {
        private MAPIFolder _currentFolder;
        private readonly List<OutlookItem> _selection = new List<OutlookItem>();

        internal Explorer(Application app, MAPIFolder folder)
        {
            Application = app;
            _currentFolder = folder;
            CommandBars = new Microsoft.Office.Core.CommandBars();
        }

        public Application Application { get; private set; }
        public NameSpace Session { get { return Application.Session; } }
        public Microsoft.Office.Core.CommandBars CommandBars { get; private set; }

        /// <summary>
        /// Setting it is the user picking another folder: BeforeFolderSwitch (cancellable), then the
        /// switch (the selection is cleared), then FolderSwitch.
        /// </summary>
        public MAPIFolder CurrentFolder
        {
            get { return _currentFolder; }
            set
            {
                bool cancel = false;
                Raise.Each(BeforeFolderSwitch, "Explorer.BeforeFolderSwitch", h => ((ExplorerEvents_10_BeforeFolderSwitchEventHandler)h)(value, ref cancel));
                if (cancel) return;
                _currentFolder = value;
                _selection.Clear();
                Raise.Each(FolderSwitch, "Explorer.FolderSwitch", h => ((ExplorerEvents_10_FolderSwitchEventHandler)h)());
            }
        }

        /// <summary>The items selected now (a fixed copy).</summary>
        public Selection Selection { get { return new Selection(_selection.ToList()); } }

        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public event ExplorerEvents_10_BeforeFolderSwitchEventHandler BeforeFolderSwitch;

        /// <summary>Adds an item of the current folder to the selection, as a user's click does.</summary>
        public void AddToSelection(object Item)
        {
            OutlookItem item = Item as OutlookItem;
            if (item == null || item.Folder != _currentFolder)
                throw new COMException("The item is not in the folder shown in the explorer.");
            if (!_selection.Contains(item)) _selection.Add(item);
        }

        public void ClearSelection()
        {
            _selection.Clear();
        }
    }

    public class Explorers : IEnumerable
    {
        internal readonly List<Explorer> List = new List<Explorer>();
        internal Explorers() { }

        public int Count { get { return List.Count; } }
        public Explorer this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }

    /// <summary>The selected items of an explorer, 1-based.</summary>
    public class Selection : IEnumerable
    {
        private readonly List<OutlookItem> _items;
        internal Selection(List<OutlookItem> items) { _items = items; }

        public int Count { get { return _items.Count; } }

        public dynamic this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > _items.Count) throw new COMException("Array index out of bounds.");
                return _items[i - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    /// <summary>
    /// An item's window, opened by Display. It holds the add-ins' ribbons made for the item.
    /// </summary>
    public class Inspector : InspectorEvents_10_Event
    {
        internal readonly OutlookItem Item;
        internal readonly List<RibbonBase> RibbonList = new List<RibbonBase>();
        private InspectorEvents_10_CloseEventHandler _close;

        internal Inspector(Application app, OutlookItem item)
        {
            Application = app;
            Item = item;
        }

        public Application Application { get; private set; }
        public dynamic CurrentItem { get { return Item; } }

        /// <summary>Test hook: the add-ins' ribbon instances made for this inspector.</summary>
        public IList<RibbonBase> Ribbons { get { return RibbonList.AsReadOnly(); } }

        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close
        {
            add { _close += value; }
            remove { _close -= value; }
        }

        /// <summary>
        /// Closes the window, saving the item for olSave and olPromptForSave (the user says yes),
        /// then raises the inspector's Close and each ribbon's Close.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            if (!Application.Inspectors.List.Contains(this)) return;
            if (SaveMode != OlInspectorClose.olDiscard) Item.Save();
            Application.Inspectors.List.Remove(this);
            Raise.Each(_close, "Inspector.Close", h => ((InspectorEvents_10_CloseEventHandler)h)());
            foreach (RibbonBase ribbon in RibbonList)
            {
                ribbon.RaiseClose();
                ribbon.Dispose();
            }
        }
    }

    public class Inspectors : IEnumerable
    {
        internal readonly List<Inspector> List = new List<Inspector>();
        internal Inspectors() { }

        public int Count { get { return List.Count; } }
        public Inspector this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return List.ToList().GetEnumerator();
        }
    }
}
