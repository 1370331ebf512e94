/*
 * Deploys a framework payload into an instance folder from a payload.zip extracted to a fresh
 * temporary staging folder, or from a folder another caller has already extracted. Deployment
 * reads the payload version, compares it with the installed marker, installs verified NuGet
 * packages into Version/Current/Nugets, and then walks the four categories in a fixed order.
 * Service and web deployments are handed a shared list of undo actions. Only once every category
 * is in place are the pool ledger, the active-framework text and the JSON version marker written.
 * Any exception runs the undo list backwards, removes staging and rethrows.
 */
using System.Text.Json;
using Lorsalin.Common.InstanceLayout;
using Setup.Core.Errors;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>
/// Offline framework installer: deploys a prebuilt payload.zip instead of pulling
/// NuGet packages from the network.
///
/// <para>
/// Each deployed service or web category registers rollback steps; a failure runs
/// them in reverse order and removes the staging folder before rethrowing.
/// </para>
/// </summary>
public sealed class OfflineFrameworkLoader
{
    /// <summary>
    /// Returned by ReadPayloadVersion whenever payload.version is missing, blank or unreadable, and
    /// passed to the manifest validator as its minimum framework version.
    /// </summary>
    private const string OfflineMinimumFrameworkVersion = "v0.00.0";

    /// <summary>
    /// The order in which DeployExtracted deploys the categories, and the list written into the
    /// version marker.
    /// </summary>
    private static readonly FrameworkCategoryKind[] Categories =
    {
        FrameworkCategoryKind.Framework,
        FrameworkCategoryKind.ApplicationService,
        FrameworkCategoryKind.WorkflowService,
        FrameworkCategoryKind.Web,
    };

    /// <summary>
    /// Shorthand that targets the "Default" instance and never overwrites an already installed
    /// framework of the same version.
    /// </summary>
    public Task<FrameworkInstallResult> LoadFromPayloadAsync(
        string payloadZipPath,
        string installPath,
        IProgress<string>? progress,
        CancellationToken ct)
        => LoadFromPayloadAsync(payloadZipPath, installPath, "Default", progress, ct);

    public async Task<FrameworkInstallResult> LoadFromPayloadAsync(
        string payloadZipPath,
        string installPath,
        string instanceName,
        IProgress<string>? progress,
        CancellationToken ct,
        bool overwriteExisting = false)
    {
        // Argument checks run before anything is created on disk, so a bad call leaves no staging
        // folder behind.
        if (string.IsNullOrWhiteSpace(payloadZipPath))
            throw new ArgumentException("payloadZipPath is required.", nameof(payloadZipPath));
        if (!File.Exists(payloadZipPath))
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"Offline payload zip not found: {payloadZipPath}");
        if (string.IsNullOrWhiteSpace(installPath))
            throw new ArgumentException("installPath is required.", nameof(installPath));

        // A blank instance name falls back to "Default", matching the shorter overload.
        if (string.IsNullOrWhiteSpace(instanceName))
            instanceName = "Default";

        ct.ThrowIfCancellationRequested();
        // Everything after this point runs synchronously, so yielding here hands the caller its
        // Task before extraction starts.
        await Task.Yield();

        // A new staging folder per call, named by UTC time down to milliseconds in the pattern
        // yyyyMMddHHmmssfff.
        var stagingRoot = Path.Combine(Path.GetTempPath(), "lorsalin-setup", "offline-staging", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        Directory.CreateDirectory(stagingRoot);

        progress?.Report("Extracting offline payload.zip");
        try
        {
            Zip.Extractor.ExtractZip(payloadZipPath, stagingRoot, true);
        }
        catch (Exception ex)
        {
            // Any extraction error becomes ManifestInvalid, with the original kept as the inner
            // exception, once the partly filled staging folder is removed.
            InstallSwapHelper.TryDeleteDirectory(stagingRoot);
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"Offline payload extract failed: {ex.Message}", ex);
        }

        // Staging now belongs to DeployExtracted, which deletes it on both success and failure.
        return DeployExtracted(stagingRoot, installPath, instanceName, "offline", progress, ct, overwriteExisting);
    }

    /// <summary>
    /// Deploys a payload already extracted to <paramref name="stagingRoot"/> (payload.version, the
    /// Framework folder or NuGetPackages, and the three category folders) and removes that folder
    /// afterwards, on success and on failure alike. <paramref name="source"/> ("offline" or
    /// "store") is recorded in the marker and the log.
    /// </summary>
    internal FrameworkInstallResult DeployExtracted(
        string stagingRoot,
        string installPath,
        string instanceName,
        string source,
        IProgress<string>? progress,
        CancellationToken ct,
        bool overwriteExisting = false)
    {
        // Read before any target folder is touched; the marker, the same-version check and every
        // category deployment all use this value.
        var expectedVersion = ReadPayloadVersion(stagingRoot);

        // Resulting layout: installPath/Apps/Instance/{instanceName}/Version/Current/Nugets holds
        // the package pool.
        var appsRoot = Path.Combine(installPath, "Apps");
        var instanceRoot = Path.Combine(appsRoot, "Instance", instanceName);
        var versionRoot = Path.Combine(instanceRoot, "Version");
        var currentRoot = Path.Combine(versionRoot, "Current");
        var nugetsTarget = Path.Combine(currentRoot, "Nugets");

        var appTarget = Path.Combine(installPath, "Services", "Application Service");
        var wfTarget = Path.Combine(installPath, "Services", "Workflow Service");
        var webTarget = Path.Combine(installPath, "Web");

        // Null when there is no usable marker, which later makes the report say "installed"
        // instead of "updated".
        var currentVersion = ReadCurrentVersion(versionRoot);

        // Undo actions collected during deployment; the catch block below runs them from last to
        // first.
        var backups = new List<Action>();
        try
        {
            Directory.CreateDirectory(installPath);
            // A different installed version never reaches this branch and is simply installed
            // over.
            if (currentVersion == expectedVersion && Directory.Exists(nugetsTarget))
            {
                // Reinstall deletes the whole existing Nugets pool before the new packages are
                // written.
                if (overwriteExisting)
                {
                    progress?.Report("Removing existing framework " + expectedVersion + " for reinstall");
                    Directory.Delete(nugetsTarget, recursive: true);
                }
                else
                {
                    // Thrown inside the try, so the catch block still deletes staging. No undo
                    // actions exist yet at this point.
                    throw new FrameworkAlreadyInstalledException(expectedVersion, nugetsTarget);
                }
            }

            // A legacy pool is only reported, never migrated or deleted.
            var legacyFrameworkDir = Path.Combine(versionRoot, "Framework");
            if (Directory.Exists(legacyFrameworkDir))
            {
                progress?.Report("[warn] Legacy framework pool found at '" + legacyFrameworkDir + "'. Since 2026-08-13 the installer writes " +
                    "Version/Current/Nugets/NugetLibs/{PackageId}/{Version} and NO host reads the legacy path any more. It has been left " +
                    "untouched (nothing was migrated or deleted); review it against Version/Current/pool-manifest.json before removing it by hand.");
            }

            Directory.CreateDirectory(versionRoot);
            Directory.CreateDirectory(currentRoot);

            var placements = new List<PoolPlacement>();
            var extractedRoots = new Dictionary<FrameworkCategoryKind, string>();

            // A top-level NuGetPackages folder takes precedence. Otherwise Framework/NuGetPackages
            // is used, even when it does not exist.
            var rootPackages = Path.Combine(stagingRoot, "NuGetPackages");
            var frameworkSource = Path.Combine(stagingRoot, FrameworkCategoryKind.Framework.ToString());
            var frameworkPackages = Directory.Exists(rootPackages) ? rootPackages : Path.Combine(frameworkSource, "NuGetPackages");
            // Aborts only when both are absent; either a Framework folder or a packages folder on
            // its own is enough to continue.
            if (!Directory.Exists(frameworkSource) && !Directory.Exists(frameworkPackages))
                throw new InstallationAbortedException(
                    SetupErrorCode.ManifestInvalid,
                    "Offline payload contains neither Framework nor NuGetPackages directory.");

            IReadOnlyList<FrameworkManifestNuGetPackage> installedPackages = Array.Empty<FrameworkManifestNuGetPackage>();
            // Uses the first manifest.json found in the packages folder's parent, then the
            // Framework folder, then the staging root. The layout is read even when no packages
            // folder exists.
            var frameworkLayout = FrameworkPayloadMaterializer.ReadPayloadLayout(
                FindExistingManifest(Path.GetDirectoryName(frameworkPackages), frameworkSource, stagingRoot),
                progress);

            if (Directory.Exists(frameworkPackages))
            {
                // Package hashes can only be checked against a manifest, so
                // ResolveOfflineManifestPath throws rather than return nothing.
                var manifest = FrameworkManifestValidator.LoadAndValidate(
                    ResolveOfflineManifestPath(stagingRoot, frameworkSource, frameworkPackages),
                    OfflineMinimumFrameworkVersion,
                    null,
                    m => progress?.Report(m));
                if (manifest.Packages.Count == 0)
                    throw new InstallationAbortedException(
                        SetupErrorCode.ManifestInvalid,
                        "Offline payload manifest.json declares no NuGet packages, so the .nupkg files under NuGetPackages/ cannot be " +
                        "verified against anything. Refusing to install an unverifiable framework payload.");

                var frameworkBinaries = InstallLayoutRouter.ResolveBinariesDir(frameworkSource);
                FrameworkInstaller.VerifyPlatformAssemblyCoverage(frameworkPackages, frameworkBinaries, expectedVersion, progress);
                // Packages are written into the pool before any category is deployed. Framework is
                // first in Categories, and its case installs the shared payload into this same
                // pool.
                FrameworkNuGetPayloadInstaller.Install(frameworkPackages, nugetsTarget, manifest.Packages, progress, true);
                installedPackages = manifest.Packages;
                extractedRoots[FrameworkCategoryKind.Framework] = Path.Combine(nugetsTarget, "NugetLibs");
            }

            // For example, a payload with only NuGetPackages and the three service or web folders
            // skips Framework here but still deploys the other three.
            foreach (var category in Categories)
            {
                var categorySource = Path.Combine(stagingRoot, category.ToString());
                if (!Directory.Exists(categorySource))
                {
                    // A framework delivered only as NuGetPackages has no category folder.
                    if (category != FrameworkCategoryKind.Framework || !Directory.Exists(frameworkPackages))
                        throw new InstallationAbortedException(
                            SetupErrorCode.ManifestInvalid,
                            $"Offline payload missing required category directory: {category}");
                    continue;
                }

                // Framework reuses the layout read earlier; every other category reads only its
                // own manifest.json.
                var layout = category == FrameworkCategoryKind.Framework
                    ? frameworkLayout
                    : FrameworkPayloadMaterializer.ReadPayloadLayout(Path.Combine(categorySource, "manifest.json"), progress);
                // A recipe layout is expanded into the category's Binaries folder first, so that
                // ResolveBinariesDir on the next step sees the materialized files.
                if (layout != null && layout.Entries.Count > 0)
                {
                    var layoutPackages = category == FrameworkCategoryKind.Framework
                        ? frameworkPackages
                        : Path.Combine(categorySource, "NuGetPackages");
                    progress?.Report($"Materializing recipe payload for category: {category}");
                    var materializedBinaries = Path.Combine(categorySource, "Binaries");
                    Directory.CreateDirectory(materializedBinaries);
                    FrameworkPayloadMaterializer.Materialize(layoutPackages, materializedBinaries, layout, progress);
                }

                var binariesDir = InstallLayoutRouter.ResolveBinariesDir(categorySource);
                progress?.Report($"Deploying offline category: {category}");

                switch (category)
                {
                    case FrameworkCategoryKind.Framework:
                        // The error message tells a recipe payload that lacks its packages apart
                        // from a legacy payload that lacks them.
                        if (!Directory.Exists(frameworkPackages))
                            throw new InstallationAbortedException(
                                SetupErrorCode.ManifestInvalid,
                                frameworkLayout != null
                                    ? "Framework payload is a RECIPE package (manifest declares payloadLayout) but carries no NuGetPackages " +
                                      "directory, so the dependency bytes it names are nowhere on this medium. A recipe payload resolves those " +
                                      "bytes from nuget.lorsalin.example, which is by definition unavailable to an offline install. Rebuild the " +
                                      "offline payload with its packages embedded — this is NOT a legacy-format problem."
                                    : "Legacy Framework payload has no embedded NuGetPackages directory.");
                        FrameworkNuGetPayloadInstaller.InstallSharedPayload(binariesDir, nugetsTarget);
                        // installedPackages is still empty here when no packages folder exists,
                        // but that case has already thrown above.
                        FrameworkInstaller.ResolveForeignClosureChannel(binariesDir, installedPackages, progress);
                        extractedRoots[category] = Path.Combine(nugetsTarget, "NugetLibs");
                        break;
                    case FrameworkCategoryKind.ApplicationService:
                        // The backups list is passed in, so this deployment can register undo
                        // actions for the catch block.
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, appTarget, installPath, category.ToString(), expectedVersion, backups, progress));
                        extractedRoots[category] = appTarget;
                        break;
                    case FrameworkCategoryKind.WorkflowService:
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, wfTarget, installPath, category.ToString(), expectedVersion, backups, progress));
                        extractedRoots[category] = wfTarget;
                        break;
                    case FrameworkCategoryKind.Web:
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, webTarget, installPath, category.ToString(), expectedVersion, backups, progress));
                        extractedRoots[category] = webTarget;
                        break;
                }
            }

            // A ledger failure is only reported and does not undo an otherwise complete
            // deployment.
            try
            {
                InstancePoolRouter.WriteLedger(currentRoot, placements, m => progress?.Report(m));
            }
            catch (Exception ex)
            {
                progress?.Report("[warn] Pool ledger could not be written: " + ex.Message);
            }

            // The portal package is optional and replaces any copy already in the instance's
            // Applications folder.
            var portalPackage = Path.Combine(stagingRoot, "CRPortal.crpck");
            if (File.Exists(portalPackage))
            {
                var portalTarget = Path.Combine(instanceRoot, "Applications", "CRPortal", "CRPortal.crpck");
                Directory.CreateDirectory(Path.GetDirectoryName(portalTarget)!);
                File.Copy(portalPackage, portalTarget, overwrite: true);
                progress?.Report("CRPortal.crpck placed under Applications/");
            }

            // Last cancellation point: after it, the version markers are written and the
            // deployment counts as done.
            ct.ThrowIfCancellationRequested();

            // active-framework.txt holds only the version string; framework.version holds the JSON
            // marker that ReadCurrentVersion reads on the next run.
            File.WriteAllText(Path.Combine(versionRoot, "active-framework.txt"), expectedVersion);
            File.WriteAllText(
                Path.Combine(versionRoot, "framework.version"),
                JsonSerializer.Serialize(new FrameworkVersionMarker
                {
                    Version = expectedVersion,
                    InstalledAt = DateTimeOffset.UtcNow,
                    Source = source + "-installed",
                    Categories = Array.ConvertAll(Categories, c => c.ToString()),
                    PreviousVersion = currentVersion,
                    InstanceName = instanceName,
                }, SetupJsonOptions.Indented));

            progress?.Report(currentVersion == null
                ? "Framework installed (" + source + "): " + expectedVersion
                : "Framework updated (" + source + "): " + currentVersion + " → " + expectedVersion);

            // Staging is deleted before the result is built. Failures inside TryDeleteDirectory do
            // not surface here.
            InstallSwapHelper.TryDeleteDirectory(stagingRoot);

            return new FrameworkInstallResult
            {
                Success = true,
                Version = expectedVersion,
                ExtractedRoots = extractedRoots,
            };
        }
        catch
        {
            // Runs in reverse, so later changes are undone before the earlier ones they depend on.
            // A failing step is logged to standard error and the remaining steps still run.
            for (var i = backups.Count - 1; i >= 0; i--)
            {
                try
                {
                    backups[i]();
                }
                catch (Exception rollbackEx)
                {
                    Console.Error.WriteLine("[OfflineFrameworkLoader] rollback step failed: " + rollbackEx.Message);
                }
            }

            InstallSwapHelper.TryDeleteDirectory(stagingRoot);
            // A bare rethrow keeps the original exception and its stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Searches in the same order as the layout lookup, and returns the first file that exists.
    /// </summary>
    private static string ResolveOfflineManifestPath(string extractRoot, string frameworkSource, string frameworkPackages)
    {
        var candidates = new List<string>();
        var packagesParent = Path.GetDirectoryName(frameworkPackages);
        if (!string.IsNullOrEmpty(packagesParent))
            candidates.Add(Path.Combine(packagesParent, "manifest.json"));
        candidates.Add(Path.Combine(frameworkSource, "manifest.json"));
        candidates.Add(Path.Combine(extractRoot, "manifest.json"));

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        // The message lists every path tried, so the log shows where the manifest was expected.
        throw new InstallationAbortedException(
            SetupErrorCode.ManifestInvalid,
            "Offline payload carries NuGetPackages but no manifest.json — package hashes cannot be verified. Looked in: " +
            string.Join(", ", candidates) +
            ". Rebuild the payload with scripts/assemble-payload.ps1 so the framework manifest travels with the packages; " +
            "installing them unverified is not offered as an option.");
    }

    /// <summary>
    /// Null or empty entries are skipped, for example when a path has no parent folder. Returns
    /// null when no candidate holds a manifest.json.
    /// </summary>
    private static string? FindExistingManifest(params string?[] directories)
    {
        foreach (var directory in directories)
        {
            if (string.IsNullOrEmpty(directory))
                continue;
            var path = Path.Combine(directory, "manifest.json");
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    private static string ReadPayloadVersion(string extractRoot)
    {
        // A missing, empty or unreadable file all give the same fallback version, and the install
        // goes on with that value.
        var path = Path.Combine(extractRoot, "payload.version");
        if (!File.Exists(path))
            return OfflineMinimumFrameworkVersion;
        try
        {
            var v = File.ReadAllText(path).Trim();
            return string.IsNullOrWhiteSpace(v) ? OfflineMinimumFrameworkVersion : v;
        }
        catch
        {
            return OfflineMinimumFrameworkVersion;
        }
    }

    private static string? ReadCurrentVersion(string versionRoot)
    {
        // Returns null for a missing marker, for JSON that does not parse, or for a "version"
        // property that is absent or not a string.
        var marker = Path.Combine(versionRoot, "framework.version");
        if (!File.Exists(marker))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(marker));
            if (doc.RootElement.TryGetProperty("version", out var ver) &&
                ver.ValueKind == JsonValueKind.String)
            {
                return ver.GetString();
            }
        }
        catch
        {
            // ignore corrupt marker — proceed as first install
        }
        return null;
    }
}
