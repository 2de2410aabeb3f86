/*
 * Shows a message box that follows the dark theme. In dark mode, the OK, OKCancel and YesNo button
 * sets are built as a custom dialog from a text box, an optional icon and a row of buttons. Every
 * other case is passed to the standard MessageBox. The result is converted so callers get the same
 * DialogResult values as from MessageBox.
 */
namespace RenlaBex;
internal static class ThemedMessageBox {
    internal static DialogResult Show(
        string text,
        string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1
    ) =>
        Show(null, text, caption, buttons, icon, defaultButton);
    internal static DialogResult Show(
        IWin32Window? owner,
        string text,
        string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1
    ) {
        // Other button sets, such as YesNoCancel, and every light-mode call use the native box.
        if (
            !DesktopTheme.UseDark
            || buttons is not (
                MessageBoxButtons.OK
                or MessageBoxButtons.OKCancel
                or MessageBoxButtons.YesNo
            )
        ) {
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
        // The using declaration disposes the form after ShowDialog returns.
        using var form = new ThemedForm {
            Text = caption,
            AccessibleName = caption,
            ShowInTaskbar = false,
            MinimizeBox = false,
            AutoScaleMode = AutoScaleMode.Font,
            MaximizeBox = false,
            Size = new Size(560, 300),
            MinimumSize = new Size(420, 240),
            StartPosition = FormStartPosition.CenterParent
        };
        // A read-only multiline text box lets long messages scroll and lets the user select and
        // copy the text.
        var message = new TextBox {
            Text = text,
            ReadOnly = true,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            AccessibleName = "提示内容",
            TabIndex = 0
        };
        var panel = new FlowLayoutPanel {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            TabStop = false,
            TabIndex = 1,
            Padding = new Padding(8)
        };
        (string Text, DialogResult Result)[] buttonSpecs = buttons switch {
            MessageBoxButtons.YesNo => [("是", DialogResult.Yes), ("否", DialogResult.No)],
            MessageBoxButtons.OKCancel => [("确定", DialogResult.OK), ("取消", DialogResult.Cancel)],
            _ => [("确定", DialogResult.OK)]
        };
        foreach (var spec in buttonSpecs) {
            // TabIndex is the count before this button is added, so the buttons are numbered 0 and
            // 1 in order.
            panel.Controls.Add(new Button {
                Text = spec.Text,
                AccessibleName = spec.Text,
                AutoSize = true,
                TabIndex = panel.Controls.Count,
                DialogResult = spec.Result
            });
        }
        // The MessageBoxDefaultButton values step by 0x100. For example, Button2 gives 0x100 /
        // 0x100 = 1, which is the second button. Button3 gives 2, which is clamped to the last
        // button.
        var selected = (Button)panel.Controls[Math.Clamp((int)defaultButton / 0x100, 0, panel.Controls.Count - 1)];
        form.AcceptButton = selected;
        // The last button is OK, Cancel or No, so Esc behaves like it does in the native box.
        form.CancelButton = (Button)panel.Controls[panel.Controls.Count - 1];

        Icon? iconImage = icon switch {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Question => SystemIcons.Question,
            MessageBoxIcon.Information => SystemIcons.Information,
            _ => null
        };
        using Bitmap? iconBitmap = iconImage?.ToBitmap();
        // The Fill text box is added first, so the icon and button panel added after it are docked
        // first and the text takes the space that remains.
        form.Controls.Add(message);
        if (iconBitmap is not null) {
            form.Controls.Add(new PictureBox {
                Image = iconBitmap,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Dock = DockStyle.Left,
                Width = 54,
                TabStop = false,
                AccessibleName = icon switch {
                    MessageBoxIcon.Error => "错误",
                    MessageBoxIcon.Warning => "警告",
                    MessageBoxIcon.Question => "确认",
                    _ => "提示"
                }
            });
        }
        form.Controls.Add(panel);
        // Focuses the default button only after the form is shown, because focus cannot be set
        // before the form is visible.
        form.Shown += (_, _) => selected.Focus();
        var result = form.ShowDialog(owner);
        // Closing a YesNo dialog with its title-bar button returns Cancel, which is reported as
        // No.
        return buttons == MessageBoxButtons.YesNo && result == DialogResult.Cancel
            ? DialogResult.No
            : result;
    }
}
