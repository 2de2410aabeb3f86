/*
 * Runs scripted acceptance scenarios against the encrypted live-directory cache, the catalog
 * parser and resolver, the presentation rows, the directory retry helper and the catalog client.
 * It returns the names of the steps that passed, in the order they ran. Most steps share one
 * temporary cache file and one account-bound store, so each step starts from the disk and memory
 * state the earlier steps left. The order of the steps is therefore part of what is tested.
 * Network responses come from delegates that return canned JSON documents, and a clock delegate is
 * injected where timing matters. The finally block revokes both session tokens and deletes the
 * temporary folder.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// 验收直播目录的长期加密缓存、自适应刷新、账号隔离和登出销毁。
/// </summary>
public static class OnlineTvCatalogCacheSelfCheck
{
    /// <summary>
    /// A is 64 copies of 'a'. The scenarios use it as a source identity, as a line id inside media
    /// URLs, and in the account-bound encryption checks.
    /// </summary>
    private static readonly string A = new('a', 64);
    /// <summary>
    /// B is 64 copies of 'b'. It serves as a revision or identity value, and as the permit
    /// parameter that the log redaction must remove.
    /// </summary>
    private static readonly string B = new('b', 64);
    /// <summary>
    /// C is 64 copies of 'c'. It serves as the newer revision and as the line id in every directory
    /// playlist built by DirectoryData, so its absence from the encrypted bytes shows that URLs are
    /// not stored in readable form.
    /// </summary>
    private static readonly string C = new('c', 64);
    /// <summary>
    /// Base API address. It is given to every cache instance and used as the prefix of every line
    /// URL, so the resolver and cache treat these lines as belonging to the API.
    /// </summary>
    private const string Api = "https://203.0.113.10/pririria_api/public/index.php";

    /// <summary>
    /// Builds a one-entry M3U playlist. The entry has an upper-case GROUP-TITLE attribute, header
    /// attributes, an EXTVLCOPT user-agent override and a comma inside the attribute block. The id
    /// is placed into the cookie, the override and the URL, so parallel runs each produce
    /// distinguishable output.
    /// </summary>
    internal static string LineListFixture(int id) =>
        "#EXTM3U\n#EXTINF:-1 GROUP-TITLE=\"中央台\" tvg-id=\"CCTV1.cn\" tvg-name=\"CCTV1\" " +
        "http-user-agent=\"attribute-agent\" http-referrer=\"https://example.test/ref\" " +
        $"http-cookie=\"fixture={id}\",CCTV-1② (1080p)\n#EXTVLCOPT:http-user-agent=override-{id}\n" +
        $"https://example.test/line{id}.m3u8\n";
    /// <summary>
    /// Parses LineListFixture(id) twice: once as a full directory and once through the
    /// name-targeted parser. It returns true only if both parses yield the same line with every
    /// field intact.
    /// </summary>
    internal static bool VerifyLineListFixture(int id)
    {
        // Only the second header field is supplied by the caller. The check expects the playlist
        // to fill in the referrer and cookie from attributes, and the user agent from the
        // EXTVLCOPT line, which overrides the http-user-agent attribute.
        var headers = new LiveRequestHeaders("", "https://example.test", "", "");
        var line = OnlineTvLiveSourceCatalog.ParseAllLines(LineListFixture(id), headers, "fixture").Single();
        // The targeted parser filters on the tvg-name value "CCTV1", so the check also proves that
        // matching reads the attribute rather than the display label after the comma.
        var group = OnlineTvLiveSourceCatalog.ParseLinesFor(LineListFixture(id), headers, "fixture", ["CCTV1"]).Single();
        return line.Label == "CCTV-1② (1080p)" &&
            line.GroupTitle == "中央台" &&
            line.TvgId == "CCTV1.cn" &&
            line.Url == $"https://example.test/line{id}.m3u8" &&
            line.SourceName == "fixture" &&
            line.Headers == new LiveRequestHeaders(
                "https://example.test/ref", "https://example.test", $"override-{id}", $"fixture={id}") &&
            line.Headers == group.Headers &&
            line.Url == group.Url &&
            line.GroupTitle == group.GroupTitle &&
            line.TvgId == group.TvgId;
    }

    /// <summary>
    /// Wraps the given rows in a successful, complete manifest envelope. Calling it with no rows
    /// yields an empty sources array, which the cache treats as removing every source.
    /// </summary>
    private static JsonDocument Manifest(params object[] rows) => JsonSerializer.SerializeToDocument(new
    {
        success = true,
        code = 1,
        complete = true,
        sources = rows
    });

    /// <summary>
    /// Builds one manifest row. When no name is given, the name defaults to the id, so a rename
    /// test must pass a name explicitly.
    /// </summary>
    private static object Row(string id, string identity, string revision, string? name = null)
    {
        return new
        {
            id,
            name = name ?? id,
            identity,
            revision
        };
    }

    /// <summary>
    /// Builds one directory response whose playlist holds a single channel with the given label.
    /// The line URL is the API prefix, the source id and line id C. The identity and revision
    /// values decide whether the cache accepts the response.
    /// </summary>
    private static JsonDocument DirectoryData(
        string id, string identity, string revision, string label = "CCTV-1")
    {
        return JsonSerializer.SerializeToDocument(new
        {
            success = true,
            code = 1,
            id,
            identity,
            revision,
            playlist =
                "#EXTM3U\n" +
                "#EXTINF:-1 group-title=\"中央台\"," + label + "\n" +
                Api + "/api/live/line/" + id + "/" + C + ".m3u8\n"
        });
    }

    /// <summary>
    /// Reads an audit JSON file of sources and their entries, and rebuilds each source's playlist
    /// in the API line-URL format. It stores all of them in a fresh encrypted cache, saves a
    /// prepared catalog and reloads it. It returns the file size and the channel count, and throws
    /// if the save fails or the reload differs.
    /// </summary>
    public static object FullPoolRoundtrip(string input)
    {
        using var audit = JsonDocument.Parse(File.ReadAllText(input));
        var sources = audit.RootElement.GetProperty("sources").EnumerateArray().Select(source =>
        {
            // The id is used both in the line URL and to strip the stream-id prefix below, so
            // every entry's streamId must start with at least id.Length + 1 characters.
            var id = source.GetProperty("id").GetString()!;
            var playlist = new StringBuilder("#EXTM3U\n");
            foreach (var entry in source.GetProperty("entries").EnumerateArray())
            {
                // Double quotes inside group and tvg-id values are replaced with &quot;, so an
                // attribute value cannot end its own quoted attribute early.
                playlist.Append("#EXTINF:-1 group-title=\"")
                    .Append(entry.GetProperty("group").GetString()!.Replace("\"", "&quot;"))
                    .Append("\" tvg-id=\"")
                    .Append(entry.GetProperty("tvgId").GetString()!.Replace("\"", "&quot;"))
                    .Append("\",")
                    .Append(entry.GetProperty("name").GetString())
                    .Append('\n')
                    .Append(Api)
                    .Append("/api/live/line/")
                    .Append(id)
                    .Append('/')
                    .Append(entry.GetProperty("streamId").GetString()!.Substring(id.Length + 1))
                    .Append(".m3u8\n");
            }
            return new
            {
                id,
                name = source.GetProperty("sourceName").GetString()!,
                playlist = playlist.ToString()
            };
        }).ToArray();

        // A unique file name in the temp folder, so repeated or parallel runs never read each
        // other's cache.
        var path = Path.Combine(Path.GetTempPath(), "hk-full-pool-" + Guid.NewGuid().ToString("N") + ".enc");
        // The cache is constructed and then loaded for an account before any manifest is applied.
        // Every later call works against that account's state.
        var cache = new OnlineTvCatalogCache(path, Api);
        cache.Load("audit-account");
        try
        {
            // All sources share identity A and revision B. Each directory built below carries the
            // same pair, so Accept matches every source against its manifest row.
            using var manifest = Manifest(sources.Select(source => Row(source.id, A, B, source.name)).ToArray());
            cache.ApplyManifest(manifest.RootElement);
            foreach (var source in sources)
            {
                using var directory = JsonSerializer.SerializeToDocument(new
                {
                    success = true,
                    code = 1,
                    id = source.id,
                    identity = A,
                    revision = B,
                    playlist = source.playlist
                });
                // Each source must already be listed by the manifest applied above. Without that
                // manifest, the later steps show that Accept throws InvalidDataException.
                cache.Accept(source.id, directory.RootElement);
            }
            // The catalog is classified from every parsed line across all sources, with the source
            // count passed as the second argument.
            var catalog = OnlineTvClient.BuildCatalog(sources.SelectMany(row =>
                OnlineTvLiveSourceCatalog.ParseAllLines(row.playlist, LiveRequestHeaders.Empty, row.name)).ToList(), sources.Length);
            // The prepared catalog is saved under the cache's current RevisionKey. A reload can
            // then restore it without parsing or classifying again.
            cache.SavePrepared(cache.RevisionKey, catalog);
            // LastSaveSucceeded is the only signal that the encrypted write reached disk. A false
            // value aborts the round-trip with the message below.
            if (!cache.LastSaveSucceeded)
                throw new InvalidOperationException("Full five-source cache does not fit");
            // A second instance reads the same file under the same account. The channel-count
            // comparison therefore measures what was persisted, not what is held in memory.
            var restored = new OnlineTvCatalogCache(path, Api);
            restored.Load("audit-account");
            if (restored.PreparedCatalog?.AllChannels.Count != catalog.AllChannels.Count)
                throw new InvalidOperationException("Full catalog restore mismatch");
            // The file length is the encrypted size of the whole pool, which is what the caller of
            // this round-trip inspects.
            return new
            {
                bytes = new FileInfo(path).Length,
                channels = catalog.AllChannels.Count,
                restored = true
            };
        }
        finally
        {
            // Clear removes the cache file whether the round-trip succeeded or threw.
            cache.Clear();
        }
    }

    /// <summary>
    /// Executes every scenario in order and returns the passed step names. The first failing step
    /// throws InvalidOperationException named after that step, and the steps after it do not run.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync()
    {
        var passed = new List<string>();
        // Check is the only way a step is recorded. A failure throws instead of returning, so a
        // returned list always contains every step.
        void Check(string name, bool ok)
        {
            if (!ok) throw new InvalidOperationException(name);
            passed.Add(name);
        }
        // Reject passes only when the action throws exactly TException or a subtype. Any other
        // exception escapes and ends the run, and an action that does not throw fails the step.
        void Reject<TException>(string name, Action action) where TException : Exception
        {
            var rejected = false;
            try { action(); } catch (TException) { rejected = true; }
            Check(name, rejected);
        }

        // A private folder per run holds the cache file and, later, the regular file used to block
        // directory creation.
        var folder = Path.Combine(Path.GetTempPath(), "pririria-encrypted-catalog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "catalog.enc");
        // Each call creates a new cache instance on the same file. Reload steps therefore observe
        // only what was written to disk.
        OnlineTvCatalogCache OpenStore() => new(file, Api);

        var mediaUrl = "https://203.0.113.20/pririria_live/play/future_99/" + A + ".m3u8?p=" + B;
        // Only the exact HTTPS media URL on the dedicated media host passes. The check rejects
        // plain HTTP, an extra query parameter, a host that merely begins with the media address,
        // a different host name, and the API host.
        Check("hongkong-media-dedicated-https-only",
            HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl) &&
            !HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl.Replace("https:", "http:")) &&
            !HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl + "&token=account") &&
            !HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl.Replace("203.0.113.20", "203.0.113.20.evil.test")) &&
            !HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl.Replace("203.0.113.20", "www.portal-mirror.example")) &&
            !HaoZhuiApiClient.IsHongKongLiveMediaUrl(mediaUrl.Replace("203.0.113.20", "203.0.113.10")));
        // Diagnostics must drop the permit value B that follows "p=" in the media URL.
        Check("hongkong-permit-redacted-from-diagnostics",
            !HaoZhuiApiClient.RedactHongKongLiveLog(mediaUrl).Contains(B));
        // 63 'a' characters followed by 'f' form a 64-character id. Resolving must keep all 64
        // characters, including the last one, after stripping the .m3u8 suffix.
        var everyIdCharacter = new string('a', 63) + "f";
        Check("hongkong-resolve-preserves-all-64-line-id-characters",
            HaoZhuiApiClient.LiveCatalogLineId(everyIdCharacter + ".m3u8") == everyIdCharacter);
        // A 63-character id must raise InvalidDataException rather than be accepted or padded.
        var truncatedRejected = false;
        try
        {
            var ignored = HaoZhuiApiClient.LiveCatalogLineId(new string('a', 63) + ".m3u8");
        }
        catch (InvalidDataException)
        {
            truncatedRejected = true;
        }
        Check("hongkong-resolve-rejects-truncated-line-id", truncatedRejected);

        // This store, loaded for account-one, is the one that Seed and most cache steps below
        // mutate.
        var store = OpenStore();
        store.Load("account-one");

        // Seed applies a single-source manifest before accepting that source's directory. Accept
        // is checked later to reject sources or revisions the current manifest does not list.
        void Seed()
        {
            using (var manifest = Manifest(Row("alpha", A, B)))
            {
                store.ApplyManifest(manifest.RootElement);
                using (var directory = DirectoryData("alpha", A, B, "CCTV-1"))
                    store.Accept("alpha", directory.RootElement);
            }
        }
        // Opens a fresh instance for account-one and reports whether the prepared catalog on disk
        // already holds both the alpha and beta channels.
        bool RestoredPreparedHasTwoChannels()
        {
            var restored = OpenStore();
            restored.Load("account-one");
            return restored.PreparedCatalog?.AllChannels.Count == 2;
        }

        try
        {
            Check("full-directory-preserves-metadata-and-targeted-aliases", VerifyLineListFixture(7));
            // Runs 48 parses in parallel, with ids 0 to 47. Any state shared between parser calls
            // would mix cookies, overrides or URLs across ids and fail the comparison.
            var torture = await Task.WhenAll(
                Enumerable.Range(0, 48).Select(id => Task.Run(() => VerifyLineListFixture(id))));
            Check("concurrent-sources-preserve-independent-matching",
                torture.All(static ok => ok));
            // The label after the comma is empty, so the label must fall back to the tvg-name
            // value. The targeted parser must still find the line by that name.
            Check("full-directory-preserves-guide-name-fallback",
                OnlineTvLiveSourceCatalog.ParseAllLines(
                "#EXTM3U\n#EXTINF:-1 tvg-name=\"CCTV1\" group-title=\"中央台\",\n" +
                "https://example.test/fallback.m3u8\n",
                LiveRequestHeaders.Empty,
                "").Single().Label == "CCTV1" &&
                OnlineTvLiveSourceCatalog.ParseLinesFor(
                "#EXTM3U\n#EXTINF:-1 tvg-name=\"CCTV1\" group-title=\"中央台\",\n" +
                "https://example.test/fallback.m3u8\n",
                LiveRequestHeaders.Empty,
                "",
                ["CCTV1"]).Count == 1);
            // i.ToString("x64") writes i as lower-case hexadecimal zero-padded to 64 digits. For
            // example, i = 15 gives 63 zeros followed by "f". This yields 15 distinct line URLs
            // that satisfy the 64-character id rule.
            var phoenixLines = Enumerable.Range(1, 15)
                .Select(i => new LiveLine(
                    "凤凰中文",
                    Api + "/api/live/line/alpha/" + i.ToString("x64") + ".m3u8",
                    "alpha",
                    LiveRequestHeaders.Empty,
                    "",
                    ""))
                .ToArray();
            // The category entry owns all 15 lines and lists the search entry's name as its alias.
            var phoenix = new LiveChannel(
                "凤凰中文",
                ["凤凰卫视中文台"],
                phoenixLines,
                false,
                "phoenix-category",
                "");
            // The search entry swaps name and alias with the category entry and owns only the
            // first 14 lines. A resolver that follows aliases into the search index would return
            // 14 instead of 15.
            var phoenixSearch = new LiveChannel(
                "凤凰卫视中文台",
                ["凤凰中文"],
                phoenixLines.Take(14).ToArray(),
                false,
                "phoenix-search",
                "");
            // A local-area channel with no aliases that appears only in the area list, never in
            // the search list.
            var aliasOnlyArea = new LiveChannel(
                "地方频道别名",
                [],
                phoenixLines.Take(2).ToArray(),
                false,
                "local-alias",
                "");
            // The catalog holds one category, one local area and a search list that contains only
            // phoenixSearch.
            var catalog = new LiveCatalog(
                [new LiveCategory("港澳台", "", [phoenix], false, false)],
                [new LiveLocalArea("测试地区", [aliasOnlyArea])],
                [phoenixSearch],
                1,
                1);
            // CurrentChannel maps an earlier selection onto the given catalog. The category
            // selection must keep its own 15 lines, not the 14 of its alias in the search list.
            Check("category-alias-retains-own-15-lines-outside-search-index",
                OnlineTvClient.CurrentChannel(phoenix, catalog)?.Lines.Count == 15);
            Check("local-alias-outside-search-index-remains-addressable",
                OnlineTvClient.CurrentChannel(aliasOnlyArea, catalog)?.Lines.Count == 2);
            // The search entry resolves to its own 14 lines. AllChannels still counts one channel,
            // so the category and area entries are not added to it.
            Check("search-alias-keeps-its-own-lines",
                OnlineTvClient.CurrentChannel(phoenixSearch, catalog)?.Lines.Count == 14 &&
                catalog.AllChannels.Count == 1);

            // Encoding and decoding with the source list ["alpha"] must keep enough scope
            // information for category and area selections to resolve exactly as before.
            var prepared = OnlineTvPreparedCatalog.Decode(OnlineTvPreparedCatalog.Encode(catalog), ["alpha"]);
            Check("prepared-cache-restores-category-and-local-alias-lookup",
                OnlineTvClient.CurrentChannel(phoenix, prepared)?.Lines.Count == 15 &&
                OnlineTvClient.CurrentChannel(aliasOnlyArea, prepared)?.Lines.Count == 2);
            // The with-expression copies the record with only three lines, standing for a newer
            // revision of the same category entry.
            var oldCategoryRevision = phoenix with { Lines = phoenixLines.Take(3).ToArray() };
            var changedCatalog = new LiveCatalog(
                [new LiveCategory("港澳台", "", [oldCategoryRevision], false, false)], [], [phoenixSearch], 1, 1);
            // A selection taken from the older catalog resolves to the three lines of the current
            // catalog, never to the 15 it held when selected.
            Check("old-selection-uses-latest-alias-lines-only",
                OnlineTvClient.CurrentChannel(phoenix, changedCatalog)?.Lines.Count == 3);

            // Only the search entry remains. The category and area selections must resolve to null
            // rather than to that entry, even though its alias matches.
            var removed = new LiveCatalog([], [], [phoenixSearch], 1, 1);
            Check("removed-alias-does-not-fall-back-to-old-lines-or-search-sibling",
                OnlineTvClient.CurrentChannel(phoenix, removed) == null &&
                OnlineTvClient.CurrentChannel(aliasOnlyArea, removed) == null);

            // Changing either the name or the LiveChannelId alone makes resolution fail, so both
            // values are compared.
            Check("channel-identity-and-name-must-both-match-current-snapshot",
                OnlineTvClient.CurrentChannel(phoenix with { Name = "已改名" }, catalog) == null &&
                OnlineTvClient.CurrentChannel(phoenix with { LiveChannelId = "replaced" }, catalog) == null);
            // The same channel record appears in a category with 15 lines and in a local area with
            // 2 lines, and is also listed in the search list.
            var sameNameAndIdInAnotherArea = new LiveCatalog(
                [new LiveCategory("港澳台", "", [phoenix], false, false)],
                [new LiveLocalArea("其他地区", [phoenix with
                {
                    Lines = phoenixLines.Take(2).ToArray()
                }])],
                [phoenix], 1, 1);
            // Both selections are read back from the catalog rather than taken from the phoenix
            // variable. The later step that resolves phoenix itself expects null, so only entries
            // taken from the catalog carry their scope.
            var sameIdentityCategory = sameNameAndIdInAnotherArea.Categories[0].Channels[0];
            var sameIdentityArea = sameNameAndIdInAnotherArea.LocalAreas[0].Channels[0];
            // Each scoped entry resolves to its own line count. The first AllChannels element is
            // the same object as the category entry.
            Check("identical-channel-name-and-id-keep-distinct-category-and-area-lines",
                OnlineTvClient.CurrentChannel(sameIdentityCategory, sameNameAndIdInAnotherArea)?.Lines.Count == 15 &&
                OnlineTvClient.CurrentChannel(sameIdentityArea, sameNameAndIdInAnotherArea)?.Lines.Count == 2 &&
                ReferenceEquals(sameNameAndIdInAnotherArea.AllChannels[0], sameIdentityCategory));
            // Searching the query returns the category entry exactly once, although the same name
            // and id also appear in the area and in the search list.
            Check("search-keeps-the-selected-entry-scope-without-duplicate-results",
                TvTabPresentation.SearchChannels(sameNameAndIdInAnotherArea, "凤凰")
                    .SequenceEqual([sameIdentityCategory]));
            // A refreshed catalog, after an encode and decode round-trip, has three category lines
            // and one area line. Each earlier selection must follow its own scope into it.
            var refreshedPrepared = OnlineTvPreparedCatalog.Decode(OnlineTvPreparedCatalog.Encode(new LiveCatalog(
                [new LiveCategory("港澳台", "", [oldCategoryRevision], false, false)],
                [new LiveLocalArea("其他地区", [phoenix with
                {
                    Lines = phoenixLines.Take(1).ToArray()
                }])],
                [oldCategoryRevision], 1, 1)), ["alpha"]);
            Check("refresh-and-cache-restore-preserve-selected-category-scope",
                OnlineTvClient.CurrentChannel(sameIdentityCategory, refreshedPrepared)?.Lines.Count == 3 &&
                OnlineTvClient.CurrentChannel(sameIdentityArea, refreshedPrepared)?.Lines.Count == 1);
            var onlyArea = new LiveCatalog(
                [], [new LiveLocalArea("其他地区", [phoenix])], [], 1, 1);
            // With the category gone, its selection must not resolve to the same name and id that
            // still exist in an area.
            Check("removed-category-never-resolves-to-same-name-in-another-area",
                OnlineTvClient.CurrentChannel(sameIdentityCategory, onlyArea) == null);
            // The unscoped record matches both a category and an area entry, so the resolver must
            // return null rather than pick one of them.
            Check("unscoped-ambiguous-channel-does-not-select-arbitrary-area",
                OnlineTvClient.CurrentChannel(phoenix, sameNameAndIdInAnotherArea) == null);

            // An empty catalog built from no lines and zero sources, used by the presentation
            // steps below.
            var emptyCatalog = OnlineTvClient.BuildCatalog([], 0);
            // While downloading, an empty catalog shows a single status row instead of an empty
            // category list.
            Check("pending-empty-directory-does-not-display-zero-categories",
                TvTabPresentation.ConfigurationItems(
                    emptyCatalog,
                    LiveConfigurationProgress.Downloading(0, 4),
                    true).Count == 1);
            // A failed download with nothing saved shows one row containing the automatic-retry
            // text.
            Check("failed-empty-directory-displays-retry",
                TvTabPresentation.ConfigurationItems(
                    emptyCatalog,
                    LiveConfigurationProgress.Failure,
                    true).Single().ToString().Contains("自动重试"));
            // A finished download that produced no channels shows the no-channels row, not the
            // failure row.
            Check("successful-empty-directory-is-not-a-failed-download",
                TvTabPresentation.ConfigurationItems(
                    emptyCatalog,
                    LiveConfigurationProgress.Finished,
                    true).Single().ToString().Contains("暂无可用频道"));
            // With no catalog and the third argument false, the only row is the login and
            // membership status message.
            Check("login-required-has-explicit-status",
                TvTabPresentation.ConfigurationItems(
                    null,
                    LiveConfigurationProgress.Downloading(0, 4),
                    false).Single().ToString().Contains("登录和会员状态"));

            // The first Seed produces the encrypted file that the following steps inspect.
            Seed();
            Check("encrypted-save", store.LastSaveSucceeded && File.Exists(file));
            var bytes = File.ReadAllBytes(file);
            var raw = Encoding.UTF8.GetString(bytes);
            // The file bytes are decoded as UTF-8 text and searched for the label, group, source
            // id, account, API prefix and line id. None of these may appear in readable form.
            Check("no-plaintext-in-complete-file", new[] {
                "CCTV-1", "中央台", "alpha", "account-one", Api, C
            }.All(value => !raw.Contains(value)));
            // A fresh instance loaded for the same account must reproduce the same snapshot, row
            // for row.
            var reloaded = OpenStore(); reloaded.Load("account-one");
            Check("restart-restores-directory",
                reloaded.Snapshot().SequenceEqual(store.Snapshot()));

            Seed();
            // Seeding the same content again must produce different bytes, so every save encrypts
            // with fresh randomness.
            Check("encryption-randomized", !bytes.SequenceEqual(File.ReadAllBytes(file)));
            // Saving leaves no ".tmp" sibling next to the cache file.
            Check("no-leftover-temporary-file", !File.Exists(file + ".tmp"));

            using (var unchanged = Manifest(Row("alpha", A, B)))
                store.ApplyManifest(unchanged.RootElement);
            // The manifest repeats the stored identity and revision, so the stored source does not
            // need a new download.
            Check("unchanged-version-no-download", !store.NeedsDownload(store.Snapshot()[0]));
            // The catalog is classified from the stored playlists, using the stored source names.
            var completeCatalog = OnlineTvClient.BuildCatalog(
                store.Snapshot().SelectMany(row =>
                    OnlineTvLiveSourceCatalog.ParseAllLines(row.Playlist, LiveRequestHeaders.Empty, row.Name)).ToArray(), 1);
            // A failed refresh must still list the saved channel count row, not only the failure
            // message.
            Check("saved-channels-remain-visible-during-failed-refresh",
                TvTabPresentation.ConfigurationItems(
                    completeCatalog,
                    LiveConfigurationProgress.Failure,
                    true).Any(row => row.ToString().Contains("1 个频道")));
            // The prepared catalog is saved under the current revision key. The next load can then
            // skip classification.
            store.SavePrepared(store.RevisionKey, completeCatalog);
            var restoredPrepared = OpenStore(); restoredPrepared.Load("account-one");
            // The restored prepared catalog must return the same first line URL as the catalog
            // that was saved.
            Check("prepared-directory-restores-without-classification",
                restoredPrepared.PreparedCatalog?.AllChannels.Count == 1 &&
                restoredPrepared.PreparedCatalog.AllChannels[0].Lines[0].Url ==
                completeCatalog.AllChannels[0].Lines[0].Url);

            // The bytes are compared after reapplying an identical manifest. Because encryption is
            // randomized, any rewrite would change them.
            var oneSourceBytes = File.ReadAllBytes(file);
            using (var unchanged = Manifest(Row("alpha", A, B)))
                store.ApplyManifest(unchanged.RootElement);
            Check("unchanged-directory-does-not-rewrite-encrypted-file",
                oneSourceBytes.SequenceEqual(File.ReadAllBytes(file)));

            // 新增 future_999，且放在 alpha 之前，以确认实现没有依赖
            // 任何写死的字母序。
            using (var added = Manifest(Row("future_999", B, C), Row("alpha", A, B, "Renamed")))
                store.ApplyManifest(added.RootElement);
            // Adding a source or renaming one discards the prepared catalog, because its channels
            // no longer match the manifest.
            Check("source-add-rename-invalidates-prepared-view",
                store.PreparedCatalog is null);
            var sorted = store.Snapshot();
            // Snapshot order follows the manifest, which now lists future_999 first. The renamed
            // source keeps its directory under the new name.
            Check("generic-source-add-order-rename",
                sorted[0].Id == "future_999" && sorted[1].Name == "Renamed");
            // Only the new source, which has no accepted directory yet, needs a download. The
            // renamed source keeps its identity and revision and does not.
            Check("only-new-source-needs-download",
                store.NeedsDownload(sorted[0]) && !store.NeedsDownload(sorted[1]));

            // The revision changes from B to C while the identity stays A.
            using (var changed = Manifest(Row("alpha", A, C)))
                store.ApplyManifest(changed.RootElement);
            // The source is marked for download, but the last good playlist stays in the snapshot
            // until the new revision arrives.
            Check("changed-version-keeps-good-directory-until-ready",
                store.NeedsDownload(store.Snapshot()[0]) &&
                store.Snapshot()[0].Playlist.Contains("CCTV-1"));
            // A response still carrying revision B arrives after the manifest moved to C, and must
            // be rejected.
            using (var late = DirectoryData("alpha", A, B, "CCTV-1"))
                Reject<InvalidDataException>("same-source-late-old-revision-rejected", () =>
                    store.Accept("alpha", late.RootElement));
            // Accepting revision C replaces the playlist and writes it through to disk.
            using (var updated = DirectoryData("alpha", A, C, "CCTV-2"))
                store.Accept("alpha", updated.RootElement);
            var updatedReload = OpenStore(); updatedReload.Load("account-one");
            // A fresh load sees only the new label, so the old playlist is not kept on disk next
            // to the new one.
            Check("updated-source-replaces-old-channel-on-disk",
                updatedReload.Snapshot()[0].Playlist.Contains("CCTV-2") &&
                !updatedReload.Snapshot()[0].Playlist.Contains("CCTV-1"));
            // Once C is stored, an old B response is still rejected instead of rolling the source
            // back.
            using (var late = DirectoryData("alpha", A, B, "CCTV-1"))
                Reject<InvalidDataException>("completed-update-rejects-late-old-revision", () =>
                    store.Accept("alpha", late.RootElement));

            // The channel from the pre-update catalog has no counterpart in a catalog built from
            // the updated playlist, so its selection must resolve to null.
            var removedOpen = completeCatalog.AllChannels[0];
            var afterUpdatedCatalog = OnlineTvClient.BuildCatalog(updatedReload.Snapshot().SelectMany(row =>
                OnlineTvLiveSourceCatalog.ParseAllLines(row.Playlist, LiveRequestHeaders.Empty, row.Name)).ToList(), 0);
            Check("removed-open-channel-has-no-old-lines",
                OnlineTvClient.CurrentChannel(removedOpen, afterUpdatedCatalog) == null);

            // The identity changes from A to B, which the cache treats as a different
            // subscription.
            using (var resubscribed = Manifest(Row("alpha", B, C)))
                store.ApplyManifest(resubscribed.RootElement);
            // A changed identity empties the stored playlist at once, unlike a revision change,
            // which keeps the old playlist until the new one arrives.
            Check("changed-subscription-discards-old-lines",
                store.Snapshot()[0].Playlist.Length == 0);
            // A response with the old identity is rejected even though its revision matches what
            // was stored before.
            using (var late = DirectoryData("alpha", A, B, "CCTV-1"))
                Reject<InvalidDataException>("late-old-source-rejected", () =>
                    store.Accept("alpha", late.RootElement));

            // Seed restores alpha to identity A and revision B before the manifest-validation
            // steps.
            Seed();
            var beforeInvalid = store.Snapshot();
            // Two rows with the same id make the manifest invalid. Applying it must throw
            // InvalidDataException.
            using (var invalid = Manifest(Row("alpha", A, B), Row("alpha", A, B)))
                Reject<InvalidDataException>("invalid-manifest-rejected", () =>
                    store.ApplyManifest(invalid.RootElement));
            // The rejected manifest leaves the snapshot exactly as it was, so validation happens
            // before any change.
            Check("invalid-manifest-preserves-cache",
                store.Snapshot().SequenceEqual(beforeInvalid));
            // An empty manifest removes every source, and the removal is persisted.
            using (var empty = Manifest())
                store.ApplyManifest(empty.RootElement);
            reloaded = OpenStore(); reloaded.Load("account-one");
            Check("removed-source-not-restored-on-restart",
                reloaded.Snapshot().Count == 0);
            // After removal, a late response for alpha has no matching manifest row and is
            // rejected.
            using (var late = DirectoryData("alpha", A, B, "CCTV-1"))
                Reject<InvalidDataException>("removed-source-late-response-rejected", () =>
                    store.Accept("alpha", late.RootElement));

            Seed();
            // Loading the same file for a different account yields nothing and deletes the file
            // rather than keeping data it cannot read.
            reloaded = OpenStore(); reloaded.Load("different-account");
            Check("account-bound-dpapi-entropy",
                reloaded.Snapshot().Count == 0 &&
                !File.Exists(file));

            Seed();
            var tampered = File.ReadAllBytes(file);
            // Flipping one bit in the middle byte of the file must make the load fail.
            tampered[tampered.Length / 2] ^= 0x01;
            File.WriteAllBytes(file, tampered);
            reloaded = OpenStore(); reloaded.Load("account-one");
            // The altered file restores no rows and is deleted.
            Check("tampering-rejected", reloaded.Snapshot().Count == 0 && !File.Exists(file));

            Seed();
            // Clear empties memory and deletes the file.
            store.Clear();
            Check("logout-erases-directory",
                !File.Exists(file) && store.Snapshot().Count == 0);

            // A regular file at this path makes creating a directory at the same path fail, so
            // every save under it fails.
            var blocked = Path.Combine(folder, "blocked");
            File.WriteAllText(blocked, "fixture");
            var blockedStore = new OnlineTvCatalogCache(Path.Combine(blocked, "cache.enc"), Api);
            blockedStore.Load("account-one");
            using (var blockedManifest = Manifest(Row("alpha", A, B)))
                blockedStore.ApplyManifest(blockedManifest.RootElement);
            using (var blockedDirectory = DirectoryData("alpha", A, B, "CCTV-1"))
                blockedStore.Accept("alpha", blockedDirectory.RootElement);
            // A failed save leaves LastSaveSucceeded false. The accepted playlist stays in memory,
            // and the blocking file's text is not overwritten.
            Check("write-failure-uses-memory-never-plaintext",
                !blockedStore.LastSaveSucceeded &&
                blockedStore.Snapshot()[0].Playlist.Contains("CCTV-1") &&
                File.ReadAllText(blocked) == "fixture");

            // The session below expires one hour after the current Unix time in seconds.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            UserSession? session = new UserSession("account-one", "Fixture", "synthetic-live-token",
                "", now + 3600, true, now + 3600, "", false, "");
            // The token is registered as permitted, so the client steps that need a live permit
            // can run.
            PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
            // The inner exception message carries a URL with a credential-like query value.
            var failureDetail =
                HaoZhuiApiClient.LiveDirectoryFailureDetail(
                    new IOException(
                        "直播目录连接或读取失败。",
                        new HttpRequestException(
                            "https://example.test/?permit=synthetic-secret")));
            // The detail must name the stage and the inner exception type, but must contain
            // neither the credential value nor any text starting with "http".
            Check("directory-diagnostics-include-stage-without-credentials",
                failureDetail.Contains("hongkong_directory") &&
                failureDetail.Contains("HttpRequestException") &&
                !failureDetail.Contains("synthetic-secret") &&
                !failureDetail.Contains("http"));
            var wireAttempts = 0;
            // The delay callback returns a completed task, so retries happen without waiting. The
            // first attempt fails with a connection error, and the second returns 42.
            var recovered = await HaoZhuiApiClient.RetryLiveDirectoryAsync(true, () =>
            {
                wireAttempts++;
                return wireAttempts == 1
                    ? Task.FromException<int>(new HttpRequestException("reset"))
                    : Task.FromResult(42);
            }, CancellationToken.None, _ => Task.CompletedTask);
            Check("directory-connection-retry-recovers-on-second-attempt",
                recovered == 42 && wireAttempts == 2);
            wireAttempts = 0;
            try
            {
                // Every attempt times out. The helper stops after the second attempt and rethrows,
                // and the empty catch lets the count be checked.
                var timeoutResult = await HaoZhuiApiClient.RetryLiveDirectoryAsync<int>(true, () =>
                {
                    wireAttempts++;
                    return Task.FromException<int>(new TimeoutException());
                }, CancellationToken.None, _ => Task.CompletedTask);
            }
            catch (TimeoutException)
            {
            }
            // Two attempts in total: one retry, no more.
            Check("directory-connection-retry-is-bounded", wireAttempts == 2);

            // Each gateway-class status is tried once with retry enabled and once with the first
            // argument false.
            foreach (var status in new[] { 502, 503, 504 })
            {
                wireAttempts = 0;
                await HaoZhuiApiClient.RetryLiveDirectoryAsync<int>(true, () =>
                {
                    wireAttempts++;
                    return wireAttempts == 1
                        ? Task.FromException<int>(new HaoZhuiApiClient.ApiException(status, "temporary", "temporary", 0))
                        : Task.FromResult(42);
                }, CancellationToken.None, _ => Task.CompletedTask);
                // With retry enabled, one failure with this status is followed by one successful
                // attempt.
                Check("directory-temporary-http-recovery-" + status, wireAttempts == 2);
                wireAttempts = 0;
                try
                {
                    // With the first argument false, the same status is not retried, so a request
                    // that must not be replayed is sent only once.
                    var ignored = await HaoZhuiApiClient.RetryLiveDirectoryAsync<int>(false, () =>
                    {
                        wireAttempts++;
                        return Task.FromException<int>(new HaoZhuiApiClient.ApiException(status, "temporary", "temporary", 0));
                    }, CancellationToken.None, _ => Task.CompletedTask);
                }
                catch (HaoZhuiApiClient.ApiException)
                {
                }
                Check("resolve-post-not-replayed-" + status, wireAttempts == 1);
            }

            // Data errors, unauthorized responses, TLS failures and cancellation are all
            // non-retryable.
            foreach (var error in new Exception[]
            {
                new InvalidDataException(),
                new HaoZhuiApiClient.ApiException(401, "unauthorized", "fixture", 0),
                new HttpRequestException("tls", new AuthenticationException()),
                new OperationCanceledException()
            })
            {
                wireAttempts = 0;
                try
                {
                    var ignored = await HaoZhuiApiClient.RetryLiveDirectoryAsync<int>(true, () =>
                    {
                        wireAttempts++;
                        return Task.FromException<int>(error);
                    }, CancellationToken.None, _ => Task.CompletedTask);
                }
                catch (Exception caught) when (ReferenceEquals(caught, error))
                {
                }
                Check("directory-does-not-retry-" + error.GetType().Name, wireAttempts == 1);
            }

            // The delay callback cancels the token, so the helper must observe cancellation before
            // starting a second attempt.
            using (var cancel = new CancellationTokenSource())
            {
                try
                {
                    wireAttempts = 0;
                    var ignored = await HaoZhuiApiClient.RetryLiveDirectoryAsync<int>(true, () =>
                    {
                        wireAttempts++;
                        return Task.FromException<int>(new TimeoutException());
                    }, cancel.Token, _ => { cancel.Cancel(); return Task.CompletedTask; });
                }
                catch (OperationCanceledException)
                {
                }
                // One attempt means the cancellation raised during the delay prevented the retry.
                Check("directory-cancellation-stops-second-attempt", wireAttempts == 1);
            }

            foreach (var status in new[] { 401, 403 })
            {
                // The loop value is copied so the fetch delegate and the catch filter use this
                // iteration's status.
                var authCode = status;
                // The permit is granted again, because the previous iteration revoked it.
                PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
                // A clock fixed by the test. The loop below advances it to step through refresh
                // timing.
                var deniedAt = new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc);
                var deniedRequests = 0;
                // Every request this client makes fails with the current authorization status.
                // deniedRequests counts how many requests reach the fetch delegate.
                var deniedClient = new OnlineTvClient(new HaoZhuiApiClient(),
                    () => session, file, (_, __, ___) =>
                    {
                        deniedRequests++;
                        return Task.FromException<JsonDocument>(
                            new HaoZhuiApiClient.ApiException(authCode, "unauthorized", "fixture", 0));
                    }, () => deniedAt);
                try
                {
                    // The first load must rethrow the ApiException with this status. Any other
                    // exception escapes and ends the run.
                    await deniedClient.LoadCatalogAsync(default, null, null);
                }
                catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == authCode)
                {
                }
                // An authorization denial revokes the local playback permit for the session.
                Check("authorization-denial-revokes-local-permit-" + status,
                    !PlaybackAccess.Permits(session));
                // The same denial deletes the encrypted directory file.
                Check("authorization-denial-clears-encrypted-directory-" + status,
                    !File.Exists(file));
                // After a denial, a refresh is not immediately due again.
                Check("authorization-denial-keeps-backoff-" + status,
                    !deniedClient.CatalogRefreshDue);
                // One hundred timer ticks, 20 seconds apart, advance the clock by 2000 seconds in
                // total. Each load must return without throwing.
                for (var refreshTick = 0; refreshTick < 100; refreshTick++)
                {
                    deniedAt = deniedAt.AddSeconds(20);
                    await deniedClient.LoadCatalogAsync(default, null, null);
                }
                // The revoked token stops every later load before the network, so the only request
                // is the first one.
                Check("rejected-token-does-not-loop-on-timer-" + status, deniedRequests == 1);
                // The permit is granted again, so the next scenario starts with an active session.
                PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
            }

            // The beta directory request waits on this task until the test completes it, while
            // alpha answers at once.
            var slow = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
            var fastShown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var apiClient = new HaoZhuiApiClient();
            // An empty id marks the manifest request. Every other id is a directory request for
            // that source.
            var client = new OnlineTvClient(apiClient, () => session, file,
                (id, _, ___) => id == ""
                    ? Task.FromResult(Manifest(
                        Row("alpha", A, B), Row("beta", B, C)))
                    : id == "alpha"
                        ? Task.FromResult(DirectoryData("alpha", A, B, "CCTV-1"))
                        : slow.Task, null);
            var progress = new ConcurrentQueue<LiveConfigurationProgress>();
            // The callback signals as soon as any partially loaded catalog contains channels.
            var fullDirectory = client.LoadCatalogAsync(default, loaded =>
            {
                if (loaded.AllChannels.Count > 0) fastShown.TrySetResult();
            }, progress.Enqueue);
            await fastShown.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Alpha's channels were published while beta was still pending, so the load had not
            // finished.
            Check("fast-source-visible-before-slow-source", !fullDirectory.IsCompleted);
            slow.SetResult(DirectoryData("beta", B, C, "CCTV-2"));
            var complete = await fullDirectory;
            Check("both-sources-retained", complete.AllChannels.Count == 2);
            // Progress starts at 0 percent and ends complete at 100 percent. By that time a fresh
            // instance can already restore both channels from disk, so completion is reported only
            // after the encrypted save.
            Check("first-download-progress-finishes-after-encrypted-save",
                progress.First().Percent == 0 &&
                progress.Last().Complete && progress.Last().Percent == 100 &&
                RestoredPreparedHasTwoChannels());
            // Progress details count finished sources out of the total: first 1 of 2, then 2 of 2.
            Check("progress-counts-real-source-completions",
                progress.Any(p => p.Detail.Contains("1/2")) &&
                progress.Any(p => p.Detail.Contains("2/2")));

            var manifestGate = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
            var localShown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var directoryRequests = 0;
            // All requests wait on one gate. Only requests with a non-empty id, which are
            // directory fetches, are counted.
            var restartClient = new OnlineTvClient(apiClient, () => session, file, (id, _, __) =>
            {
                if (id.Length > 0) Interlocked.Increment(ref directoryRequests);
                return manifestGate.Task;
            }, null);
            progress.Clear();
            var restartLoad = restartClient.LoadCatalogAsync(default, loaded =>
            {
                if (loaded.AllChannels.Count == 2) localShown.TrySetResult();
            }, progress.Enqueue);
            // The two saved channels are published from disk while the manifest request is still
            // blocked.
            await localShown.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Check("restart-shows-local-before-network", !restartLoad.IsCompleted);
            manifestGate.SetResult(Manifest(Row("alpha", A, B), Row("beta", B, C)));
            await restartLoad;
            // The manifest matches what is stored, so no directory is fetched.
            Check("unchanged-manifest-fetches-no-directories", directoryRequests == 0);
            // An unchanged manifest produces no progress entries at all.
            Check("unchanged-config-no-download-progress-or-success-popup", progress.IsEmpty);

            var updatedRequests = 0;
            // Only alpha's revision changes, to C. Every directory answer carries identity A and
            // revision C.
            var updateClient = new OnlineTvClient(apiClient, () => session, file, (id, _, __) =>
            {
                if (id.Length == 0)
                    return Task.FromResult(Manifest(Row("alpha", A, C), Row("beta", B, C)));
                Interlocked.Increment(ref updatedRequests);
                return Task.FromResult(DirectoryData(id, A, C, "CCTV-1"));
            }, null);
            await updateClient.LoadCatalogAsync(default, null, progress.Enqueue);
            // Exactly one directory is fetched, the progress detail reads 1 of 1, and the last
            // entry is complete.
            Check("later-update-downloads-only-changed-source-and-reports-completion",
                updatedRequests == 1 && progress.Last().Complete &&
                progress.Any(p => p.Detail.Contains("1/1")));

            progress.Clear();
            // The manifest moves alpha back to revision B, and every directory fetch fails with
            // IOException.
            var partialClient = new OnlineTvClient(apiClient, () => session, file,
                (id, _, __) => id.Length == 0
                    ? Task.FromResult(Manifest(Row("alpha", A, B), Row("beta", B, C)))
                    : Task.FromException<JsonDocument>(new IOException("fixture unavailable")), null);
            var partialFailed = false;
            try
            {
                // A failed source download surfaces as InvalidOperationException. Any other
                // exception type would end the run.
                await partialClient.LoadCatalogAsync(default, null, progress.Enqueue);
            }
            catch (InvalidOperationException)
            {
                partialFailed = true;
            }
            // The last progress entry is a failure and no entry was complete. The saved list still
            // restores both channels, because the last good playlist is kept.
            var savedListKept = partialFailed && progress.Last().Failed && !progress.Any(p => p.Complete);
            if (savedListKept)
                savedListKept = (await partialClient.RestoreSavedCatalogAsync(default))?.AllChannels.Count == 2;
            Check("partial-failure-keeps-saved-list-without-success-message", savedListKept);

            var retryNow = new DateTime(2026, 9, 27, 12, 0, 0, DateTimeKind.Utc);
            var failNetwork = true;
            var retryDownloads = 0;
            // Requests fail while failNetwork is true. After that, the manifest lists alpha at
            // revision B, and directory fetches are counted.
            var retryClient = new OnlineTvClient(apiClient, () => session, file, (id, _, __) =>
            {
                if (failNetwork)
                    return Task.FromException<JsonDocument>(new IOException("synthetic disconnected network"));
                if (id.Length == 0)
                    return Task.FromResult(Manifest(Row("alpha", A, B), Row("beta", B, C)));
                retryDownloads++;
                return Task.FromResult(DirectoryData("alpha", A, B, "CCTV-1"));
            }, () => retryNow);
            // The expected backoff after consecutive failures is 15, 30, 60 and then 60 seconds
            // again.
            foreach (var delay in new[] { 15, 30, 60, 60 })
            {
                try
                {
                    await retryClient.LoadCatalogAsync(default, null, progress.Enqueue);
                }
                catch (IOException)
                {
                }
                // Every failed manifest check ends with a failure progress entry.
                Check("manifest-failure-always-reports-retry-" + delay, progress.Last().Failed);
                // Right after a failure, no refresh is due.
                Check("failure-does-not-retry-in-tight-loop-" + delay, !retryClient.CatalogRefreshDue);
                // One second before the backoff ends, for example 14 seconds after the first
                // failure, no refresh is due yet.
                retryNow = retryNow.AddSeconds(delay - 1);
                Check("retry-waits-for-backoff-" + delay, !retryClient.CatalogRefreshDue);
                // At exactly the backoff length, for example 15 seconds after the first failure, a
                // refresh becomes due.
                retryNow = retryNow.AddSeconds(1);
                Check("retry-becomes-due-" + delay, retryClient.CatalogRefreshDue);
            }
            failNetwork = false;
            progress.Clear();
            await retryClient.LoadCatalogAsync(default, null, progress.Enqueue);
            // Only alpha differs from the stored state, so recovery fetches one directory and
            // reports completion.
            Check("recovered-network-downloads-only-unfinished-source",
                retryDownloads == 1 && progress.Last().Complete);
            // After a success, the interval is 300 seconds: nothing is due at 299 seconds, and a
            // refresh is due at 300.
            retryNow = retryNow.AddSeconds(299);
            Check("success-restores-normal-five-minute-check", !retryClient.CatalogRefreshDue);
            retryNow = retryNow.AddSeconds(1);
            Check("normal-refresh-becomes-due", retryClient.CatalogRefreshDue);

            progress.Clear();
            // This client's cache path lies under the blocking file, so every save fails while
            // that file exists.
            var diskClient = new OnlineTvClient(apiClient, () => session, Path.Combine(blocked, "cache.enc"),
                (id, _, __) => Task.FromResult(id.Length == 0
                    ? Manifest(Row("alpha", A, B))
                    : DirectoryData("alpha", A, B, "CCTV-1")), null);
            var diskFailed = false;
            try
            {
                await diskClient.LoadCatalogAsync(default, null, progress.Enqueue);
            }
            catch (InvalidOperationException)
            {
                diskFailed = true;
            }
            // Downloads succeed but the save fails. Progress ends in failure, no entry was
            // complete, and the load throws InvalidOperationException.
            Check("disk-failure-never-announces-update-complete",
                diskFailed && progress.Last().Failed && !progress.Any(p => p.Complete));
            // Removing the blocking file lets the cache create its directory on the next save.
            File.Delete(blocked);
            progress.Clear();
            try
            {
                // The manifest now matches what the client holds in memory, but the earlier save
                // failed. The client must still write the file before reporting completion.
                await diskClient.LoadCatalogAsync(default, null, progress.Enqueue);
                var recoveredDisk = new OnlineTvCatalogCache(Path.Combine(blocked, "cache.enc"), Api);
                recoveredDisk.Load("account-one");
                Check("disk-recovery-resaves-unchanged-memory-configuration",
                    progress.Last().Complete && recoveredDisk.PreparedCatalog?.AllChannels.Count == 1);
                // The cache file is removed so the directory created at the blocked path is empty
                // and can be deleted below.
                recoveredDisk.Clear();
            }
            finally
            {
                // The directory is replaced by the blocking file again, so the final cleanup only
                // meets regular files in the folder.
                Directory.Delete(blocked);
                File.WriteAllText(blocked, "fixture");
            }

            PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
            var previewRequests = 0;
            // Any network call throws and is counted. The restore steps below must work from the
            // shared cache file alone.
            var previewClient = new OnlineTvClient(apiClient, () => session, file, (_, __, ___) =>
            {
                Interlocked.Increment(ref previewRequests);
                throw new InvalidOperationException("unexpected network");
            }, null);
            // The saved view comes from the file written by the earlier clients and holds both
            // channels without any request.
            var savedView = await previewClient.RestoreSavedCatalogAsync(default);
            Check("saved-view-does-not-wait-for-login-network",
                savedView?.AllChannels.Count == 2 && previewRequests == 0);
            // After the permit is revoked, the saved directory is not restored.
            PlaybackAccess.Revoke(session.Token);
            Check("revoked-media-access-cannot-restore-directory",
                await previewClient.RestoreSavedCatalogAsync(default) == null && previewRequests == 0);
            // Restoring a saved view never grants a playback permit.
            Check("saved-view-does-not-grant-playback-permission", !PlaybackAccess.Permits(session));
            var playbackRejected = false;
            try
            {
                // Resolving a line needs a current permit. The call throws
                // InvalidOperationException without reaching the network.
                await previewClient.ResolveLineAsync(savedView!.AllChannels[0].Lines[0], default);
            }
            catch (InvalidOperationException)
            {
                playbackRejected = true;
            }
            Check("playback-still-requires-current-verification", playbackRejected && previewRequests == 0);
            // A session whose membership expiry is one second in the past may not read the saved
            // directory.
            var expired = session with { VipExpireAt = now - 1 };
            Check("expired-saved-membership-cannot-preview", !OnlineTvClient.CanReadSavedDirectory(expired));

            PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
            var rotationGate = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
            var rotationRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The manifest request is signalled and then held until the test releases it.
            var rotationClient = new OnlineTvClient(apiClient, () => session, file, (_, __, ___) =>
            {
                rotationRequested.TrySetResult();
                return rotationGate.Task;
            }, null);
            var restoredView = await rotationClient.RestoreSavedCatalogAsync(default);
            progress.Clear();
            // The load starts while a restored view already exists, and stays blocked on the
            // manifest.
            var rotationLoad = rotationClient.LoadCatalogAsync(default, null, progress.Enqueue);
            await rotationRequested.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // While the check is in flight, no progress has been reported. A second restore
            // returns the very same catalog object.
            var silentCheck = progress.IsEmpty;
            if (silentCheck)
                silentCheck = ReferenceEquals(restoredView, await rotationClient.RestoreSavedCatalogAsync(default));
            Check("slow-manifest-check-is-silent-and-saved-list-remains-ready", silentCheck);
            var oldToken = session.Token;
            session = session with { Token = "synthetic-rotated-live-token" };
            // The permit moves from the old token to the new one. The session variable read by the
            // client delegate now returns the rotated session.
            PlaybackAccess.Rotate(oldToken, session.Token, default(JsonElement));
            // Token rotation keeps the same prepared view object.
            Check("token-rotation-retains-local-prepared-view",
                ReferenceEquals(restoredView, await rotationClient.RestoreSavedCatalogAsync(default)));
            // The held manifest is released, but the load was started under the old token. It must
            // end with OperationCanceledException.
            rotationGate.SetResult(Manifest(Row("alpha", A, B)));
            var oldTokenCancelled = false;
            try
            {
                await rotationLoad;
            }
            catch (OperationCanceledException)
            {
                oldTokenCancelled = true;
            }
            var directoryKept = oldTokenCancelled;
            if (directoryKept)
                directoryKept = ReferenceEquals(restoredView, await rotationClient.RestoreSavedCatalogAsync(default));
            // Only a cancelled load that left the same view object in place passes.
            Check("old-token-response-cannot-overwrite-directory", directoryKept);

            PlaybackAccess.Accept(session.Token, now, now + 3600, true, Environment.TickCount64);
            var lateGate = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
            var requested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var logoutClient = new OnlineTvClient(apiClient, () => session, file, (_, __, ___) =>
            {
                requested.TrySetResult();
                return lateGate.Task;
            }, null);
            // The load is left pending, holding the manifest request, while logout happens.
            var logoutLoad = logoutClient.LoadCatalogAsync(default, null, null);
            await requested.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The session delegate returns null from now on. ClearCache is then called with true,
            // and the held response is released after both.
            session = null;
            logoutClient.ClearCache(true);
            lateGate.SetResult(Manifest(Row("alpha", A, B)));
            var logoutCancelled = false;
            try
            {
                await logoutLoad;
            }
            catch (OperationCanceledException)
            {
                logoutCancelled = true;
            }
            // The late response must neither write the cache file nor complete the load. The load
            // ends cancelled.
            Check("logout-race-cannot-write-or-publish", logoutCancelled && !File.Exists(file));
            // Runs the separate classification and line-loading self-checks as the last two steps.
            Check("existing-channel-classification-regression", OnlineTvCatalogSelfCheck.Run());
            Check("existing-line-loading-regression", await OnlineTvLineLoadingSelfCheck.RunAsync());
        }
        finally
        {
            // Both tokens are revoked whichever step failed, so no permit outlives the run.
            PlaybackAccess.Revoke("synthetic-live-token");
            PlaybackAccess.Revoke("synthetic-rotated-live-token");
            // Only files are deleted before the folder, so the folder must hold no subdirectories
            // at this point.
            foreach (var created in Directory.GetFiles(folder)) File.Delete(created);
            Directory.Delete(folder);
        }
        // Reaching this line means every step passed, and the list names them all in run order.
        return passed;
    }
}
