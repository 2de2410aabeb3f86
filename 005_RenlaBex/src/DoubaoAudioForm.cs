/*
 * Builds a single-column scrolling form for writing a prompt, setting speech parameters, attaching
 * up to three reference files and managing the record list, and wires its buttons, keys and
 * context menu to the partial methods that call the audio API. Work serializes these actions: it
 * refuses to start while another runs or the form is not Current, disables the registered
 * controls, turns any exception into status text, and restores the buttons afterwards. A timer
 * refreshes every four seconds while a pending request exists. Closing the form cancels the
 * lifetime token shared by requests.
 */
namespace RenlaBex;

internal sealed partial class DoubaoAudioForm : ThemedForm
{
    private readonly AiConversationAccount _account;
    private readonly AudioPending _pending;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly TextBox _prompt, _speaker, _speed, _volume, _pitch;
    private readonly CheckBox _watermark = new() { Text = "添加音频生成标识", AutoSize = true };
    /// <summary>
    /// Started after the first refresh; a tick refreshes only while a pending id exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 4000 };
    private readonly Button _generate, _more;
    /// <summary>
    /// These controls are disabled while Work runs; the list is not among them, and its menu is
    /// blocked through _busy instead.
    /// </summary>
    private readonly List<Control> _controls = [];
    /// <summary>
    /// Paging cursor from the last list response; at 0 the older-records button is disabled.
    /// </summary>
    private long _before;
    private bool _busy;
    /// <summary>
    /// Reference files held as base64 strings, sent in order with each submission.
    /// </summary>
    private readonly List<string> _references = [];
    private readonly Label _refs = new() { AutoSize = true };
    private readonly ListBox _list = new PresentationListBox { Height = 190, AccessibleName = "音频生成记录", IntegralHeight = false };
    private readonly Label _status = new() { AutoSize = true, Dock = DockStyle.Bottom, Text = "正在读取生成记录。", AccessibleName = "音频生成状态" };
    private System.Media.SoundPlayer? _player;
    private string _playingId = "";
    private CancellationTokenSource? _previewCancellation;
    /// <summary>
    /// Incremented by StopPlayer; a preview download compares it with its captured ticket to know
    /// whether it is still wanted.
    /// </summary>
    private long _playbackGeneration;
    private ToolStripMenuItem? downloadMenu, deleteMenu, regenerateMenu;
    private readonly DialogContextMenu _audioMenu = new() { AccessibleName = "音频操作" };
    /// <summary>
    /// Supplies the export root folder; when it is null, exporting ends without doing anything.
    /// </summary>
    private readonly Func<Task<string>>? _downloadRoot;

    internal DoubaoAudioForm(AiConversationAccount account, string username, Func<Task<string>>? downloadRoot = null)
    {
        _account = account; _pending = new AudioPending(username); _downloadRoot = downloadRoot;
        Text = "好追 — 豆包音频生成"; Size = new Size(820, 790); MinimumSize = new Size(560, 470);
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        MainPageStyle.Mark(this, MainPageStyle.Role.Page);
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, TabStop = false };
        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(14), TabStop = false };
        form.ColumnStyles.Add(new(SizeType.Percent, 100)); scroll.Controls.Add(form);
        // TabIndex comes from the control's position, so tab order follows the order controls are
        // added.
        void Add(Control c) { c.Margin = new(4, 5, 4, 5); c.Anchor = AnchorStyles.Left | AnchorStyles.Right; c.TabIndex = form.Controls.Count; form.Controls.Add(c); }
        TextBox Input(string label, string value, bool multiline = false)
        {
            Add(new Label { Text = label, AutoSize = true });
            TextBox box = new() { Text = value, AccessibleName = label, Multiline = multiline, Height = multiline ? 92 : 28 };
            Add(box); _controls.Add(box); return box;
        }
        Button AddButton(string title, Func<Task> work)
        { Button b = new() { Text = title, AccessibleName = title, AutoSize = true }; Add(b); _controls.Add(b); MainPageStyle.Mark(b, MainPageStyle.Role.Action); b.Click += async (_, _) => await work(); return b; }
        Add(new Label { Text = "豆包音频生成", Font = new Font(Font.FontFamily, 20), AutoSize = true });
        Add(new Label { Text = "每秒2积分，不足1秒按1秒；提交冻结240积分。需要有效VIP。\n成功退余或补扣，失败全退；补扣不足时充值后领取。输出WAV 48kHz。", AutoSize = true });
        // MaxLength counts UTF-16 units, so 6000 lets a 3000-character prompt of surrogate pairs
        // fit; SubmitAsync enforces the real limit.
        _prompt = Input("提示词或待生成内容（最多3000字）", "", true); _prompt.MaxLength = 6_000;
        _speaker = Input("音色ID（可选）", ""); _speed = Input("语速：-50到100，0正常，负数减慢", "0");
        _volume = Input("音量：-50到100，0正常", "0"); _pitch = Input("音调：-12到12，0正常", "0");
        Add(_watermark); _controls.Add(_watermark);
        Add(_refs); UpdateReferences();
        AddButton("添加参考音频", ChooseReferenceAsync);
        AddButton("移除最后一条参考音频", () => { if (_references.Count > 0) _references.RemoveAt(_references.Count - 1); UpdateReferences(); return Task.CompletedTask; });
        _generate = AddButton("生成音频", SubmitAsync); MainPageStyle.Mark(_generate, MainPageStyle.Role.Primary);
        AddButton("查询原任务与刷新记录", () => RefreshAsync(false));
        Add(new Label { Text = "选中音频后按回车或双击播放，空格停止播放。", AutoSize = true });
        Add(_list);
        _list.AccessibleDescription = "回车或双击播放选中音频，空格停止播放。";
        // Enter and Space are marked as input keys so the KeyDown handler below receives them.
        _list.PreviewKeyDown += (_, e) => { if (e.KeyData is Keys.Enter or Keys.Space) e.IsInputKey = true; };
        _list.SelectedIndexChanged += (_, _) => { if (_list.SelectedItem is AudioRow row) _status.Text = Describe(row.Data); };
        // Suppressing the key press stops the list from also acting on it; Enter starts a preview
        // and Space stops playback.
        _list.KeyDown += async (_, e) => { if (e.KeyData == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; await DownloadAsync(false); } else if (e.KeyData == Keys.Space) { e.Handled = e.SuppressKeyPress = true; StopPlaybackByUser(); } };
        // The rectangle check confirms the pointer is on a row rather than blank space below the
        // items.
        _list.MouseDoubleClick += async (_, e) => { if (e.Button != MouseButtons.Left) return; int i = _list.IndexFromPoint(e.Location); if (i < 0 || i >= _list.Items.Count || !_list.GetItemRectangle(i).Contains(e.Location)) return; _list.SelectedIndex = i; await DownloadAsync(false); };
        downloadMenu = new("下载音频"); downloadMenu.Click += async (_, _) => await DownloadAsync(true);
        deleteMenu = new("删除音频"); deleteMenu.Click += async (_, _) => await DeleteAudioAsync();
        regenerateMenu = new("重新生成"); regenerateMenu.Click += async (_, _) => await RegenerateAsync();
        _audioMenu.Items.AddRange([downloadMenu, deleteMenu, regenerateMenu]); _audioMenu.DialogOwner = this; _list.ContextMenuStrip = _audioMenu;
        // The menu is cancelled while busy, when not Current, or with no selection; download needs
        // completed, while delete and regenerate also accept failed.
        _audioMenu.Opening += (_, e) => { var row = _list.SelectedItem as AudioRow; e.Cancel = _busy || !Current || row is null; string? state = row?.Data.GetProperty("state").GetString(); downloadMenu.Enabled = !e.Cancel && state == "completed"; deleteMenu.Enabled = regenerateMenu.Enabled = !e.Cancel && state is "completed" or "failed"; };
        // Right-clicking selects the row under the pointer, or clears the selection on blank
        // space, so the menu acts on the clicked row.
        _list.MouseDown += (_, e) => { if (e.Button != MouseButtons.Right) return; int i = _list.IndexFromPoint(e.Location); _list.SelectedIndex = i >= 0 && i < _list.Items.Count && _list.GetItemRectangle(i).Contains(e.Location) ? i : -1; };
        AddButton("补款领取选中音频", PayAsync);
        _more = AddButton("更早生成记录", () => RefreshAsync(true));
        var back = new Button { Text = "返回工具", AccessibleName = "返回工具", AutoSize = true, Dock = DockStyle.Bottom }; MainPageStyle.Mark(back, MainPageStyle.Role.Action); back.Click += (_, _) => Close();
        Controls.Add(scroll); Controls.Add(_status); Controls.Add(back);
        // Status text wraps inside the window, at a width of at least 300 pixels.
        Resize += (_, _) => _status.MaximumSize = new(Math.Max(300, ClientSize.Width - 30), 0);
        // The first refresh loads records and recovers any pending id before polling starts.
        Shown += async (_, _) => { _prompt.Focus(); await RefreshAsync(false); _poll.Start(); };
        // If the account is no longer current, the form stops playback and closes itself;
        // otherwise it refreshes only when idle, focused and a pending id exists, and shows any
        // error from reading it.
        _poll.Tick += async (_, _) => { if (!Current) { StopPlayer(); _poll.Stop(); Close(); return; } if (!_busy && ContainsFocus) try { if (_pending.Read() != "") await RefreshAsync(false); } catch (Exception e) { _status.Text = e.Message; } };
        // The lifetime token is cancelled before StopPlayer so in-flight requests end, and it is
        // disposed last.
        FormClosed += (_, _) => { _poll.Stop(); _poll.Dispose(); _audioMenu.Dispose(); _lifetime.Cancel(); StopPlayer(); _lifetime.Dispose(); };
    }
    /// <summary>
    /// Checked after each await: it is false once the form is disposing or disposed, the lifetime
    /// is cancelled, or the account is no longer current.
    /// </summary>
    private bool Current => !IsDisposed && !Disposing && !_lifetime.IsCancellationRequested && _account.IsCurrent;
    /// <summary>
    /// Without an explicit token, requests use the form's lifetime token, so closing the form
    /// cancels them.
    /// </summary>
    private Task<System.Text.Json.JsonElement> Request(string action, object body, CancellationToken? cancellation = null)
        => _account.RequestAsync((s, ct) => _account.Api.AudioRequestAsync(s, action, body, ct), cancellation ?? _lifetime.Token);
    private async Task Work(Func<Task> action)
    {
        // A second action started while one is running returns at once.
        if (_busy || !Current) return; _busy = true;
        foreach (var c in _controls) c.Enabled = false;
        try { await action(); }
        catch (Exception exception) { if (Current) _status.Text = exception.Message; }
        finally
        {
            _busy = false;
            if (Current)
            {
                foreach (var c in _controls) c.Enabled = true;
                // Generate stays disabled while a pending id exists, and also if reading it
                // throws.
                try { _generate.Enabled = _pending.Read() == ""; }
                catch { _generate.Enabled = false; }
                _more.Enabled = _before > 0;
            }
        }
    }

    private void UpdateReferences() => _refs.Text = "参考音频：" + _references.Count + "条；按顺序使用@音频1、@音频2、@音频3。\n每条最多30秒、10MB。音色ID也占一条名额。";

    private Task ChooseReferenceAsync() => Work(async () =>
    {
        if (_references.Count >= 3) throw new InvalidOperationException("最多3条参考音频。");
        using var choose = new OpenFileDialog { Title = "选择参考音频", Filter = "参考音频|*.wav;*.mp3;*.opus;*.ogg", Multiselect = false };
        if (choose.ShowDialog(this) != DialogResult.OK) return;
        var info = new FileInfo(choose.FileName);
        // The size is checked before reading to avoid loading oversized files, and again
        // afterwards because the file can change in between; the account is rechecked too.
        if (info.Length is <= 0 or > 10L * 1024 * 1024) throw new IOException("参考音频必须在10MB以内。");
        byte[] bytes = await File.ReadAllBytesAsync(choose.FileName, _lifetime.Token);
        if (bytes.Length > 10 * 1024 * 1024 || !Current) throw new IOException("文件或账号已变化。");
        _references.Add(Convert.ToBase64String(bytes));
        UpdateReferences();
        _status.Text = "已添加参考音频，提交前服务器将检查格式和实际时长。";
    });
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Space stops playback unless an editor, spinner, combo box or check box has focus.
        if (keyData == Keys.Space && !MenuBackNavigation.HasEditingFocus(this) && ActiveControl is not (TextBoxBase or UpDownBase or ComboBox or CheckBox))
        {
            StopPlaybackByUser();
            return true;
        }
        // Escape always closes the form; Backspace closes it unless a text box is active.
        if (keyData == Keys.Escape || (keyData == Keys.Back && ActiveControl is not TextBoxBase))
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
