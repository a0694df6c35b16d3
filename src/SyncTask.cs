/*
 * Runs a timed two-way synchronization between the default Outlook contacts and calendar folders
 * and a remote service reached through HdxDataBus2, and shows its progress in a small form. A
 * timer tick calls Init, which counts server-side rows waiting to be downloaded and Outlook items
 * modified since the last run. Start then hands the work to a BackgroundWorker whose DoWork
 * handler downloads deletions and changes, fills contact emails, addresses and phone numbers in
 * batches, clears the processed sync rows on the server, and uploads local items. The four counts
 * set by Init are shared through fields with every later step and also split the progress bar into
 * four weighted segments. Downloaded items carry a Sync user property set to true, which is how
 * the counting and upload loops tell them apart from local edits, and the completion time is
 * written to the application configuration to narrow the next run's Outlook filter.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;
using System.Configuration;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{

    /// <summary>
    /// Form that is both the progress window and the holder of all sync state; Init and the worker
    /// thread share the instance fields, so timerSync_Tick and Start check IsBusy before another
    /// run may begin.
    /// </summary>
    public class SyncTask : System.Windows.Forms.Form
    {
        #region NESTED TYPES

        #region DELEGATES

        /// <summary>
        /// Used with Control.Invoke so that a screen update requested off the UI thread runs on the
        /// thread that owns the form.
        /// </summary>
        private delegate void RefreshScreenCallback();

        /// <summary>
        /// Marshals a progress bar value, already clamped to 0..100 by syncWorker_ProgressChanged,
        /// onto the UI thread.
        /// </summary>
        private delegate void SetProgressCallback(int percentage);

        /// <summary>
        /// Marshals the final contact summary text onto the UI thread from
        /// syncWorker_SyncCompleted.
        /// </summary>
        private delegate void SetContactTextCallback(string text);

        /// <summary>
        /// Marshals the final appointment summary text onto the UI thread from
        /// syncWorker_SyncCompleted.
        /// </summary>
        private delegate void SetCalendarTextCallback(string text);

        #endregion DELEGATES

        #endregion NESTED TYPES

        #region FIELDS

        /// <summary>
        /// Number of server-side contact rows to download, copied by Init from
        /// ThisAddIn.NewUpdatedContactsCount; zero skips the contact download phase and is the
        /// divisor of its progress steps.
        /// </summary>
        private int _totalBrimeviaContact;

        /// <summary>
        /// Number of server-side appointment rows to download, copied by Init from
        /// ThisAddIn.NewUpdatedAppointmentCount; zero skips the appointment download phase.
        /// </summary>
        private int _totalBrimeviaAppt;

        /// <summary>
        /// Sum of the four download and upload counts computed by Init; a run is started and the
        /// weights below are set only when it is above zero.
        /// </summary>
        private int _total;

        /// <summary>
        /// Outlook contacts matching the modified-since filter minus those whose Sync property is
        /// true, or zero when contact upload is disabled.
        /// </summary>
        private int _totalOutlookContact;

        /// <summary>
        /// Outlook appointments matching the modified-since filter minus those whose Sync property
        /// is true, or zero when appointment upload is disabled.
        /// </summary>
        private int _totalOutlookAppt;

        /// <summary>
        /// Accumulates a message for each email, address or phone row whose contact GUID has no
        /// entry in _contactList.
        /// </summary>
        private string _log;

        /// <summary>
        /// Read by syncWorker_SyncCompleted; when above zero the contact summary reports that many
        /// skipped and subtracts them from the synchronized count.
        /// </summary>
        private int _skipped;

        /// <summary>
        /// Maps a server contact GUID to the ContactItem created or found for it during the current
        /// download; null from Init until a response with rows arrives.
        /// </summary>
        private Hashtable _contactList;

        /// <summary>
        /// Maps a server event GUID to the AppointmentItem created or found during the current
        /// download; null from Init until a response with rows arrives.
        /// </summary>
        private Hashtable _eventList;

        /// <summary>
        /// Every item in the default contacts folder, searched with Find on the contact GUID user
        /// property when a row must be matched to an existing contact.
        /// </summary>
        private Items _allContactItems;

        /// <summary>
        /// Contacts restricted to those modified since the filter time or not marked as synced;
        /// Init counts them and the upload phase iterates them.
        /// </summary>
        private Items _contactItems;

        /// <summary>
        /// Appointments restricted by the same filter as _contactItems; counted in Init and
        /// iterated by the appointment upload phase.
        /// </summary>
        private Items _apptItems;

        /// <summary>
        /// Every item in the default calendar folder, set at the start of the appointment download
        /// phase and searched with Find on the event GUID user property.
        /// </summary>
        private Items _allApptItems;

        private Items _deletedItems;

        /// <summary>
        /// Spin flag for the contact download: syncWorker_SyncData loops while it is true, and
        /// processGetNewUpdatedContactsResp sets it true only while it walks its rows and clears it
        /// in its finally block.
        /// </summary>
        private bool _waitFlag;

        /// <summary>
        /// Time of the last completed run; MinValue means none is known, which makes Init look back
        /// seven days instead of one cycle before this time.
        /// </summary>
        private DateTime _lastSyncDtg = DateTime.MinValue;

        /// <summary>
        /// Parenthesized, comma-separated list of downloaded contact GUIDs, such as "(g1,g2)", used
        /// as the IN clause of the email, address and phone queries.
        /// </summary>
        private string _contactGuidList;

        /// <summary>
        /// Sync row GUIDs seen during the contact download, built as "(" plus each GUID and a
        /// comma; UpdateContactSyncTable closes it and uses it to remove the handled rows.
        /// </summary>
        private string _syncContactGuidList;

        /// <summary>
        /// Same as _syncContactGuidList but for appointment sync rows, closed and used by
        /// UpdateAppointmentSyncTable.
        /// </summary>
        private string _syncCalendarGuidList;

        /// <summary>
        /// Link GUIDs of contact rows with a delete action; null when none were returned, and
        /// consulted so that a contact deleted later in the queue is not recreated.
        /// </summary>
        private ArrayList _deletedContactGuidList;

        /// <summary>
        /// Link GUIDs of appointment rows with a delete action; null when none were returned, and
        /// consulted so that a deleted event is not recreated.
        /// </summary>
        private ArrayList _deletedCalendarGuidList;

        /// <summary>
        /// Share of the progress bar for contact downloads, _totalBrimeviaContact divided by
        /// _total; the four shares add up to 1 when _total is above zero.
        /// </summary>
        private float cPart;

        /// <summary>
        /// Share of the progress bar for appointment downloads; its segment starts at 100 times
        /// cPart.
        /// </summary>
        private float ePart;

        /// <summary>
        /// Share of the progress bar for contact uploads; its segment starts at 100 times (cPart
        /// plus ePart).
        /// </summary>
        private float ocPart;

        /// <summary>
        /// Share of the progress bar for appointment uploads; its segment starts at 100 times
        /// (cPart plus ePart plus ocPart) and ends at 100.
        /// </summary>
        private float oePart;

        /// <summary>
        /// Sync interval in minutes, set in the constructor; also widens the Init filter so items
        /// modified up to one cycle before the last run are included.
        /// </summary>
        private int cycle;

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ProgressBar pbDownloadStatus;

        private System.ComponentModel.BackgroundWorker syncWorker;

        private System.Windows.Forms.Button btnCancel;

        private System.Windows.Forms.Label lblProgress;

        private System.Windows.Forms.Label lblContact;

        private System.Windows.Forms.Label lblAppt;

        private System.Windows.Forms.Timer timerSync;

        #endregion FIELDS

        #region PROPERTIES

        /// <summary>
        /// Exposes the GUID-to-ContactItem map of the latest contact download; it is null after
        /// Init and stays null when no contact rows were returned.
        /// </summary>
        public Hashtable ContactList
        {
            get
            {
                return _contactList;
            }
        }

        #endregion PROPERTIES

        #region CONSTRUCTORS

        /// <summary>
        /// Reads the last sync time and, when either download is enabled, starts the timer at the
        /// smaller of the two configured cycles.
        /// </summary>
        public SyncTask()
        {
            // InitializeComponent, called next, assigns a new BackgroundWorker to this field and
            // wires the DoWork, ProgressChanged and RunWorkerCompleted handlers to that instance.
            syncWorker = new BackgroundWorker();
            InitializeComponent();
            // A stored timestamp of zero or less leaves _lastSyncDtg at MinValue, so the first run
            // uses the seven-day window in Init.
            if (HdxAddInConfig.LastSyncTimestamp > 0)
            {
                _lastSyncDtg = Utils.GetDateTimeFromMilSeconds(HdxAddInConfig.LastSyncTimestamp);
            }
            // When neither download is enabled the timer is never started, so no automatic run
            // takes place and uploads do not happen on a schedule either.
            if (HdxAddInConfig.DownloadAppointment || HdxAddInConfig.DownloadContact)
            {
                // Takes the smaller cycle, for example 5 for contacts and 10 for appointments
                // gives 5; because -1 is smaller than any positive cycle, -1 on either side wins
                // the comparison.
                cycle = HdxAddInConfig.DownloadContactCycle;
                if (cycle > HdxAddInConfig.DownloadApptCycle)
                    cycle = HdxAddInConfig.DownloadApptCycle;
                // A cycle of -1 becomes 2 minutes, which is also the designer default of 120000
                // ms.
                if (cycle == -1)
                    cycle = 2;
                // Minutes to milliseconds for the WinForms timer, for example a 5 minute cycle
                // gives 300000.
                timerSync.Interval = cycle * 60 * 1000;
                timerSync.Start();
            }
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// Prepares a run: resets the totals and item maps, fetches the server counts, restricts
        /// the Outlook folders to recent changes, counts what will be uploaded and computes the
        /// progress weights, then shows the window when there is work. Any exception is swallowed,
        /// which leaves _total at whatever value it reached, so a failure before the sum keeps it
        /// at zero and no run starts.
        /// </summary>
        private void Init()
        {
            try
            {
                // Clearing _total first means a tick whose preparation fails does not start the
                // worker with stale totals.
                _total = 0;
                _contactList = null;
                _eventList = null;
                // The Utils call refreshes ThisAddIn.NewUpdatedContactsCount, which is read a few
                // lines below; with the download disabled the count is forced to zero so the phase
                // is skipped.
                if (HdxAddInConfig.DownloadContact)
                {
                    Utils.GetNewUpdatedContactCount();
                }
                else
                {
                    ThisAddIn.NewUpdatedContactsCount = 0;
                }
                if (HdxAddInConfig.DownloadAppointment)
                {
                    Utils.GetNewAppointmentCount();
                }
                else
                {
                    ThisAddIn.NewUpdatedAppointmentCount = 0;
                }
                _totalBrimeviaContact = ThisAddIn.NewUpdatedContactsCount;
                _totalBrimeviaAppt = ThisAddIn.NewUpdatedAppointmentCount;

                // The MAPI namespace gives the default contacts and calendar folders that every
                // search, restriction and upload in this class works on.
                NameSpace outlookNamespace = ThisAddIn.thisApp.GetNamespace("MAPI");
                MAPIFolder contacts = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderContacts);

                MAPIFolder calendar = outlookNamespace.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);

                // Kept unrestricted so Find can locate a contact by its GUID property even when it
                // was not modified recently.
                _allContactItems = contacts.Items;

                _totalOutlookAppt = 0;
                _totalOutlookContact = 0;

                string filter;
                try
                {
                    // Without a previous run the filter covers the last seven days; OR
                    // [Sync]=False also brings in items whose Sync property is false.
                    if (_lastSyncDtg == DateTime.MinValue)
                    {
                        filter = "[Modified] >= '" + (DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0))).ToString("g") + "' OR [Sync]=False";
                    }
                    else
                    {
                        // The window starts one cycle before the last run, for example a last run
                        // at 10:00 with a 5 minute cycle gives items modified since 9:55,
                        // formatted with the short "g" date and time pattern.
                        filter = "[Modified] >= '" + (_lastSyncDtg.Subtract(new TimeSpan(0, cycle, 0))).ToString("g") + "' OR [Sync]=False";
                    }
                    _contactItems = contacts.Items.Restrict(filter);
                    _apptItems = calendar.Items.Restrict(filter);
                }
                catch (System.Exception)
                {
                    // If Restrict throws on the first filter, the same time windows are retried
                    // without the Sync clause, so only the modification time decides.
                    if (_lastSyncDtg == DateTime.MinValue)
                    {
                        filter = "[Modified] >= '" + (DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0))).ToString("g") + "'";

                    }
                    else
                    {
                        filter = "[Modified] >= '" + (_lastSyncDtg.Subtract(new TimeSpan(0, cycle, 0))).ToString("g") + "'";
                    }
                    _contactItems = contacts.Items.Restrict(filter);
                    _apptItems = calendar.Items.Restrict(filter);
                }

                // Counts restricted items already marked as synced so they can be left out of the
                // upload total.
                int skipped = 0;
                foreach (ContactItem currentItem in _contactItems)
                {
                    // avoid blocking worked thread
                    if ((skipped % 50) == 0)
                    {
                        GC.Collect();
                        System.Threading.Thread.Sleep(100);
                    }
                    // The Sync property is read only when present; items without it count as local
                    // changes to upload.
                    if (currentItem.UserProperties["Sync"] != null)
                    {
                        if ((bool)currentItem.UserProperties["Sync"].Value)
                        {
                            skipped++;
                            // release com pointer
                            Marshal.ReleaseComObject(currentItem);
                        }
                    }
                }
                // For example 12 restricted contacts of which 4 carry Sync set to true leave 8 to
                // upload.
                _totalOutlookContact = _contactItems.Count - skipped;

                skipped = 0;
                foreach (AppointmentItem currentItem in _apptItems)
                {
                    // avoid blocking worked thread
                    if ((skipped % 50) == 0)
                    {
                        GC.Collect();
                        System.Threading.Thread.Sleep(100);
                    }
                    if (currentItem.UserProperties["Sync"] != null)
                    {
                        if ((bool)currentItem.UserProperties["Sync"].Value)
                        {
                            skipped++;
                            // release com pointer
                            Marshal.ReleaseComObject(currentItem);
                        }
                    }
                }
                _totalOutlookAppt = _apptItems.Count - skipped;

                // A disabled upload zeroes its count after the loops, so those items still take
                // part in the enumeration but not in the total.
                if (!HdxAddInConfig.UploadContact)
                {
                    _totalOutlookContact = 0;
                }
                if (!HdxAddInConfig.UploadAppointment)
                {
                    _totalOutlookAppt = 0;
                }

                // For example 10 contacts and 5 appointments to download plus 3 contacts and 2
                // appointments to upload give a total of 20.
                _total = _totalBrimeviaAppt + _totalBrimeviaContact + _totalOutlookAppt + _totalOutlookContact;
                if (_total > 0)
                {
                    // With the example totals the shares are 0.5, 0.25, 0.15 and 0.1, so downloads
                    // end at 50 and 75 percent, contact uploads at 90 and appointment uploads at
                    // 100.
                    cPart = ((float)_totalBrimeviaContact) / ((float)_total);
                    ePart = ((float)_totalBrimeviaAppt) / ((float)_total);
                    ocPart = ((float)_totalOutlookContact) / ((float)_total);
                    oePart = ((float)_totalOutlookAppt) / ((float)_total);

                    // The shared counters are zeroed once their values are copied into the fields,
                    // so a later reader sees no pending download.
                    ThisAddIn.NewUpdatedContactsCount = 0;
                    ThisAddIn.NewUpdatedAppointmentCount = 0;
                    // Init runs from the timer tick, but the check lets it update the labels and
                    // show the window from any thread through RefreshInitScreen.
                    if (this.InvokeRequired)
                    {
                        RefreshScreenCallback d = new RefreshScreenCallback(RefreshInitScreen);
                        this.Invoke(d, new object[] { });
                    }
                    else
                    {
                        lblAppt.Text = "Total appointments will be synchronized: " + (_totalBrimeviaAppt + _totalOutlookAppt).ToString();
                        lblContact.Text = "Total contacts will be synchronized: " + (_totalBrimeviaContact + _totalOutlookContact).ToString();
                        lblProgress.Text = "Progress";
                        pbDownloadStatus.Visible = true;
                        btnCancel.Visible = true;
                        Show();
                        Refresh();
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Starts the worker when idle; when a run is still in progress the window is hidden
        /// instead and the current run continues.
        /// </summary>
        public void Start()
        {
            if (!syncWorker.IsBusy)
            {
                syncWorker.RunWorkerAsync();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// DoWork handler on the worker thread. Phases run in a fixed order: contact download,
        /// appointment download, contact upload, appointment upload, then the timestamp is saved;
        /// each download phase must finish before its sync-table cleanup because the cleanup lists
        /// are built by the download handlers. Cancellation is checked between the download phases
        /// and before each uploaded item, and any escaping exception sends an error email and
        /// cancels the worker.
        /// </summary>
        private void syncWorker_SyncData(object sender, DoWorkEventArgs e)
        {
            try
            {
                ////////////////////////////// download contacts
                if (_totalBrimeviaContact > 0)
                {
                    // Opens the sync GUID list; both contact response handlers append "guid,"
                    // entries to it and UpdateContactSyncTable closes it.
                    _syncContactGuidList = "(";
                    _deletedContactGuidList = null;

                    // retrieve sync_id as well
                    GetDeletedContacts();
                    // Deleted contacts are fetched first because the new and updated handler skips
                    // GUIDs found in _deletedContactGuidList; the spin below waits only while that
                    // handler holds _waitFlag true.
                    GetNewUpdatedContacts();
                    while (_waitFlag);

                    // get all details as one big batch and assign them to outlook item
                    if (_totalBrimeviaContact > 0 && _contactList != null)
                    {
                        // Details are fetched only when the map has entries, so the email, address
                        // and phone queries never get an empty IN list from this path.
                        if (_contactList.Count > 0)
                        {
                            // For example keys g1 and g2 become "(g1,g2,", and the Substring below
                            // drops the last comma before closing, giving "(g1,g2)".
                            _contactGuidList = "(";
                            foreach (string key in _contactList.Keys)
                            {
                                if (!string.IsNullOrEmpty(key))
                                {
                                    _contactGuidList = _contactGuidList + key + ",";
                                }
                            }
                            _contactGuidList = _contactGuidList.Substring(
                                0,
                                _contactGuidList.Length - 1
                            ) + ")";

                            // Emails, then addresses, then phones; each handler moves the progress
                            // bar through the next quarter of the contact share and writes into
                            // the same ContactItem objects held in _contactList.
                            GetEmails();
                            GetAddress();
                            GetPhoneNumbers();
                        }
                        // Each item is saved once after all three detail passes, so a new contact
                        // is stored with its emails, addresses and phone numbers already filled.
                        foreach (string key in _contactList.Keys)
                        {
                            ((ContactItem)_contactList[key]).Save();
                        }
                    }

                    // Runs even when no contacts were mapped, so processed sync rows and rows
                    // pointing at missing contacts are still cleared.
                    UpdateContactSyncTable();

                    // refresh progress bar
                    syncWorker.ReportProgress((int)(100 * cPart));
                }

                // The download handlers do not check for cancellation, so a Cancel pressed during
                // contact download takes effect here.
                if (syncWorker.CancellationPending)
                    return;
                ////////////////////////////////////////
                // download appointments
                if (_totalBrimeviaAppt > 0)
                {
                    // The calendar folder is fetched here so the appointment handlers can Find
                    // existing items by event GUID.
                    MAPIFolder calendarFolder = ThisAddIn.thisApp.GetNamespace("MAPI").GetDefaultFolder(
                        OlDefaultFolders.olFolderCalendar
                    );
                    _allApptItems = calendarFolder.Items;

                    // Opens the appointment sync GUID list that the two appointment handlers
                    // append to.
                    _syncCalendarGuidList = "(";
                    _deletedCalendarGuidList = null;
                    // retrieve sync_id as well
                    GetDeletedAppointments();
                    // get new updated
                    GetNewUpdatedAppointments();

                    // Closes the sync GUID list and clears the handled appointment rows on the
                    // server.
                    UpdateAppointmentSyncTable();

                    // refresh progress bar
                    syncWorker.ReportProgress((int)(100 * (cPart + ePart)));
                }

                ///////////////////////////////////////////////
                /// upload contacts from outlook to server
                if (_totalOutlookContact > 0)
                {
                    // Counts every enumerated item, including synced ones that are skipped, so the
                    // ratio moves across the contact upload segment.
                    int uploaded = 0;
                    foreach (ContactItem currentItem in _contactItems)
                    {
                        if (syncWorker.CancellationPending)
                            return;
                        try
                        {
                            // An item whose Sync property is true came from a download and is not
                            // sent back to the server.
                            if (currentItem.UserProperties["Sync"] != null)
                            {
                                if ((bool)currentItem.UserProperties["Sync"].Value)
                                {
                                    // this is downloaded from houdin
                                    uploaded++;
                                    continue;
                                }
                            }
                            // Each item is uploaded inside its own try, so one failing contact is
                            // skipped silently and the loop goes on.
                            ContactMonitor.UploadContact(currentItem);
                            // For example with 3 contacts to upload, ocPart 0.15 and cPart plus
                            // ePart 0.75, the first upload reports 1/3 times 15 plus 75, which is
                            // 80.
                            uploaded++;
                            // notify progress bar
                            syncWorker.ReportProgress(
                                Math.Min(100, (int)((((float)uploaded) / ((float)_totalOutlookContact) * 100 * ocPart) + (cPart + ePart) * 100))
                            );
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    // finish updating
                    syncWorker.ReportProgress(
                        Math.Min(100, (int)(100 * (cPart + ePart + ocPart)))
                    );
                }

                ///////////////////////////////////////////////
                /// upload appointments from outlook to server
                if (_totalOutlookAppt > 0)
                {
                    int uploaded = 0;
                    // The same filter result as counted in Init is iterated, so the skip rule for
                    // synced items matches the count.
                    foreach (AppointmentItem currentItem in _apptItems)
                    {
                        if (syncWorker.CancellationPending)
                            return;
                        try
                        {
                            // Items with Sync set to true were written by the appointment download
                            // and are not uploaded again.
                            if (currentItem.UserProperties["Sync"] != null)
                            {
                                if ((bool)currentItem.UserProperties["Sync"].Value)
                                {
                                    // this is downloaded from brimevia
                                    uploaded++;
                                    continue;
                                }
                            }
                            string brimeviaMatterGuid;
                            string brimeviaMatterLabel;
                            string eventGuid;
                            string eventTypeGuid;
                            string billable;
                            string repeatIds;
                            bool synced;
                            // Reads the matter, event and type GUIDs, billable flag, repeat ids
                            // and sync state already stored on the appointment.
                            EsqCalendarRibbon.CheckMatterInfo(
                                currentItem,
                                out brimeviaMatterGuid,
                                out brimeviaMatterLabel,
                                out eventGuid,
                                out eventTypeGuid,
                                out billable,
                                out repeatIds,
                                out synced
                            );
                            // A received meeting organized by someone else is not uploaded as a
                            // new event; it is only linked to the existing server event as an
                            // attendee.
                            if ((currentItem.MeetingStatus == OlMeetingStatus.olMeetingReceived) &&
                                !ThisAddIn.thisApp.Session.CurrentUser.Name.Equals(currentItem.Organizer)
                               )
                            {
                                // A received meeting with no known event GUID has nothing to
                                // attach to and is skipped without advancing the uploaded count.
                                if (eventGuid == null || eventGuid.Length <= 0)
                                {
                                    continue;
                                }
                                // Registers the configured staff member as an attendee of the
                                // existing event, then tags the local item with the matter, event
                                // and type GUIDs.
                                EsqCalendarRibbon.AddMeetingAttendee(eventGuid, HdxAddInConfig.StaffGUID);
                                currentItem.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                currentItem.UserProperties["BrimeviaMatterGUID"].Value = brimeviaMatterGuid;
                                currentItem.UserProperties.Add("BrimeviaMatterLabel", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                currentItem.UserProperties["BrimeviaMatterLabel"].Value = brimeviaMatterLabel;
                                currentItem.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                currentItem.UserProperties["BrimeviaEventGUID"].Value = eventGuid;
                                currentItem.UserProperties.Add("BrimeviaEventTypeGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                currentItem.UserProperties["BrimeviaEventTypeGUID"].Value = eventTypeGuid;
                                // Marking the meeting as synced and saving keeps later upload
                                // loops from processing it again.
                                currentItem.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, Type.Missing);
                                currentItem.UserProperties["Sync"].Value = true;
                                currentItem.Save();
                                uploaded++;
                                syncWorker.ReportProgress(
                                    Math.Min(100, (int)((((float)uploaded) / ((float)_totalOutlookAppt) * 100 * oePart) + (cPart + ePart + ocPart) * 100))
                                );
                                continue;
                            }
                            // A helper instance does the upload; by default it treats the
                            // appointment as new.
                            EsqCalendarRibbon rib = new EsqCalendarRibbon();
                            rib.CurrentAppointmentItem = currentItem;
                            // A known event GUID switches the helper to updating that server event
                            // instead of creating another one.
                            if (eventGuid != null && eventGuid.Length > 0)
                            {
                                rib.IsNewAppointment = false;
                                rib.EventGUID = eventGuid;
                            }
                            // After the upload the progress ratio moves through the last segment,
                            // for example 1 of 2 items with oePart 0.1 reports 5 plus 90, which is
                            // 95.
                            rib.UploadAppointment();
                            uploaded++;
                            // notify progress bar
                            syncWorker.ReportProgress(
                                Math.Min(100, (int)((((float)uploaded) / ((float)_totalOutlookAppt) * 100 * oePart) + (cPart + ePart + ocPart) * 100))
                            );
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }


                // reset guid lists
                _syncCalendarGuidList = string.Empty;
                // Clearing the GUID lists means the next run starts them again from "(" in
                // syncWorker_SyncData.
                _syncContactGuidList = string.Empty;
                // After this the bar is set to 100 and the current time is written as milliseconds
                // to the LastSyncTimestamp app setting, then the section is reloaded so the stored
                // value is read back on the next construction.
                _contactGuidList = string.Empty;

                // refresh progress bar
                syncWorker.ReportProgress(100);
                // update timestamp
                _lastSyncDtg = DateTime.Now;
                // Open App.Config of executable
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Add an Application Setting.
                config.AppSettings.Settings["LastSyncTimestamp"].Value = Utils.GetUtcTimeInMilseconds(_lastSyncDtg).ToString();
                // Save the changes in App.config file.
                config.Save(ConfigurationSaveMode.Modified);
                // Force a reload of a changed section.            
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (System.Exception ex)
            {
                // Errors outside the per-item catches end the run here; the timestamp is not
                // updated, so the next Init uses the previous window again.
                Utils.SendErrorEmail("Sync Exception", ex);
                // CancelAsync sets CancellationPending; the worker completes when this handler
                // returns and syncWorker_SyncCompleted runs as usual.
                syncWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Clamps the reported value to 0..100 before it reaches the progress bar, whose default
        /// range is 0 to 100, so an over- or undershooting estimate cannot make the Value setter
        /// throw.
        /// </summary>
        private void syncWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int percentage = e.ProgressPercentage;
            if (percentage > 100)
            {
                percentage = 100;
            }
            if (percentage < 0)
            {
                percentage = 0;
            }
            // The Invoke path handles a call that arrives off the thread that created the bar.
            if (this.pbDownloadStatus.InvokeRequired)
            {
                SetProgressCallback d = new SetProgressCallback(SetProgress);
                this.Invoke(d, new object[] { percentage });
            }
            else
            {
                this.pbDownloadStatus.Value = percentage;
            }
        }

        /// <summary>
        /// Invoked on the UI thread with a value already clamped by syncWorker_ProgressChanged.
        /// </summary>
        private void SetProgress(int percentage)
        {
            this.pbDownloadStatus.Value = percentage;
        }

        private void SetContactText(string text)
        {
            this.lblContact.Text = text;
        }

        private void SetCalendarText(string text)
        {
            this.lblAppt.Text = text;
        }

        /// <summary>
        /// Hides Cancel, redraws so the final summary is visible, keeps it on screen for one second
        /// and then hides the window.
        /// </summary>
        private void RefreshScreen()
        {
            this.btnCancel.Visible = false;
            this.Refresh();
            System.Threading.Thread.Sleep(1000);
            this.Hide();
        }

        /// <summary>
        /// Shows the counts of contacts and appointments to sync, makes the bar and Cancel visible
        /// and displays the window; reached through Invoke from Init.
        /// </summary>
        private void RefreshInitScreen()
        {
            string contactText = "Total contacts will be synchronized: " + (_totalBrimeviaContact + _totalOutlookContact).ToString();
            string calendarText = "Total appointments will be synchronized: " + (_totalBrimeviaAppt + _totalOutlookAppt).ToString();
            lblAppt.Text = calendarText;
            lblContact.Text = contactText;
            lblProgress.Text = "Progress";
            pbDownloadStatus.Visible = true;
            btnCancel.Visible = true;
            Show();
            Refresh();
        }

        /// <summary>
        /// Builds the contact and appointment summary from the totals, writes it to the labels on
        /// the UI thread, then closes the window after a one second pause; any exception here is
        /// swallowed.
        /// </summary>
        private void syncWorker_SyncCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string contactText = "";
            string calendarText = "";
            try
            {
                // With skipped contacts the summary shows two lines, for example 2 skipped and 8
                // synchronized out of 10.
                if (_skipped > 0)
                {
                    contactText = _skipped.ToString() + " contacts skipped.\n" + (_totalBrimeviaContact + _totalOutlookContact - _skipped).ToString() + " contacts synchronized.";
                }
                else if ((_totalBrimeviaContact + _totalOutlookContact) >= 0)
                {
                    contactText = (_totalBrimeviaContact + _totalOutlookContact).ToString() + " contacts synchronized.";
                }
                if ((_totalBrimeviaAppt + _totalOutlookAppt) >= 0)
                {
                    calendarText = (_totalBrimeviaAppt + _totalOutlookAppt).ToString() + " appointments synchronized.";
                }

                // Each label is updated through Invoke when called off its thread, otherwise set
                // directly.
                if (lblContact.InvokeRequired)
                {
                    SetContactTextCallback d = new SetContactTextCallback(SetContactText);
                    this.Invoke(d, new object[] { contactText });
                }
                else
                {
                    this.lblContact.Text = contactText;
                }
                if (lblAppt.InvokeRequired)
                {
                    SetCalendarTextCallback d = new SetCalendarTextCallback(SetCalendarText);
                    this.Invoke(d, new object[] { calendarText });
                }
                else
                {
                    this.lblAppt.Text = calendarText;
                }

                // The direct branch redraws, pauses and hides like RefreshScreen but leaves the
                // Cancel button visible.
                if (this.InvokeRequired)
                {
                    RefreshScreenCallback d = new RefreshScreenCallback(RefreshScreen);
                    this.Invoke(d, new object[] { });
                }
                else
                {
                    this.Refresh();
                    System.Threading.Thread.Sleep(1000);
                    this.Hide();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Stops the worker and hides the window; the button text is "Cancel" as set by the
        /// designer, so the check passes on each click.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (this.btnCancel.Text == "Cancel")
            {
                this.lblProgress.Text = "You cancelled the operation";
                // CancelAsync only raises CancellationPending, which the worker polls between
                // download phases and before each uploaded item, so work already running continues
                // until the next check.
                if (this.syncWorker.IsBusy)
                {
                    syncWorker.CancelAsync();
                }
                // The bar is hidden and the message stays up for one second on the UI thread
                // before the window closes.
                this.pbDownloadStatus.Visible = false;
                this.Refresh();
                System.Threading.Thread.Sleep(1000);
                this.Hide();
                // Checks again after the pause and repeats the cancellation request while the
                // worker is still running.
                if (this.syncWorker.IsBusy)
                {
                    syncWorker.CancelAsync();
                }
            }
        }

        /// <summary>
        /// Queries the sync table for outgoing contact rows with a delete action for the configured
        /// staff member, ordered by time, with processGetDeletedContacts as the handler.
        /// </summary>
        private void GetDeletedContacts()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SyncTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetDeletedContacts);
            string args = "where=esq.sync.type='out' " +
                        "and esq.sync.link_table='con' " +
                        "and esq.sync.action='D' " +
                        "and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " " +
                        "order by esq.sync.dtg";

            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Records each deleted contact's link GUID, appends its sync GUID for later cleanup, and
        /// deletes the matching Outlook contact; an error message ends the handler without touching
        /// the lists.
        /// </summary>
        private void processGetDeletedContacts(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            try
            {
                Hashtable[] data = databus.HdxRecordSet;
                // The list is created only for a non-empty result, so it stays null when nothing
                // was deleted and the loop below does not run.
                if (data.Length > 0)
                {
                    _deletedContactGuidList = new ArrayList(data.Length);
                }
                for (int i = 0; i < data.Length; ++i)
                {
                    string action = (string)data[i]["esq.sync.action"];
                    string guid = (string)data[i]["esq.sync.link_guid"];
                    // IOS-1997 get sync guid
                    string sync_guid = (string)data[i]["esq.sync.guid"];
                    _deletedContactGuidList.Add(guid);
                    // Rows without a sync GUID are still recorded as deleted but are not added to
                    // the cleanup list.
                    if (!string.IsNullOrEmpty(sync_guid))
                    {
                        _syncContactGuidList = _syncContactGuidList + sync_guid + ",";
                    }
                    if (action.ToUpper() == "D")
                    {
                        // IOS-2294
                        ContactItem conItem = null;
                        try
                        {
                            // Find throws or returns nothing when no contact carries the GUID;
                            // either way the row then needs no local delete.
                            conItem = (ContactItem)_allContactItems.Find("[BrimeviaContactGUID] = '" + guid + "'");
                        }
                        catch (System.Exception)
                        {
                        }
                        if (conItem != null)
                        {
                            // The GUID property is cleared before Delete so the removed item no
                            // longer carries the server contact GUID.
                            conItem.UserProperties["BrimeviaContactGUID"].Value = null;
                            conItem.Delete();
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Joins contacts with their outgoing sync rows for the configured staff member, ordered by
        /// sync time, and returns core fields plus the action and sync GUID for
        /// processGetNewUpdatedContactsResp.
        /// </summary>
        private void GetNewUpdatedContacts()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SQL";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetNewUpdatedContactsResp);
            string args = "sql=" + "select " +
                "esq.contact.guid as contact_guid, " +
                "esq.contact.first_name as first_name, " +
                "esq.contact.last_name as last_name, " +
                "esq.contact.middle_name as middle_name, " +
                "esq.contact.website as website, " +
                "esq.contact.private as private, " +
                "esq.contact.invoice_name as invoice_name, " +
                "esq.contact.description as description, " +
                "esq.sync.action as action, " +
                "esq.sync.guid as sync_guid, " +
                "esq.sync.dtg as dtg " +
                "from esq.contact, esq.sync where " +
                "esq.sync.type='out' " +
                "and esq.sync.link_table='con' " +
                "and esq.sync.link_guid=esq.contact.guid " +
                "and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " " +
                "order by esq.sync.dtg";
            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Turns each returned row into an Outlook contact: "I" creates one, "U" reuses or creates
        /// one and clears its email, address and phone fields, and "D" deletes it. Core fields and
        /// the GUID and Sync properties are set here, but items are saved later by
        /// syncWorker_SyncData after the detail passes.
        /// </summary>
        private void processGetNewUpdatedContactsResp(HdxDataBus2 databus)
        {
            // Cleared first so an error response does not leave the worker spinning.
            _waitFlag = false;

            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] data = databus.HdxRecordSet;
            // The map is created only when rows exist; the loop below does not run otherwise, so
            // no row touches a null map.
            if (data.Length > 0)
            {
                _contactList = new Hashtable(data.Length);
            }
            // Set true while rows are processed; the finally block clears it whether the loop ends
            // normally or by an exception.
            _waitFlag = true;
            try
            {
                for (int i = 0; i < data.Length; ++i)
                {
                    string action = (string)data[i]["action"];
                    string objGuid = (string)data[i]["contact_guid"];
                    // IOS-1997 get sync guid
                    string sync_guid = (string)data[i]["sync_guid"];
                    // Every row's sync GUID is collected, including rows that end up skipped, so
                    // all returned rows are cleared on the server.
                    if (!string.IsNullOrEmpty(sync_guid))
                    {
                        _syncContactGuidList = _syncContactGuidList + sync_guid + ",";
                    }
                    // A GUID also seen in the delete query is skipped so it is not recreated after
                    // its local copy was removed.
                    if (_deletedContactGuidList != null && _deletedContactGuidList.Contains(objGuid))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(objGuid))
                    {
                        continue;
                    }
                    ContactItem contactItem = null;
                    // Hashtable.Add throws if the same GUID comes twice with "I"; the outer catch
                    // then stops the loop for the remaining rows.
                    if (action.ToUpper() == "I")
                    {
                        contactItem = (ContactItem)ThisAddIn.thisApp.CreateItem(OlItemType.olContactItem);
                        _contactList.Add(objGuid, contactItem);
                    }
                    else if (action.ToUpper() == "U")
                    {
                        try
                        {
                            // An update first looks for the Outlook contact that carries this
                            // GUID, so it is changed in place rather than duplicated.
                            contactItem = (ContactItem)_allContactItems.Find("[BrimeviaContactGUID] = '" + objGuid + "'");
                        }
                        catch (System.Exception)
                        {
                        }
                        // IOS-2294
                        if (contactItem == null)
                        {
                            // If no saved contact exists, an item created by an earlier row in the
                            // same response is reused, otherwise a new one is created.
                            if (_contactList.ContainsKey(objGuid))
                            {
                                contactItem = (ContactItem)_contactList[objGuid];
                            }
                            else
                            {
                                contactItem = (ContactItem)ThisAddIn.thisApp.CreateItem(OlItemType.olContactItem);
                                _contactList.Add(objGuid, contactItem);
                            }
                        }
                        else
                        {
                            // The fields are cleared because the email, address and phone handlers
                            // fill only empty slots; without this the old values would stay and
                            // new ones would find no free slot.
                            _contactList[objGuid] = contactItem;
                            // delete all associated elements
                            contactItem.Email1Address = null;
                            contactItem.Email2Address = null;
                            contactItem.Email3Address = null;
                            contactItem.HomeAddress = null;
                            contactItem.BusinessAddress = null;
                            contactItem.OtherAddress = null;
                            contactItem.HomeTelephoneNumber = null;
                            contactItem.Home2TelephoneNumber = null;
                            contactItem.MobileTelephoneNumber = null;
                            contactItem.OtherTelephoneNumber = null;
                            contactItem.PrimaryTelephoneNumber = null;
                            contactItem.BusinessTelephoneNumber = null;
                            contactItem.Business2TelephoneNumber = null;
                            contactItem.HomeFaxNumber = null;
                            contactItem.BusinessFaxNumber = null;
                        }
                    }
                    else if (action.ToUpper() == "D")
                    {
                        // IOS-2294
                        try
                        {
                            // A delete removes the saved Outlook contact if one exists, otherwise
                            // any unsaved item created earlier in this response is dropped from
                            // the map.
                            contactItem = (ContactItem)_allContactItems.Find("[BrimeviaContactGUID] = '" + objGuid + "'");
                        }
                        catch (System.Exception)
                        {
                        }

                        if (contactItem == null)
                        {
                            if (_contactList.ContainsKey(objGuid))
                            {
                                _contactList.Remove(objGuid);
                            }
                        }
                        else
                        {
                            contactItem.UserProperties["BrimeviaContactGUID"].Value = null;
                            contactItem.Delete();
                        }
                        // Nulling the reference keeps the field assignments below from running for
                        // deleted rows.
                        contactItem = null;
                    }

                    if (contactItem != null)
                    {
                        contactItem.FirstName = (string)data[i]["first_name"];
                        contactItem.MiddleName = (string)data[i]["middle_name"];
                        contactItem.LastName = (string)data[i]["last_name"];
                        contactItem.WebPage = (string)data[i]["website"];
                        contactItem.CompanyName = (string)data[i]["invoice_name"];
                        contactItem.Body = (string)data[i]["description"];
                        // Sensitivity is set to private only for "Y" in any case; other values
                        // leave it unchanged.
                        if (string.Compare((string)data[i]["private"], "Y", true) == 0)
                        {
                            contactItem.Sensitivity = OlSensitivity.olPrivate;
                        }
                        // The GUID property is what later Find calls and the upload loops use to
                        // recognize this contact, and Sync true keeps it out of the next upload.
                        contactItem.UserProperties.Add("BrimeviaContactGUID", OlUserPropertyType.olText, true, OlUserPropertyType.olText);
                        contactItem.UserProperties["BrimeviaContactGUID"].Value = objGuid;
                        contactItem.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, Type.Missing);
                        contactItem.UserProperties["Sync"].Value = true;
                    }
                    // set total count
                    syncWorker.ReportProgress(Math.Min(100, (int)((((float)(i + 1)) / _totalBrimeviaContact) * 25 * cPart)));
                }
            }
            catch (System.Exception)
            {
            }
            finally //finally block always executes 
            {
                _waitFlag = false;
            }
        }

        /// <summary>
        /// Fetches email rows for every contact GUID in _contactGuidList, handled by
        /// processGetEmailResp.
        /// </summary>
        private void GetEmails()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.EmailTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetEmailResp);
            string args = "where=esq.email.contact_guid in " + _contactGuidList;
            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Puts each email into the first empty of the three email slots of its contact, so a
        /// fourth address for one contact is dropped; rows for unknown GUIDs are logged and
        /// skipped.
        /// </summary>
        private void processGetEmailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }

            Hashtable[] data = databus.HdxRecordSet;
            for (int i = 0; i < data.Length; ++i)
            {
                string contactGuid = (string)data[i]["esq.email.contact_guid"];
                string contactType = (string)data[i]["esq.email.contact_type"];
                string emailAddress = (string)data[i]["esq.email.email_address"];
                if (contactGuid != null && contactGuid.Length > 0)
                {
                    ContactItem item = (ContactItem)_contactList[contactGuid];
                    if (item == null)
                    {
                        _log = _log + "Cannot find email info for id=" + contactGuid;
                        continue;
                    }
                    // The slots are empty only because the update path cleared them, or because
                    // the item was newly created.
                    if (item.Email1Address == null)
                    {
                        item.Email1Address = emailAddress;
                    }
                    else if (item.Email2Address == null)
                    {
                        item.Email2Address = emailAddress;
                    }
                    else if (item.Email3Address == null)
                    {
                        item.Email3Address = emailAddress;
                    }
                }
                // set progress
                syncWorker.ReportProgress(
                    Math.Min(100, (int)(25 * cPart + (((float)(i + 1)) / data.Length) * 25 * cPart))
                );
            }
        }

        /// <summary>
        /// Fetches address rows for every contact GUID in _contactGuidList, handled by
        /// processGetAddressResp.
        /// </summary>
        private void GetAddress()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.AddressTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetAddressResp);
            string args = "where=esq.address.contact_guid in " + _contactGuidList;
            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                string.Empty,
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Writes each address into the Home, Business or Other block according to its contact
        /// type, and marks it as the mailing address when the primary flag is "Y". Progress covers
        /// the third quarter of the contact share.
        /// </summary>
        private void processGetAddressResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] data = databus.HdxRecordSet;
            for (int i = 0; i < data.Length; ++i)
            {
                string contactGuid = (string)data[i]["esq.address.contact_guid"];
                string contactType = (string)data[i]["esq.address.contact_type"];
                string primary = (string)data[i]["esq.address.isprimary"];
                // Both street lines are joined with a space, so a missing second line leaves a
                // trailing space.
                string street = ((string)data[i]["esq.address.address"])
                              + " " + ((string)data[i]["esq.address.address2"]);
                string city = (string)data[i]["esq.address.city"];
                string state = (string)data[i]["esq.address.state"];
                string zip = (string)data[i]["esq.address.zip"];
                string country = (string)data[i]["esq.address.country"];

                if (contactGuid != null && contactGuid.Length > 0)
                {
                    ContactItem item = (ContactItem)_contactList[contactGuid];
                    if (item == null)
                    {
                        _log = _log + "Cannot find address info for id=" + contactGuid;
                        continue;
                    }

                    // An address without a type fills the first empty block in the order Other,
                    // Home, Business, and is dropped when all three are set.
                    if (contactType == null || contactType.Length == 0)
                    {
                        if (item.OtherAddress == null)
                        {
                            item.OtherAddressStreet = street;
                            item.OtherAddressCity = city;
                            item.OtherAddressState = state;
                            item.OtherAddressPostalCode = zip;
                            // Country is written only when present, so an empty value leaves any
                            // existing country in place.
                            if ((country != null) && (country.Length > 0))
                            {
                                item.OtherAddressCountry = country;
                            }
                            // The mailing address is pointed at the block just filled when the row
                            // is primary.
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.OtherAddress;
                            }
                        }
                        else if (item.HomeAddress == null)
                        {
                            item.HomeAddressStreet = street;
                            item.HomeAddressCity = city;
                            item.HomeAddressState = state;
                            item.HomeAddressPostalCode = zip;
                            if ((country != null) && (country.Length > 0))
                            {
                                item.HomeAddressCountry = country;
                            }
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.HomeAddress;
                            }
                        }
                        else if (item.BusinessAddress == null)
                        {
                            item.BusinessAddressStreet = street;
                            item.BusinessAddressCity = city;
                            item.BusinessAddressState = state;
                            item.BusinessAddressPostalCode = zip;
                            if ((country != null) && (country.Length > 0))
                            {
                                item.BusinessAddressCountry = country;
                            }
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.BusinessAddress;
                            }
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Home.ToString(), true) == 0)
                    {
                        item.HomeAddressStreet = street;
                        item.HomeAddressCity = city;
                        item.HomeAddressState = state;
                        item.HomeAddressPostalCode = zip;
                        if ((country != null) && (country.Length > 0))
                        {
                            item.HomeAddressCountry = country;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.MailingAddress = item.HomeAddress;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Work.ToString(), true) == 0)
                    {
                        item.BusinessAddressStreet = street;
                        item.BusinessAddressCity = city;
                        item.BusinessAddressState = state;
                        item.BusinessAddressPostalCode = zip;
                        if ((country != null) && (country.Length > 0))
                        {
                            item.BusinessAddressCountry = country;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.MailingAddress = item.BusinessAddress;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Other.ToString(), true) == 0)
                    {
                        item.OtherAddressStreet = street;
                        item.OtherAddressCity = city;
                        item.OtherAddressState = state;
                        item.OtherAddressPostalCode = zip;
                        if ((country != null) && (country.Length > 0))
                        {
                            item.OtherAddressCountry = country;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.MailingAddress = item.OtherAddress;
                        }
                    }
                }
                // set progress
                syncWorker.ReportProgress(
                    Math.Min(100, (int)(50 * cPart + (((float)(i + 1)) / data.Length) * 25 * cPart))
                );
            }
        }

        /// <summary>
        /// Fetches phone rows for every contact GUID in _contactGuidList, handled by
        /// processGetPhoneNumberResp.
        /// </summary>
        private void GetPhoneNumbers()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.PhoneTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetPhoneNumberResp);
            string args = "where=esq.phone.contact_guid in " + _contactGuidList;
            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Places each phone number into a telephone slot of its contact according to type, trying
        /// a fixed order of fallback slots when the preferred one is taken, and sets the primary
        /// number when flagged. Progress covers the last quarter of the contact share.
        /// </summary>
        private void processGetPhoneNumberResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] data = databus.HdxRecordSet;
            for (int i = 0; i < data.Length; ++i)
            {
                string contactGuid = (string)data[i]["esq.phone.contact_guid"];
                string contactType = (string)data[i]["esq.phone.contact_type"];
                string primary = (string)data[i]["esq.phone.isprimary"];
                string phoneNumber = (string)data[i]["esq.phone.phone"];
                string extension = (string)data[i]["esq.phone.ext"];
                // An extension is appended after " x", for example number 1234 with extension 5
                // becomes "1234 x5".
                if (extension != null && extension.Length > 0)
                {
                    phoneNumber = phoneNumber + " x" + extension;
                }
                if (contactGuid != null && contactGuid.Length > 0)
                {
                    ContactItem item = (ContactItem)_contactList[contactGuid];
                    if (item == null)
                    {
                        _log = _log + "Cannot find phone number info for id=" + contactGuid;
                        continue;
                    }
                    // An untyped number fills the first empty slot in the order Other, Mobile,
                    // Home, Business, Business 2, Business fax, Home fax; fax slots never become
                    // the primary number on this path.
                    if (contactType == null || contactType.Length == 0)
                    {
                        if (item.OtherTelephoneNumber == null)
                        {
                            item.OtherTelephoneNumber = phoneNumber;
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = item.OtherTelephoneNumber;
                            }
                        }
                        else if (item.MobileTelephoneNumber == null)
                        {
                            item.MobileTelephoneNumber = phoneNumber;
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = item.MobileTelephoneNumber;
                            }
                        }
                        else if (item.HomeTelephoneNumber == null)
                        {
                            item.HomeTelephoneNumber = phoneNumber;
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = item.HomeTelephoneNumber;
                            }
                        }
                        else if (item.BusinessTelephoneNumber == null)
                        {
                            item.BusinessTelephoneNumber = phoneNumber;
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = item.BusinessTelephoneNumber;
                            }
                        }
                        else if (item.Business2TelephoneNumber == null)
                        {
                            item.Business2TelephoneNumber = phoneNumber;
                            if (string.Compare(primary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = item.Business2TelephoneNumber;
                            }
                        }
                        else if (item.BusinessFaxNumber == null)
                        {
                            item.BusinessFaxNumber = phoneNumber;
                        }
                        else if (item.HomeFaxNumber == null)
                        {
                            item.HomeFaxNumber = phoneNumber;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Home.ToString(), true) == 0)
                    {
                        if (item.HomeTelephoneNumber == null)
                        {
                            item.HomeTelephoneNumber = phoneNumber;
                        }
                        else if (item.Home2TelephoneNumber == null)
                        {
                            item.Home2TelephoneNumber = phoneNumber;
                        }
                        else if (item.OtherTelephoneNumber == null)
                        {
                            item.OtherTelephoneNumber = phoneNumber;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.PrimaryTelephoneNumber = phoneNumber;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Cell.ToString(), true) == 0)
                    {
                        if (item.MobileTelephoneNumber == null)
                        {
                            item.MobileTelephoneNumber = phoneNumber;
                        }
                        else if (item.OtherTelephoneNumber == null)
                        {
                            item.OtherTelephoneNumber = phoneNumber;
                        }
                        else if (item.Home2TelephoneNumber == null)
                        {
                            item.Home2TelephoneNumber = phoneNumber;
                        }
                        else if (item.Business2TelephoneNumber == null)
                        {
                            item.Business2TelephoneNumber = phoneNumber;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.PrimaryTelephoneNumber = phoneNumber;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Fax.ToString(), true) == 0)
                    {
                        if (item.BusinessFaxNumber == null)
                        {
                            item.BusinessFaxNumber = phoneNumber;
                        }
                        else if (item.HomeFaxNumber == null)
                        {
                            item.HomeFaxNumber = phoneNumber;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Work.ToString(), true) == 0)
                    {
                        if (item.BusinessTelephoneNumber == null)
                        {
                            item.BusinessTelephoneNumber = phoneNumber;
                        }
                        else if (item.Business2TelephoneNumber == null)
                        {
                            item.Business2TelephoneNumber = phoneNumber;
                        }
                        else if (item.OtherTelephoneNumber == null)
                        {
                            item.OtherTelephoneNumber = phoneNumber;
                        }
                        else if (item.Home2TelephoneNumber == null)
                        {
                            item.Home2TelephoneNumber = phoneNumber;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.PrimaryTelephoneNumber = phoneNumber;
                        }
                    }
                    else if (string.Compare(contactType, AddressType.Other.ToString(), true) == 0)
                    {
                        if (item.OtherTelephoneNumber == null)
                        {
                            item.OtherTelephoneNumber = phoneNumber;
                        }
                        else if (item.BusinessTelephoneNumber == null)
                        {
                            item.BusinessTelephoneNumber = phoneNumber;
                        }
                        else if (item.Business2TelephoneNumber == null)
                        {
                            item.Business2TelephoneNumber = phoneNumber;
                        }
                        else if (item.Home2TelephoneNumber == null)
                        {
                            item.Home2TelephoneNumber = phoneNumber;
                        }
                        if (string.Compare(primary, "Y", true) == 0)
                        {
                            item.PrimaryTelephoneNumber = phoneNumber;
                        }
                    }
                }
                // refresh progress bar
                syncWorker.ReportProgress(
                    Math.Min(100, (int)(75 * cPart + (((float)(i + 1)) / data.Length) * 25 * cPart))
                );
            }
        }

        /// <summary>
        /// Closes the collected sync GUID list, builds the list of deleted contact GUIDs, and sends
        /// up to three sync-table requests with the "D" code and processUpdateContactSyncResp as
        /// the handler. The last request covers outgoing insert and update rows whose contact no
        /// longer exists.
        /// </summary>
        private void UpdateContactSyncTable()
        {
            // Replacing the trailing comma closes the list, for example "(s1,s2," becomes
            // "(s1,s2)"; with no entries "(" becomes ")", whose length of 1 makes the checks below
            // skip the sync GUID request.
            _syncContactGuidList = _syncContactGuidList.Substring(0, _syncContactGuidList.Length - 1) + ")";
            string guidList = "(";

            if (_deletedContactGuidList != null)
            {
                for (int i = 0; i < _deletedContactGuidList.Count; ++i)
                {
                    guidList = guidList + _deletedContactGuidList[i] + ",";
                }
                guidList = guidList.Substring(
                    0,
                    guidList.Length - 1
                ) + ")";
            }

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SyncTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateContactSyncResp);
            // A length above 2 means at least one entry between the parentheses; deleted link
            // GUIDs are included only together with a non-empty sync GUID list.
            if (_syncContactGuidList.Length > 2 && guidList.Length > 2)
            {
                string args = "where=esq.sync.guid in " + _syncContactGuidList +
                            " or (esq.sync.link_guid in " + guidList +
                            " and esq.sync.link_table='con'" +
                            " and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + ")";
                databus.SendQuery(
                    databus.ServiceName,
                    "D",
                    args,
                    " ",
                    databus.CallbackMethod,
                    HdxAddInConfig.DebugFlag,
                    0);
            }
            else if (_syncContactGuidList.Length > 2)
            {
                string args = "where=esq.sync.guid in " + _syncContactGuidList;
                databus.SendQuery(
                    databus.ServiceName,
                    "D",
                    args,
                    " ",
                    databus.CallbackMethod,
                    HdxAddInConfig.DebugFlag,
                    0);
            }
            // delete from sync error, if no contact found
            string update_error = "where=esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " "
                            + "and esq.sync.action in ('I', 'U') "
                            + "and esq.sync.link_table='con' "
                            + "and esq.sync.type='out' "
                            + "and  esq.sync.link_guid not in (select guid from esq.contact)";

            // Sent on every call, whether or not any sync GUIDs were collected.
            databus.SendQuery(
                databus.ServiceName,
                "D",
                update_error,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                0);
        }
        /// <summary>
        /// Returns on error and otherwise does nothing; no result is read back.
        /// </summary>
        private static void processUpdateContactSyncResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
        }

        /// <summary>
        /// Queries the sync table for outgoing event rows with a delete action for the configured
        /// staff member, ordered by time, with processGetDeletedAppointmentsResp as the handler.
        /// </summary>
        private void GetDeletedAppointments()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SyncTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetDeletedAppointmentsResp);
            string args = "where=esq.sync.type='out' " +
                        "and esq.sync.link_table='evt' " +
                        "and esq.sync.action='D' " +
                        "and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " " +
                        "order by esq.sync.dtg";

            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Records deleted event GUIDs, appends their sync GUIDs, and deletes the Outlook
        /// appointment found by its event GUID property; the loop has no catch of its own.
        /// </summary>
        private void processGetDeletedAppointmentsResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] data = databus.HdxRecordSet;
            // The list stays null when nothing was returned, and the loop then does not run.
            if (data.Length > 0)
            {
                _deletedCalendarGuidList = new ArrayList(data.Length);
            }
            for (int i = 0; i < data.Length; ++i)
            {
                string guid = (string)data[i]["esq.sync.link_guid"];
                _deletedCalendarGuidList.Add(guid);
                string action = (string)data[i]["esq.sync.action"];
                // IOS-1997 get sync guid
                string sync_guid = (string)data[i]["esq.sync.guid"];
                if (!string.IsNullOrEmpty(sync_guid))
                {
                    _syncCalendarGuidList = _syncCalendarGuidList + sync_guid + ",";
                }
                AppointmentItem apptItem = null;
                if (action.ToUpper() == "D")
                {
                    // IOS-2294
                    string query = "[BrimeviaEventGUID] = '" + guid + "'";
                    try
                    {
                        // Find throws or returns nothing when no appointment carries the GUID,
                        // which leaves nothing to delete.
                        apptItem = (AppointmentItem)_allApptItems.Find(query);
                    }
                    catch (System.Exception)
                    {
                    }
                    if (apptItem != null)
                    {
                        apptItem.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Joins events with their outgoing sync rows for the configured staff member, ordered by
        /// sync time, returning times, subject, description, privacy, completion, matter and
        /// billing fields for processGetNewUpdatedAppointmentsResp.
        /// </summary>
        private void GetNewUpdatedAppointments()
        {
            TimeSpan span = new TimeSpan(30, 0, 0, 0);
            Utils.GetTimeInMilseconds(DateTime.Now.Subtract(span));

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SQL";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetNewUpdatedAppointmentsResp);
            string args = "sql=" + "select " +
                "esq.event.start_dtg as start_dtg, " +
                "esq.event.end_dtg as end_dtg, " +
                "esq.event.guid as event_guid, " +
                "esq.event.record_type_guid as record_type_guid, " +
                "esq.event.subject as subject, " +
                "esq.event.description as description, " +
                "esq.event.private as private, " +
                "esq.event.completed_dtg as completed_dtg, " +
                "esq.event.matter_guid as matter_guid, " +
                "esq.event.billable as billable, " +
                "esq.sync.action as action," +
                "esq.sync.guid as sync_guid, " +
                "esq.sync.dtg as dtg " +
                "from esq.event, esq.sync where " +
                "esq.sync.type='out'" +
                " and esq.sync.link_table='evt'" +
                " and esq.sync.link_guid=esq.event.guid" +
                " and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " " +
                "order by esq.sync.dtg";
            databus.SendQuery(
                databus.ServiceName,
                "R",
                args,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                1000);
        }
        /// <summary>
        /// Turns each row into an Outlook appointment: "I" creates one, "U" reuses or creates one
        /// and "D" deletes it; surviving items get times, details and GUID properties and are saved
        /// one by one. Any exception sends an error email and ends the loop.
        /// </summary>
        private void processGetNewUpdatedAppointmentsResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            Hashtable[] data = databus.HdxRecordSet;
            // With no rows _eventList stays null from Init, so the lookup methods below report no
            // synchronized events.
            if (data.Length == 0)
            {
                return;
            }
            if (data.Length > 0)
            {
                _eventList = new Hashtable(data.Length);
            }
            try
            {
                for (int i = 0; i < data.Length; ++i)
                {
                    string objGuid = (string)data[i]["event_guid"];
                    string action = (string)data[i]["action"];
                    string sync_guid = (string)data[i]["sync_guid"];
                    string evttype_guid = (string)data[i]["record_type_guid"];
                    // Sync GUIDs are collected before the skip checks, so skipped rows are still
                    // cleared on the server.
                    if (!string.IsNullOrEmpty(sync_guid))
                    {
                        _syncCalendarGuidList = _syncCalendarGuidList + sync_guid + ",";
                    }

                    if (_deletedCalendarGuidList != null && _deletedCalendarGuidList.Contains(objGuid))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(objGuid))
                    {
                        continue;
                    }
                    AppointmentItem appointmentItem = null;
                    // A repeated "I" for the same GUID leaves the item null, so only the first
                    // row's data is applied.
                    if (action.ToUpper() == "I")
                    {
                        if (!_eventList.ContainsKey(objGuid))
                        {
                            appointmentItem = (AppointmentItem)ThisAddIn.thisApp.CreateItem(OlItemType.olAppointmentItem);
                            _eventList.Add(objGuid, appointmentItem);
                        }
                    }
                    else if (action.ToUpper() == "U")
                    {
                        // IOS-2294
                        if (_eventList.ContainsKey(objGuid))
                        {
                            appointmentItem = (AppointmentItem)_eventList[objGuid];
                        }
                        else
                        {
                            string query = "[BrimeviaEventGUID] = '" + objGuid + "'";
                            try
                            {
                                appointmentItem = (AppointmentItem)_allApptItems.Find(query);
                            }
                            catch (System.Exception)
                            {
                            }
                            if (appointmentItem == null)
                            {
                                appointmentItem = (AppointmentItem)ThisAddIn.thisApp.CreateItem(OlItemType.olAppointmentItem);
                            }
                            _eventList.Add(objGuid, appointmentItem);
                        }
                    }
                    else if (action.ToUpper() == "D")
                    {
                        // IOS-2294
                        string query = "[BrimeviaEventGUID] = '" + objGuid + "'";
                        try
                        {
                            appointmentItem = (AppointmentItem)_allApptItems.Find(query);
                        }
                        catch (System.Exception)
                        {
                        }

                        // When no saved appointment is found, an unsaved item created earlier in
                        // this response is deleted and removed from the map.
                        if (appointmentItem == null)
                        {
                            if (_eventList.ContainsKey(objGuid))
                            {
                                ((AppointmentItem)(_eventList[objGuid])).Delete();
                                _eventList.Remove(objGuid);
                            }
                        }
                        else
                        {
                            appointmentItem.Delete();
                        }
                        appointmentItem = null;
                    }

                    if (appointmentItem != null)
                    {
                        appointmentItem.Subject = (string)data[i]["subject"];
                        // start_dtg is a millisecond time converted by Utils, and end_dtg is added
                        // as a millisecond offset, for example 3600000 makes the end one hour
                        // after the start.
                        DateTime start = Utils.GetDateTimeFromMilSeconds(
                            Convert.ToDouble(data[i]["start_dtg"], CultureInfo.InvariantCulture)
                        );
                        DateTime end = start.AddMilliseconds(
                            Convert.ToDouble(data[i]["end_dtg"], CultureInfo.InvariantCulture)
                        );
                        appointmentItem.StartUTC = start;
                        appointmentItem.EndUTC = end;
                        // IOS-1997 if event.is_completed and ignore_completed_events, skip it
                        double completedDtg = 0;
                        try
                        {
                            // An empty completion time, or one that fails to parse, leaves
                            // completedDtg at zero, meaning not completed.
                            if (((string)data[i]["completed_dtg"]).Trim().Length > 0)
                            {
                                completedDtg = Convert.ToDouble(data[i]["completed_dtg"], CultureInfo.InvariantCulture);
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        // When the event is completed and completed events are ignored by config,
                        // the subject and times stay set on the item but nothing else is set and
                        // the item is not saved here.
                        if (!(completedDtg > 100 && HdxAddInConfig.IgnoreCompletedEvets))
                        {
                            // The same offset in minutes, for example 3600000 divided by 60000
                            // gives 60.
                            appointmentItem.Duration = (Convert.ToInt32(data[i]["end_dtg"]) / 60000);

                            appointmentItem.Body = (string)data[i]["description"];
                            DateTime localStart = start.ToLocalTime();
                            // A reminder 15 minutes before is set only when the start is more than
                            // five minutes ahead in local time; otherwise the reminder is turned
                            // off.
                            if (DateTime.Compare(DateTime.Now.AddMinutes(5), localStart) < 0)
                            {
                                appointmentItem.ReminderMinutesBeforeStart = 15;
                            }
                            else
                            {
                                appointmentItem.ReminderSet = false;
                            }
                            if (string.Compare((string)data[i]["private"], "Y", true) == 0)
                            {
                                appointmentItem.Sensitivity = OlSensitivity.olPrivate;
                            }
                            string brimeviaMatterGuid = (string)data[i]["matter_guid"];
                            string billableEvent = (string)data[i]["billable"];
                            appointmentItem.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointmentItem.UserProperties["BrimeviaMatterGUID"].Value = brimeviaMatterGuid;
                            appointmentItem.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointmentItem.UserProperties["BrimeviaEventGUID"].Value = objGuid;
                            appointmentItem.UserProperties.Add("BrimeviaEventTypeGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointmentItem.UserProperties["BrimeviaEventTypeGUID"].Value = evttype_guid;
                            appointmentItem.UserProperties.Add("BillableEvent", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            // Billable is stored as "Y" only for a case-insensitive "Y", and as
                            // "N" for anything else, including null.
                            if (string.Compare(billableEvent, "Y", true) == 0)
                            {
                                appointmentItem.UserProperties["BillableEvent"].Value = "Y";
                            }
                            else
                            {
                                appointmentItem.UserProperties["BillableEvent"].Value = "N";
                            }
                            // Sync true keeps this appointment out of the upload loop of later
                            // runs.
                            appointmentItem.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, Type.Missing);
                            appointmentItem.UserProperties["Sync"].Value = true;
                            appointmentItem.Save();
                        }
                    }
                    // Moves through the appointment download segment, for example row 1 of 5 with
                    // ePart 0.25 and cPart 0.5 reports 5 plus 50, which is 55.
                    syncWorker.ReportProgress(
                        Math.Min(100, (int)((((float)(i + 1)) / _totalBrimeviaAppt) * 100 * ePart + cPart * 100))
                    );
                }
            }
            catch (System.Exception ex)
            {
                Utils.SendErrorEmail("exception caught in SyncTask, Brimevia=>Outlook: processGetNewUpdatedAppointmentsResp ", ex);
            }
        }

        /// <summary>
        /// Closes the collected appointment sync GUIDs, builds the deleted event GUID list, and
        /// sends up to three sync-table requests with the "D" code, the last covering outgoing
        /// insert and update rows whose event no longer exists.
        /// </summary>
        private void UpdateAppointmentSyncTable()
        {
            // For example "(e1," becomes "(e1)"; with nothing collected "(" becomes ")" and the
            // length checks below skip the sync GUID request.
            _syncCalendarGuidList = _syncCalendarGuidList.Substring(0, _syncCalendarGuidList.Length - 1) + ")";
            string guidList = "(";
            if (_deletedCalendarGuidList != null)
            {
                for (int i = 0; i < _deletedCalendarGuidList.Count; ++i)
                {
                    guidList = guidList + _deletedCalendarGuidList[i] + ",";
                }
                guidList = guidList.Substring(
                    0,
                    guidList.Length - 1
                ) + ")";
            }
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SyncTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateAppointmentSyncResp);
            // Deleted link GUIDs are included only when sync GUIDs were collected as well.
            if (_syncCalendarGuidList.Length > 2 && guidList.Length > 2)
            {
                string args = "where=esq.sync.guid in " + _syncCalendarGuidList +
                            " or (" +
                            "esq.sync.link_guid in " + guidList +
                            " and esq.sync.link_table='evt'" +
                            " and esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + ")";
                databus.SendQuery(
                    databus.ServiceName,
                    "D",
                    args,
                    " ",
                    databus.CallbackMethod,
                    HdxAddInConfig.DebugFlag,
                    0);
            }
            else if (_syncCalendarGuidList.Length > 2)
            {
                string args = "where=esq.sync.guid in " + _syncCalendarGuidList;
                databus.SendQuery(
                    databus.ServiceName,
                    "D",
                    args,
                    " ",
                    databus.CallbackMethod,
                    HdxAddInConfig.DebugFlag,
                    1);
            }

            // Sent on every call, clearing insert and update rows that point at events missing
            // from the event table.
            string update_error = "where=esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID + " "
                            + "and esq.sync.action in ('I', 'U') "
                            + "and esq.sync.link_table='evt' "
                            + "and esq.sync.type='out' "
                            + "and esq.sync.link_guid not in (select guid from esq.event)";

            databus.SendQuery(
                databus.ServiceName,
                "D",
                update_error,
                " ",
                databus.CallbackMethod,
                HdxAddInConfig.DebugFlag,
                0);
        }
        /// <summary>
        /// Returns on error and otherwise does nothing with the response.
        /// </summary>
        private void processUpdateAppointmentSyncResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
        }

        /// <summary>
        /// Each tick starts a run unless the worker is busy: Init computes the totals, and with
        /// work pending the window is shown and Start launches the worker.
        /// </summary>
        private void timerSync_Tick(object sender, EventArgs e)
        {
            if (syncWorker.IsBusy)
                return;
            Init();
            if (_total > 0)
            {
                lblProgress.Text = "Progress";
                pbDownloadStatus.Visible = true;
                btnCancel.Visible = true;
                this.Show();
                this.Refresh();

                this.Start();
            }
        }

        /// <summary>
        /// Returns true when the GUID was created or updated by the latest appointment download;
        /// false when the map is null or lacks the key.
        /// </summary>
        public bool EventSynchrnozedFromBrimevia(string eventGuid)
        {
            bool sync = false;
            if (_eventList != null && _eventList.ContainsKey(eventGuid))
            {
                sync = true;
            }
            return sync;
        }

        /// <summary>
        /// Drops a GUID from the latest appointment download map; does nothing when the map is null
        /// or lacks the key.
        /// </summary>
        public void RemoveEventFromSynchrnozedList(string eventGuid)
        {
            if (_eventList != null && _eventList.ContainsKey(eventGuid))
            {
                _eventList.Remove(eventGuid);
            }
        }

        /// <summary>
        /// Returns true when the GUID is in the latest contact download map; false when the map is
        /// null or lacks the key.
        /// </summary>
        public bool ContactSynchrnozedFromBrimevia(string contactGuid)
        {
            bool sync = false;
            if (_contactList != null && _contactList.ContainsKey(contactGuid))
            {
                sync = true;
            }
            return sync;
        }
        #endregion METHODS

        #region DESIGNER

        /// <summary>
        /// Disposes the designer container, which owns the timer, before the base form disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires the worker's DoWork, ProgressChanged and
        /// RunWorkerCompleted handlers with progress reporting and cancellation enabled; the timer
        /// gets a default interval of 120000 ms, which the constructor replaces when downloads are
        /// enabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncTask));
            this.pbDownloadStatus = new System.Windows.Forms.ProgressBar();
            this.syncWorker = new System.ComponentModel.BackgroundWorker();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.lblContact = new System.Windows.Forms.Label();
            this.lblAppt = new System.Windows.Forms.Label();
            this.timerSync = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // pbDownloadStatus
            // 
            this.pbDownloadStatus.Location = new System.Drawing.Point(66, 55);
            this.pbDownloadStatus.Name = "pbDownloadStatus";
            this.pbDownloadStatus.Size = new System.Drawing.Size(184, 25);
            this.pbDownloadStatus.Step = 1;
            this.pbDownloadStatus.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbDownloadStatus.TabIndex = 0;
            // 
            // syncWorker
            // 
            this.syncWorker.WorkerReportsProgress = true;
            this.syncWorker.WorkerSupportsCancellation = true;
            this.syncWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.syncWorker_SyncData);
            this.syncWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.syncWorker_SyncCompleted);
            this.syncWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.syncWorker_ProgressChanged);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(98, 90);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(12, 58);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(48, 13);
            this.lblProgress.TabIndex = 2;
            this.lblProgress.Text = "Progress";
            // 
            // lblContact
            // 
            this.lblContact.AutoEllipsis = true;
            this.lblContact.AutoSize = true;
            this.lblContact.Location = new System.Drawing.Point(8, 9);
            this.lblContact.Name = "lblContact";
            this.lblContact.Size = new System.Drawing.Size(202, 13);
            this.lblContact.TabIndex = 3;
            this.lblContact.Text = "Total contacts needs to be synchronized:";
            // 
            // lblAppt
            // 
            this.lblAppt.AutoEllipsis = true;
            this.lblAppt.AutoSize = true;
            this.lblAppt.Location = new System.Drawing.Point(9, 29);
            this.lblAppt.Name = "lblAppt";
            this.lblAppt.Size = new System.Drawing.Size(221, 13);
            this.lblAppt.TabIndex = 4;
            this.lblAppt.Text = "Total appoinments needs to be synchronized:";
            // 
            // timerSync
            // 
            this.timerSync.Interval = 120000;
            this.timerSync.Tick += new System.EventHandler(this.timerSync_Tick);
            // 
            // SyncTask
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(286, 121);
            this.Controls.Add(this.lblAppt);
            this.Controls.Add(this.lblContact);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pbDownloadStatus);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SyncTask";
            this.Text = "Synchronization Progress ...";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion DESIGNER
    }
}
