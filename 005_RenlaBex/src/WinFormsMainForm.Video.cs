namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Refills the 好追 source combo in the account's source order and selects the current
    /// source. ChangeVideoSourceFromCombo ignores what happens under _updatingVideoSourceCombo and
    /// maps the index back through the order kept in the combo's Tag.
    /// </summary>
    private void RefreshVideoSourceCombo()
    {
        var wasUpdating = _updatingVideoSourceCombo;
        _updatingVideoSourceCombo = true;
        try
        {
            var sources = OrderedVideoSources();
            // Items are rebuilt only when the order changed, so a screen reader keeps its place.
            if (_videoSourceCombo.Tag is not string[] shown || !shown.SequenceEqual(sources, StringComparer.Ordinal))
            {
                _videoSourceCombo.BeginUpdate();
                _videoSourceCombo.Items.Clear();
                foreach (var source in sources) _videoSourceCombo.Items.Add(HHKanClient.VideoSearchSourceLabel(source));
                _videoSourceCombo.EndUpdate();
                _videoSourceCombo.Tag = sources;
            }
            var index = Array.IndexOf(sources, _selectedVideoSearchSource);
            if (_videoSourceCombo.SelectedIndex != index) _videoSourceCombo.SelectedIndex = index;
        }
        finally
        {
            _updatingVideoSourceCombo = wasUpdating;
        }
    }

    /// <summary>
    /// The video sources in the account's chosen order, followed by any source the order does
    /// not name, 本地视频 last.
    /// </summary>
    private string[] OrderedVideoSources() =>
        SourceOrder.Merge([.. HHKanClient.SearchSourceValues, "local"], SourceOrderStoreForAccount().List("video"));

    /// <summary>
    /// The source order store of the account now signed in (guest when none); a new account gets
    /// its own store, which takes over the orders kept in the settings once per data folder.
    /// </summary>
    private SourceOrderStore SourceOrderStoreForAccount()
    {
        var owner = ClockAccount;
        if (_sourceOrderStore is not { } store || store.Owner != owner)
            _sourceOrderStore = store = new SourceOrderStore(_dataStore.DataDir, owner, _settings);
        return store;
    }

    private void SaveVideoSettings()
    {
        _settings = _settings with { VideoSearchSource = _selectedVideoSearchSource };
        _dataStore.SaveSettings(_settings);
    }

    /// <summary>
    /// The first update of a whole-site search replaces the previous view: lines, episodes and
    /// paging belonged to the old results. Focus moves to the results once, unless the user moved
    /// it since the search began.
    /// </summary>
    private void ClearVideoResultsForKeyword(string keyword, long focusRequest)
    {
        _sources = new List<SourceLine>();
        _currentSource = null;
        _currentEpisode = null;
        _currentDetailUrl = "";
        _selectedResultIndex = 0;
        _selectedSourceIndex = 0;
        _lastVideoSearchKeyword = keyword;
        _videoSearchPage = 1;
        _lastVideoSearchHasNext = false;
        if (_results.Count > 0) FocusSearchCompletion(focusRequest, _haozhuiTab, _list);
    }

    /// <summary>
    /// A whole-site search is current while no newer search took its id or its cancellation, and
    /// the page still shows search results.
    /// </summary>
    private bool IsCurrentResourceSearch(int requestId, CancellationTokenSource cancellation) =>
        requestId == _videoSearchRequestId
        && ReferenceEquals(_resourceSearchCancellation, cancellation)
        && !cancellation.IsCancellationRequested
        && _mode == PageMode.Results
        && !_appClosing
        && !IsDisposed;

    /// <summary>
    /// A catalogue reply applies while no newer search or catalogue load took the request id, its
    /// load was not cancelled and the page it was asked for is still showing.
    /// </summary>
    private bool AcceptsVideoSearchReply(int request, Control page, CancellationTokenSource cancellation) =>
        request == _videoSearchRequestId
        && !cancellation.IsCancellationRequested
        && ReferenceEquals(CurrentMainPage, page)
        && !_appClosing
        && !IsDisposed
        && !Disposing;

    /// <summary>
    /// Empties the video search box and leaves history browsing; focusBox also puts focus there.
    /// </summary>
    private void ResetSearchInput(bool focusBox)
    {
        SetVideoSearchBoxTextFromHistory("");
        ResetVideoSearchHistoryBrowse();
        if (focusBox) _videoSearchBox.Focus();
    }

    /// <summary>
    /// Exchanges the account's pending search history changes with the server and takes its
    /// lists. A sync asked for while one runs is queued and runs after it. changedScope names the
    /// history list ("" for all) the caller just changed here: its view is redrawn even when the
    /// server's reply changes nothing.
    /// </summary>
    private async Task SyncSearchHistoryAsync(string? changedScope = null)
    {
        if (_searchHistorySyncBusy)
        {
            _searchHistorySyncQueued = true;
            return;
        }
        _searchHistorySyncBusy = true;
        var redraw = changedScope is not null;
        try
        {
            // A few rounds at most: each one sends at most 100 changes.
            for (var round = 0; round < 8 && !_appClosing; round++)
            {
                _searchHistorySyncQueued = false;
                var owner = ClockAccount;
                var generation = Volatile.Read(ref _accountLoginGeneration);
                var store = _dataStore.SearchRecords(owner);
                bool Current() => !_appClosing && owner == ClockAccount && generation == Volatile.Read(ref _accountLoginGeneration);
                var request = store.Request();
                var reply = await ExecuteAuthenticatedRequestAsync((session, cancellation) =>
                    _apiClient.SyncSearchHistoryAsync(session, request, cancellation));
                if (reply is null || !Current()) return;
                redraw |= store.Accept(request, reply, Current);
                if (!store.HasPending && !_searchHistorySyncQueued) break;
            }
        }
        catch (Exception)
        {
            // The changes stay pending in the store and go with the next sync.
        }
        finally
        {
            _searchHistorySyncBusy = false;
            if (redraw && !_appClosing) _refreshSearchHistoryView?.Invoke();
        }
    }

    /// <summary>
    /// Exchanges the account's pending source order changes with the server and takes its orders,
    /// then refreshes the source combos. A sync asked for while one runs is queued.
    /// </summary>
    private async Task SyncSourceOrderAsync()
    {
        if (_sourceOrderSyncBusy)
        {
            _sourceOrderSyncQueued = true;
            return;
        }
        _sourceOrderSyncBusy = true;
        try
        {
            for (var round = 0; round < 8 && !_appClosing; round++)
            {
                _sourceOrderSyncQueued = false;
                var generation = Volatile.Read(ref _accountLoginGeneration);
                var store = SourceOrderStoreForAccount();
                bool Current() => !_appClosing && store.Owner == ClockAccount && generation == Volatile.Read(ref _accountLoginGeneration);
                var request = store.Request();
                var reply = await ExecuteAuthenticatedRequestAsync((session, cancellation) =>
                    _apiClient.SyncSourceOrderAsync(session, request, cancellation));
                if (reply is null || !Current()) return;
                if (store.Accept(request, reply, Current))
                {
                    RefreshVideoSourceCombo();
                    RefreshMusicComboControls();
                }
                if (!store.HasPending && !_sourceOrderSyncQueued) break;
            }
        }
        catch (Exception)
        {
            // The order stays pending in the store and goes with the next sync.
        }
        finally
        {
            _sourceOrderSyncBusy = false;
        }
    }

}
