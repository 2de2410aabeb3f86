/*
 * Runs all speech-engine work on one background thread. That thread creates the native engine and
 * the sink, then repeatedly takes a queued text, takes a copy of the voice settings, synthesizes
 * into the sink and waits for playback to drain. Callers on other threads queue text with Speak,
 * cancel with Stop or an interrupting Speak, and end the worker with Close. All shared fields are
 * guarded by _sync, with Monitor.Wait and PulseAll for wake-ups. Cancellation compares
 * _generation, which Stop, interrupt, Fail and Close bump, against _workerGeneration, which the
 * worker records when it dequeues a text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MireRia.API_Speech
{
    internal sealed class VocalizerPlaybackQueue : IDisposable
    {
        private const string PreferredVoice = "Ting-Ting";
        /// <summary>
        /// Close waits this long for the worker to exit before recording a timeout fault.
        /// </summary>
        private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(5);

        private readonly string _veRoot;
        private readonly Func<string, IVocalizerNative> _nativeFactory;
        private readonly Func<IVocalizerPcmSink> _sinkFactory;
        private readonly Thread _worker;
        private readonly object _sync = new object();
        private readonly Queue<string> _pending = new Queue<string>();
        private IVocalizerNative _native;
        private IVocalizerPcmSink _sink;
        private Exception _initializationFault;
        private Exception _fault;
        private bool _initialized;
        private bool _synthesizing;
        private bool _closing;
        private bool _closeCompleted;
        private bool _closeJoined;
        private bool _disposed;
        private string[] _voices = Array.Empty<string>();
        private string _voice = string.Empty;
        private uint _speed = 50;
        private uint _volume = 100;
        private uint _pitch = 50;
        private long _generation = 1;
        private long _workerGeneration = 1;

        /// <summary>
        /// The constructor blocks until the worker either finishes setup or records a setup fault.
        /// That fault is rethrown through ExceptionDispatchInfo, which keeps its original stack
        /// trace.
        /// </summary>
        internal VocalizerPlaybackQueue(string veRoot, Func<string, IVocalizerNative> nativeFactory, Func<IVocalizerPcmSink> sinkFactory)
        {
            _veRoot = veRoot ?? throw new ArgumentNullException("veRoot");
            _nativeFactory = nativeFactory ?? throw new ArgumentNullException("nativeFactory");
            _sinkFactory = sinkFactory ?? throw new ArgumentNullException("sinkFactory");
            _worker = new Thread(WorkerMain) { IsBackground = true, Name = "VocalizerTTSWorker" };
            _worker.Start();
            lock (_sync)
            {
                while (!_initialized && _initializationFault == null) { Monitor.Wait(_sync); }
            }
            if (_initializationFault != null) { ExceptionDispatchInfo.Capture(_initializationFault).Throw(); }
        }

        /// <summary>
        /// States are checked in order: closed and joined, then faulted, then busy, then idle. A
        /// Close whose join timed out reports the failed state, because it records a timeout fault.
        /// </summary>
        internal States State
        {
            get
            {
                lock (_sync)
                {
                    if (_closeCompleted && _closeJoined) { return States.没有运行; }
                    if (_fault != null) { return States.失败; }
                    if (_pending.Count > 0 || _synthesizing) { return States.正在朗读; }
                    return States.空闲;
                }
            }
        }

        internal uint Speed
        {
            get { lock (_sync) { return _speed; } }
            // Values are clamped on set. SynthesizeText copies them when it starts a text, so a
            // change takes effect from the next text.
            set { lock (_sync) { _speed = VocalizerParameterMap.Clamp(value); } }
        }
        internal uint Volume
        {
            get { lock (_sync) { return _volume; } }
            set { lock (_sync) { _volume = VocalizerParameterMap.Clamp(value); } }
        }
        internal uint Pitch
        {
            get { lock (_sync) { return _pitch; } }
            set { lock (_sync) { _pitch = VocalizerParameterMap.Clamp(value); } }
        }
        internal string Voice
        {
            get { lock (_sync) { return _voice; } }
            set
            {
                // A null or unlisted voice name is ignored without an error.
                if (value == null) { return; }
                lock (_sync) { if (Array.IndexOf(_voices, value) >= 0) { _voice = value; } }
            }
        }
        internal string[] GetVoices() { lock (_sync) { return (string[])_voices.Clone(); } }

        internal bool Speak(string text, bool interrupt)
        {
            // Returns false for empty text, for a queue that is not accepting requests, or when
            // the interrupting sink reset fails, which also puts the queue into the failed state.
            if (string.IsNullOrEmpty(text)) { return false; }
            bool flush = false;
            long generation = 0;
            lock (_sync)
            {
                if (!CanAcceptRequests()) { return false; }
                if (interrupt)
                {
                    // Interrupt drops queued texts and bumps the generation, which cancels the
                    // text being spoken. The sink is reset outside the lock so that reset cannot
                    // block callers waiting on _sync; the new text is queued after that reset.
                    _pending.Clear();
                    AdvanceGeneration();
                    generation = _generation;
                    flush = true;
                }
                else { _pending.Enqueue(text); }
                Monitor.PulseAll(_sync);
            }
            if (flush)
            {
                try { GetSink()?.Reset(); }
                catch (Exception exception) { Fail(exception); return false; }
                lock (_sync)
                {
                    if (!CanAcceptRequests()) { return false; }
                    // A Stop or another interrupt during the reset has cancelled this text.
                    if (_generation != generation) { return true; }
                    _pending.Enqueue(text);
                    Monitor.PulseAll(_sync);
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the pending texts, cancels the text in progress and resets the sink outside the
        /// lock. A failed reset faults the queue and returns false.
        /// </summary>
        internal bool Stop()
        {
            lock (_sync)
            {
                if (!CanAcceptRequests()) { return false; }
                _pending.Clear();
                AdvanceGeneration();
                Monitor.PulseAll(_sync);
            }
            try { GetSink()?.Reset(); }
            catch (Exception exception) { Fail(exception); return false; }
            return true;
        }

        /// <summary>
        /// Later calls return the first call's join result without repeating the shutdown. Sink
        /// reset errors are ignored. If the worker does not exit within ShutdownTimeout, a
        /// TimeoutException becomes the fault unless another fault is already recorded.
        /// </summary>
        internal bool Close()
        {
            lock (_sync)
            {
                if (_closeCompleted) { return _closeJoined; }
                _closing = true;
                AdvanceGeneration();
                _pending.Clear();
                Monitor.PulseAll(_sync);
            }
            try { GetSink()?.Reset(); }
            catch { }
            bool joined = _worker.Join(ShutdownTimeout);
            lock (_sync)
            {
                _closeCompleted = true;
                _closeJoined = joined;
                if (!joined && _fault == null) { _fault = new TimeoutException("VocalizerTTS worker did not exit within " + ShutdownTimeout.TotalSeconds + " seconds."); }
                Monitor.PulseAll(_sync);
            }
            return joined;
        }

        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            Close();
        }

        /// <summary>
        /// The native engine and the sink are created and disposed on this thread. A setup failure
        /// goes to _initializationFault, which wakes the waiting constructor. A later failure goes
        /// to _fault and clears the queue, unless Close is already in progress.
        /// </summary>
        private void WorkerMain()
        {
            Exception fault = null;
            try
            {
                try
                {
                    _native = _nativeFactory(_veRoot);
                    var nativeVoices = _native.Voices;
                    if (nativeVoices == null || nativeVoices.Count == 0) { throw new InvalidOperationException("Vocalizer returned no installed voices."); }
                    string[] copiedVoices = new string[nativeVoices.Count];
                    for (int i = 0; i < copiedVoices.Length; i++) { copiedVoices[i] = nativeVoices[i]; }
                    lock (_sync)
                    {
                        _voices = copiedVoices;
                        _voice = Array.IndexOf(copiedVoices, PreferredVoice) >= 0 ? PreferredVoice : copiedVoices[0];
                    }
                    _sink = _sinkFactory();
                }
                catch (Exception exception) { fault = exception; }
                if (fault == null)
                {
                    // _initialized is set only after the voices and the sink exist, so requests
                    // cannot arrive before the sink is ready.
                    lock (_sync) { _initialized = true; Monitor.PulseAll(_sync); }
                    fault = RunWorkerLoop();
                }
            }
            finally
            {
                CleanupResources();
                lock (_sync)
                {
                    if (fault != null)
                    {
                        if (!_initialized) { _initializationFault = fault; }
                        else if (_fault == null && !_closing) { _fault = fault; _pending.Clear(); }
                    }
                    Monitor.PulseAll(_sync);
                }
            }
        }

        /// <summary>
        /// Returns null when closing or faulted, and otherwise returns the first synthesis fault.
        /// _synthesizing covers the time between dequeue and completion, so State reports busy even
        /// when the queue is empty.
        /// </summary>
        private Exception RunWorkerLoop()
        {
            try
            {
                while (true)
                {
                    string text;
                    lock (_sync)
                    {
                        while (_pending.Count == 0 && !_closing && _fault == null) { Monitor.Wait(_sync); }
                        if (_closing || _fault != null) { return null; }
                        text = _pending.Dequeue();
                        // For example, if _generation is 3 at dequeue, _workerGeneration becomes
                        // 3. A Stop then bumps _generation to 4, and IsCancelled turns true.
                        _workerGeneration = _generation;
                        _synthesizing = true;
                    }
                    Exception fault = SynthesizeText(text);
                    lock (_sync)
                    {
                        _synthesizing = false;
                        Monitor.PulseAll(_sync);
                    }
                    if (fault != null) { return fault; }
                }
            }
            catch (Exception exception) { return exception; }
        }

        /// <summary>
        /// The parameters are copied under the lock so the native calls run without holding _sync.
        /// After a cancellation the sink is reset before Drain, and a drain that did not finish
        /// counts as an error only if the text was not cancelled.
        /// </summary>
        private Exception SynthesizeText(string text)
        {
            try
            {
                string voice;
                uint speed, volume, pitch;
                lock (_sync) { voice = _voice; speed = _speed; volume = _volume; pitch = _pitch; }
                _native.Prepare(voice, speed, volume, pitch);
                _native.Synthesize(text, _sink, IsCancelled);
            }
            catch (Exception exception)
            {
                try { _sink.Reset(); }
                catch { }
                return exception;
            }
            if (IsCancelled())
            {
                try { _sink.Reset(); }
                catch { }
            }
            try
            {
                bool drained = _sink.Drain(Timeout.InfiniteTimeSpan);
                if (!drained && !IsCancelled()) { return new TimeoutException("waveOut playback did not drain."); }
                return null;
            }
            catch (Exception exception)
            {
                try { _sink.Reset(); }
                catch { }
                return exception;
            }
        }

        /// <summary>
        /// Passed to the native wrapper and called from its output callback on the worker thread,
        /// so it takes _sync on every call.
        /// </summary>
        private bool IsCancelled() { lock (_sync) { return _closing || _generation != _workerGeneration; } }
        /// <summary>
        /// Callers already hold _sync.
        /// </summary>
        private bool CanAcceptRequests() { return _initialized && !_closing && !_closeCompleted && _fault == null; }
        /// <summary>
        /// Only the first fault is kept, but every call still clears the queue, cancels the current
        /// text and resets the sink.
        /// </summary>
        private void Fail(Exception fault)
        {
            lock (_sync)
            {
                if (_fault == null) { _fault = fault; }
                _pending.Clear();
                AdvanceGeneration();
                Monitor.PulseAll(_sync);
            }
            try { GetSink()?.Reset(); }
            catch { }
        }
        /// <summary>
        /// Zero is skipped so _generation never holds 0.
        /// </summary>
        private void AdvanceGeneration() { _generation++; if (_generation == 0) { _generation = 1; } }
        private IVocalizerPcmSink GetSink() { lock (_sync) { return _sink; } }
        /// <summary>
        /// Called only from the worker's finally block. The sink is disposed before the native
        /// engine, with errors ignored so both are released.
        /// </summary>
        private void CleanupResources()
        {
            try { _sink?.Dispose(); } catch { }
            _sink = null;
            try { _native?.Dispose(); } catch { }
            _native = null;
        }
    }
}
