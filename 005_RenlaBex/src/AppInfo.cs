/*
 * Reads application name, version and release-channel values from a key=value properties file once
 * and caches the parsed map, so every property initializer after the first reuses it. Each
 * property falls back to its own built-in default when its key is missing or no file exists.
 */
namespace RenlaBex;

/// <summary>应用名称、版本与官网。
/// 版本信息从 <c>version.properties</c> 读取，找不到时使用内置默认值。
/// </summary>
public static class AppInfo
{
    public const string WebsiteUrl = "http://official-site.example/";

    public static string Version { get; } = Load().GetValueOrDefault("versionName", "1.9");
    public static string VersionCode { get; } = Load().GetValueOrDefault("versionCode", "19");
    public static string AppName { get; } = Load().GetValueOrDefault("appName", "好追电脑版");
    public static string ReleaseChannel { get; } = Load().GetValueOrDefault("releaseChannel", "stable");
    public static string BetaBuildId { get; } = Load().GetValueOrDefault("betaBuildId", "");
    public static string BetaNumber { get; } = Load().GetValueOrDefault("betaNumber", "");

    /// <summary>外部版本号文件缓存都在这里(恒定)。</summary>
    private static Dictionary<string, string>? _props;

    private static Dictionary<string, string> Load()
    {
        if (_props != null) return _props;
        // Keys match case-insensitively, and a repeated key keeps its last value.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in CandidateFiles())
        {
            if (!File.Exists(path)) continue;
            foreach (var raw in File.ReadAllLines(path))
            {
                var t = raw.Trim();
                if (t.Length == 0 || t.StartsWith('#') || !t.Contains('=')) continue;
                // Splits at the first '=', so a value may itself contain '='.
                var eq = t.IndexOf('=');
                map[t[..eq].Trim()] = t[(eq + 1)..].Trim();
            }
            break; // 第一个存在的源用完就停
        }
        // Cached even when empty, so the candidate files are not searched again.
        _props = map;
        return map;
    }

    /// version.properties 候选位置 —— exe 同目录 > 工作目录(开发者直跑)。
    private static IEnumerable<string> CandidateFiles()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "version.properties");
        yield return Path.Combine(Directory.GetCurrentDirectory(), "version.properties");
    }
}
