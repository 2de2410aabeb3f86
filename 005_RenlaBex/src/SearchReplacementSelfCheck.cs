/*
 * Checks a source text for exact code fragments showing that new searches reset visible results,
 * paging keeps the current page until success, and stale responses are discarded by request id.
 * Each named result is printed, and the exit code is 0 only if all hold.
 */
namespace RenlaBex;

internal static class SearchReplacementSelfCheck
{
    internal static int Run(string source)
    {
        bool passed = true;
        // Every check runs and prints even after a failure; passed only records whether all
        // succeeded.
        void Prove(string name, bool value) { Console.WriteLine($"{name}={value}"); passed &= value; }
        bool Contains(string text) => source.Contains(text, StringComparison.Ordinal);

        Prove("videoFreshSearchClearsVisibleState",
            Contains("if (!preserveCurrentPage)") &&
            Contains(@"_results = [];") &&
            Contains(@"_sources = [];") &&
            Contains(@"_currentDetailUrl = """";") &&
            Contains(@"_lastVideoSearchKeyword = """";") &&
            Contains("_videoSearchPage = 1;") &&
            Contains("_lastVideoSearchHasNext = false;"));
        Prove("musicFreshSearchClearsVisibleState",
            Contains("if (!preserveCurrentInBackStack)") &&
            Contains("_musicResults = [];") &&
            Contains("_currentMusicAlbum = null;") &&
            Contains(@"_lastMusicKeyword = """";") &&
            Contains("_lastMusicResultCount = 0;"));
        // Line endings are normalized so multi-line fragments match sources saved with either CRLF
        // or LF, though indentation must still match exactly.
        var normalized = source.Replace("\r\n", "\n", StringComparison.Ordinal);
        Prove("musicSelectorChangesInvalidateLateSearch",
            normalized.Contains("private void ResetMusicPageAfterSelectorChange()\n    {\n        NextMusicSearchRequest();", StringComparison.Ordinal));
        Prove("musicBrowseReplacementInvalidatesLateSearch",
            normalized.Contains("private void ShowMusicPresetPlaylistResults(string title, IReadOnlyList<MusicSong> entries, string emptyMessage, long? completionFocus = null)\n    {\n        // Any new browse entry supersedes an in-flight keyword search.\n        NextMusicSearchRequest();", StringComparison.Ordinal));
        Prove("paginationKeepsCurrentPageUntilSuccess",
            Contains("if (preserveCurrentPage && _results.Count > 0)") &&
            Contains("if (preserveCurrentInBackStack)") &&
            Contains("PushMusicPageState();") &&
            Contains("if (page > 1 && found.Count == 0 && preserveCurrentInBackStack)"));
        // Both the video and music paths must take a request id and compare it with the latest id
        // before applying results.
        Prove("lateResponsesCannotOverwriteNewSearch",
            Contains("int requestId = NextVideoSearchRequest();") &&
            Contains("requestId != _videoSearchRequestId") &&
            Contains("int requestId = NextMusicSearchRequest();") &&
            Contains("requestId != _musicSearchRequestId"));
        Prove("musicInlineSearchCanSubmitAgain",
            Contains("_musicSearchBox.KeyDown += async") &&
            Contains("await SearchMusicFromInlineBoxAsync();") &&
            Contains("await SearchMusicPageAsync(keyword, 1, false, false, true);"));
        return passed ? 0 : 1;
    }
}
