using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// The manager's VIP transfer from one account to another (用户详情 → VIP转移). A confirmed transfer
/// is written to a journal before it is sent and removed once the server answers, so one cut off
/// by a crash or a lost reply is sent again with the same operation id, which the server applies
/// once.
/// </summary>
internal static class VipTransfer
{
    private static readonly HaoZhuiApiClient Client = new();

    /// <summary>One journal per manager account and source user, under the data folder.</summary>
    internal static string JournalPath(string dataDir, string account, int sourceId) =>
        Path.Combine(dataDir, "vip-transfer",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.ToLowerInvariant()))).ToLowerInvariant()[..16] + "-" + sourceId + ".json");

    /// <summary>"138****0000" for an 11-digit phone; "" for anything else.</summary>
    internal static string ObfuscatedPhone(string phone) => phone.Length == 11 ? phone[..3] + "****" + phone[7..] : "";

    /// <summary>The receiving account as the server sees it (nickname, phone, userId, vipExpireTime, vipDaysLeft...).</summary>
    internal static async Task<JsonElement> PreviewAsync(string token, string targetPhone, string targetUserId) =>
        (await Client.ManagerVipTransferAsync(token, "preview", new { targetPhone, targetUserId }).ConfigureAwait(false))
            .GetProperty("snapshot").Clone();

    /// <summary>
    /// Sends the pending journal again, or journals and sends a new transfer to the previewed
    /// account. A refusal (4xx other than 401) ends the journal; a lost reply keeps it.
    /// </summary>
    internal static async Task<Result<bool>> ExecuteAsync(string token, int sourceId, JsonElement preview, JsonElement? pending, string path)
    {
        var journal = pending ?? JsonSerializer.SerializeToElement(new
        {
            sourceId,
            targetPhone = preview.GetProperty("phone").GetString() ?? "",
            targetUserId = preview.GetProperty("userId").GetInt64(),
            targetMask = ObfuscatedPhone(preview.GetProperty("phone").GetString() ?? ""),
            operationId = Guid.NewGuid().ToString("N")
        });
        if (pending is null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, journal.GetRawText());
        }
        try
        {
            await Client.ManagerVipTransferAsync(token, "confirm", journal).ConfigureAwait(false);
        }
        catch (HaoZhuiApiClient.ApiException error) when (error.Code is >= 400 and < 500 and not 401)
        {
            File.Delete(path);
            throw;
        }
        File.Delete(path);
        return new Result<bool> { Data = true };
    }
}
