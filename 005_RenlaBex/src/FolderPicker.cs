namespace RenlaBex;

internal enum NativeFolderPickerStatus
{
    Picked,
    Cancelled,
    Failed,
    /// <summary>No system picker on this system; the dialog's own buttons remain.</summary>
    Unavailable
}

/// <summary>The outcome of one picker request; Token names the dialog request it answers.</summary>
internal sealed record NativeFolderPickerResult(NativeFolderPickerStatus Status, string Token, string Path = "", string Error = "");

/// <summary>
/// The system folder picker, opened by a dialog on a worker thread. It runs on a thread of its
/// own (the system dialog needs a single-threaded apartment), so the dialog that asked keeps
/// working meanwhile.
/// </summary>
internal static class NativeFolderPicker
{
    internal static NativeFolderPickerResult PickFolder(string title, string token, string initialPath)
    {
        if (!Utils.IsWindows())
        {
            return new(NativeFolderPickerStatus.Unavailable, token);
        }
        var result = new NativeFolderPickerResult(NativeFolderPickerStatus.Cancelled, token);
        var thread = new Thread(() =>
        {
            try
            {
                using var picker = new FolderBrowserDialog { Description = title, SelectedPath = initialPath, ShowNewFolderButton = false };
                if (picker.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(picker.SelectedPath))
                {
                    result = new(NativeFolderPickerStatus.Picked, token, picker.SelectedPath);
                }
            }
            catch (Exception error)
            {
                result = new(NativeFolderPickerStatus.Failed, token, Error: error.Message);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }
}

/// <summary>Hands a finished native picker back to the dialog that is waiting for it.</summary>
internal static class PickerDialogBridge
{
    /// <summary>
    /// Only the request the dialog still carries (its Tag) completes it: the dialog drops the token
    /// and takes the focus back from the closed picker.
    /// </summary>
    internal static void CompleteFolderPicker(Form dialog, NativeFolderPickerResult result)
    {
        if (dialog.IsDisposed || !Equals(dialog.Tag, result.Token))
        {
            return;
        }
        dialog.Tag = null;
        if (result.Status != NativeFolderPickerStatus.Unavailable)
        {
            dialog.Activate();
        }
    }
}

/// <summary>
/// The folder dialog behind a "选择文件夹" button: the system folder browser, without its own
/// new-folder button (the dialogs offer 新建文件夹 themselves).
/// </summary>
internal sealed class OpenFolderDialog : IDisposable
{
    private readonly FolderBrowserDialog picker;

    /// <summary>The system dialog keeps the system's colours, so darkMode is not applied to it.</summary>
    internal OpenFolderDialog(string title, bool darkMode)
    {
        picker = new FolderBrowserDialog { Description = title, ShowNewFolderButton = false };
    }

    internal string FolderName => picker.SelectedPath;

    internal DialogResult ShowDialog() => picker.ShowDialog();

    public void Dispose() => picker.Dispose();
}
