using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaBex;

public static class CctvLiveSourceCatalog
{
    public static IReadOnlyList<string> UrlsFor(string channelId) => Array.Empty<string>();

    public static IReadOnlyList<string> PriorityUrlsFor(string channelId) => Array.Empty<string>();

    /// <summary>
    /// A null apiUrls yields an empty list; order follows apiUrls after blanks, duplicates and
    /// retired backups are removed.
    /// </summary>
    public static List<string> PlaybackUrlsFor(string channelId, IEnumerable<string>? apiUrls)
    {
        var urls = new List<string>();
        foreach (var url in apiUrls ?? Array.Empty<string>())
        {
            AddPlaybackUrl(urls, url);
        }

        return urls;
    }

    public static void MovePriorityUrlsToEnd(string channelId, List<string> urls)
    {
    }

    public static bool IsVerifiedHttpTsLiveUrl(string channelId, string url) => false;

    private static void AddPlaybackUrl(List<string> urls, string? url)
    {
        // Null becomes empty and is then rejected by the scheme check.
        var normalized = (url ?? "").Trim();
        if (!IsPlayableOfficialUrl(normalized))
        {
            return;
        }

        // Entries are compared ignoring case, so the first spelling of an address is kept and
        // later case variants are dropped.
        if (!urls.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            urls.Add(normalized);
        }
    }

    private static bool IsPlayableOfficialUrl(string url)
    {
        // Lowercased once here so the backup-host match and the scheme and extension checks below
        // all ignore case.
        var lower = url.ToLowerInvariant();
        if (IsRemovedLocalBackupUrl(lower))
        {
            return false;
        }

        // Extensions are matched anywhere in the address, so ".m3u8?token=x" passes and so does a
        // path that only mentions ".mp4" mid-way.
        return (lower.StartsWith("http://", StringComparison.Ordinal) ||
                lower.StartsWith("https://", StringComparison.Ordinal)) &&
               (lower.Contains(".m3u8", StringComparison.Ordinal) ||
                lower.Contains(".mp4", StringComparison.Ordinal) ||
                lower.Contains(".m4v", StringComparison.Ordinal) ||
                lower.Contains(".mov", StringComparison.Ordinal));
    }

    private static bool IsRemovedLocalBackupUrl(string lowerUrl)
    {
        return lowerUrl.Contains("ottrrs.hl.chinamobile.com", StringComparison.Ordinal) ||
               lowerUrl.Contains("/pltv/88888888/224/322122", StringComparison.Ordinal);
    }
}
