namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Queues one line for the local diagnostic log; the store sanitizes and bounds it, and the
    /// automatic upload sends it later.
    /// </summary>
    private void LogDiagnostic(string eventName, string detail)
    {
        _dataStore.AppendDiagnosticLogAsync(eventName, detail);
    }

    /// <summary>One-line text for a log field: line breaks and tabs become spaces, live permits are redacted.</summary>
    private static string SanitizeLogText(string? text) => LocalDataStore.SanitizeLogText(text ?? "", 0);

    /// <summary>
    /// A link as it may be logged: scheme, host and path only. Query, fragment and user info carry
    /// tokens and permits, so they are dropped; a local file keeps only its name.
    /// </summary>
    private static string SanitizeLogUrl(string? url)
    {
        var text = (url ?? "").Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return SanitizeLogText(text.Split('?', '#')[0]);
        if (uri.IsFile)
            return SanitizeLogText(Path.GetFileName(uri.LocalPath));
        return SanitizeLogText(uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped));
    }

    /// <summary>
    /// Lets the batch read for a failed upload be read and sent again; true when the store
    /// released it.
    /// </summary>
    private Task<bool> ReleaseAutomaticDiagnosticSealAsync() =>
        LocalDataStore.QueueDiagnosticIo(() => _dataStore.ReleaseDiagnosticSeal());

    /// <summary>
    /// Ctrl+A in a playback dialog: reports an accessibility problem with what the dialog shows,
    /// as a diagnostic upload of the signed-in user. Runs in the background; the outcome is
    /// announced.
    /// </summary>
    private async void TryUploadAccessibilityIssue(string context, CancellationToken cancellationToken)
    {
        var detail = "accessibility_issue context=" + SanitizeLogText(context);
        LogDiagnostic("accessibility_issue", detail);
        try
        {
            var result = await ExecuteAuthenticatedRequestAsync(
                (session, token) => _apiClient.UploadDiagnosticAsync(session, detail, token),
                cancellationToken);
            Announce(result == null ? "请先登录好追账号，再反馈无障碍问题。" : "无障碍问题已反馈，编号 " + result.LogId + "。");
        }
        catch (Exception ex)
        {
            LogDiagnostic("accessibility_issue_failed", SanitizeLogText(ex.Message));
            Announce(ex is OperationCanceledException ? "无障碍问题反馈超时，请稍后重试。" : "无障碍问题反馈失败：" + ex.Message);
        }
    }
}
