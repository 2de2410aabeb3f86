using System.Text.Json;

namespace RenlaBex;

/// <summary>
/// Subtitle recognition (字幕识别): while mpv plays a video and the setting is on, the subtitles
/// of the playing picture are read aloud. Text subtitles come from the player itself; burned-in
/// ones are read from a captured frame by SubtitleOcr. A line is spoken once two reads show it
/// (SubtitleCueGate).
/// </summary>
public sealed partial class WinFormsMainForm : ThemedForm
{
    private const int SubtitleReadIntervalMs = 700;

    private void StartSubtitleReading()
    {
        ResetSubtitleReading(false);
        if (_appClosing || _subtitleFailed || _subtitleVoiceSettingsOpen || !_settings.SubtitleRecognitionEnabled ||
            _playerBackend != "mpv" || CurrentPlaybackReturnsToMusic() || CurrentRadioPlayback)
        {
            return;
        }
        if (_subtitleTimer is null)
        {
            _subtitleTimer = new System.Windows.Forms.Timer { Interval = SubtitleReadIntervalMs };
            _subtitleTimer.Tick += async (_, _) => await ReadSubtitleFrameAsync();
        }
        _subtitleCancellation = new CancellationTokenSource();
        _subtitleTimer.Start();
    }

    /// <summary>
    /// Stops reading and forgets the held line; a new track (clearTrack) also starts the failure
    /// counts over.
    /// </summary>
    private void ResetSubtitleReading(bool clearTrack)
    {
        _subtitleTimer?.Stop();
        _subtitleGeneration++;
        var cancellation = _subtitleCancellation;
        _subtitleCancellation = null;
        cancellation?.Cancel();
        _subtitleCue.Reset();
        if (clearTrack)
        {
            _subtitleFailures = 0;
            _subtitleSpeechFailures = 0;
            _subtitleNextAttempt = 0;
        }
    }

    /// <summary>
    /// The player window's 字幕识别 item.
    /// </summary>
    private void ToggleSubtitleReading()
    {
        _settings = _settings with { SubtitleRecognitionEnabled = !_settings.SubtitleRecognitionEnabled };
        _dataStore.SaveSettings(_settings);
        _subtitleFailed = false;
        if (_settings.SubtitleRecognitionEnabled)
        {
            StartSubtitleReading();
        }
        else
        {
            ResetSubtitleReading(false);
        }
        SetPassiveStatus(_settings.SubtitleRecognitionEnabled ? "字幕识别已开启。" : "字幕识别已关闭。");
    }

    /// <summary>
    /// One read. A frame the player cannot give yet (starting, seeking) is tried again on the next
    /// tick; recognition that keeps failing, or missing models, switch reading off.
    /// </summary>
    private async Task ReadSubtitleFrameAsync()
    {
        if (_appClosing || _subtitleBusy || _subtitleFailed || _playerBackend != "mpv" || _playerProcess is null ||
            Environment.TickCount64 < _subtitleNextAttempt)
        {
            return;
        }
        _subtitleBusy = true;
        int generation = _subtitleGeneration;
        var token = _subtitleCancellation?.Token ?? CancellationToken.None;
        var frame = Path.Combine(Path.GetTempPath(), "haozhui_subtitle_" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // A seek or pause shows other lines, so the held one is dropped.
            if (_subtitleLastControlVersion != _playbackControlVersion)
            {
                _subtitleLastControlVersion = _playbackControlVersion;
                _subtitleCue.Reset();
            }
            var text = await SendMpvRequestAsync("[\"get_property\",\"sub-text\"]", 1000) is { ValueKind: JsonValueKind.String } value
                ? value.GetString() ?? ""
                : "";
            if (text.Trim().Length == 0)
            {
                bool captured;
                try
                {
                    captured = await CaptureSubtitleFrameAsync(_mpvIpcPath, frame, token);
                }
                catch (Exception ex) when (!token.IsCancellationRequested && ex is OperationCanceledException or TimeoutException or IOException or JsonException)
                {
                    captured = false;
                }
                if (!captured)
                {
                    _ = CleanupLateSubtitleFrameAsync(frame);
                    return;
                }
                if (_subtitleOcr is null)
                {
                    if (!SubtitleComponents.Current.Ready(token))
                    {
                        _subtitleFailed = true;
                        ResetSubtitleReading(false);
                        Announce(SubtitleComponents.MissingMessage);
                        return;
                    }
                    var directory = SubtitleComponents.Current.PrepareForOcr(token);
                    _subtitleOcr = await Task.Run(() => new SubtitleOcr(directory), token);
                }
                var ocr = _subtitleOcr;
                text = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(frame);
                    using var picture = new Bitmap(stream);
                    // Subtitles sit in the lower third of the picture.
                    using var band = picture.Clone(Rectangle.FromLTRB(0, picture.Height * 2 / 3, picture.Width, picture.Height), picture.PixelFormat);
                    return ocr.Read(band);
                }, token);
            }
            if (generation != _subtitleGeneration || _appClosing)
            {
                return;
            }
            _subtitleFailures = 0;
            var cue = _subtitleCue.Accept(text);
            if (cue.Length > 0)
            {
                SpeakWithZheYinSpeech(cue);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogDiagnostic("subtitle_read_failed", "type=" + ex.GetType().Name + ", error=" + SanitizeLogText(ex.Message));
            if (++_subtitleFailures >= 3)
            {
                _subtitleFailed = true;
                ResetSubtitleReading(false);
                Announce("字幕识别暂不可用。");
            }
            else
            {
                _subtitleNextAttempt = Environment.TickCount64 + 5000;
            }
        }
        finally
        {
            _subtitleBusy = false;
            try { File.Delete(frame); } catch (IOException) { }
        }
    }
}
