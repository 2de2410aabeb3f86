/*
 * Builds the account dialogs opened from the main form: a secondary-device list, a chat window
 * with a background long poll, and a manager center that leads to user registration, password
 * reset and phone lookup. Each dialog first obtains a fresh session through
 * RequireFreshUserSessionAsync. Every server call then goes through
 * ExecuteAuthenticatedRequestAsync, which hands the lambda the current session and a cancellation
 * token. A null result from that call is treated as "log in again". The chat dialog compares
 * against the login generation it snapshots so that its polling stops once the account changes or
 * the dialog is disposed.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenlaBex;

namespace RenlaBex;

public sealed partial class WinFormsMainForm : ThemedForm
{
    /// <summary>
    /// Returns the property's value for string properties and the raw JSON text for any other kind,
    /// so {"label": 5} yields "5". The fallback is returned when the item is not an object or lacks
    /// the property.
    /// </summary>
    private static string JsonText(JsonElement item, string property, string fallback)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var element)
            ? element.ValueKind == JsonValueKind.String ? element.GetString() ?? fallback : element.ToString()
            : fallback;
    /// <summary>
    /// Yields 0 when the item is not an object, the property is missing, or the value is not an
    /// integer that fits in Int64. For example, 1.5 or the string "7" both give 0.
    /// </summary>
    private static long JsonLong(JsonElement item, string property)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var element) && element.TryGetInt64(out var value)
            ? value : 0;
    /// <summary>
    /// Only the JSON literal true counts; the string "true" or the number 1 both give false.
    /// </summary>
    private static bool JsonBool(JsonElement item, string property)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Formats one list row as label, platform and online state, with the remaining-time text
    /// appended only when it is non-empty.
    /// </summary>
    private static string SecondaryDeviceRow(JsonElement item)
    {
        var label = JsonText(item, "label", "附属设备");
        // Only the exact value "desktop" maps to the desktop label; any other value, including a
        // missing platform, is shown as Android.
        var platform = JsonText(item, "platform", "") == "desktop" ? "电脑" : "安卓";
        var state = JsonBool(item, "online") ? "在线" : "离线";
        var duration = JsonText(item, "remainingText", "");
        return $"{label}，平台：{platform}，{state}" + (duration.Length > 0 ? "，" + duration : "");
    }

    private async Task ShowSecondaryDevicesDialogAsync(Form owner)
    {
        UserSession? session;
        // A failed session refresh is reported as a warning and the dialog is never opened.
        try { session = await RequireFreshUserSessionAsync(owner); }
        catch (Exception ex) { ThemedMessageBox.Show(owner, ex.Message, "附属设备", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // No session or a blank token ends the method silently, because the user is not logged in.
        if (session is null || string.IsNullOrWhiteSpace(session.Token)) return;
        using var dialog = new CommandKeyForm { Text = "附属设备", Width = 620, Height = 430, StartPosition = FormStartPosition.CenterParent };
        var summary = new Label { Left = 16, Top = 16, Width = 570, Height = 65, Text = "正在查询主账号剩余时长。", AccessibleName = "主账号时长" };
        var list = new ListBox { Left = 16, Top = 85, Width = 570, Height = 170, AccessibleName = "附属设备列表" };
        var refreshButton = new Button { Left = 176, Top = 270, Width = 120, Text = "刷新状态", AccessibleName = "刷新状态" };
        var status = new Label { Left = 16, Top = 312, Width = 570, Height = 56, Text = "正在读取附属设备状态。", AccessibleName = "状态" };
        var closeButton = new Button { Left = 476, Top = 366, Width = 110, Text = "关闭", AccessibleName = "关闭" };
        dialog.Controls.AddRange([summary, list, refreshButton, status, closeButton]);
        // Moves the refresh button from 176 to 466, to the right of the instruction label added
        // next, which spans 16 to 456.
        refreshButton.Left = 466;
        dialog.Controls.Add(new Label { Left = 16, Top = 270, Width = 440, Height = 36, Text = "开通、更换或取消附属设备请联系管理号或客服。", AccessibleName = "办理说明" });
        // Holds the elements from the most recent load; each load replaces the list wholesale
        // instead of merging into it.
        var items = new List<JsonElement>();
        // The task is discarded safely here because LoadAsync catches its own failures and reports
        // them in the dialog.
        refreshButton.Click += (_, _) => _ = LoadAsync(refresh: true);
        closeButton.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        // Loading starts only once the dialog is shown, inside the modal loop started by
        // ShowDialog below, so error boxes have a visible owner.
        dialog.Shown += async (_, _) => await LoadAsync();
        async Task LoadAsync(bool refresh = false)
        {
            status.Text = refresh ? "正在刷新状态。" : "正在读取附属设备状态。";
            try
            {
                // The lambda receives whichever session is current at call time, so a refreshed
                // session is used automatically.
                var options = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.GetSecondaryDeviceOptionsAsync(current, cancellation));
                if (options is null) throw new InvalidOperationException("请重新登录后再查询。");
                summary.Text = $"换绑可用时长：{options.CurrentDuration}\n专属硬件时长：{options.UpgradeDuration}\n售价：{options.UpgradePrice} 元";
                items = options.Items;
                list.Items.Clear();
                // The list is rebuilt from scratch in the same order as items, so list index i
                // matches items[i].
                foreach (var item in items) list.Items.Add(SecondaryDeviceRow(item));
                status.Text = items.Count == 0 ? "暂无附属设备。" : $"已显示 {items.Count} 条附属设备。";
                // Selects the first row whenever any rows exist, so the list never sits with no
                // selection after a load.
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            catch (Exception ex) { status.Text = "附属设备查询失败，请重试。"; ThemedMessageBox.Show(dialog, ex.Message, "附属设备", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        // Blocks until the dialog closes; the using declaration then disposes the dialog and its
        // controls.
        dialog.ShowDialog(owner);
    }

    private async Task ShowUserChatDialogAsync(Form owner)
    {
        UserSession? session;
        try { session = await RequireFreshUserSessionAsync(owner); }
        catch (Exception ex) { ThemedMessageBox.Show(owner, ex.Message, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (session is null || string.IsNullOrWhiteSpace(session.Token)) return;
        // Snapshot of the login generation; CanRunBackgroundWork compares against it so the poll
        // stops once this no longer matches the current login.
        var generation = Volatile.Read(ref _accountLoginGeneration);
        using var dialog = new CommandKeyForm
        {
            Text = "消息", Width = 540, Height = 470, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false
        };
        var messages = new ListBox { Left = 16, Top = 16, Width = 490, Height = 290, AccessibleName = "消息列表" };
        var input = new TextBox { Left = 16, Top = 318, Width = 370, Height = 56, Multiline = true, AccessibleDescription = "请输入消息内容", AccessibleName = "请输入消息内容" };
        var send = new Button { Left = 396, Top = 318, Width = 110, Height = 56, Text = "发送" };
        var status = new Label { Left = 16, Top = 386, Width = 490, Height = 24, Text = "正在读取消息。" };
        var close = new Button { Left = 396, Top = 414, Width = 110, Height = 30, Text = "关闭" };
        // chatItems holds at most 100 messages, oldest first. lastId is the cursor reported by the
        // last LoadAsync. lastSendAtMs stores the Environment.TickCount64 value of the last send
        // attempt and drives a 60 s cooldown. cts ends the countdown delays and the poll when the
        // dialog closes.
        var chatItems = new List<ChatMessage>();
        long lastId = 0;
        long lastSendAtMs = 0;
        var cts = new CancellationTokenSource();
        Task? waitTask = null;
        send.Click += (_, _) => _ = SendAsync();
        // Ctrl+Enter sends the message; SuppressKeyPress keeps the newline out of the multiline
        // box.
        input.KeyDown += (_, e) => { if (e.KeyData == (Keys.Control | Keys.Enter)) { e.Handled = e.SuppressKeyPress = true; _ = SendAsync(); } };
        close.Click += (_, _) => dialog.Close();
        // Cancelling on close makes pending countdown delays return early and lets the poll loop
        // exit.
        dialog.FormClosing += (_, _) => cts.Cancel();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Controls.Add(messages);
        dialog.Controls.Add(input);
        dialog.Controls.Add(send);
        dialog.Controls.Add(status);
        dialog.Controls.Add(close);
        // Renders the empty buffer once before showing, which also sets the no-messages status.
        RenderMessages();
        ApplyTheme(dialog);
        // The long poll starts after the first load, from the cursor that load reported.
        dialog.Shown += async (_, _) => { await LoadAsync(initial: true); waitTask = Task.Run(RunChatPollAsync); };
        try
        {
            dialog.ShowDialog(owner);
        }
        finally
        {
            // Cancels again in case ShowDialog exited through an exception. The token source is
            // disposed right away only if the poll never started. Otherwise it waits up to 500 ms
            // for the poll to finish, and if it is still running, disposal is deferred to a
            // continuation so the token is not disposed while the poll still holds it.
            cts.Cancel();
            if (waitTask is null) cts.Dispose();
            else
            {
                // Wait rethrows a faulted poll as an exception; it is swallowed because only
                // completion matters for disposal.
                try { waitTask.Wait(TimeSpan.FromMilliseconds(500)); } catch { }
                if (waitTask.IsCompleted) cts.Dispose();
                else waitTask.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
            }
        }
        // The initial load asks from cursor 0, meaning from the start; later loads ask only for
        // messages after lastId. Afterwards lastId takes the server's LatestId.
        async Task LoadAsync(bool initial)
        {
            var response = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.GetChatMessagesAsync(current, initial ? 0 : lastId, cancellation));
            if (response is null) throw new InvalidOperationException("请重新登录后再查看消息。");
            AppendChatMessages(response.Items);
            lastId = response.LatestId;
        }
        // Skips any message whose Id is already buffered, then trims the oldest entries to keep
        // 100. For example, 98 buffered plus 5 new gives 103, so the first 3 are removed.
        // Read-marking receives the whole incoming batch, duplicates included.
        void AppendChatMessages(IEnumerable<ChatMessage> items)
        {
            foreach (var item in items)
            {
                if (chatItems.Any(existing => existing.Id == item.Id)) continue;
                chatItems.Add(item);
            }
            if (chatItems.Count > 100) chatItems.RemoveRange(0, chatItems.Count - 100);
            // Admin messages shown here are read: the startup check opens the dialog only for newer ones.
            MarkAdminChatMessagesRead(items);
            RenderMessages();
        }
        // Rebuilds the whole list from the buffer each time, formatting each message as time,
        // sender and content, and updates the count in the status line.
        void RenderMessages()
        {
            messages.Items.Clear();
            foreach (var item in chatItems)
                messages.Items.Add($"{item.SentAtText}  {item.SenderText}：{item.Content}");
            status.Text = chatItems.Count == 0 ? "暂无消息。" : $"共 {chatItems.Count} 条消息。";
        }
        // Validates the trimmed text (1 to 255 characters) and disables the button. It then counts
        // down any remaining cooldown and sends with retries. A failure or a rate-limit reply
        // starts a full 60 s countdown; success clears the input and fetches new messages.
        async Task SendAsync()
        {
            const int retryDelayMs = 2000;
            const long cooldownMs = 60_000;
            const int maxTransientRetries = 2;
            // Ctrl+Enter reaches here while a send or its cooldown still holds the button.
            if (!send.Enabled) return;
            var text = input.Text.Trim();
            if (text.Length == 0)
            {
                ThemedMessageBox.Show(dialog, "请输入消息内容。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (text.Length > 255)
            {
                ThemedMessageBox.Show(dialog, "消息内容不能超过 255 个字符。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            send.Enabled = false;
            // For example, a last send at tick 100000 with the current tick at 130500 gives 100000
            // + 60000 - 130500 = 29500 ms. That rounds up to a 30-step countdown.
            var initialWaitMs = lastSendAtMs + cooldownMs - Environment.TickCount64;
            if (initialWaitMs > 0)
            {
                for (var remaining = (int)Math.Ceiling(initialWaitMs / 1000.0); remaining > 0; remaining--)
                {
                    status.Text = $"请等待 {remaining} 秒后再发送。";
                    // On cancellation the method returns with the button still disabled, since the
                    // dialog is closing.
                    try { await Task.Delay(1000, cts.Token); }
                    catch (OperationCanceledException) { return; }
                }
            }
            var result = await SendWithRetryAsync();
            // Null means retries ran out, another error occurred, or the wait was cancelled; the
            // user has already been told. The button is re-enabled without a countdown.
            if (result is null)
            {
                send.Enabled = true;
                return;
            }
            // A non-success reply, or a success reply whose message contains the server's
            // too-frequent phrase, restarts the cooldown from now and counts 60 one-second steps
            // before re-enabling sending.
            if (!IsSuccessApiResponse(result, out var message) || message.Contains("操作过于频繁", StringComparison.Ordinal))
            {
                lastSendAtMs = Environment.TickCount64;
                for (var remaining = cooldownMs / 1000; remaining > 0; remaining--)
                {
                    status.Text = $"请等待 {remaining} 秒后再发送。";
                    try { await Task.Delay(1000, cts.Token); }
                    catch (OperationCanceledException) { return; }
                }
                send.Enabled = true;
                return;
            }
            // Recording the success time makes any send within the next 60 s wait out the
            // remainder.
            lastSendAtMs = Environment.TickCount64;
            // Text typed while the request was in flight is kept.
            if (input.Text.Trim() == text) input.Clear();
            PlayChatSendSound();
            try
            {
                // Fetches messages after lastId so the sent message appears in the list; the
                // finally block re-enables sending even if this load throws.
                await LoadAsync(initial: false);
                status.Text = "消息已发送。";
            }
            finally { send.Enabled = true; }

            // Makes up to maxTransientRetries + 1 = 3 attempts, retrying only after an IOException
            // and waiting 2 s between attempts. For example, IOExceptions on attempts 0 and 1 each
            // wait 2 s; a third one shows the failure and returns null. Any other exception ends
            // the loop at once.
            async Task<string?> SendWithRetryAsync()
            {
                for (var attempt = 0; attempt <= maxTransientRetries; attempt++)
                {
                    try
                    {
                        return await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.SendChatMessageAsync(current, text, cancellation));
                    }
                    catch (IOException)
                    {
                        // Each transient failure refreshes the send time, so the next manual send
                        // counts its cooldown from the latest failure.
                        lastSendAtMs = Environment.TickCount64;
                        if (attempt == maxTransientRetries)
                        {
                            status.Text = "发送失败，请稍后重新发送。";
                            ThemedMessageBox.Show(dialog, "发送失败，请稍后重新发送。", "发送消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return null;
                        }
                        try { await Task.Delay(retryDelayMs, cts.Token); }
                        catch (OperationCanceledException) { return null; }
                    }
                    catch (Exception ex)
                    {
                        status.Text = "发送失败。";
                        ThemedMessageBox.Show(dialog, ex.Message, "发送失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }
                }
                return null;
            }
        }
        // Background work belongs to the login the dialog opened under, while the dialog is open.
        bool CanRunBackgroundWork() => IsCurrentAccountLoginGeneration(generation) && !dialog.IsDisposed;
        // Runs on the thread pool. Its local cursor starts from the lastId set by the initial
        // load, and each pass long-polls for newer messages. UI changes go through RunOnUi. The
        // loop ends on cancellation, on a generation change, on a disposed dialog, or when the
        // session that served a reply is no longer current.
        async Task RunChatPollAsync()
        {
            long afterId = lastId;
            while (!cts.IsCancellationRequested && CanRunBackgroundWork())
            {
                var retryAfterAuthError = false;
                var retryAfterFailure = false;
                try
                {
                    var current = session;
                    // With no usable token it waits 3 s and loops again; the loop condition is
                    // re-checked before the next attempt.
                    if (current == null || string.IsNullOrWhiteSpace(current.Token)) { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); continue; }
                    UserSession? receiptSession = null;
                    var result = await ExecuteAuthenticatedRequestAsync(
                        (fresh, cancellation) =>
                        {
                            // Re-checked when the request is about to be issued. The
                            // OperationCanceledException thrown here does not come from cts, so it
                            // falls to the generic catch, waits 3 s, and the loop condition then
                            // ends the poll.
                            if (!CanRunBackgroundWork()) throw new OperationCanceledException();
                            // Records the session actually used, which may be newer than session
                            // if ExecuteAuthenticatedRequestAsync refreshed it.
                            receiptSession = fresh;
                            return _apiClient.WaitChatMessagesAsync(fresh, afterId, cancellation);
                        },
                        cts.Token);
                    // Any of these conditions stops polling for good and asks the user to log in.
                    if (!CanRunBackgroundWork()
                        || cts.IsCancellationRequested
                        || result == null
                        || receiptSession == null
                        || !IsCurrentUserSession(receiptSession))
                    {
                        RunOnUi(() => status.Text = "请先登录后再发消息。");
                        break;
                    }
                    // Adopts the session that served this reply for the next iteration.
                    session = receiptSession;
                    // Delivery is reported with the same session that fetched the batch; the call
                    // runs in the background without being awaited.
                    _ = ReportAdminChatMessagesDeliveredAsync(result.Items, receiptSession, cts.Token);
                    // Math.Max stops the cursor from moving backwards. For example, afterId 40
                    // with a batch of 41 to 43 becomes 43.
                    afterId = Math.Max(afterId, MaxChatMessageId(result.Items));
                    RunOnUi(() =>
                    {
                        // The state is checked again on the UI thread because the dialog may have
                        // closed or the login changed after this was queued.
                        if (!CanRunBackgroundWork() || cts.IsCancellationRequested || dialog.IsDisposed || dialog.Disposing) return;
                        if (!IsCurrentUserSession(receiptSession)) return;
                        AppendChatMessages(result.Items);
                    });
                    // An empty reply waits 1.5 s before the next long poll, so an immediate empty
                    // response does not make the loop spin.
                    if (result.Items.Count == 0) await Task.Delay(1500, cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
                catch (HaoZhuiApiClient.ApiException ex) when (ex.Code == 401)
                {
                    retryAfterAuthError = true;
                }
                catch { retryAfterFailure = true; }
                if (retryAfterAuthError)
                {
                    RunOnUi(() => status.Text = "账号状态暂时无法刷新，正在重试。");
                    try { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
                }
                if (retryAfterFailure)
                {
                    // Any other failure retries silently after 3 s; a cancelled delay ends the
                    // loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested) { break; }
                }
            }
        }
    }

    /// <summary>
    /// Opens only for a fresh session that can manage VIP. When shown, it checks manager rights by
    /// listing one user before re-enabling the create and points buttons.
    /// </summary>
    private async Task ShowManagerCenterDialogAsync(Form owner)
    {
        UserSession? session;
        try { session = await RequireFreshUserSessionAsync(owner); }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(owner, ex.Message, "管理中心", MessageBoxButtons.OK, MessageBoxIcon.None);
            return;
        }
        // The owner may have closed while the session was being refreshed.
        if (session is null || owner.IsDisposed) return;
        if (!session.CanManageVip)
        {
            ThemedMessageBox.Show(owner, "当前账号不是管理号。", "管理中心", MessageBoxButtons.OK, MessageBoxIcon.None);
            return;
        }
        using var dialog = new CommandKeyForm { Text = "管理中心", Width = 360, Height = 290, StartPosition = FormStartPosition.CenterParent };
        var create = new Button { Left = 16, Top = 16, Width = 300, Text = "注册用户", AccessibleName = "注册用户", TabIndex = 0 };
        var history = new Button { Left = 16, Top = 56, Width = 300, Text = "我的开通历史", AccessibleName = "我的开通历史", TabIndex = 1 };
        var lookup = new Button { Left = 16, Top = 96, Width = 300, Text = "手机号查询", AccessibleName = "手机号查询", TabIndex = 2 };
        var points = new Button { Left = 16, Top = 136, Width = 300, Text = "AI积分管理", AccessibleName = "AI积分管理", TabIndex = 3 };
        var close = new Button { Left = 16, Top = 176, Width = 300, Text = "关闭", AccessibleName = "关闭", TabIndex = 4 };
        // The returned DialogResult is not needed from the top-level create action, so it is
        // discarded.
        create.Click += (_, _) => _ = ShowManagerCredentialsDialog(dialog);
        history.Click += (_, _) => ShowManagerHistoryDialog(dialog);
        lookup.Click += (_, _) => ShowManagerLookupDialog(dialog);
        var generation = Volatile.Read(ref _accountLoginGeneration);
        points.Click += (_, _) => _ = ShowManagerAiPointsDialogAsync(dialog);
        close.Click += (_, _) => dialog.Close();
        dialog.Controls.AddRange([create, history, lookup, points, close]);
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += async (_, _) =>
        {
            // Create and points stay disabled while the rights check runs, and are re-enabled in
            // finally whether the check succeeds or fails.
            create.Enabled = points.Enabled = false;
            try
            {
                // The smallest possible listing (one row, no name filter) is used only to confirm
                // that the server accepts manager calls.
                var listed = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerListUsersAsync(current, limit: 1, offset: 0, name: "", cancellation));
                if (listed is null) throw new InvalidOperationException("请重新登录后再查询。");
                // The points figure comes from the session captured when the dialog opened; it is
                // not refreshed by the listing call.
                points.Text = $"AI积分管理（{session.AiPoints}分）";
            }
            catch (Exception ex) { ThemedMessageBox.Show(dialog, "管理中心权限校验失败：" + ex.Message, "管理中心", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { create.Enabled = points.Enabled = true; }
        };
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// A null target registers a new user; otherwise it resets the target's password. A manager
    /// target returns Cancel without showing anything. Retry is returned only when a reset fails,
    /// so the caller can look the user up again. Success and plain cancel both end through Close,
    /// which ShowDialog reports as Cancel.
    /// </summary>
    private DialogResult ShowManagerCredentialsDialog(Form owner, ManagerUser? target = null)
    {
        if (target?.IsManager == true) return DialogResult.Cancel;
        var creating = target is null;
        var title = creating ? "注册用户" : "重置密码";
        using var dialog = new CommandKeyForm { Text = title, Width = 460, Height = 330, StartPosition = FormStartPosition.CenterParent };
        // During a reset the phone and nickname only identify the target, so they are read-only.
        var phone = new TextBox { Left = 120, Top = 16, Width = 280, Text = target?.Phone ?? "", ReadOnly = !creating, AccessibleName = "手机号", TabIndex = 0 };
        var nickname = new TextBox { Left = 120, Top = 56, Width = 280, Text = target?.Nickname ?? "", ReadOnly = !creating, AccessibleName = "昵称", TabIndex = 1 };
        var password = new TextBox { Left = 120, Top = 96, Width = 280, UseSystemPasswordChar = true, AccessibleName = "密码", TabIndex = 2 };
        var confirm = new TextBox { Left = 120, Top = 136, Width = 280, UseSystemPasswordChar = true, AccessibleName = "确认密码", TabIndex = 3 };
        var confirmButton = new Button { Left = 120, Top = 196, Width = 130, Text = title, AccessibleName = title, TabIndex = 4 };
        var cancelButton = new Button { Left = 270, Top = 196, Width = 130, Text = "取消", AccessibleName = "取消", TabIndex = 5 };
        dialog.Controls.AddRange([
            new Label { Left = 16, Top = 20, Width = 100, Text = "手机号", TabStop = false }, phone,
            new Label { Left = 16, Top = 60, Width = 100, Text = "昵称", TabStop = false }, nickname,
            new Label { Left = 16, Top = 100, Width = 100, Text = "密码", TabStop = false }, password,
            new Label { Left = 16, Top = 140, Width = 100, Text = "确认密码", TabStop = false }, confirm,
            confirmButton, cancelButton
        ]);
        // The gender choice is always created but is added to the form only when registering.
        var gender = AccountProfile.Choice("");
        if (creating)
        {
            // Makes room for a gender row by pushing every control at Top 96 or lower down by 40.
            // The password row moves from 96 to 136 and the buttons from 196 to 236; gender then
            // takes Top 96, and the tab order is renumbered around it.
            dialog.Height += 40;
            foreach (Control control in dialog.Controls)
                if (control.Top >= 96) control.Top += 40;
            gender.SetBounds(120, 96, 280, 30); gender.TabIndex = 2;
            password.TabIndex = 3; confirm.TabIndex = 4; confirmButton.TabIndex = 5; cancelButton.TabIndex = 6;
            var genderLabel = new Label { Left = 16, Top = 100, Width = 100, Text = "性别（必选）" };
            dialog.Controls.Add(genderLabel);
            dialog.Controls.Add(gender);
        }
        var busy = false;
        // Closing is refused while a request is in flight, so the completion code always finds the
        // dialog alive.
        dialog.FormClosing += (_, e) => e.Cancel = busy;
        confirmButton.Click += async (_, _) =>
        {
            if (busy) return;
            // Both index 0 and no selection (-1) are rejected, so a gender must be chosen
            // explicitly.
            if (creating && gender.SelectedIndex <= 0)
            {
                ThemedMessageBox.Show(dialog, "请选择性别：男性、女性或保密。", title, MessageBoxButtons.OK, MessageBoxIcon.None);
                gender.Focus();
                return;
            }
            if (!IsValidPhone(phone.Text.Trim()))
            {
                ThemedMessageBox.Show(dialog, "请输入完整的 11 位手机号。", title, MessageBoxButtons.OK, MessageBoxIcon.None);
                phone.Focus();
                return;
            }
            if (creating && nickname.Text.Trim().Length < 2)
            {
                ThemedMessageBox.Show(dialog, "昵称不少于 2 个字符。", title, MessageBoxButtons.OK, MessageBoxIcon.None);
                nickname.Focus();
                return;
            }
            // The length is checked on the untrimmed password and must be between 6 and 128.
            if (password.Text.Length is < 6 or > 128)
            {
                ThemedMessageBox.Show(dialog, "密码长度必须为 6 到 128 位。", title, MessageBoxButtons.OK, MessageBoxIcon.None);
                password.Focus();
                return;
            }
            if (!string.Equals(password.Text, confirm.Text, StringComparison.Ordinal))
            {
                ThemedMessageBox.Show(dialog, "两次输入的密码不一致。", title, MessageBoxButtons.OK, MessageBoxIcon.None);
                confirm.Focus();
                return;
            }
            // A reset needs explicit confirmation, with the second button (Cancel) as the default.
            if (!creating && ThemedMessageBox.Show(dialog, $"确定重置 {target!.Nickname}（{target.Phone}）的密码吗？原登录会话将失效。", title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            busy = true;
            // Every control is disabled, including cancel, while the request runs.
            foreach (Control control in dialog.Controls) control.Enabled = false;
            var completed = false;
            var requery = false;
            try
            {
                string? response;
                if (creating)
                {
                    response = await ExecuteAuthenticatedRequestAsync((current, cancellation) =>
                        _apiClient.ManagerCreateUserAsync(current, phone.Text, nickname.Text, password.Text, AccountProfile.Gender(gender.SelectedIndex), cancellation));
                }
                else
                {
                    response = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerResetPasswordAsync(current, target!, password.Text, cancellation));
                }
                if (response is null)
                    throw new InvalidOperationException("请重新登录后再操作。");
                // A blank server reply is replaced by a generic success message.
                ThemedMessageBox.Show(dialog, string.IsNullOrWhiteSpace(response) ? "操作成功。" : response, title, MessageBoxButtons.OK, MessageBoxIcon.None);
                completed = true;
            }
            catch (Exception ex)
            {
                // Only a failed reset asks for a fresh lookup; a failed registration keeps the
                // dialog open for another try.
                requery = !creating;
                ThemedMessageBox.Show(dialog, ex.Message + (requery ? Environment.NewLine + "请重新查询用户后再操作。" : ""), title + "失败", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            finally
            {
                busy = false;
                foreach (Control control in dialog.Controls) control.Enabled = true;
                // The password fields are always cleared, whatever the outcome.
                password.Clear();
                confirm.Clear();
            }
            // Setting DialogResult to Retry closes the modal dialog with that result. Success
            // closes normally, and any other failure returns focus to the password for a retry.
            if (requery)
                dialog.DialogResult = DialogResult.Retry;
            else if (completed)
                dialog.Close();
            else
                password.Focus();
        };
        cancelButton.Click += (_, _) => dialog.Close();
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) =>
        {
            // Registration starts at the phone field; a reset starts at the password, since the
            // other fields are read-only.
            if (creating) phone.Focus();
            else password.Focus();
        };
        return dialog.ShowDialog(owner);
    }

    private void ShowManagerLookupDialog(Form owner)
    {
        using var dialog = new CommandKeyForm { Text = "手机号查询", Width = 440, Height = 230, StartPosition = FormStartPosition.CenterParent };
        var phone = new TextBox { Left = 110, Top = 16, Width = 270, AccessibleName = "完整手机号", TabIndex = 0 };
        var query = new Button { Left = 110, Top = 60, Width = 120, Text = "查询", AccessibleName = "查询", TabIndex = 1 };
        var close = new Button { Left = 250, Top = 60, Width = 120, Text = "关闭", AccessibleName = "关闭", TabIndex = 2 };
        var status = new TextBox { Left = 16, Top = 110, Width = 380, ReadOnly = true, Text = "请输入完整手机号后查询。", AccessibleName = "查询结果", TabIndex = 3 };
        dialog.Controls.AddRange([new Label { Left = 16, Top = 20, Width = 90, Text = "手机号", TabStop = false }, phone, query, close, status]);
        var busy = false;
        dialog.FormClosing += (_, e) => e.Cancel = busy;
        // Any edit resets the status line so an earlier result is not read as belonging to the new
        // number.
        phone.TextChanged += (_, _) => status.Text = "请输入完整手机号后查询。";
        query.Click += async (_, _) =>
        {
            if (busy) return;
            var cleanPhone = phone.Text.Trim();
            if (!IsValidPhone(cleanPhone))
            {
                ThemedMessageBox.Show(dialog, "请输入完整的 11 位手机号。", "查询用户", MessageBoxButtons.OK, MessageBoxIcon.None);
                phone.Focus();
                return;
            }
            busy = true;
            // Disabling the phone box keeps the number fixed while the request runs.
            phone.Enabled = close.Enabled = query.Enabled = false;
            status.Text = "正在查询用户。";
            ManagerUser? user = null;
            try
            {
                user = await ExecuteAuthenticatedRequestAsync((current, cancellation) => _apiClient.ManagerLookupUserAsync(current, cleanPhone, 0, cancellation));
                if (user is null) throw new InvalidOperationException("请重新登录后再查询。");
                // The reply is rejected if the box text changed, the returned id is not positive,
                // or the returned phone differs from the one queried.
                if (phone.Text.Trim() != cleanPhone || user.Id <= 0 || user.Phone != cleanPhone)
                    throw new InvalidOperationException("查询目标已变化，请重新查询。");
                status.Text = "查询成功。";
            }
            catch (Exception ex)
            {
                user = null;
                status.Text = "查询失败。";
                ThemedMessageBox.Show(dialog, ex.Message, "查询失败", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            finally
            {
                busy = false;
                phone.Enabled = close.Enabled = query.Enabled = true;
            }
            // The user dialog opens only after busy is cleared and controls are re-enabled, and it
            // is owned by the lookup dialog.
            if (user is not null)
                ShowManagerUserDialog(dialog, user);
            query.Focus();
        };
        close.Click += (_, _) => dialog.Close();
        // Pressing Enter in the dialog triggers the query button.
        dialog.AcceptButton = query;
        dialog.SetCommandKeyHandler(keys => CloseDialogOnEscape(dialog, keys));
        dialog.Shown += (_, _) => phone.Focus();
        dialog.ShowDialog(owner);
    }
    /// <summary>
    /// Converts Unix seconds to local time formatted as yyyy-MM-dd HH:mm:ss; a value of 0 or less
    /// shows the none text.
    /// </summary>
    private static string ManagerTimeText(long time)
    {
        if (time <= 0) return "无";
        var local = DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime();
        return local.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Values at or above the fixed threshold show the permanent text; anything lower goes through
    /// ManagerTimeText, so 0 shows the none text.
    /// </summary>
    internal static string ManagerVipExpiryText(long time) => time >= 4102444800 ? "永久" : ManagerTimeText(time);
}
