/*
 * Runs scenarios against StartupSoundPlayback.PlayAsync and returns the names of the checks that
 * passed, in order. Each call injects delegates for starting, status, duration and release, and
 * later ones also inject a clock and a delay, so timing is simulated rather than waited on. A
 * shared closed counter records how often the release callback ran. The final checks search the
 * WinForms main form source text for specific statements and their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RenlaBex;

/// <summary>
/// Verifies the startup sound gate.  Exercises the normal helper, the bounded
/// timeout, the missing-file path, and window-close cancellation.</summary>
public static class StartupSoundSelfCheck
{
    public static async Task<IReadOnlyList<string>> RunAsync()
    {
        var checks = new List<string>();
        // A failed check throws with its name as the message, so the returned list only ever holds
        // checks that passed.
        void Expect(string name, bool passed)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        string mode = "playing";
        int closed = 0;
        // Continuations run asynchronously, so the later SetResult does not resume PlayAsync
        // inline inside this method.
        var tick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = StartupSoundPlayback.PlayAsync(
            () => true, () => mode, () => 1533,
            () => closed++, CancellationToken.None,
            () => 0, (_, _) => tick.Task);
        // The injected delay stays incomplete until tick is set, so the call must still be pending
        // with nothing released.
        Expect("main entry waits while audio is playing", !pending.IsCompleted && closed == 0);
        mode = "stopped"; tick.SetResult();
        await pending;
        Expect("completion releases audio exactly once", closed == 1);

        foreach (int duration in new[] { 1533, 12000 })
        {
            // The fake delay adds the requested milliseconds to now, so playback ends without real
            // waiting; the 50 ms bound limits how far polling may overshoot the duration.
            long now = 0; closed = 0;
            await StartupSoundPlayback.PlayAsync(() => true,
                () => now >= duration ? "stopped" : "playing", () => duration,
                () => closed++, CancellationToken.None,
                () => now, (ms, _) => { now += ms; return Task.CompletedTask; });
            Expect($"natural completion at {duration}", now >= duration && now < duration + 50 && closed == 1);
        }

        closed = 0;
        // The status delegate throws if consulted; the check itself only requires the release to
        // run once.
        await StartupSoundPlayback.PlayAsync(() => false,
            () => throw new Exception("must not query"), () => 0,
            () => closed++, CancellationToken.None);
        Expect("missing or failed audio does not block", closed == 1);

        // Both an empty status string and a thrown IOException must still release exactly once.
        foreach (bool throws in new[] { false, true })
        {
            closed = 0;
            await StartupSoundPlayback.PlayAsync(() => true, () =>
            {
                if (throws) throw new IOException("fixture");
                return "";
            }, () => 1533, () => closed++, CancellationToken.None);
            Expect($"status failure releases audio {throws}", closed == 1);
        }


        foreach (int duration in new[] { 1533, 12000 })
        {
            // Status never leaves "playing", so only the deadline ends the wait: 1533 gives
            // max(10000, 6533) = 10000 and 12000 gives 17000, and the clock must land exactly
            // there.
            long now = 0; closed = 0;
            await StartupSoundPlayback.PlayAsync(() => true, () => "playing",
                () => duration, () => closed++, CancellationToken.None,
                () => now, (ms, _) => { now += ms; return Task.CompletedTask; });
            Expect($"stalled audio deadline {duration}", now == Math.Max(10000, duration + 5000) && closed == 1);
        }

        var stop = new CancellationTokenSource();
        try
        {
            closed = 0;
            // The delay cancels the token, simulating a window closing mid-playback.
            await StartupSoundPlayback.PlayAsync(() => true, () => "playing",
                () => 1533, () => closed++, stop.Token, () => 0, (_, __) => { stop.Cancel(); return Task.CompletedTask; });
            Expect("window close cancels pending audio", closed == 1);

            bool started = false;
            // The token is already cancelled, so the start delegate must not run.
            await StartupSoundPlayback.PlayAsync(() => { started = true; return true; }, () => "playing",
                () => 1533, () => { }, stop.Token);
            Expect("closed window cannot start late audio", !started);

            var source = CliRunner.LoadWinFormsMainFormSource();
            // Slicing from OnShown up to the next method limits the order checks to that method's
            // text.
            var shown = source[source.IndexOf("protected override void OnShown(")..source.IndexOf("private Task UploadPlaybackStatusAsync()")];
            Expect("main controls are gated before initial show",
                source.Contains("if (!_smokeTestMode) ShowStartupGate();") &&
                source.Contains("_mainPageHost.Visible = false;") &&
                source.Contains("_mainNavigation.Visible = false;") &&
                source.Contains("_mainMenu.Visible = false;"));
            Expect("entry and notices follow awaited startup check",
                shown.IndexOf("await CheckUpdateAsync(") < shown.IndexOf("CompleteStartupGate();") &&
                shown.IndexOf("CompleteStartupGate();") < shown.IndexOf("StartAnnouncementListener();"));
            Expect("initial check awaits sound; background retry never replays",
                source.Contains("if (_startupGate != null) await PlayStartupSoundAsync();"));
            Expect("close cancels sound and hotkeys cannot bypass gate",
                source.Contains("_startupSoundCancellation.Cancel();") &&
                source.Contains("if (_startupGate != null && keyData != (Keys.Alt | Keys.F4)) return true;"));
            Expect("offline update retries remain enabled", source.Contains("_startupUpdateRetryTimer.Start();"));
        }
        finally { stop?.Dispose(); }
        return checks;
    }
}
