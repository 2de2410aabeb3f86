/*
 * Keeps a per-owner ordering of source ids for the music and video scopes in a JSON file, with
 * local edits queued until a sync reply confirms them. Change queues a new order, List returns the
 * queued or confirmed order, Request packages the queue for sending, and Accept applies the reply
 * by dropping acknowledged changes and replacing the confirmed orders, epoch and revision. Every
 * read and save of the file happens under one static lock. Each save bumps a static per-path
 * counter, which lets List serve a cached snapshot without taking the lock. The constructor
 * creates the file and, once per directory, queues legacy orders taken from settings.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RenlaBex;

internal sealed class SourceOrderStore
{
    /// <summary>
    /// One static lock is shared by every instance. Reads, read-modify-save sequences and the
    /// legacy migration therefore never interleave, even between stores for different owners or
    /// directories.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Per-file save counter, keyed case-insensitively by path and bumped by Save. List compares it
    /// with its cached snapshot so it can skip rereading the file. It becomes 1 on the first save
    /// in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> Revisions = new(StringComparer.OrdinalIgnoreCase);
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds the last state List read, paired with the counter value seen at that time. It is
    /// volatile so the lock-free check in List sees the latest reference.
    /// </summary>
    private volatile Snapshot? _snapshot;
    private readonly string _path;

    internal string Owner { get; }

    internal SourceOrderStore(string directory, string owner, AppSettings legacy)
    {
        Owner = owner;
        // There is one file per owner. The name carries the lowercase hex SHA-256 of the owner's
        // UTF-8 bytes, so any owner string gives a fixed-length file name.
        _path = Path.Combine(directory, "source_order_v1_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant() + ".json");
        lock (Gate)
        {
            Directory.CreateDirectory(directory);
            if (!File.Exists(_path)) Save(new State());
            // The marker is per directory, not per owner. Legacy orders from settings therefore go
            // only to the first owner whose store is built in this directory, and the marker
            // records that owner.
            var marker = Path.Combine(directory, "source_order_legacy_owner_v1.json");
            if (!File.Exists(marker))
            {
                var state = Read();
                foreach (var (scope, ids) in new (string, IReadOnlyList<string>?)[] { ("music", legacy.MusicSourceOrder), ("video", legacy.VideoSourceOrder) })
                {
                    // Null or empty legacy lists queue nothing. An invalid list makes Change throw
                    // before the marker is written, so the migration is tried again on the next
                    // construction.
                    if (ids != null && ids.Count > 0) Change(state, scope, ids.ToArray());
                }
                Save(state);
                Write(marker, JsonSerializer.Serialize(owner));
            }
        }
    }

    internal bool HasPending
    {
        get
        {
            lock (Gate) return Read().Pending.Count > 0;
        }
    }

    private State Read() =>
        JsonSerializer.Deserialize<State>(File.ReadAllText(_path), Json) ?? throw new IOException("站点排序读取失败");

    private void Save(State state)
    {
        Write(_path, JsonSerializer.Serialize(state, Json));
        Revisions.AddOrUpdate(_path, 1, (_, version) => version + 1);
    }

    private static void Write(string path, string content)
    {
        // Writes to a uniquely named temp file beside the target, flushes it to disk, then
        // replaces the target in one move, so a reader sees either the old content or the whole
        // new content. The finally removes the temp file if anything before the move failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(content));
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Ids must number at most 128, be distinct, and each be 1 to 64 lowercase letters, digits or
    /// underscores.
    /// </summary>
    private static bool ValidIds(string[]? ids) =>
        ids != null && ids.Length <= 128
        && ids.All(x => x != null && Regex.IsMatch(x, "^[a-z0-9_]{1,64}$"))
        && ids.Distinct().Count() == ids.Length;

    private static bool KnownScope(string scope) => scope is "music" or "video";

    private static void Change(State state, string scope, string[] ids)
    {
        if (!KnownScope(scope) || !ValidIds(ids)) throw new ArgumentException("站点排序内容无效");
        var baseRevision = state.Orders.TryGetValue(scope, out var entry) ? entry.Revision : 0L;
        // Only the newest change per scope stays queued, carrying the revision of the confirmed
        // order it was based on. Example: with Seq 4 and a queued music change at Seq 3, a new
        // music change replaces it at Seq 5.
        state.Pending.RemoveAll(x => x.Scope == scope);
        state.Pending.Add(new SourceOrderOperation(++state.Seq, baseRevision, scope, ids));
    }

    internal void Change(string scope, string[] ids)
    {
        lock (Gate)
        {
            var state = Read();
            Change(state, scope, ids);
            Save(state);
        }
    }

    private static string[] Current(State state, string scope)
    {
        // A queued change shadows the confirmed order. The copy keeps callers from altering the
        // cached snapshot.
        var ids = state.Pending.LastOrDefault(x => x.Scope == scope)?.Ids
            ?? state.Orders.GetValueOrDefault(scope)?.Ids
            ?? Array.Empty<string>();
        return (string[])ids.Clone();
    }

    internal string[] List(string scope)
    {
        // Under the lock no Save can run, so the counter and the file read there belong together,
        // and a snapshot never claims a newer counter than its content.
        var revision = Revisions.GetOrAdd(_path, 0);
        var snapshot = _snapshot;
        if (snapshot != null && snapshot.Revision == revision) return Current(snapshot.Value, scope);
        lock (Gate)
        {
            var state = Read();
            _snapshot = new Snapshot(Revisions.GetOrAdd(_path, 0), state);
            return Current(state, scope);
        }
    }

    internal SourceOrderRequest Request()
    {
        lock (Gate)
        {
            var state = Read();
            // Sorting by Seq lets Accept take the last operation as the highest one sent.
            return new SourceOrderRequest(state.Client, state.Epoch, state.Pending.OrderBy(x => x.Seq).ToList());
        }
    }

    internal void Accept(SourceOrderRequest request, SourceOrderReply reply) => Accept(request, reply, () => true);

    internal bool Accept(SourceOrderRequest request, SourceOrderReply reply, Func<bool> current)
    {
        lock (Gate)
        {
            // current is a caller check consulted before reading and again just before saving;
            // when it returns false, nothing is written.
            if (!current()) return false;
            var state = Read();
            var sent = request.Operations.LastOrDefault()?.Seq ?? 0L;
            // A malformed reply throws: the epoch must be 32 lowercase hex characters, the ack
            // must lie between the last sent Seq and the local Seq, and each order needs a known
            // scope, valid ids and a revision from 1 to the reply's revision.
            if (!reply.Ok || reply.Epoch == null || !Regex.IsMatch(reply.Epoch, "^[a-f0-9]{32}$") || reply.Revision < 0
                || request.Client != state.Client || reply.Ack < sent || reply.Ack > state.Seq || reply.Orders == null
                || reply.Orders.Any(x => !KnownScope(x.Key) || x.Value == null || x.Value.Revision < 1 || x.Value.Revision > reply.Revision || !ValidIds(x.Value.Ids)))
                throw new IOException("站点排序同步响应无效");
            // A reply older than the stored revision within the same epoch is ignored. If the
            // epoch changed after Request was built, only a reply in that new epoch is applied.
            if (reply.Epoch == state.Epoch && reply.Revision < state.Revision) return false;
            if (state.Epoch != request.Epoch && reply.Epoch != state.Epoch) return false;
            // Ack was already checked to be at least sent, so changes queued after Request stay
            // pending. Example: sent is 5 and a later edit added Seq 6, so only Seq 6 remains.
            var acknowledged = Math.Min(sent, reply.Ack);
            state.Pending.RemoveAll(x => x.Seq <= acknowledged);
            state.Orders = reply.Orders;
            state.Epoch = reply.Epoch;
            state.Revision = reply.Revision;
            if (!current()) return false;
            Save(state);
            return true;
        }
    }

    private sealed record Snapshot(long Revision, State Value);

    private sealed class State
    {
        public long Revision { get; set; }
        public long Seq { get; set; }
        /// <summary>
        /// Random per file, fixed when the file is created; Accept throws for a request carrying
        /// another Client.
        /// </summary>
        public string Client { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Stays empty until the first accepted reply, since every valid epoch has 32 characters.
        /// </summary>
        public string Epoch { get; set; } = "";
        public Dictionary<string, SourceOrderEntry> Orders { get; set; } = new();
        public List<SourceOrderOperation> Pending { get; set; } = new();
    }
}
