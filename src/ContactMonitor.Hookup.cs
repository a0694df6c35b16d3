/*
 * Hooks Outlook contact folders so that items added to, changed in or moved out of them reach the
 * monitor's handlers. The constructor creates the tracking lists, takes the Deleted Items folder,
 * listens for folder switches on the explorer and hooks the default contacts folder.
 * HookupContactEvents records each folder by its path, so a folder is hooked only once, and keeps
 * the folder and its Items in lists that grow together.
 */
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    public partial class ContactMonitor
    {
        public ContactMonitor(Outlook.Explorer anExplorer)
        {
            // The three lists are created before any hookup runs, because HookupContactEvents adds
            // to them.
            _folderPaths = new List<string>();
            _contactFolders = new List<Outlook.MAPIFolder>();
            _contactItems = new List<Outlook.Items>();
            _explorer = anExplorer;
            _deletedItemsFolder = _explorer.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDeletedItems);
            _explorer.BeforeFolderSwitch += new Outlook.ExplorerEvents_10_BeforeFolderSwitchEventHandler(Explorer_BeforeFolderSwitch);
            HookupDefaultContactEvents(_explorer.Session);
        }

        /// <summary>
        /// Hooks a contact folder's events once; the folder and its Items are kept so the events
        /// stay alive.
        /// </summary>
        private void HookupContactEvents(Outlook.MAPIFolder aFolder)
        {
            // Paths are compared as exact strings; a folder already hooked returns here with
            // nothing attached or added.
            if (_folderPaths.Contains(aFolder.FolderPath))
                return;

            Outlook.Items items = aFolder.Items;
            items.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(ContactItems_ItemAdd);
            items.ItemChange += new Outlook.ItemsEvents_ItemChangeEventHandler(ContactItems_ItemChange);
            ((Outlook.MAPIFolderEvents_12_Event)aFolder).BeforeItemMove += new Outlook.MAPIFolderEvents_12_BeforeItemMoveEventHandler(Contact_BeforeItemMove);
            // The three lists are appended together, so index n in each refers to the same folder.
            _folderPaths.Add(aFolder.FolderPath);
            _contactFolders.Add(aFolder);
            _contactItems.Add(items);
        }
    }
}
