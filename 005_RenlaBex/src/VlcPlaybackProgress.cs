using System.Text.RegularExpressions;

namespace RenlaBex;

/// <summary>
/// Reads playback progress from VLC's rc console. Each read writes one batch of commands (status,
/// get_time, get_length, stats) and parses the replies that arrive through AcceptLine. VLC
/// localizes the statistics labels, so replies are taken by position: the state line, then time
/// and length (a blank line when unknown), then the statistics rows, of which row 0 is the input
/// read so far and row 7 the frames displayed.
/// </summary>
internal sealed class VlcPlaybackProgress(Action<string> write)
{
    private const int ReplyTimeoutMs = 1000;
    private static readonly Regex StateLine = new(@"\(\s*(?:(\w+) state: \d+|state (\w+))\s*\)");
    private readonly object _gate = new();
    private TaskCompletionSource<PlaybackNetworkPolicy.Progress>? _batch;
    private bool _closed;
    private bool _expired;
    private bool? _paused;
    private readonly List<double?> _values = [];
    private List<double>? _statistics;
    private int _statisticsMarks;

    /// <summary>
    /// The last complete reading; default until one arrives.
    /// </summary>
    internal PlaybackNetworkPolicy.Progress Latest { get; private set; }

    internal (bool? paused, bool? videoReady, long? timeMs, long? lengthMs) Snapshot()
    {
        var latest = Latest;
        return (latest.Paused, latest.VideoReady,
            latest.Position is { } position ? (long)(position * 1000) : null,
            latest.Duration is { } duration ? (long)(duration * 1000) : null);
    }

    /// <summary>
    /// Sends a batch and waits up to one second for its replies; a batch still unanswered from an
    /// earlier read is waited for instead and its late replies are dropped as stale. Both give an
    /// unknown sample.
    /// </summary>
    internal async Task<PlaybackNetworkPolicy.Progress> ReadAsync(CancellationToken token)
    {
        TaskCompletionSource<PlaybackNetworkPolicy.Progress> batch;
        var stale = false;
        lock (_gate)
        {
            if (_closed) return default;
            if (_batch is { } earlier)
            {
                batch = earlier;
                stale = true;
            }
            else
            {
                batch = _batch = new TaskCompletionSource<PlaybackNetworkPolicy.Progress>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _expired = false;
                _paused = null;
                _values.Clear();
                _statistics = null;
                _statisticsMarks = 0;
            }
        }
        if (!stale) write("status\nget_time\nget_length\nstats");
        var finished = await Task.WhenAny(batch.Task, Task.Delay(ReplyTimeoutMs, token)).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (finished != batch.Task)
        {
            // An unanswered batch is waited for by the next read only; after that a new one goes out.
            lock (_gate) _expired = true;
            if (stale) Finish(batch, default);
            return default;
        }
        return stale ? default : batch.Task.Result;
    }

    internal void AcceptLine(string line)
    {
        lock (_gate)
        {
            if (_batch is null) return;
            // The console prompt "> " may precede a reply.
            var text = line.Trim().TrimStart('>', ' ');
            if (_statisticsMarks == 1 && text.StartsWith("|", StringComparison.Ordinal))
            {
                var separator = text.LastIndexOf(':');
                if (separator >= 0 && Number(text[(separator + 1)..]) is { } value) _statistics!.Add(value);
            }
            else if (text.StartsWith("+----[", StringComparison.Ordinal))
            {
                // The first of the two frame lines opens the statistics, the second closes them
                // and the batch.
                _statistics ??= [];
                if (++_statisticsMarks == 2) Complete();
            }
            else if (text.StartsWith("stats:", StringComparison.Ordinal))
            {
                Complete();
            }
            else if (StateLine.Match(text) is { Success: true } state)
            {
                var word = state.Groups[1].Success ? state.Groups[1].Value : state.Groups[2].Value;
                _paused = word.StartsWith("pause", StringComparison.Ordinal);
            }
            else if (_statisticsMarks == 0 && _values.Count < 2 && (text.Length == 0 || Number(text) is not null))
            {
                _values.Add(Number(text));
            }
        }
    }

    /// <summary>
    /// Ends the session: the waiting read and every later one give an unknown sample.
    /// </summary>
    internal void Close()
    {
        lock (_gate)
        {
            _closed = true;
            if (_batch is { } batch) Finish(batch, default);
        }
    }

    private void Complete()
    {
        var sample = new PlaybackNetworkPolicy.Progress(
            _values.Count > 0 ? _values[0] : null,
            _statistics is [var read, ..] ? read : null,
            _paused,
            _statistics is { Count: > 7 } statistics ? statistics[7] > 0 : null,
            null,
            _values.Count > 1 && _values[1] > 0 ? _values[1] : null);
        if (!_expired) Latest = sample;
        Finish(_batch!, sample);
    }

    private void Finish(TaskCompletionSource<PlaybackNetworkPolicy.Progress> batch, PlaybackNetworkPolicy.Progress sample)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_batch, batch)) _batch = null;
        }
        batch.TrySetResult(sample);
    }

    private static double? Number(string text) =>
        Regex.Match(text, @"^\s*(-?\d+(?:\.\d+)?)") is { Success: true } match
            ? double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
