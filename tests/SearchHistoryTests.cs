/*
 * RememberKeyword puts the trimmed keyword first, removes case-insensitive duplicates and blanks,
 * and cuts the list to the limit.
 */
namespace RenlaBex.Tests;

public class SearchHistoryTests
{
    [Fact]
    public void RememberKeywordMovesAMatchToTheFrontAndKeepsTheLimit()
    {
        var history = SearchHistoryHelper.RememberKeyword(["a", "B", "c"], " b ", 2);
        Assert.Equal(["b", "a"], history);
        Assert.Equal(["a", "B"], SearchHistoryHelper.RememberKeyword(["a", " ", "A", "B"], "  ", 5));
    }
}
