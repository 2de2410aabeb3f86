/*
 * Reads a chapter aloud in punctuation-bounded chunks and keeps a resumable character offset.
 * NovelReadAloud's Start loop slices the next chunk from Offset and awaits INovelVoice.SpeakAsync.
 * It advances Offset on completion or on progress reports, calls Checkpoint after each advance,
 * and awaits chapterDone once the text is used up. NovelVoice lazily starts a helper process, lets
 * one request run at a time, and relays its PROGRESS lines to the callback set by SetProgress.
 * Stop cancels the current request, and a revision counter makes work queued before the stop give
 * up.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace RenlaBex;

/// <summary>
/// 小说整本朗读会话：按标点把正文切成小块交给语音播放，每读完一块就前进偏移量并登记检查点；
/// 读到本章末尾时通知切换章节。
/// </summary>
internal sealed class NovelReadAloud : IDisposable
{
    private readonly INovelVoice voice; private readonly Func<Task> chapterDone; private readonly Action<string> error;
    /// <summary>
    /// Characters 0 through 32: every control character plus the half-width space.
    /// </summary>
    private readonly static char[] TrimChars = Enumerable.Range(0, 33).Select(n => (char)n).ToArray();
    internal string Text = ""; internal int Offset;
    internal bool Running;
    internal Action Checkpoint = () => { };
    private CancellationTokenSource? request;
    public NovelReadAloud(INovelVoice voice, Func<Task> chapterDone, Action<string> error)
    { this.voice = voice; this.chapterDone = chapterDone; this.error = error; }

    // 只裁剪控制字符与半角空格；全角空白保留，才能原样保存并从偏移量继续。
    internal static string Normalize(string text) => string.Join("\n\n", text.Replace("\r", "").Split('\n').Select(s => s.Trim(TrimChars)).Where(s => s.Length > 0));
    /// <summary>
    /// Normalize drops empty lines and rejoins the rest with blank lines, so "a\r\n\r\n b" becomes
    /// "a\n\nb". LoadNormalized skips this step, so its text must already be normalized or saved
    /// offsets will not line up.
    /// </summary>
    internal void Load(string text, int offset) => LoadNormalized(Normalize(text), offset);
    internal void LoadNormalized(string text, int offset) { Stop(); Text = text; Offset = Position(offset); }
    /// <summary>
    /// Clamps into the text, then steps back one when the index lands on the second half of a
    /// surrogate pair, so a chunk never starts mid-character.
    /// </summary>
    private int Position(int at) { at = Math.Clamp(at, 0, Text.Length); return at > 0 && at < Text.Length && char.IsLowSurrogate(Text[at]) ? at - 1 : at; }
    internal async Task Start(int position)
    {
        // Stopping first ends any earlier loop, so only one session moves Offset.
        Stop(); Offset = Position(position); Running = true;
        // Each run gets its own token source. The later request == active checks let a superseded
        // loop or callback notice it and leave Offset alone.
        CancellationTokenSource active = request = new();
        try
        {
            while (!active.IsCancellationRequested && Running)
            {
                if (Offset >= Text.Length) { await chapterDone(); return; }
                // NovelVoice reports 40, which is already inside the 8 to 400 range.
                int limit = Math.Clamp(voice.ChunkLimit, 8, 400);
                int start = Offset, end = Math.Min(Text.Length, Offset + limit);
                if (end < Text.Length)
                {
                    // This searches backwards for the last break mark, but only past a minimum
                    // chunk length. With limit 40 and Offset 0, i runs from 39 down to 14. A comma
                    // at index 20 gives end = 21.
                    for (int i = end - 1; i > Offset + Math.Min(120, limit / 3); i--)
                        if ("。！？.!?；;，,\n".Contains(Text[i])) { end = i + 1; break; }
                    // Keeps a surrogate pair together by ending the chunk before it.
                    if (end < Text.Length && char.IsLowSurrogate(Text[end])) end--;
                }
                int target = end;
                voice.SetProgress(at =>
                {
                    // Progress is counted from the chunk start and is used only while it falls
                    // inside this chunk. Math.Max keeps Offset from moving backwards.
                    if (request == active && Running && !active.IsCancellationRequested && at >= 0 && at < target - start)
                    { Offset = Math.Max(Offset, Position(start + at)); Checkpoint(); }
                });
                string chunk = Text.Substring(start, end - start);
                // An untracked voice is given the rest of the chapter from start, because no
                // per-chunk completion will come back.
                bool finished = await voice.SpeakAsync(chunk, voice.NeedsRemainder ? Text.Substring(start) : chunk, active.Token);
                // The session was stopped or replaced while speaking, so this loop leaves without
                // touching Offset.
                if (active.IsCancellationRequested || request != active || !Running) return;
                // Offset is not moved to end here, so a later Start resumes from this chunk's
                // start or from the last progress report.
                if (!finished)
                {
                    error("已请求朗读本章。当前语音接口不提供可靠的完成通知，请手动切换下一章；停止后从本次起读位置续读。自动连续朗读可在统一语音设置选择微软系统语音或 VVTTS。");
                    return;
                }
                Offset = end; Checkpoint();
            }
        }
        catch (OperationCanceledException) when (active.IsCancellationRequested) { }
        catch (Exception ex) { if (request == active) { Stop(); error(ex.Message); } }
    }
    /// <summary>
    /// Safe to call repeatedly: later calls find request already null.
    /// </summary>
    internal void Stop() { Running = false; request?.Cancel(); request?.Dispose(); request = null; voice.Stop(); }
    public void Dispose() { Stop(); voice.Dispose(); }
}

/// <summary>通过独立的小说语音进程朗读分块，并转发朗读进度。</summary>
internal sealed class NovelVoice : INovelVoice, IDisposable
{
    private readonly Func<string> prepare;
    private readonly string? helperSource;
    private readonly Func<bool>? enabled;
    private Process? process;
    /// <summary>
    /// Serializes SpeakAsync so only one request talks to the helper's streams at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Bumped by every Stop. Callers compare it with the ticket they took on entry.
    /// </summary>
    private int revision;
    /// <summary>
    /// Termination of the previous helper, which the next request awaits before starting a new one.
    /// </summary>
    private Task stopping = Task.CompletedTask;
    private bool tracked;
    private string? runtimeDirectory;
    private Action<int>? progress;
    public NovelVoice(Func<string> prepare, string? helperSource = null, Func<bool>? enabled = null)
    { this.prepare = prepare; this.helperSource = helperSource; this.enabled = enabled; }
    public int ChunkLimit => 40;
    public void SetProgress(Action<int>? value) => progress = value;
    public bool NeedsRemainder => process == null || !tracked;
    public async Task<bool> SpeakAsync(string text, string remainder, CancellationToken cancel)
    {
        if (enabled?.Invoke() == false) throw new InvalidOperationException("语音已关闭，请先在语音设置中开启。");
        // Taken before waiting on the gate, so a call that was queued before a Stop fails instead
        // of speaking.
        int ticket = Volatile.Read(ref revision);
        await gate.WaitAsync(cancel);
        try
        {
            await stopping; cancel.ThrowIfCancellationRequested();
            if (ticket != Volatile.Read(ref revision)) throw new OperationCanceledException(cancel);
            if (process == null)
            {
                string prepared = await Task.Run(prepare, cancel);
                cancel.ThrowIfCancellationRequested(); runtimeDirectory = prepared;
                SpeechRuntimePreparation.RequireVoiceEnabled(prepared);
                string source = helperSource ?? Path.Combine(AppContext.BaseDirectory, "Speech", "PririRiaNovelSpeech.exe");
                string helper = Path.Combine(prepared, "PririRiaNovelSpeech.exe");
                // The helper is copied when it is missing or its SHA-256 differs from the source.
                if (!File.Exists(helper) || !SHA256.HashData(File.ReadAllBytes(source)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(helper))))
                    File.Copy(source, helper, true);
                var start = new ProcessStartInfo(helper) { WorkingDirectory=prepared, UseShellExecute=false, CreateNoWindow=true,
                    WindowStyle=ProcessWindowStyle.Hidden, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true,
                    StandardOutputEncoding=Encoding.UTF8 };
                process = OwnedChildProcesses.Start(start) ?? throw new IOException("小说语音组件无法启动。");
                // The first line must arrive within 4 seconds. READY means per-chunk tracking,
                // UNTRACKED means none, and ERROR carries a Base64 UTF-8 message.
                string? first = await process.StandardOutput.ReadLineAsync(cancel).WaitAsync(TimeSpan.FromSeconds(4), cancel);
                if (!(first == "READY" || first == "UNTRACKED")) throw new IOException(first?.StartsWith("ERROR\t") == true ? Encoding.UTF8.GetString(Convert.FromBase64String(first[6..])) : "小说语音组件未完成启动，请检查统一语音设置。");
                tracked = first == "READY";
            }
            if (enabled?.Invoke() == false) throw new InvalidOperationException("语音已关闭，请先在语音设置中开启。");
            if (runtimeDirectory != null) SpeechRuntimePreparation.RequireVoiceEnabled(runtimeDirectory);
            // Cancelling the token kills the helper, which ends the pending read below.
            var active = process; using var registration = cancel.Register(Stop);
            string request = "R\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(tracked ? text : remainder));
            await active.StandardInput.WriteLineAsync(request); await active.StandardInput.FlushAsync();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // A helper that stays silent for 15 minutes fails the read, and the catch below then
            // stops it.
            deadline.CancelAfter(TimeSpan.FromMinutes(15));
            string? response;
            while (true)
            {
                response = await active.StandardOutput.ReadLineAsync(deadline.Token);
                cancel.ThrowIfCancellationRequested();
                if (!(response?.StartsWith("PROGRESS\t")==true)) break;
                // "PROGRESS\t" is 9 characters, so the rest is the number. Reports arriving after
                // a Stop are dropped.
                if (ticket == Volatile.Read(ref revision) && int.TryParse(response[9..], out int value))
                    progress?.Invoke(value);
            }
            cancel.ThrowIfCancellationRequested();
            // The helper accepted the text but cannot confirm completion. The reader reports this
            // and stops.
            if (response == "UNTRACKED") return false;
            if (response != "DONE")
                throw new IOException(response?.StartsWith("ERROR\t") == true ? Encoding.UTF8.GetString(Convert.FromBase64String(response[6..])) : "语音引擎未确认朗读完成，请检查统一语音设置。");
            return true;
        }
        catch { Stop(); throw; }
        finally { gate.Release(); }
    }
    public void Stop()
    {
        Interlocked.Increment(ref revision);
        // The exchange ensures only one caller terminates a given process. Termination runs in the
        // background so Stop does not block.
        var old = Interlocked.Exchange(ref process, null); if (old == null) return;
        stopping = Task.Run(() => SpeechProcessSession.Terminate(old));
    }
    public void Dispose() => Stop();
}
