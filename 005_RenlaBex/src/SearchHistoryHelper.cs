/*
 * Maintains the recent-search keyword list: keywords are trimmed, blanks are dropped, duplicates
 * are removed ignoring case, and the list is capped at a maximum count. RememberKeyword builds on
 * CleanItems to move a keyword to the front, and the same cleaning is reused for the popup and
 * page lists. The static strings supply UI text, and the records at the end carry sync requests
 * and replies.
 */
namespace RenlaBex;

public static class SearchHistoryHelper
{
    public static string SearchEditHint() => "输入电影或者电视剧名";
    public static string RecordSectionLabel() => "最近搜索";
    public static string RecordListDescription() => "最近搜索列表";
    public static string ClearRecordsButtonText() => "清空最近搜索";
    public static string ClearRecordsButtonDescription() => "清空最近搜索";
    public static string EmptyRecordText() => "";

    public static List<string> CleanItems(IEnumerable<string>? items, int maxCount)
    {
        var result = new List<string>();
        if (items == null || maxCount <= 0) return result;
        foreach (var item in items)
        {
            if (result.Count >= maxCount) break;
            var keyword = CleanKeyword(item);
            // For duplicates, the first spelling is kept. For example, [" Foo ", "foo", "", "Bar"]
            // with maxCount 2 gives ["Foo", "Bar"].
            if (keyword.Length > 0 && !result.Any(old => SameKeyword(old, keyword))) result.Add(keyword);
        }
        return result;
    }

    /// <summary>
    /// Example: items ["a", "B"], keyword " b ", maxCount 2 cleans to ["a", "B"], removes "B", then
    /// inserts "b", giving ["b", "a"].
    /// </summary>
    public static List<string> RememberKeyword(IEnumerable<string>? items, string? keyword, int maxCount)
    {
        var result = CleanItems(items, maxCount);
        var clean = CleanKeyword(keyword);
        if (clean.Length == 0 || maxCount <= 0) return result;
        // Any existing copy is removed before inserting, so the keyword takes the spelling just
        // typed and appears only once.
        result.RemoveAll(item => SameKeyword(item, clean));
        result.Insert(0, clean);
        while (result.Count > maxCount) result.RemoveAt(result.Count - 1);
        return result;
    }

    public static List<string> ClearItems(IEnumerable<string>? items) => [];

    public static List<string> PopupItems(IEnumerable<string>? items, string? currentText)
    {
        return CleanItems(items, int.MaxValue);
    }

    public static List<string> PageRows(IEnumerable<string>? items) => CleanItems(items, int.MaxValue);

    private static bool SameKeyword(string? left, string? right)
        => CleanKeyword(left).Equals(CleanKeyword(right), StringComparison.OrdinalIgnoreCase);

    private static string CleanKeyword(string? keyword) => keyword?.Trim() ?? "";
}

public sealed record SearchHistoryOperation(
    long Seq, long Base, string Scope, string Kind, string Keyword);

public sealed record SearchHistoryEntry(string Scope, string Keyword, long Revision);

public sealed record SearchHistoryRequest(
    string Client, string Epoch, List<SearchHistoryOperation> Operations);

public sealed record SearchHistoryReply(
    bool Ok, string Epoch, long Revision, long Ack, List<SearchHistoryEntry> Items);
