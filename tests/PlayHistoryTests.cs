/*
 * Checks MergeHistory's list-only and list-plus-item forms: two entries of one show merge into the
 * later one, and another show stays beside it.
 */
namespace RenlaBex.Tests;

// PlayHistoryHelper.MergeHistory's overloads as ListenProgressStore and LocalDataStore call them.
public class PlayHistoryTests
{
    [Fact]
    public void MergeOfOneListAndOfAListWithAnItem()
    {
        // first and second share Key and DetailUrl; other changes both and has the latest
        // UpdatedAt.
        var first = new PlayHistoryItem("show", "测试剧", "腾讯视频", "第1集", "show", "episode-1", "media-1", 150_000L, 600_000L, 1L);
        var second = first with { EpisodeTitle = "第2集", PlayUrl = "episode-2", MediaUrl = "media-2", PositionMs = 0L, UpdatedAt = 2L };
        var other = first with { Key = "other", DetailUrl = "other", VideoTitle = "另一部", UpdatedAt = 3L };
        // The later episode, UpdatedAt 2, replaces the earlier one of the same show.
        Assert.Equal(new[] { second }, PlayHistoryHelper.MergeHistory([first, second]));
        Assert.Equal(new[] { other, second }, PlayHistoryHelper.MergeHistory([second], other));
        Assert.Equal(new[] { second }, PlayHistoryHelper.MergeHistory([first], second));
    }
}
