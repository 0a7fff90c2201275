/*
 * Checks licence documents in the typed-field JSON format, through the client's static self-test
 * hooks, without any network. It covers parsing with limits and defaults, the administrator and
 * active-status policy, validation of buyer create and update requests, and the documents built
 * for buyers. It also checks the deletion commit and the buyer list parser.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class LicenseDocumentTests
    {
        /// <summary>
        /// Used only to read back the JSON produced by the document builders.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Builds a document with typed values. The device list deliberately repeats "pc1", and
        /// expiresAt is left out entirely when null.
        /// </summary>
        private static string LicenseJson(string role, int maxAccounts, string expiresAt)
        {
            string expiry = expiresAt == null ? "" : ",\"expiresAt\":{\"timestampValue\":\"" + expiresAt + "\"}";
            return "{\"fields\":{\"status\":{\"stringValue\":\"ACTIVE\"},\"role\":{\"stringValue\":\"" + role + "\"}," +
                "\"maxDevices\":{\"integerValue\":\"2\"},\"maxAccounts\":{\"integerValue\":\"" + maxAccounts + "\"}," +
                "\"email\":{\"stringValue\":\"b@example.com\"},\"passwordChangeRequired\":{\"booleanValue\":true}," +
                "\"deviceIds\":{\"arrayValue\":{\"values\":[{\"stringValue\":\"pc1\"},{\"stringValue\":\"pc1\"},{\"stringValue\":\"pc2\"}]}}" + expiry + "}}";
        }

        [Fact]
        public void LicenseDocumentIsParsedWithItsClamps()
        {
            // maxAccounts 50 is read as 30, and the duplicate device id is collapsed while
            // first-seen order is kept.
            ProductLicenseInfo license = FirebaseProductAuthClient.ParseLicenseForSelfTest(LicenseJson("buyer", 50, "2030-01-02T03:04:05Z"));
            Assert.Equal("ACTIVE", license.Status);
            Assert.Equal(2, license.MaximumDevices);
            Assert.Equal(30, license.MaximumAccounts);
            Assert.Equal("b@example.com", license.Email);
            Assert.True(license.PasswordChangeRequired);
            Assert.Equal(new[] { "pc1", "pc2" }, license.DeviceIds);
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), license.ExpiresAtUtc);
            // A buyer with 0 accounts and an admin with 20 both come out as 3.
            Assert.Equal(3, FirebaseProductAuthClient.ParseLicenseForSelfTest(LicenseJson("buyer", 0, "2030-01-02T00:00:00Z")).MaximumAccounts);
            Assert.Equal(3, FirebaseProductAuthClient.ParseLicenseForSelfTest(LicenseJson("admin", 20, "2030-01-02T00:00:00Z")).MaximumAccounts);
            // A licence without an expiry is refused rather than treated as open-ended.
            Assert.Throws<ProductAuthException>(() => FirebaseProductAuthClient.ParseLicenseForSelfTest(LicenseJson("buyer", 5, null)));
        }

        [Fact]
        public void OnlyAnActiveAdministratorMayAdministerBuyers()
        {
            DateTime now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            var buyer = new ProductLicenseInfo { Status = "Active", Role = "buyer", ExpiresAtUtc = now };
            var admin = new ProductLicenseInfo { Status = "active", Role = "ADMIN", ExpiresAtUtc = now.AddYears(-1) };
            // Status compares case-insensitively. A buyer is active only strictly before
            // ExpiresAtUtc: false at the instant itself, true one second earlier.
            Assert.False(buyer.IsActive(now));
            Assert.True(buyer.IsActive(now.AddSeconds(-1)));
            // The admin counts as active even with an expiry a year past, and its role matches in
            // any case.
            Assert.True(admin.IsActive(now));
            Assert.True(ProductFeatureAccessPolicy.CanCreateBuyerAccounts(new ProductAuthSession { License = admin, LastValidatedUtc = now }));
            Assert.False(ProductFeatureAccessPolicy.CanCreateBuyerAccounts(new ProductAuthSession { License = buyer, LastValidatedUtc = now.AddYears(-1) }));
            admin.Status = "suspended";
            Assert.False(ProductFeatureAccessPolicy.CanCreateBuyerAccounts(new ProductAuthSession { License = admin, LastValidatedUtc = now }));
            // A session without a licence is refused too.
            Assert.False(ProductFeatureAccessPolicy.CanCreateBuyerAccounts(new ProductAuthSession()));
        }

        private static ProductBuyerAccountRequest Account()
        {
            // A request that passes validation. Each refused case below changes one field of it,
            // so the throw comes from that field. The 7-character password here passes, while 5
            // and 129 characters do not.
            return new ProductBuyerAccountRequest { Email = " b@example.com ", Password = "secret1", DisplayName = " 구매자 ", Plan = "basic", MaximumDevices = 1, MaximumAccounts = 30, ExpiresAtUtc = DateTime.UtcNow.AddDays(30) };
        }

        private static ProductBuyerLicenseUpdateRequest Update()
        {
            // Even with a suspended status, a past expiry and one account, this update request is
            // built and parsed successfully in the round-trip test below.
            return new ProductBuyerLicenseUpdateRequest { UserId = " buyer-1 ", Status = "Suspended", Email = "b@example.com", DisplayName = "구매자", Plan = "basic", MaximumDevices = 2, MaximumAccounts = 1, ExpiresAtUtc = DateTime.UtcNow.AddDays(-1) };
        }

        [Fact]
        public void BuyerRequestsRefuseValuesOutsideTheRules()
        {
            // Creation refuses a blank email, a too-short or too-long password, zero devices, 31
            // accounts and a past expiry. Updates refuse a blank user id, one containing "/", the
            // status "deleted" and zero accounts.
            var refused = new List<Action>
            {
                () => { var r = Account(); r.Email = "  "; r.Validate(); },
                () => { var r = Account(); r.Password = "12345"; r.Validate(); },
                () => { var r = Account(); r.Password = new string('p', 129); r.Validate(); },
                () => { var r = Account(); r.MaximumDevices = 0; r.Validate(); },
                () => { var r = Account(); r.MaximumAccounts = 31; r.Validate(); },
                () => { var r = Account(); r.ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1); r.Validate(); },
                () => { var r = Update(); r.UserId = " "; r.Validate(); },
                () => { var r = Update(); r.UserId = "a/b"; r.Validate(); },
                () => { var r = Update(); r.Status = "deleted"; r.Validate(); },
                () => { var r = Update(); r.MaximumAccounts = 0; r.Validate(); }
            };
            // Every refusal must also be marked Definitive.
            foreach (Action action in refused)
                Assert.True(Assert.Throws<ProductAuthException>(action).Definitive);
        }

        [Fact]
        public void BuyerDocumentsCarryTheRequestedLicence()
        {
            // Round-trips a built document through the parser. Status is written lowercase, email
            // and display name are trimmed, a password change is required, and the device list
            // starts empty.
            ProductLicenseInfo created = FirebaseProductAuthClient.ParseLicenseForSelfTest(FirebaseProductAuthClient.BuildBuyerLicenseDocumentForSelfTest(Account()));
            Assert.Equal("active", created.Status);
            Assert.False(created.IsAdministrator);
            Assert.True(created.PasswordChangeRequired);
            Assert.Equal("b@example.com", created.Email);
            Assert.Equal("구매자", created.DisplayName);
            Assert.Equal(30, created.MaximumAccounts);
            Assert.Empty(created.DeviceIds);

            ProductLicenseInfo updated = FirebaseProductAuthClient.ParseLicenseForSelfTest(FirebaseProductAuthClient.BuildBuyerLicenseUpdateDocumentForSelfTest(Update()));
            Assert.Equal("suspended", updated.Status);
            Assert.Equal(2, updated.MaximumDevices);
            Assert.Equal(1, updated.MaximumAccounts);

            // The completion document is expected to carry passwordChangeRequired as false.
            var completion = Json.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, bool>>>>(FirebaseProductAuthClient.BuildPasswordChangeCompletionDocumentForSelfTest());
            Assert.False(completion["fields"]["passwordChangeRequired"]["booleanValue"]);
        }

        [Fact]
        public void DeletionCommitRemovesEveryDocumentOfTheBuyer()
        {
            // The user id is trimmed before paths are built. There are 302 writes: 30 accounts
            // times 10 image chunks, then two more, and the last one deletes the licence. Chunk
            // names count accounts from 1 and chunks from 000.
            var commit = Json.Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(FirebaseProductAuthClient.BuildBuyerDeletionCommitForSelfTest(" buyer-1 "));
            List<Dictionary<string, string>> writes = commit["writes"];
            Assert.Equal(30 * 10 + 2, writes.Count);
            Assert.EndsWith("/documents/app_user_settings/buyer-1/image_chunks/account-1-chunk-000", writes[0]["delete"]);
            Assert.EndsWith("/documents/app_user_settings/buyer-1/image_chunks/account-30-chunk-009", writes[299]["delete"]);
            Assert.EndsWith("/documents/app_licenses/buyer-1", writes[301]["delete"]);
            // A user id containing "/" is refused, since it would change the document path.
            Assert.Throws<ProductAuthException>(() => FirebaseProductAuthClient.BuildBuyerDeletionCommitForSelfTest("a/b"));
        }

        [Fact]
        public void BuyerListSkipsAdministratorsAndNamelessDocuments()
        {
            // Substring(1) drops each document's opening brace so "name" joins the same object.
            // The buyer's name ends in "buyer%201", the second document is an admin, and the third
            // has an empty name.
            string list = "{\"documents\":[" +
                "{\"name\":\"projects/p/databases/(default)/documents/app_licenses/buyer%201\"," + LicenseJson("buyer", 5, "2030-01-01T00:00:00Z").Substring(1) + "," +
                "{\"name\":\"projects/p/databases/(default)/documents/app_licenses/admin-1\"," + LicenseJson("admin", 5, "2030-01-01T00:00:00Z").Substring(1) + "," +
                "{\"name\":\"\"," + LicenseJson("buyer", 5, "2030-01-01T00:00:00Z").Substring(1) + "]}";
            List<ProductBuyerLicenseRecord> buyers = FirebaseProductAuthClient.ParseBuyerLicenseListForSelfTest(list);
            Assert.Single(buyers);
            // Only the buyer survives, with the last segment of its name percent-decoded into the
            // user id.
            Assert.Equal("buyer 1", buyers[0].UserId);
            Assert.Equal(5, buyers[0].License.MaximumAccounts);
        }
    }
}
