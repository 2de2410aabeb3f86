/*
 * Remembers a favorite category per account inside AppSettings. The key is the lowercase hex
 * SHA-256 of the trimmed, lowercased username, so " Bob " and "bob" share one entry. Read falls
 * back to 0 for a blank name, a missing entry or a stored value outside 0–2.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenlaBex;

internal static class FavoriteCategoryPreference
{
    private static string Key(string username) => string.IsNullOrWhiteSpace(username) ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToLowerInvariant()))).ToLowerInvariant();

    internal static int Read(AppSettings settings, string username) =>
        Key(username) is { Length: > 0 } key && settings.FavoriteCategoriesByAccount?.TryGetValue(key, out var value) == true && value is >= 0 and <= 2 ? value : 0;

    internal static AppSettings Save(AppSettings settings, string username, int value)
    {
        var key = Key(username);
        if (key.Length == 0 || value is < 0 or > 2 || Read(settings, username) == value) return settings;
        // Copying into a new dictionary and returning a with-expression leaves the caller's
        // settings instance untouched.
        var values = settings.FavoriteCategoriesByAccount == null ? new() : settings.FavoriteCategoriesByAccount.ToDictionary(pair => pair.Key, pair => pair.Value);
        values[key] = value;
        return settings with { FavoriteCategoriesByAccount = values };
    }
}
