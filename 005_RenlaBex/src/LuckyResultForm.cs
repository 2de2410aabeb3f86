using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Shows one draw result as LuckyDrawForm.Describe words it. It closes itself once the draw
/// window stops being current, e.g. after a logout or an activity reset.
/// </summary>
internal sealed class LuckyResultForm : ThemedForm
{
    /// <summary>
    /// Polls the caller's "still current" check while the form is open.
    /// </summary>
    private readonly System.Windows.Forms.Timer guard = DesktopStateProbe.NewTimer(1000);

    internal LuckyResultForm(JsonElement result, Func<bool> current)
    {
        Text = "抽奖结果";
        AccessibleName = Text;
        ShowInTaskbar = MinimizeBox = MaximizeBox = false;
        Size = new Size(480, 300);
        MinimumSize = new Size(360, 220);
        StartPosition = FormStartPosition.CenterParent;
        // Describe separates lines with "\n", which a multiline TextBox does not break on.
        // Converting to the platform newline makes them show as separate lines.
        var text = new TextBox
        {
            Text = LuckyDrawForm.Describe(result).Replace("\n", Environment.NewLine),
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            AccessibleName = "抽奖结果",
            TabIndex = 0
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabIndex = 1, Padding = new Padding(8) };
        var ok = new Button { Text = "确定", AccessibleName = "确定", AutoSize = true, DialogResult = DialogResult.OK };
        buttons.Controls.Add(ok);
        Controls.Add(text);
        Controls.Add(buttons);
        AcceptButton = ok;
        // Enter and Esc both close the form with OK.
        CancelButton = ok;
        guard.Tick += (_, _) => { if (!current()) Close(); };
        // The guard starts only once the form is visible. Select(0, 0) puts the caret at the start
        // instead of leaving the whole text selected.
        Shown += (_, _) => { text.Focus(); text.Select(0, 0); guard.Start(); };
        FormClosed += (_, _) => guard.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned by this form and disposed with it.
        if (disposing) guard.Dispose();
        base.Dispose(disposing);
    }
}
