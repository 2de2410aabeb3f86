/*
 * Helpers for browsing media: episode numbering and list order, matching a favorite to its saved
 * play history, and keeping focus and list position steady while pages refresh.
 * EpisodeNavigationPolicy and FavoriteResume are plain lookups over lists the caller passes in.
 * FocusRetention counts user input in a revision number, so a late asynchronous result can check
 * through CanApply that nothing happened since it started before it moves focus.
 * ListViewportMemory saves the outgoing page's selection and scroll row by item identity whenever
 * a ListBox is refilled, and restores them when that page comes back. FocusRetentionSelfCheck runs
 * both classes on controls that are never shown.
 */
using System.Collections;
using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Win32;

namespace RenlaBex;

public static partial class EpisodeNavigationPolicy
{
    /// <summary>
    /// Maps a 1-based episode number to a list index. If any title carries a readable number, only
    /// an exact match counts. If no title does, position is used instead: with three untitled
    /// episodes, request 2 gives index 1 and request 4 gives -1. With titles "第1集" and "第3集",
    /// request 2 gives -1 rather than falling back to index 1.
    /// </summary>
    public static int FindSourceIndex(IReadOnlyList<Episode> episodes, int requestedNumber)
    {
        // Zero and negative requests never match, even a title that reads as 0.
        if (requestedNumber <= 0) return -1;
        bool labeled = false;
        for (int i = 0; i < episodes.Count; i++)
        {
            if (!TryReadNumber(episodes[i].Name, out int number)) continue;
            labeled = true;
            if (number == requestedNumber) return i;
        }
        // The positional fallback applies only when no episode title yielded a number.
        return labeled || requestedNumber > episodes.Count ? -1 : requestedNumber - 1;
    }
    /// <summary>
    /// The mapping is its own inverse. With count 5 and reversed order, display 0 is source 4 and
    /// source 4 is display 0. When not reversed, the index passes through unchanged.
    /// </summary>
    public static int SourceIndexFromDisplay(int displayIndex, int count, bool reversed) =>
        reversed ? count - 1 - displayIndex : displayIndex;
    public static int DisplayIndexFromSource(int sourceIndex, int count, bool reversed) =>
        reversed ? count - 1 - sourceIndex : sourceIndex;
    /// <summary>
    /// Tries the labeled form first, which can appear anywhere in the title, and then a title made
    /// only of digits. Leading zeros are dropped by the patterns, so "007" reads as 7. A digit run
    /// too large for int fails TryParse and counts as no number.
    /// </summary>
    private static bool TryReadNumber(string? title, out int number)
    {
        number = 0;
        string name = (title ?? "").Trim();
        Match match = LabeledNumberRegex().Match(name);
        if (!match.Success) match = PureNumberRegex().Match(name);
        return match.Success && int.TryParse(match.Groups[1].Value, out number);
    }
    // net48 has no [GeneratedRegex]: the two partial methods return regexes built once.
    private static readonly Regex LabeledNumber = new(@"第\s*0*(\d+)\s*(?:集|章|期|回|话|节)", RegexOptions.CultureInvariant);
    private static partial Regex LabeledNumberRegex();
    private static readonly Regex PureNumber = new(@"^0*(\d+)$", RegexOptions.CultureInvariant);
    private static partial Regex PureNumberRegex();
    private static partial Regex LabeledNumberRegex() => LabeledNumber;
    private static partial Regex PureNumberRegex() => PureNumber;
}

static class FavoriteResume
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    static string Text(string? value) => value?.Trim() ?? "";
    /// <summary>
    /// Compares two identities, preferring the secondary ids when both sides have one. Otherwise it
    /// falls back to the primary ids, which must both be non-empty after trimming. Blank on both
    /// sides therefore never counts as equal.
    /// </summary>
    static bool Ids(string id, string mid, string otherId, string otherMid)
    {
        string otherPrimary = Text(otherMid), otherSecondary = Text(otherId);
        return Text(mid).Length > 0 && otherPrimary.Length > 0
            ? Text(mid) == otherPrimary
            : Text(id).Length > 0 && otherSecondary.Length > 0 && Text(id) == otherSecondary;
    }
    /// <summary>
    /// For sources AudiobookHistory supports, a "radio" result is treated as an "album", so the two
    /// kinds compare equal.
    /// </summary>
    static string Kind(MusicSong song) => AudiobookHistory.Supports(song.Source) && song.ResultType == "radio" ? "album" : song.ResultType;
    internal static bool Collection(MusicSong? a, MusicSong? b) =>
        a != null && b != null && a.Source == b.Source && Kind(a) == Kind(b) && Ids(a.Id, a.Mid, b.Id, b.Mid);
    /// <summary>
    /// Decides whether a music history entry belongs to a favorite collection. A match comes either
    /// from the "album" object stored in the entry's context JSON, or, for album favorites only,
    /// from a row in its "results" array. That row must be the track named by the entry's detail
    /// URL and must carry the favorite's album ids.
    /// </summary>
    internal static bool Music(MusicSong favorite, PlayHistoryItem item)
    {
        if (!PlayHistoryHelper.IsMusicPlayHistoryItem(item) || favorite.Source != PlayHistoryHelper.ListenSource(item)) return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(item.MusicContextJson);
            JsonElement root = document.RootElement;
            if (root.TryGetProperty("album", out JsonElement album) && album.ValueKind == JsonValueKind.Object &&
                Collection(favorite, album.Deserialize<MusicSong>(Json))) return true;
            if (Kind(favorite) != "album") return false;
            string detail = PlayHistoryHelper.MusicIdentity(item.DetailUrl);
            if (detail.Length == 0) return false;
            if (root.TryGetProperty("results", out JsonElement results) && results.ValueKind == JsonValueKind.Array)
                foreach (JsonElement row in results.EnumerateArray())
                    if (row.Deserialize<MusicSong>(Json) is { } song && song.Source == favorite.Source &&
                        (song.Id == detail || song.Mid == detail) && Ids(favorite.Id, favorite.Mid, song.AlbumId, song.AlbumMid)) return true;
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        return false;
    }
    /// <summary>
    /// When several history rows match, the most recently updated one wins. The result is null when
    /// none match.
    /// </summary>
    internal static PlayHistoryItem? Music(MusicSong favorite, IEnumerable<PlayHistoryItem> rows) =>
        rows.Where(row => Music(favorite, row)).OrderByDescending(row => row.UpdatedAt).FirstOrDefault();
    internal static int SongIndex(IReadOnlyList<MusicSong> rows, MusicSong song)
    {
        for (int i = 0; i < rows.Count; i++) if (rows[i].Source == song.Source && Ids(rows[i].Id, rows[i].Mid, song.Id, song.Mid)) return i;
        return -1;
    }
    /// <summary>
    /// Finds the saved song named by a history entry's detail URL, matching on either of the song's
    /// two ids within the same listening source. The result is null if the URL yields no identity.
    /// </summary>
    internal static MusicSong? SavedSong(PlayHistoryItem history, IReadOnlyList<MusicSong> rows)
    {
        string id = PlayHistoryHelper.MusicIdentity(history.DetailUrl), source = PlayHistoryHelper.ListenSource(history);
        return id.Length == 0 ? null : rows.FirstOrDefault(row => row.Source == source && (row.Id == id || row.Mid == id));
    }
    /// <summary>
    /// Builds a comparison key from the normalized favorite URL: source, url and album, joined by
    /// newlines, with album empty when absent. Two detail URLs that normalize to the same query
    /// give the same key. The result is empty when VideoFavorite.Create rejects the input.
    /// </summary>
    internal static string VideoKey(string detail)
    {
        VideoFavorite? favorite = VideoFavorite.Create("作品", detail);
        if (favorite == null) return "";
        Dictionary<string, string> values = VideoFavorite.Query(new Uri(favorite.DetailUrl));
        return values["source"] + "\n" + values["url"] + "\n" + values.GetValueOrDefault("album", "");
    }
    /// <summary>
    /// Only non-music rows are considered, and an empty key matches nothing.
    /// </summary>
    internal static PlayHistoryItem? Video(string detail, IEnumerable<PlayHistoryItem> rows)
    {
        string key = VideoKey(detail);
        return key.Length == 0 ? null : rows.Where(row => !PlayHistoryHelper.IsMusicPlayHistoryItem(row) && VideoKey(row.DetailUrl) == key)
            .OrderByDescending(row => row.UpdatedAt).FirstOrDefault();
    }
}

// FocusRetention: tracks per-page focus retention with invalidation on user input
sealed class FocusRetention
{
    /// <summary>
    /// Raised on every watched input. An async request records this value, and CanApply refuses it
    /// once any input has changed it.
    /// </summary>
    long revision;
    readonly Func<Control, bool> windowIsActive;
    /// <summary>
    /// For each page, the last tab-stop control that received focus.
    /// </summary>
    readonly Dictionary<Control, Control> last = new();
    /// <summary>
    /// Keeps a control from being subscribed twice when Watch reaches it again through recursion or
    /// ControlAdded.
    /// </summary>
    readonly HashSet<Control> watched = new();
    internal FocusRetention(Func<Control, bool>? windowIsActive = null)
    {
        // By default a page counts as active when it is not on a form, or when its form is the
        // active form.
        this.windowIsActive = windowIsActive ??
            (page => page.FindForm() == null || Form.ActiveForm == page.FindForm());
    }
    internal long Revision => revision;
    internal void Invalidate() => revision++;
    internal void Clear() { last.Clear(); Invalidate(); }
    /// <summary>
    /// Subscribes a control and its whole subtree, including children added later, so that any
    /// input bumps the revision. Entering a tab-stop control also becomes the page's remembered
    /// focus target. On disposal the control is forgotten so a later Remembered call cannot return
    /// it.
    /// </summary>
    internal void Watch(Control control, Control? page = null)
    {
        if (!watched.Add(control)) return;
        // Entering also invalidates, because focus moving is itself a user action that a pending
        // completion must not override.
        control.Enter += (_, _) => { Invalidate(); if (page != null && control.TabStop) last[page] = control; };
        control.PreviewKeyDown += (_, _) => Invalidate();
        control.MouseDown += (_, _) => Invalidate();
        control.MouseWheel += (_, _) => Invalidate();
        if (control is TextBoxBase) control.TextChanged += (_, _) => Invalidate();
        control.ControlAdded += (_, e) => { if (e.Control != null) Watch(e.Control, page); };
        control.Disposed += (_, _) =>
        {
            watched.Remove(control);
            if (page != null && last.GetValueOrDefault(page) == control) last.Remove(page);
        };
        foreach (Control child in control.Controls) Watch(child, page);
    }
    internal Control? Remembered(Control page)
    {
        Control? control = last.GetValueOrDefault(page);
        // A remembered control is returned only while it is alive, still inside the page, visible
        // and enabled. Otherwise the result is null and the caller picks another target.
        return control is not { IsDisposed: false } || !page.Contains(control) || !control.Visible || !control.Enabled ? null : control;
    }
    /// <summary>
    /// Returns true only when a remembered control exists and Focus reports success.
    /// </summary>
    internal bool Restore(Control page) => Remembered(page)?.Focus() == true;
    /// <summary>
    /// A completion may act only if no input happened since it captured the revision and its page
    /// is still visible and active.
    /// </summary>
    internal bool CanApply(long request, Control page) =>
        request == revision && !page.IsDisposed && page.Visible && windowIsActive(page);
}

// ListViewportMemory: maintains list position memory and viewport while updating rows
sealed class ListViewportMemory
{
    /// <summary>
    /// Each remembered spot is stored both by identity key and by index, so it can be found after
    /// rows shift and still falls back to a position when the item is gone.
    /// </summary>
    sealed record Position(string Selected, int Index, string Top, int TopIndex);
    string current = "";
    Func<object, string> key = item => item.ToString() ?? "";
    readonly Dictionary<string, Position> pages = new();
    internal void Clear() { current = ""; pages.Clear(); }
    /// <summary>
    /// Refills the list for a context. It first saves the outgoing context's selection and top row,
    /// using the previous identity function, and only then switches to the new one. The saved spot
    /// for the incoming context is then restored by key, or by old index when the key is gone, or
    /// to fallback when nothing is saved.
    /// </summary>
    internal void Replace(ListBox list, string context, IEnumerable<object> values, int fallback = 0,
            Func<object, string>? identity = null, bool restorePosition = true)
    {
        if (list.Items.Count > 0 && current.Length > 0)
        {
            int selected = list.SelectedIndex, top = Math.Max(0, Math.Min(list.TopIndex, list.Items.Count - 1));
            pages[current] = new(selected < 0 ? "" : key(list.Items[selected]), selected, key(list.Items[top]), top);
            // Caps memory at 64 contexts by dropping one that is not current.
            if (pages.Count > 64) pages.Remove(pages.Keys.First(k => k != current));
        }
        bool sameContext = current == context;
        current = context; key = identity ?? (item => item.ToString() ?? "");
        object[] rows = values.ToArray();
        // An identical refill of the same context leaves the list untouched, so polling raises no
        // SelectedIndexChanged and keeps the scroll position.
        if (restorePosition && sameContext && list.Items.Cast<object>().SequenceEqual(rows)) return;
        pages.TryGetValue(context, out Position? position);
        if (!restorePosition) position = null;
        int Find(string value) => value.Length == 0 ? -1 : Array.FindIndex(rows, item => key(item) == value);
        int selection = position == null ? -1 : Find(position.Selected);
        // If the saved item vanished, its old index is used, and the result is clamped below. A
        // saved "no selection" of -1 also ends up clamped to row 0.
        if (selection < 0) selection = position?.Index ?? fallback;
        int topIndex = position == null ? 0 : Find(position.Top);
        if (topIndex < 0) topIndex = position?.TopIndex ?? 0;
        list.BeginUpdate();
        try
        {
            // Only rows that differ are overwritten, and the tail is trimmed, instead of clearing
            // the list, which keeps unchanged rows in place.
            for (int i = 0; i < rows.Length; i++)
                if (i >= list.Items.Count) list.Items.Add(rows[i]);
                else if (!Equals(list.Items[i], rows[i])) list.Items[i] = rows[i];
            while (list.Items.Count > rows.Length) list.Items.RemoveAt(list.Items.Count - 1);
            // Clamping keeps the indexes valid after rows were removed. For example, index 14 in a
            // 40-row list becomes 13 once the list shrinks to 14 rows.
            list.SelectedIndex = rows.Length == 0 ? -1 : Math.Clamp(selection, 0, rows.Length - 1);
            if (rows.Length != 0) list.TopIndex = Math.Clamp(topIndex, 0, rows.Length - 1);
        }
        finally { list.EndUpdate(); }
    }
}

// FocusRetentionSelfCheck: isolated self-test for focus and list memory
static class FocusRetentionSelfCheck
{
    /// <summary>
    /// Returns 0 when every check passes. The first failing check throws InvalidOperationException
    /// carrying its label.
    /// </summary>
    internal static int Run()
    {
        int checks = 0;
        void Check(bool value, string label) { if (!value) throw new InvalidOperationException(label); checks++; }
        using Panel page = new() { Size = new Size(600, 400) };
        using PresentationListBox list = new() { Size = new Size(480, 160) };
        TextBox edit = new() { Text = "输入草稿" };
        // Handles are created without showing a form, so everything runs detached from any window.
        page.Controls.Add(list); page.Controls.Add(edit); page.CreateControl(); list.CreateControl(); edit.CreateControl();
        ListViewportMemory memory = new();
        object[] values = Enumerable.Range(0, 40).Select(i => $"频道{i}").ToArray();
        memory.Replace(list, "channels", values);
        list.SelectedIndex = 14; list.TopIndex = 12;
        int topBeforePolling = list.TopIndex;
        int notifications = 0;
        list.SelectedIndexChanged += (_, _) => notifications++;
        // A fresh array with equal elements still passes the SequenceEqual test, so this takes the
        // early-return path.
        memory.Replace(list, "channels", values.ToArray());
        Check(list.SelectedIndex == 14 && list.TopIndex == topBeforePolling, "unchanged polling retains selection and viewport");
        Check(notifications == 0, "unchanged polling emits no selection reset");
        memory.Replace(list, "lines", new object[] { "播放", "线路1", "线路2" });
        list.SelectedIndex = 2;
        memory.Replace(list, "channels", values);
        // The channels position was saved when the list switched to "lines", so coming back
        // restores row 14 and the original top row.
        Check((string?)list.SelectedItem == "频道14" && list.TopIndex == topBeforePolling, "back restores parent selection and viewport");
        memory.Replace(list, "lines", new object[] { "播放", "线路1", "线路2" });
        Check(list.SelectedIndex == 2, "child page retains its own position");
        memory.Replace(list, "channels", values);
        object[] inserted = new object[] { "新频道" }.Concat(values).ToArray();
        // The new row shifts every item by one, but the saved keys find 频道14 at 15 and 频道12 at 13.
        memory.Replace(list, "channels", inserted);
        Check((string?)list.SelectedItem == "频道14", "identity survives insertion");
        Check((string?)list.Items[list.TopIndex] == "频道12", "viewport identity survives insertion");
        // The removed key cannot be found, so the old index 14 is reused and clamped.
        memory.Replace(list, "channels", inserted.Where(x => !Equals(x, "频道14")));
        Check(list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count, "deleted row has bounded fallback");
        memory.Replace(list, "empty", Array.Empty<object>());
        Check(list.SelectedIndex == -1 && list.Items.Count == 0, "empty list remains safe");
        memory.Replace(list, "channels", values);
        // The empty list was not saved on leaving, because saving needs at least one row, so the
        // channels spot survives.
        Check(list.SelectedIndex > 0, "empty child does not erase parent position");
        FocusRetention retention = new();
        retention.Watch(page, page);
        // Protected On* methods are called through Raise to simulate events without real input.
        Raise(edit, "OnEnter", EventArgs.Empty);
        Check(retention.Remembered(page) == edit, "remembers actual editor rather than first control");
        long beforeTyping = retention.Revision;
        edit.Text = "继续输入";
        Check(beforeTyping != retention.Revision, "typing invalidates late search focus");
        beforeTyping = retention.Revision;
        Raise(list, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Down));
        Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Down));
        Check(beforeTyping != retention.Revision, "keyboard browsing invalidates late focus");
        beforeTyping = retention.Revision;
        Raise(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 4, 4, 0));
        Check(beforeTyping != retention.Revision, "mouse browsing invalidates late focus");
        beforeTyping = retention.Revision; retention.Invalidate();
        Check(!retention.CanApply(beforeTyping, page), "stale completion cannot focus");
        edit.Enabled = false;
        Check(retention.Remembered(page) == null, "disabled return target rejected");
        edit.Enabled = true;
        Button next = new() { Text = "后加入的控件" };
        page.Controls.Add(next);
        Raise(next, "OnEnter", EventArgs.Empty);
        Check(retention.Remembered(page) == next, "new controls participate in memory");
        next.Dispose();
        Check(retention.Remembered(page) == null, "disposed return target rejected");
        Check(edit.Text == "继续输入", "focus memory leaves draft intact");
        using Panel formPage = new(); TextBox formEdit = new();
        formPage.Controls.Add(formEdit);
        FocusRetention formRetention = new();
        long request = -1;
        // The Enter handler runs after PreviewKeyDown has already invalidated, so the revision it
        // captures stays current.
        formEdit.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; request = formRetention.Revision; } };
        formRetention.Watch(formPage, formPage);
        Raise(formEdit, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Enter));
        Raise(formEdit, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Check(request == formRetention.Revision, "submit Enter cannot invalidate its own search completion");
        // formPage has no form, so the default activity test passes.
        Check(formRetention.CanApply(request, formPage), "active explicit search may originate from a closed dialog or navigation");
        Raise(formEdit, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Down));
        Raise(formEdit, "OnKeyDown", new KeyEventArgs(Keys.Down));
        Check(!formRetention.CanApply(request, formPage), "later keyboard history browsing cancels completion focus");
        Console.WriteLine($"PASS focus retention: {checks} checks; isolated controls, no main window/network/user data.");
        return 0;
    }
    /// <summary>
    /// Invokes a protected, non-public instance method of Control by name with a single argument. A
    /// wrong name fails on the null method.
    /// </summary>
    internal static void Raise(Control control, string name, object args) => typeof(Control).GetMethod(name,
        BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new[] { args });
}
