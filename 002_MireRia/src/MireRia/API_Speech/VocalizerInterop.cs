using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    #region Structures

    /// <summary>
    /// An engine handle (speech class or voice instance): the engine's data pointer and its check
    /// value, passed by value to every ve_tts call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VeHandle
    {
        internal IntPtr Data;
        internal uint Check;
    }

    /// <summary>
    /// Filled by vplatform_GetInterfaces with the platform's heap, log and data handles, then passed
    /// to ve_ttsInitialize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VeInstall
    {
        internal ushort FormatVersion;
        internal IntPtr BinaryBrokerInfo;
        internal IntPtr HeapHandle;
        internal IntPtr LogHandle;
        internal IntPtr DataHandle;
    }

    /// <summary>
    /// DataInstallPaths points at DataInstallCount wide-string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VPlatformResources
    {
        internal ushort FormatVersion;
        internal uint DataInstallCount;
        internal IntPtr DataInstallPaths;
    }

    /// <summary>
    /// Number for numeric parameters, StringValue (UTF-8, zero terminated) for the voice name.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct VeParameterValue
    {
        [FieldOffset(0)] internal ushort Number;
        [FieldOffset(0)] internal fixed byte StringValue[VocalizerConstants.MaximumStringLength];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VeParameter
    {
        internal uint Id;
        internal VeParameterValue Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VeInputText
    {
        internal uint TextFormat;
        internal UIntPtr TextLength;
        internal IntPtr Text;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VeOutputDeviceInfo
    {
        internal IntPtr UserData;
        internal VeOutputCallback OutputCallback;
    }

    /// <summary>
    /// On a buffer request the callback fills in the PCM and marker buffers and their sizes; when the
    /// engine reports the buffer done, PcmBufferLength holds the bytes written.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VeOutputData
    {
        internal UIntPtr PcmBufferLength;
        internal IntPtr OutputPcmBuffer;
        internal UIntPtr MarkerListLength;
        internal IntPtr MarkerList;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VeMarkerInfo
    {
        internal uint Type;
        internal uint SourcePosition;
        internal uint SourceLength;
        internal uint DestinationPosition;
        internal uint DestinationLength;
        internal uint Value;
        internal IntPtr Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct VeLanguage
    {
        internal fixed byte Language[VocalizerConstants.MaximumStringLength];
    }

    /// <summary>
    /// Message is one of VocalizerConstants' Message values; Parameter points at the VeOutputData of
    /// buffer requests and completed buffers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VeCallbackMessage
    {
        internal uint Message;
        internal IntPtr Parameter;
    }

    #endregion

    #region Delegates

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeOutputCallback(VeHandle instance, IntPtr userData, ref VeCallbackMessage message);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VPlatformGetInterfacesDelegate(ref VeInstall install, ref VPlatformResources resources);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VPlatformReleaseInterfacesDelegate(ref VeInstall install);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsCloseDelegate(VeHandle instance);

    #endregion

    #region Engine and sink

    internal interface IVocalizerNative : IDisposable
    {
        IReadOnlyList<string> Voices { get; }
        void Prepare(string voice, uint speed, uint volume, uint pitch);
        void Synthesize(string text, IVocalizerPcmSink sink, Func<bool> isCancelled);
    }

    /// <summary>
    /// Receives the engine's PCM: Acquire lends a buffer (Data zero when cancelled), Submit hands it
    /// back with the bytes written, Drain waits until everything submitted has played.
    /// </summary>
    internal interface IVocalizerPcmSink : IDisposable
    {
        VocalizerPcmBuffer Acquire(Func<bool> isCancelled);
        void Submit(VocalizerPcmBuffer lease, int byteCount);
        void EndSynthesis();
        void Reset();
        bool Drain(TimeSpan timeout);
    }

    #endregion

    #region Libraries

    /// <summary>
    /// A VE resource package: the platform and engine libraries at its root, the shared data in
    /// "common" and the language and voice data in "languages".
    /// </summary>
    internal sealed class VocalizerResourceLayout
    {
        private VocalizerResourceLayout(string root)
        {
            PlatformLibrary = Path.Combine(root, "vplatform.dll");
            EngineLibrary = Path.Combine(root, "ve.dll");
            CommonDirectory = Path.Combine(root, "common");
            DataRoot = Path.Combine(root, "languages");
        }

        internal string PlatformLibrary { get; }
        internal string EngineLibrary { get; }
        internal string CommonDirectory { get; }
        internal string DataRoot { get; }

        internal static VocalizerResourceLayout Resolve(string root)
        {
            string fullRoot = Path.GetFullPath(root);
            if (!Directory.Exists(fullRoot))
            {
                throw new DirectoryNotFoundException("Vocalizer resource folder not found: " + fullRoot);
            }
            return new VocalizerResourceLayout(fullRoot);
        }
    }

    /// <summary>
    /// The loaded platform and engine modules. The engine is unloaded before the platform it
    /// depends on.
    /// </summary>
    internal sealed class VocalizerLibrarySet : IDisposable
    {
        private readonly INativeLibraryApi _api;

        private VocalizerLibrarySet(INativeLibraryApi api, IntPtr platformModule, IntPtr veModule)
        {
            _api = api;
            PlatformModule = platformModule;
            VeModule = veModule;
        }

        internal IntPtr PlatformModule { get; private set; }
        internal IntPtr VeModule { get; private set; }

        internal static VocalizerLibrarySet Load(VocalizerResourceLayout layout, INativeLibraryApi api)
        {
            IntPtr platform = api.Load(layout.PlatformLibrary);
            try
            {
                return new VocalizerLibrarySet(api, platform, api.Load(layout.EngineLibrary));
            }
            catch
            {
                api.Free(platform);
                throw;
            }
        }

        public void Dispose()
        {
            if (VeModule != IntPtr.Zero) { _api.Free(VeModule); VeModule = IntPtr.Zero; }
            if (PlatformModule != IntPtr.Zero) { _api.Free(PlatformModule); PlatformModule = IntPtr.Zero; }
        }
    }

    internal interface INativeLibraryApi
    {
        IntPtr Load(string path);
        IntPtr GetSymbol(IntPtr module, string name);
        void Free(IntPtr module);
    }

    internal sealed class Win32NativeLibraryApi : INativeLibraryApi
    {
        /// <summary>
        /// Resolves the library's own dependencies from its folder rather than the process folder.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 0x00000008;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string fileName, IntPtr file, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procedureName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr module);

        public IntPtr Load(string path)
        {
            IntPtr module = LoadLibraryExW(path, IntPtr.Zero, LoadWithAlteredSearchPath);
            if (module == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot load " + path + "."); }
            return module;
        }

        public IntPtr GetSymbol(IntPtr module, string name)
        {
            IntPtr symbol = GetProcAddress(module, name);
            if (symbol == IntPtr.Zero) { throw new EntryPointNotFoundException("Vocalizer export not found: " + name + "."); }
            return symbol;
        }

        public void Free(IntPtr module)
        {
            FreeLibrary(module);
        }
    }

    #endregion
}
