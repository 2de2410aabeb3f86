/*
 * Runs the main form's lifetime from first show to final close. A full-window label covers the UI
 * while OnShown runs the startup update check and the first agreement; CompleteStartupGate then
 * reveals the UI and starts timers, sync calls and listeners. Closing takes two passes: the first
 * cancels the close, sets _appClosing, tears down resources and awaits clock retirement and the
 * settings flush, then posts Close again so the second pass goes through. Playback status uploads
 * are chained one after another. The file also tracks download cancellation, builds download
 * result text, recovers interrupted batches and runs a long-poll announcement listener.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Hides the page host, navigation and menu, then fills the client area with a focusable label
    /// that carries an accessible name, so a screen reader has something to announce. The label
    /// copies its font and colors from _list and stays until CompleteStartupGate removes it.
    /// </summary>
    private void ShowStartupGate()
    {
        _mainPageHost.Visible = false;
        _mainNavigation.Visible = false;
        _mainMenu.Visible = false;
        _startupGate = new Label
        {
            Dock = DockStyle.Fill,
            Text = "正在检查更新，请稍候",
            TextAlign = ContentAlignment.MiddleCenter,
            TabStop = true,
            AccessibleName = "正在检查更新，请稍候",
            Font = _list.Font,
            ForeColor = _list.ForeColor,
            BackColor = _list.BackColor
        };
        Controls.Add(_startupGate);
        // Puts the label at the top of the z-order so it sits over any sibling that is still
        // visible.
        _startupGate.BringToFront();
    }

    private void CompleteStartupGate()
    {
        // Once closing has begun or the form is disposed, nothing is shown or started.
        if (_appClosing || IsDisposed)
        {
            return;
        }
        // The field is cleared before the label is disposed, so a repeated call finds null and
        // skips the removal.
        var gate = _startupGate;
        _startupGate = null;
        if (gate is not null)
        {
            Controls.Remove(gate);
            gate.Dispose();
        }
        _mainPageHost.Visible = true;
        _mainNavigation.Visible = true;
        _mainMenu.Visible = true;
        UpdateTabAccessibility();
        FocusTabsForReader();
        RegisterGlobalShortcuts();
        // Global shortcuts, the clock schedule, its timer and the live catalog refresh start only
        // here, after the gate is gone.
        ReconcileHaozhuiClockSchedule(true);
        _haozhuiClockTimer.Start();
        _liveCatalogActivated = true;
        RefreshLiveCatalogInBackgroundAsync(false);
    }

    protected override void OnShown(EventArgs e)
    {
        // In smoke test mode the whole startup sequence is skipped, so no update check, sync or
        // timer runs.
        base.OnShown(e);
        if (_smokeTestMode)
        {
            return;
        }

        _startupGate?.Focus();
        // BeginInvoke lets the form finish showing before the startup work runs. The lambda is an
        // async void delegate, so nothing awaits it or sees its exceptions.
        BeginInvoke(new Action(async () =>
        {
            // The flag is set before the check starts, so a later entry into this lambda skips the
            // update check.
            if (!_startupUpdateCheckStarted)
            {
                _startupUpdateCheckStarted = true;
                // The update check gets a 15-second timeout. The token source is disposed when
                // this if block ends, which is after the await.
                using var startupUpdateTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await CheckUpdateAsync(false, this, true, startupUpdateTimeout.Token, true);
                if (_appClosing)
                {
                    return;
                }
            }
            // If the agreement step returns false, the form closes and none of the later services
            // start.
            if (!await EnsureFirstManagedAgreementAsync())
            {
                Close();
                return;
            }
            if (_appClosing)
            {
                return;
            }
            CompleteStartupGate();
            PromptRecoverInterruptedDownloads();
            RefreshPlaybackSkipRulesInBackground();
            // The sync calls and both listeners start only after the session refresh has been
            // awaited.
            await RefreshCurrentUserSessionAsync(null, false, false);
            // Closing can begin during any await, so each await is followed by a check of the
            // closing and disposal state before timers or controls are touched.
            if (_appClosing || IsDisposed || Disposing)
            {
                return;
            }
            SyncSearchHistoryAsync();
            SyncSourceOrderAsync();
            SyncClockAsync();
            SyncListenProgressAsync();
            SyncWatchProgressAsync();
            StartAnnouncementListener();
            StartChatNoticeListener();
            await ShowUnreadChatDialogOnStartupAsync();
            if (_appClosing || IsDisposed || Disposing)
            {
                return;
            }
            // The playback access timer starts together with the account refresh timer and is
            // gated only by the account timer's Enabled state. Each Enabled check keeps a timer
            // that is already running from being restarted.
            if (!_accountRefreshTimer.Enabled)
            {
                _accountRefreshTimer.Start();
                _playbackAccessTimer.Start();
            }
            if (!_onlineHeartbeatTimer.Enabled)
            {
                _onlineHeartbeatTimer.Start();
            }
            if (!_playbackStatusTimer.Enabled)
            {
                _playbackStatusTimer.Start();
            }
            await EnsureAutomaticDiagnosticSessionMarkerAsync();
            if (_appClosing)
            {
                return;
            }
            // The diagnostic upload timer starts only after the session marker call has finished
            // and the app is not closing.
            if (!_automaticDiagnosticUploadTimer.Enabled)
            {
                _automaticDiagnosticUploadTimer.Start();
            }
        }));
    }

    /// <summary>
    /// Returns a completed task when closing, not playing, or no status is stored. Otherwise it
    /// re-sends the last stored tuple with "paused" or "playing", chosen by _paused, through the
    /// same queue.
    /// </summary>
    private Task UploadPlaybackStatusAsync()
    {
        if (_appClosing || !IsPlayingActiveInternal() || !_activePlaybackStatus.HasValue)
        {
            return Task.CompletedTask;
        }
        var playback = _activePlaybackStatus.Value;
        return QueuePlaybackStatusAsync(playback, _paused ? "paused" : "playing");
    }

    private async Task SendOnlineHeartbeatAsync()
    {
        // Activity reporting starts before the session check, so it runs even with no logged-in
        // user.
        StartCurrentActivityReporting();
        if (_appClosing || _userSession is null)
        {
            return;
        }
        try
        {
            // Any failure of the authenticated request is swallowed, so the heartbeat never throws
            // to its caller.
            await ExecuteAuthenticatedRequestAsync(
                (session, cancellationToken) => _apiClient.SendOnlineHeartbeatAsync(session, cancellationToken));
        }
        catch
        {
        }
    }

    private void ReportPlaybackStarted()
    {
        // Local playback reports a fixed local title and the source "local" instead of looking up
        // song or channel details.
        if (LocalPlayback)
        {
            _activePlaybackStatus = (_currentPlaybackIsMusic ? "music" : "video", _currentPlaybackIsMusic ? "本地音乐" : "本地视频", "local");
            _ = UploadPlaybackStatusAsync();
            return;
        }
        // Music takes precedence over live: a live music item is reported as "music". Everything
        // else is "video".
        var type = _currentPlaybackIsMusic ? "music" : _currentPlaybackIsLive ? "live_tv" : "video";
        var title = _currentPlaybackIsMusic && _currentMusicSong is not null
            ? MusicClient.MusicSongTitle(_currentMusicSong)
            : _currentVideoTitle;
        // The source name comes from the song, the live channel or the playback source, in that
        // order, and becomes an empty string when the chosen object is null.
        var sourceName = _currentPlaybackIsMusic
            ? _currentMusicSong?.Source ?? ""
            : _currentPlaybackIsLive ? _currentLiveChannel?.Name ?? "" : _playbackSource?.Name ?? "";
        // The tuple is kept in _activePlaybackStatus so later calls to UploadPlaybackStatusAsync
        // can resend it. The upload task here is discarded.
        _activePlaybackStatus = (type, title, sourceName);
        _ = UploadPlaybackStatusAsync();
    }

    private Task QueuePlaybackStatusAsync((string Type, string Title, string SourceName) playback, string state)
    {
        // The activity owner and the current playback are recorded before the session check, so
        // activity reporting sees them even when logged out. State "stopped" clears the playback
        // to null.
        _currentActivityOwner = Volatile.Read(ref _accountLoginGeneration);
        _currentActivityPlayback = state == "stopped" ? null : (playback.Type, playback.Title, playback.SourceName, state);
        StartCurrentActivityReporting();
        if (_userSession is not { } owningSession)
        {
            return Task.CompletedTask;
        }
        var uploadOwner = Volatile.Read(ref _accountLoginGeneration);
        // Each upload is chained onto the previous tail, so uploads go out one at a time in call
        // order. For example, calls with "playing" then "paused" make the paused upload wait for
        // the playing one. The returned task is the new tail.
        _playbackStatusUploadTask = SendPlaybackStatusAfterAsync(
            _playbackStatusUploadTask, owningSession, uploadOwner, playback, state);
        return _playbackStatusUploadTask;
    }

    /// <summary>
    /// After its predecessor finishes, the upload is sent only if the login generation is unchanged
    /// and the current session's username matches the owner, ignoring case. If a user logs out and
    /// another logs in while an upload waits, the generation differs and the upload is dropped. The
    /// upload uses the current session object, not the captured one, and every exception is
    /// swallowed.
    /// </summary>
    private async Task SendPlaybackStatusAfterAsync(
        Task previous, UserSession owner, int generation,
        (string Type, string Title, string SourceName) playback, string state)
    {
        try
        {
            await previous;
            var current = _userSession;
            if (generation != Volatile.Read(ref _accountLoginGeneration) ||
                current is null || !current.Username.Equals(owner.Username, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            await _apiClient.UploadPlaybackStatusAsync(
                current, playback.Type, playback.Title, playback.SourceName, state, "desktop");
        }
        catch
        {
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // The session is refreshed on activation only when the account timer runs and a user is
        // logged in.
        if (_appClosing || _smokeTestMode || !_accountRefreshTimer.Enabled || _userSession is null)
        {
            return;
        }
        var now = Environment.TickCount64;
        // Throttles activation refreshes to one per 30 seconds of TickCount64. For example,
        // activations at 100000 ms then 120000 ms differ by 20000, so the second is skipped; one
        // at 131000 ms refreshes and resets the stamp.
        if (now - _lastAccountActivationRefreshAtMs < 30000L)
        {
            return;
        }
        _lastAccountActivationRefreshAtMs = now;
        _ = RefreshCurrentUserSessionAsync(null, false, false);
    }

    /// <summary>
    /// Retires the clock timer, then awaits the retirement task. It also awaits the preparation
    /// task and ignores its errors, then flushes settings. A failure in the retirement or the flush
    /// reaches OnFormClosing, which shows it as a warning.
    /// </summary>
    private async Task FinishClockExitAsync()
    {
        RetireClockTimer();
        var retirement = _clockRetirement;
        var preparation = _clockPreparing;
        if (retirement is not null)
        {
            await retirement;
        }
        if (preparation is not null)
        {
            try
            {
                await preparation;
            }
            catch
            {
            }
        }
        await _dataStore.FlushSettingsAsync();
    }

    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // Second pass: all exit work has finished, so the base close proceeds and the form really
        // closes.
        if (_clockExitReady)
        {
            base.OnFormClosing(e);
            return;
        }
        // e.Cancel must be set before the first await, because the caller reads it as soon as this
        // async void method yields.
        e.Cancel = true;
        // Close attempts that arrive while the first pass is still waiting are cancelled and
        // otherwise ignored.
        if (_clockExitWaiting)
        {
            return;
        }
        _clockExitWaiting = true;
        _appClosing = true;
        // FinishClockExitAsync runs synchronously up to its first await, so the clock timer is
        // retired before the other resources are torn down.
        var exit = FinishClockExitAsync();
        CloseApplicationResources();
        try
        {
            await exit;
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                ThemedMessageBox.Show(this, "设置保存失败：" + ex.Message, VideoTabTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Set even after a failed flush, so the reposted Close always ends the form instead of
        // looping.
        _clockExitReady = true;
        if (!IsDisposed)
        {
            // The Close is posted through BeginInvoke, so the second pass runs after this handler
            // has returned.
            BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Stops every timer, listener, download, playback, bundled player, speech engine and child
    /// process in one pass. Each step is a cancel or stop call, so the order does not wait on any
    /// of them.
    /// </summary>
    private void CloseApplicationResources()
    {
        _appClosing = true;
        InvalidateVBusAccountOperations();
        Interlocked.Increment(ref _doudizhuSpeechSession);
        _doudizhuForm?.Close();
        _novelReader?.Deactivate();
        _ = CloseCurrentActivityAsync();
        _startupSoundCancellation.Cancel();
        CancelActiveDownload();
        CancelLiveCatalogLoad();
        _accountRefreshTimer.Stop();
        _playbackAccessTimer.Stop();
        _onlineHeartbeatTimer.Stop();
        _playbackStatusTimer.Stop();
        _historySaveTimer.Stop();
        _startupUpdateRetryTimer.Stop();
        _automaticDiagnosticUploadTimer.Stop();
        _playbackSkipTimer.Stop();
        _haozhuiClockTimer.Stop();
        ClearMusicSleepTimer(false);
        StopHaozhuiClock();
        StopAnnouncementListener();
        StopChatNoticeListener();
        CloseAllTemporarySounds();
        UnregisterGlobalShortcuts();
        CancelAutoMusicAnalysis(true);
        _musicDirectLinkRequestId += 1;
        StopCurrentPlayback(true);
        KillBundledPlayerProcesses();
        CloseZheYinSpeech();
        OwnedChildProcesses.Shutdown();
    }

    /// <summary>
    /// Repeats several teardown steps from CloseApplicationResources, such as the download cancel,
    /// playback stop, player process kill and temporary sounds. It also disposes the tray icon with
    /// its menu and the protected icon, and cleans this process's temporary asset files before the
    /// base handler runs.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        CancelResourceSearch();
        _trayIcon?.ContextMenuStrip?.Dispose();
        _trayIcon?.Dispose();
        _trayIcon = null;
        CancelHaokanLineLoad();
        _appClosing = true;
        InvalidateVBusAccountOperations();
        CancelActiveDownload();
        StopCurrentPlayback(true);
        KillBundledPlayerProcesses();
        CloseAllTemporarySounds();
        ProtectedAssetStore.CleanupCurrentProcessTemporaryFiles();
        _protectedAppIcon?.Dispose();
        _protectedAppIcon = null;
        base.OnFormClosed(e);
    }

    private void QueueAccountRefreshAfterSystemResume()
    {
        // The exchange works as a gate: the first caller swaps in 1 and proceeds, while later
        // callers get 1 back and return until the refresh resets the flag to 0.
        if (_appClosing || _smokeTestMode || Interlocked.Exchange(ref _resumeAccountRefreshPending, 1) != 0)
        {
            return;
        }
        RunOnUi(() => _ = RefreshAccountAfterSystemResumeAsync());
    }

    /// <summary>
    /// Waits 1.2 seconds, then refreshes the session and reads the success flag from Item2. If that
    /// fails while a user is still logged in, it retries once after 5 seconds.
    /// </summary>
    private async Task RefreshAccountAfterSystemResumeAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1200));
            if (_appClosing)
            {
                return;
            }
            var success = (await RefreshCurrentUserSessionAsync(null, false, false)).Item2;
            if (!success && _userSession is not null && !_appClosing)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (!_appClosing)
                {
                    await RefreshCurrentUserSessionAsync(null, false, false);
                }
            }
            if (!_appClosing)
            {
                // Stop then Start resets each timer's countdown, so the next tick comes a full
                // interval after this resume refresh.
                _accountRefreshTimer.Stop();
                _playbackAccessTimer.Stop();
                _accountRefreshTimer.Start();
                _playbackAccessTimer.Start();
            }
        }
        finally
        {
            // Reset in finally, so an exception does not leave the gate closed for later resumes.
            Interlocked.Exchange(ref _resumeAccountRefreshPending, 0);
        }
    }

    /// <summary>
    /// Registers the download's token source and batch id. If closing has already begun, the source
    /// is cancelled at once, so a download that starts during shutdown stops right away.
    /// </summary>
    private void SetActiveDownloadCancellation(CancellationTokenSource cts, string batchId = "")
    {
        _activeDownloadCts = cts;
        _activeDownloadBatchId = batchId;
        if (_appClosing)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // 清理阶段的取消无需阻止进程退出。
            }
        }
    }

    private void ClearActiveDownloadCancellation(CancellationTokenSource cts)
    {
        // Clears only when the stored source is the same instance, so a finishing download cannot
        // wipe a newer download's registration.
        if (ReferenceEquals(_activeDownloadCts, cts))
        {
            _activeDownloadCts = null;
            _activeDownloadBatchId = "";
        }
    }

    private void CancelActiveDownload()
    {
        try
        {
            _activeDownloadCts?.Cancel();
        }
        catch
        {
            // 关闭过程中的取消操作允许幂等失败。
        }
        // A non-empty batch id means a batch is running, so its stored records are marked
        // terminated in the background.
        if (_activeDownloadBatchId.Length > 0)
        {
            _ = MarkPendingBatchTerminatedAsync(_activeDownloadBatchId);
        }
        // With a source still registered, _downloadRunning is left set; the download's own
        // finally, as in ResumeInterruptedDownloadsAsync, resets it.
        if (_activeDownloadCts is null)
        {
            _downloadRunning = false;
        }
    }

    private void MoveDownloadToBackground(Form progressDialog, Action allowClose)
    {
        // allowClose runs before Close, so it takes effect before the dialog closes.
        allowClose();
        Announce("下载已转入后台，可在下载管理查看。");
        progressDialog.Close();
    }

    private static bool IsCanceledDownloadResult(DownloadItemResult result)
    {
        // Cancellation is detected only by a substring in the error message, ignoring case.
        return !result.Success && result.ErrorMessage.Contains("取消", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a raw reason to a fixed message by keyword group, checked in order: cancel, space or
    /// disk, save or access or permission, network or timeout or connect, line or address or parse,
    /// and otherwise a generic message. Order decides ties: "access timeout" hits the save group
    /// before the network group. Null becomes an empty string and gets the generic message.
    /// </summary>
    private static string SanitizeDownloadFailureReason(string reason)
    {
        var text = (reason ?? "").Trim();
        if (text.Contains("取消", StringComparison.OrdinalIgnoreCase))
        {
            return "用户已取消下载。";
        }
        if (text.Contains("空间", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("disk", StringComparison.OrdinalIgnoreCase))
        {
            return "磁盘空间不足，请清理空间后重试。";
        }
        if (text.Contains("保存", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("access", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            return "文件保存失败，请检查下载目录权限后重试。";
        }
        if (text.Contains("网络", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("connect", StringComparison.OrdinalIgnoreCase))
        {
            return "网络连接失败，请检查网络后重试。";
        }
        if (text.Contains("线路", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("地址", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("解析", StringComparison.OrdinalIgnoreCase))
        {
            return "当前线路无法下载，请稍后重试或更换线路。";
        }
        return "下载未完成，请稍后重试。";
    }

    private static string BuildSingleDownloadResultMessage(string itemKind, string title, DownloadItemResult result)
    {
        // Blank kind and title fall back to default labels.
        var label = string.IsNullOrWhiteSpace(itemKind) ? "内容" : itemKind.Trim();
        var safeTitle = string.IsNullOrWhiteSpace(title) ? "下载内容" : title.Trim();
        if (!result.Success)
        {
            return $"内容类型：{label}{Environment.NewLine}标题：{safeTitle}{Environment.NewLine}原因：{SanitizeDownloadFailureReason(result.ErrorMessage)}";
        }

        // On success the size comes from FileInfo, and shows as unknown if the file no longer
        // exists at the reported path.
        var info = new FileInfo(result.FilePath);
        return
            $"内容类型：{label}{Environment.NewLine}标题：{safeTitle}{Environment.NewLine}文件大小：{(info.Exists ? Utils.FormatBytes(info.Length) : "未知")}{Environment.NewLine}保存路径：{result.FilePath}";
    }

    private static void ShowSingleDownloadResult(IWin32Window owner, string itemKind, string title, DownloadItemResult result)
    {
        ThemedMessageBox.Show(
            owner,
            BuildSingleDownloadResultMessage(itemKind, title, result),
            result.Success ? "下载成功" : "下载失败",
            MessageBoxButtons.OK,
            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private static string BuildBatchDownloadResultMessage(
        string category,
        int success,
        int failed,
        int canceled,
        string elapsed,
        string root,
        IReadOnlyList<BatchDownloadFailure> failures)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("类别：").Append(category).AppendLine();
        // Negative counts are shown as 0.
        builder.Append("成功：").Append(Math.Max(0, success))
            .Append("，失败：").Append(Math.Max(0, failed))
            .Append("，取消：").Append(Math.Max(0, canceled)).AppendLine();
        builder.Append("耗时：").Append(elapsed).AppendLine();
        builder.Append("保存根目录：").Append(root);

        const int maxDisplay = 5;
        // At most five failures are listed, each through its string form. With eight failures,
        // five lines appear and the other three are left out with no count.
        var shown = Math.Min(maxDisplay, failures.Count);
        if (shown > 0)
        {
            builder.AppendLine().Append("失败原因：");
            for (var i = 0; i < shown; i++)
            {
                builder.AppendLine().Append(failures[i]);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Returns true only when the retry button closed the dialog and retry was offered. Escape and
    /// the done button return false.
    /// </summary>
    private bool ShowBatchDownloadResult(IWin32Window owner, string message, bool canRetry)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "批量下载结果",
            Width = 580,
            Height = 390,
            StartPosition = FormStartPosition.CenterParent,
            KeyPreview = true
        };
        var result = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = message,
            AccessibleName = "批量下载结果"
        };
        // RightToLeft flow puts the done button at the far right with retry to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var done = new Button { Text = "知道了", Width = 90, DialogResult = DialogResult.Cancel };
        var retry = new Button { Text = "重试失败项", Width = 110, DialogResult = DialogResult.OK, Visible = canRetry };
        buttons.Controls.Add(done);
        buttons.Controls.Add(retry);
        dialog.Controls.Add(result);
        dialog.Controls.Add(buttons);
        // With retry offered, Enter triggers retry; otherwise it closes like done.
        dialog.AcceptButton = canRetry ? retry : done;
        dialog.CancelButton = done;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => (canRetry ? retry : done).Focus();
        // The && canRetry guard keeps a hidden retry button from ever counting as a retry.
        return dialog.ShowDialog(owner) == DialogResult.OK && canRetry;
    }

    private void QueueBackgroundDownloadResult(string title, string message, MessageBoxIcon icon, Func<Task>? retry = null)
    {
        // Results wait in a FIFO queue and are shown one per call to
        // ShowNextPendingDownloadResultAsync.
        _pendingDownloadResults.Enqueue(new PendingDownloadResult(title, message, icon, retry));
        Announce("后台下载已完成，有待查看的下载结果。");
    }

    private async Task ShowNextPendingDownloadResultAsync(IWin32Window owner)
    {
        if (_pendingDownloadResults.Count == 0)
        {
            Announce("没有待查看的下载结果。");
            return;
        }
        // Takes the oldest result. Entries with a retry delegate get the batch dialog with a retry
        // button; the rest get a message box that never retries.
        var result = _pendingDownloadResults.Dequeue();
        var shouldRetry = result.Retry is not null
            ? ShowBatchDownloadResult(owner, result.Message, canRetry: true)
            : ShowPendingSingleDownloadResult(owner, result);
        if (shouldRetry && result.Retry is not null)
        {
            // The retry is awaited here, so a retried batch runs before this method completes.
            await result.Retry();
        }
    }

    private static bool ShowPendingSingleDownloadResult(IWin32Window owner, PendingDownloadResult result)
    {
        ThemedMessageBox.Show(owner, result.Message, result.Title, MessageBoxButtons.OK, result.Icon);
        return false;
    }

    private void RestoreDownloadOriginFocus(bool music)
    {
        Control list = music ? _musicList : _list;
        // Focus is skipped when the list is disposed or cannot take focus.
        if (!list.IsDisposed && list.CanFocus)
        {
            list.Focus();
        }
    }

    private async void PromptRecoverInterruptedDownloads()
    {
        // Runs once per form. The flag is set before the await, so overlapping calls also skip.
        if (_downloadRecoveryChecked)
        {
            return;
        }
        _downloadRecoveryChecked = true;
        try
        {
            // 应用关闭是中断任务的唯一正常原因；启动时只清理遗留记录。
            await Task.Run(() => _dataStore.TerminateDownloadBatch(null));
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !_appClosing)
            {
                Announce("未能清理已终止的下载任务：" + ex.Message);
            }
        }
    }

    private async Task ResumeInterruptedDownloadsAsync(IReadOnlyList<EpisodeDownloadRecord> pending)
    {
        // Does nothing while another download runs or the list is empty, or when the VIP or
        // download folder check fails.
        if (_downloadRunning || pending.Count == 0)
        {
            return;
        }
        if (!await EnsureVipForPlaybackOrDownloadAsync(this) || !await EnsureDownloadRootDirForDownloadAsync("", "", null))
        {
            return;
        }

        _downloadRunning = true;
        // A new batch id is stamped onto every pending record, so CancelActiveDownload can mark
        // exactly this batch terminated.
        var batchId = Guid.NewGuid().ToString("N");
        // Keys are compared ordinally, so keys that differ only in case stay distinct.
        var keys = pending.Select(record => record.Key).ToHashSet(StringComparer.Ordinal);
        var cancellation = new CancellationTokenSource();
        SetActiveDownloadCancellation(cancellation, batchId);
        var success = 0;
        var failed = 0;
        var failures = new List<BatchDownloadFailure>();
        var failedRecords = new List<EpisodeDownloadRecord>();
        var batchStartedAtMs = Environment.TickCount64;

        try
        {
            _dataStore.UpdateDownloadRecords(records => records.Select(record =>
                keys.Contains(record.Key) ? record with { BatchId = batchId } : record));
            foreach (var record in pending)
            {
                // Checked between items; the token is also passed into each download, so
                // cancelling can stop the current item as well.
                cancellation.Token.ThrowIfCancellationRequested();
                // 兼容旧记录（DownloadKind 为空）。
                var kind = string.IsNullOrWhiteSpace(record.DownloadKind)
                    ? (record.VideoTitle.Equals("好听 MV", StringComparison.OrdinalIgnoreCase) ? "mv"
                       : record.VideoTitle.Equals(MusicTabTitle, StringComparison.OrdinalIgnoreCase) ? "music"
                       : "episode")
                    : record.DownloadKind;
                DownloadItemResult result;
                if (kind == "music")
                {
                    var collection = MusicDownloadCollectionFromRecord(record);
                    var song = new MusicSong
                    {
                        Source = record.SourceId,
                        ResultType = "song",
                        Playable = true,
                        Name = record.EpisodeTitle,
                        Singer = record.DownloadGroup,
                        Album = record.DownloadGroup,
                        Id = record.ContentId,
                        Url = record.PlayUrl,
                        AlbumId = collection?.Id ?? "",
                        AlbumOrder = record.CollectionOrder
                    };
                    // The progress callback does nothing because no progress dialog is shown; an
                    // empty quality label falls back to a default label.
                    result = await DownloadMusicItemAsync(
                        song,
                        new MusicQuality(FirstNonEmpty(record.QualityLabel, "默认品质"), record.PlayUrl, record.QualityKey, ""),
                        record.EpisodeIndex,
                        record.TotalEpisodes,
                        static (_, _, _, _, _) => { },
                        cancellationToken: cancellation.Token,
                        collection: collection,
                        wholeAlbum: record.WholeAlbum,
                        downloadRoot: record.DownloadRoot,
                        archiveFolder: DownloadPathPolicy.RestoredArchiveFolder(record));
                }
                else if (kind == "mv")
                {
                    var song = new MusicSong
                    {
                        Source = record.SourceId,
                        ResultType = "mv",
                        Name = record.EpisodeTitle,
                        Id = record.ContentId,
                        Url = record.PlayUrl
                    };
                    result = await DownloadMusicMvItemAsync(
                        song,
                        static (_, _, _, _, _) => { },
                        cancellationToken: cancellation.Token,
                        downloadRoot: record.DownloadRoot,
                        archiveFolder: DownloadPathPolicy.RestoredArchiveFolder(record));
                }
                else
                {
                    var request = new EpisodeDownloadRequest(
                        record.VideoTitle,
                        record.EpisodeTitle,
                        record.PlayUrl,
                        record.EpisodeIndex,
                        record.TotalEpisodes,
                        string.IsNullOrEmpty(record.DownloadRoot) ? DownloadRootForTask : record.DownloadRoot,
                        record.SourceFolder);
                    result = await DownloadEpisodeItemForRequestAsync(
                        request,
                        new Episode(record.EpisodeTitle, record.PlayUrl, "", false),
                        null,
                        cancellation.Token);
                }
                if (result.Success)
                {
                    success += 1;
                }
                else
                {
                    failed += 1;
                    failures.Add(new BatchDownloadFailure(record.EpisodeTitle, result.ErrorMessage));
                    failedRecords.Add(record);
                }
            }
            // Canceled is always 0 here, because cancellation leaves through the catch below and
            // queues no result. The root shown comes from the current settings, not from each
            // record.
            var message = BuildBatchDownloadResultMessage(
                "恢复下载",
                success,
                failed,
                canceled: 0,
                FormatDownloadDuration(batchStartedAtMs),
                ResolveDownloadRootDir(_settings),
                failures);
            QueueBackgroundDownloadResult(
                "恢复下载结果",
                message,
                failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                failedRecords.Count > 0 ? async () => await ResumeInterruptedDownloadsAsync(failedRecords) : null);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the batch is marked terminated and no result is queued.
            await MarkPendingBatchTerminatedAsync(batchId);
        }
        catch (Exception ex)
        {
            if (!_appClosing && !IsDisposed)
            {
                Announce("恢复下载失败：" + ex.Message);
            }
        }
        finally
        {
            _downloadRunning = false;
            ClearActiveDownloadCancellation(cancellation);
            cancellation.Dispose();
        }
    }

    private bool IsApplicationShutdownClose(CloseReason reason)
    {
        // True once closing has begun or for system, owner, MDI or Application.Exit closes. A
        // plain user close returns false unless _appClosing is already set.
        return _appClosing || reason is CloseReason.WindowsShutDown or CloseReason.MdiFormClosing or
            CloseReason.TaskManagerClosing or CloseReason.FormOwnerClosing or CloseReason.ApplicationExitCall;
    }

    private void StartAnnouncementListener()
    {
        // Only one listener runs at a time; an existing token source means it is already running.
        if (_appClosing || IsDisposed || Disposing || _announcementCts is not null)
        {
            return;
        }

        _announcementCts = new CancellationTokenSource();
        var token = _announcementCts.Token;
        // The loop runs on a thread pool thread. While announcements are suppressed it polls at
        // PlaybackSkipTimerIntervalMs, while one is showing it polls every 200 ms, and otherwise
        // it long-waits on the server, passing the client start time and the ids already shown.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (AnnouncementPreferences.Suppressed(_settings, _userSession))
                    {
                        await Task.Delay(PlaybackSkipTimerIntervalMs, token);
                        continue;
                    }
                    if (HasActiveAnnouncement())
                    {
                        await Task.Delay(200, token);
                        continue;
                    }
                    var announcements = await _apiClient.WaitAnnouncementsAsync(
                        _announcementClientStartedAt,
                        SnapshotShownAnnouncementIds(),
                        token);
                    var delivered = false;
                    foreach (var current in announcements)
                    {
                        // Delivers at most one announcement per round: the first whose delivery
                        // BeginAnnouncementDelivery accepts is shown on the UI thread, and the
                        // others in this response are skipped for now.
                        if (!BeginAnnouncementDelivery(current.Id))
                        {
                            continue;
                        }
                        delivered = true;
                        RunOnUi(() => ShowAnnouncementAndMark(current));
                        break;
                    }
                    if (announcements.Count == 0 || !delivered)
                    {
                        // Waits 1 second when nothing was delivered, so an empty or repeated
                        // response does not spin the loop.
                        await Task.Delay(TimeSpan.FromSeconds(1), token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Other errors wait 2 seconds before the next round; cancellation during that
                    // wait ends the loop.
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }, token);
    }

    private void StopAnnouncementListener()
    {
        var cancellation = _announcementCts;
        // The field is cleared before Cancel and Dispose, so StartAnnouncementListener can create
        // a fresh source afterward. The cancel ends the loop's waits, and the announcement sound
        // is closed too.
        _announcementCts = null; cancellation?.Cancel(); cancellation?.Dispose(); CloseAnnouncementSound();
    }
}
