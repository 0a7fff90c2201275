/*
 * Signs a user in through Firebase Authentication, binds the run to one server-side main session,
 * and checks the user's Cloud Firestore license for status, expiry and registered PCs. Sign-in and
 * restore follow the same chain: get ID and refresh tokens, claim a main session whose custom
 * token is exchanged for new tokens, then read the license and register this PC when allowed.
 * Administrator actions first refresh and recheck the administrator session, then read or write
 * license documents and the desktop release document with that bearer token. Every request made
 * here goes through SendAsync, which hands back HTTP error statuses as ProductHttpResponse values
 * instead of throwing. Each token refresh produces a new ProductAuthSession, so callers must keep
 * the returned session, and the methods carry MainSessionId and cached fields forward by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Keeps no per-instance state; the instance methods are the entry points, and most of the work
    /// is in private static helpers that share the static serializer.
    /// </summary>
    internal sealed class FirebaseProductAuthClient
    {
        /// <summary>
        /// Main-session endpoints: claim issues a session and a custom token, renew confirms the
        /// claimed session is still the active one, and refresh returns license and release data in
        /// one reply; VerifyMainSessionProtocolForSelfTest checks their path suffixes.
        /// </summary>
        private const string ClaimMainSessionUrl = "https://license-functions.example/claimMainClientSession";
        private const string RenewMainSessionUrl = "https://license-functions.example/renewMainClientSession";
        private const string RefreshMainAuthorizationUrl = "https://license-functions.example/refreshMainClientAuthorization";
        /// <summary>
        /// Both values come from ProductAuthSettings; EnsureConfigured checks IsConfigured before
        /// most network calls so an unconfigured build fails early with one message.
        /// </summary>
        private const string FirebaseApiKey = ProductAuthSettings.FirebaseWebApiKey;
        private const string FirebaseProjectId = ProductAuthSettings.FirebaseProjectId;

        /// <summary>
        /// Shared by every request and parser; JSON longer than 1,048,576 characters (1024 × 1024)
        /// is refused by the serializer, which bounds license listings and release documents.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer =
            new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Signs in with email and password, then runs the full login chain: claim a main session,
        /// which swaps in fresh tokens from a custom token, then read the license and register this
        /// PC if it is not yet registered. Throws ProductAuthException at the first failed step.
        /// </summary>
        internal async Task<ProductAuthSession> SignInAsync(
            string email,
            string password,
            CancellationToken token)
        {
            EnsureConfigured();
            // Only the email is trimmed; the password is sent exactly as typed, and a null email
            // becomes empty so the check below rejects it.
            string normalizedEmail = (email ?? "").Trim();
            if (normalizedEmail.Length == 0 || String.IsNullOrEmpty(password))
            {
                throw new ProductAuthException(
                    "이메일과 비밀번호를 모두 입력해 주세요.",
                    true,
                    false,
                    false);
            }

            // The web API key is escaped as a query value; no Authorization header is sent to this
            // endpoint.
            string url =
                "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=" +
                Uri.EscapeDataString(FirebaseApiKey);

            // returnSecureToken asks for an ID token and a refresh token in the reply.
            Dictionary<string, object> payload =
                new Dictionary<string, object>
                {
                    { "email", normalizedEmail },
                    { "password", password },
                    { "returnSecureToken", true }
                };

            ProductHttpResponse response = await SendAsync(
                url,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                null,
                token).ConfigureAwait(false);

            // SendAsync returns error statuses rather than throwing, so each caller checks the
            // range itself; CreateAuthException turns the server's error code into a user message.
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw CreateAuthException(response);
            }

            Dictionary<string, object> json = DeserializeObject(response.Body);
            // expiresIn arrives as seconds; a missing or unparsable value falls back to 3600,
            // giving an expiry one hour after the local clock.
            ProductAuthSession session = new ProductAuthSession
            {
                UserId = GetString(json, "localId"),
                Email = GetString(json, "email"),
                IdToken = GetString(json, "idToken"),
                RefreshToken = GetString(json, "refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(
                    GetInteger(json, "expiresIn", 3600))
            };
            // Rejects the reply unless user id, ID token and refresh token are all present, before
            // any of them is sent on.
            ValidateTokenResponse(session);
            // The claim replaces both tokens, so the license read below uses the tokens issued by
            // the custom-token exchange.
            session = await AuthorizeMainSessionAsync(session, token).ConfigureAwait(false);
            // true allows adding this PC to the license's deviceIds when a slot is free.
            return await ValidateLicenseAsync(session, token, true).ConfigureAwait(false);
        }

        /// <summary>
        /// A session that already carries a MainSessionId is returned unchanged with no network
        /// call; otherwise the full claim and token exchange run. A null session reaches
        /// AuthorizeMainSessionAsync, whose guard throws.
        /// </summary>
        internal async Task<ProductAuthSession> ClaimMainSessionAsync(
            ProductAuthSession session,
            CancellationToken token)
        {
            if (session != null && !String.IsNullOrWhiteSpace(session.MainSessionId))
            {
                return session;
            }

            return await AuthorizeMainSessionAsync(session, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Claims a main session for this PC and trades the returned custom token for new ID and
        /// refresh tokens. Needs only user id and ID token, not a license, so it can run during
        /// sign-in before the license is read. Returns a new session object; the input is left as
        /// it was.
        /// </summary>
        private async Task<ProductAuthSession> AuthorizeMainSessionAsync(
            ProductAuthSession session,
            CancellationToken token)
        {
            EnsureMainSessionBootstrapRequest(session);

            // The same id is stored on the approved session afterwards, so renew and refresh calls
            // present the id that was claimed.
            string sessionId = ProductMainSessionIdentity.GetSessionId();
            ProductHttpResponse response = await SendMainSessionRequestAsync(
                ClaimMainSessionUrl,
                session,
                sessionId,
                token).ConfigureAwait(false);
            // false selects claim handling: a 409 is not singled out here and falls through to the
            // generic registration error.
            EnsureMainSessionResponse(response, false);

            Dictionary<string, object> body = DeserializeObject(response.Body);
            // A 2xx reply without custom_token is still a failure, since the tokens can't be
            // upgraded without it.
            string customToken = GetString(body, "custom_token");
            if (String.IsNullOrWhiteSpace(customToken))
            {
                throw new ProductAuthException(
                    "최신 프로그램 로그인 승인 토큰을 서버에서 받지 못했습니다.",
                    true,
                    true,
                    false);
            }

            ProductAuthSession approved = await ExchangeCustomTokenAsync(
                session,
                customToken,
                token).ConfigureAwait(false);
            // Overwrites the MainSessionId copied from the old session with the id just claimed.
            approved.MainSessionId = sessionId;
            return approved;
        }

        /// <summary>
        /// Signs in with the custom token and builds a new session from the returned tokens,
        /// copying License, cloud settings, update notice fields and MainSessionId from current.
        /// Any non-2xx status becomes one fixed error; the server's error code is not read.
        /// </summary>
        private static async Task<ProductAuthSession> ExchangeCustomTokenAsync(
            ProductAuthSession current,
            string customToken,
            CancellationToken token)
        {
            Dictionary<string, object> payload =
                new Dictionary<string, object>
                {
                    { "token", customToken },
                    { "returnSecureToken", true }
                };
            string url =
                "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken?key=" +
                Uri.EscapeDataString(FirebaseApiKey);
            ProductHttpResponse response = await SendAsync(
                url,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                null,
                token).ConfigureAwait(false);
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    "최신 프로그램 로그인 승인을 적용하지 못했습니다.",
                    true,
                    true,
                    false);
            }

            Dictionary<string, object> json = DeserializeObject(response.Body);
            ProductAuthSession approved = new ProductAuthSession
            {
                UserId = String.IsNullOrWhiteSpace(GetString(json, "localId")) ? current.UserId : GetString(json, "localId"),
                Email = String.IsNullOrWhiteSpace(GetString(json, "email")) ? current.Email : GetString(json, "email"),
                IdToken = GetString(json, "idToken"),
                RefreshToken = GetString(json, "refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(GetInteger(json, "expiresIn", 3600)),
                License = current.License,
                CloudSettingsBootstrap = current.CloudSettingsBootstrap,
                UpdateCheckMessage = current.UpdateCheckMessage,
                LastNotifiedUpdateVersion = current.LastNotifiedUpdateVersion,
                MainSessionId = current.MainSessionId
            };
            // Checked after the copy, so a blank new user id is already replaced by the old one
            // here.
            ValidateTokenResponse(approved);
            return approved;
        }

        /// <summary>
        /// Confirms that the claimed main session is still the active one; returns nothing on
        /// success and throws on any failure. Needs a license on the session as well as a
        /// MainSessionId, so it only works after a full sign-in.
        /// </summary>
        internal async Task RenewMainSessionAsync(
            ProductAuthSession session,
            CancellationToken token)
        {
            EnsureMainSessionRequest(session);
            if (String.IsNullOrWhiteSpace(session.MainSessionId))
            {
                throw new ProductAuthException(
                    "프로그램 활성 세션 정보가 없습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }

            ProductHttpResponse response = await SendMainSessionRequestAsync(
                RenewMainSessionUrl,
                session,
                session.MainSessionId,
                token).ConfigureAwait(false);
            // true turns a 409 into the signed-in-elsewhere error, the only ProductAuthException
            // in this class whose third flag is true.
            EnsureMainSessionResponse(response, true);
        }

        /// <summary>
        /// Re-authorizes a running main session and returns the current license and release from a
        /// single server reply. The ID token is refreshed first when it expires within five
        /// minutes; otherwise the passed session object itself is reused and its License and
        /// LastValidatedUtc are overwritten in place.
        /// </summary>
        internal async Task<ProductMainAuthorizationRefreshResult> RefreshMainAuthorizationAsync(
            ProductAuthSession current,
            CancellationToken token)
        {
            EnsureMainSessionRequest(current);
            ProductAuthSession session = current;
            // Example: a token expiring at 10:04 UTC with the clock at 10:00 gives 10:04 <= 10:05,
            // so it is refreshed; one expiring at 10:06 is kept.
            if (current.TokenExpiresUtc <= DateTime.UtcNow.AddMinutes(5.0))
            {
                session = await RefreshAsync(
                    current.RefreshToken,
                    current.Email,
                    token).ConfigureAwait(false);
                // RefreshAsync returns a session with tokens only, so the main session id and
                // cached fields are copied back one by one; a session field not copied here is
                // lost after a refresh.
                session.MainSessionId = current.MainSessionId;
                session.License = current.License;
                session.CloudSettingsBootstrap = current.CloudSettingsBootstrap;
                session.UpdateCheckMessage = current.UpdateCheckMessage;
                session.LastNotifiedUpdateVersion = current.LastNotifiedUpdateVersion;
            }

            ProductHttpResponse response = await SendMainSessionRequestAsync(
                RefreshMainAuthorizationUrl,
                session,
                session.MainSessionId,
                token).ConfigureAwait(false);
            // Renewal handling, so a 409 here means another login took over the main session.
            EnsureMainSessionResponse(response, true);

            Dictionary<string, object> body = DeserializeObject(response.Body);
            // This reply is plain JSON with snake_case keys, not a Firestore document, so the
            // plain Get helpers read it instead of the GetFirestore ones.
            Dictionary<string, object> licenseBody = GetDictionary(body, "license");
            Dictionary<string, object> releaseBody = GetDictionary(body, "release");
            if (licenseBody == null || releaseBody == null)
            {
                throw new ProductAuthException(
                    "서버의 통합 이용권 확인 응답이 올바르지 않습니다.",
                    false,
                    false,
                    false);
            }

            // device_ids go through GetStringList, which trims, lowercases and deduplicates them.
            ProductLicenseInfo license = new ProductLicenseInfo
            {
                Status = GetString(licenseBody, "status"),
                Role = GetString(licenseBody, "role"),
                MaximumDevices = GetInteger(licenseBody, "max_devices", 0),
                MaximumAccounts = GetInteger(licenseBody, "max_accounts", 0),
                PasswordChangeRequired = GetBoolean(licenseBody, "password_change_required"),
                DisplayName = GetString(licenseBody, "display_name"),
                Email = GetString(licenseBody, "email"),
                Plan = GetString(licenseBody, "plan"),
                DeviceIds = GetStringList(licenseBody, "device_ids")
            };
            DateTimeOffset expiresAt;
            // expires_at is required; a text without an offset is read as UTC because of
            // AssumeUniversal.
            if (!DateTimeOffset.TryParse(
                GetString(licenseBody, "expires_at"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out expiresAt))
            {
                throw new ProductAuthException(
                    "서버의 이용권 만료일 응답이 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }
            license.ExpiresAtUtc = expiresAt.UtcDateTime;
            // Same clamp as ParseLicense: administrators always get 3, a non-positive value
            // becomes 3, anything else is held to 1..30. Examples: 0 gives 3, 12 stays 12, 45
            // gives 30. Role is set above, so IsAdministrator can be read here.
            license.MaximumAccounts = license.IsAdministrator
                ? 3
                : (license.MaximumAccounts <= 0 ? 3 : Math.Max(1, Math.Min(30, license.MaximumAccounts)));
            session.License = license;
            // The time comes from the server's Date header when it parses, so the stored
            // validation time doesn't follow the local clock.
            session.LastValidatedUtc = response.ServerUtc;

            ProductReleaseInfo release = new ProductReleaseInfo
            {
                LatestVersion = GetString(releaseBody, "latest_version"),
                DownloadUrl = GetString(releaseBody, "download_url"),
                Sha256 = GetString(releaseBody, "sha256"),
                SizeBytes = GetLong(releaseBody, "size_bytes", 0L),
                Required = GetBoolean(releaseBody, "required"),
                Message = GetString(releaseBody, "message")
            };
            DateTimeOffset releaseUpdatedAt;
            // updated_at is optional; when missing or unparsable, UpdatedAtUtc keeps its default.
            if (DateTimeOffset.TryParse(
                GetString(releaseBody, "updated_at"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out releaseUpdatedAt))
            {
                release.UpdatedAtUtc = releaseUpdatedAt.UtcDateTime;
            }
            // Validate runs after the license is already on the session, so a bad release block
            // throws even though the session, possibly the caller's own object, was updated.
            release.Validate();
            return new ProductMainAuthorizationRefreshResult
            {
                Session = session,
                Release = release
            };
        }

        /// <summary>
        /// Passes only when the session identity self-test passes and each endpoint constant ends
        /// with its expected function path.
        /// </summary>
        internal static bool VerifyMainSessionProtocolForSelfTest()
        {
            return ProductMainSessionIdentity.VerifyForSelfTest()
                && ClaimMainSessionUrl.EndsWith("/claimMainClientSession", StringComparison.Ordinal)
                && RenewMainSessionUrl.EndsWith("/renewMainClientSession", StringComparison.Ordinal)
                && RefreshMainAuthorizationUrl.EndsWith("/refreshMainClientAuthorization", StringComparison.Ordinal);
        }

        /// <summary>
        /// Common POST for the three main-session endpoints: the body carries the session id, this
        /// PC's device id and the running version, authorized with the session's ID token.
        /// </summary>
        private static async Task<ProductHttpResponse> SendMainSessionRequestAsync(
            string url,
            ProductAuthSession session,
            string sessionId,
            CancellationToken token)
        {
            Dictionary<string, object> payload =
                new Dictionary<string, object>
                {
                    { "session_id", (sessionId ?? "").Trim().ToLowerInvariant() },
                    { "device_id", ProductDeviceIdentity.GetDeviceId() },
                    { "app_version", ProductApplicationVersion.CurrentText }
                };
            Dictionary<string, string> headers =
                new Dictionary<string, string>
                {
                    { "Authorization", "Bearer " + session.IdToken }
                };
            return await SendAsync(
                url,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(payload),
                headers,
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Guard for renew and refresh: besides user id and ID token, a license must already be on
        /// the session.
        /// </summary>
        private static void EnsureMainSessionRequest(ProductAuthSession session)
        {
            EnsureConfigured();
            if (session == null
                || String.IsNullOrWhiteSpace(session.UserId)
                || String.IsNullOrWhiteSpace(session.IdToken)
                || session.License == null)
            {
                throw new ProductAuthException(
                    "프로그램 활성 세션 등록에 필요한 로그인 정보가 없습니다.",
                    true,
                    true,
                    false);
            }
        }

        /// <summary>
        /// Guard for claiming: only user id and ID token are needed, because the license is read
        /// after the claim.
        /// </summary>
        private static void EnsureMainSessionBootstrapRequest(ProductAuthSession session)
        {
            EnsureConfigured();
            if (session == null || String.IsNullOrWhiteSpace(session.UserId) || String.IsNullOrWhiteSpace(session.IdToken))
            {
                throw new ProductAuthException(
                    "최신 프로그램 로그인 승인에 필요한 인증 정보가 없습니다.",
                    true,
                    true,
                    false);
            }
        }

        /// <summary>
        /// Returns on 2xx and throws otherwise: 409 is singled out only while renewing, then 401,
        /// 403 and 426 get their own messages in either mode, and anything else, including a null
        /// response, gets a generic retry message.
        /// </summary>
        private static void EnsureMainSessionResponse(
            ProductHttpResponse response,
            bool renewing)
        {
            if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
            {
                return;
            }

            // Only renew and refresh callers pass true; during a claim the same status is reported
            // as a failed registration.
            if (renewing && response != null && response.StatusCode == 409)
            {
                throw new ProductAuthException(
                    "다른 위치에서 새로 로그인하여 기존 실행의 세션이 종료되었습니다.",
                    true,
                    true,
                    true);
            }

            if (response != null && response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "프로그램 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            if (response != null && response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "활성 프로그램 이용권을 확인하지 못했습니다.",
                    true,
                    false,
                    false);
            }
            // 426 is reported as an outdated program, telling the user to update and sign in
            // again.
            if (response != null && response.StatusCode == 426)
            {
                throw new ProductAuthException(
                    "최신 버전이 아니어서 로그인이 차단되었습니다. " +
                    "최신 프로그램으로 업데이트한 뒤 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            // The fallback sets all three flags to false, unlike the specific statuses above,
            // which set the first flag.
            throw new ProductAuthException(
                renewing
                    ? "프로그램 활성 세션을 확인하지 못했습니다. 잠시 후 다시 확인합니다."
                    : "프로그램 활성 세션을 등록하지 못했습니다. 잠시 후 다시 로그인해 주세요.",
                false,
                false,
                false);
        }

        /// <summary>
        /// Reads the desktop release document with the user's ID token. A 404 returns null instead
        /// of throwing; 401, 403 and other errors throw, and a 2xx body goes through
        /// ParseProductRelease.
        /// </summary>
        internal async Task<ProductReleaseInfo> GetProductReleaseAsync(
            ProductAuthSession session,
            CancellationToken token)
        {
            EnsureConfigured();
            // Same guard fields as EnsureMainSessionRequest but with its own message, and
            // EnsureConfigured is called separately above.
            if (session == null
                || String.IsNullOrWhiteSpace(session.UserId)
                || String.IsNullOrWhiteSpace(session.IdToken)
                || session.License == null)
            {
                throw new ProductAuthException(
                    "업데이트 확인에 필요한 로그인 세션이 없습니다.",
                    true,
                    false,
                    false);
            }

            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + session.IdToken;
            ProductHttpResponse response = await SendAsync(
                BuildDesktopReleaseDocumentUrl(),
                "GET",
                null,
                null,
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode == 404)
            {
                return null;
            }

            if (response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "업데이트 확인 중 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "업데이트 정보를 읽을 권한이 없습니다. 최신 Firestore 규칙을 확인해 주세요.",
                    true,
                    false,
                    false);
            }

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    "업데이트 정보를 확인하지 못했습니다. 잠시 후 다시 시도합니다.",
                    false,
                    false,
                    false);
            }

            return ParseProductRelease(response.Body);
        }

        /// <summary>
        /// Writes the release document as an administrator and returns what Firestore stored.
        /// Validate runs before any network call; the administrator session is refreshed and
        /// rechecked first, and the refreshed session is returned so the caller can replace its
        /// copy.
        /// </summary>
        internal async Task<ProductReleaseSaveResult> SaveProductReleaseAsync(
            ProductAuthSession administratorSession,
            ProductReleaseInfo release,
            CancellationToken token)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            release.Validate();

            ProductAuthSession refreshedAdministrator =
                await RefreshAdministratorSessionAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + refreshedAdministrator.IdToken;
            // PATCH without an update mask replaces the document's whole field set, so any field
            // not built by BuildProductReleaseDocument is removed.
            ProductHttpResponse response = await SendAsync(
                BuildDesktopReleaseDocumentUrl(),
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(BuildProductReleaseDocument(release)),
                headers,
                token).ConfigureAwait(false);

            EnsureAdministratorFirestoreResponse(
                response,
                "배포 버전 정보를 저장하지 못했습니다.");
            // Firestore replies with the written document, so the parsed release reflects what was
            // stored, including the updatedAt set at build time.
            return new ProductReleaseSaveResult
            {
                AdministratorSession = refreshedAdministrator,
                Release = ParseProductRelease(response.Body)
            };
        }

        /// <summary>
        /// Serializes a release document from loose input for self-tests: it normalizes the passed
        /// object in place, replaces an unparsable hash with 64 '0' characters and a disallowed
        /// size with 1, and does not call Validate.
        /// </summary>
        internal static string BuildProductReleaseDocumentForSelfTest(
            ProductReleaseInfo release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }
            release.NormalizeStoredValues();
            string normalizedHash;
            if (!ProductUpdatePackageSecurity.TryNormalizeSha256(
                release.Sha256,
                out normalizedHash))
            {
                normalizedHash = new string('0', 64);
            }
            release.Sha256 = normalizedHash;
            if (!ProductUpdatePackageSecurity.IsAllowedPackageSize(release.SizeBytes))
            {
                release.SizeBytes = 1L;
            }
            return Serializer.Serialize(BuildProductReleaseDocument(release));
        }

        internal static ProductReleaseInfo ParseProductReleaseForSelfTest(string json)
        {
            return ParseProductRelease(json);
        }

        /// <summary>
        /// Builds a Firestore REST document with one typed value per field. sizeBytes goes out as
        /// an integerValue string, as the REST format carries 64-bit integers as strings, and
        /// updatedAt is always the current UTC time in round-trip 'O' format, not
        /// release.UpdatedAtUtc.
        /// </summary>
        private static Dictionary<string, object> BuildProductReleaseDocument(
            ProductReleaseInfo release)
        {
            Dictionary<string, object> fields =
                new Dictionary<string, object>();
            fields["latestVersion"] = new Dictionary<string, object>
            {
                {
                    "stringValue",
                    release.LatestVersion
                }
            };
            fields["downloadUrl"] = new Dictionary<string, object>
            {
                {
                    "stringValue",
                    release.DownloadUrl
                }
            };
            fields["sha256"] = new Dictionary<string, object>
            {
                {
                    "stringValue",
                    release.Sha256
                }
            };
            fields["sizeBytes"] = new Dictionary<string, object>
            {
                {
                    "integerValue",
                    release.SizeBytes.ToString(
                        CultureInfo.InvariantCulture)
                }
            };
            // Booleans are written as JSON true or false, not as strings.
            fields["required"] = new Dictionary<string, object>
            {
                { "booleanValue", release.Required }
            };
            fields["message"] = new Dictionary<string, object>
            {
                { "stringValue", release.Message }
            };
            fields["updatedAt"] = new Dictionary<string, object>
            {
                {
                    "timestampValue",
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                }
            };
            Dictionary<string, object> document =
                new Dictionary<string, object>();
            document["fields"] = fields;
            return document;
        }

        /// <summary>
        /// Reads a Firestore release document into ProductReleaseInfo; a body without a fields map
        /// throws, while single missing fields come back as empty strings, 0 or defaults.
        /// </summary>
        private static ProductReleaseInfo ParseProductRelease(string json)
        {
            Dictionary<string, object> root = DeserializeObject(json);
            Dictionary<string, object> fields =
                GetDictionary(root, "fields");
            if (fields == null)
            {
                throw new ProductAuthException(
                    "업데이트 정보 형식이 올바르지 않습니다.",
                    false,
                    false,
                    false);
            }

            ProductReleaseInfo release = new ProductReleaseInfo();
            release.LatestVersion = GetFirestoreString(
                fields,
                "latestVersion");
            release.DownloadUrl = GetFirestoreString(
                fields,
                "downloadUrl");
            release.Sha256 = GetFirestoreString(
                fields,
                "sha256");
            release.SizeBytes = GetFirestoreLong(
                fields,
                "sizeBytes");
            // A document with no required field counts as required; when the field exists its
            // booleanValue decides. Example: no field gives true, booleanValue false gives false.
            release.Required = !fields.ContainsKey("required")
                || GetFirestoreBoolean(fields, "required");
            release.Message = GetFirestoreString(
                fields,
                "message");
            DateTimeOffset updatedAt;
            // A missing or unparsable updatedAt leaves UpdatedAtUtc unset instead of failing the
            // parse.
            if (DateTimeOffset.TryParse(
                GetFirestoreTimestamp(fields, "updatedAt"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out updatedAt))
            {
                release.UpdatedAtUtc = updatedAt.UtcDateTime;
            }
            release.NormalizeStoredValues();
            return release;
        }

        /// <summary>
        /// Creates a buyer: an authentication user through sign-up, then an active buyer license
        /// document written with the administrator's token. If anything inside the try block fails,
        /// it tries to delete both the license document and the new user; the original error is
        /// rethrown only when both deletes succeed, otherwise the message is extended with a
        /// request to check both stores for the email.
        /// </summary>
        internal async Task<ProductBuyerAccountCreationResult> CreateBuyerAccountAsync(
            ProductAuthSession administratorSession,
            ProductBuyerAccountRequest request,
            CancellationToken token)
        {
            EnsureConfigured();
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // Request validation and the policy check run before any network traffic.
            request.Validate();
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(
                administratorSession))
            {
                throw new ProductAuthException(
                    "구매자 계정은 활성 관리자 계정에서만 생성할 수 있습니다.",
                    true,
                    false,
                    false);
            }

            // Tokens are refreshed and the license re-read, then the policy is checked again on
            // the fresh license, so an administrator whose license changed is stopped even when
            // the cached session still passed.
            ProductAuthSession refreshedAdministrator =
                await RefreshAndValidateAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(
                refreshedAdministrator))
            {
                throw new ProductAuthException(
                    "관리자 권한을 다시 확인한 뒤 시도해 주세요.",
                    true,
                    false,
                    false);
            }

            string url =
                "https://identitytoolkit.googleapis.com/v1/accounts:signUp?key=" +
                Uri.EscapeDataString(FirebaseApiKey);
            Dictionary<string, object> signUpPayload =
                new Dictionary<string, object>
                {
                    { "email", request.Email },
                    { "password", request.Password },
                    { "returnSecureToken", true }
                };
            // Sign-up returns the new buyer's own ID token; it is kept only so the buyer user can
            // be deleted during rollback.
            ProductHttpResponse response = await SendAsync(
                url,
                "POST",
                "application/json; charset=utf-8",
                Serializer.Serialize(signUpPayload),
                null,
                token).ConfigureAwait(false);
            // Blanks the password in the payload dictionary once sent; the encoded bytes inside
            // SendAsync are cleared there.
            signUpPayload["password"] = "";
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw CreateBuyerAccountAuthException(response);
            }

            Dictionary<string, object> json =
                DeserializeObject(response.Body);
            string buyerUserId = GetString(json, "localId");
            string buyerIdToken = GetString(json, "idToken");
            string buyerEmail = GetString(json, "email");
            // The authentication user already exists here, but this check throws before the try
            // block, so no rollback runs; the message asks for a manual check instead.
            if (String.IsNullOrWhiteSpace(buyerUserId) ||
                String.IsNullOrWhiteSpace(buyerIdToken))
            {
                throw new ProductAuthException(
                    "구매자 인증 계정은 생성됐지만 결과 식별값을 확인하지 못했습니다. " +
                    "Firebase Authentication에서 계정을 확인해 주세요.",
                    false,
                    false,
                    false);
            }

            try
            {
                Dictionary<string, string> administratorHeaders =
                    new Dictionary<string, string>();
                administratorHeaders["Authorization"] =
                    "Bearer " + refreshedAdministrator.IdToken;
                // PATCH without an update mask writes the whole document, which creates it under
                // the buyer's uid.
                ProductHttpResponse licenseResponse = await SendAsync(
                    BuildLicenseDocumentUrl(buyerUserId),
                    "PATCH",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(
                        BuildBuyerLicenseDocument(request)),
                    administratorHeaders,
                    token).ConfigureAwait(false);
                // Each failure status throws inside the try block, so it leads into the rollback
                // below.
                if (licenseResponse.StatusCode == 401)
                {
                    throw new ProductAuthException(
                        "관리자 로그인 세션이 만료되어 이용권을 만들지 "
                        + "못했습니다. 다시 로그인한 뒤 시도해 "
                        + "주세요.",
                        true,
                        true,
                        false);
                }
                if (licenseResponse.StatusCode == 403)
                {
                    throw new ProductAuthException(
                        "Firestore 규칙에서 관리자 계정의 이용권 생성 권한을 허용하지 않았습니다. " +
                        "최신 규칙과 role=admin 설정을 확인해 주세요.",
                        true,
                        false,
                        false);
                }
                if (licenseResponse.StatusCode < 200 ||
                    licenseResponse.StatusCode >= 300)
                {
                    throw new ProductAuthException(
                        "구매자 이용권 문서를 만들지 못했습니다. " +
                        "잠시 후 다시 시도해 주세요.",
                        false,
                        false,
                        false);
                }

                // The reply is the stored document; it must be a non-administrator license with
                // status active, otherwise creation counts as failed and is rolled back.
                ProductLicenseInfo license =
                    ParseLicense(licenseResponse.Body);
                if (license.IsAdministrator ||
                    !String.Equals(
                        license.Status,
                        "active",
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new ProductAuthException(
                        "생성된 구매자 이용권의 권한 또는 상태를 확인하지 "
                        + "못했습니다.",
                        false,
                        false,
                        false);
                }

                return new ProductBuyerAccountCreationResult
                {
                    AdministratorSession = refreshedAdministrator,
                    UserId = buyerUserId,
                    Email = String.IsNullOrWhiteSpace(buyerEmail)
                        ? request.Email
                        : buyerEmail,
                    License = license
                };
            }
            catch (Exception creationError)
            {
                // Rollback uses its own ten-second timeouts rather than the caller's token, so it
                // still runs after a cancellation; the license delete uses the administrator token
                // and the user delete uses the buyer's token.
                bool licenseRolledBack =
                    await TryDeleteBuyerLicenseDocumentAsync(
                        buyerUserId,
                        refreshedAdministrator.IdToken)
                    .ConfigureAwait(false);
                bool authenticationRolledBack =
                    await TryDeleteNewlyCreatedAuthUserAsync(
                        buyerIdToken)
                    .ConfigureAwait(false);
                bool rollbackComplete =
                    licenseRolledBack && authenticationRolledBack;
                // When either delete fails, a new exception carries the original message plus a
                // recovery note and keeps only the original's Definitive value in its first flag.
                if (!rollbackComplete)
                {
                    string recoveryMessage =
                        creationError.Message +
                        "\r\n\r\n" +
                        "불완전 계정 자동 정리를 모두 완료하지 못했습니다. " +
                        "Firebase Authentication과 Firestore에서 " +
                        request.Email +
                        " 계정이 남아 있는지 확인해 주세요.";
                    ProductAuthException typedError =
                        creationError as ProductAuthException;
                    throw new ProductAuthException(
                        recoveryMessage,
                        typedError != null && typedError.Definitive,
                        false,
                        false);
                }
                // Both deletes succeeded, so the original exception is rethrown with its stack
                // trace.
                throw;
            }
            finally
            {
                // Drops this method's reference to the buyer token on every exit path.
                buyerIdToken = "";
            }
        }

        /// <summary>
        /// Lists buyer licenses from the app_licenses collection, 100 documents per page and at
        /// most 50 pages, so no more than 5,000 documents are read. Administrator licenses are
        /// skipped while parsing, duplicate uids keep their first record, and the result is sorted
        /// by display name, then email, then uid.
        /// </summary>
        internal async Task<ProductBuyerLicenseListResult> ListBuyerAccountsAsync(
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            ProductAuthSession refreshedAdministrator =
                await RefreshAdministratorSessionAsync(
                    administratorSession,
                    token).ConfigureAwait(false);

            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] =
                "Bearer " + refreshedAdministrator.IdToken;
            List<ProductBuyerLicenseRecord> buyers =
                new List<ProductBuyerLicenseRecord>();
            string pageToken = "";
            // The cap ends the loop even if the server keeps returning page tokens; documents past
            // page 50 are not listed.
            for (int page = 0; page < 50; page++)
            {
                string url = BuildLicenseCollectionUrl() + "?pageSize=100";
                // The first page goes out with no token; later pages append the escaped token from
                // the previous reply.
                if (!String.IsNullOrWhiteSpace(pageToken))
                {
                    url += "&pageToken=" +
                        Uri.EscapeDataString(pageToken);
                }
                ProductHttpResponse response = await SendAsync(
                    url,
                    "GET",
                    null,
                    null,
                    headers,
                    token).ConfigureAwait(false);
                EnsureAdministratorFirestoreResponse(
                    response,
                    "구매자 이용권 목록을 불러오지 못했습니다.");

                Dictionary<string, object> json =
                    DeserializeObject(response.Body);
                buyers.AddRange(ParseBuyerLicenseDocuments(json));
                // An absent nextPageToken reads as an empty string, which ends the loop.
                pageToken = GetString(json, "nextPageToken");
                if (String.IsNullOrWhiteSpace(pageToken))
                {
                    break;
                }
            }

            // Display names sort with the current culture ignoring case, emails ordinally ignoring
            // case, and uids ordinally as the last tiebreak, so the order is deterministic for
            // distinct uids.
            buyers = buyers
                .GroupBy(
                    buyer => buyer.UserId,
                    StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(
                    buyer => buyer.License != null
                        ? buyer.License.DisplayName ?? ""
                        : "",
                    StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(
                    buyer => buyer.License != null
                        ? buyer.License.Email ?? ""
                        : "",
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(
                    buyer => buyer.UserId,
                    StringComparer.Ordinal)
                .ToList();

            return new ProductBuyerLicenseListResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyers = buyers
            };
        }

        /// <summary>
        /// Overwrites seven editable fields of one buyer's license, leaving role, deviceIds and
        /// passwordChangeRequired untouched. The existing record is fetched first only as a guard:
        /// it throws when the uid is blank, is the administrator's own, is missing or belongs to an
        /// administrator.
        /// </summary>
        internal async Task<ProductBuyerLicenseOperationResult> UpdateBuyerLicenseAsync(
            ProductAuthSession administratorSession,
            ProductBuyerLicenseUpdateRequest request,
            CancellationToken token)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();

            ProductAuthSession refreshedAdministrator =
                await RefreshAdministratorSessionAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            await GetBuyerLicenseRecordAsync(
                refreshedAdministrator,
                request.UserId,
                token).ConfigureAwait(false);

            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] =
                "Bearer " + refreshedAdministrator.IdToken;
            // These paths must match the keys built in BuildBuyerLicenseUpdateDocument; a path
            // listed here but absent from the body would delete that field, and a body field not
            // listed would be ignored.
            string[] updateMaskedFieldPaths =
            {
                "status", "expiresAt", "maxDevices",
                "maxAccounts", "email", "displayName", "plan"
            };
            // Example: updateMask.fieldPaths=status&updateMask.fieldPaths=expiresAt and so on for
            // all seven paths.
            string updateMask = String.Join(
                "&",
                updateMaskedFieldPaths.Select(
                    fieldPath =>
                        "updateMask.fieldPaths=" +
                        Uri.EscapeDataString(fieldPath)));
            ProductHttpResponse response = await SendAsync(
                BuildLicenseDocumentUrl(request.UserId) + "?" + updateMask,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(
                    BuildBuyerLicenseUpdateDocument(request)),
                headers,
                token).ConfigureAwait(false);
            EnsureAdministratorFirestoreResponse(
                response,
                "구매자 이용권을 수정하지 못했습니다.");

            ProductLicenseInfo updatedLicense =
                ParseLicense(response.Body);
            // Checked again on the written result, since the guard read happened before the write.
            if (updatedLicense.IsAdministrator)
            {
                throw new ProductAuthException(
                    "관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.",
                    true,
                    false,
                    false);
            }
            return new ProductBuyerLicenseOperationResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = new ProductBuyerLicenseRecord
                {
                    UserId = request.UserId,
                    License = updatedLicense
                }
            };
        }

        /// <summary>
        /// Clears a buyer's registered PCs by writing an empty deviceIds array under an update
        /// mask, so no other field changes. Uses the same guard read as UpdateBuyerLicenseAsync and
        /// returns the updated license.
        /// </summary>
        internal async Task<ProductBuyerLicenseOperationResult> ResetBuyerDevicesAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            // Only blank ids are rejected here; the guard read below also rejects the
            // administrator's own uid.
            string normalizedUserId = (buyerUserId ?? "").Trim();
            if (normalizedUserId.Length == 0)
            {
                throw new ProductAuthException(
                    "PC 등록을 초기화할 구매자 계정을 선택해 주세요.",
                    true,
                    false,
                    false);
            }

            ProductAuthSession refreshedAdministrator =
                await RefreshAdministratorSessionAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            ProductBuyerLicenseRecord current =
                await GetBuyerLicenseRecordAsync(
                    refreshedAdministrator,
                    normalizedUserId,
                    token).ConfigureAwait(false);

            Dictionary<string, object> fields =
                new Dictionary<string, object>();
            // The empty values array is sent explicitly so the masked field becomes an empty
            // array.
            fields["deviceIds"] = new Dictionary<string, object>
            {
                {
                    "arrayValue",
                    new Dictionary<string, object>
                    {
                        { "values", new object[0] }
                    }
                }
            };
            Dictionary<string, object> document =
                new Dictionary<string, object>();
            document["fields"] = fields;

            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] =
                "Bearer " + refreshedAdministrator.IdToken;
            ProductHttpResponse response = await SendAsync(
                BuildLicenseDocumentUrl(normalizedUserId) +
                "?updateMask.fieldPaths=deviceIds",
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(document),
                headers,
                token).ConfigureAwait(false);
            EnsureAdministratorFirestoreResponse(
                response,
                "구매자 PC 등록 목록을 초기화하지 못했습니다.");

            ProductLicenseInfo updatedLicense =
                ParseLicense(response.Body);
            // Falls back to the email from the guard read when the written document's email is
            // blank.
            updatedLicense.Email = String.IsNullOrWhiteSpace(updatedLicense.Email)
                ? current.License.Email
                : updatedLicense.Email;
            return new ProductBuyerLicenseOperationResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = new ProductBuyerLicenseRecord
                {
                    UserId = normalizedUserId,
                    License = updatedLicense
                }
            };
        }

        /// <summary>
        /// Deletes a buyer after the same administrator refresh and guard read as the other buyer
        /// actions; the deletion itself is done by ProductPaymentApi.DeleteBuyerAccountAsync.
        /// Returns the record read before deletion so the caller can show what was removed.
        /// </summary>
        internal async Task<ProductBuyerDeletionResult> DeleteBuyerAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            string normalizedUserId = (buyerUserId ?? "").Trim();
            // A '/' is rejected so the uid stays a single path segment.
            if (normalizedUserId.Length == 0 ||
                normalizedUserId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException(
                    "삭제할 구매자 계정을 목록에서 선택해 주세요.",
                    true,
                    false,
                    false);
            }

            ProductAuthSession refreshedAdministrator =
                await RefreshAdministratorSessionAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            ProductBuyerLicenseRecord current =
                await GetBuyerLicenseRecordAsync(
                    refreshedAdministrator,
                    normalizedUserId,
                    token).ConfigureAwait(false);
            await ProductPaymentApi.DeleteBuyerAccountAsync(
                refreshedAdministrator,
                normalizedUserId,
                token).ConfigureAwait(false);
            return new ProductBuyerDeletionResult
            {
                AdministratorSession = refreshedAdministrator,
                Buyer = current
            };
        }

        /// <summary>
        /// Self-test hook for parsing a Firestore list reply into buyer records.
        /// </summary>
        internal static List<ProductBuyerLicenseRecord> ParseBuyerLicenseListForSelfTest(
            string json)
        {
            return ParseBuyerLicenseDocuments(DeserializeObject(json));
        }

        /// <summary>
        /// Self-test hook: validates the request and serializes the masked update body.
        /// </summary>
        internal static string BuildBuyerLicenseUpdateDocumentForSelfTest(
            ProductBuyerLicenseUpdateRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();
            return Serializer.Serialize(
                BuildBuyerLicenseUpdateDocument(request));
        }

        /// <summary>
        /// Self-test hook that serializes the deletion commit body; it throws for a blank uid or
        /// one containing '/'.
        /// </summary>
        internal static string BuildBuyerDeletionCommitForSelfTest(
            string buyerUserId)
        {
            return Serializer.Serialize(
                BuildBuyerDeletionCommit(buyerUserId));
        }

        /// <summary>
        /// Shared first step of the administrator actions: check the policy on the cached session,
        /// refresh tokens and re-read the license without registering a PC, then check the policy
        /// again on the result. Callers use the returned session for their requests and hand it
        /// back to their caller.
        /// </summary>
        private async Task<ProductAuthSession> RefreshAdministratorSessionAsync(
            ProductAuthSession administratorSession,
            CancellationToken token)
        {
            EnsureConfigured();
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(
                administratorSession))
            {
                throw new ProductAuthException(
                    "관리자 페이지는 활성 관리자 계정에서만 사용할 수 있습니다.",
                    true,
                    false,
                    false);
            }

            // RefreshAndValidateAsync also claims a main session again, so every administrator
            // action goes through the claim endpoint.
            ProductAuthSession refreshedAdministrator =
                await RefreshAndValidateAsync(
                    administratorSession,
                    token).ConfigureAwait(false);
            if (!ProductFeatureAccessPolicy.CanCreateBuyerAccounts(
                refreshedAdministrator))
            {
                throw new ProductAuthException(
                    "관리자 권한을 다시 확인한 뒤 시도해 주세요.",
                    true,
                    false,
                    false);
            }
            return refreshedAdministrator;
        }

        /// <summary>
        /// Reads one buyer's license with the administrator token and rejects anything that isn't a
        /// buyer: a blank uid, the administrator's own uid, a missing document or a document with
        /// an administrator role. Returns the trimmed uid with the parsed license.
        /// </summary>
        private async Task<ProductBuyerLicenseRecord> GetBuyerLicenseRecordAsync(
            ProductAuthSession administratorSession,
            string buyerUserId,
            CancellationToken token)
        {
            string normalizedUserId = (buyerUserId ?? "").Trim();
            // Comparing with the administrator's uid keeps the administrator from editing or
            // deleting their own license through buyer tools.
            if (normalizedUserId.Length == 0 ||
                String.Equals(
                    normalizedUserId,
                    administratorSession.UserId,
                    StringComparison.Ordinal))
            {
                throw new ProductAuthException(
                    "관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.",
                    true,
                    false,
                    false);
            }

            Dictionary<string, string> headers =
                new Dictionary<string, string>();
            headers["Authorization"] =
                "Bearer " + administratorSession.IdToken;
            ProductHttpResponse response = await SendAsync(
                BuildLicenseDocumentUrl(normalizedUserId),
                "GET",
                null,
                null,
                headers,
                token).ConfigureAwait(false);
            // 404 is handled before the shared handler so a missing buyer gets its own message.
            if (response.StatusCode == 404)
            {
                throw new ProductAuthException(
                    "선택한 구매자 이용권이 존재하지 않습니다. 목록을 새로고침해 주세요.",
                    true,
                    false,
                    false);
            }
            EnsureAdministratorFirestoreResponse(
                response,
                "선택한 구매자 이용권을 확인하지 못했습니다.");

            ProductLicenseInfo license = ParseLicense(response.Body);
            if (license.IsAdministrator)
            {
                throw new ProductAuthException(
                    "관리자 이용권은 구매자 관리 페이지에서 수정할 수 없습니다.",
                    true,
                    false,
                    false);
            }
            return new ProductBuyerLicenseRecord
            {
                UserId = normalizedUserId,
                License = license
            };
        }

        /// <summary>
        /// Builds the body for the masked update: seven typed fields whose keys must match the path
        /// list in UpdateBuyerLicenseAsync.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerLicenseUpdateDocument(
            ProductBuyerLicenseUpdateRequest request)
        {
            Dictionary<string, object> fields =
                new Dictionary<string, object>();
            fields["status"] = new Dictionary<string, object>
            {
                { "stringValue", request.Status }
            };
            // ToUniversalTime converts a local or Unspecified DateTime to UTC before 'O'
            // formatting; an Unspecified value is treated as local by that conversion.
            fields["expiresAt"] = new Dictionary<string, object>
            {
                {
                    "timestampValue",
                    request.ExpiresAtUtc
                        .ToUniversalTime()
                        .ToString("O", CultureInfo.InvariantCulture)
                }
            };
            // Integers go out as invariant-culture strings inside integerValue.
            fields["maxDevices"] = new Dictionary<string, object>
            {
                {
                    "integerValue",
                    request.MaximumDevices
                        .ToString(CultureInfo.InvariantCulture)
                }
            };
            fields["maxAccounts"] = new Dictionary<string, object>
            {
                {
                    "integerValue",
                    request.MaximumAccounts
                        .ToString(CultureInfo.InvariantCulture)
                }
            };
            fields["email"] = new Dictionary<string, object>
            {
                { "stringValue", request.Email }
            };
            fields["displayName"] = new Dictionary<string, object>
            {
                { "stringValue", request.DisplayName }
            };
            fields["plan"] = new Dictionary<string, object>
            {
                { "stringValue", request.Plan }
            };

            Dictionary<string, object> document =
                new Dictionary<string, object>();
            document["fields"] = fields;
            return document;
        }

        /// <summary>
        /// Builds a Firestore commit body that deletes a buyer's data: 30 account slots × 10 image
        /// chunks = 300 chunk documents, then the settings document and the license document, 302
        /// delete writes in all. The uid must be non-blank and contain no '/'.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerDeletionCommit(
            string buyerUserId)
        {
            string userId = (buyerUserId ?? "").Trim();
            if (userId.Length == 0 || userId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException(
                    "삭제할 구매자 UID가 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }

            List<object> writes = new List<object>();
            for (int accountSlot = 1; accountSlot <= 30; accountSlot++)
            {
                for (int chunk = 0; chunk <= 9; chunk++)
                {
                    // The chunk number is padded to three digits but the slot is not: slot 7,
                    // chunk 3 gives account-7-chunk-003.
                    string chunkId =
                        "account-" + accountSlot
                            .ToString(CultureInfo.InvariantCulture) +
                        "-chunk-" + chunk.ToString(
                            "000",
                            CultureInfo.InvariantCulture);
                    writes.Add(new Dictionary<string, object>
                    {
                        {
                            "delete",
                            BuildFirestoreDocumentName(
                                "app_user_settings/" + userId +
                                "/image_chunks",
                                chunkId)
                        }
                    });
                }
            }

            // The parent settings document is deleted separately because deleting a Firestore
            // document doesn't remove its subcollection documents.
            writes.Add(new Dictionary<string, object>
            {
                {
                    "delete",
                    BuildFirestoreDocumentName(
                        "app_user_settings",
                        userId)
                }
            });
            writes.Add(new Dictionary<string, object>
            {
                {
                    "delete",
                    BuildFirestoreDocumentName(
                        "app_licenses",
                        userId)
                }
            });

            Dictionary<string, object> body =
                new Dictionary<string, object>();
            body["writes"] = writes.ToArray();
            return body;
        }

        /// <summary>
        /// Status handling for administrator Firestore calls: 401 and 403 get fixed messages, other
        /// non-2xx statuses get the caller's fallback message, and 2xx returns. Callers check 404
        /// first when it needs its own message; the response must not be null.
        /// </summary>
        private static void EnsureAdministratorFirestoreResponse(
            ProductHttpResponse response,
            string fallbackMessage)
        {
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "관리자 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "Firestore에서 관리자 조회·수정 권한을 확인하지 못했습니다. " +
                    "최신 규칙과 role=admin 설정을 확인해 주세요.",
                    true,
                    false,
                    false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    fallbackMessage,
                    false,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Turns a Firestore list reply into buyer records. The documents value may come from the
        /// serializer as object[] or ArrayList, so both are read; a missing or other-shaped value
        /// gives an empty list. Documents with an empty uid or an administrator role are skipped.
        /// </summary>
        private static List<ProductBuyerLicenseRecord> ParseBuyerLicenseDocuments(
            Dictionary<string, object> root)
        {
            object documentsValue;
            if (root == null || !root.TryGetValue("documents", out documentsValue))
            {
                return new List<ProductBuyerLicenseRecord>();
            }

            IEnumerable<object> documents =
                documentsValue as object[];
            if (documents == null)
            {
                ArrayList documentList = documentsValue as ArrayList;
                if (documentList != null)
                {
                    documents = documentList.Cast<object>();
                }
            }
            if (documents == null)
            {
                return new List<ProductBuyerLicenseRecord>();
            }

            List<ProductBuyerLicenseRecord> buyers =
                new List<ProductBuyerLicenseRecord>();
            foreach (Dictionary<string, object> document in
                documents.OfType<Dictionary<string, object>>())
            {
                string documentName = GetString(document, "name");
                // The uid is the last segment of the document name, unescaped; a name ending in
                // app_licenses/u42 gives u42.
                int separator = documentName.LastIndexOf('/');
                string userId = separator >= 0
                    ? documentName.Substring(separator + 1)
                    : documentName;
                userId = Uri.UnescapeDataString(userId ?? "").Trim();
                if (userId.Length == 0)
                {
                    continue;
                }

                // Each document is serialized back to JSON so ParseLicense can be reused; a
                // document it rejects, such as one without a parsable expiresAt, throws and fails
                // the whole listing.
                ProductLicenseInfo license =
                    ParseLicense(Serializer.Serialize(document));
                // 목록에는 구매자 이용권만 표시한다.
                if (license.IsAdministrator)
                {
                    continue;
                }

                buyers.Add(new ProductBuyerLicenseRecord
                {
                    UserId = userId,
                    License = license
                });
            }
            return buyers;
        }

        /// <summary>
        /// Self-test hook: validates the request and serializes the new buyer license document.
        /// </summary>
        internal static string BuildBuyerLicenseDocumentForSelfTest(
            ProductBuyerAccountRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            request.Validate();
            return Serializer.Serialize(
                BuildBuyerLicenseDocument(request));
        }

        /// <summary>
        /// Builds a complete new buyer license: status active, role buyer, password change required
        /// on first login, no registered PCs, plus the request's expiry, limits, email, display
        /// name and plan. It is written without an update mask, so these are all the fields the new
        /// document has.
        /// </summary>
        private static Dictionary<string, object> BuildBuyerLicenseDocument(
            ProductBuyerAccountRequest request)
        {
            Dictionary<string, object> fields =
                new Dictionary<string, object>();
            fields["status"] = new Dictionary<string, object>
            {
                { "stringValue", "active" }
            };
            fields["role"] = new Dictionary<string, object>
            {
                { "stringValue", "buyer" }
            };
            fields["expiresAt"] = new Dictionary<string, object>
            {
                {
                    "timestampValue",
                    request.ExpiresAtUtc
                        .ToUniversalTime()
                        .ToString("O", CultureInfo.InvariantCulture)
                }
            };
            fields["maxDevices"] = new Dictionary<string, object>
            {
                {
                    "integerValue",
                    request.MaximumDevices
                        .ToString(CultureInfo.InvariantCulture)
                }
            };
            fields["maxAccounts"] = new Dictionary<string, object>
            {
                {
                    "integerValue",
                    request.MaximumAccounts
                        .ToString(CultureInfo.InvariantCulture)
                }
            };
            fields["passwordChangeRequired"] = new Dictionary<string, object>
            {
                { "booleanValue", true }
            };
            // deviceIds starts empty so the buyer's first sign-in on a PC registers it through
            // ValidateLicenseAsync.
            fields["deviceIds"] = new Dictionary<string, object>
            {
                {
                    "arrayValue",
                    new Dictionary<string, object>
                    {
                        { "values", new object[0] }
                    }
                }
            };
            fields["email"] = new Dictionary<string, object>
            {
                { "stringValue", request.Email }
            };
            fields["displayName"] = new Dictionary<string, object>
            {
                { "stringValue", request.DisplayName }
            };
            fields["plan"] = new Dictionary<string, object>
            {
                { "stringValue", request.Plan }
            };

            Dictionary<string, object> document =
                new Dictionary<string, object>();
            document["fields"] = fields;
            return document;
        }

        /// <summary>
        /// Rollback helper that deletes the license document and reports the outcome instead of
        /// throwing. Blank inputs, any exception and the ten-second timeout all give false.
        /// </summary>
        private static async Task<bool> TryDeleteBuyerLicenseDocumentAsync(
            string buyerUserId,
            string administratorIdToken)
        {
            if (String.IsNullOrWhiteSpace(buyerUserId) ||
                String.IsNullOrWhiteSpace(administratorIdToken))
            {
                return false;
            }

            try
            {
                using (CancellationTokenSource rollbackTimeout =
                    new CancellationTokenSource(TimeSpan.FromSeconds(10.0)))
                {
                    Dictionary<string, string> headers =
                        new Dictionary<string, string>();
                    headers["Authorization"] =
                        "Bearer " + administratorIdToken;
                    ProductHttpResponse response = await SendAsync(
                        BuildLicenseDocumentUrl(buyerUserId),
                        "DELETE",
                        null,
                        null,
                        headers,
                        rollbackTimeout.Token)
                        .ConfigureAwait(false);
                    // A 404 means nothing is left to delete, which counts as rolled back.
                    return response.StatusCode == 404 ||
                        (response.StatusCode >= 200 &&
                            response.StatusCode < 300);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rollback helper that deletes the newly created authentication user with that user's own
        /// ID token; only a 2xx counts as success, and blank input, any exception or the timeout
        /// gives false.
        /// </summary>
        private static async Task<bool> TryDeleteNewlyCreatedAuthUserAsync(
            string buyerIdToken)
        {
            if (String.IsNullOrWhiteSpace(buyerIdToken))
            {
                return false;
            }

            try
            {
                using (CancellationTokenSource rollbackTimeout =
                    new CancellationTokenSource(TimeSpan.FromSeconds(10.0)))
                {
                    string url =
                        "https://identitytoolkit.googleapis.com/v1/accounts:delete?key=" +
                        Uri.EscapeDataString(FirebaseApiKey);
                    Dictionary<string, object> payload =
                        new Dictionary<string, object>();
                    payload["idToken"] = buyerIdToken;
                    ProductHttpResponse response = await SendAsync(
                        url,
                        "POST",
                        "application/json; charset=utf-8",
                        Serializer.Serialize(payload),
                        null,
                        rollbackTimeout.Token).ConfigureAwait(false);
                    return response.StatusCode >= 200 &&
                        response.StatusCode < 300;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a failed sign-up reply to a message from known codes in error.message. Parsing
        /// happens inside a try, so an unreadable body leaves the code empty and gives the generic
        /// message. Matching is by substring on the upper-cased code, so a code followed by detail
        /// text, such as WEAK_PASSWORD with an explanation after it, still matches.
        /// </summary>
        private static ProductAuthException CreateBuyerAccountAuthException(
            ProductHttpResponse response)
        {
            string code = "";
            try
            {
                Dictionary<string, object> json =
                    DeserializeObject(response.Body);
                code = GetString(GetDictionary(json, "error"), "message");
            }
            catch
            {
            }

            string normalized =
                (code ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("EMAIL_EXISTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "이미 등록된 이메일입니다. 다른 이메일을 입력해 주세요.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("INVALID_EMAIL", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "구매자 이메일 형식이 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("WEAK_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "임시 비밀번호가 너무 짧습니다. 6자 이상으로 입력해 주세요.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("OPERATION_NOT_ALLOWED", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "Firebase Authentication에서 이메일/비밀번호 로그인이 활성화되어 있지 않습니다.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("TOO_MANY_ATTEMPTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "계정 생성 요청이 너무 많습니다. 잠시 후 다시 시도해 주세요.",
                    false,
                    false,
                    false);
            }
            return new ProductAuthException(
                "구매자 인증 계정을 만들지 못했습니다. 잠시 후 다시 시도해 주세요.",
                false,
                false,
                false);
        }

        /// <summary>
        /// Finishes the forced first-login password change: sets the new password, claims a main
        /// session with the tokens that come back, then clears passwordChangeRequired on the
        /// license document. Every failure after the password update says the password already
        /// changed and asks for a new sign-in with it. Returns the session carrying the updated
        /// license.
        /// </summary>
        internal async Task<ProductAuthSession> CompleteInitialPasswordChangeAsync(
            ProductAuthSession current,
            string newPassword,
            CancellationToken token)
        {
            EnsureConfigured();
            if (current == null
                || current.License == null
                || !current.License.PasswordChangeRequired
                || String.IsNullOrWhiteSpace(current.IdToken))
            {
                throw new ProductAuthException(
                    "최초 비밀번호 변경이 필요한 로그인 세션을 확인하지 못했습니다.",
                    true,
                    false,
                    false);
            }
            // Length is checked locally as 6 to 128 characters; a weak password the server still
            // rejects is mapped by CreatePasswordUpdateException.
            if (String.IsNullOrEmpty(newPassword)
                || newPassword.Length < 6
                || newPassword.Length > 128)
            {
                throw new ProductAuthException(
                    "새 비밀번호는 6~128자로 입력해 주세요.",
                    true,
                    false,
                    false);
            }

            string passwordUrl =
                "https://identitytoolkit.googleapis.com/v1/accounts:update?key=" +
                Uri.EscapeDataString(FirebaseApiKey);
            Dictionary<string, object> passwordPayload =
                new Dictionary<string, object>
                {
                    { "idToken", current.IdToken },
                    { "password", newPassword },
                    { "returnSecureToken", true }
                };
            ProductHttpResponse passwordResponse;
            // The password entry is blanked in a finally so it is cleared even when sending
            // throws.
            try
            {
                passwordResponse = await SendAsync(
                    passwordUrl,
                    "POST",
                    "application/json; charset=utf-8",
                    Serializer.Serialize(passwordPayload),
                    null,
                    token).ConfigureAwait(false);
            }
            finally
            {
                passwordPayload["password"] = "";
            }
            if (passwordResponse.StatusCode < 200 ||
                passwordResponse.StatusCode >= 300)
            {
                throw CreatePasswordUpdateException(passwordResponse);
            }

            Dictionary<string, object> passwordBody =
                DeserializeObject(passwordResponse.Body);
            // The update reply issues new tokens, so a new session is built; license, validation
            // time and cloud settings carry over, and a blank user id or email falls back to the
            // current one below.
            ProductAuthSession updated = new ProductAuthSession
            {
                UserId = GetString(passwordBody, "localId"),
                Email = GetString(passwordBody, "email"),
                IdToken = GetString(passwordBody, "idToken"),
                RefreshToken = GetString(passwordBody, "refreshToken"),
                TokenExpiresUtc = DateTime.UtcNow.AddSeconds(
                    GetInteger(passwordBody, "expiresIn", 3600)),
                License = current.License,
                LastValidatedUtc = current.LastValidatedUtc,
                CloudSettingsBootstrap = current.CloudSettingsBootstrap
            };
            if (String.IsNullOrWhiteSpace(updated.UserId))
            {
                updated.UserId = current.UserId;
            }
            if (String.IsNullOrWhiteSpace(updated.Email))
            {
                updated.Email = current.Email;
            }
            ValidateTokenResponse(updated);
            // The old MainSessionId is copied, but AuthorizeMainSessionAsync claims again and
            // replaces it.
            updated.MainSessionId = current.MainSessionId;
            updated = await AuthorizeMainSessionAsync(updated, token)
                .ConfigureAwait(false);

            Dictionary<string, object> firestoreDocument =
                BuildPasswordChangeCompletionDocument();
            Dictionary<string, string> firestoreHeaders =
                new Dictionary<string, string>();
            firestoreHeaders["Authorization"] =
                "Bearer " + updated.IdToken;
            // Written with the new ID token from the claim, under a mask so only
            // passwordChangeRequired changes.
            ProductHttpResponse completionResponse = await SendAsync(
                BuildLicenseDocumentUrl(updated.UserId)
                    + "?updateMask.fieldPaths=passwordChangeRequired",
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(firestoreDocument),
                firestoreHeaders,
                token).ConfigureAwait(false);
            if (completionResponse.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "새 비밀번호는 변경되었지만 최초 변경 완료 상태를 서버에 저장하지 못했습니다.\r\n" +
                    "Firestore 최신 규칙을 적용한 뒤 새 비밀번호로 다시 로그인해 주세요.",
                    true,
                    false,
                    false);
            }
            if (completionResponse.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "새 비밀번호는 변경되었지만 로그인 세션이 만료되어 완료 상태를 저장하지 못했습니다.\r\n" +
                    "새 비밀번호로 다시 로그인해 주세요.",
                    true,
                    false,
                    false);
            }
            if (completionResponse.StatusCode < 200 ||
                completionResponse.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    "새 비밀번호는 변경되었지만 완료 상태 저장이 지연되었습니다.\r\n" +
                    "잠시 후 새 비밀번호로 다시 로그인해 주세요.",
                    false,
                    false,
                    false);
            }

            ProductLicenseInfo updatedLicense =
                ParseLicense(completionResponse.Body);
            // The reply is the stored document; if the flag still reads true the change didn't
            // take, and the user is sent to sign in again.
            if (updatedLicense.PasswordChangeRequired)
            {
                throw new ProductAuthException(
                    "최초 비밀번호 변경 완료 상태를 확인하지 못했습니다. 새 비밀번호로 다시 로그인해 주세요.",
                    false,
                    false,
                    false);
            }
            updated.License = updatedLicense;
            updated.LastValidatedUtc = completionResponse.ServerUtc;
            return updated;
        }

        internal static string BuildPasswordChangeCompletionDocumentForSelfTest()
        {
            return Serializer.Serialize(BuildPasswordChangeCompletionDocument());
        }

        /// <summary>
        /// Body for the masked write: a single passwordChangeRequired booleanValue of false.
        /// </summary>
        private static Dictionary<string, object> BuildPasswordChangeCompletionDocument()
        {
            Dictionary<string, object> fields =
                new Dictionary<string, object>();
            fields["passwordChangeRequired"] = new Dictionary<string, object>
            {
                { "booleanValue", false }
            };

            Dictionary<string, object> document =
                new Dictionary<string, object>();
            document["fields"] = fields;
            return document;
        }

        /// <summary>
        /// Restores a remembered login from its refresh token, then runs the same claim and license
        /// steps as SignInAsync, including registering this PC when a slot is free. The email comes
        /// from the remembered record.
        /// </summary>
        internal async Task<ProductAuthSession> RestoreAsync(
            RememberedProductSession remembered,
            CancellationToken token)
        {
            EnsureConfigured();
            if (remembered == null || String.IsNullOrWhiteSpace(remembered.RefreshToken))
            {
                throw new ProductAuthException(
                    "저장된 로그인 세션이 없습니다.",
                    true,
                    false,
                    false);
            }

            ProductAuthSession session = await RefreshAsync(
                remembered.RefreshToken,
                remembered.Email,
                token).ConfigureAwait(false);
            session = await AuthorizeMainSessionAsync(session, token).ConfigureAwait(false);
            return await ValidateLicenseAsync(session, token, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes tokens for a running session, claims the main session again and re-reads the
        /// license without registering a new PC, so a PC removed from deviceIds is rejected here.
        /// Cloud settings and update notice fields are copied from the current session onto the
        /// result.
        /// </summary>
        internal async Task<ProductAuthSession> RefreshAndValidateAsync(
            ProductAuthSession current,
            CancellationToken token)
        {
            if (current == null || String.IsNullOrWhiteSpace(current.RefreshToken))
            {
                throw new ProductAuthException(
                    "프로그램 로그인 세션이 없습니다.",
                    true,
                    false,
                    false);
            }
            ProductAuthSession session = await RefreshAsync(
                current.RefreshToken,
                current.Email,
                token).ConfigureAwait(false);
            // Copied so the old id travels into ExchangeCustomTokenAsync; the claim then
            // overwrites it with the id it used.
            session.MainSessionId = current.MainSessionId;
            session = await AuthorizeMainSessionAsync(session, token).ConfigureAwait(false);
            session = await ValidateLicenseAsync(session, token, false).ConfigureAwait(false);
            session.CloudSettingsBootstrap = current.CloudSettingsBootstrap;
            session.UpdateCheckMessage = current.UpdateCheckMessage;
            session.LastNotifiedUpdateVersion = current.LastNotifiedUpdateVersion;
            return session;
        }

        /// <summary>
        /// Exchanges a refresh token at the secure token endpoint for new ID and refresh tokens.
        /// The request is form-encoded and the reply uses snake_case keys, unlike the Identity
        /// Toolkit calls. The email is not read from the reply; the caller's remembered email is
        /// trimmed and used.
        /// </summary>
        private async Task<ProductAuthSession> RefreshAsync(
            string refreshToken,
            string rememberedEmail,
            CancellationToken token)
        {
            string url =
                "https://securetoken.googleapis.com/v1/token?key=" +
                Uri.EscapeDataString(FirebaseApiKey);
            // The refresh token is escaped as a form value; a null token becomes an empty value.
            string body = "grant_type=refresh_token&refresh_token=" +
                Uri.EscapeDataString(refreshToken ?? "");

            ProductHttpResponse response = await SendAsync(
                url,
                "POST",
                "application/x-www-form-urlencoded; charset=utf-8",
                body,
                null,
                token).ConfigureAwait(false);

            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw CreateAuthException(response);
            }

            Dictionary<string, object> json = DeserializeObject(response.Body);
            ProductAuthSession session = new ProductAuthSession
            {
                UserId = GetString(json, "user_id")
            };
            session.Email = (rememberedEmail ?? "").Trim();
            session.IdToken = GetString(json, "id_token");
            session.RefreshToken = GetString(json, "refresh_token");
            // A missing expires_in defaults to 3600 seconds from the local clock.
            session.TokenExpiresUtc = DateTime.UtcNow.AddSeconds(
                GetInteger(json, "expires_in", 3600));
            ValidateTokenResponse(session);
            return session;
        }

        /// <summary>
        /// Reads the signed-in user's license and decides whether this PC may run. Status must be
        /// active; administrators then pass without expiry or PC checks. Buyers must be unexpired
        /// and allow at least one PC, and this PC must be in deviceIds or, when
        /// allowDeviceActivation is true and a slot is free, is added by a masked write. Stores the
        /// license and server time on the passed session and returns it.
        /// </summary>
        private async Task<ProductAuthSession> ValidateLicenseAsync(
            ProductAuthSession session,
            CancellationToken token,
            bool allowDeviceActivation)
        {
            string documentUrl = BuildLicenseDocumentUrl(session.UserId);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + session.IdToken;

            ProductHttpResponse response = await SendAsync(
                documentUrl,
                "GET",
                null,
                null,
                headers,
                token).ConfigureAwait(false);

            if (response.StatusCode == 404)
            {
                throw new ProductAuthException(
                    "이 계정에 프로그램 이용권이 등록되어 있지 않습니다. 판매자에게 문의해 주세요.",
                    true,
                    false,
                    false);
            }
            if (response.StatusCode == 401)
            {
                throw new ProductAuthException(
                    "프로그램 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            if (response.StatusCode == 403)
            {
                throw new ProductAuthException(
                    "이 계정의 이용권 정보를 확인할 권한이 없습니다.",
                    true,
                    false,
                    false);
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new ProductAuthException(
                    "라이선스 서버 응답을 확인하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                    false,
                    false,
                    false);
            }

            ProductLicenseInfo license = ParseLicense(response.Body);
            // The status comparison ignores case, so 'Active' passes.
            if (!String.Equals(license.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProductAuthException(
                    "현재 사용이 중지된 계정입니다. 판매자에게 문의해 주세요.",
                    true,
                    false,
                    false);
            }

            if (license.IsAdministrator)
            {
                session.License = license;
                session.LastValidatedUtc = response.ServerUtc;
                return session;
            }

            // Compared with the server time from the Date header, which falls back to the local
            // clock only when the header is missing or unparsable.
            if (license.ExpiresAtUtc <= response.ServerUtc)
            {
                throw new ProductAuthException(
                    "프로그램 이용 기간이 만료되었습니다. 이용 기간을 확인해 주세요.",
                    true,
                    false,
                    false);
            }
            if (license.MaximumDevices < 1)
            {
                throw new ProductAuthException(
                    "허용된 PC 수가 설정되지 않았습니다. 판매자에게 문의해 주세요.",
                    true,
                    false,
                    false);
            }

            string deviceId = ProductDeviceIdentity.GetDeviceId();
            // Device ids match exactly and case-sensitively.
            bool isRegistered = license.DeviceIds.Contains(
                deviceId,
                StringComparer.Ordinal);
            if (!isRegistered)
            {
                if (!allowDeviceActivation)
                {
                    throw new ProductAuthException(
                        "현재 PC가 이 계정에 등록되어 있지 않습니다. 다시 로그인해 주세요.",
                        true,
                        false,
                        false);
                }
                // Example: MaximumDevices 2 with two ids stored rejects a third PC; with one id
                // stored, this PC is added as the second.
                if (license.DeviceIds.Count >= license.MaximumDevices)
                {
                    throw new ProductAuthException(
                        "허용된 PC 수를 초과했습니다.\r\n" +
                        "현재 PC 코드: " + ProductDeviceIdentity.GetShortDeviceCode() + "\r\n" +
                        "판매자에게 기존 PC 등록 초기화를 요청해 주세요.",
                        true,
                        false,
                        false);
                }

                // The new list is the old ids plus this one; UpdateDevicesAsync drops blanks and
                // duplicates before writing.
                List<string> updatedDevices = new List<string>(license.DeviceIds);
                updatedDevices.Add(deviceId);
                ProductHttpResponse updateResponse = await UpdateDevicesAsync(
                    documentUrl,
                    session.IdToken,
                    updatedDevices,
                    token).ConfigureAwait(false);
                if (updateResponse.StatusCode == 403)
                {
                    throw new ProductAuthException(
                        "현재 PC를 등록하지 못했습니다. 이용 상태·기간·허용 PC 수를 확인해 주세요.",
                        true,
                        false,
                        false);
                }
                if (updateResponse.StatusCode < 200 || updateResponse.StatusCode >= 300)
                {
                    throw new ProductAuthException(
                        "현재 PC 등록 중 서버 응답이 지연되었습니다. 잠시 후 다시 로그인해 주세요.",
                        false,
                        false,
                        false);
                }

                // The reply is the stored document and must contain this PC; the session gets this
                // re-read license.
                license = ParseLicense(updateResponse.Body);
                if (!license.DeviceIds.Contains(deviceId, StringComparer.Ordinal))
                {
                    throw new ProductAuthException(
                        "현재 PC 등록 결과를 확인하지 못했습니다. 잠시 후 다시 로그인해 주세요.",
                        false,
                        false,
                        false);
                }
            }

            session.License = license;
            // LastValidatedUtc takes the time of the first read, even when a device write
            // followed.
            session.LastValidatedUtc = response.ServerUtc;
            return session;
        }

        /// <summary>
        /// Writes a license document's deviceIds array under an update mask, so no other field
        /// changes. Blank ids are dropped and exact duplicates removed before writing.
        /// </summary>
        private static async Task<ProductHttpResponse> UpdateDevicesAsync(
            string documentUrl,
            string idToken,
            List<string> devices,
            CancellationToken token)
        {
            List<object> values = devices
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .Select(value =>
                {
                    return (object)new Dictionary<string, object>
                    {
                        { "stringValue", value }
                    };
                })
                .ToList();

            Dictionary<string, object> fields = new Dictionary<string, object>();
            fields["deviceIds"] = new Dictionary<string, object>
            {
                {
                    "arrayValue",
                    new Dictionary<string, object>
                    {
                        { "values", values }
                    }
                }
            };
            Dictionary<string, object> document = new Dictionary<string, object>();
            document["fields"] = fields;

            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + idToken;
            string url = documentUrl + "?updateMask.fieldPaths=deviceIds";
            return await SendAsync(
                url,
                "PATCH",
                "application/json; charset=utf-8",
                Serializer.Serialize(document),
                headers,
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Self-test hook for parsing a Firestore license document.
        /// </summary>
        internal static ProductLicenseInfo ParseLicenseForSelfTest(string json)
        {
            return ParseLicense(json);
        }

        /// <summary>
        /// Reads a Firestore license document into ProductLicenseInfo. A missing fields map or an
        /// unparsable expiresAt throws; other missing fields come back as empty strings, 0 or
        /// false.
        /// </summary>
        private static ProductLicenseInfo ParseLicense(string json)
        {
            Dictionary<string, object> root = DeserializeObject(json);
            Dictionary<string, object> fields = GetDictionary(root, "fields");
            if (fields == null)
            {
                throw new ProductAuthException(
                    "라이선스 정보 형식이 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }

            ProductLicenseInfo info = new ProductLicenseInfo();
            info.Status = GetFirestoreString(fields, "status");
            info.DisplayName = GetFirestoreString(fields, "displayName");
            info.Email = GetFirestoreString(fields, "email");
            info.Plan = GetFirestoreString(fields, "plan");
            info.Role = GetFirestoreString(fields, "role");
            info.MaximumDevices = GetFirestoreInteger(fields, "maxDevices");
            info.MaximumAccounts = GetFirestoreInteger(fields, "maxAccounts");
            info.PasswordChangeRequired = GetFirestoreBoolean(
                fields,
                "passwordChangeRequired");
            // Same clamp as RefreshMainAuthorizationAsync, after Role is set above: a buyer with
            // maxAccounts missing or 0 gets 3, with 50 gets 30, and an administrator always gets
            // 3.
            info.MaximumAccounts = info.IsAdministrator
                ? 3
                : (info.MaximumAccounts <= 0 ? 3 : Math.Max(1, Math.Min(30, info.MaximumAccounts)));

            string expiresRaw = GetFirestoreTimestamp(fields, "expiresAt");
            DateTimeOffset expiresAt;
            if (!DateTimeOffset.TryParse(
                expiresRaw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out expiresAt))
            {
                throw new ProductAuthException(
                    "라이선스 만료일이 올바르게 설정되지 않았습니다.",
                    true,
                    false,
                    false);
            }

            info.ExpiresAtUtc = expiresAt.UtcDateTime;
            // deviceIds keep their stored case; only blank and duplicate entries are dropped.
            info.DeviceIds = GetFirestoreStringArray(fields, "deviceIds");
            return info;
        }

        /// <summary>
        /// REST URL of one app_licenses document; project, collection and uid are each escaped as
        /// single path segments, and a null uid yields the collection path with a trailing slash.
        /// </summary>
        private static string BuildLicenseDocumentUrl(string userId)
        {
            string escapedProject = Uri.EscapeDataString(FirebaseProjectId);
            string escapedCollection = Uri.EscapeDataString("app_licenses");
            string escapedUser = Uri.EscapeDataString(userId ?? "");
            return "https://firestore.googleapis.com/v1/projects/" +
                escapedProject +
                "/databases/(default)/documents/" +
                escapedCollection +
                "/" +
                escapedUser;
        }

        /// <summary>
        /// Collection and document names come from ProductAuthSettings, each escaped as one
        /// segment.
        /// </summary>
        private static string BuildDesktopReleaseDocumentUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" +
                Uri.EscapeDataString(FirebaseProjectId) +
                "/databases/(default)/documents/" +
                Uri.EscapeDataString(ProductAuthSettings.ApplicationConfigurationCollectionName) +
                "/" +
                Uri.EscapeDataString(ProductAuthSettings.DesktopReleaseDocumentName);
        }

        /// <summary>
        /// URL of the commit endpoint for the project's default database.
        /// </summary>
        private static string BuildFirestoreCommitUrl()
        {
            return "https://firestore.googleapis.com/v1/projects/" +
                Uri.EscapeDataString(FirebaseProjectId) +
                "/databases/(default)/documents:commit";
        }

        /// <summary>
        /// Builds a resource name for a commit body, not a URL, so nothing is escaped. Slashes are
        /// trimmed from both ends of the collection path, which may itself hold slashes for a
        /// subcollection; the document id must be non-blank without '/'. Example:
        /// app_user_settings/u1/image_chunks with account-1-chunk-000 gives
        /// projects/P/databases/(default)/documents/app_user_settings/u1/image_chunks/account-1-chunk-000,
        /// where P is the project id.
        /// </summary>
        private static string BuildFirestoreDocumentName(
            string collectionPath,
            string documentId)
        {
            string normalizedCollection = (collectionPath ?? "")
                .Trim(new[] { '/' });
            string normalizedDocumentId = (documentId ?? "").Trim();
            if (normalizedCollection.Length == 0 ||
                normalizedDocumentId.Length == 0 ||
                normalizedDocumentId.IndexOf('/') >= 0)
            {
                throw new ProductAuthException(
                    "Firestore 삭제 대상 경로가 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }

            return "projects/" +
                FirebaseProjectId +
                "/databases/(default)/documents/" +
                normalizedCollection +
                "/" +
                normalizedDocumentId;
        }

        /// <summary>
        /// URL of the whole app_licenses collection; the listing call appends its own query string.
        /// </summary>
        private static string BuildLicenseCollectionUrl()
        {
            string escapedProject = Uri.EscapeDataString(FirebaseProjectId);
            string escapedCollection = Uri.EscapeDataString("app_licenses");
            return "https://firestore.googleapis.com/v1/projects/" +
                escapedProject +
                "/databases/(default)/documents/" +
                escapedCollection;
        }

        /// <summary>
        /// Throws before any request when ProductAuthSettings reports it is not configured.
        /// </summary>
        private static void EnsureConfigured()
        {
            if (!ProductAuthSettings.IsConfigured)
            {
                throw new ProductAuthException(
                    "프로그램 로그인 서버가 아직 연결되지 않았습니다.",
                    true,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Requires non-blank user id, ID token and refresh token; email is not checked.
        /// </summary>
        private static void ValidateTokenResponse(ProductAuthSession session)
        {
            if (session == null ||
                String.IsNullOrWhiteSpace(session.UserId) ||
                String.IsNullOrWhiteSpace(session.IdToken) ||
                String.IsNullOrWhiteSpace(session.RefreshToken))
            {
                throw new ProductAuthException(
                    "로그인 서버가 올바른 세션 정보를 반환하지 않았습니다.",
                    false,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Maps a failed sign-in or token refresh reply to a message by substring match on the
        /// upper-cased error.message. Bad credentials, a disabled account, rate limiting and an
        /// expired or unknown refresh token each get their own message; anything else, including an
        /// unreadable body, gets the generic one.
        /// </summary>
        private static ProductAuthException CreateAuthException(ProductHttpResponse response)
        {
            string code = "";
            try
            {
                Dictionary<string, object> json = DeserializeObject(response.Body);
                code = GetString(GetDictionary(json, "error"), "message");
            }
            catch
            {
            }

            string normalized = (code ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("INVALID_LOGIN_CREDENTIALS", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("EMAIL_NOT_FOUND", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "이메일 또는 비밀번호가 올바르지 않습니다.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("USER_DISABLED", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "사용이 중지된 계정입니다. 판매자에게 문의해 주세요.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("TOO_MANY_ATTEMPTS", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "로그인 시도가 너무 많습니다. 잠시 후 다시 시도해 주세요.",
                    false,
                    false,
                    false);
            }
            // This group is the only mapping in this method that sets the second flag.
            if (normalized.IndexOf("TOKEN_EXPIRED", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_REFRESH_TOKEN", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("USER_NOT_FOUND", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "저장된 로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
                    true,
                    true,
                    false);
            }
            return new ProductAuthException(
                "로그인 서버 응답을 확인하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                false,
                false,
                false);
        }

        /// <summary>
        /// Maps a failed password update: weak password, an expired or invalid first-login token,
        /// or a generic failure. The token case asks for a new sign-in with the temporary password,
        /// since the new one was not set.
        /// </summary>
        private static ProductAuthException CreatePasswordUpdateException(ProductHttpResponse response)
        {
            string code = "";
            try
            {
                Dictionary<string, object> json = DeserializeObject(response.Body);
                code = GetString(GetDictionary(json, "error"), "message");
            }
            catch
            {
            }

            string normalized = (code ?? "").Trim().ToUpperInvariant();
            if (normalized.IndexOf("WEAK_PASSWORD", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "새 비밀번호가 너무 짧거나 안전하지 않습니다. 6자 이상으로 다시 입력해 주세요.",
                    true,
                    false,
                    false);
            }
            if (normalized.IndexOf("TOKEN_EXPIRED", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("INVALID_ID_TOKEN", StringComparison.Ordinal) >= 0 ||
                normalized.IndexOf("USER_NOT_FOUND", StringComparison.Ordinal) >= 0)
            {
                return new ProductAuthException(
                    "최초 로그인 세션이 만료되었습니다. 임시 비밀번호로 다시 로그인해 주세요.",
                    true,
                    false,
                    false);
            }
            return new ProductAuthException(
                "새 비밀번호를 저장하지 못했습니다. 잠시 후 다시 시도해 주세요.",
                false,
                false,
                false);
        }

        /// <summary>
        /// Sends one HTTP request and returns status, body and server time; HTTP error statuses
        /// come back as responses, not exceptions. Cancellation aborts the request and surfaces as
        /// OperationCanceledException, and any other transport failure becomes a connection
        /// ProductAuthException. A null body sends no content.
        /// </summary>
        internal static async Task<ProductHttpResponse> SendAsync(
            string url,
            string method,
            string contentType,
            string body,
            Dictionary<string, string> headers,
            CancellationToken token)
        {
            HttpWebResponse response = null;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            request.UserAgent = "ItemManiaAutoRelist-LicenseClient/1.0";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.KeepAlive = true;
            if (!String.IsNullOrWhiteSpace(contentType))
            {
                request.ContentType = contentType;
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    // Authorization goes through the typed header key; every other name is set by
                    // string.
                    if (String.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Headers[HttpRequestHeader.Authorization] = header.Value;
                    }
                    else
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }
            }

            byte[] payload = null;
            try
            {
                // The registration aborts the request when the caller's token is cancelled;
                // disposing it when the call ends stops a later cancellation from touching a
                // finished request.
                using (CancellationTokenRegistration registration = token.Register(request.Abort))
                {
                    try
                    {
                        if (body != null)
                        {
                            payload = Encoding.UTF8.GetBytes(body);
                            // ContentLength is set from the encoded byte count, not the string
                            // length, so non-ASCII text is sized correctly.
                            request.ContentLength = payload.Length;
                            using (Stream requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                            {
                                await requestStream.WriteAsync(payload, 0, payload.Length, token).ConfigureAwait(false);
                            }
                        }
                        response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
                        using (response)
                        {
                            return await ReadResponseAsync(response).ConfigureAwait(false);
                        }
                    }
                    catch (WebException exception) when ((response = exception.Response as HttpWebResponse) != null)
                    {
                        // The exception filter has already stored the error response in response,
                        // so 4xx and 5xx replies are read like successes and the caller sees the
                        // status code.
                        using (response)
                        {
                            return await ReadResponseAsync(response).ConfigureAwait(false);
                        }
                    }
                    catch (WebException exception) when (token.IsCancellationRequested
                        || exception.Status == WebExceptionStatus.RequestCanceled)
                    {
                        // An abort caused by the token arrives as a WebException; rethrowing it as
                        // OperationCanceledException lets callers tell cancellation from a network
                        // failure.
                        throw new OperationCanceledException(token);
                    }
                    catch (WebException)
                    {
                        // Any other WebException without a response, such as a failed connection
                        // or name lookup, ends up here.
                        throw new ProductAuthException(
                            "로그인 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주세요.",
                            false,
                            false,
                            false);
                    }
                }
            }
            finally
            {
                // The encoded body may carry a password or token, so its bytes are zeroed once the
                // request is finished, whether it succeeded or not.
                if (payload != null)
                {
                    Array.Clear(payload, 0, payload.Length);
                }
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 and takes the server time from the Date header, falling
        /// back to the local UTC clock when the header is missing or unparsable. A null stream
        /// reads as an empty body.
        /// </summary>
        private static async Task<ProductHttpResponse> ReadResponseAsync(HttpWebResponse response)
        {
            string body;
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            DateTime serverUtc = DateTime.UtcNow;
            DateTimeOffset serverTime;
            if (DateTimeOffset.TryParse(
                response.Headers["Date"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out serverTime))
            {
                serverUtc = serverTime.UtcDateTime;
            }

            return new ProductHttpResponse
            {
                StatusCode = (int)response.StatusCode,
                Body = body ?? "",
                ServerUtc = serverUtc
            };
        }

        /// <summary>
        /// Null input is treated as an empty string and a null result becomes an empty dictionary,
        /// so callers can look up keys without a null check; malformed JSON throws from the
        /// serializer.
        /// </summary>
        private static Dictionary<string, object> DeserializeObject(string json)
        {
            return Serializer.Deserialize<Dictionary<string, object>>(json ?? "")
                ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null when the source is null, the key is missing or the value isn't a JSON
        /// object.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(
            Dictionary<string, object> source,
            string key)
        {
            object value;
            if (source != null && source.TryGetValue(key, out value))
            {
                return value as Dictionary<string, object>;
            }
            return null;
        }

        /// <summary>
        /// A missing key gives an empty string, never null; other values are formatted with the
        /// invariant culture, so a numeric 3600 reads as '3600'.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            if (source != null && source.TryGetValue(key, out value))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
            return "";
        }

        /// <summary>
        /// Parses the string form of the value, so 3600 and '3600' both give 3600; a missing or
        /// non-integer value such as '36.5' gives defaultValue.
        /// </summary>
        private static int GetInteger(Dictionary<string, object> source, string key, int defaultValue)
        {
            int parsed;
            return Int32.TryParse(
                GetString(source, key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : defaultValue;
        }

        /// <summary>
        /// Same as GetInteger for 64-bit values such as package sizes.
        /// </summary>
        private static long GetLong(Dictionary<string, object> source, string key, long defaultValue)
        {
            long parsed;
            return Int64.TryParse(
                GetString(source, key),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : defaultValue;
        }

        /// <summary>
        /// Accepts a JSON boolean or a string Boolean.TryParse reads, so 'True' and 'true' both
        /// work; anything else, or a missing key, is false.
        /// </summary>
        private static bool GetBoolean(Dictionary<string, object> source, string key)
        {
            object value;
            if (source != null && source.TryGetValue(key, out value))
            {
                if (value is bool)
                {
                    return (bool)value;
                }
                bool parsed;
                return Boolean.TryParse(
                    Convert.ToString(value, CultureInfo.InvariantCulture),
                    out parsed) && parsed;
            }
            return false;
        }

        /// <summary>
        /// Reads a plain JSON array of strings, trimmed, lowercased and deduplicated with blanks
        /// removed; a value that isn't an array gives an empty list. Example: ' AB ', 'ab' and ''
        /// give the single entry 'ab'.
        /// </summary>
        private static List<string> GetStringList(
            Dictionary<string, object> source,
            string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value))
            {
                return new List<string>();
            }
            IEnumerable<object> values = value as object[];
            if (values == null)
            {
                ArrayList valueList = value as ArrayList;
                if (valueList != null)
                {
                    values = valueList.Cast<object>();
                }
            }
            if (values != null)
            {
                return values
                    .Select(item =>
                        (Convert.ToString(item, CultureInfo.InvariantCulture) ?? "")
                            .Trim()
                            .ToLowerInvariant())
                    .Where(item => item.Length > 0)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Firestore fields are maps such as stringValue to text; a missing field or one of another
        /// type reads as empty.
        /// </summary>
        private static string GetFirestoreString(Dictionary<string, object> fields, string fieldName)
        {
            return GetString(GetDictionary(fields, fieldName), "stringValue");
        }

        /// <summary>
        /// integerValue arrives as a string in Firestore REST replies; a missing or unparsable
        /// value gives 0.
        /// </summary>
        private static int GetFirestoreInteger(Dictionary<string, object> fields, string fieldName)
        {
            int parsed;
            return Int32.TryParse(
                GetString(GetDictionary(fields, fieldName), "integerValue"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : 0;
        }

        /// <summary>
        /// 64-bit twin of GetFirestoreInteger, also giving 0 when missing or unparsable.
        /// </summary>
        private static long GetFirestoreLong(Dictionary<string, object> fields, string fieldName)
        {
            long parsed;
            return Int64.TryParse(
                GetString(GetDictionary(fields, fieldName), "integerValue"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed)
                ? parsed
                : 0L;
        }

        /// <summary>
        /// Reads booleanValue; a missing field gives false, so an absent passwordChangeRequired
        /// means no change is required, while ParseProductRelease treats a missing required field
        /// as true.
        /// </summary>
        private static bool GetFirestoreBoolean(Dictionary<string, object> fields, string fieldName)
        {
            Dictionary<string, object> value = GetDictionary(fields, fieldName);
            object boolValue;
            if (value != null && value.TryGetValue("booleanValue", out boolValue))
            {
                if (boolValue is bool)
                {
                    return (bool)boolValue;
                }
                bool parsed;
                return Boolean.TryParse(
                    Convert.ToString(boolValue, CultureInfo.InvariantCulture),
                    out parsed) && parsed;
            }
            return false;
        }

        /// <summary>
        /// Returns the raw timestampValue text for the caller to parse.
        /// </summary>
        private static string GetFirestoreTimestamp(Dictionary<string, object> fields, string fieldName)
        {
            return GetString(GetDictionary(fields, fieldName), "timestampValue");
        }

        /// <summary>
        /// Reads arrayValue.values, keeping non-blank stringValue entries deduplicated by exact
        /// comparison; an empty Firestore array carries no values key and gives an empty list.
        /// </summary>
        private static List<string> GetFirestoreStringArray(Dictionary<string, object> fields, string fieldName)
        {
            Dictionary<string, object> arrayValue = GetDictionary(GetDictionary(fields, fieldName), "arrayValue");
            object valuesObject;
            if (arrayValue == null || !arrayValue.TryGetValue("values", out valuesObject))
            {
                return new List<string>();
            }

            IEnumerable<object> rawValues = valuesObject as object[];
            if (rawValues == null)
            {
                ArrayList rawValueList = valuesObject as ArrayList;
                if (rawValueList != null)
                {
                    rawValues = rawValueList.Cast<object>();
                }
            }
            if (rawValues == null)
            {
                return new List<string>();
            }

            return rawValues.OfType<Dictionary<string, object>>()
                .Select(value => GetString(value, "stringValue"))
                .Where(value => !String.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
