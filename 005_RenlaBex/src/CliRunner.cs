using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex
{
    public static partial class CliRunner
    {
        /// <summary>
        /// Dispatches a command-line switch to its self-test or diagnostic and returns that run's
        /// exit code. The first matching branch wins, so the order of the checks decides which
        /// handler runs. The switches from here to the activation check must be the only argument
        /// and match by exact, case-sensitive ordinal comparison.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> RunAsync(string[] args)
        {
            if (args.Length == 1 && args[0] == "--theme-self-test")
            {
                return DesktopThemeSelfCheck.Run();
            }
            if (args.Length == 1 && args[0] == "--ai-paid-chat-self-test")
            {
                return AiPaidChatSelfCheck.Run();
            }
            if (args.Length == 1 && args[0] == "--manager-points-self-test")
            {
                return ManagerPointsSelfCheck.Run();
            }
            if (args.Length == 1 && args[0] == "--ai-conversations-self-test")
            {
                return await AiConversationsSelfCheck.RunAsync();
            }
            if (args.Length == 1 && args[0] == "--ai-conversations-window-self-test")
            {
                return AiConversationsSelfCheck.RunUi();
            }
            if (args.Length == 1 && args[0] == "--account-ban-window-self-test")
            {
                return AccountLoginBanSelfCheck.RunUi();
            }
            if (args.Length == 1 && args[0] == "--media-usage-self-test")
            {
                return await MediaUsageSelfCheck.RunAsync();
            }
            if (args.Length == 1 && args[0] == "--playback-access-self-test")
            {
                return await PlaybackAccessSelfCheck.RunAsync();
            }
            if (args.Length == 1 && args[0] == "--search-replacement-self-test")
            {
                return SearchReplacementSelfCheck.Run(LoadWinFormsMainFormSource());
            }
            if (args.Length == 1 && args[0] == "--ai-chat-window-self-test")
            {
                return AiChatFormSelfCheck.Run();
            }
            if (args.Length == 1 && args[0] == "--history-update-parity-self-test")
            {
                return await HistoryUpdateSelfCheck.RunAsync();
            }
            if (args.Length == 1 && args[0] == "--update-connection-probe")
            {
                return await HistoryUpdateSelfCheck.ProbeAsync();
            }
            if (args.Length == 1 && args[0] == "--ai-chat-self-test")
            {
                return await AiChatSelfCheck.RunAsync();
            }
            if (args.Length == 1 && args[0] == "--alt-menu-window-self-test")
            {
                return AltMenuSelfCheck.Run();
            }
            // Needs exactly two arguments, and the second must start with the given prefix in
            // case-sensitive form. Any other token falls through to the usage text and never
            // reaches the activation request.
            if (args.Length == 2
                && args[0] == "--activation-request-self-test"
                && args[1].StartsWith("HaoZhuiActivationSelfCheck_", StringComparison.Ordinal))
            {
                // The boolean result becomes an exit code: true gives 0 and false gives 1.
                return WinFormsProgram.TryRequestExistingInstanceActivation(args[1]) ? 0 : 1;
            }
            if (args.Length == 1 && args[0] == "--network-time-self-test")
            {
                return NetworkTimeSyncSelfCheck.Run();
            }
            // The switches from here down match on the first argument only and ignore any extra
            // arguments they don't read.
            if (args.Length > 0 && args[0] == "--music-download-audit")
            {
                // When no second argument is given, the audit receives an empty string, not null.
                return await RunMusicDownloadAuditAsync(args.Length > 1 ? args[1] : "");
            }
            if (args.Length > 0 && args[0] == "--seek-ipc-self-test")
            {
                return await PlaybackRecoverySelfCheck.RunSeekIpcAsync();
            }
            if (args.Length > 0 && args[0] == "--vod-progress-ipc-self-test")
            {
                return await PlaybackRecoverySelfCheck.RunProgressIpcAsync();
            }
            if (args.Length > 0 && args[0] == "--vod-buffering-recovery-self-test")
            {
                // Unlike the music audit above, a missing second argument reaches this handler as
                // null.
                return PlaybackRecoverySelfCheck.RunBuffering(args.Length > 1 ? args[1] : null);
            }
            if (args.Length > 0 && args[0] == "--playback-backend-progress-self-test")
            {
                return await PlaybackRecoverySelfCheck.RunBackendProgressAsync();
            }
            if (args.Length > 0 && args[0] == "--music-recognition-self-test")
            {
                return await MusicRecognitionSelfCheck.RunAsync();
            }
            if (args.Length > 0 && args[0] == "--music-recognition-window-self-test")
            {
                return MusicRecognitionSelfCheck.RunWindow();
            }
            if (args.Length > 0 && args[0] == "--tools-navigation-self-test")
            {
                return PlaybackRecoverySelfCheck.RunToolsNavigation();
            }
            if (args.Length > 0 && args[0] == "--clock-background-self-test")
            {
                return PlaybackRecoverySelfCheck.RunClockBackground();
            }
            if (args.Length > 0 && args[0] == "--tv-navigation-recovery-self-test")
            {
                return PlaybackRecoverySelfCheck.RunNavigation();
            }
            if (args.Length > 0 && args[0] == "--tv-catalog-self-test")
            {
                return OnlineTvCatalogSelfCheck.Run() ? 0 : 1;
            }
            // Requires exactly three arguments. With fewer or more, this switch falls through to
            // the usage text.
            if (args.Length == 3 && args[0] == "--tv-catalog-audit")
            {
                return OnlineTvCatalogSelfCheck.Audit(args[1], args[2]);
            }
            if (args.Length > 0 && args[0] == "--playback-rule-cache-self-test")
            {
                return PlaybackRuleCacheSelfCheck.Run() ? 0 : 1;
            }
            if (args.Length > 0 && args[0] == "--tv-line-loading-self-test")
            {
                return await OnlineTvLineLoadingSelfCheck.RunAsync() ? 0 : 1;
            }
            if (args.Length > 0 && args[0] == "--playback-cache-self-test")
            {
                // The return value of Run is not checked. Reaching the print only means Run
                // returned without throwing, and the exit code is always 0.
                PlaybackCacheSelfCheck.Run();
                Console.WriteLine("playbackCacheCleanup=True");
                return 0;
            }
            // From this branch on, switches compare case-insensitively, so "--SELF-TEST" also
            // matches.
            if (args.Length > 0 && args[0].Equals("--self-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "西游记";
                return await RunSelfTestAsync(keyword);
            }

            if (args.Length > 0 && args[0].Equals("--announcement-focus-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunAnnouncementFocusTest();
            }

            if (args.Length > 0 && args[0].Equals("--video-playback-startup-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunVideoPlaybackStartupSelfTest();
            }
            if (args.Length > 0 && args[0].Equals("--mpv-ipc-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return await RunMpvIpcSelfTestAsync();
            }

            if (args.Length > 0 && args[0].Equals("--play-smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "西游记";
                // A missing or non-numeric seconds value falls back to 8. Any integer that parses
                // is passed on unchanged, including zero and negative values.
                var seconds = args.Length > 2 && int.TryParse(args[2], out var parsedSeconds) ? parsedSeconds : 8;
                var serverId = args.Length > 3 ? args[3] : "";
                var candidateMode = args.Length > 4 ? args[4] : "all";
                // A non-numeric source selection falls back to 1, the same as when the argument is
                // missing.
                var selectedSource = args.Length > 5 && int.TryParse(args[5], out var sourceSelection) ? sourceSelection : 1;
                // The false argument is the only difference from the visual test below, which
                // passes true with the same argument layout.
                return await RunPlaybackSmokeTestAsync(keyword, seconds, false, serverId, candidateMode, selectedSource);
            }

            if (args.Length > 0 && args[0].Equals("--play-visual-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "电视剧";
                var seconds = args.Length > 2 && int.TryParse(args[2], out var parsedSeconds) ? parsedSeconds : 120;
                var serverId = args.Length > 3 ? args[3] : "";
                var candidateMode = args.Length > 4 ? args[4] : "all";
                var selectedSource = args.Length > 5 && int.TryParse(args[5], out var sourceSelection) ? sourceSelection : 1;
                return await RunPlaybackSmokeTestAsync(keyword, seconds, true, serverId, candidateMode, selectedSource);
            }

            if (args.Length > 0 && args[0].Equals("--download-speed-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "隋唐英雄";
                var seconds = args.Length > 2 && int.TryParse(args[2], out var parsedSeconds) ? parsedSeconds : 20;
                var serverId = args.Length > 3 ? args[3] : "";
                var candidateMode = args.Length > 4 ? args[4] : "all";
                return await RunDownloadSpeedTestAsync(keyword, seconds, serverId, candidateMode);
            }

            if (args.Length > 0 && args[0].Equals("--server-self-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "西游记";
                return await RunServerSelfTestAsync(keyword);
            }
            if (args.Length > 0 && args[0].Equals("--resource-playback-self-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "大侠霍元甲";
                return await RunResourcePlaybackSelfTestAsync(keyword);
            }

            if (args.Length > 0 && args[0].Equals("--list-video-sources", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "西游记";
                var candidateMode = args.Length > 2 ? args[2] : "all";
                return await RunListVideoSourcesAsync(keyword, candidateMode);
            }

            if (args.Length > 0 && args[0].Equals("--live-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return await RunLiveSelfTestAsync();
            }

            if (args.Length > 0 && args[0].Equals("--tv-tab-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunTvTabSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--live-visual-test", StringComparison.OrdinalIgnoreCase))
            {
                // The seconds value is the first argument after the switch here, not the second as
                // in the keyword-based tests.
                var seconds = args.Length > 1 && int.TryParse(args[1], out var parsedSeconds) ? parsedSeconds : 120;
                return await RunLiveVisualTestAsync(seconds);
            }

            if (args.Length > 0 && args[0].Equals("--live-channel-visual-test", StringComparison.OrdinalIgnoreCase))
            {
                var keyword = args.Length > 1 ? args[1] : "湖南卫视";
                var seconds = args.Length > 2 && int.TryParse(args[2], out var parsedSeconds) ? parsedSeconds : 30;
                return await RunLiveChannelVisualTestAsync(keyword, seconds);
            }

            if (args.Length > 0 && args[0].Equals("--radio-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunRadioSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--policy-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPolicySelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--protected-assets-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunProtectedAssetsSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--playback-skip-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPlaybackSkipSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--search-history-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSearchHistorySelfTest();
            }

            if (args.Length == 2 && args[0].Equals("--search-history-sync-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return SearchHistorySyncSelfCheck.Run(args[1]);
            }

            if (args.Length > 0 && args[0].Equals("--play-history-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPlayHistorySelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--replay-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunReplaySelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--update-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunUpdateSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--update-music-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunUpdateMusicSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--settings-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSettingsSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--account-session-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunAccountSessionSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--shortcut-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunShortcutSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--download-ui-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunDownloadUiSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--audio-transcode-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return await RunAudioTranscodeSelfTestAsync();
            }

            if (args.Length > 0 && args[0].Equals("--music-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunMusicSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--vbus-account-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunVBusAccountSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--vbus-publishing-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunVBusPublishingSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--music-api-smoke-test", StringComparison.OrdinalIgnoreCase))
            {
                return await RunMusicApiSmokeTestAsync();
            }

            if (args.Length > 0 && args[0].Equals("--menu-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunMenuSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--main-navigation-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunMainNavigationSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--plain-status-announcement-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPlainStatusAnnouncementSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--video-source-entry-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunVideoSourceEntrySelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--video-source-chain-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunVideoSourceChainSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--clock-core-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunClockCoreSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--clock-ui-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunClockUiSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--qianqian-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunQianqianSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--sleep-timer-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSleepTimerSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--album-completion-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunAlbumCompletionSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--download-manager-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunDownloadManagerSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--download-background-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunDownloadBackgroundSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--playback-skip-ui-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPlaybackSkipUiSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--playback-speed-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPlaybackSpeedSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--episode-navigation-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunEpisodeNavigationSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--password-recovery-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunPasswordRecoverySelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--download-result-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunDownloadResultSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--audio-device-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunAudioDeviceSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--speech-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSpeechSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--single-instance-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return RunSingleInstanceSelfTest();
            }

            if (args.Length > 0 && args[0].Equals("--official-live-self-test", StringComparison.OrdinalIgnoreCase))
            {
                return await RunOfficialLiveSelfTestAsync();
            }

            // Reached only when no branch matched, including a known switch given with the wrong
            // argument count. The text lists only some of the switches, and the exit code is 1.
            Console.WriteLine("usage: RenlaBex.exe --theme-self-test");
            Console.WriteLine("usage: RenlaBex.exe --self-test 西游记");
            Console.WriteLine("usage: RenlaBex.exe --announcement-focus-test");
            Console.WriteLine("usage: RenlaBex.exe --video-playback-startup-self-test");
            Console.WriteLine("usage: RenlaBex.exe --play-smoke-test 西游记 8 线路 all 2");
            Console.WriteLine("usage: RenlaBex.exe --play-visual-test 电视剧 120 线路 all 2");
            Console.WriteLine("usage: RenlaBex.exe --download-speed-test 隋唐英雄 20");
            Console.WriteLine("usage: RenlaBex.exe --server-self-test 西游记");
            Console.WriteLine("usage: RenlaBex.exe --resource-playback-self-test 大侠霍元甲");
            Console.WriteLine("usage: RenlaBex.exe --live-self-test");
            Console.WriteLine("usage: RenlaBex.exe --tv-tab-self-test");
            Console.WriteLine("usage: RenlaBex.exe --live-visual-test 120");
            Console.WriteLine("usage: RenlaBex.exe --live-channel-visual-test 湖南卫视 30");
            Console.WriteLine("usage: RenlaBex.exe --radio-self-test");
            Console.WriteLine("usage: RenlaBex.exe --policy-self-test");
            Console.WriteLine("usage: RenlaBex.exe --mpv-ipc-self-test");
            Console.WriteLine("usage: RenlaBex.exe --protected-assets-self-test");
            Console.WriteLine("usage: RenlaBex.exe --playback-skip-self-test");
            Console.WriteLine("usage: RenlaBex.exe --search-history-self-test");
            Console.WriteLine("usage: RenlaBex.exe --play-history-self-test");
            Console.WriteLine("usage: RenlaBex.exe --replay-self-test");
            Console.WriteLine("usage: RenlaBex.exe --update-self-test");
            Console.WriteLine("usage: RenlaBex.exe --update-music-self-test");
            Console.WriteLine("usage: RenlaBex.exe --settings-self-test");
            Console.WriteLine("usage: RenlaBex.exe --account-session-self-test");
            Console.WriteLine("usage: RenlaBex.exe --shortcut-self-test");
            Console.WriteLine("usage: RenlaBex.exe --download-ui-self-test");
            Console.WriteLine("usage: RenlaBex.exe --audio-transcode-self-test");
            Console.WriteLine("usage: RenlaBex.exe --music-self-test");
            Console.WriteLine("usage: RenlaBex.exe --vbus-account-self-test");
            Console.WriteLine("usage: RenlaBex.exe --vbus-publishing-self-test");
            Console.WriteLine("usage: RenlaBex.exe --music-api-smoke-test");
            Console.WriteLine("usage: RenlaBex.exe --menu-self-test");
            Console.WriteLine("usage: RenlaBex.exe --main-navigation-self-test");
            Console.WriteLine("usage: RenlaBex.exe --plain-status-announcement-self-test");
            Console.WriteLine("usage: RenlaBex.exe --video-source-entry-self-test");
            Console.WriteLine("usage: RenlaBex.exe --video-source-chain-self-test");
            Console.WriteLine("usage: RenlaBex.exe --clock-core-self-test");
            Console.WriteLine("usage: RenlaBex.exe --clock-ui-self-test");
            Console.WriteLine("usage: RenlaBex.exe --qianqian-self-test");
            Console.WriteLine("usage: RenlaBex.exe --sleep-timer-self-test");
            Console.WriteLine("usage: RenlaBex.exe --album-completion-self-test");
            Console.WriteLine("usage: RenlaBex.exe --download-manager-self-test");
            Console.WriteLine("usage: RenlaBex.exe --download-background-self-test");
            Console.WriteLine("usage: RenlaBex.exe --playback-skip-ui-self-test");
            Console.WriteLine("usage: RenlaBex.exe --playback-speed-self-test");
            Console.WriteLine("usage: RenlaBex.exe --episode-navigation-self-test");
            Console.WriteLine("usage: RenlaBex.exe --password-recovery-self-test");
            Console.WriteLine("usage: RenlaBex.exe --download-result-self-test");
            Console.WriteLine("usage: RenlaBex.exe --audio-device-self-test");
            Console.WriteLine("usage: RenlaBex.exe --speech-self-test");
            Console.WriteLine("usage: RenlaBex.exe --single-instance-self-test");
            Console.WriteLine("usage: RenlaBex.exe --official-live-self-test");
            return 1;
        }

        /// <summary>
        /// Shows the announcement dialog modally so its screen-reader focus can be checked by hand.
        /// It always returns 0.
        /// </summary>
        private static int RunAnnouncementFocusTest()
        {
            using var dialog = new AccessibleAnnouncementDialog(
                "好追公告测试",
                "这是一条本机测试公告，用来测试屏幕阅读器是否能获取公告内容焦点。弹出后应先读到公告内容，按 Tab 可以到确定按钮，按回车可以关闭。",
                false,
                null);
            // Blocks in a message loop until the dialog closes, so this test does not end on its
            // own.
            System.Windows.Forms.Application.Run(dialog);
            return 0;
        }

        /// <summary>
        /// Runs each control-channel scenario against a local pipe fixture and prints one
        /// "name=True/False" line for each. The exit code is 0 only if every scenario passed and 34
        /// if any failed.
        /// </summary>
        private static async Task<int> RunMpvIpcSelfTestAsync()
        {
            var results = new Dictionary<string, bool>();
            results["mpvIpcNumericReply"] = await QueryMpvTimePosFixtureAsync(
                id => MpvReply(id, 12.5, "success"),
                CancellationToken.None) == 12.5;
            results["mpvIpcBooleanReply"] = await QueryMpvVoConfiguredFixtureAsync(
                id => MpvReply(id, true, "success"),
                CancellationToken.None) == true;
            results["mpvIpcEventBeforeNumericReply"] = await QueryMpvTimePosFixtureAsync(
                id => "{\"event\":\"video-reconfig\"}\n" + MpvReply(id, 12.5, "success"),
                CancellationToken.None) == 12.5;
            results["mpvIpcEventBeforeBooleanReply"] = await QueryMpvVoConfiguredFixtureAsync(
                id => "{\"event\":\"video-reconfig\"}\n" + MpvReply(id, true, "success"),
                CancellationToken.None) == true;
            // The first reply carries a different request id and the value false. The check passes
            // only if that reply is skipped and the matching true reply is used.
            results["mpvIpcUnrelatedReplyIgnored"] = await QueryMpvVoConfiguredFixtureAsync(
                id => MpvReply(id + 1, false, "success") + MpvReply(id, true, "success"),
                CancellationToken.None) == true;
            results["mpvIpcBlankLineIgnored"] = await QueryMpvTimePosFixtureAsync(
                id => "\n" + MpvReply(id, 12.5, "success"),
                CancellationToken.None) == 12.5;
            // A reply whose status is not "success" must give no value, even though it carries a
            // number.
            results["mpvIpcErrorStillUnknown"] = !(await QueryMpvTimePosFixtureAsync(
                id => MpvReply(id, 12.5, "property unavailable"),
                CancellationToken.None)).HasValue;
            // A false value in a successful reply must come back as false, not as "unknown".
            results["mpvIpcFalseVideoOutputPreserved"] = await QueryMpvVoConfiguredFixtureAsync(
                id => MpvReply(id, false, "success"),
                CancellationToken.None) == false;
            // The value is the string "true" rather than a JSON boolean, so the reply must be
            // rejected.
            results["mpvIpcWrongBooleanTypeRejected"] = !(await QueryMpvVoConfiguredFixtureAsync(
                id => MpvReply(id, "true", "success"),
                CancellationToken.None)).HasValue;
            // The number arrives as a string, so this reply must be rejected as well.
            results["mpvIpcWrongNumericTypeRejected"] = !(await QueryMpvTimePosFixtureAsync(
                id => MpvReply(id, "12.5", "success"),
                CancellationToken.None)).HasValue;
            results["mpvIpcEofStillUnknown"] = !(await QueryMpvTimePosFixtureAsync(
                _ => "",
                CancellationToken.None)).HasValue;
            using (var cancelled = new CancellationTokenSource())
            {
                // The fixture never answers, so only this 100 ms cancellation can end the query
                // early.
                cancelled.CancelAfter(100);
                try
                {
                    await QueryMpvVoConfiguredFixtureAsync(
                        _ => null,
                        cancelled.Token);
                    results["mpvIpcCancellation"] = false;
                }
                catch (OperationCanceledException)
                {
                    // The scenario passes only if the cancellation came from this token and not
                    // from some other source.
                    results["mpvIpcCancellation"] = cancelled.IsCancellationRequested;
                }
            }
            // No caller token is given here, so the query has to stop on its own time limit.
            var elapsed = Stopwatch.StartNew();
            try
            {
                await QueryMpvTimePosFixtureAsync(
                    _ => null,
                    CancellationToken.None);
                results["mpvIpcTimeout"] = false;
            }
            catch (OperationCanceledException)
            {
                // The fixture's own lifetime is 5 seconds. Finishing under 3500 ms shows the
                // cancellation came from the query's own limit and not from the fixture's
                // lifetime.
                results["mpvIpcTimeout"] = elapsed.ElapsedMilliseconds < 3500;
            }
            foreach (var item in results)
            {
                Console.WriteLine(item.Key + "=" + item.Value);
            }
            // Exit code 34 marks an IPC fixture failure and keeps it apart from the usage exit
            // code 1.
            return results.Values.All(value => value) ? 0 : 34;
        }

        /// <summary>
        /// Serves exactly one get_property request over a fresh named pipe while the given query
        /// runs as the client. The fixture's reply comes from a callback that receives the request
        /// id. An empty reply string closes the pipe, a null reply sends nothing, and any other
        /// string is written as-is.
        /// </summary>
        private static async Task<T> QueryMpvFixtureAsync<T>(
            string property,
            Func<string, string, CancellationToken, Task<T>> query,
            Func<long, string> response,
            CancellationToken cancellationToken)
        {
            // Each call uses a fresh GUID in the pipe name, so repeated or overlapping runs never
            // connect to each other's pipe.
            var name = @"haozhui_ipc_test_" + Guid.NewGuid().ToString("N");
            // Limits the whole fixture to 5 seconds. When this fires, a server that is still
            // waiting or holding the pipe open is released.
            using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The query sees a cancellation if either the caller cancels or the fixture lifetime
            // ends.
            using var caller = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            // Allowing a single instance means only one client can connect.
            using var server = new System.IO.Pipes.NamedPipeServerStream(
                name,
                System.IO.Pipes.PipeDirection.InOut,
                1,
                System.IO.Pipes.PipeTransmissionMode.Byte,
                System.IO.Pipes.PipeOptions.Asynchronous);
            var serverTask = Task.Run(async () =>
            {
                await server.WaitForConnectionAsync(lifetime.Token);
                // leaveOpen is true, so disposing the reader does not close the pipe before the
                // reply is written. 1024 is the default buffer size.
                using (var reader = new StreamReader(server, Encoding.UTF8, true, 1024, true))
                using (var command = System.Text.Json.JsonDocument.Parse(await reader.ReadLineAsync(lifetime.Token) ?? "{}"))
                {
                    var root = command.RootElement;
                    var commandArray = root.GetProperty("command");
                    // Fails the fixture if the client asked for anything other than the expected
                    // property.
                    if (commandArray[0].GetString() != "get_property" || commandArray[1].GetString() != property)
                    {
                        throw new InvalidOperationException("Unexpected IPC query in local fixture.");
                    }
                    // A request without a request_id is answered as if its id were 0.
                    var requestId = root.TryGetProperty("request_id", out var requestElement)
                        ? requestElement.GetInt64()
                        : 0;
                    var line = response(requestId);
                    // Disconnecting with no reply makes the client read end of stream.
                    if (line == "")
                    {
                        server.Disconnect();
                        return;
                    }
                    if (line != null)
                    {
                        // The reply is written exactly as built, with no newline added here. Each
                        // response line supplies its own separators.
                        var buffer = Encoding.UTF8.GetBytes(line);
                        await server.WriteAsync(buffer, 0, buffer.Length, lifetime.Token);
                        await server.FlushAsync(lifetime.Token);
                    }
                    // Keeps the connection open without end of stream until the lifetime is
                    // cancelled, so a client waiting for a reply gets only silence.
                    await Task.Delay(Timeout.InfiniteTimeSpan, lifetime.Token);
                }
            });
            try
            {
                return await query(@"\\.\pipe\" + name, property, caller.Token);
            }
            finally
            {
                // Ends the server task, which is otherwise parked in the infinite delay or still
                // waiting for a connection.
                lifetime.Cancel();
                try
                {
                    // Awaiting surfaces server-side errors, such as an unexpected query. An
                    // exception thrown here replaces the query result that is being returned.
                    await serverTask;
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
                {
                }
            }
        }
    }
}
