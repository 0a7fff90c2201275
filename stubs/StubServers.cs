/*
 * Test stand-in for every server the product code calls: one HttpListener on 127.0.0.1 at a free
 * port. WebRequest.RegisterPrefix points each fixed https host of the code at it, rewriting
 * https://HOST/PATH?QUERY to http://127.0.0.1:PORT/HOST/PATH?QUERY, and the first path segment picks
 * the stand-in: the credential server, the notification server and the realtime database do real
 * work; the sign-in and licence hosts always refuse. ForcedStatus makes every stand-in answer a
 * status instead to one bearer token, as for a revoked token. Requests logs "HOST/PATH" per call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist.Stubs
{
    internal sealed class StubServers : IWebRequestCreate
    {
        private static readonly Lazy<StubServers> Shared = new Lazy<StubServers>(() => new StubServers());
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Unless ForcedStatus holds the bearer token, each call to these hosts gets 400 with
        /// INVALID_REFRESH_TOKEN in this stub. Google's securetoken and identitytoolkit services
        /// instead answer a valid token refresh or sign-in with tokens, and Firestore serves
        /// documents to an authorized request.
        /// </summary>
        private static readonly string[] RefusingHosts =
        {
            "securetoken.googleapis.com", "identitytoolkit.googleapis.com", "firestore.googleapis.com",
            "license-functions.example", "payments.example"
        };

        internal readonly CredentialServerStub Credentials = new CredentialServerStub();
        internal readonly NotificationServerStub Notifications = new NotificationServerStub();
        internal readonly RealtimeDatabaseStub Realtime = new RealtimeDatabaseStub();
        internal readonly ConcurrentDictionary<string, int> ForcedStatus = new ConcurrentDictionary<string, int>();
        internal readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;

        internal static StubServers Instance
        {
            get { return Shared.Value; }
        }

        private StubServers()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            _listener.Start();
            var hosts = new List<string>(RefusingHosts) { "credentials.example", "notifications.example", "product-license-default-rtdb.firebasedatabase.example" };
            foreach (string host in hosts) WebRequest.RegisterPrefix("https://" + host + "/", this);
            Task.Run(AcceptLoopAsync);
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.Create("http://127.0.0.1:" + _port + "/" + uri.Host + uri.PathAndQuery);
        }

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync().ConfigureAwait(false);
                Task ignored = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2);
                string host = parts[0];
                string path = "/" + (parts.Length > 1 ? parts[1] : "");
                Requests.Enqueue(host + path);
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string token = BearerToken(context.Request);
                int forced;
                if (token != null && ForcedStatus.TryGetValue(token, out forced)) Reply(context, forced, "{\"error\":{\"message\":\"FORCED\"}}");
                else if (host == "credentials.example") Credentials.Handle(context, path, token, body);
                else if (host == "notifications.example") Notifications.Handle(context, path, token, body);
                else if (host == "product-license-default-rtdb.firebasedatabase.example") await Realtime.HandleAsync(context, path, token, body).ConfigureAwait(false);
                else Reply(context, 400, "{\"error\":{\"message\":\"INVALID_REFRESH_TOKEN\"}}");
            }
            catch (Exception)
            {
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The bearer token of the Authorization header, else the auth query parameter, else null.
        /// </summary>
        private static string BearerToken(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            string token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : request.QueryString["auth"];
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }

        internal static Dictionary<string, object> ParseObject(string body)
        {
            try { return Json.Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        internal static void Reply(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
