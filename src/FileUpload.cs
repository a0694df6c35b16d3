using System;
using System.Net;
using System.Text;
using System.Collections.Specialized;
using System.IO;

namespace GaldeBex
{
    /// <summary>
    /// Event data that carries one value of type T, which can be read and also replaced after the
    /// object is built.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        private T _value;

        public EventArgs(T aValue)
        {
            _value = aValue;
        }

        public T Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// Sends one selected file to HdxConnectionParams.HdxURL as a multipart POST. Its properties
    /// set the link target, action and table, and Upload turns them into a QOBJ text field that
    /// goes ahead of the file bytes.
    /// </summary>
    class FileUpload
    {
        private const string HDX_PREFIX = "HDX";
        private const string ApplicationName = "MilaNix Microsoft Outlook Add-in";

        private string _linkGuid;
        private string _linkTableName = "mat";
        /// <summary>
        /// Used as the action field in requests for files that are not email attachments; email
        /// attachment requests write "R" in that place instead.
        /// </summary>
        private string _action = "I";
        private string _serviceTableName = "esq.AttachmentTable";
        /// <summary>
        /// Overwritten with the current time in milliseconds each time a request is built.
        /// </summary>
        private long _currentDateTime;
        private HdxFile _selectedFile;
        /// <summary>
        /// When false, BuildHDXFilename takes neither branch, so HdxFilename keeps whatever value
        /// it already had.
        /// </summary>
        private bool _isNewFile = true;
        private string seperate = "~";
        private bool _isEmailAttachment;

        public HdxFile SelectedFile
        {
            get { return _selectedFile; }
            set { _selectedFile = value; }
        }

        public string LinkTableName
        {
            get { return _linkTableName; }
            set { _linkTableName = value; }
        }

        public string LinkGuid
        {
            get { return _linkGuid; }
            set { _linkGuid = value; }
        }

        public string Action
        {
            get { return _action; }
            set { _action = value; }
        }

        public string ServiceTableName
        {
            get { return _serviceTableName; }
            set { _serviceTableName = value; }
        }

        public long CurrentDateTime
        {
            get { return _currentDateTime; }
            set { _currentDateTime = value; }
        }

        public bool IsNewFile
        {
            get { return _isNewFile; }
            set { _isNewFile = value; }
        }

        public bool IsEmailAttachment
        {
            get { return _isEmailAttachment; }
            set { _isEmailAttachment = value; }
        }

        #region Private Methods
        /// <summary>
        /// Sets LastUpdateTimestamp on the selected file and, for new files, its HdxFilename.
        /// BuildHDXQuery reads both values, so this must run before it.
        /// </summary>
        private void BuildHDXFilename()
        {
            DateTime fileLastWriteTime = System.IO.File.GetLastWriteTime(SelectedFile.FullPath);

            // GetLastWriteTime returns local time and this epoch is marked Local, so the count
            // runs from the epoch in local time rather than UTC. A file written 1.5 s after it
            // gives 1500; the cast drops any fraction of a millisecond.
            DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Local);
            TimeSpan ts = fileLastWriteTime.Subtract(UnixEpoch);
            SelectedFile.LastUpdateTimestamp = (long)ts.TotalMilliseconds;

            // FileExt keeps the leading dot. With no dot in the path it is empty. A dot in a
            // folder name with none in the file name yields a tail of the path instead.
            int i = SelectedFile.FullPath.LastIndexOf(".");
            string FileExt = i < 0 ? "" : SelectedFile.FullPath.Substring(i);

            if (IsNewFile && !IsEmailAttachment)
            {
                // Fields are joined by "~" in a fixed order and end with "~" plus the extension,
                // such as "HDX~report.pdf~1000~...~.pdf". IsPrivate is a string and is copied
                // unchanged.
                SelectedFile.HdxFilename = HDX_PREFIX + seperate + SelectedFile.Filename + seperate + SelectedFile.LastUpdateTimestamp.ToString() + seperate + HdxConnectionParams.HdxProfileId + seperate +
                SelectedFile.IsPrivate + seperate + LinkGuid + seperate + LinkTableName + seperate + SelectedFile.StaffGuid + seperate + FileExt;
            }
            else if (IsNewFile && IsEmailAttachment)
            {
                // Email attachment names keep only the name, timestamp and extension, such as
                // "a.pdf~1500~.pdf".
                SelectedFile.HdxFilename = SelectedFile.Filename + seperate + SelectedFile.LastUpdateTimestamp.ToString() + seperate + FileExt;
            }
        }

        /// <summary>
        /// Builds the key=value list that fills the last "&amp;" field of the QOBJ request. It
        /// reads HdxFilename and LastUpdateTimestamp as they stand when it is called.
        /// </summary>
        private string BuildHDXQuery()
        {
            // Values are joined with ";" and "=" without escaping, so a description containing
            // either character changes how the query splits. Only the description has its quotes
            // doubled and each "&" (which splits the QOBJ part) turned into a space.
            string query = "esq.attachment.link_guid=" + LinkGuid + ";esq.attachment.link_table=" + LinkTableName + ";" +
                "esq.attachment.file_name=" + SelectedFile.HdxFilename + ";esq.attachment.file_index_name=" + SelectedFile.Filename +
                ";esq.attachment.dtg=" + SelectedFile.LastUpdateTimestamp.ToString() + ";esq.attachment.staff_guid=" + SelectedFile.StaffGuid +
                ";esq.attachment.description=" + (SelectedFile.FileDescription ?? "").Replace("'", "''").Replace("&", " ") + ";esq.attachment.private=" + SelectedFile.IsPrivate + ";HDXLID=" +
                HdxConnectionParams.HdxSessionId + ";HDXMOB=" + HdxConnectionParams.HdxMobileId;
            return query;
        }

        /// <summary>
        /// Fills the fields between "QOBJ::" and "::QOBJ", joined by "&amp;" in this order: IID,
        /// profile id, application name, action, table, HDX file name and the query.
        /// </summary>
        private string BuildUploadRequest()
        {
            // Called first because the request line and BuildHDXQuery both use the file name and
            // timestamp that this call sets.
            BuildHDXFilename();
            CurrentDateTime = Utils.GetTimeInMilseconds(DateTime.Now);
            string request = "QOBJ::" + HdxConnectionParams.HdxIIDValue + "&" + HdxConnectionParams.HdxProfileId + "&" + ApplicationName + "&" + Action + "&" +
                ServiceTableName + "&" + SelectedFile.HdxFilename + "&" + BuildHDXQuery() + "::QOBJ";
            return request;
        }

        /// <summary>
        /// Does not call BuildHDXFilename, so it uses the HdxFilename the file already has. It
        /// writes a fixed "R" action, the inbox table and a fixed WHERE on dtg=0, and ignores the
        /// Action and ServiceTableName properties.
        /// </summary>
        private string BuildEmailAttachmentUploadRequest()
        {
            CurrentDateTime = Utils.GetTimeInMilseconds(DateTime.Now);
            string request = "QOBJ::" + HdxConnectionParams.HdxIIDValue + "&" + HdxConnectionParams.HdxProfileId + "&" + ApplicationName + "&R&" +
                "esq.InboxTable&" + SelectedFile.HdxFilename + "&WHERE esq.inbox.dtg=0;HDXLID=" +
                HdxConnectionParams.HdxSessionId + ";HDXMOB=" + HdxConnectionParams.HdxMobileId + "::QOBJ";
            return request;
        }
        #endregion

        /// <summary>
        /// Picks the request by IsEmailAttachment and sends it as the form field "QOBJ" together
        /// with the single selected file. Errors from reading the file or from the server reach the
        /// caller.
        /// </summary>
        public void Upload()
        {
            HttpWebRequest httpWebRequest = WebRequest.Create(HdxConnectionParams.HdxURL) as HttpWebRequest;
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "multipart/form-data";
            httpWebRequest.KeepAlive = true;

            string strRequest;
            if (IsEmailAttachment)
            {
                strRequest = BuildEmailAttachmentUploadRequest();
            }
            else
            {
                strRequest = BuildUploadRequest();
            }
            string[] filePaths = new string[] { SelectedFile.FullPath };

            NameValueCollection nameValueCollection = new NameValueCollection();
            nameValueCollection.Add("QOBJ", strRequest);
            UploadFiles(filePaths, nameValueCollection);
        }

        /// <summary>
        /// Builds the whole multipart body in a MemoryStream before sending, so ContentLength is
        /// known in advance. Memory use grows with the total size of the files.
        /// </summary>
        private void UploadFiles(string[] files, NameValueCollection nvc)
        {
            // Uses the current tick count in hex, so calls made at different moments get different
            // boundaries.
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(HdxConnectionParams.HdxURL);
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            webRequest.Method = "POST";
            webRequest.KeepAlive = true;
            // Sends the credentials of the current Windows user when the server asks for
            // authentication.
            webRequest.Credentials = CredentialCache.DefaultCredentials;

            Stream stream = new MemoryStream();
            byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            // Each form field is written as CRLF, "--boundary", its header, a blank line and then
            // its value, so the body opens with a CRLF before the first boundary.
            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
            if (nvc != null)
            {
                foreach (string key in nvc.Keys)
                {
                    string formitem = string.Format(formdataTemplate, key, nvc[key]);
                    byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                    stream.Write(formitembytes, 0, formitembytes.Length);
                }
            }
            // Opens the first file part. Each file part is followed by this same boundary line.
            stream.Write(boundarybytes, 0, boundarybytes.Length);

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n Content-Type: application/octet-stream\r\n\r\n";

            for (int i = 0; i < files.Length; i++)
            {
                // Keeps the text after the last backslash. With no backslash the index is -1 and
                // the whole string is kept; for example "C:\docs\a.pdf" gives "a.pdf".
                int filenameIndex = files[i].LastIndexOf("\\");
                string fileName = files[i].Substring(filenameIndex + 1, files[i].Length - filenameIndex - 1);
                // Parts are named by position: "file0", "file1" and so on.
                string header = string.Format(headerTemplate, "file" + i, fileName);
                byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                stream.Write(headerbytes, 0, headerbytes.Length);

                // FileShare.ReadWrite lets the file be read even while another program has it open
                // for writing.
                FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                // Copies the file in 1024-byte blocks until Read returns 0 at the end of the file.
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    stream.Write(buffer, 0, bytesRead);
                }

                stream.Write(boundarybytes, 0, boundarybytes.Length);
                fileStream.Close();
            }
            // ContentLength must be set before GetRequestStream is called, and it equals the full
            // length of the buffered body.
            webRequest.ContentLength = stream.Length;
            Stream requestStream = webRequest.GetRequestStream();
            // Writing left the position at the end of the stream, so without this rewind Read
            // would copy nothing.
            stream.Position = 0L;
            byte[] formdataBytes = new byte[stream.Length];
            stream.Read(formdataBytes, 0, formdataBytes.Length);
            stream.Close();

            string formdataString = Encoding.ASCII.GetString(formdataBytes);
            requestStream.Write(formdataBytes, 0, formdataBytes.Length);
            requestStream.Close();

            WebResponse webResponse = null;
            // A failure while getting the response (an error status or a broken connection)
            // closes the response and is rethrown to the caller.
            try
            {
                webResponse = webRequest.GetResponse();
                StreamReader responseReader = new StreamReader(webResponse.GetResponseStream());
            }
            catch (Exception)
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                    webResponse = null;
                }
                throw;
            }
            finally
            {
                // Runs on both success and failure, cancelling the request and releasing its
                // connection.
                webRequest.Abort();
                webRequest = null;
            }
        }
    }
}
