/*
 * Normalizes IPTV channel names and sorts channels into categories. CleanName strips decorations
 * from a name. NameKey turns the cleaned text into a compact key, using the catalog normalization
 * when that yields anything. ChannelKey then maps the key through Aliases to one canonical
 * spelling; Aliases is built once at type initialization by running every listed variant through
 * NameKey. The category predicates test names, groups or these canonical keys against fixed lists
 * and regular expressions, and every regex call goes through NamePatterns, which compiles each
 * distinct pattern once and reuses it.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>Shared IPTV channel naming and channel category decisions.</summary>
internal static class OnlineTvChannelNamePolicy
{
    /// <summary>
    /// Province-level names without a 省 or 市 suffix; LocalAreaHint only ever returns members of
    /// this set or "".
    /// </summary>
    internal static readonly HashSet<string> LocalAreas = ["北京", "上海", "天津", "河北", "安徽", "福建", "山东", "陕西", "黑龙江", "广西", "海南", "江苏", "浙江", "广东", "深圳", "辽宁", "湖南", "湖北", "四川", "吉林", "山西", "河南", "云南", "甘肃", "西藏", "江西", "新疆", "宁夏", "内蒙古", "贵州", "青海", "重庆"];

    /// <summary>Extracts a province/municipality prefix only from an independent IPTV pack/theme group.</summary>
    public static string LocalAreaHint(string value)
    {
        // Only the first whitespace-separated token counts: a trailing 专区/地方/频道/电视台/电视 plus any
        // digits or circled numbers is removed, then trailing 省 or 市, e.g. "广东省电视台2" becomes "广东省"
        // and then "广东". Null or empty input gives one empty token, which is not in the set.
        var fullArea = NamePatterns.Replace(NamePatterns.Split((value ?? "").Trim(), @"\s+")[0], @"(?:专区|地方|频道|电视台|电视)?[0-9①-⑳]*$", "").TrimEnd('省', '市');
        return LocalAreas.Contains(fullArea) ? fullArea : "";
    }

    /// <summary>Removes decorative quality and resolution suffixes while keeping protected names such as CCTV4K.</summary>
    public static string CleanName(string value)
    {
        // Only these four entities are decoded, and full-width plus and parentheses become ASCII
        // so the bracket patterns below also catch "（高清）".
        var name = (value ?? "").Trim().Replace("&amp;", "&").Replace("&quot;", "\"").Replace("&#39;", "'").Replace('＋', '+').Replace('（', '(').Replace('）', ')');
        var pack = NamePatterns.Match(name, @"^(\S+)\s+(.+)$");
        // Drops a leading pack word followed by a space, either exactly 地方 or an area plus 地方,
        // e.g. "江苏地方 南京新闻" becomes "南京新闻"; a first token like "BRTV" is kept.
        if (pack.Success && (pack.Groups[1].Value == "地方" || (pack.Groups[1].Value.EndsWith("地方") && LocalAreaHint(pack.Groups[1].Value).Length > 0)))
            name = pack.Groups[2].Value.Trim();
        string previous;
        // Repeats until a pass changes nothing, because removing one suffix can expose another:
        // "CCTV1 高清(1080P)" loses "(1080P)" on the first pass, then "高清", ending as "CCTV1".
        do
        {
            previous = name;
            name = NamePatterns.Replace(name, @"(?i)\s*\[(?:Not 24/7|Geo-blocked)\]\s*$", "").Trim();
            name = NamePatterns.Replace(name, @"[①-⑳]+$", "").Trim();
            name = NamePatterns.Replace(name, @"(?i)\s*[\[(](?:[0-9]{3,4}[PI]|[48]K|UHD|FHD|HD|SD|H\.?26[45]|HEVC|AVC|IPV[46]|HDR|高清|超高清|超清|标清)[\])]\s*$", "").Trim();
            // The guard compares the name without spaces, underscores or hyphens, so "CCTV-4K"
            // keeps its 4K. "CCTV4K 高清" still loses 高清, because its compact form fails the exact
            // match; the next pass then finds "CCTV4K" protected.
            if (!NamePatterns.IsMatch(NamePatterns.Replace(name, @"[\s_-]", ""), @"(?i)^(?:CCTV[48]K|苏州4K)$"))
                name = NamePatterns.Replace(name, @"(?i)(?:[0-9]{3,4}[PI]|[48]K|UHD|FHD|HD|SD|超高清|高清|超清|蓝光|标清|频道)$", "").Trim();
        }
        while (name != previous);
        // If cleaning leaves nothing, e.g. a bare "HD", the trimmed input is returned as given,
        // without the entity decoding above.
        return name.Length == 0 ? (value ?? "").Trim() : name;
    }

    /// <summary>Returns a stable match key; regional and city versions remain distinct.</summary>
    public static string ChannelKey(string value)
    {
        var name = (value ?? "").Trim();
        // Only CCTV/CGTN/CETV names lose a dotted two-letter suffix and an optional @ tag, e.g.
        // "CCTV1.cn@SD" becomes "CCTV1" before keying.
        if (NamePatterns.IsMatch(name, @"(?i)^(?:CCTV|CGTN|CETV).+\.[a-z]{2}(?:@[^ ]+)?$"))
            name = NamePatterns.Replace(name, @"(?i)\.[a-z]{2}(?:@[^ ]+)?$", "");
        var key = NameKey(name);
        // An unlisted key comes back as its own normalized form, so different spellings only meet
        // when the alias table lists them. Listed keys return the literal canonical strings
        // written in ChannelAliases, such as "CCTV5+" or "CCTV14", which the predicates below
        // compare against.
        return Aliases.GetValueOrDefault(key, key);
    }

    /// <summary>Applies app-wide local station naming to generic city source entries without renaming global CCTV/CETV channels.</summary>
    public static string LocalChannelName(string value, string group)
    {
        var local = CleanName(value);
        var area = LocalAreaHint(group);
        // 体育休闲 is not in the generic list below, so the Jiangsu case gets its own rule.
        if (area == "江苏" && local == "体育休闲")
            return "江苏体育休闲";
        // Only these exact generic names get the province prefix: group "湖南 地方" with value
        // "新闻(HD)" cleans to "新闻" and returns "湖南新闻", while "长沙新闻" stays unchanged.
        if (area.Length > 0 && NamePatterns.IsMatch(local, @"^(?:都市|新闻|综合|新闻综合|经济|公共|生活|影视|文艺|教育|少儿|体育|科教|经济生活|文旅)$"))
            return area + local;
        return local;
    }

    /// <summary>
    /// True for the canonical CCTV14 key, child-oriented name keywords in simplified or traditional
    /// script (case-insensitive), or a children's group.
    /// </summary>
    public static bool IsChildrenChannel(string name, string group)
        => ChannelKey(name) == "CCTV14" || NamePatterns.IsMatch(name, @"少儿|少兒|卡通|动漫|動漫|儿童|兒童|幼儿|幼兒|动画|動畫|親子|亲子|中学生|中學生|DreamWorks|Nick Jr|达文西|達文西", RegexOptions.IgnoreCase) || NamePatterns.IsMatch(group, @"少儿|少兒|卡通|儿童|兒童");
    /// <summary>
    /// Name keywords are matched case-insensitively; the group test only looks for 港澳 and 台湾/台灣.
    /// </summary>
    public static bool IsHmtChannel(string name, string group)
        => NamePatterns.IsMatch(name, @"凤凰|鳳凰|香港|港台|澳门|澳門|澳视|澳視|莲花|蓮花|TVB|翡翠|明珠|RTHK|HOY|台湾|台灣|中天|东森|東森|民视|民視|三立|台视|台視|华视|華視|中视|中視", RegexOptions.IgnoreCase) || NamePatterns.IsMatch(group, "港澳|台湾|台灣");
    /// <summary>
    /// The tests run in order: the four linear rails, the canonical CCTV sports keys (which need
    /// the alias table to produce "CCTV5+" exactly), sports keywords in the name, and finally an
    /// ordinal substring test on the group.
    /// </summary>
    public static bool IsSportsChannel(string name, string group)
        => IsLinearSportsChannel(name) || NamePatterns.IsMatch(ChannelKey(name), @"^CCTV(?:5|5[+]|16|FYZQ|TAIQIU|GOLF)$") || NamePatterns.IsMatch(name, @"体育|體育|运动|運動|SPORT|ESPORT|网球|網球|高球|博斯|垂钓|垂釣|钓鱼|釣魚|武术|武術|車迷TV|车迷TV", RegexOptions.IgnoreCase) || group.Contains("体育频道", StringComparison.Ordinal);
    public static bool IsLinearSportsChannel(string name)
    {
        // Compares canonical keys, so an alias spelling such as "咪咕-体育日报" counts through its
        // mapping.
        var key = ChannelKey(name);
        return key == "体育日报" || key == "24小时城市联赛轮播台" || key == "赛事最经典" || key == "体坛名栏汇";
    }
    /// <summary>
    /// Matches radio, carousel and on-demand style groups, groups beginning with 体育 and an ASCII or
    /// full-width hyphen, and sport emoji; null is treated as empty and never matches.
    /// </summary>
    public static bool IsNonTvGroup(string value)
        => NamePatterns.IsMatch(value ?? "", @"广播|电台|RADIO|影视轮播|春晚小品|电影专区|音乐专区|直播中国|电影直播|电视剧直播|综艺直播|纪录片直播|历年春晚|赛事|^体育[-－]|咪咕体育专区|🏀|⚽|🎾|🏓|🎱|⚾|🥊|🚴|🎮|🎣", RegexOptions.IgnoreCase);

    /// <summary>
    /// A canonical key that contains 购物 or ends in 购 counts as shopping.
    /// </summary>
    public static bool IsShoppingChannel(string value)
        => ChannelKey(value).Contains("购物") || ChannelKey(value).EndsWith("购");
    public static bool HasExplicitIdentity(string value)
    {
        // The dictionary keys are the NameKey forms of every listed spelling, so any alias variant
        // counts, as does a key with a CCTV, CGTN or CETV prefix.
        var key = NameKey(value);
        return Aliases.ContainsKey(key) || key == "苏州4K" || key.StartsWith("CCTV", StringComparison.Ordinal) || key.StartsWith("CGTN", StringComparison.Ordinal) || key.StartsWith("CETV", StringComparison.Ordinal);
    }

    /// <summary>Returns the province mapping for well-known city/local channels that have no province word.</summary>
    public static string KnownLocalArea(string value)
    {
        // Prefix rules run before the exact-name lookup: "深圳都市" yields 深圳, while "深圳卫视" skips that
        // rule and, matching nothing else, yields "".
        var name = CleanName(value);
        if (name.StartsWith("深圳", StringComparison.Ordinal) && !name.Contains("卫视")) return "深圳";
        if (name.StartsWith("江津", StringComparison.Ordinal)) return "重庆";
        if (name == "五星体育") return "上海";
        if (name == "四海钓鱼") return "北京";
        if (name.StartsWith("新昌", StringComparison.Ordinal)) return "浙江";
        return name switch
        {
            "环球旅游" => "北京",
            "国学" or "武术世界" => "河南",
            "财富天下" => "江苏",
            "快乐垂钓" => "湖南",
            _ => ""
        };
    }

    public static bool IsKnownPaidMovieChannel(string value)
    {
        // Compares canonical keys, so the alias "CHC高清电影" also counts as CHC影迷电影.
        var key = ChannelKey(value);
        return key == "CHC家庭影院" || key == "CHC动作电影" || key == "CHC影迷电影";
    }

    /// <summary>Filters named program rails that appear in otherwise valid configured masters.</summary>
    public static bool IsNonChannel(string value)
    {
        var key = ChannelKey(value);
        return key == "CCTV512" || key == "咪咕体育在下面一组";
    }

    /// <summary>Detects audio-only source names; short domains must not be mistaken for this code.</summary>
    public static bool IsAudioOnlyName(string value)
    {
        // Television markers are checked first and win, so "RADIO TV" is not audio-only. Otherwise
        // a radio word anywhere marks audio, as does FM with no Latin letter directly before or
        // after it: "FM93.8" matches, "HIFM" does not.
        var upper = value.ToUpperInvariant();
        if (new[] { "TV", "电视", "電視", "TELEVISION", "RADIOVIS", "RADIOVIDEO", "可视化" }.Any(upper.Contains) == true) return false;
        return new[] { "RADIO", "广播", "廣播", "电台", "電台" }.Any(upper.Contains) == true || NamePatterns.IsMatch(upper, @"(?:^|[^A-Z])FM(?:[^A-Z]|$)");
    }

    private static string NameKey(string value)
    {
        var cleaned = CleanName(value);
        // The cleaned 苏州4K is returned directly, without catalog normalization.
        if (cleaned == "苏州4K") return cleaned;
        // A non-empty catalog result wins; otherwise spaces, underscores and hyphens are removed
        // and the rest is uppercased invariantly.
        var liveKey = OnlineTvLiveSourceCatalog.NormalizeName(cleaned);
        if (liveKey.Length > 0) return liveKey;
        return NamePatterns.Replace(cleaned, @"[\s_-]", "").ToUpperInvariant();
    }

    private static Dictionary<string, string> ChannelAliases()
    {
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        // Stores the canonical name and each variant under its NameKey, all pointing to the
        // literal canonical string. Because the indexer assigns, a later Add overwrites an earlier
        // mapping for the same key, so call order settles conflicts.
        static void Add(string key, string[] names, ref Dictionary<string, string> target)
        { target[NameKey(key)] = key; foreach (var n in names) target[NameKey(n)] = key; }
        // CCTV1 to CCTV17 take their variants from the catalog; number 4 is filed under CCTV4ASIA,
        // so the catalog names for cctv4 resolve to the Asia feed.
        for (var n = 1; n <= 17; n++) Add(n == 4 ? "CCTV4ASIA" : "CCTV" + n, OnlineTvLiveSourceCatalog.CctvNamesFor($"cctv{n}"), ref aliases);
        foreach (var id in new[] { "cctv5plus", "cctv4k", "cctv8k", "cctvfyjc", "cctvdyjc", "cctvhjjc", "cctvtaiqiu", "cctvwhjp", "cctvgolf", "cctvhealth", "cctvnvxing", "cctvtvguide", "cctvbingqi", "cctvworldgeo", "cctvfyzq", "cctvfyyy" })
            Add(id == "cctv5plus" ? "CCTV5+" : id.ToUpperInvariant(), OnlineTvLiveSourceCatalog.CctvNamesFor(id), ref aliases);
        // Each regional feed gets its catalog names under CCTV4ASIA, CCTV4EUROPE or CCTV4AMERICA.
        foreach (var region in new[] { "asia", "europe", "america" })
            Add("CCTV4" + region.ToUpperInvariant(), OnlineTvLiveSourceCatalog.CctvNamesFor("cctv4" + region), ref aliases);
        Add("CCTV4ASIA", ["CCTV4ASIA", "CCTV4亚", "CCTV4亚洲", "CCTV4(亚洲)", "CCTV4(亚)", "CCTV4中文国际(亚洲)"], ref aliases);
        Add("CCTV4EUROPE", ["CCTV4EUROPE", "CCTV4欧", "CCTV4欧洲", "CCTV4(欧洲)", "CCTV4(欧)", "CCTV4中文国际(欧洲)"], ref aliases);
        Add("CCTV4AMERICA", ["CCTV4AMERICA", "CCTV4美", "CCTV4美洲", "CCTV4(美洲)", "CCTV4(美)", "CCTV4中文国际(美洲)"], ref aliases);
        Add("CGTN", ["CGTN", "CGTN新闻", "CGTN英语", "CGTNENGLISH"], ref aliases);
        Add("CGTNDOCUMENTARY", ["CGTNDOCUMENTARY", "CGTN纪录", "CGTN外语纪录"], ref aliases);
        Add("CGTNFRENCH", ["CGTNFRENCH", "CGTN法语", "CGTNFRANÇAIS"], ref aliases);
        Add("CGTNRUSSIAN", ["CGTNRUSSIAN", "CGTN俄语", "CGTNРУССКИЙ"], ref aliases);
        Add("CGTNSPANISH", ["CGTNSPANISH", "CGTN西班牙语", "CGTNESPAÑOL"], ref aliases);
        Add("CGTNARABIC", ["CGTNARABIC", "CGTN阿拉伯语", "CGTNالعربية"], ref aliases);
        // For each n from 1 to 4, e.g. n=2, maps "CETV2", "中国教育2" and "CETV2中国教育2" to CETV2.
        for (var n = 1; n <= 4; n++) Add("CETV" + n, ["CETV" + n, "中国教育" + n, "CETV" + n + "中国教育" + n], ref aliases);
        Add("CETV1", ["CETV1综合教育"], ref aliases);
        Add("CETV2", ["CETV2教育教学"], ref aliases);
        Add("CETV4", ["CETV4职业教育"], ref aliases);
        Add("CCTV+1", ["CCTV+1", "CCTVPLUS1"], ref aliases);
        Add("CCTV+2", ["CCTV+2", "CCTVPLUS2"], ref aliases);
        Add("东南卫视", ["东南卫视", "福建东南卫视"], ref aliases);
        Add("中国农林卫视", ["中国农林卫视", "农林卫视", "陕西农林卫视"], ref aliases);
        Add("凤凰中文", ["凤凰中文", "凤凰中文台", "凤凰卫视中文台"], ref aliases);
        Add("凤凰资讯", ["凤凰资讯", "凤凰资讯台", "凤凰卫视资讯台"], ref aliases);
        Add("凤凰香港", ["凤凰香港", "凤凰香港台", "凤凰卫视香港台"], ref aliases);
        Add("CCTVHJJC", ["CCTV-Nostalgia Theater"], ref aliases);
        Add("CCTVFYJC", ["CCTV-Storm Theater"], ref aliases);
        Add("CCTVDYJC", ["CCTV-The First Theater"], ref aliases);
        Add("CCTVWORLDGEO", ["世界地理"], ref aliases);
        Add("CCTVTAIQIU", ["央视台球"], ref aliases);
        Add("CCTVWHJP", ["央视文化精品", "文化精品"], ref aliases);
        Add("CCTVFYZQ", ["风云足球"], ref aliases);
        Add("CCTVFYYY", ["风云音乐"], ref aliases);
        Add("CCTVFYJC", ["风云剧场"], ref aliases);
        Add("CCTVDYJC", ["第一剧场"], ref aliases);
        Add("CCTVHJJC", ["怀旧剧场"], ref aliases);
        Add("CCTVBINGQI", ["兵器科技"], ref aliases);
        Add("CCTVNVXING", ["女性时尚"], ref aliases);
        Add("CCTVHEALTH", ["卫生健康"], ref aliases);
        for (var n = 1; n <= 4; n++) Add("CETV" + n, [$"中国教育电视台{n}"], ref aliases);
        Add("内蒙古蒙语卫视", ["内蒙古蒙语卫视", "内蒙古蒙古语综合", "内蒙古蒙语新闻综合"], ref aliases);
        Add("CGTNGLOBALBIZ", ["CGTN Global Biz", "CGTN Global Business"], ref aliases);
        Add("大湾区卫视", ["大湾区卫视", "广东大湾区"], ref aliases);
        Add("大湾区卫视(海外版)", ["大湾区卫视(海外版)", "大湾区海外"], ref aliases);
        Add("北京卫视", ["北京卫视", "BRTV 北京卫视"], ref aliases);
        Add("海南卫视", ["海南卫视", "旅游卫视"], ref aliases);
        Add("东方卫视", ["东方卫视", "上海卫视", "上海东方卫视"], ref aliases);
        Add("CHC影迷电影", ["CHC影迷电影", "CHC高清电影"], ref aliases);
        // For n from 31 to 35, mixed-script spellings such as "港台电视32" map to "RTHKTV32".
        for (var n = 31; n <= 35; n++) Add("RTHKTV" + n, new[] { $"RTHK TV {n} 港台電視{n}", $"RTHK TV {n} (港台電視{n})", $"RTHK TV {n} 港台电视{n}", "港台电视" + n, "港台電視" + n }, ref aliases);
        Add("TVBS新闻", new[] { "TVBS新聞", "TVBS新聞台", "TVBS新闻台", "TVBS News", "TVBS News TVBS新聞台" }, ref aliases);
        Add("靖天映画", ["靖天映畫"], ref aliases);
        Add("靖洋戏剧台", ["靖洋戲劇台"], ref aliases);
        Add("金光布袋戏", ["金光布袋戲"], ref aliases);
        Add("海南少儿", ["海南广播电视总台少儿频道"], ref aliases);
        for (var n = 31; n <= 35; n++) Add("RTHKTV" + n, [$"RTHK{n}"], ref aliases);
        // Prefixed rail names map to the bare names that IsLinearSportsChannel compares against.
        Add("体育日报", ["咪咕-体育日报"], ref aliases);
        Add("24小时城市联赛轮播台", ["咪咕-24小时城市联赛轮播台"], ref aliases);
        Add("赛事最经典", ["咪咕-赛事最经典"], ref aliases);
        Add("体坛名栏汇", ["咪咕-体坛名栏汇"], ref aliases);
        return aliases;
    }

    /// <summary>
    /// Static initializers run in declaration order, so LocalAreas is already filled when this
    /// table is built through CleanName.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = ChannelAliases();

    private static class NamePatterns
    {
        /// <summary>
        /// The key includes the current culture name because a Regex fixes its case-insensitive
        /// rules for the culture current when it is built, so another culture gets its own
        /// instance. Every pattern here is a literal, so the cache stays bounded.
        /// </summary>
        private static readonly ConcurrentDictionary<(string Pattern, RegexOptions Options, string Culture), Regex> Cache = new();
        /// <summary>
        /// GetOrAdd may run the factory more than once under contention, but only one compiled
        /// instance is kept.
        /// </summary>
        private static Regex Get(string pattern, RegexOptions options) => Cache.GetOrAdd((pattern, options, CultureInfo.CurrentCulture.Name), key => new Regex(key.Pattern, key.Options | RegexOptions.Compiled));
        public static bool IsMatch(string input, string pattern, RegexOptions options = RegexOptions.None) => Get(pattern, options).IsMatch(input);
        /// <summary>
        /// Match, Replace and Split use no options, so their patterns ignore case through an inline
        /// (?i).
        /// </summary>
        public static Match Match(string input, string pattern) => Get(pattern, RegexOptions.None).Match(input);
        public static string Replace(string input, string pattern, string replacement) => Get(pattern, RegexOptions.None).Replace(input, replacement);
        public static string[] Split(string input, string pattern) => Get(pattern, RegexOptions.None).Split(input);
    }
}
