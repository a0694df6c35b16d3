/*
 * Hooks Outlook calendar folders so that items added to, changed in or moved out of them reach the
 * monitor's handlers. The constructor creates the tracking lists, takes the Deleted Items folder,
 * listens for folder switches on the explorer and hooks the default calendar. HookupCalendarEvents
 * records each folder by its path, so a folder is hooked only once, and keeps the folder and its
 * Items in lists that grow together.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    public partial class CalendarMonitor
    {
        public CalendarMonitor(Explorer anExplorer)
        {
            // The three lists are created before any hookup runs, because HookupCalendarEvents
            // adds to them.
            _folderPaths = new List<string>();
            _calendarFolders = new List<MAPIFolder>();
            _calendarItems = new List<Items>();
            _explorer = anExplorer;
            _deletedItemsFolder = _explorer.Session.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
            _explorer.BeforeFolderSwitch += new ExplorerEvents_10_BeforeFolderSwitchEventHandler(Explorer_BeforeFolderSwitch);
            HookupDefaultCalendarEvents(_explorer.Session);
        }

        /// <summary>
        /// Hooks a calendar folder's events once; the folder and its Items are kept so the events
        /// stay alive.
        /// </summary>
        private void HookupCalendarEvents(MAPIFolder aFolder)
        {
            // Paths are compared as exact strings; a folder already hooked returns here with
            // nothing attached or added.
            if (_folderPaths.Contains(aFolder.FolderPath))
                return;

            Items items = aFolder.Items;
            items.ItemAdd += new ItemsEvents_ItemAddEventHandler(CalendarItems_ItemAdd);
            items.ItemChange += new ItemsEvents_ItemChangeEventHandler(CalendarItems_ItemChange);
            ((MAPIFolderEvents_12_Event)aFolder).BeforeItemMove += new MAPIFolderEvents_12_BeforeItemMoveEventHandler(Calendar_BeforeItemMove);
            // The three lists are appended together, so index n in each refers to the same folder.
            _folderPaths.Add(aFolder.FolderPath);
            _calendarFolders.Add(aFolder);
            _calendarItems.Add(items);
        }
    }
}
