/*
 * Builds progress reports for a live configuration update: downloading fills 0–95 percent, for
 * example 3 of 6 sources gives 285/6 = 47, which leaves 100 for Finished, and zero sources reports
 * 95.
 */
using System;

namespace RenlaBex;

public sealed record LiveConfigurationProgress(int Percent, string Detail, bool Complete = false, bool Failed = false)
{
    public static LiveConfigurationProgress Downloading(int completed, int total)
    {
        var percent = total == 0 ? 95 : Math.Min(95, completed * 95 / total);
        return new(percent, total == 0 ? "正在保存直播配置……" : $"正在下载直播配置，已完成 {completed}/{total} 个来源");
    }

    public static LiveConfigurationProgress Finished => new(100, "直播配置更新完成", Complete: true);
    public static LiveConfigurationProgress Failure => new(0, "直播配置更新未完成，将自动重试。", Failed: true);
}
