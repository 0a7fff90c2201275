/*
 * Regular ("itemmania") logins. AccountCredential is one id and password; RegularAccountIndexPolicy
 * accepts account indexes 0 to 29, and AccountConfig maps an account index to its one-based
 * credential index. AccountCredentialStore keeps the logins in memory only, keyed by credential
 * index, behind one lock, and hands out copies, as BarotemCredentialMemoryStore does. It also reads
 * and deletes the one login file per credential index that earlier versions kept on disk, holding
 * the id and the password protected for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ItemManiaAutoRelist
{
    internal sealed class AccountCredential
    {
        internal string UserId = "";
        internal string Password = "";

        internal void Clear()
        {
            UserId = "";
            Password = "";
        }
    }

    internal static class RegularAccountIndexPolicy
    {
        /// <summary>
        /// A licence allows at most 30 accounts, numbered 0 to 29.
        /// </summary>
        internal static bool IsValid(int accountIndex)
        {
            return accountIndex >= 0 && accountIndex < 30;
        }
    }

    internal static class AccountConfig
    {
        /// <summary>
        /// The account's one-based number, as the program shows accounts ("계정 1") and names its
        /// cloud slots (account-1 to account-30).
        /// </summary>
        internal static int GetRegularCredentialIndex(int accountIndex)
        {
            return accountIndex + 1;
        }
    }

    internal static class AccountCredentialStore
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<int, AccountCredential> Credentials = new Dictionary<int, AccountCredential>();

        /// <summary>
        /// Folder of the login files that earlier versions wrote, one file per credential index.
        /// </summary>
        internal static string LegacyFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ItemManiaAutoRelist");

        internal static AccountCredential Load(int credentialIndex)
        {
            lock (SyncRoot)
            {
                AccountCredential credential;
                return Credentials.TryGetValue(credentialIndex, out credential)
                    ? new AccountCredential { UserId = credential.UserId, Password = credential.Password }
                    : null;
            }
        }

        internal static void Save(int credentialIndex, string userId, string password)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("아이템매니아 아이디와 비밀번호를 모두 입력해 주세요.");
            lock (SyncRoot)
            {
                AccountCredential old;
                if (Credentials.TryGetValue(credentialIndex, out old)) old.Clear();
                Credentials[credentialIndex] = new AccountCredential { UserId = userId.Trim(), Password = password };
            }
        }

        /// <summary>
        /// The dictionary is keyed by account index; each login is stored under its credential
        /// index. Invalid indexes and blank entries are skipped, and the caller's instances are
        /// copied, not kept.
        /// </summary>
        internal static void ReplaceRegularCredentials(Dictionary<int, AccountCredential> values)
        {
            lock (SyncRoot)
            {
                foreach (AccountCredential old in Credentials.Values) old.Clear();
                Credentials.Clear();
                if (values == null) return;
                foreach (KeyValuePair<int, AccountCredential> pair in values)
                {
                    if (!RegularAccountIndexPolicy.IsValid(pair.Key) || pair.Value == null ||
                        string.IsNullOrWhiteSpace(pair.Value.UserId) || string.IsNullOrEmpty(pair.Value.Password)) continue;
                    Credentials[AccountConfig.GetRegularCredentialIndex(pair.Key)] =
                        new AccountCredential { UserId = pair.Value.UserId.Trim(), Password = pair.Value.Password };
                }
            }
        }

        /// <summary>
        /// The file holds the id, a line break and the password, protected for the current user.
        /// No file gives null.
        /// </summary>
        internal static AccountCredential LoadLegacyRegularFile(int credentialIndex)
        {
            string path = GetLegacyFilePath(credentialIndex);
            if (!File.Exists(path)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                string text = Encoding.UTF8.GetString(plain);
                int separator = text.IndexOf('\n');
                if (separator < 0) return null;
                return new AccountCredential { UserId = text.Substring(0, separator), Password = text.Substring(separator + 1) };
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        internal static void DeleteLegacyRegularFile(int credentialIndex)
        {
            string path = GetLegacyFilePath(credentialIndex);
            if (File.Exists(path)) File.Delete(path);
        }

        internal static string GetLegacyFilePath(int credentialIndex)
        {
            return Path.Combine(LegacyFolderPath, "account" + credentialIndex.ToString(CultureInfo.InvariantCulture) + ".dat");
        }
    }
}
