using Setup.Core.Http.Pinning;

namespace Setup.Core.Services.Idm;

/// <summary>
/// Endpoint and pinning configuration for <see cref="IdmKeyRefreshClient"/>.
/// </summary>
public sealed class IdmEndpointOptions
{
    /// <summary>Root of the IDM service. No trailing slash.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Cache TTL for the JWK set response (hours). Default 24.</summary>
    public int PubkeyTtlHours { get; set; } = 24;

    /// <summary>Cache TTL for the revocation set response (hours). Default 1. Short TTL lets emergency revocations propagate within an hour.</summary>
    public int RevocationTtlHours { get; set; } = 1;

    /// <summary>Path appended to <see cref="BaseUrl"/> for the JWK set.</summary>
    public string PubkeyPath { get; set; } = "/.well-known/license-pubkey";

    /// <summary>Path appended to <see cref="BaseUrl"/> for the revocation list.</summary>
    public string RevocationPath { get; set; } = "/.well-known/license-revocation";

    /// <summary>
    /// SPKI SHA-256 pin set handed to the pinned HTTP client factory. Defaults to
    /// <see cref="Setup.Core.Http.Pinning.PinnedKeys.StoreSpki"/>.
    /// </summary>
    public byte[] SpkiSha256 { get; set; } = PinnedKeys.StoreSpki;
}
