/*
 * Immutable records that carry video search results, search pages and episodes between search and
 * playback code.
 */
using System.Collections.Generic;

namespace RenlaBex;

public sealed record VideoResult(string Title, string Url, string Summary = "", string SourceId = "", bool IsOfficial = false)
{
    /// <summary>
    /// Joins the title and summary with a Chinese full stop, or shows the title alone if the
    /// summary is blank.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Summary) ? Title : $"{Title}。{Summary}";
}

public sealed record VideoSearchPageResult(
    IReadOnlyList<VideoResult> Items,
    int Page,
    bool HasNext);

public sealed record Episode(string Name, string Url, string SourceId = "", bool IsOfficial = false);
