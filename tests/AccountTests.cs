using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace RenlaBex.Tests;

// The 我的 page's login and the VIP gate, driven through WinFormsMainForm's own controls against the
// business stand-in. The business origin is read once per AppDomain (static fields), so each test
// runs the form in a fresh AppDomain started while RENLABEX_BUSINESS_URL names its stand-in.
public class AccountTests
{
    private const string Phone = "13800000001";
    private const string Password = "renlabex-test";

    internal static T InFreshDomain<T>(BusinessServer server, Func<AccountDriver, T> drive) => InFreshDomain<AccountDriver, T>(server, drive);

    internal static T InFreshDomain<TDriver, T>(BusinessServer server, Func<TDriver, T> drive) where TDriver : MarshalByRefObject
    {
        string[] hosts = ["RENLABEX_BUSINESS_URL", "RENLABEX_UPDATES_URL", "RENLABEX_DOWNLOADS_URL", "RENLABEX_COMPONENTS_URL", "RENLABEX_LIVE_URL", "RENLABEX_CCTV_URL", "RENLABEX_FILES_URL", "RENLABEX_VBUS_URL"];
        var saved = hosts.Select(Environment.GetEnvironmentVariable).ToArray();
        foreach (var host in hosts) Environment.SetEnvironmentVariable(host, server.Origin);
        var domain = AppDomain.CreateDomain("account-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            var driver = (TDriver)domain.CreateInstanceAndUnwrap(typeof(TDriver).Assembly.FullName!, typeof(TDriver).FullName!);
            return drive(driver);
        }
        finally
        {
            for (var i = 0; i < hosts.Length; i++) Environment.SetEnvironmentVariable(hosts[i], saved[i]);
        }
    }

    [Fact]
    public void LoginFromTheMinePageOpensTheAccountCentre()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.LoginFromMinePage(Phone, Password));
        Assert.Equal(["登录账号", "账号入口：测试用户", "测试用户，普通用户"], result);
    }

    [Fact]
    public void AWrongPasswordShowsTheServersMessage()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.LoginFromMinePage(Phone, "not-the-password"));
        Assert.Equal(["登录账号", "登录失败：账号或密码不正确", "用户未登录"], result);
    }

    [Fact]
    public void TheVipGateLetsTheFreePlaysThroughAndRefusesTheNext()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.GateAfterTheFreePlays(Phone, Password, 10));
        Assert.Equal(["需要登录账号后才能播放", "True", "需要开通 VIP：您还未开通 VIP，请联系开发者。", "False"], result);
    }

    [Fact]
    public void TheEpisodeTheGateRefusedPlaysOnceVipIsGranted()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain<string[]>(server, driver =>
        {
            var refused = driver.RefusedOnTheFirstEpisode("13800000002", "renlabex-second", "山海", 10);
            Task.Run(() => server.AdminAsync("vip", new { username = "13800000002", vipExpireAt = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() })).Wait();
            return [.. refused, driver.PlayTheSelectedEpisodeAgain()];
        });
        Assert.Equal(["需要登录账号后才能播放", "需要开通 VIP：您还未开通 VIP，请联系开发者。", "mpv"], result);
    }

    [Fact]
    public void AVideoFavoriteIsAddedUnderALoginRememberedFromTheLastRun()
    {
        using var server = new BusinessServer();
        var detail = server.Origin + "/pririria_api/public/index.php/api/video/detail?source=hhkan&url=shanhai";
        var result = InFreshDomain(server, driver => driver.AddVideoFavoriteAfterRestart(Phone, Password, "山海纪行", detail));
        Assert.Equal(["已添加到收藏。", "山海纪行，好好看"], result);
    }

    [Fact]
    public void PlayHistoryBackedUpOnOneDeviceIsRestoredOnAnother()
    {
        using var server = new BusinessServer();
        var result = InFreshDomain(server, driver => driver.BackUpAndRestorePlayHistory(Phone, Password));
        Assert.Equal(["需要登录账号后才能播放", "云备份：云备份完成，已备份 2 条记录。", "播放记录：", "登录账号", "云恢复：云恢复完成，已恢复 2 条记录。", "播放记录：",
            "星河小镇\n高清线路，第2集，看到 00:03，总时长 00:05", "山海纪行\n高清线路，第1集，看到 00:02，总时长 00:05"], result);
    }

    [Fact]
    public async Task AnAdminsReplyShowsInTheOpenChatDialog()
    {
        using var server = new BusinessServer();
        await server.AdminAsync("chat", new { username = Phone, content = "欢迎使用好追。" });
        var rows = InFreshDomain(server, driver =>
        {
            // The admin replies once the dialog shows its first load.
            var reply = Task.Run(async () =>
            {
                for (var wait = 0; wait < 400 && !driver.ChatLoaded; wait++) await Task.Delay(100);
                await server.AdminAsync("chat", new { username = Phone, content = "您的问题已处理。" });
            });
            var seen = driver.ChatReplyInTheOpenDialog(Phone, Password, "您的问题已处理。");
            reply.Wait();
            return (seen, driver.ReadMark);
        });
        Assert.Equal(["管理员：欢迎使用好追。", "管理员：您的问题已处理。"], rows.seen);
        // The messages shown are read: the start's unread check opens the dialog only for newer ones.
        Assert.True(rows.ReadMark > 0, "no read mark saved");
    }
}

/// <summary>Runs in the test's AppDomain: the form, its dialogs and a timer that answers them.</summary>
public sealed class AccountDriver : MarshalByRefObject
{
    private static readonly BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;
    private readonly List<string> seen = [];

    /// <summary>
    /// Activates the account row of the 我的 list, signs in on the login page that opens, and
    /// returns every dialog it met (title, and a message box's text), then the row's text.
    /// </summary>
    public string[] LoginFromMinePage(string phone, string password)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        var mine = (ListBox)typeof(WinFormsMainForm).GetField("_mineList", Member)!.GetValue(form)!;
        mine.SelectedIndex = 0;
        Answering(form, phone, password, () => (Task)typeof(WinFormsMainForm).GetMethod("ActivateMineSelectionAsync", Member)!.Invoke(form, null)!);
        seen.Add(mine.Items[0].ToString()!);
        return [.. seen];
    }

    /// <summary>
    /// Plays past the gate: signs in on the login page the gate opens, uses up the free plays
    /// with plays of other songs, and asks the gate again; returns the dialogs and the gate's answers.
    /// </summary>
    public string[] GateAfterTheFreePlays(string phone, string password, int freePlays)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        var gate = typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!;
        seen.Add(Answering(form, phone, password, () => (Task<bool>)gate.Invoke(form, [form])!).Result.ToString());
        var api = (HaoZhuiApiClient)typeof(WinFormsMainForm).GetField("_apiClient", Member)!.GetValue(form)!;
        var session = (UserSession)typeof(WinFormsMainForm).GetField("_userSession", Member)!.GetValue(form)!;
        for (var song = 0; song < freePlays; song++)
            Answering(form, phone, password, () => MediaUsage.BeginAsync(api, session, "play", "music", "song-" + song));
        seen.Add(Answering(form, phone, password, () => (Task<bool>)gate.Invoke(form, [form])!).Result.ToString());
        return [.. seen];
    }

    /// <summary>
    /// Signs in past the gate and plays the source's first episode through the form's own worker:
    /// waits until mpv, drawing into the player window, plays; pauses; seeks 3 s on; goes on, and
    /// waits for the next episode to play after the end. Returns the dialogs and what it saw.
    /// </summary>
    public string[] PlayPauseSeekToTheNextEpisode(string phone, string password, string detailUrl)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        _ = form.Handle;
        var gate = typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!;
        seen.Add(Answering(form, phone, password, () => (Task<bool>)gate.Invoke(form, [form])!).Result.ToString());
        var source = Answering(form, phone, password, () => Task.Run(() => new HHKanClient().GetSourcesAsync(detailUrl))).Result[0];
        T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
        object? Call(string name, params object?[] args) => typeof(WinFormsMainForm).GetMethod(name, Member)!.Invoke(form, args);
        JsonElement? Mpv(string property)
        {
            try { return Task.Run(() => WinFormsMainForm.QueryMpvPropertyAsync(Field<string>("_mpvIpcPath"), property, CancellationToken.None)).Result; }
            catch (AggregateException) { return null; }
        }
        bool Playing() => Mpv("time-pos") is { ValueKind: JsonValueKind.Number } position && position.GetDouble() > 0.2;
        Answering(form, phone, password, () => (Task)Call("PlayWorkerAsync", source.Episodes[0], source, 0, Call("BeginPlaybackRequest"), 0L, 0L, false, null)!);
        var first = Pump(Playing) ? Field<Process>("_playerProcess") : null;
        var player = Field<Form>("_playerForm");
        seen.Add(first is null ? "not playing" : Field<string>("_playerBackend") + " " + player.Visible + " " +
            first.StartInfo.ArgumentList.Contains("--wid=" + ((WinFormsPlayerForm)player).VideoWindowHandle.ToInt64()));
        Call("TogglePause");
        seen.Add("pause " + Pump(() => Mpv("pause")?.ValueKind == JsonValueKind.True));
        var paused = Mpv("time-pos")?.GetDouble() ?? 9;
        Call("Seek", 3);
        seen.Add("seek " + Pump(() => Mpv("time-pos")?.GetDouble() > paused + 1));
        Call("TogglePause");
        seen.Add(Pump(() => Field<Process>("_playerProcess") != first && Playing()) ? source.Episodes[Field<int>("_playbackEpisodeIndex")].Name : "no next");
        Call("StopCurrentPlayback", true, true);
        return [.. seen];
    }

    /// <summary>Set once the 消息 dialog shows its first load (for the test's admin to reply).</summary>
    public bool ChatLoaded { get; private set; }
    public long ReadMark { get; private set; }

    /// <summary>
    /// Opens 消息 from the 我的 list, signing in on the login page it opens, and keeps the dialog open
    /// until a row ends with reply (40 s at most); returns its rows without their times.
    /// </summary>
    public string[] ChatReplyInTheOpenDialog(string phone, string password, string reply)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        _ = form.Handle;
        var mine = (ListBox)typeof(WinFormsMainForm).GetField("_mineList", Member)!.GetValue(form)!;
        mine.SelectedIndex = 1;
        string[] rows = [];
        var deadline = DateTime.UtcNow.AddSeconds(40);
        Answering(form, phone, password, () => (Task)typeof(WinFormsMainForm).GetMethod("ActivateMineSelectionAsync", Member)!.Invoke(form, null)!, open =>
        {
            if (open.Text != "消息") return false;
            rows = [.. open.Controls.OfType<ListBox>().Single().Items.Cast<object>().Select(row => row.ToString()!.Split(["  "], 2, StringSplitOptions.None)[1])];
            ChatLoaded |= rows.Length > 0;
            return !rows.Any(row => row.EndsWith(reply, StringComparison.Ordinal)) && DateTime.UtcNow < deadline;
        });
        ReadMark = ((AppSettings)typeof(WinFormsMainForm).GetField("_settings", Member)!.GetValue(form)!).LastReadAdminChatMessageId;
        return rows;
    }

    /// <summary>
    /// Signs in past the gate and plays the first of two 11-minute episodes; opens 片头片尾 as 播放控制
    /// does, puts the opening's end at 1:55 and the ending's start at 8:15 and saves; plays the
    /// episode again from its start, then seeks into the ending. Returns the dialog's opening line,
    /// the rule the form keeps (and whether the policy takes it), where the replay went and the episode after the ending.
    /// </summary>
    public string[] SaveASkipRuleInTheDialogAndReplay(string phone, string password, string detailUrl, string mediaUrl)
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        _ = form.Handle;
        var gate = typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!;
        seen.Add(Answering(form, phone, password, () => (Task<bool>)gate.Invoke(form, [form])!).Result.ToString());
        T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
        object? Call(string name, params object?[] args) => typeof(WinFormsMainForm).GetMethod(name, Member)!.Invoke(form, args);
        double Position()
        {
            try { return Task.Run(() => WinFormsMainForm.QueryMpvPropertyAsync(Field<string>("_mpvIpcPath"), "time-pos", CancellationToken.None)).Result is { ValueKind: JsonValueKind.Number } position ? position.GetDouble() : -1; }
            catch (AggregateException) { return -1; }
        }
        typeof(WinFormsMainForm).GetField("_currentVideoTitle", Member)!.SetValue(form, "长篇纪行");
        typeof(WinFormsMainForm).GetField("_currentDetailUrl", Member)!.SetValue(form, detailUrl);
        var source = new SourceLine("高清线路", [new Episode("第1集", mediaUrl + "?e=1"), new Episode("第2集", mediaUrl + "?e=2")]);
        void PlayFirst() => Run.Pump((Task)Call("PlayWorkerAsync", source.Episodes[0], source, 0, Call("BeginPlaybackRequest"), 0L, 0L, false, null)!);
        PlayFirst();
        Pump(() => Position() > 0.2);
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<CommandKeyForm>().FirstOrDefault(f => f.Visible && f.Text.StartsWith("片头片尾设置", StringComparison.Ordinal)) is not { } dialog) return;
                timer.Stop();
                var sliders = dialog.Controls.OfType<TrackBar>().ToArray();
                sliders[0].Value = 115_000 / 500;
                sliders[1].Value = 0;
                seen.Add(dialog.Controls.OfType<Label>().ElementAt(1).Text);
                dialog.Controls.OfType<Button>().Single(b => b.Text == "保存").PerformClick();
            };
            timer.Start();
            Run.Pump((Task)Call("ShowPlaybackSkipRuleDialogAsync", new object?[] { null })!);
        }
        var rule = (PlaybackSkipRule)Call("FindCachedPlaybackSkipRule", detailUrl, "长篇纪行", true)!;
        seen.Add(rule.OpeningMs + " " + rule.EndingMs + " " + PlaybackSkipPolicy.ShouldUseSkipSettings(rule.OpeningMs, rule.EndingMs, 660_000, false, false, false));
        PlayFirst();
        // Replayed from 0, it is past 1:55 within 30 s only by the skip (its status 已跳过片头 may be
        // followed at once by the start's own announcement).
        seen.Add("skipped " + Pump(() => Position() >= 115));
        Call("SeekPlaybackAbsoluteMs", 500_000L, false);
        seen.Add(Pump(() => Field<int>("_playbackEpisodeIndex") == 1 && Position() >= 115) ? source.Episodes[Field<int>("_playbackEpisodeIndex")].Name : "no next");
        Call("StopCurrentPlayback", true, true);
        return [.. seen];
    }

    private WinFormsMainForm? held;

    /// <summary>
    /// Signs in past the gate, opens the video's first line as Enter on the result and on the line
    /// would, uses up the free plays with plays of other songs and presses Enter on the first
    /// episode; returns the dialogs met. The form stays open for PlayTheSelectedEpisodeAgain.
    /// </summary>
    public string[] RefusedOnTheFirstEpisode(string phone, string password, string keyword, int freePlays)
    {
        var form = held = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        _ = form.Handle;
        T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
        Task Call(string name) => (Task)typeof(WinFormsMainForm).GetMethod(name, Member)!.Invoke(form, null)!;
        Answering(form, phone, password, () => (Task<bool>)typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!.Invoke(form, [form])!);
        var results = Task.Run(() => new HHKanClient().SearchAsync(keyword, "hhkan")).Result;
        typeof(WinFormsMainForm).GetField("_results", Member)!.SetValue(form, results.ToList());
        var mode = typeof(WinFormsMainForm).GetField("_mode", Member)!;
        mode.SetValue(form, Enum.Parse(mode.FieldType, "Results"));
        var list = Field<ListBox>("_list");
        list.Items.Add(results[0].Title);
        for (var step = 0; step < 2; step++)
        {
            list.SelectedIndex = 0;
            Answering(form, phone, password, () => Call("ActivateSelectionAsync"));
        }
        for (var song = 0; song < freePlays; song++)
            Answering(form, phone, password, () => MediaUsage.BeginAsync(Field<HaoZhuiApiClient>("_apiClient"), Field<UserSession>("_userSession"), "play", "music", "song-" + song));
        list.SelectedIndex = 0;
        Answering(form, phone, password, () => Call("PlaySelectedEpisodeAsync"));
        return [.. seen];
    }

    /// <summary>Presses Enter on the selected episode again; returns the player that starts (or "not playing").</summary>
    public string PlayTheSelectedEpisodeAgain()
    {
        using var form = held!;
        object? Get(string name) => typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form);
        Answering(form, "", "", () => (Task)typeof(WinFormsMainForm).GetMethod("PlaySelectedEpisodeAsync", Member)!.Invoke(form, null)!);
        var playing = Pump(() => Get("_playerProcess") is not null) ? (string)Get("_playerBackend")! : "not playing";
        typeof(WinFormsMainForm).GetMethod("StopCurrentPlayback", Member)!.Invoke(form, [true, true]);
        return playing;
    }

    /// <summary>Runs this thread's message loop until done holds, 30 s at most; says whether it held.</summary>
    private static bool Pump(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return done();
    }

    /// <summary>
    /// One device signs in and keeps two watched episodes, then chooses 云备份 in 播放记录's list menu;
    /// a second device (its own store, signed out) chooses 云恢复 there, signing in on the login page
    /// it opens. Returns the dialogs met and the rows the second device's 我看的 shows.
    /// </summary>
    public string[] BackUpAndRestorePlayHistory(string phone, string password)
    {
        var store = new LocalDataStore(Run.TempDir());
        using (var first = new WinFormsMainForm(store))
        {
            Answering(first, phone, password, () => (Task<bool>)typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!.Invoke(first, [first])!);
            store.SavePlayHistory([new PlayHistoryItem("shanhai", "山海纪行", "高清线路", "第1集", "shanhai", "e1", "", 2_000, 5_000, 1),
                new PlayHistoryItem("xinghe", "星河小镇", "高清线路", "第2集", "xinghe", "e2", "", 3_000, 5_000, 2)]);
            FromPlayHistoryMenu(first, phone, password, "云备份");
        }
        using var second = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        var rows = FromPlayHistoryMenu(second, phone, password, "云恢复");
        return [.. seen, .. rows];
    }

    /// <summary>Opens 播放记录 at 我看的, clicks command in its list's menu and returns the rows shown once its message is answered.</summary>
    private string[] FromPlayHistoryMenu(WinFormsMainForm form, string phone, string password, string command)
    {
        var category = Enum.Parse(typeof(WinFormsMainForm).GetNestedType("PlayHistoryCategory", BindingFlags.NonPublic)!, "Video");
        var before = seen.Count;
        var clicked = false;
        string[] rows = [];
        Answering(form, phone, password, () =>
        {
            typeof(WinFormsMainForm).GetMethod("ShowPlayHistoryDialog", Member)!.Invoke(form, [category]);
            return Task.CompletedTask;
        }, open =>
        {
            if (open.Text != "播放记录") return false;
            var list = Descendants(open).OfType<ListBox>().Single();
            if (!clicked)
            {
                clicked = true;
                open.BeginInvoke(new Action(list.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == command).PerformClick));
            }
            rows = [.. list.Items.Cast<object>().Select(row => list.GetItemText(row).Split(["，上次播放"], StringSplitOptions.None)[0])];
            return !seen.Skip(before).Any(line => line.Contains('：'));
        });
        return rows;
    }

    /// <summary>
    /// Signs in on one form, then on a second form over the same store (the login remembered from
    /// the last run) offers a video to 我的收藏 as the episode menu does; returns the dialog's
    /// status and rows once the add has been answered.
    /// </summary>
    public string[] AddVideoFavoriteAfterRestart(string phone, string password, string title, string detail)
    {
        var folder = Run.TempDir();
        using (var first = new WinFormsMainForm(new LocalDataStore(folder)))
            Answering(first, phone, password, () => (Task<bool>)typeof(WinFormsMainForm).GetMethod("EnsureVipForPlaybackOrDownloadAsync", Member)!.Invoke(first, [first])!);
        using var form = new WinFormsMainForm(new LocalDataStore(folder));
        string[] result = [];
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<MusicFavoritesForm>().FirstOrDefault() is not { } page) return;
            var status = (Label)typeof(MusicFavoritesForm).GetField("_status", Member)!.GetValue(page)!;
            if (status.Text.StartsWith("正在", StringComparison.Ordinal)) return;
            var rows = (ListBox)typeof(MusicFavoritesForm).GetField("_list", Member)!.GetValue(page)!;
            result = [status.Text, .. rows.Items.Cast<object>().Select(row => row.ToString()!)];
            page.Close();
        };
        timer.Start();
        var task = (Task)typeof(WinFormsMainForm).GetMethod("ShowPersonalPlaylistsAsync", Member)!
            .Invoke(form, [null, null, null, true, VideoFavorite.Create(title, detail), null])!;
        Run.Pump(task);
        timer.Stop();
        return result;
    }

    /// <summary>
    /// Runs start on this thread's message loop until its task ends, signing in on any login page
    /// and noting and closing every other dialog that hold does not keep open (a failed login also
    /// closes the login page).
    /// </summary>
    private T Answering<T>(Form form, string phone, string password, Func<T> start, Func<Form, bool>? hold = null) where T : Task
    {
        var filled = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToArray())
            {
                var login = open.Controls.OfType<TextBox>().FirstOrDefault(t => t.AccessibleName == "密码") is not null
                    && open.Controls.OfType<Button>().Any(b => b.Text == "登录");
                if (login && filled.Add(open))
                {
                    seen.Add(open.Text);
                    open.Controls.OfType<TextBox>().Single(t => t.AccessibleName == "账号").Text = phone;
                    open.Controls.OfType<TextBox>().Single(t => t.AccessibleName == "密码").Text = password;
                    open.Controls.OfType<Button>().Single(b => b.Text == "登录").PerformClick();
                }
                else if (!login && hold?.Invoke(open) != true)
                {
                    seen.Add(open.Text + "：" + (open.Text == "账号入口"
                        ? Descendants(open).OfType<TextBox>().Single(t => t.AccessibleName == "用户名").Text : MessageText(open)));
                    open.Close();
                    foreach (var page in filled) page.Close();
                }
            }
        };
        timer.Start();
        var task = start();
        Run.Pump(task);
        timer.Stop();
        return task;
    }

    /// <summary>A message box's text: the themed box's text field, else Mono's system box's own.</summary>
    private static string MessageText(Form box) =>
        Descendants(box).OfType<TextBox>().FirstOrDefault(t => t.AccessibleName == "提示内容")?.Text
        ?? box.GetType().GetField("msgbox_text", Member)?.GetValue(box) as string ?? "";

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
