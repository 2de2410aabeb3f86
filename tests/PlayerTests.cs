namespace RenlaBex.Tests;

// 好追's player: an episode of the business stand-in plays through mpv in the player window, the
// form's pause and seek act on it, and its end starts the next episode (the form in a fresh
// AppDomain, signed in with VIP granted by the stand-in's test administration); a local video goes
// on to the next file of its folder.
public class PlayerTests
{
    [Fact]
    public async Task AnEpisodePlaysInThePlayerWindowPausesAndSeeksAndItsEndStartsTheNext()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() });
        var detail = server.Origin + "/pririria_api/public/index.php/api/video/detail?source=hhkan&url=shanhai";
        var result = AccountTests.InFreshDomain(server, driver => driver.PlayPauseSeekToTheNextEpisode("13800000001", "renlabex-test", detail));
        Assert.Equal(["需要登录账号后才能播放", "True", "mpv True True", "pause True", "seek True", "第2集"], result);
    }

    // A local video (本地视频 → a folder → Enter on its first file) goes on to the folder's next file
    // on 下一集 (Ctrl+PgDn), which shares its start with the end's and 上一集's.
    [Fact]
    public void NextEpisodeFromALocalVideoPlaysTheFoldersNextFile()
    {
        using var server = new BusinessServer();
        var folder = Run.TempDir();
        foreach (var name in new[] { "1.mp4", "2.mp4" })
            System.Diagnostics.Process.Start("ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=10:size=160x120 -pix_fmt yuv420p \"{Path.Combine(folder, name)}\"")!.WaitForExit();
        var result = AccountTests.InFreshDomain<MainWindowDriver, string[]>(server, driver => driver.PlayALocalVideoThenTheNext(folder));
        Assert.Equal(["1.mp4", "2.mp4"], result);
    }

    // The Applications key (or Shift+F10) opens the player window's operation menu, the only way to
    // 开启字幕识别; choosing it calls the form's subtitle switch.
    [Fact]
    public void TheApplicationsKeyOpensThePlayersMenuAndItTurnsSubtitlesOn()
    {
        var subtitles = false;
        using var player = new WinFormsPlayerForm(() => { }, _ => { }, _ => { }, _ => { }, () => { }, () => { }, _ => Task.CompletedTask, () => true,
            () => { }, () => { }, () => { }, () => { }, () => { }, (_, _) => false, () => "播放倍速", () => subtitles = !subtitles, () => subtitles);
        player.Show();
        string[] seen = [];
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<OperationMenuDialog>().FirstOrDefault(f => f.Visible) is not { } menu) return;
            timer.Stop();
            seen = [menu.Text, .. menu.Choices.Items.Cast<object>().Select(item => item.ToString()!)];
            menu.Choices.SelectedIndex = Array.IndexOf(seen, "开启字幕识别") - 1;
            menu.ActivateSelection();
        };
        timer.Start();
        var message = Message.Create(player.Handle, 0x100, (IntPtr)(int)Keys.Apps, IntPtr.Zero);
        player.PreProcessMessage(ref message);
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !subtitles && DateTime.UtcNow < deadline; Thread.Sleep(20)) Application.DoEvents();
        Assert.Equal(["播放器操作菜单", "跳过片头片尾", "播放倍速", "开启字幕识别", "查看当前播放进度"], seen);
        Assert.True(subtitles);
    }
}
