/*
 * Runs the first two-way synchronization between the server and Outlook on a BackgroundWorker,
 * with this form showing its progress. The constructor picks the caption and label text from
 * HdxAddInConfig flags and the caller's upload counts, and sets SyncCompleted at once when there
 * is nothing to do. Start launches the worker. The worker pages contacts and then events down in
 * blocks of CACHESIZE rows, through request and callback pairs that share fields such as
 * _contactList, _contactGuidList and cPart. It then uploads Outlook contacts and appointments that
 * have no true Sync property. Progress reaches the bar through ReportProgress, and the completed
 * handler writes totals before hiding or closing the form.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using System.Configuration;

using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;


namespace GaldeBex
{
    public partial class InitSyncTask : System.Windows.Forms.Form
    {
        /// <summary>
        /// Record count of the most recent contact page, including contacts already in Outlook.
        /// Each page overwrites it, so it is never a running total across pages.
        /// </summary>
        private int _totalContact = 0;
        /// <summary>
        /// Record count of the most recent event page, used as the divisor for per-item progress in
        /// processGetAppointmentResp.
        /// </summary>
        private int _totalAppt = 0;
        /// <summary>
        /// Collects a message for each email, address or phone row whose contact guid is not a key
        /// of the current page's _contactList. Messages are joined with no separator.
        /// </summary>
        private string _log;
        /// <summary>
        /// When above zero, the completed handler reports skipped and synchronized contacts instead
        /// of the plain total.
        /// </summary>
        private int _skipped = 0;
        /// <summary>
        /// Maps contact guid to a new, unsaved ContactItem for the current page only. The email,
        /// address and phone callbacks fill these items, then the worker saves them and sets this
        /// field to null before the next page.
        /// </summary>
        private Hashtable _contactList;
        /// <summary>
        /// Page size for both downloads: page n asks for rows n*40 through n*40+39, clipped to the
        /// last row.
        /// </summary>
        const int CACHESIZE =40;
        /// <summary>
        /// Items of the default Contacts folder, set when the worker starts. Used for guid lookups
        /// while downloading and walked from index 1 while uploading.
        /// </summary>
        Microsoft.Office.Interop.Outlook.Items _contactItems;
        /// <summary>
        /// Items of the default Calendar folder. Before the appointment upload it is replaced by a
        /// collection restricted to the last 30 days onward.
        /// </summary>
        Microsoft.Office.Interop.Outlook.Items _apptItems;
        /// <summary>
        /// Set by processGetContactResp while it builds items and cleared in its finally block. The
        /// worker spins on it right after GetContacts.
        /// </summary>
        bool _waitFlag = false;
        /// <summary>
        /// Parenthesized, comma-separated guid list such as "(g1,g2)", used in the "in" clause of
        /// the email, address and phone queries. Reset to empty after each page.
        /// </summary>
        string _contactGuidList;
        /// <summary>
        /// Fraction of events covered by the pages before the current one, for example 40/95, about
        /// 0.42, on page 1 of 95 events. processGetAppointmentResp scales its per-item progress
        /// into the part of the bar above this.
        /// </summary>
        float cPart;
        /// <summary>
        /// Contact count for the chosen download type. It is the divisor for contact progress and
        /// is added to the upload count in the final summary; it stays 0 when no contact download
        /// ran.
        /// </summary>
        int  downloadTotal;

        public bool SyncCompleted = false;    // true if synchronization completed uneventfully
        public bool SyncCancelled = false;    // true if user cancelled synchronization
        /// <summary>
        /// Being static, this is shared by every instance. The constructor resets it, Start sets
        /// it, and both Cancel and the completed handler clear it.
        /// </summary>
        public static bool Busy = false;     //if there's another instance of this task still running or not
        /// <summary>
        /// Upload counts passed in by the caller. They decide whether the upload phase runs, which
        /// labels show, and they are added into the final totals.
        /// </summary>
        private int _uploadContactCount = 0;
        private int _uploadApptCount = 0;

        /// <summary>
        /// Chooses the dialog's mode. Download mode applies when contacts or appointments are
        /// enabled and both init flags for that kind are still false. Otherwise upload mode applies
        /// when either count is positive. Otherwise SyncCompleted is already true before Start is
        /// ever called.
        /// </summary>
        public InitSyncTask(int uploadApptCount, int uploadContactCount)
        {
            InitializeComponent();
            // Clears the shared flag for this new instance; only Start sets it back to true.
            Busy = false;
            _uploadApptCount = uploadApptCount;
            _uploadContactCount = uploadContactCount;

            if ((HdxAddInConfig.DownloadContact && !HdxAddInConfig.InitContactSynchronized && !HdxAddInConfig.BrimeviaInitContactSynchronized) ||
                (HdxAddInConfig.DownloadAppointment && !HdxAddInConfig.InitAppointmentSynchronized && !HdxAddInConfig.BrimeviaInitAppointmentSynchronized))
            {
                this.Text = "MilaNix => Outlook ...";
                // These comparisons are case-sensitive. A type other than exactly "ALL" or "OWN",
                // or contacts not enabled, hides the contact label.
                if (HdxAddInConfig.DownloadContact && HdxAddInConfig.DownloadContactType == "ALL")
                {
                    lblContact.Text = ThisAddIn.InitialAllContactsCount.ToString() + " contacts will be synchronized to Outlook.";
                }
                else if (HdxAddInConfig.DownloadContact && HdxAddInConfig.DownloadContactType == "OWN")
                {
                    lblContact.Text = ThisAddIn.InitialMyContactsCount.ToString() + " contacts will be synchronized to Outlook.";
                }
                else
                {
                    lblContact.Visible = false;
                }

                // Repeats the appointment half of the mode test, so the appointment label stays
                // hidden when only contacts trigger download mode.
                if (HdxAddInConfig.DownloadAppointment && !HdxAddInConfig.InitAppointmentSynchronized && !HdxAddInConfig.BrimeviaInitAppointmentSynchronized)
                {
                    lblAppt.Text = ThisAddIn.InitialAppointmentCount.ToString() + " events will be synchronized to Outlook.";
                }
                else
                {
                    lblAppt.Visible = false;
                }
            }
            else if (_uploadApptCount > 0 || _uploadContactCount > 0)
            {
                this.Text = " Outlook => MilaNix ...";

                if (_uploadContactCount > 0)
                {
                    lblContact.Text = _uploadContactCount.ToString() + " contacts will be synchronized to MilaNix.";
                }
                else
                {
                    lblContact.Visible = false;
                }

                if (_uploadApptCount > 0)
                {
                    lblAppt.Text = _uploadApptCount.ToString() + " appointments will be synchronized to MilaNix.";
                }
                else
                {
                    lblAppt.Visible = false;
                }
            }
            else
            {
                // With nothing to download or upload, the dialog reports completion immediately;
                // the constructor never starts the worker.
                SyncCompleted = true;
            }
        }

        /// <summary>
        /// Launches the worker only when it is idle, so a second call during a run does nothing.
        /// Busy is set after RunWorkerAsync returns.
        /// </summary>
        public void Start()
        {
            if (!syncWorker.IsBusy)
            {
                syncWorker.RunWorkerAsync();
                Busy = true;
            }
        }

        /// <summary>
        /// Returns the current page's dictionary. The worker sets it to null after each page and
        /// never refills it afterwards, so once the contact download is finished it reads null.
        /// </summary>
        public Hashtable ContactList
        {
            get
            {
                return _contactList;
            }
        }

        /// <summary>
        /// Each callback delegate and setter pair below lets code off the UI thread route a control
        /// change through Invoke; the setters themselves touch the controls directly and must run
        /// on the UI thread.
        /// </summary>
        private delegate void SetProgressCallback(int percentage);
        private void SetProgress(int percentage)
        {
            this.pbDownloadStatus.Value = percentage;
        }

        private delegate void SetContactTextCallback(string text);
        private void SetContactText(string text)
        {
            this.lblContact.Text = text;
        }

        private delegate void SetCalendarTextCallback(string text);
        private void SetCalendarText(string text)
        {
            this.lblAppt.Text = text;
        }

        /// <summary>
        /// Final UI step when the completed handler runs off the UI thread. It hides Cancel,
        /// repaints, blocks the UI thread for one second and then hides the form instead of closing
        /// it.
        /// </summary>
        private delegate void RefreshScreenCallback();
        private void RefreshScreen()
        {
            this.btnCancel.Visible = false;
            this.Refresh();
            System.Threading.Thread.Sleep(1000);
            // Hide the form window
            this.Hide();
        }

        /// <summary>
        /// Switches the form from download text to upload text between the two phases. The worker
        /// calls it through Invoke, and it ends by showing the form again.
        /// </summary>
        private delegate void RefreshDownloadScreenCallback();
        private void RefreshDownloadScreen()
        {
            this.Text = "Outlook => MilaNix ...";
            if (_uploadContactCount > 0)
            {
                lblContact.Text = _uploadContactCount.ToString() + " contacts will be synchronized to MilaNix.";
            }
            else
            {
                lblContact.Visible = false;
            }

            if (_uploadApptCount > 0)
            {
                lblAppt.Text = _uploadApptCount.ToString() + " appointments will be synchronized to MilaNix.";
            }
            else
            {
                lblAppt.Visible = false;
            }

            this.Refresh();
            this.Show();
        }
        
        /// <summary>
        /// Acts only while the button caption is "Cancel", as InitializeComponent sets it. It
        /// requests cancellation, records SyncCancelled, clears Busy, shows a message for one
        /// second, then closes and disposes the form. The completed handler later sees IsDisposed
        /// and returns.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (btnCancel.Text == "Cancel")
            {
                this.lblProgress.Text = "You cancelled the sync operation";
                // CancelAsync only raises CancellationPending. The worker stops at its next check,
                // between pages or between items, so any page or item in progress still finishes.
                if (this.syncWorker.IsBusy)
                    this.syncWorker.CancelAsync();
                this.SyncCancelled = true;
                Busy = false;
                this.pbDownloadStatus.Visible = false;
                this.Refresh();
                // Blocks the UI thread for one second after Refresh so the cancel message is
                // painted before the form closes.
                Thread.Sleep(1000);
                this.Close();
                this.Dispose();
            }
        }

        /// <summary>
        /// Requests one page of contacts for an inclusive row range. For example, loopIdx 2 gives
        /// rows 80 to 119, clipped to 80 to 94 when there are 95 contacts. Here the type comparison
        /// ignores case. A type other than OWN or ALL sends no request, so _contactList stays null
        /// for that page.
        /// </summary>
        private void GetContacts(int loopIdx)
        {
            int startRow, endRow;

            startRow = loopIdx * CACHESIZE;
            endRow = (loopIdx + 1) * CACHESIZE - 1;
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.ContactForm";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetContactResp);

	      if (HdxAddInConfig.DownloadContactType.ToUpper() == "OWN")
            {
                if (endRow >= ThisAddIn.InitialMyContactsCount)
                {
                    endRow = ThisAddIn.InitialMyContactsCount - 1;
                }
                // OWN pages only contacts whose staff_guid equals the configured StaffGUID; the
                // count passed last is the same total used for clipping.
                databus.SendCacheQuery(databus.ServiceName, "R", "where=esq.contact.staff_guid=" + HdxAddInConfig.StaffGUID,
                     "", databus.CallbackMethod, HdxAddInConfig.DebugFlag, startRow, endRow, ThisAddIn.InitialMyContactsCount);
            }
            else if (HdxAddInConfig.DownloadContactType.ToUpper() == "ALL")
            {
                if (endRow >= ThisAddIn.InitialAllContactsCount)
                {
                    endRow = ThisAddIn.InitialAllContactsCount - 1;
                }
                // ALL pages every contact whose private field is not 'Y' or is null.
                databus.SendCacheQuery(databus.ServiceName, "R", "where=esq.contact.private!='Y' or esq.contact.private is null",
                     " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, startRow, endRow, ThisAddIn.InitialAllContactsCount);
            }
        }

        /// <summary>
        /// Callback for one contact page. An error is only shown in a message box, leaving
        /// _contactList as it was. Otherwise each record is looked up by its BrimeviaContactGUID
        /// property. Only guids with no match get a new, unsaved ContactItem in _contactList;
        /// contacts already in Outlook are left unchanged.
        /// </summary>
        private void processGetContactResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] records = databus.HdxRecordSet;
                // This count includes records that already exist in Outlook, which later add
                // nothing to _contactList.
                _totalContact = records.Length;
                if (_totalContact > 0)
                {
                    // With zero records the dictionary is not replaced. It stays null, as on the
                    // first page or as the worker left it after the previous page, so nothing is
                    // saved for this page.
                    _contactList = new Hashtable(_totalContact);
                }
               _waitFlag = true;
                try
                {
                    for (int i = 0; i < _totalContact; ++i)
                    {
                        String first_name, last_name, guid;
                        first_name = (String)records[i]["esq.contact.first_name"];
                        last_name = (String)records[i]["esq.contact.last_name"];
                        guid = (String)records[i]["esq.contact.guid"];
                        ContactItem find = null;

                        try
                        {
                            // Matching uses the BrimeviaContactGUID user property written below. A
                            // Find that throws, for example when no item has that property defined
                            // yet, is treated as not found, so a new contact is created.
                            find = (ContactItem)_contactItems.Find("[BrimeviaContactGUID] = '" + guid + "'");
                        }
                        catch (Exception)
                        {
                        }

                        if (find == null)
                        {
                            // The item is saved later, by the worker, after the email, address and
                            // phone callbacks have filled it. A duplicate or null guid within one
                            // page makes the _contactList.Add below throw, and the catch rethrows
                            // that exception.
                            ContactItem item = (ContactItem)ThisAddIn.thisApp.CreateItem(OlItemType.olContactItem);
                            item.FirstName = first_name;
                            item.MiddleName = (String)records[i]["esq.contact.middle_name"];
                            item.LastName = last_name;
                            item.WebPage = (String)records[i]["esq.contact.website"];
                            item.CompanyName = (String)records[i]["esq.contact.invoice_name"];
                            item.Body = (String)records[i]["esq.contact.description"];
                            // The guid property is not added to the folder fields, but Sync is
                            // added to them with the last argument left missing.
                            item.UserProperties.Add("BrimeviaContactGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            item.UserProperties["BrimeviaContactGUID"].Value = guid;
                            // A true Sync property makes the upload phase skip this contact, so a
                            // contact that was just downloaded is not sent back.
                            item.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, Type.Missing);
                            item.UserProperties["Sync"].Value = true;

                            // Save the contact in memory for phone#, address and email info
                            _contactList.Add(guid, item);
                        }
                    }
                }
                catch
                {
                    // Reaches the contact try block in SyncWorker_SyncData, so the download is not
                    // marked as synchronized.
                    throw;
                }
                finally
                {
                    // Clears the flag even when record processing throws, so the worker's spin
                    // loop always ends.
                    _waitFlag = false;
                }
            }
        }

        /// <summary>
        /// One request for every email row whose contact_guid is in the current page's guid list.
        /// The worker calls it only after building that list from a non-empty _contactList.
        /// </summary>
        private void GetEmails()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.EmailTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetEmailResp);
            databus.SendQuery(databus.ServiceName, "R", "where=esq.email.contact_guid in " + _contactGuidList,
                            " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 2000);
        }

        /// <summary>
        /// Gives each email to the first empty slot of Email1, Email2 and Email3 on its contact, in
        /// record order. A fourth or later email for one contact is dropped. Rows with an empty
        /// guid are ignored.
        /// </summary>
        private void processGetEmailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] records = databus.HdxRecordSet;

                for (int i = 0; i < records.Length; ++i)
                {
                    string contact_guid, contact_type, email_addr;
                    contact_guid = (String)records[i]["esq.email.contact_guid"];
                    contact_type = (String)records[i]["esq.email.contact_type"];
                    email_addr = (String)records[i]["esq.email.email_address"];

                    if (contact_guid != null && contact_guid.Length > 0)
                    {
                        // The Hashtable indexer returns null for a missing key. That covers every
                        // contact that already existed in Outlook, since only new items were
                        // added, so its emails go to _log.
                        ContactItem item = (ContactItem)_contactList[contact_guid];
                        if (item == null)
                        {
                            _log = _log + "Cannot find email info for id=" + contact_guid;
                            continue;
                        }
                        else if (item.Email1Address == null)
                        {
                            item.Email1Address = email_addr;
                        }
                        else if(item.Email2Address == null)
                        {
                            item.Email2Address = email_addr;
                        }
                        else if (item.Email3Address == null)
                        {
                            item.Email3Address = email_addr;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same request pattern as GetEmails, for address rows of the current page's contacts.
        /// </summary>
        private void GetAddress()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.AddressTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetAddressResp);
            databus.SendQuery(databus.ServiceName, "R", "where=esq.address.contact_guid in " + _contactGuidList,
                            "", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 2000);
        }

        /// <summary>
        /// Puts each address into one of Outlook's three address groups. Untyped rows fill Other,
        /// then Home, then Business, whichever composite address is still null. Typed rows write
        /// straight into their own group and overwrite what was there. A row whose isprimary is 'Y'
        /// also sets MailingAddress to the address just written.
        /// </summary>
        private void processGetAddressResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] records = databus.HdxRecordSet;

                for (int i = 0; i < records.Length; ++i)
                {
                    string contact_guid, contact_type, isPrimary, address, address2, city, state, zip, country;
                    contact_guid = (String)records[i]["esq.address.contact_guid"];
                    contact_type = (String)records[i]["esq.address.contact_type"];
                    isPrimary = (String)records[i]["esq.address.isprimary"];
                    address = (String)records[i]["esq.address.address"];
                    address2 = (String)records[i]["esq.address.address2"];
                    city = (String)records[i]["esq.address.city"];
                    state = (String)records[i]["esq.address.state"];
                    zip = (String)records[i]["esq.address.zip"];
                    country = (String)records[i]["esq.address.country"];

                    if (contact_guid != null && contact_guid.Length > 0)
                    {
                        ContactItem item = (ContactItem)_contactList[contact_guid];
                        if (item == null)
                        {
                            _log = _log + "Cannot find address info for id=" + contact_guid;
                            continue;
                        }

                        // An untyped row uses the first free group; a fourth untyped row for the
                        // same contact is dropped.
                        if (contact_type == null || contact_type.Length == 0)
                        {
                            if (item.OtherAddress == null)
                            {
                                // A null address2 concatenates as empty. "1 Main St" with no
                                // address2 becomes "1 Main St " with a trailing space.
                                item.OtherAddressStreet = address + " " + address2;
                                item.OtherAddressCity = city;
                                item.OtherAddressState = state;
                                item.OtherAddressPostalCode = zip;
                                if (country != null && country.Length > 0)
                                    item.OtherAddressCountry = country;

                                // The comparison ignores case, so "y" also counts; a null
                                // isPrimary never matches.
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.MailingAddress = item.OtherAddress;
                                }
                            }
                            else if (item.HomeAddress == null)
                            {
                                item.HomeAddressStreet = address + " " + address2;
                                item.HomeAddressCity = city;
                                item.HomeAddressState = state;
                                item.HomeAddressPostalCode = zip;
                                if (country != null && country.Length > 0)
                                    item.HomeAddressCountry = country;

                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.MailingAddress = item.HomeAddress;
                                }
                            }

                            else if (item.BusinessAddress == null)
                            {
                                item.BusinessAddressStreet = address + " " + address2;
                                item.BusinessAddressCity = city;
                                item.BusinessAddressState = state;
                                item.BusinessAddressPostalCode = zip;
                                if (country != null && country.Length > 0)
                                    item.BusinessAddressCountry = country;

                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.MailingAddress = item.BusinessAddress;
                                }
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Home.ToString(), true) == 0)
                        {
                            // Unlike the untyped branch, this writes without checking for an
                            // existing home address, so a later Home row replaces an earlier one.
                            item.HomeAddressStreet = address + " " + address2;
                            item.HomeAddressCity = city;
                            item.HomeAddressState = state;
                            item.HomeAddressPostalCode = zip;
                            if (country != null && country.Length > 0)
                                item.HomeAddressCountry = country;

                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.HomeAddress;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Work.ToString(), true) == 0)
                        {
                            item.BusinessAddressStreet = address + " " + address2;
                            item.BusinessAddressCity = city;
                            item.BusinessAddressState = state;
                            item.BusinessAddressPostalCode = zip;
                            if (country != null && country.Length > 0)
                                item.BusinessAddressCountry = country;

                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.BusinessAddress;
                            }

                        }
                        else if (String.Compare(contact_type, AddressType.Other.ToString(), true) == 0)
                        {
                            item.OtherAddressStreet = address + " " + address2;
                            item.OtherAddressCity = city;
                            item.OtherAddressState = state;
                            item.OtherAddressPostalCode = zip;
                            if (country != null && country.Length > 0)
                                item.OtherAddressCountry = country;

                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.MailingAddress = item.OtherAddress;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same request pattern as GetEmails and GetAddress, for phone rows of the current page's
        /// contacts.
        /// </summary>
        private void GetPhoneNumbers()
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.PhoneTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetPhoneNumberResp);
            databus.SendQuery(databus.ServiceName, "R", "where=esq.phone.contact_guid in " + _contactGuidList,
                            " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 4000);
        }

        /// <summary>
        /// Phones are routed by type into Outlook's fixed fields, each type with its own fallback
        /// order, and extra numbers past the last fallback are dropped. For typed numbers except Fax,
        /// PrimaryTelephoneNumber is set from isprimary even when no slot was free.
        /// </summary>
        private void processGetPhoneNumberResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] records = databus.HdxRecordSet;
                for (int i = 0; i < records.Length; ++i)
                {
                    string contact_guid, contact_type, phone, ext, isPrimary;
                    contact_guid = (String)records[i]["esq.phone.contact_guid"];
                    contact_type = (String)records[i]["esq.phone.contact_type"];
                    isPrimary = (String)records[i]["esq.phone.isprimary"];
                    phone = (String)records[i]["esq.phone.phone"];
                    ext = (String)records[i]["esq.phone.ext"];

                    // The extension is appended to the number. "555-0100" with ext "12" becomes
                    // "555-0100 x12"; a null phone with an extension becomes " x12".
                    if (ext != null && ext.Length > 0)
                    {
                        phone = phone + " x" + ext;
                    }

                    if (contact_guid != null && contact_guid.Length > 0)
                    {
                        ContactItem item = (ContactItem)_contactList[contact_guid];
                        // Contacts that existed before this run are not in _contactList, so their
                        // phone rows are logged and skipped.
                        if (item == null)
                        {
                            _log = _log + "Cannot find phone number info for id=" + contact_guid;
                            continue;
                        }

                        // Untyped numbers fill the first null among Other, Mobile, Home, Business
                        // and Business2, then the two fax fields. Primary is set only when one of
                        // the five voice fields took the number.
                        if (contact_type == null || contact_type.Length == 0)
                        {
                            if (item.OtherTelephoneNumber == null)
                            {
                                item.OtherTelephoneNumber = phone;
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.PrimaryTelephoneNumber = item.OtherTelephoneNumber;
                                }
                            }
                            else if (item.MobileTelephoneNumber == null)
                            {
                                item.MobileTelephoneNumber = phone;
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.PrimaryTelephoneNumber = item.MobileTelephoneNumber;
                                }
                            }
                            else if (item.HomeTelephoneNumber == null)
                            {
                                item.HomeTelephoneNumber = phone;
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.PrimaryTelephoneNumber = item.HomeTelephoneNumber;
                                }
                            }
                            else if (item.BusinessTelephoneNumber == null)
                            {
                                item.BusinessTelephoneNumber = phone;
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.PrimaryTelephoneNumber = item.BusinessTelephoneNumber;
                                }
                            }
                            else if (item.Business2TelephoneNumber == null)
                            {
                                item.Business2TelephoneNumber = phone;
                                if (String.Compare(isPrimary, "Y", true) == 0)
                                {
                                    item.PrimaryTelephoneNumber = item.Business2TelephoneNumber;
                                }
                            }
                            else if (item.BusinessFaxNumber == null)
                            {
                                item.BusinessFaxNumber = phone;
                            }
                            else if (item.HomeFaxNumber == null)
                            {
                                item.HomeFaxNumber = phone;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Home.ToString(), true) == 0)
                        {
                            // Home numbers try Home, then Home2, then Other.
                            if (item.HomeTelephoneNumber == null)
                            {
                                item.HomeTelephoneNumber = phone;
                            }
                            else if (item.Home2TelephoneNumber == null)
                            {
                                item.Home2TelephoneNumber = phone;
                            }
                            else if (item.OtherTelephoneNumber == null)
                            {
                                item.OtherTelephoneNumber = phone;
                            }
                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = phone;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Cell.ToString(), true) == 0)
                        {
                            // Cell numbers try Mobile, then Other, Home2 and Business2.
                            if (item.MobileTelephoneNumber == null)
                            {
                                item.MobileTelephoneNumber = phone;
                            }
                            else if (item.OtherTelephoneNumber == null)
                            {
                                item.OtherTelephoneNumber = phone;
                            }
                            else if (item.Home2TelephoneNumber == null)
                            {
                                item.Home2TelephoneNumber = phone;
                            }
                            else if (item.Business2TelephoneNumber == null)
                            {
                                item.Business2TelephoneNumber = phone;
                            }
                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = phone;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Fax.ToString(), true) == 0)
                        {
                            // Fax numbers try BusinessFax, then HomeFax, and never become the
                            // primary number.
                            if (item.BusinessFaxNumber == null)
                            {
                                item.BusinessFaxNumber = phone;
                            }
                            else if (item.HomeFaxNumber == null)
                            {
                                item.HomeFaxNumber = phone;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Work.ToString(), true) == 0)
                        {
                            // Work numbers try Business, then Business2, Other and Home2.
                            if (item.BusinessTelephoneNumber == null)
                            {
                                item.BusinessTelephoneNumber = phone;
                            }
                            else if (item.Business2TelephoneNumber == null)
                            {
                                item.Business2TelephoneNumber = phone;
                            }
                            else if (item.OtherTelephoneNumber == null)
                            {
                                item.OtherTelephoneNumber = phone;
                            }
                            else if (item.Home2TelephoneNumber == null)
                            {
                                item.Home2TelephoneNumber = phone;
                            }
                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = phone;
                            }
                        }
                        else if (String.Compare(contact_type, AddressType.Other.ToString(), true) == 0)
                        {
                            // Other numbers try Other, then Business, Business2 and Home2.
                            if (item.OtherTelephoneNumber == null)
                            {
                                item.OtherTelephoneNumber = phone;
                            }
                            else if (item.BusinessTelephoneNumber == null)
                            {
                                item.BusinessTelephoneNumber = phone;
                            }
                            else if (item.Business2TelephoneNumber == null)
                            {
                                item.Business2TelephoneNumber = phone;
                            }
                            else if (item.Home2TelephoneNumber == null)
                            {
                                item.Home2TelephoneNumber = phone;
                            }
                            if (String.Compare(isPrimary, "Y", true) == 0)
                            {
                                item.PrimaryTelephoneNumber = phone;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Requests one page of events using the same inclusive paging as GetContacts, clipped to
        /// InitialAppointmentCount - 1. The filter keeps events for the configured staff and staff
        /// calendar whose start_dtg, in milliseconds, is greater than startDtg.
        /// </summary>
        private void GetAppointments(int loopIdx, System.Int64 startDtg)
        {
            int startRow, endRow;

            startRow = loopIdx * CACHESIZE;
            endRow = (loopIdx + 1) * CACHESIZE - 1;
            if (endRow >= ThisAddIn.InitialAppointmentCount)
            {
                endRow = ThisAddIn.InitialAppointmentCount - 1;
            }

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.EventForm";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetAppointmentResp);
            databus.SendCacheQuery(databus.ServiceName, "R", 
                "where=esq.event.staff_guid=" + HdxAddInConfig.StaffGUID + 
                " and esq.event.staff_calendar_guid=" + HdxAddInConfig.StaffCalendarGUID + 
                "  and esq.event.start_dtg >" + startDtg.ToString(),
                " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, startRow, endRow, ThisAddIn.InitialAppointmentCount);
        }

        /// <summary>
        /// Creates and saves one Outlook appointment per server event. An event is skipped if an
        /// appointment already has the same BrimeviaEventGUID, or the same start, end and subject.
        /// Any exception aborts the rest of the page and shows a message box.
        /// </summary>
        private void processGetAppointmentResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                string subject = "";
                string evtGuid = "";
                DateTime evtStart = System.DateTime.MinValue;

                Hashtable[] records = databus.HdxRecordSet;
                // The page's record count is the divisor of the per-item progress below.
                _totalAppt = records.Length;
                try
                { 
                for (int i = 0; i < records.Length; ++i)
                {
                    subject = (String)records[i]["esq.event.subject"];
                    // start_dtg is parsed with the invariant culture and converted by Utils.
                    // end_dtg is added to the start as milliseconds, so it is used as a duration:
                    // 3600000 puts the end one hour after the start.
                    evtStart = Utils.GetDateTimeFromMilSeconds(Convert.ToDouble(records[i]["esq.event.start_dtg"],
                        System.Globalization.CultureInfo.InvariantCulture));
                    DateTime evtEnd = evtStart.AddMilliseconds(Convert.ToDouble(records[i]["esq.event.end_dtg"],
                        System.Globalization.CultureInfo.InvariantCulture));
                    evtGuid = (String)records[i]["esq.event.guid"];
                    string evtEventType = (String)records[i]["esq.event.record_type_guid"];

                    // Events saved by an earlier run carry this property, so a match here skips
                    // the record. A Find that throws is treated as no match.
                    string filter = "[BrimeviaEventGUID] = '" + evtGuid + "'";
                    AppointmentItem find = null;
                    try
                    {
                        find = (AppointmentItem)_apptItems.Find(filter);
                    }
                    catch(Exception)
                    {
                    }

                    if(find == null)
                    {
                        // The item is created before the time and subject check below. If that
                        // check finds a match, the item is released without being saved.
                        AppointmentItem item = (AppointmentItem)ThisAddIn.thisApp.CreateItem(OlItemType.olAppointmentItem);
                        item.Subject = subject;
                        item.StartUTC = evtStart;
                        item.EndUTC = evtEnd;
                        // Duration is end_dtg in milliseconds divided by 60000, using integer
                        // division, so 5400000 gives 90 minutes. A value outside the Int32 range
                        // throws, and the catch below then skips the rest of the page.
                        item.Duration = Convert.ToInt32(records[i]["esq.event.end_dtg"]) / (1000 * 60);
                        item.Body = (String)records[i]["esq.event.description"];

                        // These escapes let the subject sit inside the single-quoted Find filter:
                        // Bob's "Q3" becomes Bob''s Q3. The item's Subject was set before this. A
                        // null subject throws here and ends the page.
                        subject = subject.Replace("'", "''");
                        subject = subject.Replace("\"", "");

                        // The second duplicate test matches Start and End formatted with "g", the
                        // current culture's short date and time, plus the subject. Appointments
                        // entered by hand at the same minute with the same subject are therefore
                        // not duplicated.
                        if ((AppointmentItem)_apptItems.Find("[Start]='" + item.Start.ToString("g") + "' AND [End]='" + item.End.ToString("g") + "' AND [Subject]='" + subject + "'") == null)
                        {
                            DateTime localTime = evtStart.ToLocalTime();
                            // A reminder 15 minutes ahead is set only when the event starts more
                            // than five minutes from now. An event 10 minutes away gets one; an
                            // event 3 minutes away gets none.
                            if (System.DateTime.Compare(DateTime.Now.AddMinutes(5), localTime) < 0)
                                item.ReminderMinutesBeforeStart = 15;
                            else
                                item.ReminderSet = false;

                            // 'Y' in any case marks the appointment private; any other value,
                            // including null, leaves the default sensitivity.
                            if (String.Compare((String)records[i]["esq.event.private"], "Y", true) == 0)
                            {
                                item.Sensitivity = OlSensitivity.olPrivate;
                            }
                            string matterGuid = (String)records[i]["esq.event.matter_guid"];
                            string billableEvent = (String)records[i]["esq.event.billable"];

                            //store the info about associated matter (if any) and event guid in the appointment so we can retrieve them later
                            item.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            item.UserProperties["BrimeviaMatterGUID"].Value = matterGuid;


                            // The GUID Find above relies on this property on later runs.
                            item.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            item.UserProperties["BrimeviaEventGUID"].Value = evtGuid;


                            item.UserProperties.Add("BrimeviaEventTypeGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
			                item.UserProperties["BrimeviaEventTypeGUID"].Value = evtEventType;

                            // Stored as "Y" or "N" only; a null or other billable value becomes
                            // "N".
                            item.UserProperties.Add("BillableEvent", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            if (string.Compare(billableEvent, "Y", true) == 0)
                            {
			                    item.UserProperties["BillableEvent"].Value = "Y";
                            }
                            else
                            {
			                    item.UserProperties["BillableEvent"].Value = "N";
                            }

                            // A true Sync property makes the upload loop skip this appointment.
                            item.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, System.Reflection.Missing.Value);
                            item.UserProperties["Sync"].Value = true;

                            // The item is saved and then released at once, so nothing holds it
                            // after this iteration.
                            item.Save();
                            Marshal.ReleaseComObject(item);
                            // Progress is cPart*100 plus this item's share of the remaining
                            // (1-cPart)*100. With 95 events on page 1, cPart is about 0.421; after
                            // the 10th of 40 records it is 0.25*57.9 + 42.1, which gives 56. Only
                            // saved items report progress.
                            syncWorker.ReportProgress(System.Math.Min(100, (int)(((float)(i + 1) / (float)_totalAppt) * 100 * (1 - cPart) + cPart * 100)));
                        }
                        else
                            Marshal.ReleaseComObject(item);
                    }
                }
                }
                catch(Exception ex)
                {
                    // The message names the failing record. The rest of this page is skipped, and
                    // the worker continues with the next page.
                    MessageBox.Show("Error during Calendar Sync with MilaNix.\nEvent subject=" + subject + " eventguid=" + evtGuid 
                        + " Start DateTime=" + evtStart.ToString() + "\n" + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Sends a "U" update that sets the staff opts to the current HdxAddInConfig.StaffOpts
        /// followed by flag, for the configured staff guid. The worker then appends the same text
        /// locally, so both sides stay equal.
        /// </summary>
        private void UpdateInitSyncFlag(string flag)
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.StaffTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateInitSyncFlag);
            databus.SendQuery(databus.ServiceName, "U", ";esq.staff.opts=" + HdxAddInConfig.StaffOpts + flag + ";where=esq.staff.guid=" + HdxAddInConfig.StaffGUID,
                " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        /// <summary>
        /// A server error becomes an exception. When it is raised inside the worker's contact or
        /// event block, that block's catch reports it, and the local StaffOpts and synchronized
        /// flag are left unchanged.
        /// </summary>
        private void processUpdateInitSyncFlag(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                throw new Exception(databus.ErrorMsg);
            }
        }

        /// <summary>
        /// Sends a "D" delete of sync rows for this staff whose link_table is tableName and whose
        /// type is 'out'. The worker passes "con" after contacts and "evt" after events.
        /// </summary>
        private void CleanSyncTable(string tableName)
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.SyncTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processCleanSyncTableResp);
            databus.SendQuery(databus.ServiceName, "D",
                "where=esq.sync.staff_guid=" + HdxAddInConfig.StaffGUID +
                " and esq.sync.link_table='" + tableName + "'" + 
                " and type='out'" 
                , " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        /// <summary>
        /// As with the flag update, an error here surfaces as an exception in the calling worker
        /// block.
        /// </summary>
        private void processCleanSyncTableResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                throw new Exception(databus.ErrorMsg);
            }
        }

        /// <summary>
        /// DoWork handler. The outer try catches everything, so the worker always completes
        /// normally. Each phase has its own try, so a failed contact download still lets the event
        /// download and the uploads run. Every CancellationPending check returns at once, which
        /// skips the flag updates for the phase being cancelled.
        /// </summary>
        private void SyncWorker_SyncData(object sender, DoWorkEventArgs e)
        {
            try
            {
                int i = 0;
                Microsoft.Office.Interop.Outlook.NameSpace session = ThisAddIn.thisApp.GetNamespace("MAPI");
                // Open the application configuration.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                // Both folder item collections are set before any phase, because the download
                // callbacks search them.
                MAPIFolder contacts = session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                _contactItems = contacts.Items;
                MAPIFolder calendar = session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                _apptItems = calendar.Items;

                try
                {
                    // Downloads contacts only when enabled and neither init flag is set; the flags
                    // set at the end of this block stop repeat runs.
                    if (HdxAddInConfig.DownloadContact && !HdxAddInConfig.InitContactSynchronized && !HdxAddInConfig.BrimeviaInitContactSynchronized)
                    {
                        int totalLoopCount = 0;
                        // These comparisons are case-sensitive. Another value leaves downloadTotal
                        // unchanged and totalLoopCount at 0, so one page is still attempted.
                        if (HdxAddInConfig.DownloadContactType == "ALL")
                        {
                            this.downloadTotal = ThisAddIn.InitialAllContactsCount;
                            // The loop below is inclusive, so it runs (count-1)/40 + 1 pages. With 95
                            // contacts that is 2 + 1 = 3 pages: 0-39, 40-79 and 80-94.
                            totalLoopCount = (ThisAddIn.InitialAllContactsCount - 1) / CACHESIZE;
                        }
                        else if (HdxAddInConfig.DownloadContactType == "OWN")
                        {
                            this.downloadTotal = ThisAddIn.InitialMyContactsCount;
                            // Integer division truncates toward zero, so a count of 0 gives
                            // (0-1)/40 = 0. One page still runs, with endRow clipped to -1.
                            totalLoopCount = (ThisAddIn.InitialMyContactsCount - 1) / CACHESIZE;
                        }
                        for (int loopIdx = 0; loopIdx <= totalLoopCount; ++loopIdx)
                        {
                            // Checked once per page. Returning here leaves the synchronized flags
                            // unset, so a later run starts the download again.
                            if (syncWorker.CancellationPending)
                                return;
                            // The value is loopIdx*40 over the total, in percent. With 95
                            // contacts and loopIdx 1 it is 1*40/95*100, which is 42.
                            syncWorker.ReportProgress(System.Math.Min(100, (int)((float)(loopIdx * CACHESIZE) / (float)this.downloadTotal * 100)));

                            // Sends the page request whose callback creates the new items in
                            // _contactList.
                            GetContacts(loopIdx);
                            //Busy wait until all data are received, otherwise the callback will never 
                            //have chance to execute
                            do
                            {
                            } while (_waitFlag);

                            // Null when the page had no records or the request reported an error;
                            // then nothing is saved for this page.
                            if (_contactList != null)
                            {
                                if (_contactList.Count > 0)
                                {
                                    // Keys g1 and g2 give "(g1,g2," and the Substring below trims
                                    // the last comma to give "(g1,g2)". Hashtable key order is not
                                    // defined, so the order in the list varies.
                                    _contactGuidList = "(";
                                    foreach (string guid in _contactList.Keys)
                                    {
                                        if (!string.IsNullOrEmpty(guid))
                                        {
                                            _contactGuidList = _contactGuidList + guid + ",";
                                        }
                                    }

                                    _contactGuidList = _contactGuidList.Substring(0, _contactGuidList.Length - 1) + ")";

                                    // All three queries use the list built above and write into
                                    // the items in _contactList; the save loop below expects them
                                    // to have finished filling those items.
                                    GetEmails();
                                    GetAddress();
                                    GetPhoneNumbers();
                                }

                                // Need to put everything in one place and then write  each one separately.
                                i = 0;
                                // i counts only new items. On page 1 with 95 contacts, the 5th
                                // saved item reports (40+5)/95, which is 47 percent; pages with
                                // contacts that already existed therefore report less.
                                foreach (string guid in _contactList.Keys)
                                {
                                    ++i;
                                    ContactItem item = (ContactItem)_contactList[guid];
                                    item.Save();
                                    syncWorker.ReportProgress(System.Math.Min(100, (int)(((float)(loopIdx * CACHESIZE + i) / (float)this.downloadTotal) * 100)));
                                    // After release, the dictionary's entry can no longer be used,
                                    // which is why the dictionary is dropped after the loop.
                                    Marshal.ReleaseComObject(item);
                                }
                            }

                            // === Manually perform garbage collection to avoid the overhead of garbage 
                            // collection being done while database connections are held open.

                            _contactList = null;
                            // Cleared before the next page so the old guid list is never reused.
                            _contactGuidList = "";
                            System.GC.Collect();
                            System.Threading.Thread.Sleep(100);
                        }

                        // Adds "out:c|" to the server's staff opts only when it is not already
                        // there, and mirrors it locally so a second call in the same session
                        // appends nothing.
                        if (HdxAddInConfig.StaffOpts.IndexOf("out:c") < 0)
                        {
                            this.UpdateInitSyncFlag("out:c" + "|");
                            HdxAddInConfig.StaffOpts = HdxAddInConfig.StaffOpts + "out:c" + "|";
                        }
                        // If the cleanup or the flag update threw, control skips to the catch and
                        // this flag stays false.
                        this.CleanSyncTable("con");
                        HdxAddInConfig.BrimeviaInitContactSynchronized = true;
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure is reported through Utils, and the event phase below still runs.
                    Utils.SendErrorEmail("exception caught in InitSync MilaNix => Outlook, Contact", ex);
                }
                
                try
                {
                    if (HdxAddInConfig.DownloadAppointment)
                    {
                        // Unlike the contact test, this runs unless both appointment init flags
                        // are set.
                        if (!HdxAddInConfig.InitAppointmentSynchronized || !HdxAddInConfig.BrimeviaInitAppointmentSynchronized)
                        {
                            TimeSpan ts = new TimeSpan(30, 0, 0, 0);
                            // Only events starting after this moment are asked for. A run now
                            // covers events from 30 days back onward, converted to milliseconds by
                            // Utils.
                            System.Int64 startDtg = Utils.GetTimeInMilseconds(System.DateTime.Now.Subtract(ts));

                            int totalLoopCount = 0;
                            // Same inclusive page count as contacts: 95 events give (95-1)/40 = 2,
                            // so pages 0, 1 and 2 run.
                            totalLoopCount = (ThisAddIn.InitialAppointmentCount - 1) / CACHESIZE;

                            for (int loopIdx = 0; loopIdx <= totalLoopCount; ++loopIdx)
                            {
                                if (syncWorker.CancellationPending)
                                    return;
                                syncWorker.ReportProgress(System.Math.Min(100, (int)(((float)(loopIdx * CACHESIZE) / (float)ThisAddIn.InitialAppointmentCount) * 100)));
                                // cPart must be set before GetAppointments, since that request's
                                // callback reads it to scale progress.
                                cPart = ((float)(loopIdx * CACHESIZE) / (float)ThisAddIn.InitialAppointmentCount);
                                GetAppointments(loopIdx, startDtg);

                                // === Manually perform garbage collection to avoid the overhead of garbage 
                                // collection being done while database connections are held open.

                                System.GC.Collect();
                                System.Threading.Thread.Sleep(100);
                            }
                            // Same once-only append as for contacts, with "out:e|".
                            if (HdxAddInConfig.StaffOpts.IndexOf("out:e") < 0)
                            {
                                this.UpdateInitSyncFlag("out:e" + "|");
                                HdxAddInConfig.StaffOpts = HdxAddInConfig.StaffOpts + "out:e" + "|";
                           }
                            // As for contacts, this flag is set only when the flag update and
                            // cleanup did not throw.
                            this.CleanSyncTable("evt");
                            HdxAddInConfig.BrimeviaInitAppointmentSynchronized = true;
                       }
                    }
                }
                catch (System.Exception ex)
                {
                    Utils.SendErrorEmail("exception caught in InitSync MilaNix => Outlook, Event", ex);
                }


                // Shows a full bar and pauses one second whenever either download is enabled, even
                // if both were already synchronized.
                if (HdxAddInConfig.DownloadContact || HdxAddInConfig.DownloadAppointment)
                {
                    syncWorker.ReportProgress(100);
                    System.Threading.Thread.Sleep(1000);
                }

                // Last check before the upload phase; returning here skips all uploads.
                if (syncWorker.CancellationPending)
                    return;
                if (_uploadApptCount > 0 || _uploadContactCount > 0)
                {
                    // On the worker thread InvokeRequired is normally true. The else branch sets
                    // the same text as RefreshDownloadScreen but does not call Show.
                    if (this.InvokeRequired)
                    {
                        RefreshDownloadScreenCallback d = new RefreshDownloadScreenCallback(RefreshDownloadScreen);
                        this.Invoke(d, new object[] { });
                    }
                    else
                    {
                        this.Text = "Outlook => MilaNix ...";
                        if (_uploadContactCount > 0)
                        {
                            lblContact.Text = _uploadContactCount.ToString() + " contacts will be synchronized to MilaNix.";
                        }
                        else
                        {
                            lblContact.Visible = false;
                        }

                        if (_uploadApptCount > 0)
                        {
                            lblAppt.Text = _uploadApptCount.ToString() + " appointments will be synchronized to MilaNix.";
                        }
                        else
                        {
                            lblAppt.Visible = false;
                        }
                    }

                    // Resets the bar so the upload phase starts from zero.
                    syncWorker.ReportProgress(0);
                    if (_uploadContactCount > 0)
                    {
                        i = 0;
                        // Outlook collections are indexed from 1, so j runs from 1 to Count, and
                        // Count is read again on each pass.
                        for (int j = 1; j <= _contactItems.Count; j++)
                        {
                            if (syncWorker.CancellationPending)
                                return;
                            try
                            {
                                i++;
                                // Every 50th item triggers a collection and a 100 ms pause.
                                if (i % 50 == 0)
                                {
                                    // === Manually perform garbage collection to avoid the overhead of garbage 
                                    // collection being done while database connections are held open.
                                    System.GC.Collect();
                                    System.Threading.Thread.Sleep(100);
                                }

                                // The as-cast yields null for items that are not ContactItem, such
                                // as distribution lists; these are skipped but still counted in
                                // the progress.
                                ContactItem myContactt = _contactItems[j] as ContactItem;
                                if (myContactt != null) 
                                {
                                    // Contacts whose Sync property exists and is true, such as
                                    // those just downloaded, are released and skipped.
                                    if(myContactt.UserProperties["Sync"] != null)
                                    {
                                        if ((bool)myContactt.UserProperties["Sync"].Value)
                                        {
                                            Marshal.ReleaseComObject(myContactt);
                                            syncWorker.ReportProgress(System.Math.Min(100, (int)(((float)j / (float)_contactItems.Count) * 100)));
                                            continue;
                                        }
                                    }

                                    // The contact is passed to ContactMonitor.UploadContact.
                                    ContactMonitor.UploadContact(myContactt);
                                }
                                syncWorker.ReportProgress(System.Math.Min(100, (int)(((float)j / (float)_contactItems.Count) * 100)));
                                if (myContactt != null)
                                    Marshal.ReleaseComObject(myContactt);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one item is reported, and the loop moves on to the
                                // next index.
                                Utils.SendErrorEmail("exception caught in InitSync Outlook => MilaNix, Contact", ex);
                            }
                        }
                        // Marks the contact upload as done both in memory and in the exe's
                        // appSettings. If the InitContactSynchronized key is missing, the indexer
                        // returns null, and the exception reaches the outer catch, which skips the
                        // appointment upload.
                        HdxAddInConfig.InitContactSynchronized = true;
                        config.AppSettings.Settings["InitContactSynchronized"].Value = "true";
                        config.Save(ConfigurationSaveMode.Modified);
                        ConfigurationManager.RefreshSection("appSettings");
                        // The appointment step below saves through this newly opened configuration
                        // object.
                        config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    }

                    if (_uploadApptCount > 0)
                    {
                        TimeSpan ts = new TimeSpan(30, 0, 0, 0);
                        System.DateTime startTime = System.DateTime.Now.Subtract(ts);
                        // The filter keeps items starting from 30 days ago, written with the
                        // current culture's "g" format that Restrict parses.
                        string filter = "[Start] >= '" + startTime.ToString("g") + "'";
                        _apptItems = calendar.Items.Restrict(filter);

                        i = 0;
                        for (int j = 1; j <= _apptItems.Count; j++)
                        {
                            if (syncWorker.CancellationPending)
                                return;
                            try
                            {
                                i++;
                                if (i % 50 == 0)
                                {
                                    // === Manually perform garbage collection to avoid the overhead of garbage 
                                    // collection being done while database connections are held open.
                                    System.GC.Collect();
                                    System.Threading.Thread.Sleep(100);
                                }

                                // A direct cast: an item that is not an AppointmentItem throws,
                                // and the per-item catch reports it.
                                AppointmentItem myAppt = (AppointmentItem)(_apptItems[j]);
                                // Appointments already marked with a true Sync property, such as
                                // those downloaded above, are skipped.
                                if (myAppt.UserProperties["Sync"] != null)
                                {
                                    if ((bool)myAppt.UserProperties["Sync"].Value)
                                    {
                                        Marshal.ReleaseComObject(myAppt);
                                        syncWorker.ReportProgress(System.Math.Min(100, (int)((float)j / (float)_apptItems.Count * 100)));
                                        continue;
                                    }
                                }
                                string matterGuid, matterName, evtGuid, evtTypeGuid, billable, repeatIds;
                                bool synced;
                                // Fills the matter and event details stored on the appointment;
                                // evtGuid decides both the meeting branch and whether the upload
                                // below is an update.
                                EsqCalendarRibbon.CheckMatterInfo(myAppt, out matterGuid, out matterName, out evtGuid, out evtTypeGuid, out billable, out repeatIds, out synced);

                                // A received meeting organized by someone other than the current
                                // user is never uploaded. When it carries an event guid, the staff
                                // is added as an attendee, the guid properties are stored, and
                                // Sync is set so later passes skip it. Without a guid it is only
                                // released.
                                if (myAppt.MeetingStatus == OlMeetingStatus.olMeetingReceived && ThisAddIn.thisApp.Session.CurrentUser.Name.Equals(myAppt.Organizer) == false)
                                {
                                    if (evtGuid != null && evtGuid.Length > 0)
                                    {
                                        EsqCalendarRibbon.AddMeetingAttendee(evtGuid, HdxAddInConfig.StaffGUID);
                                        myAppt.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                        myAppt.UserProperties["BrimeviaMatterGUID"].Value = matterGuid;
                                        myAppt.UserProperties.Add("BrimeviaMatterLabel", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                        myAppt.UserProperties["BrimeviaMatterLabel"].Value = matterName;
                                        myAppt.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                        myAppt.UserProperties["BrimeviaEventGUID"].Value = evtGuid;
                                        myAppt.UserProperties.Add("BrimeviaEventTypeGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                                        myAppt.UserProperties["BrimeviaEventTypeGUID"].Value = evtTypeGuid;
                                        myAppt.UserProperties.Add("Sync", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olYesNo, true, System.Reflection.Missing.Value);
                                        myAppt.UserProperties["Sync"].Value = true;
                                        myAppt.Save();
                                        syncWorker.ReportProgress(System.Math.Min(100, (int)((float)j / (float)_apptItems.Count * 100)));
                                        Marshal.ReleaseComObject(myAppt);
                                        continue;
                                    }
                                    Marshal.ReleaseComObject(myAppt);
                                    continue;
                                }

                                // Other appointments go through EsqCalendarRibbon. With a known
                                // event guid the ribbon is told the appointment is not new and
                                // given that guid; otherwise the IsNewAppointment default applies.
                                EsqCalendarRibbon calenRibbon = new EsqCalendarRibbon();
                                calenRibbon.CurrentAppointmentItem = myAppt;
                                if (evtGuid != null && evtGuid.Length > 0)
                                {
                                    calenRibbon.IsNewAppointment = false;
                                    calenRibbon.EventGUID = evtGuid;
                                }
                                calenRibbon.UploadAppointment();
                                syncWorker.ReportProgress(System.Math.Min(100, (int)((float)j / (float)_apptItems.Count * 100)));
                                Marshal.ReleaseComObject(myAppt);
                            }
                            catch (Exception ex)
                            {
                                Utils.SendErrorEmail("exception caught in InitSync Outlook => MilaNix, Event", ex);
                            }
                        }
                        // Same persistence as for contacts, under the InitAppointmentSynchronized
                        // key, which must exist in appSettings.
                        HdxAddInConfig.InitAppointmentSynchronized = true;
                        config.AppSettings.Settings["InitAppointmentSynchronized"].Value = "true";
                        config.Save(ConfigurationSaveMode.Modified);
                        ConfigurationManager.RefreshSection("appSettings");
                    }
                }
                // Final full bar, followed by a one-second pause before the worker completes.
                syncWorker.ReportProgress(100);
                System.Threading.Thread.Sleep(1000);
            }
            catch (System.Exception ex)
            {
                // Catches anything the phase blocks did not, including configuration errors, so
                // DoWork itself never throws.
                Utils.SendErrorEmail("Other Init Synchronization excpetion", ex);
            }
        }


        /// <summary>
        /// Clamps the value to 0 to 100, so 120 becomes 100 and -5 becomes 0, because setting
        /// ProgressBar.Value outside its Minimum and Maximum throws. The designer leaves those at
        /// the defaults of 0 and 100.
        /// </summary>
        private void SyncWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int percent = e.ProgressPercentage;
            if (e.ProgressPercentage < 0)
                percent = 0;
            if (e.ProgressPercentage > 100)
                percent = 100;
            // Normally BackgroundWorker raises this event on the UI thread; the Invoke branch
            // covers a call from another thread.
            if (this.pbDownloadStatus.InvokeRequired)
            {
                SetProgressCallback d = new SetProgressCallback(SetProgress);
                this.Invoke(d, new object[] { percent });
            }
            else
            {
                this.pbDownloadStatus.Value = percent;
            }
        }

        /// <summary>
        /// Runs after DoWork returns, even when DoWork caught its own exceptions, so SyncCompleted
        /// is set regardless of per-item failures; not when Cancel has already disposed the form.
        /// </summary>
        private void SyncWorker_SyncCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (this.IsDisposed)
                return;
            string contactText = "";
            string calendarText = "";
            this.SyncCompleted = true;
            Busy = false;
            // The skipped branch reports this page-level count against _totalContact. Otherwise
            // the total is downloadTotal plus the upload count: 95 downloaded and 3 uploaded read
            // "98 contacts synchronized."
            if (this._skipped > 0)
            {
                contactText = this._skipped.ToString() + " contacts skipped.\n" + (this._totalContact - this._skipped).ToString() + " contacts synchronized.";
            }
            else if (this._totalContact >= 0)
            {

                contactText = (this.downloadTotal + this._uploadContactCount).ToString() + " contacts synchronized.";
            }

            if (this._totalAppt >= 0)
            {
                // Uses the initial event count plus the upload count, not the number of
                // appointments actually saved.
                calendarText = (ThisAddIn.InitialAppointmentCount + this._uploadApptCount).ToString() + " appointments synchronized.";
            }

            // Each label update is routed through Invoke when the handler runs off the UI thread.
            if (this.lblContact.InvokeRequired)
            {
                SetContactTextCallback d4 = new SetContactTextCallback(SetContactText);
                this.Invoke(d4, new object[] { contactText });
            }
            else
            {
                this.lblContact.Text = contactText;
            }
            if (this.lblAppt.InvokeRequired)
            {
                SetCalendarTextCallback d5 = new SetCalendarTextCallback(SetCalendarText);
                this.Invoke(d5, new object[] { calendarText });
            }
            else
            {
                this.lblAppt.Text = calendarText;
            }
            // Off the UI thread, RefreshScreen hides the form. On the UI thread, the handler
            // blocks for two seconds and then closes and disposes the form.
            if (this.InvokeRequired)
            {
                RefreshScreenCallback d = new RefreshScreenCallback(RefreshScreen);
                this.Invoke(d, new object[] { });
            }
            else
            {
                this.Refresh();
                System.Threading.Thread.Sleep(2000);
                // Close the form window
                this.Close();
                this.Dispose();
            }
        }


    }
}
