using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The 好听 page's calls for the signed-in account: its personal playlists and favourites, the AI
/// analysis of a song and the speech that reads an analysis aloud.
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    /// <summary>
    /// One request of the playlist and favourite windows. path is an API path ("/api/...") or a
    /// playlist id under /api/my-playlists ("" is the list of playlists itself).
    /// </summary>
    public Task<JsonElement> PersonalPlaylistRequestAsync(UserSession session, string method, string path, object? body,
        CancellationToken cancellationToken = default) =>
        SendAsync(new HttpMethod(method), path.StartsWith("/", StringComparison.Ordinal)
            ? path
            : "/api/my-playlists" + (path.Length > 0 ? "/" + Uri.EscapeDataString(path) : ""), body, session.Token, cancellationToken);

    /// <summary>
    /// Asks the server's AI for an analysis of the song, with its lyrics. The text is asked for as
    /// plain text, one sentence per line, which screen readers read best.
    /// </summary>
    public async Task<MusicAnalysisResult> GenerateMusicAnalysisAsync(UserSession session, MusicSong song, string lyrics,
        CancellationToken cancellationToken = default)
    {
        var body = new
        {
            source = song.Source,
            id = song.Id,
            name = song.Name,
            singer = song.Singer,
            album = song.Album,
            lyrics = lyrics ?? "",
            formatHint = "plain_text",
            lineFormat = "sentence_per_line"
        };
        var root = await SendAsync(HttpMethod.Post, "/api/music/analysis", body, session.Token, cancellationToken).ConfigureAwait(false);
        return new MusicAnalysisResult(Text(root, "title"), Text(root, "analysis"),
            root.TryGetProperty("cached", out var cached) && cached.ValueKind == JsonValueKind.True,
            Text(root, "audioUrl"), Text(root, "provider"));
    }

    /// <summary>
    /// Turns the text into speech; the reply carries the audio as base64 and its format.
    /// </summary>
    public async Task<MusicTtsAudioResult> GenerateMusicTtsAudioAsync(UserSession session, string text, string title,
        CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Post, "/api/music/tts", new { text, title }, session.Token, cancellationToken).ConfigureAwait(false);
        byte[] audio;
        try
        {
            audio = Convert.FromBase64String(Text(root, "audio"));
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("服务器回复的语音无效，请稍后重试。");
        }
        return new MusicTtsAudioResult(audio, Text(root, "format", "mp3"),
            root.TryGetProperty("cached", out var cached) && cached.ValueKind == JsonValueKind.True);
    }
}
