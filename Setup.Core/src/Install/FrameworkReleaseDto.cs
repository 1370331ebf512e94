namespace Setup.Core.Install;

/// <summary>The store's answer shape: a success flag around the data.</summary>
public sealed class FrameworkEnvelope<T>
{
    public bool Success { get; set; }

    public T? Data { get; set; }
}

/// <summary>One category's newest release as the store's Latest handler announces it.</summary>
public sealed class FrameworkReleaseDto
{
    public string Version { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    /// <summary>SHA-256 (hex) of the package file the Download handler serves.</summary>
    public string ManifestSha256 { get; set; } = string.Empty;
}
