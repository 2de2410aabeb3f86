/*
 * Runs self-checks over MusicClient parsing, playback-URL building, search routing and album
 * paging, plus VBusClient URL rules, and reports whether all of them passed. Requests go through a
 * fake Handler that records each request URI and body and answers with canned JSON, so no real
 * network is used. Each check calls Require with a name; the first failure throws
 * InvalidOperationException, the outer catch prints that name, and RunAsync returns false. Sample
 * turns a one-item JSON fixture into a MusicSong and rejects any fixture that parses to a
 * different count.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class MusicParitySelfCheck
{
    internal static async Task<bool> RunAsync()
    {
        try
        {
            // The audio self-check runs first, so if it returns false the check fails as
            // "lanren-audio" and no later check runs.
            Require(await LanrenAudioSelfCheck.RunAsync(), "lanren-audio");
            // The fixture has both id and book_id; the album must take book_id as its identity and
            // must not be playable as a single track.
            var fanqieAlbum = Sample("[{\"name\":\"万古仙尊\",\"id\":\"wrong\",\"book_id\":\"book123\"}]", "fanqie", "radio");
            Require(fanqieAlbum.Id == "book123" & !fanqieAlbum.Playable, "book-identity");
            // A radio search on the fanqie source, page 1, must select tab_type=2 in the query it
            // builds.
            Require(MusicClient.MusicSearchQuery("fanqie", "都市之仙帝重生", "radio", 1).Contains("tab_type=2"), "fanqie-audio-tab");
            var chapters = new[]
            {
                "/v2/music/api/?type=fanqie_url&item_id=chapter&tab=小说&tone_id=4",
                "https://media.example.test/old-ai.mp3"
            };
            // Both a relative chapter URL carrying tab=小说 and tone_id, and an absolute mp3 link,
            // must be rebuilt from the song Id into a resolve URL with tab=听书. Neither the tone_id
            // nor the old media link may survive. The result is unescaped because the tab value
            // may be percent-encoded.
            foreach (string historyUrl in chapters)
            {
                string historyPlayback = Uri.UnescapeDataString(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "fanqie", Id = "chapter", Url = historyUrl }));
                Require(historyPlayback.Contains("type=fanqie_url") && historyPlayback.Contains("item_id=chapter") && historyPlayback.Contains("tab=听书") && !historyPlayback.Contains("tone_id") && !historyPlayback.Contains("小说") && !historyPlayback.Contains("old-ai.mp3"), "fanqie-old-history-human-only");
            }
            // With no Id set, the chapter identity must still be recovered from item_id in the
            // legacy URL.
            Require(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "fanqie", Url = "/v2/music/api/?type=fanqie_url&item_id=legacy&tone_id=1" }).Contains("item_id=legacy"), "fanqie-legacy-chapter-identity");
            // The reply wraps its payload as a JSON-encoded string inside data. That payload holds
            // one chapter with offset 2, played_offset 30 and total 65.
            var fanqieHandler = new Handler(_ => JsonSerializer.Serialize(new { success = true, data = JsonSerializer.Serialize(new { data = new[] { new { id = "31", name = "第31章", book_id = "book123", audio_url = "/v2/music/api/?type=fanqie_url&item_id=31&tab=听书" } }, offset = 2, played_offset = 30, total = 65 }) }));
            var fanqieClient = new MusicClient(new HaoZhuiApiClient(fanqieHandler), null);
            var fanqiePage = await fanqieClient.GetAlbumSongsAsync(MusicClient.CreateDetailCollection(fanqieAlbum, "radio"), 2);
            // Page 2 must come back with its single chapter intact. A count of 1 shows the client
            // did not apply the page offset a second time to a page the server had already cut.
            Require(fanqiePage.Count == 1 && fanqiePage[0].Id == "31" && fanqiePage[0].AlbumId == "book123", "fanqie-second-chapter-page-not-sliced-twice");
            var fanqieBody = fanqieHandler.Bodies.Single();
            // The request body is JSON whose "query" string carries the paging parameters; a
            // missing property throws and fails the run.
            using (var body = JsonDocument.Parse(fanqieBody))
            {
                var fanqieQuery = body.RootElement.GetProperty("query").GetString() ?? "";
                // Exactly one request must be sent to the fixed endpoint, asking for fanqie_book
                // at page 2 with a page size of 30.
                Require(fanqieHandler.Requests.Single().StartsWith("https://203.0.113.10/pririria_api/public/index.php", StringComparison.Ordinal) && fanqieQuery.Contains("type=fanqie_book") && fanqieQuery.Contains("page=2") && fanqieQuery.Contains("limit=30"), "fanqie-page-mainland-only");
            }
            var tuuAlbum = Sample("[{\"id\":\"229\",\"album_id\":\"229\",\"name\":\"兔u广播剧\"}]", "tuu", "radio");
            // Single throws unless the tuu "推荐" category yields exactly one entry, and any throw
            // fails the run.
            var tuuRecommendation = MusicClient.MusicPlatformCategoryEntries("tuu", "推荐").Single();
            Require(tuuRecommendation.ResultType == "album" && !tuuRecommendation.Playable && MusicClient.IsTuuRecommendation(tuuRecommendation), "tuu-recommendation-is-collection");
            var tuuHandler = new Handler(_ => JsonSerializer.Serialize(new { success = true, data = JsonSerializer.Serialize(new { list = new[] { new { id = "31", album_id = "229", name = "第31集", audio_url = "/v2/music/api/?type=tuu_url&item_id=31&album_id=229" } }, pageIndex = 2, pageSize = 30, total = 31 }) }));
            var tuuClient = new MusicClient(new HaoZhuiApiClient(tuuHandler), null);
            var tuuPage = await tuuClient.GetAlbumSongsAsync(MusicClient.CreateDetailCollection(tuuAlbum, "radio"), 2);
            Require(tuuPage.Count == 1 && tuuPage[0].Id == "31" && tuuPage[0].AlbumId == "229", "tuu-page-two-not-sliced-twice");
            // Bodies.Single must run here, before the recommendation load on the next lines sends
            // a second request through the same handler.
            using (var body = JsonDocument.Parse(tuuHandler.Bodies.Single()))
            {
                var tuuQuery = body.RootElement.GetProperty("query").GetString() ?? "";
                Require(tuuQuery.Contains("type=tuu_album_list") && tuuQuery.Contains("page=2") && tuuQuery.Contains("limit=30"), "tuu-chapter-page-contract");
                // This handler returns a chapter-shaped list for every request. Loaded through the
                // recommendation entry, that list must come back as a non-playable radio result,
                // not as a playable chapter.
                var recommendationPage = await tuuClient.GetAlbumSongsAsync(tuuRecommendation, 1);
                Require(recommendationPage.Count == 1 && !recommendationPage[0].Playable && recommendationPage[0].ResultType == "radio", "tuu-recommendation-cannot-play-as-chapter");
                // A stored media link is treated as stale; the URL must be rebuilt from Id and
                // AlbumId instead.
                var playbackUrl = MusicClient.MusicPlaybackUrl(new MusicSong { Source = "tuu", Id = "31", AlbumId = "229", Url = "https://oss-api-audio.zuidie.net/old.flac" });
                Require(playbackUrl.Contains("item_id=31") && playbackUrl.Contains("album_id=229") && !playbackUrl.Contains("old.flac"), "tuu-stale-media-requires-resolve");
                // A tuu song without AlbumId cannot be resolved, so the playback URL must be
                // empty.
                Require(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "tuu", Id = "31" }) == "", "tuu-missing-album-rejected");
                Require(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "tuu", Url = "/v2/music/api/?type=tuu_url&item_id=31&album_id=229" }).Contains("album_id=229"), "tuu-legacy-url-identity");
                // This covers both tuu requests, including the recommendation load.
                Require(tuuHandler.Requests.All(url => url.StartsWith("https://203.0.113.10/pririria_api/public/index.php", StringComparison.Ordinal)), "tuu-mainland-only");
                // For the qq source, the URL must use media_mid, not mid.
                Require(MusicClient.MusicPlaybackUrl(Sample("[{\"name\":\"样本\",\"id\":\"1\",\"mid\":\"songmid\",\"media_mid\":\"mediamid\"}]", "qq")).Contains("media_mid=mediamid"), "qq-media-mid");
                var migu = Sample("[{\"name\":\"样本\",\"id\":\"123\",\"contentId\":\"456\"}]", "mg");
                // For mg, contentId becomes id and the track's own id becomes id2.
                Require(MusicClient.MusicPlaybackUrl(migu).Contains("id=456") && MusicClient.MusicPlaybackUrl(migu).Contains("id2=123"), "migu-content-id");
                // Each 5sing source suffix maps to its songtype; a plain "5sing" with no suffix
                // must give an empty URL.
                foreach (var route in new[] { ("5sing_yc", "yc"), ("5sing_fc", "fc"), ("5sing_bz", "bz") })
                    Require(MusicClient.MusicPlaybackUrl(Sample("[{\"name\":\"样本\",\"id\":\"123\"}]", route.Item1)).Contains($"songtype={route.Item2}"), $"5sing-type-{route.Item1}");
                Require(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "5sing", Id = "123", Name = "样本" }).Length == 0, "5sing-missing-type");
                // The input runs 12, 2, 1 in Chinese chapter numerals. Ordering must use the
                // numbers, giving 1, 2, 12, not the raw string order.
                var ordered = MusicClient.ParseMusicAlbumSongs("[{\"name\":\"第十二章 天地\",\"id\":\"12\"},{\"name\":\"第二章 开始\",\"id\":\"2\"},{\"name\":\"第一章 重生\",\"id\":\"1\"}]", "fanqie");
                Require(ordered.Select(song => song.Id).SequenceEqual(["1", "2", "12"]), "chinese-order");
                // Full-width commas and spaces both split ids, and the repeated 123 is dropped. A
                // single non-numeric token makes the whole result empty.
                Require(MusicClient.NormalizeMusicSongIds("123，456 123", "wyy") == "123,456" && MusicClient.NormalizeMusicSongIds("123,bad", "wyy") == "", "id-validation");
                // The canonical form drops the www prefix and the query string.
                Require(VBusClient.CanonicalProgramSourceUrl("https://www.vbus.cc/program/get-source/123?example=1") == "https://vbus.cc/program/get-source/123", "vbus-canonical");
                // A URL with a query string or with user info is not accepted as a program source
                // URL.
                Require(!VBusClient.IsProgramSourceUrl("https://vbus.cc/program/get-source/123?example=1") && !VBusClient.IsProgramSourceUrl("https://user@vbus.cc/program/get-source/123"), "vbus-credential-boundary");
                var handler = new Handler(request => JsonSerializer.Serialize(new { success = true, source = "wyy", data = "[{\"id\":\"123\",\"name\":\"样本\"}]" }));
                var api = new HaoZhuiApiClient(handler);
                var client = new MusicClient(api, null);
                // A search of type "id" must go to the id endpoint with the value passed as ids.
                var results = await client.SearchAsync("123", "wyy", "id");
                Require(results.Count == 1 && results[0].ResultType == "song" && handler.Requests[0].Contains("/api/music/id?") && handler.Requests[0].Contains("ids=123"), "id-route");
                bool mismatchRejected = false;
                // The same handler answers with source "wyy" while qq is asked for; the client
                // must throw for that mismatch.
                try { await client.SearchAsync("样本", "qq", "song"); }
                catch (InvalidOperationException) { mismatchRejected = true; }
                Require(mismatchRejected, "source-mismatch");
                // The user-detail reply echoes kind, id and section around a single work.
                var userHandler = new Handler(_ => JsonSerializer.Serialize(new { success = true, source = "qmkg", data = JsonSerializer.Serialize(new { latestWorks = true, order = "latest", source = "qmkg", kind = "user", id = "user123", section = "songs", page = 1, pagesize = 30, data = new[] { new { id = "work1", name = "真实作品" } } }) }));
                var top = new MusicClient(new HaoZhuiApiClient(userHandler), null);
                var userDetail = MusicClient.CreateDetailCollection(new MusicSong { Source = "qmkg", ResultType = "user", Id = "user123", Name = "样本用户" }, "user");
                var userWorks = await top.GetAlbumSongsAsync(userDetail, 1);
                // The user's works are loaded from the detail route with kind=user, section=songs
                // and the user id.
                Require(userWorks.Count == 1 && userWorks[0].Name == "真实作品" && userHandler.Requests.Single().Contains("/api/music/detail?kind=user&section=songs") && userHandler.Requests.Single().Contains("id=user123"), "user-identity-detail");
                Require(handler.Requests.Concat(userHandler.Requests).All(url => url.StartsWith("https://203.0.113.10/pririria_api/public/index.php", StringComparison.Ordinal)), "mainland-only");
                return true;
            }
        }
        catch (Exception ex)
        {
            // The message is the failing check's name, or the text of any other exception thrown
            // along the way.
            Console.WriteLine("musicAndroidParityFailure=" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Turns a false check into an exception named after the check, which RunAsync's catch reports.
    /// </summary>
    internal static void Require(bool result, string name)
    {
        if (!result) throw new InvalidOperationException(name);
    }
    /// <summary>
    /// Parses the fixture with the given source and result type (song by default). Any count other
    /// than one throws with source, type and count in the message.
    /// </summary>
    internal static MusicSong Sample(string text, string source, string type = "song")
    {
        var results = MusicClient.ParseMusicSongs(text, source, type);
        if (results.Count != 1) throw new InvalidOperationException("fixture-parse-" + source + "-" + type + ":" + results.Count);
        return results[0];
    }

    /// <summary>
    /// Fake transport: it appends each request's absolute URI and body (empty when there is no
    /// content) in call order. It then replies 200 with the delegate's JSON as UTF-8.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, string> response) : HttpMessageHandler
    {
        internal readonly List<string> Requests = new();
        internal readonly List<string> Bodies = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request.RequestUri!.AbsoluteUri);
            Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(response(request), Encoding.UTF8, "application/json") };
        }
    }
}
