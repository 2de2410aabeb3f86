/*
 * Handles activation of rows in the main list and what follows from it: loading a result's
 * sources, opening a source's episode list, playing an episode, downloading an episode with
 * fallback to other sources, and opening music share links. Before each await the code captures
 * counters such as _videoSearchRequestId, _playbackRequestGeneration and _accountLoginGeneration,
 * and compares them again afterwards, so results from a request the user has since left are
 * dropped instead of changing the UI. Resolved media URLs for episodes are cached as shared tasks,
 * keyed by session token and account generation. Episode list opening prewarms this cache, and
 * playback reads from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Chooses the action from _mode. Catalog rows open a category. Results rows load sources, or
    /// move to the previous or next page. Source rows open that source's episode list. Episode rows
    /// start playback.
    /// </summary>
    private async Task ActivateSelectionAsync()
    {
        EnsureSelectedIndex();
        var selectedIndex = _list.SelectedIndex;
        if (selectedIndex < 0)
        {
            Announce("没有可选项。");
            return;
        }

        if (_mode == PageMode.HongguoCatalog)
        {
            await OpenHongguoCategoryAsync(selectedIndex);
            return;
        }

        if (_mode == PageMode.Results)
        {
            if (IsVideoPreviousPageItemSelected())
            {
                await ShowPreviousVideoPageAsync();
                return;
            }

            if (IsVideoNextPageItemSelected())
            {
                await ShowNextVideoPageAsync();
                return;
            }

            // From page 2 onward, row 0 holds the previous-page item, so every result row is
            // shifted by one. On page 2, selected row 3 maps to result 2. Rows past the last
            // result are ignored.
            var resultIndex = selectedIndex - (_videoSearchPage > 1 ? 1 : 0);
            if (resultIndex < 0 || resultIndex >= _results.Count)
            {
                return;
            }

            _selectedResultIndex = resultIndex;
            var isCatalogResult = HHKanClient.IsVideoCatalogPath(_selectedVideoSearchSource, _videoCatalogPath);
            if (isCatalogResult)
            {
                // For catalog results, the scroll position is kept so the list can return to the
                // same viewport later.
                _hongguoResultTopIndex = _list.TopIndex;
                _hongguoResultViewportSaved = true;
            }

            var result = _results[resultIndex];
            // Taking a new request id makes any earlier in-flight source load stale when its
            // response arrives.
            var requestId = NextVideoSearchRequest();
            _currentVideoTitle = result.Title;
            _currentDetailUrl = result.Url;
            _mode = PageMode.Sources;
            // The list is emptied before the await, so rows from the previous page cannot be
            // activated while sources load.
            FillList("选择线路", Array.Empty<string>());
            SetPassiveStatus("正在读取线路。");
            try
            {
                var loadedSources = await _client.GetSourcesAsync(result.Url);
                // After the await, the response is discarded if a newer request started, the form
                // is closing or disposed, the page changed, or another detail URL is now current.
                if (requestId != _videoSearchRequestId
                    || _appClosing
                    || IsDisposed
                    || Disposing
                    || _mode != PageMode.Sources
                    || _currentDetailUrl != result.Url)
                {
                    return;
                }
                // Sources without episodes are dropped. When exactly one source is left, the
                // source page is skipped and its episodes open directly.
                _sources = loadedSources.Where(s => s.Episodes.Count > 0).ToList();
                if (_sources.Count > 1)
                {
                    // Episodes[0] always exists here because the filter above kept only sources
                    // with at least one episode.
                    FillList("选择线路", _sources.Select(s => s.Episodes.Count <= 1
                        ? s.Name + "\n" + s.Episodes[0].Name
                        : s.Name + "\n" + s.Episodes.Count + " 集"));
                }
                else if (_sources.Count == 1)
                {
                    OpenEpisodeListFromSource(0);
                }
                else
                {
                    // With no usable sources, the user goes back to the results page. The
                    // selection is restored with the same page-2 offset used for the row mapping
                    // above.
                    _mode = PageMode.Results;
                    RefreshVideoSearchResultList();
                    RestoreMainListSelection(_selectedResultIndex + (_videoSearchPage > 1 ? 1 : 0));
                    Announce("没有获取到剧集，请换一个搜索结果。");
                }
            }
            catch (Exception ex)
            {
                // The same staleness test runs on failure, so an error from an abandoned request
                // neither pulls the user back nor announces anything.
                if (requestId != _videoSearchRequestId
                    || _appClosing
                    || IsDisposed
                    || Disposing
                    || _mode != PageMode.Sources
                    || _currentDetailUrl != result.Url)
                {
                    return;
                }
                _mode = PageMode.Results;
                RefreshVideoSearchResultList();
                RestoreMainListSelection(_selectedResultIndex + (_videoSearchPage > 1 ? 1 : 0));
                Announce("读取线路失败：" + ex.Message);
            }
            return;
        }

        if (_mode == PageMode.Sources)
        {
            if (selectedIndex >= _sources.Count)
            {
                return;
            }

            OpenEpisodeListFromSource(selectedIndex);
            return;
        }

        if (_mode == PageMode.Episodes)
        {
            await PlaySelectedEpisodeAsync();
        }
    }

    /// <summary>
    /// Opens a source's episodes in normal order with the first episode selected. It then starts
    /// background resolution of the episode URLs into the VOD cache.
    /// </summary>
    private void OpenEpisodeListFromSource(int index)
    {
        _selectedSourceIndex = index;
        _currentSource = _sources[index];
        _mode = PageMode.Episodes;
        _episodeListReversed = false;
        FillList(_currentSource.Name + " 的剧集", CurrentEpisodeNamesForDisplay());
        _selectedEpisodeIndex = 0;
        PrewarmVodResolveCacheFromEpisodeList();
    }

    /// <summary>
    /// Bumps the transcode, history-restore and music request counters so that any work of those
    /// kinds still running sees itself as stale. It also clears the manual-stop flag and returns a
    /// new video playback generation.
    /// </summary>
    private int BeginPlaybackRequest()
    {
        _transcodeRequestGeneration++;
        _historyRestoreRequestId++;
        _musicPlaybackRequestId++;
        CancelPendingMusicPlaybackResolve();
        _manualStop = false;
        return AdvancePlaybackRequestGeneration();
    }

    private int AdvancePlaybackRequestGeneration()
    {
        // The counter increment and the cancel-and-clear of the pending resolve token happen under
        // one lock, so other code holding _videoPlaybackResolveLock sees them as a single step.
        lock (_videoPlaybackResolveLock)
        {
            _playbackRequestGeneration++;
            _videoPlaybackResolveCts?.Cancel();
            _videoPlaybackResolveCts = null;
            return _playbackRequestGeneration;
        }
    }

    private bool IsCurrentPlaybackRequest(int generation)
    {
        // A generation also counts as stale once the user has stopped playback manually or the app
        // is closing.
        return generation == _playbackRequestGeneration && !_manualStop && !_appClosing;
    }

    /// <summary>
    /// Snapshots the episode, source, URLs and counters before any await. After each await, the
    /// request is checked against these snapshots, and playback starts only if the request is still
    /// current.
    /// </summary>
    private async Task PlaySelectedEpisodeAsync()
    {
        if (_appClosing || IsDisposed || Disposing)
        {
            return;
        }
        var episode = SelectedEpisode();
        if (episode is null)
        {
            return;
        }

        var source = _currentSource;
        if (source is null)
        {
            return;
        }

        var episodeIndex = SelectedEpisodeIndex();
        var detailUrl = _currentDetailUrl;
        var videoTitle = _currentVideoTitle;
        var searchGeneration = _videoSearchRequestId;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        // The session owner is only taken up front when it has a token. Otherwise it is read again
        // after the VIP check, together with a fresh account generation, and playback stops if
        // there is still no session.
        var owner = string.IsNullOrWhiteSpace(_userSession?.Token) ? null : _userSession;
        var requestGeneration = BeginPlaybackRequest();
        SetPassiveStatus("正在解析");
        if (!await EnsureVipForPlaybackOrDownloadAsync(this)
            || !IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration)
            || !IsCurrentPlaybackRequest(requestGeneration))
        {
            return;
        }
        if (owner is null)
        {
            owner = _userSession;
            accountGeneration = Volatile.Read(ref _accountLoginGeneration);
            if (owner is null)
            {
                return;
            }
        }

        _selectedEpisodeIndex = episodeIndex;
        try
        {
            // The skip rule is started before media resolution so the two run at the same time.
            // The rule is awaited only after the media URL is known.
            var skipRuleTask = ResolvePlaybackSkipRuleAsync(detailUrl, videoTitle);
            var mediaUrl = await ResolvePlayableEpisodeMediaAsync(episode, requestGeneration);
            var skipRule = await skipRuleTask;
            if (!IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration)
                || !IsCurrentPlaybackRequest(requestGeneration))
            {
                return;
            }
            // An empty media URL still goes to StartPlayback, carrying an error text in place of a
            // URL, so the player reports the empty source instead of failing silently.
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                _currentPlaybackHeaders = LiveRequestHeaders.Empty;
                _currentPlaybackIsLive = false;
                _currentPlaybackIsReplay = false;
                PrepareNonMusicPlayback();
                StartPlayback(episode, "", "当前线路播放地址为空", source, episodeIndex);
                return;
            }

            // Headers are cleared and the live and replay flags are reset because this path plays
            // on-demand episodes only.
            _currentPlaybackHeaders = LiveRequestHeaders.Empty;
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            PrepareNonMusicPlayback();
            StartPlayback(episode, mediaUrl, "", source, episodeIndex, 0, 0, skipRule);
        }
        catch (Exception ex)
        {
            // Exceptions from a request that is no longer current are swallowed. Only a current
            // request reports its error through StartPlayback.
            if (!IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration)
                || !IsCurrentPlaybackRequest(requestGeneration))
            {
                return;
            }
            _currentPlaybackHeaders = LiveRequestHeaders.Empty;
            _currentPlaybackIsLive = false;
            _currentPlaybackIsReplay = false;
            PrepareNonMusicPlayback();
            StartPlayback(episode, "", ex.Message, source, episodeIndex, 0, 0, null, ex);
        }
    }

    /// <summary>
    /// Runs only for a server-verified VIP session. It skips empty URLs, official play URLs and
    /// URLs from the "hongguo" source, and starts at most VodResolvePrewarmLimit resolve tasks. The
    /// tasks are kept only in the cache, not awaited here.
    /// </summary>
    private void PrewarmVodResolveCacheFromEpisodeList()
    {
        var source = _currentSource;
        if (source is null || !AccountSessionPolicy.HasServerVerifiedVip(_userSession, null))
        {
            return;
        }

        var prewarmed = 0;
        foreach (var episode in source.Episodes)
        {
            var url = (episode.Url ?? "").Trim();
            if (url.Length == 0
                || HHKanClient.IsOfficialVideoPlayUrl(url)
                || HHKanClient.VideoSourceFromUrl(url) == "hongguo")
            {
                continue;
            }
            _ = GetOrStartVodResolveTask(url);
            if (++prewarmed >= VodResolvePrewarmLimit)
            {
                return;
            }
        }
    }

    /// <summary>
    /// 按会话 token + 播放页面 URL 缓存解析结果（用户切走后约十分钟内仍可命中）。
    /// </summary>
    private string VodResolveStorageKey(string playUrl)
    {
        // The \0 separator keeps the token and the URL from running together. The SHA-256 hex
        // digest gives a fixed 64-character key part.
        var payload = $"{_userSession?.Token}\0{playUrl}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        // Putting the account generation in front, as in "3:" followed by the hash, means that
        // after a login change every older entry no longer matches any new lookup.
        return Volatile.Read(ref _accountLoginGeneration) + ":" + hash;
    }

    private void InvalidateVodResolve(string playUrl)
    {
        lock (_vodResolveCacheLock)
        {
            _vodResolveCache.Remove(VodResolveStorageKey(playUrl));
        }
    }

    /// <summary>
    /// Returns a shared task, so concurrent requests for the same URL wait on one resolution. The
    /// check, the eviction and the task creation all happen under one lock, so two callers cannot
    /// both start a task for the same key.
    /// </summary>
    private Task<string> GetOrStartVodResolveTask(string playUrl)
    {
        var now = Environment.TickCount64;
        lock (_vodResolveCacheLock)
        {
            var key = VodResolveStorageKey(playUrl);
            if (_vodResolveCache.TryGetValue(key, out var cached))
            {
                // An entry is reused within the TTL if it is still running, or if it finished
                // successfully with a non-empty URL. Faulted, cancelled, empty or expired entries
                // are removed and resolved again.
                if (now - cached.CreatedAtMs <= VodResolveCacheTtlMs
                    && (!cached.Task.IsCompleted
                        || cached.Task.Status == TaskStatus.RanToCompletion
                            && !string.IsNullOrWhiteSpace(cached.Task.Result)))
                {
                    return cached.Task;
                }
                _vodResolveCache.Remove(key);
            }

            // When the cache is full, the entry with the oldest creation time is evicted first,
            // repeating until there is room for the new entry.
            while (_vodResolveCache.Count >= VodResolveCacheMaxEntries)
            {
                var oldestKey = _vodResolveCache.MinBy(pair => pair.Value.CreatedAtMs).Key;
                _vodResolveCache.Remove(oldestKey);
            }

            var resolveTask = ResolveVodMediaForCacheAsync(playUrl);
            _vodResolveCache[key] = new CachedVodResolve(resolveTask, now);
            return resolveTask;
        }
    }

    private async Task<string> ResolveVodMediaForCacheAsync(string playUrl)
    {
        try
        {
            // The 35-second token bounds the whole call on top of the 30 passed to
            // GetMediaUrlAsync. A timeout ends in the catch below and yields an empty string.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            return await _client.GetMediaUrlAsync(playUrl, 30, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            // 错误不进缓存，以便用户再次尝试时重新请求。
            return "";
        }
    }

    private async Task<string> ResolveNonOfficialVodMediaAsync(string playUrl, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolveOwner = Volatile.Read(ref _accountLoginGeneration);
        // WaitAsync lets this caller stop waiting on cancellation while the shared cached task
        // keeps running for other callers.
        var mediaUrl = await GetOrStartVodResolveTask(playUrl).WaitAsync(cancellationToken).ConfigureAwait(false);
        // 旧任务可继续填缓存，但 UI 绝不复用其结果；当前请求必须重新按账号取解析。
        if (resolveOwner != Volatile.Read(ref _accountLoginGeneration))
        {
            throw new OperationCanceledException();
        }
        return mediaUrl;
    }

    /// <summary>
    /// Downloads the selected episode in a modal progress dialog. _downloadRunning is checked again
    /// after every await, so only one download runs at a time.
    /// </summary>
    private async Task DownloadSelectedEpisodeAsync()
    {
        if (_appClosing || IsDisposed || Disposing || _downloadRunning)
        {
            return;
        }
        var episode = SelectedEpisode();
        var source = _currentSource;
        if (episode is null || source is null)
        {
            return;
        }

        var episodeIndex = SelectedEpisodeIndex();
        var detailUrl = _currentDetailUrl;
        var videoTitle = _currentVideoTitle;
        var searchGeneration = _videoSearchRequestId;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var owner = string.IsNullOrWhiteSpace(_userSession?.Token) ? null : _userSession;
        if (!await EnsureVipForPlaybackOrDownloadAsync(this)
            || !IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration)
            || _downloadRunning)
        {
            return;
        }
        if (owner is null)
        {
            owner = _userSession;
            accountGeneration = Volatile.Read(ref _accountLoginGeneration);
            if (owner is null)
            {
                return;
            }
        }
        // The staleness predicate is passed in so choosing the download folder can give up if the
        // user has moved to another video meanwhile.
        if (!await EnsureDownloadRootDirForDownloadAsync("", "", () => IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration))
            || !IsCurrentVideoRequest(detailUrl, searchGeneration, accountGeneration)
            || _downloadRunning)
        {
            return;
        }

        // The request and the candidate list are built before the dialog opens, so the download
        // uses the selection as it was at this point. If no candidate was found, the selected
        // episode is used alone.
        var downloadRequest = BuildDownloadRequest(episode, episodeIndex);
        var downloadCandidates = DownloadEpisodeFallbackCandidates(episode, episodeIndex);
        if (downloadCandidates.Count == 0)
        {
            downloadCandidates.Add((episode, source.Name));
        }
        // The flag is set here and cleared only in the finally block of the Shown handler, when
        // the download itself ends.
        _downloadRunning = true;
        SetPassiveStatus("正在准备下载。");
        var progressDialog = new ThemedForm
        {
            Text = "下载剧集",
            Width = 560,
            Height = 210,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var state = new Label
        {
            Left = 16,
            Top = 16,
            Width = 510,
            Height = 28,
            Text = "正在准备下载：" + episode.Name,
            AccessibleName = "下载状态"
        };
        var progress = new ProgressBar
        {
            Left = 16,
            Top = 52,
            Width = 510,
            Height = 28,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            AccessibleName = "下载进度"
        };
        var detail = new Label
        {
            Left = 16,
            Top = 88,
            Width = 510,
            Height = 36,
            Text = "0%",
            AccessibleName = "下载明细"
        };
        var backgroundButton = new Button { Left = 310, Top = 132, Width = 110, Text = "转入后台" };
        var close = new Button { Left = 426, Top = 132, Width = 100, Text = "关闭", Enabled = false };
        var started = false;
        var finished = false;
        var backgrounded = false;
        var lastAnnouncedPercent = -1;
        var downloadCancellation = new CancellationTokenSource();
        // The cancellation source is registered as the active download, so other code holding it
        // can cancel this download.
        SetActiveDownloadCancellation(downloadCancellation);
        close.Click += (_, _) => progressDialog.Close();
        backgroundButton.Click += (_, _) =>
        {
            backgrounded = true;
            progressDialog.Close();
        };
        // While the download runs, closing the dialog hides it instead of closing it and marks the
        // download as backgrounded. Hiding ends ShowDialog, and the download keeps going.
        progressDialog.FormClosing += (sender, args) =>
        {
            if (args.CloseReason == CloseReason.UserClosing && !finished)
            {
                args.Cancel = true;
                backgrounded = true;
                progressDialog.Hide();
            }
        };
        // The download starts only once the dialog is shown, so progress updates have visible
        // controls to write to.
        progressDialog.Shown += async (_, _) =>
        {
            try
            {
                var result = await DownloadEpisodeItemWithFallbackAsync(episode, episodeIndex, (percent, downloaded, total, speed, remaining) =>
                {
                    RunOnUi(() =>
                    {
                        started = true;
                        progress.Value = Math.Clamp(percent, 0, 100);
                        detail.Text = DownloadProgressText(percent, downloaded, total, speed, remaining);
                        state.Text = "正在下载：" + episode.Name;
                        // Announces at most every 10 percentage points, plus at 100. With the last
                        // announcement at 20, 29 stays silent, 30 is announced, and 100 is always
                        // announced.
                        if (percent - lastAnnouncedPercent >= 10 || percent == 100)
                        {
                            lastAnnouncedPercent = percent;
                            Announce("正在下载进度 " + Math.Clamp(percent, 0, 100) + "%。");
                        }
                    });
                }, downloadCancellation.Token, downloadRequest, downloadCandidates);
                // Setting finished before the UI update lets the dialog close normally from now
                // on.
                finished = true;
                RunOnUi(() =>
                {
                    progress.Value = result.Success ? 100 : 0;
                    state.Text = result.Success ? "下载完成：" + episode.Name : "下载失败：" + episode.Name;
                    detail.Text = result.Success ? result.FilePath : result.ErrorMessage;
                    close.Enabled = true;
                    close.Focus();
                    Announce(result.Success ? "下载完成。" : "下载失败。" + result.ErrorMessage);
                });
            }
            catch (OperationCanceledException) when (downloadCancellation.IsCancellationRequested)
            {
                finished = true;
                RunOnUi(() =>
                {
                    state.Text = "下载已取消：" + episode.Name;
                    detail.Text = "用户取消下载";
                    close.Enabled = true;
                    close.Focus();
                    Announce("下载已取消。");
                });
            }
            catch (Exception ex)
            {
                finished = true;
                RunOnUi(() =>
                {
                    state.Text = "下载失败：" + episode.Name;
                    detail.Text = ex.Message;
                    close.Enabled = true;
                    close.Focus();
                    Announce("下载失败。" + ex.Message);
                });
            }
            finally
            {
                // The download has ended, in the dialog or in the background: the next one may start.
                _downloadRunning = false;
                ClearActiveDownloadCancellation(downloadCancellation);
            }
        };
        progressDialog.Controls.Add(state);
        progressDialog.Controls.Add(progress);
        progressDialog.Controls.Add(detail);
        progressDialog.Controls.Add(backgroundButton);
        progressDialog.Controls.Add(close);
        ApplyTheme(progressDialog);
        // ShowDialog blocks until the dialog is closed or hidden. If the user sent the download to
        // the background, focus goes back to where the download was started.
        progressDialog.ShowDialog(this);
        progressDialog.Dispose();
        if (backgrounded)
        {
            RestoreDownloadOriginFocus(false);
        }
    }

    /// <summary>
    /// Tries each candidate in order and returns on the first success or on a user cancellation.
    /// The loop aborts with the cancellation result if the account generation or username changes
    /// before or after any attempt. Otherwise it collects one failure line per source.
    /// </summary>
    private async Task<DownloadItemResult> DownloadEpisodeItemWithFallbackAsync(Episode episode, int episodeIndex, Action<int, long, long, long, long> progress, CancellationToken cancellationToken = default, EpisodeDownloadRequest? requestSnapshot = null, IReadOnlyList<(Episode Episode, string SourceName)>? candidatesSnapshot = null)
    {
        var request = requestSnapshot ?? BuildDownloadRequest(episode, episodeIndex);
        var accountVersion = Volatile.Read(ref _accountLoginGeneration);
        var taskOwner = _userSession?.Username;
        var candidates = candidatesSnapshot?.ToList() ?? DownloadEpisodeFallbackCandidates(episode, episodeIndex);
        if (candidates.Count == 0)
        {
            candidates.Add((episode, _currentSource?.Name ?? ""));
        }

        var failures = new List<string>();
        for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (accountVersion != Volatile.Read(ref _accountLoginGeneration)
                || !string.Equals(taskOwner, _userSession?.Username, StringComparison.Ordinal))
            {
                return new DownloadItemResult(false, request.EpisodeTitle, "", "用户取消下载");
            }

            var (candidate, sourceName) = candidates[candidateIndex];
            if (candidateIndex > 0)
            {
                // Every attempt after the first is announced with the fallback source's name, or
                // the episode name when the source has none.
                Announce("当前线路下载失败，正在尝试备用线路：" + (string.IsNullOrWhiteSpace(sourceName) ? candidate.Name : sourceName));
            }

            var result = await DownloadEpisodeItemForRequestAsync(request, candidate, progress, cancellationToken);
            if (accountVersion != Volatile.Read(ref _accountLoginGeneration)
                || !string.Equals(taskOwner, _userSession?.Username, StringComparison.Ordinal))
            {
                return new DownloadItemResult(false, request.EpisodeTitle, "", "用户取消下载");
            }
            if (result.Success)
            {
                return result;
            }
            // The cancellation text is the same one DownloadEpisodeItemForRequestAsync returns on
            // cancel, so a cancelled attempt stops the loop instead of falling back.
            if (result.ErrorMessage.Equals("用户取消下载", StringComparison.Ordinal))
            {
                return result;
            }

            var failedSource = string.IsNullOrWhiteSpace(sourceName) ? candidate.Name : sourceName;
            failures.Add((string.IsNullOrWhiteSpace(failedSource) ? "当前线路" : failedSource) + "：" + result.ErrorMessage);
        }

        // Only the first five failure lines are shown. Seven failed sources give five lines. Three
        // failed sources give all three.
        var message = failures.Count == 0
            ? "所有线路都下载失败。"
            : "所有可用线路都下载失败。" + Environment.NewLine + string.Join(Environment.NewLine, failures.Take(5));
        return new DownloadItemResult(false, request.EpisodeTitle, "", message);
    }

    /// <summary>
    /// The selected episode comes first under the current source's name. It is followed by episodes
    /// from every loaded source whose names match, in source order. Entries with empty URLs, or
    /// with a source name and URL pair already seen (compared case-insensitively), are skipped.
    /// </summary>
    private List<(Episode Episode, string SourceName)> DownloadEpisodeFallbackCandidates(Episode selectedEpisode, int episodeIndex)
    {
        var candidates = new List<(Episode Episode, string SourceName)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(Episode? item, string? sourceName)
        {
            if (item is null)
            {
                return;
            }
            var url = (item.Url ?? "").Trim();
            if (url.Length == 0)
            {
                return;
            }
            var key = sourceName + "\0" + url;
            if (!seen.Add(key))
            {
                return;
            }
            candidates.Add((item, sourceName ?? ""));
        }

        Add(selectedEpisode, _currentSource?.Name ?? "");
        if (_sources.Count == 0)
        {
            return candidates;
        }

        foreach (var source in _sources)
        {
            foreach (var sameEpisodeIndex in MatchingPlayableEpisodeIndexes(source.Episodes, selectedEpisode.Name))
            {
                Add(source.Episodes[sameEpisodeIndex], source.Name);
            }
        }

        return candidates;
    }

    /// <summary>
    /// Downloads a single episode without fallback, building the request from the current
    /// selection.
    /// </summary>
    private async Task<DownloadItemResult> DownloadEpisodeItemAsync(Episode episode, int episodeIndex, Action<int, long, long, long, long> progress, CancellationToken cancellationToken = default)
    {
        var request = BuildDownloadRequest(episode, episodeIndex);
        return await DownloadEpisodeItemForRequestAsync(request, episode, progress, cancellationToken);
    }

    /// <summary>
    /// Saves a "running" record first, then throttled progress records, then one final success or
    /// failed record. The status is kept from start to end whatever happens.
    /// </summary>
    private async Task<DownloadItemResult> DownloadEpisodeItemForRequestAsync(EpisodeDownloadRequest request, Episode resolveEpisode, Action<int, long, long, long, long> progress, CancellationToken cancellationToken = default)
    {
        var recordKey = BuildDownloadRecordKey(request);
        var baseRecord = CreateDownloadRecord(request, recordKey, "running", "正在准备下载") with
        {
            DownloadKind = "episode",
            DownloadRoot = request.DownloadRoot,
            SourceFolder = request.SourceFolder
        };
        SaveDownloadRecord(baseRecord);
        var mediaUrl = "";
        DirectoryInfo? dir = null;
        var lastSavedPercent = -1;
        var lastSavedAt = 0L;
        var lastSavedBytes = 0L;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The usage id is made from the active batch id, or a new GUID when no batch is
            // running, joined to the record key. The using scope keeps the usage open for the
            // resolve and the download.
            var usageId = await MediaUsage.BeginAsync(_apiClient, _userSession, "download", "pririria",
                request.PlayUrl, cancellationToken,
                (_activeDownloadBatchId.Length > 0 ? _activeDownloadBatchId : Guid.NewGuid().ToString())
                + ":" + recordKey);
            using var _ = MediaUsage.Use(usageId);
            mediaUrl = await _client.GetMediaUrlAsync(resolveEpisode.Url, 30, default);
            cancellationToken.ThrowIfCancellationRequested();
            // The request's root and folder are used when set. Otherwise the task's download root
            // and a folder derived from the play URL are used.
            dir = DownloadPathPolicy.DirectoryFor(string.IsNullOrEmpty(request.DownloadRoot) ? DownloadRootForTask : request.DownloadRoot, string.IsNullOrEmpty(request.SourceFolder) ? DownloadPathPolicy.VideoFolder("", request.PlayUrl) : request.SourceFolder);
            Directory.CreateDirectory(dir.FullName);

            var file = await _downloadService.DownloadEpisodeMediaAsync(mediaUrl, dir, request.VideoTitle + " - " + request.EpisodeTitle, (percent, downloaded, total, speed, remaining) =>
            {
                progress?.Invoke(percent, downloaded, total, speed, remaining);
                var now = Environment.TickCount64;
                // Skips saving while the percent is unchanged, fewer than 512 KiB have arrived
                // since the last save, and under a second has passed. At a steady 40%, 300 KiB
                // after 400 ms is skipped, while 600 KiB is saved. The progress callback above
                // still runs on every update.
                if (percent == lastSavedPercent && downloaded - lastSavedBytes < 1024 * 512 && now - lastSavedAt < 1000)
                {
                    return;
                }
                lastSavedPercent = percent;
                lastSavedBytes = downloaded;
                lastSavedAt = now;
                // Progress records are saved on the UI thread because this callback may run
                // elsewhere.
                RunOnUi(() => SaveDownloadRecord(baseRecord with
                {
                    MediaUrl = mediaUrl,
                    SaveDir = dir?.FullName ?? "",
                    StatusMessage = "正在下载",
                    DownloadedBytes = downloaded,
                    TotalBytes = total,
                    SpeedBytesPerSec = speed,
                    RemainingMs = remaining,
                    Percent = Math.Clamp(percent, 0, 100),
                    CurrentlyDownloading = true
                }));
            }, cancellationToken);
            // Byte counts come from the finished file's length, or 0 if the file does not exist.
            SaveDownloadRecord(baseRecord with
            {
                Status = "success",
                StatusMessage = "下载成功",
                MediaUrl = mediaUrl,
                FilePath = file.FullName,
                SaveDir = dir.FullName,
                Percent = 100,
                DownloadedBytes = file.Exists ? file.Length : 0,
                TotalBytes = file.Exists ? file.Length : 0,
                FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                CurrentlyDownloading = false
            });
            return new DownloadItemResult(true, request.EpisodeTitle, file.FullName, "");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation is stored as a failed record with a cancel reason. The returned text
            // is the one the fallback loop recognizes as a cancellation.
            SaveDownloadRecord(baseRecord with
            {
                Status = "failed",
                StatusMessage = "已取消",
                MediaUrl = mediaUrl,
                SaveDir = dir?.FullName ?? "",
                FailureReason = "用户取消下载",
                FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                CurrentlyDownloading = false
            });
            return new DownloadItemResult(false, request.EpisodeTitle, "", "用户取消下载");
        }
        catch (Exception ex)
        {
            SaveDownloadRecord(baseRecord with
            {
                Status = "failed",
                StatusMessage = "下载失败",
                MediaUrl = mediaUrl,
                SaveDir = dir?.FullName ?? "",
                FailureReason = ex.Message,
                FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                CurrentlyDownloading = false
            });
            return new DownloadItemResult(false, request.EpisodeTitle, "", ex.Message);
        }
    }

    /// <summary>
    /// Returns false only when the input contains no URL. Every other outcome returns true,
    /// including failures, because the input was handled as a share link. The music tab is opened
    /// and refreshed before any parsing result is known.
    /// </summary>
    private async Task<bool> TryOpenMusicShareLinkAsync(string input)
    {
        if (MusicShareLinks.FirstUrl(input).Length == 0)
        {
            return false;
        }

        var shareTarget = MusicShareLinks.Parse(input);
        ResetMusicPageAfterSelectorChange();
        SelectMainPage(_haotingTab);
        RefreshMusicList(false, false);
        // Only short links of this exact form are sent to the server for resolution when local
        // parsing fails. Other unparsed links go straight to the unsupported message.
        var shortNumber = Regex.IsMatch(
            MusicShareLinks.FirstUrl(input),
            @"\Ahttps://qishui\.douyin\.com/s/[A-Za-z0-9]+/?\z"
        );
        if (shareTarget is null && shortNumber)
        {
            // The search ticket and account generation are taken so a late server reply can be
            // dropped if the user searched again, switched account or left the music tab.
            var ticket = NextMusicSearchRequest();
            var accountVersion = Volatile.Read(ref _accountLoginGeneration);
            SetPassiveStatus("正在读取分享链接。");
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(18));
                var resolution = await _apiClient.NovelAsync(
                    "/api/music/share?url=" + Uri.EscapeDataString(MusicShareLinks.FirstUrl(input)),
                    timeout.Token);
                if (ticket != _musicSearchRequestId
                    || accountVersion != Volatile.Read(ref _accountLoginGeneration)
                    || !ReferenceEquals(CurrentMainPage, _haotingTab)
                    || IsDisposed
                    || _appClosing)
                {
                    return true;
                }
                // The URL returned by the server is parsed again locally, and the result decides
                // how the link opens.
                shareTarget = MusicShareLinks.Parse(resolution.GetProperty("url").GetString());
            }
            catch (Exception error)
            {
                // A failure is announced only while this ticket is still the latest music search.
                if (ticket == _musicSearchRequestId && !IsDisposed && !_appClosing)
                {
                    Announce("分享链接读取失败：" + error.Message);
                }
                return true;
            }
        }
        if (shareTarget is null)
        {
            Announce("暂不支持这个分享链接，请使用平台的完整歌单或用户主页链接。");
            return true;
        }

        _selectedMusicSource = shareTarget.Source;
        // Song links search by id. Every other kind switches the search type to song.
        _selectedMusicSearchType = shareTarget.Kind == "song" ? "id" : "song";
        SaveMusicSettings(rebuildUi: false);
        RefreshMusicControls();
        if (shareTarget.Kind == "song")
        {
            // A song link runs a search for the song's id, starting at page 1.
            await SearchMusicPageAsync(shareTarget.Id, 1, false, false, true);
            return true;
        }

        var item = MusicShareLinks.Item(shareTarget);
        // User and artist links open a profile dialog. MV links become a one-item result list. Any
        // other kind opens as an album page, with radio first wrapped as a song detail collection.
        if (shareTarget.Kind is "user" or "artist")
        {
            ShowMusicProfileContentDialog(item, shareTarget.Kind);
        }
        else if (shareTarget.Kind == "mv")
        {
            _musicResults = [item];
            _lastMusicKeyword = item.Name;
            _lastMusicResultCount = 1;
            RefreshMusicList();
            FocusSearchCompletion(_focusRetention.Revision, _haotingTab, _musicList);
        }
        else
        {
            await OpenMusicAlbumPageAsync(
                shareTarget.Kind == "radio"
                    ? MusicClient.CreateDetailCollection(item, "radio", "songs")
                    : item,
                1, true);
        }
        return true;
    }
}
