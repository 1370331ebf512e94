using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Setup.Core.Services.Idm;

/// <summary>
/// Interactive OAuth2 Authorization Code + PKCE login against IDM:
///   1. open the system browser at IDM's authorize endpoint,
///   2. catch the redirect on a localhost loopback listener,
///   3. exchange the code for tokens at <c>POST /connect/token</c>, presenting the PKCE code_verifier,
///   4. return the IDM access/refresh token.
/// </summary>
public sealed class IdmInteractiveLogin
{
    // Browser + user interaction can take a while (click, sign in).
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromSeconds(180);

    /// <summary>
    /// Opens the browser, waits for the loopback callback (state + code) or the timeout, then exchanges the
    /// code for tokens.
    /// </summary>
    /// <param name="idmBaseUrl">IDM issuer base URL (no trailing slash).</param>
    /// <param name="clientId">Client id.</param>
    /// <param name="scope">Requested scope (e.g. "openid profile offline_access").</param>
    /// <param name="ct">Overall cancellation (also bounded by the callback timeout).</param>
    public async Task<IdmLoginResult> LoginAsync(string idmBaseUrl, string clientId, string scope, CancellationToken ct)
    {
        try
        {
            // A null idmBaseUrl throws here; the outer catch turns it into a failed result.
            string baseUrl = idmBaseUrl.TrimEnd('/');

            // 1. bind an ephemeral loopback port for the redirect.
            int port;
            // Port 0 asks the OS for a free loopback port. The probe is stopped at once so that
            // HttpListener can bind that port.
            TcpListener probe = new(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            try { port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
            // This exact string is sent in both the authorize request and the token exchange, and
            // the two must match. HttpListener prefixes must end in '/'.
            string redirectUri = $"http://127.0.0.1:{port}/";

            // 2. PKCE pair + anti-CSRF state.
            string codeVerifier = Base64Url(RandomBytes(32));
            // S256 challenge: unpadded base64url of the SHA-256 of the ASCII verifier. The server
            // checks it against the code_verifier sent in step 5.
            string codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
            string state = Base64Url(RandomBytes(16));

            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            // The listener is started before the browser opens, so an immediate redirect has a
            // port to land on.
            listener.Start();

            // codeChallenge and state are already base64url, so they are appended unescaped; the
            // other values are escaped.
            string authorizeUrl = baseUrl + "/connect/authorize" +
                                  "?client_id=" + Uri.EscapeDataString(clientId) +
                                  "&response_type=code" +
                                  "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                                  "&scope=" + Uri.EscapeDataString(scope) +
                                  "&code_challenge=" + codeChallenge +
                                  "&code_challenge_method=S256" +
                                  "&state=" + state;

            // 3. launch the browser (the user may need to sign in to IDM first).
            try
            {
                // UseShellExecute is needed to open a URL with the default handler; without it,
                // FileName would be run as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = authorizeUrl,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                listener.Stop();
                return new IdmLoginResult(false, string.Empty, null, null,
                    "Could not open the system browser for sign-in: " + ex.Message);
            }

            // 4. wait for the callback (bounded).
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on caller cancellation or after CallbackTimeout. The message
            // below tells the two apart by checking ct.
            timeoutCts.CancelAfter(CallbackTimeout);

            HttpListenerContext ctx;
            try
            {
                // WaitAsync only abandons the wait; the pending GetContextAsync ends when the
                // listener is stopped.
                ctx = await listener.GetContextAsync().WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                listener.Stop();
                return new IdmLoginResult(false, string.Empty, null, null,
                    ct.IsCancellationRequested ? "Sign-in cancelled." : "Sign-in timed out (no browser callback within 180s).");
            }

            // Only the first request to the port is handled, and its query is treated as the
            // callback.
            var query = ctx.Request.QueryString;
            string? error = query["error"];
            string? code = query["code"];
            string? returnedState = query["state"];

            // Respond to the browser so the tab doesn't hang, then stop the listener.
            WriteBrowserResponse(ctx, error == null && !string.IsNullOrEmpty(code) && string.Equals(returnedState, state, StringComparison.Ordinal)
                ? "Signed in. You can close this window and return to Setup."
                : "Sign-in failed. You can close this window and return to Setup.");
            listener.Stop();

            // The checks run in the order error, code, state, so an error redirect is reported
            // even when its state does not match.
            if (!string.IsNullOrEmpty(error))
                return new IdmLoginResult(false, string.Empty, null, null, "IDM returned error: " + error);
            if (string.IsNullOrEmpty(code))
                return new IdmLoginResult(false, string.Empty, null, null, "IDM callback did not include an authorization code.");
            if (!string.Equals(returnedState, state, StringComparison.Ordinal))
                return new IdmLoginResult(false, string.Empty, null, null, "IDM callback state mismatch (possible CSRF).");

            // 5. exchange code + PKCE verifier for tokens.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code!,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = clientId,
                ["code_verifier"] = codeVerifier,
            };
            // The exchange is bounded by ct and the client timeout only, not by CallbackTimeout.
            using (var content = new FormUrlEncodedContent(form))
            using (var resp = await http.PostAsync(baseUrl + "/connect/token", content, ct).ConfigureAwait(false))
            {
                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The full response body goes into the error message, with no length limit.
                if (!resp.IsSuccessStatusCode)
                    return new IdmLoginResult(false, string.Empty, null, null,
                        $"IDM token exchange returned HTTP {(int)resp.StatusCode}: {body}");

                string accessToken;
                string? refreshToken = null;
                using (var doc = JsonDocument.Parse(body))
                {
                    var root = doc.RootElement;
                    // An empty-string access_token is accepted here, as long as it is a JSON
                    // string.
                    if (!root.TryGetProperty("access_token", out var at) || at.ValueKind != JsonValueKind.String)
                        return new IdmLoginResult(false, string.Empty, null, null,
                            "IDM token response missing access_token: " + body);
                    accessToken = at.GetString()!;
                    if (root.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String)
                        refreshToken = rt.GetString();
                }

                string? email = TryReadEmail(accessToken);
                return new IdmLoginResult(true, accessToken, refreshToken, email, null);
            }
        }
        catch (Exception ex)
        {
            return new IdmLoginResult(false, string.Empty, null, null, ex.Message);
        }
    }

    // ---- helpers ----------------------------------------------------------

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    /// <summary>
    /// Unpadded base64url, e.g. 32 bytes become 44 base64 characters ending in one '=', which
    /// leaves 43.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Sends a friendly HTML response over the loopback callback so the browser tab completes.</summary>
    private static void WriteBrowserResponse(HttpListenerContext ctx, string message)
    {
        try
        {
            string html = "<!doctype html><html><head><meta charset=\"utf-8\">" +
                          "<title>Lorsalin Setup</title></head>" +
                          "<body style=\"font-family:sans-serif;text-align:center;padding-top:4rem\">" +
                          "<h2>" + System.Net.WebUtility.HtmlEncode(message) + "</h2>" +
                          "</body></html>";
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // The length is set before writing, so the response is sent with Content-Length rather
            // than chunked.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch
        {
            // Best-effort: the browser may have closed already.
        }
    }

    // Decode the access-token JWT payload (no signature validation) to read the email claim,
    // falling back to the subject.
    private static string? TryReadEmail(string accessToken)
    {
        try
        {
            var parts = accessToken.Split('.');
            if (parts.Length < 2) return null;
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url omits; a length of 1 mod 4 throws and returns
            // null.
            switch (payload.Length % 4) { case 2: payload += "=="; break; case 3: payload += "="; break; }
            byte[] bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
            // Prefers email, then sub; the token's signature is not checked.
            if (doc.RootElement.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String) return e.GetString();
            if (doc.RootElement.TryGetProperty("sub",   out var s) && s.ValueKind == JsonValueKind.String) return s.GetString();
        }
        catch { }
        return null;
    }
}
