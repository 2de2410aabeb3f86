/*
 * Builds the tool pages reached from the main window: a modal notice board, single-instance tool
 * windows, a novel reader tab with media-key support, and a background loop that reports what the
 * user is doing. Each tool opener first checks for an open live window and reuses it, then sets an
 * opening flag so a second click during the login await does nothing. It captures the login
 * generation and username, and hands the new window a callback that stays true only while both are
 * unchanged. Background work (activity reports, lucky-tool polling, reading sync) checks the same
 * pair after each await and drops stale results.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Media;
using System.Windows.Forms.Automation;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Shows the notices in a modal window and blocks until it closes. The window's token is
    /// cancelled on close, so a load still running stops its requests and leaves the buttons
    /// disabled. _announcementBoardOpen is true only while the dialog is up.
    /// </summary>
    private void ShowAnnouncementBoard() {
        using var window = new CommandKeyForm { Text = "公告栏", Width = 660, Height = 520, StartPosition = FormStartPosition.CenterParent, KeyPreview = true };
        using var closed = new CancellationTokenSource();
        var back = new Button { Text = "返回", Dock = DockStyle.Top, Height = 38, TabIndex = 0 };
        var refresh = new Button { Text = "刷新公告", Dock = DockStyle.Top, Height = 38, TabIndex = 1 };
        var status = new Label { Text = "正在读取公告…", Dock = DockStyle.Top, Height = 28, TabStop = false };
        var list = new PresentationListBox { Dock = DockStyle.Fill, AccessibleName = "公告列表", TabIndex = 2 };
        var open = new Button { Text = "查看公告", Dock = DockStyle.Bottom, Height = 38, TabIndex = 3 };
        window.Controls.Add(list); window.Controls.Add(open); window.Controls.Add(status); window.Controls.Add(refresh); window.Controls.Add(back);
        var rows = Array.Empty<AnnouncementItem>(); var busy = false;
        // async void because it runs from event handlers; busy stops a refresh click from starting
        // a second load while one is awaiting.
        async void load() {
            if (busy) return;
            busy = true; refresh.Enabled = false; open.Enabled = false; status.Text = "正在读取公告…";
            try {
                // Without a session the throw goes to the catch, which shows the message and sets
                // the failure status.
                var session = _userSession ?? throw new InvalidOperationException("请先登录好追账号后再查看公告。");
                rows = await _apiClient.AnnouncementsAsync(session, closed.Token);
                // If no fetched notice matches the session's read marker, the server is told to
                // mark the notices read before the list is filled.
                if (!rows.Any(row => row.Id == session.AnnouncementRead)) await _apiClient.MarkAnnouncementReadAsync(session, closed.Token);
                var selected = list.SelectedIndex; list.Items.Clear();
                // Each row starts with its time, or with the read label when its Id equals the
                // session's read marker, then the title.
                foreach (var row in rows) list.Items.Add((row.Id == session.AnnouncementRead ? "已读" : row.Time).TrimEnd() + "．" + row.Title);
                // Keeps the earlier selection if that index still exists after the refill;
                // otherwise the first row is selected, or nothing when the list is empty.
                if (selected >= 0 && selected < list.Items.Count) list.SelectedIndex = selected; else if (list.Items.Count > 0) list.SelectedIndex = 0;
                status.Text = rows.Length == 0 ? "暂时没有公告。" : $"公告共 {rows.Length} 条。";
            } catch (Exception exception) { UserMessage.ShowFailure(exception); status.Text = "公告读取失败，请稍后刷新。"; }
            finally { busy = false; refresh.Enabled = !closed.IsCancellationRequested; open.Enabled = !closed.IsCancellationRequested && list.SelectedIndex >= 0; window.AcceptButton = rows.Length > 0 && list.Focused ? open : null; }
        }
        // rows and the list are filled together, so the index maps straight into rows; the range
        // check covers an empty list or a selection made before a refresh.
        void view() {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= rows.Length) return;
            var row = rows[list.SelectedIndex];
            var text = row.Time + Environment.NewLine + Environment.NewLine + row.Title + Environment.NewLine + Environment.NewLine + row.Content;
            CommandKeyForm.ShowDetail(this, "公告", text);
        }
        back.Click += (_, _) => window.Close(); refresh.Click += (_, _) => load(); open.Click += (_, _) => view();
        list.DoubleClick += (_, _) => view();
        // Left or Backspace in the list closes the window. Navigation keys update the open button
        // after the list has moved, so it is posted with BeginInvoke rather than run now.
        list.KeyDown += (_, e) => { if (e.KeyCode is Keys.Left or Keys.Back) { window.Close(); e.SuppressKeyPress = e.Handled = true; return; } if (e.KeyCode is not (Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown)) return; BeginInvoke(() => open.Enabled = list.SelectedIndex >= 0); };
        // Only keys with no modifier act here, and only when no button has focus: Left clicks
        // back, Right clicks refresh, and Enter opens the selected notice. Returning false lets
        // the key reach the control normally.
        window.SetCommandKeyHandler(key => { if (key.HasFlag(Keys.Control) && key is Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown) { BeginInvoke(() => open.Enabled = list.SelectedIndex >= 0); return false; } if ((key & Keys.Modifiers) != Keys.None) return false; var item = key.HasFlag(Keys.Alt) ? key & ~Keys.Alt : key; if (item is not (Keys.Left or Keys.Right or Keys.Enter) || back.Focused || refresh.Focused || open.Focused) return false; if (item == Keys.Left) back.PerformClick(); else if (item == Keys.Right) refresh.PerformClick(); else if (list.Focused) view(); else open.PerformClick(); return true; });
        window.CancelButton = back;
        window.FormClosed += (_, _) => closed.Cancel();
        // The first load starts on Shown, so the window and its handle exist before any control is
        // updated.
        window.Shown += (_, _) => { list.Focus(); load(); };
        ApplyTheme(window); _announcementBoardOpen = true; try { window.ShowDialog(this); } finally { _announcementBoardOpen = false; }
    }
    /// <summary>
    /// Shows the text in the status bar and nothing more.
    /// </summary>
    internal void ShowBusinessInformation(string text) => SetStatus(text);

    /// <summary>
    /// Drops the message if playback control, the transcode request, the login or the account
    /// changed between this call and the UI thread running it. A late recovery notice from an old
    /// playback is therefore never shown or spoken.
    /// </summary>
    internal void ShowPlaybackRecoveryInformation(string text)
    {
        // These values are read on the calling thread now and compared again inside RunOnUi.
        var control = _playbackControlVersion;
        var request = _transcodeRequestGeneration;
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var account = _userSession?.Username ?? "";
        RunOnUi(() => {
            if (_appClosing || control != _playbackControlVersion
                || request != _transcodeRequestGeneration
                || generation != Volatile.Read(ref _accountLoginGeneration)
                || account != (_userSession?.Username ?? ""))
                return;
            // Live announcement is turned off because the text is spoken explicitly, so it is not
            // announced twice. LiveSetting (AutomationLiveSetting.Off = 0) is set through reflection:
            // Mono's forms lack the type, and a method naming it fails to compile there.
            if (typeof(Label).GetProperty("LiveSetting") is { } live) live.SetValue(_status, Enum.ToObject(live.PropertyType, 0));
            _status.Text = text;
            SpeakNotification(text);
        });
    }

    /// <summary>
    /// Like the playback notice but checks only the login generation and the account. It returns at
    /// once if the form has no handle yet or is closing, so nothing is queued onto a window that
    /// cannot run it.
    /// </summary>
    internal void ShowTransientInformation(string text)
    {
        if (IsDisposed || Disposing || _appClosing || !IsHandleCreated) return;
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var account = _userSession?.Username ?? "";
        RunOnUi(() =>
        {
            if (_appClosing || IsDisposed || Disposing || generation != Volatile.Read(ref _accountLoginGeneration)
                || account != (_userSession?.Username ?? ""))
                return;
            if (typeof(Label).GetProperty("LiveSetting") is { } live) live.SetValue(_status, Enum.ToObject(live.PropertyType, 0));
            _status.Text = text;
            SpeakNotification(text);
        });
    }

    /// <summary>
    /// Stops the periodic timer and sends one final report with an empty item list. The report gets
    /// two seconds, and any failure or timeout is ignored so closing never waits longer.
    /// </summary>
    private async Task CloseCurrentActivityAsync()
    {
        _currentActivityTimer.Stop();
        var session = _userSession;
        if (session is null) return;
        // The sequence must rise on every report. It is the larger of last+1 and the current Unix
        // time in milliseconds times 1000. For example, at 1,000 ms the time value is 1,000,000;
        // if the last sequence was already 1,000,005, the new one is 1,000,006.
        var seq = _currentActivitySequence = Math.Max(
            _currentActivitySequence + 1,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);
        using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await _apiClient.CurrentActivityAsync(session, seq, Array.Empty<object>(), exit.Token)
                .ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// Runs at most once per form. The timer is stopped and disposed when the form closes.
    /// </summary>
    private void StartCurrentActivityReporting()
    {
        if (_currentActivityStarted) return;
        _currentActivityStarted = true;
        _currentActivityTimer.Tick += async (_, _) => await ReportCurrentActivityAsync();
        FormClosed += (_, _) => { _currentActivityTimer.Stop(); _currentActivityTimer.Dispose(); };
        _currentActivityTimer.Start();
    }

    /// <summary>
    /// Builds the list the server receives. The first item is always the page or the game, followed
    /// by optional playback and timer items.
    /// </summary>
    private object[] CurrentActivityItems()
    {
        var active = Form.ActiveForm;
        var owned = false;
        // Walks the owner chain, so a dialog owned by a dialog of this form still counts as this
        // app being in front.
        for (var owner = active; owner != null; owner = owner.Owner)
            if (owner == this) { owned = true; break; }
        // An owned child window reports its own title; otherwise the main tab index picks the
        // title. Index 3 is the reader and 4 the tools tab, and any other index falls to the last
        // tab.
        var page = active is not null && owned && active != this ? active.Text : _mainNavigationIndex switch
        {
            0 => VideoTabTitle,
            1 => TvTabTitle,
            2 => MusicTabTitle,
            4 => "我的工具",
            3 => _novelReader?.ActivityLabel ?? "阅读",
            _ => MineTabTitle
        };
        // Local playback replaces the page whenever this form is not the active one, including
        // when no window of the app is active.
        if (LocalPlayback && active != this)
            page = _currentPlaybackIsMusic ? "本地音乐播放器" : "本地视频播放器";
        // A live card-game window makes the first item a game. It is playing only while that
        // window is the active owned one, and paused otherwise.
        var game = _doudizhuForm is { IsDisposed: false };
        var items = new List<object>
        {
            new
            {
                type = game ? "game" : "page",
                title = game ? "斗地主" : page,
                state = game
                    ? (owned && active == _doudizhuForm ? "playing" : "paused")
                    : owned ? "viewing" : "background"
            }
        };
        if (_currentActivityPlayback is var (title, artist, album, summary))
            items.Add(new { type = "playback", title, artist, album, summary });
        var timer = _clockTimer?.Store.Current;
        if (timer is not null)
            items.Add(new { type = "task", title = "好追时钟 · 计时", state = timer.Paused ? "paused" : "working" });
        // Returns a plain array, which ReportCurrentActivityAsync serializes into its fingerprint.
        return [.. items];
    }

    /// <summary>
    /// Runs on each timer tick. The JSON of the items is the fingerprint, and the throttle decides
    /// from generation, fingerprint and time whether to send now; any non-zero delay skips the
    /// tick. The busy flag stops overlapping sends.
    /// </summary>
    private async Task ReportCurrentActivityAsync()
    {
        if (_appClosing || _currentActivityBusy || _userSession is null) return;
        var generation = Volatile.Read(ref _accountLoginGeneration);
        // A new login generation drops the playback item kept from the previous account.
        if (_currentActivityOwner != generation)
        {
            _currentActivityOwner = generation;
            _currentActivityPlayback = null;
        }
        var items = CurrentActivityItems();
        var fingerprint = JsonSerializer.Serialize(items);
        if (_currentActivityThrottle.Delay(generation, fingerprint, Environment.TickCount64) != 0) return;
        _currentActivityBusy = true;
        _currentActivityThrottle.Begin(Environment.TickCount64);
        try
        {
            // The session may be refreshed here, so the generation is checked again afterwards and
            // the send is dropped if the account changed.
            var session = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
            if (_appClosing || session is null || generation != Volatile.Read(ref _accountLoginGeneration)) return;
            var seq = _currentActivitySequence = Math.Max(_currentActivitySequence + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);
            var accepted = await _apiClient.CurrentActivityAsync(session, seq, items);
            if (generation != Volatile.Read(ref _accountLoginGeneration)) return;
            // The server answers with the sequence it holds, which can be higher than ours.
            // Keeping the maximum makes the next report rise above it.
            _currentActivitySequence = Math.Max(_currentActivitySequence, accepted);
            // Only an exact match counts as sent and records the fingerprint; any other answer
            // counts as a failure.
            if (accepted == seq) _currentActivityThrottle.Sent(fingerprint, Environment.TickCount64);
            else _currentActivityThrottle.Failed(Environment.TickCount64);
        }
        catch
        {
            // Failures after an account change are not counted against the new account's throttle.
            if (generation == Volatile.Read(ref _accountLoginGeneration))
                _currentActivityThrottle.Failed(Environment.TickCount64);
        }
        finally { _currentActivityBusy = false; }
    }
    /// <summary>
    /// Opens the file browser window or brings the open one forward. Login errors are announced
    /// rather than thrown.
    /// </summary>
    private async Task ShowDirectFilesAsync()
    {
        var existing = _directFilesForm;
        if (existing is not null && !existing.IsDisposed)
        {
            _directFilesForm.Activate();
            return;
        }
        if (_directFilesOpening) return;
        _directFilesOpening = true;
        try
        {
            UserSession? session;
            try
            {
                session = await RequireFreshUserSessionAsync(this);
            }
            catch (Exception exception)
            {
                if (!IsDisposed) Announce(exception.Message);
                return;
            }
            if (session is null || IsDisposed) return;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            // Loader handed to the file client. On a 401 or 403 it gets a fresh session and
            // retries once, but only if the same account and login generation are still current;
            // otherwise it throws, telling the user to reopen the window.
            async Task<string> load(string url, string _, CancellationToken cancellationToken)
            {
                try
                {
                    return await _apiClient.GetValidatedTextAsync(session, url, cancellationToken);
                }
                catch (HaoZhuiApiClient.ApiException exception) when (exception.Code is 401 or 403)
                {
                    if (Volatile.Read(ref _accountLoginGeneration) != generation || _userSession?.Username != session.Username)
                        throw new IOException("当前账号已变化或重新登录，请关闭导航窗口后重新启动。");
                    // Reassigns the captured session, so later loads use the refreshed one.
                    session = await GetFreshUserSessionForBackgroundAsync(cancellationToken) ?? throw new InvalidOperationException("请先登录账号。");
                    return await _apiClient.GetValidatedTextAsync(session, url, cancellationToken);
                }
            }
            // The second argument tells the window whether its account is still the one it was
            // opened for.
            _directFilesForm = new DirectFilesForm(new DirectFilesClient(load), () => Volatile.Read(ref _accountLoginGeneration) == generation && _userSession?.Username == session.Username);
            ApplyTheme(_directFilesForm);
            _directFilesForm.FormClosed += (_, _) =>
            {
                // Clearing the field lets the next call open a new window.
                _directFilesForm = null;
                if (!IsDisposed) _toolsList.Focus();
            };
            _directFilesForm.Show(this);
        }
        catch (Exception exception)
        {
            if (!IsDisposed) Announce(exception.Message);
        }
        finally
        {
            _directFilesOpening = false;
        }
    }
    /// <summary>
    /// Opens the audio generation window, reusing a live one. Unlike the other openers, a login
    /// failure here is not caught, so it propagates to the caller after the flag is reset.
    /// </summary>
    private async Task ShowDoubaoAudioAsync()
    {
        var existing = _audioForm;
        if (existing is not null && !existing.IsDisposed) {
            _audioForm.Activate();
            return;
        }
        if (_audioOpening) return;
        _audioOpening = true;
        try {
            var session = await RequireFreshUserSessionAsync(this);
            if (session is null || IsDisposed) return;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            var account = new AiConversationAccount(_apiClient,
                GetFreshUserSessionForBackgroundAsync,
                () => Volatile.Read(ref _accountLoginGeneration) == generation
                      && _userSession?.Username == session.Username);
            // Declared before construction so the folder callback can refer to the window it
            // belongs to; the null check covers a call made before the assignment.
            DoubaoAudioForm? createdAudio = null;
            createdAudio = new DoubaoAudioForm(account, session.Username, async () =>
            {
                if (createdAudio is null) throw new InvalidOperationException("音频窗口尚未创建。");
                // Saving a clip asks for the download folder the way the other downloads do;
                // "" cancels the save.
                return await EnsureDownloadRootDirForDownloadAsync(currentRequest: () => !createdAudio.IsDisposed && account.IsCurrent)
                    ? DownloadRootForTask : "";
            });
            _audioForm = createdAudio;
            ApplyTheme(_audioForm);
            _audioForm.FormClosed += (_, _) => {
                _audioForm = null;
                // Focus goes back to the tools list only if the tools tab is still showing, with
                // the audio entry selected.
                if (!IsDisposed && CurrentMainPage == _toolsTab) {
                    _toolsList.SelectedItem = "豆包音频生成";
                    _toolsList.Focus();
                }
            };
            _audioForm.Show(this);
        } finally {
            _audioOpening = false;
        }
    }

    /// <summary>
    /// async void so it can be a click handler; any failure, including login, ends in one spoken
    /// hint.
    /// </summary>
    private async void ShowDoudizhu()
    {
        var existing = _doudizhuForm;
        if (existing is not null && !existing.IsDisposed)
        {
            _doudizhuForm.Activate();
            return;
        }
        if (_doudizhuOpening) return;
        _doudizhuOpening = true;
        try {
            var session = await RequireFreshUserSessionAsync(this);
            if (session is null || IsDisposed) return;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            // Selection and scroll position are saved now and restored when the game window
            // closes.
            var selected = _toolsList.SelectedIndex;
            var top = _toolsList.TopIndex;
            // The coins client sends its request string as a JSON object to the coins endpoint and
            // returns the reply as a JSON string.
            var coins = new DoudizhuCoins(async (request, cancellationToken) => (await _apiClient.PostObjectAsync(session, "/api/doudizhu/coins", JsonNode.Parse(request)!.AsObject(), cancellationToken)).ToJsonString(),
                () => Volatile.Read(ref _accountLoginGeneration) == generation
                      && _userSession?.Username == session.Username);
            var speechSession = Interlocked.Increment(ref _doudizhuSpeechSession);
            _doudizhuForm = new DoudizhuForm(SpeakWithZheYinSpeech, StopZheYinSpeech, EnterDoudizhuContinuousMatch, () => Volatile.Read(ref _accountLoginGeneration) == generation && _userSession?.Username == session.Username, coins, ResetDoudizhuSpeech, false);
            ApplyTheme(_doudizhuForm);
            _doudizhuForm.FormClosed += (_, _) => {
                _doudizhuForm = null;
                if (!IsDisposed && CurrentMainPage == _toolsTab)
                {
                    // Clamps to the current item count, which can shrink meanwhile: index 5 with 4
                    // items becomes 3. A saved -1 stays -1.
                    _toolsList.SelectedIndex = Math.Min(selected, _toolsList.Items.Count - 1);
                    // TopIndex is also kept at 0 or above when the list is empty.
                    _toolsList.TopIndex = Math.Min(top, Math.Max(0, _toolsList.Items.Count - 1));
                    _toolsList.Focus();
                    Announce(ToolsLabel);
                    _ = RefreshLuckyToolAsync();
                }
            };
            _doudizhuForm.Show(this);
        } catch (Exception) {
            if (!IsDisposed)
                Announce("请登录好追账号后再进入斗地主；登录核验失败时可稍后重试。");
        } finally { _doudizhuOpening = false; }
    }

    /// <summary>
    /// Opens the chess window, which reuses the card-game form class with the chess flag set. Its
    /// extra voice lives in locals shared by the reset, speak and close handlers under voiceGate.
    /// </summary>
    private void ShowXiangqi()
    {
        var existing = _xiangqiForm;
        if (existing is not null && !existing.IsDisposed) {
            _xiangqiForm.Activate();
            return;
        }
        var selected = _toolsList.SelectedIndex;
        var top = _toolsList.TopIndex;
        object? localVoice = null;
        object voiceGate = new();
        var voiceClosed = false;
        // Replaces the local voice. The old one is disposed on the UI thread and waited for up to
        // two minutes; if the form has no handle, it is disposed here. The speech runtime is then
        // prepared under the shared reader gate, and a new voice is made only when that runtime
        // has voice enabled.
        async Task resetVoice()
        {
            Task? wait = null;
            lock (voiceGate)
            {
                voiceClosed = false;
                if (localVoice is IDisposable disposable) {
                    if (IsDisposed || Disposing || !IsHandleCreated) {
                        try { disposable.Dispose(); } catch { }
                    } else {
                        var join = new TaskCompletionSource();
                        BeginInvoke(() => {
                            try { disposable.Dispose(); } finally { join.SetResult(); }
                        });
                        wait = join.Task.WaitAsync(TimeSpan.FromMinutes(2));
                    }
                    localVoice = null;
                }
            }
            if (wait is not null) await wait.ConfigureAwait(false);
            string? runtime = null;
            await _novelVoicePreparationGate.WaitAsync().ConfigureAwait(false);
            try { runtime = PrepareZheYinSpeechRuntime(); }
            finally { _novelVoicePreparationGate.Release(); }
            var voice = runtime is not null && SpeechRuntimePreparation.VoiceEnabled(runtime)
                ? new NovelVoice(() => runtime)
                : null;
            // If the window closed while this reset was preparing, the new voice is disposed at
            // once instead of being stored.
            lock (voiceGate) { if (voiceClosed) voice?.Dispose(); else localVoice = voice; }
        }
        _resetXiangqiSpeech = resetVoice;
        _xiangqiForm = new DoudizhuForm(SpeakWithZheYinSpeech, StopZheYinSpeech, null, null, null, () => _ = resetVoice(), true,
            static () => true,
            text => { lock (voiceGate) { if (localVoice is NovelVoice voice) _ = voice.SpeakAsync(text, text, CancellationToken.None); } });
        ApplyTheme(_xiangqiForm);
        _xiangqiForm.FormClosed += (_, _) => {
            Func<Task>? closeDelayedVoice;
            // Any current voice is disposed under the lock; voiceClosed makes any reset still in
            // progress drop its voice. No delayed voice is held here (resetVoice keeps a NovelVoice
            // or nothing), so none needs a reset first.
            lock (voiceGate) { closeDelayedVoice = null; }
            if (closeDelayedVoice is not null) _ = closeDelayedVoice();
            // Setting voiceClosed under the same lock makes any reset still running discard its
            // voice, as the existing comment says.
            lock (voiceGate) {
                voiceClosed = true;
                if (localVoice is IDisposable disposable) disposable.Dispose();
                localVoice = null;
            }
            _xiangqiForm = null; _resetXiangqiSpeech = null;
            if (!IsDisposed && CurrentMainPage == _toolsTab) {
                _toolsList.SelectedIndex = Math.Min(selected, _toolsList.Items.Count - 1);
                _toolsList.TopIndex = Math.Min(top, Math.Max(0, _toolsList.Items.Count - 1));
                _toolsList.Focus();
                Announce(ToolsLabel);
            }
        };
        _xiangqiForm.Show(this);
    }
    /// <summary>
    /// The poll starts only after the form is shown. On close it is stopped and disposed, and an
    /// open draw window is closed.
    /// </summary>
    private void InitializeLuckyTools()
    {
        _luckyToolsPoll.Tick += async (_, _) => await RefreshLuckyToolAsync();
        Shown += (_, _) => _luckyToolsPoll.Start();
        FormClosed += (_, _) => { _luckyToolsPoll.Stop(); _luckyToolsPoll.Dispose(); _luckyForm?.Close(); };
    }

    /// <summary>
    /// Adds or removes the lucky-draw entry and keeps the user's place. The previous item stays
    /// selected if it still exists; otherwise the last item is selected, which is what happens when
    /// the removed entry was the selection.
    /// </summary>
    private void SetLuckyToolVisible(bool visible)
    {
        var contains = _toolsList.Items.Contains("疯狂幸运抽");
        if (visible == contains) return;
        var selected = _toolsList.SelectedItem;
        var top = _toolsList.TopIndex;
        if (visible) _toolsList.Items.Add("疯狂幸运抽");
        else _toolsList.Items.Remove("疯狂幸运抽");
        if (selected is not null && _toolsList.Items.Contains(selected))
            _toolsList.SelectedItem = selected;
        else if (_toolsList.Items.Count > 0)
            _toolsList.SelectedIndex = Math.Max(0, _toolsList.Items.Count - 1);
        if (_toolsList.Items.Count > 0)
            _toolsList.TopIndex = Math.Min(top, _toolsList.Items.Count - 1);
    }

    /// <summary>
    /// Runs from the poll and after tool windows close. It works only while the tools tab is
    /// showing, and the busy flag drops overlapping calls.
    /// </summary>
    private async Task RefreshLuckyToolAsync()
    {
        if (_luckyToolsBusy || IsDisposed || Disposing || CurrentMainPage != _toolsTab || _smokeTestMode) return;
        if (_userSession is null) {
            SetLuckyToolVisible(false);
            return;
        }
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var account = _userSession.Username;
        _luckyToolsBusy = true;
        try {
            var session = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
            if (session is null) {
                // Without a usable session the entry is hidden, unless the login changed
                // meanwhile.
                if (!IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration)) SetLuckyToolVisible(false);
                return;
            }
            var status = await _apiClient.LuckyRequestAsync(session, "status", new(), CancellationToken.None);
            if (IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration)) return;
            // The server's enabled flag decides visibility, and only for the account that started
            // the request.
            if (_userSession?.Username == account)
                SetLuckyToolVisible(status.GetProperty("enabled").GetBoolean());
        } catch {
            // Any error, such as a missing property or a failed request, hides the entry for the
            // same login.
            if (!IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration)) SetLuckyToolVisible(false);
        } finally { _luckyToolsBusy = false; }
    }

    /// <summary>
    /// Checks the status through the account wrapper before opening. If the event is off, the entry
    /// is hidden and the user is told instead of seeing an empty window.
    /// </summary>
    private async Task ShowLuckyDrawAsync()
    {
        var existing = _luckyForm;
        if (existing is not null && !existing.IsDisposed) { _luckyForm.Activate(); return; }
        if (_luckyOpening) return;
        _luckyOpening = true;
        try {
            UserSession? session;
            try {
                session = await RequireFreshUserSessionAsync(this);
            } catch (Exception exception) {
                if (!IsDisposed) Announce("抽奖活动暂不可用：" + exception.Message);
                return;
            }
            if (session is null || IsDisposed) return;
            var generation = Volatile.Read(ref _accountLoginGeneration);
            var account = new AiConversationAccount(_apiClient,
                GetFreshUserSessionForBackgroundAsync,
                () => Volatile.Read(ref _accountLoginGeneration) == generation
                      && _userSession?.Username == session.Username);
            var status = await account.RequestAsync(
                (candidate, cancellation) => _apiClient.LuckyRequestAsync(candidate, "status", new(), cancellation),
                CancellationToken.None);
            if (!status.GetProperty("enabled").GetBoolean()) {
                SetLuckyToolVisible(false);
                Announce("疯狂幸运抽已关闭。");
                return;
            }
            _luckyForm = new LuckyDrawForm(account, session.Username);
            ApplyTheme(_luckyForm);
            _luckyForm.FormClosed += (_, _) => {
                _luckyForm = null;
                if (!IsDisposed && CurrentMainPage == _toolsTab) {
                    _ = RefreshLuckyToolAsync();
                    _toolsList.Focus();
                }
            };
            _luckyForm.Show(this);
        } catch (Exception exception) {
            if (!IsDisposed) Announce("抽奖活动暂不可用：" + exception.Message);
        } finally { _luckyOpening = false; }
    }

    /// <summary>
    /// Unregisters every key id recorded in the map and clears the requested flag, so the next
    /// UpdateNovelMediaKeys registers again.
    /// </summary>
    private void ReleaseNovelMediaKeys()
    {
        if (IsHandleCreated)
            foreach (var id in _novelMediaKeys.Keys)
                UnregisterHotKey(Handle, id);
        _novelMediaKeys.Clear();
        _novelMediaRequested = false;
    }

    /// <summary>
    /// The reader holds the global media keys only while it owns reading media, the app is not
    /// closing and no timer shortcut is being captured. Registration is tried once per ownership; a
    /// key that fails gets a warning and is not retried until the keys are released.
    /// </summary>
    private void UpdateNovelMediaKeys()
    {
        var owned = !_appClosing && !_timerShortcutCapture && _novelReader?.OwnsReadingMedia == true;
        if (!owned) { ReleaseNovelMediaKeys(); return; }
        if (_novelMediaRequested || !IsHandleCreated) return;
        _novelMediaRequested = true;
        foreach (var (id, key, command) in new[]
        {
            (0x4930, Keys.MediaPlayPause, 14),
            (0x4931, Keys.MediaStop, 13)
        })
        {
            if (!RegisterHotKey(Handle, id, ModNoRepeat, (uint)key)) { _novelReader.MediaWarning("媒体键被占用，可使用朗读按钮或自定义的小说朗读／暂停快捷键。"); continue; }
            // Only keys that registered are mapped from hotkey id to reader command, so release
            // unregisters only those.
            _novelMediaKeys[id] = command;
        }
    }

    /// <summary>
    /// Builds the reader and wires it to per-account storage. Owner combines account and login
    /// generation, so the reader can tell a new login apart from the old one.
    /// </summary>
    private void InitializeNovelTab()
    {
        _novelReader = new NovelReaderView(_apiClient.NovelAsync,
            () => CurrentMainPage == _readTab && !_appClosing,
            () => { }, () => _focusRetention.Revision,
            Path.Combine(_dataStore.DataDir, "novel-auto-read.txt"))
        { Dock = DockStyle.Fill };
        _novelReader.LocalBooks = () => new LocalNovelStore(_dataStore.DataDir, ClockAccount);
        _novelReader.Store = ReadingStore;
        _novelReader.Owner = () => ClockAccount + ":" + Volatile.Read(ref _accountLoginGeneration);
        _novelReader.Sync = SyncReadingAsync;
        _novelReader.Voices = static () => new NovelVoice(PrepareZheYinSpeechRuntime, null, static () => SpeechRuntimePreparation.VoiceEnabled(ZheYinSpeechRuntimeDir()));
        _novelReader.MediaAvailabilityChanged = UpdateNovelMediaKeys;
        _readTab.Controls.Add(_novelReader);
    }

    /// <summary>
    /// One progress file per account. The name holds the lowercase hex SHA-256 of the account, 64
    /// characters, instead of the account text.
    /// </summary>
    private ReadProgressStore ReadingStore() => new(Path.Combine(_dataStore.DataDir,
        "read-progress-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ClockAccount))).ToLowerInvariant() + ".json"));

    /// <summary>
    /// Sends the store's pending request and feeds the reply back, repeating until no operations
    /// remain, for at most 1000 rounds. It stops without error once the session object, the login
    /// or the window changes, and any exception ends the sync quietly.
    /// </summary>
    private async Task SyncReadingAsync()
    {
        if (_readSyncBusy) return;
        if (_smokeTestMode || _appClosing) return;
        if (_userSession is not { } owner) return;
        _readSyncBusy = true;
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var store = ReadingStore();
        bool current() => !IsDisposed && !_appClosing && _userSession == owner && generation == Volatile.Read(ref _accountLoginGeneration);
        try {
            for (var round = 0; round < 1000; round++) {
                if (!current()) return;
                var body = store.Request();
                var reply = await _apiClient.PostObjectAsync(owner, "/api/read-progress/sync", body);
                if (!current()) return;
                store.Accept(body, reply);
                // A fresh request is built to see whether the accepted reply left any operations
                // still to send.
                if (store.Request()["operations"]!.AsArray().Count == 0) break;
            }
        } catch { } finally { _readSyncBusy = false; }
    }
}
