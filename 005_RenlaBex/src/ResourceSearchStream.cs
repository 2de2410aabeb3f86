/*
 * Turns a search response stream into ResourceSearchUpdate values and hands each one to the
 * progress callback. In streaming mode, each non-blank newline-terminated line is a separate JSON
 * update with a sequence number starting at 1, and reading stops at the first update whose done
 * flag is true. Otherwise the whole body is buffered and parsed once after the stream ends. Parse
 * checks the required fields, treats ok=false as a retryable IOException, and keeps titled items
 * with a usable link, dropping duplicate links.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class ResourceSearchStream
{
    internal static async Task<ResourceSearchUpdate> ReadAsync(
        Stream stream, bool streaming, Action<ResourceSearchUpdate> progress, CancellationToken cancellationToken)
    {
        // The reader detects the encoding from a byte order mark, and leaveOpen is true, so
        // disposing the reader leaves the caller's stream open.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
        var pending = new StringBuilder();
        var buffer = new char[4096]; var total = 0; var sequence = 0;
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += read;
            // The total counts decoded characters, not bytes, over the whole response, whichever
            // mode is used.
            if (total > 4 * 1024 * 1024) throw new InvalidDataException("搜索返回内容过大");
            for (var index = 0; index < read; index++)
            {
                var character = buffer[index];
                if (streaming && character == '\n')
                {
                    // Blank lines are skipped without using up a sequence number.
                    if (string.IsNullOrWhiteSpace(pending.ToString())) { pending.Clear(); continue; }
                    // Only 32 non-blank lines are allowed, so the 33rd throws before it is parsed.
                    if (++sequence > 32) throw new InvalidDataException("搜索返回次数过多");
                    var update = Parse(pending.ToString(), true, sequence); pending.Clear();
                    progress(update);
                    if (update.Done) return update;
                    continue;
                }
                pending.Append(character);
                // This limits a single line when streaming, but the whole body otherwise.
                if (pending.Length > 512 * 1024) throw new InvalidDataException("搜索返回内容过大");
            }
        }
        // A streamed response that ends before an update with done=true throws here, and any last
        // line without a newline is dropped.
        if (!streaming) { var update = Parse(pending.ToString(), false, 1); progress(update); return update; }
        throw new IOException("部分来源暂未返回，请重试");
    }

    private static ResourceSearchUpdate Parse(string text, bool streaming, int sequence)
    {
        // Whitespace is trimmed before the BOM is removed, so a BOM that follows leading
        // whitespace is still stripped.
        using var document = JsonDocument.Parse(
            text.Trim().TrimStart('\uFEFF'),
            new JsonDocumentOptions { AllowTrailingCommas = false });
        var root = document.RootElement;
        if (streaming && (!root.TryGetProperty("protocol", out var protocol) ||
            protocol.GetString() != "resource-search-v1" ||
            !root.TryGetProperty("done", out _)))
            throw new InvalidDataException("搜索返回格式不正确");
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new IOException("部分来源暂未返回，请重试");
        // A missing or non-array items value, or more than 80 entries, is rejected as a whole.
        if (!root.TryGetProperty("items", out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array ||
            itemsElement.GetArrayLength() > 80)
            throw new InvalidDataException("搜索返回格式不正确");
        var results = new List<VideoResult>(); var links = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in itemsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var title = item.TryGetProperty("title", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()!.Trim() : "";
            var link = item.TryGetProperty("url", out value) && value.ValueKind == JsonValueKind.String
                ? HHKanClient.DirectVideoPageUrl(value.GetString()) : "";
            // An entry is skipped if its title is shorter than 2 characters after trimming, its
            // link is empty, or its title, sourceId or source matches a removed source.
            if (title.Length < 2 || link.Length == 0 || PlayHistoryHelper.IsRemovedVideoSource(title)) continue;
            if (item.TryGetProperty("sourceId", out value) && PlayHistoryHelper.IsRemovedVideoSource(value.ToString())) continue;
            if (item.TryGetProperty("source", out value) && PlayHistoryHelper.IsRemovedVideoSource(value.ToString())) continue;
            // Links are compared ignoring case, and the first entry with a given link is the one
            // kept.
            if (links.Add(link)) results.Add(new VideoResult(title, link, "", "", false));
        }
        // Non-streaming results are always done and complete. For streamed updates, done was
        // checked at the top of Parse, while complete is false when it is missing.
        return new ResourceSearchUpdate(results, !streaming ||
            root.GetProperty("done").ValueKind == JsonValueKind.True,
            !streaming || (root.TryGetProperty("complete", out var complete) && complete.ValueKind == JsonValueKind.True), sequence);
    }
}
