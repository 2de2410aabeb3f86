/*
 * Rebuilds the given categories, local areas and flat channel list so that each channel becomes a
 * copy tagged with a scope string, and indexes those copies. CurrentChannel then maps a channel
 * chosen earlier back to its copy in this catalog: by exact scope, id and name when it carries a
 * scope, otherwise by id and name only when that pair occurs once.
 */
namespace RenlaBex;

public sealed record LiveChannel(
    string Name,
    IReadOnlyList<string> LookupNames,
    IReadOnlyList<LiveLine> Lines,
    bool IsRadio = false,
    string LiveChannelId = "",
    string PageUrl = "")
    {
        /// <summary>
        /// Empty until LiveCatalog sets "category:" or "area:" plus the container name, or
        /// "search"; CurrentChannel treats empty as unscoped.
        /// </summary>
        internal string CatalogScope { get; init; } = "";
        public string DisplayText => Lines.Count > 0
            ? $"{Name}，{Lines.Count} 条线路"
            : Name;
    }

public sealed record LiveCategory(
    string Name,
    string Subtitle,
    IReadOnlyList<LiveChannel> Channels,
    bool IsLocalRoot = false,
    bool IsRadioRoot = false)
{
    public string DisplayText => string.IsNullOrWhiteSpace(Subtitle)
        ? Name
        : Name + Environment.NewLine + Subtitle;
}

public sealed record LiveLocalArea(string Name, IReadOnlyList<LiveChannel> Channels)
{
    public string DisplayText => $"{Name}{Environment.NewLine}{Channels.Count} 个频道";
}

public sealed record LiveCatalog
{
    private readonly Dictionary<(string Scope, string Id, string Name), LiveChannel> _channelsByEntry = new();
    /// <summary>
    /// A null value marks an (id, name) pair seen more than once, so unscoped lookups return null
    /// instead of picking one.
    /// </summary>
    private readonly Dictionary<(string Id, string Name), LiveChannel?> _unambiguousChannels = new();

    public LiveCatalog(
        IReadOnlyList<LiveCategory> Categories,
        IReadOnlyList<LiveLocalArea> LocalAreas,
        IReadOnlyList<LiveChannel> AllChannels,
        int EnabledSourceCount,
        int LoadedSourceCount)
    {
        // Keyed by reference, so AllChannels reuses the scoped copy of the very same instance
        // placed in a category or area, while value-equal but separate instances get their own
        // "search" entry.
        var searchEntries = new Dictionary<LiveChannel, LiveChannel>(ReferenceEqualityComparer.Instance);
        LiveChannel Scoped(LiveChannel channel, string scope)
        {
            var scoped = channel with { CatalogScope = scope };
            // Add throws if one scope holds two channels with the same id and name.
            _channelsByEntry.Add((scope, scoped.LiveChannelId, scoped.Name), scoped);
            var nameKey = (scoped.LiveChannelId, scoped.Name);
            // The second sighting of a pair turns its value to null, and later sightings keep it
            // null because TryAdd still fails.
            if (!_unambiguousChannels.TryAdd(nameKey, scoped))
                _unambiguousChannels[nameKey] = null;
            searchEntries.TryAdd(channel, scoped);
            return scoped;
        }
        this.Categories = Categories.Select(c => c with
        {
            Channels = c.Channels.Select(ch => Scoped(ch, "category:" + c.Name)).ToArray()
        }).ToArray();
        this.LocalAreas = LocalAreas.Select(a => a with
        {
            Channels = a.Channels.Select(ch => Scoped(ch, "area:" + a.Name)).ToArray()
        }).ToArray();
        // Runs after categories and areas so searchEntries is already filled.
        this.AllChannels = AllChannels.Select(ch => searchEntries.TryGetValue(ch, out var scoped)
            ? scoped
            : Scoped(ch, "search")).ToArray();
        this.EnabledSourceCount = EnabledSourceCount;
        this.LoadedSourceCount = LoadedSourceCount;
    }
    public IReadOnlyList<LiveCategory> Categories { get; }
    public IReadOnlyList<LiveLocalArea> LocalAreas { get; }
    public IReadOnlyList<LiveChannel> AllChannels { get; }
    public int EnabledSourceCount { get; }
    public int LoadedSourceCount { get; }
    internal LiveChannel? CurrentChannel(LiveChannel selected)
    {
        if (selected.CatalogScope.Length == 0)
            return _unambiguousChannels.GetValueOrDefault((selected.LiveChannelId, selected.Name));
        return _channelsByEntry.GetValueOrDefault((
            selected.CatalogScope, selected.LiveChannelId, selected.Name));
    }
}
