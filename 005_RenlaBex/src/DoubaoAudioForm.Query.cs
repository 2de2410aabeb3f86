/*
 * Drives the life of an audio request through the account's audio API: submitting, regenerating
 * from an earlier record, listing and paging records, recovering a pending request, paying and
 * deleting. Each action runs inside Work, and after every await a Current check drops results once
 * the form or account is gone. Submit and regenerate save a request id to _pending before calling
 * the server. Accept clears that id once the server reports a settled state. While a pending value
 * is non-empty, new submissions are refused until a refresh recovers it.
 */
using System.Text.Json;

namespace RenlaBex;

internal sealed partial class DoubaoAudioForm
{
    /// <summary>
    /// Data is a cloned element, so it outlives the response it came from; Id and ToString read it
    /// directly on every use.
    /// </summary>
    private sealed record AudioRow(JsonElement Data)
    {
        internal string Id => Data.GetProperty("requestId").GetString()!;
        public override string ToString() => (Data.GetProperty("title").GetString() ?? "音频") + "；" + Describe(Data);
    }
    /// <summary>
    /// The range is inclusive: with -12 to 12, "12" passes while "13" or "abc" throws the shared
    /// range message.
    /// </summary>
    internal static int Number(string input, int min, int max) =>
        int.TryParse(input, out int value) && value >= min && value <= max
            ? value : throw new ArgumentException("参数超出范围，请检查语速、音量和音调。");
    private Task SubmitAsync() => Work(async () =>
    {
        if (_pending.Read() != "") throw new InvalidOperationException("请先查询原任务，避免重复生成。");
        string prompt = _prompt.Text.Trim(), speaker = _speaker.Text.Trim();
        // UTF-32 uses four bytes per code point, so this counts characters rather than UTF-16
        // units; a prompt of 3000 emoji has Length 6000 and still passes.
        if (prompt.Length == 0 || System.Text.Encoding.UTF32.GetByteCount(prompt) / 4 > 3000) throw new ArgumentException("请输入1到3000字的提示词。");
        // A speaker id takes one of the three slots, so two references plus a speaker pass but
        // three plus a speaker do not.
        if (_references.Count + (speaker.Length > 0 ? 1 : 0) > 3) throw new ArgumentException("音色ID和参考音频合计不能超过3条。");
        int speed = Number(_speed.Text, -50, 100), volume = Number(_volume.Text, -50, 100), pitch = Number(_pitch.Text, -12, 12);
        string id = Guid.NewGuid().ToString();
        var body = new { requestId = id, prompt, speaker, speed, volume, pitch, addWatermark = _watermark.Checked, audios = _references.ToArray() };
        JsonElement list = await Request("list", new { });
        // 24,000 units is the minimum balance; the status line divides units by 100, so this shows
        // as 240.
        if (list.GetProperty("availableUnits").GetInt64() < 24_000) throw new InvalidOperationException("可用积分不足240积分，请联系客服充值。");
        if (!list.GetProperty("enabled").GetBoolean()) throw new InvalidOperationException("豆包音频生成服务尚未开启。");
        if (!Current) return;
        // The id is stored before the submit call so that, if the response is lost, the next
        // refresh can recover this request instead of creating a duplicate.
        _pending.Save(id);
        _status.Text = "正在提交，请勿重复操作。";
        JsonElement result = await Request("submit", body);
        if (Current) Accept(result.GetProperty("request"));
    });
    private Task RefreshAsync(bool append) => Work(async () =>
    {
        // The pending id and selected id are captured before the list is rebuilt, since clearing
        // the items loses the selection.
        string? previousPending = _pending.Read(); string previousId = (_list.SelectedItem as AudioRow)?.Id ?? "";
        // Passing 0 asks for the newest page; append passes the cursor saved from the previous
        // response.
        JsonElement result = await Request("list", new { beforeSequence = append ? _before : 0 });
        if (!Current) return;
        _list.BeginUpdate();
        try
        {
            if (!append) _list.Items.Clear();
            foreach (JsonElement item in result.GetProperty("items").EnumerateArray())
            {
                var row = new AudioRow(item.Clone());
                // Ids already shown are skipped, so overlapping pages never duplicate rows.
                if (!_list.Items.Cast<AudioRow>().Any(r => r.Id == row.Id)) _list.Items.Add(row);
            }
            // The previous selection is restored by id; if that row is gone, the first row is
            // selected instead.
            for (int i = 0; i < _list.Items.Count; i++) if (((AudioRow)_list.Items[i]).Id == previousId) _list.SelectedIndex = i;
            if (_list.SelectedIndex < 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;
        }
        finally { _list.EndUpdate(); }
        // This is the cursor for the next older page; Work enables the older-records button only
        // while it is above zero.
        _before = result.GetProperty("nextBeforeSequence").GetInt64();
        _status.Text = "可用积分：" + (result.GetProperty("availableUnits").GetInt64() / 100m) +
            "；冻结积分：" + (result.GetProperty("reservedUnits").GetInt64() / 100m) +
            "。" + (result.GetProperty("enabled").GetBoolean() ? "" : "服务尚未开启。");
        // Recovery runs after the rebuild, so Accept updates or inserts the recovered row on top
        // of the fresh list.
        if (previousPending != "")
        {
            JsonElement recovered = await Request("recover", new { requestId = previousPending });
            if (Current) Accept(recovered.GetProperty("request"));
        }
    });
    private void Accept(JsonElement data)
    {
        string state = data.GetProperty("state").GetString()!, id = data.GetProperty("requestId").GetString()!;
        // Settled states clear the pending entry for this id, which lets Work re-enable
        // generating; other states keep it, so polling keeps refreshing.
        if (state is "completed" or "failed" or "not_submitted" or "awaiting_payment" or "deleted") _pending.Clear(id);
        _status.Text = Describe(data);
        // A deleted record is removed locally, and a not_submitted one is never added to the list.
        if (state == "deleted") { RemoveRecord(id); return; }
        if (state == "not_submitted") return;
        int index = _list.Items.Cast<AudioRow>().ToList().FindIndex(r => r.Id == id);
        // Unknown ids are inserted at the top and selected; known ids are replaced in place,
        // keeping their position.
        if (index < 0) { _list.Items.Insert(0, new AudioRow(data.Clone())); _list.SelectedIndex = 0; }
        else _list.Items[index] = new AudioRow(data.Clone());
    }
    internal static string Describe(JsonElement r)
    {
        string text = r.GetProperty("message").GetString() ?? "";
        // The cost is appended only when billableSeconds exists and is positive; long division
        // truncates, so 250 units read as 2.
        if (r.TryGetProperty("billableSeconds", out var seconds) && seconds.GetInt32() > 0) text += $" 时长{seconds.GetInt32()}秒，总费用{r.GetProperty("totalUnits").GetInt64() / 100}积分。";
        return text;
    }
    private Task PayAsync() => Work(async () =>
    {
        AudioRow row = (_list.SelectedItem as AudioRow) ?? throw new InvalidOperationException("请先选择记录。");
        JsonElement result = await Request("pay", new { requestId = row.Id });
        if (Current) Accept(result.GetProperty("request"));
    });
    private void RemoveRecord(string id)
    {
        if (_playingId == id) StopPlayer();
        int index = _list.SelectedIndex, top = _list.TopIndex;
        // The loop walks backwards so RemoveAt doesn't shift rows not yet checked; every row with
        // the id is removed.
        for (int i = _list.Items.Count - 1; i >= 0; i--) if (((AudioRow)_list.Items[i]).Id == id) _list.Items.RemoveAt(i);
        if (_list.Items.Count > 0)
        {
            // The selection stays near its old place: if index 4 of five rows is removed, the
            // selection clamps to 3.
            _list.SelectedIndex = Math.Clamp(index, 0, _list.Items.Count - 1);
            _list.TopIndex = Math.Min(top, _list.Items.Count - 1);
        }
    }

    private Task DeleteAudioAsync() => Work(async () =>
    {
        var row = _list.SelectedItem as AudioRow ?? throw new InvalidOperationException("请先选择记录。");
        string state = row.Data.GetProperty("state").GetString()!;
        // Only settled records can be deleted, the same states for which the context menu enables
        // delete.
        if (state is not ("completed" or "failed")) throw new InvalidOperationException("请等待生成及结算完成后再删除音频。");
        if (!AudioPending.ValidId(row.Id)) throw new InvalidDataException("音频编号无效。");
        var result = await Request("delete", new { requestId = row.Id });
        if (!Current) return;
        // The server must confirm deletion of this exact id before the local cache file or row is
        // touched.
        if (!result.GetProperty("deleted").GetBoolean() || result.GetProperty("requestId").GetString() != row.Id)
            throw new IOException("删除结果未确认，请刷新。");
        if (_playingId == row.Id) StopPlayer();
        string path = _pending.Prefix + "_" + row.Id + ".wav";
        if (System.IO.File.Exists(path))
        {
            // A reparse point at the cache path is reported instead of deleted, so File.Delete
            // never acts through a link.
            if (System.IO.File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("音频已删除，本机缓存路径无效。");
            System.IO.File.Delete(path);
        }
        RemoveRecord(row.Id);
        _status.Text = "音频已删除。";
        _list.Focus();
    });
    private Task RegenerateAsync() => Work(async () =>
    {
        var row = _list.SelectedItem as AudioRow ?? throw new InvalidOperationException("请先选择记录。");
        string state = row.Data.GetProperty("state").GetString()!;
        if (state is not ("completed" or "failed")) throw new InvalidOperationException("请等待生成及结算完成后再重新生成。");
        // A record without canRegenerate, or with it false, is refused.
        if (!row.Data.TryGetProperty("canRegenerate", out var canRegenerate) || !canRegenerate.GetBoolean())
            throw new InvalidOperationException("这条旧记录未保留完整提示词，无法重新生成，请重新输入提示词生成。");
        if (_pending.Read() != "") throw new InvalidOperationException("请先查询原任务，避免重复生成。");
        var list = await Request("list", new { });
        if (!Current) return;
        if (list.GetProperty("availableUnits").GetInt64() < 24_000) throw new InvalidOperationException("可用积分不足240积分，请联系客服充值。");
        if (!list.GetProperty("enabled").GetBoolean()) throw new InvalidOperationException("豆包音频生成服务尚未开启。");
        string id = Guid.NewGuid().ToString();
        // As in SubmitAsync, the new id is saved before the call so that a refresh can recover it
        // if the response is lost.
        _pending.Save(id);
        _status.Text = "正在使用原提示词重新生成，请勿重复操作。";
        var result = await Request("regenerate", new { requestId = id, sourceRequestId = row.Id });
        if (Current) Accept(result.GetProperty("request"));
    });
}
