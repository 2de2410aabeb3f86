/*
 * Round-trips one fully filled song through PersonalPlaylists.Song and ReadSong with the playlist
 * JSON options and checks which fields come back.
 */
using System.Text.Json;

namespace RenlaBex.Tests;

// 我的歌单's song shape: what PersonalPlaylists.Song saves is what ReadSong gives back when the
// playlist is listed, opened or changed.
public class PersonalPlaylistTests
{
    [Fact]
    public void ASavedSongIsReadBackWithItsFieldsAndStaysPlayable()
    {
        // A 32-character hex id in mixed case, used as the song id and inside the playback URL.
        var hash = "0123456789abcdef0123456789ABCDEF";
        var song = new MusicSong
        {
            Source = "kg", ResultType = "song", Playable = true, Id = hash, Name = "晴天小调", Singer = "林间", Album = "四季",
            AlbumId = "77", DurationSec = 215, AlbumOrder = 3, Url = "https://example.invalid/raw",
            Qualities = [new MusicQuality("无损", MusicClient.MusicPlaybackUrl(new MusicSong { Source = "kg", Id = hash }) + "&qn=flac")],
        };
        // Serializing with PersonalPlaylists.Json keeps the check on the stored shape.
        var saved = JsonSerializer.SerializeToElement(PersonalPlaylists.Song(song), PersonalPlaylists.Json);
        var read = PersonalPlaylists.ReadSong(saved);
        // Url comes back empty, while every other listed field is kept.
        Assert.Equal(("kg", hash, "晴天小调", "林间", "四季", "77", 215, 3, ""),
            (read.Source, read.Id, read.Name, read.Singer, read.Album, read.AlbumId, read.DurationSec, read.AlbumOrder, read.Url));
        Assert.True(MusicClient.IsPlayableMusicResult(read));
        var quality = Assert.Single(read.Qualities);
        // The quality keeps its label, and its URL still carries qn=flac.
        Assert.Equal(("无损", "flac"), (quality.Label, MusicClient.QueryParamValue(quality.Url, "qn")));
    }
}
