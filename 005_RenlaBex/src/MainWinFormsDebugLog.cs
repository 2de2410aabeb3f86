namespace RenlaBex;

/// <summary>Developer trace of the main window (not the uploaded diagnostic log).</summary>
internal static class MainWinFormsDebugLog
{
    internal static void Write(string category, string message) =>
        System.Diagnostics.Trace.WriteLine(message, category);
}
