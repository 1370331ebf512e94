using System.Text.Json.Serialization;

namespace Setup.Core.Install;

/// <summary>Version/framework.version: which framework is active, since when and where it came from.</summary>
public sealed class FrameworkVersionMarker
{
    /// <summary>
    /// ReadCurrentVersion looks this exact lowercase name up case-sensitively, so renaming it would
    /// make every later run look like a first install.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("installedAt")]
    public DateTimeOffset InstalledAt { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("categories")]
    public string[] Categories { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Null on a first install or when the earlier marker could not be read.
    /// </summary>
    [JsonPropertyName("previousVersion")]
    public string? PreviousVersion { get; set; }

    [JsonPropertyName("instanceName")]
    public string InstanceName { get; set; } = string.Empty;
}
