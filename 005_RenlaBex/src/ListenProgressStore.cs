/*
 * Keeps one owner's music listening or video watching history as a JSON file, together with the
 * queue of changes still to send to a sync server and the epoch and revision from that server's
 * last accepted reply. The constructor creates the file on first use, seeding it from legacy
 * history, and a listen store moves music video rows into the same owner's watch store. Callers
 * change rows through Upsert or Replace, which diff the rows and queue puts and deletes. Request
 * takes up to 100 queued operations to send, and Accept or AcceptIfCurrent merges the server's
 * reply with whatever was queued meanwhile. Every public member takes the shared lock and rereads
 * the file, so no state is cached between calls.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// Server answer to a Request: Ack is the highest operation sequence the server applied, and Items
/// (at most 50) is its full list of rows.
/// </summary>
internal sealed record ListenProgressReply(bool Ok, string Epoch, long Revision, long Ack, List<ListenProgressRow> Items);

internal sealed class ListenProgressStore
{
    /// <summary>
    /// The whole persisted file: rows, queued operations and sync bookkeeping.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Random per file; AcceptIfCurrent rejects a request whose Client differs from this value.
        /// </summary>
        public string Client { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Empty until the first accepted reply sets it.
        /// </summary>
        public string Epoch { get; set; } = "";
        public long Revision { get; set; }
        /// <summary>
        /// Counter for queued operations; each new operation takes ++Seq, so Pending stays in
        /// ascending sequence order.
        /// </summary>
        public long Seq { get; set; }
        /// <summary>
        /// Set once Request has queued all existing rows for a first full upload.
        /// </summary>
        public bool LegacyUploadV1 { get; set; }
        /// <summary>
        /// Raised on every save that may change rows; UpsertIfUnchanged compares against it.
        /// </summary>
        public long WriteVersion { get; set; }
        public List<ListenProgressRow> Items { get; set; } = [];
        public List<ListenProgressOperation> Pending { get; set; } = [];
        /// <summary>
        /// Keys the server returned in its last accepted reply.
        /// </summary>
        public List<string> Synced { get; set; } = [];
        /// <summary>
        /// Hashes of music video rows already handled, so repeated migrations skip them.
        /// </summary>
        public List<string> MvMigrationReceipts { get; set; } = [];
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so one lock covers every instance, owner and store kind in the process; Monitor is
    /// reentrant, so nested calls such as Upsert calling List and Replace do not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _path;
    private readonly bool _watch;
    internal string Owner { get; }
    internal bool MigratedMusicVideos { get; private set; }
    internal ListenProgressStore(string dir, string owner, IEnumerable<PlayHistoryItem>? legacy = null, bool watch = false)
    {
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException(nameof(owner));
        _watch = watch;
        Owner = owner.Trim();
        // The owner is hashed to lowercase hex so any owner string yields a valid file name.
        var owner_key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Owner))).ToLowerInvariant();
        _path = Path.Combine(dir, (watch ? "watch_progress_" : "listen_progress_") + owner_key + ".json");
        lock (Gate)
        {
            if (!File.Exists(_path))
            {
                // The first owner to create a store writes the marker, and only that owner's new
                // file is seeded from the legacy history, with at most 50 rows.
                var marker = Path.Combine(dir, watch ? "watch_legacy_owner_v1" : "listen_legacy_owner_v1");
                if (!File.Exists(marker)) File.WriteAllText(marker, owner_key);
                var state = new State();
                if (File.ReadAllText(marker) == owner_key && legacy is not null)
                    state.Items = PlayHistoryHelper.MergeHistory(legacy.Where(IsCategory)).Take(50).Select(Row).ToList();
                Save(state);
            }
            // A watch store stops here, so the migration below, which opens a watch store, does
            // not recurse.
            if (_watch) return;
            MigrateMusicVideos(dir, legacy);
            var video_path = Path.Combine(dir, "watch_progress_" + owner_key + ".json");
            // When nothing moved in this run, the flag is still set if the watch file holds a
            // queued music video put from an earlier run that has not reached the server yet.
            if (MigratedMusicVideos || !File.Exists(video_path)) return;
            try
            {
                var old = JsonSerializer.Deserialize<State>(File.ReadAllBytes(video_path), Json);
                MigratedMusicVideos = old?.Pending?.Any(op => op.Kind == "put" && PlayHistoryHelper.IsMusicMvHistoryItem(op.Item)) == true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    /// <summary>
    /// Moves music video rows, and queued puts for them, out of this listen store into the watch
    /// store, keyed by WatchIdentity.
    /// </summary>
    private void MigrateMusicVideos(string dir, IEnumerable<PlayHistoryItem>? legacy)
    {
        var source = Read();
        var music = source.Items.Where(row => PlayHistoryHelper.IsMusicMvHistoryItem(row.Item))
            .ToDictionary(row => row.Key, row => row.Item);
        // A queued put overrides the stored row for the same key, so the newest copy migrates.
        foreach (var op in source.Pending)
            if (op.Kind == "put" && PlayHistoryHelper.IsMusicMvHistoryItem(op.Item)) music[op.Key] = op.Item!;
        if (music.Count == 0) return;
        var video = new ListenProgressStore(dir, Owner, legacy, true);
        var state = video.Read();
        state.MvMigrationReceipts ??= [];
        var changed = false;
        foreach (var pair in music)
        {
            // The receipt hashes client, key and serialized item, so an item that changed later
            // gets a new receipt and is considered again.
            var receipt = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                source.Client + "\n" + pair.Key + "\n" + JsonSerializer.Serialize(pair.Value, Json)))).ToLowerInvariant();
            if (state.MvMigrationReceipts.Contains(receipt)) continue;
            var item = PlayHistoryHelper.NormalizeHistoryItem(pair.Value);
            var key = WatchIdentity(item);
            // Thrown before either store is written here, which aborts the constructor.
            if (key.Length == 0) throw new IOException("MV观看记录身份无效");
            var deleted = source.Pending.Any(op => op.Key == pair.Key && op.Kind == "delete");
            // A row is added only if the listen store has no queued delete for it and the watch
            // store has no row, queued operation or synced entry for that key; the receipt is
            // recorded either way.
            if (!deleted && !state.Items.Any(r => r.Key == key) && !state.Pending.Any(op => op.Key == key)
                && !state.Synced.Contains(key))
            {
                state.Items.Add(new ListenProgressRow(key, item));
                state.Pending.Add(new ListenProgressOperation(++state.Seq, 0, "put", key, item));
                changed = true;
            }
            state.MvMigrationReceipts.Add(receipt);
        }
        // New rows were appended at the end, so this cut may drop them.
        state.Items = state.Items.Take(50).ToList();
        video.Save(state, changed);
        // The listen store's version rises only if rows were removed; dropping only queued puts
        // leaves it unchanged.
        var removed = source.Items.RemoveAll(row => PlayHistoryHelper.IsMusicMvHistoryItem(row.Item)) > 0;
        source.Pending.RemoveAll(op => op.Kind == "put" && PlayHistoryHelper.IsMusicMvHistoryItem(op.Item));
        Save(source, removed);
        MigratedMusicVideos = true;
    }

    private State Read()
    {
        // A null list or a negative counter marks the file as unreadable rather than empty.
        var state = JsonSerializer.Deserialize<State>(File.ReadAllBytes(_path), Json) ?? throw new IOException("收听记录无效");
        if (state.Items is null || state.Pending is null || state.Synced is null
            || state.Revision < 0 || state.Seq < 0) throw new IOException("收听记录无效");
        return state;
    }

    private void Save(State state, bool changesItems = true)
    {
        if (changesItems) state.WriteVersion++;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        // Round-trips the bytes before writing so a file that could not be read back is never
        // saved.
        if (JsonSerializer.Deserialize<State>(bytes, Json) is null) throw new IOException("收听记录校验失败");
        var tmp = _path + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first write moves the temporary
            // file into place instead.
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }
        finally
        {
            // On a successful replace no temporary file exists.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Keeps at most one queued operation per key: an older put or delete is dropped and the new
    /// one gets the next sequence and the current revision.
    /// </summary>
    private void Pending(string kind, string key, PlayHistoryItem? item, ref State state)
    {
        state.Pending.RemoveAll(op => op.Key == key);
        state.Pending.Add(new ListenProgressOperation(++state.Seq, state.Revision, kind, key, item));
    }

    internal static string WatchIdentity(PlayHistoryItem item)
    {
        var link = item.DetailUrl.Trim();
        if (link.Length == 0) link = item.Key.Trim();
        if (link.Length == 0) link = item.PlayUrl.Trim();
        if (link.Length == 0 || link.StartsWith("music://", StringComparison.OrdinalIgnoreCase)) return "";
        // Lowercases only A to Z, so the result does not depend on culture.
        var owner = new string(item.SourceTitle.Trim().Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
        return "video|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner + "\n" + link))).ToLowerInvariant();
    }

    /// <summary>
    /// A watch store takes non-music items with a video identity; a listen store takes music items
    /// only.
    /// </summary>
    private bool IsCategory(PlayHistoryItem item) =>
        _watch ? !PlayHistoryHelper.IsMusicPlayHistoryItem(item) && WatchIdentity(item).Length > 0
               : PlayHistoryHelper.IsMusicPlayHistoryItem(item);
    private string Identity(PlayHistoryItem item) => _watch ? WatchIdentity(item) : PlayHistoryHelper.ListenIdentity(item);
    /// <summary>
    /// Normalizes first so the key is computed from the same item that is stored.
    /// </summary>
    private ListenProgressRow Row(PlayHistoryItem item) { item = PlayHistoryHelper.NormalizeHistoryItem(item); return new(Identity(item), item); }
    internal List<PlayHistoryItem> List() { lock (Gate) return Read().Items.Select(r => r.Item).ToList(); }
    internal long WriteVersion { get { lock (Gate) return Read().WriteVersion; } }
    /// <summary>Operations still wait for the server, e.g. a checkpoint written while a request was out.</summary>
    internal bool HasPending { get { lock (Gate) return Read().Pending.Count > 0; } }
    /// <summary>
    /// Optimistic write: with a version, the upsert runs only if no row-changing save happened
    /// since the caller read WriteVersion.
    /// </summary>
    internal void UpsertIfUnchanged(PlayHistoryItem item, bool requireExisting, long? version)
    {
        lock (Gate) { if (version is null || version == Read().WriteVersion) Upsert(item, requireExisting); }
    }
    internal void Upsert(PlayHistoryItem item, bool requireExisting)
    {
        lock (Gate)
        {
            var history = List();
            var key = Identity(item);
            if (requireExisting && !history.Any(row => Identity(row) == key)) return;
            var latest = history.Select(row => row.UpdatedAt).DefaultIfEmpty(0).Max();
            // Puts the item just above the newest row: latest 1000 and item 900 give 1001; empty
            // history gives at least 1; long.MaxValue is kept without overflow.
            item = item with { UpdatedAt = Math.Max(item.UpdatedAt, latest < long.MaxValue ? latest + 1 : latest) };
            var existing = history.FirstOrDefault(row => Identity(row) == key);
            // Listen rows merge their stored episode progress with the incoming one.
            if (!_watch && existing is not null)
                item = item with { EpisodeProgressJson = AudiobookHistory.MergeProgress(existing, item) };
            history.RemoveAll(row => Identity(row) == key);
            history.Insert(0, item);
            Replace(history);
        }
    }

    /// <summary>
    /// Only rows equal in every field, time and episode progress included, count as the same and
    /// queue no put.
    /// </summary>
    private static bool Same(PlayHistoryItem a, PlayHistoryItem b) =>
        a == b;

    /// <summary>
    /// Filters, merges and caps the rows at 50, then queues deletes for keys that dropped out and
    /// puts for keys that are new or differ in any field.
    /// </summary>
    internal void Replace(IEnumerable<PlayHistoryItem> desired)
    {
        lock (Gate)
        {
            var state = Read();
            var old = state.Items.ToDictionary(row => row.Key);
            var merged = PlayHistoryHelper.MergeHistory(desired.Where(IsCategory)).Take(50).Select(Row).ToList();
            foreach (var key in old.Keys) if (!merged.Any(row => row.Key == key)) Pending("delete", key, null, ref state);
            foreach (var row in merged) if (!old.TryGetValue(row.Key, out var previous) || !Same(previous.Item, row.Item)) Pending("put", row.Key, row.Item, ref state);
            state.Items = merged;
            Save(state);
        }
    }

    /// <summary>
    /// The first call queues a put for every stored row not already synced or queued, oldest first;
    /// the save keeps WriteVersion since rows do not change.
    /// </summary>
    internal ListenProgressRequest Request()
    {
        lock (Gate)
        {
            var state = Read();
            if (!state.LegacyUploadV1)
            {
                var queued = state.Synced.Concat(state.Pending.Select(op => op.Key)).ToHashSet();
                foreach (var row in state.Items.AsEnumerable().Reverse())
                    if (queued.Add(row.Key)) state.Pending.Add(new ListenProgressOperation(++state.Seq, 0, "put", row.Key, row.Item));
                state.LegacyUploadV1 = true;
                Save(state, false);
            }
            // Sends at most the 100 lowest-sequence operations; later ones wait for the next
            // request.
            return new(state.Client, state.Epoch, state.Pending.Take(100).ToList());
        }
    }

    internal bool Accept(ListenProgressRequest request, ListenProgressReply reply) => AcceptIfCurrent(request, reply, () => true);
    /// <summary>
    /// Returns true only when the saved rows changed; a false current() before or after the merge
    /// leaves the file untouched.
    /// </summary>
    internal bool AcceptIfCurrent(ListenProgressRequest request, ListenProgressReply reply, Func<bool> current)
    {
        lock (Gate)
        {
            if (!current()) return false;
            var state = Read();
            // Highest sequence sent, or 0 for an empty request.
            long sent = request.Operations.Select(o => o.Seq).DefaultIfEmpty(0).Max();
            if (!reply.Ok || !Regex.IsMatch(reply.Epoch ?? "", "^[a-f0-9]{32}$") || reply.Revision < 0
                || reply.Ack < 0 || reply.Ack > state.Seq || request.Client != state.Client || reply.Items is null || reply.Items.Count > 50)
                throw new IOException("收听同步响应无效");
            // A reply older than the revision already held in the same epoch is ignored.
            if (reply.Epoch == state.Epoch && reply.Revision < state.Revision) return false;
            foreach (var row in reply.Items)
                if (row.Item is null || !IsCategory(row.Item) || Identity(row.Item) != row.Key)
                    throw new IOException("收听同步身份无效");
            if (reply.Items.Select(row => row.Key).Distinct().Count() != reply.Items.Count) throw new IOException("收听同步身份重复");
            var oldJson = JsonSerializer.Serialize(state.Items, Json);
            // Local rows are dropped when the server has seen them: synced before, in this reply,
            // or sent and acknowledged; rows not yet seen survive after the server's rows.
            var removed = state.Synced.Concat(reply.Items.Select(row => row.Key))
                .Concat(request.Operations.Where(op => op.Seq <= reply.Ack).Select(op => op.Key)).ToHashSet();
            var desired = reply.Items.Concat(state.Items.Where(row => !removed.Contains(row.Key))).ToList();
            // Only operations both sent and acknowledged leave the queue: with 7 sent and ack 9,
            // operations 1 to 7 go and 8 and 9, queued meanwhile, stay.
            state.Pending.RemoveAll(op => op.Seq <= Math.Min(sent, reply.Ack));
            // Still-queued operations win over the server: a delete removes the row and a put puts
            // its item first.
            foreach (var op in state.Pending)
            {
                desired.RemoveAll(row => row.Key == op.Key);
                if (op.Kind == "put" && op.Item is not null) desired.Insert(0, new(op.Key, op.Item));
            }
            state.Items = desired.Take(50).ToList();
            state.Synced = reply.Items.Select(row => row.Key).ToList();
            state.Epoch = reply.Epoch;
            state.Revision = reply.Revision;
            // Rows count as changed only if their serialized form differs, which decides both the
            // version bump and the return value.
            bool itemsChanged = oldJson != JsonSerializer.Serialize(state.Items, Json);
            if (!current()) return false;
            Save(state, itemsChanged);
            return itemsChanged;
        }
    }
}
