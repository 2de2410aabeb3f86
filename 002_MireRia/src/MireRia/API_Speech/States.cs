namespace MireRia.API_Speech
{
    /// <summary>
    /// 语音状态。各引擎的中文名与 Speaking、Idle 同值：说话与正在朗读即 Speaking，不说话与空闲即 Idle。
    /// </summary>
    public enum States
    {
        没有运行,
        失败,
        说话,
        不说话,
        正在朗读 = 说话,
        空闲 = 不说话,
        Speaking = 说话,
        Idle = 不说话,
    }
}
