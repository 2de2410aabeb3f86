/*
 * Drives the live TV and radio browse list of the main form and starts live playback from it. Each
 * Show method sets `_haokanMode`, the heading and the list rows, and
 * `ActivateHaokanSelectionAsync` dispatches on that mode to move deeper or to play. Async loads
 * snapshot counters such as `_haokanSearchRequestId`, `_radioLoadRevision`,
 * `_accountLoginGeneration` and the playback request generation, and drop their result if any of
 * them changed across an await. Clearing the account bumps the login generation, blocks playback
 * and discards the catalog. Playback runs from selection to `StartLivePlaybackAsync` (membership
 * check) to `StartLivePlaybackLineAsync`, which resolves a working line and sets the playback
 * state.
 */
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Builds the rows of a line list lazily. A TV channel with two lines and a replay id yields
    /// 播放, 线路1, 线路2, 剧目回看. A radio channel with no lines yields only the placeholder row. Line
    /// numbers count from 1 while the list index counts from 0.
    /// </summary>
    private static IEnumerable<HaokanListItem> CurrentCatalogLineItems(LiveChannel channel)
    {
        if (!channel.IsRadio && channel.Lines.Count > 0)
        {
            yield return new HaokanListItem("播放", IsAutoPlayEntry: true);
        }
        for (int i = 0; i < channel.Lines.Count; i++)
        {
            yield return new HaokanListItem("线路" + (i + 1), Line: channel.Lines[i]);
        }
        if (!channel.IsRadio && TvReplayHelper.ReplayChannelId(channel.LiveChannelId, channel.Name).Length > 0)
        {
            yield return new HaokanListItem("剧目回看", Channel: channel, IsReplayEntry: true);
        }
        if (channel.Lines.Count == 0)
        {
            yield return new HaokanListItem("当前配置中已没有该频道的线路。");
        }
    }

    /// <summary>
    /// Shows placeholder rows under the top-level heading without moving focus. The mode is reset
    /// to Categories, so the list is treated as the top level.
    /// </summary>
    private void ShowHaokanLoadingRows()
    {
        _haokanMode = HaokanBrowseMode.Categories;
        _haokanHeading.Text = "好看列表";
        SetHaokanItems(TvTabPresentation.LoadingItems(), focusList: false);
    }

    private void ShowHaokanCategories()
    {
        // Bumping the search id makes any pending replay-program fetch that captured the old id
        // drop its result.
        _haokanSearchRequestId++;
        _haokanSearchKeyword = "";
        // With no catalog, a load starts unless one is already running or the app is closing. In
        // both of those cases the loading rows are shown instead.
        if (_liveCatalog is null)
        {
            if (!_loadingHaokan && !_appClosing)
            {
                LoadHaokanTabAsync();
            }
            else
            {
                ShowHaokanLoadingRows();
            }
            return;
        }
        _haokanMode = HaokanBrowseMode.Categories;
        // Clears every drill-down selection, so no channel, area, replay date or radio category
        // from an earlier visit survives at the top level.
        _currentLiveCategory = null;
        _currentLiveArea = null;
        _currentLiveChannel = null;
        _currentReplayDate = null;
        _currentReplayPrograms = new List<TvReplayProgram>();
        _currentRadioCategoryName = "";
        _haokanHeading.Text = "好看列表";
        // A catalog with no channels is shown as configuration progress instead of an empty
        // category list.
        if (_liveCatalog.AllChannels.Count == 0)
        {
            ShowLiveConfigurationProgress(_liveConfigurationProgress);
            return;
        }
        SetHaokanItems(TvTabPresentation.CategoryItems(_liveCatalog), focusList: false);
    }

    /// <summary>
    /// Bumping the request id marks any running catalog load as stale. The fields are cleared
    /// before `Cancel`, so callbacks that run during cancellation already see no active load.
    /// Exceptions from `Cancel`, such as a source that was already disposed, are swallowed.
    /// </summary>
    private void CancelLiveCatalogLoad()
    {
        _liveCatalogLoadRequestId++;
        _loadingHaokan = false;
        var cancellation = _liveCatalogLoadCts;
        _liveCatalogLoadCts = null;
        _liveCatalogLoadTask = null;
        if (cancellation is not null)
        {
            try
            {
                cancellation.Cancel();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Drops the catalog and all search state. Search results are replaced with loading rows
    /// because they point into the discarded catalog. Clearing the search box touches a control, so
    /// this must run on the UI thread.
    /// </summary>
    private void InvalidateLiveCatalog()
    {
        _haokanSearchRequestId++;
        _haokanSearchKeyword = "";
        _haokanSearchBox.Clear();
        if (_haokanMode == HaokanBrowseMode.SearchResults)
        {
            ShowHaokanLoadingRows();
        }
        CancelLiveCatalogLoad();
        _savedLiveCatalogTask = null;
        _liveCatalog = null;
        _onlineTvClient.ClearCache(generationInvalidated: false);
    }

    /// <summary>
    /// Acts only on the edge from allowed to denied. When the denial is confirmed, or playback is
    /// not paused, playback stops. When the denial is unconfirmed and playback is paused, the
    /// previous allowed state is kept, so the next check looks at the edge again. For example:
    /// previously allowed, now denied, unconfirmed and paused, so `transientDenied` stays true and
    /// nothing stops yet.
    /// </summary>
    private void CheckPlaybackAccess()
    {
        if (LocalPlayback)
        {
            return;
        }
        bool allowed = PlaybackAccess.Permits(_userSession);
        bool transientDenied = false;
        if (_playbackAccessWasAllowed && !allowed)
        {
            bool confirmedDenied = PlaybackAccess.ConfirmedDenied(
                _userSession?.Token ?? "",
                Environment.TickCount64);
            if (confirmedDenied || !_paused)
            {
                // Captured before `StopCurrentPlayback`, so the choice of message reflects whether
                // something was playing before the stop.
                bool wasPlaying = IsPlayingActiveInternal();
                if (confirmedDenied)
                {
                    _onlineTvClient.ClearCache(generationInvalidated: true);
                }
                _accountPlaybackBlocked = true;
                StopCurrentPlayback(true);
                CancelAutoMusicAnalysis(true);
                if (confirmedDenied)
                {
                    Announce("播放权限已失效，请检查登录和会员状态。");
                }
                else if (wasPlaying)
                {
                    ShowTransientInformation("连接暂时中断，播放已停止，可重新播放。");
                }
            }
            else
            {
                transientDenied = true;
            }
        }
        _playbackAccessWasAllowed = allowed || transientDenied;
        if (allowed)
        {
            // Each check that finds access allowed also starts a background catalog refresh.
            RefreshLiveCatalogInBackgroundAsync();
        }
    }

    /// <summary>
    /// Signs the account out. The generation bump, taking the session and clearing the VOD cache
    /// happen together under `_vodResolveCacheLock`, so code that holds the same lock never sees a
    /// new generation with the old session.
    /// </summary>
    private void ClearUserSessionAndInvalidateLiveCatalog()
    {
        UserSession? account;
        lock (_vodResolveCacheLock)
        {
            Interlocked.Increment(ref _accountLoginGeneration);
            account = _userSession;
            _userSession = null;
            _vodResolveCache.Clear();
        }
        StopNotificationSpeech();
        MediaUsage.ResetPlayback();
        _dataStore.ClearSession();
        _dataStore.ClearAutomaticDiagnosticMarker();
        _automaticDiagnosticUploadFailures = 0;
        _automaticDiagnosticUploadNextAttemptAtMs = 0;
        if (account is not null)
        {
            // Revokes access using the token of the session captured under the lock, not whatever
            // `_userSession` holds now.
            PlaybackAccess.Revoke(account.Token);
        }
        ClockAccountChanged();
        _refreshSearchHistoryView?.Invoke();
        _onlineTvClient.ClearCache(generationInvalidated: true);
        _accountPlaybackBlocked = true;
        AdvancePlaybackRequestGeneration();
        // The generation is snapshotted after the bump, so the queued UI reset below runs only if
        // no new login has happened by the time it executes.
        int clearedGeneration = _accountLoginGeneration;
        RunOnUi(() =>
        {
            if (_userSession is null && clearedGeneration == _accountLoginGeneration)
            {
                RefreshMusicComboControls();
                RefreshVideoSourceCombo();
                ClearPersonalPlaylistBrowse();
                _focusRetention.Clear();
                _videoViewport.Clear();
                _musicViewport.Clear();
                _tvViewport.Clear();
                _mineViewport.Clear();
                StopCurrentPlayback(true);
                CancelAutoMusicAnalysis(true);
            }
        });
        // Off the UI thread the client cache is cleared at once, while the catalog invalidation is
        // marshalled, because it clears the search box and changes list rows.
        if (InvokeRequired)
        {
            _onlineTvClient.ClearCache(generationInvalidated: false);
            RunOnUi(InvalidateLiveCatalog);
            return;
        }
        InvalidateLiveCatalog();
    }

    /// <summary>
    /// Does nothing until a catalog exists. `_currentLiveCategory` becomes the first local-root
    /// category, or null if there is none, and `ShowHaokanAreaChannels` keeps it.
    /// </summary>
    private void ShowHaokanLocalAreas()
    {
        if (_liveCatalog is null)
        {
            return;
        }
        _haokanMode = HaokanBrowseMode.LocalAreas;
        _currentLiveCategory = _liveCatalog.Categories.FirstOrDefault(c => c.IsLocalRoot);
        _currentLiveArea = null;
        _currentLiveChannel = null;
        _haokanHeading.Text = "地方台";
        SetHaokanItems(_liveCatalog.LocalAreas.Select(area =>
            new HaokanListItem(area.DisplayText, LocalArea: area)), focusList: false);
    }

    /// <summary>
    /// The radio root category has no catalog channels of its own, so it redirects to the radio
    /// category list.
    /// </summary>
    private void ShowHaokanChannels(LiveCategory category)
    {
        if (category.IsRadioRoot)
        {
            ShowRadioCategories();
            return;
        }
        _haokanMode = HaokanBrowseMode.Channels;
        _currentLiveCategory = category;
        _currentLiveArea = null;
        _currentLiveChannel = null;
        _haokanHeading.Text = category.Name;
        SetHaokanItems(category.Channels.Select(channel =>
            new HaokanListItem(channel.DisplayText, Channel: channel)), focusList: false);
    }

    /// <summary>
    /// Leaves `_currentLiveCategory` untouched. For area channels opened from the local areas list,
    /// the playback source label therefore takes the local root's name before the area name.
    /// </summary>
    private void ShowHaokanAreaChannels(LiveLocalArea area)
    {
        _haokanMode = HaokanBrowseMode.Channels;
        _currentLiveArea = area;
        _currentLiveChannel = null;
        _haokanHeading.Text = area.Name;
        SetHaokanItems(area.Channels.Select(channel =>
            new HaokanListItem(channel.DisplayText, Channel: channel)), focusList: false);
    }

    /// <summary>
    /// Each row shows the category name and, on a second line, its station count, for example
    /// "name" then "12 个电台".
    /// </summary>
    private void ShowRadioCategories()
    {
        _haokanMode = HaokanBrowseMode.RadioCategories;
        _currentLiveArea = null;
        _currentLiveChannel = null;
        _currentRadioCategoryName = "";
        _haokanHeading.Text = "广播电台";
        SetHaokanItems(RadioStationCatalog.DisplayCategories().Select(category =>
        {
            int count = RadioStationCatalog.CountForCategory(category);
            return new HaokanListItem(
                category + Environment.NewLine + count + " 个电台",
                RadioCategory: category);
        }), focusList: false);
    }

    /// <summary>
    /// Loads a radio category's stations on a worker thread. A newer request, an account change, a
    /// replaced item list, a different main page, disposal or closing makes the result stale. The
    /// same condition is passed as a stop callback, so the catalog can stop early, and it is
    /// checked again after the await. This is `async void`, so every exception is caught here, and
    /// the failure is announced only when the request is still current.
    /// </summary>
    private async void ShowRadioStations(string categoryName)
    {
        long request = ++_radioLoadRevision;
        int owner = Volatile.Read(ref _accountLoginGeneration);
        var origin = _haokanItems;
        try
        {
            LiveCategory loaded = await Task.Run(() =>
            {
                var stations = RadioStationCatalog.StationsForCategory(
                    categoryName,
                    () => request != _radioLoadRevision
                        || owner != Volatile.Read(ref _accountLoginGeneration)
                        || !ReferenceEquals(origin, _haokanItems)
                        || !ReferenceEquals(CurrentMainPage, _haokanTab)
                        || IsDisposed
                        || _appClosing);
                // The category subtitle repeats the station count, for example "8 个电台" for eight
                // stations.
                return new LiveCategory(
                    categoryName,
                    stations.Count + " 个电台",
                    stations.Select(RadioStationCatalog.Channel).ToList(),
                    false,
                    false);
            });
            if (request != _radioLoadRevision
                || owner != Volatile.Read(ref _accountLoginGeneration)
                || !ReferenceEquals(origin, _haokanItems)
                || !ReferenceEquals(CurrentMainPage, _haokanTab)
                || IsDisposed
                || _appClosing)
            {
                return;
            }
            _currentLiveCategory = loaded;
            _currentLiveArea = null;
            _currentLiveChannel = null;
            _currentRadioCategoryName = categoryName;
            _haokanMode = HaokanBrowseMode.Channels;
            _haokanHeading.Text = categoryName;
            SetHaokanItems(loaded.Channels.Select(channel =>
                new HaokanListItem(channel.DisplayText, Channel: channel)), focusList: false);
        }
        catch (Exception)
        {
            if (request != _radioLoadRevision || owner != Volatile.Read(ref _accountLoginGeneration)
                || !ReferenceEquals(origin, _haokanItems) || !ReferenceEquals(CurrentMainPage, _haokanTab) || IsDisposed || _appClosing)
            {
                return;
            }
            Announce("广播目录读取失败，请重试。");
        }
    }

    /// <summary>
    /// Shows placeholder rows at once, with the replay entry first when the channel has a replay
    /// id, then fetches the lines. Starting a new call cancels the previous line load. The token
    /// source is disposed when the method ends. In `finally` the field is cleared only if it still
    /// points at this request, because a newer call may have replaced it.
    /// </summary>
    private async Task ShowHaokanLinesAsync(LiveChannel channel)
    {
        CancelHaokanLineLoad();
        _haokanMode = HaokanBrowseMode.Lines;
        _currentLiveChannel = channel;
        _haokanHeading.Text = "选择线路";
        bool hasReplay = !channel.IsRadio && TvReplayHelper.ReplayChannelId(channel.LiveChannelId, channel.Name).Length > 0;
        var loadingItems = new List<HaokanListItem>();
        if (hasReplay)
        {
            loadingItems.Add(new HaokanListItem("剧目回看", Channel: channel, IsReplayEntry: true));
        }
        loadingItems.Add(new HaokanListItem("正在获取 " + channel.Name + " 直播线路"));
        SetHaokanItems(loadingItems, focusList: false);
        using var request = new CancellationTokenSource();
        _haokanLineLoadCts = request;
        int loginGeneration = Volatile.Read(ref _accountLoginGeneration);
        _haokanLineLoadLoginGeneration = loginGeneration;
        try
        {
            // Radio channels already carry their lines, so only TV channels are fetched from the
            // online client.
            IReadOnlyList<LiveLine> lines = channel.IsRadio
                ? channel.Lines
                : await _onlineTvClient.FetchLinesForChannelAsync(
                    channel,
                    request.Token,
                    resolvedLines =>
                    {
                        // The progress callback ignores resolved lines once this request is
                        // cancelled, the login changed or another channel is shown. A failure
                        // while updating marks the management cache as not cached instead of
                        // failing the fetch.
                        if (request.IsCancellationRequested
                            || loginGeneration != Volatile.Read(ref _accountLoginGeneration)
                            || !ReferenceEquals(_currentLiveChannel, channel))
                        {
                            return;
                        }
                        try
                        {
                            UpdateLiveManagementForCurrentChannel(resolvedLines, resolved: true);
                        }
                        catch
                        {
                            _liveManagementCached = false;
                        }
                    });
            ApplyHaokanLines(channel, lines, true);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!CurrentChannelStillMatches(channel))
            {
                return;
            }
            // After a failure the line state is emptied and the index set to -1, so nothing later
            // plays a line from the previous channel.
            _currentLiveLines = new List<LiveLine>();
            _currentLiveLineIndex = -1;
            var fallback = hasReplay
                ? new[]
                {
                    new HaokanListItem("剧目回看", Channel: channel, IsReplayEntry: true),
                    new HaokanListItem(channel.Name + " 暂时没有可用直播线路。")
                }
                : new[] { new HaokanListItem(channel.Name + " 暂时没有可用直播线路。") };
            SetHaokanItems(fallback, focusList: true);
            Announce("直播线路获取失败：" + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_haokanLineLoadCts, request))
            {
                _haokanLineLoadCts = null;
            }
        }
    }

    /// <summary>
    /// Replay dates come from `TvReplayClient.CreateReplayDates`. Programs from a date chosen
    /// earlier are cleared.
    /// </summary>
    private void ShowReplayDates(LiveChannel channel)
    {
        _haokanMode = HaokanBrowseMode.ReplayDates;
        _currentLiveChannel = channel;
        _currentReplayDates = TvReplayClient.CreateReplayDates().ToList();
        _currentReplayPrograms = new List<TvReplayProgram>();
        _haokanHeading.Text = "剧目回看";
        SetHaokanItems(_currentReplayDates.Select(date =>
            new HaokanListItem(TvReplayHelper.ReplayDateLabel(date), ReplayDate: date)), focusList: false);
    }

    private async Task ShowReplayProgramsAsync(LiveChannel channel, DateTime date)
    {
        // The search id, mode, channel and date are all snapshotted. Leaving the view, opening
        // another date or returning to the categories makes the fetched programs be dropped, on
        // success and on failure alike.
        int searchRequest = _haokanSearchRequestId;
        _haokanMode = HaokanBrowseMode.ReplayPrograms;
        _currentLiveChannel = channel;
        _currentReplayDate = date;
        _currentReplayPrograms = new List<TvReplayProgram>();
        _haokanHeading.Text = "剧目回看";
        SetHaokanItems(new[] { new HaokanListItem("正在获取回看节目") }, focusList: false);
        try
        {
            var programs = await _tvReplayClient.FetchReplayProgramsAsync(channel, date);
            if (_appClosing
                || searchRequest != _haokanSearchRequestId
                || _haokanMode != HaokanBrowseMode.ReplayPrograms
                || !ReferenceEquals(_currentLiveChannel, channel)
                || _currentReplayDate != date)
            {
                return;
            }
            _currentReplayPrograms = programs.ToList();
            // An empty result gets one placeholder row and a spoken notice, instead of an empty
            // list.
            var items = _currentReplayPrograms.Count == 0
                ? new[] { new HaokanListItem("暂无可播放回看节目") }
                : _currentReplayPrograms.Select(program => new HaokanListItem(program.DisplayText, ReplayProgram: program));
            SetHaokanItems(items, focusList: false);
            if (_currentReplayPrograms.Count == 0)
            {
                Announce("暂无可播放回看节目。");
            }
        }
        catch (Exception ex)
        {
            if (_appClosing
                || searchRequest != _haokanSearchRequestId
                || _haokanMode != HaokanBrowseMode.ReplayPrograms
                || !ReferenceEquals(_currentLiveChannel, channel)
                || _currentReplayDate != date)
            {
                return;
            }
            SetHaokanItems(new[] { new HaokanListItem("暂时没有可用的回看节目") }, focusList: false);
            Announce("回看节目读取失败：" + ex.Message);
        }
    }

    private async Task ActivateHaokanSelectionAsync()
    {
        // With no selection but at least one row, the first row is used. For example,
        // SelectedIndex -1 with 3 rows gives index 0, and an empty list leaves -1 and returns.
        int index = _haokanList.SelectedIndex < 0 && _haokanItems.Count > 0 ? 0 : _haokanList.SelectedIndex;
        if (index < 0 || index >= _haokanItems.Count)
        {
            return;
        }
        HaokanListItem item = _haokanItems[index];
        // Dispatches on the current mode together with the row's payload. Placeholder rows carry
        // no payload, so activating one does nothing.
        if (_haokanMode == HaokanBrowseMode.Categories && item.Category is not null)
        {
            if (item.Category.IsLocalRoot)
            {
                ShowHaokanLocalAreas();
            }
            else
            {
                ShowHaokanChannels(item.Category);
            }
        }
        else if (_haokanMode == HaokanBrowseMode.RadioCategories && !string.IsNullOrWhiteSpace(item.RadioCategory))
        {
            ShowRadioStations(item.RadioCategory!);
        }
        else if (_haokanMode == HaokanBrowseMode.LocalAreas && item.LocalArea is not null)
        {
            ShowHaokanAreaChannels(item.LocalArea);
        }
        else if ((_haokanMode == HaokanBrowseMode.Channels || _haokanMode == HaokanBrowseMode.SearchResults)
                 && item.Channel is not null)
        {
            if (_haokanMode == HaokanBrowseMode.SearchResults)
            {
                // Records which search row was chosen before moving into the channel.
                _haokanSearchSelection = index;
            }
            if (item.Channel.IsRadio)
            {
                await StartRadioPlaybackAsync(item.Channel);
            }
            else
            {
                await ShowHaokanLinesAsync(item.Channel);
            }
        }
        else if (_haokanMode == HaokanBrowseMode.Lines && item.IsAutoPlayEntry)
        {
            // Auto-play takes the first line in `RankLines` order and starts it with `smart:
            // true`. Radio channels or an empty ranking start nothing.
            if (_currentLiveChannel?.IsRadio == false)
            {
                var orderedLine = _onlineTvClient.RankLines(_currentLiveChannel.Lines).FirstOrDefault();
                if (orderedLine is not null)
                {
                    await StartLivePlaybackAsync(orderedLine, smart: true);
                }
            }
        }
        else if (_haokanMode == HaokanBrowseMode.Lines && item.IsReplayEntry && item.Channel is not null)
        {
            ShowReplayDates(item.Channel);
        }
        else if (_haokanMode == HaokanBrowseMode.Lines && item.Line is not null)
        {
            await StartLivePlaybackAsync(item.Line);
        }
        else if (_haokanMode == HaokanBrowseMode.ReplayDates
                 && item.ReplayDate is not null
                 && _currentLiveChannel is not null)
        {
            await ShowReplayProgramsAsync(_currentLiveChannel, item.ReplayDate.Value);
        }
        else if (_haokanMode == HaokanBrowseMode.ReplayPrograms && item.ReplayProgram is not null)
        {
            await PlayReplayProgramAsync(item.ReplayProgram);
        }
    }

    /// <summary>
    /// Bumping the search id drops pending replay-program results. Radio always starts with its
    /// first line, and a channel without lines is only announced.
    /// </summary>
    private async Task StartRadioPlaybackAsync(LiveChannel channel)
    {
        CancelHaokanLineLoad();
        _haokanSearchRequestId++;
        _currentLiveChannel = channel;
        _currentLiveLines = channel.Lines.ToList();
        _currentLiveLineIndex = -1;
        if (_currentLiveLines.Count == 0)
        {
            Announce("该广播电台暂时没有可用线路。");
            return;
        }
        await StartLivePlaybackAsync(_currentLiveLines[0]);
    }

    private bool CurrentRadioPlayback => _currentPlaybackIsLive && _currentPlaybackIsRadio;

    /// <summary>
    /// Begins a playback request and snapshots the channel and control version. After the
    /// membership check, any newer request, control change or channel change silently abandons this
    /// one. `_liveSelectionPendingGeneration` marks the selection as pending and is cleared in
    /// `finally` only if no newer selection has replaced it.
    /// </summary>
    private async Task StartLivePlaybackAsync(LiveLine line, bool smart = false)
    {
        CancelHaokanLineLoad();
        int requestGeneration = BeginPlaybackRequest();
        // Assumes a channel is selected. Every caller shown sets `_currentLiveChannel` before
        // calling.
        LiveChannel expectedChannel = _currentLiveChannel!;
        long control = _playbackControlVersion;
        _liveSelectionPendingGeneration = requestGeneration;
        try
        {
            bool eligible = await EnsureVipForPlaybackOrDownloadAsync(this);
            if (!IsCurrentPlaybackRequest(requestGeneration)
                || control != _playbackControlVersion
                || !ReferenceEquals(expectedChannel, _currentLiveChannel))
            {
                return;
            }
            if (!eligible)
            {
                return;
            }
            _liveAutomaticSelection = smart;
            int index = FindCurrentLiveLineIndex(line);
            await StartLivePlaybackLineAsync(line, index, automatic: false);
        }
        finally
        {
            if (_liveSelectionPendingGeneration == requestGeneration)
            {
                _liveSelectionPendingGeneration = 0;
            }
        }
    }

    /// <summary>
    /// Resolves a playable URL for the line, possibly moving on to other lines, then sets all
    /// playback state and starts the player. A manual start resets the auto-switch round and trims
    /// the bad-line cache, while an automatic switch only bumps the auto-switch generation.
    /// </summary>
    private async Task StartLivePlaybackLineAsync(LiveLine line, int lineIndex, bool automatic)
    {
        if (_currentLiveChannel is null)
        {
            return;
        }
        _liveAutoSwitchPending = false;
        if (!automatic)
        {
            ResetLiveAutoSwitchRound();
            TrimLiveLineBadCache();
        }
        else
        {
            _liveAutoSwitchGeneration++;
        }
        // A second request generation is begun here, so a switch started while resolving replaces
        // this one and is checked for after every await.
        int resolveGeneration = BeginPlaybackRequest();
        LiveChannel expectedChannel = _currentLiveChannel;
        string playbackUrl = "";
        long control = _playbackControlVersion;
        string owner = _userSession?.Username ?? "";
        string network = OnlineTvClient.QualityNetwork();
        int accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        string qualityKey = "";
        LiveLineQuality.Attempt? qualityAttempt = null;
        // The pending flag stays set while lines are resolved. In `finally` it is cleared only by
        // the request that is still current.
        _liveAutoSwitchPending = true;
        try
        {
            using (MediaUsage.Use(await MediaUsage.BeginAsync(_apiClient, _userSession, "play", "haokan", "live://" + expectedChannel.Name)))
            {
                var scope = new PlaybackResolveScope
                {
                    form = this, resolveGeneration = resolveGeneration, accountGeneration = accountGeneration, control = control,
                    expectedChannel = expectedChannel, owner = owner, network = network
                };
                var resolved = await LiveLineResolver.ResolveAsync(
                    line,
                    async candidate =>
                    {
                        // The quality key and attempt are copied from the scope after each
                        // candidate, so they describe the last candidate the resolver tried.
                        var resolution = await scope.ResolveAsync(candidate);
                        qualityKey = scope.qualityKey;
                        qualityAttempt = scope.attempt;
                        return resolution;
                    },
                    scope.IsCurrent,
                    error => error is OperationCanceledException
                             || (error is HaoZhuiApiClient.ApiException apiError
                                 && (apiError.Code == 401 || apiError.Code == 403 || apiError.IsAccountRestriction)),
                    scope.MarkFailed,
                    scope.NextLine);
                bool resolvedOwnerCurrent = IsCurrentPlaybackRequest(resolveGeneration)
                    && control == _playbackControlVersion
                    && ReferenceEquals(expectedChannel, _currentLiveChannel);
                if (!resolvedOwnerCurrent)
                {
                    return;
                }
                // A null result means no line resolved. The user is told, and a catalog refresh is
                // started.
                if (resolved is null)
                {
                    Announce("当前频道的线路均暂不可用，请稍后重试或手动选择线路。");
                    RefreshLiveCatalogInBackgroundAsync();
                    return;
                }
                line = resolved.Value.Line;
                playbackUrl = resolved.Value.PlaybackUrl;
                lineIndex = FindCurrentLiveLineIndex(line);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (IsCurrentPlaybackRequest(resolveGeneration)
                && control == _playbackControlVersion
                && ReferenceEquals(expectedChannel, _currentLiveChannel))
            {
                Announce(ex.Message);
            }
            return;
        }
        finally
        {
            if (IsCurrentPlaybackRequest(resolveGeneration))
            {
                _liveAutoSwitchPending = false;
            }
        }
        // Checked again after the usage scope is disposed. A stale request or an empty URL ends
        // here without changing any playback state.
        if (!(IsCurrentPlaybackRequest(resolveGeneration)
            && control == _playbackControlVersion
            && ReferenceEquals(expectedChannel, _currentLiveChannel))
            || playbackUrl.Length == 0)
        {
            return;
        }
        // Radio playback fills `_currentLiveLines` first. For TV it may still be empty, so the
        // channel's lines are copied in to make the line index meaningful.
        if (_currentLiveLines.Count == 0 && _currentLiveChannel.Lines.Count > 0)
        {
            _currentLiveLines = _currentLiveChannel.Lines.ToList();
        }
        _currentLiveLineIndex = lineIndex >= 0 ? lineIndex : FindCurrentLiveLineIndex(line);
        LiveRequestHeaders oldHeaders = _currentPlaybackHeaders;
        // Headers come from the line, with the given user agent passed as a fallback.
        _currentPlaybackHeaders = line.Headers.WithFallbackUserAgent("Dalvik/2.1.0 (Linux; U; Android 10)");
        _currentPlaybackIsLive = true;
        _currentPlaybackIsRadio = expectedChannel.IsRadio;
        _radioPlaybackChannel = expectedChannel.IsRadio ? expectedChannel : null;
        _currentPlaybackIsReplay = false;
        PrepareNonMusicPlayback();

        // The shown line number is 1-based, and an unknown index shows as 1. For example, index 2
        // on channel "A" with no label and source "S" gives "A 线路3 S".
        int selectedLine = _currentLiveLineIndex >= 0 ? _currentLiveLineIndex + 1 : 1;
        string name = string.IsNullOrWhiteSpace(line.Label) ? line.SourceName : line.Label;
        string episodeName = _currentLiveChannel.Name + " 线路" + selectedLine
                             + (string.IsNullOrWhiteSpace(name) ? "" : " " + name);
        var episode = new Episode(episodeName, playbackUrl, "", false);
        // The source is named after the category, then the area, then the fixed TV live label.
        var source = new SourceLine(_currentLiveCategory?.Name ?? _currentLiveArea?.Name ?? "电视直播", new[] { episode }, "", false);
        _currentVideoTitle = episodeName;
        _currentDetailUrl = _currentLiveChannel.PageUrl;
        _currentSource = source;
        _playbackSource = source;
        _currentEpisode = episode;
        _selectedEpisodeIndex = 0;
        _playbackEpisodeIndex = 0;
        _liveQualityLine = line;
        _liveQualityAttempt = qualityAttempt;
        _liveQualityFailureRecorded = false;
        _liveQualityOwner = owner;
        _liveQualityNetwork = network;
        _liveQualityKey = qualityKey;
        // `_currentPlaybackIsLive` was set just above, so this rests on the player being active
        // with the same URL (ordinal compare) and equal headers. In that case only the watchers
        // restart and the player keeps running.
        bool sameActivePlayback = _currentPlaybackIsLive
            && IsPlayingActiveInternal()
            && playbackUrl.Equals(_currentPlaybackMediaUrl, StringComparison.Ordinal)
            && oldHeaders == _currentPlaybackHeaders;
        if (sameActivePlayback)
        {
            StartPlaybackProgressWatch();
            StartLiveFrameWatch(_playerProcess);
            ShowPlaybackRecoveryInformation("已切换到线路" + selectedLine + "，播放继续。");
            return;
        }
        if (automatic)
        {
            ShowPlaybackRecoveryInformation("正在自动切换到线路" + selectedLine + "。");
        }
        // Any other case starts the single-episode source from position 0.
        StartPlayback(episode, playbackUrl, "", source, 0);
    }
}
