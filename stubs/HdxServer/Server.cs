// Stand-in for the practice-management server, for this add-in's host and tests: the server
// object (in-memory SQLite, HttpListener on 127.0.0.1) and the command-line start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace HdxServer
{
    public partial class Server : IDisposable
    {
        const string FilesPath = "/esb/ext/repository/files/";

        readonly SqliteConnection db;
        readonly object gate = new object();
        HttpListener listener;

        /// <summary>The value sent in reply header field 3; null or empty means the licence is refused.</summary>
        public string Licence { get; set; }

        public int Port { get; private set; }

        /// <summary>What the add-in's URL setting holds.</summary>
        public string Url { get { return "http://127.0.0.1:" + Port + "/esq"; } }

        public Server()
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            Execute("ATTACH DATABASE ':memory:' AS esq;" + Schema.Sql);
        }

        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            listener = l;
            Port = port;
            l.BeginGetContext(OnContext, l);
        }

        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l != null) l.Close();
        }

        public void Dispose()
        {
            Stop();
            lock (gate) db.Dispose();
        }

        /// <summary>Runs seed SQL or test rows; several statements are allowed.</summary>
        public void Execute(string sql)
        {
            lock (gate)
                using (var cmd = Command(sql)) cmd.ExecuteNonQuery();
        }

        /// <summary>Reads rows back; args are bound as @p0, @p1...; NULL reads as null.</summary>
        public List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (gate)
                using (var cmd = Command(sql, args))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
            return rows;
        }

        SqliteCommand Command(string sql, params object[] args)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs a query and answers its rows as text, from row skip on, at most take rows.</summary>
        Result Select(string sql, string prefix, int skip, int take, params object[] args)
        {
            var res = new Result();
            using (var cmd = Command(sql, args))
            using (var r = cmd.ExecuteReader())
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    res.Names.Add(prefix + r.GetName(i));
                    string type = r.GetDataTypeName(i);
                    res.Types.Add(string.IsNullOrEmpty(type) ? "TEXT" : type);
                }
                for (int n = 0; res.Rows.Count < take && r.Read(); n++)
                {
                    if (n < skip) continue;
                    var row = new string[r.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = Text(r.IsDBNull(i) ? null : r.GetValue(i));
                    res.Rows.Add(row);
                }
            }
            return res;
        }

        static string Text(object v)
        {
            var bytes = v as byte[];
            return bytes != null ? Convert.ToBase64String(bytes) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        void OnContext(IAsyncResult ar)
        {
            var l = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try { ctx = l.EndGetContext(ar); }
            catch (Exception) { return; }
            try { l.BeginGetContext(OnContext, l); } catch (Exception) { }
            try { Handle(ctx); }
            catch (Exception e)
            {
                try { Send(ctx.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch (Exception) { }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            int files = path.IndexOf(FilesPath, StringComparison.Ordinal);
            if (req.HttpMethod == "GET" && files >= 0)
            {
                byte[] bytes;
                lock (gate) kept.TryGetValue(Uri.UnescapeDataString(path.Substring(files + FilesPath.Length)), out bytes);
                if (bytes == null) Send(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("no such file"));
                else Send(ctx.Response, 200, "application/octet-stream", bytes);
            }
            else if (req.HttpMethod == "POST" && path.EndsWith("/SRB", StringComparison.Ordinal))
            {
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                string type = req.ContentType ?? "";
                string reply = type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)
                    ? Upload(body, type) : Answer(Encoding.UTF8.GetString(body));
                Send(ctx.Response, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(reply));
            }
            else Send(ctx.Response, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        static void Send(HttpListenerResponse resp, int status, string type, byte[] bytes)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.Close();
        }

        /// <summary>args: port [seedFile]. Runs until Enter, until stdin closes, or until killed.</summary>
        public static void Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: HdxServer <port> [seed.sql]");
                Environment.Exit(2);
                return;
            }
            using (var server = new Server())
            {
                if (args.Length > 1) server.Execute(File.ReadAllText(args[1]));
                server.Start(port);
                Console.WriteLine(server.Url);
                // Started in the background stdin is /dev/null, which is at its end at once; then
                // only killing the process stops it.
                if (Console.ReadLine() == null && StdinIsDevNull()) Thread.Sleep(Timeout.Infinite);
            }
        }

        [DllImport("libc")]
        static extern IntPtr readlink(string path, byte[] buf, IntPtr size);

        static bool StdinIsDevNull()
        {
            try
            {
                var buf = new byte[64];
                long n = (long)readlink("/proc/self/fd/0", buf, (IntPtr)buf.Length);
                return n > 0 && Encoding.ASCII.GetString(buf, 0, (int)n) == "/dev/null";
            }
            catch (Exception) { return false; }
        }
    }
}
