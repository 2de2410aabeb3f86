namespace RenlaBex.Tests;

// ZheYinSpeech over the built PririRiaNovelSpeech.exe in shared mode, prepared from bin/Speech as the
// app prepares its runtime. The bundled settings name no engine, so the AiSound stand-in speaks; it
// writes each run of its queue to a WAV file in $STUB_AUDIO_DIR, whose header gets its length when
// the run ends.
public class ZheYinSpeechTests
{
    private static T WaitFor<T>(Func<T> probe, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = probe();
            if (!EqualityComparer<T>.Default.Equals(value, default!)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Thread.Sleep(100);
        }
    }

    private static long WavDataBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[44];
        return stream.Read(header, 0, 44) == 44 ? BitConverter.ToUInt32(header, 40) : 0;
    }

    private static (ZheYinSpeech Voice, string Audio, List<Exception> Errors) Start()
    {
        var audio = Run.TempDir();
        Environment.SetEnvironmentVariable("STUB_AUDIO_DIR", audio);
        var runtime = Run.TempDir();
        var errors = new List<Exception>();
        var voice = new ZheYinSpeech(runtime, error => { lock (errors) errors.Add(error); },
            () => SpeechRuntimePreparation.Prepare(Path.Combine(Run.Bin, "Speech"), runtime));
        return (voice, audio, errors);
    }

    [Fact]
    public void SpeaksAStopEndsTheSpeechAndALaterRequestSpeaksAgain()
    {
        var (voice, audio, errors) = Start();
        using (voice)
        {
            // About half a minute of speech, so only the stop can end it within the wait below.
            voice.Speak(string.Concat(Enumerable.Repeat("这是一段用来测试停止朗读的长文本。", 30)), true);
            var first = WaitFor(() => Directory.GetFiles(audio, "*.wav").SingleOrDefault());
            WaitFor(() => new FileInfo(first).Length > 44 + 16000);
            voice.Stop();
            WaitFor(() => WavDataBytes(first) > 0, 5);

            voice.Speak("第二段。", true);
            var second = WaitFor(() => Directory.GetFiles(audio, "*.wav").SingleOrDefault(path => path != first));
            WaitFor(() => WavDataBytes(second) > 0);
        }
        Assert.True(voice.Completion.Wait(15000));
        Assert.Empty(errors);
    }

    [Fact]
    public void AnErrorReplyIsReportedAndTheVoiceKeepsSpeaking()
    {
        var (voice, audio, errors) = Start();
        using (voice)
        {
            // The helper takes at most 16000 characters a request.
            voice.Speak(new string('长', 16001), true);
            var error = WaitFor(() => { lock (errors) return errors.FirstOrDefault(); });
            Assert.Equal("语音文本长度不正确。", error.Message);

            voice.Speak("你好。", true);
            var wav = WaitFor(() => Directory.GetFiles(audio, "*.wav").SingleOrDefault());
            WaitFor(() => WavDataBytes(wav) > 0);
        }
        Assert.True(voice.Completion.Wait(15000));
        Assert.Single(errors);
    }
}
