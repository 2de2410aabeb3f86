namespace RenlaBex.Tests;

// 小说朗读 through NovelVoice and the built PririRiaNovelSpeech.exe, with 微软MicrosoftTTS (the System.Speech
// stand-in), which reports progress and completion.
public class NovelReadAloudTests
{
    [Fact]
    public async Task ReadsAChapterChunkByChunkToItsEnd()
    {
        var runtime = Run.TempDir();
        File.WriteAllText(Path.Combine(runtime, "SpeechConfig.json"), "{\"DefaultEngine\":\"微软MicrosoftTTS\"}");
        var speech = Path.Combine(Run.Bin, "Speech");
        var errors = new List<string>();
        var checkpoints = new List<int>();
        var chapterDone = new TaskCompletionSource<bool>();
        using var reader = new NovelReadAloud(
            new NovelVoice(() => SpeechRuntimePreparation.Prepare(speech, runtime), Path.Combine(speech, "PririRiaNovelSpeech.exe")),
            () => { chapterDone.TrySetResult(true); return Task.CompletedTask; }, errors.Add);
        // Two chunks: the voice takes at most 40 characters a request (the spaces keep it short to say).
        reader.Load("开始" + new string(' ', 40) + "结束。", 0);
        reader.Checkpoint = () => checkpoints.Add(reader.Offset);

        await reader.Start(0).WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(chapterDone.Task.IsCompleted);
        Assert.Empty(errors);
        Assert.Equal(reader.Text.Length, reader.Offset);
        Assert.Contains(checkpoints, offset => offset > 0 && offset < reader.Text.Length);
    }
}
