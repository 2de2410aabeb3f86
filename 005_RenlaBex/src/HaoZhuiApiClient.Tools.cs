using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The calls of the 工具 and 我的 pages and the form's background reports: the current activity
/// and playback status, the 直链工具 token, the reader's and share links' JSON, the customer
/// support directory, the startup notice, and the shared opening/ending skip rules.
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    /// <summary>
    /// Reports what the account is doing now (items empty = nothing). The server answers with the
    /// sequence it holds, which is seq itself when this report was stored.
    /// </summary>
    internal async Task<long> CurrentActivityAsync(UserSession session, long seq, object[] items, CancellationToken cancellationToken = default) =>
        Long(await SendAsync(HttpMethod.Post, "/api/activity/current", new { seq, items }, session.Token, cancellationToken)
            .ConfigureAwait(false), "seq");

    /// <summary>Reports a playback state change (playing, paused, stopped) of one title.</summary>
    internal Task UploadPlaybackStatusAsync(UserSession session, string type, string title, string sourceName, string state,
        string platform, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/playback/status", new { type, title, sourceName, state, platform }, session.Token,
            cancellationToken);

    /// <summary>
    /// The 直链工具 host's token for one action (list, upload, delete), issued for the session.
    /// An empty or unprintable token is refused, since it goes into a request header.
    /// </summary>
    internal async Task<string> GetValidatedTextAsync(UserSession session, string action, CancellationToken cancellationToken = default)
    {
        var token = Text(await SendAsync(HttpMethod.Post, "/api/direct-files/token", new { action }, session.Token,
            cancellationToken).ConfigureAwait(false), "token");
        if (token.Length == 0 || token.Any(c => c <= ' ' || c > '~')) throw new InvalidOperationException("直链服务暂不可用，请稍后重试。");
        return token;
    }

    /// <summary>GETs an API path ("/api/...") and returns the reply object: the reader's pages and music share links.</summary>
    internal Task<JsonElement> NovelAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, null, "", cancellationToken);

    /// <summary>The customer support directory as JSON text (CustomerSupport checks and caches it).</summary>
    internal async Task<string> GetCustomerSupportAsync() =>
        (await SendAsync(HttpMethod.Get, "/api/customer-support", null, "", CancellationToken.None).ConfigureAwait(false)).GetRawText();

    /// <summary>
    /// The notice shown when the app cannot start, from the update information; null when the
    /// server publishes none (title or message blank).
    /// </summary>
    internal async Task<(string, string)?> GetStartupUnavailableMessageAsync(CancellationToken cancellationToken = default)
    {
        var info = await GetDesktopUpdateInfoAsync(cancellationToken).ConfigureAwait(false);
        return info is null || string.IsNullOrWhiteSpace(info.StartupUnavailableTitle) || string.IsNullOrWhiteSpace(info.StartupUnavailableMessage)
            ? null : (info.StartupUnavailableTitle, info.StartupUnavailableMessage);
    }

    private const string PlaybackSkipRulesUrl = "/api/playback-skip-rules";

    /// <summary>The shared opening/ending rules of all shows.</summary>
    internal async Task<IReadOnlyList<PlaybackSkipRule>> FetchPlaybackSkipRulesAsync(CancellationToken cancellationToken = default) =>
        PlaybackSkipRuleConfig.ParseRules((await SendAsync(HttpMethod.Get, PlaybackSkipRulesUrl, null, "", cancellationToken)
            .ConfigureAwait(false)).GetRawText());

    /// <summary>
    /// Submits the opening and ending of a show for everyone. Null when the server refused or
    /// could not be reached; cancellation is thrown.
    /// </summary>
    internal async Task<PlaybackSkipSubmitResult?> SubmitPlaybackSkipRuleAsync(string token, string detailUrl, string episodeTitle,
        string videoTitle, int openingMs, int endingMs, MemberCategory memberCategory, CancellationToken cancellationToken = default)
    {
        try
        {
            var root = await SendAsync(HttpMethod.Post, PlaybackSkipRulesUrl, new
            {
                detailUrl, episodeTitle, videoTitle, openingMs, endingMs, memberCategory = memberCategory.ToString().ToLowerInvariant()
            }, token, cancellationToken).ConfigureAwait(false);
            return new PlaybackSkipSubmitResult(Text(root, "message", "片头片尾已保存。"));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// <summary>The server's answer to a stored skip rule: the text announced to the user.</summary>
public sealed record PlaybackSkipSubmitResult(string Message);
