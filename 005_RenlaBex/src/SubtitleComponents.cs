using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;

namespace RenlaBex;

internal sealed class SubtitleComponents
{
    internal const string MissingMessage = "请先在设置中点击“下载字幕所需模型”，下载完成后即可识别字幕。";

    private readonly string _legacy;
    private readonly string _base;
    private static readonly object NativeLock = new();
    private static string? _loadedDirectory;
    private static nint _runtimeHandle;
    private static nint _providerHandle;

    internal sealed record Asset(string Name, long Size, string Sha256, string Download, long DownloadSize, string DownloadSha256);
    internal sealed record Progress(long Done, long Total, string State);

    private static readonly Lazy<SubtitleComponents> Default = new(() =>
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new IOException("当前程序架构暂不支持字幕识别。");
        using var stream = typeof(SubtitleComponents).Assembly.GetManifestResourceStream("RenlaBex.SubtitleComponents.json")!;
        using var reader = new StreamReader(stream);
        return new SubtitleComponents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaBex"),
            Path.Combine(AppContext.BaseDirectory, "SubtitleModels"), reader.ReadToEnd());
    });

    internal IReadOnlyList<Asset> Assets { get; }
    internal string DirectoryPath { get; }

    internal static SubtitleComponents Current => Default.Value;
    private readonly SemaphoreSlim _downloadLock = new(1, 1);

    internal SubtitleComponents(string privateRoot, string legacy, string manifest)
    {
        RequirePlainPath(privateRoot);
        using var json = JsonDocument.Parse(manifest);
        var root = json.RootElement;
        var version = root.GetProperty("version").GetString()!;
        _base = root.GetProperty("baseUrl").GetString()!;
        if (root.GetProperty("schema").GetInt32() != 1 || !Regex.IsMatch(version, "^ocr-[a-zA-Z0-9-]+$") ||
            _base != "https://updates.example/haozhui_update/") throw new IOException("Invalid pinned OCR manifest");
        DirectoryPath = Path.Combine(Path.GetFullPath(privateRoot), version + "-windows-x64");
        _legacy = Path.GetFullPath(legacy);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        Assets = root.GetProperty("files").EnumerateArray()
            .Where(f => f.GetProperty("platform").GetString() is "all" or "windows-x64")
            .Select(f => JsonSerializer.Deserialize<Asset>(f, options)!).ToArray();
        var required = new HashSet<string> { "det.onnx", "rec.onnx", "characters.txt", "onnxruntime.dll", "onnxruntime_providers_shared.dll" };
        // The manifest must list exactly these five files for this platform; a duplicate name
        // makes the count pass but the set check fail, so duplicates are rejected too.
        if (Assets.Count != 5 || !required.SetEquals(Assets.Select(a => a.Name))) throw new IOException("Incomplete OCR manifest");
        foreach (var asset in Assets)
        {
            // Download names are appended to the pinned base URL, so they are limited to one plain
            // "ocr-...gz" segment with no ".." and no path separators.
            if (!Regex.IsMatch(asset.Download, "^ocr-[A-Za-z0-9_.-]+\\.gz$") || asset.Download.Contains("..") ||
                !Regex.IsMatch(asset.Sha256, "^[a-f0-9]{64}$") || !Regex.IsMatch(asset.DownloadSha256, "^[a-f0-9]{64}$") ||
                asset.Size is < 1 or > 64_000_000 || asset.DownloadSize is < 1 or > 64_000_000)
                throw new IOException("Invalid OCR asset");
        }
    }

    internal bool Ready() => Ready(CancellationToken.None);
    internal bool Ready(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Assets.All(asset => Valid(Path.Combine(DirectoryPath, asset.Name), asset, token));
    }

    internal string PrepareForOcr() => PrepareForOcr(CancellationToken.None);
    internal string PrepareForOcr(CancellationToken token)
    {
        if (!Ready(token)) throw new IOException(MissingMessage);
        lock (NativeLock)
        {
            token.ThrowIfCancellationRequested();
            // Native libraries load once per process; a later call for a different version folder
            // cannot switch runtimes and asks for a restart.
            if (_loadedDirectory is not null)
            {
                if (_loadedDirectory != DirectoryPath) throw new IOException("字幕组件已更新，请重启好追后使用。");
                return DirectoryPath;
            }
#if NET5_0_OR_GREATER
            nint providerHandle = nint.Zero, runtimeHandle = nint.Zero;
            bool committed = false;
            try
            {
                // The shared provider DLL is loaded before the runtime so the runtime finds it
                // already in the process instead of searching elsewhere.
                providerHandle = NativeLibrary.Load(Path.Combine(DirectoryPath, "onnxruntime_providers_shared.dll"));
                token.ThrowIfCancellationRequested();
                runtimeHandle = NativeLibrary.Load(Path.Combine(DirectoryPath, "onnxruntime.dll"));
                token.ThrowIfCancellationRequested();
                var resolvedRuntime = runtimeHandle;
                // The resolver sends the ONNX Runtime assembly's imports to the handle loaded from
                // the checked folder; other names return zero and fall back to default probing.
                NativeLibrary.SetDllImportResolver(typeof(InferenceSession).Assembly,
                    (name, assembly, path) => name is "onnxruntime" or "onnxruntime.dll" ? resolvedRuntime : nint.Zero);
                // Handles are published only after everything succeeded; on any failure or
                // cancellation the finally block frees them, runtime first.
                committed = true;
                _providerHandle = providerHandle;
                _runtimeHandle = runtimeHandle;
                _loadedDirectory = DirectoryPath;
            }
            finally
            {
                if (!committed)
                {
                    try { if (runtimeHandle != nint.Zero) NativeLibrary.Free(runtimeHandle); }
                    finally { if (providerHandle != nint.Zero) NativeLibrary.Free(providerHandle); }
                }
            }
#else
            // net48 has no NativeLibrary: Mono resolves the runtime's "onnxruntime" imports to the
            // libonnxruntime.so the build places beside the exe, so the checked folder is only recorded.
            _loadedDirectory = DirectoryPath;
#endif
        }
        return DirectoryPath;
    }

    internal async Task DownloadAsync(IProgress<Progress> progress, CancellationToken token)
    {
        // A zero wait makes a second concurrent download fail at once instead of queueing behind
        // the first.
        if (!await _downloadLock.WaitAsync(0, token).ConfigureAwait(false))
            throw new IOException("字幕组件正在下载，请等待当前下载完成。");
        try
        {
            // The path is checked again after creation so a reparse point created in between is
            // caught before any file is written.
            RequirePlainPath(DirectoryPath);
            Directory.CreateDirectory(DirectoryPath);
            RequirePlainPath(DirectoryPath);
            foreach (var asset in Assets)
            {
                token.ThrowIfCancellationRequested();
                ReuseLegacy(asset, token);
            }
            var pending = Assets.Where(a => !Valid(Path.Combine(DirectoryPath, a.Name), a, token)).ToArray();
            // Once the native runtime is loaded from this folder, its DLLs cannot be replaced in
            // this process, so any missing file means a restart is needed first.
            if (pending.Length != 0 && _loadedDirectory is not null) throw new IOException("请重启好追后重新下载字幕组件。");
            long total = pending.Sum(a => a.DownloadSize), done = 0;
            // Free space must cover all compressed downloads plus 64,000,000 bytes of headroom for
            // the decompressed copy, e.g. two 30 MB files need 124 MB free.
            if (pending.Length != 0 && new DriveInfo(Path.GetPathRoot(DirectoryPath)!).AvailableFreeSpace < total + 64_000_000)
                throw new IOException("存储空间不足，请至少预留100 MB后重试。");
            // Redirects, cookies and transparent decompression are off so the bytes received are
            // exactly the pinned file at the pinned URL, matching DownloadSize and DownloadSha256.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            progress.Report(new(done, total, "正在下载"));
            foreach (var asset in pending)
            {
                token.ThrowIfCancellationRequested();
                // Each file gets its own five-minute deadline linked to the caller's token, so one
                // stalled file cannot use the time of the others.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromMinutes(5));
                using var request = new HttpRequestMessage(HttpMethod.Get, BusinessEndpoint.Route("RENLABEX_UPDATES_URL", _base + asset.Download));
                request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                // Only a 200 with the exact expected Content-Length is accepted; a missing length
                // also fails because null never equals the size.
                if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength != asset.DownloadSize) throw new IOException("下载暂时不可用或文件长度不匹配，请稍后重试。");
                using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
                await ReceiveAsync(asset, input, done, total, progress, deadline.Token).ConfigureAwait(false);
                // done advances only after a file is installed, so progress never counts a file
                // that failed.
                done += asset.DownloadSize;
            }
            token.ThrowIfCancellationRequested();
            progress.Report(new(done, total, "正在校验"));
            if (!Ready(token)) throw new IOException("字幕组件校验失败，请重试下载。");
            progress.Report(new(done, total, "下载完成"));
        }
        finally { _downloadLock.Release(); }
    }

    internal async Task ReceiveAsync(Asset asset, Stream input, long completed, long total, IProgress<Progress> progress, CancellationToken token)
    {
        var packed = Path.Combine(DirectoryPath, asset.Name + ".download");
        var part = Path.Combine(DirectoryPath, asset.Name + ".part");
        RequirePlainPath(packed); RequirePlainPath(part);
        try
        {
            long received = 0, last = 0;
            using (var output = new FileStream(packed, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[65536]; int read;
                while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    // The running count stops a server that sends more than DownloadSize bytes
                    // before the whole body is written to disk.
                    received += read; if (received > asset.DownloadSize) throw new IOException("Oversized download");
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    // Progress is reported at most every 150 ms to avoid flooding the UI thread.
                    if (Environment.TickCount64 - last >= 150) { last = Environment.TickCount64; progress.Report(new(completed + received, total, "正在下载")); }
                }
                output.Flush(true);
                // The compressed file must match both length and hash before it is decompressed.
                if (received != asset.DownloadSize || Hex(digest.GetHashAndReset()) != asset.DownloadSha256) throw new IOException("字幕组件下载校验失败，请重试。");
            }
            token.ThrowIfCancellationRequested();
            using (var zip = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536]; long written = 0; int read;
                while ((read = await zip.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                {
                    // Decompression is capped at the final size so a small archive cannot expand
                    // without bound; the hash check below then confirms the exact content.
                    written += read; if (written > asset.Size) throw new IOException("Oversized component");
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                }
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            if (!Valid(part, asset, token)) throw new IOException("字幕组件校验失败，请重试。");
            token.ThrowIfCancellationRequested();
            Install(part, asset);
        }
        finally { DeleteTemporary(part); DeleteTemporary(packed); }
    }

    private void ReuseLegacy(Asset asset, CancellationToken token)
    {
        // An already valid installed file is left as it is; only a valid legacy copy replaces a
        // missing or wrong one.
        if (Valid(Path.Combine(DirectoryPath, asset.Name), asset, token)) return;
        var source = Path.Combine(_legacy, asset.Name);
        if (!Valid(source, asset, token)) return;
        var part = Path.Combine(DirectoryPath, asset.Name + ".part");
        RequirePlainPath(part);
        try
        {
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[65536]; int read;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    read = input.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read);
                }
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // The copy is checked again because the source may change between the first check and
            // the copy.
            if (!Valid(part, asset, token)) throw new IOException("Legacy model changed during reuse");
            token.ThrowIfCancellationRequested();
            Install(part, asset);
            // The legacy file is deleted only if it still matches; failure to delete is ignored
            // since the install already succeeded.
            try { if (Valid(source, asset, token)) { RequirePlainPath(source); File.Delete(source); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        finally { DeleteTemporary(part); }
    }

    private void Install(string part, Asset asset)
    {
        var final = Path.Combine(DirectoryPath, asset.Name);
        RequirePlainPath(final);
        // Overwriting move puts the file in place in one step, so readers see either the old file
        // or the full checked one.
        File.Move(part, final, true);
    }
    private static void DeleteTemporary(string file) { RequirePlainPath(file); if (File.Exists(file)) File.Delete(file); }

    internal static bool Valid(string path, Asset asset) => Valid(path, asset, CancellationToken.None);
    internal static bool Valid(string path, Asset asset, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequirePlainPath(path);
        // The size is compared first so a wrong-length file is rejected without hashing it.
        if (!File.Exists(path) || new FileInfo(path).Length != asset.Size) return false;
        using var input = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        while (true)
        {
            token.ThrowIfCancellationRequested();
            int read = input.Read(buffer, 0, buffer.Length);
            token.ThrowIfCancellationRequested();
            if (read == 0) break;
            hash.AppendData(buffer, 0, read);
        }
        token.ThrowIfCancellationRequested();
        return Hex(hash.GetHashAndReset()) == asset.Sha256;
    }
    /// <summary>
    /// Lowercase hex matches the manifest format, which only allows a-f0-9.
    /// </summary>
    internal static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    internal static void RequirePlainPath(string path)
    {
        // Each existing part of the path, from the full path up to the root, must not be a reparse
        // point; missing parts are skipped so paths yet to be created can be checked.
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { current = Path.GetDirectoryName(current); continue; }
            catch (DirectoryNotFoundException) { current = Path.GetDirectoryName(current); continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("字幕组件路径异常，请检查存储位置。");
            current = Path.GetDirectoryName(current);
        }
    }
}
