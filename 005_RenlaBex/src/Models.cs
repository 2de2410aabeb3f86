/*
 * Immutable records carry data between parts of the app: named source lines with their episodes,
 * source test results, update details and announcements. They hold values only, except one
 * computed property that formats an announcement's creation timestamp.
 */
namespace RenlaBex;

public sealed record SourceLine(string Name, IReadOnlyList<Episode> Episodes, string SourceId = "", bool IsOfficial = false);
public sealed record SourceTestResult(string Status, double SortValue)
{
    /// <summary>
    /// One shared instance with an empty status and a sort value of 9999; records are immutable, so
    /// it can be reused.
    /// </summary>
    public static readonly SourceTestResult Empty = new("", 9999);
}
/// <summary>
/// The last three parameters default to empty strings, so callers may omit them.
/// </summary>
public sealed record UpdateInfo(
    string VersionName,
    int VersionCode,
    bool ForceUpdate,
    string Title,
    string Message,
    IReadOnlyList<string> Changelog,
    string DownloadUrl,
    long PackageSize,
    string PackageSha256,
    string ServerDate = "",
    string StartupUnavailableTitle = "",
    string StartupUnavailableMessage = "");
public sealed record AnnouncementItem(
    long Id,
    string Kind,
    string Title,
    string Content,
    long CreatedAt,
    long StartAt,
    long EndAt,
    IReadOnlyList<AnnouncementAction>? Actions = null)
{
    /// <summary>When it was published (CreatedAt), in local time, as the 公告栏 lists it.</summary>
    internal string Time => DateTimeOffset.FromUnixTimeSeconds(CreatedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
}
