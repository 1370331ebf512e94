using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;

namespace Setup.Core.Http.Pinning;

/// <summary>Builds HttpClients that accept a TLS server only by its pinned public key.</summary>
public static class PinnedHttpClientFactory
{
    private const int PinLength = 32;

    /// <summary>
    /// A client that accepts a server only when the SHA-256 of its certificate's
    /// SubjectPublicKeyInfo is one of <paramref name="pins"/> (32-byte hashes, concatenated).
    /// An empty set accepts nobody.
    /// </summary>
    public static HttpClient CreatePinnedClient(byte[] pins)
    {
        var pinSet = new HashSet<string>(StringComparer.Ordinal);
        for (var offset = 0; offset + PinLength <= (pins?.Length ?? 0); offset += PinLength)
            pinSet.Add(Convert.ToHexString(pins!, offset, PinLength));

        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate != null &&
                    pinSet.Contains(Convert.ToHexString(SHA256.HashData(
                        new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate)
                            .PublicKey.ExportSubjectPublicKeyInfo()))),
            },
        };
        return new HttpClient(handler);
    }
}
