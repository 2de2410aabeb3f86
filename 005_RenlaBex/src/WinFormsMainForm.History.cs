namespace RenlaBex;

/// <summary>
/// The rows of the 我看的 / 我听的 history dialog, its delete and favourite actions, and the
/// pieces the progress sync and history playback rely on.
/// </summary>
public sealed partial class WinFormsMainForm
{
    private const int PlayHistoryRowKindSong = 0;
    private const int PlayHistoryRowKindArtist = 1;

    /// <summary>The kind of each row of the history list, by row index; placeholder rows have none.</summary>
    private int[] RowKind { get; set; } = [];

    // The history last drawn by the history dialog and the selected record's index within its
    // category, read back when a progress sync redraws the open dialog.
    private List<PlayHistoryItem> _watchProgressItems = [];
    private List<PlayHistoryItem> _listenProgressItems = [];
    private int _selectedWatchProgressIndex = -1;
    private int _selectedListenProgressIndex = -1;

    /// <summary>A record chosen for a playlist or the video favourites from the history list.</summary>
    private sealed record ListenHistoryFavoriteTarget(PlayHistoryItem Item, MusicSong? Song, VideoFavorite? Video);

    /// <summary>
    /// Builds the refreshed history a progress sync hands to the open history dialog: the store's
    /// entries replace the records of their category, the other category stays as drawn.
    /// </summary>
    private static class LocalProgressPage
    {
        internal static (List<PlayHistoryItem> Items, bool KeepSelection) Present(IReadOnlyList<PlayHistoryItem> entries,
            IReadOnlyList<PlayHistoryItem> shown, PlayHistoryCategory category, int selection)
        {
            bool InCategory(PlayHistoryItem item) =>
                PlayHistoryHelper.IsMusicPlayHistoryItem(item) == (category == PlayHistoryCategory.Music);
            var items = PlayHistoryHelper.MergeHistory(entries.Concat(shown.Where(item => !InCategory(item))));
            var before = shown.Where(InCategory).ElementAtOrDefault(selection);
            var after = items.Where(InCategory).ElementAtOrDefault(selection);
            // The selection stays where it was while the same record is still on that row.
            return (items, selection < 0 || before is not null && after is not null && PlayHistoryHelper.SameHistoryItem(before, after));
        }
    }

    /// <summary>
    /// Fills the list with the rows of one category: music is grouped by artist unless an artist
    /// scope is open, video lists one row per record. displayRows receives the rows in list order.
    /// </summary>
    private void FillPlayHistoryList(ListBox list, List<PlayHistoryItem> history, PlayHistoryCategory category,
        string artistScope, List<ListenArtistGroup> displayRows)
    {
        var selectedKey = list.SelectedIndex >= 0 && list.SelectedIndex < displayRows.Count ? displayRows[list.SelectedIndex].Key : "";
        var selectedIndex = list.SelectedIndex;
        var items = history.Where(item => category == PlayHistoryCategory.Music
            ? PlayHistoryHelper.IsMusicPlayHistoryItem(item) : PlayHistoryHelper.IsVideoPlayHistoryItem(item)).ToList();
        displayRows.Clear();
        displayRows.AddRange(ListenArtistGroup.Build(items, item => PersonalPlaylistSongFromHistory(item)!, artistScope));
        RowKind = displayRows.Select(row => row.Artist.Length > 0 ? PlayHistoryRowKindArtist : PlayHistoryRowKindSong).ToArray();
        list.BeginUpdate();
        try
        {
            list.DisplayMember = nameof(ListenArtistGroup.Label);
            list.Items.Clear();
            if (displayRows.Count == 0)
            {
                list.Items.Add(artistScope.Length > 0 ? "这位歌手的记录已删除。" : "还没有" + PlayHistoryCategoryName(category) + "记录。");
            }
            foreach (var row in displayRows)
            {
                list.Items.Add(row);
            }
            var restored = displayRows.FindIndex(row => row.Key == selectedKey);
            list.SelectedIndex = list.Items.Count == 0 ? -1
                : restored >= 0 ? restored : Math.Max(0, Math.Min(selectedIndex, list.Items.Count - 1));
        }
        finally
        {
            list.EndUpdate();
        }
        var selected = SelectedPlayHistoryItem(list, history, category, artistScope, displayRows);
        var selection = selected is null ? -1 : items.FindIndex(item => PlayHistoryHelper.SameHistoryItem(item, selected));
        // Both lists hold the whole history drawn, so a sync of either category keeps the other.
        _listenProgressItems = _watchProgressItems = history;
        if (category == PlayHistoryCategory.Music)
        {
            _selectedListenProgressIndex = selection;
        }
        else
        {
            _selectedWatchProgressIndex = selection;
        }
    }

    /// <summary>The record on the selected song row, or null on an artist or placeholder row.</summary>
    private PlayHistoryItem? SelectedPlayHistoryItem(ListBox list, List<PlayHistoryItem> history, PlayHistoryCategory category,
        string artistScope, List<ListenArtistGroup> displayRows)
    {
        var index = list.SelectedIndex;
        if (index < 0 || index >= displayRows.Count || index >= RowKind.Length || RowKind[index] != PlayHistoryRowKindSong)
        {
            return null;
        }
        var row = displayRows[index].Items[0];
        // The row is read from the history the list was drawn from, so a record deleted since is
        // not played or deleted again.
        return history.FirstOrDefault(item => item.Key == row.Key);
    }

    /// <summary>Deletes one record and returns the history as stored afterwards.</summary>
    private List<PlayHistoryItem> DeletePlayHistoryItem(PlayHistoryItem item)
    {
        try
        {
            _dataStore.RemoveHistoryItem(item.Key);
            Announce("已删除这条播放记录。");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Announce("删除失败：" + error.Message);
        }
        return _dataStore.LoadPlayHistory();
    }

    private static string ListenArtistScopeAt(List<ListenArtistGroup> displayRows, int index) =>
        index >= 0 && index < displayRows.Count && displayRows[index].Artist.Length > 0 ? displayRows[index].Key : "";

    /// <summary>Back from an artist: the artist's row is selected again and the list scrolled as it was.</summary>
    private static void RestorePlayHistoryRootSelection(ListBox list, List<ListenArtistGroup> displayRows, string rootSelectedKey, int rootTop)
    {
        if (list.Items.Count == 0)
        {
            return;
        }
        var index = displayRows.FindIndex(row => row.Key == rootSelectedKey);
        list.SelectedIndex = Math.Max(0, index);
        list.TopIndex = Math.Max(0, Math.Min(rootTop, list.Items.Count - 1));
    }

    /// <summary>Offers the songs of the selected row to the 我的歌单 dialog.</summary>
    private void OpenListenHistoryFavoriteDirectory(object? selectedItem, List<ListenHistoryFavoriteTarget> targets)
    {
        if (selectedItem is not ListenArtistGroup row)
        {
            return;
        }
        targets.AddRange(row.Items.Select(item => new ListenHistoryFavoriteTarget(item, PersonalPlaylistSongFromHistory(item), null))
            .Where(target => target.Song is not null));
        if (targets.Count == 0)
        {
            Announce("这条收听记录无法加入歌单。");
            return;
        }
        _ = ShowPersonalPlaylistsAsync(targets[0].Song, Form.ActiveForm);
    }

    /// <summary>Offers the video of the selected row to the 我的收藏 dialog.</summary>
    private void OpenVideoHistoryFavoriteDirectory(object? selectedItem, List<ListenHistoryFavoriteTarget> targets)
    {
        if (selectedItem is not ListenArtistGroup row)
        {
            return;
        }
        targets.AddRange(row.Items.Select(item => new ListenHistoryFavoriteTarget(item, null, VideoFavorite.Create(item.VideoTitle, item.DetailUrl)))
            .Where(target => target.Video is not null));
        if (targets.Count == 0)
        {
            Announce("这条观看记录无法收藏。");
            return;
        }
        _ = ShowPersonalPlaylistsAsync(null, Form.ActiveForm, null, true, targets[0].Video);
    }

    /// <summary>
    /// A history playback goes on only while it is the newest request, on the same account, user
    /// and video search, with its preparing window open and the page it started from still shown.
    /// </summary>
    private bool IsHistoryPlaybackCurrent(int requestGeneration, int account, int search, string? username,
        WinFormsPlayerForm? preparingWindow, Panel? entryPage, Func<bool>? favoriteCurrent) =>
        !_appClosing && !IsDisposed && !Disposing &&
        IsCurrentPlaybackRequest(requestGeneration) &&
        account == Volatile.Read(ref _accountLoginGeneration) &&
        search == _videoSearchRequestId &&
        (username is null || username == _userSession?.Username) &&
        (preparingWindow is null || !preparingWindow.IsDisposed) &&
        (entryPage is null || ReferenceEquals(CurrentMainPage, entryPage)) &&
        (favoriteCurrent?.Invoke() ?? true);

    /// <summary>Plays the record's own episode from its media address, at its saved position.</summary>
    private void ResumeHistoryItemSingleEpisode(PlayHistoryItem item, string mediaUrl)
    {
        var source = _currentSource ?? new SourceLine(item.SourceTitle, [new Episode(item.EpisodeTitle, item.PlayUrl)]);
        var index = Math.Max(0, Math.Min(_selectedEpisodeIndex, source.Episodes.Count - 1));
        var episode = source.Episodes.Count > 0 ? source.Episodes[index] : new Episode(item.EpisodeTitle, item.PlayUrl);
        _currentEpisode = episode;
        _playbackSource = source;
        _playbackEpisodeIndex = index;
        _currentPlaybackHeaders = LiveRequestHeaders.Empty;
        _currentPlaybackIsLive = false;
        _currentPlaybackIsReplay = false;
        PrepareNonMusicPlayback();
        StartPlayback(episode, mediaUrl, "", source, index, item.PositionMs, item.DurationMs, null, null);
    }

    /// <summary>
    /// The line and episode of a record among restored sources: the same play address first (on
    /// the record's own line, then on any), then the same episode title.
    /// </summary>
    private static (int SourceIndex, int EpisodeIndex)? FindHistoryEpisodeMatch(List<SourceLine> sources, string sourceTitle,
        string playUrl, string episodeTitle)
    {
        var ordered = Enumerable.Range(0, sources.Count)
            .OrderBy(index => string.Equals(sources[index].Name, sourceTitle, StringComparison.Ordinal) ? 0 : 1).ToList();
        foreach (var byAddress in new[] { true, false })
        {
            foreach (var sourceIndex in ordered)
            {
                var episodes = sources[sourceIndex].Episodes;
                for (var episodeIndex = 0; episodeIndex < episodes.Count; episodeIndex++)
                {
                    var matches = byAddress
                        ? playUrl.Length > 0 && string.Equals(episodes[episodeIndex].Url, playUrl, StringComparison.OrdinalIgnoreCase)
                        : episodeTitle.Length > 0 && string.Equals(episodes[episodeIndex].Name.Trim(), episodeTitle.Trim(), StringComparison.Ordinal);
                    if (matches)
                    {
                        return (sourceIndex, episodeIndex);
                    }
                }
            }
        }
        return null;
    }
}
