/*
 * Validates manager input and checks server replies for the points top-up flow. Amount and Phone
 * normalize typed text, while ValidateUser and UserRows check and show a looked-up account.
 * Preview cross-checks a top-up preview against the chosen account and amount and turns it into a
 * PendingTopup. Receipt and RecoveryState then match later replies against that record. Amounts
 * travel as units at 10000 per yuan, and each amount text from the server must equal Money's own
 * formatting; a mismatch throws InvalidDataException.
 */
using System.Text;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Record of a top-up that has not been confirmed yet. Records compare by value, so two are equal
/// only when the id, amount and recovery text all match.
/// </summary>
internal sealed record PendingTopup(string OperationId, int AmountYuan, string Recovery)
{
    internal void Validate()
    {
        // The id must be topup-, a positive number with no leading zero, a dash and 8–60 letters,
        // digits or dashes, at most 80 characters in total. The amount must be 10–100 yuan and the
        // recovery text non-blank and at most 8192 characters.
        if (OperationId is null || !System.Text.RegularExpressions.Regex.IsMatch(OperationId, @"\Atopup-[1-9][0-9]*-[A-Za-z0-9-]{8,60}\z") || OperationId.Length > 80 || AmountYuan is < 10 or > 100 || string.IsNullOrWhiteSpace(Recovery) || Recovery.Length > 8192)
            throw new InvalidDataException("待核对记录无法读取，请联系最高管理员核查，勿重复充值。");
    }
}

internal static class ManagerPoints
{
    internal static int Amount(string? text)
    {
        // The pattern admits only two or three digits, so 5 or 1000 fail before parsing; 010
        // passes it and parses to 10.
        if (!System.Text.RegularExpressions.Regex.IsMatch(text!.Trim(), @"\A[0-9]{2,3}\z") || !int.TryParse(text!.Trim(), out var value) || value is < 10 or > 100)
            throw new InvalidOperationException("请输入10至100之间的整数元金额。");
        return value;
    }

    internal static string Phone(string? text)
    {
        // Trims first, so a phone with surrounding spaces still matches the 11-digit pattern that
        // starts with 1.
        var value = text!.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, @"\A1[0-9]{10}\z"))
            throw new InvalidOperationException("请输入完整的11位手机号。");
        return value;
    }

    /// <summary>
    /// Throws InvalidDataException when the property holds JSON null; a missing property throws
    /// from GetProperty instead.
    /// </summary>
    internal static string Text(JsonElement item, string name) => item.GetProperty(name).GetString() ?? throw new InvalidDataException("返回信息不完整。");

    internal static string Money(long units)
    {
        if (units < 0) throw new InvalidDataException("金额无效。");
        // The fraction is the last four unit digits with trailing zeros dropped but at least two
        // kept. For example, 300000 units gives 3000.00 points and 30.00 yuan, and 10500 gives
        // 105.00 points and 1.05 yuan.
        var fraction = (units % 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').PadRight(2, '0');
        return $"{units / 100}.{units % 100:D2}积分（{units / 10000}.{fraction}元人民币）";
    }

    internal static string[] UserRows(JsonElement user) => [
        "用户编号：" + (user.TryGetProperty("displayNumber", out var number) ? number.GetInt64() : user.GetProperty("userId").GetInt64()),
        "昵称：" + Text(user, "nickname"),
        "手机号尾号：" + Text(user, "phoneTail")];

    internal static void ValidateUser(JsonElement user, string phone)
    {
        // Only the last four digits of the normalized phone are compared with phoneTail; for
        // example, 13800000000 needs the tail 0000.
        if (user.GetProperty("userId").GetInt64() <= 0 || Text(user, "phoneTail") != Phone(phone)[^4..])
            throw new InvalidDataException("目标账号不匹配。");
        // Read only to make sure the nickname is present and not null.
        Text(user, "nickname");
    }

    internal static PendingTopup Preview(JsonElement reply, JsonElement selected, int yuan)
    {
        var summary = reply.GetProperty("summary");
        var user = summary.GetProperty("user");
        var expectedId = selected.GetProperty("userId").GetInt64();
        // Each summary field must agree with the selected account and amount. For 30 yuan, units
        // must be 300000 and amountText must equal Money(300000).
        if (Text(summary, "action") != "topup" || user.GetProperty("userId").GetInt64() != expectedId || Text(user, "nickname") != Text(selected, "nickname") || Text(user, "phoneTail") != Text(selected, "phoneTail") || summary.GetProperty("amountYuan").GetInt32() != yuan || summary.GetProperty("units").GetInt64() != yuan * 10000L || Text(summary, "amountText") != Money(yuan * 10000L))
            throw new InvalidDataException("预览与账号或金额不符，请重新查询。");
        var result = new PendingTopup(Text(reply, "operationId"), yuan, Text(reply, "recovery"));
        result.Validate();
        // The id must also embed the expected user, so for user 41 it must start with topup-41-.
        // The confirmation text must be non-blank even though it is not kept.
        if (!result.OperationId.StartsWith("topup-" + expectedId + "-", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(Text(reply, "confirmation"))) throw new InvalidDataException("预览信息不完整。");
        return result;
    }

    internal static void Receipt(JsonElement receipt, PendingTopup pending)
    {
        // Units are checked as the amount times 10000; for example, 30 yuan requires 300000 and
        // the matching Money text.
        if (Text(receipt, "kind") != "topup" || Text(receipt, "id") != pending.OperationId || receipt.GetProperty("amountYuan").GetInt32() != pending.AmountYuan || receipt.GetProperty("units").GetInt64() != pending.AmountYuan * 10000L || Text(receipt, "unitsText") != Money(pending.AmountYuan * 10000L))
            throw new InvalidDataException("充值回执不完整或与原订单不符，请核对结果。");
    }

    internal static string RecoveryState(JsonElement reply, PendingTopup pending)
    {
        // A reply for another operation is rejected before its state is read.
        if (Text(reply, "operationId") != pending.OperationId) throw new InvalidDataException("原订单不匹配。");
        var state = Text(reply, "state");
        // A completed state must carry a receipt that matches the pending record, and pending is
        // returned as-is. not_committed must have an explicit null receipt, and any other state is
        // rejected.
        if (state == "completed") Receipt(reply.GetProperty("receipt"), pending);
        else if (state is not ("pending" or "not_committed")) throw new InvalidDataException("核对结果无效。");
        else if (state == "not_committed" && reply.GetProperty("receipt").ValueKind != JsonValueKind.Null) throw new InvalidDataException("核对结果不一致。");
        return state;
    }

    internal static string LedgerRow(JsonElement item)
    {
        var kind = Text(item, "kind");
        // An unknown kind throws instead of being shown under a vague label.
        var label = kind switch { "topup" => "充值", "reserve" => "消费预留", "settle" => "消费结算", "release" => "消费预留已释放", "reverse" => "充值冲正", "refund_hold" => "退款预留", "refund_below_cent" => "退款不足一分钱，积分保留", "refund_paid" => "退款已记账", "refund_cancel" => "退款取消，预留已释放", "resume" => "恢复豆包请求", _ => throw new InvalidDataException("明细类型未知，请重新查询。") };
        // reverse rows show the removed and absorbed amounts; other kinds show unitsText only when
        // it is present.
        var amount = kind == "reverse" ? "，撤回" + Text(item, "removedUnitsText") + "，好追承担" + Text(item, "absorbedUnitsText")
            : item.TryGetProperty("unitsText", out var units) ? "，" + units.GetString() : "";
        // Optional fields are appended in this fixed order, each only when present.
        foreach (var extra in new[] { ("requestedUnitsText", "申请"), ("cashText", "退款现金"), ("orderId", "原充值编号"), ("reason", "原因") })
            if (item.TryGetProperty(extra.Item1, out var value)) amount += "，" + extra.Item2 + "：" + value.GetString();
        // The at field holds Unix seconds and is shown in local time.
        return label + amount + "，订单编号：" + Text(item, "id") + "，时间：" + DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("at").GetInt64()).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
