using System.IO;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// A favourite video: its title and detail address, which must name a source and a url (an album
/// is optional). The server stores it as {"title", "detailUrl"}.
/// </summary>
public sealed record VideoFavorite(string Title, string DetailUrl)
{
    public string SourceLabel => HHKanClient.VideoSearchSourceLabel(HHKanClient.VideoSourceFromUrl(DetailUrl));

    /// <summary>
    /// Null for a blank title, a removed source, or a detail address without both a source and a
    /// url; the address is kept as DirectVideoPageUrl gives it.
    /// </summary>
    public static VideoFavorite? Create(string? title, string? detail)
    {
        var name = (title ?? "").Trim();
        var url = HHKanClient.DirectVideoPageUrl(detail);
        if (name.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var values = Query(uri);
        return values.TryGetValue("source", out var source) && source.Length > 0 &&
            values.TryGetValue("url", out var inner) && inner.Length > 0 ? new VideoFavorite(name, url) : null;
    }

    /// <summary>The unescaped query values of an address; the first of a repeated name wins.</summary>
    public static Dictionary<string, string> Query(Uri uri)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var part = pair.Split('=', 2);
            var name = Uri.UnescapeDataString(part[0]);
            if (name.Length > 0 && !values.ContainsKey(name)) values[name] = part.Length == 2 ? Uri.UnescapeDataString(part[1]) : "";
        }
        return values;
    }

    /// <summary>Reads one favourite from the server's reply; one that is not valid is an error.</summary>
    public static VideoFavorite Read(JsonElement video)
    {
        string Text(string name) => video.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
        return Create(Text("title"), Text("detailUrl")) ?? throw new InvalidDataException("收藏的视频无效");
    }
}
