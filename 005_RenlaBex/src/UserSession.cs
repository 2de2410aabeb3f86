using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex
{
    /// <summary>
    /// Membership fields default to off, zero and empty, so a session built without them reads as
    /// non-member.
    /// </summary>
    public sealed record UserSession(
        string Username,
        string Nickname,
        string Token,
        string RefreshToken,
        long ExpiresAt,
        bool IsVip = false,
        long VipExpireAt = 0,
        string VipText = "",
        bool CanManageVip = false,
        string DisplayName = "");
}
