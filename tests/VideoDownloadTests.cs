using System.Reflection;

namespace RenlaBex.Tests;

// 好追's episode download and batch download through WinFormsMainForm's own methods against the
// business stand-in, with VIP granted through its test administration. The business origin is
// read once per AppDomain, so the form runs in a fresh one started while the host settings name
// the stand-in.
public class VideoDownloadTests
{
    [Fact]
    public async Task AnEpisodeAndABatchOfTwoDownloadIntoTheFolderAndShowInTheManager()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() });
        string[] hosts = ["RENLABEX_BUSINESS_URL", "RENLABEX_UPDATES_URL", "RENLABEX_DOWNLOADS_URL", "RENLABEX_LIVE_URL", "RENLABEX_FILES_URL"];
        foreach (var host in hosts) Environment.SetEnvironmentVariable(host, server.Origin);
        var root = Run.TempDir();
        string[] rows;
        try
        {
            var domain = AppDomain.CreateDomain("download-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            var driver = (DownloadDriver)domain.CreateInstanceAndUnwrap(typeof(DownloadDriver).Assembly.FullName!, typeof(DownloadDriver).FullName!);
            rows = driver.DownloadFirstEpisodeThenBoth("13800000001", "renlabex-test", root);
        }
        finally
        {
            foreach (var host in hosts) Environment.SetEnvironmentVariable(host, null);
        }

        // The single download's dialog ended at 100 %; the batch's 第1集 took a free name beside the
        // first and replaced its record, so the manager lists the batch's two files; each is the
        // playlist's segments joined into an MP4.
        Assert.Equal("100", rows[0]);
        Assert.Equal(["山海纪行 - 第1集 (2).mp4", "山海纪行 - 第2集.mp4"], rows.Skip(1).OrderBy(name => name, StringComparer.Ordinal));
        var files = Directory.GetFiles(Path.Combine(root, "好好看"));
        Assert.Equal(3, files.Length);
        Assert.All(files, file => Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(file), 4, 4)));
    }
}

/// <summary>Runs in the test's AppDomain: the form, its download dialogs and a timer that ends them.</summary>
public sealed class DownloadDriver : MarshalByRefObject
{
    private static readonly BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Signs in, opens 山海纪行's 高清线路 (an HLS playlist) as Enter on the result and the line would, downloads 第1集,
    /// then both episodes as one batch. Returns the single download's last progress value, then the
    /// file names of the manager's successful records.
    /// </summary>
    public string[] DownloadFirstEpisodeThenBoth(string phone, string password, string root)
    {
        var data = new LocalDataStore(Run.TempDir());
        data.SaveSession(new HaoZhuiApiClient().LoginAsync(phone, password).GetAwaiter().GetResult().Session);
        data.SaveSettings(data.LoadSettings() with { DownloadRootDir = root, DownloadRootDirConfirmed = true });
        using var form = new WinFormsMainForm(data);
        T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
        Task Call(string name, params object[] args) => (Task)typeof(WinFormsMainForm).GetMethod(name, Member)!.Invoke(form, args)!;
        var list = Field<ListBox>("_list");
        var results = new HHKanClient().SearchAsync("山海", "hhkan").GetAwaiter().GetResult();
        typeof(WinFormsMainForm).GetField("_results", Member)!.SetValue(form, results.ToList());
        var mode = typeof(WinFormsMainForm).GetField("_mode", Member)!;
        mode.SetValue(form, Enum.Parse(mode.FieldType, "Results"));
        list.Items.Add(results[0].Title);
        list.SelectedIndex = 0;
        Pump(form, () => Call("ActivateSelectionAsync"));
        list.SelectedIndex = 0;
        Pump(form, () => Call("ActivateSelectionAsync"));
        var episodes = Field<SourceLine>("_currentSource").Episodes;
        list.SelectedIndex = 0;
        var percent = "";
        Pump(form, () => Call("DownloadSelectedEpisodeAsync"), dialog =>
        {
            var bar = dialog.Controls.OfType<ProgressBar>().SingleOrDefault();
            if (bar is null || !dialog.Controls.OfType<Label>().Any(label => label.Text.StartsWith("下载完成", StringComparison.Ordinal))) return false;
            percent = bar.Value.ToString();
            return true;
        });
        Pump(form, () => Call("DownloadEpisodeBatchAsync", new List<(int, Episode)> { (0, episodes[0]), (1, episodes[1]) }),
            dialog => dialog.Text == "批量下载结果");
        var records = (List<EpisodeDownloadRecord>)typeof(WinFormsMainForm).GetMethod("ReconcileDownloadRecordFiles", Member)!.Invoke(form, null)!;
        return [percent, .. records.Where(record => record.Status == "success").Select(record => Path.GetFileName(record.FilePath))];
    }

    /// <summary>Runs start on this thread's message loop until its task ends, closing each dialog done says is finished.</summary>
    private static void Pump(Form form, Func<Task> start, Func<Form, bool>? done = null)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
                if (done?.Invoke(open) == true) open.Close();
        };
        timer.Start();
        var task = start();
        Run.Pump(task);
        timer.Stop();
    }
}
