/*
 * Groups play-history records into per-artist entries without changing saved history. ArtistName
 * gives an empty name for non-music records, music videos, six listed sources, playlist contexts
 * and unknown-singer placeholders. Build keys each record by its normalized artist or by its own
 * record identity, in the order each key first appears.
 */
using System.Text;

namespace RenlaBex;

/// <summary>A lightweight artist view of saved music history.</summary>
public sealed record ListenArtistGroup(string Key, string Artist, List<PlayHistoryItem> Items)
{
    /// <summary>
    /// Record groups have an empty Artist and show their first item. Build always adds an item when
    /// it creates a group, so Items[0] exists.
    /// </summary>
    public string Label => Artist.Length > 0 ? Artist + "，" + Items.Count + " 首歌曲，进入查看" : PlayHistoryHelper.FormatHistoryListRow(Items[0]);

    /// <summary>The song's artist for a plain music record, or empty when the record is not attributed to an artist.</summary>
    public static string ArtistName(PlayHistoryItem item, Func<PlayHistoryItem, MusicSong> song)
    {
        if (!PlayHistoryHelper.IsMusicPlayHistoryItem(item) ||
            item.DetailUrl.StartsWith("musicmv://", StringComparison.OrdinalIgnoreCase) ||
            PlayHistoryHelper.ListenSource(item) is "xmla" or "qt" or "fanqie" or "tuu" or "lanren" or "vbus" ||
            PlaylistHistory.From(item.MusicContextJson) is not null ||
            PlayHistoryHelper.ListenIdentity(item).StartsWith("playlist|", StringComparison.Ordinal)) return "";
        var artist = song(item)?.Singer?.Trim() ?? "";
        return artist is "" or "未知歌手" or "未知" ? "" : artist;
    }

    /// <summary>
    /// FormKC folds full-width forms before trimming and lowercasing, so "ＡＢＣ " gives "artist|abc",
    /// the same key as "abc".
    /// </summary>
    public static string ArtistKey(string artist) => "artist|" + artist.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();

    /// <summary>Groups record copies without changing or deleting any saved history.</summary>
    public static List<ListenArtistGroup> Build(IEnumerable<PlayHistoryItem> history, Func<PlayHistoryItem, MusicSong> song, string artistScope = "")
    {
        var groups = new List<ListenArtistGroup>();
        var byArtist = new Dictionary<string, ListenArtistGroup>(StringComparer.Ordinal);
        foreach (var item in history)
        {
            var artist = ArtistName(item, song);
            // With a scope, only items whose artist key equals it pass, and items without an
            // artist are dropped.
            if (artistScope.Length > 0 && (artist.Length == 0 || ArtistKey(artist) != artistScope)) continue;
            // Clearing the artist makes each scoped item a record group, keyed by identity, so
            // copies of the same record merge.
            if (artistScope.Length > 0) artist = "";
            var key = artist.Length > 0 ? ArtistKey(artist) : "record|" + (PlayHistoryHelper.IsMusicPlayHistoryItem(item) ? PlayHistoryHelper.ListenIdentity(item) : item.Key);
            if (!byArtist.TryGetValue(key, out var group)) { byArtist[key] = group = new(key, artist, []); groups.Add(group); }
            group.Items.Add(item);
        }
        return groups;
    }
}
