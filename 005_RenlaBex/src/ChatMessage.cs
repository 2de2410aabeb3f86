/*
 * Holds one chat message as the server sends it and derives the text a list row shows for it.
 */
namespace RenlaBex;

public sealed record ChatMessage(long Id, long UserId, string Direction, string Content, long CreatedAt, string SenderLabel, string DisplayText)
{
    /// <summary>
    /// A non-blank DisplayText wins; otherwise the sender and the trimmed content are joined with a
    /// colon, and a null Content counts as empty.
    /// </summary>
    public string RowText => string.IsNullOrWhiteSpace(DisplayText)
        ? $"{SenderText}:{(Content ?? "").Trim()}"
        : DisplayText.Trim();

    /// <summary>
    /// A blank SenderLabel falls back on Direction: "admin" in any letter case gets the admin
    /// label, and any other direction gets the self label.
    /// </summary>
    public string SenderText => string.IsNullOrWhiteSpace(SenderLabel)
        ? (Direction.Equals("admin", StringComparison.OrdinalIgnoreCase) ? "管理1" : "我")
        : SenderLabel.Trim();

    /// <summary>CreatedAt (Unix seconds, as the server sends its times) in local time.</summary>
    public string SentAtText => DateTimeOffset.FromUnixTimeSeconds(CreatedAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public override string ToString() => RowText;
}

public sealed record ChatMessagesResult(IReadOnlyList<ChatMessage> Items, long LatestId);
