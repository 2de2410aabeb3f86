/*
 * An immutable description of one episode to download: its titles, play URL, and position among
 * the total episodes.
 */
using System.Threading.Channels;

namespace RenlaBex;

public sealed record EpisodeDownloadRequest(
    string VideoTitle,
    string EpisodeTitle,
    string PlayUrl,
    int EpisodeIndex,
    int TotalEpisodes,
    string DownloadRoot = "",
    string SourceFolder = "");
