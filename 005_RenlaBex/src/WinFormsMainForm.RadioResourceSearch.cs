/*
 * Formats playback progress for speech and wires the radio playback control strip. It also runs a
 * progressive resource search whose partial and final results replace the video result list.
 * Search payloads are accepted only in rising sequence order and only while this search still owns
 * _resourceSearchCancellation and its request id.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;

namespace RenlaBex;

public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Returns a fixed message when position is null, negative or not finite; !(&gt;= 0) also
    /// rejects NaN. Seconds are truncated and clamped at 0, so 3725.9 gives 1 hour, 2 minutes, 5
    /// seconds. Total duration is given only for non-live playback with a positive finite value.
    /// </summary>
    internal static string PlaybackProgressText(double? position, double? duration, bool live, bool paused)
    {
        static string Time(double seconds)
        {
            var total = (long)Math.Max(0, seconds);
            return (total >= 3600 ? total / 3600 + "小时" : "")
                + (total >= 60 ? total / 60 % 60 + "分" : "")
                + total % 60 + "秒";
        }
        if (position is null || !(position.Value >= 0) || !double.IsFinite(position.Value))
        {
            return "暂时无法读取当前播放进度，请稍后重试。";
        }
        return (paused ? "已暂停，" : "")
            + (live ? "当前直播已播放" : "当前播放进度")
            + Time(position.Value)
            + (live
                ? "，直播没有固定总时长。"
                : duration is > 0 && double.IsFinite(duration.Value)
                    ? "，总时长" + Time(duration.Value) + "。"
                    : "，总时长暂不可用。");
    }

    /// <summary>
    /// Each button handler checks CurrentRadioPlayback again, because a click can arrive after
    /// playback has switched to something else.
    /// </summary>
    private void InitializeRadioPlaybackControls()
    {
        _radioPlaybackControls.AccessibleName = "广播播放控制";
        _radioPlaybackControls.Controls.Add(_radioPlaybackTitle);
        AddRadioPlaybackButton("广播暂停或继续", () => { if (CurrentRadioPlayback) { TogglePause(); } });
        AddRadioPlaybackButton("停止广播", () =>
        {
            if (!CurrentRadioPlayback) { return; }
            StopCurrentPlayback(true);
            _haokanList.Focus();
            Announce("已停止广播播放。");
        });
        AddRadioPlaybackButton("广播备用线路", () =>
        {
            if (CurrentRadioPlayback && _radioPlaybackChannel is { } channel) { _ = ShowHaokanLinesAsync(channel); }
        });
    }
    private void RefreshRadioPlaybackControls()
    {
        // The strip is hidden and disabled unless radio is playing with a known channel. The
        // accessible name mirrors the title text for screen readers.
        var current = CurrentRadioPlayback && _radioPlaybackChannel is not null;
        _radioPlaybackControls.Visible = current; _radioPlaybackControls.Enabled = current;
        _radioPlaybackTitle.Text = current ? "正在播放广播：" + _radioPlaybackChannel!.Name : "";
        _radioPlaybackTitle.AccessibleName = _radioPlaybackTitle.Text;
    }

    private void CancelResourceSearch()
    {
        _resourceSearchCancellation?.Cancel();
        _resourceSearchCancellation = null;
    }

    /// <summary>
    /// Partial updates and the final outcome share one sequence counter, so an older payload cannot
    /// overwrite a newer one. The list is cleared for the keyword only on the first accepted
    /// payload. Errors after cancellation are ignored, and earlier partial results are kept.
    /// </summary>
    private async Task SearchResourcesProgressivelyAsync(string keyword, int requestId, long focusRequest)
    {
        using var cancellation = new CancellationTokenSource();
        _resourceSearchCancellation = cancellation;
        var acceptedSequence = 0;
        var presented = false;
        void ApplyUpdate(ResourceSearchUpdate update)
        {
            if (!IsCurrentResourceSearch(requestId, cancellation) || update.Sequence <= acceptedSequence) { return; }
            acceptedSequence = update.Sequence;
            _results = update.Items.ToList();
            _lastVideoSearchKeyword = keyword;
            if (!presented) { presented = true; ClearVideoResultsForKeyword(keyword, focusRequest); }
            RefreshVideoSearchResultList(update.Done);
            if (!update.Done) { Announce("正在搜索更多结果。"); return; }
            Announce(_results.Count == 0 ? "没有搜索到结果。" : "搜索完成，共 " + _results.Count + " 条结果。");
            if (_results.Count == 0) { FocusSearchCompletion(focusRequest, _haozhuiTab, _videoSearchBox); }
        }
        try
        {
            var outcome = await _client.SearchResourcesProgressivelyAsync(keyword, ApplyUpdate, cancellation.Token);
            // Accept only the newest final payload even if the merge task finished after a newer search.
            if (!IsCurrentResourceSearch(requestId, cancellation) || outcome.Sequence <= acceptedSequence) { return; }
            acceptedSequence = outcome.Sequence;
            _results = outcome.Items.ToList();
            _lastVideoSearchKeyword = keyword;
            if (!presented) { presented = true; ClearVideoResultsForKeyword(keyword, focusRequest); }
            var complete = outcome.Complete ? "" : "；部分来源暂未返回";
            RefreshVideoSearchResultList(true);
            Announce(_results.Count == 0 ? "没有搜索到结果。" : "搜索完成，共 " + _results.Count + " 条结果" + complete + "。");
            if (_results.Count == 0) { FocusSearchCompletion(focusRequest, _haozhuiTab, _videoSearchBox); }
        }
        catch (Exception)
        {
            if (!IsCurrentResourceSearch(requestId, cancellation) || cancellation.IsCancellationRequested) { return; }
            Announce(_results.Count > 0 ? "部分来源暂未返回，已保留现有结果，可重新搜索。" : "搜索失败，请重试。");
            if (_results.Count == 0) { FocusSearchCompletion(focusRequest, _haozhuiTab, _videoSearchBox); }
        }
        finally { if (ReferenceEquals(_resourceSearchCancellation, cancellation)) { _resourceSearchCancellation = null; } }
    }
}
