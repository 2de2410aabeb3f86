/*
 * Runs the account's background server traffic and the form's alerts. One task long-polls for
 * account restrictions and applies them on the UI thread. Another keeps a cursor on chat messages,
 * reports the highest admin message as delivered, and plays a sound for admin messages not yet in
 * a shared, lock-guarded seen set. Both tasks read `_accountLoginGeneration` and compare the
 * session before and after each await, so results for a previous login are dropped. Announcements
 * are shown one at a time, with playback paused and a temporary MCI sound alias opened and closed
 * around the dialog. The same form routes hotkeys, media commands and command keys in a fixed
 * priority order.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinFormsPoint = System.Drawing.Point;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Starts at most one background loop that repeatedly waits on the server for restriction
    /// changes and applies the returned session on the UI thread, pausing 20 seconds between
    /// rounds. It ends on cancellation, on a 401, when no signed-in session remains, or when the
    /// authenticated request yields null.
    /// </summary>
    private void StartAccountRestrictionWatch()
    {
        // A non-null `_accountWatchCts` means a loop is already running, so a second call does
        // nothing.
        if (_appClosing || IsDisposed || Disposing || _accountWatchCts != null)
            return;

        var watchCts = new CancellationTokenSource();
        _accountWatchCts = watchCts;
        var cancellation = watchCts.Token;
        // The continuation clears `_accountWatchCts` only if it still holds this loop's source, so
        // a watch started after this one ends is not wiped out.
        _ = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // The generation is read before any await. It is compared again afterwards to
                    // tell whether a logout or re-login happened in between.
                    var generation = Volatile.Read(ref _accountLoginGeneration);
                    var session = _userSession;
                    if (session is null || string.IsNullOrWhiteSpace(session.Token))
                        return;

                    var result = await ExecuteAuthenticatedRequestAsync(session, async (fresh, ct) =>
                    {
                        // Throwing here aborts a request that belongs to a login that is no longer
                        // current, before the wait call is sent.
                        if (generation != Volatile.Read(ref _accountLoginGeneration)) throw new OperationCanceledException();
                        await _apiClient.WaitAccountRestrictionAsync(fresh, ct);
                        return fresh;
                    }, cancellation);
                    // If the generation moved while waiting, the loop starts again at once with
                    // the new session instead of applying stale restrictions.
                    if (generation != Volatile.Read(ref _accountLoginGeneration))
                        continue;
                    if (result is null)
                        return;
                    // The generation is checked once more together with the session's username and
                    // token. This covers a session swap that did not bump the generation.
                    var stillCurrent = generation == Volatile.Read(ref _accountLoginGeneration) && IsCurrentUserSession(session);
                    if (stillCurrent)
                        RunOnUi(() => ApplyAccountRestrictions(result));
                    // The 20-second pause observes cancellation, so stopping the watch while it
                    // waits ends up in the cancellation catch.
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellation);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
                {
                    // An unauthorized response means the session is gone, so the watch stops
                    // instead of retrying.
                    return;
                }
                catch
                {
                    // Any other failure is retried after 5 seconds. Cancellation during that pause
                    // ends the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(5), cancellation); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }, cancellation).ContinueWith(_ => Interlocked.CompareExchange(ref _accountWatchCts, null, watchCts));
    }

    /// <summary>
    /// Starts the account watch on every call, even when the chat loop already exists, then starts
    /// a single chat loop. The chat loop primes itself for each login and then long-polls for newer
    /// messages.
    /// </summary>
    private void StartChatNoticeListener()
    {
        if (_appClosing || IsDisposed || Disposing)
            return;
        StartAccountRestrictionWatch();
        if (_chatNoticeCts != null)
            return;

        _chatNoticeCts = new CancellationTokenSource();
        var token = _chatNoticeCts.Token;
        _ = Task.Run(async () =>
        {
            // Loop-local cursor state: the username and generation the cursor was primed for, and
            // the highest message id seen. An empty username or a generation of -1 forces a fresh
            // priming pass.
            var activeUsername = "";
            long lastId = 0;
            int activeGeneration = -1;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    var generation = Volatile.Read(ref _accountLoginGeneration);
                    var session = _userSession;
                    // With no usable session, the cursor is reset and the loop checks again every
                    // 3 seconds.
                    if (session is null || string.IsNullOrWhiteSpace(session.Token))
                    {
                        activeUsername = "";
                        lastId = 0;
                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                        continue;
                    }
                    // Priming runs on the first pass, after any re-login (generation change), and
                    // when the username differs from the one primed, compared without regard to
                    // case.
                    if (activeGeneration != generation || !activeUsername.Equals(session.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        UserSession readinessSession = null;
                        var initial = await ExecuteAuthenticatedRequestAsync(
                            session,
                            (fresh, ct) =>
                            {
                                readinessSession = fresh;
                                if (generation != Volatile.Read(ref _accountLoginGeneration)) throw new OperationCanceledException();
                                // The initial fetch asks only for messages after the locally
                                // stored last-read id for this user, so already-read history is
                                // not fetched again.
                                return _apiClient.GetChatMessagesAsync(fresh, LastReadAdminChatMessageId(fresh), ct);
                            },
                            token);
                        // Priming is abandoned and retried after 3 seconds if the login changed,
                        // the request produced nothing, or the refreshed session is no longer the
                        // current one.
                        if (generation != Volatile.Read(ref _accountLoginGeneration)
                            || initial is null
                            || readinessSession is null
                            || !IsCurrentUserSession(readinessSession))
                        {
                            activeUsername = "";
                            lastId = 0;
                            await Task.Delay(TimeSpan.FromSeconds(3), token);
                            continue;
                        }
                        activeUsername = readinessSession.Username;
                        activeGeneration = generation;
                        // The cursor takes the highest id among all fetched messages, not only
                        // admin ones, so the long poll below starts after everything just fetched.
                        lastId = MaxChatMessageId(initial.Items);
                        // The delivery report runs without being awaited and swallows its own
                        // errors, so a failed report never stalls the loop.
                        _ = ReportAdminChatMessagesDeliveredAsync(initial.Items, readinessSession, token);
                        // Example: if the last-read id is 40 and the fetched admin messages have
                        // ids 38, 41 and 45, only 41 and 45 count as unread for the sound.
                        var unread = initial.Items
                            .Where(item => IsAdminChatMessage(item) && item.Id > LastReadAdminChatMessageId(readinessSession))
                            .ToArray();
                        // The sound decision runs on the UI thread. It re-checks cancellation,
                        // generation and session there, because the login may change before the
                        // callback runs.
                        RunOnUi(() =>
                        {
                            if (!token.IsCancellationRequested
                                && generation == Volatile.Read(ref _accountLoginGeneration)
                                && IsCurrentUserSession(readinessSession))
                                PlayAdminChatReceiveSoundForNewMessages(unread);
                        });
                    }

                    // The long poll returns messages newer than `lastId`. `waitSession` captures
                    // the refreshed session that was actually used, so it can be checked after the
                    // await.
                    UserSession waitSession = null;
                    var result = await ExecuteAuthenticatedRequestAsync(
                        session,
                        (fresh, ct) =>
                        {
                            waitSession = fresh;
                            if (generation != Volatile.Read(ref _accountLoginGeneration)) throw new OperationCanceledException();
                            return _apiClient.WaitChatMessagesAsync(fresh, lastId, ct);
                        },
                        token);
                    // A null result resets the cursor and waits 3 seconds, which makes the next
                    // pass prime again.
                    if (result is null)
                    {
                        activeUsername = "";
                        lastId = 0;
                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                        continue;
                    }
                    // If the login moved on while the poll was pending, the result is discarded
                    // and the cursor reset. The loop continues with no delay, so the new login is
                    // primed straight away.
                    if (generation != Volatile.Read(ref _accountLoginGeneration)
                        || waitSession is null
                        || !IsCurrentUserSession(waitSession)
                        || !activeUsername.Equals(waitSession.Username, StringComparison.OrdinalIgnoreCase))
                    {
                        activeUsername = "";
                        lastId = 0;
                        continue;
                    }
                    _ = ReportAdminChatMessagesDeliveredAsync(result.Items, waitSession, token);
                    // `Math.Max` keeps the cursor from moving backwards when the poll returns
                    // nothing (max 0) or older ids.
                    lastId = Math.Max(lastId, MaxChatMessageId(result.Items));
                    if (result.Items.Count > 0)
                    {
                        var items = result.Items.ToArray();
                        RunOnUi(() =>
                        {
                            if (!token.IsCancellationRequested
                                && generation == Volatile.Read(ref _accountLoginGeneration)
                                && IsCurrentUserSession(waitSession))
                                PlayAdminChatReceiveSoundForNewMessages(items);
                        });
                    }
                    // An empty poll result adds a 1-second pause before the next request.
                    if (result.Items.Count == 0)
                        await Task.Delay(TimeSpan.FromSeconds(1), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
                {
                    // On a 401 the cursor is reset, so a later login primes again, and the loop
                    // backs off for 5 seconds instead of exiting.
                    activeUsername = "";
                    lastId = 0;
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }, token);
    }

    /// <summary>
    /// Cancels and releases both background loops. Either one can be started again afterwards,
    /// because both fields end up null.
    /// </summary>
    private void StopChatNoticeListener()
    {
        _accountWatchCts?.Cancel();
        _accountWatchCts?.Dispose();
        _accountWatchCts = null;
        // The field is cleared before cancelling, so a start call that runs after this sees no
        // running loop.
        var cts = _chatNoticeCts;
        _chatNoticeCts = null;
        if (cts is null)
            return;
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>
    /// Checks once per form instance for unread admin messages at startup and opens the chat dialog
    /// if any exist. Errors are ignored so they cannot block startup.
    /// </summary>
    private async Task ShowUnreadChatDialogOnStartupAsync()
    {
        // The flag is set before the first await, so a second call made while the check is still
        // pending returns immediately.
        if (_startupUnreadChatCheckStarted)
            return;
        _startupUnreadChatCheckStarted = true;

        var session = _userSession;
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
            return;

        try
        {
            // The last-read id is read once, before the request, so a token refresh cannot change
            // which messages count as unread.
            var afterId = LastReadAdminChatMessageId(session);
            UserSession receiptSession = null;
            var result = await ExecuteAuthenticatedRequestAsync(
                session,
                (fresh, ct) =>
                {
                    receiptSession = fresh;
                    return _apiClient.GetChatMessagesAsync(fresh, afterId, ct);
                }, CancellationToken.None);
            if (result is null || receiptSession is null || !IsCurrentUserSession(receiptSession))
                return;
            // Delivery is awaited here, unlike in the listener, so the server records delivery
            // before the dialog opens.
            await ReportAdminChatMessagesDeliveredAsync(result.Items, receiptSession);
            if (result.Items.Any(IsAdminChatMessage))
                await ShowUserChatDialogAsync(this);
        }
        catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
        {
            // 已退出登录，静默忽略。
        }
        catch
        {
            // 启动提示不应影响主程序继续运行。
        }
    }

    /// <summary>
    /// Returns the largest message id, or 0 for an empty sequence, which would otherwise make `Max`
    /// throw.
    /// </summary>
    private static long MaxChatMessageId(IEnumerable<ChatMessage> items)
    {
        return items.Select(item => item.Id).DefaultIfEmpty(0).Max();
    }

    private static long MaxAdminChatMessageId(IEnumerable<ChatMessage> items)
    {
        return items.Where(IsAdminChatMessage).Select(item => item.Id).DefaultIfEmpty(0).Max();
    }

    private bool IsCurrentUserSession(UserSession expectedSession)
    {
        var current = _userSession;
        return current != null
            && current.Username.Equals(expectedSession.Username, StringComparison.OrdinalIgnoreCase)
            && current.Token.Equals(expectedSession.Token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reports only the highest admin message id as delivered. Nothing is sent when there are no
    /// admin messages (id 0) or the session has changed, and every failure is ignored.
    /// </summary>
    private async Task ReportAdminChatMessagesDeliveredAsync(IEnumerable<ChatMessage> items, UserSession expectedSession, CancellationToken cancellationToken = default)
    {
        var messageId = MaxAdminChatMessageId(items);
        if (messageId <= 0 || !IsCurrentUserSession(expectedSession)) return;
        try
        {
            await _apiClient.MarkChatMessageDeliveredAsync(expectedSession, messageId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends a read receipt for one id if the session is still current. Failures are ignored
    /// because the receipt is best effort.
    /// </summary>
    private async Task ReportAdminChatMessagesReadAsync(long messageId, UserSession expectedSession)
    {
        if (!IsCurrentUserSession(expectedSession)) return;
        try
        {
            await _apiClient.MarkChatMessageReadAsync(expectedSession, messageId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The stored last-read id applies only to the user it was saved for. For any other user it
    /// returns 0, and a negative stored value is clamped to 0.
    /// </summary>
    private long LastReadAdminChatMessageId(UserSession session)
    {
        if (!_settings.ChatReadUsername.Equals(session.Username, StringComparison.OrdinalIgnoreCase))
            return 0;
        return Math.Max(0, _settings.LastReadAdminChatMessageId);
    }

    /// <summary>
    /// Marks admin messages as read: it sends a read receipt for the highest admin id and moves the
    /// saved last-read marker forward, never backward. Messages are added to the seen set only when
    /// the marker moves.
    /// </summary>
    private void MarkAdminChatMessagesRead(IEnumerable<ChatMessage> items, UserSession expectedSession = null)
    {
        var session = expectedSession ?? _userSession;
        if (session is null || string.IsNullOrWhiteSpace(session.Username)) return;
        if (!IsCurrentUserSession(session))
            return;
        var maxId = items.Where(IsAdminChatMessage).Select(item => item.Id).DefaultIfEmpty(0).Max();
        if (maxId <= 0)
            return;
        // The receipt goes out even when the local marker is already at or past this id, so the
        // server can still be told.
        _ = ReportAdminChatMessagesReadAsync(maxId, session);

        // Example: if settings hold user "a" with id 40 and `maxId` is 42, the marker becomes 42
        // and is saved. If settings hold a different user, the current id counts as 0.
        var currentId = _settings.ChatReadUsername.Equals(session.Username, StringComparison.OrdinalIgnoreCase)
            ? Math.Max(0, _settings.LastReadAdminChatMessageId)
            : 0;
        if (maxId <= currentId)
            return;

        // Settings is replaced with a modified copy and then saved, and the copy records which
        // user the marker belongs to.
        _settings = _settings with
        {
            ChatReadUsername = session.Username,
            LastReadAdminChatMessageId = maxId
        };
        _dataStore.SaveSettings(_settings);
        MarkAdminChatMessagesSeen(items);
    }

    /// <summary>
    /// Adds admin messages with positive ids to the seen set under `_chatNoticeLock`, so later
    /// sound checks skip them.
    /// </summary>
    private void MarkAdminChatMessagesSeen(IEnumerable<ChatMessage> items)
    {
        lock (_chatNoticeLock)
        {
            foreach (var item in items)
            {
                if (!IsAdminChatMessage(item) || item.Id <= 0)
                    continue;
                _notifiedAdminChatMessageIds.Add(item.Id);
            }
            TrimAdminChatNoticeIds();
        }
    }

    /// <summary>
    /// Plays the chat sound once if at least one admin message was not already in the seen set. It
    /// adds those ids while holding the lock, so the same message never triggers the sound twice.
    /// </summary>
    private void PlayAdminChatReceiveSoundForNewMessages(IEnumerable<ChatMessage> items)
    {
        bool hasNewMessage = false;
        lock (_chatNoticeLock)
        {
            foreach (var item in items)
            {
                if (!IsAdminChatMessage(item) || item.Id <= 0)
                    continue;
                // `HashSet.Add` returns false for an id already present, so only first sightings
                // count as new.
                if (_notifiedAdminChatMessageIds.Add(item.Id))
                    hasNewMessage = true;
            }
            TrimAdminChatNoticeIds();
        }

        if (hasNewMessage)
            PlayChatReceiveSound();
    }

    private static bool IsAdminChatMessage(ChatMessage item)
    {
        return item.Direction.Equals("admin", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caps the seen set at the 500 highest ids. Callers must hold `_chatNoticeLock`.
    /// </summary>
    private void TrimAdminChatNoticeIds()
    {
        if (_notifiedAdminChatMessageIds.Count <= 500)
            return;
        // Example: with 503 ids stored, sorting in descending order and skipping 500 leaves the 3
        // lowest ids, and those are removed.
        var stale = _notifiedAdminChatMessageIds
            .OrderByDescending(id => id)
            .Skip(500)
            .ToArray();
        foreach (var id in stale)
            _notifiedAdminChatMessageIds.Remove(id);
    }

    /// <summary>
    /// Returns a de-duplicated copy of the shown announcement ids, taken under the lock so callers
    /// can use it without locking.
    /// </summary>
    private IReadOnlyList<long> SnapshotShownAnnouncementIds()
    {
        var active = Array.Empty<long>();
        lock (_announcementLock)
            return _shownAnnouncementIds.Concat(active).Distinct().ToArray();
    }

    private bool HasActiveAnnouncement()
    {
        lock (_announcementLock)
            return _announcementBoardOpen || _activeAnnouncementIds.Count > 0;
    }

    /// <summary>
    /// Reserves the single delivery slot for an announcement. It fails for non-positive ids, ids
    /// already shown, or while the board or another announcement is open, so at most one
    /// announcement is shown at a time.
    /// </summary>
    private bool BeginAnnouncementDelivery(long id)
    {
        if (id <= 0)
            return false;
        lock (_announcementLock)
        {
            if (_announcementBoardOpen || _shownAnnouncementIds.Contains(id) || _activeAnnouncementIds.Count > 0)
                return false;
            _activeAnnouncementIds.Add(id);
            return true;
        }
    }

    /// <summary>
    /// Frees the delivery slot. The id is recorded as shown only when it was confirmed, so a
    /// dismissed announcement can be offered again.
    /// </summary>
    private void FinishAnnouncementDelivery(long id, bool confirmed)
    {
        if (id <= 0)
            return;
        lock (_announcementLock)
        {
            _activeAnnouncementIds.Remove(id);
            if (confirmed)
                _shownAnnouncementIds.Add(id);
        }
    }

    /// <summary>
    /// Pairs with `BeginAnnouncementDelivery`: the `finally` releases the slot even if showing the
    /// dialog throws, otherwise every later announcement would be blocked.
    /// </summary>
    private void ShowAnnouncementAndMark(AnnouncementItem item)
    {
        var confirmed = false;
        try
        {
            confirmed = ShowAnnouncement(item);
        }
        finally
        {
            FinishAnnouncementDelivery(item.Id, confirmed);
        }
    }

    /// <summary>
    /// Shows one announcement in a modal dialog and returns true only when the user closes it with
    /// OK. Playback is paused and the announcement sound played for the length of the dialog.
    /// </summary>
    private bool ShowAnnouncement(AnnouncementItem item)
    {
        if (_announcementBoardOpen || IsDisposed || Disposing)
            return false;

        if (ShouldIgnoreAnnouncement(item.Id))
            return false;

        // Records whether this call did the pausing, so playback the user had already paused is
        // not resumed afterwards.
        var pausedForAnnouncement = PausePlaybackForAnnouncement();

        PlayAnnouncementSound();

        // A blank title or content is replaced with a fixed default text, and anything else is
        // trimmed.
        var title = string.IsNullOrWhiteSpace(item.Title) ? "好追公告" : item.Title.Trim();
        var content = string.IsNullOrWhiteSpace(item.Content) ? "您有一条新公告。" : item.Content.Trim();
        try
        {
            return ShowTopMostMessageBox(
                content,
                title,
                item.Id,
                item.Actions) == DialogResult.OK;
        }
        finally
        {
            // The sound alias is closed and playback resumed in `finally`, so neither is left
            // behind if the dialog throws.
            CloseAnnouncementSound();
            if (pausedForAnnouncement)
                ResumePlaybackAfterAnnouncement();
        }
    }

    /// <summary>
    /// Pauses the active backend and returns true only if the pause command succeeded. Before
    /// pausing it captures the playback position, and after pausing it saves play history.
    /// </summary>
    private bool PausePlaybackForAnnouncement()
    {
        if (!IsPlayingActiveInternal() || _paused)
            return false;

        CapturePlaybackProgressSnapshot();
        // mpv gets a JSON `set_property` command. VLC is sent the pause shortcut, which acts as a
        // toggle. The native backend needs an open MCI alias, and any other backend cannot be
        // paused here.
        var paused = _playerBackend switch
        {
            "mpv" => SendMpvCommand("[\"set_property\",\"pause\",true]"),
            "vlc" => SendVlcCommand(ShortcutPause),
            "native" when !string.IsNullOrWhiteSpace(_nativeMediaAlias) => Mci("pause " + _nativeMediaAlias),
            _ => false
        };
        if (!paused)
            return false;
        _paused = true;
        // Bumping the control version tells other code that playback state changed outside its own
        // actions.
        Interlocked.Increment(ref _playbackControlVersion);
        SaveCurrentPlayHistory();
        return true;
    }

    /// <summary>
    /// Resumes only if playback is still active and still paused. If the user resumed during the
    /// dialog, sending the VLC toggle would pause it again.
    /// </summary>
    private void ResumePlaybackAfterAnnouncement()
    {
        if (!IsPlayingActiveInternal() || !_paused)
            return;

        var resumed = _playerBackend switch
        {
            "mpv" => SendMpvCommand("[\"set_property\",\"pause\",false]"),
            "vlc" => SendVlcCommand(ShortcutPause),
            "native" when !string.IsNullOrWhiteSpace(_nativeMediaAlias) => Mci("resume " + _nativeMediaAlias),
            _ => false
        };
        if (!resumed)
            return;
        CapturePlaybackProgressSnapshot();
        _paused = false;
        Interlocked.Increment(ref _playbackControlVersion);
    }

    private string AnnouncementPreferenceOwner() => AnnouncementPreferences.CurrentOwner(_userSession);

    /// <summary>
    /// The announcement id is not used. Suppression depends only on the settings and the current
    /// session.
    /// </summary>
    private bool ShouldIgnoreAnnouncement(long id)
        => AnnouncementPreferences.Suppressed(_settings, _userSession);

    /// <summary>
    /// Remembering is allowed only for a non-empty owner whose login generation and owner name both
    /// still match the current ones.
    /// </summary>
    private bool CanRememberAnnouncement(string owner, int generation)
        => owner.Length > 0
            && generation == Volatile.Read(ref _accountLoginGeneration)
            && owner == AnnouncementPreferenceOwner();

    /// <summary>
    /// Saves an announcement id for its owner. The in-memory settings are replaced only after the
    /// save succeeds, so memory and disk stay the same when the write fails.
    /// </summary>
    private bool TryRememberAnnouncement(long id, string owner, int generation)
    {
        if (id <= 0 || !CanRememberAnnouncement(owner, generation))
            return false;
        var updated = AnnouncementPreferences.Remember(_settings, owner, id);
        try { _dataStore.SaveSettings(updated); }
        catch { return false; }
        _settings = updated;
        return true;
    }

    /// <summary>
    /// Restores and raises the main window, makes it topmost for the duration of the modal
    /// announcement dialog, and then puts the previous topmost state back.
    /// </summary>
    private DialogResult ShowTopMostMessageBox(
        string content,
        string title,
        long announcementId,
        IReadOnlyList<AnnouncementAction> actions)
    {
        var previousTopMost = TopMost;
        try
        {
            if (!Visible)
                Show();
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            // Making the owner topmost before `ShowDialog` keeps the modal dialog above other
            // applications' windows.
            TopMost = true;
            BringToFront();
            Activate();

            using var dialog = new AccessibleAnnouncementDialog(title, content, false, actions);
            ApplyTheme(dialog);
            // Once shown, the dialog is forced to the foreground and its content gets focus so a
            // screen reader announces it.
            dialog.Shown += (_, _) =>
            {
                dialog.BringToFront();
                dialog.Activate();
                SetForegroundWindow(dialog.Handle);
                dialog.FocusAnnouncementContentForScreenReader();
            };
            return dialog.ShowDialog(this);
        }
        finally
        {
            // The topmost state is left alone when the form is already being disposed, since the
            // window may no longer be usable.
            if (!IsDisposed && !Disposing)
                TopMost = previousTopMost;
        }
    }

    private void PlayAnnouncementSound()
    {
        PlaySoundFile("new_message_2574.mp3", rememberAnnouncementAlias: true);
    }

    private void PlayChatReceiveSound()
    {
        PlaySoundFile("admin_message.mp3");
    }

    private void PlayChatSendSound()
    {
        PlaySoundFile("new_confirm_2358.mp3");
    }

    /// <summary>
    /// Plays the startup sound through MCI. Mode, length and close are passed as callbacks to
    /// `StartupSoundPlayback`, which decides when to stop, and a unique alias avoids clashes with
    /// other sounds.
    /// </summary>
    private Task PlayStartupSoundAsync()
    {
        if (AppSoundPolicy.Quiet) return Task.CompletedTask;
        var alias = "haozhui_startup_" + Guid.NewGuid().ToString("N");
        return StartupSoundPlayback.PlayAsync(
            () =>
            {
                if (!Utils.IsWindows()
                    || !ProtectedAssetStore.TryCreateTemporaryAudio("startup_connection.wav", out var temp))
                    return false;
                // The temporary file is registered under the alias before opening, so closing the
                // alias deletes it even if `open` fails.
                _temporarySoundPaths[alias] = temp;
                return Mci("open \"" + Utils.EscapeMci(temp) + "\" type waveaudio alias " + alias)
                       && Mci("set " + alias + " time format milliseconds")
                       && Mci("play " + alias);
            },
            () => MciStatus(alias, "mode"),
            () => MciStatusInt(alias, "length"),
            () => CloseSoundAlias(alias),
            _startupSoundCancellation.Token);
    }

    /// <summary>
    /// Plays a bundled sound from a temporary copy through a unique MCI alias and closes the alias
    /// 8 seconds after playback starts. The announcement sound also keeps its alias so it can be
    /// stopped early.
    /// </summary>
    private void PlaySoundFile(string fileName, bool rememberAnnouncementAlias = false)
    {
        if (AppSoundPolicy.Quiet) return;
        if (!Utils.IsWindows()) return;
        if (!ProtectedAssetStore.TryCreateTemporaryAudio(fileName, out var temp))
            return;
        // The alias joins the process id, the Unix time in milliseconds and 6 characters of a
        // GUID, so sounds played close together get different aliases.
        var alias = "haozhui_notice_"
            + Environment.ProcessId
            + "_"
            + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            + "_"
            + Guid.NewGuid().ToString("N")[..6];
        _temporarySoundPaths[alias] = temp;
        try
        {
            if (rememberAnnouncementAlias)
                _announcementSoundAlias = alias;
            // `.wav` files open as `waveaudio`. Every other extension, such as `.mp3`, opens as
            // `mpegvideo`.
            var type = Path.GetExtension(fileName).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? "waveaudio"
                : "mpegvideo";
            // After a successful open and play, a background task closes the alias after 8 seconds
            // whatever the sound's length. If open or play fails, it is closed immediately.
            if (Mci("open \"" + Utils.EscapeMci(temp) + "\" type " + type + " alias " + alias) && Mci("play " + alias))
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                    CloseSoundAlias(alias);
                });
            else
                CloseSoundAlias(alias);
        }
        catch
        {
            CloseSoundAlias(alias);
        }
    }

    /// <summary>
    /// Stops and closes an MCI alias, clears the announcement alias if it matches, and deletes the
    /// alias's temporary file once.
    /// </summary>
    private void CloseSoundAlias(string alias)
    {
        if (string.IsNullOrWhiteSpace(alias))
            return;

        Mci("stop " + alias);
        Mci("close " + alias);
        if (string.Equals(_announcementSoundAlias, alias, StringComparison.OrdinalIgnoreCase))
            _announcementSoundAlias = "";
        // `TryRemove` gives the temporary path to only one caller, so the file is deleted once
        // even when the 8-second timer and another close race.
        if (_temporarySoundPaths.TryRemove(alias, out var temporaryPath))
            ProtectedAssetStore.DeleteTemporaryFile(temporaryPath);
    }

    private void CloseAllTemporarySounds()
    {
        foreach (var alias in _temporarySoundPaths.Keys)
            CloseSoundAlias(alias);
    }

    /// <summary>
    /// Clears the stored announcement alias before closing it, so a repeated call finds nothing to
    /// close.
    /// </summary>
    private void CloseAnnouncementSound()
    {
        var alias = _announcementSoundAlias;
        _announcementSoundAlias = "";
        if (string.IsNullOrWhiteSpace(alias))
            return;

        CloseSoundAlias(alias);
    }

    private bool HandleNovelMediaKey(Keys keyData)
    {
        // Keys.MediaStop and Keys.MediaPlayPause map to 13 and 14, the same values as the media
        // stop and play/pause `WM_APPCOMMAND` codes handled in `WndProc`. Only a novel reader that
        // owns the reading media acts on them.
        var action = keyData switch
        {
            Keys.MediaStop => 13,
            Keys.MediaPlayPause => 14,
            _ => 0
        };
        return action != 0 && _novelReader?.OwnsReadingMedia == true && _novelReader.ControlReading(action);
    }

    /// <summary>
    /// Handles messages in priority order: novel reader hotkeys, then media app commands while the
    /// reader owns the media, then registered global shortcuts. Power-resume and time-change
    /// messages are passed to the base first and handled after it.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Novel hotkeys are checked first, so a hotkey id registered for both tables goes to the
        // reader.
        if (m.Msg == WmHotKey && _novelMediaKeys.TryGetValue(m.WParam.ToInt32(), out var action))
        {
            _novelReader?.ControlReading(action);
            return;
        }

        // 0x0319 is `WM_APPCOMMAND`. The command is bits 16 to 26 of `LParam`, and 13, 14, 46 and
        // 47 are media stop, play/pause, play and pause.
        if (m.Msg == 0x0319)
        {
            var command = (int)((m.LParam.ToInt64() >> 16) & 0x7ff);
            if (command is 13 or 14 or 46 or 47
                && _novelReader?.OwnsReadingMedia == true
                && _novelReader.ControlReading(command))
            {
                // A result of 1 marks the command as handled, so it does not travel further to
                // other handlers.
                m.Result = new IntPtr(1);
                return;
            }
        }

        if (m.Msg == WmHotKey
            && _registeredGlobalShortcuts.TryGetValue(m.WParam.ToInt32(), out var shortcutAction))
        {
            ExecuteShortcutAction(shortcutAction, globalHotKey: true);
            return;
        }

        var resumeFromSleep = m.Msg == WmPowerBroadcast
            && (m.WParam.ToInt32() == PbtApmResumeSuspend || m.WParam.ToInt32() == PbtApmResumeAutomatic);
        var systemTimeChanged = m.Msg == WmTimeChange;
        // The base procedure runs before the resume and time-change work, so default processing
        // finishes before the clock schedule is reconciled.
        base.WndProc(ref m);
        if (resumeFromSleep)
        {
            QueueAccountRefreshAfterSystemResume();
            ReconcileHaozhuiClockSchedule(true);
        }
        else if (systemTimeChanged)
        {
            ReconcileHaozhuiClockSchedule(false);
        }
    }

    /// <summary>
    /// Dispatches command keys in a fixed order. A key claimed by an earlier step never reaches a
    /// later one, so moving a check changes which action wins a shared key.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the startup gate is set every key is swallowed except Alt+F4, so the window can
        // still be closed.
        if (_startupGate is not null && keyData != (Keys.Alt | Keys.F4))
            return true;

        _focusRetention.Invalidate();

        // Home and End on the main navigation jump to the first and last page, but only while no
        // menu is open.
        if (IsMainNavigationFocused()
            && !IsAnyMenuActive()
            && keyData is Keys.Home or Keys.End)
        {
            SelectMainPage(keyData == Keys.Home ? 0 : _mainNavigationButtons.Length - 1);
            FocusTabsForReader();
            return true;
        }

        // Navigation keys inside an open menu go straight to the base handler so the menu works
        // normally.
        if (IsAnyMenuActive() && IsMenuNavigationKey(keyData))
            return base.ProcessCmdKey(ref msg, keyData);

        if (ShortcutMatches(ShortcutHelp, keyData))
            return ExecuteShortcutAction(ShortcutHelp);

        if (ShortcutMatches(ShortcutMusicAnalysis, keyData))
            return ExecuteShortcutAction(ShortcutMusicAnalysis);

        if (ShortcutMatches(ShortcutHaozhuiClock, keyData))
            return ExecuteShortcutAction(ShortcutHaozhuiClock);

        if (ShortcutMatches(ShortcutNovelToggle, keyData))
            return ExecuteShortcutAction(ShortcutNovelToggle);
        if (HandleNovelMediaKey(keyData))
            return true;

        if (HandleClockTimerShortcut(keyData))
            return true;

        if (IsContextMenuShortcut(keyData) && ExecuteShortcutAction(ShortcutContextMenu))
            return true;

        // A playback key that the main window must not take goes to the base handler, which gives
        // it to the focused control.
        if (IsPlaybackShortcutKey(keyData))
        {
            if (!CanHandlePlaybackShortcutInMainWindow(keyData))
                return base.ProcessCmdKey(ref msg, keyData);

            if (HandlePlaybackShortcutInMainWindow(keyData))
                return true;
        }

        if ((ShortcutMatches(ShortcutBack, keyData)
                || keyData == Keys.Escape
                || keyData == Keys.Back)
            && ShouldHandleMainBackKey(keyData))
        {
            // Escape on the main navigation hides to the desktop and keeps playing, except on the
            // personal playlist page of the `_haotingTab` page, where it goes back instead.
            if (keyData == Keys.Escape
                && IsMainNavigationFocused()
                && !(ReferenceEquals(CurrentMainPage, _haotingTab) && IsPersonalPlaylistPage()))
            {
                ReturnToDesktopWithoutStopping();
                return true;
            }
            return ExecuteShortcutAction(ShortcutBack);
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// True when the key matches any playback shortcut, including Ctrl+Up/Down as volume keys when
    /// no other action claims them.
    /// </summary>
    private bool IsPlaybackShortcutKey(Keys keyData)
    {
        return ShortcutMatches(ShortcutSwitchAudio, keyData)
            || ShortcutMatches(ShortcutPause, keyData)
            || ShortcutMatches(ShortcutSeekBackward, keyData)
            || ShortcutMatches(ShortcutSeekForward, keyData)
            || IsLegacyVolumeUpShortcut(keyData)
            || IsLegacyVolumeDownShortcut(keyData)
            || ShortcutMatches(ShortcutVolumeUp, keyData)
            || ShortcutMatches(ShortcutVolumeDown, keyData)
            || ShortcutMatches(ShortcutNext, keyData)
            || ShortcutMatches(ShortcutPrevious, keyData);
    }

    /// <summary>
    /// Text boxes keep every playback key. Switch-audio always applies, pause applies only during
    /// playback, and the other keys apply only while a music or local playback list has focus.
    /// </summary>
    private bool CanHandlePlaybackShortcutInMainWindow(Keys keyData)
    {
        if (ContainsFocusedControlOfType<TextBoxBase>(this))
            return false;
        if (ShortcutMatches(ShortcutSwitchAudio, keyData))
            return true;
        if (ShortcutMatches(ShortcutPause, keyData))
            return IsPlayingActiveInternal();
        if (ReferenceEquals(CurrentMainPage, _haotingTab))
            return (_musicList.Visible && _musicList.Focused) || (_localMusicSelected && _localMusicBrowser?.PlaybackListFocused == true);
        return false;
    }

    /// <summary>
    /// Runs the first playback action that matches the key. Volume shortcuts give way to list
    /// navigation when `ShouldKeepListNavigationKey` says the key should move the selection.
    /// </summary>
    private bool HandlePlaybackShortcutInMainWindow(Keys keyData)
    {
        if (ShortcutMatches(ShortcutSwitchAudio, keyData))
            return ExecuteShortcutAction(ShortcutSwitchAudio);
        if (ShortcutMatches(ShortcutPause, keyData))
            return ExecuteShortcutAction(ShortcutPause);
        if (ShortcutMatches(ShortcutSeekBackward, keyData))
            return ExecuteShortcutAction(ShortcutSeekBackward);
        if (ShortcutMatches(ShortcutSeekForward, keyData))
            return ExecuteShortcutAction(ShortcutSeekForward);
        if (IsLegacyVolumeUpShortcut(keyData)
            || (ShortcutMatches(ShortcutVolumeUp, keyData) && !ShouldKeepListNavigationKey(keyData)))
            return ExecuteShortcutAction(ShortcutVolumeUp);
        if (IsLegacyVolumeDownShortcut(keyData)
            || (ShortcutMatches(ShortcutVolumeDown, keyData) && !ShouldKeepListNavigationKey(keyData)))
            return ExecuteShortcutAction(ShortcutVolumeDown);
        if (ShortcutMatches(ShortcutNext, keyData))
            return ExecuteShortcutAction(ShortcutNext);
        return ShortcutMatches(ShortcutPrevious, keyData) && ExecuteShortcutAction(ShortcutPrevious);
    }

    /// <summary>
    /// Ctrl+Up counts as volume up unless the user has bound that key to a different action.
    /// </summary>
    private bool IsLegacyVolumeUpShortcut(Keys keyData)
    {
        return keyData == (Keys.Control | Keys.Up)
            && !IsShortcutKeyClaimedByDifferentAction(ShortcutVolumeUp, keyData);
    }
}
