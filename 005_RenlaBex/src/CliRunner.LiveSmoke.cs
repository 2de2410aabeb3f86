using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;

namespace RenlaBex;

public static partial class CliRunner
{
#if NEVER_DEFINED_LIVE_SMOKE_OTHER_MODEL
    // A repeat written against another live data model (helpers such as PickSmokeCategory exist
    // nowhere) that nothing calls; the live checks that are built are RunLiveSelfTestAsync
    // (CliRunner.LiveAndTranscode) and OnlineTvCatalogCacheSelfCheck.
    /// <summary>
    /// Plays each prepared case in one window until testSeconds runs out. Exit codes: 0 ok, 4
    /// nothing playable, 6 failure or exception, 8 window closed before the run finished.
    /// </summary>
    private static async Task<int> RunLiveSmokeTestAsync(string sourceFilter, int testSeconds, List<LiveChannel> channels)
    {
        string reportPath = GetPlaybackSmokeReportPath();
        void Log(string line) => WritePlaybackSmokeReport(reportPath, line);

        WinFormsMainForm? window = null;
        try
        {
            string? selectedCategory = PickSmokeCategory(sourceFilter, channels);
            if (string.IsNullOrWhiteSpace(selectedCategory))
            {
                Log("liveSmoke=failed");
                Log("error=没有直播测试频道");
                return 6;
            }

            // FirstLineIndex indexes Lines; the playback loop reads Lines[FirstLineIndex], so
            // every case needs at least one line.
            var liveCases = new List<(LiveChannel Channel, IReadOnlyList<LiveLine> Lines, int FirstLineIndex)>();
            var victorySportUrls = PickVictorySportTestUrls(sourceFilter);
            // When the filter yields direct test URLs, only those are played and the channel list
            // is ignored for building cases.
            if (victorySportUrls.Count > 0)
            {
                using HttpClient victorySportHttp = new(new SocketsHttpHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
                })
                {
                    Timeout = TimeSpan.FromSeconds(30)
                };
                foreach (string victorySportUrl in victorySportUrls)
                {
                    var (victorySportChannel, victorySportLines) = BuildSingleChannelForTest(sourceFilter, victorySportUrl);
                    // Category is overwritten so these ad-hoc channels file under the same
                    // category the window uses.
                    victorySportChannel.Category = selectedCategory;
                    var victorySportPlay = await LivePlayer.ResolvePlayableUrlAsync(victorySportHttp, victorySportChannel.Url).ConfigureAwait(false);
                    if (!victorySportPlay.Ok)
                    {
                        Log($"victorySportDirectSkip={CleanLog(victorySportChannel.Url)}");
                        continue;
                    }
                    // The resolved PlayableChannel is stored rather than the built one, so
                    // playback starts from the resolved URL.
                    liveCases.Add((victorySportPlay.PlayableChannel, victorySportLines, 0));
                    Log($"victorySportDirectCaseAdded={CleanLog(victorySportChannel.Url)}");
                    Log($"victorySportResolvedUrl={CleanLog(victorySportPlay.Url)}");
                }
                // Unresolvable URLs are skipped one by one; the run fails only when none resolved.
                if (liveCases.Count == 0)
                {
                    Log("liveSmoke=failed");
                    Log("error=胜利体育测试URL都不可播放");
                    return 4;
                }
            }
            else
            {
                string allCategory = selectedCategory;
                var categoryChannels = channels
                    .Where(c => c.Category.Equals(allCategory, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // An exact category match wins; a prefix match is the fallback when no category
                // equals the selection.
                if (categoryChannels.Count == 0)
                {
                    categoryChannels = channels
                        .Where(c => c.Category.StartsWith(allCategory, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }

                using var http = new HttpClient(new SocketsHttpHandler
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                    ConnectTimeout = TimeSpan.FromSeconds(15),
                    MaxConnectionsPerServer = 32,
                    EnableMultipleHttp2Connections = true
                })
                {
                    Timeout = TimeSpan.FromSeconds(30)
                };

                const int PROBE_POOL = 60;
                const int KEEP_TARGET = 100;
                // With PROBE_POOL 60 and KEEP_TARGET 100 the pool never exceeds the keep target,
                // so the probe branch below is not reached with these values; raising PROBE_POOL
                // above KEEP_TARGET enables it.
                var pool = categoryChannels.Take(Math.Min(PROBE_POOL, categoryChannels.Count)).ToList();
                List<LiveChannel> alive;
                if (pool.Count <= KEEP_TARGET)
                {
                    alive = pool;
                    Log($"liveAllChannelsAvailable.category={CleanLog(allCategory)}");
                    Log($"liveAllChannelsCount={alive.Count}");
                    Log($"liveAllChannelsProbed={pool.Count}");
                }
                else
                {
                    var aliveSet = await ProbeLiveUrlsAliveAsync(http, pool.Select(ch => ch.Url)).ConfigureAwait(false);
                    // Keeps pool order among live URLs and caps the result at KEEP_TARGET.
                    alive = pool.Where(ch => aliveSet.Contains(ch.Url)).Take(KEEP_TARGET).ToList();
                    Log($"liveAllChannelsAvailable.category={CleanLog(allCategory)}");
                    Log($"liveAllChannelsProbed={pool.Count}");
                    Log($"liveAllChannelsAliveCount={alive.Count}");
                    Log($"liveAllChannelsCount={alive.Count}");
                }
                if (alive.Count == 0)
                {
                    Log("liveSmoke=failed");
                    Log("error=该频道所有线路测速均失败");
                    return 4;
                }
                foreach (var channel in alive)
                {
                    var lines = BuildLinesForChannelList(new LiveSource { Name = channel.SourceName }, new List<LiveChannel> { channel });
                    int lineIndex = await PickFirstResolvableLiveLineIndexAsync(sourceFilter, channel, lines).ConfigureAwait(false);
                    liveCases.Add((channel, lines, lineIndex));
                }
            }

            // The window receives the full channel list, not only the cases under test.
            window = new WinFormsMainForm(channels, false, false);
            if (!string.IsNullOrWhiteSpace(sourceFilter)
                && LiveSources.Any(source => source.Name.Contains(sourceFilter, StringComparison.OrdinalIgnoreCase)))
            {
                window.ApplyRuntimeLiveSource(sourceFilter);
            }
            // Reading Handle forces the native window to be created before Show, so later UI calls
            // have a handle.
            _ = window.Handle;
            window.Show();

            // RunContinuationsAsynchronously keeps the awaiting code off the UI thread that sets
            // the result.
            var completion = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Closing the window early yields 8; TrySetResult means a result already set by the
            // test wins.
            void OnFormClosed(object? sender, FormClosedEventArgs e) => completion.TrySetResult(8);
            window.FormClosed += OnFormClosed;

            // The test runs inside Shown so playback begins only after the window is visible; the
            // handler is async void, so every failure must be caught below.
            window.Shown += async (_, _) =>
            {
                SmokeRecordingSession? recording = null;
                try
                {
                    recording = SmokeRecordingSession.Start("live", testSeconds, Log, ShouldKeepSmokeRecording(), 120, null);

                    var startedAt = DateTime.UtcNow;
                    var endAt = startedAt.AddSeconds(testSeconds);
                    int caseIndex = 0;
                    // Stops at the deadline even if cases remain; liveCasesTested reports how many
                    // finished.
                    while (DateTime.UtcNow < endAt && caseIndex < liveCases.Count)
                    {
                        var testCase = liveCases[caseIndex];
                        Log($"liveCase={caseIndex + 1}");
                        Log($"channel={testCase.Channel.Name}");
                        Log($"lineIndex={testCase.FirstLineIndex + 1}");
                        Log($"lineCount={testCase.Lines.Count}");
                        Log($"lineSource={SanitizeSmokeReportText(testCase.Lines[testCase.FirstLineIndex].SourceName)}");
                        await window.StartLivePlaybackForSmokeTestAsync(testCase.Channel, testCase.Lines, testCase.FirstLineIndex);
                        var playStarted = DateTime.UtcNow;
                        var playDeadline = playStarted.AddSeconds(20);
                        // Polls every 250 ms for up to 20 s for the player to report active
                        // playback.
                        while (DateTime.UtcNow < playDeadline && !window.IsPlayingActive)
                        {
                            await Task.Delay(250);
                        }
                        if (!window.IsPlayingActive)
                        {
                            string failureDetails = window.SmokeStatus;
                            throw new InvalidOperationException("直播播放器没有进入播放状态。" + failureDetails);
                        }

                        Log($"backend={window.PlayerBackend}");
                        // Playback state alone is not trusted; a captured frame must also show
                        // picture, waiting up to 20 s.
                        var visualProbe = await WaitForVisualFrameAsync(window, 20);
                        if (visualProbe == null || !visualProbe.HasPicture)
                        {
                            string details = visualProbe == null
                                ? "没有截到播放器视频区域。"
                                : $"非黑像素比例={visualProbe.NonBlackRatio:0.0000}，颜色数量={visualProbe.ColorBucketCount}，截图={visualProbe.ScreenshotPath}" + (string.IsNullOrWhiteSpace(visualProbe.Error) ? "" : $"，错误={visualProbe.Error}");
                            throw new InvalidOperationException("没有检测到直播画面。" + details);
                        }

                        Log("visualFrame=ok");
                        Log($"visualNonBlackRatio={visualProbe.NonBlackRatio:0.0000}");
                        Log($"visualColorBuckets={visualProbe.ColorBucketCount}");
                        Log($"visualScreenshot={visualProbe.ScreenshotPath}");
                        DeleteSmokeArtifact(visualProbe.ScreenshotPath, "visualScreenshot", Log);

                        // Splits the remaining time evenly across the cases left, clamped to 8..24
                        // s. Example: 300 s left and 10 cases left gives 30, clamped to 24; 40 s
                        // left and 10 cases gives 4, raised to 8.
                        int remainingForThisChannel = Math.Max(0, (int)(endAt - DateTime.UtcNow).TotalSeconds);
                        // Max(1, ...) guards the division, though inside the loop the count is
                        // always at least 1.
                        int slicesRemaining = Math.Max(1, liveCases.Count - caseIndex);
                        int playSeconds = Math.Max(8, Math.Min(24, remainingForThisChannel / slicesRemaining));
                        // Clamping to at least 8 s can push the run past endAt.
                        await Task.Delay(playSeconds * 1000);
                        if (!window.IsPlayingActive)
                        {
                            throw new InvalidOperationException("直播播放过程中播放器退出。");
                        }
                        caseIndex++;
                    }

                    // If all cases finish early, the last channel keeps playing until the deadline
                    // and is checked every second.
                    while (DateTime.UtcNow < endAt)
                    {
                        if (!window.IsPlayingActive)
                        {
                            throw new InvalidOperationException("直播播放过程中播放器退出。");
                        }

                        await Task.Delay(1000);
                    }

                    Log($"liveCasesTested={caseIndex}");
                    Log("liveSmoke=ok");
                    completion.TrySetResult(0);
                }
                catch (Exception ex)
                {
                    Log("liveSmoke=failed");
                    Log($"error={ex.Message}");
                    completion.TrySetResult(6);
                }
                finally
                {
                    // Recording is stopped and deleted on both success and failure; it stays null
                    // if Start threw.
                    if (recording != null)
                    {
                        await recording.StopAndDeleteAsync(Log);
                    }

                    // Stops the player but does not close the window, so FormClosed does not fire
                    // here and the result already set stands.
                    window.StopForSmokeTest();
                }
            };

            return await completion.Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log("liveSmoke=failed");
            Log($"error={ex.Message}");
            return 6;
        }
    }
#endif
}
