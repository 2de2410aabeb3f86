using System;
using System.Linq;
using System.Speech.Synthesis;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 基于 System.Speech 的系统语音。
    /// </summary>
    public sealed class MicrosoftTTS : ITTS, ISpeech, IDisposable
    {
        /// <summary>
        /// PririRiaNovelSpeech reads this field by reflection to follow the synthesizer's events.
        /// </summary>
        private readonly SpeechSynthesizer _speech;

        /// <summary>
        /// System.Speech sets no pitch on the synthesizer, so the value is only kept for the settings.
        /// </summary>
        private uint _pitch = 50;

        public MicrosoftTTS()
        {
            _speech = new SpeechSynthesizer();
            _speech.SetOutputToDefaultAudioDevice();
        }

        /// <summary>
        /// 得到或设置语速。0 到 100 对应 System.Speech 的 -10 到 10。
        /// </summary>
        public uint Speed
        {
            get => (uint)((_speech.Rate + 10) * 5);
            set => _speech.Rate = (int)Math.Min(value, 100) / 5 - 10;
        }

        /// <summary>
        /// 得到或设置音量，0 到 100。
        /// </summary>
        public uint Volume
        {
            get => (uint)_speech.Volume;
            set => _speech.Volume = (int)Math.Min(value, 100);
        }

        /// <summary>
        /// 得到或设置音高，0 到 100。
        /// </summary>
        public uint Pitch
        {
            get => _pitch;
            set => _pitch = Math.Min(value, 100);
        }

        /// <summary>
        /// 得到或设置当前发音人。
        /// </summary>
        public string Voice
        {
            get => _speech.Voice.Name;
            set => _speech.SelectVoice(value);
        }

        public string[] GetVoices()
        {
            return _speech.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToArray();
        }

        public bool Speak(string text, bool mode = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            if (mode)
            {
                _speech.SpeakAsyncCancelAll();
            }
            _speech.SpeakAsync(text);
            return true;
        }

        public States GetState()
        {
            return _speech.State == SynthesizerState.Speaking ? States.Speaking : States.Idle;
        }

        public bool Stop()
        {
            _speech.SpeakAsyncCancelAll();
            return true;
        }

        public void Close()
        {
            _speech.Dispose();
        }

        public void Dispose() => Close();

        public override string ToString()
        {
            return "MicrosoftTTS";
        }
    }
}
