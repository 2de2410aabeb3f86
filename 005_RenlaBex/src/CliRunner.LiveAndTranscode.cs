/*
 * Runs two command-line self-tests that print key=value diagnostics and return a process exit
 * code. The live test loads the channel catalog through the online client and reports counts for
 * three named categories. It then fetches lines for one chosen channel from the central category
 * and one from the third category, and combines counts, ordering and fetch results into one
 * pass/fail code. The audio test makes a sample m4a with ffmpeg and serves it once from a loopback
 * listener. The download service fetches that URL and converts it to mp3, and the temporary folder
 * is deleted afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Returns 0 only when every check passes, and 5 on any failed check or thrown exception.
    /// </summary>
    public static async Task<int> RunLiveSelfTestAsync()
    {
        try
        {
            var apiClient = new HaoZhuiApiClient();
            var client = new OnlineTvClient(apiClient);
            var sw = Stopwatch.StartNew();
            var catalog = await client.LoadCatalogAsync();
            sw.Stop();
            Console.WriteLine($"catalogLoadMs={sw.ElapsedMilliseconds}");
            Console.WriteLine($"enabledLiveSourceCount={catalog.EnabledSourceCount}");
            Console.WriteLine($"loadedLiveSourceCount={catalog.LoadedSourceCount}");
            Console.WriteLine($"categoryCount={catalog.Categories.Count}");
            Console.WriteLine($"allChannelCount={catalog.AllChannels.Count}");
            Console.WriteLine($"localAreaCount={catalog.LocalAreas.Count}");

            // Categories are matched by exact name, and a missing one becomes null. It then counts
            // as 0, which fails the central and third-category thresholds below.
            var central = catalog.Categories.FirstOrDefault(c => c.Name == "中央台");
            var satellite = catalog.Categories.FirstOrDefault(c => c.Name == "卫视台");
            var hmt = catalog.Categories.FirstOrDefault(c => c.Name == "港澳台");
            Console.WriteLine($"centralChannelCount={central?.Channels.Count ?? 0}");
            Console.WriteLine($"satelliteChannelCount={satellite?.Channels.Count ?? 0}");
            Console.WriteLine($"hmtChannelCount={hmt?.Channels.Count ?? 0}");

            var first = catalog.AllChannels.FirstOrDefault(c => c.Lines.Count > 0);
            Console.WriteLine($"firstPlayableChannel={first?.Name}");
            Console.WriteLine($"firstPlayableLineCount={first?.Lines.Count ?? 0}");

            // If the central category is missing or has no CCTV-1 entry, the first channel of the
            // whole catalog is used instead.
            var dynamicChannel = central?.Channels.FirstOrDefault(c => c.Name.Contains("CCTV-1", StringComparison.Ordinal))
                                 ?? catalog.AllChannels.FirstOrDefault();
            var dynamicLines = dynamicChannel is null
                ? Array.Empty<LiveLine>()
                : await client.FetchLinesForChannelAsync(dynamicChannel);
            Console.WriteLine($"dynamicLiveChannel={dynamicChannel?.Name}");
            Console.WriteLine($"dynamicLiveLineCount={dynamicLines.Count}");
            Console.WriteLine($"dynamicFirstLineLabel={dynamicLines.FirstOrDefault()?.Label}");

            // FindIndex returns -1 when no label matches.
            var list720 = dynamicLines.ToList().FindIndex(l => l.Label.Contains("720", StringComparison.OrdinalIgnoreCase));
            var list1080 = dynamicLines.ToList().FindIndex(l => l.Label.Contains("1080", StringComparison.OrdinalIgnoreCase));
            // Passes if either label is absent or the 720 line comes first. With 720 at index 2
            // and 1080 at index 0 it fails; with 720 at 0 and no 1080 (-1) it passes.
            var balanced = list720 < 0 || list1080 < 0 || list720 < list1080;
            Console.WriteLine($"dynamicBalancedLineFirst={balanced}");

            var hmtChannel = hmt?.Channels.FirstOrDefault(c => c.Name == "RTHK TV 31 港台電視31")
                             ?? hmt?.Channels.FirstOrDefault();
            var hmtLines = hmtChannel is null ? Array.Empty<LiveLine>() : await client.FetchLinesForChannelAsync(hmtChannel);
            Console.WriteLine($"hmtLiveChannel={hmtChannel?.Name}");
            Console.WriteLine($"hmtLiveLineCount={hmtLines.Count}");

            // A null chosen channel skips its line-count check, but an empty catalog or fewer than
            // 45 central or 35 third-category channels fails.
            var ok = catalog.AllChannels.Count > 0
                     && (central?.Channels.Count ?? 0) >= 45
                     && (hmt?.Channels.Count ?? 0) >= 35
                     && balanced
                     && (dynamicChannel is null || dynamicLines.Count > 0)
                     && (hmtChannel is null || hmtLines.Count > 0);
            return ok ? 0 : 5;
        }
        catch (Exception ex)
        {
            Console.WriteLine("liveSelfTest=failed");
            Console.WriteLine($"error={ex.Message}");
            return 5;
        }
    }

    /// <summary>
    /// Returns 0 on success and 15 for a missing ffmpeg, a failed generation, a bad output or any
    /// exception.
    /// </summary>
    public static async Task<int> RunAudioTranscodeSelfTestAsync()
    {
        var ffmpeg = Utils.FindFfmpegPath();
        if (ffmpeg is null)
        {
            Console.WriteLine("audioTranscodeFfmpeg=False");
            return 15;
        }

        // The process id in the folder name keeps runs in different processes apart.
        var tempDir = Path.Combine(Path.GetTempPath(), "PririRiaAudioTranscodeSelfTest_" + Environment.ProcessId);
        var sourcePath = Path.Combine(tempDir, "sample.m4a");
        TcpListener? listener = null;
        try
        {
            Directory.CreateDirectory(tempDir);
            if (!RunFfmpegGenerateM4a(ffmpeg, sourcePath))
            {
                Console.WriteLine("audioTranscodeGenerateM4a=False");
                return 15;
            }

            var body = await File.ReadAllBytesAsync(sourcePath).ConfigureAwait(false);
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The server is started before the download so the request finds a listener. It is
            // awaited afterwards so server errors reach the catch block.
            var serverTask = ServeOneAudioResponseAsync(listener, body);
            var svc = new EpisodeDownloadService();
            var output = await svc.DownloadAudioMediaAsMp3Async(
                $"http://127.0.0.1:{port}/sample.m4a",
                new DirectoryInfo(tempDir),
                "transcoded",
                "默认品质",
                ".m4a").ConfigureAwait(false);
            await serverTask.ConfigureAwait(false);
            // Refresh makes Exists and Length reflect the file as the conversion left it.
            output.Refresh();
            // Both the file name and the header-sniffed type must say mp3, and the file must be
            // non-empty.
            var ok = output.Exists
                     && output.Extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                     && EpisodeDownloadService.AudioExtensionFromHeader(output).Equals(".mp3", StringComparison.OrdinalIgnoreCase)
                     && output.Length > 0;
            Console.WriteLine("audioTranscodeFfmpeg=True");
            Console.WriteLine("audioTranscodeMp3=" + ok);
            Console.WriteLine("audioTranscodeOutput=" + output.Name);
            return ok ? 0 : 15;
        }
        catch (Exception ex)
        {
            Console.WriteLine("audioTranscodeError=" + ex.GetType().Name + ":" + ex.Message);
            return 15;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the result code or the original
            // exception.
            try { listener?.Stop(); } catch { }
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch { }
        }
    }
}
