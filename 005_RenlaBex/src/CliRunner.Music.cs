namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>The song sources the music API answers for, searched by both music checks.</summary>
    private static readonly string[] MusicApiSmokeSources =
    {
        MusicClient.SourceNetease, MusicClient.SourceQq, MusicClient.SourceKugou, MusicClient.SourceKuwo, MusicClient.SourceMigu
    };

    private const string MusicApiSmokeKeyword = "晴天";

    /// <summary>
    /// Searches a song on each source through the music API and resolves the first hit's media
    /// address. Prints one line per source; 0 when every source answers with a playable address,
    /// 22 otherwise.
    /// </summary>
    private static async Task<int> RunMusicApiSmokeTestAsync()
    {
        var client = new MusicClient(new HaoZhuiApiClient());
        var failed = 0;
        foreach (var source in MusicApiSmokeSources)
        {
            try
            {
                var songs = await client.SearchAsync(MusicApiSmokeKeyword, source, MusicClient.SearchTypeSong, 1, 5);
                if (songs.Count == 0) throw new InvalidOperationException("没有搜索结果");
                var mediaUrl = await client.ResolveMusicMediaUrlAsync(songs[0].Url);
                Console.WriteLine("musicApiOk=" + source + "|count=" + songs.Count + "|" + songs[0].Name + "|mediaType=" + Utils.MediaType(mediaUrl));
            }
            catch (Exception ex)
            {
                failed++;
                Console.WriteLine("musicApiFailed=" + source + "|" + ex.Message);
            }
        }
        Console.WriteLine("musicApiSmoke=" + (failed == 0 ? "ok" : "failed"));
        return failed == 0 ? 0 : 22;
    }

    /// <summary>
    /// Downloads the first search hit of the given source (every music API source when blank) into
    /// a temporary folder as the download manager does, and checks that the saved file carries an
    /// audio header. The folder is removed afterwards. 0 when every download is a complete audio
    /// file, 23 otherwise.
    /// </summary>
    private static async Task<int> RunMusicDownloadAuditAsync(string source)
    {
        var sources = string.IsNullOrWhiteSpace(source) ? MusicApiSmokeSources : new[] { MusicClient.NormalizeMusicSource(source) };
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pririria_music_audit_" + Environment.ProcessId));
        var client = new MusicClient(new HaoZhuiApiClient());
        var failed = 0;
        try
        {
            foreach (var item in sources)
            {
                try
                {
                    var songs = await client.SearchAsync(MusicApiSmokeKeyword, item, MusicClient.SearchTypeSong, 1, 5);
                    if (songs.Count == 0) throw new InvalidOperationException("没有搜索结果");
                    var mediaUrl = await client.ResolveMusicMediaUrlAsync(songs[0].Url);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    var file = await new EpisodeDownloadService().DownloadAudioMediaAsync(mediaUrl, dir, songs[0].Name, "", "",
                        null, timeout.Token, songs[0].Url);
                    var extension = EpisodeDownloadService.AudioExtensionFromHeader(file);
                    if (extension.Length == 0 || !EpisodeDownloadService.IsCompletedAudioFile(file.FullName, file.Length))
                        throw new InvalidOperationException("下载的文件不是完整音频");
                    Console.WriteLine("musicDownloadOk=" + item + "|" + file.Name + "|bytes=" + file.Length + "|header=" + extension);
                }
                catch (Exception ex)
                {
                    failed++;
                    Console.WriteLine("musicDownloadFailed=" + item + "|" + ex.Message);
                }
            }
        }
        finally
        {
            try { dir.Delete(true); } catch { }
        }
        Console.WriteLine("musicDownloadAudit=" + (failed == 0 ? "ok" : "failed"));
        return failed == 0 ? 0 : 23;
    }
}
