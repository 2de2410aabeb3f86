/*
 * Holds a global mute flag and a set of stop callbacks. Turning mute on calls every callback
 * registered through Watch whose returned handle has not yet been disposed.
 */
namespace RenlaBex;

/// <summary>全局静音开关；开启时停止所有已登记的播放。
/// 登记集合由锁保护，可跨线程登记与解除登记。</summary>
internal static class AppSoundPolicy
{
    private static int quiet;
    internal static bool Quiet => Volatile.Read(ref quiet) != 0;
    internal static void Apply(bool value)
    {
        Volatile.Write(ref quiet, value ? 1 : 0);
        if (!value) return;
        Action[] stops;
        // Callbacks run on a snapshot outside the lock, so one that disposes its registration does
        // not change the set mid-loop. A throwing callback is ignored so the rest still run.
        lock (gate) stops = active.ToArray();
        foreach (var stop in stops) try { stop(); } catch { }
    }
    internal static IDisposable Watch(Action stop)
    {
        lock (gate) active.Add(stop);
        return new Registration(stop);
    }
    private static readonly object gate = new();
    private static readonly HashSet<Action> active = [];
    private sealed class Registration(Action stop) : IDisposable
    {
        public void Dispose() { lock (gate) active.Remove(stop); }
    }
}
