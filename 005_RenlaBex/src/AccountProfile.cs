using System.Text.Json;

namespace RenlaBex;

/// <summary>Declares the 性别 choices of the account page.</summary>
internal static class AccountProfile
{
    /// <summary>Shared 性别 labels shown in the choice.</summary>
    internal static readonly string[] Labels = ["请选择", "男性", "女性", "保密"];
    /// <summary>Remote API values corresponding to the 性别 labels.</summary>
    internal static readonly string[] Values = ["", "male", "female", "secret"];

    /// <summary>Returns the 性别 value represented by gender.</summary>
    internal static string Gender(int index) => index > 0 && index < Values.Length ? Values[index] : "";
    /// <summary>Returns the Index value.</summary>
    internal static int Index(string value) => Math.Max(0, Array.IndexOf(Values, value));
    /// <summary>Returns a friendly 性别 label.</summary>
    internal static string GenderLabel(string value) => Labels[Index(value)] is var label && label == "请选择" ? "未设置" : label;

    /// <summary>Creates a fixed 性别 choice control for the account page.</summary>
    internal static ComboBox Choice(string selected = "")
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "性别（必选）" };
        box.Items.AddRange(Labels);
        // An unknown or empty selection shows the placeholder.
        box.SelectedIndex = Index(selected);
        return box;
    }

    /// <summary>Returns the API value of a 性别 label; an unknown label gives "".</summary>
    internal static string ToCode(string? label) => Gender(Array.IndexOf(Labels, label));

    /// <summary>Selects the label of an API value in a choice made by Choice.</summary>
    internal static void SelectGender(ComboBox box, string? value) => box.SelectedIndex = Index(value ?? "");

    /// <summary>"" when the nickname can be saved, else the reason it cannot.</summary>
    internal static string ValidateNickname(string? nickname)
    {
        var text = (nickname ?? "").Trim();
        if (text.Length == 0) return "请输入昵称。";
        return text.Length < 2 ? "昵称不少于 2 个字符。" : "";
    }
}

/// <summary>The profile as the server holds it; Revision is its profileRevision.</summary>
internal sealed record AccountProfileData(string DisplayName, string Gender, long Revision)
{
    internal static AccountProfileData From(JsonElement user) => new(
        user.TryGetProperty("nickname", out var nickname) && nickname.ValueKind == JsonValueKind.String ? nickname.GetString()! : "",
        user.TryGetProperty("gender", out var gender) && gender.ValueKind == JsonValueKind.String ? gender.GetString()! : "",
        user.TryGetProperty("profileRevision", out var revision) && revision.ValueKind == JsonValueKind.Number && revision.TryGetInt64(out var number) ? number : 0);
}

/// <summary>A profile save: ExpectedRevision is the revision the edit was made against.</summary>
internal sealed class UpsertProfileRequest
{
    public string DisplayName { get; init; } = "";
    public string Gender { get; init; } = "";
    public long ExpectedRevision { get; init; }
}

/// <summary>Code is the server's refusal code ("profile_conflict" for a stale revision).</summary>
internal sealed record AccountProfileSaveResult(bool Success, AccountProfileData? Data, string Message, string Code);
