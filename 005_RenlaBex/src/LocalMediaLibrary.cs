/*
 * Keeps a persisted list of chosen local files and folders, each tagged as audio or video, and
 * checks other paths against it. The list is loaded lazily from a JSON file into a cached list,
 * and each change writes a temporary file, moves it over the original, then replaces the cache,
 * all under one lock. Permits matches a canonical path against exact entries or folder prefixes.
 * ValidateFile and List also reject reparse points along the path before opening or enumerating
 * it.
 */
using System.Text.Json;

namespace RenlaBex;

public sealed record LocalMediaEntry(string Path, string Name, bool Directory, bool Audio)
{
    public override string ToString() => Directory ? $"{Name}，文件夹" : Name;
}

public sealed class LocalMediaLibrary
{
    private readonly string _file;
    private readonly object _gate = new();
    private List<LocalMediaEntry>? _roots;
    public const string Source = "local";
    public static readonly HashSet<string> AudioExtensions = new("mp3 flac wav wave m4a aac ogg oga opus wma ape alac aiff aif aifc amr awb ac3 eac3 dts mka mp2 mp1 mid midi tak tta wv dsf dff caf au snd spx ra ram m4b m4p 3ga adts pcm voc mod xm it s3m".Split(' '), StringComparer.OrdinalIgnoreCase);
    public static readonly HashSet<string> VideoExtensions = new("mp4 mkv avi mov wmv flv f4v webm m4v mpg mpeg mpe ts m2ts mts m2t vob ogv rm rmvb asf 3gp 3g2 divx mxf nut nsv amv bink bik mk3d hevc h264 h265 av1 m2v m1v qt dv y4m".Split(' '), StringComparer.OrdinalIgnoreCase);
    public LocalMediaLibrary(string dataDirectory) => _file = Path.Combine(dataDirectory, "local-media.json");
    public static bool Matches(string path, bool audio) => (audio ? AudioExtensions : VideoExtensions).Contains(Path.GetExtension(path).TrimStart('.'));
    /// <summary>
    /// Turns a file URI into its local path, rejects relative paths and non-file URIs, then
    /// normalizes with GetFullPath and strips any trailing separator, so stored and queried paths
    /// compare as plain strings.
    /// </summary>
    public static string Canonical(string value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri!.IsFile) value = uri.LocalPath;
        if (!Path.IsPathFullyQualified(value) || (Uri.TryCreate(value, UriKind.Absolute, out uri) && !uri!.IsFile)) throw new IOException("请选择本机文件或文件夹。");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }
    /// <summary>
    /// Once loaded, the cache is returned; a missing file gives an empty list. JSON and argument
    /// errors are rethrown as IOException and the file is left untouched.
    /// </summary>
    private List<LocalMediaEntry> Read()
    {
        if (_roots != null) return _roots;
        if (!File.Exists(_file)) return _roots = [];
        try
        {
            var roots = JsonSerializer.Deserialize<List<LocalMediaEntry>>(File.ReadAllText(_file)) ?? throw new IOException("本地列表为空数据。");
            // Every stored path must already equal its canonical form, so an edited or
            // non-canonical entry fails the whole load rather than being skipped.
            if (roots.Any(e => e == null || string.IsNullOrWhiteSpace(e.Name) || Canonical(e.Path) != e.Path)) throw new IOException("本地列表内容无效。");
            return _roots = roots;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw new IOException("本地列表读取失败，原文件已保留。", ex); }
    }
    private void Save(List<LocalMediaEntry> updated)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Writing a temp file and then moving it with overwrite leaves the previous JSON intact if
        // serialization or writing fails, and the cache changes only after the move succeeds.
        var temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(updated));
        File.Move(temp, _file, true);
        _roots = updated;
    }
    public IReadOnlyList<LocalMediaEntry> Roots(bool audio) { lock (_gate) return Read().Where(e => e.Audio == audio).ToArray(); }
    public LocalMediaEntry Add(string path, bool directory, bool audio)
    {
        path = Canonical(path);
        // GetAttributes runs outside the lock and throws if the path no longer exists.
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("请选择原始文件或文件夹，不支持目录链接。");
        if (((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("所选文件或文件夹已变化。");
        // For a drive root such as C:\ GetFileName is empty, so the full path becomes the name.
        var entry = new LocalMediaEntry(path, Path.GetFileName(path) is { Length: > 0 } name ? name : path, directory, audio);
        lock (_gate)
        {
            var updated = Read().ToList();
            // Duplicates are matched case-insensitively within one audio flag, so a path may be
            // stored once as audio and once as video; a duplicate returns the new entry without
            // saving.
            if (!updated.Any(e => e.Audio == audio && e.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) { updated.Add(entry); Save(updated); }
        }
        return entry;
    }
    /// <summary>
    /// Record value equality means any entry with the same four values is removed, and the list is
    /// saved even when nothing matched.
    /// </summary>
    public void Remove(LocalMediaEntry entry) { lock (_gate) Save([.. Read().Where(e => e != entry)]); }
    public bool Permits(string path, bool? audio = null)
    {
        try
        {
            path = Canonical(path);
            // A folder entry admits a path only if it starts with the folder plus a separator, so
            // C:\Music does not admit C:\Music2\a.mp3; any exception yields false.
            lock (_gate) return Read().Any(e => (audio is null || e.Audio == audio) && (e.Path.Equals(path, StringComparison.OrdinalIgnoreCase) || (e.Directory && path.StartsWith(Path.EndsInDirectorySeparator(e.Path) ? e.Path : e.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))));
        }
        catch { return false; }
    }
    public void ValidateFile(string path, bool audio)
    {
        if (!Permits(path, audio)) throw new IOException("此文件未添加到本地来源。");
        path = Canonical(path);
        // Permits compares strings only, so each ancestor is rechecked in case a folder became a
        // link after it was added.
        ValidateOriginalPath(path);
        // Opening proves the file is readable, and the broad sharing flags let this succeed on
        // files that others hold open for writing or deletion.
        using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    }
    private static void ValidateOriginalPath(string path)
    {
        for (var current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)!)
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("文件路径已变为目录链接，请重新添加原文件。");
    }
    public IReadOnlyList<LocalMediaEntry> List(string folder, bool audio, CancellationToken ct)
    {
        if (folder.Length == 0) return Roots(audio);
        if (!Permits(folder, audio)) throw new IOException("文件夹未添加到本地来源。");
        ValidateOriginalPath(Canonical(folder));
        var results = new List<LocalMediaEntry>();
        // Children that are reparse points are skipped; subfolders are always kept, while files
        // must match the extension set.
        foreach (var child in Directory.EnumerateFileSystemEntries(folder)) {
            ct.ThrowIfCancellationRequested();
            var attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
            var directory = (attributes & FileAttributes.Directory) != 0;
            if (directory || Matches(child, audio)) results.Add(new(child, Path.GetFileName(child), directory, audio));
        }
        results.Sort((a, b) => a.Directory != b.Directory ? (a.Directory ? -1 : 1) : NaturalCompare(a.Name, b.Name));
        return results;
    }
    // 文件名里嵌的数字按数值比（"2"排在"10"前、"9"排在"10"前）；
    // 数值相同时前导 0 少的一侧排前（"2"<"02"），其余字符忽略大小写比较，全部相同时按原串序数比较。
    public static int NaturalCompare(string a, string b)
    {
        var x = 0; var y = 0;
        while (x < a.Length && y < b.Length)
        {
            if (char.IsAsciiDigit(a[x]) && char.IsAsciiDigit(b[y]))
            {
                var startA = x; var startB = y;
                while (x < a.Length && char.IsAsciiDigit(a[x])) x++;
                while (y < b.Length && char.IsAsciiDigit(b[y])) y++;
                var zerosA = startA; var zerosB = startB;
                while (zerosA < x - 1 && a[zerosA] == '0') zerosA++;
                while (zerosB < y - 1 && b[zerosB] == '0') zerosB++;
                // For "a02" and "a10", leading-zero skipping leaves "2" (length 1) against "10"
                // (length 2), so the result is -1; the loop stops one digit early, so "000" keeps
                // one significant digit.
                var magnitude = (x - zerosA).CompareTo(y - zerosB);
                if (magnitude != 0) return magnitude;
                var digits = string.CompareOrdinal(a, zerosA, b, zerosB, x - zerosA);
                if (digits != 0) return digits;
                var zeros = (x - startA).CompareTo(y - startB);
                if (zeros != 0) return zeros;
                continue;
            }
            var ca = char.ToUpperInvariant(a[x++]); var cb = char.ToUpperInvariant(b[y++]);
            var c = ca.CompareTo(cb);
            if (c != 0) return c;
        }
        // When one side runs out, the shorter remainder sorts first, and a final ordinal
        // comparison separates names that differ only in case.
        var tail = (a.Length - x).CompareTo(b.Length - y);
        return tail != 0 ? tail : string.CompareOrdinal(a, b);
    }
}
