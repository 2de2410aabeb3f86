using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Checks the paid chat rules without a window or network: which models are paid, when a receipt
/// closes a pending request, the ledger text, the source addresses offered for opening and the
/// pending-request journal. Each passed check prints name=True; the first failure prints its name
/// and gives exit code 1.
/// </summary>
internal static class AiPaidChatSelfCheck
{
    /// <summary>
    /// Throws with the check's name, so Run stops at the first failure and prints that name as
    /// name=False.
    /// </summary>
    static void Check(bool value, string name) { if (!value) throw new InvalidOperationException(name); Console.WriteLine($"{name}=True"); }
    /// <summary>
    /// True when the action throws any exception.
    /// </summary>
    static bool Reject(Action action) { try { action(); return false; } catch { return true; } }
    static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    internal static int Run()
    {
        // A new GUID per run keeps separate runs from sharing one journal file.
        var path = Path.Combine(Path.GetTempPath(), "pririria-paid-chat-check-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Check(AiPaidChat.IsPaid(AiPaidChat.Models[0]) && AiPaidChat.IsPaid(AiPaidChat.Models[1]) && !AiPaidChat.IsPaid("glm-4-flash"), "paidModels");
            Check(AiPaidChat.ModelName(AiPaidChat.Models[0]) == "豆包 Pro（收费）" && AiPaidChat.ModelName("glm-4-flash") == "glm-4-flash", "paidModelNames");
            var pending = new PaidChatPending("req-0123456789abcdef", "recovery", 3);
            JsonElement Receipt(string state, string funds, long? charge, string requestId = "req-0123456789abcdef") => Json(new
            {
                requestId, conversationId = 3L, model = AiPaidChat.Models[0], state, fundsState = funds, reservedUnits = 500L,
                chargeUnits = charge, content = "答", reservedText = "5.00积分", chargeText = "1.20积分"
            });
            // Settled and released receipts close the pending request; a held one returns false so
            // the journal stays.
            Check(AiPaidChat.Receipt(Receipt("usage_confirmed", "settled", 120), pending), "settledReceiptIsFinal");
            Check(AiPaidChat.Receipt(Receipt("no_charge", "released", 0), pending), "releasedReceiptIsFinal");
            Check(!AiPaidChat.Receipt(Receipt("pending_usage", "held", null), pending), "heldReceiptKeepsJournal");
            Check(Reject(() => AiPaidChat.Receipt(Receipt("usage_confirmed", "settled", 120, "req-fedcba9876543210"), pending)), "otherRequestRejected");
            // Each of these must throw: a charge of 501 against 500 reserved, a release that still
            // charges 1, and confirmed usage whose funds are still held.
            Check(Reject(() => AiPaidChat.Receipt(Receipt("usage_confirmed", "settled", 501), pending))
                && Reject(() => AiPaidChat.Receipt(Receipt("release_due", "released", 1), pending))
                && Reject(() => AiPaidChat.Receipt(Receipt("usage_confirmed", "held", null), pending)), "inconsistentChargeRejected");
            Check(AiPaidChat.ReceiptText(Receipt("pending_usage", "held", null)) == "待结算；预留：5.00积分；扣费：待结算", "heldReceiptText");
            // Units are hundredths: 1234 is +12.34 and 5000 is 50.00. Time 0 prints as 08:00:00
            // only where local time is UTC+8.
            Check(AiPaidChat.LedgerRow(Json(new { kind = "topup", units = 1234L, balanceUnits = 5000L, at = 0L }))
                == "充值; 积分: +12.34; 剩余: 50.00; 时间: 1970/1/1 08:00:00", "ledgerTopupRow");
            // With no balanceUnits, the balance text falls back to 暂未提供.
            Check(AiPaidChat.LedgerRow(Json(new { kind = "settle", units = 250L, at = 0L, request = new { model = AiPaidChat.Models[1], search = true, thinking = "enabled" } }))
                .StartsWith("聊天AI 豆包 2.1 Turbo 联网深度思考; 积分: -2.50; 剩余: 暂未提供", StringComparison.Ordinal), "ledgerSettleRow");
            // Rejected here: a script scheme, an address with user info, and a backslash after the
            // host.
            Check(AiPaidChat.SafeSourceUrl("https://example.com/a?b=1") && !AiPaidChat.SafeSourceUrl("javascript:alert(1)")
                && !AiPaidChat.SafeSourceUrl("https://user@example.com/") && !AiPaidChat.SafeSourceUrl("https://example.com\\a"), "safeSourceUrls");
            var journal = new PaidChatJournal(path);
            var saved = journal.Save(pending);
            // Save returns the stored record with AutoRecoverUntil set, and Read must return an
            // equal record.
            Check(journal.Exists && saved.AutoRecoverUntil > 0 && journal.Read() == saved, "journalRoundTrip");
            Check(Reject(() => journal.Save(pending with { RequestId = "req-fedcba9876543210" })), "journalHoldsOnePending");
            // Clear with a record that differs only in ConversationId must throw and leave the
            // file in place.
            Check(Reject(() => journal.Clear(saved with { ConversationId = 4 })) && journal.Exists, "journalClearsOnlySameRequest");
            journal.Clear(saved);
            Check(!journal.Exists, "journalCleared");
            Check(Reject(() => journal.Save(new PaidChatPending("short", "recovery", 3))), "journalRejectsBadRequestId");
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{ex.Message}=False");
            return 1;
        }
        finally
        {
            // Also removes the .lock file beside the journal. Failures here are ignored so they
            // cannot change the exit code.
            try { File.Delete(path); File.Delete(path + ".lock"); } catch { }
        }
    }
}
