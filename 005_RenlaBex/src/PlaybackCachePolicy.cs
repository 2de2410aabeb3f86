/*
 * Builds mpv cache and demuxer arguments and keeps an on-disk media cache under a size cap, with a
 * self-check that runs both against a throwaway directory. PrepareMpvCacheArgs creates the cache
 * directory for non-live playback and may start a background trim, then returns BuildMpvCacheArgs
 * without waiting for it. Two shared static fields limit the trim to one run at a time and at most
 * one start per 60 seconds. The trim deletes the oldest top-level files only when it can open them
 * exclusively, so files another process holds stay put. PlaybackCacheSelfCheck.Run writes
 * timestamped files, calls the trim and builders, and throws on the first unmet expectation.
 */
using System.Globalization;

namespace RenlaBex;

/// <summary>生成 mpv 缓存参数，并把缓存目录的文件访问集中收口，便于无 GUI 自检而不误删下载产物。</summary>
public static class PlaybackCachePolicy
{
    /// <summary>
    /// 2048L * 1024 * 1024 = 2 GiB; the L keeps the product in long, since 2^31 would overflow int.
    /// </summary>
    private const long PersistentCacheMaxBytes = 2048L * 1024 * 1024;

    // 限制后台清理任务的频率；播放参数不等待清理完成，避免遍历阻塞启动路径。
    private static int cleanupRunning;
    /// <summary>
    /// TickCount64 in milliseconds at the end of the last cleanup, read with Interlocked so the
    /// 64-bit value is never torn.
    /// </summary>
    private static long lastCleanup;

    /// <summary>
    /// isReplay is ignored: only live streams skip the disk cache, so replays are cached like
    /// on-demand media.
    /// </summary>
    public static bool ShouldUsePersistentMediaCache(bool isLive, bool isReplay) => !isLive;

    public static IReadOnlyList<string> PrepareMpvCacheArgs(bool isLive, bool isReplay, bool audio = false)
    {
        string cacheDirectory = Utils.MediaCacheDir();
        if (ShouldUsePersistentMediaCache(isLive, isReplay))
        {
            Directory.CreateDirectory(cacheDirectory);
            // Two threads may both pass the 60 000 ms check, but only the one whose
            // CompareExchange sees 0 starts a task.
            if (Environment.TickCount64 - Interlocked.Read(ref lastCleanup) >= 60_000 &&
                Interlocked.CompareExchange(ref cleanupRunning, 1, 0) == 0)
            {
                _ = Task.Run(() =>
                {
                    try { CleanupPersistentMediaCache(cacheDirectory, PersistentCacheMaxBytes); }
                    finally
                    {
                        // Stamped in finally, so the 60 s gap counts from when cleanup ends, even
                        // after a failure.
                        Interlocked.Exchange(ref lastCleanup, Environment.TickCount64);
                        // Cleared after the timestamp, so the next caller that wins the flag also
                        // sees the new time.
                        Volatile.Write(ref cleanupRunning, 0);
                    }
                });
            }
        }
        return BuildMpvCacheArgs(isLive, isReplay, cacheDirectory, audio);
    }

    public static void CleanupPersistentMediaCache() =>
        CleanupPersistentMediaCache(Utils.MediaCacheDir(), PersistentCacheMaxBytes);

    /// <summary>
    /// Returns without action on a cap of zero or less, a blank or missing directory, or any
    /// reparse point on the path. Example: three 8-byte files with a 16-byte cap total 24, so the
    /// oldest is deleted and the loop stops at 16.
    /// </summary>
    internal static void CleanupPersistentMediaCache(string cacheDirectory, long maxBytes)
    {
        if (maxBytes <= 0 || string.IsNullOrWhiteSpace(cacheDirectory) ||
            !Directory.Exists(cacheDirectory) || HasReparsePoint(cacheDirectory)) return;
        try
        {
            // 只枚举当前根目录下、且绝不跟随链接的文件；获得排他打开成功后再借关闭句柄删除。
            var files = new DirectoryInfo(cacheDirectory).EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderBy(file => file.LastAccessTimeUtc).ThenBy(file => file.LastWriteTimeUtc)
                .ToArray();
            // Totals the sizes once up front; each deletion that succeeds then lowers this running
            // count.
            long remaining = files.Sum(file => Math.Max(0L, file.Length));
            foreach (var file in files)
            {
                if (remaining <= maxBytes) break;
                long length = Math.Max(0L, file.Length);
                try
                {
                    // FileShare.None fails while any other handle is open; when it succeeds,
                    // disposing the stream deletes the file via DeleteOnClose.
                    using (new FileStream(file.FullName, FileMode.Open, FileAccess.ReadWrite,
                        FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                    }
                    // mpv 仍占用时排他打开失败，文件不会被删除。
                    remaining -= length;
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Only isLive picks the tuning: live uses 300 s of read-ahead, 768MiB ahead and 16MiB back.
    /// Other media uses 14400 s, 16384MiB and 2048MiB. Initial pausing is enabled only for non-live
    /// video.
    /// </summary>
    public static IReadOnlyList<string> BuildMpvCacheArgs(bool isLive, bool isReplay, string cacheDir, bool audio = false)
    {
        bool fastStart = isLive;
        int readaheadSeconds = fastStart ? 300 : 14400;
        string demuxerBytes = fastStart ? "768MiB" : "16384MiB";
        // "0.###" with the invariant culture gives "3", "1.2" or "5" with a dot in every locale,
        // which the self-check matches exactly.
        double pauseWaitSeconds = fastStart ? 3.0 : (audio ? 1.2 : 5.0);
        var args = new List<string>
        {
            "--cache=yes",
            "--cache-secs=" + readaheadSeconds,
            "--demuxer-readahead-secs=" + readaheadSeconds,
            "--demuxer-max-bytes=" + demuxerBytes,
            "--demuxer-max-back-bytes=" + (fastStart ? "16MiB" : "2048MiB"),
            "--cache-pause=yes",
            "--cache-pause-initial=" + (((fastStart || audio) ? "no" : "yes")),
            "--cache-pause-wait=" + pauseWaitSeconds.ToString("0.###", CultureInfo.InvariantCulture),
        };
        if (PlaybackCachePolicy.ShouldUsePersistentMediaCache(isLive, isReplay))
        {
            // 只绑定 mpv 自己创建/写入的缓存目录；播放结束后由 mpv 删除缓存文件。
            args.Add("--cache-on-disk=yes");
            args.Add("--demuxer-cache-dir=" + cacheDir);
            args.Add("--demuxer-cache-unlink-files=whendone");
        }
        else
        {
            // 直播只保留有上限的循环向前/向后窗口，绝不把一条直播流追加成无界的磁盘文件。
            args.Add("--cache-on-disk=no");
        }
        return args;
    }

    /// <summary>
    /// Local playback gets only the file protocol whitelist, and live is ignored. Remote sources
    /// allow every extension, and live adds the start offset.
    /// </summary>
    public static string BuildMpvLavfOptions(bool local, bool live)
    {
        if (local) return "--demuxer-lavf-o=protocol_whitelist=file";
        // 直播稳定优先：从倒数第 3 个分片起播，保留安全余量。
        return "--demuxer-lavf-o=allowed_extensions=ALL,allowed_segment_extensions=ALL,extension_picky=0" +
               (live ? ",live_start_index=-3,prefer_x_start=1" : "");
    }

    /// <summary>
    /// Checks each existing component below the root, e.g. C:\a then C:\a\b. Any exception counts
    /// as true, so cleanup is skipped.
    /// </summary>
    private static bool HasReparsePoint(string path)
    {
        try
        {
            string full = Path.GetFullPath(path), root = Path.GetPathRoot(full) ?? "", current = root;
            foreach (string part in full.Substring(root.Length)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (part.Length == 0) continue;
                current = Path.Combine(current, part);
                if (Directory.Exists(current) &&
                    (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
            }
            return false;
        }
        catch { return true; }
    }
}

/// <summary>隔离运行的最小自检；不触碰正式下载、历史和日志目录。</summary>
public static class PlaybackCacheSelfCheck
{
    /// <summary>
    /// The 16-byte cap makes a few tiny files exceed the limit.
    /// </summary>
    private const int MediaCacheBytes = 16;

    public static void Run()
    {
        // "N" formats the Guid as 32 hex digits without hyphens, giving each run its own root.
        string testRoot = Path.Combine(FindObjDirectory(), "playback-cache-selfcheck-" + Guid.NewGuid().ToString("N"));
        string cacheDir = Path.Combine(testRoot, "media_cache");
        string ttsDir = Path.Combine(cacheDir, "tts");
        string downloadFile = Path.Combine(testRoot, "completed-download.mp4");
        Directory.CreateDirectory(ttsDir);
        try
        {
            // Three 8-byte files total 24 against the 16-byte cap, so only old.cache should go.
            // The tts subfolder and the download in the parent lie outside top-level enumeration.
            string oldFile = WriteFile(cacheDir, "old.cache", MediaCacheBytes / 2, DateTime.UtcNow.AddMinutes(-3));
            string middleFile = WriteFile(cacheDir, "middle.cache", MediaCacheBytes / 2, DateTime.UtcNow.AddMinutes(-2));
            string recentFile = WriteFile(cacheDir, "new.cache", MediaCacheBytes / 2, DateTime.UtcNow.AddMinutes(-1));
            string userVoice = WriteFile(ttsDir, "voice.mp3", MediaCacheBytes * 2, DateTime.UtcNow.AddHours(-1));
            WriteFile(testRoot, Path.GetFileName(downloadFile), MediaCacheBytes * 2, DateTime.UtcNow.AddHours(-1));

            PlaybackCachePolicy.CleanupPersistentMediaCache(cacheDir, MediaCacheBytes);
            Require(!File.Exists(oldFile) && File.Exists(middleFile) && File.Exists(recentFile), "未按时间清理到上限");
            Require(File.Exists(userVoice), "越界删除了 TTS 文件");
            Require(File.Exists(downloadFile), "越界删除了用户下载");

            // Dated oldest, so it is the first candidate. Its exclusive open fails, the total
            // stays 24, and middle.cache is deleted instead, leaving 16.
            string heldFile = WriteFile(cacheDir, "active.cache", MediaCacheBytes / 2, DateTime.UtcNow.AddMinutes(-4));
            using (new FileStream(heldFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                PlaybackCachePolicy.CleanupPersistentMediaCache(cacheDir, MediaCacheBytes);
                Require(File.Exists(heldFile), "删除了播放器仍占用的缓存");
            }
            Require(new DirectoryInfo(cacheDir).EnumerateFiles("*.cache").Sum(file => file.Length) <= MediaCacheBytes,
                "可删除文件存在时仍超过上限");

            var args = PlaybackCachePolicy.BuildMpvCacheArgs(false, false, cacheDir);
            Require(args.Contains("--demuxer-cache-unlink-files=whendone"), "mpv 未在播放结束时释放缓存文件");
            var audioArgs = PlaybackCachePolicy.BuildMpvCacheArgs(false, false, cacheDir, true);
            Require(audioArgs.Contains("--cache-pause-initial=no") && args.Contains("--cache-pause-initial=yes"),
                "音频应立即起播，点播视频原预缓冲应保留");
            Require(audioArgs.Contains("--cache-pause=yes") && audioArgs.Contains("--cache-pause-wait=1.2"),
                "音频重缓冲保护不能取消");
            var liveArgs = PlaybackCachePolicy.BuildMpvCacheArgs(true, false, cacheDir);
            Require(liveArgs.Contains("--cache-pause-initial=no") &&
                    liveArgs.Contains("--cache-pause-wait=3"), "直播首次起播不能等待后台缓存目标；断流恢复仍须缓冲");
            Require(liveArgs.Contains("--demuxer-readahead-secs=300") &&
                    liveArgs.Contains("--demuxer-max-bytes=768MiB"), "直播预读时间和内存预算未同步");
            Require(liveArgs.Contains("--demuxer-max-back-bytes=16MiB") &&
                    liveArgs.Contains("--cache-on-disk=no") &&
                    !liveArgs.Any(a => a.StartsWith("--demuxer-cache-dir=")),
                "直播须有界循环缓存，不能使用持续增长的追加磁盘文件");
            Require(PlaybackCachePolicy.BuildMpvLavfOptions(false, true).Contains(
                    "live_start_index=-3,prefer_x_start=1"),
                "直播应保留安全起播余量并遵循服务端起点");
            Require(!PlaybackCachePolicy.BuildMpvLavfOptions(false, false).Contains("live_start_index"),
                "点播不应应用直播起始偏移");
            Require(PlaybackCachePolicy.BuildMpvLavfOptions(true, true) == "--demuxer-lavf-o=protocol_whitelist=file",
                "本地协议限制被直播设置覆盖");
        }
        finally { Directory.Delete(testRoot, true); }
    }

    /// <summary>
    /// Only these two existing folders qualify; it throws rather than create a test location
    /// elsewhere.
    /// </summary>
    private static string FindObjDirectory()
    {
        string current = Directory.GetCurrentDirectory();
        foreach (string candidate in new[] { Path.Combine(current, "csharp_desktop", "obj"), Path.Combine(current, "obj") })
            if (Directory.Exists(candidate)) return candidate;
        throw new DirectoryNotFoundException("找不到现有 csharp_desktop/obj，自检不会在其他位置创建测试目录。");
    }

    /// <summary>
    /// Writes zero bytes and sets both timestamps so the cleanup ordering is deterministic.
    /// </summary>
    private static string WriteFile(string directory, string name, int length, DateTime timestampUtc)
    {
        string path = Path.Combine(directory, name);
        File.WriteAllBytes(path, new byte[length]);
        File.SetLastAccessTimeUtc(path, timestampUtc);
        File.SetLastWriteTimeUtc(path, timestampUtc);
        return path;
    }

    /// <summary>
    /// Prefixes the message so failures name the self-check.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("PlaybackCacheSelfCheck: " + message);
    }
}
