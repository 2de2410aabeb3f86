/*
 * Plays 16-bit 22050 Hz mono PCM through the WinMM waveOut API using a fixed pool of four
 * 8192-byte unmanaged buffers. WinMmWaveOutApi is a thin P/Invoke adapter that opens the wave
 * mapper device, and WaveOutPlayer drives it through the IWaveOutApi interface. A producer leases
 * a free buffer with Acquire, fills it, and hands it to Submit, which prepares and writes it; the
 * driver's done callback puts it back in the free queue. A generation counter, stamped on each
 * buffer and in its header's User field, is advanced by Reset and Dispose, so data filled or
 * completed before then is dropped rather than played. One lock guards all state, and its monitor
 * wakes waiters in Acquire, Drain, Reset and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace MireRia.API_Speech {
    internal sealed class WinMmWaveOutApi : IWaveOutApi {
        /// <summary>
        /// The all-ones device id selects the wave mapper, so the system chooses the output device.
        /// </summary>
        private static readonly UIntPtr WaveMapper = new UIntPtr(0xFFFFFFFFu);

        [DllImport("winmm.dll")]
        private static extern uint waveOutOpen(out IntPtr handle, UIntPtr deviceId,
            ref WaveFormatEx format, WaveOutCallback callback, IntPtr instance,
            uint flags);

        [DllImport("winmm.dll")]
        private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header,
            uint headerSize);

        [DllImport("winmm.dll")]
        private static extern uint waveOutWrite(IntPtr handle, IntPtr header,
            uint headerSize);

        [DllImport("winmm.dll")]
        private static extern uint waveOutReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header,
            uint headerSize);

        [DllImport("winmm.dll")]
        private static extern uint waveOutClose(IntPtr handle);

        public uint Open(out IntPtr handle, ref WaveFormatEx format,
            WaveOutCallback callback, IntPtr instance, uint flags) {
            return waveOutOpen(out handle, WaveMapper, ref format, callback,
                instance, flags);
        }

        public uint PrepareHeader(IntPtr handle, IntPtr header, uint headerSize) {
            return waveOutPrepareHeader(handle, header, headerSize);
        }

        public uint Write(IntPtr handle, IntPtr header, uint headerSize) {
            return waveOutWrite(handle, header, headerSize);
        }

        public uint Reset(IntPtr handle) {
            return waveOutReset(handle);
        }

        public uint UnprepareHeader(IntPtr handle, IntPtr header, uint headerSize) {
            return waveOutUnprepareHeader(handle, header, headerSize);
        }

        public uint Close(IntPtr handle) {
            return waveOutClose(handle);
        }
    }

    /// <summary>
    /// 通过 WinMM waveOut 向默认设备输出 Vocalizer 返回的 16 位 22 050Hz 单声道 PCM 片段。
    /// </summary>
    internal sealed class WaveOutPlayer : IVocalizerPcmSink, IDisposable {
        /// <summary>
        /// Message id of the done notification, sent when the driver has finished with a written
        /// buffer.
        /// </summary>
        internal const uint WaveOutDone = 0x3BDu;
        private const uint CallbackFunction = 0x00030000u;
        private const uint WaveOk = 0u;
        /// <summary>
        /// Acquire waits at most this long between checks, because cancellation is seen only by
        /// polling the caller's delegate.
        /// </summary>
        private const int CancellationPollMilliseconds = 10;

        /// <summary>
        /// A buffer moves Free to Filling in Acquire, Filling to Queued in Submit, and back to Free
        /// on completion, reset, rollback or discard.
        /// </summary>
        private enum BufferState {
            Free,
            Filling,
            Queued
        }

        private sealed class WaveBuffer {
            internal WaveBuffer(int index, IntPtr data, IntPtr header, uint generation) {
                Index = index;
                Data = data;
                Header = header;
                Generation = generation;
                State = BufferState.Free;
            }

            internal int Index { get; }
            internal IntPtr Data { get; }
            internal IntPtr Header { get; }
            /// <summary>
            /// Generation in force when the buffer was leased; a mismatch with the player's current
            /// value marks its contents as stale.
            /// </summary>
            internal uint Generation { get; set; }
            internal BufferState State { get; set; }
            /// <summary>
            /// True while the header is prepared with the driver; the done callback leaves it set,
            /// so it must be unprepared before the header is rewritten.
            /// </summary>
            internal bool Prepared { get; set; }
        }

        private readonly IWaveOutApi _api;
        private readonly Action<IntPtr, int> _pcmObserver;
        private readonly WaveOutCallback _callback;
        private readonly object _sync = new object();
        private readonly Queue<WaveBuffer> _freeBuffers = new Queue<WaveBuffer>();
        /// <summary>
        /// Maps each unmanaged header address to its buffer, so the done callback can find the
        /// buffer from the header pointer it receives.
        /// </summary>
        private readonly Dictionary<IntPtr, WaveBuffer> _buffersByHeader =
            new Dictionary<IntPtr, WaveBuffer>();
        private readonly List<WaveBuffer> _buffers = new List<WaveBuffer>();
        private readonly uint _headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
        private IntPtr _handle;
        /// <summary>
        /// Buffers written to the driver and not yet returned; Drain waits for this to reach zero.
        /// </summary>
        private int _queuedCount;
        /// <summary>
        /// Starts at 1 and never takes 0, so a header whose User field is still 0 never matches a
        /// live generation.
        /// </summary>
        private uint _generation = 1;
        /// <summary>
        /// True while Reset is between its two locked sections; Acquire hands out nothing and
        /// Dispose waits while it is set.
        /// </summary>
        private bool _resetting;
        private bool _closing;
        private bool _disposed;
        /// <summary>
        /// An exception caught inside the driver callback, kept instead of thrown into the driver
        /// and raised later by ThrowIfFaulted.
        /// </summary>
        private Exception _callbackFault;

        internal WaveOutPlayer()
            : this(new WinMmWaveOutApi(), null) {
        }

        internal WaveOutPlayer(IWaveOutApi api, Action<IntPtr, int> pcmObserver = null) {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _pcmObserver = pcmObserver;
            // Storing the delegate in a field keeps it reachable for as long as the driver may
            // call it.
            _callback = HandleWaveOutMessage;
            // 16-bit mono gives a block of 2 bytes, and 22050 samples per second times 2 gives
            // 44100 bytes per second. Each 8192-byte buffer holds 4096 samples, about 0.19
            // seconds.
            WaveFormatEx format = new WaveFormatEx {
                FormatTag = 1,
                Channels = 1,
                SamplesPerSecond = 22050,
                AverageBytesPerSecond = 44100,
                BlockAlign = 2,
                BitsPerSample = 16,
                ExtraSize = 0
            };
            // The device is opened before any buffer exists, so a failed open leaves nothing to
            // free.
            CheckResult(_api.Open(out _handle, ref format, _callback, IntPtr.Zero,
                CallbackFunction), "waveOutOpen");
            try {
                for (int index = 0; index < 4; index++)
                    AddBuffer(index);
            }
            catch {
                // If allocation fails, buffers already made are freed and the device is closed; a
                // close error is swallowed so the allocation error is the one rethrown.
                FreeBuffers();
                try { _api.Close(_handle); } catch { }
                _handle = IntPtr.Zero;
                throw;
            }
        }

        public VocalizerPcmBuffer Acquire(Func<bool> isCancelled) {
            if (isCancelled == null)
                throw new ArgumentNullException(nameof(isCancelled));
            lock (_sync) {
                while (true) {
                    // Faults and closing are checked on every pass, so a waiter woken by Dispose
                    // or a failed callback throws instead of waiting on.
                    ThrowIfFaulted();
                    ThrowIfClosing();
                    // Cancellation returns the default lease, which holds no buffer; passing it to
                    // Submit fails lease validation.
                    if (isCancelled())
                        return default;
                    // No buffer is handed out during a reset, since the free queue is being
                    // refilled from reclaimed buffers.
                    if (!_resetting && _freeBuffers.Count > 0) {
                        WaveBuffer buffer = _freeBuffers.Dequeue();
                        // The free queue should hold only Free buffers; any other state means the
                        // bookkeeping is broken, so this throws rather than reusing the buffer.
                        if (buffer.State != BufferState.Free)
                            throw new InvalidOperationException(
                                "A non-free waveOut buffer was present in the free queue.");
                        buffer.State = BufferState.Filling;
                        // Stamping the current generation lets Submit tell whether a Reset
                        // happened while the caller was filling it.
                        buffer.Generation = _generation;
                        return new VocalizerPcmBuffer(buffer.Data,
                            8192, buffer);
                    }
                    // Wait releases the lock, so the done callback can free a buffer and pulse,
                    // and the timeout brings the loop back to poll cancellation.
                    Monitor.Wait(_sync, CancellationPollMilliseconds);
                }
            }
        }

        public void Submit(VocalizerPcmBuffer lease, int byteCount) {
            WaveBuffer buffer = ValidateLease(lease);
            if (byteCount < 0 || byteCount > lease.Capacity)
                throw new ArgumentOutOfRangeException(nameof(byteCount));
            lock (_sync) {
                ThrowIfFaulted();
                ThrowIfClosing();
                if (buffer.State != BufferState.Filling)
                    throw new InvalidOperationException("The PCM buffer is not owned for filling.");
                // A buffer leased before the last Reset, or submitted empty, goes straight back to
                // the free queue without reaching the device.
                if (buffer.Generation != _generation || byteCount == 0) {
                    ReturnFillingBuffer(buffer);
                    return;
                }
                // A buffer reused after playback is still prepared from last time, and its header
                // must be unprepared before its fields are changed.
                if (buffer.Prepared) {
                    uint unprepareResult = _api.UnprepareHeader(_handle, buffer.Header,
                        _headerSize);
                    if (unprepareResult != WaveOk) {
                        // The buffer is returned to the free queue before CheckResult throws, so a
                        // failure does not leak it out of the pool.
                        ReturnFillingBuffer(buffer);
                        CheckResult(unprepareResult, "waveOutUnprepareHeader");
                    }
                    buffer.Prepared = false;
                }
                // The header is copied out, edited and written back, so fields set elsewhere
                // survive. User carries the generation for the done callback to compare, and Flags
                // is cleared before preparing it again.
                WaveHeader header = (WaveHeader)Marshal.PtrToStructure(
                    buffer.Header, typeof(WaveHeader));
                header.Data = buffer.Data;
                header.BufferLength = (uint)byteCount;
                header.BytesRecorded = 0;
                header.User = new UIntPtr(buffer.Generation);
                header.Flags = 0;
                header.Loops = 0;
                Marshal.StructureToPtr(header, buffer.Header, false);
                uint prepareResult = _api.PrepareHeader(_handle, buffer.Header, _headerSize);
                if (prepareResult != WaveOk) {
                    ReturnFillingBuffer(buffer);
                    CheckResult(prepareResult, "waveOutPrepareHeader");
                }
                buffer.Prepared = true;
                buffer.State = BufferState.Queued;
                // The count rises before the write, so RollBackQueuedBuffer can lower it again if
                // the observer or the write throws.
                _queuedCount++;
                try {
                    // The observer sees the exact bytes and length about to be written, inside the
                    // lock and before the device has them.
                    _pcmObserver?.Invoke(buffer.Data, byteCount);
                    CheckResult(_api.Write(_handle, buffer.Header, _headerSize),
                        "waveOutWrite");
                }
                catch {
                    RollBackQueuedBuffer(buffer);
                    throw;
                }
            }
        }

        public void EndSynthesis() {
            // Synthesis end needs no device action here; this only raises any fault recorded by
            // the callback.
            lock (_sync) ThrowIfFaulted();
        }

        public void Reset() {
            lock (_sync) {
                // Only one Reset runs at a time; a second caller waits for the first unless the
                // player starts closing.
                while (_resetting && !_closing)
                    Monitor.Wait(_sync);
                if (_closing || _disposed)
                    return;
                ThrowIfFaulted();
                _resetting = true;
                // Advancing the generation makes every buffer now filling or queued stale, so
                // their later Submit or done callback is ignored.
                AdvanceGeneration();
                Monitor.PulseAll(_sync);
            }
            Exception resetFailure = null;
            try {
                // The device reset runs outside the lock, so done callbacks, which take the same
                // lock, can run during it; they are ignored because of the new generation.
                uint resetResult = _api.Reset(_handle);
                if (resetResult != WaveOk)
                    resetFailure = CreateError(resetResult, "waveOutReset");
            }
            catch (Exception ex) {
                resetFailure = ex;
            }
            lock (_sync) {
                try {
                    if (resetFailure == null)
                        resetFailure = ReleaseResetBuffers();
                }
                catch (Exception ex) {
                    resetFailure ??= ex;
                }
                // The flag is cleared even on failure so Acquire and later Reset calls can
                // continue; only the first error is kept and thrown afterwards.
                _resetting = false;
                Monitor.PulseAll(_sync);
            }
            if (resetFailure != null) throw resetFailure;
        }

        public bool Drain(TimeSpan timeout) {
            Stopwatch timer = Stopwatch.StartNew();
            lock (_sync) {
                while (_queuedCount > 0) {
                    ThrowIfFaulted();
                    if (_closing)
                        return false;
                    // An infinite timeout waits for pulses with no deadline; otherwise each wait
                    // gets only the time left of the original budget.
                    if (timeout == Timeout.InfiniteTimeSpan) {
                        Monitor.Wait(_sync);
                    }
                    else {
                        TimeSpan remaining = timeout - timer.Elapsed;
                        if (remaining <= TimeSpan.Zero)
                            return false;
                        Monitor.Wait(_sync, remaining);
                    }
                }
                // Checked again after the last buffer completes, so a fault recorded in that same
                // callback is not reported as success.
                ThrowIfFaulted();
                return true;
            }
        }

        public void Dispose() {
            Exception failure = null;
            lock (_sync) {
                // A second Dispose returns at once.
                if (_disposed)
                    return;
                _disposed = true;
                // Setting closing makes Acquire and Submit throw, Reset return without acting, and
                // Drain return false.
                _closing = true;
                // Wait for a concurrent Reset to finish before resetting the device.
                while (_resetting)
                    Monitor.Wait(_sync);
                // Every buffer still in flight becomes stale, so done callbacks during the device
                // reset below change nothing.
                AdvanceGeneration();
                Monitor.PulseAll(_sync);
            }
            try {
                uint resetResult = _api.Reset(_handle);
                if (resetResult != WaveOk)
                    failure = CreateError(resetResult, "waveOutReset");
            }
            catch (Exception ex) {
                failure = ex;
            }
            lock (_sync) {
                try {
                    // Every buffer is marked Free and every prepared header unprepared regardless
                    // of the reset's outcome; a release error is kept only when no earlier error
                    // exists.
                    Exception releaseFailure = ReleaseAllPreparedBuffers();
                    if (failure == null) failure = releaseFailure;
                }
                catch (Exception ex) {
                    failure ??= ex;
                }
            }
            bool closed = false;
            try {
                uint closeResult = _api.Close(_handle);
                closed = closeResult == WaveOk;
                if (failure == null && !closed)
                    failure = CreateError(closeResult, "waveOutClose");
            }
            catch (Exception ex) {
                failure ??= ex;
            }
            // waveOutClose may continue into the driver callback path. Only
            // invalidate context and free unmanaged storage once close completes.
            lock (_sync) {
                // The header map and free queue are emptied, so a late callback finds no buffer
                // and a leftover lease cannot be reused.
                _handle = IntPtr.Zero;
                _buffersByHeader.Clear();
                _freeBuffers.Clear();
                Monitor.PulseAll(_sync);
            }
            // When close fails, the unmanaged blocks stay allocated, since the driver may still
            // refer to them.
            if (closed)
                FreeBuffers();
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Number of buffer records still holding unmanaged memory: 4 after construction and 0 once
        /// FreeBuffers has run.
        /// </summary>
        internal int RetainedBufferCount {
            get {
                lock (_sync) return _buffers.Count;
            }
        }

        private void AddBuffer(int index) {
            IntPtr data = IntPtr.Zero;
            IntPtr header = IntPtr.Zero;
            try {
                // Each buffer takes two blocks, the 8192-byte data area and a separate header
                // whose address is the buffer's key.
                data = Marshal.AllocHGlobal(8192);
                header = Marshal.AllocHGlobal((int)_headerSize);
                WaveHeader waveHeader = new WaveHeader {
                    Data = data,
                    BufferLength = 8192u
                };
                Marshal.StructureToPtr(waveHeader, header, false);
                WaveBuffer buffer = new WaveBuffer(index, data, header, _generation);
                _buffers.Add(buffer);
                _buffersByHeader.Add(header, buffer);
                _freeBuffers.Enqueue(buffer);
            }
            catch {
                // On failure only this buffer's blocks are freed here; earlier buffers are already
                // in the list and are freed by the caller.
                if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
                if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                throw;
            }
        }

        private void HandleWaveOutMessage(IntPtr waveOut, uint message,
            IntPtr instance, IntPtr parameter1, IntPtr parameter2) {
            // Only done notifications are handled; open and close messages pass through.
            if (message != WaveOutDone)
                return;
            try {
                lock (_sync) {
                    WaveBuffer buffer;
                    // For a done notification, parameter1 carries the header address that was
                    // written; unknown headers and anything after Dispose are ignored.
                    if (_disposed || !_buffersByHeader.TryGetValue(parameter1, out buffer))
                        return;
                    // A buffer already reclaimed by a reset, or from an older generation, is not
                    // freed a second time.
                    if (buffer.State != BufferState.Queued ||
                        buffer.Generation != _generation) {
                        return;
                    }
                    WaveHeader header = (WaveHeader)Marshal.PtrToStructure(
                        parameter1, typeof(WaveHeader));
                    // The header's own User value must match too, so a stale completion for a
                    // buffer that was rewritten is not counted.
                    if (header.User.ToUInt64() != buffer.Generation)
                        return;
                    // The header stays prepared here; it is unprepared outside the driver
                    // callback before the buffer is next submitted or when the player closes.
                    buffer.State = BufferState.Free;
                    _queuedCount--;
                    _freeBuffers.Enqueue(buffer);
                    Monitor.PulseAll(_sync);
                }
            }
            catch (Exception ex) {
                lock (_sync) {
                    // The fault is stored and waiters woken, so the next Acquire, Submit, Drain or
                    // EndSynthesis raises it on a caller's thread.
                    _callbackFault = ex;
                    Monitor.PulseAll(_sync);
                }
            }
        }

        private Exception ReleaseResetBuffers() {
            Exception failure = null;
            foreach (WaveBuffer buffer in _buffers) {
                // Only buffers still Queued need reclaiming; Filling buffers return through Submit
                // as stale.
                if (buffer.State != BufferState.Queued)
                    continue;
                uint result = buffer.Prepared
                    ? _api.UnprepareHeader(_handle, buffer.Header, _headerSize)
                    : WaveOk;
                // A buffer whose header fails to unprepare stays Queued and counted, so a later
                // Drain does not report an empty queue; the first error is returned.
                if (result != WaveOk) {
                    if (failure == null)
                        failure = CreateError(result, "waveOutUnprepareHeader");
                    continue;
                }
                buffer.Prepared = false;
                buffer.State = BufferState.Free;
                _queuedCount--;
                _freeBuffers.Enqueue(buffer);
            }
            return failure;
        }

        private Exception ReleaseAllPreparedBuffers() {
            Exception failure = null;
            foreach (WaveBuffer buffer in _buffers) {
                if (buffer.Prepared) {
                    uint result = _api.UnprepareHeader(_handle, buffer.Header, _headerSize);
                    if (result != WaveOk && failure == null)
                        failure = CreateError(result, "waveOutUnprepareHeader");
                    if (result == WaveOk)
                        buffer.Prepared = false;
                }
                // Unlike the reset path, every buffer becomes Free and the queued count drops to
                // zero even when an unprepare fails.
                buffer.State = BufferState.Free;
            }
            _queuedCount = 0;
            return failure;
        }

        private void RollBackQueuedBuffer(WaveBuffer buffer) {
            if (buffer.State != BufferState.Queued)
                return;
            // Called with the lock held after a failed observer or write; if the header cannot be
            // unprepared, the fault is recorded and the buffer stays Queued.
            if (buffer.Prepared) {
                try {
                    uint result = _api.UnprepareHeader(_handle, buffer.Header, _headerSize);
                    if (result != WaveOk) {
                        _callbackFault = CreateError(result, "waveOutUnprepareHeader");
                        Monitor.PulseAll(_sync);
                        return;
                    }
                }
                catch (Exception ex) {
                    _callbackFault = ex;
                    Monitor.PulseAll(_sync);
                    return;
                }
                buffer.Prepared = false;
            }
            buffer.State = BufferState.Free;
            _queuedCount--;
            _freeBuffers.Enqueue(buffer);
            Monitor.PulseAll(_sync);
        }

        private void ReturnFillingBuffer(WaveBuffer buffer) {
            buffer.State = BufferState.Free;
            // The buffer is restamped with the current generation, so its next lease starts clean.
            buffer.Generation = _generation;
            _freeBuffers.Enqueue(buffer);
            Monitor.PulseAll(_sync);
        }

        private WaveBuffer ValidateLease(VocalizerPcmBuffer lease) {
            WaveBuffer buffer = lease.Token as WaveBuffer;
            // A lease must carry this pool's record with the same data pointer and capacity 8192;
            // the default lease from a cancelled Acquire has a null token and fails here.
            if (buffer == null || buffer.Data != lease.Data ||
                lease.Capacity != 8192) {
                throw new ArgumentException("The PCM buffer lease does not belong to this waveOut player.",
                    nameof(lease));
            }
            return buffer;
        }

        private void AdvanceGeneration() {
            _generation++;
            // On wrap from the largest uint to 0, 1 is used, which keeps 0 out of use as a
            // generation.
            if (_generation == 0)
                _generation = 1;
        }

        private void ThrowIfFaulted() {
            if (_callbackFault != null)
                throw new InvalidOperationException("The waveOut callback failed.",
                    _callbackFault);
        }

        private void ThrowIfClosing() {
            if (_closing || _disposed)
                throw new ObjectDisposedException(nameof(WaveOutPlayer));
        }

        private static void CheckResult(uint result, string operation) {
            if (result != WaveOk)
                throw CreateError(result, operation);
        }

        private static Exception CreateError(uint result, string operation) {
            return new InvalidOperationException(operation + " failed with WinMM error 0x" +
                result.ToString("X8") + ".");
        }

        private void FreeBuffers() {
            // Frees both unmanaged blocks of each record and then forgets all records, so calling
            // it again frees nothing twice.
            foreach (WaveBuffer buffer in _buffers) {
                if (buffer.Header != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer.Header);
                if (buffer.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer.Data);
            }
            _buffers.Clear();
        }
    }
}
