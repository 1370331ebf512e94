using System.Text.Json;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>An instance found on disk, as the window describes it before offering to remove it.</summary>
public sealed record ExistingInstall(
    string InstanceName,
    string InstallDir,
    string? FrameworkVersion,
    string InstalledAtUtc,
    IReadOnlyList<string> ServiceNames);

/// <summary>Reads an instance's install-manifest.json.</summary>
public static class ExistingInstallProbe
{
    /// <summary>
    /// The instance titled <paramref name="title"/> under <paramref name="installDir"/>, or null when
    /// it has no install manifest or the directory is blank. A manifest that cannot be read throws.
    /// </summary>
    public static ExistingInstall? Detect(string installDir, string title)
    {
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(title))
            return null;
        var instanceRoot = Path.Combine(installDir, "Apps", "Instance", title);
        var path = Path.Combine(instanceRoot, "install-manifest.json");
        if (!File.Exists(path))
            return null;

        var manifest = JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(path), SetupJsonOptions.Indented)
            ?? throw new InvalidDataException($"{path} holds no install manifest.");
        var activeFramework = Path.Combine(instanceRoot, "Version", "active-framework.txt");
        return new ExistingInstall(
            manifest.InstanceName ?? title,
            manifest.InstallDir,
            File.Exists(activeFramework) ? File.ReadAllText(activeFramework).Trim() : null,
            manifest.InstalledAtUtc,
            manifest.Services.Select(s => s.Name).ToList());
    }
}
