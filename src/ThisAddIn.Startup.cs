/*
 * Sets up the add-in when Outlook starts. It builds a temporary toolbar with the Setup, matter
 * combo box, Link and Info controls, and adds handlers for folder switches, new mail and power
 * changes. Under the Inbox it finds or creates the folder that holds one subfolder per matter, and
 * gives each existing matter subfolder an ItemAdd handler. It then creates the calendar and
 * contact monitors on the active explorer and starts a timer. CreateCustomFolder adds a new matter
 * folder, records it and hooks it the same way.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// This is a static copy of Application for static members; it is set first so that every
        /// later step can use it.
        /// </summary>
        public static Outlook.Application thisApp = null;
        private static CalendarMonitor calMonitor = null;
        private ContactMonitor contactMonitor = null;
        private Outlook.Explorers outlookExplorers;
        /// <summary>
        /// The timer is held in a field so it stays referenced for the add-in's lifetime, because
        /// an unreferenced System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private System.Threading.Timer _timer;

        private CommandBarButton btnSetup;
        private CommandBarComboBox cmbMatter;
        private CommandBarButton btnLink;
        private CommandBarButton btnInfo;
        private string _selectedMatterGuid;
        private string _selectedMatterLabel;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            thisApp = this.Application;
            outlookExplorers = this.Application.Explorers;
            Outlook.Explorer explorer = this.Application.ActiveExplorer();

            #region Toolbar
            // The last argument marks the bar as temporary, so Office does not keep it after
            // Outlook closes, and this code builds it again on each start.
            CommandBar toolbar = explorer.CommandBars.Add("MilaNix", MsoBarPosition.msoBarTop, false, true);

            // Each control is also added as temporary; passing missing leaves the id, parameter
            // and position at their defaults.
            btnSetup = (CommandBarButton)toolbar.Controls.Add(MsoControlType.msoControlButton, missing, missing, missing, true);
            btnSetup.Style = MsoButtonStyle.msoButtonIconAndCaption;
            btnSetup.Caption = "Setup";
            SetImage(btnSetup, Properties.Resources.setup);
            btnSetup.Click += new _CommandBarButtonEvents_ClickEventHandler(SetupButtonClick);

            cmbMatter = (CommandBarComboBox)toolbar.Controls.Add(MsoControlType.msoControlComboBox, missing, missing, missing, true);
            cmbMatter.Caption = "Matter:";
            cmbMatter.TooltipText = "Type matter reference and hit Enter key to search";
            cmbMatter.Change += new _CommandBarComboBoxEvents_ChangeEventHandler(Matter_Change);

            // Link and Info are enabled once a matter is chosen.
            btnLink = (CommandBarButton)toolbar.Controls.Add(MsoControlType.msoControlButton, missing, missing, missing, true);
            btnLink.Style = MsoButtonStyle.msoButtonIconAndCaption;
            btnLink.Caption = "Link";
            btnLink.Tag = "Link";
            btnLink.Enabled = false;
            SetImage(btnLink, Properties.Resources.link);
            btnLink.Click += new _CommandBarButtonEvents_ClickEventHandler(LinkButtonClick);

            btnInfo = (CommandBarButton)toolbar.Controls.Add(MsoControlType.msoControlButton, missing, missing, missing, true);
            btnInfo.Style = MsoButtonStyle.msoButtonIconAndCaption;
            btnInfo.Caption = "Info";
            btnInfo.Enabled = false;
            SetImage(btnInfo, Properties.Resources.info);
            btnInfo.Click += new _CommandBarButtonEvents_ClickEventHandler(InfoButtonClick);
            // The bar is shown only after all four controls are added.
            toolbar.Visible = true;
            #endregion

            explorer.FolderSwitch += new Outlook.ExplorerEvents_10_FolderSwitchEventHandler(explorer_FolderSwitch);
            this.Application.NewMailEx += new Outlook.ApplicationEvents_11_NewMailExEventHandler(Application_NewMailEx);
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            // The matter folders sit in a "MilaNix" folder under the Inbox.
            Outlook.MAPIFolder inbox = this.Application.GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
            Outlook.MAPIFolder milaNixFolder = null;
            // The loop has no break, so if several subfolders share the name, the last one found
            // is used.
            foreach (Outlook.MAPIFolder folder in inbox.Folders)
            {
                if (folder.Name == "MilaNix")
                {
                    milaNixFolder = folder;
                }
            }
            // A new folder is created only when the loop found none, so repeated starts reuse the
            // same folder.
            brimeviaFolder = milaNixFolder ?? inbox.Folders.Add("MilaNix", Outlook.OlDefaultFolders.olFolderInbox);
            foreach (Outlook.MAPIFolder folder in brimeviaFolder.Folders)
            {
                // Only direct subfolders are hooked; folders nested deeper get no handler.
                HookupMatterFolder(folder);
            }

            // The monitors hook the default calendar and contacts folders themselves, from the
            // active explorer's session.
            calMonitor = new CalendarMonitor(explorer);
            contactMonitor = new ContactMonitor(explorer);
            // Queued mail is moved to its matter folder on the next tick.
            _timer = new System.Threading.Timer(CheckStatus, null, 3000, 3000);

            // These run last, after the toolbar, folder hooks, monitors and timer are all in
            // place.
            CheckSetup();
            StartSyncTask();
            ProcessUnreadEmail();
        }

        /// <summary>
        /// Creates the matter folder, records it in the folder list and watches it for mail.
        /// </summary>
        public static Outlook.MAPIFolder CreateCustomFolder(string folderName, string matterGuid)
        {
            // The folder is created as a mail folder directly under brimeviaFolder, so startup
            // finds and hooks it again on the next run.
            Outlook.MAPIFolder folder = brimeviaFolder.Folders.Add(folderName, Outlook.OlDefaultFolders.olFolderInbox);
            // The entry is keyed by matter GUID and saved at once; a GUID seen before has its
            // folder name replaced.
            _folderInfoList[matterGuid] = folderName;
            SaveFolderInfo();
            HookupMatterFolder(folder);
            return folder;
        }

        // The Items are kept in items so their events stay alive.
        private static void HookupMatterFolder(Outlook.MAPIFolder folder)
        {
            Outlook.Items folderItems = folder.Items;
            folderItems.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(BrimeviaItems_ItemAdd);
            items.Add(folderItems);
        }
    }
}
