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
    string VipRemainingText = "")
{
    /// <summary>The account holds the 手机号权限 level rather than 普通权限.</summary>
    public bool IsPhoneOnly { get; init; }
    /// <summary>Distinct IPs the account used yesterday, today and ever.</summary>
    public long YesterdayUsers { get; init; }
    public long TodayUsers { get; init; }
    public long AllTimeUsers { get; init; }
    /// <summary>How the VIP was opened (manager, transfer, register...) and by whom.</summary>
    public string VipActivationChannel { get; init; } = "";
    public string VipActivatedBy { get; init; } = "";
    public string ConnectionIpAddress { get; init; } = "";
    public string IpLocation { get; init; } = "";
    public string IpRangeDescription { get; init; } = "";
    public IReadOnlyList<string> RecentIpAddresses { get; init; } = [];
}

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
    int NextOffset)
{
    public bool HasMore => NextOffset >= 0;
}

public sealed record AuthResult(UserSession Session, string Message);
