/*
 * Speaks through the BoyCtrl screen-reader library. The constructor initialises it with a log file
 * in the program folder and refuses to build when the reader is not running. Speak and Stop both
 * address the reader's secondary voice.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 通过保益读屏朗读。保益读屏没有运行时构造失败；语音设置在 byctrl.conf 中（SetBoyConfig.exe 设置）。
    /// </summary>
    public sealed class Boy : ISpeech
    {
        public const string DllName = "byctrl.dll";

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int BoyCtrlInitialize(string logPath);

        [DllImport(DllName)]
        private static extern bool BoyCtrlIsReaderRunning();

        /// <summary>
        /// withSlave 表示用读屏的副语音朗读；append 表示排在当前朗读之后；allowBreak 表示按键可打断。
        /// </summary>
        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int BoyCtrlSpeak(string text, bool withSlave, bool append, bool allowBreak, IntPtr onCompletion);

        [DllImport(DllName)]
        private static extern int BoyCtrlStopSpeaking(bool withSlave);

        [DllImport(DllName)]
        private static extern void BoyCtrlUninitialize();

        public Boy()
        {
            int result = BoyCtrlInitialize(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "byctrl.log"));
            if (result != 0)
                throw new InvalidOperationException("保益读屏初始化失败：" + result + "。");
            if (!BoyCtrlIsReaderRunning())
            {
                // The library is uninitialised before throwing, because the caller gets no object
                // on which to call Close.
                BoyCtrlUninitialize();
                throw new InvalidOperationException("保益读屏没有运行。");
            }
        }

        public bool Speak(string text, bool mode = true) =>
            !string.IsNullOrEmpty(text) && BoyCtrlSpeak(text, true, !mode, true, IntPtr.Zero) == 0;

        /// <summary>
        /// Stops the secondary voice, which is the same one Speak uses.
        /// </summary>
        public bool Stop() => BoyCtrlStopSpeaking(true) == 0;

        public void Close() => BoyCtrlUninitialize();

        /// <summary>
        /// 保益读屏不报告朗读进度，状态始终为没有运行，调用方据此不跟踪朗读。
        /// </summary>
        public States GetState() => States.没有运行;

        public override string ToString() => nameof(Boy);
    }
}
