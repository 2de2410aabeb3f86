namespace RenlaBex;

/// <summary>Timers that poll whether a window's account or desktop state is still current.</summary>
internal static class DesktopStateProbe
{
    /// <summary>A stopped UI-thread timer ticking every <paramref name="milliseconds"/>; the form starts, stops and disposes it.</summary>
    internal static System.Windows.Forms.Timer NewTimer(int milliseconds) => new() { Interval = milliseconds };
}
