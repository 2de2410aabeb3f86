/*
 * Builds the modal about dialog and manages the live channel catalog shown on the `_haokanTab`
 * page. Every catalog load goes through `EnsureLiveCatalogLoadedAsync`, which shares one in-flight
 * task through `_liveCatalogLoadTask` and starts `LoadLiveCatalogCoreAsync`. Results and progress
 * land in `_liveCatalog` and `_liveConfigurationProgress`, and `RefreshVisibleLiveCatalog` redraws
 * whichever browse mode is active. Before awaiting, each async path captures a request id and
 * `_accountLoginGeneration`. It drops its result if either has changed, the app is closing, or the
 * page or mode has moved on. `LoadHaokanTabAsync` sets `_liveCatalogActivated`; until then every
 * catalog load returns an already-cancelled task.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private void ShowAboutDialog()
    {
        // The `using` disposes the dialog and its child controls once `ShowDialog` returns at the
        // end of the method.
        using var dialog = new CommandKeyForm
        {
            Text = "关于本软件",
            Width = 420,
            Height = 570,
            MinimumSize = new System.Drawing.Size(340, 300),
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font,
            AutoScroll = true,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var panel = new System.Windows.Forms.TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            Padding = new System.Windows.Forms.Padding(16),
            TabStop = false
        };
        panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        var title = new System.Windows.Forms.Label { AutoSize = true, Dock = System.Windows.Forms.DockStyle.Fill, Text = "乐看电脑版", TabStop = false };
        // The beta suffix, with its number and build id, is appended only when `ReleaseChannel` is
        // exactly "beta"; any other channel shows just version and version code.
        var version = new System.Windows.Forms.Label
        {
            AutoSize = true,
            Dock = System.Windows.Forms.DockStyle.Fill,
            Text = "乐看版本号：" + AppInfo.Version + "/" + AppInfo.VersionCode
                + (AppInfo.ReleaseChannel == "beta"
                    ? " Beta" + AppInfo.BetaNumber + "（" + AppInfo.BetaBuildId + "）" : ""),
            TabStop = false
        };
        var update = new System.Windows.Forms.Button { Text = "检查更新" };
        var betaUpdate = new System.Windows.Forms.Button { Text = "新版尝鲜", Visible = false };
        var website = new System.Windows.Forms.Button { Text = "点击进入乐看官网", AccessibleName = "点击进入乐看官网" };
        var agreement = new System.Windows.Forms.Button { Text = "用户协议" };
        var close = new System.Windows.Forms.Button { Text = "关闭" };
        var tabIndex = 0;
        // This loop gives the five buttons tab indices 0 to 4 in array order and copies each Text
        // into AccessibleName. The support panel then needs a slot, so website, agreement and
        // close are renumbered below to make room at index 2.
        foreach (var button in new[] { update, betaUpdate, website, agreement, close })
        {
            button.TabIndex = tabIndex++;
            button.AccessibleName = button.Text;
            button.AutoSize = true;
            button.Dock = System.Windows.Forms.DockStyle.Fill;
            button.MinimumSize = new System.Drawing.Size(0, 36);
            button.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            button.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        }
        website.Click += (_, _) =>
        {
            try
            {
                // `UseShellExecute` must be true so the address is opened by the system's default
                // handler instead of being started as an executable file.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("http://tvsite.example/")
                    {
                        UseShellExecute = true
                    });
            }
            catch (System.Exception exception)
            {
                // The warning is owned by the about dialog so it stays above it, and the exception
                // text is appended to the message.
                ThemedMessageBox.Show(
                    dialog,
                    "无法打开乐看官网：" + exception.Message,
                    "乐看官网",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }
            // Focus returns to the website button whether the launch succeeded or failed.
            website.Focus();
        };
        update.Click += async (_, _) =>
            await CheckUpdateAsync(true, dialog);
        agreement.Click += (_, _) =>
        {
            // The agreement is read at click time, so a null value makes the click do nothing
            // rather than open an empty page.
            var current = CustomerSupportDirectory().CurrentAgreement;
            if (current == null)
            {
                return;
            }

            // The detail page is themed before it opens and is shown modally over the about
            // dialog. It is disposed when closed, and focus then goes back to the agreement
            // button.
            using var detail = CustomerSupportPages.Create(
                current.Title,
                current.Content,
                "agreement",
                CustomerSupportPanel,
                false);
            ApplyTheme(detail);
            detail.ShowDialog(dialog);
            agreement.Focus();
        };
        // Closing the dialog ends the `ShowDialog` call below, which releases the `using` scope.
        close.Click += (_, _) => dialog.Close();
        panel.Controls.Add(title);
        panel.Controls.Add(version);
        // Rows in the one-column table follow the order of `Controls.Add`, so update and
        // betaUpdate sit above the support panel and the other three buttons below it.
        foreach (var button in new[] { update, betaUpdate })
        {
            panel.Controls.Add(button);
        }
        var support = CustomerSupportPanel(dialog, "about");
        // Tab index 2 places the support panel after betaUpdate (1) and before website (3),
        // matching its row position.
        support.TabIndex = 2;
        panel.Controls.Add(support);
        website.TabIndex = 3;
        agreement.TabIndex = 4;
        close.TabIndex = 5;
        panel.Controls.Add(website);
        panel.Controls.Add(agreement);
        panel.Controls.Add(close);
        // The callback keeps the agreement button visible only while the directory has a current
        // agreement, so the click handler's null check is a fallback.
        CustomerSupportDirectory().Observe(dialog, () =>
            agreement.Visible = CustomerSupportDirectory().CurrentAgreement != null);
        // betaUpdate starts hidden; whether it is ever shown is decided by `AttachBetaUpdates`.
        AttachBetaUpdates(dialog, betaUpdate);
        dialog.Controls.Add(panel);
        // Escape is routed to `CloseDialogOnEscape` through the form's command-key hook.
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        ApplyTheme(dialog);
        // Initial focus goes to the update button once the dialog is actually on screen; setting
        // it earlier would have no visible window to focus.
        dialog.Shown += (_, _) => update.Focus();
        dialog.ShowDialog(this);
    }

    private void ShowLiveConfigurationProgress(LiveConfigurationProgress progress)
    {
        // The progress is stored even when it is not drawn, so `RefreshVisibleLiveCatalog` can
        // replay the latest state after the user returns to the categories view.
        _liveConfigurationProgress = progress;
        if (!ReferenceEquals(CurrentMainPage, _haokanTab) || _haokanMode != HaokanBrowseMode.Categories)
        {
            return;
        }
        _haokanHeading.Text = "好看列表";
        // If `_liveCatalog` is null, the comparison is false and progress rows are shown. A
        // catalog with at least one channel keeps its list instead of being overwritten by
        // progress rows.
        if (_liveCatalog?.AllChannels.Count > 0)
        {
            return;
        }
        SetHaokanItems(
            TvTabPresentation.ConfigurationItems(
                _liveCatalog,
                progress,
                OnlineTvClient.CanReadSavedDirectory(_userSession)),
            true);
    }

    private async Task RestoreSavedLiveCatalogForDisplayAsync()
    {
        // The login generation and load request id are captured before awaiting, so a login change
        // or a newer catalog load started meanwhile makes the restored copy obsolete.
        var loginGeneration = Volatile.Read(ref _accountLoginGeneration);
        var request = _liveCatalogLoadRequestId;
        try
        {
            // `??=` caches the restore task, so repeated visits await the same read instead of
            // reading again. An authentication failure in `LoadLiveCatalogCoreAsync` clears this
            // cache.
            var saved = await (_savedLiveCatalogTask ??=
                _onlineTvClient.RestoreSavedCatalogAsync(CancellationToken.None));
            // The saved catalog is adopted only as a placeholder: nothing newer may have been
            // loaded, no new load may have started, and the session must still allow reading the
            // saved directory.
            if (!_appClosing
                && request == _liveCatalogLoadRequestId
                && loginGeneration == Volatile.Read(ref _accountLoginGeneration)
                && OnlineTvClient.CanReadSavedDirectory(_userSession)
                && _liveCatalog == null
                && saved != null)
            {
                _liveCatalog = saved;
                RefreshVisibleLiveCatalog();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Network authorization owns the visible outcome. Keep the last
            // usable saved catalog rather than turning an offline restart into
            // an unnecessary session error.
        }
    }

    private IReadOnlyList<HaokanListItem> HaokanSearchItems()
    {
        // TV matches come first, then radio matches, and the heading shows their combined count.
        var channels = _haokanTvSearchResults.Concat(_haokanRadioSearchResults).ToList();
        _haokanHeading.Text =
            "电视台和广播搜索：" + _haokanSearchKeyword + "，" + channels.Count + " 个频道";
        if (channels.Count == 0)
        {
            // An empty result becomes a single message row with no channel, so the list never
            // appears blank.
            return
            [
                new(
                    "没有找到匹配的电视台或广播电台，请换个名称搜索。",
                    null,
                    null,
                    null)
            ];
        }
        // Radio rows get a radio-station suffix on their name, while TV rows use the channel's
        // DisplayText.
        return channels.Select(channel => new HaokanListItem(
            channel.IsRadio ? channel.Name + "（广播电台）" : channel.DisplayText,
            null,
            null,
            channel)).ToList();
    }

    /// <summary>
    /// Re-runs only the TV match against the current catalog, off the UI thread. Radio results from
    /// the original search are kept, and the result is discarded if the search, login, catalog
    /// instance, page or mode changed while matching.
    /// </summary>
    private async Task RefreshHaokanSearchCatalogAsync()
    {
        if (_liveCatalog is not { } catalog)
        {
            return;
        }
        var request = _haokanSearchRequestId;
        var login = Volatile.Read(ref _accountLoginGeneration);
        var keyword = _haokanSearchKeyword;
        var matched = await Task.Run(() =>
            TvTabPresentation.SearchChannels(catalog, keyword));
        if (_appClosing
            || IsDisposed
            || request != _haokanSearchRequestId
            || login != Volatile.Read(ref _accountLoginGeneration)
            || !ReferenceEquals(catalog, _liveCatalog)
            || !ReferenceEquals(CurrentMainPage, _haokanTab)
            || _haokanMode != HaokanBrowseMode.SearchResults)
        {
            return;
        }
        _haokanTvSearchResults = matched;
        SetHaokanItems(HaokanSearchItems(), false);
    }
    private async Task SearchHaokanFromInlineBoxAsync()
    {
        if (!ReferenceEquals(CurrentMainPage, _haokanTab) || _appClosing)
        {
            return;
        }
        // A blank box leaves search and returns to the category list with focus kept in the box.
        var keyword = _haokanSearchBox.Text.Trim();
        if (keyword.Length == 0)
        {
            ShowHaokanCategories();
            _haokanSearchBox.Focus();
            return;
        }
        // A keyword that still has characters but reduces to an empty key under `SearchKey` is
        // rejected with an announcement rather than searched.
        if (TvTabPresentation.SearchKey(keyword).Length == 0)
        {
            Announce("请输入电视台或广播电台名称。");
            _haokanSearchBox.Focus();
            return;
        }
        _dataStore.ChangeSearchRecord("live", "add", keyword);
        // Incrementing the id makes every earlier search fail its `IsCurrentTvSearch` check, so
        // late results from it are ignored.
        var request = ++_haokanSearchRequestId;
        var loginGeneration = Volatile.Read(ref _accountLoginGeneration);
        _haokanSearchKeyword = keyword;
        // Selection, area, category and radio-category state are reset so the results page does
        // not inherit positions from the previous view.
        _haokanSearchSelection = 0;
        _lastHaokanIndex = 0;
        _haokanRadioSearchResults = [];
        _haokanTvSearchResults = [];
        _haokanMode = HaokanBrowseMode.SearchResults;
        _currentLiveCategory = null;
        _currentLiveArea = null;
        _currentRadioCategoryName = "";
        _haokanHeading.Text = "电视台和广播搜索";
        SetHaokanItems(
            [
                new(
                    "正在搜索电视台和广播电台",
                    null,
                    null,
                    null)
            ],
            false);
        // The focus revision is captured before any awaiting and passed to every
        // `FocusSearchCompletion` call for this search.
        var focusRequest = _focusRetention.Revision;
        try
        {
            // A radio failure does not stop the search. Its message is kept and announced after
            // the TV results have been shown.
            var radioError = "";
            LiveChannel[] radio = [];
            try
            {
                radio = await Task.Run(() => _onlineTvClient.LoadRadioList(keyword));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                radioError = "广播目录读取失败，请重试。";
            }
            if (!IsCurrentTvSearch(request, loginGeneration))
            {
                return;
            }
            _haokanRadioSearchResults = radio;
            // This snapshot lets the second match below be skipped when loading the catalog
            // returns the same instance.
            var initialCatalog = _liveCatalog;
            if (initialCatalog != null)
            {
                var matched = await Task.Run(() =>
                    TvTabPresentation.SearchChannels(initialCatalog, keyword));
                if (!IsCurrentTvSearch(request, loginGeneration))
                {
                    return;
                }
                _haokanTvSearchResults = matched;
            }
            // Interim results are shown as soon as there is something to search; focus moves to
            // the list early only when radio stations were found.
            if (radio.Length > 0 || _liveCatalog != null)
            {
                SetHaokanItems(HaokanSearchItems(), false);
                if (radio.Length > 0)
                {
                    FocusSearchCompletion(focusRequest, _haokanTab, _haokanList);
                }
            }
            try
            {
                // This call returns a cancelled task when the catalog was never activated. If the
                // search is still current, that cancellation falls through and the results
                // gathered so far are shown.
                await EnsureLiveCatalogLoadedAsync();
            }
            catch (OperationCanceledException)
            {
                if (!IsCurrentTvSearch(request, loginGeneration))
                {
                    return;
                }
            }
            catch (Exception)
            {
                if (!IsCurrentTvSearch(request, loginGeneration))
                {
                    return;
                }
                // The failure message replaces the list only when there are no radio results and
                // no catalog; otherwise the search carries on with what it has.
                if (radio.Length == 0 && _liveCatalog == null)
                {
                    SetHaokanItems(
                        [
                            new(
                                "没有找到匹配的广播电台；电视直播配置暂不可用，请稍后重试。",
                                null,
                                null,
                                null)
                        ],
                        false);
                    FocusSearchCompletion(focusRequest, _haokanTab, _haokanSearchBox);
                    return;
                }
            }
            if (!IsCurrentTvSearch(request, loginGeneration))
            {
                return;
            }
            var loadedCatalog = _liveCatalog;
            // The TV match is repeated only for a catalog that arrived during the load, not for
            // the one already matched.
            if (loadedCatalog != null && !ReferenceEquals(loadedCatalog, initialCatalog))
            {
                var matched = await Task.Run(() =>
                    TvTabPresentation.SearchChannels(loadedCatalog, keyword));
                if (!IsCurrentTvSearch(request, loginGeneration))
                {
                    return;
                }
                _haokanTvSearchResults = matched;
            }
            SetHaokanItems(HaokanSearchItems(), false);
            if (radioError.Length > 0)
            {
                Announce(radioError);
            }
            // Focus goes to the list when at least one row carries a channel, and otherwise back
            // to the search box for another try.
            FocusSearchCompletion(
                focusRequest,
                _haokanTab,
                _haokanItems.Any(item => item.Channel != null)
                    ? _haokanList
                    : _haokanSearchBox);
            // The no-match announcement is skipped when a radio error was just announced, so the
            // user does not hear two messages.
            if (!_haokanItems.Any(item => item.Channel != null)
                && radioError.Length == 0)
            {
                Announce("没有找到匹配的电视台或广播电台。");
            }
        }
        catch (OperationCanceledException)
        {
            // A newer search retains responsibility for this visible request.
        }
        catch (Exception exception)
        {
            // An unexpected failure in a search that is still current replaces the list with a
            // failure row and announces the exception text.
            if (!IsCurrentTvSearch(request, loginGeneration))
            {
                return;
            }
            SetHaokanItems([
                new(
                "广播目录读取失败，请重试。",
                null,
                null,
                null)
            ], false);
            FocusSearchCompletion(focusRequest, _haokanTab, _haokanSearchBox);
            Announce("频道搜索失败：" + exception.Message);
        }
    }

    private async Task LoadHaokanTabAsync()
    {
        // Activation comes first because `EnsureLiveCatalogLoadedAsync` refuses to load until this
        // flag is set.
        _liveCatalogActivated = true;
        // A search started while the saved copy is being restored changes this id, and that search
        // then keeps control of the page.
        var searchRequest = _haokanSearchRequestId;
        if (_liveCatalog == null)
        {
            // Show the previous directory immediately, then let the normal
            // background authorised refresh replace it once network work settles.
            await RestoreSavedLiveCatalogForDisplayAsync();
        }
        if (_appClosing
            || !ReferenceEquals(CurrentMainPage, _haokanTab)
            || searchRequest != _haokanSearchRequestId)
        {
            return;
        }
        if (_liveCatalog != null)
        {
            // A catalog loaded before the first visit (mode still Menu) opens at the categories.
            if (_haokanMode == HaokanBrowseMode.Menu) ShowHaokanCategories(); else RefreshVisibleLiveCatalog();
            // The shown catalog may be stale, so a forced refresh is started without awaiting it;
            // `force` skips only the refresh-due check.
            RefreshLiveCatalogInBackgroundAsync(true);
            return;
        }
        // With no catalog at all, loading rows are shown while the first authorised load runs.
        ShowHaokanLoadingRows();
        try
        {
            await EnsureLiveCatalogLoadedAsync();
            if (_appClosing
                || !ReferenceEquals(CurrentMainPage, _haokanTab)
                || _haokanMode != HaokanBrowseMode.Categories)
            {
                return;
            }
            ShowHaokanCategories();
        }
        catch (OperationCanceledException)
        {
            // The newer request retains responsibility for the visible page.
        }
        catch (Exception)
        {
            if (_appClosing
                || !ReferenceEquals(CurrentMainPage, _haokanTab)
                || _haokanMode != HaokanBrowseMode.Categories)
            {
                return;
            }
            // A load can fail after its `available` callback has already set a usable catalog;
            // that list is kept rather than replaced by failure progress.
            if (_liveCatalog?.AllChannels.Count > 0)
            {
                RefreshVisibleLiveCatalog();
                return;
            }
            ShowLiveConfigurationProgress(LiveConfigurationProgress.Failure);
        }
    }
    private Task<LiveCatalog?> EnsureLiveCatalogLoadedAsync(bool forceRefresh = false)
    {
        if (!_liveCatalogActivated)
        {
            // An already-cancelled task means callers that never activated the tab see an
            // `OperationCanceledException` instead of starting network work.
            return Task.FromCanceled<LiveCatalog?>(new CancellationToken(true));
        }
        if (_liveCatalog != null && !forceRefresh)
        {
            return Task.FromResult<LiveCatalog?>(_liveCatalog);
        }
        // A load that is already running is shared, even when `forceRefresh` is requested.
        if (_liveCatalogLoadTask != null)
        {
            return _liveCatalogLoadTask;
        }

        _loadingHaokan = true;
        ShowLiveConfigurationProgress(new LiveConfigurationProgress(
            0,
            "正在读取直播配置，请稍候……",
            false,
            false));
        // The new request id makes progress, partial-catalog updates and saved restores from older
        // requests discard their results.
        var requestId = ++_liveCatalogLoadRequestId;
        var loadCts = new CancellationTokenSource();
        // Because of `RunContinuationsAsynchronously`, callers awaiting this task resume later
        // rather than inline inside `LoadLiveCatalogCoreAsync` when it completes the source.
        var completion = new TaskCompletionSource<LiveCatalog?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _liveCatalogLoadCts = loadCts;
        _liveCatalogLoadTask = completion.Task;
        // The core task is not awaited; every outcome reaches callers through `completion`.
        _ = LoadLiveCatalogCoreAsync(requestId, loadCts, completion);
        return completion.Task;
    }

    private async Task LoadLiveCatalogCoreAsync(
        int requestId,
        CancellationTokenSource loadCts,
        TaskCompletionSource<LiveCatalog?> completion)
    {
        var loginGeneration = Volatile.Read(ref _accountLoginGeneration);
        try
        {
            // Both callbacks are marshalled to the UI thread, and each re-checks request id,
            // closing, cancellation and login before touching the page. Partial catalogs are
            // applied only when the session permits playback or reading the saved directory.
            var catalog = await ExecuteAuthenticatedRequestAsync(
                (session, cancellation) => _onlineTvClient.LoadCatalogAsync(
                    cancellation,
                    available => RunOnUi(() =>
                    {
                        if (requestId != _liveCatalogLoadRequestId
                            || _appClosing
                            || loadCts.IsCancellationRequested
                            || loginGeneration != Volatile.Read(
                                ref _accountLoginGeneration)
                            || (!PlaybackAccess.Permits(_userSession)
                                && !OnlineTvClient.CanReadSavedDirectory(_userSession)))
                        {
                            return;
                        }
                        _liveCatalog = available;
                        RefreshVisibleLiveCatalog();
                    }),
                    progress => RunOnUi(() =>
                    {
                        if (requestId != _liveCatalogLoadRequestId
                            || _appClosing
                            || loadCts.IsCancellationRequested
                            || loginGeneration != Volatile.Read(
                                ref _accountLoginGeneration))
                        {
                            return;
                        }
                        ShowLiveConfigurationProgress(progress);
                    }))!,
                loadCts.Token);

            // A null catalog is treated as cancellation, so callers see it the same way as an
            // aborted load.
            if (catalog is null)
            {
                throw new OperationCanceledException(loadCts.Token);
            }
            loadCts.Token.ThrowIfCancellationRequested();
            // A load superseded by a newer request or a login change completes as cancelled and
            // leaves `_liveCatalog` alone.
            if (requestId != _liveCatalogLoadRequestId
                || _appClosing
                || loginGeneration != Volatile.Read(ref _accountLoginGeneration))
            {
                completion.TrySetCanceled();
                return;
            }
            _liveCatalog = catalog;
            RefreshVisibleLiveCatalog();
            completion.TrySetResult(catalog);
        }
        catch (OperationCanceledException)
        {
            completion.TrySetCanceled(loadCts.Token);
        }
        catch (Exception exception)
        {
            // Only API errors with code 401 or 403 count as authentication failures.
            var authenticationFailure = exception is HaoZhuiApiClient.ApiException
            {
                Code: 401 or 403
            };
            if (authenticationFailure
                && requestId == _liveCatalogLoadRequestId
                && loginGeneration == Volatile.Read(ref _accountLoginGeneration))
            {
                // On an authentication failure in the current request, the shown catalog and the
                // cached saved-catalog task are both cleared, so the next restore reads again
                // instead of reusing the cache.
                _liveCatalog = null;
                _savedLiveCatalogTask = null;
                if (ReferenceEquals(CurrentMainPage, _haokanTab))
                {
                    SetHaokanItems(
                        [
                            new(
                                "请检查登录和会员状态，恢复后将自动准备直播配置。",
                                null,
                                null,
                                null)
                        ],
                        false);
                }
            }
            // Superseded logout remains authority neutral: it must not place
            // stale diagnostics in the replacement account's upload queue.
            if (requestId == _liveCatalogLoadRequestId
                && loginGeneration == Volatile.Read(ref _accountLoginGeneration))
            {
                LogDiagnostic(
                    "online_tv_private_catalog_failed",
                    HaoZhuiApiClient.LiveDirectoryFailureDetail(exception));
            }
            completion.TrySetException(exception);
        }
        finally
        {
            // The shared fields are cleared only if this load still owns them, and the token
            // source is disposed in every case.
            if (ReferenceEquals(_liveCatalogLoadCts, loadCts))
            {
                _liveCatalogLoadCts = null;
                _liveCatalogLoadTask = null;
                _loadingHaokan = false;
            }
            loadCts.Dispose();
        }
    }

    private async Task RefreshLiveCatalogInBackgroundAsync(bool force = false)
    {
        // Startup polling may be snoozed for a modal invitation just before
        // LiveList appears. A visible LiveList request still supersedes that
        // throttle; it must never become permanently waiting for unrelated
        // dialogs or the periodic refresh clock.
        if (!_liveCatalogActivated
            || _appClosing
            || _loadingHaokan
            || (!force && !_onlineTvClient.CatalogRefreshDue)
            || !PlaybackAccess.Permits(_userSession))
        {
            return;
        }
        try
        {
            // With `forceRefresh` true a new load is started even though a catalog is already
            // shown.
            await EnsureLiveCatalogLoadedAsync(true);
        }
        catch
        {
            // Keep the visible catalog when a background refresh fails.
        }
    }
    private void RefreshVisibleLiveCatalog()
    {
        if (_liveCatalog is null)
        {
            return;
        }

        // The selected category is rebound by Name to the new catalog; if it no longer exists, a
        // copy with no channels is used so the view shows an empty list rather than stale
        // channels. This is skipped while a radio category is selected.
        if (_currentLiveCategory is not null && _currentRadioCategoryName.Length == 0)
        {
            _currentLiveCategory = _liveCatalog.Categories.FirstOrDefault(item => item.Name == _currentLiveCategory.Name)
                ?? _currentLiveCategory with { Channels = [] };
        }
        if (_currentLiveArea is not null)
        {
            _currentLiveArea = _liveCatalog.LocalAreas.FirstOrDefault(item => item.Name == _currentLiveArea.Name)
                ?? _currentLiveArea with { Channels = [] };
        }
        if (_currentLiveChannel is not null && !_currentLiveChannel.IsRadio)
        {
            // The selected line is matched by `PlaybackKey`, not by position. For example, if the
            // old index 2 held key K and the new catalog lists K first, the index becomes 0. A
            // missing key or no previous selection gives -1.
            var previous = _currentLiveLineIndex >= 0 && _currentLiveLineIndex < _currentLiveLines.Count
                ? _currentLiveLines[_currentLiveLineIndex]
                : null;
            _currentLiveChannel = OnlineTvClient.CurrentChannel(_currentLiveChannel, _liveCatalog)
                ?? _currentLiveChannel with { Lines = [] };
            _currentLiveLines = _currentLiveChannel.Lines.ToList();
            _currentLiveLineIndex = previous is null
                ? -1
                : _currentLiveLines.FindIndex(line =>
                    line.PlaybackKey == previous.PlaybackKey);
            // In Lines mode the line list is being replaced, so any pending line load for the old
            // list is cancelled.
            if (_haokanMode == HaokanBrowseMode.Lines)
            {
                CancelHaokanLineLoad();
            }
        }
        // When the tab is not showing, the selection state is still rebound above, but nothing is
        // redrawn.
        if (!ReferenceEquals(CurrentMainPage, _haokanTab))
        {
            return;
        }
        if (_haokanMode == HaokanBrowseMode.Categories
            && _liveCatalog.AllChannels.Count == 0)
        {
            // An empty catalog in categories mode redraws the stored progress instead of an empty
            // category list.
            ShowLiveConfigurationProgress(_liveConfigurationProgress);
            return;
        }
        // In Channels mode the area's channels take precedence over the category's. A selected
        // radio category, a radio channel in Lines mode, or any other mode yields null and leaves
        // the list unchanged.
        IEnumerable<HaokanListItem>? items = _haokanMode switch
        {
            HaokanBrowseMode.Categories => TvTabPresentation.CategoryItems(_liveCatalog),
            HaokanBrowseMode.LocalAreas => _liveCatalog.LocalAreas.Select(area => new HaokanListItem(
                area.DisplayText,
                null,
                area,
                null)),
            HaokanBrowseMode.Channels when _currentRadioCategoryName.Length == 0 =>
                (_currentLiveArea?.Channels ?? _currentLiveCategory?.Channels ?? [])
                .Select(channel => new HaokanListItem(channel.DisplayText, null, null, channel)),
            HaokanBrowseMode.Lines when _currentLiveChannel is not null && !_currentLiveChannel.IsRadio =>
                CurrentCatalogLineItems(_currentLiveChannel),
            _ => null
        };
        if (_haokanMode == HaokanBrowseMode.SearchResults)
        {
            // In search results mode the async re-match handles the redraw and `items` is ignored.
            _ = RefreshHaokanSearchCatalogAsync();
            return;
        }
        if (items is null)
        {
            return;
        }
        SetHaokanItems(items, true);
    }
}
