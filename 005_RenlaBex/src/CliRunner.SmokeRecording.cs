/*
 * Records the screen with an external ffmpeg process during smoke tests and then disposes of the
 * recording. Start finds ffmpeg, builds a capture command (x11grab on Unix, gdigrab elsewhere,
 * optionally one window by title), launches it with redirected streams and reports its settings
 * through the caller's callback. The returned session must later be passed through
 * StopAndDeleteAsync. That call waits out the minimum duration, asks ffmpeg to quit or kills it,
 * reports elapsed time and file size, and then keeps or deletes the file. The three positional
 * records are plain data carriers.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex;

public static partial class CliRunner
{
    private sealed record VisualFrameProbe(
        bool HasPicture,
        double NonBlackRatio,
        int ColorBucketCount,
        string ScreenshotPath,
        string Error);

    private sealed record LiveStartupProbe(
        bool Ready,
        VisualFrameProbe? Visual,
        bool BufferingKnown,
        bool Buffering);

    private sealed record LiveLineVisualSummary(
        bool Stuck,
        string Cause,
        int Samples,
        int PictureSamples,
        int BufferingSamples,
        int AutoSwitches,
        int MaxSameFrameSeconds);

    private sealed class SmokeRecordingSession
    {
        private readonly Process _process;
        private readonly long _startedAt;
        private readonly int _minimumSeconds;
        private readonly bool _keepFile;

        private SmokeRecordingSession(Process process, string path, int minimumSeconds, bool keepFile)
        {
            _process = process;
            Path = path;
            _minimumSeconds = minimumSeconds;
            _keepFile = keepFile;
            // Taken after ffmpeg has started, from the monotonic tick counter, so wall-clock
            // changes do not distort the minimum-duration wait.
            _startedAt = Environment.TickCount64;
        }

        public string Path { get; }

        public static SmokeRecordingSession? Start(
            string prefix,
            int minimumSeconds,
            Action<string> report,
            bool keepFile = false,
            int minimumSecondsFloor = 120,
            string? windowTitle = null)
        {
            var ffmpeg = Utils.FindFfmpegPath();
            if (ffmpeg is null)
            {
                throw new InvalidOperationException("没有找到 ffmpeg，不能执行录屏测试。");
            }

            // The floor is clamped to at least 1 before taking the larger value. For example,
            // floor 120 with minimumSeconds 30 gives 120, while floor 0 with minimumSeconds 30
            // gives 30.
            var minimum = Math.Max(Math.Max(1, minimumSecondsFloor), minimumSeconds);
            // Passed to ffmpeg's -t so capture ends on its own even if the session is never
            // stopped. For example, a minimum of 120 gives a limit of 210 seconds.
            var limit = minimum + 90;
            // The prefix, process id and millisecond timestamp keep file names from colliding
            // across concurrent or repeated runs.
            var path = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"pririria_{prefix}_record_{Environment.ProcessId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.mp4");
            var startInfo = new ProcessStartInfo(ffmpeg)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Without Windows' gdigrab (Mono on X11), ffmpeg's x11grab records the whole display.
            var x11 = Environment.OSVersion.Platform == PlatformID.Unix;
            foreach (var argument in new[]
            {
                "-y",
                "-f", x11 ? "x11grab" : "gdigrab",
                "-framerate", "15",
                "-draw_mouse", "1",
                "-i", x11 ? Environment.GetEnvironmentVariable("DISPLAY") ?? ":0" : string.IsNullOrWhiteSpace(windowTitle) ? "desktop" : $"title={windowTitle}",
                "-t", limit.ToString(CultureInfo.InvariantCulture),
                "-pix_fmt", "yuv420p",
                path
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            var process = Process.Start(startInfo);
            if (process is null)
            {
                throw new InvalidOperationException("录屏进程启动失败。");
            }

            // Both redirected pipes are drained asynchronously so ffmpeg cannot block on a full
            // buffer. Failures here are ignored.
            try { process.BeginOutputReadLine(); } catch { }
            try { process.BeginErrorReadLine(); } catch { }
            report("recordingStarted=True");
            report($"recordingMinSeconds={minimum}");
            report($"recordingLimitSeconds={limit}");
            report($"recordingInput={(string.IsNullOrWhiteSpace(windowTitle) ? "desktop" : $"title={windowTitle}")}");
            report($"recordingPath={path}");
            return new SmokeRecordingSession(process, path, minimum, keepFile);
        }

        public async Task StopAndDeleteAsync(Action<string> report)
        {
            var elapsedMs = Math.Max(0, Environment.TickCount64 - _startedAt);
            var minimumMs = _minimumSeconds * 1000L;
            // Pads short runs up to the minimum, but only while ffmpeg is still alive. For
            // example, 30 s elapsed against a 120 s minimum delays 90000 ms, clamped to int range.
            if (elapsedMs < minimumMs && !_process.HasExited)
            {
                await Task.Delay((int)Math.Min(int.MaxValue, minimumMs - elapsedMs));
            }

            try
            {
                if (!_process.HasExited)
                {
                    try
                    {
                        // "q" on stdin is ffmpeg's quit command and lets it finalize the MP4. It
                        // then gets five seconds to exit, and write or timeout errors are
                        // swallowed.
                        await _process.StandardInput.WriteLineAsync("q");
                        await _process.StandardInput.FlushAsync();
                    }
                    catch
                    {
                    }
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    try
                    {
                        await _process.WaitForExitAsync(cts.Token);
                    }
                    catch
                    {
                    }
                }
                // Forced kill is the fallback when the graceful quit did not end the process in
                // time.
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    await _process.WaitForExitAsync();
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even if stopping threw. The elapsed time includes the padding wait, and the
                // byte count stays 0 if the file is missing or unreadable.
                var elapsed = Math.Max(0, Environment.TickCount64 - _startedAt);
                var bytes = 0L;
                try
                {
                    var info = new FileInfo(Path);
                    if (info.Exists) bytes = info.Length;
                }
                catch
                {
                }
                report($"recordingElapsedMs={elapsed}");
                report($"recordingBytes={bytes}");
                if (_keepFile)
                {
                    report("recordingKept=True");
                    report($"recordingFinalPath={Path}");
                }
                else
                {
                    // Without keepFile the recording is handed to DeleteSmokeArtifact under the
                    // "recording" label.
                    DeleteSmokeArtifact(Path, "recording", report);
                }
                // The process is disposed last, so the session cannot be stopped a second time.
                _process.Dispose();
            }
        }
    }
}
