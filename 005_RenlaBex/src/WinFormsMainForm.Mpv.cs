using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Sends one command line to the player's IPC pipe, in call order behind gate. It gives false
    /// instead of throwing when the caller cancels (also while queued) or the player is missing.
    /// </summary>
    internal static async Task<bool> SendMpvSeekCommandAsync(
        string pipeName,
        string commandJson,
        SemaphoreSlim gate,
        CancellationToken token)
    {
        try
        {
            await gate.WaitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(1000);
            using var pipe = await ConnectMpvAsync(pipeName, PipeDirection.Out, deadline.Token).ConfigureAwait(false);
            var line = Encoding.UTF8.GetBytes("{\"command\":" + commandJson + "}\n");
            await pipe.WriteAsync(line, 0, line.Length, deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or TimeoutException or IOException)
        {
            return false;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads one player property. Null when the reply is missing or not a success; a caller
    /// cancellation or the 1 s limit of the whole exchange throws OperationCanceledException.
    /// </summary>
    internal static Task<JsonElement?> QueryMpvPropertyAsync(
        string mpvIpcPath,
        string property,
        CancellationToken cancellationToken) =>
        MpvRequestAsync(
            mpvIpcPath,
            "[\"get_property\"," + JsonSerializer.Serialize(property) + "]",
            1000,
            cancellationToken);

    /// <summary>
    /// Sends a request to the current player and gives the data of its reply, or null when the
    /// player does not answer in time.
    /// </summary>
    private async Task<JsonElement?> SendMpvRequestAsync(string commandJson, int timeoutMs)
    {
        try
        {
            return await MpvRequestAsync(_mpvIpcPath, commandJson, timeoutMs, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is OperationCanceledException or TimeoutException or IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A reply in seconds becomes milliseconds; anything else gives the fallback.
    /// </summary>
    private static long ParseMpvMillisecondsResponse(JsonElement? response, long fallbackMs) =>
        response is { ValueKind: JsonValueKind.Number } value &&
        value.TryGetDouble(out var seconds) && !double.IsInfinity(seconds) && seconds >= 0
            ? (long)(seconds * 1000)
            : fallbackMs;

    /// <summary>
    /// One exchange on a fresh connection, so one request id serves every request: the command goes
    /// out tagged 1, and lines are read until the reply tagged 1; events, blank lines and other
    /// replies are skipped.
    /// </summary>
    private static async Task<JsonElement?> MpvRequestAsync(
        string path,
        string commandJson,
        int timeoutMs,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeoutMs);
        using var pipe = await ConnectMpvAsync(path, PipeDirection.InOut, deadline.Token).ConfigureAwait(false);
        var request = Encoding.UTF8.GetBytes("{\"command\":" + commandJson + ",\"request_id\":1}\n");
        await pipe.WriteAsync(request, 0, request.Length, deadline.Token).ConfigureAwait(false);
        await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Encoding.UTF8);
        while (await reader.ReadLineAsync(deadline.Token).ConfigureAwait(false) is { } line)
        {
            if (line.Trim().Length == 0) continue;
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (!root.TryGetProperty("request_id", out var replyId) ||
                replyId.ValueKind != JsonValueKind.Number || replyId.GetInt64() != 1)
            {
                continue;
            }
            return root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String &&
                error.GetString() == "success" && root.TryGetProperty("data", out var data)
                ? data.Clone()
                : null;
        }
        return null;
    }

    /// <summary>
    /// The client wants the bare pipe name, so the "\\.\pipe\" prefix is stripped. Under Mono on
    /// Linux a bare name is the Unix socket /tmp/CoreFxPipe_&lt;name&gt; and a rooted path is used
    /// as the socket itself.
    /// </summary>
    private static async Task<NamedPipeClientStream> ConnectMpvAsync(
        string path,
        PipeDirection direction,
        CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", path.Replace(@"\\.\pipe\", ""), direction, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(token).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends an MCI command string; true when winmm reports no error.
    /// </summary>
    private static bool Mci(string command) => ClockTimerAudio.NativeCommand(command).Code == 0;

    /// <summary>
    /// The reply text of an MCI command, empty on an error.
    /// </summary>
    private static string MciQuery(string command) =>
        ClockTimerAudio.NativeCommand(command) is { Code: 0 } response ? response.Result : "";

    private static string MciStatus(string alias, string item) => MciQuery("status " + alias + " " + item);

    /// <summary>
    /// A numeric status item (milliseconds once the time format is set), -1 when unknown.
    /// </summary>
    private static int MciStatusInt(string alias, string item) =>
        int.TryParse(MciStatus(alias, item), out var value) ? value : -1;

    private static long MciLong(string alias, string item) =>
        long.TryParse(MciStatus(alias, item), out var value) ? value : -1;
}
