using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 通过争渡读屏朗读。使用 ZDSRAPI.ini 中设置的独立语音通道（SetZDSRConfig.exe 设置）。
    /// </summary>
    public sealed class ZDSR : ISpeech
    {
        public const string DllName = "ZDSRAPI.dll";

        /// <summary>
        /// 1 表示使用独立语音通道，而不是读屏本身的语音。
        /// </summary>
        private const int IndependentChannel = 1;

        [DllImport(DllName, CharSet = CharSet.Unicode)]
        private static extern int InitTTS(int type, string channelName, bool keyDownInterrupt);

        [DllImport(DllName, EntryPoint = "Speak", CharSet = CharSet.Unicode)]
        private static extern int SpeakText(string text, bool interrupt);

        [DllImport(DllName)]
        private static extern void StopSpeak();

        public ZDSR()
        {
            // No channel name is passed, and true lets a key press interrupt this channel's
            // speech.
            int result = InitTTS(IndependentChannel, null, true);
            if (result != 0)
                throw new InvalidOperationException("争渡读屏初始化失败：" + result + "。");
        }

        public bool Speak(string text, bool mode = true) => !string.IsNullOrEmpty(text) && SpeakText(text, mode) == 0;

        public bool Stop()
        {
            // StopSpeak reports nothing, so Stop always returns true.
            StopSpeak();
            return true;
        }

        /// <summary>
        /// No release call is bound for this library, so Close has nothing to do.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// 争渡读屏不报告朗读进度，状态始终为没有运行，调用方据此不跟踪朗读。
        /// </summary>
        public States GetState() => States.没有运行;

        public override string ToString() => nameof(ZDSR);
    }
}
