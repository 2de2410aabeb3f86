/*
 * Builds the TV tab's list rows and channel search results from a LiveCatalog. Search text and
 * channel names are reduced to keys by SearchKey. Each catalog's keyed channel list is built on
 * first search, cached in a ConditionalWeakTable for as long as that catalog instance lives, and
 * reused for later searches on it. The row builders return either a single message row or one row
 * per category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenlaBex;

public static class TvTabPresentation
{
    public const string LoadingText = "正在读取直播配置，请稍候……";
    private static readonly ConditionalWeakTable<LiveCatalog, SearchEntry[]> SearchIndexes = new();

    /// <summary>
    /// NFKC folds full-width and compatibility forms, and upper-casing makes matching
    /// case-insensitive. Only letters, digits and '+' are kept, so "ｃｃｔｖ-5+" becomes "CCTV5+".
    /// </summary>
    public static string SearchKey(string? text)
    {
        return new string((text ?? "")
            .Normalize(System.Text.NormalizationForm.FormKC)
            .ToUpperInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c == '+')
            .ToArray());
    }

    public static IReadOnlyList<LiveChannel> SearchChannels(LiveCatalog catalog, string? keyword)
    {
        var key = SearchKey(keyword);
        if (key.Length == 0)
        {
            return [];
        }
        // Radio channels are excluded and duplicates removed before indexing. A channel matches
        // when the key is a substring of any of its keyed names, and results keep catalog order.
        return SearchIndexes
            .GetValue(catalog, static c => c.AllChannels
                .Where(static channel => !channel.IsRadio)
                .Distinct()
                .Select(static channel => new SearchEntry(channel, channel
                    .LookupNames
                    .Append(channel.Name)
                    .Select(static name => SearchKey(name))
                    .Distinct()
                    .ToArray()))
                .ToArray())
            .Where(item => item.Keys.Any(name => name.Contains(key, StringComparison.Ordinal)))
            .Select(static item => item.Channel)
            .ToArray();
    }

    public static IReadOnlyList<HaokanListItem> LoadingItems()
    {
        return
        [
            new HaokanListItem(LoadingText, null, null, null, null, "")
        ];
    }

    public static IReadOnlyList<HaokanListItem> ConfigurationItems(
        LiveCatalog? catalog,
        LiveConfigurationProgress progress,
        bool canRead)
    {
        // Categories are shown only when reading is allowed and the catalog has channels.
        // Otherwise one message row is shown, and it carries the progress detail while
        // configuration is still incomplete.
        if (canRead && catalog?.AllChannels.Count > 0)
        {
            return CategoryItems(catalog);
        }
        var message = !canRead
            ? "请检查登录和会员状态，恢复后将自动准备直播配置。"
            : progress.Complete
                ? "直播配置已更新，暂无可用频道。"
                : progress.Detail;
        return [new HaokanListItem(message, null, null, null, null, "")];
    }

    public static IReadOnlyList<HaokanListItem> CategoryItems(LiveCatalog catalog)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        return catalog.Categories.Select(category =>
        {
            // The local and radio roots show region and station counts instead of their own
            // channel counts.
            var details = category.IsLocalRoot
                ? "，" + catalog.LocalAreas.Count + " 个地区"
                : category.IsRadioRoot
                    ? "，" + RadioStationCatalog.Count + " 个电台"
                    : "，" + category.Channels.Count + " 个频道";
            return new HaokanListItem(category.DisplayText + details, Category: category);
        }).ToList();
    }

    private sealed record SearchEntry(LiveChannel Channel, string[] Keys);
}
