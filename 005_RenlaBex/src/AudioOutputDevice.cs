/*
 * An audio output device whose display text falls back to Id when Name is blank or whitespace.
 */
namespace RenlaBex;

public sealed record AudioOutputDevice(string Id, string Name)
{
    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Name) ? Id : Name;
    }
}
