/*
 * Runs a console self-check of network time sync and of the clock schedule's behaviour while a
 * sync is running, printing each check as name=True/False and returning 0 only if every check
 * passed. It first checks the File menu and NetworkTimeSync's parsing, formatting and source
 * normalization. It then drives SynchronizeAsync through a fake command runner that records each
 * command line. Finally it sets private WinFormsMainForm fields by reflection to simulate a sync
 * in progress. The form's busy flag, settings and clock gate are shared by these later checks, so
 * their order matters and they restore settings as they go.
 */
using System.Globalization;
using System.Linq;
using RenlaBex;
namespace RenlaBex;
public static class NetworkTimeSyncSelfCheck
{
    public static int Run()
    {
        var passed = true;
        // Prints each result and ANDs it into passed, so one failing check makes Run return 1.
        void Check(string name, bool ok) { Console.WriteLine($"{name}={ok}"); passed &= ok; }
        using var form = new WinFormsMainForm();
        form.PrepareForSmokeTest();
        // The main menu is private, so it is read by reflection; the File menu must hold exactly
        // two items, with the sync item first.
        var mainMenu = (System.Windows.Forms.MenuStrip)typeof(WinFormsMainForm).GetField("_mainMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;
        var fileMenu = (System.Windows.Forms.ToolStripMenuItem)mainMenu.Items[0];
        var networkTimeMenu = fileMenu.DropDownItems.Count == 2
            && fileMenu.DropDownItems[0].Text == "网络对时"
            && fileMenu.DropDownItems[0].AccessibleName == "网络对时"
            && fileMenu.DropDownItems[1].Text.StartsWith("退出软件", StringComparison.Ordinal);
        Console.WriteLine($"networkTimeMenu={networkTimeMenu}");
        // Assigning rather than ANDing is harmless here, because passed is still true at this
        // point.
        passed = networkTimeMenu;
        // The sample has five comma-separated fields, and the parsed offset must equal the last
        // one exactly.
        Check("nativeCsvOffset", NetworkTimeSync.ParseOffset("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534") == 12.4992534);
        Check("computerSlow", NetworkTimeSync.DescribeOffset(12.5) == "对时前本机比网络慢约12.5秒。");
        Check("computerFast", NetworkTimeSync.DescribeOffset(-2.345) == "对时前本机比网络快约2.345秒。");
        Check("nearlyEqual", NetworkTimeSync.DescribeOffset(0.0001).Contains("不足0.001秒"));
        // Each sample must make ParseOffset throw InvalidOperationException: an error text in
        // place of numbers, a NaN or infinite field, or a fourth field of -1 or 11.
        foreach (var invalidSample in new[] { "1, 2, 3, 错误: 0x800705B4", "1,2,3,0.1,NaN", "1,2,3,-1,5", "1,2,3,11,5", "1,2,3,0.1,Infinity" })
        {
            var rejected = false;
            try { NetworkTimeSync.ParseOffset(invalidSample); }
            catch (InvalidOperationException) { rejected = true; }
            Check("invalidSampleRejected", rejected);
        }
        var originalCulture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE uses a comma as its decimal separator, so this proves that both parsing and
            // formatting ignore the current culture; finally puts the original culture back.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            Check("offsetCultureIndependent", NetworkTimeSync.ParseOffset("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534") == 12.4992534
                && NetworkTimeSync.DescribeOffset(12.5).Contains("12.5秒"));
        }
        finally { CultureInfo.CurrentCulture = originalCulture; }
        Check("sourceFlagsRemoved", NetworkTimeSync.NormalizeSource("time.windows.com,0x9") == "time.windows.com");
        // Each of these values must normalize to an empty string: a local clock name, text with a
        // switch or a line break, an empty string, and a URL.
        Check("sourceValidation", new[] { "Local CMOS Clock", "host /resync", "host\r\nother", "", "https://time.test" }.All(value => NetworkTimeSync.NormalizeSource(value) == ""));
        var before = new DateTimeOffset(2026, 9, 7, 12, 0, 0, TimeSpan.FromHours(8));
        // An offset of -5 means the machine was 5 seconds fast. The message must show both local
        // times, formatted from the +08:00 value.
        var result = new NetworkTimeSync.Result(before, before.AddSeconds(35), -5);
        Check("messageHasBothTimesAndMeasuredOffset", result.Message.Contains("对时成功。") && result.Message.Contains("对时前本机时间：2026年09月07日 12:00:00")
            && result.Message.Contains("对时后本机时间：2026年09月07日 12:00:35") && result.Message.Contains("本机比网络快约5秒"));
        var calls = new List<string>();
        // Fakes every external command: sc.exe always succeeds, /stripchart returns the sample and
        // /resync returns syncExit. Each /query returns "time.test" until its count passes 1 (2
        // when sourceUnavailable), then returns finalSource. With sourceUnavailable, the first
        // query exits with 1. Any other command throws, and a run counts as successful only if the
        // parsed offset matches the sample.
        async Task<bool> Run(string sample, int syncExit, string finalSource, bool cancel = false, bool sourceUnavailable = false)
        {
            // calls is cleared on each run, so every check after a run sees only that run's
            // commands.
            calls.Clear();
            var queries = 0;
            try
            {
                var synchronized = await NetworkTimeSync.SynchronizeAsync((tool, args, token) =>
                {
                    calls.Add(tool + " " + string.Join(' ', args));
                    if (cancel) throw new OperationCanceledException();
                    if (tool == "sc.exe") return Task.FromResult(new NetworkTimeSync.CommandResult(0, "started"));
                    if (args[0] == "/query")
                    {
                        queries++;
                        if (sourceUnavailable && queries == 1) return Task.FromResult(new NetworkTimeSync.CommandResult(1, "stopped"));
                        return Task.FromResult(new NetworkTimeSync.CommandResult(0, queries <= (sourceUnavailable ? 2 : 1) ? "time.test" : finalSource));
                    }
                    if (args[0] == "/stripchart") return Task.FromResult(new NetworkTimeSync.CommandResult(0, sample));
                    if (args[0] == "/resync") return Task.FromResult(new NetworkTimeSync.CommandResult(syncExit, ""));
                    throw new InvalidOperationException("Unexpected test command");
                }, () => "", CancellationToken.None);
                return synchronized.NetworkOffsetSeconds == 12.4992534;
            }
            catch (Exception e) when (e is InvalidOperationException or OperationCanceledException) { return false; }
        }
        // A good sample must produce four recorded commands, with exactly one /resync.
        Check("syncFlowSuccess", Run("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534", 0, "time.test").GetAwaiter().GetResult()
            && calls.Count == 4 && calls.Count(x => x.Contains("/resync")) == 1);
        // A zero exit code with an error text in place of a sample must stop the flow before any
        // /resync.
        Check("zeroExitWithoutSampleDoesNotSync", !Run("错误: 0x800705B4", 0, "time.test").GetAwaiter().GetResult()
            && !calls.Any(x => x.Contains("/resync")));
        Check("syncFailureNotSuccess", !Run("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534", 1, "time.test").GetAwaiter().GetResult());
        // A source that changes between queries must make the sync count as failed.
        Check("sourceChangeNotSuccess", !Run("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534", 0, "other.test").GetAwaiter().GetResult());
        Check("cancelDoesNotSync", !Run("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534", 0, "time.test", cancel: true).GetAwaiter().GetResult()
            && !calls.Any(x => x.Contains("/resync")));
        // When the first query fails, the service must be started exactly once and the flow must
        // still succeed.
        Check("existingServiceStart", Run("63424752632678, 63424753673571, 134332468886071862, +00.0002220, +12.4992534", 0, "time.test", sourceUnavailable: true).GetAwaiter().GetResult()
            && calls.Count(x => x == "sc.exe start W32Time") == 1);
        // calls still holds only the existingServiceStart run here, so only that run's commands
        // are checked for /config or /register.
        Check("noConfigurationMutation", calls.All(x => !x.Contains("/config") && !x.Contains("/register")));
        var busy = typeof(WinFormsMainForm).GetField("_networkTimeSyncBusy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // With the busy flag set, a second sync request must return an already completed task.
        busy.SetValue(form, true);
        var ignored = (Task)typeof(WinFormsMainForm).GetMethod("SynchronizeNetworkTimeAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, null)!;
        Check("duplicateInvocationIgnored", ignored.IsCompletedSuccessfully);
        var nextHour = typeof(WinFormsMainForm).GetField("_haozhuiClockNextHour", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var settings = typeof(WinFormsMainForm).GetField("_settings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var originalSettings = (AppSettings)settings.GetValue(form)!;
        // Scheme 2 and a next hour one hour in the past set up a due check; while busy, the check
        // must complete without moving the next hour.
        settings.SetValue(form, originalSettings with { ClockAutomaticScheme = 2 });
        var staleTime = DateTimeOffset.Now.AddHours(-1);
        nextHour.SetValue(form, staleTime);
        var paused = (Task)typeof(WinFormsMainForm).GetMethod("CheckHaozhuiClockScheduleAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, null)!;
        Check("schedulePausedDuringSync", paused.IsCompletedSuccessfully && (DateTimeOffset)nextHour.GetValue(form)! == staleTime);
        settings.SetValue(form, originalSettings with { ClockAutomaticScheme = 2, ClockStartHour = 0, ClockEndHour = 23, ClockLastAutomaticSlot = "" });
        var gate = (HaozhuiClockGate)typeof(WinFormsMainForm).GetField("_haozhuiClockGate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!;
        // Holds the clock gate with a preview, so the automatic request below must return false
        // and leave the recent result unchanged.
        gate.TryStart(ClockTrigger.Preview, "", before.AddMinutes(30));
        var recentField = typeof(WinFormsMainForm).GetField("_haozhuiClockRecentResult", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var lastResult = recentField.GetValue(form);
        var resumedRequest = (Task<bool>)typeof(WinFormsMainForm).GetMethod("RequestHaozhuiClockAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, [ClockTrigger.Automatic, before])!;
        Check("resumeAutomaticRequestIgnoredDuringSync", resumedRequest.IsCompletedSuccessfully && !resumedRequest.Result && Equals(lastResult, recentField.GetValue(form)));
        // Releases the gate and clears the busy flag in this order, so that the reconcile below
        // runs as it would after a sync has finished.
        gate.Finish(DateTimeOffset.Now);
        settings.SetValue(form, originalSettings);
        busy.SetValue(form, false);
        typeof(WinFormsMainForm).GetMethod("ReconcileHaozhuiClockSchedule", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, [false]);
        // Reconciling after the sync must move the next hour into the future without using up the
        // last automatic slot.
        Check("scheduleRecomputedWithoutCatchUp", ((DateTimeOffset)nextHour.GetValue(form)!) > DateTimeOffset.Now
            && ((AppSettings)settings.GetValue(form)!).ClockLastAutomaticSlot == originalSettings.ClockLastAutomaticSlot);
        settings.SetValue(form, originalSettings);
        return passed ? 0 : 1;
    }
}
