/*
 * Runs a console self-test of the music feature and turns the outcome into an exit code: 0 when
 * every check passes, 13 otherwise. Static helpers on MusicClient, VBusClient,
 * MusicDownloadQuality and EpisodeDownloadService get fixed JSON, URLs and labels, and their
 * results are compared with expected values. The method then searches source text returned by the
 * Load...Source helpers for exact code snippets and their relative order. Each group of assertions
 * collapses into one boolean, every boolean is printed as a name=value line, and the parity check
 * runs last before the final conjunction. Only the playback-end policy check throws instead of
 * producing a flag.
 */
using System.IO.Compression;
using System.Text.Json;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// All checks are computed in one pass with no early return, so every flag is printed even
    /// after one of them fails. A parse that returns the wrong data usually just makes a flag
    /// false. Direct indexing into parse results, such as the Single call and the Qualities[3], [4]
    /// and [5] lookups, throws instead and ends the run without an exit code.
    /// </summary>
    private static int RunMusicSelfTest()
    {
        // With 180000 and 90000 the end must count as early, with 180000 and 165000 it must not,
        // and a first argument of 0 must never count as early. Any mismatch throws before anything
        // is printed, unlike every later check.
        if (!PlaybackNetworkPolicy.EndedBeforeExpectedFinish(180000, 90000)
            || PlaybackNetworkPolicy.EndedBeforeExpectedFinish(180000, 165000)
            || PlaybackNetworkPolicy.EndedBeforeExpectedFinish(0, 90000))
        {
            throw new Exception("unexpected playback end policy failed");
        }
        // Aliases fold to short source codes: "kugou" must become "kg", and the three display-name
        // aliases that follow must become "qishui", "qmkg" and "vbus". The ok flag checks these
        // results.
        string normalized = MusicClient.NormalizeMusicSource("kugou");
        string qishuiSource = MusicClient.NormalizeMusicSource("汽水音乐");
        string qmkgSource = MusicClient.NormalizeMusicSource("全民K歌");
        string vbusSource = MusicClient.NormalizeMusicSource("声音巴士");
        // The selectable-source normalizer must keep "qi" unchanged. qi must also appear in
        // SourceValues and have a label, so it can be chosen even though the discovery checks
        // expect it to have no playlist, rank or category entries.
        string qianSource = MusicClient.NormalizeSelectableMusicSource("qi");
        // "singer" for qq and "artist" for wyy both normalize to "artist". The ok flag also
        // asserts that IsSupportedMusicSearchType("wyy", "artist") is false, so a value that
        // normalizes cleanly is not proof that the source can run that search.
        string qqArtistType = MusicClient.NormalizeMusicSearchType("qq", "singer");
        string wyyArtistType = MusicClient.NormalizeMusicSearchType("wyy", "artist");
        // Aliases, including label text, map onto the stored loop-mode values. "repeat_one"
        // becomes "single", while the single-play label becomes "single_stop", a separate mode
        // from "single".
        string fixedLoopMode = MusicClient.NormalizeMusicLoopMode("repeat_one");
        string randomLoopMode = MusicClient.NormalizeMusicLoopMode("随机播放");
        string singleStopLoopMode = MusicClient.NormalizeMusicLoopMode("单曲播放");
        string reverseLoopMode = MusicClient.NormalizeMusicLoopMode("倒序播放");
        // Returns the index of the first entry that contains value as an ordinal substring, or -1
        // if none does. xmlaPcmOk uses it to compare the order of resolve attempts. Because an
        // absent entry gives -1, a test such as index(qn=0) > index(qn=1) also requires qn=0 to be
        // present.
        static int IndexOfContains(IReadOnlyList<string> items, string value)
        {
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].Contains(value, StringComparison.Ordinal)) return index;
            }
            return -1;
        }
        // The query builders return a bare query string with no host. This qq album search passes
        // page 2 and limit 30, which must appear as page=2 and limit=30. Calls without page
        // arguments leave those parameters to the builder's defaults.
        string qqAlbumQuery = MusicClient.MusicSearchQuery("qq", "周杰伦", "album", 2, 30);
        string qishuiQuery = MusicClient.MusicSearchQuery("qishui", "周杰伦", "song");
        string xmlaQuery = MusicClient.MusicSearchQuery("xmla", "宝宝巴士", "user");
        // For qt, the user search type must map to a qt users search and the album type to a qt
        // album search. Yet MusicSearchTypeValues("qt") lists only song and album, and
        // SupportsMusicUserSearchSource("qt") must be false.
        string qtUserQuery = MusicClient.MusicSearchQuery("qt", "新闻", "user");
        string qtAlbumQuery = MusicClient.MusicSearchQuery("qt", "新闻", "album");
        // A qq album list must carry the Mid as mid=mid1. The qt, qishui and kg list queries are
        // compared as whole strings in queryOk, which pins their parameter order exactly. It also
        // pins the default limit=9999 that appears for the kg playlist when no page arguments are
        // given.
        string qqAlbumListQuery = MusicClient.MusicAlbumListQuery(new MusicSong { Source = "qq", ResultType = "album", Name = "专辑", Id = "id1", Mid = "mid1" }, 3, 30);
        string qtAlbumListQuery = MusicClient.MusicAlbumListQuery(new MusicSong { Source = "qt", ResultType = "album", Name = "新闻专辑", Id = "346233" }, 2);
        // Playlist, MV and radio searches each need their own type token: qq_playlist_search,
        // qq_mv_search and wyy_radio_search.
        string qqPlaylistQuery = MusicClient.MusicSearchQuery("qq", "周杰伦", "playlist");
        string qqMvQuery = MusicClient.MusicSearchQuery("qq", "周杰伦", "mv");
        string wyyRadioQuery = MusicClient.MusicSearchQuery("wyy", "周杰伦", "radio");
        string kugouPlaylistListQuery = MusicClient.MusicAlbumListQuery(new MusicSong { Source = "kg", ResultType = "playlist", Name = "酷狗歌单", Id = "8850911" });
        // The qn array mixes plain size strings with single-key objects. Parsing must turn each
        // object into a quality keyed "qn" plus its object key (qnmaster, qnatmos, qnhifi).
        // parseQualityKeysOk and the batch selection further down both depend on this. The url
        // field is relative, so parsing works without a host.
        var parsed = MusicClient.ParseMusicSongs("{\"data\":[{\"name\":\"晴天\",\"singer\":\"周杰伦\",\"album\":\"叶惠美\",\"id\":\"1\",\"mid\":\"m1\",\"url\":\"/v2/music/api/?type=qq_url&mid=m1\",\"url_lrc\":\"http://example.com/a.lrc\",\"duration\":269,\"qn\":[\"4M\",\"8M\",\"12M\",{\"master\":\"20M\"},{\"atmos\":\"10M\"},{\"hifi\":\"8M\"}]}]}", "qq", "song");
        // Same shape, but duration and sizes arrive as strings. stringNumberQuality expects
        // DurationSec 269 parsed from "269", and a master label produced from the object entry.
        var stringNumberParsed = MusicClient.ParseMusicSongs("[{\"name\":\"晴天\",\"singer\":\"周杰伦\",\"album\":\"叶惠美\",\"id\":\"228908\",\"url\":\"/v2/music/api/?type=kw_url&id=228908\",\"duration\":\"269\",\"qn\":[\"4.12M\",\"10.29M\",\"52.83M\",{\"master\":\"178.32M\"}]}]", "kw", "song");
        // An xmla song whose qn is ["null"]. xmlaPcmOk expects exactly one quality with an empty
        // key whose Url equals the song's own Url, so the song link itself becomes the only
        // choice.
        var userParsed = MusicClient.ParseMusicSongs("[{\"id\":749833185,\"singer\":\"宝宝巴士\",\"name\":\"【身体里的护卫队】第3集-1【宝宝巴士故事】\",\"album\":\"4-7岁睡前故事\",\"duration\":124,\"qn\":[\"null\"],\"url\":\"http://shybot.top/v2/music/api/?type=xmla_url&down=1&id=749833185\"}]", "xmla", "song");
        // A user record has no url or qn. parseUserOk expects the numeric id back as the string
        // "51763868", Playable false and no qualities.
        var userList = MusicClient.ParseMusicSongs("[{\"id\":51763868,\"name\":\"宝宝巴士\",\"desc\":\"儿童启蒙数字内容\",\"pic\":\"http://imagev2.xmcdn.com/user.jpg\"}]", "xmla", "user");
        // Resolve attempts for the same xmla link, once without qn and once with qn=2. In both
        // cases the list must start at qn=1, try qn=0 later, and contain neither qn=2 nor f=1, so
        // a requested qn=2 is dropped for this source.
        var userResolveAttempts = MusicClient.MusicResolveAttempts("http://shybot.top/v2/music/api/?type=xmla_url&down=1&id=749833185");
        var preferredUserResolveAttempts = MusicClient.MusicResolveAttempts("http://shybot.top/v2/music/api/?type=xmla_url&down=1&id=749833185&qn=2");
        // The fractional duration 312.999 must become DurationSec 312, so the conversion truncates
        // rather than rounds. album_id must be copied into AlbumId, which feeds the album-list
        // query on the next use.
        var qishuiParsed = MusicClient.ParseMusicSongs("[{\"id\":\"7145679509738489867\",\"name\":\"屋顶\",\"singer\":\"宿涵/周杰伦/张神儿\",\"album\":\"2018中国好声音澳门演唱会\",\"album_id\":\"7145679480336418854\",\"duration\":312.999,\"qn\":[\"4.93M\",\"12.10M\"],\"url\":\"http://shybot.top/v2/music/api/?type=qishui_url&down=1&id=7145679509738489867\",\"url_lrc\":\"http://shybot.top/v2/music/api/?type=qishui_lrc&id=7145679509738489867\"}]", "qishui", "song");
        // Only the base hash has a value. The empty 320, sq and high hash fields must not create
        // qualities, so exactly one quality keyed "hash" with a standard label is expected.
        var kugouSingle = MusicClient.ParseMusicSongs("[{\"name\":\"爱情末班车\",\"singer\":\"小嘉\",\"album\":\"让我陪在你身旁 EP\",\"album_id\":\"1218604\",\"album_audio_id\":\"34944287\",\"hash\":\"17BF4B79663A828347E4F68406349728\",\"hash_320hash\":\"\",\"hash_sqhash\":\"\",\"hash_highhash\":\"\",\"qn\":[\"4.39M\"],\"url\":\"http://example.com/kg_url?type=kg_url&hash=17BF4B79663A828347E4F68406349728&album_id=1218604&album_audio_id=34944287&down=1\"}]", "kg", "song");
        // Uses the parsed AlbumId when the qishui parse returned exactly one item, and otherwise
        // falls back to the same literal id. The album-list query check therefore still runs when
        // that parse fails; the parse failure itself shows up in parseQishuiOk.
        string qishuiAlbumListQuery = MusicClient.MusicAlbumListQuery(new MusicSong { Source = "qishui", ResultType = "album", Name = "汽水专辑", Id = qishuiParsed.Count == 1 ? qishuiParsed[0].AlbumId : "7145679480336418854" }, 2);
        // In a kg playlist, creator must land in Singer and desc in Album, and the result must be
        // openable as an album.
        var kugouPlaylists = MusicClient.ParseMusicSongs("[{\"id\":\"8850911\",\"name\":\"DJ 歌单\",\"creator\":\"酷狗音乐\",\"desc\":\"热门歌单\",\"url\":\"http://shybot.top/v2/music/api/?limit=9999&type=kg_playlist&id=8850911\"}]", "kg", "playlist");
        // An MV result is keyed by vid and carries url_mv. parsePlaylistMvOk expects Id "mv123"
        // and the stream address in Url, and the MV must not count as playable music.
        var qqMv = MusicClient.ParseMusicSongs("[{\"vid\":\"mv123\",\"name\":\"晴天 MV\",\"singer\":\"周杰伦\",\"url_mv\":\"https://example.com/video.m3u8\",\"duration\":240}]", "qq", "mv");
        var wyyRadio = MusicClient.ParseMusicSongs("[{\"id\":992626291,\"name\":\"周杰伦播客\",\"singer\":\"主播\",\"desc\":\"音乐播客\",\"url\":\"https://shybot.top/v2/music/api/?type=wyy_radio_list&id=992626291\"}]", "wyy", "radio");
        // The list query is built only when the radio parse returns exactly one item. Otherwise
        // the empty string makes the type check in newContentOk false instead of throwing.
        string wyyRadioListQuery = wyyRadio.Count == 1 ? MusicClient.MusicAlbumListQuery(wyyRadio[0], 1, 9999) : "";
        // For a qmkg user, the uid field, not the numeric id, must end up in SingerId.
        var qmkgUser = MusicClient.ParseMusicSongs("[{\"id\":230713232,\"uid\":\"609e9d82242e358836\",\"name\":\"测试用户\",\"url\":\"https://shybot.top/v2/music/api/?type=qmkg_user&uid=609e9d82242e358836\"}]", "qmkg", "user");
        // VBusClient parses its own envelope (code plus data.programs or data.albums), not the
        // MusicClient array format. newContentOk expects username in Singer, the first album's
        // name in Album, and file_path as the playback URL. An album's program_count of "26" must
        // become the Singer text "26 个节目".
        var vbusPrograms = VBusClient.ParsePrograms("{\"code\":1,\"data\":{\"programs\":[{\"program_id\":\"7554\",\"uid\":\"10544\",\"username\":\"测试用户\",\"program_name\":\"测试节目\",\"file_path\":\"https://vbus.cc/program/get-source/7554\",\"albums\":[{\"album_id\":\"799\",\"album_name\":\"测试专辑\"}]}]}}");
        var vbusAlbums = VBusClient.ParseAlbums("{\"code\":1,\"data\":{\"albums\":[{\"album_id\":\"799\",\"album_name\":\"测试专辑\",\"album_description\":\"测试说明\",\"uid\":\"10544\",\"program_count\":\"26\"}]}}");
        // This user is built by hand, and only IsMusicUserResult is checked on it.
        var vbusUser = new MusicSong { Source = "vbus", ResultType = "user", Name = "测试用户", Id = "10544", SingerId = "10544" };
        string vbusSourcePlaybackUrl = "https://vbus.cc/program/get-source/7554";
        // Builders for full vbus request URLs. queryOk checks only substrings such as q=, page=,
        // type=album, album_id=, uid= and type=new, so parameter order is not fixed here.
        // ProgramListEntryId("hot") must round-trip through ProgramListTypeFromEntry back to
        // "hot".
        string vbusSearchUrl = VBusClient.ProgramSearchUrl("测试 节目", 2);
        string vbusAlbumUrl = VBusClient.AlbumSearchUrl("测试专辑", 3);
        string vbusAlbumProgramsUrl = VBusClient.AlbumProgramsUrl("799", 2);
        string vbusUserProgramsUrl = VBusClient.UserProgramsUrl("10544", 2);
        string vbusProgramListUrl = VBusClient.ProgramListUrl("new", 2);
        string vbusProgramListEntryId = VBusClient.ProgramListEntryId("hot");
        // Preset discovery data per source. The expected counts are 4 qq playlist entries, 4 wyy
        // rank entries, 3 vbus program-list entries, and one kg category entry for the requested
        // category. qishui must return a fixed list of six category labels.
        var playlistEntries = MusicClient.MusicPlatformPlaylistEntries("qq");
        var rankEntries = MusicClient.MusicPlatformRankEntries("wyy");
        var vbusRankEntries = MusicClient.MusicPlatformRankEntries("vbus");
        var categoryEntries = MusicClient.MusicPlatformCategoryEntries("kg", "经典");
        var categoryLabels = MusicClient.MusicPlatformCategoryLabels("qishui");
        // Lyric input with a timestamp tag, a metadata tag and an untagged line. rawLyricOk
        // expects both text lines to survive and every "[00:" and "[ar:" tag to be removed.
        string parsedLyrics = MusicClient.ParseMusicLyrics("{\"lyric\":\"[00:01.00]第一句\\n[ar:歌手]\\n第二句\"}");
        // Extracting a URL from JSON text must return the url value unchanged, both for an audio
        // file and for a streaming playlist.
        string extractedHttpUrl = MusicClient.ExtractMusicUrlFromText("{\"url\":\"https://music.126.net/song.mp3\"}");
        string extractedStreamingUrl = MusicClient.ExtractMusicUrlFromText("{\"url\":\"https://example.com/video.m3u8\"}");
        // Normalization and label results. SourceValues and SourceLabels must have equal lengths,
        // so adding a source means adding its label at the same time.
        bool ok = normalized == "kg"
            && qishuiSource == "qishui"
            && qmkgSource == "qmkg"
            && vbusSource == "vbus"
            && qianSource == "qi"
            && MusicClient.SourceValues.Contains("qmkg", StringComparer.Ordinal)
            && MusicClient.SourceValues.Contains("vbus", StringComparer.Ordinal)
            && MusicClient.SourceValues.Length == MusicClient.SourceLabels.Length
            && MusicClient.SourceValues.Contains("qi", StringComparer.Ordinal)
            && MusicClient.MusicSourceLabel("qi") == "千千音乐"
            && qqArtistType == "artist"
            && wyyArtistType == "artist"
            && !MusicClient.IsSupportedMusicSearchType("wyy", "artist")
            && fixedLoopMode == "single"
            && randomLoopMode == "random"
            && singleStopLoopMode == "single_stop"
            && reverseLoopMode == "reverse";
        // SequenceEqual makes the order of MusicLoopModeValues part of the contract, not just its
        // contents. Each of the six values must also have its exact label.
        bool loopModes = MusicClient.MusicLoopModeValues.SequenceEqual(new[] { "sequence", "list", "random", "single", "single_stop", "reverse" })
            && MusicClient.MusicLoopModeLabel("list") == "列表循环"
            && MusicClient.MusicLoopModeLabel("random") == "随机播放"
            && MusicClient.MusicLoopModeLabel("single") == "单曲循环"
            && MusicClient.MusicLoopModeLabel("single_stop") == "单曲播放"
            && MusicClient.MusicLoopModeLabel("sequence") == "顺序播放"
            && MusicClient.MusicLoopModeLabel("reverse") == "倒序播放";
        // Most checks are substring tests. The qt album list, qishui album list and kg playlist
        // queries must match exactly. UsesMusicSearchProxy must be true for wyy radio and qmkg
        // user searches and false for vbus song, whose requests come from VBusClient URL builders
        // instead.
        bool queryOk = qqAlbumQuery.Contains("type=qq_album_search", StringComparison.Ordinal)
            && qqAlbumQuery.Contains("page=2", StringComparison.Ordinal)
            && qqAlbumQuery.Contains("limit=30", StringComparison.Ordinal)
            && qqAlbumListQuery.Contains("type=qq_album_list", StringComparison.Ordinal)
            && qqAlbumListQuery.Contains("mid=mid1", StringComparison.Ordinal)
            && qishuiQuery.Contains("type=qishui", StringComparison.Ordinal)
            && xmlaQuery.Contains("type=xmla_users_search", StringComparison.Ordinal)
            && qtUserQuery.Contains("type=qt_users_search", StringComparison.Ordinal)
            && qtAlbumQuery.Contains("type=qt_album_search", StringComparison.Ordinal)
            && qtAlbumListQuery == "type=qt_album_list&id=346233&page=2"
            && qishuiAlbumListQuery == "type=qishui_album_list&id=7145679480336418854&page=2"
            && qqPlaylistQuery.Contains("type=qq_playlist_search", StringComparison.Ordinal)
            && qqMvQuery.Contains("type=qq_mv_search", StringComparison.Ordinal)
            && wyyRadioQuery.Contains("type=wyy_radio_search", StringComparison.Ordinal)
            && MusicClient.UsesMusicSearchProxy("wyy", "radio")
            && MusicClient.UsesMusicSearchProxy("qmkg", "user")
            && !MusicClient.UsesMusicSearchProxy("vbus", "song")
            && vbusSearchUrl.Contains("q=", StringComparison.Ordinal)
            && vbusSearchUrl.Contains("page=2", StringComparison.Ordinal)
            && vbusAlbumUrl.Contains("type=album", StringComparison.Ordinal)
            && vbusAlbumUrl.Contains("page=3", StringComparison.Ordinal)
            && vbusAlbumProgramsUrl.Contains("album_id=799", StringComparison.Ordinal)
            && vbusAlbumProgramsUrl.Contains("page=2", StringComparison.Ordinal)
            && vbusUserProgramsUrl.Contains("uid=10544", StringComparison.Ordinal)
            && vbusUserProgramsUrl.Contains("page=2", StringComparison.Ordinal)
            && vbusProgramListUrl.Contains("type=new", StringComparison.Ordinal)
            && vbusProgramListUrl.Contains("page=2", StringComparison.Ordinal)
            && VBusClient.ProgramListTypeFromEntry(vbusProgramListEntryId) == "hot"
            && kugouPlaylistListQuery == "type=kg_playlist&id=8850911&limit=9999";
        // Per-source search type lists are compared in order, so reordering changes the result.
        // wyy must not list "radio", and SupportsMusicRadioSearchSource("wyy") must be false, even
        // though a wyy radio query builds and uses the proxy. vbus must report direct user songs
        // but no user search.
        bool searchTypeOk = MusicClient.MusicSearchTypeValues("wyy").SequenceEqual(new[] { "song", "playlist", "user", "id" })
            && MusicClient.MusicSearchTypeValues("xmla").SequenceEqual(new[] { "song", "mv", "album", "user" })
            && MusicClient.MusicSearchTypeValues("qt").SequenceEqual(new[] { "song", "album" })
            && MusicClient.MusicSearchTypeValues("qq").SequenceEqual(new[] { "song", "mv", "artist", "album", "playlist", "user", "id" })
            && MusicClient.MusicSearchTypeValues("kg").SequenceEqual(new[] { "song", "mv", "album", "playlist", "id" })
            && MusicClient.MusicSearchTypeValues("qmkg").SequenceEqual(new[] { "user", "song" })
            && MusicClient.MusicSearchTypeValues("vbus").SequenceEqual(new[] { "song", "album" })
            && MusicClient.MusicSearchTypeValues("qishui").SequenceEqual(new[] { "song", "album", "playlist" })
            && MusicClient.SupportsMusicUserSearchSource("xmla")
            && !MusicClient.SupportsMusicUserSearchSource("qt")
            && MusicClient.SupportsMusicAlbumListSource("qishui")
            && MusicClient.SupportsMusicAlbumListSource("vbus")
            && MusicClient.SupportsMusicPlaylistSearchSource("kg")
            && MusicClient.SupportsMusicMvSearchSource("qq")
            && !MusicClient.SupportsMusicRadioSearchSource("wyy")
            && !MusicClient.SupportsMusicRadioSearchSource("kg")
            && MusicClient.SupportsDirectMusicUserSongs("qmkg")
            && MusicClient.SupportsDirectMusicUserSongs("vbus")
            && !MusicClient.SupportsMusicUserSearchSource("vbus")
            && MusicClient.SupportsMusicSongSearchSource("qmkg")
            && MusicClient.MusicSearchTypeLabel("qmkg", "song") == "伴奏"
            && MusicClient.MusicSearchTypeLabel("vbus", "song") == "节目"
            && MusicClient.MusicSearchTypeLabelFromValue("playlist") == "歌单"
            && MusicClient.MusicSearchTypeLabelFromValue("mv") == "MV"
            && MusicClient.MusicSearchTypeLabelFromValue("radio") == "听书与播客";
        // The parsed qq song must keep at least two qualities, and its Url must not carry a
        // "shykey=" parameter.
        bool parseOk = parsed.Count == 1
            && parsed[0].Name == "晴天"
            && parsed[0].Singer == "周杰伦"
            && parsed[0].Qualities.Count >= 2
            && !parsed[0].Url.Contains("shykey=", StringComparison.Ordinal);
        // Users are not playable and have no quality choices, unlike songs parsed from the same
        // source.
        bool parseUserOk = userList.Count == 1
            && userList[0].Name == "宝宝巴士"
            && userList[0].Id == "51763868"
            && !userList[0].Playable
            && userList[0].Qualities.Count == 0;
        // The Source value comes from the source argument, since the JSON has no source field. The
        // album id and truncated duration are checked here.
        bool parseQishuiOk = qishuiParsed.Count == 1
            && qishuiParsed[0].Source == "qishui"
            && qishuiParsed[0].AlbumId == "7145679480336418854"
            && qishuiParsed[0].DurationSec == 312
            && qishuiParsed[0].Url.Contains("qishui_url", StringComparison.Ordinal);
        // Single throws if the hash_sqhash quality is absent or appears twice. This line can
        // therefore end the run with an exception rather than a false flag.
        var kugouHashQuality = MusicClient.ParseMusicSongs("[{\"name\":\"测试\",\"hash\":\"basehash\",\"hash_sqhash\":\"losslesshash\",\"album_id\":\"123\",\"album_audio_id\":\"456\"}]", "kg", "song")[0]
            .Qualities.Single(q => q.Key == "hash_sqhash");
        // The lossless kg quality keeps the base hash in its URL and selects quality through qn=2.
        // Every resolve attempt for that URL must keep qn=2, so resolving never lowers a chosen
        // quality. The single-hash song must expose only its base-hash quality.
        bool parseKugouSingleQualityOk = kugouHashQuality.Url.Contains("hash=basehash", StringComparison.Ordinal)
            && kugouHashQuality.Url.Contains("qn=2", StringComparison.Ordinal)
            && MusicClient.MusicResolveAttempts(kugouHashQuality.Url).All(url => url.Contains("qn=2", StringComparison.Ordinal))
            && kugouSingle.Count == 1
            && kugouSingle[0].Qualities.Count == 1
            && kugouSingle[0].Qualities[0].Key == "hash"
            && kugouSingle[0].Qualities[0].Label.StartsWith("标准", StringComparison.Ordinal)
            && kugouSingle[0].Qualities[0].Url.Contains("hash=17BF4B79663A828347E4F68406349728", StringComparison.Ordinal);
        // A kg playlist is both a playlist result and openable as an album. A qq MV is recognized
        // as an MV but must not be playable as music.
        bool parsePlaylistMvOk = kugouPlaylists.Count == 1
            && MusicClient.IsMusicPlaylistResult(kugouPlaylists[0])
            && kugouPlaylists[0].Singer == "酷狗音乐"
            && kugouPlaylists[0].Album == "热门歌单"
            && MusicClient.CanOpenMusicAlbum(kugouPlaylists[0])
            && qqMv.Count == 1
            && MusicClient.IsMusicMvResult(qqMv[0])
            && qqMv[0].Id == "mv123"
            && qqMv[0].Url.Contains("video.m3u8", StringComparison.Ordinal)
            && !MusicClient.IsPlayableMusicResult(qqMv[0]);
        // A wyy radio result counts as radio but cannot be opened as an album, and its list query
        // is built separately. A vbus program must be playable and also openable as an album, and
        // its playback URL must equal its file_path exactly.
        bool newContentOk = wyyRadio.Count == 1
            && MusicClient.IsMusicRadioResult(wyyRadio[0])
            && !MusicClient.CanOpenMusicAlbum(wyyRadio[0])
            && wyyRadioListQuery.Contains("type=wyy_radio_list", StringComparison.Ordinal)
            && qmkgUser.Count == 1
            && qmkgUser[0].Source == "qmkg"
            && qmkgUser[0].SingerId == "609e9d82242e358836"
            && MusicClient.IsMusicUserResult(qmkgUser[0])
            && vbusPrograms.Count == 1
            && vbusPrograms[0].Source == "vbus"
            && vbusPrograms[0].Name == "测试节目"
            && vbusPrograms[0].Singer == "测试用户"
            && vbusPrograms[0].Album == "测试专辑"
            && MusicClient.MusicPlaybackUrl(vbusPrograms[0]) == vbusSourcePlaybackUrl
            && MusicClient.IsPlayableMusicResult(vbusPrograms[0])
            && MusicClient.CanOpenMusicAlbum(vbusPrograms[0])
            && vbusAlbums.Count == 1
            && MusicClient.IsMusicAlbumResult(vbusAlbums[0])
            && vbusAlbums[0].Id == "799"
            && vbusAlbums[0].Singer == "26 个节目"
            && MusicClient.CanOpenMusicAlbum(vbusAlbums[0])
            && MusicClient.IsMusicUserResult(vbusUser);
        // Exact counts plus one known playlist entry and the first wyy rank entry pin the preset
        // tables. The vbus entries must be albums with blank Singer, named in new, hot, recommend
        // order, with ids that ProgramListTypeFromEntry maps back to those three types. "qi" must
        // return empty playlist, rank and category data.
        bool discoveryDataOk = playlistEntries.Count == 4
            && playlistEntries.All(MusicClient.IsMusicPlaylistResult)
            && playlistEntries.All(MusicClient.CanOpenMusicAlbum)
            && playlistEntries.Any(item => item.Name == "华语默写青春" && item.Id == "7279275468")
            && rankEntries.Count == 4
            && rankEntries[0].Name == "热歌榜"
            && rankEntries[0].Id == "3778678"
            && vbusRankEntries.Count == 3
            && vbusRankEntries.All(MusicClient.IsMusicAlbumResult)
            && vbusRankEntries.All(MusicClient.CanOpenMusicAlbum)
            && vbusRankEntries.All(item => string.IsNullOrWhiteSpace(item.Singer))
            && vbusRankEntries.Select(item => item.Name).SequenceEqual(new[] { "最新节目", "热门节目", "推荐节目" })
            && VBusClient.ProgramListTypeFromEntry(vbusRankEntries[0].Id) == "new"
            && VBusClient.ProgramListTypeFromEntry(vbusRankEntries[1].Id) == "hot"
            && VBusClient.ProgramListTypeFromEntry(vbusRankEntries[2].Id) == "recommend"
            && categoryEntries.Count == 1
            && categoryEntries[0].Url.Contains("kg_playlist", StringComparison.Ordinal)
            && categoryEntries[0].Url.Contains("gcid_3z9o6sq0zxz034", StringComparison.Ordinal)
            && categoryLabels.SequenceEqual(new[] { "热歌", "华语", "流行", "网络歌曲", "经典", "睡前" })
            && MusicClient.MusicPlatformPlaylistEntries("qi").Count == 0
            && MusicClient.MusicPlatformRankEntries("qi").Count == 0
            && MusicClient.MusicPlatformCategoryLabels("qi").Length == 0;
        // Declared with var, but the value is a bool flag like the others. It passes only if
        // string-typed duration and sizes parse as well as numeric ones.
        var stringNumberQuality = stringNumberParsed.Count == 1
            && stringNumberParsed[0].DurationSec == 269
            && stringNumberParsed[0].Qualities.Any(item => item.Label.StartsWith("母带", StringComparison.Ordinal));
        // Object qn entries must produce keys "qn" plus the object key, kind-specific labels, and
        // URLs with qn=<name>. Only master expects the .flac extension. No master-labelled quality
        // may use a qn=3 URL.
        bool parseQualityKeysOk = parsed.Count == 1
            && parsed[0].Qualities.Any(item => item.Key == "qnmaster" && item.Label.StartsWith("母带", StringComparison.Ordinal) && item.Url.Contains("qn=master", StringComparison.Ordinal))
            && parsed[0].Qualities.Any(item => item.Key == "qnatmos" && item.Label.StartsWith("全景声", StringComparison.Ordinal) && item.Url.Contains("qn=atmos", StringComparison.Ordinal))
            && parsed[0].Qualities.Any(item => item.Key == "qnhifi" && item.Label.StartsWith("HiFi", StringComparison.Ordinal) && item.Url.Contains("qn=hifi", StringComparison.Ordinal))
            && parsed[0].Qualities.Any(item => item.Key == "qnmaster" && item.ExpectedAudioExtension == ".flac")
            && !parsed[0].Qualities.Any(item => item.Label.StartsWith("母带", StringComparison.Ordinal) && item.Url.Contains("qn=3", StringComparison.Ordinal));
        // Starts from parseQualityKeysOk and extends it. For bools, &= does not short-circuit, so
        // every source in the loops is evaluated even after one fails.
        bool qualityApiOk = parseQualityKeysOk;
        foreach (string source in new[] { "wyy", "qq", "kw", "mg", "qi" })
        {
            // The qi source uses "qian" in the type path. Each fake song has three plain and three
            // object qn entries, so indices 0 to 2 are plain sizes and 3, 4, 5 are atmos, master
            // and z3d in array order. A song with fewer than six qualities throws on the index.
            string qualityPath = source == "qi" ? "qian" : source;
            var api = MusicClient.ParseMusicSongs("[{\"id\":\"1\",\"name\":\"test\",\"url\":\"/v2/music/api/?type=" + qualityPath + "_url&id=1&qn=0\",\"qn\":[\"1M\",\"2M\",\"3M\",{\"atmos\":\"4M\"},{\"master\":\"5M\"},{\"z3d\":\"6M\"}]}]", source, "song")[0];
            // For every listed source, atmos must be keyed "qnatmos" with no expected extension.
            // The master URL must switch from qn=0 to qn=master, and z3d must carry a "3D" label
            // with no expected extension. The third plain entry's URL must map to .flac through
            // ExpectedAudioExtensionForPlaybackUrl.
            qualityApiOk &= api.Qualities[3].Key == "qnatmos"
                && api.Qualities[3].ExpectedAudioExtension == ""
                && api.Qualities[4].Url.Contains("qn=master", StringComparison.Ordinal)
                && !api.Qualities[4].Url.Contains("qn=0", StringComparison.Ordinal)
                && api.Qualities[5].Label.StartsWith("3D", StringComparison.Ordinal)
                && api.Qualities[5].ExpectedAudioExtension == ""
                && MusicClient.ExpectedAudioExtensionForPlaybackUrl(api.Qualities[2].Url) == ".flac";
        }
        // With the second argument true, resolve attempts for an explicit qn=2 must be non-empty
        // and all keep qn=2, with no fallback to qn=0 or qn=1. The xmla calls above omit that
        // argument and must never try qn=2.
        foreach (string source in new[] { "wyy", "qq", "kg", "kw", "mg", "qian", "xmla", "qishui" })
        {
            var urls = MusicClient.MusicResolveAttempts("/v2/music/api/?type=" + source + "_url&id=1&qn=2", true);
            qualityApiOk &= urls.Count > 0
                && urls.All(url => url.Contains("qn=2", StringComparison.Ordinal)
                    && !url.Contains("qn=0", StringComparison.Ordinal)
                    && !url.Contains("qn=1", StringComparison.Ordinal));
        }
        // When the parse did not return exactly one song, an empty MusicQuality is used. Its empty
        // label makes the StartsWith checks false without throwing.
        var defaultQuality = parsed.Count == 1 ? MusicClient.SelectBatchMusicQuality(parsed[0], "default") : new MusicQuality("", "", "", "");
        var standardQuality = parsed.Count == 1 ? MusicClient.SelectBatchMusicQuality(parsed[0], "standard") : new MusicQuality("", "", "", "");
        var highQuality = parsed.Count == 1 ? MusicClient.SelectBatchMusicQuality(parsed[0], "high") : new MusicQuality("", "", "", "");
        var losslessQuality = parsed.Count == 1 ? MusicClient.SelectBatchMusicQuality(parsed[0], "lossless") : new MusicQuality("", "", "", "");
        var bestQuality = parsed.Count == 1 ? MusicClient.SelectBatchMusicQuality(parsed[0], "best") : new MusicQuality("", "", "", "");
        // For the qq song parsed earlier, "default" and "standard" must both select the standard
        // quality, "high" the high one and "lossless" the lossless one. "best" must reach the
        // master object entry. The input "flac" must normalize to the "lossless" preference.
        bool qualitySelectionOk = parsed.Count == 1
            && MusicClient.NormalizeBatchQualityPreference("flac") == "lossless"
            && MusicClient.BatchQualityPreferenceLabel("high") == "高品质优先"
            && defaultQuality.Label.StartsWith("标准", StringComparison.Ordinal)
            && standardQuality.Label.StartsWith("标准", StringComparison.Ordinal)
            && highQuality.Label.StartsWith("高品质", StringComparison.Ordinal)
            && losslessQuality.Label.StartsWith("无损", StringComparison.Ordinal)
            && bestQuality.Label.StartsWith("母带", StringComparison.Ordinal);
        // Requirement must return "xmla" for an xmla URL with qn=2 and that label. Matches must
        // accept an AAC audio at 128000 with zeros in the remaining fields. The attempt-order
        // checks then require qn=1 first, qn=0 after it, and no qn=2 or f=1 entries.
        bool xmlaPcmOk = userParsed.Count == 1
            && userParsed[0].Qualities.Count == 1
            && userParsed[0].Qualities[0].Key == ""
            && userParsed[0].Qualities[0].Url == userParsed[0].Url
            && !userParsed[0].Qualities[0].Label.Contains("无损", StringComparison.Ordinal)
            && MusicDownloadQuality.Requirement("/v2/music/api/?type=xmla_url&down=1&id=749833185&qn=2", "超高音质") == "xmla"
            && MusicDownloadQuality.Matches("xmla", new MusicDownloadQuality.Audio("AAC", 128000, 0, 0))
            && IndexOfContains(userResolveAttempts, "qn=1") == 0
            && IndexOfContains(userResolveAttempts, "qn=0") > IndexOfContains(userResolveAttempts, "qn=1")
            && IndexOfContains(userResolveAttempts, "qn=2") == -1
            && IndexOfContains(userResolveAttempts, "f=1") == -1
            && IndexOfContains(preferredUserResolveAttempts, "qn=1") == 0
            && IndexOfContains(preferredUserResolveAttempts, "qn=0") > IndexOfContains(preferredUserResolveAttempts, "qn=1")
            && IndexOfContains(preferredUserResolveAttempts, "qn=2") == -1;
        // Tag removal must not drop lyric text. Both the tagged and the untagged line keep their
        // words.
        bool rawLyricOk = parsedLyrics.Contains("第一句", StringComparison.Ordinal)
            && parsedLyrics.Contains("第二句", StringComparison.Ordinal)
            && !parsedLyrics.Contains("[00:", StringComparison.Ordinal)
            && !parsedLyrics.Contains("[ar:", StringComparison.Ordinal);
        // Direct audio is recognized by extension even with a query string, including .m4s, and an
        // m3u8 URL counts as direct video. vbus source URLs must be recognized by VBusClient but
        // not treated as resolvable music media, and AppendMusicKey must return them unchanged.
        // The failure text "empty data" must be detected and mapped to a user message containing a
        // specific phrase.
        bool resolvePolicyOk = MusicClient.IsDirectAudioUrl("https://example.com/a.flac?x=1")
            && MusicClient.IsDirectAudioUrl("https://example.com/audio.m4s")
            && MusicClient.IsDirectVideoMediaUrl("https://example.com/video.m3u8?x=1")
            && MusicClient.IsResolvableMusicMediaUrl("https://music.126.net/a")
            && MusicClient.IsResolvableMusicMediaUrl("https://example.com/video.mp4")
            && VBusClient.IsProgramSourceUrl(vbusSourcePlaybackUrl)
            && !MusicClient.IsResolvableMusicMediaUrl(vbusSourcePlaybackUrl)
            && MusicClient.AppendMusicKey(vbusSourcePlaybackUrl) == vbusSourcePlaybackUrl
            && MusicClient.IsResolvableMusicMediaUrl("http://ws.stream.kg.qq.com/test")
            && MusicClient.IsResolvableMusicMediaUrl("https://bgp.res-shybot.asia:28080/proxy_qishui_decrypt/file?token=1")
            && MusicClient.LooksLikeMusicApiFailure("empty data")
            && MusicClient.MusicApiUserErrorMessage("empty data").Contains("没有可用播放地址", StringComparison.Ordinal)
            && extractedHttpUrl == "https://music.126.net/song.mp3"
            && extractedStreamingUrl == "https://example.com/video.m3u8";
        // The fallback extension comes from the URL path and ignores the query. An unknown
        // extension with a generic content type gives no fallback, and "bad" normalizes to empty.
        // A lossless label expects .flac and is satisfied only when the result is actually .flac;
        // it fails for an .mp3 and for an unidentified binary.
        bool audioDownloadPolicyOk = EpisodeDownloadService.IsAudioDownloadTarget("https://example.com/a.m4a", "")
            && EpisodeDownloadService.FallbackAudioExtension("https://example.com/a.flac?x=1", "") == ".flac"
            && EpisodeDownloadService.FallbackAudioExtension("https://example.com/a.bin", "application/octet-stream") == ""
            && EpisodeDownloadService.NormalizeDownloadAudioExtension("bad") == ""
            && EpisodeDownloadService.ExpectedAudioExtensionFromQualityLabel("无损 30M") == ".flac"
            && !EpisodeDownloadService.IsAudioQualitySatisfied("无损 30M", ".flac", ".mp3", "https://example.com/a.mp3", "audio/mpeg")
            && !EpisodeDownloadService.IsAudioQualitySatisfied("无损 30M", ".flac", "", "https://example.com/a.bin", "application/octet-stream")
            && EpisodeDownloadService.IsAudioQualitySatisfied("无损 30M", ".flac", ".flac", "https://example.com/a.flac", "audio/flac");
        // The audio header self-check result is treated like any other flag.
        bool audioHeaderOk = RunAudioHeaderSelfCheck();
        // CamelCase naming lets JSON keys such as darkMode bind to DarkMode. The JSON holds only
        // two keys, so MusicSource and LastReadAdminChatMessageId keep their defaults. Whatever
        // MusicSource defaults to must normalize to "wyy", and the message id must be 0.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        var oldSettings = JsonSerializer.Deserialize<AppSettings>("{\"darkMode\":true,\"downloadRootDir\":\"\"}", options);
        bool settingsOk = oldSettings != null && oldSettings.DarkMode && MusicClient.NormalizeMusicSource(oldSettings.MusicSource) == "wyy" && oldSettings.LastReadAdminChatMessageId == 0;
        // From here on, checks are text searches over source strings returned by these helpers.
        // Every match is literal and ordinal, so reformatting, renaming or rewording a checked
        // line flips its flag even when behavior is unchanged.
        string mainForm = LoadWinFormsMainFormSource();
        LoadWinFormsPlayerFormSource();
        string musicClient = LoadMusicClientSource();
        // Paging rows, Enter/Space handling, context-dependent next/previous menu labels and a qq
        // source default must all be present. A removed search-history label must not appear
        // anywhere in the form source.
        bool uiOk = mainForm.Contains("private const string MusicPreviousPageListItem = \"上一页\";", StringComparison.Ordinal)
            && mainForm.Contains("private const string MusicNextPageListItem = \"下一页\";", StringComparison.Ordinal)
            && mainForm.Contains("rows.Add(MusicPreviousPageListItem);", StringComparison.Ordinal)
            && mainForm.Contains("rows.Add(MusicNextPageListItem);", StringComparison.Ordinal)
            && mainForm.Contains("if (IsMusicPreviousPageItemSelected())", StringComparison.Ordinal)
            && mainForm.Contains("if (IsMusicNextPageItemSelected())", StringComparison.Ordinal)
            && mainForm.Contains("await ShowPreviousMusicPageAsync();", StringComparison.Ordinal)
            && mainForm.Contains("await ShowNextMusicPageAsync();", StringComparison.Ordinal)
            && mainForm.Contains("private int MusicListIndexFromSongIndex(int songIndex)", StringComparison.Ordinal)
            && mainForm.Contains("private int MusicSongIndexFromListIndex(int listIndex)", StringComparison.Ordinal)
            && mainForm.Contains("if (e.KeyCode is Keys.Enter or Keys.Space)", StringComparison.Ordinal)
            && mainForm.Contains("PlayRelativeMedia(1)", StringComparison.Ordinal)
            && mainForm.Contains("ConfigureShortcutMenuItem(_playbackNextItem, musicContext ? \"下一曲\" : \"下一级\", ShortcutNext);", StringComparison.Ordinal)
            && mainForm.Contains("ConfigureShortcutMenuItem(_playbackPreviousItem, musicContext ? \"上一曲\" : \"上一级\", ShortcutPrevious);", StringComparison.Ordinal)
            && mainForm.Contains("? MusicClient.SourceQq", StringComparison.Ordinal)
            && !mainForm.Contains("好听搜索记录", StringComparison.Ordinal);
        // Cuts the music branch out of GoBack, from the music-tab condition up to the tools/mine
        // condition that follows it. If either marker is not found, or they are out of order, the
        // block is empty and every index below is -1.
        int goBackStart = mainForm.IndexOf("private void GoBack()", StringComparison.Ordinal);
        int goBackMusicStart = goBackStart < 0 ? -1 : mainForm.IndexOf("if (CurrentMainPage == _haotingTab)", goBackStart, StringComparison.Ordinal);
        int goBackReaderStart = goBackMusicStart < 0 ? -1 : mainForm.IndexOf("if (CurrentMainPage == _toolsTab || CurrentMainPage == _mineTab)", goBackMusicStart, StringComparison.Ordinal);
        string goBackMusicBlock = goBackMusicStart < 0 || goBackReaderStart <= goBackMusicStart ? "" : mainForm.Substring(goBackMusicStart, goBackReaderStart - goBackMusicStart);
        int comboCloseIndex = goBackMusicBlock.IndexOf("if (_musicSearchTypeCombo.ContainsFocus)", StringComparison.Ordinal);
        int comboToListIndex = goBackMusicBlock.IndexOf("_musicSourceCombo.Focus();", StringComparison.Ordinal);
        int sourceComboIndex = goBackMusicBlock.IndexOf("if (_musicSourceCombo.ContainsFocus)", StringComparison.Ordinal);
        // The FocusTabsForReader searches start at their guarding condition, so each one finds the
        // call inside that branch rather than an earlier one.
        int sourceToTabsIndex = sourceComboIndex < 0 ? -1 : goBackMusicBlock.IndexOf("FocusTabsForReader();", sourceComboIndex, StringComparison.Ordinal);
        int navigationCloseIndex = goBackMusicBlock.IndexOf("if (IsMainNavigationFocused())", StringComparison.Ordinal);
        int navigationToTabsIndex = navigationCloseIndex < 0 ? -1 : goBackMusicBlock.IndexOf("FocusTabsForReader();", navigationCloseIndex, StringComparison.Ordinal);
        int pageCacheIndex = goBackMusicBlock.IndexOf("if (RestorePreviousMusicPageState())", StringComparison.Ordinal);
        int cacheToSearchBoxIndex = goBackMusicBlock.IndexOf("_musicSearchBox.Focus();", StringComparison.Ordinal);
        // Requires this order inside the block: search-type combo check, focus to the source
        // combo, source combo check, tabs focus, navigation check, tabs focus, page-state restore.
        // The order encodes back navigation stepping from the innermost control outward. Because
        // -1 sorts lowest, a marker that is not found after a present one fails these comparisons.
        bool musicComboBackOk = comboCloseIndex >= 0
            && comboToListIndex > comboCloseIndex
            && comboToListIndex < sourceComboIndex
            && sourceToTabsIndex > sourceComboIndex
            && sourceToTabsIndex < navigationCloseIndex
            && navigationToTabsIndex > navigationCloseIndex
            && navigationToTabsIndex < pageCacheIndex;
        // After restoring the previous page state, the branch must focus the search box later in
        // the same block.
        bool backToSearchOk = pageCacheIndex >= 0
            && cacheToSearchBoxIndex > pageCacheIndex;
        // The main list must be activated only through the Enter key. Any MouseClick or
        // DoubleClick handler on _list, or the named mouse activation method, fails this flag.
        bool mainListEnterOnlyOk = mainForm.Contains("else if (e.KeyCode == Keys.Enter)", StringComparison.Ordinal)
            && mainForm.Contains("await ActivateSelectionAsync();", StringComparison.Ordinal)
            && !mainForm.Contains("_list.MouseClick += ", StringComparison.Ordinal)
            && !mainForm.Contains("_list.DoubleClick += ", StringComparison.Ordinal)
            && !mainForm.Contains("ActivateMainListMouseClickAsync", StringComparison.Ordinal);
        // Paging rows must be added after the results loop, previous before next. Selection tests
        // must treat index _musicResults.Count as the first extra row, with the next row shifted
        // by one when a previous row exists. Example: with 20 results and a previous page,
        // previous is row 20 and next is row 21.
        int musicResultsLoop = mainForm.IndexOf("foreach (MusicSong song in _musicResults)", StringComparison.Ordinal);
        int musicPreviousRow = mainForm.IndexOf("rows.Add(MusicPreviousPageListItem);", StringComparison.Ordinal);
        int musicNextRow = mainForm.IndexOf("rows.Add(MusicNextPageListItem);", StringComparison.Ordinal);
        bool musicPaginationTogetherOk = musicResultsLoop >= 0
            && musicPreviousRow > musicResultsLoop
            && musicNextRow > musicPreviousRow
            && mainForm.Contains("_musicList.SelectedIndex == _musicResults.Count", StringComparison.Ordinal)
            && mainForm.Contains("_musicList.SelectedIndex == _musicResults.Count + (HasMusicPreviousPageItem() ? 1 : 0)", StringComparison.Ordinal);
        // Each test is a substring check over the whole form source. Any text that contains one of
        // these strings anywhere, including inside a longer identifier or label, fails this flag.
        bool musicInlineButtonsRemovedOk = !mainForm.Contains("_musicPrevButton", StringComparison.Ordinal)
            && !mainForm.Contains("_musicPlayPauseButton", StringComparison.Ordinal)
            && !mainForm.Contains("_musicNextButton", StringComparison.Ordinal)
            && !mainForm.Contains("ToggleMusicPlayback", StringComparison.Ordinal)
            && !mainForm.Contains("停止播放音乐", StringComparison.Ordinal)
            && !mainForm.Contains("播放音乐", StringComparison.Ordinal);
        // The play-mode menu must show the current mode label in its text and accessible name.
        // Check states are set from the mode rather than by CheckOnClick. The next-index method
        // must branch on single-stop, random and reverse, a shuffle order list with reset and
        // shuffle helpers must exist, and the MusicAutoAdvanceMessage name must not appear.
        bool musicLoopModeUiOk = mainForm.Contains("var playMode = new ToolStripMenuItem(\"播放模式\")", StringComparison.Ordinal)
            && mainForm.Contains("var loopSequence = new ToolStripMenuItem(\"顺序播放\")", StringComparison.Ordinal)
            && mainForm.Contains("var loopRandom = new ToolStripMenuItem(\"随机播放\")", StringComparison.Ordinal)
            && mainForm.Contains("var loopSingleStop = new ToolStripMenuItem(\"单曲播放\")", StringComparison.Ordinal)
            && mainForm.Contains("var loopReverse = new ToolStripMenuItem(\"倒序播放\")", StringComparison.Ordinal)
            && mainForm.Contains("playMode.DropDownItems.Add(loopSequence);", StringComparison.Ordinal)
            && mainForm.Contains("loopItem.CheckOnClick = false;", StringComparison.Ordinal)
            && mainForm.Contains("string playModeText = \"播放模式：\" + MusicClient.MusicLoopModeLabel(loopMode);", StringComparison.Ordinal)
            && mainForm.Contains("playMode.AccessibleName = playModeText + \"，有子菜单\";", StringComparison.Ordinal)
            && mainForm.Contains("loopSequence.Checked = loopMode == MusicClient.LoopModeSequence;", StringComparison.Ordinal)
            && mainForm.Contains("loopRandom.Checked = loopMode == MusicClient.LoopModeRandom;", StringComparison.Ordinal)
            && !mainForm.Contains("new ToolStripMenuItem(\"循环\")", StringComparison.Ordinal)
            && !mainForm.Contains("AccessibleName = \"循环，有子菜单\"", StringComparison.Ordinal)
            && mainForm.Contains("private int MusicTargetIndexForLoopMode(int direction, bool autoAdvance)", StringComparison.Ordinal)
            && mainForm.Contains("if (loopMode == MusicClient.LoopModeSingleStop)", StringComparison.Ordinal)
            && mainForm.Contains("if (loopMode == MusicClient.LoopModeRandom)", StringComparison.Ordinal)
            && mainForm.Contains("if (loopMode == MusicClient.LoopModeReverse)", StringComparison.Ordinal)
            && mainForm.Contains("int nextIndex = MusicTargetIndexForLoopMode(1, true);", StringComparison.Ordinal)
            && mainForm.Contains("private List<int> _musicShuffleOrder = [];", StringComparison.Ordinal)
            && mainForm.Contains("private void ResetMusicShuffleOrder(IReadOnlyList<int> playable, int current)", StringComparison.Ordinal)
            && mainForm.Contains("private static void ShuffleMusicIndices(List<int> indices)", StringComparison.Ordinal)
            && !mainForm.Contains("MusicAutoAdvanceMessage", StringComparison.Ordinal);
        // Playback resolution must be cancellable. Required are a request counter that is
        // incremented, a CancellationTokenSource for the pending resolve, and a current-request
        // test on both id and token. keepQuality must be passed as true whenever a quality was
        // selected.
        bool musicPlaybackCancelUiOk = mainForm.Contains("private int _musicPlaybackRequestId;", StringComparison.Ordinal)
            && mainForm.Contains("private CancellationTokenSource? _musicPlaybackResolveCts;", StringComparison.Ordinal)
            && mainForm.Contains("CancelPendingMusicPlaybackResolve();", StringComparison.Ordinal)
            && mainForm.Contains("ResolveMusicMediaUrlAsync(playUrl, cts.Token, keepQuality: selectedQuality != null)", StringComparison.Ordinal)
            && mainForm.Contains("IsCurrentMusicPlaybackRequest(requestId, cts)", StringComparison.Ordinal)
            && mainForm.Contains("_musicPlaybackRequestId++;", StringComparison.Ordinal);
        // Copying a direct link must pass a VIP check, resolve playUrl and copy the resolved URL;
        // copying playUrl itself is ruled out. The copy is also tied to a request-id and disposal
        // test after the await.
        bool musicDirectLinkUiOk = mainForm.Contains("var copyDirectLink = new ToolStripMenuItem(\"复制直链\")", StringComparison.Ordinal)
            && mainForm.Contains("copyDirectLink.Click += async (_, _) => await CopySelectedMusicDirectLinkAsync();", StringComparison.Ordinal)
            && mainForm.Contains("_musicMenu.Items.Add(copyDirectLink);", StringComparison.Ordinal)
            && mainForm.Contains("copyDirectLink.Visible = playable;", StringComparison.Ordinal)
            && mainForm.Contains("private async Task CopySelectedMusicDirectLinkAsync()", StringComparison.Ordinal)
            && mainForm.Contains("string playUrl = MusicClient.MusicPlaybackUrl(song);", StringComparison.Ordinal)
            && mainForm.Contains("await EnsureVipForPlaybackOrDownloadAsync(this)", StringComparison.Ordinal)
            && mainForm.Contains("await _musicClient.ResolveMusicMediaUrlAsync(playUrl)", StringComparison.Ordinal)
            && mainForm.Contains("CopyTextToClipboard(directUrl, \"音频直链已复制。\", this);", StringComparison.Ordinal)
            && mainForm.Contains("requestId != _musicDirectLinkRequestId || IsDisposed || Disposing", StringComparison.Ordinal)
            && !mainForm.Contains("CopyTextToClipboard(playUrl, \"音频直链已复制。\"", StringComparison.Ordinal);
        bool musicPlaylistMvUiOk = mainForm.Contains("var playMv = new ToolStripMenuItem(\"播放 MV\")", StringComparison.Ordinal)
            && mainForm.Contains("var downloadMv = new ToolStripMenuItem(\"下载 MV\")", StringComparison.Ordinal)
            && mainForm.Contains("MusicClient.IsMusicPlaylistResult(song)", StringComparison.Ordinal)
            && mainForm.Contains("await PlaySelectedMusicMvAsync();", StringComparison.Ordinal)
            && mainForm.Contains("private async Task PlayMusicMvAsync(int position)", StringComparison.Ordinal)
            && mainForm.Contains("private async Task DownloadSelectedMusicMvAsync()", StringComparison.Ordinal)
            && mainForm.Contains("private async Task<DownloadItemResult> DownloadMusicMvItemAsync", StringComparison.Ordinal)
            && mainForm.Contains("private bool _currentPlaybackIsMusicMv;", StringComparison.Ordinal)
            && mainForm.Contains("musicmv://", StringComparison.Ordinal)
            && mainForm.Contains("DownloadDirectoryForMusicMv", StringComparison.Ordinal);
        // Discovery buttons must be configured with their labels and positions 0, 2 and 3. Their
        // click handlers must call the playlist, MV search, category and rank methods, and the
        // result counter must be reset to 0.
        bool musicDiscoveryUiOk = mainForm.Contains("private readonly FlowLayoutPanel _musicDiscoveryPanel = new ResponsiveToolbar();", StringComparison.Ordinal)
            && mainForm.Contains("ConfigureMusicDiscoveryButton(_musicPlaylistButton, \"歌单\", 0);", StringComparison.Ordinal)
            && mainForm.Contains("ConfigureMusicDiscoveryButton(_musicCategoryButton, \"分类推荐\", 2);", StringComparison.Ordinal)
            && mainForm.Contains("ConfigureMusicDiscoveryButton(_musicRankButton, \"排行榜\", 3);", StringComparison.Ordinal)
            && mainForm.Contains("_musicPlaylistButton.Click += (_, _) => ShowMusicPlatformPlaylists();", StringComparison.Ordinal)
            && mainForm.Contains("_musicMvButton.Click += (_, _) => StartMusicTypedSearch(MusicClient.SearchTypeMv);", StringComparison.Ordinal)
            && mainForm.Contains("_musicCategoryButton.Click += async (_, _) => await ShowMusicCategoryRecommendationsAsync();", StringComparison.Ordinal)
            && mainForm.Contains("_musicRankButton.Click += (_, _) => ShowMusicPlatformRanks();", StringComparison.Ordinal)
            && mainForm.Contains("private void ShowMusicPresetPlaylistResults", StringComparison.Ordinal)
            && mainForm.Contains("MusicClient.MusicPlatformCategoryEntries(_selectedMusicSource, category)", StringComparison.Ordinal)
            && mainForm.Contains("_lastMusicResultCount = 0;", StringComparison.Ordinal);
        // Session handling must refresh under a lock and refresh again after an unauthorized
        // response. It must use the AccountSessionPolicy interval and its definitive-failure test,
        // and request playback status when loading the current user.
        bool accountRefreshPolicyOk = mainForm.Contains("private async Task<UserSession?> RequireFreshUserSessionLockedAsync", StringComparison.Ordinal)
            && mainForm.Contains("private async Task<T?> ExecuteAuthenticatedRequestAsync<T>", StringComparison.Ordinal)
            && mainForm.Contains("private async Task<UserSession?> RefreshAfterUnauthorizedAsync", StringComparison.Ordinal)
            && mainForm.Contains("RefreshAccessTokenIfNeededLockedAsync", StringComparison.Ordinal)
            && mainForm.Contains("AccountSessionPolicy.RefreshIntervalMs", StringComparison.Ordinal)
            && mainForm.Contains("AccountSessionPolicy.IsDefinitiveRefreshFailure(ex)", StringComparison.Ordinal)
            && mainForm.Contains("await _apiClient.GetCurrentUserAsync(refreshed, requirePlaybackStatus: playbackCheck);", StringComparison.Ordinal);
        string apiClientSource = LoadHaoZhuiApiClientSource();
        string musicServerSource = LoadMusicServerSource();
        // Music traffic must go through the app's own API. The client calls the proxy methods,
        // client and server both name /api/music/upstream and /api/music/resolve, and neither
        // source may contain an ApiKey constant, the upstream API path, a direct GET on playUrl or
        // the proxy key name.
        bool musicProxyOnlyOk = musicClient.Contains("GetMusicUpstreamProxyTextAsync(", StringComparison.Ordinal)
            && musicClient.Contains("ResolveMusicUpstreamMediaUrlAsync(", StringComparison.Ordinal)
            && apiClientSource.Contains("\"/api/music/upstream\"", StringComparison.Ordinal)
            && apiClientSource.Contains("\"/api/music/resolve\"", StringComparison.Ordinal)
            && musicServerSource.Contains("'/api/music/upstream'", StringComparison.Ordinal)
            && musicServerSource.Contains("'/api/music/resolve'", StringComparison.Ordinal)
            && !musicClient.Contains("public const string ApiKey", StringComparison.Ordinal)
            && !musicClient.Contains("shybot.top/v2/music/api/", StringComparison.Ordinal)
            && !musicClient.Contains("GetTextAsync(_http, MusicApiUrl(", StringComparison.Ordinal)
            && !musicClient.Contains("new HttpRequestMessage(HttpMethod.Get, playUrl)", StringComparison.Ordinal)
            && !apiClientSource.Contains("shybot.top/v2/music/api/", StringComparison.Ordinal)
            && !apiClientSource.Contains("MUSIC_PROXY_API_KEY", StringComparison.Ordinal);
        string modelsSource = LoadModelsSource();
        // The AI analysis dialog must show a state label, stay open with its success text, and
        // signal a TaskCompletionSource created with RunContinuationsAsynchronously when it
        // closes; the analysis run awaits that signal. Online TTS goes through an authenticated
        // request with a failure prefix, and no volume-ducking members may remain. The API client
        // must ask for sentence-per-line output, and models must default MusicAutoAnalysisEnabled
        // to false.
        bool musicAiTtsOk = mainForm.Contains("private const string ShortcutMusicAnalysis = \"music_analysis\";", StringComparison.Ordinal)
            && mainForm.Contains("new(ShortcutMusicAnalysis, \"AI分析\", Keys.Control | Keys.I)", StringComparison.Ordinal)
            && mainForm.Contains("_ = SubmitSelectedMusicAnalysisAsync();", StringComparison.Ordinal)
            && mainForm.Contains("private async Task SubmitSelectedMusicAnalysisAsync()", StringComparison.Ordinal)
            && mainForm.Contains("Text = \"提交AI分析\"", StringComparison.Ordinal)
            && mainForm.Contains("Text = \"正在提交AI分析请稍后。\"", StringComparison.Ordinal)
            && mainForm.Contains("var state = new Label", StringComparison.Ordinal)
            && mainForm.Contains("const string successMessage = \"AI分析提交成功。\";", StringComparison.Ordinal)
            && mainForm.Contains("UpdateSubmitState(successMessage, allowClose: false);", StringComparison.Ordinal)
            && !mainForm.Contains("MessageBox.Show(dialog, successMessage,", StringComparison.Ordinal)
            && mainForm.Contains("new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)", StringComparison.Ordinal)
            && mainForm.Contains("RunSubmittedMusicAnalysisAsync(song, session, lyrics, submitDialogClosed.Task)", StringComparison.Ordinal)
            && mainForm.Contains("submitDialogClosed.TrySetResult(true);", StringComparison.Ordinal)
            && mainForm.Contains("await submitDialogClosed;", StringComparison.Ordinal)
            && mainForm.Contains("autoCloseTimer.Start();", StringComparison.Ordinal)
            && mainForm.Contains("Announce(\"分析成功。\");", StringComparison.Ordinal)
            && mainForm.Contains("Text = \"复制到剪贴板\"", StringComparison.Ordinal)
            && mainForm.Contains("Text = \"语音朗读\"", StringComparison.Ordinal)
            && mainForm.Contains("dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));", StringComparison.Ordinal)
            && mainForm.Contains("text.Focus();", StringComparison.Ordinal)
            && !mainForm.Contains("aiAnalysis.Click += (_, _) => ToggleMusicAutoAnalysis();", StringComparison.Ordinal)
            && !mainForm.Contains("aiAnalysis.Click += async (_, _) => await ShowSelectedMusicAnalysisAsync();", StringComparison.Ordinal)
            && mainForm.Contains("MusicTtsAudioResult? audio = await ExecuteAuthenticatedRequestAsync", StringComparison.Ordinal)
            && mainForm.Contains("_apiClient.GenerateMusicTtsAudioAsync(current, text, title, cancellation)", StringComparison.Ordinal)
            && mainForm.Contains("在线朗读失败：", StringComparison.Ordinal)
            && !mainForm.Contains("已改用本机朗读", StringComparison.Ordinal)
            && !mainForm.Contains("FadeMusicVolumeForAnalysisAsync", StringComparison.Ordinal)
            && !mainForm.Contains("MusicAnalysisDuckVolume", StringComparison.Ordinal)
            && !mainForm.Contains("keepDuckedMusicVolume", StringComparison.Ordinal)
            && !mainForm.Contains("RestoreMusicAnalysisVolume", StringComparison.Ordinal)
            && !mainForm.Contains("_musicAnalysisVolumeDucked", StringComparison.Ordinal)
            && !mainForm.Contains("_musicAnalysisVolumeBeforeDuck", StringComparison.Ordinal)
            && apiClientSource.Contains("\"formatHint\"", StringComparison.Ordinal)
            && apiClientSource.Contains("\"lineFormat\"", StringComparison.Ordinal)
            && apiClientSource.Contains("\"sentence_per_line\"", StringComparison.Ordinal)
            && apiClientSource.Contains("FormatMusicAnalysisForReader", StringComparison.Ordinal)
            && apiClientSource.Contains("AddSentenceLines(output, line);", StringComparison.Ordinal)
            && apiClientSource.Contains("\"/api/music/tts\"", StringComparison.Ordinal)
            && modelsSource.Contains("public sealed record MusicTtsAudioResult", StringComparison.Ordinal)
            && modelsSource.Contains("bool MusicAutoAnalysisEnabled = false", StringComparison.Ordinal);
        // The API client's overall timeout must be 240 seconds, and the analysis call must pass
        // its own 180-second timeout.
        bool musicAiTimeoutOk = apiClientSource.Contains("Timeout = TimeSpan.FromSeconds(240)", StringComparison.Ordinal)
            && apiClientSource.Contains("\"/api/music/analysis\", body, session.Token, TimeSpan.FromSeconds(180)", StringComparison.Ordinal);
        // The four tab title constants must match exactly, including their declarations.
        bool tabTitlesOk = mainForm.Contains("private const string VideoTabTitle = \"好追\";", StringComparison.Ordinal)
            && mainForm.Contains("private const string TvTabTitle = \"好看\";", StringComparison.Ordinal)
            && mainForm.Contains("private const string MusicTabTitle = \"好听\";", StringComparison.Ordinal)
            && mainForm.Contains("private const string MineTabTitle = \"我的\";", StringComparison.Ordinal);
        // The source combo must keep a fixed accessible name and an empty description. It must not
        // announce the selected source or copy the source label into its accessible name.
        bool musicSourceAnnouncementOk = !mainForm.Contains("private void AnnouncePlain(string text)", StringComparison.Ordinal)
            && mainForm.Contains("_musicSourceCombo.AccessibleName = \"来源\";", StringComparison.Ordinal)
            && mainForm.Contains("_musicSourceCombo.AccessibleDescription = \"\";", StringComparison.Ordinal)
            && !mainForm.Contains("Announce(MusicClient.MusicSourceLabel(_selectedMusicSource));", StringComparison.Ordinal)
            && !mainForm.Contains("Announce(MusicClient.MusicSourceLabel(_selectedMusicSource) + \"。\")", StringComparison.Ordinal)
            && !mainForm.Contains("_musicSourceCombo.AccessibleName = MusicClient.MusicSourceLabel(_selectedMusicSource);", StringComparison.Ordinal)
            && !mainForm.Contains("_musicSourceCombo.AccessibleName = \"来源：\";", StringComparison.Ordinal);
        // Hooks must exist for radio results, direct user songs and vbus program lists. Radio
        // lists that are not collections must use a limit of 9999. The saved source must pass
        // through NormalizeSelectableMusicSource.
        bool musicNewContentUiOk = mainForm.Contains("MusicClient.IsMusicRadioResult(song)", StringComparison.Ordinal)
            && mainForm.Contains("MusicClient.SupportsDirectMusicUserSongs(source)", StringComparison.Ordinal)
            && mainForm.Contains("bool directWorks = song != null", StringComparison.Ordinal)
            && mainForm.Contains("await OpenMusicAlbumPageAsync(user, 1, true);", StringComparison.Ordinal)
            && mainForm.Contains("vbus ? \"节目推荐\" : \"排行榜\"", StringComparison.Ordinal)
            && mainForm.Contains("VBusClient.IsProgramListEntry", StringComparison.Ordinal)
            && mainForm.Contains("radio && !MusicClient.SupportsMusicRadioCollection(album) ? 9999", StringComparison.Ordinal)
            && mainForm.Contains("MusicClient.NormalizeSelectableMusicSource(_settings.MusicSource)", StringComparison.Ordinal);
        // Flags print in this fixed order as name=True or name=False. These names are what a
        // reader of the console output sees.
        Console.WriteLine("musicNormalize=" + ok);
        Console.WriteLine("musicLoopModeValues=" + loopModes);
        Console.WriteLine("musicQuery=" + queryOk);
        Console.WriteLine("musicSearchTypeValues=" + searchTypeOk);
        Console.WriteLine("musicParse=" + parseOk);
        Console.WriteLine("musicUserParse=" + parseUserOk);
        Console.WriteLine("musicQishuiParse=" + parseQishuiOk);
        Console.WriteLine("musicKugouSingleQuality=" + parseKugouSingleQualityOk);
        Console.WriteLine("musicPlaylistMvParse=" + parsePlaylistMvOk);
        Console.WriteLine("musicNewContent=" + newContentOk);
        Console.WriteLine("musicDiscoveryData=" + discoveryDataOk);
        Console.WriteLine("musicStringNumberParse=" + stringNumberQuality);
        Console.WriteLine("musicQualityApi=" + qualityApiOk);
        Console.WriteLine("musicBatchQualitySelection=" + qualitySelectionOk);
        Console.WriteLine("musicXimalayaQuality=" + xmlaPcmOk);
        Console.WriteLine("musicLyrics=" + rawLyricOk);
        Console.WriteLine("musicResolvePolicy=" + resolvePolicyOk);
        Console.WriteLine("musicAudioDownloadPolicy=" + audioDownloadPolicyOk);
        Console.WriteLine("musicAudioHeader=" + audioHeaderOk);
        Console.WriteLine("musicOldSettings=" + settingsOk);
        Console.WriteLine("musicUiNavigation=" + uiOk);
        Console.WriteLine("musicComboBackHierarchy=" + musicComboBackOk);
        Console.WriteLine("musicBackToSearch=" + backToSearchOk);
        Console.WriteLine("mainListEnterOnly=" + mainListEnterOnlyOk);
        Console.WriteLine("musicPaginationTogether=" + musicPaginationTogetherOk);
        Console.WriteLine("musicInlineButtonsRemoved=" + musicInlineButtonsRemovedOk);
        Console.WriteLine("musicLoopModeUi=" + musicLoopModeUiOk);
        Console.WriteLine("musicPlaybackCancel=" + musicPlaybackCancelUiOk);
        Console.WriteLine("musicDirectLink=" + musicDirectLinkUiOk);
        Console.WriteLine("musicPlaylistMvUi=" + musicPlaylistMvUiOk);
        Console.WriteLine("musicDiscoveryUi=" + musicDiscoveryUiOk);
        Console.WriteLine("accountRefreshPolicy=" + accountRefreshPolicyOk);
        Console.WriteLine("musicProxyOnly=" + musicProxyOnlyOk);
        Console.WriteLine("musicAiTts=" + musicAiTtsOk);
        Console.WriteLine("musicAiTimeout=" + musicAiTimeoutOk);
        Console.WriteLine("tabTitles=" + tabTitlesOk);
        Console.WriteLine("musicSourceAnnouncement=" + musicSourceAnnouncementOk);
        Console.WriteLine("musicNewContentUi=" + musicNewContentUiOk);
        // The asynchronous parity check runs synchronously through GetAwaiter().GetResult(). The
        // method blocks until it finishes, and any exception it throws propagates as itself rather
        // than wrapped in an AggregateException.
        bool androidParityOk = MusicParitySelfCheck.RunAsync().GetAwaiter().GetResult();
        Console.WriteLine("musicAndroidParity=" + androidParityOk);
        // Returns 0 only when the parity flag and every flag printed above are true, and 13
        // otherwise. An exception thrown earlier leaves the method without returning any code.
        return androidParityOk && ok && loopModes && queryOk && searchTypeOk && parseOk && parseUserOk && parseQishuiOk && parseKugouSingleQualityOk && parsePlaylistMvOk && newContentOk && discoveryDataOk && stringNumberQuality && qualityApiOk && qualitySelectionOk && xmlaPcmOk && rawLyricOk && resolvePolicyOk && audioDownloadPolicyOk && audioHeaderOk && settingsOk && uiOk && musicComboBackOk && backToSearchOk && mainListEnterOnlyOk && musicPaginationTogetherOk && musicInlineButtonsRemovedOk && musicLoopModeUiOk && musicPlaybackCancelUiOk && musicDirectLinkUiOk && musicPlaylistMvUiOk && musicDiscoveryUiOk && accountRefreshPolicyOk && musicProxyOnlyOk && musicAiTtsOk && musicAiTimeoutOk && tabTitlesOk && musicSourceAnnouncementOk && musicNewContentUiOk ? 0 : 13;
    }
}
