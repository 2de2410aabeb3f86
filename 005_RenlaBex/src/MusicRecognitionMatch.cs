/*
 * Holds one recognition result: its song id, source and display metadata.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenlaBex;

internal sealed record MusicRecognitionMatch(
    string Id,
    string Source,
    string Name,
    string Singer,
    string Album)
{
    /// <summary>
    /// Joins only non-empty name, singer and album with a full-width comma.
    /// </summary>
    public override string ToString() =>
        string.Join("，", new[] { Name, Singer, Album }.Where(value => value.Length > 0));
}
