/*
 * Runs self-tests over the navigation bar, the video sources, the clock and one music source. Each
 * check prints `key=True` or `key=False` lines and returns 0 on success or its own code from 24 to
 * 29. The checks work in two ways: ordinal substring searches over source text loaded by the
 * `Load*Source` helpers, and direct calls into static members of `HHKanClient`,
 * `HaozhuiClockPolicy`, `MusicClient` and a `HaozhuiClockGate` instance. Some private statics are
 * reached by reflection. The methods share no state and can run in any order, but the video-chain
 * test blocks on async client calls with `GetAwaiter().GetResult()`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Checks the main form's source text, not its runtime behaviour. Because every test is a
    /// literal `Contains`, reformatting or renaming any quoted line turns a flag false even if the
    /// form still works. Returns 24 if any of the five groups fails.
    /// </summary>
    private static int RunMainNavigationSelfTest()
    {
        var code = LoadWinFormsMainFormSource();
        // Needs the flow-panel host, the custom button class and six creation calls with indices 0
        // through 5 in that exact pairing. The negated lines reject any leftover radio-button or
        // list-box form of the navigation.
        var controls = code.Contains("private readonly FlowLayoutPanel _mainNavigation = new();", StringComparison.Ordinal) &&
            code.Contains("private MainNavigationButton[] _mainNavigationButtons = [];", StringComparison.Ordinal) &&
            code.Contains("private sealed class MainNavigationButton : Control", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(VideoTabTitle, 0)", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(TvTabTitle, 1)", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(MusicTabTitle, 2)", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(\"阅读\", 3)", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(ToolsTabTitle, 4)", StringComparison.Ordinal) &&
            code.Contains("CreateMainNavigationButton(MineTabTitle, 5)", StringComparison.Ordinal) &&
            !code.Contains("private RadioButton[] _mainNavigationButtons = [];", StringComparison.Ordinal) &&
            !code.Contains("new RadioButton", StringComparison.Ordinal) &&
            !code.Contains("private readonly ListBox _mainNavigation = new();", StringComparison.Ordinal) &&
            !code.Contains("_mainNavigation.Items.AddRange", StringComparison.Ordinal);
        // The custom button must report no accessible role and expose the focusable state. It must
        // also leave out checked and selected states, and must not set a group-level accessible
        // name or description on the panel.
        var conciseAnnouncement = code.Contains("public override AccessibleRole Role => AccessibleRole.None;", StringComparison.Ordinal) &&
            code.Contains("AccessibleStates.Focusable", StringComparison.Ordinal) &&
            !code.Contains("AccessibleStates.Checked", StringComparison.Ordinal) &&
            !code.Contains("AccessibleStates.Selected", StringComparison.Ordinal) &&
            !code.Contains("_mainNavigation.AccessibleName = \"主导航\";", StringComparison.Ordinal) &&
            !code.Contains("_mainNavigation.AccessibleDescription = \"使用上下方向键选择栏目，按回车或空格进入。\";", StringComparison.Ordinal);
        // Fails if any tab-control type, tab page creation or `TabPages.Add` call remains anywhere
        // in the form source.
        var noTabs = !code.Contains("AccessibleTabControl", StringComparison.Ordinal) &&
            !code.Contains("new TabPage", StringComparison.Ordinal) &&
            !code.Contains("TabPages.Add", StringComparison.Ordinal);
        // Enter or Space must enter the current page. Left/Up and Right/Down must move the
        // selection by -1 and +1. `IsInputKey` must be overridden so the arrow keys reach the
        // control.
        var keyboard = code.Contains("if (e.KeyCode is Keys.Enter or Keys.Space)", StringComparison.Ordinal) &&
            code.Contains("protected override bool IsInputKey(Keys keyData)", StringComparison.Ordinal) &&
            code.Contains("Keys.Left or Keys.Up", StringComparison.Ordinal) &&
            code.Contains("Keys.Right or Keys.Down", StringComparison.Ordinal) &&
            code.Contains("MoveMainNavigationSelection(-1);", StringComparison.Ordinal) &&
            code.Contains("MoveMainNavigationSelection(1);", StringComparison.Ordinal) &&
            code.Contains("EnterCurrentTab();", StringComparison.Ordinal) &&
            code.Contains("FocusTabsForReader();", StringComparison.Ordinal);
        // Pages must be shown through `DesktopListRefresh.ShowPage` into a non-tab-stop host at
        // tab index 1. The negated check forbids clearing the host's controls directly.
        var pageHost = code.Contains("private readonly Panel _mainPageHost = new();", StringComparison.Ordinal) &&
            code.Contains("_mainPageHost.TabStop = false;", StringComparison.Ordinal) &&
            code.Contains("_mainPageHost.TabIndex = 1;", StringComparison.Ordinal) &&
            code.Contains("DesktopListRefresh.ShowPage(_mainPageHost, page);", StringComparison.Ordinal) &&
            !code.Contains("_mainPageHost.Controls.Clear();", StringComparison.Ordinal);
        // Concatenating a bool gives `True` or `False`, so each group shows separately in the
        // output.
        Console.WriteLine("mainNavigationControls=" + controls);
        Console.WriteLine("mainNavigationConciseAnnouncement=" + conciseAnnouncement);
        Console.WriteLine("mainNavigationNoTabs=" + noTabs);
        Console.WriteLine("mainNavigationKeyboard=" + keyboard);
        Console.WriteLine("mainNavigationPageHost=" + pageHost);
        return controls && conciseAnnouncement && noTabs && keyboard && pageHost ? 0 : 24;
    }

    /// <summary>
    /// Unlike the navigation test, this runs the real `HHKanClient` statics and reads no source
    /// text. Returns 25 on failure.
    /// </summary>
    private static int RunVideoSourceEntrySelfTest()
    {
        // The two arrays are parallel. `SequenceEqual` needs the same length and order, so adding,
        // dropping or reordering a source in the client breaks the check.
        var expectedValues = new[] { "all", "hhkan", "youku", "mgtv", "bili", "sohu", "pptv", "iqiyi", "txvideo" };
        var expectedLabels = new[] { "三方资源站", "好好看", "优酷", "芒果TV", "哔哩哔哩", "搜狐视频", "PPTV", "爱奇艺", "腾讯视频" };
        var order = HHKanClient.SearchSourceValues.SequenceEqual(expectedValues, StringComparer.Ordinal) &&
            HHKanClient.SearchSourceLabels.SequenceEqual(expectedLabels, StringComparer.Ordinal);
        // Every canonical value must normalize to itself, and two legacy aliases (`yk` and
        // `bilibili`) must map to their canonical ids. This keeps settings saved with either form
        // working.
        var oldSettings = expectedValues.All(value => HHKanClient.NormalizeVideoSearchSource(value) == value) &&
            HHKanClient.NormalizeVideoSearchSource("yk") == "youku" &&
            HHKanClient.NormalizeVideoSearchSource("bilibili") == "bili";
        var newSettings = HHKanClient.NormalizeVideoSearchSource("iqiyi") == "iqiyi" &&
            HHKanClient.NormalizeVideoSearchSource("txvideo") == "txvideo" &&
            HHKanClient.VideoSearchSourceLabel("iqiyi") == "爱奇艺" &&
            HHKanClient.VideoSearchSourceLabel("txvideo") == "腾讯视频";
        // An unknown id and the retired `mdd` id must both fall back to `all`, and `mdd` must not
        // count as an official source.
        var fallback = HHKanClient.NormalizeVideoSearchSource("unknown") == "all" &&
            HHKanClient.NormalizeVideoSearchSource("mdd") == "all" &&
            !HHKanClient.IsOfficialVideoSource("mdd");
        Console.WriteLine("videoSourceOrder=" + order);
        Console.WriteLine("videoSourceOldSettings=" + oldSettings);
        Console.WriteLine("videoSourceNewSettings=" + newSettings);
        Console.WriteLine("videoSourceUnknownFallback=" + fallback);
        return order && oldSettings && newSettings && fallback ? 0 : 25;
    }

    /// <summary>
    /// Combines source scans of three files with live calls on rewriting, HTML parsing and
    /// removed-source handling. Returns 26 unless all ten flags hold.
    /// </summary>
    private static int RunVideoSourceChainSelfTest()
    {
        var clientCode = LoadHHKanClientSource();
        var apiCode = LoadHaoZhuiApiClientSource();
        var uiCode = LoadWinFormsMainFormSource();
        // A proxy detail URL whose `url` parameter carries a percent-escaped page address. It is
        // used to confirm that only the host is swapped while the escaped query stays intact.
        const string officialDetailUrl = "https://haozhui.example/haozhui_api/public/index.php/api/video/detail?source=iqiyi&url=https%3A%2F%2Fwww.iqiyi.com%2Fv_demo.html";

        var apiContract = clientCode.Contains("SearchPageAsync(string keyword, string source, int page, int limit", StringComparison.Ordinal) &&
            clientCode.Contains("\"&page=\" + safePage", StringComparison.Ordinal) &&
            clientCode.Contains("\"&limit=\" + safeLimit", StringComparison.Ordinal) &&
            clientCode.Contains("VideoSearchPageResult", StringComparison.Ordinal);
        var identityContract = clientCode.Contains("SourceId", StringComparison.Ordinal) &&
            clientCode.Contains("IsOfficial", StringComparison.Ordinal) &&
            clientCode.Contains("VideoSourceFromUrl", StringComparison.Ordinal);
        // The expected result is the input with only the host replaced by the fixed direct host,
        // so scheme, path and query must come through unchanged.
        var officialProxyContract = HHKanClient.DirectVideoPageUrl(officialDetailUrl) == officialDetailUrl.Replace("haozhui.example", "203.0.113.10", StringComparison.Ordinal) &&
            clientCode.Contains("IsOfficialVideoPlayUrl", StringComparison.Ordinal) &&
            clientCode.Contains("officialVideo:true", StringComparison.Ordinal) &&
            clientCode.Contains("RefreshOfficialVideoPlayUrl", StringComparison.Ordinal);
        const string oldApiBase = "http://haozhui.example/haozhui_api/public/index.php";
        var mainlandApiRewriteContract = new[] {
            "/api/video/detail?source=hhkan&url=demo%26id%3D1", "/video/detail?url=%2Fdytt%2F123",
            "/play/resource.html?url=sample%2Bid", "/api/music/resolve?source=qq",
            "/video/media/stream.m3u8?token=fixture"
        }.All(path => HHKanClient.DirectVideoPageUrl(oldApiBase + path) == "https://203.0.113.10/haozhui_api/public/index.php" + path);
        // These must come back untouched: a different path on the API host, the API path on
        // another host, a lookalike host that only begins with the API host name, and an unrelated
        // service. `&=` folds each result into the same flag.
        foreach (var externalUrl in new[] {
            "https://haozhui.example/haozhui_update/desktop_latest.json",
            "http://example.test/haozhui_api/public/index.php/api/video/detail",
            "https://haozhui.example.example.test/haozhui_api/test",
            "https://vbus.cc/api/v1/programs"
        })
            mainlandApiRewriteContract &= HHKanClient.DirectVideoPageUrl(externalUrl) == externalUrl;
        // Episode links inside parsed detail HTML that point at the old base must also be
        // rewritten. The expected single group with one episode shows that `ParseEpisodeGroups`
        // applies the same host and scheme rewrite to hrefs.
        var forgedGroups = HHKanClient.ParseEpisodeGroups(
            "<span class='source-item-label'>西瓜资源</span><div class='episode-list'>" +
            "<a class='episode-item' href='" + oldApiBase + "/play/resource.html?url=demo%26id%3D1'>第1集</a></div>",
            oldApiBase + "/video/detail?url=demo");
        mainlandApiRewriteContract &= forgedGroups.Count == 1 && forgedGroups[0].Episodes.Count == 1 &&
            forgedGroups[0].Episodes[0].Url == "https://203.0.113.10/haozhui_api/public/index.php/play/resource.html?url=demo%26id%3D1";
        var uiPaginationContract = uiCode.Contains("VideoPreviousPageListItem", StringComparison.Ordinal) &&
            uiCode.Contains("VideoNextPageListItem", StringComparison.Ordinal) &&
            uiCode.Contains("ShowPreviousVideoPageAsync", StringComparison.Ordinal) &&
            uiCode.Contains("ShowNextVideoPageAsync", StringComparison.Ordinal);
        // The UI must refresh official play URLs by calling `RefreshOfficialVideoPlayUrl` with the
        // episode URL. The negated string requires that no separate re-resolving status message is
        // shown for it.
        var forceRefreshContract = uiCode.Contains("RefreshOfficialVideoPlayUrl(episode.Url)", StringComparison.Ordinal) &&
            !uiCode.Contains("正在重新解析播放地址", StringComparison.Ordinal);
        // Several sources must open a source list. A single source with results must open its
        // episode list directly through `OpenEpisodeListFromSource(0)`. Going back must restore
        // the previous selection index.
        var uiNavigationContract = uiCode.Contains("if (_sources.Count > 1)", StringComparison.Ordinal) &&
            uiCode.Contains("OpenEpisodeListFromSource(0)", StringComparison.Ordinal) &&
            uiCode.Contains("_sources.Count == 1 && _results.Count > 0", StringComparison.Ordinal) &&
            uiCode.Contains("RestoreMainListSelection(_selectedSourceIndex)", StringComparison.Ordinal);
        var escapedSource = "<script>const playSource={src:\"https://example.com/live?token=1\\u0026expires=2\",type:\"m3u8\"};</script>";
        var mediaResolve = HHKanClient.ExtractMediaResolveResult(escapedSource);
        var mediaResolveContract = mediaResolve.Url == "https://example.com/live?token=1&expires=2" && mediaResolve.Type == "m3u8";
        // A whole-site search must go through the server proxy call. The named full-stack search
        // may appear in neither client file.
        var wholeSiteFallback = clientCode.Contains("return await _apiClient.SearchWithServerProxyAsync(keyword, cancellationToken)", StringComparison.Ordinal) &&
            !clientCode.Contains("SearchWithTvboxFullStackAsync", StringComparison.Ordinal) &&
            !apiCode.Contains("SearchWithTvboxFullStackAsync", StringComparison.Ordinal);
        var officialUrl = "https://www.mddcloud.com.cn/video/demo.html";
        var mddProxyUrl = "https://haozhui.example/haozhui_api/public/index.php/api/video/detail?source=mdd&url=https%3A%2F%2Fexample.test%2Fvideo";
        // The last URL nests the removed-source page inside a doubly percent-escaped `url`
        // parameter. Detection therefore has to see through repeated escaping, not just match the
        // host. Every entry must make `DirectVideoPageUrl` return an empty string.
        var removedSourceUrls = new[] { officialUrl, mddProxyUrl, "mdd://com.tvbc.maiduidui/vod?uuid=demo", $"https://example.test/detail?source=all&url={Uri.EscapeDataString(Uri.EscapeDataString(officialUrl))}" };
        var permanentlyRemoved = removedSourceUrls.All(url => HHKanClient.DirectVideoPageUrl(url) == "");
        // Media URLs from the removed source, whether direct or through the proxy with
        // `source=mdd`, must fail both media predicates.
        foreach (var media in new[] { "https://www.mddcloud.com.cn/video/test.mp4", "https://haozhui.example/haozhui_api/public/index.php/api/video/media/video.m3u8?source=mdd" })
            permanentlyRemoved &= !HHKanClient.IsDirectVideoMediaUrl(media) && !HHKanClient.IsAllowedHaozhuiVideoMediaUrl(media);
        // An unrelated `.mp4` must still count as direct media, so the removed-source filter
        // cannot reject all media.
        permanentlyRemoved &= HHKanClient.IsDirectVideoMediaUrl("https://example.test/keep.mp4");
        // For each removed URL, both async calls must throw `InvalidOperationException` carrying
        // the removed-source message. A normal return sets the flag false. Any other exception
        // type escapes the whole method, because `GetResult` rethrows it without wrapping.
        var removedClient = new HHKanClient();
        foreach (var removedUrl in removedSourceUrls)
        {
            try
            {
                removedClient.GetSourcesAsync(removedUrl).GetAwaiter().GetResult();
                permanentlyRemoved = false;
            }
            catch (InvalidOperationException error) { permanentlyRemoved &= error.Message.Contains("来源已移除"); }
            try
            {
                removedClient.GetMediaUrlAsync(removedUrl).GetAwaiter().GetResult();
                permanentlyRemoved = false;
            }
            catch (InvalidOperationException error) { permanentlyRemoved &= error.Message.Contains("来源已移除"); }
        }
        // The HTML has an empty list, then two labels, then two lists, one of which mixes a
        // removed-source link with a normal one. The result must be one group named by the second
        // label holding exactly one episode. That means the removed label's group, the removed
        // link and any empty list are all dropped.
        var filtered = HHKanClient.ParseEpisodeGroups(
            "<div class='episode-list'></div><span class='source-item-label'>埋堆堆</span>" +
            "<span class='source-item-label'>腾讯视频</span>" +
            "<div class='episode-list'><a class='episode-item' href='https://example.test/old'>旧集</a></div>" +
            "<div class='episode-list'><a class='episode-item' href='" + officialUrl + "'>已移除</a>" +
            "<a class='episode-item' href='https://example.test/keep'>第1集</a></div>",
            "https://example.test/detail");
        permanentlyRemoved &= filtered.Count == 1 && filtered[0].Name == "腾讯视频" && filtered[0].Episodes.Count == 1;
        // Calls the private `NormalizeVideoResults` through reflection. The `!` means a rename
        // throws instead of returning false. Of the four results, the ones marked as removed by
        // proxy URL, by title suffix or by explicit source id must be dropped, leaving only the
        // first.
        var normalized = (IReadOnlyList<VideoResult>)typeof(HHKanClient).GetMethod("NormalizeVideoResults",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.Invoke(null,
            new object[] { new List<VideoResult> {
                new("正常影片", "https://example.test/keep"), new("旧影片", mddProxyUrl), new("旧影片 - 埋堆堆", "https://example.test/old"),
                new("旧影片", "https://example.test/old2", "", "mdd") } })!;
        permanentlyRemoved &= normalized.Count == 1 && normalized[0].Title == "正常影片";
        // Saved history whose only line belongs to the removed source must parse to null, so such
        // entries cannot be restored into the UI.
        var historyContextMethod = typeof(WinFormsMainForm).GetMethod("ParseVideoHistoryContext",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var migratedOldContext = JsonSerializer.Serialize(new Dictionary<string, IReadOnlyList<SourceLine>>
        {
            ["video"] = new[] { new SourceLine("埋堆堆", new[] { new Episode("旧集", "https://example.test/old", "", false) }) }
        });
        permanentlyRemoved &= historyContextMethod.Invoke(null, new object[] { migratedOldContext }) is null;
        Console.WriteLine("videoSourcePermanentlyRemoved=" + permanentlyRemoved);
        Console.WriteLine("videoSourcePageContract=" + apiContract);
        Console.WriteLine("videoSourceIdentity=" + identityContract);
        Console.WriteLine("videoSourceOfficialProxy=" + officialProxyContract);
        Console.WriteLine("videoSourceUiPagination=" + uiPaginationContract);
        Console.WriteLine("videoSourceForceRefresh=" + forceRefreshContract);
        Console.WriteLine("videoSourceUiNavigation=" + uiNavigationContract);
        Console.WriteLine("videoSourceWholeSiteParity=" + wholeSiteFallback);
        Console.WriteLine("videoSourceMainlandApi=" + mainlandApiRewriteContract);
        Console.WriteLine("videoSourceEscapedMedia=" + mediaResolveContract);
        return apiContract && identityContract && officialProxyContract && uiPaginationContract && forceRefreshContract &&
            uiNavigationContract && wholeSiteFallback && mainlandApiRewriteContract && mediaResolveContract && permanentlyRemoved ? 0 : 26;
    }

    /// <summary>
    /// Mixes behavioural checks of the clock policy, gate and volume lease with source-text checks.
    /// Returns 27 on failure.
    /// </summary>
    private static int RunClockCoreSelfTest()
    {
        var clockCore = LoadHaozhuiClockCoreSource();
        // Mode 1 yields a single whole-hour file. Mode 2 yields chime, prefix, period and hour
        // files. For example, `AutomaticQueue(2, 13, false)` ends with `时/13.mp3`. The window 22→6
        // wraps past midnight, so hour 23 is inside and hour 12 is outside.
        var policyContract = clockCore.Contains("public static IReadOnlyList<string> AutomaticQueue", StringComparison.Ordinal) &&
            clockCore.Contains("public static IReadOnlyList<string> ManualQueue", StringComparison.Ordinal) &&
            clockCore.Contains("public static bool IsHourEnabled", StringComparison.Ordinal) &&
            clockCore.Contains("public static DateTimeOffset NextHour", StringComparison.Ordinal) &&
            HaozhuiClockPolicy.AutomaticQueue(1, 13, false).SequenceEqual(new[] { "整点/13.mp3" }) &&
            HaozhuiClockPolicy.AutomaticQueue(2, 13, false).SequenceEqual(new[] { "音效/信息提示音3.mp3", "音效/现在.mp3", "音效/下午.mp3", "时/13.mp3" }) &&
            HaozhuiClockPolicy.ManualQueue(7, 1, true).Last() == "分/01.mp3" &&
            HaozhuiClockPolicy.IsHourEnabled(22, 6, 23) && !HaozhuiClockPolicy.IsHourEnabled(22, 6, 12);
        // `ClockTwelveHour` must default to true when the JSON lacks the key, and must honour an
        // explicit false.
        var twelveHourModel = JsonSerializer.Deserialize<AppSettings>("{}")!.ClockTwelveHour &&
            !JsonSerializer.Deserialize<AppSettings>("{\"ClockTwelveHour\":false}")!.ClockTwelveHour;
        // Group sizes 5+1+2+4+1+5+6 add up to 24, giving one period name per hour from 0 to 23
        // when flattened. For example, index 13 falls in the fifth run of names, the same period
        // used in the hour-13 queue above.
        var periods = new[] {
            new[] { "凌晨", "凌晨", "凌晨", "凌晨", "凌晨" }, new[] { "清晨" },
            new[] { "早上", "早上" }, new[] { "上午", "上午", "上午", "上午" },
            new[] { "中午" }, new[] { "下午", "下午", "下午", "下午", "下午" },
            new[] { "晚上", "晚上", "晚上", "晚上", "晚上", "晚上" }
        }.SelectMany(group => group).ToArray();
        // Twelve-hour display values. Hours 0 and 12 stay as they are, and 13 through 23 map to 1
        // through 11, so hour 13 announces `时/1.mp3`.
        var hours = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        // For every hour, the 24-hour queue uses the raw hour and the twelve-hour queue uses the
        // mapped one. A manual request at minute 0 has no minute file, while minute 59 appends
        // `分/59.mp3`. In twelve-hour mode, automatic modes 1 and 2 must produce the same four-file
        // queue.
        for (var hour = 0; hour < 24; hour++)
        {
            var display = hours[hour];
            var half = new[] { "音效/信息提示音3.mp3", "音效/现在.mp3", "音效/" + periods[hour] + ".mp3", $"时/{display}.mp3" };
            var full = new[] { "音效/信息提示音3.mp3", "音效/现在.mp3", "音效/" + periods[hour] + ".mp3", $"时/{hour}.mp3" };
            twelveHourModel &= HaozhuiClockPolicy.AutomaticQueue(2, hour, false).SequenceEqual(full) &&
                HaozhuiClockPolicy.ManualQueue(hour, 59, true).SequenceEqual(half.Append("分/59.mp3")) &&
                HaozhuiClockPolicy.ManualQueue(hour, 59, false).SequenceEqual(full.Append("分/59.mp3"));
            twelveHourModel &= HaozhuiClockPolicy.AutomaticQueue(2, hour, true).SequenceEqual(half) &&
                HaozhuiClockPolicy.AutomaticQueue(1, hour, true).SequenceEqual(half) &&
                HaozhuiClockPolicy.ManualQueue(hour, 0, true).SequenceEqual(half) &&
                HaozhuiClockPolicy.ManualQueue(hour, 59, true)[2] == "音效/" + periods[hour] + ".mp3" &&
                HaozhuiClockPolicy.ManualQueue(hour, 59, false)[2] == "音效/" + periods[hour] + ".mp3" &&
                HaozhuiClockPolicy.ManualQueue(hour, 59, false)[3] == $"时/{hour}.mp3";
        }
        // Spot-checks the period file lookup for one early-morning hour and one afternoon hour.
        twelveHourModel &= HaozhuiClockPolicy.PeriodFile(1) == "音效/凌晨.mp3" && HaozhuiClockPolicy.PeriodFile(13) == "音效/下午.mp3";
        Console.WriteLine("clockTwelveHour=" + twelveHourModel);
        // Source-only checks: the material manifest must expect exactly 116 entries, hash with
        // SHA-256, and replace target files by an overwriting move from a temp path.
        var manifestContract = clockCore.Contains("Entries.Count != 116", StringComparison.Ordinal) &&
            clockCore.Contains("SHA256.HashData", StringComparison.Ordinal) &&
            clockCore.Contains("File.Move(tempPath, targetPath, true)", StringComparison.Ordinal);
        // Material downloads must use the pinned HTTP client with a 30-second timeout, not a plain
        // static client.
        var materialPinnedTls = clockCore.Contains("HaoZhuiApiClient.CreatePinnedHttpClient(TimeSpan.FromSeconds(30))", StringComparison.Ordinal) &&
            !clockCore.Contains("private static readonly HttpClient Http = new()", StringComparison.Ordinal);
        // Sequence on one gate. Reusing the same slot key while running gives Duplicate rather
        // than Busy. After `Finish`, a shortcut 999 ms later hits Cooldown, and one at exactly 1 s
        // is accepted. A preview while that shortcut runs is Busy.
        var gate = new HaozhuiClockGate();
        var now = new DateTimeOffset(2026, 9, 2, 12, 30, 0, TimeSpan.Zero);
        var gate1 = gate.TryStart(ClockTrigger.Automatic, "slot", now) == ClockGateResult.Accepted &&
            gate.TryStart(ClockTrigger.Automatic, "slot", now) == ClockGateResult.Duplicate;
        gate.Finish(now);
        // The last call uses a fresh gate at five seconds before the next hour. A shortcut is
        // refused with `AutomaticPriority`, leaving that moment to the automatic announcement.
        gate1 &= gate.TryStart(ClockTrigger.Shortcut, "", now.AddMilliseconds(999)) == ClockGateResult.Cooldown &&
            gate.TryStart(ClockTrigger.Shortcut, "", now.AddSeconds(1)) == ClockGateResult.Accepted &&
            gate.TryStart(ClockTrigger.Preview, "", now.AddSeconds(2)) == ClockGateResult.Busy &&
            new HaozhuiClockGate().TryStart(ClockTrigger.Shortcut, "", now.AddMinutes(29).AddSeconds(55)) == ClockGateResult.AutomaticPriority;
        var gate2 = clockCore.Contains("ClockGateResult.AutomaticPriority", StringComparison.Ordinal) &&
            clockCore.Contains("TimeSpan.FromSeconds(1)", StringComparison.Ordinal) &&
            clockCore.Contains("TimeSpan.FromSeconds(10)", StringComparison.Ordinal) && gate1;
        // Source-only: scheduling must include catch-up logic, slot keys and local time zone
        // handling.
        var scheduleContract = clockCore.Contains("ShouldCatchUp", StringComparison.Ordinal) &&
            clockCore.Contains("SlotKey", StringComparison.Ordinal) &&
            clockCore.Contains("TimeZoneInfo.Local", StringComparison.Ordinal);
        // While the lease is held, its setter must have moved the volume to 40. After `Dispose`,
        // the restore callback must bring it back to the original 80.
        var volume = 80;
        using (new HaozhuiClockVolumeLease(() => volume, value => volume = value))
        {
            if (volume != 40)
                volume = -1;
        }
        var volumeRestore = clockCore.Contains("sealed class HaozhuiClockVolumeLease", StringComparison.Ordinal) &&
            clockCore.Contains("_restore(_originalVolume)", StringComparison.Ordinal) && volume == 80;
        Console.WriteLine("clockPolicy=" + policyContract);
        Console.WriteLine("clockManifest=" + manifestContract);
        Console.WriteLine("clockMaterialPinnedTls=" + materialPinnedTls);
        Console.WriteLine("clockGate=" + gate2);
        Console.WriteLine("clockSchedule=" + scheduleContract);
        Console.WriteLine("clockVolumeRestore=" + volumeRestore);
        return policyContract && twelveHourModel && manifestContract && materialPinnedTls && gate2 && scheduleContract && volumeRestore ? 0 : 27;
    }

    /// <summary>
    /// Source-text checks on the clock entry point, dialog controls, timer and close handling.
    /// Returns 28 on failure.
    /// </summary>
    private static int RunClockUiSelfTest()
    {
        var code = LoadWinFormsMainFormSource();
        // The clock must be listed in the tools list, not the mine list, and must open through its
        // dialog method.
        var entry = code.Contains("_toolsList.Items.Add(\"好追时钟\")", StringComparison.Ordinal) &&
            !code.Contains("_mineList.Items.Add(\"好追时钟\")", StringComparison.Ordinal) &&
            code.Contains("ShowHaozhuiClockDialog", StringComparison.Ordinal);
        var accessibility = code.Contains("AccessibleName = \"好追时钟状态\"", StringComparison.Ordinal) &&
            code.Contains("Text = \"立即报时\"", StringComparison.Ordinal) &&
            code.Contains("Text = \"试听方案\"", StringComparison.Ordinal) &&
            code.Contains("Text = \"下载并校验素材\"", StringComparison.Ordinal);
        // Each combo holds the 24 items 0 through 23 in drop-down-list mode, so `SelectedIndex`
        // equals the chosen hour. The negated lines reject reading hours from a numeric `Value`.
        var hourControls = code.Contains("var start = new ComboBox", StringComparison.Ordinal) &&
            code.Contains("var end = new ComboBox", StringComparison.Ordinal) &&
            code.Contains("DropDownStyle = ComboBoxStyle.DropDownList", StringComparison.Ordinal) &&
            code.Contains("start.Items.AddRange(Enumerable.Range(0, 24).Cast<object>().ToArray())", StringComparison.Ordinal) &&
            code.Contains("end.Items.AddRange(Enumerable.Range(0, 24).Cast<object>().ToArray())", StringComparison.Ordinal) &&
            code.Contains("ClockStartHour = start.SelectedIndex", StringComparison.Ordinal) &&
            code.Contains("ClockEndHour = end.SelectedIndex", StringComparison.Ordinal) &&
            !code.Contains("ClockStartHour = (int)start.Value", StringComparison.Ordinal) &&
            !code.Contains("ClockEndHour = (int)end.Value", StringComparison.Ordinal);
        var scheduler = code.Contains("_haozhuiClockTimer.Start()", StringComparison.Ordinal) &&
            code.Contains("CheckHaozhuiClockScheduleAsync", StringComparison.Ordinal) &&
            code.Contains("ReconcileHaozhuiClockSchedule", StringComparison.Ordinal);
        var shortcut = code.Contains("ShortcutHaozhuiClock", StringComparison.Ordinal) &&
            code.Contains("RequestHaozhuiClockAsync(ClockTrigger.Shortcut", StringComparison.Ordinal);
        // Closing must stop the clock and its timer, so no scheduled announcement fires after
        // shutdown begins.
        var closeBoundary = code.Contains("StopHaozhuiClock();", StringComparison.Ordinal) &&
            code.Contains("_haozhuiClockTimer.Stop();", StringComparison.Ordinal);
        Console.WriteLine("clockUiEntry=" + entry);
        Console.WriteLine("clockUiAccessibility=" + accessibility);
        Console.WriteLine("clockUiHourCombos=" + hourControls);
        Console.WriteLine("clockUiScheduler=" + scheduler);
        Console.WriteLine("clockUiShortcut=" + shortcut);
        Console.WriteLine("clockUiCloseBoundary=" + closeBoundary);
        return entry && accessibility && hourControls && scheduler && shortcut && closeBoundary ? 0 : 28;
    }

    /// <summary>
    /// Checks one music source's position, aliases, search types, parsing and existing UI flows.
    /// Returns 29 on failure.
    /// </summary>
    private static int RunQianqianSelfTest()
    {
        // `IndexOf` returns -1 for a missing value. The chain requires `qi` to sit directly after
        // `mg` and directly before `qt`, and its parallel label must match.
        var qiIndex = Array.IndexOf(MusicClient.SourceValues, "qi");
        var mgIndex = Array.IndexOf(MusicClient.SourceValues, "mg");
        var qtIndex = Array.IndexOf(MusicClient.SourceValues, "qt");
        var entry = qiIndex >= 0 && qiIndex == mgIndex + 1 && qtIndex == qiIndex + 1 &&
            MusicClient.SourceLabels[qiIndex] == "千千音乐";
        // Every legacy or display-name spelling must normalize to the canonical id `qi`, so older
        // settings keep selecting this source.
        var migration = new[] { "qi", "qian", "qianqian", "千千", "千千音乐" }
            .All(value => MusicClient.NormalizeSelectableMusicSource(value) == "qi");
        // This source must offer only song search and be reported as supporting song search.
        var songOnly = MusicClient.MusicSearchTypeValues("qi").SequenceEqual(new[] { "song" }) &&
            MusicClient.SupportsMusicSongSearchSource("qi");
        // A one-element JSON array parsed as song results must give one song tagged `qi`. Its URL
        // must contain `type=qian_url`, which marks it as a link to be resolved later rather than
        // a direct media URL.
        var songs = MusicClient.ParseMusicSongs(
            "[{\"id\":\"123\",\"name\":\"测试歌曲\",\"artist\":\"歌手\"}]",
            "qi", "song");
        var playback = songs.Count == 1 && songs[0].Source == "qi" && songs[0].Url.Contains("type=qian_url", StringComparison.Ordinal);
        // The main form must still route this source's songs through the shared media-resolve,
        // download and history-context code, found by source text.
        var code = LoadWinFormsMainFormSource();
        var existing = code.Contains("ResolveMusicMediaUrlAsync(song.Url", StringComparison.Ordinal) &&
            code.Contains("DownloadSelectedMusicAsync", StringComparison.Ordinal) &&
            code.Contains("BuildCurrentMusicHistoryContextJson", StringComparison.Ordinal);
        Console.WriteLine("qianqianEntry=" + entry);
        Console.WriteLine("qianqianMigration=" + migration);
        Console.WriteLine("qianqianSongOnly=" + songOnly);
        Console.WriteLine("qianqianPlayback=" + playback);
        Console.WriteLine("qianqianExistingFlows=" + existing);
        return entry && migration && songOnly && playback && existing ? 0 : 29;
    }
}
