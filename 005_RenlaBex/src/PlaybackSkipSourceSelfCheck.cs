namespace RenlaBex;

/// <summary>
/// Checks how skip rules treat the source of a video: the source named in the settings title,
/// and one rule shared by the same show on different sites while a site's own rule stays first.
/// </summary>
internal static class PlaybackSkipSourceSelfCheck
{
    public static bool Run()
    {
        bool passed = true;
        void Prove(string name, bool value) { Console.WriteLine($"{name}={value}"); passed &= value; }

        Prove("playbackSkipSourceNames",
            PlaybackSkipRuleConfig.SourceName("https://haozhui.example/haozhui_api/public/index.php/api/video/detail?source=iqiyi&url=https%3A%2F%2Fwww.iqiyi.com%2Fv_demo.html") == "爱奇艺"
            && PlaybackSkipRuleConfig.SourceName("https://site-a.example/detail/2323") == "三方资源站"
            && PlaybackSkipRuleConfig.SourceName("https://example.test/detail?source=all&url=x") == "三方资源站"
            && PlaybackSkipRuleConfig.SourceName("") == "当前来源");
        var rules = PlaybackSkipRuleConfig.ParseRules("""
{"rules":[{"detail_url":"https://site-a.example/detail/1","video_title":"演示剧 - 暴风资源 - 完结","opening_sec":50,"ending_sec":40,"updated_at":300},{"detailUrl":"https://site-b.example/detail/2","videoTitle":"演示剧 - 西瓜资源 - 更新至10集","openingSec":80,"endingSec":60,"updatedAt":100}]}
""");
        // Site b's rule is older, yet its own link must still win there; a third site shares
        // the newest rule for the same show.
        Prove("playbackSkipSourceOwnRule", PlaybackSkipRuleConfig.FindBestRule(rules, "https://site-b.example/detail/2", "演示剧 - 西瓜资源 - 更新至10集") is { OpeningMs: 80_000 });
        Prove("playbackSkipSourceShared", PlaybackSkipRuleConfig.FindBestRule(rules, "https://site-c.example/detail/3", "演示剧 - 量子资源 - 完结") is { OpeningMs: 50_000, EndingMs: 40_000 });
        return passed;
    }
}
