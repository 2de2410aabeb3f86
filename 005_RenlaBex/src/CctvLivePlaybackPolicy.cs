/*
 * Decides whether to block a CCTV live channel whose only playable direct media URLs are CDRM
 * ones.
 */
namespace RenlaBex;

public static class CctvLivePlaybackPolicy
{
    public static bool ShouldBlockCdrmOnlyCctvLivePlayback(string? liveChannelId, IEnumerable<string?>? urls)
    {
        var normalizedChannelId = (liveChannelId ?? "").Trim().ToLowerInvariant();
        // Only ids that start with cctv and contain no colon qualify.
        if (normalizedChannelId.Length == 0 || normalizedChannelId.Contains(':', StringComparison.Ordinal) ||
            !normalizedChannelId.StartsWith("cctv", StringComparison.Ordinal)) return false;
        if (urls is null) return false;
        var hasCdrmPlaylistUrl = false;
        var hasNonCdrmPlaylistUrl = false;
        foreach(var raw in urls){
            var normalized = (raw ?? "").Trim().ToLowerInvariant();
            if(normalized.Length == 0 || !IsDirectVideoMediaUrl(normalized)) continue;
            if(normalized.Contains("cdrm", StringComparison.Ordinal)) hasCdrmPlaylistUrl = true;
            else hasNonCdrmPlaylistUrl = true;
        }
        return hasCdrmPlaylistUrl && !hasNonCdrmPlaylistUrl;
    }

    private static bool IsDirectVideoMediaUrl(string url) => (url.StartsWith("http://", StringComparison.Ordinal) ||
        url.StartsWith("https://", StringComparison.Ordinal)) &&
        (url.Contains(".m3u8", StringComparison.Ordinal) || url.Contains(".mp4", StringComparison.Ordinal) ||
                url.Contains(".m4v", StringComparison.Ordinal) || url.Contains(".mov", StringComparison.Ordinal));
}
