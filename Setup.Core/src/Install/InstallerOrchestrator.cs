using System.Net.Http;
using System.Text.Json;
using Setup.Core.Serialization;
using Setup.Core.Services;
using Setup.Platform;
using Setup.Platform.IIS;
using Setup.Platform.Services;

namespace Setup.Core.Install;

/// <summary>
/// The install flow: the framework (from an offline payload, else from the store and the NuGet
/// feed), the instance's three services, its install manifest, then the wait for the management
/// console.
/// </summary>
public sealed class InstallerOrchestrator
{
    /// <summary>
    /// Each category is downloaded and unpacked into staging/{Category}; DeployExtracted requires a
    /// folder for each of them.
    /// </summary>
    private static readonly FrameworkCategoryKind[] StoreCategories =
    {
        FrameworkCategoryKind.Framework,
        FrameworkCategoryKind.ApplicationService,
        FrameworkCategoryKind.WorkflowService,
        FrameworkCategoryKind.Web,
    };

    /// <summary>
    /// The overall budget for the console. The probe's per-request timeout and pause between
    /// attempts are separate.
    /// </summary>
    private static readonly TimeSpan ReadinessTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// True when the management console answered. Errors propagate, a
    /// <see cref="Errors.FrameworkAlreadyInstalledException"/> among them.
    /// </summary>
    public Task<bool> RunAsync(InstallationOptions options, IProgress<string>? progress, CancellationToken ct) =>
        // The steps block on extraction and service commands, so they run off the caller's (UI) thread.
        Task.Run(() => RunStepsAsync(options, progress, ct), ct);

    private static async Task<bool> RunStepsAsync(InstallationOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        var title = options.InstanceName;
        // The sanitized title goes only into service names; the raw title still names the instance
        // folder and the display strings.
        var sanitized = ServiceNameHelper.SanitizeWindowsServiceName(title);
        Directory.CreateDirectory(options.InstallDir);

        // 1. Framework.
        var payload = string.IsNullOrWhiteSpace(options.Framework.OfflinePayloadPath)
            ? Path.Combine(AppContext.BaseDirectory, "payload.zip")
            : options.Framework.OfflinePayloadPath;
        // A missing payload file, even one configured explicitly, falls through to the store
        // download.
        if (File.Exists(payload))
        {
            progress?.Report("Installing the framework from " + payload);
            await new OfflineFrameworkLoader().LoadFromPayloadAsync(
                payload, options.InstallDir, title, progress, ct, options.Framework.OverwriteExisting).ConfigureAwait(false);
        }
        else
        {
            await InstallFromStoreAsync(options, progress, ct).ConfigureAwait(false);
        }

        // 2. Services.
        var user = OperatingSystem.IsWindows() ? null : "lorsalin";
        var registrar = new ServiceRegistrar(progress);
        var services = new List<InstallManifestService>();
        var environment = BuildEnvironment(options);
        var appDir = Path.Combine(options.InstallDir, "Services", "Application Service");
        var workflowDir = Path.Combine(options.InstallDir, "Services", "Workflow Service");
        var webDir = Path.Combine(options.InstallDir, "Web");
        foreach (var (role, port, dir) in new[]
                 {
                     ("ApplicationService", options.AppPort, appDir),
                     ("WorkflowService", options.WorkflowPort, workflowDir),
                     ("Web", options.MgmtPort, webDir),
                 })
        {
            ct.ThrowIfCancellationRequested();
            var name = $"Lorsalin.{sanitized}.{role}";
            // On Windows the web role is an IIS site, so no executable path is built for it.
            if (role == "Web" && OperatingSystem.IsWindows())
            {
                progress?.Report($"Configuring IIS site {name} on port {port}");
                new IisSiteConfigurator().CreateOrUpdate(new IisSiteConfigurator.IisSiteSpec(name, name, dir, port, null));
            }
            else
            {
                // The binary is the role name with a fixed prefix, plus .exe on Windows only.
                var binary = Path.Combine(dir, "Lorsalin." + role + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));
                // ASPNETCORE_URLS binds all interfaces on the role's port and is appended in the
                // same quoted form as the shared variables.
                registrar.Install(new ServiceRegistrar.ServiceSpec(
                    name, $"Lorsalin {title} {role}", $"Lorsalin {role} of instance {title}", binary, dir, user,
                    environment + $" \"ASPNETCORE_URLS=http://0.0.0.0:{port}\"")
                {
                    StopTimeoutSeconds = ServiceRegistrar.DefaultHostStopTimeoutSeconds,
                    MemoryHigh = ServiceRegistrar.DefaultHostMemoryHigh,
                    MemoryMax = ServiceRegistrar.DefaultHostMemoryMax,
                });
            }
            // Only roles whose registration returned are listed; a throw ends the run before the
            // manifest is written.
            services.Add(new InstallManifestService { Role = role, Name = name, Port = port });
        }

        // 3. The install manifest.
        var instanceRoot = Path.Combine(options.InstallDir, "Apps", "Instance", title);
        Directory.CreateDirectory(instanceRoot);
        var manifest = new InstallManifest
        {
            SchemaVersion = 1,
            Status = "Installed",
            InstanceName = title,
            InstallDir = options.InstallDir,
            Platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            WebServer = OperatingSystem.IsWindows() ? "IIS" : null,
            IsMainInstance = options.IsMainInstance,
            MainInstanceUrl = options.IsMainInstance ? null : options.MainInstanceUrl,
            InstalledAtUtc = DateTime.UtcNow.ToString("O"),
            ServicesRegistered = true,
            ServiceUser = user,
            Services = services.ToArray(),
            Ports = new InstallManifestPorts { AppPort = options.AppPort, WorkflowPort = options.WorkflowPort, MgmtPort = options.MgmtPort },
            Paths = new InstallManifestPaths
            {
                VersionRoot = Path.Combine(instanceRoot, "Version"),
                ApplicationService = appDir,
                WorkflowService = workflowDir,
                Web = webDir,
            },
            Environment = options.Environment,
            Edition = string.IsNullOrWhiteSpace(options.LicenseKey) ? "Community" : string.Empty,
        };
        File.WriteAllText(Path.Combine(instanceRoot, "install-manifest.json"), JsonSerializer.Serialize(manifest, SetupJsonOptions.Indented));
        progress?.Report("Install manifest written.");

        // 4. The management console.
        var readiness = await new ManagementReadinessProbe().WaitForReadyAsync(options.MgmtPort, ReadinessTimeout, progress, ct).ConfigureAwait(false);
        // A console that never answers is reported and returned as false, not thrown.
        if (!readiness.Ready)
            progress?.Report("Management UI did not answer: " + readiness.LastError);
        return readiness.Ready;
    }

    /// <summary>
    /// Downloads the four categories with the signed-in token, unpacks each into staging/{Category},
    /// fetches the packages the Framework manifest declares from the feed, then deploys the folder
    /// the way the offline loader does, labelled "store".
    /// </summary>
    private static async Task InstallFromStoreAsync(InstallationOptions options, IProgress<string>? progress, CancellationToken ct)
    {
        // The millisecond timestamp gives repeated runs separate staging folders.
        var staging = Path.Combine(Path.GetTempPath(), "lorsalin-setup", "store-staging", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        // Disposed when this method returns; it serves both the store downloads and the feed
        // fetches.
        using var http = new HttpClient();
        try
        {
            progress?.Report("No offline payload; downloading the framework from " + options.StoreBaseUrl);
            var downloads = await new FrameworkDownloader(http, options.UserAccessToken)
                .DownloadAllAsync(options.StoreBaseUrl, options.StoreApiPath, StoreCategories, staging, ct).ConfigureAwait(false);
            foreach (var (category, (_, path)) in downloads)
                Zip.Extractor.ExtractZip(path, Path.Combine(staging, category.ToString()), true);
            // The loader reads the release's version from payload.version, as in an offline payload.
            File.WriteAllText(Path.Combine(staging, "payload.version"), downloads[FrameworkCategoryKind.Framework].Dto.Version);

            var frameworkDir = Path.Combine(staging, FrameworkCategoryKind.Framework.ToString());
            // The same minimum version the offline loader passes to the validator.
            var manifest = FrameworkManifestValidator.LoadAndValidate(
                Path.Combine(frameworkDir, "manifest.json"), "v0.00.0", null, m => progress?.Report(m));
            await FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
                http, Path.Combine(frameworkDir, "NuGetPackages"), manifest.Packages,
                options.FeedBaseUrl, options.AnonymousFeedBaseUrl, options.FeedApiKey, progress, ct).ConfigureAwait(false);
        }
        catch
        {
            // Only failures up to here need this cleanup; once DeployExtracted is called, it
            // removes staging itself.
            InstallSwapHelper.TryDeleteDirectory(staging);
            throw;
        }

        // Outside the try, because DeployExtracted deletes staging on both success and failure.
        new OfflineFrameworkLoader().DeployExtracted(
            staging, options.InstallDir, options.InstanceName, "store", progress, ct, options.Framework.OverwriteExisting);
    }

    /// <summary>The services' environment in the unit's quoted form; ASPNETCORE_URLS is added per service.</summary>
    private static string BuildEnvironment(InstallationOptions options)
    {
        // Blank values still produce an entry; a main instance gets an empty MainInstanceUrl
        // rather than none.
        var values = new (string Key, string Value)[]
        {
            ("DOTNET_ENVIRONMENT", options.Environment),
            ("Lorsalin__InstanceName", options.InstanceName),
            ("Lorsalin__IsMainInstance", options.IsMainInstance ? "true" : "false"),
            ("Lorsalin__MainInstanceUrl", options.IsMainInstance ? string.Empty : options.MainInstanceUrl),
            ("Lorsalin__AppPort", options.AppPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Lorsalin__WorkflowPort", options.WorkflowPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Lorsalin__MgmtPort", options.MgmtPort.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("Lorsalin__TimeZoneId", options.TimeZoneId),
            ("Lorsalin__Locale", options.Locale),
            ("Lorsalin__CountryCode", options.CountryCode),
            ("Lorsalin__TemporalStorageMode", options.TemporalStorageMode),
            ("Lorsalin__LicenseKey", options.LicenseKey),
        };
        // Example: pairs A=1 and B=x give "A=1" "B=x".
        return string.Join(" ", values.Select(v => $"\"{v.Key}={v.Value}\""));
    }
}
