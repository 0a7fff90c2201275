/*
 * Keeps a streaming connection open to the user's node under main_session_signals in a Firebase
 * Realtime Database, and calls a handler when that node names a session id other than the one this
 * process holds. Start launches RunAsync, a reconnect loop that reads the session from the
 * provider, passes it to ListenOnceAsync and backs off after failures. ListenOnceAsync parses the
 * server-sent event stream and hands put and patch payloads to ParseSignal. Stop, Dispose and the
 * caller's lifetime token all end the loop through one linked cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductMainSessionRealtimeListener : IDisposable
    {
        private const string DatabaseBaseUrl = "https://product-license-default-rtdb.firebasedatabase.example";
        /// <summary>
        /// Payloads longer than this many characters make Deserialize throw inside ListenOnceAsync,
        /// which ends that connection and sends RunAsync into its backoff.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        /// <summary>
        /// Replaced on every Start and cleared by Stop; it is linked to the caller's lifetime
        /// token, so cancelling either one ends the loop and aborts any open request.
        /// </summary>
        private CancellationTokenSource _runCancellation;
        private Task _runTask;

        internal void Start(
            Func<ProductAuthSession> sessionProvider,
            Func<ProductMainSessionRealtimeSignal, Task> replacementHandler,
            CancellationToken lifetimeToken)
        {
            // Cancels any loop already running so that two listeners never stream at once; the old
            // loop is signalled but not awaited.
            Stop();
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
            _runTask = RunAsync(sessionProvider, replacementHandler, _runCancellation.Token);
        }

        internal void Stop()
        {
            CancellationTokenSource cancellation = _runCancellation;
            _runCancellation = null;
            if (cancellation == null)
            {
                return;
            }

            // Cancel runs registered callbacks such as request.Abort synchronously, and an
            // exception from one of them must not keep the source from being disposed.
            try
            {
                cancellation.Cancel();
            }
            catch
            {
            }

            cancellation.Dispose();
        }

        /// <summary>
        /// Runs until the token is cancelled. A missing or malformed session is polled again after
        /// the current delay. A listen that returns normally, after the handler ran, reconnects at
        /// once with the delay reset to 1 s.
        /// </summary>
        private async Task RunAsync(
            Func<ProductAuthSession> sessionProvider,
            Func<ProductMainSessionRealtimeSignal, Task> replacementHandler,
            CancellationToken token)
        {
            int retrySeconds = 1;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The provider is read again on each pass, so a refreshed token or a new main
                    // session id takes effect on the next connection.
                    ProductAuthSession session = sessionProvider == null ? null : sessionProvider();
                    if (!HasUsableSession(session))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(retrySeconds), token).ConfigureAwait(false);
                        continue;
                    }

                    await ListenOnceAsync(session, replacementHandler, token).ConfigureAwait(false);
                    retrySeconds = 1;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    try
                    {
                        // If cancellation arrives during the wait, the delay throws at once and
                        // the loop stops, even when the failure itself came from an aborted
                        // request.
                        await Task.Delay(TimeSpan.FromSeconds(retrySeconds), token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }

                    retrySeconds = Math.Min(30, retrySeconds * 2);
                }
            }
        }

        private async Task ListenOnceAsync(
            ProductAuthSession session,
            Func<ProductMainSessionRealtimeSignal, Task> replacementHandler,
            CancellationToken token)
        {
            string currentSessionId = (session.MainSessionId ?? "").Trim().ToLowerInvariant();
            // The id token travels as the auth query parameter, and both it and the user id are
            // escaped. The .json path together with the event-stream Accept header asks the
            // database to stream changes.
            string url = string.Concat(
                DatabaseBaseUrl,
                "/main_session_signals/",
                Uri.EscapeDataString(session.UserId),
                ".json?",
                "auth=",
                Uri.EscapeDataString(session.IdToken));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "text/event-stream";
            request.UserAgent = "TorbeRioAutoRelist/" + ProductBuildInfo.VersionText;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.KeepAlive = true;
            // Waiting for the response has no limit, but a read that gets no bytes for 90 s fails,
            // so a silently dead connection ends up in RunAsync's reconnect.
            request.Timeout = Timeout.Infinite;
            request.ReadWriteTimeout = 90000;
            // Cancelling the token aborts the request, which unblocks GetResponseAsync or
            // ReadLineAsync; the registration is removed when this block exits.
            using (token.Register(request.Abort))
            {
                try
                {
                    using (HttpWebResponse httpResponse = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    {
                        if (httpResponse.StatusCode != HttpStatusCode.OK)
                        {
                            throw new InvalidOperationException("실시간 프로그램 세션 서버가 연결을 거부했습니다.");
                        }

                        using (Stream responseStream = httpResponse.GetResponseStream())
                        using (var reader = new StreamReader(responseStream, Encoding.UTF8, true))
                        {
                            string eventName = "";
                            var eventData = new StringBuilder();
                            while (!token.IsCancellationRequested)
                            {
                                string line = await reader.ReadLineAsync().ConfigureAwait(false);
                                // A null line means the server closed the stream; throwing here
                                // makes RunAsync reconnect with backoff.
                                if (line == null)
                                {
                                    throw new IOException("실시간 프로그램 세션 연결이 종료되었습니다.");
                                }
                                if (line.Length == 0)
                                {
                                    // auth_revoked means the token in the URL is no longer
                                    // accepted. Failing here lets RunAsync read the session again,
                                    // and that session may carry a new token.
                                    if (string.Equals(eventName, "auth_revoked", StringComparison.OrdinalIgnoreCase))
                                    {
                                        throw new InvalidOperationException("실시간 프로그램 세션 로그인이 갱신 중입니다.");
                                    }
                                    if ((string.Equals(eventName, "put", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(eventName, "patch", StringComparison.OrdinalIgnoreCase)) &&
                                        eventData.Length > 0)
                                    {
                                        ProductMainSessionRealtimeSignal signal = ParseSignal(eventData.ToString());
                                        // A signal carrying this process's own id, such as the
                                        // stored value sent when the stream opens, is ignored;
                                        // only a different valid id counts as a takeover.
                                        if (signal != null &&
                                            !string.Equals(signal.SessionId, currentSessionId, StringComparison.Ordinal) &&
                                            replacementHandler != null)
                                        {
                                            await replacementHandler(signal).ConfigureAwait(false);
                                            // After the handler finishes, the connection closes
                                            // and RunAsync, with its delay reset, opens a new one
                                            // from whatever session the provider then returns.
                                            return;
                                        }
                                    }
                                    eventName = "";
                                    eventData.Clear();
                                    continue;
                                }
                                // Field names match case-insensitively; id, retry and
                                // colon-prefixed comment lines are ignored, and several data lines
                                // are joined with newlines.
                                if (line.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
                                {
                                    eventName = line.Substring(6).Trim();
                                }
                                else if (line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (eventData.Length > 0)
                                    {
                                        eventData.Append('\n');
                                    }
                                    eventData.Append(line.Substring(5).TrimStart());
                                }
                            }
                        }
                    }
                }
                catch (WebException ex) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException("실시간 프로그램 세션 연결이 취소되었습니다.", ex, token);
                }
            }
        }

        /// <summary>
        /// Reads the signal from the data member of the stream's envelope. A null or non-object
        /// data, as for a deleted node, or a patch without sessionId gives null and is ignored.
        /// </summary>
        private ProductMainSessionRealtimeSignal ParseSignal(string json)
        {
            var envelope = _serializer.Deserialize<Dictionary<string, object>>(json ?? "{}");
            object data;
            if (envelope == null || !envelope.TryGetValue("data", out data))
            {
                return null;
            }

            var values = data as Dictionary<string, object>;
            if (values == null)
            {
                return null;
            }
            string sessionId = ReadString(values, "sessionId").Trim().ToLowerInvariant();
            if (!IsValidSessionId(sessionId))
            {
                return null;
            }

            // changedAt is milliseconds since the Unix epoch; a missing, unparsable or negative
            // value becomes 0, which is the epoch itself.
            long changedAt = ReadInteger(values, "changedAt");
            return new ProductMainSessionRealtimeSignal
            {
                SessionId = sessionId,
                DeviceId = ReadString(values, "deviceId").Trim().ToLowerInvariant(),
                AppVersion = ReadString(values, "appVersion").Trim(),
                ChangedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0L, changedAt))
                    .UtcDateTime
            };
        }

        /// <summary>
        /// MainSessionId is checked untrimmed here, so a session whose id has surrounding spaces or
        /// uppercase letters is never listened for.
        /// </summary>
        private static bool HasUsableSession(ProductAuthSession session)
        {
            return session != null &&
                !string.IsNullOrWhiteSpace(session.UserId) &&
                !string.IsNullOrWhiteSpace(session.IdToken) &&
                IsValidSessionId(session.MainSessionId);
        }

        /// <summary>
        /// Requires exactly 32 lowercase hexadecimal characters; an uppercase letter, or a length
        /// of 31 or 33, returns false.
        /// </summary>
        private static bool IsValidSessionId(string value)
        {
            if (value == null || value.Length != 32)
            {
                return false;
            }
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing key, a JSON null or a value that Convert.ToInt64 rejects all read as 0.
        /// </summary>
        private static long ReadInteger(Dictionary<string, object> values, string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A missing key gives an empty string, and Convert.ToString turns a JSON null into an
        /// empty string too, so callers can Trim without null checks.
        /// </summary>
        private static string ReadString(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value)
                ? (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
                : "";
        }

        /// <summary>
        /// Runs a fixed sample through the same parsing path as live events and checks the URL
        /// scheme and the id validator; any failed check returns false.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            var listener = new FirebaseProductMainSessionRealtimeListener();
            ProductMainSessionRealtimeSignal signal = listener.ParseSignal(
                "{\"data\":{\"sessionId\":\"0123456789abcdef0123456789abcdef\",\"deviceId\":\"device\",\"appVersion\":\"1.50\",\"changedAt\":1785546123005}}");
            return DatabaseBaseUrl.StartsWith("https://", StringComparison.Ordinal)
                && DatabaseBaseUrl.Contains("default-rtdb")
                && signal != null
                && signal.SessionId == "0123456789abcdef0123456789abcdef"
                && signal.AppVersion == "1.50"
                && IsValidSessionId(signal.SessionId)
                && !IsValidSessionId("invalid");
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
