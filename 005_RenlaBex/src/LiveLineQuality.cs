/*
 * Keeps playback history for each live line and walks candidate lines. LiveLineQuality maps a
 * SHA-256 hex key of identity, reference and network to four numbers: last success time, last
 * failure time, smoothed startup milliseconds and a failure streak of 0–10. Read loads JSON,
 * Record updates an entry after an attempt, Snapshot returns copies, and Score grows with
 * failures. Attempt decides when one playback counts as a success, and LiveLineResolver tries
 * lines until one yields a playback URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenlaBex
{
    internal sealed class LiveLineQuality
    {
        private readonly Dictionary<string, long[]> _entries = new();
        /// <summary>
        /// Entries expire after 14 days, a failure within the last 10 minutes scores worse, 15
        /// seconds of steady playback counts as a success, and at most 512 entries are kept.
        /// </summary>
        internal const long Ttl = 14L * 24L * 60L * 60L * 1000L;
        internal const long Cooldown = 10L * 60L * 1000L;
        internal const long StableMs = 15000;
        internal const int Limit = 512;

        internal static string Key(string identity, string reference, string network)
        {
            return Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(identity + "|" + reference + "|" + network))).ToLowerInvariant();
        }

        private static bool ValidKey(string key)
        {
            return key.Length == 64 && key.All(c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        internal void Read(JsonElement value, long now)
        {
            _entries.Clear();
            if (value.ValueKind != JsonValueKind.Object) return;
            // Reading starts from empty and looks at only the first 512 properties, before any of
            // them are filtered.
            foreach (var item in value.EnumerateObject().Take(Limit))
            {
                if (!ValidKey(item.Name)) continue;
                if (item.Value.ValueKind != JsonValueKind.Array || item.Value.GetArrayLength() != 4) continue;
                var marks = new long[4];
                var valid = true;
                var index = 0;
                foreach (var raw in item.Value.EnumerateArray())
                {
                    if (raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt64(out marks[index++]))
                    {
                        valid = false;
                        break;
                    }
                }
                // An entry is dropped when a time is negative, in the future or older than the
                // TTL, or when the startup or streak value falls outside the range Record writes.
                if (!valid || marks[0] < 0 || marks[1] < 0 || Math.Max(marks[0], marks[1]) > now ||
                    now - Math.Max(marks[0], marks[1]) > Ttl || marks[2] < 0 || marks[2] > 120000 ||
                    marks[3] < 0 || marks[3] > 10) continue;
                _entries[item.Name] = marks;
            }
        }

        internal Dictionary<string, long[]> Snapshot(long now)
        {
            Prune(now);
            return _entries.ToDictionary(e => e.Key, e => (long[])e.Value.Clone());
        }

        internal void Record(string key, bool success, long startupMs, long now)
        {
            if (!ValidKey(key)) return;
            Prune(now);
            var marks = _entries.GetValueOrDefault(key) ?? new long[4];
            if (success)
            {
                var sampled = Math.Clamp(startupMs, 1, 120000);
                // Startup time is averaged with weights of 2 for the old value and 1 for the new
                // one, so 3000 and a sample of 600 give 2200; the first success takes the sample
                // as it is.
                marks[2] = marks[0] == 0 ? sampled : (marks[2] * 2 + sampled) / 3;
                marks[0] = now;
                marks[3] = Math.Max(0, marks[3] - 1);
            }
            else
            {
                marks[1] = now;
                marks[3] = Math.Min(10, marks[3] + 1);
            }
            _entries[key] = marks;
            // Pruning again after the insert enforces the 512-entry limit with the new entry
            // counted, and removes the least recently touched entries.
            Prune(now);
        }

        private void Prune(long now)
        {
            foreach (var key in _entries.Where(e => now - Math.Max(e.Value[0], e.Value[1]) > Ttl || Math.Max(e.Value[0], e.Value[1]) > now).Select(e => e.Key).ToArray()) _entries.Remove(key);
            foreach (var key in _entries.OrderByDescending(e => Math.Max(e.Value[0], e.Value[1])).Skip(Limit).Select(e => e.Key).ToArray()) _entries.Remove(key);
        }

        internal double Score(string key, long now)
        {
            // Unknown, expired or future-stamped keys score a fixed 1,000,000.
            if (!_entries.TryGetValue(key, out var marks) || now - Math.Max(marks[0], marks[1]) > Ttl || Math.Max(marks[0], marks[1]) > now) return 1_000_000;
            // A line whose latest event is a failure scores 2,000,000, or 3,000,000 inside the
            // cooldown, plus 10,000 for each streak step.
            if (marks[1] >= marks[0] && marks[1] > 0) return (now - marks[1] < Cooldown ? 3_000_000 : 2_000_000) + marks[3] * 10_000;
            // Otherwise each streak step adds 130,000 to the averaged startup, so a streak of 2
            // with 1500 ms gives 261,500.
            return marks[3] * 130_000 + marks[2];
        }

        internal sealed class Attempt
        {
            private long _started;
            private long _stableSince = -1, _lastSample = -1, _lastPosition = -1;
            private bool _reported;
            public Attempt(long started) { _started = started; FirstFrameMs = -1; }
            internal long FirstFrameMs { get; private set; }
            internal bool Observe(long now, long position, bool video, bool waiting, bool paused)
            {
                if (_reported) return false;
                // The first-frame time is recorded once, when video first appears, and is never
                // less than 1.
                if (video && FirstFrameMs < 0) FirstFrameMs = Math.Max(1, now - _started);
                var inspected = video && !waiting && !paused && position >= 0 && _lastPosition >= 0 &&
                    position > _lastPosition && _lastSample >= 0 && now - _lastSample <= 5000;
                // A stall, a pause, missing video, a position that does not advance or a gap of
                // more than 5 seconds between samples restarts the stable window.
                if (!inspected) _stableSince = -1; else if (_stableSince < 0) _stableSince = now;
                _lastSample = now; _lastPosition = position;
                if (!inspected || now - _stableSince < StableMs) return false;
                // Returns true only once for each attempt, and every later call returns false.
                return _reported = true;
            }
        }
    }

    internal static class LiveLineResolver
    {
        internal static async Task<(T Line, string PlaybackUrl)?> ResolveAsync<T>(
            T first,
            Func<T, Task<string>> resolve,
            Func<bool> current,
            Func<Exception, bool> terminal,
            Action<T, Exception> failed,
            Func<T, T> next) where T : class
        {
            var tried = new HashSet<T>();
            T? candidate = first;
            // The tried set ends the walk when next returns a line that was already attempted, and
            // a false current() abandons the walk.
            while (candidate != null && current() && tried.Add(candidate))
            {
                try
                {
                    var playback = await resolve(candidate);
                    // Checking current() after the await drops results that arrive once the
                    // request is no longer current.
                    if (!current()) return default;
                    // An empty address is thrown so that it passes through the same terminal check
                    // and failure callback as a real error.
                    if (string.IsNullOrWhiteSpace(playback)) throw new InvalidOperationException("线路地址暂不可用");
                    return (candidate, playback);
                }
                catch (Exception ex)
                {
                    if (!current()) return default;
                    if (terminal(ex)) throw;
                    failed(candidate, ex);
                    if (!current()) return default;
                    candidate = next(candidate);
                }
            }
            return default;
        }
    }

}
