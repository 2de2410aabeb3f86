/*
 * A record of video results with done, complete and sequence fields.
 */
namespace RenlaBex;

public sealed record ResourceSearchUpdate(IReadOnlyList<VideoResult> Items, bool Done, bool Complete, int Sequence);
