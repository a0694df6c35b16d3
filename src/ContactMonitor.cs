/*
 * Mirrors Outlook contact events to a remote contact store reached through HdxDataBus2 queries. An
 * added contact is uploaded as an "I" query on esq.ContactForm. Its GUID comes back through
 * processAddContactResp into the static _contactGuid, and its e-mail, phone and address child rows
 * are then inserted under that GUID. A changed contact is sent as a "U" query, its child rows are
 * deleted and all of them are inserted again. A contact moved to Deleted Items or removed outright
 * is deleted remotely, unless a matter query finds it in use. Two user properties on the Outlook
 * item, BrimeviaContactGUID and Sync, link it to its remote record and record whether it is
 * synchronised, and the last added and changed EntryIDs stop the add-in from reacting to its own
 * saves.
 */
using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Collections;

namespace GaldeBex
{
    public partial class ContactMonitor
    {
        private Outlook.Explorer _explorer = null;

        private List<string> _folderPaths = null;
        private List<Outlook.MAPIFolder> _contactFolders;
        private List<Outlook.Items> _contactItems;
        /// <summary>
        /// Matched by EntryID in IsDeletedItemsFolder, so it must be set before any contact move is
        /// handled.
        /// </summary>
        private Outlook.MAPIFolder _deletedItemsFolder = null;

        /// <summary>
        /// EntryID of the contact most recently added or uploaded. ContactItems_ItemChange compares
        /// against it to recognise the change event raised by the add-in's own Save. It is static,
        /// so every instance and the static upload methods share it.
        /// </summary>
        static private string _lastAddedContactID = null;
        /// <summary>
        /// EntryID of the contact whose Sync flag UpdateContact last set and saved. Like
        /// _lastAddedContactID, it lets the follow-up change event be skipped. UpdateContact resets
        /// it to null when the flag was already true.
        /// </summary>
        static private string _lastChangedContactID = null;
        /// <summary>
        /// Carries the GUID from processAddContactResp back to UploadContact. The callback resets
        /// it to null first, so a failed or empty response leaves null rather than the previous
        /// contact's GUID.
        /// </summary>
        static private string _contactGuid = null;
        private int count = 0;
        /// <summary>
        /// Set to true only by checkAssociatedMatterResp and read by DeleteContact, which resets it
        /// to false before refusing a delete. A failed query leaves it unchanged.
        /// </summary>
        static private bool _hasAssociatedMatter = false;


        /// <summary>
        /// Exposes the shared static field, so reading or writing through any instance affects all
        /// instances and the event handlers.
        /// </summary>
        public string LastAddedContactID
        {
            get { return ContactMonitor._lastAddedContactID; }
            set { ContactMonitor._lastAddedContactID = value; }
        }

        public int Count
        {
            get { return count; }
            set { count = value; }
        }

        private void HookupDefaultContactEvents(Outlook.NameSpace aSession)
        {
            // Only the default Contacts folder of the session is hooked here. Other contact
            // folders get hooked when the user switches to them in Explorer_BeforeFolderSwitch.
            Outlook.MAPIFolder aContactFolder = aSession.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts) as Outlook.MAPIFolder;
            if (aContactFolder != null)
            {
                // hookup the event and filter
                HookupContactEvents(aContactFolder);
            }
        }

        private void Explorer_BeforeFolderSwitch(object aNewFolder, ref bool Cancel)
        {
            // The new folder can be something other than a MAPIFolder, in which case the cast
            // gives null and nothing is hooked.
            Outlook.MAPIFolder aMAPIFolder = aNewFolder as Outlook.MAPIFolder;
            if (aMAPIFolder != null)
            {
                // Only folders whose default item type is contact are hooked. A mail or calendar
                // folder switch is ignored.
                if (aMAPIFolder.DefaultItemType == Outlook.OlItemType.olContactItem)
                {
                    // hookup the event
                    HookupContactEvents(aMAPIFolder);
                }
            }
        }

        private void ContactItems_ItemAdd(object anItem)
        {
            // Items.ItemAdd passes a plain object. Non-contact items such as distribution lists
            // fail the cast and are skipped.
            Outlook.ContactItem aContactItem = anItem as Outlook.ContactItem;
            if (aContactItem != null)
            {
                try
                {
                    // Recorded before anything else, so the ItemChange raised when UploadContact
                    // saves this item can be recognised as the add-in's own change.
                    _lastAddedContactID = aContactItem.EntryID;

                    // Add contact to ESQ
                    if (HdxAddInConfig.UploadContact)
                    {
                        string contactGuid;
                        bool synced;
                        // A contact that already carries Sync = true is treated as synchronised
                        // and not uploaded again.
                        CheckMilaNixInfo(aContactItem, out contactGuid, out synced);
                        if (synced) return;

                        // Contacts whose GUID ThisAddIn.ContactSynchronizedFromBrimevia reports
                        // are skipped, so records that arrived from the remote side are not pushed
                        // straight back.
                        if (!string.IsNullOrEmpty(contactGuid) &&
                            ThisAddIn.ContactSynchronizedFromBrimevia(contactGuid))
                        {
                            return;
                        }

                        // UploadContact itself switches to UpdateContact when the item already has
                        // a non-empty GUID. So a contact with a GUID but Sync false is updated
                        // rather than inserted twice.
                        UploadContact(aContactItem);
                    }
                }
                finally
                {
                    // Releases the runtime callable wrapper for this item as soon as handling
                    // ends, whether the upload returned early, succeeded or threw.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(aContactItem);
                    aContactItem = null;
                }
            }
        }

        private void ContactItems_ItemChange(object anItem)
        {
            Outlook.ContactItem aContactItem = anItem as Outlook.ContactItem;
            if (aContactItem != null)
            {
                try
                {
                    string contactGuid;
                    bool synced;
                    // Read before the busy check so the property lookups happen once, and reused
                    // by the branches below.
                    CheckMilaNixInfo(aContactItem, out contactGuid, out synced);
                    // While InitSyncTask.Busy is true every change is ignored, so edits made
                    // during that task are not sent one by one.
                    if (InitSyncTask.Busy)
                        return;

                    // Change contact in ESQ
                    if (HdxAddInConfig.UploadContact && contactGuid != null && contactGuid.Length > 0)
                    {
                        if (!string.IsNullOrEmpty(contactGuid) &&
                            ThisAddIn.ContactSynchronizedFromBrimevia(contactGuid))
                        {
                            return;
                        }
                        // A match means this change event comes from the add-in's own Save in
                        // UploadContact or UpdateContact. With Sync true, both IDs are cleared and
                        // nothing is sent, which prevents an update loop. With Sync false and a
                        // matching ID, nothing is sent either.
                        if (aContactItem.EntryID == _lastChangedContactID ||
                            aContactItem.EntryID == _lastAddedContactID)
                        {
                            if (synced)
                            {
                                _lastAddedContactID = null;
                                _lastChangedContactID = null;
                                return;
                            }
                        }
                        else
                        {
                            // Any other change with a GUID is a user edit, so the whole contact is
                            // re-sent and its child rows rebuilt.
                            UpdateContact(aContactItem);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // The empty catch above means failures in the update are dropped silently, but
                    // the COM reference is still released here.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(aContactItem);
                    aContactItem = null;
                }
                
            }
        }

        private void Contact_BeforeItemMove(object anItem, Outlook.MAPIFolder aMoveToFolder, ref bool Cancel)
        {
            // Only contact items are checked. Other item types move without any remote call.
            Outlook.ContactItem aContactItem = anItem as Outlook.ContactItem;
            if (aContactItem != null)
            {
                // Outlook passes a null target folder when an item is deleted permanently, so both
                // a hard delete and a move into Deleted Items count as a delete. A move to any
                // other folder keeps the remote record.
                try
                {
                    // Only a delete removes the contact in MilaNix; a move to another folder keeps it.
                    if ((aMoveToFolder == null || IsDeletedItemsFolder(aMoveToFolder)) && !DeleteContact(aContactItem))
                    {
                        // DeleteContact returns false only when the contact still has associated
                        // matters, and cancelling stops Outlook from deleting the item too. An
                        // exception shows a message but does not cancel, so Outlook still deletes
                        // it.
                        Cancel = true;
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error deleting contacts in MilaNix\n" + e.Message);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(aContactItem);
                    aContactItem = null;
                }
            }        
        }

        private bool IsUsersContact(Outlook.MAPIFolder aFolder)
        {
            // A contact folder counts as the user's own when it belongs to a store. The same rule
            // is applied to a contact's parent in IsOwner.
            return aFolder.Store != null;
        }

        private bool IsDeletedItemsFolder(Outlook.MAPIFolder aFolder)
        {
            // Folders are compared by EntryID rather than by reference, since two COM wrappers for
            // the same folder need not be the same object.
            return aFolder.EntryID == _deletedItemsFolder.EntryID;
        }

        //
        // Whether a contact is in user's contact list or not
        //
        public static bool IsOwner(Outlook.ContactItem aContact)
        {
            bool result = false;
            // Parent can be something other than a MAPIFolder, in which case the contact is
            // reported as not owned.
            if (aContact.Parent is Outlook.MAPIFolder)
                result = (aContact.Parent as Outlook.MAPIFolder).Store != null;
            return result;
        }

        public static void UploadContact(Outlook.ContactItem contact)
        {
            // The stored GUID is cleaned so that only ASCII letters, digits and hyphens remain.
            // For example "{ab12-cd}" becomes "ab12-cd", and a value that cleans to empty is
            // treated as missing.
            string origGuid = null;
            if (contact.UserProperties["BrimeviaContactGUID"] != null)
                origGuid = contact.UserProperties["BrimeviaContactGUID"].Value as String;
            if (origGuid != null)
                origGuid = System.Text.RegularExpressions.Regex.Replace(origGuid, "[^0-9A-Za-z-]", "");
            // A contact that already has a GUID is updated instead of inserted, so calling this
            // twice does not create a duplicate remote record. UpdateContact calls back here only
            // when the GUID is missing, so the two never loop.
            if (origGuid != null && origGuid.Length > 0)
            {
                UpdateContact(contact);
                return;
            }

            string firstName = contact.FirstName;
            string middleName = contact.MiddleName;
            string lastName = contact.LastName;
            string website = contact.WebPage;
            string companyName = contact.CompanyName;
            string description = contact.Body;
            string assistantName = contact.AssistantName;
            string assistantNumber = contact.AssistantTelephoneNumber;
            string hobby = contact.Hobby;
            string imAddress = contact.IMAddress;

            // Name, website and company default to empty so the Replace calls in the query below
            // never meet null.
            if (firstName == null) firstName = "";
            if (middleName == null) middleName = "";
            if (lastName == null) lastName = "";
            if (website == null) website = "";
            if (companyName == null) companyName = "";
            // Because website was defaulted to empty just above, this condition always holds when
            // the body is null. Description is therefore never null afterwards. Each extra field
            // is appended on its own line, e.g. a null body with hobby "chess" gives "\nHobby:
            // chess".
            if (description == null && (assistantName != null || assistantNumber != null || hobby != null || website != null || imAddress != null)) description = "";
            if (assistantName != null) description += "\nAssistant Name: " + assistantName;
            if (assistantNumber != null) description += "\nAssistant Phone: " + assistantNumber;
            if (hobby != null) description += "\nHobby: " + hobby;
            if (website != null && website.Length > 0) description += "\nWebsite: " + website;
            if (imAddress != null) description += "\nIM: " + imAddress;

            string homePhone = contact.HomeTelephoneNumber;
            string home2Phone = contact.Home2TelephoneNumber;
            string cellPhone = contact.MobileTelephoneNumber;
            string businessPhone = contact.BusinessTelephoneNumber;
            string business2Phone = contact.Business2TelephoneNumber;
            string homeFax = contact.HomeFaxNumber;
            string businessFax = contact.BusinessFaxNumber;
            string primaryPhone = contact.PrimaryTelephoneNumber;
            string otherPhone = contact.OtherTelephoneNumber;

            string email1 = contact.Email1Address;
            string email2 = contact.Email2Address;
            string email3 = contact.Email3Address;

            // An Email1 with no "@" after its first character is taken as an address-book entry.
            // It is resolved to the Exchange user's primary SMTP address, or to the entry's own
            // address. If the result still has no "@", or the lookup throws, the address is
            // dropped.
            if (email1 != null && email1.IndexOf("@") <= 0)
            {
                try
                {
                    Outlook.Recipient recipient = ThisAddIn.thisApp.Session.CreateRecipient(email1);
                    Outlook.ExchangeUser exUser = recipient.AddressEntry.GetExchangeUser();

                    if (exUser != null)
                        email1 = exUser.PrimarySmtpAddress;
                    else
                        email1 = recipient.AddressEntry.Address;

                    if (email1.IndexOf("@") <= 0)
                        email1 = null;
                }
                catch
                {
                    email1 = null;
                }
            }
            // Email2 and Email3 are not resolved. Without a usable "@" they are simply dropped.
            if (email2 != null && email2.IndexOf("@") <= 0)
                email2 = null;
            if (email3 != null && email3.IndexOf("@") <= 0)
                email3 = null;
            
            String homeAddress = contact.HomeAddressStreet;
            String homeCity = contact.HomeAddressCity;
            String homeState = contact.HomeAddressState;
            String homeZip = contact.HomeAddressPostalCode;
            String homeCountry = contact.HomeAddressCountry;
            String businessAddress = contact.BusinessAddressStreet;
            String businessCity = contact.BusinessAddressCity;
            String businessState = contact.BusinessAddressState;
            String businessZip = contact.BusinessAddressPostalCode;
            String businessCountry = contact.BusinessAddressCountry;
            String otherAddress = contact.OtherAddressStreet;
            String otherCity = contact.OtherAddressCity;
            String otherState = contact.OtherAddressState;
            String otherZip = contact.OtherAddressPostalCode;
            String otherCountry = contact.OtherAddressCountry;

            // Private and confidential Outlook sensitivities both map to "Y", and every other
            // level maps to "N".
            string sensitivity = "N";
            if (contact.Sensitivity == Outlook.OlSensitivity.olPrivate ||
                contact.Sensitivity == Outlook.OlSensitivity.olConfidential)
                sensitivity = "Y";

            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.ContactForm";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddContactResp);
            // Fields are joined as ";name=value" pairs, so free-text values have single quotes
            // doubled, and description also has ";" turned into ",". Website and description also
            // have "&" replaced by a space. The EntryID goes in as import_guid, linking the remote
            // record to the Outlook item.
            aDataBus.SendQuery(aDataBus.ServiceName, "I",
              ";esq.contact.staff_guid=" + HdxAddInConfig.StaffGUID +
              ";esq.contact.record_type_guid=" + HdxAddInConfig.GeneralContactGUID +
              ";esq.contact.dtg=" + Utils.GetTimeInMilseconds(DateTime.Now) +
              ";esq.contact.first_name=" + firstName.Replace("'", "''") +
              ";esq.contact.middle_name=" + middleName.Replace("'", "''") +
              ";esq.contact.last_name=" + lastName.Replace("'", "''") +
              ";esq.contact.import_guid=" + contact.EntryID +
              ";esq.contact.private=" + sensitivity +
              ";esq.contact.website=" + website.Replace("'", "''").Replace("&", " ") +
              ";esq.contact.invoice_name=" + companyName.Replace("'", "''") +
              ";esq.contact.description=" + description.Replace("'", "''").Replace("&", " ").Replace(";", ","),
              "esq.contact.guid",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );

            // The GUID is taken from _contactGuid as set by processAddContactResp. If it is null
            // or empty here, no e-mails, phones or addresses are sent, and AddMilaNixInfo stores
            // Sync as false.
            string contactGuid = _contactGuid;
            if (contactGuid != null &&
                contactGuid.Length > 0)
            {
                //
                // upload email addresses
                //
                if (email1 != null && email1.Length > 0)
                    UploadEmailAddr(contactGuid, email1, AddressType.Home, true);
                if (email2 != null && email2.Length > 0)
                    UploadEmailAddr(contactGuid, email2, AddressType.Work, false);
                if (email3 != null && email3.Length > 0)
                    UploadEmailAddr(contactGuid, email3, AddressType.Other, false);

                //
                // upload phone numbers
                //
                bool uploadPrimaryPhone = true;
                // Each typed number is compared with PrimaryTelephoneNumber, and a match is
                // flagged primary. For example, home "555 1000" with primary "555 1000" sends home
                // with "Y" and suppresses the separate primary upload. If two fields equal the
                // primary, both are flagged "Y".
                if (homePhone != null && homePhone.Length > 0)
                {
                    if (homePhone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, homePhone, AddressType.Home, true);
                    }
                    else UploadPhoneNbr(contactGuid, homePhone, AddressType.Home, false);
                }
                if (home2Phone != null && home2Phone.Length > 0)
                {
                    if (home2Phone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, home2Phone, AddressType.Home, true);
                    }
                    else UploadPhoneNbr(contactGuid, home2Phone, AddressType.Home, false);
                }
                if (cellPhone != null && cellPhone.Length > 0)
                {
                    if (cellPhone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, cellPhone, AddressType.Cell, true);
                    }
                    else UploadPhoneNbr(contactGuid, cellPhone, AddressType.Cell, false);
                }
                if (businessPhone != null && businessPhone.Length > 0)
                {
                    if (businessPhone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, businessPhone, AddressType.Work, true);
                    }
                    else UploadPhoneNbr(contactGuid, businessPhone, AddressType.Work, false);
                }
                if (business2Phone != null && business2Phone.Length > 0)
                {
                    if (business2Phone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, business2Phone, AddressType.Work, true);
                    }
                    else UploadPhoneNbr(contactGuid, business2Phone, AddressType.Work, false);
                }
                if (homeFax != null && homeFax.Length > 0)
                {
                    if (homeFax == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, homeFax, AddressType.Fax, true);
                    }
                    else UploadPhoneNbr(contactGuid, homeFax, AddressType.Fax, false);
                }
                if (businessFax != null && businessFax.Length > 0)
                {
                    if (businessFax == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, businessFax, AddressType.Fax, true);
                    }
                    else UploadPhoneNbr(contactGuid, businessFax, AddressType.Fax, false);
                }
                if (otherPhone != null && otherPhone.Length > 0)
                {
                    if (otherPhone == primaryPhone)
                    {
                        uploadPrimaryPhone = false;
                        UploadPhoneNbr(contactGuid, otherPhone, AddressType.Other, true);
                    }
                    else UploadPhoneNbr(contactGuid, otherPhone, AddressType.Other, false);
                }
                // A primary number that matched none of the typed fields is still sent, as type
                // Other with the primary flag.
                if (uploadPrimaryPhone && primaryPhone != null && primaryPhone.Length > 0)
                {
                    UploadPhoneNbr(contactGuid, primaryPhone, AddressType.Other, true);
                }

                //
                // upload addresses
                //
                if (contact.HomeAddress != null && contact.HomeAddress.Trim().Length > 0)
                {
                    // Home is marked primary when it is the mailing address or when no mailing
                    // address is set. Business and other are marked primary only when they equal
                    // the mailing address exactly.
                    if (contact.MailingAddress == null || contact.MailingAddress == contact.HomeAddress)
                        UploadAddress(contactGuid, homeAddress, homeCity, homeState, homeZip, homeCountry, AddressType.Home, true);
                    else
                        UploadAddress(contactGuid, homeAddress, homeCity, homeState, homeZip, homeCountry, AddressType.Home, false);
                }
                if (contact.BusinessAddress != null && contact.BusinessAddress.Trim().Length > 0)
                {
                    if (contact.MailingAddress == contact.BusinessAddress)
                        UploadAddress(contactGuid, businessAddress, businessCity, businessState, businessZip, businessCountry, AddressType.Work, true);
                    else
                        UploadAddress(contactGuid, businessAddress, businessCity, businessState, businessZip, businessCountry, AddressType.Work, false);
                }
                if (contact.OtherAddress != null && contact.OtherAddress.Trim().Length > 0)
                {
                    if (contact.MailingAddress == contact.OtherAddress)
                        UploadAddress(contactGuid, otherAddress, otherCity, otherState, otherZip, otherCountry, AddressType.Other, true);
                    else
                        UploadAddress(contactGuid, otherAddress, otherCity, otherState, otherZip, otherCountry, AddressType.Other, false);
                }
            }

            // The GUID and Sync properties are written even when the GUID is null. In that case
            // Sync is false, so the next upload attempt inserts again.
            AddMilaNixInfo(contact, contactGuid);
            // Set before Save because Save raises the folder's change event.
            // ContactItems_ItemChange then finds this ID with Sync true and skips the update.
            _lastAddedContactID = contact.EntryID;
            contact.Save();
        }

        private static void processAddContactResp(HdxDataBus2 databus)
        {
            // Cleared before checking the response so that an error or an empty record set leaves
            // UploadContact with null, not a stale GUID.
            _contactGuid = null;
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }

            Hashtable[] aRecordSet = databus.HdxRecordSet;
            // Only the first record's GUID is used, and the loop exits after one pass. An empty
            // record set leaves the GUID null.
            for (int i = 0; i < aRecordSet.Length; i++)
            {
                _contactGuid = (string)aRecordSet[i]["esq.contact.guid"];
                break;
            }
        }

        /// <summary>
        /// Inserts one e-mail row linked to the contact's GUID. The type enum's name is sent as the
        /// contact type, and ";" in the address becomes "," so it cannot split the field list.
        /// </summary>
        private static void UploadEmailAddr(string contactGuid, string email, AddressType type, bool isPrimary)
        {
            string strIsPrimary = "N";
            if (isPrimary) strIsPrimary = "Y";
            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.EmailTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddEmailAddrResp);
            aDataBus.SendQuery(aDataBus.ServiceName, "I",
              ";esq.email.contact_guid=" + contactGuid +
              ";esq.email.isprimary=" + strIsPrimary +
              ";esq.email.contact_type=" + type.ToString() +
              ";esq.email.email_address=" + email.Replace("'", "''").Replace(";", ","),
              "esq.email.guid",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );
        }

        /// <summary>
        /// Only reports a failure. Nothing is retried and the caller is not told.
        /// </summary>
        private static void processAddEmailAddrResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        private static void UploadPhoneNbr(string contactGuid, string phone, AddressType type, bool isPrimary)
        {
            string strIsPrimary = "N";
            if (isPrimary) strIsPrimary = "Y";
            string ext = null;
            // Only a lowercase "x" after the first character splits off an extension. For example
            // "555-1234x89" gives ext "89" and phone "555-1234", which then becomes "5551234".
            int extPos = phone.IndexOf("x");
            if (extPos > 0)
            {
                ext = phone.Substring(extPos + 1);
                phone = phone.Substring(0, extPos);
            }
            // Every non-digit is stripped, so "(555) 123-4567" is sent as "5551234567".
            phone = System.Text.RegularExpressions.Regex.Replace(phone, "[^0-9]", "");
            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.PhoneTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddPhoneNbrResp);
            // With AddressType.Missing the contact_type field is left out entirely. When ext is
            // null, string concatenation sends an empty "ext=" value.
            if (type != AddressType.Missing)
                aDataBus.SendQuery(aDataBus.ServiceName, "I",
                  ";esq.phone.contact_guid=" + contactGuid +
                  ";esq.phone.isprimary=" + strIsPrimary +
                  ";esq.phone.contact_type=" + type.ToString() +
                  ";esq.phone.phone=" + phone +
                  ";esq.phone.ext=" + ext,
                  "esq.phone.guid",
                  aDataBus.CallbackMethod,
                  HdxAddInConfig.DebugFlag, 1
                );
            else
                aDataBus.SendQuery(aDataBus.ServiceName, "I",
                  ";esq.phone.contact_guid=" + contactGuid +
                  ";esq.phone.isprimary=" + strIsPrimary +
                  ";esq.phone.phone=" + phone +
                  ";esq.phone.ext=" + ext,
                  "esq.phone.guid",
                  aDataBus.CallbackMethod,
                  HdxAddInConfig.DebugFlag, 1
                );
        }

        /// <summary>
        /// Only shows the server error. The phone row is not retried.
        /// </summary>
        private static void processAddPhoneNbrResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        private static void UploadAddress(string contactGuid, string addr1, string city, string state,
            string zip, string country, AddressType type, bool isPrimary)
        {
            string strIsPrimary = "N";
            if (isPrimary) strIsPrimary = "Y";
            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.AddressTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processAddAddressResp);
            // Null address parts become empty strings before escaping. Quotes are doubled and ";"
            // becomes "," so each value stays inside its own field.
            aDataBus.SendQuery(aDataBus.ServiceName, "I",
              ";esq.address.contact_guid=" + contactGuid +
              ";esq.address.isprimary=" + strIsPrimary +
              ";esq.address.contact_type=" + type.ToString() +
              ";esq.address.address=" + (addr1 ?? "").Replace("'", "''").Replace(";", ",") +
              ";esq.address.city=" + (city ?? "").Replace("'", "''").Replace(";", ",") +
              ";esq.address.state=" + (state ?? "").Replace("'", "''").Replace(";", ",") +
              ";esq.address.zip=" + (zip ?? "").Replace("'", "''").Replace(";", ",") +
              ";esq.address.country=" + (country ?? "").Replace("'", "''").Replace(";", ","),
              "esq.address.guid",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );
        }

        /// <summary>
        /// Only reports a failure. Other rows sent for the same contact are not affected.
        /// </summary>
        private static void processAddAddressResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Returns false only when the contact has associated matters, which makes the move handler
        /// cancel the Outlook delete. A contact without a stored GUID has no remote record, so it
        /// returns true without any query.
        /// </summary>
        private static bool DeleteContact(Outlook.ContactItem contact)
        {
            string origGuid = null;
            if (contact.UserProperties["BrimeviaContactGUID"] != null)
                origGuid = contact.UserProperties["BrimeviaContactGUID"].Value as String;
            if (origGuid != null)
                origGuid = System.Text.RegularExpressions.Regex.Replace(origGuid, "[^0-9A-Za-z-]", "");
            if (origGuid != null && origGuid.Length > 0)
            {
                // The result comes back through checkAssociatedMatterResp setting the shared
                // _hasAssociatedMatter flag, which is read right after the call.
                CheckAssociatedMatters(origGuid);
                if (_hasAssociatedMatter)
                {
                    // The flag is reset before refusing, so the next delete starts from false.
                    _hasAssociatedMatter = false;
                    MessageBox.Show("Cannot delete this contact.\n" + contact.FullName +
                        " has associated matters in MilaNix.", "Warning",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                // Child e-mail, phone and address rows are removed before the contact row itself.
                DeleteChildRecords(origGuid);

                HdxDataBus2 aDataBus = new HdxDataBus2();
                aDataBus.ServiceName = "esq.ContactForm";
                aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeleteContactResp);
                // The "D" query selects rows with a where= clause on the cleaned GUID rather than
                // field values.
                aDataBus.SendQuery(aDataBus.ServiceName, "D",
                  "where=esq.contact.guid=" + origGuid,
                  " ",
                  aDataBus.CallbackMethod,
                  HdxAddInConfig.DebugFlag, 1
                );
            }
            return true;
        }

        /// <summary>
        /// Only reports a failure. The Outlook delete has already been allowed by this point.
        /// </summary>
        private static void processDeleteContactResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Deletes every e-mail, phone and address row for one contact GUID. The GUID is cleaned
        /// again here, and a GUID that cleans to empty sends nothing, so a blank where clause is
        /// never issued.
        /// </summary>
        private static void DeleteChildRecords(string contactGUID)
        {
            if (contactGUID != null)
                contactGUID = System.Text.RegularExpressions.Regex.Replace(contactGUID, "[^0-9A-Za-z-]", "");
            if (string.IsNullOrEmpty(contactGUID))
                return;
            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.EmailTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeleteEmailAddrResp);
            aDataBus.SendQuery(aDataBus.ServiceName, "D",
              "where=esq.email.contact_guid=" + contactGUID,
              " ",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );

            // A fresh HdxDataBus2 is created for each table, so each delete has its own service
            // name and callback.
            aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.PhoneTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeletePhoneResp);
            aDataBus.SendQuery(aDataBus.ServiceName, "D",
              "where=esq.phone.contact_guid=" + contactGUID,
              " ",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );

            aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.AddressTable";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processDeleteAddressResp);
            aDataBus.SendQuery(aDataBus.ServiceName, "D",
              "where=esq.address.contact_guid=" + contactGUID,
              " ",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 1
            );
        }

        /// <summary>
        /// Only reports a failure, and the other deletes still go ahead.
        /// </summary>
        private static void processDeleteEmailAddrResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Only reports a failure of the phone-row delete.
        /// </summary>
        private static void processDeletePhoneResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Only reports a failure of the address-row delete.
        /// </summary>
        private static void processDeleteAddressResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Runs an "R" query for the GUID as either a matter's client contact or an entry in
        /// esq.contact_list. The two selects are joined with UNION, so any row from either table
        /// counts as in use.
        /// </summary>
        private static void CheckAssociatedMatters(string contactGuid)
        {
            if (contactGuid != null)
                contactGuid = System.Text.RegularExpressions.Regex.Replace(contactGuid, "[^0-9A-Za-z-]", "");
            HdxDataBus2 aDataBus = new HdxDataBus2();
            aDataBus.ServiceName = "esq.MatterForm";
            aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(checkAssociatedMatterResp);
            // The last argument here is 5, while every other query in this class passes 1.
            aDataBus.SendQuery(aDataBus.ServiceName, "R",
              "sql=SELECT esq.matter.client_contact_guid FROM esq.matter " + 
              "WHERE esq.matter.client_contact_guid=" + contactGuid + " UNION "
            + "SELECT esq.contact_list.contact_guid FROM esq.contact_list "
            + "WHERE esq.contact_list.contact_guid=" + contactGuid,
              "",
              aDataBus.CallbackMethod,
              HdxAddInConfig.DebugFlag, 5
            );
        }

        private static void checkAssociatedMatterResp(HdxDataBus2 databus)
        {
            // On error the flag is left as it was, so DeleteContact does not block the delete.
            if (databus.ErrorMsg != null)
            {
                return;
            }

            // Any returned row, from either side of the union, marks the contact as having
            // associated matters.
            if (databus.HdxRecordSet.Length >= 1)
                _hasAssociatedMatter = true;
        }

        /// <summary>
        /// With a stored GUID, the contact row is updated and all child rows are replaced. Without
        /// one, the call is handed to UploadContact. Any exception is shown to the user and not
        /// rethrown, so event handlers calling this keep running.
        /// </summary>
        public static void UpdateContact(Outlook.ContactItem contact)
        {
            try
            {
                string origGuid = null;
                if (contact.UserProperties["BrimeviaContactGUID"] != null)
                    origGuid = contact.UserProperties["BrimeviaContactGUID"].Value as String;
                if (origGuid != null)
                    origGuid = System.Text.RegularExpressions.Regex.Replace(origGuid, "[^0-9A-Za-z-]", "");
                if (origGuid != null && origGuid.Length > 0)
                {
                    string firstName = contact.FirstName;
                    string middleName = contact.MiddleName;
                    string lastName = contact.LastName;
                    string website = contact.WebPage;
                    string companyName = contact.CompanyName;
                    string description = contact.Body;
                    string assistantName = contact.AssistantName;
                    string assistantNumber = contact.AssistantTelephoneNumber;
                    string hobby = contact.Hobby;
                    string imAddress = contact.IMAddress;

                    if (firstName == null) firstName = "";
                    if (middleName == null) middleName = "";
                    if (lastName == null) lastName = "";
                    if (website == null) website = "";
                    if (companyName == null) companyName = "";
                    // As in UploadContact, website is already non-null here, so a null body always
                    // becomes empty and the extra fields are appended one per line.
                    if (description == null && (assistantName != null || assistantNumber != null || hobby != null || website != null || imAddress != null)) description = "";
                    if (assistantName != null) description += "\nAssistant Name: " + assistantName;
                    if (assistantNumber != null) description += "\nAssistant Phone: " + assistantNumber;
                    if (hobby != null) description += "\nHobby: " + hobby;
                    if (website != null && website.Length > 0) description += "\nWebsite: " + website;
                    if (imAddress != null) description += "\nIM: " + imAddress;

                    string homePhone = contact.HomeTelephoneNumber;
                    string home2Phone = contact.Home2TelephoneNumber;
                    string cellPhone = contact.MobileTelephoneNumber;
                    string businessPhone = contact.BusinessTelephoneNumber;
                    string business2Phone = contact.Business2TelephoneNumber;
                    string homeFax = contact.HomeFaxNumber;
                    string businessFax = contact.BusinessFaxNumber;
                    string primaryPhone = contact.PrimaryTelephoneNumber;
                    string otherPhone = contact.OtherTelephoneNumber;

                    string email1 = contact.Email1Address;
                    string email2 = contact.Email2Address;
                    string email3 = contact.Email3Address;


                    // The same Email1 resolution as in UploadContact. A non-SMTP entry is resolved
                    // through the session, and anything still without "@" is dropped.
                    if (email1 != null && email1.IndexOf("@") <= 0)
                    {
                        try
                        {
                            Outlook.Recipient recipient = ThisAddIn.thisApp.Session.CreateRecipient(email1);
                            Outlook.ExchangeUser exUser = recipient.AddressEntry.GetExchangeUser();

                            if (exUser != null)
                                email1 = exUser.PrimarySmtpAddress;
                            else
                                email1 = recipient.AddressEntry.Address;

                            if (email1.IndexOf("@") <= 0)
                                email1 = null;
                        }
                        catch
                        {
                            email1 = null;
                        }
                    }
                    if (email2 != null && email2.IndexOf("@") <= 0)
                        email2 = null;
                    if (email3 != null && email3.IndexOf("@") <= 0)
                        email3 = null;
   
                    String homeAddress = contact.HomeAddressStreet;
                    String homeCity = contact.HomeAddressCity;
                    String homeState = contact.HomeAddressState;
                    String homeZip = contact.HomeAddressPostalCode;
                    String homeCountry = contact.HomeAddressCountry;
                    String businessAddress = contact.BusinessAddressStreet;
                    String businessCity = contact.BusinessAddressCity;
                    String businessState = contact.BusinessAddressState;
                    String businessZip = contact.BusinessAddressPostalCode;
                    String businessCountry = contact.BusinessAddressCountry;
                    String otherAddress = contact.OtherAddressStreet;
                    String otherCity = contact.OtherAddressCity;
                    String otherState = contact.OtherAddressState;
                    String otherZip = contact.OtherAddressPostalCode;
                    String otherCountry = contact.OtherAddressCountry;

                    string sensitivity = "N";
                    if (contact.Sensitivity == Outlook.OlSensitivity.olPrivate ||
                        contact.Sensitivity == Outlook.OlSensitivity.olConfidential)
                        sensitivity = "Y";

                    HdxDataBus2 aDataBus = new HdxDataBus2();
                    aDataBus.ServiceName = "esq.ContactForm";
                    aDataBus.CallbackMethod = new HdxDataBus2.ResponseHandler(processUpdateContactResp);
                    // Unlike the insert, the update omits staff, record type and timestamp fields.
                    // The target row is chosen by a trailing ";where=esq.contact.guid=" pair
                    // inside the same field string.
                    aDataBus.SendQuery(aDataBus.ServiceName, "U",
                      ";esq.contact.first_name=" + firstName.Replace("'", "''") +
                      ";esq.contact.middle_name=" + middleName.Replace("'", "''") +
                      ";esq.contact.last_name=" + lastName.Replace("'", "''") +
                      ";esq.contact.import_guid=" + contact.EntryID +
                      ";esq.contact.private=" + sensitivity +
                      ";esq.contact.website=" + website.Replace("'", "''").Replace("&", " ") +
                      ";esq.contact.invoice_name=" + companyName.Replace("'", "''") +
                      ";esq.contact.description=" + description.Replace("'", "''").Replace("&", " ").Replace(";", ",") +
                      ";where=esq.contact.guid=" + origGuid,
                      " ",
                      aDataBus.CallbackMethod,
                      HdxAddInConfig.DebugFlag, 1
                    );

                    // Child rows are not compared. They are all deleted and then re-inserted from
                    // the current Outlook values below, so a field cleared in Outlook disappears
                    // remotely.
                    DeleteChildRecords(origGuid);
                    //
                    // upload email addresses
                    //
                    if (email1 != null && email1.Length > 0)
                        UploadEmailAddr(origGuid, email1, AddressType.Home, true);
                    if (email2 != null && email2.Length > 0)
                        UploadEmailAddr(origGuid, email2, AddressType.Work, false);
                    if (email3 != null && email3.Length > 0)
                        UploadEmailAddr(origGuid, email3, AddressType.Other, false);

                    //
                    // upload phone numbers
                    //
                    bool uploadPrimaryPhone = true;
                    // Same primary-number rule as in UploadContact. A field equal to
                    // PrimaryTelephoneNumber is flagged "Y" and suppresses the separate primary
                    // upload.
                    if (homePhone != null && homePhone.Length > 0)
                    {
                        if (homePhone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, homePhone, AddressType.Home, true);
                        }
                        else UploadPhoneNbr(origGuid, homePhone, AddressType.Home, false);
                    }
                    if (home2Phone != null && home2Phone.Length > 0)
                    {
                        if (home2Phone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, home2Phone, AddressType.Home, true);
                        }
                        else UploadPhoneNbr(origGuid, home2Phone, AddressType.Home, false);
                    }
                    if (cellPhone != null && cellPhone.Length > 0)
                    {
                        if (cellPhone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, cellPhone, AddressType.Cell, true);
                        }
                        else UploadPhoneNbr(origGuid, cellPhone, AddressType.Cell, false);
                    }
                    if (businessPhone != null && businessPhone.Length > 0)
                    {
                        if (businessPhone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, businessPhone, AddressType.Work, true);
                        }
                        else UploadPhoneNbr(origGuid, businessPhone, AddressType.Work, false);
                    }
                    if (business2Phone != null && business2Phone.Length > 0)
                    {
                        if (business2Phone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, business2Phone, AddressType.Work, true);
                        }
                        else UploadPhoneNbr(origGuid, business2Phone, AddressType.Work, false);
                    }
                    if (homeFax != null && homeFax.Length > 0)
                    {
                        if (homeFax == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, homeFax, AddressType.Fax, true);
                        }
                        else UploadPhoneNbr(origGuid, homeFax, AddressType.Fax, false);
                    }
                    if (businessFax != null && businessFax.Length > 0)
                    {
                        if (businessFax == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, businessFax, AddressType.Fax, true);
                        }
                        else UploadPhoneNbr(origGuid, businessFax, AddressType.Fax, false);
                    }
                    if (otherPhone != null && otherPhone.Length > 0)
                    {
                        if (otherPhone == primaryPhone)
                        {
                            uploadPrimaryPhone = false;
                            UploadPhoneNbr(origGuid, otherPhone, AddressType.Other, true);
                        }
                        else UploadPhoneNbr(origGuid, otherPhone, AddressType.Other, false);
                    }
                    // A primary number matching no typed field is sent as Other with the primary
                    // flag.
                    if (uploadPrimaryPhone && primaryPhone != null && primaryPhone.Length > 0)
                    {
                        UploadPhoneNbr(origGuid, primaryPhone, AddressType.Other, true);
                    }

                    //
                    // upload addresses
                    //
                    if (contact.HomeAddress != null && contact.HomeAddress.Trim().Length > 0)
                    {
                        // Home counts as primary when it is the mailing address or when no mailing
                        // address is set. The other two need an exact match.
                        if (contact.MailingAddress == null || contact.MailingAddress == contact.HomeAddress)
                            UploadAddress(origGuid, homeAddress, homeCity, homeState, homeZip, homeCountry, AddressType.Home, true);
                        else
                            UploadAddress(origGuid, homeAddress, homeCity, homeState, homeZip, homeCountry, AddressType.Home, false);
                    }
                    if (contact.BusinessAddress != null && contact.BusinessAddress.Trim().Length > 0)
                    {
                        if (contact.MailingAddress == contact.BusinessAddress)
                            UploadAddress(origGuid, businessAddress, businessCity, businessState, businessZip, businessCountry, AddressType.Work, true);
                        else
                            UploadAddress(origGuid, businessAddress, businessCity, businessState, businessZip, businessCountry, AddressType.Work, false);
                    }
                    if (contact.OtherAddress != null && contact.OtherAddress.Trim().Length > 0)
                    {
                        if (contact.MailingAddress == contact.OtherAddress)
                            UploadAddress(origGuid, otherAddress, otherCity, otherState, otherZip, otherCountry, AddressType.Other, true);
                        else
                            UploadAddress(origGuid, otherAddress, otherCity, otherState, otherZip, otherCountry, AddressType.Other, false);
                    }

                    // A missing or false Sync flag is set to true and saved. The EntryID is
                    // recorded so the change event from this Save is skipped in
                    // ContactItems_ItemChange. When the flag was already true nothing is saved,
                    // and the ID is cleared.
                    if (contact.UserProperties["Sync"] == null)
                    {
                        UpdateSyncFlag(contact, true);
                        contact.Save();
                        _lastChangedContactID = contact.EntryID;
                    }
                    else if(contact.UserProperties["Sync"].Value == false)
                    {
                        UpdateSyncFlag(contact, true);
                        contact.Save();
                        _lastChangedContactID = contact.EntryID;
                    }
                    else _lastChangedContactID = null;
                }
                else
                {
                    // A contact without a GUID is inserted as new. UploadContact sends it back
                    // here only when a GUID exists, so the two methods cannot call each other
                    // endlessly.
                    UploadContact(contact);
                }
            }
            catch (Exception e)
            {
                // Catches everything raised above, including COM errors, and shows the exception
                // message.
                MessageBox.Show("Error syncing contacts with MilaNix.\n" +
                "Make sure you have Internet connection and your server is up and running\n" + e.Message);
            }
        }

        /// <summary>
        /// Only reports a failure. The child-row deletes and inserts queued after the update are
        /// not undone.
        /// </summary>
        private static void processUpdateContactResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                MessageBox.Show(databus.ErrorMsg);
                return;
            }
        }

        /// <summary>
        /// Stores the remote GUID as a text user property with its folder field flag set, so it can
        /// be read back by name. Sync is true only when the GUID is non-empty, e.g. a null GUID
        /// after a failed insert stores Sync false.
        /// </summary>
        private static void AddMilaNixInfo(Outlook.ContactItem contact, string contactGuid)
        {
            //Add GUID property
            contact.UserProperties.Add("BrimeviaContactGUID",
                Outlook.OlUserPropertyType.olText, true, Outlook.OlUserPropertyType.olText);
            contact.UserProperties["BrimeviaContactGUID"].Value = contactGuid;

            contact.UserProperties.Add("Sync", Outlook.OlUserPropertyType.olYesNo, true);
            //if client doesn't have internet connection, contactGuid will be null
            if (contactGuid != null && contactGuid.Length>0)
                contact.UserProperties["Sync"].Value = true;
            else contact.UserProperties["Sync"].Value = false;
        }

        /// <summary>
        /// Adds the Sync yes/no property and assigns the given value. Callers must Save the item
        /// afterwards for it to persist.
        /// </summary>
        private static void UpdateSyncFlag(Outlook.ContactItem contact, bool flag)
        {
            contact.UserProperties.Add("Sync", Outlook.OlUserPropertyType.olYesNo, true);
            contact.UserProperties["Sync"].Value = flag;
        }

        /// <summary>
        /// Reads the link properties without changing the item. Either value falls back to its
        /// default, null or false, when its property is absent, and a Sync value that is not a
        /// Boolean also reads as false.
        /// </summary>
        private void CheckMilaNixInfo(Outlook.ContactItem contact, out string contactGuid, out bool synced)
        {
            contactGuid = null;
            synced = false;
            if (contact.UserProperties["BrimeviaContactGUID"] != null)
                contactGuid = contact.UserProperties["BrimeviaContactGUID"].Value as String;
            if (contact.UserProperties["Sync"] != null)
                synced = (contact.UserProperties["Sync"].Value as Boolean?) ?? false;
        }
    }
}
