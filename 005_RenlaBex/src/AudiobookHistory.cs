/*
 * Tracks per-chapter listening progress for album-based audiobook sources as a JSON object in
 * EpisodeProgressJson, mapping chapter ids to positionMs, durationMs and updatedAt. Progress
 * parses that object and folds in the row's own position for its current chapter, and Seed,
 * MergeProgress and Resume all build on it. Entries merge by updatedAt, with the newer or equal
 * entry winning. Album rows are matched by a key of the form album|source|id, which
 * CanonicalAlbumKey builds from the music context and FindResume builds from song metadata.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex;

/// <summary>有声书来源按专辑汇总各章节的播放进度。</summary>
public static class AudiobookHistory
{
    public static bool Supports(string source) => source is "fanqie" or "xmla" or "qt" or "tuu" or "lanren";
    private static string First(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    private static JsonObject Object(string json)
    {
        // Malformed or non-object JSON yields an empty object instead of an exception.
        try { return JsonNode.Parse(json ?? "") as JsonObject ?? []; }
        catch (JsonException) { return []; }
    }

    private static string Text(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static long Number(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<long>(out var n) ? Math.Max(0, n) : 0;

    /// <summary>章节搜索/播放必带专辑归属；缺失时不确认来源。</summary>
    public static string CanonicalAlbumKey(PlayHistoryItem item)
    {
        var src = PlayHistoryHelper.ListenSource(item);
        if (!Supports(src)) return "";
        var context = Object(item.MusicContextJson);
        var album = context["album"] as JsonObject;
        if (album is not null)
        {
            var owner = Text(album["source"]);
            // An album that names a different source is not trusted, so no key is returned.
            if (owner is { Length: > 0 } && owner != src) return "";
        }
        var aid = First(Text(album?["id"]), Text(album?["mid"]));
        // Without an album id, the results are searched for the current track. The match is by id
        // or mid when the detail URL gives an identity, otherwise by exact play URL, and the first
        // match supplies albumId or albumMid.
        if (aid.Length == 0 && context["results"] is JsonArray results)
        {
            var current = PlayHistoryHelper.MusicIdentity(item.DetailUrl);
            foreach (var row in results.OfType<JsonObject>())
            {
                if (Text(row["source"]).Length == 0 || Text(row["source"]) == src)
                    if (current.Length > 0
                        ? (Text(row["id"]) == current || Text(row["mid"]) == current)
                        : item.PlayUrl.Length > 0 && Text(row["url"]) == item.PlayUrl)
                    {
                        aid = First(Text(row["albumId"]), Text(row["albumMid"]));
                        break;
                    }
            }
        }
        return aid.Length == 0 ? "" : "album|" + src + "|" + aid;
    }

    public static string Chapter(string? id, string? mid, string? url)
    {
        var direct = First(id, mid);
        if (direct.Length > 0) return direct;
        // Without an id or mid, this falls back to the item_id query parameter; e.g.
        // "...?a=1&item_id=x%20y" gives "x y". A URL with no '?' is scanned whole.
        foreach (var pair in (url ?? "").Split('?', 2)[^1].Split('&'))
            if (pair.StartsWith("item_id=", StringComparison.Ordinal)) return Uri.UnescapeDataString(pair[8..]);
        return "";
    }

    private static void PutNewer(JsonObject target, string key, JsonObject value)
    {
        // Ties go to the new value. The clone is needed because a JsonNode already attached to one
        // parent cannot be added to another.
        if (target[key] is not JsonObject old || Number(value["updatedAt"]) >= Number(old["updatedAt"]))
            target[key] = value.DeepClone();
    }

    private static JsonObject Progress(PlayHistoryItem item)
    {
        var record = Object(item.EpisodeProgressJson);
        if (!Supports(PlayHistoryHelper.ListenSource(item)) ||
            !PlayHistoryHelper.ListenIdentity(item).StartsWith("album|", StringComparison.Ordinal)) return record;
        var chapter = Chapter(PlayHistoryHelper.MusicIdentity(item.DetailUrl), "", item.PlayUrl);
        // Only a chapter with some position or duration is written, so a fresh row with both at
        // zero adds no entry.
        if (chapter.Length > 0 && (item.PositionMs > 0 || item.DurationMs > 0))
            PutNewer(record, chapter, new JsonObject { ["positionMs"] = Math.Max(0, item.PositionMs),
                ["durationMs"] = Math.Max(0, item.DurationMs), ["updatedAt"] = Math.Max(0, item.UpdatedAt) });
        return record;
    }

    public static PlayHistoryItem Seed(PlayHistoryItem item) =>
        Supports(PlayHistoryHelper.ListenSource(item))
            ? item with { EpisodeProgressJson = Progress(item).ToJsonString() } : item;

    /// <summary>Save 会重读旧行；把其中只由同会话播放器写入的章节与新行合并。</summary>
    public static string MergeProgress(PlayHistoryItem old, PlayHistoryItem incoming)
    {
        var record = Progress(old);
        // E.g. an old chapter with updatedAt 100 and an incoming one with 90 keeps the old entry.
        // Incoming entries that are not objects are skipped.
        foreach (var pair in Progress(incoming)) if (pair.Value is JsonObject value) PutNewer(record, pair.Key, value);
        return record.ToJsonString();
    }

    public static long Resume(PlayHistoryItem item, MusicSong song)
    {
        if (!Supports(song.Source) || PlayHistoryHelper.ListenSource(item) != song.Source) return 0;
        return Progress(item)[Chapter(song.Id, song.Mid, song.Url)] is JsonObject p
            ? PlayHistoryHelper.ResumePositionMs(Number(p["positionMs"]), Number(p["durationMs"])) : 0;
    }

    public static long FindResume(IEnumerable<PlayHistoryItem> history, MusicSong song, MusicSong? album)
    {
        if (!Supports(song.Source)) return 0;
        // Uses the first non-blank of the album's id and mid, the song's album id and mid, then
        // the album or song name.
        var id = First(album?.Id, album?.Mid, song.AlbumId, song.AlbumMid, album?.Name, song.Album);
        if (id.Length == 0) return 0;
        var key = "album|" + song.Source + "|" + id;
        var row = history.FirstOrDefault(row => PlayHistoryHelper.ListenIdentity(row) == key);
        return row is null ? 0 : Resume(row, song);
    }
}
