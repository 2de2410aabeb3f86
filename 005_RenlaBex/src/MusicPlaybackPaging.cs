/*
 * Moves a playback list to the next or previous page of its search or album. CanPage decides
 * whether a move is allowed at all. LoadAsync then picks the target page, loads it through the
 * caller's delegate, and keeps only playable results. If the page is empty or the same as the
 * current one, it can wrap forward to page 1.
 */
namespace RenlaBex;

internal static class MusicPlaybackPaging
{
    /// <summary>
    /// Paging needs results and a keyword. A "播放记录" list pages only inside an album, and id
    /// searches and playlist albums never page. Going back needs Page &gt; 1. A search known to
    /// have no next page can move forward only with wrap, from page 2 or later.
    /// </summary>
    internal static bool CanPage(MusicPageState? state, int direction, bool wrap = false)
        => state is { Results.Count: > 0 }
       && !string.IsNullOrWhiteSpace(state.Keyword)
       && (state.Album is not null || state.Keyword != "播放记录")
       && MusicClient.NormalizeMusicSearchType(state.Source, state.SearchType) != "id"
       && !(state.Album is not null && MusicClient.IsMusicPlaylistResult(state.Album))
       && (direction > 0 || state.Page > 1)
       && (!(direction > 0 && state.Album is null && state.SearchHasNext == false) || wrap && state.Page > 1);

    internal static string Identity(MusicSong song)
        => song.Source + "|" + MusicClient.MusicPlaybackUrl(song);

    internal static async Task<MusicPageState?> LoadAsync(
        MusicPageState state,
        int direction,
        bool wrap,
        Func<int, CancellationToken, Task<IReadOnlyList<MusicSong>>> load,
        CancellationToken token,
        Func<int, bool?>? searchHasNext = null)
    {
        if (!CanPage(state, direction, wrap)) return null;
        async Task<MusicPageState?> Fetch(int target)
        {
            var raw = await load(target, token);
            token.ThrowIfCancellationRequested();
            var playable = raw.Where(MusicClient.IsPlayableMusicResult).ToArray();
            // Same identities in the same order means the source repeated the current page, so
            // that counts as no page.
            if (playable.Length is 0 || playable.Select(Identity).SequenceEqual(state.Results.Where(MusicClient.IsPlayableMusicResult).Select(Identity))) return null;
            return state with
            {
                Results = playable,
                SelectedIndex = direction < 0 ? playable.Length - 1 : 0,
                Page = target,
                ResultCount = raw.Count,
                SearchHasNext = state.Album is null ? searchHasNext?.Invoke(target) : null
            };
        }
        // Example: on page 3 of a search with SearchHasNext false, direction +1 targets page 1 and
        // direction -1 targets page 2.
        var nextPage = direction < 0 ? state.Page - 1 : direction > 0 && state.Album is null && state.SearchHasNext == false ? 1 : state.Page + 1;
        var selected = await Fetch(nextPage);
        // If the forward page fails, retry from page 1 when wrapping and page 1 was not already
        // tried.
        if (selected is null && wrap && direction > 0 && state.Page > 1 && nextPage != 1) selected = await Fetch(1);
        return selected;
    }
}
