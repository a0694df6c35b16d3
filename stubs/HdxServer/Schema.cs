// Stand-in for the practice-management server, for this add-in's host and tests: the schema of
// the esq tables the add-in reads and writes. guid is the row id; id and time columns are INTEGER.
using System.Linq;

namespace HdxServer
{
    static class Schema
    {
        const string Guid = "guid INTEGER PRIMARY KEY AUTOINCREMENT";

        public static readonly string Sql = @"
CREATE TABLE esq.event (" + Guid + @", staff_calendar_guid INTEGER, matter_guid INTEGER, record_type_guid INTEGER,
  staff_guid INTEGER, contact_guid INTEGER, subject TEXT, description TEXT, invoice_guid INTEGER, private TEXT,
  billable TEXT, import_ccode TEXT, notify TEXT, import_guid TEXT, color TEXT, start_dtg INTEGER, end_dtg INTEGER,
  completed_dtg INTEGER, completed_staff_guid INTEGER, repeat_id INTEGER);
CREATE TABLE esq.event_attendee (" + Guid + @", event_guid INTEGER, staff_guid INTEGER);
CREATE TABLE esq.attachment (" + Guid + @", link_guid INTEGER, link_table TEXT, file_name TEXT, file_index_name TEXT,
  dtg INTEGER, staff_guid INTEGER, description TEXT, private TEXT, record_type_guid INTEGER, record_subtype_guid INTEGER,
  bates_stamp TEXT, checkin_dtg INTEGER, revision_attachment_guid INTEGER, revision_attachment_name TEXT, draft_copy TEXT);
CREATE TABLE esq.contact (" + Guid + @", staff_guid INTEGER, record_type_guid INTEGER, dtg INTEGER, first_name TEXT,
  middle_name TEXT, last_name TEXT, import_guid TEXT, private TEXT, website TEXT, invoice_name TEXT, description TEXT);
CREATE TABLE esq.contact_list (" + Guid + @", contact_guid INTEGER, matter_guid INTEGER);
CREATE TABLE esq.email (" + Guid + @", contact_guid INTEGER, isprimary TEXT, contact_type TEXT, email_address TEXT);
CREATE TABLE esq.phone (" + Guid + @", contact_guid INTEGER, isprimary TEXT, contact_type TEXT, phone TEXT, ext TEXT);
CREATE TABLE esq.address (" + Guid + @", contact_guid INTEGER, isprimary TEXT, contact_type TEXT, address TEXT,
  address2 TEXT, city TEXT, state TEXT, zip TEXT, country TEXT);
CREATE TABLE esq.matter (" + Guid + @", matter_ref TEXT, matter_id INTEGER, description TEXT, client_contact_guid INTEGER);
CREATE TABLE esq.inbox (" + Guid + @", matter_guid INTEGER, email_from TEXT, email_msg_guid TEXT, io TEXT, profile_id TEXT,
  email_date INTEGER, status TEXT, dtg INTEGER, attachments TEXT, email_subject TEXT, email_read TEXT,
  usr_email_guid INTEGER, email_bcc TEXT, email_hash TEXT, email_to TEXT, email_cc TEXT, inbox_name TEXT, "
            + string.Join(", ", Enumerable.Range(1, 16).Select(i => "email_body" + i + " TEXT")) + @");
CREATE TABLE esq.email_iris (" + Guid + @", inbox_guid INTEGER, email_msg_guid TEXT, staff_guid INTEGER);
CREATE TABLE esq.msg (" + Guid + @", organization_guid INTEGER, division_guid INTEGER, room_id TEXT, from_staff_guid INTEGER,
  priority TEXT, link_guid INTEGER, link_table TEXT, staff_guid_list TEXT, msg TEXT, msg_read TEXT, dtg INTEGER,
  dtg_offset INTEGER);
CREATE TABLE esq.staff (" + Guid + @", user_name TEXT, password TEXT, staff_name TEXT, opts TEXT, calendar_guid INTEGER,
  email_guid INTEGER, billable_complete TEXT);
CREATE TABLE esq.sync (" + Guid + @", type TEXT, action TEXT, link_table TEXT, link_guid INTEGER, staff_guid INTEGER, dtg INTEGER);
CREATE TABLE esq.record_type (" + Guid + @", name TEXT, category TEXT, parent_guid INTEGER);
CREATE TABLE esq.template (" + Guid + @", name TEXT, template_type TEXT, subject TEXT, htmlbody TEXT);
";
    }
}
