using System.Windows.Forms;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm {
    /// <summary>
    /// Records a line-quality sample only for live TV, never radio, and only while a line and an
    /// attempt are being measured. The `IsRadio != false` test also bails out when there is no
    /// current channel.
    /// </summary>
    private void ObserveLiveLineQuality(PlaybackNetworkPolicy.Progress sample) {
        if (!_currentPlaybackIsLive || _currentLiveChannel?.IsRadio != false || _liveQualityLine is null || _liveQualityAttempt is null) return;
        // Position arrives in seconds and is passed on as milliseconds, with -1 meaning unknown.
        // For example 2.5 s becomes 2500 and a missing or negative position becomes -1. A null
        // Buffering flag counts as buffering, and either the user's pause or the player's pause
        // counts as paused.
        var completed = _liveQualityAttempt.Observe(Environment.TickCount64, sample.Position is { } position && position >= 0 ? (long)(position * 1000) : -1, sample.VideoReady == true, sample.Buffering != false, _paused || sample.Paused == true);
        // Observe returns true once the attempt completes, so the quality is recorded then with
        // the measured first-frame time.
        if (completed)
            _onlineTvClient.RecordQuality(_liveQualityLine, _liveQualityOwner, _liveQualityNetwork, _liveQualityKey, true, _liveQualityAttempt.FirstFrameMs);
    }
    /// <summary>
    /// Lines are matched by PlaybackKey, not by reference, so an equivalent line from a refreshed
    /// list still matches. Returns -1 when there is no match.
    /// </summary>
    private int FindCurrentLiveLineIndex(LiveLine line) {
        // The explicitly loaded line list wins; otherwise the channel's own lines are used, and an
        // empty list when there is no channel.
        IReadOnlyList<LiveLine> lines = _currentLiveLines.Count > 0 ? _currentLiveLines : _currentLiveChannel?.Lines ?? Array.Empty<LiveLine>();
        for (var index = 0; index < lines.Count; index++)
            if (lines[index].PlaybackKey == line.PlaybackKey) return index;
        return -1;
    }
    private async Task PlayReplayProgramAsync(TvReplayProgram program) {
        if (!program.CanRequestPlayback) { Announce("这条回看暂时没有可用播放地址。"); return; }
        // Every value that defines this request is captured before the first await. Current() can
        // then reject the result if the user switched channel, date, mode, list, account or
        // playback while the VIP check or URL lookup was pending.
        var requestGeneration = BeginPlaybackRequest();
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        var control = _playbackControlVersion;
        var searchRequest = _haokanSearchRequestId;
        var channel = _currentLiveChannel;
        var date = _currentReplayDate;
        var mode = _haokanMode;
        var list = _currentReplayPrograms;
        var owner = _userSession?.Username ?? "";
        if (!await EnsureVipForPlaybackOrDownloadAsync(this)) return;
        // The replay list is compared by reference, so reloading the same programs still counts as
        // a change and drops this request.
        bool Current() => searchRequest == _haokanSearchRequestId && _playbackControlVersion == control && IsCurrentPlaybackRequest(requestGeneration) && IsCurrentAccountPlaybackRequest(accountGeneration) && SameChannel(_currentLiveChannel, channel) && _currentReplayDate == date && _haokanMode == mode && ReferenceEquals(_currentReplayPrograms, list) && string.Equals(_userSession?.Username ?? "", owner, StringComparison.Ordinal) && !_appClosing && !Disposing;
        if (!Current()) return;
        SetPassiveStatus("正在获取回看地址。");
        IReadOnlyList<string> urls;
        try { urls = await ResolveReplayPlaybackUrlsAsync(program, requestGeneration, Current); }
        catch (Exception ex) { if (Current()) Announce("回看地址获取失败：" + ex.Message); return; }
        if (!Current()) return;
        var playback = urls.FirstOrDefault() ?? "";
        if (playback.Length == 0) { Announce("这条回看暂时没有可用播放地址。"); return; }
        // The record is rebuilt with the freshly resolved URLs. The first URL plays, and the rest
        // stay on the program.
        program = program with { ReplayUrls = urls, CanPlay = true };
        // The restart counter is reset for the new replay.
        _replayRestartCount = 0;
        // Only channel IDs starting with "cctv" (case-insensitive) get the cctv.com referer and
        // origin. Other channels send them empty, and every channel sends the same mobile user
        // agent.
        _currentPlaybackHeaders = new LiveRequestHeaders(program.ChannelId.StartsWith("cctv", StringComparison.OrdinalIgnoreCase) ? "https://tv.cctv.com/" : "", program.ChannelId.StartsWith("cctv", StringComparison.OrdinalIgnoreCase) ? "https://tv.cctv.com" : "", "Mozilla/5.0 (Linux; Android) AppleWebKit/537.36 Chrome/125 Safari/537.36", "");
        // The flags are set before PrepareNonMusicPlayback runs, so that it sees a replay and not
        // a live stream.
        _currentPlaybackIsLive = false; _currentPlaybackIsReplay = true; PrepareNonMusicPlayback();
        var title = program.ChannelName + " " + (string.IsNullOrWhiteSpace(program.Title) ? "回看" : program.Title);
        _currentVideoTitle = title; _currentDetailUrl = program.ShareUrl;
        var episode = new Episode(string.IsNullOrWhiteSpace(program.Title) ? "回看" : program.Title, playback);
        // The replay is wrapped as a one-episode source, so all episode indexes are 0.
        var source = new SourceLine("回看", [episode]);
        _currentSource = source; _playbackSource = source; _currentEpisode = episode; _selectedEpisodeIndex = 0; _playbackEpisodeIndex = 0;
        StartPlayback(episode, playback, "", source, 0, 0, 0, null, null);
    }
    private async Task<IReadOnlyList<string>> ResolveReplayPlaybackUrlsAsync(TvReplayProgram program, int requestGeneration, Func<bool> isCurrent) {
        // Returns empty instead of throwing when the request is already stale. The caller then
        // treats it as "no playback address".
        if (!isCurrent() || !IsCurrentPlaybackRequest(requestGeneration)) return Array.Empty<string>();
        // The 12-second token serves both as the timeout and as the handle that newer loads
        // cancel.
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try {
            // Cancels any earlier line load and registers this token, so starting a newer load
            // cancels this one.
            CancelHaokanLineLoad(); _haokanLineLoadCts = timeout;
            // The current-check and the swap of the shared resolve token happen under one lock. A
            // newer request can therefore not slip in between, and a stale request cancels only
            // its own token.
            lock (_videoPlaybackResolveLock) {
                if (!isCurrent() || !IsCurrentPlaybackRequest(requestGeneration)) timeout.Cancel();
                else { _videoPlaybackResolveCts?.Cancel(); _videoPlaybackResolveCts = timeout; }
            }
            try {
                var urls = await _tvReplayClient.ResolveFreshReplayProgramUrlsAsync(program, timeout.Token);
                // A result that arrives after supersession or cancellation is discarded as empty.
                return !isCurrent() || timeout.IsCancellationRequested ? Array.Empty<string>() : urls;
            } catch (OperationCanceledException) when (!isCurrent()) {
                return Array.Empty<string>();
            } catch (OperationCanceledException) when (timeout.IsCancellationRequested) {
                throw new TimeoutException("回看地址获取超时，请重试。");
            } finally {
                // Fields are cleared only if they still hold this token, so a newer request's
                // token is never wiped.
                if (_haokanLineLoadCts == timeout) _haokanLineLoadCts = null;
                lock (_videoPlaybackResolveLock) if (_videoPlaybackResolveCts == timeout) _videoPlaybackResolveCts = null;
            }
        } finally {
            // The token is disposed only after the finally above has unregistered it, so no field
            // keeps a disposed source.
            timeout.Dispose();
        }
    }
    /// <summary>
    /// The field is cleared before Cancel, so callbacks triggered by cancellation never see the
    /// cancelled source.
    /// </summary>
    private void CancelHaokanLineLoad() {
        var pending = _haokanLineLoadCts;
        _haokanLineLoadCts = null;
        pending?.Cancel();
    }
    /// <summary>
    /// By default, replacing the list cancels any pending line load for the old items. The caller
    /// can pass preserveLineRequest to keep it running, and focusList to move focus to the list.
    /// </summary>
    private void SetHaokanItems(IEnumerable<HaokanListItem> items, bool preserveLineRequest = false, bool focusList = false) {
        if (!preserveLineRequest) CancelHaokanLineLoad();
        _haokanItems = items.ToList();
        // The items are copied into a list first, so later changes to the caller's sequence do not
        // affect the viewport.
        _tvViewport.Replace(_haokanList, HaokanFocusContext(), _haokanItems.Cast<object>(), 0, HaokanFocusKey, true);
        if (focusList) _haokanList.Focus();
    }
    private void RefreshMineList(bool accountRefreshing = false) {
        _mineViewport.Replace(_mineList, "mine", [ accountRefreshing ? MineAccountRefreshingRowText() : MineAccountRowText(), "消息", "我看的", "我听的", "我的歌单", "我的收藏", "下载管理", "设置", "软件帮助", "关于" ], _lastMineIndex, restorePosition: true);
    }
    /// <summary>
    /// A session without a token counts as logged out.
    /// </summary>
    private string MineAccountRowText() => _userSession is not null && !string.IsNullOrWhiteSpace(_userSession.Token) ? AccountDisplayName() + "，" + VipDisplayText(_userSession) : "用户未登录";
    /// <summary>
    /// The display name is tried first, then the nickname, then the generic fallback name.
    /// </summary>
    private string AccountDisplayName() => _userSession is not null && !string.IsNullOrWhiteSpace(_userSession.DisplayName) ? _userSession.DisplayName : _userSession is not null && !string.IsNullOrWhiteSpace(_userSession.Nickname) ? _userSession.Nickname : "好追用户";
    private string MineAccountRefreshingRowText() => MineAccountRowText();
    private async Task ActivateMineSelectionAsync() {
        var selected = _mineList.SelectedItem?.ToString() ?? "";
        // The account row is matched by index, not by text, because its text varies with login
        // state.
        if (_mineList.SelectedIndex == 0) await ShowUserCenterDialogAsync();
        else if (selected == "消息") await ShowUserChatDialogAsync(this);
        else if (selected == "我看的") ShowPlayHistoryDialog(PlayHistoryCategory.Video);
        else if (selected == "我听的") ShowPlayHistoryDialog(PlayHistoryCategory.Music);
        else if (selected == "我的收藏") await ShowPersonalPlaylistsAsync(favorites: true);
        else if (selected == "我的歌单") await ShowPersonalPlaylistsAsync(favorites: false);
        else if (selected == "下载管理") await ShowDownloadManagerAsync();
        else if (selected == "设置") ShowSettingsDialog();
        else if (selected == "软件帮助") ShowHelpDialog();
        else if (selected == "关于") ShowAboutDialog();
    }
    private void ActivateToolsSelection() {
        // Ignored unless the tools page is showing, for example when a stale key event arrives
        // after the page was switched.
        if (!ReferenceEquals(CurrentMainPage, _toolsTab)) return;
        var selectedIndex = _toolsList.SelectedIndex;
        var selectedText = _toolsList.SelectedItem?.ToString() ?? "";
        // These tools are started without being awaited and return at once, so the selection
        // restore at the end is skipped for them.
        if (selectedText == "AI聊天") { ShowAiChatDialogAsync(); return; }
        if (selectedText == "豆包音频生成") { ShowDoubaoAudioAsync(); return; }
        if (selectedText == "斗地主") { ShowDoudizhu(); return; }
        if (selectedText == "象棋") { ShowXiangqi(); return; }
        if (selectedText == "直链工具") { ShowDirectFilesAsync(); return; }
        if (selectedText == "疯狂幸运抽") { ShowLuckyDrawAsync(); return; }
        if (selectedText == "好追时钟") ShowHaozhuiClockDialog();
        else if (selectedText == "听歌识曲") {
            // The excerpt is read and the cancel check made before starting() is called, so the
            // form shows the recognition stage only after reading succeeded.
            using var recognitionForm = new MusicRecognitionForm(async (path, starting, token) => {
                var excerpt = await MusicRecognition.ReadExcerptAsync(path, token);
                token.ThrowIfCancellationRequested();
                starting();
                return await _apiClient.RecognizeMusicAsync(excerpt, token).ConfigureAwait(false);
            });
            ApplyTheme(recognitionForm);
            recognitionForm.ShowDialog(this);
        }
        // Modal tools end here. Selection and focus are restored only if the form is alive and the
        // tools page is still current.
        if (!IsDisposed && ReferenceEquals(CurrentMainPage, _toolsTab)) { RestoreListSelectionOnly(_toolsList, selectedIndex); _toolsList.Focus(); }
    }
    private async Task ShowAiChatDialogAsync() {
        // Re-entrancy guard that stops a double activation from opening two chat windows.
        if (_aiChatOpening) return;
        _aiChatOpening = true;
        try {
            var ownerSession = await RequireFreshUserSessionAsync(this);
            if (ownerSession is null || string.IsNullOrWhiteSpace(ownerSession.Token) || IsDisposed) return;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            var models = new AiConversationModelScope { generation = generation, ownerSession = ownerSession, form = this };
            // The account closure lets the chat form see when the login changes or a different
            // user signs in, so it stops using the old session.
            using var form = new AiConversationListForm(new AiConversationAccount(_apiClient, GetFreshUserSessionForBackgroundAsync, () => !IsDisposed && Volatile.Read(ref _accountLoginGeneration) == generation && _userSession is not null && string.Equals(_userSession.Username, ownerSession.Username, StringComparison.Ordinal)), sound => PlaySoundFile(sound, false), models.SavedModel, models.SaveModel);
            ApplyTheme(form);
            form.ShowDialog(this);
        } catch (Exception error) {
            if (!IsDisposed) ThemedMessageBox.Show(this, error.Message, "AI聊天", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } finally {
            _aiChatOpening = false;
            // Focus returns to the chat item whether opening succeeded or failed.
            if (!IsDisposed && ReferenceEquals(CurrentMainPage, _toolsTab)) { _toolsList.SelectedItem = "AI聊天"; _toolsList.Focus(); }
        }
    }
    /// <summary>
    /// Runs on the UI thread. The ban applies only when the failed token matches the current
    /// session's token, so a late error from an earlier login cannot log out a newer account.
    /// </summary>
    private void HandleAccountBan(string failedToken, HaoZhuiApiClient.ApiException error) => RunOnUi(() => {
        if (_appClosing || !AccountSessionPolicy.MatchesAccessToken(_userSession, failedToken)) return;
        _accountPlaybackBlocked = true;
        ClearUserSessionAndInvalidateLiveCatalog();
        // Playback is stopped after the session is cleared, with playback marked as blocked, so
        // playback cannot restart under the banned account.
        StopCurrentPlayback(true);
        CancelAutoMusicAnalysis(true);
        RefreshMineList();
        // The window is restored from the tray and un-minimized so the warning is seen.
        if (!Visible) RestoreFromTray();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        ThemedMessageBox.Show(ActiveForm ?? this, error.Message, "登录受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    });
    // Repeat: the clock settings dialog again, written against settings snapshot, store and chime policy types nothing has; built: .Clock ShowHaozhuiClockChimeSettings over .devsettings-format ClockSettingsScope.
#if NEVER_DEFINED_REPEAT
    private void ShowHaozhuiClockChimeSettings() {
        using var dialog = new CommandKeyForm{Text = "好追时钟", Width = 560, Height = 520, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false};
        // The owner and login generation are captured so the handlers can detect an account switch
        // while the dialog is open.
        var settingsOwner = ClockAccount;
        var settingsGeneration = Volatile.Read(ref _accountLoginGeneration);
        var settingsClosed = false;
        dialog.FormClosed += (_, _) => settingsClosed = true;
        var schemeLabel = new Label{Left = 16, Top = 18, Width = 120, Text = "自动报时方案"};
        var scheme = new PresentationComboBox{Left = 145, Top = 14, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "自动报时方案", TabIndex = 0};
        scheme.Items.AddRange(["关闭", "方案一，只播整点小时", "方案二，完整报时"]);
        // Stored values are clamped so out-of-range settings still select a valid item: scheme
        // 0–2, hours 0–23.
        scheme.SelectedIndex = Math.Clamp(_settings.ClockAutomaticScheme, 0, 2);
        var startLabel = new Label{Left = 16, Top = 58, Width = 120, Text = "报时开始时间"};
        var start = new PresentationComboBox{Left = 145, Top = 54, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "报时开始时间", TabIndex = 1};
        start.Items.AddRange(Enumerable.Range(0, 24).Select(hour => hour + "点").ToArray());
        start.SelectedIndex = Math.Clamp(_settings.ClockStartHour, 0, 23);
        var endLabel = new Label{Left = 250, Top = 58, Width = 120, Text = "报时结束时间"};
        var end = new PresentationComboBox{Left = 375, Top = 54, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "报时结束时间", TabIndex = 2};
        end.Items.AddRange(Enumerable.Range(0, 24).Select(hour => hour + "点").ToArray());
        end.SelectedIndex = Math.Clamp(_settings.ClockEndHour, 0, 23);
        var shortcut = new Label{Left = 16, Top = 94, Width = 500, Height = 28, Text = "立即报时快捷键：" + ShortcutDisplay(ShortcutKeysFor(ShortcutHaozhuiClock)), AccessibleName = "立即报时快捷键：" + ShortcutDisplay(ShortcutKeysFor(ShortcutHaozhuiClock))};
        var twelveHour = new CheckBox{Left = 16, Top = 124, AutoSize = true, Text = "12小时制报时", AccessibleName = "12小时制报时", Checked = _settings.ClockTwelveHour, TabIndex = 3};
        var status = new TextBox{Left = 16, Top = 164, Width = 510, Height = 120, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "好追时钟状态", TabIndex = 4};
        var save = new Button{Left = 16, Top = 296, Width = 110, Height = 34, Text = "保存设置", TabIndex = 5};
        var announceNow = new Button{Left = 136, Top = 296, Width = 110, Height = 34, Text = "立即报时", TabIndex = 6};
        var preview = new Button{Left = 256, Top = 296, Width = 110, Height = 34, Text = "试听方案", TabIndex = 7};
        var download = new Button{Left = 376, Top = 296, Width = 150, Height = 34, Text = "下载并校验素材", TabIndex = 8};
        var shortcutButton = new Button{Left = 16, Top = 342, Width = 150, Height = 34, Text = "设置快捷键", TabIndex = 9};
        var close = new Button{Left = 176, Top = 342, Width = 100, Height = 34, Text = "关闭", DialogResult = DialogResult.Cancel, TabIndex = 10};
        bool savingClockSettings = false;
        save.Click += (_, _) => {
            // Guards against a re-entrant save, for example a nested message loop from the error
            // box.
            if (savingClockSettings) return;
            savingClockSettings = true;
            try {
                if (!ClockSettingsStillCurrent()) { dialog.Close(); return; }
                // Any automatic scheme forces 12-hour mode, and the user is told about it.
                if (scheme.SelectedIndex > 0 && !twelveHour.Checked) {
                    twelveHour.Checked = true;
                    Announce("已启用12小时制报时。");
                }
                // The last automatic slot is carried over, so saving does not make an
                // already-announced hour play again.
                var draft = HaozhuiClockChimeSettingsSnapshot.FromControls(scheme.SelectedIndex, start.SelectedIndex, end.SelectedIndex, twelveHour.Checked, _settings.ClockLastAutomaticSlot);
                var stored = HaozhuiClockSettingsStore.Save(draft);
                // The store's returned values are copied, not the draft's, because the store may
                // normalize them.
                _settings = _settings with { ClockAutomaticScheme = stored.AutomaticScheme };
                _settings = _settings with { ClockStartHour = stored.StartHour };
                _settings = _settings with { ClockEndHour = stored.EndHour };
                _settings = _settings with { ClockLastAutomaticSlot = stored.LastAutomaticSlot };
                _settings = _settings with { ClockTwelveHour = stored.TwelveHour };
                ClockTwelveHour = _settings.ClockTwelveHour;
                // The next hour is reset, so the scheduler stays idle until it is reconciled
                // again.
                _haozhuiClockNextHour = default;
                // While a chime is playing, its status text is left alone.
                if (_haozhuiClockPlaybackCts is null) _haozhuiClockRecentResult = "报时设置已保存";
                // Settings are saved even if the dialog closed or the account changed in the
                // meantime; only the announcement is skipped.
                if (settingsClosed || IsDisposed || dialog.IsDisposed || Volatile.Read(ref _accountLoginGeneration) != settingsGeneration) return;
                Announce(_haozhuiClockPlaybackCts is null ? "报时设置已保存。" : "报时设置已保存，上一轮播放中的设置将在未来提示轮次生效。");
            } catch (Exception ex) {
                if (!ReferenceEquals(settingsOwner, ClockAccount)) { dialog.Close(); return; }
                ThemedMessageBox.Show(dialog, ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } finally { savingClockSettings = false; }
        };
        announceNow.Click += (_, _) => {
            var task = RequestHaozhuiClockAsync(ClockTrigger.Manual, DateTimeOffset.Now);
            // Manual requests are not awaited, so faults are only logged.
            _ = task.ContinueWith(completed => {
                if (completed.Exception is { } exception) DiagnosticLog.Write("clock.manual", exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        };
        preview.Click += async (_, _) => {
            if (!ClockSettingsStillCurrent()) { dialog.Close(); return; }
            var owner = ClockAccount;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            var settingsGeneration = this.settingsGeneration;
            try {
                preview.Enabled = false;
                // The queue is built for a fixed 6:00 sample time. Only the selected scheme and
                // hours vary, and the current time is not used.
                var queue = HaozhuiClockChimePolicy.BuildQueue(new DateTimeOffset(2000, 1, 1, 6, 0, 0, TimeSpan.Zero), new HaozhuiClockChimeSettingsSnapshot(scheme.SelectedIndex, start.SelectedIndex, end.SelectedIndex, twelveHour.Checked)) with {Purpose = HaozhuiClockSequencePurpose.Preview};
                // An empty queue still gives an audible preview, through the turtle-only sound.
                if (queue.Sequence.Count == 0) await PlayClockTurtleOnlyPreviewAsync(this);
                else {
                    var result = await PlayClockQueueAsync(queue, CancellationToken.None, generation, owner, settingsGeneration);
                    if (ReferenceEquals(owner, ClockAccount)) Announce(result switch { ClockPlaybackResult.Completed => "相关报时方案试听已完成。", ClockPlaybackResult.Stopped => "报时试听已停止。", ClockPlaybackResult.Skipped => "报时试听被当前播放或课程忙碌状态跳过。", _ => "报时试听失败，相关素材未通过校验。" });
                }
            } catch (Exception ex) { if (ReferenceEquals(owner, ClockAccount)) ThemedMessageBox.Show(dialog, ex.Message, "试听失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { preview.Enabled = !_appClosing && !IsDisposed && !dialog.IsDisposed && ReferenceEquals(owner, ClockAccount); }
        };
        download.Click += async (_, _) => {
            if (!ClockSettingsStillCurrent()) { dialog.Close(); return; }
            var owner = ClockAccount;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            var settingsGeneration = this.settingsGeneration;
            // Completion is announced only if the account, the login and the settings generation
            // are all unchanged.
            try { download.Enabled = false; await HaozhuiClockMaterialRepository.EnsureReadyAsync(); if (ReferenceEquals(owner, ClockAccount) && generation == Volatile.Read(ref _accountLoginGeneration) && settingsGeneration == this.settingsGeneration) Announce("报时素材下载并校验完成。"); }
            catch (Exception ex) { if (ReferenceEquals(owner, ClockAccount) && generation == Volatile.Read(ref _accountLoginGeneration) && settingsGeneration == this.settingsGeneration) ThemedMessageBox.Show(dialog, ex.Message, "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { download.Enabled = !_appClosing && !IsDisposed && !dialog.IsDisposed && ReferenceEquals(owner, ClockAccount); }
        };
        shortcutButton.Click += (_, _) => {
            ShowShortcutCaptureDialog(dialog, ShortcutDefinitionFor(ShortcutHaozhuiClock)!);
            shortcut.Text = "立即报时快捷键：" + ShortcutDisplay(ShortcutKeysFor(ShortcutHaozhuiClock));
            shortcut.AccessibleName = shortcut.Text;
            status.Text = shortcut.Text;
        };
        // Repeat: the same button written against another shortcut model (key chords with an F6
        // command key, ShortcutSettingsForm, Settings.Instance) that nothing has; built above, the
        // clock shortcut is captured by ShowShortcutCaptureDialog like every other action.
#if NEVER_DEFINED_REPEAT
        shortcutButton.Click += (_, _) => {
            using var shortcutDialog = ShortcutSettingsForm.Single(dialog, "好追时钟", _settings, _settings.ShortcutKeysHaozhuiClock);
            ApplyTheme(shortcutDialog);
            if (shortcutDialog.ShowDialog(dialog) != DialogResult.OK) return;
            var selectedKeys = shortcutDialog.SelectedKeys;
            // Choosing exactly F6+T turns on the audio clock and adds an extra note to the spoken
            // label.
            string downloadSounds = ShortcutRegistration.NormalizeKeys(new Keys[] { Keys.F6, Keys.T }) == ShortcutRegistration.NormalizeKeys(selectedKeys) ? "手动下载报音资料时间到整点报时(需增强声音)" : "";
            bool TryApply() {
                try {
                    ApplyShortcuts(selectedKeys);
                    if (downloadSounds.Length > 0) Settings.Instance.AudioClockEnabled = true;
                    SaveSettingsQuietly();
                    shortcut.Text = "立即报时快捷键：" + ShortcutDisplay(_settings.ShortcutKeysHaozhuiClock);
                    shortcut.AccessibleName = shortcut.Text;
                    if (downloadSounds.Length > 0) shortcut.AccessibleName += "," + downloadSounds;
                    status.Text = "立即报时快捷键：" + ShortcutDisplay(_settings.ShortcutKeysHaozhuiClock);
                    Announce(shortcut.AccessibleName);
                    return true;
                }
                catch (Exception ex) { ThemedMessageBox.Show(dialog, ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            }
            // The key conflicts with the command key, so the change is applied only after the user
            // confirms.
            if (ShortcutRegistration.ConflictsCommandKey(selectedKeys)) ConfirmActionAsync(dialog, "将取消" + ShortcutRegistration.FriendlyCommandKeyName(Keys.F6) + "，并把" + (selectedKeys.Contains(Keys.F6) ? "" : ShortcutDisplay(selectedKeys) + "设置为" + ShortcutRegistration.FriendlyCommandKeyName(Keys.F6) + "；") + "新的快捷键将生效，确定保存吗？", () => { TryApply(); });
            else TryApply();
        };
#endif
        scheme.SelectedIndexChanged += (_, _) => {
            // Mirrors the save rule: an automatic scheme forces 12-hour mode.
            if (scheme.SelectedIndex > 0 && !twelveHour.Checked) twelveHour.Checked = true;
            // Save stays disabled while the controls match the stored settings.
            bool identical = _settings.ClockAutomaticScheme == scheme.SelectedIndex && _settings.ClockStartHour == start.SelectedIndex && _settings.ClockEndHour == end.SelectedIndex && _settings.ClockTwelveHour == twelveHour.Checked;
            save.Enabled = !identical;
        };
        start.SelectedIndexChanged += (_, _) => save.Enabled = !(_settings.ClockAutomaticScheme == scheme.SelectedIndex && _settings.ClockStartHour == start.SelectedIndex && _settings.ClockEndHour == end.SelectedIndex && _settings.ClockTwelveHour == twelveHour.Checked);
        end.SelectedIndexChanged += (_, _) => save.Enabled = !(_settings.ClockAutomaticScheme == scheme.SelectedIndex && _settings.ClockStartHour == start.SelectedIndex && _settings.ClockEndHour == end.SelectedIndex && _settings.ClockTwelveHour == twelveHour.Checked);
        dialog.Controls.AddRange([schemeLabel, scheme, startLabel, start, endLabel, end, shortcut, twelveHour, status, save, announceNow, preview, download, shortcutButton, close]);
        dialog.CancelButton = close;
        // Opening the dialog reads the status and starts the manual announcement sequence, unless
        // the account changed first.
        dialog.Shown += (_, _) => { if (ClockSettingsStillCurrent()) { announceNow.Focus(); Announce(status.Text); _ = ManualHaozhuiClockAnnouncementSequenceAsync(this); } else dialog.Close(); };
        dialog.ShowDialog(this);
    }
#endif
    private void ReconcileHaozhuiClockSchedule(bool allowCatchUp) {
        var now = DateTimeOffset.Now;
        // Start of the current hour in local time, keeping its offset.
        var hour = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Offset);
        _haozhuiClockNextHour = HaozhuiClockPolicy.NextHour(now);
        // On catch-up, the current hour is played once only if the scheme is on, the hour is in
        // range, and the policy says that slot was missed.
        if (allowCatchUp && _settings.ClockAutomaticScheme != 0 && HaozhuiClockPolicy.IsHourEnabled(Math.Clamp(_settings.ClockStartHour, 0, 23), Math.Clamp(_settings.ClockEndHour, 0, 23), hour.Hour) && HaozhuiClockPolicy.ShouldCatchUp(now, hour, _settings.ClockLastAutomaticSlot))
            _ = RequestHaozhuiClockAsync(ClockTrigger.Automatic, hour);
    }
    private async Task CheckHaozhuiClockScheduleAsync() {
        if (_appClosing || _networkTimeSyncBusy || _settings.ClockAutomaticScheme == 0) return;
        var now = DateTimeOffset.Now;
        // A default next hour means "not scheduled", so nothing fires until it is reconciled.
        if ((_haozhuiClockNextHour == default) || now < _haozhuiClockNextHour) return;
        var hour = _haozhuiClockNextHour;
        // The next hour is taken from now, not from the missed hour, so a long gap fires once
        // instead of once per missed hour.
        _haozhuiClockNextHour = HaozhuiClockPolicy.NextHour(now);
        await RequestHaozhuiClockAsync(ClockTrigger.Automatic, hour);
    }
    private async Task PlayHaozhuiClockQueueAsync(IReadOnlyList<string> queue, CancellationToken cancellationToken) {
        foreach (var asset in queue) {
            cancellationToken.ThrowIfCancellationRequested();
            var file = HaozhuiClockMaterialRepository.LocalFile(asset);
            if (!File.Exists(file)) throw new FileNotFoundException("缺少报时素材。", asset);
            // Each asset gets a unique MCI alias, so a stop from StopHaozhuiClock closes only the
            // clip that is playing.
            var alias = "haozhui_clock_" + Guid.NewGuid().ToString("N");
            _haozhuiClockAlias = alias;
            try {
                if (!Mci("open \"" + Utils.EscapeMci(file) + "\" type mpegvideo alias " + alias) || !Mci("play " + alias))
                    throw new InvalidOperationException("无法播放报时素材。");
                // Each clip is polled for at most 30 seconds, then closed anyway.
                var deadline = DateTimeOffset.Now.AddSeconds(30);
                while (DateTimeOffset.Now < deadline) {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (MciStatus(alias, "mode").Equals("stopped", StringComparison.OrdinalIgnoreCase)) break;
                    await Task.Delay(100, cancellationToken);
                }
            } finally {
                // The clip is always stopped and closed, even on cancellation or failure. The
                // shared alias is cleared only if it is still this one.
                Mci("stop " + alias);
                Mci("close " + alias);
                if (_haozhuiClockAlias == alias) _haozhuiClockAlias = "";
            }
        }
    }
    private void StopHaozhuiClock() {
        // The fields are detached first, so a second Stop call, or a Stop during cancellation
        // callbacks, finds nothing to stop twice.
        var playback = _haozhuiClockPlaybackCts;
        var volumeLease = _haozhuiClockVolumeLease;
        _haozhuiClockPlaybackCts = null;
        _haozhuiClockVolumeLease = null;
        try {
            // Cancel errors are swallowed, so the MCI close and the gate release below still run.
            try { playback?.Cancel(); } catch { }
            var alias = _haozhuiClockAlias;
            if (alias.Length > 0) {
                Mci("stop " + alias);
                Mci("close " + alias);
                _haozhuiClockAlias = "";
            }
            if (playback is not null) _haozhuiClockRecentResult = "报时已停止";
        } finally {
            try { volumeLease?.Dispose(); }
            finally { _haozhuiClockGate.Finish(DateTimeOffset.Now); }
        }
    }
    private async Task ShowUserCenterDialogAsync() {
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token)) {
            await ShowLoginDialogAsync(this);
            // After a successful login the method runs again to show the center. It does not
            // recurse when login was cancelled.
            if (_userSession is not null && !string.IsNullOrWhiteSpace(_userSession.Token)) await ShowUserCenterDialogAsync();
            return;
        }
        // The session may be cleared by the refresh, so it is checked again before use.
        await RefreshCurrentUserSessionAsync(this, true, false);
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token)) return;
        var accountOwner = _userSession;
        var accountGeneration = Volatile.Read(ref _accountLoginGeneration);
        // The chat account becomes invalid when the login changes or another user signs in.
        var account = new AiConversationAccount(_apiClient, GetFreshUserSessionForBackgroundAsync, () => !IsDisposed && Volatile.Read(ref _accountLoginGeneration) == accountGeneration && _userSession is not null && string.Equals(_userSession.Username, accountOwner.Username, StringComparison.Ordinal));
        using var dialog = new CommandKeyForm{Text = "账号入口", Width = 460, Height = 560, MinimumSize = new Size(360, 300), StartPosition = FormStartPosition.CenterParent};
        var name = new TextBox{ReadOnly = true, Text = AccountDisplayName(), AccessibleName = "用户名", TabIndex = 0};
        var vip = new TextBox{ReadOnly = true, Multiline = true, WordWrap = true, Text = VipDisplayText(_userSession), AccessibleName = "会员状态", TabIndex = 1};
        var aiEntry = AiPaidChat.AccountEntry(dialog, account, 2, null);
        // Devices and profile editing are offered only to accounts without a display name.
        var devices = new Button{Text = "附属设备", AccessibleName = "附属设备", TabIndex = 3, Visible = string.IsNullOrWhiteSpace(_userSession.DisplayName)};
        var openVip = new Button{Text = "管理中心", AccessibleName = "管理中心", TabIndex = 4, Visible = _userSession.CanManageVip};
        var editProfile = new Button{Text = "修改资料", AccessibleName = "修改昵称和性别", Visible = string.IsNullOrWhiteSpace(_userSession.DisplayName)};
        editProfile.Click += async (_, _) => { await ShowAccountProfileDialogAsync(dialog); if (!dialog.IsDisposed) name.Text = AccountDisplayName(); };
        var logout = new Button{Text = "退出账号", AccessibleName = "退出账号", TabIndex = 5};
        var close = new Button{Text = "关闭", AccessibleName = "关闭", TabIndex = 6};
        devices.Click += async (_, _) => await ShowSecondaryDevicesDialogAsync(dialog);
        openVip.Click += async (_, _) => await ShowManagerCenterDialogAsync(dialog);
        logout.Click += async (_, _) => await LogoutFromUserCenterAsync(dialog, accountOwner, accountGeneration);
        close.Click += (_, _) => dialog.Close();
        CustomerSupportPages.AddUserCenterContent(dialog, CustomerSupportPanel(dialog, "user_center"), new Control[]{name, editProfile, vip, aiEntry, devices, openVip, logout, close});
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) => name.Focus();
        dialog.ShowDialog(this);
    }
}
