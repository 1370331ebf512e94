using System.Net;
using System.Net.Http;
using System.Security.Cryptography;

namespace Lorsalin.Common.FeedAcquisition;

public enum NupkgFetchStatus
{
    Ok,

    /// <summary>No feed base is configured, or the feed refused the key (or its absence).</summary>
    NoCredential,

    NotFound,

    /// <summary>Unreachable, another HTTP status, or a digest that does not match.</summary>
    Failed,
}

public sealed record NupkgFetchResult(NupkgFetchStatus Status, string Detail);

/// <summary>
/// Fetches one .nupkg from a NuGet flat-container feed
/// (<c>{base}/{id}/{version}/{id}.{version}.nupkg</c>, all lower case) and verifies its digest.
/// </summary>
public static class NupkgFeedFetcher
{
    /// <summary>The flat container's file name: <c>{id}.{version}.nupkg</c> in lower case.</summary>
    public static string NupkgFileName(string id, string version) =>
        $"{id}.{version}.nupkg".ToLowerInvariant();

    /// <summary>The base URL trimmed and without a trailing '/'; "" for a blank one.</summary>
    public static string ResolvePrivateFeedBase(string? url) =>
        (url ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>
    /// With an API key the keyed base is asked, sending the key as X-NuGet-ApiKey; without one the
    /// anonymous base. Ok writes <paramref name="destination"/>; every other status leaves it absent.
    /// </summary>
    public static async Task<NupkgFetchResult> FetchAsync(
        HttpClient http,
        string id,
        string version,
        string destination,
        string feedBaseUrl,
        string anonymousFeedBaseUrl,
        string apiKey,
        string sha256,
        Action<string>? onLine,
        CancellationToken ct)
    {
        var keyed = !string.IsNullOrEmpty(apiKey);
        var feedBase = ResolvePrivateFeedBase(keyed ? feedBaseUrl : anonymousFeedBaseUrl);
        if (feedBase.Length == 0)
        {
            return new NupkgFetchResult(NupkgFetchStatus.NoCredential,
                keyed ? "No private feed URL is configured." : "No anonymous feed URL is configured and no feed key is held.");
        }

        var fileName = NupkgFileName(id, version);
        var url = $"{feedBase}/{id.ToLowerInvariant()}/{version.ToLowerInvariant()}/{fileName}";
        onLine?.Invoke($"GET {url}");
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (keyed)
            req.Headers.TryAddWithoutValidation("X-NuGet-ApiKey", apiKey);

        byte[] bytes;
        try
        {
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            switch (resp.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    return new NupkgFetchResult(NupkgFetchStatus.NoCredential,
                        $"The feed refused {url} (HTTP {(int)resp.StatusCode}).");
                case HttpStatusCode.NotFound:
                    return new NupkgFetchResult(NupkgFetchStatus.NotFound, $"The feed has no {url} (HTTP 404).");
            }
            if (!resp.IsSuccessStatusCode)
                return new NupkgFetchResult(NupkgFetchStatus.Failed, $"The feed answered HTTP {(int)resp.StatusCode} for {url}.");
            bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return new NupkgFetchResult(NupkgFetchStatus.Failed, $"The feed at {url} is unreachable: {ex.Message}");
        }

        var actual = Convert.ToHexString(SHA256.HashData(bytes));
        if (!string.Equals(actual, (sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new NupkgFetchResult(NupkgFetchStatus.Failed,
                $"{fileName} from {url} has SHA-256 {actual}, the manifest declares {sha256}.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        await File.WriteAllBytesAsync(destination, bytes, ct).ConfigureAwait(false);
        return new NupkgFetchResult(NupkgFetchStatus.Ok, $"{fileName} ({bytes.Length} bytes) verified.");
    }
}
