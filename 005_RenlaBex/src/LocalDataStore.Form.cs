using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The members the main window calls beside the ones above: playback checkpoints against the
/// progress lists and search records by owner.
/// </summary>
public sealed partial class LocalDataStore
{
    private readonly object _searchBindingLock = new();
    private readonly Dictionary<string, int> _searchBindingGenerations = new(StringComparer.Ordinal);

    /// <summary>What the music search box menu offers for a keyword: delete it, clear the list.</summary>
    public sealed record MusicSearchHistoryMenuState(string Owner, string Keyword, int Generation, bool CanDelete, bool CanClear);

    /// <summary>
    /// The write version of the progress list the item belongs to, read before a checkpoint so the
    /// checkpoint is dropped if the list changed meanwhile; null without a signed-in owner.
    /// </summary>
    internal long? HistoryProgressVersion(string? owner, PlayHistoryItem item)
    {
        lock (_historyLock)
        {
            return string.IsNullOrWhiteSpace(owner) ? null
                : ListenProgress(owner, watch: !PlayHistoryHelper.IsMusicPlayHistoryItem(item))?.WriteVersion;
        }
    }

    /// <summary>
    /// Saves a periodic playback position. It only updates a record that is still listed, so a
    /// record deleted during playback does not come back.
    /// </summary>
    internal void SaveHistoryCheckpoint(string? owner, PlayHistoryItem item, long? progressVersion) =>
        UpsertHistoryItem(item, listenOwner: owner ?? "", requireExistingListen: true, progressVersion: progressVersion);

    public bool DeleteMusicSearchHistory(string keyword) => DeleteMusicSearchHistory([keyword]);

    /// <summary>Deletes music search records; false when the records could not be written.</summary>
    public bool DeleteMusicSearchHistory(IEnumerable<string> keywords)
    {
        try
        {
            DeleteSearchRecords("music", keywords);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            return false;
        }
    }

    public MusicSearchHistoryMenuState MusicSearchHistoryState(string owner, string keyword, int generation)
    {
        var records = SearchRecords(owner).List("music");
        var identity = SearchHistoryStore.Identity(keyword);
        return new(owner, keyword, generation, records.Any(record => SearchHistoryStore.Identity(record) == identity), records.Count > 0);
    }

    /// <summary>
    /// The generation of an owner's video search records: it moves each time the whole list is
    /// cleared here, so a delete prepared against the list shown before is dropped.
    /// </summary>
    public int BindingGenerationFor(string owner)
    {
        lock (_searchBindingLock)
        {
            return _searchBindingGenerations.TryGetValue(owner, out var generation) ? generation : 0;
        }
    }

    /// <summary>The owner's video search records, or none when the generation is no longer current.</summary>
    public List<string> LoadSearchHistory(string owner, int generation) =>
        generation == BindingGenerationFor(owner) ? SearchRecords(owner).List("video") : [];

    public Task DeleteSearchHistoryAsync(string keyword, string owner, int generation) =>
        RemoveSearchHistoryAsync(keyword, owner, generation);

    /// <summary>Deletes one video search record of the owner, or all of them for an empty keyword.</summary>
    public Task RemoveSearchHistoryAsync(string keyword, string owner, int generation) => Task.Run(() =>
    {
        lock (_searchBindingLock)
        {
            if (generation != BindingGenerationFor(owner)) return;
            if (keyword.Length > 0)
            {
                SearchRecords(owner).DeleteSelected("video", [keyword]);
            }
            else
            {
                SearchRecords(owner).Change("video", "clear");
                _searchBindingGenerations[owner] = generation + 1;
            }
        }
        SearchHistoryChanged?.Invoke();
    });

    /// <summary>
    /// Saves the account's announcement switch into the stored settings; false when it could not
    /// be saved.
    /// </summary>
    public bool SaveAccountPreferences(string owner, bool suppressed)
    {
        try
        {
            lock (settingsWriteGate)
            {
                SaveSettings(AnnouncementPreferences.SetSuppressed(LoadSettings(), owner, suppressed));
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return false;
        }
    }
}
