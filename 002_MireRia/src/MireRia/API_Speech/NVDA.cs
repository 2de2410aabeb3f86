/*
 * Speaks through the NVDA controller client. Construction fails unless NVDA passes the running
 * test, and Speak and Stop map to its speak and cancel calls.
 */
using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 通过 NVDA 读屏软件朗读。NVDA 没有运行时构造失败。
    /// </summary>
    public sealed class NVDA : ISpeech
    {
        public const string DllName = "nvdaControllerClient.dll";

        [DllImport(DllName)]
        private static extern int nvdaController_testIfRunning();

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int nvdaController_speakText(string text);

        [DllImport(DllName)]
        private static extern int nvdaController_cancelSpeech();

        public NVDA()
        {
            // Zero from the running test means NVDA is available; any other value aborts
            // construction.
            if (nvdaController_testIfRunning() != 0)
                throw new InvalidOperationException("NVDA没有运行。");
        }

        public bool Speak(string text, bool mode = true)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // With mode true, current speech is cancelled before the new text is sent.
            if (mode)
                nvdaController_cancelSpeech();
            return nvdaController_speakText(text) == 0;
        }

        public bool Stop() => nvdaController_cancelSpeech() == 0;

        /// <summary>
        /// The constructor opens nothing, so there is nothing to release.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// NVDA 不报告朗读进度，状态始终为没有运行，调用方据此不跟踪朗读。
        /// </summary>
        public States GetState() => States.没有运行;

        public override string ToString() => nameof(NVDA);
    }
}
