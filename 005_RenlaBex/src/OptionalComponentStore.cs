/*
 * Keeps optional downloadable components in a per-user local data folder, driven by a JSON
 * manifest embedded in the assembly. The manifest lists single gzip-packed files and up to two
 * zip-packed file sets. Each request works in a folder named by a SHA-256 and holds both an
 * in-process semaphore and an exclusive ".lock" file there while it downloads, unpacks and
 * hash-checks into ".part" files that are moved into place only after checking. Download resumes a
 * partial archive with an HTTP range request, and Valid caches digest results by path, length and
 * write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace RenlaBex;

internal sealed class OptionalComponentStore
{
    /// <summary>
    /// Size and Sha256 describe the unpacked file; DownloadSize and DownloadSha256 describe the
    /// packed file named by Download.
    /// </summary>
    internal sealed record Asset(string Id, string Name, long Size, string Sha256, string Download, long DownloadSize, string DownloadSha256);
    internal sealed record GameFile(string Name, long Size, string Sha256);
    /// <summary>
    /// A zip download whose entries must match Files exactly by name, size and digest.
    /// </summary>
    internal sealed record Game(string Download, long DownloadSize, string DownloadSha256, GameFile[] Files);

    internal const string BaseUrl = "https://components.example/update/";
    /// <summary>
    /// One semaphore per component folder, shared by every store in the process and never removed;
    /// keys ignore case, so folder paths differing only in case share one gate.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    static readonly Lazy<OptionalComponentStore> Default = new(() =>
    {
        using var source = typeof(OptionalComponentStore).Assembly.GetManifestResourceStream("RenlaBex.OptionalAssets.json")!;
        using var reader = new StreamReader(source);
        return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaBex", "Components"), reader.ReadToEnd());
    });
    internal static OptionalComponentStore Current => Default.Value;
    readonly string root;
    readonly Func<HttpMessageHandler> handler;
    /// <summary>
    /// Digests already proven, keyed by path; an entry counts only while length, last write time
    /// and expected hash all match. Access is guarded by locking the dictionary, since Valid can
    /// run from concurrent calls.
    /// </summary>
    readonly Dictionary<string, (long Size, DateTime Modified, string Sha)> verified = new(StringComparer.OrdinalIgnoreCase);
    readonly Asset[] assets;
    readonly Game? game;
    readonly Game? xiangqi;
    internal string RadioIndexSha256 { get; }
    internal long RadioIndexSize { get; }
    /// <summary>
    /// Single throws unless an asset has id "radio"; the constructor does not require one.
    /// </summary>
    internal string RadioHash => assets.Single(a => a.Id == "radio").Sha256;
    /// <summary>
    /// Every manifest field is checked here, so later methods can build paths from names and hashes
    /// without rechecking; any bad value throws IOException. The default handler turns off
    /// redirects, cookies, default credentials and automatic decompression, so Download counts the
    /// raw body bytes.
    /// </summary>
    internal OptionalComponentStore(string root, string manifest, Func<HttpMessageHandler>? handler = null)
    {
        this.root = Path.GetFullPath(root); Plain(this.root);
        this.handler = handler ?? (() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, AutomaticDecompression = DecompressionMethods.None });
        using var json = JsonDocument.Parse(manifest);
        var m = json.RootElement; if (m.GetProperty("schema").GetInt32() != 1) throw new IOException("组件清单版本无效。");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        assets = m.GetProperty("files").Deserialize<Asset[]>(options)!;
        // At most 32 files, and ids must be distinct, since EnsureFileAsync looks them up with
        // Single.
        if (assets.Length > 32 || assets.Select(a => a.Id).Distinct().Count() != assets.Length) throw new IOException("组件清单无效。");
        foreach (var a in assets) { ValidateName(a.Id); ValidateName(a.Name); ValidateHash(a.Sha256); ValidatePackedDownload(a.Download, a.DownloadSize, a.DownloadSha256, ".gz"); if (a.Size < 1 || a.Size > 128_000_000) throw new IOException("组件大小无效。"); }
        RadioIndexSha256 = m.GetProperty("radioIndexSha256").GetString()!; ValidateHash(RadioIndexSha256); RadioIndexSize = m.GetProperty("radioIndexSize").GetInt64(); if (RadioIndexSize is < 1 or > 8_000_000) throw new IOException("广播索引无效。");
        game = ReadArchive(m, "game", "HaozhuiDoudizhu.exe", options);
        xiangqi = ReadArchive(m, "xiangqi", "pikafish.exe", options);
    }
    /// <summary>
    /// Returns null when the key is absent, so only the matching Ensure method fails, not
    /// construction.
    /// </summary>
    static Game? ReadArchive(JsonElement m, string key, string executable, JsonSerializerOptions options)
    {
        if (!m.TryGetProperty(key, out var e)) return null;
        var g = e.Deserialize<Game>(options)!; ValidatePackedDownload(g.Download, g.DownloadSize, g.DownloadSha256, ".zip");
        // Between 1 and 512 files totalling at most 256,000,000 bytes, with names distinct
        // ignoring case so no two entries land on one file of a case-insensitive disk.
        if (g.Files.Length is < 1 or > 512 || g.Files.Sum(f => f.Size) > 256_000_000 || g.Files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != g.Files.Length) throw new IOException("游戏组件清单无效。");
        foreach (var f in g.Files) { ValidateRelativePath(f.Name); ValidateHash(f.Sha256); if (f.Size < 0 || f.Size > 128_000_000) throw new IOException("游戏组件大小无效。"); }
        // The executable must be listed under exactly this name, because EnsureArchiveAsync
        // returns its path.
        if (!g.Files.Any(f => f.Name == executable)) throw new IOException("游戏组件不完整。");
        return g;
    }
    /// <summary>
    /// A name is one path segment of letters, digits, underscore, hyphen and dots, not starting
    /// with a dot and without "..", so combining it with a folder stays inside that folder.
    /// </summary>
    static void ValidateName(string value) { if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, @"^[A-Za-z0-9_-][A-Za-z0-9_.-]*$") || value.Contains("..", StringComparison.Ordinal)) throw new IOException("组件名称无效。"); }
    static void ValidateRelativePath(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Contains('\\') || value.Contains(':')) throw new IOException("组件路径无效。");
        // Each slash-separated segment must start with a letter, digit or underscore, not end in a
        // space or dot, and not be a reserved Windows device name such as "nul" or "COM1.txt";
        // empty segments from "a//b" or a leading slash fail the first pattern.
        foreach (var segment in value.Split('/')) if (!Regex.IsMatch(segment, @"^[A-Za-z0-9_][A-Za-z0-9_ .-]*$") || segment.EndsWith(' ') || segment.EndsWith('.') || Regex.IsMatch(segment, @"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|$)", RegexOptions.IgnoreCase)) throw new IOException("组件路径无效。");
    }
    /// <summary>
    /// Only 64 lowercase hex digits pass, the same form Valid builds from the computed digest.
    /// </summary>
    static void ValidateHash(string value) { if (value is null || !Regex.IsMatch(value, "^[a-f0-9]{64}$")) throw new IOException("组件摘要无效。"); }
    static void ValidatePackedDownload(string name, long size, string hash, string extension)
    {
        // Binds the packed name to its digest: for hash h and ".gz" the name must start with
        // "component-" and end with "-h.gz", and the size must lie in 1..128,000,000.
        ValidateName(name); ValidateHash(hash); if (!name.StartsWith("component-", StringComparison.Ordinal) || !name.EndsWith("-" + hash + extension, StringComparison.Ordinal) || size is < 1 or > 128_000_000) throw new IOException("组件下载信息无效。");
    }
    /// <summary>
    /// Walks from the full path up through each parent to the root and throws if any existing
    /// element is a reparse point such as a symbolic link or junction; missing elements are
    /// skipped, so it can run before a file is created.
    /// </summary>
    internal static void Plain(string path)
    {
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("组件路径包含链接。"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// Turns either a cancelled token or a true answer from the polling callback into
    /// OperationCanceledException.
    /// </summary>
    static void Check(CancellationToken token, Func<bool>? cancelled)
    {
        token.ThrowIfCancellationRequested();
        if (cancelled?.Invoke() == true) throw new OperationCanceledException();
    }
    /// <summary>
    /// A wrong length returns false without reading the file, and a cache hit with the same length,
    /// write time and hash skips hashing.
    /// </summary>
    internal bool Valid(string path, long size, string sha, CancellationToken token = default, Func<bool>? cancelled = null)
    {
        Check(token, cancelled); Plain(path);
        var file = new FileInfo(path); if (!file.Exists || file.Length != size) return false;
        var identity = (file.Length, file.LastWriteTimeUtc, sha);
        lock (verified) if (verified.TryGetValue(path, out var cached) && cached == identity) return true;
        using var stream = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        int count;
        while ((count = stream.Read(buffer)) > 0) { Check(token, cancelled); hash.AppendData(buffer, 0, count); }
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha) return false;
        // If length or write time changed while hashing, the digest may not describe the current
        // content, so false is returned and nothing is cached.
        file.Refresh(); if (!file.Exists || file.Length != size || file.LastWriteTimeUtc != identity.LastWriteTimeUtc || sha != identity.sha) return false;
        lock (verified) verified[path] = identity;
        return true;
    }
    internal async Task<string> EnsureFileAsync(string id, CancellationToken token = default, Func<bool>? cancelled = null, string? legacy = null)
    {
        // Throws for an unknown id. Files sit in a folder named by the unpacked digest,
        // root/sha256/name, so a manifest with a new hash uses a new folder.
        var a = assets.Single(x => x.Id == id); var dir = Path.Combine(root, a.Sha256); var path = Path.Combine(dir, a.Name);
        // A valid file at a caller-supplied older path is returned as is, without locking or
        // copying.
        if (legacy != null && Valid(legacy, a.Size, a.Sha256, token, cancelled)) return legacy;
        await Locked(dir, token, cancelled, async () => {
            if (Valid(path, a.Size, a.Sha256, token, cancelled)) return;
            var part = path + ".part"; Plain(part);
            try
            {
                // Inside the lock the older copy is rechecked and copied instead of downloading
                // when still valid.
                if (legacy != null && Valid(legacy, a.Size, a.Sha256, token, cancelled)) File.Copy(legacy, part, true);
                else
                {
                    // Needs room for unpacked file, packed download and a 16,000,000 byte margin,
                    // e.g. 50,000,000 + 20,000,000 + 16,000,000 = 86,000,000 bytes.
                    EnsureFreeSpace(dir, a.Size + a.DownloadSize + 16_000_000L);
                    var archive = await Download(a.Download, a.DownloadSize, a.DownloadSha256, dir, token, cancelled);
                    using var gz = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                    await Copy(gz, part, a.Size, token, cancelled);
                }
                Check(token, cancelled);
                if (!Valid(part, a.Size, a.Sha256, token, cancelled)) throw new IOException("组件校验失败，请重试。");
                // Only a verified part reaches the final name; the finally below deletes the part
                // after any failure or cancellation.
                Plain(path); File.Move(part, path, true);
            }
            finally { Plain(part); if (File.Exists(part)) File.Delete(part); }
        });
        return path;
    }
    internal Task<string> EnsureGameAsync(CancellationToken token, IProgress<int>? progress = null) => EnsureArchiveAsync(game, "HaozhuiDoudizhu.exe", token, progress);
    internal Task<string> EnsureXiangqiAsync(CancellationToken token, IProgress<int>? progress = null) => EnsureArchiveAsync(xiangqi, "pikafish.exe", token, progress);
    /// <summary>
    /// Already-valid files are kept, so an interrupted unpack redoes only missing or wrong files.
    /// </summary>
    async Task<string> EnsureArchiveAsync(Game? archive, string entry, CancellationToken token, IProgress<int>? progress)
    {
        var g = archive ?? throw new IOException("游戏组件清单缺失。"); var dir = Path.Combine(root, g.DownloadSha256); var executable = Path.Combine(dir, entry);
        await Locked(dir, token, null, async () =>
        {
            // When every listed file exists with matching size and digest nothing is downloaded.
            if (g.Files.All(f => Valid(Path.Combine(dir, f.Name), f.Size, f.Sha256, token))) return;
            EnsureFreeSpace(dir, g.Files.Sum(f => f.Size) + g.DownloadSize + 16_000_000L);
            var archive = await Download(g.Download, g.DownloadSize, g.DownloadSha256, dir, token, null, progress);
            using var zip = ZipFile.OpenRead(archive);
            var expected = g.Files.ToDictionary(f => f.Name, StringComparer.Ordinal);
            // Entry count must equal the list and names must be distinct ignoring case; with the
            // lookup below this pairs entries and list one to one.
            if (zip.Entries.Count != expected.Count || zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != expected.Count) throw new IOException("游戏组件内容不完整。");
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested(); ValidateRelativePath(entry.FullName);
                // Each entry must pass the manifest path rules, be listed under exactly its name,
                // have the listed length, and not be a symbolic link, which 0xA000 in the Unix
                // file-type bits of the upper 16 ExternalAttributes bits marks.
                if (!expected.TryGetValue(entry.FullName, out var f) || entry.Length != f.Size || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("游戏组件文件无效。");
                // Plain runs before and after creating parent folders, since creation can add path
                // elements to check.
                var path = Path.Combine(dir, f.Name); Plain(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); Plain(path);
                if (Valid(path, f.Size, f.Sha256, token)) continue;
                var part = path + ".part"; Plain(part);
                try { using var input = entry.Open(); await Copy(input, part, f.Size, token, null); if (!Valid(part, f.Size, f.Sha256, token)) throw new IOException("游戏组件校验失败。"); token.ThrowIfCancellationRequested(); File.Move(part, path, true); }
                finally { Plain(part); if (File.Exists(part)) File.Delete(part); }
            }
        });
        // Download reports at most 99, so 100 is sent only here, once every file is in place.
        token.ThrowIfCancellationRequested(); progress?.Report(100);
        return executable;
    }
    /// <summary>
    /// The semaphore orders callers in this process and the ".lock" file opened with FileShare.None
    /// orders other processes; semaphore waits poll every 100 ms so the cancelled callback is
    /// honoured while blocked.
    /// </summary>
    async Task Locked(string dir, CancellationToken token, Func<bool>? cancelled, Func<Task> action)
    {
        var gate = Gates.GetOrAdd(dir, _ => new SemaphoreSlim(1, 1));
        while (!await gate.WaitAsync(100, token).ConfigureAwait(false)) Check(token, cancelled);
        try
        {
            Check(token, cancelled); Plain(dir); Directory.CreateDirectory(dir); Plain(dir);
            var @lock = Path.Combine(dir, ".lock"); Plain(@lock);
            FileStream? lease = null;
            // Low HResult words 32 and 33 are the Windows sharing and lock violations seen while
            // another process holds the lock file; those retry after 100 ms, other errors
            // propagate.
            while (lease is null) { Check(token, cancelled); try { lease = new FileStream(@lock, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None); } catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33) { await Task.Delay(100, token).ConfigureAwait(false); } }
            // The lock file stays open, and thus held, until the action finishes.
            using var stream = lease;
            await action().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    static void EnsureFreeSpace(string dir, long bytes) { if (new DriveInfo(Path.GetPathRoot(dir)!).AvailableFreeSpace < bytes) throw new IOException("存储空间不足，请释放空间后重试。"); }
    /// <summary>
    /// Writes exactly size bytes, failing as soon as more arrive or at the end if fewer did, then
    /// flushes to disk.
    /// </summary>
    static async Task Copy(Stream input, string path, long size, CancellationToken token, Func<bool>? cancelled)
    {
        Plain(path); using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true); var buffer = new byte[65536]; long total = 0; int count;
        while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0) { Check(token, cancelled); total += count; if (total > size) throw new IOException("组件解压长度错误。"); await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false); }
        if (total != size) throw new IOException("组件下载不完整。"); output.Flush(true);
    }
    /// <summary>
    /// Fetches into "sha.download.part" in the folder, resuming a partial file, and returns the
    /// path only once length and digest match.
    /// </summary>
    async Task<string> Download(string name, long size, string sha, string dir, CancellationToken token, Func<bool>? cancelled, IProgress<int>? progress = null)
    {
        var cancelledByUser = cancelled;
        var final = Path.Combine(dir, sha + ".download.part"); Plain(final);
        if (Valid(final, size, sha, token, cancelled)) return final;
        var oldLength = File.Exists(final) ? new FileInfo(final).Length : 0; var position = oldLength;
        // A partial file at or past the full size cannot be resumed, so it is deleted and fetched
        // from the start.
        if (position >= size) { File.Delete(final); position = 0; }
        // The transfer gets at most ten minutes beyond the caller's token; the timer polls the
        // callback every 100 ms and cancels this source to interrupt a blocked read, ignoring
        // callbacks that arrive after disposal.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromMinutes(10));
        using var timer = new System.Threading.Timer(_ => { try { if (cancelledByUser?.Invoke() == true) deadline.Cancel(); } catch (ObjectDisposedException) { } }, null, 0, 100);
        using var client = new HttpClient(handler()) { Timeout = TimeSpan.FromMinutes(10) };
        using var request = new HttpRequestMessage(HttpMethod.Get, BusinessEndpoint.Route("RENLABEX_COMPONENTS_URL", BaseUrl + name));
        // Identity encoding keeps the body byte for byte the stored file, so lengths and ranges
        // refer to the packed file.
        request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
        // With 400 of 1,000 bytes on disk this asks for bytes 400 onward.
        if (position > 0) request.Headers.Range = new(position, null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // A 200 carries the whole file, so writing restarts at zero. A 206 passes only when
        // resuming and the range is exactly position to size-1 of size, e.g. "bytes 400-999/1000";
        // anything else throws.
        if (response.StatusCode == HttpStatusCode.OK) position = 0; else if (response.StatusCode != HttpStatusCode.PartialContent || position == 0 || response.Content.Headers.ContentRange is not { From: var from } || from != position || response.Content.Headers.ContentRange.To != size - 1 || response.Content.Headers.ContentRange.Length != size) throw new IOException("组件下载暂不可用，请稍后重试。");
        // The body must hold exactly the remaining bytes: 600 in that example, 1,000 after a 200.
        if (response.Content.Headers.ContentLength != size - position) throw new IOException("组件下载长度不匹配。");
        using Stream network = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var output = new FileStream(final, position == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 65536, true);
        // Percent counts resumed bytes too and is capped at 99: 500,000 of 1,000,000 reports 50,
        // sent only when the value changes.
        var buffer = new byte[65536]; var total = position; var reported = (int)Math.Min(99, total * 100 / size);
        progress?.Report(reported);
        while (await network.ReadAsync(buffer, deadline.Token).ConfigureAwait(false) is > 0 and var count)
        {
            Check(token, cancelled); total += count; if (total > size) throw new IOException("组件下载过大。");
            await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token).ConfigureAwait(false);
            var next = (int)Math.Min(99, total * 100 / size);
            if (next != reported)
            {
                reported = next;
                progress?.Report(next);
            }
        }
        // The part is closed before its digest is read back, since it was opened without sharing.
        output.Flush(true); output.Dispose(); if (total != size) throw new IOException("组件下载中断，可重试继续下载。");
        Check(token, cancelled);
        // A full download with the wrong digest is deleted so the next attempt does not resume
        // corrupt data.
        if (!Valid(final, size, sha, token, cancelled)) { File.Delete(final); throw new IOException("组件校验失败，请重试。"); }
        return final;
    }
}
