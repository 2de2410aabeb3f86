/*
 * Runs command-line smoke checks against the player window and the remote search, source, download
 * and server services. Results go out as key=value lines on the console, and the download test
 * also writes them to a temp report file. Visual checks bring the player to the front, capture its
 * video rectangle from the screen and decide whether a real picture is showing by sampling pixel
 * brightness and colour variety. Live-line monitoring combines those captures with the player's
 * buffering status and its line and auto-switch counters to choose a failure cause. The runners
 * return process exit codes: 0 on success, and 4 or 18 on failure.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Path = System.IO.Path;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Samples the line about every 2 seconds until segmentEnd or until a failure cause is set. It
    /// stops early when playback stops, when the line index or auto-switch generation moves away
    /// from the values captured before the line started, after sustained buffering, or after 8 or
    /// more seconds of identical frames. The returned summary's failure flag is true exactly when a
    /// cause was set.
    /// </summary>
    private static async Task<LiveLineVisualSummary> MonitorLiveLineVisualAsync(WinFormsMainForm window, int expectedLineIndex, int switchGenerationBeforeLine, DateTime segmentEnd, Action<string> report)
    {
        var samples = 0;
        var pictureSamples = 0;
        var bufferingSamples = 0;
        var consecutiveBufferingSamples = 0;
        // libmpv 的短暂缓冲很常见，这里只把持续缓冲当失败。
        var sustainedBufferingSampleLimit = Math.Max(2, (int)Math.Ceiling(6.0));
        var autoSwitches = 0;
        // Grows in 2-second steps for each consecutive identical picture hash. It resets to 0 when
        // a different picture hash appears and is left unchanged when a sample has no picture or
        // no hash.
        var sameFrameSeconds = 0;
        var maxSameFrameSeconds = 0;
        var lastFrameHash = "";
        var cause = "";
        var processExited = false;
        var hasSeenPicture = false;
        while (DateTime.UtcNow < segmentEnd)
        {
            // Waits the smaller of 2 s and the time left, at least 1 ms. For example, with 500 ms
            // left it waits 500 ms, so the last sample lands near segmentEnd.
            await Task.Delay(Math.Min(2000, Math.Max(1, (int)(segmentEnd - DateTime.UtcNow).TotalMilliseconds)));
            if (!window.IsPlayingActive)
            {
                processExited = true;
                cause = "播放器播放过程中退出，可能线路断流或播放器无法继续读取";
                break;
            }

            var (known, buffering) = await window.LiveBufferingStatusForSmokeTestAsync();
            // Any difference from the captured index or generation means the form has moved off
            // this line. autoSwitches is at least 1 even when only the index changed.
            if (window.CurrentLiveLineIndexForSmokeTest != expectedLineIndex || window.LiveAutoSwitchGenerationForSmokeTest != switchGenerationBeforeLine)
            {
                autoSwitches = Math.Max(1, window.LiveAutoSwitchGenerationForSmokeTest - switchGenerationBeforeLine);
                cause = "触发自动切源，说明当前线路启动失败或播放中缓冲严重";
                break;
            }

            window.BringPlayerToFrontForSmokeTest();
            // Gives the player time to be composited on top before the capture, so the screenshot
            // shows video rather than the window that was in front.
            await Task.Delay(120);
            var bounds = window.PlayerVideoScreenBoundsForSmokeTest;
            // A rectangle of 32 px or less on either side counts as a sample with no picture, and
            // no capture is taken.
            var frame = bounds.Width <= 32 || bounds.Height <= 32
                ? new VisualFrameProbe(false, 0, 0, "", "没有截到播放器视频区域")
                : CaptureAndAnalyzeVideoFrame(bounds);
            samples++;
            if (frame.HasPicture)
            {
                pictureSamples++;
                hasSeenPicture = true;
            }

            var frameHash = FrameHash(frame.ScreenshotPath);
            // Only picture frames with a non-empty hash take part. For example, five captures with
            // the same hash A give 0, 2, 4, 6 and then 8 seconds, and the check below stops the
            // loop at 8.
            if (frame.HasPicture && frameHash.Length > 0 && frameHash == lastFrameHash)
            {
                sameFrameSeconds += 2;
                maxSameFrameSeconds = Math.Max(maxSameFrameSeconds, sameFrameSeconds);
            }
            else if (frame.HasPicture && frameHash.Length > 0)
            {
                lastFrameHash = frameHash;
                sameFrameSeconds = 0;
            }

            // Every capture reuses one per-process path, so the file is deleted after hashing in
            // each round, and the outcome is reported as lineScreenshotDeleted.
            DeleteSmokeArtifact(frame.ScreenshotPath, "lineScreenshot", report);
            // 只有已经看过真实画面之后的 mpv 缓冲才近似等于线路拥堵。
            if (known && buffering && hasSeenPicture)
            {
                bufferingSamples++;
                consecutiveBufferingSamples++;
            }
            else
            {
                // A sample with unknown status, with no buffering, or taken before any picture was
                // seen breaks the consecutive run.
                consecutiveBufferingSamples = 0;
            }

            if (consecutiveBufferingSamples >= sustainedBufferingSampleLimit)
            {
                cause = "mpv 报告正在缓冲，原因偏向线路源站拥堵或下载速度不足";
                break;
            }

            if (sameFrameSeconds >= 8)
            {
                cause = $"画面连续 {sameFrameSeconds} 秒没有变化，可能已经卡住或源站冻结";
                break;
            }
        }

        // When the loop reached segmentEnd with no cause, a segment that produced samples but
        // never a picture is reported as having no valid picture. A segment with zero samples gets
        // no cause.
        if (cause.Length == 0)
        {
            if (processExited) cause = "播放器播放过程中退出，可能线路断流或播放器无法继续读取";
            else if (samples > 0 && pictureSamples == 0) cause = "没有检测到有效画面，可能线路黑屏、无视频流或加载失败";
        }
        return new LiveLineVisualSummary(cause.Length > 0, cause, samples, pictureSamples, bufferingSamples, autoSwitches, maxSameFrameSeconds);
    }

    /// <summary>
    /// Polls every 250 ms for the line index or auto-switch generation to differ from the given
    /// values, and returns true as soon as one does. The timeout has a 1000 ms floor. After the
    /// deadline it checks once more, so a switch that lands during the last delay still counts.
    /// </summary>
    private static async Task<bool> WaitForLiveLineSwitchAsync(WinFormsMainForm window, int expectedLineIndex, int switchGenerationBeforeLine, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1000, timeoutMs));
        while (DateTime.UtcNow < deadline)
        {
            if (window.CurrentLiveLineIndexForSmokeTest != expectedLineIndex || window.LiveAutoSwitchGenerationForSmokeTest != switchGenerationBeforeLine) return true;
            await Task.Delay(250);
        }
        return window.CurrentLiveLineIndexForSmokeTest != expectedLineIndex || window.LiveAutoSwitchGenerationForSmokeTest != switchGenerationBeforeLine;
    }

    /// <summary>
    /// Returns the SHA-256 of the file bytes as uppercase hex. A blank path, a missing file or any
    /// read error gives an empty string, which callers treat as "no hash" and never compare as a
    /// match.
    /// </summary>
    private static string FrameHash(string path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? "" : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Runs for at least 20 seconds. Each round calls SeekForSmokeTest twice with ±10 in the
    /// current direction, 140 ms apart, then reverses the direction and pauses 1.8 s, so rounds
    /// alternate forward and back by the same amount. An inactive player at the start of a round
    /// gets up to 24 s to recover, polled every 500 ms, before the test throws.
    /// </summary>
    private static async Task RunSeekStressAsync(WinFormsMainForm window, int seconds, Action<string> report)
    {
        var endAt = DateTime.UtcNow.AddSeconds(Math.Max(20, seconds));
        var seekCount = 0;
        var direction = 1;
        while (DateTime.UtcNow < endAt)
        {
            // 每轮定位都把播放窗拉回前台，避免 seek 键打到测试窗口本身。
            window.BringPlayerToFrontForSmokeTest();
            if (!window.IsPlayingActive)
            {
                report("seekStressPlaybackInactive=waiting");
                var recoveryDeadline = DateTime.UtcNow.AddSeconds(24);
                while (DateTime.UtcNow < recoveryDeadline && !window.IsPlayingActive)
                {
                    await Task.Delay(500);
                }
                if (!window.IsPlayingActive) throw new InvalidOperationException("快进快退测试过程中播放器退出，自动换线未恢复。");
                report("seekStressPlaybackRecovered=" + window.SmokeStatus);
            }
            // Stops between the two seeks if endAt passes, so seekCount can be odd.
            for (var i = 0; i < 2 && DateTime.UtcNow < endAt; i++)
            {
                window.SeekForSmokeTest(direction * 10);
                seekCount++;
                await Task.Delay(140);
            }
            direction *= -1;
            await Task.Delay(1800);
        }
        report($"seekStressCount={seekCount}");
        report("seekStress=ok");
    }

    /// <summary>
    /// Searches for the keyword and picks the first result that has a source passing the filter
    /// with at least one episode. It builds a deduplicated list of fallback candidates and
    /// downloads them in order into a private temp folder until one finishes, the shared time
    /// budget cancels, or the list runs out. It then reports throughput and progress facts and
    /// returns 0 or 4.
    /// </summary>
    private static async Task<int> RunDownloadSpeedTestAsync(string keyword, int seconds, string? sourceFilter, string searchSource)
    {
        // The report path is fixed in the temp folder and reset each run, so lines from earlier
        // runs do not mix in.
        var report = Path.Combine(Path.GetTempPath(), "pririria_download_speed_result.txt");
        ResetPlaybackSmokeReport(report);
        WritePlaybackSmokeReport(report, $"report={report}");
        WritePlaybackSmokeReport(report, $"keyword={keyword}");
        WritePlaybackSmokeReport(report, $"seconds={seconds}");
        WritePlaybackSmokeReport(report, $"sourceFilter={sourceFilter}");
        var normalizedSearchSource = HHKanClient.NormalizeVideoSearchSource(searchSource);
        WritePlaybackSmokeReport(report, $"searchSource={normalizedSearchSource}");
        // Unique per process and per millisecond. The folder is created only after an episode is
        // chosen, and the finally block deletes it if it exists.
        var tempRoot = Path.Combine(Path.GetTempPath(), "pririria_download_speed_" + Environment.ProcessId + "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        try
        {
            var client = new HHKanClient();
            var results = await client.SearchAsync(keyword, normalizedSearchSource);
            WritePlaybackSmokeReport(report, "searchCount=" + results.Count);
            if (results.Count == 0) throw new InvalidOperationException("没有搜索结果");
            VideoResult? selectedResult = null;
            SourceLine? selectedSource = null;
            Episode? selectedEpisode = null;
            IReadOnlyList<SourceLine> selectedSources = Array.Empty<SourceLine>();
            // Calls GetSourcesAsync for each result in turn until one yields a matching source.
            // The first episode of that source becomes the primary candidate.
            foreach (var result in results)
            {
                var sources = await client.GetSourcesAsync(result.Url);
                foreach (var source in sources)
                {
                    if (source.Episodes.Count == 0 || !SourceMatchesSmokeFilter(source.Name, sourceFilter)) continue;
                    selectedResult = result;
                    selectedSource = source;
                    selectedEpisode = source.Episodes[0];
                    selectedSources = sources;
                    break;
                }
                if (selectedEpisode != null) break;
            }
            if (selectedResult == null || selectedSource == null || selectedEpisode == null) throw new InvalidOperationException("没有找到可测试的下载剧集");
            WritePlaybackSmokeReport(report, "title=" + selectedResult.Title);
            WritePlaybackSmokeReport(report, "source=" + selectedSource.Name);
            WritePlaybackSmokeReport(report, "episode=" + selectedEpisode.Name);
            var tempDir = Directory.CreateDirectory(tempRoot);
            var service = new EpisodeDownloadService();
            // One budget of at least 3 s covers all attempts together. When it fires, the loop
            // ends instead of moving to the next candidate.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(3, seconds)));
            var candidates = new List<(SourceLine Source, Episode Episode)>();
            // The key is the source name plus the episode URL, compared case-insensitively. This
            // stops the fallback passes from adding the already-chosen pair again.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddCandidate(SourceLine source, Episode episode)
            {
                var key = source.Name + "\n" + episode.Url;
                if (!seen.Add(key)) return;
                candidates.Add((source, episode));
            }
            AddCandidate(selectedSource, selectedEpisode);
            // 第一个候选失败时，继续尝试同一结果其它线路的第一集，再尝试同名集数。
            var sourcesForFallback = string.IsNullOrWhiteSpace(sourceFilter)
                ? selectedSources
                : selectedSources.Where(source => source.Name.Contains(sourceFilter!, StringComparison.OrdinalIgnoreCase)).ToList();
            // For example, with sources A (selected), B and C, the list starts (A, ep1), (B, ep1),
            // (C, ep1). It then adds episodes in any of these sources whose name matches the
            // selected episode's name and that were not already added.
            foreach (var source in sourcesForFallback)
            {
                if (source.Episodes.Count > 0) AddCandidate(source, source.Episodes[0]);
            }
            foreach (var source in sourcesForFallback)
            {
                foreach (var episode in source.Episodes)
                {
                    if (!episode.Name.Equals(selectedEpisode.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    AddCandidate(source, episode);
                }
            }
            WritePlaybackSmokeReport(report, "fallbackCandidateCount=" + candidates.Count);
            long maxDownloaded = 0;
            long lastSpeed = 0;
            var progressCallbacks = 0;
            var maxPercent = 0.0;
            var progressSawSpeed = false;
            var progressSawRemaining = false;
            var downloadCompleted = false;
            // Taken before the first attempt, so the elapsed time includes media URL resolution
            // and any failed attempts.
            var startedAt = Environment.TickCount64;
            var mediaUrl = "";
            var attemptFailures = new List<string>();
            for (var attempt = 0; attempt < candidates.Count; attempt++)
            {
                var (attemptSource, episode) = candidates[attempt];
                WritePlaybackSmokeReport(report, "attempt=" + (attempt + 1));
                WritePlaybackSmokeReport(report, "attemptSource=" + attemptSource.Name);
                WritePlaybackSmokeReport(report, "attemptEpisode=" + episode.Name);
                try
                {
                    mediaUrl = await client.GetMediaUrlAsync(episode.Url);
                    WritePlaybackSmokeReport(report, "mediaType=" + Utils.MediaType(mediaUrl));
                    WritePlaybackSmokeReport(report, "fixedRouteResolved=" + HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl));
                    // Every attempt writes into the same tempDir under the selected episode's
                    // name. The callback updates counters shared across attempts, so bytes seen by
                    // a failed attempt still count toward maxDownloaded.
                    var file = await service.DownloadEpisodeMediaAsync(mediaUrl, tempDir, selectedEpisode.Name, (percent, downloaded, total, speed, remaining) =>
                    {
                        progressCallbacks++;
                        maxPercent = Math.Max(maxPercent, percent);
                        lastSpeed = speed;
                        maxDownloaded = Math.Max(maxDownloaded, downloaded);
                        if (speed > 0) progressSawSpeed = true;
                        if (remaining > 0) progressSawRemaining = true;
                    }, cts.Token);
                    file.Refresh();
                    // The size on disk after refresh can exceed the last reported progress, so the
                    // larger of the two is kept.
                    maxDownloaded = Math.Max(maxDownloaded, file.Exists ? file.Length : 0);
                    downloadCompleted = true;
                    WritePlaybackSmokeReport(report, "downloadCompleted=True");
                    WritePlaybackSmokeReport(report, "fileSize=" + maxDownloaded);
                    break;
                }
                catch (OperationCanceledException)
                {
                    WritePlaybackSmokeReport(report, "downloadCompleted=False");
                    WritePlaybackSmokeReport(report, "cancelledAfterSec=" + seconds);
                    break;
                }
                catch (Exception fallbackEx)
                {
                    // Any other failure is recorded with its source name, and the loop moves on to
                    // the next candidate.
                    var failure = attemptSource.Name + "：" + fallbackEx.Message;
                    attemptFailures.Add(failure);
                    WritePlaybackSmokeReport(report, "attemptFailed=" + failure);
                }
            }
            var elapsedMs = Math.Max(1, Environment.TickCount64 - startedAt);
            // For example, 5,000,000 bytes in 2,500 ms gives 2,000,000 bytes per second. The 1 ms
            // floor on elapsedMs prevents division by zero.
            var avgBytesPerSecond = maxDownloaded > 0 ? maxDownloaded * 1000 / elapsedMs : 0;
            // Failures are listed only when nothing at all was downloaded, and at most the first
            // five are shown.
            if (!downloadCompleted && maxDownloaded == 0 && attemptFailures.Count > 0)
            {
                WritePlaybackSmokeReport(report, "fallbackFailures=" + string.Join(" | ", attemptFailures.Take(5)));
            }
            WritePlaybackSmokeReport(report, "downloadedBytes=" + maxDownloaded);
            WritePlaybackSmokeReport(report, "elapsedSec=" + (elapsedMs / 1000.0).ToString("0.00", CultureInfo.InvariantCulture));
            WritePlaybackSmokeReport(report, "avgBytesPerSec=" + avgBytesPerSecond);
            WritePlaybackSmokeReport(report, "lastBytesPerSec=" + lastSpeed);
            WritePlaybackSmokeReport(report, "progressCallbacks=" + progressCallbacks);
            WritePlaybackSmokeReport(report, "progressMaxPercent=" + maxPercent.ToString("0.00", CultureInfo.InvariantCulture));
            WritePlaybackSmokeReport(report, "progressSawSpeed=" + progressSawSpeed);
            WritePlaybackSmokeReport(report, "progressSawRemaining=" + progressSawRemaining);
            // Passing needs downloaded bytes, at least one progress callback with a positive
            // speed, and a last resolved media URL that passes the allowed-route check.
            // downloadCompleted is not required, so a partial download cut off by the budget can
            // pass.
            var ok = maxDownloaded > 0
                && progressCallbacks > 0
                && progressSawSpeed
                && HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl);
            WritePlaybackSmokeReport(report, "downloadSpeedTest=" + (ok ? "ok" : "failed"));
            WritePlaybackSmokeReport(report, "exitCode=" + (ok ? 0 : 4));
            return ok ? 0 : 4;
        }
        catch (Exception ex)
        {
            // Reached for failures outside the attempt loop, such as no results, no usable episode
            // or a search error.
            WritePlaybackSmokeReport(report, "downloadSpeedTest=failed");
            WritePlaybackSmokeReport(report, "error=" + ex.Message);
            WritePlaybackSmokeReport(report, "exitCode=4");
            return 4;
        }
        finally
        {
            try
            {
                // 下载速度测试只用于验证线路是否可用，不能把大文件留下来。
                // 用临时测试目录而不是下载目录，避免误删用户刚下载的内容。
                if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Overwrites the report with a start time in round-trip format. Any I/O error is ignored.
    /// </summary>
    private static void ResetPlaybackSmokeReport(string path)
    {
        try { File.WriteAllText(path, "startedAt=" + DateTimeOffset.Now.ToString("O") + Environment.NewLine); } catch { }
    }

    private static void WritePlaybackSmokeReport(string path, string line)
    {
        // Printed first, so the line still appears even if appending to the file fails.
        Console.WriteLine(line);
        try { File.AppendAllText(path, line + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Returns an empty string for null or whitespace input. Otherwise it trims the text and
    /// applies the replacements in order, case-insensitively, to every occurrence, including
    /// occurrences inside longer words.
    /// </summary>
    private static string SanitizeSmokeReportText(string? value)
    {
        var text = (value ?? "").Trim();
        if (text.Length == 0) return "";
        // CLI 只需要证明播放链路/下载链路是否正常，不输出内部服务器线路、
        // 旧解析服务名、签名字段名或其他内部路由词面。
        var internalServerLabel = string.Join(".", "203", "0", "113", "10");
        return text
            .Replace("旧服务器", "内部线路", StringComparison.OrdinalIgnoreCase)
            .Replace("qcb", "内部解析链路", StringComparison.OrdinalIgnoreCase)
            .Replace("key", "密钥字段", StringComparison.OrdinalIgnoreCase)
            .Replace(internalServerLabel, "内部服务器", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or whitespace filter matches every source. Otherwise the trimmed filter must appear
    /// in the name, ignoring case.
    /// </summary>
    private static bool SourceMatchesSmokeFilter(string sourceName, string? sourceFilter)
    {
        if (string.IsNullOrWhiteSpace(sourceFilter)) return true;
        return sourceName.Contains(sourceFilter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures once per second plus 250 ms, for at least 5 s, and returns the first frame judged
    /// to have a picture. Otherwise it returns the best frame seen: the highest non-black ratio
    /// wins, and ratios within 0.0001 of each other are decided by the larger colour-bucket count.
    /// </summary>
    private static async Task<VisualFrameProbe> WaitForVisualFrameAsync(WinFormsMainForm window, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(5, seconds));
        VisualFrameProbe? best = null;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(1000);
            window.BringPlayerToFrontForSmokeTest();
            await Task.Delay(250);
            var bounds = window.PlayerVideoScreenBoundsForSmokeTest;
            if (bounds.Width <= 32 || bounds.Height <= 32) continue;
            var probe = CaptureAndAnalyzeVideoFrame(bounds);
            if (best == null
                || probe.NonBlackRatio > best.NonBlackRatio
                || (Math.Abs(probe.NonBlackRatio - best.NonBlackRatio) < 0.0001 && probe.ColorBucketCount > best.ColorBucketCount))
            {
                best = probe;
            }
            if (probe.HasPicture) return probe;
        }
        return best!;
    }

    /// <summary>
    /// Works like the plain frame wait, but a picture alone is not enough. The line counts as ready
    /// only when the buffering status is unknown or not buffering. On timeout it returns not-ready
    /// with the best frame and the last status read on a picture frame.
    /// </summary>
    private static async Task<LiveStartupProbe> WaitForLiveReadyFrameAsync(WinFormsMainForm window, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(5, seconds));
        VisualFrameProbe? best = null;
        var lastKnown = false;
        var lastBuffering = false;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(1000);
            window.BringPlayerToFrontForSmokeTest();
            await Task.Delay(250);
            var bounds = window.PlayerVideoScreenBoundsForSmokeTest;
            if (bounds.Width <= 32 || bounds.Height <= 32) continue;
            var probe = CaptureAndAnalyzeVideoFrame(bounds);
            if (best == null
                || probe.NonBlackRatio > best.NonBlackRatio
                || (Math.Abs(probe.NonBlackRatio - best.NonBlackRatio) < 0.0001 && probe.ColorBucketCount > best.ColorBucketCount))
            {
                best = probe;
            }
            if (!probe.HasPicture) continue;

            var (known, buffering) = await window.LiveBufferingStatusForSmokeTestAsync();
            lastKnown = known;
            lastBuffering = buffering;
            if (!known || !buffering)
            {
                return new LiveStartupProbe(true, probe, known, buffering);
            }
        }
        return new LiveStartupProbe(false, best!, lastKnown, lastBuffering);
    }

    /// <summary>
    /// Clips the rectangle to the screen, copies its pixels, samples a grid of about 160×90 points,
    /// saves the bitmap as a PNG and returns the picture verdict. Every call overwrites the same
    /// per-process PNG path.
    /// </summary>
    private static VisualFrameProbe CaptureAndAnalyzeVideoFrame(Rectangle bounds)
    {
        var path = Path.Combine(Path.GetTempPath(), "pririria_play_visual_" + Environment.ProcessId + ".png");
        try
        {
            var screen = SystemInformation.VirtualScreen;
            // The virtual screen spans all monitors and can have a negative origin. Intersecting
            // with it trims a player that sits partly off-screen.
            var captureBounds = Rectangle.Intersect(bounds, screen);
            if (captureBounds.Width <= 32 || captureBounds.Height <= 32)
            {
                return new VisualFrameProbe(false, 0, 0, "", "视频区域不在屏幕内");
            }
            using (var bitmap = new Bitmap(captureBounds.Width, captureBounds.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // CopyFromScreen 抓取屏幕合成后的画面，更接近用户实际看到的视频区域。
                    graphics.CopyFromScreen(captureBounds.Left, captureBounds.Top, 0, 0, captureBounds.Size, CopyPixelOperation.SourceCopy);
                }
                var totalSamples = 0;
                var nonBlackSamples = 0;
                var colors = new HashSet<int>();
                // For example, 1280×720 gives steps of 8 and 8, so 160×90 = 14,400 samples. A
                // 100×50 area gives steps of 1 and samples all 5,000 pixels. A width of 1300 gives
                // a step of 8 and 163 columns.
                var stepX = Math.Max(1, bitmap.Width / 160);
                var stepY = Math.Max(1, bitmap.Height / 90);
                for (var y = 0; y < bitmap.Height; y += stepY)
                {
                    for (var x = 0; x < bitmap.Width; x += stepX)
                    {
                        var color = bitmap.GetPixel(x, y);
                        totalSamples++;
                        // A pixel counts only when its channel sum exceeds 45, so (15, 15, 15) is
                        // black. Each channel is cut to 16 levels and packed into 12 bits, which
                        // allows up to 4,096 buckets.
                        if (color.R + color.G + color.B > 45)
                        {
                            nonBlackSamples++;
                            colors.Add(((color.R / 16) << 8) | ((color.G / 16) << 4) | (color.B / 16));
                        }
                    }
                }
                // Saved only after analysis, so FrameHash can compare the bytes of consecutive
                // captures.
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                var ratio = totalSamples == 0 ? 0 : (double)nonBlackSamples / totalSamples;
                // A picture needs at least 2% non-black samples and at least 8 buckets. Out of
                // 14,400 samples, that means at least 288 non-black ones.
                var hasPicture = ratio >= 0.02 && colors.Count >= 8;
                return new VisualFrameProbe(hasPicture, ratio, colors.Count, path, "");
            }
        }
        catch (Exception ex)
        {
            // The error message is flattened to one line. The returned path may still hold an
            // earlier capture or nothing at all.
            return new VisualFrameProbe(false, 0, 0, path, ex.Message.ReplaceLineEndings(" "));
        }
    }

    /// <summary>
    /// Reports True when the file was removed or was already absent. It reports False for a blank
    /// path or when deletion throws.
    /// </summary>
    private static void DeleteSmokeArtifact(string path, string label, Action<string> report)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            report($"{label}Deleted=False");
            return;
        }
        var deleted = false;
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted = true;
            }
            else
            {
                deleted = true;
            }
        }
        catch
        {
        }
        report($"{label}Deleted={deleted}");
    }

    /// <summary>
    /// Prints the normalized search source and the result count, then the sources and episode
    /// counts for the first 50 results only. It returns 0 when the search found anything and 4
    /// otherwise. The key "source=" is used for both the search source and each line.
    /// </summary>
    private static async Task<int> RunListVideoSourcesAsync(string keyword, string searchSource)
    {
        try
        {
            var client = new HHKanClient();
            var videoSource = HHKanClient.NormalizeVideoSearchSource(searchSource);
            var results = await client.SearchAsync(keyword, videoSource);
            Console.WriteLine("source=" + videoSource);
            Console.WriteLine("searchCount=" + results.Count);
            foreach (var result in results.Take(50))
            {
                Console.WriteLine("title=" + result.Title);
                var sources = await client.GetSourcesAsync(result.Url);
                foreach (var source in sources)
                {
                    Console.WriteLine("source=" + source.Name + "; episodes=" + source.Episodes.Count);
                }
            }
            return results.Count > 0 ? 0 : 4;
        }
        catch (Exception ex)
        {
            Console.WriteLine("listVideoSources=failed");
            Console.WriteLine("error=" + ex.Message);
            return 4;
        }
    }

    /// <summary>
    /// Searches every source and, for each result, takes the first source with episodes, resolves
    /// its first episode and probes playback start under a 10-second cancellation. A failure in one
    /// result is counted and printed, and the run continues. The run returns 0 only when there were
    /// results and none failed, and 18 otherwise.
    /// </summary>
    private static async Task<int> RunResourcePlaybackSelfTestAsync(string keyword)
    {
        try
        {
            var client = new HHKanClient();
            var results = await client.SearchAsync(keyword, "all");
            Console.WriteLine("keyword=" + keyword);
            Console.WriteLine("searchCount=" + results.Count);
            var ok = 0;
            var failed = 0;
            for (var resultIndex = 0; resultIndex < results.Count; resultIndex++)
            {
                var result = results[resultIndex];
                var title = result.Title;
                try
                {
                    var sources = await client.GetSourcesAsync(result.Url);
                    var source = sources.FirstOrDefault(item => item.Episodes.Count > 0);
                    if (source == null)
                    {
                        failed++;
                        Console.WriteLine("resourceFailed=" + (resultIndex + 1) + "|" + title + "|no_sources");
                        continue;
                    }
                    var episode = source.Episodes[0];
                    var mediaUrl = await client.GetMediaUrlAsync(episode.Url);
                    using var probeTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    if (!await client.ProbeMediaStartAsync(mediaUrl, 10, probeTimeoutCts.Token))
                    {
                        failed++;
                        Console.WriteLine("resourceFailed=" + (resultIndex + 1) + "|" + title + "|" + source.Name + "|" + episode.Name + "|probe_failed");
                        continue;
                    }
                    ok++;
                    Console.WriteLine("resourceOk=" + (resultIndex + 1) + "|" + title + "|" + source.Name + "|episodes=" + source.Episodes.Count + "|mediaType=" + Utils.MediaType(mediaUrl) + "|fixedRoute=" + HHKanClient.IsAllowedHaozhuiVideoMediaUrl(mediaUrl));
                }
                catch (Exception ex)
                {
                    failed++;
                    Console.WriteLine("resourceFailed=" + (resultIndex + 1) + "|" + title + "|" + ex.Message);
                }
            }
            Console.WriteLine("resourcePlaybackOk=" + ok);
            Console.WriteLine("resourcePlaybackFailed=" + failed);
            return results.Count > 0 && failed == 0 ? 0 : 18;
        }
        catch (Exception ex)
        {
            Console.WriteLine("resourcePlaybackSelfTest=failed");
            Console.WriteLine("error=" + ex.Message);
            return 18;
        }
    }

    /// <summary>
    /// Checks the server-proxied search, the update info, a download of the first update-info URL
    /// into a unique temp file, and the live config. The exit code depends only on the downloaded
    /// JSON having a non-empty versionName; the other steps affect it only by throwing.
    /// </summary>
    private static async Task<int> RunServerSelfTestAsync(string keyword)
    {
        var updateProbePath = Path.Combine(Path.GetTempPath(), "pririria_update_download_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var client = new HaoZhuiApiClient();
            var results = await client.SearchWithServerProxyAsync(keyword);
            Console.WriteLine("serverSearchCount=" + results.Count);
            if (results.Count > 0) Console.WriteLine("serverFirstTitle=" + results[0].Title);
            var update = await client.GetDesktopUpdateInfoAsync();
            Console.WriteLine("desktopLatest=" + (update == null ? "none" : update.VersionName + "/" + update.VersionCode));
            await client.DownloadFileAsync(HaoZhuiApiClient.DesktopUpdateInfoUrls[0], updateProbePath);
            var updateText = await File.ReadAllTextAsync(updateProbePath);
            using var updateProbe = JsonDocument.Parse(updateText);
            // TryGetProperty and GetString throw when the root is not an object or the value is
            // not a string. That exception lands in the catch and yields 4.
            var updateDownloadOk = updateProbe.RootElement.TryGetProperty("versionName", out var versionNameElement)
                && !string.IsNullOrWhiteSpace(versionNameElement.GetString());
            Console.WriteLine("updateDownloadPinnedTls=" + updateDownloadOk);
            var live = await client.GetLiveConfigAsync();
            Console.WriteLine("liveConfigEnabled=" + live.Enabled);
            Console.WriteLine("liveSourceCount=" + live.Sources.Count);
            return updateDownloadOk ? 0 : 4;
        }
        catch (Exception ex)
        {
            Console.WriteLine("serverSelfTest=failed");
            Console.WriteLine("error=" + ex.Message);
            return 4;
        }
        finally
        {
            // Runs whether the checks pass or fail. File.Delete does nothing when the probe file
            // was never created.
            File.Delete(updateProbePath);
        }
    }
}
