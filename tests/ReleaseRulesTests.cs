/*
 * These tests pin down how a release description is checked and brought to canonical form, and
 * when it counts as an update. Validate trims the version, drops a leading "v" and the default
 * port, and lowercases the hash. It rejects package fields that are only partly filled, addresses
 * outside the allowed folder or file types, and oversized files. A release built into a document
 * and parsed back must come out equal in canonical form.
 */
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class ReleaseRulesTests
    {
        /// <summary>
        /// 64 uppercase hex characters, the length of a SHA-256 hex digest, so the tests can check
        /// that the stored hash is lowercased.
        /// </summary>
        private static readonly string Hash = new string('A', 64);

        [Fact]
        public void ValidateStoresTheCanonicalForms()
        {
            var release = new ProductReleaseInfo { LatestVersion = " v1.52 ", DownloadUrl = "https://downloads.example:443/downloads/app.exe", Sha256 = Hash, SizeBytes = 1000 };
            release.Validate();
            Assert.Equal("1.52", release.LatestVersion);
            Assert.Equal("https://downloads.example/downloads/app.exe", release.DownloadUrl);
            Assert.Equal(new string('a', 64), release.Sha256);
        }

        [Fact]
        public void PackageFieldsArePresentAllTogetherOrNotAtAll()
        {
            // A version with no package fields at all is valid and must not throw.
            new ProductReleaseInfo { LatestVersion = "1.52" }.Validate();
            var partial = new ProductReleaseInfo { LatestVersion = "1.52", DownloadUrl = "https://downloads.example/downloads/app.exe" };
            // A download address without hash and size is refused, and the message says to fill in
            // all of these fields or none of them.
            Assert.Contains("모두 입력하거나 모두 비워", Assert.Throws<ProductAuthException>(() => partial.Validate()).Message);
        }

        /// <summary>
        /// These cases reject another host, a subfolder, and an .msi file. 52428801 is 50 × 1024 ×
        /// 1024 + 1, and for that zip the size message is expected rather than the address one.
        /// </summary>
        [Theory]
        [InlineData("https://evil.example/downloads/app.exe", 1000L, "다운로드 주소")]
        [InlineData("https://downloads.example/downloads/sub/app.exe", 1000L, "다운로드 주소")]
        [InlineData("https://downloads.example/downloads/app.msi", 1000L, "다운로드 주소")]
        [InlineData("https://legacy-downloads.example/downloads/app.zip", 52428801L, "파일 크기")]
        public void RefusesPackagesOutsideTheRules(string url, long size, string messageStart)
        {
            var release = new ProductReleaseInfo { LatestVersion = "1.52", DownloadUrl = url, Sha256 = Hash, SizeBytes = size };
            Assert.StartsWith(messageStart, Assert.Throws<ProductAuthException>(() => release.Validate()).Message);
        }

        [Fact]
        public void RefusesAVersionThatDoesNotParse()
        {
            Assert.Throws<ProductAuthException>(() => new ProductReleaseInfo { LatestVersion = "1.5x" }.Validate());
        }

        [Theory]
        [InlineData("1.52", true)]
        [InlineData("v1.51", false)]
        [InlineData("1.50", false)]
        [InlineData("later", false)]
        public void UpdateIsAvailableOnlyAboveTheRunningVersion(string latest, bool expected)
        {
            // The version table below only holds while the running version is 1.51, so this check
            // stops it from passing for the wrong reason.
            Assert.Equal("1.51", ProductApplicationVersion.CurrentText);
            // "v1.51" equals the running version once the "v" is dropped, so it gives false.
            // "later" does not parse and also gives false rather than throwing.
            Assert.Equal(expected, new ProductReleaseInfo { LatestVersion = latest }.IsUpdateAvailable);
        }

        [Fact]
        public void ReleaseDocumentParsesBackToTheSameRelease()
        {
            var release = new ProductReleaseInfo { LatestVersion = "v2.0", DownloadUrl = "https://downloads.example/downloads/app.zip", Sha256 = Hash, SizeBytes = 2048, Required = false, Message = " 안내 " };
            string json = FirebaseProductAuthClient.BuildProductReleaseDocumentForSelfTest(release);
            ProductReleaseInfo parsed = FirebaseProductAuthClient.ParseProductReleaseForSelfTest(json);
            // The version "v2.0" comes back padded to two decimals and without the "v". The
            // message comes back trimmed.
            Assert.Equal("2.00", parsed.LatestVersion);
            Assert.Equal("https://downloads.example/downloads/app.zip", parsed.DownloadUrl);
            Assert.Equal(new string('a', 64), parsed.Sha256);
            Assert.Equal(2048L, parsed.SizeBytes);
            Assert.False(parsed.Required);
            Assert.Equal("안내", parsed.Message);
            Assert.True(parsed.HasVerifiedDownloadPackage);
            // An empty JSON object carries no release, so parsing it must throw.
            Assert.Throws<ProductAuthException>(() => FirebaseProductAuthClient.ParseProductReleaseForSelfTest("{}"));
        }
    }
}
