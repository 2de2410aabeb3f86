namespace RenlaBex;

/// <summary>
/// An announcement window for screen-reader users: the full text sits in a read-only box that
/// takes focus first, the announcement's actions follow, and Tab reaches 确定; Enter or Escape
/// closes it.
/// </summary>
internal sealed class AccessibleAnnouncementDialog : ThemedForm
{
    private readonly TextBox content;

    internal AccessibleAnnouncementDialog(string title, string text, bool topMost, IReadOnlyList<AnnouncementAction>? actions)
    {
        Text = title;
        AccessibleName = title;
        TopMost = topMost;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(600, 420);
        MinimumSize = new Size(420, 260);
        StartPosition = FormStartPosition.CenterParent;
        content = new TextBox
        {
            Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            AccessibleName = title,
            TabIndex = 0
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabIndex = 1, Padding = new Padding(8) };
        if (actions is { Count: > 0 }) AnnouncementAction.AddButtons(buttons, actions);
        var ok = new Button { Text = "确定", AccessibleName = "确定", AutoSize = true, DialogResult = DialogResult.OK, TabIndex = buttons.Controls.Count };
        buttons.Controls.Add(ok);
        Controls.Add(content);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = ok;
        Shown += (_, _) => FocusAnnouncementContentForScreenReader();
    }

    /// <summary>Puts focus and the caret at the start of the text, so a screen reader reads it from the top.</summary>
    internal void FocusAnnouncementContentForScreenReader()
    {
        ActiveControl = content;
        content.Focus();
        content.Select(0, 0);
        content.ScrollToCaret();
    }
}
