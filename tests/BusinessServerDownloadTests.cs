namespace RenlaBex.Tests;

public class BusinessServerDownloadTests
{
    private sealed class Sink : IProgress<SubtitleComponents.Progress>
    {
        internal readonly List<string> States = [];
        public void Report(SubtitleComponents.Progress value) => States.Add(value.State);
    }

    [Fact]
    public async Task SubtitleModelsDownloadFromTheStandInThroughTheUpdatesHostSetting()
    {
        using var server = new BusinessServer();
        var root = Run.TempDir();
        using var manifest = typeof(SubtitleComponents).Assembly.GetManifestResourceStream("RenlaBex.SubtitleComponents.json")!;
        var components = new SubtitleComponents(root, Path.Combine(root, "legacy"), new StreamReader(manifest).ReadToEnd());
        var progress = new Sink();
        // Another test of this process may already have loaded the OCR runtime, which in the app
        // means a restart before a new download: start from a fresh process's state.
        typeof(SubtitleComponents).GetField("_loadedDirectory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        // The pinned https://updates.example/ base reaches the stand-in only through the setting,
        // over TLS that the client verifies against the machine's trusted local CA.
        Environment.SetEnvironmentVariable("RENLABEX_UPDATES_URL", server.Origin);
        try { await components.DownloadAsync(progress, CancellationToken.None); }
        finally { Environment.SetEnvironmentVariable("RENLABEX_UPDATES_URL", null); }
        Assert.True(components.Ready());
        Assert.Equal("下载完成", progress.States[^1]);
    }
}
