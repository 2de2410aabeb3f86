/*
 * Builds scrollable single-column pages from a TableLayoutPanel whose row order follows the order
 * controls are added. AddUserCenterContent places the caller's controls in an existing form and
 * puts the contact control just before the last row. It also grows read-only multiline text boxes
 * to fit their text. Create builds a new CommandKeyForm from a read-only text box, a contact
 * control made by the caller's delegate, and buttons chosen by the update and consent flags. Both
 * number tab stops from zero in row order.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenlaBex;

internal static class CustomerSupportPages
{
    internal static void AddUserCenterContent(Form page, Control contacts, params Control[] rows)
    {
        // The layout is docked top with AutoSize, so it grows with its rows and the form scrolls
        // instead of clipping them.
        page.AutoScroll = true;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(16),
            TabStop = false
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Contacts goes just before the last row: rows a, b, c give a, b, contacts, c. With no
        // rows, Take(-1) and TakeLast(1) are both empty, so contacts is the only control.
        var ordered = rows.Take(rows.Length - 1).Append(contacts).Concat(rows.TakeLast(1));
        foreach (var control in ordered)
        {
            control.Dock = DockStyle.Top;
            // This reads the count before the add, so tab indices run 0, 1, 2 in row order.
            control.TabIndex = layout.Controls.Count;
            control.Margin = new Padding(0, 0, 0, 8);
            if (control is Button) { control.AutoSize = true; control.MinimumSize = new Size(0, 36); }
            if (control is TextBox text && text.ReadOnly && text.Multiline)
            {
                void fit()
                {
                    // Clamped to 1 so a text box that has not been laid out yet is never measured
                    // at zero or negative width.
                    int width = Math.Max(1, text.ClientSize.Width);
                    var measured = TextRenderer.MeasureText(text.Text, text.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                    // Eight pixels are added to the wrapped text height, and the result is never
                    // less than one line. Setting Height raises SizeChanged, which runs fit again;
                    // the inequality check ends that loop because the second pass computes the
                    // same height.
                    int height = Math.Max(text.Font.Height + 8, measured.Height + 8);
                    if (text.Height != height)
                        text.Height = height;
                }
                // fit runs only on these events, not once at registration.
                text.SizeChanged += (_, _) => fit();
                text.FontChanged += (_, _) => fit();
                text.TextChanged += (_, _) => fit();
            }
            // RowCount++ yields the old count, so each control lands in the next empty row.
            layout.Controls.Add(control, 0, layout.RowCount++);
        }
        page.Controls.Add(layout);
    }
    internal static CommandKeyForm Create(string title, string content, string placement,
        Func<Form, string, Control> contacts, bool update = false, bool consent = false)
    {
        var page = new CommandKeyForm
        {
            Text = title,
            Width = 600,
            Height = 560,
            MinimumSize = new Size(360, 300),
            AutoScaleMode = AutoScaleMode.Font,
            AutoScroll = true,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(16),
            TabStop = false
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var text = new TextBox
        {
            Name = "content",
            Text = content,
            AccessibleName = update ? "更新日志" : "用户协议内容",
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 230,
            Dock = DockStyle.Top,
            TabIndex = 0
        };
        layout.Controls.Add(text);
        // The delegate is given the new form and the placement, so the contact control can be
        // built for this page.
        var contactControl = contacts(page, placement);
        contactControl.TabIndex = 1;
        layout.Controls.Add(contactControl);
        CheckBox? agree = null;
        if (consent)
        {
            agree = new CheckBox
            {
                Text = "我已阅读并同意以上用户协议",
                AccessibleName = "我已阅读并同意以上用户协议",
                Name = "accept-agreement",
                AutoSize = true,
                Dock = DockStyle.Top,
                TabIndex = 2
            };
            layout.Controls.Add(agree);
        }
        if (update || consent)
        {
            var accept = new Button
            {
                Text = consent ? "同意并继续" : "更新",
                AccessibleName = consent ? "同意并继续" : "更新",
                DialogResult = DialogResult.OK,
                TabIndex = 3,
                AutoSize = true,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 36),
                Margin = new Padding(0, 8, 0, 0)
            };
            // With consent, the accept button starts disabled and follows the checkbox, so the OK
            // result cannot be chosen before the box is ticked.
            if (agree != null)
            {
                accept.Enabled = false;
                agree.CheckedChanged += (_, _) => accept.Enabled = agree.Checked;
            }
            layout.Controls.Add(accept);
            page.AcceptButton = accept;
        }
        // The label depends on the flags: consent gives the decline-and-exit text, update alone
        // gives cancel, and neither gives back.
        var cancel = new Button
        {
            Text = consent ? "不同意并退出" : update ? "取消" : "返回",
            AccessibleName = consent ? "不同意并退出" : update ? "取消" : "返回",
            DialogResult = DialogResult.Cancel,
            TabIndex = 4,
            AutoSize = true,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(0, 36),
            Margin = new Padding(0, 8, 0, 0)
        };
        cancel.Click += (_, _) => page.Close();
        layout.Controls.Add(cancel);
        page.CancelButton = cancel;
        page.Controls.Add(layout);
        // Escape closes the page with a Cancel result; every other key returns false.
        page.SetCommandKeyHandler(keys =>
        {
            if (keys != Keys.Escape)
                return false;
            page.DialogResult = DialogResult.Cancel;
            page.Close();
            return true;
        });
        page.Shown += (_, _) =>
        {
            // The caret is set to 0 with no selection and then scrolled into view, so the text
            // opens at its beginning.
            text.Focus();
            text.SelectionStart = 0;
            text.SelectionLength = 0;
            text.ScrollToCaret();
        };
        return page;
    }
}
