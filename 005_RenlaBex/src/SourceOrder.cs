/*
 * Records which known source ids the user picked, in pick order; Result puts those first, then
 * every other available id once.
 */
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class SourceOrder
{
    private readonly string[] _current;
    private readonly List<string> _selected = [];
    internal SourceOrder(IEnumerable<string> current) => _current = [.. current];
    internal void Select(string id, bool selected)
    {
        if (!_current.Contains(id, StringComparer.Ordinal)) return;
        if (!selected) _selected.Remove(id);
        else if (!_selected.Contains(id)) _selected.Add(id);
    }
    /// <summary>
    /// Returns 1-based pick order, or 0 if not picked.
    /// </summary>
    internal int Position(string id) => _selected.IndexOf(id) + 1;
    internal string[] Result() => Merge(_current, _selected);
    /// <summary>
    /// Preferred ids that are null or unavailable are dropped. For example, available [a,b,c] with
    /// preferred [c,x,a] gives [c,a,b].
    /// </summary>
    internal static string[] Merge(IEnumerable<string> available, IEnumerable<string>? preferred)
    {
        var defaults = available.Distinct(StringComparer.Ordinal).ToArray();
        return (preferred ?? []).Where(id => id is not null && defaults.Contains(id, StringComparer.Ordinal))
            .Concat(defaults).Distinct(StringComparer.Ordinal).ToArray();
    }
}
