/*
 * Hosts an external game process inside this form, either the default card game or offline xiangqi
 * when the xiangqi flag is set. It first prepares the downloaded resources and the game
 * executable. It then launches the process with a per-launch named pipe and the surface's window
 * handle, finds the process's window and reparents it into the surface. Over the pipe, a
 * line-based UTF-8 protocol carries key commands, pause/resume and authorization out through the
 * _commands channel, and brings ready, speech, coin and engine requests back in. A 150 ms timer
 * running Pulse drives window discovery, the startup timeout, login revalidation and the switch
 * between active and paused as focus, menus and login state change. Fail and StopPlayer only latch
 * on, tearing the player down and leaving a message on the surface.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class DoudizhuForm : ThemedForm
{
    /// <summary>
    /// The entries OpenGameMenu shows. The chosen command is held in _pendingMenuCommand and sent
    /// to the game when it next resumes. Two are handled by the host instead: profile opens the
    /// coin page, and exit closes the form when the game is not ready or has failed.
    /// </summary>
    internal static readonly (string Title, string Command)[] MenuItems =
    {
        ("继续游戏", "continue"),
        ("个人中心", "profile"),
        ("操作说明", "help"),
        ("背景音乐开关", "music"),
        ("音效开关", "effects"),
        ("切换看牌或语音操作", "visual"),
        ("退出游戏", "exit")
    };

    /// <summary>
    /// The control the game window is parented into; until that happens it paints Notice centred
    /// and word-wrapped.
    /// </summary>
    internal sealed class GameSurface : Control
    {
        /// <summary>
        /// Status text shown while preparing or after a failure; callers Invalidate the surface
        /// after changing it so it repaints.
        /// </summary>
        internal string Notice = "斗地主正在准备，请稍候。";
        internal GameSurface()
        {
            BackColor = Color.FromArgb(9, 33, 28);
            ForeColor = Color.White;
            AccessibleName = "斗地主";
            AccessibleRole = AccessibleRole.Pane;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Notice, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override AccessibleObject CreateAccessibilityInstance() => new SurfaceAccessibility(this);

        /// <summary>
        /// Reports zero accessible children, so the surface is exposed as a single pane element.
        /// </summary>
        private sealed class SurfaceAccessibility : ControlAccessibleObject
        {
            public SurfaceAccessibility(Control owner) : base(owner) { }
            public override int GetChildCount() => 0;
            public override AccessibleRole Role => AccessibleRole.Pane;
        }
    }

    /// <summary>
    /// Callback shape for EnumWindows and EnumChildWindows; returning false stops the enumeration
    /// early.
    /// </summary>
    private delegate bool WindowVisitor(IntPtr window, IntPtr value);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr value);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, WindowVisitor visitor, IntPtr value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtrW(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowLongPtrW(IntPtr window, int index, IntPtr value);
    [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr window, IntPtr parent);
    [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern IntPtr SetFocus(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flag);
    private const int GwlStyle = -16, GwlUserData = -21;
    /// <summary>
    /// Style bits used in Pulse to turn the game's window into a child of the surface; WsChild is
    /// also reused as a bit mask on key messages in ProcessCmdKey.
    /// </summary>
    private const long WsChild = 0x40000000L, WsPopup = 0x80000000L, WsCaption = 0x00C00000L;

    private readonly GameSurface _surface = new() { Dock = DockStyle.Fill, TabStop = true };
    private readonly bool _xiangqi;
    private readonly Func<bool> _quiet;
    private readonly XiangqiEngine _xiangqiEngine = new();
    private bool _lastQuiet;
    /// <summary>
    /// For the main game these route through _speechQueue; for xiangqi they call the supplied
    /// delegates directly. _narrate falls back to _speech when no narrator is given.
    /// </summary>
    private readonly Action<string> _speech, _narrate;
    private readonly Action _stopSpeech;
    private readonly Func<System.Threading.Tasks.Task<bool>> _verifyLogin;
    private readonly Func<bool> _loginCurrent;
    private readonly DoudizhuCoins _coins;
    private ThemedForm _coinPage;
    private bool _loginChecking;
    /// <summary>
    /// TickCount64 deadlines. The host counts as authorized until _loginUntil, which is set 30 s
    /// after each successful check. A new check is due after _nextLoginCheck: 15 s after a success,
    /// 3 s after a soft failure.
    /// </summary>
    private long _loginUntil, _nextLoginCheck;
    private readonly DoudizhuSpeechQueue _speechQueue;
    /// <summary>
    /// Serializes _active changes with speech calls. Pipe lines arrive on the bridge's pool thread,
    /// while SetSpeechActive runs on the UI thread.
    /// </summary>
    private readonly object _speechGate = new();
    private readonly FlowLayoutPanel _preparation = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
    private readonly Button _retry = new Button { Text = "重试下载", AutoSize = true, Visible = false };
    private bool _downloading;
    /// <summary>
    /// Bumped on every xiangqi preparation, so progress reports from an earlier attempt are
    /// ignored.
    /// </summary>
    private int _preparationGeneration;
    private readonly ProgressBar _xiangqiProgress = new ProgressBar { Width = 260, Minimum = 0, Maximum = 100, AccessibleName = "象棋资源下载进度" };
    private string _audioPath = "", _gameExecutable = "";
    private readonly System.Windows.Forms.Timer _pulse = new System.Windows.Forms.Timer { Interval = 150 };
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Outgoing protocol lines. Send may write from any thread, and the single sender loop in
    /// BridgeAsync drains them to the pipe in order.
    /// </summary>
    private readonly Channel<string> _commands = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private NamedPipeServerStream _pipe;
    private Process _player;
    private IntPtr _gameWindow;
    /// <summary>
    /// _ready means the game has sent ready, and _active means play and speech are resumed. _failed
    /// and _stopped are only ever set to true, never cleared.
    /// </summary>
    private bool _ready, _active, _failed, _stopped;
    private bool _menuOpen;
    /// <summary>
    /// A menu command waiting to be sent once Pulse sees the game become visible again.
    /// </summary>
    private string _pendingMenuCommand;
    /// <summary>
    /// Measures time since launch for StartupTimedOut.
    /// </summary>
    private readonly Stopwatch _startup = new();

    /// <summary>
    /// Optional delegates default to inert values: not quiet, login never verified and never
    /// current. Without a loginCurrent delegate, the main game therefore stops at its first login
    /// check in PrepareAsync.
    /// </summary>
    internal DoudizhuForm(Action<string> speech, Action stopSpeech, Func<System.Threading.Tasks.Task<bool>> verifyLogin = null, Func<bool> loginCurrent = null, DoudizhuCoins coins = null, Action prepareSpeech = null, bool xiangqi = false, Func<bool> quiet = null, Action<string> narrate = null)
    {
        _xiangqi = xiangqi;
        _quiet = quiet ?? (() => false);
        _verifyLogin = verifyLogin ?? (() => System.Threading.Tasks.Task.FromResult(false));
        _loginCurrent = loginCurrent ?? (() => false);
        _coins = coins;
        // The queue's failure callback hops to the UI thread and tells the game its voice is
        // unavailable, but only while the game is active and not stopped.
        _speechQueue = new DoudizhuSpeechQueue(speech, stopSpeech, () => Post(() => { if (_active && !_stopped) Send("voice-error:内置哲隐语音暂不可用，请检查好追语音设置。"); }), prepareSpeech);
        _speech = xiangqi ? speech : _speechQueue.Speak;
        _stopSpeech = xiangqi ? stopSpeech : _speechQueue.Stop;
        _narrate = narrate ?? _speech;
        Text = xiangqi ? "好追 — 离线象棋" : "好追 — 斗地主";
        AccessibleName = xiangqi ? "离线象棋" : "斗地主";
        if (xiangqi)
        {
            _surface.AccessibleName = "离线象棋棋盘";
            _surface.Notice = "正在准备本地象棋。";
            _retry.Text = "重试准备";
        }
        Size = new System.Drawing.Size(1000, 760);
        MinimumSize = new System.Drawing.Size(680, 560);
        StartPosition = FormStartPosition.CenterParent;
        MainPageStyle.Mark(this, MainPageStyle.Role.Page);
        Controls.Add(_surface);
        var exit = new Button { Text = "返回工具", AutoSize = true };
        exit.Click += (_, _) => Close();
        _retry.Click += async (_, _) => await PrepareAsync();
        if (xiangqi) _preparation.Controls.Add(_xiangqiProgress);
        _preparation.Controls.Add(_retry);
        _preparation.Controls.Add(exit);
        Controls.Add(_preparation);
        // Focus landing on the surface is forwarded to the embedded window once the game is ready
        // and the window has been found.
        _surface.GotFocus += (_, _) => { if (_ready && _gameWindow != IntPtr.Zero) SetFocus(_gameWindow); };
        _surface.Resize += (_, _) => ResizePlayer();
        _surface.MouseUp += (_, e) => { if (!_xiangqi && e.Button == MouseButtons.Right) OpenGameMenu(); };
        // Preparation starts only after the form is shown, so the form handle Post depends on
        // already exists.
        Shown += async (_, _) => await PrepareAsync();
        // Closing tears down the process, pipe and timer before the speech queue is released.
        FormClosed += (_, _) => { StopPlayer(); _speechQueue.Dispose(); };
        _pulse.Tick += (_, _) => Pulse();
    }

    /// <summary>
    /// Marshals work from pipe and background tasks onto the UI thread. Work is dropped if the
    /// handle isn't created yet or the form is disposing, including the case where BeginInvoke
    /// throws during teardown.
    /// </summary>
    private void Post(Action action)
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke(() => { if (!IsDisposed && !Disposing) action(); }); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs only after preparation has set _gameExecutable and _audioPath. The bridge starts
    /// waiting on the freshly named pipe before the process launches, so the child can connect
    /// immediately. Any failure, including a missing file, ends in Fail.
    /// </summary>
    private void StartPlayer()
    {
        _speechQueue.Warm();
        try
        {
            var executable = _gameExecutable;
            if (!File.Exists(executable)) throw new FileNotFoundException();
            var name = "PririRia.Doudizhu." + Guid.NewGuid().ToString("N");
            // Allows a single server instance, so only one client can connect to this pipe name.
            _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (PipeOptions)0x20000000 /* CurrentUserOnly, which net48 does not name */);
            _ = BridgeAsync(_pipe, _lifetime.Token);
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            // On Windows versions earlier than 10.0.19043, -force-d3d11 is added ahead of the
            // other arguments.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19043))
                start.ArgumentList.Add("-force-d3d11");
            // Passes the surface handle, the pipe name and the audio resource path to the child on
            // its command line.
            foreach (var argument in new[] { "-parentHWND", _surface.Handle.ToInt64().ToString(), "delayed", "-screen-fullscreen", "0", "-pririria-pipe", name, "-pririria-audio", _audioPath, "-nolog" })
                start.ArgumentList.Add(argument);
            if (_xiangqi) start.ArgumentList.Add("-pririria-xiangqi");
            // A null result from OwnedChildProcesses.Start is treated as a launch failure and
            // reaches the catch below.
            _player = OwnedChildProcesses.Start(start) ?? throw new IOException();
            _startup.Restart();
            // From here the 150 ms pulse looks for the game window, embeds it and enforces the
            // startup timeout.
            _pulse.Start();
        }
        catch
        {
            Fail("斗地主组件未能启动，请检查安装文件。退格返回工具，Esc打开游戏菜单。");
        }
    }

    /// <summary>
    /// Re-entry is ignored while a download runs, after a stop, or once a player exists, so Shown
    /// and the retry button cannot start two launches. For the main game, asset download and game
    /// component preparation run in parallel under one linked token. Login is checked both before
    /// and after the downloads.
    /// </summary>
    private async System.Threading.Tasks.Task PrepareAsync()
    {
        if (_downloading || _stopped || _player != null) return;
        if (_xiangqi)
        {
            await PrepareXiangqiAsync();
            return;
        }
        _downloading = true;
        _retry.Visible = false;
        _surface.Notice = "正在检查斗地主所需资源。";
        _surface.Invalidate();
        BusinessNotice.Speak(_surface, _surface.Notice);
        // Progress<T> captures the UI synchronization context here, so these callbacks run on the
        // UI thread. They stop updating once the form is gone, the lifetime is cancelled or
        // downloading has ended.
        var progress = new Progress<int>(percent =>
        {
            if (IsDisposed || _lifetime.IsCancellationRequested || !_downloading) return;
            _surface.Notice = "正在下载所需资源，" + percent + "%。";
            _surface.Invalidate();
            BusinessNotice.Speak(_surface, _surface.Notice);
        });
        try
        {
            if (!_loginCurrent())
                throw new IOException("请登录好追账号后再进入斗地主。");
            // Starts the first login verification alongside the downloads; its success opens the
            // authorization window the game later needs.
            if (!_loginChecking) _ = CheckLoginAsync();
            var assets = DoudizhuAssets.Current();
            var componentProgress = new Progress<int>(percent =>
            {
                if (IsDisposed || _lifetime.IsCancellationRequested || !_downloading) return;
                _surface.Notice = "正在准备斗地主，" + percent + "%。";
                _surface.Invalidate();
                BusinessNotice.Speak(_surface, _surface.Notice);
            });
            using var preparation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            System.Threading.Tasks.Task assetPreparation = System.Threading.Tasks.Task.Run(async () =>
            {
                // Cancelling before rethrowing stops the sibling preparation, while this task
                // still faults with the real error.
                try { await assets.EnsureAsync(progress, preparation.Token); }
                catch { preparation.Cancel(); throw; }
            });
            System.Threading.Tasks.Task<string> gamePreparation = System.Threading.Tasks.Task.Run(async () =>
            {
                try { return await OptionalComponentStore.Current.EnsureGameAsync(preparation.Token, componentProgress); }
                catch { preparation.Cancel(); throw; }
            });
            // If either task faults, awaiting WhenAll rethrows and control moves to the catch
            // below, which shows a retry button.
            await System.Threading.Tasks.Task.WhenAll(assetPreparation, gamePreparation);
            _gameExecutable = await gamePreparation;
            if (IsDisposed || _stopped || _lifetime.IsCancellationRequested) return;
            // A long download can outlast the login, so it is rechecked before launching.
            if (!_loginCurrent())
                throw new IOException("登录状态已失效，请重新登录好追账号。");
            if (IsDisposed || _lifetime.IsCancellationRequested) return;
            _audioPath = assets.FilePath;
            _preparation.Visible = false;
            // Silences the progress announcements before the game starts producing its own speech.
            _stopSpeech();
            BusinessNotice.Cancel(_surface);
            _surface.Notice = "斗地主正在准备，请稍候。";
            _surface.Invalidate();
            StartPlayer();
        }
        catch (Exception error)
        {
            if (IsDisposed || _lifetime.IsCancellationRequested) return;
            // An IOException whose message contains a character between U+3400 and U+9FFF, like
            // the login messages thrown above, is shown as is. Every other error gets the generic
            // download-failure text.
            _surface.Notice = error is IOException && error.Message.Any(c => c >= 0x3400 && c <= 0x9FFF)
                ? error.Message
                : "资源下载失败，请检查网络或存储空间后重试。";
            _surface.Invalidate();
            _retry.Visible = true;
            _retry.Focus();
            BusinessNotice.Speak(_surface, _surface.Notice);
        }
        finally { _downloading = false; }
    }

    /// <summary>
    /// Fresh only when verification happened less than 5000 ms ago; a timestamp later than now
    /// counts as stale. Example: verifiedAt 10000 with now 14999 is fresh, while now 15000 is not.
    /// </summary>
    internal static bool EntryVerificationFresh(long verifiedAt, long now) => now >= verifiedAt && now - verifiedAt < 5000;

    /// <summary>
    /// Runs off the UI thread for the pipe's lifetime. After the child connects, it starts a sender
    /// task and reads lines until end of stream or cancellation, dispatching each known line and
    /// ignoring unknown ones. A normal end of stream reports a connection-ended failure. Any other
    /// error, when not cancelled, reports a disconnect.
    /// </summary>
    private async System.Threading.Tasks.Task BridgeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            // leaveOpen is true, so disposing the reader and writer leaves the pipe open;
            // StopPlayer disposes it. UTF8Encoding(false) writes no byte-order mark in front of
            // the first command.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
            // The sender is the only reader of _commands, matching the SingleReader channel
            // option.
            var sending = System.Threading.Tasks.Task.Run(async () => { await foreach (var command in _commands.Reader.ReadAllAsync(token)) await writer.WriteLineAsync(command.AsMemory(), token); }, token);
            string line;
            while (!token.IsCancellationRequested && (line = await reader.ReadLineAsync(token).ConfigureAwait(false)) != null)
            {
                // An oversized line throws into the generic catch, which fails the session.
                if (line.Length > 16 * 1024) throw new InvalidDataException();
                // On ready, the game is told the quiet state (xiangqi) or, if still inside the
                // authorization window, that the host is authorized. Pulse then runs, and resume
                // is sent if the game is already active.
                if (line == "ready") Post(() => { _ready = true; if (_xiangqi) Send("quiet:" + (_quiet() ? "1" : "0")); if (!_xiangqi && _loginCurrent() && Environment.TickCount64 < _loginUntil) Send("host-authorized"); Pulse(); if (_active) Send("resume"); });
                else if (line == "menu" && !_xiangqi) Post(OpenGameMenu);
                else if (_xiangqi && line.StartsWith("xiangqi-engine:", StringComparison.Ordinal)) _ = ReplyXiangqiAsync(line[15..]);
                else if (_xiangqi && line.StartsWith("xiangqi-narrate:", StringComparison.Ordinal)) { var text = Encoding.UTF8.GetString(Convert.FromBase64String(line[16..])); lock (_speechGate) { if (_active && !_stopped) _narrate(text); } }
                else if (_xiangqi && line == "xiangqi-cancel") _xiangqiEngine.Cancel();
                else if (line == "stop") { lock (_speechGate) { if (_active) _stopSpeech(); } }
                else if (line == "exit") Post(Close);
                else if (!_xiangqi && line.StartsWith("coins:", StringComparison.Ordinal)) { var request = Encoding.UTF8.GetString(Convert.FromBase64String(line[6..])); _ = ReplyCoinsAsync(request); }
                else if (line.StartsWith("speak:", StringComparison.Ordinal)) { var text = Encoding.UTF8.GetString(Convert.FromBase64String(line[6..])); ReceiveTableSpeech(text); }
            }
            // Completing the writer lets the sender loop finish before the end of the connection
            // is reported.
            _commands.Writer.TryComplete();
            await sending;
            if (!token.IsCancellationRequested) Post(() => Fail("斗地主连接已结束。退格返回工具后重试，Esc打开游戏菜单。"));
        }
        catch (OperationCanceledException) { }
        catch { if (!token.IsCancellationRequested) Post(() => Fail("斗地主语音连接已断开。退格返回工具，Esc打开游戏菜单。")); }
    }

    internal void ReportSpeechFailure() => Post(() => { if (_active && !_stopped) Send("voice-error:语音暂不可用，请检查好追语音设置中所选引擎后重试。"); });

    /// <summary>
    /// Commands sent before the child connects wait in the unbounded channel. After the lifetime is
    /// cancelled they are dropped here, and after the writer completes TryWrite rejects them.
    /// </summary>
    private void Send(string command)
    {
        if (!_lifetime.IsCancellationRequested) _commands.Writer.TryWrite(command);
    }

    /// <summary>
    /// Forwards a coin request from the game only while the authorization window is open; otherwise
    /// a failure reply is built locally. An ok:true result also refreshes authorization just as a
    /// successful login check does. The reply goes back base64-encoded as long as the session is
    /// not stopped and the login is still current.
    /// </summary>
    private async System.Threading.Tasks.Task ReplyCoinsAsync(string request)
    {
        string result;
        try
        {
            if (_coins == null || Environment.TickCount64 >= _loginUntil)
                throw new IOException("登录正在重新核验");
            result = await _coins.RequestAsync(request, _lifetime.Token);
        }
        catch (Exception error) when (TerminalMoveAuth(error))
        {
            Post(() => Fail("好追账号登录状态已失效，请返回并重新登录。"));
            return;
        }
        catch (Exception error) { result = DoudizhuCoins.Failure(request, error); }
        try
        {
            // A result that is not JSON is ignored here and is still forwarded unchanged below.
            using var document = JsonDocument.Parse(result);
            if (document.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                // Same effect as a valid CheckLoginAsync: authorized for 30 s, next check in 15 s,
                // then resume if active.
                Post(() => { if (!_stopped && _loginCurrent()) { _loginUntil = Environment.TickCount64 + 30000; _nextLoginCheck = Environment.TickCount64 + 15000; Send("host-authorized"); Pulse(); if (_active) Send("resume"); } });
            }
        }
        catch { }
        if (!_stopped && _loginCurrent()) Send("coins:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(result)));
    }

    /// <summary>
    /// Called from the bridge thread. The lock keeps a pause from SetSpeechActive from interleaving
    /// with a new utterance.
    /// </summary>
    internal void ReceiveTableSpeech(string text)
    {
        lock (_speechGate)
        {
            if (_active && !_stopped) _speech(text);
        }
    }

    internal void SetSpeechActive(bool active)
    {
        lock (_speechGate)
        {
            _active = active;
            // Going inactive also cuts off any speech already playing.
            if (!active) _stopSpeech();
        }
    }

    /// <summary>
    /// Keeps at most one page: a second call just activates the existing one. Opening it marks the
    /// menu open and pauses the game, so Pulse won't resume play. Closing it clears the mark and
    /// calls Pulse to resume.
    /// </summary>
    private void OpenCoinPage()
    {
        if (_coinPage != null && !_coinPage.IsDisposed)
        {
            _coinPage.Activate();
            return;
        }
        _menuOpen = true;
        SetSpeechActive(false);
        Send("pause");
        var page = new ThemedForm { Text = "斗地主个人中心", Size = new System.Drawing.Size(680, 600), MinimumSize = new System.Drawing.Size(420, 320), StartPosition = FormStartPosition.CenterParent };
        _coinPage = page;
        MainPageStyle.Mark(page, MainPageStyle.Role.Page);
        page.KeyPreview = true;
        page.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back) { e.Handled = true; e.SuppressKeyPress = true; page.Close(); }
        };
        var content = new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = "正在读取金币。", AccessibleName = "账号金币信息" };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var back = new Button { Text = "返回", AutoSize = true };
        var retry = new Button { Text = "刷新", AutoSize = true };
        back.Click += (_, _) => page.Close();
        buttons.Controls.Add(back);
        buttons.Controls.Add(new Label { Text = page.Text, AutoSize = true });
        buttons.Controls.Add(retry);
        page.Controls.Add(content);
        page.Controls.Add(buttons);
        // Fetches the profile through the coin service and speaks the result, keeping Refresh
        // disabled during the request. A missing nickname or coins property throws and shows the
        // generic read failure.
        async System.Threading.Tasks.Task Load()
        {
            retry.Enabled = false;
            try
            {
                if (_coins == null) throw new IOException("金币服务不可用");
                using var document = JsonDocument.Parse(await _coins.RequestAsync("{\"kind\":\"profile\"}", _lifetime.Token));
                var root = document.RootElement;
                if (page.IsDisposed || !_loginCurrent()) return;
                content.Text = "好追昵称：" + root.GetProperty("nickname").GetString() + Environment.NewLine +
                    "金币：" + root.GetProperty("coins").GetInt64();
                content.Select(0, 0); content.Focus(); _speech(content.Text);
            }
            catch (Exception error)
            {
                // API errors show their own message; anything else shows a fixed retry prompt.
                if (!page.IsDisposed) content.Text = error is HaoZhuiApiClient.ApiException ? error.Message : "金币读取失败，请刷新重试。";
            }
            finally { if (!page.IsDisposed) retry.Enabled = true; }
        }
        retry.Click += async (_, _) => await Load();
        page.Shown += async (_, _) => await Load();
        page.FormClosed += (_, _) => { _coinPage = null; _menuOpen = false; _stopSpeech(); _surface.Focus(); Pulse(); };
        page.Show(this);
    }

    /// <summary>
    /// Returns the first window that is owned by processId, has bit 0 set in its user-data slot and
    /// whose class name matches exactly. The parent's children are searched first, then all
    /// top-level windows. Returns zero when nothing matches.
    /// </summary>
    internal static nint FindGameWindow(nint parent, int processId, string windowClass)
    {
        nint found = IntPtr.Zero;
        WindowVisitor visit = (window, _) =>
        {
            GetWindowThreadProcessId(window, out var owner);
            if (owner != processId || (GetWindowLongPtrW(window, GwlUserData).ToInt64() & 1) == 0) return true;
            var builder = new StringBuilder(128);
            GetClassName(window, builder, builder.Capacity);
            if (!builder.ToString().Equals(windowClass, StringComparison.Ordinal))
                return true;
            found = window;
            return false;
        };
        EnumChildWindows(parent, visit, IntPtr.Zero);
        if (found == IntPtr.Zero) EnumWindows(visit, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Example: window found but no ready line after 45.0 s gives true; once both are ready, it
    /// never times out.
    /// </summary>
    internal static bool StartupTimedOut(bool windowReady, bool bridgeReady, double seconds) =>
        !(windowReady && bridgeReady) && seconds >= 45;

    /// <summary>
    /// Runs on the UI thread every 150 ms and after login checks and menu closes. The order
    /// matters: lost login fails, expired authorization pauses, a due check starts, a dead process
    /// closes or fails, the window is found and embedded, the timeout is checked, and active state
    /// is reconciled last.
    /// </summary>
    private void Pulse()
    {
        if (_failed || _player == null) return;
        if (!_xiangqi && !_loginCurrent()) { Fail("好追账号登录状态已失效，请返回并重新登录。"); return; }
        if (_xiangqi && _lastQuiet != _quiet()) { _lastQuiet = _quiet(); Send("quiet:" + (_lastQuiet ? "1" : "0")); }
        if (!_xiangqi && Environment.TickCount64 >= _loginUntil && _active) { SetSpeechActive(false); Send("pause"); }
        if (!_xiangqi && !_loginChecking && Environment.TickCount64 >= _nextLoginCheck) _ = CheckLoginAsync();
        if (_player.HasExited)
        {
            // If the process exits after ready, the form just closes; exiting before ready counts
            // as a startup failure.
            if (_ready) Close(); else Fail("斗地主组件启动失败。退格返回工具，Esc打开游戏菜单。");
            return;
        }
        if (_gameWindow == IntPtr.Zero)
        {
            _gameWindow = FindGameWindow(_surface.Handle, _player.Id, "UnityWndClass");
            if (_gameWindow != IntPtr.Zero)
            {
                if (GetParent(_gameWindow) != _surface.Handle)
                {
                    var style = GetWindowLongPtrW(_gameWindow, GwlStyle).ToInt64();
                    // Sets the child bit and clears the popup and caption bits before SetParent,
                    // so the window sits inside the surface without its own frame.
                    SetWindowLongPtrW(_gameWindow, GwlStyle, new IntPtr((style | WsChild) & ~WsPopup & ~WsCaption));
                    SetParent(_gameWindow, _surface.Handle);
                }
                ResizePlayer();
                ShowWindowAsync(_gameWindow, 5);
            }
        }
        if (StartupTimedOut(_gameWindow != IntPtr.Zero, _ready, _startup.Elapsed.TotalSeconds))
        {
            Fail("斗地主准备超时。退格返回工具后重试，Esc打开游戏菜单。");
            return;
        }
        // Active only when authorized (always for xiangqi), no menu is open, the game is ready and
        // embedded, this form's root window is in the foreground, and the form is not minimized.
        var tabVisible = (_xiangqi || Environment.TickCount64 < _loginUntil) && !_menuOpen && _ready && _gameWindow != IntPtr.Zero && GetAncestor(GetForegroundWindow(), 2) == Handle && WindowState != FormWindowState.Minimized;
        if (tabVisible != _active)
        {
            SetSpeechActive(tabVisible);
            if (!tabVisible && _xiangqi) _xiangqiEngine.Cancel();
            Send(tabVisible ? "resume" : "pause");
            if (tabVisible)
            {
                // A menu choice made while paused is delivered right after resume, so the game
                // acts on it while visible.
                var pendingCommand = _pendingMenuCommand;
                if (pendingCommand != null)
                {
                    _pendingMenuCommand = null;
                    Send(pendingCommand);
                }
            }
            // Tells the game window about the change, with wParam 1 when becoming visible and 0
            // when hidden.
            PostMessage(_gameWindow, 0x6, new IntPtr(tabVisible ? 1 : 0), IntPtr.Zero);
            if (tabVisible) SetFocus(_gameWindow);
        }
    }

    /// <summary>
    /// Keeps the embedded window at the surface's full size, at least 1×1, so a collapsed surface
    /// never requests a zero size.
    /// </summary>
    private void ResizePlayer()
    {
        if (_gameWindow != IntPtr.Zero)
            SetWindowPos(_gameWindow, IntPtr.Zero, 0, 0, Math.Max(1, _surface.Width), Math.Max(1, _surface.Height), 0x0010 | 0x0004 | 0x4000);
    }

    /// <summary>
    /// Coin requests treat only 401 as terminal, while login checks via TerminalAuth also treat 403
    /// as terminal.
    /// </summary>
    internal static bool TerminalMoveAuth(Exception e) => e is HaoZhuiApiClient.ApiException { Code: 401 };

    internal static bool TerminalAuth(Exception e) => e is HaoZhuiApiClient.ApiException api && (api.Code == 401 || api.Code == 403);

    /// <summary>
    /// _loginChecking stops Pulse and PrepareAsync from starting overlapping checks. Terminal auth
    /// errors fail the session, while other errors or an invalid result retry in 3 s. Example of a
    /// success at t=0: authorized until 30000 with the next check at 15000, so the window is
    /// renewed before it lapses.
    /// </summary>
    private async System.Threading.Tasks.Task CheckLoginAsync()
    {
        _loginChecking = true;
        bool valid = false;
        try { valid = await _verifyLogin(); }
        catch (Exception error)
        {
            if (TerminalAuth(error)) { if (!IsDisposed && !_stopped) Fail("好追账号登录状态已失效，请返回并重新登录。"); }
            else _nextLoginCheck = Environment.TickCount64 + 3000;
            return;
        }
        finally { _loginChecking = false; }
        if (IsDisposed || _stopped) return;
        // Even when verification succeeded, a login that is no longer current fails the session.
        if (!_loginCurrent()) { Fail("好追账号登录核验失败，请返回并重新登录。"); return; }
        if (!valid) { _nextLoginCheck = Environment.TickCount64 + 3000; return; }
        _loginUntil = Environment.TickCount64 + 30000;
        _nextLoginCheck = Environment.TickCount64 + 15000;
        Send("host-authorized");
        Pulse();
        if (_active) Send("resume");
    }
    /// <summary>
    /// Modal. While it is open the game is paused and told it is inactive. Every item except exit
    /// is disabled unless the game is ready and has not failed. Cancelling leaves nothing pending,
    /// so Pulse simply resumes.
    /// </summary>
    private void OpenGameMenu()
    {
        if (_menuOpen || IsDisposed || Disposing) return;
        _menuOpen = true;
        SetSpeechActive(false);
        Send("pause");
        if (_gameWindow != IntPtr.Zero)
            PostMessage(_gameWindow, 0x6, IntPtr.Zero, IntPtr.Zero);
        var command = "resume";
        try
        {
            using (var menu = new DialogContextMenu())
            {
                foreach (var item in MenuItems)
                    menu.Items.Add(new ToolStripMenuItem(item.Title) { Tag = item.Command, Enabled = item.Command == "exit" || (_ready && !_failed) });
                using var dialog = new OperationMenuDialog("斗地主主菜单", menu.Items) { FourWayNavigation = true };
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedCommand?.Tag is string selected)
                    command = selected;
            }
        }
        finally { _menuOpen = false; }
        if (IsDisposed || Disposing) return;
        // Exit chosen before the game is usable closes the form; otherwise exit is forwarded to
        // the game as a pending command.
        if (command == "exit" && (!_ready || _failed)) { Close(); return; }
        if (command == "profile") { OpenCoinPage(); return; }
        _pendingMenuCommand = command == "resume" ? null : command;
        _surface.Focus();
        Pulse();
    }

    /// <summary>
    /// Only the first call takes effect, so the first reported reason stays on screen.
    /// </summary>
    private void Fail(string text)
    {
        if (_failed) return;
        _failed = true;
        StopPlayer();
        _surface.Notice = text;
        _surface.Invalidate();
        _surface.Focus();
        // Speech errors are swallowed so reporting a failure can never throw.
        try { _speech(text); } catch { }
    }

    /// <summary>
    /// Repeat calls return at once. Stopping the timer and speech, completing the channel and
    /// cancelling the lifetime ends BridgeAsync and any downloads. The pipe is disposed next, and
    /// then the process tree is killed.
    /// </summary>
    private void StopPlayer()
    {
        if (_stopped) return;
        _stopped = true;
        _coinPage?.Close();
        _coins?.AbandonAsync();
        _xiangqiEngine.Dispose();
        _pulse.Stop();
        SetSpeechActive(false);
        _commands.Writer.TryComplete();
        _lifetime.Cancel();
        _pipe?.Dispose(); _pipe = null;
        try { if (_player is { HasExited: false }) _player.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        _player?.Dispose(); _player = null;
    }

    /// <summary>
    /// Maps keys through the table for the current mode. The menu key and early exit work before
    /// the game is ready. Other keys go to the base handling until the game is ready and embedded.
    /// Tab refocuses the game window, and mapped keys are sent as commands and consumed.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys key)
    {
        var xiangqiCommand = _xiangqi ? XiangqiKeyCommand(key) : KeyCommand(key);
        // Uses WsChild's value as a mask on the key message's lParam. When that bit is set, mapped
        // keys are consumed unsent, except left and right (plus up and down in xiangqi).
        if (xiangqiCommand != null && (message.LParam.ToInt64() & WsChild) != 0 && xiangqiCommand != "left" && xiangqiCommand != "right" && (!_xiangqi || (xiangqiCommand != "up" && xiangqiCommand != "down"))) return true;
        if (xiangqiCommand == "menu") { OpenGameMenu(); return true; }
        if (xiangqiCommand == "exit" && (!_ready || _failed)) { Close(); return true; }
        if (!_ready || _gameWindow == IntPtr.Zero) return base.ProcessCmdKey(ref message, key);
        if (key == Keys.Tab || key == (Keys.Shift | Keys.Tab)) { if (_gameWindow != IntPtr.Zero) SetFocus(_gameWindow); return true; }
        if (xiangqiCommand != null)
        {
            Send(xiangqiCommand);
            return true;
        }
        return base.ProcessCmdKey(ref message, key);
    }

    internal static string XiangqiKeyCommand(Keys key) => key switch
    {
        Keys.Left => "left", Keys.Right => "right", Keys.Up => "up", Keys.Down => "down",
        Keys.Enter => "confirm", Keys.Escape => "escape", Keys.R => "resign", Keys.F2 => "status",
        Keys.PageUp => "previous", Keys.PageDown => "next", Keys.Space => "read",
        Keys.F1 => "help", Keys.F5 => "new", Keys.Back => "exit",
        _ => null
    };

    /// <summary>
    /// Runs resource download, engine verification and game preparation in sequence on a pool
    /// thread, with progress in two stages. The resource directory feeds the engine and is also
    /// passed to the game as its audio path.
    /// </summary>
    private async System.Threading.Tasks.Task PrepareXiangqiAsync()
    {
        _downloading = true;
        _retry.Visible = false;
        _xiangqiProgress.Value = 0;
        // Captures this attempt's generation for the progress filter below.
        var generation = ++_preparationGeneration;
        IProgress<int> resourceProgress = Progress("正在下载象棋资源（1/2）");
        IProgress<int> gameProgress = Progress("正在准备游戏组件（2/2）");
        try
        {
            _surface.Notice = "正在准备象棋资源。";
            _surface.Invalidate();
            var prepared = await System.Threading.Tasks.Task.Run(async () =>
            {
                var store = OptionalComponentStore.Current;
                var resource = await store.EnsureXiangqiAsync(_lifetime.Token, resourceProgress);
                var directory = Path.GetDirectoryName(resource)!;
                XiangqiEngine.Verify(directory, _lifetime.Token);
                var executable = await store.EnsureGameAsync(_lifetime.Token, gameProgress);
                return (directory, executable);
            }, _lifetime.Token);
            _gameExecutable = prepared.executable;
            _audioPath = prepared.directory;
            _xiangqiEngine.UseDirectory(prepared.directory);
            // Checked after the assignments, so a form closed mid-preparation never launches a
            // process.
            if (_stopped || IsDisposed) return;
            _preparation.Visible = false;
            _surface.Notice = "离线象棋正在准备。";
            StartPlayer();
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (!_stopped && !IsDisposed)
            {
                _surface.Notice = "象棋资源准备失败，请检查网络或存储空间后重试。";
                _surface.Invalidate();
                _retry.Visible = true;
                _retry.Focus();
            }
        }
        finally { _downloading = false; }

        // Created on the UI thread, so reports run there. A report whose generation is stale is
        // dropped: after a retry bumps the generation from 1 to 2, late reports from attempt 1 are
        // ignored.
        IProgress<int> Progress(string stage)
        {
            return new Progress<int>(percent =>
            {
                if (_stopped || IsDisposed || _lifetime.IsCancellationRequested || !_downloading || generation != _preparationGeneration) return;
                // Clamped because the ProgressBar throws on values outside 0–100; the notice shows
                // the raw percent.
                _xiangqiProgress.Value = Math.Clamp(percent, 0, 100);
                _surface.Notice = stage + "，" + percent + "%。";
                _surface.Invalidate();
            });
        }
    }

    /// <summary>
    /// A null reply sends nothing, and any engine exception fails the session.
    /// </summary>
    private async System.Threading.Tasks.Task ReplyXiangqiAsync(string request)
    {
        try
        {
            var reply = await _xiangqiEngine.ThinkAsync(request);
            if (reply != null && !_stopped) Send(reply);
        }
        catch (Exception)
        {
            Post(() => Fail("象棋本地引擎请求失败，请返回工具后重试。"));
        }
    }

    /// <summary>
    /// Several keys share a command: F3 and Ctrl+Enter both map to pass. Modifiers must match
    /// exactly, so Shift+Left maps to nothing.
    /// </summary>
    internal static string KeyCommand(Keys key) => key switch
    {
        Keys.Home => "home", Keys.End => "end", Keys.Alt | Keys.D => "bottom",
        Keys.F3 or Keys.Control | Keys.Enter => "pass",
        Keys.Alt | Keys.D1 or Keys.Alt | Keys.NumPad1 => "player0",
        Keys.Alt | Keys.D2 or Keys.Alt | Keys.NumPad2 => "player1",
        Keys.Alt | Keys.D3 or Keys.Alt | Keys.NumPad3 => "player2",
        Keys.Left => "left", Keys.Right => "right", Keys.Up => "up", Keys.Control | Keys.Up => "group",
        Keys.Down => "down", Keys.Enter => "confirm", Keys.Space => "turn",
        Keys.S => "status", Keys.F2 => "lastplay", Keys.H or Keys.F1 => "help",
        Keys.M => "music", Keys.E => "effects", Keys.P => "pass", Keys.V => "visual",
        Keys.Escape or Keys.Apps or Keys.Shift | Keys.F10 => "menu",
        Keys.Back => "exit",
        _ => null
    };

    /// <summary>
    /// StopPlayer runs before the token source and timer are disposed, because it still cancels and
    /// stops them.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopPlayer();
            _speechQueue.Dispose();
            _pulse.Dispose();
            _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
