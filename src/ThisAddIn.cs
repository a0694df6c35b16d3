/*
 * Runs inside Outlook and ties mail, appointments and contacts to matters chosen from a toolbar.
 * CheckSetup reads app.config, falls back to the registry for credentials, and sets bSetup once
 * HdxAddInConfig.GetStaffGUID succeeds. The toolbar handlers and the ItemAdd handler hand selected
 * or moved items to Utils, EsqRibbonRead or EsqRibbonCompose to upload under a matter GUID. Static
 * tables shared with the rest of the add-in hold state across calls: MatterList maps labels to
 * GUIDs, _folderInfoList maps GUIDs to folder labels, and _linkInfoList maps senders to their last
 * link. The link and folder tables are written back to app.config. Mail to be moved is queued by
 * AddMailItemToBeMoved and drained by CheckStatus, and the periodic SyncTask starts only after an
 * initial synchronisation is recorded.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Configuration;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Collections.Generic;

namespace GaldeBex
{
    [global::Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0), global::System.Security.Permissions.PermissionSet(global::System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// True only after CheckSetup obtained a staff GUID. It is reset on resume, and
        /// Application_NewMailEx reruns CheckSetup on every new mail while it stays false.
        /// </summary>
        public static bool bSetup = false;
        /// <summary>
        /// Starts at 40. CheckSetup replaces it only when the ListSize setting is present and
        /// greater than zero, so 0 or a negative value keeps the current size.
        /// </summary>
        public static int listSize = 40;
        /// <summary>
        /// Matter label to matter GUID. PopulateMatterList copies it into the combo box in sorted
        /// key order, and BrimeviaItems_ItemAdd looks a folder name up in it to find the GUID.
        /// </summary>
        public static SortedList MatterList = new SortedList();
        /// <summary>
        /// Cleared when the machine suspends, together with removing the read-ribbon handler.
        /// </summary>
        public static ArrayList ActiveMailItemList = new ArrayList();
        /// <summary>
        /// Mail items waiting to be moved. Every access locks its SyncRoot because
        /// AddMailItemToBeMoved and CheckStatus can run on different threads.
        /// </summary>
        private static ArrayList _mailItemExtList = new ArrayList();
        /// <summary>
        /// Stays null until StartSyncTask creates it. The synchronised-list queries below return
        /// false, or do nothing, while it is null.
        /// </summary>
        private static SyncTask _syncTask = null;
        /// <summary>
        /// Parent folder whose subfolders FindMatterFolder searches. Enumerating its Folders fails
        /// while it is null, so it must be assigned before that call.
        /// </summary>
        public static Outlook.MAPIFolder brimeviaFolder = null;
        public static ArrayList items = new ArrayList();
        /// <summary>
        /// Matter GUID to matter label, which is also the folder name. CheckSetup loads it from the
        /// FolderList section and SaveFolderInfo writes it back. It is cleared before CheckSetup
        /// reruns because Hashtable.Add throws on a GUID already present.
        /// </summary>
        private static Hashtable _folderInfoList = new Hashtable();
        private static Hashtable _eventTypeList = new Hashtable();
        private static Hashtable _templateList = new Hashtable();
        /// <summary>
        /// Maps a sender's email to the LinkElement of the matter last linked.
        /// </summary>
        private static Hashtable _linkInfoList = new Hashtable();
        public static int InitialAppointmentCount = 0;
        public static int InitialMyContactsCount = 0;
        public static int InitialAllContactsCount = 0;
        public static int NewUpdatedContactsCount = 0;
        public static int NewUpdatedAppointmentCount = 0;

        /// <summary>
        /// Per-instance copy of MatterList that Matter_Change checks typed text against.
        /// PopulateMatterList keeps it in step with the combo box entries.
        /// </summary>
        private SortedList _matterList = new SortedList();
        /// <summary>
        /// Passed where a COM method takes an optional argument, such as the index in
        /// CommandBarComboBox.AddItem.
        /// </summary>
        private object missing = Type.Missing;

        /// <summary>
        /// Returns the shared table itself, not a copy, so a caller's changes are seen by
        /// CheckSetup, SaveFolderInfo and BrimeviaItems_ItemAdd.
        /// </summary>
        public static System.Collections.Hashtable GetFolderInfoList()
        {
            return _folderInfoList;
        }

        public static System.Collections.Hashtable GetEventTypeList()
        {
            return _eventTypeList;
        }

        public static System.Collections.Hashtable GetTemplateList()
        {
            return _templateList;
        }

        /// <summary>
        /// Can be called repeatedly. Once a task exists, later calls do nothing.
        /// </summary>
        public static void StartSyncTask()
        {
            if (_syncTask == null)
            {
                // The periodic sync task is only created once the initial synchronisation of that
                // kind is done, whether recorded locally (Init...) or set by CheckSetup when the
                // server could not be reached (Brimevia...). If neither contacts nor appointments
                // qualify, nothing starts and a later call can try again.
                if ((HdxAddInConfig.DownloadContact && (HdxAddInConfig.InitContactSynchronized || HdxAddInConfig.BrimeviaInitContactSynchronized)) ||
                    (HdxAddInConfig.DownloadAppointment && (HdxAddInConfig.InitAppointmentSynchronized || HdxAddInConfig.BrimeviaInitAppointmentSynchronized)))
                {
                    _syncTask = new SyncTask();
                }
            }           
        }

        /// <summary>
        /// Unsubscribes the power handler. Removing with a new delegate works because delegates to
        /// the same method on the same target compare equal.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            // Links collected during the session are persisted before anything else is torn down.
            SaveLinkInfo();
            outlookExplorers = null;
            if (_timer != null)
            {
                _timer.Dispose();
            }

            if (_syncTask != null)
            {
                // The sync task is closed before it is disposed.
                _syncTask.Close();
                _syncTask.Dispose();
            }
        }

        /// <summary>
        /// Trigger the sync process after comes out of sleep/hibernate.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Every exception is swallowed, so a failure while suspending or resuming leaves state
            // as far as it got.
            try
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    //save link info
                    SaveLinkInfo();
                    // Before sleep the read-ribbon handler is removed and the tracked open mails
                    // are forgotten, so nothing stale is reused after wake.
                    EsqRibbonRead.RemoveEventHandler();
                    ActiveMailItemList.Clear();
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    // Forces a fresh setup. The folder table is emptied first so CheckSetup can
                    // re-add the FolderList entries without a duplicate-key exception.
                    bSetup = false;
                    _folderInfoList.Clear();
                    // Blocks the thread that delivered the event for 10 seconds before checking
                    // setup again.
                    Thread.Sleep(10000);
                    CheckSetup();
                }
            }
            catch
            {
            }
        }

        // This event is triggered whenever the users switches folder
        private void explorer_FolderSwitch()
        {
            // Any failure here, including a current folder that is not an Outlook.Folder (the cast
            // then yields null), is swallowed and the toolbar keeps its previous state.
            try
            {
                Outlook.Folder folder = this.Application.ActiveExplorer().CurrentFolder as Outlook.Folder;
                // A calendar's default item type is olAppointmentItem, so the calendar is
                // recognised only by the exact folder name "Calendar". Without the name test it
                // would fall into the last branch.
                if (folder.DefaultItemType == OlItemType.olMailItem || folder.Name == "Calendar") //attachment
                {
                    cmbMatter.Enabled = true;
                    // Link is enabled only when a matter has been picked in the combo box.
                    // Otherwise the button shows Link but stays disabled.
                    if (_selectedMatterLabel != null)
                    {
                        btnLink.Tag = "Link";
                        btnLink.Caption = "Link";
                        btnLink.Enabled = true;
                    }
                    else
                    {
                        btnLink.Tag = "Link";
                        btnLink.Caption = "Link";
                        btnLink.Enabled = false;
                    }
                    // The calendar reminder appears on every switch into Calendar until the
                    // initial appointment sync is recorded or the reminder is turned off; it
                    // closes itself after 30 seconds.
                    if (folder.Name == "Calendar" && HdxAddInConfig.CalendarReminderOn && !HdxAddInConfig.InitAppointmentSynchronized)
                    {
                        MessageBoxTimeout alert = new MessageBoxTimeout("You can upload your existing appointments to MilaNix by selecting them and pick a matter and " +
                            " click Link button on MilaNix Toolbar.",
                            "Calendar Sync", 30, ReminderType.Calendar);
                        alert.Show();
                    }
                }
                else if (folder.DefaultItemType == OlItemType.olContactItem)
                {
                    if (HdxAddInConfig.ContactReminderOn && !HdxAddInConfig.InitContactSynchronized)
                    {
                        MessageBoxTimeout alert = new MessageBoxTimeout("You can upload existing contacts to MilaNix by selecting them and click Upload Contacts button on MilaNix Toolbar. ",
                            "Contact Sync", 30, ReminderType.Contact);
                        alert.Show();
                    }
                    // Contact folders do not use a matter, so the combo is disabled and the same
                    // button becomes the upload action. LinkButtonClick chooses its branch by
                    // folder type, not by this caption.
                    cmbMatter.Enabled = false;
                    btnLink.Caption = "Upload Contacts";
                    btnLink.Tag = "Upload Contacts";
                    btnLink.Enabled = true;
                }
                else
                {
                    // Any other folder kind disables both controls.
                    cmbMatter.Enabled = false;
                    btnLink.Enabled = false;
                }
            }
            catch
            {
            }
        }

        // This event is fired after MAPI registers receipt of a new message, but before the message is filtered by the Inbox rules wizard.
        private void Application_NewMailEx(string EntryIDCollection)
        {
            try
            {
                // While setup has not succeeded, each new mail retries it, which may show the
                // setup dialog again. The folder table is cleared first for the same duplicate-key
                // reason as on resume.
                if (!bSetup)
                {
                    _folderInfoList.Clear();
                    CheckSetup();
                }
            }
            catch (System.Exception)
            {
            }
        }

        // This is the timer to next action timeout handler.
        private static void CheckStatus(Object state)
        {
            // Has the TimerCallback shape. Each call tries to drain the whole queue under the same
            // lock used by AddMailItemToBeMoved.
            try
            {
                lock (_mailItemExtList.SyncRoot)
                {
                    for (int loop = 0; loop < _mailItemExtList.Count; loop++)
                    {
                        MailItemExt mailItemExt = (MailItemExt)_mailItemExtList[loop];
                        // Each entry is removed before its move is tried. If a move throws, that
                        // item is lost, the catch ends the loop, and later entries wait for the
                        // next call.
                        _mailItemExtList.RemoveAt(loop);
                        // The next entry has moved down into this index.
                        loop--;
                        // Call the auto move after sometime to avoid exception
                        mailItemExt.Item.Move(mailItemExt.DestFolder);
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        // This method checks the initial setup. The setup will only get executed once after the Outlook starts.
        public static void CheckSetup()
        {
            // Credentials come from appSettings first. The registry is consulted further down only
            // if url, username or password is missing.
            string url = ConfigurationManager.AppSettings["URL"];
            string domain = ConfigurationManager.AppSettings["domain"];
            string username = ConfigurationManager.AppSettings["username"];
            string pwd = ConfigurationManager.AppSettings["password"];
            string irisPassword = ConfigurationManager.AppSettings["irisPassword"];

            // A non-numeric ListSize makes Convert.ToInt32 throw out of CheckSetup, because no
            // handler surrounds this part.
            if (ConfigurationManager.AppSettings["ListSize"] != null && Convert.ToInt32(ConfigurationManager.AppSettings["ListSize"]) > 0)
            {
                listSize = Convert.ToInt32(ConfigurationManager.AppSettings["ListSize"]);
            }
            string autoLink = ConfigurationManager.AppSettings["AutoLink"];
            string debugFlag = ConfigurationManager.AppSettings["debug"];
            string autoMove = ConfigurationManager.AppSettings["AutoMove"];
            string ignoreCompletedEvets = ConfigurationManager.AppSettings["IgnoreCompletedEvents"];            
            string categoryReminder = ConfigurationManager.AppSettings["CategoryReminderOn"];
            string calendarReminder = ConfigurationManager.AppSettings["CalendarReminderOn"];
            string contactReminder = ConfigurationManager.AppSettings["ContactReminderOn"];
            
            // Only "true" in any letter case turns debugging on. For example "TRUE" gives true,
            // while "yes" or a missing key gives false. AutoLink and AutoMove below follow the
            // same rule.
            if (string.IsNullOrEmpty(debugFlag))
            {
                HdxAddInConfig.DebugFlag = false;
            }
            else
                if (String.Compare(debugFlag, "true", true) == 0)
            {
                HdxAddInConfig.DebugFlag = true;
            }
            else
            {
                HdxAddInConfig.DebugFlag = false;
            }            
            if (string.IsNullOrEmpty(autoLink))
            {
                HdxAddInConfig.AutoLink = false;
            }
            else if (String.Compare(autoLink, "true", true) == 0)
            {
                HdxAddInConfig.AutoLink = true;
            }
            else
            {
                HdxAddInConfig.AutoLink = false;
            }

            if (string.IsNullOrEmpty(autoMove))
            {
                HdxAddInConfig.AutoMove = false;
            }
            else
                if (String.Compare(autoMove, "true", true) == 0)
            {
                HdxAddInConfig.AutoMove = true;
            }
            else
            {
                HdxAddInConfig.AutoMove = false;
            }
            
            // This flag defaults the other way. A missing or empty value gives true and only
            // "true" keeps it true, so "yes" gives false.
            if (string.IsNullOrEmpty(ignoreCompletedEvets))
            {
                HdxAddInConfig.IgnoreCompletedEvets = true;
            }
            else
                if (String.Compare(ignoreCompletedEvets, "true", true) == 0)
            {
                HdxAddInConfig.IgnoreCompletedEvets = true;
            }
            else
            {
                HdxAddInConfig.IgnoreCompletedEvets = false;
            }

            // The three reminder flags turn off only for "false" in any case. Missing, empty or
            // any other text, such as "no", leaves the reminder on.
            if (string.IsNullOrEmpty(categoryReminder))
            {
                HdxAddInConfig.CategoryReminderOn = true;
            }
            else if (String.Compare(categoryReminder, "false", true) == 0)
            {
                HdxAddInConfig.CategoryReminderOn = false;
            }
            else
            {
                HdxAddInConfig.CategoryReminderOn = true;
            }

            if (string.IsNullOrEmpty(calendarReminder))
            {
                HdxAddInConfig.CalendarReminderOn = true;
            }
            else if (String.Compare(calendarReminder, "false", true) == 0)
            {
                HdxAddInConfig.CalendarReminderOn = false;
            }
            else
            {
                HdxAddInConfig.CalendarReminderOn = true;
            }

            if (string.IsNullOrEmpty(contactReminder))
            {
                HdxAddInConfig.ContactReminderOn = true;
            }
            else if (String.Compare(contactReminder, "false", true) == 0)
            {
                HdxAddInConfig.ContactReminderOn = false;
            }
            else
            {
                HdxAddInConfig.ContactReminderOn = true;
            }           
            // String.Compare ranks null below any string, so a missing key is not "true". These
            // two flags are only ever set to true here and are never reset to false.
            if (String.Compare(ConfigurationManager.AppSettings["BillReadEmail"], "true", true) == 0)
            {
                HdxAddInConfig.BillReadEmailEvent = true;
            }
            if (String.Compare(ConfigurationManager.AppSettings["BillComposeEmail"], "true", true) == 0)
            {
                HdxAddInConfig.BillComposeEmailEvent = true;
            }
            // Convert.ToInt32(null) returns 0, so a missing duration setting becomes 0 rather than
            // throwing. A non-numeric value throws.
            HdxAddInConfig.DefaultReadEventDuration = Convert.ToInt32(ConfigurationManager.AppSettings["DefaultReadEmailDuration"]);
            HdxAddInConfig.DefaultComposeEventDuration = Convert.ToInt32(ConfigurationManager.AppSettings["DefaultComposeEmailDuration"]);
            
            try
            {
                // A missing value converts to 0. Text that is not a number is caught and also
                // becomes 0.
                HdxAddInConfig.LastSyncTimestamp = Convert.ToInt64(ConfigurationManager.AppSettings["LastSyncTimestamp"]);
            }
            catch (System.Exception)
            {
                HdxAddInConfig.LastSyncTimestamp = 0;
            }
            // Missing or anything other than "true" means the initial appointment sync is not
            // recorded, which keeps StartSyncTask from starting on that account.
            if (String.Compare(ConfigurationManager.AppSettings["InitAppointmentSynchronized"], "true", true) == 0)
            {
                HdxAddInConfig.InitAppointmentSynchronized = true;
            }
            else
            {
                HdxAddInConfig.InitAppointmentSynchronized = false;
            }
            if (String.Compare(ConfigurationManager.AppSettings["InitContactSynchronized"], "true", true) == 0)
            {
                HdxAddInConfig.InitContactSynchronized = true;
            }
            else
            {
                HdxAddInConfig.InitContactSynchronized = false;
            }

            if (String.Compare(ConfigurationManager.AppSettings["DownloadAppointment"], "true", true) == 0)
            {
                HdxAddInConfig.DownloadAppointment = true;
            }
            else
            {
                HdxAddInConfig.DownloadAppointment = false;
            }
            // Uploading defaults to on. Only a non-empty value other than "true" turns it off, and
            // the contact upload flag below works the same way.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["UploadAppointment"]))
            {
                HdxAddInConfig.UploadAppointment = true;
            }
            else if (String.Compare(ConfigurationManager.AppSettings["UploadAppointment"], "true", true) == 0)
            {
                HdxAddInConfig.UploadAppointment = true;
            }
            else
            {
                HdxAddInConfig.UploadAppointment = false;
            }

            if (String.Compare(ConfigurationManager.AppSettings["DownloadContact"], "true", true) == 0)
            {
                HdxAddInConfig.DownloadContact = true;
            }
            else
            {
                HdxAddInConfig.DownloadContact = false;
            }
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["UploadContact"]))
            {
                HdxAddInConfig.UploadContact = true;
            }
            else if (String.Compare(ConfigurationManager.AppSettings["UploadContact"], "true", true) == 0)
            {
                HdxAddInConfig.UploadContact = true;
            }
            else
            {
                HdxAddInConfig.UploadContact = false;
            }
            // Cycles are 0 when the key is missing and throw when the value is not numeric.
            HdxAddInConfig.DownloadApptCycle = Convert.ToInt32(ConfigurationManager.AppSettings["DownloadAppointmentCycle"]);
            HdxAddInConfig.DownloadContactCycle = Convert.ToInt32(ConfigurationManager.AppSettings["DownloadContactCycle"]);

            //load folder. Supposed to be in app.config when the setup first completes
            if (ConfigurationManager.GetSection("FolderList") != null)
            {
                // Each stored element adds one GUID-to-label pair. A GUID already in the table
                // makes Add throw, which escapes CheckSetup.
                FolderInfoCollection folderInfos = ((FolderListSettings)ConfigurationManager.GetSection("FolderList")).LinkItems;
                if (folderInfos != null)
                {
                    foreach (FolderElement folderInfo in folderInfos)
                    {
                        _folderInfoList.Add(folderInfo.MatterGuid, folderInfo.MatterLabel);
                    }
                }
            }

            //If not setup yet, read from registry
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(pwd))
            {
                // When the fallback runs, all five values are replaced from the registry,
                // including domain and irisPassword even if app.config had them. A read failure
                // keeps whatever was read before it.
                try
                {
                    RegistryUtil util = new RegistryUtil();
                    url = util.Read("url");
                    domain = util.Read("domain");
                    username = util.Read("username");
                    pwd = util.Read("password");
                    irisPassword = util.Read("iris_password");
                }
                catch (System.Exception)
                {
                }
            }

            //If the setup never completed, opens the setup page
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(pwd))
            {
                //Ask user to set config
                HdxAddInConfig configForm = new HdxAddInConfig();
                // The dialog is modal. The method then returns with bSetup unchanged, so the next
                // new mail or resume tries again.
                configForm.ShowDialog();
                return;
            }

            // Only empty values are filled from the settings, so values already held in
            // HdxAddInConfig, such as ones entered in the dialog, take precedence.
            if (string.IsNullOrEmpty(HdxAddInConfig.ServerURL))
            {
                HdxAddInConfig.ServerURL = url;
            }
            if (string.IsNullOrEmpty(HdxAddInConfig.Domain))
            {
                HdxAddInConfig.Domain = domain;
            }
            if (string.IsNullOrEmpty(HdxAddInConfig.UserName))
            {
                HdxAddInConfig.UserName = username;
            }
            if (string.IsNullOrEmpty(HdxAddInConfig.UserPassword))
            {
                HdxAddInConfig.UserPassword = pwd;
            }
            if (string.IsNullOrEmpty(HdxAddInConfig.IrisPassword))
            {
                HdxAddInConfig.IrisPassword = irisPassword;
            }

            try
            {
                // Setup counts as done only when GetStaffGUID returns true and also leaves
                // StaffGUID non-null. Otherwise the setup dialog opens, and bSetup stays false for
                // this call even after it closes.
                if (HdxAddInConfig.GetStaffGUID() && HdxAddInConfig.StaffGUID != null)
                {
                    bSetup = true;
                }
                else
                {
                    bSetup = false;
                    HdxAddInConfig setupForm = new HdxAddInConfig();
                    setupForm.ShowDialog();
                }
                if (bSetup)
                {
                    // The prompt appears when a download direction is enabled but neither its
                    // local Init flag nor its Brimevia flag is set.
                    if ((HdxAddInConfig.DownloadContact && !HdxAddInConfig.InitContactSynchronized && !HdxAddInConfig.BrimeviaInitContactSynchronized) ||
                        (HdxAddInConfig.DownloadAppointment && !HdxAddInConfig.InitAppointmentSynchronized && !HdxAddInConfig.BrimeviaInitAppointmentSynchronized))
                    {
                        DialogResult result = MessageBox.Show("Do you want to start initial synchronization between Outlook and MilaNix now?\n Periodic synchronization will not start until this initial synchronization is completed.",
                                "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.No)
                        {
                            // Declining leaves both initial-sync flags unset, so StartSyncTask
                            // still will not start and the prompt returns on the next successful
                            // setup.
                            return;
                        }
                        // The sync form is shown modeless, so CheckSetup returns while the initial
                        // synchronisation is still running.
                        SyncConfig syncForm = new SyncConfig();
                        syncForm.Show();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception in the server check marks both initial syncs as done through the
                // Brimevia flags. StartSyncTask can therefore still start periodic syncing when
                // the download settings are on.
                HdxAddInConfig.BrimeviaInitContactSynchronized = true;
                HdxAddInConfig.BrimeviaInitAppointmentSynchronized = true;
                MessageBox.Show("Cannot connect to the MilaNix Server.  Make sure MilaNix server is running and username and password are correct.\n Restart Outlook and try again.\n Error detail:" + ex.Message);
            }
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            // Called from FinishInitialization before OnStartup, so both handlers are attached
            // before Startup is raised.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion

        //This method sets the associated icon of a button
        private void SetImage(CommandBarButton button, Icon newIcon)
        {
            try
            {
                // The icon goes through a 16x16, 8-bit ImageList so that both the picture and the
                // mask come from the same scaled image.
                ImageList SmallImages = new ImageList();
                SmallImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
                SmallImages.ImageSize = new Size(16, 16);
                SmallImages.Images.Add(newIcon);
                button.Picture = ConvertImage.Convert(SmallImages.Images[0]);
                Bitmap bitmap = (Bitmap)SmallImages.Images[0].Clone();
                // Builds a mask from the scaled image. Pixels equal to Color.Transparent, or whose
                // Color.Name is "0", become white and every other pixel becomes black.
                for (int x = 0; x < 16; x++)
                    for (int y = 0; y < 16; y++)
                        bitmap.SetPixel(x, y, (bitmap.GetPixel(x, y) == Color.Transparent || bitmap.GetPixel(x, y).Name == "0") ? Color.White : Color.Black);
                button.Mask = ConvertImage.Convert(bitmap);
            }
            catch (System.Exception)
            {
            }
        }

        #region Toolbar Event Handlers
        // The event handler that pops up the configuration window
        private void SetupButtonClick(Microsoft.Office.Core.CommandBarButton ctrl, ref bool cancel)
        {
            // Modal, so the toolbar waits until the configuration window closes.
            HdxAddInConfig configForm = new HdxAddInConfig();
            configForm.ShowDialog();
        }
        #endregion

        private void LinkButtonClick(Microsoft.Office.Core.CommandBarButton ctrl, ref bool cancel)
        {
            try
            {
                // The branch follows the current folder: mail folders link email, the folder named
                // "Calendar" links appointments, and contact folders upload contacts.
                Explorer explorer = this.Application.ActiveExplorer();
                Outlook.Folder currentFolder = explorer.CurrentFolder as Outlook.Folder;
                if (currentFolder.DefaultItemType == OlItemType.olMailItem)
                {
                    if (explorer.Selection.Count == 0)
                    {
                        return;
                    }

                    // Resolved by name under brimeviaFolder. If no subfolder has the selected
                    // label, CreateCustomFolder is called with that label and GUID.
                    MAPIFolder destFolder = FindMatterFolder(_selectedMatterLabel, _selectedMatterGuid);
                    // Mail asks for confirmation only when a matter GUID is selected and more than
                    // five items are selected. Appointments and contacts ask for more than one
                    // item.
                    if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0 && explorer.Selection.Count > 5)
                    {
                        DialogResult result = MessageBox.Show("Are you sure you want to link the selected " + explorer.Selection.Count + " email to " + _selectedMatterLabel + "? \n\n The linking may take a while ... ",
                                "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.No)
                        {
                            return;
                        }
                    }
                    // Zero selections already returned, so this branch means exactly one.
                    // Outlook's Selection is 1-based, so [1] is the first item, and a non-mail
                    // item fails the cast and reaches the catch below.
                    if (explorer.Selection.Count <= 1)
                    {
                        MailItem mailItem = (MailItem)explorer.Selection[1];
                        // A false result is reported to the user as the email already being linked
                        // to another matter.
                        if (!Utils.UploadSelectedEmail(mailItem, _selectedMatterGuid, _selectedMatterLabel, destFolder))
                        {
                            System.Windows.Forms.MessageBox.Show("Email with subject:'" + mailItem.Subject + "' is already linked with another matter. " +
                                "Please unlink it first and then link it again\n", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        //Multiple Emails

                        UploadProgressBar uploadProgressForm = new UploadProgressBar(OutlookItemType.Mail, explorer.Selection);
                        // Matter, label and destination folder are set before Start so the form
                        // uses them for every selected item.
                        uploadProgressForm.SelectedMatterGuid = _selectedMatterGuid;
                        uploadProgressForm.SelectedMatterLabel = _selectedMatterLabel;
                        uploadProgressForm.DestFolder = destFolder;
                        uploadProgressForm.Show();
                        uploadProgressForm.Start();
                    }
                }
                else if (currentFolder.Name == "Calendar")
                {
                    if (explorer.Selection.Count == 0)
                    {
                        return;
                    }
                    if (_selectedMatterGuid != null && explorer.Selection.Count > 1)
                    {
                        DialogResult result = MessageBox.Show("Are you sure you want to link the selected " + explorer.Selection.Count + " appointments to " + _selectedMatterLabel + "? \n\n The linking may take a few seconds ... ",
                                "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.No)
                        {
                            return;
                        }
                    }

                    if (explorer.Selection.Count <= 1)
                    {
                        // Same single-item rule as mail. Appointments are uploaded without a
                        // destination folder.
                        Outlook.AppointmentItem appointmentItem = (Outlook.AppointmentItem)explorer.Selection[1];

                        if (!Utils.UploadSelectedAppointment(appointmentItem, _selectedMatterGuid, _selectedMatterLabel))
                        {
                            System.Windows.Forms.MessageBox.Show("Appointment with subject:'" + appointmentItem.Subject + "' is already linked with another matter. " +
                                "Please unlink it first and then link it again\n", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        }
                    }
                    else
                    {
                        // Several appointments go to the progress form with the matter but no
                        // DestFolder.
                        UploadProgressBar uploadProgressForm = new UploadProgressBar(OutlookItemType.Calendar, explorer.Selection);
                        uploadProgressForm.SelectedMatterGuid = _selectedMatterGuid;
                        uploadProgressForm.SelectedMatterLabel = _selectedMatterLabel;
                        uploadProgressForm.Show();
                        uploadProgressForm.Start();
                    }
                }
                else if (currentFolder.DefaultItemType == OlItemType.olContactItem)
                {
                    if (explorer.Selection.Count == 0)
                    {
                        return;
                    }

                    if (explorer.Selection.Count > 1)
                    {
                        DialogResult result = MessageBox.Show("Are you sure you want to upload the selected " + explorer.Selection.Count + " contacts to MilaNix? \n\n This may take a few seconds ... ",
                                "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (result == DialogResult.No)
                        {
                            return;
                        }
                    }

                    if (explorer.Selection.Count <= 1)
                    {
                        // A single contact is uploaded directly with contactMonitor. Several
                        // contacts go to the progress form, which is handed the same monitor.
                        Outlook.ContactItem contact = (Outlook.ContactItem)explorer.Selection[1];
                        Utils.UploadSelectedContact(contactMonitor, contact);
                    }
                    else
                    {
                        UploadProgressBar uploadProgressForm = new UploadProgressBar(OutlookItemType.Contact, explorer.Selection);
                        uploadProgressForm.Monitor = contactMonitor;
                        uploadProgressForm.Show();
                        uploadProgressForm.Start();
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Every failure in the handler, including a failed cast of the selected item, ends
                // here with the message and stack trace shown.
                System.Windows.Forms.MessageBox.Show("Exception from Click Event:" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        #region Toolbar Event Handlers
        // The event handler open up the matter detail information
        private void InfoButtonClick(Microsoft.Office.Core.CommandBarButton ctrl, ref bool cancel)
        {
            // Matter details need a selected GUID. An empty string is treated like no selection.
            if (_selectedMatterGuid != null && _selectedMatterGuid.Length > 0)
            {
                MatterDetail matterDetailControl = new MatterDetail(_selectedMatterGuid, _selectedMatterLabel);
                matterDetailControl.ShowDialog();
            }
            else
            {
                MessageBox.Show("Please search and select a matter first.");
            }
        }

        // The handler that handles the dropdown action of the matter menu
        private void Matter_Change(Microsoft.Office.Core.CommandBarComboBox Ctrl)
        {
            try
            {
                // An exact match on a known label selects it. Any other text is sent as a search
                // through Utils.GetMatterList, after which the combo is rebuilt from MatterList.
                if (_matterList.Count > 0)
                {
                    // The lookup uses the untrimmed text, while the label stored on a match is
                    // trimmed.
                    if (_matterList.ContainsKey(Ctrl.Text))
                    {
                        _selectedMatterLabel = Ctrl.Text.Trim();
                        _selectedMatterGuid = (string)_matterList[_selectedMatterLabel];
                        btnLink.Enabled = true;
                        btnInfo.Enabled = true;
                    }
                    else
                    {
                        btnLink.Enabled = false;
                        btnInfo.Enabled = false;
                        Utils.GetMatterList(Ctrl.Text.Trim());
                        PopulateMatterList();

                        if (cmbMatter.ListCount > 0)
                        {
                            // CommandBarComboBox entries are 1-based, so index 1 selects the first
                            // result of the search.
                            cmbMatter.ListIndex = 1;
                            btnLink.Enabled = true;
                            btnInfo.Enabled = true;
                            _selectedMatterLabel = Ctrl.Text.Trim();
                            _selectedMatterGuid = (string)_matterList[_selectedMatterLabel];
                        }
                        cmbMatter.SetFocus();
                    }
                }
                else
                {
                    // With no list loaded yet, the first change only fetches and fills the list.
                    // Link and info stay disabled until a later change selects an entry.
                    btnLink.Enabled = false;
                    btnInfo.Enabled = false;
                    Utils.GetMatterList(Ctrl.Text.Trim());
                    PopulateMatterList();
                }
            }
            catch
            {

            }
            
        }

        private void PopulateMatterList()
        {
            // Both the local copy and the combo box are rebuilt from scratch. SortedList keys are
            // unique, so the Add calls cannot collide.
            _matterList.Clear();
            cmbMatter.Clear();
            foreach (string key in MatterList.Keys)
            {
                _matterList.Add(key, MatterList[key]);
                cmbMatter.AddItem(key, missing);
            }
        }



        #endregion Toolbar Event Handlers


        // When the UserProperty action is triggered in rule wizard, that triggers the ItemAdd event. 
        
        private static void BrimeviaItems_ItemAdd(object Item)
        {
            // The matter GUID is found from the item's folder name in three steps: MatterList,
            // then a reverse search of _folderInfoList, then Utils.GetMatterGuidFromESQ followed
            // by the same reverse search.
            try
            {
                // The parent folder's name is used as the matter label for every lookup below.
                string folderName = ((MailItem)Item).Parent.Name;
                string storedMatterGuid = null;
                // A mail never linked has no BrimeviaMatterGUID property, so storedMatterGuid
                // stays null and the mail counts as new.
                if (((MailItem)Item).UserProperties["BrimeviaMatterGUID"] != null)
                {
                    storedMatterGuid = ((MailItem)Item).UserProperties["BrimeviaMatterGUID"].Value;
                }

                // The non-generic SortedList indexer returns null for a missing key, which sends
                // the lookup on to the reverse search.
                string matterGuid = (string)MatterList[folderName];
                if (matterGuid == null || matterGuid.Length == 0)
                {
                    //may be called just after the email matter id has been changed in ESQ.
                    foreach (string key in _folderInfoList.Keys)
                    {
                        if (((string)_folderInfoList[key]).Equals(folderName))
                        {
                            matterGuid = key;
                            break;
                        }
                    }
                }
                if (matterGuid == null || matterGuid.Length == 0)
                {
                    //matter guid is null, user logged in the ESQ and make some changes.
                    Utils.GetMatterGuidFromESQ(folderName);
                    
                    foreach (string key in _folderInfoList.Keys)
                    {
                        if (((string)_folderInfoList[key]).Equals(folderName))
                        {
                            matterGuid = key;
                            break;
                        }
                    }

                }

                // With no GUID found, nothing is uploaded. With a stored GUID equal to the
                // resolved one, nothing happens either.
                if (matterGuid != null && matterGuid.Length > 0)
                {
                    if (storedMatterGuid == null)
                    {
                        // A sent mail with no ReceivedByName is uploaded as a composed email.
                        // Other sent mail and all received mail are uploaded as read email.
                        if (((MailItem)Item).Sent)
                        {
                            if (((MailItem)Item).ReceivedByName == null || ((MailItem)Item).ReceivedByName == "")
                            {
                                EsqRibbonCompose ribbon = new EsqRibbonCompose(matterGuid, (MailItem)Item, folderName);
                                ribbon.EmailComposed = true;
                                ribbon.UploadEmail();
                            }
                            else
                            {
                                EsqRibbonRead ribbon = new EsqRibbonRead(matterGuid, (MailItem)Item, folderName);
                                ribbon.EmailRead = true;
                                ribbon.UploadEmail();
                            }
                        }
                        else
                        {
                            EsqRibbonRead ribbon = new EsqRibbonRead(matterGuid, (MailItem)Item, folderName);
                            ribbon.EmailRead = true;
                            ribbon.UploadEmail();
                        }
                    }
                    else
                    {
                        // Moving a mail linked to matter G1 into a folder that resolves to G2
                        // unlinks it using its BrimeviaInboxGUID, when that property exists, and
                        // then uploads it under G2.
                        if (matterGuid != storedMatterGuid)
                        {
                            string storedEmailGuid = null;
                            if (((MailItem)Item).UserProperties["BrimeviaInboxGUID"] != null)
                            {
                                storedEmailGuid = ((MailItem)Item).UserProperties["BrimeviaInboxGUID"].Value;
                            }

                            if (storedEmailGuid != null)
                            {
                                EsqRibbonRead.UnlinkEmail(((MailItem)Item), storedEmailGuid);

                            }
                            if (((MailItem)Item).Sent)
                            {
                                if (((MailItem)Item).ReceivedByName == null || ((MailItem)Item).ReceivedByName == "")
                                {
                                    EsqRibbonCompose ribbon = new EsqRibbonCompose(matterGuid, (MailItem)Item, folderName);
                                    ribbon.EmailComposed = true;
                                    ribbon.UploadEmail();
                                }
                                else
                                {
                                    EsqRibbonRead ribbon = new EsqRibbonRead(matterGuid, (MailItem)Item, folderName);
                                    ribbon.EmailRead = true;
                                    ribbon.UploadEmail();
                                }
                            }
                            else
                            {
                                EsqRibbonRead ribbon = new EsqRibbonRead(matterGuid, (MailItem)Item, folderName);
                                ribbon.EmailRead = true;
                                ribbon.UploadEmail();
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }


        #region Follow Folder

        /// <summary>
        /// Find the specified matter's folder. If not exist, create one.
        /// </summary>
        /// <param name="folderName">The matter folder name</param>
        /// <param name="matterGuid">The matter guid</param>
        public static MAPIFolder FindMatterFolder(string folderName, string matterGuid)
        {
            // Names are compared ignoring case and the first match is returned. matterGuid is used
            // only when a new folder has to be created.
            foreach (Outlook.Folder folder in brimeviaFolder.Folders)
            {
                if (String.Compare(folder.Name, folderName, true) == 0)
                {
                    return folder;
                }
            }
            return CreateCustomFolder(folderName, matterGuid);
        }

        public static Outlook.MAPIFolder GetCurrentFolder()
        {
            // Returns the folder shown in the active explorer window.
            Explorer explorer = thisApp.ActiveExplorer();
            return explorer.CurrentFolder;
        }

        public static void AddMailItemToBeMoved(MailItemExt item)
        {
            // Taken under the same lock that CheckStatus holds while draining, so an item is never
            // added during a drain.
            lock (_mailItemExtList.SyncRoot)
            {
                _mailItemExtList.Add(item);
            }
        }

        #endregion

        #region Unified ListManager
        /*
         * Link Info List management methods
         */
        public static void AddUpdateLinkInfo(string email, string matterGuid, string matterLabel)
        {
            // The newest link of a sender replaces the one before.
            _linkInfoList[email] = new LinkElement(email, matterGuid, matterLabel, DateTime.Now.ToString());
        }

        #endregion

        /// <summary>
        /// Save the links to the LinkHistory section of app.config; an entry for the same email
        /// is updated, so the saved links of other senders stay.
        /// </summary>
        private void SaveLinkInfo()
        {
            try
            {
                // Opens the executable's configuration file. Any failure, including a missing
                // LinkHistory section, is swallowed and nothing is saved.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                LinkInfoCollection savedLinks = ((LinkHistorySettings)config.GetSection("LinkHistory")).LinkItems;
                // In-memory links are not cleared after saving, so a later call on suspend or
                // shutdown writes the same entries again.
                foreach (LinkElement link in _linkInfoList.Values)
                {
                    LinkElement savedLink = null;
                    foreach (LinkElement element in savedLinks)
                    {
                        // The loop does not stop at a match. If several saved entries share an
                        // email, the last one is the one updated.
                        if (element.Email == link.Email)
                        {
                            savedLink = element;
                        }
                    }
                    if (savedLink == null)
                    {
                        savedLinks.Add(link);
                    }
                    else
                    {
                        savedLink.MatterGuid = link.MatterGuid;
                        savedLink.MatterLabel = link.MatterLabel;
                        savedLink.LastLinked = link.LastLinked;
                    }
                }
                // Changes to the LinkHistory collection reach the file only through this Save.
                config.Save();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Save the _folderInfoList to app.config file so that restart of Outlook does not
        /// wipe out the list
        /// </summary>
        public static void SaveFolderInfo()
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // The whole section is replaced, so GUIDs removed from _folderInfoList also
                // disappear from the file. Hashtable order is not fixed, so the saved order can
                // differ between saves.
                config.Sections.Remove("FolderList");
                FolderListSettings folderListSettings = new FolderListSettings();
                foreach (string key in _folderInfoList.Keys)
                {
                    FolderElement folderElement = new FolderElement(key, (string)_folderInfoList[key]);
                    folderListSettings.LinkItems.Add(folderElement);
                }
                // The new section carries every pair currently in _folderInfoList, and CheckSetup
                // reads it back at the next setup.
                config.Sections.Add("FolderList", folderListSettings);
                config.Save();
            }
            catch (System.Exception)
            {
                //config file corrupted, start working with new folder
            }
        }


        #region Automatic precheck of the emails
        /// <summary>
        /// Precheck all unread emails in the inbox.
        /// </summary>
        private void ProcessUnreadEmail()
        {
            try
            {
                MAPIFolder inbox = thisApp.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                // Restrict is called only when the inbox reports unread items. The filter
                // "[UnRead] = true" limits the enumeration to unread entries.
                if (inbox.UnReadItemCount > 0)
                {
                    //Precheck the unread items
                    foreach (var unread in inbox.Items.Restrict("[UnRead] = true"))
                    {
                        Outlook.MailItem mail = unread as MailItem;
                        //nothing is done at this stage

                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures here are shown to the user rather than swallowed.
                System.Windows.Forms.MessageBox.Show("Error processing unread email:" + ex.Message);
            }
        }

        #endregion

        public static bool EventSynchronizedFromBrimevia(string eventGuid)
        {
            if (_syncTask != null)
            {
                // Answers false whenever no sync task exists yet.
                return _syncTask.EventSynchrnozedFromBrimevia(eventGuid);
            }
            return false;

        }

        public static bool ContactSynchronizedFromBrimevia(string contactGuid)
        {
            if (_syncTask != null)
            {
                return _syncTask.ContactSynchrnozedFromBrimevia(contactGuid);
            }
            return false;
        }

        public static void RemoveEventFromSynchronizedList(string eventGuid)
        {
            if (_syncTask != null)
            {
                // The removal runs only for an event the task already lists as synchronised.
                if (_syncTask.EventSynchrnozedFromBrimevia(eventGuid))
                {
                    _syncTask.RemoveEventFromSynchrnozedList(eventGuid);
                }
            }
            
        }

        public static void ResetCalendarMonitorLastAddedAppId()
        {
            // Delegates to calMonitor, which must already exist when this is called.
            calMonitor.ResetLastAddedApptID();
        }

        #region VSTO designer generated code

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(global::Microsoft.Office.Tools.Outlook.Factory factory, global::System.IServiceProvider serviceProvider) :
                base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            // Globals.Factory is set here so that InitializeControls can use it to create the task
            // pane collection.
            Globals.Factory = factory;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            // Initialize assigns Application before anything else, so the later initialisation
            // steps and the handlers have the host application available.
            this.Application = this.GetHostItem<Outlook.Application>(typeof(Outlook.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            // CustomTaskPanes is created here and is later used by BeginInitialization,
            // EndInitialization and OnShutdown.
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            // Handlers are wired before OnStartup raises Startup.
            this.InternalStartup();
            this.OnStartup();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            // Data binding runs between BeginInit and EndInit on the add-in and its task panes.
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            // Cached data is filled only when a data host exists and its cache is initialised.
            // Otherwise the step is skipped.
            if (this.DataHost == null)
            {
                return;
            }
            if (this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "12.0.0.0")]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            // The task panes are disposed before the base shutdown runs.
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}
