using System.Formats.Asn1;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace RenlaBex;

internal static class BusinessEndpoint
{
    internal const string Host = "203.0.113.10";
    internal const string LegacyHost = "203.0.113.20";
    internal const string LiveReferenceBase =
        "https://203.0.113.20/haozhui_api/public/index.php";
    internal const string PublicKeySha256 =
        "D75B663A7F1C8EA0D3458B0A1AC116D976DC3039E36D775FA35622CB0563850F";

    /// <summary>
    /// Scheme, host and port of the business server. The environment variable RENLABEX_BUSINESS_URL
    /// (e.g. "http://127.0.0.1:8080") points it at a stand-in on this machine; the default is the
    /// real host over https.
    /// </summary>
    internal static readonly Uri Origin = new(
        Environment.GetEnvironmentVariable("RENLABEX_BUSINESS_URL") is { Length: > 0 } url ? url : "https://" + Host);

    /// <summary>
    /// Scheme, host and port of the Hong Kong live media host, as text without a trailing slash.
    /// RENLABEX_LIVE_URL points it at a stand-in on this machine; the default is the real host over https.
    /// </summary>
    internal static readonly string LiveOrigin = new Uri(
        Environment.GetEnvironmentVariable("RENLABEX_LIVE_URL") is { Length: > 0 } url ? url : "https://" + LegacyHost)
        .GetLeftPart(UriPartial.Authority);

    /// <summary>The origin as text without a trailing slash, e.g. "https://203.0.113.10".</summary>
    internal static string OriginText => Origin.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// A URL on another fixed host, sent to the origin that the environment variable names instead
    /// (e.g. RENLABEX_UPDATES_URL=https://127.0.0.1:8443 for updates.example), path and query kept;
    /// unset, the URL is unchanged.
    /// </summary>
    internal static string Route(string variable, string url) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } origin
            ? new Uri(new Uri(origin), new Uri(url).PathAndQuery).ToString() : url;

    internal static string Normalize(string value)
    {
        value ??= "";
        // Anything not on the legacy host, with credentials, an explicit port or an unknown root
        // path, is returned unchanged.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Host != LegacyHost || uri.UserInfo.Length != 0 ||
            !uri.IsDefaultPort || uri.Scheme is not ("https" or "http") ||
            Regex.IsMatch(value, @"^https?://[^/?#]*:[0-9]+(?:[/?#]|$)") ||
            !new[] { "/haozhui_api", "/haozhui_tvbox_api", "/haozhui_media",
                "/haozhui_official", "/haozhui_clock", "/haozhui_update",
                "/qcb" }.Any(root => uri.AbsolutePath == root ||
                    uri.AbsolutePath.StartsWith(root + "/", StringComparison.Ordinal)))
            return value;
        // Keeps path, query and fragment and always upgrades to https.
        return OriginText + uri.PathAndQuery + uri.Fragment;
    }

    internal static bool Validate(string host, X509Certificate certificate, SslPolicyErrors errors)
    {
        if (certificate == null) return false;
        // Hosts other than the business host either match the website's whole-certificate hash or
        // need normal chain validation.
        if (host != Host)
            return host == "official-site.example"
                ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData()))
                    .Equals("316E19F17858036BC7A90B74848469DD0DA52E16005AAC5E896FA3CDF4BC2062",
                        StringComparison.OrdinalIgnoreCase)
                : errors == SslPolicyErrors.None;
        // The business host needs a clean chain, a current validity window, and a matching SHA-256
        // of the subject public key info, so a reissued certificate with the same key still
        // passes.
        if (errors != SslPolicyErrors.None) return false;
        using var cert = new X509Certificate2(certificate);
        return DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() &&
            DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() &&
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(SubjectPublicKeyInfo(cert.PublicKey))) == PublicKeySha256;
    }

    /// <summary>
    /// The DER SubjectPublicKeyInfo of a key, as PublicKey.ExportSubjectPublicKeyInfo gives it on
    /// newer frameworks (net48 lacks it): the algorithm identifier and the key as a bit string.
    /// </summary>
    private static byte[] SubjectPublicKeyInfo(PublicKey key)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(key.Oid.Value!);
                if (key.EncodedParameters.RawData.Length > 0) writer.WriteEncodedValue(key.EncodedParameters.RawData);
            }
            writer.WriteBitString(key.EncodedKeyValue.RawData);
        }
        return writer.Encode();
    }
}
