/*
 * Holds the main window's state and builds the modal dialog where the signed-in user edits their
 * nickname and gender. The fields cover timers, service clients, playback, live TV, music,
 * downloads, clocks, global hot keys and notifications, and they are shared with the class's other
 * members. In the profile dialog, the controls start disabled. The Shown handler loads the stored
 * profile and its revision, and the save handler sends the edit with that revision as the expected
 * one. If the server reports the profile as stale, the handler reloads it before another attempt.
 * Every await is followed by a login-generation check, so a reply that arrives after the account
 * has changed is dropped instead of being shown for the new user.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// A WinForms timer ticking every 5000 ms, i.e. every 5 seconds once started; its Tick runs on
    /// the UI thread, so handlers can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _currentActivityTimer = new() { Interval = 5000 };
    private bool _currentActivityStarted;
    private bool _currentActivityBusy;
    private long _currentActivitySequence;
    /// <summary>
    /// A single throttle instance, kept for the form's lifetime, so its state carries over between
    /// timer ticks.
    /// </summary>
    private readonly CurrentActivityThrottle _currentActivityThrottle = new();
    private int _currentActivityOwner;
    private (string, string, string, string)? _currentActivityPlayback;
    private DirectFilesForm _directFilesForm;
    private bool _directFilesOpening;
    private DoubaoAudioForm _audioForm;
    private bool _audioOpening;
    private DoudizhuForm _doudizhuForm;
    private int _doudizhuSpeechSession;
    private bool _doudizhuOpening;
    private DoudizhuForm _xiangqiForm;
    private Func<Task> _resetXiangqiSpeech;
    private readonly Panel _readTab = new();
    private NovelReaderView _novelReader;
    private bool _readSyncBusy;
    private string _clockTimerOwner;
    private bool _clockSyncBusy;
    private int _clockSyncQueue;
    private ClockTimerRuntime _clockTimer;
    private ClockTimerForm _clockTimerForm;
    private bool _timerCommandBusy;
    private bool _timerShortcutCapture;
    /// <summary>
    /// Together with the owner, generation and serial fields below, this tracks clock-store
    /// preparation. The semaphore is not created here, so it is null until assigned elsewhere.
    /// </summary>
    private Task<ClockTimerStore> _clockPreparing;
    private string _clockPreparingOwner;
    private int _clockPreparingGeneration;
    private SemaphoreSlim _clockPreparationSerial;
    private Task _clockRetirement;
    private bool _clockCloseHooked;
    private bool _clockDialogOpening;

    private readonly HHKanClient _client = new();
    private readonly HaoZhuiApiClient _apiClient = new();
    /// <summary>
    /// The API base the beta update is checked and fetched from: the business host's, which the
    /// music API is also served under (RENLABEX_BUSINESS_URL points it at a stand-in).
    /// </summary>
    private readonly string _musicApiBaseUrl = HaoZhuiApiClient.BaseUrl;
    private readonly VBusClient _vbusClient = new();
    private readonly VBusCredentialStore _vbusCredentialStore;
    private readonly MusicClient _musicClient;
    private readonly OnlineTvClient _onlineTvClient;
    private readonly TvReplayClient _tvReplayClient = new();
    private readonly LocalDataStore _dataStore;
    private readonly EpisodeDownloadService _downloadService = new();
    /// <summary>
    /// SemaphoreSlim(1, 1) admits one holder at a time, so it works as an async-friendly mutex that
    /// keeps account refreshes from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _accountRefreshLock = new(1, 1);
    /// <summary>
    /// The interval comes from AccountSessionPolicy instead of a literal, so the refresh period is
    /// changed there.
    /// </summary>
    private readonly System.Windows.Forms.Timer _accountRefreshTimer = new() { Interval = AccountSessionPolicy.RefreshIntervalMs };
    /// <summary>
    /// Polls every 5000 ms (5 seconds), the same period as the current-activity timer.
    /// </summary>
    private readonly System.Windows.Forms.Timer _playbackAccessTimer = new() { Interval = 5000 };
    private readonly PlaybackAccessRenewal _playbackAccessRenewal = new();
    private bool _playbackAccessWasAllowed;
    /// <summary>
    /// The constants below fix this heartbeat at 30000 ms (30 seconds) and the playback-status
    /// timer at 60000 ms (one minute).
    /// </summary>
    private readonly System.Windows.Forms.Timer _onlineHeartbeatTimer = new() { Interval = OnlineHeartbeatIntervalMs };
    private readonly System.Windows.Forms.Timer _playbackStatusTimer = new() { Interval = PlaybackStatusIntervalMs };
    /// <summary>
    /// Saves history every 10000 ms, i.e. at most every 10 seconds while it runs.
    /// </summary>
    private readonly System.Windows.Forms.Timer _historySaveTimer = new() { Interval = 10000 };
    /// <summary>
    /// Retries the startup update check every 60000 ms (one minute).
    /// </summary>
    private readonly System.Windows.Forms.Timer _startupUpdateRetryTimer = new() { Interval = 60000 };
    private bool _updateCheckRunning;
    private PlayHistoryItem _activeHistoryItem;
    private bool _historySaveRunning;
    /// <summary>
    /// Volatile so that reads from other threads see the latest write without a lock. The profile
    /// dialog's Shown handler reads it to decide whether to skip loading the stored profile.
    /// </summary>
    private volatile bool _announcementBoardOpen;
    /// <summary>
    /// Starts at a 60000 ms period. AutomaticDiagnosticUploadMaxBackoffMs caps the wait between
    /// attempts at 600000 ms, ten times the base period.
    /// </summary>
    private readonly System.Windows.Forms.Timer _automaticDiagnosticUploadTimer = new() { Interval = AutomaticDiagnosticUploadIntervalMs };
    private readonly System.Windows.Forms.Timer _playbackSkipTimer = new() { Interval = PlaybackSkipTimerIntervalMs };
    private readonly System.Windows.Forms.Timer _haozhuiClockTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _musicSleepTimer = new() { Interval = 1000 };
    private readonly FlowLayoutPanel _mainNavigation = new();
    private MainNavigationButton[] _mainNavigationButtons = [];
    private readonly Panel _mainPageHost = new();
    private readonly Panel _haozhuiTab = new();
    private readonly Panel _haokanTab = new();
    private readonly Panel _haotingTab = new();
    private readonly Panel _toolsTab = new();
    private readonly Panel _mineTab = new();
    private readonly Label _status = new();
    private readonly ComboBox _videoSourceCombo = new();
    private readonly TextBox _videoSearchBox = new();
    private readonly Button _backButton = new();
    private readonly Label _label = new();
    private readonly ListBox _list = new();
    private readonly MenuStrip _mainMenu = new();
    private readonly Label _haokanHeading = new();
    private bool _liveAutomaticSelection;
    private LiveLine _liveQualityLine;
    private LiveLineQuality.Attempt _liveQualityAttempt;
    private string _liveQualityOwner;
    private string _liveQualityNetwork;
    private string _liveQualityKey;
    private bool _liveQualityFailureRecorded;
    private readonly System.Windows.Forms.Timer _luckyToolsPoll = new() { Interval = 30000 };
    private bool _luckyToolsBusy;
    private bool _luckyOpening;
    private LuckyDrawForm _luckyForm;
    private readonly TextBox _haokanSearchBox = new();
    private readonly ListBox _haokanList = new();
    private readonly Dictionary<int, int> _novelMediaKeys = new();
    private bool _novelMediaRequested;
    private readonly Label _musicHeading = new();
    private CancellationTokenSource _musicSearchCts;
    private CancellationTokenSource _videoSearchCts;
    private CancellationTokenSource _musicAlbumPreparationCts;
    private string _musicSearchInFlightKey;
    private string _videoSearchInFlightKey;
    private readonly Label _musicNowPlaying = new();
    private readonly Button _musicPlaybackQuality = new();
    private string _musicPlaybackQualityLabel;
    private bool _musicQualityLoading;
    private readonly ListBox _musicList = new();
    private readonly ComboBox _musicSourceCombo = new();
    private readonly ComboBox _musicSearchTypeCombo = new();
    private readonly TextBox _musicSearchBox = new();
    private readonly FlowLayoutPanel _musicDiscoveryPanel = new ResponsiveToolbar();
    private readonly Button _musicPlaylistButton = new();
    private readonly Button _musicMvButton = new();
    private readonly Button _musicCategoryButton = new();
    private readonly Button _musicRankButton = new();
    private readonly Button _musicAccountButton = new();
    private readonly Button _musicDownloadAlbumButton = new();
    private readonly ListBox _toolsList = new();
    private readonly ListBox _mineList = new();
    private readonly ContextMenuStrip _episodeMenu = new DialogContextMenu();
    private readonly ContextMenuStrip _musicMenu = new DialogContextMenu();
    private readonly ContextMenuStrip _musicSearchHistoryMenu = new DialogContextMenu();
    private ToolStripMenuItem _playbackVolumeUpItem;
    private ToolStripMenuItem _playbackVolumeDownItem;
    private ToolStripMenuItem _playbackSeekForwardItem;
    private ToolStripMenuItem _playbackSeekBackwardItem;
    private ToolStripMenuItem _playbackNextItem;
    private ToolStripMenuItem _playbackPreviousItem;
    private ToolStripMenuItem _playbackSkipItem;
    private ToolStripMenuItem _playbackSpeedItem;
    /// <summary>
    /// The video and music paging items use identical text, but they are separate constants, so
    /// either list's wording can change on its own.
    /// </summary>
    private const string VideoPreviousPageListItem = "上一页";
    private const string VideoNextPageListItem = "下一页";
    private const string MusicPreviousPageListItem = "上一页";
    private const string MusicNextPageListItem = "下一页";
    private const string VideoTabTitle = "好追";
    private const string TvTabTitle = "好看";
    private const string MusicTabTitle = "好听";
    private const string ToolsTabTitle = "工具";
    private const string MineTabTitle = "我的";
    private const int PlaybackStatusIntervalMs = 60000;
    private const int AutomaticDiagnosticUploadIntervalMs = 60000;
    /// <summary>
    /// 600000 ms equals 10 minutes, the upper bound on the wait between automatic diagnostic upload
    /// attempts.
    /// </summary>
    private const int AutomaticDiagnosticUploadMaxBackoffMs = 600000;
    private const int OnlineHeartbeatIntervalMs = 30000;
    private const int PlaybackSkipTimerIntervalMs = 1000;
    private const int PlaybackSkipUserSeekGuardMs = 5000;
    /// <summary>
    /// The VOD resolve cache holds up to 32 entries, and each entry lives for VodResolveCacheTtlMs.
    /// </summary>
    private const int VodResolveCacheMaxEntries = 32;
    /// <summary>
    /// 10L makes the product long: 10 × 60 × 1000 = 600000 ms, i.e. 10 minutes.
    /// </summary>
    private const long VodResolveCacheTtlMs = 10L * 60 * 1000;

    private const int VodResolvePrewarmLimit = 1;

    private List<VideoResult> _results = new();
    private List<SourceLine> _sources = new();
    /// <summary>
    /// Lock object for _vodResolveCache. The dictionary is not thread-safe, so every read or write
    /// of it must take this lock.
    /// </summary>
    private readonly object _vodResolveCacheLock = new();
    private readonly Dictionary<string, CachedVodResolve> _vodResolveCache = new();

    private SourceLine _currentSource;
    private Episode _currentEpisode;
    private SourceLine _playbackSource;
    private string _currentVideoTitle;
    private string _currentDetailUrl;
    private string _activeDownloadRootDir = "";
    private string _activeDownloadOrganization;
    private PageMode _mode = PageMode.Ready;
    private int _selectedResultIndex;
    private int _selectedSourceIndex;
    private int _selectedEpisodeIndex;
    private bool _episodeListReversed;
    private long _lastPlaybackVipRefreshAtMs;
    private int _playbackEpisodeIndex;
    /// <summary>
    /// The starting volume is 70 until changed.
    /// </summary>
    private int _volume = 70;
    private bool _paused;
    private bool _manualStop;
    private bool _autoNextPending;
    private Process _playerProcess;
    private WinFormsPlayerForm _playerForm;
    private string _playerBackend;
    private string _mpvIpcPath = "";
    private StreamWriter _vlcCommandWriter;
    private VlcPlaybackProgress _vlcProgress;
    private CancellationTokenSource _playbackProgressWatchCts;
    private long _playbackControlVersion;
    private long _lastMeasuredPlaybackPositionMs;
    private int _replayRestartCount;
    private long _healthyPlaybackStartPositionMs;
    private long _healthyPlaybackLastPositionMs;
    private long _healthyPlaybackControlVersion;
    private long _healthyPlaybackSeekVersion;
    private string _musicUnexpectedExitKey;
    private int _musicUnexpectedExitRetryCount;
    private string _nativeMediaAlias;
    private CancellationTokenSource _nativeWatchCts;
    private LiveRequestHeaders _currentPlaybackHeaders;
    private bool _currentPlaybackIsLive;
    private bool _currentPlaybackIsReplay;
    private bool _currentPlaybackIsMusic;
    private bool _currentPlaybackIsMusicMv;
    private string _currentPlaybackMediaUrl;
    private CancellationTokenSource _seekCoalesceCts;
    /// <summary>
    /// Allows one seek send at a time. A second sender waits on the gate instead of interleaving
    /// commands to the player.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _seekSendGate = new(1, 1);
    private CancellationTokenSource _seekSendCts;
    private int _pendingSeekSeconds;
    private bool _transcodeRequestInProgress;
    private string _lastTranscodeAttemptMediaUrl;
    private int _transcodeRequestGeneration;
    private int _playbackRequestGeneration;
    /// <summary>
    /// Lock object that serializes access to the VOD playback resolve state, such as
    /// _videoPlaybackResolveCts.
    /// </summary>
    private readonly object _videoPlaybackResolveLock = new();
    private CancellationTokenSource _videoPlaybackResolveCts;
    private int _mainNavigationIndex;
    private int _historyRestoreRequestId;
    private int _videoSearchRequestId;
    private long _pendingPlaybackStartMs;
    private long _pendingPlaybackDurationMs;
    private long _playbackProgressBasePositionMs;
    private long _playbackProgressDurationMs;
    private long _playbackProgressStartedAtMs;
    private readonly PlaybackRuleCache _playbackRuleCache = new();
    private bool _playbackSkipCheckRunning;
    private bool _playbackSkipSettingsVisible;
    private PlaybackSkipRule _currentPlaybackSkipRule;
    private int _currentPlaybackSkipOpeningMs;
    private int _currentPlaybackSkipEndingMs;
    private bool _currentPlaybackOpeningSkipApplied;
    private bool _currentPlaybackEndingSkipTriggered;
    private long _lastPlaybackUserSeekMs;
    private string _activeHistoryVideoTitle = "";
    private string _activeHistorySourceTitle;
    private string _activeHistoryEpisodeTitle;
    private string _activeHistoryDetailUrl = "";
    private string _activeHistoryPlayUrl;
    private string _activeHistoryMediaUrl;
    private string _activeHistoryContextJson;
    private bool _activeHistoryIsLive;
    private bool _activeHistoryIsReplay;
    private VideoHistoryContext _videoPlaybackReturnContext;
    private MusicPageState _musicPlaybackReturnState;
    private MusicPageState _musicPlaybackQueueState;
    private (string PlayUrl, string MediaUrl, string Quality)? _activePlaybackStatus;
    private Task _playbackStatusUploadTask;
    private bool _downloadRunning;
    private bool _downloadDirectoryPreparing;
    private readonly Queue<PendingDownloadResult> _pendingDownloadResults = new();
    private bool _appClosing;
    private CancellationTokenSource _activeDownloadCts;
    private string _activeDownloadBatchId = "";
    private bool _downloadRecoveryChecked;
    private LiveCatalog _liveCatalog;
    private HaokanBrowseMode _haokanMode = HaokanBrowseMode.Menu;
    private string _haokanSearchKeyword = "";
    private int _haokanSearchRequestId;
    private int _haokanSearchSelection;
    private CancellationTokenSource _haokanLineLoadCts;
    private LiveCategory _currentLiveCategory;
    private LiveLocalArea _currentLiveArea;
    private LiveChannel _currentLiveChannel;
    private DateTime? _currentReplayDate;
    private List<DateTime> _currentReplayDates = new();
    private List<TvReplayProgram> _currentReplayPrograms = new();
    private List<HaokanListItem> _haokanItems = new();
    private List<LiveLine> _currentLiveLines = new();
    private int _currentLiveLineIndex;
    private CancellationTokenSource _liveFrameWatchCts;
    private volatile int _liveFrameWatchProbeCount;
    private volatile int _liveFrameWatchUnchangedMs;
    private volatile int _liveFrameWatchBlackCount;
    private volatile string _liveFrameWatchState = "probing";
    private bool _liveAutoSwitchPending;
    private int _liveAutoSwitchRoundRetryCount;
    private int _liveAutoSwitchGeneration;
    private volatile string _lastLiveSwitchOutcome = "";
    /// <summary>
    /// Keyed by URL plus request headers, so the same URL fetched with different headers counts as
    /// a separate line.
    /// </summary>
    private readonly HashSet<(string Url, LiveRequestHeaders Headers)> _liveAutoSwitchTriedUrls = new();
    /// <summary>
    /// Uses the same URL-and-headers key as the tried set, with one long millisecond value per key.
    /// </summary>
    private readonly Dictionary<(string Url, LiveRequestHeaders Headers), long> _liveLineBadUntilMs = new();
    private bool _vodAutoSwitchPending;
    private readonly HashSet<string> _vodAutoSwitchTriedKeys = new();
    private long _vodPlaybackStartedAtMs;
    private string _vodUnexpectedExitRestartKey = "";
    private int _vodUnexpectedExitRestartCount;
    private string _currentRadioCategoryName = "";
    private bool _loadingHaokan;
    private int _liveCatalogLoadRequestId;
    private CancellationTokenSource _liveCatalogLoadCts;
    private Task<LiveCatalog> _liveCatalogLoadTask;
    private List<MusicSong> _musicResults = new();
    private List<MusicPageState> _musicPageBackStack = new();
    private int _musicHistoryReturnGeneration;
    private MusicSong _currentMusicSong;
    private MusicSong _currentMusicAlbum;
    private string _selectedVideoSearchSource;
    private string _lastVideoSearchKeyword;
    private int _videoSearchPage = 1;
    private bool _lastVideoSearchHasNext;
    private string _selectedMusicSource;
    private string _selectedMusicSearchType;
    private string _selectedMusicLoopMode;
    private string _lastMusicKeyword;
    private int _selectedMusicIndex;
    private int _musicSearchPage = 1;
    private int _lastMusicResultCount;
    private bool? _officialAudioCatalogHasNext;
    private bool? _musicSearchHasNext;
    private IReadOnlyList<MusicSong> _musicSearchPageItems;
    private int _musicSearchRequestId;
    private int _musicPlaybackRequestId;
    private int _musicDirectLinkRequestId;
    private CancellationTokenSource _musicPlaybackResolveCts;
    private bool _musicAutoPlayPage;
    private long _musicSleepDeadlineTickMs;
    private DateTimeOffset? _musicSleepDeadlineUtc;
    private List<int> _musicShuffleOrder = new();
    private string _musicShuffleSignature;
    private bool _updatingMusicCombos;
    private int _musicSearchHistoryIndex = -1;
    private string _musicSearchHistoryDraftText = "";
    private bool _settingMusicSearchHistoryText;
    private UserSession _userSession;
    private bool _automaticDiagnosticUploadRunning;
    private int _automaticDiagnosticUploadFailures;
    private long _automaticDiagnosticUploadNextAttemptAtMs;
    private VBusAccountSession _vbusAccountSession;
    private VBusUserProfile _vbusMyProfile;
    private int _vbusProfileRequestVersion;
    private int _vbusAccountGeneration;
    private CancellationTokenSource _vbusAccountOperationsCts;
    private AppSettings _settings;
    /// <summary>
    /// The playback speed value starts at 100.
    /// </summary>
    private int _playbackSpeedValue = 100;
    private readonly HaozhuiClockGate _haozhuiClockGate = new();
    private bool _networkTimeSyncBusy;
    private ToolStripMenuItem _networkTimeSyncItem;
    private CancellationTokenSource _haozhuiClockPlaybackCts;
    private HaozhuiClockVolumeLease _haozhuiClockVolumeLease;
    private DateTimeOffset _haozhuiClockNextHour;
    private string _haozhuiClockRecentResult = "";
    private string _haozhuiClockAlias = "";
    /// <summary>
    /// Win32 message ids: WM_HOTKEY (0x0312) arrives when a registered hot key is pressed,
    /// WM_TIMECHANGE (0x001E) when the system time changes, and WM_POWERBROADCAST (0x0218) on power
    /// events.
    /// </summary>
    private const int WmHotKey = 0x0312;
    private const int WmTimeChange = 0x001E;
    private const int WmPowerBroadcast = 0x0218;
    /// <summary>
    /// wParam values of WM_POWERBROADCAST that report the machine resuming from suspend:
    /// PBT_APMRESUMESUSPEND (7) and PBT_APMRESUMEAUTOMATIC (18).
    /// </summary>
    private const int PbtApmResumeSuspend = 7;
    private const int PbtApmResumeAutomatic = 18;
    /// <summary>
    /// Seeks within 120 ms of each other are meant to be merged into one command, together with
    /// _pendingSeekSeconds and _seekCoalesceCts.
    /// </summary>
    private const int SeekCoalesceDelayMs = 120;
    /// <summary>
    /// Volatile, like the unavailable flag below, so threads outside the UI thread see the current
    /// speech instance. _zheYinSpeechInitGate is the lock object for its setup.
    /// </summary>
    private volatile ZheYinSpeech _zheYinSpeech;
    private int _zheYinSpeechGeneration;
    private volatile bool _zheYinSpeechUnavailable;
    private readonly object _zheYinSpeechInitGate = new();
    /// <summary>
    /// Maps each hot-key id passed to RegisterHotKey to a string, so the entry for an id reported
    /// in a WM_HOTKEY message can be looked up.
    /// </summary>
    private readonly Dictionary<int, string> _registeredGlobalShortcuts = new();
    /// <summary>
    /// Ids are handed out upward from 0x8000. Windows accepts application hot-key ids from 0x0000
    /// to 0xBFFF, so this leaves 0x4000 ids.
    /// </summary>
    private int _nextGlobalShortcutId = 0x8000;
    /// <summary>
    /// RegisterHotKey modifier flags, combined with bitwise OR. For example, Ctrl+Shift is 0x0002 |
    /// 0x0004 = 0x0006.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    /// <summary>
    /// MOD_NOREPEAT (0x4000) stops Windows from sending repeated WM_HOTKEY messages while the key
    /// is held down.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const int RemovedFullscreenKeyCode = 122;
    private const string ShortcutHelp = "help";
    private const string ShortcutSwitchAudio = "switch_audio";
    private const string ShortcutPause = "pause";
    private const string ShortcutProgress = "playback_progress";
    private const string ShortcutSeekBackward = "seek_backward";
    private const string ShortcutSeekForward = "seek_forward";
    private const string ShortcutVolumeUp = "volume_up";
    private const string ShortcutVolumeDown = "volume_down";
    private const string ShortcutNext = "next";
    private const string ShortcutPrevious = "previous";
    private const string ShortcutBack = "back";
    private const string ShortcutContextMenu = "context_menu";
    private const string ShortcutMusicAnalysis = "music_analysis";
    private const string ShortcutHaozhuiClock = "haozhui_clock";
    private const string ShortcutNovelToggle = "novel_read_toggle";
    private const string ShortcutTimerStart = "clock_timer_start";
    private const string ShortcutTimerStop = "clock_timer_stop";
    private const string ShortcutTimerReport = "clock_timer_report";
    private string _lastLoginUsername;
    private int _lastHaozhuiIndex;
    private int _lastHaokanIndex;
    private int _lastHaotingIndex;
    private int _lastMineIndex;
    private bool _startupUpdateCheckStarted;
    private Label _startupGate;
    /// <summary>
    /// Readonly and created with the form, so it has one cancellation scope for the form's whole
    /// lifetime.
    /// </summary>
    private readonly CancellationTokenSource _startupSoundCancellation = new();
    private bool _smokeTestMode;
    // ----------------- 登录前系统公告弹窗与内置语音 -----------------
    private CancellationTokenSource _announcementCts;
    /// <summary>
    /// Lock object for the two announcement id sets below, since HashSet is not thread-safe.
    /// </summary>
    private readonly object _announcementLock = new();
    private readonly System.Collections.Generic.HashSet<long> _shownAnnouncementIds = new();
    private readonly System.Collections.Generic.HashSet<long> _activeAnnouncementIds = new();
    /// <summary>
    /// Computed once, when the form is built: the process start time is converted to UTC, then to
    /// Unix milliseconds. A start at 1970-01-01 00:00:01 UTC would give 1000.
    /// </summary>
    private readonly long _announcementClientStartedAt = new DateTimeOffset(
        Process.GetCurrentProcess().StartTime.ToUniversalTime()).ToUnixTimeMilliseconds();
    private string _announcementSoundAlias;
    /// <summary>
    /// Thread-safe map whose keys compare with OrdinalIgnoreCase, so two keys differing only in
    /// letter case refer to the same entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _temporarySoundPaths =
            new(StringComparer.OrdinalIgnoreCase);

    private CancellationTokenSource _accountWatchCts;
    private bool _accountPlaybackBlocked;
    // ----------------- 后台管理聊天的新消息提示音（独立于公告语音） -----------------
    private CancellationTokenSource _chatNoticeCts;
    /// <summary>
    /// Lock object guarding _notifiedAdminChatMessageIds, so each chat message id is recorded once
    /// even if checks overlap.
    /// </summary>
    private readonly object _chatNoticeLock = new();
    private readonly System.Collections.Generic.HashSet<long> _notifiedAdminChatMessageIds = new();
    private bool _startupUnreadChatCheckStarted;
    private string _musicTtsAlias;
    // TTS 临时文件路径（与 _musicTtsAlias 配对）。
    private string _musicTtsFilePath;
    private bool _manualMusicAnalysisPending;
    private bool _musicAutoAnalysisEnabled;
    private Icon _protectedAppIcon;
    private NotifyIcon _trayIcon;
    /// <summary>
    /// Starts as Maximized, so restoring from the tray before any other state is recorded brings
    /// the window back maximized.
    /// </summary>
    private FormWindowState _trayRestoreState = FormWindowState.Maximized;
    // 窗口隐藏到系统托盘时挂起的原生播放器。
    private WinFormsPlayerForm _backgroundPlayer;
    /// <summary>
    /// The parked player starts with a Normal window state for restoring.
    /// </summary>
    private FormWindowState _backgroundPlayerRestoreState = FormWindowState.Normal;
    private int _musicAutoAnalysisRequestId;
    private CancellationTokenSource _musicAutoAnalysisCts;
    private int _resumeAccountRefreshPending;
    private long _lastAccountActivationRefreshAtMs;
    private bool _clockExitWaiting;
    private bool _clockExitReady;
    private DeferredUiWork _navigationRefresh;
    private bool _liveCatalogActivated;
    private LiveConfigurationProgress _liveConfigurationProgress;
    private Task<LiveCatalog> _savedLiveCatalogTask;
    private IReadOnlyList<LiveChannel> _haokanRadioSearchResults;
    private IReadOnlyList<LiveChannel> _haokanTvSearchResults = [];
    private long _radioLoadRevision;
    private bool _currentPlaybackIsRadio;
    private int _liveSelectionPendingGeneration;
    private bool _aiChatOpening;
    private int _accountLoginGeneration;
    private readonly AccountUpdateHandoff _accountUpdateHandoff = new();
    private CustomerSupport _customerSupport;
    private Process _finishedPlayerProcess;
    private readonly FocusRetention _focusRetention = new();
    private Control _musicRootReturnControl;
    private readonly ListViewportMemory _videoViewport = new();
    private readonly ListViewportMemory _musicViewport = new();
    private readonly ListViewportMemory _tvViewport = new();
    private readonly ListViewportMemory _mineViewport = new();
    private string _videoCatalogPath;
    private string _videoCatalogSource;
    private IReadOnlyList<HHKanClient.HongguoCategory> _hongguoCatalogEntries = [];
    private string _hongguoCatalogSelection;
    private int _hongguoCatalogTopIndex;
    private int _hongguoResultTopIndex;
    private bool _hongguoResultViewportSaved;
    private bool _hongguoCatalogReady;
    private readonly Button _hongguoCatalogButton = new();
    private int _progressViewRefreshGeneration;
    private Task _watchProgressSyncTask;
    private string _watchProgressSyncOwner;
    private int _watchProgressSyncGeneration;
    private bool _watchCheckpointSaved;
    private PlayHistoryItem _lastLocalWatchCheckpoint;
    private int _activeHistoryAccountGeneration;
    private Action<List<PlayHistoryItem>, bool> _refreshWatchProgressView;
    private Task _listenProgressSyncTask;
    private string _listenProgressSyncOwner;
    private int _listenProgressSyncGeneration;
    private string _activeListenHistoryOwner;
    private PlayHistoryItem _lastLocalListenCheckpoint;
    private Action<List<PlayHistoryItem>, bool> _refreshListenProgressView;
    private LocalMediaLibrary _localMediaLibrary;
    private LocalMediaBrowser _localVideoBrowser;
    private LocalMediaBrowser _localMusicBrowser;
    private bool _localVideoSelected;
    private bool _localMusicSelected;
    private bool _musicProgressMeasured;
    private CancellationTokenSource _musicPageAdvanceCts;
    private bool _musicPageAdvanceWasAutomatic;
    private string _musicSkipKey;
    private string _musicSkipOwner;
    private int _musicSkipAccountGeneration;
    private PlaybackSkipRule _musicSkip;
    private bool _musicSkipOpeningHandled;
    private bool _musicSkipEndingHandled;
    private ZheYinSpeech _notificationVoice;
    private Action<string> _notificationSpeaker;
    private string _lastNotificationText;
    private long _lastNotificationAt;
    private int _notificationGeneration;
    private Form _notificationSource;
    /// <summary>
    /// A ConditionalWeakTable does not keep its Form keys alive, so a form can still be collected
    /// after closing and its entry goes with it.
    /// </summary>
    private System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> _notificationOwners;
    private string _personalPlaylistPageId;
    private string _personalPlaylistPageName;
    private string _lastPersonalPlaylistId;
    private PersonalPlaylistContent _personalPlaylistContent;
    private MusicPageState _personalPlaylistReturnState;
    private Func<bool> _personalPlaylistCurrent;
    private Func<string, string, object, CancellationToken, Task<JsonElement>> _personalPlaylistRequest;
    private readonly Dictionary<string, long> _personalPlaylistRevisions = new();
    private bool _personalPlaylistRemoving;
    private string _lastMusicFavoriteKey;
    private MusicSong _favoriteReturnAlbum;
    private FavoritesViewState _favoritesViewState = new();
    private int _progressReportRequest;
    private readonly FlowLayoutPanel _radioPlaybackControls = new();
    private readonly Label _radioPlaybackTitle = new();
    private LiveChannel _radioPlaybackChannel;
    private CancellationTokenSource _resourceSearchCancellation;
    private bool _searchHistorySyncBusy;
    private bool _searchHistorySyncQueued;
    private Action _refreshSearchHistoryView;
    private bool _updatingVideoSourceCombo;
    private bool _sourceOrderSyncBusy;
    private bool _sourceOrderSyncQueued;
    private SourceOrderStore _sourceOrderStore;
    private System.Windows.Forms.Timer _subtitleTimer;
    private SubtitleOcr _subtitleOcr;
    private readonly SubtitleCueGate _subtitleCue = new();
    private int _subtitleGeneration;
    private int _subtitleFailures;
    private int _subtitleSpeechFailures;
    private long _subtitleNextAttempt;
    private long _subtitleLastControlVersion;
    private bool _subtitleBusy;
    private bool _subtitleSpeaking;
    private bool _subtitleFailed;
    private bool _subtitleVoiceSettingsOpen;
    private bool _subtitleSettingsSaving;
    private CancellationTokenSource _subtitleCancellation;
    private VideoResult _favoriteVideoResult;
    private int _favoriteResumeRequest;
    private readonly ContextMenuStrip _videoSearchHistoryMenu = new DialogContextMenu();
    private int _videoSearchHistoryIndex;
    private string _videoSearchHistoryDraftText;
    private bool _settingVideoSearchHistoryText;

    /// <summary>
    /// With SetLastError = true, Marshal.GetLastWin32Error can read the failure reason after
    /// RegisterHotKey or UnregisterHotKey returns false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Declared without SetLastError, so a false return gives no reason through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    /// <summary>
    /// Shows the modal profile editor for the current account and returns once it closes. A status
    /// notice appears only after a successful save.
    /// </summary>
    private async Task ShowAccountProfileDialogAsync(Form owner)
    {
        // Snapshots the login generation before any await. Every later
        // IsCurrentAccountLoginGeneration(generation) check compares against this value, so a
        // reply meant for a previous login is dropped.
        var generation = Volatile.Read(ref _accountLoginGeneration);
        // Falls back to an empty account name when there is no session. The load and save calls
        // still run with that value.
        var account = _userSession?.Username ?? "";
        // The using declaration disposes the dialog when the method returns, after ShowDialog and
        // the status notice.
        using var dialog = new CommandKeyForm
        {
            Text = "修改资料",
            Width = 440,
            Height = 245,
            StartPosition = FormStartPosition.CenterParent
        };
        // Disabled at first, like the gender choice and save button, so nothing can be edited or
        // sent before the profile (and its revision) has loaded. The nickname is limited to 120
        // characters.
        var nickname = new TextBox
        {
            Left = 116,
            Top = 20,
            Width = 270,
            AccessibleName = "昵称",
            TabIndex = 0,
            MaxLength = 120,
            Enabled = false
        };
        // The gender choice gets the same 270-pixel width as the nickname box, one row lower.
        var gender = AccountProfile.Choice("");
        gender.SetBounds(116, 65, 270, 30);
        gender.TabIndex = 1;
        gender.Enabled = false;
        var save = new Button { Left = 116, Top = 115, Width = 110, Text = "保存", TabIndex = 2, Enabled = false };
        // The back button has no Enabled = false, so it is the only control usable while the
        // profile loads.
        var back = new Button { Left = 276, Top = 115, Width = 110, Text = "返回", TabIndex = 3 };
        dialog.Controls.AddRange([
            new Label { Left = 16, Top = 24, Text = "昵称", Width = 90 }, nickname,
            new Label { Left = 16, Top = 69, Text = "性别（必选）", Width = 90 }, gender,
            save, back
        ]);
        // The optimistic-concurrency token, captured by the handlers below. It stays 0 until a
        // profile is loaded, and each save sends it as ExpectedRevision.
        long revision = 0;
        // True only while a save request is running. The FormClosing handler reads it to refuse
        // closing, and the finally block resets it.
        var busy = false;
        // Set after a successful save. It keeps the controls disabled in the finally block and,
        // once ShowDialog returns, triggers the status notice.
        var saved = false;
        // Setting e.Cancel keeps the dialog open. The closed dialog is disposed on return, so an
        // open dialog lets a running save update its controls afterwards.
        dialog.FormClosing += (_, e) =>
        {
            // 请求在途时拒绝关闭。
            if (busy)
            {
                e.Cancel = true;
            }
        };
        // Setting DialogResult on a modal form starts closing it, and that still goes through the
        // FormClosing check above.
        back.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        // Editing accelerators are limited to the nickname box, the only text field.
        dialog.SetCommandKeyHandler(k => TextEditingAccelerators.Handle(k, new Control[] { nickname }));
        // Async event lambda. Awaits resume on the UI thread, so the handler can touch the
        // dialog's controls after each request.
        save.Click += async (_, _) =>
        {
            // ValidateNickname returns an empty string when the nickname is acceptable and a
            // message otherwise. On failure, the handler returns before busy is set, so nothing is
            // sent.
            var error = AccountProfile.ValidateNickname(nickname.Text);
            if (error.Length > 0)
            {
                MessageBox.Show(dialog, error, "提示");
                UiFocus.SafeFocus(() => nickname.Focus());
                return;
            }
            // The revision last read from the server goes out as ExpectedRevision, so the server
            // can reject an edit based on an older copy.
            var request = new UpsertProfileRequest
            {
                DisplayName = nickname.Text,
                Gender = AccountProfile.ToCode((string)gender.SelectedItem),
                ExpectedRevision = revision
            };
            // busy is raised and input locked before the first await, so the dialog can't close
            // and a second click can't start a parallel save.
            busy = true;
            save.Enabled = nickname.Enabled = gender.Enabled = false;
            try
            {
                var result = await SaveAccountProfileAsync(account, request);
                // A changed login generation ends the handler here. The finally block still clears
                // busy and, because saved is false, re-enables the controls.
                if (!IsCurrentAccountLoginGeneration(generation))
                {
                    // 登录世代已切换：响应属于旧身份，不得误报成功。
                    return;
                }
                if (result.Success && result.Data != null)
                {
                    // The local copy is written fire-and-forget. Its task is discarded, so its
                    // exceptions are not observed here.
                    _ = SaveAccountProfileLocallyAsync(result.Data);
                    // Mono raises FormClosing inside the DialogResult setter, so the request must
                    // no longer count as running there.
                    busy = false;
                    // saved is set after DialogResult, so the finally block sees true and leaves
                    // the controls disabled.
                    dialog.DialogResult = DialogResult.OK;
                    saved = true;
                    return;
                }
                // Shown for every unsuccessful result. A blank server message falls back to the
                // generic failure text.
                MessageBox.Show(
                    dialog,
                    string.IsNullOrWhiteSpace(result.Message) ? "保存失败" : result.Message,
                    "提示");
                // A stale result means the server holds a newer revision. Reloading replaces the
                // fields and revision, so the user's next click submits against the current
                // version.
                if (IsStaleAccountProfileResult(result))
                {
                    // 资料已被另一端修改：取回新值并按其修订号重试。
                    var fresh = await LoadAccountProfileAsync(account);
                    if (!IsCurrentAccountLoginGeneration(generation))
                    {
                        return;
                    }
                    nickname.Text = fresh?.DisplayName ?? "";
                    AccountProfile.SelectGender(gender, fresh?.Gender);
                    // A missing profile resets the revision to 0, the same value a first-time
                    // profile starts with.
                    revision = fresh?.Revision ?? 0;
                    nickname.Enabled = gender.Enabled = save.Enabled = true;
                    UiFocus.SafeFocus(() => nickname.Focus());
                }
            }
            catch (Exception ex)
            {
                // The error is shown only if the reply still belongs to the current login and the
                // dialog still exists.
                if (IsCurrentAccountLoginGeneration(generation) && !dialog.IsDisposed)
                {
                    // Any exception from MessageBox is swallowed, so a failure while reporting an
                    // error can't escape this async handler.
                    try
                    {
                        MessageBox.Show(dialog, ex.Message, "提示");
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the early generation return, so the close
                // lock is always released.
                busy = false;
                // After any failed, stale or abandoned save, the fields become editable again for
                // another attempt.
                if (!saved)
                {
                    save.Enabled = nickname.Enabled = gender.Enabled = true;
                }
            }
        };
        // The profile is loaded only after the dialog is on screen. While it loads, only the back
        // button is usable.
        dialog.Shown += async (_, _) =>
        {
            // When the announcement board is open, the load is skipped. The fields are enabled
            // empty with revision 0, so a save goes out as if no profile existed yet.
            if (_announcementBoardOpen)
            {
                save.Enabled = nickname.Enabled = gender.Enabled = true;
                return;
            }
            try
            {
                // A null profile is handled below as empty fields and revision 0.
                var profile = await LoadAccountProfileAsync(account);
                // The result is ignored if the account changed while loading, so another user's
                // profile is never shown. The controls then stay disabled.
                if (!IsCurrentAccountLoginGeneration(generation))
                {
                    return;
                }
                nickname.Text = profile?.DisplayName ?? "";
                AccountProfile.SelectGender(gender, profile?.Gender);
                // The loaded revision becomes the ExpectedRevision for the next save.
                revision = profile?.Revision ?? 0;
                // Input is enabled only after the fields and revision are filled, so a save can't
                // send revision 0 for an existing profile.
                nickname.Enabled = gender.Enabled = save.Enabled = true;
                UiFocus.SafeFocus(() => nickname.Focus());
            }
            catch (Exception ex)
            {
                // 初始加载失败：报告错误，保存保持禁用。
                if (IsCurrentAccountLoginGeneration(generation) && !dialog.IsDisposed)
                {
                    try
                    {
                        MessageBox.Show(dialog, ex.Message, "提示");
                    }
                    catch
                    {
                    }
                }
            }
        };
        // ShowDialog runs a nested message loop until the dialog closes, and both async handlers
        // complete inside that loop.
        dialog.ShowDialog(owner);
        // The notice needs a successful save with no request still marked as running.
        if (saved && !busy)
        {
            BusinessNotice.QuietStatus(owner, "资料已保存");
        }
        // Awaiting a task that is already complete continues at once, so the returned task
        // finishes as soon as the dialog has closed.
        await Task.CompletedTask;
    }
}
