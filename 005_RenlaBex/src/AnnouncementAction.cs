/*
 * Turns the optional "actions" array of an announcement JSON item into validated copy, link and qq
 * actions, and builds the buttons for them in a flow panel. Parse drops malformed rows, and
 * OpenTarget checks the value again before anything is started, only on a button click. Copy and
 * open failures are reported through a status label appended after all buttons, which also updates
 * the panel's accessible description.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>One bounded notice action. Remote text is display/copy data only.</summary>
public sealed record AnnouncementAction(string Kind, string Label, string Value)
{
    /// <summary>
    /// 5 to 12 digits with no leading zero; \A and \z anchor the whole string, so a trailing
    /// newline fails where $ would accept it.
    /// </summary>
    internal static bool ValidQq(string value)
        => Regex.IsMatch(value, @"\A[1-9][0-9]{4,11}\z");

    /// <summary>
    /// Empty for copy actions or values that fail validation, and the click handler then starts
    /// nothing; a qq value is turned into the link built by a CustomerSupport.Entry.
    /// </summary>
    internal string OpenTarget => Kind == "qq" && ValidQq(Value)
        ? new CustomerSupport.Entry("announcement", Label, "qq", Value, [], "", "", "").Link
        : Kind == "link" && ValidLink(Value) ? Value : "";

    /// <summary>
    /// Only absolute http or https URLs of up to 2048 characters, with a host and no user info, and
    /// free of whitespace, backslashes and control characters.
    /// </summary>
    internal static bool ValidLink(string value)
        => value.Length <= 2048 && !Regex.IsMatch(value, @"[\s\\\x00-\x1F\x7F]")
        && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
        && uri.Scheme is "https" or "http" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;

    internal static IReadOnlyList<AnnouncementAction> Parse(JsonElement item)
    {
        var actions = new List<AnnouncementAction>();
        // A missing property, a non-array value or more than 20 entries all yield an empty list
        // rather than a partial one.
        if (!item.TryGetProperty("actions", out JsonElement array)
            || array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > 20) return actions;
        foreach (JsonElement row in array.EnumerateArray())
        {
            // Non-object rows and non-string fields read as "", which then fails the length check
            // so the row is skipped.
            static string Text(string name, JsonElement row) => row.ValueKind == JsonValueKind.Object
                && row.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
            string kind = Text("kind", row), label = Text("label", row), value = Text("value", row);
            // After trimming, labels must be 1 to 40 characters and values 1 to 4000; rows of
            // unknown kinds are dropped silently.
            if (label.Length is > 40 or 0 || value.Length is > 4000 or 0 || value.Contains('\0')) continue;
            if (kind == "copy" || kind == "link" && ValidLink(value)
                || kind == "qq" && ValidQq(value)) actions.Add(new(kind, label, value));
        }
        return actions;
    }

    internal static void AddButtons(FlowLayoutPanel panel, IReadOnlyList<AnnouncementAction> actions)
    {
        // Finds the ActionStatus label appended after the loop, so it works for clicks that come
        // after this method has returned.
        void SetStatus(string value)
        {
            panel.AccessibleDescription = value;
            panel.Controls.OfType<ActionStatus>().Last().Report(value);
        }
        void CopyText(string value)
        {
            // A busy clipboard or a non-STA thread is reported through the status label instead of
            // being thrown.
            try { Clipboard.SetText(value); SetStatus("已复制"); }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
            { SetStatus("复制失败，请重试。"); }
        }
        foreach (AnnouncementAction action in actions)
        {
            // TabIndex set to the current control count keeps the tab order the same as the
            // insertion order.
            Button primary = new(){Text = action.Label, AutoSize = true, MinimumSize = new(100, 34),
                AccessibleName = action.Label + (action.Kind == "copy" ? "，复制内容" : action.Kind == "qq" ? "，打开QQ资料卡" : "，打开链接"),
                TabIndex = panel.Controls.Count};
            primary.Click += (_, _) =>
            {
                if (action.Kind == "copy") { CopyText(action.Value); return; }
                string? target = action.OpenTarget;
                if (target is { Length: > 0 })
                {
                    // Explicit primary choice; protocol/scheme and QQ number were
                    // parsed before this point and nothing is auto-opened.
                    try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    { SetStatus(action.Kind == "qq" ? "无法打开QQ资料卡，请确认已安装QQ；也可复制QQ号后手动联系。"
                        : "无法打开链接，请复制链接后手动打开。"); }
                }
            };
            panel.Controls.Add(primary);
            // Link and qq actions also get a second button that copies the raw value, for cases
            // where opening fails.
            if (action.Kind is "link" or "qq")
            {
                Button copy = new(){Text = (action.Kind == "qq" ? "复制QQ号：" : "复制链接：") + action.Label, AutoSize = true,
                    MinimumSize = new(100, 34), TabIndex = panel.Controls.Count};
                copy.Click += (_, _) => CopyText(action.Value);
                panel.Controls.Add(copy);
            }
        }
        panel.Controls.Add(new ActionStatus { AutoSize = true, TabStop = false });
    }

    private sealed class ActionStatus : Label
    {
        internal void Report(string value)
        {
            Text = value;
            BusinessNotice.Speak(this, value);
        }
    }
}
