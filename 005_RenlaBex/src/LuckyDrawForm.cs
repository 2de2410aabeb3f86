/*
 * Runs a lucky-draw window that calls the account's lucky request API with the actions status,
 * recover, records and draw. Loading, refreshing, paging, drawing and the five-second poll all go
 * through Work, which lets only one run at a time and turns failures into a status message. A draw
 * body is saved to the per-user pending store before it is sent. It is cleared only after a reply
 * and a fresh status, so LoadAsync can send it back as a recover request later. The server's epoch
 * ties status, records, pending bodies and results together: when it changes, the record list is
 * emptied and stale pending data and results are dropped.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RenlaBex;

internal sealed class LuckyDrawForm : ThemedForm
{
    private readonly AiConversationAccount _account;
    /// <summary>
    /// Cancelled when the form closes. Its token goes to every request and to the sound, and
    /// cancelling it makes Current false.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly LuckyPending _pending;
    private readonly Func<CancellationToken, Task> _sound;
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 5000 };
    private readonly ListBox _list = new PresentationListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "我的中奖记录" };
    private readonly Label _rules = new() { AutoSize = true, Text = "正在读取规则。" };
    private readonly Label _status = new() { AutoSize = true, Text = "正在读取活动。", AccessibleName = "抽奖状态" };
    private readonly Button _start, _refresh, _more, _copy;
    /// <summary>
    /// Empty until the first status arrives. LoadRecordsAsync does nothing while it is empty.
    /// </summary>
    private string _epoch = "";
    private bool _enabled, _canDraw, _busy;
    /// <summary>
    /// Paging cursor returned by the records action. A value of 0 means there are no older records,
    /// which disables the older-records button.
    /// </summary>
    private long _before;
    /// <summary>
    /// When set, ShowResult hands the result dialog to this callback instead of showing it modally.
    /// </summary>
    internal Action<Form>? PresentResultForTest;
    internal LuckyDrawForm(AiConversationAccount account, string username, Func<CancellationToken, Task>? sound = null)
    { _account = account; _pending = new(username); _sound = sound ?? PlaySoundAsync;
      Text = "好追 — 疯狂幸运抽"; Size = new(820, 680); MinimumSize = new(560, 420); StartPosition=FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
      MainPageStyle.Mark(this, MainPageStyle.Role.Page);
      var root = new TableLayoutPanel { Dock=DockStyle.Fill, AutoScroll=true, ColumnCount=1, RowCount=10, Padding=new Padding(14) };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      Add(new Label { Text="疯狂幸运抽", AutoSize=true, Font=new Font(Font.FontFamily,20) }, root);
      Add(_rules, root); _start=Add(root,"开始抽奖",DrawAsync); MainPageStyle.Mark(_start, MainPageStyle.Role.Primary); _refresh=Add(root,"刷新活动与查询上次抽奖",LoadAsync); Add(new Label{Text="我的中奖记录", AutoSize=true}, root);
      Add(_list, root); _list.MinimumSize=new(250,180); _copy=Add(root,"复制选中中奖信息",() => { Copy(); return Task.CompletedTask; });
      _more=Add(root,"更早中奖记录",() => Work(() => LoadRecordsAsync(true))); Add(_status, root); Add(root,"返回工具",() => { Close(); return Task.CompletedTask; });
      // Polling starts only after the first load finishes.
      Controls.Add(root); Shown += async (_,_) => { _refresh.Focus(); await LoadAsync(); _poll.Start(); };
      // A tick closes the form once Current is false, and skips refreshing while another operation
      // is busy.
      _poll.Tick += async (_,_) => { if (!Current) Close(); else if(!_busy) await RefreshStateAsync(); };
      // Cancelling the lifetime makes Current false, so requests that complete after close stop
      // before touching controls.
      FormClosed += (_,_) => { _poll.Stop(); _poll.Dispose(); _lifetime.Cancel(); _lifetime.Dispose(); }; UpdateControls(); }
    private bool Current => !IsDisposed && !Disposing && !_lifetime.IsCancellationRequested && _account.IsCurrent;
    private Task<JsonElement> Request(string action, object body) => _account.RequestAsync((s,ct) => _account.Api.LuckyRequestAsync(s,action,body,ct),_lifetime.Token);
    private void UpdateControls() { _start.Enabled=!_busy&&_enabled&&_canDraw; _refresh.Enabled=!_busy; _more.Enabled=!_busy&&_before>0; _copy.Enabled=!_busy&&_list.Items.Count>0; }
    private async Task Work(Func<Task> action)
    {
        // Clicks and ticks that arrive while busy are dropped, not queued.
        if (_busy || !Current) return; _busy=true; UpdateControls();
        // Exceptions are shown in the status label with their message appended rather than
        // rethrown, because the click and tick handlers await Work directly.
        try { await action(); }
        catch (Exception ex) { if (Current) _status.Text="操作尚未确认，请刷新查询原抽奖。"+ex.Message; }
        finally { _busy=false; if(Current) UpdateControls(); }
    }
    private void AcceptStatus(JsonElement value, bool announce=true)
    {
        if (!value.GetProperty("ok").GetBoolean()) throw new IOException("活动读取失败。");
        // A new epoch empties the list, resets the cursor and forces the message to show even on
        // poll calls that pass announce false.
        var epoch=value.GetProperty("epoch").GetString()!; if(epoch!=_epoch){ _list.Items.Clear(); _before=0; announce=true; }
        _epoch=epoch; _enabled=value.GetProperty("enabled").GetBoolean(); _canDraw=value.GetProperty("canDraw").GetBoolean();
        _rules.Text=value.GetProperty("rules").GetString()!; if(announce) _status.Text=value.GetProperty("message").GetString()!;
        // Restores the label that LoadAsync may have changed to the retry text.
        _start.Text="开始抽奖";
    }
    /// <summary>
    /// The poll passes announce false so the message from the last action stays unless the epoch
    /// changed.
    /// </summary>
    private Task RefreshStateAsync() => Work(async () => { var s=await Request("status",new { });if(Current) AcceptStatus(s,false); });
    private Task LoadAsync() => Work(async () => {
        var state=await Request("status",new { });if(!Current)return; AcceptStatus(state);
        // A pending body saved under an older epoch is discarded, not recovered.
        var pending=_pending.Read();if(pending is {} p && p.GetProperty("epoch").GetString()!=_epoch){_pending.Clear();pending=null;}
        if(pending is {} saved)
        {
            var r=await Request("recover",saved);if(!Current)return;
            // When the server reports the request missing, the pending body is kept, so the next
            // start click in DrawAsync resends the same saved body.
            if(r.TryGetProperty("missing",out var missing)&&missing.GetBoolean()){
                _start.Text=_canDraw?"重试本次抽奖":"开始抽奖"; _status.Text=_canDraw?"上次请求尚未确认，重试使用同一编号，不会重复发奖。":"未查到上次请求。"+state.GetProperty("message").GetString();await LoadRecordsAsync(false);return;
            }
            _pending.Clear(); ShowResult(r.GetProperty("result"));
        }
        await LoadRecordsAsync(false);
    });
    private async Task LoadRecordsAsync(bool older)
    {
        // Asking for older records with a cursor of 0 returns without a request.
        if(_epoch.Length==0 || (older && _before==0)) return;
        var r = await Request("records", new { epoch = _epoch, before = older ? _before : 0L });
        if(!Current)return; if(r.GetProperty("epoch").GetString()!=_epoch)throw new IOException("活动已重置，请刷新。");
        var selected=(_list.SelectedItem as LuckyRow)?.Data.GetProperty("receipt").GetString();
        // A refresh replaces the list and paging appends to it. The receipt set skips rows already
        // shown, for example a receipt returned on two pages.
        int top=_list.TopIndex; if(!older)_list.Items.Clear(); var seen=_list.Items.Cast<LuckyRow>().Select(x=>x.Data.GetProperty("receipt").GetString()!).ToHashSet();
        foreach(var row in r.GetProperty("items").EnumerateArray()) if(seen.Add(row.GetProperty("receipt").GetString()!)) _list.Items.Add(new LuckyRow(row.Clone()));
        _before=r.GetProperty("before").GetInt64();
        // Selection is restored by receipt and falls back to the first row. TopIndex is clamped: a
        // top of 7 with 5 rows becomes 4.
        int index=_list.Items.Cast<LuckyRow>().ToList().FindIndex(x=>x.Data.GetProperty("receipt").GetString()==selected);
        if(_list.Items.Count>0){_list.SelectedIndex=index>=0?index:0;_list.TopIndex=Math.Min(top,_list.Items.Count-1);}
    }
    private Task DrawAsync() => Work(async () => {
        // An existing pending body is reused. Otherwise a new one is saved for the current epoch
        // before anything is sent.
        if(!_enabled||!_canDraw)return; var saved=_pending.Read() ?? _pending.Save(_epoch);
        if(saved.GetProperty("epoch").GetString()!=_epoch)throw new IOException("活动已重置，请刷新。");
        _status.Text="抽奖开始，请等待音效播放完成。"; var sound=_sound(_lifetime.Token);
        // The request and the sound run together, and the reply is used only after the sound ends.
        // On failure the sound is still awaited, its own errors ignored, and the exception
        // rethrown with the pending body kept.
        JsonElement reply; try { reply=await Request("draw",saved); await sound; }
        catch { try{await sound;}catch{} throw; }
        if(!Current)return; var result=reply.GetProperty("result"); var state=await Request("status",new { });if(!Current)return;
        // The pending body is cleared only after the new status is accepted. A result whose epoch
        // no longer matches is not shown.
        AcceptStatus(state);_pending.Clear(); if(result.GetProperty("epoch").GetString()!=_epoch){_status.Text="活动已清空，本次旧结果不再显示。";return;}
        ShowResult(result); await LoadRecordsAsync(false);
    });
    private static Task PlaySoundAsync(CancellationToken token)
    {
        // In quiet mode the task completes at once without loading the resource.
        if(AppSoundPolicy.Quiet)return Task.CompletedTask;
        var stream = typeof(LuckyDrawForm).Assembly.GetManifestResourceStream("RenlaBex.Assets.Sounds.lucky_draw_start.wav") ?? throw new IOException("无法准备抽奖音效，尚未提交。");
        var player = new System.Media.SoundPlayer(stream);
        // Loading on the calling thread makes a bad resource fail before the draw request is sent.
        // Both objects are disposed on that failure.
        try{player.Load();}catch{player.Dispose();stream.Dispose();throw;}
        // Cancellation or the Watch callback stops playback. The checks before and after PlaySync
        // make a cancelled playback throw when awaited.
        return Task.Run(() => { using(stream)using(player)using(AppSoundPolicy.Watch(player.Stop))using(token.Register(() => { try { player.Stop(); } catch { } }))
        { token.ThrowIfCancellationRequested(); if(!AppSoundPolicy.Quiet)player.PlaySync(); token.ThrowIfCancellationRequested(); } });
    }
    /// <summary>
    /// A win gives the prize and receipt text, and a loss gives the no-win text. A server message
    /// is added on a new line unless it is empty or equal to that text.
    /// </summary>
    internal static string Describe(JsonElement r){var text=r.GetProperty("won").GetBoolean()?"抽中了："+r.GetProperty("prizeName").GetString()+"。兑奖编号："+r.GetProperty("receipt").GetString():"本次未中奖。";var extra=r.TryGetProperty("message",out var m)?m.GetString()?.Trim() ?? "":"";return extra.Length==0||extra==text?text:text+"\n"+extra;}
    private void ShowResult(JsonElement result)
    {
        if(!Current || result.GetProperty("epoch").GetString()!=_epoch)return;_status.Text=Describe(result);
        // The captured epoch lets the dialog's callback report false once the epoch changes or the
        // form is no longer current.
        string epoch=_epoch;
        var dialog=new LuckyResultForm(result,()=>Current&&_epoch==epoch);
        try{ if(PresentResultForTest is null)dialog.ShowDialog(this);else PresentResultForTest(dialog); if(Current)_list.Focus(); }finally{dialog?.Dispose();}
    }
    private void Copy()
    {
        // Copies the row's copyText field, not its displayed text.
        if(_list.SelectedItem is not LuckyRow row){_status.Text="请先选择中奖记录。";return;}
        try{System.Windows.Forms.Clipboard.SetText(row.Data.GetProperty("copyText").GetString()!);BusinessNotice.Status(_status,"中奖信息已复制，可以发给客服。");}
        catch{BusinessNotice.Status(_status,"复制失败，请重试。");}
    }
    /// <summary>
    /// Escape always closes. Backspace closes only when MenuBackNavigation reports no editing
    /// focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    { if(keyData==System.Windows.Forms.Keys.Escape||(keyData==System.Windows.Forms.Keys.Back&&!MenuBackNavigation.HasEditingFocus(this))){Close();return true;} return base.ProcessCmdKey(ref msg,keyData); }
    private static void Add(Control c, TableLayoutPanel root)
    {
        c.Margin=new Padding(4,6,4,6);c.Anchor=AnchorStyles.Left|AnchorStyles.Right;
        // Tab order follows the order controls are added, which matches their layout rows.
        c.TabIndex=root.Controls.Count;
        root.Controls.Add(c);
    }
    /// <summary>
    /// The click handler awaits the action. DrawAsync, LoadAsync and the paging action guard
    /// themselves with Work, while copy and close do not.
    /// </summary>
    private static Button Add(TableLayoutPanel root, string label, Func<Task> action)
    {var button=new Button{Text=label,AccessibleName=label,AutoSize=true};MainPageStyle.Mark(button,MainPageStyle.Role.Action);Add(button,root);button.Click+=async (_,_)=>await action();return button;}
    /// <summary>
    /// The list shows each row through Describe.
    /// </summary>
    private sealed record LuckyRow(JsonElement Data) { public override string ToString()=>Describe(Data); }
}
