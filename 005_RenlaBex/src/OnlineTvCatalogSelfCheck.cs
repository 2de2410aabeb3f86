/*
 * Checks the live-TV catalog builder against hand-made playlists and line lists, and writes a JSON
 * audit of a captured source snapshot. Run builds M3U text, TXT text or LiveLine arrays and feeds
 * them through OnlineTvLiveSourceCatalog parsing and OnlineTvClient.BuildCatalog. It then asserts
 * on the resulting categories, local areas, channel names and line counts; Require records each
 * failed assertion instead of stopping, so one run reports every failure. Audit turns each
 * successful snapshot source into M3U text with BuildM3u, builds a catalog from private sources
 * only, probes public sources for fixed names, and serialises each channel through Summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class OnlineTvCatalogSelfCheck
{
    /// <summary>
    /// Returns true only when no check recorded a failure. Lookups such as First(c =&gt; c.Name ==
    /// "中央台") and Single(...) throw when nothing matches, so a missing fixed category or a wrong
    /// match count ends the run with an exception instead of a recorded failure.
    /// </summary>
    public static bool Run()
    {
        List<string> failures = [];
        List<(string Group, string Name, string Url)> rows = [];
        for (int i = 0; i < 34; i++)
            rows.Add((i % 2 == 0 ? "央视 · 主频" : "央卫 · 备频", i % 2 == 0 ? "CCTV1" : "CCTV-1② (1080p)",
                $"https://tv.example.test/{i}.m3u8"));
        // Each extra row has a unique URL so later checks can find it by URL fragment. The rows
        // cover a CCTV16 4K simulcast, CCTV4 regional feeds, 4K and 8K channels, one local name
        // used by two provinces, radio and movie groups, and language satellite channels.
        rows.AddRange(new[]
        {
            ("央卫 · 备频", "CCTV16(4K)", "https://tv.example.test/16-4k.m3u8"),
            ("央视 · 主频", "CCTV16", "https://tv.example.test/16.m3u8"),
            ("央卫 · 环球", "CCTV4欧洲", "https://tv.example.test/europe.m3u8"),
            ("央卫 · 环球", "CCTV4美洲", "https://tv.example.test/america.m3u8"),
            ("央卫 · 环球", "CCTV4", "https://tv.example.test/asia.m3u8"),
            ("央卫 · 备频", "CCTV4K", "https://tv.example.test/4k.m3u8"),
            ("央卫 · 备频", "CCTV8K", "https://tv.example.test/8k.m3u8"),
            ("山东专区", "济南新闻综合", "https://tv.example.test/jinan.m3u8"),
            ("四川专区", "成都新闻综合", "https://tv.example.test/chengdu.m3u8"),
            ("河南专区", "都市频道", "https://tv.example.test/henan-city.m3u8"),
            ("上海专区", "都市频道", "https://tv.example.test/shanghai-city.m3u8"),
            ("广东专区2", "广东体育②", "https://tv.example.test/gd-sport.m3u8"),
            ("广播电台", "山东广播", "https://tv.example.test/radio.m3u8"),
            ("影视轮播", "四川电影", "https://tv.example.test/movie.m3u8"),
            ("卫视 · 主频", "内蒙古蒙语卫视", "https://tv.example.test/mongolian.m3u8"),
            ("卫视 · 主频", "西藏藏语卫视", "https://tv.example.test/tibetan.m3u8")
        });
        // Each row becomes an #EXTINF line and a URL line. AppendLine adds Environment.NewLine
        // after the embedded "\n", so the parser receives mixed line endings on Windows.
        var text = new StringBuilder("#EXTM3U\n");
        foreach (var row in rows)
            text.AppendLine($"#EXTINF:-1 group-title=\"{row.Group}\",{row.Name}\n{row.Url}");
        // The whole playlist is parsed as one source, and 0 is passed as BuildCatalog's second
        // argument; Audit passes its private-source count in that position.
        var catalog = OnlineTvClient.BuildCatalog(OnlineTvLiveSourceCatalog.ParseAllLines(text.ToString(),
            LiveRequestHeaders.Empty, "测试私有源"), 0);
        var central = catalog.Categories.First(c => c.Name == "中央台");
        // The group titles carry words such as 专区, 主频 and 备频; none of them may leak into any
        // channel name.
        Require(!catalog.AllChannels.Any(c => c.Name.Contains("专区") || c.Name.Contains("主频") || c.Name.Contains("备频")),
            "source group appeared in channel name", failures);
        Require(central.Channels.FirstOrDefault(c => c.Name == "CCTV-1 综合")?.Lines.Count == 34,
            "same-channel alternatives were split or truncated", failures);
        var cctv16 = central.Channels.FirstOrDefault(c => c.Name == "CCTV-16 奥林匹克");
        // CCTV16 and CCTV16(4K) must end up as one channel with two lines, and only one central
        // channel name may contain 奥林匹克.
        Require(cctv16?.Lines.Count == 2 && central.Channels.Count(c => c.Name.Contains("奥林匹克")) == 1,
            "CCTV16 quality simulcasts were not merged", failures);
        if (cctv16 is not null)
            Require(OnlineTvLineQualityPolicy.Apply(cctv16, cctv16.Lines).Count == 2,
                "4K alternative was discarded after merge", failures);
        // Regression: distinct feeds from different provinces must not merge by local name.
        foreach (var area in new[] { "山东", "四川", "河南", "上海", "广东" })
            Require(catalog.LocalAreas.Any(a => a.Name == area && a.Channels.Any(c => c.Lines.Count > 0)),
                "prepared local channels hidden: " + area, failures);
        // 都市频道 appears under both 河南专区 and 上海专区. Each area's first 都市 channel with lines must hold
        // only its own URLs; for example, every 河南 line must contain "henan-city".
        foreach (var pair in new[]
                 {
                     ("河南", "henan-city"),
                     ("上海", "shanghai-city")
                 })
        {
            var local = catalog.LocalAreas.FirstOrDefault(a => a.Name == pair.Item1);
            var channel = local?.Channels.FirstOrDefault(c => c.Name.Contains("都市") && c.Lines.Count > 0);
            Require(channel is not null && channel.Lines.All(l => l.Url.Contains(pair.Item2)),
                "same local name mixed across regions: " + pair.Item1, failures);
        }
        // Regression: non-TV source groups must not become fake channels.
        Require(!catalog.AllChannels.Any(c => c.Lines.Any(l => l.Url.Contains("/radio.") || l.Url.Contains("/movie."))),
            "non-TV group entered channel catalog", failures);
        // Each language satellite channel must appear under 卫视台 with exactly one line, not merged
        // into the province's main satellite channel.
        foreach (var name in new[] { "内蒙古蒙语卫视", "西藏藏语卫视" })
            Require(catalog.Categories.First(c => c.Name == "卫视台").Channels.Any(c => c.Name == name && c.Lines.Count == 1),
                "language satellite channel missing: " + name, failures);
        // The bare CCTV4 row uses the "/asia." URL; exactly one central channel may carry it.
        Require(central.Channels.Count(c => c.Lines.Any(l => l.Url.Contains("/asia."))) == 1,
            "CCTV4 default and Asia duplicated", failures);
        // For every variant, exactly one central channel may hold that URL and that channel must
        // have only that one line. This keeps CCTV4欧洲, CCTV4美洲 and the bare CCTV4 apart, and keeps
        // CCTV4K and CCTV8K out of CCTV4.
        foreach (var variant in new[] { "europe", "america", "asia", "4k", "8k" })
            Require(central.Channels.Count(c => c.Lines.Any(l => l.Url.EndsWith("/" + variant + ".m3u8"))) == 1
                && central.Channels.Where(c => c.Lines.Any(l => l.Url.EndsWith("/" + variant + ".m3u8"))).All(c => c.Lines.Count == 1),
                "different CCTV program feeds merged: " + variant, failures);
        // The first entry has tvg-id CCTV4.cn but the display name CCTV4(欧洲). A lookup for CCTV4
        // must return exactly the as.m3u8 URL, so the explicit regional name wins over the tvg-id.
        Require(OnlineTvLiveSourceCatalog.ParseLinesFor("#EXTM3U\n#EXTINF:-1 tvg-id=\"CCTV4.cn\",CCTV4(欧洲)\nhttps://tv.example.test/eu.m3u8\n#EXTINF:-1,CCTV4\nhttps://tv.example.test/as.m3u8\n", LiveRequestHeaders.Empty, "", ["CCTV4"]).Select(l => l.Url).SequenceEqual(["https://tv.example.test/as.m3u8"]),
            "incorrect tvg-id overrode explicit regional feed", failures);
        // The same cgtn-america URL is given once as a TXT "name,url" line and once as an M3U
        // entry with tvg-id CCTV4. A lookup for CCTV4 must return zero lines in both formats.
        foreach (string wrongRoute in new[] {
                     "CCTV4中文国际,https://tv.example.test/cgtn-america.m3u8\n",
                     "#EXTM3U\n#EXTINF:-1 tvg-id=\"CCTV4\",CCTV4中文国际\nhttps://tv.example.test/cgtn-america.m3u8\n"
                 })
            Require(OnlineTvLiveSourceCatalog.ParseLinesFor(wrongRoute, LiveRequestHeaders.Empty, "", ["CCTV4"]).Count == 0,
                "canonical Asia key bypassed known wrong-program URL block", failures);
        // Regression: generic TVG-ID/headword equivalence must not merge distinct programs.
        foreach ((string name, string tvgId) in new[] { ("大湾区海外", "大湾区卫视"), ("内蒙古蒙古语综合", "内蒙古卫视"), ("苏州4K", "苏州") })
        {
            // Each case puts a generic tvg-id on a more specific display name, for example tvg-id
            // 苏州 on 苏州4K. A lookup by the tvg-id must find nothing, while a lookup by the display
            // name must find the single entry.
            string distinctSource = $"#EXTM3U\n#EXTINF:-1 tvg-id=\"{tvgId}\",{name}\nhttps://tv.example.test/version.m3u8\n";
            Require(OnlineTvLiveSourceCatalog.ParseLinesFor(distinctSource, LiveRequestHeaders.Empty, "", [tvgId]).Count == 0,
                "generic tvg-id merged distinct program: " + name, failures);
            Require(OnlineTvLiveSourceCatalog.ParseLinesFor(distinctSource, LiveRequestHeaders.Empty, "", [name]).Count == 1,
                "explicit program was lost: " + name, failures);
        }
        // In TXT format, a lookup for 苏州4K must return only uhd.m3u8, so the plain city name 苏州
        // does not count as a match.
        Require(OnlineTvLiveSourceCatalog.ParseLinesFor("苏州,https://tv.example.test/general.m3u8\n苏州4K,https://tv.example.test/uhd.m3u8\n", LiveRequestHeaders.Empty, "", ["苏州4K"]).Select(line => line.Url).SequenceEqual(["https://tv.example.test/uhd.m3u8"]),
            "TXT UHD identity matched generic city name", failures);
        // The five entries are 风云足球 in a paid group, an ungrouped CCTV风云足球, JC乡村频道 in a generic
        // local group, a finished match in a dated sports group, and 江津新闻综合 under 四川频道.
        var namedCatalog = OnlineTvClient.BuildCatalog(OnlineTvLiveSourceCatalog.ParseAllLines(
            "#EXTM3U\n#EXTINF:-1 group-title=\"央视付费频道\",风云足球\nhttps://tv.example.test/paid1.m3u8\n#EXTINF:-1,CCTV风云足球\nhttps://tv.example.test/paid2.m3u8\n#EXTINF:-1 group-title=\"地方台直播\",JC乡村频道\nhttps://tv.example.test/local.m3u8\n#EXTINF:-1 group-title=\"体育-昨天09-22\",上海 vs 老虎队|完场\nhttps://tv.example.test/event.m3u8\n#EXTINF:-1 group-title=\"四川频道\",江津新闻综合\nhttps://tv.example.test/jiangjin.m3u8\n",
            LiveRequestHeaders.Empty, "直播1"), 0);
        var namedCentral = namedCatalog.Categories.First(c => c.Name == "中央台");
        // The two 风云足球 spellings must form the only central channel, with two lines. Fixed
        // channels absent from the source must not show up as empty entries.
        Require(namedCentral.Channels.Count == 1 && namedCentral.Channels[0].Lines.Count == 2,
            "bare CCTV alias failed to merge or absent fixed channels remained", failures);
        Require(namedCatalog.Categories.First(c => c.Name == "卫视台").Channels.Count == 0,
            "absent satellite channels remained", failures);
        // Exactly two local areas are expected: 其他地区 holding JC乡村 and 重庆 holding 江津新闻综合. So the
        // match entry creates no local channel, and the 四川 group title does not claim 江津.
        Require(namedCatalog.LocalAreas.Count == 2 && namedCatalog.LocalAreas.All(a => a.Channels.All(c => c.Lines.Count > 0)),
            "empty local channels or sports program entered list", failures);
        Require(namedCatalog.LocalAreas.Any(a => a.Name == "其他地区" && a.Channels.Any(c => c.Name == "JC乡村")),
            "source local channel without region was lost", failures);
        Require(namedCatalog.LocalAreas.Any(a => a.Name == "重庆" && a.Channels.Any(c => c.Name == "江津新闻综合")),
            "explicit city was overridden by upstream group", failures);
        // Retired source supersets must yield empty fixed root categories.
        var emptyCatalog = OnlineTvClient.BuildCatalog([], 0);
        Require(emptyCatalog.LocalAreas.Count == 0 && emptyCatalog.Categories.Where(c => c.Name is "中央台" or "卫视台").All(c => c.Channels.Count == 0),
            "retired source channels remained visible", failures);
        // LiveLine arguments here are name, URL, an empty string, headers, group and an empty
        // string; the index i keeps each URL unique. Five lines must yield five channels in four
        // areas: 甘肃 two, 青海 one, 湖南 one, and a fourth area holding 云, which is not asserted.
        var mixedLocalCatalog = OnlineTvClient.BuildCatalog(new[]
        {
            ("西宁新闻综合", "甘肃青海"), ("永昌综合", "甘肃青海"), ("渭源新闻", "甘肃青海"),
            ("云", "地方台直播"), ("湖南快乐购", "地方台直播")
        }.Select((item, i) => new LiveLine(item.Item1, $"https://tv.example.test/mixed-{i}.m3u8", "",
            LiveRequestHeaders.Empty, item.Item2, "")).ToList(), 0);
        Require(mixedLocalCatalog.LocalAreas.Sum(a => a.Channels.Count) == 5 && mixedLocalCatalog.LocalAreas.Count == 4,
            "regional seed duplicated or dropped a source channel", failures);
        Require(mixedLocalCatalog.LocalAreas.First(a => a.Name == "甘肃").Channels.Count == 2
            && mixedLocalCatalog.LocalAreas.First(a => a.Name == "青海").Channels.Count == 1,
            "mixed province group hid or misclassified local stations", failures);
        // Source-backed local shopping stations remain immutable source evidence, not a local policy allowlist.
        Require(mixedLocalCatalog.LocalAreas.First(a => a.Name == "湖南").Channels.Any(c => c.Name == "湖南快乐购"),
            "source-backed local shopping station hidden by legacy policy", failures);
        // 五星体育 appears in two unrelated groups and must become one 上海 channel with two lines. 四海钓鱼
        // must be the only channel in 北京, 浙江 must hold one channel, and 中国天气 must land in 中央台
        // despite its group.
        var specialCatalog = OnlineTvClient.BuildCatalog(new[]
        {
            ("五星体育", "体育频道"), ("五星体育", "港澳台"), ("四海钓鱼", "体育频道"),
            ("新昌休闲影视Not247", "电影频道"), ("中国天气", "中数传媒")
        }.Select((item, i) => new LiveLine(item.Item1, $"https://tv.example.test/other-{i}.m3u8", "", LiveRequestHeaders.Empty, item.Item2, "")).ToList(), 0);
        Require(specialCatalog.Categories.First(c => c.Name == "中央台").Channels.Any(c => c.Name == "中国天气"),
            "national weather channel in paid group missing", failures);
        Require(specialCatalog.LocalAreas.First(a => a.Name == "上海").Channels.Single().Lines.Count == 2,
            "sports alternatives in unrelated source groups were lost", failures);
        Require(specialCatalog.LocalAreas.First(a => a.Name == "北京").Channels.Single().Name == "四海钓鱼"
            && specialCatalog.LocalAreas.First(a => a.Name == "浙江").Channels.Count == 1,
            "TV stations in specialized groups missing", failures);
        LiveLine[] automaticLines =
        [
            new("CCTV1", "https://tv.example.test/Case.m3u8", "", new("", "", "", "a"), "", ""),
            new("CCTV1", "https://tv.example.test/Case.m3u8", "", new("", "", "", "b"), "", ""),
            new("CCTV1", "https://tv.example.test/case.m3u8", "", new("", "", "", "a"), "", "")
        ];
        Require(OnlineTvClient.BuildCatalog(automaticLines, 0).Categories.First(c => c.Name == "中央台").Channels
                .First(c => c.Name == "CCTV-1 综合").Lines.Count == 3,
            "headers or case-sensitive stream path was discarded", failures);
        // GetUninitializedObject skips the constructor and field initialisers, so no window is
        // created. The two collections keyed by (URL, headers) are set by hand; without them the
        // private methods would meet null fields.
        var form = (WinFormsMainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(WinFormsMainForm));
        typeof(WinFormsMainForm).GetField("_liveAutoSwitchTriedUrls", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(form, new HashSet<(string, LiveRequestHeaders)>());
        typeof(WinFormsMainForm).GetField("_liveLineBadUntilMs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(form, new Dictionary<(string, LiveRequestHeaders), long>());
        typeof(WinFormsMainForm).GetMethod("MarkLiveLineAsBad", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(form, [automaticLines[0]]);
        Require((int)typeof(WinFormsMainForm).GetMethod("FindNextLiveLineIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(form, [automaticLines, 0])! == 1,
            "automatic switch skipped distinct header alternative", failures);
        foreach (var failure in failures) Console.WriteLine("FAIL " + failure);

        // Regression: retain source groups and explicit local matches without toponym scoring.
        var broad = OnlineTvClient.BuildCatalog(new[]
        {
            ("RTHK31","港澳台"),("港台电视31","港澳台频道"),("香港卫视","港澳台频道"),
            ("靖天映畫","台湾"),("靖天映画","港澳台频道"),("東森購物一台","台湾"),
            ("区域新台","台湾"),("DreamWorks 夢工廠動畫","台湾"),("MOMO親子台","台湾"),
            ("中学生","中数传媒"),("CCTV14","少儿卡通"),("海南少儿","少儿卡通"),
            ("海南广播电视总台少儿频道","海南频道"),("金鹰纪实","地方台直播"),
            ("CCTV5","港澳台"),("广东体育","港澳台"),("sky sport mmotogp ᴴᴰ","体育频道"),
            ("咪咕-体育日报","🏆咪咕体育专区🏆"),("咪咕-24小时城市联赛轮播台","🏆咪咕体育专区🏆"),
            ("咪咕-赛事最经典","🏆咪咕体育专区🏆"),("咪咕-体坛名栏汇","🏆咪咕体育专区🏆"),
            ("香港队 vs 广东队|完场","🏀篮球赛事"),("咪咕体育在下面一组","咪咕体育"),
            ("公共电台","台湾"),("公共電台","台湾"),("公共廣播","台湾"),("台湾剧专区","电视剧直播")
        }.Select((row, i) => new LiveLine(row.Item1, "https://tv.example.test/three-" + i + ".m3u8", "直播1", LiveRequestHeaders.Empty, row.Item2, "")).ToArray(), 0);
        // The three special categories are read from one catalog built from 27 rows of mixed
        // aliases, traditional characters, event listings and group names. The expected sizes are
        // 5, 5 and 7 channels.
        var hmtCategory = broad.Categories.First(c => c.Name == "港澳台");
        var childrenCategory = broad.Categories.First(c => c.Name == "少儿频道");
        var sportsCategory = broad.Categories.First(c => c.Name == "赛事直播");
        Require(hmtCategory.Channels.Count == 5 && childrenCategory.Channels.Count == 5 && sportsCategory.Channels.Count == 7,
            "source group channels lost or non-channel entries included", failures);
        // ChannelKey normalises a display name. Exactly one 港澳台 channel must have the key
        // RTHKTV31, and it must carry two lines.
        Require(hmtCategory.Channels.Single(c => OnlineTvChannelNamePolicy.ChannelKey(c.Name) == "RTHKTV31").Lines.Count == 2,
            "RTHK aliases split", failures);
        Require(hmtCategory.Channels.Single(c => OnlineTvChannelNamePolicy.ChannelKey(c.Name) == "靖天映画").Lines.Count == 2,
            "traditional HMT aliases split", failures);
        Require(childrenCategory.Channels.Single(c => OnlineTvChannelNamePolicy.ChannelKey(c.Name) == "海南少儿").Lines.Count == 2,
            "children alias lines lost", failures);
        Require(sportsCategory.Channels.Any(c => OnlineTvChannelNamePolicy.ChannelKey(c.Name) == "CCTV5")
                && sportsCategory.Channels.Any(c => OnlineTvChannelNamePolicy.ChannelKey(c.Name) == "赛事最经典"),
            "linear sports channel missing", failures);
        // 金鹰纪实 from 地方台直播 must be placed in the 湖南 area and not in the children category.
        Require(broad.LocalAreas.Any(a => a.Name == "湖南" && a.Channels.Any(c => c.Name == "金鹰纪实")),
            "documentary incorrectly classified as children", failures);
        Require(new[] { hmtCategory, childrenCategory, sportsCategory }.All(c => c.Channels.All(ch => ch.Lines.Count > 0)),
            "special category retained empty placeholders", failures);
        // Regression: an empty/failed upstream keeps all source-owned root categories empty.
        Require(emptyCatalog.Categories.Where(c => c.Name is "港澳台" or "少儿频道" or "赛事直播").All(c => c.Channels.Count == 0),
            "empty source retained special channels", failures);
        // Five untagged names must yield exactly four channels. Names that merely contain FM or MV
        // must not be dropped as radio, and a radio name must not be added as television.
        Require(OnlineTvClient.BuildCatalog(new[]
        {
            "BFM Business (1080p)","MVS TV","Example Radio TV","杭州明珠","Example FM"
        }.Select((name,i) => new LiveLine(name,"https://tv.example.test/names-" + i + ".m3u8","",LiveRequestHeaders.Empty,"","")).ToList(),0).AllChannels.Count==4,
            "FM/MV substrings hid television or radio appeared as television", failures);
        foreach (var failure in failures) Console.WriteLine("tvCatalogFailure=" + failure);
        // Writes a machine-readable pass flag and the failure count; the return value matches the
        // pass flag.
        Console.WriteLine("tvCatalogSelfCheck=" + (failures.Count == 0) + " failures=" + failures.Count);
        return failures.Count == 0;
    }

    /// <summary>
    /// Never throws; it only appends message when condition is false, so Run can continue through
    /// every remaining check.
    /// </summary>
    private static void Require(bool condition, string message, List<string> failures)
    {
        if (!condition) failures.Add(message);
    }

    /// <summary>
    /// The snapshot root needs a "sources" array whose items have ok, sourceName, private and
    /// entries; GetProperty throws when one is missing. Sources with ok false are skipped. Public
    /// sources are kept as M3U text for name lookups, while private sources are parsed into the
    /// catalog lines.
    /// </summary>
    public static int Audit(string snapshotPath, string outputPath)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(snapshotPath));
        var lines = new List<LiveLine>();
        int privateSourceCount = 0;
        var publicSources = new List<(string Name, string Text)>();
        foreach (JsonElement source in document.RootElement.GetProperty("sources").EnumerateArray())
        {
            if (!source.GetProperty("ok").GetBoolean()) continue;
            string sourceName = source.GetProperty("sourceName").GetString() ?? "";
            if (!source.GetProperty("private").GetBoolean())
            {
                publicSources.Add((sourceName, BuildM3u(source)));
                continue;
            }
            privateSourceCount++;
            lines.AddRange(OnlineTvLiveSourceCatalog.ParseAllLines(BuildM3u(source),
                LiveRequestHeaders.Empty, sourceName));
        }
        // Only private-source lines reach the catalog, and their source count goes in as the
        // second argument.
        LiveCatalog catalog = OnlineTvClient.BuildCatalog(lines, privateSourceCount);
        // Audit exact matching against all public sources, including suspect feeds.
        var knownNames = new[] { "康巴卫视", "安多卫视", "CETV3", "CCTV电视指南" }
            .Select(name => new
            {
                name,
                lines = publicSources.SelectMany(source => OnlineTvLiveSourceCatalog.ParseLinesFor(
                    source.Text, LiveRequestHeaders.Empty, source.Name, [name])).Select(line => line.PlaybackKey).Distinct().Count()
            }).ToArray();
        // Local and radio roots are excluded from categories because local areas are listed
        // separately under localAreas.
        var result = new
        {
            privateRowCount = lines.Count,
            knownNames,
            categories = catalog.Categories.Where(c => !c.IsLocalRoot && !c.IsRadioRoot).Select(c => new
            {
                name = c.Name,
                channels = c.Channels.Count,
                channelNames = c.Channels.Select(Summary)
            }).ToArray(),
            localAreas = catalog.LocalAreas.Select(a => new
            {
                name = a.Name,
                channels = a.Channels.Count,
                channelNames = a.Channels.Select(Summary)
            }).ToArray()
        };
        File.WriteAllText(outputPath, JsonSerializer.Serialize(result, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }), new UTF8Encoding(false));
        // The console summary reports counts only; "tests" holds the number of parsed private
        // lines. Audit returns 0 once both outputs are written.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            tests = lines.Count,
            categories = catalog.Categories.Select(c => new { name = c.Name, channels = c.Channels.Count }),
            localAreas = catalog.LocalAreas.Count,
            localChannels = catalog.LocalAreas.Sum(a => a.Channels.Count)
        }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        return 0;
    }

    /// <summary>
    /// Every entry must have group, tvgId, tvgName, name and streamId properties. Each entry
    /// becomes an #EXTINF line and a URL under the .invalid host whose file name is the streamId,
    /// so Summary can read the id back from the URL path.
    /// </summary>
    internal static string BuildM3u(JsonElement source)
    {
        var m3u = new StringBuilder("#EXTM3U\n");
        foreach (JsonElement entry in source.GetProperty("entries").EnumerateArray())
        {
            // Quotes become &quot; so a value cannot close the attribute early, and CR/LF become
            // spaces so each entry stays on one #EXTINF line. A null value becomes "".
            string Value(string key) => (entry.GetProperty(key).GetString() ?? "")
                .Replace("\"", "&quot;").Replace("\n", " ").Replace("\r", " ");
            // All three attributes are written on every entry, even when empty, and the display
            // name follows the comma.
            m3u.AppendLine($"#EXTINF:-1 group-title=\"{Value("group")}\" tvg-id=\"{Value("tvgId")}\" tvg-name=\"{Value("tvgName")}\",{Value("name")}");
            m3u.AppendLine(@"https://tv-audit.invalid/" + Value("streamId") + ".m3u8");
        }
        return m3u.ToString();
    }

    /// <summary>
    /// Projects a channel for the audit JSON. lineNames recovers each stream's file name without
    /// extension, which for Audit-built lines is the snapshot streamId. new Uri throws on a
    /// relative or malformed URL.
    /// </summary>
    internal static object Summary(LiveChannel channel) => new
    {
        name = channel.Name,
        key = OnlineTvChannelNamePolicy.ChannelKey(channel.Name),
        lines = channel.Lines.Count,
        lookupNames = channel.LookupNames,
        lineNames = channel.Lines.Select(l => Path.GetFileNameWithoutExtension(new Uri(l.Url).AbsolutePath)).ToArray()
    };
}
