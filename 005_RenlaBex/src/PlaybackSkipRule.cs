using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// One intro/outro skip rule. OpeningMs is where the opening ends, EndingMs how long the ending
/// lasts, counted back from the end; 0 means no skip on that side. A rule targets a detail link,
/// a title key, or both.
/// </summary>
public sealed record PlaybackSkipRule
{
    public string DetailUrl { get; init; } = "";
    public string TitleKey { get; init; } = "";
    public string TitleContains { get; init; } = "";
    public int OpeningMs { get; init; }
    public int EndingMs { get; init; }
    public long UpdatedAt { get; init; }
}

public static class PlaybackSkipRuleConfig
{
    /// <summary>
    /// Reads the server's rule list: an object with "rules" (also under "data") or a bare array.
    /// Keys may be camelCase or snake_case; times may be given in seconds (openingSec) or
    /// milliseconds (openingMs). "enabled": false gives no rules, and so does unreadable text.
    /// Rules that name neither a link nor a title are dropped.
    /// </summary>
    public static IReadOnlyList<PlaybackSkipRule> ParseRules(string json)
    {
        List<PlaybackSkipRule> rules = [];
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                root = data;
            }
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)
            {
                return rules;
            }
            var list = root.ValueKind == JsonValueKind.Array ? root
                : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("rules", out var inner) ? inner : default;
            if (list.ValueKind != JsonValueKind.Array) return rules;
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var detailUrl = Text(item, "detailUrl", "detail_url");
                var title = Text(item, "titleContains", "title_contains");
                if (title.Length == 0) title = Text(item, "videoTitle", "video_title");
                var titleKey = Text(item, "titleKey", "title_key");
                if (titleKey.Length == 0) titleKey = TitleKey(title);
                if (detailUrl.Length == 0 && titleKey.Length == 0) continue;
                rules.Add(new PlaybackSkipRule
                {
                    DetailUrl = detailUrl,
                    TitleContains = title,
                    TitleKey = titleKey,
                    OpeningMs = Milliseconds(item, "opening"),
                    EndingMs = Milliseconds(item, "ending"),
                    UpdatedAt = (long)(Number(item, "updatedAt", "updated_at") ?? 0)
                });
            }
        }
        catch (JsonException)
        {
        }
        return rules;
    }

    /// <summary>
    /// A rule for the exact detail link wins; otherwise the newest rule with the same title key,
    /// so one show listed by several sites shares its rule. Null when nothing matches.
    /// </summary>
    public static PlaybackSkipRule? FindBestRule(IEnumerable<PlaybackSkipRule> rules, string? detailUrl, string? videoTitle)
    {
        var url = (detailUrl ?? "").Trim();
        var key = TitleKey(videoTitle ?? "");
        var candidates = rules.Where(rule => url.Length > 0 && string.Equals(rule.DetailUrl.Trim(), url, StringComparison.Ordinal)).ToList();
        if (candidates.Count == 0) candidates = rules.Where(rule => key.Length > 0 && KeyOf(rule) == key).ToList();
        return candidates.OrderByDescending(rule => rule.UpdatedAt).FirstOrDefault();
    }

    /// <summary>
    /// Drops the " - source - status" suffix that resource sites append, then all spaces and
    /// punctuation (full-width included), so "庆余年 第二季！" gives "庆余年第二季".
    /// </summary>
    public static string TitleKey(string? title)
    {
        var value = Regex.Replace(title ?? "", @"\s+-\s+[^-]+\s+-\s+[^-]+$", "");
        return new string(value.Where(c => !char.IsWhiteSpace(c) && !char.IsPunctuation(c)).ToArray());
    }

    /// <summary>
    /// Two rules target the same show when they share a detail link or a title key.
    /// </summary>
    public static bool SameRuleTarget(PlaybackSkipRule left, PlaybackSkipRule right)
    {
        var leftUrl = left.DetailUrl.Trim();
        var leftKey = KeyOf(left);
        return (leftUrl.Length > 0 && string.Equals(leftUrl, right.DetailUrl.Trim(), StringComparison.Ordinal))
            || (leftKey.Length > 0 && leftKey == KeyOf(right));
    }

    /// <summary>
    /// Names where a detail link comes from: the platform its "source" parameter names, "三方资源站"
    /// for other web or resource-site links, and "当前来源" when the link says nothing.
    /// </summary>
    public static string SourceName(string? detailUrl)
    {
        if (!Uri.TryCreate((detailUrl ?? "").Trim(), UriKind.Absolute, out var uri)) return "当前来源";
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var part = pair.Split('=', 2);
            if (part.Length == 2 && part[0] == "source")
            {
                var source = Uri.UnescapeDataString(part[1]).Trim().ToLowerInvariant();
                if (HHKanClient.IsOfficialVideoSource(source)) return HHKanClient.VideoSearchSourceLabel(source);
            }
        }
        return uri.Scheme is "http" or "https" or "hzres" ? "三方资源站" : "当前来源";
    }

    private static string KeyOf(PlaybackSkipRule rule) => rule.TitleKey.Length > 0 ? TitleKey(rule.TitleKey) : TitleKey(rule.TitleContains);

    private static string Text(JsonElement item, params string[] names)
    {
        foreach (var name in names)
        {
            if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String) return value.GetString()!.Trim();
        }
        return "";
    }

    private static double? Number(JsonElement item, params string[] names)
    {
        foreach (var name in names)
        {
            if (!item.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
            if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        return null;
    }

    private static int Milliseconds(JsonElement item, string side)
    {
        // Milliseconds win over seconds when a rule carries both.
        var milliseconds = Number(item, side + "Ms", side + "_ms")
            ?? Number(item, side + "Sec", side + "_sec") * 1000
            ?? 0;
        return (int)Math.Max(0, Math.Min(int.MaxValue, Math.Round(milliseconds)));
    }
}
