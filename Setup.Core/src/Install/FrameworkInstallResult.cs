namespace Setup.Core.Install;

/// <summary>What a framework deployment laid down: its version and where each category went.</summary>
public sealed class FrameworkInstallResult
{
    public bool Success { get; set; }

    public string Version { get; set; } = string.Empty;

    public Dictionary<FrameworkCategoryKind, string> ExtractedRoots { get; set; } = new();
}
