/*
 * Holds one fetched page of songs with its page number and total.
 */
namespace RenlaBex;

public sealed record AlbumDownloadPage(IReadOnlyList<MusicSong> Items, int Page, int Total);
