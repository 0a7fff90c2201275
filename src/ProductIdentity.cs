/*
 * Identities sent to the product servers. ProductMainSessionIdentity makes one main-session id per
 * run of the program, 32 lowercase hex characters, the only form the realtime listener accepts.
 * ProductDeviceIdentity names this PC across runs with the lowercase hex SHA-256 of the machine
 * name, and shows its first 8 characters in upper case as the short PC code.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ItemManiaAutoRelist
{
    internal static class ProductMainSessionIdentity
    {
        private static readonly string SessionId = Guid.NewGuid().ToString("N");

        internal static string GetSessionId()
        {
            return SessionId;
        }

        internal static bool VerifyForSelfTest()
        {
            string first = GetSessionId();
            if (first.Length != 32 || first != GetSessionId()) return false;
            foreach (char character in first)
            {
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return false;
            }
            return true;
        }
    }

    internal static class ProductDeviceIdentity
    {
        private static readonly Lazy<string> DeviceId = new Lazy<string>(delegate
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName ?? ""));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        });

        internal static string GetDeviceId()
        {
            return DeviceId.Value;
        }

        internal static string GetShortDeviceCode()
        {
            return GetDeviceId().Substring(0, 8).ToUpperInvariant();
        }
    }
}
