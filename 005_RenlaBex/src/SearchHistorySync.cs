/*
 * Keeps each account's search keywords for the video, live and music scopes in a JSON file. The
 * file holds the last server snapshot (Items) plus a queue of numbered local operations the server
 * has not yet acknowledged. Reads replay the pending operations over the snapshot. Every change
 * reads the file, appends operations and rewrites it atomically under one lock. A sync round is
 * Request, which takes up to 100 queued operations, then Accept with the server's reply; Accept
 * drops acknowledged operations and swaps in the new snapshot unless the reply is an older
 * revision of the same epoch.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>账号的搜索记录。待上传修改持久化，服务器以 epoch/revision 取代旧快照。</summary>
public sealed class SearchHistoryStore
{
    /// <summary>
    /// Static, so stores for different owners in one process also serialize; every member re-reads
    /// the file inside the lock instead of caching state.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Web defaults give camelCase names both in the file and on the wire, such as "operations" and
    /// "client".
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    public string Owner { get; }

    public SearchHistoryStore(string directory, string owner)
    {
        Owner = owner;
        // Hashing the UTF-8 owner gives a 64-character lowercase hex name, so any owner string
        // yields a valid file name and accounts never share a file.
        _path = Path.Combine(directory,
            "search_sync_v1_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant() + ".json");
        lock (Gate)
        {
            if (!File.Exists(_path)) Save(new State());
            // The marker is per directory, not per owner, so legacy lists are imported only by the
            // first store built there; later owners start empty, and rebuilding a store never
            // re-imports history the user has since cleared.
            var migrationMarker = Path.Combine(directory, "search_history_legacy_owner_v1.json");
            if (!File.Exists(migrationMarker))
            {
                var state = Read();
                // Legacy lists are read in reverse and each word is queued as an add, which
                // Materialize inserts at the front, so ["剧一","剧二"] lists back in the same order.
                foreach (var (scope, file) in new[] { ("video", "search_history.json"), ("music", "music_search_history.json") })
                {
                    var old = Path.Combine(directory, file);
                    // A legacy file holding JSON null throws before the marker is written, so the
                    // import is tried again on the next construction.
                    if (File.Exists(old))
                        foreach (var word in (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(old), Json)
                            ?? throw new IOException("搜索记录格式无效")).AsEnumerable().Reverse())
                            Append(state, scope, "add", word);
                }
                // State is saved before the marker; if writing the marker fails, the import
                // repeats, and the repeated adds collapse because each add first removes equal
                // keywords.
                Save(state);
                AtomicWrite(migrationMarker, JsonSerializer.Serialize(owner));
            }
        }
    }

    /// <summary>
    /// Trims, then lowercases only ASCII A–Z by adding 32; other characters compare unchanged, so "
    /// CCTV1 " and "cctv1" are the same keyword.
    /// </summary>
    internal static string Identity(string value) => new(value.Trim()
        .Select(c => c is < 'A' or > 'Z' ? c : (char)(c + 32)).ToArray());
    /// <summary>
    /// JSON null becomes an IOException; malformed JSON throws from the serializer itself.
    /// </summary>
    private State Read() => JsonSerializer.Deserialize<State>(File.ReadAllText(_path), Json)
        ?? throw new IOException("搜索记录格式无效");
    private void Save(State state) => AtomicWrite(_path, JsonSerializer.Serialize(state, Json));
    /// <summary>
    /// Writes a uniquely named sibling temp file, flushes it to disk, then renames it over the
    /// target, so a reader sees either the old or the new content; the finally block removes the
    /// temp file only when the rename did not happen.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(content);
                fs.Write(bytes);
                fs.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Seq is incremented for every queued operation, so queue order equals Seq order; each
    /// operation also records the revision it was made against.
    /// </summary>
    private static void Append(State state, string scope, string kind, string keyword)
    {
        if (scope is not ("video" or "live" or "music")) throw new ArgumentException("scope");
        var value = keyword.Trim();
        // Only "clear" may carry an empty keyword; an empty or whitespace add or delete is dropped
        // silently.
        if (kind != "clear" && value.Length == 0) return;
        // The limit applies to the trimmed keyword's UTF-8 byte count and throws instead of
        // truncating.
        if (Encoding.UTF8.GetByteCount(value) > 4096) throw new ArgumentException("搜索内容过长");
        state.Pending.Add(new SearchHistoryOperation(++state.Seq, state.Revision, scope, kind, value));
    }
    /// <summary>
    /// Starts from the snapshot's keywords for the scope and replays pending operations in order. A
    /// clear empties the list, while any other kind removes every entry equal under Identity, and
    /// an add then inserts its keyword at the front. For example, adding "CCTV1" and then " cctv1 "
    /// leaves just ["cctv1"].
    /// </summary>
    private static List<string> Materialize(State state, string scope)
    {
        var list = state.Items.Where(x => x.Scope == scope).Select(x => x.Keyword).ToList();
        foreach (var op in state.Pending.Where(x => x.Scope == scope))
        {
            if (op.Kind == "clear") { list.Clear(); continue; }
            list.RemoveAll(x => Identity(x) == Identity(op.Keyword));
            if (op.Kind == "add") list.Insert(0, op.Keyword);
        }
        return list;
    }
    public List<string> List(string scope)
    { lock (Gate) return Materialize(Read(), scope); }
    public void Change(string scope, string kind, string keyword = "")
    { lock (Gate) { var s = Read(); Append(s, scope, kind, keyword); Save(s); } }
    /// <summary>
    /// Turns a desired list into queued operations: a clear if it is empty, otherwise deletes for
    /// current words that are not wanted, then adds for new words in reverse so the first wanted
    /// word ends up in front. Words kept from the old list are not re-queued. For example, old
    /// [a,b] and wanted [c,a] queue delete b and add c, giving [c,a].
    /// </summary>
    public void Replace(string scope, IEnumerable<string> desired)
    {
        lock (Gate)
        {
            var s = Read(); var old = Materialize(s, scope); var wanted = desired.ToList();
            if (wanted.Count == 0) { Append(s, scope, "clear", ""); Save(s); return; }
            foreach (var word in old)
                if (!wanted.Any(x => Identity(x) == Identity(word))) Append(s, scope, "delete", word);
            foreach (var word in wanted.AsEnumerable().Reverse())
                if (!old.Any(x => Identity(x) == Identity(word))) Append(s, scope, "add", word);
            Save(s);
        }
    }
    /// <summary>
    /// Only the oldest 100 operations are sent; with 125 queued, the next request after an
    /// acknowledgement carries the remaining 25.
    /// </summary>
    public SearchHistoryRequest Request()
    { lock (Gate) { var s = Read(); return new SearchHistoryRequest(s.Client, s.Epoch, s.Pending.Take(100).ToList()); } }
    public bool HasPending { get { lock (Gate) return Read().Pending.Count > 0; } }
    public bool Accept(SearchHistoryRequest request, SearchHistoryReply reply) => Accept(request, reply, () => true);
    /// <summary>
    /// The current callback is checked before reading and again just before saving; if it returns
    /// false, nothing is written and the method returns false.
    /// </summary>
    internal bool Accept(SearchHistoryRequest request, SearchHistoryReply reply, Func<bool> current)
    {
        lock (Gate)
        {
            if (!current()) return false;
            var state = Read();
            // Visible lists are captured first, so the result is true only when the reply changed
            // what some scope shows.
            var before = Visible(state);
            // Any malformed reply throws without saving, so the queue survives. A valid reply has
            // a 32-character lowercase hex epoch, non-negative revision and ack, an ack no higher
            // than the local Seq, a request client matching the stored one, and items with known
            // scopes and non-blank keywords.
            if (!reply.Ok || reply.Epoch is null || !Regex.IsMatch(reply.Epoch, "^[a-f0-9]{32}$") || reply.Revision < 0 || reply.Ack < 0 || reply.Ack > state.Seq ||
                request.Client != state.Client || reply.Items is null || reply.Items.Any(x => x.Scope is not ("video" or "live" or "music") || string.IsNullOrWhiteSpace(x.Keyword)))
                throw new IOException("搜索记录同步响应无效");
            // Within one epoch a lower revision is ignored (60 then 59 keeps 60); a different
            // epoch is accepted at any revision.
            if (reply.Epoch == state.Epoch && reply.Revision < state.Revision) return false;
            // For example, if the request carried Seq 1–3 and op 4 was queued meanwhile, an ack of
            // 3 removes 1–3 and keeps 4, which then replays over the new snapshot.
            var sent = request.Operations.LastOrDefault()?.Seq ?? 0;
            if (reply.Ack < sent) throw new IOException("搜索记录尚未确认保存");
            state.Pending.RemoveAll(x => x.Seq <= Math.Min(reply.Ack, sent));
            // The snapshot is replaced wholesale for all scopes.
            state.Items = reply.Items; state.Epoch = reply.Epoch; state.Revision = reply.Revision;
            if (!current()) return false;
            Save(state);
            return before != Visible(state);
        }
    }
    private static string Visible(State state) =>
        JsonSerializer.Serialize(new[] { Materialize(state, "video"), Materialize(state, "live"), Materialize(state, "music") }, Json);
    public void DeleteSelected(string scope, IEnumerable<string> words)
    { lock (Gate) { var s = Read(); foreach (var word in words) Append(s, scope, "delete", word); Save(s); } }

    /// <summary>
    /// Persisted file shape. Client is generated once per file and must match in Accept. Epoch
    /// stays empty until the first accepted reply, and Seq is the last operation number handed out.
    /// </summary>
    private sealed class State
    {
        public string Client { get; set; } = Guid.NewGuid().ToString();
        public string Epoch { get; set; } = "";
        public long Revision { get; set; }
        public long Seq { get; set; }
        public List<SearchHistoryEntry> Items { get; set; } = new();
        public List<SearchHistoryOperation> Pending { get; set; } = new();
    }
}

internal static class SearchHistorySyncSelfCheck
{
    /// <summary>
    /// Runs every scenario in a fresh temp directory. Check throws on the first failure, so 0 is
    /// returned only when all pass. The finally block deletes the directory only if it still lies
    /// under the temp path with the expected prefix.
    /// </summary>
    internal static int Run(string fixturePath)
    {
        var sandbox = Path.Combine(Path.GetTempPath(), "pririria-search-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sandbox);
        int checks = 0; void Check(bool ok, string name){ if(!ok) throw new InvalidOperationException(name); checks++; }
        try
        {
            File.WriteAllText(Path.Combine(sandbox,"search_history.json"), "[\"剧一\",\"剧二\"]");
            var store=new SearchHistoryStore(sandbox,"account-a");
            Check(store.List("video").SequenceEqual(new[]{"剧一","剧二"}),"migrate in order");
            store.Change("video","clear","");
            Check(new SearchHistoryStore(sandbox,"account-a").List("video").Count==0,"migration must not resurrect deleted history");
            for(int i=0;i<30;i++) store.Change("video","add","电影"+i);
            Check(new SearchHistoryStore(sandbox,"account-a").List("video").Count==30,"no twelve record truncation after restart");
            var other=new SearchHistoryStore(sandbox,"account-b");
            Check(other.List("video").Count==0 && !other.HasPending,"account isolation including migration");
            store.Change("live","add","CCTV1"); store.Change("live","add"," cctv1 ");
            Check(store.List("live").SequenceEqual(new[]{"cctv1"}),"ASCII case deduplication");
            var req=store.Request();
            store.Change("music","add","同步中新增");
            // The request was taken before the music add, so the reply acknowledges only earlier
            // operations and the add stays pending.
            store.Accept(req,Reply(req,50));
            Check(store.List("music").SequenceEqual(new[]{"同步中新增"}) && store.HasPending,"late reply preserves new operation");
            req=store.Request(); store.Change("music","delete","同步中新增");
            store.Accept(req,Reply(req,51,new SearchHistoryEntry("music","同步中新增",51)));
            Check(store.List("music").Count==0,"late reply cannot undo pending deletion");
            store.Change("music","add","保留新记录");
            store.DeleteSelected("music",new[]{"同步中新增"});
            Check(store.List("music").SequenceEqual(new[]{"保留新记录"}),"batch delete preserves unrelated new additions");
            req=store.Request();
            // Ack 0 is below the last sent Seq, so Accept must throw and keep the queue.
            try { store.Accept(req,Reply(req,52) with {Ack=0}); throw new Exception("invalid reply accepted"); } catch(IOException){}
            Check(store.HasPending,"invalid reply retains queue");
            req=store.Request(); store.Accept(req,Reply(req,60,new SearchHistoryEntry("music","新快照",60)));
            store.Accept(store.Request(),Reply(store.Request(),59,new SearchHistoryEntry("music","过期快照",59)));
            Check(store.List("music").SequenceEqual(new[]{"新快照"}),"old same-epoch response rejected");
            store.Accept(store.Request(),Reply(store.Request(),1,new SearchHistoryEntry("music","恢复快照",1)) with {Epoch="dddddddddddddddddddddddddddddddd"});
            Check(store.List("music").SequenceEqual(new[]{"恢复快照"}),"backup restore epoch supported");
            using var doc=JsonDocument.Parse(File.ReadAllText(fixturePath));
            var reply=JsonSerializer.Deserialize<SearchHistoryReply>(doc.RootElement.GetProperty("reply"),SearchHistoryStore.Json)!;
            other.Change("video","add","甲"); other.Change("live","add","CCTV1"); other.Change("music","add","乙");
            other.Accept(other.Request(),reply);
            Check(other.List("video").SequenceEqual(new[]{"甲"}) && other.List("live").SequenceEqual(new[]{"CCTV1"}) && other.List("music").SequenceEqual(new[]{"乙"}) && !other.HasPending,"PHP contract across all categories");
            var bounded=new SearchHistoryStore(sandbox,"account-c");
            for(int i=0;i<125;i++) bounded.Change("video","add","词"+i);
            var batch=bounded.Request(); Check(batch.Operations.Count==100,"bounded upload batch");
            bounded.Accept(batch,Reply(batch,100)); Check(bounded.Request().Operations.Count==25,"unsent changes remain durable");
            var wire=JsonSerializer.Serialize(other.Request(),SearchHistoryStore.Json);
            Check(wire.Contains("\"operations\"") && wire.Contains("\"client\""),"wire field casing");
            Console.WriteLine($"PASS desktop search history: {checks} checks; no UI, network or user data");
            return 0;
        }
        finally
        {
            var full=Path.GetFullPath(sandbox);
            if(!full.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("pririria-search-check-",StringComparison.Ordinal))
                throw new IOException("unexpected fixture directory");
            Directory.Delete(full,true);
        }
    }
    /// <summary>
    /// Builds a successful reply with a valid epoch whose ack equals the request's last Seq, or 0
    /// for an empty request.
    /// </summary>
    internal static SearchHistoryReply Reply(SearchHistoryRequest request,long revision,params SearchHistoryEntry[] items)
        =>new(true,"cccccccccccccccccccccccccccccccc",revision,request.Operations.LastOrDefault()?.Seq??0,items.ToList());
}
