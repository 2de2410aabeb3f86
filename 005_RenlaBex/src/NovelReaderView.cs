/*
 * Provides a novel-reading panel that searches a remote catalog or a local book store, shows book
 * and chapter lists, and reads chapters aloud while saving the read position. Pages are stacked
 * inside one host panel. ShowPage pushes the current page and GoBack pops and disposes it, and
 * Suspend stops playback and cancels loading at each change. Every load runs through LoadPage,
 * which shares one CancellationTokenSource and an incrementing generation number, so a result is
 * applied only if it is the latest request, for the still-active page and the same account. The
 * nested Reader drives one chapter view, gets chapter text through a per-book NovelChapterBuffer,
 * and saves offsets either to a progress store or, for local books, through a chain of writes that
 * run in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenlaBex;

internal sealed class NovelReaderView : UserControl
{
    /// <summary>
    /// Parallel to Names: the combo box shows Names, and its selected index picks the matching id
    /// here for request URLs, so both arrays must keep the same length and order.
    /// </summary>
    internal static readonly string[] Sources = ["fanqie"];
    internal static readonly string[] Names = ["番茄小说"];
    /// <summary>
    /// Remote request delegate taking an API path; Fetch sends local-book paths to the local store
    /// instead and uses this for everything else.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<JsonElement>> fetch;
    /// <summary>
    /// Checked before any late result is applied; when it returns false, LoadPage and Reader.Valid
    /// drop the result.
    /// </summary>
    private readonly Func<bool> current;
    private readonly Action cue;
    /// <summary>
    /// Sampled before a load and compared after it; focus moves into a freshly loaded list only
    /// when the value is unchanged, so a focus move made during the wait is not overridden.
    /// </summary>
    private readonly Func<long> focusRevision;
    private readonly Panel host = new()
    {
        Dock = DockStyle.Fill
    };
    private readonly Label heading = new()
    {
        Text = "阅读",
        AutoSize = true,
        TabIndex = 1
    };
    private readonly PresentationComboBox source = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "小说来源",
        Width = 220,
        TabIndex = 0
    };
    private readonly TextBox query = new()
    {
        AccessibleName = "书名或作者",
        AccessibleDescription = "书名或作者",
        Width = 240,
        TabIndex = 1
    };
    private readonly PresentationListBox results = new()
    {
        Dock = DockStyle.Fill,
        AccessibleName = "小说搜索结果",
        TabIndex = 3
    };
    private readonly Label status = new()
    {
        Text = "输入书名或作者搜索小说。",
        AutoSize = true,
        Dock = DockStyle.Top
    };
    /// <summary>
    /// Sentinel row appended after the results whenever a next cursor exists; opening it runs an
    /// appended search instead of opening a book.
    /// </summary>
    private readonly ActionRow more = new("加载更多");
    /// <summary>
    /// File that stores the auto-read flag; when null, the flag is never saved.
    /// </summary>
    private readonly string? preferencePath;
    private readonly CheckBox autoRead = new()
    {
        Text = "自动朗读",
        AutoSize = true,
        Checked = true
    };
    private readonly Panel searchPage = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Each entry holds a hidden page, its heading and the control to focus when GoBack returns to
    /// it.
    /// </summary>
    private readonly Stack<(Panel Page, string Heading, Control? Focus)> parents = [];
    private Panel active;
    /// <summary>
    /// Shared by all loads: each LoadPage replaces it, and Suspend and Reader.CancelLoad cancel it.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Note label of the latest load, kept so Suspend can replace its loading text with a
    /// cancellation message.
    /// </summary>
    private Label? pendingNote;
    /// <summary>
    /// Raised by LoadPage, Suspend and Reader.CancelLoad; a load whose captured ticket no longer
    /// matches is stale and must not touch the UI.
    /// </summary>
    private int generation;
    /// <summary>
    /// Stops an appended search from starting while a search is in flight; set by Search, cleared
    /// by LoadPage's finally block or by Suspend.
    /// </summary>
    private bool busy;
    internal Func<ReadProgressStore>? Store;
    internal Func<LocalNovelStore?>? LocalBooks;
    /// <summary>
    /// Local-book progress keyed by owner + ":" + book id. It is filled from the catalog's
    /// _progress object and updated by Reader.Save before the write finishes; a null value means no
    /// saved position.
    /// </summary>
    private readonly Dictionary<string, JsonObject?> localPositions = [];
    /// <summary>
    /// Tail of the chain of local progress writes; each write waits for the previous one, and Fetch
    /// waits for it before local reads so they see the latest saved position.
    /// </summary>
    private Task localWrites = Task.CompletedTask;
    internal Func<string> Owner = () => "guest";
    internal Func<Task> Sync = () => Task.CompletedTask;
    internal Func<INovelVoice?>? Voices;
    private Reader? reading;
    private NovelChapterBuffer? bookBuffer;
    /// <summary>
    /// Owner + ":" + origin + ":" + book id of the current bookBuffer; a different key disposes the
    /// old buffer and builds a new one.
    /// </summary>
    private string bufferKey = "";
    private string keyword = "", next = "";
    internal Action? MediaAvailabilityChanged;
    /// <summary>
    /// Set when a Reader starts playback and cleared by Suspend; OwnsReadingMedia also requires a
    /// controllable reader.
    /// </summary>
    private bool mediaOwned;
    /// <summary>
    /// Used for both books and chapters. ToString gives the list text, adding the author and a
    /// notice when Available is false.
    /// </summary>
    internal sealed record Row(string Id, string Title, string Author, bool Available = true)
    {
        public override string ToString() => Title + (Author.Length == 0 ? "" : "，" + Author) + (Available ? "" : "，需要站点授权");
    }
    private sealed record ActionRow(string Title) { public override string ToString() => Title; }
    /// <summary>
    /// On the search page shows the selected source name; elsewhere the heading, with the reader's
    /// status appended only when the reader's page is the active page.
    /// </summary>
    internal string ActivityLabel => ReferenceEquals(active, searchPage) ? "阅读 · " + Names[source.SelectedIndex] : heading.Text + (ReferenceEquals(reading?.Page, active) ? reading!.Status : "");
    internal bool CanGoBack => parents.Count > 0;
    internal bool CanControlReading => reading?.Controllable ?? false;
    internal bool OwnsReadingMedia => mediaOwned && CanControlReading;
    internal void MediaWarning(string message) => reading?.Warning(message);
    /// <summary>
    /// Returns false when no reader can take commands, so the caller knows it was not handled; the
    /// default 14 is the toggle case in Reader.Command.
    /// </summary>
    internal bool ControlReading(int command = 14)
    {
        if (!CanControlReading) return false;
        reading!.Command(command);
        return true;
    }
    internal NovelReaderView(Func<string, CancellationToken, Task<JsonElement>> fetch, Func<bool> current, Action cue,
        Func<long> focusRevision) : this(fetch, current, cue, focusRevision, null)
    {
    }
    /// <summary>
    /// Builds the title bar, the search row and the results page inside the host panel, and wires
    /// the search, open and source-change events.
    /// </summary>
    internal NovelReaderView(Func<string, CancellationToken, Task<JsonElement>> fetch, Func<bool> current, Action cue,
        Func<long> focusRevision, string? preferencePath)
    {
        this.preferencePath = preferencePath;
        this.fetch = fetch;
        this.current = current;
        this.cue = cue;
        this.focusRevision = focusRevision;
        active = searchPage;
        var titlePanel = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            WrapContents = true,
            Padding = new Padding(8)
        };
        titlePanel.Controls.Add(heading);
        Controls.Add(host);
        Controls.Add(titlePanel);
        var searchRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(8)
        };
        source.Items.AddRange(Names);
        source.SelectedIndex = 0;
        // The saved preference is applied before CheckedChanged is hooked, so loading the value
        // does not write it back.
        autoRead.Checked = ReadAutoPreference();
        autoRead.CheckedChanged += (_, _) =>
        {
            SaveAutoPreference(autoRead.Checked);
            // Unchecking auto-read stops the current reading and saves its position.
            if (!autoRead.Checked) reading?.Stop(true);
        };
        var search = new Button { Text = "搜索", AutoSize = true, TabIndex = 2 };
        searchRow.Controls.Add(source);
        searchRow.Controls.Add(query);
        searchRow.Controls.Add(search);
        var mine = new Button { Text = "我读的", AutoSize = true, TabIndex = 3 };
        searchRow.Controls.Add(mine);
        var localImport = new Button { Text = "导入本地小说", AutoSize = true };
        localImport.Click += (_, _) => LocalLibrary();
        searchRow.Controls.Add(localImport);
        searchRow.Controls.Add(autoRead);
        mine.Click += (_, _) => MyReading();
        searchPage.Controls.Add(results);
        searchPage.Controls.Add(status);
        searchPage.Controls.Add(searchRow);
        host.Controls.Add(searchPage);
        // A new source invalidates the old keyword and cursor, so everything is cleared and any
        // reading or load is cancelled.
        source.SelectedIndexChanged += (_, _) =>
        {
            Deactivate();
            results.Items.Clear();
            next = "";
            keyword = "";
            status.Text = "输入书名或作者搜索小说。";
        };
        search.Click += async (_, _) => await Search(false);
        query.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps Enter from being processed further by the text box.
                e.Handled = e.SuppressKeyPress = true;
                await Search(false);
            }
        };
        results.DoubleClick += (_, _) => OpenBook();
        results.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                OpenBook();
            }
        };
    }
    /// <summary>
    /// Backspace goes back a page only when there is one to return to, no menu is open and no
    /// editing control has focus, where Backspace must still delete text.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Back && CanGoBack && !MenuBackNavigation.HasOpenMenu && !MenuBackNavigation.HasEditingFocus(this))
        {
            GoBack();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    internal void FocusEntry()
    {
        // Sync is started without being awaited; focus then goes to the source box on the search
        // page or to the first tabbable control of the current page.
        Sync();
        if (ReferenceEquals(active, searchPage)) source.Focus();
        else active.SelectNextControl(null, true, true, true, true);
    }
    internal void Deactivate() => Suspend(false);
    private string AutoPreferencePath => preferencePath ?? "";

    private bool ReadAutoPreference()
    {
        // Reads as enabled when the file is missing or any read fails; only a file whose trimmed
        // text is "0" disables auto-read.
        try { return !File.Exists(AutoPreferencePath) || File.ReadAllText(AutoPreferencePath).Trim() != "0"; }
        catch { return true; }
    }

    private void SaveAutoPreference(bool enabled)
    {
        if (preferencePath == null) return;
        // Writes a .tmp file and moves it over the target, so a failed write does not replace the
        // existing file.
        try { Directory.CreateDirectory(Path.GetDirectoryName(AutoPreferencePath)!); File.WriteAllText(AutoPreferencePath + ".tmp", enabled ? "1" : "0"); File.Move(AutoPreferencePath + ".tmp", AutoPreferencePath, true); }
        catch { BusinessNotice.Status(status, "自动朗读设置保存失败，下次打开可能恢复原设置。"); }
    }

    /// <summary>
    /// Stops reading and cancels the current load. Raising generation makes every in-flight
    /// LoadPage stale, and keepBuffer keeps preloaded chapters when navigation stays within the
    /// same book.
    /// </summary>
    private void Suspend(bool keepBuffer)
    {
        mediaOwned = false;
        MediaAvailabilityChanged?.Invoke();
        reading?.Stop(true);
        if (!keepBuffer) ClearBuffer();
        generation++;
        request?.Cancel();
        var pending = pendingNote;
        // Only text that still starts with the loading message's prefix is replaced, so a finished
        // result or an error already shown is left alone.
        if (pending != null && !pending.IsDisposed && pending.Text.StartsWith("正在")) pending.Text = "加载已取消，请重试。";
        busy = false;
        if (status.Text.StartsWith("正在")) status.Text = "加载已取消，可重新搜索。";
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Deactivate();
            reading?.Dispose();
            request?.Dispose();
        }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Suspend(true) keeps the buffer because the new page may be the reader for the book already
    /// buffered. The old page is hidden, not disposed, so its list and selection survive until
    /// GoBack.
    /// </summary>
    private void ShowPage(Panel page, string title, Control? focus)
    {
        Suspend(true);
        parents.Push((active, heading.Text, focus));
        active.Visible = false;
        active = page;
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        page.BringToFront();
        heading.Text = title;
        DesktopTheme.Apply(this);
    }
    internal void GoBack()
    {
        if (parents.Count == 0) return;
        // The buffer is kept only when leaving the reader page, since the page below is that
        // book's catalog.
        Suspend(ReferenceEquals(reading?.Page, active));
        var old = active;
        var previous = parents.Pop();
        active = previous.Page;
        heading.Text = previous.Heading;
        // The reader is disposed only if it belongs to the page being removed; its page is then
        // disposed with the other controls.
        if (ReferenceEquals(reading?.Page, old)) { reading!.Dispose(); reading = null; }
        host.Controls.Remove(old);
        old.Dispose();
        active.Visible = true;
        active.BringToFront();
        previous.Focus?.Focus();
    }
    private static string E(string v) => Uri.EscapeDataString(v);
    /// <summary>
    /// Returns "" for a missing key or a non-string value, so callers test Length instead of null.
    /// </summary>
    private static string Field(JsonElement j, string key) => j.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Parses the "items" array into rows. An entry without id or title throws and fails the whole
    /// load; a repeated id keeps the first entry. Available is true when the key is absent and
    /// otherwise only when it is JSON true. Example: two items with id "a" and titles "X" and "Y"
    /// give one row titled "X".
    /// </summary>
    internal static Row[] Rows(JsonElement j)
    {
        var rows = new List<Row>();
        var unique = new HashSet<string>();
        foreach (var v in j.GetProperty("items").EnumerateArray())
        {
            var row = new Row(Field(v, "id"), Field(v, "title"), Field(v, "author"), !v.TryGetProperty("available", out var availability) || availability.ValueKind == JsonValueKind.True);
            if (row.Id.Length == 0 || row.Title.Length == 0) throw new IOException("小说条目信息不完整");
            if (unique.Add(row.Id)) rows.Add(row);
        }
        return [.. rows];
    }

    /// <summary>
    /// Single path for every load. It replaces the shared token, takes a generation ticket and
    /// captures the page and owner. Then it fetches, or runs custom, runs prepare, and applies done
    /// only if nothing changed meanwhile and the reply has ok true. Errors show in the note only
    /// under the same conditions; failed then runs.
    /// </summary>
    private async Task LoadPage(string path, Label note, Action<JsonElement> done, Action? failed = null,
        Func<JsonElement, Task>? prepare = null, Func<CancellationToken, Task<JsonElement>>? custom = null)
    {
        request?.Cancel();
        request?.Dispose();
        request = new CancellationTokenSource();
        var ct = request.Token;
        var ticket = ++generation;
        var page = active;
        var owner = Owner();
        pendingNote = note;
        note.Text = "正在加载，请稍候。";
        try
        {
            var reply = await (custom == null ? Fetch(path, ct) : custom(ct));
            // Turns a cancellation that arrived after the reply into OperationCanceledException,
            // which the filtered catch below swallows silently.
            ct.ThrowIfCancellationRequested();
            if (prepare != null)
                await prepare(reply);
            // Any of these changes means the result belongs to an old request, page or account, so
            // it is discarded without showing anything.
            if (ct.IsCancellationRequested || ticket != generation || IsDisposed || !current() || !ReferenceEquals(active, page) || owner != Owner()) return;
            // A reply must contain ok set to true; otherwise its message, or a generic text,
            // becomes the failure shown in the note.
            if (!reply.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                var reason = Field(reply, "message");
                throw new IOException(reason.Length > 0 ? reason : "小说接口未确认读取成功，请重试。");
            }
            done(reply);
            cue();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception caught)
        {
            // The same staleness checks as above, so an old request never writes an error into a
            // page that has moved on.
            if (ticket == generation && !IsDisposed && current() && ReferenceEquals(active, page) && owner == Owner())
            { BusinessNotice.Status(note, "加载失败：" + caught.Message); failed?.Invoke(); }
        }
        finally { if (ticket == generation && !IsDisposed) busy = false; }
    }

    /// <summary>
    /// Builds the local shelf page. The owner is captured so handlers ignore input after an account
    /// change; Load asks for the shelf through a local-source path, which Fetch sends to the local
    /// store.
    /// </summary>
    private void LocalLibrary()
    {
        var page = new Panel();
        var note = new Label { AutoSize = true, Dock = DockStyle.Top, Text = "TXT小说保存在本机，最大16MB。支持UTF-8、UTF-16和GB18030编码。" };
        var list = new PresentationListBox { Dock = DockStyle.Fill, AccessibleName = "本地小说书架" };
        var import = new Button { Text = "导入TXT小说", Dock = DockStyle.Bottom, Height = 38 };
        var refresh = new Button { Text = "刷新书架", Dock = DockStyle.Bottom, Height = 38 };
        page.Controls.Add(list);
        page.Controls.Add(note);
        page.Controls.Add(refresh);
        page.Controls.Add(import);
        ShowPage(page, "阅读 · 本地小说", query);
        var owner = Owner();
        async Task Load()
        {
            await LoadPage("/api/novels/books?source=local", note, j =>
            {
                list.Items.Clear();
                list.Items.AddRange(Rows(j));
                note.Text = list.Items.Count == 0 ? "书架为空，请导入TXT小说。" : $"共{list.Items.Count}本本地小说。";
            });
        }
        // The owner and active page are checked again after the modal dialog, because either can
        // change while it is open.
        async void ChooseFile(object? _, EventArgs __)
        {
            if (owner != Owner() || !ReferenceEquals(active, page)) return;
            using var dialog = new OpenFileDialog { Title = "导入本地TXT小说", Filter = "TXT小说 (*.txt)|*.txt", Multiselect = false, CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK || owner != Owner() || !ReferenceEquals(active, page)) return;
            // A successful import reloads the shelf; a failure only shows the error that LoadPage
            // writes to the note.
            await ImportLocalFile(dialog.FileName, note, () => _ = Load(), () => { });
        }
        import.Click += ChooseFile;
        refresh.Click += (_, _) => _ = Load();
        list.DoubleClick += (_, _) => { if (owner != Owner()) return; if (list.SelectedItem is Row r) OpenBookFrom("local", r, list); };
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; if (owner != Owner()) return; if (list.SelectedItem is Row r) OpenBookFrom("local", r, list); } };
        _ = Load();
    }
    /// <summary>
    /// Runs the import through LoadPage with a custom loader, so it shares cancellation, staleness
    /// checks and error display. The store is captured before the work starts, and the synthetic
    /// {ok:true} reply satisfies LoadPage's ok check.
    /// </summary>
    private Task ImportLocalFile(string path, Label note, Action done, Action failed)
    {
        var local = LocalBooks?.Invoke();
        return LoadPage("", note, _ => done(), failed, null, ct => Task.Run(() =>
        {
            if (local == null) throw new IOException("本地小说存储不可用。");
            using var source = File.OpenRead(path);
            local.Import(source, Path.GetFileName(path), ct);
            return JsonSerializer.SerializeToElement(new { ok = true });
        }, ct));
    }
    /// <summary>
    /// Paths under /api/novels/ with source=local go to the local store on the thread pool; all
    /// other paths use the remote fetch delegate.
    /// </summary>
    private async Task<JsonElement> Fetch(string path, CancellationToken ct)
    {
        if (path.StartsWith("/api/novels/") && path.Contains("?source=local"))
        {
            var local = LocalBooks?.Invoke();
            if (local == null) throw new IOException("本地小说存储不可用。");
            // Waits for pending progress writes so local reads see them; a failed write is ignored
            // here, but cancellation still propagates.
            try { await localWrites.WaitAsync(ct); } catch when (!ct.IsCancellationRequested) { }
            return await Task.Run(() => local.Request(path, ct), ct);
        }
        return await fetch(path, ct);
    }

    /// <summary>
    /// Waits for the prior write, ignoring its failure, so writes apply in order. On failure the
    /// in-memory position is rolled back only if it still holds this item, so a newer save is not
    /// undone; the error is rethrown for Reader.Remember to report.
    /// </summary>
    private async Task SaveLocal(Task prior, LocalNovelStore store, JsonObject item, string key, JsonObject? before)
    {
        try { try { await prior; } catch { } await Task.Run(() => store.Put(item)); }
        catch { if (localPositions.GetValueOrDefault(key) == item) localPositions[key] = before; throw; }
    }

    private JsonObject? FindPosition(string origin, Row book)
        => origin == "local" ? localPositions.GetValueOrDefault(Owner() + ":" + book.Id) : Store?.Invoke().Find(origin, book.Id);
    private void ClearBuffer() { bookBuffer?.Dispose(); bookBuffer = null; bufferKey = ""; }
    /// <summary>
    /// Reuses the buffer while the key matches, otherwise builds one whose loader fetches a chapter
    /// by position in the given chapters array, then passes it the current index.
    /// </summary>
    private NovelChapterBuffer Buffer(string origin, Row book, Row[] chapters, int index)
    {
        var key = Owner() + ":" + origin + ":" + book.Id;
        if (bookBuffer == null || key != bufferKey)
        {
            ClearBuffer();
            bufferKey = key;
            bookBuffer = new NovelChapterBuffer(chapters.Length, async (n, ct) =>
            {
                // Unavailable chapters fail in the loader, so they are never fetched for preload
                // or reading.
                if (!chapters[n].Available) throw new InvalidOperationException("该章节需要番茄站点授权，暂时不能预加载或朗读。");
                var j = await Fetch("/api/novels/chapter?source=" + origin + "&book=" + E(book.Id) + "&chapter=" + E(chapters[n].Id), ct);
                // The identity check applies only to ok replies: a successful reply for a
                // different book or chapter is rejected instead of shown.
                if (j.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True && (Field(j, "book") != book.Id || Field(j, "chapter") != chapters[n].Id))
                    throw new InvalidDataException("章节身份不匹配，请重试");
                return j;
            });
        }
        bookBuffer.Move(index);
        return bookBuffer;
    }

    /// <summary>
    /// A new search resets results, keyword and cursor; an appended search reuses the stored
    /// keyword and cursor and is skipped while busy or when no further page exists.
    /// </summary>
    private async Task Search(bool append)
    {
        if (append && (busy || next.Length == 0)) return;
        var q = append ? keyword : query.Text.Trim();
        var cursor = append ? next : "";
        if (!append) { Deactivate(); keyword = q; results.Items.Clear(); next = ""; }
        if (q.Length == 0)
        {
            status.Text = "请输入书名或作者。";
            query.Focus();
            return;
        }
        // Captured before the request so the later focus move can tell whether focus changed
        // during the wait.
        var focusTicket = focusRevision();
        busy = true;
        await LoadPage("/api/novels/search?source=" + Sources[source.SelectedIndex] + "&q=" + E(q) + "&cursor=" + E(cursor), status, j =>
        {
            var rows = Rows(j);
            var nextCursor = Field(j, "next");
            // A next cursor equal to the one just used would page forever; throwing here makes
            // LoadPage show it as a failure.
            if (nextCursor.Length > 0 && nextCursor == cursor) throw new IOException("站点返回重复分页，请重新搜索");
            var anchor = results.TopIndex;
            var selectedIndex = results.SelectedIndex;
            var selected = results.SelectedItem;
            // Ids already listed; adding to it drops rows repeated across pages, and its final
            // count is the number of books shown.
            var seen = results.Items.OfType<Row>().Select(r => r.Id).ToHashSet();
            results.BeginUpdate();
            try
            {
                // The more row is removed before new rows are added and re-added last only when
                // another page exists.
                results.Items.Remove(more);
                foreach (var v in rows) if (seen.Add(v.Id)) results.Items.Add(v);
                next = nextCursor;
                if (next.Length > 0) results.Items.Add(more);
                if (append && results.Items.Count > 0)
                {
                    // A selected book is found again by reference. If the more row was selected,
                    // its old index now falls on the first new row: with 20 books and more at
                    // index 20, appending 20 books puts book 21 at index 20. Math.Min clamps when
                    // nothing new arrived.
                    var selectionIndex = selected == null ? -1 : results.Items.IndexOf(selected);
                    results.SelectedIndex = ReferenceEquals(selected, more)
                        ? Math.Min(selectedIndex, results.Items.Count - 1) : selectionIndex;
                }
            }
            finally { results.EndUpdate(); }
            status.Text = seen.Count == 0 ? "没有找到相关小说。" : $"已加载{seen.Count}本小说。";
            if (results.Items.Count > 0)
            {
                // An appended page keeps the scroll anchor; a new search selects the first row and
                // takes focus only if focus did not move meanwhile.
                if (append) results.TopIndex = Math.Min(anchor, results.Items.Count - 1);
                else
                {
                    results.SelectedIndex = 0;
                    if (focusRevision() == focusTicket && ContainsFocus) results.Focus();
                }
            }
        });
    }

    /// <summary>
    /// Lists saved reading records for the captured owner. Render rebuilds the list only when the
    /// serialized records differ from the last render and keeps the selected record and scroll
    /// position. The first Render shows stored records at once, and Refresh then syncs and renders
    /// again.
    /// </summary>
    private void MyReading()
    {
        var page = new Panel();
        var note = new Label { AutoSize = true, Dock = DockStyle.Top };
        var list = new PresentationListBox { Dock = DockStyle.Fill, AccessibleName = "我读的" };
        string? rendered = null;
        var refresh = new Button { Text = "刷新记录", Dock = DockStyle.Bottom, Height = 38 };
        page.Controls.Add(list);
        page.Controls.Add(refresh);
        page.Controls.Add(note);
        ShowPage(page, "阅读 · 我读的", query);
        var owner = Owner();
        JsonObject[] records = [];
        void Render()
        {
            if (IsDisposed || !ReferenceEquals(active, page)) return;
            // An account change empties the page instead of showing another owner's records.
            if (owner != Owner()) { records = []; list.Items.Clear(); note.Text = "账号已改变，请返回后重新打开。"; return; }
            try
            {
                var updated = Store?.Invoke().List() ?? [];
                var rawUpdated = JsonSerializer.Serialize(updated);
                // Identical serialized records mean nothing changed, so the rebuild is skipped.
                if (rawUpdated == rendered) return;
                // records parallels the list items, so the selected index maps to a record whose
                // key survives the rebuild.
                var selected = list.SelectedIndex >= 0 && list.SelectedIndex < records.Length
                    ? ReadProgressStore.Key(records[list.SelectedIndex]) : null;
                var anchor = list.TopIndex;
                records = updated;
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    foreach (var r in records)
                        list.Items.Add(r["title"]!.GetValue<string>() + "，" + r["chapterTitle"]!.GetValue<string>() + "，" +
                            (r["completed"]!.GetValue<bool>() ? "本章已读完" : "已保存朗读位置"));
                    if (selected != null)
                        list.SelectedIndex = Array.FindIndex(records, item => ReadProgressStore.Key(item) == selected);
                    if (list.Items.Count > 0) list.TopIndex = Math.Min(anchor, list.Items.Count - 1);
                }
                finally { list.EndUpdate(); }
                rendered = rawUpdated; note.Text = records.Length == 0 ? "暂无阅读记录。" : "";
            }
            catch (Exception caught) { rendered = null; list.Items.Clear(); records = []; BusinessNotice.Status(note, "读取失败：" + caught.Message); }
        }
        async Task Refresh()
        {
            await Sync();
            Render();
        }
        void Open()
        {
            if (list.SelectedIndex < 0 || owner != Owner()) return;
            // The record is passed as resume, so the catalog load opens the reader at its chapter
            // and offset.
            var item = records[list.SelectedIndex];
            OpenBookFrom(item["source"]!.GetValue<string>(),
                new Row(item["book"]!.GetValue<string>(), item["title"]!.GetValue<string>(), item["author"]!.GetValue<string>()), list, item);
        }
        refresh.Click += async (_, _) => await Refresh();
        list.DoubleClick += (_, _) => Open();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Open(); } };
        Render();
        _ = Refresh();
    }

    private void OpenBook()
    {
        // The more row runs an appended search without awaiting it.
        if (ReferenceEquals(results.SelectedItem, more)) { _ = Search(true); return; }
        if (results.SelectedItem is Row row)
            OpenBookFrom(Sources[source.SelectedIndex], row, results);
    }
    /// <summary>
    /// Accepts only the remote source id and "local". The catalog Load fills the chapter list,
    /// caches local progress from the reply, selects the saved chapter and prepares the buffer
    /// there; with resume it opens the reader directly.
    /// </summary>
    private void OpenBookFrom(string origin, Row book, Control? returnFocus, JsonObject? resume = null)
    {
        if (origin != "fanqie" && origin != "local") { status.Text = "阅读来源无效。"; return; }
        var page = new Panel();
        var note = new Label { AutoSize = true, Dock = DockStyle.Top };
        var list = new PresentationListBox { Dock = DockStyle.Fill, AccessibleName = book.Title + "章节目录", TabIndex = 1 };
        var retry = new ActionRow("加载失败，重试");
        page.Controls.Add(list);
        page.Controls.Add(note);
        ShowPage(page, "阅读 · " + SourceName(origin) + " · " + book.Title, returnFocus);
        void Open()
        {
            // The retry row is the only item after a failed load, and opening it reloads the
            // catalog.
            if (ReferenceEquals(list.SelectedItem, retry)) { _ = Load(); return; }
            if (list.SelectedItem is Row current)
                OpenReader(origin, book, list.Items.Cast<Row>().ToArray(), list.SelectedIndex, list);
        }
        list.DoubleClick += (_, _) => Open();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Open(); } };
        async Task Load()
        {
            var focusTicket = focusRevision();
            list.Items.Clear();
            await LoadPage("/api/novels/catalog?source=" + origin + "&book=" + E(book.Id), note, j =>
            {
                var chapters = Rows(j);
                list.BeginUpdate();
                try { list.Items.AddRange(chapters); }
                finally { list.EndUpdate(); }
                note.Text = $"共{chapters.Length}章";
                if (chapters.Length > 0)
                {
                    list.SelectedIndex = 0;
                    if (focusRevision() == focusTicket && ContainsFocus) list.Focus();
                }
                if (origin == "local")
                {
                    // The _progress object is copied into a JsonObject through its raw text; a
                    // missing or non-object value stores null and replaces any older cached
                    // position.
                    localPositions[Owner() + ":" + book.Id] = j.TryGetProperty("_progress", out var p) && p.ValueKind == JsonValueKind.Object ? JsonNode.Parse(p.GetRawText())!.AsObject() : null;
                }
                var saved = resume ?? FindPosition(origin, book);
                // A saved chapter that is no longer listed gives -1, which Math.Max turns into 0,
                // the first chapter.
                var index = saved == null ? 0 : Math.Max(0, Array.FindIndex(chapters, r => r.Id == saved["chapter"]!.GetValue<string>()));
                if (chapters.Length > 0)
                {
                    list.SelectedIndex = index;
                    // Prepares the buffer at the selected chapter before the reader is opened.
                    Buffer(origin, book, chapters, index);
                }
                if (resume != null)
                {
                    var selected = Array.FindIndex(chapters, r => r.Id == resume["chapter"]!.GetValue<string>());
                    // With a resume record, a chapter that is no longer listed stops here instead
                    // of opening another chapter.
                    if (selected < 0) { note.Text = "记录中的章节已不存在，请从目录选择。"; return; }
                    list.SelectedIndex = selected; OpenReader(origin, book, chapters, selected, list, resume["offset"]!.GetValue<int>());
                }
            }, () =>
            {
                list.Items.Clear();
                list.Items.Add(retry);
                list.SelectedIndex = 0;
            });
        }
        _ = Load();
    }
    /// <summary>
    /// An offset of -1 means the saved position is looked up, and it is used only if it refers to
    /// this chapter; otherwise reading starts at 0. A failed lookup leaves the current page as it
    /// is.
    /// </summary>
    private void OpenReader(string origin, Row book, Row[] chapters, int index, Control returnFocus, int offset = -1)
    {
        reading?.Dispose();
        reading = null;
        try
        {
            if (offset < 0)
            {
                var saved = FindPosition(origin, book);
                offset = saved != null && saved["chapter"]!.GetValue<string>() == chapters[index].Id ? saved["offset"]!.GetValue<int>() : 0;
            }
        }
        catch (Exception) { BusinessNotice.Status(status, "读取阅读位置失败，请重试。"); return; }
        var view = new Reader(this, origin, book, chapters, index, offset);
        ShowPage(view.Page, "阅读 · " + book.Title, returnFocus);
        // Assigned after ShowPage, whose Suspend would otherwise stop this new reader.
        reading = view;
        view.Chapter(false, autoRead.Checked);
    }

    private static string SourceName(string origin) => origin == "local" ? "本地小说" : Names[Array.IndexOf(Sources, origin)];
    /// <summary>
    /// Shows one chapter at a time: navigation changes index, and loaded marks the chapter whose
    /// text is displayed.
    /// </summary>
    private sealed class Reader : IDisposable
    {
        private readonly NovelReaderView view;
        private readonly string origin, owner;
        private readonly Row book;
        private readonly Row[] chapters;
        private readonly ReadProgressStore? store;
        private readonly LocalNovelStore? local;
        /// <summary>
        /// Raised on every start, stop and chapter load; async callbacks compare it with a captured
        /// value and drop their effects if it moved.
        /// </summary>
        private int playbackRevision;
        private readonly Label note = new() { AutoSize = true, Dock = DockStyle.Top };
        private readonly ListBox body = new()
        {
            IntegralHeight = false,
            HorizontalScrollbar = true,
            Dock = DockStyle.Fill,
            AccessibleName = "章节正文，点击或按回车开始朗读",
            TabIndex = 0
        };
        private readonly Button previous = new() { Text = "上一章", AutoSize = true };
        private readonly Button retry = new() { Text = "重试", AutoSize = true };
        private readonly Button following = new() { Text = "下一章", AutoSize = true };
        private readonly Button playPause = new() { Text = "朗读", AutoSize = true };
        private readonly System.Windows.Forms.Timer accountTimer = new() { Interval = 500 };
        internal readonly Panel Page = new();
        private string[] paragraphs = [];
        /// <summary>
        /// Parallel to paragraphs: offsets[i] is where paragraph i starts in content, and
        /// RenderBody's binary search needs it ascending.
        /// </summary>
        private int[] offsets = [];
        private NovelReadAloud? aloud;
        private string content = "";
        /// <summary>
        /// loaded is -1 until the first chapter arrives. resumeOffset applies to the first read of
        /// a chapter, and savedOffset is the last known position.
        /// </summary>
        private int index, loaded = -1, resumeOffset, savedOffset;
        private long lastCheckpoint;
        private bool loading, hasRead, closed, paused, autoWaiting;
        /// <summary>
        /// The owner and store are fixed at creation. The timer polls every 500 ms and stops
        /// reading and clears the buffer once the account changes.
        /// </summary>
        internal Reader(NovelReaderView view, string origin, Row book, Row[] chapters, int index, int offset)
        {
            this.view = view;
            this.origin = origin;
            this.book = book;
            this.chapters = chapters;
            this.index = index;
            resumeOffset = offset;
            owner = view.Owner();
            store = origin == "local" ? null : view.Store?.Invoke();
            local = origin == "local" ? view.LocalBooks?.Invoke() : null;
            var actions = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Bottom,
                ColumnCount = 3,
                RowCount = 1
            };
            foreach (var button in new[] { previous, playPause, following })
            {
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / 3F));
                button.Dock = DockStyle.Fill;
                actions.Controls.Add(button);
            }
            var readOptions = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Bottom,
                WrapContents = true
            };
            // Starts from the view's checkbox and writes back to it, which saves the preference
            // and can stop reading; later changes to the view's box are not copied here.
            var automatic = new CheckBox { Text = "自动朗读", AutoSize = true, Checked = view.autoRead.Checked };
            automatic.CheckedChanged += (_, _) => view.autoRead.Checked = automatic.Checked;
            readOptions.Controls.Add(automatic);
            readOptions.Controls.Add(retry);
            retry.Visible = false;
            Page.Controls.Add(body);
            Page.Controls.Add(actions);
            Page.Controls.Add(readOptions);
            Page.Controls.Add(note);
            playPause.Click += (_, _) => Command(14);
            // Stop(true) saves the current position before the index moves, and the new chapter
            // starts from 0.
            previous.Click += async (_, _) => { if (this.index > 0) { Stop(true); this.index--; resumeOffset = 0; await Chapter(false, view.autoRead.Checked); } };
            following.Click += async (_, _) => { if (this.index + 1 < chapters.Length) { Stop(true); this.index++; resumeOffset = 0; await Chapter(false, view.autoRead.Checked); } };
            // The resume offset is read before Stop: the playback position when the failed chapter
            // is the one shown, else 0.
            retry.Click += async (_, _) => { resumeOffset = this.index == loaded ? aloud?.Offset ?? savedOffset : 0; Stop(true); await Chapter(false, view.autoRead.Checked); };
            body.Click += async (_, _) => await Start();
            body.KeyDown += async (_, e) =>
            {
                if (e.KeyData == Keys.Back)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    view.GoBack();
                    return;
                }
                if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; await Start(); }
            };
            accountTimer.Tick += (_, _) =>
            {
                if (owner != view.Owner())
                {
                    Stop(true);
                    view.ClearBuffer();
                    accountTimer.Stop();
                    note.Text = "账号已改变，朗读已停止，请返回后重新打开。";
                }
            };
            accountTimer.Start();
        }
        internal string Status => (aloud?.Running == true || autoWaiting) ? " · 正在朗读" : paused ? " · 朗读已暂停" : " · 阅读中";
        /// <summary>
        /// Callbacks act only while the reader is open, the view is current, this page is active
        /// and the account is unchanged.
        /// </summary>
        private bool Valid() => !closed && view.current() && ReferenceEquals(view.active, Page) && owner == view.Owner();
        /// <summary>
        /// Needs a fully loaded chapter matching index. NovelReadAloud is created once with a
        /// completion callback, a message callback and a checkpoint that saves at most every 5000
        /// ms. The start offset comes from playback with resume, otherwise from the selected
        /// paragraph, or resumeOffset on the first read.
        /// </summary>
        private async Task Start(bool resume = false)
        {
            if (loading || loaded < 0 || loaded != index || !Valid()) return;
            if (aloud == null)
            {
                if (view.Voices == null) { note.Text = "语音组件未就绪。"; return; }
                var playback = view.Voices()!;
                aloud = new NovelReadAloud(playback, async () =>
                {
                    // On completion the position is saved first; if playback restarted or stopped
                    // during the save, nothing more happens. Otherwise auto-read moves to the next
                    // chapter with auto set, and reading stops after the last one.
                    if (!Valid()) { Stop(true); return; }
                    var revision = playbackRevision;
                    try { await Save(); if (!Valid() || revision != playbackRevision) return; }
                    catch (Exception caught)
                    { if (Valid() && revision == playbackRevision) { aloud!.Stop(); Controls(); note.Text = caught.Message; } return; }
                    if (!view.autoRead.Checked)
                    { aloud!.Stop(); Controls(); note.Text = "本章已读完。"; }
                    else if (loaded + 1 < chapters.Length)
                    { index = loaded + 1; await Chapter(true); }
                    else
                    { aloud!.Stop(); Controls(); note.Text = "已读完最后一章。"; }
                }, message =>
                {
                    if (!Valid()) return;
                    Remember(); Controls(); note.Text = message;
                });
                aloud.Checkpoint = () =>
                {
                    if (!Valid()) return;
                    // Throttled saving: after a save at tick 10000, a checkpoint at 12000 is
                    // skipped and one at 15000 saves again.
                    if (Environment.TickCount64 - lastCheckpoint >= 5000)
                    { lastCheckpoint = Environment.TickCount64; Remember(); }
                };
                aloud.LoadNormalized(content, savedOffset);
            }
            var from = resume ? aloud?.Offset ?? savedOffset : body.SelectedIndex is >= 0 and var selected && selected < offsets.Length ? offsets[selected] : savedOffset;
            // Applies resumeOffset only on the first start of this chapter when the computed
            // offset is 0.
            if (!hasRead && from == 0 && resumeOffset > 0) from = resumeOffset;
            view.mediaOwned = true;
            hasRead = true; paused = false;
            note.Text = "正在朗读：" + chapters[loaded].Title;
            // Raised before starting so callbacks from an earlier run are ignored.
            playbackRevision++;
            var reading = aloud.Start(from);
            // Called between starting and awaiting, so the button shows the running state while
            // reading continues.
            Controls();
            await reading;
            if (Valid()) Controls();
        }
        /// <summary>
        /// Writes nothing before reading has started. A chapter counts as completed when the offset
        /// reaches the content length. Local books update the in-memory map at once and append a
        /// write to the chain; other sources write to the store and sync if the owner is unchanged.
        /// </summary>
        private Task Save()
        {
            if (loaded < 0 || !hasRead) return Task.CompletedTask;
            savedOffset = aloud?.Offset ?? savedOffset;
            var row = chapters[loaded];
            var item = new JsonObject { ["source"] = origin, ["book"] = book.Id, ["title"] = book.Title, ["author"] = book.Author, ["chapter"] = row.Id, ["chapterTitle"] = row.Title, ["offset"] = savedOffset, ["completed"] = savedOffset >= content.Length, ["updatedAt"] = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            if (local != null)
            {
                var key = owner + ":" + book.Id;
                var before = view.localPositions.GetValueOrDefault(key);
                view.localPositions[key] = item;
                // Storing the returned task makes it the new tail, so the next write waits for
                // this one.
                return view.localWrites = view.SaveLocal(view.localWrites, local, item, key, before);
            }
            store?.Put(item);
            if (owner == view.Owner()) view.Sync();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Usually not awaited; a failure is reported only while the reader is valid and playback
        /// has not changed since the call.
        /// </summary>
        private async Task Remember()
        {
            var revision = playbackRevision;
            try { await Save(); }
            catch { if (Valid() && revision == playbackRevision) BusinessNotice.Status(note, "阅读记录保存失败，请点击停止朗读重试。"); }
        }
        /// <summary>
        /// Also controllable while waiting for the next chapter in auto mode, so reading can be
        /// stopped during that load.
        /// </summary>
        internal bool Controllable => Valid() && loaded >= 0 && (loaded == index || autoWaiting);
        internal void Command(int command)
        {
            if (!Controllable) return;
            var playing = aloud?.Running == true || autoWaiting;
            // Commands 13 and 47 always stop, 14 stops only while playing; each leaves the reader
            // paused.
            if ((command is 13 or 47 || (command == 14 && playing)))
            {
                Stop(true); paused = true; return;
            }
            // Commands 46 and 14 resume from the playback offset when not playing; other numbers
            // are ignored.
            if (command == 46 || command == 14) { if (!playing) _ = Start(true); }
        }
        internal void Warning(string message) => note.Text = message;
        private void Controls()
        {
            if (closed || Page.IsDisposed) return;
            view.MediaAvailabilityChanged?.Invoke();
            playPause.Text = aloud?.Running == true || autoWaiting ? "停止" : "朗读";
            // Disabled while a chapter loads or the shown chapter differs from index, except
            // during an auto wait, so playback can still be stopped.
            playPause.Enabled = loaded >= 0 && (loaded == index || autoWaiting) && (!loading || autoWaiting);
        }
        /// <summary>
        /// Raises generation and cancels the shared request so the pending LoadPage drops its
        /// result, then returns index to the shown chapter and restores its text, heading and
        /// buttons.
        /// </summary>
        private void CancelLoad()
        {
            if (!loading) return;
            view.generation++;
            view.request?.Cancel();
            loading = false;
            autoWaiting = false;
            if (loaded >= 0)
            {
                index = loaded;
                RenderBody();
                view.heading.Text = "阅读 · " + SourceName(origin) + " · " + book.Title + " · " + chapters[loaded].Title;
                previous.Enabled = index > 0;
                following.Enabled = index + 1 < chapters.Length;
            }
        }
        internal void Stop(bool remember)
        {
            // Raised first so pending callbacks see the stop and do nothing.
            playbackRevision++;
            aloud?.Stop();
            paused = false;
            autoWaiting = false;
            if (loading) { CancelLoad(); note.Text = "加载已取消，可重试。"; }
            else note.Text = "朗读已暂停。";
            Controls();
            // Remember is not awaited; the position is saved only if this chapter was read.
            if (remember && hasRead) Remember();
        }
        /// <summary>
        /// Loads chapter index through LoadPage with a custom loader that gets the body from the
        /// buffer and returns a synthetic ok. target is captured so later index changes cannot
        /// misplace the text. auto starts at offset 0; auto or startReading begins reading once
        /// loaded.
        /// </summary>
        internal async Task Chapter(bool auto, bool startReading = false)
        {
            if (!Valid()) return;
            playbackRevision++;
            var target = index;
            var chapter = chapters[target];
            var cache = view.Buffer(origin, book, chapters, target);
            NovelChapterBuffer.Body? prepared = null;
            var focus = view.focusRevision();
            loading = true;
            autoWaiting = auto || startReading;
            retry.Visible = false;
            Controls();
            previous.Enabled = index > 0;
            following.Enabled = index + 1 < chapters.Length;
            body.Items.Clear();
            view.heading.Text = "阅读 · " + SourceName(origin) + " · " + book.Title + " · " + chapter.Title;
            await view.LoadPage("", note, j =>
            {
                if (!Valid() || prepared == null) return;
                content = prepared.Text; paragraphs = prepared.Rows; offsets = prepared.Offsets; loaded = target; loading = false; autoWaiting = false; paused = false; hasRead = false;
                // Clamped into the text: resumeOffset 5000 on a 3000-character chapter gives 3000.
                savedOffset = Math.Clamp(auto ? 0 : resumeOffset, 0, content.Length);
                aloud?.LoadNormalized(content, savedOffset);
                RenderBody();
                note.Text = chapter.Title + "，点击正文开始朗读。";
                Controls();
                if (view.focusRevision() == focus && view.ContainsFocus) body.Focus();
                if (auto || startReading) _ = Start(true);
            }, () =>
            {
                loading = false;
                autoWaiting = false;
                aloud?.Stop();
                Controls();
                retry.Visible = true;
            }, custom: async ct =>
            {
                prepared = await cache.Get(target, ct);
                return JsonSerializer.SerializeToElement(new { ok = true });
            });
        }
        /// <summary>
        /// Selects the paragraph that contains savedOffset. Offsets [0,120,300] with 200 give
        /// BinarySearch -3; ~(-3) - 1 = 1, the paragraph starting at 120, while an exact 300 gives
        /// 2.
        /// </summary>
        private void RenderBody()
        {
            body.BeginUpdate();
            try
            {
                body.Items.Clear();
                body.Items.AddRange(paragraphs);
                if (paragraphs.Length > 0)
                {
                    var first = Array.BinarySearch(offsets, savedOffset);
                    if (first < 0) first = Math.Max(0, ~first - 1);
                    body.SelectedIndex = Math.Min(first, paragraphs.Length - 1);
                    body.TopIndex = body.SelectedIndex;
                }
            }
            finally { body.EndUpdate(); }
        }
        /// <summary>
        /// Stop runs before closed is set, so the position is still saved; later calls return at
        /// once.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            Stop(true);
            closed = true;
            accountTimer.Stop();
            accountTimer.Dispose();
            aloud?.Dispose();
        }
    }
}
