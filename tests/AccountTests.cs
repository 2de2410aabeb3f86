using System.Reflection;

namespace RenlaBex.Tests;

// The 我的 page's login and the VIP gate, driven through WinFormsMainForm's own controls against the
// business stand-in. The business origin is read once per AppDomain (static fields), so each test
// runs the form in a fresh AppDomain started while RENLABEX_BUSINESS_URL names its stand-in.
public class AccountTests
{
    private const string Phone = "13800000001";
    private const string Password = "renlabex-test";

    private static T InFreshDomain<T>(BusinessServer server, Func<AccountDriver, T> drive) => InFreshDomain<AccountDriver, T>(server, drive);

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
    /// Runs start on this thread's message loop until its task ends, signing in on any login page
    /// and noting and closing every other dialog (a failed login also closes the login page).
    /// </summary>
    private T Answering<T>(Form form, string phone, string password, Func<T> start) where T : Task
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
                else if (!login)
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
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        timer.Stop();
        task.GetAwaiter().GetResult();
        return task;
    }

    /// <summary>A message box's text: the themed box's text field, else Mono's system box's own.</summary>
    private static string MessageText(Form box) =>
        Descendants(box).OfType<TextBox>().FirstOrDefault(t => t.AccessibleName == "提示内容")?.Text
        ?? box.GetType().GetField("msgbox_text", Member)?.GetValue(box) as string ?? "";

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
