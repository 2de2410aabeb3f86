/*
 * Keeps a timer's projects, history records and settings in sync with a server as a flat map of
 * keyed JSON entries, and holds the rules for reading durations and spoken time. Wire flattens a
 * ClockTimerState into keys such as project.<id>, record.<id>, timer.*, sound.0–2 and clock.*.
 * Capture compares two such maps and queues changed keys in the sync metadata's pending list.
 * Request sends up to 100 of them with the cursor, and Accept checks the reply, merges entries by
 * revision and drops acknowledged operations. When no further page remains, Accept rebuilds the
 * state from server entries overlaid by pending values.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace RenlaBex;

/// <summary>用户标签下任意能力共享的精确时钟同步状态。</summary>
public static class ClockSyncState
{
    /// <summary>
    /// Passes only a JSON value readable as a whole number within [min, max], inclusive at both
    /// ends; strings, objects and JSON null fail.
    /// </summary>
    private static bool Int(JsonNode? n, long min, long max)
    {
        bool o(JsonValue v) => v.TryGetValue(out long value)
            ? value >= min && value <= max : v.TryGetValue(out int i) && i >= min && i <= max;
        return n is JsonValue v && o(v);
    }
    /// <summary>
    /// The patterns passed in are anchored, so the whole string must match.
    /// </summary>
    private static bool Text(JsonNode? n, string pattern)
        => n is JsonValue v && v.TryGetValue(out string? s) && Regex.IsMatch(s!, pattern);
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool _);
    /// <summary>
    /// Mirrors the limits in ClockTimerProject.Create. For example, cents up to 99999999999999 is
    /// the largest allowed commission of 999999999999.99, and seconds up to 599940 equals
    /// ClockTimerPolicy.MaxSeconds.
    /// </summary>
    private static bool ValidProject(JsonNode? n)
        => n is JsonObject o && Text(o["id"], "^[a-f0-9-]{32,36}$")
            && o["name"] is JsonValue v
            && v.TryGetValue(out string? name)
            && name.Trim().Length is > 0 and <= 80
            && Int(o["seconds"], 1, 599940) && Int(o["interval"], 1, 9999)
            && Int(o["cents"], 0, 99999999999999) && Bool(o["hasCommission"]);
    /// <summary>
    /// Picks the rule by key shape and throws if the value breaks it. A project key may carry null
    /// as a deletion, but a record key may not. An id inside the value must equal the id in the
    /// key. Elapsed is capped in milliseconds by the embedded project, so a 60-second project
    /// allows at most 60000. Any key matching no rule fails through the final sound check.
    /// </summary>
    private static void Validate(string key, JsonNode? value)
    {
        var valid = Regex.IsMatch(key, "^project\\.[a-f0-9-]{32,36}$")
            ? value is null || (ValidProject(value) && key == "project." + value["id"]!.GetValue<string>())
            : Regex.IsMatch(key, "^record\\.[a-f0-9-]{32,36}$")
            ? value is JsonObject r && ValidProject(r["project"])
            && Text(r["id"], "^[a-f0-9-]{32,36}$")
            && key == "record." + r["id"]!.GetValue<string>()
            && Int(r["started"], 0, 9007199254740991)
            && Int(r["ended"], 0, 9007199254740991)
            && Int(r["elapsed"], 0, r["project"]!["seconds"]!.GetValue<long>() * 1000)
            && Bool(r["down"]) && Text(r["status"], "^(完成|停止|中断)$")
            : key == "clock.scheme" ? Int(value, 0, 2)
            : key is "clock.start" or "clock.end" ? Int(value, 0, 23)
            : key is "clock.twelve" or "timer.down" ? Bool(value)
            : key == "timer.selected" ? Text(value, "^([a-f0-9-]{32,36})?$")
            : Regex.IsMatch(key, "^sound\\.[012]$") && Text(value, "^([a-f0-9]{64})?$");
        if (!valid)
            throw new IOException("时钟同步内容无效。");
    }
    /// <summary>
    /// The empty epoch can never equal a reply epoch, which must be 32 hex characters, so the first
    /// accepted reply always starts a fresh entry map.
    /// </summary>
    public static JsonObject Empty() => new()
    {
        ["client"] = Guid.NewGuid().ToString(), ["epoch"] = "", ["cursor"] = 0L,
        ["seq"] = 0L, ["entries"] = new JsonObject(), ["pending"] = new JsonArray()
    };
    /// <summary>
    /// Produces the same fields that ValidProject checks and ReadProject reads back.
    /// </summary>
    public static JsonObject Project(ClockTimerProject p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["seconds"] = p.Seconds,
        ["interval"] = p.Interval, ["cents"] = p.Cents, ["hasCommission"] = p.HasCommission
    };
    /// <summary>
    /// Storing hasCommission in CommissionEntered lets a commission entered as 0 still round-trip
    /// as HasCommission.
    /// </summary>
    public static ClockTimerProject ReadProject(JsonNode? p) => new(
        p!["id"]!.GetValue<string>(), p["name"]!.GetValue<string>(), p["seconds"]!.GetValue<long>(),
        p["interval"]!.GetValue<int>(), p["cents"]!.GetValue<long>()) { CommissionEntered = p["hasCommission"]!.GetValue<bool>() };
    /// <summary>
    /// Builds the same key set that Validate accepts, so its output can be diffed by Capture
    /// against an earlier snapshot.
    /// </summary>
    public static JsonObject Wire(ClockTimerState state)
    {
        var o = new JsonObject();
        foreach (var p in state.Projects)
            o["project." + p.Id] = Project(p);
        foreach (var r in state.History)
            o["record." + r.Id] = new JsonObject
            {
                ["id"] = r.Id, ["project"] = Project(r.Project), ["started"] = r.Started,
                ["ended"] = r.Ended, ["elapsed"] = r.Elapsed, ["status"] = r.Status, ["down"] = r.Down
            };
        o["timer.selected"] = state.Selected;
        o["timer.down"] = state.Down;
        // Assumes exactly three sound slots, matching the sound.[012] key rule.
        for (var i = 0; i < 3; i++)
            o["sound." + i] = state.Sounds[i];
        foreach (var k in new[] { "scheme", "start", "end", "twelve" })
            o["clock." + k] = state.Clock[k]!.DeepClone();
        return o;
    }
    /// <summary>记录与前一服务器值不同的字段，保持一条字段只有一条最近待传操作。</summary>
    public static void Capture(JsonObject meta, JsonObject before, JsonObject after)
    {
        var p = meta["pending"]!.AsArray();
        // Sorting the union of keys ordinally makes the order of sequence numbers repeatable. A
        // key missing from after reads as null, which is queued as a deletion.
        foreach (var key in before.Select(x => x.Key).Concat(after.Select(x => x.Key)).Distinct().Order(StringComparer.Ordinal))
        {
            if (JsonNode.DeepEquals(before[key], after[key])) continue;
            // Removing the older operation for the same key keeps only the newest value waiting to
            // be sent.
            for (var i = p.Count - 1; i >= 0; i--)
                if (p[i]!["key"]!.GetValue<string>() == key)
                    p.RemoveAt(i);
            // Each changed key takes the next number. With seq at 4 and two changed keys, the
            // operations get 5 and 6.
            var seq = meta["seq"]!.GetValue<long>() + 1;
            meta["seq"] = seq;
            p.Add(new JsonObject
            {
                ["key"] = key, ["seq"] = seq, ["base"] = meta["entries"]?[key]?["revision"]?.GetValue<long>() ?? 0L,
                ["value"] = after[key]?.DeepClone()
            });
        }
    }
    /// <summary>
    /// Pending stays in ascending seq order, so the first 100 form a contiguous batch. The "after"
    /// cursor tells the server where the last reply stopped.
    /// </summary>
    public static JsonObject Request(JsonObject meta) => new()
    {
        ["client"] = meta["client"]!.DeepClone(), ["epoch"] = meta["epoch"]!.DeepClone(),
        ["after"] = meta["cursor"]!.DeepClone(),
        ["operations"] = new JsonArray(meta["pending"]!.AsArray().Take(100).Select(n => n!.DeepClone()).ToArray())
    };
    /// <summary>校验一次成功响应，并只在它完整解析后替换本地状态与暂存。</summary>
    public static void Accept(ClockTimerState state, JsonObject request, JsonObject reply)
    {
        var before = state.Sync;
        var epoch = reply["epoch"]!.GetValue<string>();
        var cursor = reply["cursor"]!.GetValue<long>();
        var revision = reply["revision"]!.GetValue<long>();
        var ack = reply["ack"]!.GetValue<long>();
        var ops = request["operations"]!.AsArray();
        // Relies on the operations being in ascending seq order, so the last one holds the highest
        // number sent.
        var maxOp = ops.Count == 0 ? 0L : ops.Last()!["seq"]!.GetValue<long>();
        // Ack must cover every operation sent and cannot exceed a number this client has issued.
        // The cursor may not pass the server revision.
        if (!reply["ok"]!.GetValue<bool>() || !Regex.IsMatch(epoch, "^[a-f0-9]{32}$")
            || cursor < 0 || cursor > revision || ack < maxOp || ack > before["seq"]!.GetValue<long>()
            || request["client"]!.GetValue<string>() != before["client"]!.GetValue<string>())
            throw new IOException("时钟同步响应无效。");
        // Within the same epoch, a cursor moving backwards means an older reply.
        if (epoch == before["epoch"]!.GetValue<string>() && cursor < before["cursor"]!.GetValue<long>())
            throw new IOException("时钟同步响应已过期。");
        // A new epoch discards every known entry and rebuilds from this reply onward.
        var entries = epoch == before["epoch"]!.GetValue<string>() ? before["entries"]!.AsObject() : new JsonObject();
        foreach (var item in reply["entries"]!.AsObject())
        {
            var (key, value) = item;
            var obj = value!.AsObject();
            var rev = obj["revision"]!.GetValue<long>();
            // The value property must be present even when it is null, because null marks a
            // deletion.
            if (rev < 1 || rev > revision || !obj.ContainsKey("value"))
                throw new IOException("时钟同步条目无效。");
            Validate(key, obj["value"]);
            // An equal revision also replaces the stored entry, so a repeated page overwrites with
            // the same data.
            if (entries[key] is null || rev >= entries[key]!["revision"]!.GetValue<long>())
                entries[key] = obj.DeepClone();
        }
        // 一个请求占据一段连续序号；不能只移除合并后的字段名。
        var pending = before["pending"]!.AsArray();
        // For example, if operations 5 to 7 were sent and ack is 9, seq 5 to 7 are removed.
        // Operations queued after the request was built stay pending.
        for (var i = pending.Count - 1; i >= 0; i--)
            if (pending[i]!["seq"]!.GetValue<long>() <= Math.Min(maxOp, ack))
                pending.RemoveAt(i);
        if (!ReferenceEquals(entries, before["entries"]))
            before["entries"] = entries;
        before["epoch"] = epoch;
        before["cursor"] = cursor;
        // While the server reports more pages, only the cursor and entries advance. The next
        // Request continues from the new cursor.
        if (reply["more"]!.GetValue<bool>())
            return;
        // 只有完整、连续的响应才进入会影响客户端计时安全的可见状态。
        var merged = new JsonObject();
        foreach (var (key, obj) in entries)
        {
            var value = obj!["value"]?.DeepClone();
            // A non-empty sound value is turned into a file name. An empty value stays empty.
            if (key.StartsWith("sound."))
            {
                var name = value?.GetValue<string>();
                if (name is { Length: > 0 })
                    value = JsonValue.Create("timer-sound-" + name + ".wav", default(JsonNodeOptions?));
            }
            merged[key] = value;
        }
        // Unsent local edits override server values, so the user keeps seeing their own latest
        // changes.
        foreach (var p in pending)
            merged[p!["key"]!.GetValue<string>()] = p["value"]?.DeepClone();
        state.Projects.Clear();
        state.History.Clear();
        // Null values are deletions and produce no item. Keys of any other shape throw.
        foreach (var (key, value) in merged.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            if (value is null) continue;
            if (key.StartsWith("project."))
            {
                var p = ReadProject(value);
                if (key != "project." + p.Id) throw new IOException("项目标识无效。");
                state.Projects.Add(p);
            }
            else if (key.StartsWith("record."))
            {
                var r = new ClockTimerRecord(value["id"]!.GetValue<string>(), ReadProject(value["project"]),
                    value["started"]!.GetValue<long>(), value["ended"]!.GetValue<long>(),
                    value["elapsed"]!.GetValue<long>(), value["status"]!.GetValue<string>(), value["down"]!.GetValue<bool>());
                if (key != "record." + r.Id) throw new IOException("记录标识无效。");
                state.History.Add(r);
            }
            else if (key == "timer.selected") state.Selected = value.GetValue<string>();
            else if (key == "timer.down") state.Down = value.GetValue<bool>();
            else if (Regex.IsMatch(key, "^sound\\.[012]$")) state.Sounds[key[6] - '0'] = value.GetValue<string>();
            else if (key.StartsWith("clock.")) state.Clock[key[6..]] = value.DeepClone();
            else throw new IOException("未知时钟同步字段。");
        }
        // History ends up ordered by end time, whatever the key order was.
        state.History = state.History.OrderBy(r => r.Ended).ToList();
        // If the selected project no longer exists, the first project is selected, or nothing if
        // the list is empty.
        if (state.Selected.Length > 0 && !state.Projects.Any(p => p.Id == state.Selected))
            state.Selected = state.Projects.FirstOrDefault()?.Id ?? "";
    }
}

/// <summary>精确记录的倒计时项目；时长以秒存储，不依赖本机 Timer 精度。</summary>
public sealed record ClockTimerProject(string Id, string Name, long Seconds, int Interval, long Cents)
{
    /// <summary>
    /// Null means it is not known whether a commission was entered.
    /// </summary>
    public bool? CommissionEntered { get; init; }
    /// <summary>
    /// HasCommission is true for non-zero cents, or when a commission was explicitly entered, even
    /// as 0.
    /// </summary>
    [JsonIgnore]
    public bool HasCommission => Cents != 0 || (CommissionEntered ?? false);

    /// <summary>校验并生成项目值；给定标识时沿用该标识，否则新建。</summary>
    public static ClockTimerProject Create(string? id, string name, string duration, string interval, string commission)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 80)
            throw new ArgumentException("项目名称须为1至80个字。");
        // The interval is read as whole minutes.
        if (!int.TryParse(interval.Trim(), out var minutes) || minutes is < 1 or > 9999)
            throw new ArgumentException("提醒间隔须为1至9999的整数分钟。");
        var money = 0m;
        // Commission is optional. Only digits and a decimal point are allowed, and at most two
        // decimals. For example, 12.34 becomes 1234 cents, while 12.345 gives 1234.5 and is
        // rejected.
        if (!string.IsNullOrWhiteSpace(commission) &&
            (!decimal.TryParse(commission.Trim(), NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out money) || money is < 0 or > 999999999999.99m
            || decimal.Truncate(money * 100) != money * 100))
            throw new ArgumentException("提成可留空，或填写0至999999999999.99，最多两位小数。");
        // Duration throws ArgumentException for bad input, just like the other checks here.
        return new ClockTimerProject(id ?? Guid.NewGuid().ToString(), name,
            ClockTimerPolicy.Duration(duration), minutes, (long)(money * 100))
        {
            CommissionEntered = !string.IsNullOrWhiteSpace(commission)
        };
    }
    /// <summary>
    /// Reads, for example, "写作，25分钟".
    /// </summary>
    public override string ToString() => Name + "，" + ClockTimerPolicy.Time(Seconds);
}

/// <summary>系统版已核对的读数、时长和播报规则。</summary>
public static class ClockTimerPolicy
{
    /// <summary>
    /// 9999 minutes × 60 seconds.
    /// </summary>
    public const long MaxSeconds = 599940;

    /// <summary>只接受直接数字；minutes 为真时按分钟（1至9999），否则按秒（1至599940）。</summary>
    public static long QuickDuration(string input, bool minutes)
    {
        var raw = input.Trim();
        // Only ASCII digits are allowed, so signs, decimals and inner spaces fail. In minute mode,
        // "5" returns 300.
        if (raw.Length == 0 || !raw.All(char.IsAsciiDigit)
            || !long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            || value < 1 || value > (minutes ? 9999 : MaxSeconds))
            throw new ArgumentException(minutes ? "倒计时时长须为1至9999的整数分钟，1就是1分钟。"
                : "倒计时时长须为1至599940的整数秒，1就是1秒。");
        return minutes ? value * 60 : value;
    }

    /// <summary>通用时钟计时：1至599940秒；直接数字表示秒。</summary>
    public static long QuickDuration(string input)
    {
        try
        {
            var raw = input.Trim();
            // Bare digits get 秒 appended, so "90" means 90 seconds. Other forms go to Duration,
            // and any failure is rewrapped with one message.
            if (!raw.Contains(':') && !raw.EndsWith('秒') && !raw.EndsWith("分钟"))
            {
                if (raw.Length == 0 || !raw.All(char.IsAsciiDigit)) throw new FormatException();
                raw += "秒";
            }
            return Duration(raw);
        }
        catch { throw new ArgumentException("倒计时时长须为1至599940秒；直接填秒数，例如1就是1秒，也可填写分:秒。"); }
    }

    /// <summary>
    /// Accepts three forms. "N秒" is seconds. "m:ss" allows one or two second digits up to 59, so
    /// "0:01" gives 1. Anything else is minutes with an optional 分钟 suffix, so "1.5" gives 90.
    /// </summary>
    public static long Duration(string input)
    {
        try
        {
            var raw = input.Trim();
            decimal value;
            if (raw.EndsWith('秒')) value = decimal.Parse(raw[..^1], CultureInfo.InvariantCulture);
            else if (raw.Contains(':'))
            {
                var pair = raw.Split(':');
                if (pair.Length != 2 || !pair.All(p => p.Length > 0 && p.All(char.IsAsciiDigit))
                    || pair[1].Length > 2) throw new FormatException();
                var seconds = int.Parse(pair[1]);
                if (seconds > 59) throw new FormatException();
                value = decimal.Parse(pair[0], CultureInfo.InvariantCulture) * 60 + seconds;
            }
            else value = decimal.Parse(raw.EndsWith("分钟") ? raw[..^2] : raw, CultureInfo.InvariantCulture) * 60;
            // The result must be a whole number of seconds in range. For example, "0.01" minutes
            // is 0.6 seconds and is rejected.
            if (value is < 1 or > MaxSeconds || decimal.Truncate(value) != value) throw new FormatException();
            return (long)value;
        }
        catch { throw new ArgumentException("时长须为1秒至9999分钟；可填分钟、小数分钟或分:秒（例如0:01）。"); }
    }

    /// <summary>
    /// For example, 125 gives "2分钟5秒", 120 gives "2分钟", 45 gives "45秒", and negative input gives
    /// "0秒".
    /// </summary>
    public static string Time(long seconds) => seconds >= 60 ? $"{seconds / 60}分钟{(seconds % 60 == 0 ? "" : $"{seconds % 60}秒")}" : $"{Math.Max(0, seconds)}秒";
    /// <summary>
    /// For example, 3725 gives "1小时2分钟5秒" and 3600 gives "1小时". Zero still speaks as "0秒".
    /// </summary>
    public static string SpokenTime(long seconds)
    {
        seconds = Math.Max(0, seconds);
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        var rest = seconds % 60;
        return (hours > 0 ? $"{hours}小时" : "") + (minutes > 0 ? $"{minutes}分钟" : "")
            + (rest > 0 || (hours == 0 && minutes == 0) ? $"{rest}秒" : "");
    }

    /// <summary>
    /// With an action, the project name gains "计时" unless it already ends with it. Without one, a
    /// countdown speaks its remaining time, and any other run speaks Position as milliseconds
    /// divided down to seconds.
    /// </summary>
    public static string Describe(ClockTimerRun? r, string action, long now)
    {
        if (r is null) return "计时" + action;
        if (action.Length > 0) return $"{r.Project.Name}{(r.Project.Name.EndsWith("计时", StringComparison.Ordinal) ? "" : "计时")}{action}。";
        return r.Down ? Status(r, now) : "计时" + SpokenTime(r.Position(now) / 1000) + "。";
    }

    /// <summary>
    /// For example, 12345 cents gives "123.45".
    /// </summary>
    public static string Money(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>进行中计时的剩余时间，按秒向上取整。</summary>
    public static string Status(ClockTimerRun? run, long now)
    {
        if (run is null) return "当前没有进行中的计时。";
        var elapsed = run.Position(now);
        var left = Math.Max(0, run.Project.Seconds * 1000 - elapsed);
        // Adding 999 before dividing rounds up, so 1500 ms left is spoken as 2 seconds, and only a
        // finished countdown says "0秒".
        return "计时剩余" + SpokenTime((left + 999) / 1000) + "。";
    }
}
