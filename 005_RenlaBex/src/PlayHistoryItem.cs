/*
 * Holds one saved playback entry, with position and duration in milliseconds and optional JSON
 * context strings defaulting to empty, and builds its display row through a shared formatter.
 */
using System.Text.Json;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
using WinFormsLabel = System.Windows.Forms.Label;
using WinFormsTextBox = System.Windows.Forms.TextBox;

namespace RenlaBex;

public sealed record PlayHistoryItem(
    string Key,
    string VideoTitle,
    string SourceTitle,
    string EpisodeTitle,
    string DetailUrl,
    string PlayUrl,
    string MediaUrl,
    long PositionMs,
    long DurationMs,
    long UpdatedAt,
    string MusicContextJson = "",
    string VideoContextJson = "",
    string EpisodeProgressJson = "")
{
    /// <summary>
    /// Recomputed on each read by passing the whole record to the helper.
    /// </summary>
    public string DisplayText => PlayHistoryHelper.FormatHistoryRow(this);
}
