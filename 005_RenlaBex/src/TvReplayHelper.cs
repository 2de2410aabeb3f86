/*
 * Maps live channel ids or display names to replay channel ids, formats dates and times for guide
 * and replay requests, and rewrites replay URLs with begin and end time query parameters.
 * ReplayChannelId tries CCTV-number matching on the id, then on the name, then falls back to fixed
 * id prefixes and province-name substrings. The time-range helpers strip any existing begintimeabs
 * and endtimeabs parameters through RemoveQueryParameter before appending new ones, so repeated
 * calls replace the values instead of stacking them. The parsing helpers turn JSONP bodies,
 * compact or dashed date strings, Unix seconds or milliseconds, and colon-separated durations into
 * values, returning null or 0 instead of throwing. Null string inputs are treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RenlaBex;

public static class TvReplayHelper
{
    /// <summary>
    /// Resolution order matters. An "online:" id is matched on its suffix and otherwise falls
    /// through to the name checks. An id starting with "cctv" returns at once. Any other id tries
    /// the name as a CCTV name, then the id prefixes, then the name substrings, and gives "" when
    /// nothing matches. Example: "online:CCTV-5+" lowers to "online:cctv-5+", and its suffix
    /// normalizes to "CCTV5+", giving "cctv5plus".
    /// </summary>
    public static string ReplayChannelId(string liveChannelId, string channelName)
    {
        var liveId = Safe(liveChannelId).Trim().ToLowerInvariant();
        var name = Safe(channelName);
        if (liveId.StartsWith("online:", StringComparison.Ordinal))
        {
            // 7 is the length of "online:". The lowered suffix is upper-cased again by
            // NormalizeCctvName, so the case of the input doesn't matter.
            var onlineReplayId = CctvReplayChannelId(liveId[7..]);
            if (onlineReplayId.Length > 0)
            {
                return onlineReplayId;
            }
        }
        else if (liveId.StartsWith("cctv", StringComparison.Ordinal))
        {
            var directReplayId = CctvReplayChannelId(liveId);
            // A cctv id never reaches name matching. Without a recognised number it is returned as
            // lowered, so "cctvxyz" stays "cctvxyz".
            return directReplayId.Length > 0 ? directReplayId : liveId;
        }

        var replayId = CctvReplayChannelId(name);
        if (replayId.Length > 0)
        {
            return replayId;
        }

        if (liveId.StartsWith("jstv:", StringComparison.Ordinal)) return "jiangsu";
        if (liveId.StartsWith("cztv:", StringComparison.Ordinal)) return "zhejiang";
        if (liveId.StartsWith("jxntv:", StringComparison.Ordinal)) return "jiangxi";
        if (liveId.StartsWith("iqilu:", StringComparison.Ordinal)) return "shandong";
        if (name.Contains("江苏", StringComparison.Ordinal)) return "jiangsu";
        if (name.Contains("浙江", StringComparison.Ordinal)) return "zhejiang";
        if (name.Contains("江西", StringComparison.Ordinal)) return "jiangxi";
        if (name.Contains("山东", StringComparison.Ordinal)) return "shandong";
        if (name.Contains("湖南", StringComparison.Ordinal)) return "hunan";
        if (name.Contains("河北", StringComparison.Ordinal)) return "hebei";
        if (name.Contains("黑龙江", StringComparison.Ordinal)) return "heilongjiang";
        if (name.Contains("贵州", StringComparison.Ordinal)) return "guizhou";
        // The longer name contains the shorter one on the next line, so it must be tested first to
        // map to "" instead of that id.
        if (name.Contains("西藏藏语", StringComparison.Ordinal)) return "";
        if (name.Contains("西藏", StringComparison.Ordinal)) return "xizang";
        if (name.Contains("陕西", StringComparison.Ordinal)) return "shan3xi";
        if (name.Contains("山西", StringComparison.Ordinal)) return "shan1xi";
        if (name.Contains("海南", StringComparison.Ordinal)) return "travel";
        if (name.Contains("农林", StringComparison.Ordinal)) return "";
        return "";
    }

    /// <summary>
    /// Invariant culture keeps the digits and calendar fixed whatever the user's locale.
    /// </summary>
    public static string EpgDate(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives 12 digits, which ParseCctvDateTime's 12-digit compact branch reads back.
    /// </summary>
    public static string AbsoluteMinute(DateTime date) => date.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

    public static string EpochMillis(DateTimeOffset date) => date.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the current culture, so separators can vary with the user's locale.
    /// </summary>
    public static string RowTime(DateTime date) => date.ToString("MM-dd HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses the current culture, so the weekday name follows the user's locale.
    /// </summary>
    public static string ReplayDateLabel(DateTime date) => date.ToString("yyyy年M月d日 dddd", CultureInfo.CurrentCulture);

    /// <summary>
    /// If the url, start or end is blank after trimming, the trimmed url comes back untouched.
    /// Values are appended without URL encoding. Example: "a?x=1&amp;begintimeabs=5" with "7" and
    /// "9" first loses the old parameter to become "a?x=1". It then becomes
    /// "a?x=1&amp;begintimeabs=7&amp;endtimeabs=9".
    /// </summary>
    public static string AppendReplayTimeRange(string url, string startAbs, string endAbs)
    {
        var opaqueUrl = Safe(url).Trim();
        var start = Safe(startAbs).Trim();
        var end = Safe(endAbs).Trim();
        if (opaqueUrl.Length == 0 || start.Length == 0 || end.Length == 0)
        {
            return opaqueUrl;
        }
        opaqueUrl = RemoveQueryParameter(opaqueUrl, "begintimeabs");
        opaqueUrl = RemoveQueryParameter(opaqueUrl, "endtimeabs");
        // When removing the parameters emptied the query, RemoveQueryParameter also dropped the
        // '?', so '?' is chosen again here.
        var separator = opaqueUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return opaqueUrl + separator + "begintimeabs=" + start + "&endtimeabs=" + end;
    }

    /// <summary>
    /// Only a positive start with an end strictly after it is appended, as plain millisecond
    /// numbers. Any other range returns the trimmed url with no time parameters.
    /// </summary>
    public static string AppendCctvReplayTimeRange(string url, long startMs, long endMs)
    {
        if (startMs > 0 && endMs > startMs)
        {
            return AppendReplayTimeRange(
                url,
                startMs.ToString(CultureInfo.InvariantCulture),
                endMs.ToString(CultureInfo.InvariantCulture));
        }
        return Safe(url).Trim();
    }

    /// <summary>
    /// Unlike the single-url form, an invalid range gives an empty list, not the urls unchanged.
    /// Blank results are skipped and case-insensitive duplicates are dropped, keeping the order in
    /// which urls were first seen.
    /// </summary>
    public static List<string> AppendCctvReplayTimeRanges(IEnumerable<string>? urls, long startMs, long endMs)
    {
        var result = new List<string>();
        if (urls is null || startMs <= 0 || endMs <= startMs)
        {
            return result;
        }

        foreach (var url in urls)
        {
            var value = AppendCctvReplayTimeRange(url, startMs, endMs);
            if (value.Length > 0 && !result.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                result.Add(value);
            }
        }
        return result;
    }

    /// <summary>
    /// Takes the text between the first '(' and the last ')', so parentheses inside the payload
    /// survive. Example: "cb({"a":(1)});" becomes {"a":(1)}. Text without such a pair is returned
    /// trimmed.
    /// </summary>
    public static string StripJsonp(string text)
    {
        var value = Safe(text).Trim();
        var start = value.IndexOf('(');
        var end = value.LastIndexOf(')');
        return start >= 0 && end > start ? value[(start + 1)..end].Trim() : value;
    }

    public static DateTime? ParseCctvDateTime(string value)
    {
        var text = Safe(value).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        var digitsOnly = text.All(static ch => ch is >= '0' and <= '9');
        // The text counts as a compact local date-time only when it is all digits, 12 or 14 long,
        // and its first four digits make a year from 1900 to 2999. Any other all-digit text is
        // taken as a Unix time.
        var looksLikeCompactDateTime = digitsOnly &&
                                       (text.Length == 12 || text.Length == 14) &&
                                       int.TryParse(text[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year) &&
                                       year >= 1900 &&
                                       year <= 2999;
        if (digitsOnly && !looksLikeCompactDateTime)
        {
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var rawNumber))
            {
                return null;
            }

            try
            {
                // Values of 100000000000 or more are taken as milliseconds, and smaller ones as
                // seconds. Example: 1700000000 becomes 1700000000000. Checked overflow and an
                // out-of-range timestamp both land in the catch and give null. The result is
                // converted to the machine's local time.
                var milliseconds = rawNumber >= 100000000000L ? rawNumber : checked(rawNumber * 1000L);
                return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
            }
            catch
            {
                return null;
            }
        }

        // Compact digits are tried only against the format for their length. A compact string with
        // an impossible month or day therefore returns null rather than being read as a timestamp.
        // Non-digit text accepts dashed dates with or without seconds.
        var formats = digitsOnly
            ? new[] { text.Length == 12 ? "yyyyMMddHHmm" : "yyyyMMddHHmmss" }
            : new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return parsed;
            }
        }
        return null;
    }

    /// <summary>
    /// A plain number is read as seconds. Colon-separated parts are folded in base 60, so "1:02:03"
    /// gives (1*60+2)*60+3 = 3723 s, which is 3723000 ms. Negative parts are clamped to 0. An empty
    /// or unparsable part, such as the one in "1::", throws inside the try and yields 0.
    /// </summary>
    public static long ParseLengthMillis(string value)
    {
        var text = Safe(value).Trim();
        if (text.Length == 0)
        {
            return 0;
        }
        try
        {
            if (!text.Contains(':', StringComparison.Ordinal))
            {
                return Math.Max(0L, long.Parse(text, CultureInfo.InvariantCulture) * 1000L);
            }
            var total = 0L;
            foreach (var part in text.Split(':'))
            {
                total = total * 60 + Math.Max(0L, long.Parse(part.Trim(), CultureInfo.InvariantCulture));
            }
            return total * 1000L;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Clamps the end to 60000 ms before nowMs. Returns -1 when the range is invalid or the clamped
    /// end isn't after start. Example: start 1000000, end 5000000 and now 3000000 give min(5000000,
    /// 2940000) = 2940000.
    /// </summary>
    public static long ReplayPlaybackEndMs(long startMs, long endMs, long nowMs)
    {
        if (startMs <= 0 || endMs <= startMs)
        {
            return -1;
        }
        var safeEnd = Math.Min(endMs, Math.Max(0L, nowMs) - 60_000L);
        return safeEnd > startMs ? safeEnd : -1;
    }

    /// <summary>
    /// With no page url, a replay id starting with "cctv" builds a live-page url from the id, and
    /// any other id gives "". A live-page url gets an "m/" segment, with a slash inserted first if
    /// needed, unless it already ends in "/m/". The time range is then appended only when both ends
    /// are non-blank.
    /// </summary>
    public static string ReplayPageUrl(string replayChannelId, string pageUrl, string startAbs, string endAbs)
    {
        var page = Safe(pageUrl).Trim();
        var replayId = Safe(replayChannelId).Trim();
        if (page.Length == 0 && replayId.StartsWith("cctv", StringComparison.Ordinal))
        {
            page = "https://tv.cctv.com/live/" + replayId + "/";
        }
        if (page.Length == 0)
        {
            return "";
        }

        var normalized = page;
        if (normalized.StartsWith("https://tv.cctv.com/live/", StringComparison.Ordinal) &&
            !normalized.EndsWith("/m/", StringComparison.Ordinal))
        {
            if (!normalized.EndsWith('/'))
            {
                normalized += "/";
            }
            normalized += "m/";
        }

        var start = Safe(startAbs).Trim();
        var end = Safe(endAbs).Trim();
        return start.Length != 0 && end.Length != 0
            ? AppendReplayTimeRange(normalized, start, end)
            : normalized;
    }

    /// <summary>
    /// Matching is by prefix, so order matters. 5+, 4K and 8K are checked before 5, 4 and 8, and
    /// the CCTV1 test excludes 10 to 17 so that "CCTV13" doesn't map to "cctv1". Text after the
    /// number is ignored: "CCTV-13 HD" normalizes to "CCTV13HD" and gives "cctv13".
    /// </summary>
    private static string CctvReplayChannelId(string value)
    {
        var normalized = NormalizeCctvName(value);
        if (normalized.Length == 0 || !normalized.StartsWith("CCTV", StringComparison.Ordinal))
        {
            return "";
        }
        if (normalized.StartsWith("CCTV5+", StringComparison.Ordinal)) return "cctv5plus";
        if (normalized.StartsWith("CCTV4K", StringComparison.Ordinal)) return "cctv4k";
        if (normalized.StartsWith("CCTV8K", StringComparison.Ordinal)) return "cctv8k";
        if (normalized.StartsWith("CCTV1", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV10", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV11", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV12", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV13", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV14", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV15", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV16", StringComparison.Ordinal) &&
            !normalized.StartsWith("CCTV17", StringComparison.Ordinal)) return "cctv1";
        if (normalized.StartsWith("CCTV2", StringComparison.Ordinal)) return "cctv2";
        if (normalized.StartsWith("CCTV3", StringComparison.Ordinal)) return "cctv3";
        if (normalized.StartsWith("CCTV4", StringComparison.Ordinal)) return "cctv4";
        if (normalized.StartsWith("CCTV5", StringComparison.Ordinal)) return "cctv5";
        if (normalized.StartsWith("CCTV6", StringComparison.Ordinal)) return "cctv6";
        if (normalized.StartsWith("CCTV7", StringComparison.Ordinal)) return "cctv7";
        if (normalized.StartsWith("CCTV8", StringComparison.Ordinal)) return "cctv8";
        if (normalized.StartsWith("CCTV9", StringComparison.Ordinal)) return "cctvjilu";
        if (normalized.StartsWith("CCTV10", StringComparison.Ordinal)) return "cctv10";
        if (normalized.StartsWith("CCTV11", StringComparison.Ordinal)) return "cctv11";
        if (normalized.StartsWith("CCTV12", StringComparison.Ordinal)) return "cctv12";
        if (normalized.StartsWith("CCTV13", StringComparison.Ordinal)) return "cctv13";
        if (normalized.StartsWith("CCTV14", StringComparison.Ordinal)) return "cctvchild";
        if (normalized.StartsWith("CCTV15", StringComparison.Ordinal)) return "cctv15";
        if (normalized.StartsWith("CCTV16", StringComparison.Ordinal)) return "cctv16";
        if (normalized.StartsWith("CCTV17", StringComparison.Ordinal)) return "cctv17";
        return "";
    }

    /// <summary>
    /// The full-width plus becomes an ASCII '+' before upper-casing, and whitespace, '-', '_' and
    /// '.' are removed. Example: "cctv-5 ＋" becomes "CCTV5+".
    /// </summary>
    private static string NormalizeCctvName(string value)
    {
        return new string(Safe(value)
            .Trim()
            .Replace('＋', '+')
            .ToUpperInvariant()
            .Where(ch => !char.IsWhiteSpace(ch) && ch != '-' && ch != '_' && ch != '.')
            .ToArray());
    }

    /// <summary>
    /// Removes every '&amp;'-separated part starting with name= (case-insensitive) and keeps the
    /// other parts in order. If no part remains, the '?' is removed too. Only text after the first
    /// '?' is examined.
    /// </summary>
    private static string RemoveQueryParameter(string url, string name)
    {
        var value = Safe(url);
        var key = name + "=";
        var queryStart = value.IndexOf('?');
        if (queryStart < 0 || value.IndexOf(key, queryStart + 1, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return value;
        }
        var prefix = value[..queryStart];
        var query = value[(queryStart + 1)..];
        var retained = string.Join("&", query
            .Split('&')
            .Where(part => !part.StartsWith(key, StringComparison.OrdinalIgnoreCase)));
        return retained.Length == 0 ? prefix : prefix + "?" + retained;
    }

    private static string Safe(string? value) => value ?? "";
}
