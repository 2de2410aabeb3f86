/*
 * Tests the playback stall rules by feeding monitors hand-made samples with explicit millisecond
 * times. BufferingMonitor covers buffering spells, PlaybackMonitor covers full progress samples,
 * and ReadyStallMonitor covers ready live streams. Further cases cover native-reading mapping,
 * playlist address checks, recovery dispatch and the console progress reader. Each monitor keeps
 * its window between calls, so samples go in time order, and Reset or ResetWindow marks where a
 * fresh window is meant. Reply plays one console reply batch into a VlcPlaybackProgress from its
 * write callback.
 */
namespace RenlaBex.Tests;

using Progress = PlaybackNetworkPolicy.Progress;

public class PlaybackMonitorTests
{
    [Fact]
    public void BufferingStallsOnlyAfterTwelveSecondsWithoutNewData()
    {
        // 12000 is the stall window in milliseconds.
        var monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
        // Short spells of buffering between playing samples never stall.
        for (var second = 0; second < 8; second++)
        {
            // Buffering at each 3-second mark with a non-buffering sample one second later, so no
            // spell reaches 12 seconds.
            Assert.False(monitor.IsStalled(second * 3000, true, 30, 35, 0));
            Assert.False(monitor.IsStalled(second * 3000 + 1000, false, 30, 35, 0));
        }
        monitor.Reset();
        // A cache growing while the position stays put is progress; the window runs from the
        // last growth at 30000.
        for (var second = 0; second <= 30; second++)
        {
            // The cache grows by one each second up to 30 at 30000 ms, so every sample counts as
            // progress.
            Assert.False(monitor.IsStalled(second * 1000, true, 0, second, 0));
        }
        // 30000 + 12000 = 42000: at 41999 the window still holds, at 42000 it stalls.
        Assert.False(monitor.IsStalled(41999, true, 0, 30, 0));
        Assert.True(monitor.IsStalled(42000, true, 0, 30, 0));
        // A pause clears the wait, a resume and a new seek count start fresh windows, and a seek
        // still stalls 12 s later.
        Assert.False(monitor.IsStalled(100000, false, 0, 30, 0));
        Assert.False(monitor.IsStalled(110000, true, 0, 30, 0));
        // Resumed at 110000, the seek count rises to 1 at 121999 and starts a new window; 134000
        // is 12001 ms later, so it stalls.
        Assert.False(monitor.IsStalled(121999, true, 0, 0, 1));
        Assert.True(monitor.IsStalled(134000, true, 0, 0, 1));
    }

    [Fact]
    public void OnlyNewBufferOrAdvancingPositionCountsAsProgress()
    {
        var monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
        monitor.IsStalled(0, true, 30, 35, 0);
        // Jitter of the position, an unknown cache and a shrunk cache are not new data.
        monitor.IsStalled(11000, true, 30.01, null, 0);
        // 29.99 and 30.01 are jitter around 30, the null cache and the drop to 34 add nothing, so
        // 12 s after the first sample it stalls.
        Assert.True(monitor.IsStalled(12000, true, 29.99, 34, 0));
        monitor.Reset();
        monitor.IsStalled(0, true, 30, 35, 0);
        // A cache that refills to its old maximum is not new data either.
        monitor.IsStalled(11000, true, 30.01, 34, 0);
        // The cache fell to 34 and refilled to 35, only its earlier maximum, so it still stalls.
        Assert.True(monitor.IsStalled(12000, true, 30, 35, 0));
        monitor.Reset();
        monitor.IsStalled(0, true, 30, 35, 0);
        // Position moving from 30 to 31 is progress, so there is no stall at 12 s.
        Assert.False(monitor.IsStalled(12000, true, 31, 35, 0));
        monitor.Reset();
        monitor.IsStalled(0, true, null, null, 0);
        // With neither position nor cache known, 12 s of buffering stalls.
        Assert.True(monitor.IsStalled(12000, true, null, null, 0));
    }

    [Fact]
    public void DownloadingWithoutPlaybackEndsAt45SecondsUnlessPausedResumedOrSought()
    {
        var monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
        for (var second = 0; second < 45; second++)
        {
            // The cache grows every second, so the 12-second rule never fires.
            Assert.False(monitor.IsStalled(second * 1000, true, 0, second, 0));
        }
        // 45000 reaches the overall limit although the cache is still growing.
        Assert.True(monitor.IsStalled(45000, true, 0, 45, 0));
        Assert.False(monitor.IsStalled(46000, false, 0, 46, 0));
        Assert.False(monitor.IsStalled(47000, true, 0, 47, 0));
        // 92000 is exactly 45 s after the resume at 47000, but the seek count 3 starts over.
        Assert.False(monitor.IsStalled(92000, true, 0, 92, 3));
    }

    [Fact]
    public void MissingVideoStallsThoughAudioAndCacheAdvanceAndLostVideoStaysLost()
    {
        foreach (var videoReady in new bool?[] { false, null })
        {
            var startup = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
            var stalled = false;
            // Position and cache advance every second but video is never ready, false or unknown,
            // so a stall is reported by 14 s.
            for (var second = 0; second <= 14; second++)
            {
                stalled |= startup.Observe(
                    second * 1000L, new Progress(second, second + 10, null, videoReady, null, null), false, 0, 0);
            }
            Assert.True(stalled);
        }
        var monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        // Once video was ready, unknown readings and a stale buffering flag do not stop real
        // playback for 90 s.
        for (var second = 0; second < 90; second++)
        {
            // Video is ready only in the first sample and unknown afterwards while position
            // advances, and no stall comes for 90 s.
            Assert.False(monitor.Observe(
                second * 1000L,
                new Progress(second + 1, 120, null, second == 0 ? true : null, true, null),
                false,
                0,
                0));
        }
        // Video turns not ready at 91000; 103000 is 12 s later, so it stalls though position still
        // moves.
        monitor.Observe(91000, new Progress(92, null, null, false, null, null), false, 0, 0);
        monitor.Observe(92000, new Progress(93, null, null, null, null, null), false, 0, 0);
        Assert.True(monitor.Observe(103000, new Progress(105, null, null, null, null, null), false, 0, 0));
    }

    [Fact]
    public void ResetPauseAndSeekStartNewWindowsThatStillStall()
    {
        var monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        var frozen = new Progress(20, null, null, true, null, null);
        monitor.Observe(0, frozen, false, 0, 0);
        monitor.Observe(1000, frozen, false, 0, 0);
        // 13 s with position stuck at 20 stalls.
        Assert.True(monitor.Observe(13000, frozen, false, 0, 0));
        monitor.ResetWindow();
        // After ResetWindow, position 21 counts as progress.
        Assert.False(monitor.Observe(14000, new Progress(21, null, null, true, null, null), false, 0, 0));
        // A default sample with the third argument true and count 1 does not stall.
        Assert.False(monitor.Observe(100000, default, true, 1, 0));
        var atZero = new Progress(0, null, null, true, null, null);
        Assert.False(monitor.Observe(110000, atZero, false, 2, 0));
        // The new count 2 at 110000 starts a window; a position frozen at zero stalls 12 s later
        // at 122000.
        Assert.True(monitor.Observe(122000, atZero, false, 2, 0));
    }

    [Fact]
    public void LateBackwardSeekRebasesOnce()
    {
        var monitor = new PlaybackNetworkPolicy.PlaybackMonitor(false, 12000);
        monitor.Observe(0, new Progress(200, null, null, null, null, null), false, 0, 0);
        monitor.Observe(1000, new Progress(201, null, null, null, null, null), false, 0, 0);
        monitor.Observe(2000, new Progress(201, null, null, null, null, null), false, 1, 0);
        // After the count rose at 2000, the jump back from 201 to 20 is taken as the new baseline.
        monitor.Observe(3000, new Progress(20, null, null, null, null, null), false, 1, 0);
        // Positions 21 to 42 from 4000 to 25000 keep advancing from that baseline, e.g. 17 + 25 =
        // 42.
        for (var second = 4; second < 26; second++)
        {
            Assert.False(monitor.Observe(
                second * 1000L, new Progress(17 + second, null, null, null, null, null), false, 1, 0));
        }
        // A second jump back in the same window is no longer a new baseline.
        monitor.Observe(26000, new Progress(20, null, null, null, null, null), false, 1, 0);
        // 38000 is 12 s after the second jump back, and 42 does not pass the earlier high of 42,
        // so it stalls.
        Assert.True(monitor.Observe(38000, new Progress(42, null, null, null, null, null), false, 1, 0));
    }

    [Fact]
    public void VideoTurningReadyRenewsTheClockOnceAndNeverThe45SecondLimit()
    {
        var monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        var ready = new Progress(0, 0, null, true, null, null);
        monitor.Observe(0, new Progress(0, 0, null, false, null, null), false, 0, 0);
        // Video turning ready at 11500 renews the clock: 12000 passes, while 23500, 12 s after
        // 11500, stalls.
        monitor.Observe(11500, ready, false, 0, 0);
        Assert.False(monitor.Observe(12000, ready, false, 0, 0));
        Assert.True(monitor.Observe(23500, ready, false, 0, 0));

        monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        // The cache grows every 10 s with video not ready; ready video at 44500 does not renew the
        // 45-second limit counted from 0, so 45000 stalls.
        for (var step = 0; step <= 4; step++)
        {
            monitor.Observe(step * 10000L, new Progress(0, step, null, false, null, null), false, 0, 0);
        }
        monitor.Observe(44500, new Progress(0, 4, null, true, null, null), false, 0, 0);
        Assert.True(monitor.Observe(45000, new Progress(0, 4, null, true, null, null), false, 0, 0));
    }

    [Fact]
    public void ReadyLiveStreamStallsAfter15SecondsWithoutMovingAndStartsOverOnAnyChange()
    {
        var monitor = new PlaybackNetworkPolicy.ReadyStallMonitor();
        Assert.False(monitor.Observe(0, true, 50, 0, 0));
        // 50.01 versus 50 is jitter, so 15000 ms after the first sample stalls.
        Assert.False(monitor.Observe(14999, true, 50.01, 0, 0));
        Assert.True(monitor.Observe(15000, true, 50, 0, 0));
        // Not ready at 16000 clears the wait; the count change at 31000 and the move to 51 at
        // 45000 each restart it, and 60000 is 15 s after 45000.
        Assert.False(monitor.Observe(16000, false, 50, 0, 0));
        Assert.False(monitor.Observe(17000, true, 50, 0, 0));
        Assert.False(monitor.Observe(31000, true, 50, 1, 0));
        Assert.False(monitor.Observe(45000, true, 51, 1, 0));
        Assert.True(monitor.Observe(60000, true, 51, 1, 0));
    }

    [Fact]
    public void NativeReadingsMapUnknownsPauseAndOnlyTheRealEnd()
    {
        // -1 readings mean unknown: position and duration become null.
        var unknown = PlaybackNetworkPolicy.NativeProgress(-1, -1, "");
        Assert.True(unknown.Position is null && unknown.Duration is null && !unknown.Ended);
        Assert.True(PlaybackNetworkPolicy.IsUnknownProgress(unknown));
        var stopped = PlaybackNetworkPolicy.NativeProgress(2000, 120000, "stopped");
        // Milliseconds become seconds, 2000 giving 2, and stopping before the duration is not the
        // end.
        Assert.True(stopped.Position == 2 && !stopped.Ended);
        Assert.False(PlaybackNetworkPolicy.IsUnknownProgress(stopped));
        // Only stopping at the full duration counts as ended.
        Assert.True(PlaybackNetworkPolicy.NativeProgress(120000, 120000, "stopped").Ended);
        Assert.True(PlaybackNetworkPolicy.NativeProgress(2000, 120000, "paused").Paused);
        // With 180000 as the first value, 90000 counts as early and 165000 does not; a first value
        // of 0 never counts as early.
        Assert.True(PlaybackNetworkPolicy.EndedBeforeExpectedFinish(180000, 90000));
        Assert.False(PlaybackNetworkPolicy.EndedBeforeExpectedFinish(180000, 165000));
        Assert.False(PlaybackNetworkPolicy.EndedBeforeExpectedFinish(0, 90000));
    }

    [Fact]
    public void PlaylistRulesAcceptOnlyTheExactBusinessAddresses()
    {
        const string media = "https://203.0.113.10/pririria_media/index.php/video.m3u8";
        const string api = "https://203.0.113.10/pririria_api/public/index.php/video/media/video.m3u8";
        Assert.True(PlaybackNetworkPolicy.IsNativeBiliPlaylist(media + "?u=fixture&t=bili_hls&exp=1"));
        Assert.True(PlaybackNetworkPolicy.IsNativeBiliPlaylist(media.Replace("https:", "http:") + "?t=bili_hls"));
        Assert.True(PlaybackNetworkPolicy.IsMainlandVideoPlaylist(media + "?t=m3u8"));
        Assert.True(PlaybackNetworkPolicy.IsMainlandVideoPlaylist(media + "?t=bili_hls"));
        Assert.True(PlaybackNetworkPolicy.IsMainlandVideoPlaylist(api + "?u=fixture&t=m3u8&exp=1"));
        // Each near miss changes one part: the t value, the parameter name, t inside another
        // value, a fragment, the scheme, a host suffix, user info, a port or the file name.
        foreach (var nearMiss in new[]
        {
            null, "", media + "?t=bili_hls_video", media + "?xt=bili_hls", media + "?u=t=bili_hls",
            media + "?t=bili_hls#x", media.Replace("https:", "ftp:") + "?t=bili_hls",
            media.Replace("203.0.113.10", "203.0.113.10.evil.example") + "?t=bili_hls",
            media.Replace("203.0.113.10", "user@203.0.113.10") + "?t=bili_hls",
            media.Replace("203.0.113.10", "203.0.113.10:8443") + "?t=bili_hls",
            media.Replace("video.m3u8", "other.m3u8") + "?t=bili_hls",
        })
        {
            Assert.False(PlaybackNetworkPolicy.IsNativeBiliPlaylist(nearMiss));
            // The same near misses with m3u8 substituted must fail the other check too; null
            // passes through ?. as null.
            Assert.False(PlaybackNetworkPolicy.IsMainlandVideoPlaylist(nearMiss?.Replace("bili_hls", "m3u8")));
        }
        // The native check needs t=bili_hls, while the api path is accepted only with t=m3u8.
        Assert.False(PlaybackNetworkPolicy.IsNativeBiliPlaylist(media + "?t=m3u8"));
        Assert.False(PlaybackNetworkPolicy.IsMainlandVideoPlaylist(api + "?t=bili_hls"));
    }

    [Fact]
    public async Task DispatchRunsRecoveryOnlyWhenTheUiAcceptsItWhileCurrent()
    {
        Action? queued = null;
        var current = true;
        var recoveries = 0;
        Task<bool> Recover()
        {
            recoveries++;
            return Task.FromResult(true);
        }
        // The callback waits in queued until the test runs it, so the task stays pending.
        var dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(invoke => queued = invoke, () => current, Recover, CancellationToken.None);
        Assert.False(dispatch.IsCompleted);
        current = false;
        // No longer current when the queued callback runs, so recovery is skipped and the result
        // is false.
        queued!();
        Assert.False(await dispatch);
        Assert.Equal(0, recoveries);
        current = true;
        // A recovery that returns false yields false.
        dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(invoke => queued = invoke, () => current, () => Task.FromResult(false), CancellationToken.None);
        queued!();
        Assert.False(await dispatch);
        dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(invoke => queued = invoke, () => current, Recover, CancellationToken.None);
        queued!();
        Assert.True(await dispatch);
        using var cancellation = new CancellationTokenSource();
        // Cancelling before the queued callback runs ends the task as cancelled; running it
        // afterwards does not recover, so the count stays at one.
        dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(invoke => queued = invoke, () => true, Recover, cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dispatch);
        queued!();
        Assert.Equal(1, recoveries);
    }

    /// <summary>
    /// Feeds one reply batch as the rc console of the test fixture prints it: state, time, length,
    /// then twelve statistics rows with localized labels (row 0 is 500, row 7 is 10).
    /// </summary>
    private static void Reply(VlcPlaybackProgress vlc, int position, bool statistics = true)
    {
        // State 3 reads as playing, so the paused value comes out false.
        vlc.AcceptLine("status change: ( play state: 3 )");
        // Position, then a length of 3600.
        vlc.AcceptLine(position.ToString());
        vlc.AcceptLine("3600");
        if (statistics)
        {
            vlc.AcceptLine("+----[ begin of statistical info ]");
            for (var index = 0; index < 12; index++)
            {
                // Values are taken by row position, not label: row 0's 500 becomes the second
                // Progress value, and row 7's 10 makes the video-ready value true.
                vlc.AcceptLine("| 本地化标签 : " + (index == 7 ? 10 : index == 0 ? 500 : 0));
            }
            vlc.AcceptLine("+----[ end of statistical info ]");
        }
        vlc.AcceptLine("stats: returned 0 (no error)");
    }

    [Fact]
    public async Task VlcReadSendsOneBatchAndTakesValuesByPosition()
    {
        var writes = 0;
        VlcPlaybackProgress? vlc = null;
        // The write callback replies at once, so the whole batch is in place before the read
        // completes.
        vlc = new VlcPlaybackProgress(_ =>
        {
            writes++;
            Reply(vlc!, 20);
        });
        var sample = await vlc.ReadAsync(CancellationToken.None);
        Assert.Equal(new Progress(20, 500, false, true, null, 3600), sample);
        Assert.Equal(1, writes);
        vlc.Close();
        // After Close a read returns a sample with no position.
        Assert.Null((await vlc.ReadAsync(CancellationToken.None)).Position);

        // The console of VLC 3: prompts before replies, a worded state, a blank for an unknown
        // length, and statistics under section headers with units.
        vlc = new VlcPlaybackProgress(_ =>
        {
            foreach (var line in new[]
            {
                "> ( new input: file:///tmp/paused.mp4 )", "( audio volume: 0 )", "( state paused )", "> 7", "> ",
                "> +----[ begin of statistical info", "+-[Incoming]", "| input bytes read :       47 KiB",
                "| input bitrate    :      241 kb/s", "| demux bytes read :       35 KiB", "| demux bitrate    :      169 kb/s",
                "| demux corrupted  :        0", "| discontinuities  :        2", "|", "+-[Video Decoding]",
                "| video decoded    :       60", "| frames displayed :        0", "| frames lost      :        0",
                "+----[ end of statistical info ]",
            })
            {
                // Each line ends in a carriage return, which the reader must strip.
                vlc!.AcceptLine(line + "\r");
            }
        });
        // 7 is the position, 47 comes from input bytes read, the paused state reads as paused, and
        // zero frames displayed mean video is not ready.
        Assert.Equal(new Progress(7, 47, true, false, null, null), await vlc.ReadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task VlcLateRepliesAreDrainedAsStaleAndCancellationIsTheCallers()
    {
        var writes = 0;
        // The write callback never replies, so the read yields no position.
        var vlc = new VlcPlaybackProgress(_ => writes++);
        Assert.Null((await vlc.ReadAsync(CancellationToken.None)).Position);
        var stale = vlc.ReadAsync(CancellationToken.None);
        // The late reply for 99 is drained as stale instead of answering the second read, and no
        // new query is written meanwhile.
        Reply(vlc, 99);
        Assert.Null((await stale).Position);
        Assert.Equal(1, writes);
        Assert.Null(vlc.Latest.Position);
        var fresh = vlc.ReadAsync(CancellationToken.None);
        Reply(vlc, 0, false);
        // A batch without statistics leaves those values unknown but keeps the 3600 length.
        Assert.Equal(new Progress(0, null, false, null, null, 3600), await fresh);
        Assert.Equal(2, writes);
        using var cancellation = new CancellationTokenSource();
        var cancelled = vlc.ReadAsync(cancellation.Token);
        cancellation.Cancel();
        // Cancelling through the caller's token ends the read with OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }
}
