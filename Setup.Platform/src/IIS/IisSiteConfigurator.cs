using Microsoft.Web.Administration;

namespace Setup.Platform.IIS;

/// <summary>
/// Windows-only site / app-pool operations using the
/// <c>Microsoft.Web.Administration</c> managed library.
/// </summary>
public sealed class IisSiteConfigurator
{
    /// <summary>
    /// Idempotently create (or refresh) an IIS web site bound to one
    /// application pool. Existing site with the same name is updated in
    /// place rather than removed, so re-running setup picks up new switch
    /// changes (port, host, framework version) without breaking the
    /// existing config.
    /// </summary>
    public void CreateOrUpdate(IisSiteSpec spec)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "IisSiteConfigurator is Windows-only.");

        // Edits are staged in this ServerManager and written only by CommitChanges below. An
        // exception before that point leaves IIS unchanged.
        using var sm = new ServerManager();

        // --- Application pool ---
        var pool = sm.ApplicationPools[spec.AppPoolName];
        if (pool is null)
            pool = sm.ApplicationPools.Add(spec.AppPoolName);
        // An empty string is IIS's "No Managed Code", which is also the spec's default.
        pool.ManagedRuntimeVersion = spec.ManagedRuntimeVersion;
        pool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
        pool.AutoStart = true;
        // Matching is exact and case-sensitive. Any other value, including the spec's default
        // "ApplicationPoolIdentity", falls to the default branch.
        switch (spec.IdentityType)
        {
            case "LocalSystem":  pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem; break;
            case "LocalService": pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalService; break;
            case "NetworkService": pool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService; break;
            default:              pool.ProcessModel.IdentityType = ProcessModelIdentityType.ApplicationPoolIdentity; break;
        }

        // --- Site + binding ---
        var site = sm.Sites[spec.SiteName];
        // IIS binding format is IP:port:host. "*" listens on every address and an empty host
        // matches any host header, so port 8080 with no host gives "*:8080:".
        var bindingInfo = $"*:{spec.HttpPort}:{spec.HostName ?? string.Empty}";
        if (site is null)
        {
            site = sm.Sites.Add(spec.SiteName, "http", bindingInfo, spec.PhysicalPath);
        }
        else
        {
            // Force the root virtual directory's physical path to match
            // the requested path.
            foreach (var app in site.Applications)
            {
                // Only the root application's root directory is repointed. Nested applications and
                // virtual directories keep their paths.
                if (app.Path != "/") continue;
                foreach (var dir in app.VirtualDirectories)
                {
                    if (dir.Path == "/") dir.PhysicalPath = spec.PhysicalPath;
                }
            }
            // Replace binding to match desired switch set.
            site.Bindings.Clear();
            site.Bindings.Add(bindingInfo, "http");
        }
        // A null, zero or negative port skips HTTPS, because the pattern is false for null.
        if (spec.HttpsPort is > 0)
        {
            var sslInfo = $"*:{spec.HttpsPort}:{spec.HostName ?? string.Empty}";
            // Add only if missing; an existing https binding is kept.
            var alreadyHasSsl = false;
            foreach (var b in site.Bindings)
            {
                if (string.Equals(b.Protocol, "https", StringComparison.OrdinalIgnoreCase))
                { alreadyHasSsl = true; break; }
            }
            if (!alreadyHasSsl) site.Bindings.Add(sslInfo, "https");
        }

        // Every application of the site must point at the app pool.
        foreach (var app in site.Applications)
            app.ApplicationPoolName = spec.AppPoolName;
        site.ServerAutoStart = true;

        // Committed before icacls runs so that the pool, and with it the IIS AppPool\<name>
        // account that the grant names, already exists.
        sm.CommitChanges();

        // NTFS ACL: IIS starts the worker process under the app pool's
        // virtual account (IIS AppPool\<name>). Without an explicit grant
        // that account may not be able to read and execute the install
        // directory. We grant Read+Execute on the physical path only.
        GrantAppPoolPermissions(spec.AppPoolName, spec.PhysicalPath);

        // HTTPS: if a port was pinned AND a thumbprint of a certificate in
        // LocalMachine\My was supplied, bind it to the port via
        // netsh http add sslcert. No certificate is created here.
        if (spec.HttpsPort is int bindPort && bindPort > 0
            && !string.IsNullOrWhiteSpace(spec.CertificateThumbprint))
        {
            BindCertificate(bindPort, spec.CertificateThumbprint);
        }
    }

    /// <summary>
    /// Grants <c>IIS AppPool\&lt;name&gt;</c> Read+Execute on the supplied
    /// directory and on every file/folder inside it (<c>OI CI</c>
    /// inheritance flags so newly-created children inherit too). Required
    /// because the worker process runs under the app pool's virtual
    /// account, which does NOT inherit the permissions of the user running
    /// the setup.
    ///
    /// Idempotent: icacls dedupes per-account grants on re-apply.
    /// </summary>
    public void GrantAppPoolPermissionsAsync(string appPoolName, string directory)
        => GrantAppPoolPermissions(appPoolName, directory);

    private static void GrantAppPoolPermissions(string appPoolName, string directory)
    {
        // On non-Windows hosts, or with a blank pool name or directory, this returns without
        // granting anything.
        if (!OperatingSystem.IsWindows()) return;
        if (string.IsNullOrWhiteSpace(appPoolName) || string.IsNullOrWhiteSpace(directory)) return;

        var account = $"IIS AppPool\\{appPoolName}";
        // (OI)(CI)  inherit to children + new objects we create
        // RX        read + execute (NOT modify)
        // /T        descend recursively into existing children so
        //           files+folders already on disk get the same grant
        //           (the inheritance flags only apply to NEW objects).
        var (code, stdout, stderr) = RunProcess("icacls", directory, "/grant", $"{account}:(OI)(CI)RX", "/T");
        if (code != 0)
        {
            // Surface but don't fail — an administrator on the host can
            // fix permissions manually if needed.
            Console.Error.WriteLine(
                $"[IisSiteConfigurator] icacls grant for '{account}' failed ({code}): {stderr.Trim()}");
        }
    }

    private static void BindCertificate(int httpsPort, string thumbprint)
    {
        if (!OperatingSystem.IsWindows()) return;

        // netsh takes the hash as bare hex, so "AB CD:EF" becomes "ABCDEF". Letter case is left as
        // supplied.
        var clean = thumbprint.Replace(" ", string.Empty).Replace(":", string.Empty);
        // netsh takes the app id as a braced GUID, which format "B" produces. A new one is
        // generated on every call.
        var appId = Guid.NewGuid().ToString("B");

        var (code, stdout, stderr) = RunProcess("netsh", "http", "add", "sslcert",
            $"ipport=0.0.0.0:{httpsPort}", $"certhash={clean}", $"appid={appId}");
        // Other failures are only logged, and setup carries on without the certificate binding.
        if (code == 0 || code == 183)  // 183 = already exists, fine
            return;
        Console.Error.WriteLine(
            $"[IisSiteConfigurator] netsh sslcert bind failed ({code}): {stderr.Trim()}");
    }

    private static (int Code, string Stdout, string Stderr) RunProcess(string file, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file)
        {
            UseShellExecute        = false,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
        };
        // ArgumentList quotes each argument on its own, so spaces in "IIS AppPool\name" or in the
        // path stay inside one argument.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var proc = System.Diagnostics.Process.Start(psi)
                         ?? throw new InvalidOperationException("Failed to start " + file + ".");
        // Standard error drains alongside, so a child that fills it cannot block while standard
        // output is read to its end.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = stderrTask.Result;
        proc.WaitForExit();
        return (proc.ExitCode, stdout, stderr);
    }

    /// <summary>
    /// Deletes the managed site + its app pool. Other IIS sites and pools are
    /// untouched.
    /// </summary>
    public void Remove(string siteName, string? appPoolName = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "IisSiteConfigurator is Windows-only.");

        using var sm = new ServerManager();
        var site = sm.Sites[siteName];
        // A site that doesn't exist is skipped rather than treated as an error.
        if (site is not null) sm.Sites.Remove(site);

        // Without a pool name only the site is removed and the pool stays.
        if (!string.IsNullOrWhiteSpace(appPoolName))
        {
            var pool = sm.ApplicationPools[appPoolName];
            if (pool is not null)
                sm.ApplicationPools.Remove(pool);
        }

        // One commit applies both removals.
        sm.CommitChanges();
    }

    /// <summary>
    /// Spec describing the site/pool to create.
    /// </summary>
    public sealed record IisSiteSpec(
        string SiteName,
        string AppPoolName,
        string PhysicalPath,
        int HttpPort,
        int? HttpsPort,
        string? HostName        = null,
        string ManagedRuntimeVersion = "",
        string IdentityType     = "ApplicationPoolIdentity",
        string? CertificateThumbprint = null);
}
