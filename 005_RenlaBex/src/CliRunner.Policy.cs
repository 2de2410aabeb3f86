namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Checks the small decision rules no other switch covers: download folder names, playback
    /// numbers, live variant choice, CCTV's cdrm-only block, the online channel filter and the
    /// global mute. Prints name=True/False for each; 0 when all pass, 7 otherwise.
    /// </summary>
    private static int RunPolicySelfTest()
    {
        var results = new Dictionary<string, bool>();
        // A rule that throws counts as false, so every rule still runs and prints. A repeated name
        // would overwrite the earlier result.
        void Check(string name, Func<bool> rule)
        {
            try { results[name] = rule(); } catch { results[name] = false; }
        }
        // Matching is case-sensitive: "Artist" and null both fall back to BySource.
        Check("policyDownloadOrganization", () => DownloadPathPolicy.NormalizeOrganization("artist") == DownloadPathPolicy.ByArtist
            && DownloadPathPolicy.NormalizeOrganization(null) == DownloadPathPolicy.BySource
            && DownloadPathPolicy.NormalizeOrganization("Artist") == DownloadPathPolicy.BySource);
        // CON is a reserved device name on Windows, so it gets a leading underscore. A name of
        // only spaces and dots becomes the default album name, and a trailing dot is dropped.
        Check("policyDownloadComponent", () => DownloadPathPolicy.Component("CON.mp3") == "_CON.mp3"
            && DownloadPathPolicy.Component(" . ") == "未命名专辑"
            && DownloadPathPolicy.Component("专辑.") == "专辑");
        // Only an IOException counts as a refusal; any other exception makes the rule false.
        Check("policyDownloadRelativeRootRefused", () =>
        {
            try { DownloadPathPolicy.NormalizeRootPath("downloads"); return false; } catch (IOException) { return true; }
        });
        // Surrounding spaces are allowed; zero, negatives, thousands separators and null are not.
        Check("policyPlaybackNumber", () => PlaybackNumberPolicy.TryParsePositive(" 12 ", out var number) && number == 12
            && !PlaybackNumberPolicy.TryParsePositive("0", out _) && !PlaybackNumberPolicy.TryParsePositive("-3", out _)
            && !PlaybackNumberPolicy.TryParsePositive("1,000", out _) && !PlaybackNumberPolicy.TryParsePositive(null, out _));
        // An audio-only CODECS entry without RESOLUTION is not video. A variant with RESOLUTION is
        // video, and so is one whose URI names video.
        Check("policyLiveVariantVideo", () => LiveHlsVariantPolicy.IsVideoVariant("BANDWIDTH=64000,CODECS=\"mp4a.40.2\"", "audio.m3u8") == false
            && LiveHlsVariantPolicy.IsVideoVariant("BANDWIDTH=800000,RESOLUTION=640x360", "low.m3u8")
            && LiveHlsVariantPolicy.IsVideoVariant("BANDWIDTH=800000", "video.m3u8"));
        // 540p ranks ahead of 720p, and 720p ahead of 1080p; AVERAGE-BANDWIDTH is not BANDWIDTH.
        Check("policyLiveVariantOrder", () => LiveHlsVariantPolicy.CompareForCompatibility("RESOLUTION=960x540", "a", "RESOLUTION=1280x720", "b") < 0
            && LiveHlsVariantPolicy.CompareForCompatibility("RESOLUTION=1920x1080", "a", "RESOLUTION=1280x720", "b") > 0
            && LiveHlsVariantPolicy.Bandwidth("AVERAGE-BANDWIDTH=5,BANDWIDTH=900") == 900);
        // Blocked only for a CCTV channel whose every address is a cdrm one. One other address,
        // another channel or a null list lets it play.
        Check("policyCctvCdrmOnlyBlocked", () => CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback("cctv1", new[] { "https://a.example/cdrm/live.m3u8" })
            && !CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback("cctv1", new[] { "https://a.example/cdrm/live.m3u8", "https://b.example/live.m3u8" })
            && !CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback("hunan", new[] { "https://a.example/cdrm/live.m3u8" })
            && !CctvLivePlaybackPolicy.ShouldBlockCdrmOnlyCctvLivePlayback("cctv1", null));
        // Empty values are kept; "online:" with nothing after it is dropped.
        Check("policyOnlineChannelFilter", () => OnlineTvVisibleChannelPolicy.ShouldKeepChannel("", "")
            && OnlineTvVisibleChannelPolicy.ShouldKeepChannel("local-7", "某台")
            && !OnlineTvVisibleChannelPolicy.ShouldKeepChannel("online:", ""));
        Check("policyQuietStopsPlayers", () =>
        {
            var stopped = 0;
            // Only the Apply(true) made while watched may call the stop action; the calls after
            // disposal must not. The last Apply(false) leaves the app unmuted.
            using (AppSoundPolicy.Watch(() => stopped++))
            {
                AppSoundPolicy.Apply(true);
                AppSoundPolicy.Apply(false);
            }
            AppSoundPolicy.Apply(true);
            AppSoundPolicy.Apply(false);
            return stopped == 1 && !AppSoundPolicy.Quiet;
        });
        foreach (var item in results) Console.WriteLine(item.Key + "=" + item.Value);
        return results.Values.All(value => value) ? 0 : 7;
    }
}
