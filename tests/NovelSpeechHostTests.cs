/*
 * Runs the speech host executable as a child process and checks its replies. Each test prepares a
 * temporary folder holding a settings file and the speech runtime, then starts the executable in
 * that folder. It sends one command per line over standard input and reads one reply per line from
 * standard output. Host owns the process and its folder, and Request wraps text as the commands'
 * Base64 payload. Host must be disposed so the process gets its quit command, and it is killed if
 * it does not exit.
 */
using System.Diagnostics;

namespace RenlaBex.Tests;

// PririRiaNovelSpeech.exe started as 005's NovelVoice starts it: copied with the speech runtime
// into a prepared folder and driven line by line over redirected standard input and output.
public class NovelSpeechHostTests
{
    /// <summary>
    /// Writes the settings before Prepare, so the prepared folder starts with the engine the test
    /// picks; the process starts only after both exist.
    /// </summary>
    private sealed class Host : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A fresh temporary folder per host, so one test's settings and audio files never reach
        /// another.
        /// </summary>
        internal readonly string Dir = Run.TempDir();

        /// <summary>
        /// For tests that only pick the engine: TTSInfos is written as an empty JSON object.
        /// </summary>
        internal Host(string defaultEngine, params string[] args) : this(defaultEngine, "{}", args) { }

        internal Host(string defaultEngine, string ttsInfos, string[] args)
        {
            // The prepared folder keeps its own settings file, as a user's settings survive a re-prepare.
            string dir = Dir;
            // The JSON is built by concatenation, so ttsInfos must already be valid JSON and
            // defaultEngine must hold no quote or backslash.
            File.WriteAllText(Path.Combine(dir, "SpeechConfig.json"), "{\"DefaultEngine\":\"" + defaultEngine + "\",\"TTSInfos\":" + ttsInfos + "}");
            SpeechRuntimePreparation.Prepare(Path.Combine(Run.Bin, "Speech"), dir);
            // Arguments are joined with single spaces and no quoting, so each must be a single
            // word.
            var start = new ProcessStartInfo(Path.Combine(dir, "PririRiaNovelSpeech.exe"), string.Join(" ", args))
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            // Points the engine's audio output into the prepared folder, where the speed test
            // searches for the WAV.
            start.EnvironmentVariables["STUB_AUDIO_DIR"] = dir;
            process = Process.Start(start)!;
            // Standard error is drained and discarded in the background, so the host cannot block
            // on a full error pipe while the test reads only standard output.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Flushes after every command because the host reads line by line and would otherwise wait
        /// on buffered input.
        /// </summary>
        internal void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        /// <summary>
        /// Waits at most the given seconds for one reply line and throws TimeoutException instead
        /// of hanging the test; null means the host closed its output.
        /// </summary>
        internal string? Read(int seconds = 15)
        {
            var line = process.StandardOutput.ReadLineAsync();
            return line.Wait(TimeSpan.FromSeconds(seconds)) ? line.Result : throw new TimeoutException("no reply from the speech host");
        }

        public void Dispose()
        {
            // Q asks the host to quit; an IOException means the pipe is already gone because the
            // process ended.
            try { Send("Q"); } catch (IOException) { }
            // Allows ten seconds for a clean exit, then kills the process so no host outlives the
            // test.
            if (!process.WaitForExit(10000)) process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// Base64 of the UTF-8 bytes holds no tab or line break, so the text cannot split the
    /// tab-separated, line-based commands.
    /// </summary>
    private static string Request(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void ReadsATextWithProgressUntilDoneAndRefusesAnEmptyRequest()
    {
        using var host = new Host("微软MicrosoftTTS");
        // An engine that reports completion makes the host greet with READY.
        Assert.Equal("READY", host.Read());

        host.Send("R\t" + Request("你好。这是第二句。"));
        var lines = new List<string?>();
        // Collects replies until the first line that is not PROGRESS; the 60-second wait allows
        // for real synthesis of both sentences.
        do lines.Add(host.Read(60)); while (lines[^1]!.StartsWith("PROGRESS\t"));

        Assert.Equal("DONE", lines[^1]);
        // More than one line means at least one PROGRESS came before DONE.
        Assert.True(lines.Count > 1);
        // An R with an empty payload is refused; the ERROR payload after its six-character prefix
        // is Base64 UTF-8 text, decoded for the comparison.
        host.Send("R\t");
        var error = host.Read()!;
        Assert.StartsWith("ERROR\t", error);
        Assert.Equal("朗读正文长度不正确。", Encoding.UTF8.GetString(Convert.FromBase64String(error.Substring(6))));
    }

    [Fact]
    public void AnEngineWithoutCompletionReportsUntracked()
    {
        using var host = new Host("讯飞AisoundTTS");
        // An engine without completion makes the host greet with UNTRACKED instead of READY and
        // answer a read the same way, so no DONE can be awaited.
        Assert.Equal("UNTRACKED", host.Read());

        host.Send("R\t" + Request("你好。"));

        Assert.Equal("UNTRACKED", host.Read());
    }

    [Fact]
    public void ReadsFasterAfterAFasterSpeedIsSaved()
    {
        // The AiSound stand-in writes what it says to a WAV in $STUB_AUDIO_DIR, whose header gets
        // its data size when the text ends.
        long Spoken(string ttsInfos)
        {
            // Each call starts its own host and folder, so the two runs speak the same text under
            // different saved settings.
            using var host = new Host("讯飞AisoundTTS", ttsInfos, []);
            Assert.Equal("UNTRACKED", host.Read());
            host.Send("R\t" + Request("你好，这是一段测试朗读的文字。"));
            Assert.Equal("UNTRACKED", host.Read());
            var header = new byte[44];
            // Polls every 100 ms for up to 30 seconds; the file is opened with FileShare.ReadWrite
            // because the engine may still be writing it.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(100))
            {
                var wav = Directory.GetFiles(host.Dir, "AISound-*.wav").SingleOrDefault();
                if (wav == null) continue;
                using var stream = new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // In a 44-byte WAV header the data size sits at byte 40; it stays zero until the
                // text ends, so a positive value is the length of the spoken audio in bytes.
                if (stream.Read(header, 0, 44) == 44 && BitConverter.ToUInt32(header, 40) > 0) return BitConverter.ToUInt32(header, 40);
            }
            throw new TimeoutException("the speech host's WAV was not finished");
        }

        // Speed 100 must yield between 1 byte and 60 percent of the default's bytes, e.g. 100000
        // default bytes allow at most 60000.
        Assert.InRange(Spoken("{\"AisoundTTS\":{\"Speed\":100}}"), 1, Spoken("{}") * 6 / 10);
    }

    [Fact]
    public void SharedSpeechAcceptsByRevisionAndCancelsOlderRequests()
    {
        // With --shared-speech a revision precedes the text: a request older than the newest
        // revision is cancelled, and S only raises the revision, so 5 is refused after S 6 while 6
        // is accepted.
        using var host = new Host("讯飞AisoundTTS", "--shared-speech");
        Assert.Equal("READY", host.Read());

        host.Send("R\t5\t" + Request("第五。"));
        Assert.Equal("ACCEPTED", host.Read());
        host.Send("R\t3\t" + Request("第三。"));
        Assert.Equal("CANCELLED", host.Read());
        host.Send("S\t6");
        host.Send("R\t5\t" + Request("第五。"));
        Assert.Equal("CANCELLED", host.Read());
        host.Send("R\t6\t" + Request("第六。"));
        Assert.Equal("ACCEPTED", host.Read());
    }
}
