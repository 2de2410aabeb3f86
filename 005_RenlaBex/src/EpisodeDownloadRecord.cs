/*
 * Holds one episode download's state as an immutable record, with titles, URLs, file paths, status
 * text, byte and time progress, and grouping fields. DisplayText turns that state into a one-line
 * label.
 */
using System;
using System.Windows.Forms;

namespace RenlaBex;

/// <summary>
/// The parameters after CurrentlyDownloading are optional and default to an empty string, zero or
/// false, so callers may omit them.
/// </summary>
public sealed record EpisodeDownloadRecord(
    string Key,
    string VideoTitle,
    string EpisodeTitle,
    string PlayUrl,
    string MediaUrl,
    string FilePath,
    string SaveDir,
    string Status,
    string StatusMessage,
    string FailureReason,
    long DownloadedBytes,
    long TotalBytes,
    long SpeedBytesPerSec,
    long RemainingMs,
    int Percent,
    int EpisodeIndex,
    int TotalEpisodes,
    long CreatedAt,
    long UpdatedAt,
    long FinishedAt,
    bool CurrentlyDownloading,
    string SourceId = "",
    string ContentId = "",
    string CollectionId = "",
    int CollectionOrder = 0,
    string DownloadKind = "",
    string BatchId = "",
    string DownloadGroup = "",
    bool WholeAlbum = false,
    string DownloadRoot = "",
    string SourceFolder = "",
    string ArchiveFolder = "",
    string QualityLabel = "",
    string QualityKey = "")
{
    /// <summary>
    /// Blank titles fall back to fixed placeholder text, and Percent is clamped to 0–100, so 130
    /// shows as 100% and -5 as 0%.
    /// </summary>
    public string DisplayText =>
        $"{(string.IsNullOrWhiteSpace(VideoTitle) ? "未知影片" : VideoTitle)} - {(string.IsNullOrWhiteSpace(EpisodeTitle) ? "播放项" : EpisodeTitle)} - {Math.Max(0, Math.Min(100, Percent))}%";
}
