/*
 * Drives the marketplace credential client against shared stub servers. It checks per-marketplace
 * storage, refusal by a server without marketplace support, mapping of HTTP failures and bad
 * arguments, and migration of encrypted local legacy files to the server. Every test builds its
 * own session from a fresh token, so its user and its forced statuses on the stub do not mix with
 * other tests. The "servers" collection keeps xUnit from running these tests in parallel with
 * others that share the stub.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ItemManiaAutoRelist.Stubs;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Jobs 5 and 6, behind the licence: the tests build the signed-in session themselves.
    /// </summary>
    [Collection("servers")]
    public class CredentialSyncTests
    {
        /// <summary>
        /// One shared stub instance. Flags set on it affect every test in the collection, which is
        /// why any flag change is undone in a finally block.
        /// </summary>
        private static readonly StubServers Servers = StubServers.Instance;
        private readonly FirebaseProductMarketplaceCredentialClient _client = new FirebaseProductMarketplaceCredentialClient();

        /// <summary>
        /// Builds a signed-in session without contacting a server. The token doubles as the key for
        /// ForcedStatus on the stub, and the user id is derived from it so each test has its own
        /// user.
        /// </summary>
        internal static ProductAuthSession Session(string token)
        {
            return new ProductAuthSession { UserId = "uid-" + token, IdToken = token, RefreshToken = "refresh-" + token, MainSessionId = Guid.NewGuid().ToString("N"), TokenExpiresUtc = DateTime.UtcNow.AddHours(1) };
        }

        [Fact]
        public async Task LoginsAreKeptPerMarketplace()
        {
            ProductAuthSession session = Session(Guid.NewGuid().ToString("N"));
            // With no marketplace argument the login goes to the regular set. " BAROTEM " is
            // accepted case- and space-insensitively as a separate set, and "itemmania" shares the
            // regular set, as the key list below shows.
            await _client.SaveAsync(session, 0, " seller ", " pw0", CancellationToken.None);
            await _client.SaveAsync(session, 4, "seller4", "pw4", CancellationToken.None, "itemmania");
            await _client.SaveAsync(session, 0, "baro", "bpw", CancellationToken.None, " BAROTEM ");

            Dictionary<int, AccountCredential> regular = await _client.LoadAllAsync(session, CancellationToken.None);
            // Keys come back in ascending slot order. The user id is returned trimmed, while the
            // password keeps its leading space.
            Assert.Equal(new[] { 0, 4 }, regular.Keys);
            Assert.Equal("seller", regular[0].UserId);
            Assert.Equal(" pw0", regular[0].Password);
            Dictionary<int, AccountCredential> barotem = await _client.LoadAllAsync(session, CancellationToken.None, "barotem");
            Assert.Equal("baro", Assert.Single(barotem).Value.UserId);

            // A delete without a marketplace only touches the regular set: the barotem slot 0
            // survives.
            await _client.DeleteAsync(session, 4, CancellationToken.None);
            Assert.Equal(new[] { 0 }, (await _client.LoadAllAsync(session, CancellationToken.None)).Keys);
            Assert.Single(await _client.LoadAllAsync(session, CancellationToken.None, "barotem"));
        }

        [Fact]
        public async Task BarotemWritesStopAtAServerThatPredatesMarketplaces()
        {
            ProductAuthSession session = Session(Guid.NewGuid().ToString("N"));
            // With the server flagged as older, every barotem call throws, while a regular load
            // still works and is empty because this user never saved.
            Servers.Credentials.PredatesMarketplaces = true;
            try
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => _client.SaveAsync(session, 1, "baro", "bpw", CancellationToken.None, "barotem"));
                await Assert.ThrowsAsync<InvalidOperationException>(() => _client.DeleteAsync(session, 1, CancellationToken.None, "barotem"));
                await Assert.ThrowsAsync<InvalidOperationException>(() => _client.LoadAllAsync(session, CancellationToken.None, "barotem"));
                Assert.Empty(await _client.LoadAllAsync(session, CancellationToken.None));
            }
            finally
            {
                Servers.Credentials.PredatesMarketplaces = false;
            }
            // After the flag is reset, barotem is still empty: the refused save stored nothing.
            Assert.Empty(await _client.LoadAllAsync(session, CancellationToken.None, "barotem"));
        }

        [Fact]
        public async Task RefusalsAndBadArguments()
        {
            string token = Guid.NewGuid().ToString("N");
            ProductAuthSession session = Session(token);
            // Status 401 is forced for this token only. The client surfaces it as
            // ProductAuthException, whereas 500 becomes InvalidOperationException whose message
            // carries "(HTTP 500)".
            Servers.ForcedStatus[token] = 401;
            await Assert.ThrowsAsync<ProductAuthException>(() => _client.SaveAsync(session, 0, "id", "pw", CancellationToken.None));
            await Assert.ThrowsAsync<ProductAuthException>(() => _client.LoadAllAsync(session, CancellationToken.None));
            Servers.ForcedStatus[token] = 500;
            Assert.Contains("(HTTP 500)", (await Assert.ThrowsAsync<InvalidOperationException>(() => _client.DeleteAsync(session, 0, CancellationToken.None))).Message);
            int sent;
            // sent serves only as the out target here and is overwritten on the next line.
            Servers.ForcedStatus.TryRemove(token, out sent);

            sent = Servers.Requests.Count;
            session.IdToken = " ";
            // A blank id token is refused before any request goes out, so the stub's request count
            // stays the same.
            await Assert.ThrowsAsync<ProductAuthException>(() => _client.LoadAllAsync(session, CancellationToken.None));
            Assert.Equal(sent, Servers.Requests.Count);
            session.IdToken = token;
            // A 33-character user id, slot 30 and slot -1 are all refused. The empty load
            // afterwards shows none of them reached the server.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _client.SaveAsync(session, 0, new string('i', 33), "pw", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => _client.SaveAsync(session, 30, "id", "pw", CancellationToken.None));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _client.DeleteAsync(session, -1, CancellationToken.None));
            Assert.Empty(await _client.LoadAllAsync(session, CancellationToken.None));

            // Binding to port 0 obtains a free port, and stopping the listener leaves nothing
            // behind it. The refused connection must come back as ProductAuthException rather than
            // a raw socket error.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            await Assert.ThrowsAsync<ProductAuthException>(() => FirebaseProductAuthClient.SendAsync("http://127.0.0.1:" + port + "/", "POST", "application/json", "{}", null, CancellationToken.None));
        }

        /// <summary>
        /// Writes the legacy on-disk format: "userId\npassword" in UTF-8, encrypted with the
        /// current user's DPAPI scope, at the legacy path for the account's regular credential
        /// index.
        /// </summary>
        private static void WriteLegacyFile(int accountIndex, string userId, string password)
        {
            string path = AccountCredentialStore.GetLegacyFilePath(AccountConfig.GetRegularCredentialIndex(accountIndex));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(userId + "\n" + password), null, DataProtectionScope.CurrentUser));
        }

        [Fact]
        public async Task LegacyLoginsMoveToTheServerAfterSignIn()
        {
            // Points the legacy folder at a fresh temporary directory so only this test's files
            // are found.
            AccountCredentialStore.LegacyFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            ProductAuthSession session = Session(Guid.NewGuid().ToString("N"));
            await _client.SaveAsync(session, 1, "server-one", "spw", CancellationToken.None);
            WriteLegacyFile(0, "legacy-zero", "lpw0");
            WriteLegacyFile(1, "legacy-one", "lpw1");

            // Returns 1 because only slot 0 is migrated. Slot 1 already exists on the server, and
            // the server's "server-one" wins over the legacy file.
            Assert.Equal(1, await ProductMarketplaceCredentialBootstrap.InitializeAsync(session, CancellationToken.None));
            Dictionary<int, AccountCredential> held = await _client.LoadAllAsync(session, CancellationToken.None);
            Assert.Equal("legacy-zero", held[0].UserId);
            Assert.Equal("server-one", held[1].UserId);
            // After migration the legacy files are deleted and the local store is filled from the
            // server's values, with slot 2 still empty.
            Assert.Empty(Directory.GetFiles(AccountCredentialStore.LegacyFolderPath));
            Assert.Equal("lpw0", AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(0)).Password);
            Assert.Equal("server-one", AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(1)).UserId);
            Assert.Null(AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(2)));

            // A legacy user id of 33 characters makes the whole bootstrap throw. Its file stays on
            // disk and the server keeps just its two entries.
            WriteLegacyFile(2, new string('x', 33), "lpw2");
            await Assert.ThrowsAsync<InvalidOperationException>(() => ProductMarketplaceCredentialBootstrap.InitializeAsync(session, CancellationToken.None));
            Assert.NotNull(AccountCredentialStore.LoadLegacyRegularFile(AccountConfig.GetRegularCredentialIndex(2)));
            Assert.Equal(2, (await _client.LoadAllAsync(session, CancellationToken.None)).Count);
        }
    }
}
