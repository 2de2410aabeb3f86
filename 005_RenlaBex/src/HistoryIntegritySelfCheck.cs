/*
 * Runs a fixed sequence of checks on play-history merging and resume rules, then on the main
 * form's source text. Each check goes through Assert, which adds its name to the list on success
 * or throws InvalidOperationException with that name on failure. Run therefore either returns
 * every name in order or stops at the first failure. The history cases are `with` copies of one
 * base item, so each differs only in the fields under test.
 */
using System.Text.Json;

namespace RenlaBex;

public static class HistoryIntegritySelfCheck
{
    public static IReadOnlyList<string> Run()
    {
        var checks = new List<string>();
        // Base episode: 150 s watched of 600 s, updated at time 1, with its own episode context.
        var first = new PlayHistoryItem("show", "测试剧", "腾讯视频", "第1集", "show", "episode-1", "media-1", 150_000L, 600_000L, 1L, "", "episode-one-context", "");
        // Same show, next episode, at position zero and a later timestamp, with an empty context.
        var second = first with { EpisodeTitle = "第2集", PlayUrl = "episode-2", MediaUrl = "media-2", PositionMs = 0L, UpdatedAt = 2L, VideoContextJson = "" };
        var merged = PlayHistoryHelper.MergeHistory([first], [second]);
        Assert(checks, "next episode at zero replaces old episode", merged.Count == 1 && merged[0].PlayUrl == "episode-2" && merged[0].PositionMs == 0L);
        Assert(checks, "next episode never borrows old selected-episode context", merged[0].VideoContextJson == "");
        Assert(checks, "reverse cloud ordering gives the same newest episode", PlayHistoryHelper.MergeHistory([second], [first])[0].PlayUrl == "episode-2");
        // A later zero on the same episode must not wipe the 150 000 ms already recorded.
        Assert(checks, "same episode transient zero preserves measured progress", PlayHistoryHelper.BetterItem(first, first with { PositionMs = 0L, UpdatedAt = 2L }).PositionMs == 150_000L);
        var firstSong = first with { Key = "music://qq/song", DetailUrl = "music://qq/song", SourceTitle = "好听", VideoTitle = "歌曲", EpisodeTitle = "歌曲", MusicContextJson = "" };
        Assert(checks, "song restart at zero stays newest", PlayHistoryHelper.MergeHistory([firstSong], [firstSong with { PositionMs = 0L, UpdatedAt = 2L }])[0].PositionMs == 0L);
        // Positions below the cutoff are kept: 1000 of 60000 is about 1.7 percent, and 110000 of
        // 120000 is about 91.7 percent.
        Assert(checks, "short programs retain partially played position", PlayHistoryHelper.ResumePositionMs(1000L, 60000L) == 1000L
            && PlayHistoryHelper.ResumePositionMs(30000L, 90000L) == 30000L
            && PlayHistoryHelper.ResumePositionMs(110000L, 120000L) == 110000L);
        // 57000/60000 and 114000/120000 are both exactly 95 percent, so these cases resume at
        // zero.
        Assert(checks, "short programs still restart after 95 percent", PlayHistoryHelper.ResumePositionMs(57000L, 60000L) == 0L
            && PlayHistoryHelper.ResumePositionMs(114000L, 120000L) == 0L);
        // Deserializes a record whose text fields are JSON null, so merging must tolerate nulls.
        var legacyNullable = JsonSerializer.Deserialize<PlayHistoryItem>("{\"Key\":\"music://qq/test\",\"DetailUrl\":null,\"VideoTitle\":null,\"PlayUrl\":null,\"MediaUrl\":null,\"EpisodeTitle\":null,\"SourceTitle\":null,\"MusicContextJson\":null}");
        Assert(checks, "nullable legacy fields do not crash history loading", PlayHistoryHelper.MergeHistory([legacyNullable], []).Count == 1);
        // Reads the main window's source where CliRunner's loader finds it (its partial files as
        // one text).
        var source = CliRunner.LoadWinFormsMainFormSource();
        // Slices from one method signature to the next; if either marker is missing or out of
        // order, the range throws.
        var restore = source[source.IndexOf("private bool RestoreVideoHistoryContext(")..source.IndexOf("private bool RestoreVideoPageContext(")];
        // Plain text checks on the slice.
        Assert(checks, "saved video index cannot substitute a different episode", restore.Contains("if (!match.HasValue) return false;") && !restore.Contains("context.SelectedEpisodeIndex"));
        Assert(checks, "cloud operations retain authenticated session guard", source.Contains("ExecuteAuthenticatedRequestAsync(") && source.Contains("_dataStore.MergeCloudPlayHistory(cloud, requestGeneration);"));
        return checks;
    }

    private static void Assert(List<string> checks, string name, bool ok)
    {
        if (!ok) throw new InvalidOperationException(name);
        checks.Add(name);
    }
}
