/*
 * Runs four main-form actions: removing a song from a personal playlist through a server request,
 * reporting playback progress, playing the spoken clock queue, and saving periodic play-history
 * checkpoints. Each one captures request ids, generation counters or object references before an
 * await. It compares them again afterwards, so a result that arrives after the user, account or
 * playback has changed is dropped. Busy flags and a clock gate stop overlapping runs, and finally
 * blocks release them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Sends a POST with action "remove" and the selected song's key. It rebuilds the song and key
    /// lists from the returned playlist, reports the change, and reopens the page if it still shows
    /// that playlist.
    /// </summary>
    private async Task ExecutePersonalPlaylistRemoveAsync()
    {
        if (_personalPlaylistRemoving || !IsPersonalPlaylistPage() ||
            _personalPlaylistRequest is not { } request) return;
        // These values are captured before the modal dialog, which lets other UI events change the
        // page while it is open.
        var content = _personalPlaylistContent;
        var current = _personalPlaylistCurrent;
        var requestId = _musicSearchRequestId;
        var index = SelectedMusicListIndex();
        // Keys and Songs are parallel lists, so one bounds check on Keys covers the Songs lookup
        // below.
        if (index < 0 || index >= content.Keys.Count) return;
        if (ThemedMessageBox.Show(this, $"将“{content.Songs[index].Name}”移出本歌单？不会删除已下载文件。",
                "移出本歌单", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        // If the page, search request or content object changed while the dialog was open, nothing
        // is sent.
        if (!current() || requestId != _musicSearchRequestId ||
            !ReferenceEquals(content, _personalPlaylistContent)) return;
        // The flag is set only after confirmation, and it blocks a second remove until finally
        // clears it.
        _personalPlaylistRemoving = true;
        try
        {
            var data = await request("POST", content.Id,
                new { action = "remove", key = content.Keys[index] }, CancellationToken.None);
            if (!current()) return;
            var playlist = data.GetProperty("playlist");
            var songs = new List<MusicSong>();
            var keys = new List<string>();
            // Songs and keys are filled from the same items in the same order, which keeps them
            // index-aligned.
            foreach (var item in playlist.GetProperty("songs").EnumerateArray())
            {
                songs.Add(PersonalPlaylists.ReadSong(item.GetProperty("song")));
                keys.Add(item.GetProperty("key").GetString()!);
            }
            // The change is reported even when the user has left the page; only the reopen below
            // needs the page to still match.
            PersonalPlaylistChanged(content.Id, songs);
            // Reopens with the removed item's index, which now points at the following song or is
            // past the end.
            if (requestId == _musicSearchRequestId && _personalPlaylistPageId == content.Id)
                OpenPersonalPlaylistSongs(new PersonalPlaylistContent(content.Id,
                    playlist.GetProperty("name").GetString()!, songs, keys,
                    data.GetProperty("revision").GetInt64()), index);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (current()) Announce("移出失败，请刷新后重试：" + error.Message); }
        finally { _personalPlaylistRemoving = false; }
    }

    async Task UpdateNativeProgressLabelAsync()
    {
        // Incrementing makes this call the newest, so an earlier in-flight call fails the id check
        // below and drops its result.
        var requestId = ++_progressReportRequest;
        var playbackGeneration = _playbackRequestGeneration;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        if (!IsPlayingActiveInternal())
        {
            Announce("当前没有正在播放的内容。");
            return;
        }

        double? position = null;
        double? duration = null;
        var isLive = _currentPlaybackIsLive;
        try
        {
            // The IPC path is copied so that both concurrent mpv queries use the same path even if
            // the field changes.
            if (_playerBackend == "mpv" && !string.IsNullOrEmpty(_mpvIpcPath))
            {
                var ipcPath = _mpvIpcPath;
                var mpvProperties = await Task.WhenAll(
                    QueryMpvNumberPropertyAsync(ipcPath, "time-pos", CancellationToken.None),
                    QueryMpvNumberPropertyAsync(ipcPath, "duration", CancellationToken.None));
                position = mpvProperties[0];
                duration = mpvProperties[1];
            }
            else if (_playerBackend == "vlc")
            {
                // VLC uses a cached progress snapshot, so no await happens on this branch.
                var vlcProgress = _vlcProgress;
                position = vlcProgress?.Latest.Position;
                duration = _vlcProgress?.Latest.Duration;
            }
            else if (_playerBackend == "native" && !string.IsNullOrEmpty(_nativeMediaAlias))
            {
                // MCI reports milliseconds; for example 90500 becomes 90.5 seconds. A negative
                // position or a non-positive length leaves the value null.
                var positionMs = MciStatusInt(_nativeMediaAlias, "position");
                var durationMs = MciStatusInt(_nativeMediaAlias, "length");
                if (positionMs >= 0)
                    position = positionMs / 1000.0;
                if (durationMs > 0)
                    duration = durationMs / 1000.0;
            }
        }
        catch
        {
            // MCI may not support queries for this file format.
        }

        // The result is discarded if the form closed, a newer report started, playback or account
        // changed, or nothing is playing any more.
        if (IsDisposed || _appClosing || requestId != _progressReportRequest ||
            playbackGeneration != _playbackRequestGeneration ||
            accountGeneration != Volatile.Read(ref _accountLoginGeneration) ||
            !IsPlayingActiveInternal()) return;
        SetStatus(PlaybackProgressText(position, duration, isLive, _paused));
    }

    /// <summary>
    /// Returns true only after the whole queue has played. Automatic requests are filtered by
    /// scheme, enabled hours and the last saved slot.
    /// </summary>
    private async Task<bool> RequestHaozhuiClockAsync(
        ClockTrigger trigger, DateTimeOffset at)
    {
        if (_appClosing || IsDisposed || Disposing) return false;
        // Automatic announcements yield while network time sync is busy; shortcut requests still
        // go ahead.
        if (_networkTimeSyncBusy && trigger == ClockTrigger.Automatic) return false;
        var local = TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local);
        int hour = local.Hour, minute = local.Minute;
        // Scheme 0 turns automatic announcements off; out-of-range settings are clamped before
        // use.
        var scheme = Math.Clamp(_settings.ClockAutomaticScheme, 0, 2);
        if (trigger == ClockTrigger.Automatic && (scheme == 0 ||
            !HaozhuiClockPolicy.IsHourEnabled(
                Math.Clamp(_settings.ClockStartHour, 0, 23),
                Math.Clamp(_settings.ClockEndHour, 0, 23), hour))) return false;
        // Only the shortcut queue uses the minute; any other trigger gets the scheme's hourly
        // queue.
        var queue = trigger == ClockTrigger.Shortcut
            ? HaozhuiClockPolicy.ManualQueue(
                hour, minute, _settings.ClockTwelveHour)
            : HaozhuiClockPolicy.AutomaticQueue(
                scheme, hour, _settings.ClockTwelveHour);
        if (queue.Count == 0) { Announce("当前报时方案已关闭。"); return false; }
        // The slot key is saved in settings, so the same slot is not announced twice, even after a
        // restart.
        var slot = trigger == ClockTrigger.Automatic
            ? HaozhuiClockPolicy.SlotKey(at) : "";
        if (trigger == ClockTrigger.Automatic &&
            slot == _settings.ClockLastAutomaticSlot) return false;
        // Anything other than Accepted is reported with a message, and the default arm covers any
        // remaining gate result.
        var gate = _haozhuiClockGate.TryStart(trigger, slot, DateTimeOffset.Now);
        if (gate != ClockGateResult.Accepted)
        {
            _haozhuiClockRecentResult = gate switch
            {
                ClockGateResult.AutomaticPriority => "整点自动报时优先",
                ClockGateResult.Busy => "正在报时，已拒绝重复请求",
                ClockGateResult.Cooldown => "报时刚结束，请稍候1秒",
                _ => "本时段已经自动报时"
            };
            Announce(_haozhuiClockRecentResult);
            return false;
        }
        // The source is stored in a field so other code can cancel it; finally compares references
        // to see whether this request still owns it.
        var requestCts = new CancellationTokenSource();
        _haozhuiClockPlaybackCts = requestCts;
        HaozhuiClockVolumeLease? volumeLease = null;
        try
        {
            if (!HaozhuiClockMaterialRepository.IsComplete())
            {
                if (!requestCts.IsCancellationRequested)
                {
                    _haozhuiClockRecentResult = "素材未完成";
                    Announce("好追时钟素材未完成，请先进入好追时钟下载并校验素材。");
                }
                return false;
            }
            if (requestCts.IsCancellationRequested) return false;
            if (trigger == ClockTrigger.Automatic)
            {
                // The slot is saved before playback starts, so a stopped or failed announcement
                // still uses up the slot. The in-memory settings change only after the save
                // succeeds.
                var startedSettings = _settings with { ClockLastAutomaticSlot = slot };
                _dataStore.SaveSettings(startedSettings);
                if (requestCts.IsCancellationRequested) return false;
                _settings = startedSettings;
            }
            // The lease gets read and write access to the playback volume; it is disposed in
            // finally.
            volumeLease = new HaozhuiClockVolumeLease(
                () => _volume,
                value => SetPlaybackVolume(value, false));
            if (requestCts.IsCancellationRequested) return false;
            _haozhuiClockVolumeLease = volumeLease;
            Announce(trigger == ClockTrigger.Automatic
                ? "开始整点报时。" : "开始报时。");
            // Cancellation is turned into an OperationCanceledException, which the handler below
            // treats as a stop.
            requestCts.Token.ThrowIfCancellationRequested();
            await PlayHaozhuiClockQueueAsync(queue, requestCts.Token);
            requestCts.Token.ThrowIfCancellationRequested();
            if (requestCts.IsCancellationRequested) return false;
            _haozhuiClockRecentResult = "报时完成";
            Announce("报时完成。");
            return true;
        }
        catch (OperationCanceledException)
        {
            // The stopped status is recorded only if no newer request has replaced this one.
            if (ReferenceEquals(_haozhuiClockPlaybackCts, requestCts) &&
                !_appClosing && !IsDisposed)
                _haozhuiClockRecentResult = "报时已停止";
            return false;
        }
        catch (Exception error)
        {
            if (!requestCts.IsCancellationRequested)
            {
                _haozhuiClockRecentResult = "报时失败：" + error.Message;
                Announce(_haozhuiClockRecentResult);
            }
            return false;
        }
        finally
        {
            // Only the owning request clears the shared fields and calls Finish on the gate.
            // Without this check, a stale request could end a newer one's run.
            var currentRequest = ReferenceEquals(
                _haozhuiClockPlaybackCts, requestCts);
            if (currentRequest) _haozhuiClockPlaybackCts = null;
            if (ReferenceEquals(_haozhuiClockVolumeLease, volumeLease))
                _haozhuiClockVolumeLease = null;
            // The nested finally still disposes the source and finishes the gate if disposing the
            // lease throws.
            try { volumeLease?.Dispose(); }
            finally
            {
                requestCts.Dispose();
                if (currentRequest)
                    _haozhuiClockGate.Finish(DateTimeOffset.Now);
            }
        }
    }

    /// <summary>
    /// Saves the current playback position as a history checkpoint, then syncs it as listen or
    /// watch progress. It skips when paused, when another save is running, or when the account
    /// changed.
    /// </summary>
    private async Task SavePeriodicPlayHistoryAsync()
    {
        if (_historySaveRunning || _paused || _appClosing || !IsPlayingActiveInternal() ||
            _activeHistoryItem is null ||
            _activeHistoryAccountGeneration != Volatile.Read(ref _accountLoginGeneration) ||
            !ShouldSavePlayHistory(_activeHistoryIsLive, _activeHistoryIsReplay)) return;
        _historySaveRunning = true;
        var active = _activeHistoryItem;
        var owner = _activeListenHistoryOwner;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var dataStore = _dataStore;
        // The delete generation is captured so that a history deletion during the save makes
        // Current false and stops later steps.
        var generation = dataStore.HistoryDeleteGeneration;
        var control = _playbackControlVersion;
        // Current is checked after every await; any pause, item change, account change, deletion
        // or playback control change stops the save.
        bool Current() => !_appClosing && !IsDisposed && !_paused &&
            ReferenceEquals(_activeHistoryItem, active) &&
            accountGeneration == Volatile.Read(ref _accountLoginGeneration) &&
            generation == dataStore.HistoryDeleteGeneration &&
            control == _playbackControlVersion;
        try
        {
            // The progress version is read off the UI thread and passed on to
            // SaveHistoryCheckpoint.
            var progressVersion = await Task.Run(() => dataStore.HistoryProgressVersion(owner, active));
            if (!Current()) return;
            long position, duration;
            if (_playerBackend == "mpv")
            {
                var timePos = await QueryMpvNumberPropertyAsync(_mpvIpcPath, "time-pos", CancellationToken.None);
                var total = await QueryMpvNumberPropertyAsync(_mpvIpcPath, "duration", CancellationToken.None);
                // mpv values are skipped if either is missing or the duration is zero or negative.
                if (timePos is null || total is null || total.Value <= 0d) return;
                // Converts seconds to milliseconds and clamps at zero; the cast truncates, so
                // 12.3456 seconds becomes 12345.
                position = (long)Math.Max(0d, timePos.Value * 1000d);
                duration = (long)(total.Value * 1000d);
            }
            else
            {
                position = CurrentPlaybackPositionMs(DateTimeOffset.Now.ToUnixTimeMilliseconds());
                duration = CurrentPlaybackDurationMs();
                if (duration <= 0) return;
            }
            if (!Current()) return;
            UpdatePlaybackProgressSnapshot(position, duration);
            if (_currentPlaybackIsMusic && _playerBackend == "mpv")
                RecordMeasuredMusicProgress(position, duration);
            var snapshot = active with { PositionMs = position, DurationMs = duration, UpdatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            // Non-music items are not saved again when they match the last local watch checkpoint;
            // music items are always saved.
            if (!PlayHistoryHelper.IsMusicPlayHistoryItem(snapshot) && SameLocalWatchCheckpoint(snapshot)) return;
            await Task.Run(() => dataStore.SaveHistoryCheckpoint(owner, snapshot, progressVersion));
            if (!Current()) return;
            if (PlayHistoryHelper.IsMusicPlayHistoryItem(snapshot))
            {
                _lastLocalListenCheckpoint = snapshot;
                await SyncListenProgressAsync();
            }
            else
            {
                _lastLocalWatchCheckpoint = snapshot;
                await SyncWatchProgressAsync();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            OperationCanceledException or TimeoutException)
        {
            LogDiagnostic("history_periodic_save_failed", error.GetType().Name);
        }
        finally { _historySaveRunning = false; }
    }
}
