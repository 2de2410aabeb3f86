using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex
{
    public sealed partial class WinFormsMainForm
    {
        // Repeat: the closures of the single song, MV and episode download dialogs, the collection
        // completion prompt, the batch song selection and the batch quality choice; built: .MusicLyricsDownload
        // DownloadMusicSongAsync / DownloadSelectedMusicMvAsync, .EpisodeActions DownloadSelectedEpisodeAsync, .Core
        // CheckSelectedMusicCollectionCompletionAsync, .MusicBatchDownload ShowMusicBatchDownloadDialogAsync and
        // ShowMusicBatchQualityDialog. Only MusicBatchDownload (the music batch run, with its loop in .BatchDownloadRuns) is built here.
#if NEVER_DEFINED_REPEAT
        // 单曲下载：执行下载并在结束后整理进度窗口
        private sealed partial class MusicSongDownload
        {
            internal async Task RunDownloadAsync()
            {
                ReportProgress("正在解析下载地址：" + title + "，" + qualityLabel, 0, 0L, 0L, 0L, 0L);
                try
                {
                    DownloadItemResult result = await form.DownloadMusicItemAsync(song, quality, 0, 1, OnDownloadProgress, musicDownloadCancellation.Token, collection, false, "", "");
                    // Once the app is closing or exit was requested, no result is reported, but
                    // the finally block still runs.
                    if (form._appClosing || exitRequested)
                        return;
                    // With no visible dialog the result is queued as a background notice.
                    // Cancelled results are never reported.
                    if (backgrounded || progressDialog.IsDisposed)
                    {
                        if (!IsCanceledDownloadResult(result))
                        {
                            form.QueueBackgroundDownloadResult(
                                result.Success ? "下载成功" : "下载失败",
                                BuildSingleDownloadResultMessage("歌曲", title, result),
                                result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning,
                                null);
                        }
                    }
                    else if (result.Success)
                    {
                        var file = new FileInfo(result.FilePath);
                        // Without a file on disk, zero bytes are shown in place of a size.
                        ReportProgress("下载完成：" + title, 100, file.Exists ? file.Length : 0L, file.Exists ? file.Length : 0L, 0L, 0L);
                        form.Announce("下载完成：" + result.FilePath);
                        ShowSingleDownloadResult(progressDialog, "歌曲", title, result);
                    }
                    else if (!IsCanceledDownloadResult(result))
                    {
                        ReportProgress("下载失败：" + title, progress.Value, 0L, 0L, 0L, 0L);
                        form.Announce("音乐下载失败：" + SanitizeDownloadFailureReason(result.ErrorMessage));
                        ShowSingleDownloadResult(progressDialog, "歌曲", title, result);
                    }
                }
                finally
                {
                    finished = true;
                    // The finally block always clears the running flag and releases the
                    // cancellation source, whether the download succeeded, failed or threw.
                    form._downloadRunning = false;
                    form.ClearActiveDownloadCancellation(musicDownloadCancellation);
                    musicDownloadCancellation.Dispose();
                    if (!progressDialog.IsDisposed)
                    {
                        exitPromptVisible = false;
                        continueButton.Visible = false;
                        close.Text = "关闭";
                        close.Enabled = true;
                        close.Focus();
                        // Closes automatically only when the user neither asked to exit nor moved
                        // the download to the background.
                        if (!exitRequested && !backgrounded)
                            progressDialog.Close();
                    }
                }
            }
        }

        // 单曲下载进度的界面更新
        private sealed class MusicProgressUpdate
        {
            public int percent;
            public long downloaded;
            public long total;
            public long speed;
            public long remaining;
            public MusicSongDownload parent;

            internal void Apply()
            {
                // At 95 % and above an MP3 conversion is reported in place of downloading.
                string message = parent.convertToMp3 && percent >= 95
                    ? "正在转换 MP3：" + parent.title + "，" + parent.qualityLabel
                    : "正在下载：" + parent.title + "，" + parent.qualityLabel;
                parent.ReportProgress(message, percent, downloaded, total, speed, remaining);
                // The passive status only changes when the whole percent changes, which avoids
                // repeating the same announcement.
                if (percent != parent.lastAnnouncedPercent)
                {
                    parent.lastAnnouncedPercent = percent;
                    parent.form.SetPassiveStatus((parent.convertToMp3 && percent >= 95 ? "正在转换 MP3 " : "正在下载 ") + parent.title + " " + percent.ToString() + "%");
                }
            }
        }

        // 节目下载进度：转发进度并按间隔保存下载记录
        private sealed class EpisodeDownloadProgress
        {
            public Action<int, long, long, long, long> progress;
            public int lastSavedPercent;
            public long lastSavedBytes;
            public long lastSavedAt;
            public WinFormsMainForm form;
            public EpisodeDownloadRecord baseRecord;
            public string mediaUrl;
            public DirectoryInfo dir;
            public bool forceMp3;

            internal void ReportProgress(int percent, long downloaded, long total, long speed, long remaining)
            {
                // Progress is forwarded on every call, before the throttle check, so the display
                // keeps updating even when no record is saved.
                progress?.Invoke(percent, downloaded, total, speed, remaining);
                long now = Environment.TickCount64;
                // Saves a record only when the percent changed, at least 512 KiB (524288 bytes)
                // arrived since the last save, or a second passed. For example, 300 KB more within
                // 0.4 s at the same percent skips the save, but the next percent step saves at
                // once.
                if (percent == lastSavedPercent && downloaded - lastSavedBytes < 524288L && now - lastSavedAt < 1000L)
                    return;
                lastSavedPercent = percent;
                lastSavedBytes = downloaded;
                lastSavedAt = now;
                // The record is written on the UI thread, so saves from the download's progress
                // callbacks never touch the data store off that thread.
                form.RunOnUi(() =>
                {
                    form.SaveDownloadRecord(baseRecord with
                    {
                        MediaUrl = mediaUrl,
                        SaveDir = dir?.FullName ?? "",
                        StatusMessage = forceMp3 && percent >= 95 ? "正在转换 MP3" : "正在下载",
                        DownloadedBytes = downloaded,
                        TotalBytes = total,
                        SpeedBytesPerSec = speed,
                        RemainingMs = remaining,
                        Percent = Math.Max(0, Math.Min(100, percent)),
                        CurrentlyDownloading = true
                    });
                });
            }
        }

        // 专辑下载准备的上下文
        private sealed class MusicCollectionDownloadContext
        {
            public CancellationTokenSource preparation;
            public WinFormsMainForm form;
            public int owner;
            public int page;
            public string source;
            public MusicSong album;
            public MusicSong requestedCollection;
            public MusicSong collection;

            internal bool IsStillCurrent()
            {
                // Every piece of state captured when preparation began must still match: the same
                // login generation, search request, source and album, and no download running. Any
                // change makes the prepared list stale.
                return !preparation.IsCancellationRequested
                    && !form.IsDisposed
                    && !form.Disposing
                    && !form._appClosing
                    && !form._downloadRunning
                    && owner == Volatile.Read(ref form._accountLoginGeneration)
                    && page == form._musicSearchRequestId
                    && source == form._selectedMusicSource
                    && album == form._currentMusicAlbum
                    && (requestedCollection != null || collection == form.SelectedMusicDownloadCollection());
            }
        }

        // 专辑下载准备窗口与未完成歌曲确认窗口
        private sealed class MusicCollectionDownloadPrompt
        {
            public bool prepared;
            public CommandKeyForm preparing;
            public Label preparationStatus;
            public List<MusicSong> songs;
            public int neverDownloaded;
            public int complete;
            public int missingFile;
            public int failed;
            public List<(MusicSong, int, string)> incomplete;
            public CommandKeyForm dialog;
            public string qualityPreference;
            public ListBox list;
            public MusicCollectionDownloadContext context;

            internal void PreparingClosed(object sender, FormClosedEventArgs e)
            {
                // Closing the preparing window before preparation finished cancels the work. Once
                // prepared is set, closing it no longer cancels.
                if (!prepared)
                    context.preparation.Cancel();
            }

            internal void CancelPreparationClicked(object sender, EventArgs e)
            {
                preparing.Close();
            }

            internal bool HandlePreparingKey(Keys keys)
            {
                return CloseDialogOnEscape(preparing, keys);
            }

            internal void ReportPreparationStatus(string text)
            {
                if (!context.IsStillCurrent())
                {
                    context.preparation.Cancel();
                    // Throws so the preparation work unwinds through cancellation as soon as the
                    // page it was started for is no longer current.
                    context.preparation.Token.ThrowIfCancellationRequested();
                }
                preparationStatus.Text = text;
            }

            internal void CollectIncompleteSongs()
            {
                List<EpisodeDownloadRecord> records = context.form._dataStore.LoadDownloadRecords();
                for (int i = 0; i < songs.Count; i++)
                {
                    context.preparation.Token.ThrowIfCancellationRequested();
                    MusicSong song = songs[i];
                    // Audiobook sources use their own ordering. Other songs use AlbumOrder when
                    // positive, else their 1-based position, so the third song without an order
                    // gets 3.
                    int order = MusicClient.IsAuditedAudiobookSource(song.Source)
                        ? MusicClient.AudiobookDownloadOrder(song)
                        : song.AlbumOrder > 0 ? song.AlbumOrder : i + 1;
                    EpisodeDownloadRecord record = FindMusicCollectionDownloadRecord(records, context.collection, song, order);
                    if (record != null)
                    {
                        string group = MusicDownloadGroupName(song, context.collection);
                        bool groupChanged = !record.DownloadGroup.Equals(group, StringComparison.Ordinal);
                        record = context.form.TryMigrateMusicDownloadRecord(record with { DownloadGroup = group }, out bool migrated);
                        // Non-short-circuit OR so both flags are evaluated. The record is saved if
                        // either the group name changed or a migration happened.
                        if (groupChanged | migrated)
                            context.form.SaveDownloadRecord(record);
                    }

                    string reason;
                    if (record == null)
                    {
                        neverDownloaded++;
                        reason = "从未下载";
                    }
                    else if (record.Status.Equals("success", StringComparison.OrdinalIgnoreCase))
                    {
                        // A success only counts as complete if the file is a finished audio file
                        // and sits in the folder this collection would download into now. A
                        // case-insensitive path match suits Windows.
                        if (EpisodeDownloadService.IsCompletedAudioFile(record.FilePath, record.TotalBytes)
                            && string.Equals(Path.GetDirectoryName(record.FilePath), context.form.DownloadDirectoryForMusic(song, context.collection, true).FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            complete++;
                            continue;
                        }
                        missingFile++;
                        // A file that exists elsewhere means it was saved to another folder, which
                        // is reported differently from a deleted file.
                        reason = File.Exists(record.FilePath) ? "尚未保存到本次专辑文件夹" : "文件丢失";
                    }
                    else
                    {
                        failed++;
                        reason = "失败或未完成";
                    }
                    // Every song that is not complete lands here with its order and reason.
                    // Complete songs skip this via continue.
                    incomplete.Add((song, order, reason));
                }
            }

            internal void CancelClicked(object sender, EventArgs e)
            {
                dialog.Close();
            }

            internal void DownloadClicked(object sender, EventArgs e)
            {
                qualityPreference = context.form.ShowMusicBatchQualityDialog(dialog);
                if (qualityPreference != null)
                    dialog.DialogResult = DialogResult.OK;
            }

            internal bool HandleDialogKey(Keys keys)
            {
                return CloseDialogOnEscape(dialog, keys);
            }

            internal void DialogShown(object sender, EventArgs e)
            {
                list.Focus();
            }
        }

        // 专辑内歌曲勾选下载窗口
        private sealed class MusicSongSelection
        {
            public WinFormsMainForm form;
            public int owner;
            public int page;
            public string source;
            public MusicSong collection;
            public ThemedForm dialog;
            public AccessibleCheckList list;
            public List<MusicSong> songs;

            internal bool IsStillCurrent()
            {
                return !form.IsDisposed
                    && !form._appClosing
                    && owner == Volatile.Read(ref form._accountLoginGeneration)
                    && page == form._musicSearchRequestId
                    && source == form._selectedMusicSource
                    && collection == form._currentMusicAlbum;
            }

            internal void CancelClicked(object sender, EventArgs e)
            {
                dialog.Close();
            }

            internal void SelectAllClicked(object sender, EventArgs e)
            {
                for (int i = 0; i < list.Items.Count; i++)
                    list.SetItemChecked(i, true);
            }

            internal async void DownloadClicked(object sender, EventArgs e)
            {
                // Indices outside the songs list are dropped, so a list with more items than songs
                // cannot index past the end.
                List<MusicSong> selected = list.CheckedIndices.Cast<int>()
                    .Where(i => i >= 0 && i < songs.Count)
                    .Select(i => songs[i])
                    .ToList();
                if (selected.Count == 0)
                {
                    form.Announce("请先选择要下载的歌曲。");
                    list.Focus();
                    return;
                }
                string qualityPreference = form.ShowMusicBatchQualityDialog(dialog);
                if (qualityPreference == null)
                    return;
                // Rechecked after the modal quality dialog, because the user may have changed
                // page, source or account while it was open.
                if (!IsStillCurrent())
                    return;
                // The selection dialog closes before the batch starts, so the batch never runs
                // behind it.
                dialog.Close();
                await form.DownloadMusicBatchAsync(selected, qualityPreference, collection, false, "", "");
            }
        }

        // 批量下载音质选择窗口
        private sealed class BatchQualitySelection
        {
            public ListBox list;
            public string selectedPreference;
            public ThemedForm dialog;

            internal void Accept()
            {
                int index = list.SelectedIndex;
                // A missing or out-of-range selection leaves the dialog open and
                // selectedPreference unchanged.
                if (index < 0 || index >= MusicClient.BatchQualityPreferenceValues.Length)
                    return;
                selectedPreference = MusicClient.BatchQualityPreferenceValues[index];
                dialog.DialogResult = DialogResult.OK;
            }

            internal void ListDoubleClicked(object sender, EventArgs e)
            {
                Accept();
            }

            internal void ListKeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    Accept();
                }
            }

            internal void OkClicked(object sender, EventArgs e)
            {
                Accept();
            }

            internal void DialogShown(object sender, EventArgs e)
            {
                list.Focus();
            }
        }

#endif

        // 批量下载进度窗口
        private sealed partial class MusicBatchDownload
        {
            public WinFormsMainForm form;
            public int account;
            public string downloadRoot;
            public int page;
            public string source;
            public MusicSong album;
            public CommandKeyForm progressDialog;
            public string lastStateText;
            public string lastDetailText;
            public int lastProgressValue;
            public bool exitPromptVisible;
            public Label state;
            public ProgressBar progress;
            public Label detail;
            public bool finished;
            public Button continueButton;
            public Button close;
            public bool exitRequested;
            public bool closeAllowed;
            public CancellationTokenSource batchCancellation;
            public IReadOnlyList<MusicSong> songs;
            public int success;
            public int failed;
            public string batchId;
            public string qualityPreference;
            public MusicSong collection;
            public bool wholeAlbum;
            public List<BatchDownloadFailure> failures;
            public List<MusicSong> failedSongs;
            public string currentBatchTitle;
            public string summaryMessage;
            public long batchStartedAtMs;
            public string batchRoot;
            public string batchOrganization;
            public bool backgrounded;
            public bool retryFailedItems;
            public bool started;
            public Task batchTask;

            internal bool IsStillCurrent()
            {
                // When a download root was given, the batch no longer depends on the current
                // search page, so only the app and account state are checked.
                return !form._appClosing
                    && !form.IsDisposed
                    && !form.Disposing
                    && account == Volatile.Read(ref form._accountLoginGeneration)
                    && (!string.IsNullOrWhiteSpace(downloadRoot)
                        || page == form._musicSearchRequestId && source == form._selectedMusicSource && album == form._currentMusicAlbum);
            }

            internal void ReportProgress(string message, int percent, long downloaded, long total, long speed, long remaining)
            {
                // The value is clamped before the disposed check and assigned straight to the
                // progress bar, whose range must cover 0–100.
                int value = Math.Max(0, Math.Min(100, percent));
                if (progressDialog.IsDisposed)
                    return;
                string size = total > 0L
                    ? Utils.FormatBytes(downloaded) + " / " + Utils.FormatBytes(total)
                    : downloaded > 0L ? Utils.FormatBytes(downloaded) : "";
                string speedText = speed > 0L ? "，速度 " + Utils.FormatBytes(speed) + "/秒" : "";
                string remainingText = remaining > 0L
                    ? "，剩余约 " + TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture)
                    : "";
                string detailText = value.ToString() + "%" + (size.Length > 0 ? "，" + size : "") + speedText + remainingText;
                lastStateText = message;
                lastDetailText = detailText;
                lastProgressValue = value;
                // While the exit prompt is shown, the latest values are stored but not displayed.
                // ResumeAfterExitPrompt restores them afterwards.
                if (exitPromptVisible)
                    return;
                state.Text = message;
                progress.Value = value;
                detail.Text = detailText;
                detail.AccessibleName = "下载明细：" + detailText;
                progress.AccessibleName = "下载进度 " + value.ToString() + "%";
            }

            internal void RequestExit()
            {
                if (!finished && !progressDialog.IsDisposed && !exitPromptVisible)
                {
                    exitPromptVisible = true;
                    form.ShowDownloadExitPrompt(progressDialog, continueButton, close, state, detail, progress,
                        BuildMusicBatchDownloadExitPrompt(currentBatchTitle, success, songs.Count - success));
                }
            }

            internal void ResumeAfterExitPrompt()
            {
                if (progressDialog.IsDisposed)
                    return;
                exitPromptVisible = false;
                continueButton.Visible = false;
                close.Text = finished ? "关闭" : "退出";
                state.Text = lastStateText;
                detail.Text = lastDetailText;
                // Clamped to the bar's own range because the stored value may predate a range
                // change.
                progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, lastProgressValue));
                form.Announce("批量下载继续。");
            }

            internal void CancelBatch()
            {
                exitRequested = true;
                closeAllowed = true;
                // A cancellation failure, such as on an already disposed source, is swallowed so
                // the cancel summary still gets shown.
                try
                {
                    batchCancellation.Cancel();
                }
                catch
                {
                }
                // Never negative, even if success and failed together exceed the song count.
                int remainingCount = Math.Max(0, songs.Count - success - failed);
                string text = "已取消，完成" + success.ToString() + "项，未完成" + remainingCount.ToString() + "项。";
                state.Text = text;
                detail.Text = text;
                close.Text = "关闭";
                close.Focus();
                form.Announce(text);
                form.MarkPendingBatchTerminatedAsync(batchId);
            }

            internal async Task RetryFailedAsync()
            {
                await form.RetryFailedMusicBatchAsync(failedSongs, qualityPreference, collection, wholeAlbum, batchRoot, batchOrganization);
            }

            internal void ContinueClicked(object sender, EventArgs e)
            {
                ResumeAfterExitPrompt();
            }

            internal void BackgroundClicked(object sender, EventArgs e)
            {
                form.MoveDownloadToBackground(progressDialog, () =>
                {
                    // Marking close as allowed first keeps DialogClosing from treating the move to
                    // the background as a user cancel.
                    closeAllowed = true;
                    backgrounded = true;
                });
            }

            internal void CloseClicked(object sender, EventArgs e)
            {
                if (finished)
                {
                    progressDialog.Close();
                    return;
                }
                if (exitPromptVisible)
                {
                    CancelBatch();
                    progressDialog.Close();
                    return;
                }
                RequestExit();
            }

            internal void DialogClosing(object sender, FormClosingEventArgs e)
            {
                if (!finished && !closeAllowed)
                {
                    // On application shutdown the batch is only cancelled. No cancel summary is
                    // shown and the batch is not marked as terminated.
                    if (form.IsApplicationShutdownClose(e.CloseReason))
                    {
                        exitRequested = true;
                        closeAllowed = true;
                        batchCancellation.Cancel();
                        return;
                    }
                    CancelBatch();
                    // A user close that is not a shutdown cancels the batch and still lets the
                    // window close.
                    e.Cancel = false;
                }
            }

            internal bool HandleDialogKey(Keys keys)
            {
                if (keys != Keys.Escape)
                    return false;
                if (finished)
                    progressDialog.Close();
                else
                    RequestExit();
                return true;
            }

            internal void DialogShown(object sender, EventArgs e)
            {
                // Shown can fire again. The started flag makes sure the batch is launched only
                // once.
                if (started)
                    return;
                started = true;
                progressDialog.Activate();
                progressDialog.Refresh();
                // Starting the batch is deferred past the Shown handler, with a short delay, so
                // the dialog is painted and active before work begins.
                progressDialog.BeginInvoke(new Action(async () =>
                {
                    await Task.Delay(100);
                    batchTask = RunBatchAsync();
                    await batchTask;
                }));
            }
        }
    }
}
