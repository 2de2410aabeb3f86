using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Builds "source|type|id" to identify a collection for downloads. The id falls back from Id to
    /// Mid, then Url, then Name, using the first that is not blank. A null collection gives "".
    /// </summary>
    private static string MusicDownloadCollectionId(MusicSong? collection)
    {
        if (collection is null)
        {
            return "";
        }

        var id = !string.IsNullOrWhiteSpace(collection.Id)
            ? collection.Id.Trim()
            : !string.IsNullOrWhiteSpace(collection.Mid)
                ? collection.Mid.Trim()
                : !string.IsNullOrWhiteSpace(collection.Url)
                    ? collection.Url.Trim()
                    : collection.Name.Trim();
        return $"{MusicClient.NormalizeMusicSource(collection.Source)}|{MusicClient.NormalizeMusicSearchType(collection.Source, collection.ResultType)}|{id}";
    }

    /// <summary>
    /// The source, request id, collection and account generation are captured when the dialog
    /// opens. The selection is rejected if any of them changes before the download starts.
    /// </summary>
    private async Task ShowMusicBatchDownloadDialogAsync()
    {
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }

        var collection = _currentMusicAlbum;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var requestId = _musicSearchRequestId;
        var source = _selectedMusicSource;
        var songs = _musicResults.Where(MusicClient.IsPlayableMusicResult).ToList();
        if (songs.Count == 0)
        {
            Announce("当前页没有可下载的歌曲。");
            return;
        }

        using var dialog = new ThemedForm
        {
            Text = "批量下载",
            Width = 560,
            Height = 480,
            StartPosition = FormStartPosition.CenterParent
        };
        var list = new AccessibleCheckList
        {
            Dock = DockStyle.Fill,
            AccessibleName = "可下载歌曲"
        };
        list.Items.AddRange(songs.Select(MusicClient.MusicSongTitle).ToArray(), true);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var cancel = new Button { Text = "取消", Width = 80 };
        var selectedDownload = new Button { Text = "下载选中", Width = 100 };
        var selectAll = new Button { Text = "全选", Width = 80 };
        cancel.Click += (_, _) => dialog.Close();
        selectAll.Click += (_, _) =>
        {
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
        };
        selectedDownload.Click += (_, _) =>
        {
            // Checked indices map one-to-one onto songs, because the list was filled from songs in
            // the same order.
            var selectedSongs = list.CheckedIndices.Cast<int>()
                .Where(index => index >= 0 && index < songs.Count)
                .Select(index => songs[index])
                .ToArray();
            if (selectedSongs.Length == 0)
            {
                Announce("请先选择要下载的歌曲。");
                return;
            }

            // This is checked both before and after the quality dialog, because the quality dialog
            // is modal and the page can change while it is open.
            if (!IsCurrentMusicContentExecution(requestId, source, collection, accountGeneration))
            {
                Announce(IsCurrentBatchAccountExecution(requestId, source, collection, accountGeneration)
                    ? "音源和搜索条件仍有效，但歌单详情已刷新。请重新发起下载。"
                    : "当前页面已切换，选中的歌曲已失效。请重新发起批量下载。");
                return;
            }

            var qualityPreference = ShowMusicBatchQualityDialog(this);
            if (string.IsNullOrWhiteSpace(qualityPreference))
            {
                return;
            }

            if (!IsCurrentMusicContentExecution(requestId, source, collection, accountGeneration))
            {
                Announce(IsCurrentBatchAccountExecution(requestId, source, collection, accountGeneration)
                    ? "音源和搜索条件仍有效，但歌单详情已刷新。请重新发起下载。"
                    : "当前页面已切换，选中的歌曲已失效，请重新发起下载。");
                return;
            }

            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
            // Started without awaiting, so the selection dialog closes at once. The batch method
            // guards itself against running twice.
            _ = DownloadMusicBatchAsync(selectedSongs, qualityPreference, collection);
        };
        footer.Controls.Add(cancel);
        footer.Controls.Add(selectedDownload);
        footer.Controls.Add(selectAll);
        dialog.Controls.Add(list);
        dialog.Controls.Add(footer);
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
        // Returns an already completed task only to keep the async signature; ShowDialog above
        // blocks.
        await Task.CompletedTask;
    }

    private string? ShowMusicBatchQualityDialog(IWin32Window owner)
    {
        using var dialog = new ThemedForm
        {
            Text = "选择批量下载品质",
            Width = 360,
            Height = 280,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "批量下载品质" };
        // The loop stops at the shorter of the two arrays, so every label shown has a matching
        // value.
        for (int i = 0; i < MusicClient.BatchQualityPreferenceValues.Length && i < MusicClient.BatchQualityPreferenceLabels.Length; i++)
        {
            list.Items.Add(MusicClient.BatchQualityPreferenceLabels[i]);
        }
        list.SelectedIndex = 0;
        string? selectedPreference = null;
        list.DoubleClick += (_, _) =>
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < MusicClient.BatchQualityPreferenceValues.Length)
            {
                selectedPreference = MusicClient.BatchQualityPreferenceValues[list.SelectedIndex];
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
        };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && list.SelectedIndex >= 0 && list.SelectedIndex < MusicClient.BatchQualityPreferenceValues.Length)
            {
                selectedPreference = MusicClient.BatchQualityPreferenceValues[list.SelectedIndex];
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                e.Handled = true;
            }
        };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "确定", Width = 80 };
        var cancel = new Button { Text = "取消", Width = 80, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < MusicClient.BatchQualityPreferenceValues.Length)
            {
                selectedPreference = MusicClient.BatchQualityPreferenceValues[list.SelectedIndex];
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
        };
        footer.Controls.Add(cancel);
        footer.Controls.Add(ok);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.Controls.Add(list);
        dialog.Controls.Add(footer);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        // Returns null when the dialog is cancelled or closed without a choice. The caller treats
        // null or blank as "do not download".
        return dialog.ShowDialog(owner) == DialogResult.OK ? selectedPreference : null;
    }

    // Repeat: the music batch download against a batch downloader nothing holds; built: DownloadMusicBatchAsync in WinFormsMainForm.Downloads.cs with the MusicBatchDownload run (.BatchDownloadRuns, .DownloadDialogs), over DownloadMusicItemAsync.
#if NEVER_DEFINED_REPEAT
    private async Task DownloadMusicBatchAsync(IReadOnlyList<MusicSong> songs, string qualityPreference, MusicSong? collection = null, bool wholeAlbum = false, string downloadRoot = "", string archiveMode = "")
    {
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var requestId = _musicSearchRequestId;
        var source = _selectedMusicSource;
        var album = _currentMusicAlbum;
        bool IsBatchStillCurrent() => IsCurrentMusicContentExecution(requestId, source, album, accountGeneration);

        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }

        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        // Checked again after the VIP await, because another batch could have set _downloadRunning
        // while this one waited.
        if (_downloadRunning)
        {
            Announce("已有下载任务正在进行。");
            return;
        }

        // Each await above can let the user switch pages, change source or log in again, so the
        // snapshot taken on entry is checked again before any download work starts. The last check
        // repeats _downloadRunning because another batch may have claimed it during these awaits.
        bool prepared = IsBatchStillCurrent();
        if (prepared)
        {
            prepared = await EnsureDownloadRootDirForDownloadAsync(downloadRoot, archiveMode, IsBatchStillCurrent);
        }

        if (!prepared || !IsBatchStillCurrent() || _downloadRunning)
        {
            return;
        }
        // Root and organization are read once here so the retry pass and the archive folder use
        // the same values even if settings change while the batch runs.
        string batchRoot = DownloadRootForTask;
        string batchOrganization = DownloadOrganizationForTask;
        // Set only after every early return above, so a batch that bails out never leaves the flag
        // set. It is cleared again only in the finally block of the Shown handler.
        _downloadRunning = true;
        string batchId = Guid.NewGuid().ToString("N");
        var progressDialog = new CommandKeyForm
        {
            Text = "批量下载歌曲",
            Width = 620,
            Height = 260,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var state = new Label
        {
            Left = 16,
            Top = 16,
            Width = 570,
            Height = 52,
            Text = "正在准备批量下载。",
            AccessibleName = "批量下载状态"
        };
        var progress = new ProgressBar
        {
            Left = 16,
            Top = 76,
            Width = 570,
            Height = 28,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            AccessibleName = "批量下载进度"
        };
        var detail = new Label
        {
            Left = 16,
            Top = 112,
            Width = 570,
            Height = 52,
            Text = "0%",
            AccessibleName = "批量下载明细"
        };
        var back = new Button { Left = 254, Top = 174, Width = 110, Text = "转入后台" };
        var close = new Button { Left = 486, Top = 174, Width = 100, Text = "退出", Enabled = true };
        bool started = false;
        bool finished = false;
        bool exitRequested = false;
        bool closeAllowed = false;
        bool exitPromptVisible = false;
        bool backgrounded = false;
        bool retryFailedItems = false;
        var continueButton = new Button { Left = 370, Top = 174, Width = 100, Text = "继续下载", Visible = false };
        int success = 0;
        int failed = 0;
        var failures = new List<BatchDownloadFailure>();
        var failedSongs = new List<MusicSong>();
        var batchStartedAtMs = Environment.TickCount64;
        var batchCancellation = new CancellationTokenSource();
        SetActiveDownloadCancellation(batchCancellation, batchId);
        string summaryMessage = "";
        string currentBatchTitle = songs.Count > 0 ? MusicClient.MusicSongTitle(songs[0]) : "歌曲";
        string lastStateText = state.Text;
        string lastDetailText = detail.Text;
        int lastProgressValue = progress.Value;
        Task? batchTask = null;
        continueButton.Click += (_, _) =>
        {
            // The dialog closes first, and the retry starts from DownloadMusicBatchAsync after
            // ShowDialog returns, so two batches never overlap.
            retryFailedItems = true;
            progressDialog.DialogResult = DialogResult.Cancel;
            progressDialog.Close();
        };
        back.Click += (_, _) =>
        {
            backgrounded = true;
            progressDialog.DialogResult = DialogResult.Cancel;
            progressDialog.Close();
        };
        // Before the batch starts, Exit just closes the form. Once any song has succeeded or
        // failed, the user must confirm. With no progress yet it cancels without asking.
        close.Click += (_, _) =>
        {
            if (!started)
            {
                progressDialog.DialogResult = DialogResult.Cancel;
                progressDialog.Close();
                return;
            }
            if (DownloadTaskHasPartialProgress(success, failed))
            {
                exitRequested = true;
                exitPromptVisible = true;
                bool keepOpen = MessageBox.Show(
                    this,
                    BuildMusicBatchDownloadExitPrompt(currentBatchTitle, success, songs.Count - success),
                    "退出批量下载",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question) == DialogResult.Cancel;
                exitPromptVisible = false;
                // Choosing Cancel keeps the batch running. If the batch has already finished by
                // then, the dialog is closed anyway because there is nothing left to keep open.
                if (keepOpen)
                {
                    if (finished)
                    {
                        progressDialog.DialogResult = DialogResult.Cancel;
                        progressDialog.Close();
                    }
                    return;
                }
            }
            else
            {
                exitRequested = true;
            }
            closeAllowed = true;
            batchCancellation.Cancel();
            progressDialog.DialogResult = DialogResult.Cancel;
            progressDialog.Close();
        };
        // Closing by the title bar or Alt+F4 goes through here rather than through the close
        // button. While the exit prompt is open, any close cancels the batch without asking again.
        // Once closeAllowed has been used, it is reset so a later close will ask again.
        progressDialog.FormClosing += (_, closeArgs) =>
        {
            // A close that arrives while the MessageBox is showing cancels the batch at once and
            // gives no second prompt.
            if (exitPromptVisible)
            {
                exitRequested = true;
                closeAllowed = false;
                batchCancellation.Cancel();
                return;
            }
            // Before Shown has run nothing is downloading, so the form may close without asking.
            // A move to the background closes the form but leaves the batch running.
            if (!started || backgrounded)
            {
                return;
            }
            // The close button sets closeAllowed after its own prompt, so only closes that come
            // from elsewhere reach the confirmation below.
            if (!closeAllowed)
            {
                if (DownloadTaskHasPartialProgress(success, failed))
                {
                    exitRequested = true;
                    exitPromptVisible = true;
                    bool confirmed = MessageBox.Show(
                        this,
                        BuildMusicBatchDownloadExitPrompt(currentBatchTitle, success, songs.Count - success),
                        "退出批量下载",
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Question) == DialogResult.OK;
                    exitPromptVisible = false;
                    if (confirmed)
                    {
                        closeAllowed = true;
                    }
                    else
                    {
                        closeArgs.Cancel = true;
                        return;
                    }
                }
                else
                {
                    exitRequested = true;
                }
            }
            closeAllowed = false;
            batchCancellation.Cancel();
        };
        progressDialog.SetCommandKeyHandler(keyData =>
        {
            if (keyData != Keys.Escape)
            {
                return false;
            }
            close.PerformClick();
            return true;
        });
        // The batch runs inside Shown so that ShowDialog's modal loop owns the UI while downloads
        // report progress. started gates every close path above.
        progressDialog.Shown += async (_, _) =>
        {
            started = true;
            try
            {
                List<string> failureReports;
                if (wholeAlbum)
                {
                    var folder = DownloadPathPolicy.DirectoryFor(batchRoot, DownloadPathPolicy.MusicArchiveFolder(songs[0].Source, songs[0].Singer, batchOrganization), true, FirstNonEmpty(collection?.Name, songs[0].Album, "未命名专辑"));
                    (success, failed, failureReports) = await musicClient.DownloadCollectionDetailedAsync(
                        collection!,
                        songs,
                        folder,
                        qualityPreference,
                        (message, total, current, alreadyComplete) =>
                        {
                            // Progress callbacks that arrive after completion are dropped so they
                            // cannot overwrite the summary text.
                            if (finished)
                            {
                                return;
                            }
                            currentBatchTitle = MusicClient.ExtractMusicDownloadTitle(message, songs, current);
                            SetBatchProgressUi(
                                state,
                                progress,
                                detail,
                                MusicClient.CreateTaskArchiveMessage(collection!.Name, MusicBatchQualityLabel(qualityPreference), _settings.MusicDownloadQuality, batchOrganization),
                                success,
                                failed,
                                total,
                                current,
                                false,
                                message,
                                alreadyComplete,
                                batchStartedAtMs,
                                currentBatchTitle);
                        },
                        batchCancellation.Token);
                }
                else
                {
                    (success, failed, failureReports) = await musicClient.DownloadSongsDetailedAsync(
                        songs,
                        batchRoot,
                        _settings.MusicDownloadQuality,
                        qualityPreference,
                        batchOrganization,
                        (message, total, current, alreadyComplete) =>
                        {
                            if (finished)
                            {
                                return;
                            }
                            currentBatchTitle = MusicClient.ExtractMusicDownloadTitle(message, songs, current);
                            SetBatchProgressUi(
                                state,
                                progress,
                                detail,
                                MusicClient.CreateTaskArchiveMessage("音乐下载", MusicBatchQualityLabel(qualityPreference), _settings.MusicDownloadQuality, batchOrganization),
                                success,
                                failed,
                                total,
                                current,
                                false,
                                message,
                                alreadyComplete,
                                batchStartedAtMs,
                                currentBatchTitle);
                        },
                        batchCancellation.Token);
                }
                foreach (var report in failureReports)
                {
                    var failure = new BatchDownloadFailure("歌曲", "音乐", report);
                    failures.Add(failure);
                }
                if (failureReports.Count > 0)
                {
                    // Failure reports do not say which song failed, so every song of the batch is
                    // offered for retry. The retry pass skips songs whose complete file is already
                    // recorded as a success.
                    failedSongs.AddRange(songs);
                }
                summaryMessage = BuildBatchDownloadSummaryForSettings("歌曲", success, failed, failures);
            }
            catch (DownloadExecutionExpiredException ex)
            {
                failed++;
                var failure = new BatchDownloadFailure("歌曲", "音乐", ex.Message);
                failures.Add(failure);
                summaryMessage = BuildBatchDownloadSummaryForSettings("歌曲", success, failed, failures);
            }
            catch (Exception ex)
            {
                failed++;
                // On a user cancel the exception still counts as failed, but it is not listed as a
                // failure detail, so cancelling does not look like a real download error.
                var message = batchCancellation.IsCancellationRequested ? "" + ex.Message : ex.Message;
                if (!batchCancellation.IsCancellationRequested)
                {
                    var failure = new BatchDownloadFailure("歌曲", "音乐", message);
                    failures.Add(failure);
                }
                summaryMessage = BuildBatchDownloadSummaryForSettings("歌曲", success, failed, failures);
            }
            finally
            {
                // finished and _downloadRunning are always reset here, whatever the outcome, so
                // the next batch is not blocked.
                finished = true;
                _downloadRunning = false;
                // When the batch was moved to the background the dialog is already closed, so the
                // result goes to the download notification and speech instead of the form.
                if (!backgrounded)
                {
                    closeAllowed = true;
                    bool manual = MusicClient.DownloadCollectionLooksLikeRankingCharts(collection);
                    continueButton.Visible = failedSongs.Count > 0;
                    close.Text = "";
                    close.Enabled = true;
                    state.Text = summaryMessage;
                    detail.Text = BuildBatchCompletionDetail(success, failed, manual || exitRequested);
                    // When the collection looks like ranking charts, or any song failed, the bar
                    // shows the raw count of songs done, capped at Maximum (100). Otherwise it
                    // jumps to the ready value.
                    progress.Value = manual || failed > 0 ? Math.Min(progress.Maximum, success + failed) : (int)ReadyAreaProgressPercent;
                    Announce(summaryMessage);
                    if (!backgrounded)
                    {
                        // This short delay lets the finished layout settle before focus moves to
                        // the close button. The form may be disposed during the delay, so it is
                        // checked again afterwards.
                        await Task.Delay(50);
                        if (started && !Disposing && !IsDisposed && progressDialog.IsHandleCreated && progressDialog.Visible)
                        {
                            progressDialog.ActiveControl = close;
                            close.Focus();
                        }
                    }
                }
                else
                {
                    currentDownloadNotification = summaryMessage;
                    currentDownloadTaskId = batchId;
                    SpeakDownloadCompletion(summaryMessage);
                }
            }
        };
        progressDialog.Controls.Add(state);
        progressDialog.Controls.Add(progress);
        progressDialog.Controls.Add(detail);
        progressDialog.Controls.Add(back);
        progressDialog.Controls.Add(continueButton);
        progressDialog.Controls.Add(close);
        ApplyTheme(progressDialog);
        // ShowDialog blocks until the form closes, including when it is moved to the background.
        // Retry runs only after the form is disposed and focus is restored.
        progressDialog.ShowDialog(this);
        progressDialog.Dispose();
        if (batchTask is not null)
        {
            try { await batchTask; } catch { }
        }
        RestoreDownloadOriginFocus(true);
        // Retry is only offered when at least one failure report came back.
        if (retryFailedItems && failedSongs.Count > 0)
        {
            await RetryFailedMusicBatchAsync(failedSongs, qualityPreference, collection, wholeAlbum, batchRoot, batchOrganization);
        }
        await Task.CompletedTask;
    }
#endif

    private async Task RetryFailedMusicBatchAsync(IReadOnlyList<MusicSong> failedSongs, string qualityPreference, MusicSong? collection, bool wholeAlbum, string batchRoot, string batchOrganization)
    {
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        List<EpisodeDownloadRecord> records;
        try
        {
            records = ReconcileDownloadRecordFiles();
        }
        catch (Exception ex)
        {
            Announce($"下载记录读取失败：{ex.Message}");
            return;
        }
        var retrySongs = new List<MusicSong>();
        foreach (var song in failedSongs)
        {
            var source = MusicClient.NormalizeMusicSource(song.Source);
            var contentId = MusicDownloadContentId(song);
            var existing = records.Where(record =>
                record.SourceId.Equals(source, StringComparison.OrdinalIgnoreCase) &&
                record.ContentId.Equals(contentId, StringComparison.OrdinalIgnoreCase)).ToList();
            // A song counts as already done only if a record of it is marked success and its file
            // is a complete audio file. For whole-album batches that file must also sit in the
            // same album folder this batch writes to, so a copy saved elsewhere does not stop the
            // retry.
            if (!existing.Any(record => record.Status.Equals("success", StringComparison.OrdinalIgnoreCase) && EpisodeDownloadService.IsCompletedAudioFile(record.FilePath, record.TotalBytes) && (!wholeAlbum ||
                string.Equals(Path.GetDirectoryName(record.FilePath), DownloadPathPolicy.DirectoryFor(batchRoot, DownloadPathPolicy.MusicArchiveFolder(song.Source, song.Singer, batchOrganization), true, FirstNonEmpty(collection?.Name, song.Album, "未命名专辑")).FullName, StringComparison.OrdinalIgnoreCase))))
            {
                // Empty leftover files are removed before retrying, so a zero-length file is not
                // taken for a finished download.
                DeleteZeroLengthDownloadFiles(existing);
                retrySongs.Add(song);
            }
        }
        if (retrySongs.Count == 0)
        {
            Announce("失败项的完整文件已经存在，无需重试。");
            return;
        }
        await DownloadMusicBatchAsync(retrySongs, qualityPreference, collection, wholeAlbum, batchRoot, batchOrganization);
    }

    private async Task RetryFailedEpisodeBatchAsync(IReadOnlyList<(int Index, Episode Episode)> failedItems)
    {
        if (!await EnsureVipForPlaybackOrDownloadAsync(this))
        {
            return;
        }
        List<EpisodeDownloadRecord> records;
        try
        {
            records = ReconcileDownloadRecordFiles();
        }
        catch (Exception ex)
        {
            Announce($"下载记录读取失败：{ex.Message}");
            return;
        }
        var retryItems = new List<(int Index, Episode Episode)>();
        foreach (var item in failedItems)
        {
            var episode = item.Episode;
            var retryIndex = item.Index;
            // Records are matched by episode index and by either play URL or title. A renamed
            // episode with the same URL still matches.
            var existing = records.Where(record =>
                record.EpisodeIndex == retryIndex &&
                (record.PlayUrl.Equals(episode.Url, StringComparison.OrdinalIgnoreCase) ||
                    record.EpisodeTitle.Equals(episode.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            // Here any non-empty file marked success counts as complete. This is looser than the
            // audio completeness check used for music.
            if (!existing.Any(record =>
                    record.Status.Equals("success", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(record.FilePath) &&
                    new FileInfo(record.FilePath).Length > 0))
            {
                DeleteZeroLengthDownloadFiles(existing);
                retryItems.Add((retryIndex, episode));
            }
        }
        if (retryItems.Count == 0)
        {
            Announce("失败项的完整文件已经存在，无需重试。");
            return;
        }
        await DownloadEpisodeBatchAsync(retryItems);
    }

    private void DeleteZeroLengthDownloadFiles(IEnumerable<EpisodeDownloadRecord> records)
    {
        // Only files under the current download root are deleted. The trailing separator stops a
        // sibling folder that shares the root's name prefix, such as "D:\Music2" beside
        // "D:\Music", from matching.
        var rootPrefix = Path.GetFullPath(ResolveDownloadRootDir(_settings)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var record in records)
        {
            try
            {
                var file = Path.GetFullPath(record.FilePath ?? "");
                if (file.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(file)
                    && new FileInfo(file).Length == 0)
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Negative counts are clamped to 0, so the text never shows a negative number.
    /// </summary>
    private static string BuildMusicBatchDownloadSummary(int total, int success, int failed)
    {
        int safeTotal = Math.Max(0, total);
        int safeSuccess = Math.Max(0, success);
        int safeFailed = Math.Max(0, failed);
        var builder = new StringBuilder();
        builder.Append("下载完成，下载了");
        builder.Append(safeTotal);
        builder.Append("首，成功了");
        builder.Append(safeSuccess);
        builder.Append('首');
        if (safeFailed > 0)
        {
            builder.Append("，失败了");
            builder.Append(safeFailed);
            builder.Append('首');
        }
        builder.Append('。');
        return builder.ToString();
    }

    private static string BuildMusicBatchDownloadExitPrompt(string currentTitle, int success, int remaining)
    {
        string title = string.IsNullOrWhiteSpace(currentTitle) ? "当前歌曲" : currentTitle.Trim();
        int safeSuccess = Math.Max(0, success);
        // remaining is clamped to 0 because success can exceed the song count passed in.
        int safeRemaining = Math.Max(0, remaining);
        return $"正在下载{title}，已下载{safeSuccess}首，还剩{safeRemaining}首未下载。是否退出，退出将不再下载。";
    }

    private static string BuildBatchFailureDetail(IReadOnlyList<BatchDownloadFailure> failures)
    {
        if (failures.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        builder.Append("失败明细：");
        // Shows at most three failures inline. For example, with 5 failures it lists 3 and adds
        // "还有 2 个…".
        int shown = Math.Min(3, failures.Count);
        for (int i = 0; i < shown; i++)
        {
            if (i > 0)
            {
                builder.Append("；");
            }
            builder.Append(failures[i]);
        }
        if (failures.Count > shown)
        {
            builder.Append("；还有 ");
            builder.Append(failures.Count - shown);
            builder.Append(" 个失败项，可到下载管理查看。");
        }
        return builder.ToString();
    }

    private static string BuildBatchDownloadSummary(string unit, int success, int failed, IReadOnlyList<BatchDownloadFailure> failures)
    {
        var builder = new StringBuilder();
        builder.Append("批量下载完成。成功下载了");
        builder.Append(success);
        builder.Append(unit);
        builder.Append("，失败了");
        builder.Append(failed);
        builder.Append(unit);
        builder.Append('。');
        if (failures.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
            builder.Append("失败明细：");
            // The summary lists up to five failures, each on its own line, and points to download
            // management for the rest.
            int shown = Math.Min(5, failures.Count);
            for (int i = 0; i < shown; i++)
            {
                builder.AppendLine();
                builder.Append(failures[i]);
            }
            if (failures.Count > shown)
            {
                builder.AppendLine();
                builder.Append("还有 ");
                builder.Append(failures.Count - shown);
                builder.Append(" 个失败项，可到下载管理查看。");
            }
        }
        return builder.ToString();
    }

    private static string BuildBatchDownloadExitPrompt(string unit, int success, int total)
    {
        int safeSuccess = Math.Max(0, success);
        // For example, success 3 of total 10 gives remaining 7. A success count above the total
        // gives 0.
        int remaining = Math.Max(0, total - safeSuccess);
        var builder = new StringBuilder();
        builder.Append("目前已下载成功");
        builder.Append(safeSuccess);
        builder.Append(unit);
        builder.Append("，还有");
        builder.Append(remaining);
        builder.Append(unit);
        builder.Append("没有下载完成。");
        builder.AppendLine();
        builder.Append("退出后剩下的不会继续下载，是否退出？");
        return builder.ToString();
    }

    private async Task SearchSelectedMusicArtistAsync()
    {
        var song = SelectedMusicSong();
        if (song is null)
        {
            return;
        }

        if (MusicClient.IsMusicUserResult(song))
        {
            await SearchMusicUserContentAsync(song, "song");
            return;
        }

        // Sources that support it open the singer's works directly as a user page when a singer id
        // is known. Otherwise the artist detail dialog is used, and failing that a plain song
        // search by singer name.
        if (MusicClient.SupportsDirectMusicUserSongs(song.Source) && !string.IsNullOrWhiteSpace(song.SingerId))
        {
            var user = new MusicSong
            {
                Source = song.Source,
                ResultType = "user",
                Name = string.IsNullOrWhiteSpace(song.Singer) ? "用户作品" : song.Singer,
                Singer = song.Singer,
                Id = song.SingerId,
                SingerId = song.SingerId
            };
            await OpenMusicAlbumPageAsync(user, 1, true);
            return;
        }

        if (MusicClient.SupportsMusicArtistDetailSource(song.Source))
        {
            ShowMusicProfileContentDialog(song, "artist");
            return;
        }

        var artist = string.IsNullOrWhiteSpace(song.Singer) ? song.Name : song.Singer;
        if (string.IsNullOrWhiteSpace(artist))
        {
            Announce("这条结果没有歌手名。");
            return;
        }

        // The current page is pushed first so that Back can return to it after the search replaces
        // the results.
        PushMusicPageState();
        _selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(song.Source);
        _selectedMusicSearchType = "song";
        SaveMusicSettings(false);
        RefreshMusicControls();
        await SearchMusicPageAsync(artist, 1, false, false, false);
    }

    private async Task SearchSelectedMusicUserAlbumsAsync()
    {
        var song = SelectedMusicSong();
        if (song is null)
        {
            return;
        }

        await SearchMusicUserContentAsync(song, "album");
    }

    private void ShowMusicUserContentDialog(MusicSong user)
    {
        ShowMusicProfileContentDialog(user, "user");
    }

    private void ShowMusicProfileContentDialog(MusicSong item, string kind)
    {
        using var dialog = new CommandKeyForm
        {
            Text = item.Name,
            Width = 380,
            Height = 300,
            StartPosition = FormStartPosition.CenterParent
        };
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = kind == "artist" ? "歌手内容" : "用户内容" };
        var sections = new List<string>();
        void AddProfileSection(string label, string section)
        {
            list.Items.Add(label);
            sections.Add(section);
        }

        if (kind == "artist")
        {
            AddProfileSection(MusicLatestWorks.Supports(item.Source, kind, "songs") ? "歌曲（最新发布）" : "热门歌曲", "songs");
            AddProfileSection("专辑", "albums");
            // MV sections are added only for these sources.
            if (item.Source is "qq" or "kg")
            {
                AddProfileSection("MV", "mvs");
            }
            AddProfileSection("相似歌手", "similar");
        }
        else
        {
            if (item.Source is "wyy" or "qq")
            {
                AddProfileSection("TA 创建的歌单", "created_playlists");
                AddProfileSection("TA 收藏的歌单", "liked_playlists");
            }
            else
            {
                AddProfileSection(MusicLatestWorks.Supports(item.Source, kind, "songs") ? "TA 的作品（最新上传）" : "TA 的作品", "songs");
                if (item.Source == "xmla")
                {
                    AddProfileSection("TA 的专辑", "albums");
                }
            }
        }
        // sections stays parallel to list.Items, and every branch adds at least one section, so
        // index 0 always exists.
        list.SelectedIndex = 0;
        list.DoubleClick += (_, _) =>
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < sections.Count)
            {
                _ = OpenMusicProfileSectionAsync(item, kind, sections[list.SelectedIndex]);
                dialog.Close();
            }
        };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && list.SelectedIndex >= 0 && list.SelectedIndex < sections.Count)
            {
                _ = OpenMusicProfileSectionAsync(item, kind, sections[list.SelectedIndex]);
                dialog.Close();
                e.Handled = true;
            }
        };
        dialog.SetCommandKeyHandler(keyData =>
        {
            if (keyData != Keys.Escape)
            {
                return false;
            }
            dialog.Close();
            return true;
        });
        dialog.Controls.Add(list);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => list.Focus();
        dialog.ShowDialog(this);
    }

    private async Task SearchMusicUserContentAsync(MusicSong user, string searchType)
    {
        // No search can be built without a name or keyword, so stop here.
        if (MusicClient.MusicUserSearchKeyword(user).Length == 0)
        {
            Announce("这个用户没有可用名称。");
            return;
        }

        var source = MusicClient.NormalizeSelectableMusicSource(user.Source);
        var normalizedSearchType = MusicClient.NormalizeMusicSearchType(source, searchType);
        if (searchType == "album" && !MusicClient.SupportsMusicAlbumListSource(source))
        {
            Announce("当前来源暂不支持搜索 TA 的专辑。");
            return;
        }

        if (searchType == "song" && MusicClient.SupportsDirectMusicUserSongs(source))
        {
            await OpenMusicAlbumPageAsync(user, 1, true);
            return;
        }

        await OpenMusicAlbumPageAsync(MusicClient.CreateDetailCollection(user, "user", normalizedSearchType == "album" ? "albums" : "songs"), 1, true);
    }

    private void PlayMusicPageFrom(int position)
    {
        int index = FindPlayableMusicIndex(position, 1);
        if (index < 0)
        {
            Announce("当前页没有可播放的歌曲。");
            return;
        }
        // Set both before and after the call, since PlayMusicSongAsync may reset the flag while
        // starting playback.
        _musicAutoPlayPage = true;
        PlayMusicSongAsync(index, false);
        _musicAutoPlayPage = true;
        SetPassiveStatus("已开始播放本页。");
    }

    private void PlayPreviousMusicInPage(bool announceIfMissing)
    {
        int index = MusicTargetIndexForLoopMode(-1, false);
        if (index < 0)
        {
            if (TryAdvanceMusicPage(-1, false))
            {
                return;
            }
            if (announceIfMissing)
            {
                Announce("没有可切换的上一首。");
            }
            return;
        }

        // Stepping to the previous or next song keeps the page auto-play mode the user already
        // had.
        bool autoPlayPage = _musicAutoPlayPage;
        PlayMusicSongAsync(index, true);
        _musicAutoPlayPage = autoPlayPage;
    }

    private void PlayNextMusicInPage(bool announceIfMissing)
    {
        int index = MusicTargetIndexForLoopMode(1, false);
        if (index < 0)
        {
            if (TryAdvanceMusicPage(1, false))
            {
                return;
            }
            // Auto-play stops at the end of the list when there is no next page to move to.
            _musicAutoPlayPage = false;
            if (announceIfMissing)
            {
                Announce("没有可切换的下一首。");
            }
            return;
        }

        bool autoPlayPage = _musicAutoPlayPage;
        PlayMusicSongAsync(index, true);
        _musicAutoPlayPage = autoPlayPage;
    }

    private async Task ShowPreviousMusicPageAsync()
    {
        if (_currentMusicAlbum is not null)
        {
            // The page number never goes below 1. Inside an album the album is paged; otherwise
            // the last search is repeated with an empty keyword.
            await OpenMusicAlbumPageAsync(_currentMusicAlbum, Math.Max(1, _musicSearchPage - 1), true);
            return;
        }
        await SearchMusicPageAsync("", Math.Max(1, _musicSearchPage - 1), true, true, false);
    }

    private async Task ShowNextMusicPageAsync()
    {
        if (!HasMusicNextPageItem())
        {
            return;
        }

        if (_currentMusicAlbum is not null)
        {
            await OpenMusicAlbumPageAsync(_currentMusicAlbum, _musicSearchPage + 1, true);
            return;
        }
        await SearchMusicPageAsync("", _musicSearchPage + 1, true, true, false);
    }
}
