namespace RenlaBex;

/// <summary>
/// Decides which recognized subtitle lines are spoken: a line is held at its first sighting and
/// released when the next frame shows it again, and a line that differs from the last released
/// one only by punctuation, spacing or symbols is not read twice.
/// </summary>
internal sealed class SubtitleCueGate
{
    private string _pending = "", _released = "";

    internal string Accept(string text)
    {
        var key = Key(text);
        if (key.Length == 0 || key == _released) { _pending = ""; return ""; }
        if (key != _pending) { _pending = key; return ""; }
        _pending = "";
        _released = key;
        return text;
    }

    /// <summary>Forgets the held and the released line, e.g. after a seek.</summary>
    internal void Reset() => _pending = _released = "";

    /// <summary>
    /// A line is worth reading with at least two letters or digits and a recognition confidence of
    /// at least 0.5; a single character is mostly noise.
    /// </summary>
    internal static bool IsReadable(string text, float confidence) => confidence >= .5f && Key(text).Length >= 2;

    private static string Key(string text) => new(text.Where(char.IsLetterOrDigit).ToArray());
}
