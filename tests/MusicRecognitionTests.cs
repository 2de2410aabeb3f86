/*
 * Tests the three parts of song recognition one by one: Excerpt picks the start and length in
 * seconds from a file's duration, ReadExcerptAsync decodes that window of a real file into PCM,
 * and ParseResults turns the service's JSON into matches or refuses it. Wave writes the test files
 * the decoding tests feed to ReadExcerptAsync, so those tests need ffmpeg to run.
 */
using System.Text.Json;

namespace RenlaBex.Tests;

// 听歌识曲: the excerpt taken from a chosen file (decoded by ffmpeg) and the reading of the service's reply.
public class MusicRecognitionTests
{
    [Fact]
    public void UpToTenSecondsIsSentWholeALongerFileGivesItsMiddleThreeSeconds()
    {
        Assert.Equal((0, 7), MusicRecognition.Excerpt(7));
        Assert.Equal((0, 10), MusicRecognition.Excerpt(10));
        // The middle three seconds start at (duration − 3) / 2: for 11 s that is 4, for 15 s it is
        // 6.
        Assert.Equal((4, 3), MusicRecognition.Excerpt(11));
        Assert.Equal((6, 3), MusicRecognition.Excerpt(15));
    }

    // 48 kHz stereo 16-bit; with toneFrom/toneTo the 440 Hz tone sounds only between those seconds.
    private static string Wave(int seconds, int toneFrom, int toneTo)
    {
        const int rate = 48_000;
        var path = Path.Combine(Run.TempDir(), "识曲 测试.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // Four bytes per frame (two channels of two bytes): 15 s gives 2,880,000 data bytes, and
        // the RIFF size adds the 36 header bytes after it.
        var bytes = rate * seconds * 4;
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(bytes + 36);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16);
        writer.Write((short)1); writer.Write((short)2); writer.Write(rate); writer.Write(rate * 4);
        writer.Write((short)4); writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(bytes);
        for (var index = 0; index < rate * seconds; index++)
        {
            // The amplitude of 12000 stays within a 16-bit sample; outside the tone window each
            // sample is 0.
            var value = index >= toneFrom * rate && index < toneTo * rate ? (short)(12000 * Math.Sin(2 * Math.PI * 440 * index / rate)) : (short)0;
            writer.Write(value); writer.Write(value);
        }
        return path;
    }

    [Fact]
    public async Task ReadsTheMiddleOfALongFileAsEightKilohertzMonoPcm()
    {
        // The tone lies exactly in the 6–9 s window that Excerpt(15) picks, so a non-zero sample
        // shows the middle of the file was read.
        var excerpt = await MusicRecognition.ReadExcerptAsync(Wave(15, 6, 9), CancellationToken.None);

        // 3 s × 8000 samples × 2 bytes; the tone lies only in seconds 6 to 9.
        Assert.Equal(48_000, excerpt.Length);
        Assert.Contains(excerpt, value => value != 0);
    }

    [Fact]
    public async Task RefusesAShortASilentAndAnUnreadableFile()
    {
        var unreadable = Path.Combine(Run.TempDir(), "x.mp3");
        File.WriteAllText(unreadable, "not audio");
        // The files are too short (2 s), silent (3 s of zeros), and not audio at all.
        foreach (var path in new[] { Wave(2, 0, 2), Wave(3, 0, 0), unreadable })
            await Assert.ThrowsAsync<InvalidOperationException>(() => MusicRecognition.ReadExcerptAsync(path, CancellationToken.None));
    }

    [Fact]
    public void ReadsMatchesAndANoMatchAndRefusesInconsistentReplies()
    {
        IReadOnlyList<MusicRecognitionMatch> Parse(string json) => MusicRecognition.ParseResults(JsonDocument.Parse(json).RootElement);

        var matches = Parse("""{"ok":true,"matched":true,"items":[{"id":"1","source":"wyy","name":"天份","singer":"薛之谦","album":""}]}""");
        Assert.Equal("天份，薛之谦", Assert.Single(matches).ToString());
        Assert.Empty(Parse("""{"ok":true,"matched":false,"items":[]}"""));
        // Each reply contradicts itself: a match with no items or with an item that has no name,
        // and a no-match with no items or with items.
        foreach (var json in new[] { """{"matched":true,"items":[]}""", """{"matched":true,"items":[{"id":"1","source":"wyy"}]}""",
                     """{"matched":false}""", """{"matched":false,"items":[{}]}""" })
            Assert.Throws<InvalidOperationException>(() => Parse(json));
    }
}
