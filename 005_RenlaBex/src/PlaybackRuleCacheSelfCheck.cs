namespace RenlaBex;

/// <summary>
/// Checks the skip-rule cache: one refresh at a time, a failed fetch keeps the rules, a refresh
/// that began before an edit cannot undo it, and edits replace or remove the show's rule.
/// </summary>
internal static class PlaybackRuleCacheSelfCheck
{
    public static bool Run()
    {
        bool passed = true;
        void Prove(string name, bool value) { Console.WriteLine($"{name}={value}"); passed &= value; }

        var cache = new PlaybackRuleCache();
        var server = new PlaybackSkipRule { DetailUrl = "https://site-a.example/detail/1", TitleKey = "演示剧", OpeningMs = 50_000, EndingMs = 40_000, UpdatedAt = 1 };
        var first = cache.TryBeginRefresh(out var token);
        Prove("playbackRuleCacheSingleRefresh", first && !cache.TryBeginRefresh(out _));
        Prove("playbackRuleCacheRefresh", cache.CompleteRefresh([server], token) && cache.Find("https://site-b.example/detail/2", "演示剧") == server);
        cache.TryBeginRefresh(out token);
        Prove("playbackRuleCacheFailedFetch", !cache.CompleteRefresh(null, token) && cache.Find("", "演示剧") == server);
        cache.TryBeginRefresh(out token);
        var edit = server with { DetailUrl = "https://site-b.example/detail/2", OpeningMs = 90_000, UpdatedAt = 2 };
        cache.RememberEdit(edit, deleted: false);
        // The edit targets the same show, so it replaces the site-a rule instead of joining it.
        Prove("playbackRuleCacheStaleRefresh", !cache.CompleteRefresh([server], token) && cache.Find("https://site-a.example/detail/1", "演示剧") == edit);
        cache.RememberEdit(edit, deleted: true);
        Prove("playbackRuleCacheDelete", cache.Find("https://site-a.example/detail/1", "演示剧") == null);
        cache.TryBeginRefresh(out token);
        Prove("playbackRuleCacheLaterRefresh", cache.CompleteRefresh([server], token) && cache.Find("", "演示剧") == server);
        return passed;
    }
}
