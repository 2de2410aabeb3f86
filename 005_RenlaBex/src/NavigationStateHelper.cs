namespace RenlaBex;

public static class NavigationStateHelper
{
    /// <summary>
    /// Only the first tab showing search results in result mode clears them on back.
    /// </summary>
    public static bool ShouldClearSearchResultsOnBack(int currentTab, BrowseMode mode, bool showingSearchResults)
        => currentTab == 0 && mode == BrowseMode.Results && showingSearchResults;
}
