using System.Runtime.Versioning;
using Setup.Platform.Web;

namespace Setup.Platform.Linux;

/// <summary>
/// Generates and activates an nginx reverse-proxy site config. The writer/enable
/// mechanics run identically on Linux and macOS; only the service reload/start
/// branches are platform-aware. Windows is not supported.
/// </summary>
public sealed class NginxConfigWriter
{
    public sealed record NginxSiteSpec(
        string SiteName,
        string ServerName,
        int ListenPort,
        string UpstreamHost,
        int UpstreamPort,
        string? AccessLogPath = null,
        string? ErrorLogPath = null,
        string? CertificatePath = null,
        string? CertificateKeyPath = null,
        bool UseCertbot = false,
        string? CertbotEmail = null);

    public void CreateOrUpdate(NginxSiteSpec spec)
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("NginxConfigWriter is Linux/macOS-only.");

        var nginx = NginxPaths.Resolve();
        if (!nginx.Available)
            throw new InvalidOperationException("nginx web server requested but not available: " + nginx.UnavailableReason);

        // Use platform-specific directories discovered by NginxPaths
        string confDir = nginx.ConfDirectory;
        string? enabledDir = nginx.EnabledDirectory;

        Directory.CreateDirectory(confDir);
        if (enabledDir != null)
            Directory.CreateDirectory(enabledDir);

        string confPath = Path.Combine(confDir, $"{spec.SiteName}.conf");

        // On macOS the nginx log directory (e.g. /opt/homebrew/var/log/nginx) is
        // typically not pre-created like /var/log/nginx is on Linux. Defaulting the
        // site's access_log/error_log paths into a missing directory makes
        // `nginx -t` fail with "open() ... failed (2: No such file or directory)".
        // Use the platform's log directory when no explicit log paths were provided.
        string accessLog = string.IsNullOrWhiteSpace(spec.AccessLogPath)
            ? $"{nginx.LogDirectory}/{spec.SiteName}.access.log"
            : spec.AccessLogPath!;
        string errorLog = string.IsNullOrWhiteSpace(spec.ErrorLogPath)
            ? $"{nginx.LogDirectory}/{spec.SiteName}.error.log"
            : spec.ErrorLogPath!;

        bool hasExplicitCert = !string.IsNullOrWhiteSpace(spec.CertificatePath) && !string.IsNullOrWhiteSpace(spec.CertificateKeyPath);
        string siteBlock = hasExplicitCert
            ? BuildTlsConfig(spec, accessLog, errorLog)
            : BuildPlainConfig(spec, accessLog, errorLog);

        if (OperatingSystem.IsMacOS())
            Directory.CreateDirectory(nginx.LogDirectory);

        // The site's earlier config, put back when the new one fails nginx's test.
        string? previousConf = File.Exists(confPath) ? File.ReadAllText(confPath) : null;
        File.WriteAllText(confPath, siteBlock);

        if (enabledDir != null)
        {
            string linkPath = Path.Combine(enabledDir, $"{spec.SiteName}.conf");
            if (File.Exists(linkPath) || IsSymlink(linkPath))
            {
                try { File.Delete(linkPath); } catch (IOException) { /* target file may be the same; proceed */ }
            }
            RunShell($"ln -sf {QuoteShellArg(confPath)} {QuoteShellArg(linkPath)}");
        }

        if (OperatingSystem.IsMacOS())
        {
            TestOrRollBack(nginx.TestArgs, confPath, previousConf, enabledDir);
            try
            {
                RunShell(nginx.ReloadArgs);
            }
            catch (InvalidOperationException)
            {
                // A bare `brew install nginx` install has no LaunchDaemon loaded, so
                // `nginx -s reload` fails with "no running instance" — nginx must be
                // started, not reloaded. Start the binary so the site goes live now.
                RunShell($"{nginx.Binary}");
                Console.Error.WriteLine($"[NginxConfigWriter] nginx was not running; started '{nginx.Binary}' directly. " +
                    "It will NOT start at boot unless you enable it (e.g. 'sudo brew services start nginx').");
            }
            if (spec.UseCertbot && !hasExplicitCert)
            {
                TryRunCertbot(spec);
            }
            return;
        }

        TestOrRollBack(nginx.TestArgs, confPath, previousConf, enabledDir);
        try
        {
            RunShell(nginx.ReloadArgs);
        }
        catch (InvalidOperationException)
        {
            // On a fresh Linux nginx install the service may not be active, so the
            // reload fails. Start/enable the nginx unit instead.
            try
            {
                RunShell("systemctl enable --now nginx");
            }
            catch (InvalidOperationException startErr)
            {
                // Capture and surface the systemd unit status + recent journal to aid debugging.
                var status = RunShellCaptured("systemctl status nginx --no-pager -l 2>&1 | tail -n 20").stdout;
                throw new InvalidOperationException(
                    $"{startErr.Message}{(string.IsNullOrWhiteSpace(status) ? string.Empty : Environment.NewLine + "nginx unit status:" + Environment.NewLine + status.Trim())}",
                    startErr);
            }
        }

        if (spec.UseCertbot && !hasExplicitCert)
        {
            TryRunCertbot(spec);
        }
    }

    private static string BuildPlainConfig(NginxSiteSpec spec, string accessLog, string errorLog)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Generated by Setup.Platform.Linux.NginxConfigWriter — do not edit by hand.");
        sb.AppendLine("server {");
        sb.AppendLine($"    listen {spec.ListenPort};");
        sb.AppendLine($"    server_name {spec.ServerName};");
        sb.AppendLine();
        sb.AppendLine($"    access_log {accessLog};");
        sb.AppendLine($"    error_log  {errorLog};");
        sb.AppendLine();
        AppendProxyLocation(sb, spec);
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static string BuildTlsConfig(NginxSiteSpec spec, string accessLog, string errorLog)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Generated by Setup.Platform.Linux.NginxConfigWriter — do not edit by hand.");
        sb.AppendLine("server {");
        sb.AppendLine("    listen 443 ssl;");
        sb.AppendLine($"    server_name {spec.ServerName};");
        sb.AppendLine();
        sb.AppendLine($"    ssl_certificate     {spec.CertificatePath};");
        sb.AppendLine($"    ssl_certificate_key {spec.CertificateKeyPath};");
        sb.AppendLine("    ssl_protocols       TLSv1.2 TLSv1.3;");
        sb.AppendLine("    ssl_ciphers         HIGH:!aNULL:!MD5;");
        sb.AppendLine();
        sb.AppendLine($"    access_log {accessLog};");
        sb.AppendLine($"    error_log  {errorLog};");
        sb.AppendLine();
        AppendProxyLocation(sb, spec);
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("server {");
        sb.AppendLine("    listen 80;");
        sb.AppendLine($"    server_name {spec.ServerName};");
        sb.AppendLine("    return 301 https://$host$request_uri;");
        sb.AppendLine("}");
        return sb.ToString();
    }

    private static void AppendProxyLocation(System.Text.StringBuilder sb, NginxSiteSpec spec)
    {
        sb.AppendLine("    location / {");
        sb.AppendLine($"        proxy_pass         http://{spec.UpstreamHost}:{spec.UpstreamPort};");
        sb.AppendLine("        proxy_http_version 1.1;");
        sb.AppendLine("        proxy_set_header   Upgrade $http_upgrade;");
        sb.AppendLine("        proxy_set_header   Connection keep-alive;");
        sb.AppendLine("        proxy_set_header   Host $host;");
        sb.AppendLine("        proxy_set_header   X-Real-IP $remote_addr;");
        sb.AppendLine("        proxy_set_header   X-Forwarded-For $proxy_add_x_forwarded_for;");
        sb.AppendLine("        proxy_set_header   X-Forwarded-Proto $scheme;");
        sb.AppendLine("        proxy_cache_bypass $http_upgrade;");
        sb.AppendLine("        proxy_read_timeout 300s;");
        sb.AppendLine("    }");
    }

    /// <summary>
    /// Runs nginx's syntax test. A site that fails it is taken back out before the error goes on
    /// (its earlier config written back, or a new site's config and link removed), so the other
    /// sites still reload and restart.
    /// </summary>
    private static void TestOrRollBack(string testArgs, string confPath, string? previousConf, string? enabledDir)
    {
        try
        {
            RunShell(testArgs);
        }
        catch (InvalidOperationException)
        {
            if (previousConf != null)
            {
                File.WriteAllText(confPath, previousConf);
            }
            else
            {
                File.Delete(confPath);
                if (enabledDir != null)
                    File.Delete(Path.Combine(enabledDir, Path.GetFileName(confPath)));
            }
            throw;
        }
    }

    private static void TryRunCertbot(NginxSiteSpec spec)
    {
        if (OperatingSystem.IsWindows())
            return;

        if (string.IsNullOrWhiteSpace(spec.ServerName) || spec.ServerName == "_")
        {
            Console.Error.WriteLine("[NginxConfigWriter] certbot skipped: no real server_name configured.");
            return;
        }

        string email = string.IsNullOrWhiteSpace(spec.CertbotEmail) ? $"admin@{spec.ServerName}" : spec.CertbotEmail!;
        var (exitCode, _, errOut) = RunShellCaptured(
            $"certbot --nginx -d {QuoteShellArg(spec.ServerName)} --non-interactive --agree-tos --email {QuoteShellArg(email)}");
        if (exitCode != 0)
        {
            Console.Error.WriteLine($"[NginxConfigWriter] certbot failed ({exitCode}); keeping plain HTTP. stderr: {errOut.Trim()}");
        }
    }

    private static bool IsSymlink(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static string QuoteShellArg(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private static void RunShell(string cmd)
    {
        var (exitCode, _, stderr) = RunShellCaptured(cmd);
        if (exitCode != 0)
            throw new InvalidOperationException($"nginx command failed ({exitCode}): {cmd} -> {stderr}");
    }

    private static (int exitCode, string stdout, string stderr) RunShellCaptured(string cmd)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(cmd);
        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start /bin/sh for '{cmd}'");
        // Standard error drains alongside, so a child that fills it cannot block while standard
        // output is read to its end.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        string stdout = proc.StandardOutput.ReadToEnd();
        string stderr = stderrTask.Result;
        proc.WaitForExit();
        return (proc.ExitCode, stdout, stderr);
    }
}
