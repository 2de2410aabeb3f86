/*
 * Builds a dialog that shows a paid-chat account's point balance, lets the user check the outcome
 * of a pending paid request, and pages through the point ledger by category. All state lives in
 * locals captured by the constructor's closures: a lifetime token cancelled on close, the active
 * request from the latest balance reply, a version counter for balance refreshes, and a paging
 * cursor tied to the filter it was loaded with. Each request goes through account.RequestAsync,
 * and after each await the code checks whether the form has closed or the account is no longer
 * current before touching controls. The journal comes from the given path, or from the session
 * username once the form is shown.
 */
using System.Text.Json;

namespace RenlaBex;

sealed class PaidChatWalletForm : ThemedForm
{
    /// <summary>
    /// When reply is given, it is displayed at once and Shown skips the first balance request. When
    /// journalPath is null, the journal is created later in the Shown handler.
    /// </summary>
    internal PaidChatWalletForm(
        AiConversationAccount account,
        JsonElement? reply = null,
        string? journalPath = null)
    {
        Text = "积分";
        Size = new Size(720, 540);
        MinimumSize = new Size(520, 380);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Font;
        var lifetime = new CancellationTokenSource();
        PaidChatJournal? journal = journalPath is null ? null : new PaidChatJournal(journalPath);
        JsonElement? activeRequest = null;
        // Cancelling on FormClosed stops in-flight requests and makes _Closed report true. The
        // token is disposed only on Disposed, so late continuations can still read its state.
        FormClosed += (_, _) => lifetime.Cancel();
        Disposed += (_, _) => lifetime.Dispose();
        var info = new ListBox { Dock = DockStyle.Top, Height = 105,
            IntegralHeight = false, HorizontalScrollbar = true,
            AccessibleName = "积分账户", TabIndex = 0 };
        // ShowBalance can run here before its declaration because the locals it captures, info and
        // activeRequest, are already assigned.
        if (reply is { } value)
            ShowBalance(value);
        else
            info.Items.Add("积分：查询中");
        var state = new Label { Name = "paidPointsState", Text = "可查询收费结果或积分明细。", AutoSize = true, Dock = DockStyle.Top, TabStop = false };
        // Only the newest balance refresh may write to the list. For example, refresh A takes 1
        // and refresh B takes 2; when A's reply arrives, 1 != 2, so it is dropped.
        int balanceVersion = 0;
        var rows = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false,
            HorizontalScrollbar = true, AccessibleName = "积分明细", TabIndex = 2 };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
            TabStop = false, TabIndex = 1 };
        var query = new Button { Name = "paidStatus", Text = "查询收费结果",
            AccessibleName = "查询收费结果", AutoSize = true, TabIndex = 0 };
        bool queryBusy = false;
        var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "明细类型", Width = 130, TabIndex = 2 };
        filter.Items.AddRange(new object[] { "全部", "充值", "消费", "冲正和退款" }); filter.SelectedIndex = 0;
        var refresh = new Button { Text = "查询明细", AccessibleName = "查询明细", AutoSize = true, TabIndex = 3 };
        var older = new Button { Text = "更早明细", AccessibleName = "更早明细",
            AutoSize = true, TabIndex = 4, Enabled = false };
        var close = new Button { Text = "返回", AccessibleName = "返回",
            AutoSize = true, TabIndex = 5, DialogResult = DialogResult.Cancel };
        actions.Controls.AddRange(new Control[] { query, filter, refresh, older, close });
        Controls.Add(rows); Controls.Add(state); Controls.Add(info); Controls.Add(actions);
        CancelButton = close;
        async Task RefreshBalanceAsync(bool automatic = false)
        {
            int version = ++balanceVersion;
            try
            {
                var value = await account.RequestAsync((session, _) =>
                    account.Api.PaidChatRequestAsync(session, "wallet",
                        new PaidChatWalletRequest(), _), lifetime.Token);
                // Automatic refreshes are also discarded when the form is no longer in the
                // foreground.
                if (IsDisposed || _Disposing() || lifetime.IsCancellationRequested || !account.IsCurrent
                    || automatic && !AiPaidChat.IsForeground(this)
                    || version != balanceVersion) return;
                ShowBalance(value);
                return;
            }
            catch
            {
                // Every failure, including cancellation, ends here, and the message appears only
                // under the same guards as a success.
                if (IsDisposed || _Disposing() || lifetime.IsCancellationRequested || !account.IsCurrent
                    || automatic && !AiPaidChat.IsForeground(this)
                    || version != balanceVersion) return;
                info.Items.Clear(); info.Items.Add("积分：暂未获取，可稍后重新进入查询。");
            }
        }
        bool _Disposing() => Disposing;
        // This is the shared closed test: disposed or disposing, closed (token cancelled), or the
        // account switched.
        bool _Closed() => IsDisposed || _Disposing() || lifetime.IsCancellationRequested || !account.IsCurrent;
        // Skips the notice when the text is unchanged, so repeated statuses are not re-announced.
        void _SetState(string text) { if (!_Closed() && state.Text != text) BusinessNotice.Status(state, text); }
        void ShowBalance(JsonElement value)
        {
            // Clone lets the element outlive the reply's JsonDocument. A missing or non-object
            // activeRequest clears the previous one, which Journal() relies on.
            if (value.TryGetProperty("activeRequest", out var active)
                && active.ValueKind == JsonValueKind.Object) activeRequest = active.Clone();
            else activeRequest = null;
            // GetProperty throws if wallet or paused is missing. Inside RefreshBalanceAsync that
            // lands in the catch; from the constructor it propagates.
            var wallet = value.GetProperty("wallet");
            string[] result = { "余额：" + AiPaidChat.Text(wallet, "balanceText"),
                "可用：" + AiPaidChat.Text(wallet, "availableText"), "预留：" + AiPaidChat.Text(wallet, "reservedText"),
                wallet.GetProperty("paused").GetBoolean()
                    ? "新豆包请求已暂停，请联系客服核对。"
                    : "联系客服充值，1元100积分；单笔10至100整数元。" };
            int selected = info.SelectedIndex;
            info.BeginUpdate();
            try
            {
                DesktopListRefresh.UpdateRows(info, result);
                // Restores the earlier selection, clamped to the new row count. With four rows,
                // index 3 stays 3 and -1 keeps nothing selected.
                info.SelectedIndex = Math.Clamp(selected, -1, info.Items.Count - 1);
            }
            finally { info.EndUpdate(); }
        }
        query.Click += async (_, _) =>
        {
            // queryBusy is shared with AutomaticRecoveryAsync, so a manual and an automatic
            // recovery never run at once.
            if (_Closed() || queryBusy) return;
            queryBusy = true; query.Enabled = false; _SetState("正在核对收费结果。");
            try
            {
                (_, JsonElement? result, string status) = await AiPaidChat.RecoverAsync(account,
                    () => !_Closed(), journalPath, lifetime.Token, false);
                if (_Closed()) return;
                _SetState(status);
                if (result is { } value)
                {
                    // These are the dialog's lines: status first, then search details, then the
                    // answer when one is non-empty.
                    var rows = new List<string> { status };
                    rows.AddRange(AiPaidChat.SearchDetails(value));
                    string answer = AiPaidChat.Text(value, "content");
                    if (answer.Length > 0) rows.Add("回答：" + answer);
                    AiPaidChat.Dialog(this, () => !_Closed(), "收费结果", rows, null, receipt: value);
                }
                // The balance is refreshed after the check, whether or not a result came back.
                if (!_Closed()) await RefreshBalanceAsync();
            }
            catch (Exception error) { _SetState("结果尚未确认：" + error.Message + " 原请求已保留。"); }
            finally { queryBusy = false; if (!_Closed()) { query.Enabled = true; query.Focus(); } }
        };
        // before holds nextBeforeSequence from the last page, and 0 means no further page.
        // loadedFilter records which filter index the shown rows belong to.
        long before = 0; int loadedFilter = -1; bool busy = false;
        async Task LoadAsync(bool more)
        {
            // For example, after loading filter 1 with before = 57, switching the filter to 2
            // makes an "older" request return here until the list is reloaded.
            if (busy || _Closed() || more && (before == 0 || loadedFilter != filter.SelectedIndex)) return;
            busy = true; refresh.Enabled = older.Enabled = false; filter.Enabled = false;
            // The index is read once, so the kinds lookup and loadedFilter agree.
            int selected = filter.SelectedIndex;
            try
            {
                // Same order as the four filter items added above.
                string[] kinds = { "all", "topup", "consumption", "adjustment" };
                var value = await account.RequestAsync(async (session, _) => await account.Api.PaidChatRequestAsync(session,
                    "ledger", new PaidChatLedgerRequest(kinds[selected], more ? before : 0), _), lifetime.Token);
                if (IsDisposed || Disposing || !account.IsCurrent) return;
                var items = value.GetProperty("items").EnumerateArray().Select(v => v.Clone())
                    .Select(AiPaidChat.LedgerRow).ToArray();
                before = value.GetProperty("nextBeforeSequence").GetInt64();
                // A negative cursor counts as malformed data and is reported through the catch
                // before any rows change.
                if (before < 0) throw new InvalidDataException("分页信息无效。");
                // A fresh load replaces the list; an "older" load appends to it.
                if (!more) rows.Items.Clear();
                rows.Items.AddRange(items.Cast<object>().ToArray());
                loadedFilter = selected;
                // The placeholder is added only when the list would otherwise be empty.
                if (rows.Items.Count == 0) rows.Items.Add("暂无此类明细。");
            }
            catch (Exception error) { _SetState("明细未能读取：" + error.Message); }
            finally
            {
                busy = false;
                if (!IsDisposed && !Disposing)
                {
                    refresh.Enabled = account.IsCurrent; filter.Enabled = true;
                    // "Older" is enabled only when a next page exists for the filter the rows came
                    // from.
                    older.Enabled = account.IsCurrent && before > 0 && loadedFilter == filter.SelectedIndex;
                }
            }
        }
        // Changing the filter only re-evaluates "older"; rows reload when the user asks.
        filter.SelectedIndexChanged += (_, _) =>
            older.Enabled = !busy && loadedFilter == filter.SelectedIndex && before > 0;
        refresh.Click += async (_, _) => await LoadAsync(false);
        older.Click += async (_, _) => await LoadAsync(true);
        // Supplies the pending request to recovery. An existing journal file wins; otherwise the
        // active request from the last balance reply is saved as a new journal entry. Returns null
        // when neither exists.
        PaidChatPending? Journal()
        {
            if (journal is null) return null;
            if (journal.Exists) return journal.Read();
            if (activeRequest is not { } active) return null;
            var created = new PaidChatPending(AiPaidChat.Text(active, "requestId"), "",
                active.GetProperty("conversationId").GetInt64(), 0);
            AiPaidChat.Receipt(active, created);
            return journal.Save(created);
        }
        bool _Foreground() => _Closed() == false && AiPaidChat.IsForeground(this);
        async Task AutomaticRecoveryAsync()
        {
            if (queryBusy) return;
            queryBusy = true;
            try
            {
                (_, JsonElement? result, string status) = await AiPaidChat.RecoverAsync(account, _Foreground, journalPath,
                    lifetime.Token, false);
                if (!_Foreground()) return;
                _SetState(status);
                // journal?.Exists == false is false when no journal exists yet. Once the journal
                // is gone, the active request is cleared and the balance refreshed as automatic,
                // so the result is dropped if the form leaves the foreground.
                if (journal?.Exists == false) { activeRequest = null; await RefreshBalanceAsync(true); }
            }
            catch (Exception error) { if (_Foreground()) _SetState("结果尚未确认：" + error.Message + " 原请求已保留。"); }
            finally { queryBusy = false; }
        }
        // Recovery gets the closed check, the journal source and the automatic handler.
        AiPaidChat.AttachRecovery(this, () => !_Closed(), Journal, AutomaticRecoveryAsync, 5000, 900000);
        Shown += async (_, _) =>
        {
            info.Focus();
            try
            {
                // The username is read through RequestAsync, so it comes from the account's
                // current session.
                string owner = await account.RequestAsync((session, _) => Task.FromResult(session.Username), lifetime.Token);
                if (_Closed()) return;
                // ??= keeps a journal already built from journalPath.
                journal ??= new PaidChatJournal(PaidChatJournal.AccountPath(owner));
                // The first balance is requested only when the constructor received no reply.
                if (reply is null) await RefreshBalanceAsync();
            }
            catch (Exception error) { _SetState("积分暂未获取：" + error.Message); }
        };
    }
}
