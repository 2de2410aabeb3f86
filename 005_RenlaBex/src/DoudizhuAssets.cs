/*
 * Keeps one downloadable audio bundle on disk under the local application data folder, described
 * by a manifest embedded in the assembly. Current reads that manifest, and the constructor
 * validates it and fixes the target path. Ready checks whether the file on disk has the expected
 * size and SHA-256. When it does not, EnsureAsync downloads the file, resuming an existing .part
 * file with an HTTP range request, and ReceiveAsync streams the bytes into the .part file, hashes
 * them and moves the finished file into place. A static cache of verified file states lets Ready
 * skip rehashing an unchanged file, a static semaphore lets only one EnsureAsync run at a time,
 * and Plain runs before most file operations to refuse paths through reparse points.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed class DoudizhuAssets
{
    /// <summary>
    /// Default download prefix; EnsureAsync appends FileName and passes the result to
    /// BusinessEndpoint.Route together with a setting name.
    /// </summary>
    internal const string BaseUrl = "https://downloads.example/pririria_update/";
    /// <summary>
    /// All values come from the manifest; FilePath is FileName inside the doudizhu-audio folder
    /// under the given root.
    /// </summary>
    internal readonly string FileName, Sha256, FilePath;
    internal readonly long Size;
    private readonly string directory;

    /// <summary>
    /// Builds an instance from the embedded manifest resource, rooted at the RenlaBex folder under
    /// LocalApplicationData.
    /// </summary>
    internal static DoudizhuAssets Current()
    {
        using var stream = typeof(DoudizhuAssets).Assembly.GetManifestResourceStream("RenlaBex.DoudizhuAudio.json")!;
        using var reader = new StreamReader(stream);
        return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenlaBex"), reader.ReadToEnd());
    }

    internal DoudizhuAssets(string root, string manifest)
    {
        using var document = JsonDocument.Parse(manifest);
        var element = document.RootElement;
        Sha256 = element.GetProperty("sha256").GetString()!;
        Size = element.GetProperty("size").GetInt64();
        FileName = element.GetProperty("file").GetString()!;
        // Rejects the manifest unless it is schema 1 for windows with exactly 164 clips, the hash
        // is 64 lowercase hex digits, the file name embeds that hash, and the size is from 1 byte
        // to 512 MiB (512 × 1,048,576 = 536,870,912 bytes). A missing key makes GetProperty throw
        // before this check runs.
        if (element.GetProperty("schema").GetInt32() != 1 || element.GetProperty("platform").GetString() != "windows" || element.GetProperty("clips").GetInt32() != 164 || !Regex.IsMatch(Sha256, "^[0-9a-f]{64}$") || FileName != "doudizhu-audio-windows-" + Sha256 + ".bundle" || Size <= 0 || Size > 512L * 1048576)
        {
            throw new IOException("Invalid audio manifest");
        }

        // GetFullPath makes a relative root absolute, so Plain's walk reaches every real parent.
        directory = Path.Combine(Path.GetFullPath(root), "doudizhu-audio");
        FilePath = Path.Combine(directory, FileName);
        Plain(FilePath);
    }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// root, and throws if any existing component is a reparse point such as a symbolic link or
    /// junction. Components that do not exist yet are skipped, so it can run before a file or
    /// folder is created. Example: for C:\a\b.bundle it checks C:\a\b.bundle, then C:\a, then C:\.
    /// </summary>
    internal static void Plain(string path)
    {
        for (string? current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Linked audio path");
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Static, so only one download runs at a time across all instances.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Maps each file path, compared case-insensitively, to the length, UTC timestamps and hash
    /// last confirmed for it. Access is guarded by locking the dictionary itself, and the
    /// dictionary is cleared whole once it holds 8 entries.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime Modified, DateTime Created, string Hash)> Verified = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only when the file exists with the manifest size and its SHA-256 matches. A
    /// cache entry with identical length, timestamps and hash skips reading the file.
    /// </summary>
    internal bool Ready(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        Plain(FilePath);
        if (!File.Exists(FilePath) || new FileInfo(FilePath).Length != Size)
        {
            return false;
        }
        var before = new FileInfo(FilePath);
        // Metadata captured before hashing lets the check after the read detect a file that
        // changed while it was being hashed.
        var state = (before.Length, before.LastWriteTimeUtc, before.CreationTimeUtc, Sha256);
        lock (Verified)
        {
            if (Verified.TryGetValue(FilePath, out var value) && value == state)
            {
                return true;
            }
        }

        using var input = File.OpenRead(FilePath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        int read;
        // Cancellation is checked after each 64 KiB block, so a large file can be abandoned
        // partway through hashing.
        while ((read = input.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            hash.AppendData(buffer, 0, read);
        }
        token.ThrowIfCancellationRequested();
        Plain(FilePath);
        // Refresh rereads the metadata; any difference from state, or a missing file, returns
        // false and leaves the cache untouched.
        before.Refresh();
        if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != Sha256 ||
            !before.Exists ||
            before.Length != state.Length ||
            before.LastWriteTimeUtc != state.LastWriteTimeUtc ||
            before.CreationTimeUtc != state.CreationTimeUtc ||
            state.Sha256 != Sha256)
        {
            return false;
        }
        lock (Verified)
        {
            // Clearing everything at 8 entries keeps the cache bounded; a path dropped here is
            // simply rehashed on its next Ready call.
            if (Verified.Count >= 8)
            {
                Verified.Clear();
            }
            Verified[FilePath] = state;
        }
        return true;
    }

    /// <summary>
    /// Under Gate, returns at once when Ready succeeds. Otherwise it prepares the folder, checks
    /// free space, and either copies from the supplied source or downloads over HTTP. The linked
    /// token also cancels after 10 minutes.
    /// </summary>
    internal async Task EnsureAsync(IProgress<int> progress, CancellationToken token, Func<Task<Stream>>? source = null)
    {
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            if (Ready(token))
            {
                return;
            }
            // Plain runs both before and after CreateDirectory, so the new folder is checked as
            // well as its parents.
            Plain(directory);
            Directory.CreateDirectory(directory);
            Plain(directory);
            var drive = new DriveInfo(Path.GetPathRoot(directory)!);
            // Requires the bundle size plus 16,000,000 bytes free; for example, a 100,000,000-byte
            // bundle needs 116,000,000 bytes. The full size is required even when resuming.
            if (drive.AvailableFreeSpace < Size + 16000000L)
            {
                throw new IOException("空间不足，请释放空间后重试。");
            }

            progress.Report(0);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            // With automatic redirects off, a redirect reaches ResponseOffset as a non-200/206
            // status and fails there. With decompression off, the body's byte count is the raw
            // length checked against Size.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false,
                AutomaticDecompression = DecompressionMethods.None,
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
            // A supplied source is written from offset 0 with retainPartial false, so any failure
            // deletes the .part file.
            if (source is not null)
            {
                using var input = await source().ConfigureAwait(false);
                await ReceiveAsync(input, progress, timeout.Token).ConfigureAwait(false);
                return;
            }

            var offset = ResumeOffset();
            using var request = new HttpRequestMessage(HttpMethod.Get, BusinessEndpoint.Route("RENLABEX_DOWNLOADS_URL", BaseUrl + FileName));
            // Asking for identity encoding keeps the body uncompressed, so Content-Length can be
            // compared with the manifest size.
            request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
            if (offset > 0)
            {
                // Open-ended range starting at the current .part length.
                request.Headers.Range = new(offset, null);
            }
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // Turns the status and headers into the offset to write from, or throws if they fit
            // neither a full nor a resumed transfer.
            offset = ResponseOffset((int)response.StatusCode, response.Content.Headers.ContentLength ?? -1L, response.Content.Headers.ContentRange?.ToString(), offset, Size);
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            // retainPartial true keeps the .part file after a short transfer, so a later call can
            // resume it.
            await ReceiveAsync(stream, progress, timeout.Token, offset, true).ConfigureAwait(false);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns the length of an existing .part file, or 0 when there is none. A .part file at least
    /// as large as Size is deleted and the download restarts from 0. A directory occupying the
    /// .part name throws.
    /// </summary>
    internal long ResumeOffset()
    {
        var partial = FilePath + ".part";
        Plain(partial);
        if (Directory.Exists(partial))
        {
            throw new IOException("Invalid audio partial path");
        }
        if (!File.Exists(partial))
        {
            return 0;
        }
        var length = new FileInfo(partial).Length;
        if (length >= Size)
        {
            File.Delete(partial);
            return 0;
        }
        return length;
    }

    /// <summary>
    /// Accepts a 200 whose Content-Length equals total and returns 0, or, when offset &gt; 0, a 206
    /// with length total − offset and Content-Range exactly "bytes offset-(total−1)/total",
    /// returning offset; anything else throws. Example: total 1000 and offset 400 need length 600
    /// and range "bytes 400-999/1000". A full 200 is accepted even after a range request, and the
    /// caller then rewrites the .part file from the start.
    /// </summary>
    internal static long ResponseOffset(int code, long length, string? range, long offset, long total)
    {
        var fresh = code == 200 && length == total;
        var resume = offset > 0 && code == 206 && length == total - offset && range == $"bytes {offset}-{total - 1}/{total}";
        if (!fresh && !resume)
        {
            throw new IOException("资源下载响应不完整，请重试。");
        }
        return fresh ? 0 : offset;
    }

    /// <summary>
    /// Writes input to FilePath.part from offset, hashing any existing prefix first so the final
    /// SHA-256 covers the whole file. It then replaces FilePath and records the result in Verified.
    /// discard controls whether finally deletes the .part file: without retainPartial it always
    /// does, and with it only on overlength or a hash mismatch.
    /// </summary>
    internal async Task ReceiveAsync(Stream input, IProgress<int> progress, CancellationToken token, long offset = 0, bool retainPartial = false)
    {
        var part = FilePath + ".part";
        Plain(part);
        Plain(FilePath);
        var discard = !retainPartial;
        try
        {
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[65536];
                long count = offset;
                var last = -1;
                int read;
                if (offset > 0)
                {
                    // The .part length must still equal the offset the range request was built
                    // from, or the received bytes would not continue the file.
                    if (!File.Exists(part) || new FileInfo(part).Length != offset)
                    {
                        throw new IOException("资源续传位置已变化。");
                    }
                    using var prefix = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
                    while ((read = await prefix.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                    }
                }
                // Appends when resuming and truncates otherwise; FileShare.None keeps other
                // writers out while this one writes.
                using var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
                while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    count += read;
                    // Stops once the running total passes Size, before the excess bytes are
                    // written.
                    if (count > Size)
                    {
                        discard = true;
                        throw new IOException("资源长度错误。");
                    }
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    // Percentage of the whole file, including the resumed prefix, reported only
                    // when it changes. Example: Size 1000 and count 455 give 45. Size is at most
                    // 512 MiB, so count × 100 fits in a long.
                    var value = (int)(count * 100 / Size);
                    if (value != last)
                    {
                        last = value;
                        progress.Report(value);
                    }
                }
                // Flush(true) pushes the data to disk before the move.
                output.Flush(true);
                // A short stream throws without setting discard, so with retainPartial the .part
                // file stays for resuming.
                if (count != Size)
                {
                    throw new IOException("资源下载未完成，请重试续传。");
                }
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != Sha256)
                {
                    discard = true;
                    throw new IOException("资源校验失败，请重试。");
                }
            }
            token.ThrowIfCancellationRequested();
            Plain(part);
            Plain(FilePath);
            // Overwrites any existing FilePath.
            File.Move(part, FilePath, true);
            var final = new FileInfo(FilePath);
            lock (Verified)
            {
                if (Verified.Count >= 8)
                {
                    Verified.Clear();
                }
                // Recording the new file lets the next Ready skip rehashing it.
                Verified[FilePath] = (final.Length, final.LastWriteTimeUtc, final.CreationTimeUtc, Sha256);
            }
        }
        finally
        {
            Plain(part);
            if (discard && File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }
}
