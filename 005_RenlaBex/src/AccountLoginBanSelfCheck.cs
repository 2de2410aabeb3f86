/*
 * Runs two self-checks of how account bans are handled and prints one "name=result" line per
 * check. RunUi drives a real WinFormsMainForm backed by a throwaway LocalDataStore. It calls
 * private members through reflection and, on a UI-thread timer, enumerates the thread's native
 * windows to inspect and close each notice. Closure flags such as testingLogin, submitted and
 * cancelLogin are shared between the scripted Shown handler and the timer work, and they steer
 * which checks run. RunAsync checks the API client contract against a stub HTTP handler that
 * rejects every request as account_banned.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace RenlaBex;

/// <summary>Automated self check 账号登录限制.</summary>
internal static class AccountLoginBanSelfCheck
{
    /// <summary>
    /// Callback shape shared by EnumThreadWindows and EnumChildWindows; returning true continues
    /// the enumeration.
    /// </summary>
    private delegate bool EnumWindow(nint window, nint parameter);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint thread, EnumWindow callback, nint parameter);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumWindow callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>Runs ui with a 账号登录限制 Windows Forms form.</summary>
    internal static int RunUi()
    {
        // Each run gets its own folder named with a GUID, so runs never share session files; the
        // folder is deleted recursively once the message loop ends.
        var path = Path.Combine(AppContext.BaseDirectory, "account-ban-selfcheck-" + Guid.NewGuid().ToString("N"));
        var store = new LocalDataStore(path);
        // Seeded session whose access token is the one the later ban reports carry; it is also
        // saved to disk so the checks can see the ban clear both memory and storage.
        var oldSession = new UserSession("local-user", "用户", "test-access", "test-refresh", 1800000000, false, 0, "", false, "");
        store.SaveSession(oldSession);
        bool passed = true;
        var form = new WinFormsMainForm(store);
        try
        {
            form.PrepareForSmokeTest();
            // The null-forgiving lookups mean a renamed private member throws here, before the
            // message loop starts.
            var sessionField = typeof(WinFormsMainForm).GetField("_userSession", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var handle = typeof(WinFormsMainForm).GetMethod("HandleAccountBan", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // The two-line message is what a notice's child windows must contain for
            // accountBanNativeNoticeText to pass.
            var error = new HaoZhuiApiClient.ApiException(401, "account_banned", "管理员自定义第一行\n第二行完整提示。", 0L);
            int notices = 0;
            bool testingLogin = false, submitted = false, sawLoginNotice = false, cancelLogin = false;
            var windows = new HashSet<nint>();
            using var timer = new System.Windows.Forms.Timer { Interval = 30 };
            // Each result is ANDed into passed, so one false check makes RunUi return 1 while
            // later checks still run and print.
            void Check(string name, bool ok) { Console.WriteLine($"{name}={ok}"); passed &= ok; }
            // Called for each top-level window of the UI thread; the text read is the window
            // title, and only the ban title passes, plus the failed-login title while testingLogin
            // is set, so the dedicated-title check can catch a wrong title.
            bool EnumProc(nint window, nint _)
            {
                var className = new StringBuilder(100);
                GetWindowText(window, className, className.Capacity);
                if (className.ToString() != "登录受限" && !(testingLogin && className.ToString() == "登录失败"))
                    return true;
                // A notice stays open across several ticks until the posted close is handled, so
                // without this set one notice would be counted repeatedly and break notices == 1.
                if (!windows.Add(window))
                    return true;
                notices++;
                bool foundText = false;
                // Carriage returns are stripped so CRLF and LF line endings compare the same; any
                // matching child window sets foundText.
                EnumChildWindows(window, (child, _) =>
                {
                    var text = new StringBuilder(4096);
                    GetWindowText(child, text, text.Capacity);
                    foundText |= text.ToString().Replace("\r", "") == "管理员自定义第一行\n第二行完整提示。";
                    return true;
                }, 0);
                Check("accountBanNativeNoticeText", foundText);
                // During login phases the replacement session must survive; otherwise the ban must
                // already have cleared the session, stopped playback and restored the window by
                // the time its notice is open.
                if (testingLogin)
                {
                    sawLoginNotice = true;
                    Check("accountBanLoginUsesDedicatedTitle", className.ToString() == "登录受限");
                    Check("accountBanLoginKeepsOtherSession", ((UserSession?)sessionField.GetValue(form))?.Token == "new-access" && store.LoadSession()?.Token == "new-access");
                }
                else
                {
                    Check("accountBanClearsMemoryAndDiskBeforeNotice", sessionField.GetValue(form) is null && store.LoadSession() is null);
                    // Playback counts as stopped only when both flags are set, the media URL is
                    // empty and the request id is above zero.
                    Check("accountBanStopsPlaybackBeforeNotice", (bool)typeof(WinFormsMainForm).GetField("_manualStop", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!
                        && (bool)typeof(WinFormsMainForm).GetField("_accountPlaybackBlocked", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!
                        && (string?)typeof(WinFormsMainForm).GetField("_currentPlaybackMediaUrl", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form) == ""
                        && (int)typeof(WinFormsMainForm).GetField("_musicPlaybackRequestId", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)! > 0);
                    Check("accountBanRestoresHiddenWindow", form.Visible && form.WindowState != System.Windows.Forms.FormWindowState.Minimized);
                }
                // Close the notice the way the user would.
                PostMessage(window, 0x0010, 0, 0);
                return true;
            }
            // One delegate instance is reused for every enumeration and stays referenced through
            // the timer lambda.
            var enumProc = new EnumWindow(EnumProc);
            // Captured on the UI thread, so each tick enumerates only the windows that this thread
            // owns.
            var uiThread = GetCurrentThreadId();
            // Each tick's work goes through the message queue: a login that fails at once opens its
            // notice modally inside it, and Mono fires no timer again while that timer's Tick runs.
            timer.Tick += (_, _) => form.BeginInvoke(new Action(() =>
            {
                // The login form is filled and submitted once. It is closed once a notice was seen
                // and its login button is enabled again, or, in the cancel phase, right after
                // submission so that the held reply arrives after the dialog is gone.
                if (testingLogin)
                {
                    var loginForm = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(f => f.Text == "登录账号");
                    if (loginForm is not null && !submitted)
                    {
                        submitted = true;
                        loginForm.Controls.OfType<System.Windows.Forms.TextBox>().Single(t => t.AccessibleName == "账号").Text = "banned-user";
                        loginForm.Controls.OfType<System.Windows.Forms.TextBox>().Single(t => t.AccessibleName == "密码").Text = "local-password";
                        loginForm.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "登录").PerformClick();
                    }
                    if (sawLoginNotice && loginForm?.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "登录").Enabled == true)
                        loginForm.Close();
                    if (cancelLogin && submitted && loginForm is not null)
                        loginForm.Close();
                }
                EnumThreadWindows(uiThread, enumProc, IntPtr.Zero);
            }));
            // Task.Yield lets Shown finish first; the form is then hidden so
            // accountBanRestoresHiddenWindow checks that the ban path brings it back.
            form.Shown += async (_, _) =>
            {
                try
                {
                    await Task.Yield();
                    form.Hide();
                    timer.Start();

                    // Two reports for the same session must show a single notice.
                    await Task.Run(() =>
                    {
                        // Both reports carry the same token and run on a worker thread, not the UI
                        // thread.
                        handle.Invoke(form, new object[] { oldSession.Token, error });
                        handle.Invoke(form, new object[] { oldSession.Token, error });
                    });
                    // Waits up to 50 × 20 ms = 1 s for the first notice, then 100 ms more so that
                    // a second notice would be counted before the check.
                    for (int attempts = 0; attempts < 50 && notices == 0; attempts++)
                        await Task.Delay(20);
                    await Task.Delay(100);
                    Check("accountBanDuplicateCallbacksShowOnce", notices == 1);

                    // After the ban, a late playback start must be ignored.
                    typeof(WinFormsMainForm).GetField("_autoNextPending", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, true);
                    // _autoNextPending was set to true just before; the check expects it still
                    // true afterwards, meaning this late start left it untouched.
                    typeof(WinFormsMainForm).GetMethod("StartPlayback", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form,
                        new object?[] { null, "https://invalid.example/late.m3u8", "", null, 0, 0L, 0L, null, null });
                    Check("accountBanBlocksLatePlaybackCallback", (bool)typeof(WinFormsMainForm).GetField("_autoNextPending", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!);

                    // The replacement simulates another login with a different token; a ban report
                    // for the old token must keep it in memory and on disk and must add no notice,
                    // so notices stays 1.
                    var replacement = oldSession with { Username = "other-user", Token = "new-access", RefreshToken = "new-refresh" };
                    sessionField.SetValue(form, replacement);
                    store.SaveSession(replacement);
                    await Task.Run(() => handle.Invoke(form, new object[] { oldSession.Token, error }));
                    await Task.Delay(100);
                    Check("accountBanStaleReplyKeepsNewLogin",
                        Equals(sessionField.GetValue(form), replacement) && store.LoadSession()?.Token == replacement.Token && notices == 1);

                    // A login rejected for a banned account shows the notice
                    // and keeps the other session.
                    var loginHandler = new Handler("管理员自定义第一行\n第二行完整提示。");
                    typeof(WinFormsMainForm).GetField("_apiClient", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, new HaoZhuiApiClient(loginHandler));
                    testingLogin = true;
                    submitted = sawLoginNotice = false;
                    windows.Clear();
                    int beforeLogin = notices;
                    // The awaited task completes once the timer work closes the login dialog.
                    await (Task)typeof(WinFormsMainForm).GetMethod("ShowLoginDialogAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { form })!;
                    Check("accountBanAutomaticLoginStops", notices == beforeLogin + 1 && loginHandler.Calls == 1 && loginHandler.AutoReplace);
                    testingLogin = false;

                    // A ban reply that arrives after the login dialog was
                    // closed must not show a notice.
                    var delayedLogin = new Handler("管理员自定义第一行\n第二行完整提示。") { Pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously) };
                    typeof(WinFormsMainForm).GetField("_apiClient", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(form, new HaoZhuiApiClient(delayedLogin));
                    testingLogin = true;
                    cancelLogin = true;
                    submitted = sawLoginNotice = false;
                    windows.Clear();
                    int beforeCanceled = notices;
                    // The pending request completes only after the dialog has closed.
                    await (Task)typeof(WinFormsMainForm).GetMethod("ShowLoginDialogAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { form })!;
                    // Released only after the dialog has closed; the 150 ms delay gives a late
                    // notice time to appear before the checks.
                    delayedLogin.Pending!.SetResult(true);
                    await Task.Delay(150);
                    Check("accountBanCanceledLoginHasNoLateNotice", delayedLogin.Calls == 1 && notices == beforeCanceled && !sawLoginNotice);
                    Check("accountBanCanceledLoginKeepsSession", Equals(sessionField.GetValue(form), replacement) && store.LoadSession()?.Token == replacement.Token);
                    testingLogin = cancelLogin = false;
                }
                catch (Exception ex)
                {
                    // Any exception fails the run; the finally block then stops the timer and
                    // closes the form, which ends Application.Run.
                    Console.WriteLine(ex);
                    passed = false;
                }
                finally
                {
                    timer.Stop();
                    form.Close();
                }
            };
            try
            {
                // Blocks in the message loop until the form closes; the folder is deleted even if
                // the loop throws.
                System.Windows.Forms.Application.Run(form);
            }
            finally
            {
                Directory.Delete(path, true);
            }
            return passed ? 0 : 1;
        }
        finally
        {
            form?.Dispose();
        }
    }

    /// <summary>
    /// Stub that answers every request with 401 and an account_banned JSON body carrying the given
    /// message and login_ban_until 1800000060; Calls counts requests, including ones still held by
    /// Pending.
    /// </summary>
    private sealed class Handler : System.Net.Http.HttpMessageHandler
    {
        private readonly string _message;
        internal int Calls;
        internal bool AutoReplace;
        internal TaskCompletionSource<bool>? Pending;
        public Handler(string message) => _message = message;

        protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            // The hold happens before the body is read, so Calls already counts a request that has
            // not been answered yet.
            if (Pending is not null)
                await Pending.Task;
            if (request.Content is not null)
            {
                using var body = System.Text.Json.JsonDocument.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
                // Only bodies with both password and username update AutoReplace; it becomes false
                // when replaceDevice is missing or false.
                if (body.RootElement.TryGetProperty("password", out _) && body.RootElement.TryGetProperty("username", out _))
                    AutoReplace = body.RootElement.TryGetProperty("replaceDevice", out var replace) && replace.GetBoolean();
            }
            return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
            {
                Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(new
                {
                    success = false,
                    error = "account_banned",
                    message = _message,
                    login_ban_until = 1800000060
                }), Encoding.UTF8, "application/json")
            };
        }
    }

    /// <summary>Runs the 账号登录限制 check asynchronously.</summary>
    internal static async Task<bool> RunAsync()
    {
        var handler = new Handler("自定义登录提示\n请联系管理员。");
        var api = new HaoZhuiApiClient(handler);
        var session = new UserSession("local-user", "用户", "local-access", "local-refresh", 1800000000, false, 0, "", false, "");
        int notices = 0;
        // Counts only events whose token matches this session and whose message is the custom one;
        // the final tally must be exactly 3 across the five rejected calls.
        api.AccountBanned += (token, error) =>
        {
            if (AccountSessionPolicy.MatchesAccessToken(session, token) && error.Message == "自定义登录提示\n请联系管理员。")
                notices++;
        };
        // True only if the request throws an ApiException flagged as a ban, with the custom
        // message and ban-until value, after exactly one HTTP call; a normal return gives false,
        // and other exception types are not caught here.
        async Task<bool> Rejected(Func<Task> request)
        {
            int before = handler.Calls;
            try { await request(); return false; }
            catch (HaoZhuiApiClient.ApiException error)
            {
                return error.IsAccountBanned
                    && error.Message == "自定义登录提示\n请联系管理员。"
                    && error.LoginBanUntil == 1800000060
                    && handler.Calls == before + 1;
            }
        }
        // The && chain short-circuits, so after the first failed step no later requests run.
        bool ok = await Rejected(() => api.LoginAsync("local-user", "local-password"))
            && handler.AutoReplace
            && await Rejected(() => api.RefreshTokenAsync(session))
            && await Rejected(() => api.GetCurrentUserAsync(session))
            && await Rejected(() => api.SendAiChatAsync(session,
                new AiChatSession().BuildRequest(AiChatSession.Models[0], "问题")))
            && await Rejected(() => api.WaitAccountRestrictionAsync(session));
        ok &= notices == 3;
        // The token match must fail for a null session, a changed token, a changed user and token,
        // and an empty token even when both sides are empty.
        ok &= !AccountSessionPolicy.MatchesAccessToken(null, session.Token)
            && !AccountSessionPolicy.MatchesAccessToken(session with { Token = "new-login" }, session.Token)
            && !AccountSessionPolicy.MatchesAccessToken(session with { Username = "new-user", Token = "new-token" }, session.Token)
            && !AccountSessionPolicy.MatchesAccessToken(session with { Token = "" }, "");
        Console.WriteLine($"accountLoginBanContract={ok}");
        return ok;
    }
}
