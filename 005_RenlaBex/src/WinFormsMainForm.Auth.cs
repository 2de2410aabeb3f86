/*
 * Runs account-bound actions from the main form: checking for, downloading and installing a beta
 * build, showing VBus login and profile dialogs, and guarding clock preference updates with a
 * login generation. The beta flow runs in a fixed order: get a session, query the update, confirm,
 * download to a temp file with a progress form, confirm again, get a permit, validate the file and
 * start the installer. It re-checks the account context after each await, so a switched account
 * ends the flow with no message. The download file is deleted unless the installer launch returns.
 * The VBus dialogs share _vbusAccountSession, _vbusAccountGeneration and the credential store with
 * the rest of the form.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm {
    private async void UpdateBetaClient(object? sender, EventArgs e) {
        // The _busy flag stops a second click from starting a parallel update; the check runs
        // before any control is disabled, so an early return changes nothing.
        if (_busy || !IsAccountContextCurrent()) return;
        _busy = true;
        button.Enabled = false;
        // Both are read in the outer finally: a non-null file with complete still false means the
        // download is removed.
        string? file = null;
        var complete = false;
        try {
            var apiClient = _state._apiClient;
            // This throws OperationCanceledException when the account changes or no session is
            // available, and that catch block ends the flow silently.
            var session = await GetPersonalSessionForAccountActionAsync();
            var update = await apiClient.GetBetaUpdateAsync(session.Token, _lifetime.Token);
            // The beta build id is sent only when the running build is itself on the beta channel;
            // otherwise IsNewer gets an empty channel.
            string channel = AppInfo.ReleaseChannel == "beta" ? AppInfo.BetaBuildId : "";
            // A VersionCode that does not parse counts as build 0 for the comparison.
            int currentBuild = int.TryParse(AppInfo.VersionCode, out int value) ? value : 0;
            if (!IsAccountContextCurrent()) return;
            if (update is null || !update.IsNewer(currentBuild, channel)) {
                MessageBox.Show(about, "当前没有更新的Beta版。", "新版尝鲜");
                return;
            }
            if (MessageBox.Show(about, $"{update.Changelog}\n\n将覆盖安装当前好追，保留应用数据。", $"新版尝鲜 {update.VersionName} Beta", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            // This is linked to _lifetime, so app shutdown, the cancel button and closing the
            // progress form all cancel the download; it is kept in a field so the outer finally
            // can dispose it.
            _download = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            using var progress = new Form {
                Text = "下载Beta版",
                ClientSize = new Size(440, 142),
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };
            var label = new Label { Left = 16, Top = 16, Width = 406, Height = 26, Text = "正在准备下载Beta版" };
            var bar = new ProgressBar { Left = 16, Top = 48, Width = 406, Height = 25, Maximum = 100, AccessibleName = "Beta下载进度" };
            var cancel = new Button { Left = 330, Top = 94, Width = 92, Text = "取消", AccessibleName = "取消下载" };
            progress.Controls.AddRange([label, bar, cancel]);
            _state.ApplyTheme(progress);
            cancel.Click += (_, _) => _download.Cancel();
            // The inner finally also closes this form after a successful download, which cancels
            // the token; nothing reads it after that point.
            progress.FormClosing += (_, _) => _download.Cancel();
            // The progress form is modeless, so its owner is disabled by hand; the inner finally
            // enables it again even when the download throws.
            about.Enabled = false;
            progress.Show(about);
            string directory = Path.Combine(Path.GetTempPath(), "HaoZhuiUpdate");
            Directory.CreateDirectory(directory);
            // A new GUID in "N" format gives each download its own name, so leftover files never
            // collide with a new one.
            file = Path.Combine(directory, $"haozhui_beta_{Guid.NewGuid():N}.exe");
            try {
                // A fresh session is fetched here because time may pass while the changelog dialog
                // is open.
                var downloadSession = await GetPersonalSessionForAccountActionAsync();
                var path = file;
                // Progress<int> runs its callbacks through the UI context it was created on; a
                // report can arrive after the form is closed, hence the IsDisposed guard.
                await apiClient.DownloadBetaAsync(update, downloadSession.Token, path, new Progress<int>(percent => {
                    if (!progress.IsDisposed) {
                        bar.Value = percent;
                        label.Text = $"正在下载Beta版：{percent}%";
                    }
                }), _download.Token);
                // This catches a download that returns normally even though cancellation was
                // requested.
                _download.Token.ThrowIfCancellationRequested();
                // An account switch is turned into cancellation, so the outer catch stays silent
                // and the finally deletes the file.
                if (!IsAccountContextCurrent()) throw new OperationCanceledException();
            } finally {
                if (!progress.IsDisposed) progress.Close();
                if (!about.IsDisposed) about.Enabled = true;
            }
            if (!IsAccountContextCurrent()) return;
            if (MessageBox.Show(about, "Beta下载完成，是否覆盖安装？", "新版尝鲜", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            var permitSession = await GetPersonalSessionForAccountActionAsync();
            // A refused permit throws into the general catch, which shows a warning and refreshes
            // beta access; the file is then deleted.
            await apiClient.GetBetaPermitAsync(permitSession.Token, _lifetime.Token);
            if (!IsAccountContextCurrent()) return;
            // The file is checked against the update's package size and SHA-256; a mismatch
            // throws, so a bad file is never started.
            ValidateDownloadedInstaller(new UpdateInfo(update.VersionName, update.VersionCode, false, "", "", [], "", update.PackageSize, update.PackageSha256, "", "", ""), file);
            // The context check is passed as a predicate so the install step can test the account
            // again itself; complete is set only if this returns.
            await _state.StartInstallerAndExitAsync(file, null, IsAccountContextCurrent);
            complete = true;
        } catch (OperationCanceledException) {
        } catch (Exception) {
            // The warning appears only if the same account is still active; the refresh of beta
            // access runs either way.
            if (IsAccountContextCurrent()) MessageBox.Show(about, "Beta更新未完成，请确认授权和网络后重试。", "新版尝鲜", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            await RefreshBetaAccessAsync();
        } finally {
            _download?.Dispose();
            _download = null;
            _busy = false;
            if (!about.IsDisposed) {
                about.Enabled = true;
                button.Enabled = true;
            }
            // Errors from the delete are swallowed so cleanup cannot replace the original outcome.
            if (!complete && file is not null) {
                try { File.Delete(file); } catch { }
            }
        }
    }

    /// <summary>
    /// The context is checked both before and after the await, because the account can change while
    /// the session is being fetched.
    /// </summary>
    private async Task<UserSession> GetPersonalSessionForAccountActionAsync() {
        if (!IsAccountContextCurrent()) throw new OperationCanceledException();
        var session = await _state.GetFreshUserSessionForBackgroundAsync(_lifetime.Token);
        if (!IsAccountContextCurrent() || session is null) throw new OperationCanceledException();
        return session;
    }

    private static void BringAnnouncementDialogToFront(AccessibleAnnouncementDialog dialog) {
        dialog.BringToFront();
        dialog.Activate();
        SetForegroundWindow(dialog.Handle);
        dialog.FocusAnnouncementContentForScreenReader();
    }

    /// <summary>
    /// A clock runtime is live only while the app is not closing, the form is not disposed, the
    /// owner is still ClockAccount, the generation matches the latest login, and the runtime is the
    /// same instance as _clockTimer. Volatile.Read makes sure the newest generation value is read.
    /// </summary>
    private bool IsClockRuntimeCurrent(string owner, int generation, ClockTimerRuntime runtime)
        => !_appClosing
           && !IsDisposed
           && owner == ClockAccount
           && generation == Volatile.Read(ref _accountLoginGeneration)
           && ReferenceEquals(runtime, _clockTimer);

    private void ApplyClockPreference(string owner, int generation, ClockTimerRuntime runtime, JsonObject desired) {
        // A stale runtime throws instead of returning quietly, so callers stop their own work too.
        if (!IsClockRuntimeCurrent(owner, generation, runtime)) throw new OperationCanceledException();
        runtime.Store.Change(state => state.Clock = desired);
    }

    /// <summary>
    /// This debounces syncing: each caller passes the queue value it saw. For example, calls with 3
    /// and then 4 both wait 800 ms; the queue is now 4, so only the second call syncs.
    /// </summary>
    private async Task SyncClockAfterDelayAsync(int generation) {
        await Task.Delay(800);
        if (generation != _clockSyncQueue || _appClosing) return;
        await SyncClockAsync();
    }

    /// <summary>
    /// The dialog is modal. Its login token is linked to _lifetime and cancelled on FormClosed, so
    /// a login still running is abandoned when the dialog closes.
    /// </summary>
    private void ShowVBusLoginDialog() {
        _lifetime.Token.ThrowIfCancellationRequested();
        using var dialog = new CommandKeyForm {
            Text = "声音巴士账号",
            ClientSize = new Size(360, 204),
            StartPosition = (IsHandleCreated && IsVisible && WindowState != FormWindowState.Minimized)
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            AccessibleRole = AccessibleRole.Dialog
        };
        using var loginCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var loginToken = loginCts.Token;
        dialog.FormClosed += (_, _) => loginCts.Cancel();
        var userLabel = new Label { Text = "声音巴士账号", Left = 16, Top = 18, Width = 96 };
        var username = new TextBox { Left = 126, Top = 14, Width = 214, AccessibleName = "声音巴士账号" };
        var passwordLabel = new Label { Text = "声音巴士密码", Left = 16, Top = 54, Width = 96 };
        var password = new TextBox {
            Left = 126, Top = 50, Width = 214, UseSystemPasswordChar = true,
            AccessibleName = "声音巴士密码"
        };
        var login = new Button { Text = "登录", Left = 126, Top = 104, Width = 92 };
        var register = new Button {
            Text = "注册", Left = 228, Top = 104, Width = 112,
            AccessibleName = "注册声音巴士账号"
        };
        register.Click += (_, _) => OpenVBusRegistration(dialog);
        var cancel = new Button {
            Text = "取消", Left = 138, Top = 148, Width = 92,
            DialogResult = DialogResult.Cancel
        };
        cancel.Click += (_, _) => dialog.Close();
        async void Submit(object? submitSender, EventArgs submitArgs) {
            // The session and generation are captured before the await, so a login that finishes
            // after another account change is ignored.
            var expectedAccount = _vbusAccountSession;
            var accountGeneration = _vbusAccountGeneration;
            bool CanMutateDialog() => !loginToken.IsCancellationRequested && !dialog.IsDisposed && !dialog.Disposing
                && IsVBusAccountContextCurrent(expectedAccount, accountGeneration);
            // The Enabled test blocks the Enter key (AcceptButton) from starting a second login
            // while one is running.
            if (!login.Enabled || !CanMutateDialog()) return;
            string loginName = username.Text.Trim();
            // Only the username is trimmed; the password is sent exactly as typed.
            if (loginName.Length == 0 || password.Text.Length == 0) {
                ThemedMessageBox.Show(dialog, "请输入声音巴士账号和密码。", "声音巴士登录",
                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                (loginName.Length == 0 ? username : password).Focus();
                return;
            }
            login.Enabled = false;
            register.Enabled = false;
            // Cancel stays usable during the login; closing the dialog cancels loginToken through
            // FormClosed.
            cancel.Enabled = true;
            username.Enabled = false;
            password.Enabled = false;
            Announce("正在登录声音巴士账号。");
            try {
                var session = await _vbusClient.LoginAsync(loginName, password.Text, loginToken);
                if (!CanMutateDialog()) return;
                // The credentials are saved and older account operations invalidated before the
                // new session is set in memory.
                _vbusCredentialStore.Save(session);
                InvalidateVBusAccountOperations();
                _vbusAccountSession = session;
                _vbusMyProfile = null;
                password.Clear();
                RefreshMusicDiscoveryButtons();
                // Closing raises FormClosed, which cancels the token, so the finally sees
                // CanMutateDialog as false and leaves the disposed controls alone.
                dialog.Close();
                Announce("声音巴士登录成功。");
            } catch (Exception ex) {
                // If the dialog has closed or the account has changed, the error is dropped
                // without a message.
                if (!CanMutateDialog()) return;
                ThemedMessageBox.Show(dialog, ex.Message, "声音巴士登录失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                password.SelectAll();
                password.Focus();
            } finally {
                if (CanMutateDialog()) {
                    login.Enabled = true;
                    register.Enabled = true;
                    cancel.Enabled = true;
                    username.Enabled = true;
                    password.Enabled = true;
                }
            }
        }
        login.Click += Submit;
        dialog.CancelButton = cancel;
        dialog.AcceptButton = login;
        dialog.RegisterCommandKeys(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) => username.Focus();
        dialog.Controls.AddRange([userLabel, username, passwordLabel, password, login, register, cancel]);
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
    }

    private void ShowVBusPersonalDialog(VBusMyProfile? profile, string? error) {
        var detailLines = new List<string>();
        if (profile is not null) {
            // A known role maps to a label and any other role shows the UserId; if the user is
            // muted and MutedUntil is null, placeholder text is shown in its place.
            var additions = new StringBuilder(profile.Role == "tester" ? "内测用户" : profile.Role == "uploader" ? "上传者" : profile.UserId);
            if (profile.IsMuted)
                additions.Append("，禁言至 ").Append(profile.MutedUntil ?? "未知时间");
            additions.Append("，积分 ").Append(profile.Points);
            detailLines.Add(additions.ToString());
            detailLines.Add($"查询算法 {_vbusClient.AlgorithmDisplayName}");
            if (!string.IsNullOrWhiteSpace(profile.SourceLabel))
                detailLines.Add(profile.SourceLabel);
            if (profile.HasManagementPermission)
                detailLines.Add("播放前音频调试 开启");
        }
        if (!string.IsNullOrWhiteSpace(error))
            detailLines.Add(error);
        var details = string.Join(Environment.NewLine, detailLines);
        using var dialog = new CommandKeyForm {
            Text = profile?.Username ?? _vbusAccountSession?.Username ?? "声音巴士个人",
            ClientSize = new Size(470, 340),
            StartPosition = (IsHandleCreated && IsVisible && WindowState != FormWindowState.Minimized)
                ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            AccessibleRole = AccessibleRole.Dialog,
            AccessibleDescription = details
        };
        var profileText = new TextBox {
            Text = details, ReadOnly = true, TabStop = false, Left = 18, Top = 18,
            Width = 432, Height = 156, Multiline = true, BackColor = dialog.BackColor, AccessibleName = "声音巴士账户信息"
        };
        var hasManagementPermission = profile?.HasManagementPermission == true;
        // The four section buttons work only with a session, a loaded profile, client support for
        // favorites and management permission; otherwise they are shown disabled.
        var canOpenPersonalContent = _vbusAccountSession is not null
            && profile is not null && _vbusClient.SupportsPersonalFavorites && hasManagementPermission;
        async Task OpenSection(string sectionType) {
            if (dialog.IsDisposed || !canOpenPersonalContent) return;
            // The dialog is closed before the collection opens, so its modal loop has ended by the
            // time the section is shown.
            dialog.Close();
            await OpenVBusCollectionAsync(sectionType);
        }
        async void ProgramsItem_Click(object? s, EventArgs e) => await OpenSection("programs");
        async void AlbumsItem_Click(object? s, EventArgs e) => await OpenSection("albums");
        async void LikedItem_Click(object? s, EventArgs e) => await OpenSection("liked");
        async void CollectedItem_Click(object? s, EventArgs e) => await OpenSection("collected");
        void PermissionItem_Click(object? s, EventArgs e) {
            dialog.Close();
            // BeginInvoke delays the management dialog until this modal dialog has fully closed.
            BeginInvoke(ShowVBusManagementPreference);
        }
        void Logout_Click(object? s, EventArgs e) {
            if (ThemedMessageBox.Show(dialog, "确定退出声音巴士账号吗？这不会影响好追账号。", "退出声音巴士账号",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;
            try {
                // The stored credentials are cleared first; if that throws, the in-memory session
                // stays and only a warning is shown.
                _vbusCredentialStore.Clear();
                InvalidateVBusAccountOperations();
                _vbusAccountSession = null;
                _vbusMyProfile = null;
                RefreshMusicDiscoveryButtons();
                dialog.Close();
                Announce("已退出声音巴士账号。");
            } catch (Exception ex) {
                ThemedMessageBox.Show(dialog, "无法清除声音巴士登录信息：" + ex.Message, "退出失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }
        var programsItem = new Button {
            Text = "我上传的节目", Left = 18, Top = 186, Width = 432,
            Enabled = canOpenPersonalContent
        };
        programsItem.Click += ProgramsItem_Click;
        var albumsItem = new Button {
            Text = "我上传的专辑", Left = 18, Top = 226, Width = 432,
            Enabled = canOpenPersonalContent
        };
        albumsItem.Click += AlbumsItem_Click;
        var likedItem = new Button {
            Text = "我喜欢的", Left = 18, Top = 266, Width = 432,
            Enabled = canOpenPersonalContent
        };
        likedItem.Click += LikedItem_Click;
        var collectedItem = new Button {
            Text = "我收藏的", Left = 18, Top = 306, Width = 432,
            Enabled = canOpenPersonalContent
        };
        collectedItem.Click += CollectedItem_Click;
        var logout = new Button {
            Text = "退出声音巴士账号", Left = 18, Top = 292, Width = 200
        };
        logout.Click += Logout_Click;
        // There are three layouts: with no session, a login button only; with a session and a
        // profile, the section buttons; with a session but no profile, just the text and logout.
        if (_vbusAccountSession is null) {
            profileText.AccessibleDescription = "未登录。";
            var login = new Button {
                Text = "登录我的声音巴士账户", Left = 18, Top = 334, Width = 432
            };
            // The login dialog is shown from inside this click handler, after this dialog has been
            // told to close.
            login.Click += (_, _) => { dialog.Close(); ShowVBusLoginDialog(); };
            dialog.Controls.AddRange([profileText, login]);
        } else if (profile is not null) {
            bool managementPermission = _vbusClient.SupportsManagementPermission;
            if (managementPermission) {
                var permissionItem = new Button {
                    Text = hasManagementPermission ? "管理播放前音频调试" : "请求管理播放前音频调试",
                    Left = 18, Top = 346, Width = 432
                };
                permissionItem.Click += PermissionItem_Click;
                // The extra permission row at Top 346 pushes logout to 386 and the client height
                // to 426; without it, logout sits at 346 and the height is 386.
                logout.Top = 386;
                dialog.ClientSize = new Size(470, 426);
                dialog.Controls.AddRange([programsItem, albumsItem, likedItem, collectedItem, permissionItem, profileText, logout]);
            } else {
                logout.Top = 346;
                dialog.ClientSize = new Size(470, 386);
                dialog.Controls.AddRange([programsItem, albumsItem, likedItem, collectedItem, profileText, logout]);
            }
        } else {
            profileText.AccessibleDescription = details;
            dialog.Controls.AddRange([profileText, logout]);
        }
        // The close button goes on the same row as logout, wherever the chosen layout put that
        // row.
        var close = new Button { Text = "关闭", Left = 340, Top = logout.Top, Width = 112, DialogResult = DialogResult.Cancel };
        close.Click += (_, _) => dialog.Close();
        dialog.CancelButton = close;
        dialog.RegisterCommandKeys(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (s, e) => profileText.Focus();
        dialog.Controls.Add(close);
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
    }
}
