using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    /// <summary>
    /// Shows progress bar. Upload selected items to MilaNix in background.
    /// </summary>
    public partial class UploadProgressBar : Form
    {
        private Selection _selectedItems;
        private OutlookItemType _type;
        private string _selectedMatterGuid;
        private string _selectedMatterLabel;
        private MAPIFolder _destFolder;
        private int _total;
        private object _monitor;
        private string _log;
        private int _skipped;

        public UploadProgressBar(OutlookItemType type, Selection items)
        {
            _type = type;
            _selectedItems = items;
            // The count is taken once, here. It is the denominator for every progress percentage,
            // and it is also the base for the final "sent" figure.
            _total = _selectedItems.Count;
            InitializeComponent();
            this.Text = "Sync " + _type.ToString() + " Progress ...";
        }

        /// <summary>
        /// List of selected items in Outlook.
        /// </summary>
        public Selection SelectedItems
        {
            get { return _selectedItems; }
            set { _selectedItems = value; }
        }

        /// <summary>
        /// Type of Outlook item.
        /// </summary>
        public OutlookItemType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// MilaNix Matter selected to link with record.
        /// </summary>
        public string SelectedMatterGuid
        {
            get { return _selectedMatterGuid; }
            set { _selectedMatterGuid = value; }
        }

        /// <summary>
        /// MilaNix Matter selected to link with record.
        /// </summary>
        public string SelectedMatterLabel
        {
            get { return _selectedMatterLabel; }
            set { _selectedMatterLabel = value; }
        }

        /// <summary>
        /// Destination folder for email logging.
        /// </summary>
        public MAPIFolder DestFolder
        {
            get { return _destFolder; }
            set { _destFolder = value; }
        }

        /// <summary>
        /// Object of Contact Monitor for matching with MilaNix contacts.
        /// </summary>
        public object Monitor
        {
            get { return _monitor; }
            set { _monitor = value; }
        }

        public void Start()
        {
            // Set Monitor, the matter values and DestFolder before calling this method, because
            // the worker reads them. Calling it while the worker is still busy throws
            // InvalidOperationException.
            uploadWorker.RunWorkerAsync();
        }

        #region Worker Thread Implementation
        /// <summary>
        /// Uploads selected outlook items in background thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void uploadWorker_UploadDataToServer(object sender, DoWorkEventArgs e)
        {
            int count = 0;
            
            switch(_type)
            {
                case OutlookItemType.Contact:
                    // Every item in the selection is cast to the item type that matches _type.
                    // This is why the constructor's type argument must match the kind of items
                    // selected.
                    foreach (ContactItem contact in _selectedItems)
                    {
                        // Cancellation is checked only before each item starts. An upload already
                        // in progress runs to completion before the loop stops.
                        if (uploadWorker.CancellationPending) { e.Cancel = true; return; }
                        // Contacts are never added to the skipped count, so every contact counts
                        // toward the final sent total.
                        Utils.UploadSelectedContact((ContactMonitor)_monitor, contact);
                        count++;
                        // Gives a whole percentage from 0 to 100. For example, 2 of 3 items gives
                        // (2/3)*100 = 66.67, which truncates to 66.
                        uploadWorker.ReportProgress((int)(((float)count / (float)_total) * 100));
                    }
                    break;

                case OutlookItemType.Calendar:
                    foreach (AppointmentItem appnt in _selectedItems)
                    {
                        if (uploadWorker.CancellationPending) { e.Cancel = true; return; }
                        if (Utils.UploadSelectedAppointment(appnt, _selectedMatterGuid, _selectedMatterLabel))
                        {
                            //success
                        }
                        else
                        {
                            // Skip messages build up across the loop. The completion handler shows
                            // them above the summary line.
                            _log = _log + "Appointment with subject:'" + appnt.Subject + "' is already linked with another matter.\n";
                            _skipped++;
                        }

                        count++;
                        uploadWorker.ReportProgress((int)(((float)count / (float)_total) * 100));
                    }
                    break;

                case OutlookItemType.Mail:
                    foreach (MailItem email in _selectedItems)
                    {
                        if (uploadWorker.CancellationPending) { e.Cancel = true; return; }
                        if (Utils.UploadSelectedEmail(email, _selectedMatterGuid, _selectedMatterLabel, _destFolder))
                        {
                            //success
                        }
                        else
                        {
                            _log = _log + "Email with subject:'" + email.Subject + "' is already linked with another matter.\n";
                            _skipped++;
                        }

                        count++;
                        uploadWorker.ReportProgress((int)(((float)count / (float)_total) * 100));                        
                    }
                    break;

                default:
                    break;
            }
               
        }

        /// <summary>
        /// Handles event of progress changed in background operation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Event specifying percentage progress</param>
        private void uploadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This handler runs on the UI thread, so the control can be set directly. The value is
            // always between 0 and 100.
            pbSyncStatus.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// After successful upload to server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void uploadWorker_UploadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the upload is cancelled, the Cancel click handler has already updated and
            // closed the window, so nothing more is shown here.
            if (e.Cancelled)
            {
                return;
            }

            pbSyncStatus.Visible = false;
            // The sent count is the total minus the skipped items. For example, 10 selected with 2
            // already linked reports "8 ... records sent". A worker that threw stopped early, so
            // its error is shown instead.
            if (e.Error != null)
                _log = _log + "Upload stopped by an error: " + e.Error.Message;
            else
                _log = (_log + ((_total - _skipped).ToString() + " " + _type.ToString() + " records sent to MilaNix successfully."));
            label1.Text = _log;
            btnCancel.Text = "Ok";
            // The window is repainted before the thread sleeps. Otherwise the summary and the "Ok"
            // text would not appear during the 2-second pause, because the sleep blocks this UI
            // thread.
            this.Refresh();
            System.Threading.Thread.Sleep(2000);
            this.Close();
            this.Dispose();
        }
        #endregion Worker Thread Implementation

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The handler only acts while the button reads "Cancel". Once completion changes the
            // text to "Ok", clicks are ignored here.
            if (btnCancel.Text == "Cancel")
            {
                label1.Text = " You cancelled the operation";
               
                // CancelAsync only sets a flag. The worker sees it before its next item.
                if (uploadWorker.IsBusy)
                {
                    uploadWorker.CancelAsync();
                }

                pbSyncStatus.Visible = false;
                this.Refresh();
                System.Threading.Thread.Sleep(1000);
                this.Close();
                this.Dispose();
            }
        }
    }
}
