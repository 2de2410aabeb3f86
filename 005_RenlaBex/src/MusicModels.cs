/*
 * Immutable data shapes for music lookups: song entries with their available qualities, analysis
 * results, and synthesized speech audio. Every text property of a song starts as an empty string
 * and its quality list starts empty, so consumers can read them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// One selectable quality for a song, with its own URL. Key and ExpectedAudioExtension are
/// optional.
/// </summary>
public sealed record MusicQuality(string Label, string Url, string Key = "", string ExpectedAudioExtension = "");

public sealed record MusicAnalysisResult(
    string Title,
    string Analysis,
    bool Cached = false,
    string AudioUrl = "",
    string Provider = "");

/// <summary>
/// Audio holds the raw bytes. Format defaults to mp3 and Cached to false unless the producer sets
/// them.
/// </summary>
public sealed record MusicTtsAudioResult(byte[] Audio, string Format = "mp3", bool Cached = false);

/// <summary>
/// Every property has an init-only setter, so a song cannot change after its object initializer
/// runs.
/// </summary>
public sealed class MusicSong
{
    public string Source { get; init; } = "";
    public string ResultType { get; init; } = "";
    public string Name { get; init; } = "";
    public string Singer { get; init; } = "";
    public string Album { get; init; } = "";
    public string Id { get; init; } = "";
    public string Mid { get; init; } = "";
    public string MediaMid { get; init; } = "";
    public string ContentId { get; init; } = "";
    public string SongType { get; init; } = "";
    public string DetailKind { get; init; } = "";
    public string DetailSection { get; init; } = "";
    public string Url { get; init; } = "";
    public string LyricUrl { get; init; } = "";
    public string Pic { get; init; } = "";
    public string AlbumId { get; init; } = "";
    public string AlbumMid { get; init; } = "";
    public string SingerId { get; init; } = "";
    public string SingerMid { get; init; } = "";
    /// <summary>
    /// Defaults to a shared empty array, so enumeration works when no qualities were supplied.
    /// </summary>
    public IReadOnlyList<MusicQuality> Qualities { get; init; } = Array.Empty<MusicQuality>();
    public int DurationSec { get; init; }
    public bool Playable { get; init; }
    public int AlbumOrder { get; init; }
    /// <summary>
    /// Display text comes from MusicClient.MusicSongTitle, so anything that shows songs as text
    /// shows whatever that method builds.
    /// </summary>
    public override string ToString() => MusicClient.MusicSongTitle(this);
}
