/*
 * Self-test for the "lanren" listening source: it checks the static source tables, then drives a
 * MusicClient built on an in-memory HTTP handler through search, chapter paging, playback URLs,
 * ranking folders and work detail. The handler records every request, and several checks read the
 * last recorded request, so each of those checks depends on the call just before it. The first
 * failed expectation throws and ends the run. Otherwise a pass count is printed and true is
 * returned.
 */
namespace RenlaBex;

internal static class LanrenAudioSelfCheck
{
    internal static async Task<bool> RunAsync()
    {
        int checks = 0;
        // Counts every expectation reached, passed or not. A failure throws
        // InvalidOperationException named "lanren: " plus the check name, so no later check runs.
        void Expect(bool pass, string name)
        {
            checks++;
            if (!pass) throw new InvalidOperationException("lanren: " + name);
        }
        Expect(MusicClient.SourceValues.Contains("lanren") && MusicClient.SourceLabels.Contains("懒人听书"), "restored source is selectable");
        Expect(MusicClient.MusicSourceLabel("lanren") == "懒人听书", "current source label");
        Expect(MusicClient.NormalizeMusicSource("懒人听书") == "lanren", "alias");
        Expect(MusicClient.MusicSearchTypeValues("lanren").SequenceEqual(new[] { "radio", "album" }), "search tabs");

        // One handler serves both loop passes and the later rank checks, so Requests keeps growing
        // through the whole run.
        using var handler = new Handler();
        var api = new HaoZhuiApiClient(handler, null);
        var client = new MusicClient(api, null);
        // The same search, folder, chapter and playback sequence is repeated for each search tab,
        // and each tab must give identical results.
        foreach (var type in new[] { "radio", "album" })
        {
            var results = await client.SearchAsync("西游记", "lanren", type, 2, 30);
            Expect(results.Count == 1 && !results[0].Playable && results[0].Source == "lanren", "search collection");
            // Last() is the search request just made, so both the source and page 2 must reach the
            // URL.
            Expect(handler.Requests.Last().Url.Contains("source=lanren") && handler.Requests.Last().Url.Contains("page=2"), "search identity and page");
            var folder = MusicClient.CreateDetailCollection(results[0], type, "songs");
            var chapters = await client.GetAlbumSongsAsync(folder, 2, 30);
            // The fake chapter list returns exactly this id with album_id "b42", so the check
            // proves the whole id, including its long middle segment, is kept unchanged.
            Expect(chapters.Count == 1 && chapters[0].Id == "b42_123456789012345678_31" && chapters[0].AlbumId == "b42", "second page and full identity");
            Expect(chapters[0].Playable, "playable chapter");
            // The chapter request body is JSON whose "query" property holds the inner query
            // string, so paging is checked after parsing it out.
            using var query = System.Text.Json.JsonDocument.Parse(handler.Requests.Last().Body);
            var inner = query.RootElement.GetProperty("query").GetString() ?? "";
            Expect(inner.Contains("type=lanren_album_list") && inner.Contains("page=2") && inner.Contains("limit=30"), "paged mainland chapter request");
            // The saved Url is stale. The playback URL must be built from Source and Id, so a song
            // replayed from history is resolved again.
            var playback = MusicClient.MusicPlaybackUrl(new MusicSong
            {
                Source = "lanren",
                Id = chapters[0].Id,
                AlbumId = chapters[0].AlbumId,
                Url = "https://example.test/expired.mp3?old=1"
            });
            Expect(playback.Contains("type=lanren_url") && playback.Contains("id=b42_123456789012345678_31") && !playback.Contains("expired"), "fresh resolve of history");
        }
        // Four malformed ids must each give an empty playback URL: no segments, a trailing 0, an
        // embedded newline and an appended query parameter.
        foreach (var bad in new[] { "42", "b42_12_0", "b42_1\n2_1", "b42_12_1&entityId=9" })
            Expect(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "lanren", Id = bad }) == "", "invalid identity");
        // An "a" prefix resolves like a "b" one.
        Expect(MusicClient.MusicPlaybackUrl(new MusicSong { Source = "lanren", Id = "a42_12_1" }).Contains("id=a42_12_1"), "album identity");
        // Ordinal prefix match over every recorded request, including searches and detail, so all
        // traffic must use one endpoint.
        Expect(handler.Requests.All(r => r.Url.StartsWith("https://203.0.113.10/pririria_api/public/index.php", StringComparison.Ordinal)), "all requests mainland");
        Expect(MusicClient.MusicPlaybackHeaders("lanren").Referer.Length == 0, "no unrelated media referer");
        Expect(MusicClient.MusicPlatformCategoryLabels("lanren").Length > 0, "category visible");
        Expect(MusicClient.MusicPlatformPlaylistEntries("lanren").Select(s => s.Id).SequenceEqual(["lr_home", "lr_programs", "lr_anchors"]), "all recommendation entries");
        Expect(MusicClient.MusicPlatformRankEntries("lanren")[0].Id == "lr_ranks", "rank visible");
        // The folder's request body carries lanren_browse, so the handler answers with two albums,
        // b42 then a42.
        var rankFolder = MusicClient.LanrenFolder("lr_rank_b_75_1_0", "周榜");
        var rankItems = await client.GetAlbumSongsAsync(rankFolder, 2, 30);
        // The items must come back in the order the handler returned them, on the page asked for.
        Expect(rankItems.Select(s => s.Id).SequenceEqual(["b42", "a42"]), "rank order and page2 preserved");
        Expect(rankItems.All(s => !s.Playable && s.ResultType == "album"), "discovery never treated as audio");
        Expect(MusicClient.MusicAlbumListQuery(rankFolder, 2, 30).Contains("type=lanren_browse"), "folder browse dispatch");
        Expect(MusicClient.MusicAlbumListQuery(rankItems[0], 2, 30).Contains("type=lanren_album_list"), "book chapter dispatch");
        // A folder has no work id, while a book from the rank list gives its own id, "b42".
        Expect(MusicClient.LanrenWorkId(rankFolder) == "" && MusicClient.LanrenWorkId(rankItems[0]) == "b42", "only actual works show detail");
        // The handler answers a body containing lanren_detail with a payload whose description
        // holds this text.
        Expect((await client.GetLanrenWorkInfoAsync(rankItems[0])).Contains("完整简介"), "full detail accessible");
        Console.WriteLine($"PASS lanren desktop: {checks} checks");
        return true;
    }

    /// <summary>
    /// Fake transport. Search URLs get a one-book list and every other request gets a one-chapter
    /// list, unless the body names lanren_browse or lanren_detail.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        public readonly List<(string Url, string Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.AbsoluteUri;
            // A request without content is recorded with an empty body.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            Requests.Add((url, body));
            var payload = url.Contains("/api/music/search?")
                ? "{\"data\":[{\"id\":\"b42\",\"album_id\":\"b42\",\"name\":\"样本书\"}],\"total\":31,\"page\":2,\"pagesize\":30}"
                : "{\"data\":[{\"id\":\"b42_123456789012345678_31\",\"album_id\":\"b42\",\"name\":\"第31集\",\"episode\":31}],\"total\":31,\"page\":2,\"pagesize\":30}";
            if (body.Contains("lanren_browse"))
                payload = "{\"data\":[{\"id\":\"b42\",\"album_id\":\"b42\",\"name\":\"第30本\",\"lanren_type\":\"album\"},{\"id\":\"a42\",\"album_id\":\"a42\",\"name\":\"第1部\",\"lanren_type\":\"album\"}],\"total\":32,\"page\":2,\"pagesize\":30}";
            // Checked after the browse case, so a body naming both gets the detail payload.
            if (body.Contains("lanren_detail"))
                payload = "{\"data\":{\"id\":\"b42\",\"name\":\"作品\",\"description\":\"完整简介\"}}";
            // payload is a string, so it is serialized as an escaped JSON string inside the
            // envelope, not as a nested object.
            var envelope = System.Text.Json.JsonSerializer.Serialize(new { success = true, platform = "lanren", payload });
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(envelope, System.Text.Encoding.UTF8, "application/json")
            };
        }
    }
}
