// Stand-in for Microsoft Outlook's items (Microsoft.Office.Interop.Outlook): mail, appointments,
// meeting requests, contacts and their user properties, attachments, recipients and recurrence.
// Written for the GaldeBex add-in's tests and host; only what the add-in uses. Not Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlUserPropertyType
    {
        olOutlookInternal = 0, olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6, olDuration = 7,
        olKeywords = 11, olPercent = 12, olCurrency = 14, olFormula = 18, olCombination = 19, olInteger = 20
    }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlDisplayType { olUser = 0, olDistList = 1, olForum = 2, olAgent = 3, olOrganization = 4, olPrivateDistList = 5, olRemoteUser = 6 }
    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
    public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }
    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
    public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }
    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }

    [Flags]
    public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ForwardEventHandler(object Forward, ref bool Cancel);

    /// <summary>A mail item's events; reach them by casting, as the names clash with its methods.</summary>
    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_ReplyEventHandler Reply;
        event ItemEvents_10_ReplyAllEventHandler ReplyAll;
        event ItemEvents_10_ForwardEventHandler Forward;
    }

    /// <summary>
    /// What every item of the stand-in's store shares. An item is unsaved (no EntryID, no folder)
    /// until its first Save, which files it in the default folder of its kind and raises ItemAdd.
    /// </summary>
    public abstract class OutlookItem
    {
        internal static readonly DateTime None = new DateTime(4501, 1, 1);
        internal readonly Application App;
        internal MAPIFolder Folder;
        /// <summary>Where the first Save files the item, when not the default folder of its kind.</summary>
        internal MAPIFolder SaveFolder;

        internal OutlookItem(Application app)
        {
            App = app;
            CreationTime = LastModificationTime = DateTime.Now;
            UserProperties = new UserProperties();
            Attachments = new Attachments(this);
            PropertyAccessor = new PropertyAccessor();
        }

        public Application Application { get { return App; } }
        /// <summary>Null until the item is first saved.</summary>
        public string EntryID { get; internal set; }
        public string Subject { get; set; }
        public virtual string Body { get; set; }
        public string Categories { get; set; }
        public OlSensitivity Sensitivity { get; set; }
        public DateTime CreationTime { get; private set; }
        public DateTime LastModificationTime { get; private set; }
        public UserProperties UserProperties { get; private set; }
        public Attachments Attachments { get; private set; }
        public PropertyAccessor PropertyAccessor { get; private set; }

        /// <summary>The folder holding the item (for an unsaved one, where Save will put it).</summary>
        public dynamic Parent { get { return Folder ?? SaveFolder ?? App.Session.DefaultFolderFor(this); } }

        internal virtual bool IsUnRead { get { return false; } }
        internal virtual void MarkRead() { }
        internal abstract string RibbonType { get; }

        /// <summary>First save files the item (ItemAdd); later saves raise ItemChange.</summary>
        public void Save()
        {
            LastModificationTime = DateTime.Now;
            if (Folder == null)
                (SaveFolder ?? App.Session.DefaultFolderFor(this)).FileItem(this);
            else
                Folder.Items.RaiseItemChange(this);
        }

        /// <summary>
        /// Raises the folder's BeforeItemMove (to Deleted Items, or null when already there), which
        /// may cancel; then moves it to Deleted Items, or removes it for good from Deleted Items.
        /// </summary>
        public void Delete()
        {
            Inspector inspector = App.FindInspector(this);
            if (Folder == null)
            {
                if (inspector != null) inspector.Close(OlInspectorClose.olDiscard);
                return;
            }
            MAPIFolder deleted = App.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            bool permanent = Folder == deleted;
            if (Folder.RaiseBeforeItemMove(this, permanent ? null : deleted)) return;
            if (inspector != null) inspector.Close(OlInspectorClose.olDiscard);
            if (permanent)
                Folder.UnfileItem(this);
            else
                MoveTo(deleted);
        }

        /// <summary>Moves the item (ItemAdd on the target) and returns it.</summary>
        public dynamic Move(MAPIFolder DestFldr)
        {
            if (DestFldr == null) throw new COMException("The destination folder is missing.");
            MoveTo(DestFldr);
            return this;
        }

        internal void MoveTo(MAPIFolder dest)
        {
            if (Folder == dest) return;
            if (Folder != null) Folder.UnfileItem(this);
            LastModificationTime = DateTime.Now;
            dest.FileItem(this);
        }

        /// <summary>
        /// Opens the item in an inspector (the user opening it: mail is marked read); the
        /// add-ins' ribbons for it load.
        /// </summary>
        public void Display(object Modal = null)
        {
            // Modal is ignored and Display returns at once, after opening the inspector; in
            // Outlook, Display(true) does not return until the user closes the item's window.
            MarkRead();
            App.OpenInspector(this);
        }

        /// <summary>Closes the item's inspector, if open; olSave saves either way.</summary>
        public void Close(OlInspectorClose SaveMode)
        {
            Inspector inspector = App.FindInspector(this);
            if (inspector != null) inspector.Close(SaveMode);
            else if (SaveMode == OlInspectorClose.olSave) Save();
        }
    }

    public class MailItem : OutlookItem, ItemEvents_10_Event
    {
        private string _body;
        private string _html;
        private ItemEvents_10_ReplyEventHandler _reply;
        private ItemEvents_10_ReplyAllEventHandler _replyAll;
        private ItemEvents_10_ForwardEventHandler _forward;

        internal MailItem(Application app) : base(app)
        {
            Recipients = new Recipients(app);
            ReceivedTime = CreationTime;
            SentOn = None;
        }

        /// <summary>Plain text; made from HTMLBody when only that is set.</summary>
        public override string Body
        {
            get { return _body ?? HtmlToText(_html); }
            set { _body = value; _html = null; }
        }

        /// <summary>HTML; made from Body when only that is set.</summary>
        public string HTMLBody
        {
            get { return _html ?? TextToHtml(_body); }
            set { _html = value; _body = null; }
        }

        public Recipients Recipients { get; private set; }
        /// <summary>The To recipients' names, "; "-separated; setting it replaces them.</summary>
        public string To { get { return Recipients.Names(OlMailRecipientType.olTo); } set { Recipients.Replace(OlMailRecipientType.olTo, value); } }

        /// <summary>Settable by a test for mail it delivers; Send sets the current user.</summary>
        public string SenderName { get; set; }
        /// <summary>Settable by a test for mail it delivers; Send sets the current user.</summary>
        public string SenderEmailAddress { get; set; }

        public AddressEntry Sender
        {
            get { return SenderEmailAddress == null ? null : new AddressEntry(SenderName ?? SenderEmailAddress, SenderEmailAddress); }
        }

        /// <summary>True for received mail and for mail the user has sent.</summary>
        public bool Sent { get; private set; }
        public DateTime SentOn { get; private set; }
        public DateTime ReceivedTime { get; private set; }
        /// <summary>The current user's name on received mail; null on mail the user wrote.</summary>
        public string ReceivedByName { get; private set; }
        public bool UnRead { get; set; }
        public MAPIFolder SaveSentMessageFolder { get; set; }

        internal override bool IsUnRead { get { return UnRead; } }
        internal override void MarkRead() { UnRead = false; }
        internal override string RibbonType { get { return Sent ? "Microsoft.Outlook.Mail.Read" : "Microsoft.Outlook.Mail.Compose"; } }

        event ItemEvents_10_ReplyEventHandler ItemEvents_10_Event.Reply { add { _reply += value; } remove { _reply -= value; } }
        event ItemEvents_10_ReplyAllEventHandler ItemEvents_10_Event.ReplyAll { add { _replyAll += value; } remove { _replyAll -= value; } }
        event ItemEvents_10_ForwardEventHandler ItemEvents_10_Event.Forward { add { _forward += value; } remove { _forward -= value; } }

        internal void MarkReceived(DateTime when, string receivedBy)
        {
            Sent = true;
            UnRead = true;
            ReceivedTime = when;
            if (SentOn == None) SentOn = when;
            ReceivedByName = receivedBy;
        }

        /// <summary>
        /// Application.ItemSend (cancellable), then the mail is sent: its inspector closes, it is
        /// marked sent by the current user and filed in SaveSentMessageFolder or Sent Items.
        /// </summary>
        public void Send()
        {
            if (Sent) throw new COMException("The item has already been sent.");
            if (Recipients.Count == 0) throw new COMException("There must be at least one name or contact group in the To, Cc, or Bcc box.");
            if (App.RaiseItemSend(this)) return;
            Inspector inspector = App.FindInspector(this);
            if (inspector != null) inspector.Close(OlInspectorClose.olDiscard);
            DateTime now = DateTime.Now;
            Sent = true;
            SentOn = ReceivedTime = now;
            SenderName = App.Session.CurrentUser.Name;
            SenderEmailAddress = App.Session.CurrentUser.Address;
            MoveTo(SaveSentMessageFolder ?? App.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail));
        }

        /// <summary>A new mail to the sender; the Reply event may cancel it (null is returned).</summary>
        public MailItem Reply()
        {
            MailItem response = Respond("RE: ", false);
            bool cancel = false;
            Raise.Each(_reply, "MailItem.Reply", h => ((ItemEvents_10_ReplyEventHandler)h)(response, ref cancel));
            return cancel ? null : response;
        }

        /// <summary>A new mail to the sender and the other recipients; ReplyAll may cancel it.</summary>
        public MailItem ReplyAll()
        {
            MailItem response = Respond("RE: ", true);
            bool cancel = false;
            Raise.Each(_replyAll, "MailItem.ReplyAll", h => ((ItemEvents_10_ReplyAllEventHandler)h)(response, ref cancel));
            return cancel ? null : response;
        }

        /// <summary>A new mail with no recipients and the attachments; Forward may cancel it.</summary>
        public MailItem Forward()
        {
            MailItem forward = new MailItem(App);
            forward.Subject = "FW: " + Subject;
            forward.HTMLBody = QuotedHtml();
            foreach (Attachment a in Attachments) forward.Attachments.AddCopy(a);
            bool cancel = false;
            Raise.Each(_forward, "MailItem.Forward", h => ((ItemEvents_10_ForwardEventHandler)h)(forward, ref cancel));
            return cancel ? null : forward;
        }

        private MailItem Respond(string prefix, bool all)
        {
            MailItem response = new MailItem(App);
            response.Subject = prefix + Subject;
            response.HTMLBody = QuotedHtml();
            string me = App.Session.CurrentUser.Address;
            if (SenderEmailAddress != null)
                response.Recipients.Add(SenderName == null ? SenderEmailAddress : SenderName + " <" + SenderEmailAddress + ">");
            if (all)
            {
                foreach (Recipient r in Recipients)
                {
                    if (string.Equals(r.Address, me, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(r.Address, SenderEmailAddress, StringComparison.OrdinalIgnoreCase)) continue;
                    if (r.Type == (int)OlMailRecipientType.olBCC) continue;
                    response.Recipients.Add(r.Name == r.Address ? r.Address : r.Name + " <" + r.Address + ">").Type = r.Type;
                }
            }
            return response;
        }

        private string QuotedHtml()
        {
            return "<html><body><br><hr><b>From:</b> " + WebUtility.HtmlEncode(SenderName ?? SenderEmailAddress ?? "")
                + "<br><b>Subject:</b> " + WebUtility.HtmlEncode(Subject ?? "") + "<br><br>" + BodyPart(HTMLBody) + "</body></html>";
        }

        private static string BodyPart(string html)
        {
            if (html == null) return "";
            Match m = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : html;
        }

        private static string TextToHtml(string text)
        {
            if (text == null) return null;
            return "<html><body>" + WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>") + "</body></html>";
        }

        private static string HtmlToText(string html)
        {
            if (html == null) return null;
            // Only <br> and </p> become line breaks here, and every other tag is stripped without
            // one, so divs, list items and table rows run together; Outlook's own conversion from
            // HTML to plain text keeps more of that layout.
            string text = Regex.Replace(BodyPart(html), "<br\\s*/?>|</p>", "\r\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        }
    }

    public class AppointmentItem : OutlookItem
    {
        private DateTime _start;
        private RecurrencePattern _pattern;

        internal AppointmentItem(Application app) : base(app)
        {
            DateTime now = DateTime.Now;
            _start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Local).AddHours(1);
            Duration = 30;
            GlobalAppointmentID = "040000008200E00074C5B7101A82E008" + app.NewId();
            Organizer = app.Session.CurrentUser.Name;
            ReminderSet = true;
            ReminderMinutesBeforeStart = 15;
            BusyStatus = OlBusyStatus.olBusy;
        }

        /// <summary>Local time; moving the start keeps the duration.</summary>
        public DateTime Start
        {
            get { return _start; }
            set { _start = DateTime.SpecifyKind(value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value, DateTimeKind.Local); }
        }

        public DateTime End
        {
            get { return _start.AddMinutes(Duration); }
            set { Duration = (int)Math.Round((DateTime.SpecifyKind(value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value, DateTimeKind.Local) - _start).TotalMinutes); }
        }

        /// <summary>Minutes.</summary>
        public int Duration { get; set; }

        /// <summary>The start in UTC; a value set is taken as UTC.</summary>
        public DateTime StartUTC
        {
            get { return _start.ToUniversalTime(); }
            set { Start = DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime(); }
        }

        public DateTime EndUTC
        {
            get { return End.ToUniversalTime(); }
            set { End = DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime(); }
        }

        public string Location { get; set; }
        /// <summary>The current user unless a test sets another organizer.</summary>
        public string Organizer { get; set; }
        public string RequiredAttendees { get; set; }
        public string OptionalAttendees { get; set; }
        public bool ReminderSet { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public OlBusyStatus BusyStatus { get; set; }
        public OlMeetingStatus MeetingStatus { get; set; }
        public string GlobalAppointmentID { get; private set; }
        public bool IsRecurring { get { return _pattern != null; } }

        internal override string RibbonType { get { return "Microsoft.Outlook.Appointment"; } }

        /// <summary>The item's pattern (made weekly from the start when there is none); the item is then recurring.</summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            if (_pattern == null) _pattern = new RecurrencePattern(this);
            return _pattern;
        }
    }

    /// <summary>A meeting request in the Inbox; its appointment is in the Calendar.</summary>
    public class MeetingItem : OutlookItem
    {
        private readonly AppointmentItem _appointment;

        internal MeetingItem(Application app, AppointmentItem appointment) : base(app)
        {
            _appointment = appointment;
        }

        public bool UnRead { get; set; }
        public DateTime ReceivedTime { get; internal set; }

        internal override bool IsUnRead { get { return UnRead; } }
        internal override void MarkRead() { UnRead = false; }
        internal override string RibbonType { get { return "Microsoft.Outlook.Appointment"; } }

        public AppointmentItem GetAssociatedAppointment(bool AddToCalendar)
        {
            // AddToCalendar is ignored, and the same appointment object comes back either way,
            // already filed in the Calendar by DeliverMeeting; Outlook adds the meeting to the
            // default Calendar folder only when AddToCalendar is true.
            return _appointment;
        }
    }

    public class RecurrencePattern
    {
        private readonly AppointmentItem _item;
        private DateTime _patternEndDate;
        private int _occurrences;

        internal RecurrencePattern(AppointmentItem item)
        {
            _item = item;
            RecurrenceType = OlRecurrenceType.olRecursWeekly;
            Interval = 1;
            DayOfWeekMask = (OlDaysOfWeek)(1 << (int)item.Start.DayOfWeek);
            DayOfMonth = item.Start.Day;
            MonthOfYear = item.Start.Month;
            PatternStartDate = item.Start.Date;
            _patternEndDate = OutlookItem.None;
            NoEndDate = true;
            StartTime = item.Start;
            EndTime = item.End;
            Exceptions = new Exceptions();
        }

        public AppointmentItem Parent { get { return _item; } }
        public OlRecurrenceType RecurrenceType { get; set; }
        public int Interval { get; set; }
        public OlDaysOfWeek DayOfWeekMask { get; set; }
        public int DayOfMonth { get; set; }
        public int MonthOfYear { get; set; }
        public int Instance { get; set; }
        public DateTime PatternStartDate { get; set; }
        /// <summary>
        /// Setting PatternEndDate or Occurrences only clears NoEndDate, and neither is worked out
        /// from the other; Outlook recalculates the pattern's end date from a new occurrence count,
        /// and the count from a new end date.
        /// </summary>
        public DateTime PatternEndDate { get { return _patternEndDate; } set { _patternEndDate = value; NoEndDate = false; } }
        public int Occurrences { get { return _occurrences; } set { _occurrences = value; NoEndDate = false; } }
        public bool NoEndDate { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>The changed or deleted occurrences; the stand-in keeps none.</summary>
        public Exceptions Exceptions { get; private set; }
    }

    public class Exceptions : IEnumerable
    {
        internal Exceptions() { }
        public int Count { get { return 0; } }
        public IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }
    }

    public class ContactItem : OutlookItem
    {
        private string _fullName;
        private string _mailing;

        internal ContactItem(Application app) : base(app) { }

        internal override string RibbonType { get { return "Microsoft.Outlook.Contact"; } }

        /// <summary>As set, or first, middle and last name joined.</summary>
        public string FullName
        {
            get
            {
                if (_fullName != null) return _fullName;
                string joined = string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => !string.IsNullOrEmpty(s)));
                return joined.Length > 0 ? joined : null;
            }
            set { _fullName = value; }
        }

        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string CompanyName { get; set; }
        public string WebPage { get; set; }
        public string AssistantName { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string Hobby { get; set; }
        public string IMAddress { get; set; }
        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string OtherAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressCountry { get; set; }

        /// <summary>The parts as one text (null when all are empty); setting it replaces the parts.</summary>
        public string HomeAddress
        {
            get { return Compose(HomeAddressStreet, HomeAddressCity, HomeAddressState, HomeAddressPostalCode, HomeAddressCountry); }
            set { HomeAddressStreet = value; HomeAddressCity = HomeAddressState = HomeAddressPostalCode = HomeAddressCountry = null; }
        }

        public string BusinessAddress
        {
            get { return Compose(BusinessAddressStreet, BusinessAddressCity, BusinessAddressState, BusinessAddressPostalCode, BusinessAddressCountry); }
            set { BusinessAddressStreet = value; BusinessAddressCity = BusinessAddressState = BusinessAddressPostalCode = BusinessAddressCountry = null; }
        }

        public string OtherAddress
        {
            get { return Compose(OtherAddressStreet, OtherAddressCity, OtherAddressState, OtherAddressPostalCode, OtherAddressCountry); }
            set { OtherAddressStreet = value; OtherAddressCity = OtherAddressState = OtherAddressPostalCode = OtherAddressCountry = null; }
        }

        /// <summary>
        /// Set to one of the three addresses, it follows that address ("Home", "Business" or
        /// "Other" is remembered); any other text is kept as it is. Null until set.
        /// </summary>
        public string MailingAddress
        {
            get
            {
                switch (_mailing)
                {
                    case "\u0001Home": return HomeAddress;
                    case "\u0001Business": return BusinessAddress;
                    case "\u0001Other": return OtherAddress;
                    default: return _mailing;
                }
            }
            set
            {
                if (value != null && value == HomeAddress) _mailing = "\u0001Home";
                else if (value != null && value == BusinessAddress) _mailing = "\u0001Business";
                else if (value != null && value == OtherAddress) _mailing = "\u0001Other";
                else _mailing = value;
            }
        }

        private static string Compose(string street, string city, string state, string zip, string country)
        {
            string line2 = ((city ?? "") + (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(state) ? "" : ", ") + (state ?? "")
                + (string.IsNullOrEmpty(zip) ? "" : "  " + zip)).Trim();
            string text = string.Join("\r\n", new[] { street, line2, country }.Where(s => !string.IsNullOrEmpty(s)));
            return text.Length > 0 ? text : null;
        }
    }

    public class UserProperties : IEnumerable
    {
        private readonly List<UserProperty> _list = new List<UserProperty>();
        internal UserProperties() { }

        public int Count { get { return _list.Count; } }

        /// <summary>By name (null when the item has no such property) or by 1-based position.</summary>
        public UserProperty this[object Index]
        {
            get
            {
                string name = Index as string;
                if (name != null) return Find(name);
                int i = Convert.ToInt32(Index);
                return i >= 1 && i <= _list.Count ? _list[i - 1] : null;
            }
        }

        /// <summary>A new property, or the one of that name the item already has.</summary>
        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            UserProperty existing = Find(Name);
            if (existing != null) return existing;
            UserProperty property = new UserProperty(this, Name, Type);
            _list.Add(property);
            return property;
        }

        public UserProperty Find(string Name, object Custom = null)
        {
            return _list.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Remove(UserProperty property)
        {
            _list.Remove(property);
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    public class UserProperty
    {
        private readonly UserProperties _owner;
        private object _value;

        internal UserProperty(UserProperties owner, string name, OlUserPropertyType type)
        {
            _owner = owner;
            Name = name;
            Type = type;
            _value = type == OlUserPropertyType.olText ? null : Convert(type, null);
        }

        public string Name { get; private set; }
        public OlUserPropertyType Type { get; private set; }

        /// <summary>Kept converted to the property's type (text, yes/no, integer, number, date).</summary>
        public dynamic Value
        {
            get { return _value; }
            set { _value = Convert(Type, (object)value); }
        }

        public void Delete()
        {
            _owner.Remove(this);
        }

        private static object Convert(OlUserPropertyType type, object value)
        {
            try
            {
                switch (type)
                {
                    case OlUserPropertyType.olText:
                    case OlUserPropertyType.olKeywords:
                        return value == null ? null : System.Convert.ToString(value, CultureInfo.CurrentCulture);
                    case OlUserPropertyType.olYesNo:
                        return value != null && System.Convert.ToBoolean(value, CultureInfo.CurrentCulture);
                    case OlUserPropertyType.olInteger:
                    case OlUserPropertyType.olDuration:
                        return value == null ? 0 : System.Convert.ToInt32(value, CultureInfo.CurrentCulture);
                    case OlUserPropertyType.olNumber:
                    case OlUserPropertyType.olCurrency:
                    case OlUserPropertyType.olPercent:
                        return value == null ? 0.0 : System.Convert.ToDouble(value, CultureInfo.CurrentCulture);
                    case OlUserPropertyType.olDateTime:
                        return value == null ? OutlookItem.None : System.Convert.ToDateTime(value, CultureInfo.CurrentCulture);
                    default:
                        return value;
                }
            }
            catch (System.Exception ex)
            {
                if (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                    throw new COMException("Type mismatch.");
                throw;
            }
        }
    }

    /// <summary>MAPI properties by schema name; one not set reads null.</summary>
    public class PropertyAccessor
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal PropertyAccessor() { }

        public dynamic GetProperty(string SchemaName)
        {
            object value;
            // A schema name that was never set gives null here; Outlook's GetProperty throws a
            // COMException for a property the item does not have, so a null check that catches the
            // missing case against this stub will not catch it in Outlook.
            return _values.TryGetValue(SchemaName, out value) ? value : null;
        }

        /// <summary>For a test, e.g. a content id on an inline attachment.</summary>
        public void SetProperty(string SchemaName, object Value)
        {
            _values[SchemaName] = Value;
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> _list = new List<Attachment>();
        private readonly OutlookItem _owner;

        internal Attachments(OutlookItem owner) { _owner = owner; }

        public int Count { get { return _list.Count; } }

        public Attachment this[object Index]
        {
            get
            {
                int i = System.Convert.ToInt32(Index);
                if (i < 1 || i > _list.Count) throw new COMException("Array index out of bounds.");
                return _list[i - 1];
            }
        }

        /// <summary>Attaches a file: its bytes are copied now (PathName stays null unless by reference).</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            string path = Source as string;
            // Only a file path is accepted as Source; Outlook's Attachments.Add also takes an
            // Outlook item and embeds it, which this stub refuses with a COMException.
            if (path == null) throw new COMException("The stand-in attaches files only.");
            if (!File.Exists(path)) throw new COMException("Cannot find this file. Verify the path and file name are correct.");
            OlAttachmentType type = Type is OlAttachmentType || Type is int ? (OlAttachmentType)System.Convert.ToInt32(Type) : OlAttachmentType.olByValue;
            string fileName = Path.GetFileName(path);
            Attachment attachment = new Attachment(this, fileName, DisplayName as string ?? fileName, File.ReadAllBytes(path),
                type == OlAttachmentType.olByReference ? Path.GetFullPath(path) : null);
            _list.Add(attachment);
            return attachment;
        }

        internal void AddCopy(Attachment a)
        {
            _list.Add(new Attachment(this, a.FileName, a.DisplayName, a.Bytes, a.PathName));
        }

        internal int IndexOf(Attachment attachment)
        {
            return _list.IndexOf(attachment) + 1;
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly Attachments _owner;
        internal readonly byte[] Bytes;

        internal Attachment(Attachments owner, string fileName, string displayName, byte[] bytes, string pathName)
        {
            _owner = owner;
            FileName = fileName;
            DisplayName = displayName;
            Bytes = bytes;
            PathName = pathName;
            PropertyAccessor = new PropertyAccessor();
        }

        public string FileName { get; private set; }
        public string DisplayName { get; set; }
        /// <summary>Null for a copied (by value) attachment.</summary>
        public string PathName { get; private set; }
        public int Size { get { return Bytes.Length; } }
        public int Index { get { return _owner.IndexOf(this); } }
        public PropertyAccessor PropertyAccessor { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, Bytes);
        }
    }

    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> _list = new List<Recipient>();
        private readonly Application _app;

        internal Recipients(Application app) { _app = app; }

        public int Count { get { return _list.Count; } }

        public Recipient this[object Index]
        {
            get
            {
                int i = System.Convert.ToInt32(Index);
                if (i < 1 || i > _list.Count) throw new COMException("Array index out of bounds.");
                return _list[i - 1];
            }
        }

        /// <summary>A To recipient for a name or address ("Name &lt;address&gt;" also works).</summary>
        public Recipient Add(string Name)
        {
            Recipient recipient = Recipient.For(_app, Name, (int)OlMailRecipientType.olTo);
            _list.Add(recipient);
            return recipient;
        }

        internal string Names(OlMailRecipientType type)
        {
            string[] names = _list.Where(r => r.Type == (int)type).Select(r => r.Name).ToArray();
            return names.Length == 0 ? null : string.Join("; ", names);
        }

        internal void Replace(OlMailRecipientType type, string value)
        {
            _list.RemoveAll(r => r.Type == (int)type);
            if (value == null) return;
            foreach (string part in value.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
                Add(part).Type = (int)type;
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    public class Recipient
    {
        internal Recipient(string name, string address)
        {
            Name = name;
            Address = address;
            Type = (int)OlMailRecipientType.olTo;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        /// <summary>An OlMailRecipientType value.</summary>
        public int Type { get; set; }
        public bool Resolved { get; private set; }
        public AddressEntry AddressEntry { get { return new AddressEntry(Name, Address); } }

        /// <summary>True when the recipient has an SMTP address.</summary>
        public bool Resolve()
        {
            // Resolution only checks for an @ after the first character, with no address book
            // lookup, so any text such as "x@y" counts as resolved; Outlook resolves a recipient
            // against its address books.
            Resolved = Address != null && Address.IndexOf('@') > 0;
            return Resolved;
        }

        /// <summary>
        /// An address is taken as it is; a name is looked up as the current user or a contact's
        /// full name; otherwise the text stands as the address (unresolved).
        /// </summary>
        internal static Recipient For(Application app, string text, int type)
        {
            string name = (text ?? "").Trim();
            string address = null;
            Match m = Regex.Match(name, "^(.*)<([^>]+)>$");
            if (m.Success)
            {
                address = m.Groups[2].Value.Trim();
                name = m.Groups[1].Value.Trim().Trim('"');
                if (name.Length == 0) name = address;
            }
            else if (name.IndexOf('@') > 0)
            {
                address = name;
            }
            else if (string.Equals(name, app.Session.CurrentUser.Name, StringComparison.OrdinalIgnoreCase))
            {
                address = app.Session.CurrentUser.Address;
            }
            else
            {
                foreach (ContactItem contact in app.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Snapshot().OfType<ContactItem>())
                {
                    if (string.Equals(contact.FullName, name, StringComparison.OrdinalIgnoreCase) && contact.Email1Address != null)
                    {
                        address = contact.Email1Address;
                        break;
                    }
                }
            }
            Recipient recipient = new Recipient(name, address ?? name);
            recipient.Type = type;
            // Resolve runs at creation, so Recipients.Add and NameSpace.CreateRecipient return a
            // recipient that is already resolved whenever an address with an @ was found; in
            // Outlook a new recipient stays unresolved until Resolve or ResolveAll is called.
            recipient.Resolve();
            return recipient;
        }
    }

    /// <summary>An SMTP address entry (the stand-in has no Exchange directory).</summary>
    public class AddressEntry
    {
        internal AddressEntry(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public string Type { get { return "SMTP"; } }
        public OlDisplayType DisplayType { get { return OlDisplayType.olUser; } }

        /// <summary>Null: a plain SMTP entry is no Exchange user.</summary>
        public ExchangeUser GetExchangeUser() { return null; }

        /// <summary>Null: a plain SMTP entry is no Exchange list.</summary>
        public ExchangeDistributionList GetExchangeDistributionList() { return null; }
    }

    public class ExchangeUser
    {
        internal ExchangeUser() { }
        public string Name { get; internal set; }
        public string PrimarySmtpAddress { get; internal set; }
    }

    public class ExchangeDistributionList
    {
        internal ExchangeDistributionList() { }
        public string Name { get; internal set; }
        public string PrimarySmtpAddress { get; internal set; }
    }
}
