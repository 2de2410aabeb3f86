using System.Runtime.CompilerServices;

// GenerateAssemblyInfo is off for the whole suite, so the project's InternalsVisibleTo item makes
// no attribute; the tests reach the engines' internals through this one.
[assembly: InternalsVisibleTo("RenlaBex.Tests")]
