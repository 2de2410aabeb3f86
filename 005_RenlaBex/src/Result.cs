namespace RenlaBex;

/// <summary>
/// The outcome of a client call: Data on success; Error holds the message to show for a failure.
/// A failed call may still carry Data (e.g. a refused response, for its caller to dispose).
/// </summary>
public sealed class Result<T>
{
    public T? Data { get; init; }
    public string Error { get; init; } = "";
    public bool Ok => Error.Length == 0;
}
