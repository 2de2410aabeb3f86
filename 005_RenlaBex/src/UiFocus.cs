namespace RenlaBex;

internal static class UiFocus
{
    /// <summary>
    /// Moves the focus unless its control has gone meanwhile (a closed dialog, a disposed control):
    /// then nothing happens.
    /// </summary>
    internal static void SafeFocus(Action focus)
    {
        try
        {
            focus();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
