using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace RenlaBex;

/// <summary>
/// The last three parameters have defaults, so callers can construct a user without a sign-up time,
/// admin flag or remaining-time text.
/// </summary>
public sealed record ManagerUser(
    int Id,
    string Username,
    string Nickname,
    string Phone,
    bool IsVip,
    long VipExpireAt,
    string VipText,
    long CreatedAt = 0,
    bool IsManager = false,
    string VipRemainingText = "");

public sealed record ManagerVipHistoryItem(
    string Id,
    int UserId,
    string Phone,
    string Nickname,
    long Time,
    string Action,
    int Days,
    long OldVipExpireAt,
    long NewVipExpireAt,
    bool UserExists);

/// <summary>
/// NextOffset holds the offset for requesting the following page of history entries.
/// </summary>
public sealed record ManagerVipHistoryPage(
    IReadOnlyList<ManagerVipHistoryItem> Items,
    int NextOffset);

public sealed record AuthResult(UserSession Session, string Message);
