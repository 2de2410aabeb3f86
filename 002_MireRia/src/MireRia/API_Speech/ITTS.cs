namespace MireRia.API_Speech
{
    /// <summary>
    /// 可调参数的语音引擎。语速、音量和音高的值域均为 0 到 100。
    /// </summary>
    public interface ITTS : ISpeech
    {
        /// <summary>
        /// 得到或设置语速。
        /// </summary>
        uint Speed { get; set; }

        /// <summary>
        /// 得到或设置音量。
        /// </summary>
        uint Volume { get; set; }

        /// <summary>
        /// 得到或设置音高。
        /// </summary>
        uint Pitch { get; set; }

        /// <summary>
        /// 得到或设置当前发音人，值为 GetVoices 列出的名称之一。
        /// </summary>
        string Voice { get; set; }

        /// <summary>
        /// 列出可用的发音人。
        /// </summary>
        string[] GetVoices();
    }
}
