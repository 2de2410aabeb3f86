/*
 * Declares the ViaVoiceTTS.dll exports used by VVTTS, all with the stdcall convention. Most return
 * a VVTTSResult code as an int. The Get functions for rate, pitch, volume and voice quality return
 * the value itself, and a negative result means failure, so callers must check the sign before
 * using the number. Text and paths are marshalled as UTF-16, while GetVersion fills an ANSI
 * buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MireRia.API_Speech
{
    /// <summary>
    /// ViaVoiceTTS.dll 的导出函数。返回值为 <see cref="VVTTSResult" /> 编码；取值函数返回参数值，
    /// 小于0时为失败编码。所有调用都由 <see cref="VVTTS.InvokeNative{TResult}" /> 在专用线程中执行。
    /// </summary>
    internal static class VVTTSNative
    {
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int Initialize(string dllDirectory);

        /// <summary>
        /// The language is a plain int, so a VVTTSLanguage value has to be cast before it is
        /// passed.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int InitializeWithLanguage(string dllDirectory, int language);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int Uninitialize();

        /// <summary>
        /// IsInitialized and IsSpeaking return int, not bool, and under the shared sign rule a
        /// negative value is a failure code rather than a state.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IsInitialized();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int IsSpeaking();

        /// <summary>
        /// Returns without waiting for speech to end; VVTTSResult.Busy covers starting again while
        /// speech is still playing.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int SpeakAsync(string text);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int Stop();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetPaused(int paused);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int SynthesizeToFile(string text, string wavPath);

        /// <summary>
        /// The caller owns the memory behind buffer and passes its length; the amount filled in
        /// comes back through written.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal static extern int SynthesizeToBuffer(string text, IntPtr buffer, int length, out int written);

        /// <summary>
        /// capacity should match the StringBuilder's capacity so the engine cannot write past the
        /// marshalled buffer.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int GetVersion(StringBuilder buffer, int capacity);

        /// <summary>
        /// 返回引擎内部的 ANSI 字符串指针，调用方不得释放。
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetLastError();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetStatus();

        /// <summary>
        /// The rate, pitch, volume, head size, roughness and breathiness pairs pass the engine's
        /// own int values with no scaling, so any other scale has to be converted by the caller.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetRate(int rate);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetRate();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetPitch(int pitch);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetPitch();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetVolume(int volume);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetVolume();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetHeadSize(int headSize);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetHeadSize();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetRoughness(int roughness);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetRoughness();

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetBreathiness(int breathiness);

        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int GetBreathiness();

        /// <summary>
        /// voice is a plain int, and VVTTSVoice lists the preset numbers 1 to 7.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetVoice(int voice);

        /// <summary>
        /// Takes the same int language codes as InitializeWithLanguage.
        /// </summary>
        [DllImport(VVTTS.DllName, CallingConvention = CallingConvention.StdCall)]
        internal static extern int SetLanguage(int language);
    }
}
