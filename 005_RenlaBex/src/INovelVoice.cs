namespace RenlaBex;

/// <summary>
/// Default members let simple voices take text in chunks of 400 and skip remainder and progress
/// reporting.
/// </summary>
internal interface INovelVoice : IDisposable
{
    bool NeedsRemainder => false;
    int ChunkLimit => 400;
    void SetProgress(Action<int> progress) { }
    Task<bool> SpeakAsync(string text, string remainder, CancellationToken cancel);
    void Stop();
}
