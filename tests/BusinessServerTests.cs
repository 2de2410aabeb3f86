namespace RenlaBex.Tests;

// The app's own business client against the stand-in (stubs/business-server) over verified TLS.
public class BusinessServerTests
{
    private static HaoZhuiApiClient Client(BusinessServer server) =>
        new(new BusinessServer.Reroute(server.Origin, HaoZhuiApiClient.CreateMusicRecognitionHandler()));

    [Fact]
    public async Task LoginSucceedsForASetUpUserAndAWrongPasswordGetsTheServersMessage()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("user", new { username = "13900000009", password = "right-password", nickname = "测试读者" });
        var api = Client(server);
        var login = await api.LoginAsync("13900000009", "right-password");
        Assert.Equal("测试读者", login.Session.Nickname);
        Assert.False(login.Session.IsVip);
        Assert.Equal("测试读者", (await api.GetCurrentUserAsync(login.Session)).Nickname);
        var refused = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.LoginAsync("13900000009", "wrong-password"));
        Assert.Equal(401, refused.Code);
        Assert.Equal("账号或密码不正确", refused.Message);
    }

    [Fact]
    public async Task FreeTierCountsPlaysPerDayAndVipFromTheTestsOwnCallLiftsTheLimit()
    {
        using var server = new BusinessServer();
        var api = Client(server);
        var session = (await api.LoginAsync("13800000002", "renlabex-second")).Session;
        MediaUsage.ResetPlayback();
        try
        {
            for (var play = 0; play < 10; play++)
                await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-" + play);
            // Pausing and resuming the current episode reuses its operation and is not counted again.
            await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-9");
            var refused = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(
                () => MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-10"));
            Assert.Equal("daily_play_limit", refused.Error);
            Assert.Contains("会员", refused.Message);
            Assert.False(MediaUsage.Ready(session, "haozhui", "episode-10"));

            await server.AdminAsync("vip", new { username = "13800000002", vipExpireAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400 });
            session = await api.GetCurrentUserAsync(session, requirePlaybackStatus: true);
            Assert.True(session.IsVip);
            await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-10");
            Assert.True(MediaUsage.Ready(session, "haozhui", "episode-10"));
        }
        finally
        {
            MediaUsage.ResetPlayback();
            PlaybackAccess.Revoke(session.Token);
        }
    }

    // 站点排序 saved on one device reaches the account's other device through the sync.
    [Fact]
    public async Task ASavedSourceOrderIsAcknowledgedAndReachesAnotherDevice()
    {
        using var server = new BusinessServer();
        var api = Client(server);
        var session = (await api.LoginAsync("13800000001", "renlabex-test")).Session;
        var first = new SourceOrderStore(Run.TempDir(), "13800000001", new AppSettings());
        var second = new SourceOrderStore(Run.TempDir(), "13800000001", new AppSettings());
        async Task Sync(SourceOrderStore store)
        {
            var request = store.Request();
            Assert.True(store.Accept(request, await api.SyncSourceOrderAsync(session, request), () => true));
        }
        first.Change("video", ["youku", "all", "iqiyi"]);
        await Sync(first);
        Assert.False(first.HasPending);
        await Sync(second);
        Assert.Equal(["youku", "all", "iqiyi"], second.List("video"));
    }
}
