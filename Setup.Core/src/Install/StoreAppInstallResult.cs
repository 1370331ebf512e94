/*
 * Result of a store app install: a success flag, an optional error, and the name and version of
 * each installed app.
 */
namespace Setup.Core.Install;

public sealed class StoreAppInstallResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<InstalledAppInfo> Installed { get; set; } = new();
}

public sealed class InstalledAppInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
