/*
 * Test stand-in for the cloud-notification server (publish an event, complete a trade), reached
 * through StubServers. It keeps what it accepts per bearer token, in order, as the path and the
 * JSON body; an event id it already holds gives 409, and a missing event id, kind, title or
 * message gives 400.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ItemManiaAutoRelist.Stubs
{
    internal sealed class NotificationServerStub
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, List<Tuple<string, Dictionary<string, object>>>> _accepted =
            new Dictionary<string, List<Tuple<string, Dictionary<string, object>>>>();

        internal List<Tuple<string, Dictionary<string, object>>> Accepted(string token)
        {
            lock (_sync)
            {
                List<Tuple<string, Dictionary<string, object>>> accepted;
                return _accepted.TryGetValue(token, out accepted) ? accepted.ToList() : new List<Tuple<string, Dictionary<string, object>>>();
            }
        }

        internal void Handle(HttpListenerContext context, string path, string token, string body)
        {
            if (token == null) { StubServers.Reply(context, 401, "{}"); return; }
            Dictionary<string, object> request = StubServers.ParseObject(body);
            string[] required = path == "/publishNotificationEvent" ? new[] { "event_id", "kind", "title", "message" }
                : path == "/completeNotificationTrade" ? new[] { "trade_id" } : null;
            if (required == null) { StubServers.Reply(context, 404, "{}"); return; }
            object value;
            if (request == null || required.Any(key => !request.TryGetValue(key, out value) || string.IsNullOrWhiteSpace(value as string)))
            {
                StubServers.Reply(context, 400, "{}");
                return;
            }
            lock (_sync)
            {
                List<Tuple<string, Dictionary<string, object>>> accepted;
                if (!_accepted.TryGetValue(token, out accepted)) _accepted[token] = accepted = new List<Tuple<string, Dictionary<string, object>>>();
                if (request.ContainsKey("event_id") && accepted.Any(item => Equals(item.Item2.ContainsKey("event_id") ? item.Item2["event_id"] : null, request["event_id"])))
                {
                    StubServers.Reply(context, 409, "{}");
                    return;
                }
                accepted.Add(Tuple.Create(path, request));
            }
            StubServers.Reply(context, 200, "{}");
        }
    }
}
