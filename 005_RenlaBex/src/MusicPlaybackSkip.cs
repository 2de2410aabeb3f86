/*
 * Keeps opening and ending skip lengths per album or per track, and works out where playback
 * should jump. Key hashes owner, normalized source and identity into a settings key. Load and Save
 * read and replace rules in AppSettings without changing the original. Target returns a seek
 * position, or -1 for none.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenlaBex;

internal static class MusicPlaybackSkip
{
    internal const int MaxSeconds = 3600;

    /// <summary>
    /// Album identity (AlbumId, then AlbumMid) wins over track identity (Id, Mid, then Url). The
    /// scope prefix keeps equal album and track values apart. With no usable identity the key is
    /// empty, and Load and Save treat that as no rule.
    /// </summary>
    internal static string Key(string owner, MusicSong? song)
    {
        if (song is null) return "";
        var identity = new[] { song.AlbumId, song.AlbumMid }
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "";
        var scope = identity.Length > 0 ? "album:" : "track:";
        var value = identity.Length > 0 ? identity
            : new[] { song.Id, song.Mid, song.Url }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim() ?? "";
        if (value.Length == 0) return "";
        var raw = owner + "\n" + MusicClient.NormalizeMusicSource(song.Source) + "\n" + scope + value;
        return "music_skip_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// Both lengths must lie from 0 up to 3,600,000 ms.
    /// </summary>
    internal static bool Valid(int openingMs, int endingMs) => openingMs >= 0 && endingMs >= 0 && openingMs <= MaxSeconds * 1000 && endingMs <= MaxSeconds * 1000;

    internal static PlaybackSkipRule Load(AppSettings settings, string key)
    {
        return key.Length > 0 && settings.MusicPlaybackSkipRules?.TryGetValue(key, out var rule) == true && rule is not null && Valid(rule.OpeningMs, rule.EndingMs)
            ? rule
            : new PlaybackSkipRule();
    }

    internal static AppSettings Save(AppSettings settings, string key, int openingMs, int endingMs)
    {
        if (key.Length == 0 || !Valid(openingMs, endingMs)) throw new ArgumentException("跳过时长无效");
        // The rules are copied so the settings instance passed in is never changed.
        var values = settings.MusicPlaybackSkipRules is null
            ? new Dictionary<string, PlaybackSkipRule>()
            : settings.MusicPlaybackSkipRules.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Zero for both lengths deletes the rule instead of storing it.
        if (openingMs == 0 && endingMs == 0) values.Remove(key); else values[key] = new PlaybackSkipRule { OpeningMs = openingMs, EndingMs = endingMs };
        return settings with { MusicPlaybackSkipRules = values };
    }

    internal static long Target(
        long positionMs,
        long durationMs,
        int openingMs,
        int endingMs,
        bool openingHandled,
        bool endingHandled,
        bool paused,
        long lastUserSeekMs,
        long nowMs)
    {
        // If opening plus ending does not fit inside the duration, nothing is skipped.
        if (paused || positionMs < 0 || !Valid(openingMs, endingMs) || durationMs <= 0 || openingMs + endingMs >= durationMs) return -1;
        if (!openingHandled && openingMs > 0 && positionMs < openingMs) return openingMs;
        // Example: duration 600000, ending 30000, position 575000 leaves 25000 ≤ 30000, so it
        // jumps to the end. That jump waits until 5000 ms after a user seek.
        if (!endingHandled && endingMs > 0 && positionMs > 0 && positionMs < durationMs && durationMs - positionMs <= endingMs && (lastUserSeekMs <= 0 || nowMs - lastUserSeekMs >= 5000)) return durationMs;
        return -1;
    }
}
