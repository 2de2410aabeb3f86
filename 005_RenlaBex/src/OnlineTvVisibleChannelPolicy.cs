/*
 * Decides which channels stay visible. Channel ids without the online: prefix are always kept.
 * Online channels stay only when the rest of the id or the display name, after the catalog's
 * NormalizeName, is an exact ordinal member of a fixed name set. The set is built once by the
 * static field initializer and is only read afterwards, by the single lookup method that both
 * public paths use.
 */
namespace RenlaBex;

public static class OnlineTvVisibleChannelPolicy
{
    // 这里只保留服务端搜索确认可见的在线 TV 名称，其余在线频道从 UI 隐藏。
    // 集合内的名称与 OnlineTvLiveSourceCatalog 的规范化名称一致。
    private static readonly HashSet<string> ServerSearchableNames = new(StringComparer.Ordinal)
    {
        "淮北新闻综合",
        "淮北经济生活",
        "宿州新闻综合",
        "宿州科教生活",
        "亳州农村",
        "福州生活",
        "山东新闻",
        "山东生活",
        "山东综艺",
        "山东农科",
        "西安商务资讯",
        "苏州新闻综合",
        "苏州电影娱乐",
        "娄底综合",
        "宜昌三峡综合",
        "宜昌三峡旅游生活",
        "长春综合",
        "吉林市新闻综合",
        "四平新闻综合",
        "晋中公共",
        "郑州教育",
        "平顶山教育",
        "西双版纳新闻综合",
        "西双版纳文化旅游",
        "白银文化教育",
        "定西综合",
        "定西文旅生活",
        "平凉新闻综合",
        "日喀则汉语",
        "日喀则藏语",
        "CCTV1综合", "CCTV1", "CCTV2财经", "CCTV2", "CCTV3综艺", "CCTV3",
        "CCTV4中文国际", "CCTV4", "CCTV4中文国际（亚）", "CCTV4中文国际亚",
        "CCTV4中文国际（欧）", "CCTV4中文国际欧", "CCTV4中文国际（美）", "CCTV4中文国际美",
        "CCTV5体育", "CCTV5", "CCTV5+体育赛事", "CCTV5+", "CCTV6电影", "CCTV6",
        "CCTV7国防军事", "CCTV7", "CCTV8电视剧", "CCTV8", "CCTV9纪录", "CCTV9",
        "CCTV10科教", "CCTV10", "CCTV11戏曲", "CCTV11", "CCTV12社会与法", "CCTV12",
        "CCTV13新闻", "CCTV13", "CCTV14少儿", "CCTV14", "CCTV15音乐", "CCTV15",
        "CCTV16奥林匹克", "CCTV16", "CCTV17农业农村", "CCTV17", "CCTV4K", "CCTV8K",
        "CCTV+1", "CCTV+2", "CCTV风云剧场", "CCTV第一剧场", "CCTV怀旧剧场", "CCTV央视台球",
        "CCTV文化精品", "CCTV高尔夫网球", "CCTV卫生健康", "CCTV女性时尚", "CCTV电视指南",
        "CCTV兵器科技", "CCTV世界地理", "CCTV风云足球", "CCTV风云音乐", "CCTV512",
        "CGTN新闻", "CGTN纪录", "CGTN法语", "CGTN俄语", "CGTN西班牙语",
        "CGTN阿拉伯语", "CGTN", "CGTNDOCUMENTARY", "CGTNRUSSIAN", "CGTNSPANISH",
        "CGTNARABIC", "CETV3", "中国教育3", "CETV3中国教育3",
        "安徽卫视", "北京卫视", "兵团卫视", "重庆卫视", "东方卫视", "东南卫视",
        "大湾区卫视", "凤凰卫视中文台", "凤凰卫视资讯台", "凤凰卫视香港台",
        "甘肃卫视", "广东卫视", "广西卫视", "贵州卫视", "海南卫视", "海峡卫视",
        "河北卫视", "河南卫视", "黑龙江卫视", "湖北卫视", "湖南卫视", "吉林卫视",
        "江苏卫视", "江西卫视", "辽宁卫视", "旅游卫视", "内蒙古卫视", "宁夏卫视",
        "三沙卫视", "山东卫视", "陕西卫视", "山西卫视", "深圳卫视", "四川卫视",
        "天津卫视", "西藏卫视", "新疆卫视", "厦门卫视", "延边卫视", "云南卫视",
        "浙江卫视", "康巴卫视", "青海卫视", "中国农林卫视", "CETV1综合教育",
        "CETV2教育教学", "CETV4职业教育", "凤凰中文", "凤凰资讯", "凤凰香港",
        "CELESTIALMOVIES", "HOYTV", "HOYINFOTAINMENT", "HOYINTERNATIONALBUSINESSCHANNEL",
        "HONGKONGINTERNATIONALBUSINESSCHANNEL", "PETCLUBTV", "RTHKTV31", "港台電視31", "港台电视31",
        "RTHKTV32", "港台電視32", "港台电视32", "RTHKTV33", "港台電視33", "港台电视33",
        "RTHKTV34", "港台電視34", "港台电视34", "RTHKTV35", "港台電視35", "港台电视35",
        "耀才财经台", "耀才財經台", "BSTV", "CANALMACAUCH92", "CANALMACAU",
        "LOTUSMACAU", "LOTUSTV", "OUMUNMACAUSATELLITECH96", "OUMUNMACAUSATELLITE",
        "TDMMACAUSATELLITE", "TDMENTERTAINMENTCH95", "TDMENTERTAINMENT",
        "TDMINFOMACAU", "TDMINFORMATION", "TDMOUMUNMACAUCH91", "TDMOUMUN", "TDMOUMUNMACAU",
        "TDMSPORTSCH93", "TDMSPORTS", "BEAUTIFULLIFETV", "CGNTVCHINESE", "CTIVARIETY",
        "中天綜合台", "中天综合台", "CTSNEWS", "華視新聞資訊", "华视新闻资讯",
        "DAAI1", "大愛1", "大爱1", "DAAI2", "大愛2", "大爱2",
        "DALITV", "大立電視台", "大立电视台", "EBCFINANCIALNEWS", "東森財經新聞台", "东森财经新闻台",
        "EBCNEWS", "東森新聞台", "东森新闻台", "FTV", "民視", "民视",
        "FTVONE", "民視第一台", "民视第一台", "GOODTVCH1", "GOODTV綜合台",
        "GOODTV综合台", "GOODTVCH2", "GOODTV真理台", "INDIGENOUSTV",
        "NTDTVASIAPACIFIC", "NTDTVASIAPACIFIC", "SETNEWS", "三立新聞", "三立新闻",
        "SUPREMEMASTERTV", "TAIWANINDIGENOUSTV", "原住民電視", "原住民电视", "TVBSASIA",
        "TVBSNEWS", "TVBS新聞台", "TVBS新闻台", "台视", "台視", "TTV",
        "唯心電視", "唯心电视", "WXTV",
        "优漫卡通", "海南广播电视总台少儿", "嘉佳卡通", "哈哈炫动", "卡酷少儿",
        "广东少儿", "河北少儿", "浙江少儿", "经典动画大集合", "新动漫", "金鹰卡通",
        "金鹰纪实",
        "BTV体育", "天津体育", "陕西体育休闲", "体育休闲", "四海钓鱼", "快乐垂钓", "武术世界",
        "24小时城市联赛轮播台", "赛事最经典",
        "BTV财经", "BTV科教", "BTV生活", "BTV文艺", "BTV新闻", "BTV影视",
        "上海第一财经", "上海新闻综合", "上视东方影视",
        "天津都市", "天津教育", "天津文艺", "天津新闻", "天津影视",
        "河北", "河北经济", "河北都市", "河北影视", "河北公共", "河北农民",
        "河北睛彩", "河北杂技", "邯郸公共", "邯郸科技教育", "昌黎综合", "山东教育",
        "文化影视", "陕西都市青春", "陕西秦腔", "陕西新闻资讯", "陕西银龄",
        "广西都市", "广西新闻", "广西移动", "广西影视", "广西综艺旅游",
        "南宁文旅生活", "南宁新闻综合", "南宁影视娱乐", "南宁文旅", "钦州新闻综合", "灵山综合",
        "海南广播电视总台社会与法", "海南广播电视总台文旅", "海南广播电视总台新闻", "海南广播电视总台自贸",
        "江苏城市", "江苏国际", "江苏教育", "江苏影视", "江苏综艺", "南京教科",
        "南京十八", "南京新闻综合", "淮安新闻综合", "江阴新闻综合", "连云港新闻综合",
        "南通新闻综合", "宿迁新闻综合", "泰州新闻综合", "徐州新闻综合", "盐城新闻综合",
        "宜兴新闻综合", "镇江新闻综合", "溧水新闻综合",
        "苏州娱乐", "杭州影视", "浙江新闻", "浙江国际", "浙江教科", "浙江教科影视",
        "浙江民生", "浙江经济", "浙江钱江", "浙江影视", "钱江", "之江记录", "萧山电视台", "青田电视台",
        "南方影视", "公共新闻", "广州综合", "广州新闻", "广州竞赛", "广州南国都市", "南国都市",
        "东莞新闻综合", "东莞生活资讯", "番禺综合", "河源综合", "河源公共", "广东珠江", "广东体育", "广东体育2", "云浮文旅", "朝阳新闻综合",
        "辽宁公共", "辽宁北方", "辽宁影视剧", "辽宁教育青少", "辽宁生活", "辽宁经济", "辽宁都市",
        "湖南经视", "湖南都市", "湖南娱乐", "湖南电视剧", "湖南电影", "湖南爱晚", "湖南国际", "湖南快乐购",
        "茶", "长沙新闻", "长沙政法", "乐山", "汶川", "什邡", "营山", "吉林纪录片轮播",
        "壶关电视台", "淇县电视台", "淅川广播电视台", "襄城电视台", "延津电视台", "象视界",
        "麻栗坡县广播电视台", "普洱TV", "云", "天祝", "安顺新闻综合", "石家庄新闻综合", "石家庄城市服务", "石家庄文化娱乐",
        "哈尔滨影视", "广东"
    };

    /// <summary>
    /// A channel is hidden only when it is online and neither of its two names matches the set. A
    /// display name matching the set keeps the channel even when the id part does not.
    /// </summary>
    public static bool ShouldKeepChannel(string liveChannelId, string displayName)
    {
        // A null id becomes empty and is kept, because it lacks the prefix. Trim lets surrounding
        // whitespace come before the prefix, so "  online:X" still counts as an online channel.
        var id = (liveChannelId ?? "").Trim();
        // The prefix test ignores case, so "ONLINE:X" is treated the same as "online:X".
        if (!id.StartsWith("online:", StringComparison.OrdinalIgnoreCase)) return true;
        // The slice drops exactly the seven prefix characters and keeps the rest as written. For
        // "online:CCTV1", "CCTV1" is checked first and the display name second, and the channel is
        // kept if either matches.
        return IsServerSearchableOnlineTvName(id["online:".Length..]) || IsServerSearchableOnlineTvName(displayName);
    }

    /// <summary>
    /// Null becomes empty before normalization. An empty normalized result is rejected without a
    /// set lookup, so a blank display name never keeps a channel.
    /// </summary>
    public static bool IsServerSearchableOnlineTvName(string? value)
    {
        var normalized = OnlineTvLiveSourceCatalog.NormalizeName(value ?? "");
        return normalized.Length > 0 && ServerSearchableNames.Contains(normalized);
    }
}
