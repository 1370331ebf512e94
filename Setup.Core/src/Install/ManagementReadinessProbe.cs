using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;

namespace Setup.Core.Install;

/// <summary>
/// Polls the management port after the services have been restarted.
///
/// A port that answers with a page is the positive confirmation that the console
/// is up: something is serving on that port, and it is more than 4 KB of stub.
/// </summary>
public sealed class ManagementReadinessProbe
{
    /// <summary>
    /// Pause between attempts. A refused connection returns almost at once, so a 60 s budget allows
    /// about 30 attempts. When each request runs into its 2 s timeout, a cycle takes about 4 s and
    /// the count drops to about 15.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Below this a bound port is treated as the service-pending stub, not the console.
    /// </summary>
    private const int MinimumConsoleBodyBytes = 4096;

    /// <remarks>
    /// Does NOT throw on timeout — the caller decides whether an unproven management
    /// port fails the install or demotes it to a warning. Throws only on cancellation.
    /// </remarks>
    public async Task<ReadinessResult> WaitForReadyAsync(
        int port,
        TimeSpan timeout,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // An invalid port throws at once rather than being reported as not ready after the whole
        // timeout.
        if (port <= 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));

        // Created per call and disposed on return. Its timeout applies to each GetAsync, including
        // reading the body.
        using var http = new HttpClient
        {
            // Per-request ceiling only: this is a liveness bound on one attempt,
            // not the total budget — that is the overall timeout's job.
            Timeout = TimeSpan.FromSeconds(2),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lorsalin-Setup/1.0");

        // ANY HTTP answer counts as life; the body check below still rejects the
        // service-pending stub.
        var url = "http://127.0.0.1:" + port + "/";

        var sw = Stopwatch.StartNew();
        // Starting at zero means the first progress line appears only after 5 s, not on the first
        // pass.
        var lastProgress = TimeSpan.Zero;
        var attempts = 0;
        string? lastError = null;

        // The budget is checked only before an attempt. A late attempt plus its delay can push
        // Elapsed up to about 4 s past timeout.
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();

            // One progress line per ProgressInterval (not per 2 s attempt): the log
            // must prove the wait is alive without flooding.
            if (sw.Elapsed - lastProgress >= ProgressInterval)
            {
                var left = timeout - sw.Elapsed;
                // Time passes between the loop check and here, so the remaining time is clamped to
                // show 0 rather than a negative value.
                if (left < TimeSpan.Zero)
                    left = TimeSpan.Zero;
                var why = lastError is null ? "no attempt completed yet" : "last error: " + lastError;
                progress?.Report(
                    $"Waiting for management UI on port {port} - {(int)sw.Elapsed.TotalSeconds} s elapsed, " +
                    $"{(int)left.TotalSeconds} s left, {attempts} attempt(s), {why}");
                lastProgress = sw.Elapsed;
            }

            // Counted before the request, so failed and timed-out attempts are included.
            attempts++;
            // Failed requests (a refused connection, a dropped or malformed answer) and
            // per-request timeouts are absorbed here. Only cancellation through ct leaves the method.
            try
            {
                using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The status is only logged. An error status with a large non-stub body still
                // returns Ready.
                var status = (int)response.StatusCode;

                // There is no console to sign into yet, so keep waiting rather than
                // declare victory on the stub.
                if (body.Length < MinimumConsoleBodyBytes || LooksLikePendingStub(body))
                {
                    lastError = $"HTTP {status} with a {body.Length}-byte body — the port is bound but this is the " +
                                $"pending stub, not the console.";
                    progress?.Report($"[health] mgmt port={port} status={status} bytes={body.Length} — stub, still waiting");
                }
                else
                {
                    progress?.Report($"[health] mgmt port={port} status={status} bytes={body.Length} — console answered");
                    return new ReadinessResult(Ready: true, LastError: null, Attempts: attempts, Elapsed: sw.Elapsed);
                }
            }
            catch (HttpRequestException ex)
            {
                // Not listening yet, or dropping a connection while it restarts, is the normal
                // state while the agent boots.
                lastError = Describe(ex);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports a timed-out request as TaskCanceledException,
                // indistinguishable from the caller's cancellation except that our
                // token is not the one that fired.
                lastError = $"no answer within the {(int)http.Timeout.TotalSeconds} s per-request timeout";
            }

            try
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        // lastError is null only when the loop never ran, as with a zero or negative timeout,
        // which gives Attempts 0.
        return new ReadinessResult(Ready: false, LastError: lastError ?? "no connection attempt completed", Attempts: attempts, Elapsed: sw.Elapsed);
    }

    /// <summary>
    /// The service-pending stub, recognised by its <c>Application service pending</c> sentence.
    /// </summary>
    private static bool LooksLikePendingStub(string body)
    {
        // Case-insensitive, so a page above the size threshold that contains this sentence is
        // still treated as the stub.
        return body.Contains("Application service pending", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The socket error by name when there is one — "ConnectionRefused" reads better in
    /// a log than HttpClient's wrapper message. Otherwise the innermost exception's type
    /// and message.
    /// </summary>
    private static string Describe(Exception ex)
    {
        // Describe goes to the innermost exception, so a refused connection logs as
        // "ConnectionRefused (message)".
        Exception deepest = ex;
        while (deepest.InnerException != null)
            deepest = deepest.InnerException;

        if (deepest is SocketException sock)
            return $"{sock.SocketErrorCode} ({sock.Message.Trim()})";

        return deepest.GetType().Name + ": " + deepest.Message.Trim();
    }
}
