using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private void OnToolsListActivated(object? sender, EventArgs e) => ActivateToolsSelection();
    private void OnToolsListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            ActivateToolsSelection();
            return;
        }
        if (e.KeyCode is Keys.Escape or Keys.Back)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            GoBack();
        }
    }

    private async void OnMineListActivated(object? sender, EventArgs e) => await ActivateMineSelectionAsync();
    private async void OnMineListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            // Unlike the tools list, the key press is not suppressed here.
            await ActivateMineSelectionAsync();
            return;
        }
        if (e.KeyCode is Keys.Escape or Keys.Back)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            GoBack();
        }
    }

    private void OnMineListSelectedIndexChanged(object? sender, EventArgs e)
    {
        // The index is remembered only while the mine tab is showing, so selection changes made
        // while it is hidden do not overwrite it.
        if (CurrentMainPage == _mineTab && _mineList.SelectedIndex >= 0)
        {
            _lastMineIndex = _mineList.SelectedIndex;
        }
    }

    // Repeat: decompiled local functions over ref state structs that nothing declares or calls; their checks are built as the local functions inside the members that use them.
#if NEVER_DEFINED_REPEAT
    private bool IsVBusProfileRequestCurrent(ref VBusProfileRequestState a) => !_appClosing && !IsDisposed && !Disposing && a.requestVersion == _vbusProfileRequestVersion && a.session == _vbusAccountSession;

    private bool IsVBusAccountStateCurrent(ref VBusAccountContextState a) => IsVBusAccountContextCurrent(a.session, a.accountGeneration);

    private bool IsVBusAccountStateCurrent(ref VBusAccountSyncState a) => IsVBusAccountContextCurrent(a.session, a.accountGeneration);

    private bool IsVBusAccountStateCurrent(ref VBusAccountActionState a) => IsVBusAccountContextCurrent(a.session, a.accountGeneration);

    private bool IsVBusAccountStateCurrent(ref VBusAccountLoadState a) => IsVBusAccountContextCurrent(a.session, a.accountGeneration);
    private bool IsEpisodePlaybackCurrent(ref EpisodePlaybackState a)
    {
        // Bounds are checked before indexing Episodes, and the episode at that index must still be
        // the same object, so a reloaded or reordered episode list rejects a stale playback.
        if (!IsCurrentPlaybackRequest(a.requestGeneration)
            || IsDisposed || Disposing
            || a.searchGeneration != _videoSearchRequestId
            || a.source != _currentSource
            || a.detailUrl != _currentDetailUrl
            || a.videoTitle != _currentVideoTitle
            || a.episodeIndex < 0
            || a.episodeIndex >= a.source.Episodes.Count
            || a.source.Episodes[a.episodeIndex] != a.episode)
        {
            return false;
        }

        // An episode with no owner is accepted without any account check; with an owner, both the
        // login generation and the username (case-insensitive) must still match, so a logout or
        // account switch during resolve drops the result.
        return a.owner is null
            || (a.accountGeneration == Volatile.Read(ref _accountLoginGeneration)
                && string.Equals(a.owner.Username, _userSession?.Username, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsAccountOwnerCurrent(ref AccountOwnerState a) => !_appClosing && !IsDisposed && !Disposing
        && a.accountGeneration == Volatile.Read(ref _accountLoginGeneration)
        && string.Equals(a.ownerName, _userSession?.Username, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Candidates are deduplicated by URL through the shared seen set; null episodes and blank URLs
    /// are skipped, and the first source to add a URL keeps it.
    /// </summary>
    private static void AddEpisodeCandidate(Episode? episode, string sourceName, ref EpisodeCandidateSet a)
    {
        if (episode is null
            || string.IsNullOrWhiteSpace(episode.Url)
            || !a.seen.Add(episode.Url))
        {
            return;
        }
        a.candidates.Add((episode, sourceName));
    }

    private bool IsMusicPlaybackCurrent(ref MusicPlaybackState a)
    {
        // The position bound check precedes indexing results, and results must be the same list
        // instance, so a new search that replaced _musicResults makes any older request stale.
        if (a.requestId != _musicPlaybackRequestId
            || !IsCurrentPlaybackRequest(a.playbackGeneration)
            || IsDisposed
            || Disposing
            || a.searchGeneration != _musicSearchRequestId
            || a.browseSource != _selectedMusicSource
            || a.album != _currentMusicAlbum
            || a.results != _musicResults
            || a.position >= a.results.Count
            || a.mv != a.results[a.position])
        {
            return false;
        }

        return (a.owner is null
            || (a.accountGeneration == Volatile.Read(ref _accountLoginGeneration)
                && string.Equals(a.owner.Username, _userSession?.Username, StringComparison.OrdinalIgnoreCase)))
            && (a.resolving is null
                || !a.resolving.IsCancellationRequested && a.resolving == _musicPlaybackResolveCts);
    }

    private bool IsPlaybackEntryCurrent(ref PlaybackEntryState a)
    {
        if (IsDisposed
            || Disposing
            || !IsCurrentPlaybackRequest(a.requestGeneration)
            || (a.username != null && (a.account != Volatile.Read(ref _accountLoginGeneration)
                || a.username != _userSession?.Username))
            || (a.entryPage != null && (a.entryPage != CurrentMainPage || a.search != _videoSearchRequestId))
            || (a.preparingWindow != null && (a.preparingWindow != _playerForm || a.preparingWindow.IsDisposed)))
        {
            return false;
        }

        // Runs last, after the cheaper field checks; with no favorite check supplied the entry
        // counts as current.
        return a.favoriteCurrent?.Invoke() ?? true;
    }

    private bool IsPlaybackAccountCurrent(ref PlaybackAccountState a)
    {
        return IsCurrentPlaybackRequest(a.requestGeneration)
            && a.accountGeneration == Volatile.Read(ref _accountLoginGeneration);
    }
#endif

    private bool IsCurrentLiveCategory(LiveCategory item) => item.Name == _currentLiveCategory.Name;

    private bool IsCurrentLiveArea(LiveLocalArea item) => item.Name == _currentLiveArea.Name;

    // Repeat: decompiled local functions over ref state structs that nothing declares or calls; their checks are built as the local functions inside the members that use them.
#if NEVER_DEFINED_REPEAT
    /// <summary>
    /// The timeout source must be the same instance still stored in _haokanLineLoadCts, so a load
    /// whose CTS was swapped out by a later load is ignored.
    /// </summary>
    private bool IsHaokanLineLoadCurrent(ref HaokanLineLoadState a) => a.isCurrent()
        && IsCurrentPlaybackRequest(a.requestGeneration)
        && ReferenceEquals(_haokanLineLoadCts, a.timeout);
#endif

    // Repeat: the copy built is MaxChatMessageId in WinFormsMainForm.ChatAnnouncements.cs.
#if NEVER_DEFINED_REPEAT
    /// <summary>
    /// Returns 0 for an empty sequence instead of throwing, so callers can use it as the starting
    /// message id.
    /// </summary>
    internal static long MaxChatMessageId(IEnumerable<ChatMessage> items) => items.Select(item => item.Id).DefaultIfEmpty(0).Max();
#endif

    // Repeat: decompiled local functions over ref state structs that nothing declares or calls; their checks are built as the local functions inside the members that use them.
#if NEVER_DEFINED_REPEAT
    /// <summary>
    /// Valid only while the catalog page, mode and source match the ones captured at request start
    /// and the token is not cancelled.
    /// </summary>
    private bool IsCatalogSearchCurrent(ref CatalogSearchState a) => a.request == _videoSearchRequestId
        && !_appClosing
        && !IsDisposed
        && !Disposing
        && CurrentMainPage == _haozhuiTab
        && _mode == PageMode.HongguoCatalog
        && _selectedVideoSearchSource == a.catalogSource
        && !a.cancellation.IsCancellationRequested;
#endif
    private Button AddRadioPlaybackButton(string text, Action action)
    {
        var button = new Button
        {
            Text = text,
            AccessibleName = text,
            AutoSize = true,
            TabIndex = _radioPlaybackControls.Controls.Count
        };
        button.Click += (_, _) => action();
        _radioPlaybackControls.Controls.Add(button);
        return button;
    }

    // Repeat: decompiled local functions over ref state structs that nothing declares or calls; their checks are built as the local functions inside the members that use them.
#if NEVER_DEFINED_REPEAT
    private bool IsSettingsSaveCurrent(ref SettingsSaveState a) => !_appClosing
        && !IsDisposed
        && !Disposing
        && a.account == Volatile.Read(ref _accountLoginGeneration)
        && string.Equals(a.user, _userSession?.Username ?? "", StringComparison.OrdinalIgnoreCase)
        && ReferenceEquals(_settings, a.previous);

    private bool IsFavoriteResumeCurrent(ref FavoriteResumeState a) => !IsDisposed
        && !Disposing
        && !_appClosing
        && IsCurrentPlaybackRequest(a.entry)
        && a.request == _favoriteResumeRequest
        && a.account == Volatile.Read(ref _accountLoginGeneration)
        && CurrentMainPage == _haotingTab
        && _currentMusicAlbum == a.album
        && a.search == _musicSearchRequestId
        && a.playbackRequest == _musicPlaybackRequestId;
#endif

    private sealed record ShortcutDefinition(string Id, string Name, Keys DefaultKeys, bool Editable = true);
    private sealed record DownloadItemResult(bool Success, string Title, string? FilePath, string? ErrorMessage);

    private sealed record PendingDownloadResult(
        string Title,
        string Message,
        MessageBoxIcon Icon,
        Func<Task> Retry);
    private sealed record VodFrameProbe(
        bool HasPicture,
        double NonBlackRatio,
        int ColorBucketCount,
        string FrameSignature,
        string Error);
    private sealed partial record CachedVodResolve(
        Task<string> Task,
        long CreatedAtMs);
}
