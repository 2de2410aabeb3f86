/*
 * Supports a WinForms client's paid chat requests: it checks receipts the server returns, recovers
 * a request left pending in a local journal, shows the points balance and ledger rows, and lists
 * and opens cited web sources. RecoverAsync reads the journal, or rebuilds it from the wallet
 * action. It then asks the server to stop, recover or report status, passes the returned request
 * through Receipt, and clears the journal once funds are no longer held. AttachRecovery repeats a
 * caller-supplied query on a timer while the owner form is in front, and Dialog and
 * AddSourceActions build modal list dialogs. Most entry points take a current callback and stop
 * acting once it returns false.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal static class AiPaidChat
{
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// True only when the form is visible, has a handle, is not minimized, is the WinForms active
    /// form and is also the window the OS reports as foreground.
    /// </summary>
    internal static bool IsForeground(Form owner) => owner.Visible && owner.IsHandleCreated &&
        owner.WindowState != FormWindowState.Minimized && Form.ActiveForm == owner &&
        GetForegroundWindow() == owner.Handle;

    /// <summary>
    /// Polls query every intervalMilliseconds (5 s by default) from the first Shown until the form
    /// closes or current turns false. Each pending request id gets at most maximumMilliseconds (15
    /// minutes by default) of polling, and never past its AutoRecoverUntil time.
    /// </summary>
    internal static void AttachRecovery(Form owner, Func<bool> current,
        Func<PaidChatPending?> pending, Func<Task> query, int intervalMilliseconds = 5000,
        int maximumMilliseconds = 15 * 60000)
    {
        var timer = new System.Windows.Forms.Timer { Interval = intervalMilliseconds };
        // The request id being polled and the TickCount64 at which it was first seen; a new id
        // restarts the polling window.
        string? requestId = null;
        var started = 0L;
        // Timer ticks run on the UI thread, and awaiting query lets later ticks arrive first, so
        // this flag keeps queries from overlapping.
        var busy = false;
        var closed = false;
        owner.Shown += (_, _) => timer.Start();
        // Setting closed on both close and dispose makes a tick that is already queued return
        // without querying.
        owner.FormClosed += (_, _) => { closed = true; timer.Stop(); };
        owner.Disposed += (_, _) => { closed = true; timer.Dispose(); };
        timer.Tick += async (_, _) =>
        {
            // Stopping here is final, because only Shown starts the timer.
            if (closed || !current())
            {
                timer.Stop();
                return;
            }
            if (busy || !IsForeground(owner))
                return;
            busy = true;
            try
            {
                var pendingValue = pending();
                // A vanished pending entry also counts as a change: its id becomes null and the
                // clock resets, then the null check below returns.
                if (pendingValue?.RequestId != requestId)
                {
                    requestId = pendingValue?.RequestId;
                    started = Environment.TickCount64;
                }
                // AutoRecoverUntil is compared in Unix seconds, and the window in milliseconds.
                // For example, with the default 900000 ms limit, an id first seen 900 s ago is no
                // longer queried even if AutoRecoverUntil is still ahead.
                if (pendingValue is null ||
                    pendingValue.AutoRecoverUntil <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
                    Environment.TickCount64 - started >= maximumMilliseconds)
                    return;
                // Any exception from query is dropped in the catch below, and the next tick tries
                // again.
                await query();
            }
            catch { }
            finally { busy = false; }
        };
    }

    /// <summary>
    /// Returns true only when a confirm label was given, the user pressed that button, and current
    /// is still true after the dialog closes. With a null confirm there is only a close button, so
    /// the result is false.
    /// </summary>
    internal static bool Dialog(Form owner, Func<bool> current, string title,
        IEnumerable<string> rows, string? confirm, JsonElement? receipt = null)
    {
        if (!current())
            return false;
        using var form = new ThemedForm
        {
            Text = title,
            Size = new Size(700, 480),
            MinimumSize = new Size(520, 340),
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Font,
            MinimizeBox = false
        };
        var list = new ListBox
        {
            AccessibleName = title,
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            HorizontalScrollbar = true,
            TabIndex = 0
        };
        list.Items.AddRange(rows.Cast<object>().ToArray());
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            TabStop = false,
            TabIndex = 2
        };
        if (confirm is not null)
            buttons.Controls.Add(new Button
            {
                Text = confirm,
                AccessibleName = confirm,
                AutoSize = true,
                TabIndex = 0,
                DialogResult = DialogResult.OK
            });
        // Being the CancelButton, this also answers Esc with DialogResult.Cancel.
        var closeButton = new Button
        {
            Text = confirm is null ? "返回" : "取消",
            AccessibleName = confirm is null ? "返回" : "取消",
            AutoSize = true,
            TabIndex = 1,
            DialogResult = DialogResult.Cancel
        };
        buttons.Controls.Add(closeButton);
        // The Fill list is added before the bottom-docked panels so those panels take their edge
        // first and the list gets the remaining space.
        form.Controls.Add(list);
        form.Controls.Add(buttons);
        form.CancelButton = closeButton;
        if (receipt is not null)
            AddSourceActions(form, receipt.Value, current);
        // Selecting the first row and focusing the list on Shown starts keyboard and screen-reader
        // users on the content.
        form.Shown += (_, _) =>
        {
            if (list.Items.Count > 0)
                list.SelectedIndex = 0;
            list.Focus();
        };
        // current is checked again because the account may have changed while the modal dialog was
        // open.
        return form.ShowDialog(owner) == DialogResult.OK && current();
    }

    /// <summary>
    /// Returns the journal entry (or null), the server's request receipt when one was obtained, and
    /// a message for the user. Cancellation or a stale account surfaces as
    /// OperationCanceledException from the local Current check, which runs before and after every
    /// await.
    /// </summary>
    internal static async Task<(PaidChatPending? Pending, JsonElement? Receipt, string Message)>
        RecoverAsync(AiConversationAccount account, Func<bool> current, string? journalPath,
            CancellationToken token, bool stop = false)
    {
        void Current()
        {
            if (!current() || token.IsCancellationRequested)
                throw new OperationCanceledException();
        }
        async Task<JsonElement> Request(string action, object? body)
        {
            Current();
            var response = await account.RequestAsync(
                (session, value) => account.Api.PaidChatRequestAsync(session, action, body, value),
                token);
            Current();
            return response;
        }
        Current();
        // The session's username picks the per-account journal file unless journalPath overrides
        // it.
        var owner = await account.RequestAsync(
            (session, _) => Task.FromResult(session.Username), token);
        Current();
        var journal = new PaidChatJournal(journalPath ?? PaidChatJournal.AccountPath(owner));
        var local = journal.Exists ? journal.Read() : null;
        if (local is null)
        {
            var wallet = await Request("wallet", new { });
            // The journal is read again because another writer may have created it during the
            // wallet request.
            if (journal.Exists)
                local = journal.Read();
            else if (wallet.TryGetProperty("activeRequest", out var active) &&
                active.ValueKind != JsonValueKind.Null)
            {
                // A request rebuilt from the wallet has an empty recovery value, so the later
                // branch below queries by status.
                local = new PaidChatPending(Text(active, "requestId"), "",
                    active.GetProperty("conversationId").GetInt64(), 0);
                // Here Receipt only validates the server's active request against the rebuilt
                // entry; it throws on mismatch before anything is saved, and its result is
                // ignored.
                Receipt(active, local);
                local = journal.Save(local);
            }
            if (local is null)
                return (null, null, "当前账号没有待核对请求，可在下方查看积分明细。");
        }
        JsonElement response;
        // Stop takes priority; otherwise a stored recovery value asks whether the request was ever
        // committed, and without one the request's status is fetched by id.
        if (stop)
            response = await Request("stop", new { requestId = local.RequestId });
        else if (local.Recovery.Length > 0)
        {
            response = await Request("recover", new { recovery = local.Recovery });
            var state = Text(response, "state");
            // Recover has three outcomes. not_committed with no request clears the journal and
            // lets the user resend. pending with no request keeps the journal for a later try.
            // Only completed falls through to the receipt check, and any other state throws.
            if (state == "not_committed" &&
                response.GetProperty("request").ValueKind == JsonValueKind.Null)
            {
                journal.Clear(local);
                return (local, null, "已确认原请求未受理，未调用模型。可以重新发送。");
            }
            if (state == "pending" &&
                response.GetProperty("request").ValueKind == JsonValueKind.Null)
                return (local, null, "原请求尚未确认，编号已保留，请稍后再次查询。");
            if (state != "completed")
                throw new InvalidDataException("原请求状态尚未确认。");
        }
        else
            response = await Request("status", new { requestId = local.RequestId });
        var request = response.GetProperty("request");
        // The journal is cleared only once funds are settled or released; a held receipt keeps the
        // entry for the next recovery.
        if (Receipt(request, local))
            journal.Clear(local);
        // Clone detaches the element from the response's JsonDocument so the caller can keep it.
        return (local, request.Clone(), ReceiptText(request));
    }

    /// <summary>
    /// Builds a button whose text shows the balance. It loads once when the owner is first shown
    /// and again after the wallet form it opens is closed.
    /// </summary>
    internal static Button AccountEntry(Form owner, AiConversationAccount account, int tab,
        string? journalPath = null)
    {
        var button = new Button
        {
            Name = "paidPointsEntry",
            Text = "积分：查询中",
            AccessibleName = "积分：查询中",
            Width = 360,
            TabIndex = tab
        };
        // Each Load takes a new version, and only the newest may write the button. If load 1
        // finishes after load 2 has started, version 1 no longer equals revision 2 and its result
        // is dropped.
        var revision = 0;
        async Task Load()
        {
            var version = ++revision;
            bool Current() => !owner.IsDisposed && !owner.Disposing && account.IsCurrent;
            try
            {
                var response = await account.RequestAsync(
                    (session, value) => account.Api.PaidChatRequestAsync(session, "wallet", new { }, value),
                    CancellationToken.None);
                if (Current() && version == revision)
                {
                    var wallet = response.GetProperty("wallet");
                    button.Text = button.AccessibleName = "积分：" + Text(wallet, "balanceText");
                }
            }
            catch
            {
                // Failures write the retry text only under the same newest-load and live-account
                // conditions.
                if (Current() && version == revision)
                    button.Text = button.AccessibleName = "积分：暂未获取，点击查询";
            }
        }
        owner.Shown += async (_, _) => await Load();
        button.Click += async (_, _) =>
        {
            // This repeats Load's Current check inline because that helper is local to Load.
            if (!(!owner.IsDisposed && !owner.Disposing && account.IsCurrent))
                return;
            using var points = new PaidChatWalletForm(account, null, journalPath);
            points.ShowDialog(owner);
            // Checked again after the modal wallet form closes, before refocusing and reloading.
            if (!owner.IsDisposed && !owner.Disposing && account.IsCurrent)
            {
                button.Focus();
                await Load();
            }
        };
        return button;
    }

    /// <summary>
    /// Exact, case-sensitive match against the Models array.
    /// </summary>
    internal static bool IsPaid(string model) => Models.Contains(model);

    internal static string ModelName(string model) => model switch
    {
        "doubao-seed-2-1-pro-260628" => "豆包 Pro（收费）",
        "doubao-seed-2-1-turbo-260628" => "豆包 Turbo（收费）",
        _ => model
    };

    internal static string Text(JsonElement value, string key) => ManagerPoints.Text(value, key);

    /// <summary>
    /// Checks a receipt against the journal entry and returns true when funds are final (settled or
    /// released) and false while held, throwing InvalidDataException on any inconsistency. For
    /// example, with reservedUnits 500, fundsState settled, chargeUnits 320 and state
    /// usage_confirmed, it returns true; chargeUnits 600 or state release_due would throw.
    /// </summary>
    internal static bool Receipt(JsonElement receipt, PaidChatPending pending)
    {
        pending.Validate();
        if (Text(receipt, "requestId") != pending.RequestId ||
            receipt.GetProperty("conversationId").GetInt64() != pending.ConversationId ||
            !IsPaid(Text(receipt, "model")))
            throw new InvalidDataException("收费请求不匹配，请核对原请求。");
        var state = Text(receipt, "state");
        var funds = Text(receipt, "fundsState");
        var reserved = receipt.GetProperty("reservedUnits").GetInt64();
        // reservedUnits must lie in 0..100000 and state must be one of the five listed values.
        if (reserved < 0 || reserved > 100000 || !(new[]
            {
                "dispatched", "pending_usage", "usage_confirmed", "release_due", "no_charge"
            }).Contains(state))
            throw new InvalidDataException("收费结果不完整，请核对原请求。");
        var charge = receipt.GetProperty("chargeUnits");
        // Held funds must have a null charge and a state that is still in progress.
        if (funds == "held")
        {
            if (charge.ValueKind != JsonValueKind.Null ||
                state is not ("dispatched" or "pending_usage"))
                throw new InvalidDataException("待结算金额状态不一致。");
        }
        else if (funds is "settled" or "released")
        {
            // A final charge must be an integer between 0 and the reserved amount, and released
            // funds must charge exactly 0.
            if (!charge.TryGetInt64(out var units) || units < 0 || units > reserved ||
                (funds == "released" && units != 0))
                throw new InvalidDataException("结算金额无效，请核对原请求。");
            // Because && binds tighter than ||, these are two separate rules: settled needs
            // usage_confirmed, and released needs release_due or no_charge.
            if (funds == "settled" && state != "usage_confirmed" ||
                funds == "released" && state is not ("release_due" or "no_charge"))
                throw new InvalidDataException("结算状态不一致，请核对原请求。");
        }
        else
            throw new InvalidDataException("未知结算状态，请核对原请求。");
        Text(receipt, "content");
        Text(receipt, "reservedText");
        Text(receipt, "chargeText");
        return funds != "held";
    }

    /// <summary>
    /// Empty whenever there is answer content; otherwise it explains a released or settled outcome,
    /// and it is empty for anything else.
    /// </summary>
    internal static string ChatStatus(JsonElement receipt) =>
        Text(receipt, "content").Length > 0 ? "" :
        Text(receipt, "fundsState") == "released" ? "本次未取得回答，预留积分已释放。" :
        Text(receipt, "fundsState") == "settled" ? "本次未取得有效回答，可在积分明细查看结果。" : "";

    /// <summary>
    /// Builds a one-line summary. Held funds read as waiting for settlement when state is
    /// pending_usage, and as answering otherwise. Released reads as nothing charged. Other final
    /// funds read as failed consumption when content is empty and settled when it is not. While
    /// funds are held, the charge part shows pending text instead of chargeText.
    /// </summary>
    internal static string ReceiptText(JsonElement receipt)
    {
        var funds = Text(receipt, "fundsState");
        var result = funds == "held"
            ? Text(receipt, "state") == "pending_usage" ? "待结算" : "正在回答"
            : funds == "released" ? "预留已释放，本次不扣积分"
            : Text(receipt, "content").Length == 0 ? "失败消费" : "已结算";
        return result + "；预留：" + Text(receipt, "reservedText") + "；扣费：" +
            (funds == "held" ? "待结算" : Text(receipt, "chargeText"));
    }

    /// <summary>
    /// A non-empty displayText string is returned as it is. Otherwise the row is built from kind,
    /// the settle request's model, search and thinking flags, the signed change, the balance and
    /// the time.
    /// </summary>
    internal static string LedgerRow(JsonElement item)
    {
        // Missing or non-integer fields count as 0.
        long Units(string key) => item.TryGetProperty(key, out var value) && value.TryGetInt64(out var number)
            ? number : 0;
        if (item.TryGetProperty("displayText", out var display) && display.ValueKind == JsonValueKind.String &&
            display.GetString() is { Length: > 0 } text)
            return text;
        var reason = Text(item, "kind") switch
        {
            "topup" => "充值", "settle" => "聊天AI", "reverse" => "冲正", "refund_paid" => "退款", _ => "积分变动"
        };
        if (Text(item, "kind") == "settle" && item.TryGetProperty("request", out var request))
            reason += " " + (Text(request, "model") == Models[0] ? "豆包 2.1 Pro" :
                Text(request, "model") == Models[1] ? "豆包 2.1 Turbo" : Text(request, "model")) + " " +
                (request.TryGetProperty("search", out var search) && search.ValueKind == JsonValueKind.True ? "联网" : "") +
                (Text(request, "thinking") == "enabled" ? "深度思考" : "普通");
        // deltaUnits wins whenever the key exists. Without it the sign comes from kind: a topup
        // with units 1250 shows "+12.50", and a settle with units 37 shows "-0.37".
        var delta = item.TryGetProperty("deltaUnits", out var value) ? Units("deltaUnits") :
            Text(item, "kind") switch
            {
                "topup" => Units("units"), "settle" or "refund_paid" => -Units("units"),
                "reverse" => -Units("removedUnits"), _ => 0
            };
        // Units are shown divided by 100 with two decimals in invariant culture. Time is shown at
        // a fixed UTC+8 offset, and a missing "at" yields the Unix epoch.
        var formatted = (delta > 0 ? "+" : "") + ((decimal)delta / 100).ToString("F2", CultureInfo.InvariantCulture) +
            "; 剩余: " + (item.TryGetProperty("balanceUnits", out value) ? ((decimal)Units("balanceUnits") / 100).ToString("F2", CultureInfo.InvariantCulture) : "暂未提供") +
            "; 时间: " + DateTimeOffset.FromUnixTimeSeconds(Units("at")).ToOffset(TimeSpan.FromHours(8))
                .ToString("yyyy/M/d HH:mm:ss", CultureInfo.InvariantCulture);
        return reason + "; 积分: " + formatted;
    }

    /// <summary>
    /// Lazily yields three fixed rows (search on/off, call count and pre-cap charge) followed by
    /// one row per source.
    /// </summary>
    internal static IEnumerable<string> SearchDetails(JsonElement receipt)
    {
        var enabled = receipt.TryGetProperty("search", out var value) && value.ValueKind == JsonValueKind.True;
        yield return "联网搜索：" + (enabled ? "开启" : "关闭");
        // The call count is shown only when usage.searchCalls is a non-negative integer.
        var reported = receipt.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object &&
            usage.TryGetProperty("searchCalls", out var calls) && calls.ValueKind == JsonValueKind.Number &&
            calls.TryGetInt64(out var number) && number >= 0;
        yield return "搜索次数：" + (reported ? usage.GetProperty("searchCalls").GetInt64().ToString() : "未报告");
        yield return "搜索费用（封顶前）：" + (receipt.TryGetProperty("searchChargeText", out var charge) &&
            charge.ValueKind == JsonValueKind.String ? charge.GetString() : "未报告");
        foreach (var source in Sources(receipt))
            yield return "来源：" + source.Title + "；网址：" + source.Address;
    }

    /// <summary>
    /// Keeps only object entries of sources; a missing or non-array value gives an empty array.
    /// Addresses are not filtered here.
    /// </summary>
    internal static (string Title, string Address)[] Sources(JsonElement receipt) =>
        receipt.TryGetProperty("sources", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.Object)
                .Select(value => (Text(value, "title"), Text(value, "url"))).ToArray()
            : Array.Empty<(string, string)>();

    /// <summary>
    /// Requires an absolute http or https URI with a non-empty host and no user info, and rejects
    /// any control character or backslash in the raw string.
    /// </summary>
    internal static bool SafeSourceUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0 &&
        !url.Any(char.IsControl) && !url.Contains('\\');

    /// <summary>
    /// Finds each http or https run up to whitespace, an angle bracket or a quote. The text from
    /// the start of that line up to the URL becomes the title, and trailing full-width punctuation
    /// and closing brackets are trimmed from the address. It keeps only addresses that pass
    /// SafeSourceUrl and, for duplicates, the first one.
    /// </summary>
    internal static (string Title, string Address)[] TextSources(string text) =>
        Regex.Matches(text, @"https?://[^\s<>""']+").Cast<Match>().Select(match =>
        {
            // LastIndexOf gives -1 when no newline precedes the match, so adding 1 starts the
            // title at index 0.
            var newline = text.LastIndexOf('\n', match.Index) + 1;
            return (text[newline..match.Index].Trim(),
                match.Value.TrimEnd('。', '，', '；', ')', ']', '}'));
        }).Where(source => SafeSourceUrl(source.Item2)).DistinctBy(source => source.Item2).ToArray();

    internal static void AddSourceActions(Form dialog, JsonElement receipt, Func<bool> current) =>
        AddSourceActions(dialog, Sources(receipt), current);

    internal static void AddSourceActions(Form dialog, (string Title, string Address)[] sources,
        Func<bool> current)
    {
        // Without sources the dialog gets no source row at all.
        if (sources.Length == 0)
            return;
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            TabStop = false,
            TabIndex = 1
        };
        var list = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "引用来源",
            Width = 400,
            TabIndex = 0
        };
        // Items are added in sources order so SelectedIndex maps straight back into the array.
        list.Items.AddRange(sources.Select(source => source.Title + "；" + source.Address).Cast<object>().ToArray());
        list.SelectedIndex = 0;
        var open = new Button { Text = "打开来源", AccessibleName = "打开来源", AutoSize = true, TabIndex = 1 };
        open.Click += (_, _) =>
        {
            if (!current() || list.SelectedIndex < 0)
                return;
            var address = sources[list.SelectedIndex].Address;
            // Checked on click because sources taken from a receipt are not filtered by Sources.
            if (!SafeSourceUrl(address))
            {
                ThemedMessageBox.Show(dialog, "此来源不是可安全打开的网页地址。", "引用来源",
                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                return;
            }
            // UseShellExecute hands the address to the system's default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true }); }
            catch
            {
                ThemedMessageBox.Show(dialog, "无法打开来源网页。", "引用来源",
                    MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            }
        };
        actions.Controls.AddRange(new Control[] { list, open });
        dialog.Controls.Add(actions);
    }

    /// <summary>
    /// Order matters: LedgerRow maps Models[0] and Models[1] to their display names.
    /// </summary>
    internal static readonly string[] Models =
    {
        "doubao-seed-2-1-pro-260628",
        "doubao-seed-2-1-turbo-260628"
    };
}

/// <summary>The wallet action's body: the session alone names the wallet, so it is empty.</summary>
internal sealed record PaidChatWalletRequest;

/// <summary>
/// One ledger page: Type is "all", "topup", "consumption" or "adjustment"; BeforeSequence is the
/// previous page's nextBeforeSequence, 0 for the newest page.
/// </summary>
internal sealed record PaidChatLedgerRequest(string Type, long BeforeSequence);
