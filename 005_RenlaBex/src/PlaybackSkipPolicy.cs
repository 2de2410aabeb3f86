namespace RenlaBex;

/// <summary>
/// When a video's skip rule is applied. Rules apply only to on-demand video of at least ten
/// minutes; each side skips at most six minutes and both together at most half the video.
/// </summary>
public static class PlaybackSkipPolicy
{
    public const int MaxSkipMs = 6 * 60 * 1000;
    // The settings preview starts this far before the opening's end.
    public const int OpeningSkipLeadMs = 3000;

    public static bool ShouldUseSkipSettings(int openingMs, int endingMs, long durationMs, bool isLive, bool isReplay, bool isMusic)
    {
        if (isLive || isReplay || isMusic || durationMs < 10 * 60 * 1000) return false;
        return openingMs is >= 0 and <= MaxSkipMs
            && endingMs is >= 0 and <= MaxSkipMs
            && (long)openingMs + endingMs <= durationMs / 2;
    }

    /// <summary>
    /// A start inside the opening moves to the opening's end; any other start stays.
    /// </summary>
    public static long StartPositionWithOpeningSkip(long startPositionMs, int openingMs, int endingMs, long durationMs, bool isLive, bool isReplay, bool isMusic)
        => openingMs > 0 && startPositionMs < openingMs && ShouldUseSkipSettings(openingMs, endingMs, durationMs, isLive, isReplay, isMusic)
            ? openingMs
            : startPositionMs;

    /// <summary>
    /// The ending is skipped once the position is inside it, only when a next episode exists,
    /// playback runs, the skip has not fired yet and the user has not sought within the guard.
    /// </summary>
    public static bool ShouldAutoSkipEnding(
        long positionMs,
        long durationMs,
        int openingMs,
        int endingMs,
        bool hasNextEpisode,
        bool isLive,
        bool isReplay,
        bool isMusic,
        bool paused,
        bool alreadyHandled,
        long nowMs,
        long lastUserSeekMs,
        long userSeekGuardMs = 5000)
    {
        if (!hasNextEpisode || paused || alreadyHandled || endingMs <= 0
            || !ShouldUseSkipSettings(openingMs, endingMs, durationMs, isLive, isReplay, isMusic))
        {
            return false;
        }
        return positionMs > openingMs
            && positionMs < durationMs
            && durationMs - positionMs <= endingMs
            && (lastUserSeekMs <= 0 || nowMs - lastUserSeekMs >= userSeekGuardMs);
    }

    /// <summary>
    /// The opening counts as handled when the skip already fired (allowOpeningSkip) for this same
    /// opening (openingSkipApplied holds the opening it fired for), or when playback already stands
    /// at or past the opening's end.
    /// </summary>
    public static bool OpeningAlreadyHandled(bool allowOpeningSkip, int openingSkipApplied, int openingMs, long resumePositionMs)
        => (allowOpeningSkip && openingSkipApplied == openingMs)
            || (openingMs > 0 && resumePositionMs >= openingMs);

    public static bool CanRunAutomation(bool paused, bool settingsVisible) => !paused && !settingsVisible;
}

/// <summary>
/// Ranges of the skip settings dialog. The opening slider covers 0 to OpeningMaxPositionMs, the
/// ending slider EndingMinPositionMs to the duration, both in 500 ms steps; the ending range is a
/// whole number of steps, so its top step is exactly the duration.
/// </summary>
public static class PlaybackSkipSettingsPolicy
{
    private const int StepMs = 500;

    public static int OpeningMaxPositionMs(int durationMs) => SkipRangeMs(durationMs);

    public static int EndingMinPositionMs(int durationMs) => durationMs - SkipRangeMs(durationMs);

    public static int SliderValue(int positionMs, int minimumMs, int durationMs)
        => (int)Math.Max(0, Math.Min(((long)durationMs - minimumMs) / StepMs, ((long)positionMs - minimumMs) / StepMs));

    public static int PositionMs(int sliderValue, int minimumMs, int durationMs)
        => (int)Math.Min(durationMs, minimumMs + (long)Math.Max(0, sliderValue) * StepMs);

    // A quarter of the video on each side keeps both together within half of it.
    private static int SkipRangeMs(int durationMs)
        => Math.Min(PlaybackSkipPolicy.MaxSkipMs, Math.Max(0, durationMs) / 4 / StepMs * StepMs);
}
