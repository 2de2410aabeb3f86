namespace RenlaBex;

/// <summary>
/// A themed dialog whose command keys go first to one handler set by its opener. Keys the
/// handler leaves (returns false for) take the normal route, so Escape still reaches the
/// CancelButton and a handler that claims Escape keeps the dialog open.
/// </summary>
public partial class CommandKeyForm : ThemedForm
{
    private Func<Keys, bool>? commandKeyHandler;

    internal CommandKeyForm()
    {
    }

    /// <summary>A fixed dialog with the given client size, centred on and using the font of its owner.</summary>
    internal CommandKeyForm(Form owner, string title, Size clientSize)
    {
        Text = title;
        Font = owner.Font;
        ClientSize = clientSize;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
    }

    /// <summary>Replaces the handler; it gets the key with its modifiers and returns true when it handled it.</summary>
    internal void SetCommandKeyHandler(Func<Keys, bool>? handler) => commandKeyHandler = handler;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (commandKeyHandler?.Invoke(keyData) == true)
            return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
