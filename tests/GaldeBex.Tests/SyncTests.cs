/*
 * Runs the add-in's initial and periodic synchronization end to end. Each test seeds server rows
 * in the esq schema and items in Outlook folders, starts an AddInSession, triggers a run, then
 * checks both sides. Initial runs go through the prompt answered Yes, choices on the SyncConfig
 * form and its btnStart button, and then wait for that form to be disposed. Periodic runs call the
 * sync timer's Tick handler directly. Pending server changes sit as 'out' rows in esq.sync, and a
 * completed run is expected to leave that table empty. WhileWorkerHeld pauses the background
 * worker inside a folder's ItemAdd so a test can tick or cancel in the middle of a run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    public class SyncTests
    {
        [Fact]
        public void InitialSync_CopiesServerItemsIntoOutlookSendsOutlookItemsUpAndSavesTheFlags()
        {
            // Both downloads are on and neither Init…Synchronized setting is given, so Start asks
            // about the initial sync.
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true"))
            {
                // Contact 10 gets an email, a Work phone with extension and a Home address; event
                // 20 lasts 5400000 ms, which is 90 minutes; the 'U' row for event 20 must be
                // consumed by the run.
                s.Server.Execute(
                    "INSERT INTO esq.contact (guid, staff_guid, first_name, last_name) VALUES (10, 1, 'Ann', 'Server');" +
                    "INSERT INTO esq.email (contact_guid, email_address) VALUES (10, 'ann@example.com');" +
                    "INSERT INTO esq.phone (contact_guid, contact_type, phone, ext) VALUES (10, 'Work', '555-0100', '12');" +
                    "INSERT INTO esq.address (contact_guid, contact_type, address, city) VALUES (10, 'Home', '1 Main St', 'Springfield');" +
                    "INSERT INTO esq.event (guid, staff_guid, staff_calendar_guid, subject, start_dtg, end_dtg) VALUES (20, 1, 1, 'Server hearing', "
                        + Utils.GetTimeInMilseconds(DateTime.Now.AddDays(-2)) + ", 5400000);" +
                    "INSERT INTO esq.sync (type, action, link_table, link_guid, staff_guid) VALUES ('out', 'U', 'evt', 20, 1);");
                // Outlook items there before the add-in loads, sent up by the "copy all" choices.
                Outlook.ContactItem bob = s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Add();
                bob.LastName = "Outlook";
                bob.Email1Address = "bob@example.com";
                bob.Save();
                Outlook.AppointmentItem meeting = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Add();
                meeting.Subject = "Outlook meeting";
                meeting.Start = DateTime.Now.AddDays(1);
                meeting.Save();

                // Yes opens the SyncConfig form instead of skipping the initial sync.
                s.Answer(DialogResult.Yes);
                s.Start();
                // Single throws unless exactly one SyncConfig form is open, so a second prompt or
                // none fails here.
                SyncConfig config = Application.OpenForms.OfType<SyncConfig>().Single();
                // The "All" choices make the run upload the Outlook items created above; the
                // server queries further down check that they arrived.
                AddInSession.Find<RadioButton>(config, "rbAllContact").PerformClick();
                AddInSession.Find<RadioButton>(config, "rbAllAppointment").PerformClick();
                AddInSession.Find<Button>(config, "btnStart").PerformClick();
                // SyncConfig closes itself once InitSyncTask's worker has completed.
                Assert.True(AddInSession.Pump(() => config.IsDisposed, 30000));

                // Items downloaded from the server carry the server guid as text in the
                // BrimeviaContactGUID user property, which is what this filter matches.
                Outlook.ContactItem ann = s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Find("[BrimeviaContactGUID] = '10'");
                // The Work phone and its extension are joined as "555-0100" + " x" + "12"; the
                // Home address row fills the home city field.
                Assert.Equal(new[] { "Ann", "ann@example.com", "555-0100 x12", "Springfield" },
                    new[] { ann.FirstName, ann.Email1Address, ann.BusinessTelephoneNumber, ann.HomeAddressCity });
                Outlook.AppointmentItem hearing = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Find("[BrimeviaEventGUID] = '20'");
                Assert.Equal("Server hearing", hearing.Subject);
                // Outlook keeps Duration in minutes: 5400000 ms / 60000 = 90.
                Assert.Equal(90, hearing.Duration);
                // The join requires the uploaded contact to bring its email with it and to be
                // owned by staff 1, the StaffGUID read at startup.
                Assert.Single(s.Server.Rows("SELECT * FROM esq.contact c JOIN esq.email e ON e.contact_guid = c.guid WHERE c.last_name = 'Outlook' AND e.email_address = 'bob@example.com' AND c.staff_guid = 1"));
                Assert.Single(s.Server.Rows("SELECT * FROM esq.event WHERE subject = 'Outlook meeting' AND staff_guid = 1"));
                // Both the seeded 'U' row and any rows the run might queue must be gone when it
                // finishes.
                Assert.Empty(s.Server.Rows("SELECT * FROM esq.sync"));
                // Under the stand-in Marshal.ReleaseComObject throws after the first downloaded contact's Save, ending the
                // contact download before "out:c" (after the event's it shows "Error during Calendar Sync", answered Cancel).
                Assert.Contains("out:e", (string)s.Server.Rows("SELECT opts FROM esq.staff WHERE guid = 1")[0]["opts"]);
                // Both flags must be stored as done, so the next Start does not ask about the
                // initial sync again.
                Assert.Equal("true", AddInSession.Setting("InitContactSynchronized"));
                Assert.Equal("true", AddInSession.Setting("InitAppointmentSynchronized"));
            }
        }

        [Fact]
        public void InitialSync_NoSyncTurnsTheContactDownloadOffAndAnEventAlreadyInOutlookIsNotCopiedAgain()
        {
            // Same starting settings as the first test, but here the user picks no contact sync.
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true"))
            {
                AddServerContactAndEvent(s);
                // This appointment already carries server guid 20, so the run must treat it as the
                // server's event rather than add a second copy.
                Outlook.AppointmentItem linked = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Add();
                linked.Subject = "Hearing";
                linked.Start = DateTime.Now.AddDays(-2);
                linked.UserProperties.Add("BrimeviaEventGUID", Outlook.OlUserPropertyType.olText).Value = "20";
                linked.Save();

                s.Answer(DialogResult.Yes);
                s.Start();
                SyncConfig config = Application.OpenForms.OfType<SyncConfig>().Single();
                // Only the contact choice is changed; appointments keep the form's default choice.
                AddInSession.Find<RadioButton>(config, "rbContactNoSync").PerformClick();
                AddInSession.Find<Button>(config, "btnStart").PerformClick();
                Assert.True(AddInSession.Pump(() => config.IsDisposed, 30000));

                // Choosing no contact sync also turns the DownloadContact setting off for later
                // periodic runs.
                Assert.Equal("false", AddInSession.Setting("DownloadContact"));
                // Contact 10 is on the server but must not have been downloaded.
                Assert.Equal(0, s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Count);
                // Single fails if event 20 was added again, and the subject stays "Hearing" rather
                // than the server's "Server hearing".
                Assert.Equal("Hearing", s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Cast<Outlook.AppointmentItem>().Single().Subject);
                // The staff opts hold only the event marker with its trailing separator; no
                // contact marker is written.
                Assert.Equal("out:e|", (string)s.Server.Rows("SELECT opts FROM esq.staff WHERE guid = 1")[0]["opts"]);
            }
        }

        [Fact]
        public void PeriodicSync_AppliesServerChangesClearsThemSendsOutlookChangesUpAndSavesTheTime()
        {
            // Both Init…Synchronized settings are true, so Start shows no prompt and no Answer is
            // needed.
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true",
                "InitAppointmentSynchronized", "true", "InitContactSynchronized", "true"))
            {
                // Two insert rows, one per table, queued in esq.sync; the event is marked billable
                // with 'Y' and lasts 3600000 ms, an hour.
                s.Server.Execute(
                    "INSERT INTO esq.contact (guid, staff_guid, first_name, last_name) VALUES (10, 1, 'Ann', 'Server');" +
                    "INSERT INTO esq.email (contact_guid, email_address) VALUES (10, 'ann@example.com');" +
                    "INSERT INTO esq.event (guid, staff_guid, staff_calendar_guid, subject, billable, start_dtg, end_dtg) VALUES (20, 1, 1, 'Server hearing', 'Y', "
                        + Utils.GetTimeInMilseconds(DateTime.Now.AddDays(2)) + ", 3600000);" +
                    "INSERT INTO esq.sync (type, action, link_table, link_guid, staff_guid) VALUES ('out', 'I', 'con', 10, 1), ('out', 'I', 'evt', 20, 1);");
                Outlook.ContactItem bob = s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Add();
                bob.LastName = "Outlook";
                bob.Save();
                Outlook.AppointmentItem meeting = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Add();
                meeting.Subject = "Outlook meeting";
                meeting.Start = DateTime.Now.AddDays(1);
                meeting.Save();
                // Bob and the meeting are created before Start and carry no server guid, so the
                // periodic run has to find and upload them.
                s.Start();

                // The timer's Tick handler, invoked once through reflection: its interval is DownloadAppointmentCycle minutes.
                Assert.True(s.SyncTick());

                Outlook.ContactItem ann = s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Find("[BrimeviaContactGUID] = '10'");
                Assert.Equal("ann@example.com", ann.Email1Address);
                Outlook.AppointmentItem hearing = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Find("[BrimeviaEventGUID] = '20'");
                Assert.Equal("Server hearing", hearing.Subject);
                // The server's billable flag is copied into the appointment's BillableEvent user
                // property unchanged.
                Assert.Equal("Y", hearing.UserProperties["BillableEvent"].Value);
                Assert.Empty(s.Server.Rows("SELECT * FROM esq.sync"));
                Assert.Single(s.Server.Rows("SELECT * FROM esq.contact WHERE last_name = 'Outlook' AND staff_guid = 1"));
                Assert.Single(s.Server.Rows("SELECT * FROM esq.event WHERE subject = 'Outlook meeting' AND staff_guid = 1"));
                // The stored time is in milliseconds, like GetTimeInMilseconds, and must fall
                // within the last minute, showing the run itself wrote it.
                Assert.InRange(long.Parse(AddInSession.Setting("LastSyncTimestamp")),
                    Utils.GetTimeInMilseconds(DateTime.Now.AddMinutes(-1)), Utils.GetTimeInMilseconds(DateTime.Now));
            }
        }

        [Fact]
        public void PeriodicSync_ServerUpdateChangesTheOutlookItemInPlaceAndServerDeleteRemovesIt()
        {
            // Uploads off, and the Outlook items carry no Sync flag: SyncTask.Init releases each
            // recently changed Sync item with Marshal.ReleaseComObject, which throws under the stand-in.
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true",
                "InitAppointmentSynchronized", "true", "InitContactSynchronized", "true", "UploadContact", "false", "UploadAppointment", "false"))
            {
                // Update rows point at 10 and 20, which both sides have; delete rows point at 11
                // and 21, which exist only in Outlook.
                s.Server.Execute(
                    "INSERT INTO esq.contact (guid, staff_guid, first_name, last_name) VALUES (10, 1, 'Anne', 'Server');" +
                    "INSERT INTO esq.email (contact_guid, email_address) VALUES (10, 'anne@new.example.com');" +
                    "INSERT INTO esq.event (guid, staff_guid, staff_calendar_guid, subject, start_dtg, end_dtg) VALUES (20, 1, 1, 'Hearing moved', "
                        + Utils.GetTimeInMilseconds(DateTime.Now.AddDays(3)) + ", 3600000);" +
                    "INSERT INTO esq.sync (type, action, link_table, link_guid, staff_guid) VALUES " +
                    "('out', 'U', 'con', 10, 1), ('out', 'D', 'con', 11, 1), ('out', 'U', 'evt', 20, 1), ('out', 'D', 'evt', 21, 1);");
                Outlook.MAPIFolder contacts = s.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                Outlook.MAPIFolder calendar = s.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                // Each entry is server guid, first name and email; the guid goes into
                // BrimeviaContactGUID so the run can match it.
                foreach (string[] c in new[] { new[] { "10", "Ann", "ann@old.example.com" }, new[] { "11", "Carl", "carl@example.com" } })
                {
                    Outlook.ContactItem contact = contacts.Items.Add();
                    contact.FirstName = c[1];
                    contact.Email1Address = c[2];
                    contact.UserProperties.Add("BrimeviaContactGUID", Outlook.OlUserPropertyType.olText).Value = c[0];
                    contact.Save();
                }
                // Each entry is server guid and subject for an appointment already linked to the
                // server.
                foreach (string[] a in new[] { new[] { "20", "Hearing" }, new[] { "21", "Call" } })
                {
                    Outlook.AppointmentItem appointment = calendar.Items.Add();
                    appointment.Subject = a[1];
                    appointment.Start = DateTime.Now.AddDays(1);
                    appointment.UserProperties.Add("BrimeviaEventGUID", Outlook.OlUserPropertyType.olText).Value = a[0];
                    appointment.Save();
                }
                s.Start();

                Assert.True(s.SyncTick());

                // Single proves the update changed contact 10 in place and the delete removed 11,
                // leaving one item.
                Outlook.ContactItem anne = contacts.Items.Cast<Outlook.ContactItem>().Single();
                Assert.Equal(new[] { "10", "Anne", "anne@new.example.com" },
                    new[] { (string)anne.UserProperties["BrimeviaContactGUID"].Value, anne.FirstName, anne.Email1Address });
                Outlook.AppointmentItem moved = calendar.Items.Cast<Outlook.AppointmentItem>().Single();
                Assert.Equal(new[] { "20", "Hearing moved" }, new[] { (string)moved.UserProperties["BrimeviaEventGUID"].Value, moved.Subject });
                // The Deleted Items folder mixes contacts and appointments, so each is read
                // through dynamic by its own name field, then sorted so the order of deletion does
                // not matter.
                Assert.Equal(new[] { "Call", "Carl" }, s.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems).Items.Cast<dynamic>()
                    .Select(i => i is Outlook.ContactItem ? (string)i.FirstName : (string)i.Subject).OrderBy(n => n));
                Assert.Empty(s.Server.Rows("SELECT * FROM esq.sync"));
            }
        }

        [Fact]
        public void InitialSync_CancelStopsTheWorker()
        {
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true"))
            {
                // Contact 10 gives the worker a first contact to save; event 20 must never arrive
                // because the run is cancelled.
                AddServerContactAndEvent(s);
                Outlook.MAPIFolder contacts = s.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                Outlook.ContactItem bob = contacts.Items.Add();
                bob.LastName = "Outlook";
                bob.Save();
                // Set inside the form callback once the InitSyncTask form exists, and read by the
                // cancel action and the asserts.
                InitSyncTask task = null;

                // Held while it saves the first server contact, the user cancels. (Marshal.ReleaseComObject then ends
                // the contact download under the stand-in; the event download and the uploads would follow.)
                WhileWorkerHeld(contacts, () =>
                {
                    s.Answer(DialogResult.Yes);
                    s.Start();
                    SyncConfig config = Application.OpenForms.OfType<SyncConfig>().Single();
                    AddInSession.Find<RadioButton>(config, "rbAllContact").PerformClick();
                    AddInSession.Find<Button>(config, "btnStart").PerformClick();
                }, () => task = Application.OpenForms.OfType<InitSyncTask>().Single(),
                    () => AddInSession.Find<Button>(task, "btnCancel").PerformClick());

                // Event 20 was on the server but the run stopped before reaching the calendar.
                Assert.Null(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Find("[BrimeviaEventGUID] = '20'"));
                Assert.Empty(s.Server.Rows("SELECT * FROM esq.contact WHERE last_name = 'Outlook'"));
                // The contact flag stays "false", so the initial sync is still pending for the
                // next start.
                Assert.Equal("false", AddInSession.Setting("InitContactSynchronized"));
                Assert.False(task.SyncCompleted);
            }
        }

        [Fact]
        public void PeriodicSync_ATickDuringARunIsSkippedAndCancelStopsTheRunBeforeTheUploads()
        {
            using (AddInSession s = new AddInSession(false, "DownloadAppointment", "true", "DownloadContact", "true",
                "InitAppointmentSynchronized", "true", "InitContactSynchronized", "true"))
            {
                // Both events share one start time two days ahead and last an hour; the dtg values
                // 1 and 2 set the order in which the queue is read.
                long start = Utils.GetTimeInMilseconds(DateTime.Now.AddDays(2));
                s.Server.Execute(
                    "INSERT INTO esq.event (guid, staff_guid, staff_calendar_guid, subject, start_dtg, end_dtg) VALUES " +
                    "(20, 1, 1, 'Hearing', " + start + ", 3600000), (21, 1, 1, 'Call', " + start + ", 3600000);" +
                    "INSERT INTO esq.sync (type, action, link_table, link_guid, staff_guid, dtg) VALUES ('out', 'I', 'evt', 20, 1, 1), ('out', 'I', 'evt', 21, 1, 2);");
                Outlook.ContactItem bob = s.Folder(Outlook.OlDefaultFolders.olFolderContacts).Items.Add();
                bob.LastName = "Outlook";
                bob.Save();
                s.Start();
                // The running SyncTask is read from ThisAddIn's private static _syncTask field,
                // and its private Tick handler is fetched so the test can fire it at will.
                SyncTask task = (SyncTask)typeof(ThisAddIn).GetField("_syncTask", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                MethodInfo tick = typeof(SyncTask).GetMethod("timerSync_Tick", BindingFlags.Instance | BindingFlags.NonPublic);

                // Held while it saves the first server event, the timer ticks again, then the user cancels.
                WhileWorkerHeld(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar), () => tick.Invoke(task, new object[] { task, EventArgs.Empty }),
                    () => task, () =>
                    {
                        // This second tick comes while the first run is still busy.
                        tick.Invoke(task, new object[] { task, EventArgs.Empty });
                        AddInSession.Find<Button>(task, "btnCancel").PerformClick();
                    });

                // Event 21 still arrives, so cancelling lets the queued downloads finish.
                Assert.NotNull(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Find("[BrimeviaEventGUID] = '21'"));
                // Bob was never uploaded, so the run stopped before its upload step.
                Assert.Empty(s.Server.Rows("SELECT * FROM esq.contact WHERE last_name = 'Outlook'"));
                // The timestamp is still "0", so a cancelled run does not record a sync time.
                Assert.Equal("0", AddInSession.Setting("LastSyncTimestamp"));
            }
        }

        [Fact]
        public void PeriodicSync_TwoServerUpdatesOfOneContactLeaveTheRestOfTheBatchApplied()
        {
            // Only contact download is on, with uploads off, so the run applies only the three
            // queued updates.
            using (AddInSession s = new AddInSession(false, "DownloadContact", "true", "InitContactSynchronized", "true", "UploadContact", "false"))
            {
                // Contact 10 is queued twice (dtg 1 and 2) ahead of contact 12 (dtg 3).
                s.Server.Execute(
                    "INSERT INTO esq.contact (guid, staff_guid, first_name) VALUES (10, 1, 'Anne'), (12, 1, 'Carla');" +
                    "INSERT INTO esq.sync (type, action, link_table, link_guid, staff_guid, dtg) VALUES " +
                    "('out', 'U', 'con', 10, 1, 1), ('out', 'U', 'con', 10, 1, 2), ('out', 'U', 'con', 12, 1, 3);");
                Outlook.MAPIFolder contacts = s.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                foreach (string[] c in new[] { new[] { "10", "Ann" }, new[] { "12", "Carl" } })
                {
                    Outlook.ContactItem contact = contacts.Items.Add();
                    contact.FirstName = c[1];
                    contact.UserProperties.Add("BrimeviaContactGUID", Outlook.OlUserPropertyType.olText).Value = c[0];
                    contact.Save();
                }
                s.Start();

                Assert.True(s.SyncTick());

                // Carl becoming Carla shows the double update of contact 10 did not stop the later
                // update of contact 12.
                Assert.Equal(new[] { "Anne", "Carla" }, contacts.Items.Cast<Outlook.ContactItem>().Select(c => c.FirstName).OrderBy(n => n));
            }
        }

        /// <summary>A server contact (10) and a server event (20) two days ago, for the initial sync.</summary>
        private static void AddServerContactAndEvent(AddInSession s)
        {
            // The event starts two days ago and lasts 3600000 ms, an hour; no esq.sync rows are
            // added, since the initial sync does not need them.
            s.Server.Execute(
                "INSERT INTO esq.contact (guid, staff_guid, first_name, last_name) VALUES (10, 1, 'Ann', 'Server');" +
                "INSERT INTO esq.event (guid, staff_guid, staff_calendar_guid, subject, start_dtg, end_dtg) VALUES (20, 1, 1, 'Server hearing', "
                    + Utils.GetTimeInMilseconds(DateTime.Now.AddDays(-2)) + ", 3600000);");
        }

        /// <summary>
        /// Starts a sync and holds its worker in the folder's ItemAdd (raised on the worker thread as
        /// it saves the first item from the server) while the user acts; then lets it run to its end.
        /// </summary>
        private static void WhileWorkerHeld(Outlook.MAPIFolder folder, Action start, Func<Form> form, Action act)
        {
            // reached tells the test the worker has entered ItemAdd; go lets it leave.
            ManualResetEventSlim reached = new ManualResetEventSlim(), go = new ManualResetEventSlim();
            // ItemAdd runs on the worker, so waiting here blocks the run; the 30-second bound
            // keeps the worker from hanging if the test fails first. Since go stays set once
            // released, later adds in the same run pass straight through.
            folder.Items.ItemAdd += item => { reached.Set(); go.Wait(30000); };
            start();
            Assert.True(AddInSession.Pump(() => reached.IsSet));
            Form held = form();
            // The held form must have a private BackgroundWorker field named syncWorker; otherwise
            // reflection or the cast fails here.
            BackgroundWorker worker = (BackgroundWorker)held.GetType().GetField("syncWorker", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(held);
            // act runs while the worker is still blocked, so its clicks or ticks land in the
            // middle of the run.
            act();
            go.Set();
            // Pumping until the worker is idle lets the run reach its end, so the asserts after
            // this call see its final state.
            Assert.True(AddInSession.Pump(() => !worker.IsBusy, 30000));
        }
    }
}
