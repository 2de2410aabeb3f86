using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The play history calls: the cloud backup and restore of 播放记录, and the sync of the per-account
/// 我听的 / 我看的 progress lists.
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    /// <summary>Uploads the local history and returns the server's merged copy.</summary>
    public async Task<List<PlayHistoryItem>> SyncPlayHistoryAsync(UserSession session, IReadOnlyList<PlayHistoryItem> items,
        CancellationToken cancellationToken = default) =>
        HistoryItems(await SendAsync(HttpMethod.Post, "/api/history/sync", new { items }, session.Token,
            cancellationToken).ConfigureAwait(false));

    public async Task<List<PlayHistoryItem>> GetCloudPlayHistoryAsync(UserSession session, CancellationToken cancellationToken = default) =>
        HistoryItems(await SendAsync(HttpMethod.Get, "/api/history", null, session.Token, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Sends the queued operations of one progress list (watch or listen) and returns the
    /// server's snapshot with the highest operation it has applied.
    /// </summary>
    internal async Task<ListenProgressReply> ReportListenProgressAsync(UserSession session, ListenProgressRequest request, bool watch,
        CancellationToken cancellationToken = default) =>
        Read<ListenProgressReply>(await SendAsync(HttpMethod.Post, watch ? "/api/progress/watch" : "/api/progress/listen", request,
            session.Token, cancellationToken).ConfigureAwait(false));

    private static List<PlayHistoryItem> HistoryItems(JsonElement root) =>
        root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array
            ? items.Deserialize<List<PlayHistoryItem>>(Json) ?? []
            : throw new InvalidOperationException("服务器回复无效，请稍后重试。");
}
