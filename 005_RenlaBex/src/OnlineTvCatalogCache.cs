/*
 * Keeps, for one account at a time, a list of online TV sources with their downloaded playlists,
 * line-quality statistics and an optional prepared catalog, stored in one file encrypted with
 * DPAPI for the current user. Load switches the owner and reads the file: it decrypts, unzips when
 * a four-byte marker is present, parses the JSON and validates it, and deletes the file on any
 * failure. ApplyManifest rebuilds the rows from a server manifest, and Accept stores a downloaded
 * playlist. ApplyManifest, Accept, RecordQuality and SavePrepared persist through Save. Most
 * members lock one gate, and the prepared catalog is only served while its key equals RevisionKey.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// Revision is the revision whose Playlist is held, and WantedRevision is the one the latest
/// manifest asks for. An empty Playlist means nothing has been downloaded yet.
/// </summary>
internal sealed record OnlineTvCatalogRow(
    string Id,
    string Name,
    string Identity,
    string Revision,
    string Playlist = "",
    string WantedRevision = "",
    bool Available = true);

internal sealed class OnlineTvCatalogCache
{
    /// <summary>
    /// One cap is used for the encrypted file size, the decompressed size and playlist length in
    /// characters, and, less 4096, for the serialized JSON.
    /// </summary>
    internal const int MaxBytes = 24 * 1024 * 1024;
    private readonly object _gate = new();
    private readonly string _path;
    private readonly string _apiBase;
    /// <summary>
    /// Empty means no account is loaded: Save then fails and RecordQuality does nothing.
    /// </summary>
    private string _owner = "";
    private LiveLineQuality _quality = new();
    private List<OnlineTvCatalogRow> _rows = [];
    /// <summary>
    /// _prepared is the encoded JSON written to disk, _preparedCatalog is its decoded form, and
    /// _preparedKey is the RevisionKey both were built for.
    /// </summary>
    private JsonElement? _prepared;
    private string _preparedKey = "";
    private LiveCatalog? _preparedCatalog;
    internal bool LastSaveSucceeded { get; private set; } = true;

    internal OnlineTvCatalogCache(string path, string apiBase)
    {
        _path = path;
        _apiBase = apiBase;
    }

    /// <summary>
    /// Ties the DPAPI blob to the API base and the owner, so a file written for another account or
    /// server fails to unprotect, and Load then deletes it.
    /// </summary>
    private byte[] Entropy =>
        SHA256.HashData(Encoding.UTF8.GetBytes("PririRia.LiveCatalog.v1|" + _apiBase + "|" + _owner));

    internal void Load(string account)
    {
        lock (_gate) {
        if (string.IsNullOrWhiteSpace(account)) { Clear(); return; }
        // Reloading the same account keeps the in-memory state, which can be newer than the file.
        if (account == _owner) { return; }
        _owner = account;
        _quality = new();
        _rows = [];
        _prepared = null;
        _preparedCatalog = null;
        _preparedKey = "";
        byte[]? bytes = null;
        try {
            if (!File.Exists(_path)) { return; }
            // Throwing here reaches the catch below, which deletes the oversized file.
            if (new FileInfo(_path).Length > MaxBytes) { throw new InvalidDataException(); }
            bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            // Save always writes the marker. Content without it is parsed as plain JSON.
            if (bytes.Length > 4 && bytes.AsSpan(0, 4).SequenceEqual("HZC2"u8)) {
                using var input = new GZipStream(
                    new MemoryStream(bytes, 4, bytes.Length - 4),
                    CompressionMode.Decompress);
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                while (input.Read(buffer) is var count and > 0) {
                    // Checks the running total before each write, so a small compressed file
                    // cannot expand past MaxBytes.
                    if (output.Length + count > MaxBytes) {
                        throw new InvalidDataException();
                    }
                    output.Write(buffer, 0, count);
                }
                // The compressed buffer is zeroed here because the finally block only sees the
                // latest array.
                CryptographicOperations.ZeroMemory(bytes);
                bytes = output.ToArray();
            }
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // GetProperty throws on a missing property, and that failure is caught like a bad
            // schema.
            if (root.GetProperty("schema").GetInt32() != 1) { throw new InvalidDataException(); }
            var rows = root.GetProperty("sources").Deserialize<List<OnlineTvCatalogRow>>() ?? [];
            ValidateRows(rows, stored: true);
            // _rows must be assigned before RevisionKey is read below, because the key is computed
            // from _rows.
            _rows = rows;
            if (root.TryGetProperty("quality", out var quality)) {
                _quality.Read(quality, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            if (root.TryGetProperty("preparedKey", out var key)
                && key.GetString() == RevisionKey
                && root.TryGetProperty("prepared", out var prepared)
                && prepared.ValueKind == JsonValueKind.Object) {
                try {
                    _preparedCatalog = OnlineTvPreparedCatalog.Decode(
                        prepared, rows.Select(row => row.Id).ToArray());
                    // Clone is needed because the JsonDocument is disposed when Load leaves this
                    // block.
                    _prepared = prepared.Clone();
                    _preparedKey = RevisionKey;
                } catch {
                    _prepared = null;
                    _preparedCatalog = null;
                }
            }
        } catch {
            // The fields were already reset and _owner stays set, so the next Save writes a fresh
            // file.
            DeleteFiles();
        } finally {
            if (bytes is not null) {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        }
    }

    internal List<OnlineTvCatalogRow> Snapshot()
    {
        lock (_gate) {
        return _rows.ToList();
        }
    }

    internal void Clear()
    {
        lock (_gate) {
        _owner = "";
        _quality = new();
        _rows = [];
        _prepared = null;
        _preparedCatalog = null;
        _preparedKey = "";
        DeleteFiles();
        }
    }

    private void DeleteFiles()
    {
        foreach (var path in new[] { _path, _path + ".tmp" }) {
            try { File.Delete(path); } catch { }
        }
    }

    internal void ApplyManifest(JsonElement manifest)
    {
        lock (_gate) {
        // Any other success or code value, or a missing property, rejects the whole manifest.
        if (!manifest.GetProperty("success").GetBoolean()
            || manifest.GetProperty("code").GetInt32() != 1) {
            throw new InvalidDataException();
        }
        var rows = manifest.GetProperty("sources").EnumerateArray()
            .Select(ReadRow).ToList();
        ValidateRows(rows, stored: false);
        var complete = manifest.GetProperty("complete").GetBoolean();
        var next = new List<OnlineTvCatalogRow>();
        // When the manifest is not complete, the row list ends up empty, and that is saved like
        // any other change.
        if (complete) {
            foreach (var row in rows) {
                // Rows match on both Id and Identity. Example: stored {a, X, R1, playlist P} plus
                // manifest {a, X, R2} gives {Revision R1, WantedRevision R2, Playlist P}, which
                // NeedsDownload reports. A changed Identity starts with an empty Revision and
                // Playlist.
                var previous = _rows.FirstOrDefault(item =>
                    item.Id == row.Id && item.Identity == row.Identity);
                next.Add(row with {
                    WantedRevision = row.Revision,
                    Revision = previous?.Revision ?? "",
                    Playlist = previous?.Playlist ?? ""
                });
            }
        }
        // Record equality compares every field, so an unchanged manifest skips the write.
        if (_rows.SequenceEqual(next)) {
            return;
        }
        _rows = next;
        Save();
        }
    }

    internal bool HasUnavailableSources
    {
        get {
        lock (_gate) {
        return _rows.Any(row => !row.Available);
        }
        }
    }

    /// <summary>
    /// Unavailable rows are never downloaded.
    /// </summary>
    internal bool NeedsDownload(OnlineTvCatalogRow row) =>
        row.Available && (row.Playlist.Length == 0
            || row.Revision != row.WantedRevision);

    internal bool EnsureSaved()
    {
        lock (_gate) {
        // Only retries when the last Save failed.
        if (!LastSaveSucceeded) {
            Save();
        }
        return LastSaveSucceeded;
        }
    }

    internal void Accept(string id, JsonElement response)
    {
        lock (_gate) {
        var index = _rows.FindIndex(row => row.Id == id);
        // The response must name this row's id and identity, and the row must exist and be
        // available.
        if (index < 0 || !_rows[index].Available
            || response.GetProperty("code").GetInt32() != 1
            || !response.GetProperty("success").GetBoolean()
            || response.GetProperty("id").GetString() != id
            || response.GetProperty("identity").GetString() != _rows[index].Identity) {
            throw new InvalidDataException();
        }
        var revision = response.GetProperty("revision").GetString() ?? "";
        var playlist = response.GetProperty("playlist").GetString() ?? "";
        if (!Regex.IsMatch(revision, "^[a-f0-9]{64}$")) { throw new InvalidDataException(); }
        // A response for a revision other than the one the manifest now wants is rejected with a
        // message.
        if (revision != _rows[index].WantedRevision) {
            throw new InvalidDataException("旧直播配置已失效。");
        }
        ValidatePlaylist(id, playlist);
        _rows[index] = _rows[index] with {
            Revision = revision,
            WantedRevision = revision,
            Playlist = playlist
        };
        Save();
        }
    }

    /// <summary>
    /// Playlist and WantedRevision keep their defaults, and a missing "available" property counts
    /// as true.
    /// </summary>
    private static OnlineTvCatalogRow ReadRow(JsonElement row)
    {
        return new OnlineTvCatalogRow(
            row.GetProperty("id").GetString() ?? "",
            row.GetProperty("name").GetString() ?? "",
            row.GetProperty("identity").GetString() ?? "",
            row.GetProperty("revision").GetString() ?? "",
            Available: !row.TryGetProperty("available", out var available)
                || available.GetBoolean());
    }

    private void ValidateRows(List<OnlineTvCatalogRow> rows, bool stored)
    {
        var ids = new HashSet<string>();
        foreach (var row in rows) {
            // Id must be 1 to 64 characters from the allowed set and unique in the list. Identity
            // must be 64 lowercase hex characters, and Revision must be empty or 64 hex
            // characters.
            if (!Regex.IsMatch(row.Id, "^[A-Za-z0-9_-]{1,64}$")
                || !ids.Add(row.Id)
                || !Regex.IsMatch(row.Identity, "^[a-f0-9]{64}$")
                || !Regex.IsMatch(row.Revision, "^(?:[a-f0-9]{64})?$")) {
                throw new InvalidDataException();
            }
            // Only stored rows carry playlists to check, since manifest rows never have one.
            if (stored && row.Playlist.Length > 0) {
                ValidatePlaylist(row.Id, row.Playlist);
            }
        }
    }

    private void ValidatePlaylist(string id, string playlist)
    {
        if (playlist.Length > MaxBytes || !playlist.StartsWith("#EXTM3U", StringComparison.Ordinal)) {
            throw new InvalidDataException();
        }
        // Every non-comment line must be exactly the prefix plus 64 hex characters and ".m3u8".
        // For id news that is apiBase + "/api/live/line/news/" + hash + ".m3u8".
        var prefix = _apiBase + "/api/live/line/" + id + "/";
        var entries = 0;
        foreach (var raw in playlist.Split('\n')) {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) { continue; }
            if (!line.StartsWith(prefix, StringComparison.Ordinal)
                || !Regex.IsMatch(line[prefix.Length..], "^[a-f0-9]{64}\\.m3u8$")) {
                throw new InvalidDataException();
            }
            entries++;
        }
        // A playlist that holds only comments or blank lines is rejected.
        if (entries == 0) { throw new InvalidDataException(); }
    }

    private void Save()
    {
        byte[]? bytes = null;
        try {
            if (_owner.Length == 0) { throw new InvalidDataException(); }
            // A prepared catalog built for an older row list is dropped, so it is never written
            // next to rows it does not match.
            if (_preparedKey != RevisionKey) {
                _prepared = null;
                _preparedCatalog = null;
                _preparedKey = "";
            }
            // The anonymous property names become the JSON names that Load reads back. Rows use
            // the record's property names on both sides.
            bytes = JsonSerializer.SerializeToUtf8Bytes(new {
                schema = 1, sources = _rows, preparedKey = _preparedKey,
                prepared = _prepared, quality = _quality.Snapshot(
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            });
            // The headroom keeps the file under MaxBytes, the limit Load enforces.
            if (bytes.Length > MaxBytes - 4096) { throw new InvalidDataException(); }
            using var raw = new MemoryStream();
            raw.Write("HZC2"u8);
            // The gzip stream must be disposed before ToArray so its trailer is written, and
            // leaveOpen keeps raw usable afterward.
            using (var gzip = new GZipStream(
                raw, CompressionLevel.Fastest, leaveOpen: true)) {
                gzip.Write(bytes);
            }
            var compressed = raw.ToArray();
            byte[] encrypted;
            try {
                encrypted = ProtectedData.Protect(
                    compressed, Entropy, DataProtectionScope.CurrentUser);
            } finally {
                CryptographicOperations.ZeroMemory(compressed);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to .tmp, flushing to disk and then moving over the real path means a crash
            // leaves either the old file or the complete new one.
            using (var stream = new FileStream(
                _path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(encrypted);
                stream.Flush(flushToDisk: true);
            }
            File.Move(_path + ".tmp", _path, overwrite: true);
            LastSaveSucceeded = true;
        } catch {
            // On failure both files are removed, and LastSaveSucceeded stays false until a later
            // Save succeeds, for example through EnsureSaved.
            DeleteFiles();
            LastSaveSucceeded = false;
        } finally {
            if (bytes is not null) {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    internal LiveCatalog? PreparedCatalog
    {
        get {
        lock (_gate) {
        // Returns null once the rows have changed since the catalog was prepared.
        return _preparedKey == RevisionKey ? _preparedCatalog : null;
        }
        }
    }

    internal string QualityKey(string reference, string network)
    {
        lock (_gate) {
        foreach (var row in _rows) {
            // A reference only belongs to a row when it carries that row's prefix and appears as a
            // whole line in its playlist. Otherwise the empty key is returned, which RecordQuality
            // ignores.
            if (!reference.StartsWith(_apiBase + "/api/live/line/" + row.Id + "/"
                    , StringComparison.Ordinal)) {
                continue;
            }
            var member = row.Playlist.Split('\n').Any(line => line.Trim() == reference);
            if (member) {
                return LiveLineQuality.Key(row.Identity, reference, network);
            }
        }
        return "";
        }
    }

    internal double QualityScore(string key, long now)
    {
        lock (_gate) {
        return _quality.Score(key, now);
        }
    }

    internal void RecordQuality(string key, bool success, long startup, long now)
    {
        lock (_gate) {
        // Every recorded result rewrites the whole file.
        if (_owner.Length == 0 || key.Length == 0) { return; }
        _quality.Record(key, success, startup, now);
        Save();
        }
    }

    internal string RevisionKey
    {
        get {
        lock (_gate) {
        // The key is a JSON array of [Id, Name, Identity, Revision] per row, in order.
        // WantedRevision, Playlist and Available are left out, so a manifest that only raises the
        // wanted revision keeps the prepared catalog until Accept changes Revision.
        return JsonSerializer.Serialize(_rows.Select(row =>
            new[] { row.Id, row.Name, row.Identity, row.Revision }));
        }
        }
    }

    internal void SavePrepared(string key, LiveCatalog catalog)
    {
        lock (_gate) {
        // A key computed before the rows changed no longer matches, so a catalog built from old
        // rows is not stored.
        if (key != RevisionKey || _owner.Length == 0) { return; }
        _prepared = OnlineTvPreparedCatalog.Encode(catalog);
        _preparedKey = key;
        _preparedCatalog = catalog;
        Save();
        }
    }
}
