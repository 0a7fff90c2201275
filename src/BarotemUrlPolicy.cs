/*
 * Accepts only a chat-view link on the "barotem" site and rebuilds it in one fixed form, so links
 * to the same chat compare equal as strings. The link must be absolute https, on one of the two
 * accepted host names, with no query or fragment, and with a path of exactly chat, view and 1 to
 * 24 digits, compared without case after outer slashes are trimmed. Example: a path of
 * "/Chat/View/42/" on the bare host becomes the www form ending in "chat/view/42".
 */
using System;
using System.Linq;

namespace ItemManiaAutoRelist
{
    internal static class BarotemUrlPolicy
    {
        internal static bool TryNormalizeChatUrl(string value, out string normalized)
        {
            // Whenever the method returns false, normalized is empty.
            normalized = "";
            Uri uri;
            if (!Uri.TryCreate(value ?? "", UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                (!string.Equals(uri.Host, "barotem.com", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(uri.Host, "www.barotem.com", StringComparison.OrdinalIgnoreCase)) ||
                !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return false;

            string[] segments = uri.AbsolutePath.Trim('/').Split('/');
            if (segments.Length != 3 || !string.Equals(segments[0], "chat", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(segments[1], "view", StringComparison.OrdinalIgnoreCase) ||
                segments[2].Length < 1 || segments[2].Length > 24 || !segments[2].All(char.IsDigit)) return false;
            normalized = "https://www.barotem.com/chat/view/" + segments[2];
            return true;
        }

        internal static bool VerifyForSelfTest()
        {
            string normalized;
            string unused;
            return TryNormalizeChatUrl("https://www.barotem.com/chat/view/409017354", out normalized) &&
                normalized == "https://www.barotem.com/chat/view/409017354" &&
                !TryNormalizeChatUrl("https://evil.example/chat/view/409017354", out unused) &&
                !TryNormalizeChatUrl("https://www.barotem.com/chat/view/409017354?next=evil", out unused);
        }
    }
}
