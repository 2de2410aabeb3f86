using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Buffers;
using System.Buffers.Text;
using System.Net.Http;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Media;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
#nullable disable
namespace RenlaBex;
public sealed partial class WinFormsMainForm : ThemedForm
{
    private sealed partial class TrackedPlaybackRequest
    {
        internal Task<bool> ApplyProgressSample()
        {
          double? position = sample.Position;
          double? duration = sample.Duration;
          // The snapshot only updates when both values are usable; a zero or missing duration
          // would make any percentage meaningless, so such samples are skipped here but still
          // count for health below.
          if (position.HasValue && position.Value >= 0.0 && duration.HasValue && duration.Value > 0.0)
          {
            // Seconds become whole milliseconds by truncation, e.g. 12.3456 s gives 12345 ms.
            long positionMs = (long) (position.Value * 1000.0);
            long durationMs = (long) (duration.Value * 1000.0);
            this.monitorState.watch.form.UpdatePlaybackProgressSnapshot(positionMs, durationMs);
          }
          // -1 marks an unknown position; a negative or missing sample position never reaches the
          // health check as a real millisecond value.
          long healthPositionMs = position.HasValue && position.Value >= 0.0 ? (long) (position.Value * 1000.0) : -1;
          // Playback counts as progressing only when the monitor is not waiting, the form is not
          // paused, the sample is not paused and the media has not ended; a missing Paused flag
          // counts as not paused.
          bool playing = !this.monitorState.monitor.Waiting && !this.monitorState.watch.form._paused && !sample.Paused.GetValueOrDefault() && !sample.Ended;
          this.monitorState.watch.form.NoteHealthyPlaybackProgress(healthPositionMs, playing);
          return Task.FromResult(true);
        }

        internal bool IsControlCurrent()
        {
          return this.monitorState.watch.IsCurrent() && !this.monitorState.watch.form._paused && this.control == this.monitorState.watch.form._playbackControlVersion;
        }

        internal bool IsControlStillCurrent() => this.monitorState.watch.IsCurrent() && !this.monitorState.watch.form._paused && this.control == this.monitorState.watch.form._playbackControlVersion;

        internal bool IsHealthySampleCurrent()
        {
          if (!this.monitorState.watch.IsCurrent() || this.monitorState.watch.episode != this.monitorState.watch.form._currentEpisode || this.monitorState.watch.form._paused)
            return false;
          // A sample is stale once the user has paused, changed episodes, issued a new control
          // action or seek, or a live or VOD auto-switch is pending; any of these rejects it so
          // old progress cannot mark the new state healthy.
          return !this.sample.Paused.GetValueOrDefault() && this.control == this.monitorState.watch.form._playbackControlVersion && this.seek == this.monitorState.watch.form._lastPlaybackUserSeekMs && !this.monitorState.watch.form._liveAutoSwitchPending && !this.monitorState.watch.form._vodAutoSwitchPending;
        }
    }

#if NEVER_DEFINED_REPEAT
    // Repeat: the native media watch built is StartNativeMediaMonitor (WinFormsMainForm.MediaPlayerLiveRuntime.cs).
    private sealed class NativePlaybackStopWatcher
    {
        public CancellationToken token;
        public WinFormsMainForm form;
        public string @alias;
        public Action onStopped;

        public NativePlaybackStopWatcher()
        {
        }

        internal async Task WatchAsync()
        {
          // The first poll waits two seconds so the player has time to leave its initial state
          // before "stopped" is read as finished. Cancelling the token makes this delay throw,
          // which is how the loop ends.
          await Task.Delay(TimeSpan.FromSeconds(2.0), this.token).ConfigureAwait(false);
          while (!this.token.IsCancellationRequested)
          {
            // The alias check means a watcher left over from earlier media never acts on media
            // opened later under a different alias.
            if (this.form._playerBackend == "native" && this.form._nativeMediaAlias == this.@alias && WinFormsMainForm.MciStatus(this.@alias, "mode").Equals("stopped", StringComparison.OrdinalIgnoreCase))
              this.form.RunOnUi(this.onStopped ??= this.HandleStopped);
            await Task.Delay(TimeSpan.FromSeconds(2.0), this.token).ConfigureAwait(false);
          }
        }

        internal void HandleStopped()
        {
          // The state is checked again on the UI thread because the backend or alias may have
          // changed between the poll and this call.
          if (this.form._playerBackend != "native" || this.form._nativeMediaAlias != this.@alias)
            return;
          this.form.CloseNativeMedia();
          // The backend is cleared before the finish handler runs so the next poll of this watcher
          // sees a non-native backend and does nothing.
          this.form._playerBackend = "";
          this.form.HandlePlaybackFinished();
        }
    }
#endif

    private sealed class MediaGenerationRequest
    {
        public int generation;
        public WinFormsMainForm form;
        public Episode episode;
        public SourceLine source;
        public int episodeIndex;
        public int requestGeneration;
        public long resumePositionMs;
        public long resumeDurationMs;

        public MediaGenerationRequest()
        {
        }

        internal bool IsCurrent()
        {
          // Every field must still match the form, so a transcode that finishes after the user
          // picks another episode, source or line, stops playback or closes the app is dropped
          // rather than started.
          return this.generation == this.form._transcodeRequestGeneration && !this.form._manualStop && !this.form._appClosing && this.form._currentEpisode == this.episode && this.form._playbackSource == this.source && this.form._currentSource == this.source && this.form._selectedEpisodeIndex == this.episodeIndex;
        }

        internal async Task PlayAsync()
        {
          await this.form.PlayWorkerAsync(this.episode, this.source, this.episodeIndex, this.requestGeneration, this.resumePositionMs, this.resumeDurationMs, false, this.IsCurrent);
        }
    }

    private sealed class MusicPreviewRequest
    {
        public int generation;
        public WinFormsMainForm form;
        public Episode episode;
        public SourceLine source;
        public int episodeIndex;

        public MusicPreviewRequest()
        {
        }

        internal bool IsCurrent()
        {
          // Unlike the generation request, the playback source may be null here, in which case the
          // current source stands in for it.
          return this.generation == this.form._transcodeRequestGeneration && !this.form._manualStop && !this.form._appClosing && this.form._currentEpisode == this.episode && (this.form._playbackSource ?? this.form._currentSource) == this.source && this.form._currentSource == this.source && this.form._selectedEpisodeIndex == this.episodeIndex;
        }
    }

    private sealed class MusicAutoNextScheduler
    {
        public WinFormsMainForm form;
        public int nextIndex;
        public int playbackRequestId;
        public string loopMode;
        public Action advance;

        public MusicAutoNextScheduler()
        {
        }

        internal async Task ScheduleAsync()
        {
          // The short delay lets the finished song's state settle before advancing; the request id
          // is checked only after it, on the UI thread.
          await Task.Delay(300);
          this.form.RunOnUi(this.advance ??= this.AdvanceOnUi);
        }

        internal void AdvanceOnUi()
        {
          // A newer music request was started meanwhile, so the pending flag is cleared but
          // nothing is advanced.
          if (this.playbackRequestId != this.form._musicPlaybackRequestId)
          {
            this.form._autoNextPending = false;
            return;
          }
          this.form._autoNextPending = false;
          // If the loop mode changed during the delay, the precomputed next index may be wrong, so
          // the normal finish handling picks the next step again.
          if (this.loopMode != this.form._selectedMusicLoopMode)
          {
            this.form.HandleMusicPlaybackFinished();
            return;
          }
          this.form.PlayMusicSongAsync(this.nextIndex, true, 0L, false, null, null);
          this.form._musicAutoPlayPage = true;
        }
    }

    private sealed class PendingSeekFlush
    {
        public CancellationTokenSource cts;
        public WinFormsMainForm form;
        public Action flush;

        public PendingSeekFlush()
        {
        }

        internal async Task FlushAfterDelayAsync()
        {
          try
          {
            // Seeks arriving within the delay cancel this token, so only the last one reaches the
            // flush; cancellation is expected and swallowed.
            await Task.Delay(SeekCoalesceDelayMs, this.cts.Token).ConfigureAwait(false);
            this.form.RunOnUi(this.flush ??= this.Flush);
          }
          catch (OperationCanceledException)
          {
          }
          catch
          {
          }
        }

        internal void Flush()
        {
          // The token source is passed so the flush can tell whether it still belongs to the
          // latest pending seek.
          this.form.FlushPendingSeek(this.cts);
        }
    }

    private sealed class DecoderPlaybackProgressMonitor
    {
        public CancellationToken token;
        public WinFormsMainForm form;
        public long generation;
        public string backend;
        public Process process;
        public string ipc;
        public VlcPlaybackProgress vlc;
        public string @alias;
        public Action<Action> postToUi;
        public Action<Action> postProgressToUi;

        public DecoderPlaybackProgressMonitor()
        {
        }

        internal bool IsCurrent()
        {
          // The monitor stops applying samples once music is no longer playing or the backend,
          // process or request generation differs from the one it was started for.
          return !this.token.IsCancellationRequested && !this.form._appClosing && !this.form._manualStop && this.generation == this.form._playbackRequestGeneration && this.form._currentPlaybackIsMusic && this.backend == this.form._playerBackend && this.process == this.form._playerProcess;
        }

        internal void PostToUi(Action action) => this.form.BeginInvoke(action);

        internal void PostProgressToUi(Action action) => this.form.BeginInvoke(action);
    }

    private sealed class NativeDecoderProgressMonitor
    {
        public PlaybackNetworkPolicy.Progress sample;
        public long control;
        public DecoderPlaybackProgressMonitor context;

        public NativeDecoderProgressMonitor()
        {
        }

        internal Task<bool> ReadSample()
        {
          this.sample = PlaybackNetworkPolicy.NativeProgress(WinFormsMainForm.MciStatusInt(this.context.@alias, "position"), WinFormsMainForm.MciStatusInt(this.context.@alias, "length"), WinFormsMainForm.MciStatus(this.context.@alias, "mode"));
          return Task.FromResult(true);
        }

        internal bool IsCurrent()
        {
          return this.context.IsCurrent() && this.control == this.context.form._playbackControlVersion;
        }

        internal Task<bool> ApplySample()
        {
          double? position = this.sample.Position;
          // Only non-negative positions are recorded; a missing or zero-or-less duration is
          // recorded as 0.
          if (position.GetValueOrDefault() >= 0.0 && position.HasValue)
          {
            long positionMs = (long) (position.Value * 1000.0);
            long durationMs;
            if (!(this.sample.Duration.GetValueOrDefault() > 0.0 & this.sample.Duration.HasValue))
            {
              durationMs = 0;
            }
            else
            {
              durationMs = (long) (this.sample.Duration.Value * 1000.0);
            }
            this.context.form.RecordMeasuredMusicProgress(positionMs, durationMs);
          }
          // An ended sample while paused is ignored so a paused track is not advanced.
          if (this.sample.Ended && !this.context.form._paused)
            this.context.form.HandleDecoderPlaybackFinished();
          return Task.FromResult(true);
        }
    }

    private sealed class MusicAutoNextRequest
    {
        public CancellationTokenSource cts;
        public WinFormsMainForm form;
        public int request;
        public MusicPageState page;
        public string mode;

        public MusicAutoNextRequest()
        {
        }

        internal bool IsCurrent()
        {
          // The loop mode is compared in normalized form, so equivalent spellings of the same mode
          // do not cancel auto-next.
          return !this.cts.IsCancellationRequested && !this.form._appClosing && this.request == this.form._musicPlaybackRequestId && this.page == this.form._musicPlaybackQueueState && this.mode == MusicClient.NormalizeMusicLoopMode(this.form._selectedMusicLoopMode);
        }
    }

    private sealed class RandomMusicPageReader
    {
        public Dictionary<int, bool?> searchBoundaries;
        public WinFormsMainForm.MusicAutoNextRequest request;

        public RandomMusicPageReader()
        {
        }

        internal async Task<IReadOnlyList<MusicSong>> ReadPageAsync(int target, CancellationToken token)
        {
          if (this.request.page.Album == null)
          {
            MusicClient.MusicSearchPageResult musicSearchPageResult = await this.request.form._musicClient.SearchPageAsync(this.request.page.Keyword, this.request.page.Source, this.request.page.SearchType, target, 30, token);
            // Whether each search page has a next one is remembered per page number; pages read
            // from an album or user list leave no entry, so HasNextPage returns null for them.
            this.searchBoundaries[target] = musicSearchPageResult.HasNext;
            return musicSearchPageResult.Items;
          }
          if (MusicClient.IsMusicUserResult(this.request.page.Album) && MusicClient.SupportsDirectMusicUserSongs(this.request.page.Album.Source))
            return await this.request.form._musicClient.GetMusicUserSongsAsync(this.request.page.Album, target, token);
          return await this.request.form._musicClient.GetAlbumSongsAsync(this.request.page.Album, target, 30, token);
        }

        internal bool? HasNextPage(int target) => this.searchBoundaries.GetValueOrDefault(target);
    }

    private sealed partial class CommandKeyEditingSession
    {
        public WinFormsMainForm form;
        public string key;
        public string owner;
        public int generation;
        public CommandKeyForm dialog;
        public NumericUpDown opening;
        public NumericUpDown ending;
        public Label error;
        public Button save;

        public CommandKeyEditingSession()
        {
        }

        internal bool IsCurrent()
        {
          // The editor closes its effect once the track key, the signed-in user or the login
          // generation changes, so skip points cannot be saved for a different song or account.
          if (this.form.IsDisposed || this.form._appClosing || !this.form._currentPlaybackIsMusic || this.key != this.form._musicSkipKey || this.owner != (this.form._userSession?.Username ?? "") || this.generation != Volatile.Read(ref this.form._accountLoginGeneration))
            return false;
          CommandKeyForm dialog = this.dialog;
          // A dialog not yet created still counts as current; only a disposed one ends the
          // session.
          return dialog == null || !dialog.IsDisposed;
        }

        internal void CloseDialog(object a, EventArgs b)
        {
          this.dialog.Close();
        }

        internal bool CloseOnEscape(Keys keys) => WinFormsMainForm.CloseDialogOnEscape(this.dialog, keys);
    }

    private sealed class LocalStoreLoadSnapshot
    {
        public WinFormsMainForm form;
        public int generation;
        public UserSession owner;
        public bool watch;
        public LocalDataStore dataStore;
        public Func<(List<PlayHistoryItem>, bool)> load;

        public LocalStoreLoadSnapshot()
        {
        }

        internal bool IsCurrent()
        {
          // Results loaded in the background are used only if the same user is still signed in
          // under the same login generation and the form is still open.
          return !this.form._appClosing && !this.form.IsDisposed && !this.form.Disposing && this.generation == Volatile.Read(ref this.form._accountLoginGeneration) && this.owner.Username == this.form._userSession?.Username;
        }

        internal ListenProgressStore CurrentProgressStore()
        {
          if (!this.IsCurrent())
            return null;
          // Watch progress and listen progress are kept in separate stores for the same user.
          return !this.watch ? this.dataStore.ListenProgress(this.owner.Username, false) : this.dataStore.WatchProgress(this.owner.Username);
        }

        internal (List<PlayHistoryItem> Items, bool Failed) LoadHistory()
        {
          return (this.dataStore.LoadPlayHistoryForOwner(this.owner.Username), this.dataStore.HistoryReadFailed);
        }
    }

    private sealed class ListenProgressSyncPlan
    {
        public ListenProgressStore store;
        public WinFormsMainForm.LocalStoreLoadSnapshot snapshot;
        public Func<ListenProgressRequest> buildRequest;
        public Func<bool> hasPending;

        public ListenProgressSyncPlan()
        {
        }

        internal ListenProgressRequest BuildRequest()
        {
          if (!this.snapshot.IsCurrent())
            return null;
          return this.store.Request();
        }

        internal bool HasPendingOperations()
        {
          // The request is rebuilt on every check, so a pending state reflects the store at the
          // time of the call.
          return this.snapshot.IsCurrent() && this.store.Request().Operations.Count > 0;
        }
    }

    private sealed class ListenProgressSyncRequest
    {
        public ListenProgressRequest request;
        public ListenProgressReply reply;
        public WinFormsMainForm.ListenProgressSyncPlan plan;

        public ListenProgressSyncRequest()
        {
        }

        internal Task<ListenProgressReply> SendAsync(
          UserSession current,
          CancellationToken cancellation)
        {
          // Throwing cancellation stops the sync when the account changed since the plan was
          // built, so one user's progress is never sent under another session.
          if (!this.plan.snapshot.IsCurrent() || current.Username != this.plan.snapshot.owner.Username)
            throw new OperationCanceledException();
          return this.plan.snapshot.form._apiClient.ReportListenProgressAsync(current, this.request, this.plan.snapshot.watch, cancellation);
        }

        /// <summary>
        /// The reply is applied only if the snapshot is still current when the store accepts it.
        /// </summary>
        internal bool Accept() => this.plan.store.AcceptIfCurrent(this.request, this.reply, this.plan.snapshot.IsCurrent);
    }

    private sealed class HistoryItemPersistenceAttempt
    {
        public PlayHistoryItem snapshot;
        public long? progressVersion;
        public WinFormsMainForm.PlaybackFinalizationPublicationGuard guard;

        public HistoryItemPersistenceAttempt()
        {
        }

        internal void Persist()
        {
          // The guard is passed as a callback so the store can re-check currency at write time,
          // not only when the attempt was created.
          this.guard.dataStore.UpsertHistoryItem(this.snapshot, this.guard.generation, this.guard.owner, true, this.guard.IsCurrent, this.progressVersion);
        }
    }

    private sealed class PlaybackFinalizationPublicationGuard
    {
        public WinFormsMainForm form;
        public PlayHistoryItem active;
        public long control;
        public int accountGeneration;
        public LocalDataStore dataStore;
        public string owner;
        public long generation;

        public PlaybackFinalizationPublicationGuard()
        {
        }

        internal bool IsCurrent()
        {
          // Any pause, new control action, account change or different active history item makes a
          // pending finalization obsolete.
          return !this.form._appClosing && !this.form._paused && this.active == this.form._activeHistoryItem && this.control == Volatile.Read(ref this.form._playbackControlVersion) && this.accountGeneration == Volatile.Read(ref this.form._accountLoginGeneration);
        }

        internal long? ReadProgressVersion()
        {
          if (!this.IsCurrent())
            return null;
          // Music items and video items track their progress version in different stores.
          ListenProgressStore listenProgressStore = PlayHistoryHelper.IsMusicPlayHistoryItem(this.active) ? this.dataStore.ListenProgress(this.owner, false) : this.dataStore.WatchProgress(this.owner);
          if (listenProgressStore == null)
            return null;
          return listenProgressStore.WriteVersion;
        }
    }

    private sealed class VodResourcePreview
    {
        public WinFormsMainForm form;
        public UserSession session;
        public string module;
        public string resource;
        public int generation;
        public int accountGeneration;
        public long control;
        public Episode episode;
        public string mediaUrl;
        public string error;
        public SourceLine source;
        public int episodeIndex;
        public long startPositionMs;
        public long durationMs;
        public PlaybackSkipRule skipRule;
        public Exception resolutionError;

        public VodResourcePreview()
        {
        }

        internal async Task BeginAndStartAsync()
        {
          try
          {
            await MediaUsage.BeginAsync(this.form._apiClient, this.session, "play", this.module, this.resource, CancellationToken.None, "");
            // Usage begin is awaited first; if the request, account, control version or access
            // token changed meanwhile, playback is not started for the stale request.
            if (this.form._appClosing || this.generation != this.form._playbackRequestGeneration || this.accountGeneration != this.form._accountLoginGeneration || this.control != this.form._playbackControlVersion || !AccountSessionPolicy.MatchesAccessToken(this.form._userSession, this.session?.Token ?? ""))
              return;
            this.form.StartPlayback(this.episode, this.mediaUrl, this.error, this.source, this.episodeIndex, this.startPositionMs, this.durationMs, this.skipRule, this.resolutionError);
          }
          catch (Exception ex)
          {
            // Errors are announced only for the request still current, so a failure from an
            // abandoned request does not show over newer playback.
            if (this.form._appClosing || this.generation != this.form._playbackRequestGeneration || this.accountGeneration != this.form._accountLoginGeneration)
              return;
            this.form.Announce("播放失败：" + ex.Message);
          }
        }
    }
}
