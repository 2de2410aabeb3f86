/*
 * Keeps per-account announcement preferences in AppSettings: a suppress switch and a list of
 * ignored announcement ids, both keyed by the value CurrentOwner derives from the session. Updates
 * never change the given settings. They copy the dictionary and return a new record holding the
 * copy, so callers must store the result.
 */
namespace RenlaBex;

internal static class AnnouncementPreferences
{
    internal static bool Suppressed(AppSettings settings, UserSession session)
    {
        // An empty owner means no eligible account, so the switch reads as off. A missing
        // dictionary or missing key also gives false.
        var owner = CurrentOwner(session);
        return owner.Length > 0 &&
            settings.SuppressedAnnouncementsByAccount?.GetValueOrDefault(owner) == true;
    }

    internal static AppSettings SetSuppressed(
        AppSettings settings, string owner, bool value)
    {
        if (owner.Length == 0) throw new InvalidOperationException("此开关仅限有效VIP使用。");
        // Copied so the caller's settings instance keeps its old dictionary.
        var current = settings.SuppressedAnnouncementsByAccount is null
            ? new Dictionary<string, bool>()
            : settings.SuppressedAnnouncementsByAccount.ToDictionary(pair => pair.Key, pair => pair.Value);
        current[owner] = value;
        return settings with { SuppressedAnnouncementsByAccount = current };
    }

    /// <summary>
    /// The key is the lowercase hex SHA-256 of the trimmed, lowercased username, so "Alice " and
    /// "alice" share preferences. It is empty unless the VIP is unexpired in Unix-second time and
    /// PlaybackAccess.Permits agrees.
    /// </summary>
    internal static string CurrentOwner(UserSession session) => session is not null && session.IsVip &&
        !string.IsNullOrWhiteSpace(session.Username) &&
        session.VipExpireAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
        PlaybackAccess.Permits(session)
            ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(session.Username.Trim().ToLowerInvariant()))).ToLowerInvariant()
            : "";

    internal static IReadOnlyList<long> IgnoredIds(AppSettings settings, string owner) =>
        owner.Length > 0 &&
        settings.IgnoredAnnouncementIdsByAccount is not null &&
        settings.IgnoredAnnouncementIdsByAccount.TryGetValue(owner, out var values) &&
        values is not null
            ? values.Where(id => id > 0).Distinct().ToArray()
            : Array.Empty<long>();

    internal static AppSettings Remember(AppSettings settings, string owner, long id)
    {
        // Returns the same settings for an empty owner or an id of zero or below.
        if (owner.Length == 0 || id <= 0) return settings;
        var current = settings.IgnoredAnnouncementIdsByAccount is null
            ? new Dictionary<string, IReadOnlyList<long>>()
            : settings.IgnoredAnnouncementIdsByAccount.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Built from IgnoredIds, so stored non-positive ids and duplicates are cleaned out on each
        // write.
        current[owner] = IgnoredIds(settings, owner).Append(id).Distinct().ToArray();
        return settings with { IgnoredAnnouncementIdsByAccount = current };
    }
}
