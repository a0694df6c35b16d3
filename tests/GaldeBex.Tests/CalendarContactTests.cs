using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace GaldeBex.Tests
{
    // Saves and deletes here run CalendarMonitor/ContactMonitor handlers, whose final Marshal.ReleaseComObject throws under the stand-in after their work (printed to stderr).
    public class CalendarContactTests
    {
        /// <summary>
        /// A recurring appointment with three weekly occurrences becomes three event rows that all
        /// point at the first as their repeat master.
        /// </summary>
        [Fact]
        public void LinkAppointment_Recurring_CreatesTheEventItsRepeatsAndAttendeeAndStampsIt()
        {
            // Upload on save is off, so the toolbar's Link is what sends the appointment.
            using (AddInSession s = new AddInSession(true, "UploadAppointment", "false"))
            {
                Outlook.AppointmentItem appt = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                appt.Subject = "Site visit";
                appt.GetRecurrencePattern().Occurrences = 3;
                appt.Save();
                // Upload on save is off, so the save sends nothing. The empty table shows that the
                // rows checked below come from the Link click.
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.event"));

                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar), appt);
                s.SearchMatter("SMITH");
                s.SearchMatter("SMITH");
                // Toolbar control 3 acts on the selection in the current folder. Here it is Link;
                // in the contacts folder the same slot reads Upload Contacts, as the contact test
                // checks.
                s.Click(3);

                // Ordering by guid puts the first row made first, so events[0] is the master whose
                // guid every repeat carries in repeat_id.
                var events = s.Server.Rows("SELECT * FROM esq.event ORDER BY guid");
                Assert.Equal(3, events.Count);
                object master = events[0]["guid"];
                Assert.All(events, e => Assert.Equal(new object[] { 1L, 3L, master, "Site visit" },
                    new[] { e["matter_guid"], e["record_type_guid"], e["repeat_id"], e["subject"] }));
                // start_dtg holds milliseconds. Converted back and taken to local time, the three
                // starts are Start, Start+7 days and Start+14 days.
                Assert.Equal(new[] { appt.Start, appt.Start.AddDays(7), appt.Start.AddDays(14) },
                    events.Select(e => Utils.GetDateTimeFromMilSeconds((long)e["start_dtg"]).ToLocalTime()));
                // There is one attendee row, on the master only, not one for each repeat.
                var attendee = s.Server.Rows("SELECT * FROM esq.event_attendee").Single();
                Assert.Equal(new[] { master, 1L }, new[] { attendee["event_guid"], attendee["staff_guid"] });
                Assert.Equal("1", appt.UserProperties["BrimeviaMatterGUID"].Value);
                Assert.Equal(master.ToString(), appt.UserProperties["BrimeviaEventGUID"].Value);
                // RepeatEventGUIDs lists all three event guids, comma-joined in guid order,
                // including the master's.
                Assert.Equal(string.Join(",", events.Select(e => e["guid"])), appt.UserProperties["RepeatEventGUIDs"].Value);
            }
        }

        /// <summary>
        /// Two appointments are linked at once after a confirmation. The one already stamped with
        /// matter 2 keeps it, and linking it again on its own is refused.
        /// </summary>
        [Fact]
        public void LinkAppointments_Several_GoThroughTheProgressFormAndOneOfAnotherMatterIsRefused()
        {
            using (AddInSession s = new AddInSession(true, "UploadAppointment", "false"))
            {
                Outlook.AppointmentItem fresh = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                fresh.Subject = "Fresh";
                fresh.Save();
                Outlook.AppointmentItem jones = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                jones.Subject = "Jones meeting";
                // Stamping matter 2 before the save makes this appointment upload on save, as
                // linked to matter 2.
                jones.UserProperties.Add("BrimeviaMatterGUID", Outlook.OlUserPropertyType.olText).Value = "2";
                // A matter on the appointment uploads it on save, upload setting or not.
                jones.Save();

                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar), fresh, jones);
                s.SearchMatter("SMITH");
                s.SearchMatter("SMITH");
                // Queued before the click, because the confirmation box opens inside it. Yes lets
                // the batch go on.
                s.Answer(DialogResult.Yes);
                s.Click(3);
                // The batch runs through UploadProgressBar, so the loop is pumped until that form
                // closes. Pump returns false after its 10-second limit, which fails the test.
                Assert.True(AddInSession.Pump(() => !Application.OpenForms.OfType<UploadProgressBar>().Any()));

                // Ordered by subject, "Fresh" comes first: it took matter 1 from the search, and
                // the Jones appointment kept matter 2.
                Assert.Equal(new object[] { 1L, 2L }, s.Server.Rows("SELECT matter_guid FROM esq.event WHERE subject IN ('Fresh', 'Jones meeting') ORDER BY subject")
                    .Select(r => r["matter_guid"]));
                Assert.Equal("2", jones.UserProperties["BrimeviaMatterGUID"].Value);
                // The confirmation was the only box shown, and it names the count of selected
                // items.
                Assert.Contains("link the selected 2 appointments", s.Messages.Single());

                // Linking the Jones appointment alone to the searched matter shows a refusal. No
                // answer is queued, so the session's timer closes the box, and the server row
                // keeps matter 2.
                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderCalendar), jones);
                s.Click(3);
                Assert.StartsWith("Appointment with subject:'Jones meeting' is already linked with another matter", s.Messages.Last());
                Assert.Equal(2L, s.Server.Rows("SELECT matter_guid FROM esq.event WHERE subject = 'Jones meeting'").Single()["matter_guid"]);
            }
        }

        /// <summary>
        /// Upload Contacts sends one contact row plus child rows for its emails, phones and
        /// addresses, and stamps the contact's server guid on the item.
        /// </summary>
        [Fact]
        public void UploadContacts_SendsTheContactEmailsPhonesAddressesAndStampsIt()
        {
            // Upload on save is off, so the toolbar's Upload Contacts is what sends the contact.
            using (AddInSession s = new AddInSession(true, "UploadContact", "false"))
            {
                Outlook.ContactItem contact = (Outlook.ContactItem)s.Outlook.CreateItem(Outlook.OlItemType.olContactItem);
                contact.FirstName = "Ann";
                contact.LastName = "O'Hara";
                contact.Email1Address = "ann@example.com";
                contact.Email2Address = "ann@work.example";
                // The chained assignment makes the home number also the primary telephone number.
                contact.HomeTelephoneNumber = contact.PrimaryTelephoneNumber = "(555) 123-4567";
                contact.MobileTelephoneNumber = "555-987-6543x12";
                contact.HomeAddressStreet = "1 High St";
                contact.HomeAddressCity = "Springfield";
                contact.BusinessAddressStreet = "9 Court Rd";
                contact.Save();

                s.Select(s.Folder(Outlook.OlDefaultFolders.olFolderContacts), contact);
                Assert.Equal("Upload Contacts", s.Toolbar(3).Caption);
                s.Click(3);

                var row = s.Server.Rows("SELECT * FROM esq.contact").Single();
                // Renders each child row of the contact as its values joined by spaces, rows
                // joined by "|" in guid order. An empty value shows as a double space.
                Func<string, string> children = sql => string.Join("|", s.Server.Rows(sql + " WHERE contact_guid = @p0 ORDER BY guid", row["guid"])
                    .Select(r => string.Join(" ", r.Values)));
                // Record type 6 marks a contact, and import_guid holds the Outlook EntryID.
                Assert.Equal(new object[] { "Ann", "O'Hara", 6L, contact.EntryID },
                    new[] { row["first_name"], row["last_name"], row["record_type_guid"], row["import_guid"] });
                Assert.Equal(row["guid"].ToString(), contact.UserProperties["BrimeviaContactGUID"].Value);
                Assert.Equal("ann@example.com Home Y|ann@work.example Work N",
                    children("SELECT email_address, contact_type, isprimary FROM esq.email"));
                // Phones are kept as digits only: "(555) 123-4567" becomes 5551234567 with an
                // empty extension. "555-987-6543x12" becomes 5559876543 with extension 12, typed
                // Cell.
                Assert.Equal("5551234567  Home Y|5559876543 12 Cell N",
                    children("SELECT phone, ext, contact_type, isprimary FROM esq.phone"));
                // The business address has no city, so that field is empty and typed Work, not
                // primary.
                Assert.Equal("1 High St Springfield Home Y|9 Court Rd  Work N",
                    children("SELECT address, city, contact_type, isprimary FROM esq.address"));
            }
        }

        /// <summary>
        /// Upload on save is on by default here, so save, change and delete each reach the server.
        /// </summary>
        [Fact]
        public void Appointment_SavedChangedDeleted_CreatesUpdatesAndDeletesTheEvent()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.AppointmentItem appt = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                appt.Subject = "Court hearing";
                // A field separator in the notes stays in the description and sets no other field.
                appt.Body = "Agenda;esq.event.matter_guid=2";
                appt.Save();

                var ev = s.Server.Rows("SELECT * FROM esq.event").Single();
                // The ";" in the notes is stored as ",", matter_guid stays null, invoice_guid is
                // 0, record type 3, and import_guid is the GlobalAppointmentID.
                Assert.Equal(new object[] { "Court hearing", 3L, 0L, appt.GlobalAppointmentID, null, "Agenda,esq.event.matter_guid=2" },
                    new[] { ev["subject"], ev["record_type_guid"], ev["invoice_guid"], ev["import_guid"], ev["matter_guid"], ev["description"] });
                Assert.Equal(ev["guid"].ToString(), appt.UserProperties["BrimeviaEventGUID"].Value);
                var alert = s.Server.Rows("SELECT * FROM esq.msg").Single();
                // The reminder row holds the Base64 of "Reminder: " plus the subject, with an
                // offset of -15 minutes in milliseconds (-900000).
                Assert.Equal(new object[] { ev["guid"], Utils.EncodeTo64("Reminder: Court hearing"), -15L * 60 * 1000 },
                    new[] { alert["link_guid"], alert["msg"], alert["dtg_offset"] });

                // The change is made with the item open in an inspector. It updates the same
                // single row, and matter_guid stays null.
                appt.Display();
                appt.Subject = "Court hearing moved";
                appt.Save();
                ev = s.Server.Rows("SELECT * FROM esq.event").Single();
                Assert.Equal(new object[] { "Court hearing moved", null }, new[] { ev["subject"], ev["matter_guid"] });

                appt.Delete();
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.event"));
                // The event row is deleted on the server, and the item itself moves to Deleted
                // Items.
                Assert.Same(s.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems), appt.Parent);
            }
        }

        [Fact]
        public void Appointment_AddedAsSynchronised_IsNotUploadedByTheChangeThatFollows()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.AppointmentItem appt = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                appt.Subject = "Copied meeting";
                // An item marked Sync counts as already synchronised: neither its add nor the
                // change after it is uploaded.
                appt.UserProperties.Add("Sync", Outlook.OlUserPropertyType.olYesNo).Value = true;
                appt.Save();
                // Outlook's usual change event right after the add.
                appt.Save();
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.event"));
            }
        }

        [Fact]
        public void AppointmentRibbon_SetsMatterTypeAndBillable_ThenUnlinks()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.AppointmentItem appt = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                appt.Subject = "Call with client";
                appt.Display();
                // Inspectors is 1-based, and the calendar ribbon is the only ribbon made for an
                // appointment inspector.
                EsqCalendarRibbon ribbon = (EsqCalendarRibbon)s.Outlook.Inspectors[1].Ribbons.Single();
                ribbon.cmbMatter.PerformTextChanged("SMITH");
                // The second commit gives the full matter entry text, which links matter 1 as the
                // assertion below shows.
                ribbon.cmbMatter.PerformTextChanged("SMITH-001 -- 1001");
                // PerformSelect takes a 0-based index, so the index of the item labelled Phone
                // Call is looked up. It stores record type 2.
                ribbon.cbType.PerformSelect(ribbon.cbType.Items.IndexOf(ribbon.cbType.Items.Single(i => i.Label == "Phone Call")));
                // PerformClick toggles Checked before raising Click; the row's billable "Y" shows
                // the result.
                ribbon.chkBillable.PerformClick();
                // Closing with olSave saves the item, and that save uploads the matter, type and
                // billable flag.
                s.Outlook.Inspectors[1].Close(Outlook.OlInspectorClose.olSave);

                var ev = s.Server.Rows("SELECT * FROM esq.event").Single();
                Assert.Equal(new object[] { 1L, 2L, "Y" }, new[] { ev["matter_guid"], ev["record_type_guid"], ev["billable"] });

                appt.Display();
                // Reopening builds a new ribbon instance, whose load fills the matter text and
                // disables the box for a linked item.
                ribbon = (EsqCalendarRibbon)s.Outlook.Inspectors[1].Ribbons.Single();
                Assert.Equal("SMITH-001 -- 1001", ribbon.cmbMatter.Text);
                Assert.False(ribbon.cmbMatter.Enabled);
                // On a linked item the button unlinks: matter 0, billable N, the matter property
                // removed and the button hidden. A further PerformClick on it would throw.
                ribbon.btnLink.PerformClick();

                ev = s.Server.Rows("SELECT * FROM esq.event").Single();
                Assert.Equal(new object[] { 0L, "N" }, new[] { ev["matter_guid"], ev["billable"] });
                Assert.Null(appt.UserProperties["BrimeviaMatterGUID"]);
                Assert.False(ribbon.btnLink.Visible);
            }
        }

        /// <summary>
        /// A deleted recurring appointment takes all its repeat rows. An invoiced event is kept on
        /// the server and neither its rename nor its delete is sent.
        /// </summary>
        [Fact]
        public void DeleteAppointment_TakesItsRepeats_ButAnInvoicedEventIsKeptAndNotChanged()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.AppointmentItem weekly = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                weekly.Subject = "Weekly review";
                weekly.GetRecurrencePattern().Occurrences = 3;
                weekly.Save();
                Outlook.AppointmentItem billed = (Outlook.AppointmentItem)s.Outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                billed.Subject = "Billed meeting";
                billed.Save();
                // Three rows for the weekly repeats plus one for the billed meeting.
                Assert.Equal(4, s.Server.Rows("SELECT guid FROM esq.event").Count);
                // Marks the billed meeting as invoiced directly on the server, as if invoiced
                // outside Outlook.
                s.Server.Execute("UPDATE esq.event SET invoice_guid = 7 WHERE subject = 'Billed meeting'");

                billed.Display();
                billed.Subject = "Billed meeting renamed";
                billed.Save();
                weekly.Delete();
                billed.Delete();

                // The renamed subject never reached the server, and the weekly rows went with the
                // first delete.
                Assert.Equal("Billed meeting", s.Server.Rows("SELECT subject FROM esq.event").Single()["subject"]);
                Assert.Equal("Can NOT delete the event in MilaNix calendar since it has been invoiced", s.Messages.Single());
            }
        }

        [Fact]
        public void Contact_AddedChangedDeleted_IsMirroredOnTheServer()
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.ContactItem contact = (Outlook.ContactItem)s.Outlook.CreateItem(Outlook.OlItemType.olContactItem);
                contact.FirstName = "Carol";
                contact.LastName = "King";
                contact.Email1Address = "carol@example.com";
                contact.BusinessTelephoneNumber = "555 0100";
                contact.HomeAddressStreet = "2 Low St";
                contact.Save();

                var row = s.Server.Rows("SELECT * FROM esq.contact").Single();
                Assert.Equal("King", row["last_name"]);
                Assert.Equal(row["guid"].ToString(), contact.UserProperties["BrimeviaContactGUID"].Value);

                contact.LastName = "King-Smith";
                contact.Email1Address = "carol@new.example";
                contact.Save();
                Assert.Equal("King-Smith", s.Server.Rows("SELECT last_name FROM esq.contact").Single()["last_name"]);
                Assert.Equal("carol@new.example", s.Server.Rows("SELECT email_address FROM esq.email").Single()["email_address"]);
                // A second edit in a row is sent too.
                contact.LastName = "King-Jones";
                contact.Save();
                Assert.Equal("King-Jones", s.Server.Rows("SELECT last_name FROM esq.contact").Single()["last_name"]);

                contact.Delete();
                // The delete removes the contact row and every email, phone and address row.
                Assert.Empty(s.Server.Rows("SELECT guid FROM esq.contact UNION ALL SELECT guid FROM esq.email UNION ALL SELECT guid FROM esq.phone UNION ALL SELECT guid FROM esq.address"));
                Assert.Same(s.Folder(Outlook.OlDefaultFolders.olFolderDeletedItems), contact.Parent);
            }
        }

        /// <summary>
        /// Runs once for each way a contact can be tied to a matter: as a matter's client, or
        /// through contact_list. {0} takes the contact's server guid read from its stamp.
        /// </summary>
        [Theory]
        [InlineData("UPDATE esq.matter SET client_contact_guid = {0} WHERE guid = 1")]
        [InlineData("INSERT INTO esq.contact_list (contact_guid, matter_guid) VALUES ({0}, 2)")]
        public void DeleteContact_TiedToAMatter_IsKeptAndTheUserTold(string tie)
        {
            using (AddInSession s = new AddInSession())
            {
                Outlook.ContactItem contact = (Outlook.ContactItem)s.Outlook.CreateItem(Outlook.OlItemType.olContactItem);
                contact.FirstName = "Dan";
                contact.LastName = "Client";
                contact.Email1Address = "dan@example.com";
                contact.Save();
                s.Server.Execute(string.Format(tie, contact.UserProperties["BrimeviaContactGUID"].Value));

                // The delete is refused: the user is told, the item stays in Contacts, and the
                // server rows remain.
                contact.Delete();

                Assert.Equal("Cannot delete this contact.\nDan Client has associated matters in MilaNix.", s.Messages.Single());
                Assert.Same(s.Folder(Outlook.OlDefaultFolders.olFolderContacts), contact.Parent);
                Assert.Single(s.Server.Rows("SELECT guid FROM esq.contact"));
                Assert.Single(s.Server.Rows("SELECT guid FROM esq.email"));
            }
        }
    }
}
