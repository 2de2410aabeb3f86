/*
 * Drives HaoZhuiApiClient, MediaUsage, MusicClient and SourceOrderStore against a BusinessServer
 * that each test starts and disposes on its own, through the Client helper. Accounts are either
 * created first with AdminAsync or logged into as ones the server already knows. MediaUsage and
 * PlaybackAccess hold process-wide state, so the tests that touch them clear or restore it in
 * finally blocks before returning.
 */
namespace RenlaBex.Tests;

// The app's own business client against the stand-in (stubs/business-server) over verified TLS.
public class BusinessServerTests
{
    /// <summary>
    /// Each call builds a new client whose handler, from CreateMusicRecognitionHandler, is wrapped
    /// in BusinessServer.Reroute with this server's origin, so every test talks to its own server.
    /// </summary>
    private static HaoZhuiApiClient Client(BusinessServer server) =>
        new(new BusinessServer.Reroute(server.Origin, HaoZhuiApiClient.CreateMusicRecognitionHandler()));

    [Fact]
    public async Task LoginSucceedsForASetUpUserAndAWrongPasswordGetsTheServersMessage()
    {
        using var server = new BusinessServer();
        // The account has to exist before LoginAsync; the nickname set here is what both the login
        // session and GetCurrentUserAsync return.
        await server.AdminAsync("user", new { username = "13900000009", password = "right-password", nickname = "测试读者" });
        var api = Client(server);
        var login = await api.LoginAsync("13900000009", "right-password");
        Assert.Equal("测试读者", login.Session.Nickname);
        Assert.False(login.Session.IsVip);
        Assert.Equal("测试读者", (await api.GetCurrentUserAsync(login.Session)).Nickname);
        // A refused login surfaces as ApiException, carrying code 401 and the server's message
        // text unchanged.
        var refused = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => api.LoginAsync("13900000009", "wrong-password"));
        Assert.Equal(401, refused.Code);
        Assert.Equal("账号或密码不正确", refused.Message);
    }

    [Fact]
    public async Task FreeTierCountsPlaysPerDayAndVipFromTheTestsOwnCallLiftsTheLimit()
    {
        using var server = new BusinessServer();
        var api = Client(server);
        // This account is logged into without an AdminAsync call, so the server knows it from the
        // start; it begins as a free account, as the play limit below shows.
        var session = (await api.LoginAsync("13800000002", "renlabex-second")).Session;
        // Play records live in MediaUsage's static state, so they are cleared before counting
        // starts and again in finally, leaving other tests to begin from zero.
        MediaUsage.ResetPlayback();
        try
        {
            // Ten distinct episodes, episode-0 to episode-9, use up the free day's allowance, so
            // the eleventh distinct one below is refused.
            for (var play = 0; play < 10; play++)
                await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-" + play);
            // Pausing and resuming the current episode reuses its operation and is not counted again.
            await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-9");
            // The refusal carries the error code daily_play_limit and a message naming 会员, and the
            // refused episode is left not ready.
            var refused = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(
                () => MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-10"));
            Assert.Equal("daily_play_limit", refused.Error);
            Assert.Contains("会员", refused.Message);
            Assert.False(MediaUsage.Ready(session, "haozhui", "episode-10"));

            // Grants VIP for one day (now plus 86400 seconds), then re-reads the user with
            // requirePlaybackStatus so the session shows it before the refused episode is tried
            // again.
            await server.AdminAsync("vip", new { username = "13800000002", vipExpireAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400 });
            session = await api.GetCurrentUserAsync(session, requirePlaybackStatus: true);
            Assert.True(session.IsVip);
            await MediaUsage.BeginAsync(api, session, "play", "haozhui", "episode-10");
            Assert.True(MediaUsage.Ready(session, "haozhui", "episode-10"));
        }
        finally
        {
            MediaUsage.ResetPlayback();
            // Withdraws this session's token from PlaybackAccess, alongside the play reset.
            PlaybackAccess.Revoke(session.Token);
        }
    }

    // 好听 against the stand-in: a platform playlist, its song's singer, an MV search, the song's AI
    // analysis read aloud, and a song file that passes the 标准 (128 kbps) check of its download.
    [Fact]
    public async Task MusicPlaylistSingerMvAnalysisSpeechAndSongQuality()
    {
        using var server = new BusinessServer();
        var api = Client(server);
        var music = new MusicClient(api);
        // Reads page 1 of the first qq platform playlist entry; the server returns these two songs
        // in this order, and the second one is used for the rest of the test.
        var playlist = await music.GetAlbumSongsAsync(MusicClient.MusicPlatformPlaylistEntries("qq")[0], 1);
        Assert.Equal(["晴天小调", "夜航"], playlist.Select(song => song.Name));
        var song = playlist[1];
        Assert.Equal(["夜航"], (await music.GetAlbumSongsAsync(MusicClient.CreateDetailCollection(song, "artist"), 1)).Select(s => s.Name));
        // The MV search yields exactly one result, and its URL names the qq_mv type.
        Assert.Contains("type=qq_mv", Assert.Single(await music.SearchAsync("夜航", "qq", "mv")).Url);
        var session = (await api.LoginAsync("13800000002", "renlabex-second")).Session;
        var analysis = await api.GenerateMusicAnalysisAsync(session, song, await music.GetLyricsAsync(song));
        Assert.Equal("AI分析：夜航 - 海风乐队", analysis.Title);
        Assert.StartsWith("《夜航》由海风乐队演唱，收录在专辑《远方》中。", analysis.Analysis);
        var speech = await api.GenerateMusicTtsAudioAsync(session, analysis.Analysis, analysis.Title);
        // 酷狗 asks by hash: its 标准 tier, the song kept in 我的歌单 and its lyric find the song the row names.
        var kg = Assert.Single(await music.SearchAsync("晴天", "kg", "song"));
        // 酷狗 ids must be exactly 32 lowercase hexadecimal characters; \A and \z forbid anything
        // before or after them, including a trailing newline.
        Assert.Matches("\\A[0-9a-f]{32}\\z", kg.Id);
        var standard = Assert.Single(await music.GetPlaybackQualitiesAsync(kg));
        // Serializes the song as a 我的歌单 entry and reads it back, so the playback and lyric calls
        // below work from the stored form rather than from the search result.
        var kept = PersonalPlaylists.ReadSong(System.Text.Json.JsonSerializer.SerializeToElement(PersonalPlaylists.Song(kg), PersonalPlaylists.Json));
        // Resolving media URLs asks PlaybackAccess for a token; the provider is set only for these
        // calls and cleared in finally.
        PlaybackAccess.TokenProvider = () => session.Token;
        try
        {
            // Both the 标准 quality URL and the URL rebuilt from the kept entry must resolve to the
            // same song.mp3 file.
            Assert.Equal(("标准 4M", "song.mp3", "song.mp3"), (standard.Label, Path.GetFileName(await music.ResolveMusicMediaUrlAsync(standard.Url)),
                Path.GetFileName(await music.ResolveMusicMediaUrlAsync(MusicClient.MusicPlaybackUrl(kept)))));
        }
        finally { PlaybackAccess.TokenProvider = null; }
        Assert.Contains("晴天小调 - 林间", await music.GetLyricsAsync(kept));
        var files = Run.TempDir();
        File.WriteAllBytes(Path.Combine(files, "speech.mp3"), speech.Audio);
        Assert.Equal(("mp3", "MP3"), (speech.Format, MusicDownloadQuality.Inspect(Path.Combine(files, "speech.mp3")).Codec));
        using var http = new HttpClient();
        // Fetches the song file straight from the server's /media path and runs Validate on it
        // against the 标准 label; no assertion follows the call.
        File.WriteAllBytes(Path.Combine(files, "song.m4a"), await http.GetByteArrayAsync(server.Origin + "/media/song.m4a"));
        MusicDownloadQuality.Validate(Path.Combine(files, "song.m4a"), MusicClient.MusicPlaybackUrl(song), "标准");
    }

    // 站点排序 saved on one device reaches the account's other device through the sync.
    [Fact]
    public async Task ASavedSourceOrderIsAcknowledgedAndReachesAnotherDevice()
    {
        using var server = new BusinessServer();
        var api = Client(server);
        var session = (await api.LoginAsync("13800000001", "renlabex-test")).Session;
        // Two stores for the same account, each in its own folder, act as two devices that share
        // one server.
        var first = new SourceOrderStore(Run.TempDir(), "13800000001", new AppSettings());
        var second = new SourceOrderStore(Run.TempDir(), "13800000001", new AppSettings());
        // Sends the store's request, passes the server's reply to Accept together with that same
        // request and a callback returning true, and requires Accept to report true.
        async Task Sync(SourceOrderStore store)
        {
            var request = store.Request();
            Assert.True(store.Accept(request, await api.SyncSourceOrderAsync(session, request), () => true));
        }
        first.Change("video", ["youku", "all", "iqiyi"]);
        await Sync(first);
        // After its own sync the first store has nothing pending, and the second store, which made
        // no change, receives the order through its sync.
        Assert.False(first.HasPending);
        await Sync(second);
        Assert.Equal(["youku", "all", "iqiyi"], second.List("video"));
    }
}
