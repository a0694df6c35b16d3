/*
 * Runs the ribbon group shown on an opened received mail, where the user picks a matter in the
 * combo box and links the message to it, or unlinks it, through HdxDataBus2 queries.
 * EsqRibbon_Load takes the inspector's MailItem, reads any matter, event and inbox ids already
 * kept in its user properties, fills the combo from ThisAddIn.MatterList and sets the button to
 * Link or Unlink. Linking either uploads the whole mail with its attachments and an optional
 * billable read event, or, when the mail already carries an inbox id, only updates that server
 * record; then the ids are written back into the mail and the matter folder becomes the move
 * target. Query callbacks store server-assigned ids in _inboxGUID and _eventGUID, and later
 * queries read those fields, so the steps run in a fixed order. On close the mail is queued for
 * moving when the target folder's name differs from the one it was opened in, and replies and
 * forwards copy the matter.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Web;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    public partial class EsqRibbonRead : RibbonBase
    {

//=====================================================
#region ReadEmailRibbon

        private string _selectedMatterGuid;
        private string _selectedMatterLabel;
        /// <summary>
        /// Server id of the mail's inbox record. It comes from the BrimeviaInboxGUID property or
        /// from processUploadEmailResp, and when it is present btnLink_Click updates the existing
        /// record instead of uploading the mail again.
        /// </summary>
        private string _inboxGUID;
        /// <summary>
        /// The mail shown in the inspector. Load sets it, and Close clears it when there is no move
        /// target.
        /// </summary>
        private MailItem _currentMailItem;

        private const string PR_MAIL_HEADER_TAG = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        private const string PR_ATTACH_CONTENT_LOCATION = "http://schemas.microsoft.com/mapi/proptag/0x3713001E";

        private const string PR_ATTACH_CONTENT_ID = "http://schemas.microsoft.com/mapi/proptag/0x3712001E";

        private const string PR_ATTACH_FLAGS = "http://schemas.microsoft.com/mapi/proptag/0x37140003";

        /// <summary>
        /// Id of the billable read event. It is read from the mail's properties or set by
        /// processAddEventResp, and UploadEvent's attendee insert and AddMatterInfo both read it.
        /// </summary>
        private string _eventGUID;

        private bool _bNeedConnection = false;

        /// <summary>
        /// Folder the mail should end up in. btnLink_Click sets it to the matter folder or to the
        /// Inbox, and Close compares its name with _origFolder.
        /// </summary>
        private MAPIFolder _destFolder;

        /// <summary>
        /// Folder the mail was in when the ribbon loaded. It is the reference for the move decision
        /// in Close.
        /// </summary>
        private MAPIFolder _origFolder;

        private const string MATTER_TAG = "BrimeviaMatterGUID=";

        private const string EVENT_TAG = "BrimeviaEventGUID=";

        private int _duration;

        /// <summary>
        /// True once Load has bound to an inspector mail. UploadEvent then stamps the event with
        /// the current time instead of the mail's received time.
        /// </summary>
        private bool _isReading;

        /// <summary>
        /// Takes the matter and mail directly. It runs neither InitializeComponent nor the Close
        /// subscription that the parameterless designer constructor performs.
        /// </summary>
        public EsqRibbonRead(string matterGuid, MailItem item, string matterLabel)
            : base(Globals.Factory.GetRibbonFactory())
        {
            _selectedMatterGuid = matterGuid;
            _currentMailItem = item;
            _selectedMatterLabel = matterLabel;
        }

        #region Public Properties

        public bool NeedConnection
        {
            get { return _bNeedConnection; }
            set { _bNeedConnection = value; }
        }
        /// <summary>
        /// Defaults to true, and btnLink_Click sets it to true again. Together with
        /// HdxAddInConfig.BillReadEmailEvent it decides whether linking also creates a read event.
        /// </summary>
        private bool _emailRead = true;
        public bool EmailRead
        {
            get { return _emailRead; }
            set { _emailRead = value; }
        }

        public string SelectedMatterGuid
        {
            get { return _selectedMatterGuid; }
            set { _selectedMatterGuid = value; }
        }

        public MailItem CurrentMailItem
        {
            get { return _currentMailItem; }
            set {
                _currentMailItem = value;

            }
        }

        public string SelectedMatterLabel
        {
            get { return _selectedMatterLabel; }
            set { _selectedMatterLabel = value; }
        }

        /// <summary>
        /// The move target that Close hands to MailItemExt.
        /// </summary>
        public MAPIFolder DestMAPIFolder
        {
            get { return _destFolder; }
            set {

                _destFolder = value;
            }
        }

        #endregion

        /// <summary>
        /// ReplyAll, Reply and Forward are hooked in Load. Each copies the matter id and label onto
        /// the new draft when a matter is selected, and swallows any error; Cancel is never set, so
        /// the draft still opens.
        /// </summary>
        private void EsqRibbonRead_ReplyAll(object Response, ref bool Cancel)
        {

            try
            {
                if ((Response is MailItem) && (_selectedMatterGuid != null && (_selectedMatterGuid.Length > 0)))
                {
                    AddMatterInfo((MailItem)Response);
                }

            }
            catch
            {

            }

        }

        private void EsqRibbonRead_Forward(object Forward, ref bool Cancel)
        {
            try
            {
                if ((Forward is MailItem) && (_selectedMatterGuid != null && (_selectedMatterGuid.Length > 0)))
                {
                    AddMatterInfo((MailItem)Forward);
                }

            }
            catch
            {

            }
        }

        private void EsqRibbonRead_Reply(object Response, ref bool Cancel)
        {
            try
            {
                if ((Response is MailItem) && (_selectedMatterGuid != null && (_selectedMatterGuid.Length > 0)))
                {
                    AddMatterInfo((MailItem)Response);
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Subscribed in the parameterless constructor, so it runs when the read inspector's ribbon
        /// closes.
        /// </summary>
        private void EsqRibbonRead_Close(object sender, EventArgs e)
        {
            try
            {
                // The item is queued for moving only when a destination was chosen, its folder
                // name differs from the original, and AutoMove is on. Without such a destination
                // the references are cleared.
                if (_destFolder != null && (_destFolder.Name != _origFolder.Name))
                {
                    MailItemExt mailExt = new MailItemExt(_currentMailItem,_destFolder);

                    if (HdxAddInConfig.AutoMove)
                    {
                        ThisAddIn.AddMailItemToBeMoved(mailExt);
                    }
                }
                else
                {
                    _destFolder = null;
                    _currentMailItem = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds the ribbon to the mail being read. The order matters: CheckMatterInfo must fill
        /// the matter fields before they decide whether the controls show a linked or an unlinked
        /// state.
        /// </summary>
        private void EsqRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            try
            {
                // Any context other than an inspector holding a MailItem leaves the ribbon in its
                // designer state.
                Outlook.Inspector inspector = this.Context as Outlook.Inspector;
                if (inspector == null || !(inspector.CurrentItem is MailItem))
                {
                    return;
                }
                _currentMailItem = (MailItem)inspector.CurrentItem;
                // Parent is cast with 'as', so a parent that is not a MAPIFolder leaves
                // _origFolder null.
                _origFolder = _currentMailItem.Parent as MAPIFolder;
                _isReading = true;
                // Replies and forwards carry the matter of the mail they answer.
                ((ItemEvents_10_Event)_currentMailItem).Reply += new ItemEvents_10_ReplyEventHandler(EsqRibbonRead_Reply);
                ((ItemEvents_10_Event)_currentMailItem).ReplyAll += new ItemEvents_10_ReplyAllEventHandler(EsqRibbonRead_ReplyAll);
                ((ItemEvents_10_Event)_currentMailItem).Forward += new ItemEvents_10_ForwardEventHandler(EsqRibbonRead_Forward);
                // The mail is recorded in the add-in's shared list of open mails.
                ThisAddIn.ActiveMailItemList.Add(_currentMailItem);

                CheckMatterInfo();
                PopulateMatterList();
                if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
                {
                    // A linked mail shows its matter and offers Unlink.
                    if (string.IsNullOrEmpty(_selectedMatterLabel))
                    {
                        // Only the id is known, so the label is fetched, and
                        // processGetMatterLabelResp later puts it into the combo box.
                        GetMatterLabelFromESQ(_selectedMatterGuid);
                    }
                    else
                    {
                        cmbMatter.Text = _selectedMatterLabel;
                    }
                    cmbMatter.Enabled = false;
                    btnLink.Label = "Unlink";
                    btnLink.Image = Properties.Resources.link_delete;
                    btnInfo.Enabled = true;
                }
                else
                {
                    // With no matter linked, Link and info stay disabled until
                    // cmbMatter_TextChanged resolves a matter.
                    btnLink.Enabled = false;
                    btnInfo.Enabled = false;
                }
            }
            catch
            {
            }
        }

        public static void RemoveEventHandler()
        {
            foreach (MailItem item in ThisAddIn.ActiveMailItemList)
            {
            }
        }
        #endregion
//=====================================================================

        private void CheckMatterInfo()
        {

            // Copies each stored link property into the matching field, and leaves the field
            // unchanged when the property is absent. The mail is expected to have been bound,
            // because _currentMailItem is not checked for null.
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
                // BrimeviaEventDuration is saved as an integer by AddMatterInfo, so the value is
                // unboxed to int here.
                _duration = (int)_currentMailItem.UserProperties["BrimeviaEventDuration"].Value;

            }

        }

        /// <summary>
        /// Static form used by UnlinkEmail for any mail. Each out value stays null when its
        /// property is missing, and the label and duration are not read.
        /// </summary>
        public static void CheckMatterInfo(MailItem item, out string matId, out string eventId, out string inboxId)
        {
            matId = null;
            eventId = null;
            inboxId = null;

            if (item.UserProperties["BrimeviaMatterGUID"] != null)
            {
                matId = item.UserProperties["BrimeviaMatterGUID"].Value;
            }

            if (item.UserProperties["BrimeviaEventGUID"] != null)
            {
                eventId = item.UserProperties["BrimeviaEventGUID"].Value;

            }

            if (item.UserProperties["BrimeviaInboxGUID"] != null)
            {

                inboxId = item.UserProperties["BrimeviaInboxGUID"].Value;

            }

        }

        /// <summary>
        /// Writes the current link state into the opened mail and saves it. Add is called before
        /// each Value assignment so that the indexer finds the property.
        /// </summary>
        private void AddMatterInfo()
        {                

            CurrentMailItem.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaMatterGUID"].Value = _selectedMatterGuid;

            CurrentMailItem.UserProperties.Add("BrimeviaMatterLabel", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaMatterLabel"].Value = _selectedMatterLabel;

            CurrentMailItem.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaEventGUID"].Value = _eventGUID;

            CurrentMailItem.UserProperties.Add("BrimeviaInboxGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            CurrentMailItem.UserProperties["BrimeviaInboxGUID"].Value = _inboxGUID;

            // Time? is the one property added with AddToFolderFields set to true, so it can appear
            // as a column in the folder.
            CurrentMailItem.UserProperties.Add("Time?", OlUserPropertyType.olYesNo, true, System.Reflection.Missing.Value);
            // Time? is true only when an event id exists, which marks whether reading time was
            // billed.
            if (_eventGUID != null)
            {
                CurrentMailItem.UserProperties["Time?"].Value = true;
                CurrentMailItem.UserProperties.Add("BrimeviaEventDuration", OlUserPropertyType.olInteger, false, OlUserPropertyType.olNumber);
                // The configured duration times 60000 gives milliseconds: a setting of 6 stores
                // 360000. The product is computed in int.
                CurrentMailItem.UserProperties["BrimeviaEventDuration"].Value = HdxAddInConfig.DefaultReadEventDuration * 60 *1000;
            }
            else
            {
                CurrentMailItem.UserProperties["Time?"].Value = false;
            }
            // Save persists the properties so the next Load finds them through CheckMatterInfo.
            CurrentMailItem.Save();
        }

        /// <summary>
        /// Used on a reply or forward draft. Only the matter id and label are copied, and the draft
        /// is not saved here.
        /// </summary>
        private void AddMatterInfo(MailItem item)
        {
            item.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            item.UserProperties["BrimeviaMatterGUID"].Value = _selectedMatterGuid;

            item.UserProperties.Add("BrimeviaMatterLabel", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
            item.UserProperties["BrimeviaMatterLabel"].Value = _selectedMatterLabel;
        }

        /// <summary>
        /// Removes each link property that exists; absent ones are skipped. BrimeviaInboxGUID is
        /// left on the mail, so a later Link takes the UpdateEmailLink path.
        /// </summary>
        private static void DeleteMatterInfo(MailItem item)
        {
            if (item.UserProperties["BrimeviaMatterGUID"] != null)
            {
                item.UserProperties["BrimeviaMatterGUID"].Delete();
            }

            if (item.UserProperties["BrimeviaMatterLabel"] != null)
            {
                item.UserProperties["BrimeviaMatterLabel"].Delete();
            }

            if (item.UserProperties["BrimeviaEventGUID"] != null)
            {
                item.UserProperties["BrimeviaEventGUID"].Delete();
            }

            if (item.UserProperties["Time?"] != null)
            {
                var m_property = item.UserProperties["Time?"];
                m_property.Delete();
            }
            if (item.UserProperties["BrimeviaEventDuration"] != null)
            {

                var m_property = item.UserProperties["BrimeviaEventDuration"];
                m_property.Delete();
            }

            // Save makes the removal persist in the stored mail.
            item.Save();

        }

        /// <summary>
        /// Maps each matter label to its id and mirrors the combo box items, so a typed label can
        /// be looked up directly.
        /// </summary>
        private SortedList _matterList = new SortedList();

        /// <summary>
        /// Rebuilds both the lookup and the combo items from ThisAddIn.MatterList. Both are cleared
        /// first, so repeated calls don't stack items.
        /// </summary>
        private void PopulateMatterList()
        {
            _matterList.Clear();
            cmbMatter.Items.Clear();
            // Each drop-down item carries the label as its text and the matter id in Tag.
            foreach (string k in (ThisAddIn.MatterList.Keys))
            {
                _matterList.Add(k, ThisAddIn.MatterList[k]);

                RibbonDropDownItem newItem = Globals.Factory.GetRibbonFactory().CreateRibbonDropDownItem();
                newItem.Label = k;
                newItem.Tag = ThisAddIn.MatterList[k];
                cmbMatter.Items.Add(newItem);
            }
        }

        /// <summary>
        /// Resolves the typed text to a matter. An exact label match selects it at once; otherwise
        /// the list is refreshed for the text and the first result is taken.
        /// </summary>
        private void cmbMatter_TextChanged(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // The key comparison is exact, so a label that differs only in spaces takes the
                // search branch.
                if ((_matterList.Count>0) && _matterList.ContainsKey(cmbMatter.Text))
                {
                    _selectedMatterLabel = cmbMatter.Text;
                    _selectedMatterGuid = (string)_matterList[cmbMatter.Text];
                    btnLink.Enabled = true;
                    btnInfo.Enabled = true;
                }
                else
                {
                    // Searches with the trimmed text and then rebuilds the combo from
                    // ThisAddIn.MatterList.
                    Utils.GetMatterList(cmbMatter.Text.Trim());
                    PopulateMatterList();
                    if (cmbMatter.Items.Count >= 1 && cmbMatter.Text.Trim().Length > 0)
                    {
                        // The first label in the SortedList's sorted order replaces the typed
                        // text, and its id becomes the selection. Blank text or an empty result
                        // disables Link and info.
                        cmbMatter.Text = cmbMatter.Items[0].Label;
                        _selectedMatterLabel = cmbMatter.Text;
                        _selectedMatterGuid = (string)_matterList[_selectedMatterLabel];
                        btnLink.Enabled = true;
                        btnInfo.Enabled = true;

                    }
                    else
                    {
                        btnLink.Enabled = false;
                        btnInfo.Enabled = false;
                    }

                }

            }
            catch
            {

            }

        }

        /// <summary>
        /// Sends a new received mail to the server in three steps: the mail record, each saved
        /// attachment, and then the EMAILIRIS link. It optionally bills a read event and finally
        /// stores the link in the mail's properties. Errors are rethrown to btnLink_Click.
        /// </summary>
        public void UploadEmail()
        {
            string from;
            string to="";
            string cc = "";
            string bcc = "";
            string subject;
            string body;
            string attachments;
            long emailDate;
            string msgId;

            try
            {
                from = Utils.GetFromEmail(CurrentMailItem);

                body = CurrentMailItem.HTMLBody;

                subject = CurrentMailItem.Subject;

                msgId = CurrentMailItem.EntryID;

                emailDate = Utils.GetTimeInMilseconds(CurrentMailItem.ReceivedTime);

                // Sorts each recipient into to, cc or bcc by type. Distribution lists give their
                // primary SMTP address, Exchange users give their primary SMTP address, and any
                // other entry gives its raw address.
                foreach (Recipient r in CurrentMailItem.Recipients)
                {
                    switch (r.Type)
                    {
                        case (int)OlMailRecipientType.olTo:
                            if (r.AddressEntry.DisplayType == OlDisplayType.olDistList)
                            {
                                to += r.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                            }
                            else
                            {
                                if (r.AddressEntry.GetExchangeUser() != null)
                                {
                                    to += r.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ","; ;
                                }
                                else
                                {
                                    to += r.AddressEntry.Address + ",";
                                }

                            }

                            break;
                        case (int)OlMailRecipientType.olCC:
                            if (r.AddressEntry.DisplayType == OlDisplayType.olDistList)
                            {
                                cc += r.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                            }
                            else
                            {
                                if (r.AddressEntry.GetExchangeUser() != null)
                                {
                                    cc += r.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ","; ;
                                }
                                else
                                {
                                    cc += r.AddressEntry.Address + ",";
                                }

                            }
                            break;

                        case (int)OlMailRecipientType.olBCC:
                            if (r.AddressEntry.DisplayType == OlDisplayType.olDistList)
                            {
                                bcc += r.AddressEntry.GetExchangeDistributionList().PrimarySmtpAddress + ",";
                            }
                            else
                            {
                                if (r.AddressEntry.GetExchangeUser() != null)
                                {
                                    bcc += r.AddressEntry.GetExchangeUser().PrimarySmtpAddress + ","; ;
                                }
                                else
                                {
                                    bcc += r.AddressEntry.Address + ",";
                                }

                            }
                            break;

                        default:
                            break;
                    }

                }

                // Each address was appended with a trailing comma, and the last one is cut off
                // here: "a@x,b@y," becomes "a@x,b@y".
                if (!string.IsNullOrEmpty(to))
                {
                    to = to.Substring(0, to.Length - 1);
                }

                if (!string.IsNullOrEmpty(cc))
                {
                    cc = cc.Substring(0, cc.Length - 1);
                }

                if (!string.IsNullOrEmpty(bcc))
                {
                    bcc = bcc.Substring(0, bcc.Length - 1);
                }

                // The address lists and the subject go into the ';'-separated query built in
                // UploadReceivedEmail, so they get the same character replacements.
                from = EscapeFieldValue(from);
                to = EscapeFieldValue(to);
                cc = EscapeFieldValue(cc);
                bcc = EscapeFieldValue(bcc);

                if (subject != null)
                {
                    subject = subject.Replace("'", "''");
                    subject = subject.Replace("&", " ");
                    subject = subject.Replace("%", "");
                    subject = subject.Replace("{", "");
                    subject = subject.Replace("}", "");
                    subject = subject.Replace(";", ",");
                }

                ArrayList localFiles = new ArrayList();
                ArrayList localFullPaths = new ArrayList();
                ArrayList localHdxFiles = new ArrayList();

                // Outlook's Attachments collection starts at 1, hence i + 1. Empty attachments are
                // skipped.
                for (int i = 0; i < CurrentMailItem.Attachments.Count; i++)
                {
                    if (CurrentMailItem.Attachments[i + 1].Size <= 0)
                    {
                        continue;
                    }
                    string fullPath = CurrentMailItem.Attachments[i + 1].PathName;
                    // Only attachments with no PathName are saved and uploaded. They are written
                    // under LocalApplicationData with the name parsed by Utils.ParseFilename, and
                    // each one is deleted after its upload.
                    if (fullPath == null)
                    {
                        string attachmentName = CurrentMailItem.Attachments[i + 1].FileName;
                        attachmentName = Utils.ParseFilename(attachmentName);
                        fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), attachmentName);

                        CurrentMailItem.Attachments[i + 1].SaveAsFile(fullPath);


                        localFiles.Add(attachmentName);
                        localFullPaths.Add(fullPath);
                    }

                }

                attachments = "";
                for (int i = 0; i < localFiles.Count; i++)
                {
                    // With no '.' in the name, lastDotIndex is -1 and ext becomes the whole name.
                    int lastDotIndex = ((string)localFiles[i]).LastIndexOf(".");
                    string ext = ((string)localFiles[i]).Substring(lastDotIndex + 1);

                    // The server file name puts the time in milliseconds between tildes and
                    // repeats the extension: "report.pdf" becomes "report.pdf~T~.pdf", where T is
                    // the current time in milliseconds.
                    string hdxName = localFiles[i] + "~" + Utils.GetTimeInMilseconds(System.DateTime.Now)+ "~." + ext;

                    localHdxFiles.Add(hdxName);

                    // Builds a comma-separated list of the server names for the mail record, with
                    // no trailing comma.
                    if (i == 0)
                    {
                        attachments = hdxName;
                    }
                    else
                    {
                        attachments += "," + hdxName;
                    }
                }

                // The mail record is inserted first. Its callback, processUploadEmailResp, stores
                // the new id in _inboxGUID, which LinkEmailToIRIS then reads.
                UploadReceivedEmail(msgId, from, to, cc, bcc, emailDate, subject, body, attachments);

                for (int i = 0; i < localFiles.Count; i++)
                {
                    UploadAttachment((string)localFiles[i], (string)localFullPaths[i], (string)localHdxFiles[i], msgId);

                    File.Delete((string)localFullPaths[i]);
                }
                // Uses _inboxGUID, which the mail insert above produced.
                LinkEmailToIRIS(msgId);

                // A billable read event is added only when the mail counts as read and billing for
                // read mail is turned on.
                if (EmailRead && (HdxAddInConfig.BillReadEmailEvent))
                {
                    UploadEvent(CurrentMailItem.Subject, Convert.ToInt64(HdxAddInConfig.DefaultReadEventDuration) * 60 * 1000);
                }

                // Writing the properties last records the ids set by the callbacks of the queries
                // above.
                AddMatterInfo();

                // Hands the sender address and the chosen matter to ThisAddIn.AddUpdateLinkInfo.
                ThisAddIn.AddUpdateLinkInfo(from, _selectedMatterGuid, _selectedMatterLabel);

            }
            catch (System.Exception)
            {
                // The caller reports the failure; the mail is not marked as linked.
                throw;
            }

        }


        /// <summary>
        /// Makes a value fit for a ';'-separated query string. Null passes through as null.
        /// </summary>
        private static string EscapeFieldValue(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Doubles single quotes, turns & into a space, drops %, { and }, and turns ';' into
            // ',' so the value cannot start a new field: "it's a; b" becomes "it''s a, b".
            return value.Replace("'", "''").Replace("&", " ").Replace("%", "")
                .Replace("{", "").Replace("}", "").Replace(";", ",");
        }

        /// <summary>
        /// Relinks a mail that already has a server record by changing only its matter_guid, so
        /// nothing is uploaded again.
        /// </summary>
        private void UpdateEmailLink()
        {
            HdxDataBus2 db = new HdxDataBus2();

            db.ServiceName = "esq.OutboxTable";
            db.CallbackMethod = processUpdateEmailLink;
            // The target record is chosen by _inboxGUID, which btnLink_Click checked is non-empty
            // before calling here.
            db.SendQuery(db.ServiceName, "U", "esq.inbox.matter_guid=" + _selectedMatterGuid + ";where=esq.inbox.guid=" + _inboxGUID, " ",
                db.CallbackMethod, HdxAddInConfig.DebugFlag);

            // Billing follows the same rule as in UploadEmail. AddMatterInfo then saves the new
            // link into the mail.
            if (EmailRead && (HdxAddInConfig.BillReadEmailEvent))
            {
                UploadEvent(CurrentMailItem.Subject,
                    Convert.ToInt64(HdxAddInConfig.DefaultReadEventDuration) * 60*1000);
            }
            AddMatterInfo();
        }

        /// <summary>
        /// Shows any server error. A successful update needs no further action.
        /// </summary>
        private static void processUpdateEmailLink(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// The button label serves as the link state: "Link" links the selected matter and "Unlink"
        /// removes it, compared without regard to case. Errors from either path are shown in a
        /// message box.
        /// </summary>
        private void btnLink_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                EmailRead = true;
                // Relinking goes through UpdateEmailLink when the mail already has an inbox
                // record; otherwise the full upload runs.
                if (String.Compare(btnLink.Label, "Link", true) == 0)
                {
                    if (_inboxGUID != null && (_inboxGUID.Length > 0))
                    {
                        UpdateEmailLink();
                    }
                    else
                    {
                        UploadEmail();
                    }
                    cmbMatter.Enabled = false;
                    btnLink.Label = "Unlink";
                    btnLink.Image = Properties.Resources.link_delete;
                    // The matter folder becomes the move target, which Close compares with the
                    // folder the mail was opened in.
                    _destFolder = ThisAddIn.FindMatterFolder(_selectedMatterLabel,_selectedMatterGuid);
                }
                else if (String.Compare(btnLink.Label, "Unlink", true) == 0)
                {
                    UnlinkEmail(_currentMailItem,_inboxGUID);
                    cmbMatter.Enabled = true;
                    btnLink.Label = "Link";
                    btnLink.Image = Properties.Resources.link1;

                    // After unlinking, the default Inbox becomes the target, so a mail opened from
                    // another folder is queued to go back on close.
                    Outlook.NameSpace mapiNamespace = ThisAddIn.thisApp.GetNamespace("MAPI");
                    _destFolder = mapiNamespace.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                };
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error linking email:" + ex.Message);
            }
        }

        /// <summary>
        /// Clears the server record's matter to 0, deletes the linked event when one is stored on
        /// the mail, and then strips the link properties from the mail. Being static, it works on
        /// any mail without an open ribbon.
        /// </summary>
        public static void UnlinkEmail( MailItem item, string inboxGuid)
        {
            string msgId = item.EntryID;
            string matGuid;
            string eventGuid;
            string storedInboxGuid;

            EsqRibbonRead.CheckMatterInfo(item, out matGuid, out eventGuid, out storedInboxGuid);


            HdxDataBus2 db = new HdxDataBus2();

            db.ServiceName = "esq.OutboxTable";
            db.CallbackMethod = processUnlinkEmailResp;
            db.SendQuery(db.ServiceName, "U", "esq.inbox.matter_guid=0;where=esq.inbox.guid=" + inboxGuid, " ",
                db.CallbackMethod, HdxAddInConfig.DebugFlag, 5);

            // The event id comes from the mail's own BrimeviaEventGUID property, read through the
            // static CheckMatterInfo above.
            if ( eventGuid != null && (eventGuid.Length > 0))
            {
                HdxDataBus2 db2 = new HdxDataBus2();
                db2.ServiceName = "esq.EventForm";
                db2.CallbackMethod = processDeleteEventResp;
                db2.SendQuery(db2.ServiceName, "D", "where=esq.event.guid=" + eventGuid, " ",
                    db2.CallbackMethod, HdxAddInConfig.DebugFlag, 5);
            }

            // DeleteMatterInfo also saves the mail.
            DeleteMatterInfo(item);

        }

        static private void processDeleteEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        static private void processUnlinkEmailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Uploads one saved attachment as a new file linked to the selected matter through
        /// LinkTableName "mat" and LinkGuid.
        /// </summary>
        private void UploadAttachment(string filename, string fullPath, string hdxName, string msgId)
        {
            filename = Utils.ParseFilename(filename);

            HdxFile hdxFile = new HdxFile();

            hdxFile.FullPath = fullPath;
            hdxFile.Filename = filename;
            hdxFile.StaffGuid = HdxAddInConfig.StaffGUID;
            hdxFile.HdxFilename = hdxName;

            FileUpload up = new FileUpload();
            up.SelectedFile = hdxFile;
            up.IsNewFile = true;
            up.IsEmailAttachment = true;
            // The file is attached to the matter, not to the mail record; msgId plays no part in
            // the upload.
            up.LinkTableName = "mat";
            up.LinkGuid = _selectedMatterGuid;

            up.Upload();

        }

        /// <summary>
        /// Inserts the EMAILIRIS record that ties the inbox id, the mail's EntryID and the staff id
        /// together. _inboxGUID must already be set, because ToString is called on it.
        /// </summary>
        private void LinkEmailToIRIS(string msgId)
        {
            HdxDataBus2 db = new HdxDataBus2();

            db.ServiceName = "esq.EMAILIRIS";
            db.CallbackMethod = processUploadAttachmentResp;
            db.SendQuery(db.ServiceName, "I", "guid=" + _inboxGUID.ToString() + ";email_msg_guid=" + msgId +
                ";staff_guid=" + HdxAddInConfig.StaffGUID, "",
                db.CallbackMethod, HdxAddInConfig.DebugFlag);
        }


        private void processUploadAttachmentResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Inserts the mail record with status RCVD, direction IN and read flag Y, and asks for
        /// esq.inbox.guid back. The Base64 body is split over email_body fields.
        /// </summary>
        private void UploadReceivedEmail(string msgId,
            string from, string to, string cc, string bcc, long emailDate, string subject, string body, string attachments)
        {
            try
            {
                string encodedBody = Utils.EncodeTo64(body);

                string bodyFields = "";
                int start = -1;
                // Cuts the encoded body into pieces of 32500 characters, named email_body1 up to
                // email_body16. A body of 70000 characters gives pieces 0–32499, 32500–64999 and
                // 65000–69999. A length that is an exact multiple adds one more, empty piece, and
                // characters past 16 pieces (520000) are not sent.
                for (int i = 1; i < 17; i++)
                {
                    int end = start + 1 + 32500;
                    if (end > encodedBody.Length)
                    {
                        end = encodedBody.Length;
                        bodyFields += ";esq.inbox.email_body" + i.ToString() + "=" + encodedBody.Substring(start + 1, end - (start + 1));
                        break;
                    }

                    // start holds the index just before the next piece, so after each full piece
                    // it moves forward by 32500.
                    bodyFields += ";esq.inbox.email_body" + i.ToString() + "=" + encodedBody.Substring(start + 1, 32500);
                    start = start + 32500;
                }

                HdxDataBus2 db = new HdxDataBus2();

                db.ServiceName = "esq.OutboxTable";
                db.CallbackMethod = processUploadEmailResp;
                db.SendQuery(db.ServiceName, "I", "esq.inbox.matter_guid=" + _selectedMatterGuid + ";esq.inbox.email_from=" +
                    from + ";esq.inbox.email_msg_guid=" + msgId + ";esq.inbox.io=IN;esq.inbox.profile_id=" + HdxAddInConfig.UserName + ";esq.inbox.email_date=" + emailDate.ToString() +
                    ";esq.inbox.status=RCVD;esq.inbox.dtg=" +
                    Utils.GetTimeInMilseconds(System.DateTime.Now).ToString() + ";esq.inbox.attachments=" + attachments + ";esq.inbox.email_subject =" +
                    subject + ";esq.inbox.email_read=Y" + ";esq.inbox.usr_email_guid= " + HdxAddInConfig.StaffEmailGUID + ";esq.inbox.email_bcc=" +
                    bcc + ";esq.inbox.email_hash=" + Utils.GetTimeInMilseconds(System.DateTime.Now).ToString() + ";esq.inbox.email_to=" +
                    to + ";esq.inbox.email_cc=" + cc + bodyFields + ";esq.inbox.inbox_name =INBOX",
                    "esq.inbox.guid",
                    db.CallbackMethod, HdxAddInConfig.DebugFlag);

            }
            catch (System.Exception)
            {
                // Nothing more is uploaded for a mail that was never inserted.
                throw;
            }

        }

        /// <summary>
        /// Records whether the server could be reached and keeps the inbox id from the first
        /// returned row. An empty record set leaves _inboxGUID unchanged.
        /// </summary>
        private void processUploadEmailResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                NeedConnection = true;
                return;
            }

            NeedConnection = false;

            Hashtable[] mainTable = databus.HdxRecordSet;
            for (int i = 0; i < mainTable.Length; i++)
            {
                _inboxGUID = (string)mainTable[i]["esq.inbox.guid"];
                break;
            }
        }

        /// <summary>
        /// Creates a billable read event on the selected matter and then adds the staff member as
        /// attendee. A null subject becomes "No Subject", and a subject over 256 characters is cut
        /// to its first 255 before the usual character replacements.
        /// </summary>
        private void UploadEvent(string subject, long duration)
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

                subject = subject.Replace("'", "''");
                subject = subject.Replace("&", " ");
                subject = subject.Replace("%", "");
                subject = subject.Replace("{", "");
                subject = subject.Replace("}", "");
                subject = subject.Replace(";", ",");
            }

            System.DateTime sendTime = DateTime.Now;
            // Once Load has run, the event starts now; otherwise it starts at the mail's received
            // time.
            if (!_isReading)
            {
                sendTime = _currentMailItem.ReceivedTime;
            }
            HdxDataBus2 db = new HdxDataBus2();

            db.ServiceName = "esq.EventForm";
            db.CallbackMethod = processAddEventResp;
            // end_dtg carries the duration itself, and completed_dtg is the start plus the
            // duration: a start of S ms with 360000 gives S + 360000.
            db.SendQuery(db.ServiceName, "I", "esq.event.staff_calendar_guid=" + HdxAddInConfig.StaffCalendarGUID.ToString() + ";esq.event.matter_guid=" +
                _selectedMatterGuid + ";esq.event.record_type_guid=" + HdxAddInConfig.ReadEmailGUID.ToString() + ";esq.event.staff_guid=" + HdxAddInConfig.StaffGUID.ToString() +
                ";esq.event.subject=Read email: " + subject + ";esq.event.description=Read email: " + subject +
                ";esq.event.invoice_guid=0" + ";esq.event.private=N" + ";esq.event.billable=Y" +
                ";esq.event.import_ccode=estimate" + ";esq.event.notify=N" + ";esq.event.color=#7733FF" +
                ";esq.event.start_dtg=" + Utils.GetTimeInMilseconds(sendTime).ToString() + ";esq.event.end_dtg=" + duration.ToString() +
                ";esq.event.completed_dtg=" + (Utils.GetTimeInMilseconds(sendTime) + duration).ToString() +
                ";esq.event.completed_staff_guid=" + HdxAddInConfig.StaffGUID.ToString(),
                "esq.event.guid", db.CallbackMethod, HdxAddInConfig.DebugFlag);

            HdxDataBus2 db2 = new HdxDataBus2();

            db2.ServiceName = "esq.EventAttendeeTable";
            db2.CallbackMethod = processAddEventAttendeeResp;
            // The attendee row reads _eventGUID, which processAddEventResp sets from the event
            // insert's result.
            db2.SendQuery(db2.ServiceName, "I", "esq.event_attendee.event_guid=" + _eventGUID + ";esq.event_attendee.staff_guid=" +
                HdxAddInConfig.StaffGUID.ToString(), "",
                db2.CallbackMethod, HdxAddInConfig.DebugFlag);
        }

        /// <summary>
        /// Shows any error; otherwise keeps the new event id from the first returned row.
        /// </summary>
        private void processAddEventResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }

            Hashtable[] mainTable = databus.HdxRecordSet;
            for (int i = 0; i < mainTable.Length; i++)
            {
                _eventGUID = (string)mainTable[i]["esq.event.guid"];
                break;
            }
        }


        private void processAddEventAttendeeResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Reads the matter record by id. Its callback, processGetMatterLabelResp, builds the label
        /// and puts it into the combo box.
        /// </summary>
        private void GetMatterLabelFromESQ(string matterGuid)
        {
            HdxDataBus2 db = new HdxDataBus2();

            db.ServiceName = "esq.MatterForm";
            db.CallbackMethod = processGetMatterLabelResp;
            db.SendQuery(db.ServiceName, "R", "where=esq.matter.guid =" + matterGuid, " ",
                 db.CallbackMethod, HdxAddInConfig.DebugFlag);

        }

        /// <summary>
        /// Errors and empty results are ignored, so the combo box stays blank.
        /// </summary>
        private void processGetMatterLabelResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }

            Hashtable[] mainTable = databus.HdxRecordSet;

            if (mainTable.Length > 0)
            {
                // The label is the matter reference with "~^" turned back into "&", then " -- "
                // and the matter id: "A ~^ B" with id 42 gives "A & B -- 42".
                _selectedMatterLabel = ((string)mainTable[0]["esq.matter.matter_ref"]).Replace("~^","&")
                    + " -- " + mainTable[0]["esq.matter.matter_id"];
                cmbMatter.Text = _selectedMatterLabel;
            }
            return;
        }

        /// <summary>
        /// Opens the details dialog modally for the selected matter, or asks the user to pick one
        /// first.
        /// </summary>
        private void btnInfo_Click(object sender, RibbonControlEventArgs e)
        {
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                MatterDetail info = new MatterDetail(_selectedMatterGuid, _selectedMatterLabel);
                info.ShowDialog();
            }
            else
            {
                MessageBox.Show("Please search and select a matter first.");
            }
        }

    }
}
