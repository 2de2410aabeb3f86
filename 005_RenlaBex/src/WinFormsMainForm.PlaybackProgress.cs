using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// The order matters here. Request generations are bumped and watchers cancelled first, so late
    /// callbacks see a stale generation. History is saved before the process stops and before
    /// progress tracking is reset, because the saved position still reads from the live backend.
    /// </summary>
    private void StopCurrentPlayback(bool manual, bool closeWindow = true)
    {
        if (manual && closeWindow)
        {
            MediaUsage.ResetPlayback();
        }
        AdvancePlaybackRequestGeneration();
        _historyRestoreRequestId++;
        if (manual)
        {
            ClearMusicSleepTimer(false);
        }
        _musicPlaybackRequestId++;
        CancelPendingMusicPlaybackResolve();
        CancelPlaybackProgressWatch();
        CancelLiveFrameWatch();
        CancelPendingSeek();
        if (_currentPlaybackIsMusic)
        {
            CancelAutoMusicAnalysis(stopSpeech: true);
        }
        _manualStop = manual;
        // This must run before ResetPlaybackProgressTracking, which clears the active history
        // item.
        SaveCurrentPlayHistory();
        StopProcessOnly();
        if (_activePlaybackStatus is not null)
        {
            // The status is cleared before queueing so a re-entrant stop cannot report "stopped"
            // twice.
            var status = _activePlaybackStatus.Value;
            _activePlaybackStatus = null;
            QueuePlaybackStatusAsync(status, "stopped");
        }
        _playerBackend = "";
        _mpvIpcPath = "";
        _vlcProgress?.Close();
        _vlcProgress = null;
        _vlcCommandWriter = null;
        CloseNativeMedia();
        _currentPlaybackHeaders = LiveRequestHeaders.Empty;
        _currentPlaybackIsLive = false;
        _currentPlaybackIsReplay = false;
        _currentPlaybackIsMusic = false;
        _currentPlaybackIsMusicMv = false;
        _currentPlaybackMediaUrl = "";
        RefreshRadioPlaybackControls();
        // Auto-switch and recovery state is kept for non-manual stops, so an automatic retry can
        // continue.
        if (manual)
        {
            _liveAutoSwitchPending = false;
            _vodAutoSwitchPending = false;
            ResetVodAutoSwitchRound();
            ResetVodUnexpectedExitRecovery();
        }
        ResetPlaybackProgressTracking();
        ClearCurrentPlaybackSkipRule();
        RefreshMusicControls();
        if (manual)
        {
            _transcodeRequestGeneration++;
            _transcodeRequestInProgress = false;
        }
        if (closeWindow)
        {
            ClosePlayerForm();
        }
    }
    /// <summary>
    /// This stops only the external process or native media. Playback state and history are left
    /// for the caller.
    /// </summary>
    private void StopProcessOnly()
    {
        ResetSubtitleReading(clearTrack: true);
        CancelPlaybackProgressWatch();
        CancelLiveFrameWatch();
        var process = _playerProcess;
        _playerProcess = null;
        if (_playerBackend == "native")
        {
            CloseNativeMedia();
        }
        if (process is null)
        {
            return;
        }
        // The backend is read before the early returns so the graceful-quit branch matches the
        // process being stopped.
        var backend = _playerBackend;
        try
        {
            if (!process.HasExited)
            {
                // A graceful quit is tried first, with 800 ms to exit. After that the whole
                // process tree is killed, with up to 2500 ms allowed for it to go.
                if (backend == "mpv")
                {
                    SendMpvCommand("[\"quit\"]");
                    if (WaitForProcessExit(process, 800))
                    {
                        return;
                    }
                }
                else if (backend == "vlc")
                {
                    SendVlcCommand("quit");
                    if (WaitForProcessExit(process, 800))
                    {
                        return;
                    }
                }
                process.Kill(true);
                WaitForProcessExit(process, 2500);
            }
        }
        catch
        {
        }
        finally
        {
            // This runs on every exit path from the try block, including the graceful early
            // returns.
            _vlcProgress?.Close();
            _vlcProgress = null;
            try
            {
                _vlcCommandWriter?.Dispose();
            }
            catch
            {
            }
        }
    }
    private static void KillBundledPlayerProcesses()
    {
        var mpv = Utils.BundledMpvPath();
        if (!string.IsNullOrWhiteSpace(mpv))
        {
            KillProcessesByExecutablePath(mpv);
        }
    }
    /// <summary>
    /// Processes are matched by full executable path, case-insensitively, not just by name.
    /// Same-named programs installed elsewhere are left alone.
    /// </summary>
    private static void KillProcessesByExecutablePath(string executablePath)
    {
        string target;
        try
        {
            target = System.IO.Path.GetFullPath(executablePath);
        }
        catch
        {
            return;
        }
        var processName = System.IO.Path.GetFileNameWithoutExtension(target);
        if (string.IsNullOrWhiteSpace(processName))
        {
            return;
        }
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
        {
            try
            {
                string? path = null;
                try
                {
                    // MainModule can throw for processes we cannot inspect. Those are skipped.
                    path = process.MainModule?.FileName;
                }
                catch
                {
                }
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }
                if (!System.IO.Path.GetFullPath(path).Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!process.HasExited)
                {
                    process.Kill(true);
                    WaitForProcessExit(process, 1500);
                }
            }
            catch
            {
            }
            finally
            {
                // Every process object from GetProcessesByName is disposed, matched or not.
                process.Dispose();
            }
        }
    }
    /// <summary>
    /// Any exception while waiting counts as exited, so callers never block or retry on a process
    /// whose state can no longer be read.
    /// </summary>
    private static bool WaitForProcessExit(System.Diagnostics.Process process, int milliseconds)
    {
        try
        {
            return process.WaitForExit(milliseconds);
        }
        catch
        {
            return true;
        }
    }
    /// <summary>
    /// Native playback has no process, so the backend tag alone marks it as playing.
    /// </summary>
    private bool IsPlayingActiveInternal() => (_playerProcess is not null && !_playerProcess.HasExited) || _playerBackend == "native";
    public Task StartPlaybackForSmokeTestAsync(Episode episode, string mediaUrl, SourceLine source, int episodeIndex, IReadOnlyList<SourceLine>? sources = null, int sourceIndex = 0, string videoTitle = "", string detailUrl = "", IReadOnlyList<VideoResult>? results = null, int resultIndex = 0)
    {
        _currentPlaybackHeaders = LiveRequestHeaders.Empty;
        _currentPlaybackIsLive = false;
        _currentPlaybackIsReplay = false;
        PrepareNonMusicPlayback();
        // Source lines without episodes are dropped. If none remain, the given source is kept, so
        // indexing below still has one entry.
        var sourceLines = (sources ?? new[] { source }).Where(item => item.Episodes.Count > 0).ToList();
        if (sourceLines.Count == 0)
        {
            sourceLines.Add(source);
        }
        var foundSourceIndex = FindSourceLineIndex(sourceLines, source);
        // Matching by identity wins. The passed index is only a clamped fallback, for example
        // index 7 with 3 lines becomes 2.
        var nextSourceIndex = foundSourceIndex >= 0 ? foundSourceIndex : Math.Max(0, Math.Min(sourceIndex, sourceLines.Count - 1));
        var selectedSource = sourceLines[nextSourceIndex];
        var foundEpisodeIndex = FindEpisodeIndex(selectedSource.Episodes, episode.Url, episode.Name);
        var nextEpisodeIndex = foundEpisodeIndex >= 0 ? foundEpisodeIndex : Math.Max(0, Math.Min(episodeIndex, selectedSource.Episodes.Count - 1));
        var refreshedEpisode = selectedSource.Episodes[nextEpisodeIndex];
        _results = (results ?? Array.Empty<VideoResult>()).ToList();
        // This is clamped to 0 even when there are no results.
        _selectedResultIndex = Math.Max(0, Math.Min(resultIndex, Math.Max(0, _results.Count - 1)));
        _sources = sourceLines;
        _selectedSourceIndex = nextSourceIndex;
        _currentSource = selectedSource;
        _selectedEpisodeIndex = nextEpisodeIndex;
        _currentEpisode = refreshedEpisode;
        _playbackSource = selectedSource;
        _playbackEpisodeIndex = nextEpisodeIndex;
        _currentVideoTitle = string.IsNullOrWhiteSpace(videoTitle) ? refreshedEpisode.Name : videoTitle;
        _currentDetailUrl = detailUrl;
        _episodeListReversed = false;
        _mode = PageMode.Episodes;
        FillList(selectedSource.Name + " 的剧集", CurrentEpisodeNamesForDisplay(), false);
        RestoreListSelectionOnly(_list, EpisodeDisplayIndexFromSource(nextEpisodeIndex));
        StartPlayback(refreshedEpisode, mediaUrl, "", selectedSource, nextEpisodeIndex, 0L, 0L, null, null);
        return Task.CompletedTask;
    }
    public async Task StartLivePlaybackForSmokeTestAsync(LiveChannel channel, IReadOnlyList<LiveLine> lines, int lineIndex)
    {
        if (lines.Count == 0)
        {
            throw new InvalidOperationException("没有可测试的直播线路");
        }
        // An out-of-range line index is clamped, so -1 picks the first line and 99 picks the last.
        var safeIndex = Math.Max(0, Math.Min(lineIndex, lines.Count - 1));
        var line = lines[safeIndex];
        var selectedChannel = channel with { Lines = lines };
        SelectMainPage(_haokanTab);
        _haokanMode = HaokanBrowseMode.Lines;
        _currentLiveCategory = new LiveCategory("电视直播", "", new[] { selectedChannel }, false, false);
        _currentLiveArea = null;
        _currentLiveChannel = selectedChannel;
        _currentLiveLines = lines.ToList();
        await StartLivePlaybackLineAsync(line, safeIndex, false);
    }
    public void TogglePauseForSmokeTest() => TogglePause();
    public void SeekForSmokeTest(int seconds) => Seek(seconds);
    public void ChangeVolumeForSmokeTest(int delta) => ChangeVolume(delta);
    public void StopForSmokeTest()
    {
        StopCurrentPlayback(true);
        Close();
    }
    private void SavePlayHistory(Episode episode, string mediaUrl, string contextJson)
    {
        if (!ShouldSaveCurrentPlayHistory() || _activeHistoryItem is null)
        {
            return;
        }
        PersistActiveHistory(_activeHistoryItem);
        _historySaveTimer.Start();
    }
    private void PersistActiveHistory(PlayHistoryItem item)
    {
        // A save started under an earlier login generation is dropped, so history never lands in
        // another account.
        if (_activeHistoryAccountGeneration != Volatile.Read(ref _accountLoginGeneration))
        {
            return;
        }
        var listenItem = PlayHistoryHelper.IsMusicPlayHistoryItem(item);
        // Unchanged checkpoints are skipped to avoid redundant writes and syncs.
        if (listenItem && SameLocalListenCheckpoint(item))
        {
            return;
        }
        if (!listenItem && SameLocalWatchCheckpoint(item))
        {
            return;
        }
        try
        {
            // The last argument tells the store whether this playback already wrote a checkpoint.
            _dataStore.UpsertHistoryItem(
                item,
                _dataStore.HistoryDeleteGeneration,
                _activeListenHistoryOwner,
                listenItem ? _lastLocalListenCheckpoint is not null : _watchCheckpointSaved);
            if (listenItem)
            {
                _lastLocalListenCheckpoint = item;
                SyncListenProgressAsync();
            }
            else
            {
                _watchCheckpointSaved = true;
                _lastLocalWatchCheckpoint = item;
                SyncWatchProgressAsync();
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            LogDiagnostic("history_save_failed", ex.Message);
        }
    }
    // Repeat: the copy built is SavePeriodicPlayHistoryAsync in WinFormsMainForm.PlaylistClockHistory.cs (the fuller one, with the overlap guard and measured mpv progress).
#if NEVER_DEFINED_REPEAT
    private async Task SavePeriodicPlayHistoryAsync()
    {
        // Music playback saves listen history through its own path. The timer check below applies
        // to video.
        if (CurrentPlaybackReturnsToMusic())
        {
            await SaveCurrentListenHistoryAsync();
            return;
        }
        if (!PlaybackStillMatchesTimer(_historySaveTimer))
        {
            _historySaveTimer.Stop();
            return;
        }
        SaveCurrentPlayHistory();
        await FlushLocalHistorySyncAsync();
    }
#endif
    private void SaveCurrentPlayHistory()
    {
        // Saving is skipped for live or replay playback and when there is no media URL.
        if (_activeHistoryItem is null || !ShouldSavePlayHistory(_activeHistoryIsLive, _activeHistoryIsReplay) || string.IsNullOrWhiteSpace(_activeHistoryMediaUrl))
        {
            return;
        }
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        PersistActiveHistory(_activeHistoryItem with
        {
            PositionMs = CurrentPlaybackPositionMs(now),
            DurationMs = CurrentPlaybackDurationMs(),
            UpdatedAt = now
        });
    }
    private void CaptureActiveHistoryContext(Episode episode, string mediaUrl, string contextJson)
    {
        // Local files keep no history. The timer is stopped so periodic saves do nothing.
        if (episode.SourceId == "local")
        {
            _activeHistoryItem = null;
            _historySaveTimer.Stop();
            return;
        }
        _activeListenHistoryOwner = _userSession?.Username.Trim() ?? "";
        // The login generation is captured so a save after an account switch is rejected in
        // PersistActiveHistory.
        _activeHistoryAccountGeneration = Volatile.Read(ref _accountLoginGeneration);
        _watchCheckpointSaved = false;
        _lastLocalWatchCheckpoint = null;
        _lastLocalListenCheckpoint = null;
        _activeHistoryVideoTitle = _currentVideoTitle;
        _activeHistorySourceTitle =  _playbackSource?.Name ?? _currentSource?.Name ?? "";
        _activeHistoryEpisodeTitle = episode.Name;
        _activeHistoryDetailUrl = _currentDetailUrl;
        _activeHistoryPlayUrl = episode.Url;
        _activeHistoryMediaUrl = mediaUrl;
        _activeHistoryContextJson = contextJson;
        _activeHistoryIsLive = _currentPlaybackIsLive;
        _activeHistoryIsReplay = _currentPlaybackIsReplay;
        // Context JSON goes into the music field or the video field, never both.
        var returnsToMusic = CurrentPlaybackReturnsToMusic();
        _activeHistoryItem = PlayHistoryHelper.NormalizeHistoryItem(new PlayHistoryItem(
            PlayHistoryHelper.HistoryKey(_currentDetailUrl, episode.Url, mediaUrl),
            _currentVideoTitle,
            _activeHistorySourceTitle,
            episode.Name,
            _currentDetailUrl,
            episode.Url,
            mediaUrl,
            _pendingPlaybackStartMs,
            _pendingPlaybackDurationMs,
            DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            returnsToMusic ? contextJson : "",
            returnsToMusic ? "" : contextJson));
    }
    private void StartPlaybackProgressTracking(long startPositionMs, long durationMs)
    {
        // A negative start or duration is clamped to 0.
        _playbackProgressBasePositionMs = Math.Max(0L, startPositionMs);
        _playbackProgressDurationMs = Math.Max(0L, durationMs);
        _playbackProgressStartedAtMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
    }
    private void ResetPlaybackProgressTracking()
    {
        _historySaveTimer.Stop();
        _activeHistoryItem = null;
        _pendingPlaybackStartMs = 0L;
        _pendingPlaybackDurationMs = 0L;
        _playbackProgressBasePositionMs = 0L;
        _playbackProgressDurationMs = 0L;
        _playbackProgressStartedAtMs = 0L;
        _activeHistoryVideoTitle = "";
        _activeHistorySourceTitle = "";
        _activeHistoryEpisodeTitle = "";
        _activeHistoryDetailUrl = "";
        _activeHistoryPlayUrl = "";
        _activeHistoryMediaUrl = "";
        _activeHistoryContextJson = "";
        _activeHistoryIsLive = false;
        _activeHistoryIsReplay = false;
    }
    private long CurrentPlaybackPositionMs(long nowMs)
    {
        // For VLC, a missing progress reading falls back to the last measured position, not to the
        // wall-clock estimate below.
        if (_playerBackend == "vlc")
        {
            if (_vlcProgress?.Latest.Position is { } vlcPositionSeconds)
            {
                return (long)(vlcPositionSeconds * 1000);
            }
            return _lastMeasuredPlaybackPositionMs;
        }
        // A negative MCI reply means no reading, so the estimate below is used.
        if (_playerBackend == "native" && !string.IsNullOrWhiteSpace(_nativeMediaAlias))
        {
            var measured = MciStatusInt(_nativeMediaAlias, "position");
            if (measured >= 0)
            {
                return measured;
            }
        }
        // Elapsed wall time counts only while unpaused and once tracking has started. A base of
        // 120000 ms and 4500 ms since the last snapshot gives 124500 ms.
        var elapsed = _playbackProgressStartedAtMs > 0 && !_paused ? Math.Max(0L, nowMs - _playbackProgressStartedAtMs) : 0L;
        var position = Math.Max(0L, _playbackProgressBasePositionMs + elapsed);
        var duration = CurrentPlaybackDurationMs();
        if (duration > 0)
        {
            // The estimate is clamped to one second before the end. With a 60000 ms duration, a
            // base of 59500 ms plus 2000 ms elapsed yields 59000 ms rather than 61500 ms.
            position = Math.Min(position, Math.Max(0L, duration - 1000L));
        }
        return position;
    }
    private long CurrentPlaybackDurationMs()
    {
        if (_playerBackend == "native" && !string.IsNullOrWhiteSpace(_nativeMediaAlias))
        {
            var measured = MciStatusInt(_nativeMediaAlias, "length");
            if (measured > 0)
            {
                return measured;
            }
        }
        return Math.Max(0L, _playbackProgressDurationMs);
    }
    private void ConfigureCurrentPlaybackSkipRule(PlaybackSkipRule? rule, long startPositionMs, long durationMs)
    {
        _currentPlaybackSkipRule = rule;
        _currentPlaybackSkipOpeningMs = rule is null ? 0 : Math.Max(0, rule.OpeningMs);
        _currentPlaybackSkipEndingMs = rule is null ? 0 : Math.Max(0, rule.EndingMs);
        // Opening skip is precomputed from the resume position, so resuming past the opening does
        // not seek backwards into it.
        _currentPlaybackOpeningSkipApplied = PlaybackSkipPolicy.OpeningAlreadyHandled(
            allowOpeningSkip: false,
            openingSkipApplied: 0,
            openingMs: _currentPlaybackSkipOpeningMs,
            resumePositionMs: startPositionMs);
        _currentPlaybackEndingSkipTriggered = false;
        _lastPlaybackUserSeekMs = 0L;
        // The timer runs only when there is a positive opening or ending to skip.
        if (rule is null || (_currentPlaybackSkipOpeningMs <= 0 && _currentPlaybackSkipEndingMs <= 0))
        {
            _playbackSkipTimer.Stop();
            return;
        }
        if (!_playbackSkipTimer.Enabled)
        {
            _playbackSkipTimer.Start();
        }
    }
    private void ClearCurrentPlaybackSkipRule()
    {
        _playbackSkipTimer.Stop();
        _currentPlaybackSkipRule = null;
        _currentPlaybackSkipOpeningMs = 0;
        _currentPlaybackSkipEndingMs = 0;
        _currentPlaybackOpeningSkipApplied = false;
        _currentPlaybackEndingSkipTriggered = false;
        _lastPlaybackUserSeekMs = 0L;
    }
    private async Task CheckPlaybackSkipAutomationAsync()
    {
        // The running flag keeps timer ticks from overlapping while a status query is still
        // awaiting.
        if (_playbackSkipCheckRunning
            || !PlaybackSkipPolicy.CanRunAutomation(_paused, _playbackSkipSettingsVisible))
        {
            return;
        }
        // The skip rule applies only to on-demand video. Live, replay and music playback drop the
        // rule and stop the timer instead of leaving it armed.
        if (_currentPlaybackSkipRule is null
            || !IsPlayingActiveInternal()
            || _currentPlaybackIsLive
            || _currentPlaybackIsReplay
            || CurrentPlaybackReturnsToMusic())
        {
            ClearCurrentPlaybackSkipRule();
            return;
        }
        _playbackSkipCheckRunning = true;
        var generation = _playbackRequestGeneration;
        var lastSeek = _lastPlaybackUserSeekMs;
        var controlVersion = _playbackControlVersion;
        var rule = _currentPlaybackSkipRule;
        try
        {
            var status = await QueryCurrentPlaybackStatusAsync();
            // The status query awaits, so a new request, a user seek, another control action or a
            // rule change during the wait makes this result stale. It is then dropped rather than
            // acted on.
            if (generation != _playbackRequestGeneration
                || lastSeek != _lastPlaybackUserSeekMs
                || controlVersion != _playbackControlVersion
                || !ReferenceEquals(rule, _currentPlaybackSkipRule)
                || !PlaybackSkipPolicy.CanRunAutomation(_paused, _playbackSkipSettingsVisible)
                || !IsPlayingActiveInternal())
            {
                return;
            }
            var position = status.PositionMs;
            var duration = status.DurationMs;
            if (duration <= 0)
            {
                return;
            }
            UpdatePlaybackProgressSnapshot(position, duration);
            if (!PlaybackSkipPolicy.ShouldUseSkipSettings(
                _currentPlaybackSkipOpeningMs,
                _currentPlaybackSkipEndingMs,
                duration,
                _currentPlaybackIsLive,
                _currentPlaybackIsReplay,
                _currentPlaybackIsMusic))
            {
                ClearCurrentPlaybackSkipRule();
                return;
            }
            // The opening is marked handled once the position is already past it. A later seek
            // back into the opening therefore never triggers another skip for this playback.
            if (!_currentPlaybackOpeningSkipApplied && _currentPlaybackSkipOpeningMs > 0)
            {
                if (position < _currentPlaybackSkipOpeningMs)
                {
                    if (SeekPlaybackAbsoluteMs(_currentPlaybackSkipOpeningMs, false))
                    {
                        _currentPlaybackOpeningSkipApplied = true;
                        SetPassiveStatus("已跳过片头。");
                    }
                    // This returns after an opening seek whether or not it succeeded. A failed
                    // seek leaves the flag unset, so the next tick retries, and the ending check
                    // waits a tick.
                    return;
                }
                _currentPlaybackOpeningSkipApplied = true;
            }
            if (PlaybackSkipPolicy.ShouldAutoSkipEnding(
                position,
                duration,
                _currentPlaybackSkipOpeningMs,
                _currentPlaybackSkipEndingMs,
                HasNextEpisodeForCurrentPlayback(),
                _currentPlaybackIsLive,
                _currentPlaybackIsReplay,
                _currentPlaybackIsMusic,
                _paused,
                _autoNextPending || _currentPlaybackEndingSkipTriggered,
                DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                _lastPlaybackUserSeekMs))
            {
                TriggerPlaybackEndingSkip();
            }
        }
        catch
        {
        }
        finally
        {
            _playbackSkipCheckRunning = false;
        }
    }
    private async Task<(long PositionMs, long DurationMs)> QueryCurrentPlaybackStatusAsync()
    {
        if (_playerBackend == "mpv" && _mpvIpcPath.Length > 0)
        {
            var positionResponse = await SendMpvRequestAsync("[\"get_property\", \"time-pos\"]", 350);
            var durationResponse = await SendMpvRequestAsync("[\"get_property\", \"duration\"]", 350);
            // Each mpv reply falls back to the locally estimated value when it cannot be parsed,
            // so a timed-out request still yields a usable pair.
            return (
                ParseMpvMillisecondsResponse(positionResponse, CurrentPlaybackPositionMs(DateTimeOffset.Now.ToUnixTimeMilliseconds())),
                ParseMpvMillisecondsResponse(durationResponse, CurrentPlaybackDurationMs()));
        }
        return (CurrentPlaybackPositionMs(DateTimeOffset.Now.ToUnixTimeMilliseconds()), CurrentPlaybackDurationMs());
    }
    /// <summary>
    /// This re-bases the wall-clock estimate on a measured position. A zero or negative duration
    /// keeps the previously known duration.
    /// </summary>
    private void UpdatePlaybackProgressSnapshot(long positionMs, long durationMs)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        _playbackProgressBasePositionMs = Math.Max(0L, positionMs);
        if (durationMs > 0)
        {
            _playbackProgressDurationMs = durationMs;
        }
        _pendingPlaybackDurationMs = _playbackProgressDurationMs;
        _playbackProgressStartedAtMs = now;
    }
    private bool SeekPlaybackAbsoluteMs(long targetMs, bool announce)
    {
        var safeMs = Math.Max(0L, targetMs);
        var success = false;
        if (_playerBackend == "mpv")
        {
            // absolute+keyframes seeks to a nearby keyframe, so the landed position can differ
            // slightly from the target.
            success = SendMpvCommand("[\"seek\"," + FormatSeconds(safeMs) + ",\"absolute+keyframes\"]");
        }
        else if (_playerBackend == "vlc")
        {
            success = SendVlcCommand("seek " + FormatSeconds(safeMs));
        }
        else if (_playerBackend == "native" && !string.IsNullOrWhiteSpace(_nativeMediaAlias))
        {
            // MCI seeks take milliseconds directly, while the mpv and VLC commands take seconds.
            // The native device is told to play again because an MCI seek leaves it stopped.
            success = Mci("seek " + _nativeMediaAlias + " to " + safeMs);
            if (success && !_paused)
            {
                Mci("play " + _nativeMediaAlias);
            }
        }
        if (!success)
        {
            return false;
        }
        // The seek time is recorded for the ending-skip policy, and the control version is bumped
        // so any in-flight skip check discards its result.
        _lastPlaybackUserSeekMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        _musicSkipEndingHandled = false;
        Interlocked.Increment(ref _playbackControlVersion);
        UpdatePlaybackProgressSnapshot(safeMs, CurrentPlaybackDurationMs());
        if (announce)
        {
            SetPassiveStatus("已定位到 " + Math.Max(0L, safeMs / 1000).ToString() + " 秒。");
        }
        return true;
    }
    /// <summary>
    /// This is true only when the current episode is found and is not the last one.
    /// </summary>
    private bool HasNextEpisodeForCurrentPlayback()
    {
        var source = _playbackSource ?? _currentSource;
        if (source is null || source.Episodes.Count == 0)
        {
            return false;
        }
        var index = CurrentPlaybackEpisodeIndex(source);
        return index >= 0 && index + 1 < source.Episodes.Count;
    }
    private int CurrentPlaybackEpisodeIndex(SourceLine source)
    {
        // The episode is matched by reference or URL first. The stored index is the fallback only
        // when it is in range, and otherwise -1.
        var index = _playbackEpisodeIndex >= 0 ? _playbackEpisodeIndex : _selectedEpisodeIndex;
        if (_currentEpisode is not null)
        {
            for (var i = 0; i < source.Episodes.Count; i++)
            {
                if (ReferenceEquals(source.Episodes[i], _currentEpisode) || source.Episodes[i].Url == _currentEpisode.Url)
                {
                    return i;
                }
            }
        }
        return index >= 0 && index < source.Episodes.Count ? index : -1;
    }
    private void TriggerPlaybackEndingSkip()
    {
        var source = _playbackSource ?? _currentSource;
        if (source is null)
        {
            return;
        }
        var currentIndex = CurrentPlaybackEpisodeIndex(source);
        var nextIndex = currentIndex + 1;
        if (currentIndex < 0 || nextIndex >= source.Episodes.Count)
        {
            return;
        }
        // Both flags are set before starting the next episode, so later ticks do not trigger
        // again.
        _currentPlaybackEndingSkipTriggered = true;
        _autoNextPending = true;
        _ = AutoPlayNextEpisodeAsync(source, nextIndex);
    }
    /// <summary>
    /// This freezes the estimate at the current value, for example on pause, so that paused time is
    /// not counted.
    /// </summary>
    private void CapturePlaybackProgressSnapshot()
    {
        if (_playbackProgressStartedAtMs <= 0)
        {
            return;
        }
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        _playbackProgressBasePositionMs = CurrentPlaybackPositionMs(now);
        _playbackProgressStartedAtMs = now;
    }
    private void OffsetPlaybackProgress(long deltaMs)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // A relative offset is clamped to between 0 and one second before the end, just like the
        // estimate.
        var position = Math.Max(0L, CurrentPlaybackPositionMs(now) + deltaMs);
        var duration = CurrentPlaybackDurationMs();
        if (duration > 0)
        {
            position = Math.Min(position, Math.Max(0L, duration - 1000L));
        }
        _playbackProgressBasePositionMs = position;
        _playbackProgressStartedAtMs = now;
    }
    /// <summary>
    /// Invariant culture keeps the decimal point a dot for the player commands. 90500 ms becomes
    /// "90.5", and 1234 ms becomes "1.234".
    /// </summary>
    private static string FormatSeconds(long ms) => (Math.Max(0L, ms) / 1000d).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private bool ShouldSaveCurrentPlayHistory() => !LocalPlayback && ShouldSavePlayHistory(_currentPlaybackIsLive, _currentPlaybackIsReplay);
    private static bool ShouldSavePlayHistory(bool isLive, bool isReplay) => !isLive && !isReplay;
    private EpisodeDownloadRequest BuildDownloadRequest(Episode episode, int index)
    {
        // With no current source, the total is taken as 1.
        var totalEpisodes = _currentSource?.Episodes.Count ?? 1;
        var safeIndex = index < 0 ? 0 : index;
        return new EpisodeDownloadRequest(
            string.IsNullOrWhiteSpace(_currentVideoTitle) ? "好追下载" : _currentVideoTitle,
            string.IsNullOrWhiteSpace(episode.Name) ? "播放项" : episode.Name,
            episode.Url,
            safeIndex,
            totalEpisodes,
            DownloadRootForTask,
            DownloadPathPolicy.VideoFolder(_currentDetailUrl, episode.Url));
    }
    private static string BuildDownloadRecordKey(EpisodeDownloadRequest request)
    {
        // Fields are joined with newlines so that different splits of the title and URL hash
        // differently.
        var raw = $"{request.VideoTitle}\n{request.EpisodeTitle}\n{request.PlayUrl}\n{request.EpisodeIndex}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));
        // The hex digest is cut to 32 characters when it is longer.
        return "episode_" + (hash.Length <= 32 ? hash : hash[..32]);
    }
    private static EpisodeDownloadRecord CreateDownloadRecord(EpisodeDownloadRequest request, string key, string status, string message)
    {
        var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        return new EpisodeDownloadRecord(
            key,
            request.VideoTitle,
            request.EpisodeTitle,
            request.PlayUrl,
            "",
            "",
            "",
            status,
            message,
            "",
            0,
            0,
            0,
            0,
            status == "success" ? 100 : 0,
            request.EpisodeIndex,
            request.TotalEpisodes,
            now,
            now,
            0,
            status == "running");
    }
    private void SaveDownloadRecord(EpisodeDownloadRecord record)
    {
        _dataStore.MergeDownloadRecords(new[] { record with { UpdatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds() } });
    }

    #region Navigation

    private void GoBack()
    {
        // Back is handled per page, in priority order. Each branch returns after acting, and the
        // final fallback is the video page's mode stack.
        if (ReferenceEquals(CurrentMainPage, _haotingTab)
            && IsPersonalPlaylistPage())
        {
            NextMusicSearchRequest();
            ReturnFromPersonalPlaylist();
            return;
        }

        if (ReferenceEquals(CurrentMainPage, _haotingTab)
            && _selectedMusicSource == "local")
        {
            _localMusicBrowser?.BackAsync();
            return;
        }

        if (ReferenceEquals(CurrentMainPage, _haozhuiTab)
            && _selectedVideoSearchSource == "local")
        {
            _localVideoBrowser?.BackAsync();
            return;
        }

        if (ReferenceEquals(CurrentMainPage, _readTab))
        {
            if (_novelReader?.CanGoBack == true)
            {
                _novelReader.GoBack();
                return;
            }
            FocusTabsForReader();
            return;
        }
        if (ReferenceEquals(CurrentMainPage, _haokanTab))
        {
            if (GoBackHaokan())
            {
                return;
            }
            FocusTabsForReader();
            return;
        }
        if (ReferenceEquals(CurrentMainPage, _haotingTab))
        {
            NextMusicSearchRequest();
            if (_musicSearchTypeCombo.ContainsFocus)
            {
                _musicSourceCombo.Focus();
                return;
            }
            if (_musicSourceCombo.ContainsFocus)
            {
                FocusTabsForReader();
                return;
            }
            if (IsMainNavigationFocused())
            {
                FocusTabsForReader();
                return;
            }
            // Back returns to the music history dialog only once, and only under the same login.
            // Setting the generation to -1 consumes it.
            if (_musicPageBackStack.Count == 0
                && _musicHistoryReturnGeneration == Volatile.Read(ref _accountLoginGeneration))
            {
                _musicHistoryReturnGeneration = -1;
                ShowPlayHistoryDialog(PlayHistoryCategory.Music);
                return;
            }
            if (_favoriteReturnAlbum is not null && ReferenceEquals(_currentMusicAlbum, _favoriteReturnAlbum))
            {
                _favoriteReturnAlbum = null;
                SelectMainPage(_mineTab);
                ShowPersonalPlaylistsAsync();
                return;
            }
            if (RestorePreviousMusicPageState())
            {
                return;
            }
            _musicSearchBox.Focus();
            return;
        }
        if (ReferenceEquals(CurrentMainPage, _toolsTab) || ReferenceEquals(CurrentMainPage, _mineTab))
        {
            FocusTabsForReader();
            return;
        }

        // Pending video searches are invalidated before the list changes, so late results do not
        // overwrite it.
        NextVideoSearchRequest();
        CancelResourceSearch();
        if (_mode == PageMode.HongguoCatalog)
        {
            _hongguoCatalogReady = false;
            _mode = PageMode.Home;
            FillList(VideoTabTitle, Array.Empty<string>());
            _hongguoCatalogButton.Focus();
            return;
        }
        if (ReturnToVideoFavorites())
        {
            return;
        }
        if (RestoreHongguoCatalogParent())
        {
            return;
        }

        if (_mode == PageMode.Episodes)
        {
            // With one source and known results, the source list is skipped. The results index
            // shifts by 1 after page 1, where the list has an extra leading row.
            if (_sources.Count == 1 && _results.Count > 0)
            {
                _mode = PageMode.Results;
                RefreshVideoSearchResultList();
                RestoreMainListSelection(_selectedResultIndex + (_videoSearchPage > 1 ? 1 : 0));
            }
            else
            {
                _mode = PageMode.Sources;
                // This reads Episodes[0], which relies on every source here having at least one
                // episode, as the filter in StartPlaybackForSmokeTestAsync ensures.
                FillList("选择线路", _sources.Select(s => s.Episodes.Count <= 1 ? $"{s.Name}，{s.Episodes[0].Name}" : $"{s.Name}，{s.Episodes.Count} 集"));
                RestoreMainListSelection(_selectedSourceIndex);
            }
        }
        else if (_mode == PageMode.Sources)
        {
            _mode = PageMode.Results;
            RefreshVideoSearchResultList();
            RestoreMainListSelection(_selectedResultIndex + (_videoSearchPage > 1 ? 1 : 0));
        }
        else
        {
            _mode = PageMode.Home;
            FillList(VideoTabTitle, Array.Empty<string>());
            FocusTabsForReader();
        }
    }

    #endregion
}
