/*
 * Test stand-in for the marketplace-credential server (save, delete and list per marketplace),
 * reached through StubServers. Logins are kept per bearer token, the stand-in for the signed-in
 * user, then marketplace and account index. PredatesMarketplaces makes it act as a server that
 * predates marketplaces: it ignores the marketplace field and echoes none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ItemManiaAutoRelist.Stubs
{
    /// <summary>
    /// Handles all three paths in one locked pass keyed by token and marketplace: listing returns
    /// that pair's logins in ascending account index, while delete and save first need an integer
    /// account_index, else 400, so an unknown path gets 404 only when one is present; save also
    /// rejects an empty id or password.
    /// </summary>
    internal sealed class CredentialServerStub
    {
        internal volatile bool PredatesMarketplaces;
        private readonly object _sync = new object();
        private readonly Dictionary<string, SortedDictionary<int, string[]>> _logins = new Dictionary<string, SortedDictionary<int, string[]>>();

        internal void Handle(HttpListenerContext context, string path, string token, string body)
        {
            if (token == null) { StubServers.Reply(context, 401, "{}"); return; }
            Dictionary<string, object> request = StubServers.ParseObject(body);
            if (request == null) { StubServers.Reply(context, 400, "{}"); return; }
            object value;
            string marketplace = !PredatesMarketplaces && request.TryGetValue("marketplace", out value) && value is string
                ? (string)value : "itemmania";
            bool hasIndex = request.TryGetValue("account_index", out value) && value is int;
            int index = hasIndex ? (int)value : -1;
            lock (_sync)
            {
                SortedDictionary<int, string[]> logins;
                if (!_logins.TryGetValue(token + "|" + marketplace, out logins))
                    _logins[token + "|" + marketplace] = logins = new SortedDictionary<int, string[]>();
                if (path == "/listMarketplaceCredentials")
                {
                    var reply = new Dictionary<string, object>();
                    if (!PredatesMarketplaces) reply["marketplace"] = marketplace;
                    reply["credentials"] = logins.Select(pair => new Dictionary<string, object>
                    {
                        { "account_index", pair.Key }, { "marketplace_account_id", pair.Value[0] }, { "marketplace_password", pair.Value[1] }
                    }).ToArray();
                    StubServers.Reply(context, 200, StubServers.Json.Serialize(reply));
                    return;
                }
                if (!hasIndex) { StubServers.Reply(context, 400, "{}"); return; }
                if (path == "/deleteMarketplaceCredential")
                {
                    logins.Remove(index);
                    StubServers.Reply(context, 200, "{}");
                    return;
                }
                if (path != "/saveMarketplaceCredential") { StubServers.Reply(context, 404, "{}"); return; }
                string userId = request.TryGetValue("marketplace_account_id", out value) ? value as string : null;
                string password = request.TryGetValue("marketplace_password", out value) ? value as string : null;
                if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password)) { StubServers.Reply(context, 400, "{}"); return; }
                logins[index] = new[] { userId, password };
                StubServers.Reply(context, 200, "{}");
            }
        }
    }
}
