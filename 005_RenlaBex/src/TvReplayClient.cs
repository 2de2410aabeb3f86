using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Replay (剧目回看) and official live lines from CCTV's public program-guide and live APIs. The
/// setting RENLABEX_CCTV_URL (e.g. "http://127.0.0.1:8080") points both APIs at a stand-in; the
/// defaults are CCTV's own hosts.
/// </summary>
public sealed class TvReplayClient
{
    private const string UserAgent = "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36";
    private static readonly string? CctvOverride =
        Environment.GetEnvironmentVariable("RENLABEX_CCTV_URL") is { Length: > 0 } url ? url.TrimEnd('/') : null;
    internal static readonly string GuideOrigin = CctvOverride ?? "https://api.cntv.cn";
    internal static readonly string LiveOrigin = CctvOverride ?? "https://vdn.live.cntv.cn";
    private static readonly LiveRequestHeaders CctvHeaders = new("https://tv.cctv.com/", "https://tv.cctv.com", UserAgent);
    private readonly HttpClient _http;

    public TvReplayClient() : this(new HttpClientHandler())
    {
    }

    internal TvReplayClient(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// The official lines of a CCTV channel. ApiUrlCount counts the links the live API gave;
    /// BlockedByCdrmOnly is true when every one of them needs CDRM, which leaves no line.
    /// </summary>
    public sealed record OfficialLiveLines(IReadOnlyList<LiveLine> Lines, int ApiUrlCount, bool BlockedByCdrmOnly);

    /// <summary>Today and the six days before it, newest first: the week the program guide keeps.</summary>
    public static IReadOnlyList<DateTime> CreateReplayDates() =>
        Enumerable.Range(0, 7).Select(days => DateTime.Today.AddDays(-days)).ToArray();

    /// <summary>The programs of one day. Links are fetched fresh at play time, so none is kept here.</summary>
    public async Task<IReadOnlyList<TvReplayProgram>> FetchReplayProgramsAsync(LiveChannel channel, DateTime date,
        CancellationToken cancellationToken = default)
    {
        var id = TvReplayHelper.ReplayChannelId(channel.LiveChannelId, channel.Name);
        if (id.Length == 0) return [];
        var text = await _http.GetStringAsync(GuideOrigin + "/epg/getEpgInfoByChannelNew?serviceId=tvcctv&c=" + id
            + "&d=" + TvReplayHelper.EpgDate(date), cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(TvReplayHelper.StripJsonp(text));
        if (!document.RootElement.TryGetProperty("data", out var data) || !data.TryGetProperty(id, out var day)
            || !day.TryGetProperty("list", out var list) || list.ValueKind != JsonValueKind.Array)
            return [];
        var programs = new List<TvReplayProgram>();
        foreach (var item in list.EnumerateArray())
        {
            if (TvReplayHelper.ParseCctvDateTime(Text(item, "startTime")) is not { } start) continue;
            var end = TvReplayHelper.ParseCctvDateTime(Text(item, "endTime"))
                ?? start.AddMilliseconds(TvReplayHelper.ParseLengthMillis(Text(item, "length")));
            programs.Add(new TvReplayProgram(channel.Name, id, Text(item, "title"), TvReplayHelper.RowTime(start),
                new DateTimeOffset(start).ToUnixTimeMilliseconds(), new DateTimeOffset(end).ToUnixTimeMilliseconds(), [],
                TvReplayHelper.ReplayPageUrl(id, channel.PageUrl, TvReplayHelper.AbsoluteMinute(start), TvReplayHelper.AbsoluteMinute(end)),
                false));
        }
        return programs;
    }

    /// <summary>
    /// Playable links for a program that has ended: the channel's current live links with the
    /// program's time range, ending at least a minute before now. Empty when it cannot play yet.
    /// </summary>
    public async Task<IReadOnlyList<string>> ResolveFreshReplayProgramUrlsAsync(TvReplayProgram program,
        CancellationToken cancellationToken = default)
    {
        if (!program.CanRequestPlayback) return [];
        var urls = await LiveApiUrlsAsync(program.ChannelId, cancellationToken).ConfigureAwait(false);
        if (CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback(program.ChannelId, urls)) return [];
        return TvReplayHelper.AppendCctvReplayTimeRanges(CctvLiveSourceCatalog.PlaybackUrlsFor(program.ChannelId, urls),
            program.StartMs, TvReplayHelper.ReplayPlaybackEndMs(program.StartMs, program.EndMs, DateTimeOffset.Now.ToUnixTimeMilliseconds()));
    }

    public async Task<OfficialLiveLines> ResolveOfficialCctvLiveLinesAsync(LiveChannel channel,
        CancellationToken cancellationToken = default)
    {
        var id = TvReplayHelper.ReplayChannelId(channel.LiveChannelId, channel.Name);
        if (!id.StartsWith("cctv", StringComparison.Ordinal)) return new([], 0, false);
        var urls = await LiveApiUrlsAsync(id, cancellationToken).ConfigureAwait(false);
        var blocked = CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback(id, urls);
        var lines = blocked
            ? []
            : CctvLiveSourceCatalog.PlaybackUrlsFor(id, urls)
                .Select((url, index) => new LiveLine("官方线路" + (index + 1), url, "央视官方", CctvHeaders)).ToArray();
        return new(lines, urls.Count, blocked);
    }

    /// <summary>The HLS links the live API gives for a channel id, in its order.</summary>
    private async Task<List<string>> LiveApiUrlsAsync(string id, CancellationToken cancellationToken)
    {
        var text = await _http.GetStringAsync(LiveOrigin + "/api2/live.do?client=html5&channel=pa://cctv_p2p_hd" + id,
            cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(TvReplayHelper.StripJsonp(text));
        if (!document.RootElement.TryGetProperty("hls_url", out var hls) || hls.ValueKind != JsonValueKind.Object) return [];
        return hls.EnumerateObject().Select(item => item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString()!.Trim() : "")
            .Where(url => url.Length > 0).ToList();
    }

    private static string Text(JsonElement item, string name) =>
        !item.TryGetProperty(name, out var value) ? ""
        : value.ValueKind == JsonValueKind.String ? value.GetString() ?? ""
        : value.GetRawText();
}
