namespace RenlaBex;

/// <summary>
/// Rules that judge whether a player is still making progress, shared by the mpv, VLC and native
/// (MCI) backends, plus the address rules for the business video playlists.
/// </summary>
internal static class PlaybackNetworkPolicy
{
    /// <summary>
    /// However much data keeps arriving, one wait without playback ends after this long.
    /// </summary>
    private const long ContinuousWaitLimitMs = 45_000;

    /// <summary>
    /// Position moves of this many seconds or less are jitter, not playback.
    /// </summary>
    private const double PositionStepSeconds = 0.05;

    /// <summary>
    /// A track that stops more than this short of its known length ended early.
    /// </summary>
    private const long EarlyEndMarginMs = 15_000;

    private const string MediaPlaylistPath = "/pririria_media/index.php/video.m3u8";
    private const string ApiPlaylistPath = "/pririria_api/public/index.php/video/media/video.m3u8";

    /// <summary>
    /// One reading of the player. Times are seconds; null means the player did not say, so the
    /// default value means nothing is known.
    /// </summary>
    internal readonly record struct Progress(
        double? Position,
        double? Buffered,
        bool? Paused,
        bool? VideoReady,
        bool? Buffering,
        double? Duration,
        bool Ended = false);

    /// <summary>
    /// Watches one wait for the network. The wait stalls when neither the position nor the
    /// buffered amount has grown for networkWaitMs, or when it has lasted 45 s without the
    /// position moving. A new seek count starts a new wait.
    /// </summary>
    internal sealed class BufferingMonitor(long networkWaitMs)
    {
        private long _startedAtMs = -1;
        private long _lastProgressMs;
        private long _lastSampleMs;
        private long _seek;
        private bool _rebased;
        private double? _furthestPosition;
        private double? _mostBuffered;

        /// <summary>
        /// True while a wait runs and the latest sample brought no progress.
        /// </summary>
        internal bool Waiting => _startedAtMs >= 0 && _lastProgressMs < _lastSampleMs;

        internal void Reset() => _startedAtMs = -1;

        /// <summary>
        /// The first sample of a video that turned ready counts as progress once.
        /// </summary>
        internal void Renew(long nowMs)
        {
            if (_startedAtMs >= 0) _lastProgressMs = nowMs;
        }

        internal bool IsStalled(long nowMs, bool buffering, double? position, double? buffered, long seek)
        {
            if (!buffering)
            {
                Reset();
                return false;
            }
            _lastSampleMs = nowMs;
            if (_startedAtMs < 0 || seek != _seek)
            {
                _startedAtMs = _lastProgressMs = nowMs;
                _seek = seek;
                _rebased = false;
                _furthestPosition = position;
                _mostBuffered = buffered;
                return false;
            }
            // A reading that turns known after an unknown one only sets the baseline. A position
            // that went back (a seek that landed late) is taken as the new baseline once per wait.
            if (position is { } seconds)
            {
                if (_furthestPosition is not { } furthest) _furthestPosition = seconds;
                else if (seconds > furthest + PositionStepSeconds)
                {
                    _furthestPosition = seconds;
                    _startedAtMs = _lastProgressMs = nowMs;
                }
                else if (seconds < furthest - PositionStepSeconds && !_rebased)
                {
                    _furthestPosition = seconds;
                    _rebased = true;
                }
            }
            // Only data beyond the most ever buffered is new; a cache that shrank and refilled is not.
            if (buffered is { } cached && !(cached <= _mostBuffered))
            {
                if (_mostBuffered is not null) _lastProgressMs = nowMs;
                _mostBuffered = cached;
            }
            return nowMs - _lastProgressMs >= networkWaitMs ||
                nowMs - _startedAtMs >= ContinuousWaitLimitMs;
        }
    }

    /// <summary>
    /// Judges a playing session from its samples. While video is required and not confirmed, only
    /// the arrival of video counts as progress; a lost video stays lost until a sample reports it
    /// ready again. A pause, a seek or a control change starts a new window.
    /// </summary>
    internal sealed class PlaybackMonitor(bool requiresVideo, long networkWaitMs)
    {
        private readonly BufferingMonitor _window = new(networkWaitMs);
        private bool? _videoReady;
        private long _control;

        internal bool Waiting => _window.Waiting;

        internal void ResetWindow() => _window.Reset();

        internal bool Observe(long nowMs, Progress sample, bool paused, long seek, long control)
        {
            if (control != _control)
            {
                _control = control;
                _window.Reset();
            }
            var wasReady = _videoReady == true;
            _videoReady = sample.VideoReady ?? _videoReady;
            var playing = !requiresVideo || _videoReady == true;
            if (requiresVideo && playing && !wasReady) _window.Renew(nowMs);
            return _window.IsStalled(
                nowMs,
                !paused && sample.Paused != true,
                playing ? sample.Position : null,
                playing ? sample.Buffered : null,
                seek);
        }
    }

    /// <summary>
    /// Watches a live stream that claims to play with its video ready: a position that does not
    /// move for 15 s is a stall. Any other state, or a control or seek change, starts over.
    /// </summary>
    internal sealed class ReadyStallMonitor
    {
        private const long NoProgressMs = 15_000;
        private long _sinceMs = -1;
        private double _position;
        private long _control;
        private long _seek;

        internal void Reset() => _sinceMs = -1;

        internal bool Observe(long nowMs, bool ready, double? position, long control, long seek)
        {
            if (!ready || position is not { } seconds)
            {
                Reset();
                return false;
            }
            if (_sinceMs < 0 || control != _control || seek != _seek || seconds > _position + PositionStepSeconds)
            {
                _sinceMs = nowMs;
                _control = control;
                _seek = seek;
                _position = seconds;
                return false;
            }
            return nowMs - _sinceMs >= NoProgressMs;
        }
    }

    /// <summary>
    /// Hands a recovery (or any player action) to the UI thread through invoke. It completes once
    /// the UI ran it: false when the watch was no longer current by then, else recover's result.
    /// A cancelled token ends the wait and the queued action does nothing.
    /// </summary>
    internal static async Task<bool> DispatchRecoveryAsync(
        Action<Action> invoke,
        Func<bool> isCurrent,
        Func<Task<bool>> recover,
        CancellationToken token)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = token.Register(() => result.TrySetCanceled(token));
        invoke(async () =>
        {
            if (result.Task.IsCompleted) return;
            if (!isCurrent())
            {
                result.TrySetResult(false);
                return;
            }
            try
            {
                result.TrySetResult(await recover());
            }
            catch (Exception exception)
            {
                result.TrySetException(exception);
            }
        });
        return await result.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Maps MCI readings (milliseconds, -1 unknown, and the mode word) to a sample. A stop counts
    /// as the end only at the known length.
    /// </summary>
    internal static Progress NativeProgress(long positionMs, long lengthMs, string mode)
    {
        return new Progress(
            positionMs >= 0 ? positionMs / 1000.0 : null,
            null,
            mode switch { "paused" => true, "playing" => false, _ => null },
            null,
            null,
            lengthMs > 0 ? lengthMs / 1000.0 : null,
            mode == "stopped" && lengthMs > 0 && positionMs >= lengthMs);
    }

    internal static bool IsUnknownProgress(Progress sample) => sample == default;

    internal static bool EndedBeforeExpectedFinish(long durationMs, long positionMs) =>
        durationMs > 0 && durationMs - positionMs > EarlyEndMarginMs;

    internal static bool IsBackendMismatch(string current, string expected) =>
        !string.Equals(current, expected, StringComparison.Ordinal);

    /// <summary>
    /// A playlist of the business media or API path; t=bili_hls is accepted on the media path only.
    /// </summary>
    internal static bool IsMainlandVideoPlaylist(string? url) =>
        IsBusinessPlaylist(url, MediaPlaylistPath, "t=m3u8") ||
        IsBusinessPlaylist(url, MediaPlaylistPath, "t=bili_hls") ||
        IsBusinessPlaylist(url, ApiPlaylistPath, "t=m3u8");

    internal static bool IsNativeBiliPlaylist(string? url) =>
        IsBusinessPlaylist(url, MediaPlaylistPath, "t=bili_hls");

    /// <summary>
    /// http or https on the business host with no user info, port or fragment, the exact path, and
    /// the exact query parameter.
    /// </summary>
    private static bool IsBusinessPlaylist(string? url, string path, string parameter) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" &&
        uri.Host == BusinessEndpoint.Host &&
        uri.UserInfo.Length == 0 &&
        uri.Fragment.Length == 0 &&
        !System.Text.RegularExpressions.Regex.IsMatch(url, @"^https?://[^/?#]*:[0-9]+(?:[/?#]|$)") &&
        uri.AbsolutePath == path &&
        uri.Query.TrimStart('?').Split('&').Contains(parameter);
}
