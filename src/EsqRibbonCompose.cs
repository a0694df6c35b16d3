/*
 * Adds a group to the Outlook new-mail ribbon that ties the message being written to a matter, can
 * time it as billable work, and files it when it is sent. Load takes the mail item from the
 * inspector, restores the matter, event, inbox and duration values saved on it as user properties,
 * and hooks the application's ItemSend event. Each change of matter or duration calls
 * AddMatterInfo, which writes those values back onto the item and saves it. On send, UploadEmail
 * posts the mail, an optional time event and its attachments through HdxDataBus2 queries. Their
 * callbacks store the returned guids in _eventGUID and _inboxGUID, and later queries and
 * AddMatterInfo read those fields.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Ribbon;
using System.Collections.Generic;
using System.Globalization;

namespace GaldeBex
{
    public partial class EsqRibbonCompose : RibbonBase
    {
        #region Variables and Properties

        /// <summary>
        /// Maps each matter label to its matter guid, copied from ThisAddIn.MatterList by
        /// PopulateMatterList; cmbMatter_TextChanged looks labels up here.
        /// </summary>
        SortedList _matterList = new SortedList();
        private string _selectedMatterGuid;
        public string SelectedMatterGuid
        {
            get { return _selectedMatterGuid; }
            set { _selectedMatterGuid = value; }
        }

        private string _selectedMatterLabel;
        public string SelectedMatterLabel
        {
            get { return _selectedMatterLabel; }
            set { _selectedMatterLabel = value; }
        }
        private Microsoft.Office.Interop.Outlook.MailItem _currentMailItem;
        public Microsoft.Office.Interop.Outlook.MailItem CurrentMailItem
        {
            get { return _currentMailItem; }
            set { _currentMailItem = value; }
        }

        /// <summary>
        /// Guid of the stored outgoing mail, set by processUploadSentEmailResp or restored from the
        /// item, and sent by LinkEmailToIRIS.
        /// </summary>
        private string _inboxGUID;
        /// <summary>
        /// Guid of the time event, set by processAddEventResp or restored from the item;
        /// AddMatterInfo sets the "Time?" flag from whether it is empty.
        /// </summary>
        private string _eventGUID;

        /// <summary>
        /// Matter folder found for the selected matter; when AutoMove is on it becomes the item's
        /// sent-items folder.
        /// </summary>
        private MAPIFolder _destFolder;
        public MAPIFolder DestMAPIFolder
        {
            get { return _destFolder; }
            set { _destFolder = value; }
        }

        /// <summary>
        /// Times billable work; it is started by the Billable box or the Start button and stopped
        /// by Stop or on send.
        /// </summary>
        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Last stopwatch reading taken by the timer tick; UploadEmail uses it as the event length
        /// when no default duration is configured.
        /// </summary>
        TimeSpan _elapsed;
        /// <summary>
        /// Billable time in milliseconds, stored on the item as BrimeviaEventDuration; zero means
        /// no time has been set yet.
        /// </summary>
        int _duration;
        public int Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        /// <summary>
        /// Set true when the mail upload returns an error and false when it succeeds.
        /// </summary>
        bool _bNeedConnection = false;
        public bool NeedConnection
        {
            get { return _bNeedConnection; }
            set { _bNeedConnection = value; }
        }

        /// <summary>
        /// Set true by the send handler; UploadEmail combines it with BillComposeEmailEvent to
        /// decide whether to file a time event.
        /// </summary>
        bool emailComposed = false;
        public bool EmailComposed
        {
            get { return emailComposed; }
            set { emailComposed = value; }
        }

        private bool _isComposing;

        /// <summary>
        /// Attachments that have any value for this property are left out of the upload in
        /// UploadEmail.
        /// </summary>
        private const string PR_ATTACH_CONTENT_ID =
            "http://schemas.microsoft.com/mapi/proptag/0x3712001E";

        #endregion

        #region Constructor

        /// <summary>
        /// The only constructor that builds the ribbon controls and hooks Close, so only this one
        /// unhooks ItemSend when the ribbon closes.
        /// </summary>
        public EsqRibbonCompose()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
            this.Close += new EventHandler(EsqRibbonCompose_Close);
        }

        /// <summary>
        /// Only stores the item; it builds no controls and hooks no Close handler.
        /// </summary>
        public EsqRibbonCompose(Microsoft.Office.Interop.Outlook.MailItem item)
            : base(Globals.Factory.GetRibbonFactory())
        {
            _currentMailItem = item;
        }

        /// <summary>
        /// Presets the matter and the item without building controls; Load would later override
        /// these from the item's saved properties.
        /// </summary>
        public EsqRibbonCompose(string matterGuid, Microsoft.Office.Interop.Outlook.MailItem item, string matterLabel)
            : base(Globals.Factory.GetRibbonFactory())
        {
            _selectedMatterGuid = matterGuid;
            _currentMailItem = item;
            _selectedMatterLabel = matterLabel;
        }

        #endregion

        #region Event

        /// <summary>
        /// Runs on Outlook's application-wide send event, works on this ribbon's own item rather
        /// than the Item argument, and never sets Cancel, so sending always goes on.
        /// </summary>
        private void Application_ItemSend(object Item, ref bool Cancel)
        {
            EmailComposed = true;
            // Only a billable mail whose time has not been set by the stopwatch, the time box or
            // saved properties is timed here; times under 0.1 h are rounded up to 0.1, others to
            // one decimal.
            if (_duration == 0 && chkBillable.Checked == true)
            {
                sw.Stop();
                if (sw.Elapsed.TotalHours < 0.1)
                {
                    this.txtDuration.Text = "0.1";
                }
                else
                    this.txtDuration.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.0}", sw.Elapsed.TotalHours);
                // Hours in the box are converted to milliseconds for the event. For example, 0.1 h
                // gives 0.1 × 3600 × 1000 = 360000 ms. The box is parsed with the invariant
                // culture, so "0.1" parses the same on every locale. The formatting above uses
                // the invariant culture too, so it keeps a dot as the separator.
                _duration = Convert.ToInt32((Convert.ToDouble(this.txtDuration.Text, CultureInfo.InvariantCulture) * 60 * 60) * 1000);
                AddMatterInfo();
            }

            // A guid of "0" counts as no matter, so the mail is not filed.
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0 && _selectedMatterGuid != "0")
            {
                UploadEmail();
            }
        }

        #endregion

        #region Load

        /// <summary>
        /// Any exception during load is swallowed, so the ribbon may show with only part of its
        /// state set up.
        /// </summary>
        private void EsqRibbonCompose_Load(object sender, RibbonUIEventArgs e)
        {
            try
            {
                // The ribbon context is the inspector window; read-only or non-mail items leave
                // the ribbon unset and without a send handler.
                Inspector inspector = this.Context as Inspector;
                if (inspector == null || !(inspector.CurrentItem is MailItem))
                {
                    return;
                }
                _currentMailItem = (MailItem)inspector.CurrentItem;
                // The billable controls stay hidden until Billable is ticked.
                txtDuration.Visible = false;
                btnStartStop.Visible = false;
                lblDuration.Visible = false;

                // Restoring saved properties first lets a reopened draft keep its matter, event,
                // inbox guid and duration before the lists are filled.
                CheckMatterInfo();
                PopulateMatterList();
                PopulateTemplateList();
                // With a saved guid but no label the label is fetched from the server, and
                // processGetMatterLabelResp fills the combo box.
                if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
                {
                    if (string.IsNullOrEmpty(_selectedMatterLabel))
                    {
                        GetMatterLabelFromESQ(_selectedMatterGuid);
                    }
                    else
                    {
                        cmbMatter.Text = _selectedMatterLabel;
                    }
                    btnInfo.Enabled = true;
                    // The template box only shows when a matter is set and templates exist.
                    cbTemplateList.Visible = ThisAddIn.GetTemplateList().Count > 0;
                }
                else
                {
                    btnInfo.Enabled = false;
                }
                // Subscribed last so a failure above leaves no handler behind; the Close handler
                // removes it again.
                ThisAddIn.thisApp.ItemSend += new ApplicationEvents_11_ItemSendEventHandler(Application_ItemSend);
            }
            catch
            {
            }
        }

        private void EsqRibbonCompose_Close(object sender, EventArgs e)
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in Load.
            ThisAddIn.thisApp.ItemSend -= new ApplicationEvents_11_ItemSendEventHandler(Application_ItemSend);
        }

        /// <summary>
        /// Rebuilds both the lookup list and the dropdown from the add-in's current matters; each
        /// item shows the label and carries the guid as its tag.
        /// </summary>
        private void PopulateMatterList()
        {
            _matterList.Clear();
            cmbMatter.Items.Clear();
            foreach (string key in ThisAddIn.MatterList.Keys)
            {
                _matterList.Add(key, ThisAddIn.MatterList[key]);
                RibbonDropDownItem item = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                item.Label = key;
                item.Tag = ThisAddIn.MatterList[key];
                cmbMatter.Items.Add(item);
            }
        }

        /// <summary>
        /// Each template item keeps the template guid as its tag and shows the template name.
        /// </summary>
        private void PopulateTemplateList()
        {
            cbTemplateList.Items.Clear();
            foreach (string key in ThisAddIn.GetTemplateList().Keys)
            {
                RibbonDropDownItem item = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                item.Tag = key;
                item.Label = (string)ThisAddIn.GetTemplateList()[key];
                cbTemplateList.Items.Add(item);
            }
        }

        #endregion

        #region UI Handling
        /// <summary>
        /// An exact label match selects that matter; any other text is sent to the server as a
        /// search and the first result is chosen.
        /// </summary>
        private void cmbMatter_TextChanged(object sender, RibbonControlEventArgs e)
        {
            try
            {
                //If the matter name contains in the sorted list of matters with reference, retrive those values and prefil the matters
                if (_matterList.Count > 0 && _matterList.ContainsKey(cmbMatter.Text))
                {
                    // The label is the key in _matterList, so the guid is read back through it.
                    _selectedMatterLabel = cmbMatter.Text;
                    _selectedMatterGuid = (string)_matterList[_selectedMatterLabel];
                    _destFolder =
                   ThisAddIn.FindMatterFolder(_selectedMatterLabel, _selectedMatterGuid);
                    btnInfo.Enabled = true;
                    AddMatterInfo();
                    if (ThisAddIn.GetTemplateList().Count > 0)
                    {
                        cbTemplateList.Visible = true;
                        cbTemplateList.Enabled = true;
                    }
                    else
                    {
                        cbTemplateList.Visible = false;
                        cbTemplateList.Enabled = false;
                    }


                    // With AutoMove on, Outlook puts the sent copy into the matter folder instead
                    // of the default sent folder.
                    if (HdxAddInConfig.AutoMove)
                    {
                        _currentMailItem.SaveSentMessageFolder = _destFolder;
                    }
                }
                else
                {
                    Utils.GetMatterList(cmbMatter.Text.Trim());//Get the matter list from iRIS server
                    PopulateMatterList();//Populate the matter list from iRIS server
                    // Empty or blank text, or a search with no results, leaves the previous
                    // selection in the fields and only disables the Info button.
                    if (cmbMatter.Items.Count>0 && cmbMatter.Text.Trim().Length>0)
                    {
                        // Picking the first result changes the box text to that label, so the guid
                        // lookup below finds it in the refreshed _matterList.
                        cmbMatter.Text = cmbMatter.Items[0].Label;
                        _selectedMatterLabel = cmbMatter.Text;
                        _selectedMatterGuid = (string)_matterList[_selectedMatterLabel];
                        _destFolder =
                       ThisAddIn.FindMatterFolder(_selectedMatterLabel, _selectedMatterGuid);
                        if (HdxAddInConfig.AutoMove)
                        {
                            _currentMailItem.SaveSentMessageFolder = _destFolder;
                        }
                        cbTemplateList.Visible = true;
                        cbTemplateList.Enabled = true;
                        AddMatterInfo();
                    }
                    else
                    {
                        btnInfo.Enabled = false;//If the matter is not there in the Iris server disable the Info button.
                    }
                    
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Unexpected error: " + ex.Message);
            }
        }

        #endregion

        #region Uploads

        /// <summary>
        /// Posts a billable time event for the matter and then an attendee row that links the
        /// current staff member to the event.
        /// </summary>
        private void UploadEvent(string subject, long duration)
        {
            // A null subject becomes "No Subject", so the block below always runs.
            if (subject == null) subject = "No Subject";
            if (subject != null)
            {
                // A subject longer than 256 characters is cut to its first 255; for example a
                // 300-character subject keeps 255.
                if (subject.Length > 256) subject = subject.Substring(0, 255);
                // The query is a list of name=value pairs split by ';', so a ';' in the subject
                // becomes ',' and cannot start a new field; quotes are doubled and '&', '%', '{'
                // and '}' are replaced or removed.
                subject = subject.Replace("'", "''");
                subject = subject.Replace("&", " ");
                subject = subject.Replace("%", "");
                subject = subject.Replace("{", "");
                subject = subject.Replace("}", "");
                subject = subject.Replace(";", ",");
            }

            // One reading of the clock is used for both start and completion, so they differ by
            // exactly the duration.
            DateTime nowTime = DateTime.Now;

            #region Upload Time Event

            HdxDataBus2 primeDatabus = new HdxDataBus2();
            primeDatabus.ServiceName = "esq.EventForm";
            primeDatabus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEventResp);
            // end_dtg carries the duration itself, while completed_dtg is start plus duration; for
            // example start 1000000 ms and duration 360000 ms give completed 1360000.
            primeDatabus.SendQuery(primeDatabus.ServiceName, "I",
               "esq.event.staff_calendar_guid=" + HdxAddInConfig.StaffCalendarGUID.ToString() +
               ";esq.event.matter_guid=" + _selectedMatterGuid +
               ";esq.event.record_type_guid=" + HdxAddInConfig.ComposeEmailGUID.ToString() +
               ";esq.event.staff_guid=" + HdxAddInConfig.StaffGUID.ToString() +
               ";esq.event.subject=Compose email: " + subject +
               ";esq.event.description=Compose email: " + subject +
               ";esq.event.invoice_guid=0" +
               ";esq.event.private=N" +
               ";esq.event.billable=Y" +
               ";esq.event.import_ccode=estimate" +
               ";esq.event.notify=N" +
               ";esq.event.color=#7733FF" +
               ";esq.event.start_dtg=" + Utils.GetTimeInMilseconds(nowTime) +
               ";esq.event.end_dtg=" + duration +
               ";esq.event.completed_dtg=" + (Utils.GetTimeInMilseconds(nowTime) + duration).ToString() +
               ";esq.event.completed_staff_guid=" + HdxAddInConfig.StaffGUID.ToString(),
               "esq.event.guid", primeDatabus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);

            #endregion

            #region Intity Assosciate

            //need to add entity assosociate for the event as well
            HdxDataBus2 lawDatabus = new HdxDataBus2();
            lawDatabus.ServiceName = "esq.EventAttendeeTable";
            lawDatabus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEventAttendeeResp);
            // The attendee row uses _eventGUID, which processAddEventResp sets or CheckMatterInfo
            // restored from the item.
            lawDatabus.SendQuery(lawDatabus.ServiceName, "I",
               "esq.event_attendee.event_guid=" + _eventGUID.ToString() +
               ";esq.event_attendee.staff_guid=" + HdxAddInConfig.StaffGUID.ToString(),
               "", lawDatabus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);

            #endregion
        }

        /// <summary>
        /// Keeps only the guid of the first returned record; errors are shown and leave _eventGUID
        /// as it was.
        /// </summary>
        private void processAddEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] dynamicRecordSet = databus.HdxRecordSet;

                foreach (Hashtable item in dynamicRecordSet)
                {
                    _eventGUID = (string)item["esq.event.guid"];
                    break;
                }
            }
        }

        private void processAddEventAttendeeResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
        }

        /// <summary>
        /// Uploads the sent mail, an optional time event and the attachments, links them, then
        /// saves the matter properties on the item. Any exception is shown to the user and not
        /// thrown, so that sending goes on.
        /// </summary>
        public void UploadEmail()
        {
            // Each step below uses the values built by the one before; the event and attachment
            // uploads come after the mail so its message id and inbox guid can be linked.
            try
            {
                string fromEmail = CurrentMailItem.SenderEmailAddress;
                // An Exchange user gives the primary SMTP address; any other account gives the
                // address entry's raw address.
                if (CurrentMailItem.Application.Session.CurrentUser.AddressEntry.GetExchangeUser() != null)
                {
                    fromEmail = CurrentMailItem.Application.Session.CurrentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress;
                }
                else
                {
                    fromEmail = CurrentMailItem.Application.Session.CurrentUser.AddressEntry.Address;
                }

                string emailHtmlBodyPlusSignature = CurrentMailItem.HTMLBody;
                string emailSubject = CurrentMailItem.Subject;
                // Entry id of the item serves as the message id when it has one.
                string emailMessageId = CurrentMailItem.EntryID;
                // A mail not yet sent has no received time of its own, so it is dated now.
                long emailDate = Utils.GetTimeInMilseconds(CurrentMailItem.Sent ? CurrentMailItem.ReceivedTime : DateTime.Now);
                // A mail without an entry id uses its date in milliseconds as the message
                // id.
                if (emailMessageId == null)
                {
                    emailMessageId = emailDate.ToString();
                }


                string toEmail = "";
                string ccEmail = "";
                string bccEmail = "";

                // Each recipient goes to the To, Cc or Bcc list by type; distribution lists and
                // Exchange users give their primary SMTP address, others their raw address, each
                // followed by a comma.
                foreach (Recipient recipient in CurrentMailItem.Recipients)
                {
                    if (recipient.Type == (int)OlMailRecipientType.olTo)
                    {
                        if (recipient.AddressEntry.DisplayType == OlDisplayType.olDistList)
                        {
                            toEmail += recipient.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                        }
                        else if (recipient.AddressEntry.GetExchangeUser() != null)
                        {
                            toEmail += recipient.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ",";
                        }
                        else
                        {
                            toEmail += recipient.AddressEntry.Address + ",";
                        }
                    }
                    else if (recipient.Type == (int)OlMailRecipientType.olCC)
                    {
                        if (recipient.AddressEntry.DisplayType == OlDisplayType.olDistList)
                        {
                            ccEmail += recipient.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                        }
                        else if (recipient.AddressEntry.GetExchangeUser() != null)
                        {
                            ccEmail += recipient.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ",";
                        }
                        else
                        {
                            ccEmail += recipient.AddressEntry.Address + ",";
                        }
                    }
                    else if (recipient.Type == (int)OlMailRecipientType.olBCC)
                    {
                        if (recipient.AddressEntry.DisplayType == OlDisplayType.olDistList)
                        {
                            bccEmail += recipient.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                        }
                        else if (recipient.AddressEntry.GetExchangeUser() != null)
                        {
                            bccEmail += recipient.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ",";
                        }
                        else
                        {
                            bccEmail += recipient.AddressEntry.Address + ",";
                        }
                    }
                }

                if (toEmail != null && toEmail.Length > 0) toEmail = toEmail.Substring(0, toEmail.Length - 1);
                if (ccEmail != null && ccEmail.Length > 0) ccEmail = ccEmail.Substring(0, ccEmail.Length - 1);
                if (bccEmail != null && bccEmail.Length > 0) bccEmail = bccEmail.Substring(0, bccEmail.Length - 1);

                // Same field cleanup as in UploadEvent, without the length limit.
                if (emailSubject != null)
                {
                    emailSubject = emailSubject.Replace("'", "''");
                    emailSubject = emailSubject.Replace("&", " ");
                    emailSubject = emailSubject.Replace("%", "");
                    emailSubject = emailSubject.Replace("{", "");
                    emailSubject = emailSubject.Replace("}", "");
                    emailSubject = emailSubject.Replace(";", ",");
                }

                ArrayList localFilenames = new ArrayList();
                ArrayList fullPaths = new ArrayList();
                ArrayList hdxNames = new ArrayList();

                // Outlook's attachment collection is numbered from 1, hence i + 1.
                for (int i = 0; i < CurrentMailItem.Attachments.Count; i++)
                {
                    // Only non-empty attachments that have no path name and no content id are
                    // saved to a file in the local application data folder under their parsed
                    // name.
                    if (CurrentMailItem.Attachments[i + 1].Size > 0)
                    {
                        string tmpFullPath=CurrentMailItem.Attachments[i + 1].PathName;
                        string tmpContentId =
                        CurrentMailItem.Attachments[i + 1].PropertyAccessor.
                        GetProperty(PR_ATTACH_CONTENT_ID);
                        if (tmpContentId == null) tmpContentId = "";

                        if (tmpFullPath == null && tmpContentId.Length == 0)
                        {
                            string localFilename = CurrentMailItem.Attachments[i + 1].FileName;
                            localFilename = Utils.ParseFilename(localFilename);
                            string fullPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), localFilename);
                            CurrentMailItem.Attachments[i + 1].SaveAsFile(fullPath);

                            localFilenames.Add(localFilename);
                            fullPaths.Add(fullPath);
                        }
                    }
                }

                string attachments = "";
                for (int i = 0; i < localFilenames.Count; i++)
                {
                    // Each upload name is the file name, "~", the current time in milliseconds,
                    // "~." and the extension; "report.pdf" at 123456 ms gives
                    // "report.pdf~123456~.pdf".
                    int lastDotIndex = ((string)localFilenames[i]).LastIndexOf(".");
                    // With no dot, LastIndexOf gives -1 and the extension is the whole name, so
                    // "notes" becomes "notes~123456~.notes".
                    string ext = ((string)localFilenames[i]).Substring(lastDotIndex + 1);
                    string hdxName = localFilenames[i] + "~" + Utils.GetTimeInMilseconds(DateTime.Now) + "~." + ext;

                    hdxNames.Add(hdxName);
                    if (i == 0)
                        attachments = hdxName;
                    else
                        attachments += ("," + hdxName);
                }

                // The comma-joined upload names are sent with the mail, so they must match the
                // names given to UploadAttachment below.
                UploadSentEmail(emailMessageId, fromEmail, toEmail, ccEmail, bccEmail, emailDate, emailSubject, emailHtmlBodyPlusSignature, attachments);


                // An event is filed when composing is billed by configuration or any duration
                // exists.
                if ((EmailComposed && HdxAddInConfig.BillComposeEmailEvent) || _duration > 0)
                {
                    if (_duration <= 0)
                    {
                        // A default of 0 minutes uses the last stopwatch reading; otherwise
                        // minutes become milliseconds, so 15 gives 15 × 60 × 1000 = 900000.
                        if (HdxAddInConfig.DefaultComposeEventDuration == 0)
                            _duration = (int)_elapsed.TotalMilliseconds;
                        else
                            _duration = HdxAddInConfig.DefaultComposeEventDuration * 60 * 1000;
                    }

                    // A zero reading here, such as a stopwatch that never ran, files no event.
                    if (_duration > 0)
                    {
                        UploadEvent(CurrentMailItem.Subject, _duration);
                    }
                }

                // The three lists share indexes, so entry i of each describes the same file; each
                // temporary copy is deleted after its upload.
                for (int i = 0; i < localFilenames.Count; i++)
                {
                    UploadAttachment((string)localFilenames[i], (string)fullPaths[i], (string)hdxNames[i], emailMessageId);
                    System.IO.File.Delete((string)fullPaths[i]);
                }

                // Links the stored mail by _inboxGUID, then saves the final guids and duration on
                // the item.
                LinkEmailToIRIS(emailMessageId);
                AddMatterInfo();
                ThisAddIn.AddUpdateLinkInfo(toEmail, _selectedMatterGuid, _selectedMatterLabel);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error filing email: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the mail to the outbox table with the Base64 body split over numbered fields, at
        /// most 16 fields of 32500 characters each.
        /// </summary>
        private void UploadSentEmail(string msgId, string from, string to, string cc, string bcc, long emailDate, string subject, string body, string attachments)
        {
            string base64EncodedBody = Utils.EncodeTo64(body);
            string optionalFields = "";
            string[] bodyChunks = new string[16];
            int counter = -1;

            // counter holds the index of the last character already taken, so counter + 1 is the
            // next start; a 70000-character body gives chunks 0–32499, 32500–64999 and a last one
            // of 5000 characters.
            for (int i = 1; i < 17; i++)
            {
                int nextLengthCounter = (counter + 1) + 32500;

                // The last, shorter chunk ends the loop; a body of exactly 65000 characters still
                // gives a third, empty field.
                if (nextLengthCounter > base64EncodedBody.Length)
                {
                    nextLengthCounter = base64EncodedBody.Length;
                    bodyChunks[i - 1] = base64EncodedBody.Substring(counter + 1, (nextLengthCounter - (counter + 1)));
                    optionalFields += (";esq.inbox.email_body" + i + "=" + bodyChunks[i - 1]);
                    break;
                }

                bodyChunks[i - 1] = base64EncodedBody.Substring(counter + 1, 32500);
                optionalFields += (";esq.inbox.email_body" + i + "=" + bodyChunks[i - 1]);
                counter += 32500;
            }

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.OutboxTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUploadSentEmailResp);
            // The field list is ';'-separated, so the cleaned subject and the comma-joined
            // addresses and attachment names fit in it as they are.
            databus.SendQuery(databus.ServiceName, "I",
            "esq.inbox.matter_guid=" + _selectedMatterGuid +
            ";esq.inbox.email_from=" + from +
            ";esq.inbox.email_msg_guid=" + msgId +
            ";esq.inbox.io=OUT" +
            ";esq.inbox.profile_id=" + HdxAddInConfig.UserName +
            ";esq.inbox.email_date=" + emailDate +
            ";esq.inbox.status=SENT" +
            ";esq.inbox.dtg=" + Utils.GetTimeInMilseconds(DateTime.Now) +
            ";esq.inbox.attachments=" + attachments +
            ";esq.inbox.email_subject =" + subject +
            ";esq.inbox.email_read=Y" +
            ";esq.inbox.usr_email_guid= " + HdxAddInConfig.StaffEmailGUID +
            ";esq.inbox.email_bcc=" + bcc +
            ";esq.inbox.email_hash=" + Utils.GetTimeInMilseconds(DateTime.Now) +
            ";esq.inbox.email_to=" + to +
            ";esq.inbox.email_cc=" + cc +
            optionalFields +
            ";esq.inbox.inbox_name =OUTBOX",
            "esq.inbox.guid", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        /// <summary>
        /// Stores the first returned inbox guid for LinkEmailToIRIS and AddMatterInfo; on error the
        /// guid is left unchanged.
        /// </summary>
        private void processUploadSentEmailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                NeedConnection = true;
            }
            else
            {
                NeedConnection = false;
                Hashtable[] dynamicRecordSet = databus.HdxRecordSet;
                foreach (Hashtable item in dynamicRecordSet)
                {
                    _inboxGUID = (string)item["esq.inbox.guid"];
                    break;
                }
            }
        }

        /// <summary>
        /// Uploads one saved attachment as a new email attachment linked to the selected matter
        /// under its upload name.
        /// </summary>
        private void UploadAttachment(string filename, string fullPath, string hdxName, string msgId)
        {
            filename = Utils.ParseFilename(filename);
            HdxFile hdxFile = new HdxFile();
            hdxFile.FullPath = fullPath;
            hdxFile.Filename = filename;
            hdxFile.StaffGuid = HdxAddInConfig.StaffGUID;
            hdxFile.HdxFilename = hdxName;

            FileUpload upload = new FileUpload();
            upload.SelectedFile = hdxFile;
            upload.IsNewFile = true;
            upload.IsEmailAttachment = true;
            upload.LinkTableName = "mat";
            upload.LinkGuid = _selectedMatterGuid;
            upload.Upload();
        }

        /// <summary>
        /// Links the stored mail record to the message id for the current staff member.
        /// </summary>
        private void LinkEmailToIRIS(string msgId)
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.EMAILIRIS";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUploadAttachmentResp);
            databus.SendQuery(databus.ServiceName, "I",
                "guid=" + _inboxGUID.ToString() +
                ";email_msg_guid=" + msgId +
                ";staff_guid=" + HdxAddInConfig.StaffGUID,
                "", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        private void processUploadAttachmentResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
        }

        /// <summary>
        /// Reads the matter record by guid so processGetMatterLabelResp can build the label shown
        /// in the box.
        /// </summary>
        private void GetMatterLabelFromESQ(string matterGuid)
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.MatterForm";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetMatterLabelResp);
            databus.SendQuery(databus.ServiceName, "R",
                "where=esq.matter.guid =" + matterGuid," ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 1);
        }

        private void processGetMatterLabelResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            else
            {
                Hashtable[] dynamicRecordSet = databus.HdxRecordSet;

                if (dynamicRecordSet.Length > 0)
                {
                    // The label is the matter reference with "~^" turned back into "&", then " --
                    // " and the matter id; reference "A~^B" with id 42 gives "A&B -- 42".
                    _selectedMatterLabel = ((string)dynamicRecordSet[0]["esq.matter.matter_ref"]).Replace("~^", "&") + " -- " + dynamicRecordSet[0]["esq.matter.matter_id"];
                    cmbMatter.Text = _selectedMatterLabel;
                }
            }
        }

        #endregion


        /// <summary>
        /// The button label is the timer state: "Start" starts timing and "Stop" stops it and turns
        /// the time into a duration.
        /// </summary>
        private void btnStartStop_Click(object sender, RibbonControlEventArgs e)
        {
            if (btnStartStop.Label.Equals("Start"))
            {
                timerBrimevia.Start();
                sw.Start();
                btnStartStop.Label = "Stop";
            }
            else if(btnStartStop.Label.Equals("Stop"))
            {
                timerBrimevia.Stop();
                sw.Stop();
                btnStartStop.Label = "Start";
                // Stopping rounds as on send: 0.04 h shows "0.1" and gives 360000 ms, 1.26 h shows
                // "1.3" and gives 4680000 ms.
                if(sw.Elapsed.TotalHours<0.1)
                {
                    this.txtDuration.Text = "0.1";
                }
                else
                txtDuration.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.0}", sw.Elapsed.TotalHours);
                _duration = Convert.ToInt32((Convert.ToDouble(this.txtDuration.Text, CultureInfo.InvariantCulture) * 60 * 60) * 1000);
                AddMatterInfo();
            }
        }

        /// <summary>
        /// Runs every 10 ms and shows the stopwatch reading as hours, minutes, seconds and
        /// milliseconds; hours are not wrapped at 24.
        /// </summary>
        private void timerBrimevia_Tick(object sender, EventArgs e)
        {
            _elapsed = sw.Elapsed;
            // Each part takes at least two digits, so 1 h 2 min 3 s 45 ms shows "01:02:03:45" and
            // 450 ms shows "450" in the last place.
            lblDuration.Label = string.Format("{0:00}:{1:00}:{2:00}:{3:00}", Math.Floor(_elapsed.TotalHours), _elapsed.Minutes,
                                _elapsed.Seconds, _elapsed.Milliseconds);
        }

        /// <summary>
        /// Ticking Billable shows the timing controls and starts timing at once; unticking only
        /// hides them, and the stopwatch keeps its state.
        /// </summary>
        private void chkBillable_Click(object sender, RibbonControlEventArgs e)
        {
            cbTemplateList.Visible = true;
            if (chkBillable.Checked == true)
            {
                txtDuration.Visible = true;
                btnStartStop.Visible = true;
                lblDuration.Visible = true;
                timerBrimevia.Start();
                sw.Start();
                btnStartStop.Label = "Stop";
            }
            else
            {
                txtDuration.Visible = false;
                btnStartStop.Visible = false;
                lblDuration.Visible = false;
            }
        }

        /// <summary>
        /// Typed hours are read with the invariant culture, so "0.5" gives 0.5 × 3600 × 1000 =
        /// 1800000 ms; text that does not parse leaves the duration unchanged.
        /// </summary>
        private void txtDuration_TextChanged(object sender, RibbonControlEventArgs e)
        {
            double hours;
            if (!double.TryParse(this.txtDuration.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out hours))
                return;
            _duration = Convert.ToInt32((hours * 60 * 60) * 1000);
            AddMatterInfo();
        }

        /// <summary>
        /// Restores state that AddMatterInfo saved on the item; properties that are absent leave
        /// the matching fields as they were.
        /// </summary>
        private void CheckMatterInfo()
        {
            if (_currentMailItem.UserProperties["BrimeviaMatterGUID"] != null)
            {
                _selectedMatterGuid = _currentMailItem.UserProperties["BrimeviaMatterGUID"].Value;
            }
            if (_currentMailItem.UserProperties["BrimeviaMatterLabel"] != null)
            {
                _selectedMatterLabel = _currentMailItem.UserProperties["BrimeviaMatterLabel"].Value;
            }
            if (_currentMailItem.UserProperties["BrimeviaEventGUID"] != null)
            {
                _eventGUID = _currentMailItem.UserProperties["BrimeviaEventGUID"].Value;
            }
            if (_currentMailItem.UserProperties["BrimeviaInboxGUID"] != null)
            {
                _inboxGUID = _currentMailItem.UserProperties["BrimeviaInboxGUID"].Value;
            }
            if (_currentMailItem.UserProperties["BrimeviaEventDuration"] != null)
            {
                _duration = _currentMailItem.UserProperties["BrimeviaEventDuration"].Value;
            }
        }

        /// <summary>
        /// Writes the matter guid and label, event and inbox guids and the duration onto the item
        /// and saves it, so a reopened draft or a later send sees them.
        /// </summary>
        private void AddMatterInfo()
        {
            CurrentMailItem.UserProperties.Add("BrimeviaMatterGUID", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaMatterGUID"].Value = _selectedMatterGuid;
            CurrentMailItem.UserProperties.Add("BrimeviaMatterLabel", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaMatterLabel"].Value = _selectedMatterLabel;
            CurrentMailItem.UserProperties.Add("BrimeviaEventGUID", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaEventGUID"].Value = _eventGUID;
            CurrentMailItem.UserProperties.Add("BrimeviaInboxGUID", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaInboxGUID"].Value = _inboxGUID;
            CurrentMailItem.UserProperties.Add("BrimeviaEventDuration", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olInteger, false, OlUserPropertyType.olNumber);
            CurrentMailItem.UserProperties["BrimeviaEventDuration"].Value = _duration;
            // Unlike the others, "Time?" is added to the folder fields; it is true only when an
            // event guid exists.
            CurrentMailItem.UserProperties.Add("Time?", Microsoft.Office.Interop.Outlook.OlUserPropertyType.olYesNo, true);
            if (_eventGUID != null && _eventGUID.Length > 0)
                CurrentMailItem.UserProperties["Time?"].Value = true;
            else
                CurrentMailItem.UserProperties["Time?"].Value = false;
            CurrentMailItem.Save();
        }

        /// <summary>
        /// Finds the template whose name matches the box text, ignoring case; the first match wins
        /// and text that matches none does nothing.
        /// </summary>
        private void cbTemplateList_TextChanged(object sender, RibbonControlEventArgs e)
        {
            string selectedTemplate = cbTemplateList.Text;
            string selectedTemplateGuid = "";
            foreach (string templateGuid in ThisAddIn.GetTemplateList().Keys)
            {
                if (String.Compare((string)ThisAddIn.GetTemplateList()[templateGuid], selectedTemplate, true) == 0)
                {
                    selectedTemplateGuid = templateGuid;
                    break;
                }
            }

            if(selectedTemplateGuid != null && selectedTemplateGuid.Length > 0)
            {
                GenerateEmailForSelectedTemplate(selectedTemplateGuid);
            }
        }

        /// <summary>
        /// Asks the server to merge the email template with the selected matter's data; the reply
        /// is handled by processGenerateEmailForSelectedTemplateResp.
        /// </summary>
        private void GenerateEmailForSelectedTemplate(string selectedTemplateGuid)
        {
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.MergeTemplateData";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGenerateEmailForSelectedTemplateResp);
            databus.SendQuery(databus.ServiceName, "R",
               "merge_link_table=mat;merge_link_guid=" + _selectedMatterGuid +
               ";merge_template_type=email" +
               ";merge_template_guid=" + selectedTemplateGuid +
            ";merge_base64encode=N",
               " ", databus.CallbackMethod, HdxAddInConfig.DebugFlag, 5);
        }

        private void processGenerateEmailForSelectedTemplateResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
            }
            else
            {
                Hashtable[] dynamicRecordSet = databus.HdxRecordSet;
                // Each record with a non-empty subject or HTML body overwrites the item's, so with
                // several records the last non-empty value stays.
                for (int i = 0; i < dynamicRecordSet.Length; i++)
                {
                    if (dynamicRecordSet[i]["subject"] != null && ((string)dynamicRecordSet[i]["subject"]).Length > 0)
                    {
                        CurrentMailItem.Subject = (string)dynamicRecordSet[i]["subject"];
                    }
                    if (dynamicRecordSet[i]["htmlbody"] != null && ((string)dynamicRecordSet[i]["htmlbody"]).Length > 0)
                    {
                        CurrentMailItem.HTMLBody = (string)dynamicRecordSet[i]["htmlbody"];
                       
                    }
                }
            }
        }

        /// <summary>
        /// Shows the matter details only when a matter guid is set.
        /// </summary>
        private void btnInfo_Click(object sender, RibbonControlEventArgs e)
        {
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                MatterDetail f = new MatterDetail(_selectedMatterGuid, _selectedMatterLabel);
                f.ShowDialog();
            }
            else
            {
                MessageBox.Show("Please search and select a matter first.");
            }
        }

        private void btnAttachFile_Click(object sender, RibbonControlEventArgs e)
        {
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                using (AttachFile AttachForm = new AttachFile(_selectedMatterGuid, _selectedMatterLabel))
                {
                    if (AttachForm.ShowDialog() == DialogResult.OK)
                    {
                        // The chosen file is attached by value at position 1 under the name chosen
                        // in the form.
                        _currentMailItem.Attachments.Add(AttachForm.fullPathFilename, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, AttachForm.selectedFilename);
                    }
                }
            }
            else
            {
                MessageBox.Show("Please search and select a matter first.");
            }
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup esq;
        internal Microsoft.Office.Tools.Ribbon.RibbonComboBox cmbMatter;
        internal Microsoft.Office.Tools.Ribbon.RibbonEditBox txtDuration;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator1;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel lblDuration;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnStartStop;
        private System.Windows.Forms.Timer timerBrimevia;
        internal Microsoft.Office.Tools.Ribbon.RibbonCheckBox chkBillable;
        internal Microsoft.Office.Tools.Ribbon.RibbonComboBox cbTemplateList;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnInfo;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnAttachFile;

        /// <summary>
        /// Disposes the designer container, which owns the timer.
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
        /// Builds the controls on Outlook's built-in new-mail tab; the template box starts hidden,
        /// and the timer is enabled with a 10 ms interval, so it ticks even before timing starts.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EsqRibbonCompose));
            this.tab1 = this.Factory.CreateRibbonTab();
            this.esq = this.Factory.CreateRibbonGroup();
            this.cmbMatter = this.Factory.CreateRibbonComboBox();
            this.chkBillable = this.Factory.CreateRibbonCheckBox();
            this.cbTemplateList = this.Factory.CreateRibbonComboBox();
            this.btnInfo = this.Factory.CreateRibbonButton();
            this.separator1 = this.Factory.CreateRibbonSeparator();
            this.lblDuration = this.Factory.CreateRibbonLabel();
            this.btnStartStop = this.Factory.CreateRibbonButton();
            this.txtDuration = this.Factory.CreateRibbonEditBox();
            this.timerBrimevia = new System.Windows.Forms.Timer(this.components);
            this.btnAttachFile = this.Factory.CreateRibbonButton();
            this.tab1.SuspendLayout();
            this.esq.SuspendLayout();
            this.SuspendLayout();
            // 
            // tab1
            // 
            this.tab1.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tab1.ControlId.OfficeId = "TabNewMailMessage";
            this.tab1.Groups.Add(this.esq);
            this.tab1.Label = "TabNewMailMessage";
            this.tab1.Name = "tab1";
            // 
            // esq
            // 
            this.esq.Items.Add(this.cmbMatter);
            this.esq.Items.Add(this.chkBillable);
            this.esq.Items.Add(this.btnInfo);
            this.esq.Items.Add(this.cbTemplateList);
            this.esq.Items.Add(this.btnAttachFile);
            this.esq.Items.Add(this.separator1);
            this.esq.Items.Add(this.lblDuration);
            this.esq.Items.Add(this.btnStartStop);
            this.esq.Items.Add(this.txtDuration);
            this.esq.Label = "MilaNix";
            this.esq.Name = "esq";
            // 
            // cmbMatter
            // 
            this.cmbMatter.Label = "Matter:";
            this.cmbMatter.Name = "cmbMatter";
            this.cmbMatter.ScreenTip = "Type matter reference and hit Enter key to search";
            this.cmbMatter.Text = null;
            this.cmbMatter.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.cmbMatter_TextChanged);
            // 
            // chkBillable
            // 
            this.chkBillable.Label = "Billable";
            this.chkBillable.Name = "chkBillable";
            this.chkBillable.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.chkBillable_Click);
            // 
            // cbTemplateList
            // 
            this.cbTemplateList.Label = "Template:";
            this.cbTemplateList.Name = "cbTemplateList";
            this.cbTemplateList.ScreenTip = "Select Email template to generate email";
            this.cbTemplateList.Text = null;
            this.cbTemplateList.Visible = false;
            this.cbTemplateList.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.cbTemplateList_TextChanged);
            // 
            // btnInfo
            // 
            this.btnInfo.Image = ((System.Drawing.Image)(resources.GetObject("btnInfo.Image")));
            this.btnInfo.Label = "Start";
            this.btnInfo.Name = "btnInfo";
            this.btnInfo.ShowImage = true;
            this.btnInfo.ShowLabel = false;
            this.btnInfo.SuperTip = "click for matter details";
            this.btnInfo.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnInfo_Click);
            // 
            // separator1
            // 
            this.separator1.Name = "separator1";
            // 
            // lblDuration
            // 
            this.lblDuration.Label = "00:00:00:00";
            this.lblDuration.Name = "lblDuration";
            // 
            // btnStartStop
            // 
            this.btnStartStop.Image = ((System.Drawing.Image)(resources.GetObject("btnStartStop.Image")));
            this.btnStartStop.Label = "Start";
            this.btnStartStop.Name = "btnStartStop";
            this.btnStartStop.ShowImage = true;
            this.btnStartStop.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnStartStop_Click);
            // 
            // txtDuration
            // 
            this.txtDuration.Label = "Time (hr)";
            this.txtDuration.Name = "txtDuration";
            this.txtDuration.Text = null;
            this.txtDuration.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.txtDuration_TextChanged);
            // 
            // timerBrimevia
            // 
            this.timerBrimevia.Enabled = true;
            this.timerBrimevia.Interval = 10;
            this.timerBrimevia.Tick += new System.EventHandler(this.timerBrimevia_Tick);
            // 
            // btnAttachFile
            // 
            this.btnAttachFile.Image = ((System.Drawing.Image)(resources.GetObject("btnAttachFile.Image")));
            this.btnAttachFile.Label = "Attach File";
            this.btnAttachFile.Name = "btnAttachFile";
            this.btnAttachFile.ShowImage = true;
            this.btnAttachFile.SuperTip = "click for matter details";
            this.btnAttachFile.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnAttachFile_Click);
            // 
            // EsqRibbonCompose
            // 
            this.Name = "EsqRibbonCompose";
            this.RibbonType = "Microsoft.Outlook.Mail.Compose";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.EsqRibbonCompose_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.esq.ResumeLayout(false);
            this.esq.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
