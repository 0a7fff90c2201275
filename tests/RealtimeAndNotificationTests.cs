/*
 * Tests the main-session realtime listener against the stub realtime database, and the cloud
 * notification coordinator and client against the stub notification server. The listener tests
 * check which signals count as a takeover, and when a stream is opened or closed. The notification
 * tests check the order in which queued events are published and how their fields are shaped. They
 * also check whether server refusals drop an event, refresh the token or hold the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ItemManiaAutoRelist.Stubs;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Jobs 7 and 8, behind the licence: the tests build the signed-in session themselves.
    /// </summary>
    [Collection("servers")]
    public class RealtimeAndNotificationTests
    {
        /// <summary>
        /// Shared stub that counts open streams, forced statuses, requests and accepted
        /// notifications for every test in the collection.
        /// </summary>
        private static readonly StubServers Servers = StubServers.Instance;

        /// <summary>
        /// Writes the signal JSON for the session's user directly, passing the id token as the auth
        /// query parameter.
        /// </summary>
        private static void PutSignal(ProductAuthSession session, string json)
        {
            var request = (HttpWebRequest)WebRequest.Create("https://product-license-default-rtdb.firebasedatabase.example/main_session_signals/" + session.UserId + ".json?auth=" + session.IdToken);
            request.Method = "PUT";
            byte[] body = Encoding.UTF8.GetBytes(json);
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (request.GetResponse()) { }
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 s), then asserts, so a timeout fails with
        /// the condition still false.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition)
        {
            for (int attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(100);
            Assert.True(condition());
        }

        [Fact]
        public async Task ListenerReportsOnlyATakeoverBySomeOtherSession()
        {
            ProductAuthSession session = CredentialSyncTests.Session(Guid.NewGuid().ToString("N"));
            // The signal carries this session's own id, so it is not a takeover and nothing should
            // be reported.
            PutSignal(session, "{\"sessionId\":\"" + session.MainSessionId + "\",\"deviceId\":\"this-pc\"}");
            var signals = new List<ProductMainSessionRealtimeSignal>();
            using (var listener = new FirebaseProductMainSessionRealtimeListener())
            {
                // The handler stops the listener itself, so after the first takeover the stream
                // closes and later signals go unreported.
                listener.Start(() => session, signal => { lock (signals) signals.Add(signal); listener.Stop(); return Task.FromResult(0); }, CancellationToken.None);
                await WaitFor(() => Servers.Realtime.OpenStreams(session.UserId) == 1);
                await Task.Delay(500);
                Assert.Empty(signals);

                string other = Guid.NewGuid().ToString("N");
                // The session id matches case-insensitively and is reported lowercase. The device
                // id is lowercased, the version trimmed, and changedAt is read as milliseconds
                // since the Unix epoch in UTC.
                PutSignal(session, "{\"sessionId\":\"" + other.ToUpperInvariant() + "\",\"deviceId\":\"OTHER-PC\",\"appVersion\":\" 1.52 \",\"changedAt\":1785546123005}");
                await WaitFor(() => signals.Count == 1);
                ProductMainSessionRealtimeSignal taken = signals[0];
                Assert.Equal(other, taken.SessionId);
                Assert.Equal("other-pc", taken.DeviceId);
                Assert.Equal("1.52", taken.AppVersion);
                Assert.Equal(new DateTime(2026, 8, 1, 1, 2, 3, 5, DateTimeKind.Utc), taken.ChangedAtUtc);
                await WaitFor(() => Servers.Realtime.OpenStreams(session.UserId) == 0);
                PutSignal(session, "{\"sessionId\":\"" + Guid.NewGuid().ToString("N") + "\"}");
                await Task.Delay(1500);
                Assert.Single(signals);
                Assert.Equal(0, Servers.Realtime.OpenStreams(session.UserId));
            }
        }

        [Fact]
        public async Task ListenerWaitsWhileTheSessionIsUnusable()
        {
            ProductAuthSession session = CredentialSyncTests.Session(Guid.NewGuid().ToString("N"));
            // An uppercase main session id makes the session unusable, so no stream opens.
            // Lowercasing it later lets the listener connect without a restart, because it
            // re-reads the session through the getter each time.
            session.MainSessionId = session.MainSessionId.ToUpperInvariant();
            using (var listener = new FirebaseProductMainSessionRealtimeListener())
            {
                listener.Start(() => session, signal => Task.FromResult(0), CancellationToken.None);
                await Task.Delay(1500);
                Assert.Equal(0, Servers.Realtime.OpenStreams(session.UserId));
                session.MainSessionId = session.MainSessionId.ToLowerInvariant();
                await WaitFor(() => Servers.Realtime.OpenStreams(session.UserId) == 1);
                listener.Stop();
                await WaitFor(() => Servers.Realtime.OpenStreams(session.UserId) == 0);
            }
        }

        /// <summary>
        /// Compares values as strings, so a numeric account_index reads as "0".
        /// </summary>
        private static string Field(Tuple<string, Dictionary<string, object>> accepted, string key)
        {
            return Convert.ToString(accepted.Item2[key]);
        }

        [Fact]
        public async Task QueuedAlertsReachTheServerPurchasesFirst()
        {
            ProductAuthSession session = CredentialSyncTests.Session(Guid.NewGuid().ToString("N"));
            // A local login for account 0 lets titles show the seller id.
            AccountCredentialStore.Save(AccountConfig.GetRegularCredentialIndex(0), "seller-a", "pw");
            using (var coordinator = new ProductCloudNotificationCoordinator(session, new FirebaseProductAuthClient(), null, null))
            {
                // The purchase was recorded second but is published first. A blank message and a
                // chat link on another host are dropped. The two completion calls for one trade
                // yield a single /completeNotificationTrade request, sent last.
                coordinator.Record("숨김 해제 실패:\n테스트", 1);
                coordinator.Record("판매 완료", 0, new ProductCloudNotificationMetadata { TradeId = "2026120100001", ChatChannelNo = "77", ChatType = "sell" });
                coordinator.Record("  \r\n", 0);
                coordinator.RecordBarotemChat(2, " baro ", "https://barotem.com/chat/view/409", "No. 397-408", "");
                coordinator.RecordBarotemChat(2, "baro", "https://evil.example/chat/view/409", "1", "x");
                coordinator.RecordBarotemManualLoginRequired(2, "baro");
                coordinator.RecordTradeCompletion(0, "T-2026120100001");
                coordinator.RecordTradeCompletion(0, "2026120100001");
                await coordinator.ProcessPendingAsync();
            }

            List<Tuple<string, Dictionary<string, object>>> accepted = Servers.Notifications.Accepted(session.IdToken);
            Assert.Equal(new[] { "/publishNotificationEvent", "/publishNotificationEvent", "/publishNotificationEvent", "/publishNotificationEvent", "/completeNotificationTrade" }, accepted.Select(item => item.Item1));
            // Account index 0 is shown as "계정 1", the seller id comes from the local store, and
            // the metadata's TradeId becomes trade_id.
            Assert.Equal("계정 1 (seller-a) · 재등록 처리 완료", Field(accepted[0], "title"));
            Assert.Equal("success", Field(accepted[0], "kind"));
            Assert.Equal("2026120100001", Field(accepted[0], "trade_id"));
            Assert.Equal("itemmania", Field(accepted[0], "marketplace"));
            Assert.Equal("seller-a", Field(accepted[0], "marketplace_account_id"));
            Assert.Equal("barotem", Field(accepted[1], "marketplace"));
            Assert.Equal("https://www.barotem.com/chat/view/409", Field(accepted[1], "chat_url"));
            // Only digits are kept from "No. 397-408". The empty chat message is replaced by the
            // default text, and the newline in the warning collapses to a space.
            Assert.Equal("397408", Field(accepted[1], "product_number"));
            Assert.Equal("신규 채팅이 도착했습니다", Field(accepted[1], "message"));
            Assert.Equal("warning", Field(accepted[2], "kind"));
            Assert.Equal("숨김 해제 실패: 테스트", Field(accepted[2], "message"));
            Assert.Equal("계정 3 (baro) · 바로템 로그인 확인 필요", Field(accepted[3], "title"));
            Assert.Equal("0", Field(accepted[4], "account_index"));
            Assert.Equal(ProductDeviceIdentity.GetShortDeviceCode(), Field(accepted[0], "source_device"));
        }

        [Fact]
        public async Task ServerRefusalsDropRetryOrHoldTheQueue()
        {
            string token = Guid.NewGuid().ToString("N");
            ProductAuthSession session = CredentialSyncTests.Session(token);
            var client = new FirebaseProductCloudNotificationClient();
            // Publishing the same EventId twice is accepted once. A blank title is then refused
            // with 400, which surfaces as StatusCode.
            var duplicate = new ProductCloudNotificationEvent { EventId = "same", Kind = "information", Title = "t", Message = "m", CreatedAtUtc = DateTime.UtcNow };
            await client.PublishAsync(session, duplicate, CancellationToken.None);
            await client.PublishAsync(session, duplicate, CancellationToken.None);
            duplicate.Title = " ";
            Assert.Equal(400, (await Assert.ThrowsAsync<ProductCloudNotificationHttpException>(() => client.PublishAsync(session, duplicate, CancellationToken.None))).StatusCode);
            Assert.Single(Servers.Notifications.Accepted(token));

            var logs = new List<string>();
            using (var coordinator = new ProductCloudNotificationCoordinator(session, new FirebaseProductAuthClient(), null, logs.Add))
            {
                // A forced 400 drops the event and writes one log line, so "dropped" never
                // arrives.
                Servers.ForcedStatus[token] = 400;
                coordinator.Record("dropped", -1);
                await coordinator.ProcessPendingAsync();
                Assert.Single(logs);

                // A 401 costs one publish attempt plus one token refresh request. The event stays
                // queued, and the next pass sends nothing at all.
                Servers.ForcedStatus[token] = 401;
                coordinator.Record("held", -1);
                int before = Servers.Requests.Count;
                await coordinator.ProcessPendingAsync();
                Assert.Equal(new[] { "notifications.example/publishNotificationEvent", "securetoken.googleapis.com/v1/token" }, Servers.Requests.Skip(before));
                await coordinator.ProcessPendingAsync();
                Assert.Equal(before + 2, Servers.Requests.Count);

                int removed;
                Servers.ForcedStatus.TryRemove(token, out removed);
                // With the forced status removed, FlushAsync delivers the held event, so the
                // server ends with the earlier "m" followed by "held".
                await coordinator.FlushAsync();
            }
            Assert.Equal(new[] { "m", "held" }, Servers.Notifications.Accepted(token).Select(item => Field(item, "message")));
        }
    }
}
