/*
 * Runs self-checks for seek and progress IPC, buffering and playback stall detection, recovery
 * dispatch, VLC progress parsing, and the main window's navigation, clock, tray and reactivation
 * behaviour. Each check prints "name=True/False". Most methods return 0 when every check passes
 * and 1 otherwise, while the seek IPC check throws on its first failure. The UI checks build a
 * WinFormsMainForm, start it with Application.Run and do their work in a Shown handler, which
 * reads and writes private fields and calls private methods through reflection, then disposes the
 * form and calls Application.ExitThread to end the message loop. The pipe checks append a fresh
 * GUID to each pipe name so that separate runs do not share a pipe.
 */
using System.IO.Pipes;
using System.Net;

namespace RenlaBex;

/// <summary>
/// Each public Run method is a separate entry point that sets up its own form, monitors or pipes,
/// so the methods can run in any order.
/// </summary>
internal static class PlaybackRecoverySelfCheck
{
    public static async Task<int> RunSeekIpcAsync()
    {
        // Every send in this method shares this one-slot semaphore. Taking it later in the method
        // makes the next send queue behind it, which the queued-cancellation check relies on.
        using var gate = new SemaphoreSlim(1, 1);
        // The GUID suffix keeps this pipe name unique per run, and the "-missing" and "-ordered"
        // names below are built from it.
        var name = "haozhui-seek-check-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(
            name,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        // This five-second token bounds the connection wait, the read and the first send, so a
        // send that never connects ends the check instead of hanging it.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The wait is started before the send, so the listener already exists when the client side
        // tries to connect.
        var connection = server.WaitForConnectionAsync(deadline.Token);
        var send = WinFormsMainForm.SendMpvSeekCommandAsync(
            name,
            "[\"seek\",-10,\"relative+keyframes\"]",
            gate,
            deadline.Token);
        await connection;
        using var reader = new StreamReader(server);
        // Only one line is read, so any extra text written after the first newline is not examined
        // here.
        var line = await reader.ReadLineAsync(deadline.Token);
        // The send task is awaited only after the line has been read, so both its result and the
        // text that reached the pipe are checked.
        var sent = await send;
        // The check expects the array passed in to arrive exactly as the value of a "command"
        // property on a single line.
        if (!sent || line != "{\"command\":[\"seek\",-10,\"relative+keyframes\"]}")
        {
            throw new Exception("seek command missing or changed: sent=" + sent + ", line=" + line);
        }
        // The token is cancelled before the call, so the check expects the send to return false
        // without throwing. An exception here would escape the method.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        if (await WinFormsMainForm.SendMpvSeekCommandAsync(
            name,
            "[\"seek\",-10,\"relative+keyframes\"]",
            gate,
            cancelled.Token))
        {
            throw new Exception("cancelled seek was sent");
        }
        // The stopwatch is read once before the task is awaited and once after, so it measures two
        // things: how long the caller is blocked before getting the task back (under 250 ms) and
        // how long the whole failed attempt takes (at most 2500 ms, ending in false).
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var missingTask = WinFormsMainForm.SendMpvSeekCommandAsync(
            name + "-missing",
            "[\"seek\",-10,\"relative+keyframes\"]",
            gate,
            deadline.Token);
        if (watch.ElapsedMilliseconds >= 250)
        {
            throw new Exception("caller blocked on missing player");
        }
        if (await missingTask || watch.ElapsedMilliseconds > 2500)
        {
            throw new Exception("missing player not bounded");
        }
        // Holding the only gate slot here forces the next send to wait on the semaphore before it
        // does anything on the pipe.
        await gate.WaitAsync();
        using var queued = new CancellationTokenSource();
        var queuedTask = WinFormsMainForm.SendMpvSeekCommandAsync(
            name,
            "[\"seek\",-10,\"relative+keyframes\"]",
            gate,
            queued.Token);
        // The cancellation happens while the send is still waiting for the gate, and the check
        // expects it to end with false rather than run once the slot frees.
        queued.Cancel();
        if (await queuedTask)
        {
            throw new Exception("queued cancelled seek was sent");
        }
        // After the test's own Release, a count of 1 means the cancelled waiter neither kept the
        // slot nor released an extra one. A count of 0 or 2 fails.
        gate.Release();
        if (gate.CurrentCount != 1)
        {
            throw new Exception("send gate leaked");
        }

        var orderedName = name + "-ordered";
        // This server allows one instance and is reused for both connections, with a Disconnect
        // between them in ReceiveAsync.
        using var orderedServer = new NamedPipeServerStream(
            orderedName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
        using var orderedDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var received = new List<string?>();
        // Accepts two connections one after another and records the first line of each in arrival
        // order. Each pass must finish its read and disconnect before the next client can be
        // accepted on the same instance.
        async Task ReceiveAsync()
        {
            for (var index = 0; index < 2; index++)
            {
                await orderedServer.WaitForConnectionAsync(orderedDeadline.Token);
                // The last argument (leaveOpen true) keeps the pipe open when the reader is
                // disposed at the end of each pass, so Disconnect and the second accept still work
                // on it.
                using var input = new StreamReader(
                    orderedServer,
                    System.Text.Encoding.UTF8,
                    false,
                    1024,
                    true);
                received.Add(await input.ReadLineAsync(orderedDeadline.Token));
                orderedServer.Disconnect();
            }
        }
        var receiving = ReceiveAsync();
        // Both sends start before either is awaited. With one connection at a time and the shared
        // gate, the check expects them to arrive in call order, +10 and then -10.
        var secondTask = WinFormsMainForm.SendMpvSeekCommandAsync(
            orderedName,
            "[\"seek\",10,\"relative+keyframes\"]",
            gate,
            orderedDeadline.Token);
        var thirdTask = WinFormsMainForm.SendMpvSeekCommandAsync(
            orderedName,
            "[\"seek\",-10,\"relative+keyframes\"]",
            gate,
            orderedDeadline.Token);
        if (!await secondTask || !await thirdTask)
        {
            throw new Exception("ordered seek send failed");
        }
        await receiving;
        // The check requires exactly two lines, so a duplicated or dropped command fails just as a
        // swapped order does.
        if (received.Count != 2
            || received[0] != "{\"command\":[\"seek\",10,\"relative+keyframes\"]}"
            || received[1] != "{\"command\":[\"seek\",-10,\"relative+keyframes\"]}")
        {
            throw new Exception("seek order changed or duplicate command");
        }
        Console.WriteLine(
            "seekIpc: command, cancellation, nonblocking timeout, queued cancellation, ordered commands PASS");
        return 0;
    }

    /// <summary>
    /// Checks that an in-flight live-catalog load, completing after the user has moved focus or
    /// left the page, leaves both the focus and the selected page alone. Runs twice, first staying
    /// on page 1 and then leaving for page 0.
    /// </summary>
    public static int RunNavigation()
    {
        // The form gets its own data store in a fresh temporary directory, and the finally block
        // below deletes it.
        var directory = Directory.CreateTempSubdirectory("haozhui-navigation-").FullName;
        using var form = new WinFormsMainForm(new LocalDataStore(directory));
        try
        {
            form.PrepareForSmokeTest();
            var passed = true;
            // Prints each result and folds it into passed with &=, so a single false makes the
            // method return 1 even though later checks still run.
            void Check(string name, bool ok)
            {
                Console.WriteLine(name + "=" + ok);
                passed &= ok;
            }
            // Finds an overload from the runtime type of each argument, so an int argument matches
            // only an int parameter. It cannot take a null argument, because GetType would be
            // called on null.
            object? InvokePrivate(string name, params object[] args) =>
                typeof(WinFormsMainForm).GetMethod(
                    name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic,
                    null,
                    args.Select(arg => arg.GetType()).ToArray(),
                    null)!
                    .Invoke(form, args);
            // The Yield lets Shown finish and the window settle before the checks run. The handler
            // is async void in effect, so its failures must be caught inside it.
            form.Shown += async (_, _) =>
            {
                await Task.Yield();
                try
                {
                    ((Control)GetField("_mainPageHost")!.GetValue(form)!).Visible = true;
                    if (GetField("_startupGate")!.GetValue(form) is Control startupGate)
                    {
                        startupGate.Visible = false;
                    }
                    // false keeps the user on the TV list while the load finishes, and true
                    // switches to page 0 and focuses the search box before the load completes.
                    foreach (var leavePage in new[] { false, true })
                    {
                        // The page switch is done with smoke-test mode on, and the mode is turned
                        // off just before the refresh call, so only the refresh runs under normal
                        // rules.
                        GetField("_smokeTestMode")!.SetValue(form, true);
                        InvokePrivate("SelectMainPage", 1);
                        GetField("_liveCatalog")!.SetValue(form, null);
                        // The saved-catalog task is already completed with null, and the load task
                        // is a still-pending source, so the refresh has nothing to show until
                        // oldLoad completes.
                        GetField("_savedLiveCatalogTask")!.SetValue(
                            form,
                            Task.FromResult<LiveCatalog?>(null));
                        // RunContinuationsAsynchronously stops SetResult from running the
                        // refresh's continuation inline on this call stack, so the continuation
                        // runs after the test's own code has reached the await.
                        var oldLoad = new TaskCompletionSource<LiveCatalog?>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        GetField("_liveCatalogLoadTask")!.SetValue(form, oldLoad.Task);
                        GetField("_smokeTestMode")!.SetValue(form, false);
                        // The refresh is started but not awaited yet. It stays suspended on the
                        // pending load while the test moves focus.
                        var refresh = (Task)InvokePrivate("RefreshCurrentMainPageForNavigationAsync")!;
                        var list = (ListBox?)GetField("_haokanList")!.GetValue(form);
                        // Focus returns false if the list cannot take focus, so this check
                        // confirms the list is usable while it still shows only its loading state.
                        Check("tvLoadingListFocusable", list!.Focus());
                        if (leavePage)
                        {
                            GetField("_smokeTestMode")!.SetValue(form, true);
                            InvokePrivate("SelectMainPage", 0);
                            ((Control)GetField("_videoSearchBox")!.GetValue(form)!).Focus();
                        }
                        // Focus is captured after any page change, so the later comparison checks
                        // that completing the load did not move focus from where the user left it.
                        var focused = form.ActiveControl;
                        // One category with no channels is enough to give the load a non-null
                        // result. The same object is also stored in _liveCatalog before the load
                        // completes.
                        var catalog = new LiveCatalog(
                            [
                                new LiveCategory(
                                    "中央台",
                                    "",
                                    Array.Empty<LiveChannel>(),
                                    false,
                                    false)
                            ],
                            Array.Empty<LiveLocalArea>(),
                            Array.Empty<LiveChannel>(),
                            0,
                            0);
                        GetField("_liveCatalog")!.SetValue(form, catalog);
                        oldLoad.SetResult(catalog);
                        await refresh;
                        Check(
                            leavePage
                                ? "tvOldLoadKeepsOtherPageFocus"
                                : "tvLoadKeepsListFocus",
                            form.ActiveControl == focused);
                        // With leavePage false the page must still be index 1, and with leavePage
                        // true it must still be index 0. The refresh must not switch back to the
                        // TV page.
                        Check(
                            "tvLoadKeepsSelectedPage",
                            (int)GetField("_mainNavigationIndex")!.GetValue(form)!
                            == (!leavePage ? 1 : 0));
                        if (leavePage)
                        {
                            // When the user has left, the hidden list is expected to hold exactly
                            // one item containing the loading text, meaning the late result was
                            // not bound into it.
                            Check(
                                "tvOldLoadDoesNotRebindHiddenList",
                                list.Items.Count == 1
                                && list.Items[0]!.ToString()!.Contains("正在读取直播配置，请稍候……"));
                        }
                    }
                }
                catch (Exception error)
                {
                    // GetBaseException unwraps reflection's TargetInvocationException, so the
                    // printed message comes from the failing member itself.
                    Console.WriteLine(error.GetBaseException().Message);
                    passed = false;
                }
                finally
                {
                    // Smoke-test mode is turned back on before disposal, and ExitThread ends the
                    // Application.Run call below.
                    GetField("_smokeTestMode")!.SetValue(form, true);
                    form.Dispose();
                    Application.ExitThread();
                }
            };
            try
            {
                Application.Run(form);
            }
            finally
            {
                // The directory is deleted only if its full path begins with the system temp path,
                // and any failure during deletion is ignored, so a failed cleanup never changes
                // the exit code.
                if (Path.GetFullPath(directory).StartsWith(
                    Path.GetFullPath(Path.GetTempPath()),
                    StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch
                    {
                    }
                }
            }
            return passed ? 0 : 1;
        }
        finally
        {
            form.Dispose();
        }
    }

    /// <summary>
    /// Checks the six-button main navigation, the Tools list contents, that dialogs open only on an
    /// explicit Enter or double-click, and that focus returns afterwards.
    /// </summary>
    public static int RunToolsNavigation()
    {
        // Unlike RunNavigation, this form is built with the parameterless constructor, so no
        // temporary data directory is made or removed.
        using var form = new WinFormsMainForm();
        try
        {
            form.PrepareForSmokeTest();
            var passed = true;
            void Check(string name, bool ok)
            {
                Console.WriteLine(name + "=" + ok);
                passed &= ok;
            }
            object? InvokePrivate(string name, params object[] args) =>
                typeof(WinFormsMainForm).GetMethod(
                    name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic,
                    null,
                    args.Select(arg => arg.GetType()).ToArray(),
                    null)!
                    .Invoke(form, args);
            form.Shown += async (_, _) =>
            {
                await Task.Yield();
                try
                {
                    // Clearing the session puts the form in a signed-out state for the checks
                    // below. The session is swapped again later only around the AI check.
                    GetField("_userSession")!.SetValue(form, null);
                    // The reference is kept so the check at the end can confirm that opening and
                    // closing the clock never replaced the settings object.
                    var settings = GetField("_settings")!.GetValue(form);
                    var buttons = ((Array?)GetField("_mainNavigationButtons")!.GetValue(form))!
                        .Cast<Control>()
                        .ToArray();
                    // Compares the AccessibleName of each navigation button, in array order,
                    // against the six expected labels.
                    Check(
                        "toolsNavigationOrder",
                        buttons
                            .Select(button => button.AccessibleName)
                            .SequenceEqual(["好追", "好看", "好听", "阅读", "工具", "我的"]));
                    // The index of each name must match the page index passed to SelectMainPage,
                    // so this array fixes which tab control each navigation slot shows.
                    var tabFields = new[]
                    {
                        "_haozhuiTab",
                        "_haokanTab",
                        "_haotingTab",
                        "_readTab",
                        "_toolsTab",
                        "_mineTab",
                    };
                    var content = (Panel?)GetField("_mainPageHost")!.GetValue(form);
                    var single = true;
                    // For each page, the host panel must hold exactly one control, and it must be
                    // that page's tab object, not a copy or a leftover from the previous page.
                    for (var index = 0; index < tabFields.Length; index++)
                    {
                        InvokePrivate("SelectMainPage", index);
                        single &= content!.Controls.Count == 1
                            && ReferenceEquals(
                                content.Controls[0],
                                GetField(tabFields[index])!.GetValue(form));
                    }
                    Check("toolsSixPageMapping", single);
                    InvokePrivate("MoveMainNavigationSelection", 1);
                    Check(
                        "toolsNavigationStopsAtMine",
                        (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 5);
                    InvokePrivate("MoveMainNavigationSelection", -1);
                    Check(
                        "toolsBetweenReadingAndMine",
                        (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 4);
                    InvokePrivate("MoveMainNavigationSelection", -1);
                    Check(
                        "toolsLeftIsReading",
                        (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 3);
                    InvokePrivate("MoveMainNavigationSelection", 1);
                    var tools = (ListBox?)GetField("_toolsList")!.GetValue(form);
                    var mine = (ListBox?)GetField("_mineList")!.GetValue(form);
                    Check(
                        "toolsClockAndRecognition",
                        tools!.Items.Cast<object>()
                            .Select(item => item.ToString())
                            .SequenceEqual(["好追时钟", "听歌识曲", "AI聊天"]));
                    // The first Mine item is skipped, so only the items after it are compared in
                    // order. The clock entry must be gone from the whole list, including the
                    // skipped item.
                    Check(
                        "toolsMineClockRemoved",
                        !mine!.Items.Cast<object>().Any(item => item.ToString() == "好追时钟")
                        && mine.Items.Cast<object>()
                            .Select(item => item.ToString())
                            .Skip(1)
                            .SequenceEqual(["播放记录", "下载管理", "设置", "软件帮助", "关于"]));
                    InvokePrivate("EnterCurrentTab");
                    Check(
                        "toolsEnterFocusesClock",
                        tools.Focused && tools.SelectedIndex == 0);
                    // Going through -1 makes the assignment of 0 a real change, so
                    // selection-change handlers run and the check can confirm that selecting alone
                    // opens nothing.
                    tools.SelectedIndex = -1;
                    tools.SelectedIndex = 0;
                    Check(
                        "toolsSelectionDoesNotOpenClock",
                        !Application.OpenForms.Cast<Form>().Any(
                            item => item.Text == "好追时钟"));
                    // Runs the same open-and-close sequence once for Enter and once for
                    // double-click.
                    foreach (var doubleClick in new[] { false, true })
                    {
                        var opened = false;
                        // opened can only become true while SendKey or the reflected OnDoubleClick
                        // is still running, because the timer is stopped right after. The timer
                        // ticks on the UI message loop, finds the dialog owned by this form and
                        // closes it with DialogResult Cancel.
                        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
                        timer.Tick += (_, _) =>
                        {
                            var dialog = Application.OpenForms
                                .Cast<Form>()
                                .FirstOrDefault(item =>
                                    ReferenceEquals(item.Owner, form)
                                    && item.Text == "好追时钟");
                            if (dialog is null)
                            {
                                return;
                            }
                            opened = true;
                            timer.Stop();
                            dialog.DialogResult = DialogResult.Cancel;
                            dialog.Close();
                        };
                        timer.Start();
                        if (doubleClick)
                        {
                            // OnDoubleClick is protected on Control, so it is invoked through
                            // reflection to raise the list's DoubleClick event directly.
                            typeof(Control).GetMethod(
                                "OnDoubleClick",
                                System.Reflection.BindingFlags.Instance
                                | System.Reflection.BindingFlags.NonPublic)!
                                .Invoke(tools, [EventArgs.Empty]);
                        }
                        else
                        {
                            SendKey(tools, Keys.Enter);
                        }
                        timer.Stop();
                        Check(
                            doubleClick ? "toolsDoubleClickOpensClock" : "toolsEnterOpensClock",
                            opened);
                        // After the dialog closes, the Tools list must have focus again, its first
                        // item must be selected, and navigation must still be on index 4.
                        Check(
                            "toolsClockCloseRestoresItem",
                            tools.Focused
                            && tools.SelectedIndex == 0
                            && (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 4);
                    }
                    // The second item is selected before Enter so that the recognition dialog, not
                    // the clock, is the one the timer waits for.
                    tools.SelectedIndex = 1;
                    var recognitionOpened = false;
                    using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
                    {
                        timer.Tick += (_, _) =>
                        {
                            var dialog = Application.OpenForms
                                .Cast<Form>()
                                .FirstOrDefault(
                                item => ReferenceEquals(item.Owner, form)
                                    && item.Text == "听歌识曲");
                            if (dialog is null)
                            {
                                return;
                            }
                            recognitionOpened = true;
                            timer.Stop();
                            dialog.Close();
                        };
                        timer.Start();
                        SendKey(tools, Keys.Enter);
                        timer.Stop();
                    }
                    Check("toolsRecognitionOpensWithoutFileRequest", recognitionOpened);
                    Check(
                        "toolsRecognitionCloseRestoresSecondItem",
                        tools.Focused && tools.SelectedIndex == 1);
                    // The session in the field is kept and put back in the finally block, so the
                    // signed-out state holds again for the Escape and settings checks that follow.
                    var originalUserSession = GetField("_userSession")!.GetValue(form);
                    // The token expires one hour after now in Unix seconds, so the session stays
                    // valid for the whole check.
                    GetField("_userSession")!.SetValue(
                        form,
                        new UserSession(
                            "ai-window-self-check",
                            "自检",
                            "local-test-token",
                            "",
                            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600,
                            false,
                            0,
                            "",
                            false,
                            ""));
                    // The client's HTTP handler returns an empty conversation list for every
                    // request, so the AI window can open without any network traffic.
                    GetField("_apiClient")!.SetValue(
                        form,
                        new HaoZhuiApiClient(
                            new EmptyConversationHandler(),
                            null));
                    var aiOpened = false;
                    try
                    {
                        // Selecting the AI item must not open the conversation list form on its
                        // own. Only the Enter further down may open it.
                        tools.SelectedIndex = 2;
                        Check(
                            "toolsAiSelectionDoesNotOpen",
                            !Application.OpenForms.Cast<Form>()
                                .Any(item => item is AiConversationListForm));
                        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
                        timer.Tick += (_, _) =>
                        {
                            var dialog = Application.OpenForms
                                .Cast<Form>()
                                .FirstOrDefault(item =>
                                    ReferenceEquals(item.Owner, form)
                                    && item is AiConversationListForm);
                            if (dialog is null)
                            {
                                return;
                            }
                            aiOpened = true;
                            timer.Stop();
                            dialog.Close();
                        };
                        timer.Start();
                        SendKey(tools, Keys.Enter);
                        timer.Stop();
                        Check("toolsAiExplicitOpen", aiOpened);
                        Check(
                            "toolsAiCloseRestoresItem",
                            tools.Focused && tools.SelectedIndex == 2);
                    }
                    finally
                    {
                        GetField("_userSession")!.SetValue(form, originalUserSession);
                    }
                    SendKey(tools, Keys.Escape);
                    // Escape from the Tools list must focus navigation button 4.
                    Check("toolsEscapeReturnsNavigation", buttons[4].Focused);
                    // ReferenceEquals confirms the form still holds the same settings object
                    // captured at the start.
                    Check(
                        "toolsClockSettingsUntouched",
                        ReferenceEquals(GetField("_settings")!.GetValue(form), settings));
                    // The clock timer must still be disabled, so opening and closing the clock
                    // dialog twice did not start the background chime.
                    Check(
                        "toolsSmokeDidNotStartClock",
                        !((System.Windows.Forms.Timer?)GetField("_haozhuiClockTimer")!.GetValue(form))!.Enabled);
                }
                catch (Exception error)
                {
                    Console.WriteLine(error.GetBaseException().Message);
                    passed = false;
                }
                finally
                {
                    form.Dispose();
                    Application.ExitThread();
                }
            };
            Application.Run(form);
            return passed ? 0 : 1;
        }
        finally
        {
            form.Dispose();
        }
    }

    /// <summary>
    /// Checks global-shortcut defaults, minimising to the tray while the clock timer keeps running,
    /// hotkey handling while minimised, restoring from the tray, pipe and relaunch reactivation,
    /// and a full stop on explicit exit.
    /// </summary>
    public static int RunClockBackground()
    {
        using var form = new WinFormsMainForm();
        try
        {
            form.PrepareForSmokeTest();
            var passed = true;
            void Check(string name, bool ok)
            {
                Console.WriteLine(name + "=" + ok);
                passed &= ok;
            }
            object? InvokePrivate(string name, params object[] args) =>
                typeof(WinFormsMainForm).GetMethod(
                    name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic,
                    null,
                    args.Select(arg => arg.GetType()).ToArray(),
                    null)!
                    .Invoke(form, args);
            // Builds a WM_KEYDOWN (0x0100) message for Escape and passes it to the protected
            // ProcessCmdKey, so the form's own command-key handling runs as it would for a real
            // key press.
            void Escape()
            {
                var message = Message.Create(form.Handle, 0x0100, (nint)Keys.Escape, IntPtr.Zero);
                typeof(WinFormsMainForm).GetMethod(
                    "ProcessCmdKey",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(form, [message, Keys.Escape]);
            }
            form.Shown += async (_, _) =>
            {
                await Task.Yield();
                try
                {
                    // Captured once, so every later check looks at the same timer instance,
                    // including the final check after exit.
                    var clockTimer = (System.Windows.Forms.Timer?)GetField("_haozhuiClockTimer")!.GetValue(form);
                    GetField("_userSession")!.SetValue(form, null);
                    var settings = (AppSettings)GetField("_settings")!.GetValue(form)!;
                    // Empty ShortcutSettings make ShortcutIsGlobal fall back to its defaults. The
                    // check expects the clock shortcut to be global and "back" not to be.
                    settings = settings with { ShortcutSettings = [] };
                    GetField("_settings")!.SetValue(form, settings);
                    Check("clockDefaultGlobal", (bool)InvokePrivate(
                        "ShortcutIsGlobal",
                        "haozhui_clock")!);
                    Check("backDefaultNotGlobal", !(bool)InvokePrivate(
                        "ShortcutIsGlobal",
                        "back")!);
                    // An explicit entry for the clock with false as its last argument must win
                    // over the global default, so ShortcutIsGlobal must return false.
                    GetField("_settings")!.SetValue(form, settings with
                    {
                        ShortcutSettings =
                        [
                            new ShortcutSetting(
                                "haozhui_clock",
                                (int)(Keys.Control | Keys.Alt | Keys.T),
                                false),
                        ],
                    });
                    Check("clockExplicitLocalPreserved", !(bool)InvokePrivate(
                        "ShortcutIsGlobal",
                        "haozhui_clock")!);
                    // The empty-shortcut settings are restored before registration, so the clock
                    // shortcut is registered with its global default.
                    GetField("_settings")!.SetValue(form, settings);
                    InvokePrivate("RegisterGlobalShortcuts");
                    // The dictionary maps each registered hotkey id to its action name. The same
                    // instance is checked at the end, where unregistering must leave it empty.
                    var keyMap = (Dictionary<int, string>?)GetField("_registeredGlobalShortcuts")!.GetValue(form);
                    Check(
                        "clockRegisteredWithWindows",
                        keyMap!.Values.Contains("haozhui_clock"));
                    // Entering a page and pressing Escape must only return focus to navigation.
                    // Minimising is reserved for an Escape while navigation already has focus.
                    InvokePrivate("SelectMainPage", 3);
                    InvokePrivate("EnterCurrentTab");
                    Escape();
                    Check(
                        "clockToolsEscapeReturnsNavigation",
                        (bool)InvokePrivate("IsMainNavigationFocused")!
                        && form.WindowState != FormWindowState.Minimized);
                    // The timer is started by hand so the checks below can confirm it survives
                    // minimising and restoring.
                    clockTimer!.Start();
                    Escape();
                    Check(
                        "clockRootEscapeMinimizesWithoutClosing",
                        form.WindowState == FormWindowState.Minimized
                        && !(bool)GetField("_appClosing")!.GetValue(form)!
                        && clockTimer.Enabled);
                    // The tray field is looked up without the null-forgiving operator, so a form
                    // without it gives null and the tray-dependent checks below are skipped.
                    var trayField = typeof(WinFormsMainForm).GetField(
                        "_trayIcon",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic);
                    NotifyIcon? tray = trayField?.GetValue(form) as NotifyIcon;
                    Check(
                        "minimizeHidesTaskbarAndKeepsTrayEntry",
                        !form.Visible && tray?.Visible == true);
                    // The hour is set twelve hours away from now, for example 21 when the current
                    // hour is 9, and the same value is used for start and end.
                    var automaticClockHour = (DateTimeOffset.Now.Hour + 12) % 24;
                    GetField("_settings")!.SetValue(form, settings with
                    {
                        ClockAutomaticScheme = 2,
                        ClockStartHour = automaticClockHour,
                        ClockEndHour = automaticClockHour,
                    });
                    // Setting the next-hour target one second in the past lets the next timer tick
                    // move it forward, and that movement is what the check waits for.
                    var expectedClockHour = DateTimeOffset.Now.AddSeconds(-1);
                    GetField("_haozhuiClockNextHour")!.SetValue(form, expectedClockHour);
                    var waitWatch = System.Diagnostics.Stopwatch.StartNew();
                    // Polls every 25 ms for up to 3000 ms until the field changes. The check then
                    // requires a later value, which proves the timer ran while the window was
                    // minimised.
                    while ((DateTimeOffset)GetField("_haozhuiClockNextHour")!.GetValue(form)!
                        == expectedClockHour
                        && waitWatch.ElapsedMilliseconds < 3000)
                    {
                        await Task.Delay(25);
                    }
                    Check(
                        "clockTimerRunsMinimized",
                        (DateTimeOffset)GetField("_haozhuiClockNextHour")!.GetValue(form)!
                            > expectedClockHour);

                    // Starting a preview takes the clock gate, so the first hotkey below arrives
                    // while an announcement is still running.
                    var gate = (HaozhuiClockGate)GetField("_haozhuiClockGate")!.GetValue(form)!;
                    gate.TryStart(ClockTrigger.Preview, "", DateTimeOffset.Now);
                    if (keyMap.ContainsValue("haozhui_clock"))
                    {
                        var hotkeyId = keyMap.Single(item =>
                            item.Value == "haozhui_clock").Key;
                        // Sends WM_HOTKEY (0x0312) with the registered id straight to WndProc, the
                        // same path a Windows hotkey would take, and then checks the rejection
                        // text and that the window is still minimised.
                        typeof(WinFormsMainForm).GetMethod(
                            "WndProc",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)!
                            .Invoke(form, [Message.Create(form.Handle, 0x0312, (IntPtr)hotkeyId, IntPtr.Zero)]);
                        Check(
                            "clockBackgroundHotkeyDispatch",
                            (string?)GetField("_haozhuiClockRecentResult")!.GetValue(form)
                            == "正在报时，已拒绝重复请求"
                            && form.WindowState == FormWindowState.Minimized);
                        // Once the gate is finished, an immediate second hotkey falls inside the
                        // cooldown, and the expected result text names a one-second wait.
                        gate.Finish(DateTimeOffset.Now);
                        typeof(WinFormsMainForm).GetMethod(
                            "WndProc",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)!
                            .Invoke(form, [Message.Create(form.Handle, 0x0312, (IntPtr)hotkeyId, IntPtr.Zero)]);
                        Check(
                            "clockBackgroundCooldownSaysOneSecond",
                            (string?)GetField("_haozhuiClockRecentResult")!.GetValue(form)
                            == "报时刚结束，请稍候1秒");
                    }

                    if (tray is not null)
                    {
                        Check(
                            "trayHasOpenAndExit",
                            tray.ContextMenuStrip?.Items.Count == 2
                            && tray.ContextMenuStrip.Items[0].Text == "打开好追"
                            && tray.ContextMenuStrip.Items[1].Text == "退出");
                        tray.ContextMenuStrip!.Items[0].PerformClick();
                        Check(
                            "trayOpenRestoresWindow",
                            form.Visible && form.WindowState == FormWindowState.Normal
                            && !tray.Visible);
                        // Going through Maximized means the window state saved before hiding is
                        // Maximized. The tray double-click and relaunch checks below expect that
                        // state back.
                        form.WindowState = FormWindowState.Maximized;
                        form.WindowState = FormWindowState.Minimized;
                        Check(
                            "titleBarMinimizeAlsoUsesTray",
                            !form.Visible && tray.Visible && clockTimer.Enabled);
                        // OnDoubleClick is non-public on NotifyIcon, so it is invoked through
                        // reflection to simulate a double-click on the tray icon.
                        typeof(NotifyIcon).GetMethod(
                            "OnDoubleClick",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)!
                            .Invoke(tray, [EventArgs.Empty]);
                        Check(
                            "trayDoubleClickRestoresMaximizedWindow",
                            form.Visible
                            && form.WindowState == FormWindowState.Maximized
                            && !tray.Visible);
                        // The reading page is selected first, so the relaunch check can see
                        // ActivateMainForm move the selection back to index 0 as well as restore
                        // the window.
                        InvokePrivate("SelectMainPage", 3);
                        form.WindowState = FormWindowState.Minimized;
                        typeof(WinFormsProgram).GetMethod(
                            "ActivateMainForm",
                            System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Static)!
                            .Invoke(null, [form]);
                        // Yield gives any work that ActivateMainForm posted to the UI loop a
                        // chance to run before its effects are checked.
                        await Task.Yield();
                        Check(
                            "desktopRelaunchRestoresSavedWindowState",
                            form.Visible
                            && form.WindowState == FormWindowState.Maximized
                            && !tray.Visible);
                        Check(
                            "desktopRelaunchReturnsHomeNavigation",
                            (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 0
                            && (bool)InvokePrivate("IsMainNavigationFocused")!);
                        Check(
                            "desktopRelaunchKeepsClockRunning",
                            clockTimer.Enabled
                            && keyMap.Values.Contains("haozhui_clock"));

                        var pipeName = "HaoZhuiActivationSelfCheck_" + Guid.NewGuid().ToString("N");
                        using var pipeCancellation = new CancellationTokenSource();
                        // Starts the activation listener on a private pipe name. The task is
                        // cancelled and awaited after the try block, even when a check inside
                        // throws.
                        var pipeTask = WinFormsProgram.StartActivationPipeServer(
                            form,
                            pipeCancellation.Token,
                            pipeName);
                        Exception? helperError = null;
                        try
                        {
                            InvokePrivate("SelectMainPage", 3);
                            form.WindowState = FormWindowState.Minimized;
                            // A connection that writes a line which is not a valid command must
                            // leave the window hidden in the tray. The 150 ms delay gives the
                            // server time to read it.
                            using (var invalidClient = new NamedPipeClientStream(
                                ".",
                                pipeName,
                                PipeDirection.Out,
                                PipeOptions.Asynchronous))
                            {
                                await invalidClient.ConnectAsync(1000);
                                var invalidCommand = System.Text.Encoding.UTF8.GetBytes("invalid!\n");
                                await invalidClient.WriteAsync(invalidCommand);
                            }
                            await Task.Delay(150);
                            Check(
                                "activationPipeIgnoresInvalidCommand",
                                !form.Visible && tray.Visible);
                            // Starts a second copy of the program with a self-test flag and this
                            // pipe name. The helper is given five seconds and its whole process
                            // tree is killed if it has not exited by then.
                            var helperStart = new System.Diagnostics.ProcessStartInfo(
                                Path.Combine(AppContext.BaseDirectory, "RenlaBex.exe"))
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WorkingDirectory = AppContext.BaseDirectory,
                            };
                            helperStart.ArgumentList.Add("--activation-request-self-test");
                            helperStart.ArgumentList.Add(pipeName);
                            using var helper = System.Diagnostics.Process.Start(helperStart)!;
                            using var helperTimeout = new CancellationTokenSource(
                                TimeSpan.FromSeconds(5));
                            try
                            {
                                await helper.WaitForExitAsync(helperTimeout.Token);
                            }
                            finally
                            {
                                if (!helper.HasExited)
                                {
                                    helper.Kill(entireProcessTree: true);
                                }
                            }
                            // Polls every 25 ms for up to 2000 ms until the window is visible and
                            // navigation has focus, because the pipe request is handled
                            // asynchronously after the helper exits.
                            var pipeWatch = System.Diagnostics.Stopwatch.StartNew();
                            while ((!form.Visible || !(bool)InvokePrivate("IsMainNavigationFocused")!)
                                && pipeWatch.ElapsedMilliseconds < 2000)
                            {
                                await Task.Delay(25);
                            }
                            Check(
                                "secondProcessPipeRestoresHome",
                                helper.ExitCode == 0
                                && form.Visible
                                && form.WindowState == FormWindowState.Maximized
                                && !tray.Visible
                                && (int)GetField("_mainNavigationIndex")!.GetValue(form)! == 0
                                && (bool)InvokePrivate("IsMainNavigationFocused")!);
                            Check(
                                "pipeReactivationKeepsBackgroundState",
                                clockTimer.Enabled
                                && keyMap.Values.Contains("haozhui_clock"));
                        }
                        catch (Exception error)
                        {
                            // The error is held rather than thrown right away, so the pipe server
                            // is cancelled and awaited first. ExceptionDispatchInfo then rethrows
                            // it with its original stack trace into the outer catch.
                            helperError = error;
                        }
                        pipeCancellation.Cancel();
                        try
                        {
                            await pipeTask;
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        if (helperError is not null)
                        {
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                                .Capture(helperError)
                                .Throw();
                        }

                        // ShowPlayerForm is looked up by name, not through InvokePrivate, because
                        // its argument is null and InvokePrivate cannot build a parameter type
                        // list from a null argument.
                        var playerForm = (WinFormsPlayerForm?)typeof(WinFormsMainForm).GetMethod(
                            "ShowPlayerForm",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)!
                            .Invoke(form, [null]);
                        var originalPlaybackUrl = (string?)GetField("_currentPlaybackMediaUrl")!.GetValue(form);
                        // The .invalid top-level domain is reserved and never resolves. The value
                        // is used only to check that reactivation leaves the current playback URL
                        // untouched.
                        GetField("_currentPlaybackMediaUrl")!.SetValue(
                            form,
                            "https://playback-state.invalid/test");
                        form.WindowState = FormWindowState.Minimized;
                        // Minimising must hide the player that is already open and record that it
                        // was visible, so that ActivateMainForm can show it again.
                        Check(
                            "trayHidesExistingPlayer",
                            !playerForm!.Visible
                            && (bool)GetField("_trayPlayerWasVisible")!.GetValue(form)!);
                        typeof(WinFormsProgram).GetMethod(
                            "ActivateMainForm",
                            System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Static)!
                            .Invoke(null, [form]);
                        await Task.Yield();
                        Check(
                            "desktopRelaunchKeepsPlayerAndFocusesMain",
                            playerForm.Visible
                            && !playerForm.IsDisposed
                            && form.Visible
                            && (bool)InvokePrivate("IsMainNavigationFocused")!
                            && (string?)GetField("_currentPlaybackMediaUrl")!.GetValue(form)
                            == "https://playback-state.invalid/test");
                        // The earlier URL is put back and the player closed before the exit
                        // checks, so the player has no effect on them.
                        GetField("_currentPlaybackMediaUrl")!.SetValue(form, originalPlaybackUrl);
                        InvokePrivate("ClosePlayerForm");
                    }
                    // The timer is stopped before exit, and the check after exit requires it to
                    // stay disabled.
                    clockTimer.Stop();
                    if (tray is not null)
                    {
                        // The second tray item is the exit command. Without a tray, Close is used
                        // instead. Either way the check expects the hotkey map to be emptied in
                        // place.
                        tray.ContextMenuStrip!.Items[1].PerformClick();
                    }
                    else
                    {
                        form.Close();
                    }
                    Check(
                        "clockExplicitCloseStopsTimerAndHotkeys",
                        !clockTimer.Enabled
                        && keyMap.Count == 0);
                    Check("explicitExitRemovesTrayIcon", tray is null || !tray.Visible);
                }
                catch (Exception error)
                {
                    Console.WriteLine(error.GetBaseException().Message);
                    passed = false;
                }
                finally
                {
                    ((System.Windows.Forms.Timer?)
                        GetField("_haozhuiClockTimer")?.GetValue(form))?.Stop();
                    InvokePrivate("UnregisterGlobalShortcuts");
                    form.Dispose();
                    Application.ExitThread();
                }
            };
            Application.Run(form);
            return passed ? 0 : 1;
        }
        finally
        {
            form.Dispose();
        }
    }

    /// <summary>
    /// Drives BufferingMonitor with synthetic samples and checks when it reports a stall. When
    /// tracePath is given, it also replays a CSV trace and compares every row with the expected
    /// result.
    /// </summary>
    public static int RunBuffering(string? tracePath = null)
    {
        // Turns a millisecond string into seconds, with "-1" meaning unknown (null). For example,
        // "2500" becomes 2.5.
        double? Seconds(string value) =>
            value == "-1"
                ? null
                : double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) / 1000;
        // The 12000 given here matches the checks below, which expect a stall 12000 ms after the
        // last sample that counts as progress.
        var monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
        var passed = true;
        void Check(string name, bool ok)
        {
            Console.WriteLine(name + "=" + ok);
            passed &= ok;
        }

        var rapidSeparatedStalls = true;
        // Alternates one second of buffering with two seconds of not buffering, every 3000 ms for
        // eight rounds, and no sample may report a stall.
        for (var second = 0; second < 8; second++)
        {
            rapidSeparatedStalls &= !monitor.IsStalled(
                second * 3000,
                true,
                30,
                35,
                0);
            rapidSeparatedStalls &= !monitor.IsStalled(
                second * 3000 + 1000,
                false,
                30,
                35,
                0);
        }
        Check("vodBriefBufferingNeverSwitches", rapidSeparatedStalls);

        monitor.Reset();
        var slowStartupKeepsWaiting = true;
        // The buffered value grows by one second every sample from 0 to 30 s, so each sample
        // counts as new data and no stall may occur.
        for (var second = 0; second <= 30; second++)
        {
            slowStartupKeepsWaiting &= !monitor.IsStalled(
                second * 1000,
                true,
                0,
                second,
                0);
        }
        Check("vodSlowStartupWithDownloadsKeepsWaiting", slowStartupKeepsWaiting);
        // The buffer stopped growing at 30000 ms, so with the 12000 ms window the check expects no
        // stall at 41999 and a stall at 42000.
        Check("vodNoProgressBeforeDeadline", !monitor.IsStalled(41999, true, 0, 30, 0));
        Check("vodNoProgressReachesDeadline", monitor.IsStalled(42000, true, 0, 30, 0));
        // A sample with the second argument false clears the deadline. The next sample, at 110000
        // with that argument true, starts a new window.
        Check("vodPauseClearsDeadline", !monitor.IsStalled(100000, false, 0, 30, 0));
        Check("vodResumeStartsFreshWindow", !monitor.IsStalled(110000, true, 0, 30, 0));
        // The last argument changes from 0 to 1 here. If this sample at 121999 opens a new window,
        // 134000 is 12001 ms later, so the next check expects a stall.
        Check("vodSeekStartsFreshWindow", !monitor.IsStalled(121999, true, 0, 0, 1));
        Check("vodSeekCannotDisableRecovery", monitor.IsStalled(134000, true, 0, 0, 1));

        monitor.Reset();
        // The position rises by only 0.01 and the buffer becomes unknown, then drops to 34, and
        // the check still expects a stall at 12000, 12000 ms after the first sample.
        monitor.IsStalled(0, true, 30, 35, 0);
        monitor.IsStalled(11000, true, 30.01, null, 0);
        Check(
            "vodUnknownAndRegressedBufferCannotDelayRecovery",
            monitor.IsStalled(12000, true, 29.99, 34, 0));
        monitor.Reset();
        // The buffer dips from 35 to 34 and returns to 35. The check expects a return to an
        // earlier maximum not to count as new data.
        monitor.IsStalled(0, true, 30, 35, 0);
        monitor.IsStalled(11000, true, 30.01, 34, 0);
        Check(
            "vodBufferRecoveryToOldMaximumIsNotNewData",
            monitor.IsStalled(12000, true, 30, 35, 0));
        monitor.Reset();
        monitor.IsStalled(0, true, 30, 35, 0);
        Check(
            "vodPlaybackAdvancementIsProgress",
            !monitor.IsStalled(12000, true, 31, 35, 0));
        monitor.Reset();
        // With position and buffer both unknown from the start, the check still expects a stall
        // once 12000 ms have passed.
        monitor.IsStalled(0, true, null, null, 0);
        Check(
            "vodMissingStartupPropertiesStillTimeOut",
            monitor.IsStalled(12000, true, null, null, 0));
        monitor.Reset();
        var progressKeepsWaiting = true;
        // The buffer grows every second from 0 to 44, so no stall is reported inside the loop. The
        // check at 45000 then expects a stall even though data is still arriving.
        for (var second = 0; second < 45; second++)
        {
            progressKeepsWaiting &= !monitor.IsStalled(
                second * 1000,
                true,
                0,
                second,
                0);
        }
        Check("vodDownloadingCannotWaitForeverBeforeLimit", progressKeepsWaiting);
        Check("vodDownloadingReaches45SecondLimit", monitor.IsStalled(45000, true, 0, 45, 0));
        // 92000 is 45000 ms after the resume at 47000, which would reach the limit. The last
        // argument moving to 3 must clear it, so no stall is expected.
        Check("vodPauseClearsContinuousLimit", !monitor.IsStalled(46000, false, 0, 46, 0));
        Check("vodResumeGetsFreshContinuousLimit", !monitor.IsStalled(47000, true, 0, 47, 0));
        Check("vodSeekClearsContinuousLimit", !monitor.IsStalled(92000, true, 0, 92, 3));
        // A default progress sample, with every field unset, must be classed as unknown progress.
        Check(
            "liveUnknownIpcSampleIsTelemetryOnly",
            PlaybackNetworkPolicy.IsUnknownProgress(default));
        // The trace is a CSV with a header row. Its columns are case id, time in ms, buffering
        // flag, position in ms, buffered in ms, reset flag and expected stall flag, and position
        // and buffer go through Seconds.
        if (tracePath is not null)
        {
            var currentCase = "";
            var rows = 0;
            var cases = 0;
            foreach (var line in File.ReadLines(tracePath).Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                var fields = line.Split(',');
                // A new case starts whenever column 0 differs from the previous row's, with a
                // fresh monitor. A case split across non-adjacent rows is therefore counted twice.
                if (fields[0] != currentCase)
                {
                    currentCase = fields[0];
                    monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
                    cases++;
                }
                if (fields[5] == "1")
                {
                    monitor.Reset();
                }
                var stalled = monitor.IsStalled(
                    long.Parse(fields[1]),
                    fields[2] == "1",
                    Seconds(fields[3]),
                    Seconds(fields[4]),
                    0);
                // Only mismatches print a failure line, named after the case and the row's time,
                // so a clean replay prints just the summary line.
                if (stalled != (fields[6] == "1"))
                {
                    Check(
                        "trace_" + currentCase + "_" + fields[1],
                        false);
                }
                rows++;
            }
            // The summary check fails if the file had no data rows, so an empty trace cannot pass
            // silently.
            Check(
                "sharedTraceRows_" + rows + "_cases_" + cases,
                rows > 0 && cases > 0);
        }
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Drives PlaybackMonitor, NativeProgress, DispatchRecoveryAsync and VlcPlaybackProgress with
    /// scripted input and checks each result.
    /// </summary>
    public static async Task<int> RunBackendProgressAsync()
    {
        var passed = true;
        void Check(string name, bool ok)
        {
            Console.WriteLine(name + "=" + ok);
            passed &= ok;
        }
        // Runs once with false and once with null as the fourth Progress argument. In both runs,
        // at least one of the 15 samples from 0 to 14000 ms must return true, even though the
        // first argument grows by one each second.
        foreach (var startupAudioReady in new bool?[] { false, null })
        {
            var ambiguousMonitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
            var backendStarted = false;
            for (var second = 0; second <= 14; second++)
            {
                backendStarted |= ambiguousMonitor.Observe(
                    second * 1000L,
                    new PlaybackNetworkPolicy.Progress(
                        second,
                        second + 10,
                        null,
                        startupAudioReady,
                        null,
                        null),
                    false,
                    0,
                    0);
            }
            Check(
                "startupAudioCannotRenewMissingVideo_" + startupAudioReady,
                backendStarted);
        }

        var monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        var stableReconnect = true;
        // Ninety one-second samples with an advancing first argument, the fourth argument true
        // only at the start and the fifth true throughout. No sample may return true.
        for (var second = 0; second < 90; second++)
        {
            stableReconnect &= !monitor.Observe(
                second * 1000L,
                new PlaybackNetworkPolicy.Progress(
                    second + 1,
                    120,
                    null,
                    second == 0 ? true : null,
                    true,
                    null),
                false,
                0,
                0);
        }
        Check("realPlaybackSurvivesStaleBufferFlagAndUnknownVideo", stableReconnect);
        // The fourth argument turns false at 91000 and then becomes unknown. The check expects
        // true at 103000, which is 12000 ms later.
        monitor.Observe(
            91000,
            new PlaybackNetworkPolicy.Progress(92, null, null, false, null, null),
            false,
            0,
            0);
        monitor.Observe(
            92000,
            new PlaybackNetworkPolicy.Progress(93, null, null, null, null, null),
            false,
            0,
            0);
        Check(
            "lostVideoStaysLatchedAcrossUnknown",
            monitor.Observe(
                103000,
                new PlaybackNetworkPolicy.Progress(105, null, null, null, null, null),
                false,
                0,
                0));

        monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        // The first argument stays at 20 from 0 to 13000 ms, and the check expects a true result
        // at 13000.
        monitor.Observe(
            0,
            new PlaybackNetworkPolicy.Progress(20, null, null, true, null, null),
            false,
            0,
            0);
        monitor.Observe(
            1000,
            new PlaybackNetworkPolicy.Progress(20, null, null, true, null, null),
            false,
            0,
            0);
        Check(
            "noCandidateWatchCanRemainAlive",
            monitor.Observe(
                13000,
                new PlaybackNetworkPolicy.Progress(20, null, null, true, null, null),
                false,
                0,
                0));
        // ResetWindow clears the elapsed window, so the sample at 14000 must not return true.
        monitor.ResetWindow();
        Check(
            "resumeClearsRejectedWindow",
            !monitor.Observe(
                14000,
                new PlaybackNetworkPolicy.Progress(21, null, null, true, null, null),
                false,
                0,
                0));
        // A default progress with the third argument true must return false.
        Check("pauseResetsWindow", !monitor.Observe(100000, default, true, 1, 0));
        // With the fourth argument at 2 and the position back at 0, the sample at 110000 must
        // return false, and 122000, which is 12000 ms later, must return true.
        Check(
            "seekZeroResetsWindow",
            !monitor.Observe(
                110000,
                new PlaybackNetworkPolicy.Progress(0, null, null, true, null, null),
                false,
                2,
                0));
        Check(
            "seekZeroStillRecovers",
            monitor.Observe(
                122000,
                new PlaybackNetworkPolicy.Progress(0, null, null, true, null, null),
                false,
                2,
                0));

        // This monitor is built with false as its first argument. The position drops from 201 to
        // 20 after the fourth argument changes to 1, and then advances one per second (21 to 42),
        // and none of those samples may return true.
        monitor = new PlaybackNetworkPolicy.PlaybackMonitor(false, 12000);
        monitor.Observe(0, new PlaybackNetworkPolicy.Progress(200, null, null, null, null, null), false, 0, 0);
        monitor.Observe(1000, new PlaybackNetworkPolicy.Progress(201, null, null, null, null, null), false, 0, 0);
        monitor.Observe(2000, new PlaybackNetworkPolicy.Progress(201, null, null, null, null, null), false, 1, 0);
        monitor.Observe(3000, new PlaybackNetworkPolicy.Progress(20, null, null, null, null, null), false, 1, 0);
        var repeatedRebase = true;
        for (var second = 4; second < 26; second++)
        {
            repeatedRebase &= !monitor.Observe(
                second * 1000L,
                new PlaybackNetworkPolicy.Progress(17 + second, null, null, null, null, null),
                false,
                1,
                0);
        }
        Check("lateBackwardSeekRebasesOnce", repeatedRebase);

        monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        // The fourth argument turns true at 11500, so 12000 must not return true, but 23500, which
        // is 12000 ms after 11500, must return true.
        monitor.Observe(0, new PlaybackNetworkPolicy.Progress(0, 0, null, false, null, null), false, 0, 0);
        monitor.Observe(11500, new PlaybackNetworkPolicy.Progress(0, 0, null, true, null, null), false, 0, 0);
        Check(
            "firstVideoReadyRefreshesNoProgressClock",
            !monitor.Observe(
                12000,
                new PlaybackNetworkPolicy.Progress(0, 0, null, true, null, null),
                false,
                0,
                0));
        Check(
            "repeatedReadyCannotRenewForever",
            monitor.Observe(
                23500,
                new PlaybackNetworkPolicy.Progress(0, 0, null, true, null, null),
                false,
                0,
                0));

        monitor = new PlaybackNetworkPolicy.PlaybackMonitor(true, 12000);
        // Samples every 10000 ms from 0 to 40000, with the second argument rising from 0 to 4 and
        // the fourth false, then the fourth turns true at 44500. The check expects true at 45000.
        for (var second = 0; second <= 4; second++)
        {
            monitor.Observe(
                second * 10000L,
                new PlaybackNetworkPolicy.Progress(0, second, null, false, null, null),
                false,
                0,
                0);
        }
        monitor.Observe(
            44500,
            new PlaybackNetworkPolicy.Progress(0, 4, null, true, null, null),
            false,
            0,
            0);
        Check(
            "lateVideoReadyCannotExtend45SecondLimit",
            monitor.Observe(
                45000,
                new PlaybackNetworkPolicy.Progress(0, 4, null, true, null, null),
                false,
                0,
                0));

        // NativeProgress takes position and length in milliseconds plus a state string. -1 for
        // both gives unknown position and duration and not ended.
        var unknown = PlaybackNetworkPolicy.NativeProgress(-1, -1, "");
        Check("nativeUnknownIsNotWallClockProgress", unknown.Position is null && unknown.Duration is null && !unknown.Ended);
        // 2000 ms becomes a position of 2 seconds. A "stopped" state before the end must not count
        // as ended, but stopping with position equal to length (120000 of 120000) must.
        var unexpectedStop = PlaybackNetworkPolicy.NativeProgress(2000, 120000, "stopped");
        Check("nativeUnexpectedStopIsNotEof", unexpectedStop.Position == 2 && !unexpectedStop.Ended);
        Check("nativeRealEndCompletes", PlaybackNetworkPolicy.NativeProgress(120000, 120000, "stopped").Ended);
        Check("nativePauseIsRealMode", PlaybackNetworkPolicy.NativeProgress(2000, 120000, "paused").Paused == true);

        // queued captures the action DispatchRecoveryAsync hands to its first callback, so the
        // test decides when the UI part runs. current is read each time the second callback is
        // called.
        Action? queued = null;
        var current = true;
        var recoveries = 0;
        // The dispatch must not complete until the queued action runs. Setting current to false
        // before running it must give false and leave the recovery callback uncalled.
        var dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(
            invoke => queued = invoke,
            () => current,
            () =>
            {
                recoveries++;
                return Task.FromResult(true);
            },
            CancellationToken.None);
        Check("dispatchWaitsForUiAcceptance", !dispatch.IsCompleted);
        current = false;
        queued!();
        Check("queuedClosePauseSeekRejectRecovery", !await dispatch && recoveries == 0);
        current = true;
        // A recovery callback that returns false must make the dispatch return false. The next
        // dispatch, with a callback that succeeds, must return true, which raises recoveries to 1.
        dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(
            invoke => queued = invoke,
            () => current,
            () => Task.FromResult(false),
            CancellationToken.None);
        queued!();
        Check("noCandidateReturnsRejected", !await dispatch);
        dispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(
            invoke => queued = invoke,
            () => current,
            () =>
            {
                recoveries++;
                return Task.FromResult(true);
            },
            CancellationToken.None);
        queued!();
        Check("rejectedDispatchCanRecoverLater", await dispatch && recoveries == 1);
        using (var cancelled = new CancellationTokenSource())
        {
            // Cancelling before the queued action runs must end the await with
            // OperationCanceledException. Running the action afterwards must not call the
            // recovery, so recoveries stays at 1.
            var cancelledDispatch = PlaybackNetworkPolicy.DispatchRecoveryAsync(
                invoke => queued = invoke,
                () => true,
                () =>
                {
                    recoveries++;
                    return Task.FromResult(true);
                },
                cancelled.Token);
            cancelled.Cancel();
            var caught = false;
            try
            {
                await cancelledDispatch;
            }
            catch (OperationCanceledException)
            {
                caught = true;
            }
            queued!();
            Check("cancelledQueueCompletesWithoutLatePlayback", caught && recoveries == 1);
        }

        var writes = 0;
        VlcPlaybackProgress? vlc = null;
        // Feeds lines in the order the check expects: a play-state status, the position, the
        // length 3600, an optional statistics block and a closing status line.
        void Reply(int position, bool stats = true)
        {
            vlc!.AcceptLine("status change: ( play state: 3 )");
            vlc.AcceptLine(position.ToString());
            vlc.AcceptLine("3600");
            if (stats)
            {
                vlc.AcceptLine("+----[ begin of statistical info ]");
                for (var index = 0; index < 12; index++)
                {
                    // Every row carries the same label, so only row order tells them apart. The
                    // first row is 500 and the eighth is 10, and the check expects Buffered 500
                    // and VideoReady true from them.
                    var value = index == 7 ? 10 : index == 0 ? 500 : 0;
                    vlc.AcceptLine("| 本地化标签 : " + value);
                }
                vlc.AcceptLine("+----[ end of statistical info ]");
            }
            vlc.AcceptLine("stats: returned 0 (no error)");
        }
        // The writer callback replies at once, so a single read sends one command batch and gets a
        // full answer.
        vlc = new VlcPlaybackProgress(command =>
        {
            writes++;
            Reply(20);
        });
        var sample = await vlc.ReadAsync(CancellationToken.None);
        Check(
            "vlcOrderedTimeLengthLocalizedStatistics",
            sample.Position == 20
            && sample.Duration == 3600
            && sample.Buffered == 500
            && sample.VideoReady == true
            && sample.Paused == false
            && writes == 1);

        // After Close, a read must give an unknown position instead of waiting for a reply.
        vlc.Close();
        sample = await vlc.ReadAsync(CancellationToken.None);
        Check("vlcClosedSessionUnknown", sample.Position is null);

        // This writer never replies, so the first read must end with an unknown sample.
        vlc = new VlcPlaybackProgress(command => writes++);
        sample = await vlc.ReadAsync(CancellationToken.None);
        Check("vlcMissingRepliesAreUnknown", sample.Position is null);
        var before = writes;
        // The reply fed while this read is pending must be treated as the late answer to the
        // previous batch. The read gives an unknown sample and sends no new command.
        var staleRead = vlc.ReadAsync(CancellationToken.None);
        Reply(99);
        sample = await staleRead;
        Check(
            "vlcLateReplyDrainedWithoutNewBatch",
            sample.Position is null
            && writes == before);
        // The next read sends exactly one new batch. Its reply has no statistics block, so
        // VideoReady must stay null while position 0 and length 3600 are read.
        var newRead = vlc.ReadAsync(CancellationToken.None);
        Reply(0, false);
        sample = await newRead;
        Check(
            "vlcFreshSeekZeroAndUnknownVideo",
            sample.Position == 0
            && sample.Duration == 3600
            && sample.VideoReady is null
            && writes == before + 1);
        using (var cancelled = new CancellationTokenSource())
        {
            var cancellation = vlc.ReadAsync(cancelled.Token);
            cancelled.Cancel();
            var caught = false;
            try
            {
                await cancellation;
            }
            catch (OperationCanceledException)
            {
                caught = true;
            }
            Check("vlcCallerCancellation", caught);
        }
        vlc.Close();
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Checks ReadVodPlaybackProgressAsync against a pipe server that appears late. The first read
    /// must give an unknown sample, a later read must recover a full sample, and a cancelled token
    /// must surface as OperationCanceledException.
    /// </summary>
    public static async Task<int> RunProgressIpcAsync()
    {
        var name = "haozhui_progress_test_" + Guid.NewGuid().ToString("N");
        // The eight-second token bounds the server and every read, and the finally block cancels
        // it to stop the server.
        using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var serverTask = Task.Run(async () =>
        {
            // The server starts listening only after 1300 ms, so the first read finds no pipe and
            // must end with an unknown sample.
            await Task.Delay(1300, lifetime.Token);
            // One pipe instance is created per request, six in all. The second read is awaited
            // before the server task, so the second read must make all six connections for
            // serverTask to finish.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                using var pipe = new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(lifetime.Token);
                // Opened with leaveOpen true, so the pipe is still writable after the request line
                // has been read.
                using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, true, 1024, true);
                using var line = System.Text.Json.JsonDocument.Parse(
                    (await reader.ReadLineAsync(lifetime.Token))!);
                // Takes the second element of the request's "command" array as the property name
                // and answers from the switch below. Any name not listed gets true through the
                // default arm.
                var command = line.RootElement.GetProperty("command")[1].GetString();
                object value = command switch
                {
                    "time-pos" => 0.0,
                    "duration" => 2712.64,
                    "demuxer-cache-time" => 4.0,
                    "pause" => false,
                    "vo-configured" => true,
                    _ => true,
                };
                // The reply is one JSON object on one line, with request_id 1, error "success" and
                // the value as data.
                var response = System.Text.Json.JsonSerializer.Serialize(new
                {
                    request_id = 1,
                    error = "success",
                    data = value,
                }) + "\n";
                await pipe.WriteAsync(
                    System.Text.Encoding.UTF8.GetBytes(response),
                    lifetime.Token);
                await pipe.FlushAsync(lifetime.Token);
            }
        }, lifetime.Token);
        try
        {
            var firstUnknown = await WinFormsMainForm.ReadVodPlaybackProgressAsync(
                name,
                lifetime.Token);
            var firstUnknownReady =
                firstUnknown.Position is null
                && firstUnknown.VideoReady is null;
            Console.WriteLine(
                "vodColdIpcTimeoutIsUnknown=" + firstUnknownReady);
            // The wait pushes the second read past the server's 1300 ms startup delay.
            await Task.Delay(550, lifetime.Token);
            var sample = await WinFormsMainForm.ReadVodPlaybackProgressAsync(
                name,
                lifetime.Token);
            await serverTask;
            // The expected values match the server's answers: time-pos 0, duration 2712.64, cache
            // 4. Buffering can only be true through the default arm.
            var recovered = sample.Position == 0
                && sample.Duration == 2712.64
                && sample.Buffered == 4
                && sample.VideoReady == true
                && sample.Buffering == true;
            Console.WriteLine("vodLateIpcCanRecover=" + recovered);

            // Feeds the recovered sample to a buffering monitor twice, at 0 and at 12000 ms. The
            // second argument is computed as buffering and not paused, and the check expects a
            // stall even with the position at 0.
            var monitor = new PlaybackNetworkPolicy.BufferingMonitor(12000);
            monitor.IsStalled(
                0,
                sample.Buffering == true && sample.Paused != true,
                sample.Position,
                sample.Buffered,
                0);
            var deadlineStillActive = monitor.IsStalled(
                12000,
                sample.Buffering == true && sample.Paused != true,
                sample.Position,
                sample.Buffered,
                0);
            Console.WriteLine("vodSeekZeroStillRecovers=" + deadlineStillActive);

            // The token is already cancelled, so the read must throw OperationCanceledException
            // instead of returning an unknown sample.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var cancellation = false;
            try
            {
                await WinFormsMainForm.ReadVodPlaybackProgressAsync(
                    name,
                    cancelled.Token);
            }
            catch (OperationCanceledException)
            {
                cancellation = true;
            }
            Console.WriteLine("vodProgressCallerCancellationPreserved=" + cancellation);
            return firstUnknownReady && recovered && deadlineStillActive && cancellation
                ? 0
                : 1;
        }
        finally
        {
            // The token is cancelled first, so a server still waiting to connect stops. Its
            // cancellation exception is swallowed, while any other server failure still escapes.
            lifetime.Cancel();
            try
            {
                await serverTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
    /// <summary>
    /// Answers every request with HTTP 200 and a JSON body holding an empty items array, whatever
    /// the method or path.
    /// </summary>
    private sealed class EmptyConversationHandler : System.Net.Http.HttpMessageHandler
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage request,
            CancellationToken token) =>
            Task.FromResult(new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new System.Net.Http.StringContent(
                    """{"ok":true,"items":[],"nextBeforeId":0}"""),
            });
    }

    /// <summary>
    /// Looks up a non-public instance field of WinFormsMainForm by name. A misspelled or renamed
    /// field gives null, and the caller's ! then throws inside the Shown handler, so the run is
    /// reported as failed.
    /// </summary>
    private static System.Reflection.FieldInfo? GetField(string name) =>
        typeof(WinFormsMainForm).GetField(
            name,
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// Calls the protected OnKeyDown directly, so the list's KeyDown handlers run at once on this
    /// thread without going through the Windows message queue.
    /// </summary>
    private static void SendKey(ListBox list, Keys key)
    {
        typeof(Control).GetMethod(
            "OnKeyDown",
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(list, [new KeyEventArgs(key)]);
    }
}
