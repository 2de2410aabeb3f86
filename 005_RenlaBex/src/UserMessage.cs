namespace RenlaBex;

internal static class UserMessage
{
    /// <summary>
    /// Tells the user why an action failed, over the active window. A cancelled action (its window
    /// closed) says nothing.
    /// </summary>
    internal static void ShowFailure(Exception error)
    {
        if (error is OperationCanceledException)
        {
            return;
        }
        ThemedMessageBox.Show(Form.ActiveForm, string.IsNullOrWhiteSpace(error.Message) ? "操作失败，请稍后重试。" : error.Message,
            "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
