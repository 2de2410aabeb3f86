using System.Runtime.CompilerServices;

namespace RenlaBex;

internal static class MenuBackNavigation
{
    /// <summary>
    /// The weak table marks menus already wired without keeping disposed menus alive, so handlers
    /// are attached once.
    /// </summary>
    static readonly ConditionalWeakTable<ToolStripDropDown, object> Attached = new();
    static readonly HashSet<ToolStripDropDown> OpenMenus = [];

    internal static bool HasOpenMenu => OpenMenus.Any(menu => !menu.IsDisposed && menu.Visible);

    /// <summary>
    /// Returns true when the focused control takes text input, so Backspace must keep deleting text
    /// there. Read-only text boxes and DropDownList combos do not count.
    /// </summary>
    internal static bool HasEditingFocus(Control root)
    {
        if (root.Focused
            && ((root is TextBoxBase input && !input.ReadOnly) || root is UpDownBase
                || (root is ComboBox selector && selector.DropDownStyle != ComboBoxStyle.DropDownList)))
            return true;
        foreach (Control child in root.Controls)
            if (child.ContainsFocus && HasEditingFocus(child))
                return true;
        return false;
    }

    internal static void Attach(ToolStripDropDown menu)
    {
        if (Attached.TryGetValue(menu, out _)) return;
        Attached.Add(menu, new());
        menu.Opened += (_, _) => OpenMenus.Add(menu);
        menu.Closed += (_, _) => OpenMenus.Remove(menu);
        menu.Disposed += (_, _) => OpenMenus.Remove(menu);
        menu.PreviewKeyDown += (_, e) =>
        {
            // Marking Backspace as an input key makes it reach KeyDown instead of being consumed
            // earlier.
            if (e.KeyData == Keys.Back && !HasEditingFocus(menu)) e.IsInputKey = true;
        };
        menu.KeyDown += (_, e) =>
        {
            if (e.KeyData != Keys.Back || HasEditingFocus(menu)) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            // A synthetic WM_KEYDOWN for Escape (0x0100, key code 27) closes the menu through its
            // normal Escape handling.
            Message close = Message.Create(menu.Handle, 0x0100, (IntPtr)27, IntPtr.Zero);
            menu.PreProcessMessage(ref close);
        };
    }
}
