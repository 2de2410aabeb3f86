using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The account calls of the 我的 page and the manager centre: registration and password reset by
/// SMS code, the account's secondary devices, and the manager's user list, secondary devices and
/// VIP transfer.
/// </summary>
public sealed partial class HaoZhuiApiClient
{
    /// <summary>Asks the server to text a registration code to the phone.</summary>
    public async Task SendRegisterCodeAsync(string phone, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "/api/auth/register-code", new { phone }, "", cancellationToken).ConfigureAwait(false);

    /// <summary>Creates the account; returns the server's message (the new account still logs in by itself).</summary>
    public async Task<string> RegisterAsync(string nickname, string password, string phone, string code, string gender,
        CancellationToken cancellationToken = default) =>
        Text(await SendAsync(HttpMethod.Post, "/api/auth/register", new { nickname, password, phone, code, gender }, "",
            cancellationToken).ConfigureAwait(false), "message", "注册成功。");

    public async Task SendPasswordResetCodeAsync(string phone, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "/api/auth/password-reset-code", new { phone }, "", cancellationToken).ConfigureAwait(false);

    public async Task ResetPasswordAsync(string phone, string code, string password, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "/api/auth/password-reset", new { phone, code, password }, "", cancellationToken).ConfigureAwait(false);

    /// <summary>The signed-in account's own secondary devices (read only; the manager changes them).</summary>
    public async Task<SecondaryDeviceOptions> GetSecondaryDeviceOptionsAsync(UserSession session, CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/account/secondary-devices", null, session.Token, cancellationToken).ConfigureAwait(false);
        var items = root.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => item.Clone()).ToList() : [];
        return new SecondaryDeviceOptions(Text(root, "currentDuration", "无"), Text(root, "upgradeDuration", "无"),
            Text(root, "upgradePrice", "—"), items);
    }

    /// <summary>One page of users; name filters by nickname or phone. Refused for accounts without manager rights.</summary>
    public async Task<IReadOnlyList<ManagerUser>> ManagerListUsersAsync(UserSession session, int limit, int offset, string name,
        CancellationToken cancellationToken = default)
    {
        var root = await SendAsync(HttpMethod.Get, "/api/manager/users?limit=" + limit + "&offset=" + offset + "&name=" +
            Uri.EscapeDataString(name), null, session.Token, cancellationToken).ConfigureAwait(false);
        return root.TryGetProperty("users", out var users) && users.ValueKind == JsonValueKind.Array
            ? users.EnumerateArray().Select(user => ManagerUserFrom(user, nested: false)).ToList() : [];
    }

    /// <summary>A user's secondary device slots and the main account's expiry, as the server holds them.</summary>
    public Task<JsonElement> ManagerSecondaryDevicesAsync(UserSession session, string phone, int userId, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/manager/secondary-devices", new { userId, phone }, session.Token, cancellationToken);

    /// <summary>
    /// action is "extend" (days, -1 = follow the main account's VIP), "update" (platform) or
    /// "cancel"; id names the slot.
    /// </summary>
    public Task<JsonElement> ManagerSecondaryDeviceMutationAsync(UserSession session, string phone, int userId, string action, string id,
        string platform = "", int days = 0, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/manager/secondary-devices/" + action, new { userId, phone, id, platform, days }, session.Token,
            cancellationToken);

    /// <summary>action is "preview" or "confirm"; the request is sent as given, the reply returned whole.</summary>
    public Task<JsonElement> ManagerVipTransferAsync(string token, string action, object request, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, "/api/manager/vip-transfer/" + action, request, token, cancellationToken);
}

/// <summary>Items are the server's device rows (label, platform, online, remainingText).</summary>
public sealed record SecondaryDeviceOptions(string CurrentDuration, string UpgradeDuration, string UpgradePrice, List<JsonElement> Items);
