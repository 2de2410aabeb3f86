/*
 * Keeps prepared chapter bodies for a window that starts at first and covers up to Ahead + 1
 * chapters. Move shifts the window, drops cached bodies and cancels loads that fall outside it,
 * then starts Drain. Drain fetches each chapter in the window once through Get. Get returns a
 * cached body or shares one Fill job per index. Fill retries transient failures of load and caches
 * the result only if its index is still in the window.
 */
using System.Text.Json;
namespace RenlaBex;

internal sealed class NovelChapterBuffer(int size, Func<int, CancellationToken, Task<JsonElement>> load) : IDisposable
{
    internal const int Ahead = 10;
    internal const int MaxChars = 256_000;
    private readonly Dictionary<int, Body> ready = [];
    private readonly Dictionary<int, (Task<Body> Task, CancellationTokenSource Cancel)> jobs = [];
    private readonly HashSet<int> attempted = [];
    private int first;
    private bool closed;
    private bool draining;
    /// <summary>
    /// With first = 5 and size = 12, the window is 5 through 11, because first + Ahead = 15 is
    /// capped by size.
    /// </summary>
    private bool Inside(int n) => n >= first && n < size && n <= first + Ahead;
    internal void Move(int index)
    {
        if (closed) return;
        // With size 0, the upper bound is Math.Max(0, -1) = 0, so first becomes 0.
        first = Math.Clamp(index, 0, Math.Max(0, size - 1));
        foreach (var key in ready.Keys.Where(n => !Inside(n)).ToArray()) ready.Remove(key);
        // Forgetting out-of-window attempts lets Drain fetch those chapters again if the window
        // returns to them.
        attempted.RemoveWhere(n => !Inside(n));
        // The job is removed here, so the finally block in Fill cannot remove a newer job for the
        // same index.
        foreach (var key in jobs.Keys.Where(n => !Inside(n)).ToArray()) { jobs[key].Cancel.Cancel(); jobs.Remove(key); }
        // The draining flag keeps a single prefetch loop running.
        if (!draining) _ = Drain();
    }
    private async Task Drain()
    {
        draining = true;
        try
        {
            while (!closed)
            {
                // The count is clamped to at least 0; -1 means every chapter in the window is
                // cached or has already been tried.
                var next = Enumerable.Range(first, Math.Max(0, Math.Min(size - first, Ahead + 1)))
                    .FirstOrDefault(n => !ready.ContainsKey(n) && !attempted.Contains(n), -1);
                if (next < 0) return;
                // The chapter is marked before the await, so a failed chapter is not retried by
                // this loop; its error is swallowed.
                attempted.Add(next);
                try { await Get(next, CancellationToken.None); } catch (Exception) { }
            }
        }
        finally { draining = false; }
    }
    internal async Task<Body> Get(int index, CancellationToken caller)
    {
        if (closed || index < 0 || index >= size) throw new OperationCanceledException();
        if (ready.TryGetValue(index, out var body)) return body;
        if (!jobs.TryGetValue(index, out var job))
        {
            var cancel = new CancellationTokenSource();
            // Awaiters run outside TrySetResult instead of inline inside it.
            var completion = new TaskCompletionSource<Body>(TaskCreationOptions.RunContinuationsAsynchronously);
            job = (completion.Task, cancel);
            jobs[index] = job;
            _ = Fill(index, cancel, completion);
        }
        // Caller cancellation only abandons this wait; the shared load continues for other
        // callers.
        return await job.Task.WaitAsync(caller);
    }
    private async Task Fill(int index, CancellationTokenSource cancel, TaskCompletionSource<Body> completion)
    {
        var ct = cancel.Token;
        try
        {
            JsonElement value = default;
            // Attempts 0 and 1 retry transient errors after 250 ms and then 500 ms; a failure on
            // attempt 2 propagates.
            for (var attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    value = await load(index, ct);
                    break;
                }
                catch (Exception e) when (attempt < 2 && !ct.IsCancellationRequested
                    && e is HttpRequestException or IOException or TimeoutException)
                {
                    await Task.Delay(250 * (attempt + 1), ct);
                }
            }
            var prepared = await Task.Run(() => Prepare(value), ct);
            ct.ThrowIfCancellationRequested();
            // The buffer may have been disposed while Prepare ran.
            if (closed) throw new OperationCanceledException(ct);
            // Waiters still get the body even if the window has moved away from this index.
            if (Inside(index)) ready[index] = prepared;
            completion.TrySetResult(prepared);
        }
        catch (Exception e)
        {
            completion.TrySetException(e);
        }
        finally
        {
            // Removes the entry only if it still belongs to this job.
            if (jobs.TryGetValue(index, out var current) && ReferenceEquals(current.Cancel, cancel)) jobs.Remove(index);
            cancel.Dispose();
        }
    }
    /// <summary>
    /// Splits the text on blank lines into rows of up to 400 chars. A row boundary moves back one
    /// char if it would split a surrogate pair. Offsets hold each row's start in the text. For
    /// paragraphs "ab" and a 900-char one, the row offsets are 0, 4, 404 and 804, because each
    /// separator adds 2.
    /// </summary>
    internal static Body Prepare(JsonElement value)
    {
        if (!value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            throw new IOException(value.TryGetProperty("message", out var message) ? message.GetString() : "章节读取失败，请重试。");
        }
        var source = value.GetProperty("text").GetString() ?? "";
        if (source.Length > MaxChars) throw new InvalidDataException("章节正文过大，未加载不完整内容。请稍后重试。");
        var text = NovelReadAloud.Normalize(source);
        if (text.Length == 0) throw new IOException("没有取得章节正文");
        var rows = new List<string>();
        var offsets = new List<int>();
        var position = 0;
        foreach (var paragraph in text.Split("\n\n"))
        {
            for (var i = 0; i < paragraph.Length;)
            {
                var end = Math.Min(paragraph.Length, i + 400);
                if (end < paragraph.Length && char.IsLowSurrogate(paragraph[end])) end--;
                rows.Add(paragraph[i..end]);
                offsets.Add(position + i);
                i = end;
            }
            position += paragraph.Length + 2;
        }
        return new(text, [.. rows], [.. offsets]);
    }
    /// <summary>
    /// Counts cached bodies only, not loads still in flight.
    /// </summary>
    internal int Count => ready.Count;
    public void Dispose()
    {
        // Once closed is set, Move, Drain and Get stop working, and any running Fill fails instead
        // of caching.
        closed = true;
        foreach (var job in jobs.Values) job.Cancel.Cancel();
        jobs.Clear();
        ready.Clear();
        attempted.Clear();
    }
    /// <summary>
    /// Rows and Offsets are parallel arrays.
    /// </summary>
    internal sealed record Body(string Text, string[] Rows, int[] Offsets);
}
