/*
 * Immutable records for list entries, radio stations, TV replay programmes and transcode and
 * diagnostic upload results; a list entry carries its text plus optional live, radio or replay
 * context, and a replay programme works out its playability and two-line label from the current
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading.Channels;
using Microsoft.Win32;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Linq;

namespace RenlaBex;

public sealed record HaokanListItem(
    string Text,
    LiveCategory? Category = null,
    LiveLocalArea? LocalArea = null,
    LiveChannel? Channel = null,
    LiveLine? Line = null,
    string RadioCategory = "",
    DateTime? ReplayDate = null,
    TvReplayProgram? ReplayProgram = null,
    bool IsReplayEntry = false,
    bool IsAutoPlayEntry = false)
{
    /// <summary>
    /// Returning Text makes list controls that call ToString show the entry's label.
    /// </summary>
    public override string ToString() => Text;
}

public sealed record RadioStation(string Category, string Name, IReadOnlyList<string> Urls);

public sealed record TvReplayProgram(
    string ChannelName,
    string ChannelId,
    string Title,
    string DisplayTime,
    long StartMs,
    long EndMs,
    IReadOnlyList<string> ReplayUrls,
    string ShareUrl,
    bool CanPlay)
{
    public string ReplayUrl => ReplayUrls.FirstOrDefault() ?? "";

    /// <summary>
    /// Needs a non-blank channel id made only of ASCII letters or digits after trimming, and a
    /// positive end time from the helper for the current clock.
    /// </summary>
    public bool CanRequestPlayback =>
        !string.IsNullOrWhiteSpace(ChannelId) &&
        ChannelId.Trim().All(c => char.IsAsciiLetterOrDigit(c)) &&
        TvReplayHelper.ReplayPlaybackEndMs(StartMs, EndMs, DateTimeOffset.Now.ToUnixTimeMilliseconds()) > 0;

    public string DisplayText
    {
        get
        {
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Checks run in order, so CanPlay wins over a requestable replay; otherwise a start
            // after now reads as not started and an end after now as in progress.
            var state = CanPlay ? "可播放 可复制/分享"
                : CanRequestPlayback ? "播放回看 可复制/分享"
                : StartMs > now ? "未开始 可复制/分享"
                : EndMs > now ? "播放中 可复制/分享"
                : "暂不可播放 可复制/分享";
            var title = string.IsNullOrWhiteSpace(Title) ? "回看" : Title;
            return string.IsNullOrWhiteSpace(DisplayTime) ? $"{title}{Environment.NewLine}{state}" : $"{DisplayTime} {title}{Environment.NewLine}{state}";
        }
    }
}

public sealed record TranscodeResult(string PlayUrl, string JobId, bool Ready);

public sealed record DiagnosticUploadResult(string LogId, int Size);
