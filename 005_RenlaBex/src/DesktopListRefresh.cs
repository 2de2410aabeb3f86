using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// Shared no-flicker update primitives for Desktop lists and pages.
/// </summary>
internal static class DesktopListRefresh
{
    /// <summary>
    /// Raise an already-created Desktop page exactly once. Lists add controls
    /// without permanent z-order churn; this restores only the selected page.
    /// </summary>
    internal static void ShowPage(Panel host, Panel page)
    {
        // Layout is suspended, so hiding siblings and showing the page cause one layout pass.
        host.SuspendLayout();
        try
        {
            if (page.Parent != host)
            {
                // A newly added page is hidden first so it does not appear before its siblings are
                // hidden, and takes the host's size, so a list filled before its first show has rows
                // to show when its handle is made.
                page.Visible = false;
                page.Bounds = host.DisplayRectangle;
                host.Controls.Add(page);
            }
            foreach (Control sibling in host.Controls)
                if (sibling != page)
                    sibling.Visible = false;
            if (!page.Visible)
                page.Visible = true;
            // BringToFront is called only when the page is not already at index 0, which avoids
            // needless z-order changes.
            if (host.Controls.GetChildIndex(page) != 0)
                page.BringToFront();
        }
        finally
        {
            host.ResumeLayout();
        }
    }

    /// <summary>
    /// Reconcile a list by row position. Only a changed row asks WinForms to
    /// update; the existing selection belongs to that control and is not reset.
    /// </summary>
    internal static void UpdateRows(
        ListBox list, IReadOnlyList<object> rows)
    {
        // Rows are compared by Equals at the same index. Unchanged rows are not touched.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i >= list.Items.Count)
                list.Items.Add(rows[i]);
            else if (!Equals(list.Items[i], rows[i]))
                list.Items[i] = rows[i];
        }
        // Extra rows are removed from the end so earlier indices stay valid.
        while (list.Items.Count > rows.Count)
            list.Items.RemoveAt(list.Items.Count - 1);
    }
}
