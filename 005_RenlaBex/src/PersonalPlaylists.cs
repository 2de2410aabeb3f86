/*
 * Serializes songs into a compact JSON object with short keys and reads them back. It also adds a
 * batch of songs one at a time with progress and cancellation, builds a playback queue, and
 * produces and parses share text that carries a 64-character lowercase hex code. ReadSong reverses
 * Song by mapping the short keys to MusicSong property names through SongFields and deserializing
 * with the shared Json options. The batch and share helpers receive the actual work, the
 * still-current check and user notices as callbacks, so callers decide what those do.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal sealed record PersonalPlaylistContent(
    string Id,
    string Name,
    IReadOnlyList<MusicSong> Songs,
    IReadOnlyList<string> Keys,
    long Revision) {
    /// <summary>
    /// The four-argument form sets Revision to 0.
    /// </summary>
    public PersonalPlaylistContent(string id, string name, IReadOnlyList<MusicSong> songs, IReadOnlyList<string> keys)
        : this(id, name, songs, keys, 0) {
    }
}

internal sealed record PlaylistBatchResult(int Added, int Existing, IReadOnlyList<string> Failures) {
    /// <summary>
    /// For example, Added 3, Existing 2 and one failure print the counts 3, 2 and 1 followed by the
    /// retry hint. The hint is left out when there are no failures.
    /// </summary>
    internal string Summary => $"新增 {Added} 首，已在歌单中 {Existing} 首，失败 {Failures.Count} 首。{(Failures.Count > 0 ? "可再次选择目标歌单重试，已存在的歌曲会自动跳过。" : "")}";
}

internal static class PersonalPlaylistBatch {
    /// <summary>
    /// Songs are added in list order, with one awaited add call at a time. add returns true when it
    /// created the entry and false when the song was already present. For 3 songs, progress
    /// receives 0/3, 1/3 and 2/3 before each song and 3/3 at the end.
    /// </summary>
    internal static async Task<PlaylistBatchResult> AddAsync(
        IReadOnlyList<MusicSong> songs,
        Func<MusicSong, CancellationToken, Task<bool>> add,
        Func<bool> current,
        CancellationToken cancellation,
        Action<int, int> progress) {
        var added = 0;
        var existing = 0;
        var failures = new List<string>();
        for (var i = 0; i < songs.Count; i++) {
            cancellation.ThrowIfCancellationRequested();
            // current is checked before and after each await. When it returns false, the batch
            // stops with OperationCanceledException instead of counting further results.
            if (!current()) throw new OperationCanceledException();
            progress(i, songs.Count);
            try {
                var created = await add(songs[i], cancellation);
                cancellation.ThrowIfCancellationRequested();
                if (!current()) throw new OperationCanceledException();
                if (created) ++added;
                else ++existing;
            } catch (OperationCanceledException) {
                throw;
            } catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401 || ex.IsAccountRestriction) {
                throw;
            } catch (Exception ex) {
                failures.Add(MusicClient.MusicSongTitle(songs[i]) + "：" + ex.Message);
            }
        }
        // An empty list skips the loop but still passes these checks and reports progress (0, 0).
        cancellation.ThrowIfCancellationRequested();
        if (!current()) throw new OperationCanceledException();
        progress(songs.Count, songs.Count);
        return new PlaylistBatchResult(added, existing, failures);
    }
}

internal static class PersonalPlaylists {
    /// <summary>
    /// Case-insensitive matching lets names such as "mediaMid" in the rebuilt dictionary bind to
    /// MusicSong properties when ReadSong deserializes.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// A negative duration or album order is clamped to 0. typ and ok are always written as "song"
    /// and true, and q holds the quality options from MusicClient.SaveQualityOptions.
    /// </summary>
    internal static object Song(MusicSong song) => new {
        s = song.Source, i = song.Id, m = song.Mid, mm = song.MediaMid, cid = song.ContentId,
        st = song.SongType, n = song.Name, sg = song.Singer, a = song.Album, aid = song.AlbumId,
        amid = song.AlbumMid, sid = song.SingerId, smid = song.SingerMid,
        d = Math.Max(0, song.DurationSec), trk = Math.Max(0, song.AlbumOrder),
        typ = "song", ok = true, q = MusicClient.SaveQualityOptions(song),
    };

    // The compact names Song writes, and the MusicSong properties ReadSong reads them back into.
    private static readonly Dictionary<string, string> SongFields = new() {
        ["s"] = "source", ["i"] = "id", ["m"] = "mid", ["mm"] = "mediaMid", ["cid"] = "contentId",
        ["st"] = "songType", ["n"] = "name", ["sg"] = "singer", ["a"] = "album", ["aid"] = "albumId",
        ["amid"] = "albumMid", ["sid"] = "singerId", ["smid"] = "singerMid",
        ["d"] = "durationSec", ["trk"] = "albumOrder", ["typ"] = "resultType", ["ok"] = "playable",
    };

    internal static MusicSong ReadSong(JsonElement value) {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("歌曲信息无效。");
        // Keeps only the properties listed in SongFields, renames them to MusicSong property
        // names, adds the given qualities, and round-trips the dictionary through JSON to build
        // the song. Unknown keys, q among them, are dropped.
        MusicSong Read(JsonElement saved, IReadOnlyList<MusicQuality> qualities) {
            var model = saved.EnumerateObject().Where(x => SongFields.ContainsKey(x.Name)).ToDictionary(
                x => SongFields[x.Name], x => (object)x.Value.Clone());
            model["qualities"] = qualities;
            return JsonSerializer.Deserialize<MusicSong>(JsonSerializer.SerializeToElement(model, Json), Json)!;
        }
        // The first read uses no qualities. Passing the result through Song and reading it again
        // gives the clamped and fixed values that Song writes; for example, a saved d of -5 comes
        // back as 0.
        var song = Read(value, []);
        var normalized = JsonSerializer.SerializeToElement(Song(song), Json);
        // Quality options are rebuilt from the saved "q" property, or left empty when it is absent.
        return Read(normalized, value.TryGetProperty("q", out var qualities)
            ? MusicClient.RestoreQualityOptions(song, qualities)
            : []);
    }

    /// <summary>
    /// The songs are copied into an array. The source falls back to "wyy" when the list is empty.
    /// </summary>
    internal static MusicPageState Queue(IReadOnlyList<MusicSong> songs, int index) => new(
        songs.ToArray(), index, songs.FirstOrDefault()?.Source ?? "wyy", "song", "", 1, songs.Count,
        null, "", "", null);

    /// <summary>
    /// For example, ("list", 1) gives "single" and ("list", 2) stays "list". Other modes are
    /// returned unchanged.
    /// </summary>
    internal static string ModeAfterRemoval(string mode, int remaining) =>
        mode == "list" && remaining == 1 ? "single" : mode;

    /// <summary>
    /// Does nothing once current is false. If the copy fails, a manual-copy notice is shown and the
    /// form stays open. On success, a confirmation is shown and the form is closed unless it is
    /// already disposed.
    /// </summary>
    internal static void CopyShare(System.Windows.Forms.Form form, Func<bool> current,
        Action copy, Action<string, string> notice) {
        if (!current()) return;
        try { copy(); }
        catch { notice("复制失败，请选中文案手动复制。", "复制失败"); return; }
        notice("分享文案已复制，可粘贴到微信、QQ发送。", "复制成功");
        if (!form.IsDisposed) form.Close();
    }

    /// <summary>
    /// Accepts either a bare code or text with exactly one line made of the label and the code.
    /// Null, input over 4096 characters, no match, or two or more such lines all give an empty
    /// string. Uppercase hex is not accepted.
    /// </summary>
    internal static string ShareCode(string? text) {
        if (text is null || text.Length > 4096) return "";
        var trimmed = text.Trim();
        if (Regex.IsMatch(trimmed, "\\A[a-f0-9]{64}\\z")) return trimmed;
        var matches = Regex.Matches(
            trimmed, @"(?m)^[\t ]*好追歌单分享码[：:][\t ]*([a-f0-9]{64})[\t ]*\r?$");
        return matches.Count == 1 ? matches[0].Groups[1].Value : "";
    }

    private static string ShareLabel(string? value, string fallback, int limit) {
        // Runs of control, format, separator and whitespace characters collapse to one space. Text
        // that ends up empty returns the fallback.
        var text = Regex.Replace(value ?? "", @"[\p{Cc}\p{Cf}\p{Z}\s]+", " ").Trim();
        if (text.Length == 0) return fallback;
        var result = new System.Text.StringBuilder();
        var count = 0;
        // net48 has no string.EnumerateRunes: the loop steps over code points the same way, and a
        // lone surrogate becomes U+FFFD as a rune would.
        for (var index = 0; index < text.Length; index += char.IsSurrogatePair(text, index) ? 2 : 1) {
            // count is compared before it is incremented, so at most limit code points are
            // appended; with limit 40, a surrogate pair counts as one of the 40.
            if (count++ == limit) break;
            result.Append(char.IsSurrogatePair(text, index) ? text.Substring(index, 2) : char.IsSurrogate(text[index]) ? "\uFFFD" : text[index].ToString());
        }
        return result.ToString();
    }

    internal static string ShareMessage(string? sharer, string? name, int count, string? code) {
        // The code must be exactly 64 lowercase hex characters, and the code line uses the
        // full-width colon that ShareCode also matches, so a message built here parses back to the
        // same code. A negative count prints as 0.
        if (code is null || !Regex.IsMatch(code, "\\A[a-f0-9]{64}\\z")) {
            throw new InvalidDataException("分享码无效。");
        }
        return ShareLabel(sharer, "好追用户", 40) + "在好追分享了歌单《" +
            ShareLabel(name, "未命名歌单", 80) + "》（共" + Math.Max(0, count) + "首）" +
            "\n来好追，一起听喜欢的歌。\n\n好追歌单分享码：" + code +
            "\n\n复制整段消息，打开好追 → 我的 → 我的歌单 → 导入歌单，粘贴后点击“导入”。";
    }

}
