/*
 * Decides after each page whether an album catalog fetch should continue, and records whether the
 * gathered items fell short of, overshot or disagreed with reported totals.
 */
namespace RenlaBex;

public sealed class AlbumCatalogProgress
{
    public bool Incomplete { get; private set; }

    public int Expected { get; private set; } = -1;

    /// <summary>
    /// Returns true only when another page should be fetched; Expected stays -1 until some page
    /// reports a total. E.g. total 120, before 100, after 120 stops complete, while after 130 would
    /// stop as Incomplete.
    /// </summary>
    public bool Accept(int requested, int returned, int reportedTotal, int rawCount, int before, int after, bool lastAllowedPage)
    {
        if (returned != requested)
        {
            Incomplete = true;
            return false;
        }
        if (reportedTotal >= 0)
        {
            if (Expected >= 0 && Expected != reportedTotal) Incomplete = true;
            Expected = Math.Max(Expected, reportedTotal);
        }
        if (Expected >= 0 && after >= Expected)
        {
            Incomplete |= after != Expected;
            return false;
        }
        if (rawCount == 0)
        {
            Incomplete |= Expected >= 0 && after < Expected;
            return false;
        }
        if (after == before || lastAllowedPage)
        {
            Incomplete = true;
            return false;
        }
        return true;
    }
}
