using System.Diagnostics;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Returns false when no bundled mpv exists or start fails, so the caller can try the VLC
    /// fallback. Any exception stops the process and closes the player form before returning.
    /// </summary>
    private bool StartMpvPlayback(Episode episode, string mediaUrl)
    {
        var mpv = Utils.BundledMpvPath();
        if (mpv == null) return false;
        try
        {
            // The old process is stopped before a new IPC pipe name and window are taken, so two
            // players never share one window.
            StopProcessOnly();
            var musicPlayback = _currentPlaybackIsMusic;
            var noVideo = musicPlayback || CurrentRadioPlayback;
            var hwnd = noVideo ? IntPtr.Zero : ShowPlayerForm(episode).VideoWindowHandle;
            if (!noVideo && hwnd == IntPtr.Zero) throw new InvalidOperationException("没有拿到播放窗口句柄");
            // The pipe name includes the process id and the time in milliseconds, so each start
            // gets a new pipe that an older mpv instance cannot hold.
            _mpvIpcPath = $@"\\.\pipe\haozhui_winforms_{Environment.ProcessId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // Off Windows mpv listens on a Unix socket path; Mono's pipe client takes a rooted name as that path.
            if (!Utils.IsWindows()) _mpvIpcPath = Path.Combine(Path.GetTempPath(), _mpvIpcPath.Replace(@"\\.\pipe\", ""));
            var playbackHeaders = _currentPlaybackHeaders;
            var mpvUserAgent = string.IsNullOrWhiteSpace(playbackHeaders.UserAgent) ? "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36" : playbackHeaders.UserAgent;
            var mpvReferer = playbackHeaders.Referer;
            if (string.IsNullOrWhiteSpace(mpvReferer))
            {
                if (_currentPlaybackIsLive || _currentPlaybackIsReplay)
                    mpvReferer = "https://www.hhkan0.com/";
                else if (!HHKanClient.IsApiUrl(mediaUrl) && HHKanClient.SameBaseHost(mediaUrl))
                    mpvReferer = "https://www.hhkan0.com/";
            }
            // --keep-open=no and --idle=no make mpv exit at the end of the media, which
            // MonitorProcess relies on to detect the end.
            var mpvArgs = new List<string> { "--terminal=yes", noVideo ? "--force-window=no" : "--force-window=yes", "--idle=no", "--osc=no", "--keep-open=no", "--input-default-bindings=yes" };
            if (LocalPlayback) { mpvArgs.Add("--access-references=no"); mpvArgs.Add("--ytdl=no"); }
            PlaybackVolumePolicy.AddMpvArguments(mpvArgs, _volume);
            if (noVideo) mpvArgs.Add("--no-video");
            else { VideoDisplayPolicy.AddMpvArguments(mpvArgs); mpvArgs.Add("--no-border"); mpvArgs.Add($"--wid={hwnd.ToInt64()}"); }
            // Live streams are always played at normal tempo.
            if (_currentPlaybackIsLive) mpvArgs.Add("--speed=1");
            else mpvArgs.Add($"--speed={PlaybackSpeedRate().ToString("0.###", CultureInfo.InvariantCulture)}");
            mpvArgs.AddRange(PlaybackCachePolicy.PrepareMpvCacheArgs(_currentPlaybackIsLive, _currentPlaybackIsReplay, _currentPlaybackIsMusic));
            // Seeking is forced only for non-live playback, because live streams have no fixed
            // timeline.
            if (!_currentPlaybackIsLive)
            {
                mpvArgs.Add("--force-seekable=yes");
                mpvArgs.Add("--demuxer-seekable-cache=yes");
            }
            mpvArgs.AddRange([
                // Live streams are capped to a moderate HLS variant; VOD takes the best one.
                _currentPlaybackIsLive ? "--hls-bitrate=2000000" : "--hls-bitrate=max",
                PlaybackCachePolicy.BuildMpvLavfOptions(LocalPlayback, _currentPlaybackIsLive),
                "--msg-level=ffmpeg=warn,ffmpeg/demuxer=warn",
                "--hr-seek=no", "--hr-seek-framedrop=yes", $"--user-agent={mpvUserAgent}", "--title=好追播放器", $"--input-ipc-server={_mpvIpcPath}"
            ]);
            if (!string.IsNullOrWhiteSpace(mpvReferer)) mpvArgs.Add($"--referrer={mpvReferer}");
            // The resume position is skipped for live and for zero. Negative values mean no
            // position.
            if (_pendingPlaybackStartMs > 0 && !_currentPlaybackIsLive) mpvArgs.Add($"--start={FormatSeconds(_pendingPlaybackStartMs)}");
            var configuredAudioDevice = (_settings.AudioDevice ?? "").Trim();
            // Only WASAPI device ids are passed on. Any other saved device text is ignored and mpv
            // uses its default.
            if (configuredAudioDevice.StartsWith("wasapi/{", StringComparison.OrdinalIgnoreCase))
                mpvArgs.Add($"--audio-device={configuredAudioDevice}");
            var headerFields = new List<string>();
            if (!_currentPlaybackIsMusic &&
                (_currentPlaybackIsLive || _currentPlaybackIsReplay || OnlineTvLiveSourceCatalog.IsHlsLikeOnlinePlaybackUrl(mediaUrl) || HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl)))
            {
                headerFields.Add(MpvHttpHeaderField("Accept", "application/vnd.apple.mpegurl,application/x-mpegURL,video/mp2t,*/*"));
                headerFields.Add(MpvHttpHeaderField("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8"));
            }
            // Do not force compression on arbitrary URLs; keep gzip only for
            // mainland video playlists.
            if (PlaybackNetworkPolicy.IsMainlandVideoPlaylist(mediaUrl))
                headerFields.Add(MpvHttpHeaderField("Accept-Encoding", "gzip"));
            if (!string.IsNullOrWhiteSpace(playbackHeaders.Origin))
                headerFields.Add(MpvHttpHeaderField("Origin", playbackHeaders.Origin));
            if (!string.IsNullOrWhiteSpace(playbackHeaders.Cookie))
                headerFields.Add(MpvHttpHeaderField("Cookie", playbackHeaders.Cookie));
            if (headerFields.Count > 0)
                mpvArgs.Add($"--http-header-fields={string.Join(",", headerFields)}");
            mpvArgs.Add(mediaUrl);
            var psi = new ProcessStartInfo(mpv) { WorkingDirectory = Path.GetDirectoryName(mpv) ?? Directory.GetCurrentDirectory(), UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList quotes each value itself, so spaces in URLs or headers do not split
            // arguments.
            foreach (var arg in mpvArgs) psi.ArgumentList.Add(arg);
            _playerProcess = OwnedChildProcesses.Start(psi);
            if (_playerProcess == null) throw new InvalidOperationException("mpv 启动失败");
            _playerBackend = "mpv";
            StartSubtitleReading();
            // mpv output is drained only so the pipes never fill and block the player. Media-error
            // logging is off here.
            MonitorPlayerOutput(_playerProcess, _playerBackend, detectVodMediaErrors: false);
            if (musicPlayback)
            {
                // Music deliberately has no persistent player/TV page. Keep the
                // audio controls in the ordinary main window after mpv starts.
                SelectMainPage(_haotingTab);
                RestoreMusicSongSelection(_selectedMusicIndex);
                RefreshMusicControls();
                SetPassiveStatus("开始播放：" + episode.Name + "。");
            }
            else if (CurrentRadioPlayback)
            {
                SetPassiveStatus("开始播放广播：" + _currentLiveChannel.Name + "。");
            }
            else
            {
                SetPassiveStatus("开始播放。已切换到独立播放窗口。");
            }
            MonitorProcess(_playerProcess);
            StartPlaybackProgressWatch();
            if (_currentPlaybackIsLive) StartLiveFrameWatch(_playerProcess);
            return true;
        }
        catch (Exception ex)
        {
            LogDiagnostic("mpv_start_failed", "media=" + SanitizeLogUrl(mediaUrl) + ", error=" + SanitizeLogText(ex.Message));
            StopProcessOnly();
            ClosePlayerForm();
            if (_currentPlaybackIsMusic) Announce("mpv 启动失败：" + ex.Message);
            else if (_currentPlaybackIsLive || _currentPlaybackIsReplay) ShowPlaybackRecoveryInformation("mpv 启动失败，正在尝试备用播放器。" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// mpv separates header fields with commas, so commas in values are escaped, and backslashes
    /// are escaped first so the new escapes are not doubled.
    /// </summary>
    private static string MpvHttpHeaderField(string name, string value) =>
        name + ": " + (value ?? "").Replace("\\", "\\\\", StringComparison.Ordinal).Replace(",", "\\,", StringComparison.Ordinal);

    private bool StartVlcFallback(Episode episode, string mediaUrl)
    {
        var vlc = Utils.FindVlcPath();
        if (vlc == null) return false;
        try
        {
            var hwnd = CurrentRadioPlayback ? IntPtr.Zero : ShowPlayerForm(episode).VideoWindowHandle;
            if (!CurrentRadioPlayback && hwnd == IntPtr.Zero) throw new InvalidOperationException("没有拿到播放窗口句柄");
            // Standard input is redirected because VLC is controlled through its rc interface,
            // which receives the volume and rate commands.
            var psi = new ProcessStartInfo(vlc) { WorkingDirectory = Path.GetDirectoryName(vlc) ?? Directory.GetCurrentDirectory(), UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var playbackHeaders = _currentPlaybackHeaders;
            var isLive = _currentPlaybackIsLive;
            var userAgent = string.IsNullOrWhiteSpace(playbackHeaders.UserAgent) ? "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36" : playbackHeaders.UserAgent;
            var referer = playbackHeaders.Referer;
            if (string.IsNullOrWhiteSpace(referer))
            {
                if (_currentPlaybackIsLive || _currentPlaybackIsReplay)
                    referer = "https://www.hhkan0.com/";
                else if (!HHKanClient.IsApiUrl(mediaUrl) && HHKanClient.SameBaseHost(mediaUrl))
                    referer = "https://www.hhkan0.com/";
            }
            var cachingMs = !_currentPlaybackIsLive ? (isLive ? 8000 : 1500) : 1000;
            var cachingText = cachingMs.ToString(CultureInfo.InvariantCulture);
            var vlcArgs = new List<string> { "--intf=rc", "--play-and-exit", "--no-video-title-show", "--no-embedded-video", $"--network-caching={cachingText}", $"--live-caching={cachingText}" };
            // --rc-quiet exists only on Windows, and X11 takes the window id as drawable-xid.
            if (Utils.IsWindows()) vlcArgs.Insert(1, "--rc-quiet");
            PlaybackVolumePolicy.AddVlcArguments(vlcArgs);
            if (CurrentRadioPlayback) vlcArgs.Add("--no-video");
            else { vlcArgs.Add((Utils.IsWindows() ? "--drawable-hwnd=" : "--drawable-xid=") + hwnd.ToInt64()); VideoDisplayPolicy.AddVlcArguments(vlcArgs); }
            if (_currentPlaybackIsLive)
            {
                vlcArgs.Add("--stream-filter=prefetch");
                vlcArgs.Add("--prefetch-buffer-size=" + (128 * 1024).ToString(CultureInfo.InvariantCulture));
                vlcArgs.Add("--prefetch-read-size=65536");
            }
            if (_pendingPlaybackStartMs > 0 && !_currentPlaybackIsLive) vlcArgs.Add($"--start-time={FormatSeconds(_pendingPlaybackStartMs)}");
            if (!string.IsNullOrWhiteSpace(userAgent)) vlcArgs.Add($"--http-user-agent={userAgent}");
            if (!string.IsNullOrWhiteSpace(referer)) vlcArgs.Add($"--http-referrer={referer}");
            vlcArgs.Add(mediaUrl);
            foreach (var arg in vlcArgs) psi.ArgumentList.Add(arg);
            _playerProcess = OwnedChildProcesses.Start(psi);
            if (_playerProcess == null) return false;
            _playerBackend = "vlc";
            _vlcCommandWriter = _playerProcess.StandardInput;
            var commandWriter = _vlcCommandWriter;
            // The writer is captured locally so error handling keeps writing to this process even
            // after a later start replaces _vlcCommandWriter.
            _vlcProgress = new VlcPlaybackProgress(new CommandWriter { writer = commandWriter }.Send);
            MonitorPlayerOutput(_playerProcess, _playerBackend, false, _vlcProgress);
            // Volume and rate are sent after output monitoring starts, through the rc interface
            // rather than the command line.
            SendVlcCommand("volume " + VlcVolumeValue().ToString());
            var rateValue = _currentPlaybackIsLive ? 1.0 : PlaybackSpeedRate();
            SendVlcCommand("rate " + rateValue.ToString("0.###", CultureInfo.InvariantCulture));
            MonitorProcess(_playerProcess);
            StartPlaybackProgressWatch();
            if (_currentPlaybackIsLive) StartLiveFrameWatch(_playerProcess);
            return true;
        }
        catch
        {
            StopProcessOnly();
            ClosePlayerForm();
            return false;
        }
    }
    private void ResizeNativeMediaWindow()
    {
        if (_playerForm == null || string.IsNullOrWhiteSpace(_nativeMediaAlias)) return;
        VideoDisplayPolicy.ResizeNativeVideo(_nativeMediaAlias, _playerForm.VideoSize, MciQuery, Mci);
    }
    /// <summary>
    /// The field is cleared before cancel, so a watch started later cannot be cancelled or disposed
    /// by a repeated call.
    /// </summary>
    private void CancelPlaybackProgressWatch()
    {
        var cts = _playbackProgressWatchCts;
        _playbackProgressWatchCts = null;
        if (cts == null) return;
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// Any previous watch is cancelled first, so there is only one progress watcher at a time.
    /// Music has its own watcher and music videos have none.
    /// </summary>
    private void StartPlaybackProgressWatch()
    {
        CancelPlaybackProgressWatch();
        if (_currentPlaybackIsMusic)
        {
            StartMusicPlaybackProgressWatch();
            return;
        }
        if (_currentPlaybackIsMusicMv) return;
        var backend = _playerBackend;
        var mediaUrl = _currentPlaybackMediaUrl;
        var mpvIpc = _mpvIpcPath;
        var nativeAlias = _nativeMediaAlias;
        var process = _playerProcess;
        var vlcProgress = _vlcProgress;
        var episodeForReport = _currentEpisode;
        var isLivePlayback = _currentPlaybackIsLive;
        var isReplayPlayback = _currentPlaybackIsReplay;
        var lineIndex = _currentLiveLineIndex;
        _playbackProgressWatchCts = new CancellationTokenSource();
        var token = _playbackProgressWatchCts.Token;
        // Native playback and live radio are never required to show video.
        var requiresVideo = backend != "native" &&
                            (!isLivePlayback || _currentLiveChannel?.IsRadio != true);
        // The watch loop is PlaybackWatch.MonitorAsync (WindowsShim.Playback.cs), fed by the
        // PlaybackNetworkPolicy monitors.
        var watch = new PlaybackWatch
        {
            token = token, form = this, backend = backend, process = process, nativeAlias = nativeAlias,
            live = isLivePlayback, replay = isReplayPlayback, lineIndex = lineIndex, mediaUrl = mediaUrl,
            requiresVideo = requiresVideo, ipcPath = mpvIpc, vlc = vlcProgress, episode = episodeForReport
        };
        _ = Task.Run(watch.MonitorAsync, token);
#if NEVER_DEFINED_REPEAT
        // Repeat: a stall-recovery loop over a playback pool and planning policy that nothing else
        // has; the watch built is PlaybackWatch.MonitorAsync above.
        _ = Task.Run(async () =>
        {
            var lastProgressAt = DateTimeOffset.UtcNow;
            var watchStartedAt = DateTimeOffset.UtcNow;
            var lastPositionMs = -1L;
            var lastAdvanceAt = DateTimeOffset.UtcNow;
            var lowRateSince = DateTimeOffset.MinValue;
            var playbackControlVersion = _playbackControlVersion;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(500, token).ConfigureAwait(false);
                // Each loop checks that its own captured process, backend and URL are still
                // current. This stops a stale watcher from acting on a newer playback after a
                // restart or switch.
                if (_manualStop || process is not { HasExited: false } || !ReferenceEquals(process, _playerProcess))
                    break;

                if (PlaybackNetworkPolicy.IsBackendMismatch(_playerBackend, backend) ||
                    !mediaUrl.Equals(_currentPlaybackMediaUrl, StringComparison.OrdinalIgnoreCase))
                    break;

                var posMs = -1L;
                var durMs = -1L;
                // The property reads are blocking IPC, MCI or snapshot calls, so they run off the
                // watch loop. The token cancels only the wait, not a read already in progress.
                await Task.Run(() =>
                {
                    switch (backend)
                    {
                        case "mpv":
                            // mpv may report the time as a double or an integer. A non-finite or
                            // missing double falls back to the integer read. -1 means unknown.
                            posMs = MpvDoubleProperty(mpvIpc, "time-pos/full") switch
                            {
                                { } d when double.IsFinite(d) => (long)(d * 1000.0),
                                _ => MpvLongProperty(mpvIpc, "time-pos/full")
                            };
                            durMs = MpvDoubleProperty(mpvIpc, "duration/full") switch
                            {
                                { } d when double.IsFinite(d) => (long)(d * 1000.0),
                                _ => MpvLongProperty(mpvIpc, "duration/full")
                            };
                            break;
                        case "native":
                            posMs = MciLong(nativeAlias, "position");
                            durMs = MciLong(nativeAlias, "length");
                            break;
                        case "vlc":
                            var vlc = vlcProgress?.Snapshot() ?? (null, null, null, null);
                            posMs = vlc.timeMs ?? -1L;
                            durMs = vlc.lengthMs ?? -1L;
                            break;
                    }
                }, token);

                var hasPosition = posMs >= 0;
                // A duration must be positive to count. Live streams and unknown lengths commonly
                // report 0 or -1.
                var hasDuration = durMs > 0;
                var nowTime = DateTimeOffset.UtcNow;
                // Progress must grow by more than 50 ms between samples to count. Small
                // fluctuations from a paused or stuck player therefore do not reset the freeze
                // timer.
                var progressAdvanced = hasPosition && (lastPositionMs < 0 || posMs > lastPositionMs + 50);
                if (progressAdvanced)
                {
                    lastPositionMs = posMs;
                    lastAdvanceAt = nowTime;
                }

                var hasPositionTiming = hasPosition && HasTimingTransitions();
                var controlVersion = _playbackControlVersion;
                // After a user seek, pause or other control change, the stall and freeze timers
                // restart from now. Without this, a jump could be seen as a stall or a backwards
                // move.
                if (controlVersion != playbackControlVersion)
                {
                    lastProgressAt = nowTime;
                    lastPositionMs = hasPosition ? posMs : -1L;
                    lastAdvanceAt = nowTime;
                    lowRateSince = DateTimeOffset.MinValue;
                    playbackControlVersion = controlVersion;
                }
                var playerPaused = _paused;
                NoteHealthyPlaybackProgress(posMs, hasPosition && !playerPaused && progressAdvanced);
                // A credible position lies more than 1 s inside both ends of a known duration, or
                // is at least 10 s.
                var hadCredibleSaveData = hasPositionTiming && (
                    (hasDuration && posMs > 1000L && posMs < durMs - 1000L)
                    || posMs >= 10_000L);
                // For VOD, any readable position refreshes lastProgressAt, so stallMilliseconds
                // measures time without a position reading, not time without advancing. Freezes
                // are measured separately through lastAdvanceAt.
                if (hasPosition && !_currentPlaybackIsLive ||
                    (_currentPlaybackIsLive && StallRecoveryPlan.CanModelCurrentProjector(
                        _playbackPoolSnapshot.Count,
                        _playbackPoolCurrentIndex)))
                    lastProgressAt = nowTime;

                var positionForPlanning = hasPositionTiming ? posMs : -1;
                var currentPlannedPlaybackPosition = backend == "mpv" && !_currentPlaybackIsLive
                    ? CurrentPlannedPlaybackPositionMs()
                    : positionForPlanning;
                var planForPlanning = currentPlannedPlaybackPosition;
                var recoveryPlan = StallRecoveryPlan.Evaluate(
                    _playbackPoolSnapshot.Count,
                    _playbackPoolCurrentIndex,
                    planForPlanning,
                    backend == "mpv" && !_currentPlaybackIsLive,
                    playerPaused);
                var modelCurrentProjector = !_currentPlaybackIsLive || StallRecoveryPlan.CanModelCurrentProjector(_playbackPoolSnapshot.Count, _playbackPoolCurrentIndex);
                var stallMilliseconds = (long)(nowTime - lastProgressAt).TotalMilliseconds;
                var freezeStallMilliseconds = (long)(nowTime - lastAdvanceAt).TotalMilliseconds;
                var healthyPlaybackResumedForSlowDropCooldown =
                    _healthyPlaybackStartPositionMs >= 0 &&
                    _healthyPlaybackLastPositionMs > _lastSlowDropPlaybackMs + 10_000L;
                // inStartupGrace compares against the start of this watch, so the stall branches
                // that depend on it only run once the first 22 seconds of playback have passed.
                var inStartupGrace = (DateTimeOffset.UtcNow - watchStartedAt).TotalSeconds < 22.0;
                var diagnosticSettleDelayMs = 0;
                // The network-note hook runs before any recovery, and when it returns true the
                // whole iteration is skipped.
                if (NoteMpvMainstreamNetworkForWatch())
                {
                    if (diagnosticSettleDelayMs > 0) await Task.Delay(diagnosticSettleDelayMs, token).ConfigureAwait(false);
                    continue;
                }
                if (modelCurrentProjector && !inStartupGrace && backend != "mpv" && !playerPaused && hasPosition && lastPositionMs >= 0
                    && stallMilliseconds >= PlaybackRestartTimeoutMs
                    && !PlaybackVolumePolicy.WaitingForVolume
                    && !string.IsNullOrWhiteSpace(mediaUrl)
                    && Uri.TryCreate(mediaUrl, UriKind.Absolute, out _)
                    && NoteLivePlaybackWaitForWatch())
                {
                    if (diagnosticSettleDelayMs > 0) await Task.Delay(diagnosticSettleDelayMs, token).ConfigureAwait(false);
                    continue;
                }

                if (modelCurrentProjector && !inStartupGrace && hasPosition && recoveryPlan.Action != StallRecoveryAction.None)
                {
                    // When paused, recovery waits min(PlaybackSkipTimerIntervalMs, 1500) ms
                    // instead of restarting, because a paused player is expected not to advance.
                    if (playerPaused)
                    {
                        await Task.Delay(Math.Max(diagnosticSettleDelayMs, Math.Min(PlaybackSkipTimerIntervalMs, 1500)), token).ConfigureAwait(false);
                        continue;
                    }
                    // Waiting for the warm frontier refreshes lastProgressAt so that time spent
                    // buffering ahead is not counted as a stall.
                    if (recoveryPlan.Action == StallRecoveryAction.WaitForWarmFrontier)
                    {
                        lastProgressAt = nowTime;
                        await Task.Delay(Math.Max(diagnosticSettleDelayMs, Math.Min(PlaybackSkipTimerIntervalMs, 1000)), token).ConfigureAwait(false);
                        continue;
                    }

                    if (recoveryPlan.Action == StallRecoveryAction.RestartCurrentVodFromPlannedStart)
                    {
                        await Task.Delay(diagnosticSettleDelayMs, token).ConfigureAwait(false);
                        var restarted = await TryRestartCurrentVodPlaybackAsync(recoveryPlan.PlannedPositionMs, "停止推进或落后于自己的统一播放起点", 1);
                        // A source switch only happens after a failed single restart. A successful
                        // switch ends this watcher, because the new playback starts its own.
                        if (!restarted && await SwitchToNextVodSourceAsync(
                            "停止推进或落后于自己的统一播放起点", recoveryPlan.PlannedPositionMs))
                            return;
                        continue;
                    }
                }
                // A VOD position unchanged for 15 seconds while not paused triggers the same
                // restart-then-switch path, even when the recovery plan has no action.
                if (modelCurrentProjector && !inStartupGrace && !_currentPlaybackIsLive && hasPosition && !playerPaused
                    && freezeStallMilliseconds >= 15000L)
                {
                    await Task.Delay(diagnosticSettleDelayMs, token).ConfigureAwait(false);
                    var restarted = await TryRestartCurrentVodPlaybackAsync(currentPlannedPlaybackPosition, "停止推进或落后于自己的统一播放起点", 1);
                    if (!restarted && await SwitchToNextVodSourceAsync(
                        "停止推进或落后于自己的统一播放起点", currentPlannedPlaybackPosition))
                        return;
                    continue;
                }

                if (modelCurrentProjector && !inStartupGrace && backend != "mpv" && !_paused && hasDuration && durMs > 0 && hasPosition)
                {
                    var positionMs = posMs;
                    var durationMs = durMs;
                    var remainingMs = durationMs - positionMs;
                    var endProgress = durationMs <= 0 ? -1 : (double)positionMs / durationMs;
                    // Near the end means at least 82% played, or less than 90 s left on media
                    // longer than 4 minutes. For example, 1,200,000 ms with 1,120,000 ms played is
                    // 93% and counts as near the end. Slow-drop and predictive switching are
                    // skipped there.
                    var nearEnd = endProgress >= 0.82 || (durationMs > 240000 && remainingMs <= 90000);
                    if (!nearEnd)
                    {
                        if (!_currentPlaybackIsLive && backend is "mpv" or "vlc" or "native")
                        {
                            var currentPlaybackPosition = backend == "mpv"
                                ? CurrentPlannedPlaybackPositionMs()
                                : positionMs;
                            var plan = PlaybackPlanningPolicy.PredictLagSource(
                                _playbackSource,
                                _playbackEpisodeIndex,
                                currentPlaybackPosition,
                                _mpvStallCount,
                                PreferredSites(),
                                _sourceCandidateWords,
                                s => DateTimeOffset.UtcNow < _blockedSourceUntil.GetValueOrDefault(s.Url, DateTimeOffset.MinValue),
                                positionIsPlannedTimeline: backend == "mpv");
                            if (plan.Source != null)
                            {
                                LogDiagnostic("source_predictive_switch", $"reason={SanitizeLogText(plan.Reason)}, framePositionMs={positionMs}, playbackPlanCtsMs={currentPlaybackPosition}, targetProgress={plan.TargetProgress.ToString("0.000", CultureInfo.InvariantCulture)}, target={SanitizeLogText(plan.Source.SiteName)}/{SanitizeLogText(plan.Source.LineName)}");
                                var currentSource = _playbackSource;
                                // The episode index is clamped into the current source's range,
                                // with 0 for an empty list, before it is stored as backup memory.
                                var currentEpisodeIndex = Math.Clamp(_playbackEpisodeIndex, 0, Math.Max(0, currentSource.Episodes.Count - 1));
                                RememberSourceBackupMemory(currentSource, currentEpisodeIndex, plan.Source);
                                StartStableVodPlaybackAttempt(
                                    currentSource,
                                    currentEpisodeIndex,
                                    "预测滞后提前切换",
                                    plan.Source,
                                    currentPlaybackPosition,
                                    "源滞后，缩小差距，切后会话",
                                    "屏幕时间、播放计划或下载进度落后过多",
                                    assessHistoryMinute: false,
                                    reportContinuation: false);
                                // The new attempt owns playback from here, so this watcher stops.
                                return;
                            }
                        }

                        var video = _playerForm?.VideoSize ?? new Size(1280, 720);
                        if (modelCurrentProjector && !inStartupGrace && !healthyPlaybackResumedForSlowDropCooldown
                            && NoteMpvSlowProgressForWatch(backend, playerPaused, posMs, durMs, endProgress, remainingMs, nowTime, lowRateSince, video.Width, video.Height, token))
                            return;
                    }
                }

                if (hasPosition && !_currentPlaybackIsLive)
                {
                    SaveCurrentPlaybackEvidenceSnapshot(full: true);
                }

                // Replay, and live without advance, wait an extra skip interval between samples to
                // slow down polling.
                if (isReplayPlayback || (isLivePlayback && !progressAdvanced))
                {
                    await Task.Delay(PlaybackSkipTimerIntervalMs, token);
                }
                await Task.Delay(diagnosticSettleDelayMs, token).ConfigureAwait(false);
            }
        }, token);
#endif
    }

    private void NoteHealthyPlaybackProgress(long positionMs, bool progressing)
    {
        // A control or user-seek change resets the healthy run, so a jump is never counted as
        // continuous progress.
        if (_healthyPlaybackControlVersion != _playbackControlVersion
            || _healthyPlaybackSeekVersion != _lastPlaybackUserSeekMs)
        {
            _healthyPlaybackStartPositionMs = _healthyPlaybackLastPositionMs = -1L;
        }
        _healthyPlaybackControlVersion = _playbackControlVersion;
        _healthyPlaybackSeekVersion = _lastPlaybackUserSeekMs;
        if (!progressing || positionMs < 0L)
        {
            _healthyPlaybackStartPositionMs = _healthyPlaybackLastPositionMs = -1L;
            return;
        }

        // A healthy run restarts on any backwards move or a jump of more than 10 s between
        // samples.
        if (_healthyPlaybackStartPositionMs < 0L ||
            positionMs < _healthyPlaybackLastPositionMs ||
            positionMs - _healthyPlaybackLastPositionMs > 10000L)
            _healthyPlaybackStartPositionMs = positionMs;
        _healthyPlaybackLastPositionMs = positionMs;
        // After 60 s of continuous healthy progress the restart counters are cleared, so later
        // failures get fresh retry budgets. The run then restarts from the current position.
        if (positionMs - _healthyPlaybackStartPositionMs >= 60000L)
        {
            _vodUnexpectedExitRestartCount = 0;
            _replayRestartCount = 0;
            _healthyPlaybackStartPositionMs = positionMs;
        }
    }

    /// <summary>
    /// Order matters: live switches line, replay restarts once, and VOD tries one silent restart
    /// before moving to the next source.
    /// </summary>
    private async Task<bool> RecoverPlaybackWaitAsync()
    {
        if (_currentPlaybackIsLive)
            return await SwitchToNextLiveLineAsync("当前线路持续等待且无法继续播放", true);
        if (_currentPlaybackIsReplay)
            return TryRestartReplayPlayback();
        if (await TryRestartCurrentVodPlaybackAsync(-1, "当前线路持续等待且无法继续播放", maxRestarts: 1, ongoingStall: true))
            return true;
        return await SwitchToNextVodSourceAsync("当前线路持续等待且无法继续播放", _lastMeasuredPlaybackPositionMs);
    }

    private bool TryRestartReplayPlayback()
    {
        // Replay restarts at most once per healthy period. _replayRestartCount is cleared only
        // after 60 s of healthy progress.
        if (!_currentPlaybackIsReplay || _manualStop || _replayRestartCount >= 1 || _currentEpisode == null || _playbackSource == null) return false;
        _replayRestartCount++;
        StartPlayback(_currentEpisode, _currentPlaybackMediaUrl, "", _playbackSource, _playbackEpisodeIndex, _lastMeasuredPlaybackPositionMs, CurrentPlaybackDurationMs());
        return true;
    }

    private void StartNativeMediaMonitor(string alias)
    {
        CancelNativeMediaWatch();
        _nativeWatchCts = new CancellationTokenSource();
        var token = _nativeWatchCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(500, token).ConfigureAwait(false);
                // Monitoring stops on manual stop or when the backend is no longer native.
                if (_manualStop || !_playerProcess?.HasExited == false) break;
                if (!ReferenceEquals(_playerBackend, "native")) break;
                var status = await Task.Run(() => MciQuery($"status {alias} mode"), token).ConfigureAwait(false);
                var current = await Task.Run(() => MciLong(alias, "position"), token).ConfigureAwait(false);
                if (current >= 0 && !string.IsNullOrWhiteSpace(_nativeMediaAlias))
                {
                    await Task.Delay(PlaybackSkipTimerIntervalMs, token).ConfigureAwait(false);
                    continue;
                }
                // A missing position is checked again after 1 s before it is reported as an exit,
                // so a single failed MCI query is not treated as the end.
                await Task.Delay(1000, token).ConfigureAwait(false);
                var checkAgain = await Task.Run(() => MciLong(alias, "position"), token).ConfigureAwait(false);
                if (checkAgain < 0)
                {
                    RunOnUi(() =>
                    {
                        OnProcessExited(_playerProcess, 0);
                    });
                }
                if (token.IsCancellationRequested) break;
            }
        }, token);
    }

    private void MonitorProcess(Process process)
    {
        _ = Task.Run(async () =>
        {
            var exitCode = -1;
            try
            {
                // The exit code stays -1 when waiting fails. The cache is cleaned only after the
                // exit is handled on the UI thread.
                await process.WaitForExitAsync();
                exitCode = process.ExitCode;
            }
            catch
            {
                // A WaitForExitAsync failure means no clean exit code is available.
                // The -1 sentinel already records that unknown outcome.
            }
            RunOnUi(() => OnProcessExited(process, exitCode));
            PlaybackCachePolicy.CleanupPersistentMediaCache();
        });
    }

    /// <summary>
    /// stdout and stderr are drained separately, so a full pipe cannot block the player. Only
    /// stdout feeds VLC progress.
    /// </summary>
    private void MonitorPlayerOutput(Process process, string backend, bool detectVodMediaErrors, VlcPlaybackProgress progress = null)
    {
        _ = Task.Run(async () =>
        {
            await DrainPlayerOutputAsync(backend, process.StandardError, detectVodMediaErrors);
        });
        _ = Task.Run(async () =>
        {
            await DrainPlayerOutputAsync(backend, process.StandardOutput, detectVodMediaErrors, progress);
        });
    }

    private async Task DrainPlayerOutputAsync(string backend, StreamReader reader, bool detectVodMediaErrors, VlcPlaybackProgress progress = null)
    {
        var loggedMediaErrors = 0;
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                progress?.AcceptLine(line);
                if (!detectVodMediaErrors || line.Length == 0 || !LooksLikePlayerMediaError(line))
                    continue;
                loggedMediaErrors++;
                var outputLine = line;
                // At most 5 media-error lines are logged per stream, so a failing stream cannot
                // flood the log. Local playback logs a placeholder instead of the line.
                if (loggedMediaErrors <= 5)
                    RunOnUi(() => LogDiagnostic(backend + "_media_error", "media=" + SanitizeLogUrl(_currentPlaybackMediaUrl) + ", line=" + (LocalPlayback ? "本地播放器诊断" : SanitizeLogText(outputLine))));
            }
        }
        catch
        {
            // The player process may exit while the output stream is still open.
        }
        finally
        {
            // Closing the progress reader when the stream ends lets its snapshot stop waiting for
            // more data.
            progress?.Close();
        }
    }
    private static bool LooksLikePlayerMediaError(string line)
    {
        // The matching is case-insensitive, and empty or null lines never count as errors.
        var value = (line ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0) return false;
        return value.Contains("http error 403", StringComparison.Ordinal)
            || value.Contains("http error 404", StringComparison.Ordinal)
            || value.Contains("http error 410", StringComparison.Ordinal)
            || value.Contains("http error 451", StringComparison.Ordinal)
            || value.Contains("server returned 403", StringComparison.Ordinal)
            || value.Contains("server returned 404", StringComparison.Ordinal)
            || value.Contains("failed to open segment", StringComparison.Ordinal)
            || (value.Contains("segment", StringComparison.Ordinal) && value.Contains("failed too many times", StringComparison.Ordinal))
            || value.Contains("error when loading first segment", StringComparison.Ordinal)
            || value.Contains("avformat_open_input() failed", StringComparison.Ordinal)
            || value.Contains("your input can't be opened", StringComparison.Ordinal)
            || value.Contains("cannot open", StringComparison.Ordinal)
            || value.Contains("connection timed out", StringComparison.Ordinal);
    }

    private void StartLiveFrameWatch(Process process)
    {
        CancelLiveFrameWatch();
        // Radio has no frames to watch, and other backends have no window to capture.
        if (!_currentPlaybackIsLive || (_currentLiveChannel?.IsRadio ?? false))
            return; // radio has no video frame
        var backend = _playerBackend;
        if (backend is not ("mpv" or "vlc" or "native"))
            return;

        _liveFrameWatchCts = new CancellationTokenSource();
        _liveFrameWatchProbeCount = 0;
        _liveFrameWatchUnchangedMs = 0;
        _liveFrameWatchBlackCount = 0;
        _liveFrameWatchState = "starting";
        var token = _liveFrameWatchCts.Token;
        var lineIndex = _currentLiveLineIndex;
        var mediaUrl = _currentPlaybackMediaUrl;
        _ = Task.Run(async () =>
        {
            var lastControl = _playbackControlVersion;
            var recoveryAttempted = false;
            var previousSignature = "";
            var unchangedSince = 0L;
            var blackFrameCount = 0;
            try
            {
                // The first 10 seconds after start are skipped so stream startup, with its black
                // or frozen frames, is not reported.
                await Task.Delay(10000, token).ConfigureAwait(false);
                while (!token.IsCancellationRequested)
                {
                    var version = _playbackControlVersion;
                    // While paused, or after a seek or control change, all frame history is
                    // dropped. A paused picture is expected to be unchanged, and the frames before
                    // a control change no longer belong to the current timeline.
                    if (_paused || version != lastControl)
                    {
                        lastControl = version;
                        recoveryAttempted = false;
                        previousSignature = "";
                        unchangedSince = 0L;
                        blackFrameCount = 0;
                        _liveFrameWatchUnchangedMs = 0; _liveFrameWatchBlackCount = 0; _liveFrameWatchState = "paused";
                        await Task.Delay(2000, token).ConfigureAwait(false);
                        continue;
                    }

                    // A null probe means playback moved to another process, line or URL, or was
                    // stopped. The watcher ends instead of sampling the new context.
                    var probe = CaptureLiveVideoFrameForWatch(process, lineIndex, mediaUrl, token);
                    if (probe == null) { _liveFrameWatchState = "context-ended"; return; }
                    // If the viewer paused or control advanced while the frame
                    // was being read, discard that sample.
                    if (version != _playbackControlVersion || _paused)
                        continue;

                    _liveFrameWatchProbeCount++;
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var anomaly = "";
                    // An empty signature comes from a hidden window, an off-screen area or a
                    // capture exception. These samples reset all counters so they can never raise
                    // an anomaly. An empty signature is not compared for equality.
                    if (!string.IsNullOrWhiteSpace(probe.Error) || string.IsNullOrWhiteSpace(probe.FrameSignature))
                    {
                        previousSignature = "";
                        unchangedSince = 0L;
                        blackFrameCount = 0;
                        _liveFrameWatchUnchangedMs = 0; _liveFrameWatchBlackCount = 0; _liveFrameWatchState = string.IsNullOrWhiteSpace(probe.Error) ? "no-signature" : "capture-unavailable";
                    }
                    else if (!probe.HasPicture || probe.NonBlackRatio < 0.02 || probe.ColorBucketCount < 8)
                    {
                        previousSignature = "";
                        unchangedSince = 0L;
                        blackFrameCount++;
                        _liveFrameWatchUnchangedMs = 0; _liveFrameWatchBlackCount = blackFrameCount; _liveFrameWatchState = "black";
                        // Require two consecutive black samples before reporting a black screen.
                        if (blackFrameCount >= 2) anomaly = "当前直播线路持续黑屏";
                    }
                    else
                    {
                        blackFrameCount = 0;
                        if (probe.FrameSignature.Equals(previousSignature, StringComparison.Ordinal))
                        {
                            // The first repeat of a signature means the picture has already been
                            // the same for one 2000 ms sample interval, so the start is backdated
                            // by 2000 ms. With the 8000 ms threshold, the anomaly is logged at the
                            // fourth repeat, about 10 seconds after the picture last changed.
                            if (unchangedSince == 0L) unchangedSince = now - 2000L;
                            if (now - unchangedSince >= 8000L)
                                anomaly = "当前直播线路画面长时间没有变化";
                            // The unchanged time is clamped to the int range so a long-frozen
                            // picture cannot overflow the stored diagnostic value.
                            _liveFrameWatchUnchangedMs = (int)Math.Min(int.MaxValue, Math.Max(0L, now - unchangedSince)); _liveFrameWatchState = "same-frame";
                        }
                        else
                        {
                            previousSignature = probe.FrameSignature;
                            recoveryAttempted = false;
                            unchangedSince = 0L;
                            _liveFrameWatchUnchangedMs = 0; _liveFrameWatchState = "picture";
                        }
                        _liveFrameWatchBlackCount = 0;
                    }
                    // Each anomaly is logged only once until a new picture or a control change
                    // clears recoveryAttempted. This watcher only logs; it never switches lines.
                    if (anomaly.Length > 0 && !recoveryAttempted)
                    {
                        recoveryAttempted = true;
                        _liveFrameWatchState = "diagnostic-only";
                        LogDiagnostic("live_frame_anomaly", "reason=" + SanitizeLogText(anomaly) + ", media=" + SanitizeLogUrl(mediaUrl) + ", backend=" + backend);
                    }
                    await Task.Delay(2000, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                _liveFrameWatchState = "cancelled";
            }
            catch (Exception ex)
            {
                _liveFrameWatchState = "error:" + ex.GetType().Name;
            }
        }, token);
    }
    private void CancelLiveFrameWatch()
    {
        var cts = _liveFrameWatchCts;
        _liveFrameWatchCts = null;
        if (cts == null) return;
        // Cancel and Dispose errors are ignored, because the watcher may already be finishing on
        // its own.
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    private VodFrameProbe CaptureLiveVideoFrameForWatch(Process process, int lineIndex, string mediaUrl, CancellationToken token)
    {
        // This check runs again on the UI thread inside Invoke, because the player may change
        // between this thread's check and the capture itself.
        if (token.IsCancellationRequested || !_currentPlaybackIsLive || _manualStop || !ReferenceEquals(process, _playerProcess) || lineIndex != _currentLiveLineIndex || !mediaUrl.Equals(_currentPlaybackMediaUrl, StringComparison.OrdinalIgnoreCase))
            return null;
        var form = _playerForm;
        if (form == null || form.IsDisposed || !form.Visible || form.WindowState == FormWindowState.Minimized)
            return new VodFrameProbe(true, 1.0, 8, "", "播放器窗口不可见");
        try
        {
            return form.InvokeRequired ? (VodFrameProbe)form.Invoke(new Func<VodFrameProbe>(() =>
            {
                if (token.IsCancellationRequested || !_currentPlaybackIsLive || _manualStop || !ReferenceEquals(process, _playerProcess) || lineIndex != _currentLiveLineIndex || !mediaUrl.Equals(_currentPlaybackMediaUrl, StringComparison.OrdinalIgnoreCase)) return null;
                return CaptureVodVideoFrame();
            })) : CaptureVodVideoFrame();
        }
        catch (Exception ex)
        {
            return new VodFrameProbe(true, 1.0, 8, "", ex.Message.ReplaceLineEndings(" "));
        }
    }

    private VodFrameProbe CaptureVodVideoFrame()
    {
        try
        {
            if (_playerForm == null || _playerForm.IsDisposed || !_playerForm.Visible || _playerForm.WindowState == FormWindowState.Minimized)
                return new VodFrameProbe(true, 1.0, 8, "", "播放器窗口不可见");
            var bounds = _playerForm.VideoScreenBounds;
            var virtualScreen = SystemInformation.VirtualScreen;
            var capture = Rectangle.Intersect(bounds, virtualScreen);
            if (capture.Width <= 32 || capture.Height <= 32)
                return new VodFrameProbe(true, 1.0, 8, "", "视频区域不在屏幕内");
            using var image = new Bitmap(capture.Width, capture.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.CopyFromScreen(capture.Left, capture.Top, 0, 0, capture.Size, CopyPixelOperation.SourceCopy);
            }
            var sampled = 0;
            var nonBlack = 0;
            var hash = 1469598103934665603UL;
            var buckets = new HashSet<int>();
            // About 160 x 90 points are sampled whatever the window size. For a 1920 x 1080 area
            // the steps are 12 and 12, giving 160 x 90 = 14,400 GetPixel calls per probe.
            var xStep = Math.Max(1, image.Width / 160);
            var yStep = Math.Max(1, image.Height / 90);
            for (var y = 0; y < image.Height; y += yStep)
            {
                for (var x = 0; x < image.Width; x += xStep)
                {
                    var color = image.GetPixel(x, y);
                    sampled++;
                    unchecked
                    {
                        // The signature is an FNV-style 64-bit hash of the sampled ARGB values, so
                        // any change at a sampled point changes the signature. Changes between
                        // sample points are not seen. unchecked lets the multiplication wrap.
                        hash ^= (uint)color.ToArgb();
                        hash *= 1099511628211UL;
                    }
                    // The sum of the channels must exceed 45 for a pixel to count as non-black,
                    // for example RGB (16,16,16) = 48.
                    if (color.R + color.G + color.B > 45)
                    {
                        nonBlack++;
                        // Each channel is reduced to 4 bits, so there are at most 4096 colour
                        // buckets. Black pixels never add a bucket.
                        buckets.Add((color.R / 16 << 8) | (color.G / 16 << 4) | (color.B / 16));
                    }
                }
            }
            // Sampled is at least 1 whenever the capture area is non-empty. The zero guard only
            // protects the division.
            var ratio = sampled == 0 ? 0.0 : (double)nonBlack / sampled;
            // A dark episode title screen is still valid content; either visible
            // pixels or non-trivial colour variety count as a picture.
            return new VodFrameProbe(ratio >= 0.02 || buckets.Count >= 8, ratio, buckets.Count, hash.ToString("X16", CultureInfo.InvariantCulture), "");
        }
        catch (Exception ex)
        {
            return new VodFrameProbe(true, 1.0, 8, "", ex.Message.ReplaceLineEndings(" "));
        }
    }
}
