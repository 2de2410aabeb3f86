using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex;

/// <summary>
/// The calls of the 好追 video and 好看 pages, the 消息 chat with the admins and the clock's sync
/// (paths under BaseUrl, access token).
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    /// <summary>Sends the pending search history changes; the reply is the account's lists.</summary>
    public async Task<SearchHistoryReply> SyncSearchHistoryAsync(UserSession session, SearchHistoryRequest request,
        CancellationToken cancellationToken = default) =>
        Read<SearchHistoryReply>(await SendAsync(HttpMethod.Post, "/api/search-history/sync", request, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>Sends the pending source order changes; the reply is the account's orders.</summary>
    public async Task<SourceOrderReply> SyncSourceOrderAsync(UserSession session, SourceOrderRequest request,
        CancellationToken cancellationToken = default) =>
        Read<SourceOrderReply>(await SendAsync(HttpMethod.Post, "/api/source-order/sync", request, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>The account's chat messages after afterId (0 = from the start) and the latest id.</summary>
    public async Task<ChatMessagesResult> GetChatMessagesAsync(UserSession session, long afterId,
        CancellationToken cancellationToken = default) =>
        Read<ChatMessagesResult>(await SendAsync(HttpMethod.Get, "/api/chat/messages?afterId=" + afterId, null, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>Waits on the server until messages after afterId arrive (or its wait ends empty).</summary>
    public async Task<ChatMessagesResult> WaitChatMessagesAsync(UserSession session, long afterId,
        CancellationToken cancellationToken = default) =>
        Read<ChatMessagesResult>(await SendAsync(HttpMethod.Get, "/api/chat/messages/wait?afterId=" + afterId, null, session.Token,
            cancellationToken).ConfigureAwait(false));

    /// <summary>Sends one message; the reply's JSON text is returned for the caller to read.</summary>
    public async Task<string> SendChatMessageAsync(UserSession session, string content, CancellationToken cancellationToken = default) =>
        (await SendAsync(HttpMethod.Post, "/api/chat/messages", new { content }, session.Token, cancellationToken)
            .ConfigureAwait(false)).GetRawText();

    public Task MarkChatMessageDeliveredAsync(UserSession session, long messageId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/chat/messages/delivered", new { messageId }, session.Token, cancellationToken);

    public Task MarkChatMessageReadAsync(UserSession session, long messageId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/chat/messages/read", new { messageId }, session.Token, cancellationToken);

    /// <summary>Posts a JSON object to an API path and returns the reply object (the clock's sync and sounds).</summary>
    public async Task<JsonObject> PostObjectAsync(UserSession session, string path, JsonObject body,
        CancellationToken cancellationToken = default) =>
        JsonNode.Parse((await SendAsync(HttpMethod.Post, path, body, session.Token, cancellationToken).ConfigureAwait(false))
            .GetRawText())!.AsObject();
}
