using Lorsalin.Common.InstanceLayout;

namespace Setup.Core.Install;

/// <summary>Where a category's binaries come from and how they replace the deployed ones.</summary>
internal static class InstallLayoutRouter
{
    /// <summary>{dir}/Binaries when the category has one, else the category folder itself.</summary>
    public static string ResolveBinariesDir(string dir)
    {
        var binaries = Path.Combine(dir, "Binaries");
        return Directory.Exists(binaries) ? binaries : dir;
    }

    /// <summary>
    /// Deploys a service or web category into <paramref name="target"/>. An existing target is
    /// moved aside to {target}.previous (replacing an older one) and a rollback step that puts it
    /// back is added to <paramref name="rollback"/>; then the binaries are copied in.
    /// </summary>
    public static IEnumerable<PoolPlacement> DeployServiceOrWebDir(
        string binariesDir,
        string target,
        string installPath,
        string category,
        string version,
        List<Action> rollback,
        IProgress<string>? progress)
    {
        var previous = target + ".previous";
        if (Directory.Exists(target))
        {
            InstallSwapHelper.TryDeleteDirectory(previous);
            Directory.Move(target, previous);
            progress?.Report($"Kept the deployed {category} as {previous}");
            rollback.Add(() =>
            {
                InstallSwapHelper.TryDeleteDirectory(target);
                Directory.Move(previous, target);
            });
        }
        else
        {
            rollback.Add(() => InstallSwapHelper.TryDeleteDirectory(target));
        }

        InstallSwapHelper.CopyDirectory(binariesDir, target);
        progress?.Report($"Deployed {category} {version} to {target}");
        return new[] { new PoolPlacement(category, version, Path.GetRelativePath(installPath, target)) };
    }
}
