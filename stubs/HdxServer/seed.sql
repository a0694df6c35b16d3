-- Stand-in for the practice-management server, for this add-in's host and tests: seed data for
-- the start command (HdxServer.exe <port> seed.sql). Log in as demo / demo.
-- Matter references store "&" as "~^", which the add-in shows as "&".
INSERT INTO esq.staff (guid, user_name, password, staff_name, opts, calendar_guid, email_guid, billable_complete)
  VALUES (1, 'demo', 'demo', 'Demo User', '', 1, 1, 'N');

INSERT INTO esq.matter (guid, matter_ref, matter_id, description, client_contact_guid) VALUES
  (1, 'SMITH-001', 1001, 'Smith estate administration', NULL),
  (2, 'JONES-002', 1002, 'Jones v. Brown contract dispute', NULL),
  (3, 'ACME ~^ CO-003', 1003, 'Acme & Co lease renewal', NULL);

INSERT INTO esq.record_type (guid, name, category, parent_guid) VALUES
  (1, 'Meeting', 'event', NULL),
  (2, 'Phone Call', 'event', NULL),
  (3, 'Outlook Event', 'event', NULL),
  (4, 'Read Email', 'event', NULL),
  (5, 'Compose Email', 'event', NULL),
  (6, 'General', 'contact', NULL),
  (7, 'Correspondence', 'document', NULL),
  (8, 'Letter', 'document', 7),
  (9, 'Memo', 'document', 7),
  (10, 'Pleading', 'document', NULL);

INSERT INTO esq.template (guid, name, template_type, subject, htmlbody) VALUES
  (1, 'Matter Update', 'email', 'Update on {matter_ref}', '<p>Matter {matter_ref} ({matter_id}): {description}</p>');
