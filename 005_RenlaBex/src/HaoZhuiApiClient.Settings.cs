using System.Text.Json;

namespace RenlaBex;

public sealed partial class HaoZhuiApiClient
{
    // ---- diagnostics and announcements ----

    /// <summary>Sends lines of the diagnostic log; the server answers with the id it stored them under.</summary>
    internal async Task<DiagnosticUploadResult> UploadDiagnosticAsync(UserSession session, string text, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Post, "/api/diagnostics", new { text }, session.Token, cancellationToken).ConfigureAwait(false);
        return new DiagnosticUploadResult(Text(root, "logId"), (int)Long(root, "size"));
    }

    /// <summary>
    /// The announcements published since the client started that are not among shownIds. With
    /// wait, the server holds the request until one is published or its wait ends (then none).
    /// </summary>
    internal async Task<IReadOnlyList<AnnouncementItem>> WaitAnnouncementsAsync(long clientStartedAt, IReadOnlyList<long> shownIds,
        CancellationToken cancellationToken = default, bool wait = true)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/announcements?since=" + clientStartedAt + "&shown=" + string.Join(",", shownIds) +
            "&wait=" + (wait ? "1" : "0"), null, "", cancellationToken).ConfigureAwait(false);
        return Read<AnnouncementItem[]>(root, "items");
    }

    /// <summary>Every announcement on the board, newest first.</summary>
    internal async Task<AnnouncementItem[]> AnnouncementsAsync(UserSession session, CancellationToken cancellationToken = default) =>
        Read<AnnouncementItem[]>(await SendAsync(HttpMethod.Get, "/api/announcements/board", null, session.Token, cancellationToken).ConfigureAwait(false), "items");

    /// <summary>Marks the board read up to its newest announcement for the account.</summary>
    internal Task MarkAnnouncementReadAsync(UserSession session, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/announcements/read", new { }, session.Token, cancellationToken);
}
