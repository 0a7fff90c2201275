/*
 * The start. "--self-test" runs every built-in check and prints one line a check, exiting 0 when
 * all pass. Otherwise it signs in to the product with the e-mail and password given as the first
 * two arguments and, once the licence passes, syncs the marketplace logins for that session. A
 * refusal is shown in a message box and ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test") return RunSelfTest();

            try
            {
                ProductAuthSession session = new FirebaseProductAuthClient().SignInAsync(
                    args.Length > 0 ? args[0] : "",
                    args.Length > 1 ? args[1] : "",
                    CancellationToken.None).GetAwaiter().GetResult();
                ProductMarketplaceCredentialBootstrap.InitializeAsync(session, CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception exception) when (exception is ProductAuthException || exception is InvalidOperationException)
            {
                MessageBox.Show(exception.Message, "프로그램 로그인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
        }

        private static int RunSelfTest()
        {
            var checks = new List<KeyValuePair<string, Func<bool>>>
            {
                new KeyValuePair<string, Func<bool>>("BarotemEventDeduplicator", BarotemEventDeduplicator.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("BarotemUrlPolicy", BarotemUrlPolicy.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("FirebaseProductMarketplaceCredentialClient", FirebaseProductMarketplaceCredentialClient.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("FirebaseProductMainSessionRealtimeListener", FirebaseProductMainSessionRealtimeListener.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("ProductCloudNotificationCoordinator", ProductCloudNotificationCoordinator.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("FirebaseProductCloudNotificationClient", FirebaseProductCloudNotificationClient.VerifyForSelfTest),
                new KeyValuePair<string, Func<bool>>("FirebaseProductAuthClient.MainSessionProtocol", FirebaseProductAuthClient.VerifyMainSessionProtocolForSelfTest)
            };
            bool allPassed = true;
            foreach (KeyValuePair<string, Func<bool>> check in checks)
            {
                bool passed;
                try { passed = check.Value(); }
                catch (Exception) { passed = false; }
                allPassed &= passed;
                Console.WriteLine(check.Key + ": " + (passed ? "PASS" : "FAIL"));
            }
            return allPassed ? 0 : 1;
        }
    }
}
