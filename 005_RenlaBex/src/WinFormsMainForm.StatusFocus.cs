/*
 * Manages navigation and feedback on the main form: back-navigation through the Haokan browse
 * levels, clamped list-selection restore, and status text that is sent to the UI thread with
 * account and notification generation checks. It also guards async focus moves and loads video
 * catalogs for sources that have one, rejecting stale replies through a request id and a shared
 * cancellation source. Listen and watch progress are synced with the server in a bounded two-pass
 * loop that rechecks the login generation after every await. Local files are played by building a
 * one-off source and episode queue. Playback is gated by a usage check keyed by module and
 * resource.
 */
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.ML.OnnxRuntime;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Moves up one level of the Haokan hierarchy according to _haokanMode and returns true when a
    /// level was handled; Categories and any mode not listed here fall through to false.
    /// </summary>
    private bool GoBackHaokan()
    {
        if (_haokanMode == HaokanBrowseMode.SearchResults)
        {
            ShowHaokanCategories();
            _haokanSearchBox.Focus();
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.Lines)
        {
            // A non-empty search keyword means the lines were opened from search results, so that
            // list and its saved selection come back first; otherwise a local area wins over a
            // category, and with neither set the mode stays Lines but the key still counts as
            // handled.
            if (_haokanSearchKeyword.Length > 0)
            {
                _haokanMode = HaokanBrowseMode.SearchResults;
                SetHaokanItems(HaokanSearchItems(), false);
                RestoreListSelectionOnly(_haokanList, _haokanSearchSelection);
            }
            else if (_currentLiveArea != null)
            {
                ShowHaokanAreaChannels(_currentLiveArea);
            }
            else if (_currentLiveCategory != null)
            {
                ShowHaokanChannels(_currentLiveCategory);
            }
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.ReplayPrograms)
        {
            if (_currentLiveChannel != null)
            {
                ShowReplayDates(_currentLiveChannel);
            }
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.ReplayDates)
        {
            if (_currentLiveChannel != null)
            {
                // Going back from dates reloads the channel's lines asynchronously; the task is
                // discarded, so errors are left to ShowHaokanLinesAsync.
                _ = ShowHaokanLinesAsync(_currentLiveChannel);
            }
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.Channels)
        {
            // The parent of a channel list is chosen by which context is set: local area first,
            // then a non-blank radio category name, else the top categories.
            if (_currentLiveArea != null)
            {
                ShowHaokanLocalAreas();
            }
            else if (!string.IsNullOrWhiteSpace(_currentRadioCategoryName))
            {
                ShowRadioCategories();
            }
            else
            {
                ShowHaokanCategories();
            }
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.RadioCategories)
        {
            ShowHaokanCategories();
            return true;
        }
        if (_haokanMode == HaokanBrowseMode.LocalAreas)
        {
            ShowHaokanCategories();
            return true;
        }
        return false;
    }

    private void RestoreMainListSelection(int index)
    {
        if (_list.Items.Count == 0) return;
        // Clamps into the list's range, e.g. index 7 with 5 items gives 4 and -1 gives 0; the
        // assignment is skipped when that row is already selected.
        int restored = Math.Max(0, Math.Min(index, _list.Items.Count - 1));
        if (_list.SelectedIndex != restored) _list.SelectedIndex = restored;
        // Only on a results page reached through a valid catalog path with a saved viewport is the
        // scroll position restored, clamped to the last row.
        if (_mode == PageMode.Results
            && _hongguoResultViewportSaved
            && HHKanClient.IsVideoCatalogPath(_selectedVideoSearchSource, _videoCatalogPath))
        {
            _list.TopIndex = Math.Clamp(_hongguoResultTopIndex, 0, _list.Items.Count - 1);
        }
        _list.Focus();
    }

    private static void RestoreListSelectionOnly(ListBox list, int index)
    {
        // Same clamping as RestoreMainListSelection, but it neither scrolls nor moves focus, so it
        // can be used on lists that are not focused.
        if (list.Items.Count == 0) return;
        int restored = Math.Max(0, Math.Min(index, list.Items.Count - 1));
        if (list.SelectedIndex != restored) list.SelectedIndex = restored;
    }

    private void RestoreEpisodeListSelection(int index)
    {
        if (_mode == PageMode.Episodes)
        {
            // The stored index refers to the source's episode order and is mapped to the displayed
            // row before restoring; on any other page nothing happens.
            RestoreMainListSelection(EpisodeDisplayIndexFromSource(index));
        }
    }

    private void FillList(string label, IEnumerable<string> items, bool focusList = false)
    {
        _label.Text = label;
        // The viewport replaces the items under a key built from the current video page, so the
        // items are tied to the page the user is on.
        _videoViewport.Replace(_list, VideoFocusContext(), items.Cast<object>());
        if (focusList) _list.Focus();
    }

    private void Announce(string text)
    {
        SetStatus(text);
    }

    // Changes the visible line immediately and also speaks it for screen readers
    private void SetStatus(string text)
    {
        // Once the form is closing or disposed, status updates are dropped instead of touching
        // dead controls.
        if (_appClosing || IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // Both generations are captured before posting; the posted call runs only if no login
            // switch and no newer notification happened in between, so stale text from a
            // background thread cannot overwrite newer status.
            int account = Volatile.Read(ref _accountLoginGeneration);
            int ticket = _notificationGeneration;
            RunOnUi(() =>
            {
                if (account == Volatile.Read(ref _accountLoginGeneration)
                    && ticket == _notificationGeneration) SetStatus(text);
            });
            return;
        }

        _status.Text = text;
        // On the UI thread the text is shown and then passed to SpeakNotification, unlike
        // SetPassiveStatus, which only updates the label.
        SpeakNotification(text);
    }

    // Visual progress/status announcements are not foreground user announcements
    private void SetPassiveStatus(string text)
    {
        if (_appClosing || IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // Uses the same generation check as SetStatus, so a late progress message from an
            // earlier account or notification is discarded.
            int account = Volatile.Read(ref _accountLoginGeneration);
            int ticket = _notificationGeneration;
            RunOnUi(() =>
            {
                if (account == Volatile.Read(ref _accountLoginGeneration)
                    && ticket == _notificationGeneration) SetPassiveStatus(text);
            });
            return;
        }
        _status.Text = text;
    }

    private void RunOnUi(Action action)
    {
        // From another thread the action is queued with BeginInvoke and does not wait; on the UI
        // thread it runs inline. The two caught exceptions are the ones Control.BeginInvoke throws
        // once the handle is gone or not yet created, so late calls during shutdown are dropped.
        if (IsDisposed || Disposing)
        {
            return;
        }
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void InitializeFocusRetention()
    {
        // The five main tab pages are watched with themselves as their own scope, and the
        // navigation control is watched on its own; deactivating the window calls Invalidate on
        // the retention state.
        foreach (var page in new[] { _haozhuiTab, _haokanTab, _haotingTab, _toolsTab, _mineTab })
            _focusRetention.Watch(page, page);
        _focusRetention.Watch(_mainNavigation);
        Deactivate += (_, _) => _focusRetention.Invalidate();
    }

    /// <summary>
    /// Focus moves only if the page that started the async work is still the current main page, the
    /// retention still accepts the request revision, and the target can take focus, so a late
    /// completion does not pull focus away from where the user went.
    /// </summary>
    private void FocusSearchCompletion(long request, Control page, Control target)
    {
        if (ReferenceEquals(CurrentMainPage, page)
            && _focusRetention.CanApply(request, page)
            && target.CanFocus)
            target.Focus();
    }

    private string HaokanFocusContext()
    {
        // Builds a string key for the current Haokan list, e.g. a channel list for area X gives
        // "channels:X"; line and replay modes fall back to the mode name plus the channel name,
        // which may be empty.
        return _haokanMode switch
        {
            HaokanBrowseMode.Categories => "categories",
            HaokanBrowseMode.LocalAreas => "areas",
            HaokanBrowseMode.RadioCategories => "radio-categories",
            HaokanBrowseMode.SearchResults => "search:" + _haokanSearchKeyword,
            HaokanBrowseMode.Channels => "channels:" + (_currentLiveArea?.Name ?? _currentLiveCategory?.Name ?? _currentRadioCategoryName),
            _ => _haokanMode + ":" + _currentLiveChannel?.Name
        };
    }

    private string VideoFocusContext()
    {
        // Results keys include source, keyword and page, so page 2 of one search differs from page
        // 1; other modes use mode and detail URL, and the episode page also adds the source line
        // name.
        return _mode == PageMode.Results
            ? "results:" + _selectedVideoSearchSource + ":" + _lastVideoSearchKeyword + ":" + _videoSearchPage
            : _mode + ":" + _currentDetailUrl + (_mode == PageMode.Episodes ? ":" + _currentSource?.Name : "");
    }

    private static string HaokanFocusKey(object? value)
    {
        // Plain values key by their text, or empty for null; auto-play and replay entries use
        // fixed keys; other items take the first non-null of line playback key, channel, category,
        // local area, then the item's text.
        return value is not HaokanListItem item
            ? value?.ToString() ?? ""
            : item.IsAutoPlayEntry ? "auto-play" : item.IsReplayEntry ? "replay" : item.Line?.PlaybackKey.ToString()
                ?? item.Channel?.Name ?? item.Category?.Name ?? item.LocalArea?.Name ?? item.ToString();
    }

    private string VideoCatalogTitle => _selectedVideoSearchSource == "hongguo"
        ? "红果分类与榜单"
        : HHKanClient.VideoSearchSourceLabel(_selectedVideoSearchSource) + "推荐与分类";

    private void UpdateVideoCatalogButton()
    {
        // The label and the accessible name are kept identical; the button is shown only for
        // sources that report a catalog.
        _hongguoCatalogButton.Text = _hongguoCatalogButton.AccessibleName = VideoCatalogTitle;
        _hongguoCatalogButton.Visible = HHKanClient.HasVideoCatalog(_selectedVideoSearchSource);
    }

    // Do not gamble with a stale remote/proxy address recorded by an older build
    private static string SavedVideoHistoryMediaUrl(PlayHistoryItem item)
    {
        // If either the play URL or the detail URL belongs to the hongguo source, the saved media
        // URL is replaced by an empty string so playback must resolve it again; other sources keep
        // the stored URL.
        return HHKanClient.VideoSourceFromUrl(item.PlayUrl) == "hongguo"
            || HHKanClient.VideoSourceFromUrl(item.DetailUrl) == "hongguo"
            ? "" : item.MediaUrl;
    }

    private void RestoreHongguoSearchContext(VideoHistoryContext? context)
    {
        // Only sources with a catalog restore this context; the saved page is raised to at least 1
        // (0 becomes 1), and a catalog path that is not valid for the source is cleared to empty.
        if (context == null || !HHKanClient.HasVideoCatalog(context.SearchSource)) return;
        _selectedVideoSearchSource = context.SearchSource;
        // The old result scroll position belonged to another list, so it is marked unsaved.
        _hongguoResultViewportSaved = false;
        _lastVideoSearchKeyword = context.SearchKeyword ?? "";
        _videoSearchPage = Math.Max(1, context.SearchPage);
        _lastVideoSearchHasNext = context.SearchHasNext;
        _videoCatalogPath = HHKanClient.IsVideoCatalogPath(context.SearchSource, context.CatalogPath)
            ? context.CatalogPath : "";
    }

    private bool RestoreHongguoCatalogParent()
    {
        if (_mode != PageMode.Results
            || !HHKanClient.HasVideoCatalog(_selectedVideoSearchSource)
            || !HHKanClient.IsVideoCatalogPath(_selectedVideoSearchSource, _videoCatalogPath))
            return false;
        // The saved scroll offset belongs to the previously selected category, so it resets to the
        // top when returning from a different path.
        if (_hongguoCatalogSelection != _videoCatalogPath) _hongguoCatalogTopIndex = 0;
        _hongguoCatalogSelection = _videoCatalogPath;
        // Returns true at once while the catalog loads in a fire-and-forget task in restore mode,
        // which can reuse the cached entries.
        _ = ShowHongguoCategories(restore: true);
        return true;
    }

    // HHKan catalog; restoring a saved page does not imply refreshed remote entries
    private Task ShowHongguoCategories()
    {
        return ShowHongguoCategories(false);
    }

    private async Task ShowHongguoCategories(bool restore)
    {
        // Loading only happens for a catalog-capable source while the Haozhui tab is the current
        // main page.
        if (!HHKanClient.HasVideoCatalog(_selectedVideoSearchSource)
            || !ReferenceEquals(CurrentMainPage, _haozhuiTab))
            return;
        string catalogSource = _selectedVideoSearchSource;
        // Incrementing the request id makes any earlier search or catalog reply fail
        // AcceptsVideoSearchReply, and cancelling the previous resource search stops its network
        // work.
        int request = ++_videoSearchRequestId;
        CancelResourceSearch();
        // All search, detail and episode state is cleared and the mode is switched before the
        // await, and the list is not marked ready, so activations during the load are ignored.
        _hongguoCatalogReady = false;
        _videoCatalogPath = "";
        _results = new List<VideoResult>(); _sources = new List<SourceLine>();
        _currentSource = null; _currentEpisode = null; _currentDetailUrl = "";
        _lastVideoSearchKeyword = "";
        _videoSearchPage = 1;
        _lastVideoSearchHasNext = false;
        _selectedEpisodeIndex = _selectedSourceIndex = _selectedResultIndex = 0;
        _mode = PageMode.HongguoCatalog;
        long focusRequest = _focusRetention.Revision;
        // A restore reuses the cached entries only when they came from the same source and are
        // non-empty; otherwise they are fetched again.
        if (restore && _videoCatalogSource == catalogSource
            && _hongguoCatalogEntries.Count > 0)
        {
            PresentHongguoCategories(restore: true, focusRequest);
            return;
        }
        FillList(VideoCatalogTitle + "，正在加载", Array.Empty<string>());
        SetPassiveStatus("正在加载" + VideoCatalogTitle + "。");
        using CancellationTokenSource cancel = new();
        try
        {
            // Registering this token lets the next CancelResourceSearch call cancel this load; the
            // finally block clears the field only if it still holds this token, so a newer
            // search's token is never removed.
            _resourceSearchCancellation = cancel;
        var entries = await _client.VideoCategoriesAsync(catalogSource, cancel.Token);
        // A reply from a superseded request or a cancelled token is dropped before it can replace
        // entries or the list.
        if (!AcceptsVideoSearchReply(request, _haozhuiTab, cancel)) return;
        _hongguoCatalogEntries = entries;
        _videoCatalogSource = catalogSource;
        if (entries.Count == 0)
        {
            FillList(VideoCatalogTitle, Array.Empty<string>());
            Announce("当前暂无内容，可再次选择" + VideoCatalogTitle + "重试。");
            // With no entries, focus goes to the catalog button so the user can choose it again to
            // retry.
            FocusSearchCompletion(focusRequest, _haozhuiTab, _hongguoCatalogButton);
            return;
        }
        PresentHongguoCategories(restore: false, focusRequest);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Failures are reported only if this request is still current; cancellation above ends
            // silently.
            if (!AcceptsVideoSearchReply(request, _haozhuiTab, cancel)) return;
            FillList(VideoCatalogTitle, Array.Empty<string>());
            Announce(VideoCatalogTitle + "加载失败，请再次选择该入口重试。");
            FocusSearchCompletion(focusRequest, _haozhuiTab, _hongguoCatalogButton);
        }
        finally
        {
            if (ReferenceEquals(_resourceSearchCancellation, cancel)) _resourceSearchCancellation = null;
        }
    }

    private void PresentHongguoCategories(bool restore, long focusRequest)
    {
        FillList(VideoCatalogTitle, _hongguoCatalogEntries.Select(entry => entry.Title));
        // Reselects the previously opened category by path; FindIndex returns -1 when none
        // matches, which becomes row 0.
        int selected = _hongguoCatalogEntries.ToList().FindIndex(entry => entry.Path == _hongguoCatalogSelection);
        _list.SelectedIndex = Math.Max(0, selected);
        if (restore) _list.TopIndex = Math.Clamp(_hongguoCatalogTopIndex, 0, _list.Items.Count - 1);
        // Ready is set only after the list shows these entries, so OpenHongguoCategoryAsync maps
        // the row index to the right entry.
        _hongguoCatalogReady = true;
        FocusSearchCompletion(focusRequest, _haozhuiTab, _list);
    }

    private async Task OpenHongguoCategoryAsync(int index)
    {
        // Ignores activations while loading, on another page, or with an index outside the
        // entries.
        if (!_hongguoCatalogReady || _mode != PageMode.HongguoCatalog
            || !HHKanClient.HasVideoCatalog(_selectedVideoSearchSource)
            || index < 0 || index >= _hongguoCatalogEntries.Count) return;
        var category = _hongguoCatalogEntries[index];
        // Rejects entries cached for a different source than the one now selected, and paths that
        // source does not accept.
        if (_videoCatalogSource != _selectedVideoSearchSource
            || !HHKanClient.IsVideoCatalogPath(_selectedVideoSearchSource, category.Path)) return;
        // The path and scroll offset are saved so RestoreHongguoCatalogParent can return to this
        // row.
        _hongguoCatalogSelection = category.Path;
        _hongguoCatalogTopIndex = _list.TopIndex;
        _videoCatalogPath = category.Path;
        _videoSearchBox.Clear();
        // The category is loaded as page 1 of a search that uses the category title, with
        // _videoCatalogPath steering it to the catalog.
        await SearchVideoPageAsync(category.Title, 1, false);
    }

    private bool SameLocalWatchCheckpoint(PlayHistoryItem item)
    {
        var previous = _lastLocalWatchCheckpoint;
        // True only if every tracked field matches the last local watch checkpoint; no previous
        // checkpoint gives false.
        return previous != null && previous.DetailUrl == item.DetailUrl
            && previous.PlayUrl == item.PlayUrl
            && previous.SourceTitle == item.SourceTitle
            && previous.PositionMs == item.PositionMs && previous.DurationMs == item.DurationMs;
    }

    private Task SyncWatchProgressAsync()
    {
        // Skipped in smoke-test mode, while closing, or when signed out; the returned task is then
        // already complete.
        if (_smokeTestMode || _appClosing || _userSession == null) return Task.CompletedTask;
        var owner = _userSession;
        int generation = Volatile.Read(ref _accountLoginGeneration);
        var running = _watchProgressSyncTask;
        // A sync still running for the same user and login generation is returned as is, so
        // repeated calls share one pass instead of overlapping.
        if (running is { IsCompleted: false }
            && _watchProgressSyncOwner == owner.Username
            && _watchProgressSyncGeneration == generation)
            return _watchProgressSyncTask!;
        _watchProgressSyncOwner = owner.Username;
        _watchProgressSyncGeneration = generation;
        // Watch progress uses the same sync routine as listening, with the watch flag selecting
        // video data.
        return _watchProgressSyncTask = RunListenProgressSyncAsync(owner, generation, watch: true);
    }

    private bool SameLocalListenCheckpoint(PlayHistoryItem item)
    {
        var previous = _lastLocalListenCheckpoint;
        // Listening checkpoints compare only detail URL, position and duration, unlike watch
        // checkpoints, which also compare play URL and source title.
        return previous != null && previous.DetailUrl == item.DetailUrl
            && previous.PositionMs == item.PositionMs && previous.DurationMs == item.DurationMs;
    }

    private Task SyncListenProgressAsync()
    {
        if (_smokeTestMode || _appClosing || _userSession == null) return Task.CompletedTask;
        var owner = _userSession;
        int generation = Volatile.Read(ref _accountLoginGeneration);
        var running = _listenProgressSyncTask;
        if (running is { IsCompleted: false }
            && _listenProgressSyncOwner == owner.Username && _listenProgressSyncGeneration == generation)
            return _listenProgressSyncTask!;
        _listenProgressSyncOwner = owner.Username;
        _listenProgressSyncGeneration = generation;
        return _listenProgressSyncTask = RunListenProgressSyncAsync(owner, generation);
    }

    private async Task RunListenProgressSyncAsync(UserSession owner, int generation, bool watch = false)
    {
        // The data store is captured once so the off-thread calls use the same instance.
        var dataStore = _dataStore;
        // A pass stays valid only while the form is open and the same user is signed in under the
        // same login generation; it is checked after every await.
        bool IsListenProgressSessionCurrent() => !_appClosing && !IsDisposed &&
            generation == Volatile.Read(ref _accountLoginGeneration) && _userSession?.Username == owner.Username;
        try
        {
            var store = await Task.Run(() => dataStore.ListenProgress(owner.Username, watch));
            if (store == null || !IsListenProgressSessionCurrent()) return;

            // After a listen store reports migrated music videos, a watch sync is also started so
            // those entries are uploaded.
            if (!watch && store.MigratedMusicVideos) _ = SyncWatchProgressAsync();

            // A second generation-gated pass preserves a checkpoint written while the request was in flight
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                if (!IsListenProgressSessionCurrent()) return;
                // A null request means there is nothing to send, which ends the sync.
                var request = await Task.Run(store.Request);
                if (request == null || !IsListenProgressSessionCurrent()) return;

                var reply = await ExecuteAuthenticatedRequestAsync(
                    (session, token) => _apiClient.ReportListenProgressAsync(session, request, watch, token));
                if (reply == null || !IsListenProgressSessionCurrent()) return;
                // Operations queued after the request was built stay pending through the merge,
                // and a reply that stops being current is not written.
                bool changed = await Task.Run(() => store.AcceptIfCurrent(request, reply, IsListenProgressSessionCurrent));
                if (!IsListenProgressSessionCurrent()) return;
                var refresh = watch ? _refreshWatchProgressView : _refreshListenProgressView;
                if (changed && refresh != null)
                {
                    // Each refresh takes a new generation, and the result is applied only if no
                    // later refresh started and the view callback was not replaced during the
                    // off-thread presentation work.
                    int refreshGeneration = Interlocked.Increment(ref _progressViewRefreshGeneration);
                    var items = watch ? _watchProgressItems : _listenProgressItems;
                    var page = watch ? PlayHistoryCategory.Video : PlayHistoryCategory.Music;
                    int selection = watch ? _selectedWatchProgressIndex : _selectedListenProgressIndex;
                    var presentation = await Task.Run(() => LocalProgressPage.Present(store.List(), items, page, selection));
                    if (!IsListenProgressSessionCurrent()) return;
                    if (refreshGeneration == Volatile.Read(ref _progressViewRefreshGeneration)
                        && ReferenceEquals(refresh, watch ? _refreshWatchProgressView : _refreshListenProgressView))
                        refresh(presentation.Items, presentation.KeepSelection);
                }
                // Pending changes left after the merge trigger one more pass; the loop allows two
                // passes in total, so a burst of writes cannot keep it running.
                bool retry = await Task.Run(() => store.HasPending);
                if (!IsListenProgressSessionCurrent() || !retry) break;
            }
        }
        catch
        {
        }
    }

    // Local files share the same video and music players
    private LocalMediaLibrary LocalMedia => _localMediaLibrary ??= new LocalMediaLibrary(_dataStore.DataDir);
    /// <summary>
    /// A null playback source counts as non-local.
    /// </summary>
    private bool LocalPlayback => _playbackSource?.SourceId == "local";

    private void InitializeLocalMedia()
    {
        // Both browsers share one library; the flag chooses audio or video files, and each hands
        // its queue and chosen index to PlayLocalMediaAsync.
        _localVideoBrowser = new LocalMediaBrowser(LocalMedia, audio: false,
            (queue, index) => PlayLocalMediaAsync(queue, index, false));
        _localMusicBrowser = new LocalMediaBrowser(LocalMedia, audio: true,
            (queue, index) => PlayLocalMediaAsync(queue, index, true));
        // Each browser goes into the same parent as the list it replaces and is brought to the
        // front, so showing it covers the online list.
        _list.Parent!.Controls.Add(_localVideoBrowser);
        _localVideoBrowser.BringToFront();
        _musicList.Parent!.Controls.Add(_localMusicBrowser);
        _localMusicBrowser.BringToFront();
        UpdateLocalMediaSources();
    }

    private void UpdateLocalMediaSources()
    {
        if (_localVideoBrowser == null || _localMusicBrowser == null) return;
        // Music uses the local browser only when the personal playlist page is not showing.
        bool usesVideo = _selectedVideoSearchSource == "local";
        bool usesMusic = _selectedMusicSource == "local" && !IsPersonalPlaylistPage();
        // The activated flags detect a switch from an online source to local, so the browser
        // reloads once on switching rather than on every call.
        bool videoActivated = usesVideo && !_localVideoSelected;
        bool musicActivated = usesMusic && !_localMusicSelected;
        _localVideoSelected = usesVideo;
        _localMusicSelected = usesMusic;

        _localVideoBrowser.Visible = usesVideo;
        _list.Visible = !usesVideo;
        _label.Visible = !usesVideo;
        _videoSearchBox.Visible = !usesVideo;
        if (usesVideo) _hongguoCatalogButton.Visible = false;

        _localMusicBrowser.Visible = usesMusic;
        _musicList.Visible = !usesMusic;
        _musicSearchBox.Visible = !usesMusic;
        _musicSearchTypeCombo.Visible = !usesMusic;
        if (usesMusic) _musicDiscoveryPanel.Visible = false;
        // A local song has no quality choices, so the quality control shows a fixed label and is
        // disabled.
        if (_currentMusicSong?.Source == "local")
        {
            _musicPlaybackQuality.Text = "音质：本地原文件";
            _musicPlaybackQuality.AccessibleName = _musicPlaybackQuality.Text;
            _musicPlaybackQuality.Enabled = false;
        }
        if (videoActivated) _localVideoBrowser.ReloadAsync("", -1);
        if (musicActivated) _localMusicBrowser.ReloadAsync("", -1);
    }

    private async Task PlayLocalMediaAsync(IReadOnlyList<LocalMediaEntry> files, int index, bool audio, long position = 0)
    {
        // An out-of-range index does nothing; the list is copied so later changes by the caller do
        // not affect the queue being built.
        if (index < 0 || index >= files.Count) return;
        var snapshot = files.ToArray();
        var entry = snapshot[index];
        // The playback generation lets a slower validation of an earlier click be discarded once a
        // newer playback request has started.
        int generation = BeginPlaybackRequest();
        // File validation runs off the UI thread; its error message is announced only if this
        // request is still current.
        try { await Task.Run(() => LocalMedia.ValidateFile(entry.Path, audio)); }
        catch (Exception ex)
        {
            if (IsCurrentPlaybackRequest(generation) && !IsDisposed) Announce("本地文件无法播放：" + ex.Message);
            return;
        }
        if (!IsCurrentPlaybackRequest(generation) || IsDisposed) return;
        try
        {
        // The previous item's history is saved before the playback state is overwritten for the
        // local file.
        SaveCurrentPlayHistory();
        CancelAutoMusicAnalysis(true);
        _currentPlaybackHeaders = LiveRequestHeaders.Empty;
        _currentPlaybackIsLive = false;
        _currentPlaybackIsReplay = false;
        _currentPlaybackIsMusic = audio;
        _currentPlaybackIsMusicMv = false;
        _currentDetailUrl = audio ? "localmedia://music" : "localmedia://video";
        _currentVideoTitle = entry.Name;
        // The whole folder snapshot becomes the episode list, so the player can move to
        // neighbouring files with the same index.
        var episodes = snapshot.Select(x => new Episode(x.Name, x.Path, "local", false)).ToArray();
        var source = new SourceLine(audio ? "本地音乐" : "本地视频", episodes, "local", false);
        if (audio)
        {
            // For audio, every file becomes a playable song whose id and URL are its path, and the
            // queue state starts at the chosen index.
            var songs = snapshot.Select(x => new MusicSong
            {
                Source = "local",
                Id = x.Path,
                Url = x.Path, Name = x.Name, ResultType = "song", Playable = true
            }).ToArray();
            _currentMusicSong = songs[index];
            _musicPlaybackQueueState = new MusicPageState(songs, index, "local", "song", "", 1, songs.Length, null);
            _musicPlaybackQualityLabel = "本地原文件";
        }
        else
        {
            PrepareNonMusicPlayback();
            _sources = new List<SourceLine> { source };
            _currentSource = source;
            _selectedSourceIndex = 0;
            _selectedEpisodeIndex = index;
            _currentEpisode = episodes[index];
        }
        StartPlayback(episodes[index], entry.Path, "", source, index, position);
        if (audio) RefreshMusicControls();
        }
        catch (Exception)
        {
            // Any failure while setting up or starting playback is reported as one generic message
            // unless the form is closing.
            if (!IsDisposed && !_appClosing) Announce("本地文件无法播放，请检查文件和播放器组件。");
        }
    }

    private Task PlayLocalEpisodeAsync(SourceLine source, int index, long position = 0)
        => PlayLocalMediaAsync(source.Episodes.Select(e => new LocalMediaEntry(e.Url, e.Name, false, false)).ToArray(), index, false, position);

    private Task PlayLocalMusicAsync(MusicPageState page, int index, long position)
        => PlayLocalMediaAsync(page.Results.Select(s => new LocalMediaEntry(s.Url, s.Name, false, true)).ToArray(), index, true, position);

    private void StopOnlinePlaybackForMembershipRestriction()
    {
        // Only online playback is stopped; a local file keeps playing.
        if (!LocalPlayback) StopCurrentPlayback(true);
    }

    // Video usage is keyed by the visiting page URL plus the episode name
    private string VideoUsageResource(Episode episode) => _currentDetailUrl + "\n" + episode.Name;

    private bool EnsureUsageBeforePlayback(Episode episode, string mediaUrl, string error, SourceLine source, int episodeIndex, long startPositionMs, long durationMs, PlaybackSkipRule? skipRule, Exception? resolutionError)
    {
        // Live and replay count under haokan, music and MV under haoting, everything else under
        // haozhui.
        string module = _currentPlaybackIsLive || _currentPlaybackIsReplay
            ? "haokan"
            : _currentPlaybackIsMusic || _currentPlaybackIsMusicMv
                ? "haoting" : "haozhui";
        // Live usage is keyed by channel name, or by the title when no channel is set; replay uses
        // the episode URL, music the detail URL, and video the page plus episode key.
        string resource = _currentPlaybackIsLive
            ? "live://" + (_currentLiveChannel?.Name ?? _currentVideoTitle)
            : _currentPlaybackIsReplay ? episode.Url
            : module == "haoting" ? _currentDetailUrl
            : VideoUsageResource(episode);
        // When usage is already allowed the caller can play immediately.
        if (MediaUsage.Ready(_userSession, module, resource)) return true;

        // Playback, account and control versions and the session are captured with all playback
        // arguments, so the request can later tell whether the user has moved on; false means
        // playback is left to that request.
        int generation = _playbackRequestGeneration;
        int accountGeneration = _accountLoginGeneration;
        long control = _playbackControlVersion;
        var session = _userSession;
        RequestPlaybackUsage(episode, mediaUrl, error, source, episodeIndex, startPositionMs, durationMs,
            skipRule, resolutionError, module, resource, generation, accountGeneration, control, session);
        return false;
    }

    private static MusicSong? MusicMvHistorySong(PlayHistoryItem item)
    {
        const int prefixLength = 10;
        string source = PlayHistoryHelper.MusicMvDetail(item);
        // The provider sits between the fixed 10-character prefix and the next slash; the search
        // starts at the prefix end, or at the string end when shorter, where it finds nothing.
        int end = source.IndexOf('/', Math.Min(prefixLength, source.Length));
        // end must exceed 10 so the provider is non-empty and must not be the last character so an
        // id can follow; -1 also fails, e.g. ten prefix characters plus "abc/123" gives end 13 and
        // provider "abc".
        if (end <= prefixLength || end == source.Length - 1
            || string.IsNullOrWhiteSpace(item.PlayUrl)) return null;
        string provider = MusicClient.NormalizeMusicSource(source.Substring(prefixLength, end - prefixLength));
        if (!MusicClient.SupportsMusicMvSearchSource(provider)) return null;
        string id = PlayHistoryHelper.MusicIdentity(source);
        if (string.IsNullOrWhiteSpace(id)) return null;
        return new MusicSong
        {
            Source = provider, Id = id,
            Name = FirstNonEmpty(item.VideoTitle, item.EpisodeTitle, "MV"),
            ResultType = "mv", Url = item.PlayUrl.Trim(), Playable = true
        };
    }
}
