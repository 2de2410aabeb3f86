/*
 * Sends game requests through a supplied transport and tracks the latest round, revision, table
 * and seat from the responses, so the game can later be left or abandoned. Every new request
 * cancels a pending poll. Poll and list requests bypass the semaphore, while all other requests
 * take turns through it. Each call gets a serial number, and a response updates state only if no
 * later-numbered response has been applied. AbandonAsync blocks further requests and sends a leave
 * or abandon message for the tracked state, and stillCurrent is checked before and after each
 * transport call.
 */
using System.Text.Json;

namespace RenlaBex;

internal sealed class DoudizhuCoins(Func<string, CancellationToken, Task<string>> call, Func<bool> current)
{
    private readonly Func<string, CancellationToken, Task<string>> transport = call;
    private readonly Func<bool> stillCurrent = current;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object stateGate = new();
    private CancellationTokenSource? pollCancellation;
    /// <summary>
    /// sequence numbers calls in start order; appliedSequence is the highest serial whose response
    /// has updated state.
    /// </summary>
    private long sequence;
    private long appliedSequence;
    private bool abandoning;
    private string round = "";
    private int revision;
    private int tableId;
    private string seatToken = "";

    internal async Task<string> RequestAsync(string request, CancellationToken ct)
    {
        using var input = JsonDocument.Parse(request);
        var kind = input.RootElement.TryGetProperty("kind", out var property) ? property.GetString() ?? "" : "";
        var poll = kind is "online.poll" or "online.list";
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long serial;
        lock (stateGate)
        {
            if (abandoning) throw new OperationCanceledException("牌桌已关闭。");
            serial = ++sequence;
            // Any new request cancels the poll in flight; only a poll registers its own source to
            // be cancelled later.
            pollCancellation?.Cancel();
            pollCancellation = poll ? operation : null;
        }
        ct = operation.Token;
        // Polls skip the gate, so they do not queue behind other requests; non-poll requests run
        // one at a time.
        if (!poll) await gate.WaitAsync(ct);
        try
        {
            if (!stillCurrent()) throw new IOException("登录状态已变化。");
            var response = await transport(request, ct);
            if (!stillCurrent()) throw new IOException("登录状态已变化。");
            using var result = JsonDocument.Parse(response);
            var root = result.RootElement;
            lock (stateGate)
            {
                if (poll && abandoning) return response;
                // A request that finishes after a newer one returns its response without
                // overwriting newer state. Example: polls 5 and 6 overlap and 6 applies first, so
                // 5 is ignored.
                if (serial < appliedSequence) return response;
                appliedSequence = serial;
                // online: true replaces the table and seat; GetProperty throws if either field is
                // missing.
                if (root.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True)
                {
                    tableId = root.GetProperty("tableId").GetInt32();
                    seatToken = root.GetProperty("seatToken").GetString() ?? "";
                }
                var source = root;
                // For pipeline version 1 or 2 with 1 to 4 computerSteps, round and revision come
                // from the last step instead of the root.
                if (root.TryGetProperty("pipelineVersion", out var version) && version.GetInt32() is 1 or 2 &&
                    root.TryGetProperty("computerSteps", out var steps) && steps.ValueKind == JsonValueKind.Array &&
                    steps.GetArrayLength() is > 0 and <= 4)
                {
                    source = steps[steps.GetArrayLength() - 1];
                }
                if (source.TryGetProperty("roundId", out var roundProperty) &&
                    source.TryGetProperty("revision", out var revisionProperty))
                {
                    round = roundProperty.GetString() ?? "";
                    revision = revisionProperty.GetInt32();
                }
            }
            return response;
        }
        finally
        {
            lock (stateGate)
            {
                // The source is cleared only if it is still this call's, so a later poll's
                // registration stays in place.
                if (ReferenceEquals(pollCancellation, operation)) pollCancellation = null;
            }
            if (!poll) gate.Release();
        }
    }

    /// <summary>
    /// Sets abandoning permanently, so every later RequestAsync throws, then waits for any non-poll
    /// request to finish. It sends online.leave when a table is held, otherwise abandon for a
    /// tracked round, and swallows any exception. State is cleared only after the send completes.
    /// Setting appliedSequence to a fresh serial makes responses from earlier requests be ignored.
    /// </summary>
    internal async Task AbandonAsync()
    {
        lock (stateGate)
        {
            abandoning = true;
            pollCancellation?.Cancel();
            pollCancellation = null;
        }
        await gate.WaitAsync();
        try
        {
            if (!stillCurrent()) return;
            if (tableId > 0)
            {
                await transport(JsonSerializer.Serialize(new { kind = "online.leave", requestId = Guid.NewGuid().ToString("N"), tableId, seatToken }), CancellationToken.None);
            }
            else if (round.Length != 0)
            {
                await transport(JsonSerializer.Serialize(new { kind = "abandon", requestId = Guid.NewGuid().ToString("N"), roundId = round, revision }), CancellationToken.None);
            }
            lock (stateGate)
            {
                round = "";
                tableId = 0;
                seatToken = "";
                appliedSequence = ++sequence;
            }
        }
        catch
        {
            return;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Builds the rejection JSON for a failed request, echoing requestId when the request parses
    /// and leaving it empty otherwise. retryable is true for non-API errors, for API codes of 500
    /// and above, and for 408 and 429; a 404, for example, gives false. Only API errors pass their
    /// own message through.
    /// </summary>
    internal static string Failure(string request, Exception error)
    {
        var requestId = "";
        try
        {
            using var parsed = JsonDocument.Parse(request);
            requestId = parsed.RootElement.GetProperty("requestId").GetString() ?? "";
        }
        catch { }
        return JsonSerializer.Serialize(new
        {
            accepted = false,
            requestId,
            retryable = error is not HaoZhuiApiClient.ApiException api || api.Code >= 500 || api.Code is 408 or 429,
            reason = error is HaoZhuiApiClient.ApiException ? error.Message : "金币同步失败，请检查网络后重试",
        });
    }
}
