/*
 * Holds "barotem" logins in memory only, keyed by account index, behind one lock. Load hands out a
 * copy, and Save, Delete and ReplaceAll call Clear on any entry they drop, so stored instances
 * never leave the class and the caller owns whatever it gets. MoveLastToDeleted fills a deleted
 * slot with the last account's login.
 */
using System;
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal static class BarotemCredentialMemoryStore
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<int, AccountCredential> Credentials = new Dictionary<int, AccountCredential>();

        internal static bool Exists(int accountIndex)
        {
            lock (SyncRoot) return Credentials.ContainsKey(accountIndex);
        }

        internal static AccountCredential Load(int accountIndex)
        {
            lock (SyncRoot)
            {
                AccountCredential credential;
                // Returns a new instance, so a caller that clears it leaves the stored entry
                // intact; an unknown index gives null.
                return Credentials.TryGetValue(accountIndex, out credential)
                    ? new AccountCredential { UserId = credential.UserId, Password = credential.Password }
                    : null;
            }
        }

        internal static void Save(int accountIndex, string userId, string password)
        {
            // The id must contain a non-space character and is trimmed before it is stored; the
            // password only has to be non-empty and is stored unchanged.
            if (!RegularAccountIndexPolicy.IsValid(accountIndex) || string.IsNullOrWhiteSpace(userId) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("바로템 아이디와 비밀번호를 모두 입력해 주세요.");
            lock (SyncRoot)
            {
                AccountCredential old;
                if (Credentials.TryGetValue(accountIndex, out old)) old.Clear();
                Credentials[accountIndex] = new AccountCredential { UserId = userId.Trim(), Password = password };
            }
        }

        internal static void Delete(int accountIndex)
        {
            lock (SyncRoot)
            {
                AccountCredential old;
                if (Credentials.TryGetValue(accountIndex, out old)) old.Clear();
                Credentials.Remove(accountIndex);
            }
        }

        internal static void ReplaceAll(Dictionary<int, AccountCredential> values)
        {
            lock (SyncRoot)
            {
                foreach (AccountCredential old in Credentials.Values) old.Clear();
                Credentials.Clear();
                // Existing entries are cleared even when values is null, which leaves the store
                // empty; invalid pairs are skipped and the caller's instances are copied, not
                // kept.
                if (values == null) return;
                foreach (KeyValuePair<int, AccountCredential> pair in values)
                {
                    if (!RegularAccountIndexPolicy.IsValid(pair.Key) || pair.Value == null ||
                        string.IsNullOrWhiteSpace(pair.Value.UserId) || string.IsNullOrEmpty(pair.Value.Password)) continue;
                    Credentials[pair.Key] = new AccountCredential { UserId = pair.Value.UserId.Trim(), Password = pair.Value.Password };
                }
            }
        }

        internal static void MoveLastToDeleted(int deletedAccountIndex, int lastAccountIndex)
        {
            // Example: deleting 2 when 5 is last copies 5's login, removes 2 and 5, then stores
            // the copy at 2; when both indexes are the same, that slot is only removed.
            AccountCredential moved = deletedAccountIndex == lastAccountIndex ? null : Load(lastAccountIndex);
            try
            {
                Delete(deletedAccountIndex);
                Delete(lastAccountIndex);
                if (moved != null) Save(deletedAccountIndex, moved.UserId, moved.Password);
            }
            finally
            {
                if (moved != null) moved.Clear();
            }
        }
    }
}
