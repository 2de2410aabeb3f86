/*
 * Runs the song and MV download flows of the music tab. Each request captures the login
 * generation, search request id, music source and album when it starts. Local check functions
 * compare these with the live fields, so a request outdated by a new login, search, source or
 * album is dropped. DownloadMusicAndShowResultAsync picks a quality, through a modal list unless
 * in manual play-next mode, and hands off to StartMusicDownloadAsync. Both progress methods build
 * their dialog with BuildMusicProgressDialog, start the transfer from the Shown event and report
 * progress on the UI thread. The song dialog asks before stopping and can move the download to the
 * background, where results are queued instead of shown; the MV dialog refuses to close until the
 * transfer finishes or is backgrounded.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Collects a quality for the selected song and starts its download, rechecking that the
    /// request is still current before and after each await and modal step.
    /// </summary>
    private async Task DownloadMusicAndShowResultAsync(MusicSong? song)
    {
        if (song is null)
        {
            // In manual play-next mode a missing song ends the call silently.
            if (!_manualPlayNextDownload)
            {
                Announce("请先选择一首歌曲。");
            }
            return;
        }
        // Snapshot of the state the request belongs to; the login generation is read with
        // Volatile.Read here and in every later comparison.
        var owner = System.Threading.Volatile.Read(in _accountLoginGeneration);
        var page = _musicSearchRequestId;
        var source = _selectedMusicSource;
        var album = _currentMusicAlbum;

        // True only while the form is alive, the app is not closing, the snapshot still matches
        // the live fields, the music tab is shown and the same song object is still selected. For
        // example, switching the source or running another search while the quality dialog is open
        // makes the later check fail, and nothing is downloaded.
        bool IsRequestCurrent() =>
            !IsDisposed &&
            !_appClosing &&
            owner == System.Threading.Volatile.Read(in _accountLoginGeneration) &&
            page == _musicSearchRequestId &&
            CurrentMainPage == _haotingTab &&
            source == _selectedMusicSource &&
            ReferenceEquals(album, _currentMusicAlbum) &&
            ReferenceEquals(song, SelectedMusicSong());

        if (!IsRequestCurrent())
        {
            Announce("当前下载不属于当前豪听状态。请重新选择歌曲后再试。");
            return;
        }
        // Used directly in manual play-next mode, and as the only choice when no session or
        // quality list is available; null stops the flow before any dialog.
        var fallbackQuality = SelectedMusicQuality("music");
        if (fallbackQuality is null)
        {
            Announce("当前歌曲没有可用的下载音质。");
            return;
        }
        if (_manualPlayNextDownload)
        {
            // Manual play-next skips the session lookup and the quality dialog.
            await StartMusicDownloadAsync(
                song,
                fallbackQuality,
                DownloadArtistAsMp3(),
                owner,
                page,
                source,
                album);
            return;
        }
        var session = await LoadUserSessionAsync();
        // Loading the session was awaited, so the state is checked again before the dialog opens.
        if (!IsRequestCurrent())
        {
            Announce("当前下载不属于当前豪听状态。请重新选择歌曲后再试。");
            return;
        }
        // Without a session, or with an empty list, only the fallback quality is offered. The list
        // below therefore always has at least one item, and index 0 is valid.
        IReadOnlyList<MusicQuality> qualities = session is null || MusicQualities.Count == 0
            ? [fallbackQuality]
            : MusicQualities;
        // Stays -1 unless a valid row is chosen. The dialog only returns OK through
        // chooseSelected, which sets the index first.
        var selectedQualityIndex = -1;
        using (var dialog = new ThemedForm("下载歌曲", useDynamicActions: true))
        using (var layout = AddDialogContent(dialog))
        using (var label = new Label { Text = "选择音质", BackColor = ColorTranslator.FromHtml("#f9f2ff"), ForeColor = DesktopTheme.Text, AutoSize = true })
        using (var list = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.One })
        using (var cancel = new Button { Text = "取消", Width = 120, DialogResult = DialogResult.Cancel })
        using (var inner = new Panel { Dock = DockStyle.Fill })
        using (var ok = new Button { Text = "确认", Width = 120 })
        {
            foreach (var quality in qualities)
            {
                // Users without a session see the short quality names; users with one see the
                // display names.
                list.Items.Add(session is null ? quality.ShortName : quality.DisplayName);
            }
            list.SelectedIndex = 0;
            Action chooseSelected = () =>
            {
                var index = list.SelectedIndex;
                if (index < 0 || index >= qualities.Count)
                {
                    return;
                }
                selectedQualityIndex = index;
                // Setting DialogResult on a modal form ends its modal loop and closes it.
                dialog.DialogResult = DialogResult.OK;
            };
            ok.Click += (_, _) => chooseSelected();
            list.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Marking Enter as handled keeps the key from being processed further by the
                    // list after the choice is made.
                    e.Handled = true;
                    chooseSelected();
                }
            };
            FinishDialogContent(dialog, layout, label, list, inner, ok, cancel, okIsDefault: false);
            dialog.AccessibleName = "下载歌曲音质选择窗口";
            dialog.Shown += (_, _) => list.Focus();
            var result = dialog.ShowDialog(this);
            if (result != DialogResult.OK)
            {
                return;
            }
        }
        // The user may have changed search, source or selection while the dialog was open, so the
        // state is rechecked before downloading.
        if (!IsRequestCurrent())
        {
            Announce("当前下载不属于当前豪听状态。请重新选择歌曲后再试。");
            return;
        }
        await StartMusicDownloadAsync(
            song,
            qualities[selectedQualityIndex],
            DownloadArtistAsMp3(),
            owner,
            page,
            source,
            album);
    }

    /// <summary>
    /// Builds, but does not show, a themed progress dialog and returns its parts for the caller to
    /// wire up. With progress true it has four fixed rows (state, progress bar, detail, buttons), a
    /// disabled exit button and a visible background button. Otherwise it has two rows, the
    /// progress bar comes back null and the close button starts enabled. The caller owns the
    /// returned dialog.
    /// </summary>
    private static (
        CommandKeyForm Dialog,
        Label StateLabel,
        ProgressBar? ProgressBar,
        Label DetailLabel,
        Button CloseButton,
        Button ContinueButton,
        Button BackgroundButton) BuildMusicProgressDialog(
            IWin32Window owner,
            string title,
            string message,
            bool progress)
    {
        var dialog = new CommandKeyForm
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            Width = 620,
            Height = progress ? 390 : 310,
            DoubleBuffered = true,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimumSize = new Size(560, progress ? 340 : 260)
        };
        ThemedForm.ApplyBaseTheme(dialog);
        dialog.BackColor = ColorTranslator.FromHtml("#f9f2ff");
        // Without a control box, the dialog's own buttons are the visible way to close it.
        dialog.ControlBox = false;
        FormCloseStateTracker.SetFormClosing(dialog, false);
        dialog.AccessibleName = title;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = dialog.BackColor,
            ColumnCount = 1,
            RowCount = progress ? 4 : 2,
            Padding = new Padding(28, 22, 28, 20),
            Margin = new Padding(0)
        };
        // Clears any existing row styles so the styles added below line up with RowCount.
        layout.RowStyles.Clear();
        if (progress)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        }
        else
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        }
        dialog.Controls.Add(layout);

        var stateLabel = new Label
        {
            Text = message,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = dialog.BackColor,
            ForeColor = DesktopTheme.Text,
            Font = new Font("Segoe UI", 11F, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0),
            AutoEllipsis = true
        };
        layout.Controls.Add(stateLabel, 0, 0);

        ProgressBar? progressBar = null;
        if (progress)
        {
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous,
                Margin = new Padding(20, 12, 20, 12)
            };
            layout.Controls.Add(progressBar, 0, 1);
        }

        var detailLabel = new Label
        {
            Text = progress ? "已下载 0.00 MB / 估算总计 0.00 MB，速度 0.00 MB/秒，剩余约 --:--。" : message,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = dialog.BackColor,
            ForeColor = DesktopTheme.MutedText,
            AutoEllipsis = false,
            UseMnemonic = false,
            Margin = new Padding(0, progress ? 8 : 0, 0, 0),
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
        };
        if (progress)
        {
            // The detail text doubles as its accessible name so screen readers get the starting
            // figures; callers keep updating both together.
            detailLabel.AccessibleName = detailLabel.Text;
        }
        layout.Controls.Add(detailLabel, 0, progress ? 2 : 1);

        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = dialog.BackColor,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        var closeButton = new Button
        {
            Text = progress ? "退出" : "关闭",
            Width = 120,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Plum,
            ForeColor = DesktopTheme.Text,
            UseVisualStyleBackColor = false,
            TabStop = true
        };
        closeButton.FlatAppearance.BorderSize = 1;
        closeButton.FlatAppearance.BorderColor = Color.DeepPink;
        // During a progress download the exit button starts disabled; callers enable it when the
        // transfer finishes or, for songs, when the exit prompt appears.
        closeButton.Enabled = !progress;
        // Hidden until a song download shows its exit prompt.
        var continueButton = new Button
        {
            Text = "继续下载",
            Width = 120,
            Visible = false,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Plum,
            ForeColor = DesktopTheme.Text,
            UseVisualStyleBackColor = false
        };
        var backgroundButton = new Button
        {
            Text = "后台下载",
            Width = 120,
            Visible = progress,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Plum,
            ForeColor = DesktopTheme.Text,
            UseVisualStyleBackColor = false
        };
        buttonRow.Controls.Add(closeButton);
        buttonRow.Controls.Add(continueButton);
        buttonRow.Controls.Add(backgroundButton);
        layout.Controls.Add(buttonRow, 0, progress ? 3 : 1);
        // Enter and Escape both act on the close button, which each caller wires to its own exit
        // logic.
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;
        return (dialog, stateLabel, progressBar, detailLabel, closeButton, continueButton, backgroundButton);
    }

    /// <summary>
    /// Shows the song progress dialog modally and runs the download while it is open. Returns after
    /// the dialog closes and, unless the download was moved to the background, after the download
    /// task ends. Local flags shared by the nested functions and handlers track state: finished
    /// once the transfer ends, closeAllowed to let FormClosing through, backgrounded after
    /// hand-off, exitPromptVisible while the stop question is shown, and started so the download
    /// runs once.
    /// </summary>
    private async Task ShowMusicProgressAndDownloadAsync(
        MusicSong song,
        MusicQuality quality,
        string qualityLabel,
        bool convertToMp3,
        int account,
        int page,
        string source,
        MusicSong? collection)
    {
        // Unlike the check in DownloadMusicAndShowResultAsync, this one does not require the song
        // to be selected or the music tab to be shown. It only requires the same login, search,
        // source and collection.
        bool IsDownloadRequestCurrent() =>
            !_appClosing &&
            !IsDisposed &&
            !Disposing &&
            account == System.Threading.Volatile.Read(in _accountLoginGeneration) &&
            page == _musicSearchRequestId &&
            source == _selectedMusicSource &&
            ReferenceEquals(collection, _currentMusicAlbum);

        if (!IsDownloadRequestCurrent())
        {
            return;
        }
        var title = MusicClient.MusicSongTitle(song);
        var progressDialog = BuildMusicProgressDialog(this, "下载进度", "正在准备下载……", progress: true);
        var dialog = progressDialog.Dialog;
        var progressBar = progressDialog.ProgressBar!;
        var stateLabel = progressDialog.StateLabel;
        var detailLabel = progressDialog.DetailLabel;
        var closeButton = progressDialog.CloseButton;
        var continueButton = progressDialog.ContinueButton;
        var backgroundButton = progressDialog.BackgroundButton;
        var musicDownloadCancellation = new CancellationTokenSource();
        var finished = false;
        var exitRequested = false;
        var closeAllowed = false;
        var backgrounded = false;
        var exitPromptVisible = false;
        var started = false;
        var lastAnnouncedPercent = -1;
        Task? downloadTask = null;
        // The last reported state, detail and percentage are kept so the progress view can be
        // restored after the exit prompt has replaced it.
        string lastStateText = stateLabel.Text;
        string lastDetailText = detailLabel.Text;
        var lastProgressValue = progressBar.Value;
        detailLabel.UseMnemonic = false;
        detailLabel.AccessibleName = detailLabel.Text;
        progressBar.AccessibleName = "下载进度 0%";
        closeButton.AccessibleName = "退出下载";

        // Replaces the progress view with a stop question and is ignored once the transfer has
        // finished. Progress keeps being recorded meanwhile but is not shown.
        void ShowExitPrompt()
        {
            if (finished || dialog.IsDisposed)
            {
                return;
            }
            exitPromptVisible = true;
            stateLabel.Text = BuildSingleMusicDownloadExitPrompt(title);
            detailLabel.Text = "选择“退出下载”将停止当前下载，选择“继续下载”返回下载进度。";
            detailLabel.AccessibleName = $"下载退出提示：{stateLabel.Text}";
            continueButton.Visible = true;
            closeButton.Text = "退出下载";
            closeButton.Enabled = true;
            closeButton.Focus();
            Announce(stateLabel.Text);
        }

        // Restores the last recorded progress, clamping the value into the bar's range again
        // before setting it.
        void ContinueDownloadProgress()
        {
            if (dialog.IsDisposed)
            {
                return;
            }
            exitPromptVisible = false;
            continueButton.Visible = false;
            closeButton.Text = finished ? "关闭" : "退出";
            stateLabel.Text = lastStateText;
            detailLabel.Text = lastDetailText;
            progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, lastProgressValue));
            Announce($"继续下载：{title}");
        }

        // Second step of leaving. After a finished download it just closes. Otherwise it permits
        // closing, cancels the transfer and shows the cancelled state, leaving the dialog open for
        // the user to close.
        void BeginUserExitRequest()
        {
            if (finished)
            {
                closeAllowed = true;
                dialog.Close();
                return;
            }

            exitRequested = true;
            closeAllowed = true;
            try
            {
                musicDownloadCancellation.Cancel();
            }
            catch
            {
                // Ignore shutdown races; the download task owns disposal.
            }

            // The fixed counts are zero done and one not done, because this dialog handles a
            // single song.
            const string canceledState = "已取消，完成0项，未完成1项。";
            Announce(canceledState);
            ShowFinalDownloadState(canceledState, title, success: false);
        }

        // The bar moves to 100% only on success, so a failure or cancellation leaves it where it
        // stopped.
        void ShowFinalDownloadState(string state, string detail, bool success)
        {
            if (dialog.IsDisposed)
            {
                return;
            }
            exitPromptVisible = false;
            continueButton.Visible = false;
            stateLabel.Text = state;
            detailLabel.Text = detail;
            detailLabel.AccessibleName = $"下载明细：{detail}";
            if (success)
            {
                progressBar.Value = 100;
                progressBar.AccessibleName = "下载进度 100%";
            }
            closeButton.Text = "关闭";
            closeButton.Enabled = true;
            closeButton.Focus();
        }

        // Close button handler. It closes after the download has finished, stops the download when
        // the exit prompt is already showing, and otherwise shows the prompt, so stopping an
        // active download takes two presses.
        void CancelDownloadTransfer()
        {
            if (finished)
            {
                closeAllowed = true;
                dialog.Close();
                return;
            }
            if (exitPromptVisible)
            {
                BeginUserExitRequest();
            }
            else
            {
                ShowExitPrompt();
            }
        }

        // Clamps the percentage and formats the detail line. For example, percent 130 becomes 100
        // and -5 becomes 0, and a remaining time of 95000 milliseconds shows as 01:35. A zero
        // total with nonzero downloaded bytes shows only the downloaded size, and zero for both
        // omits the size part.
        void ShowMusicProgress(string message, int percent, long downloaded, long total, long speed, long remaining)
        {
            var value = Math.Max(0, Math.Min(100, percent));
            if (dialog.IsDisposed)
            {
                return;
            }
            var totalText = total > 0 ? $"{Utils.FormatBytes(downloaded)} / {Utils.FormatBytes(total)}" : downloaded > 0 ? Utils.FormatBytes(downloaded) : "";
            var speedText = speed > 0 ? $"，速度 {Utils.FormatBytes(speed)}/秒" : "";
            var etaText = remaining > 0 ? $"，剩余约 {TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture)}" : "";
            var detail = $"{value}%{(totalText.Length > 0 ? "，" + totalText : "")}{speedText}{etaText}";
            lastStateText = message;
            lastDetailText = detail;
            lastProgressValue = value;
            // While the exit prompt is up, the new figures are only stored for
            // ContinueDownloadProgress.
            if (exitPromptVisible)
            {
                return;
            }
            stateLabel.Text = message;
            progressBar.Value = value;
            detailLabel.Text = detail;
            detailLabel.AccessibleName = $"下载明细：{detail}";
            progressBar.AccessibleName = $"下载进度 {value}%";
        }

        // Progress callback passed to the download; RunOnUi moves the work onto the UI thread
        // before any control is touched.
        void ReportDownloadProgress(int percent, long downloaded, long total, long speed, long remaining)
        {
            RunOnUi(() =>
            {
                // With MP3 conversion on, 95% and above is labelled as converting. For example, 94
                // still reads as downloading and 95 as converting.
                var converting = convertToMp3 && percent >= 95;
                var message = converting
                    ? $"正在转换 MP3：{title}，{qualityLabel}"
                    : $"正在下载：{title}，{qualityLabel}";
                ShowMusicProgress(message, percent, downloaded, total, speed, remaining);
                // The passive status line changes only when the percentage changes, so repeated
                // reports at the same value do not rewrite it.
                if (percent != lastAnnouncedPercent)
                {
                    lastAnnouncedPercent = percent;
                    SetPassiveStatus($"{(converting ? "正在转换 MP3 " : "正在下载 ")}{title} {percent}%");
                }
            });
        }

        async Task RunDownloadAsync()
        {
            try
            {
                var result = await DownloadMusicItemAsync(
                    song,
                    quality,
                    qualityLabel,
                    convertToMp3,
                    ReportDownloadProgress,
                    musicDownloadCancellation.Token);
                // Nothing is shown while the application is closing.
                if (_appClosing)
                {
                    return;
                }
                // After a move to the background, or once the dialog is gone, the outcome is
                // queued as a message instead. A cancelled download queues nothing.
                if (backgrounded || dialog.IsDisposed)
                {
                    if (!IsCanceledDownloadResult(result))
                    {
                        QueueBackgroundDownloadResult(
                            result.Success ? "下载成功" : "下载失败",
                            BuildSingleDownloadResultMessage("歌曲", title, result),
                            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    }
                    return;
                }
                if (result.Success)
                {
                    // The file size read after the download, or 0 if the file is missing, serves
                    // as both downloaded and total for the final display.
                    var bytes = new FileInfo(result.FilePath).Exists ? new FileInfo(result.FilePath).Length : 0L;
                    ShowMusicProgress($"下载完成：{title}", 100, bytes, bytes, 0, 0);
                    Announce($"歌曲下载完成：{result.FilePath}");
                    ShowSingleDownloadResult(dialog, "歌曲", title, result);
                }
                else if (!IsCanceledDownloadResult(result))
                {
                    var failureReason = SanitizeDownloadFailureReason(result.ErrorMessage);
                    // Keeps the bar at its current value, then replaces the detail with the
                    // sanitized reason.
                    ShowMusicProgress($"下载失败：{title}", progressBar.Value, 0, 0, 0, 0);
                    detailLabel.Text = failureReason;
                    Announce($"歌曲下载失败：{failureReason}");
                    ShowSingleDownloadResult(dialog, "歌曲", title, result);
                }
            }
            finally
            {
                // Runs on every outcome, including exceptions and the early return. It marks the
                // transfer finished so close requests go through, disposes the token source, and
                // turns the exit button into an enabled Close.
                finished = true;
                musicDownloadCancellation.Dispose();
                if (!dialog.IsDisposed)
                {
                    closeButton.Text = "关闭";
                    closeButton.Enabled = true;
                }
            }
        }

        // Started through BeginInvoke after Shown. The 100 ms delay lets the dialog paint before
        // the transfer begins, and the task is stored so the method can await it after the modal
        // loop.
        async void StartDownload()
        {
            await Task.Delay(100);
            downloadTask = RunDownloadAsync();
            await downloadTask;
        }

        continueButton.Click += (_, _) => ContinueDownloadProgress();
        // Moving to the background sets closeAllowed, so FormClosing lets the dialog close, and
        // backgrounded, so the result is queued rather than shown.
        backgroundButton.Click += (_, _) => MoveDownloadToBackground(dialog, () =>
        {
            closeAllowed = true;
            backgrounded = true;
        });
        closeButton.Click += (_, _) => CancelDownloadTransfer();

        // For an unfinished download without permission to close, the close is cancelled and the
        // exit prompt shown. During application shutdown the transfer is cancelled instead, and
        // the close goes ahead.
        dialog.FormClosing += (_, e) =>
        {
            if (!finished && !closeAllowed)
            {
                if (IsApplicationShutdownClose(e.CloseReason))
                {
                    exitRequested = true;
                    closeAllowed = true;
                    try
                    {
                        musicDownloadCancellation.Cancel();
                    }
                    catch
                    {
                        // Ignore shutdown races; the download task owns disposal.
                    }
                    return;
                }
                e.Cancel = true;
                ShowExitPrompt();
            }
        };
        // Escape closes a finished dialog and otherwise shows the exit prompt; only Escape returns
        // true.
        dialog.KeyCommandFor = keys =>
        {
            if (keys != Keys.Escape)
            {
                return false;
            }
            if (finished)
            {
                closeAllowed = true;
                dialog.Close();
            }
            else
            {
                ShowExitPrompt();
            }
            return true;
        };
        // The started flag guards against a second start. BeginInvoke queues the start to run
        // after this handler returns.
        dialog.Shown += (_, _) =>
        {
            if (started)
            {
                return;
            }
            started = true;
            dialog.Activate();
            dialog.Refresh();
            dialog.BeginInvoke(StartDownload);
        };
        dialog.ShowDialog(this);
        // When backgrounded, the method returns at once and the download keeps running. Otherwise
        // it waits for the task to end and then disposes the dialog.
        if (!backgrounded)
        {
            if (downloadTask is not null)
            {
                await downloadTask;
            }
            dialog.Dispose();
        }
    }

    /// <summary>
    /// Shows the MV progress dialog and runs the download; the method does not await the transfer
    /// itself. There is no exit prompt: the close button stays disabled until the transfer
    /// finishes, and outside application shutdown every close attempt is refused with an
    /// announcement. The dialog closes by itself when done unless it was moved to the background.
    /// </summary>
    private void ShowMusicMvProgressAndDownload(
        MusicSong mv,
        int owner,
        int page,
        string source,
        MusicSong? album)
    {
        // Same snapshot check as in DownloadMusicAndShowResultAsync, applied once before the
        // dialog opens.
        bool IsMvRequestCurrent() =>
            !IsDisposed &&
            !_appClosing &&
            owner == System.Threading.Volatile.Read(in _accountLoginGeneration) &&
            page == _musicSearchRequestId &&
            CurrentMainPage == _haotingTab &&
            source == _selectedMusicSource &&
            ReferenceEquals(album, _currentMusicAlbum) &&
            ReferenceEquals(mv, SelectedMusicSong());

        if (!IsMvRequestCurrent())
        {
            return;
        }
        var title = MusicClient.MusicSongTitle(mv);
        var progressDialog = BuildMusicProgressDialog(this, "下载进度", "正在准备下载……", progress: true);
        var dialog = progressDialog.Dialog;
        var progressBar = progressDialog.ProgressBar!;
        var stateLabel = progressDialog.StateLabel;
        var detailLabel = progressDialog.DetailLabel;
        var closeButton = progressDialog.CloseButton;
        var backgroundButton = progressDialog.BackgroundButton;
        var mvDownloadCancellation = new CancellationTokenSource();
        var lastAnnouncedPercent = -1;
        var backgrounded = false;
        var finished = false;
        var started = false;

        // Same clamping and formatting as the song dialog, without the stored copy for an exit
        // prompt.
        void ShowMvProgress(string message, int percent, long downloaded, long total, long speed, long remaining)
        {
            var value = Math.Max(0, Math.Min(100, percent));
            if (dialog.IsDisposed)
            {
                return;
            }
            stateLabel.Text = message;
            progressBar.Value = value;
            var totalText = total > 0 ? $"{Utils.FormatBytes(downloaded)} / {Utils.FormatBytes(total)}" : downloaded > 0 ? Utils.FormatBytes(downloaded) : "";
            var speedText = speed > 0 ? $"，速度 {Utils.FormatBytes(speed)}/秒" : "";
            var etaText = remaining > 0 ? $"，剩余约 {TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture)}" : "";
            var detail = $"{value}%{(totalText.Length > 0 ? "，" + totalText : "")}{speedText}{etaText}";
            detailLabel.Text = detail;
            detailLabel.AccessibleName = $"下载明细：{detail}";
            progressBar.AccessibleName = $"下载进度 {value}%";
        }

        void ReportMvProgress(int percent, long downloaded, long total, long speed, long remaining)
        {
            RunOnUi(() =>
            {
                ShowMvProgress($"正在下载 MV：{title}", percent, downloaded, total, speed, remaining);
                if (percent != lastAnnouncedPercent)
                {
                    lastAnnouncedPercent = percent;
                    SetPassiveStatus($"正在下载 MV {title} {percent}%");
                }
            });
        }

        async Task RunMvDownloadAsync()
        {
            try
            {
                var result = await DownloadMusicMvItemAsync(
                    mv,
                    ReportMvProgress,
                    mvDownloadCancellation.Token,
                    "",
                    "");
                if (_appClosing)
                {
                    return;
                }
                // After a move to the background, or once the dialog is gone, the result is queued
                // as a message, except for a cancelled download.
                if (backgrounded || dialog.IsDisposed)
                {
                    if (!IsCanceledDownloadResult(result))
                    {
                        QueueBackgroundDownloadResult(
                            result.Success ? "下载成功" : "下载失败",
                            BuildSingleDownloadResultMessage("MV", title, result),
                            result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    }
                }
                else if (result.Success)
                {
                    var file = new FileInfo(result.FilePath);
                    ShowMvProgress($"下载完成：{title}", 100, file.Exists ? file.Length : 0L, file.Exists ? file.Length : 0L, 0, 0);
                    Announce($"MV 下载完成：{result.FilePath}");
                    ShowSingleDownloadResult(dialog, "MV", title, result);
                }
                else if (!IsCanceledDownloadResult(result))
                {
                    ShowMvProgress($"下载失败：{title}", progressBar.Value, 0, 0, 0, 0);
                    detailLabel.Text = SanitizeDownloadFailureReason(result.ErrorMessage);
                    Announce($"MV 下载失败：{detailLabel.Text}");
                    ShowSingleDownloadResult(dialog, "MV", title, result);
                }
            }
            finally
            {
                // Runs on every outcome. It marks the transfer finished, clears the running flag
                // and this source as the active download cancellation, disposes it, then closes
                // the dialog unless it was backgrounded. Because finished is set first,
                // FormClosing lets that close through.
                finished = true;
                _downloadRunning = false;
                ClearActiveDownloadCancellation(mvDownloadCancellation);
                mvDownloadCancellation.Dispose();
                if (!dialog.IsDisposed)
                {
                    closeButton.Enabled = true;
                    closeButton.Focus();
                    if (!backgrounded)
                    {
                        dialog.Close();
                    }
                }
            }
        }

        async void StartMvDownload()
        {
            // The 100 ms delay lets the dialog paint before the transfer starts.
            await Task.Delay(100);
            await RunMvDownloadAsync();
        }

        // Has an effect only after the transfer ends, since the button is disabled until then.
        closeButton.Click += (_, _) => dialog.Close();
        backgroundButton.Click += (_, _) => MoveDownloadToBackground(dialog, () => backgrounded = true);
        // Closing is refused while the download runs and was not backgrounded. On application
        // shutdown the transfer is cancelled instead, and the dialog may close.
        dialog.FormClosing += (_, e) =>
        {
            if (!finished && !backgrounded)
            {
                if (IsApplicationShutdownClose(e.CloseReason))
                {
                    try
                    {
                        mvDownloadCancellation.Cancel();
                    }
                    catch
                    {
                        // Ignore shutdown races; the download task owns disposal.
                    }
                    return;
                }
                e.Cancel = true;
                Announce("MV 正在下载，请等待完成。");
            }
        };
        dialog.Shown += (_, _) =>
        {
            if (started)
            {
                return;
            }
            started = true;
            dialog.BeginInvoke(StartMvDownload);
        };
        dialog.ShowDialog(this);
        // A backgrounded dialog is left undisposed here because the running download's finally
        // block still checks and updates it.
        if (!backgrounded)
        {
            dialog.Dispose();
        }
    }
}
