using System.Diagnostics;
using System.Text;
using System.Threading.Channels;

namespace RenlaBex;

/// <summary>
/// 哲音语音：通知、游戏与报时共用的朗读通道。语音进程以共享模式常驻，每次朗读或停止带一个递增的序号，
/// 旧序号的请求由语音进程丢弃；象棋使用对局模式，走子播报排队，其余朗读打断当前语音。
/// </summary>
internal sealed class ZheYinSpeech : IDisposable
{
    private readonly string directory;
    private readonly Action<Exception> onError;
    private readonly Func<string> prepare;
    private readonly bool xiangqi;
    private readonly string arguments;
    private readonly Channel<string> commands = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private long revision;
    private volatile bool disposed;

    /// <summary>
    /// The helper starts at once in the background: prepare readies the runtime folder and gives
    /// its path. onError receives every failure (start, engine, an exit of the helper), off the UI
    /// thread; the next Speak after a failure starts a new helper.
    /// </summary>
    internal ZheYinSpeech(string directory, Action<Exception> onError, Func<string> prepare, bool offline = false, bool xiangqi = false)
    {
        this.directory = directory; this.onError = onError; this.prepare = prepare; this.xiangqi = xiangqi;
        arguments = "--shared-speech" + (xiangqi ? " --xiangqi-speech" : "") + (offline ? " --offline-speech" : "");
        Completion = Task.Run(RunAsync);
    }

    /// <summary>Completes once the voice is disposed and its helper has ended.</summary>
    internal Task Completion { get; }

    /// <summary>
    /// Shared mode: the text replaces whatever is being spoken. Xiangqi mode: with interrupt, queued
    /// and playing speech is dropped first; without, the text queues behind the moves already
    /// announced. Nothing is spoken while the voice is switched off in the speech settings.
    /// </summary>
    internal void Speak(string text, bool interrupt)
    {
        if (disposed || string.IsNullOrWhiteSpace(text) || !SpeechRuntimePreparation.VoiceEnabled(directory)) return;
        var next = Interlocked.Increment(ref revision);
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        // "G\t<stop ticket>\t<revision>\tN\t..." stops the game speech up to this revision, then
        // narrates; "N\t<revision>\t..." queues a narrated move.
        commands.Writer.TryWrite(!xiangqi ? "R\t" + next + "\t" + payload
            : interrupt ? "G\t" + next + "\t" + next + "\tN\t" + payload
            : "N\t" + next + "\t" + payload);
    }

    /// <summary>Stops what is speaking; requests sent before the stop are dropped.</summary>
    internal void Stop()
    {
        if (!disposed) commands.Writer.TryWrite("S\t" + Interlocked.Increment(ref revision));
    }

    public void Dispose()
    {
        disposed = true;
        commands.Writer.TryComplete();
    }

    private async Task RunAsync()
    {
        do
        {
            Process? process = null;
            try
            {
                var prepared = prepare();
                if (disposed) return;
                var start = new ProcessStartInfo(Path.Combine(prepared, "PririRiaNovelSpeech.exe"), arguments)
                {
                    WorkingDirectory = prepared, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
                };
                process = OwnedChildProcesses.Start(start) ?? throw new IOException("语音组件无法启动。");
                // Shared mode always answers READY; anything else is the helper's start failure.
                var first = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                if (first != "READY") throw new IOException(Message(first) ?? "语音组件未完成启动，请检查语音设置。");
                var replies = ReadRepliesAsync(process);
                while (!disposed)
                {
                    var ready = commands.Reader.WaitToReadAsync().AsTask();
                    // An exit of the helper ends the session at once instead of at the next write.
                    if (await Task.WhenAny(ready, replies).ConfigureAwait(false) == replies) await replies.ConfigureAwait(false);
                    if (!await ready.ConfigureAwait(false)) break;
                    while (!disposed && commands.Reader.TryRead(out var command))
                        await process.StandardInput.WriteLineAsync(command).ConfigureAwait(false);
                    await process.StandardInput.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                if (!disposed) onError(error);
                // Requests made before the failure are dropped; the next one starts a new helper.
                while (commands.Reader.TryRead(out _)) { }
            }
            finally
            {
                if (process != null) SpeechProcessSession.Terminate(process);
            }
        }
        while (!disposed && await commands.Reader.WaitToReadAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// Reports each ERROR reply; ACCEPTED and CANCELLED need nothing. Ends with an IOException when
    /// the helper's output closes.
    /// </summary>
    private async Task ReadRepliesAsync(Process process)
    {
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
        {
            if (Message(line) is { } message && !disposed) onError(new IOException(message));
        }
        throw new IOException("语音组件已退出。");
    }

    private static string? Message(string? line) =>
        line?.StartsWith("ERROR\t", StringComparison.Ordinal) == true ? Encoding.UTF8.GetString(Convert.FromBase64String(line[6..])) : null;
}
