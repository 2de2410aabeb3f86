/*
 * Shows a dialog listing the user's favorites in one of three categories and lets the user open,
 * remove or, when constructed with a song or video, add an entry. All data comes through an
 * injected request delegate. The constructor builds the layout and wires events. Shown starts a
 * once-a-second guard that closes the form when the current predicate turns false, then runs the
 * first synchronization carrying any pending add. SynchronizeAsync is the single path to the
 * server: GET for reads, POST for add and remove, with a generation counter that discards stale
 * replies. The selected key and scroll position for each category persist in the
 * FavoritesViewState.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class MusicFavoritesForm : ThemedForm
{
    internal static readonly string[] Categories = ["视频", "歌曲", "有声"];
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Injected transport taking method, path, body and token; its JSON reply must carry a
    /// favorites array and may carry an added flag.
    /// </summary>
    private readonly Func<string, string, object?, CancellationToken, Task<JsonElement>> _request;
    /// <summary>
    /// Checked before user actions and after the request returns; when it returns false, input is
    /// ignored and the guard timer closes the form.
    /// </summary>
    private readonly Func<bool> _current;
    /// <summary>
    /// Selected key and top index, indexed by category; it may be passed in by the caller, so
    /// positions can outlive this form.
    /// </summary>
    private readonly FavoritesViewState _state;
    private readonly System.Windows.Forms.Timer _guard = new() { Interval = 1000 };
    private readonly PresentationComboBox _category = new()
    {
        Dock = DockStyle.Top,
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "收藏类型",
        TabIndex = 0,
    };
    private readonly ListBox _list = new PresentationListBox
    {
        Dock = DockStyle.Fill,
        AccessibleName = "收藏列表",
        TabIndex = 0,
    };
    private readonly Label _status = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Padding = new Padding(8),
    };
    private readonly ContextMenuStrip _menu = new DialogContextMenu();
    private readonly Button _refresh = new() { Text = "刷新", AutoSize = true };
    /// <summary>
    /// _busy blocks open, remove and the context menu during any request; _mutating marks a POST in
    /// flight, which makes further synchronizations return early and category changes be ignored.
    /// </summary>
    private bool _busy, _mutating, _disposed, _restoreListFocus;
    /// <summary>
    /// Incremented by every synchronization and on close; a reply whose captured value no longer
    /// matches is dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Category the pending add belongs to; Refresh resends the add only while that category is
    /// still shown.
    /// </summary>
    private int _pendingCategory;
    /// <summary>
    /// Add request body, kept until a synchronization that sent it succeeds, so Refresh can retry
    /// it after a failure.
    /// </summary>
    private object? _pendingAdd;

    internal MusicSong? SelectedAlbum { get; private set; }

    internal VideoFavorite? SelectedVideo { get; private set; }

    internal string SelectedKey { get; private set; } = "";

    internal Action<int>? CategoryChanged { get; set; }

    internal MusicFavoritesForm(
        Func<string, string, object?, CancellationToken, Task<JsonElement>> request,
        Func<bool> current,
        MusicSong? adding,
        string selectedKey = "",
        VideoFavorite? video = null,
        FavoritesViewState? state = null)
    {
        _request = request;
        _current = current;
        _state = state ?? new FavoritesViewState();
        SelectedKey = selectedKey;
        // A video forces category 0, which the sync code maps to the video endpoint; otherwise a
        // song's source picks its category.
        if (video is not null)
        {
            _state.Category = 0;
            _pendingAdd = new { action = "add", video };
        }
        else if (adding is not null)
        {
            _state.Category = MusicFavorites.Category(adding.Source);
            _pendingAdd = new { action = "add", body = MusicFavorites.Payload(adding) };
        }
        _pendingCategory = _state.Category;
        // After the first load, focus moves into the list only when nothing is being added and
        // this category has a remembered key.
        _restoreListFocus = _pendingAdd is null && _state.Keys[_state.Category].Length > 0;
        Text = "我的收藏";
        AccessibleName = Text;
        Width = 720;
        Height = 500;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        Panel content = new() { Dock = DockStyle.Left, Width = 140, Padding = new Padding(8), TabIndex = 0 };
        Label labelCategory = new() { Text = "收藏类型", Dock = DockStyle.Top, AutoSize = true };
        _category.Items.AddRange([.. Categories]);
        _category.SelectedIndex = _state.Category;
        content.Controls.Add(_category);
        content.Controls.Add(labelCategory);
        Panel fill = new() { Dock = DockStyle.Fill, TabIndex = 1 };
        FlowLayoutPanel commands = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            TabIndex = 1,
        };
        Button open = new() { Text = "打开收藏", AutoSize = true };
        Button close = new() { Text = "返回", AutoSize = true, DialogResult = DialogResult.Cancel };
        commands.Controls.AddRange([open, _refresh, close]);
        CancelButton = close;
        fill.Controls.Add(_list);
        fill.Controls.Add(_status);
        fill.Controls.Add(commands);
        Controls.Add(fill);
        Controls.Add(content);
        ActiveControl = _category;
        open.Click += (_, _) => OpenSelection();
        _list.DoubleClick += (_, _) => OpenSelection();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenSelection(); } };
        _list.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) { int index = _list.IndexFromPoint(e.Location); if (index >= 0) _list.SelectedIndex = index; } };
        ToolStripMenuItem remove = new("删除收藏");
        _menu.Items.Add(remove);
        _list.ContextMenuStrip = _menu;
        // Suppresses the menu while busy, while inactive, or when no row is selected; the
        // MouseDown handler above first selects the row under a right-click.
        _menu.Opening += (_, e) => e.Cancel = _busy || !_current() || _list.SelectedItem is not Row;
        remove.Click += async (_, _) => await RemoveAsync();
        _list.KeyDown += async (_, e) => { if (e.KeyData == Keys.Delete) { e.Handled = e.SuppressKeyPress = true; await RemoveAsync(); } };
        // Refresh replays the unfinished add only while its category is shown; on any other
        // category it just reloads.
        _refresh.Click += async (_, _) => await SynchronizeAsync(_state.Category == _pendingCategory ? _pendingAdd : null);
        _category.SelectedIndexChanged += async (_, _) =>
        {
            // Ignores changes during a POST, after disposal, while inactive, or when the current
            // category is picked again.
            if (_mutating || _disposed || IsDisposed || !_current() || _category.SelectedIndex < 0 || _category.SelectedIndex == _state.Category) return;
            // Saves the old category's selection and scroll before _state.Category moves on.
            Remember();
            _restoreListFocus = false;
            _state.Category = _category.SelectedIndex;
            CategoryChanged?.Invoke(_state.Category);
            _list.Items.Clear();
            await SynchronizeAsync();
        };
        _guard.Tick += (_, _) => { if (!_current()) Close(); };
        Shown += async (_, _) =>
        {
            _guard.Start();
            _category.Focus();
            await SynchronizeAsync(_pendingAdd);
        };
        FormClosed += (_, _) =>
        {
            Remember();
            // Invalidates any request still in flight, so its reply and finally block leave the
            // closed form alone.
            _generation++;
            _lifetime.Cancel();
            _guard.Stop();
        };
    }

    private sealed record Row(string Key, MusicSong? Album, VideoFavorite? Video)
    {
        /// <summary>
        /// The list box displays this text for each row.
        /// </summary>
        public override string ToString() => Video is null
            ? $"{Album!.Name}，{Album.Singer}，{MusicClient.MusicSourceLabel(Album.Source)}"
            : $"{Video.Title}，{Video.SourceLabel}";
    }

    private void Remember()
    {
        // The key is stored only when a row is selected; the top index is always stored.
        if (_list.SelectedItem is Row row) _state.Keys[_state.Category] = row.Key;
        _state.Tops[_state.Category] = _list.TopIndex;
    }

    private void OpenSelection()
    {
        if (_busy || !_current() || _list.SelectedItem is not Row row) return;
        Remember();
        SelectedKey = row.Key;
        SelectedAlbum = row.Album;
        SelectedVideo = row.Video;
        Close();
    }

    private async Task RemoveAsync()
    {
        // Conditions are checked again after the modal prompt, since they can change while it is
        // open.
        if (_busy || !_current() || _list.SelectedItem is not Row row
            || MessageBox.Show(this, "确定删除这条收藏吗？", "删除收藏",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
            || !_current() || IsDisposed) return;
        await SynchronizeAsync(new { action = "remove", key = row.Key });
    }

    private async Task SynchronizeAsync(object? body = null)
    {
        // A POST in flight blocks every sync, including plain reloads, so two mutations never
        // overlap.
        if (_mutating || !_current() || IsDisposed) return;
        int generation = ++_generation;
        int category = _state.Category;
        _busy = true;
        _mutating = body is not null;
        _category.Enabled = !_mutating;
        _refresh.Enabled = false;
        _list.AccessibleName = $"{Categories[category]}收藏列表";
        _status.Text = $"正在同步{Categories[category]}收藏……";
        // The row to reselect is the live selection if any, otherwise the remembered key for this
        // category.
        string selected = (_list.SelectedItem as Row)?.Key ?? _state.Keys[category];
        int index = _list.SelectedIndex;
        // An empty list, as after a category switch, restores the remembered scroll position
        // instead of its own.
        int top = _list.Items.Count > 0 ? _list.TopIndex : _state.Tops[category];
        try
        {
            JsonElement result = await _request(body is null ? "GET" : "POST",
                category == 0 ? "/api/my-video-favorites" : "/api/my-favorites", body, _lifetime.Token);
            // Drops the reply if the form closed, became inactive, a newer sync started, or the
            // category changed meanwhile.
            if (IsDisposed || !_current() || generation != _generation || category != _state.Category) return;
            // The non-video categories share one endpoint, so rows are kept only when their album
            // source maps to the category being viewed.
            Row[] rows = [.. result.GetProperty("favorites").EnumerateArray()
                .Select(row => category == 0
                    ? new Row(row.GetProperty("key").GetString()!, null, VideoFavorite.Read(row.GetProperty("video")))
                    : new Row(row.GetProperty("key").GetString()!,
                        row.GetProperty("album").Deserialize<MusicSong>(PersonalPlaylists.Json), null))
                .Where(row => category == 0 || MusicFavorites.Category(row.Album!.Source) == category)];
            _list.BeginUpdate();
            try
            {
                DesktopListRefresh.UpdateRows(_list, rows);
                if (rows.Length > 0)
                {
                    // If the selected key is gone, for example after removing the row at index 5
                    // with 5 rows left, the selection clamps to index 4.
                    int selectedIndex = Array.FindIndex(rows, row => row.Key == selected);
                    _list.SelectedIndex = selectedIndex >= 0
                        ? selectedIndex : Math.Clamp(index, 0, rows.Length - 1);
                    _list.TopIndex = Math.Clamp(top, 0, rows.Length - 1);
                }
            }
            finally { _list.EndUpdate(); }
            // The list is enabled before Focus because a disabled control cannot take focus.
            if (_restoreListFocus && rows.Length > 0)
            {
                _list.Enabled = true;
                _list.Focus();
            }
            _restoreListFocus = false;
            // Clears the pending add only when this call sent it, so a later Refresh will not
            // resend it.
            if (ReferenceEquals(body, _pendingAdd)) _pendingAdd = null;
            // An added flag in the reply reports the add result; otherwise the status shows the
            // row count or an empty notice.
            _status.Text = result.TryGetProperty("added", out JsonElement added) ? added.GetBoolean() ? "已添加到收藏。" : "已经收藏。"
                : rows.Length == 0 ? $"还没有{Categories[category]}收藏。" : $"共 {rows.Length} 项收藏，回车打开，右键可删除收藏。";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Errors from superseded requests are not shown.
            if (!IsDisposed && _current() && generation == _generation)
                BusinessNotice.Status(_status, $"收藏操作失败：{exception.Message}。请刷新重试。");
        }
        finally
        {
            // Only the newest sync clears the busy flags and re-enables controls, so an older one
            // finishing late cannot unlock a newer request.
            if (!IsDisposed && generation == _generation)
            {
                _busy = _mutating = false;
                _category.Enabled = _refresh.Enabled = _list.Enabled = true;
            }
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keys)
    {
        // Backspace closes the form unless a menu is open.
        if (keys == Keys.Back && !MenuBackNavigation.HasOpenMenu)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keys);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // The flag limits cleanup to one pass; the token is cancelled before the source is
            // disposed, so pending requests stop first.
            _disposed = true;
            _lifetime.Cancel();
            _guard.Dispose();
            _menu.Dispose();
            _lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
