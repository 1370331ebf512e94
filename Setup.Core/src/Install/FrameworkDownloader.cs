using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Setup.Core.Errors;
using Setup.Core.Net;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>
/// Downloads framework release packages from the release store over HTTPS: a
/// <c>handler=Latest</c> lookup per category, then <c>handler=Download</c> with a SHA-256 check.
/// </summary>
public sealed class FrameworkDownloader
{
    /// <summary>
    /// Types read through ReadFromJsonAsync must be registered in SetupJsonContext, because this
    /// resolver is the only source of type info; an unregistered type throws at read time and lands
    /// in the "not valid JSON" catch below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = SetupJsonContext.Default,
    };

    /// <summary>
    /// Upper bound on the anonymous public-key lookup. The lookup is best-effort: a stalled TCP
    /// connect must not freeze an install the manifest key alone can still complete.
    /// </summary>
    private static readonly TimeSpan PublicKeyLookupTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The <c>variant=</c> sent to the Latest/Download endpoints.
    /// </summary>
    private const string FrameworkVariant = "obfuscated";

    private readonly HttpClient _http;
    private readonly string _bearerToken;

    private const string InstallerUserAgent = "Lorsalin-Setup/1.0";
    private const string BaseAppsPath = "/api/instance/baseapps";
    private const string LicenseKeyPath = "/api/instance/license-key";

    /// <summary>
    /// <paramref name="bearerToken"/> is sent as an <c>Authorization: Bearer</c> header when it is
    /// not empty; an empty token sends no authorization.
    /// </summary>
    public FrameworkDownloader(HttpClient http, string bearerToken = "")
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // A null token is normalised to empty here, so BuildGet never needs a null check.
        _bearerToken = bearerToken ?? string.Empty;
    }

    // Every request goes out with the installer's User-Agent, plus the bearer token when one is set.
    private HttpRequestMessage BuildGet(string url)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", InstallerUserAgent);
        // A whitespace-only token counts as unset, so no "Bearer " header with an empty credential
        // is ever sent.
        if (!string.IsNullOrWhiteSpace(_bearerToken))
        {
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _bearerToken);
        }
        return req;
    }

    public async Task<FrameworkReleaseDto> GetLatestAsync(
        string storeBaseUrl,
        string storeApiPath,
        FrameworkCategoryKind category,
        CancellationToken ct)
    {
        var url = $"{storeBaseUrl.TrimEnd('/')}{storeApiPath}?handler=Latest&category={category}&variant={FrameworkVariant}";
        using var req = BuildGet(url);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"Framework Latest lookup for category {category} failed: HTTP {(int)resp.StatusCode} at {url}");
        }

        FrameworkEnvelope<FrameworkReleaseDto>? env;
        try
        {
            env = await resp.Content.ReadFromJsonAsync<FrameworkEnvelope<FrameworkReleaseDto>>(JsonOpts, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"Framework Latest response for {category} was not valid JSON: {ex.Message}",
                ex);
        }

        // Success=false and a missing Data are treated alike: both abort the install as
        // ManifestInvalid.
        if (env is null || !env.Success || env.Data is null)
        {
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"Framework Latest response for {category} did not include a release payload.");
        }

        return env.Data;
    }

    public async Task DownloadPackageAsync(
        string storeBaseUrl,
        string storeApiPath,
        FrameworkReleaseDto dto,
        string destPath,
        CancellationToken ct)
    {
        // dto.Category comes from the Latest answer, so the Download request names the same category.
        var category = dto.Category;
        // Version and category are strings from the store's Latest answer, so both are escaped
        // before going into the query.
        var url = $"{storeBaseUrl.TrimEnd('/')}{storeApiPath}?" +
                  $"handler=Download&version={Uri.EscapeDataString(dto.Version)}&" +
                  $"category={Uri.EscapeDataString(category)}&variant={FrameworkVariant}";
        var downloader = new Downloader(_http, _bearerToken);
        try
        {
            // DownloadAllAsync builds the same "{Version}-{category}.crpck" name for destPath.
            // Here category is dto.Category, and there it is the enum name, so the hint matches
            // the staged file only when the store echoes the category back unchanged.
            await downloader.DownloadAndVerifyAsync(
                new Uri(url),
                destPath,
                dto.ManifestSha256,
                fileNameHint: $"{dto.Version}-{category}.crpck",
                ct).ConfigureAwait(false);
        }
        catch (PayloadCorruptException ex)
        {
            throw new InstallationAbortedException(
                SetupErrorCode.Sha256Mismatch,
                $"Framework package {dto.Version}-{category} failed SHA-256 verify: {ex.Message}",
                ex);
        }
    }

    /// <summary>
    /// Anonymous lookup of the key that signs store-served packages, via
    /// <c>GET /api/instance/baseapps</c>. The request carries the installer User-Agent and, when
    /// set, the bearer token. Returns null on any failure or timeout (reported through
    /// <paramref name="progress"/>); only the caller's own cancellation is rethrown.
    /// </summary>
    public async Task<string?> TryGetStorePackagePublicKeyAsync(
        string storeBaseUrl,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var root = (storeBaseUrl ?? string.Empty).TrimEnd('/');
        // A null, empty or "/"-only base returns null with no progress warning.
        if (root.Length == 0)
        {
            return null;
        }

        var url = root + BaseAppsPath;
        try
        {
            // The linked source bounds the request by the caller's cancellation plus
            // PublicKeyLookupTimeout; a timeout lands in the catch below as a soft failure.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PublicKeyLookupTimeout);
            using var req = BuildGet(url);
            using var resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, timeout.Token)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                progress?.Report($"[warn] Store package public key lookup returned HTTP {(int)resp.StatusCode} at {url} — Update:StorePublicKeyBase64 left unset.");
                return null;
            }

            // Reading the body is bounded by the same deadline, so a server that sends headers and
            // then stalls also times out.
            var body = await resp.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            // A malformed body makes JsonDocument.Parse throw; the general catch turns that into a
            // warning and a null result.
            var key = ReadStorePublicKey(body);
            if (string.IsNullOrWhiteSpace(key))
            {
                progress?.Report($"[warn] Store at {url} advertised no package public key — Update:StorePublicKeyBase64 left unset (marketplace Install will need it set manually).");
                return null;
            }

            return key;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // Deadline hit before the caller's own cancellation fired: same soft "left unset"
            // verdict as any other lookup failure.
            progress?.Report($"[warn] Store package public key lookup timed out after {PublicKeyLookupTimeout.TotalSeconds:0} s at {url} — Update:StorePublicKeyBase64 left unset.");
            return null;
        }
        catch (Exception ex)
        {
            progress?.Report($"[warn] Store package public key lookup failed (non-fatal): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Accepts both the bare object <c>{"storePackagePublicKeyBase64":"..."}</c> and the envelope
    /// <c>{"success":true,"data":{"storePackagePublicKeyBase64":"..."}}</c>. Property lookup is
    /// case-insensitive.
    /// </summary>
    private static string? ReadStorePublicKey(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A top-level key wins; the data envelope is consulted only when the top level has no
        // usable string.
        var direct = FindStringProperty(root, "storePackagePublicKeyBase64");
        if (direct is not null)
        {
            return direct;
        }

        var data = FindObjectProperty(root, "data");
        return data is null ? null : FindStringProperty(data.Value, "storePackagePublicKeyBase64");
    }

    private static string? FindStringProperty(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // The first case-insensitive name match decides. A non-string value stops the
                // search (break), so a later duplicate in different casing is never looked at.
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    var text = prop.Value.GetString();
                    // Whitespace-only counts as absent; otherwise the value is returned trimmed.
                    return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                }
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Anonymous lookup of the store's licence verification key (<c>Licensing:PublicKeyPem</c>),
    /// the counterpart of <see cref="TryGetStorePackagePublicKeyAsync"/>. Reads
    /// <c>licensePublicKeyPem</c> from <c>GET /api/instance/license-key</c>, either as a bare
    /// object or wrapped in a <c>data</c> envelope. Returns null on any failure or timeout.
    /// </summary>
    public async Task<string?> TryGetStoreLicensePublicKeyPemAsync(
        string storeBaseUrl,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var root = (storeBaseUrl ?? string.Empty).TrimEnd('/');
        if (root.Length == 0)
        {
            return null;
        }

        var url = root + LicenseKeyPath;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PublicKeyLookupTimeout);
            using var req = BuildGet(url);
            using var resp = await _http
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, timeout.Token)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                progress?.Report($"[warn] Store licence public key lookup returned HTTP {(int)resp.StatusCode} at {url} — Licensing:PublicKeyPem left unset.");
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            var key = ReadLicensePublicKeyPem(body);
            if (string.IsNullOrWhiteSpace(key))
            {
                progress?.Report($"[warn] Store at {url} advertised no licence public key — Licensing:PublicKeyPem left unset (licence activation will need it set manually).");
                return null;
            }

            return key;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            progress?.Report($"[warn] Store licence public key lookup timed out after {PublicKeyLookupTimeout.TotalSeconds:0} s at {url} — Licensing:PublicKeyPem left unset.");
            return null;
        }
        catch (Exception ex)
        {
            progress?.Report($"[warn] Store licence public key lookup failed (non-fatal): {ex.Message}");
            return null;
        }
    }

    /// <summary>Bare-object (<c>licensePublicKeyPem</c>) or env.Data (<c>licensePublicKeyPem</c>) shape, case-insensitive. PEM guard against a non-PEM value.</summary>
    private static string? ReadLicensePublicKeyPem(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var pem = FindStringProperty(root, "licensePublicKeyPem");
        if (pem is null)
        {
            var data = FindObjectProperty(root, "data");
            pem = data is null ? null : FindStringProperty(data.Value, "licensePublicKeyPem");
        }

        // Only the "-----BEGIN" marker is checked, case-sensitively. The rest of the text is
        // returned as given.
        return pem is not null && pem.Contains("-----BEGIN", StringComparison.Ordinal) ? pem : null;
    }

    private static JsonElement? FindObjectProperty(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            // Unlike FindStringProperty, a match whose value is not an object is skipped and the
            // scan continues, so a later object-valued "data" in other casing is still found.
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)
                && prop.Value.ValueKind == JsonValueKind.Object)
            {
                return prop.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Fetches the given framework categories in parallel, verifying each SHA-256 before writing
    /// into <paramref name="stagingDir"/> (a caller-owned temp dir).
    /// </summary>
    public async Task<Dictionary<FrameworkCategoryKind, (FrameworkReleaseDto Dto, string Path)>> DownloadAllAsync(
        string storeBaseUrl,
        string storeApiPath,
        IReadOnlyList<FrameworkCategoryKind> categories,
        string stagingDir,
        CancellationToken ct)
    {
        Directory.CreateDirectory(stagingDir);

        // Resolve each category's latest first — each answer dictates the file name the download
        // below lands at, and a bad Latest answer aborts before any byte transfer starts.
        var latestTasks = new Dictionary<FrameworkCategoryKind, Task<FrameworkReleaseDto>>();
        // The dictionary indexer keeps one task per category. A repeated category starts a second
        // lookup, and only the last one is awaited and used.
        foreach (var category in categories)
        {
            latestTasks[category] = GetLatestAsync(storeBaseUrl, storeApiPath, category, ct);
        }

        // If any lookup fails, the first exception is rethrown here and no download starts.
        // WhenAll still waits for the other lookups to finish first.
        await Task.WhenAll(latestTasks.Values).ConfigureAwait(false);

        var result = new Dictionary<FrameworkCategoryKind, (FrameworkReleaseDto Dto, string Path)>();
        var downloadTasks = new List<Task>(latestTasks.Count);
        foreach (var (category, latestTask) in latestTasks)
        {
            // Result does not block: every task has already completed successfully by this point.
            var dto = latestTask.Result;
            var destPath = Path.Combine(stagingDir, $"{dto.Version}-{category}.crpck");
            result[category] = (dto, destPath);
            downloadTasks.Add(DownloadPackageAsync(storeBaseUrl, storeApiPath, dto, destPath, ct));
        }

        // Downloads run concurrently. One failure does not cancel the others; WhenAll waits for
        // all of them, then rethrows the first exception.
        await Task.WhenAll(downloadTasks).ConfigureAwait(false);
        return result;
    }
}
