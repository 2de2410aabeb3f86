/*
 * Self-test routines for the player, download, navigation, account and single-instance features.
 * Most of them read the main form, player form, API client or models as source text and check,
 * with ordinal substring searches, for the literal code fragments the features need. A few also
 * build a real WinFormsMainForm against a local data store and use reflection to set private
 * fields or call private methods, then check the resulting state. Each routine prints one
 * "name=True/False" line per check group and returns 0 only when every group passed, otherwise its
 * own nonzero exit code.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Returns 0 when the sleep timer passes both the source checks and the live expiry check,
    /// otherwise 30. The source checks need the menu with the 15, 30, 60 and 90 minute presets plus
    /// the 0 (off) entry, a deadline held as both a tick count and a UTC time, the expiry handler,
    /// timer cleanup, and the keyboard menu keys.
    /// </summary>
    private static int RunSleepTimerSelfTest()
    {
        // Every check in this method searches this one string, so a renamed identifier or a
        // reworded message in the main form turns the matching flag false even when behaviour is
        // unchanged.
        string main = LoadWinFormsMainFormSource();
        bool menu = main.Contains("var sleepTimer = new ToolStripMenuItem(\"睡眠定时\")", StringComparison.Ordinal)
                    && main.Contains("SetMusicSleepTimer(15)", StringComparison.Ordinal)
                    && main.Contains("SetMusicSleepTimer(30)", StringComparison.Ordinal)
                    && main.Contains("SetMusicSleepTimer(60)", StringComparison.Ordinal)
                    && main.Contains("SetMusicSleepTimer(90)", StringComparison.Ordinal)
                    && main.Contains("SetMusicSleepTimer(0)", StringComparison.Ordinal);
        bool deadline = main.Contains("Environment.TickCount64", StringComparison.Ordinal)
                        && main.Contains("_musicSleepDeadlineUtc", StringComparison.Ordinal)
                        && main.Contains("_musicSleepTimer.Tick +=", StringComparison.Ordinal);
        bool expiry = main.Contains("private void CheckMusicSleepTimer()", StringComparison.Ordinal)
                      && main.Contains("_musicAutoPlayPage = false;", StringComparison.Ordinal)
                      && main.Contains("StopCurrentPlayback(true);", StringComparison.Ordinal)
                      && main.Contains("睡眠定时已到，音乐已停止。", StringComparison.Ordinal);
        bool lifecycle = main.Contains("ClearMusicSleepTimer(announce: false)", StringComparison.Ordinal)
                         && main.Contains("_musicSleepTimer.Stop();", StringComparison.Ordinal);
        bool keyboard = main.Contains("e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift)", StringComparison.Ordinal)
                        && main.Contains("TryOpenMusicMenu();", StringComparison.Ordinal);
        // Set inside the using block below, after the form's private state has been arranged and
        // the expiry check has been run against it.
        bool behavior;
        // Builds a real form backed by a store in a test directory under the working directory;
        // disposing it at the end of the block tears down the form and its timers.
        using (var instance = new WinFormsMainForm(new LocalDataStore(Path.Combine(Environment.CurrentDirectory, ".codex_test"))))
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            FieldInfo Field(string name) => typeof(WinFormsMainForm).GetField(name, flags)!;
            // A tick deadline of 1 ms and a UTC deadline one minute in the past mean the timer is
            // already overdue, so CheckMusicSleepTimer has to treat it as expired.
            Field("_musicSleepDeadlineTickMs").SetValue(instance, 1L);
            Field("_musicSleepDeadlineUtc").SetValue(instance, DateTimeOffset.UtcNow.AddMinutes(-1));
            // The current playback is marked as not music while page auto-play is on, so the case
            // under test is a sleep timer that expires while other media is playing.
            Field("_currentPlaybackIsMusic").SetValue(instance, false);
            Field("_musicAutoPlayPage").SetValue(instance, true);
            // Captured before the call so the test can show that expiry issued no new music
            // playback request, meaning the playback request id did not change.
            object priorRequest = Field("_musicPlaybackRequestId").GetValue(instance)!;
            typeof(WinFormsMainForm).GetMethod("CheckMusicSleepTimer", flags)!
                .Invoke(instance, null);
            // Passing needs both deadlines cleared (tick count 0, UTC null), auto-play left true,
            // and the request id unchanged. So expiry with non-music playback clears the timer
            // without taking the stop path that sets auto-play to false.
            behavior = (long)Field("_musicSleepDeadlineTickMs").GetValue(instance)! == 0L
                       && Field("_musicSleepDeadlineUtc").GetValue(instance) == null
                       && (bool)Field("_musicAutoPlayPage").GetValue(instance)!
                       && object.Equals(priorRequest, Field("_musicPlaybackRequestId").GetValue(instance)!);
        }
        Console.WriteLine($"sleepTimerMenu={menu}");
        Console.WriteLine($"sleepTimerDeadline={deadline}");
        Console.WriteLine($"sleepTimerExpiry={expiry}");
        Console.WriteLine($"sleepTimerLifecycle={lifecycle}");
        Console.WriteLine($"sleepTimerKeyboard={keyboard}");
        Console.WriteLine($"sleepTimerNeverStopsOtherMedia={behavior}");
        // Exit code 30 identifies this self-test's failure; each routine in the file uses its own
        // code.
        return menu && deadline && expiry && lifecycle && keyboard && behavior ? 0 : 30;
    }

    /// <summary>
    /// Checks the album completion feature from source text only, and returns 0 or 31. The checks
    /// cover menu visibility for playlists, radio and album results, bounded pagination with
    /// de-duplication, the disk-status rules, the confirmation dialog, and the identity fields
    /// stored on each download.
    /// </summary>
    private static int RunAlbumCompletionSelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        bool menu = main.Contains("new ToolStripMenuItem(\"补齐整张专辑\")", StringComparison.Ordinal)
                    && main.Contains("CheckSelectedMusicCollectionCompletionAsync", StringComparison.Ordinal)
                    && main.Contains("completeAlbum.Visible = playlist || radio || MusicClient.IsMusicAlbumResult(song)", StringComparison.Ordinal);
        // Pagination must be capped at 200 pages and must track page signatures and song keys in
        // sets, so a source that repeats a page or a song cannot loop forever or count an item
        // twice.
        bool pagination = main.Contains("for (int page = 1; page <= 200; page++)", StringComparison.Ordinal)
                          && main.Contains("seenPageSignatures.Add", StringComparison.Ordinal)
                          && main.Contains("seenSongKeys.Add", StringComparison.Ordinal)
                          && main.Contains("序号存在断档", StringComparison.Ordinal);
        // A track counts as present only when its record status is "success" and the file still
        // exists on disk; otherwise it is reported under the missing-file or never-downloaded
        // label.
        bool disk = main.Contains("record.Status.Equals(\"success\"", StringComparison.Ordinal)
                    && main.Contains("File.Exists(record.FilePath)", StringComparison.Ordinal)
                    && main.Contains("文件丢失", StringComparison.Ordinal)
                    && main.Contains("从未下载", StringComparison.Ordinal);
        bool confirmation = main.Contains("AccessibleName = \"专辑补齐检查结果\"", StringComparison.Ordinal)
                            && main.Contains("补齐\" + incomplete.Count + \"项", StringComparison.Ordinal)
                            && main.Contains("ShowMusicBatchQualityDialog(dialog)", StringComparison.Ordinal)
                            && main.Contains("DownloadMusicBatchAsync(incomplete.Select", StringComparison.Ordinal);
        // Download identity needs the normalized source id, the content id, the collection id and
        // the collection order, so that later runs can match records back to album tracks.
        bool identity = main.Contains("SourceId = MusicClient.NormalizeMusicSource(song.Source)", StringComparison.Ordinal)
                        && main.Contains("ContentId = MusicDownloadContentId(song)", StringComparison.Ordinal)
                        && main.Contains("CollectionId = MusicDownloadCollectionId(collection)", StringComparison.Ordinal)
                        && main.Contains("CollectionOrder", StringComparison.Ordinal);
        Console.WriteLine($"albumCompletionMenu={menu}");
        Console.WriteLine($"albumCompletionPagination={pagination}");
        Console.WriteLine($"albumCompletionDisk={disk}");
        Console.WriteLine($"albumCompletionConfirmation={confirmation}");
        Console.WriteLine($"albumCompletionIdentity={identity}");
        return menu && pagination && disk && confirmation && identity ? 0 : 31;
    }

    /// <summary>
    /// Checks the download manager and returns 0 or 32. The row check runs against a real record;
    /// the category, refresh, operation and keyboard checks search the main form source.
    /// </summary>
    private static int RunDownloadManagerSelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        // A failed record that carries a failure detail and a file path under a missing directory.
        // It is used to show what the list row reveals and what it hides.
        var sample = new EpisodeDownloadRecord("k", "测试标题", "第1集", "play", "media", @"C:\missing\test.mp4", @"C:\missing", "failed", "下载失败", "敏感失败详情", 20, 100, 30, 1000, 20, 0, 1, 1, 2, 3, false, "", "", "", 0, "", "", "", false, "", "", "", "", "");
        // The row text must show the title, the episode label and a 20% progress value. It must
        // not contain the failure detail string or the file path.
        bool rows = sample.DisplayText.Contains("测试标题", StringComparison.Ordinal)
                    && sample.DisplayText.Contains("第1集", StringComparison.Ordinal)
                    && sample.DisplayText.Contains("20%", StringComparison.Ordinal)
                    && !sample.DisplayText.Contains("敏感失败详情", StringComparison.Ordinal)
                    && !sample.DisplayText.Contains(@"C:\missing", StringComparison.Ordinal);
        // Besides existing, the three category captions must appear in this order in the source:
        // running, then downloaded, then failed. The IndexOf comparisons enforce this, and they
        // only run after the Contains checks have passed, so a -1 result cannot make them succeed.
        bool categories = main.Contains("正在下载（\" + running.Count + \"）", StringComparison.Ordinal)
                          && main.Contains("已下载（\" + downloaded.Count + \"）", StringComparison.Ordinal)
                          && main.Contains("下载失败（\" + failed.Count + \"）", StringComparison.Ordinal)
                          && main.IndexOf("正在下载（\" + running.Count", StringComparison.Ordinal) < main.IndexOf("已下载（\" + downloaded.Count", StringComparison.Ordinal)
                          && main.IndexOf("已下载（\" + downloaded.Count", StringComparison.Ordinal) < main.IndexOf("下载失败（\" + failed.Count", StringComparison.Ordinal);
        // The list is refreshed on a 1000 ms timer and reconciled against the files on disk, with
        // a message shown when a local file has gone missing.
        bool refresh = main.Contains("ReconcileDownloadRecordFiles", StringComparison.Ordinal)
                       && main.Contains("refreshTimer.Interval = 1000", StringComparison.Ordinal)
                       && main.Contains("本地文件不存在，需要重新下载", StringComparison.Ordinal);
        bool operations = main.Contains("查看详情", StringComparison.Ordinal)
                          && main.Contains("复制路径", StringComparison.Ordinal)
                          && main.Contains("复制失败报告", StringComparison.Ordinal)
                          && main.Contains("清空当前分类", StringComparison.Ordinal)
                          && main.Contains("删除这条记录", StringComparison.Ordinal);
        // The context menu must open from the Apps key or Shift+F10, and the view must be able to
        // return to the category list.
        bool keyboard = main.Contains("keys == Keys.Apps || keys == (Keys.Shift | Keys.F10)", StringComparison.Ordinal)
                        && main.Contains("ReturnToCategories", StringComparison.Ordinal);
        Console.WriteLine($"downloadManagerRows={rows}");
        Console.WriteLine($"downloadManagerCategories={categories}");
        Console.WriteLine($"downloadManagerRefresh={refresh}");
        Console.WriteLine($"downloadManagerOperations={operations}");
        Console.WriteLine($"downloadManagerKeyboard={keyboard}");
        return rows && categories && refresh && operations && keyboard ? 0 : 32;
    }

    /// <summary>
    /// Checks background downloading, the single running batch, exit confirmation,
    /// interrupted-download recovery and batch termination, and returns 0 or 33. The recovery group
    /// also searches the models source, which needs a DownloadKind field with an empty-string
    /// default.
    /// </summary>
    private static int RunDownloadBackgroundSelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        string models = LoadModelsSource();
        // Splitting on the caption and subtracting one counts how often it occurs; at least 4
        // occurrences of the move-to-background button caption are required. For example, 4
        // occurrences split the text into 5 pieces, and 5 − 1 = 4 passes.
        bool background = main.Split("Text = \"转入后台\"", StringSplitOptions.None).Length - 1 >= 4
                          && main.Contains("MoveDownloadToBackground", StringComparison.Ordinal)
                          && main.Contains("下载已转入后台，可在下载管理查看。", StringComparison.Ordinal);
        // Only one batch may run at a time: the _downloadRunning guard and its message must exist,
        // and records must carry a BatchId.
        bool singleBatch = main.Contains("if (_downloadRunning)", StringComparison.Ordinal)
                           && main.Contains("已有下载任务正在进行。", StringComparison.Ordinal)
                           && main.Contains("BatchId", StringComparison.Ordinal);
        // Exiting during a download must ask for confirmation, remember the answer in
        // _downloadExitConfirmed, and cancel the active download.
        bool exitConfirmation = main.Contains("退出将取消当前下载任务，是否退出软件？", StringComparison.Ordinal)
                                && main.Contains("_downloadExitConfirmed", StringComparison.Ordinal)
                                && main.Contains("CancelActiveDownload();", StringComparison.Ordinal);
        bool recovery = main.Contains("PromptRecoverInterruptedDownloads", StringComparison.Ordinal)
                        && main.Contains("Text = \"继续下载\"", StringComparison.Ordinal)
                        && main.Contains("ResumeInterruptedDownloadsAsync", StringComparison.Ordinal)
                        && main.Contains("等待用户继续", StringComparison.Ordinal)
                        && models.Contains("string DownloadKind = \"\"", StringComparison.Ordinal);
        bool termination = main.Contains("MarkPendingBatchTerminated", StringComparison.Ordinal)
                           && main.Contains("批次已终止", StringComparison.Ordinal)
                           && main.Contains("用户取消下载", StringComparison.Ordinal);
        Console.WriteLine($"downloadBackground={background}");
        Console.WriteLine($"downloadSingleBatch={singleBatch}");
        Console.WriteLine($"downloadExitConfirmation={exitConfirmation}");
        Console.WriteLine($"downloadRecovery={recovery}");
        Console.WriteLine($"downloadBatchTermination={termination}");
        return background && singleBatch && exitConfirmation && recovery && termination ? 0 : 33;
    }

    /// <summary>
    /// Checks the skip-opening/ending feature across the main form, player form and API client
    /// sources, and returns 0 or 34. The menu group needs the main form's command item and the
    /// player's own menu item. The player item calls back through a Func&lt;Form, Task&gt; so that
    /// the rule dialog opens owned by the player window.
    /// </summary>
    private static int RunPlaybackSkipUiSelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        string player = LoadWinFormsPlayerFormSource();
        string client = LoadHaoZhuiApiClientSource();
        // The negated check requires that the skip rule is no longer added to the episode menu, so
        // only the command menu item and the player menu item remain as entry points.
        bool menu = main.Contains("_playbackSkipItem = CreateCommandMenuItem(\"片头片尾\"", StringComparison.Ordinal)
                    && main.Contains("_playbackSkipItem.Enabled = CanConfigurePlaybackSkip();", StringComparison.Ordinal)
                    && !main.Contains("_episodeMenu.Items.Add(skipRule)", StringComparison.Ordinal)
                    && player.Contains("new ToolStripMenuItem(\"跳过片头片尾\")", StringComparison.Ordinal)
                    && player.Contains("Func<Form, Task> _showPlaybackSkip", StringComparison.Ordinal)
                    && player.Contains("await _showPlaybackSkip(this)", StringComparison.Ordinal)
                    && player.Contains("_playbackSkipItem.Enabled = _playbackSkipAvailable();", StringComparison.Ordinal)
                    && main.Contains("private async Task ShowPlaybackSkipRuleDialogAsync(Form? owner = null)", StringComparison.Ordinal)
                    && main.Contains("dialog.ShowDialog(owner)", StringComparison.Ordinal);
        // The range group needs trackbars for the opening end and ending start positions, buttons
        // that step by 0.5 seconds either way, and an opening limit derived from the media
        // duration.
        bool range = main.Contains("new TrackBar", StringComparison.Ordinal)
                     && main.Contains("片头结束位置", StringComparison.Ordinal)
                     && main.Contains("片尾开始位置", StringComparison.Ordinal)
                     && main.Contains("-0.5秒", StringComparison.Ordinal)
                     && main.Contains("+0.5秒", StringComparison.Ordinal)
                     && main.Contains("PlaybackSkipSettingsPolicy.OpeningMaxPositionMs(durationMs)", StringComparison.Ordinal);
        // Preview must remember the original position and seek silently to each slider value, with
        // buttons that copy the current position into the opening or ending field.
        bool preview = main.Contains("originalPositionMs", StringComparison.Ordinal)
                       && main.Contains("SeekPlaybackAbsoluteMs(PositionMs(slider), announce: false)", StringComparison.Ordinal)
                       && main.Contains("将当前位置设为片头", StringComparison.Ordinal)
                       && main.Contains("将当前位置设为片尾", StringComparison.Ordinal);
        bool clear = main.Contains("Text = \"清除片头\"", StringComparison.Ordinal)
                     && main.Contains("Text = \"清除片尾\"", StringComparison.Ordinal)
                     && main.Contains("确认删除公共规则", StringComparison.Ordinal)
                     && client.Contains("/api/playback-skip-rules/delete", StringComparison.Ordinal);
        // The policy group needs a 10 minute duration threshold, awareness of the pause state, a
        // guard interval after user seeks, and a check for a following episode.
        bool policy = main.Contains("durationMs < 10 * 60 * 1000", StringComparison.Ordinal)
                      && main.Contains("_paused", StringComparison.Ordinal)
                      && main.Contains("PlaybackSkipUserSeekGuardMs", StringComparison.Ordinal)
                      && main.Contains("HasNextEpisodeForCurrentPlayback()", StringComparison.Ordinal);
        Console.WriteLine($"playbackSkipMenu={menu}");
        Console.WriteLine($"playbackSkipRange={range}");
        Console.WriteLine($"playbackSkipPreview={preview}");
        Console.WriteLine($"playbackSkipClear={clear}");
        Console.WriteLine($"playbackSkipPolicy={policy}");
        return menu && range && preview && clear && policy ? 0 : 34;
    }

    /// <summary>
    /// Checks playback speed and returns 0 or 35. It covers the value-to-rate mapping, the preset
    /// list and settings round-trip, migration from the older 0–100 value, source-text checks for
    /// the dialog, menu, player backends and persistence, and finally a live run of the speed
    /// dialog.
    /// </summary>
    private static int RunPlaybackSpeedSelfTest()
    {
        // Slider values map to rates 0→0.2, 50→1 and 100→3, with 75→1.8 in the upper half.
        // Comparisons use a 0.001 tolerance because the rates are computed doubles.
        bool mapping = Math.Abs(PlaybackSpeedPolicy.RateFromValue(0) - .2d) < .001
                       && Math.Abs(PlaybackSpeedPolicy.RateFromValue(50) - 1d) < .001
                       && Math.Abs(PlaybackSpeedPolicy.RateFromValue(100) - 3d) < .001
                                              && Math.Abs(PlaybackSpeedPolicy.RateFromValue(75) - 1.8d) < .001;
        string main = LoadWinFormsMainFormSource();
        string player = LoadWinFormsPlayerFormSource();
        bool dialog = main.Contains("AccessibleName = \"自定义倍数，0.2到3\"", StringComparison.Ordinal)
                      && main.Contains("请输入0.2到3之间的倍数", StringComparison.Ordinal)
                      && main.Contains("AccessibleName = \"常用倍速\", TabIndex = 0", StringComparison.Ordinal)
                      && main.Contains("input.Focus();", StringComparison.Ordinal);
        // There must be exactly ten presets in this order. Each preset, plus an off-list rate of
        // 1.37, must survive a JSON serialize/deserialize of AppSettings and come back unchanged
        // through RateFromSettings.
        bool exactPresetOrder = PlaybackSpeedPolicy.Presets
            .SequenceEqual(new[] { .2d, .5d, .75d, 1d, 1.25d, 1.5d, 1.75d, 2d, 2.5d, 3d })
            && PlaybackSpeedPolicy.Presets.Append(1.37d).All(rate =>
                PlaybackSpeedPolicy.RateFromSettings(JsonSerializer.Deserialize<AppSettings>(
                    JsonSerializer.Serialize(new AppSettings(false, "", "", "", "", "", false, false, "",
                        null, "", 0, 0, 7, 22, "", "", 50, "", "", "", rate)))) == rate);
        // Settings built without the trailing rate argument must produce the same rate as
        // RateFromValue for every value from 0 to 100. Stored rates that are NaN, infinite, or
        // outside 0.2–3 (0.1 and 3.1) must fall back to the stored value 75, giving 1.8.
        bool legacyMigration = Enumerable.Range(0, 101).All(value =>
                    PlaybackSpeedPolicy.RateFromSettings(new AppSettings(false, "", "", "", "", "", false, false, "",
                        null, "", 0, 0, 7, 22, "", "", value, "", "", "")) == PlaybackSpeedPolicy.RateFromValue(value))
                && new[] { double.NaN, double.PositiveInfinity, .1, 3.1 }.All(rate =>
                        PlaybackSpeedPolicy.RateFromSettings(new AppSettings(false, "", "", "", "", "", false, false,
                            "", null, "", 0, 0, 7, 22, "", "", 75, "", "", "", rate)) == 1.8d)
                && PlaybackSpeedPolicy.ValueFromRate(1) == 50
                && PlaybackSpeedPolicy.ValueFromRate(3) == 100;
        bool menu = player.Contains("new ToolStripMenuItem(\"播放倍速\")", StringComparison.Ordinal)
                    && player.Contains("keyData == Keys.Apps || keyData == (Keys.Shift | Keys.F10)", StringComparison.Ordinal);
        // Each playback backend must receive the rate: as a --speed= launch argument, as an IPC
        // set_property speed command, and as a VLC "rate" command.
        bool backends = main.Contains("\"--speed=\" + PlaybackSpeedRate", StringComparison.Ordinal)
                        && main.Contains("[\\\"set_property\\\",\\\"speed\\\"", StringComparison.Ordinal)
                        && main.Contains("SendVlcCommand(\"rate \"", StringComparison.Ordinal);
        // The chosen rate is written back into the settings, and live streams always play at 1.0.
        bool persistence = main.Contains("PlaybackSpeedPolicy.WithRate(_settings, speedSource, value)", StringComparison.Ordinal)
                           && main.Contains("_currentPlaybackIsLive ? 1.0 : PlaybackSpeedRate()", StringComparison.Ordinal);
        bool controlsOk = false;
        // The 20 ms timer runs inside the modal loop of the speed dialog that is opened further
        // down, and it is the only thing in this method that closes that dialog.
        using (var playbackForm = new WinFormsMainForm(new LocalDataStore(Path.Combine(Environment.CurrentDirectory, ".codex_test"))))
        using (var timer = new System.Windows.Forms.Timer { Interval = 20 })
        {
            timer.Tick += (_, _) =>
            {
                // The dialog is found by its window title among the open forms. Ticks that come
                // before the dialog exists simply return and wait for the next tick.
                var speedDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(window => window.Text == "设置播放倍速");
                if (speedDialog == null)
                {
                    return;
                }
                // Stopped before the controls are touched, so the assertions and the Close call
                // run only once.
                timer.Stop();
                try
                {
                    var preset = speedDialog.Controls.OfType<ComboBox>().Single();
                    var custom = speedDialog.Controls.OfType<TextBox>().Single();
                    // With 11 items, index 6 is expected to put "1.5" in the custom box. That is
                    // Presets[5], so the list holds one extra entry ahead of the ten presets.
                    preset.SelectedIndex = 6;
                    controlsOk = preset.Items.Count == 11 && custom.Text == "1.5"
                                 && preset.TabIndex == 0 && custom.TabIndex == 1;
                    // Typing a rate that is not a preset must move the selection back to index 0,
                    // leave the typed text as it is, and keep a CancelButton on the dialog.
                    custom.Text = "1.37";
                    controlsOk &= preset.SelectedIndex == 0 && custom.Text == "1.37"
                                  && speedDialog.CancelButton != null;
                }
                finally
                {
                    // Closing in finally ends the modal loop even when an assertion throws, so the
                    // reflective call below returns instead of hanging.
                    speedDialog.Close();
                }
            };
            timer.Start();
            // The reflective call shows the dialog modally and does not return until the timer
            // handler has closed it.
            typeof(WinFormsMainForm).GetMethod("ShowPlaybackSpeedDialog", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(playbackForm, null);
        }
        Console.WriteLine($"playbackSpeedMapping={mapping}");
        Console.WriteLine($"playbackSpeedDialog={dialog}");
        Console.WriteLine($"playbackSpeedMenu={menu}");
        Console.WriteLine($"playbackSpeedBackends={backends}");
        Console.WriteLine($"playbackSpeedPersistence={persistence}");
        Console.WriteLine($"playbackSpeedExactPresetsAndCustom={exactPresetOrder}");
        Console.WriteLine($"playbackSpeedLegacyMigration={legacyMigration}");
        Console.WriteLine($"playbackSpeedNativePresetAndCustomControls={controlsOk}");
        return mapping && dialog && menu && backends && persistence && exactPresetOrder && legacyMigration && controlsOk ? 0 : 35;
    }

    /// <summary>
    /// Checks episode navigation and returns 0 or 36. Matching and display order are exercised
    /// directly; the UI and focus checks search the main form source.
    /// </summary>
    private static int RunEpisodeNavigationSelfTest()
    {
        // The titles mix a bare prologue, "episode 2" with a suffix, a bare number and a finale,
        // so number lookup has to find numbers embedded in text and skip titles without a number.
        var forward = new List<Episode> { new("序章", "a", "", false), new("第2集 正片", "b", "", false), new("3", "c", "", false), new("完结", "d", "", false) };
        var reverse = new List<Episode> { new("序章", "a", "", false), new("中篇", "b", "", false), new("尾声", "c", "", false) };
        // Expected matches: number 2 is at index 1 and number 3 at index 2 in the forward list,
        // number 1 is not found (-1), and number 2 is at index 1 in the three-item list, whose
        // titles have no digits.
        bool match = EpisodeNavigationPolicy.FindSourceIndex(forward, 2) == 1
                     && EpisodeNavigationPolicy.FindSourceIndex(forward, 3) == 2
                     && EpisodeNavigationPolicy.FindSourceIndex(forward, 1) == -1
                     && EpisodeNavigationPolicy.FindSourceIndex(reverse, 2) == 1;
        // In reverse order with 4 episodes, display row 0 maps to source index 3, and source index
        // 3 maps back to display row 0.
        bool order = EpisodeNavigationPolicy.SourceIndexFromDisplay(0, 4, true) == 3
                     && EpisodeNavigationPolicy.DisplayIndexFromSource(3, 4, true) == 0;
        string main = LoadWinFormsMainFormSource();
        // The separate order and jump buttons must be gone, with both actions now on menu items,
        // and the first-episode and last-episode boundary messages must be present.
        bool ui = !main.Contains("private readonly Button _episodeOrderButton", StringComparison.Ordinal)
                  && !main.Contains("private readonly Button _episodeJumpButton", StringComparison.Ordinal)
                  && main.Contains("var order = new ToolStripMenuItem(\"切换倒序\")", StringComparison.Ordinal)
                  && main.Contains("new ToolStripMenuItem(\"跳转集数\")", StringComparison.Ordinal)
                  && main.Contains("ShowEpisodeJumpDialog", StringComparison.Ordinal)
                  && main.Contains("已经是最后一集。", StringComparison.Ordinal)
                  && main.Contains("已经是第一集。", StringComparison.Ordinal);
        bool focus = main.Contains("确认后开始播放", StringComparison.Ordinal)
                     && main.Contains("_list.Focus();", StringComparison.Ordinal)
                     && main.Contains("EpisodeSourceIndexFromDisplay", StringComparison.Ordinal);
        Console.WriteLine($"episodeNavigationMatch={match}");
        Console.WriteLine($"episodeNavigationOrder={order}");
        Console.WriteLine($"episodeNavigationUi={ui}");
        Console.WriteLine($"episodeNavigationFocus={focus}");
        return match && order && ui && focus ? 0 : 36;
    }

    /// <summary>
    /// Checks password recovery and returns 0 or 37. The entry, validation, countdown and
    /// login-return groups search the main form source; the API group searches the client source
    /// for the send-code and reset endpoints.
    /// </summary>
    private static int RunPasswordRecoverySelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        string client = LoadHaoZhuiApiClientSource();
        bool entry = main.Contains("Text = \"找回密码\"", StringComparison.Ordinal)
                     && main.Contains("ShowPasswordRecoveryDialogAsync", StringComparison.Ordinal);
        // The code must match exactly six digits, the new password must be 6 to 128 characters
        // long, and it must equal the confirmation text.
        bool validation = main.Contains("^\\\\d{6}$", StringComparison.Ordinal)
                          && main.Contains("pass.Length < 6 || pass.Length > 128", StringComparison.Ordinal)
                          && main.Contains("pass != confirm.Text", StringComparison.Ordinal);
        bool countdown = main.Contains("StartVerificationCodeCountdown(sendCode, 60", StringComparison.Ordinal)
                         && main.Contains("secondsLeft + \"秒后重发\"", StringComparison.Ordinal);
        bool api = client.Contains("SendPasswordResetCodeAsync", StringComparison.Ordinal)
                   && client.Contains("/api/password-reset-code/send", StringComparison.Ordinal)
                   && client.Contains("ResetPasswordAsync", StringComparison.Ordinal)
                   && client.Contains("/api/password-reset", StringComparison.Ordinal);
        // After a reset the phone number is carried back into the login dialog, and the user is
        // not logged in automatically.
        bool loginReturn = main.Contains("_lastLoginUsername = phoneText", StringComparison.Ordinal)
                           && main.Contains("await ShowLoginDialogAsync(owner);", StringComparison.Ordinal)
                           && main.Contains("不自动登录", StringComparison.Ordinal);
        Console.WriteLine($"passwordRecoveryEntry={entry}");
        Console.WriteLine($"passwordRecoveryValidation={validation}");
        Console.WriteLine($"passwordRecoveryCountdown={countdown}");
        Console.WriteLine($"passwordRecoveryApi={api}");
        Console.WriteLine($"passwordRecoveryReturn={loginReturn}");
        return entry && validation && countdown && api && loginReturn ? 0 : 37;
    }

    /// <summary>
    /// Checks the download result reporting and returns 0 or 38. It covers the single and batch
    /// result dialogs, cancellation wording, queued results for background downloads, sanitized
    /// failure reasons with focus restore, and how music download folders are named.
    /// </summary>
    private static int RunDownloadResultSelfTest()
    {
        string main = LoadWinFormsMainFormSource();
        bool single = main.Contains("ShowSingleDownloadResult", StringComparison.Ordinal)
                      && main.Contains("文件大小：", StringComparison.Ordinal)
                      && main.Contains("保存路径：", StringComparison.Ordinal)
                      && main.Contains("MessageBoxIcon.Information", StringComparison.Ordinal)
                      && main.Contains("MessageBoxIcon.Warning", StringComparison.Ordinal);
        // The batch result lists at most 5 failures (Math.Min(5, failures.Count)) and offers a
        // retry of the failed items.
        bool batch = main.Contains("ShowBatchDownloadResult", StringComparison.Ordinal)
                     && main.Contains("重试失败项", StringComparison.Ordinal)
                     && main.Contains("知道了", StringComparison.Ordinal)
                     && main.Contains("Math.Min(5, failures.Count)", StringComparison.Ordinal);
        bool termination = main.Contains("已取消，完成", StringComparison.Ordinal)
                           && main.Contains("未完成", StringComparison.Ordinal)
                           && main.Contains("MarkPendingBatchTerminated", StringComparison.Ordinal);
        bool background = main.Contains("QueueBackgroundDownloadResult", StringComparison.Ordinal)
                          && main.Contains("ShowNextPendingDownloadResultAsync", StringComparison.Ordinal)
                          && main.Contains("查看下载结果", StringComparison.Ordinal);
        bool safety = main.Contains("SanitizeDownloadFailureReason", StringComparison.Ordinal)
                      && main.Contains("RestoreDownloadOriginFocus", StringComparison.Ordinal);
        // Folder names come from the song and its collection. Audiobook sources and SourceVbus get
        // their own grouping, there are fallbacks for an unknown artist and an unnamed audiobook
        // album, and older records are migrated to the new layout.
        bool directory = main.Contains("MusicDownloadGroupName(song, collection)", StringComparison.Ordinal)
                         && main.Contains("MusicClient.IsAuditedAudiobookSource(source) || source == MusicClient.SourceVbus", StringComparison.Ordinal)
                         && main.Contains("未知歌手", StringComparison.Ordinal)
                         && main.Contains("未命名有声专辑", StringComparison.Ordinal)
                         && main.Contains("TryMigrateMusicDownloadRecord", StringComparison.Ordinal);
        Console.WriteLine($"downloadResultSingle={single}");
        Console.WriteLine($"downloadResultBatch={batch}");
        Console.WriteLine($"downloadResultCancellation={termination}");
        Console.WriteLine($"downloadResultBackground={background}");
        Console.WriteLine($"downloadResultSafety={safety}");
        Console.WriteLine($"downloadResultDirectory={directory}");
        return single && batch && termination && background && safety && directory ? 0 : 38;
    }

    /// <summary>
    /// Checks the names used for single-instance detection and returns 0 or 12. Both names must
    /// start with the RenlaBex_ prefix and contain the same fixed token.
    /// </summary>
    private static int RunSingleInstanceSelfTest()
    {
        string mutex = WinFormsProgram.SingleInstanceMutexNameForTest();
        string pipe = WinFormsProgram.SingleInstancePipeNameForTest();
        // The Local\ prefix puts the mutex in the current session's namespace, so instances are
        // detected per logged-on session.
        bool mutexOk = mutex.StartsWith(@"Local\RenlaBex_", StringComparison.Ordinal)
                       && mutex.Contains("1E3E357D", StringComparison.Ordinal);
        // The pipe name is checked for the absence of any backslash, so no path separator ever
        // ends up in it.
        bool pipeOk = pipe.StartsWith("RenlaBex_", StringComparison.Ordinal)
                      && !pipe.Contains('\\', StringComparison.Ordinal)
                      && pipe.Contains("1E3E357D", StringComparison.Ordinal);
        Console.WriteLine($"singleInstanceMutex={mutexOk}");
        Console.WriteLine($"singleInstancePipe={pipeOk}");
        return mutexOk && pipeOk ? 0 : 12;
    }
}
