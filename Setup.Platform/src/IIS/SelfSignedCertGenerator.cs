namespace Setup.Platform.IIS;

/// <summary>
/// Wraps PowerShell's `New-SelfSignedCertificate` to mint a server-auth cert
/// suitable for IIS HTTPS bindings.
/// </summary>
public sealed class SelfSignedCertGenerator
{
    /// <summary>
    /// Generates a self-signed cert for the supplied DNS name and returns its
    /// thumbprint. The cert is created in LocalMachine\My.
    /// </summary>
    public string Create(string dnsName, int validYears = 5)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "SelfSignedCertGenerator is Windows-only.");
        if (string.IsNullOrWhiteSpace(dnsName))
            throw new ArgumentException("dnsName is required.", nameof(dnsName));

        // Call powershell.exe directly so the exit code propagates. The DNS
        // name is handed over through an environment variable so it is never
        // parsed as script.
        var ps = $"$c = New-SelfSignedCertificate -DnsName $env:CERT_DNS_NAME " +
                 $"-CertStoreLocation Cert:\\LocalMachine\\My " +
                 $"-NotAfter (Get-Date).AddYears({validYears}); " +
                 $"Write-Output $c.Thumbprint";

        // validYears goes into the script as a number, so the certificate expires that many years
        // after the call. Double quotes are escaped so the script reaches PowerShell as a single
        // -Command argument.
        var psi = new System.Diagnostics.ProcessStartInfo(
            "powershell.exe",
            "-NonInteractive -NoProfile -ExecutionPolicy Bypass -Command \"" +
                ps.Replace("\"", "\\\"") + "\"")
        {
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
        };
        psi.Environment["CERT_DNS_NAME"] = dnsName;

        using var proc = System.Diagnostics.Process.Start(psi)
                         ?? throw new InvalidOperationException("Failed to start powershell.exe for self-signed cert.");
        // Standard error drains alongside, so a child that fills it cannot block while standard
        // output is read to its end.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        proc.WaitForExit();
        // A nonzero exit throws with stderr in the message, so no thumbprint is returned.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"New-SelfSignedCertificate failed ({proc.ExitCode}): {stderr.Trim()}");

        // Pick the first line of at least 40 characters.
        foreach (var line in stdout.Split('\n'))
        {
            var t = line.Trim();
            // A SHA-1 thumbprint is 40 hex characters. Trim also strips the '\r' left by splitting
            // on '\n', and shorter lines, such as blank ones, are skipped.
            if (t.Length >= 40) return t;
        }
        throw new InvalidOperationException("New-SelfSignedCertificate produced no thumbprint on stdout.");
    }
}
