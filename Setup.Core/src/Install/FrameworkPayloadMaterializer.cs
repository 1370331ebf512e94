using System.IO.Compression;
using Lorsalin.Common.FeedAcquisition;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>
/// A recipe payload names the files its Binaries need by package and path instead of carrying
/// them; this lays those files out of the .nupkg files.
/// </summary>
internal static class FrameworkPayloadMaterializer
{
    /// <summary>The manifest's payloadLayout, or null when there is no manifest or it has no layout.</summary>
    public static FrameworkManifestPayloadLayout? ReadPayloadLayout(string? manifestPath, IProgress<string>? progress)
    {
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            return null;
        var manifest = FrameworkManifestValidator.LoadAndValidate(manifestPath, "0.0", null, null);
        if (manifest.PayloadLayout is null)
            return null;
        progress?.Report($"Recipe layout in {manifestPath}: {manifest.PayloadLayout.Entries.Count} entr(y/ies)");
        return manifest.PayloadLayout;
    }

    /// <summary>Copies each entry's Source out of its .nupkg in <paramref name="packagesDir"/> to {binariesDir}/{Target}.</summary>
    public static void Materialize(
        string packagesDir,
        string binariesDir,
        FrameworkManifestPayloadLayout layout,
        IProgress<string>? progress)
    {
        foreach (var entry in layout.Entries)
        {
            var package = Path.Combine(packagesDir, NupkgFeedFetcher.NupkgFileName(entry.PackageId, entry.PackageVersion));
            if (!File.Exists(package))
                throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Recipe entry '{entry.Target}' needs {Path.GetFileName(package)}, which is not in {packagesDir}.");

            using var archive = ZipFile.OpenRead(package);
            var source = entry.Source.Replace('\\', '/').TrimStart('/');
            var zipEntry = archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, source, StringComparison.OrdinalIgnoreCase))
                ?? throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Recipe entry '{entry.Target}': {Path.GetFileName(package)} has no '{entry.Source}'.");
            var target = Path.Combine(binariesDir, entry.Target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            zipEntry.ExtractToFile(target, overwrite: true);
        }
        progress?.Report($"Materialized {layout.Entries.Count} file(s) into {binariesDir}");
    }
}
