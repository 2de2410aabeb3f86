/*
 * Pulls the first http or https URL out of pasted share text and turns it into a Target of source,
 * kind and id for a fixed set of music hosts. Parse normalizes the URL and tries each host branch
 * in turn. Each branch takes the id from a query or fragment parameter (Value) or from the path
 * text after a marker (Segment). Every id goes through Make, which returns null for ids it
 * rejects, so Parse returns null for unknown hosts, unmatched paths or bad ids. Item turns a
 * Target into a non-playable placeholder MusicSong.
 */
using System.Text.RegularExpressions;

namespace RenlaBex;

public static class MusicShareLinks
{
    public static string FirstUrl(string input)
    {
        var match = Regex.Match(input ?? "", @"https?://\S+", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.TrimEnd('"', '\'', '<', '>', '[', ']', '(', ')', '{', '}', '，', '。', '；', '！', '、', '》', '】') : "";
    }
    public static Target? Parse(string input)
    {
        // "&amp;" is unescaped so HTML-escaped separators still split. "/#/" is collapsed so a
        // hash-routed ".../#/song?id=5" becomes ".../song?id=5" and its query becomes visible. An
        // empty URL fails TryCreate.
        if (!Uri.TryCreate(FirstUrl(input).Replace("&amp;", "&").Replace("/#/", "/"), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) return null;
        // lowerPath serves the case-insensitive Contains checks, while Segment reads the original
        // path so extracted ids keep their case.
        var host = uri.Host.ToLowerInvariant(); var path = Uri.UnescapeDataString(uri.AbsolutePath); var lowerPath = path.ToLowerInvariant();
        // Matches the root or any subdomain: "m.y.qq.com" passes for "y.qq.com", but "xy.qq.com"
        // does not, because of the leading dot.
        bool Host(string root) => host == root || host.EndsWith("." + root, StringComparison.Ordinal);
        string Value(params string[] names)
        {
            // The query is searched before the fragment, and names earlier in the list win. Only
            // the part after '?' in the fragment is searched. Parts with no name or no '=' are
            // skipped, and only the first non-empty value is returned.
            var fragment = uri.Fragment.TrimStart('#'); var question = fragment.IndexOf('?'); if (question >= 0) fragment = fragment[(question + 1)..];
            foreach (var values in new[] { uri.Query.TrimStart('?'), fragment })
                foreach (var nameItem in names)
                    foreach (var part in values.Split('&', ';'))
                    {
                        var eq = part.IndexOf('='); if (eq > 0 && Decode(part[..eq]).Equals(nameItem, StringComparison.OrdinalIgnoreCase)) { var value = Decode(part[(eq + 1)..]).Trim(); if (value.Length > 0) return value; }
                    }
            return "";
        }
        string Segment(string marker)
        {
            var index = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            // Takes the text after the first match of marker up to the next '/'. For example
            // "/n/ryqq/songDetail/ABC/x" with "/songDetail/" gives "ABC".
            return index >= 0 ? path[(index + marker.Length)..].Split('/')[0] : "";
        }

        if (Host("music.163.com"))
        {
            // The id for every kind except playlist and user comes from the id or songId
            // parameter.
            var songId = Value("id", "songId");
            if (Regex.IsMatch(lowerPath, @"\A/(?:m/)?user(?:/home)?/?\z")) return Make("wyy", "user", Value("id", "uid", "userId"));
            // The first marker found as "/"+marker in the path decides the kind, so list order
            // matters.
            foreach (var item in new[] { ("djradio", "radio"), ("radio", "radio"), ("playlist", "playlist"), ("album", "album"), ("artist", "artist"), ("mv", "mv"), ("song", "song") })
                if (lowerPath.Contains("/" + item.Item1)) return Make("wyy", item.Item2, item.Item2 == "playlist" ? Value("id", "playlistId") : songId);
        }
        if (Host("y.qq.com"))
        {
            foreach (var item in new[] { ("songDetail", "song"), ("playlist", "playlist"), ("albumDetail", "album"), ("singer", "artist"), ("profile", "user"), ("mv", "mv") })
                if (Segment("/" + item.Item1 + "/") is { Length: > 0 } value) return Make("qq", item.Item2, value);
            if (lowerPath.Contains("/details/taoge") || lowerPath.Contains("/detail/taoge")) return Make("qq", "playlist", Value("id"));
            if (lowerPath.Contains("/details/album")) return Make("qq", "album", Value("albummid", "id"));
            if (lowerPath.Contains("/details/song")) return Make("qq", "song", Value("songmid", "mid", "id"));
            if (lowerPath.Contains("/details/mv")) return Make("qq", "mv", Value("vid", "id"));
            if (lowerPath.Contains("/portal/profile")) return Make("qq", "user", Value("uin", "id"));
        }
        if (Host("kugou.com"))
        {
            // A hash parameter counts as a song ahead of any path.
            if (Value("hash") is { Length: > 0 } hash) return Make("kg", "song", hash);
            var album = Segment("/album/info/");
            if (album.Length == 0) album = Value("album_id", "albumid");
            if (lowerPath.Contains("album") && album.Length > 0) return Make("kg", "album", album);
            var playlist = Segment("/songlist/");
            if (playlist.Length == 0) playlist = Value("global_collection_id", "global_specialid", "specialid");
            if (playlist.Length == 0 && lowerPath.Contains("playlist")) playlist = Value("id");
            if (playlist.Length > 0) return Make("kg", "playlist", playlist);
            // "/mv/abc.html" gives "abc".
            var mv = Segment("/mv/"); if (mv.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) mv = mv[..^5]; if (mv.Length > 0) return Make("kg", "mv", mv);
        }
        if (Host("kuwo.cn"))
        {
            foreach (var item in new[] { ("playlist_detail", "playlist"), ("album_detail", "album"), ("mvplay", "mv") })
                if (Segment("/" + item.Item1 + "/") is { Length: > 0 } value) return Make("kw", item.Item2, value);
        }
        if (Host("ximalaya.com"))
        {
            if ((Segment("/album/") is { Length: > 0 } value) || (value = Segment("/albumnew/")).Length > 0) return Make("xmla", "album", value);
        }
        if (Host("migu.cn"))
        {
            foreach (var kind in new[] { "playlist", "album" })
            {
                // The kind-specific or id parameter is tried before the path segment. The path
                // must still contain the kind.
                var value = Value(kind + "Id", "id"); if (value.Length == 0) value = Segment("/" + kind + "/");
                if (lowerPath.Contains(kind) && value.Length > 0) return Make("mg", kind, value);
            }
        }
        if (Host("music.douyin.com"))
        {
            foreach (var kind in new[] { "playlist", "album", "track" })
                if (lowerPath.Contains("/share/" + kind)) return Make("qishui", kind == "track" ? "song" : kind, Value(kind + "_id"));
        }
        // A qtfm URL without "/channels/" gives an empty id, which Make rejects.
        if (Host("qtfm.cn")) return Make("qt", "album", Segment("/channels/"));
        return null;
    }
    /// <summary>
    /// '+' becomes a space before percent-decoding, while "%2B" still decodes to '+'.
    /// </summary>
    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace("+", " "));
    /// <summary>
    /// The id fills Id and Mid, album fields only for album, SingerId for user or artist, and
    /// SingerMid only for artist. Url is built only for mv, with the id escaped.
    /// </summary>
    public static MusicSong Item(Target target) => new() { Source = target.Source, Id = target.Id, Mid = target.Id, AlbumId = target.Kind == "album" ? target.Id : "", AlbumMid = target.Kind == "album" ? target.Id : "", SingerId = target.Kind is "user" or "artist" ? target.Id : "", SingerMid = target.Kind == "artist" ? target.Id : "", Name = target.Kind switch { "playlist" => "分享歌单", "user" => "分享用户", "artist" => "分享歌手", "album" => "分享专辑", "radio" => "分享播客", "mv" => "分享MV", _ => "分享歌曲" }, ResultType = target.Kind, Playable = false, Url = target.Kind == "mv" ? MusicClient.MusicApiUrl($"type={target.Source}_mv&down=1&id={Uri.EscapeDataString(target.Id)}") : "" };
    internal static Target? Make(string source, string kind, string id)
    {
        // Requires 1 to 160 characters from this set, so a missing parameter (empty id) yields
        // null.
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9_.:*+=-]{1,160}\z")) return null;
        // wyy ids must be decimal with no leading zero and at most 20 digits.
        if (source == "wyy" && !Regex.IsMatch(id, @"\A[1-9][0-9]{0,19}\z")) return null;
        // Songs are dropped when MusicClient.NormalizeMusicSongIds returns nothing for the id.
        if (kind == "song" && MusicClient.NormalizeMusicSongIds(id, source).Length == 0) return null;
        return new(source, kind, id);
    }
    public sealed record Target(string Source, string Kind, string Id);
}
