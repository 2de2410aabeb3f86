using System;
using System.Collections.Generic;
using System.Threading;

namespace MireRia.API_Speech
{
    /// <summary>
    /// VVTTS 的播放队列：一个工作线程依次开始每段文本，并等到底层不再朗读后才开始下一段。
    /// 停止时清空队列并取消正在等待的文本，再由调用方给出的函数停止底层朗读。
    /// </summary>
    internal sealed class VVTTSPlaybackQueue : IDisposable
    {
        private const int SpeakingPollMilliseconds = 10;

        private readonly Func<string, CancellationToken, VVTTSResult> _startSpeaking;
        private readonly Func<bool> _isSpeaking;
        private readonly object _sync = new object();
        private readonly Queue<string> _pending = new Queue<string>();
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Thread _worker;
        private bool _disposed;

        internal VVTTSPlaybackQueue(Func<string, CancellationToken, VVTTSResult> startSpeaking, Func<bool> isSpeaking)
        {
            _startSpeaking = startSpeaking ?? throw new ArgumentNullException(nameof(startSpeaking));
            _isSpeaking = isSpeaking ?? throw new ArgumentNullException(nameof(isSpeaking));
        }

        internal bool Enqueue(string text)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return false;
                }
                _pending.Enqueue(text);
                // The worker starts with the first text, so an instance whose engine never
                // initialised leaves no thread behind.
                if (_worker == null)
                {
                    _worker = new Thread(ProcessQueue) { IsBackground = true, Name = "VVTTS playback" };
                    _worker.Start();
                }
                Monitor.PulseAll(_sync);
                return true;
            }
        }

        /// <summary>
        /// The pending texts are dropped and the current token cancelled before stopNative runs, so a
        /// text the worker has just taken is either refused as Busy or stopped by stopNative.
        /// </summary>
        internal VVTTSResult Stop(Func<VVTTSResult> stopNative)
        {
            CancellationTokenSource cancelled;
            lock (_sync)
            {
                _pending.Clear();
                cancelled = _cancellation;
                _cancellation = new CancellationTokenSource();
            }
            cancelled.Cancel();
            return stopNative();
        }

        public void Dispose()
        {
            CancellationTokenSource cancelled;
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _pending.Clear();
                cancelled = _cancellation;
                Monitor.PulseAll(_sync);
            }
            // The worker is not joined: it may be waiting for the native thread, which Dispose's
            // caller is about to use for cleanup.
            cancelled.Cancel();
        }

        private void ProcessQueue()
        {
            while (true)
            {
                string text;
                CancellationToken token;
                lock (_sync)
                {
                    while (_pending.Count == 0 && !_disposed)
                    {
                        Monitor.Wait(_sync);
                    }
                    if (_disposed)
                    {
                        return;
                    }
                    text = _pending.Dequeue();
                    token = _cancellation.Token;
                }
                if (_startSpeaking(text, token) != VVTTSResult.Success)
                {
                    continue;
                }
                while (!token.IsCancellationRequested && _isSpeaking())
                {
                    token.WaitHandle.WaitOne(SpeakingPollMilliseconds);
                }
            }
        }
    }
}
