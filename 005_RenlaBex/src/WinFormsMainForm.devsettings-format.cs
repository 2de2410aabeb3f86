namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed partial class HaokanLineLoadScope
    {
        /// <summary>
        /// True only while this load is still the form's active line load, not cancelled, the form
        /// is open, the Lines view is showing on its tab, and no login or logout has happened since
        /// the load began.
        /// </summary>
        internal bool IsCurrentLineLoad()
        {
            return ReferenceEquals(form._haokanLineLoadCts, request)
                && !request.IsCancellationRequested
                && !form._appClosing
                && !form.IsDisposed
                && form._haokanMode == HaokanBrowseMode.Lines
                && ReferenceEquals(form.CurrentMainPage, form._haokanTab)
                && loginGeneration == Volatile.Read(ref form._accountLoginGeneration);
        }

        internal void ApplyLines(IReadOnlyList<LiveLine> lines, bool complete)
        {
            // A partial report with no lines is dropped so the list is not emptied mid-load; a
            // complete result is applied even when it is empty.
            if (!IsCurrentLineLoad() || !complete && lines.Count == 0) return;
            LiveLine? selectedLine = (form._haokanList.SelectedItem as HaokanListItem)?.Line;
            LiveChannel updated = channel with { Lines = lines };
            // Partial results update the shown lines but keep the original channel as current, so
            // only a complete result replaces the channel object that other scopes compare by
            // reference.
            form._currentLiveChannel = complete ? updated : channel;
            form._currentLiveLines = updated.Lines.ToList();
            // Reset because the line list was rebuilt; the previous index may point at a different
            // line or past the end.
            form._currentLiveLineIndex = -1;
            List<HaokanListItem> items = CurrentCatalogLineItems(updated).ToList();
            form.SetHaokanItems(items, true);
            // The selection is matched by PlaybackKey, not by reference, because the rebuilt items
            // hold new line objects.
            int index = selectedLine == null
                ? -1
                : items.FindIndex(item => item.Line?.PlaybackKey == selectedLine.PlaybackKey);
            if (index >= 0)
                RestoreListSelectionOnly(form._haokanList, index);
        }

        internal void ReportAvailableLines(IReadOnlyList<LiveLine> available)
        {
            // Progress can arrive from a background thread; list and field updates must run on the
            // UI thread.
            form.RunOnUi(() => ApplyLines(available, false));
        }
    }

    // The live line resolve of .Live StartLivePlaybackLineAsync (its copy there called members nothing declares).
    private sealed class PlaybackResolveScope
    {
        public WinFormsMainForm form;
        public int resolveGeneration;
        public int accountGeneration;
        public long control;
        public LiveChannel expectedChannel;
        public string owner;
        public string qualityKey;
        public string network;
        public LiveLineQuality.Attempt attempt;

        /// <summary>
        /// A resolve result is used only while the same play request, login generation, control
        /// version, channel object, user and playback permission are all still in place.
        /// </summary>
        internal bool IsCurrent()
        {
            return form.IsCurrentPlaybackRequest(resolveGeneration)
                && accountGeneration == Volatile.Read(ref form._accountLoginGeneration)
                && control == form._playbackControlVersion
                && ReferenceEquals(expectedChannel, form._currentLiveChannel)
                && form._userSession?.Username == owner
                && PlaybackAccess.Permits(form._userSession);
        }

        internal async Task<string> ResolveAsync(LiveLine candidate)
        {
            qualityKey = form._onlineTvClient.QualityKey(candidate, network);
            attempt = new LiveLineQuality.Attempt(Environment.TickCount64);
            // For lines on this API host an empty quality key means the line is no longer in the
            // live config, so it fails before any network call.
            if (HaoZhuiApiClient.TryLiveCatalogReference(candidate.Url, out _) && qualityKey.Length == 0)
                throw new InvalidOperationException("当前线路已从直播配置移除");

            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(12));
            string url;
            try
            {
                // Resolution is limited to 12 seconds. Only a cancel caused by that timeout
                // becomes a TimeoutException; other cancellations propagate unchanged.
                url = await form._onlineTvClient.ResolveLineAsync(candidate, timeout.Token);
            }
            catch (OperationCanceledException ex) when (timeout.IsCancellationRequested)
            {
                throw new TimeoutException("获取线路地址超时", ex);
            }
            // The key is read again after the await: if the config changed while resolving, the
            // line counts as removed even though a URL came back.
            if (qualityKey.Length > 0 && qualityKey != form._onlineTvClient.QualityKey(candidate, network))
                throw new InvalidOperationException("当前线路已从直播配置移除");
            return url;
        }

        internal void MarkFailed(LiveLine candidate, Exception error)
        {
            form.MarkLiveLineAsBad(candidate);
            // Records a failed attempt with zero duration under the key captured at the start of
            // the resolve.
            form._onlineTvClient.RecordQuality(candidate, owner, network, qualityKey, false, 0L);
        }

        internal LiveLine? NextLine(LiveLine candidate)
        {
            int index = form.FindNextLiveLineIndex(form._currentLiveLines, form.FindCurrentLiveLineIndex(candidate));
            if (index < 0) return null;
            // Shows a 1-based line number; index 2 is displayed as line 3.
            form.ShowPlaybackRecoveryInformation("当前线路暂不可用，正在尝试线路" + (index + 1).ToString());
            return form._currentLiveLines[index];
        }
    }

    // Repeat: closure of the replay request; built: .Interactive PlayReplayProgramAsync.
#if NEVER_DEFINED_REPEAT
    private sealed class ReplayRequestScope
    {
        public WinFormsMainForm form;
        public int requestGeneration;
        public int accountGeneration;
        public long control;
        public int searchRequest;
        public LiveChannel channel;
        public DateTime? date;
        public HaokanBrowseMode mode;
        public List<TvReplayProgram> list;
        public string owner;

        /// <summary>
        /// The replay result applies only if nothing it depends on changed: request, login, control
        /// version, search id, channel, date, mode, program list object, user (empty when logged
        /// out) and permission.
        /// </summary>
        internal bool IsCurrent()
        {
            return form.IsCurrentPlaybackRequest(requestGeneration)
                && accountGeneration == Volatile.Read(ref form._accountLoginGeneration)
                && control == form._playbackControlVersion
                && searchRequest == form._haokanSearchRequestId
                && ReferenceEquals(channel, form._currentLiveChannel)
                && date == form._currentReplayDate
                && mode == form._haokanMode
                && ReferenceEquals(list, form._currentReplayPrograms)
                && owner == (form._userSession?.Username ?? "")
                && PlaybackAccess.Permits(form._userSession);
        }
    }

#endif

    private sealed class ClockSettingsScope
    {
        public bool settingsClosed;
        public WinFormsMainForm form;
        public CommandKeyForm dialog;
        public string settingsOwner;
        public int settingsGeneration;
        public Label shortcut;
        public TextBox status;
        public PresentationComboBox scheme;
        public PresentationComboBox start;
        public PresentationComboBox end;
        public Button save;
        public Button announceNow;
        public Button preview;
        public Button download;
        public bool savingClockSettings;
        public CheckBox twelveHour;

        internal void OnClosed(object? sender, FormClosedEventArgs e)
        {
            settingsClosed = true;
        }

        /// <summary>
        /// Every UI write checks this first, because async work can finish after the dialog closes
        /// or the account changes.
        /// </summary>
        internal bool IsCurrent()
        {
            return !form._appClosing
                && !settingsClosed
                && !dialog.IsDisposed
                && settingsOwner == form.ClockAccount
                && settingsGeneration == Volatile.Read(ref form._accountLoginGeneration);
        }

        internal void RenderStatus(string? extra = null)
        {
            if (!IsCurrent()) return;
            shortcut.Text = "立即报时快捷键："
                + ShortcutDisplay(form.ShortcutKeysFor(ShortcutHaozhuiClock))
                + (form.IsGlobalShortcutRegistered(ShortcutHaozhuiClock)
                    ? "（后台可用）"
                    : form.ShortcutIsGlobal(ShortcutHaozhuiClock)
                        ? "（全局注册失败，请更换快捷键）"
                        : "（仅窗口内，可在设置中启用全局）");
            shortcut.AccessibleName = shortcut.Text;
            // The next hour is shown only when an automatic scheme is on and a time has been
            // scheduled.
            string next = form._settings.ClockAutomaticScheme != 0 && form._haozhuiClockNextHour != default
                ? TimeZoneInfo.ConvertTime(form._haozhuiClockNextHour, TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm")
                : "未安排";
            // The index is clamped to 0–2 so that no selection (-1) still shows the first scheme.
            status.Text = "方案：" + scheme.Items[Math.Clamp(scheme.SelectedIndex, 0, 2)]?.ToString()
                + Environment.NewLine + "时间段：" + start.SelectedIndex.ToString() + "点到" + end.SelectedIndex.ToString() + "点"
                + Environment.NewLine + "下次报时：" + next
                + Environment.NewLine + "素材准备：" + (HaozhuiClockMaterialRepository.IsComplete() ? "116项已校验" : "未完成")
                + Environment.NewLine + "最近结果：" + form._haozhuiClockRecentResult
                + Environment.NewLine + "后台运行：Esc逐级返回主导航，再按Esc最小化。可用Alt+Tab、任务栏或通知栏好追图标返回；退出软件后停止报时。"
                + (string.IsNullOrWhiteSpace(extra) ? "" : Environment.NewLine + extra);
        }

        internal async Task<bool> EnsureMaterialsAsync()
        {
            if (!IsCurrent()) return false;
            // Downloading is skipped once all assets are present and verified.
            if (HaozhuiClockMaterialRepository.IsComplete()) return true;
            SetButtonsEnabled(false);
            try
            {
                await HaozhuiClockMaterialRepository.EnsureReadyAsync(
                    new Progress<HaozhuiClockDownloadProgress>(item =>
                        RenderStatus("正在准备素材：" + item.Complete.ToString() + "/" + item.Total.ToString() + "，" + item.RelativePath)),
                    default);
                // The download can outlast the dialog or the login, so the result is dropped when
                // the scope is stale.
                if (!IsCurrent()) return false;
                RenderStatus("素材准备完成。");
                form.Announce("好追时钟116项素材已下载并校验完成。");
                return true;
            }
            catch (Exception ex)
            {
                if (!IsCurrent()) return false;
                RenderStatus("素材准备失败：" + ex.Message);
                form.Announce("好追时钟素材准备失败：" + ex.Message);
                return false;
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        internal void SetButtonsEnabled(bool enabled)
        {
            if (!IsCurrent()) return;
            // While a save is running the buttons stay disabled, even when a nested download
            // re-enables them.
            save.Enabled = announceNow.Enabled = preview.Enabled = download.Enabled = enabled && !savingClockSettings;
        }

        internal async void OnSaveClick(object? sender, EventArgs e)
        {
            // The form values are read before any await so that the save uses what the user saw
            // when clicking.
            if (savingClockSettings || !IsCurrent()) return;
            int selectedScheme = Math.Clamp(scheme.SelectedIndex, 0, 2);
            int startHour = start.SelectedIndex;
            int endHour = end.SelectedIndex;
            bool useTwelveHour = twelveHour.Checked;
            savingClockSettings = true;
            SetButtonsEnabled(false);
            try
            {
                // Scheme 0 (off) needs no assets; any other scheme saves only once all assets are
                // verified.
                if (selectedScheme != 0 && !await EnsureMaterialsAsync()) return;
                // Checks again after the await; a dialog that was closed or hidden, or an account
                // that changed, must not overwrite settings.
                if (!IsShowing()) return;
                form._settings = form._settings with
                {
                    ClockAutomaticScheme = selectedScheme,
                    ClockStartHour = startHour,
                    ClockEndHour = endHour,
                    ClockTwelveHour = useTwelveHour
                };
                await form.CaptureClockSettingsAsync();
                if (!IsShowing()) return;
                RenderStatus("设置已保存。");
                form.Announce("好追时钟设置已保存。");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (IsShowing())
                    RenderStatus("设置保存失败：" + ex.Message);
            }
            finally
            {
                // Cleared before re-enabling, because SetButtonsEnabled keeps buttons off while
                // this flag is set.
                savingClockSettings = false;
                if (IsShowing())
                    SetButtonsEnabled(true);
            }
        }

        internal bool IsShowing()
        {
            return IsCurrent() && dialog.Visible;
        }

        internal async void OnAnnounceNowClick(object? sender, EventArgs e)
        {
            await form.RequestHaozhuiClockAsync(ClockTrigger.Shortcut, DateTimeOffset.Now);
        }

        internal async void OnPreviewClick(object? sender, EventArgs e)
        {
            // The preview borrows the dialog's unsaved choices for one playback, and the finally
            // block puts the stored values back, even on failure. Save waits for the preview, and
            // an account that changed meanwhile keeps its own values.
            int previousScheme = form._settings.ClockAutomaticScheme;
            bool previousTwelveHour = form._settings.ClockTwelveHour;
            form._settings = form._settings with
            {
                ClockAutomaticScheme = Math.Clamp(scheme.SelectedIndex, 0, 2),
                ClockTwelveHour = twelveHour.Checked
            };
            SetButtonsEnabled(false);
            try
            {
                await form.RequestHaozhuiClockAsync(ClockTrigger.Preview, DateTimeOffset.Now);
            }
            finally
            {
                if (settingsOwner == form.ClockAccount && settingsGeneration == Volatile.Read(ref form._accountLoginGeneration))
                    form._settings = form._settings with
                    {
                        ClockAutomaticScheme = previousScheme,
                        ClockTwelveHour = previousTwelveHour
                    };
                SetButtonsEnabled(true);
            }
        }

        internal async void OnDownloadClick(object? sender, EventArgs e)
        {
            await EnsureMaterialsAsync();
        }

        internal void OnShortcutClick(object? sender, EventArgs e)
        {
            form.ShowShortcutSettingsDialog(dialog);
            RenderStatus(null);
        }

        internal void OnSchemeChanged(object? sender, EventArgs e)
        {
            RenderStatus(null);
        }

        internal void OnStartChanged(object? sender, EventArgs e)
        {
            RenderStatus(null);
        }

        internal void OnEndChanged(object? sender, EventArgs e)
        {
            RenderStatus(null);
        }

        internal void OnShown(object? sender, EventArgs e)
        {
            RenderStatus(null);
            scheme.Focus();
        }
    }

    // Repeat: closures of the clock playback and the user centre; built: .PlaylistClockHistory RequestHaozhuiClockAsync (its volume lease) and .Interactive ShowUserCenterDialogAsync.
#if NEVER_DEFINED_REPEAT
    private sealed class ClockPlaybackScope
    {
        public WinFormsMainForm form;
        public CancellationTokenSource request;

        internal bool IsCurrent()
        {
            // Becomes stale once a newer clock playback replaces this token source, it is
            // cancelled, or the form is closing.
            return ReferenceEquals(form._priririaClockPlaybackCts, request)
                && !request.IsCancellationRequested
                && !form._appClosing
                && !form.IsDisposed
                && !form.Disposing;
        }

        internal int GetVolume()
        {
            return form._volume;
        }

        internal void SetVolume(int value)
        {
            // The false argument is passed through unchanged when the clock changes volume.
            form.SetPlaybackVolume(value, false);
        }
    }

    private sealed partial class UserCenterDialogScope
    {
        public int accountGeneration;
        public WinFormsMainForm form;
        public UserSession accountOwner;
        public CommandKeyForm dialog;
        public TextBox name;
        public Button openVip;

        /// <summary>
        /// The username is compared by exact ordinal match, along with the login generation.
        /// </summary>
        internal bool IsCurrentAccount()
        {
            return accountGeneration == Volatile.Read(ref form._accountLoginGeneration)
                && form._userSession != null
                && string.Equals(form._userSession.Username, accountOwner.Username, StringComparison.Ordinal);
        }

        internal void OnCloseClick(object? sender, EventArgs e)
        {
            dialog.Close();
        }

        internal bool HandleKey(Keys keys)
        {
            return CloseDialogOnEscape(dialog, keys);
        }

        internal void OnShown(object? sender, EventArgs e)
        {
            name.Focus();
        }
    }
#endif

    private sealed partial class HaokanLineLoadScope
    {
        internal WinFormsMainForm form = null!;
        internal CancellationTokenSource request = null!;
        internal int loginGeneration;
        internal LiveChannel channel = null!;
    }

    /// <summary>
    /// Shows a channel's fetched lines while its line load is still the one on screen.
    /// </summary>
    private void ApplyHaokanLines(LiveChannel channel, IReadOnlyList<LiveLine> lines, bool complete)
    {
        if (CurrentChannelStillMatches(channel)) HaokanLineLoad(channel).ApplyLines(lines, complete);
    }

    private bool CurrentChannelStillMatches(LiveChannel channel) =>
        _haokanLineLoadCts != null && ReferenceEquals(_currentLiveChannel, channel) && HaokanLineLoad(channel).IsCurrentLineLoad();

    /// <summary>The login generation the running line load began under (set beside _haokanLineLoadCts).</summary>
    private int _haokanLineLoadLoginGeneration;

    private HaokanLineLoadScope HaokanLineLoad(LiveChannel channel) =>
        new() { form = this, request = _haokanLineLoadCts, loginGeneration = _haokanLineLoadLoginGeneration, channel = channel };
}
