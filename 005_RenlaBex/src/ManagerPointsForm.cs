/*
 * Shows a window in which an operator looks up a user by full phone number, checks a points
 * top-up, confirms it in a child window and reviews the user's points ledger. Every server call
 * goes through Work. Work stops if a request is already running or the owner check fails, disables
 * the window's inputs while waiting, and passes the reply to a callback only when "ok" is true.
 * Before a confirm request is sent, the top-up is saved to the journal. While that journal record
 * exists, new lookups and previews stay locked until Recover settles it. The confirmation and
 * ledger windows disable this form while they are open.
 */
using System.Text.Json;

namespace RenlaBex;

internal sealed class ManagerPointsForm : ThemedForm
{
    /// <summary>
    /// Takes an action name and a request body and returns the reply; only Work calls it.
    /// </summary>
    private readonly Func<string, object, Task<JsonElement>> _request;
    /// <summary>
    /// Checked before each request and again after the reply. A false result stops the call or
    /// throws away the reply.
    /// </summary>
    private readonly Func<bool> _isOwner;
    /// <summary>
    /// While Exists is true, ControlsState locks lookup, amount and preview and enables only
    /// recovery.
    /// </summary>
    private readonly PointsJournal _journal;
    private readonly Action<Control> _theme;
    private readonly TableLayoutPanel _layout;
    private readonly TextBox _phone;
    private readonly ListBox _info;
    private readonly TextBox _amount;
    private readonly Button _lookup;
    private readonly Button _preview;
    private readonly Button _ledger;
    private readonly Button _recover;
    private readonly List<Button> _presets = [];
    private readonly Label _status;
    /// <summary>
    /// Holds a cloned user element from the last successful lookup. It is cleared when the phone
    /// text changes and after a top-up or recovery, which locks preview and the ledger again.
    /// </summary>
    private JsonElement? _target;
    private string _targetPhone = "";
    /// <summary>
    /// Set by Work while a request runs. It blocks further Work calls and ControlsState, and stops
    /// this form and its child windows from closing.
    /// </summary>
    private bool _busy;

    internal ManagerPointsForm(
        Func<string, object, Task<JsonElement>> request,
        Func<bool> isOwner,
        PointsJournal journal,
        Action<Control>? theme = null)
    {
        _request = request;
        _isOwner = isOwner;
        _journal = journal;
        // A no-op default lets ShowChild call _theme without a null check.
        _theme = theme ?? (_ => { });
        _layout = Page(this, "AI积分管理");
        Label(_layout, "完整手机号");
        _phone = new TextBox { AccessibleName = "完整手机号", TabIndex = 0, Dock = DockStyle.Fill };
        _layout.Controls.Add(_phone);
        _lookup = Button(_layout, "查询积分账户", 1);
        _info = new ListBox { AccessibleName = "积分账户资料", TabIndex = 2, Dock = DockStyle.Fill, Height = 150, HorizontalScrollbar = true };
        _layout.Controls.Add(_info);
        Label(_layout, "仅好追VIP可充值使用AI积分，1元兑换100积分。");
        Label(_layout, "充值金额，10至100整数元");
        _amount = new TextBox { AccessibleName = "充值金额", TabIndex = 3, Dock = DockStyle.Fill };
        _layout.Controls.Add(_amount);
        var presets = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, TabStop = false, TabIndex = 4 };
        // Each preset gets tab index 0, 1 or 2 inside its flow panel. Each click handler captures
        // its own per-iteration value of yuan.
        foreach (var yuan in new[] { 10, 30, 50 })
        {
            var preset = Button(presets, "填入" + yuan + "元", _presets.Count);
            preset.Click += (_, _) => _amount.Text = yuan.ToString();
            _presets.Add(preset);
        }
        _layout.Controls.Add(presets);
        _preview = Button(_layout, "核对充值信息", 5);
        _ledger = Button(_layout, "查看积分明细", 6);
        _recover = Button(_layout, "核对上次充值结果", 7);
        _status = Status(_layout);
        Back(this, _layout, 8);

        // Editing the phone drops the looked-up account, so a preview cannot be sent for an
        // account other than the one shown.
        _phone.TextChanged += (_, _) => { _target = null; _info.Items.Clear(); ControlsState(); };
        _lookup.Click += async (_, _) =>
        {
            try
            {
                // Exceptions raised inside the Work callback are caught by Work and shown with its
                // own message. This catch mainly handles failures before the request, such as
                // parsing the phone.
                var phone = ManagerPoints.Phone(_phone.Text);
                _target = null;
                _info.Items.Clear();
                await Work(this, _status, "lookup", new { phone }, reply =>
                {
                    var user = reply.GetProperty("user");
                    ManagerPoints.ValidateUser(user, phone);
                    var wallet = reply.GetProperty("wallet");
                    // The status line for the non-paused case is an empty string, and the Where
                    // filter removes it.
                    var rows = ManagerPoints.UserRows(user).Concat(new[]
                    {
                        "余额：" + ManagerPoints.Text(wallet, "balanceText"), "可用：" + ManagerPoints.Text(wallet, "availableText"),
                        "预留：" + ManagerPoints.Text(wallet, "reservedText"), "会员到期：" + WinFormsMainForm.ManagerVipExpiryText(user.GetProperty("vipExpireAt").GetInt64()),
                        wallet.GetProperty("paused").GetBoolean() ? "豆包请求已暂停，需最高管理员核查。" : "" }).Where(s => s.Length > 0).ToArray();
                    _info.Items.AddRange(rows);
                    // Clone keeps the element usable after the reply's document is gone.
                    _target = user.Clone();
                    _targetPhone = phone;
                    SetStatus(_status, "查询完成，请核对编号和昵称。");
                });
            }
            catch { SetStatus(_status, "请输入完整的11位手机号，查询完成后再充值。"); }
            // Runs on both paths, so amount entry and preview become enabled once _target is set.
            ControlsState();
        };
        _preview.Click += async (_, _) =>
        {
            try
            {
                // A pending journal record or a missing lookup ends the click silently, with no
                // request sent.
                if (_target is not JsonElement selected || _journal.Exists) return;
                var yuan = ManagerPoints.Amount(_amount.Text);
                await Work(this, _status, "preview", new { phone = _targetPhone, userId = selected.GetProperty("userId").GetInt64(),
                    operationType = "topup", amountYuan = yuan }, reply =>
                    {
                        // Preview checks the reply against the selected user and amount and builds
                        // the pending top-up that the confirmation window will save.
                        var pending = ManagerPoints.Preview(reply, selected, yuan);
                        Confirmation(reply, pending);
                    });
            }
            catch { SetStatus(_status, "请输入10至100之间的整数元金额。"); }
        };
        // No request is made here; the ledger window loads its own pages.
        _ledger.Click += (_, _) => { if (!_busy && _target is JsonElement selected) Ledger(selected, _targetPhone); };
        _recover.Click += async (_, _) => await Recover(this, _status);
        // Keeps the window open until the outstanding request finishes and its controls are
        // restored.
        FormClosing += (_, e) => e.Cancel = _busy;
        Shown += (_, _) => { if (_journal.Exists) _recover.Focus(); else _phone.Focus(); };
        SetStatus(_status, _journal.Exists
            ? "本机有待核对充值，请原客服登录并核对结果，勿重复充值。"
            : "输入手机号后点击查询。积分服务未开放时会显示提示。");
        ControlsState();
    }

    /// <summary>
    /// Uses one auto-sized column docked to the top. AutoScroll on the form lets it scroll when the
    /// column is taller than the window.
    /// </summary>
    private static TableLayoutPanel Page(Form form, string title)
    {
        form.Text = title;
        form.StartPosition = FormStartPosition.CenterParent;
        form.Size = new Size(620, 760);
        form.MinimumSize = new Size(460, 480);
        form.AutoScaleMode = AutoScaleMode.Font;
        var page = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(14), TabStop = false };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.AutoScroll = true;
        form.Controls.Add(page);
        return page;
    }

    private static void Label(Control parent, string text) =>
        parent.Controls.Add(new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, TabStop = false });

    private static Button Button(Control parent, string text, int tab)
    {
        var button = new Button { Text = text, AccessibleName = text, AutoSize = true, MinimumSize = new Size(100, 34), TabIndex = tab,
            Dock = parent is FlowLayoutPanel ? DockStyle.None : DockStyle.Fill };
        parent.Controls.Add(button);
        return button;
    }

    private static Button Back(Form form, Control parent, int tab)
    {
        var back = Button(parent, "返回", tab);
        back.Click += (_, _) => form.Close();
        form.CancelButton = back;
        return back;
    }

    private static Label Status(Control parent)
    {
        var state = new Label { AutoSize = true, Dock = DockStyle.Fill, TabStop = false };
        // LiveSetting = AutomationLiveSetting.Off (0), through reflection: Mono's forms lack the type.
        if (typeof(Label).GetProperty("LiveSetting") is { } live) live.SetValue(state, Enum.ToObject(live.PropertyType, 0));
        parent.Controls.Add(state);
        return state;
    }
    private static void SetStatus(Label state, string text) => BusinessNotice.Status(state, text);

    /// <summary>
    /// Lists every descendant depth-first, with each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    private void ControlsState()
    {
        // While busy, Work owns the enabled states and restores them itself.
        if (_busy || IsDisposed) return;
        var pending = _journal.Exists;
        _phone.Enabled = _lookup.Enabled = !pending;
        _amount.Enabled = _preview.Enabled = !pending && _target is not null;
        foreach (var preset in _presets) preset.Enabled = _amount.Enabled;
        _ledger.Enabled = _target is not null;
        _recover.Enabled = pending;
    }
    private async Task Work(Form screen, Label status, string action, object body, Action<JsonElement> completed)
    {
        if (_busy) return;
        if (!_isOwner()) { SetStatus(status, "登录账号或权限已变化，请重新进入管理中心；已提交的充值请原客服核对。"); return; }
        _busy = true;
        // Records the focused control and the enabled state of every input control, so both can be
        // restored after the request.
        var focus = All(screen).FirstOrDefault(c => c.Focused);
        var enabled = All(screen).Where(c => c is System.Windows.Forms.Button or TextBox or ComboBox or ListBox).ToDictionary(c => c, c => c.Enabled);
        foreach (var control in enabled.Keys) control.Enabled = false;
        SetStatus(status, "正在处理，请稍候。");
        try
        {
            var reply = await _request(action, body);
            // If the window closed during the await, the callback is skipped. The finally block
            // still runs.
            if (IsDisposed || screen.IsDisposed) return;
            if (!_isOwner()) throw new InvalidOperationException("登录已变化。");
            // A reply without a true "ok" skips the callback and ends in the generic failure
            // message.
            if (!reply.GetProperty("ok").GetBoolean()) throw new InvalidDataException();
            // Restoring before the callback lets the callback's Finish calls disable buttons
            // without being overwritten.
            foreach (var item in enabled)
                if (!item.Key.IsDisposed) item.Key.Enabled = item.Value;
            completed(reply);
        }
        catch (Exception exception)
        {
            // API errors with code 404 or 503 get the "not open or unavailable" message; every
            // other failure gets the generic one.
            if (!screen.IsDisposed) SetStatus(status,
                exception is HaoZhuiApiClient.ApiException { Code: 404 or 503 }
                    ? "积分管理暂未开放或暂不可用。已提交的充值请稍后核对，勿重复充值。"
                    : "操作未完成，请核对账号、权限和金额；已提交的充值请原客服先核对结果，勿重复充值。");
        }
        finally
        {
            foreach (var item in enabled)
                if (!item.Key.IsDisposed && item.Key.Tag as string != "points-finished") item.Key.Enabled = item.Value;
            _busy = false;
            // Reapplies the journal and target rules on top of the restored states.
            ControlsState();
            if (!screen.IsDisposed && screen.Enabled && focus is not null && !focus.IsDisposed && focus.Enabled) focus.Focus();
        }
    }

    /// <summary>
    /// Shows the child without modal blocking but disables this form meanwhile. On close it
    /// re-enables this form, refreshes control states and returns focus to the original button, or
    /// else to recover or lookup, before disposing the child.
    /// </summary>
    private void ShowChild(Form child, Control from)
    {
        _theme(child);
        Enabled = false;
        child.FormClosing += (_, e) => e.Cancel = _busy;
        child.FormClosed += (_, _) =>
        {
            if (IsDisposed) return;
            Enabled = true;
            ControlsState();
            Activate();
            if (from.Enabled) from.Focus(); else (_recover.Enabled ? _recover : _lookup).Focus();
            child.Dispose();
        };
        child.Show(this);
    }
    /// <summary>
    /// The tag tells Work's finally block never to re-enable this button.
    /// </summary>
    private static void Finish(Button button) { button.Enabled = false; button.Tag = "points-finished"; }

    private void Confirmation(JsonElement preview, PendingTopup pending)
    {
        var child = new ThemedForm();
        var page = Page(child, "确认积分充值");
        var details = new ListBox { AccessibleName = "充值核对信息", TabIndex = 0, Height = 210, Dock = DockStyle.Fill, HorizontalScrollbar = true };
        var summary = preview.GetProperty("summary");
        details.Items.AddRange(ManagerPoints.UserRows(summary.GetProperty("user")));
        // For example, 30 yuan passes 300000 to Money.
        details.Items.AddRange(new[] { "充值金额：" + pending.AmountYuan + "元人民币", "增加：" + ManagerPoints.Money(pending.AmountYuan * 10000L),
            "订单编号：" + pending.OperationId, "确认客服已收款且账号、金额无误。本次只充值AI积分。" });
        page.Controls.Add(details);
        var status = Status(page);
        var confirm = Button(page, "确认已收款，充值积分", 1);
        var recover = Button(page, "核对本次充值结果", 2);
        recover.Enabled = false;
        Back(child, page, 3);
        child.Shown += (_, _) => { details.SelectedIndex = 0; details.Focus(); };
        confirm.Click += async (_, _) =>
        {
            if (_busy || !_isOwner()) { SetStatus(status, "账号或权限已变化，请重新进入管理中心。"); return; }
            // The journal is written before the request, so a top-up the server applied but whose
            // reply was lost can still be checked through recovery. If saving throws, for example
            // because a record already exists, nothing is sent.
            try { _journal.Save(pending); }
            catch { SetStatus(status, "无法保存待核对记录或已有待核对订单，未发送充值，请先核对。"); Finish(confirm); recover.Enabled = _journal.Exists; return; }
            // Confirm is disabled for good even if the request then fails, so the only way forward
            // is recovery and never a second send.
            Finish(confirm);
            recover.Enabled = true;
            // Locks lookup and preview on the main form now that a journal record exists.
            ControlsState();
            await Work(child, status, "confirm", new { preview = ManagerPoints.Text(preview, "confirmation"), confirm = true }, reply =>
            {
                // The journal is cleared only after Receipt accepts the receipt. If Receipt
                // throws, the record stays for recovery.
                ManagerPoints.Receipt(reply.GetProperty("receipt"), pending);
                _journal.Clear(pending);
                Finish(recover);
                // Clearing the target means the next top-up needs a fresh lookup.
                _target = null;
                SetStatus(status, "充值成功。增加" + ManagerPoints.Money(pending.AmountYuan * 10000L) + "\n订单编号：" + pending.OperationId);
                SetStatus(_status, "充值成功。下一笔充值前请重新查询用户。");
            });
        };
        // The recover button is finished only once the journal record is gone.
        recover.Click += async (_, _) => { await Recover(child, status); if (!_journal.Exists) { Finish(recover); } };
        ShowChild(child, _preview);
    }

    private async Task Recover(Form screen, Label status)
    {
        try
        {
            // If reading the journal throws, the catch below shows the message; failures inside
            // the callback are reported by Work.
            var pending = _journal.Read();
            await Work(screen, status, "recover", new { recovery = pending.Recovery }, reply =>
            {
                var result = ManagerPoints.RecoveryState(reply, pending);
                // A "pending" result keeps the journal record, so the operator can check again
                // later.
                if (result == "pending") { SetStatus(status, "原充值仍待核对，请稍后再查询，勿重复充值。"); return; }
                _journal.Clear(pending);
                _target = null;
                SetStatus(status, (result == "completed" ? "已核实充值成功，增加" + ManagerPoints.Money(pending.AmountYuan * 10000L) : "已核实原订单未入账，可以重新查询后充值。") + "\n订单编号：" + pending.OperationId);
                // Copies the result to the main form's status as well.
                SetStatus(_status, status.Text);
            });
        }
        catch { SetStatus(status, "待核对记录无法读取，请联系最高管理员核查，勿重复充值。"); }
    }

    private void Ledger(JsonElement user, string phone)
    {
        var child = new ThemedForm();
        var page = Page(child, "积分明细");
        Label(page, string.Join("，", ManagerPoints.UserRows(user)));
        Label(page, "明细类型，选择后点击查询");
        var filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "明细类型", TabIndex = 0, Dock = DockStyle.Fill };
        filter.Items.AddRange(new[] { "全部", "充值", "消费", "冲正", "退款", "恢复" });
        filter.SelectedIndex = 0;
        page.Controls.Add(filter);
        var load = Button(page, "查询明细", 1);
        var rows = new ListBox { AccessibleName = "积分明细", TabIndex = 2, Height = 330, Dock = DockStyle.Fill, HorizontalScrollbar = true };
        page.Controls.Add(rows);
        var more = Button(page, "加载更多", 3);
        more.Enabled = false;
        var status = Status(page);
        Back(child, page, 4);
        // A cursor of 0 requests the first page. Each reply's nextBeforeSequence becomes the next
        // cursor, and 0 means there are no more pages.
        long cursor = 0;
        string activeFilter = "all";
        async Task LoadAsync(bool reset)
        {
            if (_busy) return;
            if (reset)
            {
                cursor = 0;
                rows.Items.Clear();
                // Any selection without a mapping falls back to "all". The mapped value stays
                // fixed until the next reset load.
                activeFilter = ((string?)filter.SelectedItem) switch { "充值" => "topup", "消费" => "consumption", "冲正" => "reverse",
                    "退款" => "refund", "恢复" => "resume", _ => "all" };
            }
            await Work(child, status, "ledger", new { phone, userId = user.GetProperty("userId").GetInt64(),
                operationType = activeFilter, beforeSequence = cursor }, reply =>
                {
                    // A page that belongs to a different user is rejected as a whole.
                    if (reply.GetProperty("user").GetProperty("userId").GetInt64() != user.GetProperty("userId").GetInt64()) throw new InvalidDataException();
                    var items = reply.GetProperty("items").EnumerateArray().Select(ManagerPoints.LedgerRow).ToArray();
                    var next = reply.GetProperty("nextBeforeSequence").GetInt64();
                    // The cursor has to decrease strictly. For example, with a cursor of 500, a
                    // next value of 420 is accepted but 500 is rejected, which prevents reloading
                    // the same page endlessly. Negative values are always rejected.
                    if (next < 0 || (cursor > 0 && next >= cursor)) throw new InvalidDataException();
                    rows.Items.AddRange(items);
                    cursor = next;
                    SetStatus(status, rows.Items.Count == 0 ? "暂无明细。" : "已显示" + rows.Items.Count + "条明细。");
                });
            // Evaluated after every attempt. A failed load leaves the cursor unchanged, so "load
            // more" can retry the same page.
            more.Enabled = cursor > 0;
        }
        load.Click += async (_, _) => await LoadAsync(true);
        // Continues with the filter chosen at the last reset, even if the combo box has changed
        // since then.
        more.Click += async (_, _) => await LoadAsync(false);
        child.Shown += (_, _) => filter.Focus();
        ShowChild(child, _ledger);
    }
}
