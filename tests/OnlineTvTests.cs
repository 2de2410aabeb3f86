/*
 * Tests the online TV client against an in-memory HTTP handler or an injected fetch function. The
 * cases cover catalog loading and saving, the client's behaviour after the server rejects a token,
 * refresh back-off, line resolution, replay guides and the TV page's first visit. Server answers
 * each request through a function the test supplies and records method and path. PermittedSession
 * grants a playback permit first, and Playlist, Manifest and Directory build the reply shapes a
 * catalog load reads. Permits are kept per token in PlaybackAccess, so each test uses its own
 * token.
 */
using System.Net;
using System.Text.Json;

namespace RenlaBex.Tests;

public class OnlineTvTests
{
    /// <summary>
    /// 64 repeated characters, used as identity and revision in catalog replies and as the first
    /// line key in playlists.
    /// </summary>
    private static readonly string Hex = new('a', 64);

    /// <summary>Answers each request from a function of (method and path-and-query, body) and records the routes.</summary>
    private sealed class Server(Func<string, string, (HttpStatusCode Status, string Reply)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Locked on itself since requests may arrive concurrently; tests compare it only after
        /// their calls complete.
        /// </summary>
        internal readonly List<string> Routes = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A route is the method plus path and query; a request without content is answered as
            // if its body were empty.
            var route = request.Method + " " + request.RequestUri!.PathAndQuery;
            lock (Routes) Routes.Add(route);
            var (status, reply) = answer(route, request.Content is null ? "" : await request.Content.ReadAsStringAsync());
            // Every reply is labelled as JSON whatever its status, so error bodies reach the
            // client's JSON handling too.
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Registers the token with PlaybackAccess for one hour from now and builds a session expiring
    /// at the same time.
    /// </summary>
    private static UserSession PermittedSession(string token)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        PlaybackAccess.Accept(token, now, now + 3600, true, Environment.TickCount64);
        return new UserSession("tv-account", "测试", token, "", now + 3600, true, now + 3600);
    }

    /// <summary>
    /// One 中央台 entry per name; the i-th line key is 64 copies of 'a' + i, so the first equals Hex
    /// and the second is all 'b'.
    /// </summary>
    private static string Playlist(string source, params string[] names) =>
        "#EXTM3U\n" + string.Concat(names.Select((name, i) => $"#EXTINF:-1 group-title=\"中央台\",{name}\n"
            + HaoZhuiApiClient.BaseUrl + "/api/live/line/" + source + "/" + new string((char)('a' + i), 64) + ".m3u8\n"));

    /// <summary>
    /// The catalog manifest: one complete source named alpha with the caller's revision.
    /// </summary>
    private static string Manifest(string revision) => JsonSerializer.Serialize(new
    {
        success = true, code = 1, complete = true, sources = new[] { new { id = "alpha", name = "甲", identity = Hex, revision } }
    });

    /// <summary>
    /// The reply for one source, carrying the playlist text for alpha.
    /// </summary>
    private static string Directory(string revision, string playlist) => JsonSerializer.Serialize(new
    {
        success = true, code = 1, id = "alpha", identity = Hex, revision, playlist
    });

    [Fact]
    public async Task CatalogAndLineLoadingSelfChecksPass()
    {
        // Both built-in self-check routines must report success.
        Assert.True(OnlineTvCatalogSelfCheck.Run());
        Assert.True(await OnlineTvLineLoadingSelfCheck.RunAsync());
    }

    [Fact]
    public async Task CatalogCacheSelfCheckPasses()
    {
        // The category rows count the radio root's stations, so the radio index must be readable.
        var index = Path.Combine(AppContext.BaseDirectory, "radio_stations.json");
        // The index is written only when missing and deleted only if this test wrote it, so an
        // existing index beside the test binaries survives.
        var written = !File.Exists(index);
        if (written) File.WriteAllText(index, "{\"count\":1,\"blocks\":[{\"category\":\"测试\",\"offset\":0,\"length\":1,\"count\":1,\"sha256\":\"\"}]}");
        try
        {
            // The self-check's result must include the case where an old token's response must not
            // overwrite the directory.
            Assert.Contains("old-token-response-cannot-overwrite-directory", await OnlineTvCatalogCacheSelfCheck.RunAsync());
        }
        finally
        {
            if (written) File.Delete(index);
        }
    }

    [Fact]
    public void BuildCatalogSortsChannelsIntoCategoriesAndAreas()
    {
        // Nine (name, group) rows, each turned into a LiveLine with its own URL: two spellings of
        // one channel, same-named locals in two provinces, a radio row and a row without group.
        var catalog = OnlineTvClient.BuildCatalog(new[]
        {
            ("CCTV1", "央视"), ("CCTV-1 (1080p)", "央视备用"), ("湖南卫视", "卫视"), ("都市频道", "河南专区"),
            ("都市频道", "上海专区"), ("凤凰中文", "港澳台"), ("金鹰卡通", "少儿"), ("山东广播", "广播电台"), ("无名台", "")
        }.Select((row, i) => new LiveLine(row.Item1, $"https://tv.example.test/{i}.m3u8", "源", LiveRequestHeaders.Empty, row.Item2, "")), 1);

        // Categories come in a fixed order, including 赛事直播, which no row fills, so empty
        // categories are still listed.
        Assert.Equal(["中央台", "卫视台", "港澳台", "少儿频道", "地方台", "赛事直播", "广播电台"], catalog.Categories.Select(c => c.Name));
        var cctv1 = Assert.Single(catalog.Categories[0].Channels);
        // CCTV1 and the spaced, resolution-tagged spelling merge into one channel with a
        // normalized name and both lines.
        Assert.Equal(("CCTV-1 综合", 2), (cctv1.Name, cctv1.Lines.Count));
        Assert.Equal("湖南卫视", Assert.Single(catalog.Categories[1].Channels).Name);
        Assert.Equal("凤凰中文", Assert.Single(catalog.Categories[2].Channels).Name);
        Assert.Equal("金鹰卡通", Assert.Single(catalog.Categories[3].Channels).Name);
        // Index 4 holds the local areas and index 6 the radio stations, instead of plain channel
        // lists.
        Assert.True(catalog.Categories[4].IsLocalRoot && catalog.Categories[6].IsRadioRoot);
        // Same local name in two provinces stays two channels; radio never becomes a channel.
        Assert.Equal([("河南", "河南都市"), ("上海", "上海都市"), ("其他地区", "无名台")],
            catalog.LocalAreas.Select(a => (a.Name, Assert.Single(a.Channels).Name)));
        // Seven channels: the merged CCTV-1, 湖南卫视, 凤凰中文, 金鹰卡通, the two 都市 channels and 无名台; the
        // radio row is not counted.
        Assert.Equal(7, catalog.AllChannels.Count);
    }

    [Fact]
    public async Task DeniedTokenRevokesThePermitDeletesTheSavedListAndIsNotAskedAgain()
    {
        // While denied is false, the catalog route gets the manifest and every other route the
        // alpha directory; once true, every request gets 401.
        var denied = false;
        var server = new Server((route, _) => denied
            ? (HttpStatusCode.Unauthorized, "{\"ok\":false,\"error\":\"unauthorized\",\"message\":\"未登录\"}")
            : route.EndsWith("/api/live/catalog", StringComparison.Ordinal)
                ? (HttpStatusCode.OK, Manifest(Hex))
                : (HttpStatusCode.OK, Directory(Hex, Playlist("alpha", "CCTV1", "CCTV2"))));
        var session = PermittedSession("tv-denied-token");
        var file = Path.Combine(Run.TempDir(), "live.enc");
        // With no fetch function given, the client goes through HaoZhuiApiClient and so through
        // the handler.
        var client = new OnlineTvClient(new HaoZhuiApiClient(server), () => session, file, null, null);

        var catalog = await client.LoadCatalogAsync();
        Assert.Equal(2, catalog.AllChannels.Count);
        Assert.True(File.Exists(file));
        // A first load makes exactly two requests, the manifest and then alpha's directory.
        Assert.Equal(["GET " + HaoZhuiApiClient.ApiPrefix + "live/catalog", "GET " + HaoZhuiApiClient.ApiPrefix + "live/catalog/alpha"],
            server.Routes);

        denied = true;
        var error = await Assert.ThrowsAsync<HaoZhuiApiClient.ApiException>(() => client.LoadCatalogAsync());
        // ApiException carries the HTTP status as Code.
        Assert.Equal(401, error.Code);
        // A 401 revokes the permit, deletes the saved list, stops reporting a refresh as due and
        // leaves nothing to restore.
        Assert.False(PlaybackAccess.Permits(session));
        Assert.False(File.Exists(file));
        Assert.False(client.CatalogRefreshDue);
        Assert.Null(await client.RestoreSavedCatalogAsync(default));
        // The rejected token is never sent again, however often the form asks.
        await client.LoadCatalogAsync();
        await client.LoadCatalogAsync();
        // Three routes: the first load's two plus the one rejected manifest request; the later
        // loads return without a request.
        Assert.Equal(3, server.Routes.Count);
    }

    [Fact]
    public async Task FailuresBackOffAndSuccessWaitsFiveMinutes()
    {
        // An injected clock, so back-off is checked by moving time instead of waiting.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var failing = true;
        var session = PermittedSession("tv-backoff-token");
        var progress = new List<LiveConfigurationProgress>();
        // An empty id asks for the manifest and any other id for that source's directory; while
        // failing is set, every fetch fails with IOException.
        var client = new OnlineTvClient(new HaoZhuiApiClient(), () => session, Path.Combine(Run.TempDir(), "live.enc"),
            (id, _, _) => failing
                ? Task.FromException<JsonDocument>(new IOException("offline"))
                : Task.FromResult(JsonDocument.Parse(id.Length == 0 ? Manifest(Hex) : Directory(Hex, Playlist("alpha", "CCTV1")))),
            () => now);

        Assert.True(client.CatalogRefreshDue);
        // Failures wait 15, 30, 60 and again 60 seconds: one second before each wait ends no
        // refresh is due, at its end it is, so the wait doubles up to 60.
        foreach (var seconds in new[] { 15, 30, 60, 60 })
        {
            await Assert.ThrowsAsync<IOException>(() => client.LoadCatalogAsync(default, null, progress.Add));
            // A failed load also ends its progress reports with a Failed update.
            Assert.True(progress.Last().Failed);
            now = now.AddSeconds(seconds - 1);
            Assert.False(client.CatalogRefreshDue);
            now = now.AddSeconds(1);
            Assert.True(client.CatalogRefreshDue);
        }
        failing = false;
        // Success resets the schedule: the next refresh falls due 300 seconds later and not at
        // 299.
        await client.LoadCatalogAsync(default, null, progress.Add);
        Assert.True(progress.Last().Complete);
        now = now.AddSeconds(299);
        Assert.False(client.CatalogRefreshDue);
        now = now.AddSeconds(1);
        Assert.True(client.CatalogRefreshDue);
    }

    [Fact]
    public async Task ResolveLineAsksTheServerOnceAndAcceptsOnlyLiveMediaLinks()
    {
        // A live-origin media link with a 64-character key and a 64-character p parameter, the
        // shape the client accepts.
        var media = BusinessEndpoint.LiveOrigin + "/pririria_live/play/cctv1/" + Hex + ".m3u8?p=" + new string('b', 64);
        var reply = media;
        // Replies with whatever reply holds at call time, so the test can swap in a link
        // elsewhere.
        var server = new Server((route, _) => (HttpStatusCode.OK, JsonSerializer.Serialize(new { ok = true, url = reply })));
        var session = PermittedSession("tv-resolve-token");
        var client = new OnlineTvClient(new HaoZhuiApiClient(server), () => session, Path.Combine(Run.TempDir(), "live.enc"), null, null);
        var reference = new LiveLine("CCTV1", HaoZhuiApiClient.BaseUrl + "/api/live/line/alpha/" + Hex + ".m3u8", "甲", LiveRequestHeaders.Empty);

        Assert.Equal(media, await client.ResolveLineAsync(reference));
        // Resolution is one POST to the reference URL's own path and query.
        Assert.Equal("POST " + new Uri(reference.Url).PathAndQuery, Assert.Single(server.Routes));
        // A link outside the live origin is refused with InvalidDataException.
        reply = "https://elsewhere.example/live.m3u8";
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ResolveLineAsync(reference));
        // A line from a public source plays as it is.
        Assert.Equal("https://tv.example.test/1.m3u8",
            await client.ResolveLineAsync(reference with { Url = "https://tv.example.test/1.m3u8" }));
        // After revocation a server line throws before any request; the count stays at two, the
        // accepted and the refused resolution.
        PlaybackAccess.Revoke(session.Token);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ResolveLineAsync(reference));
        Assert.Equal(2, server.Routes.Count);
    }

    [Fact]
    public async Task ReplayProgramsAndLinksComeFromTheGuideAndTheLiveApi()
    {
        // At least a week of replay dates is offered.
        Assert.True(TvReplayClient.CreateReplayDates().Count >= 7);
        var start = DateTimeOffset.Now.AddHours(-3).ToUnixTimeSeconds();
        var liveUrls = new[] { "https://live.example.test/cctv1/index.m3u8" };
        // Guide routes, those containing /epg/, get a cb(...) wrapped reply listing one program;
        // every other route gets the live API reply mapping hls1, hls2 and so on to liveUrls.
        var server = new Server((route, _) => (HttpStatusCode.OK, route.Contains("/epg/")
            ? "cb(" + JsonSerializer.Serialize(new { data = new { cctv1 = new { list = new[]
                { new { title = "新闻联播", startTime = start, endTime = start + 1800 } } } } }) + ")"
            : JsonSerializer.Serialize(new { ack = "yes", hls_url = liveUrls.Select((url, i) => (url, i)).ToDictionary(x => "hls" + (x.i + 1), x => x.url) })));
        var replay = new TvReplayClient(server);
        var channel = new LiveChannel("CCTV-1 综合", ["CCTV1"], [], false, "online:CCTV-1 综合");

        var program = Assert.Single(await replay.FetchReplayProgramsAsync(channel, DateTime.Today));
        // The guide gives seconds; the program holds milliseconds, e.g. start * 1000.
        Assert.Equal(("新闻联播", "cctv1", start * 1000, (start + 1800) * 1000), (program.Title, program.ChannelId, program.StartMs, program.EndMs));
        // A replay link is the live URL with begintimeabs and endtimeabs set to the program's
        // millisecond bounds.
        Assert.Equal(["https://live.example.test/cctv1/index.m3u8?begintimeabs=" + start * 1000 + "&endtimeabs=" + (start + 1800) * 1000],
            await replay.ResolveFreshReplayProgramUrlsAsync(program));
        var official = await replay.ResolveOfficialCctvLiveLinesAsync(channel);
        // One URL from the live API becomes one line with its Referer header set.
        Assert.Equal((1, false, "https://tv.cctv.com/"), (official.ApiUrlCount, official.BlockedByCdrmOnly, Assert.Single(official.Lines).Headers.Referer));

        // When every link the live API gives needs CDRM, nothing is offered.
        liveUrls = ["https://live.example.test/cdrm/cctv1/index.m3u8"];
        official = await replay.ResolveOfficialCctvLiveLinesAsync(channel);
        // ApiUrlCount still counts the dropped URL, and BlockedByCdrmOnly reports that every URL
        // was dropped.
        Assert.Equal((1, true, 0), (official.ApiUrlCount, official.BlockedByCdrmOnly, official.Lines.Count));
        // Replay links come from the same live URLs, so none are left either.
        Assert.Empty(await replay.ResolveFreshReplayProgramUrlsAsync(program));
        Assert.Contains(server.Routes, route => route.StartsWith("GET /api2/live.do?client=html5&channel=pa://cctv_p2p_hdcctv1", StringComparison.Ordinal));
    }

    [Fact]
    public void ACatalogLoadedBeforeTheFirstVisitOpensTheTvPageAtItsCategories()
    {
        // The form in a fresh AppDomain whose hosts are a closed local port, so nothing leaves the machine.
        string[] hosts = ["RENLABEX_BUSINESS_URL", "RENLABEX_LIVE_URL", "RENLABEX_CCTV_URL", "RENLABEX_DOWNLOADS_URL", "RENLABEX_UPDATES_URL", "RENLABEX_COMPONENTS_URL", "RENLABEX_FILES_URL", "RENLABEX_VBUS_URL"];
        // Keeps the earlier values so the finally block restores them; an unset variable is
        // restored to null, which removes it.
        var saved = hosts.Select(Environment.GetEnvironmentVariable).ToArray();
        foreach (var host in hosts) Environment.SetEnvironmentVariable(host, "https://127.0.0.1:1");
        // A separate AppDomain with the current setup gives the form its own static state.
        var domain = AppDomain.CreateDomain("tv-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // TvPageDriver derives from MarshalByRefObject, so it is created in the new domain and
            // called through a proxy.
            var driver = (TvPageDriver)domain.CreateInstanceAndUnwrap(typeof(TvPageDriver).Assembly.FullName!, typeof(TvPageDriver).FullName!);
            // One row: the single category with its channel count.
            Assert.Equal(["中央台，1 个频道"], driver.FirstVisitRows());
        }
        finally
        {
            for (var i = 0; i < hosts.Length; i++) Environment.SetEnvironmentVariable(hosts[i], saved[i]);
        }
    }
}

/// <summary>Runs in the test's AppDomain: a catalog already held (as the startup preload leaves it), then the 好看 page's first visit.</summary>
public sealed class TvPageDriver : MarshalByRefObject
{
    /// <summary>
    /// Plants a catalog in the private _liveCatalog before the page is selected, so the first visit
    /// finds it already loaded. It then selects main page 1, runs LoadHaokanTabAsync to completion
    /// and returns the texts of the _haokanItems rows.
    /// </summary>
    public string[] FirstVisitRows()
    {
        const System.Reflection.BindingFlags member = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        var channel = new LiveChannel("CCTV-1 综合", ["CCTV-1"], []);
        typeof(WinFormsMainForm).GetField("_liveCatalog", member)!.SetValue(form, new LiveCatalog([new LiveCategory("中央台", "", [channel])], [], [channel], 1, 1));
        typeof(WinFormsMainForm).GetMethod("SelectMainPage", member, null, [typeof(int)], null)!.Invoke(form, [1]);
        ((Task)typeof(WinFormsMainForm).GetMethod("LoadHaokanTabAsync", member)!.Invoke(form, null)!).GetAwaiter().GetResult();
        return [.. ((List<HaokanListItem>)typeof(WinFormsMainForm).GetField("_haokanItems", member)!.GetValue(form)!).Select(item => item.Text)];
    }
}
