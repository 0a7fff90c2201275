/*
 * Talks to the credential server for per-account marketplace logins: SaveAsync and DeleteAsync
 * post one account's entry, and LoadAllAsync fetches every usable entry for one marketplace into a
 * dictionary keyed by account index. Every call first passes EnsureSession and sends the session's
 * IdToken as a bearer header through FirebaseProductAuthClient.SendAsync. For the "barotem"
 * marketplace, each write is preceded by a list request whose reply must echo that marketplace, so
 * a server that ignores the marketplace field is never sent a write. Replies of 401 or 403 become
 * ProductAuthException, and any other non-2xx reply becomes InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductMarketplaceCredentialClient
    {
        /// <summary>
        /// Shared by all calls; a reply body longer than this limit makes Deserialize throw instead
        /// of returning a partial result.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        private const string SaveUrl = "https://credentials.example/saveMarketplaceCredential";
        private const string DeleteUrl = "https://credentials.example/deleteMarketplaceCredential";
        private const string ListUrl = "https://credentials.example/listMarketplaceCredentials";

        /// <summary>
        /// Checks run in this order: session, then the server probe for "barotem", then the
        /// arguments, so for "barotem" an invalid argument still costs one list request before the
        /// throw.
        /// </summary>
        internal async Task SaveAsync(
            ProductAuthSession session,
            int accountIndex,
            string identifier,
            string password,
            CancellationToken token,
            string marketplace = ProductMarketplaceKind.ItemMania)
        {
            EnsureSession(session);
            string normalizedMarketplace = ProductMarketplaceKind.Normalize(marketplace);
            if (normalizedMarketplace == ProductMarketplaceKind.Barotem)
                await EnsureMarketplaceAwareServerAsync(session, normalizedMarketplace, token).ConfigureAwait(false);
            // The identifier is trimmed and must then be 1 to 32 characters; the password is kept
            // as typed and must be 1 to 128 characters, the same limits LoadAllAsync applies to
            // rows it reads back.
            string cleanIdentifier = (identifier ?? "").Trim();
            if (!RegularAccountIndexPolicy.IsValid(accountIndex) || cleanIdentifier.Length == 0 || cleanIdentifier.Length > 32 || string.IsNullOrEmpty(password) || password.Length > 128)
                throw new InvalidOperationException("서버에 저장할 아이템매니아 로그인 정보가 올바르지 않습니다.");
            Dictionary<string, object> request = new Dictionary<string, object>
            {
                { "marketplace", normalizedMarketplace },
                { "account_index", accountIndex },
                { "marketplace_account_id", cleanIdentifier },
                { "marketplace_password", password },
                { "source_device", ProductDeviceIdentity.GetShortDeviceCode() }
            };
            // Nothing in the reply body is read; success means only a 2xx status.
            await SendAsync(SaveUrl, session, request, "로그인 정보를 서버에 저장하지 못했습니다.", token).ConfigureAwait(false);
        }

        internal async Task DeleteAsync(
            ProductAuthSession session,
            int accountIndex,
            CancellationToken token,
            string marketplace = ProductMarketplaceKind.ItemMania)
        {
            EnsureSession(session);
            string normalizedMarketplace = ProductMarketplaceKind.Normalize(marketplace);
            if (normalizedMarketplace == ProductMarketplaceKind.Barotem)
                await EnsureMarketplaceAwareServerAsync(session, normalizedMarketplace, token).ConfigureAwait(false);
            // An index rejected by RegularAccountIndexPolicy throws ArgumentOutOfRangeException,
            // but only after the "barotem" probe has already run.
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
            Dictionary<string, object> request = new Dictionary<string, object> { { "marketplace", normalizedMarketplace }, { "account_index", accountIndex } };
            await SendAsync(DeleteUrl, session, request, "서버 로그인 정보를 삭제하지 못했습니다.", token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads all entries for one marketplace; rows that cannot be used are skipped rather than
        /// failing the whole call.
        /// </summary>
        internal async Task<Dictionary<int, AccountCredential>> LoadAllAsync(ProductAuthSession session, CancellationToken token, string marketplace = ProductMarketplaceKind.ItemMania)
        {
            EnsureSession(session);
            string normalizedMarketplace = ProductMarketplaceKind.Normalize(marketplace);
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
            Dictionary<string, object> request = new Dictionary<string, object> { { "marketplace", normalizedMarketplace } };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(ListUrl, "POST", "application/json; charset=utf-8", Serializer.Serialize(request), headers, token).ConfigureAwait(false);
            if (response.StatusCode == 401 || response.StatusCode == 403) throw new ProductAuthException("서버 로그인 정보 읽기 권한을 확인하지 못했습니다. 프로그램 이용권 로그인을 다시 확인해 주세요.", false, false, false);
            if (response.StatusCode < 200 || response.StatusCode >= 300) throw new InvalidOperationException("서버 로그인 정보 목록을 읽지 못했습니다. (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
            // A null body is treated as an empty object, so a 2xx reply with no body yields an
            // empty dictionary.
            Dictionary<string, object> payload = Serializer.Deserialize<Dictionary<string, object>>(response.Body ?? "{}") ?? new Dictionary<string, object>();
            object listedMarketplace;
            string responseMarketplace = Convert.ToString(payload.TryGetValue("marketplace", out listedMarketplace) ? listedMarketplace : "")?.Trim() ?? "";
            // For "barotem" the reply must name the same marketplace, ignoring case; for any other
            // marketplace a missing or different echo is accepted.
            if (normalizedMarketplace == ProductMarketplaceKind.Barotem && !string.Equals(responseMarketplace, normalizedMarketplace, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("현재 서버가 바로템 로그인 정보 분리를 아직 지원하지 않습니다. 서버 테스트와 배포를 먼저 완료해 주세요.");
            Dictionary<int, AccountCredential> values = new Dictionary<int, AccountCredential>();
            object rawCredentials;
            if (!payload.TryGetValue("credentials", out rawCredentials)) return values;
            // JavaScriptSerializer turns a JSON array into an enumerable of objects and each JSON
            // object into Dictionary<string, object>; any other shape here means no rows.
            IEnumerable credentials = rawCredentials as IEnumerable;
            if (credentials == null) return values;
            foreach (object raw in credentials)
            {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) continue;
                object rawIndex;
                int accountIndex;
                // account_index may arrive as a number or as a numeric string, because both go
                // through Convert.ToString and an invariant int.TryParse: 7 and "7" both give
                // index 7, while 7.5 fails and the row is dropped.
                if (!int.TryParse(Convert.ToString(row.TryGetValue("account_index", out rawIndex) ? rawIndex : null), NumberStyles.Integer, CultureInfo.InvariantCulture, out accountIndex) || !RegularAccountIndexPolicy.IsValid(accountIndex)) continue;
                object rawUser;
                object rawPassword;
                string userId = Convert.ToString(row.TryGetValue("marketplace_account_id", out rawUser) ? rawUser : "")?.Trim() ?? "";
                string password = Convert.ToString(row.TryGetValue("marketplace_password", out rawPassword) ? rawPassword : "") ?? "";
                // Example: a row with account_index 2, id " seller " and password "pw" becomes
                // entry 2 with UserId "seller"; an empty id or a 129-character password drops the
                // row.
                if (userId.Length == 0 || userId.Length > 32 || password.Length == 0 || password.Length > 128) continue;
                // If two rows share an index, the later one overwrites the earlier.
                values[accountIndex] = new AccountCredential { UserId = userId, Password = password };
            }
            return values;
        }

        /// <summary>
        /// Any non-2xx status, including 401 and 403, throws InvalidOperationException here, unlike
        /// SendAsync and LoadAllAsync, which map those codes to ProductAuthException. An empty or
        /// different "marketplace" field in the reply also throws, aborting the caller's write.
        /// </summary>
        private static async Task EnsureMarketplaceAwareServerAsync(ProductAuthSession session, string marketplace, CancellationToken token)
        {
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
            Dictionary<string, object> request = new Dictionary<string, object> { { "marketplace", marketplace } };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(ListUrl, "POST", "application/json; charset=utf-8", Serializer.Serialize(request), headers, token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
                throw new InvalidOperationException("서버의 바로템 계정 분리 지원 여부를 확인하지 못했습니다.");
            Dictionary<string, object> payload = Serializer.Deserialize<Dictionary<string, object>>(response.Body ?? "{}") ?? new Dictionary<string, object>();
            object rawMarketplace;
            string actual = Convert.ToString(payload.TryGetValue("marketplace", out rawMarketplace) ? rawMarketplace : "")?.Trim() ?? "";
            if (!string.Equals(actual, marketplace, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("현재 서버가 바로템 로그인 정보 분리를 아직 지원하지 않습니다. 기존 아이템매니아 정보를 보호하기 위해 저장 작업을 중단했습니다.");
        }

        /// <summary>
        /// Posts the payload and checks only the status: 401 or 403 gives ProductAuthException, and
        /// other codes outside 200–299 give InvalidOperationException with failureMessage plus the
        /// code, for example "(HTTP 500)".
        /// </summary>
        private static async Task SendAsync(string url, ProductAuthSession session, Dictionary<string, object> payload, string failureMessage, CancellationToken token)
        {
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", "Bearer " + session.IdToken } };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(url, "POST", "application/json; charset=utf-8", Serializer.Serialize(payload), headers, token).ConfigureAwait(false);
            if (response.StatusCode == 401 || response.StatusCode == 403) throw new ProductAuthException("서버 로그인 정보 저장 권한을 확인하지 못했습니다. 프로그램 이용권 로그인을 다시 확인해 주세요.", false, false, false);
            if (response.StatusCode < 200 || response.StatusCode >= 300) throw new InvalidOperationException(failureMessage + " (HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + ")");
        }

        private static void EnsureSession(ProductAuthSession session)
        {
            // A null session, or a blank UserId or IdToken, throws before any request is built, so
            // callers can read session.IdToken after this.
            if (session == null || string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.IdToken)) throw new ProductAuthException("서버 로그인 정보를 저장할 이용권 로그인 세션이 없습니다.", false, false, false);
        }

        /// <summary>
        /// Checks only that each endpoint constant ends with its expected path; no request is made.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            return SaveUrl.EndsWith("/saveMarketplaceCredential", StringComparison.Ordinal)
                && DeleteUrl.EndsWith("/deleteMarketplaceCredential", StringComparison.Ordinal)
                && ListUrl.EndsWith("/listMarketplaceCredentials", StringComparison.Ordinal);
        }
    }
}
