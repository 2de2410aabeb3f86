using System;
using System.Linq;
using System.Windows.Forms;

namespace RenlaBex;

public class ThemedForm : Form
{
    private bool initialPageSelection;

    /// <summary>
    /// 6 is WM_ACTIVATE. The low word being nonzero means activation, not deactivation, and the
    /// flag makes this run only once.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // On the first activation of the form, move focus to its content.
        if (m.Msg == 6 && (m.WParam.ToInt64() & 0xFFFF) != 0 &&
            !initialPageSelection)
        {
            initialPageSelection = true;
            SelectInitialPageContent();
        }
        base.WndProc(ref m);
    }

    internal void SelectInitialPageContent()
    {
        var active = ActiveControl;
        // Descends through nested containers to find the control that actually holds focus.
        while (active is ContainerControl container &&
               container.ActiveControl != null)
            active = container.ActiveControl;
        // Keep an explicitly focused control unless it is a close, back or
        // cancel command.
        if (active != null && active.Enabled &&
            !(active is Button { DialogResult: DialogResult.Cancel }) &&
            active.Text.Trim() is not ("关闭" or "返回" or "取消"))
            return;

        var content = FirstContentControl(this);
        if (content != null)
            ActiveControl = content;
    }

    internal static Control? FirstContentControl(Control parent)
    {
        // Children are searched in tab order, depth first. The first enabled, visible and
        // tab-stopped input control is chosen.
        foreach (Control child in parent.Controls.Cast<Control>()
                     .OrderBy(c => c.TabIndex))
        {
            if (!child.Enabled || !child.Visible) continue;
            // Text boxes, lists, trees and grids count as page content.
            if (child.TabStop && child is TextBoxBase or ListBox or ComboBox or
                    TreeView or ListView or DataGridView)
                return child;
            var focusable = FirstContentControl(child);
            if (focusable != null) return focusable;
        }
        return null;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        DesktopTheme.Apply(this);
    }
}
