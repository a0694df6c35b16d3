/*
 * Tests the add-in's lower layers against the session's test server: the data bus that sends
 * queries and decodes replies, document upload and naming, recurrence expansion, config flags and
 * the setup and matter-detail dialogs. Most tests call Connect first, which points the static
 * connection parameters at a given URL, so every later bus or upload call in that test goes to
 * that server. The session's constructor takes a flag and optional setting name and value pairs,
 * and CheckSetup reads those settings back. One theory test builds Outlook appointments directly
 * without a session, and one test runs a second local HTTP listener that only returns errors.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    public class RuleTests
    {
        private static void Connect(string url)
        {
            // The connection parameters are static, so this setting stays in force for every later
            // call on the thread.
            HdxConnectionParams.HdxURL = url;
            HdxConnectionParams.HdxSiteID = HdxConnectionParams.HdxSiteID;
            HdxConnectionParams.HdxProfileId = "demo";
        }

        [Fact]
        public void Query_WithTheLicenceUnset_FailsAndCallsNothingBack()
        {
            using (AddInSession s = new AddInSession(false))
            {
                // With no licence set, the check fails before any reply can reach the callback.
                s.Server.Licence = null; // as when left unset; the session answers a message box the check shows
                Connect(s.Server.Url);
                bool called = false;

                Assert.ThrowsAny<Exception>(() => new HdxDataBus2().SendQuery("esq.MatterForm", "R", "where=esq.matter.guid=2", " ",
                    bus => called = true, false, 1));
                Assert.False(called);
            }
        }

        [Fact]
        public void DataBus_KeysRecordsByTheMetadataAndReportsErrorsAndEmptyReplies()
        {
            using (AddInSession s = new AddInSession(false))
            {
                Connect(s.Server.Url);
                // The stored URL keeps all of the session URL except its last four characters and
                // ends in /SRB.
                Assert.Equal(s.Server.Url.Substring(0, s.Server.Url.Length - 4) + "/SRB", HdxConnectionParams.HdxURL);

                // Rows come back positional; the M request that follows names the columns.
                Hashtable[] records = null;
                // The SQL aliases the reference column as ref, and each record is keyed by that
                // alias.
                new HdxDataBus2().SendQuery("esq.SQL", "R", "sql=SELECT matter_ref AS ref, matter_id FROM esq.matter ORDER BY guid", " ",
                    bus => records = bus.HdxRecordSet, false, 2);
                Assert.Equal(new[] { "SMITH-001/1001", "JONES-002/1002" }, records.Select(r => r["ref"] + "/" + r["matter_id"]));

                // A failing where= fragment: the server's message (field 8) is the error; no rows, no callback.
                bool called = false;
                HdxDataBus2 failing = new HdxDataBus2();
                // A query that fails sets ErrorMsg to the server's message and does not call the
                // callback.
                failing.SendQuery("esq.MatterForm", "R", "where=esq.matter.nosuch=1", " ", bus => called = true, false, 1);
                Assert.Contains("nosuch", failing.ErrorMsg);

                HdxDataBus2 none = new HdxDataBus2();
                none.SendQuery("esq.MatterForm", "R", "where=esq.matter.guid=99", " ", bus => called = true, false, 1);
                // A reply with no rows is not an error: ErrorMsg stays null, but the callback is
                // still not called.
                Assert.Null(none.ErrorMsg);
                Assert.False(called);

                // An access error (field 4) wins over the service message (field 8).
                HdxDataBus2 direct = new HdxDataBus2();
                // Builds a reply by hand that fills field 4 and field 8, so DecomposeResponse can
                // be checked without a server.
                direct.DecomposeResponse("HDS\x18" + string.Join("\x15", "object", "HDX", "N", "1", "access denied", "", "", "lid",
                    "no such column: x", "", "N", "0", "lid", "\x18\x18\x19,\x18\x19\x19", "0") + "\x19");
                Assert.Equal("access denied", direct.ErrorMsg);
            }
        }

        [Fact]
        public void FileUpload_NamesDocumentsAndMailAttachments()
        {
            using (AddInSession s = new AddInSession(false))
            {
                Connect(s.Server.Url);
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "report.pdf");
                File.WriteAllText(path, "pdf");
                DateTime written = new DateTime(2024, 3, 4, 5, 6, 7);
                File.SetLastWriteTime(path, written);
                // The timestamp is taken from the local wall-clock write time, with no time-zone
                // shift, in milliseconds since 1970.
                long ms = (long)(written - new DateTime(1970, 1, 1)).TotalMilliseconds;

                HdxFile document = new HdxFile { Filename = "report.pdf", FullPath = path, IsPrivate = "N", StaffGuid = "1", FileDescription = "Draft" };
                new FileUpload { SelectedFile = document, LinkGuid = "2" }.Upload();
                // The stored document name joins HDX, the file name, that timestamp, the profile
                // id, the private flag, the link guid and more fields with tildes, and ends in the
                // extension.
                string name = "HDX~report.pdf~" + ms + "~demo~N~2~mat~1~.pdf";
                Assert.Equal(name, s.Server.Rows("SELECT file_name FROM esq.attachment WHERE link_guid = 2 AND link_table = 'mat'").Single()["file_name"]);
                // After the upload, the document's staff name is filled with the profile id.
                Assert.Equal("demo", document.StaffName);
                Assert.False(Utils.IsEmailAttachment(name));

                // Upload leaves a mail attachment's name to its caller, so the builder is reached directly.
                HdxFile attachment = new HdxFile { Filename = "report.pdf", FullPath = path };
                FileUpload upload = new FileUpload { SelectedFile = attachment, IsEmailAttachment = true };
                // The builder is private, so it is invoked by reflection.
                typeof(FileUpload).GetMethod("BuildHDXFilename", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(upload, null);
                // A mail attachment's name keeps only the file name, the timestamp and the
                // extension.
                Assert.Equal("report.pdf~" + ms + "~.pdf", attachment.HdxFilename);
                Assert.True(Utils.IsEmailAttachment(attachment.HdxFilename));

                // A file with no dot in its name or folder has no extension.
                string plain = Path.Combine(dir, "README");
                File.WriteAllText(plain, "text");
                new FileUpload { SelectedFile = new HdxFile { Filename = "README", FullPath = plain, IsPrivate = "N", StaffGuid = "1" }, LinkGuid = "3" }.Upload();
                // With no extension, the name ends in a bare tilde.
                Assert.Matches(@"^HDX~README~\d+~demo~N~3~mat~1~$", (string)s.Server.Rows("SELECT file_name FROM esq.attachment WHERE link_guid = 3").Single()["file_name"]);

                // A server answering with an error status: the upload fails for its caller.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                using (HttpListener failing = new HttpListener())
                {
                    failing.Prefixes.Add(url);
                    failing.Start();
                    // Answers only the first request, with status 500, and the upload then throws
                    // a WebException.
                    failing.BeginGetContext(ar => { HttpListenerResponse r = failing.EndGetContext(ar).Response; r.StatusCode = 500; r.Close(); }, null);
                    Connect(url + "esq");
                    Assert.Throws<WebException>(() => new FileUpload { SelectedFile = document, LinkGuid = "2" }.Upload());
                }
                Directory.Delete(dir, true);
            }
        }

        // The appointment starts on the given day of January 2024, 9:30; by default Monday the 8th
        // (the month's second Monday, the MonthNth instance). Wednesday the 10th starts mid-week.
        [Theory]
        [InlineData(Outlook.OlRecurrenceType.olRecursDaily, 2, 0, 3, "01-08 01-10 01-12")]
        [InlineData(Outlook.OlRecurrenceType.olRecursWeekly, 2, 2 | 8, 4, "01-08 01-10 01-22 01-24")]
        [InlineData(Outlook.OlRecurrenceType.olRecursWeekly, 2, 2 | 8, 4, "01-10 01-22 01-24 02-05", 10)]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthly, 1, 0, 3, "01-08 02-08 03-08")]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthly, 1, 0, 4, "01-31 02-29 03-31 04-30", 31)]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthNth, 3, 0, 3, "01-08 04-08 07-08")]
        [InlineData(Outlook.OlRecurrenceType.olRecursMonthNth, 1, 0, 3, "01-08 02-12 03-11")]
        [InlineData(Outlook.OlRecurrenceType.olRecursYearly, 1, 0, 3, null)]
        [InlineData(Outlook.OlRecurrenceType.olRecursYearNth, 1, 0, 3, null)]
        public void RepeatEvents_GivesTheDatesOfEachRecurrence(Outlook.OlRecurrenceType type, int interval, int mask, int occurrences, string expected, int day = 8)
        {
            // Builds the appointment straight through the interop, so no session or server is
            // needed.
            Outlook.AppointmentItem appointment = new Outlook.Application().CreateItem(Outlook.OlItemType.olAppointmentItem);
            appointment.Start = new DateTime(2024, 1, day, 9, 30, 0);
            Outlook.RecurrencePattern pattern = appointment.GetRecurrencePattern();
            pattern.RecurrenceType = type;
            pattern.Interval = interval;
            // Instance 2 matters only to the MonthNth pattern, where it picks the second Monday.
            // For example, interval 1 gives the 8th, then the 12th, then the 11th.
            pattern.Instance = 2;
            if (mask != 0)
            {
                // A mask of 2 | 8 is Monday and Wednesday, so interval 2 gives those two days
                // every other week. Starting on a Wednesday skips the Monday before it.
                pattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)mask;
            }
            pattern.Occurrences = occurrences;

            // The yearly patterns cannot be expanded, and the helper rejects them with an
            // ArgumentException.
            if (expected == null)
            {
                Assert.Throws<ArgumentException>(() => RepeatEventsHelper.GetRecurranceDates(pattern));
                return;
            }
            var dates = RepeatEventsHelper.GetRecurranceDates(pattern);
            Assert.Equal(expected, string.Join(" ", dates.Select(d => d.ToString("MM-dd"))));
            // Every date keeps the start's 9:30 time of day. A monthly day 31 falls back to each
            // month's last day, which is 29 in a leap February.
            Assert.All(dates, d => Assert.Equal(new TimeSpan(9, 30, 0), d.TimeOfDay));
        }

        [Theory]
        [InlineData("", "", "", "", "6", "True True True True | False False False | True True | 6 6 6 6")]
        [InlineData("false", "false", "false", "false", "0", "False False False False | False False False | False False | 0 0 0 0")]
        [InlineData("yes", "no", "TRUE", "yes", "30", "False True True True | True True True | False False | 30 30 30 30")]
        public void CheckSetup_ReadsTheFlagsWithTheirDefaults(string ignoreCompleted, string reminders, string onlyTrue, string upload, string number, string expected)
        {
            // Settings are given as name and value pairs. Each row sets every flag of a group to
            // the same text.
            using (AddInSession s = new AddInSession(false, "IgnoreCompletedEvents", ignoreCompleted,
                "CategoryReminderOn", reminders, "CalendarReminderOn", reminders, "ContactReminderOn", reminders,
                "AutoMove", onlyTrue, "debug", onlyTrue, "AutoLink", onlyTrue, "UploadAppointment", upload, "UploadContact", upload,
                "DefaultReadEmailDuration", number, "DefaultComposeEmailDuration", number, "DownloadAppointmentCycle", number, "DownloadContactCycle", number))
            {
                // The first row shows the defaults: empty text gives True for the ignore and
                // reminder flags and for the uploads, and False for AutoMove, debug and AutoLink.
                // The last row shows that yes reads False, no leaves the reminders True, and TRUE
                // is read regardless of case.
                ThisAddIn.CheckSetup();

                Assert.True(ThisAddIn.bSetup);
                Assert.Equal(expected, string.Join(" ", HdxAddInConfig.IgnoreCompletedEvets, HdxAddInConfig.CategoryReminderOn,
                    HdxAddInConfig.CalendarReminderOn, HdxAddInConfig.ContactReminderOn, "|", HdxAddInConfig.AutoMove, HdxAddInConfig.DebugFlag,
                    HdxAddInConfig.AutoLink, "|", HdxAddInConfig.UploadAppointment, HdxAddInConfig.UploadContact, "|",
                    HdxAddInConfig.DefaultReadEventDuration, HdxAddInConfig.DefaultComposeEventDuration, HdxAddInConfig.DownloadApptCycle,
                    HdxAddInConfig.DownloadContactCycle));
            }
        }

        [Fact]
        public void SetupDialog_SavesTheSettingsAndTellsAWrongPassword()
        {
            using (AddInSession s = new AddInSession())
            {
                // Adds a second staff member with guid 2, whose login the dialog will check.
                s.Server.Execute("INSERT INTO esq.staff (guid, user_name, password, staff_name, opts, calendar_guid, email_guid, billable_complete)" +
                    " VALUES (2, 'lee', 'secret', 'Lee Park', '', 1, 1, 'N')");
                bool stayed = false;
                // Builds a dialog answer that fills the setup form with a password. It clicks OK
                // from the message loop and then runs the given follow-up on the form.
                Func<string, Action<Form>, Func<Form, bool>> type = (password, then) => form =>
                {
                    if (!(form is HdxAddInConfig))
                    {
                        // Returns false for any other form, so that form is left for a later
                        // answer.
                        return false;
                    }
                    AddInSession.Find<TextBox>(form, "txtURL").Text = s.Server.Url;
                    AddInSession.Find<TextBox>(form, "txtUserName").Text = "lee";
                    AddInSession.Find<TextBox>(form, "txtPassword").Text = password;
                    // Clicked from the message loop, so a message box it shows is answered too.
                    form.BeginInvoke(new Action(() => { AddInSession.Find<Button>(form, "btnOK").PerformClick(); then(form); }));
                    return true;
                };

                s.Answer(type("secret", form => { }));
                // Toolbar button 1 opens the setup dialog. A good login saves the staff guid, URL,
                // user name and password.
                s.Click(1);
                Assert.Equal("2", HdxAddInConfig.StaffGUID);
                Assert.Equal(new[] { s.Server.Url, "lee", "secret" }, new[] { "URL", "username", "password" }.Select(AddInSession.Setting));

                s.Answer(type("wrong", form => { stayed = form.Visible; AddInSession.Find<Button>(form, "btnCancel").PerformClick(); }));
                // This answers the message box that the wrong password brings up.
                s.Answer(DialogResult.OK);
                s.Click(1);
                // After a wrong password the dialog stays open until it is cancelled.
                Assert.True(stayed);
                Assert.Equal("MilaNix does not know this user name and password.", s.Messages.Single());
            }
        }

        [Fact]
        public void MatterDetails_ShowsTheChosenMattersFields()
        {
            using (AddInSession s = new AddInSession())
            {
                // With no matter chosen Info is off (the ribbons' Info too, so their message cannot be reached).
                Assert.False(s.Toolbar(4).Enabled);
                s.SearchMatter("JONES");
                // The first search only fills the box (nothing loaded yet); the user then picks the entry.
                s.SearchMatter("JONES-002 -- 1002");
                string title = null;
                string[] fields = null;
                s.Answer(form =>
                {
                    if (!(form is MatterDetail))
                    {
                        return false;
                    }
                    title = form.Text;
                    // Each list row is read as field name and value joined by an equals sign.
                    fields = AddInSession.Find<ListView>(form, "lvDetail").Items.Cast<ListViewItem>()
                        .Select(item => item.Text + "=" + item.SubItems[1].Text).ToArray();
                    form.DialogResult = DialogResult.OK;
                    return true;
                });

                // The matter-detail form has the chosen matter's entry as its title.
                s.Click(4);

                Assert.Equal("JONES-002 -- 1002", title);
                Assert.Contains("matter_ref=JONES-002", fields);
                Assert.Contains("description=Jones v. Brown contract dispute", fields);
            }
        }
    }
}
