using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace RenlaBex;

/// <summary>
/// Members that the files call and net48 lacks, where no served package (Polyfill included) gives
/// them; each one acts as the newer framework's member does.
/// </summary>
internal static class Net48Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, as TickCount64 counts them.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(Path)
    {
        /// <summary>True for a path fixed to one drive or root: "/x", "C:\x" or "\\server\share", not "C:x".</summary>
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    }

    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal) return value.Replace(oldValue, newValue);
        var result = new StringBuilder();
        int start = 0, index;
        while ((index = value.IndexOf(oldValue, start, comparison)) >= 0)
        {
            result.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return result.Append(value, start, value.Length - start).ToString();
    }
}

/// <summary>Compares objects by reference, as the newer framework's ReferenceEqualityComparer does.</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
