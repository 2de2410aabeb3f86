/*
 * Two modal dialogs let a manager act on a user found by an earlier lookup. The first dialog
 * offers reset password, VIP changes, delete and secondary devices. A local busy flag blocks
 * keystrokes and closing while a server request is in flight. On its first click, the VIP button
 * rebuilds that same dialog in place as a duration panel. The devices dialog loads the user's
 * secondary device slots and can create, change the platform of, or cancel a slot, rechecking the
 * login generation and username after every await so results from a changed session are dropped.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// The reset, VIP and delete buttons are disabled for a user whose IsManager is true, and the
    /// delete and VIP handlers check IsManager again themselves. found is a captured local that the
    /// VIP handler replaces with the server's returned user, so later clicks and RefreshFound see
    /// the updated record.
    /// </summary>
    private async Task ShowDeleteManagerUserDialogAsync(ManagerUser found)
    {
        using var dialog = ModernDialog("删除用户", 560, 310);
        var info = new TextBox
        {
            Left = 20,
            Top = 20,
            Width = 500,
            Height = 62,
            Multiline = true,
            ReadOnly = true,
            AccessibleName = "用户消息",
            Text = found.ManagerInfo
        };
        Button reset = new() { Left = 20, Top = 108, Width = 240, Text = "重置密码" };
        Button cancelVip = new() { Left = 280, Top = 108, Width = 240, Text = found.IsManager ? "不能取消管理员VIP" : "取消VIP" };
        reset.Enabled = !found.IsManager;
        cancelVip.Enabled = !found.IsManager;
        var delete = new Button { Left = 20, Top = 164, Width = 500, Height = 42, Text = found.IsManager ? "不能删除管理员" : "删除此用户" };
        delete.Enabled = !found.IsManager;
        var devices = new Button { Left = 20, Top = 218, Width = 500, Height = 42, Text = "附属设备" };
        // busy is true only while a server call runs; vipPanel makes the switch to the VIP panel
        // happen once.
        bool busy = false;
        bool vipPanel = false;
        void RefreshFound() => info.Text = found.ManagerInfo;
        dialog.KeyPreview = true;
        // KeyPreview lets the form see keys before its controls, so suppressing them while busy
        // keeps Enter and Escape from reaching the accept or cancel buttons mid-request.
        dialog.KeyDown += (_, e) => { if (busy) e.SuppressKeyPress = true; };
        dialog.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        reset.Click += (_, _) => ShowResetManagerUserPasswordDialog(found);
        devices.Click += async (_, _) => await ShowManagerSecondaryDevicesDialogAsync(dialog, found);
        delete.Click += async (_, _) =>
        {
            // The confirmation defaults to its second button (Cancel), so a stray Enter does not
            // delete.
            if (busy || found.IsManager
                || ThemedMessageBox.Show(dialog, $"确定删除 {found.Nickname}（{found.Phone}）吗？账号及关联资料将删除，原登录会话将失效，此操作不可恢复。",
                         "删除用户", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            busy = true;
            // Controls are not re-enabled afterwards, because the dialog closes on both success
            // and failure.
            foreach (Control control in dialog.Controls) control.Enabled = false;
            try
            {
                var status = await ExecuteAuthenticatedRequestAsync((current, cancellation) =>
                    _apiClient.ManagerDeleteUserAsync(current, found, cancellation));
                // A null status is turned into an exception so the catch branch reports it; an
                // empty or whitespace status falls back to a generic success message.
                if (status == null) throw new InvalidOperationException("请重新登录后再操作。");
                ThemedMessageBox.Show(dialog, string.IsNullOrWhiteSpace(status) ? "用户已删除。" : status,
                    "删除用户", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            catch (Exception exception)
            {
                ThemedMessageBox.Show(dialog, exception.Message + Environment.NewLine + "请重新查询用户后再操作。",
                    "删除失败", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            finally { busy = false; }
            // Close runs after finally has cleared busy; while busy were still true, the
            // FormClosing handler would cancel it.
            dialog.Close();
        };
        // The first click makes no server call: it swaps the dialog's controls for the VIP panel
        // and attaches a second click handler to cancelVip. Later clicks return here at once and
        // are served by that second handler.
        cancelVip.Click += async (_, _) =>
        {
            if (vipPanel) return;
            vipPanel = true;
            // Open sends action "create" with 7, 30 or 90 days from the duration buttons, or
            // "cancel" with 0 days after a confirmation.
            async Task Open(string action, int days)
            {
                if (busy || action == "cancel" && found.IsManager) return;
                if (action == "cancel" && ThemedMessageBox.Show(dialog, $"确定取消 {found.Nickname}（{found.Phone}）的VIP吗？会员资格将立即失效。",
                        "取消VIP", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                    return;
                busy = true;
                foreach (Control control in dialog.Controls) control.Enabled = false;
                bool close = false;
                try
                {
                    var manager = await ExecuteAuthenticatedRequestAsync((current, cancellation) =>
                        _apiClient.ManagerOpenVipAsync(current, found, action, days, cancellation));
                    if (manager == null) throw new InvalidOperationException("请重新登录后再操作。");
                    // The returned user must have the same Id and Phone as found; otherwise the
                    // error path runs and the dialog closes.
                    if (manager.Id != found.Id || manager.Phone != found.Phone) throw new InvalidOperationException("用户身份已变化，请重新查询。");
                    // found is replaced before RefreshFound, so the info box and the message below
                    // show the new VIP text; the same user object is passed to
                    // ApplyManagerVipUpdateToCurrentSession.
                    found = manager;
                    ApplyManagerVipUpdateToCurrentSession(manager);
                    RefreshFound();
                    ThemedMessageBox.Show(dialog, (action == "cancel" ? "已取消VIP。" : "VIP开通成功。") + Environment.NewLine
                        + $"{found.Nickname}（{found.Phone}）{Environment.NewLine}{found.VipText}{Environment.NewLine}{found.VipRemainingText}",
                        "会员管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exception)
                {
                    // After any failure the dialog closes once busy is cleared, since what it
                    // shows may no longer match the server; on success it stays open and focus
                    // returns to the info box.
                    close = true;
                    ThemedMessageBox.Show(dialog, exception.Message + Environment.NewLine + "请重新查询用户后再操作。",
                        "操作失败", MessageBoxButtons.OK, MessageBoxIcon.None);
                }
                finally
                {
                    busy = false;
                    foreach (Control control in dialog.Controls) control.Enabled = true;
                    // The loop above enables every control, so the three action buttons are set
                    // again from found.IsManager afterwards.
                    reset.Enabled = cancelVip.Enabled = delete.Enabled = !found.IsManager;
                }
                if (close) dialog.Close(); else info.Focus();
            }
            Button weekly = new() { Left = 20, Top = 170, Width = 155, Height = 38, Text = "开周卡" };
            Button monthly = new() { Left = 187, Top = 170, Width = 155, Height = 38, Text = "开月卡" };
            Button quarterly = new() { Left = 355, Top = 170, Width = 165, Height = 38, Text = "开季卡" };
            var prompt = new Label { Left = 20, Top = 122, Width = 500, Height = 36, Text = "新开才会跳出选择，续期不会。" };
            cancelVip.Dock = DockStyle.None;
            // The panel holds only info, the prompt, the three duration buttons and cancelVip; the
            // other buttons are removed from the form.
            dialog.Controls.Clear();
            dialog.Controls.AddRange([info, prompt, weekly, monthly, quarterly, cancelVip]);
            // This zero-size button only exists to serve as the panel's CancelButton for Escape.
            var close = new Button { Left = 0, Top = 0, Width = 0, Height = 0 };
            dialog.Controls.Add(close);
            dialog.CancelButton = close;
            weekly.Click += async (_, _) => await Open("create", 7);
            monthly.Click += async (_, _) => await Open("create", 30);
            quarterly.Click += async (_, _) => await Open("create", 90);
            // cancelVip becomes a full-width bar 56 pixels above the bottom of the client area.
            cancelVip.Top = delete.Top = dialog.ClientSize.Height - 56;
            cancelVip.Left = delete.Left = 20;
            cancelVip.Width = delete.Width = 500;
            delete.Height = 38;
            cancelVip.Click += async (_, _) => await Open("cancel", 0);
            reset.Enabled = cancelVip.Enabled = delete.Enabled = !found.IsManager;
        };
        dialog.Controls.Add(info); dialog.Controls.Add(reset); dialog.Controls.Add(cancelVip); dialog.Controls.Add(delete); dialog.Controls.Add(devices);
        // Enter clicks reset, which opens the password dialog; the Shown handler also gives reset
        // the initial focus.
        dialog.AcceptButton = reset;
        dialog.Shown += (_, _) => reset.Focus();
        ThemeDialogControlsForDarkMode(dialog);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// generation and ownerAccount record the login when the dialog opens. ContextCurrent compares
    /// both against the live values, the username case-insensitively, so after a re-login or
    /// account switch, actions are disabled and late responses are ignored.
    /// </summary>
    private async Task ShowManagerSecondaryDevicesDialogAsync(CommandKeyForm parent, ManagerUser target)
    {
        long generation = Volatile.Read(ref _accountLoginGeneration);
        string ownerAccount = _userSession?.Username ?? "";
        var items = new List<JsonElement>();
        var list = new ListBox { Left = 18, Top = 18, Width = 582, Height = 215, AccessibleName = "附属名额列表" };
        var summary = new Label { Left = 20, Top = 245, Width = 580, Height = 28 };
        var status = new Label { Left = 20, Top = 275, Width = 580, Height = 26 };
        var open = new Button { Left = 20, Top = 318, Width = 186, Height = 42, Text = "开通负数设备" };
        var edit = new Button { Left = 216, Top = 318, Width = 186, Height = 42, Text = "更换平台" };
        var cancel = new Button { Left = 412, Top = 318, Width = 188, Height = 42, Text = "取消名额", ForeColor = ThemeSelectedText, BackColor = ThemeDanger, FlatStyle = FlatStyle.Flat };
        var refresh = new Button { Left = 14, Top = 14, Width = 160, Height = 38, Text = "刷新", Visible = false };
        var close = new Button { Left = 452, Top = 378, Width = 148, Height = 38, Text = "关闭" };
        using var dialog = ModernDialog("附属设备", 620, 434);
        dialog.AccessibleName = "主设备附属设备列表";
        dialog.KeyPreview = true;
        bool busy = false;
        // opening holds a clone of the last loaded response. Its ValueKind is Undefined until a
        // load succeeds, and it is reset at the start of each load so the open button stays off
        // meanwhile.
        JsonElement opening = default;

        bool ContextCurrent() => generation == Volatile.Read(ref _accountLoginGeneration)
            && _userSession != null && _userSession.Username.Equals(ownerAccount, StringComparison.OrdinalIgnoreCase);
        void UpdateState()
        {
            bool selected = list.SelectedIndex >= 0 && list.SelectedIndex < items.Count;
            bool current = !busy && ContextCurrent();
            // For example, with 2 slots and maxDevices 3 the button is enabled; with 3 slots it is
            // not, and it is also off when remainingDays is 0.
            open.Enabled = current && opening.ValueKind == JsonValueKind.Object
                && JsonLong(opening, "remainingDays") != 0
                && items.Count < JsonLong(opening, "maxDevices");
            // The bound against items.Count matters because an empty list shows a placeholder row
            // at index 0 with no item behind it.
            edit.Enabled = cancel.Enabled = current && selected;
            refresh.Enabled = list.Enabled = current;
            close.Enabled = !busy;
        }

        async Task LoadAsync()
        {
            if (busy || !ContextCurrent()) return;
            busy = true;
            opening = default;
            UpdateState();
            try
            {
                var session = await RequireFreshUserSessionAsync(dialog);
                // Each await is followed by a ContextCurrent check, and after the fetch also a
                // disposal check, before any control is touched.
                if (session == null || !ContextCurrent()) return;
                var data = await _apiClient.ManagerSecondaryDevicesAsync(session, target.Phone, target.Id);
                if (!ContextCurrent() || dialog.IsDisposed) return;
                items.Clear();
                list.Items.Clear();
                if (data.TryGetProperty("devices", out var devices) && devices.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in devices.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            // Clone gives an element that stays valid independently of the parsed
                            // response document.
                            items.Add(item.Clone());
                            list.Items.Add(SecondaryDeviceRow(item));
                        }
                }
                if (items.Count == 0) list.Items.Add("暂未开通附属设备");
                opening = data.Clone();
                // The summary text is reused as the hint in the platform chooser.
                summary.Text = $"主账号：{JsonText(data, "parentLabel", "")}，剩余：{JsonText(data, "remainingText", "")}；允许安卓{JsonLong(data, "androidLimit")}台、电脑{JsonLong(data, "desktopLimit")}台同时在线。";
                status.Text = $"已开通 {items.Count}/{JsonLong(data, "maxDevices")} 个附属设备。";
            }
            catch (Exception exception)
            {
                // Errors are shown only while the login context still matches; otherwise they are
                // dropped silently.
                if (ContextCurrent()) status.Text = "读取失败：" + exception.Message;
            }
            finally
            {
                busy = false;
                if (!dialog.IsDisposed) UpdateState();
            }
        }

        async Task MutateAsync(string action, string id, string platform, long expiry = 0)
        {
            if (busy || !ContextCurrent()) return;
            busy = true;
            UpdateState();
            // completed is set only after a successful call in an unchanged context. The reload
            // runs after finally has cleared busy, since LoadAsync returns at once while busy is
            // true.
            bool completed = false;
            try
            {
                var session = await RequireFreshUserSessionAsync(dialog);
                if (session == null || !ContextCurrent()) return;
                var result = await _apiClient.ManagerSecondaryDeviceMutationAsync(session, target.Phone, target.Id, action, id, platform, expiry);
                if (!ContextCurrent() || dialog.IsDisposed) return;
                completed = true;
                ThemedMessageBox.Show(dialog, JsonText(result, "message", "操作成功"), action == "create" ? "开通成功" : "操作成功",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception exception)
            {
                if (ContextCurrent())
                {
                    status.Text = "操作失败：" + exception.Message;
                    ThemedMessageBox.Show(dialog, exception.Message, action == "create" ? "开通失败" : "操作失败",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                busy = false;
                if (!dialog.IsDisposed) UpdateState();
            }
            if (completed) await LoadAsync();
        }

        // A null item means create a new slot; otherwise the chosen platform replaces that slot's
        // platform.
        async Task ChoosePlatformAsync(JsonElement? item)
        {
            if (busy || !ContextCurrent() || opening.ValueKind != JsonValueKind.Object) return;
            using var choose = new CommandKeyForm
            {
                Text = item == null ? "开通负数设备" : "更换平台",
                Width = 540,
                Height = 285,
                StartPosition = FormStartPosition.CenterParent
            };
            var hint = new Label { Left = 20, Top = 15, Width = 480, Height = 55, Text = summary.Text };
            var platform = new ComboBox { Left = 150, Top = 80, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "登录平台", TabIndex = 0 };
            platform.Items.AddRange(["安卓版", "电脑版"]);
            // Desktop is preselected only when the item's platform is "desktop"; index 1 maps back
            // to "desktop", and any other choice sends "android".
            platform.SelectedIndex = item != null && JsonText(item.Value, "platform", "") == "desktop" ? 1 : 0;
            var note = new Label { Left = 20, Top = 125, Width = 480, Height = 45, Text = "所有设备使用主账号和密码登录，附属名额另外增加，时长跟随主VIP。" };
            var confirm = new Button { Left = 360, Top = 185, Width = 140, Text = item == null ? "开通" : "保存更换", DialogResult = DialogResult.OK, TabIndex = 1 };
            var cancelChange = new Button { Left = 210, Top = 185, Width = 140, Text = "取消", DialogResult = DialogResult.Cancel, TabIndex = 2 };
            choose.Controls.AddRange([hint, new Label { Left = 20, Top = 84, Width = 120, Text = "登录平台" }, platform, note, confirm, cancelChange]);
            choose.AcceptButton = confirm;
            choose.CancelButton = cancelChange;
            choose.Shown += (_, _) => platform.Focus();
            // The expiry comes from the loaded vipExpireAt and is sent with both create and
            // update.
            long expiry = JsonLong(opening, "vipExpireAt");
            // The context is rechecked because the login can change while the chooser is open.
            if (choose.ShowDialog(dialog) == DialogResult.OK && ContextCurrent())
                await MutateAsync(item == null ? "create" : "update", item == null ? "" : JsonText(item.Value, "id", ""),
                    platform.SelectedIndex == 1 ? "desktop" : "android", expiry);
        }

        open.Click += async (_, _) => await ChoosePlatformAsync(null);
        // The index is checked against items.Count so the placeholder row cannot be edited.
        edit.Click += async (_, _) => { int index = list.SelectedIndex; if (index >= 0 && index < items.Count) await ChoosePlatformAsync(items[index]); };
        cancel.Click += async (_, _) =>
        {
            int index = list.SelectedIndex;
            if (index < 0 || index >= items.Count || busy) return;
            // The id is read before the confirmation, from the item selected at click time.
            string id = JsonText(items[index], "id", "");
            if (ThemedMessageBox.Show(dialog, "使用该名额的设备会立即下线，确定取消吗？", "取消附属设备",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                await MutateAsync("cancel", id, "");
        };
        refresh.Click += async (_, _) => await LoadAsync();
        list.SelectedIndexChanged += (_, _) => UpdateState();
        close.Click += (_, _) => dialog.Close();
        dialog.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        dialog.CommandKeyHandler = keys => CloseDialogOnEscape(dialog, keys);
        dialog.Controls.Add(list); dialog.Controls.Add(summary); dialog.Controls.Add(status);
        dialog.Controls.Add(open); dialog.Controls.Add(edit); dialog.Controls.Add(cancel); dialog.Controls.Add(refresh); dialog.Controls.Add(close);
        dialog.CancelButton = close;
        // The first load starts once the dialog is shown, so it can serve as owner for
        // RequireFreshUserSessionAsync.
        dialog.Shown += async (_, _) => { await LoadAsync(); open.Focus(); };
        ThemeDialogControlsForDarkMode(dialog);
        // The devices dialog is owned by the user dialog passed in as parent.
        dialog.ShowDialog(parent);
    }
}
