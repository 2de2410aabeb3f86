using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
#if NEVER_DEFINED_PROFILE_LOAD_REPEAT
    // Repeats the profile load of the account profile dialog in WinFormsMainForm.cs (its Shown
    // handler), which is the copy built; nothing creates AccountProfileLoad.
    private sealed partial class AccountProfileLoad
    {
        internal async Task LoadCurrentAsync()
        {
            busy = true;
            try
            {
                var json = await form.ExecuteAuthenticatedRequestAsync(async (session, token) =>
                {
                    var body = await form._apiClient.AccountProfileAsync(session, null, token);
                    return body.GetRawText();
                });
                // The page or login may have gone away during the await, so nothing is written to
                // disposed controls.
                if (!IsCurrent() || page.IsDisposed)
                {
                    return;
                }
                // A null result from the authenticated request is treated as a lost session.
                if (json == null) { throw new InvalidOperationException("请重新登录后修改资料。"); }
                using var doc = JsonDocument.Parse(json);
                var user = doc.RootElement.GetProperty("user");
                nickname.Text = JsonText(user, "nickname");
                gender.SelectedIndex = AccountProfile.Index(JsonText(user, "gender"));
                // The revision is kept so that a later save can be tied to the profile version
                // that was shown.
                revision = JsonLong(user, "profileRevision");
                // The editing controls are enabled only after a successful load.
                nickname.Enabled = gender.Enabled = save.Enabled = true;
                nickname.Focus();
            }
            catch (Exception exception)
            {
                // Errors are shown only if the page is still current. Stale failures are silently
                // dropped.
                if (IsCurrent() && !page.IsDisposed)
                {
                    MessageBox.Show(page, exception.Message, "读取资料失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            finally
            {
                busy = false;
            }
        }
    }
    private sealed class ProfileRequest
    {
        public JsonElement body;
        public AccountProfileLoad owner;
        internal async Task<string> ReadProfileAsync(UserSession session, CancellationToken token) =>
            (await owner.form._apiClient.AccountProfileAsync(session, body, token)).GetRawText();
    }
#endif
    private sealed class AccountTargetState
    {
        public WinFormsMainForm form;
        public System.Windows.Forms.Form target;
        public int generation;
        /// <summary>
        /// A target is current only while neither form is closing or disposed and no newer login
        /// has bumped the generation.
        /// </summary>
        internal bool IsCurrent() => !form._appClosing && !form.IsDisposed &&
            !target.IsDisposed && !target.Disposing &&
            generation == Volatile.Read(ref form._accountLoginGeneration);
    }
    private sealed class AccountSessionUpdate
    {
        public UserSession updated;
        public AccountTargetState state;
        internal void Apply()
        {
            // A refreshed session is applied only if it still belongs to the active session's
            // access token.
            if (!state.IsCurrent() ||
                !AccountSessionPolicy.MatchesAccessToken(
                    state.form._userSession, updated.Token))
            {
                return;
            }
            // The token is checked a second time here after the denial check. Local playback is
            // never blocked.
            if (PlaybackAccess.ConfirmedDenied(updated.Token,
                    Environment.TickCount64) &&
                !state.form.LocalPlayback &&
                AccountSessionPolicy.MatchesAccessToken(
                    state.form._userSession, updated.Token))
            {
                // On confirmed denial the cache is cleared before playback is flagged as blocked
                // and stopped.
                state.form._onlineTvClient.ClearCache(true);
                state.form._accountPlaybackBlocked = true;
                state.form.StopCurrentPlayback(true);
                state.form.CancelAutoMusicAnalysis(true);
            }
            state.form.RefreshMineList(false);
            state.form.RefreshLiveCatalogInBackgroundAsync(false);
        }
    }
    private sealed class CommandWriter
    {
        public StreamWriter writer;
        internal void Send(string command)
        {
            writer.WriteLine(command);
            // The flush sends each command immediately instead of leaving it in the writer's
            // buffer.
            writer.Flush();
        }
    }
    private sealed class PlaybackWatch
    {
        public CancellationToken token;
        public WinFormsMainForm form;
        public string backend;
        public Process process;
        public string nativeAlias;
        public bool live;
        public bool replay;
        public int lineIndex;
        public string mediaUrl;
        public bool requiresVideo;
        public string ipcPath;
        public VlcPlaybackProgress vlc;
        public Episode episode;
        /// <summary>
        /// The watch stays valid only while backend, process or native alias, live and replay
        /// flags, the live line (when live) and the media URL all still match the form's current
        /// playback. Any new playback therefore ends this loop.
        /// </summary>
        internal bool IsCurrent() =>
            !token.IsCancellationRequested && !form._manualStop &&
            !form._appClosing && backend == form._playerBackend &&
            process == form._playerProcess &&
            (process == null ? nativeAlias == form._nativeMediaAlias :
                !process.HasExited) &&
            live == form._currentPlaybackIsLive &&
            replay == form._currentPlaybackIsReplay &&
            (!live || lineIndex == form._currentLiveLineIndex) &&
            mediaUrl.Equals(
                form._currentPlaybackMediaUrl,
                StringComparison.Ordinal);
        internal async Task MonitorAsync()
        {
            var monitorState = new PlaybackMonitorState();
            monitorState.watch = this;
            // Live streams are given a 12 s network wait and VOD a 35 s one before a stall is
            // reported.
            monitorState.monitor = new PlaybackNetworkPolicy.PlaybackMonitor(
                requiresVideo, live ? 12000 : 35000);
            var readyStall = new PlaybackNetworkPolicy.ReadyStallMonitor();
            var liveRecoveryArmed = false;
            var handledControl = form._playbackControlVersion;
            var liveStalledSince = -1L;
            try
            {
                while (IsCurrent())
                {
                    var step = new TrackedPlaybackRequest();
                    step.monitorState = monitorState;
                    step.control = form._playbackControlVersion;
                    step.seek = form._lastPlaybackUserSeekMs;
                    step.sample = default;
                    if (backend == "mpv")
                    {
                        step.sample = await ReadVodPlaybackProgressAsync(
                            ipcPath, token).ConfigureAwait(false);
                    }
                    else if (backend == "vlc" && vlc != null)
                    {
                        step.sample = await vlc.ReadAsync(token)
                            .ConfigureAwait(false);
                    }
                    else if (backend == "native")
                    {
                        // MCI status queries are run on the UI thread through BeginInvoke rather
                        // than on the monitor thread.
                        await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                            action => form.BeginInvoke(action), IsCurrent,
                            step.ReadNativeProgress,
                            token).ConfigureAwait(false);
                    }
                    if (!IsCurrent()) { break; }
                    // A user seek or control change during the read makes this sample describe
                    // stale state, so the window is reset and the sample is dropped without being
                    // judged.
                    if (step.control != form._playbackControlVersion ||
                        step.seek != form._lastPlaybackUserSeekMs)
                    {
                        monitorState.monitor.ResetWindow();
                        liveRecoveryArmed = false;
                        continue;
                    }
                    // An unreadable sample would count as no progress. All stall tracking is reset
                    // so that a gap in readings cannot trigger recovery.
                    if (PlaybackNetworkPolicy.IsUnknownProgress(step.sample))
                    {
                        monitorState.monitor.ResetWindow();
                        readyStall.Reset();
                        liveRecoveryArmed = false;
                        liveStalledSince = -1;
                        await Task.Delay(PlaybackSkipTimerIntervalMs, token)
                            .ConfigureAwait(false);
                        continue;
                    }
                    if (live)
                    {
                        await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                            action => form.BeginInvoke(action), step.IsCurrentControl,
                            step.ObserveLiveLine,
                            token).ConfigureAwait(false);
                    }
                    // Only a non-negative position is published. Seconds are converted to
                    // milliseconds, so 12.5 s is stored as 12500.
                    if (step.sample.Position is >= 0)
                    {
                        Interlocked.Exchange(
                            ref form._lastMeasuredPlaybackPositionMs,
                            (long)(step.sample.Position.Value * 1000));
                    }
                    var nowMs = Environment.TickCount64;
                    var stalled = monitorState.monitor.Observe(
                        nowMs, step.sample, form._paused, step.seek, step.control);
                    if (!live)
                    {
                        await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                            action => form.BeginInvoke(action), step.IsCurrentControlAndSeek,
                            step.ApplyProgressSample, token).ConfigureAwait(false);
                    }
                    // Live stall detection needs a sample that is playing, has its video ready, is
                    // not buffering and has not ended, and this form must not be paused. If the
                    // position stops advancing under those conditions, the ready-stall monitor
                    // reports it.
                    var nativeStall = live && readyStall.Observe(
                        nowMs, !form._paused &&
                            step.sample.Paused == false &&
                            step.sample.VideoReady == true &&
                            step.sample.Buffering != true &&
                            !step.sample.Ended, step.sample.Position, step.control, step.seek);
                    // While a live stream is neither buffering nor missing video, the network wait
                    // window is cleared, so the clock-based stall verdict replaces the buffering
                    // verdict.
                    if (live && step.sample.Buffering != true &&
                        step.sample.VideoReady != false)
                    {
                        monitorState.monitor.ResetWindow();
                        stalled = nativeStall;
                        if (!nativeStall) { liveRecoveryArmed = false; }
                    }
                    // A new control version invalidates an earlier recovery attempt, so recovery
                    // may fire again.
                    if (!monitorState.monitor.Waiting ||
                        step.control != handledControl)
                    {
                        liveRecoveryArmed = false;
                    }
                    handledControl = step.control;
                    // This timer measures how long a live stream has gone without the monitor
                    // waiting. After 45 seconds of that, the auto-switch round is reset, and the
                    // timer restarts from now so the reset fires at most once per 45 seconds.
                    if (live && !monitorState.monitor.Waiting && !form._paused &&
                        step.sample.Paused != true)
                    {
                        if (liveStalledSince < 0)
                        {
                            liveStalledSince = nowMs;
                        }
                        if (nowMs - liveStalledSince >= 45_000)
                        {
                            await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                                action => form.BeginInvoke(action),
                                step.IsCurrentControl,
                                () =>
                                {
                                    form.ResetLiveAutoSwitchRound();
                                    return Task.FromResult(true);
                                }, token).ConfigureAwait(false);
                            liveStalledSince = nowMs;
                        }
                    }
                    else
                    {
                        liveStalledSince = -1;
                    }
                    // End of stream while not paused is handed to the UI thread once. When that
                    // succeeds, monitoring ends.
                    if (step.sample.Ended && !form._paused &&
                        await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                            action => form.BeginInvoke(action), step.IsCurrentControl,
                            () =>
                            {
                                form.HandleDecoderPlaybackFinished();
                                return Task.FromResult(true);
                            }, token).ConfigureAwait(false))
                    {
                        return;
                    }
                    // liveRecoveryArmed holds back a second recovery for the same stall. It is
                    // cleared on resets, new controls or healthy live samples.
                    if (stalled && !liveRecoveryArmed)
                    {
                        if (!live)
                        {
                            form.LogDiagnostic("vod_buffer_stalled",
                                $"backend={backend}, position={step.sample.Position}, buffered={step.sample.Buffered}, buffering={step.sample.Buffering}, videoReady={step.sample.VideoReady}, networkWaitMs=35000");
                        }
                        if (nativeStall)
                        {
                            form.LogDiagnostic("live_clock_stalled",
                                $"backend={backend}, noProgressMs=15000");
                        }
                        // A true result means recovery took over playback, so this monitor exits
                        // rather than race the new one.
                        if (await PlaybackNetworkPolicy.DispatchRecoveryAsync(
                            action => form.BeginInvoke(action), step.IsCurrentControl,
                            () => form.RecoverPlaybackWaitAsync(), token).ConfigureAwait(false))
                        {
                            return;
                        }
                        // The flag is armed only if the control version is still current after
                        // recovery, so a stall that outlives a control change can be retried.
                        liveRecoveryArmed = step.IsCurrentControl();
                        monitorState.monitor.ResetWindow();
                    }
                    await Task.Delay(PlaybackSkipTimerIntervalMs, token)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) when (!IsCurrent()) { }
        }
    }
    private sealed class PlaybackMonitorState
    {
        public PlaybackNetworkPolicy.PlaybackMonitor monitor;
        public PlaybackWatch watch;
    }
    private sealed partial class TrackedPlaybackRequest
    {
        public PlaybackNetworkPolicy.Progress sample;
        public long control;
        public long seek;
        public PlaybackMonitorState monitorState;
        internal Task<bool> ReadNativeProgress()
        {
            var position = WinFormsMainForm.MciStatusInt(monitorState.watch.nativeAlias, "position");
            var length = WinFormsMainForm.MciStatusInt(monitorState.watch.nativeAlias, "length");
            var mode = WinFormsMainForm.MciStatus(monitorState.watch.nativeAlias, "mode");
            sample = PlaybackNetworkPolicy.NativeProgress(position, length, mode);
            return Task.FromResult(true);
        }
        /// <summary>
        /// Guards a UI-thread action so that it runs only if no new control happened since this
        /// sample.
        /// </summary>
        internal bool IsCurrentControl() => monitorState.watch.IsCurrent() &&
            control == monitorState.watch.form._playbackControlVersion;
        internal Task<bool> ObserveLiveLine()
        {
            monitorState.watch.form.ObserveLiveLineQuality(sample);
            return Task.FromResult(true);
        }
        /// <summary>
        /// Also requires that no user seek happened since this sample.
        /// </summary>
        internal bool IsCurrentControlAndSeek() => monitorState.watch.IsCurrent() &&
            control == monitorState.watch.form._playbackControlVersion &&
            seek == monitorState.watch.form._lastPlaybackUserSeekMs;
    }
}
