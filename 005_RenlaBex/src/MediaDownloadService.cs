/*
 * Downloads an HTTP response body to a file and retries a resolve step when it fails for a
 * transient reason. CopyAsync always streams the original response into the file's first segment.
 * When the response qualifies, it also pre-sizes the file and starts local PartAsync tasks that
 * fetch the remaining segments through openRange and write them at their own offsets. All writers
 * add to a shared received counter through Interlocked, and progress is reported from that
 * counter. If a range task fails, it sets a flag and cancels its siblings; CopyAsync then
 * truncates the file and keeps reading the original stream sequentially.
 */
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace RenlaBex;

internal static class MediaDownloadTransfer
{
    /// <summary>
    /// Responses smaller than 2 MiB (2,097,152 bytes) are always copied sequentially.
    /// </summary>
    internal const long MinimumParallelBytes = 2L * 1024 * 1024;
    /// <summary>
    /// Number of segments: the first comes from the original response and the other three from
    /// range requests.
    /// </summary>
    private const int Connections = 4;

    /// <summary>
    /// Returns the number of bytes written. openRange receives inclusive first and last offsets,
    /// the etag and a token; progress receives a cumulative byte count.
    /// </summary>
    internal static async Task<long> CopyAsync(
        HttpResponseMessage response,
        string path,
        long total,
        Func<long, long, string, CancellationToken, Task<HttpResponseMessage>> openRange,
        Action<long>? progress,
        CancellationToken cancellationToken
    )
    {
        var etag = response.Headers.ETag?.ToString() ?? "";
        // Parallel mode needs a full 200 response, a strong ETag to pin every range to the same
        // entity, and no content coding, so that file offsets equal resource offsets.
        bool usePipe =
            response.StatusCode == HttpStatusCode.OK
            && total >= MinimumParallelBytes
            && response.Headers.ETag is { IsWeak: false }
            && etag.Length > 2
            && response.Content.Headers.ContentEncoding.All(x =>
                x.Equals("identity", StringComparison.OrdinalIgnoreCase)
            );
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // FileShare.ReadWrite lets each range task open its own handle on the same path while this
        // one stays open.
        using var file = new FileStream(
            path,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.ReadWrite,
            64 * 1024,
            FileOptions.Asynchronous
        );
        long copied = 0;
        long received = 0;
        // Cancelling this source stops only the range tasks; it is also cancelled when the
        // caller's token is.
        using var rangesCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task[] ranges = Array.Empty<Task>();
        bool rangeFailed = false;
        // For example, a total of 10,000,000 gives a firstLength of 2,500,000; the last segment
        // takes any remainder left by the integer division.
        var firstLength = usePipe ? total / Connections : total;
        async Task PartAsync(int index)
        {
            // In that example, index 1 covers 2,500,000 to 4,999,999, and index 3 ends at total -
            // 1.
            var next = firstLength * index;
            var last = index == Connections - 1 ? total - 1 : next + firstLength - 1;
            try
            {
                // A range is requested a second time only after a body read fails on the first
                // attempt. Because next has already advanced, the retry asks only for the bytes
                // still missing.
                for (int attempt = 0; attempt < 2; ++attempt)
                {
                    rangesCancellation.Token.ThrowIfCancellationRequested();
                    using var part = await openRange(
                        next,
                        last,
                        etag,
                        rangesCancellation.Token
                    ).ConfigureAwait(false);
                    var contentRange = part.Content.Headers.ContentRange;
                    // Any mismatch in status, unit, boundaries, total length, ETag, final URI,
                    // encoding or declared length is a plain IOException and fails the range
                    // without a retry.
                    if (
                        part.StatusCode != HttpStatusCode.PartialContent
                        || contentRange?.Unit != "bytes"
                        || contentRange.From != next
                        || contentRange.To != last
                        || contentRange.Length != total
                        || part.Headers.ETag?.ToString() != etag
                        || part.Headers.ETag.IsWeak
                        || part.RequestMessage?.RequestUri != response.RequestMessage?.RequestUri
                        || part.Content.Headers.ContentEncoding.Any(x =>
                            !x.Equals("identity", StringComparison.OrdinalIgnoreCase)
                        )
                        || part.Content.Headers.ContentLength is { } partLength
                        && partLength != last - next + 1
                    )
                    {
                        throw new IOException("Range identity or boundaries changed");
                    }
                    using var body = await part.Content
                        .ReadAsStreamAsync(rangesCancellation.Token)
                        .ConfigureAwait(false);
                    using var destination = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Write,
                        FileShare.ReadWrite,
                        64 * 1024,
                        FileOptions.Asynchronous
                    );
                    // Each range writes only inside its own offsets, so the segments never overlap
                    // and the tasks need no locking between them.
                    destination.Position = next;
                    var buffer = new byte[64 * 1024];
                    long remaining = last - next + 1;
                    try
                    {
                        while (remaining > 0)
                        {
                            int count;
                            try
                            {
                                count = await body.ReadAsync(
                                    buffer.AsMemory(
                                        0,
                                        (int)Math.Min(buffer.Length, remaining)
                                    ),
                                    rangesCancellation.Token
                                ).ConfigureAwait(false);
                                if (count == 0)
                                {
                                    // Truncated TCP reads commonly arrive as EOF, not IOException.
                                    throw new EndOfStreamException("Incomplete range");
                                }
                            }
                            catch (IOException read)
                            {
                                // EndOfStreamException derives from IOException, so a short body
                                // also lands here and becomes eligible for the single retry.
                                throw new RangeReadFailure(read);
                            }
                            await destination.WriteAsync(
                                buffer.AsMemory(0, count),
                                rangesCancellation.Token
                            ).ConfigureAwait(false);
                            remaining -= count;
                            next += count;
                            Interlocked.Add(ref received, count);
                        }
                    }
                    catch (RangeReadFailure) when (
                        attempt == 0 && !rangesCancellation.IsCancellationRequested
                    )
                    {
                        // Bytes already written stay in place, and the next attempt resumes at the
                        // advanced offset.
                        continue;
                    }
                    // Once the expected count has arrived, one more read must return zero; any
                    // further data fails the range.
                    if (await body.ReadAsync(
                        buffer.AsMemory(0, 1),
                        rangesCancellation.Token
                    ).ConfigureAwait(false) != 0)
                    {
                        throw new IOException("Oversized range");
                    }
                    return;
                }
            }
            catch
            {
                // Any exception, including cancellation, marks the whole parallel attempt as
                // failed and stops the sibling ranges. The task still completes normally, so
                // awaiting the ranges does not throw.
                Volatile.Write(ref rangeFailed, true);
                rangesCancellation.Cancel();
            }
        }
        try
        {
            if (usePipe)
            {
                // Reserving the full length lets range tasks write past the current end of the
                // file.
                file.SetLength(total);
                // Indices 1 to 3 start at once; index 0 is the original response body, read below.
                ranges = Enumerable.Range(1, Connections - 1).Select(PartAsync).ToArray();
            }
            var first = new byte[64 * 1024];
            // In sequential mode the loop runs until the source ends. In parallel mode it stops
            // after exactly firstLength bytes, leaving the rest of the stream for the fallback.
            while (!usePipe || copied < firstLength)
            {
                int count = await source.ReadAsync(
                    first.AsMemory(
                        0,
                        usePipe ? (int)Math.Min(first.Length, firstLength - copied) : first.Length
                    ),
                    cancellationToken
                ).ConfigureAwait(false);
                if (count == 0) break;
                await file.WriteAsync(first.AsMemory(0, count), cancellationToken)
                    .ConfigureAwait(false);
                copied += count;
                Interlocked.Add(ref received, count);
                // In parallel mode the reported value is the combined byte count of all segments,
                // capped at total.
                progress?.Invoke(
                    usePipe ? Math.Min(total, Interlocked.Read(ref received)) : copied
                );
            }
            if (usePipe)
            {
                // A short first segment aborts the download instead of falling back.
                if (copied != firstLength)
                    throw new EndOfStreamException("下载不完整，请重试。");
                var all = Task.WhenAll(ranges);
                // Polls every 150 ms so progress keeps moving while only the range tasks are
                // running.
                while (!all.IsCompleted)
                {
                    await Task.WhenAny(all, Task.Delay(150, cancellationToken)).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Invoke(Math.Min(total, Interlocked.Read(ref received)));
                }
                await all.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (!Volatile.Read(ref rangeFailed))
                {
                    await file.FlushAsync(cancellationToken).ConfigureAwait(false);
                    return total;
                }
                // Fallback: discards everything after the first segment, including partial range
                // data, and continues the original response from where it stopped.
                file.SetLength(copied);
                file.Position = copied;
                progress?.Invoke(copied);
                int rest;
                while ((rest = await source.ReadAsync(first, cancellationToken)
                    .ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(first.AsMemory(0, rest), cancellationToken)
                        .ConfigureAwait(false);
                    copied += rest;
                    progress?.Invoke(copied);
                }
            }
            // Rejects empty downloads. When total is positive the length must match it exactly; a
            // total of 0 accepts any positive length.
            if (copied <= 0 || total > 0 && copied != total)
                throw new InvalidOperationException("下载不完整，请重试。");
            return copied;
        }
        finally { rangesCancellation.Cancel(); await Task.WhenAll(ranges).ConfigureAwait(false); }
    }

    /// <summary>
    /// Marks body read failures so the retry filter can tell them apart from validation failures,
    /// which are plain IOExceptions.
    /// </summary>
    private sealed class RangeReadFailure : IOException
    {
        public RangeReadFailure(IOException cause) : base("Interrupted range body", cause) { }
    }
}

internal static class MediaResolveRetry
{
    internal static bool IsTransient(Exception error)
    {
        // Codes 408, 429 and 500 to 599 are retried; any other API code is final.
        if (error is HaoZhuiApiClient.ApiException api)
            return api.Code is 408 or 429 or >= 500 and <= 599;
        // net48's HttpRequestException carries no status code, so it never counts as transient.
        if (error is HttpRequestException) return false;
        // Missing files and missing directories are excluded even though they are IOExceptions.
        return error is TimeoutException
            || error is IOException and not FileNotFoundException and not DirectoryNotFoundException;
    }

    internal static async Task<T> RunAsync<T>(Func<Task<T>> resolve, CancellationToken token)
    {
        // Makes at most three calls. Errors from attempts 0 and 1 can be retried, and attempt 2
        // rethrows whatever it gets.
        for (int attempt = 0; ; ++attempt)
        {
            token.ThrowIfCancellationRequested();
            try { return await resolve(); }
            catch (Exception error) when (attempt < 2 && !token.IsCancellationRequested && IsTransient(error))
            {
                // Waits 500 ms after the first failure and 1500 ms after the second. Cancellation
                // during the wait throws out of the loop.
                await Task.Delay(attempt == 0 ? 500 : 1500, token);
            }
        }
    }
}
