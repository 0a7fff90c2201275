/*
 * Tests the credential memory store, the chat link normaliser and the alert deduplicator. The
 * store test runs as one sequence against static state, so each assertion depends on every call
 * made before it. The URL and deduplicator tests are independent of each other and of the store.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class BarotemTests
    {
        [Fact]
        public void MemoryStoreHandsOutCopiesAndKeepsSlotsInOrder()
        {
            // The input has a slot with a blank user id (1) and a slot past the range (30). The
            // asserts below expect neither to be kept, and expect " first " to be stored trimmed.
            BarotemCredentialMemoryStore.ReplaceAll(new Dictionary<int, AccountCredential>
            {
                { 0, new AccountCredential { UserId = " first ", Password = "p0" } },
                { 2, new AccountCredential { UserId = "third", Password = "p2" } },
                { 5, new AccountCredential { UserId = "last", Password = "p5" } },
                { 1, new AccountCredential { UserId = " ", Password = "p1" } },
                { 30, new AccountCredential { UserId = "out", Password = "p" } }
            });
            Assert.False(BarotemCredentialMemoryStore.Exists(1));
            Assert.False(BarotemCredentialMemoryStore.Exists(30));
            AccountCredential copy = BarotemCredentialMemoryStore.Load(0);
            Assert.Equal("first", copy.UserId);
            // Clearing the returned credential must leave the stored entry intact, so Load has to
            // hand out a separate object each time.
            copy.Clear();
            Assert.Equal("p0", BarotemCredentialMemoryStore.Load(0).Password);

            // Save trims the user id but stores the password exactly as given, spaces included.
            BarotemCredentialMemoryStore.Save(0, " renamed ", " pw ");
            Assert.Equal("renamed", BarotemCredentialMemoryStore.Load(0).UserId);
            Assert.Equal(" pw ", BarotemCredentialMemoryStore.Load(0).Password);
            // An empty password and the out-of-range slot 30 are both refused with
            // InvalidOperationException, not ignored.
            Assert.Throws<InvalidOperationException>(() => BarotemCredentialMemoryStore.Save(3, "id", ""));
            Assert.Throws<InvalidOperationException>(() => BarotemCredentialMemoryStore.Save(30, "id", "pw"));

            // The credential from slot 5 ends up in slot 2 and slot 5 is left empty. When both
            // arguments name the same slot, as in the next call, that slot is simply emptied.
            BarotemCredentialMemoryStore.MoveLastToDeleted(2, 5);
            Assert.Equal("last", BarotemCredentialMemoryStore.Load(2).UserId);
            Assert.Null(BarotemCredentialMemoryStore.Load(5));
            BarotemCredentialMemoryStore.MoveLastToDeleted(2, 2);
            Assert.False(BarotemCredentialMemoryStore.Exists(2));
            BarotemCredentialMemoryStore.Delete(0);
            Assert.Null(BarotemCredentialMemoryStore.Load(0));
        }

        [Theory]
        [InlineData("https://barotem.com/Chat/View/42/", "https://www.barotem.com/chat/view/42")]
        [InlineData("http://www.barotem.com/chat/view/42", "")]
        [InlineData("https://shop.barotem.com/chat/view/42", "")]
        [InlineData("https://www.barotem.com/chat/view/42#top", "")]
        [InlineData("https://www.barotem.com/chat/view/4a2", "")]
        [InlineData("https://www.barotem.com/chat/view/1234567890123456789012345", "")]
        [InlineData("https://www.barotem.com/chat/42", "")]
        [InlineData(null, "")]
        public void ChatLinksAreAcceptedOnlyInTheChatViewForm(string url, string expected)
        {
            string normalized;
            // On failure, including null input, normalized must come back as the empty string,
            // which the second assert checks.
            Assert.Equal(expected.Length > 0, BarotemUrlPolicy.TryNormalizeChatUrl(url, out normalized));
            Assert.Equal(expected, normalized);
        }

        [Fact]
        public void RepeatedAlertsWithinThreeSecondsAreRejected()
        {
            // The window is keyed by user and message together, so a different message from the
            // same user at 1 s passes.
            var deduplicator = new BarotemEventDeduplicator();
            DateTime start = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            Assert.True(deduplicator.ShouldAccept("u", "m", start));
            Assert.False(deduplicator.ShouldAccept("u", "m", start.AddSeconds(2.9)));
            Assert.True(deduplicator.ShouldAccept("u", "other", start.AddSeconds(1)));
            // Exactly 3 s after the first accepted call is accepted again. The rejected call at
            // 2.9 s therefore did not restart the window.
            Assert.True(deduplicator.ShouldAccept("u", "m", start.AddSeconds(3)));
            Assert.True(deduplicator.ShouldAccept("u", "m", start.AddMinutes(5)));
        }
    }
}
