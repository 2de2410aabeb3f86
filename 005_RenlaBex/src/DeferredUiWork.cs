using System;
using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// Latest-wins marshaling onto the UI thread. Queued work runs once with the most
/// recently posted action, so an older result cannot overwrite newer UI information.
/// </summary>
internal sealed class DeferredUiWork
{
    private readonly Control owner;
    private Action? pending;
    private bool posted;

    public DeferredUiWork(Control owner) => this.owner = owner;

    /// <summary>
    /// Before the handle exists, the action runs inline, because BeginInvoke would throw. After
    /// disposal it is dropped.
    /// </summary>
    internal void Post(Action action)
    {
        if (owner.IsDisposed || owner.Disposing) return;
        if (!owner.IsHandleCreated)
        {
            action();
            return;
        }
        pending = action;
        // Only one BeginInvoke is ever queued. Later posts only replace pending.
        if (posted) return;
        posted = true;
        owner.BeginInvoke(() =>
        {
            // posted is cleared before Flush, so an action that posts again queues a fresh invoke.
            posted = false;
            Flush();
        });
    }

    /// <summary>Execute the latest accepted action once; exposed for the self-check.</summary>
    internal void Flush()
    {
        var action = pending;
        pending = null;
        // pending is cleared even when the owner is disposed, so a dropped action never runs
        // later.
        if (!owner.IsDisposed && !owner.Disposing)
            action?.Invoke();
    }
}
