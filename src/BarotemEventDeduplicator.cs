/*
 * Filters repeated chat alerts: an alert whose chat link and message match one accepted less than
 * 3 seconds earlier is rejected. Each key is kept with its last accepted time, and at most once
 * every 10 seconds, judged by the event times passed in, entries older than one minute are dropped
 * so the dictionary stays bounded. No lock is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ItemManiaAutoRelist
{
    internal sealed class BarotemEventDeduplicator
    {
        private readonly Dictionary<string, DateTime> _recent = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// MinValue makes the first call prune and set the real schedule.
        /// </summary>
        private DateTime _nextPruneUtc = DateTime.MinValue;

        internal bool ShouldAccept(string chatUrl, string message, DateTime receivedAtUtc)
        {
            string key = chatUrl + "|" + message;
            if (receivedAtUtc >= _nextPruneUtc)
            {
                foreach (string stale in _recent.Where(item => receivedAtUtc - item.Value > TimeSpan.FromMinutes(1)).Select(item => item.Key).ToArray())
                    _recent.Remove(stale);
                _nextPruneUtc = receivedAtUtc.AddSeconds(10);
            }
            DateTime lastSeen;
            // Rejected repeats do not refresh the stored time, so alerts at 0, 1, 2 and 3 seconds
            // give accept, reject, reject, accept, because 3 seconds is not less than 3.
            if (_recent.TryGetValue(key, out lastSeen) && receivedAtUtc - lastSeen < TimeSpan.FromSeconds(3)) return false;
            _recent[key] = receivedAtUtc;
            return true;
        }

        internal static bool VerifyForSelfTest()
        {
            BarotemEventDeduplicator deduplicator = new BarotemEventDeduplicator();
            DateTime now = new DateTime(2026, 8, 10, 9, 0, 0, DateTimeKind.Utc);
            if (!deduplicator.ShouldAccept("https://www.barotem.com/chat/view/1", "hello", now)) return false;
            if (deduplicator.ShouldAccept("https://www.barotem.com/chat/view/1", "hello", now.AddSeconds(1))) return false;
            if (!deduplicator.ShouldAccept("https://www.barotem.com/chat/view/1", "hello", now.AddSeconds(3))) return false;
            for (int index = 0; index < 10000; index++)
            {
                if (!deduplicator.ShouldAccept("https://www.barotem.com/chat/view/" + (index + 2).ToString(System.Globalization.CultureInfo.InvariantCulture), "message", now.AddMinutes(2).AddMilliseconds(index))) return false;
            }
            return true;
        }
    }
}
