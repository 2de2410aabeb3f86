using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RenlaBex.Tests;

// The optional components (stubs/components) downloaded from the business-server stand-in with the
// manifests 005 embeds: 斗地主's game and audio, 象棋's engine, the radio catalog.
public sealed class GamesTests : IDisposable
{
    private static readonly string[] Hosts = { "RENLABEX_COMPONENTS_URL", "RENLABEX_DOWNLOADS_URL" };
    private readonly BusinessServer server = new();
    private readonly string root = Path.Combine(Path.GetTempPath(), "renlabex-games-" + Guid.NewGuid().ToString("N"));
    private readonly string?[] saved = Hosts.Select(Environment.GetEnvironmentVariable).ToArray();

    public GamesTests()
    {
        foreach (var host in Hosts) Environment.SetEnvironmentVariable(host, server.Origin);
    }

    public void Dispose()
    {
        for (var i = 0; i < Hosts.Length; i++) Environment.SetEnvironmentVariable(Hosts[i], saved[i]);
        server.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    private static string Manifest(string name)
    {
        using var reader = new StreamReader(typeof(OptionalComponentStore).Assembly.GetManifestResourceStream(name)!);
        return reader.ReadToEnd();
    }

    private async Task<XiangqiEngine> EngineAsync()
    {
        var store = new OptionalComponentStore(root, Manifest("RenlaBex.OptionalAssets.json"));
        var directory = Path.GetDirectoryName(await store.EnsureXiangqiAsync(CancellationToken.None))!;
        XiangqiEngine.Verify(directory, CancellationToken.None);
        var engine = new XiangqiEngine();
        engine.UseDirectory(directory);
        return engine;
    }

    [Fact]
    public async Task DoudizhuGameAndAudioDownload()
    {
        var store = new OptionalComponentStore(root, Manifest("RenlaBex.OptionalAssets.json"));
        var game = await store.EnsureGameAsync(CancellationToken.None);
        Assert.Equal("HaozhuiDoudizhu.exe", Path.GetFileName(game));
        Assert.True(File.Exists(game));
        var audio = new DoudizhuAssets(root, Manifest("RenlaBex.DoudizhuAudio.json"));
        await audio.EnsureAsync(new Progress<int>(), CancellationToken.None);
        Assert.True(audio.Ready());
    }

    [Fact]
    public void DoudizhuStartsTheGameAndSpeaksTheFirstDeal()
    {
        // The form downloads into LocalApplicationData (XDG_DATA_HOME under Mono), through a store made once per
        // AppDomain: it runs in a fresh one.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        try
        {
            var spoken = AccountTests.InFreshDomain<GamesDriver, string[]>(server, driver => driver.FirstDeal());
            Assert.Contains(spoken, text => Regex.IsMatch(text, "^新的一局，你的17张牌：(.+，){16}[^，]+；底牌3张"));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }

    [Fact]
    public async Task XiangqiEngineAnswersTheGivenPosition()
    {
        using var engine = await EngineAsync();
        // After red's cannon moves to the centre, the answer is black's: from black's half (ranks 5 to 9).
        Assert.Matches("^[a-i][5-9][a-i][0-9]$", await engine.ThinkAsync("1:0:h2e2"));
        // Black to move and mated: the rule decides the game for red without a search.
        Assert.Equal("red", await engine.ThinkAsync("2:0:c0e2 h7h0 i0h0 a9a7 b2b9 b7b2 h2b2 a7h7 h0h7 a6a5 b0c2 g6g5 b2b6 f9e8 b6e6 g9e7 h7h8 i9i7 h8h9"));
    }

    [Fact]
    public void RadioCatalogDownloadsAndSearches()
    {
        // What --radio-self-test asks of the catalog, then a search through the embedded index.
        Assert.True(RadioStationCatalog.Categories().Count >= 30);
        Assert.True(RadioStationCatalog.Stations().Count >= 2000);
        var hits = RadioStationCatalog.Search("北京");
        Assert.Equal(64, hits.Count);
        Assert.All(hits, station => Assert.Equal("北京", station.Category));
    }
}

public sealed class ProtectedAssetTests
{
    [Fact]
    public void ProtectedAssetsStayUndecoded()
    {
        // The keys are placeholders and no protected file ships: the players get no sound file and go on silent.
        Assert.False(ProtectedAssetStore.TryCreateTemporaryAudio("startup_connection.wav", out var path));
        Assert.Equal("", path);
        Assert.ThrowsAny<Exception>(() => ProtectedAssetStore.ReadBytes("admin_message.mp3"));
    }
}

/// <summary>Runs in the test's AppDomain: 斗地主's form, shown with the X focus and the pointer on it.</summary>
public sealed class GamesDriver : MarshalByRefObject
{
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XWarpPointer(IntPtr display, IntPtr source, IntPtr target, int sx, int sy, uint width, uint height, int x, int y);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

    /// <summary>Opens 斗地主 and waits for the first deal to be spoken; returns what the form gave to speak.</summary>
    public string[] FirstDeal()
    {
        var spoken = new List<string>();
        using var form = new DoudizhuForm(text => { lock (spoken) spoken.Add(text); }, () => { }, () => Task.FromResult(true), () => true);
        form.Show();
        Application.DoEvents();
        // No window manager runs here: the form takes the X focus (windows other tests left may hold it) and the
        // pointer, which makes it the foreground window.
        var display = XOpenDisplay(IntPtr.Zero);
        XSetInputFocus(display, form.Handle, 2, IntPtr.Zero);
        var centre = form.PointToScreen(new Point(form.ClientSize.Width / 2, form.ClientSize.Height / 2));
        XWarpPointer(display, IntPtr.Zero, XDefaultRootWindow(display), 0, 0, 0, 0, centre.X, centre.Y);
        XCloseDisplay(display);
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline && !spoken.Any(text => text.StartsWith("新的一局")); Thread.Sleep(20))
            Application.DoEvents();
        lock (spoken) return [.. spoken];
    }
}
