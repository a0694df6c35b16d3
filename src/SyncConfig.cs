/*
 * Lets the user choose how the first synchronization between Outlook and the add-in's data should
 * run, then starts it. The constructor disables the calendar or contact group when HdxAddInConfig
 * turns that download off. It adds counts from Outlook and from ThisAddIn to the radio button
 * captions, and closes the form if any step throws. btnStart_Click writes the choices to
 * HdxAddInConfig and the executable's appSettings, then either shows an InitSyncTask and hides
 * itself, or closes when there is nothing to do. timerSyncStatus runs only after the task starts
 * and polls it each second until it reports completion or cancellation.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using System.Configuration;

namespace GaldeBex
{
    /// <summary>
    /// Implements settings utility.
    /// </summary>
    public partial class SyncConfig : Form
    {
        int totalAppt;
        int totalContacts;
        InitSyncTask initSync;

        public SyncConfig()
        {
            InitializeComponent();

            try
            {
                // A disabled group keeps its designer defaults checked, and btnStart_Click still
                // reads those buttons.
                if (!HdxAddInConfig.DownloadContact)
                    gbContact.Enabled = false;
                if (!HdxAddInConfig.DownloadAppointment)
                    gbCalendar.Enabled = false;

                if (HdxAddInConfig.DownloadAppointment)
                {
                    // These calls come before the captions below read ThisAddIn's counts.
                    Utils.GetInitialAppointmentCount();
                }
                if (HdxAddInConfig.DownloadContact)
                {
                    Utils.GetInitialMyContactCount();
                    Utils.GetInitialAllContactCount();
                }
                
                NameSpace outlookNameSpace = ThisAddIn.thisApp.GetNamespace("MAPI");

                if (HdxAddInConfig.DownloadAppointment)
                {
                    Items outlookAppointmentItems = outlookNameSpace.GetDefaultFolder(OlDefaultFolders.olFolderCalendar).Items;
                    DateTime from = DateTime.Now.Subtract(new TimeSpan(30, 0, 0, 0));
                    // "g" formats the short date and time in the current culture, so the filter
                    // keeps items starting within the last 30 days of now.
                    string filter = "[Start] >= '" + from.ToString("g") + "'";
                    totalAppt = outlookAppointmentItems.Restrict(filter).Count;

                    rbAllAppointment.Text = rbAllAppointment.Text + totalAppt.ToString() + " appointments";
                    rbBrimeviaMyAppointment.Text = rbBrimeviaMyAppointment.Text + ThisAddIn.InitialAppointmentCount.ToString() + " events.";
                }

                if (HdxAddInConfig.DownloadContact)
                {
                    Items outlookContactItems = outlookNameSpace.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items;
                    // Unlike appointments, the contact count is the whole default folder, with no
                    // filter.
                    totalContacts = outlookContactItems.Count;
                    rbAllContact.Text = rbAllContact.Text + totalContacts.ToString() + " contacts";
                    rbBrimeviaAllContact.Text = rbBrimeviaAllContact.Text + ThisAddIn.InitialAllContactsCount.ToString() + " contacts";
                    rbBrimeviaMyContact.Text = rbBrimeviaMyContact.Text + ThisAddIn.InitialMyContactsCount.ToString() + " contacts";
                }

                this.Refresh();
            }
            catch(System.Exception ex)
            {
                MessageBox.Show(ex.Message);
                this.Close();
            }
        }

        // Handles the Start button.
        private void btnStart_Click(System.Object sender, System.EventArgs e)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // A count is kept only for its "copy all" option. If rbMyAppointment is chosen,
            // totalAppt becomes 0, so InitSyncTask gets 0 and the 500 check below ignores
            // appointments.
            if(!rbAllAppointment.Checked)
                totalAppt = 0;
            if(!rbAllContact.Checked)
                totalContacts = 0;

            if (rbContactNoSync.Checked)
            {
                HdxAddInConfig.DownloadContact = false;
                // The key must already exist in appSettings, because the Settings indexer returns
                // null for a missing key.
                config.AppSettings.Settings["DownloadContact"].Value = "false";
            }

            if (rbCalendarNoSync.Checked)
            {
                HdxAddInConfig.DownloadAppointment = false;
                config.AppSettings.Settings["DownloadAppointment"].Value = "false";
            }
            
            // When the contact "No Sync" option is checked, neither branch runs and
            // DownloadContactType keeps its previous value.
            if (rbBrimeviaAllContact.Checked)
            {
                HdxAddInConfig.DownloadContactType = "ALL";
                config.AppSettings.Settings["DownloadContactType"].Value = "ALL";
            }
            else if(rbBrimeviaMyContact.Checked)
            {
                HdxAddInConfig.DownloadContactType = "OWN";
                config.AppSettings.Settings["DownloadContactType"].Value = "OWN";
            }

            // Saving writes the file, and RefreshSection makes later ConfigurationManager reads
            // see the new values.
            config.Save(ConfigurationSaveMode.Modified);

            // Force a reload of a changed section.
            ConfigurationManager.RefreshSection("appSettings");

            // Work exists if an enabled direction has had no initial sync on either side, or a
            // "copy all" option kept a nonzero count.
            if ((HdxAddInConfig.DownloadContact && !HdxAddInConfig.InitContactSynchronized && !HdxAddInConfig.BrimeviaInitContactSynchronized)
                    || (HdxAddInConfig.DownloadAppointment && !HdxAddInConfig.InitAppointmentSynchronized && !HdxAddInConfig.BrimeviaInitAppointmentSynchronized)
                    || totalAppt > 0 || totalContacts > 0)
            {
                // For example, 600 recent appointments with rbAllAppointment checked trigger this
                // prompt. Answering No leaves the form open with both buttons hidden.
                if (totalAppt > 500 || totalContacts > 500)
                {
                    if (MessageBox.Show("Are you sure you want to synchronize your data now?\nYou have a lot of data and it may take a while to complete.\n We recommend you to perform this task at night.", "Synchronization", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
                    {
                        btnCancel.Visible = false;
                        btnStart.Visible = false;
                        lblMsg.Text = "Synchronization cancelled.  Please try this later.";
                        lblMsg.Visible = true;
                        System.Threading.Thread.Sleep(1000);

                        return;
                    }
                }

                btnCancel.Visible = false;
                btnStart.Visible = false;
                lblMsg.Visible = true;
                System.Threading.Thread.Sleep(1000);
                // The flags are set before Show and Start, so the timer's first tick reads values
                // from this run.
                initSync = new InitSyncTask(totalAppt, totalContacts);
                initSync.SyncCompleted = false;
                initSync.SyncCancelled = false;
                initSync.Show();
                initSync.Start();
                // The timer starts only after initSync is assigned, which CheckInitSyncStatus
                // relies on.
                timerSyncStatus.Enabled = true;

                // Hide rather than Close keeps the form and its timer alive while the task runs.
                this.Hide();
            }
            else
            {
                lblMsg.Text = "Synchronization is turned off. No work to do.";
                btnCancel.Visible = false;
                btnStart.Visible = false;
                lblMsg.Visible = true;
                // Refresh paints the message before Sleep blocks the UI thread for two seconds.
                this.Refresh();
                System.Threading.Thread.Sleep(2000);
                this.Close();
                this.Dispose();
            }
        }

        private void btnCancel_Click(System.Object sender, System.EventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void CheckInitSyncStatus(object sender, System.EventArgs e)
        {
            // Closing and disposing the form also disposes timerSyncStatus, because it was created
            // in components, so polling ends here.
            if (initSync.SyncCompleted)
            {
                // Only a completed initial sync starts the regular sync task. A cancelled one just
                // closes.
                ThisAddIn.StartSyncTask();
                this.Close();
                this.Dispose();
            }
            else if (initSync.SyncCancelled)
            {
                this.Close();
                this.Dispose();
            }
        }
    }
}
