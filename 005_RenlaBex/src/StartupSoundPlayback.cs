/*
 * Starts a startup sound through caller callbacks, then polls its mode until it stops, an empty
 * mode is reported, a deadline passes or the token is cancelled. The close callback runs on every
 * exit path.
 */
namespace RenlaBex;

internal static class StartupSoundPlayback
{
    /// <summary>
    /// clock and delay default to the system tick count and Task.Delay.
    /// </summary>
    internal static async Task PlayAsync(
        Func<bool> start, Func<string> mode, Func<int> durationMs, Action close,
        CancellationToken cancellationToken, Func<long>? clock = null,
        Func<int, CancellationToken, Task>? delay = null)
    {
        clock ??= () => Environment.TickCount64;
        delay ??= Task.Delay;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!start()) return;
            // The deadline is whichever is longer: 10 s, or the duration plus 5 s. For example,
            // 8000 ms gives 13000 ms and 3000 ms gives 10000 ms.
            var deadline = clock() + Math.Max(10_000L, durationMs() + 5_000L);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var current = mode();
                if (current.Equals("stopped", StringComparison.OrdinalIgnoreCase)
                    || current.Length == 0) return;
                if (clock() >= deadline) return;
                // Polls every 50 ms.
                await delay(50, cancellationToken);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Also runs when start returns false, or after cancellation or a callback error has
            // been swallowed by the catch.
            close();
        }
    }
}
