// Stand-in for System.Speech.Synthesis (Windows' System.Speech.dll), which Mono does not have.
// It holds only the members API_Speech's MicrosoftTTS and PririRiaNovelSpeech call. The speaking is
// handed to Debian's espeak-ng: each line of a prompt is synthesized to WAV, played through paplay or
// aplay when a sound device exists (else written to a WAV file in the temp folder), and the progress
// events follow the words of the line spread over its audio length.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public enum SynthesizerState
    {
        Ready,
        Speaking,
        Paused,
    }

    public class Prompt
    {
        internal readonly string Text;
        internal volatile bool Cancelled;

        public Prompt(string textToSpeak)
        {
            Text = textToSpeak;
        }
    }

    public class VoiceInfo
    {
        /// <summary>
        /// The espeak-ng voice file, e.g. sit/cmn, passed to espeak-ng -v.
        /// </summary>
        internal readonly string Identifier;

        internal VoiceInfo(string name, string identifier)
        {
            Name = name;
            Identifier = identifier;
        }

        public string Name { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; }

        public bool Enabled { get; set; } = true;
    }

    public class SpeakProgressEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakProgressEventArgs(Prompt prompt, int characterPosition)
            : base(null, false, null)
        {
            Prompt = prompt;
            CharacterPosition = characterPosition;
        }

        public Prompt Prompt { get; }

        public int CharacterPosition { get; }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            Prompt = prompt;
        }

        public Prompt Prompt { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private static readonly Lazy<ReadOnlyCollection<InstalledVoice>> Voices = new Lazy<ReadOnlyCollection<InstalledVoice>>(ListVoices);
        private static readonly Regex Lines = new Regex(@"[^\r\n]+");
        private static readonly Regex Words = new Regex(@"[\u2E80-\u9FFF\uF900-\uFAFF]|[^\s\u2E80-\u9FFF\uF900-\uFAFF]+");
        private readonly object sync = new object();
        private readonly Queue<Prompt> queue = new Queue<Prompt>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Prompt current;
        private Process player;
        private Thread worker;
        private bool disposed;
        private int rate;
        private int volume = 100;

        public SpeechSynthesizer()
        {
            // The first voice whose file ends in /en, else the first listed; System.Speech starts
            // with the system's default voice.
            Voice = Voices.Value.Select(v => v.VoiceInfo).FirstOrDefault(v => v.Identifier.EndsWith("/en")) ?? Voices.Value.FirstOrDefault()?.VoiceInfo;
        }

        public event EventHandler<SpeakProgressEventArgs> SpeakProgress;

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        /// <summary>
        /// -10 to 10, 0 being espeak-ng's normal 175 words per minute; each 10 steps speeds up or
        /// slows down three times.
        /// </summary>
        public int Rate
        {
            get => rate;
            set => rate = value < -10 || value > 10 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
        }

        /// <summary>
        /// 0 to 100, espeak-ng's amplitude (100 is its normal).
        /// </summary>
        public int Volume
        {
            get => volume;
            set => volume = value < 0 || value > 100 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
        }

        public VoiceInfo Voice { get; private set; }

        public SynthesizerState State { get; private set; }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return Voices.Value;
        }

        public void SelectVoice(string name)
        {
            Voice = Voices.Value.FirstOrDefault(v => v.Enabled && v.VoiceInfo.Name == name)?.VoiceInfo
                ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        /// <summary>
        /// Does nothing here: output always goes to paplay, aplay or a temp WAV file. System.Speech
        /// switches output back to the default device.
        /// </summary>
        public void SetOutputToDefaultAudioDevice()
        {
        }

        public Prompt SpeakAsync(string textToSpeak)
        {
            Prompt prompt = new Prompt(textToSpeak ?? throw new ArgumentNullException(nameof(textToSpeak)));
            lock (sync)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(SpeechSynthesizer));
                }
                queue.Enqueue(prompt);
                State = SynthesizerState.Speaking;
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true, Name = "espeak-ng" };
                    worker.Start();
                }
                Monitor.Pulse(sync);
            }
            return prompt;
        }

        public void SpeakAsyncCancelAll()
        {
            lock (sync)
            {
                foreach (Prompt prompt in queue)
                {
                    prompt.Cancelled = true;
                }
                if (current != null)
                {
                    current.Cancelled = true;
                    try { player?.Kill(); } catch (InvalidOperationException) { }
                    wake.Set();
                }
            }
        }

        public void Dispose()
        {
            SpeakAsyncCancelAll();
            lock (sync)
            {
                disposed = true;
                Monitor.Pulse(sync);
            }
        }

        private static ReadOnlyCollection<InstalledVoice> ListVoices()
        {
            // Columns: Pty Language Age/Gender VoiceName File Other Languages.
            string[] lines = Encoding.UTF8.GetString(Run("--voices", null, out string errors)).Split('\n');
            return lines.Skip(1).Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length >= 5)
                .Select(parts => new InstalledVoice(new VoiceInfo(parts[3], parts[4]))).ToList().AsReadOnly();
        }

        /// <summary>
        /// Runs espeak-ng with the text on its standard input and returns its standard output.
        /// </summary>
        private static byte[] Run(string arguments, string input, out string errors)
        {
            ProcessStartInfo start = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                Task write = Task.Run(() =>
                {
                    using (Stream stdin = process.StandardInput.BaseStream)
                    {
                        if (input != null)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(input);
                            stdin.Write(bytes, 0, bytes.Length);
                        }
                    }
                });
                MemoryStream output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                errors = error.Result;
                if (process.ExitCode != 0)
                {
                    throw new IOException("espeak-ng: " + errors.Trim());
                }
                return output.ToArray();
            }
        }

        private void Work()
        {
            while (true)
            {
                Prompt prompt;
                lock (sync)
                {
                    while (queue.Count == 0 && !disposed)
                    {
                        State = SynthesizerState.Ready;
                        Monitor.Wait(sync);
                    }
                    if (disposed && queue.Count == 0)
                    {
                        State = SynthesizerState.Ready;
                        return;
                    }
                    current = prompt = queue.Dequeue();
                    State = SynthesizerState.Speaking;
                    wake.Reset();
                }
                Exception error = null;
                try
                {
                    Speak(prompt);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                lock (sync)
                {
                    current = null;
                    player = null;
                }
                // Raised on the worker thread here, as is SpeakProgress; System.Speech posts its
                // events to the caller's synchronization context.
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, prompt.Cancelled ? null : error, prompt.Cancelled));
            }
        }

        private void Speak(Prompt prompt)
        {
            foreach (Match line in Lines.Matches(prompt.Text))
            {
                if (prompt.Cancelled)
                {
                    return;
                }
                if (line.Value.Trim().Length == 0)
                {
                    continue;
                }
                int wordsPerMinute = Math.Max(80, Math.Min(450, (int)Math.Round(175 * Math.Pow(3, rate / 10.0))));
                byte[] wave = Run("-b 1 --stdin --stdout -v " + Voice.Identifier + " -s " + wordsPerMinute + " -a " + volume, line.Value, out string errors);
                // espeak-ng writes a 44-byte header whose sizes are left open; the byte rate is at 28.
                double seconds = wave.Length > 44 ? (wave.Length - 44) / (double)BitConverter.ToInt32(wave, 28) : 0;
                Stopwatch clock = Stopwatch.StartNew();
                Play(wave);
                foreach (Match word in Words.Matches(line.Value))
                {
                    int due = (int)(seconds * 1000 * word.Index / line.Length - clock.ElapsedMilliseconds);
                    if (due > 0)
                    {
                        wake.WaitOne(due);
                    }
                    if (prompt.Cancelled)
                    {
                        return;
                    }
                    SpeakProgress?.Invoke(this, new SpeakProgressEventArgs(prompt, line.Index + word.Index));
                }
                int rest = (int)(seconds * 1000 - clock.ElapsedMilliseconds);
                if (rest > 0)
                {
                    wake.WaitOne(rest);
                }
                Process playing = player;
                playing?.WaitForExit();
            }
        }

        /// <summary>
        /// Starts paplay or aplay on the sound device, or writes the WAV file when there is none.
        /// </summary>
        private void Play(byte[] wave)
        {
            string runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            string program = Environment.GetEnvironmentVariable("PULSE_SERVER") != null || (runtime != null && File.Exists(Path.Combine(runtime, "pulse/native"))) ? "paplay"
                : Directory.Exists("/dev/snd") ? "aplay" : null;
            if (program != null && File.Exists("/usr/bin/" + program))
            {
                Process process = Process.Start(new ProcessStartInfo(program, program == "aplay" ? "-q -" : "")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                });
                lock (sync)
                {
                    player = process;
                }
                Task.Run(() =>
                {
                    try
                    {
                        using (Stream stdin = process.StandardInput.BaseStream)
                        {
                            stdin.Write(wave, 0, wave.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                });
                return;
            }
            // The open sizes are filled in so the file is a complete WAV.
            BitConverter.GetBytes(wave.Length - 8).CopyTo(wave, 4);
            BitConverter.GetBytes(wave.Length - 44).CopyTo(wave, 40);
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "System.Speech-" + Process.GetCurrentProcess().Id + ".wav"), wave);
        }
    }
}
