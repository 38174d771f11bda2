// Stand-in of the JALNOTIA account/auth/sync server (not part of the add-in): a small HTTP server
// on 127.0.0.1 that replaces the hosted backend the add-in calls at JalnotiaBackendConfig.ProjectUrl
// (point the add-in at it with the environment variable JALNOTIA_BACKEND_URL). Each API lives in
// its own file and registers its paths in the route table here; every request must carry the
// project key in the "apikey" header. Run it as a program (port from the command line) or start
// it in-process.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace JALNOTIA.Backend
{
    /// <summary>One POST request: its path, query, JSON body and bearer token.</summary>
    public sealed class BackendRequest
    {
        public string Path { get; internal set; }
        public NameValueCollection Query { get; internal set; }
        public Dictionary<string, object> Body { get; internal set; }
        public string BearerToken { get; internal set; }

        /// <summary>A string member of the body, trimmed; null when missing or not a string.</summary>
        public string Text(string key)
        {
            object value;
            return Body.TryGetValue(key, out value) && value is string ? ((string)value).Trim() : null;
        }
    }

    public sealed class BackendReply
    {
        public BackendReply(int status, Dictionary<string, object> body)
        {
            Status = status;
            Body = body;
        }

        public int Status { get; }
        public Dictionary<string, object> Body { get; }
    }

    public sealed class BackendServer : IDisposable
    {
        /// <summary>The project key the add-in sends (JalnotiaBackendConfig.PublishableKey).</summary>
        public const string PublishableKey = "YOUR_PUBLISHABLE_KEY";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<BackendRequest, BackendReply>> routes =
            new Dictionary<string, Func<BackendRequest, BackendReply>>(StringComparer.Ordinal);

        public BackendServer(int port)
        {
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            Auth = new AuthApi(this);
            Accounts = new AccountApi(this);
            CloudSync = new SyncApi(this);
        }

        /// <summary>The address to put in JALNOTIA_BACKEND_URL.</summary>
        public string Url { get; }
        public AuthApi Auth { get; }
        public AccountApi Accounts { get; }
        public SyncApi CloudSync { get; }

        /// <summary>Held while a request (or a test's set-up call) works on the in-memory store.</summary>
        internal object Sync { get; } = new object();

        public static void Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: JalnotiaBackend.exe <port>");
                Environment.Exit(2);
                return;
            }

            using (var server = new BackendServer(port))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                server.Start();
                Console.WriteLine("JALNOTIA backend stand-in listening on " + server.Url + " (Ctrl+C stops it).");
                stop.WaitOne();
            }
        }

        /// <summary>Registers the handler of one path (without query).</summary>
        public void Route(string path, Func<BackendRequest, BackendReply> handler)
        {
            routes.Add(path, handler);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "JALNOTIA backend" }.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        public static BackendReply Reply(int status, params object[] keysAndValues)
        {
            var body = new Dictionary<string, object>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
                if (keysAndValues[i + 1] != null)
                    body[(string)keysAndValues[i]] = keysAndValues[i + 1];
            return new BackendReply(status, body);
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            BackendReply reply;
            try
            {
                reply = Handle(context.Request);
            }
            catch (Exception ex)
            {
                reply = Reply(500, "ok", false, "error", "Server error: " + ex.Message);
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Write(reply.Body));
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private BackendReply Handle(HttpListenerRequest http)
        {
            Func<BackendRequest, BackendReply> handler;
            if (!routes.TryGetValue(http.Url.AbsolutePath, out handler))
                return Reply(404, "ok", false, "error", "No route " + http.Url.AbsolutePath + ".", "msg", "Not found.");
            if (http.HttpMethod != "POST")
                return Reply(405, "ok", false, "error", "Only POST is served.", "msg", "Only POST is served.");
            if (http.Headers["apikey"] != PublishableKey)
                return Reply(401, "ok", false, "error", "Invalid API key.", "msg", "Invalid API key.");

            string text;
            using (var reader = new StreamReader(http.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            Dictionary<string, object> body;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? new Dictionary<string, object>() : Json.Parse(text) as Dictionary<string, object>;
            }
            catch (FormatException)
            {
                body = null;
            }
            if (body == null)
                return Reply(400, "ok", false, "error", "The request body is not a JSON object.", "msg", "The request body is not a JSON object.");

            string authorization = http.Headers["Authorization"] ?? string.Empty;
            var request = new BackendRequest
            {
                Path = http.Url.AbsolutePath,
                Query = http.QueryString,
                Body = body,
                BearerToken = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? authorization.Substring(7).Trim()
                    : null
            };

            // One request at a time works on the in-memory store.
            lock (Sync)
                return handler(request);
        }
    }
}
