namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// The command key handler of the form's dialogs: Escape closes the dialog and is consumed;
    /// every other key takes the normal route.
    /// </summary>
    private static bool CloseDialogOnEscape(Form dialog, Keys keys)
    {
        if (keys != Keys.Escape)
        {
            return false;
        }
        dialog.Close();
        return true;
    }

    /// <summary>Keys the form's dialogs share: CloseForm closes a dialog, or steps back out of it.</summary>
    private static class AppKeyboardCommands
    {
        internal const Keys CloseForm = Keys.Escape;
    }

    private static bool IsDarkModeEnabled() => DesktopTheme.UseDark;

    private static void SetDialogControlsEnabled(bool enabled, params Control[] controls)
    {
        foreach (var control in controls)
        {
            if (!control.IsDisposed)
            {
                control.Enabled = enabled;
            }
        }
    }

    private static void SelectAllCheckedItems(AccessibleCheckList list, bool value)
    {
        for (var index = 0; index < list.Items.Count; index++)
        {
            list.SetItemChecked(index, value);
        }
    }

    /// <summary>
    /// Opens a list's operation menu: at the given point, or, from the keyboard, under the
    /// selected row (the list's corner when nothing is selected).
    /// </summary>
    private static void ShowItemContextMenu(ContextMenuStrip menu, ListBox list, bool fromKeyboard, Point? location)
    {
        var itemRect = list.SelectedIndex >= 0
            ? list.GetItemRectangle(list.SelectedIndex)
            : new Rectangle(0, 0, 1, 1);
        var point = location ?? (fromKeyboard
            ? new Point(Math.Max(0, itemRect.Left), Math.Max(0, itemRect.Bottom))
            : list.PointToClient(Cursor.Position));
        menu.Show(list, point);
    }

    /// <summary>A fresh token tying a native folder picker to the dialog that asked for it.</summary>
    private static string NewPickerDialogToken() => Guid.NewGuid().ToString("N");
}
