/*
 * Builds search, browse, quality, lyric and playback requests for many music and audiobook
 * sources, and turns the replies into MusicSong and MusicQuality values. Free-form source and
 * search-type strings are first mapped onto the class constants by NormalizeMusicSource and
 * RawMusicSearchType, and nearly every other method branches on those constants. Requests go
 * through the injected HaoZhuiApiClient as query strings for the ApiPath endpoint, except VBus
 * requests, which go to a VBusClient owned by this instance. Replies pass through
 * CleanMusicJsonText, CollectMusicItems and ParseMusicSong, which attaches a playback URL and
 * quality list to each row. ResolveMusicMediaUrlAsync later walks those API URLs, through a
 * bounded chain of lookups, until it reaches a real media URL.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed class MusicClient
{
    /// <summary>
    /// A page of search rows. HasNext is true or false when the reply settles it, and null when
    /// rows came back without a page count, so whether more pages exist is unknown.
    /// </summary>
    public sealed record MusicSearchPageResult(IReadOnlyList<MusicSong> Items, int Page, bool? HasNext);
    /// <summary>
    /// A page of an official audio directory. HasNext is computed from the reply's pages field and
    /// is false whenever the page is empty.
    /// </summary>
    public sealed record OfficialAudioCatalogPage(IReadOnlyList<MusicSong> Items, int Page, bool HasNext);
    /// <summary>
    /// A quality cut down to its label plus the qn and hash query values, so it can be stored and
    /// later rebuilt on a freshly built playback URL instead of replaying a stored URL.
    /// </summary>
    public sealed record PortableQuality(string Label, string Qn, string Hash);
    /// <summary>
    /// Reads qn from each quality URL, and reads hash too for SourceKugou only, then keeps entries
    /// that pass ValidPortableQuality, capped at 16. For example, a kg quality URL ending in
    /// "hash=&lt;32 hex&gt;&amp;qn=2" becomes (label, "2", that hash). Entries whose URL carries
    /// neither value are dropped.
    /// </summary>
    public static IReadOnlyList<PortableQuality> SaveQualityOptions(MusicSong song)
    {
        return song.Qualities.Select(q => new PortableQuality(q.Label, QueryParamValue(q.Url, "qn"), song.Source == SourceKugou ? QueryParamValue(q.Url, "hash") : "")).Where(q => ValidPortableQuality(song.Source, q)).Take(16).ToArray();
    }
    /// <summary>
    /// The label must be 1 to 160 characters with no control characters, and at least one of qn or
    /// hash must be present. A qn must be 1 to 40 letters, digits or underscores. A non-empty hash
    /// is accepted only for SourceKugou and only as exactly 32 hex digits, so any hash on another
    /// source fails the whole entry.
    /// </summary>
    private static bool ValidPortableQuality(string source, PortableQuality q) => q.Label.Length is > 0 and <= 160 && !q.Label.Any(char.IsControl) && (q.Qn.Length > 0 || q.Hash.Length > 0) && (q.Qn.Length == 0 || Regex.IsMatch(q.Qn, "\\A[a-zA-Z0-9_]{1,40}\\z")) && (q.Hash.Length == 0 || source == SourceKugou && Regex.IsMatch(q.Hash, "\\A[a-fA-F0-9]{32}\\z"));
    /// <summary>
    /// Reverses SaveQualityOptions. Any value that is not an array yields an empty list, and only
    /// the first 16 array entries are examined. Each entry that is an object and passes
    /// ValidPortableQuality is rebuilt on MusicPlaybackUrl(song).
    /// </summary>
    public static IReadOnlyList<MusicQuality> RestoreQualityOptions(MusicSong song, JsonElement value)
    {
        var result = new List<MusicQuality>();
        if (value.ValueKind != JsonValueKind.Array) return result;
        foreach (var raw in value.EnumerateArray().Take(16))
        {
            // A missing property, or one that is not a JSON string, reads as "", which
            // ValidPortableQuality then treats as absent.
            string Read(string key) => raw.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            if (raw.ValueKind != JsonValueKind.Object) continue;
            var q = new PortableQuality(Read("label"), Read("qn"), Read("hash"));
            if (!ValidPortableQuality(song.Source, q)) continue;
            // The URL is rebuilt from the song for every entry, so a saved entry can only change
            // hash and qn, never the host or the request type.
            var url = MusicPlaybackUrl(song);
            if (q.Hash.Length > 0) url = ReplaceQueryParam(url, "hash", q.Hash);
            if (q.Qn.Length > 0) url = ReplaceQueryParam(url, "qn", q.Qn);
            // The key has the form "saved:" + qn + ":" + hash. For example, qn "1" with no hash
            // gives "saved:1:".
            result.Add(new MusicQuality(q.Label, url, "saved:" + q.Qn + ":" + q.Hash));
        }
        return result;
    }
    /// <summary>
    /// Two rows match only when their sources are equal and the first one has a non-empty
    /// identifier. SourceQq prefers Mid over Id; other sources try Id, then Mid, then ContentId.
    /// SourceKugou compares without case, since its ids are used as hex hashes; other sources
    /// compare ordinally.
    /// </summary>
    public static bool SameMusicIdentity(MusicSong a, MusicSong b)
    {
        string Id(MusicSong x) => x.Source == SourceQq ? FirstNonEmpty(x.Mid, x.Id) : FirstNonEmpty(x.Id, x.Mid, x.ContentId);
        return a.Source == b.Source && Id(a).Length > 0 && Id(a).Equals(Id(b), a.Source == SourceKugou ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
    /// <summary>
    /// Tries four steps in order and returns at the first that yields anything. First it asks the
    /// source's quality endpoint, then it uses the qualities already on the song if any are
    /// non-default, then it runs a search fallback for some sources, and last it returns one
    /// default quality built from MusicPlaybackUrl.
    /// </summary>
    public async Task<IReadOnlyList<MusicQuality>> GetPlaybackQualitiesAsync(MusicSong song, CancellationToken ct = default)
    {
        var source = NormalizeMusicSource(song.Source);
        // SourceQq is looked up by Mid when present; every other source uses Id alone, which for
        // SourceKugou is the hash.
        var id = source == SourceQq ? FirstNonEmpty(song.Mid, song.Id) : song.Id;
        // Sources without an entry here get an empty prefix and skip straight to the fallbacks
        // after the API block.
        var query = source switch
        {
            SourceNetease => "type=wyy_song_qn&id=",
            SourceQq => "type=qq_song_info&id=",
            SourceKugou => "type=kg_song_qn&hash=",
            SourceXmla => "type=xmla_song_qn&id=",
            _ => ""
        };
        if (query.Length > 0 && id.Length > 0)
        {
            var text = await _apiClient.GetMusicUpstreamProxyTextAsync(query + Utils.UrlEncode(id), ct).ConfigureAwait(false);
            // A plain-text error or other non-JSON answer reads as an empty object, so the
            // fallbacks below are reached.
            JsonDocument doc; try { doc = JsonDocument.Parse(CleanMusicJsonText(text)); } catch (JsonException) { doc = JsonDocument.Parse("{}"); }
            // doc is assigned inside try/catch, so it cannot be declared with using there; this
            // alias disposes whichever document was produced when the method returns.
            using var parsed = doc;
            var root = doc.RootElement;
            // qq_song_info returns song rows rather than a quality array; the matching row carries the qualities.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                if (source == SourceQq)
                {
                    // The raw reply is parsed again as song rows, and the row with the same
                    // identity supplies the qualities. If that row has none, control falls to the
                    // fallbacks below.
                    var songResult = ParseMusicSongs(text, source).FirstOrDefault(x => SameMusicIdentity(song, x));
                    if (songResult?.Qualities.Count > 0) return songResult.Qualities;
                }
                else
                {
                    // A SourceKugou reply may wrap the quality list in one more array; in that
                    // case the first inner array is used.
                    if (source == SourceKugou && data.GetArrayLength() > 0 && data[0].ValueKind == JsonValueKind.Array) data = data[0];
                    var qualities = new List<MusicQuality>(); int index = 0;
                    // Default labels by position; an index past the end reuses the last label, so
                    // later entries never go out of range.
                    string[] labels = { "标准", "高品质", "无损", "母带", "全景声", "HiFi" };
                    foreach (var entry in data.EnumerateArray())
                    {
                        // Defaults for a scalar entry: the key is its position and the size text
                        // is the entry itself. A string entry "12MB" at position 1 gives key "1"
                        // and size "12MB".
                        string key = index.ToString(System.Globalization.CultureInfo.InvariantCulture), customLabel = "", size = JsonElementText(entry);
                        if (entry.ValueKind == JsonValueKind.Object)
                        {
                            // An object entry either names its tier in "qn", or has the tier as
                            // its first property name with the size as that property's value.
                            if (entry.TryGetProperty("qn", out var qn)) key = JsonElementText(qn);
                            else { var first = entry.EnumerateObject().FirstOrDefault(); key = first.Name ?? key; size = JsonElementText(first.Value); }
                            if (entry.TryGetProperty("name", out var nm)) customLabel = JsonElementText(nm);
                            if (entry.TryGetProperty("size", out var sz)) size = JsonElementText(sz);
                        }
                        // The raw key is kept for labelling because WireQuality renames it. For
                        // {"flac":"25MB"} the raw key "flac" labels the tier as lossless while the
                        // wire key becomes "2".
                        var rawKey = key; key = WireQuality(key);
                        // A "name" field from the reply wins. Otherwise the raw key is mapped,
                        // with the positional label as the fallback.
                        var label = customLabel.Length > 0 ? customLabel : MusicObjectQualityLabel(rawKey, labels[Math.Min(index, labels.Length - 1)]);
                        // The index advances before the skip test, so a skipped entry still uses
                        // up its positional label.
                        index++;
                        // A size of "null" marks a tier the reply lists but does not offer. A key
                        // that is not 1 to 40 word characters after WireQuality is dropped as
                        // well.
                        if (size.Equals("null", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(key, "\\A[a-zA-Z0-9_]{1,40}\\z")) continue;
                        // The size is appended unless the label already contains it, so a name
                        // such as "无损 25MB" is not doubled.
                        if (size.Length > 0 && !label.Contains(size, StringComparison.Ordinal)) label += " " + size;
                        var url = ReplaceQueryParam(MusicPlaybackUrl(song), "qn", key);
                        // A kg entry that carries its own 32-hex hash gets that hash in place of
                        // the song's base hash.
                        if (source == SourceKugou && entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("hash", out var h) && Regex.IsMatch(JsonElementText(h), "\\A[a-fA-F0-9]{32}\\z"))
                            url = ReplaceQueryParam(url, "hash", JsonElementText(h));
                        // The key is "qn" plus the wire key, for example "qn2", which the
                        // batch-quality matchers below recognise by substring.
                        qualities.Add(new MusicQuality(label, url, "qn" + key));
                    }
                    if (qualities.Count > 0) return qualities;
                }
            }
        }
        // MusicQualityPreference.IsDefault decides which qualities count as default; if the song
        // holds any other quality, its list is kept as it is.
        if (song.Qualities.Any(q => !MusicQualityPreference.IsDefault(q))) return song.Qualities;
        // Only sources whose detail endpoint omits qualities fall back to their matching search row.
        if (source is SourceKuwo or SourceMigu or SourceQianqian or SourceQishui or Source5SingOriginal or Source5SingCover or Source5SingAccompany)
        {
            // Searches the song's name on page 1 of the same source and keeps the first row with
            // the same identity; the source's qualities come from that search row.
            var found = (await SearchAsync(song.Name, source, SearchTypeSong, 1, cancellationToken: ct).ConfigureAwait(false)).FirstOrDefault(x => SameMusicIdentity(song, x));
            if (found?.Qualities.Count > 0) return found.Qualities;
        }
        // The last resort: a single quality whose URL is the song's own playback URL.
        return new[] { new MusicQuality("默认品质", MusicPlaybackUrl(song)) };
    }
    /// <summary>
    /// Shared by every network method except the VBus paths.
    /// </summary>
    private readonly HaoZhuiApiClient _apiClient;
    /// <summary>
    /// Called on each request that needs a VBus account. Both the delegate and its result may be
    /// null, which the callers treat as "not logged in" or as an empty token.
    /// </summary>
    private readonly Func<VBusAccountSession?>? _vbusAccountSessionProvider;
    /// <summary>
    /// Created per MusicClient instance rather than injected.
    /// </summary>
    private readonly VBusClient _vbusClient;
    /// <summary>
    /// ApiPath is matched as a case-insensitive substring by IsMusicApiUrl and forms the prefix
    /// built by MusicApiUrl. SearchPageSize is the default page size and the slice size used when
    /// whole albums come back at once.
    /// </summary>
    public const string ApiPath = "/v2/music/api/"; public const int SearchPageSize = 30;
    /// <summary>
    /// Wire values for each source. NormalizeMusicSource maps every input, including aliases and
    /// unknown text, onto one of these or "local".
    /// </summary>
    public const string SourceNetease = "wyy"; public const string SourceQq = "qq"; public const string SourceKugou = "kg"; public const string SourceKuwo = "kw"; public const string SourceXmla = "xmla"; public const string SourceMigu = "mg"; public const string SourceQianqian = "qi"; public const string SourceQingting = "qt"; public const string SourceQmkg = "qmkg"; public const string Source5Sing = "5sing"; public const string Source5SingOriginal = "5sing_yc"; public const string Source5SingCover = "5sing_fc"; public const string Source5SingAccompany = "5sing_bz"; public const string SourceQishui = "qishui"; public const string SourceFanqie = "fanqie"; public const string SourceTuu = "tuu"; public const string SourceLanren = "lanren"; public const string SourceVbus = "vbus";
    public const string SearchTypeSong = "song"; public const string SearchTypeArtist = "artist"; public const string SearchTypeAlbum = "album"; public const string SearchTypeUser = "user"; public const string SearchTypePlaylist = "playlist"; public const string SearchTypeMv = "mv"; public const string SearchTypeRadio = "radio"; public const string SearchTypeId = "id";
    public const string LoopModeSequence = "sequence"; public const string LoopModeList = "list"; public const string LoopModeRandom = "random"; public const string LoopModeSingle = "single"; public const string LoopModeSingleStop = "single_stop"; public const string LoopModeReverse = "reverse";
    public const string BatchQualityDefault = "default"; public const string BatchQualityStandard = "standard"; public const string BatchQualityHigh = "high"; public const string BatchQualityLossless = "lossless"; public const string BatchQualityBest = "best";
    /// <summary>
    /// SourceValues and SourceLabels are parallel arrays matched by index in MusicSourceLabel, so
    /// an entry added to one must go in the same position in the other.
    /// </summary>
    public static readonly string[] SourceValues = { SourceNetease, SourceQq, SourceKugou, SourceKuwo, SourceXmla, SourceMigu, SourceQianqian, SourceQingting, SourceQmkg, Source5Sing, Source5SingOriginal, Source5SingCover, Source5SingAccompany, SourceQishui, SourceFanqie, SourceTuu, SourceLanren, SourceVbus, "local" };
    public static readonly string[] SourceLabels = { "网易云音乐", "QQ音乐", "酷狗音乐", "酷我音乐", "喜马拉雅", "咪咕音乐", "千千音乐", "蜻蜓 FM", "全民K歌", "5sing", "5sing 原创", "5sing 翻唱", "5sing 伴奏", "汽水音乐", "番茄有声", "兔u", "懒人听书", "声音巴士", "本地音乐" };
    /// <summary>
    /// Parallel to BatchQualityPreferenceLabels by index, as BatchQualityPreferenceLabel relies on.
    /// </summary>
    public static readonly string[] BatchQualityPreferenceValues = { BatchQualityDefault, BatchQualityStandard, BatchQualityHigh, BatchQualityLossless, BatchQualityBest };
    public static readonly string[] BatchQualityPreferenceLabels = { "默认品质", "标准优先", "高品质优先", "无损优先", "最高可用品质" };
    public static readonly string[] MusicLoopModeValues = { LoopModeSequence, LoopModeList, LoopModeRandom, LoopModeSingle, LoopModeSingleStop, LoopModeReverse };

    /// <summary>
    /// The session provider is optional. Without it, VBus account sections throw a login error and
    /// VBus media resolves with an empty token.
    /// </summary>
    public MusicClient(HaoZhuiApiClient apiClient, Func<VBusAccountSession?>? vbusAccountSessionProvider = null)
    {
        _apiClient = apiClient;
        _vbusClient = new VBusClient();
        _vbusAccountSessionProvider = vbusAccountSessionProvider;
    }

    /// <summary>
    /// The same search as SearchPageAsync, with the paging information dropped.
    /// </summary>
    public async Task<IReadOnlyList<MusicSong>> SearchAsync(string keyword, string source, string searchType, int page = 1, int limit = SearchPageSize, CancellationToken cancellationToken = default)
        => (await SearchPageAsync(keyword, source, searchType, page, limit, cancellationToken).ConfigureAwait(false)).Items;

    /// <summary>
    /// Refuses empty keywords, share links and unsupported types, and sends VBus searches to
    /// VBusClient. All other searches go through the search proxy, are parsed into rows, and are
    /// checked against the reply's own page fields.
    /// </summary>
    public async Task<MusicSearchPageResult> SearchPageAsync(string keyword, string source, string searchType, int page, int limit = SearchPageSize, CancellationToken cancellationToken = default)
    {
        // A blank keyword returns an empty, final page without any request; the page number is
        // raised to at least 1.
        var text = (keyword ?? "").Trim(); if (text.Length == 0) return new(Array.Empty<MusicSong>(), Math.Max(1, page), false);
        if (MusicShareLinks.FirstUrl(text).Length > 0) throw new InvalidOperationException("请从好听搜索框打开分享链接。");
        var musicSource = NormalizeMusicSource(source); if (!IsSupportedMusicSearchType(musicSource, searchType)) throw new InvalidOperationException(MusicSearchUnsupportedMessage(musicSource, searchType));
        // The page is clamped to at least 1 and the limit to at least 0.
        var musicType = NormalizeMusicSearchType(musicSource, searchType); var safePage = Math.Max(1, page); var safeLimit = Math.Max(0, limit); string apiText; IReadOnlyList<MusicSong> songs;
        if (musicSource == SourceVbus)
        {
            var vbusSongs = await _vbusClient.SearchAsync(text, musicType, safePage, cancellationToken).ConfigureAwait(false);
            // A VBus result reports HasNext as false when empty, and as unknown otherwise.
            return new(vbusSongs, safePage, vbusSongs.Count == 0 ? false : null);
        }
        if (musicType == SearchTypeId)
        {
            // ID searches accept only the id formats of NormalizeMusicSongIds; one bad id empties
            // the whole text and causes the exception below.
            text = NormalizeMusicSongIds(text, musicSource);
            if (text.Length == 0) throw new InvalidOperationException("歌曲 ID 格式不正确，多个 ID 请用逗号分隔");
        }
        apiText = await _apiClient.GetMusicSearchProxyTextAsync(text, musicSource, musicType, safePage, safeLimit, cancellationToken).ConfigureAwait(false);
        // ID lookups return song rows, so they are parsed as song searches.
        songs = ParseMusicSongs(apiText, musicSource, musicType == SearchTypeId ? SearchTypeSong : musicType);
        // Rows take precedence: a reply that produced rows is used even if it also contains
        // failure-like text.
        if (songs.Count == 0 && LooksLikeMusicApiFailure(apiText)) throw new InvalidOperationException(MusicApiUserErrorMessage(apiText));
        // Without page fields, an empty page or an ID lookup ends the paging, and anything else is
        // left unknown.
        var hasNext = songs.Count == 0 || musicType == SearchTypeId ? false : (bool?)null;
        // The reply is read a second time, only for its page and pages fields.
        using var resultDoc = JsonDocument.Parse(CleanMusicJsonText(apiText));
        if (resultDoc.RootElement is { ValueKind: JsonValueKind.Object } envelope && envelope.TryGetProperty("pages", out var pages))
        {
            // Reject a response whose page does not match the request, so two search pages are never mixed.
            if (!(envelope.TryGetProperty("page", out var responsePage) && responsePage.ValueKind == JsonValueKind.Number && responsePage.TryGetInt32(out var actualPage) && actualPage == safePage
                && pages.ValueKind == JsonValueKind.Number && pages.TryGetInt32(out var pageCount) && pageCount >= 0 && (pageCount == 0 ? songs.Count == 0 && safePage == 1 : pageCount >= safePage)))
                throw new InvalidOperationException("搜索结果页码不一致，请重新搜索。");
            // More pages exist when the current page is below the page count and below 500. Page 3
            // of 5 gives true; page 500 of 800 gives false, which caps paging at 500 pages.
            hasNext = safePage < pageCount && safePage < 500;
        }
        return new(songs, safePage, hasNext);
    }
    /// <summary>
    /// The five sources whose collections are audiobook catalogs; several other methods branch on
    /// this set.
    /// </summary>
    public static bool IsAuditedAudiobookSource(string source) { var s = NormalizeMusicSource(source); return s is SourceLanren or SourceFanqie or SourceTuu or SourceXmla or SourceQingting; }
    // These five sources have paged audiobook catalogs. Other radio, section or artist collections do not.
    public static bool UsesPagedAudiobookCatalog(MusicSong album) { return album != null && IsAuditedAudiobookSource(album.Source) && album.DetailKind is "" or SearchTypeRadio or SearchTypeAlbum && album.DetailSection is "" or "songs"; }
    /// <summary>
    /// True when the source lists albums, the row is not a playlist, a radio row belongs to an
    /// audiobook source, and the row is a plain album or an album or radio detail over its songs
    /// section.
    /// </summary>
    public static bool UsesAlbumCatalog(MusicSong album) { return album != null && SupportsMusicAlbumListSource(album.Source) && !IsMusicPlaylistResult(album) && (!IsMusicRadioResult(album) || IsAuditedAudiobookSource(album.Source)) && album.DetailKind is "" or SearchTypeRadio or SearchTypeAlbum && album.DetailSection is "" or "songs"; }
    public static bool SupportsMusicRadioCollection(MusicSong album) => album != null && (SupportsMusicRadioSearchSource(album.Source) || UsesPagedAudiobookCatalog(album));
    /// <summary>
    /// Returns one page of a collection for downloading. VBus albums go to VBusClient, collections
    /// outside the album catalog reuse GetAlbumSongsAsync, and catalog albums are fetched and
    /// checked through ParseDownloadAlbumPage.
    /// </summary>
    public async Task<AlbumDownloadPage> GetDownloadAlbumPageAsync(MusicSong album, int page, CancellationToken ct = default)
    {
        if (IsOfficialAudioDirectory(album)) throw new InvalidOperationException("请先打开具体专辑再下载。");
        // Plain VBus albums take this path; VBus ids that encode a user section or a program list
        // fall through to the generic paths.
        if (NormalizeMusicSource(album.Source) == SourceVbus && (album.DetailKind.Length == 0 || album.DetailKind == SearchTypeAlbum) && VBusClient.UserSectionTypeFromEntry(album.Id).Length == 0 && VBusClient.ProgramListTypeFromEntry(album.Id).Length == 0) return await _vbusClient.GetAlbumDownloadPageAsync(FirstNonEmpty(album.AlbumId, album.Id, album.Mid), page, ct).ConfigureAwait(false);
        // Radio collections ask for up to 9999 rows, playlists pass limit 0 and the rest ask for
        // SearchPageSize. The total is -1, the same value FirstTotalValue gives when no count is
        // known.
        if (!UsesAlbumCatalog(album)) return new AlbumDownloadPage(await GetAlbumSongsAsync(album, page, IsMusicRadioResult(album) ? 9999 : IsMusicPlaylistResult(album) ? 0 : SearchPageSize, ct), page, -1);
        // Fanqie and Ximalaya episode pages are fetched in larger pages.
        int limit = NormalizeMusicSource(album.Source) is SourceXmla or SourceFanqie ? 100 : SearchPageSize;
        // An empty query means the album carries no usable id or list URL.
        var query = MusicAlbumListQuery(album, page, limit); if (query.Length == 0) throw new InvalidOperationException("这张专辑没有可用目录地址");
        var parsed = ParseDownloadAlbumPage(await _apiClient.GetMusicUpstreamProxyTextAsync(query, ct).ConfigureAwait(false), album.Source, page);
        // 网易云专辑详情可能一次返回整张专辑/电台节目列表。下载只取当前页。
        if (NormalizeMusicSource(album.Source) == SourceNetease)
            return new AlbumDownloadPage(parsed.Items.Skip((Math.Max(1, page) - 1) * SearchPageSize).Take(SearchPageSize).ToList(), Math.Max(1, page), Math.Max(parsed.Total, parsed.Items.Count));
        return parsed;
    }
    /// <summary>
    /// Parses a catalog page strictly. The validator's returned count sets the minimum number of
    /// rows that must be recognised, and fewer rows throw instead of returning a short page. The
    /// page comes from the reply when present, else it is the requested one; the total is -1 when
    /// no count field is found.
    /// </summary>
    public static AlbumDownloadPage ParseDownloadAlbumPage(string text, string source, int requestedPage)
    {
        var isVBus = NormalizeMusicSource(source) == SourceVbus;
        using var doc = JsonDocument.Parse(CleanMusicJsonText(text));
        int validated = isVBus ? MusicAlbumResponse.ValidateVBus(doc.RootElement) : MusicAlbumResponse.Validate(doc.RootElement);
        // Count fields are searched at the top level and in nested data, pagination or meta
        // objects; the first non-negative integer wins.
        int total = FirstTotalValue(doc.RootElement, new[] { "total", "total_count", "totalCount", "total_num", "totalNum", "record_count", "recordCount", "song_count", "track_count", "trackCount" });
        int responsePage = FirstTotalValue(doc.RootElement, new[] { "page", "current_page", "currentPage", "page_no", "pageNo" });
        var items = isVBus ? VBusClient.ParsePrograms(text) : ParseMusicAlbumSongs(text, source);
        if (items.Count < validated) throw new InvalidOperationException("专辑目录有未能识别的项目，请重试；当前不能确认目录完整。");
        return new AlbumDownloadPage(items, responsePage > 0 ? responsePage : requestedPage, total);
    }
    /// <summary>
    /// Returns one page of a collection for browsing. Official folders, drill-in collections and
    /// VBus entries each get their own path, and the rest use MusicAlbumListQuery. Unlike the
    /// download path, this one does not enforce the validator's row count.
    /// </summary>
    public async Task<IReadOnlyList<MusicSong>> GetAlbumSongsAsync(MusicSong album, int page, int limit = SearchPageSize, CancellationToken cancellationToken = default)
    {
        // Official directories return their child folders and albums rather than tracks.
        if (IsOfficialAudioDirectory(album)) return (await GetOfficialAudioCatalogPageAsync(album, page, cancellationToken).ConfigureAwait(false)).Items;
        var albumSource = NormalizeMusicSource(album.Source);
        // Search rows for artists/similar artists/playlists are drill-in collections. Their detail rows are items, not albums.
        if (album.DetailKind.Length > 0 && !UsesAlbumCatalog(album)) return await GetMusicDetailItemsAsync(album, page, limit, cancellationToken).ConfigureAwait(false);
        if (NormalizeMusicSource(album.Source) == SourceVbus)
        {
            var userType = VBusClient.UserSectionTypeFromEntry(album.Id);
            if (userType.Length > 0)
            {
                var session = _vbusAccountSessionProvider?.Invoke();
                var uid = VBusClient.UserSectionUidFromEntry(album.Id);
                // Account sections need a session with a non-blank token.
                if (session is null || string.IsNullOrWhiteSpace(session.Token)) throw new InvalidOperationException("请先登录声音巴士账号");
                // The uid encoded in the entry must match the logged-in uid exactly, so a stale
                // entry cannot read another account's section.
                if (uid.Length == 0 || !uid.Equals(session.Uid, StringComparison.Ordinal)) throw new InvalidOperationException("声音巴士个人内容入口与当前账号不一致");
                return await _vbusClient.GetUserSectionAsync(userType, uid, session.Token, page, cancellationToken).ConfigureAwait(false);
            }
            var listType = VBusClient.ProgramListTypeFromEntry(album.Id);
            if (listType.Length > 0) return await _vbusClient.GetProgramListAsync(listType, page, cancellationToken).ConfigureAwait(false);
            // A plain VBus album is looked up by AlbumId, then Id, then Mid.
            var programAlbumId = FirstNonEmpty(album.AlbumId, album.Id, album.Mid);
            return await _vbusClient.GetAlbumProgramsAsync(programAlbumId, page, cancellationToken).ConfigureAwait(false);
        }
        var query = MusicAlbumListQuery(album, page, limit);
        // The error text names the kind of collection: playlist, podcast or album.
        if (query.Length == 0) throw new InvalidOperationException("这个" + (IsMusicPlaylistResult(album) ? "歌单" : IsMusicRadioResult(album) ? "播客" : "专辑") + "暂时无法打开");
        var text = await _apiClient.GetMusicUpstreamProxyTextAsync(query, cancellationToken).ConfigureAwait(false);
        // Discover and recommendation replies are lists of collections, not tracks, so they are
        // parsed as radio rows and skip album validation.
        if (query.Contains("type=fanqie_discover", StringComparison.OrdinalIgnoreCase) || query.Contains("type=tuu_recommend", StringComparison.OrdinalIgnoreCase))
            return ParseMusicSongs(text, albumSource, SearchTypeRadio);
        // Runs the shared response validation before parsing. Its returned count is not used here.
        using (var validateDoc = JsonDocument.Parse(CleanMusicJsonText(text))) MusicAlbumResponse.Validate(validateDoc.RootElement);
        var songs = ParseMusicAlbumSongs(text, albumSource);
        // 网易云专辑详情可能返回整张专辑，这里只取本页切片。
        if (albumSource == SourceNetease)
        {
            // A limit of 0 or less slices by SearchPageSize, so the slice is never empty because
            // of the limit.
            var size = limit > 0 ? limit : SearchPageSize;
            songs = songs.Skip((Math.Max(1, page) - 1) * size).Take(size).ToList();
        }
        return songs;
    }

    /// <summary>
    /// Only SourceQmkg and SourceVbus can list a user's works directly; any other source throws.
    /// </summary>
    public async Task<IReadOnlyList<MusicSong>> GetMusicUserSongsAsync(MusicSong user, int page, CancellationToken cancellationToken = default)
    {
        var source = NormalizeMusicSource(user.Source);
        if (!SupportsDirectMusicUserSongs(source)) throw new InvalidOperationException("当前来源暂不支持读取用户作品");
        // The uid is taken from SingerId, then from a uid query value in the row's URL, then from
        // Id.
        var uid = FirstNonEmpty(user.SingerId, QueryParamValue(user.Url, "uid"), user.Id);
        if (uid.Length == 0) throw new InvalidOperationException("这个用户没有可用编号");
        if (source == SourceVbus) return await _vbusClient.GetUserProgramsAsync(uid, page, cancellationToken).ConfigureAwait(false);
        // When MusicLatestWorks supports the user songs section, its parser handles the reply;
        // otherwise the user info reply is parsed as plain song rows.
        if (MusicLatestWorks.Supports(source, SearchTypeUser, "songs"))
            return MusicLatestWorks.Parse(await _apiClient.GetMusicDetailProxyTextAsync(SearchTypeUser, "songs", source, uid, page, SearchPageSize, cancellationToken).ConfigureAwait(false), source, SearchTypeUser, uid, page, SearchPageSize);
        return ParseMusicSongs(await _apiClient.GetMusicDetailProxyTextAsync(SearchTypeUser, "info", source, uid, page, SearchPageSize, cancellationToken).ConfigureAwait(false), source, SearchTypeSong);
    }
    /// <summary>
    /// Only these two sources have official audio directories.
    /// </summary>
    public static bool SupportsOfficialAudioCatalog(string source) { var s = NormalizeMusicSource(source); return s is SourceXmla or SourceQingting; }
    /// <summary>
    /// Directory ids are "oc_categories", "oc_recommend" or "oc_cat_" followed by one or two
    /// positive numbers of up to ten digits joined by "_", such as "oc_cat_12_3". Leading zeros do
    /// not match.
    /// </summary>
    public static bool IsOfficialAudioDirectory(MusicSong item) => item != null && SupportsOfficialAudioCatalog(item.Source) && Regex.IsMatch(item.Id, "\\Aoc_(?:categories|recommend|cat_[1-9][0-9]{0,9}(?:_[1-9][0-9]{0,9})?)\\z");
    /// <summary>
    /// A browse folder rather than a track: Playable is false and the one id fills Id, Mid and
    /// AlbumId.
    /// </summary>
    public static MusicSong OfficialAudioFolder(string source, string id, string name) => new() { Source = NormalizeMusicSource(source), Id = id, Mid = id, AlbumId = id, Name = name, ResultType = SearchTypeAlbum, Playable = false };
    /// <summary>
    /// Pages outside 1 to 500 are refused before any request.
    /// </summary>
    public async Task<OfficialAudioCatalogPage> GetOfficialAudioCatalogPageAsync(MusicSong album, int page, CancellationToken ct = default)
    {
        if (!IsOfficialAudioDirectory(album) || page is < 1 or > 500) throw new InvalidOperationException("分类参数不正确。");
        var text = await _apiClient.GetOfficialAudioCatalogTextAsync(NormalizeMusicSource(album.Source), album.Id, page, ct).ConfigureAwait(false);
        return ParseOfficialAudioCatalogPage(text, album, page);
    }
    public static OfficialAudioCatalogPage ParseOfficialAudioCatalogPage(string text, MusicSong album, int page)
    {
        using var doc = JsonDocument.Parse(text); var root = doc.RootElement;
        // The reply must have ok set to true, echo the same catalog source, catalog id and page,
        // and carry a numeric pages value and a data array; anything else throws. This keeps a
        // stale or mismatched reply out of the current directory.
        if (!IsOfficialAudioDirectory(album) || root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True || FirstNonEmpty(root, "catalogSource") != NormalizeMusicSource(album.Source) || FirstNonEmpty(root, "catalogId") != album.Id || !root.TryGetProperty("page", out var pg) || pg.ValueKind != JsonValueKind.Number || !pg.TryGetInt32(out var onPage) || onPage != page || !root.TryGetProperty("pages", out var pgs) || pgs.ValueKind != JsonValueKind.Number || !pgs.TryGetInt32(out var pages) || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("官方目录返回的来源或页码不正确，请重试。");
        var items = ParseMusicAlbumSongs(text, album.Source);
        // Every row must be parsed, and each must be an album with a numeric id or a nested official folder.
        if (items.Count != data.GetArrayLength() || items.Any(item => item.Playable || !Regex.IsMatch(item.Id, "\\A[1-9][0-9]{0,19}\\z") && !IsOfficialAudioDirectory(item)))
            throw new InvalidOperationException("官方目录内容不完整，请重试。");
        // HasNext is true only when the page has items and pages exceeds the current page.
        return new OfficialAudioCatalogPage(items, page, items.Count > 0 && page < pages);
    }
    /// <summary>
    /// A Lanren browse folder. Ids starting with "lr_" are routed to the browse endpoint by
    /// MusicAlbumListQuery and are excluded from downloads by DownloadCollectionFor.
    /// </summary>
    public static MusicSong LanrenFolder(string id, string name) => new() { Source = SourceLanren, Id = id, Mid = id, AlbumId = id, Name = name, ResultType = SearchTypeAlbum, Playable = false };
    /// <summary>
    /// The work id is AlbumId when it matches; otherwise it is the part of Id before the first
    /// underscore. Id "b12_3_4" gives "b12". A work id is "a" or "b" followed by a positive number
    /// of up to 20 digits; anything else returns "".
    /// </summary>
    public static string LanrenWorkId(MusicSong song)
    {
        if (song == null || NormalizeMusicSource(song.Source) != SourceLanren) return "";
        var id = song.AlbumId; if (!Regex.IsMatch(id, "\\A[ba][1-9][0-9]{0,19}\\z")) id = song.Id.Split('_')[0];
        return Regex.IsMatch(id, "\\A[ba][1-9][0-9]{0,19}\\z") ? id : "";
    }
    public async Task<string> GetLanrenWorkInfoAsync(MusicSong song)
    {
        var id = LanrenWorkId(song); if (id.Length == 0) throw new InvalidOperationException("作品编号无效");
        using var doc = JsonDocument.Parse(await _apiClient.GetMusicUpstreamProxyTextAsync("type=lanren_detail&id=" + id).ConfigureAwait(false));
        var data = doc.RootElement.GetProperty("data");
        // The result is the name, the singer, a blank line and then the description; missing
        // fields become empty lines.
        return FirstNonEmpty(data, "name") + "\n" + FirstNonEmpty(data, "singer") + "\n\n" + FirstNonEmpty(data, "description");
    }
    public async Task<IReadOnlyList<MusicSong>> GetFanqieCategoriesAsync(CancellationToken cancellationToken = default)
    {
        // The tab value is passed URL-encoded, and the reply is parsed as album rows.
        var text = await _apiClient.GetMusicUpstreamProxyTextAsync("type=fanqie_categories&tab=" + Utils.UrlEncode("听书"), cancellationToken).ConfigureAwait(false);
        if (LooksLikeMusicApiFailure(text)) throw new InvalidOperationException(MusicApiUserErrorMessage(text));
        return ParseMusicSongs(text, SourceFanqie, SearchTypeAlbum);
    }
    /// <summary>
    /// Wraps a row as a drill-in collection that GetAlbumSongsAsync routes to
    /// GetMusicDetailItemsAsync because DetailKind is set. Artist collections on SourceQq are keyed
    /// by SingerMid first; other artist collections use SingerId, then Id. Non-artist collections
    /// use Id, then SingerId, then Mid.
    /// </summary>
    public static MusicSong CreateDetailCollection(MusicSong item, string kind, string section = "songs")
    {
        var id = kind == SearchTypeArtist
            ? (NormalizeMusicSource(item.Source) == SourceQq ? FirstNonEmpty(item.SingerMid, item.Mid, item.SingerId, item.Id) : FirstNonEmpty(item.SingerId, item.Id))
            : FirstNonEmpty(item.Id, item.SingerId, item.Mid);
        return new MusicSong
        {
            Source = item.Source, ResultType = SearchTypeAlbum,
            Id = id, Name = item.Name, Singer = FirstNonEmpty(item.Singer, item.Name), DetailKind = kind, DetailSection = section
        };
    }
    // These sources offer artist detail collections. Sources that only search songs are not included.
    public static bool SupportsMusicArtistDetailSource(string source)
    {
        var normalized = NormalizeMusicSource(source);
        return normalized is SourceNetease or SourceQq or SourceKugou or SourceKuwo or SourceMigu;
    }
    /// <summary>
    /// Serves drill-in collections. The routes are tried in order: MusicLatestWorks sections,
    /// audiobook catalogs, Fanqie and Tuu episode lists, Ximalaya user searches, and the generic
    /// detail endpoint. Each returns at most one page of rows.
    /// </summary>
    private async Task<IReadOnlyList<MusicSong>> GetMusicDetailItemsAsync(MusicSong collection, int page, int limit, CancellationToken ct)
    {
        var source = NormalizeMusicSource(collection.Source);
        var kind = collection.DetailKind; var section = collection.DetailSection;
        if (collection.Id.Length == 0) throw new InvalidOperationException("这条内容没有可用编号");
        // The page is at least 1 and the size is clamped to 1 through 50.
        var safePage = Math.Max(1, page); var size = Math.Clamp(limit, 1, 50);
        if (MusicLatestWorks.Supports(source, kind, section))
            return MusicLatestWorks.Parse(await _apiClient.GetMusicDetailProxyTextAsync(kind, section, source, collection.Id, safePage, size, ct).ConfigureAwait(false), source, kind, collection.Id, safePage, size);
        // Audiobook sources expose paged radio/album catalogs.
        if (IsAuditedAudiobookSource(source) && kind is SearchTypeRadio or SearchTypeAlbum && section == "songs" && !IsTuuRecommendation(collection))
        {
            var text = await _apiClient.GetMusicUpstreamProxyTextAsync(MusicAlbumListQuery(collection, safePage, size), ct).ConfigureAwait(false);
            if (LooksLikeMusicApiFailure(text)) throw new InvalidOperationException(MusicApiUserErrorMessage(text));
            return ParseMusicAlbumSongs(text, source);
        }
        // Fanqie and Tuu radio pages only return metadata, so their episode lists come from the book/album list endpoints.
        if (source is SourceFanqie or SourceTuu && kind == SearchTypeRadio && section == "songs")
        {
            // A Tuu recommendation collection asks for a recommend page only. Other collections
            // ask for tuu_album_list or fanqie_book with id, page and limit.
            var text = await _apiClient.GetMusicUpstreamProxyTextAsync(IsTuuRecommendation(collection) ? "type=tuu_recommend&page=" + safePage : "type=" + (source == SourceTuu ? "tuu_album_list" : "fanqie_book") + "&id=" + Utils.UrlEncode(collection.Id) + "&page=" + safePage + "&limit=" + size, ct).ConfigureAwait(false);
            if (LooksLikeMusicApiFailure(text)) throw new InvalidOperationException(MusicApiUserErrorMessage(text));
            // Recommendation replies list albums, so they are parsed as radio rows; book and album
            // lists are parsed as tracks.
            return IsTuuRecommendation(collection) ? ParseMusicSongs(text, source, SearchTypeRadio) : ParseMusicAlbumSongs(text, source);
        }
        // Maps the section to the row type the parser should produce; unlisted sections produce
        // song rows.
        var resultType = section switch { "albums" => SearchTypeAlbum, "mvs" => SearchTypeMv, "similar" => SearchTypeArtist, "created_playlists" or "liked_playlists" => SearchTypePlaylist, _ => SearchTypeSong };
        // Ximalaya user sections come from a search. Users may share a nickname, so prefer the exact user id.
        if (kind == SearchTypeUser && source == SourceXmla && section is "songs" or "albums")
        {
            var all = await SearchAsync(collection.Singer, source, resultType, safePage, size, ct).ConfigureAwait(false);
            // Rows whose SingerId equals the collection id are returned when there are any;
            // otherwise rows whose trimmed singer name matches exactly.
            var exact = all.Where(song => song.SingerId == collection.Id).ToList(); if (exact.Count > 0) return exact;
            return all.Where(song => song.Singer.Trim().Equals(collection.Singer.Trim(), StringComparison.Ordinal)).ToList();
        }
        var userInfo = kind == SearchTypeUser && section is "songs" or "albums"; var playlists = section is "created_playlists" or "liked_playlists";
        // User songs and albums come from the user "info" section with the page size. Playlist
        // sections come from "playlists", and other sections ask for page × size rows, capped at
        // 100, then slice locally. Page 3 with size 30 requests 90 rows and keeps rows 61 to 90.
        var detailText = await _apiClient.GetMusicDetailProxyTextAsync(kind, userInfo ? "info" : playlists ? "playlists" : section, source, collection.Id, safePage, userInfo ? size : Math.Min(100, safePage * size), ct).ConfigureAwait(false);
        IReadOnlyList<MusicSong> songs;
        if (userInfo || playlists)
        {
            using var doc = JsonDocument.Parse(detailText); var root = doc.RootElement;
            // A data object is unwrapped so the list properties below are looked up inside it.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object) root = data;
            // Liked playlists are read from "like" and created ones from "create". Album sections
            // and song sections each have their own candidate names, tried in order until one
            // holds an array.
            var properties = playlists ? new[] { section == "liked_playlists" ? "like" : "create" } : section == "albums" ? new[] { "albumList", "albums" } : new[] { "songList", "songs", "workList", "works", "list" };
            songs = Array.Empty<MusicSong>();
            foreach (var property in properties)
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(property, out var list) && list.ValueKind == JsonValueKind.Array)
                { songs = ParseMusicSongs(list.GetRawText(), source, resultType); break; }
            // User info replies are already one page, so they are returned without the local
            // slice.
            if (userInfo) return songs;
        }
        else songs = ParseMusicSongs(detailText, source, resultType);
        // Skips earlier pages of the cumulative reply and takes one page.
        return songs.Skip((safePage - 1) * size).Take(size).ToList();
    }

    public async Task<string> GetLyricsAsync(MusicSong song, CancellationToken cancellationToken = default)
    {
        // A stored lyric URL is normalised first. When none is stored, one is built per source,
        // and sources without a lyric endpoint return "".
        var url = AppendMusicKey(song.LyricUrl); if (url.Length == 0) url = MusicLyricUrl(song); if (url.Length == 0) return "";
        // Only lyric URLs on the music API are fetched.
        if (!IsMusicApiUrl(url)) return "";
        return ParseMusicLyrics(await _apiClient.GetMusicUpstreamProxyTextAsync(url, cancellationToken).ConfigureAwait(false));
    }
    /// <summary>
    /// Returns a playable URL. VBus program URLs and direct media URLs come back at once; other
    /// URLs are tried through MusicResolveAttempts in order. When keepQuality is set, attempts at
    /// other qn values are dropped.
    /// </summary>
    public async Task<string> ResolveMusicMediaUrlAsync(string url, CancellationToken cancellationToken = default, bool keepQuality = false)
    {
        var startup = (url ?? "").Trim();
        if (startup.Length == 0) throw new InvalidOperationException("播放地址为空");
        if (VBusClient.IsProgramSourceUrl(startup)) return await _vbusClient.ResolveProgramMediaAsync(startup, _vbusAccountSessionProvider?.Invoke()?.Token ?? "", cancellationToken).ConfigureAwait(false);
        if (IsResolvableMusicMediaUrl(startup)) return startup;
        var attempts = MusicResolveAttempts(AppendMusicKey(startup), keepQuality);
        Exception? lastError = null;
        // The first attempt that resolves wins. Failures are remembered and the loop moves on, but
        // cancellation is let through.
        foreach (var attempt in attempts)
        {
            try { return await ResolveMusicMediaUrlOnceAsync(attempt, 0, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { lastError = ex; }
        }
        // The last failure's message is reused when it is non-empty, with that failure kept as the
        // inner exception.
        throw new InvalidOperationException(lastError?.Message is { Length: > 0 } message ? message : "未获取到音乐播放地址", lastError);
    }
    /// <summary>
    /// Follows music API URLs, with depth counting the nested lookups. Depth 0 through 5 may
    /// resolve, so at most six API lookups happen before the method throws.
    /// </summary>
    private async Task<string> ResolveMusicMediaUrlOnceAsync(string playUrl, int depth, CancellationToken cancellationToken)
    {
        if (depth > 5) throw new InvalidOperationException("音乐地址跳转过多");
        if (VBusClient.IsProgramSourceUrl(playUrl)) return await _vbusClient.ResolveProgramMediaAsync(playUrl, _vbusAccountSessionProvider?.Invoke()?.Token ?? "", cancellationToken).ConfigureAwait(false);
        if (IsResolvableMusicMediaUrl(playUrl)) return playUrl;
        if (IsMusicApiUrl(playUrl))
        {
            // The client turns one music API URL into the next URL in the chain.
            var next = await _apiClient.ResolveMusicUpstreamMediaUrlAsync(playUrl, cancellationToken).ConfigureAwait(false);
            // Refuse anything that is not an absolute http(s) URL instead of passing it to the media player.
            // Nested music API URLs are resolved once more.
            if (!Uri.TryCreate(next, UriKind.Absolute, out var nextUri) || nextUri.Scheme is not "http" and not "https" || nextUri.UserInfo.Length > 0)
                throw new InvalidOperationException("未获取到音乐播放地址");
            // A reply that is itself a music API URL is resolved again one level deeper; any other
            // http(s) URL is returned as the media URL.
            return IsMusicApiUrl(next) ? await ResolveMusicMediaUrlOnceAsync(next, depth + 1, cancellationToken).ConfigureAwait(false) : next;
        }
        // Anything that is neither media, a VBus program nor a music API URL is refused.
        throw new InvalidOperationException("音乐播放地址必须通过好追服务解析");
    }
    /// <summary>
    /// Maps one JSON row to a MusicSong. The row's kind decides which fields serve as name, owner,
    /// description, id and mid. Only song rows get a playback URL and qualities.
    /// </summary>
    private static MusicSong ParseMusicSong(JsonElement item, string source, string searchType)
    {
        // Lanren rows with lanren_type "album", and official catalog rows whose catalog_source
        // matches and whose catalog_type is "album", become albums whatever type was requested;
        // otherwise the requested type is used.
        var detailKind = NormalizeMusicSource(source) == SourceLanren && FirstNonEmpty(item, "lanren_type") == SearchTypeAlbum || SupportsOfficialAudioCatalog(source) && FirstNonEmpty(item, "catalog_source") == NormalizeMusicSource(source) && FirstNonEmpty(item, "catalog_type") == "album" ? SearchTypeAlbum : NormalizeMusicSearchType(source, searchType);
        var song = detailKind == SearchTypeSong;
        // Name candidates include singer, album and nickname fields, so artist and user rows,
        // which often lack a title, still get a name.
        var name = FirstNonEmpty(item, "name", "songname", "title", "book_name", "singer", "album", "nickname", "nick");
        var singer = FirstNonEmpty(item, "singer", "artist", "podcaster", "author");
        var album = FirstNonEmpty(item, "album", "album_name", "desc");
        var albumId = FirstNonEmpty(item, "album_id", "albumid", "book_id");
        var albumMid = FirstNonEmpty(item, "album_mid");
        // A singer id taken from the first element of an id_singer array wins over the flat
        // singer_id and uid fields.
        var singerId = FirstJsonArrayValue(item, "id_singer"); if (singerId.Length == 0) singerId = FirstNonEmpty(item, "singer_id", "uid");
        var singerMid = FirstNonEmpty(item, "singer_mid");
        // Album rows are books; radio rows are program lists. Fill in their owner and description fields.
        if (detailKind == SearchTypeAlbum)
        {
            if (album.Length == 0) album = name;
            if (singer.Length == 0) singer = FirstNonEmpty(item, "author", "podcaster", "nickname", "nick");
        }
        else if (detailKind == SearchTypePlaylist)
        {
            if (singer.Length == 0) singer = FirstNonEmpty(item, "author", "creator", "nickname", "nick");
            if (album.Length == 0) album = FirstNonEmpty(item, "desc", "description", "tag", "tags");
        }
        else if (detailKind == SearchTypeRadio)
        {
            if (singer.Length == 0) singer = FirstNonEmpty(item, "author", "creator", "podcaster", "nickname", "nick");
            if (album.Length == 0) album = FirstNonEmpty(item, "desc", "description", "tag", "tags");
        }
        else if (detailKind == SearchTypeArtist && singer.Length == 0) singer = name;
        string id, mid;
        // Each row kind reads id and mid from its own ordered candidate fields. Artist rows also
        // fill SingerId and SingerMid from them when those are empty.
        if (detailKind == SearchTypeAlbum) { id = FirstNonEmpty(item, "album_id", "album_mid", "id"); mid = FirstNonEmpty(item, "album_mid", "mid", "album_id"); }
        else if (detailKind == SearchTypeMv) { id = FirstNonEmpty(item, "vid", "mvid", "mv_mid", "mvhash", "hash", "id", "cid"); mid = FirstNonEmpty(item, "vid", "mv_mid", "mvid", "cid"); }
        else if (detailKind == SearchTypeRadio) { id = FirstNonEmpty(item, "radio_id", "book_id", "id", "album_id", "rid"); mid = FirstNonEmpty(item, "mid", "radio_mid", "album_mid", "radio_id", "id"); }
        else if (detailKind == SearchTypeArtist) { id = FirstNonEmpty(item, "singer_id", "id", "singer_mid", "mid", "uid"); mid = FirstNonEmpty(item, "singer_mid", "mid", "singer_id", "id"); singerId = FirstNonEmpty(singerId, id); singerMid = FirstNonEmpty(singerMid, mid); }
        else if (detailKind == SearchTypeUser) { id = FirstNonEmpty(item, "uid", "id", "user_id", "mid"); mid = FirstNonEmpty(item, "mid", "uid", "id", "user_id"); }
        else { id = JsonText(item, "id"); if (id.Length == 0) id = FirstNonEmpty(item, "hash", "songid", "song_id", "rid", "musicrid", "audio_id", "album_audio_id", "uid", "album_id", "singer_id", "singer_mid", "album_mid"); mid = JsonText(item, "mid"); if (mid.Length == 0) mid = FirstNonEmpty(item, "songmid", "song_mid", "media_mid", "singer_mid", "album_mid"); }
        // MV rows prefer their MV URL fields. Every kind then tries "url", then the play fields,
        // and music API URLs are normalised by AppendMusicKey.
        var url = detailKind == SearchTypeMv ? AppendMusicKey(FirstNonEmpty(item, "url_mv", "mv_url", "mvUrl")) : ""; if (url.Length == 0) url = AppendMusicKey(JsonText(item, "url")); if (url.Length == 0) url = AppendMusicKey(FirstNonEmpty(item, "play", "play_url", "playUrl", "media_url"));
        // A song without a URL in its row gets one built from its ids; ParseMusicSongs drops song
        // rows that still have none.
        if (url.Length == 0 && detailKind == SearchTypeSong) url = MusicPlaybackUrl(source, id, mid, item);
        var qualities = new List<MusicQuality>();
        if (song)
        {
            var provider = NormalizeMusicSource(source);
            // SourceKugou builds tiers from its hash fields, SourceXmla has one default tier, and
            // the rest read the row's qn array.
            if (provider == SourceKugou) AppendKugouMusicQualities(qualities, url, item);
            else if (provider == SourceXmla) AppendXimalayaMusicQualities(qualities, url);
            else AppendGenericMusicQualities(qualities, url, item);
            // Any song with a URL ends up with at least one quality.
            if (qualities.Count == 0 && url.Length > 0) qualities.Add(new MusicQuality("默认品质", url));
        }
        return new MusicSong
        {
            Source = NormalizeMusicSource(source), ResultType = detailKind, Playable = song, Name = CleanText(name, ""),
            Singer = CleanText(singer, ""), Album = CleanText(album, ""), Id = CleanText(id, ""), Mid = CleanText(mid, ""),
            Url = url, LyricUrl = AppendMusicKey(FirstNonEmpty(item, "url_lrc", "lyric_url", "lyricUrl", "lrc")),
            AlbumId = CleanText(albumId, ""), AlbumMid = CleanText(albumMid, ""), SingerId = CleanText(singerId, ""), SingerMid = CleanText(singerMid, ""), MediaMid = JsonText(item, "media_mid"), ContentId = FirstNonEmpty(item, "contentId", "content_id", "contentid"),
            SongType = FirstNonEmpty(item, "songtype", "song_type"), Pic = FirstNonEmpty(item, "pic", "pic_singer", "cover"), DurationSec = Math.Max(0, JsonInt(item, "duration")), AlbumOrder = FirstPositiveInt(item, "episode", "episode_no", "episodeNo", "episode_index", "episodeIndex", "album_audio_index", "albumAudioIndex", "album_order", "albumOrder", "track_number", "trackNumber", "track_no", "trackNo", "track", "song_no", "songNo", "song_index", "songIndex", "serial_no", "serialNo", "serial_number", "serialNumber", "serial", "order", "seq", "play_index", "playIndex", "index", "position", "sort_id", "sortId", "sort", "no", "num"), Qualities = qualities
        };
    }

    /// <summary>
    /// Builds up to six tiers from the row's qn array, each a copy of the URL with qn replaced.
    /// </summary>
    private static void AppendGenericMusicQualities(List<MusicQuality> qualities, string url, JsonElement item)
    {
        // Only URLs whose type query value is in this list are tiered; any other non-empty URL
        // gets a single default quality and the method returns.
        if (url.Length == 0 || !new[] { "wyy_url", "qq_url", "kg_url", "kw_url", "mg_url", "qian_url", "qishui_url" }.Contains(QueryParamValue(url, "type"))) { if (url.Length > 0) qualities.Add(new MusicQuality("默认品质", url)); return; }
        string[] labels = { "标准", "高品质", "无损", "母带", "全景声", "HiFi" };
        if (item.TryGetProperty("qn", out var qns) && qns.ValueKind == JsonValueKind.Array)
        {
            int index = 0;
            foreach (var q in qns.EnumerateArray())
            {
                if (index >= labels.Length) break;
                string value = "";
                if (q.ValueKind == JsonValueKind.Object)
                {
                    // For object entries, the size text is the first property value that is
                    // non-empty.
                    foreach (var p in q.EnumerateObject())
                    {
                        value = JsonElementText(p.Value); if (value.Length > 0) break;
                    }
                }
                else value = JsonElementText(q);
                var label = labels[index] + (value.Length > 0 ? " " + value : "");
                var qualityKey = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // An object entry's first non-blank property name becomes the key and renames the
                // label, so {"sq":"30MB"} at position 0 gets a lossless label rather than the
                // standard one.
                if (q.ValueKind == JsonValueKind.Object) foreach (var p in q.EnumerateObject()) { var pn = p.Name.Trim(); if (pn.Length == 0) continue; qualityKey = pn; label = MusicObjectQualityLabel(pn, labels[index]) + (value.Length > 0 ? " " + value : ""); break; }
                // A "null" value marks an unavailable tier; it is skipped but still uses up its
                // position.
                if (value.Equals("null", StringComparison.OrdinalIgnoreCase)) { index++; continue; }
                // Raw bitrate or name keys become the numeric form the API expects, for example
                // "320" becomes "1".
                qualityKey = WireQuality(qualityKey);
                // Array-shaped entries beyond the third tier carry no name, so they get a numbered label.
                if (index >= 3 && q.ValueKind != JsonValueKind.Object) label = "品质 " + (index + 1) + (value.Length > 0 ? " " + value : "");
                // The returned key, not its array position, defines the API parameter and expected file kind.
                qualities.Add(new MusicQuality(label, ReplaceQueryParam(url, "qn", qualityKey), "qn" + qualityKey, ExpectedAudioExtensionForQualityKey(qualityKey, label))); index++;
            }
        }
        // A missing qn array, or one whose entries were all skipped, leaves a single default
        // quality.
        if (qualities.Count == 0) qualities.Add(new MusicQuality("默认品质", url));
    }
    private static void AppendXimalayaMusicQualities(List<MusicQuality> qualities, string url)
    {
        // A row without a URL gets no quality here; ParseMusicSong drops that row later.
        if (url.Length == 0) return;
        // Ximalaya rows only expose the server's default quality.
        qualities.Add(new MusicQuality("默认品质", url));
    }
    /// <summary>
    /// Case-sensitive mapping: "high" becomes "3" and "higH" becomes "4". Keys not listed pass
    /// through unchanged.
    /// </summary>
    internal static string WireQuality(string qn) => qn switch { "128" => "0", "320" => "1", "flac" => "2", "high" => "3", "higH" => "4", _ => qn };
    private static string MusicObjectQualityLabel(string key, string fallback)
    {
        // Kugou's object key higH is the Hi-Res tier.
        if (key == "higH") return "Hi-Res";
        // Keys are trimmed and lower-cased, so "FLAC" and "sq" both give the lossless label.
        // Numeric keys 0, 1 and 2 map to the first three tiers, and unknown keys get a generic
        // label followed by the key.
        return key.Trim().ToLowerInvariant() switch { "master" => "母带", "atmos" or "viper_atmos" or "surround_sound" => "全景声", "viper_clear" => "清澈人声", "viper_tape" => "磁带音质", "multitrack" => "多音轨", "hifi" => "HiFi", "high" => "Hi-Res", "z3d" => "3D音质", "128" or "0" => "标准", "flac" or "sq" or "lossless" or "2" => "无损", "320" or "hq" or "1" => "高品质", _ => "品质 " + key };
    }
    // Lossless and higher tiers are FLAC. Other qualities get no assumed extension; the requested key wins over the label.
    private static string ExpectedAudioExtensionForQualityKey(string key, string fallbackLabel)
    {
        var normalized = (key ?? "").Trim().ToLowerInvariant();
        // These keys are assumed to be FLAC, including the numeric wire keys 2, 3 and 5.
        if (normalized is "master" or "high" or "hifi" or "flac" or "sq" or "lossless" or "2" or "3" or "5") return ".flac";
        // atmos 不是本地容器格式，交由服务端返回实际文件名。
        if (normalized == "atmos") return "";
        // With no decisive key, a label naming lossless, master or HiFi still gives ".flac";
        // otherwise the extension is left to the server.
        var label = (fallbackLabel ?? "").Trim(); if (label.Contains("无损", StringComparison.Ordinal) || label.Contains("母带", StringComparison.Ordinal) || label.Contains("HiFi", StringComparison.OrdinalIgnoreCase)) return ".flac";
        return "";
    }
    /// <summary>
    /// Adds up to four tiers in order: standard, 320, lossless and high. A tier whose hash field is
    /// missing from the row is skipped.
    /// </summary>
    private static void AppendKugouMusicQualities(List<MusicQuality> qualities, string baseUrl, JsonElement item)
    {
        AddKugouMusicQuality(qualities, item, baseUrl, "标准", "hash"); AddKugouMusicQuality(qualities, item, baseUrl, "高品质", "hash_320hash"); AddKugouMusicQuality(qualities, item, baseUrl, "无损", "hash_sqhash"); AddKugouMusicQuality(qualities, item, baseUrl, "Hi-Res", "hash_highhash");
    }
    private static void AddKugouMusicQuality(List<MusicQuality> qualities, JsonElement item, string baseUrl, string label, string field)
    {
        var hashValue = JsonText(item, field); if (hashValue.Length == 0) return;
        // The field picks the qn index 0 to 3. The request keeps the row's base hash and selects
        // the tier by qn; the tier's own hash is used only when the row has no "hash".
        var qn = field == "hash" ? 0 : field == "hash_320hash" ? 1 : field == "hash_sqhash" ? 2 : 3;
        var hash = JsonText(item, "hash"); if (hash.Length == 0) hash = hashValue;
        // An empty base URL makes ReplaceQueryParam return "", so a kg_url download URL is built
        // from the hash and the row's album ids.
        var url = ReplaceQueryParam(baseUrl, "hash", hash); if (url.Length == 0) url = BuildKugouMusicUrl(hash, item);
        url = ReplaceQueryParam(url, "qn", qn.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The size text is the qn array element at the same index, when the array is that long;
        // object elements give no size.
        var size = ""; if (item.TryGetProperty("qn", out var qns) && qns.ValueKind == JsonValueKind.Array && qn >= 0 && qn < qns.GetArrayLength()) size = JsonElementText(qns[qn]);
        // The key is the field name, for example "hash_sqhash", which IsLosslessBatchQuality and
        // MusicQualityRank match.
        qualities.Add(new MusicQuality(label + (size.Length > 0 ? " " + size : ""), AppendMusicKey(url), field, ExpectedAudioExtensionForKugouQuality(field)));
    }
    private static string ExpectedAudioExtensionForKugouQuality(string field)
    {
        return field == "hash_sqhash" || field == "hash_highhash" ? ".flac" : "";
    }
    private static string BuildKugouMusicUrl(string hash, JsonElement item) => MusicApiUrl("type=kg_url&hash=" + Utils.UrlEncode(hash) + "&album_id=" + Utils.UrlEncode(JsonText(item, "album_id")) + "&album_audio_id=" + Utils.UrlEncode(JsonText(item, "album_audio_id")) + "&down=1");
    /// <summary>
    /// Builds a lyric URL for the four sources that have a lyric endpoint and returns "" for any
    /// other. A song with neither Id nor Mid also gets "".
    /// </summary>
    private static string MusicLyricUrl(MusicSong song)
    {
        var source = NormalizeMusicSource(song.Source); if (song.Id.Length == 0 && song.Mid.Length == 0) return "";
        if (source == SourceNetease) return MusicApiUrl("type=wyy_lrc&id=" + Utils.UrlEncode(song.Id));
        if (source == SourceQq) { var lyricRef = song.Mid.Length > 0 ? song.Mid : song.Id; return MusicApiUrl("type=qq_lrc&id=" + Utils.UrlEncode(lyricRef)); }
        if (source == SourceKugou) return MusicApiUrl("type=kg_lrc&f=1&hash=" + Utils.UrlEncode(song.Id));
        if (source == SourceKuwo) return MusicApiUrl("type=kw_lrc&id=" + Utils.UrlEncode(song.Id));
        return "";
    }
    /// <summary>
    /// Sources that serve their own media get an empty first header value; the others get the fixed
    /// value. Every source gets the same fixed user agent.
    /// </summary>
    public static LiveRequestHeaders MusicPlaybackHeaders(string source) { var normalized = NormalizeMusicSource(source); return new LiveRequestHeaders(normalized is SourceFanqie or SourceTuu or SourceLanren or SourceVbus or SourceQishui ? "" : "http://music-api.example/v2/music/", "", "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36", ""); }

    /// <summary>
    /// Builds the URL to play a song. Local songs return their stored URL, and VBus songs get a
    /// canonical program URL. Audiobook sources rebuild the URL from validated ids, while the rest
    /// reuse a stored URL or build one from their ids.
    /// </summary>
    public static string MusicPlaybackUrl(MusicSong song)
    {
        // Checked before the null test; song?.Source makes a null song skip this branch.
        if (song?.Source == "local") return song.Url;
        if (song == null) return "";
        if (NormalizeMusicSource(song.Source) == SourceVbus)
        {
            var sourceUrl = VBusClient.CanonicalProgramSourceUrl(song.Url);
            return sourceUrl.Length > 0 ? sourceUrl : VBusClient.ProgramSourceUrl(FirstNonEmpty(song.Id, song.Mid));
        }
        var url = AppendMusicKey(song.Url);
        if (NormalizeMusicSource(song.Source) is SourceXmla or SourceQingting)
        {
            var sourceName = NormalizeMusicSource(song.Source);
            var programId = FirstNonEmpty(song.Id, song.Mid, QueryParamValue(url, SearchTypeId));
            var albumId = FirstNonEmpty(song.AlbumId, QueryParamValue(url, "aid"));
            // A program id that is not a positive number of up to 20 digits gives "", so a
            // malformed row cannot produce a request.
            if (!Regex.IsMatch(programId, "\\A[1-9][0-9]{0,19}\\z")) return "";
            // Always rebuild the flat `url` transport from the numeric program id rather than reusing a stored URL.
            return MusicApiUrl("type=" + sourceName + "_url&down=1&id=" + programId + (sourceName == SourceQingting && Regex.IsMatch(albumId, "\\A[1-9][0-9]{0,19}\\z") ? "&aid=" + albumId : ""));
        }
        // Lanren audio IDs are composite values with internal underscores.
        if (NormalizeMusicSource(song.Source) == SourceLanren)
        {
            // Lanren audio ids are "a" or "b" with a positive number, then "_" and a positive
            // number, then "_" and a positive number of up to eight digits, such as "b12_34_5".
            var id = FirstNonEmpty(song.Id, song.Mid, QueryParamValue(url, SearchTypeId)); if (!Regex.IsMatch(id, "\\A[ba][1-9][0-9]{0,19}_[1-9][0-9]{0,19}_[1-9][0-9]{0,7}\\z")) return "";
            return MusicApiUrl("type=lanren_url&id=" + Utils.UrlEncode(id));
        }
        // Fanqie/Tuu URLs are rebuilt from the item and album ids.
        if (NormalizeMusicSource(song.Source) == SourceTuu) { var item = FirstNonEmpty(song.Id, song.Mid, QueryParamValue(url, "item_id"), QueryParamValue(url, SearchTypeId)); var album = FirstNonEmpty(song.AlbumId, QueryParamValue(url, "album_id")); if (item.Length == 0 || album.Length == 0) return ""; return MusicPlaybackUrl(SourceTuu, item, item, "", "", album, ""); }
        if (NormalizeMusicSource(song.Source) == SourceFanqie) { var item = FirstNonEmpty(song.Id, song.Mid, QueryParamValue(url, "item_id"), QueryParamValue(url, SearchTypeId)); return MusicPlaybackUrl(SourceFanqie, item, item, "", "", song.AlbumId, ""); }
        if (url.Length > 0) return url;
        return MusicPlaybackUrl(song.Source, song.Id, song.Mid, song.MediaMid, song.ContentId, song.AlbumId, song.SongType);
    }

    /// <summary>
    /// Returns the URL to download a chosen quality. For audiobook and VBus sources, the URL is
    /// rebuilt from the song and only the quality values are copied onto it. For other sources, the
    /// quality's own URL is used, or the playback URL when the quality URL is blank.
    /// </summary>
    public static string MusicDownloadUrl(MusicSong song, MusicQuality quality)
    {
        var playUrl = MusicPlaybackUrl(song);
        var rawUrl = string.IsNullOrWhiteSpace(quality.Url) ? playUrl : quality.Url;
        if (NormalizeMusicSource(song.Source) is SourceLanren or SourceFanqie or SourceTuu or SourceVbus or SourceXmla or SourceQingting)
        {
            // Only the quality parameters are carried over onto the rebuilt playback URL; the stored URL itself is not replayed.
            if (NormalizeMusicSource(song.Source) != SourceVbus) foreach (var key in new[] { "qn", "quality", "br" }) { var qn = QueryParamValue(rawUrl, key); if (qn.Length > 0) playUrl = ReplaceQueryParam(playUrl, key, qn); }
            return playUrl;
        }
        return rawUrl;
    }

    /// <summary>
    /// Reads the optional ids straight from the JSON row for the string overload below.
    /// </summary>
    private static string MusicPlaybackUrl(string source, string id, string mid, JsonElement item) => MusicPlaybackUrl(source, id, mid, JsonText(item, "media_mid"), FirstNonEmpty(item, "contentId", "content_id", "contentid"), FirstNonEmpty(item, "album_id", "albumid"), FirstNonEmpty(item, "songtype", "song_type"));
    /// <summary>
    /// Picks the source's URL type and id parameter. An empty key gives "" for every branch, as
    /// does any source not listed.
    /// </summary>
    private static string MusicPlaybackUrl(string source, string id, string mid, string mediaMid, string contentId, string albumId, string songType)
    {
        if (NormalizeMusicSource(source) == SourceLanren)
        {
            var laid = FirstNonEmpty(id, mid);
            if (!Regex.IsMatch(laid, "\\A[ba][1-9][0-9]{0,19}_[1-9][0-9]{0,19}_[1-9][0-9]{0,7}\\z")) return "";
            return MusicApiUrl("type=lanren_url&id=" + Utils.UrlEncode(laid));
        }
        // Generic sources take id, then mid, then mediaMid; SourceQq prefers mid, then mediaMid,
        // then id.
        var normalized = NormalizeMusicSource(source); var key = FirstNonEmpty(id, mid, mediaMid); var qqKey = FirstNonEmpty(mid, mediaMid, id);
        // With both mid and media_mid, SourceQq passes both; otherwise it passes a single id.
        if (normalized == SourceQq) { if (!string.IsNullOrWhiteSpace(mid) && !string.IsNullOrWhiteSpace(mediaMid)) return MusicApiUrl("type=qq_url&down=1&mid=" + Utils.UrlEncode(mid.Trim()) + "&media_mid=" + Utils.UrlEncode(mediaMid.Trim())); var qqLookupId = qqKey.Length > 0 ? qqKey : key; return qqLookupId.Length == 0 ? "" : MusicApiUrl("type=qq_url&down=1&id=" + Utils.UrlEncode(qqLookupId)); }
        if (normalized == SourceKugou) return key.Length == 0 ? "" : MusicApiUrl("type=kg_url&down=1&hash=" + Utils.UrlEncode(key));
        if (normalized == SourceKuwo) return key.Length == 0 ? "" : MusicApiUrl("type=kw_url&down=1&id=" + Utils.UrlEncode(key));
        if (normalized == SourceXmla) return key.Length == 0 ? "" : MusicApiUrl("type=xmla_url&down=1&id=" + Utils.UrlEncode(key));
        // When contentId is present, SourceMigu sends it as id and moves the key to id2.
        if (normalized == SourceMigu) return key.Length == 0 ? "" : MusicApiUrl("type=mg_url&down=1&" + (string.IsNullOrWhiteSpace(contentId) ? "id=" + Utils.UrlEncode(key) : "id2=" + Utils.UrlEncode(key) + "&id=" + Utils.UrlEncode(contentId.Trim())));
        if (normalized == SourceQishui) return key.Length == 0 ? "" : MusicApiUrl("type=qishui_url&down=1&id=" + Utils.UrlEncode(key));
        if (normalized == SourceFanqie) return key.Length == 0 ? "" : MusicApiUrl("type=fanqie_url&item_id=" + Utils.UrlEncode(key) + "&tab=" + Utils.UrlEncode("听书"));
        if (normalized == SourceTuu) return key.Length == 0 ? "" : MusicApiUrl("type=tuu_url&item_id=" + Utils.UrlEncode(key) + (string.IsNullOrWhiteSpace(albumId) ? "" : "&album_id=" + Utils.UrlEncode(albumId.Trim())));
        if (normalized == SourceNetease) return key.Length == 0 ? "" : MusicApiUrl("type=wyy_url&down=1&id=" + Utils.UrlEncode(key));
        if (normalized == SourceQianqian) return key.Length == 0 ? "" : MusicApiUrl("type=qian_url&down=1&id=" + Utils.UrlEncode(key));
        if (normalized == SourceQingting) return key.Length == 0 ? "" : MusicApiUrl("type=qt_url&down=1&id=" + Utils.UrlEncode(key) + (string.IsNullOrWhiteSpace(albumId) ? "" : "&aid=" + Utils.UrlEncode(albumId.Trim())));
        if (normalized is Source5Sing or Source5SingOriginal or Source5SingCover or Source5SingAccompany)
        {
            // The song type must be yc, fc or bz; otherwise it comes from the 5sing variant. Plain
            // Source5Sing with no valid type gives "".
            var type = (songType ?? "").Trim().ToLowerInvariant(); if (type is not ("yc" or "fc" or "bz")) type = normalized switch { Source5SingOriginal => "yc", Source5SingCover => "fc", Source5SingAccompany => "bz", _ => "" };
            return key.Length == 0 || type.Length == 0 ? "" : MusicApiUrl("type=5sing_url&down=1&id=" + Utils.UrlEncode(key) + "&songtype=" + Utils.UrlEncode(type));
        }
        if (normalized == SourceQmkg) return key.Length == 0 ? "" : MusicApiUrl("type=qmkg_url&down=1&id=" + Utils.UrlEncode(key));
        return "";
    }

    /// <summary>
    /// Builds the API type name. For example, SourceQq with album gives "qq_album_search", with id
    /// gives "qq_song_info", and with song gives the plain "qq". All 5sing variants share the
    /// "5sing" prefix.
    /// </summary>
    private static string MusicSearchApiType(string source, string searchType)
    {
        // Song searches on SourceQmkg use their own search type instead of the base name.
        var providerSource = NormalizeMusicSource(source); if (providerSource == SourceQmkg && NormalizeMusicSearchType(providerSource, searchType) == SearchTypeSong) return "qmkg_accompany_search";
        var provider = MusicSearchBaseApiType(providerSource);
        return NormalizeMusicSearchType(providerSource, searchType) switch { SearchTypeId => provider + "_song_info", SearchTypeAlbum => provider + "_album_search", SearchTypeUser => provider + "_users_search", SearchTypePlaylist => provider + "_playlist_search", SearchTypeMv => provider + "_mv_search", SearchTypeArtist => provider + "_singer_search", SearchTypeRadio => provider + "_radio_search", _ => provider };
    }

    private static string MusicSearchBaseApiType(string source)
    {
        var normalized = NormalizeMusicSource(source);
        if (normalized == SourceKugou) return SourceKugou;
        // Each 5sing variant searches the shared 5sing API with its own f filter.
        return normalized is Source5SingOriginal or Source5SingCover or Source5SingAccompany ? Source5Sing : normalized;
    }
    /// <summary>
    /// The filter that separates the 5sing variants on the shared search type.
    /// </summary>
    private static string MusicSearchExtraParams(string source) => NormalizeMusicSource(source) switch { Source5SingOriginal => "&f=1", Source5SingCover => "&f=2", Source5SingAccompany => "&f=3", _ => "" };
    // Accepts legacy and localized search type names.
    private static string RawMusicSearchType(string searchType) => (searchType ?? "").Trim().ToLowerInvariant() switch { "track" or SearchTypeSong or "节目" or "单曲" or "歌曲" or "搜索节目" or "搜索单曲" or "搜索歌曲" => SearchTypeSong, "搜索歌手名" or "singer" or SearchTypeArtist or "歌手" or "搜索歌手" or "歌手名" => SearchTypeArtist, SearchTypeAlbum or "专辑" or "搜索专辑" => SearchTypeAlbum, "users" or "主播" or "用户" or SearchTypeUser or "搜索主播" or "搜索用户" => SearchTypeUser, "sheet" or "歌单" or "搜索歌单" or SearchTypePlaylist or "songlist" => SearchTypePlaylist, "搜索 mv" or "video" or SearchTypeMv or "视频" or "搜索mv" => SearchTypeMv, "歌曲 id" or "songid" or SearchTypeId or "歌曲id" or "song_id" => SearchTypeId, SearchTypeRadio or "听书/播客" or "听书与播客" or "播客" or "听书" or "搜索播客" or "podcast" or "audiobook" => SearchTypeRadio, _ => SearchTypeSong };
    /// <summary>
    /// Empty, null and unknown values all become SourceNetease.
    /// </summary>
    public static string NormalizeMusicSource(string source) => (source ?? "").Trim().ToLowerInvariant() switch { SourceQq => SourceQq, SourceKugou or "kugou" => SourceKugou, SourceKuwo => SourceKuwo, SourceXmla => SourceXmla, SourceMigu or "migu" => SourceMigu, SourceQianqian or "千千" or "qian" or "千千音乐" or "qianqian" => SourceQianqian, SourceQingting => SourceQingting, SourceQmkg or "全民k歌" or "全民 K 歌" => SourceQmkg, Source5SingOriginal or "5sing&f=1" => Source5SingOriginal, Source5SingCover or "5sing&f=2" => Source5SingCover, Source5SingAccompany or "5sing&f=3" => Source5SingAccompany, Source5Sing => Source5Sing, "qs" or "汽水" or "汽水音乐" or SourceQishui => SourceQishui, "lrts" or "懒人听书" or SourceLanren or "懒人听书（暂时下架）" => SourceLanren, "番茄有声" or SourceFanqie => SourceFanqie, "兔u" or "兔u广播剧" or "兔u有声" or SourceTuu => SourceTuu, SourceVbus or "声音巴士" => SourceVbus, "local" or "本地音乐" => "local", _ => SourceNetease };
    /// <summary>
    /// Every value NormalizeMusicSource produces is in SourceValues, so in practice this returns
    /// the normalized source.
    /// </summary>
    public static string NormalizeSelectableMusicSource(string source) { var s = NormalizeMusicSource(source); return SourceValues.Contains(s, StringComparer.Ordinal) ? s : SourceQq; }
    /// <summary>
    /// The source argument is ignored; only the type string is mapped.
    /// </summary>
    public static string NormalizeMusicSearchType(string source, string searchType) => RawMusicSearchType(searchType);
    /// <summary>
    /// A type the source does not offer becomes the first type in that source's list.
    /// </summary>
    public static string NormalizeSelectableMusicSearchType(string source, string searchType) { var t = NormalizeMusicSearchType(source, searchType); var valid = MusicSearchTypeValues(source); return valid.Contains(t, StringComparer.Ordinal) ? t : valid.FirstOrDefault() ?? SearchTypeSong; }
    /// <summary>
    /// Blank or unknown modes become sequence.
    /// </summary>
    public static string NormalizeMusicLoopMode(string mode) => (mode ?? "").Trim().ToLowerInvariant() switch { "list" or LoopModeList or "loop" or "列表循环" or "repeat_all" or "列表" or "列表循环(l)" => LoopModeList, "random" or "随机播放" or "随机循环" or "随机" or "shuffle" or "随机循环(s)" => LoopModeRandom, "single" or "单曲循环" or "repeat_one" or "单曲" or "单曲循环(d)" or "one" => LoopModeSingle, "single_stop" or "单曲播放" or "单曲停止" or "stop" or "once" or "单曲停止(d)" or "single-stop" or "single_stop_once" => LoopModeSingleStop, "reverse" or "倒序播放" or "倒序循环" or "倒序" or "倒序循环(d)" or "backward" or "backwards" => LoopModeReverse, "sequence" or LoopModeSequence or "顺序播放" or "顺序循环" or "正序循环" or "顺序" or "正序" or "forward" or "正序循环(z)" or "order" => LoopModeSequence, _ => LoopModeSequence };
    /// <summary>
    /// Blank or unknown preferences become default.
    /// </summary>
    public static string NormalizeBatchQualityPreference(string preference) => (preference ?? "").Trim().ToLowerInvariant() switch { "standard" or BatchQualityStandard or "标准" => BatchQualityStandard, "high" or "hq" or BatchQualityHigh or "高品质" => BatchQualityHigh, "lossless" or BatchQualityLossless or "sq" or "无损" or "flac" => BatchQualityLossless, "best" or "最高" or BatchQualityBest or "best_available" => BatchQualityBest, _ => BatchQualityDefault };
    /// <summary>
    /// Looks up the label by matching index in the parallel arrays.
    /// </summary>
    public static string BatchQualityPreferenceLabel(string preference) { var normalized = NormalizeBatchQualityPreference(preference); for (var i = 0; i < BatchQualityPreferenceValues.Length && i < BatchQualityPreferenceLabels.Length; i++) if (BatchQualityPreferenceValues[i] == normalized) return BatchQualityPreferenceLabels[i]; return "默认品质"; }
    public static MusicQuality SelectBatchMusicQuality(MusicSong? song, string preference)
    {
        if (song == null) return new MusicQuality("默认品质", "");
        // Uses the song's own qualities without probing the source again.
        return SelectBatchMusicQuality(song.Qualities, song.Url, preference);
    }

    /// <summary>
    /// Standard, high and lossless preferences return the first matching quality, or a placeholder
    /// with an empty URL and key "unavailable" so the caller can skip the song. "best" takes the
    /// highest MusicQualityRank, keeping the earlier entry on ties because OrderByDescending is
    /// stable. Default takes the first entry.
    /// </summary>
    public static MusicQuality SelectBatchMusicQuality(IReadOnlyList<MusicQuality>? qualities, string fallbackUrl, string preference)
    {
        // A null or empty list is replaced by one default quality on the fallback URL.
        var available = qualities is { Count: > 0 } ? qualities : new[] { new MusicQuality("默认品质", fallbackUrl ?? "") };
        var normalized = NormalizeBatchQualityPreference(preference);
        return normalized switch
        {
            BatchQualityStandard => available.FirstOrDefault(IsStandardBatchQuality) ?? new MusicQuality("标准", "", "unavailable"),
            BatchQualityHigh => available.FirstOrDefault(IsHighBatchQuality) ?? new MusicQuality("高品质", "", "unavailable"),
            BatchQualityLossless => available.FirstOrDefault(IsLosslessBatchQuality) ?? new MusicQuality("无损", "", "unavailable"),
            BatchQualityBest => available.OrderByDescending(MusicQualityRank).First(),
            _ => available.First()
        };
    }

    private static bool IsStandardBatchQuality(MusicQuality quality)
    {
        var text = BatchQualityText(quality);
        // All matchers search the lower-cased label, key and extension text, so both labels and
        // keys such as "qn0" count.
        return text.Contains("标准", StringComparison.Ordinal) || text.Contains(BatchQualityStandard, StringComparison.Ordinal) || text.Contains("normal", StringComparison.Ordinal) || text.Contains("qn0", StringComparison.Ordinal) || text == "hash";
    }
    private static bool IsHighBatchQuality(MusicQuality quality)
    {
        var text = BatchQualityText(quality);
        // For example, key "hash_320hash" or a label containing "320" matches.
        return text.Contains("高品质", StringComparison.Ordinal) || text.Contains("hq", StringComparison.Ordinal) || text.Contains("320", StringComparison.Ordinal) || text.Contains("qn1", StringComparison.Ordinal) || text.Contains("hash_320hash", StringComparison.Ordinal);
    }
    private static bool IsLosslessBatchQuality(MusicQuality quality)
    {
        var text = BatchQualityText(quality);
        // For example, the generic key "qn2" or the kg key "hash_sqhash" matches.
        return text.Contains("无损", StringComparison.Ordinal) || text.Contains(BatchQualityLossless, StringComparison.Ordinal) || text.Contains("qn2", StringComparison.Ordinal) || text.Contains("hash_sqhash", StringComparison.Ordinal);
    }
    /// <summary>
    /// Ranks from 5 for master down to 1 for standard, and 0 when nothing matches. For example,
    /// label "无损 25MB" with key "qn2" ranks 3, while any key containing "hash_highhash" ranks 4.
    /// </summary>
    private static int MusicQualityRank(MusicQuality quality)
    {
        var text = BatchQualityText(quality);
        if (text.Contains("母带", StringComparison.Ordinal) || text.Contains("master", StringComparison.Ordinal)) return 5;
        if (text.Contains("hifi", StringComparison.Ordinal) || text.Contains("hi-res", StringComparison.Ordinal) || text.Contains("全景声", StringComparison.Ordinal) || text.Contains("atmos", StringComparison.Ordinal) || text.Contains("hash_highhash", StringComparison.Ordinal)) return 4;
        if (IsLosslessBatchQuality(quality)) return 3;
        if (IsHighBatchQuality(quality)) return 2;
        if (IsStandardBatchQuality(quality)) return 1;
        return 0;
    }
    /// <summary>
    /// One lower-cased string, so each matcher can test every field at once.
    /// </summary>
    private static string BatchQualityText(MusicQuality quality)
        => $"{quality.Label} {quality.Key} {quality.ExpectedAudioExtension}".ToLowerInvariant();
    /// <summary>
    /// Trims, lower-cases and ensures a leading dot. "MP3" gives ".mp3", ".FLAC" gives ".flac", and
    /// blank gives "".
    /// </summary>
    private static string NormalizeDownloadQualityExtension(string? extension)
    {
        var value = (extension ?? "").Trim().ToLowerInvariant();
        return value.StartsWith(".", StringComparison.Ordinal) ? value : value.Length > 0 ? "." + value : "";
    }
    /// <summary>
    /// Lanren and Qianqian return their labels directly; other sources look up the parallel arrays,
    /// and an unmatched value falls back to the Netease label.
    /// </summary>
    public static string MusicSourceLabel(string source) { var normalized = NormalizeMusicSource(source); if (normalized == SourceLanren) return "懒人听书"; if (normalized == SourceQianqian) return "千千音乐"; for (var i = 0; i < SourceValues.Length && i < SourceLabels.Length; i++) if (SourceValues[i] == normalized) return SourceLabels[i]; return "网易云音乐"; }
    /// <summary>
    /// Long labels without a short form are cut to six characters.
    /// </summary>
    public static string MusicSourceShortLabel(string source) { var label = MusicSourceLabel(source); return label switch { "网易云音乐" => "网易云", "QQ音乐" => "QQ", "酷狗音乐" => "酷狗", "酷我音乐" => "酷我", "喜马拉雅" => "喜马", "咪咕音乐" => "咪咕", "千千音乐" => "千千", "全民K歌" => "全民K歌", "汽水音乐" => "汽水", "番茄有声" => "番茄", "兔u" => "兔u", _ => label.Length > 6 ? label[..6] : label }; }
    /// <summary>
    /// The search types each source offers, in display order. Sources not listed offer song search
    /// only.
    /// </summary>
    public static string[] MusicSearchTypeValues(string source) { var normalizedSource = NormalizeMusicSource(source); if (normalizedSource == SourceVbus) return new[] { SearchTypeSong, SearchTypeAlbum }; if (normalizedSource == SourceQianqian || normalizedSource is Source5Sing or Source5SingOriginal or Source5SingCover or Source5SingAccompany) return new[] { SearchTypeSong }; if (normalizedSource == SourceQmkg) return new[] { SearchTypeUser, SearchTypeSong }; if (normalizedSource == SourceNetease) return new[] { SearchTypeSong, SearchTypePlaylist, SearchTypeUser, SearchTypeId }; if (normalizedSource is SourceXmla or SourceQingting) return normalizedSource == SourceXmla ? new[] { SearchTypeSong, SearchTypeMv, SearchTypeAlbum, SearchTypeUser } : new[] { SearchTypeSong, SearchTypeAlbum }; if (normalizedSource is SourceQq) return new[] { SearchTypeSong, SearchTypeMv, SearchTypeArtist, SearchTypeAlbum, SearchTypePlaylist, SearchTypeUser, SearchTypeId }; if (normalizedSource is SourceKugou) return new[] { SearchTypeSong, SearchTypeMv, SearchTypeAlbum, SearchTypePlaylist, SearchTypeId }; if (normalizedSource is SourceKuwo or SourceMigu) return new[] { SearchTypeSong, SearchTypeMv, SearchTypeAlbum, SearchTypePlaylist }; if (normalizedSource == SourceQishui) return new[] { SearchTypeSong, SearchTypeAlbum, SearchTypePlaylist }; if (normalizedSource == SourceLanren) return new[] { SearchTypeRadio, SearchTypeAlbum }; if (normalizedSource is SourceFanqie or SourceTuu) return new[] { SearchTypeRadio }; return new[] { SearchTypeSong }; }
    /// <summary>
    /// SourceQmkg song searches, Lanren types and VBus song searches have their own labels; other
    /// types use the generic label.
    /// </summary>
    public static string MusicSearchTypeLabel(string source, string searchType) { var type = NormalizeMusicSearchType(source, searchType); return NormalizeMusicSource(source) == SourceQmkg && type == SearchTypeSong ? "伴奏" : NormalizeMusicSource(source) == SourceLanren ? type == SearchTypeAlbum ? "节目专辑" : "有声书" : NormalizeMusicSource(source) == SourceVbus && type == SearchTypeSong ? "节目" : MusicSearchTypeLabelFromValue(type); }
    public static string MusicSearchTypeLabelFromValue(string searchType) => RawMusicSearchType(searchType) switch { SearchTypeId => "歌曲 ID", SearchTypeArtist => "歌手", SearchTypeAlbum => "专辑", SearchTypeUser => "用户", SearchTypePlaylist => "歌单", SearchTypeMv => "MV", SearchTypeRadio => "听书与播客", _ => "单曲" };
    public static string MusicLoopModeLabel(string mode) => NormalizeMusicLoopMode(mode) switch { LoopModeList => "列表循环", LoopModeRandom => "随机播放", LoopModeSingle => "单曲循环", LoopModeSingleStop => "单曲播放", LoopModeReverse => "倒序播放", _ => "顺序播放" };
    /// <summary>
    /// Sources whose albums can be listed through MusicAlbumListQuery or VBusClient.
    /// </summary>
    public static bool SupportsMusicAlbumListSource(string source) => NormalizeMusicSource(source) switch { SourceNetease or SourceTuu or SourceQq or SourceKugou or SourceMigu or SourceKuwo or SourceQingting or SourceXmla or SourceVbus or SourceQishui or SourceFanqie or SourceLanren => true, _ => false };
    public static bool SupportsMusicIdSearchSource(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceNetease or SourceQq or SourceKugou; }
    /// <summary>
    /// Splits the input on ASCII commas, full-width commas and whitespace, drops duplicates and
    /// rejoins with commas. For example, "123，456 123" gives "123,456". Sources without an id
    /// pattern, more than 20 ids, or any id failing the pattern all give "".
    /// </summary>
    public static string NormalizeMusicSongIds(string input, string source)
    {
        var normalized = NormalizeMusicSource(source);
        var pattern = normalized == SourceNetease ? "^[0-9]{1,20}$" : normalized == SourceKugou ? "^[A-Fa-f0-9]{16,64}$" : normalized == SourceQq ? "^[A-Za-z0-9_-]{5,80}$" : "";
        if (pattern.Length == 0) return "";
        var ids = Regex.Split((input ?? "").Trim(), "[,，\\s]+").Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        return ids.Count <= 20 && !ids.Any(id => !Regex.IsMatch(id, pattern)) ? string.Join(",", ids) : "";
    }
    public static bool SupportsMusicUserSearchSource(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceNetease or SourceQq or SourceXmla or SourceQmkg; }
    /// <summary>
    /// Sources whose user rows list works directly through GetMusicUserSongsAsync.
    /// </summary>
    public static bool SupportsDirectMusicUserSongs(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceQmkg or SourceVbus; }
    public static bool SupportsMusicPlaylistSearchSource(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceNetease or SourceQq or SourceKugou or SourceKuwo or SourceMigu or SourceQishui; }
    public static bool SupportsMusicMvSearchSource(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceQq or SourceKugou or SourceKuwo or SourceXmla or SourceMigu; }
    public static bool SupportsMusicRadioSearchSource(string source) { var normalized = NormalizeMusicSource(source); return normalized is SourceFanqie or SourceTuu or SourceLanren; }
    public static bool SupportsMusicSongSearchSource(string source) => true;
    public static bool UsesMusicSearchProxy(string source, string searchType) => NormalizeMusicSource(source) != SourceVbus;
    /// <summary>
    /// Category names shown per source; each name selects a fixed entry in
    /// MusicPlatformCategoryEntries.
    /// </summary>
    public static string[] MusicPlatformCategoryLabels(string source)
    {
        var provider = NormalizeMusicSource(source);
        if (provider is SourceFanqie or SourceLanren || SupportsOfficialAudioCatalog(provider)) return new[] { "听书分类" };
        if (provider == SourceQishui) return new[] { "热歌", "华语", "流行", "网络歌曲", "经典", "睡前" };
        if (provider == SourceTuu) return new[] { "推荐" }; // The provider only has a recommendation list.
        if (provider is SourceNetease or SourceKugou or SourceKuwo or SourceMigu) return new[] { "华语", "流行", "经典", "DJ", "儿歌", "轻音乐" };
        if (provider == SourceQq) return new[] { "华语", "流行", "经典", "儿歌", "轻音乐" };
        return Array.Empty<string>();
    }
    public static IReadOnlyList<MusicSong> MusicPlatformPlaylistEntries(string source)
    {
        // Official catalog sources get a single recommendation folder and Lanren gets three browse
        // folders; other sources get fixed playlist entries.
        var provider = NormalizeMusicSource(source); if (SupportsOfficialAudioCatalog(provider)) return new[] { OfficialAudioFolder(provider, "oc_recommend", "官方推荐") };
        if (provider == SourceLanren) return new[] { LanrenFolder("lr_home", "精品推荐"), LanrenFolder("lr_programs", "节目推荐"), LanrenFolder("lr_anchors", "热门主播") };
        var list = new List<MusicSong>();
        if (provider == SourceNetease)
        {
            AddPlatformPlaylist(list, provider, "2829883282", "华语私人雷达", "网易云音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "8596628206", "华语流行 Hi-Res", "网易云音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "8875052202", "劲爆 DJ 热播", "网易云音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "5370463465", "热门儿歌大全", "网易云音乐", "平台推荐歌单");
        }
        else if (provider == SourceQq)
        {
            AddPlatformPlaylist(list, provider, "4265834987", "万能流行定律", "QQ音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "7279275468", "华语默写青春", "QQ音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "8445875577", "童年经典儿歌", "QQ音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "3849362943", "轻音乐舒压氧舱", "QQ音乐", "平台推荐歌单");
        }
        else if (provider == SourceKugou)
        {
            // Kugou entries carry an explicit list URL. Its "_playlist" type makes
            // MusicAlbumListQuery reuse it, setting only the limit, instead of rebuilding a query
            // from the id.
            AddPlatformPlaylist(list, provider, "6025092", "华语经典", "酷狗音乐", "平台推荐歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zcrdsraz3pz003&id=collection_3_671372005_130_0"));
            AddPlatformPlaylist(list, provider, "9180602", "年度华语流行 TOP100", "酷狗音乐", "平台推荐歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zj3706pzesz021&id=collection_3_1002717860_518_0"));
            AddPlatformPlaylist(list, provider, "8850911", "免会员带感 DJ", "酷狗音乐", "平台推荐歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3z9o6t36z13z092&id=collection_3_509004761_38_0"));
            AddPlatformPlaylist(list, provider, "585374", "热门儿歌", "酷狗音乐", "平台推荐歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zm42kcxz1kz0cf&id=collection_3_1161594453_55_0"));
        }
        else if (provider == SourceKuwo)
        {
            AddPlatformPlaylist(list, provider, "1082685104", "每日最新单曲推荐", "酷我音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "3690679141", "华语歌单", "酷我音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "3692189174", "流行歌单", "酷我音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "3658058270", "轻音乐助眠", "酷我音乐", "平台推荐歌单");
        }
        else if (provider == SourceMigu)
        {
            AddPlatformPlaylist(list, provider, "135423084", "华语乐坛经典", "咪咕音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "170668352", "当下超火抖音热歌", "咪咕音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "234168499", "老歌藏时光", "咪咕音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "173182704", "轻音舒压站", "咪咕音乐", "平台推荐歌单");
        }
        else if (provider == SourceQishui)
        {
            // 汽水 playlists are fixed provider lists without a known creator.
            AddPlatformPlaylist(list, provider, "7200303561195061287", "抖音爆款热歌", "汽水音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "7306662862905147427", "华语经典合集", "汽水音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "7525761870373208118", "网络歌曲回忆杀", "汽水音乐", "平台推荐歌单");
            AddPlatformPlaylist(list, provider, "7460801995709186085", "睡前放空纯音乐", "汽水音乐", "平台推荐歌单");
        }
        return list;
    }
    public static IReadOnlyList<MusicSong> MusicPlatformRankEntries(string source)
    {
        var provider = NormalizeMusicSource(source);
        // Lanren rankings are a browse folder; the other sources get fixed lists.
        if (provider == SourceLanren) return new[] { LanrenFolder("lr_ranks", "懒人听书排行榜") };
        var list = new List<MusicSong>();
        if (provider == SourceNetease)
        {
            AddPlatformPlaylist(list, provider, "3778678", "热歌榜", "网易云音乐", "官方排行榜");
            AddPlatformPlaylist(list, provider, "3779629", "新歌榜", "网易云音乐", "官方排行榜");
            AddPlatformPlaylist(list, provider, "19723756", "飙升榜", "网易云音乐", "官方排行榜");
            AddPlatformPlaylist(list, provider, "2884035", "原创榜", "网易云音乐", "官方排行榜");
        }
        else if (provider == SourceQq)
        {
            // These are QQ playlists rather than official charts, so they are labelled as hot playlists.
            AddPlatformPlaylist(list, provider, "7279275468", "QQ 华语热歌", "QQ音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "7520334743", "QQ 流行热歌", "QQ音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "7774205706", "QQ 经典金曲", "QQ音乐", "热门歌单");
        }
        else if (provider == SourceKugou)
        {
            AddPlatformPlaylist(list, provider, "9180602", "酷狗流行 TOP100", "酷狗音乐", "热门歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zj3706pzesz021&id=collection_3_1002717860_518_0"));
            AddPlatformPlaylist(list, provider, "8850911", "酷狗 DJ 热榜", "酷狗音乐", "热门歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3z9o6t36z13z092&id=collection_3_509004761_38_0"));
            AddPlatformPlaylist(list, provider, "585374", "酷狗儿歌热榜", "酷狗音乐", "热门歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zm42kcxz1kz0cf&id=collection_3_1161594453_55_0"));
        }
        else if (provider == SourceKuwo)
        {
            AddPlatformPlaylist(list, provider, "1082685104", "酷我每日新歌", "酷我音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "3692189174", "酷我流行热歌", "酷我音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "3575766446", "酷我 DJ 热榜", "酷我音乐", "热门歌单");
        }
        else if (provider == SourceMigu)
        {
            AddPlatformPlaylist(list, provider, "170668352", "咪咕流行热歌", "咪咕音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "135423084", "咪咕华语经典", "咪咕音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "224993389", "咪咕 DJ 热歌", "咪咕音乐", "热门歌单");
        }
        else if (provider == SourceQishui)
        {
            AddPlatformPlaylist(list, provider, "7200303561195061287", "汽水抖音爆款热歌", "汽水音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "7200303206223773734", "汽水流行热歌", "汽水音乐", "热门歌单");
            AddPlatformPlaylist(list, provider, "7306662862905147427", "汽水华语经典", "汽水音乐", "热门歌单");
        }
        else if (provider == SourceVbus)
        {
            // VBus program lists are entries whose ids VBusClient later decodes in
            // GetAlbumSongsAsync.
            AddVbusProgramList(list, "new", "最新节目", "按发布时间浏览最新节目");
            AddVbusProgramList(list, "hot", "热门节目", "浏览当前热门节目");
            AddVbusProgramList(list, "recommend", "推荐节目", "浏览平台推荐节目");
        }
        return list;
    }
    public static IReadOnlyList<MusicSong> MusicPlatformCategoryEntries(string source, string category)
    {
        // The category name is trimmed before matching; unknown names give an empty list.
        var provider = NormalizeMusicSource(source); var name = CleanText(category);
        var list = new List<MusicSong>();
        // This branch adds its entry for whichever provider is passed; MusicPlatformCategoryLabels
        // offers this name for SourceQishui only.
        if (name == "热歌") AddPlatformPlaylist(list, provider, "7200303561195061287", "热歌推荐", "汽水音乐", "分类歌单");
        else if (name == "华语")
        {
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "2829883282", "华语歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQq) AddPlatformPlaylist(list, provider, "7279275468", "华语歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "6025092", "华语歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zcrdsraz3pz003&id=collection_3_671372005_130_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3690679141", "华语歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "135423084", "华语歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQishui) AddPlatformPlaylist(list, provider, "7306662862905147427", "华语歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "流行")
        {
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "8596628206", "流行歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQq) AddPlatformPlaylist(list, provider, "7520334743", "流行歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "9180602", "流行歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zj3706pzesz021&id=collection_3_1002717860_518_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3692189174", "流行歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "170668352", "流行歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQishui) AddPlatformPlaylist(list, provider, "7200303206223773734", "流行歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "经典")
        {
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "17461074468", "经典歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQq) AddPlatformPlaylist(list, provider, "7774205706", "经典歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "8851337", "经典歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3z9o6sq0zxz034&id=collection_3_509004335_33_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3690453083", "经典歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "234168499", "经典歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQishui) AddPlatformPlaylist(list, provider, "7237033269484666939", "经典歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "DJ")
        {
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "8875052202", "DJ 歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "8850911", "DJ 歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3z9o6t36z13z092&id=collection_3_509004761_38_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3575766446", "DJ 歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "224993389", "DJ 歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "儿歌")
        {
            // Use the dedicated song-list pages for this category.
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "5370463465", "儿歌歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQq) AddPlatformPlaylist(list, provider, "8445875577", "儿歌歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "585374", "儿歌歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zm42kcxz1kz0cf&id=collection_3_1161594453_55_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3651455616", "儿歌歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "234444376", "儿歌歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "轻音乐")
        {
            if (provider == SourceNetease) AddPlatformPlaylist(list, provider, "2392709157", "轻音乐歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceQq) AddPlatformPlaylist(list, provider, "3849362943", "轻音乐歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceKugou) AddPlatformPlaylist(list, provider, "4172964", "轻音乐歌单", MusicSourceLabel(provider), "分类歌单", MusicApiUrl("limit=9999&type=kg_playlist&egid=gcid_3zfa6xvozxhz035&id=collection_3_803133159_1172_0"));
            else if (provider == SourceKuwo) AddPlatformPlaylist(list, provider, "3658058270", "轻音乐歌单", MusicSourceLabel(provider), "分类歌单");
            else if (provider == SourceMigu) AddPlatformPlaylist(list, provider, "173182704", "轻音乐歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "网络歌曲")
        {
            if (provider == SourceQishui) AddPlatformPlaylist(list, provider, "7525761870373208118", "网络歌曲歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "睡前")
        {
            if (provider == SourceQishui) AddPlatformPlaylist(list, provider, "7460801995709186085", "睡前歌单", MusicSourceLabel(provider), "分类歌单");
        }
        else if (name == "推荐" && provider == SourceTuu) list.Add(new MusicSong { Source = provider, ResultType = SearchTypeAlbum, Playable = false, Name = "兔u推荐专辑", Singer = MusicSourceLabel(provider), Album = "兔u推荐", Id = "recommend", Mid = "recommend", Url = MusicApiUrl("type=tuu_recommend&page=1") });
        return list;
    }
    /// <summary>
    /// Playlists are not playable, and the id is stored as both Id and Mid. An empty URL stays
    /// empty, so MusicAlbumListQuery builds the request from the id.
    /// </summary>
    private static void AddPlatformPlaylist(List<MusicSong> entries, string source, string id, string name, string singer, string desc, string url = "") => entries.Add(new MusicSong { Source = NormalizeMusicSource(source), ResultType = SearchTypePlaylist, Playable = false, Name = CleanText(name, "歌单"), Singer = CleanText(singer, MusicSourceLabel(source)), Album = CleanText(desc, ""), Id = CleanText(id, ""), Mid = CleanText(id, ""), Url = CleanText(url, "") });
    private static void AddVbusProgramList(List<MusicSong> entries, string listType, string name, string description)
    {
        // An empty entry id from VBusClient means the list type is not known to it, and no entry
        // is added.
        var id = VBusClient.ProgramListEntryId(listType);
        if (id.Length == 0) return;
        entries.Add(new MusicSong { Source = SourceVbus, ResultType = SearchTypeAlbum, Playable = false, Name = CleanText(name, "节目列表"), Singer = "", Album = CleanText(description, ""), Id = id, AlbumId = id });
    }
    public static bool IsMusicAlbumResult(MusicSong song) => song != null && NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypeAlbum;
    public static bool IsMusicPlaylistResult(MusicSong song) => song != null && NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypePlaylist;
    public static bool IsMusicMvResult(MusicSong song) => song != null && NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypeMv;
    public static bool IsMusicRadioResult(MusicSong song) => song != null && NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypeRadio;
    /// <summary>
    /// True for rows whose result type maps to user.
    /// </summary>
    public static bool IsMusicUserResult(MusicSong song) => song != null && (RawMusicSearchType(song.ResultType) == SearchTypeUser && SupportsDirectMusicUserSongs(song.Source) || NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypeUser);
    /// <summary>
    /// A playable song needs the song result type, the Playable flag and a non-blank playback URL.
    /// </summary>
    public static bool IsPlayableMusicResult(MusicSong song) => song != null && NormalizeMusicSearchType(song.Source, song.ResultType) == SearchTypeSong && song.Playable && !string.IsNullOrWhiteSpace(MusicPlaybackUrl(song));
    /// <summary>
    /// Uses the trimmed name, or the singer when the name is blank.
    /// </summary>
    public static string MusicUserSearchKeyword(MusicSong song) { if (song == null) return ""; var text = CleanText(song.Name); if (text.Length == 0) text = CleanText(song.Singer); return text; }
    /// <summary>
    /// Returns the collection to download for a row: the row itself when it is an openable
    /// collection, or a new album row built from a song's album ids. It returns null when nothing
    /// applies.
    /// </summary>
    public static MusicSong? DownloadCollectionFor(MusicSong song)
    {
        // Official folders and Lanren browse folders are not downloadable collections.
        if (song == null || IsOfficialAudioDirectory(song) || song.Source == SourceLanren && song.Id.StartsWith("lr_", StringComparison.Ordinal)) return null;
        if (IsMusicAlbumResult(song) || IsMusicPlaylistResult(song) || IsMusicRadioResult(song)) return CanOpenMusicAlbum(song) ? song : null;
        // A single song yields its album only when the source lists albums and the song has an
        // album id or mid.
        if (!IsPlayableMusicResult(song) || !SupportsMusicAlbumListSource(song.Source) || (string.IsNullOrWhiteSpace(song.AlbumId) && string.IsNullOrWhiteSpace(song.AlbumMid))) return null;
        // A missing album name becomes a generic album title; Id and Mid come from the song's
        // album ids.
        var album = string.IsNullOrWhiteSpace(song.Album) ? "专辑" : song.Album; return new MusicSong { Source = song.Source, ResultType = SearchTypeAlbum, Id = song.AlbumId, Mid = song.AlbumMid, Name = album, Album = album, Singer = song.Singer };
    }
    public static bool CanOpenMusicAlbum(MusicSong song)
    {
        if (song == null) return false;
        // Drill-in collections need only an id.
        if (song.DetailKind.Length > 0) return song.Id.Length > 0;
        // Playlist and radio entries are checked against their own source capabilities.
        return (IsMusicRadioResult(song) ? SupportsMusicRadioCollection(song) : IsMusicPlaylistResult(song) ? SupportsMusicPlaylistSearchSource(song.Source) : SupportsMusicAlbumListSource(song.Source))
            && (IsMusicAlbumResult(song) || IsMusicPlaylistResult(song) || IsMusicRadioResult(song) || !string.IsNullOrWhiteSpace(song.AlbumId) || !string.IsNullOrWhiteSpace(song.AlbumMid));
    }
    public static int AudiobookDownloadOrder(MusicSong song)
    {
        // Audiobook episodes are numbered by the title's chapter marker, else by the album order field.
        if (!IsAuditedAudiobookSource(song.Source)) return 0;
        // Episodes are numbered from a chapter marker in the title, then from AlbumOrder; other
        // sources return 0.
        var titleOrder = ExtractMusicTitleOrder(song.Name); return titleOrder > 0 ? titleOrder : Math.Max(0, song.AlbumOrder);
    }
    public static string MusicDownloadFileBase(MusicSong song)
    {
        // Audiobook episodes get a six-digit prefix so files sort in order. Order 7 gives "000007
        // Name - Singer"; an order of 0 gives just the title.
        var order = AudiobookDownloadOrder(song); var title = MusicSongTitle(song); return order > 0 ? order.ToString("D6", System.Globalization.CultureInfo.InvariantCulture) + " " + title : title;
    }
    /// <summary>
    /// The title is "Name - Singer" when a singer exists; a blank name falls back to a fixed
    /// default.
    /// </summary>
    public static string MusicSongTitle(MusicSong song) { if (song == null) return "好听"; var name = CleanText(song.Name, "好听"); var singer = CleanText(song.Singer); return singer.Length > 0 ? name + " - " + singer : name; }
    public static string FormatMusicSongRow(MusicSong song)
    {
        // Each kind gets its own lines. Owners are shown only when they differ from the name.
        var resultType = NormalizeMusicSearchType(song.Source, song.ResultType);
        var lines = new List<string>();
        if (resultType == SearchTypeAlbum) { lines.Add(CleanText(song.Name, "未知专辑")); var singer = CleanText(song.Singer); if (singer.Length > 0 && singer != song.Name) lines.Add(singer); }
        else if (resultType == SearchTypeArtist) lines.Add(CleanText(song.Name, "未知歌手"));
        else if (resultType == SearchTypeUser) lines.Add(CleanText(song.Name, "未知用户"));
        else if (resultType == SearchTypePlaylist) { lines.Add(CleanText(song.Name, "未知歌单")); var owner = CleanText(song.Singer); if (owner.Length > 0 && owner != song.Name) lines.Add(owner); var desc = CleanText(song.Album); if (desc.Length > 0) lines.Add(desc); }
        else if (resultType == SearchTypeRadio) { lines.Add(CleanText(song.Name, "未知播客")); var owner = CleanText(song.Singer); if (owner.Length > 0 && owner != song.Name) lines.Add(owner); var desc = CleanText(song.Album); if (desc.Length > 0) lines.Add(desc); }
        else if (resultType == SearchTypeMv) { lines.Add(CleanText(song.Name, "未知 MV")); var singer = CleanText(song.Singer); if (singer.Length > 0) lines.Add(singer); }
        else { lines.Add(CleanText(song.Name, "未知歌曲")); var singer = CleanText(song.Singer); if (singer.Length > 0) lines.Add(singer); var album = CleanText(song.Album); if (album.Length > 0) lines.Add("专辑：" + album); }
        return string.Join(Environment.NewLine, lines);
    }
    /// <summary>
    /// Negative values show as 0:00. For example, 125 seconds gives "2:05".
    /// </summary>
    public static string FormatMusicDuration(int seconds) { var safe = Math.Max(0, seconds); return (safe / 60).ToString("0") + ":" + (safe % 60).ToString("00"); }
    /// <summary>
    /// Music API URLs are reduced to the relative ApiPath form carrying only their query. Other
    /// text is trimmed and returned unchanged.
    /// </summary>
    public static string AppendMusicKey(string url) { var text = (url ?? "").Trim(); return IsMusicApiUrl(text) ? MusicApiUrl(text) : text; }
    /// <summary>
    /// "type=kg_url&amp;hash=x" gives "/v2/music/api/?type=kg_url&amp;hash=x", and an empty query
    /// gives the bare path.
    /// </summary>
    public static string MusicApiUrl(string query) { var q = MusicApiQuery(query); return ApiPath + (q.Length == 0 ? "" : "?" + q.TrimStart('?')); }
    /// <summary>
    /// For an absolute http(s) URL the query is taken from it. Otherwise it is the text after the
    /// first "?", or the whole text when there is no "?".
    /// </summary>
    private static string MusicApiQuery(string queryOrUrl) { var text = (queryOrUrl ?? "").Trim(); if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) return uri.Query.TrimStart('?'); var q = text.IndexOf('?'); return q < 0 ? text.TrimStart('?') : text[(q + 1)..].TrimStart('?'); }
    /// <summary>
    /// Lists the URLs to try, in order, without duplicates. Ximalaya play URLs step down through qn
    /// values, and others add f and qn variants.
    /// </summary>
    public static IReadOnlyList<string> MusicResolveAttempts(string url, bool keepQuality = false)
    {
        var playUrl = AppendMusicKey((url ?? "").Trim());
        var attempts = new List<string>();
        if (playUrl.Length == 0) return attempts;
        if (IsXimalayaMusicPlayUrl(playUrl)) AppendXimalayaMusicResolveAttempts(attempts, playUrl);
        else AppendDefaultMusicResolveAttempts(attempts, playUrl);
        // A user-selected quality is kept; other qualities are not tried as fallbacks.
        if (keepQuality && HasQueryParam(playUrl, "qn"))
        {
            // Keeps only attempts with the same qn as the request; the request itself is kept if
            // nothing else survives.
            attempts.RemoveAll(attempt => QueryParamValue(attempt, "qn") != QueryParamValue(playUrl, "qn"));
            if (attempts.Count == 0) AddUnique(attempts, playUrl);
        }
        return attempts;
    }
    /// <summary>
    /// A URL with neither f nor qn gives four attempts: itself, then f=1, qn=0 and qn=1 added.
    /// </summary>
    private static void AppendDefaultMusicResolveAttempts(List<string> attempts, string playUrl)
    {
        AddUnique(attempts, playUrl);
        if (!HasQueryParam(playUrl, "f")) AddUnique(attempts, AppendQueryParam(playUrl, "f", "1"));
        if (!HasQueryParam(playUrl, "qn")) { AddUnique(attempts, AppendQueryParam(playUrl, "qn", "0")); AddUnique(attempts, AppendQueryParam(playUrl, "qn", "1")); }
    }
    /// <summary>
    /// A qn of 2 or more tries qn 1, then 0, without the original. A qn of 1 tries itself then 0, a
    /// qn of 0 tries itself, and an unreadable qn tries itself, then 1, then 0. Every case ends
    /// with the URL stripped of qn, and a URL without qn tries 1, 0 and the bare URL.
    /// </summary>
    private static void AppendXimalayaMusicResolveAttempts(List<string> attempts, string playUrl)
    {
        var originalQn = QueryParamValue(playUrl, "qn"); var urlWithoutQn = RemoveQueryParam(playUrl, "qn");
        if (originalQn.Length > 0)
        {
            var qualityIndex = SafeMusicQualityIndex(originalQn);
            if (qualityIndex is >= 2) { AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "1")); AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "0")); }
            else if (qualityIndex == 1) { AddUnique(attempts, playUrl); AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "0")); }
            else if (qualityIndex == 0) AddUnique(attempts, playUrl);
            else { AddUnique(attempts, playUrl); AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "1")); AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "0")); }
            // Finally try without an explicit qn.
            AddUnique(attempts, urlWithoutQn);
        }
        else { AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "1")); AddUnique(attempts, ReplaceQueryParam(urlWithoutQn, "qn", "0")); AddUnique(attempts, urlWithoutQn); }
    }
    /// <summary>
    /// Reads the first run of one to three digits, so "qn12" gives 12. No digits give -1.
    /// </summary>
    private static int SafeMusicQualityIndex(string text) { var match = Regex.Match(text ?? "", "\\d{1,3}"); return match.Success && int.TryParse(match.Value, out var value) ? value : -1; }


    /// <summary>
    /// Only these URL types map their qn to a file type; others get "".
    /// </summary>
    public static string ExpectedAudioExtensionForPlaybackUrl(string url)
    {
        // Only these music services carry the requested qn in their file format.
        var type = QueryParamValue(url, "type"); if (type is not ("kg_url" or "wyy_url" or "qq_url" or "kw_url" or "mg_url" or "qian_url")) return "";
        return ExpectedAudioExtensionForQualityKey(QueryParamValue(url, "qn"), "");
    }
    /// <summary>
    /// Names are URL-decoded and compared without case. A malformed query yields false.
    /// </summary>
    private static bool HasQueryParam(string url, string key)
    {
        try
        {
            foreach (var part in MusicApiQuery(url).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('='); var name = WebUtility.UrlDecode(idx >= 0 ? part[..idx] : part);
                if (name.Equals(key, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Collects object rows from the reply, maps each through ParseMusicSong and drops duplicates.
    /// Replies starting with "not." or "params", empty replies and unparsable JSON give an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<MusicSong> ParseMusicSongs(string text, string source, string searchType = SearchTypeSong)
    {
        var results = new List<MusicSong>(); var clean = CleanMusicJsonText(text);
        if (clean.Length == 0 || clean.StartsWith("not.", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("params", StringComparison.OrdinalIgnoreCase)) return results;
        var items = new List<JsonElement>();
        try { using var doc = JsonDocument.Parse(clean); CollectMusicItems(doc.RootElement, items, 0); } catch { return results; }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var providerSource = NormalizeMusicSource(source); var requestedSearchType = NormalizeMusicSearchType(providerSource, searchType);
        foreach (var item in items)
        {
            var song = ParseMusicSong(item, providerSource, requestedSearchType);
            // Rows without a name, and playable rows without a URL, are dropped.
            if (song.Name.Length == 0 || song.Playable && song.Url.Length == 0) continue;
            // Duplicates are found by source, type, ids, URL and name together, compared without
            // case.
            var key = song.Source + "|" + song.ResultType + "|" + song.Id + "|" + song.Mid + "|" + song.Url + "|" + song.Name;
            if (seen.Add(key)) results.Add(song);
        }
        return results;
    }
    public static IReadOnlyList<MusicSong> ParseMusicAlbumSongs(string text, string source)
    {
        // MusicAlbumResponse.Unwrap runs before the rows are collected.
        text = MusicAlbumResponse.Unwrap(text);
        var parsed = ParseMusicSongs(text, source, SearchTypeSong).ToList();
        // 懒人听书与官方目录可能混有不可播放的文件夹，只有全部可播放时才排序。
        if (NormalizeMusicSource(source) != SourceLanren && !SupportsOfficialAudioCatalog(source) || parsed.All(s => s.Playable)) SortMusicAlbumSongs(parsed);
        return parsed;
    }
    /// <summary>
    /// Reorders tracks only when every row gets a distinct positive order; a missing order or a
    /// duplicate leaves the reply's own order untouched.
    /// </summary>
    private static void SortMusicAlbumSongs(List<MusicSong> songs)
    {
        if (songs.Count < 2) return;
        // Detect whether explicit album orders are zero-based or one-based.
        int zeroBasedExplicit = 0, oneBasedExplicit = 0;
        for (var i = 0; i < songs.Count; i++)
        {
            // Title chapter markers take precedence over album order fields.
            if (ExtractMusicTitleOrder(songs[i].Name) > 0) continue;
            // Counts rows whose explicit order equals their zero-based or one-based position.
            if (songs[i].AlbumOrder > 0) { if (songs[i].AlbumOrder == i) zeroBasedExplicit++; if (songs[i].AlbumOrder == i + 1) oneBasedExplicit++; }
        }
        // For example, if rows 1, 2 and 3 carry orders 1, 2 and 3 while row 0 has none, the orders
        // look zero-based. The offset of 1 shifts them to 2, 3 and 4, and row 0 gets position 1.
        var offset = zeroBasedExplicit >= 2 && zeroBasedExplicit > oneBasedExplicit ? 1 : 0;
        var keys = songs.Select((song, index) =>
        {
            var titleOrder = ExtractMusicTitleOrder(song.Name);
            if (titleOrder > 0) return titleOrder;
            if (song.AlbumOrder > 0) return song.AlbumOrder + offset;
            // Without an offset, a row with no order gets 0 and stops the sort below.
            return offset > 0 ? index + 1 : 0;
        }).ToList();
        var resolved = songs.Select((song, index) => (Song: song, Row: index, Order: keys[index])).ToList();
        var used = new HashSet<int>();
        foreach (var item in resolved)
        {
            if (item.Order <= 0)
            {
                // A title's embedded “全N集/章/...” is metadata, not a track ordinal.
                if (Regex.IsMatch(item.Song.Name, "(?i).*(?:有声|全|共|完结)[^\\d]{0,8}\\d{2,6}\\s*(?:集|章|期).*")) continue;
                // A row with no order and no total-count title leaves the original order in place.
                return;
            }
            // Two rows with the same order leave the original order in place.
            if (!used.Add(item.Order)) return;
        }
        // Rows are sorted by order; rows skipped above for their total-count title go last, in
        // their original order.
        songs.Clear(); songs.AddRange(resolved.OrderBy(row => row.Order > 0 ? row.Order : int.MaxValue).ThenBy(row => row.Row).Select(row => row.Song));
    }
    /// <summary>
    /// Returns plain lyric lines with LRC timestamps and tag lines removed. Error replies give "".
    /// </summary>
    public static string ParseMusicLyrics(string text)
    {
        var clean = CleanMusicJsonText(text); if (clean.Length == 0 || clean.StartsWith("not", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("params", StringComparison.OrdinalIgnoreCase)) return "";
        var lyric = clean;
        // A JSON object is searched for the lyric text, then for a message. If parsing fails, the
        // raw text is used.
        if (clean.StartsWith('{')) { try { using var doc = JsonDocument.Parse(clean); lyric = FirstNonEmpty(doc.RootElement, "lyric", "lrc", "data", "text", "content"); if (lyric.Length == 0) lyric = FirstNonEmpty(doc.RootElement, "msg", "message"); } catch { lyric = clean; } }
        // Literal backslash-n sequences from escaped JSON become real newlines, as do CR LF pairs
        // and lone CRs.
        lyric = lyric.Replace("\\r\\n", "\n", StringComparison.Ordinal).Replace("\\n", "\n", StringComparison.Ordinal).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        // Removes leading timestamps such as "[01:23.45]".
        lyric = Regex.Replace(lyric, @"(?m)^\s*\[[0-9]{1,2}:[0-9]{2}(?:\.[0-9]{1,3})?\]\s*", "");
        // Removes tag lines such as "[ar:Name]".
        lyric = Regex.Replace(lyric, @"(?m)^\s*\[[a-zA-Z]+:[^\]]*\]\s*", "");
        var rows = new List<string>(); foreach (var row in lyric.Split('\n')) { var value = row.Trim(); if (value.Length > 0) rows.Add(value); }
        return string.Join(Environment.NewLine, rows).Trim();
    }
    /// <summary>
    /// Builds a search query without the API path. Lanren, Fanqie and Tuu have their own forms; the
    /// rest use type, any variant filter, name or id, page and limit.
    /// </summary>
    public static string MusicSearchQuery(string source, string keyword, string searchType, int page = 1, int limit = 0)
    {
        var providerSource = NormalizeMusicSource(source); var type = NormalizeMusicSearchType(providerSource, searchType);
        if (providerSource == SourceLanren) return "type=lanren_search&key=" + Utils.UrlEncode(keyword ?? "") + "&search_type=" + Utils.UrlEncode(type) + "&page=" + Math.Max(1, page) + (limit > 0 ? "&limit=" + Math.Max(1, limit) : "");
        // Fanqie pages by offset: page 3 with limit 0 uses the default size and gives offset 60.
        if (providerSource == SourceFanqie) return "type=fanqie_search&key=" + Utils.UrlEncode(keyword ?? "") + "&tab_type=2&offset=" + Math.Max(0, (Math.Max(1, page) - 1) * Math.Max(1, limit > 0 ? limit : SearchPageSize));
        if (providerSource == SourceTuu) return "type=tuu_search&key=" + Utils.UrlEncode(keyword ?? "") + "&page=" + Math.Max(1, page) + (limit > 0 ? "&limit=" + Math.Max(1, limit) : "");
        var builder = new StringBuilder();
        builder.Append("type=").Append(Utils.UrlEncode(MusicSearchApiType(providerSource, type)));
        var extra = MusicSearchExtraParams(providerSource);
        if (extra.Length > 0) builder.Append(extra);
        // ID searches send the normalised id list, which is "" when any id is invalid.
        builder.Append(type == SearchTypeId ? "&id=" : "&name=").Append(Utils.UrlEncode(type == SearchTypeId ? NormalizeMusicSongIds(keyword, providerSource) : keyword ?? ""));
        // The page is sent only when positive; the limit only when positive.
        if (page > 0) builder.Append("&page=").Append(Math.Max(1, page));
        if (limit > 0) builder.Append("&limit=").Append(Math.Max(1, limit));
        return builder.ToString();
    }
    /// <summary>
    /// Detected by the fixed id or by a stored recommend URL.
    /// </summary>
    public static bool IsTuuRecommendation(MusicSong? album) => album != null && NormalizeMusicSource(album.Source) == SourceTuu && (album.Id == "recommend" || (album.Url ?? "").Contains("type=tuu_recommend", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Builds the request for a collection's track list. A stored list URL is reused with its page
    /// and limit updated; otherwise the query is built from the ids by source and type. It returns
    /// "" when no request can be formed.
    /// </summary>
    public static string MusicAlbumListQuery(MusicSong album, int page = 1, int limit = 0)
    {
        if (album == null) return "";
        if (IsTuuRecommendation(album)) return "type=tuu_recommend&page=" + Math.Max(1, page);
        // A stored music API URL is normalised so query values can be replaced.
        var source = NormalizeMusicSource(album.Source); var urlText = (album.Url ?? "").Trim(); if (IsMusicApiUrl(urlText)) urlText = MusicApiUrl(urlText);
        // List URLs get the requested page. A positive limit is set, and a limit of 0 or less
        // removes the limit entirely.
        if (IsMusicApiUrl(urlText) && IsMusicAlbumListApiUrl(urlText)) return limit <= 0 ? RemoveQueryParam(ReplaceQueryParam(urlText, "page", Math.Max(1, page).ToString()), "limit") : ReplaceQueryParam(ReplaceQueryParam(urlText, "page", Math.Max(1, page).ToString()), "limit", Math.Max(1, limit).ToString());
        if (IsMusicApiUrl(urlText) && IsMusicPlaylistApiUrl(urlText)) return limit <= 0 ? urlText : ReplaceQueryParam(urlText, "limit", Math.Max(1, limit).ToString());
        if (IsMusicApiUrl(urlText) && IsMusicRadioListApiUrl(urlText)) return limit <= 0 ? urlText : ReplaceQueryParam(urlText, "limit", Math.Max(1, limit).ToString());
        // Id falls back to Mid and Mid falls back to Id, and both fall back to ids in the stored
        // URL.
        var id = FirstNonEmpty(album.Id, album.Mid); var mid = FirstNonEmpty(album.Mid, album.Id);
        if (id.Length == 0) id = FirstNonEmpty(QueryParamValue(urlText, SearchTypeId), QueryParamValue(urlText, "album_id"));
        if (mid.Length == 0) mid = FirstNonEmpty(QueryParamValue(urlText, "mid"), QueryParamValue(urlText, "album_mid"), QueryParamValue(urlText, SearchTypeId));
        if (id.Length == 0 && mid.Length == 0) return "";
        if (NormalizeMusicSearchType(source, album.ResultType) == SearchTypePlaylist)
        {
            if (!SupportsMusicPlaylistSearchSource(source)) return "";
            // For example, SourceQq gives "type=qq_playlist&id=…". Kugou asks for up to 9999 rows
            // in one reply.
            return "type=" + Utils.UrlEncode(MusicSearchBaseApiType(source) + "_playlist") + "&id=" + Utils.UrlEncode(id.Length > 0 ? id : mid) + (source == SourceKugou ? "&limit=9999" : "");
        }
        // Browse folders whose ids start with "lr_" use the browse type; works use the album list
        // type.
        if (source == SourceLanren) return "type=" + (id.StartsWith("lr_", StringComparison.Ordinal) ? "lanren_browse" : "lanren_album_list") + "&id=" + Utils.UrlEncode(id.Length > 0 ? id : mid) + "&page=" + Math.Max(1, page) + (limit <= 0 ? "" : "&limit=" + Math.Max(1, limit));
        if (source == SourceFanqie) return "type=fanqie_book&id=" + Utils.UrlEncode(id.Length > 0 ? id : mid) + "&page=" + Math.Max(1, page) + (limit <= 0 ? "" : "&limit=" + Math.Max(1, limit));
        if (source == SourceTuu) return "type=tuu_album_list&id=" + Utils.UrlEncode(id.Length > 0 ? id : mid) + "&page=" + Math.Max(1, page) + (limit <= 0 ? "" : "&limit=" + Math.Max(1, limit));
        if (!IsAuditedAudiobookSource(source) && NormalizeMusicSearchType(source, album.ResultType) == SearchTypeRadio)
        {
            if (!SupportsMusicRadioSearchSource(source)) return "";
            return "type=" + Utils.UrlEncode(MusicSearchBaseApiType(source) + "_radio_list") + "&id=" + Utils.UrlEncode(id.Length > 0 ? id : mid) + (limit <= 0 ? "" : "&limit=" + Math.Max(1, limit));
        }
        if (!SupportsMusicAlbumListSource(source)) return "";
        var safePage = Math.Max(1, page); var limitText = limit <= 0 ? "" : "&limit=" + Math.Max(1, limit);
        // Netease sends no page, and its callers slice the whole reply into pages. SourceQq is
        // keyed by mid; the others by id.
        return source switch
        {
            SourceNetease => "type=wyy_album_info&id=" + Utils.UrlEncode(id),
            SourceQq => "type=qq_album_list&mid=" + Utils.UrlEncode(mid) + "&page=" + safePage + limitText,
            SourceKugou => "type=kg_album_list&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText,
            SourceKuwo => "type=kw_album_list&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText,
            SourceXmla => "type=xmla_album_list&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText,
            SourceMigu => "type=mg_album_list&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText,
            SourceQishui => "type=qishui_album_list&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText,
            _ => "type=" + Utils.UrlEncode(MusicSearchBaseApiType(source) + "_album_list") + "&id=" + Utils.UrlEncode(id) + "&page=" + safePage + limitText
        };
    }
    /// <summary>
    /// Judges whether a reply is an error. JSON objects are checked for error flags, arrays are
    /// never errors, and JSON that does not parse is an error. Other text is checked for HTML and
    /// error markers.
    /// </summary>
    public static bool LooksLikeMusicApiFailure(string text)
    {
        // The text is lower-cased before parsing, so every key and value below is compared in
        // lower case.
        var lowered = CleanMusicJsonText(text).ToLowerInvariant();
        if (lowered.StartsWith("{") || lowered.StartsWith("["))
        {
            try
            {
                using var doc = JsonDocument.Parse(lowered); var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array) return false;
                if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) return true;
                // A code of 400 or more, given as a number or a numeric string, marks an error.
                if (root.TryGetProperty("code", out var code) && int.TryParse(code.ToString(), out var codeNumber) && codeNumber >= 400) return true;
                // Any error value other than null, empty, "false" or "0" marks an error.
                if (root.TryGetProperty("error", out var error) && error.ValueKind != JsonValueKind.Null && error.ToString() is { } e && e.Length > 0 && e != "false" && e != "0") return true;
                // Status words in msg, message or status mark an error only when they are the
                // whole string.
                foreach (var name in new[] { "msg", "message", "status" }) if (root.TryGetProperty(name, out var part) && part.ValueKind == JsonValueKind.String && part.GetString() is { } value && (value == "locked" || value == "error" || value == "failed" || value == "not" || value == "unknown source")) return true;
                return false;
            }
            catch (JsonException) { return true; }
        }
        // Empty text, HTML fragments, runtime warnings and "not." markers all count as failures,
        // even within longer text.
        return lowered.Length == 0 || lowered.StartsWith("<br", StringComparison.Ordinal) || lowered.Contains("<html", StringComparison.Ordinal) || lowered.Contains("fatal error", StringComparison.Ordinal) || lowered.Contains("warning", StringComparison.Ordinal) || lowered.Contains("notice", StringComparison.Ordinal) || lowered.Equals("not", StringComparison.Ordinal) || lowered.Contains("empty data", StringComparison.Ordinal) || lowered.Contains("unknown source", StringComparison.Ordinal) || lowered.Contains("not.未知源", StringComparison.Ordinal) || lowered.Contains("not.", StringComparison.Ordinal);
    }
    /// <summary>
    /// Turns a failed reply into a message for the user. A message taken from the reply wins;
    /// otherwise fixed messages are chosen by pattern, or the raw text is returned when it is
    /// short.
    /// </summary>
    public static string MusicApiUserErrorMessage(string text)
    {
        var clean = CleanMusicJsonText(text);
        var message = ExtractMusicErrorMessage(clean);
        if (message.Length > 0 && message != "未知源") return message;
        var lowered = clean.ToLowerInvariant();
        if (clean.Length == 0) return "来源暂时没有返回内容，请稍后再试。";
        if (lowered.Equals("not", StringComparison.Ordinal) || lowered.Contains("empty data", StringComparison.Ordinal)) return "这首内容当前没有可用播放地址，请换一首。";
        if (message == "未知源" || lowered.Contains("unknown source", StringComparison.Ordinal)) return "当前来源暂时不支持这个搜索。";
        if (lowered.Contains("<br", StringComparison.Ordinal) || lowered.Contains("<html", StringComparison.Ordinal) || lowered.Contains("fatal error", StringComparison.Ordinal) || lowered.Contains("cannot be converted to jsonarray", StringComparison.Ordinal)) return "当前来源临时返回异常，请换个关键词或稍后再试。";
        if (lowered.Contains("json", StringComparison.Ordinal)) return "当前来源返回内容异常，请稍后再试。";
        // Raw text of 80 characters or fewer is shown as it is; longer text gets a generic
        // message.
        return clean.Length <= 80 ? clean : "当前来源返回内容异常，请稍后再试。";
    }
    /// <summary>
    /// Adds with "&amp;" when a "?" is already present, else with "?"; the key and value are
    /// URL-encoded. Empty input gives "".
    /// </summary>
    public static string AppendQueryParam(string url, string key, string value) { var text = (url ?? "").Trim(); return text.Length == 0 ? "" : text + (text.Contains('?', StringComparison.Ordinal) ? "&" : "?") + Utils.UrlEncode(key) + "=" + Utils.UrlEncode(value); }
    /// <summary>
    /// Replaces every occurrence of the key, matched without case, and writes the key as given with
    /// the value encoded. For example, "/x?type=a&amp;QN=0" with qn 2 gives "/x?type=a&amp;qn=2". A
    /// missing key is appended instead.
    /// </summary>
    public static string ReplaceQueryParam(string url, string key, string value)
    {
        var text = (url ?? "").Trim(); var name = key ?? ""; if (text.Length == 0 || name.Length == 0) return text;
        var escaped = Utils.UrlEncode(value); var regex = new Regex("([?&])" + Regex.Escape(name) + "=[^&]*", RegexOptions.IgnoreCase);
        return regex.IsMatch(text) ? regex.Replace(text, "$1" + name + "=" + escaped) : AppendQueryParam(text, name, value);
    }
    public static string RemoveQueryParam(string url, string key)
    {
        // Absolute URLs are rebuilt through Uri. Anything else falls to the regex route, which
        // removes the pair and its trailing "&", then tidies "?&" and trailing separators.
        // "/v2/music/api/?type=a&qn=2" gives "/v2/music/api/?type=a".
        var text = (url ?? "").Trim(); if (text.Length == 0 || string.IsNullOrWhiteSpace(key)) return text;
        try
        {
            // Mono reads a rooted path ("/v2/...?type=...") as a file URI where .NET refuses it:
            // such a path takes the text route below.
            var uri = new Uri(text); if (uri.IsFile) throw new UriFormatException(text); var parts = (uri.Query.Length > 0 ? uri.Query[1..] : "").Split('&', StringSplitOptions.RemoveEmptyEntries);
            // Keeps the parts whose decoded name differs from the key, ignoring case.
            var kept = string.Join("&", parts.Where(part => { var eq = part.IndexOf('='); return !WebUtility.UrlDecode(eq >= 0 ? part[..eq] : part).Equals(key, StringComparison.OrdinalIgnoreCase); }));
            return new UriBuilder(uri) { Query = kept }.Uri.ToString();
        }
        catch { return Regex.Replace(text, "([?&])" + Regex.Escape(key) + "=[^&]*&?", "$1", RegexOptions.IgnoreCase).Replace("?&", "?", StringComparison.Ordinal).TrimEnd('?', '&'); }
    }
    /// <summary>
    /// Matches an extension anywhere in the URL, including the query, for http and https URLs
    /// alike.
    /// </summary>
    public static bool IsDirectAudioUrl(string url) { var text = (url ?? "").Trim().ToLowerInvariant(); return text.StartsWith("http", StringComparison.Ordinal) && (text.Contains(".mp3", StringComparison.Ordinal) || text.Contains(".flac", StringComparison.Ordinal) || text.Contains(".m4a", StringComparison.Ordinal) || text.Contains(".aac", StringComparison.Ordinal) || text.Contains(".ogg", StringComparison.Ordinal) || text.Contains(".wav", StringComparison.Ordinal) || text.Contains(".m4s", StringComparison.Ordinal) || text.Contains(".webm", StringComparison.Ordinal) || text.Contains(".opus", StringComparison.Ordinal)); }
    /// <summary>
    /// Any URL mentioning m3u8, with or without the dot, counts as video media.
    /// </summary>
    public static bool IsDirectVideoMediaUrl(string url) { var text = (url ?? "").Trim().ToLowerInvariant(); return (text.StartsWith("http://", StringComparison.Ordinal) || text.StartsWith("https://", StringComparison.Ordinal)) && (text.Contains(".m3u8", StringComparison.Ordinal) || text.Contains("m3u8", StringComparison.Ordinal) || text.Contains(".mp4", StringComparison.Ordinal) || text.Contains(".m4v", StringComparison.Ordinal) || text.Contains(".mov", StringComparison.Ordinal)); }
    public static bool IsResolvableMusicMediaUrl(string url) {
        // Only absolute http(s) URLs can be media.
        var text = (url ?? "").Trim(); if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        // VBus program source URLs must be resolved first.
        if (VBusClient.IsProgramSourceUrl(text)) return false;
        if (IsDirectAudioUrl(text) || IsDirectVideoMediaUrl(text)) return true;
        // Extensionless streaming hosts of known music services are accepted as media URLs.
        var lowered = text.ToLowerInvariant(); return lowered.Contains("stream.qqmusic.qq.com/", StringComparison.Ordinal) || lowered.Contains("music.126.net/", StringComparison.Ordinal) || lowered.Contains("kugou.com/", StringComparison.Ordinal) || lowered.Contains("kuwo.cn/", StringComparison.Ordinal) || lowered.Contains("migu.cn/", StringComparison.Ordinal) || lowered.Contains("xmcdn.com/", StringComparison.Ordinal) || lowered.Contains("qtfm.", StringComparison.Ordinal) || lowered.Contains("stream.kg.qq.com/", StringComparison.Ordinal) || lowered.Contains("res-media.example", StringComparison.Ordinal) || lowered.Contains("fqnovelvod.com/", StringComparison.Ordinal) && lowered.Contains("mime_type=audio", StringComparison.Ordinal);
    }
    /// <summary>
    /// Pulls a usable URL out of a reply. It tries the whole text, then JSON url fields at the top
    /// and inside data, then the first URL with a media extension, then any URL that is media or a
    /// music API URL. Nothing found gives "".
    /// </summary>
    public static string ExtractMusicUrlFromText(string text)
    {
        var clean = (text ?? "").Trim(); if (IsResolvableMusicMediaUrl(clean)) return clean;
        try
        {
            using var doc = JsonDocument.Parse(clean);
            var value = FirstNonEmpty(doc.RootElement, "url", "play_url", "playUrl", "data", "media_url");
            if (IsResolvableMusicMediaUrl(value) || IsMusicApiUrl(value)) return value;
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object) { value = FirstNonEmpty(data, "url", "play_url", "playUrl", "media_url"); if (IsResolvableMusicMediaUrl(value) || IsMusicApiUrl(value)) return value; }
        }
        catch { }
        // HTML entities in the matched URL are decoded before it is returned.
        var match = Regex.Match(clean, "https?://[^'\"<>\\s]+\\.(?:mp3|flac|m4a|aac|ogg|wav|m3u8|mp4|m4v|mov)[^'\"<>\\s]*", RegexOptions.IgnoreCase); if (match.Success) return Utils.HtmlUnescape(match.Value);
        foreach (Match raw in Regex.Matches(clean, "https?://[^'\"<>\\s]+", RegexOptions.IgnoreCase)) { var value = Utils.HtmlUnescape(raw.Value); if (IsResolvableMusicMediaUrl(value) || IsMusicApiUrl(value)) return value; }
        return "";
    }
    public static string ExtractMusicErrorMessage(string text)
    {
        var clean = CleanMusicJsonText(text); if (clean.Length == 0) return "";
        // For a "not." reply, the text after the prefix is the message.
        if (clean.StartsWith("not.", StringComparison.OrdinalIgnoreCase)) return clean[4..].Trim();
        if (clean.StartsWith("params", StringComparison.OrdinalIgnoreCase)) return clean.Trim();
        // Non-JSON text or a reply without these fields gives "".
        try { using var doc = JsonDocument.Parse(clean); return FirstNonEmpty(doc.RootElement, "msg", "message", "error"); } catch { return ""; }
    }
    public static string CleanMusicJsonText(string text)
    {
        var raw = (text ?? "").Trim(); if (raw.Length == 0) return "";
        var clean = new StringBuilder(raw.Length);
        // Control characters below 0x20 are dropped except newline, carriage return and tab, so
        // stray bytes do not break JsonDocument.Parse.
        foreach (var c in raw) if (c >= 0x20 || c == '\n' || c == '\r' || c == '\t') clean.Append(c);
        return clean.ToString().Trim();
    }
    /// <summary>
    /// Album search is refused for Netease even though its albums can be listed; unknown types are
    /// unsupported.
    /// </summary>
    public static bool IsSupportedMusicSearchType(string source, string searchType) { var normalized = NormalizeMusicSource(source); var raw = RawMusicSearchType(searchType); return raw switch { SearchTypeSong => SupportsMusicSongSearchSource(normalized), SearchTypeAlbum => normalized != SourceNetease && SupportsMusicAlbumListSource(normalized), SearchTypeId => SupportsMusicIdSearchSource(normalized), SearchTypeArtist => normalized == SourceQq, SearchTypeUser => SupportsMusicUserSearchSource(normalized), SearchTypePlaylist => SupportsMusicPlaylistSearchSource(normalized), SearchTypeMv => SupportsMusicMvSearchSource(normalized), SearchTypeRadio => SupportsMusicRadioSearchSource(normalized), _ => false }; }
    public static string MusicSearchUnsupportedMessage(string source, string searchType) => RawMusicSearchType(searchType) switch { SearchTypeArtist => "当前来源暂不支持歌手搜索", SearchTypeAlbum => "当前来源暂不支持专辑搜索", SearchTypeUser => "当前来源暂不支持用户搜索", SearchTypePlaylist => "当前来源暂不支持歌单搜索", SearchTypeMv => "当前来源暂不支持 MV 搜索", SearchTypeRadio => "当前来源暂不支持听书与播客搜索", _ => "当前来源暂不支持这个搜索" };
    /// <summary>
    /// Any string containing the API path, in any case, counts, whether relative or absolute.
    /// </summary>
    private static bool IsMusicApiUrl(string url) => (url ?? "").Contains(ApiPath, StringComparison.OrdinalIgnoreCase);
    private static bool IsMusicAlbumListApiUrl(string url) => (url ?? "").ToLowerInvariant() is { } lowered && (lowered.Contains("_album_list", StringComparison.Ordinal) || lowered.Contains("_album_info_list", StringComparison.Ordinal) || lowered.Contains("type=tuu_recommend", StringComparison.Ordinal) || lowered.Contains("type=fanqie_discover", StringComparison.Ordinal));
    private static bool IsMusicPlaylistApiUrl(string url) => (url ?? "").ToLowerInvariant() is { } lowered && lowered.Contains("_playlist", StringComparison.Ordinal);
    private static bool IsMusicRadioListApiUrl(string url) => (url ?? "").Contains("_radio_list", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The text is lower-cased first; "type=xmla" also covers "type=xmla_url".
    /// </summary>
    private static bool IsXimalayaMusicPlayUrl(string url) { var text = (url ?? "").ToLowerInvariant(); return IsMusicApiUrl(text) && (text.Contains("type=xmla_url", StringComparison.Ordinal) || text.Contains("type=xmla")); }
    /// <summary>
    /// Returns the first parameter whose decoded name matches without case, with its value decoded
    /// and trimmed. A name without "=" gives "", and a malformed query gives "".
    /// </summary>
    internal static string QueryParamValue(string url, string key)
    {
        try
        {
            foreach (var part in MusicApiQuery(url).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = part.IndexOf('='); var name = WebUtility.UrlDecode(idx >= 0 ? part[..idx] : part); if (name.Equals(key, StringComparison.OrdinalIgnoreCase)) return idx >= 0 ? WebUtility.UrlDecode(part[(idx + 1)..]).Trim() : "";
            }
        }
        catch { }
        return "";
    }
    /// <summary>
    /// Gathers object rows from a reply. A top-level array yields its objects, and an object is
    /// searched through data, list, songList and songs, recursing up to depth 4. The first property
    /// that yields rows ends the search.
    /// </summary>
    private static void CollectMusicItems(JsonElement element, List<JsonElement> items, int depth)
    {
        if (depth > 4) return;
        // Rows are cloned so they stay valid after the JsonDocument that produced them is
        // disposed; non-object children are skipped.
        if (element.ValueKind == JsonValueKind.Array) { foreach (var child in element.EnumerateArray()) if (child.ValueKind == JsonValueKind.Object) items.Add(child.Clone()); return; }
        if (element.ValueKind != JsonValueKind.Object) return;
        foreach (var name in new[] { "data", "list", "songList", "songs" })
        {
            if (!element.TryGetProperty(name, out var data)) continue;
            // A string holding JSON is parsed and searched in turn; a string that fails to parse
            // is ignored.
            if (data.ValueKind is JsonValueKind.Object or JsonValueKind.Array) CollectMusicItems(data, items, depth + 1);
            else if (data.ValueKind == JsonValueKind.String && (data.GetString() ?? "") is { } raw && (raw.TrimStart().StartsWith('[') || raw.TrimStart().StartsWith('{'))) { try { using var nested = JsonDocument.Parse(raw); CollectMusicItems(nested.RootElement, items, depth + 1); } catch { } }
            if (items.Count > 0) return;
        }
    }
    /// <summary>
    /// Trimmed values are used, and blank strings or the literal "null" are skipped.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) { foreach (var value in values) { var text = CleanText(value); if (text.Length > 0 && !text.Equals("null", StringComparison.OrdinalIgnoreCase)) return text; } return ""; }
    private static string FirstNonEmpty(JsonElement item, params string[] fields) { foreach (var field in fields) { var value = JsonText(item, field); if (value.Length > 0 && !value.Equals("null", StringComparison.OrdinalIgnoreCase)) return value; } return ""; }
    /// <summary>
    /// An object element gives its id-like field; a scalar element gives its text.
    /// </summary>
    private static string FirstJsonArrayValue(JsonElement item, string field) { if (!item.TryGetProperty(field, out var arr) || arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0) return ""; var first = arr[0]; if (first.ValueKind == JsonValueKind.Object) return FirstNonEmpty(first, "id", "mid", "singer_mid", "value"); return JsonElementText(first); }
    private static string JsonText(JsonElement item, string property) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var value) ? JsonElementText(value) : "";
    /// <summary>
    /// Numbers keep their raw JSON text, while objects, arrays and null give "".
    /// </summary>
    private static string JsonElementText(JsonElement value) => value.ValueKind switch { JsonValueKind.String => CleanText(value.GetString()), JsonValueKind.Number => value.ToString(), JsonValueKind.True => "true", JsonValueKind.False => "false", _ => "" };
    /// <summary>
    /// Finds an episode number in a title. Digit markers such as "第12集" come first, then
    /// Chinese-numeral markers, then a short leading number such as "07. Title", which gives 7. No
    /// number found gives 0.
    /// </summary>
    private static int ExtractMusicTitleOrder(string title)
    {
        var text = (title ?? "").Trim(); if (text.Length == 0) return 0;
        // Audiobook titles usually carry a chapter/volume marker. The last explicit marker wins over a leading number.
        int explicitOrder = 0;
        // The last marker wins: "第3章 第12集" gives 12.
        foreach (Match match in Regex.Matches(text, @"(?:^|[\s\-_（(【\[·:：|《》])(?:第\s*)?(\d{1,5})\s*(?:集|章|期|回|话|話|節|节|首|曲|篇)")) if (int.TryParse(match.Groups[1].Value, out var value) && value > 0) explicitOrder = value;
        if (explicitOrder > 0) return explicitOrder;
        foreach (Match match in Regex.Matches(text, @"(?:^|[\s\-_（(【\[·:：|《》])第\s*([零〇一二两三四五六七八九十百千万]{1,8})\s*(?:集|章|期|回|话|話|節|节|首|曲|篇)")) { var value = ParseChineseMusicNumber(match.Groups[1].Value); if (value > 0) explicitOrder = value; }
        if (explicitOrder > 0) return explicitOrder;
        // Only one to three leading digits followed by punctuation or a space count, so a
        // four-digit year does not match.
        var leading = Regex.Match(text, @"^\s*(?:第\s*)?(\d{1,3})\s*(?:[.．、\-_:：]|\s+)");
        return leading.Success && int.TryParse(leading.Groups[1].Value, out var order) && order > 0 ? order : 0;
    }
    /// <summary>
    /// Converts a Chinese numeral. For "三十五", 三 sets 3, 十 adds 30 to the section, and 五 is added at
    /// the end to give 35. A unit with no digit before it counts as one, so "十二" gives 12. 万
    /// multiplies the section so far, so "一万二千" gives 12000.
    /// </summary>
    private static int ParseChineseMusicNumber(string value)
    {
        int total = 0, section = 0, number = 0;
        foreach (var c in value)
        {
            var digit = c switch { '〇' or '零' => 0, '一' => 1, '二' or '两' => 2, '三' => 3, '四' => 4, '五' => 5, '六' => 6, '七' => 7, '八' => 8, '九' => 9, _ => -1 };
            if (digit >= 0) { number = digit; continue; }
            var unit = c switch { '十' => 10, '百' => 100, '千' => 1000, '万' => 10000, _ => 0 };
            if (unit == 10000) { section += number == 0 ? 1 : number; total += section * unit; section = 0; }
            else if (unit > 0) section += (number == 0 ? 1 : number) * unit;
            number = 0;
        }
        return total + section + number;
    }
    /// <summary>
    /// Reads an integer field: an Int32 first, then a double truncated, with non-positive doubles
    /// giving 0. Then it parses the text, then takes the first run of up to nine digits. A missing
    /// field or no digits gives 0.
    /// </summary>
    private static int JsonInt(JsonElement item, string property) { if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(property, out var value)) return 0; if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number; if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var real)) return real <= 0d ? 0 : (int)real; var text = JsonElementText(value); if (int.TryParse(text, out number)) return number; var match = Regex.Match(text, "\\d{1,9}"); return match.Success && int.TryParse(match.Value, out number) ? number : 0; }
    private static int FirstPositiveInt(JsonElement item, params string[] fields) { if (item.ValueKind != JsonValueKind.Object) return 0; foreach (var field in fields) if (item.TryGetProperty(field, out var value)) { var order = PositiveInt(JsonElementText(value)); if (order > 0) return order; } return 0; }
    /// <summary>
    /// Takes the first run of one to nine digits, so "Ep.12" gives 12. Zero and no digits give 0.
    /// </summary>
    private static int PositiveInt(string text) { var match = Regex.Match((text ?? "").Trim(), "\\d{1,9}"); return match.Success && int.TryParse(match.Value, out var value) && value > 0 ? value : 0; }
    private static string CleanText(string value, string fallback = "") { var clean = (value ?? "").Trim(); return clean.Length > 0 ? clean : fallback; }
    /// <summary>
    /// Skips blanks and values already present, compared without case.
    /// </summary>
    private static void AddUnique(List<string> items, string value) { var clean = (value ?? "").Trim(); if (clean.Length > 0 && !items.Contains(clean, StringComparer.OrdinalIgnoreCase)) items.Add(clean); }
    /// <summary>
    /// Finds the first non-negative integer in the listed fields, checking the object itself first.
    /// It then checks nested data, pagination and meta objects up to depth 2, and last a data array
    /// holding a single row object. It returns -1 when nothing is found, and values given as
    /// numeric strings also count.
    /// </summary>
    internal static int FirstTotalValue(JsonElement value, string[] fields, int depth = 0)
    {
        if (value.ValueKind != JsonValueKind.Object || depth > 2) return -1;
        foreach (var field in fields) if (value.TryGetProperty(field, out var found) && int.TryParse(found.ToString(), out var number) && number >= 0) return number;
        foreach (var name in new[] { "data", "pagination", "meta" })
        {
            if (!value.TryGetProperty(name, out var nested)) continue;
            var result = FirstTotalValue(nested, fields, depth + 1);
            if (result >= 0) return result;
        }
        if (value.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array && data.GetArrayLength() == 1 && data[0].ValueKind == JsonValueKind.Object && MusicAlbumResponse.HasRows(data[0]))
            return FirstTotalValue(data[0], fields, depth + 1);
        return -1;
    }
}
