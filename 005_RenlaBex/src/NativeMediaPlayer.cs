namespace RenlaBex;

/// <summary>
/// Media played through MCI (winmm) under an alias.
/// </summary>
internal static class NativeMediaPlayer
{
    /// <summary>True while MCI still has a device open under the alias.</summary>
    internal static bool HasAlias(string alias) =>
        !string.IsNullOrWhiteSpace(alias) && ClockTimerAudio.NativeCommand("status " + alias + " mode").Code == 0;
}
