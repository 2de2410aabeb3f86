namespace MireRia.API_Speech
{
    /// <summary>
    /// 语音输出：引擎和读屏软件共用的朗读接口。
    /// </summary>
    public interface ISpeech
    {
        /// <summary>
        /// 朗读文本。
        /// </summary>
        /// <param name="text">要朗读的文本。</param>
        /// <param name="mode">true表示先停止当前朗读；false表示排在当前朗读之后。</param>
        /// <returns>朗读请求是否被接受。</returns>
        bool Speak(string text, bool mode = true);

        /// <summary>
        /// 终止当前朗读。
        /// </summary>
        /// <returns>操作是否成功。</returns>
        bool Stop();

        /// <summary>
        /// 关闭并释放内部使用的资源。
        /// </summary>
        void Close();

        /// <summary>
        /// 获取状态。
        /// </summary>
        States GetState();
    }
}
