/*
 * Links an Outlook appointment window's ribbon group to a remote calendar service: the user picks
 * a matter and an event type, and the choice is stored on the appointment as user properties. Load
 * reads those properties back through CheckMatterInfo to decide whether the appointment is already
 * linked, then shows either a read-only matter with an Unlink button or searchable matter and type
 * lists. UploadAppointment gathers the appointment's fields, attachments and recurrence dates and
 * sends them with HdxDataBus2 queries, creating an event when _bNew is set and updating the stored
 * one otherwise. Each query names a response handler that writes results such as the new event
 * GUID, the repeat GUIDs or the invoiced flag into fields that later steps read, so the calls must
 * run in a fixed order. Static helpers let other code unlink, delete or change attendees of an
 * event given only an appointment or GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

using System.Collections;
using System.IO;

using Microsoft.Office.Tools.Ribbon;
using Outlook = Microsoft.Office.Interop.Outlook;


namespace GaldeBex
{
    public partial class EsqCalendarRibbon
    {
        #region Private Properties
        /// <summary>
        /// Cache behind cmbMatter, keyed by the label the user sees and holding the matter GUID as
        /// value; cmbMatter_TextChanged looks typed text up here, and PopulateMatterList rebuilds
        /// it together with the combo box items.
        /// </summary>
        SortedList _matterList = new SortedList();
        private string _selectedMatterGuid;
        private string _selectedMatterLabel;
        private string _selectedEventTypeGuid;
        /// <summary>
        /// Comma-separated GUIDs of the remote events made for each occurrence of a recurring
        /// appointment; when set, updates, unlinks and deletes target all of them with an "in
        /// (...)" clause instead of the single event GUID.
        /// </summary>
        private string _repeatIDs;

        /// <summary>
        /// Starts true and turns false once an event GUID is found on the appointment;
        /// UploadAppointment uses it to choose insert or update and to decide whether repeats and
        /// alerts are sent.
        /// </summary>
        private bool _bNew = true;
        /// <summary>
        /// The appointment whose user properties every instance method reads and writes; set by a
        /// constructor or by Load from the inspector.
        /// </summary>
        private Outlook.AppointmentItem _currentApptItem;
        private const string PR_MAIL_HEADER_TAG = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";
        /// <summary>
        /// GUID of the remote event linked to this appointment; filled from the stored user
        /// property or by processAddEventResp after an insert, and used as the link for
        /// attachments, alerts and attendees.
        /// </summary>
        private string _eventGUID = null;
        private bool _bDelete = false;
        private bool _bSave = false;
        /// <summary>
        /// Billable choice, written to the appointment as "Y" or "N" and sent as the event's
        /// billable field.
        /// </summary>
        private bool _bBillable = false;
        private Outlook.MAPIFolder _destFolder = null;
        private const string MATTER_TAG = "BrimeviaMatterGUID=";
        private const string EVENT_TAG = "BrimeviaEventGUID=";

        /// <summary>
        /// Hand-off slots between processGetEventIdFromOutlookGlobalApptIdResp and the static
        /// CheckMatterInfo; they are static because both methods are, and CheckMatterInfo clears
        /// each one right after copying it.
        /// </summary>
        private static string meetingId;
        private static string meetingMatterId;
        private static string meetingTypeId;
        /// <summary>
        /// Set by processIsEventInvoicedResp and read by DeleteEvent and UpdateEvent; being static
        /// it is shared by every ribbon instance, so each caller resets it to false before its own
        /// check.
        /// </summary>
        private static Boolean _isInvoiced = false;
        /// <summary>
        /// Reset to true at the start of each UploadAttachment; processUploadAttachmentResp sets it
        /// false when the attachment record insert reports an error.
        /// </summary>
        private bool _uploadFileSuccess = true;

        #endregion

        #region Public Properties
        /// <summary>
        /// Load treats a null, empty or "0" matter GUID as an unlinked appointment.
        /// </summary>
        public string SelectedMatterGuid
        {
            get { return _selectedMatterGuid; }
            set { _selectedMatterGuid = value; }
        }

        public string EventGUID
        {
            get { return _eventGUID; }
            set { _eventGUID = value; }
        }

        public string SelectedEventTypeGuid
        {
            get { return _selectedEventTypeGuid; }
            set { _selectedEventTypeGuid = value; }
        }

        /// <summary>
        /// Same comma-separated list held in _repeatIDs and stored in the appointment's repeat GUID
        /// property.
        /// </summary>
        public string RepeatEventGUIDS
        {
            get { return _repeatIDs; }
            set { _repeatIDs = value; }
        }

        /// <summary>
        /// UploadAppointment and both AddMatterInfo overloads go through this property, so it must
        /// be set before either runs.
        /// </summary>
        public Outlook.AppointmentItem CurrentAppointmentItem
        {
            get { return _currentApptItem; }
            set { _currentApptItem = value; }
        }

        public string SelectedMatterLabel
        {
            get { return _selectedMatterLabel; }
            set { _selectedMatterLabel = value; }
        }

        /// <summary>
        /// True until the appointment is known to carry a linked event GUID.
        /// </summary>
        public bool IsNewAppointment
        {
            get { return _bNew; }
            set {  _bNew = value; }
        }

        public Outlook.MAPIFolder DestMAPIFolder
        {
            get { return _destFolder; }
            set { _destFolder = value; }
        }
        #endregion Public Properties
        #region "Constructor"
        /// <summary>
        /// Builds a ribbon for an appointment given a matter from elsewhere. The item's stored
        /// properties are read first, and only when the stored matter GUID differs from matterGuid
        /// are the given matter and label written back to the item; an item with a non-empty stored
        /// event GUID is treated as existing rather than new.
        /// </summary>
        public EsqCalendarRibbon(string matterGuid, string matterLabel, Outlook.AppointmentItem item)
            : base(Globals.Factory.GetRibbonFactory())
        {
            _currentApptItem = item;
            // Must follow the assignment of _currentApptItem, since CheckMatterInfo reads every
            // user property from it.
            CheckMatterInfo();
            //if it is a synced appointment
            if (_selectedMatterGuid != matterGuid)
            {
                _selectedMatterGuid = matterGuid;
                _selectedMatterLabel = matterLabel;
                // Writes all link properties, including the event GUID and type read just above,
                // so only the matter and label change on the item.
                AddMatterInfo();
            }
            //if the appointment has been synchronized,then it is _bNew = false.
            if (_eventGUID != null && _eventGUID.Length > 0)
            {
                _bNew = false;
            }
        }

        /// <summary>
        /// Sets the matter fields before CheckMatterInfo, so any matter GUID, label, event or type
        /// stored on the item overrides the arguments. Only an exact "Y" sets _bBillable to true;
        /// any other value keeps whatever CheckMatterInfo read. repeatIds is applied last and
        /// replaces any stored list, and unlike the other constructor nothing is written back to
        /// the item.
        /// </summary>
        public EsqCalendarRibbon(string matterGuid, string matterLabel, Outlook.AppointmentItem item, string billable, string repeatIds)
            : base(Globals.Factory.GetRibbonFactory())
        {
            _selectedMatterGuid = matterGuid;
            _selectedMatterLabel = matterLabel;
            _currentApptItem = item;
            CheckMatterInfo();
            if (billable == "Y")
            {
                _bBillable = true;
            }
            _repeatIDs = repeatIds;
        }
        #endregion "Constructor"

        #region "Load"
        /// <summary>
        /// Runs when the ribbon is shown for an inspector and lays out the controls from the item's
        /// stored link. Any exception is swallowed, which leaves the controls as far as they had
        /// been set up.
        /// </summary>
        private void EsqCalendarRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            try
            {
                // Context is not an Inspector when the ribbon loads without an item window, and
                // then nothing is set up.
                Outlook.Inspector inspector = this.Context as Outlook.Inspector;
                if (inspector == null)
                {
                    return;
                }

                if (inspector.CurrentItem is Outlook.AppointmentItem)
                {
                    _currentApptItem = (Outlook.AppointmentItem)inspector.CurrentItem;
                }
                else if (inspector.CurrentItem is Outlook.MeetingItem)
                {
                    // For a meeting request the appointment it belongs to is used; the false
                    // argument asks Outlook not to add it to the calendar.
                    _currentApptItem = ((Outlook.MeetingItem)inspector.CurrentItem).GetAssociatedAppointment(false);
                }

                if (_currentApptItem != null)
                {
                    CheckMatterInfo();
                    // Only null is tested here, so an empty stored GUID still marks the
                    // appointment as not new.
                    if (_eventGUID != null)
                    {
                        _bNew = false;
                        //remove the event from calendar monitor milestone
                        if (ThisAddIn.EventSynchronizedFromBrimevia(_eventGUID))
                        { 
                            ThisAddIn.RemoveEventFromSynchronizedList(_eventGUID);
                        }
                        // Runs for every appointment with an event GUID, whether or not it was in
                        // the synchronized list.
                        ThisAddIn.ResetCalendarMonitorLastAddedAppId();
                    }

                    // A matter GUID of "0" counts as unlinked, the same value UnlinkAppointment
                    // writes to the remote event.
                    if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0 && _selectedMatterGuid != "0")
                    {
                        //auto synced matter and linked/synced event has eventGUID
                        if (_selectedMatterLabel != null && _selectedMatterLabel.Length > 0)
                        {
                            cmbMatter.Text = _selectedMatterLabel;
                        }
                        else
                        {
                            // When no label was stored the local cache is tried first; if it has
                            // none, GetMatterLabelFromESQ queries the service and its handler
                            // fills cmbMatter.Text.
                            cmbMatter.Text = Utils.GetMatterLabelFromCache(_selectedMatterGuid);
                            if (cmbMatter.Text == null || cmbMatter.Text.Length == 0)
                            {
                                GetMatterLabelFromESQ(_selectedMatterGuid);
                            }
                        }
                        // A linked appointment's matter cannot be changed here; Unlink re-enables
                        // the box.
                        cmbMatter.Enabled = false;
                        cmbMatter.ScreenTip = cmbMatter.Text;
                        // The type list is built only when a type GUID is stored, so
                        // PopulateEventTypeList can select it; it is then shown but read-only.
                        if (_selectedEventTypeGuid != null && _selectedEventTypeGuid.Length > 0)
                        {
                            PopulateEventTypeList();
                            cbType.Visible = true;
                            cbType.Enabled = false;
                        }
                        // btnLink_Click acts on this label, so it must read "Unlink" for the
                        // linked layout.
                        btnLink.Label = "Unlink";
                        chkBillable.Visible = false;
                    }
                    else
                    {
                        // Unlinked layout: both lists are filled for selection, Link is hidden,
                        // and Info stays disabled until cmbMatter_TextChanged accepts a matter.
                        PopulateMatterList();
                        PopulateEventTypeList();
                        btnLink.Visible = false;
                        btnInfo.Visible = true;
                        btnInfo.Enabled = false;
                    }
                }
            }
            catch
            {
            }            
        }

        #endregion

        # region "Get Matter and event type info"

        /// <summary>
        /// Rebuilds both the lookup cache and the combo box items from ThisAddIn.MatterList, so the
        /// two hold the same keys. Each item's label is the key and its tag the stored value.
        /// </summary>
        private void PopulateMatterList()
        {
            _matterList.Clear();
            cmbMatter.Items.Clear();
            foreach (string key in ThisAddIn.MatterList.Keys)
            {
                _matterList.Add(key, ThisAddIn.MatterList[key]);

                RibbonDropDownItem ddItem = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                ddItem.Label = key;
                ddItem.Tag = ThisAddIn.MatterList[key];

                cmbMatter.Items.Add(ddItem);
            }
        }

        /// <summary>
        /// Rebuilds the event type drop-down from ThisAddIn.GetEventTypeList(), whose keys are type
        /// GUIDs and values labels, and selects the entry whose GUID equals _selectedEventTypeGuid.
        /// If none matches, the selection is left as the drop-down sets it.
        /// </summary>
        private void PopulateEventTypeList()
        {
            RibbonDropDownItem eventTypeItem =null;
            cbType.Items.Clear();
           
            foreach (string guid in ThisAddIn.GetEventTypeList().Keys) 
            {
                RibbonDropDownItem ddItem = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                // GetEventTypeList() is called again here to get the label, once per key.
                ddItem.Label = (string)ThisAddIn.GetEventTypeList()[guid];
                ddItem.Tag = guid;

                cbType.Items.Add(ddItem);
                if (guid == _selectedEventTypeGuid)
                {
                    eventTypeItem = ddItem;
                }
            }
            if(eventTypeItem!=null)
            {
                cbType.SelectedItem = eventTypeItem;
            }
        }


        #endregion  

        /// <summary>
        /// Fires on each text change in the matter box. Text that exactly matches a cached label
        /// selects that matter and writes the link to the appointment; any other text is trimmed
        /// and used as a search term for Utils.GetMatterList, after which the cache and list are
        /// rebuilt. Exceptions are swallowed.
        /// </summary>
        private void cmbMatter_TextChanged(object sender, RibbonControlEventArgs e)
        {
            try 
            {
                // if already there are some matters in the local cache
                if (_matterList.Count > 0) 
                {
                    // if the combo box contains the matter
                    if (_matterList.ContainsKey(cmbMatter.Text))
                    {
                        _selectedMatterLabel = cmbMatter.Text;
                        // The cache value is the GUID, so a typed label maps straight to the
                        // matter.
                        _selectedMatterGuid = (string)_matterList[cmbMatter.Text];
                        btnInfo.Enabled = true;
                        _bSave = true;
                        // update matter information for current appointment
                        RibbonDropDownItem item = cbType.SelectedItem;
                        // If no type is selected, item is null, the exception ends the handler
                        // through the empty catch, and AddMatterInfo is not reached.
                        _selectedEventTypeGuid = (string)item.Tag;
                        // Writes matter, type and billable flag to the item's user properties
                        // straight away, before any upload.
                        AddMatterInfo();
                    }
                    else
                    {
                        // get matter list for the matter reference typed in matter combo box
                        Utils.GetMatterList(cmbMatter.Text.Trim());
                        PopulateMatterList();
                    }
                }
                else
                {  
                    // With an empty cache nothing can be selected yet, so both buttons stay
                    // disabled until a search fills it.
                    btnLink.Enabled = false;
                    btnInfo.Enabled = false;
                    // get matter list for the matter reference typed in matter combo box
                    Utils.GetMatterList(cmbMatter.Text.Trim());
                    PopulateMatterList();
                }
            }
            catch 
            {
            }
        }

        private void btnLink_Click(object sender, RibbonControlEventArgs e)
        {
            if(string.Compare(btnLink.Label, "Link", true) ==0)
            {
                // for new appointment
            }
            else if(string.Compare(btnLink.Label, "Unlink", true) ==0)
            {
                // UnlinkAppointment clears the remote link and the item's matter properties; the
                // lines after it reset the controls to the unlinked layout Load uses.
                UnlinkAppointment(_currentApptItem);
                // Only the matter GUID field is cleared here; _eventGUID and _bNew keep their
                // values.
                _selectedMatterGuid = null;
                cmbMatter.Enabled = true;
                cmbMatter.Text = "";
                cbType.Visible = true;
                cbType.Enabled = true;
                chkBillable.Visible = true;
                PopulateMatterList();
                PopulateEventTypeList();
                btnLink.Visible = false;
            }
        }

        #region "Upload appointment"

        /// <summary>
        /// Sends the current appointment to the remote calendar and returns false if anything
        /// throws. Steps run in order: recurrence dates, field capture, attachment saving, then
        /// insert or update, repeat upload, alert, and finally AddMatterInfo(true), which records
        /// on the item the event GUID set by the insert's handler.
        /// </summary>
        public bool UploadAppointment()
        {
            try
            {
                bool privateFlag=false;
                // A null CurrentAppointmentItem throws here and the method returns false.
                bool bRecurring = CurrentAppointmentItem.IsRecurring;
                string repeats="";
                //first check if current appointment is a recurring appt?
                if (bRecurring)
                {
                    //if message is opened and displayed from searching folder, we should not
                    // repeat this recurring item in ESQ since it has been repeated when it is 
                    //created firstly.
                    Outlook.RecurrencePattern recurrence = CurrentAppointmentItem.GetRecurrencePattern();
                    // An existing recurring appointment with exceptions is left untouched and
                    // reported as success.
                    if (recurrence.Exceptions.Count > 0 && !_bNew)
                    {
                        return true;
                    }

                    // A recurrence with one occurrence or fewer is uploaded as a plain event with
                    // no repeat dates.
                    if (recurrence.Occurrences <= 1)
                    {
                        bRecurring = false;
                    }
                    else
                    {
                        //get recurrance date list
                        List<DateTime> dates = RepeatEventsHelper.GetRecurranceDates(recurrence);
                        // Example: a weekly series with 3 occurrences gives 3 dates; after
                        // removing the first, the other two are sent as "t2,t3", each a UTC
                        // millisecond value.
                        dates.RemoveAt(0); // first one is start date, it is already there in master event
                        foreach (DateTime dt in dates)
                        {
                            repeats += Utils.GetUtcTimeInMilseconds(dt.ToUniversalTime()).ToString() + ",";
                        }
                        if (repeats != null && repeats.Length > 0)
                        {
                            // Drops the trailing comma left by the loop; with no dates the string
                            // stays empty.
                            repeats = repeats.Substring(0, repeats.Length - 1);
                        }
                    }
                    recurrence = null;
                }

                string subject = CurrentAppointmentItem.Subject;
                string location = CurrentAppointmentItem.Location;
                DateTime start = CurrentAppointmentItem.Start;
                // StartUTC is what gets sent; the local start is kept only for the alert's
                // not-in-the-past test.
                DateTime startUTC = CurrentAppointmentItem.StartUTC;
                DateTime end = CurrentAppointmentItem.End;
                DateTime creationTime = CurrentAppointmentItem.CreationTime;
                DateTime modTime = CurrentAppointmentItem.LastModificationTime;

                int durationMin = CurrentAppointmentItem.Duration;
                string body = CurrentAppointmentItem.Body;
                string requriedAttendee = CurrentAppointmentItem.RequiredAttendees; 
                string optionalAttendee = CurrentAppointmentItem.OptionalAttendees;                
                int reminderMin = CurrentAppointmentItem.ReminderMinutesBeforeStart;

                string globalAppID = CurrentAppointmentItem.GlobalAppointmentID;
                // Both private and confidential sensitivity map to the private flag.
                if (CurrentAppointmentItem.Sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olPrivate
                    ||CurrentAppointmentItem.Sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olConfidential)
                {
                    privateFlag = true;
                }

                string outlookCategory = CurrentAppointmentItem.Categories;

                //set event type guid if not get yet
                if (_selectedEventTypeGuid == null)
                {
                    // Stored back in the field, so AddMatterInfo(true) later records the default
                    // type on the item too.
                    _selectedEventTypeGuid = HdxAddInConfig.OutlookEventGUID; 
                }
                string eventTypeGUID = _selectedEventTypeGuid;

                //Attachments 
                ArrayList attachmentNames = new ArrayList();
                ArrayList attachmentFullNames = new ArrayList();
                ArrayList attachmentNewNames = new ArrayList();


                // Outlook attachment collections are 1-based, hence i + 1. An attachment that
                // throws is skipped by the inner catch.
                for (int i = 0; i < CurrentAppointmentItem.Attachments.Count; i++)
                {
                    try
                    {
                        if (CurrentAppointmentItem.Attachments[i + 1].Size > 0)
                        {
                            //if it has been came from Brimevia, do NOT upload again to Brimevia
                            string filePath = CurrentAppointmentItem.Attachments[i + 1].PathName;
                            // Only attachments without a PathName are saved to the local
                            // application data folder and queued for upload; the others are
                            // skipped.
                            if (filePath == null)
                            {
                                string tempName = CurrentAppointmentItem.Attachments[i + 1].FileName;
                                tempName = Utils.ParseFilename(tempName);

                                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), tempName);
                                CurrentAppointmentItem.Attachments[i + 1].SaveAsFile(filePath);
                                //store the attachment file name, file full path
                                attachmentNames.Add(tempName);
                                attachmentFullNames.Add(filePath);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // hdx_name of attachment in Brimevia
                string hdxNames = "";
                for (int j = 0; j < attachmentNames.Count; j++)
                {
                    // get time in milliseconds
                    int dotIndex = ((string)attachmentNames[j]).LastIndexOf(".");
                    // With no dot, dotIndex is -1 and the whole name becomes the extension, so
                    // "readme" gives "readme".
                    string extNoDot = ((string)attachmentNames[j]).Substring(dotIndex + 1);

                    // Example: "notes.pdf" at time value T becomes "notes.pdf~T~.pdf"; the names
                    // are also joined with commas in hdxNames.
                    string hdxFilename = attachmentNames[j] + "~" + Utils.GetTimeInMilseconds(DateTime.Now) + "~." + extNoDot;
                    attachmentNewNames.Add(hdxFilename);
                    if (j == 0)
                    {
                        hdxNames = hdxFilename;
                    }
                    else
                    {
                        hdxNames +=  "," + hdxFilename;
                    }
                }

                // Attendees are appended to the body one per line, since each list separates names
                // with semicolons.
                if (requriedAttendee != null && requriedAttendee.Length > 0)
                {
                    body += "\nRequired attendees:\n" + requriedAttendee.Replace(";", "\n");
                }
                if (optionalAttendee != null && optionalAttendee.Length > 0)
                {
                    body += "\nOptional attendees:\n" + optionalAttendee.Replace(";", "\n");
                }
            

                // if its a new appointment, create a new event otherwise update existing event
                if (_bNew)
                {
                    //create new event
                    UploadEvent(subject, body, eventTypeGUID, _bBillable, privateFlag, startUTC, (long)durationMin * 60 * 1000, requriedAttendee, optionalAttendee, globalAppID);
                    // add attachments                    
                    for (int i = 0; i < attachmentNames.Count; i++)
                    {
                        // Attachments go up after UploadEvent so that _eventGUID, set by its
                        // handler, can link each record; each temporary copy is deleted
                        // afterwards.
                        UploadAttachment((string)attachmentNames[i], (string)attachmentFullNames[i], (string)attachmentNewNames[i]);
                        File.Delete((string)attachmentFullNames[i]);
                    }
                }
                else
                {
                    // Update event
                    UpdateEvent(_eventGUID, _repeatIDs, subject, body, eventTypeGUID, _bBillable, privateFlag, startUTC, (long)durationMin * 60 * 1000, requriedAttendee, optionalAttendee);
                    // On update no attachment is uploaded; the saved copies are only removed.
                    foreach (string fullName in attachmentFullNames)
                    {
                        File.Delete(fullName);
                    }
                }

                // Repeats are created only for new appointments, after the insert has supplied
                // _eventGUID; GetRepeatEventGuid then fills _repeatIDs so AddMatterInfo(true) can
                // store it.
                if (bRecurring && _bNew)
                {
                    UploadRepeats(_eventGUID, repeats);
                    GetRepeatEventGuid(_eventGUID);
                }

                // Example: a 15-minute reminder on a meeting starting tomorrow uploads an alert;
                // the same reminder on an existing appointment, or on one that has already
                // started, does not.
                if (reminderMin > 0 && _bNew && DateTime.Compare(start, DateTime.Now) >= 0)
                { //upload alert events to ES only when it is a new appt and the start date>=current date
                    uploadAlert(startUTC, reminderMin, subject);
                }
                // update the matter information for current appointment
                AddMatterInfo(true);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Unlinks an appointment given only the item: reads its stored link, sets the remote
        /// event's matter and contact GUIDs to 0 and billable to N, then removes the matter
        /// properties from the item and saves it. Items without an event GUID are left unchanged.
        /// </summary>
        public static void UnlinkAppointment(Outlook.AppointmentItem item)
        {
            string outlookEntryId = item.EntryID;
            string matId;
            string matLabel;
            string eventId;
            string eventTypeId;
            string billable;
            string repeatIds;
            bool synced;

            CheckMatterInfo(item, out matId, out matLabel, out eventId, out eventTypeId, out billable, out repeatIds, out synced);

            if (eventId != null && eventId.Length > 0)
            {
                HdxDataBus2 hdxDataBus = new HdxDataBus2();
                hdxDataBus.ServiceName = "esq.EventForm";
                hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUnlinkAppointmentResp);
                if (repeatIds != null && repeatIds.Length > 0)
                {
                    // With a repeat list every occurrence's event is unlinked in one update;
                    // otherwise only the single event.
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U", ";esq.event.matter_guid=0;esq.event.contact_guid=0;esq.event.billable=N;where=esq.event.guid in (" + repeatIds + ")", " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
                else
                {
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U", ";esq.event.matter_guid=0;esq.event.contact_guid=0;esq.event.billable=N;where=esq.event.guid=" + eventId, " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
                // The event GUID, repeat list and sync properties stay on the item; only matter,
                // label, type and billable go.
                DeleteMatterInfo(item);
            }
        }

        /// <summary>
        /// Shows the service error text, if any; success needs no action.
        /// </summary>
        private static void processUnlinkAppointmentResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }
        #endregion

        #region "update repeat"

        /// <summary>
        /// Marks the master event as head of its own series by setting repeat_id to its GUID, then
        /// asks the repeats service to insert the comma-separated dates for it. Nothing is sent
        /// when eventGuid is null or empty.
        /// </summary>
        private void UploadRepeats(string eventGuid, string repeats)
        {
            if (eventGuid != null && eventGuid.Length > 0)
            {
                HdxDataBus2 dataBusRepeat1 = new HdxDataBus2();
                dataBusRepeat1.ServiceName = "esq.EventForm";
                dataBusRepeat1.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateEventResp);
                dataBusRepeat1.SendQuery(dataBusRepeat1.ServiceName, "U", ";esq.event.repeat_id=" + eventGuid + ";where=esq.event.guid=" + eventGuid, " ", dataBusRepeat1.CallbackMethod, HdxAddInConfig.DebugFlag, 1);

                HdxDataBus2 dataBusRepeat2 = new HdxDataBus2();
                dataBusRepeat2.ServiceName = "esq.EventRepeats";
                dataBusRepeat2.CallbackMethod = new HdxDataBus2.ResponseHandler(processUploadRepeatsResp);
                // repeats is trimmed, so it must not be null; UploadAppointment passes at least an
                // empty string.
                dataBusRepeat2.SendQuery(dataBusRepeat2.ServiceName, "I", "guid=" + eventGuid + ";dates=" + repeats.Trim(), null, dataBusRepeat2.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
        }

        private void processUploadRepeatsResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }            
        }

        /// <summary>
        /// Reads the events whose repeat_id equals the master GUID; processGetRepeatEventGuidResp
        /// turns them into _repeatIDs.
        /// </summary>
        private void GetRepeatEventGuid(string masterEventGuid)
        {
            if (masterEventGuid != null && masterEventGuid.Length > 0)
            {
                HdxDataBus2 hdxDataBus = new HdxDataBus2();
                hdxDataBus.ServiceName = "esq.EventForm";
                hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetRepeatEventGuidResp);
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "R", "where=esq.event.repeat_id=" + masterEventGuid, "", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 50);
            }
        }

        /// <summary>
        /// Joins the returned event GUIDs with commas, skipping null GUIDs in all but the last
        /// record. Example: records g1, g2, g3 give "g1,g2,g3". An error or an empty result leaves
        /// _repeatIDs unchanged.
        /// </summary>
        private void processGetRepeatEventGuidResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
            Hashtable[] recordSet = databus.HdxRecordSet;
            if (recordSet.Length > 0)
            {
                _repeatIDs = "";
                for (int i = 0; i < recordSet.Length - 1; i++)
                {
                    if (recordSet[i]["esq.event.guid"] != null)
                    {
                        _repeatIDs += (string)recordSet[i]["esq.event.guid"] + ",";
                    }
                }
                _repeatIDs += (string)recordSet[recordSet.Length - 1]["esq.event.guid"];
            }
        }


        #endregion 

        #region "update attachment at  esq.AttachmentTable"
        /// <summary>
        /// Uploads one saved attachment file to the matter through FileUpload, then inserts an
        /// attachment record linking the timestamped name to the current event.
        /// </summary>
        private void UploadAttachment(string filename, string fullPath, string hdxName)
        {
            _uploadFileSuccess = true;
            filename = Utils.ParseFilename(filename);
            HdxFile hdxFile = new HdxFile();
            hdxFile.FullPath = fullPath;
            hdxFile.Filename = filename;
            hdxFile.StaffGuid = HdxAddInConfig.StaffGUID;
            hdxFile.HdxFilename = hdxName;

            FileUpload fileUpload = new FileUpload();
            fileUpload.SelectedFile = hdxFile;
            fileUpload.IsNewFile = true;
            fileUpload.LinkTableName = "mat";
            // The file itself is linked to the selected matter, while the record inserted below
            // links it to the event through _eventGUID.
            fileUpload.LinkGuid = _selectedMatterGuid;
            fileUpload.Upload();

            if (_uploadFileSuccess)
            {
                HdxDataBus2 hdxDataBus = new HdxDataBus2();
                hdxDataBus.ServiceName = "esq.AttachmentTable";
                hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUploadAttachmentResp);
                // The record stores the timestamped name as file_name and the plain name as
                // file_index_name.
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "I", "esq.attachment.link_guid=" + _eventGUID + ";esq.attachment.link_table=evt;esq.attachment.file_name=" + hdxFile.HdxFilename + ";esq.attachment.file_index_name=" + hdxFile.Filename + ";esq.attachment.dtg=" + hdxFile.LastUpdateTimestamp.ToString() + ";esq.attachment.staff_guid=" + HdxAddInConfig.StaffGUID + ";esq.attachment.description=" + hdxFile.FileDescription + ";esq.attachment.private=" + hdxFile.IsPrivate, "", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
        }

        private void processUploadAttachmentResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                _uploadFileSuccess = false;
                return;
            }           
        }
        #endregion

        #region "Update event"
        /// <summary>
        /// Inserts a new remote event for the appointment. Text fields are cleaned for the query
        /// format, the matter is included only when one is selected, and processAddEventResp stores
        /// the new GUID in _eventGUID. When a GUID is present afterwards, the current staff member
        /// is also added as an attendee.
        /// </summary>
        private void UploadEvent(string subject, string body, string eventTypeGUID, bool billable, bool isPrivate, DateTime startUTC, long durationInMs, string requriedAttendee, string optionalAttendee, string globalAppointmentId)
        {
            string billableString;
            string outlookPrivateFlag = "N";
            string staffBillableCompleteFields = "";

            HdxDataBus2 hdxDataBus;

            if (billable)
            {
                billableString = "Y";
                // With the config flag on and the start already past, the event is sent as
                // completed at its end time. Example: start S ms and 60 minutes give completed_dtg
                // = S + 3,600,000.
                if (HdxAddInConfig.StaffBillableCompleteFlag)
                {
                    DateTime completeStart = startUTC.ToLocalTime();
                    if (DateTime.Compare(DateTime.Now, completeStart) >= 0)
                    {
                        staffBillableCompleteFields = ";esq.event.completed_dtg=" + ((Utils.GetUtcTimeInMilseconds(startUTC) + durationInMs).ToString()) + ";esq.event.completed_staff_guid=" + HdxAddInConfig.StaffGUID.ToString();
                    }
                }
            }
            else
            {
                billableString = "N";
            }

            if (isPrivate)
            {
                outlookPrivateFlag = "Y";
            }
            else
            {
                outlookPrivateFlag = "N";
            }

            if (body == null)
            {
                body = " ";
            }
            else
            {
                // Apostrophes are doubled, ampersands blanked and semicolons turned into commas,
                // since semicolons separate the fields of the query string.
                body = body.Replace("'", "''");
                body = body.Replace("&", " ");
                body = body.Replace(";", ",");
            }

            if (subject == null)
            {
                subject = "No Subject";
            }
            else
            {
                // Example: a 300-character subject is cut to its first 255; one of 256 or fewer is
                // kept whole.
                if (subject.Length > 256)
                {
                    subject = subject.Substring(0, 255);
                }
                //if encounter "'" when editing existing appointment, it does not work.
                subject = subject.Replace("'", "''");
                //for subject with "&&", if you do not remove it, you can save it,but when you re-open it, 
                // the subject is shortened, and the content in description/notes field is gone.
                subject = subject.Replace("&", " ");
                // for forwarded msg with "%"
                subject = subject.Replace("%","");
                subject = subject.Replace("{","");
                subject = subject.Replace("}","");
                subject = subject.Replace(";", ",");
            }
            // A missing or empty type falls back to the configured default type GUID.
            if (eventTypeGUID == null || eventTypeGUID.Length == 0)
            {
                eventTypeGUID = HdxAddInConfig.OutlookEventGUID;
            }
            hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.EventForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEventResp);

            // end_dtg receives the duration in milliseconds, not an absolute end time;
            // esq.event.guid is also passed to SendQuery, and processAddEventResp reads that field
            // from the result.
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "I",
                    "esq.event.staff_calendar_guid=" + HdxAddInConfig.StaffCalendarGUID.ToString() +
                    ";esq.event.matter_guid=" + _selectedMatterGuid +
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.staff_guid=" + HdxAddInConfig.StaffGUID.ToString() +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.invoice_guid=0" +
                    ";esq.event.private=" + outlookPrivateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.import_ccode=estimate" +
                    ";esq.event.notify=N"+
                    ";esq.event.import_guid=" + globalAppointmentId +
                    ";esq.event.color=#7733FF" +
                    ";esq.event.start_dtg=" + Utils.GetUtcTimeInMilseconds(startUTC).ToString() +
                    ";esq.event.end_dtg=" + durationInMs.ToString() +
                    staffBillableCompleteFields,
                    "esq.event.guid", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
            else
            {
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "I",
                    "esq.event.staff_calendar_guid=" + HdxAddInConfig.StaffCalendarGUID.ToString() +
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.staff_guid=" + HdxAddInConfig.StaffGUID.ToString() +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.invoice_guid=0" +
                    ";esq.event.private=" + outlookPrivateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.import_ccode=estimate" +
                    ";esq.event.notify=N" +
                    ";esq.event.import_guid=" + globalAppointmentId +
                    ";esq.event.color=#7733FF" +
                    ";esq.event.start_dtg=" + Utils.GetUtcTimeInMilseconds(startUTC).ToString() +
                    ";esq.event.end_dtg=" + durationInMs.ToString(),
                    "esq.event.guid", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }

            // for event sync, the current user is the attendee,add this event to current
            // staff's attendee list
            if(_eventGUID!=null && _eventGUID.Length >0)
            {
                // _eventGUID is read right after the insert call, so the attendee is added only if
                // a GUID is already stored by then.
                HdxDataBus2 hdxDataBusAttendee = new HdxDataBus2();
                hdxDataBusAttendee.ServiceName = "esq.EventAttendeeTable";
                hdxDataBusAttendee.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEventAttendeeResp);
                hdxDataBusAttendee.SendQuery(hdxDataBusAttendee.ServiceName, "I", "esq.event_attendee.event_guid=" + _eventGUID + ";esq.event_attendee.staff_guid=" + HdxAddInConfig.StaffGUID.ToString(), "", hdxDataBusAttendee.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
        }

       

        /// <summary>
        /// Keeps the GUID from the first returned record; the loop returns after one pass, and an
        /// empty result leaves _eventGUID as it was.
        /// </summary>
        private void processAddEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }

            Hashtable[] r1 = databus.HdxRecordSet;
            for (int i = 0; i < r1.Length; i++)
            {
                _eventGUID = (string)r1[i]["esq.event.guid"];
                return;
            }
        }



        /// <summary>
        /// Shared by the attendee inserts; shows the error text if the service returned one.
        /// </summary>
        private static void processAddEventAttendeeResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Adds staffGuid as an attendee of eventGuid; static, so it needs no ribbon instance.
        /// </summary>
        public static void AddMeetingAttendee(string eventGuid, string staffGuid)
        {
            HdxDataBus2 hdxDataBusAttendee = new HdxDataBus2();
            hdxDataBusAttendee.ServiceName = "esq.EventAttendeeTable";
            hdxDataBusAttendee.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEventAttendeeResp);
            hdxDataBusAttendee.SendQuery(hdxDataBusAttendee.ServiceName, "I", 
                "esq.event_attendee.event_guid=" + eventGuid + ";esq.event_attendee.staff_guid=" + staffGuid, 
                "", hdxDataBusAttendee.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        /// <summary>
        /// Deletes the attendee row matching both the event and the staff GUID; errors are reported
        /// through processDeleteEventResp.
        /// </summary>
        public static void DeleteMeetingAttendee(string eventGuid, string staffGuid)
        {
            HdxDataBus2 hdxDataBusAttendee = new HdxDataBus2();
            hdxDataBusAttendee.ServiceName = "esq.EventAttendeeTable";
            hdxDataBusAttendee.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeleteEventResp);
            hdxDataBusAttendee.SendQuery(hdxDataBusAttendee.ServiceName, "D", 
                "where=esq.event_attendee.event_guid=" + eventGuid
                + " and esq.event_attendee.staff_guid=" + staffGuid
                , "", hdxDataBusAttendee.CallbackMethod, HdxAddInConfig.DebugFlag, 1);

        }

        /// <summary>
        /// Deletes the remote event, or all its repeat events when repeatIDs is non-empty, unless
        /// it is invoiced, in which case a message is shown and nothing is sent. _isInvoiced is
        /// read as soon as IsEventInvoiced returns, so the check relies on the handler having
        /// already run.
        /// </summary>
        public static void DeleteEvent(string eventGUID, string repeatIDs)
        {
            _isInvoiced = false;
            IsEventInvoiced(eventGUID);
            if (_isInvoiced)
            {
                MessageBox.Show("Can NOT delete the event in MilaNix calendar since it has been invoiced");
                return;
            }

            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.EventForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeleteEventResp);
            if (repeatIDs != null && repeatIDs.Length > 0)
            {
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "D", "where=esq.event.guid in (" + repeatIDs + ")", " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
            else
            {
                hdxDataBus.SendQuery(hdxDataBus.ServiceName, "D", "where=esq.event.guid=" + eventGUID, " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
            }
        }

        /// <summary>
        /// Reads the single event with this GUID; the result reaches _isInvoiced through
        /// processIsEventInvoicedResp.
        /// </summary>
        private static void IsEventInvoiced(string eventGUID)
        {
            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.EventForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processIsEventInvoicedResp);
            hdxDataBus.SendQuery(hdxDataBus.ServiceName, "R", "where=esq.event.guid=" + eventGUID, "", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        private static void processIsEventInvoicedResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }

            Hashtable[] r = databus.HdxRecordSet;

            _isInvoiced = false;

            if (r.Length > 0)
            {
                // Any invoice GUID above 0 means invoiced, while "0", the value UploadEvent
                // writes, means not; a non-numeric value throws from Convert.ToInt32.
                if (Convert.ToInt32((string)r[0]["esq.event.invoice_guid"]) > 0)
                {
                    _isInvoiced = true;
                }
            }
        }


        /// <summary>
        /// Used for both event and attendee deletes; only reports errors.
        /// </summary>
        private static void processDeleteEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }

        }

        /// <summary>
        /// Updates an existing remote event and skips invoiced ones. It cleans text the same way as
        /// UploadEvent and picks one of four queries by whether there is a repeat list and whether
        /// a matter is selected.
        /// </summary>
        private void UpdateEvent(string eventGUID, string repeatIds, string subject, string body, string eventTypeGUID, bool billable, 
            bool isPrivate, DateTime startUTC, long durationInMs, string requriedAttendee, string optionalAttendee)
        {
            _isInvoiced = false;
            IsEventInvoiced(eventGUID);
            if (_isInvoiced)
            {
                // Unlike DeleteEvent no message is shown, and UploadAppointment still returns
                // true.
                return;
            }

            if (body == null)
            {
                body = " ";
            }
            else
            {
                body = body.Replace("'", "''");
                body = body.Replace("&", " ");
                body = body.Replace(";", ",");
            }

            if (subject == null)
            {
                subject = "No Subject";
            }
            else
            {
                if (subject.Length > 256)
                {
                    subject = subject.Substring(0, 255);
                }
                //if encounter "'" when editing existing appointment, it does not work.
                subject = subject.Replace("'", "''");
                //for subject with "&&", if you do not remove it, you can save it,but when you re-open it, 
                // the subject is shortened, and the content in description/notes field is gone.
                subject = subject.Replace("&", " ");
                // for forwarded msg with "%"
                subject = subject.Replace("%", "");
                subject = subject.Replace("{", "");
                subject = subject.Replace("}", "");
                subject = subject.Replace(";", ",");
            }

            if (eventTypeGUID == null || eventTypeGUID.Length == 0)
            {
                eventTypeGUID = HdxAddInConfig.OutlookEventGUID;
            }

            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.EventForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateEventResp);

            string billableString;
            if (billable)
            {
                billableString = "Y";
            }
            else
            {
                billableString = "N";
            }

            string privateFlag = "N";
            if (isPrivate)
            {
                privateFlag = "Y";
            }
            // The repeat form leaves start_dtg out, so each occurrence keeps its own start while
            // the shared fields and duration change on all of them.
            if (repeatIds != null && repeatIds.Length > 0)
            {
                // Without a selected matter the matter GUID is not sent, so the remote event keeps
                // its current matter.
                if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
                {
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U",
                    ";esq.event.matter_guid=" + _selectedMatterGuid +
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.private=" + privateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.end_dtg=" + durationInMs.ToString() +
                    ";where=esq.event.guid in (" + repeatIds + ")", " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
                else
                {
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U",
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.private=" + privateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.end_dtg=" + durationInMs.ToString() +
                    ";where=esq.event.guid in (" + repeatIds + ")", " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
            }
            else
            {
                if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
                {
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U",
                    ";esq.event.matter_guid=" + _selectedMatterGuid +
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.private=" + privateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.start_dtg=" + Utils.GetUtcTimeInMilseconds(startUTC).ToString() +
                    ";esq.event.end_dtg=" + durationInMs.ToString() +
                    ";where=esq.event.guid=" + eventGUID, " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
                else
                {
                    hdxDataBus.SendQuery(hdxDataBus.ServiceName, "U",
                    ";esq.event.record_type_guid=" + eventTypeGUID +
                    ";esq.event.subject=" + subject +
                    ";esq.event.description=" + body +
                    ";esq.event.private=" + privateFlag +
                    ";esq.event.billable=" + billableString +
                    ";esq.event.start_dtg=" + Utils.GetUtcTimeInMilseconds(startUTC).ToString() +
                    ";esq.event.end_dtg=" + durationInMs.ToString() +
                    ";where=esq.event.guid=" + eventGUID, " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
                }
            }
        }

        private void processUpdateEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }


        #endregion

        #region "Get matter and event information"

        /// <summary>
        /// Looks the matter up by GUID; the label arrives through processGetMatterLabelResp, which
        /// also sets the combo box text.
        /// </summary>
        private void GetMatterLabelFromESQ(string matterGuid)
        {
            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.MatterForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetMatterLabelResp);
            hdxDataBus.SendQuery(hdxDataBus.ServiceName, "R", "where=esq.matter.guid =" + matterGuid, " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        private void processGetMatterLabelResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] recordSet = databus.HdxRecordSet;
            if (recordSet.Length > 0)
            {
                // Example: matter_ref "A~^B" and matter_id "42" give "A&B -- 42". On an error the
                // handler returns early and the label stays unset.
                _selectedMatterLabel = ((string)recordSet[0]["esq.matter.matter_ref"]).Replace("~^", "&") + " -- " + recordSet[0]["esq.matter.matter_id"];
                cmbMatter.Text = _selectedMatterLabel;
            }
        }

        /// <summary>
        /// Writes the link state from the fields into the appointment's user properties without
        /// saving the item; called on every matter, type or billable change.
        /// </summary>
        private void AddMatterInfo()
        {
            //matter guid
            CurrentAppointmentItem.UserProperties.Add("BrimeviaMatterGUID", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaMatterGUID"].Value = _selectedMatterGuid;
            CurrentAppointmentItem.UserProperties.Add("BrimeviaMatterLabel", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaMatterLabel"].Value = _selectedMatterLabel;

            CurrentAppointmentItem.UserProperties.Add("BrimeviaEventGUID", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaEventGUID"].Value = _eventGUID;

            CurrentAppointmentItem.UserProperties.Add("BrimeviaEventTypeGUID", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaEventTypeGUID"].Value = _selectedEventTypeGuid;

            CurrentAppointmentItem.UserProperties.Add("BillableEvent", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            if (_bBillable)
            {
                CurrentAppointmentItem.UserProperties["BillableEvent"].Value = "Y";
            }
            else
            {
                CurrentAppointmentItem.UserProperties["BillableEvent"].Value = "N";
            }
            
            //sync flag
            CurrentAppointmentItem.UserProperties.Add("Sync", Outlook.OlUserPropertyType.olYesNo, true);
            // Example: before an upload _eventGUID is null, so Sync is false; after a successful
            // insert the same call writes true.
            if (_eventGUID != null && _eventGUID.Length > 0)
            {
                CurrentAppointmentItem.UserProperties["Sync"].Value = true;
            }
            else
            {
                CurrentAppointmentItem.UserProperties["Sync"].Value = false;
            }

            CurrentAppointmentItem.UserProperties.Add("RepeatEventGUIDs", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["RepeatEventGUIDs"].Value = _repeatIDs;
        }

        /// <summary>
        /// Variant called at the end of an upload. It returns early when the item is already marked
        /// synced, so properties written earlier are kept, and saves the item only when an event
        /// GUID exists. The event GUID property is added with AddToFolderFields true, unlike the
        /// others.
        /// </summary>
        private void AddMatterInfo(bool bSave)
        {
            string matId;
            string matLabel;
            string eventId;
            string eventTypeId;
            string billable;
            string repeatIds;
            bool synced;

            // The static CheckMatterInfo is used only for its synced result; for a received
            // meeting with no stored event it may query the service by global appointment ID.
            CheckMatterInfo(CurrentAppointmentItem, out matId, out matLabel, out eventId, out eventTypeId, out billable, out repeatIds, out synced);
            if (synced)
            {
                return;
            }

            //matter guid
            CurrentAppointmentItem.UserProperties.Add("BrimeviaMatterGUID", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaMatterGUID"].Value = _selectedMatterGuid;
            
            //Matter Label
            CurrentAppointmentItem.UserProperties.Add("BrimeviaMatterLabel", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaMatterLabel"].Value = _selectedMatterLabel;
            
            //event guid
            CurrentAppointmentItem.UserProperties.Add("BrimeviaEventGUID", Outlook.OlUserPropertyType.olText, true, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaEventGUID"].Value = _eventGUID;

            //eventType
            CurrentAppointmentItem.UserProperties.Add("BrimeviaEventTypeGUID", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["BrimeviaEventTypeGUID"].Value = _selectedEventTypeGuid;


            CurrentAppointmentItem.UserProperties.Add("BillableEvent", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            if (_bBillable)
            {
                CurrentAppointmentItem.UserProperties["BillableEvent"].Value = "Y";
            }
            else
            {
                CurrentAppointmentItem.UserProperties["BillableEvent"].Value = "N";
            }

            //Repeat Ids
            CurrentAppointmentItem.UserProperties.Add("RepeatEventGUIDs", Outlook.OlUserPropertyType.olText, false, Outlook.OlUserPropertyType.olText);
            CurrentAppointmentItem.UserProperties["RepeatEventGUIDs"].Value = _repeatIDs;

            //Sync flag
            CurrentAppointmentItem.UserProperties.Add("Sync", Outlook.OlUserPropertyType.olYesNo, true, System.Reflection.Missing.Value);
            if (_eventGUID != null && _eventGUID.Length > 0)
            {
                CurrentAppointmentItem.UserProperties["Sync"].Value = true;
            }
            else
            {
                CurrentAppointmentItem.UserProperties["Sync"].Value = false;
            }
           
            // Without an event GUID the properties are set on the open item but not saved here.
            if (_eventGUID != null && _eventGUID.Length > 0)
            {
                CurrentAppointmentItem.Save();
            }
        }

        /// <summary>
        /// Removes whichever of the matter, label, type and billable properties exist and saves the
        /// item.
        /// </summary>
        private static void DeleteMatterInfo(Outlook.AppointmentItem item)
        {
            if (item.UserProperties["BrimeviaMatterGUID"] != null)
            {
                item.UserProperties["BrimeviaMatterGUID"].Delete();
            }

            if (item.UserProperties["BrimeviaMatterLabel"] != null)
            {
                item.UserProperties["BrimeviaMatterLabel"].Delete();
            }

            if (item.UserProperties["BrimeviaEventTypeGUID"] != null)
            {
                item.UserProperties["BrimeviaEventTypeGUID"].Delete();
            }

            if (item.UserProperties["BillableEvent"] != null)
            {
                item.UserProperties["BillableEvent"].Delete();
            }

            // Save runs even when none of the properties was present.
            item.Save();
        }

        /// <summary>
        /// Copies each stored link property into its field; an absent property leaves its field
        /// unchanged, so values set earlier, for example by a constructor, survive. The billable
        /// field becomes true only for a stored "Y" and false for any other stored value.
        /// </summary>
        private void CheckMatterInfo()
        {
            if (_currentApptItem.UserProperties["BrimeviaMatterGUID"] != null)
            {
                _selectedMatterGuid = _currentApptItem.UserProperties["BrimeviaMatterGUID"].Value;
            }

            if (_currentApptItem.UserProperties["BrimeviaMatterLabel"] != null)
            {
                _selectedMatterLabel = _currentApptItem.UserProperties["BrimeviaMatterLabel"].Value;
            }

            if (_currentApptItem.UserProperties["BrimeviaEventGUID"] != null)
            {
                _eventGUID = _currentApptItem.UserProperties["BrimeviaEventGUID"].Value;
            }

            if (_currentApptItem.UserProperties["BrimeviaEventTypeGUID"] != null)
            {
                _selectedEventTypeGuid = _currentApptItem.UserProperties["BrimeviaEventTypeGUID"].Value;
            }

            if (_currentApptItem.UserProperties["BillableEvent"] != null)
            {
                if ((string)_currentApptItem.UserProperties["BillableEvent"].Value == "Y")
                {
                    _bBillable = true;
                }
                else
                {
                    _bBillable = false;
                }
            }

            if (_currentApptItem.UserProperties["RepeatEventGUIDs"] != null)
            {
                _repeatIDs = _currentApptItem.UserProperties["RepeatEventGUIDs"].Value;
            }
        }

        /// <summary>
        /// Static read of an item's stored link into out parameters, each null or false when its
        /// property is absent. For a received meeting request with no stored event GUID, it looks
        /// the event up by the item's global appointment ID and takes the matter and type from it,
        /// marking it synced if an event came back.
        /// </summary>
        public static void CheckMatterInfo(Outlook.AppointmentItem item, out string matId, out string matLabel, out string eventId, out string eventTypeId, out string billable, out string repeatIds, out bool synced)
        {
            matId = null;
            eventId = null;
            eventTypeId = null;
            billable = null;
            matLabel = null;
            repeatIds = null;
            synced = false;
            if (item.UserProperties["BrimeviaMatterGUID"] != null)
            {
                matId = item.UserProperties["BrimeviaMatterGUID"].Value;
            }

            if (item.UserProperties["BrimeviaMatterLabel"] != null)
            {
                matLabel = item.UserProperties["BrimeviaMatterLabel"].Value;
            }

            if (item.UserProperties["BrimeviaEventGUID"] != null)
            {
                eventId = item.UserProperties["BrimeviaEventGUID"].Value;
            }

            if (item.UserProperties["BrimeviaEventTypeGUID"] != null)
            {
                eventTypeId = item.UserProperties["BrimeviaEventTypeGUID"].Value;
            }

            if (item.UserProperties["BillableEvent"] != null)
            {
                billable = item.UserProperties["BillableEvent"].Value;
            }

            if (item.UserProperties["RepeatEventGUIDs"] != null)
            {
                repeatIds = item.UserProperties["RepeatEventGUIDs"].Value;
            }

            if (item.UserProperties["Sync"] != null)
            {
                synced = item.UserProperties["Sync"].Value;
            }

            //only for attendee in CC field or TO field.
            if (item.MeetingStatus == Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeetingReceived)
            {
                if (eventId == null || eventId.Length == 0)
                {
                    // The static meeting fields are read right after this call and cleared, so a
                    // later call cannot pick up a stale result.
                    GetEventIdFromOutlookGlobalApptId(item.GlobalAppointmentID);
                    eventId = meetingId;
                    meetingId = null;

                    matId = meetingMatterId;
                    meetingMatterId = null;

                    eventTypeId = meetingTypeId;
                    meetingTypeId = null;

                    if (eventId != null && eventId.Length > 0)
                    {
                        synced = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a read query on the event's import GUID, which UploadEvent fills from the Outlook
        /// global appointment ID. Single quotes are doubled inside the quoted value, and a null ID
        /// becomes an empty string.
        /// </summary>
        private static void GetEventIdFromOutlookGlobalApptId(string globalApptId)
        {
            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.EventForm";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetEventIdFromOutlookGlobalApptIdResp);
            string quotedApptId = (globalApptId ?? "").Replace("'", "''");
            hdxDataBus.SendQuery(hdxDataBus.ServiceName, "R", "where=esq.event.import_guid ='" + quotedApptId + "'", " ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }
        
        /// <summary>
        /// Stores the first match's event, matter and type GUIDs in the static hand-off fields;
        /// errors and empty results leave them as they were.
        /// </summary>
        private static void processGetEventIdFromOutlookGlobalApptIdResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] recordSet = databus.HdxRecordSet;
            if (recordSet.Length > 0)
            {
                meetingId = (string)recordSet[0]["esq.event.guid"];
                meetingMatterId = (string)recordSet[0]["esq.event.matter_guid"];
                meetingTypeId = (string)recordSet[0]["esq.event.record_type_guid"];
            }
        }
        #endregion 
        #region "Billable Check Box"

        /// <summary>
        /// Keeps _bBillable in step with the check box and writes it to the item at once.
        /// </summary>
        private void chkBillable_Click(object sender, RibbonControlEventArgs e)
        {
            if (chkBillable.Checked)
            {
                _bBillable = true;
            }
            else
            {
                _bBillable = false;
            }
            AddMatterInfo();
        }
        #endregion

        #region "set Alerts"

        /// <summary>
        /// Inserts a reminder message for the current staff member linked to _eventGUID, timed at
        /// the event start with a negative offset in milliseconds. Example: a 15-minute reminder
        /// gives dtg_offset=-900000. The subject gets the same cleaning as in UploadEvent and is
        /// passed through Utils.EncodeTo64 with a "Reminder: " prefix.
        /// </summary>
        private void uploadAlert(DateTime startUTC, int offset, string subject)
        {
            if (subject == null)
            {
                subject = "No Subject";
            }
            else
            {
                if (subject.Length > 256)
                {
                    subject = subject.Substring(0, 255);
                }
                //if encounter "'" when editing existing appointment, it does not work.
                subject = subject.Replace("'", "''");
                //for subject with "&&", if you do not remove it, you can save it,but when you re-open it, 
                // the subject is shortened, and the content in description/notes field is gone.
                subject = subject.Replace("&", " ");
                // for forwarded msg with "%"
                subject = subject.Replace("%", "");
                subject = subject.Replace("{", "");
                subject = subject.Replace("}", "");
                subject = subject.Replace(";", ",");
            }
            string msg = Utils.EncodeTo64("Reminder: " + subject);
            HdxDataBus2 hdxDataBus = new HdxDataBus2();
            hdxDataBus.ServiceName = "esq.MsgTable";
            hdxDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUploadAlertResp);
            // Message can not be sent to a staff if you do not have organzation guid, division guid, room id ...
            hdxDataBus.SendQuery(hdxDataBus.ServiceName, "I",
                ";esq.msg.organization_guid=1" +
                ";esq.msg.division_guid=1" +
                ";esq.msg.room_id=0:0" +
                ";esq.msg.from_staff_guid=0" +
                ";esq.msg.priority=0" +
                ";esq.msg.link_guid=" + _eventGUID +
                ";esq.msg.link_table=evt" +
                ";esq.msg.staff_guid_list=" + HdxAddInConfig.StaffGUID +
                ";esq.msg.msg=" + msg +
                ";esq.msg.msg_read=N" +
                ";esq.msg.dtg=" + Utils.GetUtcTimeInMilseconds(startUTC).ToString() +
                ";esq.msg.dtg_offset=-" + (offset * 60 * 1000).ToString(),
                "esq.msg.guid ", hdxDataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        /// <summary>
        /// Reports a service error; on success only the first record's message GUID is read.
        /// </summary>
        private void processUploadAlertResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
            Hashtable[] r1 = databus.HdxRecordSet;
            for (int i = 0; i < r1.Length; i++)
            {
                string guid = (string)r1[i]["esq.msg.guid"];
                return;
            }
        }

        #endregion

        #region "Event Type Selection"

        /// <summary>
        /// Stores the chosen type's GUID, kept in each item's Tag by PopulateEventTypeList, and
        /// writes the link properties at once.
        /// </summary>
        private void cbType_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            RibbonDropDownItem item = cbType.SelectedItem;
            _selectedEventTypeGuid = (string)item.Tag;
            AddMatterInfo();
        }
        #endregion

        /// <summary>
        /// Opens the matter details dialog modally for the selected matter, or asks the user to
        /// pick one first.
        /// </summary>
        private void btnInfo_Click(object sender, RibbonControlEventArgs e)
        {
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                MatterDetail matterForm = new MatterDetail(_selectedMatterGuid, _selectedMatterLabel);
                matterForm.ShowDialog();
            }
            else
            {
                MessageBox.Show("Please search and select a matter first.");
            }
        }
    }
}
