/*
 * Holds license, session and release records and decides whether a release is an update and
 * whether its package details are acceptable. ProductReleaseInfo.NormalizeStoredValues trims and
 * canonicalizes the release fields. Validate then requires the download address, SHA-256 and size
 * to be all present or all empty, and checks them through ProductUpdatePackageSecurity.
 * IsUpdateAvailable compares the parsed latest version with the running assembly version through
 * ProductApplicationVersion, which treats missing build and revision parts as zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ItemManiaAutoRelist
{
    internal static class ProductAuthSettings
    {
        internal const string FirebaseProjectId = "FIREBASE_PROJECT_ID_REQUIRED";
        internal const string FirebaseWebApiKey = "FIREBASE_WEB_API_KEY_REQUIRED";
        internal const string LicenseCollectionName = "app_licenses";
        internal const string ApplicationConfigurationCollectionName = "app_config";
        internal const string DesktopReleaseDocumentName = "desktop_release";

        /// <summary>
        /// True only when both values are non-blank and neither still contains the text
        /// "_REQUIRED". With the constants as shown, it returns false.
        /// </summary>
        internal static bool IsConfigured
        {
            get
            {
                return !string.IsNullOrWhiteSpace(FirebaseProjectId) &&
                       !string.IsNullOrWhiteSpace(FirebaseWebApiKey) &&
                       FirebaseProjectId.IndexOf("_REQUIRED", StringComparison.Ordinal) < 0 &&
                       FirebaseWebApiKey.IndexOf("_REQUIRED", StringComparison.Ordinal) < 0;
            }
        }
    }

    /// <summary>
    /// Plain license record whose fields are filled by callers; the only logic here is the role and
    /// activity checks below.
    /// </summary>
    internal sealed class ProductLicenseInfo
    {
        internal string Status = "";
        internal int MaximumDevices = 0;
        internal int MaximumAccounts = 3;
        internal DateTime ExpiresAtUtc;
        internal List<string> DeviceIds = new List<string>();
        internal string DisplayName = "";
        internal string Email = "";
        internal string Plan = "";
        internal string Role = "";
        internal bool PasswordChangeRequired = false;

        internal bool IsAdministrator
        {
            get { return string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Requires the status "active" in any letter case. An administrator skips the expiry
        /// comparison but still needs that status, and anyone else must expire strictly after the
        /// given server time.
        /// </summary>
        internal bool IsActive(DateTime serverUtc)
        {
            return string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase) &&
                   (IsAdministrator || ExpiresAtUtc > serverUtc);
        }
    }

    /// <summary>
    /// Mutable per-sign-in state passed between callers; License and CloudSettingsBootstrap stay
    /// null until something assigns them.
    /// </summary>
    internal sealed class ProductAuthSession
    {
        internal string UserId = "";
        internal string Email = "";
        internal string IdToken = "";
        internal string RefreshToken = "";
        internal DateTime TokenExpiresUtc;
        internal DateTime LastValidatedUtc;
        internal string UpdateCheckMessage = "";
        internal string LastNotifiedUpdateVersion = "";
        internal ProductLicenseInfo License;
        internal string MainSessionId = "";
        internal ProductCloudSettingsBootstrapResult CloudSettingsBootstrap;
    }

    internal static class ProductApplicationVersion
    {
        /// <summary>
        /// Reads the executing assembly's version and falls back to 0.0 when none is available.
        /// </summary>
        internal static Version Current
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version == null ? new Version(0, 0) : version;
            }
        }

        internal static string CurrentText
        {
            get { return Format(Current); }
        }

        internal static int Compare(Version left, Version right)
        {
            return Normalize(left).CompareTo(Normalize(right));
        }

        /// <summary>
        /// Besides the plain newer-than test, returns true whenever the current major is 4 or more
        /// and the latest major is exactly 1, so current 4.70 with latest 1.0 counts as an update
        /// target.
        /// </summary>
        internal static bool IsUpdateTarget(Version latest, Version current)
        {
            Version normalizedLatest = Normalize(latest);
            Version normalizedCurrent = Normalize(current);

            if (normalizedCurrent.Major >= 4 && normalizedLatest.Major == 1) return true;
            return normalizedLatest.CompareTo(normalizedCurrent) > 0;
        }

        /// <summary>
        /// Trims the text and drops one leading "v" or "V", so " v4.70 " parses as 4.70.
        /// Version.TryParse itself needs at least major.minor, and the dot count below keeps the
        /// result to two to four parts.
        /// </summary>
        internal static bool TryParse(string value, out Version version)
        {
            string text = value == null ? "" : value.Trim();
            if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase)) text = text.Substring(1);
            if (!Version.TryParse(text, out version)) return false;
            if (version.Major < 0 || version.Minor < 0 || version.Build < -1 || version.Revision < -1)
            {
                version = null;
                return false;
            }

            int separatorCount = text.Count(delegate(char character) { return character == '.'; });
            return separatorCount >= 1 && separatorCount <= 3;
        }

        /// <summary>
        /// Minor is padded to two digits only in the short form: Version(4,5) gives "4.05" and
        /// Version(4,70,0,0) gives "4.70". Version(4,70,1) gives "4.70.1" because build is
        /// positive, and a positive revision gives all four parts.
        /// </summary>
        internal static string Format(Version version)
        {
            if (version == null) return "0.0";
            if (version.Revision > 0) return version.ToString(4);
            if (version.Build > 0) return version.ToString(3);
            return version.Major.ToString(CultureInfo.InvariantCulture) + "." + version.Minor.ToString("D2", CultureInfo.InvariantCulture);
        }

        private static Version Normalize(Version version)
        {
            if (version == null) return new Version(0, 0, 0, 0);
            return new Version(
                Math.Max(0, version.Major),
                Math.Max(0, version.Minor),
                Math.Max(0, version.Build),
                Math.Max(0, version.Revision));
        }
    }

    /// <summary>
    /// Release metadata for the update check. The download address, hash and size are optional as a
    /// group, and Validate enforces that.
    /// </summary>
    internal sealed class ProductReleaseInfo
    {
        internal string LatestVersion = "";
        internal string DownloadUrl = "";
        internal string Sha256 = "";
        internal bool Required = true;
        internal string Message = "";

        internal long SizeBytes = 0;
        internal DateTime UpdatedAtUtc;

        /// <summary>
        /// False when LatestVersion does not parse. Otherwise the result follows IsUpdateTarget
        /// against the running assembly version.
        /// </summary>
        internal bool IsUpdateAvailable
        {
            get
            {
                Version latestVersion;
                return ProductApplicationVersion.TryParse(LatestVersion, out latestVersion) &&
                       ProductApplicationVersion.IsUpdateTarget(latestVersion, ProductApplicationVersion.Current);
            }
        }

        /// <summary>
        /// Checks only that the address is absolute and uses https. It does not apply the host and
        /// path rules in HasVerifiedDownloadPackage.
        /// </summary>
        internal bool HasSecureDownloadUrl
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(DownloadUrl, UriKind.Absolute, out uri) &&
                       string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The normalized outputs are discarded. Only the success of the address, hash and size
        /// checks together matters.
        /// </summary>
        internal bool HasVerifiedDownloadPackage
        {
            get
            {
                Uri normalizedUri;
                string finalArtifactExtension;
                string ignoredSha256;
                return ProductUpdatePackageSecurity.TryNormalizeDownloadUri(
                           DownloadUrl,
                           out normalizedUri,
                           out finalArtifactExtension) &&
                       ProductUpdatePackageSecurity.TryNormalizeSha256(Sha256, out ignoredSha256) &&
                       ProductUpdatePackageSecurity.IsAllowedPackageSize(SizeBytes);
            }
        }

        /// <summary>
        /// Runs NormalizeStoredValues first, so a bad version, an over-long address or an over-long
        /// message throws before the package fields are checked.
        /// </summary>
        internal void Validate()
        {
            NormalizeStoredValues();
            bool hasDownloadUrl = DownloadUrl.Length > 0;
            bool hasSha256 = Sha256.Length > 0;
            // A size of zero counts as absent, so a release with no address, no hash and size 0
            // passes with no package.
            bool hasSize = SizeBytes != 0;
            if (!hasDownloadUrl && !hasSha256 && !hasSize) return;
            if (!hasDownloadUrl || !hasSha256 || !hasSize)
            {
                throw new ProductAuthException("다운로드 주소, SHA-256, 파일 크기는 모두 입력하거나 모두 비워 주세요.", true, false, false);
            }

            Uri packageUri;
            string canonicalSha256;
            string finalArtifactExtension;
            if (!ProductUpdatePackageSecurity.TryNormalizeDownloadUri(
                    DownloadUrl,
                    out packageUri,
                    out finalArtifactExtension))
            {
                throw new ProductAuthException("다운로드 주소는 https://downloads.example/downloads/ 또는 기존 호환 다운로드 주소의 .exe·.zip 파일만 허용됩니다.", true, false, false);
            }
            if (!ProductUpdatePackageSecurity.TryNormalizeSha256(Sha256, out canonicalSha256))
            {
                throw new ProductAuthException("SHA-256은 공백 없는 64자리 16진수로 입력해 주세요.", true, false, false);
            }
            if (!ProductUpdatePackageSecurity.IsAllowedPackageSize(SizeBytes))
            {
                throw new ProductAuthException("파일 크기는 1바이트 이상 50MB 이하의 실제 바이트 수로 입력해 주세요.", true, false, false);
            }

            // Only reached after every check passes; the stored address and hash are then replaced
            // with their canonical forms.
            DownloadUrl = packageUri.AbsoluteUri;
            Sha256 = canonicalSha256;
        }

        /// <summary>
        /// Null fields become empty strings. Throws when the version fails to parse, is longer than
        /// 32 characters, or when the address or message exceeds its limit.
        /// </summary>
        internal void NormalizeStoredValues()
        {
            LatestVersion = (LatestVersion ?? "").Trim();
            if (LatestVersion.StartsWith("v", StringComparison.OrdinalIgnoreCase)) LatestVersion = LatestVersion.Substring(1);
            DownloadUrl = (DownloadUrl ?? "").Trim();
            Sha256 = (Sha256 ?? "").Trim();
            Message = (Message ?? "").Trim();

            Version releaseVersion;
            if (!ProductApplicationVersion.TryParse(LatestVersion, out releaseVersion) ||
                LatestVersion.Length > 32)
            {
                throw new ProductAuthException("최신 버전은 4.70 또는 4.70.0.0 형식으로 입력해 주세요.", true, false, false);
            }
            LatestVersion = ProductApplicationVersion.Format(releaseVersion);

            if (DownloadUrl.Length > 2048)
            {
                throw new ProductAuthException("다운로드 주소는 2048자 이하로 입력해 주세요.", true, false, false);
            }
            Uri uri;
            // Only an absolute https address is rewritten here. Anything else is kept trimmed as
            // entered, so that Validate can report it.
            if (DownloadUrl.Length > 0 && Uri.TryCreate(DownloadUrl, UriKind.Absolute, out uri) &&
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                DownloadUrl = uri.AbsoluteUri;
            }

            string canonicalSha256;
            // An invalid hash is left as entered rather than cleared. That keeps it non-empty, so
            // Validate's all-or-none test still sees it as supplied.
            if (ProductUpdatePackageSecurity.TryNormalizeSha256(Sha256, out canonicalSha256))
            {
                Sha256 = canonicalSha256;
            }

            if (Message.Length > 500)
            {
                throw new ProductAuthException("업데이트 안내 문구는 500자 이하로 입력해 주세요.", true, false, false);
            }
        }
    }

    /// <summary>
    /// Pairs the session with the release data so both can be returned from one refresh.
    /// </summary>
    internal sealed class ProductMainAuthorizationRefreshResult
    {
        internal ProductAuthSession Session;
        internal ProductReleaseInfo Release;
    }

    /// <summary>
    /// Decides whether an update package address, hash and size are acceptable. Addresses are
    /// limited to two hosts and to a single file directly under /downloads/.
    /// </summary>
    internal static class ProductUpdatePackageSecurity
    {
        private const string PrimaryAllowedHost = "downloads.example";
        private const string LegacyAllowedHost = "legacy-downloads.example";
        /// <summary>
        /// 50 × 1024 × 1024 bytes, matching the 50MB limit named in Validate's message.
        /// </summary>
        internal const long MaximumPackageBytes = 52428800L;

        internal static bool IsAllowedPackageSize(long sizeBytes)
        {
            return sizeBytes >= 1L && sizeBytes <= MaximumPackageBytes;
        }

        internal static bool TryNormalizeSha256(string value, out string normalized)
        {
            // Lowercases before checking, so uppercase hex is accepted and stored in lowercase.
            // Any length other than 64 or any non-hex character empties the output and returns
            // false.
            normalized = (value ?? "").Trim().ToLowerInvariant();
            if (normalized.Length != 64) { normalized = ""; return false; }
            for (int index = 0; index < normalized.Length; index++)
            {
                char character = normalized[index];
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) { normalized = ""; return false; }
            }
            return true;
        }

        internal static bool TryNormalizeDownloadUri(string value, out Uri normalizedUri, out string extension)
        {
            normalizedUri = null;
            extension = "";
            string candidate = (value ?? "").Trim();
            int hostStart = "https://".Length;
            int hostEnd = candidate.Length > hostStart ? candidate.IndexOf('/', hostStart) : -1;
            string authority = hostEnd > hostStart ? candidate.Substring(hostStart, hostEnd - hostStart) : "";
            Uri uri;
            // The raw authority and the parsed IdnHost must both name an allowed host. The port
            // must be 443, and user info, query and fragment must be absent.
            if (candidate.Length == 0 || candidate.Length > 2048 ||
                !candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                !IsAllowedAuthority(authority) ||
                !Uri.TryCreate(candidate, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !IsAllowedHost(uri.IdnHost) ||
                uri.Port != 443 || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            string decodedAbsolutePath;
            // Decoding before the path checks means an encoded slash or backslash is seen as one.
            // For example, "/downloads/a%2Fb.exe" decodes with an extra slash and is rejected.
            try { decodedAbsolutePath = Uri.UnescapeDataString(uri.AbsolutePath); }
            catch (UriFormatException) { return false; }
            // The decoded path must be "/downloads/" followed by a non-empty name containing no
            // further slash and no backslash.
            if (!decodedAbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
                decodedAbsolutePath.Length <= "/downloads/".Length ||
                decodedAbsolutePath.IndexOf('\\') >= 0 ||
                decodedAbsolutePath.IndexOf('/', "/downloads/".Length) >= 0)
            {
                return false;
            }
            // Splitting "/downloads/a.exe" gives "", "downloads" and "a.exe", so index 2 is the
            // file name. It may not be empty, "." or "..".
            string[] pathParts = decodedAbsolutePath.Split('/');
            for (int index = 2; index < pathParts.Length; index++)
            {
                if (pathParts[index].Length == 0 ||
                    string.Equals(pathParts[index], ".", StringComparison.Ordinal) ||
                    string.Equals(pathParts[index], "..", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            // Taken from the still-encoded path and lowercased, so ".EXE" is accepted as ".exe".
            extension = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (!string.Equals(extension, ".exe", StringComparison.Ordinal) &&
                !string.Equals(extension, ".zip", StringComparison.Ordinal))
            {
                extension = "";
                return false;
            }
            normalizedUri = new Uri(uri.AbsoluteUri, UriKind.Absolute);
            return true;
        }

        /// <summary>
        /// Accepts a bare allowed host, or one followed by ":443", which is stripped by its four
        /// characters before the host check. Any other port suffix fails.
        /// </summary>
        private static bool IsAllowedAuthority(string authority)
        {
            return IsAllowedHost(authority) ||
                   (authority != null &&
                    authority.EndsWith(":443", StringComparison.OrdinalIgnoreCase) &&
                    IsAllowedHost(authority.Substring(0, authority.Length - 4)));
        }

        /// <summary>
        /// Case-insensitive exact match against the two allowed host names, so subdomains do not
        /// match.
        /// </summary>
        private static bool IsAllowedHost(string host)
        {
            return string.Equals(host, PrimaryAllowedHost, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, LegacyAllowedHost, StringComparison.OrdinalIgnoreCase);
        }
    }
}
