using System.Text;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Checks the desktop update texts, the installer's download path, the installer check against
    /// the announced size and SHA-256, and the relay script's UTF-8 BOM. Prints name=True/False
    /// for each; 0 when all pass, 11 otherwise.
    /// </summary>
    private static int RunUpdateSelfTest()
    {
        var results = new Dictionary<string, bool>();
        // A folder per process id keeps two self-test runs from sharing fixtures. The finally
        // block removes it whatever the outcome.
        var dir = Path.Combine(Path.GetTempPath(), "PririRiaUpdateSelfCheck_" + Environment.ProcessId);
        bool Rejects(Action action)
        {
            // Only InvalidOperationException counts as a rejection. Any other exception escapes to
            // the outer catch and fails the whole run through updateSelfTest.
            try { action(); return false; } catch (InvalidOperationException) { return true; }
        }
        try
        {
            Directory.CreateDirectory(dir);
            // The padded " 2.0 " checks trimming. PackageSize 0 and an empty hash mean "nothing
            // announced", so the validator has no size or hash to compare.
            var info = new UpdateInfo(" 2.0 ", 20, false, "好追电脑版", "", ["修复播放", "新增直播"], "", 0, "");
            results["updateNoUpdateMessage"] = WinFormsMainForm.BuildNoUpdateMessageForTest() == $"当前版本 {AppInfo.Version} 已是最新版。";
            var text = WinFormsMainForm.BuildUpdateDialogTextForTest(info);
            results["updateDialogText"] = text.Contains("最新电脑版版本：2.0" + Environment.NewLine, StringComparison.Ordinal)
                && text.EndsWith("1. 修复播放" + Environment.NewLine + "2. 新增直播", StringComparison.Ordinal)
                && WinFormsMainForm.BuildUpdateDialogTextForTest(info with { VersionName = "", Changelog = [] })
                    .Contains("最新电脑版版本：新版本" + Environment.NewLine + "更新日志：" + Environment.NewLine + "暂无更新日志。", StringComparison.Ordinal);
            // "2.0/beta" holds a character that is invalid in file names, so only the fixed
            // prefix, folder and extension are asserted.
            var installer = WinFormsMainForm.UpdateInstallerPathForTest(info with { VersionName = "2.0/beta" });
            results["updateInstallerPath"] = Path.GetDirectoryName(installer) == Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate")
                && Path.GetFileName(installer).StartsWith("好追电脑版_v", StringComparison.Ordinal)
                && Path.GetFileName(installer).EndsWith(".exe", StringComparison.Ordinal)
                && Path.GetFileName(WinFormsMainForm.UpdateInstallerPathForTest(info with { VersionName = " " })) == "好追电脑版_vnew.exe";
            var package = Path.Combine(dir, "setup.exe");
            File.WriteAllBytes(package, Encoding.ASCII.GetBytes("MZ installer fixture"));
            var checkedInfo = info with { PackageSize = new FileInfo(package).Length, PackageSha256 = HaoZhuiApiClient.Sha256File(package).ToLowerInvariant() };
            // The second call passes the bare info. With no announced size or hash, any non-empty
            // file must be accepted.
            results["updateInstallerVerified"] = !Rejects(() => WinFormsMainForm.ValidateDownloadedInstallerForTest(checkedInfo, package))
                && !Rejects(() => WinFormsMainForm.ValidateDownloadedInstallerForTest(info, package));
            results["updateInstallerRejected"] = Rejects(() => WinFormsMainForm.ValidateDownloadedInstallerForTest(checkedInfo with { PackageSize = checkedInfo.PackageSize + 1 }, package))
                && Rejects(() => WinFormsMainForm.ValidateDownloadedInstallerForTest(checkedInfo with { PackageSha256 = new string('0', 64) }, package))
                && Rejects(() => WinFormsMainForm.ValidateDownloadedInstallerForTest(info, Path.Combine(dir, "missing.exe")));
            var script = Path.Combine(dir, "relay.ps1");
            WinFormsMainForm.WriteUpdateRelayScriptForTest(script, "Start-Process '好追'");
            var bytes = File.ReadAllBytes(script);
            // Length > 3 requires text after the three BOM bytes. ReadAllText drops the BOM, so
            // the content compares equal to what was written.
            results["updateRelayScriptUtf8Bom"] = bytes.Length > 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf
                && File.ReadAllText(script) == "Start-Process '好追'";
        }
        catch (Exception ex)
        {
            // An unexpected exception adds a failing entry, so the exit code becomes 11 even when
            // every recorded check passed.
            results["updateSelfTest"] = false;
            Console.WriteLine("error=" + ex.Message);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot change the result.
            try { Directory.Delete(dir, true); } catch { }
        }
        foreach (var item in results) Console.WriteLine(item.Key + "=" + item.Value);
        return results.Values.All(value => value) ? 0 : 11;
    }

    /// <summary>
    /// Starts the update welcome sound helper as an update would, checks that it signals ready in
    /// its own session folder, hands it over as the installer start does, then stops it and checks
    /// that the folder is gone. 0 when all pass, 21 otherwise.
    /// </summary>
    private static int RunUpdateMusicSelfTest()
    {
        var session = UpdateMusicSession.TryStart();
        Console.WriteLine("updateMusicStarted=" + (session != null));
        if (session == null) return 21;
        var ready = File.Exists(session.ReadyPath)
            && UpdateMusicSession.IsSafeSessionToken(session.Token)
            && !UpdateMusicSession.IsSafeSessionToken("../x")
            && session.SessionDirectory == UpdateMusicSession.SessionDirectoryForToken(session.Token);
        var handoff = session.PrepareInstallerHandoff();
        // The handoff is taken before stopping. After StopAndCleanup the folder must be gone and a
        // second handoff must report false.
        session.StopAndCleanup();
        var cleaned = !Directory.Exists(session.SessionDirectory) && !session.PrepareInstallerHandoff();
        Console.WriteLine("updateMusicReady=" + ready);
        Console.WriteLine("updateMusicHandoff=" + handoff);
        Console.WriteLine("updateMusicCleanup=" + cleaned);
        return ready && handoff && cleaned ? 0 : 21;
    }
}
