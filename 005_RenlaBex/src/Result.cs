namespace RenlaBex;

/// <summary>An operation's value, or why it failed: Ok while Error is empty.</summary>
internal sealed class Result<T>
{
    public T? Data { get; set; }
    public string Error { get; set; } = "";
    public bool Ok => Error.Length == 0;
}
