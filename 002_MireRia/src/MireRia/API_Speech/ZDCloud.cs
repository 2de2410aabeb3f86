using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 通过之多云读屏朗读。
    /// </summary>
    public sealed class ZDCloud : ISpeech
    {
        public const string DllName = "ZDCloudAPI.dll";

        [DllImport(DllName)]
        private static extern int ZDCloudInit();

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int ZDCloudSpeak(string text, bool interrupt);

        [DllImport(DllName)]
        private static extern int ZDCloudStop();

        [DllImport(DllName)]
        private static extern void ZDCloudFree();

        public ZDCloud()
        {
            // Any nonzero result is a failure, and the code is put in the message.
            int result = ZDCloudInit();
            if (result != 0)
                throw new InvalidOperationException("之多云初始化失败：" + result + "。");
        }

        /// <summary>
        /// mode is passed as interrupt: true cuts off current speech.
        /// </summary>
        public bool Speak(string text, bool mode = true) => !string.IsNullOrEmpty(text) && ZDCloudSpeak(text, mode) == 0;

        public bool Stop() => ZDCloudStop() == 0;

        /// <summary>
        /// Releases what ZDCloudInit set up.
        /// </summary>
        public void Close() => ZDCloudFree();

        /// <summary>
        /// 之多云不报告朗读进度，状态始终为没有运行，调用方据此不跟踪朗读。
        /// </summary>
        public States GetState() => States.没有运行;

        public override string ToString() => nameof(ZDCloud);
    }
}
