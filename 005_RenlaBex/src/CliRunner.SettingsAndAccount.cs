/*
 * Implements two command-line self-tests, one for download-directory settings and one for account
 * sessions. Each test calls settings, policy and persistence helpers with crafted inputs, then
 * loads the main form's source text and looks for exact code fragments to confirm how handlers are
 * wired. Each check becomes a boolean that is printed as a key=value line. The test returns 0 only
 * when every boolean holds, otherwise a fixed nonzero code (11 for settings, 24 for account). The
 * account test also creates and deletes a uniquely named temporary directory and runs four other
 * self-check classes synchronously.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;

namespace RenlaBex;

public static partial class CliRunner
{
    /// <summary>
    /// Returns 0 when every settings check passes and 11 otherwise. All nine results are printed
    /// first, so one failure does not hide the others.
    /// </summary>
    private static int RunSettingsSelfTest()
    {
        // The expectations below fix the fallback rules: an empty root and an invalid root both
        // resolve to the default, and a custom root resolves to its full path.
        var defaultRoot = WinFormsMainForm.DefaultDownloadRootDir();
        var customRoot = Path.Combine(Path.GetTempPath(), "HaoZhuiDownloadSelfTest");
        var missingDefaultResolved = WinFormsMainForm.ResolveDownloadRootDir(new AppSettings { DownloadRootDir = "" }) == defaultRoot;
        var missingCustomResolved = WinFormsMainForm.ResolveDownloadRootDir(new AppSettings { DownloadRootDir = customRoot }) == Path.GetFullPath(customRoot);
        // The embedded NUL character makes the path invalid, so resolution is expected to fall
        // back to the default rather than throw.
        var invalidResolved = WinFormsMainForm.ResolveDownloadRootDir(new AppSettings { DownloadRootDir = "\0bad" }) == defaultRoot;
        // Confirmation rules: default settings are rejected, any custom root counts as confirmed
        // without the flag, and the default root counts only when DownloadRootDirConfirmed is
        // true.
        var unconfirmedSettingsRejected = !WinFormsMainForm.HasConfirmedDownloadRootDir(new AppSettings());
        var customSettingsAccepted = WinFormsMainForm.HasConfirmedDownloadRootDir(new AppSettings
        {
            DownloadRootDir = customRoot
        });
        var confirmedSettingsAccepted = WinFormsMainForm.HasConfirmedDownloadRootDir(new AppSettings
        {
            DownloadRootDir = defaultRoot,
            DownloadRootDirConfirmed = true
        });
        var settingsDownloadDirConfirm = unconfirmedSettingsRejected
            && customSettingsAccepted
            && confirmedSettingsAccepted;
        // Simulates a settings file written before the download-directory fields existed. It must
        // still deserialize, keep DarkMode, and resolve to the default root.
        var oldJsonSettings = JsonSerializer.Deserialize<AppSettings>("{\"DarkMode\":true}");
        var settingsOldJson = oldJsonSettings is not null
            && oldJsonSettings.DarkMode
            && WinFormsMainForm.ResolveDownloadRootDir(oldJsonSettings) == defaultRoot;
        // The checks from here on inspect source text rather than behaviour, so they fail if a
        // matched line is reformatted even when behaviour is unchanged.
        var source = LoadWinFormsMainFormSource();
        // Requires each listed dialog to be built as a CommandKeyForm with Escape routed through
        // CloseDialogOnEscape. A direct Escape-only handler lambda must be absent.
        var settingsEscapeClosesDialogs = source.Contains("using var dialog = new CommandKeyForm { Text = \"设置\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = \"关于本软件\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = \"播放记录\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = \"账号入口\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = playbackRequired ? \"需要登录账号后才能播放\" : \"登录账号\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = \"注册账号\"", StringComparison.Ordinal)
            && source.Contains("using var dialog = new CommandKeyForm { Text = \"下载管理\"", StringComparison.Ordinal)
            && source.Contains("private static bool CloseDialogOnEscape(Form dialog, Keys keys)", StringComparison.Ordinal)
            && source.Contains("CloseDialogOnEscape(dialog, keys)", StringComparison.Ordinal)
            && source.Contains("SaveSettingsAndClose();", StringComparison.Ordinal)
            && !source.Contains("dialog.SetCommandKeyHandler(keys => keys == Keys.Escape);", StringComparison.Ordinal);
        // Slices the source between consecutive method declarations. The settings slice runs up to
        // the directory dialog, which in turn runs up to the folder-name prompt. If a marker is
        // missing or out of order, the slice becomes empty and every Contains check on it fails.
        var settingsStart = source.IndexOf("private void ShowSettingsDialog()", StringComparison.Ordinal);
        var settingsEnd = source.IndexOf("private string? ShowDownloadDirectoryDialog", StringComparison.Ordinal);
        var newFolderStart = source.IndexOf("private string? PromptNewDownloadFolderName", StringComparison.Ordinal);
        var settingsDialogSource = settingsStart >= 0 && settingsEnd > settingsStart
            ? source[settingsStart..settingsEnd]
            : "";
        var downloadDirectoryDialogSource = settingsEnd >= 0 && newFolderStart > settingsEnd
            ? source[settingsEnd..newFolderStart]
            : "";
        // Inside the directory dialog, the first button text must appear before the second.
        // Comparing the two indexes enforces their order in the layout code.
        var newFolderButtonIndex = downloadDirectoryDialogSource.IndexOf("Text = \"选择文件夹\"", StringComparison.Ordinal);
        var newFolderActionIndex = downloadDirectoryDialogSource.IndexOf("Text = \"新建文件夹\"", StringComparison.Ordinal);
        // The settings dialog must open the separate directory dialog and must not create the
        // folder button itself. The directory dialog must hide the folder browser's own new-folder
        // button and use its own prompt instead.
        var settingsDownloadDirUi = settingsDialogSource.Contains("Text = \"修改下载目录\"", StringComparison.Ordinal)
            && !settingsDialogSource.Contains("Text = \"新建文件夹\"", StringComparison.Ordinal)
            && settingsDialogSource.Contains("ShowDownloadDirectoryDialog(dialog, downloadPath.Text, CurrentSettingsPage)", StringComparison.Ordinal)
            && newFolderButtonIndex >= 0
            && newFolderActionIndex > newFolderButtonIndex
            && downloadDirectoryDialogSource.Contains("ShowNewFolderButton = false", StringComparison.Ordinal)
            && downloadDirectoryDialogSource.Contains("PromptNewDownloadFolderName(dialog)", StringComparison.Ordinal);
        // Limits the IME checks to the constructor body, which runs up to OnShown, so matches
        // elsewhere in the file do not count for the form-level lines.
        var formStart = source.IndexOf("public WinFormsMainForm()", StringComparison.Ordinal);
        var formShown = source.IndexOf("protected override void OnShown", StringComparison.Ordinal);
        var formSource = formStart >= 0 && formShown > formStart
            ? source[formStart..formShown]
            : "";
        var settingsChineseImeSource = formSource.Contains("ImeMode = ImeMode.OnHalf;", StringComparison.Ordinal)
            && source.Contains("_musicSearchBox.ImeMode = ImeMode.OnHalf;", StringComparison.Ordinal)
            && formSource.Contains("_videoSearchBox.AccessibleName = \"输入电影或者电视剧名\";", StringComparison.Ordinal)
            && formSource.Contains("_videoSearchBox.ImeMode = ImeMode.OnHalf;", StringComparison.Ordinal)
            && source.Contains("AccessibleName = \"输入关键词\", Text = _lastMusicKeyword, ImeMode = ImeMode.OnHalf", StringComparison.Ordinal);
        // Runtime probe of WinForms IME inheritance. A plain TextBox under an OnHalf form is
        // expected to report On or OnHalf, while a password TextBox is expected to report Disable.
        using var imeProbeForm = new Form { ImeMode = ImeMode.OnHalf };
        using var imeProbeText = new TextBox();
        using var imeProbePassword = new TextBox { PasswordChar = '*' };
        imeProbeForm.Controls.Add(imeProbeText);
        imeProbeForm.Controls.Add(imeProbePassword);
        var settingsChineseImeRuntime = imeProbeText.ImeMode is ImeMode.On or ImeMode.OnHalf
            && imeProbePassword.ImeMode == ImeMode.Disable;
        // Each result is printed as a key=value line so callers can see which check failed as well
        // as the exit code.
        Console.WriteLine($"settingsDefaultDownloadDir={missingDefaultResolved}");
        Console.WriteLine($"settingsCustomDownloadDir={missingCustomResolved}");
        Console.WriteLine($"settingsInvalidDownloadDir={invalidResolved}");
        Console.WriteLine($"settingsDownloadDirConfirm={settingsDownloadDirConfirm}");
        Console.WriteLine($"settingsOldJson={settingsOldJson}");
        Console.WriteLine($"settingsEscapeClosesDialogs={settingsEscapeClosesDialogs}");
        Console.WriteLine($"settingsDownloadDirUi={settingsDownloadDirUi}");
        Console.WriteLine($"settingsChineseImeSource={settingsChineseImeSource}");
        Console.WriteLine($"settingsChineseImeRuntime={settingsChineseImeRuntime}");
        return missingDefaultResolved
            && missingCustomResolved
            && invalidResolved
            && settingsDownloadDirConfirm
            && settingsOldJson
            && settingsEscapeClosesDialogs
            && settingsDownloadDirUi
            && settingsChineseImeSource
            && settingsChineseImeRuntime
            ? 0
            : 11;
    }

    /// <summary>
    /// Returns 0 when every account check passes and 24 otherwise. The checks cover refresh timing,
    /// failure classification, credential comparison, VIP rules, device IDs, concurrent
    /// persistence, source wiring, and four external self-checks.
    /// </summary>
    private static int RunAccountSessionSelfTest()
    {
        // A fixed clock value keeps the timing checks deterministic. Each expiry below is an
        // offset from it.
        const long now = 1_800_000_000;
        // Expiry boundary trace: fresh expires at now + lead + 1, one second outside the window,
        // so no refresh is expected. nearExpiry expires at exactly now + lead, so a refresh is
        // expected, which makes the boundary inclusive. noRefreshToken has the same expiry but no
        // refresh token, so no refresh is expected.
        var fresh = new UserSession("user", "用户", "access", "refresh", now + AccountSessionPolicy.RefreshLeadSeconds + 1);
        var nearExpiry = fresh with { ExpiresAt = now + AccountSessionPolicy.RefreshLeadSeconds };
        var noRefreshToken = nearExpiry with { RefreshToken = "" };
        var refreshWindow = !AccountSessionPolicy.ShouldRefreshAccessToken(fresh, now)
            && AccountSessionPolicy.ShouldRefreshAccessToken(nearExpiry, now)
            && !AccountSessionPolicy.ShouldRefreshAccessToken(noRefreshToken, now);
        // Only a 401 counts as definitive. A 500 and a network-level HttpRequestException are
        // expected to be treated as transient.
        var definitiveFailurePolicy = AccountSessionPolicy.IsDefinitiveRefreshFailure(
                new HaoZhuiApiClient.ApiException(401, "unauthorized", "expired", 0))
            && !AccountSessionPolicy.IsDefinitiveRefreshFailure(
                new HaoZhuiApiClient.ApiException(500, "server_error", "failed", 0))
            && !AccountSessionPolicy.IsDefinitiveRefreshFailure(
                new HttpRequestException("offline"));
        // The two snapshots differ only in the access token and must compare as the same
        // credential. A different refresh token must compare as different, so the comparison is
        // expected to follow the refresh token.
        var olderSnapshot = fresh;
        var newerSnapshot = fresh with { Token = "older-access" };
        var credentialRacePolicy = AccountSessionPolicy.SameRefreshCredential(olderSnapshot, newerSnapshot)
            && !AccountSessionPolicy.SameRefreshCredential(fresh, fresh with { RefreshToken = "older-refresh" });
        // VIP counts only when IsVip is set and the expiry is in the future: one day ahead passes,
        // one day behind fails. The last call uses the overload without an explicit time and must
        // fail because IsVip is false.
        var serverVerifiedVipPolicy = AccountSessionPolicy.HasServerVerifiedVip(
                fresh with { IsVip = true, VipExpireAt = now + 86_400 },
                now)
            && !AccountSessionPolicy.HasServerVerifiedVip(
                fresh with { IsVip = true, VipExpireAt = now - 86_400 },
                now)
            && !AccountSessionPolicy.HasServerVerifiedVip(fresh with { IsVip = false, VipExpireAt = now + 86_400 });
        // Expects the two server status formats, trial and regular, to be rewritten into the exact
        // display strings shown. Any other wording or spacing fails.
        var vipTextPolicy = AccountSessionPolicy.NormalizeVipStatusText("试用VIP到期：2026-08-21 20:00:00")
                == "试用VIP已生效，有效期至：2026-08-21 20:00:00"
            && AccountSessionPolicy.NormalizeVipStatusText("VIP到期：2026-09-01 08:00:00")
                == "VIP有效期至：2026-09-01 08:00:00";
        // The device ID must be deterministic for the same inputs and change when the machine name
        // changes. Its length is 68: the 4-character prefix plus 64 further characters.
        var deviceId = HaoZhuiApiClient.StableDeviceId("PC-1", "User-1");
        var stableDevice = deviceId == HaoZhuiApiClient.StableDeviceId("PC-1", "User-1")
            && deviceId != HaoZhuiApiClient.StableDeviceId("PC-2", "User-1")
            && deviceId.StartsWith("win-", StringComparison.Ordinal)
            && deviceId.Length == 68;
        // Trailing separators are trimmed so that the prefix check in the finally block can append
        // exactly one separator.
        var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The "N" format gives 32 hex digits with no dashes, so each run uses its own directory.
        var testDir = Path.Combine(tempRoot, "HaoZhuiAccountSessionSelfTest_" + Guid.NewGuid().ToString("N"));
        var atomicPersistence = false;
        try
        {
            var store = new LocalDataStore(testDir);
            // Twenty-four parallel saves race on the same store. Any save may win, so the check
            // only requires the loaded session to parse and carry both prefixes.
            System.Threading.Tasks.Parallel.For(0, 24, index =>
            {
                store.SaveSession(fresh with
                {
                    Token = "access-" + index.ToString(CultureInfo.InvariantCulture),
                    RefreshToken = "refresh-" + index.ToString(CultureInfo.InvariantCulture)
                });
            });
            var loaded = store.LoadSession();
            var persistedAfterConcurrentSaves = loaded is not null
                && loaded.Token.StartsWith("access-", StringComparison.Ordinal)
                && loaded.RefreshToken.StartsWith("refresh-", StringComparison.Ordinal);
            // After ClearSession, a later load must return null. Persistence passes only if both
            // the race check and the clear check hold.
            store.ClearSession();
            atomicPersistence = persistedAfterConcurrentSaves && store.LoadSession() is null;
        }
        finally
        {
            // Deletes the directory only if it is still under the temp root, has the expected name
            // prefix, and exists. Cleanup runs even if a check above threw.
            var fullTestDir = Path.GetFullPath(testDir);
            if (fullTestDir.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(fullTestDir).StartsWith("HaoZhuiAccountSessionSelfTest_", StringComparison.Ordinal)
                && Directory.Exists(fullTestDir))
            {
                Directory.Delete(fullTestDir, recursive: true);
            }
        }
        // From here the test again inspects source text, pulling method bodies out by their
        // signature prefixes.
        var source = LoadWinFormsMainFormSource();
        var apiClientSource = LoadHaoZhuiApiClientSource();
        var startupMethod = ExtractMethodBlock(
            source,
            "protected override void OnShown(EventArgs e)");
        var chatNoticeListenerMethod = ExtractMethodBlock(
            source,
            "private void StartChatNoticeListener()");
        var chatStartupMethod = ExtractMethodBlock(
            source,
            "private async Task ShowUnreadChatDialogOnStartupAsync()");
        var serverTranscodeMethod = ExtractMethodBlock(
            source,
            "private async Task<bool> TryStartServerTranscodeAsync");
        // In OnShown, the silent session refresh must appear before the chat listener starts, so
        // the listener begins after the session has been refreshed.
        var refreshIndex = startupMethod.IndexOf(
            "await RefreshCurrentUserSessionAsync(showError: false);",
            StringComparison.Ordinal);
        var chatNoticeIndex = startupMethod.IndexOf(
            "StartChatNoticeListener();",
            StringComparison.Ordinal);
        var shownCatalogAfterLoginRefresh = refreshIndex >= 0 && chatNoticeIndex > refreshIndex;
        // Requires both retry helpers to be declared. The chat listener, the startup chat dialog
        // and server transcoding must go through ExecuteAuthenticatedRequestAsync and must not
        // clear the session themselves.
        var credentialWriteAndLiveChatClosed = source.Contains(
                "private async Task<T?> ExecuteAuthenticatedRequestAsync<T>",
                StringComparison.Ordinal)
            && source.Contains(
                "private async Task<UserSession?> RefreshAfterUnauthorizedAsync",
                StringComparison.Ordinal)
            && chatNoticeListenerMethod.Contains("ExecuteAuthenticatedRequestAsync", StringComparison.Ordinal)
            && chatStartupMethod.Contains("ExecuteAuthenticatedRequestAsync", StringComparison.Ordinal)
            && serverTranscodeMethod.Contains("ExecuteAuthenticatedRequestAsync", StringComparison.Ordinal)
            && !chatNoticeListenerMethod.Contains(
                "ClearUserSessionAndInvalidateLiveCatalog();",
                StringComparison.Ordinal)
            && !chatStartupMethod.Contains(
                "ClearUserSessionAndInvalidateLiveCatalog();",
                StringComparison.Ordinal)
            && !serverTranscodeMethod.Contains(
                "ClearUserSessionAndInvalidateLiveCatalog();",
                StringComparison.Ordinal);
        // Proactive refresh needs the interval constant plus the startup ordering already computed
        // above.
        var backgroundRefreshWired = source.Contains("AccountSessionPolicy.RefreshIntervalMs", StringComparison.Ordinal)
            && refreshIndex >= 0
            && shownCatalogAfterLoginRefresh;
        // Matches the power-broadcast and automatic-resume constant declarations as written,
        // together with the queueing call and the handler for refreshing after resume.
        var systemResumeRefreshWired = source.Contains("WmPowerBroadcast = 0x0218", StringComparison.Ordinal)
            && source.Contains("PbtApmResumeAutomatic = 0x0012", StringComparison.Ordinal)
            && source.Contains("QueueAccountRefreshAfterSystemResume();", StringComparison.Ordinal)
            && source.Contains("RefreshAccountAfterSystemResumeAsync", StringComparison.Ordinal);
        // Timely VIP refresh needs a silent refresh awaited at one call site, fired without
        // awaiting from OnActivated, and the VIP check called with the session alone.
        var timelyVipRefreshWired = source.Contains(
                "RefreshMineList(accountRefreshing: hasSession);",
                StringComparison.Ordinal)
            && source.Contains(
                "await RefreshCurrentUserSessionAsync(showError: false);",
                StringComparison.Ordinal)
            && source.Contains(
                "protected override void OnActivated(EventArgs e)",
                StringComparison.Ordinal)
            && source.Contains(
                "_ = RefreshCurrentUserSessionAsync(showError: false);",
                StringComparison.Ordinal)
            && source.Contains("AccountSessionPolicy.HasServerVerifiedVip(session)", StringComparison.Ordinal);
        // Heartbeat wiring spans both sources: timer setup and the sender in the form, plus the
        // method and endpoint path in the API client.
        var heartbeatWired = source.Contains("OnlineHeartbeatIntervalMs", StringComparison.Ordinal)
            && source.Contains("_onlineHeartbeatTimer.Tick", StringComparison.Ordinal)
            && source.Contains("_onlineHeartbeatTimer.Start();", StringComparison.Ordinal)
            && source.Contains("private async Task SendOnlineHeartbeatAsync()", StringComparison.Ordinal)
            && apiClientSource.Contains("SendOnlineHeartbeatAsync", StringComparison.Ordinal)
            && apiClientSource.Contains("\"/api/heartbeat\"", StringComparison.Ordinal);
        Console.WriteLine($"accountRefreshWindow={refreshWindow}");
        Console.WriteLine($"accountDefinitiveFailurePolicy={definitiveFailurePolicy}");
        Console.WriteLine($"accountCredentialRacePolicy={credentialRacePolicy}");
        Console.WriteLine($"accountServerVipAuthority={serverVerifiedVipPolicy}");
        Console.WriteLine($"accountVipText={vipTextPolicy}");
        Console.WriteLine($"accountStableDeviceId={stableDevice}");
        Console.WriteLine($"accountAtomicPersistence={atomicPersistence}");
        Console.WriteLine($"accountUnauthorizedRetryWiring={credentialWriteAndLiveChatClosed}");
        Console.WriteLine($"accountProactiveRefresh={backgroundRefreshWired}");
        Console.WriteLine($"accountResumeRefresh={systemResumeRefreshWired}");
        Console.WriteLine($"accountTimelyVipRefresh={timelyVipRefreshWired}");
        Console.WriteLine($"accountOnlineHeartbeat={heartbeatWired}");
        // The four external self-checks are async and are blocked on here because this method is
        // synchronous. Only their boolean results feed the final code.
        var managerCenterPolicy = ManagerCenterSelfCheck.Run().GetAwaiter().GetResult();
        var accountLoginBanPolicy = AccountLoginBanSelfCheck.RunAsync().GetAwaiter().GetResult();
        var accountSessionRacePolicy = AccountSessionRaceSelfCheck.RunAsync().GetAwaiter().GetResult();
        var rememberedLoginPolicy = RememberedLoginSelfCheck.RunAsync().GetAwaiter().GetResult();
        // These extracted bodies back the ban-handling check below.
        var handleAccountBanMethod = ExtractMethodBlock(
            source,
            "private void HandleAccountBan(");
        var refreshAccessTokenLockedMethod = ExtractMethodBlock(
            source,
            "private async Task<UserSession?> RefreshAccessTokenLockedAsync(");
        var refreshCurrentUserSessionMethod = ExtractMethodBlock(
            source,
            "private async Task<(UserSession? Session, bool Refreshed)> RefreshCurrentUserSessionAsync(");
        // The ban handler must be subscribed to the client event and run on the UI thread. It must
        // clear the session only when the failed token matches the current one, restore the window
        // from the tray, and then show the message. The locked refresh must forward bans, and the
        // session refresh must treat account restrictions separately.
        var accountLoginBanUiWiring = source.Contains("_apiClient.AccountBanned += HandleAccountBan;", StringComparison.Ordinal)
            && handleAccountBanMethod.Contains("RunOnUi(() =>", StringComparison.Ordinal)
            && handleAccountBanMethod.Contains("AccountSessionPolicy.MatchesAccessToken(_userSession, failedToken)", StringComparison.Ordinal)
            && handleAccountBanMethod.Contains("ClearUserSessionAndInvalidateLiveCatalog();", StringComparison.Ordinal)
            && handleAccountBanMethod.Contains("RestoreFromTray();", StringComparison.Ordinal)
            && handleAccountBanMethod.Contains("MessageBox.Show(Form.ActiveForm ?? this, error.Message", StringComparison.Ordinal)
            && refreshAccessTokenLockedMethod.Contains("HandleAccountBan(snapshot.Token, ex);", StringComparison.Ordinal)
            && refreshCurrentUserSessionMethod.Contains("!ex.IsAccountRestriction", StringComparison.Ordinal);
        Console.WriteLine($"accountLoginBanUiWiring={accountLoginBanUiWiring}");
        // The external check results are not printed here, so a 24 with every printed line true
        // points to one of those four checks.
        return refreshWindow
            && definitiveFailurePolicy
            && credentialRacePolicy
            && serverVerifiedVipPolicy
            && vipTextPolicy
            && stableDevice
            && atomicPersistence
            && credentialWriteAndLiveChatClosed
            && backgroundRefreshWired
            && systemResumeRefreshWired
            && timelyVipRefreshWired
            && heartbeatWired
            && managerCenterPolicy
            && accountLoginBanPolicy
            && accountLoginBanUiWiring
            && accountSessionRacePolicy
            && rememberedLoginPolicy
            ? 0
            : 24;
    }
}
