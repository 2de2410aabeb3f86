namespace RenlaBex;

internal static class VipStatusDisplay
{
    /// <summary>
    /// The membership line for a verified session. The verified expiry decides the text, so the
    /// server's vipText label cannot make a lapsed or ordinary account read as a member. Expiries
    /// from 2100-01-01 (4102444800) on read as permanent.
    /// </summary>
    internal static string Format(bool isVip, long expiry, string? vipText, long nowSeconds)
    {
        if (!isVip || expiry <= nowSeconds) return "普通用户";
        return expiry >= 4102444800
            ? "VIP 尊享中，永久有效"
            : "VIP 尊享中，有效期至：" + DateTimeOffset.FromUnixTimeSeconds(expiry).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }
}
