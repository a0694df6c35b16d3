/*
 * Sends form-encoded POST queries to the endpoint held in HdxConnectionParams and turns the
 * delimited reply into an array of hashtables keyed by column name. SendQuery and SendCacheQuery
 * build the same identity fields, differ in their paging and cache parameters, and read the reply
 * synchronously. With a callback, a function "M" reply goes to DecomposeMetaData and any other
 * reply to DecomposeResponse. The first data reply is stored, and because no metadata is loaded
 * yet, GetMeta sends a metadata query on the same instance. DecomposeMetaData then loads the XML
 * and replays the stored reply, so GenerateRecordSet can map positions to names and the callback
 * runs. This state lives in instance fields, so overlapping calls on one instance would share it.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Windows.Forms;
using System.Collections;
using System.Xml;
using System.Web;

namespace GaldeBex
{
    class HdxDataBus2
    {

        /// <summary>
        /// Control characters 20 to 25 split the reply: 20 stands in for '&lt;' inside data, 21
        /// separates header fields, 22 records, 23 columns, and 24 and 25 open and close bracketed
        /// groups.
        /// </summary>
        private char MARKUP_DELIMETER = Convert.ToChar(20);

        private char HDXCNF_DELIMETER = Convert.ToChar(21);

        private char RECORD_DELIMETER = Convert.ToChar(22);

        private char COLUMN_DELIMETER = Convert.ToChar(23);

        private char LFTBRACE_DELIMETER = Convert.ToChar(24);

        private char RGTBRACE_DELIMETER = Convert.ToChar(25);

        /// <summary>
        /// DecomposeResponse skips this prolog's length (4 characters) without checking that the
        /// reply really starts with it.
        /// </summary>
        private string HDSProlog = "HDS" + Convert.ToChar(24).ToString();

        /// <summary>
        /// The whole form body is sent as a single field named r.
        /// </summary>
        private string MsgPrefix = "r=";

        private const string HDIMETH = "POST";

        private const string HDIFRMT = "object";

        private const string HDICTYP = "application/x-www-form-urlencoded";

        private string _serviceName;

        /// <summary>
        /// Records of the latest reply, split apart but not yet mapped to column names.
        /// </summary>
        private string[] _hdxData;

        /// <summary>
        /// Null until a metadata reply is loaded; DecomposeResponse uses this to choose between
        /// fetching metadata and building records.
        /// </summary>
        private XmlDocument _hdxMetaData;

        /// <summary>
        /// Kept so DecomposeMetaData can replay the data reply that arrived before the metadata.
        /// </summary>
        private string _hdxRawData;

        private Hashtable[] _hdxRecordSet;

        private bool _hdxDebug;

        private ResponseHandler _hdxCallback;

        private string _errorMsg;

        public Hashtable[] HdxRecordSet
        {
            get
            {
                return _hdxRecordSet;
            }
        }

        public string ServiceName
        {
            get
            {
                return _serviceName;
            }
            set
            {
                _serviceName = value;
            }
        }

        public string ErrorMsg
        {
            get
            {
                return _errorMsg;
            }            
        }

        public ResponseHandler CallbackMethod
        {
            get
            {
                return _hdxCallback;
            }
            set
            {
                _hdxCallback = value;
            }
        }

        public HdxDataBus2()
        {
        }
        /// <summary>
        /// The handler receives the bus itself and reads HdxRecordSet and ErrorMsg from it.
        /// </summary>
        public delegate void ResponseHandler(HdxDataBus2 respDatabus);

        public void SendQuery(string srvcName, string fnc, string qry, string guidColumn, ResponseHandler callback, bool debug,
            int limit = 0)
        {
            // A limit of zero or less becomes 5. The limit is sent only when fnc is "R", compared
            // case-insensitively.
            if (limit <= 0)
            {
                limit = 5;
            }
            _serviceName = srvcName;
            _hdxCallback = callback;
            string meta1 = "HDXCALLER=" + HdxConnectionParams.HDXOWN;
            string meta2 = "HDXUID=" + HdxConnectionParams.HdxProfileId;
            string meta3 = "HDXIID=" + HdxConnectionParams.HdxIIDValue;
            string meta4 = "HDXMOB=" + HdxConnectionParams.HdxMobileId;
            string meta5 = "HDXLID=" + HdxConnectionParams.HdxSessionId;
            // The debug flag is always sent, as "HDX" or as an empty value.
            string meta6 = "HDXDEBUG=" + ((debug == true) ? "HDX" : "");
            string meta7 = "HDXSVC=" + srvcName;
            string meta8 = "HDXFNC=" + fnc;
            // With a null guidColumn this part is empty, which leaves an empty "&&" pair in the
            // body.
            string meta9 = (guidColumn != null) ? "HDXGUIDCOLUMN=" + guidColumn : "";
            // Only the query text is URL-encoded; the identity values are appended as they are.
            string message = HttpUtility.UrlEncode(qry);
            if (fnc.ToUpper() == "R") message = message + "&HDXLIMIT=" + limit.ToString();

            // Example: with fnc "R", limit 5 and query "a b", the body ends with
            // "HDXNOCACHE=Y&HDXENDROW=max&a+b&HDXLIMIT=5".
            string qryRequest = meta2 + "&" + meta3 + "&" + meta4 + "&" + meta5 + "&" + meta6 + "&" + meta7 + "&" + meta8 + "&" + meta1 + "&" + meta9 + "&HDXNOCACHE=Y" + "&HDXENDROW=max" + "&" + message;
            string httpMessage = MsgPrefix + qryRequest;
            // ContentLength must be the UTF-8 byte count, so non-ASCII text is measured after
            // encoding.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(httpMessage.ToString());
            HttpWebRequest req = WebRequest.Create(HdxConnectionParams.HdxURL) as HttpWebRequest;
            req.ContentLength = data.Length;
            req.Method = HDIMETH;
            req.ContentType = HDICTYP;
            req.KeepAlive = true;
            // The body has to be written and the stream closed before GetResponse is called.
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            // Blocks until the whole reply is read; network failures surface to the caller as
            // exceptions.
            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                StreamReader sr = new StreamReader(resp.GetResponseStream());
                string rsp = sr.ReadToEnd();
                // Without a callback the reply is read and dropped, and no record set is built.
                if (callback != null)
                {
                    // This check is case-sensitive, unlike the limit check: only an upper-case "M"
                    // is treated as metadata.
                    if (fnc == "M")
                    {
                        DecomposeMetaData(DecompileRSP(rsp));
                    }
                    else
                    {
                        DecomposeResponse(DecompileRSP(rsp));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same request as SendQuery, but always sends the row window and the limit,
        /// whatever the function, and asks for a cache TTL of 30 instead of HDXNOCACHE.
        /// </summary>
        public void SendCacheQuery(string srvcName, string fnc, string qry, string guidColumn, ResponseHandler callback, bool debug, int startRow, int endRow, int limit)
        {
            if (limit <= 0)
            {
                limit = 5;
            }
            _serviceName = srvcName;
            _hdxCallback = callback;
            string meta1 = "HDXCALLER=" + HdxConnectionParams.HDXOWN;
            string meta2 = "HDXUID=" + HdxConnectionParams.HdxProfileId;
            string meta3 = "HDXIID=" + HdxConnectionParams.HdxIIDValue;
            string meta4 = "HDXMOB=" + HdxConnectionParams.HdxMobileId;
            string meta5 = "HDXLID=" + HdxConnectionParams.HdxSessionId;
            string meta6 = "HDXDEBUG=" + ((debug == true) ? "HDX" : "");
            string meta7 = "HDXSVC=" + srvcName;
            string meta8 = "HDXFNC=" + fnc;
            string meta9 = (guidColumn != null) ? "HDXGUIDCOLUMN=" + guidColumn : "";
            string message = HttpUtility.UrlEncode(qry);

            // Example: startRow 1, endRow 50 and limit 0 send
            // "HDXSTARTROW=1&HDXENDROW=50&HDXLIMIT=5&HDXCACHETTL=30&" before the query.
            string qryRequest = meta2 + "&" + meta3 + "&" + meta4 + "&" + meta5 + "&" + meta6 + "&" + meta7 + "&" + meta8 + "&" + meta1 + "&" + meta9 +
                "&HDXSTARTROW=" + startRow.ToString() + "&HDXENDROW=" + endRow.ToString() + "&HDXLIMIT=" + limit.ToString() + "&HDXCACHETTL=30&" + message;
            string httpMessage = MsgPrefix + qryRequest;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(httpMessage.ToString());
            HttpWebRequest req = WebRequest.Create(HdxConnectionParams.HdxURL) as HttpWebRequest;
            req.ContentLength = data.Length;
            req.Method = HDIMETH;
            req.ContentType = HDICTYP;
            req.KeepAlive = true;
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (HttpWebResponse resp = req.GetResponse() as HttpWebResponse)
            {
                StreamReader sr = new StreamReader(resp.GetResponseStream());
                string rsp = sr.ReadToEnd();
                if (callback != null)
                {
                    if (fnc == "M")
                    {
                        DecomposeMetaData(DecompileRSP(rsp));
                    }
                    else
                    {
                        DecomposeResponse(DecompileRSP(rsp));
                    }
                }
            }
        }
        /// <summary>
        /// Rotates the first four characters to the end, then swaps the first two with the next
        /// four. For "ABCDEFGH" this gives "EFGHABCD", then "GHABEFCD". Input shorter than six
        /// characters throws.
        /// </summary>
        private string generateKey(string src)
        {
            string rvsStr = src.Substring(4) + src.Substring(0, 4);
            rvsStr = rvsStr.Substring(2, 4) + rvsStr.Substring(0, 2) + rvsStr.Substring(6);
            return rvsStr;
        }

        /// <summary>
        /// Decodes Base64 to bytes and reads those bytes as UTF-8. Any failure, including malformed
        /// Base64, is rethrown as a plain Exception whose message is the original one with a prefix
        /// added and no space between them.
        /// </summary>
        public string base64Decode(string data)
        {
            try
            {
                System.Text.Decoder utf8Decode = new System.Text.UTF8Encoding().GetDecoder();
                byte[] inputBytesX = Convert.FromBase64String(data);
                int charCount = utf8Decode.GetCharCount(inputBytesX, 0, inputBytesX.Length);
                char[] decodedChar = new Char[charCount];
                utf8Decode.GetChars(inputBytesX, 0, inputBytesX.Length, decodedChar, 0);
                return new String(decodedChar);
            }
            catch (Exception ex)
            {
                throw new Exception("Error in base64Decode" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the reply unchanged; both send methods pass every reply through here before
        /// decomposing it.
        /// </summary>
        public string DecompileRSP(string rsp)
        {
            return rsp;
        }

        public void DecomposeResponse(string respString)
        {
            // An empty reply leaves every field unchanged, including the shared session id.
            if (string.IsNullOrEmpty(respString)) return;

            _hdxRawData = respString;
            // The header runs from after the prolog up to the last closing brace and must split
            // into at least 15 fields, or the indexing below throws.
            int stPos = HDSProlog.Length;
            int edPos = respString.LastIndexOf(RGTBRACE_DELIMETER);
            string[] headerFields = respString.Substring(stPos, edPos - stPos).Split(HDXCNF_DELIMETER);

            string dataFormat = headerFields[0];
            string dataType = headerFields[1];
            string compress = headerFields[2];
            string crypto = headerFields[3];
            string access = headerFields[4];
            string hdxpid = headerFields[5];
            string hdxiid = headerFields[6];
            string HdxLid = headerFields[7];
            string svcMsg = headerFields[8];
            string classif = headerFields[9];
            string qCached = headerFields[10];
            string elapsedtime = headerFields[11];
            string HdxTraceid = headerFields[12];
            string data = headerFields[13];
            string HdxCacheSize = headerFields[14];
            // Every reply's session id replaces the shared one, even when it is empty, and later
            // requests send it as HDXLID.
            HdxConnectionParams.HdxSessionId = HdxLid;
            // An access message takes priority over a service message; when both are empty,
            // ErrorMsg keeps its earlier value.
            if (access != null && access.Length > 0)
            {
                _errorMsg = access;
            }
            else if (svcMsg != null && svcMsg.Length > 0)
            {
                _errorMsg = svcMsg;
            }

            if (_hdxDebug)
            {
                string debugText = "\nDATABUS::" + "----- executed in " + elapsedtime + "ms" + " RAWRSP::\n" +
                    "  RAWRSP:RAW\n" + respString + " RAWRSP::END\n" +
                    "  DATAFMT: " + dataFormat +
                    "  DATATYPE: " + dataType +
                    "  COMPRESS: " + compress +
                    "  CRYPTO: " + crypto +
                    "  ACCESS: " + access +
                    "  HDXPID: " + hdxpid +
                    "  IID: " + hdxiid +
                    "  SVCMSG: " + svcMsg +
                    "  CLASSIF: " + classif +
                    "  QCACHED: " + qCached +
                    "   DATA:\n         " + data +
                    "   DATA::END" +
                    "DATABUS::END\n";
            }

            // Restores '<' characters, so markup inside the data survives transport.
            data = data.Replace(MARKUP_DELIMETER, '<');
            if (data == null) return;

            if (crypto != null && crypto.Length == 0)
            {
                Convert.ToDouble(crypto);
                MessageBox.Show("!!License Expired");
                return;
            }

            int dataStart = 0;
            int dataEnd = 0;

            // With { and } standing for characters 24 and 25 and | for 22, "{{A|B},{H}}" gives
            // header "H" (after the last "},{", minus the final two characters) and payload "A|B"
            // (from after the first "{{" up to that "},{"), which splits into records "A" and "B".
            int headerStart = data.LastIndexOf(RGTBRACE_DELIMETER.ToString() + "," + LFTBRACE_DELIMETER.ToString());
            dataStart = headerStart + 3;
            dataEnd = data.Length - 2;
            string header = data.Substring(dataStart, dataEnd - dataStart);
            dataStart = data.IndexOf(LFTBRACE_DELIMETER.ToString() + LFTBRACE_DELIMETER.ToString()) + 2;
            dataEnd = headerStart;
            string payload = data.Substring(dataStart, dataEnd - dataStart);
            // A reply with no records returns before metadata is fetched, so the callback is not
            // called and HdxRecordSet keeps its earlier value.
            if (payload.Length == 0) { return; }
            _hdxData = payload.Split(RECORD_DELIMETER);
            // On the first data reply the metadata round trip re-enters this method through
            // DecomposeMetaData, and only that second pass builds records and calls the callback.
            if (_hdxMetaData == null)
            {
                GetMeta();
            }
            else
            {
                GenerateRecordSet(_hdxData);
                _hdxCallback(this);
            }
        }

        /// <summary>
        /// Asks the same service for metadata using the stored callback, with debug on and an empty
        /// guid column. It runs synchronously, so the whole round trip finishes inside the first
        /// DecomposeResponse call.
        /// </summary>
        private void GetMeta()
        {
            SendQuery(_serviceName, "M", "", "", _hdxCallback, true, 0);
        }

        /// <summary>
        /// Keeps the text from the first "&lt;HSDL&gt;" through the last "&lt;/HSDL&gt;" (7
        /// characters, hence the + 7), loads it as XML, and replays the stored data reply. Without
        /// an "&lt;HSDL&gt;" start, IndexOf gives -1 and Substring throws.
        /// </summary>
        public void DecomposeMetaData(string rsltString)
        {
            int stPos = rsltString.IndexOf("<HSDL>");
            int endPos = rsltString.LastIndexOf("</HSDL>") + 7;
            string msg = rsltString.Substring(stPos, endPos - stPos);
            _hdxMetaData = new XmlDocument();
            _hdxMetaData.LoadXml(msg);
            DecomposeResponse(_hdxRawData);
        }

        /// <summary>
        /// Null or empty input leaves HdxRecordSet as it was. Each record has its braces removed
        /// and is split on the column delimiter. The value at position j is stored under the first
        /// attribute of the j-th child of the first Response element, so column order in the data
        /// must match the metadata.
        /// </summary>
        public void GenerateRecordSet(string[] dataSet)
        {
            int row_limit = (dataSet == null) ? 0 : dataSet.Length;
            if (row_limit > 0)
            {
                _hdxRecordSet = new Hashtable[row_limit];
                for (int i = 0; i < row_limit; i++)
                {
                    Hashtable columnValues = new Hashtable();
                    string[] dataFields = dataSet[i].Replace(LFTBRACE_DELIMETER.ToString(), "").Replace(RGTBRACE_DELIMETER.ToString(), "").Split(COLUMN_DELIMETER);
                    int field_limit = dataFields.Length;
                    for (int j = 0; j < field_limit; j++)
                    {
                        // Values past the last metadata column are dropped. Names starting with
                        // "?" are skipped, and a repeated name keeps only its first value.
                        // Example: columns Id, ?x, Name and a record "1|2|Bob|9" give {Id:1,
                        // Name:Bob}.
                        if (_hdxMetaData.GetElementsByTagName("Response")[0].ChildNodes[j] != null)
                        {
                            string column_name = _hdxMetaData.GetElementsByTagName("Response")[0].ChildNodes[j].Attributes[0].Value;
                            string column_type = _hdxMetaData.GetElementsByTagName("Response")[0].ChildNodes[j].Attributes[1].Value;
                            if (column_name.IndexOf("?") != 0 && !columnValues.ContainsKey(column_name))
                            {
                                columnValues.Add(column_name, dataFields[j]);
                            }
                        }
                    }
                    _hdxRecordSet[i] = columnValues;
                }
            }
        }
    }
}
