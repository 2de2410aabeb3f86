/*
 * Flattens a LiveCatalog into a JSON element where lines and channels are stored once in pools and
 * referenced by integer index, and rebuilds the catalog from that form. Encode gives each line and
 * channel an index when it is first met, so objects shared between categories, areas and the full
 * list become shared indexes. Decode requires format 2 and checks every line URL against the given
 * source ids. It then rebuilds lines, channels, categories and areas in that order, so each index
 * points at an object that is already built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// 源刷新解析器与 WinForms 界面的桥接格式。
/// 只存储直播源数据本身，不包含用户收藏或偏好。
/// </summary>
internal static class OnlineTvPreparedCatalog
{
    /// <summary>
    /// On decode, a line is accepted only if its URL passes the catalog-reference check and matches
    /// a trusted prefix, and its Headers are not null.
    /// </summary>
    internal sealed record Line(
        string Label,
        string Url,
        string Source,
        LiveRequestHeaders Headers,
        string Group,
        string Tvg);

    internal sealed record Channel(
        string Name,
        string[] Lookup,
        int[] Lines,
        bool Radio,
        string Id,
        string Page);

    internal sealed record Category(
        string Name,
        string Subtitle,
        int[] Channels,
        bool Local,
        bool Radio);

    internal sealed record Area(string Name, int[] Channels);

    /// <summary>
    /// Format must be 2. Lines and Channels are the pools, Channel.Lines indexes into Lines, and
    /// Categories, Areas and All index into Channels.
    /// </summary>
    internal sealed record Data(
        int Format,
        Line[] Lines,
        Channel[] Channels,
        Category[] Categories,
        Area[] Areas,
        int[] All,
        int Enabled,
        int Loaded);

    internal static JsonElement Encode(LiveCatalog catalog)
    {
        var lines = new List<Line>();
        var channels = new List<Channel>();
        var lineIds = new Dictionary<LiveLine, int>();
        // Lines use the default comparer for LiveLine, but channels match only the same instance,
        // so two equal but separate channels get separate indexes.
        var channelIds = new Dictionary<LiveChannel, int>(ReferenceEqualityComparer.Instance);

        int LineId(LiveLine line)
        {
            if (lineIds.TryGetValue(line, out var existing))
            {
                return existing;
            }

            // The index is the pool count before the add, so it equals the list position: the
            // first new line gets 0, the next gets 1.
            var id = lines.Count;
            lineIds.Add(line, id);
            lines.Add(new Line(
                line.Label,
                line.Url,
                line.SourceName,
                line.Headers,
                line.GroupTitle,
                line.TvgId));
            return id;
        }

        int ChannelId(LiveChannel channel)
        {
            if (channelIds.TryGetValue(channel, out var existing))
            {
                return existing;
            }

            var id = channels.Count;
            channelIds.Add(channel, id);
            channels.Add(new Channel(
                channel.Name,
                channel.LookupNames.ToArray(),
                channel.Lines.Select(LineId).ToArray(),
                channel.IsRadio,
                channel.LiveChannelId,
                channel.PageUrl));
            return id;
        }

        // Categories are walked first, then areas, then All, so channel indexes follow first
        // appearance in that order.
        var categories = catalog.Categories.Select(c => new Category(
            c.Name,
            c.Subtitle,
            c.Channels.Select(ChannelId).ToArray(),
            c.IsLocalRoot,
            c.IsRadioRoot)).ToArray();
        var areas = catalog.LocalAreas.Select(a => new Area(
            a.Name,
            a.Channels.Select(ChannelId).ToArray())).ToArray();
        var all = catalog.AllChannels.Select(ChannelId).ToArray();

        return JsonSerializer.SerializeToElement(new Data(
            2,
            lines.ToArray(),
            channels.ToArray(),
            categories,
            areas,
            all,
            catalog.EnabledSourceCount,
            catalog.LoadedSourceCount));
    }

    internal static LiveCatalog Decode(JsonElement element, IReadOnlyCollection<string> sourceIds)
    {
        var data = JsonSerializer.Deserialize<Data>(element)
            ?? throw new InvalidDataException();
        if (data.Format != 2)
        {
            throw new InvalidDataException();
        }

        // The trailing slash keeps id "1" from matching a URL under "/12/". The comparison is
        // ordinal.
        var trustedPrefixes = sourceIds
            .Select(id => HaoZhuiApiClient.BaseUrl + "/api/live/line/" + id + "/")
            .ToArray();
        var lines = data.Lines.Select(l =>
        {
            if (!HaoZhuiApiClient.TryLiveCatalogReference(l.Url, out _) ||
                !trustedPrefixes.Any(p => l.Url.StartsWith(p, StringComparison.Ordinal)) ||
                l.Headers is null)
            {
                // One bad line rejects the whole payload.
                throw new InvalidDataException();
            }

            return new LiveLine(
                l.Label,
                l.Url,
                l.Source,
                l.Headers,
                l.Group,
                l.Tvg);
        }).ToArray();
        // An index outside a pool throws IndexOutOfRangeException from array access, not
        // InvalidDataException.
        var channels = data.Channels.Select(c => new LiveChannel(
            c.Name,
            c.Lookup,
            c.Lines.Select(i => lines[i]).ToArray(),
            c.Radio,
            c.Id,
            c.Page)).ToArray();
        var categories = data.Categories.Select(c => new LiveCategory(
            c.Name,
            c.Subtitle,
            c.Channels.Select(i => channels[i]).ToArray(),
            c.Local,
            c.Radio)).ToArray();
        var areas = data.Areas.Select(a => new LiveLocalArea(
            a.Name,
            a.Channels.Select(i => channels[i]).ToArray())).ToArray();

        return new LiveCatalog(
            categories,
            areas,
            data.All.Select(i => channels[i]).ToArray(),
            data.Enabled,
            data.Loaded);
    }
}
