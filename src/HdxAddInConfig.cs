/*
 * Holds the add-in's settings and the signed-in staff member's server values in static fields, and
 * shows the setup dialog that fills them. On OK the dialog writes its entries to the fields and to
 * the program's appSettings, then calls GetStaffGUID. That method queries the staff table and,
 * only when a staff record comes back, loads the top-level record types and the email templates.
 * Each query hands its reply to a callback that returns early on an error reply and otherwise
 * writes the static fields or the add-in's lists.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Windows.Forms;

namespace GaldeBex
{
    /// <summary>
    /// The setup dialog, and the add-in's settings and the staff member's server values.
    /// </summary>
    public partial class HdxAddInConfig : Form
    {
        #region Settings

        /// <summary>
        /// Connection values stay null until the dialog's OK sets them; when they are not null, the
        /// constructor shows them instead of the appSettings values.
        /// </summary>
        public static string ServerURL;
        public static string Domain;
        public static string UserName;
        public static string UserPassword;
        public static string IrisPassword;

        /// <summary>
        /// These are defaults; nothing in this class reads them from the settings file, and
        /// DebugFlag is passed to each query.
        /// </summary>
        public static bool DebugFlag = false;
        public static bool AutoLink = false;
        public static bool AutoMove = false;
        public static bool IgnoreCompletedEvets = true;
        public static bool CategoryReminderOn = true;
        public static bool CalendarReminderOn = true;
        public static bool ContactReminderOn = true;
        public static bool BillReadEmailEvent = false;
        public static bool BillComposeEmailEvent = false;
        public static int DefaultReadEventDuration = 0;
        public static int DefaultComposeEventDuration = 0;
        public static long LastSyncTimestamp = 0;
        public static bool InitAppointmentSynchronized = false;
        public static bool InitContactSynchronized = false;
        public static bool BrimeviaInitAppointmentSynchronized = false;
        public static bool BrimeviaInitContactSynchronized = false;
        public static bool DownloadAppointment = false;
        public static bool UploadAppointment = true;
        public static bool DownloadContact = false;
        public static bool UploadContact = true;
        public static int DownloadApptCycle = 0;
        public static int DownloadContactCycle = 0;
        /// <summary>
        /// This is read once, when the class is first used, so a later RefreshSection does not
        /// update it; it is null when the key is absent.
        /// </summary>
        public static string DownloadContactType = ConfigurationManager.AppSettings["DownloadContactType"];

        #endregion

        #region Staff and record types

        /// <summary>
        /// processGetStaffGUIDResp fills these from the staff record; StaffGUID stays null when no
        /// staff record comes back.
        /// </summary>
        public static string StaffGUID;
        public static string StaffCalendarGUID;
        public static string StaffEmailGUID;
        public static string StaffOpts = "";
        public static bool StaffBillableCompleteFlag = false;
        /// <summary>
        /// Only the record type reply sets these, and only when an event type has that exact name;
        /// otherwise they keep their earlier value.
        /// </summary>
        public static string ReadEmailGUID;
        public static string ComposeEmailGUID;
        public static string OutlookEventGUID;
        public static string GeneralContactGUID;
        /// <summary>
        /// Top-level document types are held twice: as a map from GUID to name, and as the names
        /// alone in reply order. The subtype pair holds the same for one chosen type.
        /// </summary>
        public static Hashtable DocumentTypeList = new Hashtable();
        public static ArrayList DocumentTypeNameList = new ArrayList();
        public static Hashtable DocumentSubTypeList = new Hashtable();
        public static ArrayList DocumentSubTypeNameList = new ArrayList();

        #endregion

        public HdxAddInConfig()
        {
            InitializeComponent();
            // Values already set in this session take precedence over appSettings, so reopening
            // the dialog shows the last entries even if the server rejected them; both password
            // boxes always start empty.
            txtURL.Text = ServerURL ?? ConfigurationManager.AppSettings["URL"];
            txtDomain.Text = Domain ?? ConfigurationManager.AppSettings["domain"];
            txtUserName.Text = UserName ?? ConfigurationManager.AppSettings["username"];
        }

        #region Dialog

        /// <summary>
        /// Saves the values, then checks them with the server; the dialog stays open until the
        /// server knows the user.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // The URL, domain and user name are trimmed; the passwords are kept exactly as typed,
            // spaces included.
            ServerURL = txtURL.Text.Trim();
            Domain = txtDomain.Text.Trim();
            UserName = txtUserName.Text.Trim();
            UserPassword = txtPassword.Text;
            IrisPassword = txtIrisPassword.Text;

            // The values are written before the server check, so entries the server rejects are
            // still saved.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["URL"].Value = ServerURL;
            config.AppSettings.Settings["domain"].Value = Domain;
            config.AppSettings.Settings["username"].Value = UserName;
            config.AppSettings.Settings["password"].Value = UserPassword;
            config.AppSettings.Settings["irisPassword"].Value = IrisPassword;
            config.Save(ConfigurationSaveMode.Modified);
            // This drops the cached appSettings section, so later ConfigurationManager.AppSettings
            // reads see the values just saved rather than those loaded at startup.
            ConfigurationManager.RefreshSection("appSettings");

            try
            {
                // A rejected user and a server error both leave DialogResult unset, so the form
                // stays open for another try; only a found staff member closes it with OK.
                if (GetStaffGUID())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show("MilaNix does not know this user name and password.", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Cannot connect to the MilaNix Server.\n Error detail:" + ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel leaves the static fields and appSettings untouched, so values from an earlier
            // OK remain in force.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Server

        /// <summary>
        /// Points the connection at the server and asks it for the staff member; true when found.
        /// A server that cannot be reached throws.
        /// </summary>
        public static bool GetStaffGUID()
        {
            HdxConnectionParams.HdxURL = ServerURL;
            HdxConnectionParams.HdxProfileId = UserName;
            // Setting the site id builds the IID sent with each request.
            HdxConnectionParams.HdxSiteID = HdxConnectionParams.HdxSiteID;
            // StaffGUID is cleared first, so an error reply, which makes the callback return
            // early, leaves it null and the check below returns false.
            StaffGUID = null;

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.StaffTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetStaffGUIDResp);
            // Single quotes in the user name and password are doubled so they stay inside the
            // quoted literal; for example, O'Brien is sent as user_name='O''Brien'.
            databus.SendQuery(databus.ServiceName, "R", "where=esq.staff.user_name='" + UserName.Replace("'", "''") +
                "' and esq.staff.password='" + UserPassword.Replace("'", "''") + "'", " ", databus.CallbackMethod, DebugFlag, 1);
            if (StaffGUID == null)
            {
                return false;
            }

            // Record types and templates are fetched only after a staff member is found, so a
            // rejected login leaves those lists as they were.
            GetRecordTypes();
            GetTemplates();
            return true;
        }

        private static void processGetStaffGUIDResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            // Only the first returned row is read; it is taken as the staff member whose name and
            // password matched.
            Hashtable staff = databus.HdxRecordSet[0];
            StaffGUID = (string)staff["esq.staff.guid"];
            StaffCalendarGUID = (string)staff["esq.staff.calendar_guid"];
            StaffEmailGUID = (string)staff["esq.staff.email_guid"];
            StaffOpts = (string)staff["esq.staff.opts"];
            // Only an exact "Y" counts; "y", "N" or any other value gives false.
            StaffBillableCompleteFlag = (string)staff["esq.staff.billable_complete"] == "Y";
            // The initial synchronisation marks the staff member's opts once it is done.
            BrimeviaInitContactSynchronized = StaffOpts.IndexOf("out:c") >= 0;
            // IndexOf finds the marker anywhere in the string. Opts of "out:c" set the contact
            // flag true and the appointment flag false, and opts containing both markers set both
            // flags.
            BrimeviaInitAppointmentSynchronized = StaffOpts.IndexOf("out:e") >= 0;
        }

        private static void GetRecordTypes()
        {
            // The event type list is cleared in place, but the document lists are replaced by new
            // objects, so code still holding the old document lists keeps their previous contents.
            ThisAddIn.GetEventTypeList().Clear();
            DocumentTypeList = new Hashtable();
            DocumentTypeNameList = new ArrayList();

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.RecordTypeTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetRecordTypesResp);
            // Only types with no parent are requested; the subtypes of a type come later from
            // GetSystemDocumentSubType.
            databus.SendQuery(databus.ServiceName, "R", "where=esq.record_type.parent_guid is null", " ", databus.CallbackMethod, DebugFlag, 1000);
        }

        private static void processGetRecordTypesResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            foreach (Hashtable recordType in databus.HdxRecordSet)
            {
                string guid = (string)recordType["esq.record_type.guid"];
                string name = (string)recordType["esq.record_type.name"];
                // Rows of any other category are skipped.
                switch ((string)recordType["esq.record_type.category"])
                {
                    case "event":
                        // The list is keyed by GUID, so a repeated GUID overwrites its earlier
                        // name.
                        ThisAddIn.GetEventTypeList()[guid] = name;
                        // The three special event GUIDs are matched by exact, case-sensitive name.
                        if (name == "Read Email") ReadEmailGUID = guid;
                        else if (name == "Compose Email") ComposeEmailGUID = guid;
                        else if (name == "Outlook Event") OutlookEventGUID = guid;
                        break;
                    case "document":
                        // The GUID map overwrites on a repeated GUID, but the name list only
                        // appends, so a duplicate name appears twice there.
                        DocumentTypeList[guid] = name;
                        DocumentTypeNameList.Add(name);
                        break;
                    case "contact":
                        // Of the contact types, only the one named General is kept.
                        if (name == "General") GeneralContactGUID = guid;
                        break;
                }
            }
        }

        /// <summary>
        /// Fills the subtype lists with the subtypes of one document type.
        /// </summary>
        public static void GetSystemDocumentSubType(string typeGuid)
        {
            // Each call replaces both subtype lists, so they hold only the subtypes of the type
            // asked for last.
            DocumentSubTypeList = new Hashtable();
            DocumentSubTypeNameList = new ArrayList();

            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.RecordTypeTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetDocumentSubTypeResp);
            databus.SendQuery(databus.ServiceName, "R", "where=esq.record_type.parent_guid=" + typeGuid, " ", databus.CallbackMethod, DebugFlag, 1000);
        }

        private static void processGetDocumentSubTypeResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            foreach (Hashtable recordType in databus.HdxRecordSet)
            {
                // Keys and names are stored as the reply's objects, without conversion to string.
                DocumentSubTypeList[recordType["esq.record_type.guid"]] = recordType["esq.record_type.name"];
                DocumentSubTypeNameList.Add(recordType["esq.record_type.name"]);
            }
        }

        private static void GetTemplates()
        {
            // The list is cleared before the query, so an error reply leaves the template list
            // empty rather than stale.
            ThisAddIn.GetTemplateList().Clear();
            HdxDataBus2 databus = new HdxDataBus2();
            databus.ServiceName = "esq.TemplateTable";
            databus.CallbackMethod = new HdxDataBus2.ResponseHandler(processGetTemplatesResp);
            // Only templates whose type is email are requested.
            databus.SendQuery(databus.ServiceName, "R", "where=esq.template.template_type='email'", " ", databus.CallbackMethod, DebugFlag, 1000);
        }

        private static void processGetTemplatesResp(HdxDataBus2 databus)
        {
            if (databus.ErrorMsg != null)
            {
                return;
            }
            foreach (Hashtable template in databus.HdxRecordSet)
            {
                // Template names are keyed by GUID; a repeated GUID keeps the last name.
                ThisAddIn.GetTemplateList()[template["esq.template.guid"]] = template["esq.template.name"];
            }
        }

        #endregion
    }
}
