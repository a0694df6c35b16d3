/*
 * Drives the Outlook add-in end to end through an AddInSession, which holds a test server, mailbox
 * folders and queued answers for dialogs and message boxes. Each test gets mail linked to a matter
 * by a different path: the toolbar, moving mail into a matter folder, the read ribbon, or sending
 * from the compose ribbon. It then reads the server's esq.inbox and esq.event tables and the
 * mail's user properties. The tests check mail bodies and attachments through two helpers: one
 * reassembles the Base64 body pieces and one downloads a stored file from the server's repository.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    public class MailTests
    {
        /// <summary>
        /// The matter entry as the search box lists it, reference then matter id. Its folder is
        /// looked up with guid "1", which every row check expects as matter_guid.
        /// </summary>
        private const string Smith = "SMITH-001 -- 1001";

        [Fact]
        public void Link_UploadsTheSelectedMailItsAttachmentAndReadTimeAndStampsIt()
        {
            // Disposing the session closes the server and Outlook state, so each test starts from
            // empty tables.
            using (AddInSession s = new AddInSession())
            {
                // A 50007-byte body encodes to 66676 Base64 characters, enough to need three body
                // columns.
                string body = "<p>" + new string('x', 50000) + "</p>";
                Outlook.MailItem mail = s.ReceiveMail("Estate papers", body: body);
                string file = Path.Combine(Path.GetTempPath(), "deed.txt");
                File.WriteAllText(file, "Deed of the estate");
                mail.Attachments.Add(file);

                // Selects the mail in the inbox first, because the link command acts on the
                // current selection.
                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderInbox), mail);
                // The first search only fills the box with matching entries; the second search,
                // with the full entry, picks the matter.
                s.SearchMatter("SMITH");
                s.SearchMatter(Smith); // picked from the filled box
                // Toolbar button 3 links the selection to the chosen matter.
                s.Click(3);

                Dictionary<string, object> inbox = s.Server.Rows("SELECT * FROM esq.inbox").Single();
                Assert.Equal(1L, inbox["matter_guid"]);
                Assert.Equal("Estate papers", inbox["email_subject"]);
                Assert.Equal("IN", inbox["io"]);
                AssertBody(body, inbox);
                string kept = (string)inbox["attachments"];
                // A stored mail attachment is named as the file name, a run of digits and the
                // extension, joined by tildes.
                Assert.Matches(@"^deed\.txt~\d+~\.txt$", kept);
                Assert.Equal("Deed of the estate", Download(s, kept));
                Dictionary<string, object> read = s.Server.Rows("SELECT * FROM esq.event").Single();
                // Reading mail records time as event type 4. An end of 360000 ms is six minutes,
                // one tenth of an hour.
                Assert.Equal(4L, read["record_type_guid"]);
                Assert.Equal(1L, read["matter_guid"]);
                Assert.Equal(360000L, read["end_dtg"]);

                // The mail keeps the matter, event and inbox guids as text user properties, so
                // later commands can tell it is linked and to what.
                Assert.Equal("1", mail.UserProperties["BrimeviaMatterGUID"].Value);
                Assert.Equal(read["guid"].ToString(), mail.UserProperties["BrimeviaEventGUID"].Value);
                Assert.Equal(inbox["guid"].ToString(), mail.UserProperties["BrimeviaInboxGUID"].Value);
                // Linking also creates a folder named after the matter under a folder inside the
                // inbox.
                Assert.NotNull(s.Folder(Outlook.OlDefaultFolders.olFolderInbox).Folders["MilaNix"].Folders[Smith]);
                File.Delete(file);
            }
        }

        [Fact]
        public void Link_SeveralMailsGoThroughTheProgressFormAndMailOfAnotherMatterIsRefused()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.MAPIFolder inbox = s.Folder(Outlook.OlDefaultFolders.olFolderInbox);
                Outlook.MailItem first = s.ReceiveMail("First");
                Outlook.MailItem second = s.ReceiveMail("Second");
                Outlook.MailItem jones = s.ReceiveMail("Jones letter");
                // Marks this mail as already linked to matter 2, so linking it to matter 1 must be
                // refused.
                jones.UserProperties.Add("BrimeviaMatterGUID", Outlook.OlUserPropertyType.olText).Value = "2";
                s.SearchMatter("SMITH");
                s.SearchMatter(Smith);

                s.Select(inbox, jones);
                s.Click(3);
                // Links a single mail directly and reports the refusal in one message box without
                // uploading.
                Assert.Contains("'Jones letter' is already linked with another matter", s.Messages.Single());

                s.Select(inbox, first, second, jones);
                s.Click(3);
                // Several selected mails go through the UploadProgressBar form. The test pumps
                // messages for up to 20000 ms until that form closes.
                Assert.True(AddInSession.Pump(() => !Application.OpenForms.OfType<UploadProgressBar>().Any(), 20000));

                // Only the two unlinked mails are uploaded, in selection order. The refused mail
                // adds no row and keeps its matter 2 property.
                Assert.Equal(new object[] { "First", "Second" },
                    s.Server.Rows("SELECT email_subject FROM esq.inbox WHERE matter_guid = 1 ORDER BY guid").Select(r => r["email_subject"]));
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.inbox WHERE matter_guid <> 1"));
                Assert.Equal("1", second.UserProperties["BrimeviaMatterGUID"].Value);
                Assert.Equal("2", jones.UserProperties["BrimeviaMatterGUID"].Value);
            }
        }

        [Fact]
        public void MovingMailIntoAMatterFolder_UploadsItAndRelinksMailOfAnotherMatter()
        {
            using (AddInSession s = new AddInSession())
            {
                // Both matter folders are looked up by matter entry and guid before any mail
                // exists.
                Outlook.MAPIFolder jonesFolder = ThisAddIn.FindMatterFolder("JONES-002 -- 1002", "2");
                Outlook.MAPIFolder smithFolder = ThisAddIn.FindMatterFolder(Smith, "1");
                Outlook.MailItem mail = s.ReceiveMail("Contract draft");

                // Moving mail into a matter folder links it at once, with no dialog, so the event
                // row is visible right after the move.
                mail.Move(jonesFolder);
                Assert.Equal(2L, s.Server.Rows("SELECT matter_guid FROM esq.event").Single()["matter_guid"]);
                // A second move relinks the mail. The first inbox row stays but drops to
                // matter_guid 0, and a new row for matter 1 becomes the mail's inbox guid.
                mail.Move(smithFolder);

                List<Dictionary<string, object>> rows = s.Server.Rows("SELECT guid, matter_guid, io FROM esq.inbox ORDER BY guid");
                Assert.Equal(new object[] { 0L, 1L }, rows.Select(r => r["matter_guid"]));
                Assert.Equal(rows[1]["guid"].ToString(), mail.UserProperties["BrimeviaInboxGUID"].Value);
                Assert.Equal("1", mail.UserProperties["BrimeviaMatterGUID"].Value);
                // The single event follows the mail to matter 1 instead of a second event being
                // added.
                Assert.Equal(1L, s.Server.Rows("SELECT matter_guid FROM esq.event").Single()["matter_guid"]);

                // Mail the user sent goes up as composed.
                string body = "<p>" + new string('y', 30000) + "</p>";
                // A sent mail moved into the folder is stored with io OUT. Its 30007-byte body
                // gives 40012 Base64 characters, split into two pieces.
                Outlook.MailItem sent = (Outlook.MailItem)s.Outlook.CreateItem(Outlook.OlItemType.olMailItem);
                sent.Subject = "Advice";
                sent.HTMLBody = body;
                sent.Recipients.Add("client@example.com");
                sent.Send();
                sent.Move(smithFolder);
                Dictionary<string, object> outRow = s.Server.Rows("SELECT * FROM esq.inbox WHERE io = 'OUT'").Single();
                Assert.Equal(1L, outRow["matter_guid"]);
                AssertBody(body, outRow);
            }
        }

        [Fact]
        public void ReadRibbon_LinksUnlinksGivesRepliesTheMatterAndMovesTheMailOnClose()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.MailItem mail = s.ReceiveMail("Probate question");
                // Displaying the mail opens an inspector, which carries the read ribbon.
                mail.Display();
                EsqRibbonRead ribbon = s.Outlook.Inspectors[1].Ribbons.OfType<EsqRibbonRead>().Single();
                // Typing a partial reference fills the box with the single matching entry.
                ribbon.cmbMatter.PerformTextChanged("SMITH");
                Assert.Equal(Smith, ribbon.cmbMatter.Text);

                // The same button toggles between linking and unlinking; its label shows the next
                // action.
                ribbon.btnLink.PerformClick();
                Dictionary<string, object> inbox = s.Server.Rows("SELECT guid, matter_guid FROM esq.inbox").Single();
                Assert.Equal(1L, inbox["matter_guid"]);
                Assert.Equal(4L, s.Server.Rows("SELECT record_type_guid FROM esq.event").Single()["record_type_guid"]);
                Assert.Equal(inbox["guid"].ToString(), mail.UserProperties["BrimeviaInboxGUID"].Value);
                Assert.Equal("Unlink", ribbon.btnLink.Label);
                // Replies and forwards of linked mail start with the same matter guid.
                Assert.Equal("1", mail.Reply().UserProperties["BrimeviaMatterGUID"].Value);
                Assert.Equal("1", mail.Forward().UserProperties["BrimeviaMatterGUID"].Value);

                // Unlinking keeps the inbox row with matter 0, deletes the event and removes the
                // matter and event properties.
                ribbon.btnLink.PerformClick();
                Assert.Equal(0L, s.Server.Rows("SELECT matter_guid FROM esq.inbox").Single()["matter_guid"]);
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.event"));
                Assert.Null(mail.UserProperties["BrimeviaMatterGUID"]);
                Assert.Null(mail.UserProperties["BrimeviaEventGUID"]);
                Assert.Equal("Link", ribbon.btnLink.Label);

                // Links again without moving the mail. Closing the inspector then moves the mail
                // into the matter folder, and the move finishes later, so the parent folder is
                // polled.
                ribbon.btnLink.PerformClick();
                s.Outlook.Inspectors[1].Close(Outlook.OlInspectorClose.olDiscard);
                Assert.True(AddInSession.Pump(() => ((Outlook.MAPIFolder)mail.Parent).Name == Smith));
                Assert.Equal(1L, s.Server.Rows("SELECT matter_guid FROM esq.inbox").Single()["matter_guid"]);
            }
        }

        [Fact]
        public void ComposeRibbon_FillsTheTemplateAttachesAMatterDocumentAndSendsMailAndTime()
        {
            using (AddInSession s = new AddInSession())
            {
                string doc = Path.Combine(Path.GetTempPath(), "brief.txt");
                File.WriteAllText(doc, "Brief for Smith");
                // Uploads one real document to matter 1 so that the file list has an entry that
                // can be downloaded.
                new FileUpload { SelectedFile = new HdxFile { FullPath = doc, Filename = "brief.txt", StaffGuid = "1", IsPrivate = "N", FileDescription = "Smith's brief" }, LinkGuid = "1" }.Upload();
                // Adds a second document row whose file the server does not hold, so opening it
                // fails.
                s.Server.Execute("INSERT INTO esq.attachment (link_guid, link_table, file_name, file_index_name, dtg) VALUES (1, 'mat', 'HDX~gone.txt~1~demo~N~1~mat~1~.txt', 'gone.txt', 1)");

                Outlook.MailItem mail = (Outlook.MailItem)s.Outlook.CreateItem(Outlook.OlItemType.olMailItem);
                mail.Recipients.Add("client@example.com");
                mail.Display();
                EsqRibbonCompose ribbon = s.Outlook.Inspectors[1].Ribbons.OfType<EsqRibbonCompose>().Single();
                ribbon.cmbMatter.PerformTextChanged("SMITH");
                // Ticking billable shows the duration box, the start/stop button and its label.
                ribbon.chkBillable.PerformClick();
                Assert.True(ribbon.txtDuration.Visible && ribbon.btnStartStop.Visible && ribbon.lblDuration.Visible);
                // A duration of 0.5 hours is entered by hand. It is sent as 1800000 ms on the
                // event below.
                ribbon.txtDuration.PerformTextChanged("0.5");
                // Choosing the template fills the subject and HTML body with the matter's
                // reference, id and description.
                ribbon.cbTemplateList.PerformTextChanged("Matter Update");
                Assert.Equal("Update on SMITH-001", mail.Subject);
                Assert.Equal("<p>Matter SMITH-001 (1001): Smith estate administration</p>", mail.HTMLBody);

                // A document the server has no file for: the failed download is told and the
                // dialog does not answer OK (Mono ends it anyway; Cancel ends it where it stays).
                DialogResult failed = DialogResult.OK;
                // The queued handler answers the file dialog that the attach button opens next. It
                // returns true to show that it handled this form.
                s.Answer(form =>
                {
                    ComboBox files = AddInSession.Find<ComboBox>(form, "cmbFileList");
                    files.Focus();
                    // Entry 1 is the document without a server file.
                    files.SelectedIndex = 1;
                    form.BeginInvoke(new Action(() => // after this answer, so the error message is answered too
                    {
                        AddInSession.Find<Button>(form, "btnOpen").PerformClick();
                        // The dialog result is read right after Open, before Cancel can change it.
                        failed = form.DialogResult;
                        if (!form.IsDisposed) AddInSession.Find<Button>(form, "btnCancel").PerformClick();
                    }));
                    return true;
                });
                // The dialog is shown modally, so the queued answer runs inside this call.
                ribbon.btnAttachFile.PerformClick();
                Assert.NotEqual(DialogResult.OK, failed);
                Assert.Contains(s.Messages, m => m.StartsWith("Error downloading file:gone.txt"));

                string memo = null;
                s.Answer(form =>
                {
                    ComboBox files = AddInSession.Find<ComboBox>(form, "cmbFileList");
                    files.Focus(); // entering the box lists the matter's documents
                    // Entry 0 is the uploaded document. Its description is kept so the test can
                    // check that the list holds whole HdxFile items.
                    files.SelectedIndex = 0;
                    memo = ((HdxFile)files.SelectedItem).FileDescription;
                    AddInSession.Find<Button>(form, "btnOpen").PerformClick();
                    return true;
                });
                ribbon.btnAttachFile.PerformClick();
                Assert.Equal("brief.txt", mail.Attachments[1].FileName);
                Assert.Equal("Smith's brief", memo);

                // Sending billable mail uploads it as OUT, with the attached document, and records
                // time as event type 5.
                mail.Send();
                Dictionary<string, object> sent = s.Server.Rows("SELECT * FROM esq.inbox").Single();
                Assert.Equal("OUT", sent["io"]);
                Assert.Equal(1L, sent["matter_guid"]);
                Assert.Equal("Update on SMITH-001", sent["email_subject"]);
                Assert.Matches(@"^brief\.txt~\d+~\.txt$", (string)sent["attachments"]);
                Assert.Equal("Brief for Smith", Download(s, (string)sent["attachments"]));
                Dictionary<string, object> time = s.Server.Rows("SELECT * FROM esq.event").Single();
                Assert.Equal(5L, time["record_type_guid"]);
                Assert.Equal(1L, time["matter_guid"]);
                Assert.Equal(1800000L, time["end_dtg"]);
                File.Delete(doc);
                // Opening a document downloads it by its name, so the test removes any copies left
                // in the working directory.
                File.Delete("brief.txt");
                File.Delete("gone.txt");
            }
        }

        [Fact]
        public void ComposeRibbon_TimesBillableMailInTenthsOfAnHourOnACommaDecimalLocale()
        {
            using (AddInSession s = new AddInSession())
            {
                // The culture is thread-wide, so it is saved here and restored in finally; other
                // tests on this thread would otherwise parse numbers the German way.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // Under de-DE a comma is the decimal separator, so this checks that durations
                    // still use a dot and convert exactly: 0.2 h is 720000 ms.
                    EsqRibbonCompose ribbon = TimeTwelveMinutes(s);
                    ((Outlook.MailItem)s.Outlook.Inspectors[1].CurrentItem).Send();
                    Assert.Equal(720000L, s.Server.Rows("SELECT end_dtg FROM esq.event").Single()["end_dtg"]);

                    ribbon = TimeTwelveMinutes(s);
                    // Stopping the timer rounds 12 minutes to tenths of an hour. It writes "0.2"
                    // to the box and stores 720000 ms on the mail.
                    ribbon.btnStartStop.PerformClick(); // Stop
                    Assert.Equal("0.2", ribbon.txtDuration.Text);
                    Assert.Equal(720000, ((Outlook.MailItem)s.Outlook.Inspectors[1].CurrentItem).UserProperties["BrimeviaEventDuration"].Value);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        /// <summary>A new billable mail to the Smith matter whose timer has run 12 minutes (0.2 h).</summary>
        private static EsqRibbonCompose TimeTwelveMinutes(AddInSession s)
        {
            // Leaves the mail unsent and its inspector open, so the caller can send it or work the
            // timer.
            Outlook.MailItem mail = (Outlook.MailItem)s.Outlook.CreateItem(Outlook.OlItemType.olMailItem);
            mail.Recipients.Add("client@example.com");
            mail.HTMLBody = "<p>Advice</p>";
            mail.Display();
            EsqRibbonCompose ribbon = s.Outlook.Inspectors[1].Ribbons.OfType<EsqRibbonCompose>().Single();
            ribbon.cmbMatter.PerformTextChanged("SMITH");
            ribbon.chkBillable.PerformClick();
            // Twelve minutes are not waited for: they are put on the ribbon's running stopwatch.
            Stopwatch sw = (Stopwatch)typeof(EsqRibbonCompose).GetField("sw", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ribbon);
            // Stopwatch.Frequency is ticks per second, so 12 * 60 * Frequency raw ticks make the
            // elapsed time 720 seconds.
            typeof(Stopwatch).GetField("elapsed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sw, 12 * 60 * Stopwatch.Frequency);
            return ribbon;
        }

        [Fact]
        public void Link_MailTheServerRefuses_IsNeitherMarkedLinkedNorReportedSent()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.MailItem first = s.ReceiveMail("First");
                Outlook.MailItem second = s.ReceiveMail("Second");
                // With the table gone, both the ribbon path and the toolbar path meet a server
                // error.
                s.Server.Execute("DROP TABLE esq.inbox"); // every mail insert now fails on the server

                first.Display();
                EsqRibbonRead ribbon = s.Outlook.Inspectors[1].Ribbons.OfType<EsqRibbonRead>().Single();
                ribbon.cmbMatter.PerformTextChanged("SMITH");
                ribbon.btnLink.PerformClick();
                // The label stays Link, so the failed mail is not shown as linked.
                Assert.Equal("Link", ribbon.btnLink.Label);
                Assert.Contains(s.Messages, m => m.StartsWith("Error linking email"));

                s.SearchMatter("SMITH");
                s.SearchMatter(Smith);
                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderInbox), first, second);
                s.Click(3);
                // The label is taken while the progress form is still open, because the form
                // closes once the upload stops.
                Label status = AddInSession.Find<Label>(Application.OpenForms.OfType<UploadProgressBar>().Single(), "label1");
                Assert.True(AddInSession.Pump(() => !Application.OpenForms.OfType<UploadProgressBar>().Any(), 20000));
                Assert.StartsWith("Upload stopped by an error", status.Text);
            }
        }

        /// <summary>The Base64 body arrives in 32500-character pieces, email_body1 on.</summary>
        private static void AssertBody(string body, Dictionary<string, object> row)
        {
            // The expected split is computed from the same UTF-8 Base64 text that the add-in
            // uploads.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
            // Reads up to 16 body columns and stops at the first null one.
            List<string> pieces = Enumerable.Range(1, 16).Select(i => (string)row["email_body" + i]).TakeWhile(p => p != null).ToList();
            // Every piece but the last is full. For example, 66676 characters give 32500, 32500
            // and 1676.
            Assert.Equal(Enumerable.Repeat(32500, base64.Length / 32500).Concat(new[] { base64.Length % 32500 }), pieces.Select(p => p.Length));
            Assert.Equal(base64, string.Concat(pieces));
        }

        private static string Download(AddInSession s, string name)
        {
            using (WebClient client = new WebClient())
            {
                // Turns the session's /esq service URL into the repository's file URL, where a
                // stored file is fetched by its stored name.
                return client.DownloadString(s.Server.Url.Replace("/esq", "/esb/ext/repository/files/") + name);
            }
        }
    }
}
