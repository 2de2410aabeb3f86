/*
 * Tests SubtitleCueGate and the OCR components. The gate returns "" for a line's first sighting
 * and releases it on the next. It drops variants differing from the released line only by spaces
 * or punctuation, until Reset. The probe installs served model files and reads frames rendered
 * here.
 */
namespace RenlaBex.Tests;

public class SubtitleOcrTests
{
    [Fact]
    public void CueGateHoldsAFirstSightingAndDropsPunctuationOnlyRepeatsUntilReset()
    {
        var cue = new SubtitleCueGate();
        Assert.Equal("", cue.Accept("测试字幕"));
        Assert.Equal("测试字幕", cue.Accept("测试字幕"));
        // Added punctuation or spaces do not make a new line, so nothing is released.
        Assert.Equal("", cue.Accept("测试字幕！"));
        Assert.Equal("", cue.Accept("测试 字幕。"));
        // A new line is held once more, then released.
        Assert.Equal("", cue.Accept("字幕识别"));
        Assert.Equal("字幕识别", cue.Accept("字幕识别"));
        cue.Reset();
        // After Reset the same line is held again before release.
        Assert.Equal("", cue.Accept("字幕识别"));
        Assert.Equal("字幕识别", cue.Accept("字幕识别"));
    }

    [Fact]
    public void IsReadableNeedsTwoLettersAndConfidence()
    {
        // A single letter, even with punctuation and high confidence, is rejected. A confidence of
        // .2 is too low where .9 passes.
        Assert.True(SubtitleCueGate.IsReadable("测试字幕", .9f));
        Assert.False(SubtitleCueGate.IsReadable("一", .999f));
        Assert.False(SubtitleCueGate.IsReadable("一！", .999f));
        Assert.False(SubtitleCueGate.IsReadable("测试字幕", .2f));
    }

    [Fact]
    public async Task ProbeInstallsTheServedModelsAndReadsRenderedSubtitles()
    {
        var served = Run.TempDir();
        var root = Run.TempDir();
        SubtitleModels.Generator.Write(served);
        // The probe installs the files the embedded manifest pins, then reads "" from a black frame
        // and 字幕识别测试 from one rendered with System.Drawing.
        Assert.Equal(0, await SubtitleComponentsSelfCheck.ProbeAsync(served, root));
        using var ocr = new SubtitleOcr(Path.Combine(root, "ocr-standin-1-windows-x64"));
        using var frame = new Bitmap(1280, 720);
        using (var graphics = Graphics.FromImage(frame))
        using (var font = new Font(SubtitleModels.Generator.FontName, 30))
        {
            // White text on a dark, non-black background sits low in the 720-pixel frame. The read
            // must return both lines joined by "\n".
            graphics.Clear(Color.FromArgb(30, 40, 20));
            graphics.DrawString("测试字幕\n识别", font, Brushes.White, 500, 560);
        }
        Assert.Equal("测试字幕\n识别", ocr.Read(frame));
    }

    [Fact]
    public async Task ComponentSelfCheckPasses() => Assert.Equal(0, await SubtitleComponentsSelfCheck.RunAsync());
}
