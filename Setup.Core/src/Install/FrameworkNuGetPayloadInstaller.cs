/*
 * Installs the framework's NuGet payload. Install finds each declared .nupkg by its lower-case
 * flat-container name, optionally checks its digest and extracts it. InstallSharedPayload copies
 * the loose binaries beside those packages. A missing or mismatched package aborts the install,
 * and the packages processed before it remain extracted.
 */
using System.Security.Cryptography;
using Lorsalin.Common.FeedAcquisition;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>Lays the framework's packages and shared binaries under Version/Current/Nugets.</summary>
internal static class FrameworkNuGetPayloadInstaller
{
    /// <summary>
    /// Each declared package must be present in <paramref name="packagesDir"/> and, when
    /// <paramref name="verify"/> is set, match its Sha256; it is extracted to
    /// {nugetsTarget}/NugetLibs/{Id}/{Version}.
    /// </summary>
    public static void Install(
        string packagesDir,
        string nugetsTarget,
        IReadOnlyList<FrameworkManifestNuGetPackage> packages,
        IProgress<string>? progress,
        bool verify)
    {
        foreach (var package in packages)
        {
            // The file is looked up by the lower-case name that NupkgFeedFetcher produces, but it
            // is extracted below under the manifest's own casing of Id and Version.
            var file = Path.Combine(packagesDir, NupkgFeedFetcher.NupkgFileName(package.Id, package.Version));
            if (!File.Exists(file))
                throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Framework package '{package.Id}' {package.Version} is declared but {Path.GetFileName(file)} is not in {packagesDir}.");
            // Without verify, only presence is checked. With verify, the digest is computed from a
            // stream, so the package is not loaded whole into memory.
            if (verify)
            {
                using var stream = File.OpenRead(file);
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!string.Equals(actual, package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InstallationAbortedException(SetupErrorCode.Sha256Mismatch,
                        $"Framework package {Path.GetFileName(file)} has SHA-256 {actual}, the manifest declares {package.Sha256}.");
            }

            Zip.Extractor.ExtractZip(file, Path.Combine(nugetsTarget, "NugetLibs", package.Id, package.Version), true);
        }
        // The count is the number of declared packages, and it is reported only after every
        // package has been extracted.
        progress?.Report($"Installed {packages.Count} framework package(s) into {Path.Combine(nugetsTarget, "NugetLibs")}");
    }

    /// <summary>Copies the framework's binaries to {nugetsTarget}/Shared.</summary>
    public static void InstallSharedPayload(string binariesDir, string nugetsTarget)
    {
        // The binaries go to Shared, a sibling of NugetLibs under the same target directory.
        InstallSwapHelper.CopyDirectory(binariesDir, Path.Combine(nugetsTarget, "Shared"));
    }
}
