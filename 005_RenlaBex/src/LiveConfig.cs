/*
 * Holds live-stream settings and the playable lines built from them. A LiveLine's PlaybackKey
 * trims the URL and gives a blank user agent a fixed Android one, so two lines that differ only in
 * those ways yield equal keys.
 */
namespace RenlaBex;

public sealed record LiveConfig(bool Enabled, int LiveStartTimeoutMs, IReadOnlyList<LiveSourceConfig> Sources);

public sealed record LiveSourceConfig(
    string Name,
    string Url,
    string UserAgent,
    bool Enabled,
    string Referer = "",
    string Origin = "",
    string Cookie = "");

public sealed record LiveRequestHeaders(
    string Referer = "",
    string Origin = "",
    string UserAgent = "",
    string Cookie = "")
{
    public static readonly LiveRequestHeaders Empty = new();

    public LiveRequestHeaders WithFallbackUserAgent(string userAgent)
    {
        // Makes a copy only when UserAgent is blank; otherwise this same instance is returned.
        return string.IsNullOrWhiteSpace(UserAgent) ? this with { UserAgent = userAgent } : this;
    }
}

public sealed record LiveLine(
    string Label,
    string Url,
    string SourceName,
    LiveRequestHeaders Headers,
    string GroupTitle = "",
    string TvgId = "")
{
    public (string Url, LiveRequestHeaders Headers) PlaybackKey =>
        (Url.Trim(), Headers.WithFallbackUserAgent("Dalvik/2.1.0 (Linux; U; Android 10)"));

    /// <summary>
    /// A blank label shows the source name alone; otherwise the two are joined with a full-width
    /// colon.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Label) ? SourceName : $"{SourceName}：{Label}";
}
