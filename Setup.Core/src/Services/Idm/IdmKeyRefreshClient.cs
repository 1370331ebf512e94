using System.Net.Http;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;
using Setup.Core.Http.Pinning;

namespace Setup.Core.Services.Idm;

/// <summary>
/// Implementation of <see cref="IIdmKeyRefreshClient"/> using the IDM service's JWK set and
/// revocation-list endpoints.
///
/// <para>Caching strategy:</para>
/// <list type="bullet">
///   <item>JWK set: 24h in-memory TTL (<see cref="IdmEndpointOptions.PubkeyTtlHours"/>). Stale value
///         returned on network failure so offline daily-run continues.</item>
///   <item>Revocation: 1h in-memory TTL (<see cref="IdmEndpointOptions.RevocationTtlHours"/>).
///         Short TTL ensures emergency revocations are visible within one daily-run cycle.</item>
/// </list>
///
/// <para>Pinning: the production constructor uses <see cref="PinnedHttpClientFactory.CreatePinnedClient"/>
/// with <see cref="IdmEndpointOptions.SpkiSha256"/>.</para>
/// </summary>
public sealed class IdmKeyRefreshClient : IIdmKeyRefreshClient
{
    /// <summary>
    /// Both caches fetch through this one client, which is held for the object's lifetime.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IdmEndpointOptions _opts;

    // ---- Cache state (guarded by semaphores) ----

    private JsonWebKeySet? _jwkCache;
    /// <summary>
    /// MinValue makes the first call always fetch.
    /// </summary>
    private DateTimeOffset _jwkExpiry = DateTimeOffset.MinValue;
    /// <summary>
    /// Separate locks let a slow key fetch and a revocation fetch proceed independently.
    /// </summary>
    private readonly SemaphoreSlim _jwkLock = new(1, 1);

    private IReadOnlySet<string>? _revCache;
    private DateTimeOffset _revExpiry = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _revLock = new(1, 1);

    /// <summary>
    /// Production constructor. Uses a pinned HttpClient built from the configured SPKI pins.
    /// </summary>
    public IdmKeyRefreshClient(IdmEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _opts = options;
        _http = PinnedHttpClientFactory.CreatePinnedClient(options.SpkiSha256);
    }

    /// <summary>
    /// Testing constructor. Accepts an externally-created <see cref="HttpClient"/> so that
    /// mock-handler-backed clients can be injected for unit tests.
    /// </summary>
    internal IdmKeyRefreshClient(IdmEndpointOptions options, HttpClient httpClient)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(httpClient);
        _opts = options;
        _http = httpClient;
    }

    /// <inheritdoc />
    public async Task<JsonWebKeySet> GetJwkSetAsync(CancellationToken ct = default)
    {
        // Fast path without the lock when the cache is warm.
        if (_jwkCache is not null && DateTimeOffset.UtcNow < _jwkExpiry)
            return _jwkCache;

        await _jwkLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock: another caller may have refreshed while this one
            // waited, so concurrent misses share a single fetch.
            if (_jwkCache is not null && DateTimeOffset.UtcNow < _jwkExpiry)
                return _jwkCache;

            string url = _opts.BaseUrl.TrimEnd('/') + _opts.PubkeyPath;
            try
            {
                string json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
                var jwkSet = new JsonWebKeySet(json);
                _jwkCache = jwkSet;
                // Expiry moves only on success, e.g. PubkeyTtlHours 24 means the next fetch
                // happens a day later.
                _jwkExpiry = DateTimeOffset.UtcNow.AddHours(_opts.PubkeyTtlHours);
                return jwkSet;
            }
            catch (Exception ex)
            {
                // Any failure, including HTTP errors, bad JSON and cancellation, returns the last
                // cached set regardless of its age. Only a failure with nothing cached throws.
                if (_jwkCache is not null)
                {
                    Console.Error.WriteLine(
                        $"[IdmKeyRefreshClient] WARN: JWK set fetch failed ({ex.Message}); " +
                        $"returning stale value (was valid until {_jwkExpiry:u}).");
                    // The expiry is left in the past, so the next call tries the fetch again.
                    return _jwkCache;
                }
                throw new InvalidOperationException("IDM JWK set unavailable and no cached value exists.", ex);
            }
        }
        finally
        {
            _jwkLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlySet<string>> GetRevokedJtisAsync(CancellationToken ct = default)
    {
        if (_revCache is not null && DateTimeOffset.UtcNow < _revExpiry)
            return _revCache;

        await _revLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_revCache is not null && DateTimeOffset.UtcNow < _revExpiry)
                return _revCache;

            string url = _opts.BaseUrl.TrimEnd('/') + _opts.RevocationPath;
            try
            {
                string json = await _http.GetStringAsync(url, ct).ConfigureAwait(false);
                // A JSON body of literal null throws here and takes the same stale-or-throw path
                // as a network failure.
                var response = JsonSerializer.Deserialize(
                    json,
                    IdmRevocationJsonContext.Default.IdmRevocationResponse)
                    ?? throw new InvalidOperationException("IDM revocation response deserialized as null.");
                // A missing list becomes an empty set. Matching ignores case, so ids that differ
                // only in letter case count as the same.
                var set = new HashSet<string>(response.RevokedLicenseIds ?? [], StringComparer.OrdinalIgnoreCase);
                _revCache = set;
                _revExpiry = DateTimeOffset.UtcNow.AddHours(_opts.RevocationTtlHours);
                return set;
            }
            catch (Exception ex)
            {
                if (_revCache is not null)
                {
                    Console.Error.WriteLine(
                        $"[IdmKeyRefreshClient] WARN: revocation fetch failed ({ex.Message}); " +
                        $"returning stale value (was valid until {_revExpiry:u}).");
                    return _revCache;
                }
                throw new InvalidOperationException("IDM revocation list unavailable and no cached value exists.", ex);
            }
        }
        finally
        {
            _revLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsJtiRevokedAsync(string jti, CancellationToken ct = default)
    {
        var revoked = await GetRevokedJtisAsync(ct).ConfigureAwait(false);
        return revoked.Contains(jti);
    }
}

// ---- Wire response DTO ----

/// <summary>
/// Deserialization target for the IDM revocation-list response:
/// updated (string), sequence (int), revokedLicenseIds (string[]).
/// </summary>
internal sealed class IdmRevocationResponse
{
    /// <summary>Timestamp of the last revocation list update.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("updated")]
    public string? Updated { get; init; }

    /// <summary>Sequence number of the revocation list.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("sequence")]
    public int Sequence { get; init; }

    /// <summary>Identifiers of revoked licenses.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("revokedLicenseIds")]
    public string[]? RevokedLicenseIds { get; init; }
}
