/*
 * Filters a channel's candidate live lines and orders them by a penalty score, where a lower rank
 * plays earlier. ShouldKeep drops lines with blank URLs, and it also drops server-cache lines that
 * look like LAN IPTV URLs or that use a raw IPv4 host without an HLS-like URL. SortRank combines
 * ResolutionPreferenceRank with fixed penalties and one bonus taken from the source name, label
 * and URL. OrderBy is a stable sort, so lines with equal ranks keep their input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenlaBex;

public static class OnlineTvLineQualityPolicy
{
    public static IReadOnlyList<LiveLine> Apply(LiveChannel channel, IEnumerable<LiveLine> lines)
    {
        return lines
            .Where(line => ShouldKeep(channel, line))
            .OrderBy(line => SortRank(channel, line))
            .ToList();
    }

    /// <summary>
    /// The adjustments add together, for example "1080P" from an iptv-org source on a non-HLS URL
    /// gives 40 + 300 + 80 = 420. The same line from a preferred proxy gives 320. Geo-blocked lines
    /// get the largest penalty. The channel argument is not used in the calculation.
    /// </summary>
    public static int SortRank(LiveChannel channel, LiveLine line)
    {
        var rank = ResolutionPreferenceRank(line);
        if (IsServerCacheLine(line))
        {
            rank += 200;
        }

        if (IsIptvOrgLine(line))
        {
            rank += 300;
        }

        if (IsGeoBlockedLine(line))
        {
            rank += 600;
        }

        if (!OnlineTvLiveSourceCatalog.IsHlsLikeOnlinePlaybackUrl(line.Url))
        {
            rank += 80;
        }

        if (IsRawIpHost(line.Url))
        {
            rank += 40;
        }

        if (IsPreferredLiveProxyLine(line))
        {
            rank -= 100;
        }

        return rank;
    }

    /// <summary>
    /// The branches are tested from top to bottom and the first match wins, so "8K 1080" returns
    /// 160. Higher resolutions return larger numbers, which sort later, and a 720/HD label (-40)
    /// therefore ranks ahead of an unmarked one (0). Uppercasing makes "4k" match, and it leaves
    /// the Chinese terms unchanged.
    /// </summary>
    public static int ResolutionPreferenceRank(LiveLine line)
    {
        var txt = $"{line.Label} {line.SourceName}".ToUpperInvariant();
        if (txt.Contains("8K", StringComparison.Ordinal) || txt.Contains("4320P", StringComparison.Ordinal))
        {
            return 160;
        }

        if (txt.Contains("4K", StringComparison.Ordinal) || txt.Contains("2160P", StringComparison.Ordinal) || txt.Contains("UHD", StringComparison.Ordinal))
        {
            return 120;
        }

        if (txt.Contains("1440P", StringComparison.Ordinal) || txt.Contains("2K", StringComparison.Ordinal))
        {
            return 80;
        }

        if (txt.Contains("1080", StringComparison.Ordinal) || txt.Contains("FHD", StringComparison.Ordinal) || txt.Contains("FULL HD", StringComparison.Ordinal) || txt.Contains("超清", StringComparison.Ordinal))
        {
            return 40;
        }

        // Because FHD already matched in the 1080 branch, the exclusion here only matters for text
        // containing both "FHD" and "HD".
        if (txt.Contains("720", StringComparison.Ordinal) || txt.Contains("高清", StringComparison.Ordinal) || (txt.Contains("HD", StringComparison.Ordinal) && !txt.Contains("FHD", StringComparison.Ordinal)))
        {
            return -40;
        }

        if (txt.Contains("576", StringComparison.Ordinal) || txt.Contains("540", StringComparison.Ordinal))
        {
            return -10;
        }

        return 0;
    }

    /// <summary>
    /// Lines not from the server cache are kept whenever their URL is non-blank.
    /// </summary>
    private static bool ShouldKeep(LiveChannel channel, LiveLine line)
    {
        var url = (line.Url ?? "").Trim();
        if (url.Length == 0)
        {
            return false;
        }

        if (IsServerCacheLine(line))
        {
            if (IsLikelyLanIptvLine(url))
            {
                return false;
            }

            if (IsRawIpHost(url) && !OnlineTvLiveSourceCatalog.IsHlsLikeOnlinePlaybackUrl(url))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsServerCacheLine(LiveLine line)
    {
        var src = (line.SourceName ?? "").Trim();
        return src.Contains("直播缓存", StringComparison.OrdinalIgnoreCase)
            || src.Contains("live cache", StringComparison.OrdinalIgnoreCase)
            || src.Contains("live_cache", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIptvOrgLine(LiveLine line)
    {
        return (line.SourceName ?? "").Contains("iptv-org", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The comparison is case-insensitive because both values are lowercased. It matches either
    /// scheme of the proxy host, or a source name containing relay01.
    /// </summary>
    private static bool IsPreferredLiveProxyLine(LiveLine line)
    {
        var url = (line.Url ?? "").Trim().ToLowerInvariant();
        var src = (line.SourceName ?? "").Trim().ToLowerInvariant();
        return url.StartsWith("https://tv.liveproxy.example/", StringComparison.Ordinal)
            || url.StartsWith("http://tv.liveproxy.example/", StringComparison.Ordinal)
            || src.Contains("relay01", StringComparison.Ordinal);
    }

    /// <summary>
    /// The label and source name are searched together, so the marker can appear in either one.
    /// </summary>
    private static bool IsGeoBlockedLine(LiveLine line)
    {
        var txt = $"{line.Label} {line.SourceName}".ToLowerInvariant();
        return txt.Contains("geo-blocked", StringComparison.Ordinal)
            || txt.Contains("geoblocked", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is a substring test on ports 9901 and 8888 or the tsfile path, not a check of the
    /// address range.
    /// </summary>
    private static bool IsLikelyLanIptvLine(string url)
    {
        var lower = (url ?? "").Trim().ToLowerInvariant();
        return lower.Contains(":9901/", StringComparison.Ordinal)
            || lower.Contains(":8888/", StringComparison.Ordinal)
            || lower.Contains("/tsfile/live/", StringComparison.Ordinal);
    }

    private static bool IsRawIpHost(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host;
        if (host.Length == 0)
        {
            return false;
        }

        var dotCount = 0;
        foreach (var ch in host)
        {
            if (ch == '.')
            {
                dotCount++;
                continue;
            }

            if (!char.IsDigit(ch))
            {
                return false;
            }
        }

        return dotCount == 3;
    }
}
