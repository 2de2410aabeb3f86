/*
 * Drives the long-running user flows behind the episode list and play history: batch-downloading
 * checked episodes, browsing and managing play history, and resuming a history entry in the
 * player. Each flow first captures the account login generation, search request id and current
 * source, then checks these again after every await or modal step so stale work stops quietly.
 * Batch downloads run behind a modal progress dialog whose close, background and exit buttons
 * share a few local flags with the background worker. History playback opens a preparing player
 * window first, then fills in the episode list or media address, and finishes by moving focus to
 * the playback page.
 */
using System.Runtime.InteropServices;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Downloads the given episodes as one batch behind a modal progress dialog; returns once the
    /// dialog has closed, and then runs a retry of failed items if one was requested.
    /// </summary>
    private async Task DownloadEpisodeBatchAsync(IReadOnlyList<(int Index, Episode Episode)> items)
    {
        // Snapshot the owning context at entry so later checks can tell whether the user has
        // switched account, search or source during an await.
        var account = Volatile.Read(ref _accountLoginGeneration);
        var page = _videoSearchRequestId;
        var source = _currentSource;
        var title = _currentVideoTitle;
        var detail = _currentDetailUrl;
        // Wraps AccountOwns over the captured values so every step after an await can repeat the
        // same check.
        bool OwnsVisibleVideoCollection() => AccountOwns(account, page, source);
        if (_downloadRunning) { Announce("已有下载任务正在进行。"); return; }
        if (!await EnsureVipForPlaybackOrDownloadAsync(this)) { return; }
        // Checked again because the VIP check awaits, and another batch may have set the running
        // flag in the meantime.
        if (_downloadRunning) { Announce("已有下载任务正在进行。"); return; }
        if (!OwnsVisibleVideoCollection() ||
            !await EnsureDownloadRootDirForDownloadAsync("", "", OwnsVisibleVideoCollection)) { return; }
        // The directory prompt also awaits, so ownership and the running flag are checked once
        // more before the flag is claimed.
        if (!OwnsVisibleVideoCollection() || _downloadRunning) { return; }
        // Each request carries the episode's position in the checked list.
        EpisodeDownloadRequest[] downloadRequests = items.Select(item => BuildDownloadRequest(item.Episode, item.Index)).ToArray();
        // Claimed only after every await above, so a second batch started meanwhile is turned away
        // by the checks at the top.
        _downloadRunning = true;
        var batchId = Guid.NewGuid().ToString("N");
        var progressDialog = new CommandKeyForm { Text = "批量下载剧集", Width = 620, Height = 230, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var state = new Label { Left = 16, Top = 16, Width = 570, Height = 32, Text = "正在准备批量下载。", AccessibleName = "批量下载状态" };
        var progress = new ProgressBar { Left = 16, Top = 56, Width = 570, Height = 28, Minimum = 0, Maximum = 100, Value = 0, AccessibleName = "批量下载进度" };
        var detailLabel = new Label { Left = 16, Top = 92, Width = 570, Height = 48, Text = "0%", AccessibleName = "批量下载明细" };
        var background = new Button { Left = 370, Top = 150, Width = 110, Text = "转入后台" };
        var close = new Button { Left = 486, Top = 150, Width = 100, Text = "退出", Enabled = true };
        var started = false;
        var finished = false;
        var exitRequested = false;
        var closeAllowed = false;
        var backgrounded = false;
        var retryFailedItems = false;
        // The cancellation source is registered under this batch id so the exit button can cancel
        // it later; the failure lists and counters are shared with the dialog handlers below.
        int success = 0, failed = 0; var failures = new List<BatchDownloadFailure>(); var failedItems = new List<(int Index, Episode Episode)>(); var batchStartedAtMs = Environment.TickCount64; var batchCancellation = new CancellationTokenSource(); SetActiveDownloadCancellation(batchCancellation, batchId); var summaryMessage = "";
        // Transfer to background: starts the worker if the dialog has not done so yet, closes with
        // Retry or OK once finished, only shows the exiting state while an exit is pending, and
        // otherwise closes the dialog while the worker keeps running.
        background.Click += (_, _) =>
        {
            backgrounded = true;
            // Reached only when clicked before Shown fired; the worker is launched here and the
            // dialog stays open.
            if (!started)
            {
                _ = RunEpisodeBatchInBackgroundAsync(downloadRequests, batchId,
                    progressDialog, state, progress, detailLabel, close,
                    batchCancellation, account, page, source ?? new SourceLine("", []),
                    title, detail);
                started = true;
                return;
            }
            if (finished)
            {
                // Retry is reported only when a retry of failed items was chosen; closeAllowed
                // lets FormClosing pass.
                progressDialog.DialogResult = retryFailedItems ? DialogResult.Retry : DialogResult.OK;
                closeAllowed = true;
                progressDialog.Close();
                return;
            }
            if (exitRequested)
            {
                background.Enabled = false;
                state.Text = "正在退出批量下载...";
                background.AccessibleName = "正在退出批量下载";
                close.AccessibleName = "正在退出批量下载";
                return;
            }
            progressDialog.DialogResult = DialogResult.OK;
            closeAllowed = true;
            progressDialog.Close();
        };
        // Exit cancels the batch token at once. Before the worker starts, nothing else holds the
        // running flag, so it is cleared here and the dialog closes; after that this handler
        // leaves the dialog open.
        close.Click += (_, _) =>
        {
            exitRequested = true;
            CancelAndDisposeActiveDownloadCancellation(batchCancellation);
            background.Enabled = false;
            state.Text = "正在退出批量下载...";
            close.AccessibleName = "正在退出批量下载";
            if (!started)
            {
                _downloadRunning = false;
                closeAllowed = true;
                progressDialog.Close();
            }
        };
        // Blocks closing until the worker has started. Once started, a close that did not come
        // from the buttons is allowed and treated as backgrounding, with Cancel as the result only
        // when the exit button has already set its exiting name.
        progressDialog.FormClosing += (_, e) =>
        {
            if (closeAllowed) return;
            if (started)
            {
                backgrounded = true;
                progressDialog.DialogResult = ReferenceEquals(close.AccessibleName, "正在退出批量下载") ? DialogResult.Cancel : DialogResult.OK;
                closeAllowed = true;
                return;
            }
            e.Cancel = true;
        };
        // The form-close shortcut is swallowed with a spoken hint, so the user has to pick
        // background or exit explicitly.
        progressDialog.SetCommandKeyHandler(keyData =>
        {
            if (keyData != AppKeyboardCommands.CloseForm)
            {
                return false;
            }
            Announce("批量下载进行中。请选择转入后台或退出。");
            return true;
        });
        progressDialog.Shown += (_, _) =>
        {
            // Starts the worker once the dialog is visible, unless the background button already
            // started it.
            if (!started) _ = RunEpisodeBatchInBackgroundAsync(downloadRequests, batchId,
                progressDialog, state, progress, detailLabel, close,
                batchCancellation, account, page, source ?? new SourceLine("", []),
                title, detail);
            started = true;
        };
        progressDialog.Controls.Add(state);
        progressDialog.Controls.Add(progress);
        progressDialog.Controls.Add(detailLabel);
        progressDialog.Controls.Add(background);
        progressDialog.Controls.Add(close);
        ApplyTheme(progressDialog);
        // Blocks here until one of the close paths above sets closeAllowed and closes the dialog.
        progressDialog.ShowDialog(this);
        progressDialog.Dispose();
        RestoreDownloadOriginFocus(false);
        // Runs only when the finished dialog asked for a retry and at least one failed item was
        // recorded.
        if (retryFailedItems && failedItems.Count > 0)
        {
            await RetryFailedEpisodeBatchAsync(failedItems);
        }
        await Task.CompletedTask;
    }
    /// <summary>
    /// Shows a checklist of the current source's episodes and, on Start download, passes the
    /// checked ones with their list positions to DownloadEpisodeBatchAsync.
    /// </summary>
    private void ShowEpisodeBatchDialog()
    {
        // A missing or empty source has nothing to list, so no dialog opens.
        if (_currentSource == null || _currentSource.Episodes.Count == 0) return;
        // Captured so the download button can confirm the main form still shows the same video,
        // source and account as when the dialog opened.
        var openingSource = _currentSource;
        var openingVideoTitle = _currentVideoTitle;
        var openingDetailUrl = _currentDetailUrl;
        var openingOwner = Volatile.Read(ref _accountLoginGeneration);
        var dialog = new ThemedForm { Text = "批量操作", Width = 520, Height = 480, StartPosition = FormStartPosition.CenterParent };
        try
        {
            var list = new AccessibleCheckList { Dock = DockStyle.Fill, AccessibleName = "剧集列表" };
            // Items are added in episode order, so a checked index equals the episode index in
            // openingSource.
            list.Items.AddRange(openingSource.Episodes.Select(episode => episode.Name).ToArray(), false);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = "关闭", Width = 80 }; var download = new Button { Text = "开始下载", Width = 100 }; var all = new Button { Text = "全选", Width = 80 };
            close.Click += (_, _) => dialog.Close();
            all.Click += (_, _) => SelectAllCheckedItems(list, true);
            download.Click += async (_, _) =>
            {
                // If anything shown in the main form has changed since opening, the dialog just
                // closes without downloading.
                if (!AccountOwns(openingOwner, _videoSearchRequestId, openingSource) ||
                    !ReferenceEquals(_currentSource, openingSource) ||
                    !PlaybackIdentityMatches(_currentVideoTitle, openingVideoTitle) ||
                    !PlaybackIdentityMatches(_currentDetailUrl, openingDetailUrl)) { dialog.Close(); return; }
                var indexes = list.CheckedIndices;
                var targets = new List<(int Index, Episode Episode)>();
                for (int i = 0; i < indexes.Count; i++)
                {
                    var index = indexes[i];
                    // Indices outside the episode range are skipped; for example, with 4 episodes
                    // and checks at 0 and 3, targets are (0, first) and (3, fourth).
                    if (index < 0 || index >= openingSource.Episodes.Count) continue;
                    targets.Add((index, openingSource.Episodes[index]));
                }
                // The selection dialog closes before the download opens its own modal progress
                // dialog.
                dialog.Close();
                await DownloadEpisodeBatchAsync(targets);
            };
            buttons.Controls.Add(close); buttons.Controls.Add(download); buttons.Controls.Add(all);
            dialog.Controls.Add(list); dialog.Controls.Add(buttons);
            dialog.ShowDialog(this);
        }
        finally
        {
            dialog?.Dispose();
        }
    }
    /// <summary>
    /// Opens the play history dialog with two levels: a chooser between watched and listened
    /// history, and a list panel for the chosen category that can drill into one artist's rows.
    /// With initialCategory set, the chooser is skipped and going back closes the dialog.
    /// </summary>
    private void ShowPlayHistoryDialog(PlayHistoryCategory? initialCategory = null)
    {
        // The loaded history is kept in a local that delete, batch, cloud and progress callbacks
        // replace before refreshing the list.
        var history = _dataStore.LoadPlayHistory();
        var historyOwnerGeneration = Volatile.Read(ref _accountLoginGeneration);
        var dialog = new CommandKeyForm { Text = "播放记录", Width = 680, Height = 500, StartPosition = FormStartPosition.CenterParent, KeyPreview = true };
        try
        {
            var category = PlayHistoryCategory.Video;
            var displayRows = new List<ListenArtistGroup>();
            // artistScope is empty at the root level and holds an artist key while drilled in;
            // rootSelectedKey and rootTop remember the root selection and scroll position to
            // restore on the way back.
            var artistScope = "";
            var rootSelectedKey = "";
            var rootTop = 0;
            var chooser = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(40, 80, 40, 40), WrapContents = false, AccessibleName = "播放记录分类" };
            var chooseVideo = new Button { Text = "我看的", Width = 560, Height = 56, AccessibleName = "我看的" };
            var chooseMusic = new Button { Text = "我听的", Width = 560, Height = 56, AccessibleName = "我听的" };
            // The music button is added first so it sits above the video button in the top-down
            // chooser, matching the default focus set in Shown.
            chooser.Controls.Add(chooseMusic);
            chooser.Controls.Add(chooseVideo);
            var historyPanel = new Panel { Dock = DockStyle.Fill, Visible = initialCategory != null };
            var filterBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(8, 6, 8, 4), WrapContents = false };
            var videoFilter = new Button { Text = "我看的", Width = 120, Height = 30, AccessibleName = "我看的" };
            var musicFilter = new Button { Text = "我听的", Width = 120, Height = 30, AccessibleName = "我听的" };
            filterBar.Controls.Add(videoFilter);
            filterBar.Controls.Add(musicFilter);
            filterBar.Visible = false;
            var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "播放记录" };
            var menu = new DialogContextMenu();
            var delete = new ToolStripMenuItem("删除本条");
            var batch = new ToolStripMenuItem("批量操作");
            var backup = new ToolStripMenuItem("云备份");
            var restore = new ToolStripMenuItem("云恢复");
            // RowKind is indexed by list position; the bounds check plus the song-kind check keep
            // these actions off artist rows.
            var playlist = new ToolStripMenuItem("加入歌单"); playlist.Click += (_, _) => { if (list.SelectedIndex >= RowKind.Length || RowKind[list.SelectedIndex] != PlayHistoryRowKindSong) return; var selectedItem = list.SelectedItem; var targets = new List<ListenHistoryFavoriteTarget>(); OpenListenHistoryFavoriteDirectory(selectedItem, targets); };
            menu.Items.Add(playlist);
            var favoriteVideo = new ToolStripMenuItem("收藏视频"); favoriteVideo.Click += (_, _) => { if (list.SelectedIndex >= RowKind.Length || RowKind[list.SelectedIndex] != PlayHistoryRowKindSong) return; var selectedItem = list.SelectedItem; var targets = new List<ListenHistoryFavoriteTarget>(); OpenVideoHistoryFavoriteDirectory(selectedItem, targets); };
            menu.Items.Add(favoriteVideo);
            // Recomputed on every opening: delete is enabled only for song rows, and
            // add-to-playlist or favorite-video shows only for a song row in the matching
            // category; with no valid selection the row is treated as an artist row.
            menu.Opening += (_, e) =>
            {
                var selected = list.SelectedIndex >= 0 && list.SelectedIndex < RowKind.Length ? RowKind[list.SelectedIndex] : PlayHistoryRowKindArtist;
                var isSong = selected == PlayHistoryRowKindSong;
                delete.Enabled = isSong;
                playlist.Visible = category == PlayHistoryCategory.Music && isSong;
                favoriteVideo.Visible = category == PlayHistoryCategory.Video && isSong;
                e.Cancel = false;
            };
            menu.Items.Add(delete);
            menu.Items.Add(batch);
            menu.Items.Add(backup);
            menu.Items.Add(restore);
            list.ContextMenuStrip = menu;
            // The form-close shortcut means go back one level, not close, so nested views unwind
            // first.
            dialog.SetCommandKeyHandler(keyData =>
            {
                if (keyData != AppKeyboardCommands.CloseForm)
                {
                    return false;
                }
                return GoBack();
            });
            delete.Click += (_, _) =>
            {
                // Ignored once the account has changed since the dialog opened, so another
                // account's history is never edited.
                if (Volatile.Read(ref _accountLoginGeneration) != historyOwnerGeneration) return;
                var item = SelectedPlayHistoryItem(list, history, category, artistScope, displayRows);
                if (item == null) return;
                history = DeletePlayHistoryItem(item);
                RefreshRows();
            };
            list.DoubleClick += (_, _) => OpenSelectedRow();
            list.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.Handled = true;
                    // SuppressKeyPress stops the Enter key from also reaching the list's default
                    // key handling.
                    e.SuppressKeyPress = true;
                    OpenSelectedRow();
                }
                else if (e.KeyCode == Keys.Delete)
                {
                    e.Handled = true;
                    delete.PerformClick();
                }
            };
            batch.Click += (_, _) =>
            {
                // The batch dialog may change stored history, so history is reloaded from the
                // store afterwards, not kept from before.
                ShowPlayHistoryBatchOperations(dialog, history, category);
                history = _dataStore.LoadPlayHistory();
                RefreshRows();
            };
            // The cloud calls await, and the dialog may be closed and disposed meanwhile; the
            // disposed check prevents refreshing a dead list.
            backup.Click += async (_, _) => { await BackupPlayHistoryToCloudAsync(dialog); if (dialog.IsDisposed) return; history = _dataStore.LoadPlayHistory(); RefreshRows(); };
            restore.Click += async (_, _) => { await RestorePlayHistoryFromCloudAsync(dialog); if (dialog.IsDisposed) return; history = _dataStore.LoadPlayHistory(); RefreshRows(); };
            chooseVideo.Click += (_, _) => ShowCategory(PlayHistoryCategory.Video);
            chooseMusic.Click += (_, _) => ShowCategory(PlayHistoryCategory.Music);
            var back = new Button { Text = "返回", Dock = DockStyle.Bottom, Height = 40 };
            back.Click += (_, _) => GoBack();
            historyPanel.Controls.Add(list);
            historyPanel.Controls.Add(back);
            historyPanel.Controls.Add(filterBar);
            dialog.Controls.Add(historyPanel);
            dialog.Controls.Add(chooser);
            // With an initial category the list opens directly; otherwise focus starts on the
            // chooser's first button.
            dialog.Shown += (_, _) =>
            {
                if (initialCategory is { } initial) ShowCategory(initial);
                else chooseMusic.Focus();
            };
            var historyOwner = _userSession?.Username ?? "";
            // Progress sync elsewhere calls this to push updated history into the open dialog;
            // updates are dropped once the dialog is disposed or the username or login generation
            // differs from when it opened.
            Action<List<PlayHistoryItem>, bool> refreshProgressView = (updatedHistory, progressOnly) =>
            {
                if (dialog.IsDisposed || historyOwner != (_userSession?.Username ?? "") || historyOwnerGeneration != Volatile.Read(ref _accountLoginGeneration)) return;
                history = updatedHistory;
                if (historyPanel.Visible) RefreshRows();
            };
            // The same callback is registered for both listen and watch progress updates.
            _refreshListenProgressView = refreshProgressView;
            _refreshWatchProgressView = refreshProgressView;
            try
            {
                dialog.ShowDialog(this);
            }
            finally
            {
                // Cleared only if still pointing at this dialog's callback, so a callback
                // registered by another dialog is left in place.
                if (_refreshListenProgressView == refreshProgressView) _refreshListenProgressView = null;
                if (_refreshWatchProgressView == refreshProgressView) _refreshWatchProgressView = null;
            }

            void RefreshRows()
            {
                FillPlayHistoryList(list, history, category, artistScope, displayRows);
            }

            // Switching category resets the artist drill-down and remembered root position, hides
            // the chooser and focuses the refreshed list.
            void ShowCategory(PlayHistoryCategory value)
            {
                category = value;
                artistScope = "";
                rootSelectedKey = "";
                rootTop = 0;
                chooser.Visible = false;
                historyPanel.Visible = true;
                RefreshRows();
                if (list.CanFocus) list.Focus();
            }

            // An artist row drills into that artist, remembering which root row and scroll
            // position to return to; any other row is resolved to its history item and played
            // without awaiting.
            void OpenSelectedRow()
            {
                var index = list.SelectedIndex;
                if (index < 0 || index >= RowKind.Length) return;
                if (RowKind[index] == PlayHistoryRowKindArtist)
                {
                    rootSelectedKey = ListenArtistScopeAt(displayRows, index);
                    rootTop = list.TopIndex;
                    artistScope = rootSelectedKey;
                    RefreshRows();
                    return;
                }
                var item = SelectedPlayHistoryItem(list, history, category, artistScope, displayRows);
                if (item != null) _ = PlayHistoryItemAsync(item, dialog);
            }

            // Unwinds one level per call: artist scope to root list, root list to chooser when the
            // dialog opened without a category, otherwise closes the dialog. It returns true in
            // every case, so the close shortcut is always consumed.
            bool GoBack()
            {
                if (artistScope.Length > 0)
                {
                    artistScope = "";
                    RefreshRows();
                    RestorePlayHistoryRootSelection(list, displayRows, rootSelectedKey, rootTop);
                    return true;
                }
                if (historyPanel.Visible && initialCategory == null)
                {
                    historyPanel.Visible = false;
                    chooser.Visible = true;
                    chooseMusic.Focus();
                    return true;
                }
                dialog.Close();
                return true;
            }
        }
        finally
        {
            dialog?.Dispose();
        }
    }
    /// <summary>
    /// Any category other than Music gets the watched label.
    /// </summary>
    private static string PlayHistoryCategoryName(PlayHistoryCategory category)
    {
        if (category != PlayHistoryCategory.Music)
        {
            return "我看的";
        }
        return "我听的";
    }
    /// <summary>
    /// Stops current playback and rebuilds the main form's episode state as a one-source,
    /// one-episode list from the history item, then opens the player in preparing mode so the user
    /// sees progress while the real address is resolved.
    /// </summary>
    private WinFormsPlayerForm PrepareVideoHistoryPlaybackPage(PlayHistoryItem item)
    {
        StopCurrentPlayback(false);
        _currentVideoTitle = item.VideoTitle;
        _currentDetailUrl = item.DetailUrl;
        _currentEpisode = null;
        _currentSource = new SourceLine(item.SourceTitle, [new Episode(item.EpisodeTitle, item.PlayUrl, "", false)], "", false);
        _sources = [_currentSource];
        // Source and episode indices both point at the single entry built above, and the list is
        // reset to normal order.
        _selectedSourceIndex = _selectedEpisodeIndex = 0;
        _episodeListReversed = false;
        _mode = PageMode.Episodes;
        SelectMainPage(_haozhuiTab);
        FillList(item.VideoTitle, [item.EpisodeTitle], false);
        // The player gets a display-only episode titled "video title + space + episode title" with
        // an empty play URL; the real address is supplied later.
        var playerForm = ShowPlayerForm(new Episode(item.VideoTitle + " " + item.EpisodeTitle, "", "", false));
        playerForm.SetPreparing(true);
        return playerForm;
    }
    /// <summary>
    /// Resumes a history entry. Music entries are reloaded and handed to the music resume path.
    /// Video entries open a preparing player, check playback permission, refresh the entry after
    /// syncing watch progress, and try in turn: full source list from the detail URL, saved media
    /// URL, then resolving the play URL.
    /// </summary>
    private async Task PlayHistoryItemAsync(PlayHistoryItem item, Form owner, Func<bool>? favoriteCurrent = null)
    {
        if (_appClosing || IsDisposed || Disposing)
        {
            return;
        }
        var requestGeneration = BeginPlaybackRequest();
        var account = Volatile.Read(ref _accountLoginGeneration);
        var search = _videoSearchRequestId;
        var username = _userSession?.Username;
        WinFormsPlayerForm? preparingWindow = null;
        Panel? entryPage = null;
        // The local function captures the variables, not their values, so later assignments to
        // preparingWindow, entryPage, username and account change what IsCurrent checks.
        bool IsCurrent() => IsHistoryPlaybackCurrent(requestGeneration, account, search, username, preparingWindow, entryPage, favoriteCurrent);
        if (PlayHistoryHelper.IsMusicPlayHistoryItem(item))
        {
            var identity = PlayHistoryHelper.ListenIdentity(item);
            // The music entry is looked up again by its listen identity so resumption uses the
            // latest stored progress, not the possibly stale row passed in.
            var current = _dataStore.LoadPlayHistory().FirstOrDefault(row => PlayHistoryHelper.IsMusicPlayHistoryItem(row) && PlayHistoryHelper.ListenIdentity(row) == identity);
            if (current == null)
            {
                Announce("这条收听记录已删除或暂时无法读取。");
                return;
            }
            // Listen progress sync is started without awaiting before resumption begins.
            SyncListenProgressAsync();
            await ResumeMusicHistoryItemAsync(current, owner, requestGeneration);
            return;
        }
        preparingWindow = PrepareVideoHistoryPlaybackPage(item);
        // A new request generation is taken after the page switch, so IsCurrent measures against
        // the request started by this preparation.
        requestGeneration = BeginPlaybackRequest();
        entryPage = CurrentMainPage;
        // A history dialog owner is closed now that the player is showing; owner then becomes the
        // main form so later completion does not close it again.
        if (!ReferenceEquals(owner, this))
        {
            owner.Close();
        }
        owner = this;
        preparingWindow.SetPreparationStatus("正在验证播放权限。");
        var allowed = await EnsureVipForPlaybackOrDownloadAsync(preparingWindow);
        if (!IsCurrent())
        {
            return;
        }
        // When no username was known at the start, the username and login generation after the
        // permission check become the values IsCurrent compares.
        if (username == null)
        {
            username = _userSession?.Username;
            account = Volatile.Read(ref _accountLoginGeneration);
        }
        if (!allowed)
        {
            preparingWindow.SetPreparationStatus("未取得播放权限，可取消后重试。");
            return;
        }
        try
        {
            // Skipped when a favorite-current callback is supplied; otherwise watch progress is
            // synced and the entry is reloaded by watch identity so resumption uses the newest
            // progress.
            if (!PlayHistoryHelper.IsMusicPlayHistoryItem(item) && favoriteCurrent == null)
            {
                var identity = ListenProgressStore.WatchIdentity(item);
                var historyAccountGeneration = Volatile.Read(ref _accountLoginGeneration);
                preparingWindow.SetPreparationStatus("正在同步播放进度。");
                await SyncWatchProgressAsync();
                // Besides IsCurrent, the generation read just before the sync must still match, so
                // a login change during the sync stops the resume.
                if (!IsCurrent() || historyAccountGeneration != Volatile.Read(ref _accountLoginGeneration))
                {
                    return;
                }
                var refreshed = _dataStore.LoadPlayHistory().FirstOrDefault(row => !PlayHistoryHelper.IsMusicPlayHistoryItem(row) && ListenProgressStore.WatchIdentity(row) == identity);
                if (refreshed == null)
                {
                    preparingWindow.SetPreparationStatus("这条观看记录已删除或暂时无法读取，可取消返回。");
                    Announce("这条观看记录已删除或暂时无法读取。");
                    return;
                }
                item = refreshed;
            }
            if (PlayHistoryHelper.IsMusicMvHistoryItem(item))
            {
                await ResumeMusicMvHistoryItemAsync(item, owner, requestGeneration);
                return;
            }
            // With both detail and play URLs, the full source list is fetched and matched; on
            // success playback completes here, otherwise it falls through to single-episode
            // playback with an announcement.
            if (!string.IsNullOrWhiteSpace(item.DetailUrl) && !string.IsNullOrWhiteSpace(item.PlayUrl))
            {
                preparingWindow.SetPreparationStatus("正在恢复剧集列表。");
                SetPassiveStatus("正在恢复剧集列表。");
                try
                {
                    var sources = await _client.GetSourcesAsync(item.DetailUrl, CancellationToken.None);
                    if (!IsCurrent())
                    {
                        return;
                    }
                    if (TryResumeHistoryItemWithSources(item, sources))
                    {
                        CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Video, favoriteCurrent);
                        return;
                    }
                    Announce("未找到记录对应的剧集，已继续播放当前记录。");
                }
                catch (Exception ex)
                {
                    if (!IsCurrent())
                    {
                        return;
                    }
                    // A fetch failure is logged with sanitized URLs and does not abort; playback
                    // continues from the saved or resolved address below.
                    LogDiagnostic("history_sources_restore_failed", "detail=" + SanitizeLogUrl(item.DetailUrl) + ", play=" + SanitizeLogUrl(item.PlayUrl) + ", error=" + ex.Message);
                    Announce("未能恢复完整剧集列表，已继续播放当前记录。");
                }
            }
            var savedMediaUrl = SavedVideoHistoryMediaUrl(item);
            // A saved media URL plays immediately while the full episode list is restored in the
            // background.
            if (!string.IsNullOrWhiteSpace(savedMediaUrl))
            {
                ResumeHistoryItemSingleEpisode(item, savedMediaUrl);
                RestoreHistoryEpisodeListInBackground(item, savedMediaUrl, favoriteCurrent);
                CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Video, favoriteCurrent);
                return;
            }
            // The saved URL is blank or whitespace at this point, since a usable one returned
            // above, so the address must come from the play URL.
            var mediaUrl = savedMediaUrl;
            if (string.IsNullOrWhiteSpace(mediaUrl) && !string.IsNullOrWhiteSpace(item.PlayUrl))
            {
                // A media usage record keyed by the detail URL and episode title wraps the address
                // lookup and ends when the using block leaves.
                var usageId = await MediaUsage.BeginAsync(_apiClient, _userSession, "play", "haozhui", item.DetailUrl + "\n" + item.EpisodeTitle, CancellationToken.None, "");
                using (MediaUsage.Use(usageId))
                {
                    if (!IsCurrent())
                    {
                        return;
                    }
                    preparingWindow.SetPreparationStatus("正在解析播放地址。");
                    mediaUrl = await _client.GetMediaUrlAsync(item.PlayUrl, 30, CancellationToken.None);
                    if (!IsCurrent())
                    {
                        return;
                    }
                }
            }
            // Reached when there is no play URL or the lookup returned nothing; the player stays
            // open showing the status so the user can cancel.
            if (string.IsNullOrWhiteSpace(mediaUrl))
            {
                preparingWindow.SetPreparationStatus("这条播放记录没有可用地址，可取消返回。");
                ThemedMessageBox.Show(preparingWindow, "这条播放记录没有可用地址。", "播放记录", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }
            ResumeHistoryItemSingleEpisode(item, mediaUrl);
            CompletePlayHistoryPlayback(owner, PlayHistoryCategory.Video, favoriteCurrent);
        }
        catch (Exception ex)
        {
            // Errors from a superseded request are dropped; only the current request reports the
            // failure in its player window.
            if (!IsCurrent())
            {
                return;
            }
            preparingWindow.SetPreparationStatus("打开失败，可取消后重试。");
            ThemedMessageBox.Show(preparingWindow, "打开失败：" + ex.Message, "播放记录", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
        }
    }
    /// <summary>
    /// Closes a separate owner form, focuses the playback page now, then posts a second focus pass
    /// that runs after pending messages, so focus lands on the list after the page switch settles.
    /// </summary>
    private void CompletePlayHistoryPlayback(Form owner, PlayHistoryCategory playbackCategory, Func<bool>? favoriteCurrent = null)
    {
        if (!ReferenceEquals(owner, this))
        {
            owner.Close();
        }
        FocusPlaybackContextFromHistory(playbackCategory);
        var expectedPage = CurrentMainPage;
        var focusRevision = _focusRetention.Revision;
        var expectedAccount = Volatile.Read(ref _accountLoginGeneration);
        BeginInvoke(new Action(() =>
        {
            // The deferred pass is skipped if the app is closing, the page or account changed, or
            // focus retention has moved past the revision captured here.
            if (IsDisposed || _appClosing || !ReferenceEquals(CurrentMainPage, expectedPage) ||
                expectedAccount != Volatile.Read(ref _accountLoginGeneration) ||
                !_focusRetention.CanApply(focusRevision, expectedPage))
            {
                return;
            }
            // A favorite-current callback can veto the second focus pass by returning false; with
            // no callback the focus is applied.
            if (favoriteCurrent?.Invoke() ?? true)
            {
                FocusPlaybackContextFromHistory(playbackCategory);
            }
        }));
    }
    /// <summary>
    /// Music switches to the music tab, refreshes controls and reselects the current song before
    /// focusing the list; anything else switches to the video tab in episode mode and reselects the
    /// current episode.
    /// </summary>
    private void FocusPlaybackContextFromHistory(PlayHistoryCategory playbackCategory)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }
        if (playbackCategory == PlayHistoryCategory.Music)
        {
            SelectMainPage(_haotingTab);
            RefreshMusicControls();
            RestoreMusicSongSelection(_selectedMusicIndex);
            if (_musicList.CanFocus)
            {
                _musicList.Focus();
            }
            return;
        }
        SelectMainPage(_haozhuiTab);
        _mode = PageMode.Episodes;
        RestoreEpisodeListSelection(_selectedEpisodeIndex);
    }
}
