/*
 * Checks that every entry point of a newly created client refuses while the login server is not
 * connected. Each call must fail with the same "not connected" message and be marked definitive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class SignInTests
    {
        private const string NotConnected = "프로그램 로그인 서버가 아직 연결되지 않았습니다.";

        [Fact]
        public async Task EverySignInPathRefusesWhileTheServerIsNotConnected()
        {
            var client = new FirebaseProductAuthClient();
            // The session and request are well-formed, including the admin role, so the refusal
            // can only come from the missing server connection.
            var admin = new ProductAuthSession { UserId = "admin", IdToken = "t", RefreshToken = "r", License = new ProductLicenseInfo { Status = "active", Role = "admin" } };
            var request = new ProductBuyerAccountRequest { Email = "b@example.com", Password = "secret1", MaximumDevices = 1, MaximumAccounts = 3, ExpiresAtUtc = DateTime.UtcNow.AddDays(30) };
            Func<Task>[] calls =
            {
                () => client.SignInAsync("user@example.com", "password", CancellationToken.None),
                () => client.RestoreAsync(new RememberedProductSession { Email = "user@example.com", RefreshToken = "r" }, CancellationToken.None),
                () => client.GetProductReleaseAsync(admin, CancellationToken.None),
                () => client.CreateBuyerAccountAsync(admin, request, CancellationToken.None)
            };
            foreach (Func<Task> call in calls)
            {
                ProductAuthException error = await Assert.ThrowsAsync<ProductAuthException>(call);
                Assert.Equal(NotConnected, error.Message);
                // Definitive must be true for every call, not only the message text.
                Assert.True(error.Definitive);
            }
        }
    }
}
