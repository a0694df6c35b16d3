/*
 * Watches Outlook calendar folders and sends appointment additions, changes and deletions out
 * through EsqCalendarRibbon, while holding back echoes of events that were just synced in. The
 * default calendar, and any appointment folder the explorer is about to switch to, is handed to
 * HookupCalendarEvents. The add, change and before-move handlers each read the matter and event
 * values with CheckMatterInfo before deciding whether to upload, update, delete or drop the item.
 * The add and change handlers share _lastAddedApptID, so the change that follows the add of an
 * already-synced item is not uploaded a second time. Each handler releases the appointment COM
 * object in a finally block.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace GaldeBex
{
    public partial class CalendarMonitor
    {
        #region Private Variables

        private Explorer _explorer;
        private List<string> _folderPaths;
        private List<MAPIFolder> _calendarFolders;
        private List<Items> _calendarItems;
        /// <summary>
        /// Compared by EntryID in IsDeletedItemsFolder to decide whether a move counts as a
        /// deletion.
        /// </summary>
        private MAPIFolder _deletedItemsFolder;
        /// <summary>
        /// GlobalAppointmentID of the appointment last recorded by ItemAdd or ItemChange;
        /// ResetLastAddedApptID clears it.
        /// </summary>
        private string _lastAddedApptID;

        #endregion Private Variables

        #region Outlook Events

        private void HookupDefaultCalendarEvents(NameSpace aSession)
        {
            // The null check keeps hookup from running when no default calendar comes back.
            MAPIFolder defaultCalendar = aSession.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            if (defaultCalendar != null)
                HookupCalendarEvents(defaultCalendar);
        }

        private void Explorer_BeforeFolderSwitch(object aNewFolder, ref bool Cancel)
        {
            // The as-cast yields null for a switch to anything that is not a folder, so such
            // switches are ignored.
            MAPIFolder folder = aNewFolder as MAPIFolder;

            if (folder != null && folder.DefaultItemType == OlItemType.olAppointmentItem)
                HookupCalendarEvents(folder);
        }

        private void CalendarItems_ItemAdd(object anItem)
        {
            // Items that are not appointments give null here and fall through untouched.
            AppointmentItem appointment = anItem as AppointmentItem;

            if (appointment != null)
            {
                try
                {
                    string matterGuid, matterLabel, eventGuid, eventTypeGuid, billable, repeatIds;
                    bool synced;

                    // Every later decision in this handler rests on the seven values this call
                    // returns.
                    EsqCalendarRibbon.CheckMatterInfo(appointment, out matterGuid, out matterLabel, out eventGuid, out eventTypeGuid, out billable, out repeatIds, out synced);
                    // Recorded before any filter below can return, so the ItemChange raised for
                    // this same item can still be matched when the add itself is skipped.
                    _lastAddedApptID = appointment.GlobalAppointmentID;

                    // Nothing is sent unless uploads are configured for all appointments or the
                    // item carries a matter GUID. For example, an item with an empty matterGuid
                    // while UploadAppointment is false leaves this handler with only its ID
                    // recorded.
                    if (HdxAddInConfig.UploadAppointment || (matterGuid != null && matterGuid.Length > 0))
                    {
                        // Events that were just written into Outlook from Brimevia are skipped, so
                        // they are not uploaded straight back and no two-way loop starts.
                        if (!string.IsNullOrEmpty(eventGuid) && ThisAddIn.EventSynchronizedFromBrimevia(eventGuid))
                            return;

                        // Received invitations that are still tentative are left alone, here and
                        // again in ItemChange.
                        if (appointment.MeetingStatus == OlMeetingStatus.olMeetingReceived && appointment.BusyStatus == OlBusyStatus.olTentative)
                            return;

                        // A received meeting that someone other than the current user organized,
                        // and that already has an event GUID, is not uploaded as a new event.
                        // Instead, this staff member is added as an attendee, the matter and event
                        // values are written onto the item as user properties with Sync set to
                        // true, and the item is saved.
                        if (appointment.MeetingStatus == OlMeetingStatus.olMeetingReceived && !ThisAddIn.thisApp.Session.CurrentUser.Name.Equals(appointment.Organizer)
                            && eventGuid != null && eventGuid.Length > 0)
                        {
                            EsqCalendarRibbon.AddMeetingAttendee(eventGuid, HdxAddInConfig.StaffGUID);
                            appointment.UserProperties.Add("BrimeviaMatterGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointment.UserProperties["BrimeviaMatterGUID"].Value = matterGuid;
                            appointment.UserProperties.Add("BrimeviaMatterLabel", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointment.UserProperties["BrimeviaMatterLabel"].Value = matterLabel;
                            appointment.UserProperties.Add("BrimeviaEventGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointment.UserProperties["BrimeviaEventGUID"].Value = eventGuid;
                            appointment.UserProperties.Add("BrimeviaEventTypeGUID", OlUserPropertyType.olText, false, OlUserPropertyType.olText);
                            appointment.UserProperties["BrimeviaEventTypeGUID"].Value = eventTypeGuid;
                            appointment.UserProperties.Add("Sync", OlUserPropertyType.olYesNo, true, Type.Missing);
                            appointment.UserProperties["Sync"].Value = true;
                            // Saving may raise ItemChange for this same item, whose ID was
                            // recorded above.
                            appointment.Save();
                            return;
                        }

                        // When the item is already marked as synced, the remembered ID is kept so
                        // the ItemChange that follows is matched to this add and skipped too.
                        if (synced)
                        {
                            return;
                        }

                        // Every item that reaches this point goes up as a new appointment, with
                        // the billable and repeat values passed to the constructor.
                        EsqCalendarRibbon ribbon = new EsqCalendarRibbon(matterGuid, matterLabel, appointment, billable, repeatIds);
                        ribbon.UploadAppointment();
                    }
                }
                finally
                {
                    // Runs on every path, including each early return above.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(appointment);
                    appointment = null;
                }
            }
        }

        private void CalendarItems_ItemChange(object anItem)
        {
            AppointmentItem appointment = anItem as AppointmentItem;


            if (appointment != null)
            {
                #region Declaration
                string matterGuid = null;
                string matterLabel = null;
                string eventGuid = null;
                string eventTypeGuid = null;
                string billable = null;
                string repeatIds = null;
                bool synced = false;
                #endregion

                try
                {
                    // Checked before CheckMatterInfo, so tentative received invitations cost no
                    // property reads.
                    if (appointment.MeetingStatus == OlMeetingStatus.olMeetingReceived && appointment.BusyStatus == OlBusyStatus.olTentative)
                        return;

                    EsqCalendarRibbon.CheckMatterInfo(appointment, out matterGuid, out matterLabel, out eventGuid, out eventTypeGuid, out billable, out repeatIds, out synced);

                    if (!string.IsNullOrEmpty(eventGuid))
                    {
                        if (ThisAddIn.EventSynchronizedFromBrimevia(eventGuid))
                            return; // Event was just sync'ed from Brimevia so here we turn the exchange event update off to avoid 2 way loop.
                    }

                    // While InitSyncTask reports busy, changes are dropped. This check comes after
                    // the synced-in test but before _lastAddedApptID is touched, so the remembered
                    // ID keeps its old value.
                    if (InitSyncTask.Busy) return;

                    // When this change belongs to the item just added and that item is already
                    // marked as synced, it is skipped; any other item becomes the remembered one.
                    if (appointment.GlobalAppointmentID == _lastAddedApptID)
                    {
                        if (synced)
                            return;
                    }
                    else
                        _lastAddedApptID = appointment.GlobalAppointmentID;

                    // An existing event GUID means Brimevia already knows the event, so it is sent
                    // as an update together with its repeat GUIDs; without one, it is uploaded as
                    // new.
                    if (HdxAddInConfig.UploadAppointment || ((eventGuid != null && eventGuid.Length > 0) || (matterGuid != null && matterGuid.Length > 0)))
                    {
                        // Built without the billable and repeat values; repeat GUIDs are set only
                        // on the update branch below.
                        EsqCalendarRibbon ribbon = new EsqCalendarRibbon(matterGuid, matterLabel, appointment);

                        if (eventGuid != null && eventGuid.Length > 0)
                        {
                            ribbon.IsNewAppointment = false;
                            ribbon.EventGUID = eventGuid;
                            ribbon.SelectedEventTypeGuid = eventTypeGuid;
                            ribbon.RepeatEventGUIDS = repeatIds;
                        }
                        else
                        {
                            ribbon.IsNewAppointment = true;
                            ribbon.SelectedEventTypeGuid = eventTypeGuid;
                        }

                        ribbon.UploadAppointment();
                        ribbon = null;
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(appointment);
                    appointment = null;
                }
            }
        }

        private void Calendar_BeforeItemMove(object anItem, MAPIFolder aMoveToFolder,  ref bool Cancel)
        {
            // Starts null, so an item that is neither an appointment nor a meeting request skips
            // all handling and the move proceeds.
            AppointmentItem appointment = null;

            if (anItem is AppointmentItem)
            {
                appointment = anItem as AppointmentItem;
            }
            else if (anItem is MeetingItem)
            {
                // A meeting request is traced to its appointment; passing false means no
                // appointment is added to the calendar by this lookup.
                appointment = ((MeetingItem)anItem).GetAssociatedAppointment(false);
            }

            if (appointment != null)
            {
                try
                {
                    string matterGuid = null;
                    string matterLabel = null;
                    string eventGuid = null;
                    string eventTypeGuid = null;
                    string billable = null;
                    string repeatIds = null;
                    bool synced = false;

                    EsqCalendarRibbon.CheckMatterInfo(appointment, out matterGuid, out matterLabel, out eventGuid, out eventTypeGuid, out billable, out repeatIds, out synced);

                    // A moved or deleted invitation from another organizer only removes this staff
                    // member as an attendee; the event itself is left in Brimevia.
                    if (appointment.MeetingStatus == OlMeetingStatus.olMeetingReceived && !ThisAddIn.thisApp.Session.CurrentUser.Name.Equals(appointment.Organizer)
                        && eventGuid != null && eventGuid.Length > 0)
                    {
                        EsqCalendarRibbon.DeleteMeetingAttendee(eventGuid, HdxAddInConfig.StaffGUID);
                        return;
                    }

                    // Items without an event GUID get no action here, and their move is never
                    // cancelled.
                    if (eventGuid != null && eventGuid.Length > 0)
                    {
                        // A move to a folder other than Deleted Items is cancelled only when that
                        // folder is named "Calendar"; a null target or Deleted Items deletes the
                        // event in Brimevia, along with its repeat GUIDs.
                        if (aMoveToFolder != null && !IsDeletedItemsFolder(aMoveToFolder))
                        {
                            if (aMoveToFolder.Name == "Calendar")
                            {
                                // Setting the ref flag stops Outlook from completing the move.
                                Cancel = true;
                                MessageBox.Show("Outlook Calendar items can only be moved by Brimevia.");
                            }
                        }
                        else
                        {
                            EsqCalendarRibbon.DeleteEvent(eventGuid, repeatIds);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure in the lookups or calls above is shown to the user and
                    // swallowed, so the move goes ahead unless Cancel was already set.
                    MessageBox.Show("Error deleting events from MilaNix.\n" + ex.Message);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(appointment);
                    appointment = null;
                }
            }
        }

        #endregion Outlook Events

        #region Utility Methods

        private bool IsUsersCalendar(MAPIFolder aFolder)
        {
            return (aFolder.Store != null); // Simple... If the Store is not null, the folder is the default calendar for the user
        }

        private bool IsDeletedItemsFolder(MAPIFolder aFolder)
        {
            // Compared by EntryID string, so two separate folder objects for the same folder still
            // match.
            return (aFolder.EntryID == _deletedItemsFolder.EntryID);
        }

        public static bool IsOwner(AppointmentItem anAppointment)
        {
            bool result = false;
            // An appointment whose parent is not a folder leaves the result false.
            MAPIFolder parent = anAppointment.Parent as MAPIFolder;

            if (parent != null)
                result = parent.Store != null; // Simple... If the Store is not null, the folder is the default calendar for the user

            return result;
        }

        #endregion Utility Methods

        public void ResetLastAddedApptID()
        {
            // After this, the next ItemChange records its item's ID instead of matching an earlier
            // add.
            _lastAddedApptID = null;
        }
    }
}
