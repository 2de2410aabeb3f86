/*
 * A WinForms control that lists a library's local audio or video entries, adds a file or folder to
 * it, removes top-level entries, and opens folders or plays files through the given callback.
 * Folder navigation keeps a stack of the previous state, so going back restores the old folder,
 * selection and scroll position. Every list load goes through ReloadAsync, which cancels any
 * earlier load and queries the library on a worker thread. A load's result is dropped unless its
 * token source is still the one held in loading. Hiding the control cancels the current load, and
 * showing it reloads when a library was given.
 */
namespace RenlaBex;

internal sealed class LocalMediaBrowser : UserControl
{
    private readonly LocalMediaLibrary? library;
    private readonly bool audio;
    private readonly Func<IReadOnlyList<LocalMediaEntry>, int, Task> play;
    private readonly ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    private readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = true };
    private readonly Button back = new() { Text = "返回上一级", AutoSize = true };
    /// <summary>
    /// Each entry holds the folder shown before drilling in, the path of the directory entry that
    /// was opened, and the list's TopIndex at that moment; BackAsync pops an entry to restore all
    /// three.
    /// </summary>
    private readonly Stack<(string Folder, string Path, int Top)> parents = new();
    /// <summary>
    /// Non-null while a load runs, which blocks OpenAsync and the context menu; only the load that
    /// still owns it clears it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Empty means the library's top level, the only place where the remove menu opens.
    /// </summary>
    private string folder = "";
    /// <summary>
    /// Items from the last successful load; OpenAsync builds the playback queue from these same
    /// objects.
    /// </summary>
    private IReadOnlyList<LocalMediaEntry> rows = Array.Empty<LocalMediaEntry>();

    public LocalMediaBrowser(LocalMediaLibrary? library, bool audio, Func<IReadOnlyList<LocalMediaEntry>, int, Task> play)
    {
        this.library = library; this.audio = audio; this.play = play;
        Dock = DockStyle.Fill;
        list.AccessibleName = audio ? "本地音乐列表" : "本地视频列表";
        list.TabIndex = 0;
        var commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, TabIndex = 1 };
        var add = new Button { Text = audio ? "添加单个音乐" : "添加单个视频", AutoSize = true };
        var addFolder = new Button { Text = "添加文件夹", AutoSize = true };
        var refreshButton = new Button { Text = "刷新列表", AutoSize = true };
        commands.Controls.AddRange(new Control[] { add, addFolder, back, refreshButton });
        Controls.Add(list); Controls.Add(status); Controls.Add(commands);
        add.Click += async (_, _) => await AddAsync(false);
        addFolder.Click += async (_, _) => await AddAsync(true);
        back.Click += async (_, _) => await BackAsync();
        refreshButton.Click += async (_, _) => await ReloadAsync();
        list.DoubleClick += async (_, _) => await OpenAsync();
        // Enter opens the selection, and Backspace or Escape goes up a level; suppressing the key
        // press stops the ListBox from also handling the key.
        list.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; await OpenAsync(); } else if (e.KeyCode is Keys.Back or Keys.Escape) { e.Handled = true; e.SuppressKeyPress = true; await BackAsync(); } };
        var menu = new DialogContextMenu();
        var remove = new ToolStripMenuItem("从本地列表移除");
        menu.Items.Add(remove);
        menu.Opening += (_, e) => e.Cancel = loading is not null || folder.Length != 0 || list.SelectedIndex < 0;
        remove.Click += async (_, _) =>
        {
            if (list.SelectedItem is not LocalMediaEntry entry) return;
            try
            {
                await Task.Run(() => library!.Remove(entry));
                await ReloadAsync();
            }
            catch (Exception ex) { BusinessNotice.Status(status, $"移除失败：{ex.Message}"); }
        };
        list.ContextMenuStrip = menu;
        back.Enabled = false;
    }

    /// <summary>Reload the current local folder and reselect a still-present item.</summary>
    public async Task ReloadAsync(string selected = "", int top = -1)
    {
        loading?.Cancel();
        var cts = new CancellationTokenSource(); loading = cts;
        var target = folder;
        // With no arguments, as from the refresh button, the current selection and scroll position
        // carry over.
        if (selected.Length == 0) selected = (list.SelectedItem as LocalMediaEntry)?.Path ?? "";
        if (top < 0) top = list.TopIndex;
        status.Text = "正在读取列表…";
        back.Enabled = parents.Count > 0;
        try
        {
            var items = await Task.Run(() => library!.List(target, audio, cts.Token), cts.Token);
            // A newer call replaces loading, so a stale result is dropped here even if its own
            // token was never seen.
            if (cts.IsCancellationRequested || IsDisposed || !ReferenceEquals(loading, cts)) return;
            rows = items;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                list.Items.AddRange(items.Cast<object>().ToArray());
                // Entries are matched by path because a reload returns new objects; if there is no
                // match, the first item is selected, or none when the list is empty.
                var index = items.ToList().FindIndex(x => x.Path == selected);
                list.SelectedIndex = index >= 0 ? index : items.Count > 0 ? 0 : -1;
                // Clamped to the last row, so a top of 12 with 5 items gives a TopIndex of 4.
                if (items.Count > 0) list.TopIndex = Math.Min(top, items.Count - 1);
            }
            finally { list.EndUpdate(); }
            status.Text = items.Count == 0 ? "列表为空，可添加文件或文件夹。" : $"{items.Count} 项";
            back.Enabled = parents.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (ReferenceEquals(loading, cts) && !IsDisposed)
            {
                rows = Array.Empty<LocalMediaEntry>();
                list.Items.Clear(); BusinessNotice.Status(status, $"读取失败：{ex.Message}");
            }
        }
        finally
        {
            // Only the owning load clears the marker, so a superseded load cannot wipe the marker
            // of the newer load that replaced it.
            if (ReferenceEquals(loading, cts)) { loading = null; if (!IsDisposed) list.Enabled = true; }
            cts.Dispose();
        }
    }

    private async Task AddAsync(bool directory)
    {
        string path;
        if (directory)
        {
            using var dialog = new FolderBrowserDialog { Description = audio ? "添加音乐文件夹" : "添加视频文件夹" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.SelectedPath;
        }
        else
        {
            // Each extension gets a "*." prefix, and the patterns are joined with ';' into one
            // filter entry.
            var extensions = string.Join(';', (audio ? LocalMediaLibrary.AudioExtensions : LocalMediaLibrary.VideoExtensions).Select(x => "*." + x));
            using var dialog = new OpenFileDialog { Title = audio ? "添加本地音乐" : "添加本地视频", Filter = $"音视频文件|{extensions}|所有文件|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        try
        {
            var added = await Task.Run(() => library!.Add(path, directory, audio));
            if (IsDisposed) return;
            // The view returns to the top level, where the newly added entry is selected and the
            // list is scrolled to its start.
            parents.Clear(); folder = "";
            await ReloadAsync(added.Path, 0);
        }
        catch (Exception ex) { if (!IsDisposed) BusinessNotice.Status(status, $"添加失败：{ex.Message}"); }
    }

    private async Task OpenAsync()
    {
        if (loading is not null || !list.Enabled || list.SelectedItem is not LocalMediaEntry entry) return;
        if (entry.Directory)
        {
            // The current state is pushed before the folder changes, so BackAsync can restore it.
            parents.Push((folder, entry.Path, list.TopIndex));
            folder = entry.Path;
            await ReloadAsync("", 0);
            if (!IsDisposed && Visible) list.Focus();
            return;
        }
        // The queue holds only files in this folder, and the index is the entry's position among
        // them: rows [dir, a, b] with b selected gives files [a, b] and index 1.
        var files = rows.Where(x => !x.Directory).ToArray();
        await play(files, Array.IndexOf(files, entry));
    }

    public async Task<bool> BackAsync()
    {
        // Returns false at the top level, so the caller can handle Back itself.
        if (parents.Count == 0) return false;
        var parent = parents.Pop(); folder = parent.Folder;
        await ReloadAsync(parent.Path, parent.Top);
        if (!IsDisposed && Visible) list.Focus();
        return true;
    }

    /// <summary>
    /// The context menu is assigned but never added to Controls, so it is disposed here explicitly.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { loading?.Cancel(); list.ContextMenuStrip?.Dispose(); } base.Dispose(disposing); }
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) loading?.Cancel();
        else if (library is not null) _ = ReloadAsync();
    }
    public bool PlaybackListFocused => Visible && list.Focused;
    public void FocusList() { if (Visible && list.CanFocus) list.Focus(); }
}
