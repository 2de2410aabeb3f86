/*
 * Keeps a validated configuration of contact entries, plus an optional agreement, for WinForms
 * screens. It starts from a cached JSON file in the data directory and falls back to an empty
 * default. Refreshes fetch new JSON through the injected delegate and run it through the same
 * strict Parse. An accepted result is written to the cache through a temporary file, swapped into
 * memory, and announced through Changed. Observe and Panel attach forms to Changed and poll
 * RefreshAsync on a five-second timer, and RefreshAsync throttles and merges overlapping calls
 * through _running, _lastAttempt and _refreshTask.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace RenlaBex;

internal sealed class CustomerSupport
{
    /// <summary>
    /// Fallback configuration with no items and no agreement, so Parse accepts it without the
    /// managed flag.
    /// </summary>
    internal const string DefaultJson = """{"items":[]}""";
    private readonly string _file;
    private readonly Func<Task<string>> _fetch;
    /// <summary>
    /// Task of the refresh in progress or the last one started; throttled callers get this task
    /// back instead of a new fetch.
    /// </summary>
    private Task _refreshTask = Task.CompletedTask;
    private string _json = DefaultJson;
    private Entry[] _entries;
    /// <summary>
    /// Starts at -10000 ms so the first RefreshAsync passes the 4500 ms throttle even when
    /// TickCount64 is small: with now at 1000, 1000 - (-10000) = 11000, which is at least 4500.
    /// </summary>
    private long _lastAttempt = -10_000;
    private bool _running;
    /// <summary>
    /// Reset to false when each attempt begins and set true only after the fetched JSON parses, so
    /// it describes the latest attempt only.
    /// </summary>
    internal bool LastRefreshSucceeded { get; private set; }
    /// <summary>
    /// Re-parses the active JSON on every read rather than caching the record.
    /// </summary>
    internal Agreement CurrentAgreement => ParseAgreement(_json);
    private event Action Changed;
    /// <summary>
    /// An empty link means no link. Otherwise the link must be http or https to the pattern's host
    /// and path, with a query and no fragment. Each parameter must be an allowed name, appear once,
    /// and decode to a non-empty value without control characters. The link needs a k made of
    /// letters, digits, underscore or hyphen. If group_code is present it must equal number, so
    /// "qr?k=Ab_1&amp;group_code=12345" passes only for number "12345".
    /// </summary>
    internal static bool ValidGroupLink(string link, string number)
    {
        if (link.Length == 0) return true;
        if (link.Length > 2048 || link.Any(c => c is <= ' ' or '\u007f' or '\\')) return false;
        var matched = Regex.Match(link,
            @"^https?://(?i:qm\.qq\.com)/cgi-bin/qm/qr\?([^#]+)$",
            RegexOptions.CultureInvariant);
        if (!matched.Success) return false;
        var values = new Dictionary<string, string>();
        foreach (string pair in matched.Groups[1].Value.Split('&'))
        {
            string[] pieces = pair.Split('=', 2);
            // Rejects a percent sign not followed by two hex digits before any unescaping, and
            // rejects a pair with no '='.
            if (pieces.Length != 2 || Regex.IsMatch(pieces[1], "%(?![0-9A-Fa-f]{2})"))
                return false;
            string text = Uri.UnescapeDataString(pieces[1]);
            bool allowed = pieces[0] is "_wv" or "k" or "authKey" or "noverify" or "group_code" or "jump_from";
            if (!allowed || !values.TryAdd(pieces[0], text) ||
                text.Length == 0 || text.Any(c => c <= ' ' || c == '\u007f'))
                return false;
        }
        return values.TryGetValue("k", out string key) &&
            Regex.IsMatch(key, @"\A[A-Za-z0-9_-]+\z") &&
            (!values.TryGetValue("group_code", out string qq) || qq == number);
    }
    /// <summary>
    /// An empty link is accepted. Otherwise the link must be at most 2048 UTF-8 bytes with no
    /// whitespace, control characters or backslash, and must be an absolute https URI with a host,
    /// no user info and a port other than zero.
    /// </summary>
    internal static bool ValidCustomLink(string link)
    {
        if (link.Length == 0) return true;
        return Encoding.UTF8.GetByteCount(link) <= 2048 && !link.Any(c => c <= ' ' || c == '\u007f' || c == '\\') &&
            Uri.TryCreate(link, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps &&
            !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo) && uri.Port != 0;
    }
    /// <summary>
    /// Returns null when agreement is missing or JSON null. A present agreement requires the root
    /// "managed" to be true, a title of at most 240 UTF-8 bytes without control characters, and
    /// content of at most 24000 bytes that may contain only newline and tab among control
    /// characters.
    /// </summary>
    internal static Agreement ParseAgreement(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (!root.TryGetProperty("agreement", out var element) || element.ValueKind == JsonValueKind.Null)
            return null;
        if (!root.TryGetProperty("managed", out var managed) ||
            managed.ValueKind != JsonValueKind.True)
            throw new InvalidDataException("协议未由管理端发布");

        string title = element.GetProperty("title").GetString();
        string content = element.GetProperty("content").GetString();
        if (string.IsNullOrWhiteSpace(title) ||
            Encoding.UTF8.GetByteCount(title) > 240 || title.Any(c => c is < ' ' or '\u007f') ||
            string.IsNullOrWhiteSpace(content) ||
            Encoding.UTF8.GetByteCount(content) > 24000 ||
            content.Any(c => c is (< ' ' and not '\n' and not '\t') or '\u007f'))
            throw new InvalidDataException("协议内容无效");
        return new Agreement(title, content);
    }

    /// <summary>
    /// The size cap is checked before any JSON parsing. The agreement is validated and its result
    /// discarded. The first invalid item throws, so one bad entry rejects the whole configuration
    /// and the caller keeps the previous one.
    /// </summary>
    internal static Entry[] Parse(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > 65536)
            throw new InvalidDataException("客服配置过大");
        ParseAgreement(json);
        using var document = JsonDocument.Parse(json);
        var items = document.RootElement.GetProperty("items");
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 20)
            throw new InvalidDataException("客服列表无效");
        // An empty item list is allowed without the managed flag, which is how DefaultJson passes.
        if (items.GetArrayLength() > 0 &&
            (!document.RootElement.TryGetProperty("managed", out var managed) ||
             managed.ValueKind != JsonValueKind.True))
            throw new InvalidDataException("客服配置未由管理端发布");
        var ids = new HashSet<string>();
        var entries = new List<Entry>();
        foreach (JsonElement item in items.EnumerateArray())
        {
            string id = item.GetProperty("id").GetString();
            string title = item.GetProperty("title").GetString();
            string kind = item.GetProperty("kind").GetString();
            string number = item.GetProperty("number").GetString();
            var placements = item.GetProperty("placements").EnumerateArray()
                .Select(p => p.GetString()).ToArray();
            // link is read only for kind "custom" and groupLink only for kind "group"; other kinds
            // get "" for both.
            string customLink = kind == "custom" && item.TryGetProperty("link", out var link)
                ? link.GetString() : "";
            string groupLink = kind == "group" && item.TryGetProperty("groupLink", out var group)
                ? group.GetString() : "";
            // A missing copyLabel becomes "", while an explicit JSON null yields null through ?.
            // and is rejected just below.
            string copyLabel = item.TryGetProperty("copyLabel", out var copyLabelElement)
                ? copyLabelElement.GetString()?.Trim() : "";
            if (copyLabel == null || Encoding.UTF8.GetByteCount(copyLabel) > 240 ||
                copyLabel.Any(c => c < ' ' || c == '\u007f'))
                throw new InvalidDataException("复制按钮文字无效");
            // Non-custom numbers need 5 to 12 digits with no leading zero: "10001" passes and
            // "0123" fails. ids.Add also rejects a repeated id.
            if (!Regex.IsMatch(id ?? "", "^[a-zA-Z0-9_-]{1,64}$") || !ids.Add(id!) ||
                string.IsNullOrWhiteSpace(title) ||
                Encoding.UTF8.GetByteCount(title) > 240 || title.Any(c => c < ' ' || c == '\u007f') ||
                (kind != "qq" && kind != "group" && kind != "custom") ||
                (kind != "custom" &&
                 !Regex.IsMatch(number ?? "", "^[1-9][0-9]{4,11}$")) || placements.Length is < 1 or > 5 ||
                placements.Distinct().Count() != placements.Length ||
                placements.Any(p => p is not ("about" or "vip_required" or "agreement" or "update" or "user_center")))
                throw new InvalidDataException("客服条目无效");
            if (kind == "custom")
            {
                // For custom entries, number holds free text of up to 2048 bytes instead of
                // digits.
                if (string.IsNullOrWhiteSpace(number) || Encoding.UTF8.GetByteCount(number) > 2048 ||
                    number.Any(c => c < ' ' || c == '\u007f') || customLink == null || !ValidCustomLink(customLink))
                    throw new InvalidDataException("自定义联系入口无效");
            }
            if (kind == "group" && (groupLink == null || !ValidGroupLink(groupLink, number)))
                throw new InvalidDataException("QQ群邀请链接无效");
            entries.Add(new Entry(id, title, kind, number, placements, customLink, copyLabel, groupLink));
        }
        return entries.ToArray();
    }
    /// <summary>
    /// The cache is read only if it is not a reparse point and is at most 65536 bytes. Any read or
    /// validation error is swallowed and DefaultJson stays in place.
    /// </summary>
    internal CustomerSupport(string dataDir, Func<Task<string>> fetch)
    {
        _file = Path.Combine(dataDir, "customer_support.json");
        _fetch = fetch;
        try
        {
            if (File.Exists(_file) && (File.GetAttributes(_file) & FileAttributes.ReparsePoint) == 0 &&
                new FileInfo(_file).Length <= 65536)
            {
                string text = File.ReadAllText(_file, Encoding.UTF8);
                // Validating before assigning keeps a corrupt cache from ever replacing the
                // default.
                Parse(text);
                _json = text;
            }
        }
        catch { }
        _entries = Parse(_json);
    }
    /// <summary>
    /// Builds a new array on each call, keeping configuration order.
    /// </summary>
    internal Entry[] Entries(string placement) => _entries.Where(e => e.Placements.Contains(placement)).ToArray();

    /// <summary>
    /// Clearing _lastAttempt skips the time throttle but not _running, so during an in-flight
    /// refresh the current task is returned.
    /// </summary>
    internal Task RefreshAgreementAsync()
    {
        _lastAttempt = -10_000;
        return RefreshAsync();
    }

    /// <summary>
    /// Throttle example: after a start at 10000 ms, a call at 13000 ms gives 3000 &lt; 4500 and
    /// returns the earlier task. The 5000 ms timers are longer than 4500 ms, so each tick can start
    /// a fetch.
    /// </summary>
    internal Task RefreshAsync()
    {
        long now = Environment.TickCount64;
        if (_running || now - _lastAttempt < 4_500) return _refreshTask;
        _running = true;
        _lastAttempt = now;
        return _refreshTask = RefreshCoreAsync();
    }

    /// <summary>
    /// The file write happens before the in-memory swap, and file errors are swallowed, so memory
    /// still updates when the cache cannot be written or is a reparse point. The unique temporary
    /// name followed by an overwriting Move keeps the cache file from being left half-written, and
    /// the finally block removes any leftover temporary file.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        LastRefreshSucceeded = false;
        try
        {
            string json = await _fetch();
            Entry[] entries = Parse(json);
            LastRefreshSucceeded = true;
            // An unchanged text counts as success but skips the write and Changed.
            if (json == _json) return;
            await Task.Run(() =>
            {
                string temporary = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    if (File.Exists(_file) &&
                        (File.GetAttributes(_file) & FileAttributes.ReparsePoint) != 0) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                    File.WriteAllText(temporary, json, new UTF8Encoding(false));
                    File.Move(temporary, _file, true);
                }
                catch { }
                finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
            });
            _json = json;
            _entries = entries;
            Changed?.Invoke();
        }
        catch
        {
            // Last verified configuration remains active.
        }
        finally { _running = false; }
    }
    /// <summary>
    /// Calls changed once at once so the caller starts from the current state. Polling begins at
    /// Shown, runs only while the owner is visible, and the subscription and timer are released
    /// when the owner is disposed.
    /// </summary>
    internal void Observe(Form owner, Action changed)
    {
        changed();
        Changed += changed;
        var timer = new Timer { Interval = 5_000 };
        timer.Tick += async (_, _) => { if (owner.Visible) await RefreshAsync(); };
        owner.Shown += async (_, _) => { timer.Start(); await RefreshAsync(); };
        owner.Disposed += (_, _) => { Changed -= changed; timer.Stop(); timer.Dispose(); };
    }

    /// <summary>
    /// Update rebuilds the rows from Entries(placement). Controls are reused by the names
    /// "id:description", "id:open" and "id:copy", so buttons and their handlers survive refreshes.
    /// Leftover controls are removed and disposed.
    /// </summary>
    internal Control Panel(Form owner, string placement, Action<Entry> open, Action<Entry> copy,
        Action<Control> style)
    {
        var panel = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Top, AutoSize = true,
            TabStop = false };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        void Update()
        {
            if (panel.IsDisposed) return;
            // Saves the focused child's name so focus can return to it after the rebuild.
            string focused = panel.Controls.Cast<Control>().FirstOrDefault(c => c.ContainsFocus)?.Name;
            panel.SuspendLayout();
            var previous = panel.Controls.Cast<Control>().ToDictionary(c => c.Name);
            // Removing each reused control from the dictionary leaves only stale ones in it for
            // disposal below.
            static Control Reuse(string name, Func<Control> create, ref Dictionary<string, Control> controls)
            { if (controls.Remove(name, out Control c)) return c; c = create(); c.Name = name; return c; }
            var wanted = new List<Control>();
            int tab = 0;
            foreach (Entry entry in Entries(placement))
            {
                // A custom entry without a link gets a non-focusable label showing its title
                // instead of an open button; its copy button is still added.
                if (entry.Kind == "custom" && entry.Link.Length == 0)
                {
                    var description = (Label)Reuse(entry.Id + ":description", () => new Label(), ref previous);
                    description.Text = description.AccessibleName = entry.Title;
                    description.AccessibleRole = AccessibleRole.StaticText;
                    description.UseMnemonic = false;
                    description.AutoSize = true;
                    description.Dock = DockStyle.Fill;
                    description.TabStop = false;
                    description.TabIndex = tab++;
                    description.Margin = new Padding(0, 6, 0, 0);
                    wanted.Add(description);
                }
                foreach (var action in new[] { (Suffix: ":open", Title: entry.Title, Action: open),
                    (Suffix: ":copy", Title: entry.CopyLabel, Action: copy) })
                {
                    if (entry.Kind == "custom" && action.Suffix == ":open" && entry.Link.Length == 0) continue;
                    var item = (Button)Reuse(entry.Id + action.Suffix, () =>
                    {
                        var created = new Button();
                        // Reads Tag at click time, so a reused button acts on the latest Entry
                        // record rather than the one present when it was created.
                        created.Click += (_, _) => action.Action((Entry)created.Tag);
                        return created;
                    }, ref previous);
                    item.Tag = entry;
                    item.Text = item.AccessibleName = action.Title;
                    item.AccessibleRole = AccessibleRole.PushButton;
                    item.TabStop = true;
                    item.TabIndex = tab++;
                    item.AutoSize = true;
                    item.Dock = DockStyle.Fill;
                    item.MinimumSize = new Size(0, 36);
                    item.Padding = new Padding(8, 4, 8, 4);
                    item.Margin = new Padding(0, 6, 0, 0);
                    wanted.Add(item);
                }
            }
            foreach (Control stale in previous.Values)
            { panel.Controls.Remove(stale); stale.Dispose(); }
            panel.RowCount = wanted.Count;
            for (int row = 0; row < wanted.Count; row++)
            {
                Control child = wanted[row];
                // New controls are added at their row, and existing ones are moved with
                // SetCellPosition so their order follows the wanted order.
                if (child.Parent != panel) panel.Controls.Add(child, 0, row);
                else panel.SetCellPosition(child, new TableLayoutPanelCellPosition(0, row));
            }
            style(panel);
            panel.ResumeLayout(true);
            if (focused != null)
            {
                // If the focused control was removed, focus moves to the first button, and failing
                // that the owner selects the next control after the panel.
                Control match = panel.Controls[focused] ?? panel.Controls.Cast<Control>()
                    .FirstOrDefault(c => c is Button);
                if (match != null)
                    match.Focus();
                else
                    owner.SelectNextControl(panel, true, true, true, true);
            }
        }
        Update();
        Changed += Update;
        // Each panel has its own timer and refreshes only while both the owner and the panel are
        // visible.
        var timer = new Timer { Interval = 5_000 };
        timer.Tick += async (_, _) =>
        {
            if (owner.Visible && panel.Visible) await RefreshAsync();
        };
        owner.Shown += async (_, _) => { timer.Start(); await RefreshAsync(); };
        panel.Disposed += (_, _) => { Changed -= Update; timer.Stop(); timer.Dispose(); };
        return panel;
    }
    internal sealed record Entry(string Id, string Title, string Kind, string Number,
        string[] Placements, string CustomLink = "", string CopyTitle = "", string GroupLink = "")
    {
        /// <summary>
        /// A blank CopyTitle falls back to a label chosen by Kind, with custom entries using their
        /// Title.
        /// </summary>
        internal string CopyLabel => string.IsNullOrWhiteSpace(CopyTitle)
            ? Kind == "custom" ? "复制" + Title : Kind == "group" ? "复制QQ群" : "复制我的QQ号"
            : CopyTitle;
        /// <summary>
        /// Custom and group entries return their stored link; any other kind builds a custom-scheme
        /// URI that embeds the digits-only Number in its actionParams.
        /// </summary>
        internal string Link => Kind == "custom" ? CustomLink
            : Kind == "group" ? GroupLink
            : "tencent://ntqq-open?subCmd=profile&action=openMiniBuddyProfile&actionParams={\"uin\":\"" +
              Number + "\",\"sourceType\":\"QrCodeShareBuddyLink\"}";
    }
    internal sealed record Agreement(string Title, string Content);
}
