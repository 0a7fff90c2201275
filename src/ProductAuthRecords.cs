/*
 * Records and rules beside the product sign-in client: its error type, the raw HTTP reply, a
 * remembered session, the main-session signal, the buyer-administration requests with their
 * checks and results, the feature rule for buyer administration, and the payment server's call
 * that removes a buyer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Definitive means retrying will not help; RequiresSignIn means the user must sign in again;
    /// SessionTakenOver means a newer sign-in elsewhere ended this one.
    /// </summary>
    internal sealed class ProductAuthException : Exception
    {
        /// <summary>
        /// Every throw in this file passes definitive true with both sign-in flags false. The one
        /// exception is a delete reply outside 2xx that is neither 401 nor 403, which passes
        /// definitive false.
        /// </summary>
        internal ProductAuthException(string message, bool definitive, bool requiresSignIn, bool sessionTakenOver)
            : base(message)
        {
            Definitive = definitive;
            RequiresSignIn = requiresSignIn;
            SessionTakenOver = sessionTakenOver;
        }

        internal bool Definitive { get; }
        internal bool RequiresSignIn { get; }
        internal bool SessionTakenOver { get; }
    }

    /// <summary>
    /// DeleteBuyerAccountAsync reads only StatusCode from this reply; Body starts empty rather than
    /// null.
    /// </summary>
    internal sealed class ProductHttpResponse
    {
        internal int StatusCode;
        internal string Body = "";
        internal DateTime ServerUtc;
    }

    internal sealed class RememberedProductSession
    {
        internal string Email = "";
        internal string RefreshToken = "";
    }

    /// <summary>
    /// Held by the session for the settings sync of the rest of the program.
    /// </summary>
    internal sealed class ProductCloudSettingsBootstrapResult
    {
    }

    internal sealed class ProductMainSessionRealtimeSignal
    {
        internal string SessionId = "";
        internal string DeviceId = "";
        internal string AppVersion = "";
        internal DateTime ChangedAtUtc;
    }

    internal static class ProductFeatureAccessPolicy
    {
        /// <summary>
        /// The checks short-circuit, so a null session or licence gives false without throwing.
        /// Activity is judged by passing the session's LastValidatedUtc to IsActive, not the
        /// current time.
        /// </summary>
        internal static bool CanCreateBuyerAccounts(ProductAuthSession session)
        {
            return session != null && session.License != null &&
                   session.License.IsAdministrator &&
                   session.License.IsActive(session.LastValidatedUtc);
        }
    }

    internal sealed class ProductBuyerAccountRequest
    {
        internal string Email = "";
        internal string Password = "";
        internal string DisplayName = "";
        internal string Plan = "";
        internal DateTime ExpiresAtUtc;
        internal int MaximumDevices;
        internal int MaximumAccounts;

        /// <summary>
        /// Trims the text fields; the password is kept as typed.
        /// </summary>
        internal void Validate()
        {
            // Nulls become empty strings before any check, so nothing below can throw
            // NullReferenceException, and the normalized values stay in the request after Validate
            // returns.
            Email = (Email ?? "").Trim();
            DisplayName = (DisplayName ?? "").Trim();
            Plan = (Plan ?? "").Trim();
            Password = Password ?? "";
            // The limits are checked before the password and the date, so a request with an empty
            // email and a short password reports the email.
            ValidateLimits(Email, MaximumDevices, MaximumAccounts);
            // The range is inclusive and counts UTF-16 characters: 5 characters throw, 6 and 128
            // pass, 129 throw.
            if (Password.Length < 6 || Password.Length > 128)
                throw new ProductAuthException("임시 비밀번호는 6~128자로 입력해 주세요.", true, false, false);
            // ToUniversalTime treats an Unspecified kind as local time and leaves a Utc one as it
            // is; an unset field, DateTime.MinValue, is in the past and throws.
            if (ExpiresAtUtc.ToUniversalTime() <= DateTime.UtcNow)
                throw new ProductAuthException("만료일은 현재 시각 이후로 입력해 주세요.", true, false, false);
        }

        /// <summary>
        /// Shared by both buyer requests; the account limit is the licence parser's own clamp.
        /// </summary>
        internal static void ValidateLimits(string email, int maximumDevices, int maximumAccounts)
        {
            // Both callers trim the email first, so one made only of spaces arrives empty and
            // fails here; no other form check is made.
            if (email.Length == 0)
                throw new ProductAuthException("구매자 이메일을 입력해 주세요.", true, false, false);
            // Zero or a negative device count throws; there is no upper bound.
            if (maximumDevices < 1)
                throw new ProductAuthException("허용 PC 수는 1대 이상으로 입력해 주세요.", true, false, false);
            // The range is 1 to 30 inclusive, the same 30 as RegularAccountIndexPolicy's indexes 0
            // to 29; for example, 0 or 31 throws.
            if (maximumAccounts < 1 || maximumAccounts > 30)
                throw new ProductAuthException("허용 계정 수는 1~30개로 입력해 주세요.", true, false, false);
        }
    }

    internal sealed class ProductBuyerLicenseUpdateRequest
    {
        internal string UserId = "";
        internal string Status = "";
        internal string Email = "";
        internal string DisplayName = "";
        internal string Plan = "";
        internal DateTime ExpiresAtUtc;
        internal int MaximumDevices;
        internal int MaximumAccounts;

        internal void Validate()
        {
            UserId = (UserId ?? "").Trim();
            // The status is lowercased before the comparison below, so "Active" or " SUSPENDED "
            // passes and is kept as "active" or "suspended".
            Status = (Status ?? "").Trim().ToLowerInvariant();
            Email = (Email ?? "").Trim();
            DisplayName = (DisplayName ?? "").Trim();
            Plan = (Plan ?? "").Trim();
            // An empty id or any id containing '/' is refused with the pick-from-the-list message.
            if (UserId.Length == 0 || UserId.IndexOf('/') >= 0)
                throw new ProductAuthException("수정할 구매자 계정을 목록에서 선택해 주세요.", true, false, false);
            if (Status != "active" && Status != "suspended")
                throw new ProductAuthException("이용 상태는 active 또는 suspended만 선택할 수 있습니다.", true, false, false);
            // Unlike creation, an update checks no password and no expiry date.
            ProductBuyerAccountRequest.ValidateLimits(Email, MaximumDevices, MaximumAccounts);
        }
    }

    internal sealed class ProductReleaseSaveResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductReleaseInfo Release;
    }

    internal sealed class ProductBuyerAccountCreationResult
    {
        internal ProductAuthSession AdministratorSession;
        internal string UserId = "";
        internal string Email = "";
        internal ProductLicenseInfo License;
    }

    internal sealed class ProductBuyerLicenseRecord
    {
        internal string UserId = "";
        internal ProductLicenseInfo License;
    }

    internal sealed class ProductBuyerLicenseListResult
    {
        internal ProductAuthSession AdministratorSession;
        internal List<ProductBuyerLicenseRecord> Buyers = new List<ProductBuyerLicenseRecord>();
    }

    internal sealed class ProductBuyerLicenseOperationResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductBuyerLicenseRecord Buyer;
    }

    internal sealed class ProductBuyerDeletionResult
    {
        internal ProductAuthSession AdministratorSession;
        internal ProductBuyerLicenseRecord Buyer;
    }

    internal static class ProductPaymentApi
    {
        private const string DeleteBuyerAccountUrl = "https://payments.example/deleteBuyerAccount";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Asks the payment server to remove the buyer's sign-in account and documents.
        /// </summary>
        internal static async Task DeleteBuyerAccountAsync(ProductAuthSession administratorSession, string buyerUserId, CancellationToken token)
        {
            // administratorSession must not be null, because its IdToken is read here and sent as
            // the bearer token.
            Dictionary<string, string> headers = new Dictionary<string, string> { { "Authorization", "Bearer " + administratorSession.IdToken } };
            // The buyer id goes out unchecked as the only JSON field, buyer_uid.
            Dictionary<string, object> request = new Dictionary<string, object> { { "buyer_uid", buyerUserId } };
            ProductHttpResponse response = await FirebaseProductAuthClient.SendAsync(DeleteBuyerAccountUrl, "POST", "application/json; charset=utf-8", Serializer.Serialize(request), headers, token).ConfigureAwait(false);
            // 401 and 403 are tested before the range check so they get the permission message,
            // still definitive and with RequiresSignIn false.
            if (response.StatusCode == 401 || response.StatusCode == 403)
                throw new ProductAuthException("구매자 계정 삭제 권한을 확인하지 못했습니다. 관리자 계정으로 다시 로그인해 주세요.", true, false, false);
            // Any other reply outside 200–299, such as 404 or 500, is not definitive, so a caller
            // may retry; a 2xx reply returns without its body being read.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
                throw new ProductAuthException("구매자 계정을 삭제하지 못했습니다. 잠시 후 다시 시도해 주세요.", false, false, false);
        }
    }
}
