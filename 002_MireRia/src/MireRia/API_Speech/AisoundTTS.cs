/*
 * Wraps the AiSound native library as an ITTS engine. The constructor registers a state callback
 * and initialises the engine; Speak, Stop and the parameter properties call straight into the DLL;
 * Close uninitialises it. Speaking state comes only from the callback, which writes a volatile
 * flag that GetState reads. Speed, volume and pitch are converted between the shared 0 to 100
 * scale and the engine's signed range by ToNative and FromNative. After Close, Speak, Stop and
 * GetState no longer call the engine.
 */
using System;
using System.Runtime.InteropServices;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 讯飞 AiSound 语音合成。文本在引擎内依次朗读；引擎通过状态回调报告是否正在朗读。
    /// </summary>
    public sealed class AisoundTTS : ITTS, ISpeech, IDisposable
    {
        public const string DllName = "AISound.dll";

        /// <summary>
        /// Parameter ids passed to AISound_SetParam and AISound_GetParam; for the role parameter
        /// the value is an index into GetVoices.
        /// </summary>
        private const int ParamRole = 1;
        private const int ParamSpeed = 2;
        private const int ParamPitch = 3;
        private const int ParamVolume = 4;
        /// <summary>
        /// 引擎的语速、音高和音量范围为 -32768 到 32767，0 为正常值；对外的 50 对应 0。
        /// </summary>
        private const double NativeStep = 32767.0 / 50;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void StateCallback(int speaking);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AISound_Initialize(StateCallback callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int AISound_Speak(string text);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AISound_Stop();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AISound_SetParam(int id, int value);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AISound_GetParam(int id);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AISound_GetRoleCount();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr AISound_GetRoleName(int index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void AISound_Uninitialize();

        /// <summary>
        /// Held in a field so the delegate handed to the engine stays reachable while it can call back.
        /// </summary>
        private readonly StateCallback _stateCallback;
        /// <summary>
        /// Written by the engine's state callback on its own thread: true from the start of speech
        /// until the queue is done or stopped.
        /// </summary>
        private volatile bool _isSpeakingNative;
        private bool _closed;

        public AisoundTTS()
        {
            // The lambda runs on the engine's thread, and any nonzero argument counts as speaking.
            _stateCallback = speaking => _isSpeakingNative = speaking != 0;
            int result = AISound_Initialize(_stateCallback);
            // Any nonzero result is a failure and its code goes into the message;
            // Function_API.GetSpeech turns this throw into null.
            if (result != 0)
                throw new InvalidOperationException("AiSound初始化失败：" + result + "。");
        }

        public uint Speed
        {
            get => FromNative(AISound_GetParam(ParamSpeed));
            set => AISound_SetParam(ParamSpeed, ToNative(value));
        }

        public uint Volume
        {
            get => FromNative(AISound_GetParam(ParamVolume));
            set => AISound_SetParam(ParamVolume, ToNative(value));
        }

        public uint Pitch
        {
            get => FromNative(AISound_GetParam(ParamPitch));
            set => AISound_SetParam(ParamPitch, ToNative(value));
        }

        /// <summary>
        /// 不在 GetVoices 中的名称被忽略。
        /// </summary>
        public string Voice
        {
            // The role parameter is read as a position in the current voice list.
            get => GetVoices()[AISound_GetParam(ParamRole)];
            set
            {
                // Names are matched exactly against GetVoices, and the match's position in that
                // array is what the engine stores as the role.
                int index = Array.IndexOf(GetVoices(), value);
                if (index >= 0)
                    AISound_SetParam(ParamRole, index);
            }
        }

        public string[] GetVoices()
        {
            // The array is sized by the engine's role count and filled in index order, so each
            // position is the role number Voice uses.
            string[] voices = new string[AISound_GetRoleCount()];
            for (int i = 0; i < voices.Length; i++)
                voices[i] = Marshal.PtrToStringUni(AISound_GetRoleName(i));
            return voices;
        }

        public bool Speak(string text, bool mode = true)
        {
            if (string.IsNullOrEmpty(text) || _closed)
                return false;
            // With mode true the current speech is stopped first; with false it is left playing
            // and the engine reads the new text after it.
            if (mode)
                AISound_Stop();
            return AISound_Speak(text) == 0;
        }

        public bool Stop() => !_closed && AISound_Stop() == 0;

        public States GetState()
        {
            if (_closed)
                return States.没有运行;
            return _isSpeakingNative ? States.说话 : States.不说话;
        }

        public void Close()
        {
            if (_closed)
                return;
            // The flag is set before uninitialising, so any later Speak or Stop returns false
            // without touching the DLL.
            _closed = true;
            AISound_Uninitialize();
        }

        public void Dispose() => Close();

        public override string ToString() => nameof(AisoundTTS);

        /// <summary>
        /// Values above 100 are clamped, then centred on 50 and scaled by NativeStep (about
        /// 655.34): 100 gives 32767, 0 gives -32767, and 75 gives 25 × 655.34 = 16383.5, which
        /// rounds to 16384.
        /// </summary>
        private static int ToNative(uint value) => (int)Math.Round(((value > 100 ? 100 : value) - 50.0) * NativeStep);

        /// <summary>
        /// Inverse of ToNative: 16384 / 655.34 + 50 is about 75.0008, which rounds back to 75.
        /// </summary>
        private static uint FromNative(int value) => (uint)Math.Round(value / NativeStep + 50);
    }
}
