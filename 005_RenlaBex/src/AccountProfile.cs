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
}
