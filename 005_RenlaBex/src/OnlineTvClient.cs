using System.Net.NetworkInformation;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The live directory: a manifest of private sources and one playlist per source, fetched with the
/// account's token, kept in the encrypted OnlineTvCatalogCache and classified into the TV tab's
/// categories and local areas. The saved list shows before the network answers, and each source
/// shows as soon as it arrives. A 401/403 revokes the local permit and deletes the saved list, and
/// the rejected token is never asked again; other failures back off 15, 30, then 60 seconds.
/// </summary>
public sealed class OnlineTvClient
{
    private const int PrivateCatalogFetchConcurrency = 3;
    private const int LineSourceFetchConcurrency = 4;
    private const string OtherArea = "其他地区";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly HttpClient SourceHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Key of each central channel that has a fixed display name, e.g. CCTV1 → "CCTV-1 综合".</summary>
    private static readonly Dictionary<string, string[]> CentralNames = CreateCentralNames();

    /// <summary>Cities and station brands whose name alone places a local channel in its province.</summary>
    private static readonly (string Prefix, string Area)[] StationAreas =
    [
        ("石家庄", "河北"), ("太原", "山西"), ("呼和浩特", "内蒙古"), ("沈阳", "辽宁"), ("长春", "吉林"),
        ("哈尔滨", "黑龙江"), ("南京", "江苏"), ("杭州", "浙江"), ("合肥", "安徽"), ("福州", "福建"),
        ("南昌", "江西"), ("济南", "山东"), ("郑州", "河南"), ("武汉", "湖北"), ("长沙", "湖南"),
        ("金鹰", "湖南"), ("广州", "广东"), ("南宁", "广西"), ("海口", "海南"), ("成都", "四川"),
        ("贵阳", "贵州"), ("昆明", "云南"), ("拉萨", "西藏"), ("西安", "陕西"), ("兰州", "甘肃"),
        ("西宁", "青海"), ("银川", "宁夏"), ("乌鲁木齐", "新疆")
    ];

    private readonly HaoZhuiApiClient _api;
    private readonly Func<UserSession?> _session;
    private readonly Func<string, string, CancellationToken, Task<JsonDocument>> _fetch;
    private readonly Func<DateTime> _clock;
    private readonly OnlineTvCatalogCache _cache;
    private readonly object _gate = new();
    private int _generation;
    private int _failures;
    private DateTime _nextRefresh = DateTime.MinValue;
    private string _deniedToken = "";
    private LiveCatalog? _catalog;

    public OnlineTvClient(HaoZhuiApiClient api)
        : this(api, () => null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "好追电脑版", "live_catalog.enc"), null, null)
    {
    }

    /// <summary>
    /// fetch(sourceId, token, cancellation) gives the manifest for an empty id and a source's
    /// playlist otherwise; without it the business server is asked. clock gives UTC now.
    /// </summary>
    public OnlineTvClient(HaoZhuiApiClient api, Func<UserSession?> session, string cacheFile,
        Func<string, string, CancellationToken, Task<JsonDocument>>? fetch, Func<DateTime>? clock)
    {
        _api = api;
        _session = session;
        _fetch = fetch ?? ((id, token, cancellationToken) => HaoZhuiApiClient.RetryLiveDirectoryAsync(true,
            () => _api.GetLiveDirectoryAsync(id, token, cancellationToken), cancellationToken));
        _clock = clock ?? (() => DateTime.UtcNow);
        _cache = new OnlineTvCatalogCache(cacheFile, HaoZhuiApiClient.BaseUrl);
    }

    /// <summary>True once the back-off after a failure, or five minutes after a success, has passed.</summary>
    public bool CatalogRefreshDue
    {
        get
        {
            lock (_gate) return _clock() >= _nextRefresh;
        }
    }

    /// <summary>A saved list may be shown only to a member whose saved membership has not ended.</summary>
    public static bool CanReadSavedDirectory(UserSession? session) =>
        session is { IsVip: true } && session.Token.Length > 0
        && session.VipExpireAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The selected channel as the catalog holds it now, or null when it is gone.</summary>
    public static LiveChannel? CurrentChannel(LiveChannel selected, LiveCatalog? catalog) => catalog?.CurrentChannel(selected);

    /// <summary>
    /// Loads the manifest and the sources whose revision changed. catalogAvailable gets the saved
    /// list first and then the list after each source; progress reports downloads and saving only
    /// when there is something to download or save. A token change or ClearCache(true) while
    /// waiting ends the load with OperationCanceledException, writing nothing.
    /// </summary>
    public async Task<LiveCatalog> LoadCatalogAsync(CancellationToken cancellationToken = default,
        Action<LiveCatalog>? catalogAvailable = null, Action<LiveConfigurationProgress>? progress = null)
    {
        var session = _session() ?? throw new InvalidOperationException("请先登录会员账号后再查看直播。");
        int generation;
        lock (_gate)
        {
            // A rejected token is not asked again: the next login brings a new one.
            if (session.Token == _deniedToken) return _catalog ?? BuildCatalog([], 0);
            generation = _generation;
        }
        void EnsureCurrent()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (generation != Volatile.Read(ref _generation) || _session()?.Token != session.Token)
                throw new OperationCanceledException();
        }

        _cache.Load(session.Username);
        var saved = CanReadSavedDirectory(session) ? _cache.PreparedCatalog : null;
        if (saved is not null)
        {
            Publish(saved, generation);
            catalogAvailable?.Invoke(saved);
        }
        try
        {
            using (var manifest = await TryLoadPrivateConfigAsync(session.Token, cancellationToken))
            {
                EnsureCurrent();
                _cache.ApplyManifest(manifest.RootElement);
            }
            var pending = _cache.Snapshot().Where(_cache.NeedsDownload).ToList();
            var announce = pending.Count > 0 || !_cache.LastSaveSucceeded;
            if (announce) progress?.Invoke(LiveConfigurationProgress.Downloading(0, pending.Count));
            var throttle = new SemaphoreSlim(PrivateCatalogFetchConcurrency);
            var completed = 0;
            var failed = 0;
            await ObserveTaskCompletionsAsync(
                pending.Select(row => LoadOnePrivateCatalogSourceAsync(row.Id, session.Token, throttle, cancellationToken)),
                result =>
                {
                    EnsureCurrent();
                    if (result.Error is HaoZhuiApiClient.ApiException { Code: 401 or 403 } denial) throw denial;
                    try
                    {
                        if (result.Error is not null) throw result.Error;
                        using (result.Document) _cache.Accept(result.Id, result.Document!.RootElement);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        failed++;
                    }
                    progress?.Invoke(LiveConfigurationProgress.Downloading(++completed, pending.Count));
                    var available = BuildSavedCatalog();
                    Publish(available, generation);
                    catalogAvailable?.Invoke(available);
                },
                cancellationToken);
            EnsureCurrent();
            if (failed > 0) throw new InvalidOperationException($"有 {failed} 个直播来源暂未更新，将自动重试。");
            var catalog = _cache.PreparedCatalog;
            if (catalog is null)
            {
                var key = _cache.RevisionKey;
                catalog = BuildSavedCatalog();
                _cache.SavePrepared(key, catalog);
            }
            // Completion is announced only once the encrypted file holds the list.
            if (!_cache.EnsureSaved()) throw new InvalidOperationException("直播配置暂时无法保存，将自动重试。");
            EnsureCurrent();
            Publish(catalog, generation);
            lock (_gate)
            {
                _failures = 0;
                _nextRefresh = _clock() + RefreshInterval;
            }
            if (announce) progress?.Invoke(LiveConfigurationProgress.Finished);
            if (!ReferenceEquals(catalog, saved)) catalogAvailable?.Invoke(catalog);
            return catalog;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            lock (_gate)
            {
                if (error is HaoZhuiApiClient.ApiException { Code: 401 or 403 } && generation == _generation)
                {
                    PlaybackAccess.Revoke(session.Token);
                    _deniedToken = session.Token;
                    _catalog = null;
                    _cache.Clear();
                }
                _failures++;
                _nextRefresh = _clock() + TimeSpan.FromSeconds(15 << Math.Min(_failures - 1, 2));
            }
            progress?.Invoke(LiveConfigurationProgress.Failure);
            throw;
        }
    }

    /// <summary>The saved list, read without any request; null unless a current permit and membership allow it.</summary>
    public Task<LiveCatalog?> RestoreSavedCatalogAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        var session = _session();
        if (!CanReadSavedDirectory(session) || !PlaybackAccess.Permits(session)) return null;
        _cache.Load(session!.Username);
        return _cache.PreparedCatalog;
    }, cancellationToken);

    /// <summary>
    /// Drops the list held in memory. With generationInvalidated the account's access has ended:
    /// loads in flight are abandoned and the encrypted file is deleted.
    /// </summary>
    public void ClearCache(bool generationInvalidated)
    {
        lock (_gate)
        {
            _catalog = null;
            if (!generationInvalidated) return;
            _generation++;
            _cache.Clear();
        }
    }

    /// <summary>
    /// The media link for a line. A directory line is resolved by the server for the current
    /// permit (never sent twice); other lines play as they are.
    /// </summary>
    public async Task<string> ResolveLineAsync(LiveLine line, CancellationToken cancellationToken = default)
    {
        var session = _session();
        if (!PlaybackAccess.Permits(session)) throw new InvalidOperationException("播放权限待联网核验，请检查登录和会员状态。");
        if (!HaoZhuiApiClient.TryLiveCatalogReference(line.Url, out _)) return line.Url;
        return await HaoZhuiApiClient.RetryLiveDirectoryAsync(false,
            () => _api.ResolveLiveLineAsync(line.Url, session!.Token, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The channel's lines from the directory and from the enabled sources of the live
    /// configuration, best first. linesAvailable gets the list again each time a source adds lines.
    /// </summary>
    public async Task<IReadOnlyList<LiveLine>> FetchLinesForChannelAsync(LiveChannel channel,
        CancellationToken cancellationToken = default, Action<IReadOnlyList<LiveLine>>? linesAvailable = null)
    {
        var current = CurrentChannel(channel, Volatile.Read(ref _catalog)) ?? channel;
        var found = current.Lines.ToList();
        IReadOnlyList<LiveLine> Ordered() =>
            RankLines(OnlineTvLineQualityPolicy.Apply(current, found.DistinctBy(line => line.PlaybackKey)));
        if (found.Count > 0) linesAvailable?.Invoke(Ordered());
        LiveConfig config;
        try
        {
            config = await _api.GetLiveConfigAsync(cancellationToken);
        }
        catch (Exception) when (found.Count > 0 && !cancellationToken.IsCancellationRequested)
        {
            return Ordered();
        }
        if (config.Enabled)
        {
            var names = current.LookupNames.Append(current.Name).ToArray();
            var throttle = new SemaphoreSlim(LineSourceFetchConcurrency);
            await ObserveTaskCompletionsAsync(
                config.Sources.Where(source => source.Enabled && source.Url.Length > 0)
                    .Select(source => LoadLineSourceAsync(source, names, throttle, cancellationToken)),
                lines =>
                {
                    if (lines.Count == 0) return;
                    found.AddRange(lines);
                    linesAvailable?.Invoke(Ordered());
                },
                cancellationToken);
        }
        return Ordered();
    }

    /// <summary>Radio stations whose name or category matches the keyword, as channels.</summary>
    internal LiveChannel[] LoadRadioList(string keyword) =>
        RadioStationCatalog.Search(keyword).Select(RadioStationCatalog.Channel).ToArray();

    /// <summary>The networks this machine is on now; line quality is remembered per network.</summary>
    internal static string QualityNetwork()
    {
        try
        {
            return string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(item => item.Id)
                .OrderBy(id => id, StringComparer.Ordinal));
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }

    /// <summary>Empty for a line that is not in the saved directory.</summary>
    internal string QualityKey(LiveLine line, string network) => _cache.QualityKey(line.Url, network);

    /// <summary>Recorded only while the account is unchanged and the line is still the one the key was taken for.</summary>
    internal void RecordQuality(LiveLine line, string owner, string network, string key, bool success, long startupMs)
    {
        if (key.Length == 0 || owner != _session()?.Username || key != QualityKey(line, network)) return;
        _cache.RecordQuality(key, success, startupMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Lines by remembered quality on this network; equal scores keep their order.</summary>
    internal IReadOnlyList<LiveLine> RankLines(IEnumerable<LiveLine> lines)
    {
        var network = QualityNetwork();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return lines.Select((line, index) => (line, index, score: _cache.QualityScore(QualityKey(line, network), now)))
            .OrderBy(item => item.score).ThenBy(item => item.index).Select(item => item.line).ToList();
    }

    /// <summary>
    /// Sorts lines into the fixed categories and local areas. Lines of one channel merge by
    /// channel key within the same place, keeping every distinct URL and header set; non-TV
    /// groups, radio and program rails are left out.
    /// </summary>
    public static LiveCatalog BuildCatalog(IEnumerable<LiveLine> lines, int loadedSourceCount)
    {
        var places = new Dictionary<(string Place, string Key), (string Name, string[] Lookup, List<LiveLine> Lines)>();
        void Add(string place, string key, string name, string[] lookup, LiveLine line)
        {
            if (!places.TryGetValue((place, key), out var channel))
                places.Add((place, key), channel = (name, lookup, []));
            if (!channel.Lines.Any(existing => existing.PlaybackKey == line.PlaybackKey)) channel.Lines.Add(line);
        }
        void AddLocal(string area, LiveLine line)
        {
            var name = OnlineTvChannelNamePolicy.LocalChannelName(line.Label, line.GroupTitle);
            Add("area:" + area, OnlineTvChannelNamePolicy.ChannelKey(name), name, [], line);
        }

        foreach (var line in lines)
        {
            var label = line.Label;
            var group = line.GroupTitle;
            if (OnlineTvChannelNamePolicy.IsNonChannel(label) || OnlineTvChannelNamePolicy.IsAudioOnlyName(label)
                || (OnlineTvChannelNamePolicy.IsNonTvGroup(group) && !OnlineTvChannelNamePolicy.IsLinearSportsChannel(label)))
                continue;
            var key = OnlineTvChannelNamePolicy.ChannelKey(label);
            var name = OnlineTvChannelNamePolicy.CleanName(label);
            var knownArea = OnlineTvChannelNamePolicy.KnownLocalArea(label);
            if (knownArea.Length > 0)
            {
                AddLocal(knownArea, line);
            }
            else if (key.StartsWith("CCTV", StringComparison.Ordinal) || key.StartsWith("CGTN", StringComparison.Ordinal)
                || key.StartsWith("CETV", StringComparison.Ordinal) || key == "中国天气")
            {
                // Central channels also appear under children or sports when they are such channels.
                var fixedNames = CentralNames.GetValueOrDefault(key);
                var central = fixedNames?.FirstOrDefault(item => item.Contains(' ')) ?? fixedNames?[0] ?? name;
                var lookup = fixedNames ?? [name];
                Add("中央台", key, central, lookup, line);
                if (OnlineTvChannelNamePolicy.IsChildrenChannel(label, group)) Add("少儿频道", key, central, lookup, line);
                if (OnlineTvChannelNamePolicy.IsSportsChannel(label, group)) Add("赛事直播", key, central, lookup, line);
            }
            else if (name.EndsWith("卫视", StringComparison.Ordinal) && !OnlineTvChannelNamePolicy.IsHmtChannel(label, ""))
            {
                Add("卫视台", key, name, [name], line);
            }
            else if (OnlineTvChannelNamePolicy.IsChildrenChannel(label, group))
            {
                Add("少儿频道", key, name, [name], line);
            }
            else if (GroupArea(name, group) is { Length: > 0 } groupArea)
            {
                AddLocal(groupArea, line);
            }
            else if (OnlineTvChannelNamePolicy.IsSportsChannel(label, group))
            {
                Add("赛事直播", key, name, [name], line);
            }
            else if (OnlineTvChannelNamePolicy.IsHmtChannel(label, group))
            {
                Add("港澳台", key, name, [name], line);
            }
            else
            {
                AddLocal(NameArea(name) is { Length: > 0 } nameArea ? nameArea : OtherArea, line);
            }
        }

        // One channel object per place entry; the catalog scopes copies per category and area.
        var built = places.ToDictionary(entry => entry.Key, entry => new LiveChannel(entry.Value.Name,
            entry.Value.Lookup.Concat(entry.Value.Lines.Select(line => line.Label)).Distinct().ToArray(),
            entry.Value.Lines.ToArray(), false, "online:" + entry.Value.Name, ""));
        LiveChannel[] In(string place) => built.Where(entry => entry.Key.Place == place).Select(entry => entry.Value).ToArray();
        LiveCategory Category(string name) => new(name, "", In(name));
        var categories = new[]
        {
            Category("中央台"), Category("卫视台"), Category("港澳台"), Category("少儿频道"),
            new LiveCategory("地方台", "按地区选择", [], IsLocalRoot: true),
            Category("赛事直播"),
            new LiveCategory("广播电台", "地区电台与 Radio Browser", [], IsRadioRoot: true)
        };
        var areas = built.Keys.Where(key => key.Place.StartsWith("area:", StringComparison.Ordinal))
            .Select(key => key.Place[5..]).Distinct().OrderBy(area => area == OtherArea)
            .Select(area => new LiveLocalArea(area, In("area:" + area))).ToArray();
        var all = categories.SelectMany(category => category.Channels).Concat(areas.SelectMany(area => area.Channels))
            .Distinct<LiveChannel>(ReferenceEqualityComparer.Instance).ToArray();
        return new LiveCatalog(categories, areas, all, loadedSourceCount, loadedSourceCount);
    }

    /// <summary>
    /// The province a source group names. A group naming several provinces gives the one the
    /// station's own city belongs to, else the first named.
    /// </summary>
    private static string GroupArea(string name, string group)
    {
        var hint = OnlineTvChannelNamePolicy.LocalAreaHint(group);
        if (hint.Length > 0) return hint;
        var named = OnlineTvChannelNamePolicy.LocalAreas.Where(area => group.Contains(area))
            .OrderBy(area => group.IndexOf(area, StringComparison.Ordinal)).ToList();
        if (named.Count == 0) return "";
        var station = NameArea(name);
        return named.Contains(station) ? station : named[0];
    }

    /// <summary>The province of a station from its city or brand, or from a province at the start of its name.</summary>
    private static string NameArea(string name)
    {
        foreach (var (prefix, area) in StationAreas)
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return area;
        return OnlineTvChannelNamePolicy.LocalAreas.FirstOrDefault(area => name.StartsWith(area, StringComparison.Ordinal)) ?? "";
    }

    private static Dictionary<string, string[]> CreateCentralNames()
    {
        var names = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var ids = Enumerable.Range(1, 17).Select(n => "cctv" + n).Concat(new[]
        {
            "cctv5plus", "cctv4k", "cctv8k", "cctv4asia", "cctv4europe", "cctv4america", "cctvfyjc", "cctvdyjc",
            "cctvhjjc", "cctvtaiqiu", "cctvwhjp", "cctvgolf", "cctvhealth", "cctvnvxing", "cctvtvguide", "cctvbingqi",
            "cctvworldgeo", "cctvfyzq", "cctvfyyy"
        });
        foreach (var id in ids)
        {
            var cctv = OnlineTvLiveSourceCatalog.CctvNamesFor(id);
            names.TryAdd(OnlineTvChannelNamePolicy.ChannelKey(cctv[0]), cctv);
        }
        return names;
    }

    /// <summary>The list from the saved playlists, not yet saved itself.</summary>
    private LiveCatalog BuildSavedCatalog()
    {
        var rows = _cache.Snapshot().Where(row => row.Playlist.Length > 0).ToList();
        return BuildCatalog(rows.SelectMany(row =>
            OnlineTvLiveSourceCatalog.ParseAllLines(row.Playlist, LiveRequestHeaders.Empty, row.Name)).ToList(), rows.Count);
    }

    private void Publish(LiveCatalog catalog, int generation)
    {
        lock (_gate)
        {
            if (generation == _generation) _catalog = catalog;
        }
    }

    /// <summary>The manifest of the account's private sources.</summary>
    private Task<JsonDocument> TryLoadPrivateConfigAsync(string token, CancellationToken cancellationToken) =>
        _fetch("", token, cancellationToken);

    /// <summary>One source's playlist, or the error it failed with; at most three are fetched at once.</summary>
    private async Task<(string Id, JsonDocument? Document, Exception? Error)> LoadOnePrivateCatalogSourceAsync(
        string id, string token, SemaphoreSlim throttle, CancellationToken cancellationToken)
    {
        await throttle.WaitAsync(cancellationToken);
        try
        {
            return (id, await _fetch(id, token, cancellationToken), null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return (id, null, error);
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>The channel's lines in one configured source; a source that fails gives none.</summary>
    private static async Task<IReadOnlyList<LiveLine>> LoadLineSourceAsync(LiveSourceConfig source, string[] names,
        SemaphoreSlim throttle, CancellationToken cancellationToken)
    {
        await throttle.WaitAsync(cancellationToken);
        try
        {
            var headers = new LiveRequestHeaders(source.Referer, source.Origin, source.UserAgent, source.Cookie);
            using var request = new HttpRequestMessage(HttpMethod.Get, source.Url);
            if (headers.UserAgent.Length > 0) request.Headers.TryAddWithoutValidation("User-Agent", headers.UserAgent);
            if (headers.Referer.Length > 0) request.Headers.TryAddWithoutValidation("Referer", headers.Referer);
            if (headers.Origin.Length > 0) request.Headers.TryAddWithoutValidation("Origin", headers.Origin);
            if (headers.Cookie.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", headers.Cookie);
            using var response = await SourceHttp.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return [];
            return OnlineTvLiveSourceCatalog.ParseLinesFor(await response.Content.ReadAsStringAsync(), headers, source.Name, names);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return [];
        }
        finally
        {
            throttle.Release();
        }
    }

    /// <summary>Hands each result to observer in the order the tasks finish, not the order given.</summary>
    private static async Task ObserveTaskCompletionsAsync<T>(IEnumerable<Task<T>> tasks, Action<T> observer,
        CancellationToken cancellationToken)
    {
        var pending = tasks.ToList();
        while (pending.Count > 0)
        {
            var finished = await Task.WhenAny(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
            pending.Remove(finished);
            observer(await finished.ConfigureAwait(false));
        }
    }
}
