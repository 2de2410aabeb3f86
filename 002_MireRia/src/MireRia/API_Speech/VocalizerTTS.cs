/*
 * Exposes a speech-output type that forwards its properties and operations to a
 * VocalizerPlaybackQueue, built from a resource folder, a factory for the native engine and a
 * factory for the PCM sink. A static flag taken with an atomic compare-and-swap allows one live
 * instance per process; it is released if construction throws and, on Close, only when the queue
 * reports that it closed. The file also holds the mapping from the public 0 to 100 scale to native
 * speed and pitch, and the lease struct that sinks hand out for PCM data.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using ManagedBass;

namespace MireRia.API_Speech {
    /// <summary>
    /// 基于 VE 资源包的 ITTS 实现。
    /// </summary>
    public sealed class VocalizerTTS : ITTS, ISpeech, IDisposable {
        /// <summary>
        /// Set to 1 while an instance holds the process-wide slot, 0 when free.
        /// </summary>
        private static int _occupied;
        private readonly VocalizerPlaybackQueue _queue;

        /// <summary>
        /// 加载 VE 资源包，默认位于当前进程目录的「VE」子文件夹。
        /// </summary>
        public VocalizerTTS(string veRoot = null)
            : this(veRoot ?? ResolveDefaultVeRoot(),
                   root => new VocalizerNative(root),
                   () => new WaveOutPlayer()) {
        }

        internal static string ResolveDefaultVeRoot() {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VE");
        }

        /// <summary>
        /// Takes the engine and sink as factories, so other implementations can be supplied in
        /// place of the native engine and the waveOut player.
        /// </summary>
        internal VocalizerTTS(
            string veRoot,
            Func<string, IVocalizerNative> nativeFactory,
            Func<IVocalizerPcmSink> sinkFactory) {
            // Only the caller that changes 0 to 1 proceeds; a second constructor call throws until
            // the first instance closes.
            if (Interlocked.CompareExchange(ref _occupied, 1, 0) != 0)
                throw new InvalidOperationException("Only one VocalizerTTS instance may exist per process.");
            try {
                _queue = new VocalizerPlaybackQueue(veRoot, nativeFactory, sinkFactory);
            }
            catch {
                // Frees the slot when building the queue fails, so a later construction can try
                // again.
                Interlocked.Exchange(ref _occupied, 0);
                throw;
            }
        }

        public uint Speed { get => _queue.Speed; set => _queue.Speed = value; }
        public uint Volume { get => _queue.Volume; set => _queue.Volume = value; }
        public uint Pitch { get => _queue.Pitch; set => _queue.Pitch = value; }
        public string Voice { get => _queue.Voice; set => _queue.Voice = value; }

        public string[] GetVoices() => _queue.GetVoices();
        public bool Speak(string text, bool mode = true) => _queue.Speak(text, mode);
        public States GetState() => _queue.State;
        public bool Stop() => _queue.Stop();

        public void Close() {
            // The slot is kept if the queue reports that it did not close, so no new instance can
            // start beside it.
            if (_queue.Close())
                Interlocked.Exchange(ref _occupied, 0);
        }

        /// <summary>
        /// Dispose and Close share one path, so the using pattern releases the slot too.
        /// </summary>
        public void Dispose() => Close();
        public override string ToString() => "VocalizerTTS";
    }

    internal static class VocalizerParameterMap {
        /// <summary>
        /// Values above 100 become 100; every uint is already at least 0.
        /// </summary>
        internal static uint Clamp(uint value) => value > 100 ? 100U : value;

        // 50 maps to the factory value (100).
        // Speed doubles every 25 steps above 50 and halves every 50 steps below; pitch rises a full octave at 100.
        internal static int ToNativeSpeed(uint value) {
            // For example, 100 gives 2^((100 - 50) / 25) * 100 = 400, 75 gives 200, 25 gives
            // 2^(-0.5) * 100 = 70.7, rounded to 71, and 0 gives 50.
            double clamped = Clamp(value);
            double range = clamped >= 50 ? 25.0 : 50.0;
            return (int)Math.Round(Math.Pow(2, (clamped - 50) / range) * 100);
        }

        /// <summary>
        /// Pitch uses one 50-step range on both sides: 0 gives 50, 75 gives 2^0.5 * 100 = 141.4,
        /// rounded to 141, and 100 gives 200.
        /// </summary>
        internal static int ToNativePitch(uint value) {
            double clamped = Clamp(value);
            return (int)Math.Round(Math.Pow(2, (clamped - 50) / 50) * 100);
        }
    }

    /// <summary>
    /// A lease on a sink buffer: Data is the writable memory, Capacity its size in bytes, and Token
    /// lets the sink find its own record of the buffer. The default value, with a null Token, is
    /// what Acquire returns on cancellation.
    /// </summary>
    internal readonly struct VocalizerPcmBuffer {
        internal VocalizerPcmBuffer(IntPtr data, int capacity, object token) {
            Data = data;
            Capacity = capacity;
            Token = token;
        }

        internal IntPtr Data { get; }
        internal int Capacity { get; }
        internal object Token { get; }
    }
}
