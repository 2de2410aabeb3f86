namespace RenlaBex;

/// <summary>
/// The skip rules last fetched from the server, with the user's own edits applied at once. One
/// refresh runs at a time; its token is the edit count when it began, and a list that arrives
/// after a later edit is dropped, so an older server list never undoes a newer edit. Refreshes
/// complete on worker threads while the UI reads, hence the lock.
/// </summary>
public sealed class PlaybackRuleCache
{
    private readonly object _gate = new();
    private List<PlaybackSkipRule> _rules = [];
    private long _editVersion;
    private bool _refreshing;

    public bool TryBeginRefresh(out long token)
    {
        lock (_gate)
        {
            token = _editVersion;
            if (_refreshing) return false;
            _refreshing = true;
            return true;
        }
    }

    /// <summary>
    /// Ends the running refresh. A failed fetch (null) keeps the cached rules. Returns true only
    /// when the fetched list replaced them.
    /// </summary>
    public bool CompleteRefresh(IReadOnlyList<PlaybackSkipRule>? rules, long token)
    {
        lock (_gate)
        {
            _refreshing = false;
            if (rules is null || token != _editVersion) return false;
            _rules = [.. rules];
            return true;
        }
    }

    /// <summary>
    /// Replaces every cached rule for the same show with the edited one, or only removes them
    /// when it was deleted.
    /// </summary>
    public void RememberEdit(PlaybackSkipRule rule, bool deleted)
    {
        lock (_gate)
        {
            _editVersion++;
            var rules = _rules.Where(existing => !PlaybackSkipRuleConfig.SameRuleTarget(existing, rule)).ToList();
            if (!deleted) rules.Add(rule);
            _rules = rules;
        }
    }

    public PlaybackSkipRule? Find(string? detailUrl, string? videoTitle)
    {
        lock (_gate)
        {
            return PlaybackSkipRuleConfig.FindBestRule(_rules, detailUrl, videoTitle);
        }
    }
}
