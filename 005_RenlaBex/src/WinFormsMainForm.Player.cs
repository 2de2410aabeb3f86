using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Starts the player for a resolved address, or reports the failure when there is none. A late
    /// call without an episode or source (for example after a ban cleared playback) does nothing.
    /// On-demand failures go to the stall recovery, which tries the other sources.
    /// </summary>
    private void StartPlayback(Episode episode, string mediaUrl, string error, SourceLine? source, int episodeIndex, long startPositionMs = 0, long durationMs = 0, PlaybackSkipRule? skipRule = null, Exception? resolutionError = null)
    {
        if (_appClosing || IsDisposed || episode is null || source is null)
        {
            return;
        }
        _autoNextPending = false;
        _currentEpisode = episode;
        _playbackSource = source;
        _playbackEpisodeIndex = episodeIndex;
        bool playbackIsVod = !_currentPlaybackIsLive && !_currentPlaybackIsReplay && !CurrentPlaybackReturnsToMusic();
        // An automatic source switch keeps the sources it already tried; a start of the user's own
        // begins a new round.
        bool automaticVodSwitch = _vodAutoSwitchPending;
        _vodAutoSwitchPending = false;
        if (playbackIsVod && !automaticVodSwitch)
        {
            ResetVodAutoSwitchRound();
        }
        if (string.IsNullOrWhiteSpace(mediaUrl))
        {
            string failureReason = string.IsNullOrWhiteSpace(error) ? "当前线路播放地址为空" : error;
            LogDiagnostic("playback_resolve_failed", "reason=" + SanitizeLogText(failureReason) + (resolutionError is null ? "" : ", error=" + resolutionError.GetType().Name));
            if (playbackIsVod && source.SourceId != "local")
            {
                _currentPlaybackMediaUrl = "";
                _ = HandleVodPlaybackStalledAsync(failureReason);
                return;
            }
            Announce("播放失败：" + failureReason);
            return;
        }
        // Online playback is counted by the server first; the usage request starts this playback
        // again once it is granted. Local files need no usage.
        if (source.SourceId != "local" &&
            !EnsureUsageBeforePlayback(episode, mediaUrl, error, source, episodeIndex, startPositionMs, durationMs, skipRule, resolutionError))
        {
            return;
        }

        // The outgoing item's history is saved while its player still answers.
        SaveCurrentPlayHistory();
        CancelPendingSeek();
        StopProcessOnly();
        ClearCurrentPlaybackSkipRule();
        _manualStop = false;
        _paused = false;
        _currentPlaybackMediaUrl = mediaUrl;
        _pendingPlaybackStartMs = Math.Max(0L, startPositionMs);
        _pendingPlaybackDurationMs = Math.Max(0L, durationMs);
        _lastMeasuredPlaybackPositionMs = -1;
        Interlocked.Increment(ref _playbackControlVersion);
        var contextJson = BuildCurrentPlayHistoryContextJson();
        CaptureActiveHistoryContext(episode, mediaUrl, contextJson);
        StartPlaybackProgressTracking(_pendingPlaybackStartMs, _pendingPlaybackDurationMs);
        if (playbackIsVod)
        {
            TrackVodPlaybackStart(source, episode, episodeIndex);
            ConfigureCurrentPlaybackSkipRule(skipRule, _pendingPlaybackStartMs, _pendingPlaybackDurationMs);
        }
        if (!StartMpvPlayback(episode, mediaUrl) && !StartVlcFallback(episode, mediaUrl))
        {
            ResetPlaybackProgressTracking();
            ClearCurrentPlaybackSkipRule();
            _playerBackend = "";
            _currentPlaybackMediaUrl = "";
            ClosePlayerForm();
            Announce("播放失败：没有找到可用的播放器。");
            return;
        }
        SavePlayHistory(episode, mediaUrl, contextJson);
        ReportPlaybackStarted();
        RefreshRadioPlaybackControls();
    }

    /// <summary>
    /// Leaves music playback for video, live, replay or a local video. The caller sets the live and
    /// replay flags first, so anything but a live start also drops the radio channel.
    /// </summary>
    private void PrepareNonMusicPlayback()
    {
        if (_currentPlaybackIsMusic)
        {
            CancelAutoMusicAnalysis(true);
        }
        _currentPlaybackIsMusic = false;
        _currentPlaybackIsMusicMv = false;
        if (!_currentPlaybackIsLive)
        {
            _currentPlaybackIsRadio = false;
            _radioPlaybackChannel = null;
        }
        RefreshRadioPlaybackControls();
    }

    /// <summary>
    /// Shows the player window for the episode, creating it on first use; its keys act on the
    /// playback of this form.
    /// </summary>
    private WinFormsPlayerForm ShowPlayerForm(Episode? episode)
    {
        if (_playerForm is null || _playerForm.IsDisposed)
        {
            _playerForm = new WinFormsPlayerForm(
                TogglePause,
                Seek,
                ChangeVolume,
                PlayRelativeMedia,
                SwitchAudioDevice,
                ShowHelpDialog,
                owner => ShowPlaybackSkipRuleDialogAsync(owner),
                CanConfigurePlaybackSkip,
                ShowPlaybackSpeedDialog,
                StopPlaybackFromPlayer,
                ReturnToDesktopWithoutStopping,
                PlayerFormClosedByUser,
                ResizeNativeMediaWindow,
                ShortcutMatches,
                PlaybackSpeedMenuLabel,
                ToggleSubtitleReading,
                () => _settings.SubtitleRecognitionEnabled,
                () => _ = ReportPlaybackProgressAsync());
            ApplyTheme(_playerForm);
        }
        _playerForm.ShowEpisode(episode);
        return _playerForm;
    }

    private void ClosePlayerForm()
    {
        // The field is cleared first, so the closing window's callbacks see no player form.
        var form = _playerForm;
        _playerForm = null;
        if (form is not null && !form.IsDisposed)
        {
            form.CloseFromOwner();
        }
    }

    /// <summary>
    /// Back (Backspace) in the player: stops playback and returns to the list it came from.
    /// </summary>
    private void StopPlaybackFromPlayer()
    {
        bool live = _currentPlaybackIsLive, replay = _currentPlaybackIsReplay, music = CurrentPlaybackReturnsToMusic();
        StopCurrentPlayback(true);
        RestorePlaybackReturnContext(true, live, replay, music);
    }

    /// <summary>
    /// The user closed the player window itself: playback stops with it.
    /// </summary>
    private void PlayerFormClosedByUser()
    {
        _playerForm = null;
        bool live = _currentPlaybackIsLive, replay = _currentPlaybackIsReplay, music = CurrentPlaybackReturnsToMusic();
        StopCurrentPlayback(true, false);
        RestorePlaybackReturnContext(true, live, replay, music);
    }

    /// <summary>
    /// Escape: back to the desktop while playback goes on.
    /// </summary>
    private void ReturnToDesktopWithoutStopping()
    {
        if (_playerForm is { IsDisposed: false } player)
        {
            player.WindowState = FormWindowState.Minimized;
        }
        WindowState = FormWindowState.Minimized;
    }

    private void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    /// <summary>
    /// Brings the main window back to the page playback was started from: the music list, the TV
    /// lines, or the video page with the played episode selected. The kind of playback is passed
    /// in because a stop has already cleared it; with none given, the current page keeps focus.
    /// </summary>
    private void RestorePlaybackReturnContext(bool activate, bool live, bool replay, bool music = false)
    {
        if (_appClosing || IsDisposed)
        {
            return;
        }
        if (activate)
        {
            if (!Visible)
            {
                RestoreFromTray();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }
        if (music || (!live && !replay && ReferenceEquals(CurrentMainPage, _haotingTab)))
        {
            SelectMainPage(_haotingTab);
            RestoreMusicSongSelection(_selectedMusicIndex);
            _musicList.Focus();
            return;
        }
        if (live || replay || ReferenceEquals(CurrentMainPage, _haokanTab))
        {
            SelectMainPage(_haokanTab);
            _haokanList.Focus();
            return;
        }
        SelectMainPage(_haozhuiTab);
        if (_mode == PageMode.Episodes)
        {
            RestoreEpisodeListSelection(_selectedEpisodeIndex);
        }
        _list.Focus();
    }

    /// <summary>
    /// Ends a playback that cannot go on: the player closes, the list it came from gets focus, and
    /// the reason is spoken.
    /// </summary>
    private void ReturnAfterPlaybackExit(string prefix)
    {
        bool live = _currentPlaybackIsLive, replay = _currentPlaybackIsReplay, music = CurrentPlaybackReturnsToMusic();
        StopCurrentPlayback(false);
        RestorePlaybackReturnContext(true, live, replay, music);
        Announce(prefix);
    }

    /// <summary>
    /// The media reached its end: music goes on in its queue, an on-demand episode goes on to the
    /// next one, and anything else returns to its list.
    /// </summary>
    private void HandlePlaybackFinished()
    {
        if (_appClosing)
        {
            return;
        }
        if (_currentPlaybackIsMusic)
        {
            HandleMusicPlaybackFinished();
            return;
        }
        // An ending skip has already started the next episode.
        if (_autoNextPending)
        {
            return;
        }
        var source = _playbackSource ?? _currentSource;
        if (!_currentPlaybackIsLive && !_currentPlaybackIsReplay && !_currentPlaybackIsMusicMv && source is not null)
        {
            int index = CurrentPlaybackEpisodeIndex(source);
            if (index >= 0 && index + 1 < source.Episodes.Count)
            {
                SaveCurrentPlayHistory();
                _autoNextPending = true;
                _ = AutoPlayNextEpisodeAsync(source, index + 1);
                return;
            }
        }
        ReturnAfterPlaybackExit("播放完成");
    }

    /// <summary>
    /// The player said the media ended; its own exit that follows is then not taken for a failure.
    /// </summary>
    private void HandleDecoderPlaybackFinished()
    {
        if (_playerProcess is { } process)
        {
            _finishedPlayerProcess = process;
        }
        HandlePlaybackFinished();
    }

    /// <summary>
    /// Plays the episode at nextIndex of the source in the open player window.
    /// </summary>
    private async Task AutoPlayNextEpisodeAsync(SourceLine source, int nextIndex)
    {
        if (nextIndex < 0 || nextIndex >= source.Episodes.Count)
        {
            _autoNextPending = false;
            return;
        }
        var episode = source.Episodes[nextIndex];
        bool pending = _autoNextPending;
        StopCurrentPlayback(false, false);
        _autoNextPending = pending;
        _currentSource = source;
        _playbackSource = source;
        _selectedEpisodeIndex = nextIndex;
        _playbackEpisodeIndex = nextIndex;
        _currentEpisode = episode;
        if (_mode == PageMode.Episodes)
        {
            RestoreListSelectionOnly(_list, EpisodeDisplayIndexFromSource(nextIndex));
        }
        _playerForm?.SetEpisodeTitle(episode);
        SetPassiveStatus("正在解析");
        if (source.SourceId == "local") await PlayLocalEpisodeAsync(source, nextIndex);
        else await PlayWorkerAsync(episode, source, nextIndex, BeginPlaybackRequest());
    }

    /// <summary>
    /// Ctrl+PgDn / Ctrl+PgUp: the next or previous song on the music page, else the next or
    /// previous episode.
    /// </summary>
    private void PlayRelativeMedia(int delta)
    {
        if (CurrentPlaybackReturnsToMusic() || (!IsPlayingActiveInternal() && ReferenceEquals(CurrentMainPage, _haotingTab)))
        {
            if (delta > 0)
            {
                PlayNextMusicInPage(true);
            }
            else
            {
                PlayPreviousMusicInPage(true);
            }
            return;
        }
        PlayRelativeEpisode(delta);
    }

    private async void PlayRelativeEpisode(int delta)
    {
        var source = _playbackSource ?? _currentSource;
        if (source is null || source.Episodes.Count == 0 || _currentPlaybackIsLive || _currentPlaybackIsReplay)
        {
            return;
        }
        int index = CurrentPlaybackEpisodeIndex(source);
        int target = index + delta;
        if (index < 0 || target < 0 || target >= source.Episodes.Count)
        {
            Announce(delta > 0 ? "已经是最后一集。" : "已经是第一集。");
            return;
        }
        SetPassiveStatus("正在解析");
        await AutoPlayNextEpisodeAsync(source, target);
    }

    /// <summary>
    /// Resolves an episode and starts it, off the UI thread when a caller runs it there. Each step
    /// gives up once a newer request (or the caller's own check) has taken over.
    /// </summary>
    private async Task PlayWorkerAsync(Episode episode, SourceLine source, int episodeIndex, int requestGeneration, long resumePositionMs = 0, long resumeDurationMs = 0, bool refreshMedia = false, Func<bool>? isCurrentRequest = null)
    {
        if (!IsCurrentPlaybackRequest(requestGeneration) || isCurrentRequest?.Invoke() == false) return;
        if (refreshMedia)
        {
            InvalidateVodResolve(episode.Url);
        }
        var detailUrl = _currentDetailUrl;
        var videoTitle = _currentVideoTitle;
        void Start(string mediaUrl, string error, PlaybackSkipRule? skipRule, Exception? resolutionError) => RunOnUi(() =>
        {
            _currentPlaybackHeaders = LiveRequestHeaders.Empty;
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            PrepareNonMusicPlayback();
            StartPlayback(episode, mediaUrl, error, source, episodeIndex, resumePositionMs, resumeDurationMs, skipRule, resolutionError);
        });
        try
        {
            var skipRuleTask = ResolvePlaybackSkipRuleAsync(detailUrl, videoTitle);
            var mediaUrl = await ResolvePlayableEpisodeMediaAsync(episode, requestGeneration);
            var skipRule = await skipRuleTask;
            if (!IsCurrentPlaybackRequest(requestGeneration) || isCurrentRequest?.Invoke() == false) return;
            Start(mediaUrl, string.IsNullOrWhiteSpace(mediaUrl) ? "当前线路播放地址为空" : "", skipRule, null);
        }
        catch (Exception ex)
        {
            if (!IsCurrentPlaybackRequest(requestGeneration) || isCurrentRequest?.Invoke() == false) return;
            Start("", ex.Message, null, ex);
        }
    }

    /// <summary>
    /// The media address of an episode. Official sources are resolved by the server every time,
    /// others through the shared ten-minute cache. A newer playback request cancels this one.
    /// </summary>
    private async Task<string> ResolvePlayableEpisodeMediaAsync(Episode episode, int requestGeneration)
    {
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        lock (_videoPlaybackResolveLock)
        {
            if (requestGeneration != _playbackRequestGeneration) timeout.Cancel();
            else { _videoPlaybackResolveCts?.Cancel(); _videoPlaybackResolveCts = timeout; }
        }
        try
        {
            var playUrl = episode.Url;
            var mediaUrl = HHKanClient.IsOfficialVideoPlayUrl(playUrl) || HHKanClient.VideoSourceFromUrl(playUrl) == "hongguo"
                ? await _client.GetMediaUrlAsync(playUrl, 30, timeout.Token).ConfigureAwait(false)
                : await ResolveNonOfficialVodMediaAsync(playUrl, timeout.Token).ConfigureAwait(false);
            return mediaUrl;
        }
        finally
        {
            lock (_videoPlaybackResolveLock) if (_videoPlaybackResolveCts == timeout) _videoPlaybackResolveCts = null;
            timeout.Dispose();
        }
    }

    /// <summary>
    /// Asks the server once per failed address to transcode it, then plays the episode from the
    /// transcoded stream. False when the server gives none, so the caller gives up.
    /// </summary>
    private async Task<bool> TryStartServerTranscodeAsync(Episode episode, SourceLine source, int episodeIndex, string mediaUrl, string reason)
    {
        if (_transcodeRequestInProgress || string.Equals(_lastTranscodeAttemptMediaUrl, mediaUrl, StringComparison.Ordinal))
        {
            return false;
        }
        _transcodeRequestInProgress = true;
        _lastTranscodeAttemptMediaUrl = mediaUrl;
        int generation = _transcodeRequestGeneration;
        long resumePositionMs = Math.Max(0L, _lastMeasuredPlaybackPositionMs);
        long resumeDurationMs = CurrentPlaybackDurationMs();
        try
        {
            LogDiagnostic("vod_server_transcode", "reason=" + SanitizeLogText(reason) + ", media=" + SanitizeLogUrl(mediaUrl));
            var result = await ExecuteAuthenticatedRequestAsync((session, token) => _apiClient.StartVideoTranscodeAsync(session, mediaUrl, token));
            if (_appClosing || generation != _transcodeRequestGeneration || string.IsNullOrWhiteSpace(result?.PlayUrl))
            {
                return false;
            }
            var transcoded = episode with { Url = result!.PlayUrl };
            StopCurrentPlayback(false, false);
            _currentSource = source;
            _playbackSource = source;
            _selectedEpisodeIndex = episodeIndex;
            _playbackEpisodeIndex = episodeIndex;
            _currentEpisode = transcoded;
            int requestGeneration = BeginPlaybackRequest();
            await new MediaGenerationRequest
            {
                generation = _transcodeRequestGeneration,
                form = this,
                episode = transcoded,
                source = source,
                episodeIndex = episodeIndex,
                requestGeneration = requestGeneration,
                resumePositionMs = resumePositionMs,
                resumeDurationMs = resumeDurationMs
            }.PlayAsync();
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogDiagnostic("vod_server_transcode_failed", SanitizeLogText(ex.Message));
            return false;
        }
        finally
        {
            _transcodeRequestInProgress = false;
        }
    }

    /// <summary>A stream the server transcoded (see HaoZhuiApiClient.StartVideoTranscodeAsync).</summary>
    private static bool IsServerTranscodeUrl(string url) =>
        (url ?? "").Trim().StartsWith(HaoZhuiApiClient.BaseUrl + "/api/video/transcode/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Defers a playback whose usage the server has not yet granted: the grant is asked for, and
    /// the playback starts only if nothing changed meanwhile.
    /// </summary>
    private void RequestPlaybackUsage(Episode episode, string mediaUrl, string error, SourceLine source, int episodeIndex, long startPositionMs, long durationMs, PlaybackSkipRule? skipRule, Exception? resolutionError, string module, string resource, int generation, int accountGeneration, long control, UserSession? session)
    {
        _ = new VodResourcePreview
        {
            form = this,
            session = session!,
            module = module,
            resource = resource,
            generation = generation,
            accountGeneration = accountGeneration,
            control = control,
            episode = episode,
            mediaUrl = mediaUrl,
            error = error,
            source = source,
            episodeIndex = episodeIndex,
            startPositionMs = startPositionMs,
            durationMs = durationMs,
            skipRule = skipRule!,
            resolutionError = resolutionError!
        }.BeginAndStartAsync();
    }

    private bool IsCurrentVideoRequest(string detailUrl, int searchGeneration, int accountGeneration) =>
        !_appClosing &&
        searchGeneration == _videoSearchRequestId &&
        accountGeneration == Volatile.Read(ref _accountLoginGeneration) &&
        string.Equals(detailUrl, _currentDetailUrl, StringComparison.Ordinal);

    private bool IsCurrentAccountPlaybackRequest(int accountGeneration) =>
        accountGeneration == Volatile.Read(ref _accountLoginGeneration);

    /// <summary>
    /// A dialog about the current playback goes on only while that playback still runs.
    /// </summary>
    private bool CanContinuePlaybackRequest(int playbackGeneration) =>
        !IsDisposed && IsCurrentPlaybackRequest(playbackGeneration) && IsPlayingActiveInternal();

    private bool CanContinueSubmittedPlaybackSkipRuleCallback(Form owner, int playbackGeneration, int accountGeneration, string accountName) =>
        !owner.IsDisposed &&
        CanContinuePlaybackRequest(playbackGeneration) &&
        IsCurrentAccountPlaybackRequest(accountGeneration) &&
        string.Equals(accountName, _userSession?.Username ?? "", StringComparison.Ordinal);

    private static bool PlaybackIdentityMatches(string current, string expected) =>
        string.Equals((current ?? "").Trim(), (expected ?? "").Trim(), StringComparison.Ordinal);

    private bool SameVideoIdentity(string videoTitle, string detailUrl) =>
        PlaybackIdentityMatches(_currentVideoTitle, videoTitle) && PlaybackIdentityMatches(_currentDetailUrl, detailUrl);

    /// <summary>
    /// Sends one JSON command to mpv, in order with the seeks; false when the player does not take
    /// it.
    /// </summary>
    private bool SendMpvCommand(string commandJson) =>
        !string.IsNullOrWhiteSpace(_mpvIpcPath) &&
        SendMpvSeekCommandAsync(_mpvIpcPath, commandJson, _seekSendGate, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Writes one command to VLC's rc console; false when VLC is gone.
    /// </summary>
    private bool SendVlcCommand(string command)
    {
        var writer = _vlcCommandWriter;
        if (writer is null)
        {
            return false;
        }
        try
        {
            new CommandWriter { writer = writer }.Send(command);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// VLC's rc volume runs to 512, with 256 for full volume.
    /// </summary>
    private int VlcVolumeValue() => (int)Math.Round(Math.Clamp(_volume, 0, PlaybackVolumePolicy.DefaultVolume) * 2.56);

    /// <summary>
    /// Space: pause or go on.
    /// </summary>
    private void TogglePause()
    {
        if (!IsPlayingActiveInternal())
        {
            return;
        }
        if (_paused)
        {
            ResumePlaybackAfterAnnouncement();
        }
        else
        {
            PausePlaybackForAnnouncement();
        }
        SetPassiveStatus(_paused ? "已暂停。" : "继续播放。");
    }

    /// <summary>
    /// Left/Right: steps within SeekCoalesceDelayMs of each other go to the player as one seek.
    /// </summary>
    private void Seek(int seconds)
    {
        if (!IsPlayingActiveInternal())
        {
            return;
        }
        _pendingSeekSeconds += seconds;
        _seekCoalesceCts?.Cancel();
        var flush = new PendingSeekFlush { cts = new CancellationTokenSource(), form = this };
        _seekCoalesceCts = flush.cts;
        _ = flush.FlushAfterDelayAsync();
    }

    /// <summary>
    /// Sends the merged seek, unless a newer step or a stop has replaced this one.
    /// </summary>
    private void FlushPendingSeek(CancellationTokenSource cts)
    {
        if (!ReferenceEquals(cts, _seekCoalesceCts))
        {
            return;
        }
        _seekCoalesceCts = null;
        cts.Dispose();
        int seconds = _pendingSeekSeconds;
        _pendingSeekSeconds = 0;
        if (seconds == 0 || !IsPlayingActiveInternal())
        {
            return;
        }
        if (_playerBackend == "mpv")
        {
            _seekSendCts ??= new CancellationTokenSource();
            _ = SendMpvSeekCommandAsync(_mpvIpcPath, "[\"seek\"," + seconds.ToString(CultureInfo.InvariantCulture) + ",\"relative+keyframes\"]", _seekSendGate, _seekSendCts.Token);
            _lastPlaybackUserSeekMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            _musicSkipEndingHandled = false;
            Interlocked.Increment(ref _playbackControlVersion);
            OffsetPlaybackProgress(seconds * 1000L);
        }
        else if (!SeekPlaybackAbsoluteMs(CurrentPlaybackPositionMs(DateTimeOffset.Now.ToUnixTimeMilliseconds()) + seconds * 1000L, false))
        {
            return;
        }
        SetPassiveStatus((seconds > 0 ? "快进 " : "快退 ") + Math.Abs(seconds).ToString(CultureInfo.InvariantCulture) + " 秒。");
    }

    /// <summary>
    /// Drops a merged seek not yet sent and cancels the sends still queued.
    /// </summary>
    private void CancelPendingSeek()
    {
        _pendingSeekSeconds = 0;
        var coalesce = _seekCoalesceCts;
        _seekCoalesceCts = null;
        coalesce?.Cancel();
        var send = _seekSendCts;
        _seekSendCts = null;
        send?.Cancel();
    }

    /// <summary>
    /// Moves the settings dialog's preview to a position.
    /// </summary>
    private void PreviewPlaybackSkipAt(int positionMs) => SeekPlaybackAbsoluteMs(positionMs, false);

    /// <summary>
    /// The skip settings dialog pauses playback; previews and the save let it play again.
    /// </summary>
    private Task<bool> EnsurePlaybackPlayingForSettingsAsync()
    {
        if (!IsPlayingActiveInternal())
        {
            return Task.FromResult(false);
        }
        if (_paused)
        {
            ResumePlaybackAfterAnnouncement();
        }
        return Task.FromResult(!_paused);
    }

    /// <summary>
    /// The player's position, or null when nothing plays.
    /// </summary>
    private async Task<int?> QueryCurrentPositionMsAsync()
    {
        if (!IsPlayingActiveInternal())
        {
            return null;
        }
        var (positionMs, _) = await QueryCurrentPlaybackStatusAsync();
        return positionMs < 0 ? null : (int)Math.Min(int.MaxValue, positionMs);
    }

    /// <summary>
    /// F4: speaks the position and the length.
    /// </summary>
    private async Task ReportPlaybackProgressAsync()
    {
        if (!IsPlayingActiveInternal())
        {
            Announce("当前没有播放。");
            return;
        }
        var (positionMs, durationMs) = await QueryCurrentPlaybackStatusAsync();
        var position = MusicClient.FormatMusicDuration((int)Math.Min(int.MaxValue, Math.Max(0, positionMs) / 1000));
        Announce(durationMs > 0
            ? "已播放 " + position + "，共 " + MusicClient.FormatMusicDuration((int)Math.Min(int.MaxValue, durationMs / 1000)) + "。"
            : "已播放 " + position + "。");
    }

    /// <summary>
    /// Up/Down: five steps of volume.
    /// </summary>
    private void ChangeVolume(int delta) => SetPlaybackVolume(_volume + delta, true);

    private void SetPlaybackVolume(int volume, bool announce)
    {
        _volume = Math.Clamp(volume, 0, PlaybackVolumePolicy.DefaultVolume);
        _ = _playerBackend switch
        {
            "mpv" => SendMpvCommand("[\"set_property\",\"volume\"," + _volume.ToString(CultureInfo.InvariantCulture) + "]"),
            "vlc" => SendVlcCommand("volume " + VlcVolumeValue().ToString(CultureInfo.InvariantCulture)),
            "native" when !string.IsNullOrWhiteSpace(_nativeMediaAlias) => PlaybackVolumePolicy.SetNativeVolume(_nativeMediaAlias, _volume, Mci),
            _ => false
        };
        if (announce)
        {
            Announce("音量 " + _volume.ToString(CultureInfo.InvariantCulture) + "。");
        }
    }

    private void CloseNativeMedia()
    {
        CancelNativeMediaWatch();
        var alias = _nativeMediaAlias;
        _nativeMediaAlias = null!;
        if (string.IsNullOrWhiteSpace(alias))
        {
            return;
        }
        Mci("stop " + alias);
        Mci("close " + alias);
    }

    private void CancelNativeMediaWatch()
    {
        var cts = _nativeWatchCts;
        _nativeWatchCts = null!;
        cts?.Cancel();
        cts?.Dispose();
    }

    internal sealed record MpvAudioDevice(string Id, string Name);

    /// <summary>
    /// Reads mpv's --audio-device=help listing: one "'id' (name)" line per device, of which the
    /// WASAPI devices are kept, in order, with the outer parentheses taken off the name.
    /// </summary>
    internal static IReadOnlyList<MpvAudioDevice> ParseMpvAudioDeviceList(string text)
    {
        var devices = new List<MpvAudioDevice>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var match = Regex.Match(line.Trim(), @"^'(?<id>[^']+)'\s*\((?<name>.*)\)$");
            if (!match.Success) continue;
            var id = match.Groups["id"].Value.Trim();
            if (id.StartsWith("wasapi/{", StringComparison.OrdinalIgnoreCase))
            {
                devices.Add(new MpvAudioDevice(id, match.Groups["name"].Value.Trim()));
            }
        }
        return devices;
    }

    /// <summary>
    /// F3: moves to the next sound card mpv lists, remembered in the settings and applied to a
    /// running mpv at once.
    /// </summary>
    private void SwitchAudioDevice()
    {
        var devices = ParseMpvAudioDeviceList(ReadMpvAudioDeviceHelp());
        if (devices.Count == 0)
        {
            AnnounceAudioDeviceChange("没有找到可用声卡。");
            return;
        }
        int currentIndex = devices.ToList().FindIndex(item => item.Id.Equals((_settings.AudioDevice ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        int nextIndex = currentIndex >= 0 ? (currentIndex + 1) % devices.Count : 0;
        var device = devices[nextIndex];
        ApplyAudioDevice(devices[nextIndex]);
        AnnounceAudioDeviceChange("已切换到：" + device.Name);
    }

    private static string ReadMpvAudioDeviceHelp()
    {
        var mpv = Utils.BundledMpvPath();
        if (mpv is null)
        {
            return "";
        }
        try
        {
            var psi = new ProcessStartInfo(mpv) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
            psi.ArgumentList.Add("--audio-device=help");
            using var process = OwnedChildProcesses.Start(psi);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return output + "\n" + error.Result;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return "";
        }
    }

    private void ApplyAudioDevice(MpvAudioDevice device)
    {
        _settings = _settings with { AudioDevice = device.Id };
        _dataStore.SaveSettings(_settings);
        if (_playerBackend == "mpv")
        {
            SendMpvCommand("[\"set_property\",\"audio-device\"," + JsonSerializer.Serialize(device.Id) + "]");
        }
    }

    private void AnnounceAudioDeviceChange(string text)
    {
        Announce(text);
    }
}
