using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Setup.Core.Services.Idm;

/// <summary>
/// OAuth2 Device Authorization Grant (RFC 8628) against the IDM server.
///
/// This client (a) starts the flow at <c>POST /connect/device</c>, (b) reports the user-facing
/// links and code, and (c) polls <c>/connect/token</c> until the user approves.
/// </summary>
public sealed class IdmDeviceLogin
{
    /// <summary>
    /// Caps the whole wait even when the server's expires_in is longer or missing; the poll loop
    /// ends at whichever deadline comes first.
    /// </summary>
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used when the server omits interval or sends zero or a negative value.
    /// </summary>
    private const int DefaultIntervalSeconds = 5;

    /// <summary>
    /// Starts an OAuth2 device-flow login, reports the verification URL + code via
    /// <paramref name="progress"/>, and polls IDM token endpoint at the server-requested interval
    /// until the user approves, the authorization request expires or the maximum wait elapses.
    /// </summary>
    /// <param name="idmBaseUrl">IDM issuer base URL (no trailing slash). Endpoints are
    /// <c>POST /connect/device</c> (new) and <c>POST /connect/token</c> (poll).</param>
    /// <param name="clientId">Device client id (no secret is sent).</param>
    /// <param name="scope">Scope to request; empty uses the server default.</param>
    /// <param name="progress">Reports human-readable status lines (verification URL, code, waiting).</param>
    /// <param name="ct">Cancellation.</param>
    public async Task<IdmLoginResult> LoginAsync(
        string idmBaseUrl,
        string clientId,
        string scope,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        try
        {
            string baseUrl = (idmBaseUrl ?? string.Empty).TrimEnd('/');
            if (baseUrl.Length == 0)
                return new IdmLoginResult(false, string.Empty, null, null, "IDM base URL is not configured.");
            if (string.IsNullOrWhiteSpace(clientId))
                return new IdmLoginResult(false, string.Empty, null, null, "Device client id is not configured.");

            // One client serves the start request and every poll. The 30-second timeout applies to
            // each request, not to the whole wait.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            // ---- Step 1: start the device flow. ----
            string? deviceCode = null;
            string userCode = string.Empty;
            string verificationUri = string.Empty;
            string? verificationUriComplete = null;
            int intervalSeconds = DefaultIntervalSeconds;
            // Zero means the server gave no usable expiry. The wait then relies on MaxWait alone,
            // and the status line leaves out the countdown.
            int expiresIn = 0;
            using (var startContent = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["scope"]      = scope ?? string.Empty,
            }))
            {
                using var startResp = await http.PostAsync(baseUrl + "/connect/device", startContent, ct).ConfigureAwait(false);
                string startBody = await startResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!startResp.IsSuccessStatusCode)
                    return new IdmLoginResult(false, string.Empty, null, null,
                        $"device authorization request returned HTTP {(int)startResp.StatusCode}: {Compact(startBody)}");

                // A success body that is not JSON throws here; the outer catch returns that as a
                // failed result carrying the parser message.
                using var startDoc = JsonDocument.Parse(startBody);
                var root = startDoc.RootElement;
                // All three values are required, and TryGetString treats empty strings as missing.
                // After this check deviceCode is non-empty, which the poll's deviceCode! relies
                // on.
                if (!TryGetString(root, "device_code", out deviceCode) ||
                    !TryGetString(root, "user_code", out userCode) ||
                    !TryGetString(root, "verification_uri", out verificationUri))
                    return new IdmLoginResult(false, string.Empty, null, null,
                        "device authorization response was missing device_code/user_code/verification_uri.");
                if (TryGetString(root, "verification_uri_complete", out string completeUri))
                    verificationUriComplete = completeUri;
                if (root.TryGetProperty("interval", out var ival) && ival.TryGetInt32(out int i) && i > 0) intervalSeconds = i;
                if (root.TryGetProperty("expires_in", out var exp) && exp.TryGetInt32(out int e) && e > 0) expiresIn = e;
            }

            // ---- Step 1b: surface the URL + code. ----
            progress?.Report("Sign in to continue:");
            progress?.Report($"  1) Open  {verificationUri}");
            progress?.Report($"  2) Enter code  {userCode}");
            if (!string.IsNullOrEmpty(verificationUriComplete))
                progress?.Report($"     (or open directly: {verificationUriComplete})");
            // Shows the seconds as mm:ss, e.g. 900 gives "15:00" and 125 gives "02:05".
            progress?.Report(expiresIn > 0
                ? $"  Waiting for approval... (code expires in {expiresIn / 60:00}:{expiresIn % 60:00})"
                : "  Waiting for approval...");

            // ---- Step 2: poll /connect/token until approved / denied / expired. ----
            DateTimeOffset deadline = DateTimeOffset.UtcNow + MaxWait;
            // For example, expires_in 300 gives a 5-minute deadline, while 1800 is capped at 10
            // minutes.
            if (expiresIn > 0)
            {
                DateTimeOffset serverDeadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(expiresIn);
                if (serverDeadline < deadline) deadline = serverDeadline;
            }

            // The deadline is checked before the delay, so the last poll can be sent up to one
            // interval after it.
            while (DateTimeOffset.UtcNow < deadline)
            {
                // The delay comes before the first poll, so the first request goes out one
                // interval after the code is shown. Cancelling here ends in "sign-in cancelled".
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct).ConfigureAwait(false);

                using var pollContent = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"]  = "urn:ietf:params:oauth:grant-type:device_code",
                    ["device_code"] = deviceCode!,
                    ["client_id"]   = clientId,
                });
                using var pollResp = await http.PostAsync(baseUrl + "/connect/token", pollContent, ct).ConfigureAwait(false);
                string pollBody = await pollResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Error replies are parsed as well, because RFC 8628 errors arrive as JSON with a
                // non-2xx status. A body that is not JSON throws and ends the login through the
                // outer catch.
                using var pollDoc = JsonDocument.Parse(pollBody);
                var root = pollDoc.RootElement;

                // Success needs both a 2xx status and a non-empty access_token; a 2xx reply
                // without one falls through to the error switch.
                if (pollResp.IsSuccessStatusCode && TryGetString(root, "access_token", out string accessToken))
                {
                    string? refreshToken = null;
                    if (TryGetString(root, "refresh_token", out string rt)) refreshToken = rt;
                    string? email = TryReadEmail(accessToken);
                    return new IdmLoginResult(true, accessToken, refreshToken, email, null);
                }

                // error=authorization_pending means the user hasn't approved yet — keep polling.
                TryGetString(root, "error", out string? error);
                // A missing or non-string error leaves this empty, and the default branch then
                // reports the HTTP status instead.
                switch (error)
                {
                    case "authorization_pending":
                        break; // intended while waiting
                    case "slow_down":
                        // Each slow_down adds 5 seconds for the rest of the wait, e.g. 5 → 10 →
                        // 15; the interval never shrinks again.
                        intervalSeconds += 5; // RFC 8628 §3.5
                        break;
                    case "access_denied":
                        return new IdmLoginResult(false, string.Empty, null, null, "sign-in was declined");
                    case "expired_token":
                        return new IdmLoginResult(false, string.Empty, null, null,
                            "the code expired before it was approved; re-run to get a new one");
                    // Any other error code ends the login rather than retrying.
                    default:
                        return new IdmLoginResult(false, string.Empty, null, null,
                            string.IsNullOrEmpty(error) ? $"token endpoint returned HTTP {(int)pollResp.StatusCode}" : error);
                }
            }

            return new IdmLoginResult(false, string.Empty, null, null,
                "timed out waiting for approval; re-run to get a new code");
        }
        // Only the caller's token reads as a cancellation; the client's 30-second timeout is
        // reported by the catch below with its own message.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return new IdmLoginResult(false, string.Empty, null, null, "sign-in cancelled"); }
        catch (Exception ex) { return new IdmLoginResult(false, string.Empty, null, null, ex.Message); }
    }

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        // Only non-empty JSON strings count; a number, null or "" returns false with value left
        // empty.
        if (!root.TryGetProperty(name, out var n) || n.ValueKind != JsonValueKind.String) return false;
        string? s = n.GetString();
        if (string.IsNullOrEmpty(s)) return false;
        value = s;
        return true;
    }

    /// <summary>One-line, length-limited preview of a server body for log messages.</summary>
    private static string Compact(string? body)
    {
        if (string.IsNullOrEmpty(body)) return string.Empty;
        string oneLine = body.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Keeps the first 160 characters and appends "..." only when the text was cut.
        return oneLine.Length <= 160 ? oneLine : oneLine.Substring(0, 160) + "...";
    }

    private static string? TryReadEmail(string jwt)
    {
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            // The JWT payload is base64url without padding. Restoring the standard alphabet and
            // padding lets Convert.FromBase64String accept it. A length of 1 mod 4 is not valid
            // base64, so it throws and this returns null.
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
            byte[] payload = Convert.FromBase64String(b64);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(payload));
            // Prefers email, then sub. Returns null when neither is a non-empty string or the
            // payload is malformed. The signature is not checked.
            if (TryGetString(doc.RootElement, "email", out string email)) return email;
            if (TryGetString(doc.RootElement, "sub", out string sub)) return sub;
            return null;
        }
        catch { return null; }
    }
}
