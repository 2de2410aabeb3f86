/*
 * Turns a music result into the album entry stored as a favorite. Category puts five listed
 * sources in 2 and all others in 1. Album keeps album, playlist and radio results that have an Id
 * or Mid. It converts a playable track that can open its album into a new album-typed entry.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenlaBex;

internal static class MusicFavorites
{
    internal static int Category(string source) => source == "lanren" || source == "tuu" || source == "fanqie" || source == "qt" || source == "xmla" ? 2 : 1;

    internal static MusicSong? Album(MusicSong song)
    {
        if (song == null) return null;
        if (MusicClient.IsMusicAlbumResult(song) || MusicClient.IsMusicPlaylistResult(song) || MusicClient.IsMusicRadioResult(song)) return string.IsNullOrWhiteSpace(song.Id) && string.IsNullOrWhiteSpace(song.Mid) ? null : song;
        if (!MusicClient.IsPlayableMusicResult(song) || !MusicClient.CanOpenMusicAlbum(song)) return null;
        return new MusicSong { Source = song.Source, Id = song.AlbumId, Mid = song.AlbumMid, Name = string.IsNullOrWhiteSpace(song.Album) ? "专辑" : song.Album, Album = song.Album, Singer = song.Singer, ResultType = "album" };
    }

    /// <summary>
    /// Vip is always written as false.
    /// </summary>
    internal static object Payload(MusicSong album) =>
        new { album.Source, album.Id, album.Mid, album.Name, album.Singer, album.Album, album.AlbumId, album.AlbumMid, album.ResultType, album.DetailKind, album.DetailSection, Vip = false };
}
