using System.Diagnostics;

namespace RenlaBex;

/// <summary>
/// The audio that 听歌识曲 sends: a short excerpt of the chosen file, decoded by FFmpeg to 8 kHz
/// mono 16-bit PCM, the form RecognizeMusicAsync accepts (3 to 10 seconds).
/// </summary>
internal static partial class MusicRecognition
{
    private const int ExcerptSampleRate = 8000;
    private const double MinimumExcerptSeconds = 3;
    private const double MaximumExcerptSeconds = 10;

    /// <summary>
    /// The window taken from audio of the given length: up to 10 seconds is taken whole; longer
    /// audio gives the 3 seconds in its middle.
    /// </summary>
    internal static (double Start, double Length) Excerpt(double durationSeconds) =>
        durationSeconds > MaximumExcerptSeconds
            ? ((durationSeconds - MinimumExcerptSeconds) / 2, MinimumExcerptSeconds)
            : (0, durationSeconds);

    /// <summary>
    /// Decodes the file and returns its excerpt. Audio that cannot be decoded, is shorter than 3
    /// seconds or is silent in the excerpt is refused with InvalidOperationException.
    /// </summary>
    internal static async Task<byte[]> ReadExcerptAsync(string path, CancellationToken cancellationToken)
    {
        var ffmpeg = Utils.FindFfmpegPath() ?? throw new InvalidOperationException("没有找到 FFmpeg，无法读取音频。");
        var start = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in new[]
        {
            "-hide_banner", "-nostdin", "-loglevel", "error",
            "-i", path,
            "-vn", "-ac", "1", "-ar", ExcerptSampleRate.ToString(), "-f", "s16le", "-"
        })
        {
            start.ArgumentList.Add(argument);
        }
        using var process = OwnedChildProcesses.Start(start);
        // Both pipes are drained while FFmpeg runs so a full pipe cannot stall it.
        using var pcm = new MemoryStream();
        var output = process.StandardOutput.BaseStream.CopyToAsync(pcm);
        var error = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(); } catch { }
            throw;
        }
        await output.ConfigureAwait(false);
        await error.ConfigureAwait(false);
        if (process.ExitCode != 0 || pcm.Length == 0)
            throw new InvalidOperationException("无法读取这个音频文件，请换一个文件。");
        var seconds = pcm.Length / (ExcerptSampleRate * 2.0);
        if (seconds < MinimumExcerptSeconds)
            throw new InvalidOperationException("音频太短，至少需要 3 秒。");
        var (startSeconds, lengthSeconds) = Excerpt(seconds);
        var offset = (int)(startSeconds * ExcerptSampleRate) * 2;
        var count = (int)Math.Min((int)(lengthSeconds * ExcerptSampleRate) * 2, pcm.Length - offset);
        var excerpt = new byte[count];
        Array.Copy(pcm.GetBuffer(), offset, excerpt, 0, count);
        if (excerpt.All(value => value == 0))
            throw new InvalidOperationException("这段音频没有声音，请换一段。");
        return excerpt;
    }
}
