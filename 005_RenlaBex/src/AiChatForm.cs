/*
 * Runs an AI chat window in two modes, chosen by which constructor is used. Local mode sends
 * requests through a supplied delegate and keeps history in an AiChatSession. Cloud mode loads and
 * sends messages for one server-side conversation through an AiConversationAccount, and switches
 * to a quoted, journaled paid flow when a paid model is selected. All operations share one
 * `_request` token, so only one runs at a time. Each completion checks that its token is still the
 * active one before touching the UI, so a result that arrives after Cancel, Clear or Close is
 * dropped. UpdateButtons, RenderMessages and SendAsync each route to the cloud variants whenever
 * `_cloud` is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class AiChatForm : ThemedForm
{
    /// <summary>
    /// Null in local mode. When set, it sends every dispatcher (UpdateButtons, RenderMessages,
    /// SendAsync) down the cloud paths.
    /// </summary>
    private readonly AiConversationAccount? _cloud;
    /// <summary>
    /// Replaced only through SetCloudSummary, which refuses a summary that carries a different
    /// conversation Id.
    /// </summary>
    internal AiConversation? CloudConversation { get; private set; }
    /// <summary>
    /// Kept sorted by Id in ascending order, with at most one entry per Id. Both AcceptCloudPage
    /// and the send path enforce this.
    /// </summary>
    private readonly List<AiConversationItem> _cloudItems = [];
    /// <summary>
    /// Runs parallel to the rows in `_messages`: entry i is the stable key of row i.
    /// RenderCloudMessages uses it to find the selected and top rows again after rows shift.
    /// </summary>
    private readonly List<string> _cloudRowKeys = [];
    private readonly CheckBox _continuous = new() { Text = "连续对话", AccessibleName = "连续对话", AutoSize = true, TabIndex = 3 };
    private readonly Button _cloudRefresh = new() { Text = "刷新记录", AccessibleName = "刷新记录", AutoSize = true, TabIndex = 4 };
    private readonly Button _cloudOlder = new() { Text = "更早消息", AccessibleName = "更早消息", AutoSize = true, TabIndex = 5 };
    /// <summary>
    /// Paging cursor for older messages. A value of 0 means there is no older page, so
    /// LoadCloudAsync(true) returns at once and the Older button stays disabled.
    /// </summary>
    private long _cloudBeforeId;
    /// <summary>
    /// Set true only when AcceptCloudPage accepts a page. It is cleared by 404, 409, a ban, a
    /// failed reload after a send, or a terminal paid receipt, so sending and clearing need a fresh
    /// load first.
    /// </summary>
    private bool _cloudReady;
    /// <summary>
    /// Raised while SetCloudSummary sets the checkbox from code, so that CheckedChanged does not
    /// send the change back to the server.
    /// </summary>
    private bool _continuousUpdating;
    /// <summary>
    /// Separates a cloud send from loads and other calls that share `_request`. Only a send enables
    /// the Cancel button.
    /// </summary>
    private bool _cloudSending;
    /// <summary>
    /// Holds the last cloud command that did not complete, with the draft text and image it was
    /// built from. SendCloudAsync reuses it when the draft is unchanged, and it is dropped on
    /// success, ban, 404/409, a continuity change or a clear.
    /// </summary>
    private (AiConversationSend Command, string Draft, string? Image)? _cloudRetry;

    /// <summary>
    /// Chains to the local constructor with a delegate that throws. In cloud mode SendAsync always
    /// returns before the local path, so `_sendRequest` is never called.
    /// </summary>
    internal AiChatForm(AiConversationAccount account, AiConversation conversation, Action<string>? sound = null,
        string? selectedModel = null, Action<string>? modelChanged = null, string? paidJournalPath = null)
        : this(
            (_, _) => throw new InvalidOperationException("会话尚未就绪。"),
            sound, selectedModel, modelChanged)
    {
        _cloud = account;
        CloudConversation = conversation;
        // Must run after the base constructor, because it adds controls to `_model.Parent` and
        // appends the paid models to the list.
        InitializePaidChat(paidJournalPath);
        // The base constructor could only pick among AiChatSession.Models. A paid model is
        // selected here, once InitializePaidChat has added it to the list.
        if (selectedModel != null && AiPaidChat.IsPaid(selectedModel)) _model.SelectedItem = selectedModel;
        // `_model.Parent` is the top FlowLayoutPanel built by the base constructor, so these
        // controls appear beside the model picker.
        _model.Parent!.Controls.AddRange([_continuous, _cloudRefresh, _cloudOlder]);
        _continuous.Checked = conversation.Continuous;
        // Ignores programmatic changes made by SetCloudSummary. A failed update resets the box
        // through SetCloudSummary, which also skips this handler.
        _continuous.CheckedChanged += async (_, _) =>
        {
            if (!_continuousUpdating) await SetCloudContinuousAsync(_continuous.Checked);
        };
        _cloudRefresh.Click += async (_, _) => await LoadCloudAsync(false);
        _cloudOlder.Click += async (_, _) => await LoadCloudAsync(true);
        // Loads the latest page on first show. Until it succeeds `_cloudReady` stays false, so
        // Send, Clear and Continuous start disabled.
        Shown += async (_, _) => await LoadCloudAsync(false);
        Text = "AI聊天 - " + conversation.Title;
        _close.Text = _close.AccessibleName = "返回会话列表";
        UpdateButtons();
    }
    /// <summary>
    /// A cloud result may be applied only if the form is alive, the account session is still
    /// current, this token is still the active `_request`, and it has not been cancelled.
    /// CancelRequest sets `_request` to null, which turns every late completion into a no-op.
    /// </summary>
    private bool CloudCurrent(CancellationTokenSource operation) => !IsDisposed && !Disposing &&
        _cloud!.IsCurrent && ReferenceEquals(_request, operation) && !operation.IsCancellationRequested;
    /// <summary>
    /// Also refreshes the title and the Continuous checkbox. The `_continuousUpdating` guard is
    /// released in finally so that an exception from the checkbox cannot leave the handler
    /// disabled.
    /// </summary>
    private void SetCloudSummary(AiConversation summary)
    {
        if (summary.Id != CloudConversation!.Id) throw new InvalidOperationException("会话已变化，请返回列表刷新。");
        CloudConversation = summary; Text = "AI聊天 - " + summary.Title;
        _continuousUpdating = true;
        try { _continuous.Checked = summary.Continuous; }
        finally { _continuousUpdating = false; }
    }
    /// <summary>
    /// With `older` false it fetches the newest page (before-id 0) and replaces the list. With
    /// `older` true it fetches the page before `_cloudBeforeId` and merges it. `foregroundOnly`
    /// marks automatic refreshes, which apply results and show errors only while the window is in
    /// the foreground.
    /// </summary>
    internal async Task LoadCloudAsync(bool older, bool foregroundOnly = false)
    {
        // Refuses to start while any operation holds `_request`. It also returns when an older
        // page is requested but the cursor is 0.
        if (_cloud == null || _request != null || IsDisposed || Disposing || (older && _cloudBeforeId == 0)) return;
        using var operation = new CancellationTokenSource();
        try
        {
            _request = operation; UpdateButtons(); SetStatus("");
            try
            {
                var page = await _cloud.RequestAsync((s, ct) =>
                {
                    // Binds the paid journal to the session's username before every fetch. This
                    // also reloads any pending paid request from the journal and throws if the
                    // account has changed.
                    BindPaidAccount(s.Username);
                    return _cloud.Api.GetAiConversationAsync(s, CloudConversation!.Id, older ? _cloudBeforeId : 0, ct);
                }, operation.Token);
                // A stale or backgrounded result is dropped silently. The finally block below
                // still frees `_request`.
                if (!CloudCurrent(operation) || (foregroundOnly && !AiPaidChat.IsForeground(this))) return;
                // Older pages must come from the same revision as the list already shown. A
                // mismatch is raised as a 409 so that CloudFailure marks the form not ready and
                // asks for a refresh.
                if (older && page.Conversation.Revision != CloudConversation!.Revision)
                    throw new HaoZhuiApiClient.ApiException(409, "conversation_changed", "会话已变化，请刷新记录后再操作。", 0);
                AcceptCloudPage(page, older);
                SetStatus(_paidStorageError);
            }
            catch (Exception error)
            {
                if (CloudCurrent(operation) && (!foregroundOnly || AiPaidChat.IsForeground(this))) CloudFailure(error);
            }
            finally
            {
                // Clears `_request` only if it is still this token. After Cancel another operation
                // may already own it.
                if (ReferenceEquals(_request, operation))
                {
                    _request = null;
                    if (!IsDisposed) UpdateButtons();
                }
            }
            // After a load, a paid request read from the journal is checked at once, as long as
            // nothing else is busy. This is how recovery resumes when the window opens or is
            // refreshed.
            if (PaidCurrent && _paidPending != null && !_paidControlBusy && _request == null &&
                (!foregroundOnly || AiPaidChat.IsForeground(this)))
                await QueryPaidAsync(false, foregroundOnly);
        }
        finally { operation?.Dispose(); }
    }
    /// <summary>
    /// A latest page discards the current list, while an older page merges into it. Example: the
    /// list holds Ids 5 and 6 and an older page brings 3, 4 and 5. After remove-then-add the list
    /// is 6,3,4,5, and sorting gives 3,4,5,6.
    /// </summary>
    private void AcceptCloudPage(AiConversationPage page, bool older)
    {
        SetCloudSummary(page.Conversation);
        if (!older) _cloudItems.Clear();
        foreach (var item in page.Items)
        {
            _cloudItems.RemoveAll(old => old.Id == item.Id); _cloudItems.Add(item);
        }
        _cloudItems.Sort((a, b) => a.Id.CompareTo(b.Id));
        // Rendering with follow=false keeps the user's selection and scroll position by row key,
        // instead of jumping to the bottom.
        _cloudBeforeId = page.NextBeforeId; _cloudReady = true; RenderCloudMessages(false);
    }
    /// <summary>
    /// Maps a cloud error to one of three outcomes. A ban or a 404/409 drops the retry snapshot,
    /// while any other error keeps the draft and `_cloudRetry` for a later retry.
    /// </summary>
    private void CloudFailure(Exception error)
    {
        if (error is HaoZhuiApiClient.ApiException { IsAccountBanned: true })
        {
            _cloudReady = false;
            _cloudRetry = null;
            SetStatus("本次请求已停止。");
            return;
        }
        // Clearing `_cloudReady` here keeps Clear, Continuous and Older disabled until
        // LoadCloudAsync accepts a fresh page.
        if (error is HaoZhuiApiClient.ApiException { Code: 404 or 409 })
        {
            _cloudReady = false;
            _cloudRetry = null;
            SetStatus(error is HaoZhuiApiClient.ApiException { Code: 409 }
                ? "会话已在其他设备更新，请点击刷新记录后再操作。" : "此会话已不存在，请返回会话列表。");
            return;
        }
        SetStatus("操作未完成，草稿已保留：" + error.Message);
    }
    /// <summary>
    /// "Idle" also requires that the account session is still current. UpdatePaidButtons runs last
    /// so that it can override Send, Retry and Cancel for paid models.
    /// </summary>
    private void UpdateCloudButtons()
    {
        bool idle = _request == null && !_loadingImage && _cloud!.IsCurrent;
        _model.Enabled = idle; _send.Enabled = idle && _cloudReady;
        // Cancel is offered only for sends, not for loads, clears or continuity changes, even
        // though those also hold `_request`.
        _retry.Enabled = idle && _cloudReady && _cloudRetry != null; _cancel.Enabled = _request != null && _cloudSending;
        _clear.Enabled = _continuous.Enabled = idle && _cloudReady;
        _cloudRefresh.Enabled = idle; _cloudOlder.Enabled = idle && _cloudReady && _cloudBeforeId > 0;
        _choose.Enabled = idle && AiChatSession.SupportsImages(SelectedModel);
        _remove.Enabled = idle && _image != null;
        _imageLabel.Text = _image == null ? "未选择图片" : AiChatSession.SupportsImages(SelectedModel) ? "已选择图片" : "已选择图片（当前模型不发送）";
        UpdatePaidButtons();
    }
    /// <summary>
    /// Each item becomes two rows, question then reply, keyed "id:question" and "id:reply". After
    /// them come the unconfirmed retry draft, any paid results not yet matched to an item, and
    /// finally the welcome row if nothing else exists.
    /// </summary>
    private void RenderCloudMessages(bool follow)
    {
        // The keys are captured before the rows change. Example: the selected key "12:reply" is at
        // index 1. After an older page adds two items (four rows) before it, IndexOf finds it at
        // index 5.
        string? selectedKey = _messages.SelectedIndex >= 0 && _messages.SelectedIndex < _cloudRowKeys.Count ? _cloudRowKeys[_messages.SelectedIndex] : null;
        string? topKey = _messages.Items.Count > 0 && _messages.TopIndex < _cloudRowKeys.Count ? _cloudRowKeys[_messages.TopIndex] : null;
        List<string> rows = [];
        List<string> keys = [];
        foreach (var item in _cloudItems)
        {
            rows.Add("我：" + item.Question + (item.HasImage ? " [图片]" : "")); keys.Add(item.Id + ":question");
            // Reply text is chosen in this order: a paid result for the item's RequestId, then
            // Reply on "success", then a "still processing" note on "pending". Any other status
            // shows a failure line with ErrorMessage.
            rows.Add(_paidResults.TryGetValue(item.RequestId, out var paid) ? paid : item.Status == "success" ? item.Reply : item.Status == "pending" ? "正在处理，可稍后刷新记录。" : "本次未完成。" + item.ErrorMessage); keys.Add(item.Id + ":reply");
        }
        // The draft row is shown only until the server returns an item with the same RequestId,
        // which avoids showing the message twice.
        if (_cloudRetry is { } retry && !_cloudItems.Any(i => i.RequestId == retry.Command.RequestId))
        {
            rows.Add("我：" + retry.Command.Text + (retry.Command.Image == null ? "" : " [图片]")); keys.Add("draft:" + retry.Command.RequestId);
        }
        // Paid results whose request has no server item yet, such as a just-sent paid question,
        // are appended at the end.
        foreach (var paidResult in _paidResults.Where(p => !_cloudItems.Any(i => i.RequestId == p.Key)))
        {
            rows.Add(paidResult.Value);
            keys.Add("paid:" + paidResult.Key);
        }
        if (rows.Count == 0)
        {
            rows.Add("你好，请问有什么需要帮助？"); keys.Add("welcome");
        }
        _messages.BeginUpdate();
        try
        {
            DesktopListRefresh.UpdateRows(_messages, [.. rows.Cast<object>()]);
            // If the previously selected key no longer exists, IndexOf gives -1, which clears the
            // selection. A missing top key falls back to row 0.
            _messages.SelectedIndex = follow ? rows.Count - 1 : selectedKey == null ? -1 : keys.IndexOf(selectedKey);
            _messages.TopIndex = follow ? rows.Count - 1 : Math.Max(0, topKey == null ? 0 : keys.IndexOf(topKey));
            // Saved after the list update so that the next render can map indices back to keys.
            _cloudRowKeys.Clear(); _cloudRowKeys.AddRange(keys);
        }
        finally { _messages.EndUpdate(); }
    }
    /// <summary>
    /// Unless `retry` is set, a new command is built from the current draft. Either way the command
    /// is sent, the returned item is merged, and on failure the conversation is reloaded to show
    /// what the server actually stored.
    /// </summary>
    private async Task SendCloudAsync(bool retry)
    {
        if (_request != null || _loadingImage || !_cloudReady || !_cloud!.IsCurrent || IsDisposed || Disposing) return;
        (AiConversationSend Command, string Draft, string? Image) snapshot;
        try
        {
            // An unchanged draft (same text, image and model as the failed attempt) reuses the
            // stored command, keeping its RequestId and revision instead of creating a new one.
            if (retry || (_cloudRetry is { Draft: var d, Image: var i } old && d == _input.Text && i == _image &&
                old.Command.Model == SelectedModel))
            {
                if (_cloudRetry == null) return;
                snapshot = _cloudRetry.Value;
            }
            else
            {
                // A throwaway AiChatSession is used only to build the request. Validation errors
                // it throws land in the catch below and appear as status text. The image is
                // dropped for models that do not support images.
                var built = new AiChatSession().BuildRequest(SelectedModel, _input.Text,
                    AiChatSession.SupportsImages(SelectedModel) ? _image : null, CloudConversation!.Continuous);
                var last = built.Messages[^1];
                // The RequestId is a new GUID in "N" format (32 hex digits, no dashes). It is
                // paired with the conversation revision current at build time.
                snapshot = (new AiConversationSend(Guid.NewGuid().ToString("N"), CloudConversation.Revision,
                    SelectedModel, last.Text, last.ImageDataUrl), _input.Text, _image);
            }
        }
        catch (Exception error) { SetStatus(error.Message); _input.Focus(); return; }
        // Stored before sending so that Retry is available if the request fails or is cancelled.
        _cloudRetry = snapshot;
        using var operation = new CancellationTokenSource();
        // Rendering with follow=true shows the pending draft row and scrolls to it.
        _request = operation; _cloudSending = true; UpdateButtons(); RenderCloudMessages(true);
        _input.Focus(); SetStatus("正在回复。");
        try
        {
            TryPlaySound("ai_chat_send.wav");
            var result = await _cloud.RequestAsync((s, ct) => _cloud.Api.SendAiConversationMessageAsync(s, CloudConversation!.Id, snapshot.Command, ct), operation.Token);
            if (!CloudCurrent(operation)) return;
            SetCloudSummary(result.Conversation);
            // Removes any copy already loaded by Id or by RequestId, for example from a refresh
            // during the wait, before adding the server's item.
            _cloudItems.RemoveAll(i => i.Id == result.Item.Id || i.RequestId == snapshot.Command.RequestId);
            _cloudItems.Add(result.Item); _cloudItems.Sort((a, b) => a.Id.CompareTo(b.Id));
            _cloudRetry = null;
            // The input is cleared only if the user has not edited the text or image while
            // waiting.
            if (_input.Text == snapshot.Draft && _image == snapshot.Image) { _input.Clear(); _image = null; }
            TryPlaySound("ai_chat_reply.wav"); RenderCloudMessages(false); SetStatus("回复已保存。");
        }
        catch (Exception error)
        {
            if (!CloudCurrent(operation)) return;
            CloudFailure(error);
            // Errors that already left the form not ready skip the reload. Other errors reload the
            // latest page with the same token, so Cancel also aborts the reload.
            if (error is HaoZhuiApiClient.ApiException { Code: 404 or 409 } or
                HaoZhuiApiClient.ApiException { IsAccountBanned: true }) return;
            try
            {
                var page = await _cloud.RequestAsync((s, ct) =>
                    _cloud.Api.GetAiConversationAsync(s, CloudConversation!.Id, 0, ct), operation.Token);
                // If the reloaded page contains the command's RequestId, the draft row disappears.
                // CloudFailure is called again to restore the original error message after the
                // reload.
                if (CloudCurrent(operation)) { AcceptCloudPage(page, false); CloudFailure(error); }
            }
            catch (Exception reloadError)
            {
                // A failed reload reports its own error and marks the form not ready, so the next
                // step must be a manual refresh.
                if (CloudCurrent(operation)) { _cloudReady = false; CloudFailure(reloadError); }
            }
        }
        finally
        {
            if (ReferenceEquals(_request, operation))
            {
                _request = null; _cloudSending = false;
                if (!IsDisposed) UpdateButtons();
            }
        }
    }
    /// <summary>
    /// Sends the current revision with the new setting. On success the retry snapshot is dropped,
    /// because it was built with the old continuity setting and revision.
    /// </summary>
    internal async Task SetCloudContinuousAsync(bool enabled)
    {
        if (_request != null || !_cloudReady || !_cloud!.IsCurrent) return;
        using var operation = new CancellationTokenSource();
        try
        {
            _request = operation; UpdateButtons();
            try
            {
                var updated = await _cloud.RequestAsync((s, ct) =>
                    _cloud.Api.SetAiConversationContinuousAsync(s, CloudConversation!.Id, CloudConversation.Revision, enabled, ct), operation.Token);
                if (!CloudCurrent(operation)) return;
                SetCloudSummary(updated);
                _cloudRetry = null;
                SetStatus(enabled ? "连续对话已开启。" : "连续对话已关闭，历史记录保留。");
            }
            catch (Exception error)
            {
                // On failure the checkbox is reset to the stored value. SetCloudSummary raises
                // `_continuousUpdating`, so this does not start another update.
                if (CloudCurrent(operation)) { SetCloudSummary(CloudConversation!); CloudFailure(error); }
            }
            finally
            {
                if (ReferenceEquals(_request, operation)) { _request = null; if (!IsDisposed) UpdateButtons(); }
            }
        }
        finally { operation?.Dispose(); }
    }
    /// <summary>
    /// Clears the server conversation by Id and revision, then resets every piece of local cloud
    /// state to match.
    /// </summary>
    internal async Task ClearCloudAsync()
    {
        if (_request != null || !_cloudReady || !_cloud!.IsCurrent) return;
        using var operation = new CancellationTokenSource();
        try
        {
            _request = operation; UpdateButtons();
            try
            {
                var cleared = await _cloud.RequestAsync((s, ct) =>
                    _cloud.Api.ClearAiConversationAsync(s, CloudConversation!.Id, CloudConversation.Revision, ct), operation.Token);
                if (!CloudCurrent(operation)) return;
                SetCloudSummary(cleared);
                // Incrementing `_imageGeneration` discards the result of any image still being
                // encoded. A cursor of 0 disables the Older button.
                _cloudItems.Clear(); _cloudRetry = null; _cloudBeforeId = 0; _imageGeneration++;
                _paidResults.Clear();
                _image = null; _input.Clear(); RenderCloudMessages(false);
                SetStatus("当前会话已清空。"); _input.Focus();
            }
            catch (Exception error) { if (CloudCurrent(operation)) CloudFailure(error); }
            finally
            {
                if (ReferenceEquals(_request, operation)) { _request = null; if (!IsDisposed) UpdateButtons(); }
            }
        }
        finally { operation?.Dispose(); }
    }

    private const string WelcomeMessage = "你好，请问有什么需要帮助？";

    private readonly ComboBox _model = new()
    {
        Name = "model",
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "模型",
        Width = 210,
        TabIndex = 0
    };
    private readonly Button _choose = new() { Text = "选择图片", AccessibleName = "选择图片", AutoSize = true, TabIndex = 1 };
    private readonly Button _remove = new() { Text = "移除图片", AccessibleName = "移除图片", AutoSize = true, TabIndex = 2 };
    private readonly Label _imageLabel = new() { AutoSize = true, TabStop = false, Text = "未选择图片" };
    private readonly ListBox _messages = new()
    {
        Name = "messages",
        Dock = DockStyle.Fill,
        AccessibleName = "聊天记录",
        IntegralHeight = false,
        HorizontalScrollbar = true,
        TabIndex = 1
    };
    private readonly TextBox _input = new()
    {
        Name = "input",
        Dock = DockStyle.Fill,
        Multiline = true,
        AcceptsReturn = true,
        ScrollBars = ScrollBars.Vertical,
        AccessibleName = "消息内容",
        AccessibleDescription = "输入消息，回车发送，Shift+回车换行",
        MaxLength = 8000,
        TabIndex = 0
    };
    private readonly Button _send = new() { Text = "发送", AccessibleName = "发送", AutoSize = true, TabIndex = 0 };
    private readonly Button _retry = new() { Text = "重试上次消息", AccessibleName = "重试上次消息", AutoSize = true, TabIndex = 1, Enabled = false };
    private readonly Button _cancel = new() { Text = "停止回复", AccessibleName = "停止回复", AutoSize = true, TabIndex = 2, Enabled = false };
    private readonly Button _clear = new() { Text = "清空聊天", AccessibleName = "清空聊天", AutoSize = true, TabIndex = 3 };
    private readonly Button _close = new() { Text = "关闭", AccessibleName = "关闭", AutoSize = true, TabIndex = 4, DialogResult = DialogResult.Cancel };
    private readonly Label _status = new() { Name = "status", Text = "请输入消息。", AutoSize = true, Dock = DockStyle.Fill, TabStop = false };
    private readonly AiChatSession _session = new();
    /// <summary>
    /// Transport used only in local mode. It receives the built request and the token of the active
    /// operation.
    /// </summary>
    private readonly Func<AiChatRequest, CancellationToken, Task<string>> _sendRequest;
    private readonly Action<string>? _soundCue;
    /// <summary>
    /// The single in-flight operation shared by local sends, cloud loads, sends, clears and
    /// continuity changes, and paid sends. Non-null means busy. Each owner clears it in finally
    /// only if it still holds it.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Local-mode counterpart of `_cloudRetry`: the request that did not complete, plus the draft
    /// and image it came from.
    /// </summary>
    private (AiChatRequest Request, string Draft, string? Image)? _retrySnapshot;
    private string? _image;
    /// <summary>
    /// Generation counter for image loads. Each LoadImageAsync takes a new value, and clear, close
    /// or dispose bump it so that an earlier load's result is ignored.
    /// </summary>
    private int _imageGeneration;
    private bool _loadingImage;
    private readonly CheckBox _paidThinking = new() { Name = "paidThinking", Text = "深度思考（增加费用）", AccessibleName = "深度思考", AutoSize = true, TabIndex = 6 };
    private PaidChatJournal? _paidJournal;
    /// <summary>
    /// The one outstanding paid request, either read from the journal or saved just before sending.
    /// While it is set, new paid sends wait or are refused.
    /// </summary>
    private PaidChatPending? _paidPending;
    private string? _paidJournalOverride;
    private string _paidUsername = "";
    /// <summary>
    /// Non-empty when the journal could not be read. Paid sending stays blocked and the text is
    /// shown as status.
    /// </summary>
    private string _paidStorageError = "";
    private bool _paidSending;
    /// <summary>
    /// True while QueryPaidAsync runs. It keeps recovery queries from overlapping and pauses queued
    /// sends.
    /// </summary>
    private bool _paidControlBusy;
    private bool _paidClosed;
    private long _paidDraftVersion;
    /// <summary>
    /// Tail of a chain of queued paid sends. Each new send awaits the previous one, so paid
    /// messages go out one at a time in click order.
    /// </summary>
    private Task _paidSendTail = Task.CompletedTask;
    private int _paidQueued;
    /// <summary>
    /// Ids of paid requests that have reached a terminal state. A later non-terminal receipt for
    /// one of them is ignored.
    /// </summary>
    private readonly HashSet<string> _paidTerminalIds = new();
    /// <summary>
    /// Maps a paid RequestId to the text shown for it: first the user's question, then the reply
    /// content once it arrives.
    /// </summary>
    private readonly Dictionary<string, string> _paidResults = new();

    /// <summary>
    /// Builds the layout and wires the controls. In local mode this is the whole setup. The cloud
    /// constructor runs it first and then adds its own controls and handlers.
    /// </summary>
    internal AiChatForm(Func<AiChatRequest, CancellationToken, Task<string>> sendRequest,
        Action<string>? soundCue = null, string? selectedModel = null, Action<string>? modelChanged = null)
    {
        _sendRequest = sendRequest;
        _soundCue = soundCue;
        Text = "AI聊天";
        Size = new Size(780, 580);
        MinimumSize = new Size(650, 480);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimizeBox = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(12),
            TabStop = false
        };
        // Five rows: model bar, message list (fills the space), status line, input area fixed at
        // 82 pixels, and action buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, TabStop = false, TabIndex = 0 };
        top.Controls.AddRange([
            new Label { Text = "模型", AutoSize = true, TabStop = false },
            _model,
            _choose,
            _remove,
            _imageLabel
        ]);

        var inputRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            TabStop = false,
            TabIndex = 2
        };
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        inputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Within the input row, the text box comes first in tab order and Send second.
        _send.TabIndex = 1;
        inputRow.Controls.Add(_input, 0, 0);
        inputRow.Controls.Add(_send, 1, 0);

        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, TabStop = false, TabIndex = 3 };
        actions.Controls.AddRange([_retry, _cancel, _clear, _close]);
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_messages, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        layout.Controls.Add(inputRow, 0, 3);
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);

        foreach (var item in AiChatSession.Models) _model.Items.Add(item);
        // An unknown or null model falls back to the first model, so SelectedItem is always set
        // here.
        _model.SelectedItem = selectedModel != null && AiChatSession.Models.Contains(selectedModel)
            ? selectedModel : AiChatSession.Models[0];
        _model.SelectedIndexChanged += (_, _) =>
        {
            UpdateButtons();
            if (_model.SelectedItem is string selected) modelChanged?.Invoke(selected);
        };
        _choose.Click += async (_, _) => await ChooseImageAsync();
        _remove.Click += (_, _) =>
        {
            _image = null; _imageLabel.Text = "未选择图片"; UpdateButtons();
        };
        _send.Click += async (_, _) => await SendAsync(false);
        _retry.Click += async (_, _) => await SendAsync(true);
        // While a paid send is running or a paid request is pending (and no cloud send is active),
        // Cancel asks the server to stop or check that request. Otherwise it abandons the current
        // operation, and in cloud mode reloads to show what was stored.
        _cancel.Click += async (_, _) =>
        {
            if (!_cloudSending && (_paidSending || _paidPending != null)) await QueryPaidAsync(true);
            else
            {
                CancelRequest();
                if (_cloud != null) await LoadCloudAsync(false);
                if (!IsDisposed && !Disposing) SetStatus("已停止等待，可刷新记录或重试上次消息。");
            }
        };
        _clear.Click += async (_, _) =>
        {
            string currentChat = CloudConversation == null ? "当前聊天" : $"会话“{CloudConversation.Title}”";
            // The default button is No, so pressing Enter does not clear by accident.
            if (ThemedMessageBox.Show(this, $"清空{currentChat}的记录和草稿？", "清空聊天",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (_cloud != null) await ClearCloudAsync();
            else ClearChat();
        };
        _messages.MouseClick += (_, e) =>
        {
            int index = _messages.IndexFromPoint(e.Location);
            if (e.Button != MouseButtons.Left || index < 0) return;
            _messages.SelectedIndex = index;
            ReadMessage();
        };
        _messages.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            ReadMessage();
        };
        // Enter sends. Shift+Enter keeps the newline, and Alt+Enter is also left alone.
        _input.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || e.Shift || e.Alt) return;
            e.SuppressKeyPress = true;
            await SendAsync(false);
        };
        CancelButton = _close;
        Shown += (_, _) => _input.Focus();
        // Bumping the generation and cancelling first ensures that no late image or reply writes
        // into the form after it closes.
        FormClosing += (_, _) =>
        {
            _imageGeneration++;
            CancelRequest();
            _session.Clear();
            _image = null;
            _retrySnapshot = null;
        };
        UpdateButtons();
        RenderMessages(false);
    }

    /// <summary>
    /// Falls back to the first local model if nothing is selected.
    /// </summary>
    private string SelectedModel => _model.SelectedItem?.ToString() ?? AiChatSession.Models[0];

    /// <summary>
    /// In cloud mode a paid model goes to the paid queue, and Retry does nothing for it. Any other
    /// model goes to SendCloudAsync. The rest of this method is the local path.
    /// </summary>
    internal async Task SendAsync(bool retry)
    {
        if (_cloud != null && AiPaidChat.IsPaid(SelectedModel))
        {
            if (!retry) await SendPaidAsync().ConfigureAwait(true);
            return;
        }
        if (_cloud != null) { await SendCloudAsync(retry); return; }
        if (_request != null || _loadingImage || IsDisposed || Disposing) return;
        (AiChatRequest Request, string Draft, string? Image) snapshot;
        try
        {
            if (retry)
            {
                if (_retrySnapshot == null) return;
                snapshot = _retrySnapshot.Value;
            }
            else
                snapshot = (_session.BuildRequest(SelectedModel, _input.Text,
                    AiChatSession.SupportsImages(SelectedModel) ? _image : null, false), _input.Text, _image);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
            _input.Focus();
            return;
        }
        _retrySnapshot = snapshot;
        using var operation = new CancellationTokenSource();
        _request = operation;
        UpdateButtons();
        RenderMessages(true);
        SetStatus("正在回复。");
        _input.Focus();
        try
        {
            TryPlaySound("ai_chat_send.wav");
            string reply = await _sendRequest(snapshot.Request, operation.Token);
            if (!IsCurrent(operation)) return;
            // Counts the head rows expected to disappear when AddExchange appends a question and
            // reply against a 40-row history. Example: with 40 rows, 40+2-40 = 2, so
            // RenderMessages moves the selection and top row up by two.
            int removedRows = Math.Max(0, _session.Rows.Count + 2 - 40);
            _session.AddExchange(snapshot.Request, reply);
            TryPlaySound("ai_chat_reply.wav");
            _retrySnapshot = null;
            if (_input.Text == snapshot.Draft && _image == snapshot.Image)
            {
                _input.Clear(); _image = null; _imageLabel.Text = "未选择图片";
            }
            RenderMessages(false, removedRows);
            SetStatus("已收到回复。可在聊天记录中查看。");
        }
        catch (HaoZhuiApiClient.ApiException ex) when (ex.IsAccountBanned)
        {
            _retrySnapshot = null;
            if (IsCurrent(operation)) SetStatus("本次请求已停止。");
        }
        catch (OperationCanceledException)
        {
            // A user Cancel sets `_request` to null first, so IsCurrent fails and nothing is
            // shown. This message therefore appears only for cancellation not started by the user,
            // such as a timeout.
            if (IsCurrent(operation)) SetStatus("AI回复超时，请重试。");
        }
        catch (Exception ex)
        {
            if (IsCurrent(operation)) SetStatus("回复失败：" + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_request, operation))
            {
                _request = null;
                if (!IsDisposed && !Disposing) UpdateButtons();
            }
        }
    }

    /// <summary>
    /// Updates the list in place, replacing only rows whose text changed. `removedHeadRows` shifts
    /// the saved selection and top row so they stay on the same messages after old rows are
    /// trimmed.
    /// </summary>
    private void RenderMessages(bool follow, int removedHeadRows = 0)
    {
        if (_cloud != null) { RenderCloudMessages(follow); return; }
        // Example: selection at row 1 with 2 head rows removed gives max(0, -1) = 0. No selection
        // stays -1.
        int selected = _messages.SelectedIndex < 0 ? -1 : Math.Max(0, _messages.SelectedIndex - removedHeadRows);
        int top = Math.Max(0, _messages.TopIndex - removedHeadRows);
        var rows = _session.Rows.Select(Describe).ToList();
        // An unconfirmed local attempt is shown as an extra last row, built from the final message
        // of the request.
        if (_retrySnapshot is { } attempt)
            rows.Add(Describe(attempt.Request.Messages[^1]));
        if (rows.Count == 0) rows.Add(WelcomeMessage);
        _messages.BeginUpdate();
        try
        {
            for (int i = 0; i < rows.Count; i++)
                if (i >= _messages.Items.Count) _messages.Items.Add(rows[i]);
                else if (!Equals(_messages.Items[i], rows[i])) _messages.Items[i] = rows[i];
            while (_messages.Items.Count > rows.Count) _messages.Items.RemoveAt(_messages.Items.Count - 1);
            if (rows.Count > 0)
            {
                // Clamping keeps the indices valid when the list has become shorter than the saved
                // positions.
                _messages.SelectedIndex = follow ? rows.Count - 1 : Math.Clamp(selected, -1, rows.Count - 1);
                _messages.TopIndex = follow ? rows.Count - 1 : Math.Clamp(top, 0, rows.Count - 1);
            }
        }
        finally
        {
            _messages.EndUpdate();
        }
    }

    private static string Describe(AiChatMessage message)
    {
        return (message.Role == "user" ? "我：" : "") + message.Text + (message.ImageDataUrl == null ? "" : " [图片]");
    }
    /// <summary>
    /// Local-mode reset. It also invalidates any image load and in-flight request, so neither can
    /// refill the cleared form.
    /// </summary>
    internal void ClearChat()
    {
        _imageGeneration++;
        _loadingImage = false;
        CancelRequest();
        _retrySnapshot = null;
        _session.Clear();
        _input.Clear();
        _image = null;
        _imageLabel.Text = "未选择图片";
        _messages.Items.Clear();
        RenderMessages(false);
        UpdateButtons();
        SetStatus("已清空聊天。");
        _input.Focus();
    }
    /// <summary>
    /// Sets `_request` to null before cancelling, so the awaiting owner sees its token as stale and
    /// skips its UI updates. The owner still disposes the token through its `using`.
    /// </summary>
    private void CancelRequest()
    {
        _cloudSending = false;
        var operation = _request;
        _request = null;
        operation?.Cancel();
        if (!IsDisposed && !Disposing) UpdateButtons();
    }
    private void UpdateButtons()
    {
        if (_cloud != null) { UpdateCloudButtons(); return; }
        // In local mode "idle" means no request and no image being encoded. Send stays enabled
        // even with an empty draft, because BuildRequest reports that case.
        bool idle = _request == null && !_loadingImage;
        _model.Enabled = idle;
        _send.Enabled = idle;
        _retry.Enabled = idle && _retrySnapshot != null;
        _cancel.Enabled = _request != null;
        _choose.Enabled = idle && AiChatSession.SupportsImages(SelectedModel);
        _remove.Enabled = idle && _image != null;
        _imageLabel.Text = _image == null ? "未选择图片" : AiChatSession.SupportsImages(SelectedModel) ? "已选择图片" : "已选择图片（当前模型不发送）";
    }

    private void TryPlaySound(string name)
    {
        // A sound that fails to play never interrupts chat.
        try { _soundCue?.Invoke(name); } catch { }
    }

    private void SetStatus(string? text)
    {
        // Skips setting the same text again.
        if (_status.Text == text) return;
        BusinessNotice.Status(_status, text);
    }

    /// <summary>
    /// Shows the selected row in a modal, read-only reader with a copy button. The source actions
    /// stay usable only while this form is alive and, in cloud mode, the paid account is still
    /// current.
    /// </summary>
    private void ReadMessage()
    {
        if (_messages.SelectedItem is not string text)
        {
            SetStatus("请先选择一条消息。");
            return;
        }
        using var reader = new ThemedForm { Text = "消息全文", Size = new Size(650, 440), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false };
        var content = new TextBox { Text = text, Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, AccessibleName = "消息内容", TabIndex = 0 };
        var copy = new Button { Text = "复制消息", AccessibleName = "复制消息", AutoSize = true, TabIndex = 0 };
        var close = new Button { Text = "关闭", AccessibleName = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel, TabIndex = 1 };
        var status = new Label { AutoSize = true, TabStop = false };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabStop = false, TabIndex = 2 };
        actions.Controls.AddRange([copy, close, status]);
        copy.Click += (_, _) =>
        {
            // The clipboard can be locked by another process, which raises ExternalException. The
            // reader reports that instead of failing.
            try { Clipboard.SetText(text); status.Text = "已复制消息。"; }
            catch (ExternalException) { status.Text = "暂时无法复制，请重试。"; }
            BusinessNotice.Speak(status, status.Text);
        };
        reader.Controls.Add(content);
        reader.Controls.Add(actions);
        reader.CancelButton = close;
        AiPaidChat.AddSourceActions(reader, AiPaidChat.TextSources(text),
            () => !IsDisposed && !Disposing && (_cloud == null || PaidCurrent));
        reader.Shown += (_, _) => { content.Select(0, 0); content.Focus(); };
        reader.ShowDialog(this);
        _messages.Focus();
    }

    private async Task ChooseImageAsync()
    {
        using var picker = new OpenFileDialog
        {
            Title = "选择图片",
            Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp|所有文件|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        await LoadImageAsync(picker.FileName);
    }

    /// <summary>
    /// Encodes the image on the thread pool. Only the newest load, judged by `_imageGeneration`,
    /// may set `_image` or clear `_loadingImage`, so a slow earlier file cannot replace a later
    /// choice.
    /// </summary>
    internal async Task LoadImageAsync(string path)
    {
        int generation = ++_imageGeneration;
        _loadingImage = true;
        UpdateButtons();
        SetStatus("正在读取图片。");
        _input.Focus();
        try
        {
            string dataUrl = await Task.Run(() => EncodeImage(path));
            if (generation != _imageGeneration || IsDisposed || Disposing) return;
            _image = dataUrl;
            _imageLabel.Text = "已选择图片";
            SetStatus("图片已准备，发送消息时上传。");
        }
        catch (Exception ex)
        {
            if (generation == _imageGeneration && !IsDisposed && !Disposing) SetStatus("图片读取失败：" + ex.Message);
        }
        finally
        {
            // A stale load leaves `_loadingImage` alone, because a newer load still owns that
            // flag.
            if (generation == _imageGeneration && !IsDisposed && !Disposing)
            {
                _loadingImage = false;
                UpdateButtons();
            }
        }
    }

    /// <summary>
    /// Accepts files from 1 byte to 10 MiB (10485760) and up to 40,000,000 pixels. It scales the
    /// longest side down to at most 1280, flattens onto white and encodes as JPEG, which must stay
    /// within 2 MiB (2097152), and returns a base64 data URL. Example: 4000×3000 gives scale 0.32,
    /// so 1280×960.
    /// </summary>
    internal static string EncodeImage(string path)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (source.Length <= 0 || source.Length > 10485760)
            throw new InvalidOperationException("请选择不超过10MB的图片。");
        using var image = Image.FromStream(source, false, true);
        // The multiplication is done in long so that very large dimensions cannot overflow int
        // before the comparison.
        if ((long)image.Width * image.Height > 40_000_000)
            throw new InvalidOperationException("图片尺寸过大，请缩小后选择。");
        double scale = Math.Min(1d, 1280d / Math.Max(image.Width, image.Height));
        // Math.Max(1, …) keeps extreme aspect ratios valid. Example: 5000×1 scales to 1280×0.256,
        // which becomes a height of 1 instead of 0.
        using var resized = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
        using (var graphics = Graphics.FromImage(resized))
        {
            graphics.Clear(Color.White);
            graphics.DrawImage(image, 0, 0, resized.Width, resized.Height);
        }
        using var output = new MemoryStream();
        resized.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
        if (output.Length > 2097152) throw new InvalidOperationException("图片仍然过大，请缩小后选择。");
        return "data:image/jpeg;base64," + Convert.ToBase64String(output.ToArray());
    }


    /// <summary>
    /// Same cleanup as FormClosing, plus the cloud state. Runs only when disposing managed
    /// resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _imageGeneration++;
            CancelRequest();
            _session.Clear();
            _retrySnapshot = null;
            _cloudRetry = null;
            _cloudItems.Clear();
            _image = null;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Captures the draft, model, thinking flag and conversation at click time, then chains the
    /// send behind earlier ones. The queued send polls until nothing else is busy, and gives up if
    /// the form closes, the conversation changes or the journal is unreadable.
    /// </summary>
    private Task SendPaidAsync()
    {
        // Paid models send text only, so a selected image or an empty draft is refused before
        // anything is queued.
        if (!PaidCurrent || _loadingImage || _image != null || string.IsNullOrWhiteSpace(_input.Text))
        {
            SetStatus(_image != null ? "豆包仅发送文字，请先移除图片。" : "请输入消息内容。");
            return Task.CompletedTask;
        }
        string draft = _input.Text, model = SelectedModel, thinking = _paidThinking.Checked ? "enabled" : "disabled";
        long conversation = CloudConversation!.Id;
        var previous = _paidSendTail;
        _paidQueued++;
        // The returned task is also the new tail, so the next click waits for this one.
        return _paidSendTail = SendQueuedAsync();
        async Task SendQueuedAsync()
        {
            try
            {
                await previous.ConfigureAwait(true);
                while (PaidCurrent && CloudConversation!.Id == conversation && (_request != null || _paidSending ||
                    _paidControlBusy || _paidPending != null || !_cloudReady))
                {
                    if (_paidStorageError.Length > 0)
                    {
                        SetStatus(_paidStorageError);
                        return;
                    }
                    // Once a pending request passes its AutoRecoverUntil time (Unix seconds), the
                    // queue itself asks for its status while in the foreground, rather than
                    // waiting forever.
                    if (_paidPending is { } pending && pending.AutoRecoverUntil <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
                        _request == null && !_paidControlBusy && AiPaidChat.IsForeground(this))
                        await QueryPaidAsync(false, true).ConfigureAwait(true);
                    // Polls every 250 ms while only busy, and every 5 s while a paid request is
                    // pending.
                    await Task.Delay(_paidPending == null ? 250 : 5000).ConfigureAwait(true);
                }
                if (!PaidCurrent || CloudConversation!.Id != conversation) return;
                await SendPaidMessageAsync(draft, model, thinking, true).ConfigureAwait(true);
            }
            finally
            {
                // Runs even on an early return, so the Send state that depends on `_paidQueued` is
                // always recalculated.
                _paidQueued--;
                if (PaidCurrent) UpdateButtons();
            }
        }
    }
    /// <summary>
    /// True while the form is open and the account session is current. Every paid path checks it
    /// after each await.
    /// </summary>
    private bool PaidCurrent => !_paidClosed && !IsDisposed && !Disposing && (_cloud?.IsCurrent ?? false);
    /// <summary>
    /// Adds the paid models after the regular ones and shows them by display name. It also hooks
    /// journal-based recovery, which queries a pending request only when nothing else is running.
    /// </summary>
    private void InitializePaidChat(string? journalPath)
    {
        _paidJournalOverride = journalPath;
        _model.FormattingEnabled = true;
        _model.Format += (_, e) => { if (e.ListItem is string value) e.Value = AiPaidChat.ModelName(value); };
        foreach (var item in AiPaidChat.Models) _model.Items.Add(item);
        _model.Parent!.Controls.Add(_paidThinking);
        // These handlers count draft edits in `_paidDraftVersion`. A thinking change also
        // refreshes the buttons, because it affects what is enabled.
        _input.TextChanged += (_, _) => _paidDraftVersion++;
        _model.SelectedIndexChanged += (_, _) => _paidDraftVersion++;
        _paidThinking.CheckedChanged += (_, _) => { _paidDraftVersion++; UpdateButtons(); };
        FormClosed += (_, _) => _paidClosed = true;
        AiPaidChat.AttachRecovery(this, () => PaidCurrent, () => _paidPending,
            async () =>
            {
                if (!_paidSending && !_paidControlBusy && _request == null)
                    await QueryPaidAsync(false, true).ConfigureAwait(true);
            }, 5000, 900000);
    }
    /// <summary>
    /// The journal is tied to the first username seen. A different user in a later request throws
    /// OperationCanceledException, which is reported through PaidFailure or CloudFailure. Each bind
    /// re-reads the pending request from the journal.
    /// </summary>
    private void BindPaidAccount(string username)
    {
        if (_paidUsername.Length > 0 && _paidUsername != username)
            throw new OperationCanceledException("账号已变化，请重新打开聊天。");
        _paidUsername = username;
        _paidJournal ??= new PaidChatJournal(_paidJournalOverride ?? PaidChatJournal.AccountPath(username));
        // A journal that exists but cannot be read sets `_paidStorageError`, which stops paid
        // sending and queued sends.
        try { _paidPending = _paidJournal.Exists ? _paidJournal.Read() : null; _paidStorageError = ""; }
        catch { _paidStorageError = "待核对聊天记录无法读取，请联系客服核查。"; }
    }
    private Task<JsonElement> PaidRequestAsync(string action, object body, CancellationToken token)
    {
        return _cloud!.RequestAsync((session, ct) =>
        {
            BindPaidAccount(session.Username);
            return _cloud.Api.PaidChatRequestAsync(session, action, body, ct);
        }, token);
    }
    /// <summary>
    /// Runs after UpdateCloudButtons and overrides it for paid models. Retry is always off, and
    /// Send stays on while sends are queued so that more clicks can queue. In paid state Cancel
    /// means "query/stop pending". While a paid send runs, model, clear, continuity and paging are
    /// locked.
    /// </summary>
    private void UpdatePaidButtons()
    {
        bool idle = _request == null && !_paidSending && PaidCurrent;
        _paidThinking.Enabled = idle && AiPaidChat.IsPaid(SelectedModel);
        if (AiPaidChat.IsPaid(SelectedModel))
        {
            _retry.Enabled = false;
            _send.Enabled = PaidCurrent && (_cloudReady || _paidQueued > 0) && _paidStorageError.Length == 0;
        }
        if (_paidSending || _paidPending != null)
            _cancel.Enabled = PaidCurrent && !_paidControlBusy &&
                _paidPending != null;
        if (_paidSending) _model.Enabled = _clear.Enabled = _continuous.Enabled =
                _cloudRefresh.Enabled = _cloudOlder.Enabled = false;
    }
    private void PaidFailure(Exception error)
    {
        if (!PaidCurrent) return;
        // Service-off error codes get a fixed explanation, and cancellation is described as the
        // wait ending. If a request is still pending, the status also points the user to the
        // points page to check its charge.
        string text = error is HaoZhuiApiClient.ApiException { Error:
                "paid_chat_disabled" or "paid_service_paused" or "paid_provider_unavailable" }
            ? "豆包收费聊天暂未开放或已暂停。原智谱模型仍可使用，已有积分和请求可继续核对。"
            : error is OperationCanceledException ? "连接等待已结束。" : error.Message;
        SetStatus(text + (_paidPending == null ? "" : " 原请求已保留，请在账号里的“积分”查询收费结果。"));
    }
    /// <summary>
    /// Returns whether the receipt is terminal. A late non-terminal receipt for an already-finished
    /// request is ignored. A receipt for a request other than the current pending one only reports
    /// terminality.
    /// </summary>
    private bool AcceptPaidReceipt(JsonElement receipt, PaidChatPending pending)
    {
        bool terminal = AiPaidChat.Receipt(receipt, pending);
        if (_paidTerminalIds.Contains(pending.RequestId) && !terminal) return true;
        if (_paidPending?.RequestId != pending.RequestId) return terminal;
        if (terminal)
        {
            // On a terminal receipt the journal entry is removed and the Id remembered. If the
            // request belongs to this conversation the form is marked not ready, so that the
            // server copy is reloaded before more sending.
            _paidJournal!.Clear(pending);
            _paidTerminalIds.Add(pending.RequestId);
            if (_paidPending == pending) _paidPending = null;
            if (pending.ConversationId == CloudConversation!.Id) _cloudReady = false;
        }
        string content = AiPaidChat.Text(receipt, "content");
        // Reply content is shown only for this conversation's request. Otherwise any temporary row
        // for that request is removed.
        if (content.Length > 0 && pending.ConversationId == CloudConversation!.Id)
            _paidResults[pending.RequestId] = content;
        else _paidResults.Remove(pending.RequestId);
        RenderCloudMessages(false);
        SetStatus(AiPaidChat.ChatStatus(receipt));
        return terminal;
    }
    /// <summary>
    /// Takes the account's active request from a wallet response and adopts it as pending if none
    /// is known locally, saving it to the journal. A request started elsewhere therefore blocks a
    /// new send here.
    /// </summary>
    private void AcceptActivePaid(JsonElement wallet)
    {
        if (!wallet.TryGetProperty("activeRequest", out var active) || active.ValueKind == JsonValueKind.Null) return;
        var discovered = new PaidChatPending(AiPaidChat.Text(active, "requestId"), "",
            active.GetProperty("conversationId").GetInt64(), 0);
        AiPaidChat.Receipt(active, discovered);
        _paidPending ??= _paidJournal!.Save(discovered);
        if (_paidPending.RequestId == discovered.RequestId) AcceptPaidReceipt(active, _paidPending);
    }
    /// <summary>
    /// Goes through catalog, wallet, quote, journal and send. `Current()` is re-checked after every
    /// await, so a change of conversation, revision or account cancels the flow before money is
    /// committed.
    /// </summary>
    private async Task SendPaidMessageAsync(string draft, string model, string thinking, bool search)
    {
        if (!PaidCurrent || _request != null || _paidSending || !_cloudReady || _loadingImage) return;
        string text = draft.Trim();
        long conversationId = CloudConversation!.Id, revision = CloudConversation.Revision;
        if (text.Length == 0) { SetStatus("请输入消息内容。"); _input.Focus(); return; }
        try
        {
            // The strict UTF-8 encoder throws on invalid text such as lone surrogates, and the
            // limit is 262144 bytes (256 KiB). Both errors go to PaidFailure.
            if (new System.Text.UTF8Encoding(false, true).GetByteCount(text) > 262144)
                throw new InvalidOperationException("消息过长，请缩短后发送。");
        }
        catch (Exception error) { PaidFailure(error); return; }
        if (_image != null) { SetStatus("豆包仅发送文字，请先移除当前图片，或改用原图片模型。"); return; }
        using var operation = new CancellationTokenSource();
        // `sent` records what was journaled, so finally can reload the conversation if that
        // request finished.
        _request = operation; _paidSending = true; UpdateButtons(); PaidChatPending? sent = null;
        try
        {
            var catalog = await PaidRequestAsync("catalog", new { }, operation.Token);
            if (!Current()) return;
            if (_paidStorageError.Length > 0) throw new InvalidDataException(_paidStorageError);
            // A request pending from the journal or recovery blocks a new one until it is checked.
            if (_paidPending != null) throw new InvalidOperationException("请先在账号里的“积分”查询上次收费结果。");
            var selected = catalog.GetProperty("models").EnumerateArray().FirstOrDefault(v => AiPaidChat.Text(v, "id") == model);
            if (!catalog.GetProperty("enabled").GetBoolean() || selected.ValueKind == JsonValueKind.Undefined ||
                !selected.GetProperty("available").GetBoolean())
                throw new InvalidOperationException("豆包收费聊天暂未开放或已暂停。原智谱模型仍可使用。");
            if (!catalog.GetProperty("vipEligible").GetBoolean()) throw new InvalidOperationException("发起豆包聊天需要云帆VIP；已有积分和请求仍可查询。");
            var sync = await PaidRequestAsync("wallet", new { }, operation.Token);
            if (!Current()) return;
            AcceptActivePaid(sync);
            if (_paidPending != null) throw new InvalidOperationException("此账号仍有处理中请求，请在账号里的“积分”查询收费结果。");
            string requestId = Guid.NewGuid().ToString("N");
            var prepare = new { conversationId, revision, requestId, model, thinking, search, text };
            SetStatus("");
            var quote = await PaidRequestAsync("quote", prepare, operation.Token);
            if (!Current())
            {
                SetStatus("内容已变化，本次报价作废，请重新发送。");
                return;
            }
            string confirmation = AiPaidChat.Text(quote, "confirmation"), recovery = AiPaidChat.Text(quote, "recovery");
            long expiresAt = quote.GetProperty("expiresAt").GetInt64();
            // The quote must include both a confirmation token and recovery data, and must be for
            // the same revision as the request.
            if (confirmation.Length == 0 || recovery.Length == 0 || quote.GetProperty("revision").GetInt64() != revision)
                throw new InvalidDataException("报价不完整，请重新核对。");
            int omittedTurns = quote.GetProperty("omittedTurns").GetInt32(), omittedImages = quote.GetProperty("omittedImageTurns").GetInt32();
            long reserved = quote.GetProperty("reservedUnits").GetInt64();
            // Rejects a reserved amount outside 0 to 100000, and negative omitted-turn counts.
            if (omittedTurns < 0 || omittedImages < 0 || reserved < 0 || reserved > 100000)
                throw new InvalidDataException("报价信息无效。");
            // The quote's expiry is compared in Unix seconds. Sending after it expires is refused.
            if (!Current() || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expiresAt)
            {
                SetStatus("内容或报价已变化，请重新发送以核对。");
                return;
            }
            // The request is journaled and marked pending before it is sent. If the response is
            // lost or the app exits, QueryPaidAsync can still find and settle it from the journal.
            sent = new PaidChatPending(requestId, recovery, conversationId, 0);
            sent = _paidJournal!.Save(sent);
            _paidPending = sent;
            UpdateButtons();
            // Shows the question at once under its RequestId, until a reply or the server item
            // replaces it.
            _paidResults[requestId] = "我：" + text;
            RenderCloudMessages(false);
            SetStatus("");
            TryPlaySound("ai_chat_send.wav");
            var response = await PaidRequestAsync("send", new { conversationId, revision, requestId, model, thinking, search, text, confirmation, confirmed = true },
                operation.Token);
            if (!PaidCurrent) return;
            if (AcceptPaidReceipt(response.GetProperty("request"), sent))
            {
                // On a terminal receipt the conversation summary in the response is applied, using
                // web (camelCase) JSON options.
                if (response.TryGetProperty("conversation", out var summary)) SetCloudSummary(JsonSerializer.Deserialize<AiConversation>(summary,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
                if (_input.Text == draft) _input.Clear();
                if (AiPaidChat.Text(response.GetProperty("request"), "content").Length > 0)
                    TryPlaySound("ai_chat_reply.wav");
            }
        }
        catch (Exception error) { PaidFailure(error); }
        finally
        {
            _paidSending = false;
            if (ReferenceEquals(_request, operation)) _request = null;
            if (PaidCurrent)
            {
                UpdateButtons();
                // If the request finished, the conversation is reloaded. AcceptPaidReceipt marked
                // the form not ready, and the server items then replace the temporary paid rows.
                if (sent != null && _paidTerminalIds.Contains(sent.RequestId)) await LoadCloudAsync(false);
            }
        }
        // Valid only while the account is current and the conversation Id and revision match those
        // captured at the start.
        bool Current() => PaidCurrent && CloudConversation!.Id == conversationId && CloudConversation.Revision == revision;
    }
    /// <summary>
    /// Asks AiPaidChat.RecoverAsync for the pending request's state. `stop` is set from the Cancel
    /// button, and `automatic` marks background checks, which apply only in the foreground. If the
    /// request finished for this conversation, the page is reloaded afterwards.
    /// </summary>
    internal async Task QueryPaidAsync(bool stop, bool automatic = false)
    {
        if (!Current() || _paidControlBusy) return;
        _paidControlBusy = true;
        if (!automatic) UpdateButtons();
        using var operation = new CancellationTokenSource();
        bool refresh = false;
        try
        {
            var (pending, receipt, status) = await AiPaidChat.RecoverAsync(_cloud!, Current,
                _paidJournalOverride, operation.Token, stop);
            if (!Current()) return;
            if (pending != null && receipt != null)
            {
                // If nothing is pending in memory, the journal entry is read first, so that
                // AcceptPaidReceipt treats this receipt as the current request.
                _paidPending ??= _paidJournal?.Exists == true ? _paidJournal.Read() : null;
                refresh = AcceptPaidReceipt(receipt.Value, pending) && pending.ConversationId == CloudConversation!.Id;
            }
            else if (pending != null && _paidJournal?.Exists == false && _paidPending?.RequestId == pending.RequestId)
            {
                _paidPending = null;
                _paidResults.Remove(pending.RequestId);
                RenderCloudMessages(false);
            }
            // No pending request and no journal entry means the request has been settled
            // elsewhere. The local copy and its temporary row are dropped, and this conversation
            // is refreshed.
            if (pending == null && _paidJournal?.Exists == false && _paidPending is { } end)
            {
                _paidPending = null;
                _paidResults.Remove(end.RequestId);
                refresh |= end.ConversationId == CloudConversation!.Id;
            }
            SetStatus(receipt == null ? "" : AiPaidChat.ChatStatus(receipt.Value));
        }
        catch (Exception error) { if (Current()) PaidFailure(error); }
        finally
        {
            _paidControlBusy = false;
            if (PaidCurrent)
            {
                UpdateButtons();
                // Reloads only when the form is free. Automatic checks pass foregroundOnly, so a
                // background window does not load.
                if (Current() && refresh && _request == null) await LoadCloudAsync(false, automatic);
            }
        }
        bool Current() => PaidCurrent && (!automatic || AiPaidChat.IsForeground(this));
    }
    /// <summary>
    /// Local-mode version of CloudCurrent. It has no account check, because local mode has no
    /// account session.
    /// </summary>
    private bool IsCurrent(CancellationTokenSource operation)
        => ReferenceEquals(_request, operation) && !operation.IsCancellationRequested && !IsDisposed && !Disposing;
}
