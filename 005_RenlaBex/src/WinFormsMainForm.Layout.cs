/*
 * Builds the main window and lays out its video, TV and plain list pages. The constructor runs in
 * a fixed order. It first reads settings and sessions from the data store and creates the clients.
 * Then it clamps the saved choices to valid values and builds the navigation and pages. Last, it
 * wires the timer handlers and refreshes the controls before selecting the first page. OnLoad puts
 * up the startup gate before the base load runs. The layout helpers dock each page's list, toolbar
 * and heading into its panel.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Opens the main window on the given data store, or on the user's default data folder when
    /// the store is null. The controls, clients and timers of the fields are laid out and wired
    /// here; the timers start in OnShown once the startup gate lifts.
    /// </summary>
    public WinFormsMainForm(LocalDataStore? store)
    {
        // This must run first, because the settings, sessions, credential store and live catalog
        // path below are all read from this store or its DataDir.
        _dataStore = store ?? new LocalDataStore();
        _settings = _dataStore.LoadSettings();
        _userSession = _dataStore.LoadSession();
        _vbusCredentialStore = new VBusCredentialStore(_dataStore.DataDir);
        _vbusAccountSession = _vbusCredentialStore.Load();
        // These lambdas read the session fields at each call, so a later login or logout reaches
        // the clients without rebuilding them.
        _musicClient = new MusicClient(_apiClient, () => _vbusAccountSession);
        _onlineTvClient = new OnlineTvClient(_apiClient, () => _userSession,
            Path.Combine(_dataStore.DataDir, "live_catalog.enc"), null, null);
        // The token provider is static and reads the current session each time; it yields an empty
        // string while nobody is signed in.
        PlaybackAccess.TokenProvider = () => _userSession?.Token ?? "";
        _apiClient.AccountBanned += HandleAccountBan;
        // The saved choices are clamped to valid values before use.
        _selectedVideoSearchSource = HHKanClient.NormalizeVideoSearchSource(_settings.VideoSearchSource);
        _selectedMusicSource = MusicClient.NormalizeSelectableMusicSource(_settings.MusicSource);
        // The search type is checked against the already-normalized music source, so this line has
        // to come after the one above it.
        _selectedMusicSearchType = MusicClient.NormalizeSelectableMusicSearchType(_selectedMusicSource, _settings.MusicSearchType);
        _selectedMusicLoopMode = MusicClient.NormalizeMusicLoopMode(_settings.MusicLoopMode);
        _musicAutoAnalysisEnabled = _settings.MusicAutoAnalysisEnabled;

        Text = AppInfo.AppName;
        Width = 1100;
        Height = 760;
        StartPosition = FormStartPosition.CenterScreen;
        ImeMode = ImeMode.OnHalf;
        try
        {
            Icon = _protectedAppIcon = ProtectedAssetStore.LoadIcon("pririria.ico");
        }
        catch
        {
            // The encrypted icon needs the release key; the default icon stays.
        }

        // The index passed with each label runs 0 to 5 in the same order as the page array docked
        // below.
        _mainNavigationButtons =
        [
            CreateMainNavigationButton(VideoTabTitle, 0),
            CreateMainNavigationButton(TvTabTitle, 1),
            CreateMainNavigationButton(MusicTabTitle, 2),
            CreateMainNavigationButton("阅读", 3),
            CreateMainNavigationButton(ToolsTabTitle, 4),
            CreateMainNavigationButton(MineTabTitle, 5)
        ];
        _mainNavigation.Dock = DockStyle.Left;
        _mainNavigation.FlowDirection = FlowDirection.TopDown;
        _mainNavigation.WrapContents = false;
        _mainNavigation.Padding = new Padding(6);
        // The navigation gets tab index 0 and the page host 1, so the Tab key reaches the buttons
        // before the page.
        _mainNavigation.TabIndex = 0;
        _mainNavigation.Controls.AddRange(_mainNavigationButtons);
        _mainPageHost.Dock = DockStyle.Fill;
        _mainPageHost.TabStop = false;
        _mainPageHost.TabIndex = 1;
        foreach (var page in new[] { _haozhuiTab, _haokanTab, _haotingTab, _readTab, _toolsTab, _mineTab })
            page.Dock = DockStyle.Fill;
        _status.Dock = DockStyle.Bottom;

        LayoutVideoTab();
        LayoutHaokanTab();
        LayoutListTab(_toolsTab, _toolsList, ToolsTabTitle);
        // These items appear in the tools list in this order.
        _toolsList.Items.AddRange(["好追时钟", "听歌识曲", "AI聊天", "豆包音频生成", "斗地主", "象棋", "直链工具"]);
        _toolsList.DoubleClick += OnToolsListActivated;
        _toolsList.KeyDown += OnToolsListKeyDown;
        LayoutListTab(_mineTab, _mineList, MineTabTitle);
        _mineList.DoubleClick += OnMineListActivated;
        _mineList.KeyDown += OnMineListKeyDown;
        _mineList.SelectedIndexChanged += OnMineListSelectedIndexChanged;
        _musicPlaybackQuality.Dock = DockStyle.Bottom;
        InitializeMusicTab();
        InitializeMusicMenu();
        InitializeMusicSearchHistoryMenu();
        InitializeEpisodeMenu();
        InitializeVideoSearchHistory();
        // Mono's Show(control, point) leaves SourceControl unset, and without a source or an owner
        // DialogContextMenu shows nothing: the main window owns the menus it shows on its lists and boxes.
        foreach (var menu in new[] { _episodeMenu, _musicMenu, _musicSearchHistoryMenu, _videoSearchHistoryMenu }) ((DialogContextMenu)menu).DialogOwner = this;
        InitializeRadioPlaybackControls();
        InitializeNovelTab();
        InitializeMainMenu();
        // The Fill host is added first and the menu last. WinForms docks from the end of the
        // collection, so the menu, status bar and navigation claim their edges before the host
        // fills what remains.
        Controls.Add(_mainPageHost);
        Controls.Add(_mainNavigation);
        Controls.Add(_status);
        Controls.Add(_mainMenu);
        MainMenuStrip = _mainMenu;
        InitializeLocalMedia();
        InitializeFocusRetention();
        InitializeLuckyTools();

        // No timer starts here; each Tick only awaits its task.
        _accountRefreshTimer.Tick += async (_, _) => await RefreshCurrentUserSessionAsync(null, false, false);
        _playbackAccessTimer.Tick += async (_, _) =>
        {
            // Playback access is checked on every tick. The session is refreshed through the
            // callback only when the renewal reports it is due.
            CheckPlaybackAccess();
            await _playbackAccessRenewal.RefreshIfDueAsync(_userSession, () => RefreshCurrentUserSessionAsync(null, false, false));
        };
        _onlineHeartbeatTimer.Tick += async (_, _) => await SendOnlineHeartbeatAsync();
        _playbackStatusTimer.Tick += async (_, _) => await UploadPlaybackStatusAsync();
        _historySaveTimer.Tick += async (_, _) => await SavePeriodicPlayHistoryAsync();
        // A retry goes through the startup path, which skips the startup sound once the gate is gone.
        _startupUpdateRetryTimer.Tick += async (_, _) => await CheckUpdateAsync(false, this, true, default, true);
        _automaticDiagnosticUploadTimer.Tick += async (_, _) => await UploadAutomaticDiagnosticLogAsync();
        _playbackSkipTimer.Tick += async (_, _) => await CheckPlaybackSkipAutomationAsync();
        _haozhuiClockTimer.Tick += async (_, _) => await CheckHaozhuiClockScheduleAsync();
        _musicSleepTimer.Tick += (_, _) => CheckMusicSleepTimer();
        InitializeTray();

        ConfigureMainAppearance();
        ApplyTheme();
        UpdateVideoCatalogButton();
        RefreshVideoSourceCombo();
        RefreshMusicControls();
        RefreshMineList();
        // This comes after every refresh, so the first page shows with its controls already
        // filled.
        SelectMainPage(0);
    }

    /// <summary>
    /// The startup gate covers the window from its first show until the update check has run;
    /// smoke tests, which set their mode after construction, show the window without it.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        // The gate is shown before base.OnLoad raises the Load event, so it is in place before any
        // Load handler runs.
        if (!_smokeTestMode) ShowStartupGate();
        base.OnLoad(e);
    }

    private void LayoutVideoTab()
    {
        _label.Dock = DockStyle.Top;
        _label.Text = VideoTabTitle;
        // The toolbar's own tab index is 0 and the list's is 1, so focus moves from the search
        // controls into the list.
        var toolbar = new ResponsiveToolbar { Padding = new Padding(8), ElasticControl = _videoSearchBox, TabIndex = 0 };
        _videoSourceCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _videoSourceCombo.Width = 150;
        _videoSourceCombo.AccessibleName = "来源";
        _videoSourceCombo.TabIndex = 0;
        _videoSourceCombo.SelectedIndexChanged += (_, _) => ChangeVideoSourceFromCombo();
        _videoSearchBox.Width = 280;
        _videoSearchBox.TabIndex = 1;
        _videoSearchBox.AccessibleName = "输入电影或者电视剧名";
        _videoSearchBox.ImeMode = ImeMode.OnHalf;
        _videoSearchBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Marking the key handled and suppressing the key press stops Enter from reaching the
            // text box.
            e.Handled = true;
            e.SuppressKeyPress = true;
            await SearchVideoFromInlineBoxAsync();
        };
        _hongguoCatalogButton.AutoSize = true;
        _hongguoCatalogButton.TabIndex = 2;
        _hongguoCatalogButton.Click += async (_, _) => await ShowHongguoCategories();
        toolbar.Controls.AddRange([_videoSourceCombo, _videoSearchBox, _hongguoCatalogButton]);
        // Items open on Enter only (HandleVideoListKeyAsync); a click just selects.
        _list.Dock = DockStyle.Fill;
        _list.AccessibleName = "列表";
        _list.HorizontalScrollbar = true;
        // With IntegralHeight off, the list fills its docked space exactly instead of shrinking to
        // whole rows.
        _list.IntegralHeight = false;
        _list.TabIndex = 1;
        // This menu's DialogOwner is set in the constructor after this method returns, before the
        // window is shown.
        _list.ContextMenuStrip = _episodeMenu;
        _list.KeyDown += async (_, e) => await HandleVideoListKeyAsync(e);
        // The fill list is added first, so it takes the space left once the toolbar and heading
        // have docked.
        _haozhuiTab.Controls.AddRange([_list, toolbar, _label]);
    }

    private void LayoutHaokanTab()
    {
        _haokanHeading.Dock = DockStyle.Top;
        _haokanHeading.Text = TvTabTitle;
        var toolbar = new ResponsiveToolbar { Padding = new Padding(8), ElasticControl = _haokanSearchBox, TabIndex = 0 };
        // Only Enter runs the TV search; other keys go to the box as usual.
        _haokanSearchBox.AccessibleName = "输入电视台或广播电台名称";
        _haokanSearchBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            await SearchHaokanFromInlineBoxAsync();
        };
        toolbar.Controls.Add(_haokanSearchBox);
        _haokanList.Dock = DockStyle.Fill;
        _haokanList.AccessibleName = "列表";
        _haokanList.HorizontalScrollbar = true;
        _haokanList.IntegralHeight = false;
        _haokanList.TabIndex = 1;
        // A double-click and Enter both open the selection here, unlike the video list, where
        // Enter alone does.
        _haokanList.DoubleClick += async (_, _) => await ActivateHaokanSelectionAsync();
        _haokanList.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            await ActivateHaokanSelectionAsync();
        };
        _haokanList.SelectedIndexChanged += (_, _) =>
        {
            // The index is remembered only while the TV page is current and a row is selected. A
            // change made while the page is hidden, or one that clears the selection, keeps the
            // last remembered row.
            if (ReferenceEquals(CurrentMainPage, _haokanTab) && _haokanList.SelectedIndex >= 0)
                _lastHaokanIndex = _haokanList.SelectedIndex;
        };
        _radioPlaybackControls.Dock = DockStyle.Bottom;
        _radioPlaybackControls.AutoSize = true;
        _radioPlaybackControls.TabIndex = 2;
        // The radio controls start hidden and take no space until they are made visible.
        _radioPlaybackControls.Visible = false;
        _radioPlaybackTitle.AutoSize = true;
        _haokanTab.Controls.AddRange([_haokanList, _radioPlaybackControls, toolbar, _haokanHeading]);
    }

    /// <summary>
    /// The tools and mine pages both use this helper, and the list's accessible name is the page
    /// title.
    /// </summary>
    private static void LayoutListTab(Panel page, ListBox list, string title)
    {
        list.Dock = DockStyle.Fill;
        list.AccessibleName = title;
        list.IntegralHeight = false;
        page.Controls.Add(list);
    }
}
