/*
 * Lets the user choose a file attached to one matter, optionally narrowed by document type and
 * subtype and then by revision, and downloads it to a local file. Entering the file combo box
 * sends a query whose callback, processFileList, fills that box; choosing a file sends a second
 * query whose callback, processGetRevisionFilesResp, shows a revision grid when two or more
 * records come back. The type and subtype handlers set _selectedDocType and _selectedDocSubType,
 * which GetFilesByMatterGUID appends to its filter, and they clear the file list so results from
 * the old filter are not kept. On Attach, btnOpen_Click takes the grid row if the grid is shown,
 * or else the combo choice, and DownloadFile then sets selectedFilename and fullPathFilename for
 * the caller to read. Setting DialogResult to None keeps the form open on the validation and
 * download failure paths.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;

namespace GaldeBex
{
    public partial class AttachFile : Form
    {
        Hashtable _matterList = new Hashtable();
        /// <summary>
        /// Matter GUID placed in the file-list filter and copied onto every HdxFile built from a
        /// reply.
        /// </summary>
        String _selectedMatterGuid;
        String _selectedMatterLabel;
        String _inputText;
        /// <summary>
        /// Backing field for SelectedFile; it is null until Attach succeeds and is reset to null by
        /// Cancel.
        /// </summary>
        HdxFile _selectedFile = null;
        /// <summary>
        /// Current choice from cmbFileList; btnOpen_Click replaces it with the grid row when the
        /// revision grid is shown.
        /// </summary>
        HdxFile _selectedMatterFile = null;
        /// <summary>
        /// Empty means no type filter; otherwise it holds the GUID key of the chosen type from
        /// HdxAddInConfig.DocumentTypeList.
        /// </summary>
        String _selectedDocType = "";
        String _selectedDocSubType = "";
        /// <summary>
        /// Rows bound to gridRevisionList. A selected row's index is used directly as a position in
        /// this list, so the two must stay in the same order.
        /// </summary>
        System.Collections.ArrayList _selectedVersionList;
        /// <summary>
        /// Local file name worked out by DownloadFile from the server name, with any directory part
        /// removed.
        /// </summary>
        public String selectedFilename
        { get;
            set;
        }

        /// <summary>
        /// Set only after a download completes without an exception, so btnOpen_Click treats null
        /// as a failed download. It holds the same relative name as selectedFilename, which
        /// resolves against the current working directory.
        /// </summary>
        public String fullPathFilename
        { get;
            set;
        }
        public HdxFile SelectedFile
        {
            get { return _selectedFile; }
            set { _selectedFile = value; } 
        }

        /// <summary>
        /// The matter is stored before InitializeComponent because OpenFile_Load later puts the
        /// label into the group box title.
        /// </summary>
        public AttachFile(String matterGuid, String matterLabel)
        {
            _selectedMatterGuid = matterGuid;
            _selectedMatterLabel = matterLabel;
            InitializeComponent();

        }

        private void OpenFile_Load(object sender, EventArgs e)
        {
            groupBox1.Text = "Select File Related to Matter: " + _selectedMatterLabel;
            // Turned off so that only the designer columns, bound by DataPropertyName to HdxFile
            // properties, appear in the grid.
            gridRevisionList.AutoGenerateColumns = false;

            //populate document type dropdown list
            if (HdxAddInConfig.DocumentTypeList == null || HdxAddInConfig.DocumentTypeList.Count == 0)
            {
                // With no configured types, all type and subtype controls are hidden, and both
                // filters stay empty.
                lblType.Visible = false;
                lblSubtype.Visible = false;
                cbDocTypeList.Visible = false;
                cbDocSubTypeList.Visible = false;

            }
            else
            {
                lblType.Visible = true;
                // The subtype controls stay hidden until a type that has subtypes is chosen.
                lblSubtype.Visible = false;
                cbDocTypeList.Visible = true;
                cbDocSubTypeList.Visible = false;
               

                PopulateDocumentTypeList();
            }
        }

        private void PopulateDocumentTypeList()
        {
            cbDocTypeList.Items.Clear();
            if (HdxAddInConfig.DocumentTypeList != null)
            {
                // The placeholder at index 0 matches no type name, so selecting it means no type
                // filter.
                cbDocTypeList.Items.Add("--- select type ---");
                foreach (string doctype in HdxAddInConfig.DocumentTypeNameList)
                {
                    cbDocTypeList.Items.Add(doctype);
                }
            }
            // Setting index 0 raises cbDocTypeList_SelectedIndexChanged with the placeholder,
            // which resets both filters.
            cbDocTypeList.SelectedIndex = 0;
        }
        private void PopulateDocumentSubTypeList()
        {
            // Called only after a type with subtypes is found; it shows the subtype controls and
            // fills them from HdxAddInConfig.DocumentSubTypeNameList.
            lblSubtype.Visible = true;
            cbDocSubTypeList.Visible = true;
            cbDocSubTypeList.Items.Clear();
            cbDocSubTypeList.Items.Add("--- select subtype ---");
            foreach (string doctype in HdxAddInConfig.DocumentSubTypeNameList)
            {
                cbDocSubTypeList.Items.Add(doctype);
            }
            // This raises cbDocSubTypeList_SelectedIndexChanged, and the placeholder leaves
            // _selectedDocSubType empty.
            cbDocSubTypeList.SelectedIndex = 0;
        }
        private void btnOpen_Click(object sender, EventArgs e)
        {

            try
            {
                // A visible grid means the chosen file has revisions. MultiSelect is off, so
                // SelectedRows holds at most one row, and it holds that row only when the whole
                // row is selected.
                if (gridRevisionList.Visible && gridRevisionList.SelectedRows.Count != 1)
                {
                    MessageBox.Show("Please select a file revision by selecting the entire row", "Select a file revision", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    // The button has already set OK; None keeps the dialog open.
                    DialogResult = DialogResult.None;
                    return;
                }
                if (gridRevisionList.Visible && gridRevisionList.SelectedRows.Count == 1)
                {
                    // The grid is bound to _selectedVersionList, so the row index gives the
                    // matching HdxFile.
                    _selectedMatterFile = (HdxFile)_selectedVersionList[gridRevisionList.SelectedRows[0].Index];
                }

                // When there is no grid, the file chosen in the combo box is used as it is.
                SelectedFile = _selectedMatterFile;
                if (SelectedFile == null)
                {
                    MessageBox.Show("Please select a file", "Select a file", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    DialogResult = DialogResult.None;
                    return;
                }
                // A successful download sets fullPathFilename; a failed one reports its own error
                // and leaves it null.
                DownloadFile();
                // A failed download has been reported; the dialog stays open and reports no file.
                if (fullPathFilename == null)
                {
                    DialogResult = DialogResult.None;
                    return;
                }

                Close();
                Dispose();
            }
            catch (Exception ex)
            {
                Utils.SendErrorEmail("Exception caught in Open file:", ex);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Clearing the selection lets the caller tell a cancel apart from a completed attach.
            SelectedFile = null;
            Close();
            Dispose();
        }
        private void GetFilesByMatterGUID()
        {
            HdxDataBus2 dataBus = new HdxDataBus2();
             dataBus.ServiceName = "esq.AttachmentTable";
            // Optional filter clauses. For example, a type GUID T1 with no subtype gives " and
            // esq.attachment.record_type_guid=T1".
            String query = "";
            if (_selectedDocType != null && _selectedDocType.Length > 0)
            {
                query = " and esq.attachment.record_type_guid=" + _selectedDocType;
            }
            if (_selectedDocSubType != null && _selectedDocSubType.Length > 0)
            {
                query += " and esq.attachment.record_subtype_guid=" + _selectedDocSubType;
            }


            // Keeps only records linked to this matter through the 'mat' table that are neither
            // revisions of another record (revision GUID null or 0) nor draft copies, with the
            // optional clauses added and results ordered by file index name.
            String matterFilter = "where=esq.attachment.link_guid=" + _selectedMatterGuid + " and esq.attachment.link_table='mat' and (esq.attachment.revision_attachment_guid is null or esq.attachment.revision_attachment_guid=0) and esq.attachment.draft_copy is null " + query + " order by esq.attachment.file_index_name";

             // The list and revision grid are cleared before sending, so nothing from an earlier
             // filter remains visible while the reply is pending.
             cmbFileList.Items.Clear();
            lblVersion.Visible = false;
            gridRevisionList.Visible = false;
            cmbFileList.SelectedText = ""; //need to reset this everytime browser goes to a different page
            dataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processFileList);
            dataBus.SendQuery(dataBus.ServiceName, "R",
                               matterFilter,
                               "",
                               dataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 5000);
        }

        private void processFileList(HdxDataBus2 databus)
        {

            // On an error the message is shown and the list stays as it was cleared before the
            // query.
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
            cmbFileList.Items.Clear();

            Hashtable[] attachmentHdxResultSet = (Hashtable[])databus.HdxRecordSet;
            for (int i = 0; i < attachmentHdxResultSet.Length; i++)
            {
                // Records with no index name are skipped because that name is what the combo box
                // is meant to show.
                if (!string.IsNullOrEmpty((string)attachmentHdxResultSet[i]["esq.attachment.file_index_name"]))
                {
                    HdxFile f = new HdxFile();
                    f.IsTemplate = false;
                    f.Filename = (string)attachmentHdxResultSet[i]["esq.attachment.file_index_name"];
                    f.HdxFilename = (string)attachmentHdxResultSet[i]["esq.attachment.file_name"];
                    // Email attachments are skipped, which matches the label's statement that they
                    // are excluded from the list.
                    if (!Utils.IsEmailAttachment(f.HdxFilename))
                    {
                        f.StaffGuid = (string)attachmentHdxResultSet[i]["esq.attachment.staff_guid"];
                        f.IsPrivate = (string)attachmentHdxResultSet[i]["esq.attachment.private"];
                        f.AttachmentGUID = (string)attachmentHdxResultSet[i]["esq.attachment.guid"];
                        // dtg must be a numeric string, since Int64.Parse throws on anything else,
                        // including null.
                        f.LastUpdateTimestamp = Int64.Parse((string)attachmentHdxResultSet[i]["esq.attachment.dtg"]);
                        f.FileDescription = (string)attachmentHdxResultSet[i]["esq.attachment.description"];
                        f.DocTypeGUID = (string)attachmentHdxResultSet[i]["esq.attachment.record_type_guid"];
                        f.DocSubtypeGUID = (string)attachmentHdxResultSet[i]["esq.attachment.record_subtype_guid"];
                        f.BatesStamp = (string)attachmentHdxResultSet[i]["esq.attachment.bates_stamp"];
                        // The check-in time is optional; when it is empty or missing,
                        // CheckinTimestamp keeps its default.
                        if ((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"] != null &&
                            ((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"]).Length > 0)
                        {
                            f.CheckinTimestamp = Int64.Parse((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"]);
                        }


                        f.RevisionAttachemntName = (string)attachmentHdxResultSet[i]["esq.attachment.revision_attachment_name"];
                        f.RevisionAttachmentGuid = (string)attachmentHdxResultSet[i]["esq.attachment.revision_attachment_guid"];
                        f.AssociatedMatterGuid = this._selectedMatterGuid;
                        f.AssociatedMatterName = this._selectedMatterLabel;
                        cmbFileList.Items.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// Asks for the record itself together with every record whose revision_attachment_guid
        /// points to it, with the newest dtg first.
        /// </summary>
        private void GetRevisionFiles(String revsionGuid)
        {
            HdxDataBus2 dataBus = new HdxDataBus2();
            dataBus.ServiceName = "esq.AttachmentTable";

            // The grid stays hidden until the reply arrives, so rows from the previous file cannot
            // be chosen.
            gridRevisionList.Visible = false;
            lblVersion.Visible = false;
            dataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetRevisionFilesResp);
            dataBus.SendQuery(dataBus.ServiceName, "R", "where=esq.attachment.revision_attachment_guid=" + revsionGuid + " or esq.attachment.guid=" + revsionGuid + " order by esq.attachment.dtg desc",
                                "",
                                dataBus.CallbackMethod, HdxAddInConfig.DebugFlag, 200);
        }

        private void processGetRevisionFilesResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
            cbDocSubTypeList.DataSource = null;
            Hashtable[] attachmentHdxResultSet = (Hashtable[])databus.HdxRecordSet;
            // One record means the file has no revisions, so the grid stays hidden and Attach uses
            // the combo choice. For example, a file with two revisions returns three records, and
            // the grid can show up to three rows after filtering.
            if (attachmentHdxResultSet.Length >= 2)
            {
                lblVersion.Visible = true;
                gridRevisionList.Visible = true;
                gridRevisionList.Enabled = true;

                // A new list for each reply keeps grid row indexes in line with the current
                // revisions.
                _selectedVersionList = new System.Collections.ArrayList();

                for (int i = 0; i < attachmentHdxResultSet.Length; i++)
                {
                    // The same skip rules as processFileList apply, so the grid can end up with
                    // fewer rows than records returned.
                    if (!string.IsNullOrEmpty((string)attachmentHdxResultSet[i]["esq.attachment.file_index_name"]))
                    {
                        HdxFile f = new HdxFile();
                        f.IsTemplate = false;
                        f.Filename = (string)attachmentHdxResultSet[i]["esq.attachment.file_index_name"];
                        f.HdxFilename = (string)attachmentHdxResultSet[i]["esq.attachment.file_name"];
                        if (!Utils.IsEmailAttachment(f.HdxFilename))
                        {
                            f.StaffGuid = (string)attachmentHdxResultSet[i]["esq.attachment.staff_guid"];
                            f.IsPrivate = (string)attachmentHdxResultSet[i]["esq.attachment.private"];
                            f.AttachmentGUID = (string)attachmentHdxResultSet[i]["esq.attachment.guid"];
                            f.LastUpdateTimestamp = Int64.Parse((string)attachmentHdxResultSet[i]["esq.attachment.dtg"]);
                            f.FileDescription = (string)attachmentHdxResultSet[i]["esq.attachment.description"];
                            f.DocTypeGUID = (string)attachmentHdxResultSet[i]["esq.attachment.record_type_guid"];
                            f.DocSubtypeGUID = (string)attachmentHdxResultSet[i]["esq.attachment.record_subtype_guid"];
                            f.BatesStamp = (string)attachmentHdxResultSet[i]["esq.attachment.bates_stamp"];
                            if ((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"] != null &&
                                ((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"]).Length > 0)
                            {
                                f.CheckinTimestamp = Int64.Parse((string)attachmentHdxResultSet[i]["esq.attachment.checkin_dtg"]);
                            }


                            f.RevisionAttachemntName = (string)attachmentHdxResultSet[i]["esq.attachment.revision_attachment_name"];
                            f.RevisionAttachmentGuid = (string)attachmentHdxResultSet[i]["esq.attachment.revision_attachment_guid"];
                            f.AssociatedMatterGuid = this._selectedMatterGuid;
                            f.AssociatedMatterName = this._selectedMatterLabel;
                            _selectedVersionList.Add(f);
                        }
                    }
                }
                gridRevisionList.Visible = true;
                gridRevisionList.Enabled = true;
                // Binding is done after the list is fully built; the designer columns pick up
                // HdxFile properties by name.
                gridRevisionList.DataSource = _selectedVersionList;
            }
        }
        private void cmbFileList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // After cmbFileList.Items.Clear the selected item is null, so no revision query is
            // sent.
            _selectedMatterFile = (HdxFile)cmbFileList.SelectedItem;
            lblVersion.Visible = false;
            gridRevisionList.Visible = false;
            gridRevisionList.Enabled = false;
            if (_selectedMatterFile != null)
            {
                GetRevisionFiles(_selectedMatterFile.AttachmentGUID);
            }
        }
        /// <summary>
        /// Widens a combo box's drop-down to fit the longest HdxFile.VersionDetail. The drop-down
        /// is never narrowed, and every item must be an HdxFile or the cast throws.
        /// </summary>
        private void cbVersionList_AdjustWidthComboBox(object sender, EventArgs e)
        {
            System.Windows.Forms.ComboBox senderComboBox = (ComboBox)sender;
            int width = senderComboBox.DropDownWidth;
            System.Drawing.Graphics g = senderComboBox.CreateGraphics();
            System.Drawing.Font font = senderComboBox.Font;
            // Room for a scroll bar is added only when the items exceed MaxDropDownItems.
            int vertScrollBarWidth =
                (senderComboBox.Items.Count > senderComboBox.MaxDropDownItems)
                ? System.Windows.Forms.SystemInformation.VerticalScrollBarWidth : 0;
            int newWidth;

            foreach (HdxFile s in ((ComboBox)sender).Items)
            {
                // Example: a DropDownWidth of 300, a text measuring 250 and no scroll bar give
                // 350, which replaces 300.
                newWidth = (int)g.MeasureString(s.VersionDetail, font).Width + vertScrollBarWidth + 100;
                if (width < newWidth)
                {
                    width = newWidth;
                }
            }
            senderComboBox.DropDownWidth = width;
            g.Dispose();
        }

        private void cbDocTypeList_SelectedIndexChanged(object sender, EventArgs e)
        {
            String selectedTypeName = (String)cbDocTypeList.SelectedItem;
            // The placeholder item matches no type, so choosing it leaves _selectedDocType empty,
            // meaning no type filter. The subtype filter and list are cleared with it; a type
            // with subtypes shows the list again below.
            _selectedDocType = "";
            _selectedDocSubType = "";
            lblSubtype.Visible = false;
            cbDocSubTypeList.Visible = false;
            // The combo box holds display names, so the GUID is found by a case-insensitive match
            // against the values of DocumentTypeList.
            foreach (string typeGuid in HdxAddInConfig.DocumentTypeList.Keys)
            {
                if (string.Compare((String)HdxAddInConfig.DocumentTypeList[typeGuid], selectedTypeName, true) == 0)
                {
                    _selectedDocType = typeGuid;
                    // The subtype list is cleared first, so the check below sees only what
                    // GetSystemDocumentSubType left for this type.
                    HdxAddInConfig.DocumentSubTypeList = null;
                    // Clearing the file list forces the next Enter to query again with the new
                    // filter.
                    cmbFileList.Items.Clear();
                    lblVersion.Visible = false;
                    gridRevisionList.Visible = false;
                    HdxAddInConfig.GetSystemDocumentSubType(typeGuid);
                    if (HdxAddInConfig.DocumentSubTypeList != null && HdxAddInConfig.DocumentSubTypeList.Count > 0)
                        PopulateDocumentSubTypeList();
                    else
                    {
                        _selectedDocSubType = "";
                        lblSubtype.Visible = false;
                        cbDocSubTypeList.Visible = false;
                    }
                    break;
                }

            }
        }

        private void cbDocSubTypeList_SelectedIndexChanged(object sender, EventArgs e)
        {
            String selectedSubTypeName = (String)cbDocSubTypeList.SelectedItem;
            _selectedDocSubType = "";
            // Same case-insensitive name-to-GUID lookup as for types; the placeholder matches
            // nothing and leaves the subtype filter empty.
            foreach (string subTypeGuid in HdxAddInConfig.DocumentSubTypeList.Keys)
            {
                if (string.Compare((String)HdxAddInConfig.DocumentSubTypeList[subTypeGuid], selectedSubTypeName, true) == 0)
                {
                    _selectedDocSubType = subTypeGuid;
                    // The file list is cleared so that the next query uses the new subtype.
                    cmbFileList.Items.Clear();
                    lblVersion.Visible = false;
                    gridRevisionList.Visible = false;
                    break;
                }

            }
        }

        private void cmbFileList_Enter(object sender, EventArgs e)
        {
            // The wait cursor is shown while the query is sent, and the default cursor is restored
            // afterward.
            Cursor = Cursors.IBeam;
            Cursor = Cursors.WaitCursor;
            // The query runs again each time the box receives focus, so it always reflects the
            // current type and subtype filters.
            GetFilesByMatterGUID();
            cmbFileList.Focus();
            Cursor = Cursors.Default;
        }




        /// <summary>
        /// Downloads the selected file from the server into the current working directory before attaching.
        /// </summary>
        public void DownloadFile()
        {
            try
            {
                System.Net.WebClient webClient = new System.Net.WebClient();

                String irisPassword = ConfigurationManager.AppSettings.Get("irisPassword");

                // Network credentials for the repository, with the password read from the
                // application settings on each download.
                webClient.Credentials = new System.Net.NetworkCredential("iris", irisPassword);
                // The repository URL comes from the connection URL by replacing its "/SRB" part.
                String URI = HdxConnectionParams.HdxURL.Replace("/SRB", "/esb/ext/repository/files/");

                //make the filename unique both on approver server and here so that we don't mistake the file name for versions
                if (SelectedFile.HdxFilename.IndexOf("~.") < 0)
                {
                    // Without a tilde there is one token, and the server name is used as the local
                    // name.
                    String[] tokens = SelectedFile.HdxFilename.Split('~');
                    if (tokens.Count() > 1)
                    {
                        String postfix = tokens[1];
                        selectedFilename = postfix;
                        // If the part after the tilde has no dot, there is no extension to
                        // append and the stored name is used as it is.
                        Int32 index = postfix.LastIndexOf(".");
                        if (index >= 0)
                            SelectedFile.HdxFilename = SelectedFile.HdxFilename + "~" + postfix.Substring(index);
                    }
                    else
                        selectedFilename = SelectedFile.HdxFilename;
                }
                else
                {
                    // The name already carries the "~." marker, so only the part after the first
                    // tilde, up to the next one, becomes the local name.
                    String[] tokens = SelectedFile.HdxFilename.Split('~');
                    if (tokens.Count() > 1)
                    {
                        String postfix = tokens[1];
                        selectedFilename = postfix;
                    }
                    else
                        selectedFilename = SelectedFile.HdxFilename;
                }

                // Any directory part is dropped, for example "dir/x.pdf" becomes "x.pdf", so the
                // file is written to the current working directory.
                selectedFilename = System.IO.Path.GetFileName(selectedFilename);

                try
                {
                    // The local name is relative, so the download resolves against the current
                    // working directory and overwrites any file there with the same name.
                    webClient.DownloadFile(URI + SelectedFile.HdxFilename, selectedFilename);
                    fullPathFilename = selectedFilename;
                }
                catch (Exception e)
                {
                    // After this message fullPathFilename stays null, which btnOpen_Click reads as
                    // a failed download.
                    MessageBox.Show("Error downloading file:" + SelectedFile.Filename + "\n" + e.Message + "\n" + URI + SelectedFile.HdxFilename + "\n" + selectedFilename);
                }
            }
            catch (Exception e)
            {
                // Covers failures before the download starts, such as a null SelectedFile or
                // HdxFilename. These are sent to Utils.SendErrorEmail, and fullPathFilename stays
                // null.
                Utils.SendErrorEmail("Exception caught in Open button AttachFile dialog:", e);
            }

        }




    }



}
