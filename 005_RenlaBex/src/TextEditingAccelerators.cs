namespace RenlaBex;

/// <summary>
/// Editing keys for the text boxes a command-key dialog lists: Ctrl+A selects the whole text of
/// the focused one (a single-line box has no select-all of its own). Other keys are left to the
/// dialog's normal route.
/// </summary>
internal static class TextEditingAccelerators
{
    internal static bool Handle(Keys keys, IEnumerable<Control> boxes)
    {
        if (keys != (Keys.Control | Keys.A) || boxes.OfType<TextBoxBase>().FirstOrDefault(box => box.Focused) is not { } focused)
            return false;
        focused.SelectAll();
        return true;
    }
}
