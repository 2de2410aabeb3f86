using System.Globalization;

namespace RenlaBex;

internal static class PlaybackNumberPolicy
{
    /// <summary>
    /// A whole number above zero, written in plain digits (spaces around it are allowed).
    /// </summary>
    internal static bool TryParsePositive(string? text, out int number) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
}
