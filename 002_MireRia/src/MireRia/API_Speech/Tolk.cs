/*
 * Speaks through Tolk, which sends output to whichever screen reader it detects. The library is
 * loaded in the constructor and unloaded in Close.
 */
using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 通过 Tolk 接口朗读，由 Tolk 选择正在运行的读屏软件。没有检测到读屏软件时构造失败。
    /// </summary>
    public sealed class Tolk : ISpeech
    {
        public const string DllName = "Tolk_ZY.dll";

        [DllImport(DllName)]
        private static extern void Tolk_Load();

        /// <summary>
        /// 返回 Tolk 内部的读屏名称字符串，没有检测到读屏时为零。
        /// </summary>
        [DllImport(DllName)]
        private static extern IntPtr Tolk_DetectScreenReader();

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern bool Tolk_Output(string text, bool interrupt);

        [DllImport(DllName)]
        private static extern bool Tolk_Silence();

        [DllImport(DllName)]
        private static extern void Tolk_Unload();

        public Tolk()
        {
            Tolk_Load();
            if (Tolk_DetectScreenReader() == IntPtr.Zero)
            {
                // When no reader is detected the library is unloaded before throwing, because the
                // caller never gets an instance on which to call Close.
                Tolk_Unload();
                throw new InvalidOperationException("Tolk没有检测到读屏软件。");
            }
        }

        /// <summary>
        /// mode is passed as Tolk's interrupt flag, so true cuts off the current speech.
        /// </summary>
        public bool Speak(string text, bool mode = true) => !string.IsNullOrEmpty(text) && Tolk_Output(text, mode);

        public bool Stop() => Tolk_Silence();

        /// <summary>
        /// Unloads the library that the constructor loaded.
        /// </summary>
        public void Close() => Tolk_Unload();

        /// <summary>
        /// Tolk 不报告朗读进度，状态始终为没有运行，调用方据此不跟踪朗读。
        /// </summary>
        public States GetState() => States.没有运行;

        public override string ToString() => nameof(Tolk);
    }
}
