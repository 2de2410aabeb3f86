/*
 * Persists a desktop client's local state under one data folder: settings, an encrypted session
 * and remembered login, download records, search and play history, and a size-bounded diagnostic
 * log with its automatic-upload cursor. Most files are written to a temporary sibling and then
 * moved over the target, so a failed write leaves the previous file in place. Debounced, async and
 * synchronous settings saves each take a new revision from one counter, and a write that finds a
 * newer revision already issued is skipped. Diagnostic lines travel through a static task chain
 * that merges consecutive appends into one rewrite. Upload batches are read after a marker line,
 * sealed, and removed only if the log still starts with the same text. Play history goes to
 * per-account watch and listen stores when a session user exists, otherwise to one shared file,
 * and in-memory deletion tombstones stop late responses from restoring removed entries.
 */
using System.Globalization;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RenlaBex;

public sealed partial class LocalDataStore
{
    /// <summary>
    /// Held around every actual settings write and the revision check just before it, so a check
    /// and its write cannot interleave with another writer.
    /// </summary>
    private readonly object settingsWriteGate = new();
    /// <summary>
    /// Guards the pending deferred save, its timer and the async write chain; FlushDeferredSettings
    /// takes it inside settingsWriteGate, and no method here nests the two the other way.
    /// </summary>
    private readonly object settingsQueueGate = new();
    /// <summary>
    /// Bumped by every save request of any kind; a queued or deferred write runs only if its
    /// revision is still the latest, so the newest request wins.
    /// </summary>
    private long settingsRevision;
    private PendingSettings? pendingSettings;
    /// <summary>
    /// Tail of the SaveSettingsAsync chain; each new write awaits the previous one, so async writes
    /// reach the disk in call order.
    /// </summary>
    private Task settingsAsyncWrites = Task.CompletedTask;
    /// <summary>
    /// Created by the first deferred save and reused; armed as a one-shot and disarmed by every
    /// explicit save or flush.
    /// </summary>
    private System.Threading.Timer? settingsSaveTimer;
    /// <summary>
    /// Static and shared by every store instance: the not-yet-written batch that further lines from
    /// the same store join; null once that batch starts writing or another queued operation is
    /// placed after it.
    /// </summary>
    private static PendingDiagnosticAppend? pendingDiagnosticAppend;

    /// <summary>
    /// Despite the null-forgiving operator this yields null when neither an owner nor a session
    /// user is found; UpsertHistoryItem tests for that.
    /// </summary>
    internal ListenProgressStore WatchProgress(string? owner = null) =>
        ListenProgress(owner, watch: true)!;

    internal ListenProgressStore? ListenProgress(string? owner = null, bool watch = false)
    {
        // Falls back to the signed-in user; a blank owner gives null, which callers take as "no
        // per-account store" and use the shared history file instead.
        owner ??= LoadSession()?.Username;
        if (string.IsNullOrWhiteSpace(owner)) return null;
        // The shared history file is read on every call and handed to the store; a missing file
        // gives an empty list, while a file holding JSON null throws.
        var legacy = File.Exists(HistoryPath)
            ? JsonSerializer.Deserialize<List<PlayHistoryItem>>(File.ReadAllBytes(HistoryPath), JsonOptions)
                ?? throw new IOException("播放记录读取失败")
            : [];
        return new(DataDir, owner, legacy, watch);
    }

    // Debounces settings writes. A failure is reported through the callback
    // only while no newer save has superseded this one.
    internal void SaveSettingsDeferred(AppSettings settings, Action<Exception> failed)
    {
        lock (settingsQueueGate)
        {
            // Each call takes a new revision and replaces the pending snapshot; restarting the 150
            // ms one-shot means calls 100 ms apart keep postponing the write, which happens once,
            // 150 ms after the last call, with the last settings.
            pendingSettings = new(Interlocked.Increment(ref settingsRevision), settings, failed);
            // The timer is created once and reused; its callback passes false so a write failure
            // reaches the stored callback instead of being thrown from the timer callback.
            settingsSaveTimer ??= new(_ => FlushDeferredSettings(false));
            settingsSaveTimer.Change(150, Timeout.Infinite);
        }
    }

    internal Task SaveSettingsAsync(AppSettings settings)
    {
        Task write;
        lock (settingsQueueGate)
        {
            // This save supersedes any debounced write. Without this explicit
            // cancellation, the debounce callback could age-in with its old
            // revision after the explicit write completed and overwrite it.
            var revision = Interlocked.Increment(ref settingsRevision);
            pendingSettings = null;
            settingsSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            // Chaining on the previous write keeps async writes in call order; the earlier task's
            // failure is swallowed here because it belongs to the task returned to that earlier
            // call.
            var previous = settingsAsyncWrites;
            settingsAsyncWrites = write = Task.Run(async () =>
            {
                try { await previous.ConfigureAwait(false); } catch { }
                // The revision check runs under the write gate, so a SaveSettings or later async
                // save that took a newer revision turns this write into a no-op; a WriteSettings
                // exception faults the returned task.
                lock (settingsWriteGate)
                    if (revision == Volatile.Read(ref settingsRevision))
                        WriteSettings(settings);
            });
        }
        return write;
    }

    internal async Task FlushSettingsAsync()
    {
        Task writes;
        // Only writes queued before this point are awaited; the snapshot is taken under the queue
        // gate so it is consistent with pendingSettings.
        lock (settingsQueueGate) writes = settingsAsyncWrites;
        Exception? failure = null;
        // An async write failure is held until the deferred flush below has also run, so a pending
        // debounced save is still written; if that flush fails, its exception is thrown instead of
        // the held one.
        try { await writes.ConfigureAwait(false); } catch (Exception e) { failure = e; }
        await Task.Run(() => FlushDeferredSettings()).ConfigureAwait(false);
        if (failure is not null) throw failure;
    }

    internal void FlushDeferredSettings(bool throwOnFailure = true)
    {
        // Write gate first, then queue gate, the only place the two are nested; taking the
        // snapshot and disarming the timer together means the timer callback and an explicit flush
        // never both write the same snapshot.
        lock (settingsWriteGate)
        {
            PendingSettings? pending;
            lock (settingsQueueGate)
            {
                pending = pendingSettings;
                pendingSettings = null;
                settingsSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            // Nothing pending, for example because an explicit save already cleared it, is not an
            // error.
            if (pending is null) return;
            try
            {
                // A snapshot superseded between being taken and reaching this check is dropped,
                // since the newer request writes its own settings.
                if (pending.Revision == Volatile.Read(ref settingsRevision))
                    WriteSettings(pending.Value);
            }
            catch (Exception failure)
            {
                // Explicit flushes rethrow to their caller; only the timer path uses the
                // snapshot's callback.
                if (throwOnFailure) throw;
                if (pending.Revision == Volatile.Read(ref settingsRevision))
                    pending.Failed(failure);
            }
        }
    }

    /// <summary>
    /// Absolute path fixed by the constructor; every file below lives directly in it.
    /// </summary>
    public string DataDir { get; }
    private string SessionPath => Path.Combine(DataDir, "user_session.json");
    private string HistoryPath => Path.Combine(DataDir, "play_history.json");
    private string DownloadRecordsPath => Path.Combine(DataDir, "download_records.json");
    private string SearchHistoryPath => Path.Combine(DataDir, "search_history.json");
    private string MusicSearchHistoryPath => Path.Combine(DataDir, "music_search_history.json");
    private string SettingsPath => Path.Combine(DataDir, "settings.json");
    private string DiagnosticLogPath => Path.Combine(DataDir, "diagnostic.log");
    private string AutomaticDiagnosticCursorPath => Path.Combine(DataDir, "automatic_diagnostic_cursor.json");

    /// <summary>
    /// Caps the cloud upload in BuildCloudPlayHistory and is also the history-count value in the
    /// fallback settings.
    /// </summary>
    public const int HistoryMaxCount = 50;
    /// <summary>
    /// Saving keeps the 200 most recently updated records; loading also stops after 200.
    /// </summary>
    public const int DownloadRecordMaxCount = 200;
    public const int SearchHistoryMaxCount = int.MaxValue;
    /// <summary>
    /// Upper bound in UTF-8 bytes for the on-disk diagnostic log and for an in-memory batch waiting
    /// to be written.
    /// </summary>
    public const int DiagnosticLogMaxBytes = 512 * 1024;
    /// <summary>
    /// Default cap in UTF-8 bytes for one automatic upload batch, which is then cut back to a whole
    /// line.
    /// </summary>
    public const int AutomaticDiagnosticUploadMaxBytes = 64 * 1024;
    /// <summary>
    /// Shared by every JSON file here: indented output with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Uses a fixed subfolder of the user's roaming application-data folder.
    /// </summary>
    public LocalDataStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "好追电脑版"))
    {
    }

    private readonly object _sessionLock = new();
    private readonly object _downloadRecordLock = new();
    /// <summary>
    /// Taken when this instance is created; TerminateDownloadBatch(null) only terminates pending
    /// records created before it, which are left over from an earlier run.
    /// </summary>
    private readonly long _downloadSessionStartedAtMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
    /// <summary>
    /// Batch ids whose waiting or running records are rewritten as failed on every later save, so a
    /// late update carrying the old pending state cannot revive a terminated batch.
    /// </summary>
    private readonly HashSet<string> _terminatedDownloadBatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Fixed optional entropy for DPAPI; data protected with it can only be unprotected with the
    /// same bytes under the same Windows user.
    /// </summary>
    private static readonly byte[] SessionEntropy = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("RenlaBex.Account.v1"));
    private readonly object _historyLock = new();
    /// <summary>
    /// Deletion tombstones mapping a history key to the generation at which it was removed; held
    /// only in memory, so they do not survive a restart.
    /// </summary>
    private readonly Dictionary<string, long> _historyDeletions = new(StringComparer.Ordinal);

    internal LocalDataStore(string dataDir)
    {
        // Normalizing to a full path keeps every derived file path stable if the process's current
        // directory changes later.
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
    }

    public UserSession? LoadSession()
    {
        lock (_sessionLock)
        {
            // Any failure, such as a malformed file, bad base64 or data protected for another
            // Windows user, reads as signed out rather than throwing.
            try
            {
                if (!File.Exists(SessionPath)) return null;
                var raw = File.ReadAllText(SessionPath);
                using var root = JsonDocument.Parse(raw);
                // The encrypted form is a JSON object with one base64 property; the decrypted
                // bytes are wiped after deserializing, whether or not that succeeds.
                if (root.RootElement.TryGetProperty("protectedSession", out var protectedSession))
                {
                    var protectedBytes = Convert.FromBase64String(protectedSession.GetString() ?? "");
                    var data = ProtectedData.Unprotect(protectedBytes, SessionEntropy, DataProtectionScope.CurrentUser);
                    try { return JsonSerializer.Deserialize<UserSession>(data, JsonOptions); }
                    finally { CryptographicOperations.ZeroMemory(data); }
                }
                // A file without that property is read as a plaintext session; SaveSession
                // re-enters the session lock, which Monitor allows on the same thread.
                var session = JsonSerializer.Deserialize<UserSession>(raw, JsonOptions);
                if (session is not null) SaveSession(session); // Move legacy session to DPAPI immediately.
                return session;
            }
            catch { return null; }
        }
    }

    public void SaveSession(UserSession session)
    {
        lock (_sessionLock)
        {
            Directory.CreateDirectory(DataDir);
            var tmp = SessionPath + ".tmp";
            try
            {
                // The plaintext JSON is wiped as soon as DPAPI has run, even if protection throws.
                var data = JsonSerializer.SerializeToUtf8Bytes(session, JsonOptions);
                byte[] encrypted;
                try { encrypted = ProtectedData.Protect(data, SessionEntropy, DataProtectionScope.CurrentUser); }
                finally { CryptographicOperations.ZeroMemory(data); }
                var envelope = JsonSerializer.Serialize(new { protectedSession = Convert.ToBase64String(encrypted) }, JsonOptions);
                // Written without a BOM to a temporary file and moved over the old one, so a
                // failed write leaves the previous session intact; errors still reach the caller,
                // and the finally only removes a leftover temporary file.
                File.WriteAllText(tmp, envelope, new UTF8Encoding(false));
                File.Move(tmp, SessionPath, true);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }
    }

    public void ClearSession()
    {
        lock (_sessionLock)
        {
            // Deletion failures are swallowed, so a locked file can leave the session in place
            // without any report.
            try
            {
                if (File.Exists(SessionPath)) File.Delete(SessionPath);
                var tmp = SessionPath + ".tmp";
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch { }
        }
    }

    public List<EpisodeDownloadRecord> LoadDownloadRecords()
    {
        lock (_downloadRecordLock)
        {
            // Only a missing file reads as empty; malformed JSON or a file holding JSON null
            // throws, so a damaged file is reported instead of being read as no records.
            try
            {
                var items = JsonSerializer.Deserialize<List<EpisodeDownloadRecord>>(
                    File.ReadAllText(DownloadRecordsPath),
                    JsonOptions) ?? throw new InvalidDataException("下载记录内容无效，请保留原文件后重试。");
                // Blank keys are dropped and at most 200 records are returned in file order, which
                // SaveDownloadRecords writes newest first.
                return items
                    .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Key))
                    .Take(DownloadRecordMaxCount)
                    .ToList();
            }
            catch (FileNotFoundException) { return []; }
        }
    }

    internal List<EpisodeDownloadRecord> UpdateDownloadRecords(
        Func<List<EpisodeDownloadRecord>, IEnumerable<EpisodeDownloadRecord>> update)
    {
        lock (_downloadRecordLock)
        {
            // The callback receives a copy, so changing that list does not alter current; the file
            // is rewritten only when the result differs element by element under the record type's
            // value equality.
            var current = LoadDownloadRecords();
            var updated = update(new(current)).ToList();
            if (!current.SequenceEqual(updated)) SaveDownloadRecords(updated);
            // The returned list is the callback's raw result, not the filtered, sorted and capped
            // list that SaveDownloadRecords writes.
            return updated;
        }
    }

    /// <summary>
    /// A record counts as pending when flagged as downloading or when its status is waiting or
    /// running, ignoring case.
    /// </summary>
    private static bool PendingDownload(EpisodeDownloadRecord record) =>
        record.CurrentlyDownloading
        || record.Status.Equals("waiting", StringComparison.OrdinalIgnoreCase)
        || record.Status.Equals("running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a failed copy with a fixed batch-terminated message and both timestamps taken from
    /// the clock at call time.
    /// </summary>
    private static EpisodeDownloadRecord TerminatedDownload(EpisodeDownloadRecord record) =>
        record with
        {
            Status = "failed",
            StatusMessage = "批次已终止",
            FailureReason = "批次已终止",
            CurrentlyDownloading = false,
            UpdatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            FinishedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds()
        };

    public void TerminateDownloadBatch(string? batchId = null)
    {
        lock (_downloadRecordLock)
        {
            // An explicit id is remembered even if no record matches yet, so records of that batch
            // saved later are terminated too.
            if (batchId is not null) _terminatedDownloadBatches.Add(batchId);
            var records = LoadDownloadRecords();
            var changed = false;
            for (var index = 0; index < records.Count; index++)
            {
                var record = records[index];
                if (!PendingDownload(record)) continue;
                if (batchId is not null && record.BatchId != batchId) continue;
                // With no id, only pending records created before this store instance are touched;
                // downloads started in this run keep running.
                if (batchId is null && record.CreatedAt >= _downloadSessionStartedAtMs) continue;
                // The batch of every record terminated here is remembered, so a later save that
                // still carries its pending state is terminated again.
                if (!string.IsNullOrEmpty(record.BatchId)) _terminatedDownloadBatches.Add(record.BatchId);
                records[index] = TerminatedDownload(record);
                changed = true;
            }
            // Unchanged records mean no write.
            if (changed) SaveDownloadRecords(records);
        }
    }

    public void MergeDownloadRecords(IEnumerable<EpisodeDownloadRecord> updates, CancellationToken cancellation = default)
    {
        lock (_downloadRecordLock)
        {
            // Cancellation is honoured only before the file is read and before it is written; once
            // SaveDownloadRecords starts, the write completes.
            cancellation.ThrowIfCancellationRequested();
            // A snapshot can contain several mutations for one task. Keep each
            // key's latest record.
            var latest = updates.Where(item => !string.IsNullOrWhiteSpace(item.Key))
                .GroupBy(item => item.Key)
                .Select(group => group.Last())
                .ToList();
            // Stored records whose keys are absent from the updates are kept, and order does not
            // matter because saving sorts by UpdatedAt. Example: updates A1, B, A2 and stored A0,
            // C give A2, B, C.
            var keys = latest.Select(item => item.Key).ToHashSet();
            latest.AddRange(LoadDownloadRecords().Where(item => !keys.Contains(item.Key)));
            cancellation.ThrowIfCancellationRequested();
            SaveDownloadRecords(latest);
        }
    }

    public void SaveDownloadRecords(IEnumerable<EpisodeDownloadRecord> items)
    {
        lock (_downloadRecordLock)
        {
            // Before writing: blank keys dropped, pending records of terminated batches turned
            // into failures, newest UpdatedAt first, and only the first 200 kept.
            var normalized = items.Where(item => !string.IsNullOrWhiteSpace(item.Key))
                .Select(item => PendingDownload(item) && _terminatedDownloadBatches.Contains(item.BatchId)
                    ? TerminatedDownload(item) : item)
                .OrderByDescending(item => item.UpdatedAt)
                .Take(DownloadRecordMaxCount)
                .ToList();
            // A unique temporary name per write, then a replacing move; the finally removes the
            // temporary file if the write or move failed, and the exception still reaches the
            // caller.
            var tmp = DownloadRecordsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(normalized, JsonOptions));
                File.Move(tmp, DownloadRecordsPath, true);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    /// <summary>
    /// Video history is the "video" scope of the signed-in user's search store, or the guest store
    /// when nobody is signed in.
    /// </summary>
    public List<string> LoadSearchHistory() => SearchRecords().List("video");

    public void SaveSearchHistory(IEnumerable<string> items) => ReplaceSearchRecords("video", items);

    public void RememberSearchKeyword(string keyword) => ChangeSearchRecord("video", "add", keyword);

    public void ClearSearchHistory() => ChangeSearchRecord("video", "clear");

    /// <summary>
    /// Music history uses the "music" scope of the same per-user store; unlike the video wrappers,
    /// it also offers removing one keyword.
    /// </summary>
    public List<string> LoadMusicSearchHistory() => SearchRecords().List("music");

    public void SaveMusicSearchHistory(IEnumerable<string> items) => ReplaceSearchRecords("music", items);

    public void RememberMusicSearchKeyword(string keyword) => ChangeSearchRecord("music", "add", keyword);

    public void DeleteMusicSearchKeyword(string keyword) => ChangeSearchRecord("music", "delete", keyword);

    public void ClearMusicSearchHistory() => ChangeSearchRecord("music", "clear");

    public AppSettings LoadSettings()
    {
        // A missing file, a file holding JSON null, and any read or parse failure all yield the
        // same default settings, so a damaged settings file reads as defaults without an error.
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", HistoryMaxCount, "", "", "", null, true, null, null, null, false, null, null, null, false, null, false, "source", null, null);
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions)
                ?? new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", HistoryMaxCount, "", "", "", null, true, null, null, null, false, null, null, null, false, null, false, "source", null, null);
        }
        catch { return new AppSettings(false, "", "", "", "", "", false, false, "", null, "", 0, 0, 7, 22, "", "", HistoryMaxCount, "", "", "", null, true, null, null, null, false, null, null, null, false, null, false, "source", null, null); }
    }

    /// <summary>
    /// The announcement switch of an account owner as last written to the settings file; null when
    /// it holds none (or there is no owner).
    /// </summary>
    internal bool? LoadAccountPreferenceSnapshot(string owner)
    {
        // An empty owner short-circuits to null; because LoadSettings reads the file, a change
        // still waiting in the deferred-save timer is not seen here.
        if (owner.Length == 0) return null;
        var saved = LoadSettings().SuppressedAnnouncementsByAccount;
        return saved is not null && saved.TryGetValue(owner, out var value) ? value : null;
    }

    public void SaveSettings(AppSettings settings)
    {
        long revision;
        lock (settingsQueueGate)
        {
            // SaveSettings already persists synchronously. Without cancelling
            // the debounce, the earlier timer callback could wake up later and
            // overwrite these newer settings with its stale snapshot.
            revision = Interlocked.Increment(ref settingsRevision);
            pendingSettings = null;
            settingsSaveTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        // The queue gate is released before the write gate is taken; if another save takes a newer
        // revision in between, this call writes nothing and returns normally, while a write
        // failure is thrown to the caller.
        lock (settingsWriteGate)
        {
            if (revision == Volatile.Read(ref settingsRevision)) WriteSettings(settings);
        }
    }

    private void WriteSettings(AppSettings settings)
    {
        // Callers hold settingsWriteGate, which also keeps two writers off the single fixed
        // temporary name.
        Directory.CreateDirectory(DataDir);
        var tmp = SettingsPath + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            // The replacing move keeps the old settings whole if serializing or the temporary
            // write fails.
            File.Move(tmp, SettingsPath, true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// One debounced save: its revision, the settings to write, and where a failure on the timer
    /// path is reported.
    /// </summary>
    private sealed record PendingSettings(long Revision, AppSettings Value, Action<Exception> Failed);

    internal static Task<T> QueueDiagnosticIo<T>(Func<T> operation)
    {
        lock (DiagnosticQueueGate)
        {
            // Once an operation is queued, the older pending batch can no longer
            // absorb another line in order; later lines start a new batch.
            pendingDiagnosticAppend = null;
            // Runs after everything queued earlier, whether that finished or failed, because the
            // continuation has no condition; the operation's result or exception is carried only
            // by the returned task.
            var task = diagnosticTail.ContinueWith(_ => operation(), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default);
            diagnosticTail = task;
            return task;
        }
    }

    /// <summary>
    /// A no-op queued behind earlier diagnostic work; awaiting it waits until every line appended
    /// through the queue before the call has been written or dropped.
    /// </summary>
    internal static Task FlushDiagnosticLogAsync() => QueueDiagnosticIo(() => true);

    public void AppendDiagnosticLogAsync(string eventName, string detail)
    {
        // The line, timestamp included, is formatted at call time, not when the write runs.
        var line = DiagnosticLine(eventName, detail);
        lock (DiagnosticQueueGate)
        {
            // Consecutive lines from the same store join the batch still waiting, so a burst
            // becomes one read, trim and rewrite of the log; a waiting batch of another store is
            // replaced as the join target, and that store's next line starts a new batch.
            if (pendingDiagnosticAppend is not null && pendingDiagnosticAppend.Store == this)
            {
                pendingDiagnosticAppend.Add(line);
                return;
            }
            var pending = new PendingDiagnosticAppend(this);
            pending.Add(line);
            pendingDiagnosticAppend = pending;
            // Chained on the shared tail, so batches from every store reach the log in the order
            // they were queued.
            diagnosticTail = diagnosticTail.ContinueWith(
                _ => pending.Write(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }
    /// <summary>
    /// One log line: local time to the millisecond, the event name cut to 80 characters in
    /// brackets, then the detail cut to 3000, ending in a newline; sanitizing removes embedded line
    /// breaks, which the marker and batch searches rely on.
    /// </summary>
    private static string DiagnosticLine(string eventName, string detail) =>
        $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.CurrentCulture)} [{SanitizeLogText(eventName, 80)}] {SanitizeLogText(detail, 3000)}{Environment.NewLine}";

    /// <summary>
    /// Writes at once on the calling thread under the log lock, bypassing the queue, so lines
    /// already queued land after this one.
    /// </summary>
    public void AppendDiagnosticLog(string eventName, string detail)
        => AppendDiagnosticText(DiagnosticLine(eventName, detail));

    private void AppendDiagnosticText(string lines)
    {
        lock (DiagnosticLogLock)
        {
            // Keep a bounded on-disk diagnostic window.
            try
            {
                Directory.CreateDirectory(DataDir);
                // Reading fails loudly here, so an unreadable log is not replaced by only the new
                // lines; the outer catch then drops those lines silently.
                var retained = BoundDiagnosticLog(ReadDiagnosticLog(DiagnosticLogMaxBytes, failOnReadError: true) + lines);
                // Null from the bound means the reserved cursor line alone fills the limit, and
                // nothing is written.
                if (retained is not null) WriteDiagnosticLogAtomically(retained);
            }
            catch { }
        }
    }

    private static string? BoundDiagnosticLog(string text)
    {
        var utf8 = System.Text.Encoding.UTF8.GetBytes(text);
        if (utf8.Length <= DiagnosticLogMaxBytes) return text;
        // Over the limit, the last automatic-upload cursor line is located first so that trimming
        // keeps the marker ReadAutomaticDiagnosticBatch searches for.
        var extraMarker = text.LastIndexOf(" [diagnostic_auto_cursor] marker=", StringComparison.Ordinal);
        var extraMarkerStart = extraMarker < 0 ? -1 : text.LastIndexOf('\n', extraMarker) + 1;
        var extraMarkerEnd = extraMarker < 0 ? -1 : text.IndexOf('\n', extraMarker);
        // The whole line holding that marker, newline included; when no newline follows the
        // marker, nothing is reserved.
        var extra = extraMarkerEnd < 0 ? "" : text[extraMarkerStart..(extraMarkerEnd + 1)];
        // Bytes left for the tail after reserving the marker line. Example: a 100-byte marker line
        // leaves 524,188 of the 524,288 allowed bytes.
        var keep = DiagnosticLogMaxBytes - System.Text.Encoding.UTF8.GetByteCount(extra);
        if (keep <= 0) return null;
        // A cut at a byte offset can split a multi-byte character and starts mid-line, so
        // everything up to the first newline is discarded; with no newline the tail becomes empty.
        text = System.Text.Encoding.UTF8.GetString(utf8, utf8.Length - keep, keep);
        var firstLine = text.IndexOf('\n');
        text = firstLine >= 0 ? text[(firstLine + 1)..] : "";
        // The marker line is put back in front only when trimming cut it off, so exactly one copy
        // remains.
        if (extra.Length > 0 && !text.Contains(extra, StringComparison.Ordinal)) text = extra + text;
        return text;
    }
    public DiagnosticBatch? ReadAutomaticDiagnosticBatch(string marker, string legacyCursor = "",
        int maxBytes = AutomaticDiagnosticUploadMaxBytes)
    {
        lock (DiagnosticLogLock)
        {
            // Without a marker no cursor was started, so there is no batch.
            if (string.IsNullOrEmpty(marker)) return null;
            var text = ReadDiagnosticLog(DiagnosticLogMaxBytes, failOnReadError: false);
            // Only the last occurrence counts and its line must end in a newline; everything up to
            // and including that line is treated as already handled.
            var markerStart = text.LastIndexOf(marker, StringComparison.Ordinal);
            if (markerStart < 0) return null;
            var markerEnd = text.IndexOf('\n', markerStart);
            if (markerEnd < 0) return null;
            var acknowledgedEnd = markerEnd + 1;
            var start = acknowledgedEnd;
            // A legacy cursor found after the marker line moves the start past that text, so lines
            // up to it are not sent again.
            if (!string.IsNullOrEmpty(legacyCursor))
            {
                var legacy = text.IndexOf(legacyCursor, start, StringComparison.Ordinal);
                if (legacy >= 0) start = legacy + legacyCursor.Length;
            }
            var batch = text[start..];
            var utf8 = System.Text.Encoding.UTF8.GetBytes(batch);
            // Capped in UTF-8 bytes and then cut back to the last newline, which also removes a
            // character split by the byte cut; a single line longer than the cap gives an empty
            // batch.
            if (maxBytes > 0 && utf8.Length > maxBytes)
            {
                batch = System.Text.Encoding.UTF8.GetString(utf8, 0, maxBytes);
                var boundary = batch.LastIndexOf('\n');
                batch = boundary >= 0 ? batch[..(boundary + 1)] : "";
            }
            // Because the batch ends on a whole line it is an exact prefix of the text from start,
            // so the acknowledged prefix runs to the batch end and the retained prefix to the end
            // of the marker line.
            return new(batch, text[..(start + batch.Length)], text[..acknowledgedEnd]);
        }
    }

    // Serialize the check and rewrite so concurrent successful uploads cannot
    // replay or skip.
    public bool AcknowledgeAutomaticDiagnosticBatch(DiagnosticBatch batch)
    {
        lock (DiagnosticLogLock)
        {
            try
            {
                // The whole file is read here, not the bounded tail; a read failure or any later
                // error returns false and the log keeps its lines.
                var current = File.ReadAllText(DiagnosticLogPath, System.Text.Encoding.UTF8);
                // This can overlap an ordinary trim, so validate the confirmed
                // prefix immediately before the atomic rewrite.
                if (!current.StartsWith(batch.AcknowledgedPrefix, StringComparison.Ordinal))
                    return false;
                // Keeps everything through the marker line, drops the uploaded lines and keeps
                // whatever was appended after them. Example: lines A, M, B, C, D with batch B, C
                // acknowledged become A, M, D.
                WriteDiagnosticLogAtomically(batch.RetainedPrefix + current[batch.AcknowledgedPrefix.Length..]);
                return true;
            }
            catch { return false; }
        }
    }

    internal bool BeginAutomaticDiagnosticSession(string username, string marker,
        Func<bool> isOwnerCurrent)
    {
        // Verify ownership before and after writing the marker lines so a
        // stale owner cannot save its cursor.
        lock (DiagnosticLogLock) lock (_sessionLock)
            {
                // These cursor methods always take DiagnosticLogLock and then _sessionLock, and
                // the nested calls re-enter them on the same thread.
                if (!isOwnerCurrent()) return false;
                // Written synchronously rather than queued, so the marker line is in the log,
                // unless the append failed, before the cursor naming it is saved; this event name
                // produces the exact text BoundDiagnosticLog preserves.
                AppendDiagnosticLog("diagnostic_session_start", "automatic_upload=true");
                AppendDiagnosticLog("diagnostic_auto_cursor", $"marker={marker}");
                if (!isOwnerCurrent()) return false;
                // Saving through the marker method also clears any stored legacy cursor text.
                SaveAutomaticDiagnosticMarker(username, marker);
                return true;
            }
    }

    internal bool AcknowledgeAutomaticDiagnosticUpload(LocalDataStore.DiagnosticBatch batch,
        string username, string marker, Func<bool> isOwnerCurrent)
    {
        // Preserve one total ownership order before touching several durable
        // files. A stale view model must not confirm against a loaded cursor.
        lock (DiagnosticLogLock) lock (_sessionLock)
            {
                // The stored marker must still be the one the batch was read for; a cursor
                // replaced by another session start or account makes this a no-op.
                if (!isOwnerCurrent() || !LoadAutomaticDiagnosticMarker(username).Equals(marker, StringComparison.Ordinal)) return false;
                if (!AcknowledgeAutomaticDiagnosticBatch(batch)) return false;
                // Re-saving the marker clears the legacy cursor text, whose lines have just been
                // removed.
                SaveAutomaticDiagnosticMarker(username, marker);
                return true;
            }
    }

    /// <summary>
    /// Reads the owner's marker and the batch after it for one upload, and seals that batch: only
    /// the sealed batch can be removed. A failed upload releases the seal, and the next read gives
    /// the same lines again.
    /// </summary>
    internal (string, DiagnosticBatch?) LoadAutomaticDiagnosticMarkerAndSealBatch(string username, Func<bool> isOwnerCurrent)
    {
        lock (DiagnosticLogLock) lock (_sessionLock)
            {
                // Any earlier seal is dropped first, so only the batch returned by the latest call
                // can be removed.
                _sealedDiagnosticBatch = null;
                if (!isOwnerCurrent()) return ("", null);
                var (marker, cursorText) = LoadAutomaticDiagnosticCursor(username);
                // The batch is null when there is no marker or its line is no longer in the log;
                // the user is recorded either way and used later for the acknowledgement.
                _sealedDiagnosticBatch = ReadAutomaticDiagnosticBatch(marker, cursorText);
                _sealedDiagnosticUser = username;
                return (marker, _sealedDiagnosticBatch);
            }
    }

    /// <summary>
    /// Drops the uploaded lines of the sealed batch and keeps the marker as the account's cursor;
    /// false when the batch is not the sealed one or the log or marker changed meanwhile.
    /// </summary>
    internal bool RemoveDiagnosticBatchAndAdvanceSessionMarker(DiagnosticBatch batch, string marker)
    {
        lock (DiagnosticLogLock) lock (_sessionLock)
            {
                // Identity, not content: a batch from an earlier read is refused even if its text
                // is the same.
                if (!ReferenceEquals(batch, _sealedDiagnosticBatch)) return false;
                // Cleared before acknowledging, so one batch is removed at most once even when the
                // acknowledgement fails.
                _sealedDiagnosticBatch = null;
                // Ownership was checked when the batch was sealed, so the owner check here always
                // passes; the stored-marker comparison still applies.
                return AcknowledgeAutomaticDiagnosticUpload(batch, _sealedDiagnosticUser, marker, () => true);
            }
    }

    /// <summary>True when a sealed batch was released.</summary>
    internal bool ReleaseDiagnosticSeal()
    {
        lock (DiagnosticLogLock)
        {
            // Takes only the log lock, which every method touching the seal also holds.
            var released = _sealedDiagnosticBatch is not null;
            _sealedDiagnosticBatch = null;
            return released;
        }
    }

    /// <summary>
    /// The batch handed out by the latest seal and the user it was read for; guarded by
    /// DiagnosticLogLock.
    /// </summary>
    private DiagnosticBatch? _sealedDiagnosticBatch;
    private string _sealedDiagnosticUser = "";

    /// <summary>
    /// Both accessors read the single cursor file and return empty text when it belongs to another
    /// account.
    /// </summary>
    public string LoadAutomaticDiagnosticMarker(string username) => LoadAutomaticDiagnosticCursor(username).Item1;

    public string LoadAutomaticDiagnosticCursorText(string username) => LoadAutomaticDiagnosticCursor(username).Item2;

    private (string, string) LoadAutomaticDiagnosticCursor(string username)
    {
        // A null or blank username gives empty values without touching the file.
        var user = (username ?? "").Trim();
        if (user.Length == 0) return ("", "");
        lock (_sessionLock)
        {
            try
            {
                if (!File.Exists(AutomaticDiagnosticCursorPath)) return ("", "");
                using var json = JsonDocument.Parse(File.ReadAllText(AutomaticDiagnosticCursorPath));
                var root = json.RootElement;
                // The file holds one account at a time; the name is compared ignoring case, and
                // another account or any read or parse failure gives empty values.
                if (!(root.TryGetProperty("username", out var name) ? name.GetString() ?? "" : "")
                    .Equals(user, StringComparison.OrdinalIgnoreCase)) return ("", "");
                return ((root.TryGetProperty("marker", out var value) ? value.GetString() ?? "" : ""),
                    root.TryGetProperty("cursorText", out var cursorValue) ? cursorValue.GetString() ?? "" : "");
            }
            catch { return ("", ""); }
        }
    }

    // The marker keeps successful automatic batches from being replayed after
    // an app restart. Store it with the logical account, not the many window
    // generations that may briefly reference that same account.
    public void SaveAutomaticDiagnosticMarker(string username, string marker)
    {
        SaveAutomaticDiagnosticCursor(username, marker, "");
    }

    public void SaveAutomaticDiagnosticCursor(string username, string marker, string cursorText)
    {
        var user = (username ?? "").Trim();
        var value = (marker ?? "").Trim();
        // A blank user or marker is silently ignored; both are stored trimmed, while cursor text
        // is stored as given.
        if (user.Length == 0 || value.Length == 0) return;
        // Shares the session lock so cursor writes are ordered with the ownership checks above;
        // write errors propagate to the caller.
        lock (_sessionLock)
        {
            var temporary = AutomaticDiagnosticCursorPath + ".tmp";
            try
            {
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(temporary, JsonSerializer.Serialize(new
                {
                    username = user,
                    marker = value,
                    cursorText = cursorText ?? ""
                }, JsonOptions), new UTF8Encoding(false));
                // Replaces any cursor of another account, since the file keeps just one.
                File.Move(temporary, AutomaticDiagnosticCursorPath, true);
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }
    }

    public void ClearAutomaticDiagnosticMarker()
    {
        lock (_sessionLock)
        {
            // Failures are swallowed, so a locked file leaves the cursor in place.
            try
            {
                if (File.Exists(AutomaticDiagnosticCursorPath)) File.Delete(AutomaticDiagnosticCursorPath);
                var temp = AutomaticDiagnosticCursorPath + ".tmp";
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch { }
        }
    }

    private string ReadDiagnosticLog(int maxBytes, bool failOnReadError = false)
    {
        try
        {
            // Returns the last maxBytes bytes decoded as UTF-8, so a read that begins
            // mid-character or mid-line starts with a partial line; zero or a negative limit reads
            // everything.
            if (!File.Exists(DiagnosticLogPath)) return "";
            var bytes = File.ReadAllBytes(DiagnosticLogPath);
            if (maxBytes > 0 && bytes.Length > maxBytes)
                return System.Text.Encoding.UTF8.GetString(
                    bytes, bytes.Length - maxBytes, maxBytes);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch when (!failOnReadError) { return ""; }
    }

    /// <summary>
    /// Replaces the log through a temporary file, so a failed write leaves the old log whole.
    /// Callers hold DiagnosticLogLock.
    /// </summary>
    private void WriteDiagnosticLogAtomically(string text)
    {
        var temporary = DiagnosticLogPath + ".tmp";
        try
        {
            // Written without a BOM; only the temporary-file removal swallows errors, so a failed
            // write or move reaches the caller.
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            File.Move(temporary, DiagnosticLogPath, true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    internal static string SanitizeLogText(string text, int maxLen)
    {
        // Text first passes the API client's redaction; carriage returns, newlines and tabs then
        // become spaces so every entry stays on one line, which the marker and batch logic depends
        // on.
        var cleaned = HaoZhuiApiClient.RedactHongKongLiveLog(text ?? "")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ');
        // Repeats until no double space remains. Example: "a", CR, LF, tab, "b" becomes "a   b"
        // and then "a b".
        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
        cleaned = cleaned.Trim();
        // Zero or a negative limit disables truncation; otherwise the text is cut to maxLen
        // characters plus three dots, so it can reach maxLen + 3.
        if (maxLen <= 0 || cleaned.Length <= maxLen) return cleaned;
        return cleaned[..maxLen] + "...";
    }

    /// <summary>
    /// Reflects the latest load attempt; SavePlayHistory and BuildCloudPlayHistory refuse to
    /// continue while it is set.
    /// </summary>
    public bool HistoryReadFailed { get { lock (_historyLock) return _historyUnreadable; } }
    /// <summary>
    /// Callers can capture this before a request and pass it as requestGeneration; deletions made
    /// afterwards get larger numbers.
    /// </summary>
    public long HistoryDeleteGeneration => Volatile.Read(ref _historyDeleteGeneration);
    private bool _historyUnreadable;
    private long _historyDeleteGeneration;

    private static string HistoryDeletionKey(PlayHistoryItem item)
    {
        // Music entries use their listen identity and others their key, with distinct prefixes so
        // the two namespaces cannot collide.
        return PlayHistoryHelper.IsMusicPlayHistoryItem(item)
            ? "listen:" + PlayHistoryHelper.ListenIdentity(item)
            : "video:" + item.Key;
    }

    public List<PlayHistoryItem> LoadPlayHistory() => LoadPlayHistoryForOwner(null);

    internal List<PlayHistoryItem> LoadPlayHistoryForOwner(string? owner)
    {
        lock (_historyLock)
        {
            try
            {
                // The fixed path is the legacy combined file; with a signed-in
                // owner the per-account watch and listen stores replace it.
                var list = File.Exists(HistoryPath)
                    ? JsonSerializer.Deserialize<List<PlayHistoryItem>>(
                        File.ReadAllBytes(HistoryPath), JsonOptions)
                      ?? throw new JsonException("History must be an array.")
                    : [];
                // A resolved owner swaps the list for watch entries followed by listen entries
                // before merging.
                var listenStore = ListenProgress(owner);
                if (listenStore is not null)
                    list = WatchProgress(owner).List().Concat(listenStore.List()).ToList();
                _historyUnreadable = false;
                return PlayHistoryHelper.MergeHistory(list);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or ArgumentException)
            {
                _historyUnreadable = true;
                return [];
            }
        }
    }

    public void SavePlayHistory(IEnumerable<PlayHistoryItem> items)
    {
        lock (_historyLock)
        {
            // The reload only refreshes the unreadable flag; writing while the current file cannot
            // be read would replace data that was never merged.
            LoadPlayHistory();
            if (_historyUnreadable)
                throw new IOException("播放记录读取失败，已保留原文件，请重试。");
            var merged = PlayHistoryHelper.MergeHistory(items);
            // With a signed-in user the merged list is split between the listen and watch stores
            // and the shared file is left untouched.
            var listenStore = ListenProgress();
            if (listenStore is not null)
            {
                listenStore.Replace(merged.Where(PlayHistoryHelper.IsMusicPlayHistoryItem));
                WatchProgress().Replace(merged.Where(item => !PlayHistoryHelper.IsMusicPlayHistoryItem(item)));
                return;
            }
            var data = JsonSerializer.SerializeToUtf8Bytes(merged, JsonOptions);
            var tmp = HistoryPath + ".tmp";
            try
            {
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data);
                    // Flushed to disk and read back before replacing, so a truncated or
                    // unparseable temporary file never replaces the history; JSON null also fails
                    // the check.
                    stream.Flush(flushToDisk: true);
                }
                if (JsonSerializer.Deserialize<List<PlayHistoryItem>>(
                    File.ReadAllBytes(tmp), JsonOptions) is null)
                    throw new IOException("播放记录写入校验失败。");
                // File.Replace needs an existing target, so a first save falls back to a move.
                if (File.Exists(HistoryPath))
                    File.Replace(tmp, HistoryPath, destinationBackupFileName: null);
                else
                    File.Move(tmp, HistoryPath);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }

    public void UpsertHistoryItem(PlayHistoryItem item, long? requestGeneration = null,
        string? listenOwner = null, bool requireExistingListen = false, Func<bool>? canWrite = null,
        long? progressVersion = null)
    {
        // Items the helper filters out are ignored before any lock or file access.
        if (!PlayHistoryHelper.ShouldKeepPlayHistoryItem(item)) return;
        lock (_historyLock)
        {
            // A progress response may outlive its load generation and owner. Ask
            // for ownership immediately before mutation earlier in this lock; a
            // failed account switch leaves playback progress untouched.
            if (canWrite is not null && !canWrite()) return;
            item = PlayHistoryHelper.NormalizeHistoryItem(item);
            // A response whose generation predates a deletion of this item is dropped, so it
            // cannot bring the deleted entry back.
            if (requestGeneration is not null && WasHistoryDeletedAfter(item, requestGeneration.Value)) return;
            var owner = LoadSession()?.Username.Trim() ?? "";
            // A caller bound to one account is ignored once the session user differs; the
            // comparison is exact and case-sensitive.
            if (listenOwner is not null && listenOwner != owner) return;
            // Music goes to the listen store and everything else to the watch store; both are null
            // when nobody is signed in, which falls through to rewriting the shared file.
            var listenStore = PlayHistoryHelper.IsMusicPlayHistoryItem(item)
                ? ListenProgress(owner) : WatchProgress(owner);
            if (listenStore is not null)
            {
                listenStore.UpsertIfUnchanged(item, requireExistingListen, progressVersion);
                return;
            }
            SavePlayHistory(PlayHistoryHelper.MergeHistory(LoadPlayHistory(), item));
        }
    }

    private bool WasHistoryDeletedAfter(PlayHistoryItem item, long generation)
    {
        // Example: a request started at generation 5 and a deletion stamped 7 reject the item; a
        // deletion stamped 5 or lower lets it through.
        return _historyDeletions.TryGetValue(HistoryDeletionKey(item), out var deletedAt) && deletedAt > generation;
    }

    /// <summary>合并来自云端的播放记录，跳过请求发出后已删除的条目</summary>
    public void MergeCloudPlayHistory(IEnumerable<PlayHistoryItem> items, long requestGeneration)
    {
        lock (_historyLock)
        {
            // Cloud items are filtered, normalized and checked against tombstones before merging
            // with local history; SavePlayHistory throws if local history could not be read, so
            // cloud data alone never replaces an unreadable file.
            SavePlayHistory(PlayHistoryHelper.MergeHistory(
                items.Where(PlayHistoryHelper.ShouldKeepPlayHistoryItem)
                    .Select(PlayHistoryHelper.NormalizeHistoryItem)
                    .Where(item => !WasHistoryDeletedAfter(item, requestGeneration)),
                LoadPlayHistory()));
        }
    }

    public List<PlayHistoryItem> BuildCloudPlayHistory()
    {
        lock (_historyLock)
        {
            var current = LoadPlayHistory();
            // Throws instead of uploading an empty list when the local file could not be read.
            if (_historyUnreadable) throw new IOException("播放记录读取失败，已保留原文件，请重试。");
            var combined = current;
            // Sends the 50 most recently updated entries with their per-episode progress JSON
            // cleared.
            return combined.OrderByDescending(item => item.UpdatedAt).Take(HistoryMaxCount)
                .Select(item => item with { EpisodeProgressJson = "" })
                .ToList();
        }
    }

    public void RemoveHistoryItems(IEnumerable<string> keys)
    {
        lock (_historyLock)
        {
            var selected = new HashSet<string>(keys, StringComparer.Ordinal);
            var current = LoadPlayHistory();
            // Matching is by Key for every entry, music included, although music tombstones use
            // the listen identity.
            var removed = current.Where(item => selected.Contains(item.Key)).ToList();
            SavePlayHistory(current.Where(item => !selected.Contains(item.Key)));
            // Record monotonic deletion tombstones after the file is safely
            // written. A snapshot that began before this returns is rejected.
            foreach (var item in removed)
                _historyDeletions[HistoryDeletionKey(item)] = Interlocked.Increment(ref _historyDeleteGeneration);
        }
    }

    public void RemoveHistoryItem(string key)
    {
        RemoveHistoryItems([key]);
    }

    public void ClearPlayHistory()
    {
        // Removes every key loaded now, so each entry also gets a tombstone; entries added after
        // this read are kept.
        RemoveHistoryItems(LoadPlayHistory().Select(item => item.Key));
    }

    /// <summary>
    /// A separate file from the session: raw DPAPI output without a JSON wrapper, under its own
    /// entropy.
    /// </summary>
    private string RememberedLoginPath => Path.Combine(DataDir, "remembered_login.dat");
    private static readonly byte[] RememberedLoginEntropy = SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("RenlaBex.RememberedLogin.v1"));

    public RememberedLogin? LoadRememberedLogin()
    {
        lock (_sessionLock)
        {
            if (!File.Exists(RememberedLoginPath)) return null;
            byte[]? data = null;
            // Any failure, including a decrypted record with an empty username or password,
            // deletes the stored login and returns null; the plaintext is wiped in every case.
            try
            {
                data = ProtectedData.Unprotect(File.ReadAllBytes(RememberedLoginPath),
                    RememberedLoginEntropy, DataProtectionScope.CurrentUser);
                var login = JsonSerializer.Deserialize<RememberedLogin>(data, JsonOptions);
                // Throwing here sends incomplete records down the same deletion path as decryption
                // failures.
                if (login == null || string.IsNullOrEmpty(login.Username) || string.IsNullOrEmpty(login.Password))
                    throw new CryptographicException();
                return login;
            }
            catch
            {
                ClearRememberedLogin();
                return null;
            }
            finally
            {
                if (data != null) CryptographicOperations.ZeroMemory(data);
            }
        }
    }

    public bool SaveRememberedLogin(string username, string password)
    {
        lock (_sessionLock)
        {
            byte[]? data = null;
            var temporary = RememberedLoginPath + ".tmp";
            try
            {
                // An empty pair is a valid way to clear the fixed device slot.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    return ClearRememberedLogin();
                // The plaintext is wiped in the finally block; the ciphertext goes to a temporary
                // file that is moved over the old one.
                data = JsonSerializer.SerializeToUtf8Bytes(new RememberedLogin(username, password), JsonOptions);
                var encrypted = ProtectedData.Protect(data, RememberedLoginEntropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(temporary, encrypted);
                File.Move(temporary, RememberedLoginPath, true);
                return true;
            }
            catch
            {
                // A failed save also deletes any previously stored login and returns false.
                ClearRememberedLogin();
                return false;
            }
            finally
            {
                if (data != null) CryptographicOperations.ZeroMemory(data);
                try { File.Delete(temporary); } catch { }
            }
        }
    }

    public bool ClearRememberedLogin()
    {
        lock (_sessionLock)
        {
            try
            {
                // File.Delete does not throw for a missing file, so an absent login still returns
                // true; other errors return false, and a failure on the first delete skips the
                // second.
                File.Delete(RememberedLoginPath);
                File.Delete(RememberedLoginPath + ".tmp");
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Raised synchronously on the calling thread after each change made through the wrappers
    /// below.
    /// </summary>
    public event Action? SearchHistoryChanged;
    /// <summary>
    /// A new store object per call, bound to the given owner, else the trimmed session user, else
    /// "guest".
    /// </summary>
    public SearchHistoryStore SearchRecords(string? owner = null) =>
        new(DataDir, owner ?? LoadSession()?.Username.Trim() ?? "guest");
    /// <summary>
    /// Live search history lives in the same per-user store under the "live" scope; this class only
    /// reads it.
    /// </summary>
    public List<string> LoadLiveSearchHistory() => SearchRecords().List("live");
    public void ChangeSearchRecord(string scope, string kind, string word = "")
    {
        SearchRecords().Change(scope, kind, word);
        SearchHistoryChanged?.Invoke();
    }
    private void ReplaceSearchRecords(string scope, IEnumerable<string> words)
    {
        SearchRecords().Replace(scope, words);
        SearchHistoryChanged?.Invoke();
    }
    public void DeleteSearchRecords(string scope, IEnumerable<string> words)
    {
        SearchRecords().DeleteSelected(scope, words);
        SearchHistoryChanged?.Invoke();
    }

    /// <summary>
    /// Static, so every instance, whatever its folder, serializes diagnostic file access through
    /// one lock.
    /// </summary>
    private static readonly object DiagnosticLogLock = new();
    private static readonly object DiagnosticQueueGate = new();
    /// <summary>
    /// Tail of the static diagnostic task chain; replaced under DiagnosticQueueGate each time work
    /// is queued.
    /// </summary>
    private static Task diagnosticTail = Task.CompletedTask;
    /// <summary>
    /// One queued, not yet written group of lines for one store with a running UTF-8 byte count;
    /// Add and Write touch the text only under DiagnosticQueueGate.
    /// </summary>
    private sealed class PendingDiagnosticAppend(LocalDataStore store)
    {
        internal readonly LocalDataStore Store = store;
        private int bytes;
        private StringBuilder text = new();
        internal void Add(string line)
        {
            // Sizes before appending are kept so the line can be undone if trimming fails.
            var length = text.Length;
            var removedBytes = bytes;
            text.Append(line);
            bytes += System.Text.Encoding.UTF8.GetByteCount(line);
            // Over 512 KiB the buffer is trimmed like the on-disk log; if the reserved cursor line
            // alone fills the limit, this line is dropped and the buffer restored.
            if (bytes <= DiagnosticLogMaxBytes) return;
            var retained = BoundDiagnosticLog(text.ToString());
            if (retained is null)
            {
                text.Length = length;
                bytes = removedBytes;
                return;
            }
            text = new(retained);
            bytes = System.Text.Encoding.UTF8.GetByteCount(retained);
        }
        internal void Write()
        {
            string value;
            lock (DiagnosticQueueGate)
            {
                // Detaching first means lines added after this point start a new batch instead of
                // landing in a buffer that has already been read.
                if (ReferenceEquals(pendingDiagnosticAppend, this)) pendingDiagnosticAppend = null;
                value = text.ToString();
            }
            // File work runs outside the queue gate, under the log lock, so new lines keep
            // queueing meanwhile.
            if (value.Length > 0) Store.AppendDiagnosticText(value);
        }
    }
    /// <summary>
    /// Result of one batch read: Text is uploaded, and the two prefixes let the acknowledgement
    /// check that the log is unchanged up to the batch end and rebuild it without the batch; only
    /// this class constructs it, and removal relies on instance identity.
    /// </summary>
    public sealed class DiagnosticBatch
    {
        internal DiagnosticBatch(string text, string acknowledgedPrefix, string retainedPrefix)
        {
            Text = text;
            AcknowledgedPrefix = acknowledgedPrefix;
            RetainedPrefix = retainedPrefix;
        }
        public string Text { get; }
        internal string AcknowledgedPrefix { get; }
        internal string RetainedPrefix { get; }
    }
}
