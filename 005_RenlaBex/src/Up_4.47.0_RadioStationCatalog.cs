/*
 * Loads a radio station catalog in which a JSON index describes category blocks, each a
 * SHA-256-checked byte range of a separate catalog file obtained through OptionalComponentStore.
 * The index is read once under Gate with double-checked locking, and up to four decoded categories
 * are kept in Cache. Search lazily unpacks an embedded gzip index, checks its size, hash, schema
 * and catalog hash, then matches normalized keys by substring. Each hit is resolved by loading its
 * category and comparing the name at the recorded position. Cancellation is a polled Func<bool>
 * that throws OperationCanceledException.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex;

public static class RadioStationCatalog {
    /// <summary>
    /// Channel passes this as the fallback user agent for every stream line.
    /// </summary>
    public const string StreamUserAgent = "Mozilla/5.0 (compatible; PririRia catalog validation)";
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private static readonly object Gate = new();
    /// <summary>
    /// Volatile so the lock-free fast path in Load sees a fully built index.
    /// </summary>
    private static volatile Index? index;
    /// <summary>
    /// The directory where the index was found, used for the legacy catalog path.
    /// </summary>
    private static string directory = "";
    /// <summary>
    /// Keyed by internal category name; once it holds four entries, adding another removes
    /// whichever key enumerates first.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<RadioStation>> Cache = [];
    private static readonly object SearchGate = new();
    /// <summary>
    /// Built once under SearchGate, then read without locking.
    /// </summary>
    private static volatile SearchEntry[]? searchIndex;

    private static Index Load() {
        if (index is not null) return index;
        lock (Gate) {
            if (index is not null) return index;
            // The candidates are tried in order: the base directory, the current directory, then
            // three levels above the base directory.
            foreach (string candidate in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..")) }) {
                string path = Path.Combine(candidate, "radio_stations.json");
                if (!File.Exists(path)) continue;
                Index? result = JsonSerializer.Deserialize<Index>(File.ReadAllText(path), Options);
                // A file without Blocks is skipped rather than rejected, so a later candidate can
                // still match.
                if (result?.Blocks is null) continue;
                // For example, blocks with counts 3 and 5 require a total Count of 8, and any
                // block outside these limits aborts loading.
                if (result.Blocks.Any(b => b.Offset < 0 || b.Length < 1 || b.Length > 16_000_000 || b.Count < 1) || result.Blocks.Sum(b => b.Count) != result.Count) throw new IOException("广播目录索引无效。");
                // The directory is set before the index is published, so readers who see the index
                // also see its directory.
                directory = candidate;
                return index = result;
            }
            throw new IOException("广播目录缺失，请重新安装当前版本。");
        }
    }

    public static int Count => Load().Count;
    public static IReadOnlyList<string> Categories() => Load().Blocks.Select(b => b.Category).ToArray();
    public static IReadOnlyList<string> DisplayCategories() => Categories().Select(Display).ToArray();
    /// <summary>
    /// Accepts the display name as well; an unknown category gives 0.
    /// </summary>
    public static int CountForCategory(string category) => Load().Blocks.FirstOrDefault(b => b.Category == Internal(category))?.Count ?? 0;

    /// <summary>
    /// Loads every category through the cache, which can evict earlier ones.
    /// </summary>
    public static IReadOnlyList<RadioStation> Stations() => Categories().SelectMany(StationsForCategory).ToArray();
    public static IReadOnlyList<RadioStation> StationsForCategory(string category) => StationsForCategory(category, null);
    public static IReadOnlyList<RadioStation> StationsForCategory(string category, Func<bool>? cancelled) {
        cancelled ??= () => false;
        CheckSearchCancelled(cancelled);
        string name = Internal(category);
        // Only the lookup is locked, so two threads may decode the same category at once and the
        // later write replaces the earlier one.
        lock (Gate) if (Cache.TryGetValue(name, out IReadOnlyList<RadioStation>? cached)) return cached;
        Block? block = Load().Blocks.FirstOrDefault(b => b.Category == name); if (block is null) return [];
        // Blocks on the asynchronous fetch, passing the cancellation check along.
        string path = OptionalComponentStore.Current.EnsureFileAsync("radio", cancelled: cancelled, legacy: Path.Combine(directory, "radio_catalog.radiocat")).GetAwaiter().GetResult();
        CheckSearchCancelled(cancelled);
        using FileStream stream = File.OpenRead(path);
        // For example, offset 100 and length 50 need a file of at least 150 bytes.
        if (block.Offset + block.Length > stream.Length) throw new IOException("广播目录不完整。");
        stream.Position = block.Offset;
        byte[] payload = new byte[block.Length];
        stream.ReadExactly(payload);
        if (!Convert.ToHexString(SHA256.HashData(payload)).Equals(block.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("广播目录校验失败。");
        var entries = JsonSerializer.Deserialize<List<Entry>>(payload, Options) ?? throw new IOException("广播目录无效。");
        // Keeps only absolute http or https URLs without user info; other URLs are dropped
        // silently.
        RadioStation[] values = entries.Select(r => new RadioStation(name, r.Name, r.Urls.Where(u => Uri.TryCreate(u, UriKind.Absolute, out Uri? uri) && uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0).ToArray())).ToArray();
        // A station whose URLs were all filtered out counts as incomplete, as does any mismatch
        // with the block's count.
        if (values.Length != block.Count || values.Any(r => string.IsNullOrWhiteSpace(r.Name) || r.Urls.Count == 0)) throw new IOException("广播条目信息不完整。");
        CheckSearchCancelled(cancelled);
        lock (Gate) { if (Cache.Count >= 4) Cache.Remove(Cache.Keys.First()); Cache[name] = values; }
        return values;
    }

    private static void CheckSearchCancelled(Func<bool> cancelled) {
        if (cancelled()) throw new OperationCanceledException();
    }

    public static IReadOnlyList<RadioStation> Search(string keyword, Func<bool>? cancelled = null) {
        cancelled ??= () => false;
        // The same normalization is applied to station names below, so both sides are compared in
        // one form.
        string query = TvTabPresentation.SearchKey(keyword);
        if (query.Length == 0) return [];
        CheckSearchCancelled(cancelled);
        SearchEntry[]? entries = searchIndex;
        if (entries is null) lock (SearchGate) {
            entries = searchIndex;
            if (entries is null) {
                using Stream source = typeof(RadioStationCatalog).Assembly.GetManifestResourceStream("RenlaBex.RadioSearch.gz") ?? throw new IOException("广播搜索索引缺失。");
                using GZipStream gzip = new(source, CompressionMode.Decompress);
                using MemoryStream output = new();
                byte[] buffer = new byte[65_536];
                int read;
                while ((read = gzip.Read(buffer)) > 0) {
                    CheckSearchCancelled(cancelled);
                    // The expected size is checked before each write, so a stream that
                    // decompresses too large fails early.
                    if (output.Length + read > OptionalComponentStore.Current.RadioIndexSize) throw new IOException("广播搜索索引过大。");
                    output.Write(buffer, 0, read);
                }
                byte[] data = output.ToArray();
                if (data.Length != OptionalComponentStore.Current.RadioIndexSize || !Convert.ToHexString(SHA256.HashData(data)).Equals(OptionalComponentStore.Current.RadioIndexSha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("广播搜索索引校验失败。");
                using JsonDocument document = JsonDocument.Parse(data);
                JsonElement root = document.RootElement;
                IReadOnlyList<Block> blocks = Load().Blocks;
                int[] offsets = new int[blocks.Count];
                List<SearchEntry> result = [];
                // catalogSha256 binds this index to the catalog version reported by
                // OptionalComponentStore.
                if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("catalogSha256").GetString() != OptionalComponentStore.Current.RadioHash) throw new IOException("广播搜索索引版本无效。");
                foreach (JsonElement entry in root.GetProperty("entries").EnumerateArray()) {
                    CheckSearchCancelled(cancelled);
                    int block = entry[0].GetInt32();
                    int offset = entry[1].GetInt32();
                    string name = entry[2].GetString() ?? "";
                    // Positions within a block must run 0, 1, 2 with no gaps, so the second entry
                    // for block 2 must carry offset 1.
                    if (block < 0 || block >= blocks.Count || offset != offsets[block]++ || offset >= blocks[block].Count || string.IsNullOrWhiteSpace(name)) throw new IOException("广播搜索索引无效。");
                    result.Add(new(blocks[block].Category, TvTabPresentation.SearchKey(name), offset, name));
                }
                // The total must equal the catalog's station count.
                if (result.Count != Count) throw new IOException("广播搜索索引不完整。");
                CheckSearchCancelled(cancelled);
                // Published only after every check passes, so a failed or cancelled build leaves
                // it null for the next call.
                entries = searchIndex = [.. result];
            }
        }
        List<RadioStation> hits = [];
        IReadOnlyList<RadioStation> stations = [];
        string category = "";
        foreach (SearchEntry entry in entries) {
            CheckSearchCancelled(cancelled);
            if (!entry.Key.Contains(query, StringComparison.Ordinal)) continue;
            // Consecutive hits in the same category reuse the list already loaded.
            if (category != entry.Category) {
                category = entry.Category;
                stations = StationsForCategory(category, cancelled);
            }
            // A differing name at the recorded position means the search index and the catalog
            // disagree.
            if (entry.Ordinal >= stations.Count || stations[entry.Ordinal].Name != entry.Name) throw new IOException("广播搜索与目录版本不符。");
            hits.Add(stations[entry.Ordinal]);
        }
        return hits;
    }

    public static LiveChannel Channel(RadioStation station) {
        // Lines are numbered from 1, one per URL, in URL order.
        LiveLine[] lines = station.Urls.Select((url, i) => new LiveLine("线路" + (i + 1), url, "广播电台", LiveRequestHeaders.Empty.WithFallbackUserAgent(StreamUserAgent), "", "")).ToArray();
        // Any change to the category, the name or any URL gives a different id.
        string id = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(station.Category + "\n" + station.Name + "\n" + string.Join("\n", station.Urls)))).ToLowerInvariant();
        return new(station.Name, [station.Name, station.Category], lines, true, "radio:" + id, "");
    }
    public static string DisplayName(RadioStation? station) => station is null ? "" : station.Category + " | " + station.Name;
    public static string StationRow(RadioStation? station) => station?.Name ?? "";
    /// <summary>
    /// The internal name 国际广播 is shown as 国外; Internal maps it back, and it turns null into an
    /// empty string.
    /// </summary>
    private static string Display(string category) => category == "国际广播" ? "国外" : category;
    private static string Internal(string? category) => category == "国外" ? "国际广播" : category ?? "";

    /// <summary>
    /// Offset and Length locate the block's bytes in the catalog file; Sha256 is checked against
    /// them, and Count is the expected number of stations.
    /// </summary>
    private sealed record Block(string Category, long Offset, int Length, int Count, string Sha256);
    private sealed record Index(List<Block> Blocks, int Count);
    private sealed record Entry(string Name, List<string> Urls);
    private sealed record SearchEntry(string Category, string Key, int Ordinal, string Name);
}
