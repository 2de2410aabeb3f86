/*
 * Provides hourly time announcements built from relative audio paths. HaozhuiClockPolicy decides
 * which files make up an automatic or manual announcement and when a missed hour may still be
 * announced. HaozhuiClockManifest checks a JSON catalog of those files against a fixed whitelist.
 * HaozhuiClockMaterialRepository downloads that catalog and its files into a local cache and
 * verifies them by size and SHA-256. HaozhuiClockGate decides whether a request may start, given
 * its trigger, its slot, a busy flag and a short cooldown. HaozhuiClockVolumeLease halves the
 * volume while an announcement plays and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

/// <summary>好追时钟默认方案与自动/手动报时音频队列。</summary>
public static class HaozhuiClockPolicy
{
    public const int SchemeOff = 0;
    public const int SchemeNarration = 1;
    public const int SchemeNormal = 2;

    /// <summary>按小时返回对应时段音频的相对路径。</summary>
    public static string PeriodFile(int hour)
    {
        // Hours outside 0–23 throw before the switch runs, so its arms only ever see valid hours;
        // for example, 5 picks its own morning file and 6–7 share the next one.
        RequireHour(hour);
        return hour switch
        {
            <= 4 => "音效/凌晨.mp3",
            5 => "音效/清晨.mp3",
            <= 7 => "音效/早上.mp3",
            <= 11 => "音效/上午.mp3",
            12 => "音效/中午.mp3",
            < 18 => "音效/下午.mp3",
            _ => "音效/晚上.mp3",
        };
    }

    /// <summary>自动整点队列：播报方案在24小时制下只读整点音频，其余情况完整播报。</summary>
    public static IReadOnlyList<string> AutomaticQueue(int scheme, int hour, bool twelveHour = true)
    {
        RequireHour(hour);
        // Narration with a 24-hour clock returns a single on-the-hour file, e.g. hour 15 gives
        // "整点/15.mp3"; every other enabled case builds the four-part spoken queue.
        if (scheme == SchemeNarration && !twelveHour) return new List<string> { $"整点/{hour}.mp3" };
        return scheme is SchemeNarration or SchemeNormal
            ? SpokenQueue(hour, twelveHour)
            : new List<string>();
    }

    /// <summary>手动报时固定使用常规方案；有分钟数时追加分钟音频。</summary>
    public static IReadOnlyList<string> ManualQueue(int hour, int minute, bool twelveHour = true)
    {
        RequireHour(hour);
        if (minute is < 0 or > 59) throw new ArgumentOutOfRangeException(nameof(minute));
        // The queue is copied into a new list so the minute file can be appended; minute 0 adds
        // nothing and minute 7 adds "分/07.mp3".
        var queue = SpokenQueue(hour, twelveHour).ToList();
        if (minute > 0) queue.Add($"分/{minute:00}.mp3");
        return queue;
    }

    /// <summary>启用小时范围，含起止；跨午夜时跨越 0 点。</summary>
    public static bool IsHourEnabled(int startHour, int endHour, int hour)
    {
        RequireHour(startHour);
        RequireHour(endHour);
        RequireHour(hour);
        // When start is not after end the range is a plain inclusive interval; otherwise it wraps
        // midnight, so start 22 and end 6 enable 22, 23, 0 through 6.
        if (startHour <= endHour) return hour >= startHour && hour <= endHour;
        return hour >= startHour || hour <= endHour;
    }

    /// <summary>下一个本地整点，不会因为当前秒数越过整点。</summary>
    public static DateTimeOffset NextHour(DateTimeOffset now)
    {
        var local = TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime;
        // Truncates the local time to the hour, so 14:59:59.9 still yields 15:00 rather than
        // skipping ahead.
        var hour = new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0, DateTimeKind.Unspecified);
        var nextLocal = hour.AddHours(1);
        // The offset is looked up for the new local time, so it reflects any daylight-saving
        // change at that hour.
        return new DateTimeOffset(nextLocal, TimeZoneInfo.Local.GetUtcOffset(nextLocal));
    }

    /// <summary>
    /// The key has one value per local hour, e.g. "2024-03-05-14"; the gate and the catch-up check
    /// compare these keys.
    /// </summary>
    public static string SlotKey(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString("yyyy-MM-dd-HH", CultureInfo.InvariantCulture);

    /// <summary>只有本机错过的一个时隙在两分钟内补报，旧时隙直接忽略。</summary>
    public static bool ShouldCatchUp(DateTimeOffset now, DateTimeOffset scheduledHour, string? lastSlot)
    {
        // Catch-up needs a delay between zero and two minutes inclusive and a slot not yet
        // announced. For example, scheduled 14:00 and now 14:01:30 gives 90 s, which qualifies
        // unless lastSlot already holds that hour's key.
        var delay = now - scheduledHour;
        return delay >= TimeSpan.Zero && delay <= TimeSpan.FromMinutes(2)
               && SlotKey(scheduledHour) != (lastSlot ?? "");
    }

    private static List<string> SpokenQueue(int hour, bool twelveHour) =>
        new()
        {
            "音效/信息提示音3.mp3",
            "音效/现在.mp3",
            PeriodFile(hour),
            $"时/{(twelveHour && hour > 12 ? hour - 12 : hour)}.mp3",
        };

    private static void RequireHour(int hour)
    {
        if (hour is < 0 or > 23) throw new ArgumentOutOfRangeException(nameof(hour));
    }
}

/// <summary>
/// Size is in bytes and Sha256 is upper-case hex; Parse produces these values.
/// </summary>
public sealed record HaozhuiClockMaterialEntry(string RelativePath, long Size, string Sha256);

public sealed record HaozhuiClockManifest(
    string Version,
    IReadOnlyList<HaozhuiClockMaterialEntry> Entries)
{
    private static readonly HashSet<string> AllowedEffects = new(StringComparer.Ordinal)
    {
        "音效/信息提示音3.mp3", "音效/现在.mp3", "音效/凌晨.mp3", "音效/清晨.mp3",
        "音效/早上.mp3", "音效/上午.mp3", "音效/中午.mp3", "音效/下午.mp3", "音效/晚上.mp3",
    };

    public static HaozhuiClockManifest Parse(string json)
    {
        using var document = JsonDocument.Parse(json ?? "");
        var root = document.RootElement;
        // The version must be a non-empty trimmed string and "files" must be an array; an empty
        // array passes here but fails HasCompleteCatalog.
        var version = root.TryGetProperty("version", out var value) ? (value.GetString() ?? "").Trim() : "";
        if (version.Length == 0 || !root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("好追时钟素材清单无效。");

        var entries = new List<HaozhuiClockMaterialEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in files.EnumerateArray())
        {
            var path = item.TryGetProperty("path", out var p) ? (p.GetString() ?? "").Trim() : "";
            // A missing or non-integer size becomes -1, which the size check below rejects along
            // with zero.
            long size = item.TryGetProperty("size", out var s) && s.TryGetInt64(out var parsedSize) ? parsedSize : -1;
            // The hash is upper-cased before the regex, so lower-case hex in the JSON is accepted.
            var sha = item.TryGetProperty("sha256", out var h) ? (h.GetString() ?? "").Trim().ToUpperInvariant() : "";
            // Any bad entry rejects the whole manifest, including a path that appears twice; the
            // exception message carries the offending path.
            if (!IsAllowedPath(path) || size <= 0 || !Regex.IsMatch(sha, "^[0-9A-F]{64}$") || !seen.Add(path))
                throw new InvalidDataException("好追时钟素材条目无效：" + path);
            entries.Add(new HaozhuiClockMaterialEntry(path, size, sha));
        }
        return new HaozhuiClockManifest(version, entries);
    }

    /// <summary>播放器必须能覆盖所有合法时钟队列：24整点、24时名、59分和固定音效。</summary>
    public bool HasCompleteCatalog()
    {
        // 116 is 24 on-the-hour files, 24 hour names, 59 minute files and 9 effects. Since Parse
        // rejects duplicates and non-whitelisted paths, the count plus these membership checks
        // make the set exact.
        if (Entries.Count != 116) return false;
        var entries = Entries.Select(item => item.RelativePath).ToHashSet(StringComparer.Ordinal);
        return Enumerable.Range(0, 24).All(hour => entries.Contains($"整点/{hour}.mp3")
                                                    && entries.Contains($"时/{hour}.mp3"))
               && Enumerable.Range(1, 59).All(minute => entries.Contains($"分/{minute:00}.mp3"))
               && AllowedEffects.All(entries.Contains);
    }

    public static bool IsAllowedPath(string path)
    {
        var value = path ?? "";
        // Leading slashes, backslashes and ".." are refused before matching, so no entry can reach
        // outside the cache root.
        if (value.StartsWith('/') || value.Contains('\\') || value.Contains("..", StringComparison.Ordinal))
            return false;
        // Hour files use unpadded 0–23, while minute files use two digits from 01 to 59, matching
        // the names that ManualQueue and SpokenQueue build.
        return Regex.IsMatch(value, @"^(?:整点|时)/(?:[0-9]|1[0-9]|2[0-3])\.mp3$") ||
               Regex.IsMatch(value, @"^分/(?:0[1-9]|[1-5][0-9])\.mp3$") ||
               AllowedEffects.Contains(value);
    }
}

public sealed record HaozhuiClockDownloadProgress(int Complete, int Total, string RelativePath);

/// <summary>独立下载缓存，只读取权威站点的版本化素材清单和表中的文件。</summary>
public static class HaozhuiClockMaterialRepository
{
    /// <summary>
    /// Scheme, host and port of the downloads host. The environment variable RENLABEX_DOWNLOADS_URL
    /// (e.g. "http://127.0.0.1:8081") points it at a stand-in on this machine.
    /// </summary>
    private static readonly string DownloadsOrigin =
        Environment.GetEnvironmentVariable("RENLABEX_DOWNLOADS_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://downloads.example";

    public static readonly string ManifestUrl = DownloadsOrigin + "/haozhui_clock/manifest.json";

    private static readonly HttpClient Http = HaoZhuiApiClient.CreatePinnedHttpClient(TimeSpan.FromSeconds(30));
    /// <summary>
    /// This lock lets only one EnsureReadyAsync run at a time, so concurrent calls cannot write the
    /// same ".part" files.
    /// </summary>
    private static readonly SemaphoreSlim DownloadLock = new(1, 1);

    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenlaBex", "Clock");

    public static string LocalFile(string relativePath)
    {
        if (!HaozhuiClockManifest.IsAllowedPath(relativePath))
            throw new ArgumentException("无效的报时素材路径。", nameof(relativePath));
        // The path is validated first and then has its forward slashes converted to the platform
        // separator beneath RootDirectory.
        return Path.Combine(RootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
    }

    public static bool IsComplete()
    {
        try
        {
            var manifestPath = Path.Combine(RootDirectory, "manifest.json");
            // The size cap matches the one applied to downloads; any read, parse or validation
            // failure is caught below and reported as incomplete.
            if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 256 * 1024) return false;
            var manifest = HaozhuiClockManifest.Parse(File.ReadAllText(manifestPath));
            return manifest.HasCompleteCatalog()
                && manifest.Entries.All(entry => IsFileValid(LocalFile(entry.RelativePath), entry));
        }
        catch
        {
            return false;
        }
    }

    public static async Task EnsureReadyAsync(IProgress<HaozhuiClockDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await DownloadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var manifestBytes = await Http.GetByteArrayAsync(ManifestUrl, cancellationToken).ConfigureAwait(false);
            // An empty body or one over 256 KiB is rejected before it is decoded as UTF-8.
            if (manifestBytes.Length is 0 or > 256 * 1024)
                throw new InvalidDataException("好追时钟素材清单大小无效。");
            var json = Encoding.UTF8.GetString(manifestBytes);
            var manifest = HaozhuiClockManifest.Parse(json);
            if (!manifest.HasCompleteCatalog())
                throw new InvalidDataException("好追时钟素材清单不完整。");
            Directory.CreateDirectory(RootDirectory);
            var complete = 0;
            foreach (var entry in manifest.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = LocalFile(entry.RelativePath);
                // Files that already match their size and hash are skipped, so a repeat run
                // downloads only missing or corrupt entries.
                if (!IsFileValid(path, entry)) await DownloadEntryAsync(entry, path, cancellationToken).ConfigureAwait(false);
                // Progress is reported for skipped entries too, so Complete counts from 1 up to
                // Entries.Count.
                progress?.Report(new HaozhuiClockDownloadProgress(++complete, manifest.Entries.Count, entry.RelativePath));
            }
            // The manifest is saved only after every file has been verified. If the run is
            // interrupted, the previously saved manifest stays in place.
            var manifestPath = Path.Combine(RootDirectory, "manifest.json");
            var tempPath = manifestPath + ".part";
            await File.WriteAllBytesAsync(tempPath, manifestBytes, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, manifestPath, true);
        }
        finally
        {
            DownloadLock.Release();
        }
    }

    public static bool IsFileValid(string path, HaozhuiClockMaterialEntry entry)
    {
        try
        {
            var info = new FileInfo(path);
            // The length is compared first so a mismatched file is rejected without being hashed;
            // a missing or unreadable file returns false.
            if (!File.Exists(path) || info.Length != entry.Size) return false;
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
                .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static async Task DownloadEntryAsync(HaozhuiClockMaterialEntry entry, string targetPath,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // Each segment is escaped on its own so the separating slashes stay literal in the URL.
        var relative = string.Join('/', entry.RelativePath.Split('/').Select(Uri.EscapeDataString));
        var url = DownloadsOrigin + "/haozhui_clock/" + relative;
        var bytes = await Http.GetByteArrayAsync(url, cancellationToken).ConfigureAwait(false);
        // The bytes are checked against the manifest before anything is written, so a failed
        // download leaves the existing target untouched.
        if (bytes.Length != entry.Size || !Convert.ToHexString(SHA256.HashData(bytes))
                .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("素材校验失败：" + entry.RelativePath);
        // Writing to ".part" and then moving over the target keeps a partly written file from ever
        // taking the real name.
        var tempPath = targetPath + ".part";
        await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken).ConfigureAwait(false);
        File.Move(tempPath, targetPath, true);
    }
}

/// <summary>报时请求的来源：整点自动、快捷键、设置预览或手动报时。</summary>
public enum ClockTrigger
{
    Automatic,
    Shortcut,
    Preview,
    Manual,
}

/// <summary>HaozhuiClockGate.TryStart 的准入结果。</summary>
public enum ClockGateResult
{
    Accepted,
    Duplicate,
    Busy,
    Cooldown,
    AutomaticPriority,
}

/// <summary>UI线程使用的准入栅门；丢弃重复的自动报时时隙，并在整点附近拒绝手动触发以优先自动报时。</summary>
public sealed class HaozhuiClockGate
{
    /// <summary>
    /// The busy flag is set on acceptance and cleared by Finish; callers must pair the two, or
    /// every later request returns Busy.
    /// </summary>
    private bool _busy;
    private DateTimeOffset _cooldownUntil;
    private string _lastAutomaticSlot = "";

    public ClockGateResult TryStart(ClockTrigger trigger, string slot, DateTimeOffset now)
    {
        // The duplicate check runs before the busy check, so a repeated automatic slot reports
        // Duplicate even while another announcement plays.
        if (trigger == ClockTrigger.Automatic && slot == _lastAutomaticSlot) return ClockGateResult.Duplicate;
        if (_busy) return ClockGateResult.Busy;
        if (now < _cooldownUntil) return ClockGateResult.Cooldown;
        // Takes the position within the hour from the offset's own clock time; for example,
        // 14:59:55 gives 59:55.
        var inHour = TimeSpan.FromTicks(now.TimeOfDay.Ticks % TimeSpan.FromHours(1).Ticks);
        // Non-automatic triggers are refused within 10 seconds either side of the hour, e.g.
        // 14:59:55 or 15:00:08, so they cannot block the hourly announcement.
        if (trigger != ClockTrigger.Automatic && (inHour <= TimeSpan.FromSeconds(10) || inHour >= TimeSpan.FromMinutes(59) + TimeSpan.FromSeconds(50)))
            return ClockGateResult.AutomaticPriority;
        _busy = true;
        // The slot is recorded only when the request is accepted, so a rejected automatic request
        // can be retried for the same hour.
        if (trigger == ClockTrigger.Automatic) _lastAutomaticSlot = slot ?? "";
        return ClockGateResult.Accepted;
    }

    public void Finish(DateTimeOffset now)
    {
        _busy = false;
        // Any request, automatic or not, is refused for one second after an announcement finishes.
        _cooldownUntil = now + TimeSpan.FromSeconds(1);
    }
}

/// <summary>报时期间保存并将当前音量减半，完成后精确恢复。</summary>
public sealed class HaozhuiClockVolumeLease : IDisposable
{
    private readonly int _originalVolume;
    private readonly Action<int> _restore;
    private bool _disposed;

    public HaozhuiClockVolumeLease(Func<int> read, Action<int> set)
    {
        // The original value is kept for restoring, and integer division rounds the lowered volume
        // down, so 75 becomes 37.
        _originalVolume = read();
        _restore = set;
        set(Math.Max(0, _originalVolume / 2));
    }

    public void Dispose()
    {
        // The guard makes Dispose restore the volume only once, even if it is called several
        // times.
        if (_disposed) return;
        _disposed = true;
        _restore(_originalVolume);
    }
}
