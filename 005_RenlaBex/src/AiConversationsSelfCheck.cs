/*
 * Runs two self-checks for cloud-stored AI conversations, prints each named result to the console,
 * and returns 0 only when every check passed. RunAsync calls the API client directly against
 * Handler. Handler records the last request and answers with fixed JSON, so that run checks paths,
 * queries, bodies and headers. RunUi opens the chat and conversation-list windows on an owner
 * form's message loop and scripts them against UiHandler, an in-memory server whose items, summary
 * revision and one-shot failure flags change with each request. Each UI step depends on the state
 * the previous one left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenlaBex;

internal static class AiConversationsSelfCheck
{
    /// <summary>
    /// These are the Win32 Yes/No dialog results. DialogNo is also the control id of a message
    /// box's No button, which is how the focus check finds that button.
    /// </summary>
    private const int DialogYes = 6;
    private const int DialogNo = 7;

    /// <summary>
    /// Callback for EnumThreadWindows. Returning true keeps the enumeration going through the
    /// remaining windows.
    /// </summary>
    private delegate bool EnumWindow(nint window, nint parameter);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool EnumThreadWindows(uint thread, EnumWindow callback, nint parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern nint GetFocus();
    [DllImport("user32.dll")] private static extern nint GetDlgItem(nint window, int id);
    [DllImport("user32.dll")] private static extern bool EndDialog(nint window, nint result);
    /// <summary>
    /// The whole script runs inside the owner's Shown handler, so every control is touched on the
    /// UI thread. Application.Run blocks until the finally block closes the owner; after that, the
    /// accumulated flag becomes the exit code.
    /// </summary>
    internal static int RunUi()
    {
        var ok = true;
        // A false value only clears ok and does not stop the script, so later checks still run and
        // print.
        void Check(string name, bool value) { Console.WriteLine($"{name}={value}"); ok &= value; }
        using var owner = new Form { Text = "云会话本地自检" };
        owner.Shown += async (_, _) =>
        {
            // Modal message boxes block the awaited script that would answer them. This 30 ms
            // timer therefore answers them from the same message loop. It is started only just
            // before the first clear-chat click.
            using var confirmTimer = new System.Windows.Forms.Timer { Interval = 30 };
            var confirmAnswer = DialogNo;
            var confirmations = 0;
            // Message boxes raised by the chat and list forms belong to this UI thread, so
            // enumerating this thread's windows finds them.
            confirmTimer.Tick += (_, _) => EnumThreadWindows(GetCurrentThreadId(), (window, _) =>
            {
                var text = new StringBuilder(100);
                GetWindowText(window, text, text.Capacity);
                var title = text.ToString();
                // Only the clear-chat and delete-conversation confirmation titles are handled. Any
                // other window is skipped and enumeration continues.
                if (title is not "清空聊天" and not "删除会话") return true;
                confirmations++;
                // Every confirmation that appears must already have keyboard focus on No, so a
                // bare Enter cancels the destructive action.
                Check("cloudDestructiveConfirmationDefaultsNo", GetFocus() == GetDlgItem(window, DialogNo));
                // confirmAnswer is read on each tick, not captured once, so changing it between
                // clicks decides how the next dialog is answered.
                EndDialog(window, confirmAnswer);
                return true;
            }, IntPtr.Zero);
            try
            {
                // Yielding lets the Shown event return before child windows are shown over the
                // owner.
                await Task.Yield();
                var handler = new UiHandler();
                var api = new HaoZhuiApiClient(handler);
                var session = new UserSession("local", "本地用户", "local-access", "local-refresh", 1_800_000_000, false);
                // The account callback reads current on every use. Setting it to false later makes
                // the open window's account look switched.
                var current = true;
                var models = new Dictionary<long, string>();
                var account = new AiConversationAccount(api, _ => Task.FromResult(session), () => current);
                // sounds.Add is passed as the sound callback, so this list records each sound name
                // in the order it was played.
                var sounds = new List<string>();
                int calls;
                using (var chat = new AiChatForm(account, handler.Summary, sounds.Add, "glm-4v-flash"))
                {
                    chat.Show(owner);
                    var controls = Controls(chat).ToArray();
                    var messages = controls.OfType<ListBox>().Single();
                    var input = controls.OfType<TextBox>().Single();
                    var send = controls.OfType<Button>().Single(b => b.Text == "发送");
                    // Send becomes enabled once the initial cloud load has finished.
                    await WaitOn(() => send.Enabled);
                    // UiHandler holds items 1..26 and pages 20 at a time, so the latest page is
                    // ids 7..26. Each item becomes a question row and a reply row, giving 20×2 =
                    // 40 rows.
                    Check("cloudLoadsLatestSavedPage", messages.Items.Count == 40);
                    // A row is selected before the older page is prepended, so the check can see
                    // whether the selection stays on the same entry.
                    messages.SelectedIndex = 4;
                    var selected = messages.SelectedItem?.ToString();
                    // The older page uses cursor 7 and returns ids 1..6. That adds 12 rows, for 52
                    // in total.
                    await chat.LoadCloudAsync(true, false);
                    Check("cloudOlderHistorySurvivesFortyRows", messages.Items.Count == 52 && Equals(selected, messages.SelectedItem));
                    calls = handler.Calls;
                    messages.SelectedIndex = 6;
                    await Task.Delay(30);
                    // Only changing the selection must not issue any HTTP request.
                    Check("cloudSelectionDoesNotRequest", handler.Calls == calls);
                    input.Text = "关闭连续仍保留草稿";
                    await chat.SetCloudContinuousAsync(false);
                    // Turning continuous mode off goes through the settings request. It must leave
                    // both the history rows and the typed draft in place.
                    Check("cloudTogglePersistsWithoutDeleting", !chat.CloudConversation!.Continuous && messages.Items.Count == 52 && input.Text.Length > 0);
                    calls = handler.Calls;
                    await chat.SendAsync(false);
                    // With continuous mode off and a vision model chosen, sending without an image
                    // must be refused before any request is made.
                    Check("cloudStandaloneVisionRequiresImage", handler.Calls == calls);
                    await chat.SetCloudContinuousAsync(true);
                    // UiHandler stores the item as failed, answers 502 and then resets this flag,
                    // so only the next send fails.
                    handler.FailNextSend = true;
                    input.Text = "不带新图继续提问";
                    await chat.SendAsync(false);
                    Check("cloudFailureKeepsDraft", input.Text == "不带新图继续提问" && handler.SendBodies.Count == 1);
                    var firstBody = handler.SendBodies[0];
                    // The retry body must equal the failed one exactly, so the same request id and
                    // fields are sent. UiHandler then replaces the failed item that has that
                    // request id.
                    await chat.SendAsync(true);
                    Check("cloudRetryRetainsRequestAndRevision", handler.SendBodies.Count == 2 && handler.SendBodies[1] == firstBody);
                    Check("cloudServerReplyClearsUnchangedDraft", input.Text.Length == 0 && messages.Items.Cast<string>().Any(x => x == "云端回答"));
                    // Each of the two attempts plays the send sound. The reply sound plays once,
                    // only for the successful reply.
                    Check("cloudSoundsOnlyValidReply",
                        sounds.SequenceEqual(["ai_chat_send.wav", "ai_chat_send.wav", "ai_chat_reply.wav"]));
                    // The next settings request is answered with 409. The window must then block
                    // sending and keep the old continuous value until a reload.
                    handler.ConflictNextSetting = true;
                    await chat.SetCloudContinuousAsync(false);
                    Check("cloudConflictRequiresExplicitRefresh", !send.Enabled && chat.CloudConversation!.Continuous);
                    await chat.LoadCloudAsync(false, false);
                    Check("cloudRefreshRestoresAuthority", send.Enabled);
                    input.Text = "清空前草稿";
                    confirmTimer.Start();
                    var deleteCalls = handler.Calls;
                    // PerformClick runs synchronously, and the modal confirmation is closed by the
                    // timer with No inside this call. That is why the check can follow
                    // immediately.
                    controls.OfType<Button>().Single(b => b.Text == "清空聊天").PerformClick();
                    Check("cloudClearCancelDoesNotRequest", handler.Calls == deleteCalls && input.Text == "清空前草稿");
                    confirmAnswer = DialogYes;
                    controls.OfType<Button>().Single(b => b.Text == "清空聊天").PerformClick();
                    // After Yes, the clear request runs asynchronously, and Send is re-enabled
                    // once it has completed.
                    await WaitOn(() => send.Enabled);
                    Check("cloudClearUsesServerAndOnlyThenClearsDraft",
                        handler.Items.Count == 0 && input.Text.Length == 0 && messages.Items.Count == 1);
                    // HoldSend parks UiHandler in the messages branch after the body is recorded,
                    // so the window can close while a reply is still outstanding.
                    // RunContinuationsAsynchronously keeps SetResult from running that
                    // continuation inline.
                    handler.HoldSend = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    input.Text = "关闭后迟到";
                    var pending = chat.SendAsync(false);
                    await WaitOn(() => handler.SendBodies.Count == 3);
                    chat.Close();
                    handler.HoldSend.SetResult(true);
                    await pending;
                    // The server still saves the late item, but the closed form must not play the
                    // reply sound for it.
                    Check("cloudClosedWindowIgnoresLateReply",
                        chat.IsDisposed && sounds.Count(x => x == "ai_chat_reply.wav") == 1);
                }
                handler.HoldSend = null;
                // This reopened window gets no model argument. It must show the item that
                // UiHandler saved after the first window closed.
                using (var reopened = new AiChatForm(account, handler.Summary))
                {
                    reopened.Show(owner);
                    await WaitOn(() => Controls(reopened).OfType<Button>().Single(b => b.Text == "发送").Enabled);
                    Check("cloudReopenReadsSavedLateReply",
                        Controls(reopened).OfType<ListBox>().Single().Items.Cast<string>().Any(x => x.Contains("关闭后迟到")));
                    current = false;
                    calls = handler.Calls;
                    Controls(reopened).OfType<TextBox>().Single().Text = "新账号不可发送旧窗";
                    // With current false, this send must be refused without any request.
                    await reopened.SendAsync(false);
                    Check("cloudAccountSwitchBlocksOldWindow", calls == handler.Calls);
                    current = true;
                    handler.HoldSend = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // This send starts while the account is current. The switch happens while the
                    // reply is held, so the late reply must leave the draft and rows exactly as
                    // they were while waiting.
                    var pending = reopened.SendAsync(false);
                    await WaitOn(() => handler.SendBodies.Count == 4);
                    var waitingRows = Controls(reopened).OfType<ListBox>().Single().Items.Cast<string>().ToArray();
                    current = false;
                    handler.HoldSend.SetResult(true);
                    await pending;
                    Check("cloudAccountSwitchIgnoresLateReply",
                        Controls(reopened).OfType<TextBox>().Single().Text == "新账号不可发送旧窗"
                        && Controls(reopened).OfType<ListBox>().Single().Items.Cast<string>().SequenceEqual(waitingRows));
                    reopened.Close();
                    current = true;
                    handler.HoldSend = null;
                }
                // The two lambdas keep per-conversation model choices in the models dictionary,
                // keyed by conversation id.
                using var list = new AiConversationListForm(account, null, id => models.GetValueOrDefault(id), (id, model) => models[id] = model);
                list.Show(owner);
                var rows = Controls(list).OfType<ListBox>().Single();
                await WaitOn(() => rows.Items.Count > 0);
                // Any cursor other than 0 makes UiHandler return the older conversation with id 2.
                // That gives 2 rows with id 3 first.
                await list.LoadAsync(true);
                Check("cloudConversationOlderPage", rows.Items.Count == 2);
                calls = handler.Calls;
                rows.SelectedIndex = 0;
                await Task.Delay(30);
                Check("cloudConversationSelectionDoesNotOpen", calls == handler.Calls && !Application.OpenForms.Cast<Form>().Any(f => f is AiChatForm));
                // BeginInvoke queues OpenSelected on the message loop, so this script keeps
                // polling while that call runs.
                list.BeginInvoke(new Action(list.OpenSelected));
                await WaitOn(() => Application.OpenForms.Cast<Form>().Any(f => f is AiChatForm));
                var opened = Application.OpenForms.Cast<Form>().OfType<AiChatForm>().Single();
                await WaitOn(() => Controls(opened).OfType<Button>().Single(b => b.Text == "发送").Enabled);
                var picker = Controls(opened).OfType<ComboBox>().Single();
                // No model is stored yet for conversation 3, so the picker must show the default
                // model.
                Check("cloudFirstOpenDefaultsZhipu", Equals(picker.SelectedItem, "glm-4-flash"));
                picker.SelectedItem = AiPaidChat.Models[0];
                opened.Close();
                await Task.Delay(30);
                // After the chat closes, the list must still select conversation 3 and hold focus.
                Check("cloudReturnKeepsConversationSelection",
                    rows.SelectedItem is AiConversation { Id: 3 } && rows.Focused);
                list.BeginInvoke(new Action(list.OpenSelected));
                await WaitOn(() => Application.OpenForms.Cast<Form>().Any(f => f is AiChatForm));
                opened = Application.OpenForms.Cast<Form>().OfType<AiChatForm>().Single();
                // The paid model picked before closing must come back from the models dictionary.
                Check("cloudReopenRestoresPaidModel",
                    Equals(Controls(opened).OfType<ComboBox>().Single().SelectedItem, AiPaidChat.Models[0]));
                opened.Close();
                await Task.Delay(30);
                confirmAnswer = DialogNo;
                calls = handler.Calls;
                // confirmAnswer is No, so the delete confirmation is cancelled and neither a
                // request nor a row change may follow.
                await list.DeleteSelectedAsync();
                Check("cloudDeleteCancelDoesNotRequest", handler.Calls == calls && rows.Items.Count == 2);
                confirmAnswer = DialogYes;
                await list.DeleteSelectedAsync();
                // UiHandler parses the deleted id from the last path segment, so 3 shows the
                // delete targeted the selected row.
                Check("cloudDeleteTargetsSelectedConversation", handler.DeletedId == 3 && rows.Items.Count == 1);
                var sends = handler.SendBodies.Count;
                calls = handler.Calls;
                // CreateAsync first shows a naming form called newConversation. No request may be
                // made while it is open.
                list.BeginInvoke(new Action(async () => await list.CreateAsync()));
                await WaitOn(() => Application.OpenForms.Cast<Form>().Any(f => f.Name == "newConversation"));
                var naming = Application.OpenForms.Cast<Form>().Single(f => f.Name == "newConversation");
                Check("cloudNamePromptDoesNotCreate",
                    handler.Calls == calls && Controls(naming).OfType<TextBox>().Single().Focused);
                // Closing the naming form without Create must also send nothing.
                naming.Close();
                await Task.Delay(30);
                Check("cloudCancelNameDoesNotCreate", handler.Calls == calls);
                list.BeginInvoke(new Action(async () => await list.CreateAsync()));
                await WaitOn(() => Application.OpenForms.Cast<Form>().Any(f => f.Name == "newConversation"));
                naming = Application.OpenForms.Cast<Form>().Single(f => f.Name == "newConversation");
                // The padding around the name lets the later title check confirm the name is
                // trimmed before it is sent.
                Controls(naming).OfType<TextBox>().Single().Text = "  我的命名会话  ";
                naming.BeginInvoke(new Action(() => Controls(naming).OfType<Button>().Single(b => b.Text == "创建").PerformClick()));
                await WaitOn(() => Application.OpenForms.Cast<Form>().Any(f => f is AiChatForm));
                var created = Application.OpenForms.Cast<Form>().OfType<AiChatForm>().Single();
                await WaitOn(() => Controls(created).OfType<Button>().Single(b => b.Text == "发送").Enabled);
                // UiHandler's create branch assigns id 4 and clears the items. The new chat must
                // load that empty conversation without sending any message.
                Check("cloudCreateOpensEmptyWithoutModelCall",
                    created.CloudConversation!.Id == 4 && handler.SendBodies.Count == sends && Controls(created).OfType<ListBox>().Single().Items.Count == 1);
                Check("cloudNewConversationNameAndDefault",
                    created.CloudConversation.Title == "我的命名会话"
                    && Equals(Controls(created).OfType<ComboBox>().Single().SelectedItem,
                        "glm-4-flash"));
                created.Close();
                await Task.Delay(30);
                // Closing the new chat must leave the freshly created conversation selected in the
                // list.
                Check("cloudNewConversationSelectionRetained", rows.SelectedItem is AiConversation { Id: 4 });
                list.Close();
            }
            catch (Exception ex)
            {
                // Any exception, including a WaitOn timeout, is printed and fails the run. The
                // finally block still closes the owner so Application.Run returns.
                Console.WriteLine(ex);
                ok = false;
            }
            finally
            {
                confirmTimer.Stop();
                owner.Close();
            }
        };
        Application.Run(owner);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Drives the API client directly and inspects what Handler recorded after each call. Nothing
    /// is shown on screen.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var handler = new Handler();
        var api = new HaoZhuiApiClient(handler);
        var session = new UserSession("test", "用户", "access", "refresh", 1_800_000_000, false);
        var ok = true;
        void Check(string name, bool value) { Console.WriteLine($"{name}={value}"); ok &= value; }

        // Creating without a name must post an empty JSON object. Handler answers this path with
        // conversation id 3.
        var created = await api.CreateAiConversationAsync(session);
        Check("cloudConversationCreatedWithoutModel",
            created.Id == 3 && handler.LastPath == "/api/ai/conversations" && handler.LastBody == "{}");
        await api.CreateAiConversationAsync(session, default, "我的会话");
        using (var body = JsonDocument.Parse(handler.LastBody))
        {
            Check("cloudCreateSendsName", body.RootElement.GetProperty("title").GetString() == "我的会话");
        }

        var model = AiPaidChat.Models[0];
        // AppSettings is round-tripped through JSON to check that the per-conversation model map
        // survives a reload. Its keys pair an account with a conversation id.
        var settings = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(new AppSettings(
            false, "", "", "", "",
            "", false, false, "",
            null)
        {
            AiConversationModels = new Dictionary<string, string>
            {
                ["test:3"] = model,
                ["other:3"] = "glm-4v-flash",
            },
        }));
        Check("cloudModelsSurviveSettingsReloadAndStayAccountScoped",
            settings!.AiConversationModels["test:3"] == model
            && settings.AiConversationModels["other:3"] == "glm-4v-flash"
            && !settings.AiConversationModels.ContainsKey("test:4"));

        // The cursor passed to the list call must appear as the beforeId query.
        var list = await api.ListAiConversationsAsync(session, 9);
        Check("cloudConversationListCursor", list.Items.Count == 1 && handler.LastQuery == "?beforeId=9");
        var page = await api.GetAiConversationAsync(session, 3, 0);
        Check("cloudConversationDetail", page.Conversation.Continuous && page.Items.Count == 1 && page.Items[0].Question == "问题");
        // The send carries a request id, the revision and the model, plus only the new text. The
        // check confirms that no message history is sent.
        var request = new AiConversationSend("0123456789abcdef0123456789abcdef", 1, "glm-4v-flash", "继续说明");
        await api.SendAiConversationMessageAsync(session, 3, request);
        using (var body = JsonDocument.Parse(handler.LastBody))
        {
            Check("cloudOnlyCurrentInputSent",
                body.RootElement.GetProperty("text").GetString() == "继续说明"
                && !body.RootElement.TryGetProperty("messages", out _)
                && body.RootElement.GetProperty("requestId").GetString() == request.RequestId);
        }
        // Setting continuous mode must include the revision passed in, here 2, alongside the new
        // flag.
        await api.SetAiConversationContinuousAsync(session, 3, 2, false);
        Check("cloudSettingUsesRevision", handler.LastBody.Contains("\"revision\":2") && handler.LastBody.Contains("\"continuous\":false"));
        await api.ClearAiConversationAsync(session, 3, 3);
        Check("cloudClearScoped", handler.LastPath == "/api/ai/conversations/3/clear");
        await api.DeleteAiConversationAsync(session, 3);
        // Delete uses the DELETE method on the conversation path and the session's access token as
        // the bearer header.
        Check("cloudDeleteScoped", handler.LastMethod == "DELETE" && handler.LastPath == "/api/ai/conversations/3" && handler.Authorization == "Bearer access");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Flattens the whole control tree depth first, with each parent before its children.
    /// Enumeration is lazy, so it reflects the tree at the moment it is read.
    /// </summary>
    internal static IEnumerable<Control> Controls(Control control)
        => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    /// <summary>
    /// Polls up to 150 times, 20 ms apart, for roughly 3 s. A final check throws if the condition
    /// never held.
    /// </summary>
    internal static async Task WaitOn(Func<bool> condition)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(20);
        if (!condition()) throw new InvalidOperationException("窗口操作未完成。");
    }

    /// <summary>
    /// In-memory conversation server. Requests are routed by path suffix, in order: messages,
    /// settings, clear, then DELETE, then list or create, and finally the detail page.
    /// </summary>
    private sealed class UiHandler : HttpMessageHandler
    {
        internal int Calls;
        internal long DeletedId;
        internal bool FailNextSend;
        internal bool ConflictNextSetting;
        internal TaskCompletionSource<bool>? HoldSend;
        /// <summary>
        /// The starting conversation has id 3 and revision 1. Each change that UiHandler makes
        /// raises the revision by one.
        /// </summary>
        internal AiConversation Summary = new(3, "永久会话", true, 1, 1, 2);
        /// <summary>
        /// Items 1..26 use request ids old-1..old-26, so no later request id collides with them.
        /// </summary>
        internal List<AiConversationItem> Items = Enumerable.Range(1, 26)
            .Select(i => new AiConversationItem(i, "old-" + i, "glm-4-flash", "问题" + i, "回答" + i, false, "success", "", i))
            .ToList();
        internal List<string> SendBodies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request is counted, including ones later held or failed. The UI checks compare
            // this count.
            Calls++;
            var path = request.RequestUri!.AbsolutePath;
            // Bodiless GET and DELETE requests are parsed as an empty object, so
            // JsonDocument.Parse never fails on them.
            var body = request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(cancellationToken);
            using var sent = JsonDocument.Parse(body);
            var status = HttpStatusCode.OK;
            object payload;
            if (path.EndsWith("/messages", StringComparison.Ordinal))
            {
                SendBodies.Add(body);
                var pending = HoldSend;
                // The body is recorded before waiting, which lets the script detect the pending
                // send while its reply is still held.
                if (pending != null) await pending.Task;
                var requestId = sent.RootElement.GetProperty("requestId").GetString()!;
                var model = sent.RootElement.GetProperty("model").GetString()!;
                var existing = Items.FirstOrDefault(item => item.RequestId == requestId);
                // A retried request id keeps its earlier item id. Otherwise the id is max+1, or 1
                // when empty; after the 26 seed items the first new id is 27.
                var nextId = existing?.Id ?? (Items.Count == 0 ? 1 : Items.Max(item => item.Id) + 1);
                var success = new AiConversationItem(nextId, requestId, model, sent.RootElement.GetProperty("text").GetString()!, "云端回答", false, FailNextSend ? "failed" : "success", FailNextSend ? "本地模拟失败" : "", 20);
                Items.RemoveAll(item => item.RequestId == requestId);
                Items.Add(success);
                // The revision rises on failed sends too, because the failed item is still stored.
                Summary = Summary with { Revision = Summary.Revision + 1 };
                status = FailNextSend ? HttpStatusCode.BadGateway : HttpStatusCode.OK;
                payload = FailNextSend
                    ? new { ok = false, error = "upstream_failed", message = "本地模拟失败" }
                    : new { ok = true, conversation = Summary, item = success, content = success.Reply, model };
                FailNextSend = false;
            }
            else if (path.EndsWith("/settings", StringComparison.Ordinal))
            {
                if (ConflictNextSetting)
                {
                    ConflictNextSetting = false;
                    status = HttpStatusCode.Conflict;
                    payload = new { ok = false, error = "conversation_changed", message = "需要刷新" };
                }
                else
                {
                    // A successful settings change stores the sent continuous flag and raises the
                    // revision.
                    Summary = Summary with { Revision = Summary.Revision + 1, Continuous = sent.RootElement.GetProperty("continuous").GetBoolean() };
                    payload = new { ok = true, conversation = Summary };
                }
            }
            else if (path.EndsWith("/clear", StringComparison.Ordinal))
            {
                Items.Clear();
                Summary = Summary with { Revision = Summary.Revision + 1 };
                payload = new { ok = true, conversation = Summary };
            }
            else if (request.Method == HttpMethod.Delete)
            {
                // Delete takes the id from the last path segment; for a path ending in /3,
                // DeletedId becomes 3.
                DeletedId = long.Parse(path[(path.LastIndexOf('/') + 1)..]);
                payload = new { ok = true };
            }
            else if (path.EndsWith("/conversations", StringComparison.Ordinal))
            {
                if (request.Method == System.Net.Http.HttpMethod.Post)
                {
                    // Create always yields id 4 with the posted title, revision 1 and continuous
                    // mode on.
                    Summary = Summary with
                    {
                        Id = 4, Title = sent.RootElement.GetProperty("title").GetString(), Revision = 1, Continuous = true,
                    };
                    Items.Clear();
                    payload = new { ok = true, conversation = Summary };
                }
                else
                {
                    // A cursor of 0 returns the current conversation with next cursor 3. Any other
                    // cursor returns the older id 2 with cursor 0, ending the list.
                    var older = request.RequestUri.Query != "?beforeId=0";
                    var conversations = older
                        ? new[] { Summary with { Id = 2, Title = "更早会话" } }
                        : new[] { Summary };
                    payload = new { ok = true, conversations, nextBeforeId = older ? 0 : 3 };
                }
            }
            else
            {
                // A missing or unparsable cursor leaves before at 0, which means the latest page.
                long.TryParse(request.RequestUri.Query.Replace("?beforeId=", ""), out var before);
                var items = Items.Where(i => before == 0 || i.Id < before).OrderByDescending(i => i.Id).Take(20).OrderBy(i => i.Id).ToList();
                // The next cursor is the oldest returned id while older items remain. With ids
                // 7..26 returned, it is 7; with ids 1..6 returned, it is 0.
                var next = items.Count > 0 && Items.Any(i => i.Id < items[0].Id) ? items[0].Id : 0;
                payload = new { ok = true, conversation = Summary, items, nextBeforeId = next };
            }
            // The camelCase naming matches the property names the client reads from the JSON.
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                }), Encoding.UTF8, "application/json"),
            };
        }
    }

    /// <summary>
    /// Keeps only the most recent request's path, query, body, method and authorization header.
    /// Every answer is one fixed JSON shape that carries each field any client call reads.
    /// </summary>
    internal sealed class Handler : HttpMessageHandler
    {
        internal int Calls;
        internal string LastPath = "", LastQuery = "", LastBody = "", LastMethod = "", Authorization = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            // Cutting off the base URI's path length leaves LastPath starting at /api, so checks
            // can compare against short API paths.
            LastPath = request.RequestUri!.AbsolutePath[new Uri("https://203.0.113.10/pririria_api/public/index.php").AbsolutePath.Length..];
            LastQuery = request.RequestUri.Query;
            LastBody = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            LastMethod = request.Method.Method;
            Authorization = request.Headers.Authorization?.ToString() ?? "";
            var conversation = "{\"id\":3,\"title\":\"会话标题\",\"continuous\":true,\"revision\":1,\"createdAt\":1,\"updatedAt\":2}";
            var item = "{\"id\":1,\"requestId\":\"saved\",\"model\":\"glm-4-flash\",\"question\":\"问题\",\"reply\":\"回答\",\"hasImage\":false,\"status\":\"success\",\"errorMessage\":\"\",\"createdAt\":1}";
            if (LastPath.EndsWith("/messages", StringComparison.Ordinal))
            {
                using var sent = JsonDocument.Parse(LastBody);
                // Message sends echo their own request id in the returned item, so the client
                // receives a reply matching what it sent.
                item = item.Replace("\"saved\"", JsonSerializer.Serialize(sent.RootElement.GetProperty("requestId").GetString()));
            }
            // Only the conversation list path puts the conversation into items. Every other path
            // puts the message item there.
            var value = LastPath == "/api/ai/conversations" ? conversation : item;
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"ok\":true,\"conversation\":" + conversation + ",\"items\":[" + value + "],\"nextBeforeId\":0,\"item\":" + item + ",\"model\":\"glm-4v-flash\",\"content\":\"回答\"}", Encoding.UTF8, "application/json"),
            };
        }
    }
}
