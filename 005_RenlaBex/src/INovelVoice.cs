namespace RenlaBex;

/// <summary>
/// A voice takes text in chunks of ChunkLimit, says whether it needs the remainder, and reports
/// progress through SetProgress (net48 has no default interface members).
/// </summary>
internal interface INovelVoice : IDisposable
{
    bool NeedsRemainder { get; }
    int ChunkLimit { get; }
    void SetProgress(Action<int> progress);
    Task<bool> SpeakAsync(string text, string remainder, CancellationToken cancel);
    void Stop();
}
