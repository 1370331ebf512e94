namespace Setup.Core.Http.Pinning;

/// <summary>
/// SPKI pins: SHA-256 hashes of SubjectPublicKeyInfo, 32 bytes each, concatenated.
/// </summary>
public static class PinnedKeys
{
    /// <summary>
    /// The store's pin set. No pin is configured in this build, so a client built from it refuses
    /// every TLS peer (fail closed) until the real pins are filled in.
    /// </summary>
    public static readonly byte[] StoreSpki = Array.Empty<byte>();
}
