/*
 * Checks the skip rules with table cases. ParseRules must accept camel or snake keys, a bare array
 * or a data wrapper, and seconds or milliseconds. FindBestRule must prefer an exact link over a
 * title match and pick the newest title match by UpdatedAt. The policy methods decide from
 * millisecond positions and durations whether a saved opening and ending apply. One test saves a
 * rule through the player dialog in a fresh AppDomain and checks the driver's report.
 */
namespace RenlaBex.Tests;

// The intro/outro skip rules: parsing the server's list, choosing a rule, the policies and the cache.
public class PlaybackSkipTests
{
    [Fact]
    public void SelfChecksBehindTheSwitchesPass()
    {
        // Each self-check reports a single bool, so a failure here does not say which case inside
        // it failed.
        Assert.True(PlaybackSkipSourceSelfCheck.Run());
        Assert.True(PlaybackRuleCacheSelfCheck.Run());
    }

    [Theory]
    [InlineData("""{"rules":[{"detailUrl":"u","videoTitle":"剧","openingSec":45.5,"endingSec":30}]}""")]
    [InlineData("""{"rules":[{"detail_url":"u","title_contains":"剧","opening_ms":45500,"ending_sec":"30"}]}""")]
    [InlineData("""{"data":{"enabled":true,"rules":[{"detailUrl":"u","titleContains":"剧","openingMs":45500,"openingSec":99,"endingMs":30000}]}}""")]
    [InlineData("""[{"detail_url":"u","video_title":"剧","opening_sec":45.5,"ending_ms":30000}]""")]
    public void ParsesCamelAndSnakeCaseInSecondsOrMilliseconds(string json)
    {
        // Every input must give the same one rule: 45.5 s becomes 45_500 ms and the string "30"
        // counts as 30 s. In the third case, openingMs 45500 wins over openingSec 99 when both are
        // given. videoTitle or titleContains fills TitleContains, and TitleKey is derived from it.
        var rule = Assert.Single(PlaybackSkipRuleConfig.ParseRules(json));
        Assert.Equal(("u", "剧", "剧", 45_500, 30_000), (rule.DetailUrl, rule.TitleContains, rule.TitleKey, rule.OpeningMs, rule.EndingMs));
    }

    [Theory]
    [InlineData("""{"enabled":false,"rules":[{"detailUrl":"u","openingSec":45}]}""")]
    [InlineData("""{"rules":[{"openingSec":45,"endingSec":30}]}""")]
    [InlineData("not json")]
    public void DisabledUntargetedOrUnreadableListsGiveNoRules(string json)
    {
        // A list with enabled false, a rule with neither link nor title, and text that is not JSON
        // each give an empty list rather than throwing.
        Assert.Empty(PlaybackSkipRuleConfig.ParseRules(json));
    }

    [Fact]
    public void ExactLinkWinsOverNewerTitleMatchAndNewestTitleMatchWinsOtherwise()
    {
        PlaybackSkipRule own = new() { DetailUrl = "https://a.example/1", TitleKey = "庆余年第二季", OpeningMs = 1, UpdatedAt = 1 };
        PlaybackSkipRule newer = new() { DetailUrl = "https://b.example/2", TitleKey = "庆余年第二季", OpeningMs = 2, UpdatedAt = 9 };
        PlaybackSkipRule older = new() { TitleContains = "庆余年 第二季", OpeningMs = 3, UpdatedAt = 5 };
        PlaybackSkipRule[] rules = [own, newer, older];
        // The requested link matches own after its surrounding spaces are trimmed. It wins even
        // though its title differs and newer has the higher UpdatedAt.
        Assert.Same(own, PlaybackSkipRuleConfig.FindBestRule(rules, " https://a.example/1 ", "别的标题"));
        // No link matches, and the title's key drops the " - 暴风资源 - 完结" suffix. Both newer
        // (TitleKey) and older (TitleContains, whose space is removed) then match, and newer wins
        // on UpdatedAt 9 over 5.
        Assert.Same(newer, PlaybackSkipRuleConfig.FindBestRule(rules, "https://c.example/3", "庆余年第二季 - 暴风资源 - 完结"));
        // A title whose key is only the start of the rules' keys matches no rule.
        Assert.Null(PlaybackSkipRuleConfig.FindBestRule(rules, "https://c.example/3", "庆余年"));
        // An empty link does not match older's unset DetailUrl, and an empty title matches no key.
        Assert.Null(PlaybackSkipRuleConfig.FindBestRule(rules, "", ""));
    }

    [Theory]
    [InlineData("庆余年 第二季！", "庆余年第二季")]
    [InlineData("《包青天》之七侠五义 - 西瓜资源 - 已完结", "包青天之七侠五义")]
    [InlineData("蜘蛛侠 - 英雄远征", "蜘蛛侠英雄远征")]
    public void TitleKeyDropsSpacesPunctuationAndTheSourceStatusSuffix(string title, string key)
    {
        // Spaces, full-width punctuation and book-title marks are dropped. A trailing pair such as
        // " - 西瓜资源 - 已完结" is cut whole, while a single " - 英雄远征" part is kept with only its dash
        // and spaces removed.
        Assert.Equal(key, PlaybackSkipRuleConfig.TitleKey(title));
    }

    [Theory]
    [InlineData(90_000, 60_000, 10 * 60 * 1000L, true)]
    [InlineData(90_000, 60_000, 10 * 60 * 1000L - 1, false)]
    [InlineData(360_000, 0, 20 * 60 * 1000L, true)]
    [InlineData(0, 360_001, 60 * 60 * 1000L, false)]
    [InlineData(300_000, 300_001, 20 * 60 * 1000L, false)]
    [InlineData(-1, 0, 20 * 60 * 1000L, false)]
    public void SkipSettingsNeedTenMinutesAtMostSixMinutesASideAndHalfTheVideo(int opening, int ending, long duration, bool expected)
    {
        // In the cases above, 9_999_999 ms fails where 600_000 passes, so ten minutes is
        // inclusive. A 360_000 opening passes but a 360_001 ending fails. 300_000 plus 300_001 is
        // 600_001, over half of 1_200_000, and is rejected, as is a negative opening. The three
        // flags left false here are the ones the next test turns on one at a time.
        Assert.Equal(expected, PlaybackSkipPolicy.ShouldUseSkipSettings(opening, ending, duration, false, false, false));
    }

    [Fact]
    public void LiveReplayAndMusicNeverUseSkipSettings()
    {
        Assert.False(PlaybackSkipPolicy.ShouldUseSkipSettings(90_000, 60_000, 45 * 60 * 1000L, true, false, false));
        Assert.False(PlaybackSkipPolicy.ShouldUseSkipSettings(90_000, 60_000, 45 * 60 * 1000L, false, true, false));
        Assert.False(PlaybackSkipPolicy.ShouldUseSkipSettings(90_000, 60_000, 45 * 60 * 1000L, false, false, true));
    }

    [Theory]
    [InlineData(600_000)]
    [InlineData(1_200_123)]
    [InlineData(int.MaxValue)]
    public void EndingSliderTopIsExactlyTheDurationAndStepsAreHalfSeconds(int duration)
    {
        var minimum = PlaybackSkipSettingsPolicy.EndingMinPositionMs(duration);
        var top = PlaybackSkipSettingsPolicy.SliderValue(duration, minimum, duration);
        // Slider values are 500 ms steps from the ending's minimum, yet the top value maps back to
        // exactly the duration. This holds even for 1_200_123, which is no multiple of 500, and
        // for int.MaxValue.
        Assert.Equal(duration, PlaybackSkipSettingsPolicy.PositionMs(top, minimum, duration));
        // One step below the top is exactly 500 ms earlier.
        Assert.Equal(duration - 500, PlaybackSkipSettingsPolicy.PositionMs(top - 1, minimum, duration));
        // The largest opening and the largest ending the sliders allow must still pass the policy
        // together, so no slider pair is rejected when saved.
        Assert.True(PlaybackSkipPolicy.ShouldUseSkipSettings(PlaybackSkipSettingsPolicy.OpeningMaxPositionMs(duration), duration - minimum, duration, false, false, false));
    }

    [Theory]
    [InlineData(2_640_000, true, false, false, 0, true)]
    [InlineData(2_639_999, true, false, false, 0, false)]
    [InlineData(2_640_000, false, false, false, 0, false)]
    [InlineData(2_640_000, true, true, false, 0, false)]
    [InlineData(2_640_000, true, false, true, 0, false)]
    [InlineData(2_640_000, true, false, false, 5_001, false)]
    [InlineData(2_640_000, true, false, false, 5_000, true)]
    public void EndingSkipsInsideTheEndingWithANextEpisodeAndNoRecentSeek(long position, bool hasNext, bool paused, bool handled, long lastSeek, bool expected)
    {
        // The duration is 2_700_000 with a 60_000 ending, so the ending starts at 2_640_000, and
        // one millisecond earlier does not skip. With 10_000 passed before lastSeek, a lastSeek of
        // 5_001 blocks the skip and 5_000 allows it. A gap of exactly 5_000 ms is therefore
        // enough.
        Assert.Equal(expected, PlaybackSkipPolicy.ShouldAutoSkipEnding(position, 2_700_000, 90_000, 60_000, hasNext, false, false, false, paused, handled, 10_000, lastSeek));
    }

    // The rule is saved through the player's 片头片尾 dialog against the business stand-in (VIP granted by
    // its test admin), on its 11-minute episode: the ending goes up as its length, which the policy takes.
    [Fact]
    public async Task ARuleSavedInTheDialogSkipsTheOpeningAndTheEnding()
    {
        using var server = new BusinessServer();
        // The expiry is one day ahead, in Unix seconds, so the account is VIP for the whole run.
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() });
        var detail = server.Origin + "/pririria_api/public/index.php/api/video/detail?source=hhkan&url=long";
        var result = AccountTests.InFreshDomain(server, driver => driver.SaveASkipRuleInTheDialogAndReplay("13800000001", "renlabex-test", detail, server.Origin + "/media/long.mp4"));
        // In order, the driver reports: the sign-in prompt seen before login, a true check, the
        // opening label 1:55.0 (115_000 ms), the saved opening and ending in ms with the policy's
        // verdict, the skip result, and the next episode's title.
        Assert.Equal(["需要登录账号后才能播放", "True", "片头结束位置：1:55.0", "115000 165000 True", "skipped True", "第2集"], result);
    }

    [Fact]
    public void OpeningSkipMovesOnlyAStartInsideTheOpening()
    {
        // A start of 30_000 lies inside the 90_000 opening and moves to its end.
        Assert.Equal(90_000, PlaybackSkipPolicy.StartPositionWithOpeningSkip(30_000, 90_000, 0, 45 * 60 * 1000L, false, false, false));
        // A start already past the opening is kept.
        Assert.Equal(120_000, PlaybackSkipPolicy.StartPositionWithOpeningSkip(120_000, 90_000, 0, 45 * 60 * 1000L, false, false, false));
        // A five-minute video is below the ten-minute minimum, so even a start inside the opening
        // stays at 0.
        Assert.Equal(0, PlaybackSkipPolicy.StartPositionWithOpeningSkip(0, 90_000, 0, 5 * 60 * 1000L, false, false, false));
        Assert.True(PlaybackSkipPolicy.OpeningAlreadyHandled(false, 0, 90_000, 90_000));
        Assert.False(PlaybackSkipPolicy.OpeningAlreadyHandled(true, 90_000, 95_000, 10_000));
    }
}
