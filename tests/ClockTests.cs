/*
 * Tests HaozhuiClockGate's acceptance rules, NetworkTimeSync's parsing and its w32tm command
 * sequence through a faked command runner, the download of the clock sound set from a manifest,
 * the timer's default cue and quick countdown, and month ranges of the statistics filter. A static
 * constructor points XDG_DATA_HOME at a temporary folder and RENLABEX_DOWNLOADS_URL at a loopback
 * HttpListener before any test runs. That listener answers from the Served map, which the sound
 * test fills under a lock.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RenlaBex.Tests;

public class ClockTests
{
    // The clock folder and the downloads host are read once per process, so both point at this
    // test's own folder and server before any clock type is touched.
    private static readonly string Home = Run.TempDir();
    /// <summary>
    /// Maps a request path to its body for the loopback server, and a path missing from the map
    /// gets 404. It is locked because the listener loop reads it on another thread.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Served = new();
    private static readonly HttpListener Downloads;

    static ClockTests() => Downloads = StartDownloads();

    /// <summary>
    /// A /stripchart data line whose last field, 12.4992534, is the offset the parse test expects;
    /// its decimals use '.' whatever the culture.
    /// </summary>
    private const string Sample = "63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534";

    private static HttpListener StartDownloads()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        // Binds port 0 so the system picks a free loopback port, then reads that port and releases
        // it for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Set only after the listener has started, so the variable names a server that is already
        // live.
        Environment.SetEnvironmentVariable("RENLABEX_DOWNLOADS_URL", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () =>
        {
            // Serves until the listener stops. Each path is unescaped first, so the Chinese folder
            // names stored in Served match their percent-encoded form in requests.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
                byte[]? body;
                lock (Served) Served.TryGetValue(path, out body);
                // A path not in Served closes with 404 and no body, while a known path gets 200
                // and its whole stored body.
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public void GateDropsRepeatedSlotsAndHoldsBusyAndCooldown()
    {
        var gate = new HaozhuiClockGate();
        var now = new DateTimeOffset(2026, 9, 2, 12, 30, 0, TimeSpan.Zero);
        Assert.Equal(ClockGateResult.Accepted, gate.TryStart(ClockTrigger.Automatic, "slot", now));
        // The repeated slot is a duplicate even while busy; another request is refused as busy and
        // its slot stays open.
        Assert.Equal(ClockGateResult.Duplicate, gate.TryStart(ClockTrigger.Automatic, "slot", now));
        Assert.Equal(ClockGateResult.Busy, gate.TryStart(ClockTrigger.Automatic, "next", now));
        // After Finish, the new slot is refused as Cooldown at 999 ms and accepted at 1 s, so the
        // cooldown ends between the two.
        gate.Finish(now);
        Assert.Equal(ClockGateResult.Cooldown, gate.TryStart(ClockTrigger.Automatic, "next", now.AddMilliseconds(999)));
        Assert.Equal(ClockGateResult.Accepted, gate.TryStart(ClockTrigger.Automatic, "next", now.AddSeconds(1)));
        // A Preview while 'next' runs is Busy. After Finish, 'next' is a Duplicate a minute later
        // because its slot was already accepted, while a Shortcut, which has no slot, is accepted.
        Assert.Equal(ClockGateResult.Busy, gate.TryStart(ClockTrigger.Preview, "", now.AddSeconds(2)));
        gate.Finish(now.AddSeconds(2));
        Assert.Equal(ClockGateResult.Duplicate, gate.TryStart(ClockTrigger.Automatic, "next", now.AddMinutes(1)));
        Assert.Equal(ClockGateResult.Accepted, gate.TryStart(ClockTrigger.Shortcut, "", now.AddMinutes(1)));
    }

    [Fact]
    public void ManualRequestsYieldTenSecondsAroundTheHour()
    {
        // At 13:00, UTC+8, Shortcut and Manual requests are refused with AutomaticPriority 10
        // seconds either side of the hour and accepted at 11 seconds, so the window's edge lies
        // between 10 and 11 seconds; an Automatic request inside it is still accepted.
        var hour = new DateTimeOffset(2026, 9, 2, 13, 0, 0, TimeSpan.FromHours(8));
        Assert.Equal(ClockGateResult.AutomaticPriority, new HaozhuiClockGate().TryStart(ClockTrigger.Shortcut, "", hour.AddSeconds(-10)));
        Assert.Equal(ClockGateResult.AutomaticPriority, new HaozhuiClockGate().TryStart(ClockTrigger.Manual, "", hour.AddSeconds(10)));
        Assert.Equal(ClockGateResult.Accepted, new HaozhuiClockGate().TryStart(ClockTrigger.Manual, "", hour.AddSeconds(-11)));
        Assert.Equal(ClockGateResult.Accepted, new HaozhuiClockGate().TryStart(ClockTrigger.Preview, "", hour.AddSeconds(11)));
        Assert.Equal(ClockGateResult.Accepted, new HaozhuiClockGate().TryStart(ClockTrigger.Automatic, "13", hour.AddSeconds(-5)));
    }

    [Fact]
    public void OffsetIsReadFromTheRdtscSampleInAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses ',' as its decimal separator, so a culture-dependent parse would misread
            // 12.4992534; the original culture is restored in finally.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            var output = "Tracking time.test [192.0.2.1:123].\r\nCollecting 1 samples.\r\nRdtscStart,RdtscEnd,FileTime,RoundtripDelay,NtpOffset\r\n" + Sample + "\r\n";
            Assert.Equal(12.4992534, NetworkTimeSync.ParseOffset(output));
            // A positive offset reads as the local clock being slow and a negative one as fast;
            // below 0.001 s the text states that bound instead of a number.
            Assert.Equal("对时前本机比网络慢约12.5秒。", NetworkTimeSync.DescribeOffset(12.5));
            Assert.Equal("对时前本机比网络快约2.345秒。", NetworkTimeSync.DescribeOffset(-2.345));
            Assert.Contains("不足0.001秒", NetworkTimeSync.DescribeOffset(0.0001));
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // Rejected cases: an error code in place of data, NaN and Infinity offsets, a round-trip
        // delay of -1 or 11 in the fourth field, and empty output.
        foreach (var invalid in new[] { "1, 2, 3, 错误: 0x800705B4", "12:00:00, error: 0x800705B4", "1,2,3,0.1,NaN", "1,2,3,0.1,Infinity", "1,2,3,-1,5", "1,2,3,11,5", "" })
            Assert.Throws<InvalidOperationException>(() => NetworkTimeSync.ParseOffset(invalid));
        // Keeps the host before the comma and drops the line ending. A local clock, a value with a
        // switch, line break or scheme, and empty input all give ''.
        Assert.Equal("time.windows.com", NetworkTimeSync.NormalizeSource("time.windows.com,0x9\r\n"));
        Assert.All(new[] { "Local CMOS Clock", "host /resync", "host\r\nother", "", "https://time.test" },
            value => Assert.Equal("", NetworkTimeSync.NormalizeSource(value)));
    }

    /// <summary>
    /// Runs SynchronizeAsync with a fake runner that records each command line. sc.exe succeeds;
    /// the first /query returns firstQueryExit and firstSource, and later ones return finalSource
    /// once a /resync is recorded, firstSource before that. /stripchart returns sample, /resync
    /// returns resyncExit, and the configured server is configured.test.
    /// </summary>
    private static async Task<(NetworkTimeSync.Result? Result, List<string> Calls)> Synchronize(
        string sample = Sample, int resyncExit = 0, string finalSource = "time.test,0x9", string firstSource = "time.test,0x9", int firstQueryExit = 0)
    {
        var calls = new List<string>();
        var queries = 0;
        try
        {
            var result = await NetworkTimeSync.SynchronizeAsync((tool, args, token) =>
            {
                calls.Add(tool + " " + string.Join(" ", args));
                if (tool == "sc.exe") return Task.FromResult(new NetworkTimeSync.CommandResult(0, ""));
                return Task.FromResult(args[0] switch
                {
                    "/query" => ++queries == 1 ? new NetworkTimeSync.CommandResult(firstQueryExit, firstSource)
                        : new NetworkTimeSync.CommandResult(0, calls.Any(call => call.Contains("/resync")) ? finalSource : firstSource),
                    "/stripchart" => new NetworkTimeSync.CommandResult(0, sample),
                    "/resync" => new NetworkTimeSync.CommandResult(resyncExit, ""),
                    _ => throw new InvalidOperationException("unexpected command"),
                });
            }, () => "configured.test,0x9", CancellationToken.None);
            return (result, calls);
        }
        catch (InvalidOperationException) { return (null, calls); }
    }

    [Fact]
    public async Task SyncMeasuresThenResyncsOnceAndReportsTheMeasuredOffset()
    {
        var (result, calls) = await Synchronize();
        // The order is: read the source, measure against its host time.test, resync once, then
        // read the source again to confirm it.
        Assert.Equal(new[] { "w32tm.exe /query /source", "w32tm.exe /stripchart /computer:time.test /samples:1 /dataonly /rdtsc", "w32tm.exe /resync", "w32tm.exe /query /source" }, calls);
        Assert.Equal(12.4992534, result!.NetworkOffsetSeconds);
        var before = new DateTimeOffset(2026, 9, 7, 12, 0, 0, TimeSpan.FromHours(8));
        // Here the Result is built directly: a -5 offset is reported as the local clock being
        // about 5 seconds fast, and both times are printed as yyyy年MM月dd日 HH:mm:ss.
        var message = new NetworkTimeSync.Result(before, before.AddSeconds(35), -5).Message;
        Assert.Contains("对时前本机时间：2026年09月07日 12:00:00", message);
        Assert.Contains("对时后本机时间：2026年09月07日 12:00:35", message);
        Assert.Contains("本机比网络快约5秒", message);
    }

    [Fact]
    public async Task SyncFailuresNeverReportSuccessAndNeverChangeTheConfiguration()
    {
        // An unreadable sample stops the sync before any /resync; a failing resync, and a final
        // source other than time.test, also give no result.
        var noSample = await Synchronize(sample: "12:00:00, error: 0x800705B4");
        Assert.Null(noSample.Result);
        Assert.DoesNotContain(noSample.Calls, call => call.Contains("/resync"));
        Assert.Null((await Synchronize(resyncExit: 1)).Result);
        Assert.Null((await Synchronize(finalSource: "other.test")).Result);
        // A stopped service is started once; a service without a network source is measured
        // against the configured server.
        var stopped = await Synchronize(firstQueryExit: 1);
        Assert.NotNull(stopped.Result);
        Assert.Single(stopped.Calls, "sc.exe start W32Time");
        // Local CMOS Clock normalizes to '', so the sync measures the host from the configuration
        // callback, and the final source has to match that host.
        var unsynchronized = await Synchronize(firstSource: "Local CMOS Clock", finalSource: "configured.test,0x9");
        Assert.NotNull(unsynchronized.Result);
        Assert.Contains("w32tm.exe /stripchart /computer:configured.test /samples:1 /dataonly /rdtsc", unsynchronized.Calls);
        // No run, whether it succeeds or fails, issues a /config command.
        Assert.All(noSample.Calls.Concat(stopped.Calls).Concat(unsynchronized.Calls), call => Assert.DoesNotContain("/config", call));
    }

    [Fact]
    public async Task ClockSoundsComeFromTheManifestIntoTheClockFolder()
    {
        // 116 files in all: 24 整点 and 24 时 clips for hours 0 to 23, 59 分 clips named 01 to 59, and
        // nine 音效 clips.
        var files = Enumerable.Range(0, 24).SelectMany(hour => new[] { $"整点/{hour}.mp3", $"时/{hour}.mp3" })
            .Concat(Enumerable.Range(1, 59).Select(minute => $"分/{minute:00}.mp3"))
            .Concat(new[] { "信息提示音3", "现在", "凌晨", "清晨", "早上", "上午", "中午", "下午", "晚上" }.Select(name => $"音效/{name}.mp3"))
            .ToDictionary(path => path, path => Encoding.UTF8.GetBytes("clip " + path));
        // Each manifest entry carries the path, the byte size and the uppercase hex SHA-256 of the
        // body as served.
        var manifest = "{\"version\":\"1\",\"files\":[" + string.Join(",", files.Select(file =>
            $"{{\"path\":\"{file.Key}\",\"size\":{file.Value.Length},\"sha256\":\"{Convert.ToHexString(SHA256.HashData(file.Value))}\"}}")) + "]}";
        lock (Served)
        {
            foreach (var file in files) Served["/haozhui_clock/" + file.Key] = file.Value;
            Served["/haozhui_clock/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
            // One clip that does not match its hash fails the download and leaves no manifest.
            Served["/haozhui_clock/分/07.mp3"] = Encoding.UTF8.GetBytes("clip 分/08.mp3");
        }
        // The repository's root lies under Home because XDG_DATA_HOME was set in the static
        // constructor.
        Assert.StartsWith(Home, HaozhuiClockMaterialRepository.RootDirectory);
        await Assert.ThrowsAsync<InvalidDataException>(() => HaozhuiClockMaterialRepository.EnsureReadyAsync());
        Assert.False(HaozhuiClockMaterialRepository.IsComplete());
        lock (Served) Served["/haozhui_clock/分/07.mp3"] = files["分/07.mp3"];
        var reported = 0;
        // SynchronousProgress runs each report on the reporting thread, unlike Progress<T>, so
        // reported holds the final count when the await returns; one report per file gives 116.
        await HaozhuiClockMaterialRepository.EnsureReadyAsync(new SynchronousProgress(_ => reported++));
        Assert.Equal(116, reported);
        Assert.True(HaozhuiClockMaterialRepository.IsComplete());
        Assert.Equal(files["时/13.mp3"], File.ReadAllBytes(HaozhuiClockMaterialRepository.LocalFile("时/13.mp3")));
    }

    private sealed class SynchronousProgress(Action<HaozhuiClockDownloadProgress> report) : IProgress<HaozhuiClockDownloadProgress>
    {
        public void Report(HaozhuiClockDownloadProgress value) => report(value);
    }

    [Fact]
    public async Task TimerDefaultCuePlaysThroughMciThenSpeaks()
    {
        var spoken = new List<string>();
        var errors = new List<string>();
        using var audio = new ClockTimerAudio(spoken.Add, () => { }, errors.Add);
        audio.Cue("", 1, "已计时1分钟");
        // Polls for speech every 50 ms for up to 200 rounds, which is about ten seconds, before
        // asserting.
        for (var waited = 0; spoken.Count == 0 && waited < 200; waited++) await Task.Delay(50);
        Assert.Empty(errors);
        Assert.Equal(new[] { "已计时1分钟" }, spoken);
        using var resource = typeof(ClockTimerAudio).Assembly.GetManifestResourceStream("RenlaBex.Assets.Sounds.timer_interval.wav")!;
        // The default cue is written into ClockTimerRuntime.Root under a name built from the
        // SHA-256 of the embedded timer_interval.wav.
        Assert.True(File.Exists(Path.Combine(ClockTimerRuntime.Root, "default-" + Convert.ToHexString(SHA256.HashData(resource)) + ".wav")));
    }

    [Fact]
    public async Task QuickCountdownStartsAndKeepsTheRecordWhenStopped()
    {
        // The timer window's start and stop buttons run these commands of its runtime.
        var spoken = new List<string>();
        using var runtime = new ClockTimerRuntime(spoken.Add, () => { }, Path.Combine(Run.TempDir(), "timer.json"));
        // QuickDuration's value is passed on as invariant-culture text, so the digits do not
        // depend on the machine's culture.
        await runtime.StartQuick(ClockTimerPolicy.QuickDuration("600", false).ToString(CultureInfo.InvariantCulture));
        var run = runtime.Store.Current;
        Assert.NotNull(run);
        // Stopping by the run's id clears the current run and keeps exactly one history record.
        await runtime.Stop(run!.Id);
        Assert.Null(runtime.Store.Current);
        Assert.Equal(1, runtime.Store.HistoryCount);
        Assert.Contains(spoken, text => text.Contains("开始"));
    }

    [Fact]
    public void StatisticsMonthsEndOnTheirLastDay()
    {
        // On 2024-03-15, choice 4 resolves to the previous month; 2024 is a leap year, so February
        // ends on the 29th.
        var range = ClockTimerDateFilter.Resolve(4, new DateTime(2024, 3, 15));
        Assert.Equal("2024-02-01 至 2024-02-29", range.Label);
        var lastEvening = new DateTimeOffset(2024, 2, 29, 23, 30, 0, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds();
        // Contains takes the time zone from the caller. At UTC+8, 23:30 on 29 February is inside
        // the range, and one hour later, 00:30 on 1 March, is outside it.
        var beijing = TimeZoneInfo.CreateCustomTimeZone("UTC+8", TimeSpan.FromHours(8), "UTC+8", "UTC+8");
        Assert.True(range.Contains(lastEvening, beijing));
        Assert.False(range.Contains(lastEvening + 3_600_000, beijing));
    }
}
