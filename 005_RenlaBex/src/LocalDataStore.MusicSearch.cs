namespace RenlaBex;

/// <summary>
/// The music search history as the 好听 page's search box menu and search dialog use it.
/// </summary>
public sealed partial class LocalDataStore
{
    /// <summary>
    /// What the search box menu may offer for one account's history, read at one history
    /// generation: deleting the typed keyword (when it is a record) and clearing (when any record
    /// exists).
    /// </summary>
    public sealed record MusicSearchHistoryMenuState(string Owner, int Generation, bool HasKeyword, bool HasRecords);

    public MusicSearchHistoryMenuState MusicSearchHistoryState(string owner, string keyword, int generation)
    {
        var records = SearchRecords(owner).List("music");
        var clean = (keyword ?? "").Trim();
        return new MusicSearchHistoryMenuState(owner, generation,
            clean.Length > 0 && records.Any(record => clean.Equals((record ?? "").Trim(), StringComparison.OrdinalIgnoreCase)),
            records.Count > 0);
    }

    public bool DeleteMusicSearchHistory(string keyword, string? owner = null) => DeleteMusicSearchHistory([keyword], owner);

    /// <summary>
    /// Removes the records from the owner's music history (the signed-in account's when no owner
    /// is given). False when the history file could not be written.
    /// </summary>
    public bool DeleteMusicSearchHistory(IEnumerable<string> keywords, string? owner = null)
    {
        try
        {
            SearchRecords(owner).DeleteSelected("music", keywords);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        SearchHistoryChanged?.Invoke();
        return true;
    }
}
