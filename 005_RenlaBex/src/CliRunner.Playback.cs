using System.Globalization;
using Path = System.IO.Path;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Searches the keyword, opens the first result that has a line with episodes and resolves its
    /// first episode's media address. Returns 0 when the address resolves to an allowed route and
    /// 2 on any failure or exception.
    /// </summary>
    private static async Task<int> RunSelfTestAsync(string keyword)
    {
        try
        {
            var client = new HHKanClient();
            var results = await client.SearchAsync(keyword, "all");
            Console.WriteLine("keyword=" + keyword);
            Console.WriteLine("searchCount=" + results.Count);
            foreach (var result in results)
            {
                var source = (await client.GetSourcesAsync(result.Url)).FirstOrDefault(item => item.Episodes.Count > 0);
                if (source == null) continue;
                var mediaUrl = await client.GetMediaUrlAsync(source.Episodes[0].Url);
                var allowed = HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl);
                Console.WriteLine("title=" + result.Title);
                Console.WriteLine("source=" + source.Name + "; episodes=" + source.Episodes.Count);
                Console.WriteLine("mediaType=" + Utils.MediaType(mediaUrl));
                Console.WriteLine("fixedRouteResolved=" + allowed);
                Console.WriteLine("selfTest=" + (allowed ? "ok" : "failed"));
                return allowed ? 0 : 2;
            }
            Console.WriteLine("selfTest=failed");
            Console.WriteLine("error=" + (results.Count == 0 ? "没有搜索结果" : "没有找到可播放的剧集"));
            return 2;
        }
        catch (Exception ex)
        {
            Console.WriteLine("selfTest=failed");
            Console.WriteLine("error=" + ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// Plays the first episode of the chosen line (the selectedSource-th line, counted from 1, of
    /// the first result with lines matching the filter) in the main window. The smoke test checks
    /// that playback starts and survives pause, volume and seek; the visual test records the
    /// screen, requires a real picture and runs the seek stress. Returns 0 on success and 3 on any
    /// failure.
    /// </summary>
    private static Task<int> RunPlaybackSmokeTestAsync(string keyword, int seconds, bool visual, string sourceFilter, string searchSource, int selectedSource)
    {
        var report = Path.Combine(Path.GetTempPath(), visual ? "pririria_play_visual_result.txt" : "pririria_play_smoke_result.txt");
        void Log(string line) => WritePlaybackSmokeReport(report, line);
        ResetPlaybackSmokeReport(report);
        Log($"report={report}");
        Log($"keyword={keyword}");
        Log($"seconds={seconds}");
        Log($"sourceFilter={sourceFilter}");
        Log($"selectedSource={selectedSource}");
        return Task.FromResult(RunSmokeWindow("playSmoke", 3, Log, async window =>
        {
            var client = new HHKanClient();
            var normalizedSearchSource = HHKanClient.NormalizeVideoSearchSource(searchSource);
            Log($"searchSource={normalizedSearchSource}");
            var results = await client.SearchAsync(keyword, normalizedSearchSource);
            Log("searchCount=" + results.Count);
            if (results.Count == 0) throw new InvalidOperationException("没有搜索结果");
            for (var resultIndex = 0; resultIndex < results.Count; resultIndex++)
            {
                var sources = await client.GetSourcesAsync(results[resultIndex].Url);
                var matching = sources.Where(item => item.Episodes.Count > 0 && SourceMatchesSmokeFilter(item.Name, sourceFilter)).ToList();
                if (matching.Count == 0) continue;
                // A selection past the last matching line takes the last one.
                var source = matching[Math.Max(1, Math.Min(selectedSource, matching.Count)) - 1];
                var episode = source.Episodes[0];
                Log("title=" + results[resultIndex].Title);
                Log("source=" + SanitizeSmokeReportText(source.Name));
                Log("episode=" + episode.Name);
                var mediaUrl = await client.GetMediaUrlAsync(episode.Url);
                Log("mediaType=" + Utils.MediaType(mediaUrl));
                Log("fixedRouteResolved=" + HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl));
                var recording = visual ? SmokeRecordingSession.Start("play", seconds, Log) : null;
                try
                {
                    await window.StartPlaybackForSmokeTestAsync(episode, mediaUrl, source, 0, sources, sources.ToList().IndexOf(source),
                        results[resultIndex].Title, results[resultIndex].Url, results, resultIndex);
                    await WaitForPlayingAsync(window, "播放器没有进入播放状态。");
                    Log($"backend={window.PlayerBackend}");
                    if (visual)
                    {
                        var probe = await WaitForVisualFrameAsync(window, 20);
                        if (probe == null || !probe.HasPicture) throw new InvalidOperationException("没有检测到播放画面。" + (probe == null ? "没有截到播放器视频区域。" : $"非黑像素比例={probe.NonBlackRatio:0.0000}，颜色数量={probe.ColorBucketCount}" + (probe.Error.Length > 0 ? "，错误=" + probe.Error : "")));
                        Log("visualFrame=ok");
                        Log($"visualNonBlackRatio={probe.NonBlackRatio.ToString("0.0000", CultureInfo.InvariantCulture)}");
                        Log($"visualColorBuckets={probe.ColorBucketCount}");
                        DeleteSmokeArtifact(probe.ScreenshotPath, "visualScreenshot", Log);
                        await RunSeekStressAsync(window, seconds, Log);
                    }
                    else
                    {
                        // Pause and resume, a volume step down and back, and one seek each way;
                        // playback must still be active after each.
                        foreach (var step in new Action[] { window.TogglePauseForSmokeTest, window.TogglePauseForSmokeTest, () => window.ChangeVolumeForSmokeTest(-5), () => window.ChangeVolumeForSmokeTest(5), () => window.SeekForSmokeTest(10), () => window.SeekForSmokeTest(-10) })
                        {
                            step();
                            await Task.Delay(500);
                        }
                        await Task.Delay(Math.Max(0, seconds) * 1000);
                        if (!window.IsPlayingActive) throw new InvalidOperationException("播放过程中播放器退出。" + window.SmokeStatus);
                        Log("controls=ok");
                    }
                }
                finally
                {
                    if (recording != null) await recording.StopAndDeleteAsync(Log);
                }
                return true;
            }
            throw new InvalidOperationException("没有找到可测试的播放线路");
        }));
    }

    /// <summary>
    /// Plays the first live channel that has lines, each line in turn, while recording the screen.
    /// Returns 0 when a line showed a picture without sticking and 6 otherwise.
    /// </summary>
    private static Task<int> RunLiveVisualTestAsync(int seconds) =>
        RunLiveVisualCoreAsync("live_visual", "pririria_live_visual_result.txt", seconds, 120, _ => true);

    /// <summary>
    /// As the live visual test, for the first channel whose name contains the keyword; the
    /// recording lasts as long as the test.
    /// </summary>
    private static Task<int> RunLiveChannelVisualTestAsync(string keyword, int seconds) =>
        RunLiveVisualCoreAsync("live_channel", "pririria_live_channel_visual_result.txt", seconds, seconds,
            channel => channel.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    private static Task<int> RunLiveVisualCoreAsync(string prefix, string reportName, int seconds, int recordingFloor, Func<LiveChannel, bool> wanted)
    {
        var report = Path.Combine(Path.GetTempPath(), reportName);
        void Log(string line) => WritePlaybackSmokeReport(report, line);
        ResetPlaybackSmokeReport(report);
        Log($"report={report}");
        Log($"seconds={seconds}");
        return Task.FromResult(RunSmokeWindow("liveVisual", 6, Log, async window =>
        {
            var client = new OnlineTvClient(new HaoZhuiApiClient());
            var catalog = await client.LoadCatalogAsync();
            Log($"allChannelCount={catalog.AllChannels.Count}");
            LiveChannel? channel = null;
            IReadOnlyList<LiveLine> lines = Array.Empty<LiveLine>();
            foreach (var candidate in catalog.AllChannels.Where(wanted))
            {
                lines = candidate.Lines.Count > 0 ? candidate.Lines : await client.FetchLinesForChannelAsync(candidate);
                if (lines.Count == 0) continue;
                channel = candidate;
                break;
            }
            if (channel == null) throw new InvalidOperationException("没有可测试的直播频道");
            Log($"channel={channel.Name}");
            Log($"lineCount={lines.Count}");
            var recording = SmokeRecordingSession.Start(prefix, seconds, Log, false, recordingFloor);
            var goodLines = 0;
            try
            {
                // Each line gets an equal share of the time, at least 8 seconds.
                var segmentSeconds = Math.Max(8, seconds / lines.Count);
                for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
                {
                    Log($"lineIndex={lineIndex + 1}");
                    Log($"lineSource={SanitizeSmokeReportText(lines[lineIndex].SourceName)}");
                    var generation = window.LiveAutoSwitchGenerationForSmokeTest;
                    await window.StartLivePlaybackForSmokeTestAsync(channel, lines, lineIndex);
                    var startup = await WaitForLiveReadyFrameAsync(window, 20);
                    Log($"lineReady={startup.Ready}");
                    Log($"lineNonBlackRatio={(startup.Visual?.NonBlackRatio ?? 0).ToString("0.0000", CultureInfo.InvariantCulture)}");
                    if (startup.Visual != null) DeleteSmokeArtifact(startup.Visual.ScreenshotPath, "startupScreenshot", Log);
                    if (!startup.Ready)
                    {
                        // A line that never shows a ready picture should make the window switch
                        // lines on its own.
                        Log($"lineAutoSwitched={await WaitForLiveLineSwitchAsync(window, lineIndex, generation, 10000)}");
                        Log($"frameWatch={window.LiveFrameWatchStatusForSmokeTest}");
                        continue;
                    }
                    var summary = await MonitorLiveLineVisualAsync(window, lineIndex, generation, DateTime.UtcNow.AddSeconds(segmentSeconds), Log);
                    Log($"lineStuck={summary.Stuck}");
                    if (summary.Stuck) Log($"lineCause={summary.Cause}");
                    Log($"lineSamples={summary.Samples}; pictureSamples={summary.PictureSamples}; bufferingSamples={summary.BufferingSamples}; autoSwitches={summary.AutoSwitches}; maxSameFrameSeconds={summary.MaxSameFrameSeconds}");
                    Log($"frameWatch={window.LiveFrameWatchStatusForSmokeTest}");
                    if (!summary.Stuck && summary.PictureSamples > 0) goodLines++;
                }
            }
            finally
            {
                await recording!.StopAndDeleteAsync(Log);
            }
            Log($"goodLines={goodLines}");
            if (goodLines == 0) throw new InvalidOperationException("没有一条线路稳定出画面");
            return true;
        }));
    }

    private static async Task WaitForPlayingAsync(WinFormsMainForm window, string failure)
    {
        // Polls every 250 ms for up to 20 s.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline && !window.IsPlayingActive) await Task.Delay(250);
        if (!window.IsPlayingActive) throw new InvalidOperationException(failure + window.SmokeStatus);
    }

    /// <summary>
    /// Runs the test in a main window with its own data folder once the window is shown, inside
    /// the window's message loop; writes name=ok or name=failed with the error, and returns 0 or
    /// the failure code.
    /// </summary>
    private static int RunSmokeWindow(string name, int failureCode, Action<string> log, Func<WinFormsMainForm, Task<bool>> test)
    {
        var directory = Directory.CreateTempSubdirectory("haozhui-smoke-").FullName;
        var exitCode = failureCode;
        try
        {
            using var window = new WinFormsMainForm(new LocalDataStore(directory));
            window.PrepareForSmokeTest();
            window.Shown += async (_, _) =>
            {
                await Task.Yield();
                try
                {
                    await test(window);
                    log(name + "=ok");
                    exitCode = 0;
                }
                catch (Exception ex)
                {
                    log(name + "=failed");
                    log("error=" + SanitizeSmokeReportText(ex.Message));
                }
                finally
                {
                    // Stops the player and closes the window, which ends Application.Run.
                    window.StopForSmokeTest();
                }
            };
            Application.Run(window);
        }
        catch (Exception ex)
        {
            log(name + "=failed");
            log("error=" + SanitizeSmokeReportText(ex.Message));
        }
        finally
        {
            try { Directory.Delete(directory, true); } catch { }
        }
        return exitCode;
    }
}
