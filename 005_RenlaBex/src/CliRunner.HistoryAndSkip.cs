using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RenlaBex;

public static partial class CliRunner
{
    private static int RunPlaybackSkipSelfTest()
    {
        var rules = PlaybackSkipRuleConfig.ParseRules("""
{"enabled":true,"rules":[{"detailUrl":"https://a.example/detail/1","videoTitle":"平行世界","openingSec":45,"endingSec":30,"updatedAt":10},{"detailUrl":"https://b.example/detail/2","videoTitle":"同名旧规则","titleKey":"庆余年第二季","openingSec":60,"endingSec":50,"updatedAt":20},{"detailUrl":"https://c.example/detail/3","videoTitle":"同名新规则","titleKey":"庆余年第二季","openingSec":88,"endingSec":66,"updatedAt":30},{"detailUrl":"https://site-a.example/detail/2323","videoTitle":"包青天之七侠五义 - 暴风资源 - 完结","openingSec":50,"endingSec":50,"updatedAt":100},{"detailUrl":"https://site-b.example/detail/67464","videoTitle":"包青天之七侠五义 - 电影天堂 - 已完结","openingSec":80,"endingSec":65,"updatedAt":200},{"sourceKey":"all","title_contains":"演示剧","openingMs":70000,"ending_ms":40000}]}
""");
        // An exact detailUrl match must win even when the title matches nothing.
        var exact = PlaybackSkipRuleConfig.FindBestRule(rules, "https://a.example/detail/1", "其它标题");
        // The title differs only by a space from the titleKey "庆余年第二季", and two rules share that
        // key; the rule with updatedAt 30 must win, so 88 s and 66 s are expected.
        var sameTitle = PlaybackSkipRuleConfig.FindBestRule(rules, "https://different.example/show", "庆余年 第二季");
        // None of the rules uses site-c's URL, yet the title reduces to the same key as both 包青天
        // rules; the newer site-b rule (updatedAt 200) is expected, giving 80 s and 65 s.
        var sameMovieOtherSite = PlaybackSkipRuleConfig.FindBestRule(rules, "https://site-c.example/detail/777", "包青天之七侠五义 - 暴风资源 - 完结");
        // This rule uses snake_case and millisecond keys (title_contains, ending_ms, openingMs)
        // with no detailUrl, so the parser must accept these alternate spellings as well.
        var snakeRule = PlaybackSkipRuleConfig.FindBestRule(rules, "https://demo.example/show/1", "演示剧");
        var parsed = rules.Count == 6
            && exact != null && exact.OpeningMs == 45_000
            && sameTitle != null && sameTitle.OpeningMs == 88_000 && sameTitle.EndingMs == 66_000
            && sameMovieOtherSite != null && sameMovieOtherSite.OpeningMs == 80_000 && sameMovieOtherSite.EndingMs == 65_000
            && snakeRule != null && snakeRule.OpeningMs == 70_000 && snakeRule.EndingMs == 40_000;
        // TitleKey removes spaces and full-width punctuation, and also the " - source - status"
        // suffix, so the same show listed by different sites reduces to one key.
        var titleKeyOk = PlaybackSkipRuleConfig.TitleKey("庆余年 第二季！") == "庆余年第二季"
            && PlaybackSkipRuleConfig.TitleKey("包青天之七侠五义 - 暴风资源 - 完结") == "包青天之七侠五义"
            && PlaybackSkipRuleConfig.TitleKey("包青天之七侠五义 - 西瓜资源 - 已完结") == "包青天之七侠五义";
        var targetOk = PlaybackSkipRuleConfig.SameRuleTarget(
                new PlaybackSkipRule { TitleContains = "庆余年 第二季", TitleKey = PlaybackSkipRuleConfig.TitleKey("庆余年 第二季") },
                new PlaybackSkipRule { TitleContains = "庆余年第二季", TitleKey = PlaybackSkipRuleConfig.TitleKey("庆余年第二季") })
            && PlaybackSkipRuleConfig.SameRuleTarget(
                new PlaybackSkipRule { DetailUrl = "https://site-a.example/detail/2323", TitleContains = "包青天之七侠五义 - 暴风资源 - 完结", TitleKey = PlaybackSkipRuleConfig.TitleKey("包青天之七侠五义 - 暴风资源 - 完结") },
                new PlaybackSkipRule { DetailUrl = "https://site-b.example/detail/67464", TitleContains = "包青天之七侠五义 - 电影天堂 - 已完结", TitleKey = PlaybackSkipRuleConfig.TitleKey("包青天之七侠五义 - 电影天堂 - 已完结") });
        // A 90 s opening and 60 s ending are used for a 45-minute episode but rejected for a
        // 5-minute one. Ending auto-skip needs the enable flag (the fifth argument), and is
        // expected to stay off when the eleventh-from-last argument group puts 8_000 where 0 was.
        var policyOk = PlaybackSkipPolicy.ShouldUseSkipSettings(90_000, 60_000, 45 * 60 * 1000L, false, false, false)
            && !PlaybackSkipPolicy.ShouldUseSkipSettings(90_000, 60_000, 5 * 60 * 1000L, false, false, false)
            && PlaybackSkipPolicy.StartPositionWithOpeningSkip(0, 90_000, 60_000, 45 * 60 * 1000L, false, false, false) == 90_000
            && PlaybackSkipPolicy.ShouldAutoSkipEnding(45 * 60 * 1000L - 60_000, 45 * 60 * 1000L, 90_000, 60_000, true, false, false, false, false, false, 10_000, 0, 5_000)
            && !PlaybackSkipPolicy.ShouldAutoSkipEnding(45 * 60 * 1000L - 60_000, 45 * 60 * 1000L, 90_000, 60_000, false, false, false, false, false, false, 10_000, 0, 5_000)
            && !PlaybackSkipPolicy.ShouldAutoSkipEnding(45 * 60 * 1000L - 60_000, 45 * 60 * 1000L, 90_000, 60_000, true, false, false, false, false, false, 10_000, 8_000, 5_000);
        // These checks read the form's source text, so renaming any of the listed members fails
        // the test even when the behaviour is unchanged.
        var playerSource = LoadWinFormsMainFormSource();
        var apiClientSource = LoadHaoZhuiApiClientSource();
        var wiringOk = playerSource.Contains("FetchPlaybackSkipRulesAsync", StringComparison.Ordinal)
            && playerSource.Contains("CheckPlaybackSkipAutomationAsync", StringComparison.Ordinal)
            && playerSource.Contains("SeekPlaybackAbsoluteMs", StringComparison.Ordinal)
            && playerSource.Contains("TriggerPlaybackEndingSkip", StringComparison.Ordinal)
            && playerSource.Contains("RememberSubmittedPlaybackSkipRule", StringComparison.Ordinal)
            && !playerSource.Contains("ShowLegacyPlaybackSkipRuleDialogAsync", StringComparison.Ordinal)
            && apiClientSource.Contains("PlaybackSkipRulesUrl", StringComparison.Ordinal);
        // The checks fix these limits: 300 s opening plus 300 s ending on a 20-minute video is
        // allowed, and an opening of 360_001 ms is rejected. The opening counts as handled only
        // when the flag is set and the recorded value equals the current opening. Automation runs
        // only when both flags are false.
        var boundaryPolicyOk = PlaybackSkipPolicy.ShouldUseSkipSettings(300_000, 300_000, 20 * 60 * 1000L, false, false, false)
                               && !PlaybackSkipPolicy.ShouldUseSkipSettings(360_001, 0, 20 * 60 * 1000L, false, false, false)
                               && !PlaybackSkipPolicy.OpeningAlreadyHandled(false, 90_000, 90_000, 89_500)
                               && PlaybackSkipPolicy.OpeningAlreadyHandled(true, 90_000, 90_000, 10_000)
                               && !PlaybackSkipPolicy.OpeningAlreadyHandled(true, 90_000, 95_000, 10_000)
                               && !PlaybackSkipPolicy.CanRunAutomation(true, false)
                               && !PlaybackSkipPolicy.CanRunAutomation(false, true)
                               && PlaybackSkipPolicy.CanRunAutomation(false, false);
        var exactEndingOk = true;
        // int.MaxValue is included to show the settings math stays exact at the largest duration
        // without overflow; the other values cover whole minutes and odd millisecond counts such
        // as 1_200_123.
        foreach (var duration in new int[] { 600_000, 1_200_123, 2_701_160, int.MaxValue })
        {
            var minimum = PlaybackSkipSettingsPolicy.EndingMinPositionMs(duration);
            var openingMaximum = PlaybackSkipSettingsPolicy.OpeningMaxPositionMs(duration);
            var slider = PlaybackSkipSettingsPolicy.SliderValue(duration, minimum, duration);
            // The slider's top value must map back to exactly the duration, and one step below
            // must be 500 ms earlier, so the slider moves in 500 ms steps. The widest opening and
            // ending the dialog allows must still pass ShouldUseSkipSettings.
            exactEndingOk &= PlaybackSkipSettingsPolicy.PositionMs(slider, minimum, duration) == duration
                             && PlaybackSkipSettingsPolicy.PositionMs(slider - 1, minimum, duration) == duration - 500
                             && PlaybackSkipPolicy.ShouldUseSkipSettings(openingMaximum, duration - minimum, duration, false, false, false);
        }
        var raceCache = new PlaybackRuleCache();
        raceCache.TryBeginRefresh(out var raceToken);
        var optimistic = new PlaybackSkipRule
        {
            DetailUrl = "https://test.example/synthetic",
            TitleKey = "synthetic",
            OpeningMs = 90_000,
            EndingMs = 60_000
        };
        raceCache.RememberEdit(optimistic, deleted: false);
        // CompleteRefresh is expected to return false here, because an edit was recorded after
        // TryBeginRefresh issued raceToken, so the older server list must not overwrite the
        // optimistic rule; Find still returning the 90-second opening proves the edit survived.
        var editRaceOk = !raceCache.CompleteRefresh([], raceToken)
                         && raceCache.Find("https://test.example/synthetic", "synthetic") is { OpeningMs: 90_000 };
        // Remembering the same rule with deleted: true must remove it from the cache, so a later
        // Find by the same URL and title key returns null.
        raceCache.RememberEdit(optimistic, deleted: true);
        editRaceOk &= raceCache.Find("https://test.example/synthetic", "synthetic") == null;
        // The slice begins at CheckPlaybackSkipAutomationAsync, so the guard strings below are
        // searched only from that method onward. IndexOf returning -1 would make the range throw.
        var automationSource = playerSource[playerSource.IndexOf(
            "private async Task CheckPlaybackSkipAutomationAsync()",
            StringComparison.Ordinal)..];
        var reopenGuardOk = automationSource.Contains("generation != _playbackRequestGeneration", StringComparison.Ordinal)
                         && automationSource.Contains("lastSeek != _lastPlaybackUserSeekMs", StringComparison.Ordinal)
                         && automationSource.Contains("!ReferenceEquals(rule, _currentPlaybackSkipRule)", StringComparison.Ordinal)
                         && playerSource.Replace("\r\n", "\n", StringComparison.Ordinal).Contains("finally\n        {\n            _playbackSkipSettingsVisible = false;",
                             StringComparison.Ordinal);
        var ooxml = PlaybackSkipSourceSelfCheck.Run();
        Console.WriteLine("playbackSkipBoundaries=" + boundaryPolicyOk);
        Console.WriteLine("playbackSkipExactEnding=" + exactEndingOk);
        Console.WriteLine("playbackSkipEditRace=" + editRaceOk);
        Console.WriteLine("playbackSkipLifecycle=" + reopenGuardOk);
        Console.WriteLine("playbackSkipParse=" + parsed);
        Console.WriteLine("playbackSkipTitleKey=" + titleKeyOk);
        Console.WriteLine("playbackSkipTarget=" + targetOk);
        Console.WriteLine("playbackSkipPolicy=" + policyOk);
        Console.WriteLine("playbackSkipWiring=" + wiringOk);
        // Exit code 18 marks a failure in this suite; each self-test returns its own nonzero code.
        return ooxml && parsed && titleKeyOk && targetOk && policyOk && wiringOk
            && boundaryPolicyOk && exactEndingOk && editRaceOk && reopenGuardOk
            ? 0 : 18;
    }

    private static int RunSearchHistorySelfTest()
    {
        // The repeated keyword is trimmed and moved to the front instead of being added twice, so
        // the list holds three distinct entries with the newest first.
        var history = SearchHistoryHelper.RememberKeyword(["西游记", "三国演义"], " 西游记 ", 12);
        history = SearchHistoryHelper.RememberKeyword(history, "红楼梦", 12);
        var source = LoadWinFormsMainFormSource();
        var ok = history.Count == 3 && history[0] == "红楼梦" && history[1] == "西游记"
                 && SearchHistoryHelper.PageRows([]).Count == 0;
        var musicInlineHistoryOk = source.Contains("BrowseMusicSearchHistory(e.KeyCode == Keys.Up ? -1 : 1);", StringComparison.Ordinal)
                                   && source.Contains("TryOpenMusicSearchHistoryMenu();", StringComparison.Ordinal)
                                   && source.Contains("private void InitializeMusicSearchHistoryMenu()", StringComparison.Ordinal)
                                   && source.Contains("new ToolStripMenuItem(\"删除本条\")", StringComparison.Ordinal)
                                   && source.Contains("new ToolStripMenuItem(\"清空所有历史\")", StringComparison.Ordinal)
                                   && source.Contains("_dataStore.DeleteMusicSearchKeyword(keyword);", StringComparison.Ordinal)
                                   && source.Contains("_dataStore.ClearMusicSearchHistory();", StringComparison.Ordinal)
                                   && source.Contains("_musicSearchBox.ContextMenuStrip = _musicSearchHistoryMenu;", StringComparison.Ordinal);
        Console.WriteLine("searchHistory=" + ok);
        Console.WriteLine("musicInlineSearchHistory=" + musicInlineHistoryOk);
        Console.WriteLine("searchHistoryFirst=" + history.FirstOrDefault());
        return ok && musicInlineHistoryOk ? 0 : 8;
    }

    private static int RunPlayHistorySelfTest()
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        var movie = new PlayHistoryItem("movie-key", "西游记", "线路1", "第1集", "",
            "https://example.com/play/1", "https://example.com/video.mp4", 0L, 0L, now);
        var music = new PlayHistoryItem("music://qq/1", "晴天 - 周杰伦", "好听", "晴天 - 周杰伦",
            "music://qq/1", "https://example.com/music", "https://example.com/music.mp3",
            120_000L, 2_400_000L, now);
        // 2_370_000 of 2_400_000 ms is 30 s from the end, which the display text treats as
        // finished.
        var completedMusic = music with { PositionMs = 2_370_000L, DurationMs = 2_400_000L };
        var live = new PlayHistoryItem("live-key", "CCTV-1 综合 线路1", "电视直播", "CCTV-1 综合 线路1",
            "https://example.com/channel", "https://example.com/live.m3u8", "https://example.com/live.m3u8",
            0L, 0L, now);
        var radio = new PlayHistoryItem("radio-key", "广播电台", "广播电台", "线路1",
            "", "https://example.com/radio.m3u8", "https://example.com/radio.m3u8", 0L, 0L, now);
        var replay = new PlayHistoryItem("replay-key", "CCTV-1 回看", "回看", "新闻联播",
            "https://tv.cctv.com/live/cctv1", "https://example.com/replay.m3u8", "https://example.com/replay.m3u8",
            0L, 0L, now);
        var first = new PlayHistoryItem("https://example.com/detail/1", "西游记", "线路1", "第1集",
            "https://example.com/detail/1", "https://example.com/play/1", "https://example.com/video.mp4",
            0L, 0L, now + 1000L);
        // progressed has the older UpdatedAt than first. Merge and BetterItem must still keep its
        // position and duration, so real progress wins over a newer empty record.
        var progressed = first with { PositionMs = 123_000L, DurationMs = 1_800_000L, UpdatedAt = now };
        var detailA = new PlayHistoryItem("detail-a", "同名影片", "线路1", "第1集",
            "https://example.com/detail/a", "https://example.com/play/a", "", 0L, 0L, now);
        var detailB = new PlayHistoryItem("detail-b", "同名影片", "线路1", "第1集",
            "https://example.com/detail/b", "https://example.com/play/b", "", 0L, 0L, now);
        // This item shares only the play URL with detailA; the identity check expects it to count
        // as a different entry.
        var playHashOnly = detailB with { Key = "other-key", DetailUrl = "", PlayUrl = detailA.PlayUrl };
        var otherSource = detailA with { SourceTitle = "线路2" };
        var continuing = PlayHistoryHelper.FormatHistoryRow("西游记", "第1集", 120_000L, 2_400_000L, now);
        var completed = PlayHistoryHelper.FormatHistoryRow("西游记", "第2集", 2_370_000L, 2_400_000L, now);
        var mergedProgress = WinFormsMainForm.MergePlayHistoryForTest([first], [progressed]).First();
        var upsertedProgress = PlayHistoryHelper.BetterItem(progressed, first);
        var movieSources = new[] { "全站", "好好看", "爱奇艺", "腾讯视频", "优酷", "芒果TV", "哔哩哔哩", "搜狐视频", "PPTV" };
        var movieListSourceRowsOk = movieSources.All(source => {
                var row = PlayHistoryHelper.FormatHistoryListRow(movie with { SourceTitle = source });
                return row.StartsWith("西游记" + Environment.NewLine + source + "，第1集，看到 00:00，总时长未知，上次播放：", StringComparison.Ordinal);
            })
            && PlayHistoryHelper.FormatHistoryListRow(movie with { SourceTitle = " " })
                .StartsWith("西游记" + Environment.NewLine + "第1集，看到 00:00，总时长未知，上次播放：", StringComparison.Ordinal);
        var musicListRowOk = movieListSourceRowsOk
                             && PlayHistoryHelper.FormatHistoryListRow(music)
                             == "晴天" + Environment.NewLine + MusicClient.MusicSourceLabel("qq");
        Console.WriteLine("playHistorySourceRows=" + musicListRowOk);
        // Each entry carries a marker for the removed source in a different field, including a
        // doubly URL-encoded media URL, and each must be filtered. The pptv URL whose name merely
        // contains "mdd" must not be filtered.
        var removedSourceHistory = new[]
        {
            movie with { SourceTitle = "埋堆堆" },
            movie with { Key = "mdd" },
            movie with { DetailUrl = "https://www.mddcloud.com.cn/video/old.html" },
            movie with { PlayUrl = "https://example.test/play?source=mdd" },
            movie with { MediaUrl = "https://example.test/media?url=https%253A%252F%252Fmedia.mddcloud.com.cn%252Fold.mp4" }
        };
        var playHistoryRemovedSource = removedSourceHistory.All(item => !PlayHistoryHelper.ShouldKeepPlayHistoryItem(item))
            && WinFormsMainForm.MergePlayHistoryForTest([movie], removedSourceHistory).Count == 1
            && !PlayHistoryHelper.IsRemovedVideoSource("https://example.test/play?source=pptv&name=admddx");
        Console.WriteLine("playHistoryRemovedSource=" + playHistoryRemovedSource);
        var movieOk = PlayHistoryHelper.ShouldKeepPlayHistoryItem(movie) && musicListRowOk && playHistoryRemovedSource;
        var musicOk = PlayHistoryHelper.ShouldKeepPlayHistoryItem(music) && PlayHistoryHelper.IsMusicPlayHistoryItem(music)
                      && !PlayHistoryHelper.IsVideoPlayHistoryItem(music)
                      && PlayHistoryHelper.IsVideoPlayHistoryItem(movie) && !PlayHistoryHelper.IsMusicPlayHistoryItem(movie)
                      && music.DisplayText.Contains("好听，听到 02:00 / 40:00", StringComparison.Ordinal)
                      && !music.DisplayText.Contains("看到", StringComparison.Ordinal)
                      && completedMusic.DisplayText.Contains("好听，已听完", StringComparison.Ordinal)
                      && !completedMusic.DisplayText.Contains("已看完", StringComparison.Ordinal);
        var liveFiltered = !PlayHistoryHelper.ShouldKeepPlayHistoryItem(live);
        var radioFiltered = !PlayHistoryHelper.ShouldKeepPlayHistoryItem(radio);
        var replayFiltered = !PlayHistoryHelper.ShouldKeepPlayHistoryItem(replay);
        var mergedKeepsProgress = mergedProgress.PositionMs == 123_000L && mergedProgress.DurationMs == 1_800_000L;
        var upsertedKeepsProgress = upsertedProgress.PositionMs == 123_000L && upsertedProgress.DurationMs == 1_800_000L;
        var identityOk = !PlayHistoryHelper.SameHistoryItem(detailA, detailB)
                         && !PlayHistoryHelper.SameHistoryItem(detailA, playHashOnly)
                         && !PlayHistoryHelper.SameHistoryItem(detailA, otherSource);
        var progressOk = continuing.Contains("第1集，看到 02:00 / 40:00", StringComparison.Ordinal)
                         && completed.Contains("第2集，已看完", StringComparison.Ordinal)
                         && PlayHistoryHelper.ResumePositionMs(2_370_000L, 2_400_000L) == 0L
                         && PlayHistoryHelper.ResumePositionMs(120_000L, 2_400_000L) == 120_000L;
        var source = LoadWinFormsMainFormSource();
        var exitKeysOk = source.Contains("keys == Keys.Escape || keys == Keys.Back", StringComparison.Ordinal)
                         && source.Contains("e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back", StringComparison.Ordinal)
                         && source.Contains("batchDialog.Close();", StringComparison.Ordinal);
        var categoryUiOk = source.Contains("private enum PlayHistoryCategory", StringComparison.Ordinal)
                           && source.Contains("AccessibleName = \"播放记录分类\"", StringComparison.Ordinal)
                           && source.Contains("AccessibleName = \"我看的\"", StringComparison.Ordinal)
                           && source.Contains("AccessibleName = \"我听的\"", StringComparison.Ordinal)
                           && source.Contains("Text = \"我看的\"", StringComparison.Ordinal)
                           && source.Contains("Text = \"我听的\"", StringComparison.Ordinal)
                           && source.Contains("list.ContextMenuStrip = menu", StringComparison.Ordinal)
                           && source.Contains("checkedList.ContextMenuStrip = batchMenu", StringComparison.Ordinal)
                           && source.Contains("PlayHistoryHelper.IsMusicPlayHistoryItem(item)", StringComparison.Ordinal)
                           && source.Contains("PlayHistoryHelper.IsVideoPlayHistoryItem(item)", StringComparison.Ordinal)
                           && source.Contains("await ResumeMusicHistoryItemAsync(latest, owner, requestGeneration)", StringComparison.Ordinal)
                           && source.Contains("ParseMusicHistoryContext(item.MusicContextJson)", StringComparison.Ordinal)
                           && source.Contains("BuildCurrentMusicHistoryContextJson()", StringComparison.Ordinal)
                           && source.Contains("BuildCurrentPlayHistoryContextJson()", StringComparison.Ordinal)
                           && source.Contains("ParseVideoHistoryContext(PlayHistoryHelper.VideoContext(item))", StringComparison.Ordinal)
                           && source.Contains("RestoreVideoHistoryContext(item, context, true)", StringComparison.Ordinal)
                           && source.Contains("ShowPlayHistoryDialog(PlayHistoryCategory? initialCategory = null)", StringComparison.Ordinal)
                           && source.Contains("private bool ShouldSaveCurrentPlayHistory()", StringComparison.Ordinal)
                           && source.Contains("return !LocalPlayback && ShouldSavePlayHistory(_currentPlaybackIsLive, _currentPlaybackIsReplay);", StringComparison.Ordinal);
        var restoreMusic = ExtractMethodBlock(source,
            "private async Task<bool> ResumeMusicHistoryItemAsync(PlayHistoryItem item, Form owner, int requestGeneration)");
        // The order of these markers is checked: completion first, then the VIP check, then media
        // resolution. Moving the VIP check before completion or after resolution fails the test.
        var completionIndex = restoreMusic.IndexOf("CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Music)", StringComparison.Ordinal);
        var vipIndex = restoreMusic.IndexOf("await EnsureVipForPlaybackOrDownloadAsync(this)", StringComparison.Ordinal);
        var mediaResolutionIndex = restoreMusic.IndexOf("SetPassiveStatus(\"正在解析歌曲。\")", StringComparison.Ordinal);
        var restoreMusicSource = source.Contains("private async Task<bool> ResumeMusicHistoryItemAsync(PlayHistoryItem item, Form owner, int requestGeneration)", StringComparison.Ordinal)
                                 && source.Contains("SetPassiveStatus(\"正在验证播放权限。\")", StringComparison.Ordinal)
                                 && source.Contains("CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Music)", StringComparison.Ordinal)
                                 && source.Contains("await EnsureVipForPlaybackOrDownloadAsync(this)", StringComparison.Ordinal)
                                 && source.Contains("string historyPlayUrl = historyQuality==null?MusicClient.MusicPlaybackUrl(song):MusicClient.MusicDownloadUrl(song,historyQuality);", StringComparison.Ordinal)
                                 && source.Contains("_musicClient.ResolveMusicMediaUrlAsync(historyPlayUrl, cts.Token,keepQuality:historyQuality!=null)", StringComparison.Ordinal)
                                 && source.Contains("MusicClient.AppendMusicKey(fallbackPlayUrl)", StringComparison.Ordinal)
                                 && source.Contains("mediaUrl = item.MediaUrl;", StringComparison.Ordinal)
                                 && !source.Contains("string musicMediaUrl = item.MediaUrl;", StringComparison.Ordinal)
                                 && completionIndex >= 0 && vipIndex > completionIndex && mediaResolutionIndex > vipIndex;
        var playbackContextOk = source.Contains("CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Music)", StringComparison.Ordinal)
                                && Regex.IsMatch(source, "CompletePlayHistoryPlayback\\(owner,\\s*PlayHistoryCategory\\.Video")
                                && source.Contains("private void FocusPlaybackContextFromHistory(PlayHistoryCategory playbackCategory)", StringComparison.Ordinal)
                                && source.Contains("SelectMainPage(_haotingTab);", StringComparison.Ordinal)
                                && source.Contains("SelectMainPage(_haozhuiTab);", StringComparison.Ordinal)
                                && source.Contains("RestoreMusicSongSelection(_selectedMusicIndex);", StringComparison.Ordinal)
                                && source.Contains("_musicList.Focus();", StringComparison.Ordinal)
                                && source.Contains("RestoreEpisodeListSelection(_selectedEpisodeIndex);", StringComparison.Ordinal)
                                && source.Contains("RestorePlaybackReturnContext(true, false, false)", StringComparison.Ordinal)
                                && source.Contains("RestoreVideoPageContext(_videoPlaybackReturnContext", StringComparison.Ordinal)
                                && !source.Contains("RememberPlayHistoryReturn", StringComparison.Ordinal)
                                && !source.Contains("ReturnToPlayHistoryIfNeeded", StringComparison.Ordinal);
        Console.WriteLine("playHistoryMovieKept=" + movieOk);
        Console.WriteLine("playHistoryMusicKept=" + musicOk);
        Console.WriteLine("playHistoryLiveFiltered=" + liveFiltered);
        Console.WriteLine("playHistoryRadioFiltered=" + radioFiltered);
        Console.WriteLine("playHistoryReplayFiltered=" + replayFiltered);
        Console.WriteLine("playHistoryMergeKeepsProgress=" + mergedKeepsProgress);
        Console.WriteLine("playHistoryUpsertKeepsProgress=" + upsertedKeepsProgress);
        Console.WriteLine("playHistoryIdentity=" + identityOk);
        Console.WriteLine("playHistoryProgress=" + progressOk);
        Console.WriteLine("playHistoryExitKeys=" + exitKeysOk);
        Console.WriteLine("playHistoryCategoryUi=" + categoryUiOk);
        Console.WriteLine("playHistoryMusicFreshResolve=" + restoreMusicSource);
        Console.WriteLine("playHistoryPlaybackContext=" + playbackContextOk);
        return movieOk && musicOk && liveFiltered && radioFiltered && replayFiltered && mergedKeepsProgress
               && upsertedKeepsProgress && identityOk && progressOk && exitKeysOk
               && categoryUiOk && restoreMusicSource && playbackContextOk ? 0 : 12;
    }

    private static int RunReplaySelfTest()
    {
        var channelOk = TvReplayHelper.ReplayChannelId("online:CCTV-1 综合", "CCTV-1 综合") == "cctv1";
        var datesOk = TvReplayClient.CreateReplayDates().Count >= 7;
        var url = TvReplayHelper.ReplayPageUrl("cctv1", "", "202606180800", "202606180900");
        var urlOk = url.Contains("tv.cctv.com/live/cctv1", StringComparison.Ordinal) &&
                    url.Contains("begintimeabs=202606180800", StringComparison.Ordinal);
        Console.WriteLine("replayCctv=" + channelOk);
        Console.WriteLine("replayDates=" + datesOk);
        Console.WriteLine("replayPage=" + urlOk);
        return channelOk && datesOk && urlOk ? 0 : 9;
    }

    private static async Task<int> RunOfficialLiveSelfTestAsync()
    {
        try
        {
            var channel = new LiveChannel("CCTV-1 综合", OnlineTvLiveSourceCatalog.CctvNamesFor("cctv1"),
                [], false, LiveChannelId: "cctv1");
            var replay = new TvReplayClient();
            var result = await replay.ResolveOfficialCctvLiveLinesAsync(channel);
            var lines = result.Lines;
            Console.WriteLine("officialLiveChannel=" + channel.Name);
            Console.WriteLine("officialLiveLineCount=" + lines.Count);
            Console.WriteLine("officialLiveApiUrlCount=" + result.ApiUrlCount);
            Console.WriteLine("officialLiveBlockedByCdrmOnly=" + result.BlockedByCdrmOnly);
            Console.WriteLine("officialLiveFirstSource=" + lines.FirstOrDefault()?.SourceName);
            Console.WriteLine("officialLiveFirstUrl=" + lines.FirstOrDefault()?.Url);
            Console.WriteLine("officialLiveReferer=" + lines.FirstOrDefault()?.Headers.Referer);
            // A channel with no playable lines still passes when API URLs were found and every one
            // was blocked by CDRM only, so a network-dependent result does not fail on that case
            // alone.
            return lines.Count > 0 || (result.ApiUrlCount > 0 && result.BlockedByCdrmOnly) ? 0 : 10;
        }
        catch (Exception ex)
        {
            Console.WriteLine("officialLiveSelfTest=failed");
            Console.WriteLine("error=" + ex.Message);
            return 10;
        }
    }

    // Repeat: the copy built is LiveLineVisualSummary in CliRunner.SmokeRecording.cs.
#if NEVER_DEFINED_REPEAT
    private sealed partial record LiveLineVisualSummary(
        bool Stuck,
        string Cause,
        int Samples,
        int PictureSamples,
        int BufferingSamples,
        int AutoSwitches,
        int MaxSameFrameSeconds);
#endif

    /// <summary>
    /// This builds one reply line for the player control channel: a JSON object with request_id,
    /// data and error, ending in a newline, since replies are read one line at a time. The error
    /// field defaults to "success".
    /// </summary>
    internal static string MpvReply(long requestId, object? data, string error = "success")
    {
        return JsonSerializer.Serialize(new { request_id = requestId, data, error }) + "\n";
    }

    /// <summary>
    /// The response callback receives the request id the query sends, so a fixture can echo it with
    /// MpvReply and produce a matching or a mismatched reply.
    /// </summary>
    internal static Task<double?> QueryMpvTimePosFixtureAsync(Func<long, string> response, CancellationToken token = default)
    {
        return QueryMpvFixtureAsync<double?>(
            "time-pos", WinFormsMainForm.QueryMpvNumberPropertyAsync, response, token);
    }

    internal static Task<bool?> QueryMpvVoConfiguredFixtureAsync(Func<long, string> response, CancellationToken token = default)
    {
        return QueryMpvFixtureAsync<bool?>(
            "vo-configured", WinFormsMainForm.QueryMpvBoolPropertyAsync, response, token);
    }
}
