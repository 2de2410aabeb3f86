/*
 * Tests the local history and settings stores. ListenProgressStore syncs through HaoZhuiApiClient,
 * which is given ProgressServer as its HTTP handler in place of the network. LocalDataStore keeps
 * checkpoints behind a progress version, search deletes behind a binding generation, and
 * diagnostic batches behind a seal. DownloadPathPolicy vets download roots. Each test builds its
 * own stores on a new temporary directory, so no test reads another's data.
 */
using System.Net;
using System.Text.Json;

namespace RenlaBex.Tests;

public class HistoryTests
{
    /// <summary>
    /// Appends a fresh GUID to the name, so every call returns a new, empty, absolute directory.
    /// </summary>
    private static string NewDataDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renlabex-history-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Every call gives the same URLs, titles and 30-minute duration (1_800_000 ms), with only the
    /// position and the current time differing. So Movie(0) and Movie(60_000) are one record, as
    /// the Single assertions after repeated upserts show, and a later call carries a later update
    /// time.
    /// </summary>
    private static PlayHistoryItem Movie(long positionMs) =>
        new("https://video.test/detail/1", "西游记", "线路1", "第1集", "https://video.test/detail/1", "https://video.test/play/1",
            "https://video.test/media/1.mp4", positionMs, 1_800_000L, DateTimeOffset.Now.ToUnixTimeMilliseconds());

    /// <summary>Answers the progress endpoint like the server: applies puts by key and returns its rows.</summary>
    private sealed class ProgressServer : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the method plus the path left after the API prefix, e.g. "POST
        /// progress/watch".
        /// </summary>
        internal readonly List<string> Routes = [];
        /// <summary>
        /// Newest first; at most one row per key.
        /// </summary>
        private readonly List<JsonElement> _rows = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Cutting ApiPrefix.Length characters from PathAndQuery leaves only the route, which
            // the tests compare.
            Routes.Add(request.Method + " " + request.RequestUri!.PathAndQuery[HaoZhuiApiClient.ApiPrefix.Length..]);
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync());
            // Stays 0 when the request carries no operations; otherwise it becomes the highest seq
            // seen.
            long ack = 0;
            foreach (var operation in body.RootElement.GetProperty("operations").EnumerateArray())
            {
                var key = operation.GetProperty("key").GetString();
                // Any row with the key goes first, so a put replaces it and any other kind only
                // deletes it; repeated keys in one request leave the last operation's result.
                _rows.RemoveAll(row => row.GetProperty("key").GetString() == key);
                if (operation.GetProperty("kind").GetString() == "put")
                    _rows.Insert(0, JsonSerializer.SerializeToElement(new { key, item = operation.GetProperty("item") }));
                ack = Math.Max(ack, operation.GetProperty("seq").GetInt64());
            }
            // The revision is just the row count and the epoch a fixed 32-character string; items
            // returns every row, so the client sees the server's whole list.
            var reply = new { ok = true, epoch = new string('a', 32), revision = _rows.Count, ack, items = _rows };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(reply), Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task WatchProgressGoesToTheWatchListAndComesBackAsTheServerRows()
    {
        var store = new ListenProgressStore(NewDataDir(), "reader", watch: true);
        store.Upsert(Movie(120_000L), requireExisting: false);
        var server = new ProgressServer();
        var api = new HaoZhuiApiClient(server);

        // Request takes the pending operations, and Accept gets the same request back with the
        // reply, which is how the store learns what the reply covers.
        var request = store.Request();
        var reply = await api.ReportListenProgressAsync(new UserSession("reader", "读者", "access", "refresh", 0), request, watch: true);
        store.Accept(request, reply);

        // With watch: true the client posts to the watch route, and it does so exactly once.
        Assert.Equal(["POST progress/watch"], server.Routes);
        Assert.False(store.HasPending);
        Assert.Equal(120_000L, Assert.Single(store.List()).PositionMs);
    }

    [Fact]
    public async Task ReopeningASyncedItemAtTheSamePositionSendsItsNewTime()
    {
        var store = new ListenProgressStore(NewDataDir(), "reader", watch: true);
        var api = new HaoZhuiApiClient(new ProgressServer());
        var session = new UserSession("reader", "读者", "access", "refresh", 0);
        // One full round trip: collect pending work, send it, and hand the reply back to the
        // store.
        async Task Sync() { var request = store.Request(); store.Accept(request, await api.ReportListenProgressAsync(session, request, watch: true)); }
        store.Upsert(Movie(120_000L), requireExisting: false);
        await Sync();
        var synced = Assert.Single(store.List()).UpdatedAt;

        // Same position as before; only the update time differs, and that alone must make the item
        // pending again.
        store.Upsert(Movie(120_000L), requireExisting: false);
        Assert.True(store.HasPending);
        await Sync();
        Assert.True(Assert.Single(store.List()).UpdatedAt > synced);
    }

    [Fact]
    public void CheckpointUpdatesAListedRecordButNeverBringsBackADeletedOne()
    {
        var data = new LocalDataStore(NewDataDir());
        data.SaveSession(new UserSession("reader", "读者", "access", "refresh", 0));
        data.UpsertHistoryItem(Movie(0L), listenOwner: "reader");

        // The version is read while the record is listed; the first checkpoint with it moves the
        // position to 60 000 ms.
        var version = data.HistoryProgressVersion("reader", Movie(0L));
        data.SaveHistoryCheckpoint("reader", Movie(60_000L), version);
        Assert.Equal(60_000L, Assert.Single(data.LoadPlayHistory()).PositionMs);

        // A checkpoint read before the list changed is dropped; after a delete none adds it back.
        data.SaveHistoryCheckpoint("reader", Movie(90_000L), version);
        Assert.Equal(60_000L, Assert.Single(data.LoadPlayHistory()).PositionMs);
        // Deleting by the record's Key removes it; the version asked for afterwards still adds
        // nothing back.
        data.RemoveHistoryItem(Movie(0L).Key);
        data.SaveHistoryCheckpoint("reader", Movie(120_000L), data.HistoryProgressVersion("reader", Movie(0L)));
        Assert.Empty(data.LoadPlayHistory());
        // An empty owner gets no version at all.
        Assert.Null(data.HistoryProgressVersion("", Movie(0L)));
    }

    [Fact]
    public async Task ClearingVideoSearchesDropsADeletePreparedBeforeIt()
    {
        var data = new LocalDataStore(NewDataDir());
        data.SearchRecords("guest").Replace("video", ["甲", "乙"]);
        // The generation the list was shown under; loads and deletes made under it are tied to
        // that view.
        var shown = data.BindingGenerationFor("guest");
        Assert.Equal(["甲", "乙"], data.LoadSearchHistory("guest", shown));

        await data.DeleteSearchHistoryAsync("甲", "guest", shown);
        Assert.Equal(["乙"], data.LoadSearchHistory("guest", shown));
        // An empty term clears the video searches; 丙 is then added straight to the records.
        await data.RemoveSearchHistoryAsync("", "guest", shown);
        data.SearchRecords("guest").Change("video", "add", "丙");
        await data.DeleteSearchHistoryAsync("丙", "guest", shown);

        // Under the old generation nothing shows any more, while the current one still holds 丙:
        // the delete made with the stale generation did not remove it.
        Assert.Empty(data.LoadSearchHistory("guest", shown));
        Assert.Equal(["丙"], data.LoadSearchHistory("guest", data.BindingGenerationFor("guest")));
    }

    [Fact]
    public void SealedDiagnosticBatchIsRemovedOnceAndAReleasedSealRemovesNothing()
    {
        var data = new LocalDataStore(NewDataDir());
        Assert.True(data.BeginAutomaticDiagnosticSession("reader", "m-1", () => true));
        data.AppendDiagnosticLog("play", "first");

        // Sealing returns the session marker "m-1" and a batch holding the log text appended so
        // far.
        var (marker, batch) = data.LoadAutomaticDiagnosticMarkerAndSealBatch("reader", () => true);
        Assert.Equal("m-1", marker);
        Assert.Contains("first", batch!.Text);
        data.ReleaseDiagnosticSeal();
        // Once the seal is released, removing that batch returns false and advances nothing.
        Assert.False(data.RemoveDiagnosticBatchAndAdvanceSessionMarker(batch, marker));

        (marker, batch) = data.LoadAutomaticDiagnosticMarkerAndSealBatch("reader", () => true);
        Assert.True(data.RemoveDiagnosticBatchAndAdvanceSessionMarker(batch!, marker));
        // A second removal of the same batch returns false: a batch is removed once.
        Assert.False(data.RemoveDiagnosticBatchAndAdvanceSessionMarker(batch!, marker));
        // After the removal the next sealed batch has empty text; when the callback returns false
        // no batch is sealed.
        Assert.Equal("", data.LoadAutomaticDiagnosticMarkerAndSealBatch("reader", () => true).Item2!.Text);
        Assert.Null(data.LoadAutomaticDiagnosticMarkerAndSealBatch("reader", () => false).Item2);
    }

    [Fact]
    public void DownloadRootIsAFullPathAndNeverALinkedFolder()
    {
        var dir = NewDataDir();
        // Surrounding spaces and a trailing separator are cut, leaving the full path exactly.
        Assert.Equal(dir, DownloadPathPolicy.NormalizeRootPath(" " + dir + Path.DirectorySeparatorChar));
        Assert.Throws<IOException>(() => DownloadPathPolicy.NormalizeRootPath("relative/folder"));
        // A folder that doesn't exist yet may still be chosen.
        Assert.True(DownloadPathPolicy.CanSelectAsRoot(Path.Combine(dir, "not-yet-made")));

        var link = Path.Combine(NewDataDir(), "link");
        // Makes a symbolic link with the Unix ln command; a path under it is refused.
        using (var ln = System.Diagnostics.Process.Start("ln", "-s " + dir + " " + link)!) ln.WaitForExit();
        Assert.False(DownloadPathPolicy.CanSelectAsRoot(Path.Combine(link, "films")));
    }
}
