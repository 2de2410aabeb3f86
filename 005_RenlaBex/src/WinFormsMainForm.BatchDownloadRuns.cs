using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RenlaBex
{
    public sealed partial class WinFormsMainForm : ThemedForm
    {
        // The music batch download run: its fields and dialog handlers are the other part of MusicBatchDownload in
        // WinFormsMainForm.DownloadDialogs.cs; DownloadMusicBatchAsync (WinFormsMainForm.Downloads.cs) creates it.
        private sealed partial class MusicBatchDownload
        {
            internal async Task RunBatchAsync()
            {
                try
                {
                    // The pending batch is persisted before any download starts, so an interrupted
                    // run can be found again afterwards.
                    await form.SaveWaitingMusicBatchAsync(songs, qualityPreference, collection, batchId,
                        batchCancellation.Token, wholeAlbum);
                    MusicBatchLoop loop = new MusicBatchLoop();
                    loop.batch = this;
                    for (loop.i = 0; loop.i < songs.Count; loop.i++)
                    {
                        MusicBatchItem entry = new MusicBatchItem();
                        entry.loop = loop;
                        // Checked before each item so a cancel or close stops the batch at the
                        // next song boundary.
                        if (exitRequested || batchCancellation.IsCancellationRequested)
                            break;
                        MusicSong song = songs[entry.loop.i];
                        entry.title = MusicClient.MusicSongTitle(song);
                        MusicQuality quality = MusicClient.SelectBatchMusicQuality(song, qualityPreference);
                        // A song with no usable address for the chosen quality is recorded as a
                        // failure without any network call and stays in failedSongs, so it is
                        // offered for retry.
                        if (string.IsNullOrWhiteSpace(MusicClient.MusicDownloadUrl(song, quality)))
                        {
                            failed++;
                            failures.Add(new BatchDownloadFailure(entry.title, "没有可下载地址"));
                            failedSongs.Add(song);
                            continue;
                        }
                        currentBatchTitle = entry.title;
                        entry.itemNumber = entry.loop.i + 1;
                        entry.qualityLabel = string.IsNullOrWhiteSpace(quality.Label) ? "默认品质" : quality.Label.Trim();
                        // Overall percent is taken before this song starts: item 3 of 10 (i = 2)
                        // gives 2 * 100 / 10 = 20. It is capped at 99 so the bar only reaches 100
                        // when the summary is shown.
                        int overallPercent = songs.Count > 0 ? (int)Math.Max(0, Math.Min(99, (long)entry.loop.i * 100 / songs.Count)) : 0;
                        ReportProgress("正在解析第 " + entry.itemNumber + "/" + songs.Count + " 首："
                            + entry.title, overallPercent, 0, 0, 0, 0);
                        form.SetPassiveStatus("正在批量下载第 " + entry.itemNumber + " 首："
                            + entry.title);
                        var result = await form.DownloadMusicItemAsync(song, quality, entry.loop.i, songs.Count,
                            entry.ReportProgress, batchCancellation.Token, collection, wholeAlbum, "", "");
                        if (result.Success) success++;
                        else if (IsCanceledDownloadResult(result) && exitRequested) break;
                        else
                        {
                            failed++;
                            failures.Add(new BatchDownloadFailure(result.Title,
                                result.ErrorMessage));
                            failedSongs.Add(song);
                        }
                    }
                    // A cancel that landed between items leaves the loop without an exception, so
                    // it is folded into exitRequested here to suppress the summary and retry
                    // prompt.
                    if (batchCancellation.IsCancellationRequested)
                        exitRequested = true;
                    if (!exitRequested)
                    {
                        summaryMessage = WinFormsMainForm.BuildMusicBatchDownloadSummary(songs.Count, success, failed);
                        exitPromptVisible = false;
                        continueButton.Visible = false;
                        close.Text = "关闭";
                        ReportProgress(summaryMessage, 100, 0, 0, 0, 0);
                        if (failures.Count > 0)
                        {
                            detail.Text = WinFormsMainForm.BuildBatchFailureDetail(failures);
                            detail.AccessibleName = "批量下载失败明细：" + detail.Text;
                        }
                        form.Announce(summaryMessage);
                    }
                }
                catch (OperationCanceledException) when (batchCancellation.IsCancellationRequested)
                {
                    exitRequested = true;
                }
                catch (Exception ex)
                {
                    // Skipping success plus failed-song count resumes at the song that threw,
                    // assuming every earlier song landed in exactly one of those two tallies;
                    // songs without a download URL also count in failedSongs, so the offset stays
                    // aligned.
                    var remaining = songs.Skip(success + failedSongs.Count).ToArray(); // 含当前正在下载的歌曲与剩余队列
                    failures.AddRange(remaining.Select(song =>
                        new BatchDownloadFailure(song.Name, ex.Message)));
                    failedSongs.AddRange(remaining);
                    // Everything not successful counts as failed here, overriding the running
                    // tally so success + failed always equals songs.Count after an unexpected
                    // error.
                    failed = songs.Count - success;
                }
                finally
                {
                    // Only a cancelled batch is marked terminated; batches that finish or fail
                    // keep their saved pending record.
                    if (batchCancellation.IsCancellationRequested)
                        await form.MarkPendingBatchTerminatedAsync(batchId);
                    finished = true;
                    form._downloadRunning = false;
                    form.ClearActiveDownloadCancellation(batchCancellation);
                    batchCancellation.Dispose();
                    // Incomplete items are only reported when the user exited; otherwise every
                    // song is already counted as success or failed.
                    string text = WinFormsMainForm.BuildBatchDownloadResultMessage("歌曲",
                        success, failed, exitRequested ? Math.Max(0, songs.Count - success - failed) : 0,
                        WinFormsMainForm.FormatDownloadDuration(batchStartedAtMs), batchRoot, failures);
                    Func<Task> retryFailed = failedSongs.Count > 0 ? RetryFailedAsync : null;
                    // When the dialog is gone or was sent to the background, the result is queued
                    // instead of shown, so it is not lost.
                    if (!exitRequested && (backgrounded || progressDialog.IsDisposed))
                        form.QueueBackgroundDownloadResult("批量下载结果", text,
                            failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information, retryFailed);
                    if (!progressDialog.IsDisposed)
                    {
                        exitPromptVisible = false;
                        continueButton.Visible = false;
                        close.Enabled = true;
                        close.Text = "关闭";
                        close.Focus();
                        if (!exitRequested && !backgrounded)
                        {
                            // The result dialog decides whether failed items are retried, and the
                            // progress dialog is closed only after that choice is made.
                            retryFailedItems = form.ShowBatchDownloadResult(progressDialog, text, failedSongs.Count > 0);
                            progressDialog.Close();
                        }
                    }
                }
            }
        }

        private sealed class MusicBatchLoop
        {
            public int i;
            public WinFormsMainForm.MusicBatchDownload batch;
        }

        private sealed class MusicBatchItem
        {
            public int itemNumber;
            public string title;
            public string qualityLabel;
            public WinFormsMainForm.MusicBatchLoop loop;

            internal void ReportProgress(int percent, long downloaded, long total, long speed, long remaining)
            {
                // Progress callbacks can arrive from download threads, so the label and bar
                // updates are marshalled onto the UI thread.
                loop.batch.form.RunOnUi(() => {
                    int itemProgress = Math.Max(0, Math.Min(100, percent));
                    // Blends the finished songs with the current song's own progress: i = 2, 50%
                    // through, 10 songs gives (200 + 50) / 10 = 25. The long cast keeps the
                    // multiplication from overflowing, and the cap of 99 leaves 100 for
                    // completion.
                    int overallPercent = loop.batch.songs.Count > 0
                        ? (int)Math.Max(0, Math.Min(99, ((long)loop.i * 100 + itemProgress) / loop.batch.songs.Count))
                        : itemProgress;
                    loop.batch.ReportProgress(
                        "正在下载第 " + itemNumber + "/" + loop.batch.songs.Count.ToString() + " 首："
                        + title + "，" + qualityLabel, overallPercent, downloaded, total, speed, remaining);
                });
            }
        }

        // Repeat: the per-song progress and failure closures; built: MusicBatchItem.ReportProgress and MusicBatchDownload.RunBatchAsync.
#if NEVER_DEFINED_REPEAT
        private sealed class MusicBatchItemProgressUpdate
        {
            public int percent;
            public long downloaded;
            public long total;
            public long speed;
            public long remaining;
            public WinFormsMainForm.MusicBatchItem item;

            internal void Apply()
            {
                int itemProgress = Math.Max(0, Math.Min(100, percent));
                int overallPercent = item.loop.batch.songs.Count > 0
                    ? (int)Math.Max(0, Math.Min(99,
                        ((long)item.loop.i * 100 + itemProgress) / item.loop.batch.songs.Count))
                    : itemProgress;
                item.loop.batch.ReportProgress("正在下载第 " + item.itemNumber + "/" + item.loop.batch.songs.Count + " 首："
                    + item.title + "，" + item.qualityLabel, overallPercent, downloaded, total, speed, remaining);
            }
        }

        private sealed class BatchFailureFactory
        {
            public Exception error;

            internal BatchDownloadFailure ToFailure(MusicSong song) =>
                new BatchDownloadFailure(song.Name, error.Message);
        }
#endif

        private sealed class ClockTimerLoadScope
        {
            public WinFormsMainForm form;
            public int generation;
            public string owner;

            /// <summary>
            /// The clock load is stale once the app closes, the form is disposed, another login
            /// bumps the generation, or the clock account changes.
            /// </summary>
            internal bool IsCurrent() =>
                !form._appClosing && !form.IsDisposed && generation ==
                Volatile.Read(ref form._accountLoginGeneration) && owner == form.ClockAccount;
            internal void Speak(string text) => form.PrepareZheYinSpeech().Speak(text, true);
            internal void SyncClock() => form.SyncClockAsync();
            internal void OnFormClosed(object a, FormClosedEventArgs b) => form._clockTimer?.Dispose();
        }

        private sealed class ClockTimerStoreLoad
        {
            public Task retirement;
            public SemaphoreSlim serial;
            public AppSettings settings;
            public ClockTimerLoadScope scope;
            public Action<ClockTimerState> copyLegacySettings;

            internal async Task<ClockTimerStore> LoadAsync()
            {
                // Waits for the previous store to retire before opening the same files, then
                // serialises loads through the semaphore.
                if (retirement != null) await retirement.ConfigureAwait(false);
                await serial.WaitAsync().ConfigureAwait(false);
                try
                {
                    return await Task.Run(OpenStore).ConfigureAwait(false);
                }
                finally
                {
                    serial.Release();
                }
            }

            internal ClockTimerStore OpenStore()
            {
                // Validity is rechecked after each slow step, path lookup and recovery, so a load
                // begun for an old account is abandoned instead of returned.
                if (!scope.IsCurrent()) throw new OperationCanceledException();
                bool migrate;
                string path = scope.form.ClockAccountPath(scope.owner, out migrate);
                if (!scope.IsCurrent()) throw new OperationCanceledException();
                ClockTimerStore store = new ClockTimerStore(path);
                // Interrupted timers are settled against the current wall clock before the
                // snapshot is read.
                store.RecoverInterrupted(DateTimeOffset.Now.ToUnixTimeMilliseconds());
                if (!scope.IsCurrent()) throw new OperationCanceledException();
                // Sync data is created only once; legacy clock settings are copied in first when
                // the path lookup reports a migration.
                if (store.Snapshot().Sync == null)
                {
                    if (migrate)
                        store.Change(copyLegacySettings ?? (copyLegacySettings = CopyLegacyClockSettings));
                    store.InitializeSync();
                }
                return store;
            }

            internal void CopyLegacyClockSettings(ClockTimerState m) => m.Clock = new JsonObject
            {
                ["scheme"] = settings.ClockAutomaticScheme,
                ["start"] = settings.ClockStartHour,
                ["end"] = settings.ClockEndHour,
                ["twelve"] = settings.ClockTwelveHour
            };
        }

        // Repeat: closure of the music profile sections dialog; built: .MusicBatchDownload ShowMusicProfileContentDialog and OpenMusicProfileSectionAsync (below).
#if NEVER_DEFINED_REPEAT
        private sealed class MusicProfileSectionsDialog
        {
            public ListBox list;
            public List<string> sections;
            public CommandKeyForm dialog;
            public MusicSong item;
            public WinFormsMainForm form;
            public string kind;

            internal void AddSection(string label, string section)
            {
                list.Items.Add(label);
                sections.Add(section);
            }

            internal async Task OpenSelectedAsync()
            {
                // Enter or a click with nothing selected is ignored; sections is indexed in step
                // with the list items added by AddSection.
                if (list.SelectedIndex < 0) return;
                string section = sections[list.SelectedIndex];
                dialog.Close();
                // For this source the item opens its own album page directly instead of a section
                // collection.
                if (item.Source == "vbus")
                    await form.OpenMusicAlbumPageAsync(item, 1, true);
                else
                    await form.OpenMusicAlbumPageAsync(MusicClient.CreateDetailCollection(item, kind, section), 1, true);
            }

            internal async void OnListDoubleClick(object a, EventArgs b) => await OpenSelectedAsync();

            internal async void OnListKeyDown(object a, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.Handled = true;
                await OpenSelectedAsync();
            }

            internal bool HandleDialogKey(Keys keys) =>
                CloseMusicProfileOnBack(dialog, keys);
            internal void OnShown(object a, EventArgs b) => list.Focus();
        }
#endif

        private sealed partial class EpisodeBatchDownload
        {
            public WinFormsMainForm form;
            public int account;
            public int page;
            public SourceLine source;
            public string title;
            public string detailUrl;
            public IReadOnlyList<(int Index, Episode Item)> items;
            public CommandKeyForm progressDialog;
            public Label state;
            public ProgressBar progress;
            public Label detail;
            public bool finished;
            public bool closeAllowed;
            public bool exitRequested;
            public CancellationTokenSource batchCancellation;
            public int success;
            public int failed;
            public Button close;
            public string batchId;
            public EpisodeDownloadRequest[] downloadRequests;
            public List<BatchDownloadFailure> failures;
            public List<(int Index, Episode Item)> failedItems;
            public string summaryMessage;
            public long batchStartedAtMs;
            public bool backgrounded;
            public bool retryFailedItems;
            public bool started;

            /// <summary>
            /// The batch may continue only while the same login, search request, source, title and
            /// detail page are still current, and every queued episode still sits at its recorded
            /// index.
            /// </summary>
            internal bool IsStillCurrent() =>
                !form._appClosing && !form.IsDisposed && !form.Disposing &&
                account == Volatile.Read(ref form._accountLoginGeneration) && page == form._videoSearchRequestId &&
                ReferenceEquals(source, form._currentSource) && title == form._currentVideoTitle && detailUrl == form._currentDetailUrl &&
                source != null && items.All(item => item.Index >= 0 && item.Index < source.Episodes.Count &&
                    source.Episodes[item.Index] == item.Item);

            internal bool IsEpisodeInPlace((int Index, Episode Item) item) =>
                item.Index >= 0 && item.Index < source.Episodes.Count && source.Episodes[item.Index] == item.Item;

            internal EpisodeDownloadRequest BuildRequest((int Index, Episode Item) item) =>
                form.BuildDownloadRequest(item.Item, item.Index);

            internal void ReportProgress(string message, int percent, long downloaded, long total, long speed, long remaining)
            {
                // Percent is clamped to 0..100 because ProgressBar.Value throws outside its range.
                int visible = Math.Max(0, Math.Min(100, percent));
                // Progress can arrive after the dialog is closed, and touching its controls then
                // would fail.
                if (progressDialog.IsDisposed) return;
                state.Text = message;
                progress.Value = visible;
                string transferText = total > 0 ? Utils.FormatBytes(downloaded) + " / " + Utils.FormatBytes(total)
                    : downloaded > 0 ? Utils.FormatBytes(downloaded) : "";
                string speedText = speed > 0 ? "，速度 " + Utils.FormatBytes(speed) + "/秒" : "";
                string remainText = remaining > 0
                    ? "，剩余约 " + TimeSpan.FromMilliseconds(remaining).ToString("mm\\:ss", CultureInfo.InvariantCulture) : "";
                string detailed = visible + "%" + (transferText.Length > 0 ? "，" + transferText : "") + speedText + remainText;
                detail.Text = detailed;
                detail.AccessibleName = "下载明细：" + detailed;
                progress.AccessibleName = "下载进度 " + visible + "%";
            }

            // Repeat: the batch dialog's cancel, background, close, key and start handlers; built: the handlers in _PlaybackMaintenance DownloadEpisodeBatchAsync.
#if NEVER_DEFINED_REPEAT
            /// <summary>
            /// Returns true so callers always close. A first call cancels the batch, reports
            /// completed and incomplete counts aloud, and marks the pending batch terminated; later
            /// calls do nothing more.
            /// </summary>
            internal bool CancelBatch()
            {
                if (finished || closeAllowed) return true;
                exitRequested = true;
                closeAllowed = true;
                batchCancellation.Cancel();
                int incomplete = Math.Max(0, items.Count - success - failed);
                string text = "已取消，完成" + success + "项，未完成" + incomplete + "项。";
                state.Text = text;
                detail.Text = text;
                close.Text = "关闭";
                close.Focus();
                form.Announce(text);
                form.MarkPendingBatchTerminatedAsync(batchId);
                return true;
            }

            public Action markBackgroundedAction;

            internal void BackgroundClicked(object a, EventArgs b) =>
                form.MoveDownloadToBackground(progressDialog, markBackgroundedAction ?? (markBackgroundedAction = MarkBackgrounded));

            internal void MarkBackgrounded()
            {
                closeAllowed = true;
                backgrounded = true;
            }

            internal void CloseClicked(object a, EventArgs b)
            {
                if (finished || CancelBatch()) progressDialog.Close();
            }

            internal void DialogClosing(object a, FormClosingEventArgs e)
            {
                if (!finished && !closeAllowed)
                {
                    // During application shutdown the batch is cancelled quietly, without the
                    // cancel prompt or announcement.
                    if (form.IsApplicationShutdownClose(e.CloseReason))
                    {
                        exitRequested = true;
                        closeAllowed = true;
                        batchCancellation.Cancel();
                        return;
                    }
                    // A user close cancels the batch first; the close goes ahead because the
                    // cancel path always returns true.
                    e.Cancel = !CancelBatch();
                }
            }

            internal bool HandleDialogKey(Keys keys)
            {
                if (keys != Keys.Escape) return false;
                if (finished || CancelBatch()) progressDialog.Close();
                return true;
            }

            public Action startAction;

            internal void DialogShown(object a, EventArgs b)
            {
                // Shown can fire more than once, and this guard starts the batch only once.
                if (started) return;
                started = true;
                progressDialog.Activate();
                progressDialog.Refresh();
                // Starting through BeginInvoke lets the dialog finish painting and take focus
                // before the work begins.
                progressDialog.BeginInvoke(startAction ?? (startAction = StartAfterDelay));
            }

            internal async void StartAfterDelay()
            {
                // The short delay gives screen readers time to announce the new dialog before
                // progress updates start.
                await Task.Delay(100);
                await RunBatchAsync();
            }
#endif
        }

        private sealed partial class EpisodeBatchDownload
        {
            /// <summary>
            /// Downloads the queued episodes one by one into the progress dialog, then reports the
            /// result in it, or in the background queue once the dialog is gone.
            /// </summary>
            internal async Task RunBatchAsync()
            {
                try
                {
                    for (var i = 0; i < items.Count && !exitRequested && !batchCancellation.IsCancellationRequested && IsStillCurrent(); i++)
                    {
                        var (index, episode) = items[i];
                        var number = i + 1;
                        // Item 3 of 4 starts at 2 * 100 / 4 = 50; 100 is left for the summary.
                        ReportProgress("正在解析第 " + number + "/" + items.Count + " 集：" + episode.Name, (int)Math.Min(99, (long)i * 100 / items.Count), 0, 0, 0, 0);
                        form.SetPassiveStatus("正在批量下载第 " + number + " 集：" + episode.Name);
                        var result = await form.DownloadEpisodeItemForRequestAsync(downloadRequests[i], episode,
                            (percent, downloaded, total, speed, remaining) => form.RunOnUi(() => ReportProgress(
                                "正在下载第 " + number + "/" + items.Count + " 集：" + episode.Name,
                                (int)Math.Min(99, ((number - 1) * 100L + Math.Max(0, Math.Min(100, percent))) / items.Count),
                                downloaded, total, speed, remaining)),
                            batchCancellation.Token);
                        if (result.Success) success++;
                        else if (IsCanceledDownloadResult(result) && exitRequested) break;
                        else
                        {
                            failed++;
                            failures.Add(new BatchDownloadFailure(result.Title, result.ErrorMessage));
                            failedItems.Add((index, episode));
                        }
                    }
                    if (batchCancellation.IsCancellationRequested) exitRequested = true;
                    if (!exitRequested)
                    {
                        summaryMessage = BuildBatchDownloadSummary("集", success, failed, failures);
                        ReportProgress(summaryMessage, 100, 0, 0, 0, 0);
                        form.Announce(summaryMessage);
                    }
                }
                catch (OperationCanceledException) when (batchCancellation.IsCancellationRequested)
                {
                    exitRequested = true;
                }
                catch (Exception error)
                {
                    // Every item not yet counted is kept for the retry, not only the one that failed.
                    var unprocessed = items.Skip(success + failedItems.Count).ToArray();
                    failures.AddRange(unprocessed.Select(item => new BatchDownloadFailure(item.Item.Name, error.Message)));
                    failedItems.AddRange(unprocessed);
                    failed = items.Count - success;
                }
                finally
                {
                    if (batchCancellation.IsCancellationRequested) await form.MarkPendingBatchTerminatedAsync(batchId);
                    finished = true;
                    form._downloadRunning = false;
                    form.ClearActiveDownloadCancellation(batchCancellation);
                    batchCancellation.Dispose();
                    var text = BuildBatchDownloadResultMessage("剧集", success, failed,
                        exitRequested ? Math.Max(0, items.Count - success - failed) : 0,
                        FormatDownloadDuration(batchStartedAtMs), ResolveDownloadRootDir(form._settings), failures);
                    if (!exitRequested && (backgrounded || progressDialog.IsDisposed))
                        form.QueueBackgroundDownloadResult("批量下载结果", text, failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                            failedItems.Count > 0 ? () => form.RetryFailedEpisodeBatchAsync(failedItems) : null);
                    else if (!progressDialog.IsDisposed)
                    {
                        close.Text = "关闭";
                        close.Focus();
                        if (!exitRequested)
                        {
                            retryFailedItems = form.ShowBatchDownloadResult(progressDialog, text, failedItems.Count > 0);
                            progressDialog.Close();
                            if (retryFailedItems) await form.RetryFailedEpisodeBatchAsync(failedItems);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs an episode batch in the dialog its caller shows; the batch stays bound to the login,
        /// search request, source, title and page it was started for.
        /// </summary>
        private Task RunEpisodeBatchInBackgroundAsync(EpisodeDownloadRequest[] downloadRequests, string batchId,
            CommandKeyForm progressDialog, Label state, ProgressBar progress, Label detail, Button close,
            CancellationTokenSource batchCancellation, int account, int page, SourceLine source, string title, string detailUrl) =>
            new EpisodeBatchDownload
            {
                form = this, account = account, page = page, source = source, title = title, detailUrl = detailUrl,
                // An index the source no longer has fails IsStillCurrent(), so such a batch does not start.
                items = downloadRequests.Select(request => (request.EpisodeIndex, source.Episodes.ElementAtOrDefault(request.EpisodeIndex)!)).ToList(),
                downloadRequests = downloadRequests, batchId = batchId, progressDialog = progressDialog, state = state,
                progress = progress, detail = detail, close = close, batchCancellation = batchCancellation,
                failures = [], failedItems = [], batchStartedAtMs = Environment.TickCount64
            }.RunBatchAsync();

        /// <summary>
        /// Opens (once per account and login) the signed-in account's clock store and starts its
        /// timer runtime; a load for an account that is no longer current ends in a cancel.
        /// </summary>
        private async Task<ClockTimerRuntime> PrepareClockTimerAsync()
        {
            var scope = new ClockTimerLoadScope { form = this, generation = Volatile.Read(ref _accountLoginGeneration), owner = ClockAccount };
            if (_clockTimer != null && _clockTimerOwner == scope.owner) return _clockTimer;
            if (_clockTimer != null) RetireClockTimer();
            if (_clockPreparing == null || _clockPreparingOwner != scope.owner || _clockPreparingGeneration != scope.generation)
            {
                _clockPreparationSerial ??= new SemaphoreSlim(1, 1);
                _clockPreparing = new ClockTimerStoreLoad { retirement = _clockRetirement, serial = _clockPreparationSerial, settings = _settings, scope = scope }.LoadAsync();
                _clockPreparingOwner = scope.owner;
                _clockPreparingGeneration = scope.generation;
            }
            var preparing = _clockPreparing;
            ClockTimerStore store;
            try { store = await preparing; }
            finally { if (ReferenceEquals(_clockPreparing, preparing)) _clockPreparing = null; }
            if (!scope.IsCurrent()) throw new OperationCanceledException();
            // A caller that awaited the same load may have started the runtime already.
            if (_clockTimer != null && _clockTimerOwner == scope.owner) return _clockTimer;
            _clockTimer = new ClockTimerRuntime(scope.Speak, StopZheYinSpeech, store, null) { RequestSync = scope.SyncClock };
            _clockTimerOwner = scope.owner;
            store.Changed += QueueClockSync;
            ApplyClockSettings(store);
            if (!_clockCloseHooked)
            {
                FormClosed += scope.OnFormClosed;
                _clockCloseHooked = true;
            }
            return _clockTimer;
        }

        /// <summary>
        /// Opens one section of an artist's or user's profile; a VBus item is its own album page.
        /// </summary>
        private Task OpenMusicProfileSectionAsync(MusicSong item, string kind, string section) =>
            OpenMusicAlbumPageAsync(item.Source == "vbus" ? item : MusicClient.CreateDetailCollection(item, kind, section), 1, true);
    }
}
