namespace RenlaBex;

internal enum SystemLoadClass
{
    /// <summary>Uploads and their preparation: mostly network, light on the processor.</summary>
    NetworkAndLightCpu
}

/// <summary>
/// Lets one background job of each load class run at a time; the others wait in Enter until the
/// running one disposes its scope.
/// </summary>
internal static class SystemLoadGuard
{
    private static readonly SemaphoreSlim[] Gates =
        Enum.GetValues(typeof(SystemLoadClass)).Cast<SystemLoadClass>().Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    internal static IDisposable Enter(SystemLoadClass loadClass)
    {
        var gate = Gates[(int)loadClass];
        gate.Wait();
        return new Scope(gate);
    }

    private sealed class Scope(SemaphoreSlim gate) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
