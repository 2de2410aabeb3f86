/*
 * Self-tests for the command-line runner that mostly check the WinForms application's source text
 * rather than running it. Each routine loads a source file as a string, slices out named methods,
 * and tests exact code snippets for presence, absence, count or order. A few checks call real
 * code: the PlaybackNetworkPolicy playlist classifiers, the mpv audio-device list parser, the
 * speech engine list and file checks in the packaged Speech folder. Every routine prints its flags
 * to the console before combining them. It returns 0 when every flag in its final expression
 * holds, and otherwise its own non-zero code: 33, 34, 17, 16 or 15. The routines keep no fields
 * here, so they can run in any order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex
{
    public static partial class CliRunner
    {
        /// <summary>
        /// Returns 0 when the main form and HTTP client sources contain the expected playback
        /// wiring and both playlist classifiers accept and reject the fixed URL cases, otherwise
        /// 33. Apart from the classifier calls, everything is plain string matching. Renaming or
        /// reformatting any quoted snippet in the checked source turns a flag false even if
        /// behaviour is unchanged.
        /// </summary>
        private static int RunVideoPlaybackStartupSelfTest()
        {
            // Both sources are loaded once. Every later check searches these strings or slices of
            // them; the form itself is never constructed.
            string mainSource = LoadWinFormsMainFormSource();
            string clientSource = LoadHHKanClientSource();
            // Each signature string goes to ExtractMethodBlock, and checks that use the returned
            // slice see only that text. Checks that must cover the whole form therefore search
            // mainSource instead.
            string playEpisode = ExtractMethodBlock(mainSource, "private async Task PlaySelectedEpisodeAsync()");
            string ensureVipPlayback = ExtractMethodBlock(mainSource, "private async Task<bool> EnsureVipForPlaybackOrDownloadAsync");
            string resolvePlayable = ExtractMethodBlock(mainSource, "private async Task<string> ResolvePlayableEpisodeMediaAsync");
            string announce = ExtractMethodBlock(mainSource, "private void Announce(string text)");
            string setStatus = ExtractMethodBlock(mainSource, "private void SetStatus(string text)");
            string openEpisodeList = ExtractMethodBlock(mainSource, "private void OpenEpisodeListFromSource(int index)");
            string handleStalled = ExtractMethodBlock(mainSource, "private async Task<bool> HandleVodPlaybackStalledAsync");
            string handleSwitch = ExtractMethodBlock(mainSource, "private async Task StartVodSourceSwitchCandidateAsync");
            string restart = ExtractMethodBlock(mainSource, "private async Task<bool> TryRestartCurrentVodPlaybackAsync");
            string playWorker = ExtractMethodBlock(mainSource, "private async Task PlayWorkerAsync");
            string vodExit = ExtractMethodBlock(mainSource, "private async Task HandleVodProcessExitedAsync");
            string serverTranscode = ExtractMethodBlock(mainSource, "private async Task<bool> TryStartServerTranscodeAsync");
            string autoPlay = ExtractMethodBlock(mainSource, "private async Task AutoPlayNextEpisodeAsync");
            string relativeEpisode = ExtractMethodBlock(mainSource, "private async void PlayRelativeEpisode");
            string returnAfterExit = ExtractMethodBlock(mainSource, "private void ReturnAfterPlaybackExit(string prefix)");
            string startPlayback = ExtractMethodBlock(mainSource, "private void StartPlayback(Episode episode");
            string startMpv = ExtractMethodBlock(mainSource, "private bool StartMpvPlayback(Episode episode");
            string monitor = ExtractMethodBlock(mainSource, "private void StartPlaybackProgressWatch");
            string recover = ExtractMethodBlock(mainSource, "private async Task<bool> RecoverPlaybackWaitAsync");
            string nextSource = ExtractMethodBlock(mainSource, "private async Task<bool> SwitchToNextVodSourceAsync");
            // The constructor slice comes from the client source, so the timeout check below looks
            // only inside that constructor.
            string clientConstructor = ExtractMethodBlock(clientSource, "public HHKanClient(string baseUrl)");

            // Either form of the parse-status call counts as the anchor, and Math.Max picks
            // whichever IndexOf found one. Example: Announce absent (-1) and SetPassiveStatus at
            // offset 120 gives 120. If both are absent the anchor is -1 and the flag fails.
            int feedbackAnchor = Math.Max(playEpisode.IndexOf("Announce(\"正在解析\");", StringComparison.Ordinal), playEpisode.IndexOf("SetPassiveStatus(\"正在解析\");", StringComparison.Ordinal));
            // The VIP check must come after the anchor in the method text, so the status is set
            // before the awaited VIP call. With the anchor at 120, the VIP call must start at 121
            // or later.
            int vipCheckAt = playEpisode.IndexOf("await EnsureVipForPlaybackOrDownloadAsync(this)", StringComparison.Ordinal);
            // The regex also requires that SuppressKeyPress is set to true directly before
            // awaiting ActivateSelectionAsync. Each \s* lets any whitespace or line breaks sit
            // between the tokens.
            bool immediateFeedback = feedbackAnchor >= 0 && vipCheckAt > feedbackAnchor &&
                                     Regex.IsMatch(mainSource, @"e\.SuppressKeyPress\s*=\s*true;\s*await ActivateSelectionAsync\(\);");
            // This exact announce call is removed from the transcode fallback first, so it may
            // stay there. Any other Announce( left in that method still fails the quiet-status
            // check below.
            string fallbackBodyWithoutDebugLog = serverTranscode.Replace("Announce(\"解析失败\");", "", StringComparison.Ordinal);
            // Passes only if the parse phase stays quiet. PlaySelectedEpisodeAsync must have no
            // progress wording, and resolve, switch, restart and the stripped fallback must call
            // no Announce. Stall handling may announce nothing starting with the quoted prefix.
            // The failure text reaches the user only through ReturnAfterPlaybackExit, which must
            // itself call Announce(prefix). Autoplay and relative-episode paths must use
            // SetPassiveStatus, and the restore-record wording must not appear anywhere in the
            // form.
            bool quietStatus = !playEpisode.Contains("正在准备播放", StringComparison.Ordinal) &&
                               !playEpisode.Contains("正在解析播放地址", StringComparison.Ordinal) &&
                               !resolvePlayable.Contains("Announce(", StringComparison.Ordinal) &&
                               !handleStalled.Contains("Announce(\"正在", StringComparison.Ordinal) &&
                               !handleSwitch.Contains("Announce(", StringComparison.Ordinal) &&
                               !restart.Contains("Announce(", StringComparison.Ordinal) &&
                               !fallbackBodyWithoutDebugLog.Contains("Announce(", StringComparison.Ordinal) &&
                               vodExit.Contains("ReturnAfterPlaybackExit(\"解析失败\")", StringComparison.Ordinal) &&
                               handleStalled.Contains("ReturnAfterPlaybackExit(\"解析失败\")", StringComparison.Ordinal) &&
                               autoPlay.Contains("SetPassiveStatus(\"正在解析\")", StringComparison.Ordinal) &&
                               relativeEpisode.Contains("SetPassiveStatus(\"正在解析\")", StringComparison.Ordinal) &&
                               returnAfterExit.Contains("Announce(prefix)", StringComparison.Ordinal) &&
                               !mainSource.Contains("正在恢复播放记录", StringComparison.Ordinal);
            // The start announcement must live directly in StartPlayback and StartMpvPlayback,
            // with the quoted prefix in the mpv path. No member named AnnouncePlayback may exist
            // anywhere in the main source.
            bool startAnnouncements = startPlayback.Contains("Announce(", StringComparison.Ordinal) &&
                                      startMpv.Contains("Announce(\"开始播放：\"", StringComparison.Ordinal) &&
                                      !mainSource.Contains("AnnouncePlayback", StringComparison.Ordinal);
            // The mpv start path must reference CurrentRadioPlayback. SetStatus must neither call
            // .Speak( nor raise AnnounceNameChange, so setting status text alone produces no
            // speech from that method.
            bool radioSilent = startMpv.Contains("CurrentRadioPlayback", StringComparison.Ordinal) &&
                               !setStatus.Contains(".Speak(", StringComparison.Ordinal) &&
                               !setStatus.Contains("AnnounceNameChange", StringComparison.Ordinal);
            // All four black-screen watch names are searched in the whole main source, not one
            // method. Any single leftover reference fails the flag.
            bool noScreenshotFlow = !mainSource.Contains("StartVodBlackScreenWatch", StringComparison.Ordinal) &&
                                    !mainSource.Contains("CancelVodBlackScreenWatch", StringComparison.Ordinal) &&
                                    !mainSource.Contains("CaptureVodVideoFrameForWatch", StringComparison.Ordinal) &&
                                    !mainSource.Contains("vod_black_frame_detected", StringComparison.Ordinal);
            // The progress watcher must read position from each backend it drives: the IPC path,
            // the vlc reader and an MCI position query on the native alias. It must feed the
            // readings to monitor.Observe under a PlaybackNetworkPolicy.PlaybackMonitor built with
            // requiresVideo.
            bool nativeOutput = monitor.Contains("ReadVodPlaybackProgressAsync(ipcPath, token)", StringComparison.Ordinal) &&
                                monitor.Contains("PlaybackNetworkPolicy.PlaybackMonitor(requiresVideo,", StringComparison.Ordinal) &&
                                monitor.Contains("vlc.ReadAsync(token)", StringComparison.Ordinal) &&
                                monitor.Contains("MciStatusInt(nativeAlias, \"position\")", StringComparison.Ordinal) &&
                                monitor.Contains("monitor.Observe", StringComparison.Ordinal);
            // Buffering recovery must switch source while carrying _lastMeasuredPlaybackPositionMs
            // across. None of recover, the watcher or the next-source switch may stop playback or
            // return to the list; stopping belongs to the fatal path checked next.
            bool bufferingRecovery = recover.Contains("SwitchToNextVodSourceAsync(reason, _lastMeasuredPlaybackPositionMs)", StringComparison.Ordinal) &&
                                     !recover.Contains("StopCurrentPlayback(", StringComparison.Ordinal) &&
                                     !monitor.Contains("StopCurrentPlayback(", StringComparison.Ordinal) &&
                                     monitor.Contains("recoveryAttempted = CanRecover()", StringComparison.Ordinal) &&
                                     nextSource.Contains("await StartVodSourceSwitchCandidateAsync(", StringComparison.Ordinal) &&
                                     !nextSource.Contains("StopCurrentPlayback(", StringComparison.Ordinal) &&
                                     !nextSource.Contains("ReturnAfterPlaybackExit(", StringComparison.Ordinal);
            // The fatal path is the counterpart. A failure reason from StartPlayback goes to
            // HandleVodPlaybackStalledAsync, which must stop playback with false and then return
            // with the failure text.
            bool fatalFailure = startPlayback.Contains("HandleVodPlaybackStalledAsync(failureReason)", StringComparison.Ordinal) &&
                                handleStalled.Contains("StopCurrentPlayback(false);", StringComparison.Ordinal) &&
                                handleStalled.Contains("ReturnAfterPlaybackExit(\"解析失败\");", StringComparison.Ordinal);
            // The status label must be exposed as static text with the live setting Off. Announce
            // must route through SetStatus, and SetStatus must only set Text, never AccessibleName
            // or a name-change event.
            bool accessibleStatus = mainSource.Contains("_status.AccessibleRole = AccessibleRole.StaticText;", StringComparison.Ordinal) &&
                                    mainSource.Contains("_status.LiveSetting = System.Windows.Forms.Automation.AutomationLiveSetting.Off;", StringComparison.Ordinal) &&
                                    announce.Contains("SetStatus(text)", StringComparison.Ordinal) &&
                                    setStatus.Contains("_status.Text = text;", StringComparison.Ordinal) &&
                                    !setStatus.Contains("_status.AccessibleName", StringComparison.Ordinal) &&
                                    !setStatus.Contains("AnnounceNameChange", StringComparison.Ordinal);
            // The VIP check must await a session refresh rather than queue a background one, pass
            // playbackCheck: true and announce nothing. The IndexOf comparison enforces order:
            // refresh at offset 40 and Permits at 200 passes, while Permits at 40 and refresh at
            // 200 fails.
            bool freshVip = !ensureVipPlayback.Contains("RefreshVipForPlaybackInBackgroundIfNeeded();", StringComparison.Ordinal) &&
                            ensureVipPlayback.Contains("playbackCheck: true", StringComparison.Ordinal) &&
                            ensureVipPlayback.IndexOf("await RefreshCurrentUserSessionAsync", StringComparison.Ordinal) <
                            ensureVipPlayback.IndexOf("PlaybackAccess.Permits(session)", StringComparison.Ordinal) &&
                            !ensureVipPlayback.Contains("Announce(", StringComparison.Ordinal);
            // Resolution must return the media URL as soon as it has it, and
            // ProbeVodMediaStartAsync must not appear in that method.
            bool nonBlockingHandoff = !resolvePlayable.Contains("ProbeVodMediaStartAsync", StringComparison.Ordinal) &&
                                      resolvePlayable.Contains("return mediaUrl;", StringComparison.Ordinal);
            // The match is literal, so the timeout must be spelled with the full
            // System.Threading.Timeout.InfiniteTimeSpan path. A shorter spelling such as
            // Timeout.InfiniteTimeSpan sets the same value but fails the flag.
            bool timeoutOwnership = clientConstructor.Contains(
                "Timeout = System.Threading.Timeout.InfiniteTimeSpan",
                StringComparison.Ordinal);
            // Prewarm is checked through exact constant declarations: a limit of 1 and a TTL of 10
            // * 60 * 1000 = 600000 ms, which is ten minutes. Changing either value, or spelling it
            // differently (e.g. 600_000L), fails the flag, as does losing the WaitAsync line or
            // the official play URL check.
            bool resolutionPrewarm = openEpisodeList.Contains("PrewarmVodResolveCacheFromEpisodeList();", StringComparison.Ordinal) &&
                                     mainSource.Contains("private const int VodResolvePrewarmLimit = 1;", StringComparison.Ordinal) &&
                                     mainSource.Contains("private const long VodResolveCacheTtlMs = 10 * 60 * 1000L;", StringComparison.Ordinal) &&
                                     mainSource.Contains("return await task.WaitAsync(cancellationToken).ConfigureAwait(false);", StringComparison.Ordinal) &&
                                     mainSource.Contains("HHKanClient.IsOfficialVideoPlayUrl(playUrl)", StringComparison.Ordinal);
            // One unexpected-exit restart is allowed (maxRestarts: 1). After that an automatic
            // switch is marked pending without resetting the switch round. A restart refreshes
            // media only while the recovery is still current and _currentSource is still the same
            // source.
            bool automaticRecovery = handleStalled.Contains("maxRestarts: 1", StringComparison.Ordinal) &&
                                     restart.Contains("_vodUnexpectedExitRestartCount >= maxRestarts", StringComparison.Ordinal) &&
                                     restart.Contains("_vodAutoSwitchPending = true;", StringComparison.Ordinal) &&
                                     !restart.Contains("ResetVodAutoSwitchRound", StringComparison.Ordinal) &&
                                     startPlayback.Contains("playbackIsVod && !automaticVodSwitch", StringComparison.Ordinal) &&
                                     nextSource.Contains("VodSourceSwitchTried(source, episode, episodeIndex)", StringComparison.Ordinal) &&
                                     restart.Contains("refreshMedia: true, isCurrentRequest: IsCurrentRecovery", StringComparison.Ordinal) &&
                                     restart.Contains("if (!IsCurrentRecovery()) return true;", StringComparison.Ordinal) &&
                                     restart.Contains("ReferenceEquals(_currentSource, source)", StringComparison.Ordinal) &&
                                     playWorker.Split("if (!IsCurrentPlaybackRequest(requestGeneration) || isCurrentRequest?.Invoke() == false) return;", StringSplitOptions.None).Length - 1 == 3;
            // The bili classifier is called directly. Two inputs must be accepted: HTTPS with
            // other parameters around t=bili_hls, and HTTP with t=bili_hls as the only parameter.
            bool biliPlaylist = PlaybackNetworkPolicy.IsNativeBiliPlaylist("https://203.0.113.10/pririria_media/index.php/video.m3u8?u=fixture&t=bili_hls&exp=1") &&
                                PlaybackNetworkPolicy.IsNativeBiliPlaylist("https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("https:", "http:") + "?t=bili_hls") &&
                                new[] {
                                    null, "", "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=bili_hls_video",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8?xt=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=bili_hls_bad",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8?u=t=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=bili_hls#x",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("https:", "ftp:") + "?t=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "203.0.113.10.evil.example") + "?t=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "user@203.0.113.10") + "?t=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "203.0.113.10:8443") + "?t=bili_hls",
                                    "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("video.m3u8", "other.m3u8") + "?t=bili_hls"
                                }.All(value => !PlaybackNetworkPolicy.IsNativeBiliPlaylist(value));
            // On the pririria_media path the mainland classifier must accept t=m3u8 over HTTPS or
            // HTTP, and must also accept t=bili_hls.
            bool mainlandPlaylist = PlaybackNetworkPolicy.IsMainlandVideoPlaylist(
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=m3u8") &&
                                    PlaybackNetworkPolicy.IsMainlandVideoPlaylist(
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("https:", "http:") +
                                        "?t=m3u8") &&
                                    PlaybackNetworkPolicy.IsMainlandVideoPlaylist(
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=bili_hls") &&
                                    new[] {
                                        null, "", "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=media",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?xt=m3u8",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=m3u8_other",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?u=t=m3u8",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8?t=m3u8#x",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "evil.example") + "?t=m3u8",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "user@203.0.113.10") + "?t=m3u8",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("203.0.113.10", "203.0.113.10:8443") + "?t=m3u8",
                                        "https://203.0.113.10/pririria_media/index.php/video.m3u8".Replace("video.m3u8", "media.ts") + "?t=m3u8"
                                    }.All(value => !PlaybackNetworkPolicy.IsMainlandVideoPlaylist(value));
            // The second path form must accept t=m3u8 over both schemes. Unlike the first path it
            // must reject t=bili_hls, so the classifier has to tell the two paths apart.
            mainlandPlaylist = mainlandPlaylist &&
                               PlaybackNetworkPolicy.IsMainlandVideoPlaylist(
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8?u=fixture&t=m3u8&exp=1") &&
                               PlaybackNetworkPolicy.IsMainlandVideoPlaylist(
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("https:", "http:") +
                                   "?t=m3u8") &&
                               new[] {
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8?t=media",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8?t=bili_hls",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8?u=t=m3u8",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8?t=m3u8#x",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("video.m3u8", "media.ts") + "?t=m3u8",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("203.0.113.10", "203.0.113.10.evil.example") + "?t=m3u8",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("203.0.113.10", "user@203.0.113.10") + "?t=m3u8",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("203.0.113.10", "203.0.113.10:8443") + "?t=m3u8",
                                   "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8".Replace("https:", "ftp:") + "?t=m3u8"
                               }.All(value => !PlaybackNetworkPolicy.IsMainlandVideoPlaylist(value));
            // All flags are printed before the combined result, so each is visible even when the
            // routine returns 33. The printed keys are fixed strings and do not always match the
            // variable names; for example, mainlandPlaylist prints as
            // videoPlaybackPlaylistCompression.
            Console.WriteLine("videoPlaybackPlaylistCompression=" + mainlandPlaylist);
            Console.WriteLine("videoPlaybackBiliHeaders=" + biliPlaylist);
            Console.WriteLine("videoPlaybackRecoveryWiring=" + automaticRecovery);
            Console.WriteLine("videoPlaybackImmediateFeedback=" + immediateFeedback);
            Console.WriteLine("videoPlaybackParseStatusOnly=" + quietStatus);
            Console.WriteLine("videoPlaybackStartAnnouncements=" + startAnnouncements);
            Console.WriteLine("videoPlaybackRadioStartSilent=" + radioSilent);
            Console.WriteLine("videoPlaybackNoScreenshotWatch=" + noScreenshotFlow);
            Console.WriteLine("videoPlaybackNativeVideoOutput=" + nativeOutput);
            Console.WriteLine("videoPlaybackBufferingKeepsCurrentSource=" + bufferingRecovery);
            Console.WriteLine("videoPlaybackFatalFailureStillStops=" + fatalFailure);
            Console.WriteLine("videoPlaybackAccessibleStatus=" + accessibleStatus);
            Console.WriteLine("videoPlaybackFreshVip=" + freshVip);
            Console.WriteLine("videoPlaybackNonBlockingHandoff=" + nonBlockingHandoff);
            Console.WriteLine("videoPlaybackTimeoutOwnership=" + timeoutOwnership);
            Console.WriteLine("videoPlaybackPrewarm=" + resolutionPrewarm);
            // Returns 0 only when all fifteen flags in this expression hold; a single false flag
            // gives 33.
            return immediateFeedback && quietStatus && startAnnouncements && radioSilent && noScreenshotFlow && nativeOutput &&
                   freshVip && nonBlockingHandoff && timeoutOwnership && resolutionPrewarm && bufferingRecovery && fatalFailure &&
                   automaticRecovery && biliPlaylist && mainlandPlaylist
                ? 0
                : 33;
        }

        /// <summary>
        /// Returns 0 when status feedback in the main form is plain text-to-speech, with no
        /// live-region, name-change or screen-reader focus members, otherwise 34.
        /// </summary>
        private static int RunPlainStatusAnnouncementSelfTest()
        {
            string source = LoadWinFormsMainFormSource();
            string setStatus = ExtractMethodBlock(source, "private void SetStatus(string text)");
            string device = ExtractMethodBlock(source, "private void AnnounceAudioDeviceChange(string text)");
            string volume = ExtractMethodBlock(source, "private void SetPlaybackVolume(int volume, bool announce)");
            // Both live-setting checks run over the whole file: the Off assignment must be present
            // and Polite must not appear anywhere.
            bool noSemantics = source.Contains("_status.LiveSetting = System.Windows.Forms.Automation.AutomationLiveSetting.Off;") &&
                               !source.Contains("AutomationLiveSetting.Polite") &&
                               !source.Contains("AnnounceNameChange") &&
                               !source.Contains("AnnouncePlayback") &&
                               !source.Contains("NotifyFocusForScreenReader");
            // Regex.Matches counts the occurrences, and exactly one _status.Text assignment is
            // allowed in SetStatus. A second assignment on another branch fails the check.
            // SetStatus must also pass the same text to SpeakNotification.
            bool oneText = Regex.Matches(
                               setStatus,
                               @"_status\.Text = text;")
                               .Count == 1 &&
                           !setStatus.Contains("_status.AccessibleName") &&
                           setStatus.Contains("SpeakNotification(text);");
            // Device and volume changes must speak through Announce and not call a speech engine
            // directly. Any "Speak" substring in the volume method fails it, and that method must
            // also call PlaybackVolumePolicy.SetNativeVolume.
            bool deviceDirect = device.Contains("Announce(text);") &&
                                !device.Contains("SpeakWithZheYinSpeech");
            bool volumeDirect = volume.Contains("Announce(\"音量 \"") &&
                                !volume.Contains("Speak") &&
                                volume.Contains("PlaybackVolumePolicy.SetNativeVolume");
            // SetStatus must test _appClosing, IsDisposed and Disposing, joined with || in exactly
            // this order and spelling.
            bool closingGuard = setStatus.Contains(
                "_appClosing || IsDisposed || Disposing");
            // This routine prints one combined summary line instead of separate key=value lines.
            Console.WriteLine($"TTS-only feedback: status={noSemantics}, oneText={oneText}, device={deviceDirect}, volume={volumeDirect}, close={closingGuard}");
            return noSemantics && oneText && deviceDirect && volumeDirect && closingGuard ? 0 : 34;
        }
        /// <summary>
        /// Inspects the Speech folder next to the running application and returns 0 if the package
        /// is complete, otherwise 17. No speech engine is started.
        /// </summary>
        private static int RunSpeechSelfTest()
        {
            string directory = System.IO.Path.Combine(AppContext.BaseDirectory, "Speech");
            // All eighteen listed names must exist as files; File.Exists returns false for a
            // directory with the same name.
            bool complete = new[] {
                "PririRiaNovelSpeech.exe", "API_Speech.dll", "Newtonsoft.Json.dll", "SpeechConfig.json",
                "AISound.dll", "ViaVoiceTTS.dll", "VVTTS_Data.dat", "SetTTSConfig.exe", "SetBoyConfig.exe",
                "SetZDSRConfig.exe", "nvdaControllerClient.dll", "ZDSRAPI.dll", "ZDSRAPI.ini", "byctrl.dll",
                "byctrl.conf", "ZDCloudAPI.dll", "Tolk_ZY.dll", "dolapi32.dll"
            }.All(name => File.Exists(Path.Combine(directory, name)));
            // The VE folder and SetSpeechConfig.exe must both be absent, so a package that ships
            // either one fails.
            bool largeVoiceExcluded = !Directory.Exists(Path.Combine(directory, "VE")) &&
                                      !File.Exists(Path.Combine(directory, "SetSpeechConfig.exe"));
            // Two named engine IDs must be present in SpeechSettingsForm.EngineIds and a third
            // must be missing.
            bool retainedEngines = SpeechSettingsForm.EngineIds.Contains("讯飞AisoundTTS") &&
                                   SpeechSettingsForm.EngineIds.Contains("VVTTS") &&
                                   !SpeechSettingsForm.EngineIds.Contains("VocalizerTTS");
            Console.WriteLine("speechPackageComplete=" + complete + "; largeVoiceExcluded=" + largeVoiceExcluded + "; retainedEngines=" + retainedEngines);
            Console.WriteLine("Package inspection only; functional and no-audio lifecycle coverage is tests/SpeechIntegration.");
            return complete && largeVoiceExcluded && retainedEngines ? 0 : 17;
        }

        /// <summary>
        /// Returns 0 when mpv device-list parsing and the audio-device shortcut wiring check out,
        /// otherwise 16.
        /// </summary>
        private static int RunAudioDeviceSelfTest()
        {
            // The sample has a header line, then one device per line: a quoted id followed by a
            // name in parentheses. The first name itself contains parentheses.
            var devices = WinFormsMainForm.ParseMpvAudioDeviceList(
                "List of detected audio devices:" +
                Environment.NewLine + "  'auto' (Autoselect device)" +
                Environment.NewLine + "  'wasapi/{11111111-1111-1111-1111-111111111111}' (扬声器 (主声卡))" +
                Environment.NewLine + "  'openal' (Default (openal))" +
                Environment.NewLine + "  'wasapi/{22222222-2222-2222-2222-222222222222}' (耳机)");
            // Of the four listed devices, auto and openal must be dropped and the two wasapi
            // entries kept in input order, giving Count 2. The expected first name keeps its inner
            // parentheses, so the parser must not cut the name at the first closing parenthesis.
            bool parse = devices.Count == 2 &&
                         devices[0].Id.StartsWith("wasapi/{", StringComparison.OrdinalIgnoreCase) &&
                         devices[0].Name == "扬声器 (主声卡)" &&
                         devices[1].Name == "耳机" &&
                         !devices.Any(item => item.Id.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
                                             item.Id.Equals("openal", StringComparison.OrdinalIgnoreCase));
            string mainSource = LoadWinFormsMainFormSource();
            string playerSource = LoadWinFormsPlayerFormSource();
            // The settings model must declare a string AudioDevice with exactly this initialiser
            // text.
            bool setting = LoadModelsSource().Contains(
                               "string AudioDevice = \"\"",
                               StringComparison.Ordinal);
            // The switch shortcut must use the same id in the main form and the player form. In
            // the main form it must be bound to F3 in the defaults, matched in key handling and
            // dispatched to SwitchAudioDevice; the player form only has to match it.
            bool shortcut = mainSource.Contains(
                                "private const string ShortcutSwitchAudio = \"switch_audio\";",
                                StringComparison.Ordinal) &&
                            mainSource.Contains(
                                "new(ShortcutSwitchAudio, \"切换声卡\", Keys.F3)",
                                StringComparison.Ordinal) &&
                            mainSource.Contains(
                                "ShortcutMatches(ShortcutSwitchAudio, keyData)",
                                StringComparison.Ordinal) &&
                            mainSource.Contains(
                                "case ShortcutSwitchAudio:",
                                StringComparison.Ordinal) &&
                            mainSource.Contains(
                                "SwitchAudioDevice();",
                                StringComparison.Ordinal) &&
                            playerSource.Contains(
                                "private const string ShortcutSwitchAudio = \"switch_audio\";",
                                StringComparison.Ordinal) &&
                            playerSource.Contains(
                                "_shortcutMatches(ShortcutSwitchAudio, keyData)",
                                StringComparison.Ordinal);
            // The main form must query mpv with --audio-device=help, start it with the chosen
            // device and change devices live through a set_property command. The backslash-escaped
            // quotes match that JSON as it appears inside a C# string literal. Both output streams
            // must be decoded as UTF-8, so device names outside ASCII read back intact.
            bool mpv = mainSource.Contains(
                           "\"--audio-device=help\"",
                           StringComparison.Ordinal) &&
                       mainSource.Contains(
                           "\"--audio-device=\" + audioDevice",
                           StringComparison.Ordinal) &&
                       mainSource.Contains(
                           "[\\\"set_property\\\",\\\"audio-device\\\",",
                           StringComparison.Ordinal) &&
                       mainSource.Contains(
                           "StandardOutputEncoding = Encoding.UTF8",
                           StringComparison.Ordinal) &&
                       mainSource.Contains(
                           "StandardErrorEncoding = Encoding.UTF8",
                           StringComparison.Ordinal);
            // Switching cycles through the list with nextIndex = (currentIndex + 1) %
            // devices.Count. With two devices, index 1 wraps to 0, and a current device not in the
            // list (-1) starts at 0. Only wasapi ids are kept. No dialog-based picker may exist:
            // the list name, dialog method and menu text must all be absent.
            bool shortcutSwitch = mainSource.Contains(
                                      "private void SwitchAudioDevice()",
                                      StringComparison.Ordinal) &&
                                  mainSource.Contains(
                                      "int nextIndex = currentIndex >= 0 ? (currentIndex + 1) % devices.Count : 0;",
                                      StringComparison.Ordinal) &&
                                  mainSource.Contains(
                                      "ApplyAudioDevice(devices[nextIndex]);",
                                      StringComparison.Ordinal) &&
                                  mainSource.Contains(
                                      "AnnounceAudioDeviceChange(\"已切换到：\" + device.Name);",
                                      StringComparison.Ordinal) &&
                                  mainSource.Contains(
                                      "没有找到可用声卡。",
                                      StringComparison.Ordinal) &&
                                  mainSource.Contains(
                                      "id.StartsWith(\"wasapi/{\"",
                                      StringComparison.Ordinal) &&
                                  !mainSource.Contains(
                                      "AccessibleName = \"声卡列表\"",
                                      StringComparison.Ordinal) &&
                                  !mainSource.Contains(
                                      "ShowAudioDeviceDialog",
                                      StringComparison.Ordinal) &&
                                  !mainSource.Contains(
                                      "Text = \"切换声卡\"",
                                      StringComparison.Ordinal);
            // Each flag is printed on its own line before the combined result.
            Console.WriteLine("audioDeviceParse=" + parse);
            Console.WriteLine("audioDeviceSettings=" + setting);
            Console.WriteLine("audioDeviceShortcut=" + shortcut);
            Console.WriteLine("audioDeviceMpv=" + mpv);
            Console.WriteLine("audioDeviceShortcutSwitch=" + shortcutSwitch);
            // Returns 0 only when all five flags hold, otherwise 16.
            return parse && setting && shortcut && mpv && shortcutSwitch ? 0 : 16;
        }
        /// <summary>
        /// Returns 0 when menu and shortcut handling in the main form source match the expected
        /// wiring, otherwise 15.
        /// </summary>
        private static int RunMenuSelfTest()
        {
            string source = LoadWinFormsMainFormSource();
            // Alt handling is left to the standard MainMenuStrip assignment; the custom Alt
            // tracking field and the FocusMainMenu helper must not exist.
            bool altToggle = source.Contains(
                                 "MainMenuStrip = _mainMenu;",
                                 StringComparison.Ordinal) &&
                             !source.Contains(
                                 "_standaloneAltPending",
                                 StringComparison.Ordinal) &&
                             !source.Contains(
                                 "private void FocusMainMenu()",
                                 StringComparison.Ordinal);
            // While any menu is active, only the four arrows, Enter and Escape count as menu
            // navigation keys, and the pattern-match line must appear verbatim.
            bool navigation = source.Contains(
                                  "if (IsAnyMenuActive() && IsMenuNavigationKey(keyData))",
                                  StringComparison.Ordinal) &&
                              source.Contains(
                                  "private bool IsAnyMenuActive()",
                                  StringComparison.Ordinal) &&
                              source.Contains(
                                  "private static bool IsMenuNavigationKey(Keys keyData)",
                                  StringComparison.Ordinal) &&
                              source.Contains(
                                  "keyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Enter or Keys.Escape",
                                  StringComparison.Ordinal);
            // The menu must be a plain MenuStrip field, with no subclass and no queueing of items
            // for a screen reader.
            bool accessible = source.Contains(
                                  "private readonly MenuStrip _mainMenu = new();",
                                  StringComparison.Ordinal) &&
                              !source.Contains(
                                  "class AccessibleMenuStrip",
                                  StringComparison.Ordinal) &&
                              !source.Contains(
                                  "QueueMainMenuItemForScreenReader",
                                  StringComparison.Ordinal);
            // Playback labels are rebuilt on every DropDownOpening. The next and previous labels
            // are chosen by musicContext, so the same menu item reads one label in music context
            // and the other label elsewhere.
            bool labels = source.Contains(
                              "playback.DropDownOpening += (_, _) => UpdatePlaybackMenuLabels();",
                              StringComparison.Ordinal) &&
                          source.Contains(
                              "CreateShortcutCommandMenuItem(\"音量加\", ShortcutVolumeUp",
                              StringComparison.Ordinal) &&
                          source.Contains(
                              "ConfigureShortcutMenuItem(_playbackNextItem, musicContext ? \"下一曲\" : \"下一级\", ShortcutNext);",
                              StringComparison.Ordinal) &&
                          source.Contains(
                              "ConfigureShortcutMenuItem(_playbackPreviousItem, musicContext ? \"上一曲\" : \"上一级\", ShortcutPrevious);",
                              StringComparison.Ordinal);

            // Playback shortcuts are handled in the main window only when the music list or the
            // local playback list has focus. Ctrl+Up and Ctrl+Down are recognised there,
            // ShouldKeepListNavigationKey keeps list keys for the list, and next and previous are
            // matched through ShortcutMatches.
            bool musicShortcutPriority = source.Contains(
                                             "if (IsPlaybackShortcutKey(keyData))",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "private bool CanHandlePlaybackShortcutInMainWindow(Keys keyData)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "((_musicList.Visible && _musicList.Focused)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "(_localMusicSelected && _localMusicBrowser?.PlaybackListFocused == true)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "private bool HandlePlaybackShortcutInMainWindow(Keys keyData)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "keyData == (Keys.Control | Keys.Up)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "keyData == (Keys.Control | Keys.Down)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "private static bool ShouldKeepListNavigationKey(Keys keyData)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "ShortcutMatches(ShortcutNext, keyData)",
                                             StringComparison.Ordinal) &&
                                         source.Contains(
                                             "ShortcutMatches(ShortcutPrevious, keyData)",
                                             StringComparison.Ordinal);
            // When CanHandlePlaybackShortcutInMainWindow says no, the key falls through to
            // base.ProcessCmdKey. Focus inside any TextBoxBase is detected, and no playback-mode
            // switch shortcut may exist. Audio switch and pause are matched explicitly, with pause
            // run through ExecuteShortcutAction.
            bool spacePausePriority = source.Contains(
                                          "if (!CanHandlePlaybackShortcutInMainWindow(keyData))",
                                          StringComparison.Ordinal) &&
                                      source.Contains(
                                          "return base.ProcessCmdKey(ref msg, keyData);",
                                          StringComparison.Ordinal) &&
                                      source.Contains(
                                          "ContainsFocusedControlOfType<TextBoxBase>(this)",
                                          StringComparison.Ordinal) &&
                                      !source.Contains(
                                          "if (IsPlaybackModeShortcut(keyData))",
                                          StringComparison.Ordinal) &&
                                      !source.Contains(
                                          "return CanSwitchVideoPlaybackMode();",
                                          StringComparison.Ordinal) &&
                                      source.Contains(
                                          "if (ShortcutMatches(ShortcutSwitchAudio, keyData))",
                                          StringComparison.Ordinal) &&
                                      source.Contains(
                                          "if (ShortcutMatches(ShortcutPause, keyData))",
                                          StringComparison.Ordinal) &&
                                      source.Contains(
                                          "return ExecuteShortcutAction(ShortcutPause);",
                                          StringComparison.Ordinal);
            // Each flag is printed on its own line before the combined result.
            Console.WriteLine("menuAltToggle=" + altToggle);
            Console.WriteLine("menuNavigationGuard=" + navigation);
            Console.WriteLine("menuScreenReaderFocus=" + accessible);
            Console.WriteLine("menuPlaybackLabels=" + labels);
            Console.WriteLine("menuMusicShortcutPriority=" + musicShortcutPriority);
            Console.WriteLine("menuSpacePausePriority=" + spacePausePriority);
            // Returns 0 only when all six flags hold, otherwise 15.
            return altToggle && navigation && accessible && labels && musicShortcutPriority && spacePausePriority ? 0 : 15;
        }
    }
}
