/*
 * Turns playlist text into live-stream lines and keeps only URLs that look playable over HTTP or
 * HTTPS. The text may be M3U, with #EXTINF entries, or plain "name,url" lines. ParseLinesFor keeps
 * entries whose names match a target set built by NormalizedNames, and ParseUrlsFor reduces those
 * matches to distinct URLs and reorders a few. ParseAllLines keeps every playable entry and then
 * removes duplicates. Both parsers walk the lines in order and hold the latest #EXTINF metadata
 * until the next non-comment line uses it as that entry's URL; #EXTVLCOPT lines in between
 * override its request headers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RenlaBex;

public static class OnlineTvLiveSourceCatalog
{
    /// <summary>
    /// Compiled attribute regexes, cached per current culture name and built on first use by
    /// GetOrAdd. A ConcurrentDictionary lets parallel callers share the cache; only one built
    /// dictionary is stored per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, Regex>> AttributePatternsByCulture = new();

    /// <summary>
    /// Each pattern matches name="value" with optional spaces around '=' and captures up to the
    /// next double quote, so tvg-id="x1" yields x1. The word boundary also holds after a hyphen, so
    /// the user-agent pattern matches inside http-user-agent="..." as well. The dictionary is
    /// case-insensitive, so "User-Agent" resolves to the same entry as "user-agent".
    /// </summary>
    private static Dictionary<string, Regex> AttributePatterns() =>
        AttributePatternsByCulture.GetOrAdd(System.Globalization.CultureInfo.CurrentCulture.Name, _ =>
            new[]
            {
                "group-title",
                "tvg-name",
                "tvg-id",
                "http-user-agent",
                "user-agent",
                "http-referrer",
                "http-referer",
                "referer",
                "referrer",
                "http-origin",
                "origin",
                "http-cookie",
                "cookie"
            }.ToDictionary(
                name => name,
                name => new Regex($@"\b{Regex.Escape(name)}\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled),
                StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the distinct URLs of matching entries in first-seen order, compared ordinally. Empty
    /// headers and source name are passed because only the URL of each line is kept.
    /// </summary>
    public static IReadOnlyList<string> ParseUrlsFor(string playlistText, params string[] channelNames)
    {
        var lines = ParseLinesFor(playlistText, LiveRequestHeaders.Empty, "", channelNames);
        var urls = new List<string>();
        foreach (var line in lines)
        {
            if (line.Url.Length != 0 && !urls.Contains(line.Url, StringComparer.Ordinal))
            {
                urls.Add(line.Url);
            }
        }
        // Reordering only takes effect for the two channel names checked in PrioritizeUrls; any
        // other list keeps its parse order.
        PrioritizeUrls(NormalizedNames(channelNames), urls);
        return urls;
    }

    /// <summary>
    /// Returns lines whose names match channelNames, with per-entry headers merged over the given
    /// headers. An empty channelNames array yields no target names, so the result is empty without
    /// reading the text.
    /// </summary>
    public static IReadOnlyList<LiveLine> ParseLinesFor(string playlistText, LiveRequestHeaders headers, string sourceName, params string[] channelNames)
    {
        var lines = new List<LiveLine>();
        var targetNames = NormalizedNames(channelNames);
        if (targetNames.Count == 0)
        {
            return lines;
        }

        // Each CR becomes a LF, so CRLF, CR-only and LF-only text all split into lines; the extra
        // empty pieces are skipped below.
        var rawLines = Safe(playlistText).Replace("\r", "\n").Split('\n');
        ExtinfInfo? pendingExtinf = null;
        foreach (var raw in rawLines)
        {
            var line = Safe(raw).Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // A new #EXTINF replaces any pending one, so an #EXTINF with no URL line after it is
            // dropped.
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                pendingExtinf = ExtinfInfoFromLine(line);
                continue;
            }

            // A VLC option only affects the pending #EXTINF entry; options that appear before any
            // #EXTINF are ignored.
            if (line.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                if (pendingExtinf is not null)
                {
                    ApplyVlcOption(pendingExtinf, line);
                }
                continue;
            }

            // Other directives, such as the #EXTM3U header, are skipped without clearing the
            // pending entry.
            if (line.StartsWith('#'))
            {
                continue;
            }

            // An entry with no lookup names (no tvg-name, tvg-id or title) is not consumed here,
            // so this line falls through to the "name,url" form and the entry stays pending.
            if (pendingExtinf is not null && pendingExtinf.Names.Count > 0)
            {
                AddM3uLineIfMatched(lines, targetNames, pendingExtinf, line, headers, sourceName);
                // The URL line consumes the pending entry whether or not it matched, so the next
                // URL cannot reuse its metadata.
                pendingExtinf = null;
                continue;
            }

            // Plain form: the first comma splits name from URL. A comma at the start or end means
            // there is no name or no URL, so the line is skipped.
            var separator = line.IndexOf(',');
            if (separator <= 0 || separator >= line.Length - 1)
            {
                continue;
            }

            var name = line[..separator].Trim();
            var normalized = NormalizeName(name);
            var normalizedKey = OnlineTvChannelNamePolicy.ChannelKey(name);
            // Names with an explicit identity must match by channel key; a looser normalized match
            // is not enough for them.
            if (OnlineTvChannelNamePolicy.HasExplicitIdentity(name) && !targetNames.Contains(normalizedKey))
            {
                continue;
            }
            if (!targetNames.Contains(normalized) && !targetNames.Contains(OnlineTvChannelNamePolicy.ChannelKey(name)))
            {
                continue;
            }

            // Everything after the first comma is the URL, so any commas inside the URL survive.
            var url = line[(separator + 1)..].Trim();
            if (IsPlayableOnlineUrl(url) && !IsKnownMislabeledUrl(normalizedKey, url))
            {
                lines.Add(new LiveLine(name, url, sourceName, headers));
            }
        }

        return lines;
    }

    /// <summary>
    /// Collects every playable entry, with no name filtering, so lookup names are never computed.
    /// Duplicates are removed at the end.
    /// </summary>
    public static IReadOnlyList<LiveLine> ParseAllLines(string playlistText, LiveRequestHeaders headers, string sourceName)
    {
        var lines = new List<LiveLine>();
        var rawLines = Safe(playlistText).Replace("\r", "\n").Split('\n');
        ExtinfInfo? pendingExtinf = null;
        foreach (var raw in rawLines)
        {
            var line = Safe(raw).Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                pendingExtinf = ExtinfInfoFromLine(line, includeLookupNames: false);
                continue;
            }

            if (line.StartsWith("#EXTVLCOPT:", StringComparison.OrdinalIgnoreCase))
            {
                if (pendingExtinf is not null)
                {
                    ApplyVlcOption(pendingExtinf, line);
                }
                continue;
            }

            if (line.StartsWith('#'))
            {
                continue;
            }

            if (pendingExtinf is not null)
            {
                // The title after the comma wins; tvg-name is the fallback. An entry with neither,
                // or with an unplayable URL, is dropped but still consumed.
                var displayName = pendingExtinf.DisplayName.Length > 0
                    ? pendingExtinf.DisplayName
                    : pendingExtinf.TvgName;
                if (displayName.Length > 0 && IsPlayableOnlineUrl(line))
                {
                    lines.Add(new LiveLine(
                        displayName,
                        line,
                        sourceName,
                        HeadersForLine(headers, pendingExtinf),
                        pendingExtinf.GroupTitle,
                        pendingExtinf.TvgId));
                }
                pendingExtinf = null;
                continue;
            }

            var separator = line.IndexOf(',');
            if (separator <= 0 || separator >= line.Length - 1)
            {
                continue;
            }

            var name = line[..separator].Trim();
            var url = line[(separator + 1)..].Trim();
            if (name.Length > 0 && IsPlayableOnlineUrl(url))
            {
                lines.Add(new LiveLine(name, url, sourceName, headers));
            }
        }

        // Drops blank labels, then keeps the first line of each label, group, URL and headers
        // combination. GroupBy in LINQ to Objects yields groups in first-appearance order, so the
        // original order is kept. Headers compare with their own type's equality.
        return lines
            .Where(line => line.Label.Trim().Length > 0)
            .GroupBy(line => (line.Label, line.GroupTitle, line.Url, line.Headers))
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Maps a channel id, trimmed and lower-cased, to the spellings that playlists use for it.
    /// "cctv5+" is rewritten first so the switch can use a key without a plus. Some entries accept
    /// two ids. An unknown id comes back as a one-element array holding the original text,
    /// untrimmed.
    /// </summary>
    public static string[] CctvNamesFor(string channelId)
    {
        var key = Safe(channelId).Trim().ToLowerInvariant();
        if (key == "cctv5+")
        {
            key = "cctv5plus";
        }

        return key switch
        {
            "cctv1" => new[] { "CCTV1", "CCTV-1", "CCTV1综合", "CCTV-1 综合" },
            "cctv2" => new[] { "CCTV2", "CCTV-2", "CCTV2财经", "CCTV-2 财经" },
            "cctv3" => new[] { "CCTV3", "CCTV-3", "CCTV3综艺", "CCTV-3 综艺" },
            "cctv4" => new[] { "CCTV4", "CCTV-4", "CCTV4中文国际", "CCTV-4 中文国际" },
            "cctv4asia" => new[] { "CCTV-4 中文国际（亚）", "CCTV4中文国际亚", "CCTV-4中文国际亚洲" },
            "cctv4europe" => new[] { "CCTV-4 中文国际（欧）", "CCTV4中文国际欧", "CCTV-4中文国际欧洲" },
            "cctv4america" => new[] { "CCTV-4 中文国际（美）", "CCTV4中文国际美", "CCTV-4中文国际美洲" },
            "cctv4k" => new[] { "CCTV4K", "CCTV-4K", "CCTV4K超高清", "CCTV-4K 超高清" },
            "cctv5" => new[] { "CCTV5", "CCTV-5", "CCTV5体育", "CCTV-5 体育" },
            "cctv5plus" => new[] { "CCTV5+", "CCTV-5+", "CCTV5PLUS", "CCTV5+体育赛事", "CCTV-5+ 体育赛事" },
            "cctv6" => new[] { "CCTV6", "CCTV-6", "CCTV6电影", "CCTV-6 电影" },
            "cctv7" => new[] { "CCTV7", "CCTV-7", "CCTV7国防军事", "CCTV-7 国防军事" },
            "cctv8" => new[] { "CCTV8", "CCTV-8", "CCTV8电视剧", "CCTV-8 电视剧" },
            "cctv8k" => new[] { "CCTV8K", "CCTV-8K", "CCTV8K超高清", "CCTV-8K 超高清" },
            "cctv9" or "cctvjilu" => new[] { "CCTV9", "CCTV-9", "CCTV9纪录", "CCTV-9 纪录" },
            "cctv10" => new[] { "CCTV10", "CCTV-10", "CCTV10科教", "CCTV-10 科教" },
            "cctv11" => new[] { "CCTV11", "CCTV-11", "CCTV11戏曲", "CCTV-11 戏曲" },
            "cctv12" => new[] { "CCTV12", "CCTV-12", "CCTV12社会与法", "CCTV-12 社会与法" },
            "cctv13" => new[] { "CCTV13", "CCTV-13", "CCTV13新闻", "CCTV-13 新闻" },
            "cctvchild" or "cctv14" => new[] { "CCTV14", "CCTV-14", "CCTV14少儿", "CCTV-14 少儿" },
            "cctv15" => new[] { "CCTV15", "CCTV-15", "CCTV15音乐", "CCTV-15 音乐" },
            "cctv16" => new[] { "CCTV16", "CCTV-16", "CCTV16奥林匹克", "CCTV-16 奥林匹克" },
            "cctv17" => new[] { "CCTV17", "CCTV-17", "CCTV17农业农村", "CCTV-17 农业农村" },
            "cctvfyjc" => new[] { "CCTV风云剧场", "CCTV 风云剧场" },
            "cctvdyjc" => new[] { "CCTV第一剧场", "CCTV 第一剧场" },
            "cctvhjjc" => new[] { "CCTV怀旧剧场", "CCTV 怀旧剧场" },
            "cctvtaiqiu" => new[] { "CCTV央视台球", "CCTV 央视台球", "CCTV台球", "CCTV-Billiards" },
            "cctvwhjp" => new[] { "CCTV文化精品", "CCTV 文化精品", "CCTV-Culture of Quality" },
            "cctvgolf" => new[] { "CCTV高尔夫网球", "CCTV 高尔夫网球", "CCTV-Golf & Tennis" },
            "cctvhealth" => new[] { "CCTV卫生健康", "CCTV 卫生健康", "CCTV-Health" },
            "cctvnvxing" => new[] { "CCTV女性时尚", "CCTV 女性时尚", "CCTV-Women's Fashion" },
            "cctvtvguide" => new[] { "CCTV电视指南", "CCTV 电视指南" },
            "cctvbingqi" => new[] { "CCTV兵器科技", "CCTV 兵器科技", "CCTV-Weapon & Technology" },
            "cctvworldgeo" => new[] { "CCTV世界地理", "CCTV 世界地理", "CCTV-World Geography" },
            "cctvfyzq" => new[] { "CCTV风云足球", "CCTV 风云足球", "CCTV-Storm Football" },
            "cctvfyyy" => new[] { "CCTV风云音乐", "CCTV 风云音乐", "CCTV-Storm Music" },
            _ => new[] { Safe(channelId) }
        };
    }

    /// <summary>
    /// The checks run in order and the first decisive one wins. The URL needs an http or https
    /// scheme and must not contain the rejected substrings, parse-page paths or page/text/json
    /// extensions. The host accepted by IsHhhahhPlaybackUrl passes before the .php rule applies.
    /// Any other .php URL needs IsLikelyPlayablePhpMediaUrl. For example, ".../live/index.m3u8"
    /// passes, ".../list.txt" fails, and ".../get.php?id=1" fails because it has no play, live,
    /// token, line or url hint.
    /// </summary>
    public static bool IsPlayableOnlineUrl(string url)
    {
        var value = Safe(url).Trim();
        if (value.Length == 0)
        {
            return false;
        }

        var lower = value.ToLowerInvariant();
        if (!(lower.StartsWith("http://") || lower.StartsWith("https://")))
        {
            return false;
        }
        // These substring tests cover the whole URL, query included, so a query value containing
        // ".mp4" also rejects it.
        if (lower.Contains(".mp4") || lower.Contains("udp://") || lower.Contains("rtp://") || lower.Contains("multicast"))
        {
            return false;
        }
        if (IsHaozhuiVideoParsePageUrl(lower))
        {
            return false;
        }
        if (lower.Contains("ottrrs.hl.chinamobile.com") || lower.Contains("/pltv/88888888/224/322122"))
        {
            return false;
        }
        // Only the path is checked here, so a query such as "?f=a.html" does not reject. An
        // unparsable URL gives an empty path, which passes these checks.
        var path = UrlPath(lower);
        if (path.EndsWith(".html", StringComparison.Ordinal)
            || path.EndsWith(".htm", StringComparison.Ordinal)
            || path.EndsWith(".txt", StringComparison.Ordinal)
            || path.EndsWith(".json", StringComparison.Ordinal))
        {
            return false;
        }
        // The unavailable check runs before the accepting check, so the listed dead path is
        // rejected even though its host matches.
        if (IsKnownUnavailableHhhahhPlaybackUrl(lower))
        {
            return false;
        }
        if (IsHhhahhPlaybackUrl(lower))
        {
            return true;
        }
        if (lower.Contains(".php") && !IsLikelyPlayablePhpMediaUrl(lower))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike IsPlayableOnlineUrl, this does not check the scheme. It is true for ".m3u8" anywhere,
    /// for the accepted host forms, or for a PHP media URL.
    /// </summary>
    public static bool IsHlsLikeOnlinePlaybackUrl(string url)
    {
        var lower = Safe(url).Trim().ToLowerInvariant();
        if (IsHaozhuiVideoParsePageUrl(lower))
        {
            return false;
        }
        if (IsKnownUnavailableHhhahhPlaybackUrl(lower))
        {
            return false;
        }
        return lower.Contains(".m3u8") || IsHhhahhPlaybackUrl(lower) || IsLikelyPlayablePhpMediaUrl(lower);
    }

    /// <summary>
    /// The URL needs one of the two host prefixes. The extension checks use the whole URL, query
    /// included. The accepted shapes are the listed endpoints followed by '?', or any URL carrying
    /// both "b64=" and "id=". For example, ".../play_cdx?id=5" is true, while
    /// ".../m3u.php?b64=x&amp;id=1" is false because the list-endpoint path is rejected first.
    /// </summary>
    public static bool IsHhhahhPlaybackUrl(string url)
    {
        var lower = Safe(url).Trim().ToLowerInvariant();
        if (!lower.StartsWith("https://tv.hhhahh.fun/") && !lower.StartsWith("http://tv.hhhahh.fun/"))
        {
            return false;
        }
        if (lower.EndsWith(".html") || lower.EndsWith(".htm") || lower.EndsWith(".txt") || lower.EndsWith(".json") || lower.Contains(".mp4"))
        {
            return false;
        }

        var path = UrlPath(lower);
        if (IsKnownUnavailableHhhahhPlaybackPath(path))
        {
            return false;
        }
        if (path == "/m3u.php" || path == "/txt.php" || path.EndsWith("/m3u.php") || path.EndsWith("/txt.php"))
        {
            return false;
        }

        return lower.Contains("/hqcdxlj?")
               || lower.Contains("/cs_hqcdxlj?")
               || lower.Contains("/play_cdx?")
               || (lower.Contains("b64=") && lower.Contains("id="));
    }

    private static bool IsKnownUnavailableHhhahhPlaybackUrl(string lowerUrl)
    {
        // The value is lower-cased again, so callers can pass mixed-case text despite the
        // parameter name.
        var lower = Safe(lowerUrl).Trim().ToLowerInvariant();
        if (!lower.StartsWith("https://tv.hhhahh.fun/") && !lower.StartsWith("http://tv.hhhahh.fun/"))
        {
            return false;
        }

        return IsKnownUnavailableHhhahhPlaybackPath(UrlPath(lower));
    }

    private static bool IsKnownUnavailableHhhahhPlaybackPath(string path)
    {
        var value = Safe(path).Trim().ToLowerInvariant();
        // Matches the path itself or any path ending in that segment, such as "/a/v_hqcdxlj".
        return value == "/v_hqcdxlj" || value.EndsWith("/v_hqcdxlj", StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns a full-width plus into '+', upper-cases with the invariant culture, drops whitespace,
    /// '-', '_' and '.', and then strips quality suffixes. For example, "cctv-1 高清" becomes
    /// "CCTV1高清" and then "CCTV1", and "CCTV-5＋" becomes "CCTV5+".
    /// </summary>
    public static string NormalizeName(string value)
    {
        var normalized = Safe(value)
            .Trim()
            .Replace("＋", "+")
            .ToUpperInvariant();

        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.')
            {
                continue;
            }
            builder.Append(ch);
        }
        return StripTrailingQualitySuffix(builder.ToString());
    }

    /// <summary>
    /// Strips one suffix per pass and repeats until no suffix matches. A suffix is only removed
    /// when something remains. Example: "CCTV4K超高清" loses "超高清", and then the guard keeps "CCTV4K"
    /// intact; "CCTV6HD高清" becomes "CCTV6HD" and then "CCTV6".
    /// </summary>
    private static string StripTrailingQualitySuffix(string value)
    {
        var result = Safe(value).Trim();
        var suffixes = new[] { "8K", "4K", "1080P", "720P", "HD", "超高清", "高清", "超清", "蓝光", "标清", "频道" };
        var changed = true;
        while (changed && result.Length > 0)
        {
            changed = false;
            foreach (var suffix in suffixes)
            {
                if ((suffix == "4K" || suffix == "8K") && (result == "CCTV4K" || result == "CCTV8K"))
                {
                    continue;
                }
                if (result.EndsWith(suffix, StringComparison.Ordinal) && result.Length > suffix.Length)
                {
                    result = result[..^suffix.Length];
                    changed = true;
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Adds at most one line per entry. The URL must be playable and not mislabeled for the title's
    /// key, and a title with an explicit identity must match by key. A direct key match wins;
    /// otherwise the entry's lookup names are tried in order.
    /// </summary>
    private static void AddM3uLineIfMatched(List<LiveLine> lines, HashSet<string> targetNames, ExtinfInfo info, string url, LiveRequestHeaders headers, string sourceName)
    {
        var normalizedUrl = Safe(url).Trim();
        if (!IsPlayableOnlineUrl(normalizedUrl))
        {
            return;
        }

        var displayName = info.DisplayName.Length > 0 ? info.DisplayName : info.TvgName;
        var displayKey = OnlineTvChannelNamePolicy.ChannelKey(displayName);
        if (IsKnownMislabeledUrl(displayKey, normalizedUrl))
        {
            return;
        }
        if (OnlineTvChannelNamePolicy.HasExplicitIdentity(displayName) && !targetNames.Contains(displayKey))
        {
            return;
        }
        if (targetNames.Contains(displayKey) && !IsKnownMislabeledUrl(displayKey, normalizedUrl))
        {
            lines.Add(new LiveLine(LineLabel(info), normalizedUrl, sourceName, HeadersForLine(headers, info), info.GroupTitle, info.TvgId));
            return;
        }
        // The fallback tries each lookup name as-is and as a channel key. A name whose URL is
        // mislabeled for it is skipped, so a later name can still match.
        foreach (var name in info.Names)
        {
            if (targetNames.Contains(name) || targetNames.Contains(OnlineTvChannelNamePolicy.ChannelKey(name)))
            {
                if (IsKnownMislabeledUrl(name, normalizedUrl))
                {
                    continue;
                }
                lines.Add(new LiveLine(LineLabel(info), normalizedUrl, sourceName, HeadersForLine(headers, info), info.GroupTitle, info.TvgId));
                return;
            }
        }
    }

    /// <summary>
    /// Reads the attributes and takes the title from after the last comma, so a title containing
    /// commas keeps only its last part. For example, #EXTINF:-1 tvg-name="A",B,C gives the title
    /// "C". Each header field takes its first non-empty attribute.
    /// </summary>
    private static ExtinfInfo ExtinfInfoFromLine(string line, bool includeLookupNames = true)
    {
        var info = new ExtinfInfo
        {
            GroupTitle = AttributeValue(line, "group-title"),
            TvgName = AttributeValue(line, "tvg-name"),
            TvgId = AttributeValue(line, "tvg-id"),
            UserAgent = FirstAttributeValue(line, "http-user-agent", "user-agent", "User-Agent"),
            Referer = FirstAttributeValue(line, "http-referrer", "http-referer", "referer", "referrer", "Referer"),
            Origin = FirstAttributeValue(line, "http-origin", "origin", "Origin"),
            Cookie = FirstAttributeValue(line, "http-cookie", "cookie", "Cookie")
        };
        var commaIndex = line.LastIndexOf(',');
        if (commaIndex >= 0 && commaIndex < line.Length - 1)
        {
            info.DisplayName = line[(commaIndex + 1)..].Trim();
        }

        // Lookup names are added in the order tvg-name, tvg-id, title, and only when a caller
        // needs name matching.
        if (includeLookupNames)
        {
            AddNormalizedName(info.Names, info.TvgName);
            AddNormalizedName(info.Names, info.TvgId);
            AddNormalizedName(info.Names, info.DisplayName);
        }
        return info;
    }

    /// <summary>
    /// Reads "key=value" after the first colon and lower-cases the key. A recognized key overwrites
    /// the value taken from the #EXTINF attributes, and a later option overwrites an earlier one.
    /// For example, "#EXTVLCOPT:http-user-agent=Foo/1" sets UserAgent to "Foo/1". Unknown keys are
    /// ignored.
    /// </summary>
    private static void ApplyVlcOption(ExtinfInfo info, string line)
    {
        var value = Safe(line);
        var prefixIndex = value.IndexOf(':');
        if (prefixIndex >= 0)
        {
            value = value[(prefixIndex + 1)..].Trim();
        }
        var equalsIndex = value.IndexOf('=');
        // Skips options that have no '=', an '=' at the start (empty key) or an '=' at the end
        // (empty value).
        if (equalsIndex <= 0 || equalsIndex >= value.Length - 1)
        {
            return;
        }
        var key = value[..equalsIndex].Trim().ToLowerInvariant();
        var optionValue = value[(equalsIndex + 1)..].Trim();
        if (optionValue.Length == 0)
        {
            return;
        }
        if (key == "http-user-agent")
        {
            info.UserAgent = optionValue;
        }
        else if (key == "http-referrer" || key == "http-referer")
        {
            info.Referer = optionValue;
        }
        else if (key == "http-origin")
        {
            info.Origin = optionValue;
        }
        else if (key == "http-cookie")
        {
            info.Cookie = optionValue;
        }
    }

    /// <summary>
    /// Uses the cached compiled pattern when the name is known; otherwise it builds an uncompiled
    /// regex on each call. Only the first match counts, and a missing attribute gives "".
    /// </summary>
    private static string AttributeValue(string line, string attr)
    {
        var patterns = AttributePatterns();
        var match = patterns.TryGetValue(attr, out var cached)
            ? cached.Match(Safe(line))
            : Regex.Match(Safe(line), $@"\b{Regex.Escape(attr)}\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);
        return match.Success ? Safe(match.Groups[1].Value).Trim() : "";
    }

    /// <summary>
    /// Returns the first non-empty value in the given order; an empty attribute is treated as
    /// absent.
    /// </summary>
    private static string FirstAttributeValue(string line, params string[] attrs)
    {
        foreach (var attr in attrs)
        {
            var value = AttributeValue(line, attr);
            if (value.Length > 0)
            {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// Normalizes each variant and adds it only if it is new and non-empty. A name spelled with
    /// "PLUS" also gets a '+' alias, so "CCTV5PLUS" adds "CCTV5+" too.
    /// </summary>
    private static void AddNormalizedName(List<string> names, string value)
    {
        foreach (var variant in NameVariants(value))
        {
            var normalized = NormalizeName(variant);
            if (normalized.Length > 0 && !names.Contains(normalized))
            {
                names.Add(normalized);
            }
            if (normalized.Contains("PLUS", StringComparison.Ordinal))
            {
                var alias = normalized.Replace("PLUS", "+", StringComparison.Ordinal);
                if (!names.Contains(alias))
                {
                    names.Add(alias);
                }
            }
        }
    }

    private static IEnumerable<string> NameVariants(string value)
    {
        // HTML entities are decoded first, so "&amp;" in a title compares as "&".
        var text = WebUtility.HtmlDecode(Safe(value)).Trim();
        if (text.Length == 0)
        {
            yield break;
        }

        yield return text;

        // Bracketed tags are removed anywhere in the text. For example, "Ch1 [geo] (1080p)" gives
        // "Ch1 (1080p)", and the next step gives "Ch1".
        var withoutFlags = Regex.Replace(text, @"\s*\[[^\]]+\]\s*", " ").Trim();
        if (withoutFlags.Length > 0)
        {
            yield return withoutFlags;
        }

        var withoutTrailingQuality = Regex.Replace(withoutFlags, @"\s*\((?:\d{3,4}p|\d{3,4}i|4K|8K|HD|SD)\)\s*$", "", RegexOptions.IgnoreCase).Trim();
        if (withoutTrailingQuality.Length > 0)
        {
            yield return withoutTrailingQuality;
        }

        // Cuts everything from the first '.' or '@', so "Ch1@src" gives "Ch1". This variant is
        // yielded only when something was cut. Variants may repeat; the caller de-duplicates them.
        var beforeSourceSuffix = Regex.Replace(withoutFlags, @"[.@].*$", "").Trim();
        if (beforeSourceSuffix.Length > 0 && beforeSourceSuffix.Length != withoutFlags.Length)
        {
            yield return beforeSourceSuffix;
        }
    }

    /// <summary>
    /// Each per-entry header wins when it is non-empty; otherwise the source header is used.
    /// Arguments go in the order referer, origin, user agent, cookie.
    /// </summary>
    private static LiveRequestHeaders HeadersForLine(LiveRequestHeaders sourceHeaders, ExtinfInfo info) =>
        new(
            Safe(info.Referer).Length > 0 ? info.Referer : sourceHeaders.Referer,
            Safe(info.Origin).Length > 0 ? info.Origin : sourceHeaders.Origin,
            Safe(info.UserAgent).Length > 0 ? info.UserAgent : sourceHeaders.UserAgent,
            Safe(info.Cookie).Length > 0 ? info.Cookie : sourceHeaders.Cookie);

    /// <summary>
    /// Joins group and channel as "Group A Ch1" when both exist and differ; otherwise it returns
    /// whichever one is non-empty. The title is preferred over tvg-name.
    /// </summary>
    private static string LineLabel(ExtinfInfo info)
    {
        var groupTitle = Safe(info.GroupTitle).Trim();
        var displayName = Safe(info.DisplayName).Trim();
        var tvgName = Safe(info.TvgName).Trim();
        var channelName = displayName.Length > 0 ? displayName : tvgName;
        if (groupTitle.Length > 0 && channelName.Length > 0 && groupTitle != channelName)
        {
            return $"{groupTitle} {channelName}";
        }
        return channelName.Length > 0 ? channelName : groupTitle;
    }

    /// <summary>
    /// Builds the target set from each name's channel key, its NormalizeName form, and a '+' alias
    /// for names spelled with "PLUS".
    /// </summary>
    private static HashSet<string> NormalizedNames(params string[] channelNames)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var channelName in channelNames)
        {
            var exactKey = OnlineTvChannelNamePolicy.ChannelKey(channelName);
            names.Add(exactKey);
            // Normalizing this key would strip the trailing 4K and leave a plain city name, which
            // would match other channels, so only the exact key is kept.
            if (exactKey == "苏州4K")
            {
                continue;
            }

            var normalized = NormalizeName(channelName);
            if (normalized.Length == 0)
            {
                continue;
            }
            names.Add(normalized);
            if (normalized.Contains("PLUS", StringComparison.Ordinal))
            {
                names.Add(normalized.Replace("PLUS", "+", StringComparison.Ordinal));
            }
        }
        return names;
    }

    /// <summary>
    /// True only when the name equals the normalized "CCTV4" or "CCTV4ASIA" and the URL contains
    /// "cgtn-america"; every other name passes.
    /// </summary>
    private static bool IsKnownMislabeledUrl(string normalizedName, string url)
    {
        var lower = Safe(url).ToLowerInvariant();
        return (normalizedName == NormalizeName("CCTV4") || normalizedName == NormalizeName("CCTV4ASIA"))
               && lower.Contains("cgtn-america");
    }

    /// <summary>
    /// With fewer than two URLs there is nothing to reorder. For each of the two channel names, one
    /// URL pattern is moved to the end and another to the front. The first branch returns, so at
    /// most one branch applies, and only the first URL containing each pattern moves.
    /// </summary>
    private static void PrioritizeUrls(HashSet<string> normalizedNames, List<string> urls)
    {
        if (urls.Count < 2)
        {
            return;
        }

        if (normalizedNames.Contains(NormalizeName("北京卫视")))
        {
            MoveUrlContainingToEnd(urls, "satellitepull.cnr.cn/live/wxbtv/");
            MoveUrlContainingToFront(urls, "124.116.183.146:9901/tsfile/live/0122_1.m3u8");
            return;
        }

        if (normalizedNames.Contains(NormalizeName("广东卫视")))
        {
            MoveUrlContainingToEnd(urls, "222.169.85.8:9901/tsfile/live/0125_1.m3u8");
            MoveUrlContainingToFront(urls, "112.27.235.94:8000/hls/30/index.m3u8");
        }
    }

    /// <summary>
    /// An index of 0 is already at the front, and -1 means no match, so the list is left unchanged
    /// in both cases.
    /// </summary>
    private static void MoveUrlContainingToFront(List<string> urls, string pattern)
    {
        var index = IndexOfUrlContaining(urls, pattern);
        if (index > 0)
        {
            var url = urls[index];
            urls.RemoveAt(index);
            urls.Insert(0, url);
        }
    }

    private static void MoveUrlContainingToEnd(List<string> urls, string pattern)
    {
        var index = IndexOfUrlContaining(urls, pattern);
        // A URL that is already last, or missing, stays where it is.
        if (index >= 0 && index < urls.Count - 1)
        {
            var url = urls[index];
            urls.RemoveAt(index);
            urls.Add(url);
        }
    }

    /// <summary>
    /// Case-insensitive substring search that returns the first index. An empty pattern returns -1,
    /// so it never moves anything.
    /// </summary>
    private static int IndexOfUrlContaining(List<string> urls, string pattern)
    {
        var lowerPattern = Safe(pattern).ToLowerInvariant();
        if (lowerPattern.Length == 0)
        {
            return -1;
        }
        for (var i = 0; i < urls.Count; i++)
        {
            if (Safe(urls[i]).ToLowerInvariant().Contains(lowerPattern))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Requires ".php" and rejects parse pages, text or page endings, and playlist-list endpoints.
    /// It accepts m3u8 hints, "play" or "live" anywhere in the URL (host included), an id paired
    /// with a token, line or url parameter, or the one listed prefix.
    /// </summary>
    private static bool IsLikelyPlayablePhpMediaUrl(string lowerUrl)
    {
        var lower = Safe(lowerUrl).Trim().ToLowerInvariant();
        if (!lower.Contains(".php"))
        {
            return false;
        }
        if (IsHaozhuiVideoParsePageUrl(lower))
        {
            return false;
        }
        if (lower.EndsWith(".txt") || lower.EndsWith(".json") || lower.EndsWith(".html") || lower.EndsWith(".htm"))
        {
            return false;
        }
        var path = UrlPath(lower);
        if (path.EndsWith("/m3u.php", StringComparison.Ordinal) || path.EndsWith("/txt.php", StringComparison.Ordinal) || path.EndsWith("/m3ulist.php", StringComparison.Ordinal))
        {
            return false;
        }
        return lower.Contains(".m3u8")
               || lower.Contains("type=m3u8")
               || lower.Contains("format=m3u8")
               || lower.Contains("play")
               || lower.Contains("live")
               || (lower.Contains("id=") && (lower.Contains("token=") || lower.Contains("line=") || lower.Contains("url=")))
               || lower.StartsWith("http://seb.sason.top/ptv/ftv.php", StringComparison.Ordinal)
               || lower.StartsWith("https://seb.sason.top/ptv/ftv.php", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks only at the path, not the query. Each endpoint matches either as the final segment or
    /// followed by further segments.
    /// </summary>
    private static bool IsHaozhuiVideoParsePageUrl(string lowerUrl)
    {
        var path = UrlPath(lowerUrl);
        return path.EndsWith("/api/video/parse", StringComparison.Ordinal)
               || path.EndsWith("/api/video/detail", StringComparison.Ordinal)
               || path.EndsWith("/api/video/play", StringComparison.Ordinal)
               || path.EndsWith("/video/detail", StringComparison.Ordinal)
               || path.EndsWith("/play/resource.html", StringComparison.Ordinal)
               || path.Contains("/api/video/parse/", StringComparison.Ordinal)
               || path.Contains("/api/video/detail/", StringComparison.Ordinal)
               || path.Contains("/api/video/play/", StringComparison.Ordinal)
               || path.Contains("/video/detail/", StringComparison.Ordinal)
               || path.Contains("/play/resource.html", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uri accepts only an absolute URL here; a relative or malformed one throws, and the empty
    /// result then passes every path-based check.
    /// </summary>
    private static string UrlPath(string lowerUrl)
    {
        try
        {
            return new Uri(lowerUrl).AbsolutePath.ToLowerInvariant();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Turns null into an empty string, so the string calls in this class never see null.
    /// </summary>
    private static string Safe(string? value) => value ?? "";

    /// <summary>
    /// Mutable holder for one #EXTINF entry until its URL line arrives. Names is filled only when
    /// lookup names are requested. The header properties are settable so #EXTVLCOPT lines can
    /// override them, and DisplayName is settable because it is assigned after the attributes are
    /// read.
    /// </summary>
    private sealed class ExtinfInfo
    {
        public List<string> Names { get; } = new List<string>();
        public string GroupTitle { get; init; } = "";
        public string TvgName { get; init; } = "";
        public string TvgId { get; init; } = "";
        public string DisplayName { get; set; } = "";
        public string Referer { get; set; } = "";
        public string Origin { get; set; } = "";
        public string UserAgent { get; set; } = "";
        public string Cookie { get; set; } = "";
    }
}
