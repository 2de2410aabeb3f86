/*
 * Meters media plays and downloads against the server. Each request gets an operation id: plays
 * reuse one id while the same user stays on the same module and resource for under 23 hours, and
 * downloads get a random id or one derived from the user and a request key. The server must echo
 * the id back before it counts, and only a confirmed playback id makes Ready true. An AsyncLocal
 * scope carries the current id across awaits so Authorize can stamp it on outgoing requests. A
 * self-check runs these paths against a fake HTTP handler and returns 0 only if every assertion
 * holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

internal static class MediaUsage
{
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, when the current playback id was minted; ids
    /// expire at 82,800,000 ms, which is 23 hours.
    /// </summary>
    static long playbackAt;

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters, so the [..32] slice in
    /// BeginAsync is always in range.
    /// </summary>
    internal static string Digest(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    internal static string PlaybackOperation(string owner, string key, long now)
    {
        lock (Gate)
        {
            // Any change of user or module:digest key, or an age of 23 hours or more, mints a
            // fresh GUID and clears confirmedId, so Ready stays false until the server
            // acknowledges the new id; replaying the same song after one hour returns the old id.
            bool reset = owner != playbackOwner || key != playbackKey || now - playbackAt >= 82_800_000;
            if (reset)
            {
                playbackOwner = owner;
                playbackKey = key;
                playbackId = Guid.NewGuid().ToString();
                playbackAt = now;
                confirmedId = "";
            }
            return playbackId;
        }
    }

    /// <summary>
    /// The key passed to PlaybackOperation always contains ':', so it can never equal the emptied
    /// key, and the next play always gets a new id.
    /// </summary>
    internal static void ResetPlayback()
    {
        lock (Gate)
        {
            playbackOwner = "";
            playbackKey = "";
            playbackId = "";
            confirmedId = "";
        }
    }

    internal static async Task<string> BeginAsync(
        HaoZhuiApiClient api,
        UserSession? session,
        string kind,
        string module,
        string resource,
        CancellationToken cancellationToken = default,
        string requestKey = "")
    {
        if (session is null || string.IsNullOrEmpty(session.Token))
            throw new InvalidOperationException("请先登录后播放或下载。");
        string owner = session.Username;
        string digest = Digest(resource);
        // Downloads with no request key get a new GUID on every call. With a key, the id is the
        // first 32 hex characters of Digest("user:key"), so retrying "batch-a:1" yields the same
        // id and "batch-b:1" a different one.
        string id = kind == "play"
            ? PlaybackOperation(owner, module + ":" + digest, Environment.TickCount64)
            : requestKey.Length == 0
                ? Guid.NewGuid().ToString()
                : Digest(owner + ":" + requestKey)[..32];
        JsonElement result = await api.BeginMediaUsageAsync(session, id, kind, module, digest, cancellationToken);
        // The server must return the exact id that was sent; a missing or different operationId
        // means the usage was not recorded.
        if (!result.TryGetProperty("operationId", out JsonElement acknowledged) || acknowledged.GetString() != id)
            throw new IOException("播放或下载次数核验失败，请重试。");
        if (kind == "play")
        {
            lock (Gate)
            {
                // Another play may have replaced playbackId during the await; in that case the
                // stale acknowledgement must not confirm the newer id.
                if (id == playbackId)
                    confirmedId = id;
            }
        }
        return id;
    }

    internal static bool Ready(UserSession? session, string module, string resource)
    {
        lock (Gate)
        {
            // All of these must hold: the confirmed id is the current one, and the user,
            // module:digest key and 23-hour window still match.
            return session is not null && confirmedId.Length > 0 && confirmedId == playbackId
                && session.Username == playbackOwner && playbackKey == module + ":" + Digest(resource)
                && Environment.TickCount64 - playbackAt < 82_800_000;
        }
    }

    internal static string CurrentOperation => Operation.Value ?? "";

    /// <summary>
    /// Dispose restores whatever id was active before, so nested scopes unwind in reverse order.
    /// </summary>
    internal static IDisposable Use(string id) => new Scope(id);

    internal static void Authorize(HttpRequestMessage request)
    {
        string? id = Operation.Value;
        if (!string.IsNullOrEmpty(id))
            request.Headers.TryAddWithoutValidation("X-Haozhui-Media-Operation", id);
    }

    /// <summary>
    /// Values set here flow into awaited continuations and Task.Run work, but changes made inside
    /// those child contexts do not flow back to the caller.
    /// </summary>
    static readonly AsyncLocal<string?> Operation = new();
    /// <summary>
    /// Guards the playback fields and playbackAt, which PlaybackOperation, BeginAsync, Ready and
    /// ResetPlayback all read or write.
    /// </summary>
    static readonly object Gate = new();
    static string playbackOwner = "";
    static string playbackKey = "";
    static string playbackId = "";
    static string confirmedId = "";

    sealed class Scope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the outer id before
        /// the constructor overwrites it.
        /// </summary>
        readonly string? previous = Operation.Value;

        internal Scope(string id) => Operation.Value = id;

        public void Dispose() => Operation.Value = previous;
    }
}

internal static class MediaUsageSelfCheck
{
    /// <summary>
    /// The assertions run in order and depend on the shared static playback state left by earlier
    /// steps.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        bool passed = true;
        void Assert(string name, bool value)
        {
            Console.WriteLine(name + "=" + value);
            passed &= value;
        }
        UsageHandler handler = new();
        HaoZhuiApiClient api = new(handler);
        UserSession session = new("fixture-user", "测试", "fixture-token", "fixture-refresh", long.MaxValue, false);
        MediaUsage.ResetPlayback();
        try
        {
            string id = await MediaUsage.BeginAsync(api, session, "play", "haoting", "song-a");
            string first = id;
            Assert("confirmedCurrentSong", MediaUsage.Ready(session, "haoting", "song-a"));
            string pause = first;
            id = await MediaUsage.BeginAsync(api, session, "play", "haoting", "song-a");
            Assert("pauseRetryQualityShareOperation", pause == id);
            id = await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-b");
            string second = id;
            Assert("nextContentUsesNewOperation", first != second);
            MediaUsage.ResetPlayback();
            Assert("stopInvalidatesContinuation", !MediaUsage.Ready(session, "haozhui", "episode-b"));
            string stopped = second;
            id = await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-b");
            Assert("sameContentAfterStopIsNew", stopped != id);
            id = await MediaUsage.BeginAsync(api, session, "download", "haoting", "song-a", requestKey: "batch-a:1");
            string download = id;
            Assert("downloadRetryIdempotent", download == await MediaUsage.BeginAsync(api, session, "download", "haoting", "song-a", requestKey: "batch-a:1"));
            Assert("nextBatchCountsAgain", download != await MediaUsage.BeginAsync(api, session, "download", "haoting", "song-a", requestKey: "batch-b:1"));
            // Download ids never touch the playback fields, so episode-b is still confirmed here.
            Assert("downloadDoesNotReplacePlayback", MediaUsage.Ready(session, "haozhui", "episode-b"));
            using (MediaUsage.Use(first))
            {
                id = await Task.Run(() => MediaUsage.CurrentOperation);
                Assert("scopeFlowsAcrossAwait", id == first);
                using HttpRequestMessage mainland = new(HttpMethod.Get, "https://" + HaoZhuiApiClient.PreferredIp + HaoZhuiApiClient.ApiPrefix + "music/resolve");
                using HttpRequestMessage external = new(HttpMethod.Get, "https://example.com/media.mp3");
                PlaybackAccess.Authorize(mainland);
                PlaybackAccess.Authorize(external);
                Assert("operationOnlySentToMainland",
                    mainland.Headers.Contains("X-Haozhui-Media-Operation") && !external.Headers.Contains("X-Haozhui-Media-Operation"));
                using (MediaUsage.Use(second))
                    Assert("nestedScope", MediaUsage.CurrentOperation == second);
                Assert("nestedScopeRestored", MediaUsage.CurrentOperation == first);
            }
            Assert("scopeCleared", MediaUsage.CurrentOperation.Length == 0);

            using JsonDocument normal = JsonDocument.Parse("{\"isVip\":false,\"serverTime\":1000,\"mediaAccessAllowed\":true}");
            // Expects Permits to accept a session when the server says mediaAccessAllowed, even
            // though isVip is false.
            PlaybackAccess.Accept(session.Token, normal.RootElement);
            Assert("ordinaryVerifiedSessionAllowedWithoutForgingVIP", PlaybackAccess.Permits(session) && !session.IsVip);
            // From here the handler answers 403 with daily_play_limit, and the test expects that
            // answer to surface as ApiException.
            handler.Deny = true;
            try
            {
                await MediaUsage.BeginAsync(api, session, "play", "haoting", "eleventh");
                Assert("quotaRejected", false);
            }
            catch (HaoZhuiApiClient.ApiException error)
            {
                Assert("quotaRejectedWithMembershipPrompt", error.Error == "daily_play_limit" && error.Message.Contains("会员"));
            }
            // PlaybackOperation already switched to the "eleventh" key with confirmedId cleared,
            // and the throw happened before confirmation.
            Assert("deniedOperationNotReady", !MediaUsage.Ready(session, "haoting", "eleventh"));
        }
        finally
        {
            // Clears static state so later callers in the same process do not inherit fixture ids
            // or access.
            MediaUsage.ResetPlayback();
            PlaybackAccess.Revoke(session.Token);
        }
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Accepts only requests to /api/media-usage/begin and either echoes the operationId from the
    /// request body or rejects it as a quota refusal.
    /// </summary>
    sealed class UsageHandler : HttpMessageHandler
    {
        internal bool Deny;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri?.AbsolutePath.EndsWith("/api/media-usage/begin") != true)
                throw new InvalidOperationException("unexpected fixture request");
            using JsonDocument body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            string payload = Deny
                ? "{\"ok\":false,\"error\":\"daily_play_limit\",\"message\":\"今日免费10次播放已用完，请开通会员后继续播放。\"}"
                : JsonSerializer.Serialize(new { ok = true, operationId = body.RootElement.GetProperty("operationId").GetString() });
            return new HttpResponseMessage(Deny ? HttpStatusCode.Forbidden : HttpStatusCode.OK)
            {
                Content = new StringContent(payload, Encoding.UTF8, "application/json")
            };
        }
    }
}
