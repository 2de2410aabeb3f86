/*
 * Decides which sources and listing kinds offer a latest-songs page and validates such a page's
 * JSON before passing it to the song parser. Parse requires the reply to echo the request's
 * source, kind, id, page and page size with the latestWorks flag true. It then compares the parsed
 * song count with the raw array and, when a total is given, with the expected size of that page.
 */
using System.Text.Json;
using System.Collections.Generic;

namespace RenlaBex;

public static class MusicLatestWorks
{
    /// <summary>
    /// Only the songs section qualifies: artist listings for three normalized sources and user
    /// listings for two others.
    /// </summary>
    public static bool Supports(string? source, string kind, string section) =>
        section == "songs" && ((kind == "artist" && MusicClient.NormalizeMusicSource(source) is "wyy" or "qq" or "kg")
            || (kind == "user" && MusicClient.NormalizeMusicSource(source) is "xmla" or "qmkg"));

    public static IReadOnlyList<MusicSong> Parse(string text, string? source,
        string kind, string id, int page, int size)
    {
        using JsonDocument document = JsonDocument.Parse(text);
        JsonElement root = document.RootElement;
        // Missing or wrongly typed fields read as an empty string or -1, which fail the equality
        // checks below.
        string Str(string key) => root.TryGetProperty(key, out JsonElement value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        int Num(string key) => root.TryGetProperty(key, out JsonElement value)
            && value.TryGetInt32(out int number) ? number : -1;
        if (!Supports(source, kind, "songs") || !root.TryGetProperty("latestWorks", out JsonElement flag)
            || flag.ValueKind != JsonValueKind.True || Str("order") != "latest"
            || Str("source") != MusicClient.NormalizeMusicSource(source) || Str("kind") != kind
            || Str("section") != "songs" || Str("id") != id || Num("page") != page || Num("pagesize") != size
            || !root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array
            || data.GetArrayLength() > size)
            throw new InvalidOperationException("最新作品返回的身份或页码不正确，请重试。");
        // Songs are parsed from the whole text again, separately from the document checked above.
        IReadOnlyList<MusicSong> songs = MusicClient.ParseMusicSongs(text, source, "song");
        int total = Num("total");
        // Example: size 20, page 3 and total 45 expect min(20, 45-40) = 5 songs, and a page past
        // the end expects 0; a negative total skips this check.
        if (songs.Count != data.GetArrayLength() || (total >= 0 && songs.Count != Math.Min(size, Math.Max(0, total - (page - 1) * size))))
            throw new InvalidOperationException("最新作品目录不完整，请重试。");
        return songs;
    }
}
