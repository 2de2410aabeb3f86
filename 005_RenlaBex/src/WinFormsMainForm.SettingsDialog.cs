/*
 * Implements the main form's account registration dialog, its settings dialog and its
 * download-folder dialogs, and backs up or restores play history through the API client. The
 * settings dialog records the account login generation and username when it opens. Its handlers
 * check those values again, before and after each await, directly or through the save scope and
 * the snapshot helper. Saves go through SaveAndApplySettingsAsync, and a failed save puts the
 * control back to the stored value while a resetting flag blocks the change event this raises. The
 * download-folder dialog returns a normalized path to an existing folder, or null, and the
 * settings "browse" handler commits that path. Registration checks each field locally, calls the
 * API, then closes and opens the login dialog.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Shows a modal registration form. ShowDialog blocks until the form closes, so the returned
    /// task finishes only then; the click handlers run as async lambdas inside the dialog's message
    /// loop.
    /// </summary>
    private async Task ShowRegisterDialogAsync(Form owner)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "注册账号",
            Width = 420,
            Height = 460,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var nickname = new TextBox { Left = 110, Top = 16, Width = 240, AccessibleName = "昵称" };
        var password = new TextBox { Left = 110, Top = 52, Width = 240, PasswordChar = '*', AccessibleName = "密码" };
        var confirm = new TextBox { Left = 110, Top = 88, Width = 240, PasswordChar = '*', AccessibleName = "确认密码" };
        var phone = new TextBox { Left = 110, Top = 124, Width = 240, AccessibleName = "手机号" };
        var code = new TextBox { Left = 110, Top = 160, Width = 240, AccessibleName = "验证码" };
        var sendCode = new Button { Left = 110, Top = 200, Width = 110, Height = 32, Text = "获取验证码" };
        var register = new Button { Left = 110, Top = 240, Width = 110, Height = 32, Text = "注册" };
        var cancel = new Button { Left = 230, Top = 240, Width = 90, Height = 32, Text = "取消" };

        dialog.Controls.Add(new Label { Left = 16, Top = 20, Width = 80, Text = "昵称" });
        dialog.Controls.Add(nickname);
        dialog.Controls.Add(new Label { Left = 16, Top = 56, Width = 80, Text = "密码" });
        dialog.Controls.Add(password);
        dialog.Controls.Add(new Label { Left = 16, Top = 92, Width = 80, Text = "确认密码" });
        dialog.Controls.Add(confirm);
        dialog.Controls.Add(new Label { Left = 16, Top = 128, Width = 80, Text = "手机号" });
        dialog.Controls.Add(phone);
        dialog.Controls.Add(new Label { Left = 16, Top = 164, Width = 80, Text = "验证码" });
        dialog.Controls.Add(code);
        dialog.Controls.Add(sendCode);
        dialog.Controls.Add(register);
        dialog.Controls.Add(cancel);
        // Moves every control at or below the password row down 40 pixels to free a row for
        // gender. For example the password box goes from Top 52 to 92 and the cancel button from
        // 240 to 280. It runs before the gender label and choice are added, so those two stay at
        // Top 52.
        foreach (Control control in dialog.Controls)
        {
            if (control.Top >= 52)
            {
                control.Top += 40;
            }
        }

        // Index 0 of this choice counts as "not selected" in the register handler, so the user
        // must pick a later entry.
        var gender = AccountProfile.Choice("");
        gender.SetBounds(110, 52, 240, 30);
        gender.TabIndex = 1;
        // Tab order puts gender (1) right after nickname (0), matching its position on screen
        // rather than the order in which controls were added.
        nickname.TabIndex = 0;
        password.TabIndex = 2;
        confirm.TabIndex = 3;
        phone.TabIndex = 4;
        code.TabIndex = 5;
        sendCode.TabIndex = 6;
        register.TabIndex = 7;
        cancel.TabIndex = 8;
        dialog.Controls.Add(new Label { Left = 16, Top = 56, Width = 90, Text = "性别（必选）" });
        dialog.Controls.Add(gender);

        // The phone number is checked before any request is sent. The button is disabled during
        // the send so the request cannot be repeated, and on success the button is handed to the
        // countdown helper with 60 and its original caption.
        sendCode.Click += async (_, _) =>
        {
            if (!IsValidPhone(phone.Text.Trim()))
            {
                ThemedMessageBox.Show(dialog, "请先输入正确的手机号。", "手机号");
                phone.Focus();
                return;
            }

            try
            {
                sendCode.Enabled = false;
                sendCode.Text = "发送中";
                Announce("正在发送验证码。");
                await _apiClient.SendRegisterCodeAsync(phone.Text.Trim());
                Announce("验证码已发送。");
                StartVerificationCodeCountdown(sendCode, 60, "获取验证码");
            }
            catch (Exception error)
            {
                // The dialog can close while the request is pending, and touching disposed
                // controls would throw, so the failure is dropped.
                if (dialog.IsDisposed || sendCode.IsDisposed) return;
                sendCode.Enabled = true;
                sendCode.Text = "获取验证码";
                ThemedMessageBox.Show(dialog, error.Message, "发送验证码失败");
                phone.Focus();
            }
        };

        // Checks run in a fixed order: gender, nickname of at least 2 characters after trimming,
        // password of at least 6 characters (not trimmed), an exact confirmation match, phone
        // format, then a 6-digit code. The first failure shows a message, focuses its field and
        // stops.
        register.Click += async (_, _) =>
        {
            if (gender.SelectedIndex <= 0)
            {
                ThemedMessageBox.Show(dialog, "请选择性别：男性、女性或保密。", "注册账号");
                gender.Focus();
                return;
            }

            var name = nickname.Text.Trim();
            var mobile = phone.Text.Trim();
            var pass = password.Text;
            if (name.Length < 2)
            {
                ThemedMessageBox.Show(dialog, "昵称不少于 2 个字符。", "昵称");
                nickname.Focus();
                return;
            }

            if (pass.Length < 6)
            {
                ThemedMessageBox.Show(dialog, "密码至少 6 位。", "密码");
                password.Focus();
                return;
            }

            if (pass != confirm.Text)
            {
                ThemedMessageBox.Show(dialog, "两次输入的密码不一致。", "确认密码");
                confirm.Focus();
                return;
            }

            if (!IsValidPhone(mobile))
            {
                ThemedMessageBox.Show(dialog, "手机号格式不正确。", "手机号");
                phone.Focus();
                return;
            }

            // The whole trimmed text must be exactly six digits. "012345" passes, while "12345"
            // and "1234567" fail.
            if (!Regex.IsMatch(code.Text.Trim(), @"^\d{6}$"))
            {
                ThemedMessageBox.Show(dialog, "请输入 6 位验证码。", "验证码");
                code.Focus();
                return;
            }

            try
            {
                register.Enabled = false;
                Announce("正在注册。");
                // Gender goes to the API as AccountProfile.Gender's value for the selected index,
                // not as the index itself.
                var message = await _apiClient.RegisterAsync(name, pass, mobile, code.Text.Trim(), AccountProfile.Gender(gender.SelectedIndex));
                // The phone number is kept as the last login username, since the success message
                // tells the user to log in with the phone number.
                _lastLoginUsername = mobile;
                // The dialog is closed before the message and the login dialog, so both are
                // parented to the owner rather than to the closing registration form.
                dialog.Close();
                ThemedMessageBox.Show(owner, message + "\n请使用手机号和密码登录。", "注册成功");
                await ShowLoginDialogAsync(owner);
            }
            catch (Exception error)
            {
                // After a successful close, a later failure, such as one from the login dialog,
                // must not be shown on this dialog. The Visible check covers a form that is closed
                // but not yet disposed.
                if (dialog.IsDisposed || !dialog.Visible) return;
                ThemedMessageBox.Show(dialog, error.Message, "注册失败");
            }
            finally
            {
                register.Enabled = true;
            }
        };

        cancel.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => nickname.Focus();
        // Blocks until the dialog closes. The awaited completed task only gives the async method
        // an await.
        dialog.ShowDialog(owner);
        await Task.CompletedTask;
    }
    /// <summary>
    /// Requires a fresh session first. The history delete generation is captured before the local
    /// list is built, so the merge can tell whether history was deleted while the request was in
    /// flight. The local entries are sent, and the server's list is merged back. A null result ends
    /// the method with no message, and the count shown is the number of local entries sent.
    /// </summary>
    private async Task BackupPlayHistoryToCloudAsync(Form owner)
    {
        if (await RequireFreshUserSessionAsync(owner) is null)
        {
            return;
        }

        try
        {
            var requestGeneration = _dataStore.HistoryDeleteGeneration;
            var local = _dataStore.BuildCloudPlayHistory();
            var remote = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.SyncPlayHistoryAsync(current, local, cancellation));
            if (remote is null)
            {
                return;
            }

            _dataStore.MergeCloudPlayHistory(remote, requestGeneration);
            ThemedMessageBox.Show(owner, "云备份完成，已备份 " + local.Count + " 条记录。", "云备份");
        }
        catch (Exception error)
        {
            ThemedMessageBox.Show(owner, error.Message, "备份失败");
        }
    }

    /// <summary>
    /// Works like the backup but only downloads. The delete generation is captured before the
    /// request for the same merge check, and the count shown is the number of entries received.
    /// </summary>
    private async Task RestorePlayHistoryFromCloudAsync(Form owner)
    {
        if (await RequireFreshUserSessionAsync(owner) is null)
        {
            return;
        }

        try
        {
            var requestGeneration = _dataStore.HistoryDeleteGeneration;
            var remote = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.GetCloudPlayHistoryAsync(current, cancellation));
            if (remote is null)
            {
                return;
            }

            _dataStore.MergeCloudPlayHistory(remote, requestGeneration);
            ThemedMessageBox.Show(owner, "云恢复完成，已恢复 " + remote.Count + " 条记录。", "云恢复");
        }
        catch (Exception error)
        {
            ThemedMessageBox.Show(owner, error.Message, "恢复失败");
        }
    }

    private static IReadOnlyList<PlayHistoryItem> MergePlayHistory(
        IReadOnlyList<PlayHistoryItem> local,
        IReadOnlyList<PlayHistoryItem> cloud)
    {
        // The helper takes the cloud list first, so the arguments are swapped relative to this
        // method's (local, cloud) order.
        return PlayHistoryHelper.MergeHistory(cloud, local);
    }

    /// <summary>
    /// Public entry point for tests to reach the private merge. It keeps the (local, cloud)
    /// argument order.
    /// </summary>
    public static IReadOnlyList<PlayHistoryItem> MergePlayHistoryForTest(
        IReadOnlyList<PlayHistoryItem> local,
        IReadOnlyList<PlayHistoryItem> cloud)
    {
        return MergePlayHistory(local, cloud);
    }

    private static PlayHistoryItem BetterPlayHistoryItem(PlayHistoryItem old, PlayHistoryItem incoming)
    {
        return PlayHistoryHelper.BetterItem(old, incoming);
    }

    /// <summary>
    /// Returns at once when the app is closing or the form is being disposed, so no dialog is built
    /// on a dead owner.
    /// </summary>
    private void ShowSettingsDialog()
    {
        if (_appClosing || IsDisposed || Disposing)
        {
            return;
        }

        using var dialog = new CommandKeyForm
        {
            Text = "设置",
            Width = 560,
            Height = 510,
            StartPosition = FormStartPosition.CenterParent
        };
        // Snapshot of the login generation and username. settingsSave.current compares against it,
        // so a login change, closing this dialog or app shutdown makes every later save in this
        // dialog stale.
        var settingsAccount = Volatile.Read(ref _accountLoginGeneration);
        var settingsUser = _userSession?.Username ?? "";
        var settingsClosed = false;
        // Saves go through SaveAndApplySettingsAsync with this scope; while one runs the dialog's
        // controls are locked and savingSettings is set.
        var settingsSave = new SettingsSaveScope { form = this, dialog = dialog };
        settingsSave.current = () => !settingsClosed && !_appClosing && !dialog.IsDisposed
            && settingsAccount == Volatile.Read(ref _accountLoginGeneration) && settingsUser == (_userSession?.Username ?? "");
        // Async handlers that resume after the dialog has closed see this flag and stop.
        dialog.FormClosed += (_, _) => settingsClosed = true;
        var dark = new CheckBox
        {
            Left = 16,
            Top = 16,
            Width = 160,
            Text = "深色模式",
            Checked = _settings.DarkMode
        };
        var resettingDark = false;
        // On a successful save the main form's theme is re-applied. On failure the checkbox goes
        // back to the stored value only while the scope is still current. resettingDark suppresses
        // the CheckedChanged that this reset raises, which would otherwise start another save.
        dark.CheckedChanged += async (_, _) =>
        {
            if (resettingDark)
            {
                return;
            }
            if (await SaveAndApplySettingsAsync(settingsSave, _settings with { DarkMode = dark.Checked }, "深色模式未保存，请重试。"))
            {
                ApplyTheme();
            }
            else if (settingsSave.IsCurrent())
            {
                resettingDark = true;
                dark.Checked = _settings.DarkMode;
                resettingDark = false;
            }
        };
        var quiet = new CheckBox
        {
            Left = 16,
            Top = 374,
            Width = 460,
            Text = "清净模式",
            Checked = _settings.QuietMode
        };
        var quietNote = new Label
        {
            Left = 16,
            Top = 408,
            Width = 500,
            Height = 48,
            Text = "开启后关闭好追提示音、启动音和计时音效。斗地主音效、媒体播放和语音朗读不受影响。"
        };
        SettingsAccessibility.Bind(quiet, quietNote, "清净模式");
        // The owner is captured once when the dialog opens. It is re-read only after a rejected
        // change, and only while someone is logged in.
        var advertisingOwner = AnnouncementPreferenceOwner();
        var advertising = new CheckBox
        {
            Left = 16,
            Top = 464,
            Width = 460,
            Text = "好追广告开关（VIP）",
            Checked = AnnouncementPreferences.Suppressed(_settings, _userSession)
        };
        var advertisingNote = new Label
        {
            Left = 16,
            Top = 498,
            Width = 500,
            Height = 48,
            Text = "仅有效VIP可用。开启后不再自动弹出任何公告，关闭后恢复；仍可主动打开公告栏。"
        };
        SettingsAccessibility.Bind(advertising, advertisingNote, "好追广告开关");
        var resettingAdvertising = false;
        advertising.CheckedChanged += async (_, _) =>
        {
            if (resettingAdvertising)
            {
                return;
            }

            // Only the account the dialog opened for, while it is an active VIP (a non-empty
            // owner), has the switch: its per-account value is saved in the settings. A refused
            // or failed save is rolled back.
            var accepted = advertisingOwner.Length > 0 && advertisingOwner == AnnouncementPreferenceOwner()
                && await SaveAndApplySettingsAsync(settingsSave, AnnouncementPreferences.SetSuppressed(_settings, advertisingOwner, advertising.Checked), "好追广告开关未保存，请重试。");
            // The user's click has already flipped the checkbox, so a rejection flips it back. The
            // reset flag keeps that flip from running this handler again.
            if (!accepted)
            {
                resettingAdvertising = true;
                advertising.Checked = !advertising.Checked;
                resettingAdvertising = false;
                ThemedMessageBox.Show(
                    dialog,
                    _userSession is null ? "登录状态已变化，广告开关未保存。" : "页面、账号或开关状态已变化，请重新操作。",
                    "好追广告开关"
                );
                if (_userSession is not null)
                {
                    advertisingOwner = AnnouncementPreferenceOwner();
                }
                return;
            }
            // After a saved change to the checked state, announcements are refreshed without a
            // toast and without requiring unseen items.
            if (accepted && advertising.Checked)
            {
                await RefreshAnnouncementsAsync(showToast: false, requireUnseen: false);
            }
        };
        var resettingQuiet = false;
        // Every failed save here is rolled back, and the quiet-mode UI updates only after a
        // successful save.
        quiet.CheckedChanged += async (_, _) =>
        {
            if (resettingQuiet)
            {
                return;
            }

            if (!await SaveAndApplySettingsAsync(settingsSave, _settings with { QuietMode = quiet.Checked }, "清净模式未保存，请重试。"))
            {
                resettingQuiet = true;
                quiet.Checked = !quiet.Checked;
                resettingQuiet = false;
                ThemedMessageBox.Show(dialog, "登录状态已变化，未保存清净模式。", "设置未保存");
                return;
            }
            UpdateQuietModeUi();
        };
        // The dialog is enlarged to 690 so the quiet and advertising rows (Top 374 to 546) and the
        // close button at 560 fit.
        dialog.Height = 690;
        dialog.Controls.AddRange([quiet, quietNote, advertising, advertisingNote]);
        // Local copy of the confirmed flag. The browse handler passes it by reference to
        // CommitDownloadRootDir, and the reset handler clears it after a successful save.
        var downloadConfirmed = HasConfirmedDownloadRootDir(_settings);
        var downloadLabel = new Label
        {
            Left = 16,
            Top = 56,
            Width = 500,
            Height = 24,
            Text = "下载目录："
        };
        var downloadPath = new TextBox
        {
            Left = 16,
            Top = 84,
            Width = 500,
            Height = 28,
            ReadOnly = true,
            AccessibleName = "当前下载目录",
            Text = ResolveDownloadRootDir(_settings)
        };
        var browse = new Button
        {
            Left = 16,
            Top = 124,
            Width = 130,
            Text = "修改下载目录"
        };
        var reset = new Button
        {
            Left = 156,
            Top = 124,
            Width = 130,
            Text = "恢复默认目录"
        };
        var commandKeys = new Button
        {
            Left = 16,
            Top = 282,
            Width = 130,
            Text = "自定义快捷键"
        };
        var siteOrder = new Button
        {
            Left = 156,
            Top = 282,
            Width = 150,
            Text = "站点自定义排序"
        };
        var organizationLabel = new Label
        {
            Left = 16,
            Top = 167,
            Width = 160,
            Height = 26,
            Text = "歌曲下载归档方式："
        };
        var organization = new PresentationComboBox
        {
            Left = 188,
            Top = 164,
            Width = 190,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "歌曲下载归档方式"
        };
        organization.Items.AddRange(["按站点", "按歌手"]);
        // The stored value is normalized first. "artist" selects index 1 and any other value
        // selects index 0, which maps back to "source".
        organization.SelectedIndex = DownloadPathPolicy.NormalizeOrganization(_settings.MusicDownloadOrganization) == "artist" ? 1 : 0;
        var organizationNote = new Label
        {
            Left = 16,
            Top = 200,
            Width = 500,
            Height = 70
        };
        SettingsAccessibility.Bind(organization, organizationNote, "歌曲下载归档方式");
        void UpdateDownloadSettingNotes()
        {
            organizationNote.Text = organization.SelectedIndex == 1
                ? "已按歌手归档。试听、弹幕、进度、截图、文本、画面识别等不受影响。"
                : "已按站点归档。试听、弹幕、进度、截图、文本、画面识别等不受影响。";
        }

        // The note updates at once. The save is skipped when the choice equals the stored value.
        // When the reset at the end of this handler raises this event again, the restored index
        // matches storage, so no second save starts.
        organization.SelectedIndexChanged += async (_, _) =>
        {
            UpdateDownloadSettingNotes();
            var chosen = organization.SelectedIndex == 1 ? "artist" : "source";
            // A refused or failed save shows the stored choice again.
            if (DownloadPathPolicy.NormalizeOrganization(_settings.MusicDownloadOrganization) != chosen
                && !await SaveAndApplySettingsAsync(settingsSave, _settings with { MusicDownloadOrganization = chosen }, "歌曲下载归档方式未保存，请重试。")
                && settingsSave.IsCurrent())
            {
                organization.SelectedIndex = DownloadPathPolicy.NormalizeOrganization(_settings.MusicDownloadOrganization) == "artist" ? 1 : 0;
            }
        };
        UpdateDownloadSettingNotes();
        dialog.Controls.AddRange([organizationLabel, organization, organizationNote]);
        siteOrder.Click += (_, _) => ShowSiteOrderDialog();
        var voice = new Button
        {
            Left = 316,
            Top = 282,
            Width = 150,
            Text = "语音设置"
        };
        voice.Click += async (_, _) => await ShowVoiceSettingsAsync(dialog);
        dialog.Controls.Add(voice);
        var subtitle = new Button
        {
            Left = 16,
            Top = 330,
            Width = 210,
            Text = "下载字幕所需模型"
        };
        subtitle.Click += async (_, _) => await EnsureDialogueSubtitleModelAsync(announceExisting: true);
        dialog.Controls.Add(subtitle);
        var close = new Button
        {
            Left = 16,
            Top = 560,
            Width = 80,
            Text = "关闭"
        };
        // Copies the account's saved advertising preference snapshot into _settings and the
        // checkbox without saving. It does nothing while the dialog is closed, while a save is
        // running, or when the account, user or owner differs from the one captured at open. A
        // null snapshot changes nothing. resettingAdvertising keeps the checkbox update from
        // starting a save.
        async Task ReconcileAdvertisingPreferenceSnapshotAsync(bool toast)
        {
            var accountId = Volatile.Read(ref _accountLoginGeneration);
            var user = _userSession?.Username ?? "";
            if (settingsClosed || settingsSave.savingSettings || advertisingOwner is null
                || settingsAccount != accountId || settingsUser != user || advertisingOwner != AnnouncementPreferenceOwner())
            {
                return;
            }

            var value = _dataStore.LoadAccountPreferenceSnapshot(advertisingOwner);
            if (value is null)
            {
                return;
            }

            if (settingsClosed || settingsSave.savingSettings || advertisingOwner is null
                || settingsAccount != accountId || settingsUser != user || advertisingOwner != AnnouncementPreferenceOwner())
            {
                return;
            }

            resettingAdvertising = true;
            _settings = AnnouncementPreferences.SetSuppressed(_settings, advertisingOwner, value.Value);
            advertising.Checked = value.Value;
            resettingAdvertising = false;
            if (toast)
            {
                ThemedMessageBox.Show(dialog, "广告开关已从最新账号保存版本更新。", "好追广告开关");
            }
        }

        // The folder dialog is modal, so the account or settings can change while it is open. That
        // is why the preference snapshot is reconciled and the same guard is checked both before
        // and after the folder is picked.
        browse.Click += async (_, _) =>
        {
            await ReconcileAdvertisingPreferenceSnapshotAsync(toast: true);
            if (settingsClosed || settingsSave.savingSettings || advertisingOwner is null
                || settingsAccount != Volatile.Read(ref _accountLoginGeneration)
                || settingsUser != (_userSession?.Username ?? "") || advertisingOwner != AnnouncementPreferenceOwner())
            {
                return;
            }

            var oldDownloadSource = ResolveDownloadRootDir(_settings);
            var selected = ShowDownloadDirectoryDialog(dialog, downloadPath.Text);
            if (selected is null)
            {
                return;
            }

            selected = DownloadPathPolicy.NormalizeRootPath(selected);
            await ReconcileAdvertisingPreferenceSnapshotAsync(toast: true);
            if (settingsClosed || settingsSave.savingSettings || advertisingOwner is null
                || settingsAccount != Volatile.Read(ref _accountLoginGeneration)
                || settingsUser != (_userSession?.Username ?? "") || advertisingOwner != AnnouncementPreferenceOwner())
            {
                return;
            }

            // The resolved download root is compared before and after the folder is picked,
            // ignoring case. A change made meanwhile through another path aborts the commit
            // instead of overwriting it.
            if (!string.Equals(oldDownloadSource, ResolveDownloadRootDir(_settings), StringComparison.OrdinalIgnoreCase))
            {
                ThemedMessageBox.Show(dialog, "爱站点、账号或下载目录已变化，请重新操作。", "设置未保存");
                return;
            }

            // The committed path also updates the confirmed flag through the reference.
            CommitDownloadRootDir(selected, ref downloadConfirmed);
            // BeginInvoke is used if this continuation is not on the text box's thread, because
            // WinForms controls may only be changed on their own thread.
            if (downloadPath.InvokeRequired)
            {
                downloadPath.BeginInvoke(() => downloadPath.Text = selected);
            }
            else
            {
                downloadPath.Text = selected;
            }
        };

        // The user confirms first. Then the stored root is cleared to an empty string with its
        // confirmed flag off. The default path, computed before the awaits, is shown only after
        // the save succeeds.
        reset.Click += async (_, _) =>
        {
            if (!ConfirmDownloadDirectoryChange(dialog))
            {
                return;
            }

            var oldDownloadSource = ResolveDownloadRootDir(_settings);
            var selected = DefaultDownloadRootDir();
            await ReconcileAdvertisingPreferenceSnapshotAsync(toast: true);
            if (settingsClosed || settingsSave.savingSettings || advertisingOwner is null
                || settingsAccount != Volatile.Read(ref _accountLoginGeneration)
                || settingsUser != (_userSession?.Username ?? "") || advertisingOwner != AnnouncementPreferenceOwner())
            {
                return;
            }

            if (!string.Equals(oldDownloadSource, ResolveDownloadRootDir(_settings), StringComparison.OrdinalIgnoreCase))
            {
                ThemedMessageBox.Show(dialog, "爱站点、账号或下载目录已变化，请重新操作。", "设置未保存");
                return;
            }

            if (!await SaveAndApplySettingsAsync(settingsSave, _settings with { DownloadRootDir = "", DownloadRootDirConfirmed = false }, "下载目录未保存，请重试。"))
            {
                return;
            }
            downloadConfirmed = false;
            downloadPath.Text = selected;
        };
        commandKeys.Click += (_, _) => ShowShortcutSettingsDialog(dialog);
        close.Click += (_, _) => dialog.Close();
        dialog.Controls.Add(dark);
        dialog.Controls.Add(downloadLabel);
        dialog.Controls.Add(downloadPath);
        dialog.Controls.Add(browse);
        dialog.Controls.Add(reset);
        dialog.Controls.Add(commandKeys);
        dialog.Controls.Add(siteOrder);
        dialog.Controls.Add(close);
        // Tab order follows the screen layout, top to bottom and then left to right. For example,
        // browse (Top 124, Left 16) comes before reset (Top 124, Left 156).
        var tabIndex = 0;
        foreach (var control in dialog.Controls.Cast<Control>()
                     .OrderBy(control => control.Top)
                     .ThenBy(control => control.Left))
        {
            control.TabIndex = tabIndex++;
        }
        // When Escape closes the dialog, the advertising snapshot is reconciled without a toast,
        // and its task is not awaited.
        dialog.SetCommandKeyHandler(keys =>
        {
            if (!CloseDialogOnEscape(dialog, keys))
            {
                return false;
            }

            _ = ReconcileAdvertisingPreferenceSnapshotAsync(toast: false);
            return true;
        });
        ApplyTheme(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Returns the normalized path of an existing folder when the user confirms, otherwise null.
    /// currentRequest is an optional extra check that the caller's request is still active.
    /// </summary>
    private string? ShowDownloadDirectoryDialog(Form owner, string initialPath, Func<bool>? currentRequest = null)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "修改下载目录",
            Width = 560,
            Height = 275,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        var label = new Label
        {
            Left = 16,
            Top = 18,
            Width = 500,
            Height = 24,
            Text = "下载目录："
        };
        var path = new TextBox
        {
            Left = 16,
            Top = 46,
            Width = 500,
            Height = 28,
            ReadOnly = true,
            AccessibleName = "当前下载目录",
            Text = string.IsNullOrWhiteSpace(initialPath) ? DefaultDownloadRootDir() : initialPath
        };
        var choose = new Button
        {
            Left = 16,
            Top = 86,
            Width = 120,
            Text = "选择文件夹"
        };
        var create = new Button
        {
            Left = 146,
            Top = 86,
            Width = 120,
            Text = "新建文件夹"
        };
        var ok = new Button
        {
            Left = 346,
            Top = 126,
            Width = 80,
            Text = "确定"
        };
        var cancel = new Button
        {
            Left = 436,
            Top = 126,
            Width = 80,
            Text = "取消",
            DialogResult = DialogResult.Cancel
        };
        var status = new Label
        {
            Left = 16,
            Top = 172,
            Width = 500,
            Height = 52,
            Text = "选好文件夹后点“确定”。新下载会用这里，旧文件不会搬动。"
        };
        SettingsAccessibility.Bind(path, status, "下载目录");
        dialog.Controls.Add(status);

        // As in the settings dialog, the account and username captured here must still match when
        // OK is handled. busy blocks OK from running twice and blocks Escape while OK is running.
        string? selected = null;
        var account = Volatile.Read(ref _accountLoginGeneration);
        var username = _userSession?.Username ?? "";
        var closed = false;
        var busy = false;
        dialog.FormClosed += (_, _) => closed = true;

        // A folder picked here is normalized, and an exception from normalization is shown as a
        // message instead of changing the path.
        choose.Click += (_, _) =>
        {
            using var picker = new OpenFolderDialog("选择下载目录", IsDarkModeEnabled());
            if (picker.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                path.Text = DownloadPathPolicy.NormalizeRootPath(picker.FolderName);
            }
            catch (Exception error)
            {
                ThemedMessageBox.Show(dialog, error.Message, "下载目录");
            }
        };

        create.Click += (_, _) =>
        {
            var folderName = PromptNewDownloadFolderName(dialog);
            if (folderName is null)
            {
                return;
            }

            try
            {
                // Creates the named folder under the current path and switches to it.
                // CreateDirectory also succeeds when the folder already exists, and an invalid
                // name throws into the message box.
                var created = Directory.CreateDirectory(Path.Combine(path.Text, folderName)).FullName;
                path.Text = DownloadPathPolicy.NormalizeRootPath(created);
            }
            catch (Exception error)
            {
                ThemedMessageBox.Show(dialog, error.Message, "新建文件夹");
            }
        };

        // The guard is checked before the buttons are locked and again after currentRequest, which
        // is evaluated only once. Only a folder that already exists is accepted. The finally block
        // unlocks the buttons unless the dialog has closed.
        ok.Click += (_, _) =>
        {
            if (closed || busy || account != Volatile.Read(ref _accountLoginGeneration)
                || username != (_userSession?.Username ?? ""))
            {
                return;
            }

            busy = true;
            SetDialogControlsEnabled(false, choose, create, ok);
            var requestActive = currentRequest is null || currentRequest();
            try
            {
                if (closed || !requestActive || account != Volatile.Read(ref _accountLoginGeneration)
                    || username != (_userSession?.Username ?? ""))
                {
                    return;
                }

                var confirmed = DownloadPathPolicy.NormalizeRootPath(path.Text);
                if (!Directory.Exists(confirmed))
                {
                    ThemedMessageBox.Show(dialog, "请选择一个已经存在的文件夹。", "下载目录");
                    return;
                }

                selected = confirmed;
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception error)
            {
                ThemedMessageBox.Show(dialog, error.Message, "下载目录");
            }
            finally
            {
                busy = false;
                if (!closed)
                {
                    SetDialogControlsEnabled(true, choose, create, ok);
                }
            }
        };
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Escape is ignored while OK is being handled.
        dialog.SetCommandKeyHandler(keys => !busy && CloseDialogOnEscape(dialog, keys));

        dialog.Controls.Add(label);
        dialog.Controls.Add(path);
        dialog.Controls.Add(choose);
        dialog.Controls.Add(create);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);

        // If the starting path cannot be used as a root, the user is warned on the owner and the
        // dialog is never shown; the using statement still disposes it.
        if (!DownloadPathPolicy.CanSelectAsRoot(path.Text))
        {
            ThemedMessageBox.Show(owner, "当前下载目录不再安全，请重新选择文件夹。", "下载目录");
            return null;
        }

        ApplyTheme(dialog);
        // On Shown, the native folder picker opens right away on a worker thread with a fresh
        // token, which is also stored in the dialog's Tag. Its result is applied only when the
        // dialog is still open and the account and request are unchanged; otherwise the method
        // returns before CompleteFolderPicker.
        dialog.Shown += async (_, _) =>
        {
            var token = NewPickerDialogToken();
            var tokenAccount = Volatile.Read(ref _accountLoginGeneration);
            var tokenUsername = _userSession?.Username ?? "";
            var requestActive = currentRequest is null || currentRequest();
            dialog.Tag = token;
            var result = await Task.Run(() => NativeFolderPicker.PickFolder("选择下载目录", token, path.Text));
            if (closed || !requestActive || tokenAccount != Volatile.Read(ref _accountLoginGeneration)
                || tokenUsername != (_userSession?.Username ?? ""))
            {
                return;
            }

            if (result.Status == NativeFolderPickerStatus.Picked && path.Text.StartsWith(Path.GetPathRoot(path.Text) ?? "", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Moving focus to OK lets Enter confirm the folder just picked.
                    path.Text = DownloadPathPolicy.NormalizeRootPath(result.Path);
                    ok.Focus();
                }
                catch (Exception error)
                {
                    ThemedMessageBox.Show(dialog, error.Message, "下载目录");
                }
            }
            else if (result.Status == NativeFolderPickerStatus.Failed)
            {
                ThemedMessageBox.Show(dialog, result.Error, "下载目录");
            }

            PickerDialogBridge.CompleteFolderPicker(dialog, result);
        };
        var result = dialog.ShowDialog(owner);
        return result == DialogResult.OK ? selected : null;
    }

    /// <summary>
    /// Asks for a new folder name. The name is trimmed and an empty name is refused with a message.
    /// Cancel, Escape or closing the dialog returns null.
    /// </summary>
    private string? PromptNewDownloadFolderName(Form owner)
    {
        using var dialog = new CommandKeyForm
        {
            Text = "新建文件夹",
            Width = 420,
            Height = 160,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var input = new TextBox
        {
            Left = 16,
            Top = 18,
            Width = 360,
            AccessibleName = "文件夹名称"
        };
        var ok = new Button
        {
            Left = 206,
            Top = 62,
            Width = 80,
            Text = "确定"
        };
        var cancel = new Button
        {
            Left = 296,
            Top = 62,
            Width = 80,
            Text = "取消",
            DialogResult = DialogResult.Cancel
        };
        string? result = null;
        ok.Click += (_, _) =>
        {
            var value = input.Text.Trim();
            if (value.Length == 0)
            {
                ThemedMessageBox.Show(dialog, "请输入文件夹名称。", "新建文件夹", MessageBoxButtons.OK, MessageBoxIcon.Information);
                input.Focus();
                return;
            }

            result = value;
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Controls.Add(input);
        dialog.Controls.Add(ok);
        dialog.Controls.Add(cancel);
        ApplyTheme(dialog);
        dialog.Shown += (_, _) => input.Focus();
        return dialog.ShowDialog(owner) == DialogResult.OK ? result : null;
    }
}
