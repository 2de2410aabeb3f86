using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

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
        string DisplayName = "")
    {
        /// <summary>The bearer credential of the session, as the dialogs that send it name it.</summary>
        [JsonIgnore]
        public string AccessToken => Token;

        /// <summary>A session without a token is signed out.</summary>
        [JsonIgnore]
        public SessionStatus Status => string.IsNullOrWhiteSpace(Token) ? SessionStatus.SignedOut : SessionStatus.Active;

        /// <summary>The AI points balance the server last reported for the account.</summary>
        public long AiPoints { get; init; }

        /// <summary>Id of the last announcement the account has read on the server.</summary>
        public long AnnouncementRead { get; init; }
    }

    public enum SessionStatus
    {
        SignedOut,
        Active
    }

    /// <summary>The membership a submission is made under; the form submits as Normal.</summary>
    public enum MemberCategory
    {
        Normal
    }
}
