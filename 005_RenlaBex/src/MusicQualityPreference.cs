/*
 * Remembers one playback quality per music source as a JSON file under a root folder. Save stores
 * the label's normalized kind and the URL's "qn" value, or deletes the file for a default choice;
 * Load rejects malformed data with IOException. ChooseAsync matches the loaded choice against the
 * song's own qualities, then against options fetched from the client, and throws if neither
 * matches.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RenlaBex;
public static class MusicQualityPreference
{
    /// <summary>
    /// Strips size suffixes and "VIP", so "Hi-Res VIP 24.5M" becomes "hi-res".
    /// </summary>
    public static string Kind(string label) => Regex.Replace(label.Trim(), @"\s+(?:VIP\s*)?[0-9.]+[KMGkmg].*$", "").Replace(" VIP", "").ToLowerInvariant();
    public static string Qn(MusicQuality q) => MusicClient.QueryParamValue(q.Url, "qn");
    /// <summary>
    /// Lets numeric and named qn values compare equal, so a stored "1" matches an option carrying
    /// "320".
    /// </summary>
    private static string Selector(string value) => value switch { "0" => "128", "1" => "320", "2" => "flac", "3" => "high", _ => value };
    private static string HashKind(string label) => Kind(label) == "hifi" ? "hi-res" : Kind(label);
    public static bool IsDefault(MusicQuality q) => (Qn(q).Length == 0 && MusicClient.QueryParamValue(q.Url, "hash").Length == 0) || Kind(q.Label).StartsWith("默认", StringComparison.Ordinal);
    private static string FilePath(string root, string source) => Path.Combine(root, "music-quality-" + MusicClient.NormalizeMusicSource(source) + ".json");
    public static void Save(string root, string source, MusicQuality quality)
    {
        string path = FilePath(root, source); Directory.CreateDirectory(root);
        // A default choice means nothing is remembered, so Load later returns null.
        if (IsDefault(quality)) { if (File.Exists(path)) File.Delete(path); return; }
        var qn = Qn(quality);
        // An unusable qn is stored empty, which makes Match compare by kind instead.
        if (!Regex.IsMatch(qn, @"\A[a-zA-Z0-9_]{1,40}\z"))
            qn = "";
        var kind = Kind(quality.Label);
        if (kind.Length is < 1 or > 160) throw new ArgumentException("音质名称无效。");
        string temp = path + ".tmp";
        // For "kg" the qn is never stored, so its songs always match by kind.
        File.WriteAllText(temp, JsonSerializer.Serialize(new MusicQualityChoice(source == "kg" ? "" : qn, kind)));
        // Writing a temp file first keeps a half-written file from replacing the saved one.
        File.Move(temp, path, true);
    }
    public static MusicQualityChoice? Load(string root, string source)
    {
        string path = FilePath(root, source); if (!File.Exists(path)) return null;
        try
        {
            var choice = JsonSerializer.Deserialize<MusicQualityChoice>(File.ReadAllText(path));
            if (choice is null || choice.Qn is null || !Regex.IsMatch(choice.Qn, @"\A[a-zA-Z0-9_]{0,40}\z") || string.IsNullOrWhiteSpace(choice.Kind) || choice.Kind.Length > 160)
                throw new IOException("音质设置读取失败，请重新选择音质。");
            return choice;
        }
        catch (JsonException) { throw new IOException("音质设置读取失败，请重新选择音质。"); }
    }
    public static MusicQuality? Match(MusicQualityChoice? choice, IReadOnlyList<MusicQuality> options)
    {
        if (choice is null) return null;
        // A stored qn decides alone; otherwise kinds compare, with "hifi" equal to "hi-res";
        // default options never match.
        return options.FirstOrDefault(q => !IsDefault(q) && (choice.Qn.Length > 0 ? Selector(Qn(q)) == Selector(choice.Qn) : choice.Kind.Length > 0 && HashKind(q.Label) == HashKind(choice.Kind)));
    }
    public static async Task<MusicQuality?> ChooseAsync(string root, MusicSong song, MusicClient client, CancellationToken ct)
    {
        var choice = await Task.Run(() => Load(root, song.Source), ct).ConfigureAwait(false); ct.ThrowIfCancellationRequested(); if (choice is null) return null;
        var match = Match(choice, song.Qualities); if (match is not null) return match;
        var options = await client.GetPlaybackQualitiesAsync(song, ct).ConfigureAwait(false); ct.ThrowIfCancellationRequested();
        return Match(choice, options) ?? throw new IOException("已记住的播放音质暂不可用，请重新选择音质。");
    }
    public static string AutomaticLabel(string root, string source) =>
        Load(root, source) is null ? "默认（自动）" : "默认（已记住的音质暂不可用）";
}
