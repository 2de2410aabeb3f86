/*
 * Keeps reading-progress entries in one JSON file and tracks local edits as pending operations for
 * a sync exchange. Put stores an item first in the list and queues one operation per book key with
 * a rising sequence number. Request saves the state and hands out up to 100 queued operations.
 * Accept checks the server reply to that request, drops the operations it acknowledged, and
 * rebuilds the list from server rows with unacknowledged local edits laid on top. Every
 * read-modify-write runs under one lock and ends by replacing the whole file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex;

internal sealed class ReadProgressStore
{
    /// <summary>
    /// Static, so every instance shares one lock, even stores on different paths; this serializes
    /// each read-modify-write of a file within the process.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string filePath;

    public ReadProgressStore(string path) => filePath = path;
    /// <summary>
    /// An entry's identity is the lowercase hex SHA-256 of source, a newline and the book id,
    /// always 64 characters; the same pair always gives the same key, which is how entries and
    /// pending operations are matched and replaced.
    /// </summary>
    internal static string Key(JsonObject item) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item["source"]!.GetValue<string>() + "\n" +
            item["book"]!.GetValue<string>()))).ToLowerInvariant();

    /// <summary>
    /// Accepts a JSON number that fits a long, falling back to int, and throws IOException for
    /// anything else, such as a string or a non-value node.
    /// </summary>
    private static long Number(JsonNode value) => (value as JsonValue)?.TryGetValue<long>(out var n) == true ? n :
        (value as JsonValue)?.TryGetValue<int>(out var i) == true ? i : throw new IOException("阅读记录数字无效");

    /// <summary>
    /// Returns nothing, so callers rely on the throw: IOException for bad values, or the JSON
    /// accessor's own exception for a missing or mistyped field.
    /// </summary>
    internal static void Validate(JsonObject item)
    {
        if (new[] { "fanqie", "tianyashuku", "gutenberg" }.Contains(item["source"]!.GetValue<string>()) == false)
            throw new IOException("阅读来源无效");
        foreach (var name in new[] { "book", "title", "author", "chapter", "chapterTitle" })
        {
            var value = item[name]!.GetValue<string>();
            // && binds tighter than ||, so author is exempt only from the blank check; the length
            // and control-character checks apply to all five fields. Limits are UTF-8 bytes: 300
            // three-byte CJK characters make 900 bytes, which fails for book (600) but passes for
            // title (1000).
            if (name != "author" && string.IsNullOrWhiteSpace(value) ||
                Encoding.UTF8.GetByteCount(value) > (name is "book" or "chapter" ? 600 : 1000) || value.Any(c => c < 32))
                throw new IOException("阅读身份无效");
        }
        var offset = Number(item["offset"]!);
        // updatedAt is capped at 2^53−1, the largest integer a double holds exactly.
        if (offset < 0 || offset > 8_000_000 || Number(item["updatedAt"]!) is < 0 or > 9007199254740991)
            throw new IOException("阅读位置无效");
        // Called only for its throw: fails if completed is missing or not a boolean.
        item["completed"]!.GetValue<bool>();
    }

    private JsonObject Read()
    {
        // A missing file yields a fresh state with a new random client id, an empty epoch and zero
        // counters; nothing is written until Save runs.
        if (!File.Exists(filePath)) return new JsonObject
        {
            ["client"] = Guid.NewGuid().ToString(),
            ["epoch"] = "",
            ["revision"] = 0,
            ["seq"] = 0,
            ["items"] = new JsonArray(),
            ["pending"] = new JsonArray()
        };
        return JsonNode.Parse(File.ReadAllText(filePath))!.AsObject();
    }

    private void Save(JsonObject state)
    {
        // Writing to a sibling .tmp file, flushing it to disk and then moving it over the target
        // keeps the real file from ever being half-written; the finally block removes a temp file
        // left when writing or moving fails.
        var temp = filePath + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(state.ToJsonString()));
                stream.Flush(true);
            }
            File.Move(temp, filePath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal JsonObject[] List()
    {
        lock (Gate)
        {
            return Read()["items"]!.AsArray().Select(row =>
            {
                // Every stored row is validated, so one bad row makes the whole call throw; deep
                // copies let callers edit results without touching file state.
                var item = row!["item"]!.AsObject(); Validate(item); return item.DeepClone().AsObject();
            }).Where(item => item["source"]!.GetValue<string>() == "fanqie").ToArray();
        }
    }
    /// <summary>
    /// Goes through List, so it sees only fanqie entries and returns null for any other source.
    /// </summary>
    internal JsonObject? Find(string source, string book) => List().FirstOrDefault(item =>
        item["source"]!.GetValue<string>() == source && item["book"]!.GetValue<string>() == book);

    internal void Put(JsonObject item)
    {
        lock (Gate)
        {
            Validate(item);
            var state = Read();
            var key = Key(item);
            // Each Put takes the stored seq plus one and saves it back, so sequence numbers only
            // grow.
            var sequence = Number(state["seq"]!) + 1;
            // The new entry goes first and any older row with the same key is dropped, keeping one
            // row per key, newest edit first.
            var items = new JsonArray { new JsonObject { ["key"] = key, ["item"] = item.DeepClone() } };
            foreach (var existing in state["items"]!.AsArray())
                if (existing!["key"]!.GetValue<string>() != key) items.Add(existing.DeepClone());
            // A queued operation for the same key is replaced rather than stacked, so the queue
            // holds at most one operation per book, carrying the latest item and the revision it
            // was based on.
            var pending = new JsonArray();
            foreach (var operation in state["pending"]!.AsArray())
                if (operation!["key"]!.GetValue<string>() != key) pending.Add(operation.DeepClone());
            pending.Add(new JsonObject
            {
                ["key"] = key,
                ["seq"] = sequence,
                ["base"] = state["revision"]!.DeepClone(),
                ["item"] = item.DeepClone()
            });
            state["seq"] = sequence;
            state["items"] = items;
            state["pending"] = pending;
            Save(state);
        }
    }

    internal JsonObject Request()
    {
        lock (Gate)
        {
            var state = Read();
            // Saving the state just read persists a newly generated client id, so the id sent here
            // matches the one Accept compares later.
            Save(state);
            return new JsonObject
            {
                ["client"] = state["client"]!.DeepClone(),
                ["epoch"] = state["epoch"]!.DeepClone(),
                ["operations"] = new JsonArray(state["pending"]!.AsArray().Take(100).Select(x => x!.DeepClone()).ToArray())
            };
        }
    }

    /// <summary>
    /// Returns true when the stored list changed and false for a stale reply, and throws
    /// IOException for a bad reply; the request must be the object Request returned, since its
    /// operation seqs decide what counts as acknowledged.
    /// </summary>
    internal bool Accept(JsonObject request, JsonObject reply)
    {
        lock (Gate)
        {
            var state = Read();
            // The highest sequence sent in the request, or 0 when it carried no operations.
            var maximum = request["operations"]!.AsArray().Select(x => x!["seq"]!.GetValue<long>()).DefaultIfEmpty(0)
                .Max();
            var ack = Number(reply["ack"]!);
            var revision = Number(reply["revision"]!);
            var epoch = reply["epoch"]!.GetValue<string>();
            if (!reply["ok"]!.GetValue<bool>() || !System.Text.RegularExpressions.Regex.IsMatch(epoch, "^[a-f0-9]{32}$") ||
                revision < 0 || ack < maximum || ack > Number(state["seq"]!) ||
                request["client"]!.GetValue<string>() != state["client"]!.GetValue<string>()) throw new IOException("阅读同步响应无效");
            // Within one epoch, a revision lower than the stored one is an older reply and is
            // ignored without writing; a new epoch is accepted whatever its revision.
            if (epoch == state["epoch"]!.GetValue<string>() && revision < Number(state["revision"]!)) return false;
            var items = new List<JsonNode?>();
            var seen = new HashSet<string>();
            foreach (var row in reply["items"]!.AsArray())
            {
                var item = row!["item"]!.AsObject(); Validate(item); var key = Key(item); var itemRevision = Number(row["revision"]!);
                // Each row's key must equal the hash of its item and appear only once, and its
                // revision must lie between 1 and the reply's revision.
                if (key != row["key"]!.GetValue<string>() || !seen.Add(key) || itemRevision < 1 || itemRevision > revision)
                    throw new IOException("阅读同步条目无效");
                items.Add(row.DeepClone());
            }
            var pending = new JsonArray();
            foreach (var operation in state["pending"]!.AsArray())
            {
                // Since ack is at least maximum, this drops exactly the operations that were sent.
                // Example: pending seqs 3, 4 and 5, a request that carried 3 and 4, and ack 4 drop
                // 3 and 4 and keep 5, which was queued after Request ran.
                if (operation!["seq"]!.GetValue<long>() <= Math.Min(maximum, ack)) continue;
                pending.Add(operation.DeepClone());
                // A still-pending local edit replaces the server row for its key and goes to the
                // front; inserting at 0 in queue order leaves the last pending edit first.
                var key = operation["key"]!.GetValue<string>(); items.RemoveAll(x => x!["key"]!.GetValue<string>() == key);
                items.Insert(0, new JsonObject { ["key"] = key, ["item"] = operation["item"]!.DeepClone() });
            }
            var merged = new JsonArray(items.ToArray());
            // Compares serialized text, so a change of order alone also counts as changed.
            var changed = merged.ToJsonString() != state["items"]!.ToJsonString();
            state["items"] = merged;
            state["pending"] = pending;
            state["epoch"] = epoch;
            state["revision"] = revision;
            Save(state);
            return changed;
        }
    }
}
