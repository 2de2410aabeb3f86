/*
 * Tests the HTTP client against in-memory fake servers: each test builds a Server whose function
 * maps a route, bearer token and parsed JSON body to a status and reply object, passes it to a
 * HaoZhuiApiClient, then checks the client's results or exceptions together with the requests the
 * handler recorded. The recorded list lets tests assert how many requests went out, in what order,
 * and with which credential and body fields. The last tests call static helpers on the client
 * directly, with no handler, covering retry rules and live-link parsing.
 */
using System.Net;
using System.Text.Json;

namespace RenlaBex.Tests;

public class ApiClientTests
{
    /// <summary>Answers each request from a function of (method and path, bearer, body) and records the calls.</summary>
    private sealed class Server(Func<string, string, JsonElement, (HttpStatusCode Status, object Reply)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request in arrival order, which is what the tests index into and count.
        /// </summary>
        internal readonly List<(string Route, string Bearer, JsonElement Body)> Calls = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Strips ApiPrefix by length, so a request to the prefixed login path becomes "POST
            // auth/login"; the query string stays, as in "GET music/id?source=wyy&ids=1%2C2".
            var route = request.Method + " " + request.RequestUri!.PathAndQuery[HaoZhuiApiClient.ApiPrefix.Length..];
            // An empty string stands in for a missing Authorization header, so the answer
            // functions can compare bearers without null checks.
            var bearer = request.Headers.Authorization?.Parameter ?? "";
            // Requests without content are parsed as an empty object, so answer functions can
            // probe them with TryGetProperty like any body.
            using var body = JsonDocument.Parse(request.Content is null ? "{}" : await request.Content.ReadAsStringAsync());
            // Clone is needed because the document is disposed when SendAsync returns, and a
            // recorded element from it would then throw when read.
            Calls.Add((route, bearer, body.RootElement.Clone()));
            var (status, reply) = answer(route, bearer, body.RootElement);
            // A string reply, such as the gateway HTML below, is serialized as a JSON string
            // literal rather than an object.
            return new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(reply), Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// vipExpireAt is serverTime + 3600, which is why the login test expects now + 3600 as the
    /// session's VipExpireAt.
    /// </summary>
    private static object User(string nickname, long serverTime) =>
        new { username = "reader", nickname, isVip = true, serverTime, vipExpireAt = serverTime + 3600, vipText = "正式VIP" };

    [Fact]
    public async Task LoginRefreshAndCurrentUserFollowTheServer()
    {
        // One timestamp feeds both expiry and server time so the assertions can compare exact
        // values.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each route answers only when it gets the credential from the previous step; anything
        // else gets 401, so a wrong token makes the chain fail.
        var server = new Server((route, bearer, body) => route switch
        {
            "POST auth/login" when body.GetProperty("password").GetString() == "secret" =>
                (HttpStatusCode.OK, new { ok = true, token = "login-access", refreshToken = "login-refresh", expiresAt = now + 600, user = User("读者", now) }),
            "POST auth/refresh" when body.GetProperty("refreshToken").GetString() == "login-refresh" =>
                (HttpStatusCode.OK, new { ok = true, token = "second-access", refreshToken = "second-refresh", expiresAt = now + 1200 }),
            "GET me" when bearer == "second-access" => (HttpStatusCode.OK, new { ok = true, user = User("新昵称", now) }),
            _ => (HttpStatusCode.Unauthorized, new { ok = false, error = "unauthorized", message = "未登录" })
        });
        var api = new HaoZhuiApiClient(server);

        // The three calls must run in this order: the refresh uses the login session and the user
        // lookup uses the refreshed one.
        var login = await api.LoginAsync("reader", "secret");
        var refreshed = await api.RefreshTokenAsync(login.Session);
        var current = await api.GetCurrentUserAsync(refreshed, requirePlaybackStatus: true);

        Assert.Equal(("reader", "读者", "login-access", now + 3600), (login.Session.Username, login.Session.Nickname, login.Session.Token, login.Session.VipExpireAt));
        Assert.True(login.Session.IsVip);
        Assert.Equal(("second-access", "second-refresh", now + 1200), (refreshed.Token, refreshed.RefreshToken, refreshed.ExpiresAt));
        // The lookup takes its nickname from the server but keeps the refreshed token; its user
        // carries serverTime, so playback is permitted.
        Assert.Equal(("新昵称", true, "second-access"), (current.Nickname, current.IsVip, current.Token));
        Assert.True(PlaybackAccess.Permits(current));
        // Login asks to take over the device; a refresh never does.
        Assert.True(server.Calls[0].Body.GetProperty("replaceDevice").GetBoolean());
        Assert.False(server.Calls[1].Body.GetProperty("replaceDevice").GetBoolean());
        // Exactly three requests: no retries or hidden calls happened.
        Assert.Equal(3, server.Calls.Count);
    }

    [Fact]
    public async Task BanAnswerRaisesAccountBannedOnceAndIsNotRetried()
    {
        // Every route answers 401 with a ban, using the "success" and "login_ban_until" spellings
        // of the fields.
        var server = new Server((_, _, _) => (HttpStatusCode.Unauthorized,
            new { success = false, error = "account_banned", message = "账号已被封禁", login_ban_until = 1800000060 }));
        var api = new HaoZhuiApiClient(server);
        var session = new UserSession("reader", "读者", "banned-access", "banned-refresh", 1800000000);
        var notices = new List<string>();
        // Records the token and message of each AccountBanned raise.
        api.AccountBanned += (token, error) => notices.Add(token + ":" + error.Message);

        var banned = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.GetCurrentUserAsync(session));
        Assert.True(banned.IsAccountBanned && banned.IsAccountRestriction);
        Assert.Equal((401, 1800000060L), (banned.Code, banned.LoginBanUntil));
        // A single request shows the ban was not retried.
        Assert.Single(server.Calls);
        Assert.Equal(["banned-access:账号已被封禁"], notices);
        // The watch authenticates with the refresh credential but reports the access token; a
        // refresh leaves the ban to its caller and raises nothing.
        await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.WaitAccountRestrictionAsync(session));
        await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.RefreshTokenAsync(session));
        // Calls[1] is the restriction watch.
        Assert.Equal("banned-refresh", server.Calls[1].Bearer);
        // Two notices, from the lookup and the watch; the refresh added none.
        Assert.Equal(["banned-access:账号已被封禁", "banned-access:账号已被封禁"], notices);
        Assert.Equal(3, server.Calls.Count);
    }

    [Fact]
    public async Task ErrorCodesAndTextsComeFromTheirOwnFields()
    {
        // Replies are consumed one per request in this order, so a fourth request would make
        // Dequeue throw.
        var replies = new Queue<(HttpStatusCode, object)>([
            (HttpStatusCode.Unauthorized, new { success = false, code = "session_replaced", error = "已有另一个设备登录" }),
            (HttpStatusCode.OK, new { ok = false, error = "busy", message = "识别繁忙" }),
            (HttpStatusCode.BadGateway, "<html>bad gateway</html>")]);
        var api = new HaoZhuiApiClient(new Server((_, _, _) => replies.Dequeue()));
        var session = new UserSession("reader", "读者", "access", "refresh", 0);

        var replaced = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.GetCurrentUserAsync(session));
        // The machine code is read from "code" and, with no "message" field, the text from
        // "error".
        Assert.Equal(("session_replaced", "已有另一个设备登录"), (replaced.Error, replaced.Message));
        Assert.True(replaced.IsSessionReplaced && replaced.IsAccountRestriction && !replaced.IsAccountBanned);
        var refused = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.AccountProfileAsync(session, null));
        // An ok=false body still fails even with status 200, and the code stays 200.
        Assert.Equal((200, "busy", "识别繁忙"), (refused.Code, refused.Error, refused.Message));
        var gateway = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.AccountProfileAsync(session, null));
        // A non-object body leaves Error empty while the HTTP status 502 becomes the code.
        Assert.Equal((502, ""), (gateway.Code, gateway.Error));
    }

    [Fact]
    public async Task LoginWithoutAChosenDeviceAsksForOne()
    {
        // Without a loginDevice in the body the fake asks for a device; with one it issues a token
        // named after that device.
        var server = new Server((_, _, body) => body.TryGetProperty("loginDevice", out var device)
            ? (HttpStatusCode.OK, new { ok = true, token = "access-" + device.GetString(), refreshToken = "refresh", user = new { username = "reader" } })
            : (HttpStatusCode.OK, (object)new
            {
                ok = true, requiresDeviceSelection = true, account = new { nickname = "读者", phone = "13800000001" },
                devices = new object[] { new { id = "main", label = "主设备", occupied = true }, new { id = "secondary:d1", label = "附属设备1" } }
            }));
        var api = new HaoZhuiApiClient(server);

        var required = await Assert.ThrowsAsync<LoginDeviceSelectionRequired>(() => api.LoginAsync("reader", "secret"));
        // Choices[1] is the second listed device, so the retry logs in as "secondary:d1".
        var chosen = await api.LoginAsync("reader", "secret", true, default, required.Choices[1].Id);

        Assert.Equal("access-secondary:d1", chosen.Session.Token);
        // Both login attempts sent selectDevice true.
        Assert.All(server.Calls, call => Assert.True(call.Body.GetProperty("selectDevice").GetBoolean()));
    }

    [Fact]
    public async Task IncompleteAnswersNeverPassForVerifiedOnes()
    {
        // Every reply is ok but carries neither a new token nor serverTime.
        var api = new HaoZhuiApiClient(new Server((_, _, _) => (HttpStatusCode.OK, new { ok = true, user = new { isVip = true } })));
        // The cached session is VIP until 1900000000.
        var session = new UserSession("reader", "读者", "incomplete-access", "incomplete-refresh", 1800000000, true, 1900000000);

        // A refresh without a new credential is not a revocation, and a membership answer without
        // server time keeps the cached state but cannot start new playback.
        var refresh = await Assert.ThrowsAsync<IOException>(() => api.RefreshTokenAsync(session));
        Assert.False(AccountSessionPolicy.IsDefinitiveRefreshFailure(refresh));
        // Without the playback requirement, the lookup returns a session equal to the cached one.
        Assert.Equal(session, await api.GetCurrentUserAsync(session));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCurrentUserAsync(session, default, true));
        await Assert.ThrowsAsync<IOException>(() => api.WaitAccountRestrictionAsync(session));
        Assert.False(PlaybackAccess.Permits(session));
    }

    [Fact]
    public async Task PinnedCallsUseTheirOwnTransportAndRefuseLocally()
    {
        var normal = new Server((_, _, _) => (HttpStatusCode.OK, new { ok = true }));
        var pinned = new Server((route, _, _) => route == "POST ai/chat"
            ? (HttpStatusCode.InternalServerError, new { ok = false, error = "private-error", message = "secret upstream details" })
            : (HttpStatusCode.OK, (object)new { ok = true, wallet = new { balanceText = "1积分" } }));
        // The second handler serves the pinned calls.
        var api = new HaoZhuiApiClient(normal, pinned);
        var manager = new UserSession("manager", "管理", "manager-access", "", 0, CanManageVip: true);

        await api.ManagerPointsRequestAsync(manager, "lookup", new { phone = "13800000007" });
        // A copy without CanManageVip is refused locally; the pinned call list shows it sent
        // nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ManagerPointsRequestAsync(manager with { CanManageVip = false }, "lookup", null));
        // An unknown action is refused locally as well.
        await Assert.ThrowsAsync<ArgumentException>(() => api.ManagerPointsRequestAsync(manager, "reverse", null));
        var chat = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() =>
            api.SendAiChatAsync(manager, new AiChatRequest("glm-4-flash", [new AiChatMessage("user", "你好")])));

        // The status code survives, but the server's error and message text are not copied into
        // the exception.
        Assert.Equal(500, chat.Code);
        Assert.DoesNotContain("secret", chat.Message);
        Assert.DoesNotContain("private", chat.Error);
        Assert.Equal(["POST manager/ai-points/lookup", "POST ai/chat"], pinned.Calls.Select(c => c.Route));
        // The normal transport saw none of the pinned calls.
        Assert.Empty(normal.Calls);
    }

    [Fact]
    public async Task MusicProxyUnwrapsTheUpstreamTextAndRefusesAnotherSource()
    {
        // The upstream route returns its data as JSON text that echoes the query; other routes
        // return a source name and an array.
        var server = new Server((route, _, body) => route.StartsWith("POST music/upstream", StringComparison.Ordinal)
            ? (HttpStatusCode.OK, new { success = true, data = "{\"data\":[\"" + body.GetProperty("query").GetString() + "\"]}" })
            : (HttpStatusCode.OK, (object)new { success = true, source = "wyy", data = new[] { new { id = "1" } } }));
        var api = new HaoZhuiApiClient(server);

        // The query part of the path reaches the server and the inner text comes back unwrapped.
        Assert.Equal("{\"data\":[\"type=kw_lrc&id=7\"]}", await api.GetMusicUpstreamProxyTextAsync("/v2/music/api/?type=kw_lrc&id=7"));
        // The data array is returned as JSON text.
        Assert.Equal("[{\"id\":\"1\"}]", await api.GetMusicSearchProxyTextAsync("1,2", "wyy", "id", 1, 30));
        // The reply names source "wyy" while "qq" was asked for, so the client refuses it after
        // sending the request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetMusicSearchProxyTextAsync("歌", "qq", "song", 2, 30));
        // The comma in the id list is percent-encoded.
        Assert.Equal("GET music/id?source=wyy&ids=1%2C2", server.Calls[1].Route);
        Assert.Equal("GET music/search?keyword=%E6%AD%8C&source=qq&type=song&page=2&limit=30", server.Calls[2].Route);
    }

    [Fact]
    public async Task LiveDirectoryRetriesOnlyReplayableTemporaryFailures()
    {
        int attempts = 0;
        // Fails on the first attempt only, then yields 42, so a result of 42 means exactly one
        // retry happened.
        Task<int> FailOnce(Exception error) => ++attempts == 1 ? Task.FromException<int>(error) : Task.FromResult(42);
        // Skips the delay between attempts.
        Func<CancellationToken, Task> noWait = _ => Task.CompletedTask;

        Assert.Equal(42, await HaoZhuiApiClient.RetryLiveDirectoryAsync(true, () => FailOnce(new HttpRequestException("reset")), default, noWait));
        attempts = 0;
        // A 503 API error counts as temporary and is retried.
        Assert.Equal(42, await HaoZhuiApiClient.RetryLiveDirectoryAsync(true, () => FailOnce(new HaoZhuiApiClient.ApiException(503, "", "", 0)), default, noWait));
        // Not replayable, 401, a TLS authentication failure and invalid data must each fail on the
        // first attempt.
        foreach (var (replayable, error) in new (bool, Exception)[]
        {
            (false, new HttpRequestException("reset")),
            (true, new HaoZhuiApiClient.ApiException(401, "unauthorized", "", 0)),
            (true, new HttpRequestException("tls", new System.Security.Authentication.AuthenticationException())),
            (true, new InvalidDataException())
        })
        {
            attempts = 0;
            var thrown = await Assert.ThrowsAnyAsync<Exception>(() => HaoZhuiApiClient.RetryLiveDirectoryAsync(replayable, () => FailOnce(error), default, noWait));
            // The original exception is rethrown, not wrapped.
            Assert.Same(error, thrown);
            Assert.Equal(1, attempts);
        }
    }

    [Fact]
    public void HongKongLiveLinksAndLineReferencesAreExact()
    {
        // Two 64-character strings stand in for the path id and the p parameter.
        string a = new('a', 64), b = new('b', 64);
        var media = "https://203.0.113.20/pririria_live/play/news_1/" + a + ".m3u8?p=" + b;
        Assert.True(HaoZhuiApiClient.IsHongKongLiveMediaUrl(media));
        // An extra query parameter or plain http makes the link not match.
        Assert.False(HaoZhuiApiClient.IsHongKongLiveMediaUrl(media + "&token=x"));
        Assert.False(HaoZhuiApiClient.IsHongKongLiveMediaUrl(media.Replace("https:", "http:")));
        // Redaction removes the p value from a log line.
        Assert.DoesNotContain(b, HaoZhuiApiClient.RedactHongKongLiveLog("open " + media + " failed"));

        // A catalog line under BaseUrl yields its 64-character id.
        Assert.True(HaoZhuiApiClient.TryLiveCatalogReference(HaoZhuiApiClient.BaseUrl + "/api/live/line/news/" + a + ".m3u8", out var line));
        Assert.Equal(a, line);
        Assert.False(HaoZhuiApiClient.TryLiveCatalogReference(HaoZhuiApiClient.BaseUrl + "/api/live/line/news/" + a + ".m3u8?x=1", out _));
        // A 63-character id is rejected.
        Assert.Throws<InvalidDataException>(() => HaoZhuiApiClient.LiveCatalogLineId(a[1..] + ".m3u8"));
        var detail = HaoZhuiApiClient.LiveDirectoryFailureDetail(new IOException("x", new HttpRequestException("https://example.test/?p=" + b)));
        // The detail names only the stage and the chain of exception types, with no messages or
        // URLs.
        Assert.Equal("stage=hongkong_directory error=IOException>HttpRequestException", detail);
    }
}
