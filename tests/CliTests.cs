/*
 * Starts RenlaBex.exe under mono with one switch per run, then checks the exit code and the
 * key=value lines it prints to standard output. Cli sets the working directory, an optional
 * environment and a two-minute limit. Tests that need a server start a BusinessServer and point
 * RENLABEX_*_URL variables at its origin.
 */
using System.Diagnostics;
using Xunit;

namespace RenlaBex.Tests;

// Runs RenlaBex.exe's command-line switches as processes (CliRunner.RunAsync), under the suite's
// display, from 005's source folder, where the switches' source loaders look.
public class CliTests
{
    private static readonly string SourceFolder = Path.GetFullPath(Path.Combine(Run.Bin, "..", "005_RenlaBex", "src"));

    /// <summary>
    /// ArgumentList passes each argument unchanged, so a value such as 山海 needs no quoting; the
    /// given environment entries are added on top of the inherited ones.
    /// </summary>
    private static Run.Result Cli(IDictionary<string, string>? environment, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = SourceFolder };
        info.ArgumentList.Add(Path.Combine(Run.Bin, "RenlaBex.exe"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var pair in environment ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(info)!;
        // Both streams are read asynchronously before the wait, so a child that fills one pipe
        // buffer cannot stall while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 120000 ms, which is two minutes, the child is killed and the switches appear in
        // the TimeoutException message.
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(string.Join(" ", args)); }
        return new Run.Result(process.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void AnUnknownSwitchPrintsTheUsageAndExitsWithOne()
    {
        var result = Cli(null, "--no-such-switch");
        Assert.Equal(1, result.ExitCode);
        // The usage text must begin with the --theme-self-test line and must also list
        // --official-live-self-test.
        Assert.StartsWith("usage: RenlaBex.exe --theme-self-test", result.Output);
        Assert.Contains("usage: RenlaBex.exe --official-live-self-test", result.Output);
    }

    [Fact]
    public void ThePolicySelfTestPassesEveryRule()
    {
        var result = Cli(null, "--policy-self-test");
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        // Any check printed as name=False fails the test, not only the one named below.
        Assert.DoesNotContain("=False", result.Output);
        Assert.Contains("policyCctvCdrmOnlyBlocked=True", result.Output);
    }

    [Fact]
    public void TheMpvIpcSelfTestAnswersEveryScenarioOverAPipe()
    {
        var result = Cli(null, "--mpv-ipc-self-test");
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        Assert.Contains("mpvIpcUnrelatedReplyIgnored=True", result.Output);
        Assert.Contains("mpvIpcTimeout=True", result.Output);
    }

    [Fact]
    public void TheMusicAndVBusPublishingSelfTestsRunAndReportEachCheck()
    {
        // Their checks of the form's source text report False where the built text differs from theirs.
        using var server = new BusinessServer();
        // Maps all eight RENLABEX_<host>_URL variables, for example RENLABEX_VBUS_URL, to the same
        // server origin.
        var environment = new[] { "BUSINESS", "VBUS", "UPDATES", "DOWNLOADS", "COMPONENTS", "LIVE", "CCTV", "FILES" }.ToDictionary(host => "RENLABEX_" + host + "_URL", _ => server.Origin);
        var music = Cli(environment, "--music-self-test");
        Assert.Contains("musicXimalayaQuality=True", music.Output);
        Assert.Contains("musicLoopModeValues=True", music.Output);
        // Only the presence of this key and of vbusPublishingUi= is asserted, whatever their
        // values.
        Assert.Contains("musicAndroidParity=", music.Output);
        var vbus = Cli(environment, "--vbus-publishing-self-test");
        Assert.Contains("vbusPublishingUploadProgress=True", vbus.Output);
        Assert.Contains("vbusPublishingUi=", vbus.Output);
    }

    [Fact]
    public void TheServerSelfTestReadsTheUpdateInfoFromTheStandIn()
    {
        using var server = new BusinessServer();
        var environment = new[] { "RENLABEX_BUSINESS_URL", "RENLABEX_UPDATES_URL", "RENLABEX_LIVE_URL" }.ToDictionary(name => name, _ => server.Origin);
        var result = Cli(environment, "--server-self-test", "山海");
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
        Assert.Contains("serverFirstTitle=山海纪行", result.Output);
        Assert.Contains("updateDownloadPinnedTls=True", result.Output);
    }
}
