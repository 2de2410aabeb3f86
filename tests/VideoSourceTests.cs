/*
 * Tests HHKanClient's video-source rules and network flow, FavoriteResume and VideoFavorite keys,
 * and EpisodeNavigationPolicy. Several tests are pure functions: source normalization, rewriting
 * the old api host to BusinessEndpoint.OriginText, refusing removed sources, detail-page parsing
 * and playSource extraction. The network tests use either PageServer, a loopback listener
 * answering from a path-to-body function, or a BusinessServer. They follow search, then detail
 * lines, then episode page, then media URL, then a probe of the media start. PageServer counts
 * requests, so a test can show that refused URLs never reach the network.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RenlaBex.Tests;

// The 好追 video sources: the source list, address rewriting, detail-page lines, the client's
// search/lines/media job against a local server, favourites and episode navigation.
public class VideoSourceTests
{
    /// <summary>
    /// The old api host and root. DirectVideoPageUrl rewrites URLs under this base to the business
    /// origin.
    /// </summary>
    private const string OldApiBase = "http://haozhui.example/haozhui_api/public/index.php";
    /// <summary>
    /// A page on a removed source. Every URL built from it, even nested or double-escaped, must map
    /// to no address.
    /// </summary>
    private const string RemovedOfficialUrl = "https://www.mddcloud.com.cn/video/demo.html";

    [Fact]
    public void SourceEntryKeepsOrderMapsOldKeysAndFallsBackToAll()
    {
        // The checks of --video-source-entry-self-test (CliRunner.SourcesAndClock).
        string[] values = ["all", "hhkan", "youku", "mgtv", "bili", "sohu", "pptv", "iqiyi", "txvideo"];
        // The order of the values and labels is fixed, and each value lines up by index with its
        // label.
        Assert.Equal(values, HHKanClient.SearchSourceValues);
        Assert.Equal(["三方资源站", "好好看", "优酷", "芒果TV", "哔哩哔哩", "搜狐视频", "PPTV", "爱奇艺", "腾讯视频"], HHKanClient.SearchSourceLabels);
        // Each known value normalizes to itself.
        Assert.All(values, value => Assert.Equal(value, HHKanClient.NormalizeVideoSearchSource(value)));
        // Normalization trims, ignores case and maps aliases: " YK " becomes youku and bilibili
        // becomes bili.
        Assert.Equal(("youku", "bili", "腾讯视频"), (HHKanClient.NormalizeVideoSearchSource(" YK "), HHKanClient.NormalizeVideoSearchSource("bilibili"), HHKanClient.VideoSearchSourceLabel("txvideo")));
        // Unknown keys and mdd fall back to all. A null key gets the all label.
        Assert.Equal(("all", "all", "三方资源站"), (HHKanClient.NormalizeVideoSearchSource("unknown"), HHKanClient.NormalizeVideoSearchSource("mdd"), HHKanClient.VideoSearchSourceLabel(null)));
        Assert.False(HHKanClient.IsOfficialVideoSource("mdd"));
        Assert.False(HHKanClient.IsOfficialVideoSource("all"));
        // A play URL counts as official by its source query value; the host does not matter.
        Assert.True(HHKanClient.IsOfficialVideoPlayUrl("https://example.test/api/video/play?source=iqiyi&url=x"));
    }

    [Theory]
    [InlineData("/api/video/detail?source=hhkan&url=demo%26id%3D1")]
    [InlineData("/video/detail?url=%2Fdytt%2F123")]
    [InlineData("/play/resource.html?url=sample%2Bid")]
    [InlineData("/video/media/stream.m3u8?token=fixture")]
    public void OldApiHostMovesToTheBusinessOriginWithPathAndQueryAsWritten(string path)
    {
        // Only the origin is replaced. The root and the rest of the path and query are kept as
        // written, so %26 and %3D stay escaped.
        Assert.Equal(BusinessEndpoint.OriginText + "/haozhui_api/public/index.php" + path, HHKanClient.DirectVideoPageUrl(OldApiBase + path));
    }

    [Theory]
    [InlineData("https://haozhui.example/haozhui_update/desktop_latest.json")]
    [InlineData("http://example.test/haozhui_api/public/index.php/api/video/detail")]
    [InlineData("https://haozhui.example.example.test/haozhui_api/test")]
    [InlineData("https://vbus.cc/api/v1/programs")]
    public void OtherRootsHostsAndHostSuffixesStayUnchanged(string url)
    {
        // A different root on the old host, the same root on another host, and a host that only
        // starts with the old host name are all left as given.
        Assert.Equal(url, HHKanClient.DirectVideoPageUrl(url));
    }

    [Fact]
    public void RemovedSourcesGiveNoAddressEvenNestedAndDoubleEncoded()
    {
        foreach (var url in new[] { RemovedOfficialUrl, "mdd://com.tvbc.maiduidui/vod?uuid=demo",
            "https://haozhui.example/haozhui_api/public/index.php/api/video/detail?source=mdd&url=x",
            "https://example.test/detail?source=all&url=" + Uri.EscapeDataString(Uri.EscapeDataString(RemovedOfficialUrl)) })
            Assert.Equal("", HHKanClient.DirectVideoPageUrl(url));
        Assert.False(HHKanClient.IsDirectVideoMediaUrl("https://www.mddcloud.com.cn/video/test.mp4"));
        Assert.True(HHKanClient.IsDirectVideoMediaUrl("https://example.test/keep.mp4"));
        // Media URLs count as allowed only under the api's video media path and with a source that
        // is not removed. A plain .m3u8 elsewhere is not allowed.
        Assert.True(HHKanClient.IsAllowedHaozhuiVideoMediaUrl(OldApiBase + "/api/video/media/video.m3u8?source=iqiyi"));
        Assert.False(HHKanClient.IsAllowedHaozhuiVideoMediaUrl(OldApiBase + "/api/video/media/video.m3u8?source=mdd"));
        Assert.False(HHKanClient.IsAllowedHaozhuiVideoMediaUrl("https://example.test/keep.m3u8"));
    }

    [Fact]
    public void EpisodeGroupsPairEachLabelWithTheNextListAndDropRemovedLinksAndLines()
    {
        // The detail-page fixture sits one directory above the test output folder.
        var html = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "VideoDetailPage.html"));
        // Every line takes its source id and official flag from the detail URL's source parameter.
        // That is why each line here reports iqiyi and true.
        var lines = HHKanClient.ParseEpisodeGroups(html, "https://example.test/api/video/detail?source=iqiyi&url=demo");
        Assert.Equal(["腾讯视频", "西瓜资源", "线路3"], lines.Select(line => line.Name));
        Assert.All(lines, line => Assert.Equal(("iqiyi", true), (line.SourceId, line.IsOfficial)));
        Assert.Equal(new Episode("第1集", "https://example.test/play/resource.html?url=a%26b", "iqiyi", true), Assert.Single(lines[0].Episodes));
        Assert.Equal(["第1集 & 预告", "第2集"], lines[1].Episodes.Select(episode => episode.Name));
        // A relative href is resolved against the detail page, while an href under the old api
        // host is rewritten to the business origin. Both keep their escaped queries.
        Assert.Equal(BusinessEndpoint.OriginText + "/haozhui_api/public/index.php/play/resource.html?url=demo%26id%3D1", lines[1].Episodes[1].Url);
        Assert.Equal("https://example.test/play/4.html", Assert.Single(lines[2].Episodes).Url);
    }

    [Fact]
    public void PlaySourceReadsEscapedAddressAndType()
    {
        var result = HHKanClient.ExtractMediaResolveResult("<script>const playSource={src:\"https:\\/\\/example.com/live?token=1\\u0026expires=2\",'type':\"m3u8\"};</script>");
        Assert.Equal(("https://example.com/live?token=1&expires=2", "m3u8"), (result.Url, result.Type));
        // No playSource, or null input, yields empty URL and type rather than an exception.
        Assert.Equal(("", ""), (HHKanClient.ExtractMediaResolveResult("<p>无</p>").Url, HHKanClient.ExtractMediaResolveResult(null).Type));
    }

    [Fact]
    public async Task SearchListsLinesAndResolvesMediaFromTheVideoServer()
    {
        // Any path this function does not match gets a 404. The search route matches only
        // limit=50, so the requested limit of 80 must be capped to 50 for the search to get a
        // reply.
        using var server = new PageServer(path => path switch
        {
            _ when path.StartsWith("/api/video/search?keyword=%E6%BC%94%E7%A4%BA&source=iqiyi&page=2&limit=50") =>
                """{"results":[{"title":" 演示剧 ","url":"/BASE/detail?source=iqiyi&url=1","sourceId":"iqiyi","isOfficial":true},{"title":"演示剧 - 埋堆堆","url":"/BASE/old"},{"title":"重复","url":"/BASE/detail?source=iqiyi&url=1"}],"page":2,"hasNext":true}""",
            _ when path.StartsWith("/detail") => "<span class='source-item-label'>线路甲</span><div class='episode-list'><a class='episode-item' href='/play/1.html'>第1集</a></div>",
            "/play/1.html" => "<script>var playSource={src:\"media/1.m3u8\",type:\"m3u8\"}</script>",
            "/play/media/1.m3u8" => "#EXTM3U\n",
            _ => null
        });
        var client = new HHKanClient(server.Base);
        var page = await client.SearchPageAsync("演示", "iqiyi", 2, 80);
        // Only the first result remains. The second has no sourceId and points to /BASE/old, and
        // the third repeats the first URL. The title is trimmed and /BASE becomes the server's
        // address.
        var result = Assert.Single(page.Items);
        Assert.Equal(("演示剧", server.Base + "/detail?source=iqiyi&url=1", 2, true), (result.Title, result.Url, page.Page, page.HasNext));
        var line = Assert.Single(await client.GetSourcesAsync(result.Url));
        Assert.Equal(("线路甲", server.Base + "/play/1.html"), (line.Name, line.Episodes[0].Url));
        // The playSource src media/1.m3u8 is relative to /play/1.html, so it resolves to
        // /play/media/1.m3u8.
        var media = await client.GetMediaUrlAsync(line.Episodes[0].Url, 10);
        Assert.Equal(server.Base + "/play/media/1.m3u8", media);
        // The probe succeeds for the playlist that starts with #EXTM3U and fails for the 404 path.
        Assert.True(await client.ProbeMediaStartAsync(media, 10));
        Assert.False(await client.ProbeMediaStartAsync(server.Base + "/missing.m3u8", 10));
        // Snapshot of the request count. The two refused calls below must throw before sending
        // anything, so the count stays the same.
        var requests = server.Requests;
        var removed = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetMediaUrlAsync(RemovedOfficialUrl));
        Assert.Contains("来源已移除", removed.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetSourcesAsync(server.Base + "/detail?source=mdd&url=x"));
        Assert.Equal(requests, server.Requests);
    }

    [Fact]
    public async Task WholeSiteSearchStreamsResultsWhoseDetailListsLinesAndEpisodes()
    {
        // 三方资源站, the form's progressive search, against the business stand-in.
        using var server = new BusinessServer();
        // The client's base is the business server's api root under its origin.
        var client = new HHKanClient(server.Origin + "/pririria_api/public/index.php");
        // The progress callback is ignored. Only the final outcome is checked, which must be both
        // Done and Complete.
        var outcome = await client.SearchResourcesProgressivelyAsync("山海", _ => { });
        var result = Assert.Single(outcome.Items);
        Assert.Equal(("山海纪行", true, true), (result.Title, outcome.Done, outcome.Complete));
        var lines = await client.GetSourcesAsync(result.Url);
        Assert.Equal(["高清线路", "备用线路"], lines.Select(line => line.Name));
        Assert.Equal(["第1集", "第2集"], lines[0].Episodes.Select(episode => episode.Name));
    }

    [Fact]
    public async Task AnOfficialSourcesCategoriesOpenAPageOfItsVideos()
    {
        // 优酷's 分类 as the 好追 page loads them, against the business stand-in.
        using var server = new BusinessServer();
        var client = new HHKanClient(server.Origin + "/pririria_api/public/index.php");
        // The categories for a source come in a fixed order. The first category's path opens page
        // 1, which has one video and no next page.
        var categories = await client.VideoCategoriesAsync("youku");
        Assert.Equal(["电影", "悬疑"], categories.Select(category => category.Title));
        var page = await client.VideoCatalogPageAsync("youku", categories[0].Path, 1);
        Assert.Equal(("雨夜来客", false), (Assert.Single(page.Items).Title, page.HasNext));
        Assert.Equal(["上集", "下集"], (await client.GetSourcesAsync(page.Items[0].Url))[0].Episodes.Select(episode => episode.Name));
    }

    [Fact]
    public void FavoriteKeyIsSourceUrlAndAlbumAndInvalidDetailsHaveNone()
    {
        const string detail = "https://example.test/api/video/detail?source=iqiyi&url=https%3A%2F%2Fwww.iqiyi.com%2Fv_demo.html";
        // The key is source, the unescaped url value and album, each followed by a newline. With
        // no album the last part is empty.
        Assert.Equal("iqiyi\nhttps://www.iqiyi.com/v_demo.html\n", FavoriteResume.VideoKey(detail));
        // Host and parameter order do not count, so two detail URLs with the same source, url and
        // album give the same key, and a different album gives a different key.
        Assert.Equal(FavoriteResume.VideoKey(detail + "&album=7"), FavoriteResume.VideoKey("https://other.example/d?album=7&x=1&url=https%3A%2F%2Fwww.iqiyi.com%2Fv_demo.html&source=iqiyi"));
        Assert.NotEqual(FavoriteResume.VideoKey(detail + "&album=7"), FavoriteResume.VideoKey(detail + "&album=8"));
        // A missing source or url, a relative address, a removed source and an empty string all
        // give no key.
        foreach (var invalid in new[] { "https://example.test/detail?url=x", "https://example.test/detail?source=iqiyi", "/detail?source=iqiyi&url=x",
            "https://example.test/detail?source=mdd&url=x", "" })
            Assert.Equal("", FavoriteResume.VideoKey(invalid));
        // A blank title gives no favourite.
        Assert.Null(VideoFavorite.Create(" ", detail));
        // Read trims the title, rewrites the old api host and takes the label from source=youku.
        var favorite = VideoFavorite.Read(JsonDocument.Parse("{\"title\":\" 演示 \",\"detailUrl\":\"" + OldApiBase + "/api/video/detail?source=youku&url=u\"}").RootElement);
        Assert.Equal(("演示", BusinessEndpoint.OriginText + "/haozhui_api/public/index.php/api/video/detail?source=youku&url=u", "优酷"),
            (favorite.Title, favorite.DetailUrl, favorite.SourceLabel));
        // A favourite without detailUrl is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => VideoFavorite.Read(JsonDocument.Parse("{\"title\":\"演示\"}").RootElement));
    }

    [Fact]
    public void EpisodeNavigationFindsNumberedTitlesOrPositionsAndMirrorsReversedLists()
    {
        // The checks of --episode-navigation-self-test (CliRunner.PlayerAndDownloads) that need no form source.
        List<Episode> numbered = [new("序章", "a"), new("第 02 集 正片", "b"), new("3", "c"), new("完结", "d")];
        List<Episode> unnumbered = [new("序章", "a"), new("中篇", "b"), new("尾声", "c")];
        // The number in a title wins: "第 02 集 正片" is episode 2 at index 1 and "3" is at index 2.
        // No title carries 1, so episode 1 is not found even though index 0 exists.
        Assert.Equal((1, 2, -1), (EpisodeNavigationPolicy.FindSourceIndex(numbered, 2), EpisodeNavigationPolicy.FindSourceIndex(numbered, 3), EpisodeNavigationPolicy.FindSourceIndex(numbered, 1)));
        // With no numbered titles the episode number is a 1-based position, so 2 gives index 1,
        // while 4 and 0 are out of range and give -1.
        Assert.Equal((1, -1, -1), (EpisodeNavigationPolicy.FindSourceIndex(unnumbered, 2), EpisodeNavigationPolicy.FindSourceIndex(unnumbered, 4), EpisodeNavigationPolicy.FindSourceIndex(unnumbered, 0)));
        // A reversed list of 4 mirrors indexes: display 0 is source 3 and source 3 is display 0.
        // When the list is not reversed, the index is unchanged.
        Assert.Equal((3, 0, 2), (EpisodeNavigationPolicy.SourceIndexFromDisplay(0, 4, true), EpisodeNavigationPolicy.DisplayIndexFromSource(3, 4, true), EpisodeNavigationPolicy.SourceIndexFromDisplay(2, 4, false)));
    }

    // Serves pages on 127.0.0.1 (one request per connection); "/BASE" in a body stands for its own
    // address, and a null page is a 404.
    private sealed class PageServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Incremented by the accept loop and read by the test thread. Interlocked and Volatile
        /// keep the count current across the two.
        /// </summary>
        private int _requests;
        internal string Base { get; }
        internal int Requests => Volatile.Read(ref _requests);

        internal PageServer(Func<string, string?> page)
        {
            _listener.Start();
            Base = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    using var stream = client.GetStream();
                    // leaveOpen keeps the stream open when the reader is disposed, so the reply
                    // can still be written on it.
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    // A missing request line or a line without a path gives an empty path, which
                    // the page function then treats like any other path.
                    var path = (await reader.ReadLineAsync() ?? "").Split(' ').ElementAtOrDefault(1) ?? "";
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    Interlocked.Increment(ref _requests);
                    // A null page or an empty body both end up as zero bytes, which sends a 404.
                    var body = Encoding.UTF8.GetBytes(page(path)?.Replace("/BASE", Base) ?? "");
                    var head = (body.Length > 0 ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    // head is plain ASCII, so its character count equals the byte count written.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head), 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
