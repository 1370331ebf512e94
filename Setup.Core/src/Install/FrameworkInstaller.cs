using System.IO.Compression;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>Checks of a framework's binaries against the NuGet packages that carry them.</summary>
internal static class FrameworkInstaller
{
    /// <summary>
    /// Every *.dll under <paramref name="frameworkBinaries"/> (when that folder exists) must be
    /// carried by some .nupkg in <paramref name="packagesDir"/>; otherwise ManifestInvalid names the rest.
    /// </summary>
    public static void VerifyPlatformAssemblyCoverage(
        string packagesDir,
        string frameworkBinaries,
        string version,
        IProgress<string>? progress)
    {
        if (!Directory.Exists(frameworkBinaries))
            return;

        var carried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in Directory.EnumerateFiles(packagesDir, "*.nupkg"))
        {
            using var archive = ZipFile.OpenRead(package);
            foreach (var entry in archive.Entries)
            {
                if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    carried.Add(entry.Name);
            }
        }

        var uncovered = Directory.EnumerateFiles(frameworkBinaries, "*.dll", SearchOption.AllDirectories)
            .Select(Path.GetFileName)
            .Where(name => !carried.Contains(name!))
            .ToList();
        if (uncovered.Count > 0)
        {
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                $"Framework {version} ships assemblies that no package under {packagesDir} carries: " +
                string.Join(", ", uncovered));
        }
        progress?.Report($"Framework {version}: every platform assembly is carried by a package.");
    }

    /// <summary>
    /// The binaries whose name matches no installed package id; they reach the hosts through the
    /// shared payload rather than through NugetLibs.
    /// </summary>
    public static IReadOnlyList<string> ResolveForeignClosureChannel(
        string binariesDir,
        IReadOnlyList<FrameworkManifestNuGetPackage> packages,
        IProgress<string>? progress)
    {
        var ids = new HashSet<string>(packages.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
        var foreign = Directory.EnumerateFiles(binariesDir, "*.dll", SearchOption.AllDirectories)
            .Select(Path.GetFileName)
            .Where(name => !ids.Contains(Path.GetFileNameWithoutExtension(name)!))
            .Select(name => name!)
            .ToList();
        if (foreign.Count > 0)
            progress?.Report($"{foreign.Count} binar(y/ies) travel in the shared payload, not in a package: {string.Join(", ", foreign)}");
        return foreign;
    }
}
