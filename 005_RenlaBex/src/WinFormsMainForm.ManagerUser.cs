/*
 * Provides manager-side dialogs for a single user account. The details dialog shows a looked-up
 * user and sends VIP grant, VIP cancel, password reset and delete requests. The secondary-device
 * dialog lists, opens, re-targets and cancels devices for that user. The history dialog pages
 * through the signed-in manager's own grants and opens the details dialog for a chosen entry, and
 * a separate picker returns the chosen login device. Each dialog keeps its state in local
 * variables captured by its handlers, with a busy flag that cancels closing while a request runs.
 * The device and history dialogs record the login generation and account at start and drop replies
 * that arrive after a switch.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Shows a modal details dialog for one user. The captured found variable is reassigned after
    /// each successful server reply, so later clicks, confirm texts and fillInfo all work on the
    /// newest copy of the user.
    /// </summary>
    private void ShowManagerUserDialog(Form owner, ManagerUser found)
    {
        using var dialog = new CommandKeyForm { Text = "用户详情", Width = 570, Height = 490, StartPosition = FormStartPosition.CenterParent };
        var info = new ListBox
        {
            Left = 16,
            Top = 16,
            Width = 520,
            Height = 150,
            AccessibleName = "用户信息",
            TabIndex = 0,
            HorizontalScrollbar = true
        };
        // Rebuilds the info list from whatever found currently holds. It runs once before showing
        // and again after each successful update. A manager account shows the role name in place
        // of its numeric ID and in place of a VIP expiry.
        void fillInfo()
        {
            info.Items.Clear();
            info.Items.Add("ID：" + (found.IsManager ? "管理员" : found.Id.ToString()));
            info.Items.Add("权限：" + (found.IsManager ? "管理员" : found.IsPhoneOnly ? "手机号权限" : "普通权限"));
            info.Items.Add("注册时间：" + ManagerTimeText(found.CreatedAt));
            info.Items.Add("昨日/今日/全部IP：" + found.YesterdayUsers + "/" + found.TodayUsers + "/" + found.AllTimeUsers);
            info.Items.Add("VIP：" + (found.IsVip ? "有效" : "无效"));
            info.Items.Add("VIP到期：" + (found.IsManager ? "管理员无到期" : ManagerVipExpiryText(found.VipExpireAt)));
            info.Items.Add("VIP开通方式：" + DisplayManagerVipChannel(found.VipActivationChannel));
            // An empty or whitespace activator is displayed as the administrator.
            info.Items.Add("VIP开通人：" + (string.IsNullOrWhiteSpace(found.VipActivatedBy) ? "管理员" : found.VipActivatedBy));
            info.Items.Add("当前连接IP：" + found.ConnectionIpAddress);
            info.Items.Add("IP归属地：" + found.IpLocation);
            info.Items.Add("IP段范围：" + found.IpRangeDescription);
            // Recent addresses are joined with the ideographic enumeration comma, so an empty
            // collection shows an empty value after the label.
            info.Items.Add("最近 IP：" + string.Join("、", found.RecentIpAddresses));
        }
        fillInfo();
        var durations = new ComboBox { Left = 110, Top = 184, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "开通时长", TabIndex = 1 };
        // Labels are added in array order, so a combo box index is also an index into
        // VipDurationChoices; the vip handler relies on this to map SelectedIndex back to its
        // tuple.
        foreach (var (label, _, _) in VipDurationChoices()) durations.Items.Add(label);
        // Selecting index 0 up front gives the drop-down-only list a valid index before the first
        // grant click.
        durations.SelectedIndex = 0;
        var customDays = new TextBox { Left = 410, Top = 184, Width = 120, AccessibleName = "自定义天数", AccessibleDescription = "1至3650", TabIndex = 2 };
        var vip = new Button { Left = 16, Top = 236, Width = 120, Text = "开通VIP", AccessibleName = "开通VIP", TabIndex = 3 };
        // Reset, cancel-VIP and delete are disabled when the shown account is a manager, while the
        // grant button keeps its default enabled state.
        var reset = new Button { Left = 146, Top = 236, Width = 120, Text = "重置密码", AccessibleName = "重置密码", TabIndex = 4, Enabled = !found.IsManager };
        var cancelVip = new Button { Left = 276, Top = 236, Width = 120, Text = "取消VIP", AccessibleName = "取消VIP", TabIndex = 5, Enabled = !found.IsManager };
        var delete = new Button { Left = 406, Top = 236, Width = 120, Text = "删除用户", AccessibleName = "删除用户", TabIndex = 6, Enabled = !found.IsManager };
        var secondaryDevices = new Button { Left = 16, Top = 290, Width = 150, Text = "附属设备", AccessibleName = "附属设备", TabIndex = 7 };
        var transferVip = new Button { Left = 180, Top = 290, Width = 150, Text = "VIP转移", AccessibleName = "VIP转移", TabIndex = 8 };
        dialog.Controls.Add(transferVip);
        // The transfer dialog gets this dialog as owner and the value of found at click time.
        transferVip.Click += (_, _) => ShowManagerVipTransfer(dialog, found);
        var close = new Button { Left = 406, Top = 344, Width = 120, Text = "关闭", AccessibleName = "关闭", TabIndex = 6 };
        dialog.Controls.AddRange([
            info,
            new Label { Left = 16, Top = 188, Width = 90, Text = "开通时长", TabStop = false },
            durations,
            new Label { Left = 320, Top = 188, Width = 90, Text = "自定义天数", TabStop = false },
            customDays,
            vip,
            reset,
            cancelVip,
            delete,
            secondaryDevices,
            close
        ]);

        // busy is set just before each request and cleared in its UI-thread continuation; while it
        // is true the FormClosing handler cancels any close, so the dialog stays open until the
        // reply is handled.
        bool busy = false;
        dialog.FormClosing += (_, eventArgs) => eventArgs.Cancel = busy;
        vip.Click += (_, _) =>
        {
            // Trace: with 一个月 chosen and the custom box empty the result is ("一个月", "extend", 30);
            // typing 45 gives ("自定义45天", "extend", 45) whatever the combo box shows; typing 0 or
            // letters gives null.
            var selected = VipDurationWithCustomDays(VipDurationChoices()[durations.SelectedIndex], customDays.Text);
            // A null result means the custom text was rejected, so the manager is told the range
            // and focus returns to the custom box.
            if (selected is not { } vipDuration)
            {
                MessageBox.Show(dialog, "自定义天数必须是1到3650之间的整数。", "开通时长非法", MessageBoxButtons.OK, MessageBoxIcon.Information);
                customDays.Focus();
                return;
            }
            if (MessageBox.Show(dialog, "确认为 " + found.Username + " 开通 " + vipDuration.Label + "？", "确认操作", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            busy = true;
            // The continuation is passed through BeginInvoke on the main form, which posts the
            // result handling to that form's UI thread before any control or the found variable is
            // touched.
            ManagerVipUpdateWithResultAsync(found, vipDuration.Mode, vipDuration.Days).ContinueWith(task => BeginInvoke(() =>
            {
                try
                {
                    // busy is cleared before anything else in the callback so the dialog can close
                    // even if a later step throws.
                    busy = false;
                    if (task.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException of the faulted task so
                        // the message shown is the inner failure.
                        MessageBox.Show(dialog, task.Exception?.GetBaseException().Message ?? "开通失败。", "开通失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var extension = task.Result;
                    // The reply counts as success only when Success is set and a user object came
                    // back; otherwise the server's message is shown and found is left as it was.
                    if (!extension.Success || extension.User is null) MessageBox.Show(dialog, extension.Message, "开通失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                    {
                        // On success the returned user replaces found, the info list is redrawn,
                        // the signed-in session is updated when it is the same account, and the
                        // main list is refreshed.
                        found = extension.User;
                        fillInfo();
                        ApplyManagerVipUpdateToCurrentSession(extension.User);
                        RefreshMineList(false);
                        MessageBox.Show(dialog, extension.Message, "开通完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception error) { ShowException(error); }
            }));
        };
        // Cancelling goes through the same update request as granting, with mode "cancel" and 0
        // days.
        cancelVip.Click += (_, _) =>
        {
            if (MessageBox.Show(dialog, "确认取消 " + found.Username + " 的VIP？", "确认取消VIP", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            busy = true;
            // The same pattern as the grant handler: the reply is posted to the UI thread, busy is
            // cleared, and only a successful reply with a user updates found.
            ManagerVipUpdateWithResultAsync(found, "cancel", 0).ContinueWith(task => BeginInvoke(() =>
            {
                try
                {
                    busy = false;
                    if (task.IsFaulted)
                    {
                        MessageBox.Show(dialog, task.Exception?.GetBaseException().Message ?? "取消失败。", "取消VIP失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var cancel = task.Result;
                    if (!cancel.Success || cancel.User is null) MessageBox.Show(dialog, cancel.Message, "取消VIP失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                    {
                        found = cancel.User;
                        fillInfo();
                        ApplyManagerVipUpdateToCurrentSession(cancel.User);
                        RefreshMineList(false);
                        MessageBox.Show(dialog, cancel.Message, "取消完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                catch (Exception error) { ShowException(error); }
            }));
        };
        reset.Click += (_, _) =>
        {
            // A null result from the prompt ends the handler without a request and without
            // touching busy.
            string? temporaryPassword = PromptForTemporaryPassword(dialog, found.Username);
            if (temporaryPassword is null) return;
            busy = true;
            ManagerResetPasswordWithResultAsync(found, temporaryPassword).ContinueWith(task => BeginInvoke(() =>
            {
                try
                {
                    busy = false;
                    if (task.IsFaulted)
                    {
                        MessageBox.Show(dialog, task.Exception?.GetBaseException().Message ?? "重置密码失败。", "重置密码失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    var reset = task.Result;
                    if (!reset.Success || reset.User is null)
                    {
                        MessageBox.Show(dialog, reset.Message, "重置密码失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // A reset only refreshes found and the info list; unlike the VIP handlers it
                    // leaves the session and the main list alone.
                    found = reset.User;
                    fillInfo();
                    MessageBox.Show(dialog, reset.Message, "重置完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception error) { ShowException(error); }
            }));
        };
        delete.Click += (_, _) =>
        {
            var confirm = MessageBox.Show(dialog, "删除用户 " + found.Username + "？此操作不可撤销。", "确认删除用户", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (confirm != DialogResult.OK)
                return;
            busy = true;
            ManagerDeleteWithResultAsync(found).ContinueWith(task => BeginInvoke(() =>
            {
                try
                {
                    busy = false;
                    // A fault and an unsuccessful result share one branch; Result is read only
                    // when the task did not fault, since reading it on a faulted task would throw.
                    if (task.IsFaulted || !task.Result.Success)
                    {
                        MessageBox.Show(dialog, task.IsFaulted ? task.Exception?.GetBaseException().Message ?? "删除失败。" : task.Result.Message, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    MessageBox.Show(dialog, "用户 " + found.Username + " 已删除。");
                    // After a deletion the dialog closes with a Cancel result.
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                }
                catch (Exception error) { ShowException(error); }
            }));
        };
        close.Click += (_, _) => dialog.Close();
        // The button starts the secondary-device dialog without awaiting it, while the context
        // menu entry below awaits the same call.
        secondaryDevices.Click += (_, _) => ShowManagerSecondaryDevicesDialogAsync(dialog, found);

        // The menu is disposed when this method returns, which is only after ShowDialog has ended.
        using var contextMenu = new DialogContextMenu();
        contextMenu.Items.Add("附属设备").Click += async (_, _) => await ShowManagerSecondaryDevicesDialogAsync(dialog, found);
        info.ContextMenuStrip = contextMenu;

        // Escape is routed through the shared handler that closes the dialog; closing is still
        // cancelled while busy is true.
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) => durations.Focus();
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Shows a modal dialog for the secondary devices of target. The login generation and signed-in
    /// account are read once at entry, and every refresh, timed refresh and open check compares
    /// against them, so work started under an earlier login stops once the account changes.
    /// </summary>
    private async Task ShowManagerSecondaryDevicesDialogAsync(Form owner, ManagerUser target)
    {
        int generation = Volatile.Read(ref _accountLoginGeneration);
        string ownerAccount = _userSession?.Username ?? "";
        using var dialog = new CommandKeyForm { Text = "管理附属设备", Width = 660, Height = 470, StartPosition = FormStartPosition.CenterParent };
        var summary = new Label { Left = 16, Top = 16, Width = 610, Height = 65, Text = "正在查询主账号剩余时长。", AccessibleName = "主账号时长", TabIndex = 0 };
        var list = new ListBox { Left = 16, Top = 85, Width = 610, Height = 220, AccessibleName = "附属设备列表", TabIndex = 1 };
        // Open starts disabled; only refreshUi turns it on, after the ownership and slot checks
        // pass.
        var open = new Button { Left = 16, Top = 315, Width = 150, Text = "开通负数设备", AccessibleName = "开通负数设备", Enabled = false, TabIndex = 2 };
        var refresh = new Button { Left = 176, Top = 315, Width = 120, Text = "刷新状态", AccessibleName = "刷新状态", TabIndex = 3 };
        var edit = new Button { Left = 306, Top = 315, Width = 120, Text = "更换平台", AccessibleName = "更换平台", Enabled = false, TabIndex = 4 };
        var cancel = new Button { Left = 436, Top = 315, Width = 120, Text = "取消设备", AccessibleName = "取消设备", Enabled = false, TabIndex = 5 };
        var status = new Label { Left = 16, Top = 355, Width = 610, Height = 36, AccessibleName = "状态" };
        var close = new Button { Left = 506, Top = 395, Width = 120, Text = "关闭", AccessibleName = "关闭", TabIndex = 6 };
        dialog.Controls.AddRange([summary, list, open, refresh, edit, cancel, status, close]);

        // items holds cloned JSON device entries in the same order as the list box rows, so a row
        // index is also an index into items.
        var items = new List<JsonElement>();
        bool busy = false;
        JsonElement opening = default;

        // 账号切换后，旧弹窗的刷新请求不再执行。
        Task refreshGenerationAsync(string? message, int generation)
        {
            // The generation argument is compared with the current login generation; a mismatch or
            // a disposed dialog returns a completed task, so callers can await it and no request
            // is sent.
            if (dialog.IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration)) return Task.CompletedTask;
            return refreshAsync(message);
        }

        void UpdateSelectedState()
        {
            // A selection counts only when it also indexes into items, which keeps edit and cancel
            // off if the rows and items ever differ in length.
            bool hasSelection = list.SelectedIndex >= 0 && list.SelectedIndex < items.Count;
            edit.Enabled = !busy && hasSelection;
            cancel.Enabled = !busy && hasSelection;
            refresh.Enabled = !busy;
        }

        void refreshUi(string message)
        {
            // The selected row index is kept across the rebuild and restored when it still fits,
            // so after an action the cursor stays on the same row position.
            var selected = list.SelectedIndex;
            list.Items.Clear();
            list.Items.AddRange(items.Select(device => (object)ManagerSecondaryDeviceText(device)).ToArray());
            if (selected >= 0 && selected < list.Items.Count) list.SelectedIndex = selected;
            // 设备弹窗绑定自己的 generation；当前账号可继续，原账号禁用，
            // 避免用户快速切账号后仍可点“开通”把原账号数据写入新会话窗口。
            bool currentViewBelongsToThisDialog = !string.IsNullOrWhiteSpace(ownerAccount) &&
                ownerAccount.Equals(_userSession?.Username, StringComparison.OrdinalIgnoreCase) &&
                generation == Volatile.Read(ref _accountLoginGeneration);
            // Opening needs all of: this dialog still belongs to the signed-in account and login
            // generation, target is allowed to open devices, and a slot is free at the current UTC
            // time in Unix seconds.
            open.Enabled = currentViewBelongsToThisDialog && ManagerSecondaryDeviceCanOpen(target) && ManagerSecondaryDeviceSlotAvailable(target, items, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            UpdateSelectedState();
            status.Text = message;
        }

        async Task<bool> refreshAsync(string? message)
        {
            // Returns false without a request when the dialog is gone or the login has moved on.
            if (dialog.IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration)) return false;
            try
            {
                var response = await ManagerSecondaryDevicesQueryAsync(target);
                // Checked again after the await, because the dialog may have closed or the login
                // changed while the request was in flight.
                if (dialog.IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration)) return false;
                // A missing or false ok field becomes an exception carrying the server message, or
                // a default text, so it reaches the same catch block as transport errors.
                if (!response.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) throw new InvalidOperationException(response.TryGetProperty("message", out var msg) ? msg.GetString() ?? "查询失败。" : "查询失败。");
                // serverExpireAtMs is in milliseconds and is divided down to whole seconds, so
                // 90500 becomes 90; a missing field gives 0.
                long serverSeconds = response.TryGetProperty("serverExpireAtMs", out var serverMs) ? serverMs.GetInt64() / 1000 : 0;
                bool offline = ManagerSecondaryDeviceServerIsOffline(response);
                // When the server is reported offline the summary gets 0 as the server time, while
                // validUntil is still computed from serverSeconds.
                long serverNow = offline ? 0 : serverSeconds;
                long localNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long validUntil = ManagerSecondaryDeviceValidUntil(response, serverSeconds, localNow);
                summary.Text = ManagerSecondaryDeviceSummary(response, serverNow, localNow, offline);
                items.Clear();
                // Each device is cloned so it stays readable after the response it came from is
                // released; a missing or non-array field leaves items empty.
                if (response.TryGetProperty("secondaryAccounts", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var device in arr.EnumerateArray()) items.Add(device.Clone());
                // A caller message wins; otherwise the status says there are no devices or gives
                // the loaded count, for example 3 devices gives "已加载 3 台附属设备。".
                refreshUi(message ?? (items.Count == 0 ? "没有附属设备。" : "已加载 " + items.Count + " 台附属设备。"));
                // 服务端会在下一次绝对时间点把容量归零；因此本机也排一个刷新点，而不等下一次人工查询。
                DateTimeOffset? nextBoundary = ManagerSecondaryDeviceNextBoundary(items, validUntil, localNow);
                // A null boundary means no timed refresh is scheduled.
                if (nextBoundary is not null)
                {
                    // The continuation runs on the UI synchronization context captured here, so
                    // the follow-up refresh touches controls on the UI thread; it rechecks
                    // disposal and generation because the dialog may have closed during the wait.
                    _ = Task.Delay(ManagerSecondaryDeviceBoundaryDelayMs(nextBoundary.Value)).ContinueWith(_ =>
                    {
                        if (!dialog.IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration)) _ = refreshGenerationAsync("容量周期已推进。", generation);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
                return true;
            }
            catch (Exception error)
            {
                // 只把“服务端确实无法授权/账号不可用”的失败升级为回到登录页；
                // 其它收尾错误不得覆盖用户正在新开始的登录流程。
                bool shouldReturnToLogin = ManagerApiService.IsExplicitPermissionError(error);
                // The error is shown only while the dialog still exists.
                if (!dialog.IsDisposed) ShowException(error);
                // Logging out and reopening the login page also requires the generation captured
                // at entry to still be current, so a late failure cannot end a newer login.
                if (shouldReturnToLogin && generation == Volatile.Read(ref _accountLoginGeneration))
                {
                    Logout(clearSession: true);
                    await ShowLoginDialogAsync(this);
                }
                return false;
            }
        }

        open.Click += async (_, _) =>
        {
            // Nothing happens without a selected row.
            if (list.SelectedIndex < 0) return;
            JsonElement selected = items[list.SelectedIndex];
            string deviceId = selected.GetProperty("id").GetString() ?? "";
            // presetOpen decides both the confirm text and the value sent: -1 when target may open
            // devices, otherwise 1.
            bool presetOpen = ManagerSecondaryDeviceCanOpen(target);
            string message = presetOpen ? "确认为该固定设备开通负数时长？" : "确认为该设备开通1天？";
            if (MessageBox.Show(dialog, message, "开通附属设备", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            busy = true;
            try
            {
                ManagerVipExtensionResult result = await ManagerSecondaryDeviceExtendAsync(target, deviceId, presetOpen ? -1 : 1);
                // An unsuccessful result is turned into an exception so its message goes through
                // the same ShowException path as transport errors, and the finally block still
                // clears busy.
                if (!result.Success) throw new InvalidOperationException(result.Message);
                await refreshGenerationAsync("操作完成。", generation);
            }
            catch (Exception error) { ShowException(error); }
            finally { busy = false; UpdateSelectedState(); }
        };
        edit.Click += async (_, _) =>
        {
            // With no selection the platform picker is skipped and choice stays null; a null
            // choice skips the update but still runs a refresh with no caller message.
            SecondaryPlatformUpdateResult? choice = list.SelectedIndex < 0
                ? null
                : await openPlatformSelectionAsync(dialog, items[list.SelectedIndex]);
            bool handled = choice is not null;
            if (choice is not null)
                await ExecuteSecondaryPlatformUpdateAsync(dialog, target, items[list.SelectedIndex], choice);
            await refreshGenerationAsync(handled ? choice!.Message : null, generation);
        };
        cancel.Click += async (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            JsonElement selected = items[list.SelectedIndex];
            // Only the exact value macos gets the Mac wording; any other value, including an empty
            // one, gets the Windows wording.
            string platform = selected.GetProperty("applyPlatform").GetString() ?? "";
            string message = platform == "macos"
                ? "确认取消该 Mac 端设备？对应Mac登录会立即失效。"
                : "确认取消该 Windows 端设备？对应 Windows 登录会立即失效。";
            if (MessageBox.Show(dialog, message, "取消附属设备", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            busy = true;
            try
            {
                // A device with a null id is sent as an empty string.
                ManagerDeleteResult result = await ManagerSecondaryDeviceCancelAsync(target, selected.GetProperty("id").GetString() ?? "");
                if (!result.Success) throw new InvalidOperationException(result.Message);
                await refreshGenerationAsync("设备已取消。", generation);
            }
            catch (Exception error) { ShowException(error); }
            finally { busy = false; UpdateSelectedState(); }
        };
        // busy is held around the refresh so the buttons disable and the dialog cannot close
        // mid-request, then the button states are recomputed.
        refresh.Click += async (_, _) => { busy = true; await refreshGenerationAsync("正在刷新。", generation); busy = false; UpdateSelectedState(); };
        list.SelectedIndexChanged += (_, _) => UpdateSelectedState();
        close.Click += (_, _) => dialog.Close();
        dialog.FormClosing += (_, e) => e.Cancel = busy;

        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        // The first load runs when the dialog is shown, under busy, so the form exists before
        // controls are filled.
        dialog.Shown += async (_, _) =>
        {
            busy = true;
            await refreshGenerationAsync(null, generation);
            busy = false;
            UpdateSelectedState();
        };
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Shows the signed-in manager's own grant history one page at a time, appending each page and
    /// letting an entry open the user details dialog.
    /// </summary>
    private void ShowManagerHistoryDialog(Form owner)
    {
        using var dialog = new CommandKeyForm { Text = "我的开通历史", Width = 780, Height = 420, StartPosition = FormStartPosition.CenterParent };
        var history = new ListBox
        {
            Left = 16,
            Top = 16,
            Width = 730,
            Height = 270,
            AccessibleName = "我的开通历史",
            TabIndex = 0,
            HorizontalScrollbar = true
        };
        var details = new Button { Left = 16, Top = 306, Width = 150, Text = "查看用户", AccessibleName = "查看用户", TabIndex = 1, Enabled = false };
        var next = new Button { Left = 186, Top = 306, Width = 150, Text = "加载历史", AccessibleName = "加载历史", TabIndex = 2 };
        var close = new Button { Left = 356, Top = 306, Width = 150, Text = "关闭", AccessibleName = "关闭", TabIndex = 3 };
        dialog.Controls.AddRange([history, details, next, close]);

        // items accumulates every loaded page in display order, and nextOffset is the offset the
        // server returned for the following page.
        var items = new List<ManagerVipHistoryItem>();
        int nextOffset = 0;
        bool busy = false;
        dialog.FormClosing += (_, eventArgs) => eventArgs.Cancel = busy;
        next.Click += async (_, _) => await loadAsync(false);
        // Details, double-click and Enter all open the selected entry; with nothing selected they
        // pass null, which loadSelectedUserAsync ignores.
        details.Click += async (_, _) => await loadSelectedUserAsync(history.SelectedIndex < 0 ? null : items[history.SelectedIndex]);
        history.DoubleClick += async (_, _) => await loadSelectedUserAsync(history.SelectedIndex < 0 ? null : items[history.SelectedIndex]);
        history.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops Enter from also being handled as a key press by the list
                // box.
                eventArgs.SuppressKeyPress = true;
                await loadSelectedUserAsync(history.SelectedIndex < 0 ? null : items[history.SelectedIndex]);
            }
        };
        close.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        // The first page is loaded with reset true once the dialog is visible.
        dialog.Shown += async (_, _) => await loadAsync(true);
        // The local functions below are in scope throughout the method, so the handlers wired
        // above can call them.
        dialog.ShowDialog(owner);

        async Task loadAsync(bool reset)
        {
            // Without a session, or while another load or lookup is running, the call returns at
            // once, so repeated clicks do not overlap.
            if (_userSession is null || busy) return;
            busy = true;
            next.Enabled = false;
            string ownerAccount = _userSession.Username;
            int generation = Volatile.Read(ref _accountLoginGeneration);
            try
            {
                // A reset drops everything loaded so far and restarts at offset 0.
                if (reset)
                {
                    items.Clear();
                    nextOffset = 0;
                }
                // The request reads nextOffset when it runs, which is the offset stored by the
                // previous page.
                var page = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerVipHistoryAsync(current, nextOffset, cancellation));
                // The page is dropped if the dialog closed, the login generation moved, the policy
                // rejects the current account against the captured one, or no page came back.
                if (dialog.IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration) || !AccountWindowStatusPolicy.CanLoadManagerSidebarHistory(_userSession?.Username, ownerAccount) || page is null) return;
                items.AddRange(page.Items);
                // Trace: a first page of 20 entries with NextOffset 20 and HasMore true leaves 20
                // rows and enables the load button; the next click requests offset 20 and appends.
                nextOffset = page.NextOffset;
                // The whole list is rebuilt from items between BeginUpdate and EndUpdate, so it
                // repaints once instead of per row.
                history.BeginUpdate();
                history.Items.Clear();
                foreach (var item in items) history.Items.Add(ManagerVipHistoryText(item));
                history.EndUpdate();
                details.Enabled = items.Count > 0;
                next.Enabled = page.HasMore;
            }
            catch (Exception error)
            {
                // 只在窗口与会话仍匹配时提示错误，不因鉴权错误注销当前登录。
                next.Enabled = !reset && items.Count > 0;
                // Errors are shown only while the dialog, login generation and account still
                // match; the load button stays usable after a failed later page but not after a
                // failed reset.
                if (!dialog.IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration) && AccountWindowStatusPolicy.CanLoadManagerSidebarHistory(_userSession?.Username, ownerAccount)) ShowException(error);
            }
            finally { busy = false; }
        }
        // Looks up the full user behind a history entry by phone and user ID and opens the details
        // dialog for it.
        async Task loadSelectedUserAsync(ManagerVipHistoryItem? wanted)
        {
            if (_userSession is null || wanted is null || busy) return;
            busy = true;
            string ownerAccount = _userSession.Username;
            int generation = Volatile.Read(ref _accountLoginGeneration);
            try
            {
                var user = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerLookupUserAsync(current, wanted.Phone, wanted.UserId, cancellation));
                if (dialog.IsDisposed || generation != Volatile.Read(ref _accountLoginGeneration) || !AccountWindowStatusPolicy.CanLoadManagerSidebarHistory(_userSession?.Username, ownerAccount) || user is null) return;
                // ShowManagerUserDialog is modal and returns only when it closes, so busy stays
                // true and further loads are ignored until then.
                ShowManagerUserDialog(dialog, user);
            }
            catch (Exception error)
            {
                // 只提示本次请求失败，不因鉴权错误注销当前登录。
                if (!dialog.IsDisposed && generation == Volatile.Read(ref _accountLoginGeneration) && AccountWindowStatusPolicy.CanLoadManagerSidebarHistory(_userSession?.Username, ownerAccount)) ShowException(error);
            }
            finally { busy = false; }
        }
    }
    // 被修改的若是当前登录账号，也要更新本机会话；
    // 否则状态视图和账号菜单仍保留旧 VIP 数据。
    private void ApplyManagerVipUpdateToCurrentSession(ManagerUser updated)
    {
        UserSession? current = _userSession;
        // The update applies only when the signed-in username matches either the updated username
        // or phone, ignoring case; with no session or no match nothing changes.
        if (current is null || !string.Equals(current.Username, updated.Username, StringComparison.OrdinalIgnoreCase) && !string.Equals(current.Username, updated.Phone, StringComparison.OrdinalIgnoreCase)) return;
        // The with expression produces a copy of the session with only the VIP flag, expiry and
        // normalized VIP text replaced.
        var next = current with
        {
            IsVip = updated.IsVip,
            VipExpireAt = updated.VipExpireAt,
            VipText = AccountSessionPolicy.NormalizeVipStatusText(updated.VipText)
        };
        // The new session is stored, persisted and shown in the main list, in that order.
        _userSession = next;
        PersistUserSession(next);
        RefreshMineList(false);
    }
    /// <summary>
    /// Fixed grant options; extend entries carry a day count with months counted as 30 days and
    /// years as 365, while the last entry uses forever mode with 0 days.
    /// </summary>
    private static (string Label, string Mode, int Days)[] VipDurationChoices()
    {
        return [
            ("5天", "extend", 5),
            ("10天", "extend", 10),
            ("20天", "extend", 20),
            ("一个月", "extend", 30),
            ("两个月", "extend", 60),
            ("三个月", "extend", 90),
            ("四个月", "extend", 120),
            ("五个月", "extend", 150),
            ("六个月", "extend", 180),
            ("七个月", "extend", 210),
            ("八个月", "extend", 240),
            ("九个月", "extend", 270),
            ("十个月", "extend", 300),
            ("11个月", "extend", 330),
            ("一年", "extend", 365),
            ("两年", "extend", 730),
            ("三年", "extend", 1095),
            ("四年", "extend", 1460),
            ("五年", "extend", 1825),
            ("永久VIP", "forever", 0)
        ];
    }
    // 自定义天数限定为 1至3650。
    private static (string Label, string Mode, int Days)? VipDurationWithCustomDays((string Label, string Mode, int Days) selected, string? customDaysText)
    {
        // A null text is treated as empty and surrounding spaces are trimmed, so an empty box
        // keeps the selected option.
        string text = (customDaysText ?? "").Trim();
        if (string.IsNullOrEmpty(text)) return selected;
        // NumberStyles.None rejects signs, inner spaces, group separators and decimals, so -5,
        // 1,000 and 2.5 all fail; 3650 passes and 3651 returns null.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int days) || days is < 1 or > 3650)
            return null;
        // Custom days always use extend mode, so they can never produce the forever grant.
        return ($"自定义{days}天", "extend", days);
    }
    /// <summary>
    /// Opens the login page with false as its second argument, awaiting it as a task.
    /// </summary>
    private Task ShowLoginDialogAsync(Form? owner = null) => ShowLoginPageAsync(owner, false);

    /// <summary>
    /// Shows a modal list of login device choices and returns the Id of the confirmed choice, or
    /// null when the dialog is cancelled or closed any other way.
    /// </summary>
    private string? ChooseLoginDevice(Form owner, LoginDeviceSelectionRequired selection)
    {
        using var page = new CommandKeyForm
        {
            Text = "选择登录设备",
            Width = 560,
            Height = 390,
            StartPosition = FormStartPosition.CenterParent
        };
        // Three rows: an auto-sized label, the list taking all remaining height, and an auto-sized
        // button row.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // A maximum width with zero height lets the label wrap to as many lines as the text needs.
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(510, 0),
            Text = "登录账号：" + selection.Account + "\n请选择这台设备的登录身份。选择已占用的名额会让原设备下线，另一平台不受影响。"
        });
        var list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "登录设备" };
        // List rows are added in the order of Choices, so a row index maps straight to a choice.
        list.Items.AddRange(selection.Choices.Select(choice => (object)choice.Label).ToArray());
        layout.Controls.Add(list);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        // Confirm stays disabled until a row is selected.
        var confirm = new Button { Text = "登录所选设备", AutoSize = true, Enabled = false };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([confirm, cancel]);
        layout.Controls.Add(buttons);
        page.Controls.Add(layout);

        string? selectedId = null;
        list.SelectedIndexChanged += (_, _) => confirm.Enabled = list.SelectedIndex >= 0;
        confirm.Click += (_, _) =>
        {
            if (list.SelectedIndex < 0) return;
            selectedId = selection.Choices[list.SelectedIndex].Id;
            page.DialogResult = DialogResult.OK;
            page.Close();
        };
        // AcceptButton lets Enter trigger confirm, and CancelButton lets the cancel button's
        // Cancel result close the page.
        page.AcceptButton = confirm;
        page.CancelButton = cancel;
        page.SetCommandKeyHandler(keys => CloseDialogOnEscape(page, keys));
        ApplyTheme(page);
        page.Shown += (_, _) => list.Focus();
        // selectedId is set only in the confirm handler, so any result other than OK returns null.
        return page.ShowDialog(owner) == DialogResult.OK ? selectedId : null;
    }
}
