/*
 * Wraps the native speech engine for a single voice instance. The constructor loads the libraries,
 * resolves the function table, acquires the platform interfaces, initializes the engine, lists the
 * voices and opens a starting voice. Prepare either reopens the instance for a different voice or
 * reapplies the parameters to the current one. Synthesize passes UTF-8 text to the engine, which
 * calls HandleOutput to ask the active sink for PCM buffers and to hand back the filled ones.
 * Synthesize and the callback share _activeSink, _isCancelled, _currentBuffer, _hasCurrentBuffer
 * and CallbackFault. Cleanup undoes only the native steps whose flags show they succeeded, in
 * reverse order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MireRia.API_Speech
{
    internal sealed class VocalizerNative : IVocalizerNative
    {
        private const string PreferredVoice = "Ting-Ting";
        /// <summary>
        /// The callback returns this to make the engine stop. ProcessTextToSpeech returning it
        /// counts as a normal end, not an error.
        /// </summary>
        private const uint VeCancellationResult = 0x80000807;

        private readonly VocalizerLibrarySet _libraries;
        private readonly VocalizerFunctionTable _functions;
        /// <summary>
        /// The delegate is held in a field so it stays reachable for as long as the engine holds
        /// the function pointer registered through SetOutDevice. A temporary delegate could be
        /// collected while native code still calls it.
        /// </summary>
        private readonly VeOutputCallback _outputCallback;
        private VeInstall _install;
        private VeHandle _speechClass;
        private VeHandle _voiceInstance;
        private string _currentVoice;
        /// <summary>
        /// The next four pointers are unmanaged blocks owned by this instance. Cleanup frees them
        /// through Free, which also zeroes them.
        /// </summary>
        private IntPtr _commonPath;
        private IntPtr _dataRootPath;
        private IntPtr _pathArray;
        private IntPtr _markerBuffer;
        /// <summary>
        /// These three flags record which native setup steps succeeded, so Cleanup releases exactly
        /// those steps.
        /// </summary>
        private bool _interfacesAcquired;
        private bool _speechInitialized;
        private bool _voiceOpen;
        private bool _disposed;
        private IVocalizerPcmSink _activeSink;
        private Func<bool> _isCancelled;
        private VocalizerPcmBuffer _currentBuffer;
        /// <summary>
        /// True while _currentBuffer has been handed to the engine and not yet submitted back to
        /// the sink. Only one buffer may be outstanding at a time.
        /// </summary>
        private bool _hasCurrentBuffer;
        private string[] _voices = Array.Empty<string>();

        internal VocalizerNative(string root)
            : this(root, new Win32NativeLibraryApi(), null)
        {
        }

        /// <summary>
        /// A null functions argument resolves the table from the loaded libraries. If resolving the
        /// table or Initialize throws, Cleanup releases whatever was acquired so far before the
        /// exception is rethrown. Library loading happens before the try, so a load failure leaves
        /// nothing to clean up.
        /// </summary>
        internal VocalizerNative(string root, INativeLibraryApi libraryApi, VocalizerFunctionTable functions)
        {
            VocalizerResourceLayout layout = VocalizerResourceLayout.Resolve(root);
            _libraries = VocalizerLibrarySet.Load(layout, libraryApi);
            // This must be assigned before Initialize, because OpenVoice registers it with the
            // engine.
            _outputCallback = HandleOutput;
            try
            {
                _functions = functions ?? VocalizerFunctionTable.Resolve(_libraries, libraryApi);
                Initialize(layout);
            }
            catch
            {
                Cleanup();
                throw;
            }
        }

        public System.Collections.Generic.IReadOnlyList<string> Voices { get { return _voices; } }
        public Exception CallbackFault { get; private set; }

        /// <summary>
        /// A null or unlisted voice falls back to the current one. For example, Prepare("X", 60,
        /// 80, 50) with "X" not installed only reapplies the parameters to the open voice. A
        /// different voice closes the instance and opens a new one. If that reopen fails,
        /// _voiceOpen stays false, so Cleanup does not close the instance twice.
        /// </summary>
        public void Prepare(string voice, uint speed, uint volume, uint pitch)
        {
            ThrowIfDisposed();
            if (!ContainsVoice(voice))
            {
                voice = _currentVoice;
            }
            if (!string.Equals(voice, _currentVoice, StringComparison.Ordinal))
            {
                CheckResult(_functions.Close(_voiceInstance), "ve_ttsClose");
                _voiceOpen = false;
                OpenVoice(voice, speed, volume, pitch);
            }
            else
            {
                ApplyParameters(voice, speed, volume, pitch);
            }
        }

        public void Synthesize(string text, IVocalizerPcmSink sink, Func<bool> isCancelled)
        {
            ThrowIfDisposed();
            if (text == null) { throw new ArgumentNullException("text"); }
            if (sink == null) { throw new ArgumentNullException("sink"); }
            if (isCancelled == null) { throw new ArgumentNullException("isCancelled"); }
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            // One extra byte is allocated for the terminating zero, while TextLength excludes it.
            // For example, "hi" gives 2 bytes, a 3-byte buffer and TextLength 2.
            IntPtr textBuffer = Marshal.AllocHGlobal(utf8.Length + 1);
            try
            {
                Marshal.Copy(utf8, 0, textBuffer, utf8.Length);
                Marshal.WriteByte(textBuffer, utf8.Length, 0);
                VeInputText input = new VeInputText { TextFormat = VocalizerConstants.NormalText, TextLength = new UIntPtr((uint)utf8.Length), Text = textBuffer };
                // The output callback reads these fields during ProcessTextToSpeech, so they are
                // set before the call and cleared in finally.
                CallbackFault = null;
                _activeSink = sink;
                _isCancelled = isCancelled;
                _hasCurrentBuffer = false;
                uint result = _functions.ProcessTextToSpeech(_voiceInstance, ref input);
                // A callback fault is checked first. After a fault the callback returns the
                // cancellation result, which would otherwise pass as a normal end.
                if (CallbackFault != null) { throw new InvalidOperationException("Vocalizer output callback failed.", CallbackFault); }
                if (result != 0 && result != VeCancellationResult) { CheckResult(result, "ve_ttsProcessText2Speech"); }
            }
            finally
            {
                _hasCurrentBuffer = false;
                _activeSink = null;
                _isCancelled = null;
                Marshal.FreeHGlobal(textBuffer);
            }
        }

        /// <summary>
        /// Repeated calls are no-ops. Every later public call throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            Cleanup();
        }

        /// <summary>
        /// The order matters. GetInterfaces fills _install, whose heap and log handles Open needs,
        /// and Initialize then yields _speechClass. The path array holds two pointers, the common
        /// directory and then the data root, which matches DataInstallCount = 2.
        /// </summary>
        private void Initialize(VocalizerResourceLayout layout)
        {
            _commonPath = Marshal.StringToHGlobalUni(layout.CommonDirectory);
            _dataRootPath = Marshal.StringToHGlobalUni(layout.DataRoot);
            _pathArray = Marshal.AllocHGlobal(IntPtr.Size * 2);
            Marshal.WriteIntPtr(_pathArray, 0, _commonPath);
            Marshal.WriteIntPtr(_pathArray, IntPtr.Size, _dataRootPath);
            // One marker block sized for MarkerCount entries is reused for every output buffer
            // request.
            _markerBuffer = Marshal.AllocHGlobal(VocalizerConstants.MarkerCount * Marshal.SizeOf(typeof(VeMarkerInfo)));

            // _install is kept as a field because Open reads its handles and ReleaseInterfaces
            // receives it again in Cleanup.
            _install = new VeInstall { FormatVersion = VocalizerConstants.VeCurrentVersion, BinaryBrokerInfo = IntPtr.Zero };
            VPlatformResources resources = new VPlatformResources { FormatVersion = VocalizerConstants.VPlatformCurrentVersion, DataInstallCount = 2, DataInstallPaths = _pathArray };
            CheckResult(_functions.GetInterfaces(ref _install, ref resources), "vplatform_GetInterfaces");
            _interfacesAcquired = true;
            CheckResult(_functions.Initialize(ref _install, out _speechClass), "ve_ttsInitialize");
            _speechInitialized = true;

            _voices = EnumerateVoices();
            if (_voices.Length == 0) { throw new InvalidOperationException("Vocalizer returned no installed voices."); }
            string initialVoice = ContainsVoice(PreferredVoice) ? PreferredVoice : _voices[0];
            // These starting values match VocalizerPlaybackQueue's initial speed, volume and
            // pitch.
            OpenVoice(initialVoice, 50, 100, 50);
        }

        /// <summary>
        /// Both list calls follow a two-call pattern. The first call, with a null buffer, reports
        /// the count, and the second fills a buffer of that capacity. Only the smaller of the two
        /// counts is read: if 3 are reported and the second call returns capacity 2, two entries
        /// are read. Voices are de-duplicated by ordinal name across languages, keeping the order
        /// in which each name first appears.
        /// </summary>
        private string[] EnumerateVoices()
        {
            System.Collections.Generic.List<string> voices = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            ushort languageCount = 0;
            CheckResult(_functions.GetLanguageList(_speechClass, IntPtr.Zero, ref languageCount), "ve_ttsGetLanguageList");
            // With zero languages the result is empty, and Initialize then throws.
            if (languageCount == 0) { return voices.ToArray(); }
            int languageSize = Marshal.SizeOf(typeof(VeLanguage));
            IntPtr languages = Marshal.AllocHGlobal(languageSize * languageCount);
            try
            {
                ushort capacity = languageCount;
                CheckResult(_functions.GetLanguageList(_speechClass, languages, ref capacity), "ve_ttsGetLanguageList");
                int count = Math.Min((int)languageCount, (int)capacity);
                for (int i = 0; i < count; i++)
                {
                    VeLanguage language = (VeLanguage)Marshal.PtrToStructure(IntPtr.Add(languages, i * languageSize), typeof(VeLanguage));
                    string languageName = ReadLanguageName(language);
                    EnumerateVoicesForLanguage(languageName, voices, seen);
                }
            }
            finally { Marshal.FreeHGlobal(languages); }
            return voices.ToArray();
        }

        private void EnumerateVoicesForLanguage(string languageName, System.Collections.Generic.List<string> voices, System.Collections.Generic.HashSet<string> seen)
        {
            // The language name is passed to the engine as a zero-terminated UTF-8 string, which
            // is freed after both voice-list calls.
            IntPtr nameBuffer = AllocateUtf8(languageName);
            try
            {
                ushort count = 0;
                CheckResult(_functions.GetVoiceList(_speechClass, nameBuffer, IntPtr.Zero, ref count), "ve_ttsGetVoiceList");
                if (count == 0) { return; }
                int voiceSize = Marshal.SizeOf(typeof(VeVoiceInfo));
                IntPtr list = Marshal.AllocHGlobal(voiceSize * count);
                try
                {
                    ushort capacity = count;
                    CheckResult(_functions.GetVoiceList(_speechClass, nameBuffer, list, ref capacity), "ve_ttsGetVoiceList");
                    int countToRead = Math.Min((int)count, (int)capacity);
                    for (int i = 0; i < countToRead; i++)
                    {
                        VeVoiceInfo voice = (VeVoiceInfo)Marshal.PtrToStructure(IntPtr.Add(list, i * voiceSize), typeof(VeVoiceInfo));
                        string name = ReadVoiceName(voice);
                        // Empty names are skipped. seen.Add returns false for a name that an
                        // earlier language already listed.
                        if (name.Length > 0 && seen.Add(name)) { voices.Add(name); }
                    }
                }
                finally { Marshal.FreeHGlobal(list); }
            }
            finally { Marshal.FreeHGlobal(nameBuffer); }
        }

        /// <summary>
        /// The instance is opened first, then the parameters are applied and the output callback is
        /// registered. _currentVoice changes only after all three steps succeed. If a later step
        /// throws, _voiceOpen is already true, so Cleanup still closes the instance.
        /// </summary>
        private void OpenVoice(string voice, uint speed, uint volume, uint pitch)
        {
            CheckResult(_functions.Open(_speechClass, _install.HeapHandle, _install.LogHandle, out _voiceInstance), "ve_ttsOpen");
            _voiceOpen = true;
            ApplyParameters(voice, speed, volume, pitch);
            VeOutputDeviceInfo output = new VeOutputDeviceInfo { UserData = IntPtr.Zero, OutputCallback = _outputCallback };
            CheckResult(_functions.SetOutDevice(_voiceInstance, ref output), "ve_ttsSetOutDevice");
            _currentVoice = voice;
        }

        /// <summary>
        /// The full list is sent each time, including the voice name and the fixed modes. Speed,
        /// volume and pitch are mapped through VocalizerParameterMap. The structs are copied into
        /// one unmanaged block that is freed after SetParamList returns.
        /// </summary>
        private void ApplyParameters(string voice, uint speed, uint volume, uint pitch)
        {
            VeParameter[] parameters = new[]
            {
                CreateStringParameter(VocalizerConstants.ParamVoice, voice),
                CreateNumberParameter(VocalizerConstants.ParamMarkerMode, VocalizerConstants.MarkerOn),
                CreateNumberParameter(VocalizerConstants.ParamInitMode, VocalizerConstants.InitLoadOnceOpenAll),
                CreateNumberParameter(VocalizerConstants.ParamTextMode, VocalizerConstants.TextModeStandard),
                CreateNumberParameter(VocalizerConstants.ParamCharacterType, VocalizerConstants.CharacterTypeUtf8),
                CreateNumberParameter(VocalizerConstants.ParamReadMode, VocalizerConstants.ReadModeSentence),
                CreateNumberParameter(VocalizerConstants.ParamFrequency, 22),
                CreateNumberParameter(VocalizerConstants.ParamVolume, (ushort)VocalizerParameterMap.Clamp(volume)),
                CreateNumberParameter(VocalizerConstants.ParamSpeechRate, (ushort)VocalizerParameterMap.ToNativeSpeed(speed)),
                CreateNumberParameter(VocalizerConstants.ParamPitch, (ushort)VocalizerParameterMap.ToNativePitch(pitch))
            };
            int size = Marshal.SizeOf(typeof(VeParameter));
            IntPtr list = Marshal.AllocHGlobal(size * parameters.Length);
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // fDeleteOld is false because the block is freshly allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(parameters[i], IntPtr.Add(list, i * size), false);
                }
                CheckResult(_functions.SetParamList(_voiceInstance, list, (ushort)parameters.Length), "ve_ttsSetParamList");
            }
            finally { Marshal.FreeHGlobal(list); }
        }

        /// <summary>
        /// Returns 0 to let the engine continue and the cancellation result to stop it. No
        /// exception reaches native code. A fault is stored in CallbackFault, the sink is reset
        /// with its own errors ignored, and the engine is told to stop. Synthesize then rethrows
        /// the fault.
        /// </summary>
        private uint HandleOutput(VeHandle instance, IntPtr userData, ref VeCallbackMessage message)
        {
            try
            {
                switch (message.Message)
                {
                    case VocalizerConstants.MessageOutputBufferRequest:
                        if (IsCancelled()) { return VeCancellationResult; }
                        return HandleBufferRequest(message.Parameter);
                    case VocalizerConstants.MessageOutputBufferDone:
                        // On cancellation the outstanding buffer is still handed back to the sink,
                        // with 0 bytes, so the sink gets it back.
                        if (IsCancelled()) { return CancelCurrentBuffer(); }
                        return HandleBufferDone(message.Parameter);
                    case VocalizerConstants.MessageEndProcess:
                        if (_activeSink != null) { _activeSink.EndSynthesis(); }
                        return 0;
                    default:
                        return IsCancelled() ? VeCancellationResult : 0u;
                }
            }
            catch (Exception exception)
            {
                CallbackFault = exception;
                try { if (_activeSink != null) { _activeSink.Reset(); } }
                catch { }
                return VeCancellationResult;
            }
        }

        /// <summary>
        /// Reads the engine's output descriptor, points it at a buffer acquired from the sink and
        /// at the shared marker block, and writes it back. When Acquire returns a buffer with a
        /// zero Data pointer, no buffer is available and synthesis is cancelled.
        /// </summary>
        private uint HandleBufferRequest(IntPtr outputPointer)
        {
            if (outputPointer == IntPtr.Zero) { throw new InvalidOperationException("Vocalizer returned a null output buffer descriptor."); }
            if (_activeSink == null) { throw new InvalidOperationException("Vocalizer requested output without an active sink."); }
            if (_hasCurrentBuffer) { throw new InvalidOperationException("Vocalizer requested a second PCM buffer before completing the first."); }

            VocalizerPcmBuffer buffer = _activeSink.Acquire(_isCancelled);
            if (buffer.Data == IntPtr.Zero) { return VeCancellationResult; }
            VeOutputData output = (VeOutputData)Marshal.PtrToStructure(outputPointer, typeof(VeOutputData));
            output.PcmBufferLength = new UIntPtr((uint)buffer.Capacity);
            output.OutputPcmBuffer = buffer.Data;
            output.MarkerListLength = new UIntPtr((uint)(VocalizerConstants.MarkerCount * Marshal.SizeOf(typeof(VeMarkerInfo))));
            output.MarkerList = _markerBuffer;
            Marshal.StructureToPtr(output, outputPointer, false);
            _currentBuffer = buffer;
            _hasCurrentBuffer = true;
            return 0;
        }

        /// <summary>
        /// The reported byte count must fit the buffer's capacity and an int. For example, with a
        /// 4096-byte buffer, a count of 5000 throws, and HandleOutput turns that into a
        /// CallbackFault.
        /// </summary>
        private uint HandleBufferDone(IntPtr outputPointer)
        {
            if (outputPointer == IntPtr.Zero) { throw new InvalidOperationException("Vocalizer returned a null completed buffer descriptor."); }
            if (_activeSink == null || !_hasCurrentBuffer) { throw new InvalidOperationException("Vocalizer completed a PCM buffer that is not owned by the sink."); }
            VeOutputData output = (VeOutputData)Marshal.PtrToStructure(outputPointer, typeof(VeOutputData));
            ulong bytes = ((UIntPtr)output.PcmBufferLength).ToUInt64();
            if (bytes > (ulong)_currentBuffer.Capacity || bytes > int.MaxValue)
            {
                throw new InvalidOperationException("Vocalizer returned an invalid PCM byte count: " + bytes + ".");
            }
            VocalizerPcmBuffer completed = _currentBuffer;
            // The buffer is marked as no longer outstanding before Submit, so a throwing Submit
            // cannot lead to the same buffer being submitted again.
            _hasCurrentBuffer = false;
            _activeSink.Submit(completed, (int)bytes);
            return 0;
        }

        private uint CancelCurrentBuffer()
        {
            if (_activeSink != null && _hasCurrentBuffer)
            {
                VocalizerPcmBuffer buffer = _currentBuffer;
                _hasCurrentBuffer = false;
                _activeSink.Submit(buffer, 0);
            }
            return VeCancellationResult;
        }

        private bool IsCancelled() { return _isCancelled != null && _isCancelled(); }

        /// <summary>
        /// Runs from Dispose and from a failed constructor. Each native release is wrapped so later
        /// steps still run. The flags are reset and Free zeroes the pointers, so a second call
        /// repeats nothing. The _functions check covers a constructor that failed before the table
        /// was resolved.
        /// </summary>
        private void Cleanup()
        {
            if (_voiceOpen && _functions != null) { try { _functions.Close(_voiceInstance); } catch { } _voiceOpen = false; }
            if (_speechInitialized && _functions != null) { try { _functions.UnInitialize(_speechClass); } catch { } _speechInitialized = false; }
            if (_interfacesAcquired && _functions != null) { try { _functions.ReleaseInterfaces(ref _install); } catch { } _interfacesAcquired = false; }
            Free(ref _markerBuffer);
            Free(ref _pathArray);
            Free(ref _dataRootPath);
            Free(ref _commonPath);
            try { if (_libraries != null) { _libraries.Dispose(); } } catch { }
        }

        private bool ContainsVoice(string voice)
        {
            if (voice == null) { return false; }
            for (int i = 0; i < _voices.Length; i++)
            {
                if (string.Equals(_voices[i], voice, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        private void ThrowIfDisposed() { if (_disposed) { throw new ObjectDisposedException("VocalizerNative"); } }
        /// <summary>
        /// Any nonzero code throws with the code in eight hex digits. For example, a result of 1
        /// gives "failed with Vocalizer error 0x00000001."
        /// </summary>
        private static void CheckResult(uint result, string operation)
        {
            if (result != 0) { throw new InvalidOperationException(operation + " failed with Vocalizer error 0x" + result.ToString("X8") + "."); }
        }

        private static VeParameter CreateNumberParameter(uint id, ushort value)
        {
            return new VeParameter { Id = id, Value = new VeParameterValue { Number = value } };
        }

        /// <summary>
        /// Copies the UTF-8 bytes into the fixed buffer inside the parameter struct. Lengths of
        /// MaximumStringLength or more are rejected so the terminating zero still fits.
        /// </summary>
        private static unsafe VeParameter CreateStringParameter(uint id, string value)
        {
            VeParameter parameter = new VeParameter { Id = id };
            byte[] utf8 = Encoding.UTF8.GetBytes(value);
            if (utf8.Length >= VocalizerConstants.MaximumStringLength) { throw new InvalidOperationException("Vocalizer voice name exceeds 127 UTF-8 bytes: " + value); }
            byte* destination = parameter.Value.StringValue;
            for (int i = 0; i < utf8.Length; i++) { destination[i] = utf8[i]; }
            destination[utf8.Length] = 0;
            return parameter;
        }

        /// <summary>
        /// Returns a zero-terminated UTF-8 copy in unmanaged memory, which the caller must free.
        /// </summary>
        private static IntPtr AllocateUtf8(string value)
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(value);
            IntPtr pointer = Marshal.AllocHGlobal(utf8.Length + 1);
            Marshal.Copy(utf8, 0, pointer, utf8.Length);
            Marshal.WriteByte(pointer, utf8.Length, 0);
            return pointer;
        }

        private static unsafe string ReadLanguageName(VeLanguage language)
        {
            return ReadUtf8(language.Language, VocalizerConstants.MaximumStringLength);
        }

        private static unsafe string ReadVoiceName(VeVoiceInfo voice)
        {
            return ReadUtf8(voice.VoiceName, VocalizerConstants.MaximumStringLength);
        }

        /// <summary>
        /// Stops at the first zero byte or at capacity, so an unterminated field decodes at most
        /// capacity bytes.
        /// </summary>
        private static unsafe string ReadUtf8(byte* value, int capacity)
        {
            int length = 0;
            while (length < capacity && value[length] != 0) { length++; }
            return Encoding.UTF8.GetString(value, length);
        }

        private static void Free(ref IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) { return; }
            Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
        }
    }
}
