/*
 * Chooses which entry of the music playback queue plays next, and prepares the folders that music
 * downloads go to. The queue is the results of the paged queue state when one is set, and
 * otherwise the visible results. The index searches, the loop-mode switch in
 * MusicTargetIndexForLoopMode and the shuffle helpers all read that queue and return only entries
 * that MusicClient.IsPlayableMusicResult accepts. Shuffle state, an order list plus a signature of
 * the playable entries, lives in fields, so repeated random picks walk one permutation until the
 * queue changes or the permutation runs out. EnsureDownloadRootDirForDownloadAsync validates a
 * download root or asks the user for one, then records it in the active root and organization
 * fields.
 */
namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    private IReadOnlyList<MusicSong> MusicPlaybackQueue => _musicPlaybackQueueState?.Results ?? _musicResults;

    /// <summary>
    /// Scans _musicResults, not MusicPlaybackQueue, so it ignores any paged queue state.
    /// </summary>
    private int FindPlayableMusicIndex(int start, int direction)
    {
        return FindPlayableMusicIndex(_musicResults, start, direction);
    }

    /// <summary>
    /// Walks from start in steps of one toward direction and stops at either end without wrapping.
    /// It returns -1 when start is already outside the queue or no playable entry lies that way.
    /// </summary>
    private static int FindPlayableMusicIndex(IReadOnlyList<MusicSong> queue, int start, int direction)
    {
        if (queue.Count == 0)
            return -1;

        // Any negative direction means backward; zero or positive means forward.
        var step = direction < 0 ? -1 : 1;
        var index = start;
        while (index >= 0 && index < queue.Count)
        {
            if (MusicClient.IsPlayableMusicResult(queue[index]))
                return index;
            index += step;
        }
        return -1;
    }

    private int FindPlayableMusicIndexWrapped(int start, int direction)
    {
        if (MusicPlaybackQueue.Count == 0)
            return -1;

        // Like the non-wrapping search, except that it wraps around and tries at most Count
        // entries, so it visits every entry once and cannot loop forever. For example, with 4
        // entries a start of 5 becomes 1, and stepping back from 0 goes to 3.
        var step = direction < 0 ? -1 : 1;
        var index = start;
        while (index < 0) index += MusicPlaybackQueue.Count;
        while (index >= MusicPlaybackQueue.Count) index -= MusicPlaybackQueue.Count;
        for (var attempts = 0; attempts < MusicPlaybackQueue.Count; attempts++)
        {
            if (MusicClient.IsPlayableMusicResult(MusicPlaybackQueue[index]))
                return index;
            index += step;
            if (index < 0)
                index = MusicPlaybackQueue.Count - 1;
            else if (index >= MusicPlaybackQueue.Count)
                index = 0;
        }
        return -1;
    }

    private int CurrentPlayableMusicIndex()
    {
        if (MusicPlaybackQueue.Count == 0)
            return -1;

        // The current song is looked up again on every call, so the result follows the song even
        // if the queue has been reordered or replaced.
        var index = _currentMusicSong == null ? -1 : FindMusicSongIndex(MusicPlaybackQueue, _currentMusicSong);
        if (index < 0)
            return -1;
        // If the current song is in the queue but not playable, the nearest playable entry after
        // it is used, wrapping past the end.
        return MusicClient.IsPlayableMusicResult(MusicPlaybackQueue[index])
            ? index
            : FindPlayableMusicIndexWrapped(index, 1);
    }

    /// <summary>
    /// Each call returns the next index of a shuffled order that excludes current. For example,
    /// with playable [0,2,5] and current 2 the order may be [5,0], so 5 is returned; a call with
    /// current 5 then returns 0; a call with current 0 is at the end, so a new order without 0 is
    /// built.
    /// </summary>
    private int RandomPlayableMusicIndex(int current)
    {
        var playable = PlayableMusicIndices();
        if (playable.Count == 0)
            return -1;
        if (playable.Count == 1)
            return playable[0];

        var signature = MusicShuffleSignature(playable);
        var position = _musicShuffleOrder.IndexOf(current);
        // A changed signature means the playable entries changed, and a current index outside the
        // order means playback moved elsewhere; in both cases a new permutation starts.
        if (_musicShuffleSignature != signature || _musicShuffleOrder.Count == 0 || position < 0)
        {
            ResetMusicShuffleOrder(playable, current);
            return _musicShuffleOrder.Count == 0 ? -1 : _musicShuffleOrder[0];
        }
        if (position < _musicShuffleOrder.Count - 1)
            return _musicShuffleOrder[position + 1];

        ResetMusicShuffleOrder(playable, current);
        return _musicShuffleOrder.Count == 0 ? -1 : _musicShuffleOrder[0];
    }

    private List<int> PlayableMusicIndices()
    {
        var playable = new List<int>();
        for (var index = 0; index < MusicPlaybackQueue.Count; index++)
        {
            if (MusicClient.IsPlayableMusicResult(MusicPlaybackQueue[index]))
                playable.Add(index);
        }
        return playable;
    }

    private string MusicShuffleSignature(IEnumerable<int> playable)
    {
        return string.Join("\n", playable.Select(index =>
        {
            var song = MusicPlaybackQueue[index];
            // Each playable entry contributes its index, id, name and url, so a change in position
            // or content of any playable entry changes the signature.
            return index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + FirstMusicId(song) + "|" + song.Name + "|" + song.Url;
        }));
    }

    private void ResetMusicShuffleOrder(IReadOnlyList<int> playable, int current)
    {
        _musicShuffleSignature = MusicShuffleSignature(playable);
        _musicShuffleOrder = playable.Where(index => index != current).ToList();
        ShuffleMusicIndices(_musicShuffleOrder);
        // If the only playable entry is current, the order would be empty, so that entry is put
        // back and the caller gets a non-empty order.
        if (_musicShuffleOrder.Count == 0 && playable.Count > 0)
            _musicShuffleOrder.Add(playable[0]);
    }

    private static void ShuffleMusicIndices(List<int> indices)
    {
        // Fisher-Yates shuffle: Next(index + 1) picks from 0 to index inclusive, so every
        // permutation is equally likely.
        for (var index = indices.Count - 1; index > 0; index--)
        {
            var other = Random.Shared.Next(index + 1);
            if (index != other)
                (indices[index], indices[other]) = (indices[other], indices[index]);
        }
    }
    /// <summary>
    /// autoAdvance marks a track ending by itself, and direction applies only to a user's previous
    /// or next request. It returns -1 when nothing should play, including when the current song is
    /// not in the queue.
    /// </summary>
    private int MusicTargetIndexForLoopMode(int direction, bool autoAdvance)
    {
        if (MusicPlaybackQueue.Count == 0)
            return -1;

        var current = CurrentPlayableMusicIndex();
        if (current < 0)
            return -1;

        var mode = MusicClient.NormalizeMusicLoopMode(_selectedMusicLoopMode);
        if (autoAdvance)
        {
            // "single" repeats the current song and "single_stop" ends playback. "reverse" walks
            // backward and stops at the start.
            if (mode == "single")
                return CurrentPlayableMusicIndex();
            if (mode == "single_stop")
                return -1;
            if (mode == "random")
                return RandomPlayableMusicIndex(current);
            if (mode == "reverse")
                return FindPlayableMusicIndex(MusicPlaybackQueue, current - 1, -1);

            // By default playback moves forward. It wraps to the start only in "list" mode and
            // only when the paging state cannot load another page, so that paging is preferred
            // over wrapping.
            var nextIndex = FindPlayableMusicIndex(MusicPlaybackQueue, current + 1, 1);
            if (nextIndex < 0 && mode == "list"
                && !MusicPlaybackPaging.CanPage(_musicPlaybackQueueState, 1, wrap: true))
            {
                nextIndex = FindPlayableMusicIndexWrapped(current + 1, 1);
            }
            return nextIndex;
        }

        if (mode == "random")
            return RandomPlayableMusicIndex(current);
        var step = direction < 0 ? -1 : 1;
        // In "reverse" mode a manual next goes backward and a manual previous goes forward.
        if (mode == "reverse") step = -step;
        var targetIndex = FindPlayableMusicIndex(MusicPlaybackQueue, current + step, step);
        if (targetIndex < 0 && mode == "list"
            && !MusicPlaybackPaging.CanPage(_musicPlaybackQueueState, step, wrap: true))
        {
            targetIndex = FindPlayableMusicIndexWrapped(current + step, step);
        }
        return targetIndex;
    }

    private SourceLine MusicSourceLineFromCurrentResults()
    {
        var episodes = MusicPlaybackQueue
            .Where(MusicClient.IsPlayableMusicResult)
            .Select(MusicEpisodeFromSong)
            .ToList();
        // When nothing in the queue is playable, the current song alone forms the line, so the
        // line has an episode whenever a song is current.
        if (episodes.Count == 0 && _currentMusicSong != null)
        {
            episodes.Add(MusicEpisodeFromSong(_currentMusicSong));
        }
        return new SourceLine("好听", episodes);
    }

    private static Episode MusicEpisodeFromSong(MusicSong song)
    {
        return new Episode(MusicClient.MusicSongTitle(song), MusicClient.MusicPlaybackUrl(song), "", false);
    }

    private static string FirstMusicId(MusicSong song)
    {
        // The id comes from Id, then Mid, then Url; the result is empty only when all three are
        // blank.
        if (!string.IsNullOrWhiteSpace(song.Id))
        {
            return song.Id;
        }
        if (!string.IsNullOrWhiteSpace(song.Mid))
        {
            return song.Mid;
        }
        return song.Url ?? "";
    }

    private static string MusicDownloadGroupName(MusicSong song, MusicSong? collection)
    {
        // The name falls back to the album and then to a fixed label, so it is never empty before
        // sanitizing.
        return EpisodeDownloadService.SanitizeDownloadFileBase(FirstNonEmpty(
            collection?.Name,
            song.Album,
            "未命名专辑"));
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, trimmed, or an empty string.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }

    private DirectoryInfo DownloadDirectoryForMusic(MusicSong song, MusicSong? collection, bool wholeAlbum = false)
    {
        return DownloadPathPolicy.DirectoryFor(
            DownloadRootForTask,
            DownloadPathPolicy.MusicArchiveFolder(song.Source, song.Singer, DownloadOrganizationForTask),
            wholeAlbum,
            FirstNonEmpty(collection?.Name, song.Album, "未命名专辑"));
    }

    private DirectoryInfo DownloadDirectoryForMusicMv(MusicSong mv)
    {
        return DownloadPathPolicy.DirectoryFor(
            DownloadRootForTask,
            DownloadPathPolicy.MusicArchiveFolder(mv.Source, mv.Singer, DownloadOrganizationForTask),
            false,
            "");
    }

    private async Task<bool> EnsureDownloadRootDirForDownloadAsync(
        string taskRoot = "",
        string taskOrganization = "",
        Func<bool>? currentRequest = null)
    {
        // _downloadDirectoryPreparing blocks re-entry while a check or dialog is pending. A null
        // currentRequest counts as current, because only an explicit false cancels.
        if (_downloadDirectoryPreparing || _downloadRunning
            || _appClosing || IsDisposed || Disposing
            || currentRequest?.Invoke() == false)
        {
            return false;
        }
        _downloadDirectoryPreparing = true;
        // The login generation, username and settings reference are captured here. StillCurrent
        // compares them again after every await and after the dialog, so a logout, account switch
        // or settings change abandons the request.
        var account = Volatile.Read(ref _accountLoginGeneration);
        var username = _userSession?.Username ?? "";
        var expected = _settings;
        try
        {
            // A non-empty taskRoot means a task that already has its own root. That root is
            // validated and never replaced through the dialog.
            var originalTask = !string.IsNullOrWhiteSpace(taskRoot);
            bool StillCurrent() => !_appClosing
                && !IsDisposed && !Disposing
                && account == Volatile.Read(ref _accountLoginGeneration)
                && string.Equals(_userSession?.Username ?? "", username, StringComparison.OrdinalIgnoreCase)
                && ReferenceEquals(_settings, expected)
                && currentRequest?.Invoke() != false;
            if (originalTask || HasConfirmedDownloadRootDir(expected))
            {
                var requested = originalTask ? taskRoot : ResolveDownloadRootDir(expected);
                var organization = DownloadPathPolicy.NormalizeOrganization(
                    originalTask ? taskOrganization : expected.MusicDownloadOrganization);
                try
                {
                    // Validation runs on the thread pool so that a slow or missing drive does not
                    // block the UI thread.
                    var validated = await Task.Run(() => DownloadPathPolicy.ValidateRoot(requested));
                    if (!StillCurrent()) return false;
                    _activeDownloadRootDir = validated;
                    _activeDownloadOrganization = organization;
                    return true;
                }
                catch (Exception)
                {
                    if (!StillCurrent()) return false;
                    Announce(originalTask ? "原任务下载目录不可用，请恢复该目录后重试。" : "下载路径不可用，请重新设置。");
                    // When a task's own root fails, the method returns without offering the
                    // dialog. When the configured root fails, the announcement is made and control
                    // falls through to the dialog.
                    if (originalTask) return false;
                }
            }
            if (!StillCurrent()) return false;
            Announce("第一次下载前，请先设置下载目录。");
            var selected = ShowDownloadDirectoryDialog(
                this,
                ResolveDownloadRootDir(expected),
                StillCurrent);
            if (!StillCurrent()) return false;
            if (string.IsNullOrWhiteSpace(selected))
            {
                Announce("没有设置下载目录，已取消下载。");
                return false;
            }
            var previous = _settings;
            // expected is reassigned, and StillCurrent captures the variable, so from here on it
            // checks against the new settings record.
            expected = _settings = _settings with
            {
                DownloadRootDir = selected,
                DownloadRootDirConfirmed = true,
            };
            try
            {
                await _dataStore.SaveSettingsAsync(expected);
            }
            catch (Exception ex)
            {
                var stillCurrent = StillCurrent();
                // Settings are rolled back only if nothing replaced the new record during the
                // save.
                if (ReferenceEquals(_settings, expected))
                    _settings = previous;
                if (stillCurrent)
                    Announce("下载目录保存失败：" + ex.Message);
                return false;
            }
            if (!StillCurrent()) return false;
            // The selected path is used as the dialog returned it, without another ValidateRoot.
            _activeDownloadRootDir = selected;
            _activeDownloadOrganization = DownloadPathPolicy.NormalizeOrganization(expected.MusicDownloadOrganization);
            return true;
        }
        finally
        {
            _downloadDirectoryPreparing = false;
        }
    }
}
