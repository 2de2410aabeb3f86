namespace RenlaBex;

/// <summary>
/// Reading an AI song analysis aloud: the server turns the text into speech for the signed-in
/// account, and the clip plays through MCI under its own alias (_musicTtsAlias), beside the music.
/// </summary>
public sealed partial class WinFormsMainForm
{
    /// <summary>
    /// Speaks the analysis text. Any earlier reading stops first; onStarted runs once the clip
    /// plays. Failures are announced; the token stops the reading (OperationCanceledException), a
    /// newer reading replaces it. Returns when the clip has finished.
    /// </summary>
    private async Task SpeakMusicAnalysisAsync(UserSession session, string text, string title, CancellationToken cancellationToken,
        Action? onStarted = null)
    {
        StopMusicAnalysisSpeech();
        var request = new MusicTtsRequestState { mainForm = this, text = text, title = title };
        MusicTtsAudioResult? audio;
        try
        {
            audio = await ExecuteAuthenticatedRequestAsync(request.GenerateAudioAsync, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            request.ReportFailure("在线朗读失败：" + ex.Message);
            return;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // No audio means the account was signed out on the way.
        if (audio is null || audio.Audio.Length == 0)
        {
            request.ReportFailure(audio is null ? "请先登录后再使用在线朗读。" : "在线朗读失败：服务器没有返回语音。");
            return;
        }
        var path = Path.Combine(Path.GetTempPath(), "renlabex_music_tts_" + Guid.NewGuid().ToString("N") + (audio.Format == "wav" ? ".wav" : ".mp3"));
        var alias = "music_tts_" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(path, audio.Audio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            request.ReportFailure("在线朗读失败：" + ex.Message);
            return;
        }
        _musicTtsAlias = alias;
        _musicTtsFilePath = path;
        if (!Mci("open \"" + Utils.EscapeMci(path) + "\" type mpegvideo alias " + alias) || !Mci("play " + alias))
        {
            StopMusicAnalysisSpeech();
            request.ReportFailure("在线朗读失败：无法播放朗读语音。");
            return;
        }
        onStarted?.Invoke();
        // The watch ends with the clip (or when a newer reading replaces it); cancelling stops it.
        var watch = new MusicTtsPlaybackWatch { mainForm = this, alias = alias };
        using (cancellationToken.Register(() => RunOnUi(watch.StopIfCurrent)))
            await watch.WatchPlaybackAsync();
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Stops and closes the clip being read and deletes its file. Safe when nothing is read.
    /// </summary>
    private void StopMusicAnalysisSpeech()
    {
        var alias = _musicTtsAlias;
        var path = _musicTtsFilePath;
        _musicTtsAlias = "";
        _musicTtsFilePath = "";
        if (!string.IsNullOrEmpty(alias))
        {
            Mci("stop " + alias);
            Mci("close " + alias);
        }
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
