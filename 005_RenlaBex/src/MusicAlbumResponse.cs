/*
 * Finds the track list inside a music album JSON response, where it may sit under one of several
 * keys, inside a single-element array or inside a JSON-encoded string. Validate walks strictly,
 * first rejecting status fields that signal failure, and returns the track count. ValidateVBus
 * checks one fixed code/data/programs shape instead. Unwrap walks leniently and returns the raw
 * text of the list it finds, or the input unchanged if parsing or the walk fails.
 */
#nullable enable

using System;
using System.Linq;
using System.Text.Json;

namespace RenlaBex;

internal static class MusicAlbumResponse
{
    /// <summary>
    /// Order matters: Rows takes the first key present whose value is an object, array or string.
    /// </summary>
    private static readonly string[] RowKeys = ["songList", "songs", "data", "list"];

    internal static bool HasRows(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object &&
        RowKeys.Any(k => value.TryGetProperty(k, out var page) && (page.ValueKind is JsonValueKind.Object or JsonValueKind.Array));

    /// <summary>
    /// Every successful path ends in the array branch, so the result is always an array; a depth
    /// above 5 stops runaway nesting.
    /// </summary>
    private static JsonElement Rows(JsonElement value, int depth, bool strict)
    {
        if (depth > 5)
        {
            throw new InvalidOperationException("专辑目录层级异常，请稍后重试。");
        }

        if (value.ValueKind == JsonValueKind.Array)
        {
            // For example, [{"songs":[…]}] is unwrapped to the inner list, while a two-element
            // array is taken as the rows themselves.
            return value.GetArrayLength() == 1 && HasRows(value[0])
                ? Rows(value[0], depth + 1, strict)
                : value;
        }

        if (value.ValueKind == JsonValueKind.Object)
        {
            if (strict)
            {
                foreach (string key in new[] { "ok", "success", "code", "status", "error" })
                {
                    if (!value.TryGetProperty(key, out JsonElement field) || field.ValueKind == JsonValueKind.Null)
                    {
                        continue;
                    }

                    string item = field.ToString().Trim().ToLowerInvariant();
                    // Values are compared as lowercased text, so "code":200 and "ok":true pass,
                    // while "code":"500", "ok":false or "error":"timeout" fail.
                    bool failed = key == "error"
                        ? item.Length > 0 && item is not "0" and not "false"
                        : key is "ok" or "success"
                            ? item is "false" or "0"
                            : item.Length > 0 && item is not "0" and not "1" and not "200" and not "ok" and not "success" and not "true";
                    if (failed)
                    {
                        throw new InvalidOperationException("来源返回目录错误，请稍后重试；当前不能确认专辑完整。");
                    }
                }
            }

            foreach (string key in RowKeys)
            {
                if (!value.TryGetProperty(key, out JsonElement item))
                {
                    continue;
                }

                if (item.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    return Rows(item, depth + 1, strict);
                }

                if (item.ValueKind == JsonValueKind.String)
                {
                    using JsonDocument nested = JsonDocument.Parse(item.GetString()!);
                    // Clone is needed because the nested document is disposed when this scope
                    // ends.
                    return Rows(nested.RootElement, depth + 1, strict).Clone();
                }
            }
        }

        throw new InvalidOperationException("来源没有返回有效专辑目录，请稍后重试。");
    }

    internal static int Validate(JsonElement root) => Rows(root, 0, true).GetArrayLength();

    internal static int ValidateVBus(JsonElement root)
    {
        // The code is compared as text, so both 1 and "1" are accepted.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("code", out var code) || code.ToString() != "1"
            || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("programs", out var programs) || programs.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("声音巴士没有返回有效专辑目录，请稍后重试。");
        }

        return programs.GetArrayLength();
    }

    internal static string Unwrap(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(MusicClient.CleanMusicJsonText(text));
            // Non-strict mode ignores status fields and only looks for the rows.
            return Rows(document.RootElement, 0, false).GetRawText();
        }
        catch (JsonException)
        {
            return text;
        }
        catch (InvalidOperationException)
        {
            return text;
        }
    }
}
