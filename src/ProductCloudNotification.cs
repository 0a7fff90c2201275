/*
 * Queues dashboard alerts and finished trades in three bounded in-memory queues and sends them to
 * two HTTP endpoints with the current login token. The Record methods build events; purchase-type
 * events go to a priority queue and all others to a status queue, while RecordTradeCompletion
 * removes duplicate finished trades by account and trade number. A caller polls
 * ProcessPendingAsync, which lets one pass run at a time and sends at most ten items per pass:
 * purchases first, then status events, then completions. Before each send the token is refreshed
 * if it is close to expiry. An authentication failure gets one refresh and one retry, a permanent
 * rejection drops the item, and any other failure pauses all sending for ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Holds the queues and the retry clock and must be polled, because nothing here starts a timer
    /// or a background loop.
    /// </summary>
    internal sealed class ProductCloudNotificationCoordinator : IDisposable
    {
        /// <summary>
        /// Caps the status queue. Once a new event pushes the count past 200, the oldest events are
        /// dequeued and lost, so a long outage keeps only the latest 200.
        /// </summary>
        private const int MaximumPendingEvents = 200;
        /// <summary>
        /// Shared cap for both the purchase queue and the trade-completion queue.
        /// </summary>
        private const int MaximumPendingPurchaseEvents = 200;
        /// <summary>
        /// Pause applied to all three queues after any transient failure or failed token refresh.
        /// ProcessPendingAsync returns at once until this pause has passed.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Age after which a queued event is treated as too old for the server. Status events are
        /// then dropped and purchase events are re-stamped.
        /// </summary>
        private static readonly TimeSpan ServerEventLifetime = TimeSpan.FromMinutes(9);
        private readonly ConcurrentQueue<ProductCloudNotificationEvent> _pending = new ConcurrentQueue<ProductCloudNotificationEvent>();
        private readonly ConcurrentQueue<ProductCloudNotificationEvent> _pendingPurchases = new ConcurrentQueue<ProductCloudNotificationEvent>();
        private readonly ConcurrentQueue<ProductCloudTradeCompletion> _pendingCompletions = new ConcurrentQueue<ProductCloudTradeCompletion>();
        /// <summary>
        /// Keys of the form "accountIndex:tradeId" for completions still queued, so the same trade
        /// is not queued twice. The byte value is not used.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _pendingCompletionKeys = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Lets only one drain run at a time. ProcessPendingAsync takes it with a zero timeout, so
        /// an overlapping call returns instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _processGate = new SemaphoreSlim(1, 1);
        private readonly FirebaseProductCloudNotificationClient _client = new FirebaseProductCloudNotificationClient();
        private readonly FirebaseProductAuthClient _authClient;
        private readonly Action<ProductAuthSession> _sessionRefreshed;
        private readonly Action<string> _log;
        /// <summary>
        /// Guards reads and writes of _session, because UpdateSession can replace it from outside
        /// while a drain is reading it.
        /// </summary>
        private readonly object _sessionLock = new object();
        private ProductAuthSession _session;
        private bool _disposed;
        /// <summary>
        /// Earliest time the next drain may run; DateTime.MinValue means no back-off. Each
        /// successful send resets it and each failure pushes it ten seconds ahead.
        /// </summary>
        private DateTime _nextAttemptUtc = DateTime.MinValue;

        /// <summary>
        /// Session and authClient are required. sessionRefreshed and log may be null, because every
        /// use goes through ?.Invoke.
        /// </summary>
        internal ProductCloudNotificationCoordinator(
            ProductAuthSession session,
            FirebaseProductAuthClient authClient,
            Action<ProductAuthSession> sessionRefreshed,
            Action<string> log)
        {
            _session = session ?? throw new ArgumentNullException("session");
            _authClient = authClient ?? throw new ArgumentNullException("authClient");
            _sessionRefreshed = sessionRefreshed;
            _log = log;
        }

        /// <summary>
        /// Null is ignored, so the coordinator always keeps a session object. Outside callers use
        /// this, and so does TryRefreshSessionAsync after a refresh.
        /// </summary>
        internal void UpdateSession(ProductAuthSession session)
        {
            if (session == null)
            {
                return;
            }

            lock (_sessionLock)
            {
                _session = session;
            }
        }

        /// <summary>
        /// Turns a raw log line into a queued event. Lines that
        /// DashboardNotificationPolicy.TryCreate rejects, and any call after Dispose, queue
        /// nothing.
        /// </summary>
        internal void Record(string rawMessage, int accountIndex, ProductCloudNotificationMetadata metadata = null)
        {
            string message;
            DashboardNotificationKind kind;
            if (_disposed || !DashboardNotificationPolicy.TryCreate(rawMessage, out message, out kind))
            {
                return;
            }

            var createdAtUtc = DateTime.UtcNow;
            // An event counts as a purchase when the metadata has a non-blank trade id or the
            // cleaned message contains the fixed purchase-request keyword that BuildTitle also
            // checks. Purchase events have their own queue, are sent first and are never dropped
            // for age.
            var isPurchase = (metadata != null && !string.IsNullOrWhiteSpace(metadata.TradeId))
                || message.IndexOf("구매신청", StringComparison.OrdinalIgnoreCase) >= 0;
            // AccountIndex is clamped to -1..99, so 150 becomes 99 and -5 becomes -1, while the
            // title is built from the unclamped index. Missing metadata fields become empty
            // strings, not null.
            var pendingEvent = new ProductCloudNotificationEvent
            {
                EventId = FirebaseProductCloudNotificationClient.CreateEventId(createdAtUtc),
                AccountIndex = Math.Max(-1, Math.Min(99, accountIndex)),
                Kind = FirebaseProductCloudNotificationClient.NormalizeKind(kind),
                Title = BuildTitle(accountIndex, message, kind),
                Message = message,
                CreatedAtUtc = createdAtUtc,
                MarketplaceAccountId = ResolveAccountIdentifier(accountIndex),
                Marketplace = ProductMarketplaceKind.ItemMania,
                TradeId = (metadata != null ? metadata.TradeId : null) ?? "",
                ChatChannelNo = (metadata != null ? metadata.ChatChannelNo : null) ?? "",
                ChatType = (metadata != null ? metadata.ChatType : null) ?? "",
                IsPurchase = isPurchase
            };

            if (isPurchase)
            {
                _pendingPurchases.Enqueue(pendingEvent);
                ProductCloudNotificationEvent removed;
                // Trims from the head, so the oldest purchase events are lost first when more than
                // 200 are waiting.
                while (_pendingPurchases.Count > MaximumPendingPurchaseEvents && _pendingPurchases.TryDequeue(out removed))
                {
                }
                return;
            }

            _pending.Enqueue(pendingEvent);
            while (_pending.Count > MaximumPendingEvents)
            {
                ProductCloudNotificationEvent removedEvent;
                _pending.TryDequeue(out removedEvent);
            }
        }

        /// <summary>
        /// Queues a chat alert for a ProductMarketplaceKind.Barotem account. IsPurchase is set, so
        /// the alert shares the priority queue and is re-stamped instead of discarded when it ages.
        /// Invalid account indexes, chat URLs that BarotemUrlPolicy cannot normalize, and blank
        /// account ids queue nothing.
        /// </summary>
        internal void RecordBarotemChat(int accountIndex, string marketplaceAccountId, string chatUrl, string productNumber, string rawMessage)
        {
            string normalizedUrl;
            if (_disposed
                || !RegularAccountIndexPolicy.IsValid(accountIndex)
                || !BarotemUrlPolicy.TryNormalizeChatUrl(chatUrl, out normalizedUrl))
            {
                return;
            }

            // Line breaks become spaces and the id is cut to 32 characters, the same limit the
            // client applies to marketplace_account_id.
            var accountId = (marketplaceAccountId ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (accountId.Length == 0)
            {
                return;
            }
            if (accountId.Length > 32)
            {
                accountId = accountId.Substring(0, 32);
            }

            // Keeps only digits, at most 24, so "No. 397-408" becomes "397408". Input with no
            // digits gives an empty string, and the event is still queued.
            var normalizedProductNumber = new string((productNumber ?? "").Where(char.IsDigit).Take(24).ToArray());
            var message = (rawMessage ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // A blank message is replaced by a fixed default text, and long messages are cut to
            // 200 characters.
            if (message.Length == 0)
            {
                message = "신규 채팅이 도착했습니다";
            }
            if (message.Length > 200)
            {
                message = message.Substring(0, 200);
            }

            var createdAt = DateTime.UtcNow;
            var pendingEvent = new ProductCloudNotificationEvent
            {
                EventId = FirebaseProductCloudNotificationClient.CreateEventId(createdAt),
                AccountIndex = accountIndex,
                Kind = "information",
                Title = "계정 " + (accountIndex + 1).ToString(CultureInfo.InvariantCulture)
                    + " (" + accountId + ") · 바로템 채팅",
                Message = message,
                CreatedAtUtc = createdAt,
                Marketplace = ProductMarketplaceKind.Barotem,
                MarketplaceAccountId = accountId,
                ChatUrl = normalizedUrl,
                BarotemProductNumber = normalizedProductNumber,
                IsPurchase = true
            };

            _pendingPurchases.Enqueue(pendingEvent);
            while (_pendingPurchases.Count > MaximumPendingPurchaseEvents)
            {
                ProductCloudNotificationEvent removed;
                _pendingPurchases.TryDequeue(out removed);
            }
        }

        /// <summary>
        /// Queues a warning in the status queue when a ProductMarketplaceKind.Barotem login needs
        /// manual completion. As a status event it is dropped if it cannot be sent within nine
        /// minutes.
        /// </summary>
        internal void RecordBarotemManualLoginRequired(int accountIndex, string marketplaceAccountId)
        {
            if (_disposed || !RegularAccountIndexPolicy.IsValid(accountIndex))
            {
                return;
            }

            var accountId = (marketplaceAccountId ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (accountId.Length == 0)
            {
                return;
            }
            if (accountId.Length > 32)
            {
                accountId = accountId.Substring(0, 32);
            }

            var createdAt = DateTime.UtcNow;
            var pendingEvent = new ProductCloudNotificationEvent
            {
                EventId = FirebaseProductCloudNotificationClient.CreateEventId(createdAt),
                AccountIndex = accountIndex,
                Kind = "warning",
                Title = "계정 " + (accountIndex + 1).ToString(CultureInfo.InvariantCulture)
                    + " (" + accountId + ") · 바로템 로그인 확인 필요",
                Message = "추가 이미지 캡차가 표시되었습니다. 메인 프로그램의 바로템 전용 브라우저에서 직접 완료해 주세요.",
                CreatedAtUtc = createdAt,
                Marketplace = ProductMarketplaceKind.Barotem,
                MarketplaceAccountId = accountId,
                IsPurchase = false
            };

            _pending.Enqueue(pendingEvent);
            while (_pending.Count > MaximumPendingEvents)
            {
                ProductCloudNotificationEvent removed;
                _pending.TryDequeue(out removed);
            }
        }

        /// <summary>
        /// Queues a request to mark a trade finished. It accepts account indexes 0..99 and trade
        /// ids that still have at least six digits after non-digits are removed.
        /// </summary>
        internal void RecordTradeCompletion(int accountIndex, string tradeId)
        {
            if (_disposed || accountIndex < 0 || accountIndex >= 100)
            {
                return;
            }

            // Example: account 2 with "T-00123456" gives "00123456" and the key "2:00123456".
            // "AB12" keeps only two digits, so it is ignored.
            var normalizedTradeId = new string((tradeId ?? "").Where(char.IsDigit).Take(24).ToArray());
            if (normalizedTradeId.Length < 6)
            {
                return;
            }

            var key = accountIndex.ToString(CultureInfo.InvariantCulture) + ":" + normalizedTradeId;
            // A trade already queued for the same account is ignored. The key is removed after
            // sending, discarding or trimming, so the same trade can be queued again later.
            if (!_pendingCompletionKeys.TryAdd(key, 0))
            {
                return;
            }

            _pendingCompletions.Enqueue(new ProductCloudTradeCompletion
            {
                AccountIndex = accountIndex,
                TradeId = normalizedTradeId
            });
            lock (_pendingCompletions)
            {
                while (_pendingCompletions.Count > MaximumPendingPurchaseEvents)
                {
                    ProductCloudTradeCompletion removed;
                    // Trimmed completions also release their key, so the key set keeps matching the
                    // queue contents.
                    if (_pendingCompletions.TryDequeue(out removed))
                    {
                        byte existing;
                        _pendingCompletionKeys.TryRemove(removed.AccountIndex.ToString(CultureInfo.InvariantCulture) + ":" + removed.TradeId, out existing);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one bounded drain pass with a shared budget of ten items. It returns at once if the
        /// coordinator is disposed, all queues are empty, the back-off time has not passed, or
        /// another pass holds the gate.
        /// </summary>
        internal async Task ProcessPendingAsync()
        {
            if (_disposed
                || (_pendingPurchases.IsEmpty && _pending.IsEmpty && _pendingCompletions.IsEmpty)
                || DateTime.UtcNow < _nextAttemptUtc
                || !await _processGate.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                // Purchase events use the budget first. Each later queue runs only if nothing
                // failed, since a failure moves _nextAttemptUtc into the future, and only if
                // budget remains. Example: sending 3 purchases leaves 7 for status events, and if
                // those use all 7, completions wait for the next pass.
                var processed = await ProcessNotificationQueueAsync(_pendingPurchases, 10).ConfigureAwait(false);
                if (DateTime.UtcNow >= _nextAttemptUtc && processed < 10)
                {
                    processed += await ProcessNotificationQueueAsync(_pending, 10 - processed).ConfigureAwait(false);
                }
                if (DateTime.UtcNow >= _nextAttemptUtc && processed < 10)
                {
                    await ProcessCompletionQueueAsync(10 - processed).ConfigureAwait(false);
                }
            }
            finally
            {
                // Released in finally, so an exception from a queue pass cannot leave the gate
                // held and block every later pass.
                _processGate.Release();
            }
        }

        /// <summary>
        /// Sends items from the head of the given queue until maximumCount items have been sent or
        /// discarded, or until a transient failure stops the pass. Each item is peeked before
        /// sending and dequeued only once the outcome is known. A failed send therefore leaves the
        /// item at the head and keeps the order. Returns how many items left the queue.
        /// </summary>
        private async Task<int> ProcessNotificationQueueAsync(
            ConcurrentQueue<ProductCloudNotificationEvent> queue,
            int maximumCount)
        {
            var processed = 0;
            while (processed < maximumCount && queue.TryPeek(out var notification))
            {
                // Age is measured from CreatedAtUtc, which RenewEventTimestamp resets, so a
                // purchase event can be renewed many times while the server stays unreachable.
                if (DateTime.UtcNow - notification.CreatedAtUtc > ServerEventLifetime)
                {
                    ProductCloudNotificationEvent expired;
                    if (notification.IsPurchase)
                    {
                        // 구매신청과 구매완료는 같은 거래번호로 묶이므로 서버 유효기간 안으로 다시 기록합니다.
                        RenewEventTimestamp(notification);
                    }
                    else
                    {
                        // Expired status events count against the budget, so a backlog of stale
                        // items cannot make one pass run without limit.
                        queue.TryDequeue(out expired);
                        processed++;
                        LogDiscarded(notification, "서버 전송 허용 시간이 지나 다음 알림을 계속 처리합니다.");
                        continue;
                    }
                }

                var session = GetSession();
                // Refreshing ahead of time avoids sending a token that is about to expire. If the
                // refresh fails, the pass stops and waits ten seconds.
                if (ShouldRefreshSession(session))
                {
                    if (!await TryRefreshSessionAsync(session).ConfigureAwait(false))
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }
                    session = GetSession();
                }

                try
                {
                    // Success clears any back-off. PublishAsync also returns normally on a 409
                    // reply, so that case ends here too.
                    await PublishWithTimeoutAsync(session, notification).ConfigureAwait(false);
                    ProductCloudNotificationEvent sent;
                    queue.TryDequeue(out sent);
                    processed++;
                    _nextAttemptUtc = DateTime.MinValue;
                    continue;
                }
                catch (ProductCloudNotificationHttpException exception)
                    when (exception.IsAuthenticationFailure)
                {
                    // An authentication failure gets exactly one refresh and one resend with the
                    // new session. A second authentication failure falls to the catch-all below
                    // and pauses the pass.
                    if (!await TryRefreshSessionAsync(session).ConfigureAwait(false))
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }

                    try
                    {
                        await PublishWithTimeoutAsync(GetSession(), notification).ConfigureAwait(false);
                        ProductCloudNotificationEvent sent;
                        queue.TryDequeue(out sent);
                        processed++;
                        _nextAttemptUtc = DateTime.MinValue;
                        continue;
                    }
                    catch (ProductCloudNotificationHttpException retryException)
                        when (retryException.IsPermanentFailure)
                    {
                        ProductCloudNotificationEvent discarded;
                        queue.TryDequeue(out discarded);
                        processed++;
                        LogDiscarded(notification, "서버가 거절한 알림을 건너뜁니다. HTTP " + retryException.StatusCode.ToString(CultureInfo.InvariantCulture));
                        continue;
                    }
                    catch
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }
                }
                catch (ProductCloudNotificationHttpException exception)
                    when (exception.IsPermanentFailure)
                {
                    // 서버가 명시적으로 거절한 이벤트는 재시도해도 성공하지 않으므로 큐를 세우지 않고 건너뜁니다.
                    ProductCloudNotificationEvent discarded;
                    queue.TryDequeue(out discarded);
                    processed++;
                    LogDiscarded(notification, "서버가 거절한 알림을 건너뜁니다. HTTP " + exception.StatusCode.ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                catch
                {
                    // Any other error keeps the item queued and pauses all sending for ten
                    // seconds. This covers timeouts, network errors, non-permanent HTTP statuses,
                    // and the ProductAuthException that PublishAsync throws for an incomplete
                    // session.
                    _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                    break;
                }
            }
            return processed;
        }

        /// <summary>
        /// Same flow as ProcessNotificationQueueAsync, but for trade completions and with no age
        /// check, so a completion waits until it is sent or rejected.
        /// </summary>
        private async Task<int> ProcessCompletionQueueAsync(int maximumCount)
        {
            var processed = 0;
            while (processed < maximumCount && _pendingCompletions.TryPeek(out var completion))
            {
                var session = GetSession();
                if (ShouldRefreshSession(session))
                {
                    if (!await TryRefreshSessionAsync(session).ConfigureAwait(false))
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }
                    session = GetSession();
                }

                try
                {
                    await CompleteTradeWithTimeoutAsync(session, completion).ConfigureAwait(false);
                    // RemoveCompletion dequeues the head and releases its key only after the
                    // outcome is known.
                    RemoveCompletion(completion);
                    processed++;
                    _nextAttemptUtc = DateTime.MinValue;
                    continue;
                }
                catch (ProductCloudNotificationHttpException exception)
                    when (exception.IsAuthenticationFailure)
                {
                    if (!await TryRefreshSessionAsync(session).ConfigureAwait(false))
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }

                    try
                    {
                        await CompleteTradeWithTimeoutAsync(GetSession(), completion).ConfigureAwait(false);
                        RemoveCompletion(completion);
                        processed++;
                        _nextAttemptUtc = DateTime.MinValue;
                        continue;
                    }
                    catch (ProductCloudNotificationHttpException retryException)
                        when (retryException.IsPermanentFailure)
                    {
                        // A permanent rejection after the retry drops the completion, so it cannot
                        // block later ones.
                        RemoveCompletion(completion);
                        processed++;
                        LogCompletionDiscarded(completion, retryException.StatusCode);
                        continue;
                    }
                    catch
                    {
                        _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                        break;
                    }
                }
                catch (ProductCloudNotificationHttpException exception)
                    when (exception.IsPermanentFailure)
                {
                    RemoveCompletion(completion);
                    processed++;
                    LogCompletionDiscarded(completion, exception.StatusCode);
                    continue;
                }
                catch
                {
                    _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                    break;
                }
            }
            return processed;
        }

        /// <summary>
        /// Called only for the completion just peeked at the head. It dequeues the head, unless a
        /// trim in RecordTradeCompletion already removed it, and removes that completion's key, so
        /// the same trade may be recorded again.
        /// </summary>
        private void RemoveCompletion(ProductCloudTradeCompletion completion)
        {
            ProductCloudTradeCompletion sent;
            lock (_pendingCompletions)
            {
                if (_pendingCompletions.TryPeek(out sent) && ReferenceEquals(sent, completion)) _pendingCompletions.TryDequeue(out sent);
            }
            byte existing;
            _pendingCompletionKeys.TryRemove(completion.AccountIndex.ToString(CultureInfo.InvariantCulture) + ":" + completion.TradeId, out existing);
        }

        private async Task CompleteTradeWithTimeoutAsync(
            ProductAuthSession session,
            ProductCloudTradeCompletion completion)
        {
            // Each request gets its own ten-second cancellation token, which is disposed when the
            // call ends.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await _client.CompleteTradeAsync(session, completion, timeout.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Log failures are swallowed, so a throwing callback cannot interrupt the drain. The
        /// account number is shown one-based.
        /// </summary>
        private void LogCompletionDiscarded(ProductCloudTradeCompletion completion, int statusCode)
        {
            try
            {
                _log?.Invoke("알림 거래완료 전송 정체 방지: 계정 " + (completion.AccountIndex + 1).ToString(CultureInfo.InvariantCulture) + " · 서버가 거절한 상태 전송을 건너뜁니다. HTTP " + statusCode.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        private ProductAuthSession GetSession()
        {
            lock (_sessionLock)
            {
                return _session;
            }
        }

        /// <summary>
        /// True when there is no session or token, the expiry is unknown (DateTime.MinValue), or
        /// the token expires within two minutes. A token expiring in one minute is refreshed; one
        /// expiring in thirty is not.
        /// </summary>
        private static bool ShouldRefreshSession(ProductAuthSession session)
        {
            return session == null
                || string.IsNullOrWhiteSpace(session.IdToken)
                || session.TokenExpiresUtc == DateTime.MinValue
                || session.TokenExpiresUtc <= DateTime.UtcNow.AddMinutes(2);
        }

        /// <summary>
        /// Returns false without calling the server when there is no refresh token. Any exception,
        /// including the 20-second timeout, also returns false, so callers see only success or
        /// failure.
        /// </summary>
        private async Task<bool> TryRefreshSessionAsync(ProductAuthSession current)
        {
            if (current == null || string.IsNullOrWhiteSpace(current.RefreshToken))
            {
                return false;
            }

            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    var refreshed = await _authClient.RefreshAndValidateAsync(current, timeout.Token).ConfigureAwait(false);
                    // The new session is stored before the callback runs, so later GetSession
                    // calls in the same pass use it. Callback errors are ignored so they cannot
                    // turn a successful refresh into a failure.
                    UpdateSession(refreshed);
                    try
                    {
                        _sessionRefreshed?.Invoke(refreshed);
                    }
                    catch
                    {
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private async Task PublishWithTimeoutAsync(
            ProductAuthSession session,
            ProductCloudNotificationEvent notification)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await _client.PublishAsync(session, notification, timeout.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A new EventId goes with the new time, so the server sees the renewed event as a separate
        /// event and not as a duplicate.
        /// </summary>
        private static void RenewEventTimestamp(ProductCloudNotificationEvent notification)
        {
            var createdAt = DateTime.UtcNow;
            notification.CreatedAtUtc = createdAt;
            notification.EventId = FirebaseProductCloudNotificationClient.CreateEventId(createdAt);
        }

        private void LogDiscarded(ProductCloudNotificationEvent notification, string reason)
        {
            try
            {
                _log?.Invoke("알림 서버 전송 정체 방지: 계정 " + (notification.AccountIndex + 1).ToString(CultureInfo.InvariantCulture) + " · " + reason);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the back-off before one drain pass, so any pending pause is skipped. It still
        /// sends at most ten items, and it returns at once if another pass holds the gate.
        /// </summary>
        internal async Task FlushAsync()
        {
            if (_disposed || (_pendingPurchases.IsEmpty && _pending.IsEmpty && _pendingCompletions.IsEmpty))
            {
                return;
            }

            _nextAttemptUtc = DateTime.MinValue;
            await ProcessPendingAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The prefix has the one-based account number and the stored user id when one exists; for
        /// index -1 it is empty. Messages containing the purchase-request keyword get the purchase
        /// title. Otherwise the kind picks the warning, success or general relisting text.
        /// </summary>
        private static string BuildTitle(int accountIndex, string message, DashboardNotificationKind kind)
        {
            var accountId = ResolveAccountIdentifier(accountIndex);
            var prefix = accountIndex >= 0
                ? "계정 " + (accountIndex + 1) + (accountId.Length > 0 ? " (" + accountId + ")" : "") + " · "
                : "";
            if ((message ?? "").IndexOf("구매신청", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return prefix + "구매신청 알림";
            }
            return prefix + (kind == DashboardNotificationKind.Warning ? "재등록 확인 필요" : kind == DashboardNotificationKind.Success ? "재등록 처리 완료" : "자동재등록 알림");
        }

        /// <summary>
        /// Reads the stored user id for a regular account slot, with line breaks flattened and the
        /// result cut to 32 characters. Any load error gives an empty string, and the credential is
        /// cleared in finally either way.
        /// </summary>
        private static string ResolveAccountIdentifier(int accountIndex)
        {
            if (accountIndex < 0)
            {
                return "";
            }

            AccountCredential credential = null;
            try
            {
                credential = AccountCredentialStore.Load(AccountConfig.GetRegularCredentialIndex(accountIndex));
                var userId = (credential == null ? null : credential.UserId) ?? "";
                var normalized = userId.Replace("\r", " ").Replace("\n", " ").Trim();
                return normalized.Length <= 32 ? normalized : normalized.Substring(0, 32);
            }
            catch
            {
                return "";
            }
            finally
            {
                credential?.Clear();
            }
        }

        /// <summary>
        /// Checks the record paths offline: it builds events but never drains, so no request is
        /// sent. It expects two purchase events (the first Record, which has a trade id, and the
        /// chat) and two status events (the plain message and the login warning). It also checks
        /// the two-minute refresh rule.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            var session = new ProductAuthSession
            {
                UserId = "self-test-user",
                IdToken = "self-test-token",
                RefreshToken = "self-test-refresh",
                TokenExpiresUtc = DateTime.UtcNow.AddMinutes(30)
            };
            using (var coordinator = new ProductCloudNotificationCoordinator(session, new FirebaseProductAuthClient(), null, null))
            {
                coordinator.Record(
                    "판매중 수량 증가 감지: 0개 → 1개 / 구매신청 알림",
                    0,
                    new ProductCloudNotificationMetadata { TradeId = "20260805000000001", ChatType = "sell" });
                coordinator.Record("숨김 해제 실패: 테스트", 0, null);
                coordinator.RecordBarotemChat(
                    1,
                    "baro-seller",
                    "https://www.barotem.com/chat/view/409017354",
                    "39740899",
                    "신규 채팅이 도착하였습니다");
                coordinator.RecordBarotemManualLoginRequired(1, "baro-seller");
                var barotemPurchase = coordinator._pendingPurchases.ToArray().FirstOrDefault(item => item.Marketplace == ProductMarketplaceKind.Barotem);
                var barotemStatus = coordinator._pending.ToArray().FirstOrDefault(item => item.Marketplace == ProductMarketplaceKind.Barotem);
                return coordinator._pendingPurchases.Count == 2
                    && barotemPurchase != null
                    && barotemPurchase.AccountIndex == 1
                    && barotemPurchase.MarketplaceAccountId == "baro-seller"
                    && barotemPurchase.ChatUrl == "https://www.barotem.com/chat/view/409017354"
                    && barotemPurchase.BarotemProductNumber == "39740899"
                    && barotemPurchase.TradeId.Length == 0
                    && barotemStatus != null
                    && barotemStatus.Kind == "warning"
                    && !barotemStatus.IsPurchase
                    && barotemStatus.ChatUrl.Length == 0
                    && coordinator._pending.Count == 2
                    && !ShouldRefreshSession(session)
                    && ShouldRefreshSession(new ProductAuthSession
                    {
                        IdToken = "expired-token",
                        RefreshToken = "refresh-token",
                        TokenExpiresUtc = DateTime.UtcNow.AddMinutes(1)
                    });
            }
        }

        /// <summary>
        /// Only sets the flag. Afterwards the Record methods, ProcessPendingAsync and FlushAsync do
        /// nothing, and queued items stay in memory unsent.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }

    /// <summary>
    /// Builds JSON bodies and posts them with a bearer token through
    /// FirebaseProductAuthClient.SendAsync. Any non-2xx reply becomes a
    /// ProductCloudNotificationHttpException that carries the status and body.
    /// </summary>
    internal sealed class FirebaseProductCloudNotificationClient
    {
        private const string PublishFunctionUrl = "https://notifications.example/publishNotificationEvent";
        private const string CompleteTradeFunctionUrl = "https://notifications.example/completeNotificationTrade";
        /// <summary>
        /// Shared serializer with a 1024 × 1024 character output limit, well above these bodies
        /// because every text field is truncated.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Throws ProductAuthException before any request when the user id, token or event is
        /// missing; the coordinator handles this as a transient failure.
        /// </summary>
        internal async Task PublishAsync(ProductAuthSession session, ProductCloudNotificationEvent notification, CancellationToken token)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken) || notification == null)
            {
                throw new ProductAuthException("알림 전송에 필요한 로그인 세션이 없습니다.", false, false, false);
            }

            // Non-UTC times are converted before formatting, and "O" writes a round-trip ISO 8601
            // timestamp.
            var occurredAt = notification.CreatedAtUtc.Kind == DateTimeKind.Utc
                ? notification.CreatedAtUtc
                : notification.CreatedAtUtc.ToUniversalTime();
            // Each text field is flattened and cut to its own limit, for example title to 80 and
            // message to 500 characters. account_index is clamped to -1..99 again here.
            var body = new Dictionary<string, object>
            {
                { "event_id", notification.EventId ?? "" },
                { "account_index", Math.Max(-1, Math.Min(99, notification.AccountIndex)) },
                { "kind", Truncate(notification.Kind, 16) },
                { "title", Truncate(notification.Title, 80) },
                { "message", Truncate(notification.Message, 500) },
                { "source_device", Truncate(ProductDeviceIdentity.GetShortDeviceCode(), 32) },
                { "app_version", Truncate(ProductApplicationVersion.CurrentText, 32) },
                { "occurred_at", occurredAt.ToString("O", CultureInfo.InvariantCulture) },
                { "marketplace", ProductMarketplaceKind.Normalize(notification.Marketplace) },
                { "marketplace_account_id", Truncate(notification.MarketplaceAccountId, 32) },
                { "trade_id", Truncate(notification.TradeId, 24) },
                { "chat_channel_no", Truncate(notification.ChatChannelNo, 24) },
                { "chat_type", Truncate(notification.ChatType, 8) },
                { "chat_url", Truncate(notification.ChatUrl, 128) },
                { "product_number", Truncate(notification.BarotemProductNumber, 24) }
            };
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + session.IdToken }
            };
            var response = await FirebaseProductAuthClient.SendAsync(
                PublishFunctionUrl,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(body),
                headers,
                token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                if (response.StatusCode == 409)
                {
                    // 같은 이벤트가 이미 서버에 저장된 경우입니다. 반복 저장처럼 취급해 큐를 정상 처리합니다.
                    return;
                }

                throw new ProductCloudNotificationHttpException(response.StatusCode, response.Body);
            }
        }

        /// <summary>
        /// Sends only the account index and trade id. Unlike PublishAsync, a 409 here is not
        /// treated as success and becomes an exception.
        /// </summary>
        internal async Task CompleteTradeAsync(
            ProductAuthSession session,
            ProductCloudTradeCompletion completion,
            CancellationToken token)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken) || completion == null)
            {
                throw new ProductAuthException("거래 완료 상태 전송에 필요한 로그인 세션이 없습니다.", false, false, false);
            }

            var body = new Dictionary<string, object>
            {
                { "account_index", completion.AccountIndex },
                { "trade_id", Truncate(completion.TradeId, 24) }
            };
            var headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + session.IdToken }
            };
            var response = await FirebaseProductAuthClient.SendAsync(
                CompleteTradeFunctionUrl,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(body),
                headers,
                token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductCloudNotificationHttpException(response.StatusCode, response.Body);
            }
        }

        /// <summary>
        /// A sortable time prefix plus a random GUID: 17 timestamp digits, a dash and 32 hex digits
        /// make 50 characters, with the dash at index 17. Values of unspecified kind are converted
        /// as if they were local time.
        /// </summary>
        internal static string CreateEventId(DateTime createdAtUtc)
        {
            var timestamp = createdAtUtc.Kind == DateTimeKind.Utc
                ? createdAtUtc
                : createdAtUtc.ToUniversalTime();
            return timestamp.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Any kind other than Warning or Success maps to "information".
        /// </summary>
        internal static string NormalizeKind(DashboardNotificationKind kind)
        {
            if (kind == DashboardNotificationKind.Warning)
            {
                return "warning";
            }
            if (kind == DashboardNotificationKind.Success)
            {
                return "success";
            }
            return "information";
        }

        /// <summary>
        /// Checks the event id shape, the kind mapping and the endpoint paths. It also checks that
        /// status 400 counts as permanent while 401 and 429 do not, so those two stay retryable.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            var eventId = CreateEventId(new DateTime(2026, 8, 1, 1, 2, 3, DateTimeKind.Utc));
            return eventId.Length == 50
                && eventId[17] == '-'
                && NormalizeKind(DashboardNotificationKind.Warning) == "warning"
                && NormalizeKind(DashboardNotificationKind.Success) == "success"
                && PublishFunctionUrl.EndsWith("/publishNotificationEvent", StringComparison.Ordinal)
                && CompleteTradeFunctionUrl.EndsWith("/completeNotificationTrade", StringComparison.Ordinal)
                && new ProductCloudNotificationHttpException(400, "").IsPermanentFailure
                && !new ProductCloudNotificationHttpException(401, "").IsPermanentFailure
                && !new ProductCloudNotificationHttpException(429, "").IsPermanentFailure;
        }

        /// <summary>
        /// Null becomes empty, line breaks become spaces, and the result is trimmed before it is
        /// cut to maximumLength.
        /// </summary>
        private static string Truncate(string value, int maximumLength)
        {
            var normalized = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= maximumLength ? normalized : normalized.Substring(0, maximumLength);
        }
    }

    /// <summary>
    /// Fixed marketplace codes sent in the marketplace field.
    /// </summary>
    internal static class ProductMarketplaceKind
    {
        internal const string ItemMania = "itemmania";
        internal const string Barotem = "barotem";

        /// <summary>
        /// Only a trimmed, case-insensitive match for the Barotem code keeps it. Null, empty or any
        /// other value becomes the ItemMania code.
        /// </summary>
        internal static string Normalize(string value)
        {
            return string.Equals((value ?? "").Trim(), Barotem, StringComparison.OrdinalIgnoreCase)
                ? Barotem
                : ItemMania;
        }
    }
}
