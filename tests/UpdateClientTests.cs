/*
 * Tests UpdateClient against UpdateHost, a loopback HTTP listener whose info JSON and package
 * bytes the test sets through Offer. Each test calls, in order, CheckAvailableUpdate, then
 * Download and Prepare, and then VerifyPreparedAfterShutdown or RollbackPreparedBeforeApply. All
 * of these take the same first argument, a generation number. The tests check that only a newer
 * versionCode is offered and that Download works only for the generation that ran the check. They
 * also check that a package whose SHA-256 differs from the offered hash is refused, both before
 * shutdown and after it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex.Tests;

// 新版尝鲜: UpdateClient against a local update host that serves the beta info and the installer.
public class UpdateClientTests
{
    // Answers GET /api/update/beta with the info and /api/update/beta/package with the package, one
    // request per connection, on 127.0.0.1 and an ephemeral port.
    private sealed class UpdateHost : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and BaseUrl reads that port back from
        /// LocalEndpoint once Start has run.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Info and Package are set by the test thread through Offer and read by the accept loop
        /// for each later request, so each request sees the offer that was last set.
        /// </summary>
        internal string Info = "";
        internal byte[] Package = [];
        internal string BaseUrl => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        internal UpdateHost()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Only the request line matters: its second space-separated token is the path.
                    // The loop after it reads the headers up to the blank line and throws them
                    // away.
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    while ((await reader.ReadLineAsync())?.Length > 0) { }
                    var body = path == "/api/update/beta" ? Encoding.UTF8.GetBytes(Info) : path == "/api/update/beta/package" ? Package : null;
                    // An unknown path gets a 404 with an empty body. Connection: close and one
                    // request per accepted client mean no keep-alive handling is needed.
                    var head = Encoding.ASCII.GetBytes((body is null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") +
                        "\r\nContent-Length: " + (body?.Length ?? 0) + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    if (body is not null) await stream.WriteAsync(body, 0, body.Length);
                }
            });
        }

        /// <summary>
        /// The advertised size and SHA-256 always come from package, but the bytes served can be
        /// replaced by served, which lets a test offer one installer and deliver another.
        /// versionCode is the running AppInfo.VersionCode plus versionCodeStep, so a step of -1
        /// offers an older build.
        /// </summary>
        internal void Offer(byte[] package, int versionCodeStep = 1, byte[]? served = null)
        {
            Package = served ?? package;
            Info = JsonSerializer.Serialize(new
            {
                channel = "beta", platform = "desktop", available = true, versionName = "2.0.1",
                versionCode = int.Parse(AppInfo.VersionCode) + versionCodeStep, buildId = "20270101000000001", fileName = "haozhui_beta.exe",
                packageSize = package.Length, packageSha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), changelog = new[] { "新功能" }
            });
        }

        public void Dispose() => listener.Stop();
    }

    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ stand-in installer bytes");

    [Fact]
    public async Task ANewerBetaIsOfferedDownloadedVerifiedAndRolledBack()
    {
        using var host = new UpdateHost();
        host.Offer(Installer);
        var data = Run.TempDir();

        // Generation 7 ties the check to the later Download, Prepare and Verify calls that pass
        // the same number.
        var check = await UpdateClient.CheckAvailableUpdate(7, host.BaseUrl, CancellationToken.None);
        Assert.True(check.Ok && check.Data!.Available);
        Assert.Equal("2.0.1", check.Data.Version);
        var download = await UpdateClient.Download(7, host.BaseUrl, CancellationToken.None);
        var stage = UpdateClient.AllocateStage();
        var prepared = await UpdateClient.Prepare(7, data, download.Data!, stage, CancellationToken.None);
        Assert.True(prepared.Ok);
        Assert.Equal(Installer, File.ReadAllBytes(prepared.Target));
        // Prepare leaves three files: the target with the exact installer bytes, a journal and a
        // config. The rollback below must remove all three.
        Assert.True(File.Exists(prepared.Journal));

        // Runs against the config written by Prepare and must report the same journal path.
        var verified = await UpdateClient.VerifyPreparedAfterShutdown(7, data, prepared.Target, prepared.Config);
        Assert.Equal(prepared.Journal, verified.Journal);

        UpdateClient.RollbackPreparedBeforeApply(prepared.Config, data);
        Assert.False(File.Exists(prepared.Target) || File.Exists(prepared.Journal) || File.Exists(prepared.Config));
    }

    [Fact]
    public async Task AnOlderBuildIsNotOfferedAndOnlyTheCheckedGenerationMayDownload()
    {
        using var host = new UpdateHost();
        host.Offer(Installer, versionCodeStep: -1);
        var check = await UpdateClient.CheckAvailableUpdate(1, host.BaseUrl, CancellationToken.None);
        Assert.True(check.Ok);
        Assert.False(check.Data!.Available);
        // With no newer build offered, the check succeeds but reports nothing available, and
        // Download for that same generation is refused.
        Assert.False((await UpdateClient.Download(1, host.BaseUrl, CancellationToken.None)).Ok);

        host.Offer(Installer);
        await UpdateClient.CheckAvailableUpdate(1, host.BaseUrl, CancellationToken.None);
        // The newer offer was checked under generation 1, so a download asked for under generation
        // 2 is refused.
        Assert.False((await UpdateClient.Download(2, host.BaseUrl, CancellationToken.None)).Ok);
    }

    [Fact]
    public async Task AnInstallerThatDiffersFromTheOfferIsRefusedBeforeAndAfterShutdown()
    {
        using var host = new UpdateHost();
        var data = Run.TempDir();
        // The served bytes differ from the offered installer by one byte, so their SHA-256 does
        // not match the offered hash and Prepare throws. TryDelete then removes the stage that was
        // allocated for the refused attempt.
        host.Offer(Installer, served: Encoding.ASCII.GetBytes("MZ stand-in installer bytez"));
        await UpdateClient.CheckAvailableUpdate(3, host.BaseUrl, CancellationToken.None);
        var download = await UpdateClient.Download(3, host.BaseUrl, CancellationToken.None);
        var refused = UpdateClient.AllocateStage();
        await Assert.ThrowsAsync<IOException>(() => UpdateClient.Prepare(3, data, download.Data!, refused, CancellationToken.None));
        refused.TryDelete();

        host.Offer(Installer);
        await UpdateClient.CheckAvailableUpdate(3, host.BaseUrl, CancellationToken.None);
        download = await UpdateClient.Download(3, host.BaseUrl, CancellationToken.None);
        var prepared = await UpdateClient.Prepare(3, data, download.Data!, UpdateClient.AllocateStage(), CancellationToken.None);
        // Overwriting the prepared target makes its hash differ from the one recorded at Prepare,
        // so verification after shutdown throws.
        File.WriteAllText(prepared.Target, "MZ replaced while the app shut down");
        await Assert.ThrowsAsync<IOException>(() => UpdateClient.VerifyPreparedAfterShutdown(3, data, prepared.Target, prepared.Config));
        // Verifying under generation 4 also throws, although generation 3 prepared the update.
        await Assert.ThrowsAsync<IOException>(() => UpdateClient.VerifyPreparedAfterShutdown(4, data, prepared.Target, prepared.Config));
        UpdateClient.RollbackPreparedBeforeApply(prepared.Config, data);
    }
}
