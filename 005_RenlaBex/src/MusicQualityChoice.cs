/*
 * Immutable record pairing a Qn value with its Kind string.
 */
namespace RenlaBex;

public sealed record MusicQualityChoice(string Qn, string Kind);
