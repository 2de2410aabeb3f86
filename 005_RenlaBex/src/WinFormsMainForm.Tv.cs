namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// What the 好看 list shows: Menu before anything was loaded, then the catalogue levels and
    /// search results down to a channel's lines and its replay dates and programmes.
    /// </summary>
    private enum HaokanBrowseMode
    {
        Menu,
        Categories,
        LocalAreas,
        RadioCategories,
        Channels,
        SearchResults,
        Lines,
        ReplayDates,
        ReplayPrograms
    }

    /// <summary>
    /// A channel search stays current while no newer search or category reset took its id, the
    /// login is unchanged, the search results are still what the page shows and the form is open.
    /// </summary>
    private bool IsCurrentTvSearch(int request, int loginGeneration) =>
        request == _haokanSearchRequestId
        && loginGeneration == Volatile.Read(ref _accountLoginGeneration)
        && _haokanMode == HaokanBrowseMode.SearchResults
        && !_appClosing
        && !IsDisposed;

    /// <summary>
    /// The same channel object, or the same catalogue entry (scope, live id and name) rebuilt by a
    /// catalogue refresh or a completed line load.
    /// </summary>
    private static bool SameChannel(LiveChannel? left, LiveChannel? right) =>
        ReferenceEquals(left, right)
        || left is not null && right is not null
        && left.CatalogScope == right.CatalogScope
        && left.LiveChannelId == right.LiveChannelId
        && left.Name == right.Name
        && left.IsRadio == right.IsRadio;

    /// <summary>True while the line list shows what the running line load has reported.</summary>
    private bool _liveManagementCached;

    /// <summary>
    /// Shows the lines a running line load has resolved so far for the current channel, on the UI
    /// thread and through the load's own checks (HaokanLineLoadScope.ReportAvailableLines).
    /// </summary>
    private void UpdateLiveManagementForCurrentChannel(IReadOnlyList<LiveLine> lines, bool resolved)
    {
        if (!resolved || _currentLiveChannel is not { } channel) return;
        HaokanLineLoad(channel).ReportAvailableLines(lines);
        _liveManagementCached = true;
    }
}
