/*
 * Turns music sources, artists, video links and saved records into single folder names, and checks
 * user-chosen download roots. Every derived name passes through Component, which is the one place
 * that sanitizes a path component and guards against reserved device names. DirectoryFor joins a
 * full root with a source folder and an optional album folder. ValidateRoot creates the root and
 * proves it can be written, while NormalizeRootPath and CanSelectAsRoot decide whether a folder
 * may be offered as the root.
 */
using System.Text.RegularExpressions;

namespace RenlaBex;

public static class DownloadPathPolicy
{
    public const string BySource = "source";
    public const string ByArtist = "artist";

    /// <summary>
    /// The match is exact and case-sensitive, so null, "Artist" or anything else falls back to the
    /// source layout.
    /// </summary>
    public static string NormalizeOrganization(string? value)
        => value == ByArtist ? ByArtist : BySource;

    public static string MusicArchiveFolder(string source, string? artist, string organization)
    {
        // Audiobook sources and "vbus" stay grouped by source even when the artist layout is
        // chosen.
        var preservesSource = MusicClient.IsAuditedAudiobookSource(source) || MusicClient.NormalizeMusicSource(source) == "vbus";
        if (NormalizeOrganization(organization) != ByArtist || preservesSource) return MusicFolder(source);
        return Component(string.IsNullOrWhiteSpace(artist) ? "未知歌手" : artist.Trim());
    }

    /// <summary>
    /// The stored archive folder wins, then the source folder, then a folder derived from the
    /// source id. Whichever is picked is sanitized again through Component.
    /// </summary>
    public static string RestoredArchiveFolder(EpisodeDownloadRecord record)
        => Component(!string.IsNullOrWhiteSpace(record.ArchiveFolder)
            ? record.ArchiveFolder!
            : !string.IsNullOrWhiteSpace(record.SourceFolder) ? record.SourceFolder
            : MusicFolder(record.SourceId));

    public static string Component(string value)
    {
        // Trailing dots and spaces are trimmed after sanitizing because Windows drops them from
        // names. A name that ends up blank gets a fixed placeholder.
        var component = EpisodeDownloadService.SanitizeDownloadFileBase(value).TrimEnd('.', ' ');
        if (string.IsNullOrWhiteSpace(component)) component = "未命名专辑";
        // "CON" or "nul.txt" becomes "_CON" or "_nul.txt", but "CONSOLE" is left alone because a
        // dot or the end of the name must follow the reserved word.
        if (Regex.IsMatch(component, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",
            RegexOptions.IgnoreCase))
        {
            component = "_" + component;
        }
        return component;
    }

    public static string MusicFolder(string source) => Component(
        MusicClient.MusicSourceLabel(source).Replace("QQ 音乐", "QQ音乐").Replace("蜻蜓 FM", "蜻蜓FM"));

    public static string VideoFolder(string? detail, string? play)
    {
        // The detail link is tried before the play link, and the first one that yields a usable
        // name wins.
        foreach (var raw in new[] { detail, play })
        {
            if (raw is null) continue;
            var value = raw;
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                foreach (var pair in uri.Query.TrimStart('?').Split('&'))
                {
                    var part = pair.Split('=', 2);
                    if (part.Length == 2 && part[0] == "url") value = Uri.UnescapeDataString(part[1]);
                }
            }
            var builtIn = new[]
            {
                "xigua", "wsy", "dytt", "lzi", "ffzy", "bfzy", "yzzy", "ryzy"
            };
            var names = new[] { "西瓜", "无水印", "电影天堂", "量子", "非凡", "暴风", "优质", "如意" };
            for (var i = 0; i < builtIn.Length; i++)
            {
                // The prefix match is ordinal and needs the trailing slash. Built-in names are
                // returned without Component.
                if (value!.StartsWith("hzres://vod/" + builtIn[i] + "/", StringComparison.Ordinal))
                    return "第三方" + names[i];
            }
            // SourceName sees the raw link, not the unwrapped value. The two generic names make
            // the loop move on to the next candidate.
            var name = PlaybackSkipRuleConfig.SourceName(raw);
            if (name is not ("当前来源" or "三方资源站")) return Component(name);
        }
        return "第三方其他来源";
    }

    public static DirectoryInfo DirectoryFor(string root, string source, bool wholeAlbum = false,
        string album = "")
    {
        var sourceRoot = Path.Combine(Path.GetFullPath(root), Component(source));
        return new DirectoryInfo(wholeAlbum ? Path.Combine(sourceRoot, Component(album)) : sourceRoot);
    }

    public static string ValidateRoot(string path)
    {
        path = Environment.ExpandEnvironmentVariables(path.Trim());
        if (!Path.IsPathFullyQualified(path)) throw new IOException("请选择完整的下载文件夹路径。");
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(path);
        // 用临时文件确认访问权限，而不依赖目录属性。
        var probe = Path.Combine(path, ".pririria-write-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.DeleteOnClose))
        {
            // DeleteOnClose 让路径检查不留下文件。
            stream.WriteByte(1);
        }
        return path;
    }

    /// <summary>
    /// The full form of a chosen download folder, with variables expanded and no trailing
    /// separator; a relative path is refused.
    /// </summary>
    public static string NormalizeRootPath(string path)
    {
        path = Environment.ExpandEnvironmentVariables((path ?? "").Trim());
        if (!Path.IsPathFullyQualified(path)) throw new IOException("请选择完整的下载文件夹路径。");
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // A bare root such as "C:\" is kept whole, while "C:\Music\" becomes "C:\Music".
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    /// <summary>
    /// A folder may be offered as the download root while it is a full path and neither it nor a
    /// folder above it is a link (symbolic link or junction) that could send files elsewhere.
    /// </summary>
    public static bool CanSelectAsRoot(string path)
    {
        try
        {
            // The walk stops once a drive root's Parent is null. Folders that don't exist yet are
            // skipped, so a root that hasn't been created can still be accepted.
            for (var folder = new DirectoryInfo(NormalizeRootPath(path)); folder is not null; folder = folder.Parent)
            {
                if (folder.Exists && folder.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException
            or NotSupportedException or System.Security.SecurityException)
        {
            // The IOException for a relative path also lands here, so a bad path is refused
            // quietly rather than thrown.
            return false;
        }
    }
}
