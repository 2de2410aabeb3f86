/*
 * Lists the account's playlists through the injected _request delegate. The user can open one,
 * create, rename, delete, share, reorder or import playlists, or add one song or a batch of songs
 * to the chosen playlist. Every server action goes through Run, which allows one action at a time
 * via _busy, disables the buttons and turns cancellations and exceptions into status text. Most
 * actions finish by calling LoadRows, which rebuilds the list while keeping the selection and
 * scroll position. Closing the form cancels _lifetime so pending requests stop. The caller reads
 * OpenedPlaylist and SelectedPlaylistId after the form closes.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;

namespace RenlaBex;

// 歌单练习安排入口：新建、重命名、删除和批量删除歌单，进入当前歌单播放；
// 传入站内歌曲时进入选择模式，直接把歌加入选中歌单。
sealed class PersonalPlaylistForm : ThemedForm
{
    /// <summary>
    /// Takes an HTTP-style verb ("GET" or "POST"), a playlist id (empty addresses the whole
    /// collection), an optional body object and a token, and returns the parsed JSON reply; every
    /// server call in the form goes through it.
    /// </summary>
    private readonly Func<string, string, object?, CancellationToken, Task<JsonElement>> _request;
    /// <summary>
    /// Checked before each action and again after each await; when it returns false, work stops, no
    /// messages are shown and the guard timer closes the form.
    /// </summary>
    private readonly Func<bool> _current;
    private readonly Action<Form> _theme;
    /// <summary>
    /// Set by LoadRows and Share; Run's finally consumes it once to move focus to the create button
    /// when the list came back empty.
    /// </summary>
    private bool _focusAfterLoad;
    private readonly MusicSong? _adding;
    private readonly IReadOnlyList<MusicSong>? _batchAdding;
    /// <summary>
    /// When empty, requests address the playlist collection and each row is a playlist.
    /// </summary>
    private readonly string _id;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, UseTabStops = false, AccessibleName = "个人歌单" };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Text = "正在读取个人歌单……" };
    private readonly Button _refresh = new() { Text = "刷新", AutoSize = true };
    private readonly Button _create = new() { Text = "新建", AutoSize = true };
    private readonly Button _import = new() { Text = "导入", AutoSize = true };
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Started in OnFormShown and created with 5000; each tick closes the form once _current
    /// returns false.
    /// </summary>
    private readonly System.Windows.Forms.Timer _guard = DesktopStateProbe.NewTimer(5000);
    /// <summary>
    /// True while Run executes an action; entry points check it, so a second action is dropped
    /// rather than queued, and the context menu refuses to open.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Revision from the last successful load, defaulting to 0; sent back with the reorder request.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Lets Dispose release the token source, timer and menu only once.
    /// </summary>
    private bool _resourcesDisposed;
    /// <summary>
    /// Set only when a playlist is opened in browse mode, immediately before Close.
    /// </summary>
    internal PersonalPlaylistContent? OpenedPlaylist { get; private set; }
    /// <summary>
    /// Follows the list selection; LoadRows falls back to it when no row is selected, so the
    /// initial value picks the row after the first load.
    /// </summary>
    internal string SelectedPlaylistId { get; private set; } = "";
    /// <summary>
    /// In adding mode a single left click adds, double click is ignored, and the context menu and
    /// Delete key do nothing.
    /// </summary>
    private bool IsAdding => _adding is not null || _batchAdding is not null;
    internal Func<string> SharerName { get; set; } = () => "好追用户";

    /// <summary>
    /// The window over the account's playlists: opening one (OpenedPlaylist), or adding one song
    /// or a batch of songs to the chosen playlist. selectedPlaylistId is the playlist selected
    /// when the list first loads.
    /// </summary>
    internal PersonalPlaylistForm(Func<string, string, object?, CancellationToken, Task<JsonElement>> request, Func<bool> current,
        Action<Form> theme, MusicSong? adding, string selectedPlaylistId, IReadOnlyList<MusicSong>? batchAdding)
    {
        _request = request;
        _current = current;
        _theme = theme;
        _adding = adding;
        _batchAdding = batchAdding;
        _id = "";
        SelectedPlaylistId = selectedPlaylistId ?? "";
        // A batch takes precedence over a single song when choosing the title.
        Text = batchAdding is not null ? "批量加入歌单" : adding is not null ? "加入歌单" : "我的歌单";
        Width = 560;
        Height = 480;
        StartPosition = FormStartPosition.CenterParent;
        var menu = new ContextMenuStrip();
        void Item(string text, EventHandler click) => menu.Items.Add(new ToolStripMenuItem(text, null, click));
        Item("打开", OnOpenClick);
        Item("重命名", OnRenameClick);
        Item("删除", OnDeleteClick);
        Item("批量操作", OnBatchClick);
        Item("分享", OnShareClick);
        Item("歌单自定义排序", OnReorderClick);
        menu.Opening += OnMenuOpening;
        _list.ContextMenuStrip = menu;
        _list.DoubleClick += OnListDoubleClick;
        _list.MouseClick += OnListMouseClick;
        _list.MouseDown += OnListMouseDown;
        // Two KeyDown handlers share the list: one reacts only to Enter and the other only to
        // Delete.
        _list.KeyDown += OnListEnterKey;
        _list.KeyDown += OnListDeleteKey;
        _list.SelectedIndexChanged += OnSelectedIndexChanged;
        _refresh.Click += OnRefreshClick;
        _create.Click += OnCreateClick;
        _import.Click += OnImportClick;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange([_refresh, _create, _import]);
        // The Fill list is added first so it takes the space left after the status label and
        // button bar dock to the bottom.
        Controls.Add(_list);
        Controls.Add(_status);
        Controls.Add(buttons);
        _guard.Tick += OnGuardTick;
        // Loading waits for Shown, so the window is visible before the first request and the guard
        // timer only runs while it is on screen.
        Shown += OnFormShown;
        FormClosed += OnFormClosed;
    }

    private async Task Run(Func<Task> action)
    {
        // A call made while busy, disposed or no longer current returns silently; the action is
        // not queued.
        if (_busy || IsDisposed || !_current()) return;
        _busy = true;
        _create.Enabled = _import.Enabled = _refresh.Enabled = false;
        _status.Text = "正在同步歌单……";
        try { await action(); }
        catch (OperationCanceledException)
        {
            // A cancellation caused by closing the form cancels _lifetime, so it stays silent; any
            // other cancellation is reported as a timeout.
            if (!IsDisposed && !Disposing && _current() && !_lifetime.IsCancellationRequested)
                BusinessNotice.Status(_status, "同步已取消或超时，请重试。");
        }
        catch (Exception ex) { if (!IsDisposed && _current()) BusinessNotice.Status(_status, "同步失败，请重试：" + ex.Message); }
        finally
        {
            _busy = false;
            if (!IsDisposed)
            {
                _create.Enabled = _import.Enabled = _list.Enabled = _refresh.Enabled = true;
                // Focus moves to the create button only when focus is inside an empty list, so an
                // empty account still has a usable control.
                if (_focusAfterLoad && _current())
                {
                    _focusAfterLoad = false;
                    if (_list.ContainsFocus && _list.Items.Count == 0)
                    {
                        ActiveControl = _create;
                        _create.Focus();
                    }
                }
            }
        }
    }

    private Task Reload() => Run(LoadRows);

    /// <summary>
    /// Id holds a playlist id, or a song key for song rows. ToString is what the ListBox shows and
    /// what the reorder page receives, e.g. a row named "晨练" with Count 12 shows "晨练，12首".
    /// </summary>
    private sealed record Row(string Id, string Name, int Count, MusicSong? Song = null, string Key = "")
    {
        public override string ToString() => Song is null ? $"{Name}，{Count}首" : MusicClient.MusicSongTitle(Song);
    }

    /// <summary>
    /// Not wrapped in Run itself; callers invoke it inside a Run action so _busy and error
    /// reporting cover the request.
    /// </summary>
    private async Task LoadRows()
    {
        var doc = await _request("GET", _id, null, _lifetime.Token);
        if (IsDisposed || !_current()) return;
        // A reply without "revision" leaves _revision at 0.
        _revision = doc.TryGetProperty("revision", out var revision) ? revision.GetInt64() : 0;
        // The row selected before the reload wins; otherwise the remembered SelectedPlaylistId is
        // used.
        var selected = _list.SelectedItem is Row current ? current.Id : SelectedPlaylistId;
        var rows = new List<Row>();
        if (_id.Length == 0)
        {
            foreach (var item in doc.GetProperty("playlists").EnumerateArray())
                rows.Add(new Row(item.GetProperty("id").GetString()!, item.GetProperty("name").GetString()!, item.GetProperty("count").GetInt32()));
            // Status text depends on whether the list is empty and on the mode, with the batch
            // size shown for batch adds.
            _status.Text = rows.Count == 0 ? "还没有歌单，请点击新建歌单。" :
                !IsAdding ? "选择歌单，按回车或双击查看歌曲。" :
                _batchAdding is not null ? $"已选择{_batchAdding.Count}首，选择目标歌单后按回车或点击即可加入；也可以新建歌单。" :
                "点击歌单即可添加这首歌，也可以新建歌单。";
        }
        else
        {
            var playlist = doc.GetProperty("playlist");
            Text = playlist.GetProperty("name").GetString()!;
            foreach (var item in playlist.GetProperty("songs").EnumerateArray())
            {
                var key = item.GetProperty("key").GetString()!;
                rows.Add(new Row(key, "", 0, PersonalPlaylists.ReadSong(item.GetProperty("song")), key));
            }
            _status.Text = rows.Count == 0 ? "歌单里还没有歌曲。" : $"共{rows.Count}首，按回车或双击播放。";
        }
        // The scroll position is captured before the rows are replaced so it can be restored.
        var top = _list.TopIndex;
        _list.BeginUpdate();
        try
        {
            DesktopListRefresh.UpdateRows(_list, [.. rows]);
            if (rows.Count > 0)
            {
                // FindIndex gives -1 when the previous id is gone, so Math.Max falls back to the
                // first row.
                _list.SelectedIndex = Math.Max(0, rows.FindIndex(row => row.Id == selected));
                // Clamping keeps the old scroll offset valid when rows were removed; a TopIndex of
                // 7 with only 3 rows becomes 2.
                _list.TopIndex = Math.Clamp(top, 0, rows.Count - 1);
            }
        }
        finally { _list.EndUpdate(); }
        _focusAfterLoad = true;
    }

    /// <summary>
    /// Acts on the selected row in one of three ways: batch add, single add, or open the playlist
    /// and close.
    /// </summary>
    private async Task ActivateSelection()
    {
        if (_busy || !_current() || _list.SelectedItem is not Row row) return;
        if (_batchAdding is not null)
            await Run(async () =>
            {
                // Adds one song to the chosen playlist and reports whether the server marked it as
                // newly added.
                async Task<bool> Add(MusicSong song, CancellationToken token)
                {
                    var result = await _request("POST", row.Id, new { action = "add", song = PersonalPlaylists.Song(song) }, token);
                    return result.GetProperty("added").GetBoolean();
                }
                // The progress callback writes "done/total" into the status; the text tells the
                // user that closing stops the remaining adds, and closing cancels _lifetime.
                var result = await PersonalPlaylistBatch.AddAsync(_batchAdding, Add, _current, _lifetime.Token,
                    (done, total) => { if (!IsDisposed) _status.Text = $"正在加入歌单：{done}/{total}，关闭可停止后续添加。"; });
                if (IsDisposed || !_current()) return;
                _status.Text = result.Summary;
                // 批量加入可能超过百条；失败清单可滚动复制，成功后给出可见终点而非只靠状态栏闪烁。
                using var summary = new CommandKeyForm { Text = "批量加入歌单结果", Width = 560, Height = 360, StartPosition = FormStartPosition.CenterParent };
                // The summary line comes first, followed by one failure entry per line, in a
                // scrollable read-only box.
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = result.Summary + "\r\n" + string.Join("\r\n", result.Failures), AccessibleName = "添加结果" };
                var done = new Button { Text = "返回", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.Cancel };
                summary.Controls.Add(text);
                summary.Controls.Add(done);
                summary.CancelButton = done;
                _theme(summary);
                // 此前置顶窗口弹出时会被 Windows 让出顶层位置，随后焦点落入被排除的状态文字控件；
                // 结果窗看似已关闭，实为模态仍挡住歌单窗口。显示后立即移到滚动清单。
                summary.Shown += (_, _) => text.Focus();
                // The dialog runs inside Run, so _busy stays true until the user dismisses the
                // results.
                summary.ShowDialog(this);
            });
        else if (_adding is not null)
            await Run(async () =>
            {
                // "added" is false when the song was already in the playlist, which selects the
                // second notice text.
                var result = await _request("POST", row.Id, new { action = "add", song = PersonalPlaylists.Song(_adding) }, _lifetime.Token);
                if (!IsDisposed && _current())
                {
                    // 加入完成后回到弹窗进入点；延后显示让模态退出完成，顶层提示仍能被看见，避免像卡在子窗口。
                    var added = result.GetProperty("added").GetBoolean() ? "已加入歌单" : "这首歌已在歌单中";
                    // Owner is captured before Close so the deferred notice can still reach it.
                    var owner = Owner;
                    Close();
                    if (owner is not null && !owner.IsDisposed && owner.IsHandleCreated)
                        owner.BeginInvoke(new Action(() =>
                        {
                            if (_current()) BusinessNotice.QuietStatus(owner, added);
                        }));
                }
            });
        else
            await Run(async () =>
            {
                // Opening reloads the playlist from the server instead of using the row, so the
                // song list and revision are current.
                var playlistId = _id.Length == 0 ? row.Id : _id;
                var result = await _request("GET", playlistId, null, _lifetime.Token);
                if (IsDisposed || !_current()) return;
                var playlist = result.GetProperty("playlist");
                var songs = new List<MusicSong>();
                var keys = new List<string>();
                foreach (var item in playlist.GetProperty("songs").EnumerateArray())
                {
                    songs.Add(PersonalPlaylists.ReadSong(item.GetProperty("song")));
                    keys.Add(item.GetProperty("key").GetString()!);
                }
                // 音乐窗口的播放历史和整页状态属于歌单，必须先置位再关闭选择器。
                OpenedPlaylist = new(playlistId, playlist.GetProperty("name").GetString()!,
                    songs, keys, result.TryGetProperty("revision", out var revision) ? revision.GetInt64() : 0);
                Close();
            });
    }

    /// <summary>
    /// The name dialog is shown before Run, so _busy is not held while typing; _current is checked
    /// again after it closes.
    /// </summary>
    private async Task Create()
    {
        if (_busy || !_current()) return;
        using var form = new CommandKeyForm { Text = "新建歌单", Width = 440, Height = 200, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var label = new Label { Text = "歌单名称", Left = 16, Top = 16, AutoSize = true };
        var name = new TextBox { Left = 16, Top = 43, Width = 385, AccessibleName = "歌单名称", MaxLength = 80 };
        var ok = new Button { Text = "创建", Left = 218, Top = 92, Width = 85, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Left = 316, Top = 92, Width = 85, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange([label, name, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        _theme(form);
        if (form.ShowDialog(this) != DialogResult.OK || !_current()) return;
        var value = name.Text.Trim();
        // A blank or whitespace-only name never reaches the server.
        if (value.Length == 0) { _status.Text = "请输入歌单名称。"; return; }
        await Run(async () =>
        {
            // The client creates the new playlist's id as a 32-digit hex GUID (format "N") and
            // posts it to the collection path.
            await _request("POST", "", new { id = Guid.NewGuid().ToString("N"), name = value }, _lifetime.Token);
            await LoadRows();
        });
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or the form is busy or no longer current;
    /// otherwise it returns the trimmed text, which may be empty.
    /// </summary>
    private string? Prompt(string title, string label, string initial = "", int maxLength = 80, bool multiline = false)
    {
        if (_busy || !_current()) return null;
        // The multiline variant is taller and moves the buttons down to make room for the
        // 125-pixel text box.
        using var form = new CommandKeyForm { Text = title, Width = 490, Height = multiline ? 295 : 205, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var text = new TextBox { Left = 16, Top = 44, Width = 440, Text = initial, AccessibleName = label, MaxLength = maxLength, Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
        if (multiline) text.Height = 125;
        var ok = new Button { Text = "确定", Left = 265, Top = multiline ? 190 : 100, Width = 90, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Left = 366, Top = multiline ? 190 : 100, Width = 90, DialogResult = DialogResult.Cancel };
        form.Controls.AddRange([new Label { Text = label, Left = 16, Top = 16, AutoSize = true }, text, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        _theme(form);
        return form.ShowDialog(this) == DialogResult.OK && _current() ? text.Text.Trim() : null;
    }

    private async Task Rename(Row row)
    {
        // The current name is prefilled; null means cancelled, while an empty string gets a prompt
        // to enter a name.
        var value = Prompt("重命名歌单", "歌单名称", row.Name);
        if (value is null) return;
        if (value.Length == 0) { _status.Text = "请输入歌单名称。"; return; }
        await Run(async () =>
        {
            await _request("POST", row.Id, new { action = "rename", name = value }, _lifetime.Token);
            await LoadRows();
        });
    }

    private async Task Delete(Row[] rows)
    {
        if (_busy || !_current() || rows.Length == 0) return;
        // The confirmation lists every name to be deleted and states that downloaded music files
        // are not removed.
        if (ThemedMessageBox.Show(this, $"确定删除{rows.Length}个歌单及其中的歌曲列表吗？\n{string.Join("\n", rows.Select(row => row.Name))}\n不会删除已下载的音乐文件。",
            "删除歌单", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes) return;
        await Run(async () =>
        {
            // One "deleteMany" request covers both single and batch deletion.
            await _request("POST", "", new { action = "deleteMany", ids = rows.Select(row => row.Id).ToArray() }, _lifetime.Token);
            await LoadRows();
        });
    }

    /// <summary>
    /// Lets the user check rows in a copy of the list, then passes the checked rows to Delete,
    /// which asks for confirmation again.
    /// </summary>
    private async Task Batch()
    {
        if (_busy || !_current()) return;
        using var form = new CommandKeyForm { Text = "批量操作，选择歌单", Width = 560, Height = 440, StartPosition = FormStartPosition.CenterParent };
        var items = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, AccessibleName = "选择要删除的歌单" };
        Row[] selected = [];
        // The checklist holds the same Row objects as the main list, so checked items cast
        // straight back to Row.
        items.Items.AddRange([.. _list.Items.Cast<object>()]);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        var all = new Button { Text = "全选", AutoSize = true };
        var remove = new Button { Text = "删除选中", AutoSize = true };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Checks every item unless all are already checked, in which case it clears them; with 3
        // of 5 checked, all five become checked and the label flips.
        all.Click += (_, _) => { var value = items.CheckedItems.Count != items.Items.Count; for (var i = 0; i < items.Items.Count; i++) items.SetItemChecked(i, value); all.Text = value ? "取消全选" : "全选"; };
        remove.Click += (_, _) =>
        {
            // Captured before the dialog closes, because the checklist is disposed with the form.
            selected = [.. items.CheckedItems.Cast<Row>()];
            if (selected.Length == 0) { ThemedMessageBox.Show(form, "请先选择歌单。", "批量操作"); return; }
            form.DialogResult = DialogResult.OK;
            form.Close();
        };
        // 批量选择器同样支持 Delete 键删除。
        items.KeyDown += (_, e) => { if (e.KeyData == Keys.Delete) { e.Handled = true; e.SuppressKeyPress = true; if (_current()) remove.PerformClick(); } };
        bar.Controls.AddRange([all, remove, cancel]);
        form.Controls.Add(items);
        form.Controls.Add(bar);
        form.CancelButton = cancel;
        _theme(form);
        // Delete runs only after the picker has closed, so its own confirmation and Run do not
        // overlap the picker.
        if (form.ShowDialog(this) == DialogResult.OK && _current()) await Delete(selected);
    }

    private async Task Share(Row row)
    {
        await Run(async () =>
        {
            var result = await _request("POST", row.Id, new { action = "share" }, _lifetime.Token);
            if (IsDisposed || !_current()) return;
            // The server's share code is passed through ShareCode; an empty result throws, and Run
            // shows it as a sync failure.
            var code = PersonalPlaylists.ShareCode(result.GetProperty("shareCode").GetString() ?? "");
            if (code.Length == 0) throw new InvalidDataException("分享码无效。");
            var details = result.GetProperty("playlist");
            var name = details.GetProperty("name").GetString() ?? "";
            // The song count is taken from the length of the returned "songs" array.
            var message = PersonalPlaylists.ShareMessage(SharerName(), name, details.GetProperty("songs").GetArrayLength(), code);
            using var form = new CommandKeyForm { Text = "分享歌单：" + name, Width = 610, Height = 320, StartPosition = FormStartPosition.CenterParent };
            // Line breaks are converted to \r\n for display in the TextBox; the copy action
            // converts them the same way.
            var preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = message.Replace("\n", "\r\n"), AccessibleName = "歌单分享文案" };
            var copy = new Button { Text = "复制分享文案，粘贴到微信或QQ发送", Dock = DockStyle.Bottom, Height = 36 };
            copy.Click += (_, _) => PersonalPlaylists.CopyShare(form, _current,
                () => Clipboard.SetText(message.Replace("\n", "\r\n")),
                (text, caption) => ThemedMessageBox.Show(form, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information));
            form.Controls.Add(preview);
            form.Controls.Add(copy);
            _theme(form);
            form.ShowDialog(this);
            if (!IsDisposed && _current())
            {
                _status.Text = "分享文案已生成。";
                // Setting the flag lets Run's finally move focus if the list is empty.
                _focusAfterLoad = true;
            }
        });
    }

    private async Task Import()
    {
        var raw = Prompt("导入歌单", "粘贴歌单分享码或整段分享文案", multiline: true, maxLength: 4096);
        if (raw is null) return;
        // ShareCode is applied to the whole pasted text, which may be a bare code or a full share
        // message; an empty result stops before any request.
        var code = PersonalPlaylists.ShareCode(raw);
        if (code.Length == 0) { _status.Text = "请粘贴有效的歌单分享码。"; return; }
        await Run(async () =>
        {
            // The imported playlist receives a new client-generated id, just like Create.
            await _request("POST", "", new { action = "import", id = Guid.NewGuid().ToString("N"), code }, _lifetime.Token);
            await LoadRows();
        });
    }

    private async void OnRefreshClick(object? sender, EventArgs e) => await Reload();

    private async void OnCreateClick(object? sender, EventArgs e) => await Create();

    private async void OnImportClick(object? sender, EventArgs e) => await Import();

    private async void OnListDoubleClick(object? sender, EventArgs e)
    {
        // In adding mode a single click already acts, so double click is ignored.
        if (!IsAdding) await ActivateSelection();
    }

    private async void OnListMouseClick(object? sender, MouseEventArgs e)
    {
        // IndexFromPoint returns -1 for blank space below the items, so only a click on a row
        // adds.
        if (IsAdding && e.Button == MouseButtons.Left && _list.IndexFromPoint(e.Location) >= 0) await ActivateSelection();
    }

    private async void OnListEnterKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            await ActivateSelection();
        }
    }

    private void OnListMouseDown(object? sender, MouseEventArgs e)
    {
        // A right click selects the row under the pointer first, so context menu commands act on
        // that row.
        if (e.Button == MouseButtons.Right)
        {
            var index = _list.IndexFromPoint(e.Location);
            if (index >= 0) _list.SelectedIndex = index;
        }
    }

    private async void OnReorderClick(object? sender, EventArgs e)
    {
        if (_busy || !_current()) return;
        // The order page receives each row's id and display text; page.Order is sent with the last
        // loaded revision.
        using var page = new PlaylistOrderForm("歌单自定义排序", _list.Items.Cast<Row>().Select(r => new PlaylistOrderForm.Item(r.Id, r.ToString())), _current);
        _theme(page);
        if (page.ShowDialog(this) != DialogResult.OK || !_current()) return;
        await Run(async () =>
        {
            await _request("POST", "", new { action = "reorder", ids = page.Order, revision = _revision }, _lifetime.Token);
            await LoadRows();
            // The confirmation is shown only after the list has reloaded in the new order.
            if (!IsDisposed && _current()) BusinessNotice.QuietStatus(this, "歌单排序已保存。");
        });
    }

    private void OnMenuOpening(object? sender, CancelEventArgs e) =>
        e.Cancel = _busy || !_current() || IsAdding || _list.SelectedItem is not Row;

    private async void OnOpenClick(object? sender, EventArgs e) => await ActivateSelection();

    private async void OnRenameClick(object? sender, EventArgs e)
    {
        if (_list.SelectedItem is Row row) await Rename(row);
    }

    private async void OnDeleteClick(object? sender, EventArgs e)
    {
        if (_list.SelectedItem is Row row) await Delete([row]);
    }

    private async void OnListDeleteKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyData == Keys.Delete)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            // Delete here repeats the checks the context menu applies, because key events bypass
            // OnMenuOpening.
            if (!_busy && _current() && !IsAdding && _list.SelectedItem is Row row) await Delete([row]);
        }
    }

    private async void OnBatchClick(object? sender, EventArgs e) => await Batch();

    private async void OnShareClick(object? sender, EventArgs e)
    {
        if (_list.SelectedItem is Row row) await Share(row);
    }

    private void OnSelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_list.SelectedItem is Row row) SelectedPlaylistId = row.Id;
    }

    private void OnGuardTick(object? sender, EventArgs e)
    {
        if (!_current()) Close();
    }

    private async void OnFormShown(object? sender, EventArgs e)
    {
        _guard.Start();
        await Reload();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // Cancelling here stops pending requests and keeps Run's cancellation branch silent.
        _lifetime.Cancel();
        _guard.Stop();
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Backspace 只作为窗口返回命令；输入框、组合下拉或菜单中编辑文本时保留控件自己的删除语义。
        if (keyData == Keys.Back && !MenuBackNavigation.HasOpenMenu && !MenuBackNavigation.HasEditingFocus(this))
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        // _lifetime is cancelled before it is disposed so awaited requests end first. The context
        // menu is not in Controls, so it is disposed here.
        if (disposing && !_resourcesDisposed)
        {
            _resourcesDisposed = true;
            _lifetime.Cancel();
            _guard.Dispose();
            _lifetime.Dispose();
            _list.ContextMenuStrip?.Dispose();
        }
        base.Dispose(disposing);
    }
}
