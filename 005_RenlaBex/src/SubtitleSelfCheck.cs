/*
 * Runs end-to-end checks of private speech-runtime preparation, subtitle settings persistence,
 * subtitle cue gating, mpv screenshot IPC and subtitle startup retries, all against temporary
 * folders and named pipes. RunAsync drives them in order through a local Check that counts passes
 * and throws on the first failure, and it reaches CheckPlayerStartupAsync last. That method builds
 * a WinFormsMainForm without its constructor and sets its private fields by reflection. Both
 * methods answer the form's pipe requests from an in-process server task.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

internal static class SubtitleSelfCheck
{
    // net48 has no File/Directory.CreateSymbolicLink; flags 1 makes a directory link.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern byte CreateSymbolicLink(string link, string target, int flags);

    /// <summary>
    /// Returns 0 only after every check passes; a failed check throws out of the method instead of
    /// producing a nonzero code.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var checks = 0;
        // Throws InvalidOperationException carrying the check name, so the message identifies the
        // failing step; checks counts passes for the final summary.
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException(name);
            checks++;
        }
        // A new Guid in "N" format gives each run its own fixture folder. Everything sits under
        // it, so the outer finally removes the whole tree.
        var fixture = Path.Combine(Path.GetTempPath(), "haozhui-speech-no-ve-" + Guid.NewGuid().ToString("N"));
        var source = Path.Combine(fixture, "source");
        var target = Path.Combine(fixture, "target");
        var outside = Path.Combine(fixture, "outside");
        Directory.CreateDirectory(source); Directory.CreateDirectory(target); Directory.CreateDirectory(outside);
        try
        {
            // The source folder is the bundled runtime: an engine, an obsolete settings tool, a
            // retained voice tool, a neutral config and a VE folder that must not be copied.
            File.WriteAllText(Path.Combine(source, "API_Speech.dll"), "new engine");
            File.WriteAllText(Path.Combine(source, "SetSpeechConfig.exe"), "obsolete settings");
            File.WriteAllText(Path.Combine(source, "SetTTSConfig.exe"), "retained voice parameters");
            File.WriteAllText(Path.Combine(source, "SpeechConfig.json"), "{\"DefaultEngine\":null,\"TTSInfos\":{}}");
            Directory.CreateDirectory(Path.Combine(source, "VE")); File.WriteAllText(Path.Combine(source, "VE", "excluded.dat"), "unused");
            // The target folder is an older private runtime with VE voice data, the older ready
            // marker, a config selecting VocalizerTTS and an unrelated preferences file.
            Directory.CreateDirectory(Path.Combine(target, "VE", "voice"));
            File.WriteAllText(Path.Combine(target, "VE", "voice", "old.dat"), "old voice");
            File.WriteAllText(Path.Combine(target, ".runtime-1.4-ready"), "1.4");
            File.WriteAllText(Path.Combine(target, "SpeechConfig.json"), "{\"DefaultEngine\":\"VocalizerTTS\",\"TTSInfos\":{\"VocalizerTTS\":{\"Name\":\"Li-Li\"},\"VVTTS\":{\"Speed\":70,\"Name\":\"voice\"}},\"Other\":42}");
            File.WriteAllText(Path.Combine(target, "BoyConfig.json"), "keep preferences");
            File.WriteAllText(Path.Combine(outside, "keep.dat"), "unrelated");
            // Prepare is expected to return the target path it prepared.
            Check(SpeechRuntimePreparation.Prepare(source, target) == target, "private runtime prepared");
            Check(!Directory.Exists(Path.Combine(target, "VE")), "old VE removed and bundled VE excluded");
            var cfg = SpeechRuntimePreparation.ReadConfig(Path.Combine(target, "SpeechConfig.json"));
            // Both the default engine and the VocalizerTTS entry must be null after preparation.
            Check(cfg["DefaultEngine"] == null && cfg["TTSInfos"]["VocalizerTTS"] == null, "removed engine falls back to automatic");
            Check(cfg["TTSInfos"]!["VVTTS"]!["Speed"]!.GetValue<int>() == 70 && cfg["Other"]!.GetValue<int>() == 42, "retained engine and unrelated preferences preserved");
            Check(File.ReadAllText(Path.Combine(target, "BoyConfig.json")) == "keep preferences" && File.ReadAllText(Path.Combine(outside, "keep.dat")) == "unrelated", "cleanup confined to obsolete component");
            Check(File.Exists(Path.Combine(target, "API_Speech.dll")) && File.Exists(Path.Combine(target, ".runtime-1.4-no-ve-ready")), "retained runtime installed before new marker");
            Check(!File.Exists(Path.Combine(target, "SetSpeechConfig.exe")) && File.Exists(Path.Combine(target, "SetTTSConfig.exe")), "obsolete settings excluded while voice parameter tool retained");
            // Recreating the obsolete tool after the new marker exists tests that the marker does
            // not skip its removal on the next Prepare.
            File.WriteAllText(Path.Combine(target, "SetSpeechConfig.exe"), "old private copy");
            SpeechSettingsForm.SaveSelection(target, "VVTTS");
            SpeechRuntimePreparation.Prepare(source, target);
            Check(!File.Exists(Path.Combine(target, "SetSpeechConfig.exe")), "old settings removed despite existing runtime marker");
            cfg = SpeechRuntimePreparation.ReadConfig(Path.Combine(target, "SpeechConfig.json"));
            Check(cfg["DefaultEngine"]!.GetValue<string>() == "VVTTS" && cfg["TTSInfos"]!["VVTTS"]!["Speed"]!.GetValue<int>() == 70, "reentry preserves retained selection and voice parameters");
            // The marker must not hide a damaged or missing retained runtime file.
            File.WriteAllText(Path.Combine(target, "API_Speech.dll"), "bad engine");
            // Deleting the retained voice tool as well tests that a missing file is restored, not
            // only a damaged one.
            File.Delete(Path.Combine(target, "SetTTSConfig.exe"));
            SpeechRuntimePreparation.Prepare(source, target);
            Check(File.ReadAllText(Path.Combine(target, "API_Speech.dll")) == "new engine" && File.Exists(Path.Combine(target, "SetTTSConfig.exe")), "marker cannot hide damaged or missing runtime files");
            // The target is intact here, so only a changed bundled file can explain a different
            // engine file afterward.
            File.WriteAllText(Path.Combine(source, "API_Speech.dll"), "updated engine");
            SpeechRuntimePreparation.Prepare(source, target);
            Check(File.ReadAllText(Path.Combine(target, "API_Speech.dll")) == "updated engine", "existing private runtime receives bundled component updates");
            Check(SpeechRuntimePreparation.ReadConfig(Path.Combine(target, "SpeechConfig.json"))["DefaultEngine"]!.GetValue<string>() == "VVTTS", "repair preserves chosen engine");
            var rejected = false;
            // Only ArgumentException counts as rejection; any other exception escapes and ends the
            // run.
            try { SpeechSettingsForm.SaveSelection(target, "VocalizerTTS"); } catch (ArgumentException) { rejected = true; }
            Check(rejected, "removed engine cannot be saved");
            // Creating a WinForms control can install a WinForms synchronization context on this
            // thread. Restoring the previous one lets the awaits below continue without a running
            // message loop.
            var previousContext = SynchronizationContext.Current;
            using (var settings = new SpeechSettingsForm(target))
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
                await settings.LoadSettingsAsync();
                // Expects exactly one ComboBox inside the form's first child control; Single
                // throws if there are none or several.
                var combo = settings.Controls[0].Controls.OfType<ComboBox>().Single();
                // Nine retained engines are expected, and no item text may mention Vocalizer.
                Check(combo.Items.Count == 9 && !combo.Items.Cast<object>().Any(x => x.ToString()!.Contains("Vocalizer")), "settings shows only retained engines");
                Check(combo.SelectedItem!.ToString() == "VVTTS", "settings restores selected retained engine");
            }
            // Restored again because the form's disposal can also change the thread's context.
            SynchronizationContext.SetSynchronizationContext(previousContext);
            // A linked component may name a directory outside the private runtime. Never follow or delete its target.
            var linked = Path.Combine(fixture, "linked");
            Directory.CreateDirectory(linked);
            // The VE entry under linked is a directory link whose target is the outside folder
            // holding keep.dat.
            CreateSymbolicLink(Path.Combine(linked, "VE"), outside, 1);
            try
            {
                rejected = false;
                // Preparation must fail with IOException on the linked VE entry, and keep.dat must
                // still exist.
                try { SpeechRuntimePreparation.Prepare(source, linked); } catch (IOException) { rejected = true; }
                Check(rejected && File.Exists(Path.Combine(outside, "keep.dat")), "cleanup rejects linked component");
                Check(!File.Exists(Path.Combine(linked, ".runtime-1.4-no-ve-ready")), "failed cleanup is not marked complete");
            }
            finally { Directory.Delete(Path.Combine(linked, "VE")); }
            // A linked executable must be rejected rather than removed through its link entry.
            var oldSettings = Path.Combine(target, "SetSpeechConfig.exe");
            // Flags 0 makes a file link, so the obsolete tool's path now resolves to keep.dat.
            CreateSymbolicLink(oldSettings, Path.Combine(outside, "keep.dat"), 0);
            try
            {
                rejected = false;
                try { SpeechRuntimePreparation.Prepare(source, target); } catch (IOException) { rejected = true; }
                Check(rejected && File.ReadAllText(Path.Combine(outside, "keep.dat")) == "unrelated", "old settings link never followed");
            }
            finally { File.Delete(oldSettings); }
            // A locked executable cannot be removed by this preparation. Stay pending and retry later.
            File.WriteAllText(oldSettings, "locked settings");
            // The file is held open with FileShare.Read only, which on Windows blocks deleting it
            // until the stream is disposed.
            using (var lockFile = new FileStream(oldSettings, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                rejected = false;
                try { SpeechRuntimePreparation.Prepare(source, target); } catch (IOException) { rejected = true; }
                Check(rejected && File.Exists(oldSettings), "failed cleanup remains pending");
            }
            // The lock is released when the using block ends, so this run is expected to succeed
            // and delete the file.
            SpeechRuntimePreparation.Prepare(source, target);
            Check(!File.Exists(oldSettings), "next preparation retries deletion after unlock");
            // The fresh folder does not exist yet, so this covers first-time creation of a private
            // runtime.
            var fresh = Path.Combine(fixture, "fresh");
            SpeechRuntimePreparation.Prepare(source, fresh);
            Check(File.Exists(Path.Combine(fresh, "API_Speech.dll")) && !File.Exists(Path.Combine(fresh, "SetSpeechConfig.exe")), "new private runtime prepares without obsolete executable");
        }
        finally { Directory.Delete(fixture, true); }
        // The 27th argument is false here and true in the round-trip case below; these two checks
        // expect it to drive SubtitleRecognitionEnabled.
        Check(!new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", 50, "", "", "", null, true, null, null, null, false, null, null, null, false, null, false, "source", null, null).SubtitleRecognitionEnabled, "off by default");
        // An empty JSON object has no switch property, so settings saved before it existed must
        // deserialize with recognition off.
        Check(!JsonSerializer.Deserialize<AppSettings>("{}")!.SubtitleRecognitionEnabled, "legacy settings off");
        Check(JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", 50, "", "", "", null, true, null, null, null, true, null, null, null, false, null, false, "source", null, null)))!.SubtitleRecognitionEnabled, "saved switch");
        // The first sighting of a text returns "", and the second identical sighting returns the
        // text. The same text with trailing punctuation then returns "", and Reset forgets the
        // text so it is held again.
        var cue = new SubtitleCueGate();
        Check(cue.Accept("测试字幕") == "", "unstable frame held");
        Check(cue.Accept("测试字幕") == "测试字幕", "stable cue");
        Check(cue.Accept("测试字幕！") == "", "punctuation dedup");
        cue.Reset(); Check(cue.Accept("测试字幕") == "", "seek reset");
        // One character is rejected even at .999 confidence, and four characters are rejected at
        // .2 confidence.
        Check(!SubtitleCueGate.IsReadable("一", .999f), "single character noise");
        Check(!SubtitleCueGate.IsReadable("测试字幕", .2f), "uncertain rejected");

        var pipe = "haozhui-subtitle-test-" + Guid.NewGuid().ToString("N");
        var frame = Path.Combine(Path.GetTempPath(), pipe + ".png");
        // The one 5000 ms token bounds both the fake server and the capture call, so a stalled
        // exchange fails instead of hanging.
        using var timeout = new CancellationTokenSource(5000);
        using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Plays mpv's part for a single connection: it reads one JSON request line and writes
        // reply lines.
        async Task Respond()
        {
            await server.WaitForConnectionAsync(timeout.Token);
            // Both reader and writer leave the pipe open on disposal, and the writer emits no BOM
            // so the first reply line parses as JSON.
            using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true);
            using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            using var request = JsonDocument.Parse(await reader.ReadLineAsync(timeout.Token)!);
            var command = request.RootElement.GetProperty("command");
            // The request must name the screenshot-to-file command, the exact frame path and the
            // "video" flag.
            Check(command[0].GetString() == "screenshot-to-file" && command[1].GetString() == frame && command[2].GetString() == "video", "decoded video only");
            // mpv emits unrelated events while decoding continues. Only the exact reply may complete capture.
            await writer.WriteLineAsync("{\"event\":\"idle\"}");
            // The idle event and the reply with request_id 1 arrive before the frame exists. The
            // capture returning true means it waited past them for the 9173 reply.
            await writer.WriteLineAsync("{\"request_id\":1,\"error\":\"success\"}");
            // The frame is written before the matching reply arrives.
            await File.WriteAllBytesAsync(frame, [1], timeout.Token);
            await writer.WriteLineAsync("{\"request_id\":9173,\"error\":\"success\"}");
        }
        // Task.Run lets the server accept the connection while the capture call below connects as
        // the client.
        var response = Task.Run(Respond);
        try
        {
            Check(await WinFormsMainForm.CaptureSubtitleFrameAsync("\\\\.\\pipe\\" + pipe, frame, timeout.Token), "IPC waits for matching completion");
            // Awaiting the server task surfaces any failed Check inside Respond.
            await response;
            using (var cancelled = new CancellationTokenSource())
            {
                // The token is cancelled before the call, so the capture must throw
                // OperationCanceledException rather than return a result.
                cancelled.Cancel();
                var observed = false;
                try { await WinFormsMainForm.CaptureSubtitleFrameAsync("\\\\.\\pipe\\" + pipe, frame, cancelled.Token); }
                catch (OperationCanceledException) { observed = true; }
                Check(observed, "stale capture cancelled");
            }
        }
        finally { if (File.Exists(frame)) File.Delete(frame); }

        // The local Check is passed in so the startup checks add to the same count and stop the
        // run the same way.
        await CheckPlayerStartupAsync(Check);
        Console.WriteLine("Subtitle self-check passed: " + checks);
        return 0;
    }

    /// <summary>
    /// The form is never shown or constructed normally. Private fields are written directly, and
    /// ReadSubtitleFrameAsync is invoked repeatedly against a pipe server that answers screenshots
    /// with errors.
    /// </summary>
    private static async Task CheckPlayerStartupAsync(Action<bool, string> check)
    {
        // GetUninitializedObject skips every constructor, so every field the tested method reads
        // must be set by hand below.
        var host = (WinFormsMainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(WinFormsMainForm));
        // Suppressing finalization keeps the finalizer from running on an object whose constructor
        // never ran.
        GC.SuppressFinalize(host);
        var startupContext = SynchronizationContext.Current;
        var control = new Form();
        void Set(string name, object? value) => typeof(WinFormsMainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host, value);
        T Get<T>(string name) => (T)typeof(WinFormsMainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;
        try
        {
            // The host's Control `_window` field is copied from a normally constructed Form,
            // because the skipped constructor never set it.
            typeof(Control).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(host, typeof(Control).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(control));
            // Creating the Form can install a WinForms synchronization context, so the context
            // from before it is restored.
            SynchronizationContext.SetSynchronizationContext(startupContext);
            Set("_settings", new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", 50, "", "", "", null, true, null, null, null, true, null, null, null, false, null, false, "source", null, null));
            Set("_subtitleCue", new SubtitleCueGate());
            Set("_playerBackend", "mpv");
            // The current process is alive, so the player process counts as running during the
            // reads.
            Set("_playerProcess", Process.GetCurrentProcess());
            // The field is written as a long (0L); FieldInfo.SetValue rejects a boxed int for a
            // long field with ArgumentException.
            Set("_subtitleLastControlVersion", 0L);
            var read = typeof(WinFormsMainForm).GetMethod("ReadSubtitleFrameAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var pipe = "subtitle-startup-" + Guid.NewGuid().ToString("N");
            Set("_mpvIpcPath", "\\\\.\\pipe\\" + pipe);
            // The 20-second token bounds all 17 pipe exchanges.
            using var timeout = new CancellationTokenSource(20000);
            using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            async Task ServeAsync()
            {
                // Each of the 17 connections carries one request. Screenshot commands receive
                // "error" and other commands receive "success", and only the last reply (request
                // 16) carries the cue text.
                for (var request = 0; request < 17; request++)
                {
                    await server.WaitForConnectionAsync(timeout.Token);
                    using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, true))
                    using (var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
                    {
                        var message = await reader.ReadLineAsync(timeout.Token);
                        using var json = JsonDocument.Parse(message!);
                        var id = json.RootElement.GetProperty("request_id").GetInt32();
                        var screenshot = json.RootElement.GetProperty("command")[0].GetString() == "screenshot-to-file";
                        await writer.WriteLineAsync(JsonSerializer.Serialize(new { request_id = id, error = screenshot ? "error" : "success", data = request == 16 ? "测试字幕" : "" }));
                    }
                    // The server allows one instance, so it must disconnect before it can accept
                    // the next connection.
                    server.Disconnect();
                }
            }
            var replies = Task.Run(ServeAsync);
            // All nine reads share the 17 served replies; if the reads make fewer requests,
            // awaiting replies below waits until the token cancels and throws.
            for (var attempt = 0; attempt < 9; attempt++)
            {
                // Before the player can deliver a frame, repeated unavailability must remain retryable.
                await (Task)read.Invoke(host, null)!;
                // A read that finds no frame must leave the form neither failed nor busy, so the
                // next read tries again.
                check(!Get<bool>("_subtitleFailed") && !Get<bool>("_subtitleBusy"), "startup frame unavailable remains retryable " + attempt);
            }
            // Awaiting confirms that all 17 requests were served and rethrows any server error.
            await replies;
            // The first non-empty cue is accepted on its second matching check.
            check(Get<SubtitleCueGate>("_subtitleCue").Accept("测试字幕") == "测试字幕", "first available cue accepted without toggling");
            // Once the app is closing, a read must not restart capture.
            Set("_appClosing", true);
            // With _appClosing set, the read must return without leaving the busy flag set.
            await (Task)read.Invoke(host, null)!;
            check(!Get<bool>("_subtitleBusy"), "closed player cannot restart capture");
            Set("_playerProcess", null);
        }
        finally { control?.Dispose(); }
    }
}
