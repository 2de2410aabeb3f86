/*
 * Recovers from video-on-demand and live playback that stalls or whose player process exits. For
 * on-demand video it tries, in order, a limited restart of the same source at the last position,
 * then the next source line that has an untried episode with the same name, then (after a process
 * exit) a server transcode, and otherwise leaves playback. For live channels it marks the failed
 * line as bad with a cooldown and picks another line, either by the client's ranking or in
 * circular order, with at most one retry round. Player state is read from mpv through JSON
 * property queries over its IPC path. Pending flags, tried-key sets and generation counters are
 * shared between these paths, and they are re-checked after each delay so that a superseded
 * request is dropped.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{

    /// <summary>
    /// Runs when on-demand playback stalls. Local files, live, replay and music-return playback, a
    /// pending switch or a manual stop are never recovered here. The restart is limited to one
    /// attempt (maxRestarts 1), and because ongoingStall is false it also needs
    /// ShouldRecoverVodUnexpectedExit to agree. Returns true only when a restart or a source switch
    /// was started; -1 is passed as the exit code, which only appears in the log.
    /// </summary>
    private async Task<bool> HandleVodPlaybackStalledAsync(string reason)
    {
        if (LocalPlayback)
        {
            StopCurrentPlayback(false);
            Announce("本地文件无法继续播放，请检查文件是否损坏或格式是否受支持。");
            return false;
        }

        if (_currentPlaybackIsLive ||
            _currentPlaybackIsReplay ||
            CurrentPlaybackReturnsToMusic() ||
            _vodAutoSwitchPending ||
            _manualStop)
        {
            return false;
        }

        // Drops the cached resolve of the current episode URL, so that whichever recovery runs
        // next resolves the media again.
        InvalidateCurrentVodResolve();
        if (await TryRestartCurrentVodPlaybackAsync(-1, reason, 1, false)
            .ConfigureAwait(true))
        {
            return true;
        }

        if (await SwitchToNextVodSourceAsync(reason).ConfigureAwait(true))
        {
            return true;
        }

        // Both the restart and the switch were refused, so the failure is logged with a sanitized
        // URL, playback is stopped and the view leaves playback.
        LogDiagnostic("vod_playback_stalled",
            "reason=" + reason + ", media=" + SanitizeLogUrl(_currentPlaybackMediaUrl));
        StopCurrentPlayback(false);
        ReturnAfterPlaybackExit("解析失败");
        return false;
    }

    /// <summary>
    /// Searches the other source lines in circular order after the current one for an episode with
    /// the failed episode's name that has not been tried yet. For example, with 4 lines and the
    /// current line at index 2, offsets 1 to 4 visit 3, 0, 1, 2, and 2 is skipped as the current
    /// line. Returns true once a candidate has been handed to StartVodSourceSwitchCandidateAsync.
    /// </summary>
    private async Task<bool> SwitchToNextVodSourceAsync(
        string reason, long? measuredPositionMs = null)
    {
        if (_vodAutoSwitchPending ||
            _currentEpisode == null)
        {
            return false;
        }

        Episode failedEpisode = _currentEpisode;
        // Indexes below refer to this filtered list, which the candidate start stores back into
        // _sources so that _selectedSourceIndex matches it.
        var sources = _sources
            .Where(source => source.Episodes.Count > 0)
            .ToList();
        // The line actually playing takes precedence over the line selected in the list.
        var currentSource = _playbackSource ?? _currentSource;
        // When the current line is missing from the filtered list (for example because it has no
        // episodes), there is no position to rotate from, so the method returns without setting
        // the pending flag.
        if (currentSource == null ||
            sources.All(source => !ReferenceEquals(source, currentSource)))
        {
            return false;
        }
        InvalidateCurrentVodResolve();
        // Set before any await so that a concurrent stall or exit handler sees the pending switch
        // and backs off.
        _vodAutoSwitchPending = true;
        int currentSourceIndex = currentSource == null
            ? -1
            : FindSourceLineIndex(sources, currentSource);
        int failedEpisodeIndex = currentSource == null
            ? -1
            : FindEpisodeIndex(
                currentSource.Episodes,
                failedEpisode.Url,
                failedEpisode.Name);
        // When the URL and name match fails, the playback or selection index is used, but only to
        // build the tried key.
        if (failedEpisodeIndex < 0)
        {
            failedEpisodeIndex = _playbackEpisodeIndex >= 0
                ? _playbackEpisodeIndex
                : _selectedEpisodeIndex;
        }
        // Marking the failed pair first means later switches in this round never come back to it;
        // keys persist until ResetVodAutoSwitchRound.
        if (currentSource != null)
        {
            MarkVodSourceSwitchTried(
                currentSource, failedEpisode, failedEpisodeIndex);
        }

        // A position measured by the caller wins; otherwise the current position is estimated from
        // the clock.
        long resumePositionMs = measuredPositionMs
            ?? CurrentPlaybackPositionMs(
                DateTimeOffset.Now.ToUnixTimeMilliseconds());
        long resumeDurationMs = CurrentPlaybackDurationMs();
        for (int offset = 1; offset <= sources.Count; offset++)
        {
            int sourceIndex = currentSourceIndex >= 0
                ? (currentSourceIndex + offset) % sources.Count
                : offset - 1;
            if (sourceIndex < 0 || sourceIndex >= sources.Count)
            {
                continue;
            }

            var source = sources[sourceIndex];
            // Skips the current line itself and any other line whose name equals it ignoring case.
            if (currentSource == null ||
                (!ReferenceEquals(source, currentSource) &&
                 !source.Name.Equals(
                     currentSource.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Takes the first index among the episodes matching the failed episode's name that
                // has not been tried; the FirstOrDefault overload yields -1 when there is none.
                int episodeIndex = MatchingPlayableEpisodeIndexes(
                        source.Episodes,
                        failedEpisode.Name)
                    .FirstOrDefault(index =>
                        !VodSourceSwitchTried(
                            source, source.Episodes[index], index), -1);
                if (episodeIndex < 0 || episodeIndex >= source.Episodes.Count)
                {
                    continue;
                }

                Episode episode = source.Episodes[episodeIndex];
                if (string.IsNullOrWhiteSpace(episode.Url) ||
                    VodSourceSwitchTried(source, episode, episodeIndex))
                {
                    continue;
                }

                await StartVodSourceSwitchCandidateAsync(
                    reason,
                    sources,
                    sourceIndex,
                    episodeIndex,
                    episode,
                    source,
                    resumePositionMs,
                    resumeDurationMs).ConfigureAwait(true);
                return true;
            }
        }

        // No line had a usable candidate, so the flag is cleared to let later recovery run; the
        // tried keys are kept.
        _vodAutoSwitchPending = false;
        return false;
    }

    /// <summary>
    /// Stops the failed player, points every selection and playback field at the new line and
    /// episode, and redraws the episode list. It then starts a new playback request, waits 200 ms
    /// and gives up if the app is closing, was stopped manually or paused, or if either generation
    /// counter moved because a newer request began. Otherwise playback starts on the thread pool at
    /// the saved resume position.
    /// </summary>
    private async Task StartVodSourceSwitchCandidateAsync(
        string reason,
        List<SourceLine> sources,
        int sourceIndex,
        int episodeIndex,
        Episode episode,
        SourceLine source,
        long resumePositionMs,
        long resumeDurationMs)
    {
        _vodAutoSwitchPending = true;
        LogDiagnostic("vod_auto_source_switch",
            "reason=" + reason +
            ", toIndex=" + sourceIndex +
            ", resumeMs=" + Math.Max(0, resumePositionMs) +
            ", source=" + SanitizeLogText(source.Name) +
            ", episode=" + SanitizeLogText(episode.Name) +
            ", failedMedia=" + SanitizeLogUrl(_currentPlaybackMediaUrl));
        // Stops playback before the fields are overwritten, so the stop acts on the failed
        // episode's state.
        StopCurrentPlayback(false, false);
        _sources = sources;
        _selectedSourceIndex = sourceIndex;
        _currentSource = source;
        _selectedEpisodeIndex = episodeIndex;
        _currentEpisode = episode;
        _playbackSource = source;
        _playbackEpisodeIndex = episodeIndex;
        _mode = PageMode.Episodes;
        FillList(
            source.Name + " 的剧集",
            CurrentEpisodeNamesForDisplay(),
            focusList: false);
        RestoreEpisodeListSelection(episodeIndex);
        // Both generations are captured after BeginPlaybackRequest; any later request changes one
        // of them, and the check after the delay drops this switch.
        int requestGeneration = BeginPlaybackRequest();
        int generation = _transcodeRequestGeneration;
        await Task.Delay(200).ConfigureAwait(true);
        if (_appClosing ||
            _manualStop ||
            _paused ||
            generation != _transcodeRequestGeneration ||
            requestGeneration != _playbackRequestGeneration)
        {
            return;
        }

        _ = Task.Run(() => PlayWorkerAsync(
            episode,
            source,
            episodeIndex,
            requestGeneration,
            resumePositionMs,
            resumeDurationMs));
    }

    /// <summary>
    /// Forgets every tried source and episode pair, so a new round may revisit all lines.
    /// </summary>
    private void ResetVodAutoSwitchRound()
    {
        _vodAutoSwitchTriedKeys.Clear();
    }

    /// <summary>
    /// Records a source and episode pair so that VodSourceSwitchTried and the candidate search skip
    /// it for the rest of the round.
    /// </summary>
    private void MarkVodSourceSwitchTried(
        SourceLine source, Episode episode, int episodeIndex)
    {
        string key = VodSourceSwitchKey(source, episode, episodeIndex);
        if (key.Length > 0)
        {
            _vodAutoSwitchTriedKeys.Add(key);
        }
    }

    private bool VodSourceSwitchTried(
        SourceLine source, Episode episode, int episodeIndex)
    {
        string key = VodSourceSwitchKey(source, episode, episodeIndex);
        return key.Length > 0 && _vodAutoSwitchTriedKeys.Contains(key);
    }

    /// <summary>
    /// Builds a newline-joined key of the trimmed source name, the episode index and an identity:
    /// the URL, else the name, else the index. For example, source "A", URL "u1" and index 3 give
    /// "A\n3\nu1", and with an empty URL and name they give "A\n3\n3".
    /// </summary>
    private static string VodSourceSwitchKey(
        SourceLine source, Episode episode, int episodeIndex)
    {
        string sourceName = (source.Name ?? "").Trim();
        string url = (episode.Url ?? "").Trim();
        string name = (episode.Name ?? "").Trim();
        string identity = url.Length > 0
            ? url
            : name.Length > 0
                ? name
                : episodeIndex.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
        if (sourceName.Length == 0 && identity.Length == 0)
        {
            return "";
        }

        return sourceName + "\n" +
               episodeIndex.ToString(
                   System.Globalization.CultureInfo.InvariantCulture) +
               "\n" + identity;
    }

    /// <summary>
    /// Prefers mpv's paused-for-cache flag. When mpv gives no boolean for it, falls back to
    /// cache-buffering-state as a percentage, counting as buffering only strictly between 0 and
    /// 100: 42 gives true, while 0, 100 or no value give false.
    /// </summary>
    private async Task<bool> IsMpvBufferingAsync(
        string mpvIpcPath, CancellationToken cancellationToken)
    {
        bool? nativeBuffering = await QueryMpvBoolPropertyAsync(
                mpvIpcPath, "paused-for-cache", cancellationToken)
            .ConfigureAwait(false);
        if (nativeBuffering.HasValue)
        {
            return nativeBuffering.Value;
        }
        double? legacy = await QueryMpvNumberPropertyAsync(
                mpvIpcPath, "cache-buffering-state", cancellationToken)
            .ConfigureAwait(false);
        return legacy.HasValue && legacy.Value > 0 && legacy.Value < 100;
    }

    /// <summary>
    /// Reads seven mpv properties one after another. A timeout, IO or JSON error, or a cancellation
    /// not caused by the token, stops the remaining queries, and the progress is built from what
    /// was read so far; unread values stay null and ended stays false. Cancellation through the
    /// token is rethrown to the caller.
    /// </summary>
    internal static async Task<PlaybackNetworkPolicy.Progress>
        ReadVodPlaybackProgressAsync(
            string mpvIpcPath,
            CancellationToken token)
    {
        double? position = null;
        double? buffered = null;
        double? duration = null;
        bool? paused = null;
        bool? videoReady = null;
        bool? buffering = null;
        bool ended = false;
        try
        {
            position = await QueryMpvNumberPropertyAsync(
                    mpvIpcPath, "time-pos", token)
                .ConfigureAwait(false);
            duration = await QueryMpvNumberPropertyAsync(
                    mpvIpcPath, "duration", token)
                .ConfigureAwait(false);
            buffered = await QueryMpvNumberPropertyAsync(
                    mpvIpcPath, "demuxer-cache-time", token)
                .ConfigureAwait(false);
            // The pause state is read from the property named by ShortcutPause.
            paused = await QueryMpvBoolPropertyAsync(
                    mpvIpcPath, ShortcutPause, token)
                .ConfigureAwait(false);
            videoReady = await QueryMpvBoolPropertyAsync(
                    mpvIpcPath, "vo-configured", token)
                .ConfigureAwait(false);
            buffering = await QueryMpvBoolPropertyAsync(
                    mpvIpcPath, "paused-for-cache", token)
                .ConfigureAwait(false);
            // Both false and no answer for eof-reached count as not ended.
            ended = await QueryMpvBoolPropertyAsync(
                        mpvIpcPath, "eof-reached", token)
                    .ConfigureAwait(false)
                == true;
        }
        catch (OperationCanceledException)
        when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or TimeoutException or
            IOException or JsonException)
        {
        }
        return new PlaybackNetworkPolicy.Progress(
            position, buffered, paused, videoReady, buffering, duration,
            ended);
    }

    /// <summary>
    /// Returns a value only for a JSON number that converts to a finite double; strings, null, a
    /// missing reply or NaN and infinity give null.
    /// </summary>
    internal static async Task<double?> QueryMpvNumberPropertyAsync(
        string mpvIpcPath,
        string property,
        CancellationToken cancellationToken)
    {
        JsonElement? value = await QueryMpvPropertyAsync(
            mpvIpcPath, property, cancellationToken).ConfigureAwait(false);
        if (value is JsonElement element &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetDouble(out double number) &&
            double.IsFinite(number))
        {
            return number;
        }
        return null;
    }

    /// <summary>
    /// Maps only JSON true and false; any other kind or a missing reply gives null, so callers can
    /// tell an unknown state from false.
    /// </summary>
    internal static async Task<bool?> QueryMpvBoolPropertyAsync(
        string mpvIpcPath,
        string property,
        CancellationToken cancellationToken)
    {
        JsonElement? value = await QueryMpvPropertyAsync(
            mpvIpcPath, property, cancellationToken).ConfigureAwait(false);
        return value?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Moves a live channel to another line after a failure. If a line selection is still pending,
    /// it first polls every 100 ms and gives up if anything it snapshotted changes. It then marks
    /// the current line as bad, records a quality failure once, and picks the next line. When none
    /// is left, manual selection or a single line earns one retry round. _lastLiveSwitchOutcome
    /// keeps a short text describing how the call ended.
    /// </summary>
    private async Task<bool> SwitchToNextLiveLineAsync(
        string reason,
        bool keepOnExhaustion = false)
    {
        if (_liveSelectionPendingGeneration != 0)
        {
            Episode? selectedEpisode = _currentEpisode;
            var selectedChannel = _currentLiveChannel;
            int selectedLine = _currentLiveLineIndex;
            // Read with Volatile.Read, so each poll sees the latest login generation.
            int accountGeneration = Volatile.Read(ref _accountLoginGeneration);
            long control = _playbackControlVersion;
            do
            {
                await Task.Delay(100).ConfigureAwait(true);
                if (_appClosing ||
                    _manualStop ||
                    _paused ||
                    !_currentPlaybackIsLive ||
                    accountGeneration != Volatile.Read(ref _accountLoginGeneration) ||
                    control != _playbackControlVersion ||
                    selectedLine != _currentLiveLineIndex ||
                    !ReferenceEquals(selectedEpisode, _currentEpisode) ||
                    !ReferenceEquals(selectedChannel, _currentLiveChannel))
                {
                    return false;
                }
            } while (_liveSelectionPendingGeneration != 0);
        }

        if (!_currentPlaybackIsLive ||
            _currentLiveChannel == null ||
            _liveAutoSwitchPending)
        {
            _lastLiveSwitchOutcome =
                "blocked:live=" + _currentPlaybackIsLive +
                ",channel=" + (_currentLiveChannel != null) +
                ",pending=" + _liveAutoSwitchPending;
            return false;
        }
        // The stored line list for the current playback is preferred; otherwise the channel's own
        // lines are copied.
        var lines = _currentLiveLines.Count > 0
            ? _currentLiveLines
            : _currentLiveChannel.Lines.ToList();
        if (lines.Count == 0)
        {
            _lastLiveSwitchOutcome = "no-lines";
            // With keepOnExhaustion the caller keeps the current playback; otherwise it is stopped
            // and the view leaves playback.
            if (!keepOnExhaustion)
            {
                StopCurrentPlayback(false);
                ReturnAfterPlaybackExit(reason + "，没有更多线路");
            }
            return false;
        }

        // Expired cooldown entries are dropped before the current line is marked.
        TrimLiveLineBadCache();
        int current = _currentLiveLineIndex;
        // When the line index is unknown, the line is found by comparing its PlaybackKey with the
        // current URL and headers as a tuple, element by element.
        if (current < 0 && !string.IsNullOrWhiteSpace(_currentPlaybackMediaUrl))
        {
            current = lines.FindIndex(line =>
                line.PlaybackKey == (
                    _currentPlaybackMediaUrl,
                    _currentPlaybackHeaders));
        }
        if (current >= 0 && current < lines.Count)
        {
            MarkLiveLineAsBad(lines[current]);
        }
        // The flag limits this to one failure report, with a failure result and 0 as the last
        // argument, until the flag is cleared.
        if (!_liveQualityFailureRecorded && _liveQualityLine != null)
        {
            _liveQualityFailureRecorded = true;
            _onlineTvClient.RecordQuality(
                _liveQualityLine,
                _liveQualityOwner,
                _liveQualityNetwork,
                _liveQualityKey,
                false,
                0);
        }

        int next = FindNextLiveLineIndex(lines, current);
        bool sameLineRetry = false;
        // For example, with manual selection and all 3 lines tried, next is -1 and the retry count
        // is 0. The count becomes 1, the tried set is cleared and the first line with a URL is
        // chosen. The next exhaustion finds the count at 1 and ends. Automatic selection with
        // several lines gets no retry round.
        if (next < 0)
        {
            if (!_liveAutomaticSelection || lines.Count == 1)
            {
                if (_liveAutoSwitchRoundRetryCount < 1)
                {
                    _liveAutoSwitchRoundRetryCount++;
                    _liveAutoSwitchTriedUrls.Clear();
                    next = FindPreferredLiveRetryLineIndex(lines);
                    sameLineRetry = next >= 0;
                }
            }
        }
        if (next < 0)
        {
            _lastLiveSwitchOutcome =
                "exhausted:lines=" + lines.Count +
                ",tried=" + _liveAutoSwitchTriedUrls.Count +
                ",retry=" + _liveAutoSwitchRoundRetryCount;
            if (!keepOnExhaustion)
            {
                StopCurrentPlayback(false);
                ReturnAfterPlaybackExit(reason + "，没有更多线路");
            }
            return false;
        }

        // Blocks re-entry through the check above while this switch is in flight.
        _liveAutoSwitchPending = true;
        _lastLiveSwitchOutcome = (sameLineRetry ? "retrying:" : "switching:") + next;
        ShowPlaybackRecoveryInformation(reason +
            (sameLineRetry
                ? "，正在重新连接线路"
                : "，正在切换到线路") + (next + 1) + "。");
        // A retry waits 1.5 s first and is abandoned if live playback ended, was stopped manually
        // or paused, or if the generation or control version changed; the pending flag is then
        // cleared here.
        if (sameLineRetry)
        {
            int accountGeneration = _transcodeRequestGeneration;
            long control = _playbackControlVersion;
            await Task.Delay(1500).ConfigureAwait(true);
            if (!_currentPlaybackIsLive ||
                _manualStop ||
                accountGeneration != _transcodeRequestGeneration ||
                control != _playbackControlVersion ||
                _paused)
            {
                _liveAutoSwitchPending = false;
                _lastLiveSwitchOutcome = "retry-cancelled";
                return false;
            }
        }
        await StartLivePlaybackLineAsync(lines[next], next, true);
        _lastLiveSwitchOutcome = "started:" + next;
        return true;
    }

    /// <summary>
    /// Returns the first line with a non-blank URL, or -1 when there is none.
    /// </summary>
    private static int FindPreferredLiveRetryLineIndex(
        IReadOnlyList<LiveLine> lines)
    {
        for (int index = 0; index < lines.Count; index++)
        {
            if (!string.IsNullOrWhiteSpace(lines[index].Url))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 for zero or one line. With automatic selection, the untried lines are ranked by
    /// the client and the top one is mapped back to its index by PlaybackKey, without regard to
    /// cooldown. Otherwise it scans in a circle from current+1, skipping blank and tried lines, and
    /// returns the first line not in cooldown, else the first line in cooldown. For example, with 4
    /// lines and current 1, the order is 2, 3, 0, 1: if 2 is cooling and 3 is not, it returns 3.
    /// </summary>
    private int FindNextLiveLineIndex(IReadOnlyList<LiveLine> lines, int current)
    {
        if (lines.Count <= 1)
        {
            return -1;
        }

        if (_liveAutomaticSelection)
        {
            var nextLine = _onlineTvClient.RankLines(
                    lines.Where(line => !_liveAutoSwitchTriedUrls.Contains(line.PlaybackKey)))
                .FirstOrDefault();
            if (nextLine == null)
            {
                return -1;
            }
            for (int index = 0; index < lines.Count; index++)
            {
                if (lines[index].PlaybackKey == nextLine.PlaybackKey)
                {
                    return index;
                }
            }
            return -1;
        }

        // An out-of-range current index becomes -1, so the scan starts at index 0.
        int safeCurrent = current >= 0 && current < lines.Count ? current : -1;
        int bad = -1;
        for (int offset = 1; offset <= lines.Count; offset++)
        {
            int index = (safeCurrent + offset + lines.Count) % lines.Count;
            if (string.IsNullOrWhiteSpace(lines[index].Url))
            {
                continue;
            }
            if (_liveAutoSwitchTriedUrls.Contains(lines[index].PlaybackKey))
            {
                continue;
            }

            if (!IsLiveLineInBadCooldown(lines[index]))
            {
                return index;
            }

            if (bad < 0)
            {
                bad = index;
            }
        }

        return bad;
    }

    /// <summary>
    /// Lines with an empty URL are not tracked. Otherwise the line is added to this round's tried
    /// set and kept in cooldown until now plus VodResolveCacheTtlMs.
    /// </summary>
    private void MarkLiveLineAsBad(LiveLine line)
    {
        var key = line.PlaybackKey;
        if (key.Url.Length == 0)
        {
            return;
        }

        long expiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + VodResolveCacheTtlMs;
        _liveAutoSwitchTriedUrls.Add(key);
        _liveLineBadUntilMs[key] = expiresAtMs;
    }

    /// <summary>
    /// Expired entries are removed here when they are looked up, so the map does not keep stale
    /// cooldowns for lines that are checked again.
    /// </summary>
    private bool IsLiveLineInBadCooldown(LiveLine line)
    {
        var key = line.PlaybackKey;
        if (key.Url.Length == 0)
        {
            return false;
        }

        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!_liveLineBadUntilMs.TryGetValue(key, out long expiresAtMs))
        {
            return false;
        }

        if (expiresAtMs > nowMs)
        {
            return true;
        }

        _liveLineBadUntilMs.Remove(key);
        return false;
    }

    /// <summary>
    /// Starts a fresh live round by clearing the tried set and the retry count; cooldowns are kept.
    /// </summary>
    private void ResetLiveAutoSwitchRound()
    {
        _liveAutoSwitchTriedUrls.Clear();
        _liveAutoSwitchRoundRetryCount = 0;
    }

    private void TrimLiveLineBadCache()
    {
        if (_liveLineBadUntilMs.Count == 0)
        {
            return;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // ToList materializes the expired keys first, so the dictionary is not changed while it is
        // being enumerated.
        foreach (var item in _liveLineBadUntilMs
                     .Where(item => item.Value <= now)
                     .Select(item => item.Key)
                     .ToList())
        {
            _liveLineBadUntilMs.Remove(item);
        }
    }

    /// <summary>
    /// Handles a player exit only for the current process. Watchers and IPC state are torn down
    /// first. The cases are then checked in order: an exit already marked finished, a manual stop,
    /// live playback (switch line), a replay that failed or ran under 1 s (restart replay), a clean
    /// mpv or vlc exit (recover if premature, else finish), any other on-demand exit (recover), and
    /// otherwise closing the player.
    /// </summary>
    private void OnProcessExited(Process process, int exitCode)
    {
        if (!ReferenceEquals(process, _playerProcess))
        {
            return;
        }

        CancelPlaybackProgressWatch();
        CancelLiveFrameWatch();
        _playerProcess = null;
        // The backend and the on-demand flag are captured before the fields are cleared, because
        // the later decisions depend on them.
        string backend = _playerBackend;
        bool unexpectedVodExit = !_currentPlaybackIsLive &&
                                 !_currentPlaybackIsReplay &&
                                 !CurrentPlaybackReturnsToMusic() &&
                                 _currentEpisode != null;
        _playerBackend = "";
        _mpvIpcPath = "";
        _vlcProgress?.Close();
        _vlcProgress = null;
        _vlcCommandWriter = null;
        // This process was already marked finished, so its exit is expected; the marker is only
        // cleared.
        if (ReferenceEquals(process, _finishedPlayerProcess))
        {
            _finishedPlayerProcess = null;
            return;
        }

        if (_manualStop)
        {
            _manualStop = false;
            return;
        }

        if (_currentPlaybackIsLive)
        {
            _ = SwitchToNextLiveLineAsync("当前直播线路播放中断");
            return;
        }
        if (_currentPlaybackIsReplay &&
            (exitCode != 0 || _lastMeasuredPlaybackPositionMs < 1000))
        {
            if (TryRestartReplayPlayback())
            {
                return;
            }
        }

        // An exit code of 0 from mpv or vlc is treated as a normal end unless
        // ShouldRecoverVodUnexpectedExit judges it premature.
        if ((backend == "mpv" || backend == "vlc") && exitCode == 0)
        {
            if (unexpectedVodExit && !LocalPlayback &&
                ShouldRecoverVodUnexpectedExit())
            {
                _ = HandleVodProcessExitedAsync(
                    exitCode, "当前线路播放过早退出");
                return;
            }
            HandlePlaybackFinished();
            return;
        }

        if (!_currentPlaybackIsLive &&
            !_currentPlaybackIsReplay &&
            !CurrentPlaybackReturnsToMusic() &&
            _currentEpisode != null)
        {
            _ = HandleVodProcessExitedAsync(
                exitCode, "当前线路播放异常退出");
            return;
        }

        ClosePlayerForm();
        ReturnAfterPlaybackExit("播放器已退出");
    }

    /// <summary>
    /// Resets the healthy-position markers to -1 and stamps the start time used by the 45 s window.
    /// The restart counter resets only when the key differs ignoring case, so repeated restarts of
    /// the same episode add up toward the limit in TryRestartCurrentVodPlaybackAsync.
    /// </summary>
    private void TrackVodPlaybackStart(
        SourceLine source, Episode episode, int episodeIndex)
    {
        _healthyPlaybackStartPositionMs =
            _healthyPlaybackLastPositionMs = -1;
        string key = VodSourceSwitchKey(source, episode, episodeIndex);
        if (!_vodUnexpectedExitRestartKey.Equals(
            key, StringComparison.OrdinalIgnoreCase))
        {
            _vodUnexpectedExitRestartKey = key;
            _vodUnexpectedExitRestartCount = 0;
        }

        _vodPlaybackStartedAtMs =
            DateTimeOffset.Now.ToUnixTimeMilliseconds();
    }

    private void ResetVodUnexpectedExitRecovery()
    {
        _vodPlaybackStartedAtMs = 0;
        _vodUnexpectedExitRestartKey = "";
        _vodUnexpectedExitRestartCount = 0;
    }

    /// <summary>
    /// With a known duration, the decision goes to PlaybackNetworkPolicy, using the last measured
    /// position or, failing that, an estimate. Without a duration, a user seek in the last 30 s
    /// counts as premature; otherwise the player must have run for more than 0 and at most 45 s.
    /// For example, a start 20 s ago gives true, 60 s ago gives false, and a start time of 0 gives
    /// false.
    /// </summary>
    private bool ShouldRecoverVodUnexpectedExit()
    {
        if (_currentPlaybackIsLive ||
            _currentPlaybackIsReplay ||
            CurrentPlaybackReturnsToMusic() ||
            _autoNextPending ||
            _currentPlaybackEndingSkipTriggered ||
            _currentEpisode == null)
        {
            return false;
        }

        long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        long durationMs = CurrentPlaybackDurationMs();
        if (durationMs > 0)
        {
            long lastPosition = _lastMeasuredPlaybackPositionMs > 0
                ? _lastMeasuredPlaybackPositionMs
                : CurrentPlaybackPositionMs(now);
            return PlaybackNetworkPolicy.EndedBeforeExpectedFinish(
                durationMs, lastPosition);
        }
        if (_lastPlaybackUserSeekMs > 0 &&
            now - _lastPlaybackUserSeekMs <= 30_000)
        {
            return true;
        }
        long aliveMs = _vodPlaybackStartedAtMs > 0
            ? now - _vodPlaybackStartedAtMs
            : 0;
        if (aliveMs <= 0 || aliveMs > 45_000)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The media URL, episode, source and index are captured first, because a restart or switch
    /// attempt rewrites those fields. Recovery then tries a same-source restart (default limit 3),
    /// a source switch, and a server transcode, and otherwise closes the player.
    /// </summary>
    private async Task HandleVodProcessExitedAsync(
        int exitCode, string reason = "当前线路播放异常退出")
    {
        if (LocalPlayback)
        {
            StopCurrentPlayback(false);
            Announce("本地文件无法播放，请检查文件或格式。");
            return;
        }

        string mediaUrl = _currentPlaybackMediaUrl;
        var failedEpisode = _currentEpisode;
        var failedSource = _playbackSource;
        int failedEpisodeIndex = _playbackEpisodeIndex >= 0
            ? _playbackEpisodeIndex
            : _selectedEpisodeIndex;
        if (await TryRestartCurrentVodPlaybackAsync(
                exitCode, reason).ConfigureAwait(true))
        {
            return;
        }

        if (await SwitchToNextVodSourceAsync(reason)
            .ConfigureAwait(true))
        {
            return;
        }
        // A stream that is already a server transcode URL is not sent for transcoding again.
        bool canTranscode = failedEpisode != null &&
                            failedSource != null &&
                            !string.IsNullOrWhiteSpace(mediaUrl) &&
                            !IsServerTranscodeUrl(mediaUrl);
        if (canTranscode && await TryStartServerTranscodeAsync(
                failedEpisode!,
                failedSource!,
                failedEpisodeIndex,
                mediaUrl,
                "播放器异常退出，退出码 " + exitCode).ConfigureAwait(true))
        {
            return;
        }

        ClosePlayerForm();
        ReturnAfterPlaybackExit("解析失败");
    }

    /// <summary>
    /// Does nothing for non-on-demand playback, a missing episode or an official video play URL;
    /// otherwise it drops the cached resolve of the episode URL so the next start resolves it
    /// again.
    /// </summary>
    private void InvalidateCurrentVodResolve()
    {
        if (_currentPlaybackIsLive ||
            _currentPlaybackIsReplay ||
            CurrentPlaybackReturnsToMusic() ||
            _currentEpisode == null ||
            HHKanClient.IsOfficialVideoPlayUrl(_currentEpisode.Url))
        {
            return;
        }

        InvalidateVodResolve(_currentEpisode.Url);
    }

    /// <summary>
    /// Restarts the current episode on the same source at the last position. It refuses a local
    /// source, missing state, or, unless ongoingStall is set, an exit that
    /// ShouldRecoverVodUnexpectedExit does not judge premature. Each accepted attempt raises
    /// _vodUnexpectedExitRestartCount, which is compared with maxRestarts.
    /// </summary>
    private async Task<bool> TryRestartCurrentVodPlaybackAsync(
        int exitCode, string reason, int maxRestarts = 3,
        bool ongoingStall = false)
    {
        var source = _playbackSource ?? _currentSource;
        Episode? episode = _currentEpisode;
        if (source?.SourceId == "local" ||
            source == null ||
            episode == null ||
            (!ongoingStall && !ShouldRecoverVodUnexpectedExit()))
        {
            return false;
        }

        InvalidateCurrentVodResolve();
        if (_vodUnexpectedExitRestartCount >= maxRestarts)
        {
            LogDiagnostic("vod_same_source_restart_skipped",
                "reason=limit, exitCode=" + exitCode +
                ", count=" + _vodUnexpectedExitRestartCount +
                ", source=" + SanitizeLogText(source.Name) +
                ", episode=" + SanitizeLogText(episode.Name));
            return false;
        }

        int episodeIndex = _playbackEpisodeIndex >= 0
            ? _playbackEpisodeIndex
            : _selectedEpisodeIndex;
        // The episode is located again by URL and name, so a reloaded list still resolves to the
        // right index and Episode object.
        int matchedIndex = FindEpisodeIndex(
            source.Episodes, episode.Url, episode.Name);
        if (matchedIndex >= 0)
        {
            episodeIndex = matchedIndex;
            episode = source.Episodes[matchedIndex];
        }
        if (episodeIndex < 0 ||
            episodeIndex >= source.Episodes.Count ||
            string.IsNullOrWhiteSpace(episode.Url))
        {
            return false;
        }

        long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        // A measured position of 0 is kept as a real position; only a negative value falls back to
        // the clock estimate.
        long resumePositionMs = _lastMeasuredPlaybackPositionMs >= 0
            ? _lastMeasuredPlaybackPositionMs
            : CurrentPlaybackPositionMs(now);
        long resumeDurationMs = CurrentPlaybackDurationMs();
        // The count and the pending flag are set before stopping, so handlers triggered by the
        // stop see a restart in progress.
        _vodUnexpectedExitRestartCount++;
        _vodAutoSwitchPending = true;
        LogDiagnostic("vod_same_source_restart",
            "reason=" + reason +
            ", exitCode=" + exitCode +
            ", count=" + _vodUnexpectedExitRestartCount +
            ", resumeMs=" + Math.Max(0, resumePositionMs) +
            ", source=" + SanitizeLogText(source.Name) +
            ", episode=" + SanitizeLogText(episode.Name) +
            ", media=" + SanitizeLogUrl(_currentPlaybackMediaUrl));
        StopCurrentPlayback(false, false);
        _currentSource = source;
        _playbackSource = source;
        _selectedEpisodeIndex = episodeIndex;
        _playbackEpisodeIndex = episodeIndex;
        _currentEpisode = episode;
        RestoreEpisodeListSelection(episodeIndex);
        int requestGeneration = BeginPlaybackRequest();
        int generation = _transcodeRequestGeneration;
        // True while no close, manual stop, pause or newer request has happened since this restart
        // began.
        bool RestartStillCurrent() =>
            !_appClosing &&
            !_manualStop &&
            !_paused &&
            generation == _transcodeRequestGeneration &&
            requestGeneration == _playbackRequestGeneration;
        await Task.Delay(200).ConfigureAwait(true);
        // Returns true even when abandoned, because a newer request now owns playback and no
        // further recovery should start.
        if (!RestartStillCurrent())
        {
            return true;
        }
        // Called directly rather than through Task.Run, and given the same predicate as its last
        // argument.
        _ = PlayWorkerAsync(
            episode, source, episodeIndex, requestGeneration,
            resumePositionMs, resumeDurationMs, true, RestartStillCurrent);
        return true;
    }

}
