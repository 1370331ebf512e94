/*
 * Checks synchronously that a URL belongs to a MAIN instance. It fetches the federation identity
 * and checks its product and role. When the URL's port equals the identity's management UI port,
 * it also fetches the services list and substitutes the ApplicationService URL. Network and JSON
 * errors it catches come back as a failed MainProbeResult with a code.
 */
using System.Net.Http;
using System.Text.Json;
using Setup.Core.Federation;
using Setup.Core.Serialization;

namespace Setup.Core.Input;

/// <summary>
/// Asks a URL for its federation identity. The URL may be the MAIN's ApplicationService or its
/// management UI; for the latter the ApplicationService URL is looked up in its services list.
/// </summary>
public sealed class MainInstanceProbe : IMainInstanceProbe
{
    /// <summary>
    /// Applies to each request on the client, so the identity call and the services call can each
    /// take up to five seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    public MainProbeResult Probe(string url)
    {
        // Trailing slashes are dropped so the API paths appended below do not produce a double
        // '/'.
        var entered = (url ?? string.Empty).Trim().TrimEnd('/');
        if (!TryParseHttpUrl(entered, out var uri))
            return Fail("MAIN_URL_INVALID", $"'{url}' is not an absolute http(s) URL.");

        using var http = new HttpClient { Timeout = RequestTimeout };
        string body;
        try
        {
            // Blocks on the async calls. The body is read even for an error status, though only
            // the status code is used in that case.
            using var resp = http.GetAsync(entered + "/api/federation/identity").GetAwaiter().GetResult();
            body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return Fail("MAIN_URL_NOT_LORSALIN", $"{entered} answered HTTP {(int)resp.StatusCode} for its federation identity.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so a host that never
            // answers ends up here as unreachable.
            return Fail("MAIN_URL_UNREACHABLE", $"No answer from {entered}: {ex.Message}");
        }

        FederationIdentityResponse? identity;
        try
        {
            // A body that is the JSON literal null and a body that cannot be parsed both leave
            // identity null, and both end as MAIN_URL_NOT_LORSALIN.
            identity = JsonSerializer.Deserialize<FederationIdentityResponse>(body, SetupJsonOptions.CaseInsensitive);
        }
        catch (JsonException)
        {
            identity = null;
        }
        if (identity is null || !string.Equals(identity.Product, "Lorsalin", StringComparison.OrdinalIgnoreCase))
            return Fail("MAIN_URL_NOT_LORSALIN", $"{entered} did not answer with a Lorsalin federation identity.");
        // A Secondary is refused here, and the message quotes the role and instance name it
        // reported.
        if (!string.Equals(identity.Role, "Main", StringComparison.OrdinalIgnoreCase))
            return Fail("MAIN_URL_NOT_MAIN", $"{entered} is the {identity.Role} instance '{identity.InstanceName}', not a MAIN.");

        var serviceUrl = entered;
        if (uri.Port == identity.ManagementUiPort)
        {
            // The management UI was entered: a secondary talks to the ApplicationService instead.
            try
            {
                var services = JsonSerializer.Deserialize<List<FederationServiceInfo>>(
                    http.GetStringAsync(entered + "/api/federation/services").GetAwaiter().GetResult(), SetupJsonOptions.CaseInsensitive);
                // The first entry whose role matches, compared case-insensitively, is used.
                var app = services?.FirstOrDefault(s => string.Equals(s.Role, "ApplicationService", StringComparison.OrdinalIgnoreCase));
                if (app is null || string.IsNullOrWhiteSpace(app.Url))
                    return Fail("MAIN_URL_NOT_LORSALIN", $"{entered} lists no ApplicationService among its federation services.");
                serviceUrl = app.Url.TrimEnd('/');
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                return Fail("MAIN_URL_NOT_LORSALIN", $"{entered} did not list its federation services: {ex.Message}");
            }
        }

        // On success, FailureCode and FailureDetail keep their empty defaults.
        return new MainProbeResult
        {
            Ok = true,
            ResolvedServiceUrl = serviceUrl,
            InstanceName = identity.InstanceName,
            FrameworkVersion = identity.FrameworkVersion,
        };
    }

    /// <summary>True for an absolute http or https URL, the only shape a MAIN URL may take.</summary>
    internal static bool TryParseHttpUrl(string url, out Uri uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri!) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static MainProbeResult Fail(string code, string detail) =>
        new() { Ok = false, FailureCode = code, FailureDetail = detail };
}
