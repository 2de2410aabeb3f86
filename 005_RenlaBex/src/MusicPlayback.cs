/*
 * Turns a JSON record of a played item into a playlist key and title, and provides a modal dialog
 * where the user reorders keyed items by moving the selected one. The dialog checks a
 * caller-supplied predicate twice a second and closes as cancelled once it turns false. After an
 * OK result the caller reads the new key order from Order.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace RenlaBex;

internal sealed record PlaylistHistory(string Key, string Title)
{
    /// <summary>
    /// Yields the trimmed string only when the property exists and is a JSON string; missing, null
    /// or non-string values all become empty, so callers test Length rather than null.
    /// </summary>
    private static string Text(JsonElement node, string name)
        => node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? "" : "";

    /// <summary>
    /// Returns the first non-empty argument; with a literal fallback last, as in the title lookups,
    /// the result is never empty.
    /// </summary>
    private static string First(params string[] values) => values.FirstOrDefault(value => value.Length > 0) ?? "";

    internal static PlaylistHistory? From(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = document.RootElement;

            // A personal playlist id wins over the album branch; e.g. {"personalPlaylistId":" 42
            // "} with no name or keyword gives key playlist|personal|42 and the fixed fallback
            // title.
            var personalId = Text(root, "personalPlaylistId");
            if (personalId.Length > 0)
                return new("playlist|personal|" + personalId, First(Text(root, "personalPlaylistName"), Text(root, "keyword"), "歌单"));

            if (!root.TryGetProperty("album", out var album) || album.ValueKind != JsonValueKind.Object) return null;
            if (Text(album, "resultType") != "playlist") return null;
            // The album's own source and id come first, falling back to the root source and the
            // album mid; a null result unless both end up non-empty.
            var source = First(Text(album, "source"), Text(root, "source"));
            var id = First(Text(album, "id"), Text(album, "mid"));
            if (source.Length == 0 || id.Length == 0) return null;
            return new("playlist|" + MusicClient.NormalizeMusicSource(source) + "|" + id,
                First(Text(album, "name"), Text(root, "keyword"), "歌单"));
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an unrecognized record, returning null instead of
            // throwing.
            return null;
        }
    }
}

internal sealed class PlaylistOrderForm : CommandKeyForm
{
    internal sealed record Item(string Key, string Label)
    {
        public override string ToString() => Label;
    }

    private readonly ListBox _list;
    private readonly System.Windows.Forms.Timer _guard = new() { Interval = 500 };
    /// <summary>
    /// It reflects the list's current order after any moves, not the order passed to the
    /// constructor.
    /// </summary>
    internal string[] Order => _list.Items.Cast<Item>().Select(x => x.Key).ToArray();

    internal PlaylistOrderForm(string title, IEnumerable<Item> items, Func<bool> current)
    {
        Text = title;
        _list = new ListBox { Dock = DockStyle.Fill, AccessibleName = "自定义排序列表" };
        _list.Items.AddRange(items.Cast<object>().ToArray());
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        void Button(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            buttons.Controls.Add(button);
        }
        Button("上移", () => MoveItem(-1));
        Button("下移", () => MoveItem(1));
        // Offsets of plus or minus the item count always clamp to the first or last position in
        // MoveItem.
        Button("移到最前", () => MoveItem(-_list.Items.Count));
        Button("移到最后", () => MoveItem(_list.Items.Count));
        var save = new Button { Text = "保存排序", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(save); buttons.Controls.Add(cancel); CancelButton = cancel;
        Controls.Add(_list); Controls.Add(buttons); Width = 580; Height = 480; StartPosition = FormStartPosition.CenterParent;
        // Once the caller's predicate reports false, the dialog closes with Cancel so the caller
        // does not act on Order.
        _guard.Tick += (_, _) => { if (!current()) { DialogResult = DialogResult.Cancel; Close(); } };
        Shown += (_, _) => { _guard.Start(); _list.Focus(); };
        FormClosed += (_, _) => _guard.Stop();
    }

    private void MoveItem(int offset)
    {
        var index = _list.SelectedIndex;
        if (index < 0) return;
        // With five items at index 1, the top button passes -5, giving Math.Clamp(-4, 0, 4) = 0;
        // an item already at the edge is removed and reinserted in place.
        var target = Math.Clamp(index + offset, 0, _list.Items.Count - 1);
        var item = _list.Items[index]!;
        // Redraw is suppressed between the remove and insert, and the finally makes drawing resume
        // if either throws.
        _list.BeginUpdate();
        try
        {
            _list.Items.RemoveAt(index);
            _list.Items.Insert(target, item);
            _list.SelectedIndex = target;
        }
        finally { _list.EndUpdate(); }
        _list.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _guard.Dispose();
        base.Dispose(disposing);
    }
}
