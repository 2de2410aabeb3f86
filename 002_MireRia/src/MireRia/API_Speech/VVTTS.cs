/*
 * Wraps a native speech engine in a managed object and sends every native call through one shared
 * background thread. Public methods take the static _nativeSync lock and hand a delegate to
 * InvokeNative. InvokeNative queues the delegate as a NativeCall, wakes the worker loop in
 * ProcessNativeCalls, blocks until the call has run, and rethrows any exception on the caller.
 * Queued playback goes through VVTTSPlaybackQueue, which receives StartSpeakingCore and
 * IsSpeakingCore as callbacks, and Parameters shares the same lock and result recorder. Dispose
 * marks the object, queues one cleanup call and waits briefly, and a later Initialize waits for
 * that cleanup to finish first.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MireRia.API_Speech
{
    /// <summary>
    /// ViaVoice TTS 对外公开的语音合成类型。
    ///
    /// 设计约定：
    /// 1. 参数通过属性直接读取和设置。
    /// 2. 合成和播放函数通过 bool / VVTTSResult 返回执行结果。
    /// 3. 所有本机调用均在内部的专用线程中执行。
    /// </summary>
    public sealed class VVTTS : ITTS, ISpeech, IDisposable
    {
        /// <summary>
        /// 原生 ViaVoice DLL 文件名。
        /// </summary>
        public const string DllName = "ViaVoiceTTS.dll";

        /// <summary>
        /// 语速、音量、音高、头部大小、粗糙度和气息度的默认最小值。
        /// 语速和音高使用此值与 <see cref="MaximumParameter" /> 表示的百分制范围；
        /// 其余参数直接使用原始范围 0 到 100。
        /// </summary>
        public const int MinimumParameter = 0;

        /// <summary>
        /// 百分制参数的最大值。
        /// 语速和音高对外使用 0 到 100 范围；ViaVoice 原生接口使用 0 到 250 范围。
        /// </summary>
        public const int MaximumParameter = 100;

        /// <summary>
        /// ViaVoice 原生语速接口的最大值。
        /// </summary>
        public const int MaximumRate = 250;

        /// <summary>
        /// Upper bound on how long Dispose waits for the queued cleanup before returning; if the
        /// wait times out, the cleanup still runs later on the worker thread.
        /// </summary>
        private const int NativeCleanupWaitMilliseconds = 500;

        /// <summary>
        /// Guards _nativeCleanupCall so that Dispose and Initialize agree on which cleanup call is
        /// the current one.
        /// </summary>
        private static readonly object _nativeCleanupSync = new object();
        /// <summary>
        /// Monitor for the call queue: producers pulse it after enqueueing, and the worker waits on
        /// it while the queue is empty.
        /// </summary>
        private static readonly object _nativeCallSync = new object();
        /// <summary>
        /// Static, so every instance and its Parameters object serialize on one lock around a
        /// disposed check and the native call that follows it.
        /// </summary>
        private static readonly object _nativeSync = new object();
        /// <summary>
        /// First-in, first-out list of pending calls, taken one at a time by the single worker
        /// thread.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<NativeCall> _nativeCalls =
            new System.Collections.Generic.Queue<NativeCall>();

        /// <summary>
        /// Most recently queued cleanup. It stays set after it completes, so WaitForNativeCleanup
        /// finds the finished call and returns at once.
        /// </summary>
        private static NativeCall _nativeCleanupCall;
        /// <summary>
        /// Worker thread that runs every queued call; InvokeNative compares the current thread
        /// against it to detect reentry.
        /// </summary>
        private static System.Threading.Thread _nativeThread;

        private readonly VVTTSPlaybackQueue _playbackQueue;
        /// <summary>
        /// Serializes Speak, Stop and Dispose so that a stop and the enqueue after it are not
        /// interleaved with another caller's stop or enqueue.
        /// </summary>
        private readonly object _operationSync = new object();
        private bool _disposed;
        /// <summary>
        /// Stored as an int so Volatile can read and write it from any thread; LastResult casts it
        /// back to the enum.
        /// </summary>
        private int _lastResult;

        /// <summary>
        /// 使用系统默认发音人初始化ViaVoice语音合成实例。
        /// </summary>
        /// <param name="dllDirectory">
        /// 包含 ViaVoiceTTS.dll 及运行所需非托管依赖项的目录。
        /// 传入 null 或空字符串时仅使用本机默认搜索路径，不会添加当前程序集目录。
        /// </param>
        public VVTTS(string dllDirectory = null)
        {
            // Parameters and the playback queue must exist before Initialize runs, because
            // ApplyInitialVoice reapplies the voice through Parameters.
            Parameters = CreateParameters();
            _playbackQueue = new VVTTSPlaybackQueue(StartSpeakingCore, IsSpeakingCore);
            // Any result other than Success or AlreadyInitialized throws, so a constructor that
            // returns leaves the engine ready.
            ThrowIfInitializationFailed(Initialize(dllDirectory));
        }

        /// <summary>
        /// 使用指定语言和系统默认发音人初始化ViaVoice语音合成实例。
        /// </summary>
        /// <param name="language">底层语音合成的语言。</param>
        /// <param name="dllDirectory">包含 ViaVoiceTTS.dll 及依赖项的目录。</param>
        public VVTTS(VVTTSLanguage language, string dllDirectory = null)
        {
            Parameters = CreateParameters();
            _playbackQueue = new VVTTSPlaybackQueue(StartSpeakingCore, IsSpeakingCore);
            ThrowIfInitializationFailed(Initialize(language, dllDirectory));
        }

        /// <summary>
        /// 得到语音合成的语速、音量、音高、头部大小、粗糙度、气息度、音色和语言参数。
        /// </summary>
        public VVTTSParameters Parameters { get; }

        /// <summary>
        /// 得到最近一个公开API的执行结果。
        /// </summary>
        public VVTTSResult LastResult => (VVTTSResult)Volatile.Read(ref _lastResult);

        /// <summary>
        /// 得到一个值，指示底层语音合成是否已初始化。
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                lock (_nativeSync)
                {
                    // Short-circuits on disposal, so a disposed object queues no native call and
                    // reports false.
                    return !IsDisposed() && InvokeNative(() => VVTTSNative.IsInitialized() != 0);
                }
            }
        }

        /// <summary>
        /// 得到一个值，指示底层语音合成是否正在合成或播放。
        /// </summary>
        public bool IsSpeaking
        {
            get
            {
                lock (_nativeSync)
                {
                    // Both checks run in one worker call, and because of the && IsSpeaking is only
                    // queried after IsInitialized reports nonzero.
                    return !IsDisposed() && InvokeNative(() => VVTTSNative.IsInitialized() != 0 && VVTTSNative.IsSpeaking() != 0);
                }
            }
        }

        /// <summary>
        /// 得到或设置语速。值域为 0 到 100，对应 ViaVoice 原生的 0 到 250。
        /// </summary>
        public uint Speed
        {
            get => Parameters.Speed;
            set => Parameters.Speed = value;
        }

        /// <summary>
        /// 得到或设置音量。值域为 0 到 100，对应 ViaVoice 原生接口。
        /// </summary>
        public uint Volume
        {
            get => Parameters.Volume;
            set => Parameters.Volume = value;
        }

        /// <summary>
        /// 得到或设置音高。值域为 0 到 100。
        /// </summary>
        public uint Pitch
        {
            get => Parameters.Pitch;
            set => Parameters.Pitch = value;
        }

        /// <summary>
        /// 得到或设置当前发音人。值为 ViaVoice 发音人名称：
        /// Male1、Female1、Child、Male2、Male3、Female2和ElderlyFemale。
        /// </summary>
        public string Voice
        {
            get => Parameters.VoiceName;
            set => Parameters.VoiceName = value;
        }

        /// <summary>
        /// 初始化底层语音合成器。
        /// </summary>
        /// <param name="dllDirectory">
        /// 包含 ViaVoiceTTS.dll 及依赖项的目录。
        /// 传入 null 或空字符串时仅使用本机默认搜索路径，不会添加当前程序集目录。
        /// </param>
        /// <returns>Success 表示本次调用完成初始化；AlreadyInitialized 表示底层语音合成已就绪。</returns>
        public VVTTSResult Initialize(string dllDirectory = null)
        {
            // Throws PlatformNotSupportedException in a 64-bit process before anything touches the
            // native library.
            Ensure32BitProcess();
            // Waits for any cleanup queued by an earlier Dispose to finish and rethrows its
            // exception, if it had one, before initializing again.
            WaitForNativeCleanup();
            lock (_nativeSync)
            {
                ThrowIfDisposed();
                VVTTSResult result = SetLastResult(InvokeNative(() => VVTTSNative.Initialize(dllDirectory)));
                // On success, the current voice and any modified parameters are pushed to the
                // engine again.
                return ApplyInitialVoice(result);
            }
        }

        /// <summary>
        /// 使用指定语言初始化底层语音合成器。
        /// </summary>
        /// <param name="language">底层语音合成的语言。</param>
        /// <param name="dllDirectory">包含 ViaVoiceTTS.dll 及依赖项的目录。</param>
        /// <returns>Success 或 AlreadyInitialized 表示底层语音合成已就绪。</returns>
        public VVTTSResult Initialize(VVTTSLanguage language, string dllDirectory = null)
        {
            Ensure32BitProcess();
            WaitForNativeCleanup();
            lock (_nativeSync)
            {
                ThrowIfDisposed();
                VVTTSResult result = SetLastResult(InvokeNative(() => VVTTSNative.InitializeWithLanguage(dllDirectory, (int)language)));
                if (result == VVTTSResult.Success || result == VVTTSResult.AlreadyInitialized)
                {
                    // Only the cached language is updated here, because the native initializer has
                    // already received the language as an argument.
                    Parameters.SetLanguageCache(language);
                    result = ApplyInitialVoice(result);
                }
                return result;
            }
        }

        /// <summary>
        /// 将文本加入ViaVoice的播放队列。方法会立即返回，播放在单线程队列中依次完成。
        /// </summary>
        /// <param name="text">要合成的文本。</param>
        /// <param name="mode">
        /// true表示先停止当前播放，再将新文本加入队列；false表示追加到队列末尾。
        /// 该参数只影响播放和队列行为，不影响参数设置和合成函数。
        /// </param>
        /// <returns>true表示文本已成功加入队列；false表示参数无效、对象未初始化、已处置或尚未停止旧播放。</returns>
        public bool Speak(string text, bool mode = true)
        {
            // Empty text, disposal or an uninitialized engine return false without changing
            // LastResult.
            if (string.IsNullOrEmpty(text) || IsDisposed() || !IsInitialized)
            {
                return false;
            }
            lock (_operationSync)
            {
                // In replace mode, a stop that does not return Success cancels the enqueue. When
                // mode is false, the stop is skipped entirely.
                if (mode && StopCore() != VVTTSResult.Success)
                {
                    return false;
                }
                // The return value only reports whether the queue accepted the text; the queue
                // starts playback later through StartSpeakingCore.
                return _playbackQueue.Enqueue(text);
            }
        }

        /// <summary>
        /// 直接使用参数合成指定文本并播放，函数返回表示合成及播放过程已结束。
        /// </summary>
        public VVTTSResult SpeakSync(string text)
        {
            ThrowIfDisposed();
            return SpeakSyncCore(text);
        }

        /// <summary>
        /// 使用参数合成指定文本并播放。函数返回已接受合成请求；播放继续进行且不会被覆盖。
        /// 调用 <see cref="Stop" /> 可以停止播放，调用 <see cref="WaitUntilDone" /> 可以等待播放结束。
        /// </summary>
        public VVTTSResult StartSpeaking(string text)
        {
            ThrowIfDisposed();
            // No cancellation token is passed, so this start is never reported as Busy.
            return StartSpeakingCore(text, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// 暂停或继续底层语音合成和播放。
        /// </summary>
        /// <param name="pause">true表示暂停；false表示继续。</param>
        public VVTTSResult Pause(bool pause = true)
        {
            lock (_nativeSync)
            {
                ThrowIfDisposed();
                // The flag is mapped to 1 for pause and 0 for resume.
                return SetLastResult(InvokeNative(() => VVTTSNative.SetPaused(pause ? 1 : 0)));
            }
        }

        /// <summary>
        /// 继续已暂停的底层语音合成和播放。
        /// </summary>
        public VVTTSResult Resume()
        {
            return Pause(false);
        }

        /// <summary>
        /// 阻塞当前线程直到当前合成和播放请求完成。
        /// GUI程序不应在界面线程调用此方法。
        /// </summary>
        public VVTTSResult WaitUntilDone()
        {
            ThrowIfDisposed();
            // Polls until speaking stops; returns Cancelled if the object was disposed during the
            // wait.
            return WaitForSpeakingToEnd();
        }

        /// <summary>
        /// 将文本合成为16位单声道PCM格式的WAV文件。WAV采样率由底层语音合成及当前发音人决定。
        /// </summary>
        public VVTTSResult SynthesizeToFile(string text, string wavPath)
        {
            // Null text is rejected, but empty text is passed on to the engine.
            if (text == null || string.IsNullOrEmpty(wavPath))
            {
                return SetLastResult(VVTTSResult.InvalidParameter);
            }
            lock (_nativeSync)
            {
                ThrowIfDisposed();
                return SetLastResult(InvokeNative(() => VVTTSNative.SynthesizeToFile(text, wavPath)));
            }
        }

        /// <summary>
        /// 将文本合成为16位单声道PCM，并写入托管缓冲区。
        /// </summary>
        /// <param name="text">要合成的文本。</param>
        /// <param name="buffer">接收PCM字节的缓冲区。</param>
        /// <param name="written">返回实际写入的字节数。</param>
        public VVTTSResult SynthesizeToBuffer(string text, byte[] buffer, out int written)
        {
            written = 0;
            if (text == null || buffer == null || buffer.Length == 0)
            {
                return SetLastResult(VVTTSResult.InvalidParameter);
            }
            // Pins the array so native code can write through a raw pointer while the worker runs;
            // the handle is freed in finally even if the call throws.
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                lock (_nativeSync)
                {
                    ThrowIfDisposed();
                    IntPtr bufferPointer = handle.AddrOfPinnedObject();
                    // A lambda cannot capture an out parameter, so the byte count goes through a
                    // local and is copied to written afterwards.
                    int writtenBytes = 0;
                    VVTTSResult result = SetLastResult(InvokeNative(() => VVTTSNative.SynthesizeToBuffer(text, bufferPointer, buffer.Length, out writtenBytes)));
                    written = writtenBytes;
                    return result;
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// 尝试获取ViaVoice语音合成器版本号。
        /// </summary>
        public VVTTSResult TryGetVersion(out string version)
        {
            // The native call receives Capacity as the buffer limit. The text is read only on
            // Success, and version is empty otherwise.
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(64);
            VVTTSResult result;
            lock (_nativeSync)
            {
                ThrowIfDisposed();
                result = SetLastResult(InvokeNative(() => VVTTSNative.GetVersion(buffer, buffer.Capacity)));
            }
            version = result == VVTTSResult.Success ? buffer.ToString() : string.Empty;
            return result;
        }

        /// <summary>
        /// 得到ViaVoice语音合成器版本号。获取失败时返回空字符串。
        /// </summary>
        public string GetVersion()
        {
            // The result is discarded here, but LastResult still holds it.
            TryGetVersion(out string version);
            return version;
        }

        /// <summary>
        /// 得到最近一次底层操作的错误描述。
        /// </summary>
        public string GetLastError()
        {
            lock (_nativeSync)
            {
                // There is no disposed check, so ThrowIfInitializationFailed and SetOrThrow can
                // still read the message. A zero pointer gives an empty string; otherwise the
                // pointer is read as an ANSI C string.
                IntPtr nativeValue = InvokeNative(() => VVTTSNative.GetLastError());
                return nativeValue == IntPtr.Zero
                    ? string.Empty
                    : Marshal.PtrToStringAnsi(nativeValue);
            }
        }

        /// <summary>
        /// 得到当前状态编码：-1 对象已处置，其他值为底层语音合成返回的状态编码。
        /// </summary>
        public int GetStatus()
        {
            lock (_nativeSync)
            {
                // Returns -1 without any native call when the object is disposed.
                return IsDisposed() ? -1 : InvokeNative(VVTTSNative.GetStatus);
            }
        }

        /// <summary>
        /// 得到ViaVoice的发音人名称集合：
        /// Male1、Female1、Child、Male2、Male3、Female2和ElderlyFemale。
        /// 这些名称可直接设置给 <see cref="Voice" />。
        /// </summary>
        public string[] GetVoices()
        {
            return Parameters.GetVoices();
        }

        /// <summary>
        /// 得到底层语音合成器当前状态。
        /// </summary>
        public States GetState()
        {
            lock (_nativeSync)
            {
                // Disposal and an uninitialized engine both map to 没有运行; otherwise the native
                // speaking flag picks 说话 or 不说话.
                if (IsDisposed() || InvokeNative(VVTTSNative.IsInitialized) == 0)
                {
                    return States.没有运行;
                }
                return InvokeNative(VVTTSNative.IsSpeaking) != 0 ? States.说话 : States.不说话;
            }
        }

        /// <summary>
        /// 停止底层语音合成和播放。底层未初始化且没有正在进行的操作时返回false。
        /// </summary>
        public bool Stop()
        {
            // A disposed object returns false without changing LastResult.
            if (IsDisposed())
            {
                return false;
            }
            lock (_operationSync)
            {
                return StopCore() == VVTTSResult.Success;
            }
        }

        /// <summary>
        /// 关闭底层语音合成并释放非托管句柄。
        /// 清理在专用线程中进行；对象立即标记为已处置，并在有限时间内等待清理完成后返回。
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// 停止当前处理并关闭ViaVoice语音合成所拥有的本机资源。重复调用不产生副作用。
        /// </summary>
        public void Dispose()
        {
            NativeCall cleanupCall;
            lock (_operationSync)
            {
                // Checked under _operationSync so that concurrent Dispose calls run the body only
                // once.
                if (IsDisposed())
                {
                    return;
                }
                // Marked first, so every later IsDisposed check refuses new work while the cleanup
                // is queued.
                Volatile.Write(ref _disposed, true);
                _playbackQueue.Dispose();
                // Reuses a cleanup call that has not yet completed, so several instances disposing
                // together queue only one.
                cleanupCall = StartNativeCleanup();
                SetLastResult(VVTTSResult.Success);
            }
            // Waits outside the lock and with a timeout; if the worker is busy, Dispose can return
            // before the engine is uninitialized.
            WaitForNativeCleanup(cleanupCall, NativeCleanupWaitMilliseconds);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return "VVTTS";
        }

        private VVTTSParameters CreateParameters()
        {
            // Gives the parameter object this instance's result recorder, error reader and
            // disposal check, plus the shared native lock; the Func<int, VVTTSResult> target
            // selects the int overload of SetLastResult.
            return new VVTTSParameters(SetLastResult, GetLastError, ThrowIfDisposed, _nativeSync);
        }

        private VVTTSResult ApplyInitialVoice(VVTTSResult result)
        {
            if (result != VVTTSResult.Success && result != VVTTSResult.AlreadyInitialized)
            {
                return result;
            }

            // 初始化成功或底层已初始化时，重新应用当前发音人及已设置的参数。
            VVTTSResult voiceResult = Parameters.SetVoice(Parameters.Voice);
            // SetVoice has already recorded its failure in LastResult, and that failure replaces
            // the initialization result for the caller.
            if (voiceResult != VVTTSResult.Success)
            {
                return voiceResult;
            }

            // Writes the initialization result back, because SetVoice and the reapplied parameters
            // overwrote LastResult.
            return SetLastResult(result);
        }

        /// <summary>
        /// Used directly by StartSpeaking and SpeakSync, and passed to the playback queue as its
        /// start callback. A cancelled token is reported as Busy without calling the engine.
        /// </summary>
        private VVTTSResult StartSpeakingCore(string text, System.Threading.CancellationToken token)
        {
            if (text == null)
            {
                return SetLastResult(VVTTSResult.InvalidParameter);
            }
            lock (_nativeSync)
            {
                if (IsDisposed())
                {
                    // Disposal returns NotInitialized here instead of throwing.
                    return SetLastResult(VVTTSResult.NotInitialized);
                }
                if (token.IsCancellationRequested)
                {
                    return SetLastResult(VVTTSResult.Busy);
                }
                return SetLastResult(InvokeNative(() => VVTTSNative.SpeakAsync(text)));
            }
        }

        private VVTTSResult SpeakSyncCore(string text)
        {
            if (text == null)
            {
                return SetLastResult(VVTTSResult.InvalidParameter);
            }
            VVTTSResult startResult = StartSpeakingCore(text, System.Threading.CancellationToken.None);
            if (startResult != VVTTSResult.Success)
            {
                return startResult;
            }
            return WaitForSpeakingToEnd();
        }

        /// <summary>
        /// Same check as IsSpeaking; the playback queue and the polling loop in
        /// WaitForSpeakingToEnd both use it.
        /// </summary>
        private bool IsSpeakingCore()
        {
            lock (_nativeSync)
            {
                return !IsDisposed() && InvokeNative(() => VVTTSNative.IsInitialized() != 0 && VVTTSNative.IsSpeaking() != 0);
            }
        }

        private VVTTSResult WaitForSpeakingToEnd()
        {
            // Each poll takes _nativeSync and makes a round trip to the worker, then sleeps 10 ms,
            // so the end of speech is noticed within about one interval plus that round trip.
            while (IsSpeakingCore())
            {
                System.Threading.Thread.Sleep(10);
            }
            // Why the loop ended decides the result: disposal gives Cancelled, and anything else
            // gives Success.
            return SetLastResult(IsDisposedCore() ? VVTTSResult.Cancelled : VVTTSResult.Success);
        }

        private bool IsDisposedCore()
        {
            lock (_nativeSync)
            {
                return IsDisposed();
            }
        }

        private VVTTSResult StopCore()
        {
            // The queue receives StopNativeCore as its stop action, and whatever the queue returns
            // becomes LastResult.
            return SetLastResult(_playbackQueue.Stop(StopNativeCore));
        }

        private VVTTSResult StopNativeCore()
        {
            lock (_nativeSync)
            {
                // An uninitialized or disposed engine yields NotInitialized without calling the
                // native stop.
                return IsDisposed() || InvokeNative(VVTTSNative.IsInitialized) == 0
                    ? SetLastResult(VVTTSResult.NotInitialized)
                    : SetLastResult(InvokeNative(VVTTSNative.Stop));
            }
        }

        /// <summary>
        /// Runs on the worker as a queued call, so it calls the native functions directly, without
        /// InvokeNative or locks. It does nothing if the engine is not initialized, and otherwise
        /// stops any speech before uninitializing.
        /// </summary>
        private static void CleanupNativeCore()
        {
            if (VVTTSNative.IsInitialized() == 0)
            {
                return;
            }
            if (VVTTSNative.IsSpeaking() != 0)
            {
                VVTTSNative.Stop();
            }
            VVTTSNative.Uninitialize();
        }

        internal static TResult InvokeNative<TResult>(Func<TResult> action)
        {
            // 所有本机调用都在专用线程中执行。在该线程上重入时直接调用，
            // 不能再排队到自身后等待，否则会永久阻塞。
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            if (Thread.CurrentThread == _nativeThread)
            {
                return action();
            }

            TResult result = default(TResult);
            // The worker writes the result through the captured local, and waiting on the event
            // makes that write visible on this thread.
            using (NativeCall call = QueueNativeCall(() => result = action()))
            {
                call.Wait();
                // An exception thrown by the native delegate is rethrown on the calling thread.
                call.ThrowIfFailed();
            }
            return result;
        }

        private static NativeCall StartNativeCleanup()
        {
            lock (_nativeCleanupSync)
            {
                // A new cleanup is queued only when none exists or the previous one has finished.
                if (_nativeCleanupCall == null || _nativeCleanupCall.IsCompleted)
                {
                    _nativeCleanupCall = QueueNativeCall(CleanupNativeCore);
                }
                return _nativeCleanupCall;
            }
        }

        private static NativeCall QueueNativeCall(Action action)
        {
            NativeCall call = new NativeCall(action);
            lock (_nativeCallSync)
            {
                // The worker is started lazily under the queue lock, and started again if the
                // previous thread has exited.
                EnsureNativeThread();
                _nativeCalls.Enqueue(call);
                // Wakes the worker if it is waiting on an empty queue.
                System.Threading.Monitor.Pulse(_nativeCallSync);
            }
            return call;
        }

        private static void EnsureNativeThread()
        {
            if (_nativeThread != null && _nativeThread.IsAlive)
            {
                return;
            }
            _nativeThread = new Thread(ProcessNativeCalls);
            // A background thread, so it does not keep the process alive at exit.
            _nativeThread.IsBackground = true;
            _nativeThread.Name = "VVTTS native";
            _nativeThread.Start();
        }

        private static void ProcessNativeCalls()
        {
            while (true)
            {
                NativeCall call;
                lock (_nativeCallSync)
                {
                    while (_nativeCalls.Count == 0)
                    {
                        // Wait releases the lock while the worker is idle, and the loop rechecks
                        // Count after each wakeup.
                        System.Threading.Monitor.Wait(_nativeCallSync);
                    }
                    call = _nativeCalls.Dequeue();
                }
                // Run catches exceptions, so one failing call does not end the worker loop.
                call.Run();
            }
        }

        /// <summary>
        /// Loops because another Dispose may replace _nativeCleanupCall while this thread waits. It
        /// returns once there is no cleanup call, or once the call it waited for is still the
        /// current one.
        /// </summary>
        private static void WaitForNativeCleanup()
        {
            while (true)
            {
                NativeCall cleanupCall;
                lock (_nativeCleanupSync)
                {
                    cleanupCall = _nativeCleanupCall;
                }
                if (cleanupCall == null)
                {
                    return;
                }
                cleanupCall.Wait();
                // A failed cleanup surfaces here and makes the waiting Initialize throw.
                cleanupCall.ThrowIfFailed();
                lock (_nativeCleanupSync)
                {
                    if (ReferenceEquals(_nativeCleanupCall, cleanupCall))
                    {
                        return;
                    }
                }
            }
        }

        private static void WaitForNativeCleanup(NativeCall cleanupCall, int timeoutMilliseconds)
        {
            // The return value is ignored, so a timeout simply lets Dispose return.
            cleanupCall?.Wait(timeoutMilliseconds);
        }

        private VVTTSResult SetLastResult(int result)
        {
            return SetLastResult((VVTTSResult)result);
        }

        private VVTTSResult SetLastResult(VVTTSResult result)
        {
            Volatile.Write(ref _lastResult, (int)result);
            return result;
        }

        private void ThrowIfInitializationFailed(VVTTSResult result)
        {
            if (result == VVTTSResult.Success || result == VVTTSResult.AlreadyInitialized)
            {
                return;
            }
            // Uses the native error text when there is any and otherwise falls back to the result
            // name.
            string error = GetLastError();
            throw new InvalidOperationException(string.IsNullOrEmpty(error)
                ? $"ViaVoice初始化失败：{result}。"
                : "ViaVoice初始化失败：" + error);
        }

        private void ThrowIfDisposed()
        {
            if (IsDisposed())
            {
                throw new ObjectDisposedException(nameof(VVTTS));
            }
        }

        private bool IsDisposed()
        {
            return Volatile.Read(ref _disposed);
        }

        private static void Ensure32BitProcess()
        {
            if (Environment.Is64BitProcess)
            {
                throw new PlatformNotSupportedException(
                    "ViaVoicePortable仅支持x86（32位）宿主程序。");
            }
        }

        /// <summary>
        /// One queued unit of work: the worker calls Run, and the thread that queued it waits on
        /// the event and then checks for a stored exception.
        /// </summary>
        private sealed class NativeCall : IDisposable
        {
            private readonly Action _action;
            private readonly System.Threading.ManualResetEventSlim _completed =
                new System.Threading.ManualResetEventSlim();
            private Exception _exception;

            internal NativeCall(Action action)
            {
                _action = action ?? throw new ArgumentNullException(nameof(action));
            }

            internal bool IsCompleted => _completed.IsSet;

            internal void Run()
            {
                try
                {
                    _action();
                }
                catch (Exception ex)
                {
                    // The exception is stored instead of thrown, so the worker loop keeps running
                    // and the waiting thread can rethrow it.
                    _exception = ex;
                }
                finally
                {
                    // Set in finally so waiters are released whether the action succeeds or
                    // throws.
                    _completed.Set();
                }
            }

            internal void Wait()
            {
                _completed.Wait();
            }

            internal bool Wait(int timeoutMilliseconds)
            {
                return _completed.Wait(timeoutMilliseconds);
            }

            internal void ThrowIfFailed()
            {
                if (_exception != null)
                {
                    throw _exception;
                }
            }

            public void Dispose()
            {
                _completed.Dispose();
            }
        }
    }
}
