using System.Runtime.CompilerServices;

// GenerateAssemblyInfo is off for the whole suite, so the attribute is written here: the tests
// reach the engines' internals (VVTTSPlaybackQueue, VVTTSParameters) through it.
[assembly: InternalsVisibleTo("RenlaBex.Tests")]
