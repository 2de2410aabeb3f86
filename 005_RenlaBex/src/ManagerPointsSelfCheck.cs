/*
 * Runs local checks of the manager points top-up path and returns a process exit code: 0 when
 * everything passes, 1 otherwise. Run first tests the parsing, formatting and validation helpers
 * and the on-disk journal. It then tests the HTTP client against fake handlers. Last, it drives
 * the real forms on an off-screen owner window inside a message loop. The canned user, lookup,
 * preview, receipt and recovery JSON are shared by all three phases. Each passing Check adds to a
 * shared counter that Run prints, and the journal file and its lock file are deleted when Run
 * ends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenlaBex;

internal static class ManagerPointsSelfCheck
{
    /// <summary>
    /// The shared identity used inside Lookup, Preview and the ledger replies. ValidateUser must
    /// accept it with phone 13800000007 and reject 13800000008.
    /// </summary>
    static readonly JsonElement User = Json(new { userId = 7, nickname = "本地测试", phoneTail = "0007", banTimeoutAt = 4102444800L });
    /// <summary>
    /// The balance and refunded texts end in a four-decimal yuan value. The walletShowsExactRmb
    /// check searches the displayed account list for that tail.
    /// </summary>
    static readonly JsonElement Lookup = Json(new { ok = true, user = User, wallet = new { balanceText = "100.01积分（1.0001元人民币）", chargedAmountText = "100.00积分（1.00元人民币）", refundedAmountText = "0.01积分（0.0001元人民币）", isVip = false } });
    /// <summary>
    /// The expected order. Preview and Receipt copy its OperationId and Recovery, and the checks
    /// compare it with == and derive variants with `with`, so an equal record must come back.
    /// </summary>
    static readonly PendingTopup Pending = new("topup-7-1234567890abcdef1234567890abcdef", 10, "local-read-only-recovery");
    /// <summary>
    /// units 100000 and its amountText match Money(100000), so any single mutated field makes the
    /// preview disagree with the order and must be rejected.
    /// </summary>
    static readonly JsonElement Preview = Json(new { ok = true, summary = new { action = "topup", user = User, amountYuan = 10, units = 100000, amountText = "1000.00积分（10.00元人民币）" }, operationId = Pending.OperationId, recovery = Pending.Recovery, confirmation = "local-confirm-only" });
    static readonly JsonElement Receipt = Json(new { kind = "topup", id = Pending.OperationId, amountYuan = 10, units = 100000, unitsText = "1000.00积分（10.00元人民币）", completedAt = 1800000000L, balanceUnits = 30 });
    /// <summary>
    /// Incremented only by Check, so at the end it counts the assertions that passed across all
    /// phases.
    /// </summary>
    static int _checks;

    /// <summary>
    /// A failure throws with the check's name as the message, which stops the current phase and is
    /// printed after pointsCheckFailure or pointsWindowFailure.
    /// </summary>
    static void Check(bool value, string name) { if (!value) throw new InvalidOperationException(name); _checks++; Console.WriteLine($"{name}=True"); }
    /// <summary>
    /// Any exception type counts as the expected rejection. Normal completion returns false.
    /// </summary>
    static bool Reject(Action action) { try { action(); return false; } catch { return true; } }
    static async Task<bool> RejectAsync(Func<Task> action) { try { await action(); return false; } catch { return true; } }
    static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
    /// <summary>
    /// Round-trips through JsonNode so a fresh copy is mutated each time and the shared static
    /// fixtures stay unchanged.
    /// </summary>
    static JsonElement Changed(JsonElement value, Action<JsonNode> change) { JsonNode node = JsonNode.Parse(value.GetRawText())!; change(node); return JsonSerializer.SerializeToElement(node); }
    /// <summary>
    /// When no receipt is given, the default serializer still writes receipt as null.
    /// </summary>
    static JsonElement Recovery(string state, JsonElement? receipt = null) => Json(new { ok = true, operationId = Pending.OperationId, state, receipt });

    /// <summary>
    /// Keeps check windows invisible: out of the taskbar and placed far off-screen. It is also
    /// passed to ManagerPointsForm to apply to the windows that form opens. Non-Form controls are
    /// left alone.
    /// </summary>
    internal static void HideFromTaskbar(Control control)
    {
        if (control is Form form) { form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-10000, -10000); }
    }

    internal static int Run()
    {
        // The directory is required to exist already and is never created. Without it, Run returns
        // 1 before any check.
        string fixture = Path.Combine(Environment.CurrentDirectory, ".codex_test");
        if (!Directory.Exists(fixture)) { Console.WriteLine("Run from the desktop project with its existing .codex_test directory."); return 1; }
        // A 32-hex-digit GUID in the name keeps separate runs from sharing a journal or lock file.
        string path = Path.Combine(fixture, "points-self-check-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            ProtocolAndJournal(path);
            // Blocks until the HTTP phase ends, before the message loop starts. GetResult rethrows
            // the original exception into the catch below.
            Http().GetAwaiter().GetResult();
            bool passed = false; using var owner = new Form { ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(-10000, -10000) };
            // Runs the window phase once the owner is shown, so forms can be owned by it.
            // Exceptions are caught here, not by the outer catch, so failure shows up as passed
            // staying false. The finally exits the message loop in both outcomes so
            // Application.Run returns.
            owner.Shown += async (_, _) => { try { await Windows(owner, path); passed = true; } catch (Exception e) { Console.WriteLine("pointsWindowFailure=" + e.Message); } finally { owner.Dispose(); Application.ExitThread(); } };
            Application.Run(owner);
            Console.WriteLine($"managerPointsChecks={_checks}, passed={passed}");
            return passed ? 0 : 1;
        }
        catch (Exception e) { Console.WriteLine("pointsCheckFailure=" + e.Message); return 1; }
        finally { File.Delete(path); File.Delete(path + ".lock"); }
    }

    static void ProtocolAndJournal(string path)
    {
        // Only proves these four values parse to themselves.
        Check(new[] { "10", "30", "50", "100" }.All(s => ManagerPoints.Amount(s) == int.Parse(s)), "amountRange");
        // Covers below and above range, a fraction, exponent and sign forms, full-width digits,
        // empty input, and a value beyond int range.
        foreach (string value in new[] { "9", "101", "10.5", "1e2", "-10", "１０", "", "2147483648" }) Check(Reject(() => ManagerPoints.Amount(value)), "rejectAmount_" + value);
        // Traced: 1 unit gives 0.01 points and 0.0001 yuan, 10001 gives 100.01 and 1.0001, and
        // 100000 gives 1000.00 and 10.00. That is 100 units per point and 10000 per yuan, with
        // four yuan decimals only when needed.
        Check(ManagerPoints.Money(1) == "0.01积分（0.0001元人民币）" && ManagerPoints.Money(10001) == "100.01积分（1.0001元人民币）" && ManagerPoints.Money(100000) == "1000.00积分（10.00元人民币）", "exactMoney");
        Check(Reject(() => ManagerPoints.Money(-1)) && Reject(() => ManagerPoints.Phone("1380007")), "invalidMoneyPhone");
        // The first call runs unchecked, so a throw here aborts the phase instead of recording a
        // failed check.
        ManagerPoints.ValidateUser(User, "13800000007"); Check(Reject(() => ManagerPoints.ValidateUser(User, "13800000008")), "lookupIdentity");
        Check(ManagerPoints.Preview(Preview, User, 10) == Pending, "matchingPreview");
        // Each mutation changes exactly one thing: user id, nickname, units, amount text, an
        // operation id for another user, or an empty recovery proof. Every variant must throw.
        foreach (Action<JsonNode> mutate in new Action<JsonNode>[] { n => n["summary"]!["user"]!["userId"] = 8, n => n["summary"]!["user"]!["nickname"] = "changed", n => n["summary"]!["units"] = 1, n => n["summary"]!["amountText"] = "wrong", n => n["operationId"] = "topup-8-1234567890abcdef", n => n["recovery"] = "" }) Check(Reject(() => ManagerPoints.Preview(Changed(Preview, mutate), User, 10)), "rejectChangedPreview");
        // Must not throw; the unmutated receipt matches Pending.
        ManagerPoints.Receipt(Receipt, Pending);
        foreach (Action<JsonNode> mutate in new Action<JsonNode>[] { n => n["id"] = "another", n => n["units"] = 1, n => n["amountYuan"] = 30, n => n.AsObject().Remove("unitsText") }) Check(Reject(() => ManagerPoints.Receipt(Changed(Receipt, mutate), Pending)), "rejectIncompleteReceipt");
        // Each of the three states comes back as given when it is consistent. "completed" is
        // paired with a receipt here.
        Check(ManagerPoints.RecoveryState(Recovery("completed", Receipt), Pending) == "completed" && ManagerPoints.RecoveryState(Recovery("pending"), Pending) == "pending" && ManagerPoints.RecoveryState(Recovery("not_committed"), Pending) == "not_committed", "threeRecoveryStates");
        // A receipt alongside "not_committed" and an unrecognised state are both errors rather
        // than guesses.
        Check(Reject(() => ManagerPoints.RecoveryState(Recovery("not_committed", Receipt), Pending)) && Reject(() => ManagerPoints.RecoveryState(Recovery("unknown"), Pending)), "rejectAmbiguousRecovery");
        // The requested amount is below one cent, so the refunded units and cash are zero. The row
        // must still show both the requested tail and the zero cash.
        var refund = ManagerPoints.LedgerRow(Json(new { kind = "refund_below_cent", id = "refund-7-local", at = 1800000000L, requestedUnitsText = "0.01积分（0.0001元人民币）", unitsText = "0.00积分（0.00元人民币）", cashText = "0.00元人民币" }));
        Check(refund.Contains("申请：0.01积分（0.0001元人民币）") && refund.Contains("退款现金：0.00元人民币"), "refundLedgerPreservesRequestedTailAndCash");
        var journal = new PointsJournal(path); journal.Save(Pending);
        // A fresh instance reads the same order, so Save reached the disk.
        Check(new PointsJournal(path).Read() == Pending, "journalReopen");
        byte[] before = File.ReadAllBytes(path);
        // A second, different order cannot replace a stored one, and the file bytes stay
        // identical.
        Check(Reject(() => journal.Save(Pending with { AmountYuan = 30 })) && before.SequenceEqual(File.ReadAllBytes(path)), "journalNoOverwrite");
        Check(Reject(() => journal.Clear(Pending with { AmountYuan = 30 })) && journal.Exists, "journalExactClear");
        // Holding the lock file with FileShare.None makes Clear fail without touching the journal.
        using (var held = new FileStream(path + ".lock", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Check(Reject(() => journal.Clear(Pending)) && before.SequenceEqual(File.ReadAllBytes(path)), "journalExclusiveLock");
        journal.Clear(Pending); Check(!journal.Exists, "journalClearsExactOrder");
        // A corrupt file still counts as existing but can be neither read nor overwritten, so it
        // blocks new orders.
        File.WriteAllText(path, "broken"); Check(journal.Exists && Reject(() => journal.Read()) && Reject(() => journal.Save(Pending)), "damagedJournalBlocks");
        File.Delete(path); int saved = 0;
        // Two instances race to save. The loser is expected to throw IOException or
        // InvalidOperationException; any other type would escape Parallel.For as an
        // AggregateException.
        System.Threading.Tasks.Parallel.For(0, 2, _ => { try { new PointsJournal(path).Save(Pending); Interlocked.Increment(ref saved); } catch (IOException) { } catch (InvalidOperationException) { } });
        Check(saved == 1 && journal.Read() == Pending, "journalConcurrentSaveOnce");
        journal.Clear(Pending);
    }

    static async Task Http()
    {
        // The client must send manager points calls through the pinned handler only, which the
        // Calls count on ordinary confirms.
        using var ordinary = new Handler(); using var pinned = new Handler();
        var api = new HaoZhuiApiClient(ordinary, pinned);
        var session = new UserSession("manager", "管理", "local-token", "", 0, false, 0, "", true, "");
        using var policy = HaoZhuiApiClient.CreateMusicRecognitionHandler();
        // Only asserts that redirects are off and that some certificate callback is set.
        Check(!policy.AllowAutoRedirect && policy.ServerCertificateCustomValidationCallback != null, "pinnedNoRedirectPolicy");
        foreach (string action in new[] { "lookup", "preview", "confirm", "ledger", "recover" })
        {
            await api.ManagerPointsRequestAsync(session, action, new { ok = true }, default);
            // The route is the fixed base path plus the action name, with the session token as a
            // Bearer header.
            Check(pinned.Uri!.AbsoluteUri == "https://203.0.113.10/pririria_api/public/index.php/api/manager/ai-points/" + action && pinned.Auth == "Bearer local-token", "route_" + action);
        }
        Check(ordinary.Calls == 0, "neverUsesRedirectingTransport");
        // 401, 308 and 503 must each fail after exactly one send, with no retry and no redirect
        // followed.
        foreach (HttpStatusCode status in new[] { HttpStatusCode.Unauthorized, HttpStatusCode.RedirectKeepVerb, HttpStatusCode.ServiceUnavailable })
        {
            pinned.Status = status; int before = pinned.Calls;
            Check(await RejectAsync(() => api.ManagerPointsRequestAsync(session, "confirm", new { value = "local", ok = true }, default)) && pinned.Calls == before + 1, "singleSend_" + status);
        }
        // Fail makes the handler throw after it has counted and recorded the request, as a dropped
        // connection would.
        pinned.Status = HttpStatusCode.OK; pinned.Fail = true; int count = pinned.Calls;
        Check(await RejectAsync(() => api.ManagerPointsRequestAsync(session, "confirm", new { }, default)) && pinned.Calls == count + 1, "offlineNeverRetries");
        // 262145 characters is one past 262144, so the client must reject an over-long body.
        pinned.Fail = false; pinned.Body = new string('x', 262145);
        Check(await RejectAsync(() => api.ManagerPointsRequestAsync(session, "lookup", new { }, default)), "responseBound");
        count = pinned.Calls;
        // Lacking CanManageVip, or an action outside the five routes, must fail locally without
        // any send.
        Check(await RejectAsync(() => api.ManagerPointsRequestAsync(session with { CanManageVip = false }, "lookup", new { }, default)) && await RejectAsync(() => api.ManagerPointsRequestAsync(session, "reverse", new { }, default)) && pinned.Calls == count, "localPermissionAndActionGuard");
    }

    sealed class Handler : System.Net.Http.HttpMessageHandler
    {
        /// <summary>
        /// Holds the last request's URI, authorization and body for the assertions. Status and Body
        /// set the reply, and Fail forces an exception.
        /// </summary>
        internal int Calls; internal HttpStatusCode Status = HttpStatusCode.OK; internal string Body = "{\"ok\":true}"; internal bool Fail; internal string Auth = ""; internal Uri? Uri; internal JsonElement Sent;
        protected override async Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken token)
        {
            Calls++; Uri = request.RequestUri; Auth = request.Headers.Authorization?.ToString() ?? "";
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            // Cloned because the parsed document is disposed when the method returns.
            Sent = body.RootElement.Clone(); if (Fail) throw new System.Net.Http.HttpRequestException("local offline");
            return new System.Net.Http.HttpResponseMessage(Status) { Content = new System.Net.Http.StringContent(Body, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Depth-first, each parent before its children. The root itself is not included.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// Single throws on zero or several matches, so every lookup also checks that the accessible
    /// name is unique.
    /// </summary>
    static T Named<T>(Control root, string name) where T : Control => All(root).OfType<T>().Single(c => c.AccessibleName == name);
    static Button Button(Control root, string name) => Named<Button>(root, name);
    static async Task Until(Func<bool> ready)
    {
        // Polls up to 100 times at 10 ms. Each await yields to the message loop so the form can
        // process the reply.
        for (int i = 0; i < 100 && !ready(); i++) await Task.Delay(10);
        if (!ready()) throw new InvalidOperationException("window did not finish");
    }

    static async Task Windows(Form owner, string path)
    {
        // Send stands in for the API. It records each request with a pending reply that the test
        // completes later, keeping the form busy until then. sameOwner is what the form sees as
        // its account check.
        var journal = new PointsJournal(path); var calls = new List<(string Action, JsonElement Body, TaskCompletionSource<JsonElement> Reply)>(); bool sameOwner = true;
        Task<JsonElement> Send(string action, object body)
        {
            // A confirm may only go out once the journal already holds the order.
            if (action == "confirm") Check(journal.Read() == Pending, "journalDurableBeforeSend");
            // Stops SetResult from running the form's continuation inline inside the test code.
            var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls.Add((action, Json(body), reply)); return reply.Task;
        }
        ManagerPointsForm OpenForm() { var page = new ManagerPointsForm(Send, () => sameOwner, new PointsJournal(path), HideFromTaskbar); HideFromTaskbar(page); page.Show(owner); return page; }
        // Completes the newest request and waits until the status label leaves its busy text.
        async Task Reply(Form form, JsonElement reply) { calls[^1].Reply.SetResult(reply); await Until(() => Named<Label>(form, "状态").Text != "正在处理，请稍候。"); }
        async Task Lookup(ManagerPointsForm form) { Named<TextBox>(form, "完整手机号").Text = "13800000007"; Button(form, "查询积分账户").PerformClick(); await Reply(form, ManagerPointsSelfCheck.Lookup); }
        // Answers the preview with the valid fixture and waits for the confirmation window owned
        // by the page.
        async Task<Form> Prepare(ManagerPointsForm form) { Named<TextBox>(form, "充值金额").Text = "10"; Button(form, "核对充值信息").PerformClick(); calls[^1].Reply.SetResult(Preview); await Until(() => form.OwnedForms.Length == 1); return form.OwnedForms.Single(); }
        using (var page = OpenForm())
        {
            // No AcceptButton means Enter cannot trigger a charge.
            int count; Check(calls.Count == 0 && page.AcceptButton == null && page.CancelButton != null, "openNeverSendsOrDefaultsToCharge");
            // Every input control needs an accessible name, and panels and labels must not take
            // tab focus.
            Check(All(page).Where(c => c is System.Windows.Forms.Button or TextBox or ListBox or ComboBox).All(c => !string.IsNullOrWhiteSpace(c.AccessibleName)) && All(page).Where(c => c is Panel or Label).All(c => !c.TabStop), "nativeAccessibleControls");
            await Lookup(page);
            Check(Named<ListBox>(page, "积分账户资料").Items.Cast<string>().Any(s => s.Contains("0.0001元人民币")), "walletShowsExactRmb");
            count = calls.Count;
            Button(page, "填入10元").PerformClick();
            Named<TextBox>(page, "充值金额").Focus();
            Check(calls.Count == count, "typingFocusPresetNeverSends");
            Button(page, "查看积分明细").PerformClick();
            var ledger = page.OwnedForms.Single();
            // Index 1 must map to the "topup" filter sent when the query button is pressed.
            Named<ComboBox>(ledger, "明细类型").SelectedIndex = 1;
            Check(calls.Count == count, "ledgerSelectionNeverSends");
            Button(ledger, "查询明细").PerformClick(); var first = calls[^1];
            Check(first.Body.GetProperty("filter").GetString() == "topup", "explicitLedgerFilter");
            // nextBeforeSequence 30 becomes the cursor for the next page. A reply with 0 and no
            // items ends paging.
            await Reply(ledger, Json(new { ok = true, user = User, items = new[] { Receipt }, nextBeforeSequence = 30 }));
            Button(ledger, "加载更多").PerformClick(); var secondRequest = calls[^1];
            Check(secondRequest.Body.GetProperty("beforeSequence").GetInt64() == 30, "ledgerCursor");
            await Reply(ledger, Json(new { ok = true, user = User, items = Array.Empty<object>(), nextBeforeSequence = 0 }));
            Check(!Button(ledger, "加载更多").Enabled && Named<ListBox>(ledger, "积分明细").Items.Count == 1, "ledgerEnd");
            Button(ledger, "返回").PerformClick(); Check(page.Enabled && Button(page, "查看积分明细").Focused, "ledgerReturnFocus");
            Button(page, "核对充值信息").PerformClick();
            // A preview whose units disagree opens no confirmation and writes no journal.
            await Reply(page, Changed(Preview, n => n["summary"]!["units"] = 1));
            Check(page.OwnedForms.Length == 0 && !journal.Exists, "badPreviewNeverConfirms");
            var confirmation = await Prepare(page);
            Check(confirmation.AcceptButton == null && Named<ListBox>(confirmation, "充值核对信息").Focused && !page.Enabled, "confirmationStartsOnDetails");
            count = calls.Count; Button(confirmation, "返回").PerformClick();
            Check(!journal.Exists && calls.Count == count && Button(page, "核对充值信息").Focused, "cancelNoMoneyAndReturnFocus");
            confirmation = await Prepare(page);
            // The second click must send nothing, and closing while busy must be ignored. The
            // confirm body has exactly two properties.
            Button(confirmation, "确认已收款，充值积分").PerformClick(); count = calls.Count; Button(confirmation, "确认已收款，充值积分").PerformClick();
            confirmation.Close(); Check(calls.Count == count && !confirmation.IsDisposed && journal.Exists && calls[^1].Body.EnumerateObject().Count() == 2, "duplicateAndBusyCloseBlocked");
            // A network failure after sending keeps the journal and does not resend. Only the
            // result-check button becomes available.
            calls[^1].Reply.SetException(new System.Net.Http.HttpRequestException("local offline"));
            await Until(() => Button(confirmation, "核对本次充值结果").Enabled);
            Check(journal.Exists && calls.Count == count, "offlineRetainsOrderNoRetry");
            Button(confirmation, "返回").PerformClick(); page.Close();
        }
        using (var page = OpenForm())
        {
            // With a journal left over, a new lookup is blocked until the last order is checked.
            int count = calls.Count; Check(!Button(page, "查询积分账户").Enabled && Button(page, "核对上次充值结果").Enabled, "reopenBlocksNewTopup");
            await Task.Delay(20); Check(calls.Count == count, "reopenDoesNotAutoSend");
            // Recovery sends the read proof alone, never the amount or the order again.
            Button(page, "核对上次充值结果").PerformClick(); Check(calls[^1].Action == "recover" && calls[^1].Body.EnumerateObject().Count() == 1 && calls[^1].Body.GetProperty("recovery").GetString() == Pending.Recovery, "recoverUsesOnlyReadProof");
            // A completed state with an incomplete receipt, and a pending state, both keep the
            // journal.
            await Reply(page, Recovery("completed", Changed(Receipt, n => n.AsObject().Remove("unitsText"))));
            Check(journal.Exists, "badReceiptKeepsJournal");
            Button(page, "核对上次充值结果").PerformClick();
            await Reply(page, Recovery("pending"));
            Check(journal.Exists, "pendingKeepsJournal");
            Button(page, "核对上次充值结果").PerformClick();
            await Reply(page, Recovery("completed", Receipt));
            Check(!journal.Exists && Button(page, "查询积分账户").Enabled, "verifiedRecoveryUnlocks");
            // A corrupted journal file makes the save fail, so no confirm is sent and the file is
            // left as it was.
            await Lookup(page); var ledger = await Prepare(page); File.WriteAllText(path, "broken"); count = calls.Count;
            Button(ledger, "确认已收款，充值积分").PerformClick(); Check(calls.Count == count && File.ReadAllText(path) == "broken", "saveFailureNeverSends"); File.Delete(path);
            Button(ledger, "返回").PerformClick(); await Lookup(page); ledger = await Prepare(page); sameOwner = false; count = calls.Count;
            // An account change before confirming blocks the send and writes nothing.
            Button(ledger, "确认已收款，充值积分").PerformClick(); Check(calls.Count == count && !journal.Exists, "changedAccountBeforeConfirmBlocked"); sameOwner = true;
            Button(ledger, "确认已收款，充值积分").PerformClick(); sameOwner = false;
            // If the account changes while the request is in flight, the reply is not trusted and
            // the journal stays.
            await Reply(ledger, Json(new { ok = true, receipt = Receipt })); Check(journal.Exists, "changedAccountAfterSendKeepsJournal"); sameOwner = true;
            // "not_committed" clears the journal but keeps confirm disabled, so the charge is not
            // replayed automatically.
            Button(ledger, "核对本次充值结果").PerformClick(); await Reply(ledger, Recovery("not_committed")); Check(!journal.Exists && !Button(ledger, "确认已收款，充值积分").Enabled, "serverAbsenceUnlocksWithoutReplaying");
            // A verified receipt clears the journal and disables both confirming again and
            // rechecking.
            Button(ledger, "返回").PerformClick(); await Lookup(page); ledger = await Prepare(page); Button(ledger, "确认已收款，充值积分").PerformClick(); await Reply(ledger, Json(new { ok = true, receipt = Receipt })); Check(!journal.Exists && !Button(ledger, "确认已收款，充值积分").Enabled && !Button(ledger, "核对本次充值结果").Enabled, "successClearsAndDisablesRepeat");
            Button(ledger, "返回").PerformClick(); page.Close();
        }
    }
}
