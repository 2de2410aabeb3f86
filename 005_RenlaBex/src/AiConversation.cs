/*
 * Defines immutable records for AI chat conversations, their items, paged lists and send and reply
 * payloads, plus a wrapper that runs requests for one account. RequestAsync checks the isCurrent
 * callback before getting a session, after getting it, and after the request finishes. If the
 * account is no longer current at any of these points, it throws OperationCanceledException, so a
 * result fetched for a signed-out or switched account is discarded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

internal sealed record AiConversation(long Id, string Title, bool Continuous, long Revision, long CreatedAt, long UpdatedAt)
{
    public override string ToString()
    {
        // UpdatedAt is read as Unix seconds and shown in local time after a full-width comma; for
        // example, 0 in a UTC zone gives "1970-01-01 00:00".
        return Title + "，" + DateTimeOffset.FromUnixTimeSeconds(UpdatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}

internal sealed record AiConversationItem(long Id, string RequestId, string Model, string Question, string Reply, bool HasImage, string Status, string ErrorMessage, long CreatedAt);

internal sealed record AiConversationList(List<AiConversation> Items, long NextBeforeId);

internal sealed record AiConversationPage(AiConversation Conversation, List<AiConversationItem> Items, long NextBeforeId);

internal sealed record AiConversationSend(string RequestId, long Revision, string Model, string Text, string? Image = null);

internal sealed record AiConversationReply(AiConversation Conversation, AiConversationItem Item, string Content, string Model);

internal sealed class AiConversationAccount
{
    private HaoZhuiApiClient _api;
    private Func<CancellationToken, Task<UserSession>> _getSession;
    private Func<bool> _isCurrent;

    public AiConversationAccount(HaoZhuiApiClient api, Func<CancellationToken, Task<UserSession>> getSession, Func<bool> isCurrent)
    {
        _api = api;
        _getSession = getSession;
        _isCurrent = isCurrent;
    }

    internal HaoZhuiApiClient Api
    {
        get
        {
            return _api;
        }
    }

    internal bool IsCurrent
    {
        get
        {
            return _isCurrent();
        }
    }

    internal async Task<T> RequestAsync<T>(Func<UserSession, CancellationToken, Task<T>> request, CancellationToken token)
    {
        if (!IsCurrent)
        {
            throw new OperationCanceledException("账号已退出或切换，请重新打开AI聊天。");
        }

        var session = await _getSession(token);
        // A null session is treated the same as a switched account.
        if (session is null || !IsCurrent)
        {
            throw new OperationCanceledException("账号已退出或切换，请重新打开AI聊天。");
        }

        var result = await request(session, token);
        // Checked again because the account can change while the awaited request runs.
        if (!IsCurrent)
        {
            throw new OperationCanceledException("账号已退出或切换，请重新打开AI聊天。");
        }
        return result;
    }
}
