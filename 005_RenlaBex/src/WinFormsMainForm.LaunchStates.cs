/*
 * Holds small state objects that the main form creates when it opens a settings audio window, a
 * doudizhu window, a poker or xiangqi voice host, the announcement board or the VIP transfer page.
 * Most of them capture the login generation and session username when they are built, then compare
 * them again after each await so that results arriving after a logout or account switch are
 * dropped. The speech states check a speech counter or a lock-guarded voice before speaking. The
 * Closed handlers clear the owner's form references and, when the tools tab is showing, restore
 * the tools list selection and scroll position.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed partial class DirectFilesPermitRequest
    {
        /// <summary>
        /// Gets a fresh background session and passes it, with action and id, to the permit API,
        /// returning the string that call yields.
        /// </summary>
        internal async Task<string> RequestPermitAsync(CancellationToken ct, string action, string id)
        {
            // Each await can outlast the owner's state, so IsCurrent() is checked before the session
            // fetch, after it and after the permit call; a false result at any point surfaces as
            // cancellation and no permit is returned.
            if (!IsCurrent()) throw new OperationCanceledException();
            var session = await form.GetFreshUserSessionForBackgroundAsync(ct);
            // A missing session is treated the same as a stale owner: it raises cancellation
            // rather than an error.
            if (session is null || !IsCurrent()) throw new OperationCanceledException();
            var permit = await form._apiClient.DirectFilesPermitAsync(session, action, id, ct);
            if (!IsCurrent()) throw new OperationCanceledException();
            return permit;
        }
    }

    /// <summary>
    /// Generation and Session are snapshots taken at construction; Audio is assigned by the caller
    /// afterwards and is what Usable checks.
    /// </summary>
    private sealed class GenericSettingsLaunchState(WinFormsMainForm owner)
    {
        /// <summary>
        /// Volatile.Read makes sure the latest generation written by any thread is the one
        /// captured.
        /// </summary>
        public int Generation = Volatile.Read(ref owner._accountLoginGeneration);
        public UserSession? Session = owner._userSession;
        public DoubaoAudioForm? Audio;

        /// <summary>
        /// The username is compared ignoring case here, while DoudizhuLaunchState compares it with
        /// ordinal equality.
        /// </summary>
        public bool Current()
        {
            return Generation == Volatile.Read(ref owner._accountLoginGeneration)
                && owner._userSession is not null
                && owner._userSession.Username.Equals(Session!.Username, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Also requires the audio window to exist and not be disposed or disposing, so it can be
        /// passed as a liveness predicate.
        /// </summary>
        public bool Usable()
        {
            return Current() && Audio is not null && !Audio.IsDisposed && !Audio.Disposing;
        }

        public async Task<string?> LoadDownloadRootAsync()
        {
            // Usable is passed in as a callback and checked again after the await, because the
            // window can close or the account can change while the await is pending; in either
            // case the result is null instead of the root path.
            return await owner.EnsureDownloadRootDirForDownloadAsync("", "", Usable)
                && Usable()
                    ? owner.DownloadRootForTask
                    : null;
        }
    }

    /// <summary>
    /// SpeechSession, Selected and Top are filled in by the launcher and read back by the speech
    /// helpers and by Closed.
    /// </summary>
    private sealed class DoudizhuLaunchState(WinFormsMainForm owner)
    {
        public int Generation = Volatile.Read(ref owner._accountLoginGeneration);
        public UserSession? Session = owner._userSession;
        public int SpeechSession;
        public int Selected;
        public int Top;

        public bool Current()
        {
            // Fails once the owner is disposed, and also when the owner has no session, because
            // the null-conditional then gives null.
            return !owner.IsDisposed
                && Generation == Volatile.Read(ref owner._accountLoginGeneration)
                && owner._userSession?.Username == Session!.Username;
        }

        /// <summary>
        /// All doudizhu API calls go through DoudizhuSessionRequest.RunAsync, which receives the
        /// staleness predicate, the session fetch, the unauthorized refresh, and the sync session
        /// reader and writer; RunAsync decides how they are combined.
        /// </summary>
        async Task<T> RequestAsync<T>(
            Func<UserSession, CancellationToken, Task<T>> call,
            CancellationToken ct) =>
            await DoudizhuSessionRequest.RunAsync(
                Current,
                owner.GetFreshUserSessionForBackgroundAsync,
                owner.RefreshAfterUnauthorizedAsync,
                owner.CurrentSyncSession,
                call,
                ct,
                owner.WriteSyncSessionAsync);

        /// <summary>
        /// Returns false without any network call when the state is already stale; otherwise it
        /// returns true once the verify call completes, and exceptions from that call propagate.
        /// The token is None, so the caller cannot cancel it.
        /// </summary>
        public async Task<bool> VerifyAsync()
        {
            if (!Current()) return false;
            return await RequestAsync(
                async (fresh, ct) =>
                {
                    await owner._apiClient.VerifyDoudizhuLoginAsync(fresh, ct);
                    return true;
                },
                CancellationToken.None);
        }

        /// <summary>
        /// Passes the request string through unchanged and returns the API's response string.
        /// </summary>
        public Task<string> ComputeAsync(string request, CancellationToken ct) =>
            RequestAsync(
                (fresh, token) => owner._apiClient.DoudizhuCoinsAsync(
                    fresh, request, token),
                ct);

        /// <summary>
        /// Once the owner's speech counter differs from the value captured here, the speak, stop
        /// and prepare helpers below do nothing.
        /// </summary>
        public bool SpeechCurrent()
        {
            return Volatile.Read(ref owner._doudizhuSpeechSession) == SpeechSession;
        }

        public void SpeakCurrent(string text)
        {
            if (!SpeechCurrent()) return;
            owner.SpeakWithZheYinSpeech(text);
        }

        public void StopCurrent()
        {
            if (SpeechCurrent()) owner.StopZheYinSpeech();
        }

        public void PrepareCurrent()
        {
            if (SpeechCurrent()) owner.PrepareZheYinSpeech();
        }

        public void Closed(object? _, FormClosedEventArgs __)
        {
            // The form reference is cleared on every close; the list is restored only when the
            // owner is alive and the tools tab is current.
            owner._doudizhuForm = null;
            if (!owner.IsDisposed && ReferenceEquals(owner.CurrentMainPage, owner._toolsTab))
            {
                RestoreListSelectionOnly(owner._toolsList, Selected);
                // Guards the empty list so that Count - 1 cannot be -1; for example, Top 12 with 5
                // items gives TopIndex 4.
                if (owner._toolsList.Items.Count > 0)
                    owner._toolsList.TopIndex = Math.Min(Top, owner._toolsList.Items.Count - 1);
                owner._toolsList.Focus();
            }
        }
    }

    /// <summary>
    /// Owns a voice that is created lazily and guarded by VoiceGate; speech failures are reported
    /// to the xiangqi form, and Closed clears the owner's xiangqi references.
    /// </summary>
    private sealed class InstantPokerLaunchState(WinFormsMainForm owner)
    {
        public object VoiceGate = new();
        public bool VoiceClosed;
        public ZheYinSpeech? LocalVoice;
        public int Selected;
        public int Top;

        ZheYinSpeech ReferenceSpeech()
        {
            lock (VoiceGate)
            {
                // After Closed has set VoiceClosed, no new voice can be created; callers get
                // cancellation instead.
                if (VoiceClosed) throw new OperationCanceledException();
                return LocalVoice ??= new(
                    ZheYinSpeechRuntimeDir(),
                    _ => owner._xiangqiForm?.ReportSpeechFailure(),
                    PrepareZheYinSpeechRuntime,
                    false,
                    true);
            }
        }

        /// <summary>
        /// Detaches and disposes the voice under the lock, then returns its Completion so the
        /// caller can await shutdown. VoiceClosed is left unset, so a later speak or prepare
        /// creates a new voice.
        /// </summary>
        public Task CloseVoiceAsync()
        {
            ZheYinSpeech? voice;
            lock (VoiceGate)
            {
                voice = LocalVoice;
                LocalVoice = null;
                voice?.Dispose();
            }
            return voice?.Completion ?? Task.CompletedTask;
        }

        public void SpeakReference(string text, bool interrupt)
        {
            // Nothing is spoken while the app is closing or the subtitle voice settings are open;
            // Speak passes interrupt as true and AnnouncePolite passes false.
            if (owner._appClosing || owner._subtitleVoiceSettingsOpen) return;
            ReferenceSpeech().Speak(text, interrupt);
        }

        public void Speak(string text) => SpeakReference(text, true);

        public void Stop()
        {
            // Stops only a voice that already exists and never creates one.
            lock (VoiceGate)
            {
                var voice = LocalVoice;
                if (voice is null) return;
                voice.Stop();
            }
        }

        public void PrepareSpeech()
        {
            if (owner._appClosing || owner._subtitleVoiceSettingsOpen) return;
            // Forces the voice to be created ahead of time without speaking.
            ReferenceSpeech();
        }

        public bool SilentMode() => owner._settings.QuietMode;

        public void AnnouncePolite(string text) => SpeakReference(text, false);

        public void Closed(object? _, FormClosedEventArgs __)
        {
            // VoiceClosed is set and the voice disposed under one lock, so a concurrent
            // ReferenceSpeech either sees the closed flag or finished before disposal.
            lock (VoiceGate)
            {
                VoiceClosed = true;
                LocalVoice?.Dispose();
            }
            owner._resetXiangqiSpeech = null;
            owner._xiangqiForm = null;
            if (!owner.IsDisposed && ReferenceEquals(owner.CurrentMainPage, owner._toolsTab))
            {
                RestoreListSelectionOnly(owner._toolsList, Selected);
                // Math.Max(0, ...) turns an empty list into TopIndex 0, whereas the doudizhu
                // handler skips the assignment.
                owner._toolsList.TopIndex = Math.Min(Top, Math.Max(0, owner._toolsList.Items.Count - 1));
                owner._toolsList.Focus();
            }
        }
    }

    /// <summary>
    /// Closed is cancelled when the window closes, and that cancellation aborts pending requests
    /// and suppresses UI updates afterwards.
    /// </summary>
    private sealed class AnnouncementDialogState(WinFormsMainForm owner)
    {
        public bool Busy;
        public CancellationTokenSource Closed = new();
        public Button Refresh = null!;
        public Button Open = null!;
        public Label Status = null!;
        public PresentationListBox List = null!;
        public IReadOnlyList<AnnouncementItem> Rows = [];
        public CommandKeyForm Window = null!;

        /// <summary>
        /// An id of 0 reloads the whole board; a positive id fetches that single announcement and
        /// shows it in a modal detail dialog without changing the list.
        /// </summary>
        public async Task LoadAsync(long id = 0)
        {
            // Busy rejects overlapping loads, such as a refresh click during an open.
            if (Busy || Closed.IsCancellationRequested) return;
            Busy = true;
            Refresh.Enabled = Open.Enabled = false;
            Status.Text = "正在读取公告…";
            // Remembers the selected announcement's Id, not its index, so the same item can be
            // reselected after the rows change.
            var selected = List.SelectedIndex >= 0 && List.SelectedIndex < Rows.Count
                ? Rows[List.SelectedIndex].Id : 0L;
            try
            {
                var rows = await owner._apiClient.AnnouncementBoardAsync(id, Closed.Token);
                if (Closed.IsCancellationRequested || Window.IsDisposed) return;
                if (id > 0)
                {
                    // An empty result for a specific id goes to the general catch, which clears
                    // the list and shows the message.
                    if (rows.Count == 0) throw new IOException("公告已删除，请刷新。");
                    var row = rows[0];
                    using var detail = new AccessibleAnnouncementDialog(
                        row.Title, row.Content, false, row.Actions);
                    detail.TopMost = false;
                    owner.ApplyTheme(detail);
                    detail.ShowDialog(Window);
                    List.Focus();
                    Status.Text = Rows.Count == 0 ? "暂无公告" : $"共{Rows.Count}条公告";
                    return;
                }
                var top = List.TopIndex;
                Rows = rows;
                try
                {
                    List.BeginUpdate();
                    DesktopListRefresh.UpdateRows(List, Rows
                        .Select((item, index) =>
                            (object)($"{index + 1}. {item.Title}" + (item.EndAt > 0 && item.EndAt < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "（已结束）" : ""))).ToArray());
                }
                finally { List.EndUpdate(); }
                // FindIndex gives -1 when the old item is gone, and Math.Max then selects the
                // first row.
                var selectedIndex = Rows.ToList().FindIndex(x => x.Id == selected);
                if (Rows.Count > 0)
                {
                    List.SelectedIndex = Math.Max(0, selectedIndex);
                    // Keeps the old scroll position inside the new range; for example, top 8 with
                    // 3 rows gives 2.
                    List.TopIndex = Math.Clamp(top, 0, Rows.Count - 1);
                    List.Focus();
                }
                Status.Text = Rows.Count == 0 ? "暂无公告" : $"共{Rows.Count}条公告";
            }
            catch (OperationCanceledException) when (Closed.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (Closed.IsCancellationRequested || Window.IsDisposed) return;
                Rows = [];
                List.Items.Clear();
                BusinessNotice.Status(Status, "读取失败，请刷新重试：" + ex.Message); 
                Refresh.Focus();
            }
            finally
            {
                // The finally block runs on the early returns too, but skips the control updates
                // once the window is gone.
                if (!Closed.IsCancellationRequested && !Window.IsDisposed)
                {
                    Busy = false;
                    Refresh.Enabled = true;
                    List.Enabled = true;
                    Open.Enabled = Rows.Count > 0;
                    if (Rows.Count > 0) List.Focus();
                    else Refresh.Focus();
                }
            }
        }

        public async Task OpenSelectedAsync()
        {
            if (List.SelectedIndex >= 0 && List.SelectedIndex < Rows.Count)
                await LoadAsync(Rows[List.SelectedIndex].Id);
        }

        public void CloseKeyDown(object? _, EventArgs __) => Window.Close();

        public async void RefreshClick(object? _, EventArgs __) => await LoadAsync();

        public async void RowDoubleClick(object? _, EventArgs __) => await OpenSelectedAsync();

        public async void OpenClick(object? _, EventArgs __) => await OpenSelectedAsync();

        public async void ListKeyDown(object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                await OpenSelectedAsync();
            }
        }

        public bool Escape(Keys keys) => CloseDialogOnEscape(Window, keys);

        public void WindowClosed(object? _, FormClosedEventArgs __) => Closed.Cancel();

        public async void Shown(object? _, EventArgs __) => await LoadAsync();
    }

    private sealed partial class VipTransferState(WinFormsMainForm owner)
    {
        /// <summary>
        /// Snapshots the generation and the account name for Current; Pending holds a confirmed
        /// operation that has been saved to Path, and Preview holds the latest preview row.
        /// </summary>
        public long Generation = Volatile.Read(ref owner._accountLoginGeneration);
        public string Account = owner._userSession?.Username ?? "";
        public bool Busy;
        public bool Broken;
        public bool Completed;
        public TextBox Phone = null!;
        public Button Search = null!;
        public JsonElement? Pending;
        public Button Action = null!;
        public JsonElement? Preview;
        public Button Back = null!;
        public TextBox Status = null!;
        public CommandKeyForm Page = null!;
        public ManagerUser? Source;
        public string Path = null!;

        public bool Current()
        {
            // Unlike the other states, this one also turns stale while the app is closing.
            return Generation == Volatile.Read(ref owner._accountLoginGeneration)
                && owner._userSession?.Username == Account
                && !owner._appClosing;
        }

        public void UpdateButtons()
        {
            // Once Pending is set, the phone and search controls stay locked; Back is enabled
            // whenever no request is running.
            var editable = !Busy && Current() && !Broken && !Completed;
            Phone.Enabled = Search.Enabled = editable && !Pending.HasValue;
            Action.Enabled = editable && (Preview.HasValue || Pending.HasValue);
            Back.Enabled = !Busy;
        }

        public void Fail(string text)
        {
            Status.Text = text;
            MessageBox.Show(Page, text, "VIP转移", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void PhoneChanged(object? _, EventArgs __)
        {
            // Editing the phone number discards the preview, except when an operation is already
            // pending.
            if (Pending.HasValue) return;
            Preview = null;
            Status.Clear();
            UpdateButtons();
        }

        public void BackClick(object? _, EventArgs __) => Page.Close();

        /// <summary>
        /// Blocks closing while a request is running, so the page cannot disappear in the middle of
        /// a transfer.
        /// </summary>
        public void Closing(object? _, FormClosingEventArgs e) => e.Cancel = Busy;

        public bool Escape(Keys keys) => !Busy && CloseDialogOnEscape(Page, keys);

        public async void PreviewClick(object? _, EventArgs __)
        {
            // Clears the earlier preview before requesting a new one with false.
            Preview = null;
            await PreviewAsync(false);
        }

        public async void TransferClick(object? _, EventArgs __)
        {
            if (Busy || !Current() || Completed) return;
            // The first transfer needs a preview and a confirmation; if Pending is already set,
            // the confirmation is skipped and the pending operation is sent again.
            if (!Pending.HasValue && Preview.HasValue)
            {
                var row = Preview.GetValueOrDefault();
                var remaining = JsonLong(row, "remainingSeconds");
                // The remaining time is split into days, hours and minutes; for example, 90061
                // seconds becomes 1 day, 1 hour and 1 minute.
                string value = JsonBool(row, "permanent")
                    ? "永久VIP"
                    : "剩余VIP " + remaining / 86400 + "天" + remaining % 86400 / 3600 + "小时" + remaining % 3600 / 60 + "分钟";
                var summary = "是否要把" + JsonText(row, "sourceLabel")
                    + "的" + value + "转移到" + JsonText(row, "targetLabel")
                    + "？\r\n转移后您所选的转出账号将失去" + value + "。"
                    + "\r\n接收方VIP到期：" + ManagerVipExpiryText(JsonLong(row, "targetAfter")) + "。";
                // Cancel is the default button, and Current is checked again after the modal box
                // because the account can change while it is open.
                if (MessageBox.Show(Page, summary, "确认VIP转移", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK
                    || !Current()) return;
                try
                {
                    var operation = VipTransfer.Operation(row);
                    // The operation is saved before Pending is set; if saving throws, Pending
                    // stays empty and Fail shows the message.
                    VipTransfer.Save(Path, operation);
                    Pending = operation;
                }
                catch (Exception ex) { Fail(ex.Message); return; }
            }
            if (Pending.HasValue) await PreviewAsync(true);
        }

        public async void ActionClick(object? _, EventArgs __)
        {
            // When the page is broken, this only shows the current status text again; otherwise it
            // resumes the pending operation or returns focus to the phone box.
            if (Broken) Fail(Status.Text);
            else if (Pending.HasValue) await PreviewAsync(true);
            else Phone.Focus();
        }
    }
}
