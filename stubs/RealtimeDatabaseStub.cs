/*
 * Test stand-in for the realtime database's REST interface, reached through StubServers, for the
 * main_session_signals/{uid}.json nodes only. A GET with Accept: text/event-stream stays open: it
 * sends "event: put" with {"path":"/","data":<value or null>} at once and again after each PUT,
 * and a keep-alive event each second, as the real database does; a PUT stores the JSON body and
 * pushes it to the open streams. A missing auth gives 401.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist.Stubs
{
    internal sealed class RealtimeDatabaseStub
    {
        private const string Prefix = "/main_session_signals/";
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Dictionary<string, List<Stream>> _streams = new Dictionary<string, List<Stream>>();

        internal int OpenStreams(string uid)
        {
            lock (_sync) return _streams.ContainsKey(uid) ? _streams[uid].Count : 0;
        }

        internal async Task HandleAsync(HttpListenerContext context, string path, string token, string body)
        {
            if (token == null) { StubServers.Reply(context, 401, "{\"error\":\"Permission denied\"}"); return; }
            if (!path.StartsWith(Prefix, StringComparison.Ordinal) || !path.EndsWith(".json", StringComparison.Ordinal))
            {
                StubServers.Reply(context, 404, "{}");
                return;
            }
            string uid = Uri.UnescapeDataString(path.Substring(Prefix.Length, path.Length - Prefix.Length - 5));
            if (context.Request.HttpMethod == "PUT")
            {
                if (StubServers.ParseObject(body) == null) { StubServers.Reply(context, 400, "{}"); return; }
                lock (_sync)
                {
                    _values[uid] = body;
                    foreach (Stream stream in (_streams.ContainsKey(uid) ? _streams[uid] : new List<Stream>()).ToArray()) Send(uid, stream, "put", Envelope(uid));
                }
                StubServers.Reply(context, 200, body);
                return;
            }
            if ((context.Request.AcceptTypes == null || Array.IndexOf(context.Request.AcceptTypes, "text/event-stream") < 0))
            {
                lock (_sync) StubServers.Reply(context, 200, _values.ContainsKey(uid) ? _values[uid] : "null");
                return;
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            Stream output = context.Response.OutputStream;
            lock (_sync)
            {
                if (!_streams.ContainsKey(uid)) _streams[uid] = new List<Stream>();
                _streams[uid].Add(output);
                Send(uid, output, "put", Envelope(uid));
            }
            while (true)
            {
                await Task.Delay(1000).ConfigureAwait(false);
                lock (_sync)
                {
                    if (!_streams[uid].Contains(output) || !Send(uid, output, "keep-alive", "null")) break;
                }
            }
            context.Response.Abort();
        }

        private string Envelope(string uid)
        {
            return "{\"path\":\"/\",\"data\":" + (_values.ContainsKey(uid) ? _values[uid] : "null") + "}";
        }

        /// <summary>
        /// Called under the lock; a stream whose client has gone is dropped and gives false.
        /// </summary>
        private bool Send(string uid, Stream stream, string eventName, string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("event: " + eventName + "\ndata: " + data + "\n\n");
            try
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            }
            catch (Exception)
            {
                _streams[uid].Remove(stream);
                return false;
            }
        }
    }
}
