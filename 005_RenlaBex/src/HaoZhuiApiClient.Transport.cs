namespace RenlaBex;

/// <summary>The pinned transport of HaoZhuiApiClient, which the clock's downloads share.</summary>
public sealed partial class HaoZhuiApiClient
{
    public static HttpClient CreatePinnedHttpClient(TimeSpan timeout) =>
        new(CreateMusicRecognitionHandler()) { Timeout = timeout };

    /// <summary>The pinned transport: certificate check through BusinessEndpoint.Validate, no redirects.</summary>
    public static HttpClientHandler CreateMusicRecognitionHandler() =>
        new() { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = ValidateCertificate };

    private static bool ValidateCertificate(HttpRequestMessage request, System.Security.Cryptography.X509Certificates.X509Certificate2? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors errors) =>
        BusinessEndpoint.Validate(request.RequestUri!.Host, certificate!, errors);
}
