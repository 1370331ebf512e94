using Microsoft.IdentityModel.Tokens;

namespace Setup.Core.Services.Idm;

/// <summary>
/// The IDM service's signing keys and revoked licence ids, cached between calls.
/// </summary>
public interface IIdmKeyRefreshClient
{
    /// <summary>The JWK set; a stale copy when a refresh fails, and a throw when nothing was ever fetched.</summary>
    Task<JsonWebKeySet> GetJwkSetAsync(CancellationToken ct = default);

    /// <summary>The revoked ids, compared without regard to case; stale-or-throw like the key set.</summary>
    Task<IReadOnlySet<string>> GetRevokedJtisAsync(CancellationToken ct = default);

    Task<bool> IsJtiRevokedAsync(string jti, CancellationToken ct = default);
}
