/*
 * Runs HaoZhuiInstallerAudio.exe as a separate process and checks its exit codes: 2 for missing or
 * bad arguments, and 1 for an asset it can't play or verify.
 */
namespace RenlaBex.Tests;

// HaoZhuiInstallerAudio.exe run as 005 runs it, with its own exit codes.
public class InstallerAudioTests
{
    /// <summary>
    /// No arguments, the asset alone, a non-numeric process id, and ids of -1 and 0 all end with 2.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 2)]
    [InlineData(new[] { "asset.bin" }, 2)]
    [InlineData(new[] { "asset.bin", "not-a-pid" }, 2)]
    [InlineData(new[] { "asset.bin", "-1" }, 2)]
    [InlineData(new[] { "asset.bin", "0" }, 2)]
    public void BadArgumentsExitWithTwo(string[] args, int expected)
    {
        Assert.Equal(expected, Run.Program("HaoZhuiInstallerAudio.exe", args).ExitCode);
    }

    [Fact]
    public void AnyAssetEndsInOneWithThePlaceholderKeys()
    {
        var asset = Path.Combine(Run.TempDir(), "music.bin");
        // 96 bytes: the 8-byte ASCII header, then zeros.
        var envelope = new byte[96];
        Encoding.ASCII.GetBytes("HZRES001").CopyTo(envelope, 0);
        File.WriteAllBytes(asset, envelope);
        var stop = asset + ".stop";
        // The test's own process id serves as a live pid, and the stop path is one the test never
        // creates.
        Assert.Equal(1, Run.Program("HaoZhuiInstallerAudio.exe", asset, Environment.ProcessId.ToString(), stop).ExitCode);
        Assert.Equal(1, Run.Program("HaoZhuiInstallerAudio.exe", "--verify", asset).ExitCode);
    }
}
