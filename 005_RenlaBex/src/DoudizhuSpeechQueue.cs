/*
 * Runs speech on a background worker thread and keeps only the latest request: each Speak, Stop or
 * Dispose replaces the pending text and bumps a generation counter. Drain takes the latest text,
 * speaks it, and calls stop afterwards if the text was superseded. A separate Interrupt thread
 * calls stop while speech is in progress, so a newer request cuts the current one short. The
 * warm-up action runs once on the worker after Warm. All state is guarded by _gate, and threads
 * wake through Monitor.PulseAll.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenlaBex;

internal sealed class DoudizhuSpeechQueue(Action<string> speak, Action stop, Action error, Action? prepare = null) : IDisposable
{
    private readonly Action<string> _speak = speak;
    private readonly Action _stop = stop;
    private readonly Action _error = error;
    private readonly Action? _prepare = prepare;
    private readonly object _gate = new();
    private string? _latest;
    private long _generation;
    /// <summary>
    /// _dirty marks an unhandled submission, _speaking is set while the worker is inside _speak,
    /// and _stopping means the interrupt thread owes a _stop call.
    /// </summary>
    private bool _dirty, _closed, _speaking, _stopping, _warmRequested, _warmed;
    private Thread? _worker, _interrupt;
    /// <summary>
    /// _callVersion is the generation being spoken; _interruptedVersion makes each spoken call be
    /// interrupted at most once.
    /// </summary>
    private long _callVersion, _interruptedVersion = -1;

    internal void Speak(string text) { if (!string.IsNullOrWhiteSpace(text)) Submit(text, false); }
    internal void Stop() => Submit(null, false);
    public void Dispose() => Submit(null, true);

    internal void Warm()
    {
        lock (_gate)
        {
            if (_closed || _warmed || _prepare is null) return;
            _warmRequested = true;
            Wake();
        }
    }

    /// <summary>
    /// Null text means stop, and close also lets both threads exit once pending work is handled.
    /// Submissions after close are ignored.
    /// </summary>
    private void Submit(string? text, bool close)
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = close;
            _latest = text;
            _dirty = true;
            _generation++;
            // An interrupt is requested only while speech is running, no stop is pending, and this
            // call has not already been interrupted.
            if (_speaking && !_stopping && _interruptedVersion != _callVersion)
            {
                _stopping = true;
                _interruptedVersion = _callVersion;
                if (_interrupt is null)
                {
                    _interrupt = new(Interrupt) { IsBackground = true, Name = "Pririria game speech interrupt" };
                    _interrupt.Start();
                }
            }
            Wake();
        }
    }

    private void Wake()
    {
        if (_worker is null)
        {
            _worker = new(Drain) { IsBackground = true, Name = "Pririria game speech" };
            _worker.Start();
        }
        Monitor.PulseAll(_gate);
    }

    private void Interrupt()
    {
        while (true)
        {
            lock (_gate) { while (!_stopping) { if (_closed) return; Monitor.Wait(_gate); } }
            try { _stop(); }
            catch { }
            finally { lock (_gate) { _stopping = false; Monitor.PulseAll(_gate); } }
        }
    }

    private void Drain()
    {
        while (true)
        {
            string? text;
            long generation;
            bool warm;
            lock (_gate)
            {
                while (_stopping) Monitor.Wait(_gate);
                // Waits out any pending stop first, so new speech does not start before the old
                // one is cut.
                warm = _warmRequested && !_closed && !_warmed;
                _warmRequested = false;
                if (!warm && !_dirty)
                {
                    // The worker exits only when closed with nothing pending; the closing
                    // submission itself sets _dirty, so it is still handled with a stop.
                    if (_closed) return;
                    Monitor.Wait(_gate);
                    continue;
                }
                text = _latest;
                generation = _generation;
                if (warm) _warmed = true; else { _dirty = false; _speaking = text is not null && !_closed; _callVersion = generation; }
            }

            if (warm)
            {
                try { _prepare?.Invoke(); }
                catch { }
                continue;
            }

            try
            {
                bool current;
                // Rechecking the generation skips text superseded while the lock was released;
                // null text calls stop directly.
                lock (_gate) current = generation == _generation && !_closed && text is not null;
                if (current) _speak(text!);
                else if (text is null) _stop();
            }
            catch
            {
                bool current;
                lock (_gate) current = generation == _generation && !_closed && text is not null;
                if (current)
                {
                    try { _error(); } catch { }
                }
            }
            finally
            {
                bool stale;
                lock (_gate)
                {
                    _speaking = false;
                    while (_stopping) Monitor.Wait(_gate);
                    // Speech that was superseded or closed during _speak gets an explicit stop.
                    stale = text is not null && (generation != _generation || _closed);
                }
                if (stale)
                {
                    try { _stop(); } catch { }
                }
            }
        }
    }
}
