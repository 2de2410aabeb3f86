/*
 * Keeps at most one pending top-up at a fixed path so that an unconfirmed top-up survives
 * restarts. Every read, save and clear first opens path plus .lock with no sharing, so another
 * opener gets an IOException while the lock is held. Save refuses when a record already exists,
 * and Clear deletes only the exact record it is given.
 */
using System.Text.Json;

namespace RenlaBex;

internal sealed class PointsJournal(string path)
{
    /// <summary>
    /// A directory at the path also counts, which blocks Save.
    /// </summary>
    internal bool Exists => File.Exists(path) || Directory.Exists(path);
    private FileStream Lock() => new(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    private PendingTopup ReadLocked()
    {
        // Files over 16384 bytes are rejected before they are read.
        if (new FileInfo(path).Length > 16384) throw new InvalidDataException("待核对记录损坏。");
        var result = JsonSerializer.Deserialize<PendingTopup>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("待核对记录损坏。");
        result.Validate();
        return result;
    }

    internal PendingTopup Read()
    {
        using var lockStream = Lock();
        return ReadLocked();
    }

    internal void Save(PendingTopup pending)
    {
        pending.Validate();
        using var lockStream = Lock();
        if (Exists) throw new InvalidOperationException("存在待核对充值，请先核对结果。");
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writes to a uniquely named temporary file, flushes it to disk, then moves it into place,
        // so the path only receives a complete record. The finally block removes the temporary
        // file if the move did not happen.
        try { using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(JsonSerializer.SerializeToUtf8Bytes(pending)); output.Flush(true); } File.Move(temporary, path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal void Clear(PendingTopup pending)
    {
        using var lockStream = Lock();
        // Record equality compares all three fields, so a record that was replaced by a different
        // top-up is left in place.
        if (ReadLocked() != pending) throw new InvalidOperationException("待核对订单已变化。");
        File.Delete(path);
    }
}
