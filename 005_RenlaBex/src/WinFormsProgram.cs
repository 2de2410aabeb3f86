/*
 * Starts the program in one of three modes chosen by its arguments: a network-time helper tied to
 * a window handle, a console command runner, or the single-instance windowed app. For the windowed
 * app, a named mutex detects a copy that is already running. A later copy sends "activate\n" to
 * the first copy over a named pipe and exits; if the pipe fails, it looks for the other process's
 * main window itself. The first copy runs its cleanup, shows the main form and, once the form is
 * shown, listens on the pipe until the form closes. Startup failures are appended to a per-user
 * log file and reported on the parent console or in a message box.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RenlaBex
{
    public static class WinFormsProgram
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so copies in other
        /// sessions do not see it. The pipe name uses the same suffix.
        /// </summary>
        private const string SingleInstanceMutexName = @"Local\RenlaBex_1E3E357D_7EB8_4C4E_AEB5_1BE6C4A3E0C9";
        private const string SingleInstancePipeName = "RenlaBex_1E3E357D_7EB8_4C4E_AEB5_1BE6C4A3E0C9";
        /// <summary>
        /// ShowWindow command that restores a minimized window; ActivateExistingProcessWindow
        /// passes it.
        /// </summary>
        private const int SwRestore = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint processId);
        /// <summary>
        /// Gives the client the pipe server's process id, so the client can grant that process
        /// foreground rights before asking it to come forward.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint serverProcessId);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                return MainCore(args);
            }
            catch (Exception ex)
            {
                WriteStartupFailureLog(ex);
                // Arguments mean a command-line run, so the error goes to the parent console's
                // error stream. Without arguments, a message box is shown. Failures while
                // reporting are swallowed, and the exit code is 1 either way.
                if (args.Length > 0)
                {
                    try
                    {
                        ConsoleBridge.AttachToParentConsole();
                        Console.Error.WriteLine(ex);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    TryShowStartupFailureMessage();
                }
                return 1;
            }
        }

        private static int MainCore(string[] args)
        {
            // Registered first so that failures during form construction are logged as well.
            RegisterStartupExceptionLogging();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Helper mode needs exactly two arguments, and the second must be a positive integer.
            // NumberStyles.None rejects signs, spaces and separators. For example,
            // "--network-time-sync-helper 123456" passes handle 123456, while "+5" fails to parse
            // and falls through to the command runner.
            if (args.Length == 2
                && args[0] == "--network-time-sync-helper"
                && long.TryParse(
                    args[1],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out long helperWindowHandle
                )
                && helperWindowHandle > 0)
            {
                return NetworkTimeSync.RunHelperAsync(new IntPtr(helperWindowHandle))
                    .GetAwaiter()
                    .GetResult();
            }
            // Any other argument list runs the command runner synchronously. These modes skip the
            // mutex, so they can run beside the windowed app.
            if (args.Length > 0)
            {
                ConsoleBridge.AttachToParentConsole();
                return CliRunner.RunAsync(args).GetAwaiter().GetResult();
            }
            // isFirstInstance is true only if this call created the mutex. The mutex stays held
            // for the whole UI run and is released by the Dispose in finally.
            var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
            try
            {
                if (!isFirstInstance)
                {
                    RequestExistingInstanceActivation();
                    return 0;
                }
                // Mono keeps a named mutex inside its own process, so there a running first copy
                // is found by its activation pipe; a copy that answers has been asked to come
                // forward.
                if (Type.GetType("Mono.Runtime") is not null && TryRequestExistingInstanceActivation(SingleInstancePipeName))
                {
                    return 0;
                }
                // Only the copy that goes on to show the UI runs these cleanups. The media cache
                // cleanup is started on the thread pool and not awaited, so its failures are not
                // seen here.
                UpdateInstallerCleanup.CleanupOnStartup();
                ProtectedAssetStore.CleanupStaleTemporaryFiles();
                _ = Task.Run(PlaybackCachePolicy.CleanupPersistentMediaCache);
                Run();
                return 0;
            }
            finally
            {
                singleInstanceMutex?.Dispose();
            }
        }

        public static void Run()
        {
            using var mainForm = new WinFormsMainForm();
            using var pipeCts = new CancellationTokenSource();
            // The listener starts only once the window exists, so an activation request always
            // finds a form to raise. The returned task is not observed.
            mainForm.Shown += (_, _) => StartActivationPipeServer(mainForm, pipeCts.Token);
            try
            {
                Application.Run(mainForm);
            }
            finally
            {
                // Stops the pipe listener loop after the message loop ends, whether normally or by
                // exception.
                pipeCts.Cancel();
            }
        }

        private static void RegisterStartupExceptionLogging()
        {
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process, so the app logs, shows the message and keeps running. The AppDomain handler
            // can only log.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
            {
                WriteStartupFailureLog(e.Exception);
                TryShowStartupFailureMessage();
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception exception)
                {
                    WriteStartupFailureLog(exception);
                }
                else
                {
                    // Objects that are not Exceptions are wrapped so the log still gets readable
                    // text.
                    WriteStartupFailureLog(new InvalidOperationException(
                        $"Unhandled non-Exception object: {e.ExceptionObject}"));
                }
            };
        }

        /// <summary>
        /// Each call appends a block: a dashed header with the local time and UTC offset, then the
        /// exception text. A null exception gives an empty line. Every I/O error is swallowed.
        /// </summary>
        private static void WriteStartupFailureLog(Exception? ex)
        {
            try
            {
                var path = StartupLogPath();
                Directory.CreateDirectory(
                    Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
                var text = new StringBuilder()
                    .Append("----- ")
                    .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"))
                    .Append(" -----")
                    .AppendLine()
                    .AppendLine(ex?.ToString())
                    .ToString();
                File.AppendAllText(path, text, Encoding.UTF8);
            }
            catch
            {
                // Never let diagnostics mask the original startup failure.
            }
        }

        private static string StartupLogPath()
        {
            // Falls back to the temp folder when the local application data path is empty. The log
            // sits at <root>/<app folder>/logs/startup.log.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.GetTempPath();
            }
            return Path.Combine(root, "好追电脑版", "logs", "startup.log");
        }

        private static void TryShowStartupFailureMessage()
        {
            try
            {
                ThemedMessageBox.Show(
                    $"好追启动失败。请把下面这个问题日志发给开发者：{Environment.NewLine}{StartupLogPath()}",
                    "好追启动失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1);
            }
            catch
            {
                // If WinForms itself is unavailable, the file log is the fallback.
            }
        }

        /// <summary>
        /// Exposes the object names so tests can check them.
        /// </summary>
        public static string SingleInstanceMutexNameForTest() => SingleInstanceMutexName;
        public static string SingleInstancePipeNameForTest() => SingleInstancePipeName;

        /// <summary>
        /// Each loop pass creates one inbound byte-mode server, waits for a client and reads
        /// exactly 9 bytes. The form is activated only if those bytes are "activate\n". The
        /// optional pipeName lets callers listen on another name.
        /// </summary>
        internal static Task StartActivationPipeServer(
            Form mainForm,
            CancellationToken cancellationToken,
            string? pipeName = null) =>
            Task.Run(async () =>
            {
                // Cancellation while waiting ends the loop. Any other failure, such as a short
                // message, a read timeout or a pipe name still in use, waits 200 ms and retries.
                // That delay throws once cancelled, which ends the task.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        using var server = new System.IO.Pipes.NamedPipeServerStream(
                            pipeName ?? SingleInstancePipeName,
                            System.IO.Pipes.PipeDirection.In,
                            maxNumberOfServerInstances: 1,
                            System.IO.Pipes.PipeTransmissionMode.Byte,
                            System.IO.Pipes.PipeOptions.Asynchronous);
                        await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        // The 2-second limit keeps a client that connects but never writes from
                        // blocking later activations.
                        readTimeout.CancelAfter(TimeSpan.FromSeconds(2));
                        var payload = new byte[9];
                        await server.ReadExactlyAsync(payload, readTimeout.Token).ConfigureAwait(false);
                        if (payload.AsSpan().SequenceEqual("activate\n"u8)) ActivateMainForm(mainForm);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                    catch { await Task.Delay(200, cancellationToken).ConfigureAwait(false); }
                }
            }, cancellationToken);

        private static void RequestExistingInstanceActivation()
        {
            // If no listener answers, the window search is the fallback.
            if (!TryRequestExistingInstanceActivation(SingleInstancePipeName))
            {
                ActivateExistingProcessWindow();
            }
        }

        internal static bool TryRequestExistingInstanceActivation(string pipeName)
        {
            try
            {
                using var client = new System.IO.Pipes.NamedPipeClientStream(
                    ".", pipeName, System.IO.Pipes.PipeDirection.Out);
                // Waits up to 900 ms for a listener; a timeout throws and gives false. True means
                // only that the message was written, not that the window came forward.
                client.Connect(timeout: 900);
                if (GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverProcessId))
                {
                    // If the server's process id cannot be read, the grant is skipped and the
                    // message is still sent.
                    AllowSetForegroundWindow(serverProcessId);
                }
                var payload = System.Text.Encoding.UTF8.GetBytes("activate\n");
                client.Write(payload, 0, payload.Length);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ActivateMainForm(Form mainForm)
        {
            // The pipe loop runs on a pool thread, so the call is re-posted to the UI thread with
            // BeginInvoke. The re-entered call then takes the UI path below. WinFormsMainForm uses
            // its own activation; any other form is restored, shown and raised.
            if (mainForm.IsDisposed || mainForm.Disposing)
            {
                return;
            }

            if (mainForm.InvokeRequired)
            {
                try
                {
                    // BeginInvoke can throw if the window handle has already gone; the request is
                    // then dropped.
                    mainForm.BeginInvoke(new Action(() => ActivateMainForm(mainForm)));
                }
                catch
                {
                }
                return;
            }
            if (mainForm is WinFormsMainForm win) { win.ActivateFromDesktopShortcut(); return; }

            if (mainForm.WindowState == FormWindowState.Minimized)
            {
                mainForm.WindowState = FormWindowState.Normal;
            }
            mainForm.Show();
            mainForm.BringToFront();
            mainForm.Activate();
            SetForegroundWindow(mainForm.Handle);
        }

        private static void ActivateExistingProcessWindow()
        {
            // Makes up to 10 passes, 100 ms apart (about one second), over processes with the same
            // name. The retries allow for another copy whose main window handle is still zero. The
            // first other process with a window is restored and brought forward, and every Process
            // object is disposed.
            var processName = Process.GetCurrentProcess().ProcessName;
            var currentPid = Environment.ProcessId;
            for (var attempt = 0; attempt < 10; attempt++)
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        if (p.Id == currentPid || p.MainWindowHandle == IntPtr.Zero)
                        {
                            continue;
                        }
                        ShowWindow(p.MainWindowHandle, SwRestore);
                        SetForegroundWindow(p.MainWindowHandle);
                        return;
                    }
                    catch
                    {
                        // ignore
                    }
                    finally { p.Dispose(); }
                }
                Thread.Sleep(100);
            }
        }
    }
}
