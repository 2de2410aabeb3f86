using System.Diagnostics;
using System.Reflection;

namespace RenlaBex.Tests;

// The 好听 page and the 声音巴士 publishing, driven through WinFormsMainForm's own controls and
// members against the business stand-in, each in a fresh AppDomain (as AccountTests: the hosts
// are read once per AppDomain). The player is stubs/mpv beside the program in tests/bin.
public class MusicPageTests
{
    private static T InFreshDomain<T>(BusinessServer server, Func<MusicDriver, T> drive) => AccountTests.InFreshDomain<MusicDriver, T>(server, drive);

    [Fact]
    public async Task ASearchListsTheSongsAndOnePlaysThroughMpvToItsEnd()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = 4102444800 });
        var result = InFreshDomain(server, driver => driver.SearchAndPlay("13800000001", "renlabex-test", "晴"));
        Assert.Equal(["晴天小调\n林间\n专辑：四季", "晴川\n林间\n专辑：四季", "mpv", "0"], result.Take(4));
        Assert.EndsWith(server.Origin + "/media/song.mp3", result[4]);
    }

    [Fact]
    public async Task ASongPlayedToItsEndIsHeardAgainFromInsideIt()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("vip", new { username = "13800000001", vipExpireAt = 4102444800 });
        var result = InFreshDomain(server, driver => driver.PlayToTheEndAndResume("13800000001", "renlabex-test", "晴天"));
        // The stand-in's song lasts 5 s: 我听的 keeps its length and a position inside it, where the resume starts.
        Assert.Equal("5000", result[1]);
        Assert.InRange(long.Parse(result[0]), 1, 4999);
        Assert.Equal((long.Parse(result[0]) / 1000d).ToString(System.Globalization.CultureInfo.InvariantCulture), result[2]);
    }

    [Fact]
    public void TheMenuOfAFoundSongOffersItsAlbumForDownload()
    {
        using var server = new BusinessServer();
        Assert.Equal([true, true], InFreshDomain(server, driver => driver.AlbumItemsOfTheMenu("晴天")));
    }

    [Fact]
    public void AnAnalysisAskedBeforeSigningInDoesNotHoldTheNextOne()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.AnalyseBeforeAndAfterSigningIn("13800000001", "renlabex-test", "晴"));
        Assert.Equal(["登录账号", "提交AI分析", "AI分析：晴天小调 - 林间"], result);
    }

    [Fact]
    public void TheSourceAndLoopModeChosenOnThePageAreKeptInSettings()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.ChooseSourceAndLoopMode("酷狗音乐", "单曲循环"));
        Assert.Equal(["kg", "single", "酷狗音乐", "single"], result);
    }

    [Fact]
    public void APlaylistOpenedBeforeThePageWasEverShownListsItsSongsFromTheTop()
    {
        using var server = new BusinessServer();
        Assert.Equal((0, 0, 2), InFreshDomain(server, driver => driver.OpenAPlaylistBeforeThePageWasShown()));
    }

    [Fact]
    public async Task AVBusLoginAndAProgramPublishedInTheEditorReachTheStandIn()
    {
        using var server = new BusinessServer();
        var audio = Path.Combine(Run.TempDir(), "节目.mp3");
        File.WriteAllBytes(audio, new byte[4096]);
        var result = InFreshDomain(server, driver => driver.LoginAndPublish("vbus-test", "vbus-password", "测试发布", audio));
        Assert.Equal(["声音巴士登录", "发布节目", "巴士测试"], result);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var programs = await http.GetStringAsync(server.Origin + "/api/v1/user/program?uid=26");
        var id = System.Text.RegularExpressions.Regex.Match(programs, "\"program_id\": \"(\\d+)\", \"uid\": \"26\", \"program_name\": \"测试发布\"").Groups[1].Value;
        using var source = await http.GetAsync(server.Origin + "/program/get-source/" + id);
        Assert.Equal(File.ReadAllBytes(audio), await http.GetByteArrayAsync(source.Headers.Location));
    }
}

/// <summary>Runs in the test's AppDomain: the form, its dialogs and a timer that answers them.</summary>
public sealed class MusicDriver : MarshalByRefObject
{
    private static readonly BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;
    private readonly string folder = Run.TempDir();
    private readonly List<string> seen = [];

    private static object Field(Form form, string name) => typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;

    private static Task Call(Form form, string name, params object?[] args) => (Task)typeof(WinFormsMainForm).GetMethod(name, Member)!.Invoke(form, args)!;

    /// <summary>
    /// Searches from the page's search box and plays the first song (signing in on the login page
    /// the VIP gate opens); returns the list's rows, the player's file name, its exit code when the
    /// song ended, and its arguments.
    /// </summary>
    public string[] SearchAndPlay(string phone, string password, string keyword)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        ((TextBox)Field(form, "_musicSearchBox")).Text = keyword;
        Answering(form, () => Call(form, "SearchMusicFromInlineBoxAsync"), _ => (bool?)false);
        var rows = ((ListBox)Field(form, "_musicList")).Items.Cast<object>().Select(row => row.ToString()!).ToList();
        Answering(form, () => Call(form, "PlayMusicSongAsync", 0, false, 0L, false, null, null), open => SignIn(open, phone, password));
        // The player starts once the user agreement is agreed to and the server has counted the play.
        Answering(form, () => Task.Run(() => SpinWait.SpinUntil(() => Field(form, "_playerProcess") is not null, 30000)), open => SignIn(open, phone, password));
        var player = (Process)Field(form, "_playerProcess");
        Answering(form, () => Task.Run(() => player.WaitForExit()), _ => (bool?)false);
        rows.AddRange([Path.GetFileName(player.StartInfo.FileName), player.ExitCode.ToString(), player.StartInfo.Arguments.TrimEnd('"')]);
        typeof(WinFormsMainForm).GetMethod("StopCurrentPlayback", Member)!.Invoke(form, [true, true]);
        return [.. rows];
    }

    /// <summary>
    /// Plays the first song found to its end (signing in as SearchAndPlay does), stops a moment
    /// later, and resumes the song's 我听的 record; returns the record's position and length, then
    /// the resumed player's start in seconds.
    /// </summary>
    public string[] PlayToTheEndAndResume(string phone, string password, string keyword)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        ((TextBox)Field(form, "_musicSearchBox")).Text = keyword;
        Answering(form, () => Call(form, "SearchMusicFromInlineBoxAsync"), _ => (bool?)false);
        Process Player(Func<Task> start)
        {
            Answering(form, start, open => SignIn(open, phone, password));
            Answering(form, () => Task.Run(() => SpinWait.SpinUntil(() => Field(form, "_playerProcess") is not null, 30000)), open => SignIn(open, phone, password));
            return (Process)Field(form, "_playerProcess");
        }
        var player = Player(() => Call(form, "PlayMusicSongAsync", 0, false, 0L, false, null, null));
        Answering(form, () => Task.Run(() => { player.WaitForExit(); Thread.Sleep(1500); }), open => SignIn(open, phone, password));
        var stop = typeof(WinFormsMainForm).GetMethod("StopCurrentPlayback", Member)!;
        stop.Invoke(form, [true, true]);
        var record = new LocalDataStore(folder).LoadPlayHistory().First(PlayHistoryHelper.IsMusicPlayHistoryItem);
        var resumed = Player(() => Call(form, "PlayHistoryItemAsync", record, form, null)).StartInfo.ArgumentList.Single(arg => arg.StartsWith("--start=", StringComparison.Ordinal));
        stop.Invoke(form, [true, true]);
        return [record.PositionMs.ToString(), record.DurationMs.ToString(), resumed["--start=".Length..]];
    }

    /// <summary>
    /// Searches from the page's search box and opens the list's menu on the first song; returns
    /// whether 下载整张专辑 and 补齐整张专辑 can be chosen.
    /// </summary>
    public bool[] AlbumItemsOfTheMenu(string keyword)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        ((TextBox)Field(form, "_musicSearchBox")).Text = keyword;
        Answering(form, () => Call(form, "SearchMusicFromInlineBoxAsync"), _ => (bool?)false);
        ((ListBox)Field(form, "_musicList")).SelectedIndex = 0;
        var menu = (ContextMenuStrip)Field(form, "_musicMenu");
        typeof(ToolStripDropDown).GetMethod("OnOpening", Member)!.Invoke(menu, [new System.ComponentModel.CancelEventArgs()]);
        return [.. new[] { "下载整张专辑", "补齐整张专辑" }.Select(text => menu.Items.OfType<ToolStripItem>().Single(item => item.Text == text).Enabled)];
    }

    /// <summary>
    /// Picks the source in the page's source box and the loop mode in the list's 播放模式 menu;
    /// returns both as settings.json keeps them, then as a new window over the same folder shows them.
    /// </summary>
    public string[] ChooseSourceAndLoopMode(string sourceLabel, string loopLabel)
    {
        using (var form = new WinFormsMainForm(new LocalDataStore(folder)))
        {
            var combo = (ComboBox)Field(form, "_musicSourceCombo");
            combo.SelectedIndex = combo.FindStringExact(sourceLabel);
            var menu = (ContextMenuStrip)Field(form, "_musicMenu");
            var playMode = menu.Items.OfType<ToolStripMenuItem>().Single(item => item.DropDownItems.OfType<ToolStripItem>().Any(mode => mode.Text == loopLabel));
            playMode.DropDownItems.OfType<ToolStripItem>().Single(mode => mode.Text == loopLabel).PerformClick();
        }
        var settings = new LocalDataStore(folder).LoadSettings();
        using var again = new WinFormsMainForm(new LocalDataStore(folder));
        return [settings.MusicSource, settings.MusicLoopMode, ((ComboBox)Field(again, "_musicSourceCombo")).Text, (string)Field(again, "_selectedMusicLoopMode")];
    }

    /// <summary>
    /// Opens a two-song playlist as 我的歌单 hands one on, on a shown window whose 好听 page was
    /// never shown; returns the list's first drawn row, its selected row and its row count.
    /// </summary>
    public (int Top, int Selected, int Rows) OpenAPlaylistBeforeThePageWasShown()
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        form.PrepareForSmokeTest();
        form.Show();
        Application.DoEvents();
        typeof(WinFormsMainForm).GetField("_personalPlaylistCurrent", Member)!.SetValue(form, (Func<bool>)(() => true));
        MusicSong Song(string id, string name) => new() { Source = "kg", ResultType = "song", Playable = true, Id = id, Name = name, Singer = "林间" };
        var content = new PersonalPlaylistContent("1", "我的酷狗", [Song("a1", "晴天小调"), Song("b2", "晴川")], ["a1", "b2"]);
        typeof(WinFormsMainForm).GetMethod("OpenPersonalPlaylistSongs", Member)!.Invoke(form, [content, 0]);
        Run.Pump(Task.Delay(500));
        var list = (ListBox)Field(form, "_musicList");
        return (list.TopIndex, list.SelectedIndex, list.Items.Count);
    }

    /// <summary>
    /// Signs in through the page's 声音巴士 account button and publishes a program with a local
    /// file in the editor; returns the dialogs met, then the nickname of the session kept on disk.
    /// </summary>
    public string[] LoginAndPublish(string username, string password, string title, string file)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        var combo = (ComboBox)Field(form, "_musicSourceCombo");
        combo.SelectedIndex = combo.FindStringExact("声音巴士");
        Answering(form, () => Call(form, "ShowVBusAccountDialogAsync"), open =>
            open.Text == "声音巴士登录" && Fill(open, new() { ["声音巴士账号"] = username, ["声音巴士密码"] = password }, "登录"));
        Answering(form, () => Call(form, "ShowVBusProgramEditorDialogAsync", [null]), open =>
            open.Text == "发布节目" && Fill(open, new() { ["节目标题"] = title, ["节目介绍"] = "编辑器发布", ["本地音频文件"] = file }, "发布"));
        seen.Add(new VBusCredentialStore(folder).Load()?.Nickname ?? "");
        return [.. seen];
    }

    /// <summary>
    /// Asks for the first found song's AI analysis before signing in, signs in, and asks again;
    /// returns the dialogs met (a submit dialog still open after ten seconds, with its texts).
    /// </summary>
    public string[] AnalyseBeforeAndAfterSigningIn(string phone, string password, string keyword)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        ((TextBox)Field(form, "_musicSearchBox")).Text = keyword;
        Answering(form, () => Call(form, "SearchMusicFromInlineBoxAsync"), _ => (bool?)false);
        var song = ((List<MusicSong>)Field(form, "_musicResults"))[0];
        var since = DateTime.UtcNow;
        bool? Submit(Form open)
        {
            if (open.Text.StartsWith("AI分析：", StringComparison.Ordinal)) { open.Close(); return true; }
            if (open.Text != "提交AI分析") return SignIn(open, phone, password);
            var ok = open.Controls.OfType<Button>().Single(b => b.Text == "确定");
            if (ok.Enabled) { ok.PerformClick(); return true; }
            return DateTime.UtcNow - since > TimeSpan.FromSeconds(10) ? false : null;
        }
        Answering(form, () => Call(form, "SubmitMusicAnalysisAsync", song), Submit);
        Answering(form, () => Call(form, "RequireFreshUserSessionAsync", form), Submit);
        since = DateTime.UtcNow;
        Answering(form, () => Call(form, "SubmitMusicAnalysisAsync", song), Submit);
        Answering(form, () => Task.Run(() => SpinWait.SpinUntil(() => seen.Any(text => text.StartsWith("AI分析：", StringComparison.Ordinal)), 30000)), Submit);
        return [.. seen];
    }

    /// <summary>
    /// Signs in on the login page, and agrees to the user agreement shown before the first play
    /// (null: its page is not filled yet).
    /// </summary>
    private static bool? SignIn(Form open, string phone, string password)
    {
        if (open.Text != "好追用户协议")
            return open.Controls.OfType<Button>().Any(b => b.Text == "登录") && Fill(open, new() { ["账号"] = phone, ["密码"] = password }, "登录");
        var agree = Descendants(open).OfType<CheckBox>().FirstOrDefault(c => c.Text == "我已阅读并同意以上用户协议");
        if (agree is null) return null;
        agree.Checked = true;
        Descendants(open).OfType<Button>().Single(b => b.Text == "同意并继续").PerformClick();
        return true;
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    private static bool Fill(Form open, Dictionary<string, string> fields, string button)
    {
        foreach (var field in fields) open.Controls.OfType<TextBox>().Single(t => t.AccessibleName == field.Key).Text = field.Value;
        open.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        return true;
    }

    /// <summary>
    /// Runs start on this thread's message loop until its task ends; each dialog that opens is
    /// answered once by answer (and noted), or, where answer declines, noted with its text and
    /// closed; where answer gives null, asked again at the next tick.
    /// </summary>
    private void Answering(Form form, Func<Task> start, Func<Form, bool?> answer)
    {
        var answered = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible && !answered.Contains(f)).ToArray())
            {
                var answers = answer(open);
                if (answers is null) continue;
                answered.Add(open);
                if (answers == true) { seen.Add(open.Text); continue; }
                seen.Add(open.Text + "：" + string.Join(" ", open.Controls.OfType<Control>().Select(c => c.Text)));
                open.Close();
            }
        };
        timer.Start();
        var task = start();
        Run.Pump(task);
        timer.Stop();
    }
}
