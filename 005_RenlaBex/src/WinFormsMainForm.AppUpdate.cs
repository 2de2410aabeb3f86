
/*
 * Runs the desktop update flow, and also holds the account-token refresh and customer-support
 * helpers the main form uses. An update check fetches the server's update info and compares its
 * version code with the running one. If the server version is newer, it shows a prompt and
 * downloads the installer on a background task while a modal progress dialog runs. It then checks
 * the file's size and SHA-256 and writes a PowerShell relay script that waits for this process to
 * exit, runs the installer and cleans up, before closing the form. `_updateCheckRunning` and
 * `_appClosing` gate the update steps, and `_userSession` changes are serialised by
 * `_accountRefreshLock`, which every `...LockedAsync` method expects its caller to hold.
 */
namespace RenlaBex;

using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// A call made while another check is running, or after shutdown has begun, returns at once
    /// rather than queueing. `cancellationToken` only reaches the update-info request.
    /// </summary>
    private async Task CheckUpdateAsync(bool manual, Form? owner = null, bool forceOnUpdate = false, CancellationToken cancellationToken = default, bool startup = false)
    {
        if (_updateCheckRunning || _appClosing) return;
        _updateCheckRunning = true;
        if (manual) Announce("正在检查更新。");
        try
        {
            var info = await _apiClient.GetDesktopUpdateInfoAsync(cancellationToken);
            // A missing or non-positive version code is thrown into the catch block, so a failed
            // startup check schedules a retry like a network error would.
            if (info is null || info.VersionCode <= 0) throw new InvalidOperationException("更新配置不完整。");
            // A successful fetch stops any pending startup retry so a later timer tick doesn't
            // repeat the check.
            _startupUpdateRetryTimer.Stop();
            // The server's startup-unavailable copy is stored on every successful fetch, whether
            // or not an update exists.
            RememberStartupUnavailableCopy(info);
            if (startup)
            {
                // `_appClosing` is rechecked after the sound because the form may have started
                // closing while it played. The copy refresh is not awaited and swallows its own
                // errors.
                if (_startupGate is not null) await PlayStartupSoundAsync();
                if (_appClosing) return;
                _ = RefreshStartupUnavailableCopyAsync();
            }
            // An unparseable local version code becomes 0, so any positive server code counts as
            // newer. For example, local "12" against server 13 takes the update path, while server
            // 12 returns here.
            var currentVersionCode = int.TryParse(AppInfo.VersionCode, out var currentCode) ? currentCode : 0;
            if (info.VersionCode <= currentVersionCode)
            {
                if (manual)
                {
                    ThemedMessageBox.Show(owner ?? this, BuildNoUpdateMessage(), "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Announce(BuildNoUpdateMessage());
                }
                return;
            }
            // Every update found is treated as required, so declining the prompt, a missing
            // download URL and a failed download all end in closing the app.
            var requiredUpdate = true;
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                ThemedMessageBox.Show(
                    owner ?? this,
                    BuildUpdateDialogText(info) + Environment.NewLine + Environment.NewLine + "新版没有提供安装包下载地址。",
                    "发现有更新",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Announce("检查更新完成，但没有安装包下载地址。");
                if (requiredUpdate) CloseForRequiredUpdate();
                return;
            }
            if (ShowUpdatePromptDialog(info, owner ?? this) != DialogResult.OK)
            {
                Announce("已取消更新。");
                if (requiredUpdate) CloseForRequiredUpdate();
                return;
            }
            // A true result means the installer was launched and closing the form has been queued.
            // An exception from the install step falls through to the catch block below.
            if (!await DownloadAndInstallUpdateAsync(info, owner ?? this) && requiredUpdate)
            {
                CloseForRequiredUpdate();
                return;
            }
            Announce("检查更新完成。");
            return;
        }
        catch (Exception ex)
        {
            // Failures during shutdown stay silent. A startup check only announces and arms the
            // retry timer. A manual check also shows a dialog, and other automatic checks just
            // announce.
            if (_appClosing) return;
            Announce("检查更新失败：" + ex.Message);
            if (startup)
            {
                Announce("暂时无法检查更新，稍后将自动重试，也可在我的页面检查更新。");
                _startupUpdateRetryTimer.Start();
                return;
            }
            if (manual)
            {
                ThemedMessageBox.Show(owner ?? this, "暂时无法检查更新，请稍后重试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            return;
        }
        finally
        {
            // Runs on every early return as well, so the next check is never blocked by a stale
            // flag.
            _updateCheckRunning = false;
        }
    }

    private void RememberStartupUnavailableCopy(UpdateInfo info)
        => RememberStartupUnavailableCopy(info.StartupUnavailableTitle, info.StartupUnavailableMessage);

    /// <summary>
    /// Both parts must be non-blank after trimming; otherwise the stored copy is left as it was.
    /// `_settings` is replaced before saving, so the in-memory value changes even when the save
    /// throws.
    /// </summary>
    private void RememberStartupUnavailableCopy(string? serverTitle, string? serverMessage)
    {
        var title = (serverTitle ?? "").Trim();
        var message = (serverMessage ?? "").Trim();
        if (title.Length == 0 || message.Length == 0) return;
        try
        {
            _settings = _settings with
            {
                StartupUnavailableTitle = title,
                StartupUnavailableMessage = message
            };
            _dataStore.SaveSettings(_settings);
        }
        catch
        {
            // The server copy is still used in-memory if the local app data folder cannot be written.
        }
    }

    /// <summary>
    /// A null reply clears both stored fields, while a non-null reply goes through the blank check
    /// above. Any exception, including a failed save, is swallowed, and a clear made before a
    /// failed save still stays in memory.
    /// </summary>
    private async Task RefreshStartupUnavailableCopyAsync()
    {
        try
        {
            var copy = await _apiClient.GetStartupUnavailableMessageAsync();
            if (copy is null)
            {
                _settings = _settings with { StartupUnavailableTitle = "", StartupUnavailableMessage = "" };
                _dataStore.SaveSettings(_settings);
                return;
            }
            RememberStartupUnavailableCopy(copy.Value.Item1, copy.Value.Item2);
        }
        catch
        {
        }
    }

    /// <summary>
    /// `_appClosing` is set first so the update check and the agreement loop stop.
    /// `Application.Exit` is posted rather than called, so it runs after the current dialog or
    /// handler returns.
    /// </summary>
    private void CloseForRequiredUpdate()
    {
        _appClosing = true;
        InvalidateVBusAccountOperations();
        BeginInvoke(new Action(Application.Exit));
    }

    /// <summary>
    /// Test entry points that expose the private static builders and validators unchanged.
    /// </summary>
    public static string BuildNoUpdateMessageForTest() => BuildNoUpdateMessage();

    public static string BuildUpdateDialogTextForTest(UpdateInfo info) => BuildUpdateDialogText(info);

    private static string BuildNoUpdateMessage()
    {
        return $"当前版本 {AppInfo.Version} 已是最新版。";
    }

    private static string BuildUpdateDialogText(UpdateInfo info)
    {
        // Entries are numbered from 1, so ["a", "b"] becomes "1. a" and "2. b" on separate lines.
        // An empty list gives the placeholder text instead.
        var logs = info.Changelog.Count == 0 ? "暂无更新日志。" : string.Join(Environment.NewLine, info.Changelog.Select((x, i) => $"{i + 1}. {x}"));
        var version = string.IsNullOrWhiteSpace(info.VersionName) ? "新版本" : info.VersionName.Trim();
        return $"当前电脑版版本：{AppInfo.Version}{Environment.NewLine}最新电脑版版本：{version}{Environment.NewLine}更新日志：{Environment.NewLine}{logs}";
    }

    private DialogResult ShowUpdatePromptDialog(UpdateInfo info, Form owner)
    {
        // Only an OK result counts as accepting the update. The dialog is disposed when the method
        // returns.
        using var dialog = CustomerSupportPages.Create("发现有更新", BuildUpdateDialogText(info), "update", CustomerSupportPanel, true, false);
        ApplyTheme(dialog);
        return dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Returns false when the user cancels or the download or validation fails, after deleting the
    /// installer and stopping the music session. It returns true only once the installer has been
    /// started. Errors from the install step propagate to the caller.
    /// </summary>
    private async Task<bool> DownloadAndInstallUpdateAsync(UpdateInfo info, Form owner)
    {
        // The dialog has no control box. Any close that happens before the download task completes
        // is treated as a user cancel by the FormClosing handler below.
        using var progressDialog = new ThemedForm
        {
            Text = "下载更新",
            Width = 520,
            Height = 150,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ControlBox = false
        };
        var label = new Label { Left = 16, Top = 16, Width = 470, Height = 28, Text = "正在准备下载更新。" };
        var bar = new ProgressBar { Left = 16, Top = 52, Width = 470, Height = 24, Style = ProgressBarStyle.Marquee };
        progressDialog.Controls.Add(label);
        progressDialog.Controls.Add(bar);
        ApplyTheme(progressDialog);

        // The music session may be null. Every failure path must stop it, or it is handed to the
        // installer script.
        var musicSession = UpdateMusicSession.TryStart();
        // The download task may replace both of these after a 404 or 410 refetch. The progress
        // text and the final cleanup read the replaced values, so they refer to the file actually
        // downloaded.
        var activeInfo = info;
        var installerPath = UpdateInstallerPath(activeInfo);
        using var downloadCancellation = new CancellationTokenSource();
        var downloadCancelledByUser = false;
        var closingFromDownloadCompletion = false;
        Exception? downloadError = null;
        // The `Progress` instance is created on the UI thread, so callbacks run there and may
        // touch the label and bar. A negative received count is a sentinel meaning the version is
        // being refetched.
        IProgress<(long Received, long Total)> progress = new Progress<(long Received, long Total)>(value =>
        {
            if (progressDialog.IsDisposed) return;
            if (value.Received < 0)
            {
                label.Text = "正在重新获取最新版本。";
                bar.Style = ProgressBarStyle.Marquee;
                return;
            }
            // The server's `PackageSize` is used when the response gives no length. For example,
            // 25 MB received of 50 MB shows 50%. The product is computed in long before dividing,
            // and the result is clamped so over-reporting can't push the bar past 100.
            var total = value.Total > 0 ? value.Total : activeInfo.PackageSize;
            label.Text = total > 0
                ? "正在下载更新：" + Utils.FormatBytes(value.Received) + " / " + Utils.FormatBytes(total)
                : "正在下载更新：" + Utils.FormatBytes(value.Received);
            if (total > 0)
            {
                bar.Style = ProgressBarStyle.Blocks;
                bar.Value = Math.Max(0, Math.Min(100, (int)((value.Received * 100L) / total)));
            }
        });
        // The download starts immediately, before the dialog is shown. The Shown handler awaits
        // this same task.
        var downloadTask = Task.Run(async () =>
        {
            try
            {
                await _apiClient.DownloadFileAsync(activeInfo.DownloadUrl, installerPath, progress, downloadCancellation.Token);
                ValidateDownloadedInstaller(activeInfo, installerPath);
            }
            catch (DownloadHttpException ex) when (ex.StatusCode is 404 or 410)
            {
                // The dialog switches back to marquee, and the partial file is removed before the
                // path is recomputed.
                progress.Report((-1, -1));
                try { File.Delete(installerPath); } catch { }
                var current = await _apiClient.GetDesktopUpdateInfoAsync(downloadCancellation.Token);
                var currentCode = int.TryParse(AppInfo.VersionCode, out var parsedCode) ? parsedCode : 0;
                // The refetched release must still be newer than the running version and must have
                // a URL, otherwise the retry fails.
                if (current is null || current.VersionCode <= currentCode || string.IsNullOrWhiteSpace(current.DownloadUrl))
                    throw new InvalidOperationException("旧安装包地址已失效，重新获取最新版失败。");

                activeInfo = current;
                installerPath = UpdateInstallerPath(activeInfo);
                await _apiClient.DownloadFileAsync(activeInfo.DownloadUrl, installerPath, progress, downloadCancellation.Token);
                ValidateDownloadedInstaller(activeInfo, installerPath);
            }
        });
        // Closes caused by completion, or made after the task has finished, pass through. Any
        // other close cancels the download and marks the result as Cancel.
        progressDialog.FormClosing += (_, _) =>
        {
            if (closingFromDownloadCompletion || downloadTask.IsCompleted) return;
            downloadCancelledByUser = true;
            downloadCancellation.Cancel();
            progressDialog.DialogResult = DialogResult.Cancel;
        };
        // `closingFromDownloadCompletion` is set before `Close` so the FormClosing handler doesn't
        // read this close as a user cancel. Both paths bail out if the user already cancelled or
        // the dialog is gone.
        progressDialog.Shown += async (_, _) =>
        {
            try
            {
                await downloadTask;
                if (downloadCancelledByUser || progressDialog.IsDisposed) return;
                closingFromDownloadCompletion = true;
                progressDialog.DialogResult = DialogResult.OK;
                progressDialog.Close();
            }
            catch (Exception ex)
            {
                if (downloadCancelledByUser || progressDialog.IsDisposed) return;
                closingFromDownloadCompletion = true;
                downloadError = ex;
                progressDialog.DialogResult = DialogResult.Abort;
                progressDialog.Close();
            }
        };
        DialogResult result;
        try
        {
            // `ShowDialog` blocks until one of the handlers closes the dialog. If it throws, the
            // music is stopped before rethrowing.
            result = progressDialog.ShowDialog(owner);
        }
        catch
        {
            musicSession?.StopAndCleanup();
            throw;
        }
        // Only a recorded download error shows a failure dialog. A user cancel returns quietly.
        if (result == DialogResult.Abort && downloadError is not null)
        {
            ThemedMessageBox.Show(owner, "更新下载失败：" + downloadError.Message, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
        // Any result other than OK deletes the installer, using the path of the latest attempt.
        if (result != DialogResult.OK)
        {
            musicSession?.StopAndCleanup();
            try { File.Delete(installerPath); } catch { }
            return false;
        }
        await StartInstallerAndExitAsync(installerPath, musicSession);
        return true;
    }

    public static string UpdateInstallerPathForTest(UpdateInfo info) => UpdateInstallerPath(info);

    public static void ValidateDownloadedInstallerForTest(UpdateInfo info, string installerPath)
        => ValidateDownloadedInstaller(info, installerPath);

    public static void WriteUpdateRelayScriptForTest(string scriptPath, string script)
        => WriteUpdateRelayScript(scriptPath, script);

    /// <summary>
    /// The file name comes from `VersionName`, or "new" when it is blank, so "1.2/3" gives a name
    /// ending in "_v1.2_3.exe". The temp subfolder is created on every call.
    /// </summary>
    private static string UpdateInstallerPath(UpdateInfo info)
    {
        var version = string.IsNullOrWhiteSpace(info.VersionName) ? "new" : info.VersionName;
        var fileName = $"好追电脑版_v{SanitizeFileName(version)}.exe";
        var dir = Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    /// <summary>
    /// Each invalid file-name character becomes an underscore. Input that is empty after trimming
    /// yields "new".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        return chars.Length == 0 ? "new" : new string(chars);
    }

    /// <summary>
    /// The checks run in order: the file must exist and be non-empty, its size must match when
    /// `PackageSize` is positive, and its SHA-256 must match case-insensitively when a hash is
    /// given. Each failure throws, and the download task turns that into an Abort.
    /// </summary>
    private static void ValidateDownloadedInstaller(UpdateInfo info, string installerPath)
    {
        var fileInfo = new FileInfo(installerPath);
        if (!fileInfo.Exists || fileInfo.Length == 0)
            throw new InvalidOperationException("安装包下载失败，文件为空。");
        if (info.PackageSize > 0 && fileInfo.Length != info.PackageSize)
            throw new InvalidOperationException("安装包大小不一致。");
        var expectedHash = (info.PackageSha256 ?? "").Trim();
        if (expectedHash.Length > 0 && !HaoZhuiApiClient.Sha256File(installerPath).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("安装包校验失败。");
    }

    /// <summary>
    /// The account handoff is prepared under the refresh lock before the installer starts, and
    /// `canInstall` can veto after that. On any failure the handoff is resumed and the music
    /// stopped before the exception is rethrown.
    /// </summary>
    private async Task StartInstallerAndExitAsync(
        string installerPath,
        UpdateMusicSession? musicSession,
        Func<bool>? canInstall = null)
    {
        try
        {
            await _accountUpdateHandoff.PrepareAsync(_accountRefreshLock, () => _userSession, _dataStore.SaveSession);
            if (canInstall?.Invoke() == false) throw new OperationCanceledException();
            StartInstallerAndExit(installerPath, musicSession);
        }
        catch
        {
            _accountUpdateHandoff.Resume();
            musicSession?.StopAndCleanup();
            throw;
        }
    }

    /// <summary>
    /// If the music session can't be prepared for handoff, it is stopped, and the installer runs
    /// without it.
    /// </summary>
    private void StartInstallerAndExit(string installerPath, UpdateMusicSession? musicSession)
    {
        if (musicSession is not null && !musicSession.PrepareInstallerHandoff())
        {
            musicSession.StopAndCleanup();
            musicSession = null;
        }
        // Including the process id keeps two running instances from overwriting each other's relay
        // script.
        var scriptPath = Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate", $"install_update_{Environment.ProcessId}.ps1");
        // The returned token is later handed to the PowerShell process, which then owns cleanup of
        // the installer.
        var installerToken = UpdateInstallerCleanup.Track(installerPath);
        // The script first writes the launcher signal file and waits up to 60 s for this process
        // to exit. It then runs the installer with the update flags and waits for it. Its finally
        // block signals the music to stop, waits 800 ms, removes the music folder, runs the
        // installer cleanup and deletes itself. String values are embedded as single-quoted
        // literals; the process id is an integer.
        var script =
            $"$installer = {PowerShellSingleQuoted(installerPath)}" + Environment.NewLine +
            $"$musicSession = {PowerShellSingleQuoted(musicSession?.Token ?? "")}" + Environment.NewLine +
            $"$musicStop = {PowerShellSingleQuoted(musicSession?.StopPath ?? "")}" + Environment.NewLine +
            $"$musicLauncher = {PowerShellSingleQuoted(musicSession?.LauncherPath ?? "")}" + Environment.NewLine +
            $"$musicDir = {PowerShellSingleQuoted(musicSession?.SessionDirectory ?? "")}" + Environment.NewLine +
            $"$currentPid = {Environment.ProcessId}" + Environment.NewLine +
            "if (-not [string]::IsNullOrWhiteSpace($musicLauncher)) { try { [System.IO.File]::WriteAllText($musicLauncher, '') } catch { } }" + Environment.NewLine +
            "try {" + Environment.NewLine +
            "    try { Wait-Process -Id $currentPid -ErrorAction SilentlyContinue -Timeout 60 } catch { }" + Environment.NewLine +
            "    $arguments = @('/NORESTART','/CLOSEAPPLICATIONS','/HAOZHUIAUTOUPDATE=1')" + Environment.NewLine +
            "    if (-not [string]::IsNullOrWhiteSpace($musicSession)) { $arguments += '/UPDATEMUSICSESSION=' + $musicSession }" + Environment.NewLine +
            "    $p = Start-Process -FilePath $installer -ArgumentList $arguments -PassThru" + Environment.NewLine +
            "    if ($p -ne $null) { try { $p.WaitForExit() } catch { } }" + Environment.NewLine +
            "}" + Environment.NewLine +
            "finally {" + Environment.NewLine +
            "    if (-not [string]::IsNullOrWhiteSpace($musicStop)) { try { [System.IO.File]::WriteAllText($musicStop, '') } catch { } }" + Environment.NewLine +
            "    Start-Sleep -Milliseconds 800" + Environment.NewLine +
            "    if (-not [string]::IsNullOrWhiteSpace($musicDir)) { try { Remove-Item -LiteralPath $musicDir -Recurse -Force -ErrorAction SilentlyContinue } catch { } }" + Environment.NewLine +
            UpdateInstallerCleanup.RelayCleanupScript(installerPath, installerToken) +
            "    try { Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue } catch { }" + Environment.NewLine +
            "}" + Environment.NewLine;
        try
        {
            // A path with no directory part falls back to the current directory.
            Directory.CreateDirectory(Path.GetDirectoryName(scriptPath) ?? ".");
            WriteUpdateRelayScript(scriptPath, script);
            // The script runs hidden, without a profile and with execution policy bypassed for
            // this one process. A null result from `Process.Start` is turned into an exception.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -File {QuoteProcessArgument(scriptPath)}",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("无法启动更新安装程序。");
            try
            {
                // If the installer cleanup can't be handed over, the script is killed so the
                // installer doesn't run without anyone owning its removal.
                UpdateInstallerCleanup.Transfer(installerToken, process);
            }
            catch
            {
                try { if (!process.HasExited) process.Kill(); } catch { }
                throw;
            }
            // The script writes the launcher signal file as its first step. If that isn't seen
            // within 3 s, the whole process tree is killed and the update fails.
            if (musicSession is not null && !musicSession.WaitForLauncher(TimeSpan.FromSeconds(3)))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(1000);
                    }
                }
                catch { }
                throw new InvalidOperationException("无法启动更新音乐接力程序。");
            }
            // From here on the music session is left running for the script rather than stopped
            // with this process.
            musicSession?.Detach();
        }
        catch
        {
            // Any failure stops the music and removes the script before rethrowing, so nothing is
            // left half-started.
            musicSession?.StopAndCleanup();
            try { File.Delete(scriptPath); } catch { }
            throw;
        }
        Announce("安装包已下载，正在启动安装。");
        // Closing is posted so it runs after the current call chain unwinds. The script is waiting
        // for this process to exit.
        BeginInvoke(new Action(Close));
    }

    private static void WriteUpdateRelayScript(string scriptPath, string script)
    {
        // Writes a UTF-8 byte-order mark, which lets Windows PowerShell read the non-ASCII paths
        // in the script correctly.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
    }

    /// <summary>
    /// Embedded single quotes are doubled, so it's becomes 'it''s' inside a PowerShell literal.
    /// </summary>
    private static string PowerShellSingleQuoted(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any double quote inside it.
    /// </summary>
    private static string QuoteProcessArgument(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Created on first use and cached in `_customerSupport`.
    /// </summary>
    private CustomerSupport CustomerSupportDirectory() =>
        _customerSupport ??= new CustomerSupport(_dataStore.DataDir, _apiClient.GetCustomerSupportAsync);

    /// <summary>
    /// Returns true at once if acceptance is already recorded. Otherwise it retries fetching the
    /// agreement until a fetch succeeds, the user cancels or shutdown starts. A null agreement
    /// returns true without recording acceptance, so the next call checks again. Settings are saved
    /// before `_settings` is assigned, so a failed save leaves the flag unset in memory.
    /// </summary>
    private async Task<bool> EnsureFirstManagedAgreementAsync()
    {
        if (_settings.ManagedAgreementAccepted) return true;
        var support = CustomerSupportDirectory();
        while (!_appClosing)
        {
            await support.RefreshAgreementAsync();
            if (_appClosing) return false;
            if (support.LastRefreshSucceeded) break;
            if (ThemedMessageBox.Show(this, "暂时无法读取后台协议，请重试。", "读取用户协议失败", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning)
                != DialogResult.Retry) return false;
        }
        if (_appClosing) return false;
        var agreement = support.CurrentAgreement;
        if (agreement is null) return true;
        using var dialog = CustomerSupportPages.Create(agreement.Title, agreement.Content, "agreement", CustomerSupportPanel, false, true);
        ApplyTheme(dialog);
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            var updated = _settings with { ManagedAgreementAccepted = true };
            _dataStore.SaveSettings(updated);
            _settings = updated;
            return true;
        }
        catch
        {
            ThemedMessageBox.Show(this, "无法保存协议确认状态，请检查应用数据目录后重新打开。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// A group entry with an empty link only announces. Otherwise the link opens through the shell,
    /// and each entry kind has its own failure message. The copy callback builds its status text
    /// from the entry's kind.
    /// </summary>
    private Control CustomerSupportPanel(Form owner, string placement)
    {
        return CustomerSupportDirectory().Panel(owner, placement, entry =>
        {
            if (entry.Kind == "group" && entry.Link.Length == 0)
            {
                Announce("尚未配置有效的QQ群邀请链接，请联系管理员补充；也可复制群号后在 QQ 中查找。");
                return;
            }
            try { Process.Start(new ProcessStartInfo(entry.Link) { UseShellExecute = true }); }
            catch
            {
                Announce(entry.Kind == "custom"
                    ? "无法打开链接，可复制内容后手动使用。"
                    : entry.Kind == "group"
                        ? "无法打开QQ群邀请链接，可复制群号后在 QQ 中查找。"
                        : "无法打开 QQ 资料卡，请确认已安装 QQ；也可复制 QQ 号后手动联系。");
            }
        }, entry => CopyTextToClipboard(entry.Number,
            entry.Kind == "custom" ? "已复制" + entry.Title + "。" : (entry.Kind == "group" ? "QQ群号：" : "客服QQ号码：") + entry.Number + "，已复制到剪贴板。",
            owner), ApplyTheme);
    }

    /// <summary>
    /// On failure the value itself is shown in the warning so the user can copy it by hand.
    /// </summary>
    private void CopyTextToClipboard(string value, string message, Form? owner = null)
    {
        try { Clipboard.SetText(value); BusinessNotice.QuietStatus(owner ?? this, message); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(owner ?? this, "复制失败：" + ex.Message + Environment.NewLine + value, "复制失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private static bool IsValidPhone(string phone)
    {
        // Matches exactly 11 digits starting with 1. A null value is matched as an empty string
        // and fails.
        return System.Text.RegularExpressions.Regex.IsMatch(phone ?? "", @"^1\d{10}$");
    }

    /// <summary>
    /// With `secondsLeft` = 3, the button shows 3, then 2 and 1 at one-second ticks, and after the
    /// third tick it is re-enabled with `idleText`. The timer stops and is disposed once the count
    /// ends or the button is disposed.
    /// </summary>
    private void StartVerificationCodeCountdown(Button button, int secondsLeft, string idleText)
    {
        if (button.IsDisposed) return;
        if (secondsLeft <= 0)
        {
            button.Enabled = true;
            button.Text = idleText;
            return;
        }
        button.Enabled = false;
        button.Text = $"{secondsLeft}秒后重发";
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        var remaining = secondsLeft;
        timer.Tick += (_, _) =>
        {
            remaining--;
            if (button.IsDisposed || remaining <= 0)
            {
                timer.Stop();
                timer.Dispose();
                if (!button.IsDisposed)
                {
                    button.Enabled = true;
                    button.Text = idleText;
                }
                return;
            }
            button.Text = $"{remaining}秒后重发";
        };
        timer.Start();
    }

    /// <summary>
    /// The lock-free fast path returns a token that is present and not yet due for refresh.
    /// Otherwise the state is rechecked under `_accountRefreshLock`.
    /// </summary>
    private async Task<UserSession> RequireFreshUserSessionAsync(Form? owner = null)
    {
        var current = _userSession;
        if (current is not null
            && !string.IsNullOrWhiteSpace(current.Token)
            && !AccountSessionPolicy.ShouldRefreshAccessToken(current, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
        {
            return current;
        }
        await _accountRefreshLock.WaitAsync();
        try
        {
            return await RequireFreshUserSessionLockedAsync(owner);
        }
        finally
        {
            _accountRefreshLock.Release();
        }
    }

    /// <summary>
    /// The caller must hold `_accountRefreshLock`. With no token, the login dialog runs and
    /// whatever session it leaves is returned.
    /// </summary>
    private async Task<UserSession> RequireFreshUserSessionLockedAsync(Form? owner = null)
    {
        if (_userSession is null || string.IsNullOrWhiteSpace(_userSession.Token))
        {
            await ShowLoginDialogAsync(owner);
            return _userSession!;
        }
        return (await RefreshAccessTokenIfNeededLockedAsync(_userSession, CancellationToken.None))!;
    }

    /// <summary>
    /// The background variant never prompts for login and returns null when no one is signed in. It
    /// honours cancellation both before and while waiting for the lock.
    /// </summary>
    private async Task<UserSession?> GetFreshUserSessionForBackgroundAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var current = _userSession;
        if (current is not null
            && !string.IsNullOrWhiteSpace(current.Token)
            && !AccountSessionPolicy.ShouldRefreshAccessToken(current, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
        {
            return current;
        }
        await _accountRefreshLock.WaitAsync(cancellationToken);
        try
        {
            var session = _userSession;
            if (session is null || string.IsNullOrWhiteSpace(session.Token)) return null;
            return await RefreshAccessTokenIfNeededLockedAsync(session, cancellationToken);
        }
        finally
        {
            _accountRefreshLock.Release();
        }
    }

    /// <summary>
    /// Rechecks under the lock because another caller may have refreshed while this one waited. In
    /// that case it returns the current `_userSession`, not the passed snapshot.
    /// </summary>
    private async Task<UserSession?> RefreshAccessTokenIfNeededLockedAsync(UserSession session, CancellationToken cancellationToken)
    {
        if (!AccountSessionPolicy.ShouldRefreshAccessToken(session, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            return _userSession;
        return await RefreshAccessTokenLockedAsync(session, cancellationToken);
    }

    /// <summary>
    /// The update handoff is consulted before any network call. A renewal is discarded if the
    /// session's refresh credential changed during the request. An account restriction triggers ban
    /// handling and returns null. A definitive failure clears the session only if it still matches
    /// the snapshot, then rethrows.
    /// </summary>
    private async Task<UserSession?> RefreshAccessTokenLockedAsync(UserSession snapshot, CancellationToken cancellationToken)
    {
        _accountUpdateHandoff.CheckRefreshAllowed();
        try
        {
            var renewed = await _apiClient.RefreshTokenAsync(snapshot, false, cancellationToken);
            if (!AccountSessionPolicy.SameRefreshCredential(_userSession, snapshot)) return _userSession;
            _userSession = renewed;
            PersistUserSession(renewed);
            RunOnUi(() => RefreshMineList(false));
            return renewed;
        }
        catch (HaoZhuiApiClient.ApiException ex) when (ex.IsAccountRestriction)
        {
            HandleAccountBan(snapshot.Token, ex);
            return null;
        }
        catch (Exception ex) when (AccountSessionPolicy.IsDefinitiveRefreshFailure(ex))
        {
            ClearUserSessionIfRefreshCredentialMatches(snapshot);
            throw;
        }
    }

    /// <summary>
    /// After a rejected request, this returns null if the user signed out or a different user is
    /// signed in. It returns the current session if its token already differs from the failed one,
    /// and clears the session when no refresh token remains. Otherwise it refreshes.
    /// </summary>
    private async Task<UserSession?> RefreshAfterUnauthorizedAsync(UserSession failedSession, CancellationToken cancellationToken)
    {
        await _accountRefreshLock.WaitAsync(cancellationToken);
        try
        {
            var current = _userSession;
            if (current is null || string.IsNullOrWhiteSpace(current.Token)) return null;
            if (!current.Username.Equals(failedSession.Username, StringComparison.OrdinalIgnoreCase)) return null;
            // Another request already obtained a newer access token while this one was in flight.
            if (!current.Token.Equals(failedSession.Token, StringComparison.Ordinal)) return current;
            if (string.IsNullOrWhiteSpace(current.RefreshToken))
            {
                ClearUserSessionIfRefreshCredentialMatches(current);
                return null;
            }
            return await RefreshAccessTokenLockedAsync(current, cancellationToken);
        }
        finally
        {
            _accountRefreshLock.Release();
        }
    }

    /// <summary>
    /// A null session means no one is signed in, and null is returned without sending the request.
    /// Otherwise the fresh session goes to the overload that takes a session.
    /// </summary>
    private async Task<T?> ExecuteAuthenticatedRequestAsync<T>(Func<UserSession, CancellationToken, Task<T>> request, CancellationToken cancellationToken = default)
        where T : class
    {
        var session = await GetFreshUserSessionForBackgroundAsync(cancellationToken);
        if (session is null) return null;
        return await ExecuteAuthenticatedRequestAsync(session, request, cancellationToken);
    }
}
