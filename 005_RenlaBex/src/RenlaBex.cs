/*
 * Keeps the clock-timer state in one JSON file and turns date scopes into ranges for filtering
 * finished entries. ClockTimerStore loads and checks the file once and hands out copies. Edits go
 * through Change (plus InitializeSync and Accept), which work on a deep-cloned snapshot, save it
 * atomically and only then swap the in-memory state. Project and view choices are only buffered in
 * a pending selection and saved by a 200 ms one-shot timer. ClockTimerDateFilter maps a scope
 * index to a ClockTimerDateRange, whose Contains tests a Unix-millisecond end time by its calendar
 * date in a given zone.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenlaBex;

public sealed class ClockTimerStore
{
    private readonly string path;
    private readonly object writeGate = new();
    private readonly object selectionGate = new();
    /// <summary>
    /// Replaced as a whole only after a successful save, so readers take one local reference and
    /// never see a half-applied edit.
    /// </summary>
    private volatile ClockTimerState state;
    /// <summary>
    /// Choices not yet written to disk; Catalog and ViewChoice read it first so the UI reflects a
    /// choice before its save completes.
    /// </summary>
    private volatile Selection? pendingSelection;
    /// <summary>
    /// Created lazily on the first selection and reused for every later one.
    /// </summary>
    private System.Threading.Timer? selectionSave;
    public event Action? Changed;
    /// <summary>
    /// Set when saving the current pending selection fails; cleared by a new selection or by a
    /// successful save of that selection.
    /// </summary>
    public string SelectionError { get; private set; } = "";

    /// <summary>
    /// A missing file yields a default state. A file that deserializes to null, or has an
    /// unsupported Version or a Sounds length other than 3, throws IOException and the file is left
    /// untouched. An out-of-range UiSection is reset to 0 rather than rejected.
    /// </summary>
    public ClockTimerStore(string path)
    {
        this.path = path;
        state = File.Exists(path)
            ? JsonSerializer.Deserialize<ClockTimerState>(File.ReadAllText(path)) ?? throw new IOException("计时数据为空。")
            : new ClockTimerState();
        if (state.UiSection is < 0 or > 2) state.UiSection = 0;
        if (state.Version != 1 || state.Sounds.Length != 3)
            throw new IOException("计时数据版本不支持，已保留原文件。");
    }

    /// <summary>
    /// A serialize and deserialize round trip gives a deep copy, so the caller can mutate it freely
    /// without touching the stored state.
    /// </summary>
    public ClockTimerState Snapshot()
        => JsonSerializer.Deserialize<ClockTimerState>(JsonSerializer.Serialize(state))!;

    public ClockTimerRun? Current => state.Run is { } run ? run with { } : null;
    public int HistoryCount => state.History.Count;
    public int AlertMode => state.AlertMode;
    public string[] Sounds => (string[])state.Sounds.Clone();
    public JsonObject Clock => (JsonObject)state.Clock.DeepClone();
    /// <summary>
    /// The pending project wins only while it still exists in the saved list; otherwise the saved
    /// selection is returned. Down always comes from the pending value when there is one.
    /// </summary>
    public (ClockTimerProject[] Projects, string Selected, bool Down) Catalog
    {
        get
        {
            var current = state;
            var selected = pendingSelection;
            return (current.Projects.ToArray(),
                selected is not null && current.Projects.Any(p => p.Id == selected.Selected)
                    ? selected.Selected : current.Selected,
                selected?.Down ?? current.Down);
        }
    }
    public (int Section, bool Quick, bool Minutes) ViewChoice
    {
        get
        {
            var current = state;
            var selected = pendingSelection;
            return (selected?.Section ?? current.UiSection,
                selected?.Quick ?? current.QuickEntry,
                selected?.Minutes ?? current.QuickMinutes);
        }
    }

    /// <summary>
    /// A null project keeps the pending or saved one, and a null direction keeps the current one. A
    /// named project must exist in the saved list or IOException is thrown. The other view fields
    /// are copied from the pending selection, or from the state when nothing is pending.
    /// </summary>
    public void Select(string? selected, bool? down)
    {
        lock (selectionGate)
        {
            var current = pendingSelection;
            var next = state;
            var target = selected ?? current?.Selected ?? next.Selected;
            if (selected is not null && !next.Projects.Any(p => p.Id == target))
                throw new IOException("项目已删除，请重新选择。");
            pendingSelection = current is null
                ? new Selection(target, down ?? next.Down, next.UiSection,
                    next.QuickEntry, next.QuickMinutes)
                : new Selection(target, down ?? current.Down, current.Section,
                    current.Quick, current.Minutes);
            QueueSelection();
        }
    }

    /// <summary>
    /// Each null argument falls back to the pending value, then to the saved one. For example,
    /// SelectUi(1, null, null) changes only the section. The range check runs before taking the
    /// lock.
    /// </summary>
    public void SelectUi(int? section, bool? quick, bool? minutes)
    {
        if (section is < 0 or > 2) throw new ArgumentException("时钟页面无效");
        lock (selectionGate)
        {
            var current = pendingSelection;
            var next = state;
            pendingSelection = new Selection(
                current?.Selected ?? next.Selected, current?.Down ?? next.Down,
                section ?? current?.Section ?? next.UiSection,
                quick ?? current?.Quick ?? next.QuickEntry,
                minutes ?? current?.Minutes ?? next.QuickMinutes);
            QueueSelection();
        }
    }

    /// <summary>
    /// Change(200, Infinite) restarts a one-shot countdown, so calls within 200 ms of each other
    /// coalesce into one save. Exceptions from the callback are swallowed; a failure shows up only
    /// through SelectionError.
    /// </summary>
    private void QueueSelection()
    {
        SelectionError = "";
        if (selectionSave is null) selectionSave = new System.Threading.Timer(_ =>
        {
            try { FlushSelection(); } catch { }
        });
        selectionSave.Change(200, Timeout.Infinite);
    }

    /// <summary>
    /// A project deleted since it was chosen is not copied back. Direction and view fields are
    /// always copied.
    /// </summary>
    private static void ApplySelection(ClockTimerState next, Selection? selection)
    {
        if (selection is null) return;
        if (next.Projects.Any(project => project.Id == selection.Selected))
            next.Selected = selection.Selected;
        next.Down = selection.Down;
        next.UiSection = selection.Section;
        next.QuickEntry = selection.Quick;
        next.QuickMinutes = selection.Minutes;
    }

    /// <summary>
    /// An empty change is enough, because Change itself folds in the pending selection.
    /// </summary>
    public void FlushSelection()
    {
        lock (writeGate) if (pendingSelection is not null) Change(_ => { });
    }

    /// <summary>
    /// Steps, all under writeGate: capture the pending selection, clone the state, apply the
    /// selection, then the caller's edit, record the sync diff, and save. The selection is cleared
    /// only if no newer one arrived meanwhile (reference check), so a choice made during the save
    /// survives for the next flush. On failure the exception is rethrown and Changed is not raised;
    /// on success Changed fires after the lock is released.
    /// </summary>
    public void Change(Action<ClockTimerState> change)
    {
        lock (writeGate)
        {
            var selection = pendingSelection;
            var next = Snapshot();
            ApplySelection(next, selection);
            change(next);
            if (next.Sync is not null)
                ClockSyncState.Capture(next.Sync, ClockSyncState.Wire(state), ClockSyncState.Wire(next));
            try { Save(next); }
            catch
            {
                lock (selectionGate)
                {
                    if (selection is not null && ReferenceEquals(selection, pendingSelection))
                        SelectionError = "计时选择保存失败，请重新选择后重试。";
                }
                throw;
            }
            lock (selectionGate) if (ReferenceEquals(selection, pendingSelection))
            {
                pendingSelection = null;
                SelectionError = "";
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Does nothing once sync exists. Otherwise the wire form of the current state is captured
    /// against an empty object as the previous side.
    /// </summary>
    public void InitializeSync()
    {
        lock (writeGate)
        {
            if (state.Sync is not null) return;
            var next = Snapshot();
            next.Sync = ClockSyncState.Empty();
            ClockSyncState.Capture(next.Sync,
                new JsonObject(), ClockSyncState.Wire(next));
            Save(next);
        }
    }

    /// <summary>
    /// Also true while sync has never been initialized.
    /// </summary>
    public bool HasPendingSync => state.Sync is null
        || state.Sync["pending"]!.AsArray().Count > 0;

    public JsonObject SyncRequest()
    {
        lock (writeGate)
        {
            // writeGate is a Monitor lock and is reentrant, so the nested lock inside
            // InitializeSync does not deadlock.
            InitializeSync();
            return ClockSyncState.Request(state.Sync!);
        }
    }

    /// <summary>
    /// Unlike Change, this neither folds in a pending selection nor raises Changed.
    /// </summary>
    public void Accept(JsonObject request, JsonObject reply)
    {
        lock (writeGate)
        {
            var next = Snapshot();
            ClockSyncState.Accept(next, request, reply);
            Save(next);
        }
    }

    /// <summary>
    /// The temp file is flushed to disk and then swapped in with Replace or Move. The state field
    /// is assigned only after that succeeds, so a failed write keeps both the old file and the old
    /// in-memory state. The finally block removes any leftover temp file.
    /// </summary>
    private void Save(ClockTimerState next)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, next);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            state = next;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Rolls the run back to its last checkpoint, marks it paused and finishes it at the given wall
    /// time. Inside the lambda, state is the snapshot being edited, not the field.
    /// </summary>
    public void RecoverInterrupted(long wall)
    {
        if (state.Run is null) return;
        Change(state =>
        {
            var run = state.Run!;
            state.Run = run with { Paused = true, Accumulated = run.Checkpoint };
            state.Finish("中断", 0, wall);
        });
    }

    private sealed record Selection(string Selected, bool Down, int Section, bool Quick, bool Minutes);
}

/// <summary>
/// Scope indexes match the positions in Labels; Custom is the date-entry option.
/// </summary>
public static class ClockTimerDateFilter
{
    public const int Custom = 5;
    public static readonly string[] Labels =
        ["今天", "昨天", "前天", "本月", "上月", "指定日期查询", "全部"];

    /// <summary>
    /// Example: with today 2026-03-15, scope 4 gives 2026-02-01 to 2026-02-28, and scope 6 gives a
    /// range with no bounds (all dates).
    /// </summary>
    public static ClockTimerDateRange Resolve(int scope, DateTime today,
        string start = "", string end = "") => scope switch
        {
            0 => new(today, today),
            1 => new(today.AddDays(-1), today.AddDays(-1)),
            2 => new(today.AddDays(-2), today.AddDays(-2)),
            3 => Month(today),
            4 => Month(today.AddMonths(-1)),
            Custom => Range(start, end),
            6 => new(null, null),
            _ => throw new ArgumentException("请选择统计范围。")
        };

    /// <summary>
    /// A blank end gives a single-day range. A blank or malformed start throws from Parse.
    /// </summary>
    private static ClockTimerDateRange Range(string start, string end)
    {
        var first = Parse(start);
        var last = string.IsNullOrWhiteSpace(end) ? first : Parse(end);
        if (last < first) throw new ArgumentException("结束日期不能早于开始日期。");
        return new(first, last);
    }

    /// <summary>
    /// Example: 2024-02-10 gives 2024-02-01 to 2024-02-29, using DaysInMonth to handle leap years.
    /// </summary>
    private static ClockTimerDateRange Month(DateTime date) => new(
        new DateTime(date.Year, date.Month, 1),
        new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month)));

    /// <summary>
    /// Trims the text first and accepts only the exact format, parsed with the invariant culture.
    /// </summary>
    private static DateTime Parse(string text) =>
        DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date
            : throw new ArgumentException("请输入有效日期，格式为yyyy-MM-dd，例如2026-10-10。");
}

public sealed record ClockTimerDateRange(DateTime? First, DateTime? Last)
{
    /// <summary>
    /// A null First means no bounds. Otherwise the Unix-millisecond end time is converted to its
    /// calendar date in the zone and tested inclusively at both ends.
    /// </summary>
    public bool Contains(long ended, TimeZoneInfo zone)
    {
        if (First is null) return true;
        var date = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds(ended), zone).DateTime.Date;
        return date >= First && date <= Last;
    }

    /// <summary>
    /// A multi-day range prints both dates joined by a separator, a single day prints one date, and
    /// no bounds prints the all-dates text.
    /// </summary>
    public string Label => First is not null
        && First != Last
        ? First.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 至 " +
          Last!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : First?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "全部日期";
}
