using System.Globalization;

namespace RenlaBex;

/// <summary>
/// Download helpers of the episode, song and MV dialogs and of the download manager: ownership
/// checks, cancellation, progress text and the reconciliation of download records with the files
/// on disk.
/// </summary>
public sealed partial class WinFormsMainForm
{
    /// <summary>One progress report of a single song or MV download; Progress runs from 0 to 1.</summary>
    private sealed record MusicDownloadProgress(string Title, double Progress, long BytesReceived, long TotalBytes,
        long SpeedBytesPerSecond, long RemainingMs);

    private sealed record MusicDownloadResult(string Path);

    /// <summary>
    /// The batch still belongs to the login, video search request and source line it was started
    /// from.
    /// </summary>
    private bool AccountOwns(int account, int page, SourceLine? source) =>
        !_appClosing && !IsDisposed && !Disposing &&
        account == Volatile.Read(ref _accountLoginGeneration) && page == _videoSearchRequestId &&
        ReferenceEquals(source, _currentSource);

    /// <summary>
    /// Stops a download whose dialog is being left: its token is cancelled, its registration is
    /// cleared and the source is released.
    /// </summary>
    private void CancelAndDisposeActiveDownloadCancellation(CancellationTokenSource cts)
    {
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        ClearActiveDownloadCancellation(cts);
        cts.Dispose();
    }

    /// <summary>
    /// Ends a single song or MV download: its registration is cleared and, while it was still the
    /// active one, the running flag it set is released.
    /// </summary>
    private void ClearMvDownloadCancellation(CancellationTokenSource cts)
    {
        if (ReferenceEquals(_activeDownloadCts, cts))
        {
            _downloadRunning = false;
        }
        ClearActiveDownloadCancellation(cts);
    }

    /// <summary>
    /// Marks the waiting and running records of a cancelled batch as terminated. A failed write is
    /// left to the cleanup at the next start, which terminates leftover records.
    /// </summary>
    private async Task MarkPendingBatchTerminatedAsync(string batchId)
    {
        if (string.IsNullOrEmpty(batchId))
        {
            return;
        }
        var dataStore = _dataStore;
        try
        {
            await Task.Run(() => dataStore.TerminateDownloadBatch(batchId));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>The records of the download manager, with finished downloads whose file is gone marked failed.</summary>
    private List<EpisodeDownloadRecord> ReconcileDownloadRecordFiles() =>
        _dataStore.UpdateDownloadRecords(records => records.Select(record =>
            record.Status.Equals("success", StringComparison.OrdinalIgnoreCase) && !File.Exists(record.FilePath)
                ? record with
                {
                    Status = "failed",
                    StatusMessage = "本地文件不存在，需要重新下载",
                    FailureReason = "本地文件不存在，需要重新下载",
                    CurrentlyDownloading = false
                }
                : record));

    private static bool IsRunningDownloadRecord(EpisodeDownloadRecord record) =>
        record.CurrentlyDownloading
        || record.Status.Equals("running", StringComparison.OrdinalIgnoreCase)
        || record.Status.Equals("waiting", StringComparison.OrdinalIgnoreCase);

    /// <summary>The download manager's categories: "running", "success" or "failed"; anything else opens the category list.</summary>
    private static string NormalizePendingDownloadCategory(string category)
    {
        var value = (category ?? "").Trim().ToLowerInvariant();
        return value is "running" or "success" or "failed" ? value : "";
    }

    /// <summary>"45%，1.2 MB / 3 MB，速度 200 KB/秒，剩余约 00:09" for the progress detail line.</summary>
    private static string DownloadProgressText(int percent, long downloaded, long total, long speed, long remaining)
    {
        var visible = Math.Max(0, Math.Min(100, percent));
        var transfer = total > 0 ? Utils.FormatBytes(downloaded) + " / " + Utils.FormatBytes(total)
            : downloaded > 0 ? Utils.FormatBytes(downloaded) : "";
        var speedText = speed > 0 ? "，速度 " + Utils.FormatBytes(speed) + "/秒" : "";
        var remainText = remaining > 0
            ? "，剩余约 " + TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture) : "";
        return visible + "%" + (transfer.Length > 0 ? "，" + transfer : "") + speedText + remainText;
    }

    private static int ClampDownloadProgress(double progress) =>
        (int)Math.Round(Math.Max(0d, Math.Min(1d, progress)) * 100d);

    private static string FormatDownloadState(MusicDownloadProgress value) =>
        (value.Progress >= 1 ? "下载完成：" : "正在下载：") + value.Title;

    private static string FormatDownloadDetail(MusicDownloadProgress value) =>
        DownloadProgressText(ClampDownloadProgress(value.Progress), value.BytesReceived, value.TotalBytes,
            value.SpeedBytesPerSecond, value.RemainingMs);

    /// <summary>Progress is spoken in steps of at least ten percent, and once at 100.</summary>
    private static bool ShouldAnnounceDownloadPercent(int lastAnnounced, int percent) =>
        percent - lastAnnounced >= 10 || percent == 100 && lastAnnounced < 100;

    /// <summary>Downloads a song through the form's music download, reporting to a song dialog.</summary>
    private async Task<MusicDownloadResult> DownloadMusicAsync(MusicSong song, MusicQuality quality,
        IProgress<MusicDownloadProgress> progress, CancellationToken cancellationToken) =>
        DownloadedFile(await DownloadMusicItemAsync(song, quality, 0, 1,
            MusicProgressReporter(MusicClient.MusicSongTitle(song), progress), cancellationToken), cancellationToken);

    private async Task<MusicDownloadResult> DownloadMusicMvAsync(MusicSong mv, IProgress<MusicDownloadProgress> progress,
        CancellationToken cancellationToken) =>
        DownloadedFile(await DownloadMusicMvItemAsync(mv,
            MusicProgressReporter(MusicClient.MusicSongTitle(mv), progress), cancellationToken), cancellationToken);

    private static Action<int, long, long, long, long> MusicProgressReporter(string title, IProgress<MusicDownloadProgress> progress) =>
        (percent, downloaded, total, speed, remaining) =>
            progress.Report(new MusicDownloadProgress(title, Math.Max(0, Math.Min(100, percent)) / 100d, downloaded, total, speed, remaining));

    /// <summary>A cancelled item ends in OperationCanceledException and a failed one in its reason, as the dialogs expect.</summary>
    private static MusicDownloadResult DownloadedFile(DownloadItemResult result, CancellationToken cancellationToken)
    {
        if (result.Success && !string.IsNullOrEmpty(result.FilePath))
        {
            return new MusicDownloadResult(result.FilePath!);
        }
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException(SanitizeDownloadFailureReason(result.ErrorMessage ?? ""));
    }

    /// <summary>
    /// The download goes on without its dialog; the status line says where it can be followed.
    /// </summary>
    private void DetachActiveDownloadProgress() => SetPassiveStatus("下载在后台继续，可在下载管理查看。");

    /// <summary>Replaces the progress with the exit question; Continue and Exit answer it.</summary>
    private void ShowDownloadExitPrompt(CommandKeyForm progressDialog, Button continueButton, Button close, Label state,
        Label detail, ProgressBar progress, string prompt)
    {
        if (progressDialog.IsDisposed)
        {
            return;
        }
        state.Text = prompt;
        detail.Text = "选择“退出”将停止当前下载，选择“继续下载”返回下载进度。";
        detail.AccessibleName = "下载退出提示：" + prompt;
        continueButton.Visible = true;
        close.Text = "退出";
        close.Enabled = true;
        close.Focus();
        Announce(prompt);
    }

    /// <summary>Puts back the progress that the exit question covered.</summary>
    private void HideDownloadExitPrompt(CommandKeyForm progressDialog, Button continueButton, Button close, Label state,
        Label detail, ProgressBar progress, string lastState, string lastDetail, int lastProgress)
    {
        if (progressDialog.IsDisposed)
        {
            return;
        }
        continueButton.Visible = false;
        close.Text = "退出";
        state.Text = lastState;
        detail.Text = lastDetail;
        detail.AccessibleName = "下载明细：" + lastDetail;
        progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, lastProgress));
        Announce("继续下载。");
    }

    private static void SetDownloadDialogButtons(Button continueButton, Button close, bool showContinue, bool closeEnabled)
    {
        continueButton.Visible = showContinue;
        close.Enabled = closeEnabled;
        if (closeEnabled)
        {
            close.Text = "关闭";
        }
    }

    /// <summary>
    /// The music source and search request are still those of the batch, though the collection
    /// shown may have been reloaded.
    /// </summary>
    private bool IsCurrentBatchAccountExecution(int requestId, string source, MusicSong? collection, int accountGeneration) =>
        !_appClosing && !IsDisposed &&
        accountGeneration == Volatile.Read(ref _accountLoginGeneration) &&
        requestId == _musicSearchRequestId && source == _selectedMusicSource;

    /// <summary>Once any item has finished, leaving the batch asks first.</summary>
    private static bool DownloadTaskHasPartialProgress(int success, int failed) => success + failed > 0;

    /// <summary>The order number of a collection item, as its download records carry it.</summary>
    private static int CollectionItemOrder(MusicSong song, int index) =>
        MusicClient.IsAuditedAudiobookSource(song.Source) ? MusicClient.AudiobookDownloadOrder(song)
        : song.AlbumOrder > 0 ? song.AlbumOrder : index + 1;

    private static bool IsCompletedMusicDownload(EpisodeDownloadRecord? record) =>
        record is not null && record.Status.Equals("success", StringComparison.OrdinalIgnoreCase)
        && EpisodeDownloadService.IsCompletedAudioFile(record.FilePath, record.TotalBytes);

    /// <summary>Keeps the folder chosen in the settings as the confirmed download root.</summary>
    private void CommitDownloadRootDir(string selected, ref bool confirmed)
    {
        var previous = _settings;
        _settings = _settings with { DownloadRootDir = selected, DownloadRootDirConfirmed = true };
        try
        {
            _dataStore.SaveSettings(_settings);
            confirmed = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _settings = previous;
            Announce("下载目录保存失败：" + error.Message);
        }
    }

    private static bool ConfirmDownloadDirectoryChange(CommandKeyForm owner) =>
        ThemedMessageBox.Show(owner, "恢复默认下载目录吗？已下载的文件不会移动。", "恢复默认目录",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>
    /// Downloads songs one by one in a progress dialog that can go to the background or exit; the
    /// run itself is MusicBatchDownload.RunBatchAsync, which reports into the controls made here.
    /// </summary>
    private async Task DownloadMusicBatchAsync(IReadOnlyList<MusicSong> songs, string qualityPreference, MusicSong? collection = null,
        bool wholeAlbum = false, string downloadRoot = "", string archiveMode = "")
    {
        var batch = new MusicBatchDownload
        {
            form = this, account = Volatile.Read(ref _accountLoginGeneration), downloadRoot = downloadRoot,
            page = _musicSearchRequestId, source = _selectedMusicSource, album = _currentMusicAlbum!, songs = songs,
            qualityPreference = qualityPreference, collection = collection!, wholeAlbum = wholeAlbum, failures = [], failedSongs = []
        };
        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        // Checked again after each await: another download may have started, or the page, source
        // or login changed while the VIP check or the folder prompt was open.
        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }
        if (!batch.IsStillCurrent() || !await EnsureDownloadRootDirForDownloadAsync(downloadRoot, archiveMode, batch.IsStillCurrent)
            || !batch.IsStillCurrent() || _downloadRunning)
        {
            return;
        }
        batch.batchRoot = DownloadRootForTask;
        batch.batchOrganization = DownloadOrganizationForTask;
        _downloadRunning = true;
        batch.batchId = Guid.NewGuid().ToString("N");
        batch.batchCancellation = new CancellationTokenSource();
        SetActiveDownloadCancellation(batch.batchCancellation, batch.batchId);
        batch.batchStartedAtMs = Environment.TickCount64;
        batch.currentBatchTitle = songs.Count > 0 ? MusicClient.MusicSongTitle(songs[0]) : "歌曲";
        var dialog = batch.progressDialog = new CommandKeyForm
        {
            Text = "批量下载歌曲", Width = 620, Height = 260, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        batch.state = new Label { Left = 16, Top = 16, Width = 570, Height = 52, Text = "正在准备批量下载。", AccessibleName = "批量下载状态" };
        batch.progress = new ProgressBar { Left = 16, Top = 76, Width = 570, Height = 28, Minimum = 0, Maximum = 100, Value = 0, AccessibleName = "批量下载进度" };
        batch.detail = new Label { Left = 16, Top = 112, Width = 570, Height = 52, Text = "0%", AccessibleName = "批量下载明细" };
        var background = new Button { Left = 254, Top = 174, Width = 110, Text = "转入后台" };
        batch.continueButton = new Button { Left = 370, Top = 174, Width = 100, Text = "继续下载", Visible = false };
        batch.close = new Button { Left = 486, Top = 174, Width = 100, Text = "退出" };
        batch.lastStateText = batch.state.Text;
        batch.lastDetailText = batch.detail.Text;
        batch.continueButton.Click += batch.ContinueClicked;
        background.Click += batch.BackgroundClicked;
        batch.close.Click += batch.CloseClicked;
        dialog.FormClosing += batch.DialogClosing;
        dialog.SetCommandKeyHandler(batch.HandleDialogKey);
        dialog.Shown += batch.DialogShown;
        dialog.Controls.AddRange([batch.state, batch.progress, batch.detail, background, batch.continueButton, batch.close]);
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
        dialog.Dispose();
        RestoreDownloadOriginFocus(true);
        // The run may go on in the background; a retry chosen in its result starts once it ended.
        if (batch.batchTask is not null)
        {
            try { await batch.batchTask; } catch { }
        }
        if (batch.retryFailedItems && batch.failedSongs.Count > 0)
        {
            await batch.RetryFailedAsync();
        }
    }

    /// <summary>
    /// Records every song of a batch as waiting before the first download starts, under the key
    /// its download will use, so an interrupted batch stays visible in the download manager.
    /// </summary>
    private async Task SaveWaitingMusicBatchAsync(IReadOnlyList<MusicSong> songs, string qualityPreference, MusicSong? collection,
        string batchId, CancellationToken cancellationToken, bool wholeAlbum)
    {
        var root = DownloadRootForTask;
        var organization = DownloadOrganizationForTask;
        var records = songs.Select((song, index) =>
        {
            var quality = MusicClient.SelectBatchMusicQuality(song, qualityPreference);
            var request = new EpisodeDownloadRequest(MusicTabTitle, MusicClient.MusicSongTitle(song), MusicClient.MusicDownloadUrl(song, quality),
                index, Math.Max(1, songs.Count));
            var folder = DownloadPathPolicy.MusicArchiveFolder(song.Source, song.Singer, organization);
            return CreateDownloadRecord(request, BuildDownloadRecordKey(request), "waiting", "等待下载") with
            {
                SourceId = MusicClient.NormalizeMusicSource(song.Source),
                QualityLabel = string.IsNullOrWhiteSpace(quality.Label) ? "默认品质" : quality.Label.Trim(),
                QualityKey = quality.Key,
                ContentId = MusicDownloadContentId(song),
                CollectionId = MusicDownloadCollectionId(collection),
                CollectionOrder = CollectionItemOrder(song, index),
                DownloadKind = "music",
                BatchId = batchId,
                DownloadGroup = FirstNonEmpty(collection?.Name, song.Album),
                WholeAlbum = wholeAlbum,
                DownloadRoot = root,
                SourceFolder = DownloadPathPolicy.MusicFolder(song.Source),
                ArchiveFolder = folder
            };
        }).ToList();
        var dataStore = _dataStore;
        await Task.Run(() => dataStore.MergeDownloadRecords(records, cancellationToken), cancellationToken);
    }
}
