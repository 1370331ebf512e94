namespace Setup.Core.Install;

/// <summary>
/// A framework payload's manifest.json: its version, the NuGet packages it depends on with their
/// digests, and optionally the recipe that lays files out of those packages into Binaries.
/// </summary>
public sealed class FrameworkPackageManifest
{
    public string Version { get; set; } = string.Empty;

    public List<FrameworkManifestNuGetPackage> Packages { get; set; } = new();

    public FrameworkManifestPayloadLayout? PayloadLayout { get; set; }
}

public sealed class FrameworkManifestNuGetPackage
{
    public string Id { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    /// <summary>SHA-256 (hex) of the .nupkg file.</summary>
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class FrameworkManifestPayloadLayout
{
    public List<FrameworkManifestPayloadEntry> Entries { get; set; } = new();
}

/// <summary>One file copied out of a package: <see cref="Source"/> inside the .nupkg, <see cref="Target"/> under Binaries.</summary>
public sealed class FrameworkManifestPayloadEntry
{
    public string PackageId { get; set; } = string.Empty;

    public string PackageVersion { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;
}
