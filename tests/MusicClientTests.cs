using System.Net;
using System.Text.Json;

namespace RenlaBex.Tests;

// MusicClient over HaoZhuiApiClient against a handler that answers the way the business server's
// music proxy does; nothing leaves the process.
public class MusicClientTests
{
    private sealed class Server(Func<HttpRequestMessage, string, object> answer) : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            Requests.Add(request.Method + " " + request.RequestUri!.PathAndQuery + (body.Length > 0 ? " " + body : ""));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(answer(request, body)), Encoding.UTF8, "application/json") };
        }
    }

    private const string Api = "/pririria_api/public/index.php/api/music/";

    // The program's own music self-check (CliRunner runs it), lanren's included.
    [Fact]
    public async Task MusicParitySelfCheckPasses() => Assert.True(await MusicParitySelfCheck.RunAsync());

    // The calls CliRunner's music self-check makes without page or limit: page 1, and no limit
    // parameter unless the collection kind fixes one.
    [Theory]
    [InlineData("qt", "album", "346233", 2, "type=qt_album_list&id=346233&page=2")]
    [InlineData("qishui", "album", "7145679480336418854", 2, "type=qishui_album_list&id=7145679480336418854&page=2")]
    [InlineData("kg", "playlist", "8850911", 0, "type=kg_playlist&id=8850911&limit=9999")]
    [InlineData("qq", "album", "mid1", 0, "type=qq_album_list&mid=mid1&page=1")]
    public void AlbumListQueryDefaults(string source, string type, string id, int page, string query)
    {
        var album = new MusicSong { Source = source, ResultType = type, Name = "专辑", Id = id };
        Assert.Equal(query, page == 0 ? MusicClient.MusicAlbumListQuery(album) : MusicClient.MusicAlbumListQuery(album, page));
    }

    [Fact]
    public void SearchQueryDefaultsToTheFirstPageWithoutLimit()
    {
        Assert.Equal("type=qt_album_search&name=%E6%96%B0%E9%97%BB&page=1", MusicClient.MusicSearchQuery("qt", "新闻", "album"));
        Assert.EndsWith("&tab_type=2&offset=0", MusicClient.MusicSearchQuery("fanqie", "都市", "radio", 1));
    }

    [Fact]
    public async Task SearchAsksTheProxyAndParsesTheUpstreamPage()
    {
        var upstream = new { page = 2, pages = 3, data = new[] { new { name = "晴天", singer = "周杰伦", album = "叶惠美", id = "1", mid = "m1", url = "/v2/music/api/?type=qq_url&mid=m1", duration = 269, qn = new object[] { "4M", "8M" } } } };
        var server = new Server((_, _) => new { success = true, source = "qq", data = JsonSerializer.Serialize(upstream) });
        var page = await new MusicClient(new HaoZhuiApiClient(server)).SearchPageAsync("周杰伦", "qq", "song", 2);
        Assert.Equal("GET " + Api + "search?keyword=%E5%91%A8%E6%9D%B0%E4%BC%A6&source=qq&type=song&page=2&limit=30", server.Requests.Single());
        var song = Assert.Single(page.Items);
        Assert.Equal(("晴天", "周杰伦", "m1", 269), (song.Name, song.Singer, song.Mid, song.DurationSec));
        Assert.True(page.HasNext);
    }

    // Without a page the program's id lookups ask for page 1 on the id route; a page envelope that
    // answers another page than the one asked for is refused.
    [Fact]
    public async Task SearchDefaultsAndPageMismatch()
    {
        var server = new Server((_, _) => new { success = true, source = "wyy", data = "[{\"id\":\"123\",\"name\":\"样本\"}]" });
        var client = new MusicClient(new HaoZhuiApiClient(server));
        Assert.Equal("123", Assert.Single(await client.SearchAsync("123", "wyy", "id")).Id);
        Assert.Equal("GET " + Api + "id?source=wyy&ids=123", server.Requests.Single());
        var stale = new MusicClient(new HaoZhuiApiClient(new Server((_, _) => new { success = true, source = "qq", data = "{\"page\":1,\"pages\":3,\"data\":[{\"id\":\"1\",\"name\":\"晴天\"}]}" })));
        Assert.Equal("搜索结果页码不一致，请重新搜索。", (await Assert.ThrowsAsync<InvalidOperationException>(() => stale.SearchAsync("晴天", "qq", "song", 2))).Message);
    }

    // A detail collection made without a section opens its songs; artist songs are asked up to the
    // current page and sliced here.
    [Fact]
    public async Task DetailCollectionOpensSongsAndSlicesThePage()
    {
        var rows = Enumerable.Range(1, 45).Select(i => new { id = i.ToString(), name = "歌" + i, singer = "歌手" }).ToArray();
        var server = new Server((_, _) => new { success = true, source = "kw", data = JsonSerializer.Serialize(rows) });
        var artist = MusicClient.CreateDetailCollection(new MusicSong { Source = "kw", ResultType = "artist", Id = "6452", SingerId = "6452", Name = "歌手" }, "artist");
        Assert.Equal("songs", artist.DetailSection);
        var items = await new MusicClient(new HaoZhuiApiClient(server)).GetAlbumSongsAsync(artist, 2);
        Assert.Equal("GET " + Api + "detail?kind=artist&section=songs&source=kw&id=6452&page=2&limit=60", server.Requests.Single());
        Assert.Equal(Enumerable.Range(31, 15).Select(i => i.ToString()), items.Select(song => song.Id));
    }

    // A playlist downloads as one page through the upstream proxy; it reports no total of its own.
    [Fact]
    public async Task PlaylistDownloadPageHasNoReportedTotal()
    {
        var server = new Server((_, body) => new { success = true, data = "[{\"id\":\"1\",\"name\":\"第一首\",\"singer\":\"歌手\"},{\"id\":\"2\",\"name\":\"第二首\",\"singer\":\"歌手\"}]" });
        var playlist = new MusicSong { Source = "kg", ResultType = "playlist", Name = "歌单", Id = "8850911" };
        var page = await new MusicClient(new HaoZhuiApiClient(server)).GetDownloadAlbumPageAsync(playlist, 1);
        Assert.Equal("POST " + Api + "upstream {\"query\":\"type=kg_playlist\\u0026id=8850911\\u0026limit=9999\"}", server.Requests.Single());
        Assert.Equal((2, 1, -1), (page.Items.Count, page.Page, page.Total));
    }

    // The proxy's upstream text is read as the song parser reads it: a search page with a control
    // character in a name still parses, and a quality lookup answered in plain text falls back to
    // the song's stored qualities.
    [Fact]
    public async Task UpstreamTextThatIsNotCleanJsonKeepsItsFallbacks()
    {
        var search = new Server((_, _) => new { success = true, source = "qq", data = "{\"page\":1,\"pages\":1,\"data\":[{\"id\":\"1\",\"mid\":\"m1\",\"name\":\"晴天\u0001\",\"url\":\"/v2/music/api/?type=qq_url&mid=m1\"}]}" });
        Assert.Equal("晴天", Assert.Single((await new MusicClient(new HaoZhuiApiClient(search)).SearchPageAsync("晴天", "qq", "song", 1)).Items).Name);
        var stored = new MusicQuality("高品质", "/v2/music/api/?type=wyy_url&id=1&qn=320", "qn320");
        var song = new MusicSong { Source = "wyy", Id = "1", Name = "晴天", Url = "/v2/music/api/?type=wyy_url&id=1", Qualities = [stored] };
        var plain = new Server((_, _) => new { success = true, data = "请求过于频繁" });
        Assert.Equal(stored, Assert.Single(await new MusicClient(new HaoZhuiApiClient(plain)).GetPlaybackQualitiesAsync(song)));
    }
}
