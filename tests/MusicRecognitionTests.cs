namespace RenlaBex.Tests;

public class MusicRecognitionTests
{
    /// <summary>A 16-bit stereo 48 kHz wave; the tone lies only in [toneFrom, toneTo) seconds.</summary>
    private static string Wave(double seconds, double toneFrom, double toneTo)
    {
        const int rate = 48_000;
        var path = Path.Combine(Path.GetTempPath(), "recognition_" + Guid.NewGuid().ToString("N") + ".wav");
        var count = (int)(rate * seconds);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(count * 4 + 36);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16); writer.Write((short)1); writer.Write((short)2);
        writer.Write(rate); writer.Write(rate * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(count * 4);
        for (var index = 0; index < count; index++)
        {
            var time = (double)index / rate;
            var value = time >= toneFrom && time < toneTo ? (short)(12000 * Math.Sin(2 * Math.PI * 440 * time)) : (short)0;
            writer.Write(value); writer.Write(value);
        }
        return path;
    }

    [Fact]
    public async Task ReadsTheMiddleThreeSecondsOfLongAudioAsEightKilohertzMono()
    {
        var path = Wave(15, 6, 9);
        try
        {
            var excerpt = await MusicRecognition.ReadExcerptAsync(path, CancellationToken.None);
            Assert.Equal(48_000, excerpt.Length);
            Assert.Contains(excerpt, value => value != 0);
        }
        finally { File.Delete(path); }
        Assert.Equal((0d, 7d), MusicRecognition.Excerpt(7));
    }

    [Fact]
    public async Task RefusesShortSilentAndUndecodableAudio()
    {
        foreach (var path in new[] { Wave(2, 0, 2), Wave(4, 0, 0) })
        {
            try { await Assert.ThrowsAsync<InvalidOperationException>(() => MusicRecognition.ReadExcerptAsync(path, CancellationToken.None)); }
            finally { File.Delete(path); }
        }
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "not an audio file");
        try { await Assert.ThrowsAsync<InvalidOperationException>(() => MusicRecognition.ReadExcerptAsync(text, CancellationToken.None)); }
        finally { File.Delete(text); }
    }
}
