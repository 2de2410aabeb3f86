/*
 * Builds and runs two modal WinForms dialogs, one for account login and one for password recovery,
 * and wires their buttons to asynchronous API calls that run while the modal loop is active. The
 * login dialog pre-fills any remembered credentials and can shift its layout down to make room for
 * a playback notice. On success it swaps the user session under the resolve-cache lock, bumps a
 * login generation counter and refreshes many dependent parts of the form. After each await, a
 * result is dropped if the dialog is closed or the captured generation no longer matches. Register
 * and recover close the login dialog before opening their own, and a successful reset reopens
 * login.
 */
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    private async Task ShowLoginPageAsync(Form? owner, bool playbackRequired)
    {
        using var dialog = new CommandKeyForm
        {
            Text = playbackRequired ? "需要登录账号后才能播放" : "登录账号",
            Width = 400,
            Height = 270,
            StartPosition = FormStartPosition.CenterParent
        };
        // Closing the dialog by any path (cancel, Escape, register, recover or success) cancels
        // this source, and its token goes to both LoginAsync calls.
        using var loginCancellation = new CancellationTokenSource();
        dialog.FormClosed += (_, _) => loginCancellation.Cancel();
        // With no remembered login, the username falls back to _lastLoginUsername, the password
        // stays empty and the remember box starts unchecked.
        var savedLogin = _dataStore.LoadRememberedLogin();
        var user = new TextBox { Left = 100, Top = 16, Width = 220, AccessibleName = "账号", Text = savedLogin?.Username ?? _lastLoginUsername, TabIndex = 0 };
        var pass = new TextBox { Left = 100, Top = 52, Width = 220, PasswordChar = '*', AccessibleName = "密码", Text = savedLogin?.Password ?? "", TabIndex = 1 };
        var remember = new CheckBox { Left = 100, Top = 88, AutoSize = true, Text = "记住密码", AccessibleName = "记住密码", Checked = savedLogin != null, TabIndex = 2 };
        // Unchecking clears the stored credentials at once, without waiting for a login. Checking
        // the box stores nothing until a login succeeds.
        remember.CheckedChanged += (_, _) =>
        {
            if (!remember.Checked && !_dataStore.ClearRememberedLogin())
            {
                ThemedMessageBox.Show(
                    dialog,
                    "清除已保存的密码失败，请重试。",
                    "记住密码",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.None);
            }
        };
        var login = new Button { Left = 16, Top = 128, Width = 80, Text = "登录", TabIndex = 3 };
        var recover = new Button { Left = 106, Top = 128, Width = 90, Text = "找回密码", TabIndex = 4 };
        var register = new Button { Left = 206, Top = 128, Width = 80, Text = "注册", TabIndex = 5 };
        var cancel = new Button { Left = 296, Top = 128, Width = 80, Text = "取消", DialogResult = DialogResult.Cancel, TabIndex = 6 };
        dialog.Controls.Add(new Label { Left = 16, Top = 20, Width = 70, Text = "账号" });
        dialog.Controls.Add(user);
        dialog.Controls.Add(new Label { Left = 16, Top = 56, Width = 70, Text = "密码" });
        dialog.Controls.Add(pass);
        dialog.Controls.Add(remember);
        dialog.Controls.Add(login);
        dialog.Controls.Add(recover);
        dialog.Controls.Add(register);
        dialog.Controls.Add(cancel);
        // Every control added so far moves down 48 px and the dialog grows by the same amount. For
        // example, the username box goes from Top 16 to 64. The notice label is added after the
        // loop so it stays at Top 12.
        if (playbackRequired)
        {
            dialog.Height += 48;
            foreach (Control control in dialog.Controls)
            {
                control.Top += 48;
            }
            dialog.Controls.Add(new Label
            {
                Left = 16,
                Top = 12,
                Width = 350,
                Height = 40,
                Text = "需要登录账号后才能播放，请先登录账号。",
                AccessibleName = "需要登录账号后才能播放，请先登录账号。"
            });
        }

        login.Click += async (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(user.Text) || string.IsNullOrWhiteSpace(pass.Text))
            {
                ThemedMessageBox.Show(dialog, "请输入账号和密码。", "登录", MessageBoxButtons.OK, MessageBoxIcon.None);
                return;
            }
            // Whitespace-only input was already rejected above. This length counts the raw
            // password, which is never trimmed, unlike the username.
            if (pass.Text.Length < 6)
            {
                ThemedMessageBox.Show(dialog, "密码至少 6 位。", "密码", MessageBoxButtons.OK, MessageBoxIcon.None);
                pass.Focus();
                return;
            }
            // The generation is captured before any request. Each later check compares against it,
            // so a response that arrives after the counter has moved on is ignored.
            var loginGeneration = Volatile.Read(ref _accountLoginGeneration);
            try
            {
                login.Enabled = false;
                // Cancel is left enabled so the user can close the dialog mid-request, which also
                // cancels the token.
                user.Enabled = pass.Enabled = remember.Enabled = recover.Enabled = register.Enabled = false;
                var username = user.Text.Trim();
                var submittedPassword = pass.Text;
                AuthResult result;
                try
                {
                    result = await _apiClient.LoginAsync(
                        username,
                        submittedPassword,
                        true,
                        loginCancellation.Token);
                }
                catch (LoginDeviceSelectionRequired required)
                {
                    // The server asked for a login device. A stale or closed dialog aborts before
                    // the picker is shown. A null choice aborts silently. Otherwise the same
                    // credentials are retried with the chosen device id, and any exception from
                    // that retry reaches the outer catch blocks.
                    if (dialog.IsDisposed || !dialog.Visible ||
                        loginGeneration != Volatile.Read(ref _accountLoginGeneration))
                    {
                        return;
                    }
                    var selectedLoginDeviceId = ChooseLoginDevice(dialog, required);
                    if (selectedLoginDeviceId == null ||
                        dialog.IsDisposed || !dialog.Visible ||
                        loginGeneration != Volatile.Read(ref _accountLoginGeneration))
                    {
                        return;
                    }
                    result = await _apiClient.LoginAsync(
                        username,
                        submittedPassword,
                        true,
                        loginCancellation.Token,
                        selectedLoginDeviceId);
                }
                // This is the final staleness check before shared state is touched. A cancellation
                // caused by closing the dialog ends up in the catch blocks and is dropped by the
                // same test there.
                if (dialog.IsDisposed || !dialog.Visible ||
                    loginGeneration != Volatile.Read(ref _accountLoginGeneration))
                {
                    return;
                }
                // The session swap, generation increment and cache clear happen together under one
                // lock. The increment also makes every other in-flight login handler that captured
                // the old generation discard its result.
                lock (_vodResolveCacheLock)
                {
                    _userSession = result.Session;
                    Interlocked.Increment(ref _accountLoginGeneration);
                    _vodResolveCache.Clear();
                }
                // Playback, browsing and cached catalogs from the previous account are reset. The
                // calls ending in Async here are started without being awaited, so the dialog
                // closes without waiting for them.
                StopNotificationSpeech();
                MediaUsage.ResetPlayback();
                ClearPersonalPlaylistBrowse();
                PersistUserSession(result.Session);
                ClockAccountChanged();
                RefreshMusicComboControls();
                RefreshVideoSourceCombo();
                SyncSourceOrderAsync();
                SyncClockAsync();
                BeginAutomaticDiagnosticSessionAsync(result.Session);
                _lastLoginUsername = username;
                _onlineTvClient.ClearCache(generationInvalidated: true);
                InvalidateLiveCatalog();
                RefreshMineList(false);
                RefreshLiveCatalogInBackgroundAsync(false);
                // The checkbox state at the moment of success decides whether to save or clear the
                // credentials. A failure here does not undo the login and is only reported
                // afterward.
                var rememberedSaved = remember.Checked
                    ? _dataStore.SaveRememberedLogin(username, submittedPassword)
                    : _dataStore.ClearRememberedLogin();
                // The dialog closes before the warning, so the warning is parented to owner or the
                // main form.
                dialog.Close();
                if (!rememberedSaved)
                {
                    ThemedMessageBox.Show(
                        owner ?? this,
                        "登录成功，但保存或清除已记住的密码失败，请重试。",
                        "记住密码",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None);
                }
                ShowTransientInformation("登录成功。");
            }
            catch (HaoZhuiApiClient.ApiException ex) when (ex.IsAccountRestriction)
            {
                // Account restrictions are shown as a warning titled separately. Every other
                // exception, including a failed device retry, goes to the generic catch below.
                if (dialog.IsDisposed || !dialog.Visible ||
                    loginGeneration != Volatile.Read(ref _accountLoginGeneration))
                {
                    return;
                }
                ThemedMessageBox.Show(dialog, ex.Message, "登录受限", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                pass.Focus();
            }
            catch (Exception ex)
            {
                if (dialog.IsDisposed || !dialog.Visible ||
                    loginGeneration != Volatile.Read(ref _accountLoginGeneration))
                {
                    return;
                }
                ThemedMessageBox.Show(dialog, ex.Message, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.None);
                pass.Focus();
            }
            finally
            {
                // This runs on every path, including the early returns. The login button is
                // checked on its own, and the other inputs are re-enabled only while the dialog is
                // undisposed.
                if (!login.IsDisposed)
                {
                    login.Enabled = true;
                }
                if (!dialog.IsDisposed)
                {
                    user.Enabled = pass.Enabled = remember.Enabled = recover.Enabled = register.Enabled = true;
                }
            }
        };
        // The login dialog closes first, so its modal loop ends before registration opens on the
        // same owner.
        register.Click += async (_, _) =>
        {
            dialog.Close();
            await ShowRegisterDialogAsync(owner ?? this);
        };
        recover.Click += async (_, _) =>
        {
            // The username is read before closing and passed as a candidate phone. The recovery
            // dialog uses it only if it passes IsValidPhone.
            var phone = user.Text.Trim();
            dialog.Close();
            await ShowPasswordRecoveryDialogAsync(owner ?? this, phone);
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.AcceptButton = login;
        dialog.CancelButton = cancel;
        // Escape is routed through the shared handler in addition to CancelButton.
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        ApplyTheme(dialog);
        // Focus moves to the username box on show. The notice is announced as well as displayed
        // when playback triggered the login.
        dialog.Shown += (_, _) =>
        {
            user.Focus();
            if (playbackRequired)
            {
                Announce("需要登录账号后才能播放，请先登录账号。");
            }
        };
        // ShowDialog blocks until the dialog closes. Every click handler above runs inside its
        // modal loop.
        dialog.ShowDialog(owner ?? this);
        await Task.CompletedTask;
    }

    private async Task ShowPasswordRecoveryDialogAsync(Form owner, string candidatePhone)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "找回密码",
            Width = 460,
            Height = 330,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // The first value that passes IsValidPhone is used: the candidate, then the last login
        // username, then the session username, else empty. For example, an invalid candidate with
        // a valid last login username pre-fills the latter.
        var currentPhone = IsValidPhone(candidatePhone)
            ? candidatePhone
            : IsValidPhone(_lastLoginUsername)
                ? _lastLoginUsername
                : IsValidPhone(_userSession?.Username ?? "") ? _userSession!.Username : "";
        var phone = new TextBox { Left = 120, Top = 16, Width = 290, Text = currentPhone, AccessibleName = "手机号", MaxLength = 11 };
        var code = new TextBox { Left = 120, Top = 52, Width = 290, AccessibleName = "验证码，6位数字", MaxLength = 6 };
        var sendCode = new Button { Left = 120, Top = 88, Width = 120, Height = 32, Text = "发送验证码" };
        var password = new TextBox { Left = 120, Top = 132, Width = 290, PasswordChar = '*', AccessibleName = "新密码，6到128位", MaxLength = 128 };
        var confirm = new TextBox { Left = 120, Top = 168, Width = 290, PasswordChar = '*', AccessibleName = "确认新密码", MaxLength = 128 };
        var reset = new Button { Left = 220, Top = 216, Width = 90, Height = 32, Text = "确定" };
        var cancel = new Button { Left = 320, Top = 216, Width = 90, Height = 32, Text = "取消", DialogResult = DialogResult.Cancel };
        dialog.Controls.Add(new Label { Left = 16, Top = 20, Width = 90, Text = "手机号" });
        dialog.Controls.Add(phone);
        dialog.Controls.Add(new Label { Left = 16, Top = 56, Width = 90, Text = "验证码" });
        dialog.Controls.Add(code);
        dialog.Controls.Add(sendCode);
        dialog.Controls.Add(new Label { Left = 16, Top = 136, Width = 90, Text = "新密码" });
        dialog.Controls.Add(password);
        dialog.Controls.Add(new Label { Left = 16, Top = 172, Width = 90, Text = "确认新密码" });
        dialog.Controls.Add(confirm);
        dialog.Controls.Add(reset);
        dialog.Controls.Add(cancel);

        // The phone is validated before sending. The button stays disabled during the request and
        // then hands control to a 60-second countdown that restores the label "发送验证码".
        sendCode.Click += async (_, _) =>
        {
            var phoneText = phone.Text.Trim();
            if (!IsValidPhone(phoneText))
            {
                ThemedMessageBox.Show(dialog, "请先输入正确的手机号。", "手机号", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                phone.Focus();
                return;
            }
            try
            {
                sendCode.Enabled = false;
                sendCode.Text = "发送中";
                Announce("正在发送找回密码验证码。");
                await _apiClient.SendPasswordResetCodeAsync(phoneText);
                Announce("验证码已发送。");
                StartVerificationCodeCountdown(sendCode, 60, "发送验证码");
            }
            catch (Exception ex)
            {
                // If the dialog or button is already gone, the error is dropped. Otherwise the
                // button is restored so the user can retry.
                if (dialog.IsDisposed || sendCode.IsDisposed) return;
                sendCode.Enabled = true;
                sendCode.Text = "发送验证码";
                ThemedMessageBox.Show(dialog, ex.Message, "发送验证码失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                sendCode.Focus();
            }
        };
        // Checks run in order: phone, code, length, confirmation. The first failing field gets
        // focus and nothing is sent.
        reset.Click += async (_, _) =>
        {
            var phoneText = phone.Text.Trim();
            var verificationCode = code.Text.Trim();
            var newPassword = password.Text;
            if (!IsValidPhone(phoneText))
            {
                ThemedMessageBox.Show(dialog, "手机号格式不正确。", "手机号", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                phone.Focus();
                return;
            }
            // The code must be exactly six digits. For example, "12345" or "12a456" is rejected.
            if (!Regex.IsMatch(verificationCode, @"^\d{6}$"))
            {
                ThemedMessageBox.Show(dialog, "请输入 6 位验证码。", "验证码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                code.Focus();
                return;
            }
            // MaxLength already caps typing at 128, so this mainly enforces the minimum of 6 while
            // repeating the cap.
            if (newPassword.Length < 6 || newPassword.Length > 128)
            {
                ThemedMessageBox.Show(dialog, "新密码长度必须是 6 到 128 位。", "新密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                password.Focus();
                return;
            }
            if (newPassword != confirm.Text)
            {
                ThemedMessageBox.Show(dialog, "两次输入的新密码不一致。", "确认新密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                confirm.Focus();
                return;
            }
            try
            {
                reset.Enabled = false;
                reset.Text = "处理中";
                Announce("正在找回密码。");
                await _apiClient.ResetPasswordAsync(phoneText, verificationCode, newPassword);
                // After a successful reset, any stored password is outdated, so it is cleared.
                // This happens even if the dialog has since closed.
                var rememberedCleared = _dataStore.ClearRememberedLogin();
                if (dialog.IsDisposed || !dialog.Visible) return;
                if (!rememberedCleared)
                {
                    ThemedMessageBox.Show(
                        dialog,
                        "密码已重置，但清除本机旧密码失败，请重新登录后更新记住的密码。",
                        "记住密码",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None);
                }
                // With the remembered login cleared, the reopened login dialog pre-fills this
                // phone through _lastLoginUsername.
                _lastLoginUsername = phoneText;
                dialog.Close();
                ThemedMessageBox.Show(owner, "密码已经找回，请妥善保管你的密码。本次不自动登录，请使用新密码登录。", "找回密码", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog closes and the information message is shown on owner before login
                // reopens. No automatic sign-in happens.
                await ShowLoginDialogAsync(owner);
            }
            catch (Exception ex)
            {
                if (dialog.IsDisposed || !dialog.Visible) return;
                ThemedMessageBox.Show(dialog, ex.Message, "找回密码失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                reset.Focus();
            }
            finally
            {
                // The button is restored whether the reset failed or the dialog stayed open. If
                // the dialog was disposed, the restore is skipped.
                if (!reset.IsDisposed)
                {
                    reset.Enabled = true;
                    reset.Text = "确定";
                }
            }
        };
        dialog.AcceptButton = reset;
        dialog.CancelButton = cancel;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => phone.Focus();
        // This is modal on the given owner, and the handlers above run inside its loop.
        dialog.ShowDialog(owner);
        await Task.CompletedTask;
    }
}
