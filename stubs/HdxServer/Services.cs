// Stand-in for the practice-management server, for this add-in's host and tests: the services
// behind HdxDataBus2's queries and FileUpload's uploads, and the delimited replies they parse.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Mono.Data.Sqlite;

namespace HdxServer
{
    class Result
    {
        public List<string> Names = new List<string>(), Types = new List<string>();
        public List<string[]> Rows = new List<string[]>();
        public string Access = "", Message = "";
    }

    /// <summary>Answered in reply field 4 (access); any other failure goes to field 8 (service message).</summary>
    class AccessError : Exception { public AccessError(string m) : base(m) { } }

    public partial class Server
    {
        static readonly Dictionary<string, string> Tables = new Dictionary<string, string>
        {
            { "esq.EventForm", "event" }, { "esq.EventAttendeeTable", "event_attendee" },
            { "esq.AttachmentTable", "attachment" }, { "esq.ContactForm", "contact" },
            { "esq.EmailTable", "email" }, { "esq.PhoneTable", "phone" }, { "esq.AddressTable", "address" },
            { "esq.MatterForm", "matter" }, { "esq.OutboxTable", "inbox" }, { "esq.InboxTable", "inbox" },
            { "esq.MsgTable", "msg" }, { "esq.StaffTable", "staff" }, { "esq.SyncTable", "sync" },
            { "esq.RecordTypeTable", "record_type" }, { "esq.TemplateTable", "template" },
        };

        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Column names and types of each reply, by reply id, for the M request that follows.</summary>
        readonly Dictionary<string, Result> replies = new Dictionary<string, Result>();

        /// <summary>Uploaded files by hdx name.</summary>
        readonly Dictionary<string, byte[]> kept = new Dictionary<string, byte[]>();

        /// <summary>A query: "r=" + "&amp;"-joined parts sent raw, the query being the one part without "=".</summary>
        string Answer(string body)
        {
            if (body.StartsWith("r=", StringComparison.Ordinal)) body = body.Substring(2);
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string query = "";
            foreach (string part in body.Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) meta[part.Substring(0, eq)] = part.Substring(eq + 1);
                else if (part.Length > 0) query = HttpUtility.UrlDecode(part);
            }
            string svc = Meta(meta, "HDXSVC"), fnc = Meta(meta, "HDXFNC").ToUpperInvariant();
            if (fnc == "M") return MetaReply(meta);

            int skip = 0, take = int.MaxValue, n;
            if (int.TryParse(Meta(meta, "HDXSTARTROW"), out n) && n > 0) skip = n;
            if (int.TryParse(Meta(meta, "HDXENDROW"), out n)) take = Math.Max(0, n - skip + 1);
            if (int.TryParse(Meta(meta, "HDXLIMIT"), out n) && n >= 0) take = Math.Min(take, n);
            return Reply(meta, () => Run(svc, fnc, query, skip, take));
        }

        static string Meta(Dictionary<string, string> meta, string key)
        {
            string v;
            return meta.TryGetValue(key, out v) ? v : "";
        }

        Result Run(string svc, string fnc, string query, int skip, int take)
        {
            string table, q = query.Trim();
            switch (svc)
            {
                case "esq.SQL":
                    if (fnc == "R" && Starts(q, "sql=")) return Select(q.Substring(4), "", skip, take);
                    throw new AccessError("esq.SQL answers R with sql= only");
                case "esq.EventRepeats":
                    if (fnc == "I") return EventRepeats(Args(q));
                    break;
                case "esq.EMAILIRIS":
                    if (fnc == "I") return EmailIris(Args(q));
                    break;
                case "esq.MergeTemplateData":
                    if (fnc == "R") return MergeTemplate(Args(q));
                    break;
                default:
                    if (!Tables.TryGetValue(svc, out table)) throw new AccessError("unknown service " + svc);
                    return TableService(table, fnc, q, skip, take);
            }
            throw new AccessError(svc + " does not answer " + fnc);
        }

        Result TableService(string table, string fnc, string q, int skip, int take)
        {
            string from = "esq." + table, prefix = from + ".";
            switch (fnc)
            {
                case "R":
                    if (Starts(q, "sql=")) return Select(q.Substring(4), "", skip, take);
                    if (q.Length > 0 && !Starts(q, "where=")) throw new AccessError("R takes where= or sql=");
                    string cond = q.Length > 0 ? q.Substring(6).Trim() : "";
                    return Select("SELECT * FROM " + from + (cond.Length > 0 ? " WHERE " + cond : ""), prefix, skip, take);
                case "I":
                    return Insert(table, Fields(q, table, out cond));
                case "U":
                    var fields = Fields(q, table, out cond);
                    if (fields.Count == 0 || cond == null) throw new AccessError("U takes fields and where=");
                    var guids = Select("SELECT guid FROM " + from + " WHERE " + cond, "", 0, int.MaxValue).Rows.Select(r => r[0]).ToList();
                    var args = fields.Select(f => Value(table, f.Key, f.Value)).ToArray();
                    using (var cmd = Command("UPDATE " + from + " SET " + string.Join(", ", fields.Select((f, i) => f.Key + " = @p" + i))
                        + " WHERE " + cond, args)) cmd.ExecuteNonQuery();
                    return Select("SELECT * FROM " + from + " WHERE guid IN (" + string.Join(",", guids) + ") ORDER BY guid", prefix, 0, int.MaxValue);
                case "D":
                    if (!Starts(q, "where=")) throw new AccessError("D takes where=");
                    using (var cmd = Command("DELETE FROM " + from + " WHERE " + q.Substring(6))) cmd.ExecuteNonQuery();
                    return new Result();
            }
            throw new AccessError("unknown function " + fnc);
        }

        Result Insert(string table, List<KeyValuePair<string, string>> fields)
        {
            string from = "esq." + table;
            string sql = fields.Count == 0 ? "INSERT INTO " + from + " DEFAULT VALUES"
                : "INSERT INTO " + from + " (" + string.Join(", ", fields.Select(f => f.Key)) + ") VALUES ("
                  + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            using (var cmd = Command(sql, fields.Select(f => Value(table, f.Key, f.Value)).ToArray())) cmd.ExecuteNonQuery();
            return Select("SELECT * FROM " + from + " WHERE guid = last_insert_rowid()", from + ".", 0, int.MaxValue);
        }

        /// <summary>
        /// A field list "[;]esq.table.col=value;...[;where=condition]". A piece that starts no field
        /// belongs to the value before it (a description holding ";"). HDX* items are not columns.
        /// </summary>
        static List<KeyValuePair<string, string>> Fields(string q, string table, out string where)
        {
            var items = new List<string>();
            foreach (string piece in q.Split(';'))
            {
                string t = piece.TrimStart();
                if (Starts(t, "esq.") || Starts(t, "where=") || t.StartsWith("HDX", StringComparison.Ordinal)) items.Add(piece);
                else if (items.Count > 0) items[items.Count - 1] += ";" + piece;
                else if (t.Length > 0) throw new AccessError("not a field: " + piece);
            }
            where = null;
            var fields = new List<KeyValuePair<string, string>>();
            foreach (string item in items)
            {
                int eq = item.IndexOf('=');
                string name = eq < 0 ? item.Trim() : item.Substring(0, eq).Trim(), value = eq < 0 ? "" : item.Substring(eq + 1).Trim();
                if (name.Equals("where", StringComparison.OrdinalIgnoreCase)) { where = value; continue; }
                if (name.StartsWith("HDX", StringComparison.Ordinal)) continue;
                var m = Regex.Match(name, @"^esq\.(\w+)\.(\w+)$");
                if (!m.Success || m.Groups[1].Value != table) throw new AccessError("field " + name + " is not a column of esq." + table);
                fields.Add(new KeyValuePair<string, string>(m.Groups[2].Value, value.Replace("''", "'")));
            }
            return fields;
        }

        /// <summary>Binds a value for an INTEGER column as a number, and an empty one as NULL.</summary>
        object Value(string table, string col, string value)
        {
            bool integer = Select("SELECT type FROM pragma_table_info(@p0, 'esq') WHERE name = @p1", "", 0, 1, table, col)
                .Rows.Any(r => r[0].ToUpperInvariant().Contains("INT"));
            long l;
            if (!integer) return value;
            if (value.Length == 0) return DBNull.Value;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? (object)l : value;
        }

        static Dictionary<string, string> Args(string q)
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in q.Split(';'))
            {
                int eq = item.IndexOf('=');
                if (eq > 0) args[item.Substring(0, eq).Trim()] = item.Substring(eq + 1).Trim();
            }
            return args;
        }

        static string Arg(Dictionary<string, string> args, string name)
        {
            string v;
            if (!args.TryGetValue(name, out v) || v.Length == 0) throw new AccessError(name + "= missing");
            return v;
        }

        static bool Starts(string s, string prefix)
        {
            return s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>I guid, dates: one copy of the event per date, starting then, with repeat_id = guid.</summary>
        Result EventRepeats(Dictionary<string, string> args)
        {
            string guid = Arg(args, "guid");
            if (Rows("SELECT guid FROM esq.event WHERE guid = @p0", guid).Count == 0) throw new Exception("no event " + guid);
            var cols = Select("SELECT name FROM pragma_table_info('event', 'esq') WHERE name <> 'guid'", "", 0, int.MaxValue).Rows.Select(r => r[0]).ToList();
            string select = string.Join(", ", cols.Select(c => c == "start_dtg" ? "@p1" : c == "repeat_id" ? "@p0" : c));
            var made = new List<string>();
            foreach (string date in (args.ContainsKey("dates") ? args["dates"] : "").Split(',').Select(d => d.Trim()).Where(d => d.Length > 0))
            {
                long start;
                if (!long.TryParse(date, out start)) throw new Exception("not a date in ms: " + date);
                using (var cmd = Command("INSERT INTO esq.event (" + string.Join(", ", cols) + ") SELECT " + select
                    + " FROM esq.event WHERE guid = @p0", long.Parse(guid), start)) cmd.ExecuteNonQuery();
                made.Add(Select("SELECT last_insert_rowid()", "", 0, 1).Rows[0][0]);
            }
            return Select("SELECT * FROM esq.event WHERE guid IN (" + string.Join(",", made) + ") ORDER BY guid", "esq.event.", 0, int.MaxValue);
        }

        /// <summary>I guid (the inbox row), email_msg_guid, staff_guid: files the mail against the staff member.</summary>
        Result EmailIris(Dictionary<string, string> args)
        {
            string inbox = Arg(args, "guid");
            if (Rows("SELECT guid FROM esq.inbox WHERE guid = @p0", inbox).Count == 0) throw new Exception("no inbox row " + inbox);
            return Insert("email_iris", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("inbox_guid", inbox),
                new KeyValuePair<string, string>("email_msg_guid", args.ContainsKey("email_msg_guid") ? args["email_msg_guid"] : ""),
                new KeyValuePair<string, string>("staff_guid", Arg(args, "staff_guid")),
            });
        }

        /// <summary>
        /// R merge_link_table=mat, merge_link_guid, merge_template_type, merge_template_guid,
        /// merge_base64encode: the template's subject and htmlbody with each {column} filled from the
        /// matter row ("~^" there read as "&amp;").
        /// </summary>
        Result MergeTemplate(Dictionary<string, string> args)
        {
            if (Arg(args, "merge_link_table") != "mat") throw new Exception("merge_link_table must be mat");
            var template = Rows("SELECT subject, htmlbody FROM esq.template WHERE guid = @p0 AND template_type = @p1",
                Arg(args, "merge_template_guid"), Arg(args, "merge_template_type"));
            if (template.Count == 0) throw new Exception("no template " + args["merge_template_guid"]);
            var matter = Rows("SELECT * FROM esq.matter WHERE guid = @p0", Arg(args, "merge_link_guid"));
            if (matter.Count == 0) throw new Exception("no matter " + args["merge_link_guid"]);
            bool base64 = args.ContainsKey("merge_base64encode") && args["merge_base64encode"].Equals("Y", StringComparison.OrdinalIgnoreCase);
            Func<string, string> fill = s =>
            {
                string merged = Regex.Replace(s, @"\{(\w+)\}", m => matter[0].ContainsKey(m.Groups[1].Value)
                    ? Text(matter[0][m.Groups[1].Value]).Replace("~^", "&") : m.Value);
                return base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(merged)) : merged;
            };
            var res = new Result();
            res.Names.AddRange(new[] { "subject", "htmlbody" });
            res.Types.AddRange(new[] { "TEXT", "TEXT" });
            res.Rows.Add(new[] { fill(Text(template[0]["subject"])), fill(Text(template[0]["htmlbody"])) });
            return res;
        }

        /// <summary>
        /// FileUpload's multipart body: part QOBJ = "QOBJ::iid&amp;profile&amp;app&amp;action&amp;service&amp;hdx name&amp;query::QOBJ"
        /// and part file0. I on esq.AttachmentTable adds the attachment row; R on esq.InboxTable only keeps the file.
        /// </summary>
        string Upload(byte[] body, string contentType)
        {
            var meta = new Dictionary<string, string>();
            return Reply(meta, () =>
            {
                var b = Regex.Match(contentType, "boundary=\"?([^\";]+)");
                if (!b.Success) throw new AccessError("no boundary");
                string qobj = null;
                byte[] file = null;
                foreach (string part in Latin1.GetString(body).Split(new[] { "--" + b.Groups[1].Value }, StringSplitOptions.None))
                {
                    int end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) continue;
                    string content = part.Substring(end + 4);
                    if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content.Substring(0, content.Length - 2);
                    string name = Regex.Match(part.Substring(0, end), "name=\"([^\"]*)\"").Groups[1].Value;
                    if (name == "QOBJ") qobj = Encoding.UTF8.GetString(Latin1.GetBytes(content));
                    else if (name.StartsWith("file", StringComparison.Ordinal) && file == null) file = Latin1.GetBytes(content);
                }
                if (qobj == null || file == null) throw new AccessError("upload needs parts QOBJ and file0");
                var m = Regex.Match(qobj, @"^QOBJ::([^&]*)&([^&]*)&([^&]*)&([^&]*)&([^&]*)&(.*?)&(?=esq\.|where\b)(.*)::QOBJ$",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!m.Success) throw new AccessError("bad QOBJ");
                meta["HDXIID"] = m.Groups[1].Value;
                meta["HDXUID"] = m.Groups[2].Value;
                string action = m.Groups[4].Value, svc = m.Groups[5].Value, hdxName = m.Groups[6].Value;
                Result res;
                if (action == "I" && svc == "esq.AttachmentTable")
                {
                    string where;
                    res = Insert("attachment", Fields(m.Groups[7].Value, "attachment", out where));
                }
                else if (action == "R" && svc == "esq.InboxTable") res = new Result();
                else throw new AccessError("upload does not answer " + action + " on " + svc);
                kept[hdxName] = file;
                return res;
            });
        }

        /// <summary>
        /// "HDS\x18" + 15 fields joined by \x15 + "\x19"; field 13 is the data:
        /// "\x18\x18" + rows (\x16) of values (\x17) + "\x19,\x18" + column names + "\x19\x19".
        /// </summary>
        string Reply(Dictionary<string, string> meta, Func<Result> run)
        {
            var clock = Stopwatch.StartNew();
            Result res;
            string id = Guid.NewGuid().ToString("N");
            lock (gate)
            {
                try { res = run(); }
                catch (AccessError e) { res = new Result { Access = e.Message }; }
                catch (Exception e) { res = new Result { Message = e is SqliteException ? e.Message.Replace("SQLite error\r\n", "").Replace("SQLite error\n", "") : e.Message }; }
                if (replies.Count > 1000) replies.Clear();
                replies[id] = res;
            }
            string data = "\x18\x18" + string.Join("\x16", res.Rows.Select(r => string.Join("\x17", r.Select(Clean))))
                + "\x19,\x18" + string.Join("\x17", res.Names.Select(Clean)) + "\x19\x19";
            return Frame(meta, id, res.Access, res.Message, data, clock.ElapsedMilliseconds, res.Rows.Count);
        }

        /// <summary>M with HDXLID: one element per column of that reply, attributes name then type.</summary>
        string MetaReply(Dictionary<string, string> meta)
        {
            string lid = Meta(meta, "HDXLID");
            Result res;
            lock (gate) replies.TryGetValue(lid, out res);
            var xml = new StringBuilder("<HSDL><Response>");
            if (res != null)
                for (int i = 0; i < res.Names.Count; i++)
                    xml.Append("<Field name=\"" + SecurityElement.Escape(res.Names[i]) + "\" type=\"" + SecurityElement.Escape(res.Types[i]) + "\"/>");
            xml.Append("</Response></HSDL>");
            return Frame(meta, lid, "", res == null ? "unknown HDXLID " + lid : "", Clean(xml.ToString()), 0, 0);
        }

        string Frame(Dictionary<string, string> meta, string id, string access, string message, string data, long ms, int count)
        {
            var fields = new[]
            {
                "object", "HDX", "N", Clean(Licence ?? ""), Clean(access), Clean(Meta(meta, "HDXUID")), Clean(Meta(meta, "HDXIID")),
                id, Clean(message), "", "N", ms.ToString(CultureInfo.InvariantCulture), id, data, count.ToString(CultureInfo.InvariantCulture),
            };
            return "HDS\x18" + string.Join("\x15", fields) + "\x19";
        }

        static string Clean(string s)
        {
            return Regex.Replace(s ?? "", "[\x14-\x19]", "");
        }
    }
}
