/*
 * Returns true only for tab 0 in Results mode while search results are showing.
 */
namespace RenlaBex;

public static class NavigationStateHelper
{
    internal static bool ShouldClearSearchResultsOnBack(int currentTab, WinFormsMainForm.PageMode mode, bool showingSearchResults)
        => currentTab == 0 && mode == WinFormsMainForm.PageMode.Results && showingSearchResults;
}
