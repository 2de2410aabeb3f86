/*
 * Declares the native interop surface for a Vocalizer speech engine. It holds a fixed-layout voice
 * info record, constants for versions, status codes, buffer sizes, parameter ids and values and
 * messages, a waveOut callback signature, and Cdecl delegate types for the engine's entry points.
 * The entry points chain through handles: initialize yields a speech class handle, and open takes
 * that handle and yields an instance handle. The parameter, output device and text calls act on
 * the instance, while UnInitialize and the list queries take the speech class. Each entry point
 * returns a uint status, where Ok is 0.
 */
#region using

using System;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using IBM.ECI;

#endregion

namespace MireRia.API_Speech
{
    #region VocalizerHelper

    #region VoiceInfo

    /// <summary>
    /// Five inline 128-byte arrays laid out in order make a 640-byte block with no pointers, so
    /// native code can fill it in place. CharSet.Ansi does not affect fixed byte fields, so text
    /// must be decoded from the bytes by hand, inside an unsafe context.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal unsafe struct VeVoiceInfo
    {
        internal fixed byte Version[VocalizerConstants.MaximumStringLength];

        internal fixed byte Language[VocalizerConstants.MaximumStringLength];

        internal fixed byte VoiceName[VocalizerConstants.MaximumStringLength];

        internal fixed byte VoiceAge[VocalizerConstants.MaximumStringLength];

        internal fixed byte VoiceType[VocalizerConstants.MaximumStringLength];
    }

    #endregion

    #region Constants

    internal static class VocalizerConstants
    {
        internal const ushort VeCurrentVersion = 0x520;    // 1312
        internal const ushort VPlatformCurrentVersion = 0x200;    // 512

        internal const uint Ok = 0;
        /// <summary>
        /// This value needs bit 31, so status constants and delegate results are uint rather than
        /// int.
        /// </summary>
        internal const uint UserStop = 0x80000807;

        /// <summary>
        /// This also sets the size of every VeVoiceInfo field. Changing it changes the struct
        /// layout that native code expects.
        /// </summary>
        internal const int MaximumStringLength = 128;
        /// <summary>
        /// Four buffers of 8192 each give 32768 in total.
        /// </summary>
        internal const int PcmBufferLength = 0x2000;    // 8192
        internal const int PcmBufferCount = 4;
        internal const int MarkerCount = 100;

        /// <summary>
        /// Parameter ids are uint, while the values below are ushort.
        /// </summary>
        internal const uint ParamVoice = 2;
        internal const uint ParamFrequency = 4;
        internal const uint ParamCharacterType = 7;
        internal const uint ParamVolume = 8;
        internal const uint ParamSpeechRate = 9;
        internal const uint ParamPitch = 10;
        internal const uint ParamReadMode = 12;
        internal const uint ParamTextMode = 13;
        internal const uint ParamMarkerMode = 19;
        internal const uint ParamInitMode = 20;

        /// <summary>
        /// Several of these values equal 1, so their meaning depends on the parameter id they are
        /// sent with.
        /// </summary>
        internal const ushort MarkerOn = 1;
        internal const ushort InitLoadOnceOpenAll = 0x0C;
        internal const ushort TextModeStandard = 1;
        internal const ushort ReadModeSentence = 1;
        internal const ushort CharacterTypeUtf8 = 2;

        internal const int NormalText = 0;

        /// <summary>
        /// 2, 8 and 0x10 are distinct single bits.
        /// </summary>
        internal const uint MessageEndProcess = 2;
        internal const uint MessageOutputBufferRequest = 8;
        internal const uint MessageOutputBufferDone = 0x10;
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Winapi matches the waveOut callback convention. The delegate instance passed to native code
    /// must stay referenced while the device can still call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void WaveOutCallback(IntPtr waveOut, uint message, IntPtr instance, IntPtr parameter1, IntPtr parameter2);

    /// <summary>
    /// Fills speechClass, the handle taken by UnInitialize, Open and the two list queries.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsInitializeDelegate(ref VeInstall install, out VeHandle speechClass);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsUnInitializeDelegate(VeHandle speechClass);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsProcessTextToSpeechDelegate(VeHandle instance, ref VeInputText inputText);

    /// <summary>
    /// Takes the speechClass from initialize and returns the instance handle used by SetParamList,
    /// SetOutDevice and ProcessTextToSpeech. heap and log are passed as raw pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsOpenDelegate(VeHandle speechClass, IntPtr heap, IntPtr log, out VeHandle instance);

    /// <summary>
    /// parameters is a raw pointer to count entries. The caller owns that memory and must keep it
    /// valid for the whole call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsSetParamListDelegate(VeHandle instance, IntPtr parameters, ushort count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsSetOutDeviceDelegate(VeHandle instance, ref VeOutputDeviceInfo outputDevice);

    /// <summary>
    /// count is passed by reference, so native code can both read the caller's value and write a
    /// new one.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsGetLanguageListDelegate(VeHandle speechClass, IntPtr languages, ref ushort count);

    /// <summary>
    /// languageName is a raw pointer, so the caller supplies the encoded name. voices and count
    /// follow the same pattern as the language list.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint VeTtsGetVoiceListDelegate(VeHandle speechClass, IntPtr languageName, IntPtr voices, ref ushort count);

    #endregion

    #endregion

}
