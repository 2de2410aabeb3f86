using System.Runtime.InteropServices;

namespace RenlaBex;

/// <summary>
/// The program is a window application with no console of its own; command-line runs attach to
/// the console of the process that started them, so their report lines reach the terminal.
/// </summary>
internal static class ConsoleBridge
{
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    /// <summary>Fails quietly when the parent has no console (e.g. a start from Explorer).</summary>
    internal static void AttachToParentConsole() => AttachConsole(AttachParentProcess);
}
