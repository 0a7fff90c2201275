/*
 * Syncs regular-account logins for a signed-in session. It loads the server's entries for the
 * default marketplace, hands them to AccountCredentialStore, then walks account indexes 0 to 29 to
 * migrate legacy local files. When the server already has an index, only that index's legacy file
 * is deleted. Otherwise a legacy login is uploaded, saved to the store and its file deleted, and
 * the method returns how many were uploaded.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist
{
    internal static class ProductMarketplaceCredentialBootstrap
    {
        internal static async Task<int> InitializeAsync(ProductAuthSession session, CancellationToken token)
        {
            FirebaseProductMarketplaceCredentialClient client = new FirebaseProductMarketplaceCredentialClient();
            Dictionary<int, AccountCredential> serverCredentials =
                await client.LoadAllAsync(session, token).ConfigureAwait(false);
            AccountCredentialStore.ReplaceRegularCredentials(serverCredentials);

            int migrated = 0;
            for (int accountIndex = 0; accountIndex < 30; accountIndex++)
            {
                // The server is keyed by accountIndex, while the store and its legacy files use
                // this mapped credentialIndex.
                int credentialIndex = AccountConfig.GetRegularCredentialIndex(accountIndex);
                if (serverCredentials.ContainsKey(accountIndex))
                {
                    AccountCredentialStore.DeleteLegacyRegularFile(credentialIndex);
                    continue;
                }
                AccountCredential legacy = null;
                try
                {
                    legacy = AccountCredentialStore.LoadLegacyRegularFile(credentialIndex);
                    if (legacy == null) continue;
                    // The upload comes first, so if SaveAsync throws, the legacy file is kept and
                    // the exception ends the whole loop.
                    await client.SaveAsync(session, accountIndex, legacy.UserId, legacy.Password, token).ConfigureAwait(false);
                    AccountCredentialStore.Save(credentialIndex, legacy.UserId, legacy.Password);
                    AccountCredentialStore.DeleteLegacyRegularFile(credentialIndex);
                    migrated++;
                }
                finally
                {
                    // Runs whether the upload succeeded or threw.
                    if (legacy != null) legacy.Clear();
                }
            }
            foreach (AccountCredential credential in serverCredentials.Values)
                credential.Clear();
            return migrated;
        }
    }
}
