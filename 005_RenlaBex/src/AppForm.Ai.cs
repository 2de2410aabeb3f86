/*
 * Keeps at most one pending paid chat request per account as a small JSON file in the user's
 * application data folder, named by the SHA-256 hex of the username. Read, Save and Clear each
 * hold an exclusive sibling ".lock" file, so processes sharing the account take turns. Writes go
 * to a temporary file that is then moved over the journal. Records are validated on the way in and
 * out, and a record without a recovery deadline gets one 900 seconds after its write time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace RenlaBex;

internal sealed record PaidChatPending(string RequestId, string Recovery, long ConversationId, long AutoRecoverUntil = 0)
{
    internal void Validate()
    {
        // Request ids must be 16 to 80 letters, digits or hyphens, and the deadline must fit the
        // Unix-seconds range DateTimeOffset accepts.
        if (RequestId is null || !Regex.IsMatch(RequestId, @"\A[A-Za-z0-9-]{16,80}\z")
            || ConversationId <= 0 || Recovery is null || Recovery.Length > 16384 || AutoRecoverUntil is < 0 or > 253402300799)
        { throw new InvalidDataException("待核对聊天记录无法读取，请联系客服核查。"); }
    }
}
internal sealed class PaidChatJournal(string path)
{
    private string Path_ = path;
    internal static string AccountPath(string username) => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "好追电脑版",
        "ai_paid_pending_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username))) + ".json");
    /// <summary>
    /// A directory at the path also counts, so it blocks Save.
    /// </summary>
    internal bool Exists => File.Exists(Path_) || Directory.Exists(Path_);
    /// <summary>
    /// FileShare.None makes a second opener fail with IOException rather than wait, and the lock
    /// file is left in place afterwards.
    /// </summary>
    private FileStream Lock() => new(Path_ + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    private PaidChatPending ReadLocked()
    {
        if (new FileInfo(Path_).Length > 32 * 1024) { throw new InvalidDataException("待核对聊天记录损坏。"); }
        var item = JsonSerializer.Deserialize<PaidChatPending>(File.ReadAllBytes(Path_));
        if (item is null) { throw new InvalidDataException("待核对聊天记录损坏。"); }
        item.Validate();
        return item;
    }
    internal PaidChatPending Read()
    {
        using var transaction = Lock();
        var item = ReadLocked();
        if (item.AutoRecoverUntil == 0)
        {
            // The backfilled deadline is written back, so later reads return the same value.
            item = item with { AutoRecoverUntil = new DateTimeOffset(File.GetLastWriteTimeUtc(Path_)).ToUnixTimeSeconds() + 900 };
            WriteLocked(item, true);
        }
        return item;
    }
    internal PaidChatPending Save(PaidChatPending item)
    {
        item.Validate();
        using var transaction = Lock();
        // This check runs under the lock, so two saves cannot both pass it.
        if (Exists) { throw new InvalidOperationException("存在待核对聊天，请先查询原请求。"); }
        if (item.AutoRecoverUntil == 0) { item = item with { AutoRecoverUntil = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900 }; }
        WriteLocked(item, false);
        return item;
    }
    private void WriteLocked(PaidChatPending item, bool replace)
    {
        var temp = Path_ + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(JsonSerializer.SerializeToUtf8Bytes(item)); file.Flush(flushToDisk: true); }
            File.Move(temp, Path_, replace);
        }
        finally { if (File.Exists(temp)) { File.Delete(temp); } }
    }
    internal void Clear(PaidChatPending item)
    {
        using var transaction = Lock();
        if (!Exists) { return; }
        // Record equality compares all four fields, so callers must pass the item returned by Read
        // or Save, which carries the filled-in deadline.
        if (ReadLocked() != item) { throw new InvalidOperationException("待核对聊天已变化，请重新查询。"); }
        File.Delete(Path_);
    }
}
