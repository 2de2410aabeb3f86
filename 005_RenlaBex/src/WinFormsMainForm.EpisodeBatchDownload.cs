/*
 * Downloads a selected set of episodes of the current video one after another, inside the main
 * form. Duplicate indexes are dropped first. In iPad mode, non-VIP content is handed to the local
 * browser path; everything else must pass the VIP and login checks. The title, detail URL and
 * source are captured before those awaits and compared afterwards, so a batch whose context
 * changed is dropped. Each episode gets its own request, and a progress dialog reports combined
 * progress. The finally block always builds a result message, shows it or queues it, releases the
 * shared cancellation state, and may start a retry of the failed episodes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RenlaBex;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private async Task DownloadEpisodeBatchAsync(List<(int Index, Episode Episode)> items)
    {
        // An empty selection returns before any download state is touched.
        if (items.Count == 0)
        {
            ShowPassiveStatus("没有选择要下载的剧集。");
            return;
        }
        if (_currentSource == null || _currentPlayUrls.Count == 0 || _currentSourceIndex < 0)
        {
            ShowPassiveStatus("当前没有可下载剧集。");
            return;
        }

        // HashSet.Add returns false for an index already seen, so the first occurrence wins and
        // order is kept; indexes 3, 5, 3 become 3, 5 with duplicateCount 1.
        var sameBatch = new HashSet<int>();
        var duplicateCount = 0;
        var dedupedItems = new List<(int Index, Episode Episode)>();
        foreach (var item in items)
        {
            if (!sameBatch.Add(item.Index))
            {
                duplicateCount++;
                continue;
            }
            dedupedItems.Add(item);
        }
        if (dedupedItems.Count < items.Count)
        {
            ShowPassiveStatus($"已选择 {items.Count} 集，已去除 {duplicateCount} 集同批重复下载。");
        }
        items = dedupedItems;

        // Only indexes inside _currentPlayUrls are checked for the per-episode VIP flag, so an
        // out-of-range index cannot throw here.
        var isVipContent =
            _currentSource.RequiresVip ||
            items.Any(item => item.Index >= 0 && item.Index < _currentPlayUrls.Count && _currentPlayUrls[item.Index].IsVip);

        // These captured values are compared again after the VIP and login awaits, so the batch is
        // dropped if the user switched video or source meanwhile.
        string videoTitle = _currentVideoTitle;
        string detailUrl = _currentDetailUrl;
        var capturedSource = _currentSource;
        // This path skips the VIP and login checks and the in-app download loop entirely.
        if (_ipadDownloadMode && !isVipContent)
        {
            await DownloadEpisodesViaLocalBrowserAsync(
                videoTitle,
                detailUrl,
                _currentSource,
                items).ConfigureAwait(true);
            return;
        }

        // If the payment continuation snapshot differs after the awaits, a newer continuation owns
        // the flow and this batch stops silently.
        var paymentGeneration = SnapshotDownloadPaymentContinuation();
        // The checks short-circuit, so login is not queried when the VIP check fails.
        if (!await EnsureVipForPlaybackOrDownloadAsync(this, operationGeneration: paymentGeneration).ConfigureAwait(true) ||
            !await GetLoggedInAccountItemForApiAsync().ConfigureAwait(true))
        {
            OpenOrReuseNewWindow();
            return;
        }
        if (paymentGeneration != SnapshotDownloadPaymentContinuation())
        {
            return;
        }
        if (!ReferenceEquals(_currentSource, capturedSource) ||
            !string.Equals(videoTitle, _currentVideoTitle, StringComparison.Ordinal) ||
            !string.Equals(detailUrl, _currentDetailUrl, StringComparison.Ordinal))
        {
            ShowPassiveStatus("下载上下文已更换，已取消旧批量下载。");
            Console.WriteLine($"[下载丢弃] 旧批量任务上下文已失效 items={items.Count}");
            return;
        }

        // The account login generation is read once and copied into every request, so all episodes
        // carry the same login snapshot.
        var batchId = ++_nextPendingDownloadBatchId;
        var accountGeneration = System.Threading.Volatile.Read(ref _accountLoginGeneration);
        ClearUnownedVipRetryStateForDownload();
        // Each request wraps a single episode. Without a play URL name, the expected name uses
        // Index + 1, so index 4 is labelled as episode 5. All requests share one unlock
        // serializer, and none owns the VIP retry state.
        var downloadRequests = items
            .Select(item => new EpisodeDownloadRequest(
                new[] { item },
                videoTitle,
                detailUrl,
                _currentSource,
                accountGeneration,
                _currentWatchEntitlementDecision,
                _currentWatchEntitlementSecret,
                ExpectedEpisodeName: item.Index >= 0 && item.Index < _currentPlayUrls.Count
                    ? _currentPlayUrls[item.Index].Name
                    : $"第 {item.Index + 1} 集",
                ownsVipRetryState: false,
                usePreparedStreaming: true,
                VipRetryUnlockAttemptId: 0,
                SharedVipRetryUnlockLock: VipRetryUnlockSerializer))
            .ToList();
        // Publishing this source as the active cancellation lets the dialog's cancel callback, and
        // other code, stop the whole batch at once.
        var batchCancellation = new CancellationTokenSource();
        _activeDownloadCancellation = batchCancellation;
        _activeDownloadSource = _currentSource;
        ResetBatchChromeForForegroundDownload();
        using var hideToTray = CreateAutomaticBackgroundTrigger();
        var progressDialog = new ProgressDialog("下载中", null, () =>
        {
            batchCancellation.Cancel();
            GetOrCreateDownloadTray().SetCancellationEnabled(false);
        })
        {
            Text = $"批量下载（{items.Count} 集）",
            Left = Left + 40,
            Top = Top + 30,
            Width = Math.Min(720, (Screen.FromControl(this).WorkingArea.Width - 80) / 12 * 8)
        };
        // A user close only hides the dialog and the batch keeps running; any other close reason,
        // or a disposed dialog, closes normally.
        progressDialog.FormClosing += (_, args) =>
        {
            if (args.CloseReason != CloseReason.UserClosing || progressDialog.IsDisposed)
            {
                return;
            }

            progressDialog.Hide();
            args.Cancel = true;
        };
        SetBatchDownloadBackgroundState(progressDialog, batchCancellation, true);

        var success = 0;
        var failed = 0;
        var exitRequested = false;
        var finished = false;
        SetPendingDownloadBatchStatus(batchId, items, success, failed, finished: false);
        var failures = new List<BatchDownloadFailure>();
        var failedItems = new List<(int Index, Episode Episode)>();

        var batchStartedAtMs = Environment.TickCount64;
        var summaryMessage = string.Empty;
        bool? retryFailedItems = null;

        // Yielding lets the caller and the UI message loop run before the first episode starts.
        await Task.Yield();
        try
        {
            try
            {
                // Saving the waiting batch sits inside the try, so a cancellation raised here is
                // caught like one raised in the loop.
                await SaveWaitingEpisodeBatchAsync(items, batchId, batchCancellation.Token).ConfigureAwait(true);
                for (var i = 0; i < items.Count; i++)
                {
                    if (exitRequested || batchCancellation.IsCancellationRequested)
                    {
                        break;
                    }

                    var (index, episode) = items[i];
                    var itemNumber = i + 1;
                    // Progress before item i is capped at 99; with 3 items, i = 1 gives 33.
                    var batchPercent = items.Count == 0
                        ? 0
                        : (int)Math.Max(0, Math.Min(99, (long)i * 100 / items.Count));
                    var itemStatus = $"正在解析第 {itemNumber}/{items.Count} 集：{episode.Name}";
                    progressDialog.Update(itemStatus, batchPercent, 0, 0, 0, 0);
                    SetPassiveStatus($"正在批量下载第 {itemNumber} 集：{episode.Name}");
                    var result = await DownloadEpisodeItemForRequestAsync(
                        downloadRequests[i],
                        episode,
                        (percent, downloaded, total, speed, remaining) => RunOnUi(() =>
                        {
                            // The current item's percent is folded into the batch total: with 3
                            // items, i = 1 and percent 50, the result is (100 + 50) / 3 = 50.
                            var batchPercent = items.Count == 0
                                ? Math.Max(0, Math.Min(100, percent))
                                : (int)Math.Max(0, Math.Min(99, (i * 100L + Math.Max(0, Math.Min(100, percent))) / items.Count));
                            var itemStatus = $"正在下载第 {itemNumber}/{items.Count} 集：{episode.Name}";
                            progressDialog.Update(itemStatus, batchPercent, downloaded, total, speed, remaining);
                        }),
                        batchCancellation.Token).ConfigureAwait(true);

                    // A canceled result counts as a failure unless exitRequested is already set.
                    if (result.Success)
                    {
                        success++;
                    }
                    else if (IsCanceledDownloadResult(result) && exitRequested)
                    {
                        break;
                    }
                    else
                    {
                        failed++;
                        failures.Add(new BatchDownloadFailure(result.Title, result.ErrorMessage));
                        failedItems.Add((index, episode));
                    }
                }

                // Cancellation seen after the loop suppresses the summary and turns the remaining
                // episodes into skipped ones.
                if (batchCancellation.IsCancellationRequested)
                {
                    exitRequested = true;
                }
                if (!exitRequested)
                {
                    summaryMessage = BuildBatchDownloadSummary("集", success, failed, failures);
                    progressDialog.Update(summaryMessage, 100, 0, 0, 0, 0);
                    Announce(summaryMessage);
                }
            }
            catch (OperationCanceledException) when (batchCancellation.IsCancellationRequested)
            {
                exitRequested = true;
            }
            catch (Exception error)
            {
                // Unknown catastrophic failure: preserve every unprocessed item, not only the item
                // that was active when the local coordinator failed.
                var unprocessed = items.Skip(success + failedItems.Count).ToArray();
                failures.AddRange(unprocessed.Select(item => new BatchDownloadFailure(item.Episode.Name, error.Message)));
                failedItems.AddRange(unprocessed);
                // With 5 items, 1 success and 1 failure, a crash on the third item adds 3
                // unprocessed failures, and failed becomes 4.
                failed = items.Count - success;
            }
        }
        finally
        {
            // A pending batch record is marked terminated only when the batch was canceled.
            if (batchCancellation.IsCancellationRequested)
            {
                await MarkPendingBatchTerminatedAsync(batchId).ConfigureAwait(true);
            }
            finished = true;
            _downloadRunning = false;
            // Skipped is counted only on exit; 10 items with 3 successes and 1 failure give 6
            // skipped.
            var skipped = exitRequested ? Math.Max(0, items.Count - success - failed) : 0;
            var resultMessage = BuildBatchDownloadResultMessage(
                "剧集",
                success,
                failed,
                skipped,
                FormatDownloadDuration(batchStartedAtMs),
                ResolveDownloadRootDir(_settings),
                failures);
            // The retry callback is built only when something failed, and it is only used when the
            // result is queued for later.
            Func<Task>? onResultClosed = failedItems.Count > 0
                ? async () => await RetryFailedEpisodeBatchAsync(failedItems)
                : null;
            // When the dialog went to the background or was disposed, the result is queued instead
            // of being shown over the dialog.
            if (!exitRequested &&
                (progressDialog.AutomaticBackgroundTriggered || progressDialog.IsDisposed))
            {
                QueueBackgroundDownloadResult(
                    "批量下载结果",
                    resultMessage,
                    failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information,
                    onResultClosed);
            }
            if (!progressDialog.IsDisposed)
            {
                progressDialog.CancelEnabled = true;
                progressDialog.CancelText = "关闭";
                progressDialog.CancelButton.Focus();
                // The modal result prompt appears only for a foreground dialog; its answer decides
                // the retry that runs after this block.
                if (!exitRequested && !progressDialog.AutomaticBackgroundTriggered)
                {
                    retryFailedItems = ShowBatchDownloadResult(progressDialog, resultMessage, failedItems.Count > 0);
                    progressDialog.Close();
                }
            }

            // The active cancellation is cleared before disposal, so no other code can cancel a
            // disposed source.
            ClearActiveDownloadCancellation(batchCancellation);
            batchCancellation.Dispose();
        }
        // The retry starts only after the dialog is closed and the cancellation state is released,
        // so the new batch begins from a clean state.
        if (retryFailedItems == true && failedItems.Count > 0)
        {
            await RetryFailedEpisodeBatchAsync(failedItems).ConfigureAwait(true);
        }
    }
}
