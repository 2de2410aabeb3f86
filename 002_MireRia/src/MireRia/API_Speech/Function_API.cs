/*
 * Creates speech engines by name and keeps their saved parameters in SpeechConfig.json in the
 * program folder. GetSpeech maps a fixed set of names to engine constructors and turns any
 * construction failure into null. Config.Read loads the file into Con, and GetTTSConfig and
 * SetTTSConfig copy parameters between Con and an ITTS. Config.Write merges Con back into the file
 * without dropping keys it does not own. Entries in TTSInfos are keyed by each engine's ToString,
 * which is not always the name GetSpeech takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MireRia.API_Speech
{
    /// <summary>
    /// 语音引擎的入口与统一语音设置（程序目录下的 SpeechConfig.json）。
    /// </summary>
    public static class Function_API
    {
        /// <summary>
        /// 按名称创建语音引擎。
        /// </summary>
        /// <param name="id">引擎名称，如“微软MicrosoftTTS”。</param>
        /// <returns>引擎；名称未知或引擎无法启动时为 null。</returns>
        public static ISpeech GetSpeech(string id)
        {
            // Callers chain ?? fallbacks, so an engine that fails to start gives null instead of
            // throwing.
            try
            {
                // Names are matched exactly, including their Chinese prefixes; an unknown name
                // gives null without trying any engine.
                switch (id)
                {
                    case "微软MicrosoftTTS":
                        return new MicrosoftTTS();
                    case "讯飞AisoundTTS":
                        return new AisoundTTS();
                    case "VVTTS":
                        return new VVTTS();
                    case "VocalizerTTS":
                        return new VocalizerTTS();
                    case "NVDA":
                        return new NVDA();
                    case "争渡ZDSR":
                        return new ZDSR();
                    case "保益Boy":
                        return new Boy();
                    case "之多云ZDCloud":
                        return new ZDCloud();
                    case "Tolk":
                        return new Tolk();
                    default:
                        return null;
                }
            }
            catch
            {
                // Constructors throw when an engine cannot start, for example on a failed native
                // initialise or a DLL that cannot be found, and every such exception becomes null
                // here.
                return null;
            }
        }

        /// <summary>
        /// 统一语音设置。Write 只改写自己的键，其余键（例如主程序的 SpeechEnabled）原样保留。
        /// </summary>
        public static class Config
        {
            /// <summary>
            /// Built from the program's base directory rather than the working directory, so the
            /// path does not depend on where the process is started.
            /// </summary>
            private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpeechConfig.json");

            /// <summary>
            /// 读入的设置。
            /// </summary>
            public static SpeechConfig Con = new SpeechConfig();

            /// <summary>
            /// 读入设置文件；文件不存在时为空设置。
            /// </summary>
            public static void Read()
            {
                // A file holding JSON null deserialises to null, which is replaced with empty
                // settings.
                Con = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<SpeechConfig>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new SpeechConfig()
                    : new SpeechConfig();
                // An explicit "TTSInfos": null in the file overrides the field's initialiser, so
                // the dictionary is recreated here.
                if (Con.TTSInfos == null)
                {
                    Con.TTSInfos = new Dictionary<string, TTSInfo>();
                }
            }

            /// <summary>
            /// 把设置并入设置文件。
            /// </summary>
            public static void Write()
            {
                // The file is read again so keys written by other programs since Read are kept.
                JObject file = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) : new JObject();
                file["DefaultEngine"] = Con.DefaultEngine;
                // A missing TTSInfos key, or one holding a non-object value, is replaced by an
                // empty object.
                if (!(file["TTSInfos"] is JObject infos))
                {
                    file["TTSInfos"] = infos = new JObject();
                }
                foreach (KeyValuePair<string, TTSInfo> pair in Con.TTSInfos)
                {
                    if (!(infos[pair.Key] is JObject info))
                    {
                        infos[pair.Key] = info = new JObject();
                    }
                    // Null fields are left out of the serialised entry, so an unset Name, Speed,
                    // Volume or Pitch keeps the value already in the file.
                    info.Merge(JObject.FromObject(pair.Value, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })));
                }
                // Written as indented UTF-8 without a byte-order mark.
                File.WriteAllText(FilePath, file.ToString(Formatting.Indented), new UTF8Encoding(false));
            }

            /// <summary>
            /// 把保存的参数写入引擎。
            /// </summary>
            public static void GetTTSConfig(ITTS tts)
            {
                // An engine with no saved entry keeps its current parameters.
                if (!Con.TTSInfos.TryGetValue(tts.ToString(), out TTSInfo info))
                {
                    return;
                }
                // Each value is applied only if it was saved, so a partial entry leaves the
                // engine's other parameters as they are.
                if (!string.IsNullOrEmpty(info.Name))
                {
                    tts.Voice = info.Name;
                }
                if (info.Speed.HasValue)
                {
                    tts.Speed = info.Speed.Value;
                }
                if (info.Volume.HasValue)
                {
                    tts.Volume = info.Volume.Value;
                }
                if (info.Pitch.HasValue)
                {
                    tts.Pitch = info.Pitch.Value;
                }
            }

            /// <summary>
            /// 把引擎的当前参数记入设置。
            /// </summary>
            public static void SetTTSConfig(ITTS tts)
            {
                // Replaces the whole entry with the four values read from the engine at this
                // moment; nothing reaches the file until Write runs.
                Con.TTSInfos[tts.ToString()] = new TTSInfo { Name = tts.Voice, Speed = tts.Speed, Volume = tts.Volume, Pitch = tts.Pitch };
            }
        }
    }

    /// <summary>
    /// SpeechConfig.json 中本库使用的部分。
    /// </summary>
    public class SpeechConfig
    {
        /// <summary>
        /// 默认引擎名称；null 表示自动选择。
        /// </summary>
        public string DefaultEngine;

        /// <summary>
        /// 各引擎保存的参数，以引擎的 ToString() 为键。
        /// </summary>
        public Dictionary<string, TTSInfo> TTSInfos = new Dictionary<string, TTSInfo>();
    }

    /// <summary>
    /// 一个引擎保存的参数。
    /// </summary>
    public class TTSInfo
    {
        public string Name;
        public uint? Speed;
        public uint? Volume;
        public uint? Pitch;
    }
}
