/*
 * Parses and validates a beta-channel update description from JSON and decides whether it is newer
 * than the running build.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenlaBex;

public sealed record BetaUpdateInfo(
    string VersionName,
    int VersionCode,
    string BuildId,
    string FileName,
    long PackageSize,
    string PackageSha256,
    string Changelog)
{
    public static BetaUpdateInfo? Parse(JsonElement json)
    {
        // Channel and platform are checked before availability, so a mismatched reply throws even
        // when nothing is offered. A missing property throws KeyNotFoundException from
        // GetProperty.
        if (json.GetProperty("channel").GetString() != "beta" ||
            json.GetProperty("platform").GetString() != "desktop")
            throw new InvalidDataException("Beta更新信息无效。");
        if (!json.GetProperty("available").GetBoolean()) return null;
        var name = json.GetProperty("versionName").GetString() ?? "";
        var code = json.GetProperty("versionCode").GetInt32();
        var build = json.GetProperty("buildId").GetString() ?? "";
        var file = json.GetProperty("fileName").GetString() ?? "";
        var size = json.GetProperty("packageSize").GetInt64();
        var sha = json.GetProperty("packageSha256").GetString() ?? "";
        var changes = json.GetProperty("changelog").EnumerateArray()
            .Select(x => x.GetString() ?? "").ToArray();
        // \A and \z reject a trailing newline. The limits are 2 to 4 numeric version parts, a
        // 17-digit build id, a 1 to 120 character .exe name, a size of 1 byte to 1 GiB, lowercase
        // hex SHA-256, and at most 100 changelog lines of up to 3000 characters.
        if (code < 1 || !Regex.IsMatch(name, @"\A[0-9]+(?:\.[0-9]+){1,3}\z") ||
            !Regex.IsMatch(build, @"\A[0-9]{17}\z") ||
            !Regex.IsMatch(file, @"\A[a-zA-Z0-9_-]{1,120}\.exe\z") ||
            size is < 1 or > 1073741824 ||
            !Regex.IsMatch(sha, @"\A[a-f0-9]{64}\z") || changes.Length > 100 ||
            changes.Any(x => x.Length > 3000))
            throw new InvalidDataException("Beta安装包信息无效。");
        return new(name, code, build, file, size, sha, string.Join(Environment.NewLine, changes));
    }

    /// <summary>
    /// Equal version codes fall back to comparing builds. The update is newer when the current
    /// build is not 17 digits, or when BuildId sorts after it ordinally, which for equal-length
    /// digit strings is numeric order.
    /// </summary>
    public bool IsNewer(int currentCode, string currentBuild) =>
        VersionCode >= currentCode &&
        (VersionCode > currentCode ||
            !Regex.IsMatch(currentBuild, @"\A[0-9]{17}\z") ||
            string.CompareOrdinal(BuildId, currentBuild) > 0);
}
