/*
 * Sends chat messages with a five-second cooldown, runs the long-poll loop that receives chat
 * messages, and builds the manager dialogs: an operations hub and an account lookup where a
 * manager can grant or cancel VIP, delete, transfer, reset or open device settings. Sending and
 * polling share the `session` field, `cts` and `lastSendAtMs`, and both route server calls through
 * `ExecuteAuthenticatedRequestAsync` with a freshly validated session. The manager dialogs
 * snapshot `_userSession` and `_accountLoginGeneration` when they open, and each request first
 * fetches a fresh session through `GetFreshUserSessionForBackgroundAsync`. In the lookup dialog
 * the local `found` and `busy` values decide which buttons are enabled and whether the dialog may
 * close.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Drawing.Drawing2D;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Validates the input and the cooldown, disables the send button while the request runs, then
    /// appends the returned message locally. The cooldown clock moves only when a send succeeds.
    /// </summary>
    private async Task StartChatSendAsync()
    {
        // The disabled send button works as the in-flight marker: it is disabled below until the
        // finally block, so a second click or Enter press during a send returns here.
        if (!CanRunBackgroundWork() || !send.Enabled || cts.IsCancellationRequested) return;
        var content = input.Text.Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            ThemedMessageBox.Show(dialog, "请输入消息内容。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            input.Focus();
            return;
        }
        // Remaining wait in milliseconds. If the last send was 1,200 ms ago, cooldown is 3,800 and
        // the message shows ceil(3.8) = 4 seconds. Math.Max keeps the shown value at least 1.
        var cooldown = 5000L - (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastSendAtMs);
        if (cooldown > 0)
        {
            ThemedMessageBox.Show(
                dialog,
                "请等待 " + Math.Max(1, (int)Math.Ceiling(cooldown / 1000.0)) + " 秒后再发送。",
                "发送消息",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        try
        {
            send.Enabled = false;
            send.Text = "发送中";
            // The refreshed session is written back to the shared field, so the poll loop also
            // picks it up.
            var current = await RequireFreshUserSessionAsync(dialog);
            if (current == null || string.IsNullOrWhiteSpace(current.Token))
            {
                status.Text = "请先登录后再发消息。";
                return;
            }
            session = current;
            // The delegate rechecks CanRunBackgroundWork each time it is invoked. When that check
            // fails it returns a faulted task instead of throwing.
            var sent = await ExecuteAuthenticatedRequestAsync(
                (fresh, cancellation) => CanRunBackgroundWork()
                    ? _apiClient.SendChatMessageAsync(fresh, content, cancellation)
                    : Task.FromException<ChatMessage>(new OperationCanceledException()),
                cts.Token);
            // A null result is reported the same way as a missing login.
            if (!CanRunBackgroundWork() || cts.IsCancellationRequested || sent == null)
            {
                status.Text = "请先登录后再发消息。";
                return;
            }
            // The timestamp is recorded only here, after success, so a failed send does not start
            // the five-second wait.
            lastSendAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // The box is cleared only if its text still equals what was sent, so anything typed
            // during the await is kept.
            if (input.Text.Trim() == content) input.Clear();
            AppendChatMessages([sent], false);
            PlayChatSendSound();
            status.Text = "发送成功。";
            input.Focus();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by cts is swallowed silently above. Every other failure is shown
            // to the user with its message.
            ThemedMessageBox.Show(dialog, ex.Message, "发送消息失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // This runs on every exit path, including the early returns for a missing login, so
            // the button always gets its label and enabled state back unless it is disposed.
            if (!send.IsDisposed)
            {
                send.Enabled = true;
                send.Text = "发送";
            }
        }
    }

    /// <summary>
    /// Long-polls for messages after afterId until cts is cancelled, background work stops, or the
    /// session no longer matches. afterId starts from lastId and only ever moves forward.
    /// </summary>
    private async Task RunChatPollAsync()
    {
        long afterId = lastId;
        while (!cts.IsCancellationRequested && CanRunBackgroundWork())
        {
            var retryAfterAuthError = false;
            var retryAfterFailure = false;
            try
            {
                var current = session;
                // With no usable session the loop waits three seconds and tries again instead of
                // exiting.
                if (current == null || string.IsNullOrWhiteSpace(current.Token)) { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); continue; }
                // This records which session the request actually used, which may be a refreshed
                // one, so the result is only applied while that session is still current.
                UserSession? receiptSession = null;
                var result = await ExecuteAuthenticatedRequestAsync(
                    (fresh, cancellation) =>
                    {
                        if (!CanRunBackgroundWork()) throw new OperationCanceledException();
                        receiptSession = fresh;
                        return _apiClient.WaitChatMessagesAsync(fresh, afterId, cancellation);
                    },
                    cts.Token);
                // A null result, or a session that changed during the wait, ends the loop rather
                // than retrying.
                if (!CanRunBackgroundWork()
                    || cts.IsCancellationRequested
                    || result == null
                    || receiptSession == null
                    || !IsCurrentUserSession(receiptSession))
                {
                    RunOnUi(() => status.Text = "请先登录后再发消息。");
                    break;
                }
                session = receiptSession;
                // The delivery report is started without awaiting it, so the next poll is not held
                // up by it.
                _ = ReportAdminChatMessagesDeliveredAsync(result.Items, receiptSession, cts.Token);
                // Math.Max stops the cursor from moving backward. For example, with afterId 120
                // and a latest item id of 118, afterId stays 120.
                afterId = Math.Max(afterId, LatestChatMessageId(result.Items));
                RunOnUi(() =>
                {
                    // This callback runs later on the UI thread, so the cancellation, dialog and
                    // session checks are repeated there.
                    if (!CanRunBackgroundWork() || cts.IsCancellationRequested || dialog.IsDisposed || dialog.Disposing) return;
                    if (!IsCurrentUserSession(receiptSession)) return;
                    AppendChatMessages(result.Items, true);
                });
                // An empty batch adds a 1.5 s pause before the next poll. A non-empty batch loops
                // at once.
                if (result.Items.Count == 0) await Task.Delay(1500, cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
            catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
            {
                // A 401 sets a flag. The status message and the three-second wait happen after the
                // try block.
                retryAfterAuthError = true;
            }
            catch { retryAfterFailure = true; }
            // If cancellation arrives during either three-second retry wait, the loop ends instead
            // of throwing.
            if (retryAfterAuthError)
            {
                RunOnUi(() => status.Text = "账号状态暂时无法刷新，正在重试。");
                try { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
            }
            // Any other failure retries after three seconds without changing the status text.
            if (retryAfterFailure)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
            }
        }
    }

    private void ShowManagerOperationsDialog(CommandKeyForm owner)
    {
        // Snapshot of the login generation and user, used by HasActiveSession to detect a logout
        // or account switch while the dialog is open.
        var generation = Volatile.Read(ref _accountLoginGeneration);
        var session = _userSession;
        if (session == null || !session.CanManageVip) return;
        // True only while no new login has happened, the current user can still manage VIP, and
        // the username matches the one captured on entry, compared without regard to case.
        bool HasActiveSession() => generation == Volatile.Read(ref _accountLoginGeneration)
            && _userSession is { CanManageVip: true }
            && _userSession.Username.Equals(session.Username, StringComparison.OrdinalIgnoreCase);
        using var dialog = new CommandKeyForm(owner, "管理中心", new Size(440, 300));
        var info = new Label { Text = "选择管理功能", Left = 28, Top = 66, Width = 380, Height = 20, ForeColor = ThemeTextMuted, Font = new Font("Microsoft YaHei UI", 9) };
        var admins = new Button { Text = "管理员账号", Left = 28, Top = 104, Width = 172, Height = 40 };
        var history = new Button { Text = "数据历史", Left = 240, Top = 104, Width = 172, Height = 40 };
        var lookup = new Button { Text = "账号查询", Left = 28, Top = 156, Width = 384, Height = 40 };
        var points = new Button { Text = "额度工具", Left = 28, Top = 208, Width = 384, Height = 40 };
        // The button named create is the Close button; it is also the CancelButton.
        var create = new Button { Text = "关闭", Left = 28, Top = 260, Width = 118, Height = 36, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.Cancel };
        admins.Click += (_, _) => ShowManagerCredentialsDialog(dialog, null);
        history.Click += (_, _) => ShowManagerHistoryDialog(dialog);
        lookup.Click += (_, _) => ShowManagerLookupDialog(dialog);
        points.Click += (_, _) =>
        {
            // The session check runs three times: before the refresh, after it, and after the
            // server call. The last check throws even though the call has already completed, so
            // its message asks staff to verify the top-up result.
            async Task<JsonElement> Request(string action, object? body)
            {
                if (!HasActiveSession()) throw new InvalidOperationException("请重新进入管理中心。");
                var current = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
                if (!HasActiveSession() || current == null || !current.CanManageVip)
                    throw new InvalidOperationException("请重新登录管理号。");
                var result = await _apiClient.ManagerPointsRequestAsync(current, action, body!);
                if (!HasActiveSession())
                    throw new InvalidOperationException("登录账号已变化，请原客服核对充值结果。");
                return result;
            }
            // The points form gets the request delegate, the session check, a journal file in the
            // data directory and the theme callback.
            using var pointsDialog = new ManagerPointsForm(Request, HasActiveSession, new PointsJournal(Path.Combine(_dataStore.DataDir, "ai-points-pending-topup.json")), ApplyTheme);
            ApplyTheme(pointsDialog);
            pointsDialog.ShowDialog(dialog);
            // Focus returns to the points button only if the hub is still open and the button is
            // enabled.
            if (!dialog.IsDisposed && points.Enabled) points.Focus();
        };
        create.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Controls.AddRange([info, admins, history, lookup, points, create]);
        // Enter opens the admin accounts dialog, while the Shown handler puts initial focus on
        // Close.
        dialog.AcceptButton = admins;
        dialog.CancelButton = create;
        dialog.Shown += (_, _) => create.Focus();
        ApplyTheme(dialog);
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Looks up one user by phone, then enables actions according to the returned flags. Every
    /// request fetches a fresh manager session first.
    /// </summary>
    private void ShowManagerLookupDialog(CommandKeyForm owner)
    {
        var session = _userSession;
        if (session == null || !session.CanManageVip) return;
        using var dialog = new CommandKeyForm(owner, "账号查询", new Size(440, 486));
        var label = new Label { Text = "手机号", Left = 28, Top = 66, Width = 344, Height = 20, ForeColor = ThemeTextMuted, Font = new Font("Microsoft YaHei UI", 9) };
        var phone = new TextBox { Left = 28, Top = 92, Width = 264, PlaceholderText = "请输入用户手机号" };
        var lookup = new Button { Text = "查询", Left = 304, Top = 90, Width = 84, Height = 32 };
        var result = new Label { Text = "查询结果将在这里显示", Left = 28, Top = 132, Width = 344, Height = 22, ForeColor = ThemeTextMuted, Font = new Font("Microsoft YaHei UI", 9) };
        var info = new ListBox
        {
            Left = 28,
            Top = 160,
            Width = 384,
            Height = 126,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false
        };
        var duration = new ComboBox { Left = 96, Top = 300, Width = 134, DropDownStyle = ComboBoxStyle.DropDownList };
        var customDays = new TextBox { Left = 240, Top = 300, Width = 112 };
        duration.Items.AddRange(VipDurationChoices().Select(item => item.Item1).ToArray());
        duration.SelectedIndex = 0;
        var grant = new Button { Text = "开通VIP", Left = 28, Top = 340, Width = 118, Height = 36, Enabled = false };
        var cancelVip = new Button { Text = "取消授权", Left = 154, Top = 340, Width = 118, Height = 36, Enabled = false };
        var delete = new Button { Text = "删除账号", Left = 280, Top = 340, Width = 118, Height = 36, Enabled = false };
        var transfer = new Button { Text = "转移账户", Left = 28, Top = 386, Width = 118, Height = 34, Enabled = false };
        var reset = new Button { Text = "重置登录", Left = 154, Top = 386, Width = 118, Height = 34, Enabled = false };
        var devices = new Button { Text = "设备授权", Left = 280, Top = 386, Width = 118, Height = 34, Enabled = false };
        var create = new Button { Text = "关闭", Left = 28, Top = 432, Width = 120, Height = 34, Anchor = AnchorStyles.Bottom | AnchorStyles.Left, DialogResult = DialogResult.Cancel };
        // found holds the last successful lookup and is null after a failed one. busy blocks
        // overlapping requests and, through FormClosing, stops the dialog from closing
        // mid-request.
        ManagerUser? found = null;
        var busy = false;
        // Recomputes every control's enabled state. For example, a found manager account leaves
        // grant, cancel, delete, reset and devices disabled, and transfer follows
        // CanTransferAccount.
        void SetBusy(bool value)
        {
            busy = value;
            phone.Enabled = !value;
            lookup.Enabled = !value;
            var editable = !value && found != null && !found.IsManager;
            duration.Enabled = editable;
            customDays.Enabled = editable;
            grant.Enabled = editable;
            cancelVip.Enabled = editable;
            // editable is true only when found is non-null, so the dereference here runs only with
            // a loaded user.
            delete.Enabled = editable && found!.CanDeleteAccount;
            transfer.Enabled = !value && found != null && found.CanTransferAccount;
            reset.Enabled = !value && found != null && found.IsSessionActive && !found.IsManager;
            devices.Enabled = !value && found != null && !found.IsManager;
            create.Enabled = !value;
        }
        // Expects found to be non-null. It rebuilds the six detail lines and selects the first
        // one.
        void ShowFoundDetails()
        {
            info.Items.Clear();
            info.Items.AddRange([
                "手机号：" + found!.Phone,
                "昵称：" + found.Nickname,
                "注册时间：" + ManagerTimeText(found.CreatedAt),
                "会员状态：" + found.VipText,
                "到期时间：" + ManagerVipExpiryText(found.VipExpireAt),
                "会员剩余时长：" + found.VipRemainingText
            ]);
            info.SelectedIndex = 0;
        }
        // This is an async void click handler, so every failure is caught inside it and shown in a
        // message box.
        async void SearchAsync()
        {
            var raw = phone.Text.Trim();
            // The input must be 11 digits, starting with 1 followed by a digit from 3 to 9, or starting
            // with 07. Anything else is rejected before any request is made.
            var validPhone = raw.Length == 11
                && raw.All(ch => ch >= '0' && ch <= '9')
                && ((raw[0] == '1' && "3456789".IndexOf(raw[1]) >= 0) || (raw[0] == '0' && raw[1] == '7'));
            if (!validPhone)
            {
                MessageBox.Show(dialog, "请输入 11 位登录手机号。", "账号查询", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                phone.Focus();
                return;
            }
            SetBusy(true);
            result.Text = "正在查询...";
            reset.Enabled = false;
            devices.Enabled = false;
            try
            {
                var current = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
                if (current == null || !current.CanManageVip)
                    throw new InvalidOperationException("请重新登录管理号。");
                // A failed lookup throws into the catch below, which clears found and the details
                // and shows "not found".
                found = await _apiClient.ManagerFindUserAsync(current, raw);
                result.Text = found.Phone + " " + found.VipText;
                ShowFoundDetails();
                transfer.Enabled = found.CanTransferAccount;
                reset.Enabled = found.IsSessionActive && !found.IsManager;
                devices.Enabled = !found.IsManager;
            }
            catch (Exception ex)
            {
                found = null;
                info.Items.Clear();
                result.Text = "未找到账号";
                MessageBox.Show(dialog, ex.Message, "账号查询", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetBusy(false); }
        }
        lookup.Click += (_, _) => SearchAsync();
        // Used by grant and cancel. target fixes the phone number before any await. The disposal
        // checks stop the method from touching controls after the dialog closes. After the change,
        // the user is fetched again so the details reflect the server state.
        async Task Request(string action, int days)
        {
            if (found == null || busy) return;
            var target = found;
            SetBusy(true);
            try
            {
                var current = await GetFreshUserSessionForBackgroundAsync(CancellationToken.None);
                if (current == null || !current.CanManageVip)
                    throw new InvalidOperationException("请重新登录管理号。");
                if (dialog.IsDisposed || dialog.Disposing)
                    return;
                await _apiClient.ManagerSetVipAsync(current, target.Phone, action, days);
                if (dialog.IsDisposed || dialog.Disposing)
                    return;
                var refreshed = await _apiClient.ManagerFindUserAsync(current, target.Phone);
                if (dialog.IsDisposed || dialog.Disposing)
                    return;
                // found is replaced only after the re-fetch succeeds, so a failed refresh keeps
                // the previous record.
                found = refreshed;
                result.Text = refreshed.Phone + " " + refreshed.VipText;
                ShowFoundDetails();
            }
            catch (Exception ex)
            {
                if (!dialog.IsDisposed && !dialog.Disposing)
                    MessageBox.Show(dialog, ex.Message, "账号管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // SetBusy is skipped once the dialog is gone, because its controls would be
                // disposed.
                if (!dialog.IsDisposed && !dialog.Disposing)
                    SetBusy(false);
            }
        }
        grant.Click += async (_, _) =>
        {
            // A SelectedIndex of -1 is clamped to the first choice. A null result means the custom
            // day text failed validation, and the message gives the accepted range as 1 to 3650.
            var choice = VipDurationWithCustomDays(VipDurationChoices()[Math.Max(0, duration.SelectedIndex)], customDays.Text);
            if (choice == null)
            {
                ThemedMessageBox.Show(dialog, "自定义天数请输入 1 到 3650 之间的数字。", "开通VIP", MessageBoxButtons.OK, MessageBoxIcon.None);
                customDays.Focus();
                return;
            }
            // Item2 is passed as the action string and Item3 as the day count.
            await Request(choice.Value.Item2, choice.Value.Item3);
        };
        // Cancel reuses Request with the action "cancel" and 0 days.
        cancelVip.Click += async (_, _) => await Request("cancel", 0);
        // The devices button is enabled only when found is set, which is why the non-null
        // assertion is used here.
        devices.Click += async (_, _) => await ShowManagerSecondaryDevicesDialogAsync(dialog, found!);
        delete.Click += async (_, _) =>
        {
            // The flags are checked again here, because state can change between enabling the
            // button and the click.
            if (found == null || busy || !found.CanDeleteAccount) return;
            if (MessageBox.Show(dialog, "删除账号不可恢复。确定删除 " + found.Phone + "？", "账号管理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Deletion asks for Yes/No confirmation first and passes dialog.Close as the final
            // callback of the mutation helper.
            await ExecuteManagerMutationAsync(dialog, "删除账号", (current, cancellation) => _apiClient.ManagerDeleteUserAsync(current, found!, cancellation), () => dialog.Close());
        };
        transfer.Click += (_, _) =>
        {
            if (found == null || busy || !found.CanTransferAccount) return;
            // The lookup dialog closes when the transfer dialog returns true.
            if (ShowManagerVipTransfer(dialog, found)) dialog.Close();
        };
        // While a request is running, every close attempt is cancelled, including Escape and the
        // Close button.
        dialog.FormClosing += (_, e) => e.Cancel = busy;
        reset.Click += (_, _) =>
        {
            if (found == null || busy || found.IsManager) return;
            // The credentials dialog is opened for the found user, and an OK result closes the
            // lookup dialog.
            if (ShowManagerCredentialsDialog(dialog, found) == DialogResult.OK) dialog.Close();
        };
        create.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        // The unnamed label captions the duration combo box and the custom days box.
        dialog.Controls.AddRange([label, phone, lookup, result, info, new Label { Text = "开通时长", Left = 28, Top = 302, Width = 66, Height = 24, ForeColor = ThemeTextMuted }, duration, customDays, grant, cancelVip, delete, transfer, reset, devices, create]);
        dialog.AcceptButton = lookup;
        dialog.CancelButton = create;
        // Enter triggers the lookup through AcceptButton, while initial focus goes to the details
        // list.
        dialog.Shown += (_, _) => info.Focus();
        ApplyTheme(dialog);
        dialog.ShowDialog(owner);
    }
}
