/*
 * Handles music playback and personal playlist browsing on the main form. It resumes MVs from play
 * history, moves the playback queue to an adjacent search page, applies remembered opening and
 * ending skips, speaks notifications, and opens or leaves personal playlists and favorites. Most
 * paths capture a generation counter or request id before an await, a background task or a modal
 * dialog, and compare it afterwards. This drops late work that belongs to a previous account,
 * playback, page or notification. Page advancing shares _musicPageAdvanceCts and _autoNextPending
 * with the loop-mode handler, which can cancel a load in flight. ClearPersonalPlaylistBrowse tears
 * down the playlist page state as one unit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Replaces the whole music browsing state with a one-item history result list, then plays the
    /// MV from its saved position. As a result, the list, the back stack and the playlist page no
    /// longer point at what was shown before. Returns false without touching state when
    /// requestGeneration is stale or the history item cannot be turned into a song.
    /// </summary>
    private async Task<bool> ResumeMusicMvHistoryItemAsync(PlayHistoryItem item, Form owner, int requestGeneration)
    {
        if (!IsCurrentPlaybackRequest(requestGeneration)) { return false; }
        var song = MusicMvHistorySong(item);
        if (song is null) { Announce("这条 MV 记录缺少原播放地址，请重新搜索后播放。"); return false; }
        // Leaving the playlist page ids set would let IsPersonalPlaylistPage treat this single
        // history result as playlist content.
        _personalPlaylistPageId = ""; _personalPlaylistPageName = "";
        _musicResults = [song]; _currentMusicAlbum = null; _selectedMusicIndex = 0; _lastHaotingIndex = 0;
        _lastMusicKeyword = "播放记录"; _musicSearchPage = 1; _lastMusicResultCount = 1;
        _selectedMusicSource = song.Source; _selectedMusicSearchType = "mv"; _musicAutoPlayPage = false; _musicPageBackStack.Clear();
        _musicHistoryReturnGeneration = Volatile.Read(ref _accountLoginGeneration);
        RefreshMusicControls(); RefreshMusicList(false, false);
        // This is called before the awaited playback, so it runs whether or not the MV then
        // starts.
        CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Music);
        return await PlayMusicMvAsync(
            0,
            item.PositionMs,
            item.DurationMs,
            PlayHistoryHelper.MusicMvDetail(item),
            item.SourceTitle);
    }

    /// <summary>
    /// Allows at most one recovery per track, because the retry count must still be below 1. It
    /// also requires a measured position and a queue with a selected item. A stop after the ending
    /// skip jumped to the end is expected, so that case is excluded.
    /// </summary>
    private bool ShouldRecoverMusicUnexpectedExit()
    {
        return _musicProgressMeasured
            && !_musicSkipEndingHandled
            && _musicUnexpectedExitRetryCount < 1
            && _musicPlaybackQueueState is { SelectedIndex: >= 0 }
            && PlaybackNetworkPolicy.EndedBeforeExpectedFinish(CurrentPlaybackDurationMs(), _lastMeasuredPlaybackPositionMs);
    }

    /// <summary>
    /// Cancels a page load that is in flight, because it was started under the old loop mode. If
    /// that load was triggered by a track ending, HandleMusicPlaybackFinished runs again so the
    /// finish is decided under the new mode.
    /// </summary>
    private void MusicLoopModeChangedDuringPageLoad()
    {
        if (_musicPageAdvanceCts is null) { return; }
        var wasAutomatic = _musicPageAdvanceWasAutomatic;
        _musicPageAdvanceCts.Cancel();
        // With the field already null, the cancelled AdvanceMusicPageAsync fails its
        // ReferenceEquals check in finally and leaves the shared fields to whatever runs next.
        _musicPageAdvanceCts = null;
        _autoNextPending = false;
        if (wasAutomatic && _currentPlaybackIsMusic) { HandleMusicPlaybackFinished(); }
    }

    private void RecordMeasuredMusicProgress(long position, long duration)
    {
        // A negative position means no reading, so it must not count as progress. Otherwise
        // ShouldRecoverMusicUnexpectedExit would treat the track as measured.
        if (!_currentPlaybackIsMusic || position < 0) { return; }
        _lastMeasuredPlaybackPositionMs = position;
        _musicProgressMeasured = true;
        UpdatePlaybackProgressSnapshot(position, duration);
        CheckMusicPlaybackSkip(position, duration);
    }

    /// <summary>
    /// Resets skip state for the current song and snapshots the identity of the active backend. It
    /// then polls MeasureMusicPlaybackNetworkHealth every PlaybackSkipTimerIntervalMs on a worker
    /// task. Each tick compares the live fields with the snapshot, so the loop exits on its own
    /// once the playback it was started for is replaced.
    /// </summary>
    private void StartMusicPlaybackProgressWatch()
    {
        ResetMusicPlaybackSkip();
        var backend = _playerBackend;
        var ipc = _mpvIpcPath;
        var alias = _nativeMediaAlias;
        var process = _playerProcess;
        var vlc = _vlcProgress;
        var generation = _playbackRequestGeneration;
        var cancellation = new CancellationTokenSource();
        // Storing the source lets other code stop this loop through _playbackProgressWatchCts.
        _playbackProgressWatchCts = cancellation;
        var token = cancellation.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                // Task.Delay throws when the token is cancelled during the wait. The catch turns
                // that into a normal loop exit.
                try { await Task.Delay(TimeSpan.FromMilliseconds(PlaybackSkipTimerIntervalMs), token); }
                catch (OperationCanceledException) { break; }
                // Any explicit stop, reselection, seek, or backend replacement invalidates this timer.
                if (token.IsCancellationRequested || !_currentPlaybackIsMusic
                    || generation != _playbackRequestGeneration || _playerBackend != backend
                    || _mpvIpcPath != ipc || _nativeMediaAlias != alias
                    || (backend == "native" && (alias is null || !NativeMediaPlayer.HasAlias(alias)))
                    || (backend != "native" && !ReferenceEquals(_playerProcess, process))
                    || (backend == "vlc" && !ReferenceEquals(_vlcProgress, vlc))) { break; }
                // Timer ticks are an independent starvation signal; only genuine arrival measures.
                MeasureMusicPlaybackNetworkHealth();
            }
        }, token);
    }

    /// <summary>
    /// Builds a minimal playable song record from history fields, with ResultType fixed to "song"
    /// and no album or duration data.
    /// </summary>
    private static MusicSong MusicHistoryFallbackSong(string source, string id, string title, string url)
    {
        return new MusicSong
        {
            Source = source,
            Id = id,
            ResultType = "song",
            Name = title,
            Url = url,
            Playable = true
        };
    }

    /// <summary>
    /// Escape closes the dialog in every case. Backspace closes it only while focus is outside any
    /// TextBoxBase, so Backspace still edits text in fields. Returns true only when the key closed
    /// the dialog.
    /// </summary>
    private static bool CloseMusicProfileOnBack(Form dialog, Keys keys)
    {
        if (!(keys == Keys.Escape
            || (keys == Keys.Back && !ContainsFocusedControlOfType<TextBoxBase>(dialog)))) { return false; }
        dialog.Close();
        return true;
    }

    /// <summary>
    /// Converts a requested direction into a page step for the normalized loop mode. A return of 0
    /// means paging is not allowed: for automatic advance in single, single_stop and random modes,
    /// and for manual advance in random mode. Reverse mode flips the sign, so direction +1 gives
    /// step -1 and the previous page is loaded.
    /// </summary>
    private int MusicPageStep(int direction, bool automatic)
    {
        var mode = MusicClient.NormalizeMusicLoopMode(_selectedMusicLoopMode);
        if (automatic && (mode is "single" or "single_stop" or "random")) { return 0; }
        if (!automatic && mode == "random") { return 0; }
        return mode == "reverse" ? -direction : direction;
    }

    /// <summary>
    /// Returns false when the mode gives step 0 or MusicPlaybackPaging.CanPage rejects the move.
    /// The list-mode flag passed to CanPage is the same one that later allows wrapping within the
    /// current page.
    /// </summary>
    private bool TryAdvanceMusicPage(int direction, bool automatic)
    {
        var step = MusicPageStep(direction, automatic);
        var page = _musicPlaybackQueueState;
        if (step == 0 || !MusicPlaybackPaging.CanPage(
            page,
            step,
            MusicClient.NormalizeMusicLoopMode(_selectedMusicLoopMode) == "list")) { return false; }
        // A second request while a load is running reports success but starts nothing. The running
        // load keeps its own step and automatic flag.
        if (_musicPageAdvanceCts is not null) { return true; }
        _ = AdvanceMusicPageAsync(page, step, automatic);
        return true;
    }

    /// <summary>
    /// Sets the shared cancellation source and flags before the first await, so TryAdvanceMusicPage
    /// and MusicLoopModeChangedDuringPageLoad see the load at once. It then checks VIP access,
    /// loads the neighbouring page, re-validates, and plays that page's selected song.
    /// </summary>
    private async Task AdvanceMusicPageAsync(MusicPageState page, int step, bool automatic)
    {
        var request = _musicPlaybackRequestId;
        var mode = MusicClient.NormalizeMusicLoopMode(_selectedMusicLoopMode);
        var cts = new CancellationTokenSource();
        _musicPageAdvanceCts = cts;
        _musicPageAdvanceWasAutomatic = automatic;
        _autoNextPending = true;
        try
        {
            if (!await EnsureVipForPlaybackOrDownloadAsync(this) || !PlaybackStillVisitingMusic(request, cts.Token)) { return; }
            // Maps each fetched page number to the server's HasNext answer. The loader lambda
            // fills it, and the boundary callback reads it to decide whether a loaded page may
            // have a further page.
            var searchBoundaries = new Dictionary<int, bool?>();
            var loaded = await MusicPlaybackPaging.LoadAsync(
                page,
                step,
                mode == "list",
                async (newPage, cancellation) =>
                {
                    var found = await _musicClient.SearchPageAsync(
                        page.Keyword,
                        page.Results[0].Source,
                        page.SearchType,
                        newPage,
                        cancellationToken: cancellation);
                    searchBoundaries[newPage] = found.HasNext;
                    return found.Items;
                },
                cts.Token,
                loadedPage => RecordedSearchMayHaveNextPage(searchBoundaries, page, loadedPage));
            // Checked again after the load because the user may have left music, cancelled, or
            // lost access during the await.
            if (!PlaybackStillVisitingMusic(request, cts.Token) || !PlaybackAccess.Permits(_userSession)) { return; }
            // In list mode a failed neighbour load wraps to the current page. Going back selects
            // its last item and going forward its first. For example, a 20-result page with step
            // -1 selects index 19.
            if (loaded is null && mode == "list")
            { loaded = page with { SelectedIndex = step < 0 ? page.Results.Count - 1 : 0 }; }
            if (loaded is null)
            {
                // An automatic advance with nothing left ends the queue. A manual one only
                // announces that there is no page.
                if (automatic) { FinishMusicQueue(); } else { Announce(step < 0 ? "没有上一页可播放内容。" : "没有下一页可播放内容。"); }
                return;
            }
            // Cleared before playing, so the new song does not see a page load still pending. This
            // also leaves the finally block's ReferenceEquals check false.
            _musicPageAdvanceCts = null;
            _autoNextPending = false;
            await PlayMusicSongAsync(loaded.SelectedIndex, true, playlistPage: loaded);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
        catch (Exception) { if (PlaybackStillVisitingMusic(request, cts.Token)) { Announce("加载相邻页失败，请稍后重试。"); } }
        finally
        {
            // Resets the shared fields only if this load still owns them. After a loop-mode change
            // or a newer load they belong to someone else.
            if (ReferenceEquals(_musicPageAdvanceCts, cts)) { _musicPageAdvanceCts = null; _autoNextPending = false; }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Ends queue playback for good. It turns off automatic page play, stops the player and
    /// restores the view that playback returned from.
    /// </summary>
    private void FinishMusicQueue()
    {
        _musicAutoPlayPage = false;
        StopCurrentPlayback(true);
        RestorePlaybackReturnContext(true, false, false, true);
        Announce("歌曲播放完成。");
    }

    /// <summary>
    /// Binds skip state to the signed-in username (empty when signed out), the account generation
    /// and the current song's key. It then loads the stored skip lengths and clears both handled
    /// flags, so the new track can skip again.
    /// </summary>
    private void ResetMusicPlaybackSkip()
    {
        _musicSkipOwner = _userSession?.Username ?? "";
        _musicSkipAccountGeneration = Volatile.Read(ref _accountLoginGeneration);
        _musicSkipKey = MusicPlaybackSkip.Key(_musicSkipOwner, _currentMusicSong);
        _musicSkip = MusicPlaybackSkip.Load(_settings, _musicSkipKey);
        _musicSkipOpeningHandled = _musicSkipEndingHandled = false;
    }

    /// <summary>
    /// Skips are never applied while paused, after a manual stop, while closing, or when the
    /// account changed since the last reset.
    /// </summary>
    private void CheckMusicPlaybackSkip(long position, long duration)
    {
        // A late worker for the prior account or player has no playback authority.
        if (!_currentPlaybackIsMusic || string.IsNullOrEmpty(_musicSkipKey) || _paused
            || _manualStop || _appClosing || _musicSkipAccountGeneration != Volatile.Read(ref _accountLoginGeneration)
            || _musicSkipOwner != (_userSession?.Username ?? "")) { return; }
        // The opening skip counts as done once the position reaches OpeningMs or any user seek is
        // recorded. For example, with OpeningMs 30000 and position 45000, no forward jump happens.
        if (position >= _musicSkip.OpeningMs || _lastPlaybackUserSeekMs > 0) { _musicSkipOpeningHandled = true; }
        var target = MusicPlaybackSkip.Target(
            position,
            duration,
            _musicSkip.OpeningMs,
            _musicSkip.EndingMs,
            _musicSkipOpeningHandled,
            _musicSkipEndingHandled,
            _paused,
            _lastPlaybackUserSeekMs,
            DateTimeOffset.Now.ToUnixTimeMilliseconds());
        // A negative target means MusicPlaybackSkip.Target found nothing to skip right now.
        if (target < 0) { return; }
        // The prior value is put back after the seek, so this automatic jump leaves
        // _lastPlaybackUserSeekMs as it was before, whatever the seek call did to it.
        var previousUserSeek = _lastPlaybackUserSeekMs;
        if (SeekPlaybackAbsoluteMs(target, false))
        {
            _lastPlaybackUserSeekMs = previousUserSeek;
            // A target equal to duration is the ending jump; any other target is the opening jump.
            // A flag is set only when the seek succeeded, so a failed seek is tried again on the
            // next check.
            if (target == duration) { _musicSkipEndingHandled = true; } else { _musicSkipOpeningHandled = true; }
        }
    }

    /// <summary>
    /// Opens a modal editor for the opening and ending skip lengths of the song now playing. It
    /// refuses unless that song's key matches the active _musicSkipKey. The key and account
    /// generation are captured here so Save can detect a change made while the dialog was open.
    /// </summary>
    private void ShowMusicSkipSettings()
    {
        var song = _currentMusicSong;
        var owner = _userSession?.Username ?? "";
        var key = MusicPlaybackSkip.Key(owner, song);
        var ownerGeneration = Volatile.Read(ref _accountLoginGeneration);
        // Checks that key equals _musicSkipKey, because a dialog opened for a song whose skip
        // state was never reset would edit settings that are not being applied.
        if (!_currentPlaybackIsMusic || song is null || key.Length == 0 || key != _musicSkipKey) { Announce("请先播放要设置的音频。"); return; }
        var loaded = MusicPlaybackSkip.Load(_settings, key);
        using var dialog = new CommandKeyForm
        {
            Text = "好听片头片尾",
            Width = 520,
            Height = 310,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var hint = new Label
        {
            Left = 16,
            Top = 12,
            Width = 470,
            Height = 58,
            Text = "按" + (string.IsNullOrWhiteSpace(song.AlbumId) && string.IsNullOrWhiteSpace(song.AlbumMid) ? "当前音频" : "当前专辑") + "记忆。0为不跳过，最多3600秒；过短的章节不自动跳过。"
        };
        var openingCountdown = new Label { Left = 16, Top = 78, Width = 180, Text = "跳过片头（秒）" };
        // The stored milliseconds are divided by 1000 to show the seconds value, and multiplied by
        // 1000 when saving.
        var opening = new NumericUpDown { Left = 210, Top = 76, Width = 150, Maximum = 3600, Value = loaded.OpeningMs / 1000, AccessibleName = "跳过片头（秒）" };
        var endingCountdown = new Label { Left = 16, Top = 116, Width = 180, Text = "跳过片尾（秒）" };
        // Integer milliseconds are shown as whole seconds. A stored 45500 shows as 45 and is saved
        // back as 45000.
        var ending = new NumericUpDown { Left = 210, Top = 114, Width = 150, Maximum = 3600, Value = loaded.EndingMs / 1000, AccessibleName = "跳过片尾（秒）" };
        var result = new Label { Left = 16, Top = 156, Width = 470, Height = 48, AccessibleName = "设置结果" };
        var save = new Button { Left = 270, Top = 218, Width = 100, Text = "保存" };
        var back = new Button { Left = 380, Top = 218, Width = 100, Text = "返回" };
        dialog.Controls.AddRange(new Control[] { hint, openingCountdown, opening, endingCountdown, ending, result, save, back });
        back.Click += (_, _) => dialog.Close();
        // Refuses to save after an account switch or a playback change. Otherwise it persists the
        // new lengths, rebuilds skip state, and immediately runs a skip check at the last measured
        // position so a longer opening can apply at once.
        save.Click += (_, _) =>
        {
            // The modal survives account replacement; its key still identifies the old owner.
            if (Volatile.Read(ref _accountLoginGeneration) != ownerGeneration)
            {
                result.Text = "账号已切换，这项跳过设置没有保存。";
                return;
            }
            // A modified long click must not overwrite a different playback's memory.
            if (key != _musicSkipKey)
            {
                result.Text = "当前播放已经变化，这项跳过设置没有保存。";
                return;
            }
            _settings = MusicPlaybackSkip.Save(_settings, key,
                (int)opening.Value * 1000,
                (int)ending.Value * 1000);
            _dataStore.SaveSettings(_settings);
            ResetMusicPlaybackSkip();
            // Clamped to zero because the last measured position may be negative before any
            // reading arrives.
            CheckMusicPlaybackSkip(Math.Max(0, _lastMeasuredPlaybackPositionMs), CurrentPlaybackDurationMs());
            result.Text = "已保存：只有月会员入口显示为启用。";
        };
        dialog.SetCommandKeyHandler(keys => CloseMusicProfileOnBack(dialog, keys));
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Speaks a notification through the injected speaker or a lazily created voice. Calls from
    /// other threads are re-posted to the UI thread and dropped there if the account or
    /// notification generation changed in between. The same text repeated within 750 ms is
    /// suppressed: a repeat at +600 ms is dropped, one at +800 ms is spoken.
    /// </summary>
    internal void SpeakNotification(string text, Form? source = null)
    {
        if (_appClosing || IsDisposed || Disposing || _subtitleVoiceSettingsOpen || string.IsNullOrWhiteSpace(text)) { return; }
        // A direct owner explicitly governs its stateless notification source and descendants.
        if (source != null && (source.IsDisposed || source.Disposing || !source.Visible)) { return; }
        // Without an injected speaker, the built-in voice needs a created and visible main window.
        if (_notificationSpeaker is null && (!IsHandleCreated || !Visible)) { return; }
        var account = Volatile.Read(ref _accountLoginGeneration);
        var ticket = _notificationGeneration;
        // A stateless worker callback must not close the owner between scheduling and UI delivery.
        if (InvokeRequired) { RunOnUi(() => { if (account == Volatile.Read(ref _accountLoginGeneration) && ticket == _notificationGeneration) { SpeakNotification(text, source); } }); return; }
        var now = Environment.TickCount64;
        if (text == _lastNotificationText && now - _lastNotificationAt < 750) { return; }
        _lastNotificationText = text;
        _lastNotificationAt = now;
        _notificationSource = source;
        if (source is not null)
        {
            // The ConditionalWeakTable holds each source form without keeping it alive. The lookup
            // makes sure only one FormClosed handler is attached per form.
            _notificationOwners ??= new System.Runtime.CompilerServices.ConditionalWeakTable<Form, object>();
            if (!_notificationOwners.TryGetValue(source, out _))
            {
                _notificationOwners.Add(source, new object());
                // Closing a form stops speech only if that form is still the latest source, so
                // older windows cannot cut off a newer announcement.
                source.FormClosed += (_, _) => { if (ReferenceEquals(source, _notificationSource)) { StopNotificationSpeech(); } };
            }
        }
        try
        {
            // An injected speaker takes priority, and the built-in voice is then never created.
            if (_notificationSpeaker is not null) { _notificationSpeaker(text); return; }
            // The voice is created once and reused. Its error callback logs and reports to the
            // status bar only while the ticket and account generation it captured still match.
            _notificationVoice ??= new ZheYinSpeech(ZheYinSpeechRuntimeDir(), error => { LogDiagnostic("notification_speech_failed", SpeechProcessSession.FailureDetail(error)); RunOnUi(() => { if (!_appClosing && ticket == _notificationGeneration && account == Volatile.Read(ref _accountLoginGeneration)) { _status.Text = "通知语音暂不可用，请检查语音设置。"; } }); }, PrepareZheYinSpeechRuntime);
            _notificationVoice.Speak(text, true);
        }
        catch (Exception error)
        {
            LogDiagnostic("notification_speech_failed", SpeechProcessSession.FailureDetail(error));
            _status.Text = "通知语音暂不可用，请检查语音设置。";
        }
    }

    /// <summary>
    /// Bumping _notificationGeneration invalidates queued UI deliveries and voice error callbacks
    /// that carry the old ticket. Clearing the last text lets the same message be spoken again at
    /// once. Disposing the voice makes the next call build a fresh one.
    /// </summary>
    private void StopNotificationSpeech()
    {
        _notificationGeneration++;
        _lastNotificationText = "";
        _notificationSource = null;
        _notificationVoice?.Dispose();
        _notificationVoice = null;
    }

    internal void StopNotificationSpeechFor(Form source)
    {
        // Announcements from other live windows and surfaces remain uninterrupted.
        if (ReferenceEquals(source, _notificationSource)) { StopNotificationSpeech(); }
    }

    /// <summary>
    /// Returns false when no _personalPlaylistCurrent predicate is stored, and also when the loaded
    /// content belongs to a different playlist id.
    /// </summary>
    private bool IsPersonalPlaylistPage()
    {
        return !string.IsNullOrEmpty(_personalPlaylistPageId)
            && _personalPlaylistContent?.Id == _personalPlaylistPageId
            && (_personalPlaylistCurrent?.Invoke() ?? false);
    }

    /// <summary>
    /// Drops all playlist and favorites browse state and removes playlist pages from the back
    /// stack. Incrementing _favoriteResumeRequest makes pending favorite resumes stale.
    /// </summary>
    private void ClearPersonalPlaylistBrowse()
    {
        var hadPage = !string.IsNullOrEmpty(_personalPlaylistPageId);
        _personalPlaylistPageId = "";
        _personalPlaylistPageName = "";
        _lastPersonalPlaylistId = "";
        _personalPlaylistContent = null;
        _personalPlaylistCurrent = null;
        _personalPlaylistRequest = null;
        _personalPlaylistReturnState = null;
        _favoriteReturnAlbum = null;
        _favoriteResumeRequest++;
        _lastMusicFavoriteKey = "";
        _favoritesViewState = new FavoritesViewState();
        _favoriteVideoResult = null;
        _musicPageBackStack.RemoveAll(page => !string.IsNullOrEmpty(page.PersonalPlaylistId));
        // The visible list is emptied only when a playlist page was actually open.
        if (!hadPage) { return; }
        // Empty no-focus state avoids starting MPV just by leaving the account area.
        _musicResults = [];
        _selectedMusicIndex = 0;
        RefreshMusicList(focusList: false);
    }

    /// <summary>
    /// Does nothing unless the stored liveness predicate still returns true. The return state is
    /// saved only on the first open (??=), so nested opens still return to the original view.
    /// _musicSearchRequestId is incremented to discard in-flight search results. The index is
    /// clamped: 5 songs with selected 9 gives 4, and an empty list gives 0.
    /// </summary>
    private void OpenPersonalPlaylistSongs(PersonalPlaylistContent content, int selected = 0)
    {
        if (_personalPlaylistCurrent?.Invoke() != true) { return; }
        _personalPlaylistReturnState ??= CreateMusicPageState();
        _musicSearchRequestId++;
        _musicPageBackStack.Clear();
        _personalPlaylistContent = content;
        ApplyMusicPageState(PersonalPlaylists.Queue(
            content.Songs,
            Math.Clamp(selected, 0, Math.Max(0, content.Songs.Count - 1))) with
        { PersonalPlaylistId = content.Id, PersonalPlaylistName = content.Name });
        SelectMainPage(_haotingTab);
        RefreshMusicList(resetPosition: true, focusList: false);
    }

    /// <summary>
    /// Reads the return state and playlist id before ClearPersonalPlaylistBrowse wipes them. The id
    /// is restored so the reopened playlist dialog can preselect the playlist just left. That
    /// dialog is opened only while the mine tab, the search request and the account are unchanged.
    /// </summary>
    private void ReturnFromPersonalPlaylist()
    {
        var returnState = _personalPlaylistReturnState;
        var playlistId = _personalPlaylistPageId;
        ClearPersonalPlaylistBrowse();
        _lastPersonalPlaylistId = playlistId;
        if (returnState is not null) { ApplyMusicPageState(returnState); }
        RefreshMusicList(focusList: false);
        SelectMainPage(_mineTab);
        var request = _musicSearchRequestId;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        _ = ShowPersonalPlaylistsAsync(
            stillNeeded: () => CurrentMainPage == _mineTab && request == _musicSearchRequestId
                && accountGeneration == Volatile.Read(ref _accountLoginGeneration));
    }

    /// <summary>
    /// Playlists never changed in this session report revision 0.
    /// </summary>
    private long PersonalPlaylistRevision(string id)
        => _personalPlaylistRevisions.GetValueOrDefault(id);

    /// <summary>
    /// Rebuilds the queue first, because the loop mode chosen by PersonalPlaylists.ModeAfterRemoval
    /// depends on the new song count.
    /// </summary>
    private void PersonalPlaylistChanged(string id, IReadOnlyList<MusicSong> songs)
    {
        UpdatePersonalPlaylistPlaybackQueue(id, songs);
        var mode = PersonalPlaylists.ModeAfterRemoval(_selectedMusicLoopMode, songs.Count);
        if (mode != _selectedMusicLoopMode) { SetMusicLoopMode(mode, false); } else { RefreshMusicControls(); }
    }

    private void UpdatePersonalPlaylistPlaybackQueue(string id, IReadOnlyList<MusicSong> songs)
    {
        // The revision is incremented on every change, even when the playlist is not the one
        // playing.
        _personalPlaylistRevisions[id] = PersonalPlaylistRevision(id) + 1;
        var queue = _musicPlaybackQueueState;
        if (queue?.PersonalPlaylistId == id)
        {
            // Stop this queue's single/random actions while the detached command finishes remotely.
            _musicPlaybackRequestId++;
            CancelPendingMusicPlaybackResolve();
            var found = _currentMusicSong is null ? -1 : FindMusicSongIndex(songs, _currentMusicSong);
            // If the current song was removed, playback stops and the rebuilt queue starts at
            // index 0. Otherwise it keeps the song's new index.
            if (found < 0)
            {
                if (_currentPlaybackIsMusic) { StopCurrentPlayback(true, false); }
                _currentMusicSong = null;
            }
            _musicPlaybackQueueState = PersonalPlaylists.Queue(
                songs,
                Math.Max(0, found)) with { PersonalPlaylistId = id, PersonalPlaylistName = queue.PersonalPlaylistName };
            // Resetting the shuffle order and signature forces a new shuffle over the changed
            // list.
            _musicShuffleOrder = [];
            _musicShuffleSignature = "";
        }
    }

    /// <summary>
    /// Serves as the one entry point for the playlist dialog and the favorites dialog, with
    /// optional songs, batches or a video to add. It waits for a fresh session, then builds a
    /// current predicate (still wanted and same account generation) and a request delegate bound to
    /// that session for the dialog. After the modal closes, it acts on the selection only if
    /// current still holds.
    /// </summary>
    private async Task ShowPersonalPlaylistsAsync(
        MusicSong? adding = null,
        Form? parent = null,
        IReadOnlyList<MusicSong>? batchAdding = null,
        bool favorites = false,
        VideoFavorite? videoAdding = null,
        Func<bool>? stillNeeded = null)
    {
        var owner = parent ?? this;
        Func<bool> stillWanted = () => stillNeeded?.Invoke() ?? true;
        if (!stillWanted()) { return; }
        if (favorites) { _favoriteResumeRequest++; }
        try
        {
            var requestedGeneration = Volatile.Read(ref _accountLoginGeneration);
            var account = await RequireFreshUserSessionAsync(owner);
            if (account is null || !stillWanted()
                || ((batchAdding is not null || favorites) && requestedGeneration != Volatile.Read(ref _accountLoginGeneration))) { return; }
            var generation = Volatile.Read(ref _accountLoginGeneration);
            Func<bool> current = () => stillWanted() && generation == Volatile.Read(ref _accountLoginGeneration);
            Func<string, string, object, CancellationToken, Task<JsonElement>> request = (method, path, body, cancellation)
                => _apiClient.PersonalPlaylistRequestAsync(account, method, path, body, cancellation);
            if (favorites)
            {
                _favoritesViewState.Category = FavoriteCategoryPreference.Read(_settings, account.Username);
                using var page = new MusicFavoritesForm(request, current, adding, _lastMusicFavoriteKey, videoAdding, _favoritesViewState);
                page.CategoryChanged = category =>
                {
                    _settings = FavoriteCategoryPreference.Save(_settings, account.Username, category);
                    _dataStore.SaveSettings(_settings);
                };
                ApplyTheme(page);
                page.ShowDialog(owner);
                if (current() && page.SelectedVideo is { } video)
                {
                    // Closes the calling window only when it is a separate form, never the main
                    // form.
                    if (parent is not null && !ReferenceEquals(parent, this)) { parent.Close(); }
                    await OpenVideoFavoriteAsync(video);
                    return;
                }
                if (current() && page.SelectedAlbum is { } album)
                {
                    _lastMusicFavoriteKey = page.SelectedKey;
                    if (parent is not null && !ReferenceEquals(parent, this)) { parent.Close(); }
                    await OpenMusicFavoriteAsync(album);
                }
                return;
            }
            using var form = new PersonalPlaylistForm(request, current, ApplyTheme, adding, _lastPersonalPlaylistId, batchAdding)
            {
                SharerName = () => _userSession?.Username ?? ""
            };
            ApplyTheme(form);
            form.ShowDialog(owner);
            if (!current()) { return; }
            _lastPersonalPlaylistId = form.SelectedPlaylistId;
            if (form.OpenedPlaylist is { } opened)
            {
                // Stores the request delegate and predicate for the playlist page;
                // OpenPersonalPlaylistSongs checks this predicate before doing anything.
                _personalPlaylistRequest = request;
                _personalPlaylistCurrent = current;
                OpenPersonalPlaylistSongs(opened, 0);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!stillWanted()) { return; }
            // Batch and favorites failures are announced. Failures in the plain playlist dialog
            // are shown in a message box owned by the caller.
            if (batchAdding is not null || favorites)
            {
                Announce((favorites ? "收藏操作失败：" : "加入歌单失败：") + error.Message);
                return;
            }
            ThemedMessageBox.Show(owner, error.Message, "我的歌单", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }
    }

    /// <summary>
    /// Returns null for non-music history items. It prefers the matching full entry from the saved
    /// context results and otherwise uses a song rebuilt from the detail URL, but only if that song
    /// is playable.
    /// </summary>
    private MusicSong? PersonalPlaylistSongFromHistory(PlayHistoryItem item)
    {
        if (!PlayHistoryHelper.IsMusicPlayHistoryItem(item)) { return null; }
        var context = ParseMusicHistoryContext(item.MusicContextJson);
        var song = new MusicSong
        {
            Source = MusicSourceFromHistoryDetailUrl(item.DetailUrl),
            Id = MusicHistoryProgramId(item.DetailUrl),
            Name = string.IsNullOrWhiteSpace(item.EpisodeTitle) ? item.VideoTitle : item.EpisodeTitle,
            ResultType = "song",
            Playable = true
        };
        if (context is not null)
        {
            var index = FindMusicHistoryContextIndex(context.Results, item, song, context.SelectedIndex);
            if (index >= 0 && index < context.Results.Count) { return context.Results[index]; }
        }
        return MusicClient.IsPlayableMusicResult(song) ? song : null;
    }
}
