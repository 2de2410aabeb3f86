using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace RenlaBex.Tests;

// The main window's start (bin/RenlaBex.exe as the README starts it, and a second start), its
// activation pipe, the 设置 dialog's settings across a restart, F1's help, Shift+F10's menu on an
// episode list and 好追's 本地视频 source.
public class MainWindowTests
{
    private static readonly BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;

    [Fact]
    public void TheStartShowsTheWindowAndASecondStartHandsOverAndExits()
    {
        using var server = new BusinessServer();
        var home = Run.TempDir();
        // Mono's pipe is a Unix socket in TMPDIR, whose path must fit in 108 bytes.
        var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rbx" + Guid.NewGuid().ToString("N")[..8])).FullName;
        Directory.CreateDirectory(Path.Combine(home, "config", "好追电脑版"));
        File.WriteAllText(Path.Combine(home, "config", "好追电脑版", "settings.json"), "{\"managedAgreementAccepted\":true}");
        Process Start()
        {
            var info = new ProcessStartInfo("mono") { UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(Run.Bin, "RenlaBex.exe"));
            info.Environment["TMPDIR"] = temp;
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
            foreach (var host in new[] { "BUSINESS", "VBUS", "UPDATES", "DOWNLOADS", "COMPONENTS", "LIVE", "CCTV", "FILES" })
                info.Environment["RENLABEX_" + host + "_URL"] = server.Origin;
            return Process.Start(info)!;
        }
        using var first = Start();
        try
        {
            // The first copy serves its activation pipe (Mono: a socket in TMPDIR) once the window is shown.
            var pipe = Path.Combine(temp, "CoreFxPipe_" + WinFormsProgram.SingleInstancePipeNameForTest());
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (!File.Exists(pipe) && !first.HasExited && DateTime.UtcNow < deadline) Thread.Sleep(200);
            Assert.True(File.Exists(pipe));
            using var second = Start();
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
        }
        finally
        {
            if (!first.HasExited) first.Kill();
        }
    }

    // The forms below read the business origin once per AppDomain: each runs in a fresh one pointed at a stand-in.
    [Fact]
    public void TheActivationPipeBringsTheWindowBackToItsFirstPage()
    {
        using var server = new BusinessServer();
        Assert.Equal((0, true), AccountTests.InFreshDomain<MainWindowDriver, (int, bool)>(server, driver => driver.ActivateThroughThePipe()));
    }

    [Fact]
    public void DarkModeAndTheDownloadFolderChosenInSettingsSurviveARestart()
    {
        using var server = new BusinessServer();
        var folder = Run.TempDir();
        var (steps, darkMode, root) = AccountTests.InFreshDomain<MainWindowDriver, (int, bool, string)>(server, driver => driver.ChooseDarkModeAndFolderThenRestart(folder));
        Assert.Equal((4, true, Path.GetFullPath(folder)), (steps, darkMode, root));
    }

    [Fact]
    public void F1ShowsTheHelpText()
    {
        using var server = new BusinessServer();
        var (handled, help) = AccountTests.InFreshDomain<MainWindowDriver, (bool, string)>(server, driver => driver.PressF1());
        Assert.True(handled);
        Assert.StartsWith("好追电脑版 - 使用帮助", help);
        Assert.Contains("F1：软件帮助", help);
    }

    [Fact]
    public void ShiftF10OpensTheEpisodeMenuAndItsOrderCommandRuns()
    {
        using var server = new BusinessServer();
        var seen = AccountTests.InFreshDomain<MainWindowDriver, string[]>(server, driver => driver.PressShiftF10OnAnEpisodeList());
        Assert.Equal(["操作菜单", "切换倒序", "跳转集数", "下载", "批量操作", "复制地址", "收藏视频", "第2集"], seen);
    }

    [Fact]
    public void ChoosingLocalVideosShowsTheLocalBrowserAndARestartKeepsIt()
    {
        using var server = new BusinessServer();
        var folder = Run.TempDir();
        var result = AccountTests.InFreshDomain<MainWindowDriver, string[]>(server, driver => driver.ChooseLocalVideosThenRestart(folder));
        var row = Path.GetFileName(folder) + "，文件夹";
        Assert.Equal(["本地视频", "True", "False", row, "本地视频", "True", "False", row], result);
    }
}

/// <summary>Runs in the test's AppDomain: the main window and the dialogs a timer answers.</summary>
public sealed class MainWindowDriver : MarshalByRefObject
{
    private static readonly BindingFlags Member = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>Opens the window on page 3 and asks for it through the activation pipe; returns its page and whether it shows.</summary>
    public (int Page, bool Visible) ActivateThroughThePipe()
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        form.PrepareForSmokeTest();
        _ = form.Handle;
        typeof(WinFormsMainForm).GetMethod("SelectMainPage", Member, null, [typeof(int)], null)!.Invoke(form, [3]);
        using var stop = new CancellationTokenSource();
        var name = "RenlaBex_test_" + Guid.NewGuid().ToString("N");
        _ = WinFormsProgram.StartActivationPipeServer(form, stop.Token, name);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!WinFormsProgram.TryRequestExistingInstanceActivation(name) && DateTime.UtcNow < deadline) Application.DoEvents();
        int Page() => (int)typeof(WinFormsMainForm).GetField("_mainNavigationIndex", Member)!.GetValue(form)!;
        while (Page() != 0 && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
        stop.Cancel();
        return (Page(), form.Visible);
    }

    /// <summary>Ticks 深色模式 and picks folder in 设置, then builds a new form on the same store; returns the steps done and what it loaded.</summary>
    public (int Steps, bool DarkMode, string DownloadRoot) ChooseDarkModeAndFolderThenRestart(string folder)
    {
        var store = Run.TempDir();
        var steps = 0;
        using (var form = new WinFormsMainForm(new LocalDataStore(store)))
        {
            AppSettings Settings() => (AppSettings)typeof(WinFormsMainForm).GetField("_settings", Member)!.GetValue(form)!;
            var step = 0;
            var clicked = DateTime.MinValue;
            var deadline = DateTime.UtcNow.AddSeconds(60);
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
                var settings = open.FirstOrDefault(f => f.Text == "设置");
                var folderDialog = open.FirstOrDefault(f => f.Text == "修改下载目录");
                if (DateTime.UtcNow > deadline) foreach (var f in open.Where(f => f != form).Reverse()) f.Close();
                else if (step == 0 && settings is not null)
                {
                    step = 1;
                    settings.Controls.OfType<CheckBox>().Single(c => c.Text == "深色模式").Checked = true;
                }
                else if ((step == 1 && Settings().DarkMode) || (step == 2 && folderDialog is null && DateTime.UtcNow > clicked.AddSeconds(3)))
                {
                    // The button does nothing while the dark mode's save still runs: then it is pressed again.
                    step = 2;
                    clicked = DateTime.UtcNow;
                    // The folder dialog is modal: it runs after this tick, not inside it.
                    var browse = settings!.Controls.OfType<Button>().Single(b => b.Text == "修改下载目录");
                    settings.BeginInvoke(new Action(browse.PerformClick));
                }
                else if (step == 2 && folderDialog is not null)
                {
                    step = 3;
                    folderDialog.Controls.OfType<TextBox>().Single(t => t.AccessibleName == "当前下载目录").Text = folder;
                    folderDialog.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                }
                else if (step == 3 && folderDialog is null && Settings().DownloadRootDir.Length > 0)
                {
                    step = 4;
                    settings!.Controls.OfType<Button>().Single(b => b.Text == "关闭").PerformClick();
                }
            };
            timer.Start();
            typeof(WinFormsMainForm).GetMethod("ShowSettingsDialog", Member)!.Invoke(form, null);
            timer.Stop();
            steps = step;
        }
        using var restarted = new WinFormsMainForm(new LocalDataStore(store));
        var saved = (AppSettings)typeof(WinFormsMainForm).GetField("_settings", Member)!.GetValue(restarted)!;
        return (steps, saved.DarkMode, WinFormsMainForm.ResolveDownloadRootDir(saved));
    }

    /// <summary>Presses F1 through the window's key handling; returns whether it was handled and the help text shown.</summary>
    public (bool Handled, string Help) PressF1()
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        var help = "";
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "软件帮助");
            if (dialog is null) return;
            help = dialog.Controls.OfType<TextBox>().Single().Text;
            dialog.Close();
        };
        timer.Start();
        var message = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.F1, IntPtr.Zero);
        var handled = (bool)typeof(WinFormsMainForm).GetMethod("ProcessCmdKey", Member)!.Invoke(form, [message, Keys.F1])!;
        timer.Stop();
        return (handled, help);
    }

    /// <summary>
    /// Opens 山海纪行's first line as Enter on the result and the line would, presses Shift+F10 through the
    /// window's key handling and picks the first command of the menu shown; returns the menu's title
    /// and items, then the list's first row.
    /// </summary>
    public string[] PressShiftF10OnAnEpisodeList()
    {
        using var form = new WinFormsMainForm(new LocalDataStore(Run.TempDir()));
        _ = form.Handle;
        var list = (ListBox)typeof(WinFormsMainForm).GetField("_list", Member)!.GetValue(form)!;
        var results = new HHKanClient().SearchAsync("山海", "hhkan").GetAwaiter().GetResult();
        typeof(WinFormsMainForm).GetField("_results", Member)!.SetValue(form, results.ToList());
        var mode = typeof(WinFormsMainForm).GetField("_mode", Member)!;
        mode.SetValue(form, Enum.Parse(mode.FieldType, "Results"));
        list.Items.Add(results[0].Title);
        for (var step = 0; step < 2; step++)
        {
            list.SelectedIndex = 0;
            Run.Pump((Task)typeof(WinFormsMainForm).GetMethod("ActivateSelectionAsync", Member)!.Invoke(form, null)!);
        }
        string[] seen = [];
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<OperationMenuDialog>().FirstOrDefault(f => f.Visible) is not { } menu) return;
            timer.Stop();
            seen = [menu.Text, .. menu.Choices.Items.Cast<object>().Select(item => item.ToString()!)];
            menu.Choices.SelectedIndex = 0;
            menu.ActivateSelection();
        };
        timer.Start();
        var message = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.F10, IntPtr.Zero);
        typeof(WinFormsMainForm).GetMethod("ProcessCmdKey", Member)!.Invoke(form, [message, Keys.Shift | Keys.F10]);
        for (var deadline = DateTime.UtcNow.AddSeconds(10); (seen.Length == 0 || list.Items[0].ToString() == "第1集") && DateTime.UtcNow < deadline; Thread.Sleep(20)) Application.DoEvents();
        return [.. seen, list.Items[0].ToString()!];
    }

    /// <summary>
    /// Picks the last source in 好追's source box over a library holding folder, then builds a new
    /// form on the same store; for each form returns the source shown, whether the local browser
    /// and the result list show, and the browser's first row.
    /// </summary>
    public string[] ChooseLocalVideosThenRestart(string folder)
    {
        var store = Run.TempDir();
        new LocalMediaLibrary(store).Add(folder, true, false);
        IEnumerable<string> Shown(WinFormsMainForm form)
        {
            T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
            var browser = Field<Control>("_localVideoBrowser");
            var rows = browser.Controls.OfType<ListBox>().Single();
            form.PrepareForSmokeTest();
            form.Show();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (rows.Items.Count == 0 && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
            return [Field<ComboBox>("_videoSourceCombo").Text, browser.Visible.ToString(), Field<ListBox>("_list").Visible.ToString(), rows.Items.Count > 0 ? rows.Items[0].ToString()! : ""];
        }
        var seen = new List<string>();
        using (var form = new WinFormsMainForm(new LocalDataStore(store)))
        {
            var combo = (ComboBox)typeof(WinFormsMainForm).GetField("_videoSourceCombo", Member)!.GetValue(form)!;
            combo.SelectedIndex = combo.Items.Count - 1;
            seen.AddRange(Shown(form));
        }
        using var restarted = new WinFormsMainForm(new LocalDataStore(store));
        seen.AddRange(Shown(restarted));
        return [.. seen];
    }

    /// <summary>
    /// Chooses 本地视频, opens folder and its first file as Enter does, waits for mpv to play it, then
    /// asks for the next episode as Ctrl+PgDn does; returns the file mpv plays each time.
    /// </summary>
    public string[] PlayALocalVideoThenTheNext(string folder)
    {
        var store = Run.TempDir();
        new LocalMediaLibrary(store).Add(folder, true, false);
        using var form = new WinFormsMainForm(new LocalDataStore(store));
        T Field<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, Member)!.GetValue(form)!;
        string Playing()
        {
            try { return Task.Run(() => WinFormsMainForm.QueryMpvPropertyAsync(Field<string>("_mpvIpcPath"), "path", CancellationToken.None)).Result is { ValueKind: JsonValueKind.String } path ? Path.GetFileName(path.GetString()) : ""; }
            catch (AggregateException) { return ""; }
        }
        string Await(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(50); }
            return Playing();
        }
        var browser = Field<Control>("_localVideoBrowser");
        var rows = browser.Controls.OfType<ListBox>().Single();
        var open = browser.GetType().GetMethod("OpenAsync", Member)!;
        form.PrepareForSmokeTest();
        form.Show();
        var combo = Field<ComboBox>("_videoSourceCombo");
        combo.SelectedIndex = combo.Items.Count - 1;
        Await(() => rows.Items.Count > 0);
        Run.Pump((Task)open.Invoke(browser, null)!);
        Run.Pump((Task)open.Invoke(browser, null)!);
        var seen = new List<string> { Await(() => Playing() == "1.mp4") };
        typeof(WinFormsMainForm).GetMethod("PlayRelativeMedia", Member)!.Invoke(form, [1]);
        seen.Add(Await(() => Playing() == "2.mp4"));
        typeof(WinFormsMainForm).GetMethod("StopCurrentPlayback", Member)!.Invoke(form, [true, true]);
        return [.. seen];
    }
}
