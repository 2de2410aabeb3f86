/*
 * Runs self-checks of the music recognition feature and reports each result to the console as
 * name=True or name=False. RunAsync covers the embedded cue sounds, the recognition transport,
 * request and response handling through a fake HTTP handler, excerpt selection, and decoding of
 * generated WAV files plus copies converted by ffmpeg. RunWindow drives a MusicRecognitionForm
 * inside a message loop with stub delegates, to check cue sounds, cancellation and late results.
 * Every check feeds one shared passed flag, and both entry points return 0 only if all checks
 * held, otherwise 1.
 */
namespace RenlaBex;

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class MusicRecognitionSelfCheck
{
    internal static async Task<int> RunAsync()
    {
        var passed = true;
        // Each embedded cue sound must exist, be exactly 13836 bytes long and match its SHA-256
        // hex digest; a replaced or re-encoded asset fails here.
        foreach (var (name, expected) in new[]
        {
            ("recognition_start.wav", "B087AC923AC03D0013B13C0EA7DEB31BFF714B6BB7535A1148FE8DDC1264DACA"),
            ("recognition_complete.wav", "0ECBA1954A12F08C5318C8832EB65EBD4602B33AA2DF85DC2EFF98F3B6ED16C4")
        })
        {
            using var stream = typeof(MusicRecognitionForm).Assembly.GetManifestResourceStream(
                "RenlaBex.Assets.Sounds." + name);
            Require(
                "recognitionOriginalEmbeddedSound_" + name,
                stream is not null && stream.Length == 13836 &&
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) == expected,
                ref passed);
        }
        // The handler built for recognition must refuse automatic redirects and carry a
        // certificate validation callback; the callback's behaviour is not exercised.
        using (var messageHandler = HaoZhuiApiClient.CreateMusicRecognitionHandler())
        {
            Require(
                "recognitionTransportDisablesRedirects",
                !messageHandler.AllowAutoRedirect &&
                    messageHandler.ServerCertificateCustomValidationCallback is not null,
                ref passed);
        }
        // 48000 bytes is three seconds of 16-bit mono audio at 8000 Hz, the size the fake handler
        // accepts in RequestValid. The single nonzero byte keeps the buffer from being all
        // silence.
        var pcm = new byte[48000];
        pcm[0] = 1;
        var handler = new Handler
        {
            Reply = """{"ok":true,"matched":true,"items":[{"id":"1334647784","source":"wyy","name":"天份","singer":"薛之谦","album":"怪咖"}]}"""
        };
        var normalHandler = new Handler();
        // The client gets two fake handlers so the test can show that recognition uses only the
        // second one and never touches the normal transport.
        var api = new HaoZhuiApiClient(normalHandler, handler);
        var result = await api.RecognizeMusicAsync(pcm);
        Require("recognitionUsesDedicatedTransport", normalHandler.Calls == 0 && handler.Calls == 1, ref passed);
        Require(
            "recognitionPostsOnlyPriririaPcmContract",
            handler.RequestValid && result.Count == 1 && result[0].Id == "1334647784",
            ref passed);
        Require("recognitionReadableResult", result[0].ToString() == "天份，薛之谦，怪咖", ref passed);

        // A well-formed reply with matched false must yield an empty list rather than an error.
        handler.Reply = """{"ok":true,"matched":false,"items":[]}""";
        var none = await api.RecognizeMusicAsync(pcm);
        Require("recognitionNoMatchIsNormal", none.Count == 0, ref passed);

        // When ok is false, the exception message shown must be the service's message field, not
        // the error code.
        handler.Reply = """{"ok":false,"message":"识别繁忙","error":"busy"}""";
        var errorSeen = false;
        try
        {
            await api.RecognizeMusicAsync(pcm);
        }
        catch (Exception exception)
        {
            errorSeen = exception.Message == "识别繁忙";
        }
        Require("recognitionServiceFailureShown", errorSeen, ref passed);
        // For each of 307 and 308 the fake replies with a Location header. The request must fail
        // with an ApiException carrying that status, and Calls must rise by exactly one, which
        // shows the redirect was not followed or retried.
        foreach (var redirectStatus in new[] { (int)HttpStatusCode.TemporaryRedirect, 308 })
        {
            handler.StatusCode = (HttpStatusCode)redirectStatus;
            handler.Reply = "{}";
            var calls = handler.Calls;
            var blocked = false;
            try
            {
                await api.RecognizeMusicAsync(pcm);
            }
            catch (HaoZhuiApiClient.ApiException exception)
            {
                blocked = exception.Code == redirectStatus;
            }
            Require(
                "recognitionRedirect" + redirectStatus + "FailsWithoutRetry",
                blocked && handler.Calls == calls + 1,
                ref passed);
        }
        // The status is reset so later requests in this method get 200 again.
        handler.StatusCode = HttpStatusCode.OK;

        var rejectedMalformed = true;
        // Each payload is missing or contradicts a required part, such as empty or incomplete
        // items when matched is true, or an absent or non-empty items when matched is false.
        // ParseResults must throw InvalidOperationException for all of them, so that a broken
        // reply is never read as no match.
        foreach (var json in new[]
        {
            """{"matched":true,"items":[]}""",
            """{"matched":true,"items":[{}]}""",
            """{"matched":false}""",
            """{"matched":false,"items":[{}]}"""
        })
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            try
            {
                MusicRecognition.ParseResults(document.RootElement);
                // Reaching this line means one payload parsed without throwing, and the combined
                // check then fails.
                rejectedMalformed = false;
            }
            catch (InvalidOperationException)
            {
            }
        }
        Require("recognitionMalformedResponseIsNotNoMatch", rejectedMalformed, ref passed);

        // Both size checks below must throw before any HTTP call, so Calls must stay at this
        // value. The 200-byte input is below the accepted length and the 160002-byte input is
        // above it.
        var before = handler.Calls;
        var rejected = false;
        try
        {
            await api.RecognizeMusicAsync(new byte[200]);
        }
        catch (InvalidOperationException)
        {
            rejected = true;
        }
        Require("recognitionShortInputNeverPosted", rejected && handler.Calls == before, ref passed);
        rejected = false;
        try
        {
            await api.RecognizeMusicAsync(new byte[160_002]);
        }
        catch (InvalidOperationException)
        {
            rejected = true;
        }
        Require("recognitionOversizedInputNeverPosted", rejected && handler.Calls == before, ref passed);

        // The fake now waits on an infinite delay tied to the request token, so the request can
        // only finish by being cancelled, and the await must surface OperationCanceledException.
        handler.WaitForCancellation = true;
        using var cancellation = new CancellationTokenSource();
        var pendingRequest = api.RecognizeMusicAsync(pcm, cancellation.Token);
        cancellation.Cancel();
        var cancelled = false;
        try
        {
            await pendingRequest;
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        Require("recognitionHttpCancellation", cancelled, ref passed);

        // Expected values: a 15-second file gives start 6 and length 3, the middle three seconds
        // (15 - 3) / 2 = 6. A 7-second file is taken whole from 0.
        var middle = MusicRecognition.Excerpt(15);
        Require("recognitionLongFileUsesMiddle", middle == (6, 3), ref passed);
        middle = MusicRecognition.Excerpt(7);
        Require("recognitionShortFileUsesBoundedAudio", middle == (0, 7), ref passed);
        // The temporary WAV goes in the project folder under a GUID name so runs don't collide,
        // and the outer finally deletes it.
        var source = FindSourceDirectory();
        var path = Path.Combine(source, "识曲 自检 " + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            // This 15-second tone is nonzero only from second 6 to 9 (see WriteWave). The excerpt
            // therefore contains sound only if it was taken from the middle, and 48000 bytes means
            // it came out as three seconds of 8 kHz mono.
            WriteWave(path, 15, false);
            var excerpt = await MusicRecognition.ReadExcerptAsync(path, CancellationToken.None);
            Require(
                "recognitionStereo48kToMono8kMiddleThreeSeconds",
                excerpt.Length == 48_000 && excerpt.Any(value => value != 0),
                ref passed);
            foreach (var extension in new[] { ".mp3", ".m4a", ".flac", ".ogg" })
            {
                var converted = Path.ChangeExtension(path, extension);
                try
                {
                    // ffmpeg converts the same WAV into each format, and the converter chooses the
                    // codec from the output extension. ArgumentList passes every argument as-is,
                    // so paths with spaces need no quoting.
                    var start = new ProcessStartInfo(Utils.FindFfmpegPath())
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true
                    };
                    foreach (var argument in new[]
                    {
                        "-hide_banner", "-nostdin", "-loglevel", "error",
                        "-i", path, converted
                    })
                    {
                        start.ArgumentList.Add(argument);
                    }
                    using var process = Process.Start(start)!;
                    // Standard error is read from the start of the run, not after exit, so that a
                    // full pipe cannot stall ffmpeg. The text is awaited only if the exit code is
                    // nonzero.
                    var error = process.StandardError.ReadToEndAsync();
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    try
                    {
                        await process.WaitForExitAsync(wait.Token);
                    }
                    finally
                    {
                        // If the 15-second limit cancelled the wait, the process tree is killed
                        // and awaited before ExitCode is read, since ExitCode cannot be read while
                        // the process is still running.
                        if (!process.HasExited)
                        {
                            process.Kill(entireProcessTree: true);
                            await process.WaitForExitAsync();
                        }
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("测试音频转换失败：" + await error);
                    }
                    var input = await MusicRecognition.ReadExcerptAsync(converted, CancellationToken.None);
                    Console.WriteLine("recognitionDecodedBytes" + extension + "=" + input.Length);
                    Require(
                        "recognitionDecodes" + extension,
                        input.Length == 48_000 && input.Any(value => value != 0),
                        ref passed);
                }
                finally
                {
                    // Removes the converted copy whether or not decoding passed; File.Delete does
                    // not throw when the file was never created.
                    File.Delete(converted);
                }
            }
            using var decodeCancellation = new CancellationTokenSource();
            // Cancelling right after the call starts must end the decode with
            // OperationCanceledException instead of letting it finish.
            var pendingDecode = MusicRecognition.ReadExcerptAsync(path, decodeCancellation.Token);
            decodeCancellation.Cancel();
            var decodeCancelled = false;
            try
            {
                await pendingDecode;
            }
            catch (OperationCanceledException)
            {
                decodeCancelled = true;
            }
            Require("recognitionDecodeCancellation", decodeCancelled, ref passed);

            // The same path is overwritten for each rejection case: two seconds of tone (too
            // short), three seconds of silence, then plain text that is not audio. Each must throw
            // InvalidOperationException.
            WriteWave(path, 2, false);
            var tooShort = false;
            try
            {
                await MusicRecognition.ReadExcerptAsync(path, CancellationToken.None);
            }
            catch (InvalidOperationException)
            {
                tooShort = true;
            }
            Require("recognitionShortFileRejected", tooShort, ref passed);
            WriteWave(path, 3, true);
            var silent = false;
            try
            {
                await MusicRecognition.ReadExcerptAsync(path, CancellationToken.None);
            }
            catch (InvalidOperationException)
            {
                silent = true;
            }
            Require("recognitionSilenceRejected", silent, ref passed);
            File.WriteAllText(path, "not an audio file");
            var invalid = false;
            try
            {
                await MusicRecognition.ReadExcerptAsync(path, CancellationToken.None);
            }
            catch (InvalidOperationException)
            {
                invalid = true;
            }
            Require("recognitionInvalidAudioRejected", invalid, ref passed);
        }
        finally
        {
            File.Delete(path);
        }
        return passed ? 0 : 1;
    }

    /// <summary>
    /// The self-check must run from the folder that contains csharp_desktop/RenlaBex.csproj. From
    /// anywhere else it throws before any file is written.
    /// </summary>
    private static string FindSourceDirectory()
    {
        var source = Path.Combine(Environment.CurrentDirectory, "csharp_desktop");
        if (!File.Exists(Path.Combine(source, "RenlaBex.csproj"))) throw new InvalidOperationException("请从电脑版项目根目录运行此自检。");
        return source;
    }

    /// <summary>
    /// Writes a 44-byte-header PCM WAV: 48 kHz, two channels, 16 bits, so the byte rate is rate * 4
    /// and each frame is 4 bytes. For 15 seconds, count is 720000 frames, the data size is 2880000
    /// bytes and the RIFF size is that plus 36.
    /// </summary>
    private static void WriteWave(string path, int seconds, bool silent)
    {
        const int rate = 48_000;
        var count = rate * seconds;
        var bytes = count * 2 * 2;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(bytes + 36);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(rate);
        writer.Write(rate * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(bytes);
        for (var index = 0; index < count; index++)
        {
            // Files longer than 10 seconds get the 440 Hz tone only in frames 288000 to 431999,
            // which is seconds 6 to 9 at 48000 frames per second. Shorter files are tone
            // throughout unless silent is set. The same sample is written to both channels.
            var value = silent || (seconds > 10 && index is < 288000 or >= 432000)
                ? (short)0
                : (short)(12000 * Math.Sin(2 * Math.PI * 440 * index / rate));
            writer.Write(value);
            writer.Write(value);
        }
    }

    internal static int RunWindow()
    {
        var passed = true;
        using var owner = new Form { Text = "识曲窗口自检" };
        // The checks run after the owner window is shown, inside the message loop that
        // Application.Run starts. Task.Yield returns control to the loop before the dialog is
        // created.
        owner.Shown += async (_, _) =>
        {
            await Task.Yield();
            try
            {
                string? selected = null;
                // These lists record one entry per recognition call: its pending result, its token
                // and its start callback. The tests then complete, cancel or trigger each call in
                // a chosen order. Cues collects every sound request, and the checks read a null
                // entry as playback stopping.
                var pending = new List<TaskCompletionSource<IReadOnlyList<MusicRecognitionMatch>>>();
                var tokens = new List<CancellationToken>();
                var starts = new List<Action>();
                var cues = new List<string>();
                var soundBroken = false;
                void Check(string name, bool ok)
                {
                    Console.WriteLine(name + "=" + ok.ToString());
                    passed &= ok;
                }
                using var dialog = new MusicRecognitionForm(
                    (path, starting, token) =>
                    {
                        // RunContinuationsAsynchronously keeps SetResult from running the dialog's
                        // continuation inline inside the test code, so the test reaches the
                        // following await before the dialog handles the result.
                        var result = new TaskCompletionSource<IReadOnlyList<MusicRecognitionMatch>>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        pending.Add(result);
                        tokens.Add(token);
                        starts.Add(starting);
                        return result.Task;
                    },
                    _ => selected,
                    cue =>
                    {
                        if (soundBroken) throw new InvalidOperationException("sound unavailable");
                        cues.Add(cue);
                    });
                dialog.Show(owner);
                // selected is still null, which stands for a cancelled file picker. No request may
                // start and no cue may play.
                await dialog.ChooseFileAsync();
                Check("recognitionPickerCancelHasNoRequest", pending.Count == 0);
                Check("recognitionPickerCancelHasNoSound", cues.Count == 0);
                selected = "first.wav";
                var first = dialog.ChooseFileAsync();
                Check(
                    "recognitionPreparingFileDoesNotPlayStart",
                    cues.All(cue => cue is null));
                // Invoking the first start callback stands for the upload beginning, and only at
                // this point may the start cue play.
                starts[0]();
                Check("recognitionUploadPlaysStart", cues.LastOrDefault() == "recognition_start.wav");
                selected = "second.wav";
                // Choosing a second file while the first is pending must cancel the first token
                // and stop the sound. The old start callback must then play nothing.
                var second = dialog.ChooseFileAsync();
                Check("recognitionReplacementCancelsOldRequest", tokens[0].IsCancellationRequested);
                Check("recognitionReplacementStopsSound", cues.Count > 0 && cues[^1] is null);
                var staleCount = cues.Count;
                starts[0]();
                Check("recognitionStaleUploadCannotPlaySound", cues.Count == staleCount);
                starts[1]();
                pending[1].SetResult(
                    [new MusicRecognitionMatch("2", "wyy", "新歌曲", "歌手", "专辑")]);
                await second;
                Check(
                    "recognitionMatchedPlaysComplete",
                    cues.LastOrDefault() == "recognition_complete.wav");
                var lateCount = cues.Count;
                // The first request finishes only after the second has. Its result must neither
                // play a cue nor replace the list, which still shows the second request's match.
                pending[0].SetResult(
                    [new MusicRecognitionMatch("1", "wyy", "旧歌曲", "歌手", "专辑")]);
                await first;
                Check("recognitionLateResultCannotPlaySound", cues.Count == lateCount);
                var results = dialog.Controls.OfType<ListBox>().Single();
                Check(
                    "recognitionLateResultCannotOverwrite",
                    results.Items.Count == 1 && results.Items[0].ToString()!.StartsWith("新歌曲"));
                // starts and pending are indexed from the end from here on, because each
                // ChooseFileAsync call adds a new entry.
                var none = dialog.ChooseFileAsync();
                starts[^1]();
                pending[^1].SetResult([]);
                await none;
                Check(
                    "recognitionNoMatchPlaysComplete",
                    cues.LastOrDefault() == "recognition_complete.wav" &&
                        results.Items[0].ToString()!.StartsWith("没有找到"));
                // Failing before the start callback (invalid audio) must play no cue. Failing
                // after it (invalid response) must not play the complete cue.
                var invalidFile = dialog.ChooseFileAsync();
                var invalidCues = cues.Count;
                pending[^1].SetException(new InvalidOperationException("invalid audio"));
                await invalidFile;
                Check("recognitionInvalidFilePlaysNeitherCue", cues.Count == invalidCues);
                var invalidResponse = dialog.ChooseFileAsync();
                starts[^1]();
                var responseCues = cues.Count;
                pending[^1].SetException(new InvalidOperationException("invalid response"));
                await invalidResponse;
                Check("recognitionFailureDoesNotPlayComplete", cues.Count == responseCues);

                var cancelled = dialog.ChooseFileAsync();
                starts[^1]();
                // Cancelling stops the sound, and a start or result that arrives afterwards must
                // add no cue.
                dialog.CancelRecognition();
                Check("recognitionCancelStopsSound", cues.Count > 0 && cues[^1] is null);
                var cancelledCues = cues.Count;
                starts[^1]();
                pending[^1].SetResult([]);
                await cancelled;
                Check("recognitionCancelledRequestHasNoLateCue", cues.Count == cancelledCues);

                // The cue delegate now throws, and the dialog must still show the no-match text,
                // so a sound failure does not block the result.
                soundBroken = true;
                var failedSound = dialog.ChooseFileAsync();
                starts[^1]();
                pending[^1].SetResult([]);
                await failedSound;
                Check("recognitionSoundFailureStillShowsResult", results.Items[0].ToString()!.StartsWith("没有找到"));
                soundBroken = false;

                var closed = dialog.ChooseFileAsync();
                // Closing the dialog must cancel the pending request and stop the sound. The
                // result that arrives later must neither play a cue nor reach the disposed dialog.
                dialog.Close();
                Check("recognitionCloseCancelsRequest", tokens[^1].IsCancellationRequested);
                Check("recognitionCloseStopsSound", cues.Count > 0 && cues[^1] is null);
                var closedCues = cues.Count;
                starts[^1]();
                pending[^1].SetResult(
                    [new MusicRecognitionMatch("3", "wyy", "迟到歌曲", "", "")]);
                await closed;
                Check("recognitionClosedRequestHasNoLateCue", cues.Count == closedCues);
                Check("recognitionClosedWindowIgnoresResult", dialog.IsDisposed);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.GetBaseException().Message);
                passed = false;
            }
            finally
            {
                // Disposing the owner and calling ExitThread ends the message loop, so
                // Application.Run returns and passed can be reported.
                owner.Dispose();
                Application.ExitThread();
            }
        };
        Application.Run(owner);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints the check's result and clears the shared flag on failure, so one failed check makes
    /// the run fail while the remaining checks still run.
    /// </summary>
    private static void Require(string name, bool ok, ref bool passed)
    {
        Console.WriteLine(name + "=" + ok);
        passed &= ok;
    }

    /// <summary>
    /// Fake transport that returns the configured status and reply and records how it was called.
    /// The fields are set by the test between requests.
    /// </summary>
    private sealed class Handler : HttpMessageHandler
    {
        internal string Reply = "";
        internal HttpStatusCode StatusCode = HttpStatusCode.OK;
        internal bool RequestValid;
        internal int Calls;
        internal bool WaitForCancellation;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken token)
        {
            // Calls is counted before any waiting, so a request that is later cancelled or
            // redirected still counts as one send.
            Calls++;
            if (WaitForCancellation) await Task.Delay(Timeout.Infinite, token);
            using var document = System.Text.Json.JsonDocument.Parse(
                await request.Content!.ReadAsStringAsync(token));
            var body = document.RootElement;
            // RequestValid is overwritten on every call. It holds only if the request is a POST to
            // the expected recognition URL with a body declaring pcm_s16le, 8000 Hz, one channel,
            // and base64 audio that decodes to exactly 48000 bytes.
            RequestValid = request.Method == HttpMethod.Post &&
                request.RequestUri!.AbsoluteUri == "https://203.0.113.10/pririria_api/public/index.php/api/music/recognize" &&
                body.GetProperty("format").GetString() == "pcm_s16le" &&
                body.GetProperty("sampleRate").GetInt32() == 8000 &&
                body.GetProperty("channels").GetInt32() == 1 &&
                Convert.FromBase64String(body.GetProperty("audio").GetString()!).Length == 48_000;
            var response = new HttpResponseMessage(StatusCode)
            {
                Content = new StringContent(Reply, Encoding.UTF8, "application/json"),
            };
            // Redirect statuses get a Location header pointing elsewhere, so following the
            // redirect would send a second request and break the call count check.
            if (StatusCode is HttpStatusCode.TemporaryRedirect or (HttpStatusCode)308)
            {
                response.Headers.Location = new Uri("https://outside.example/receive");
            }
            return response;
        }
    }
}
