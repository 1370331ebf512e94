using System.Text.Json;

namespace Setup.Core.Serialization;

/// <summary>Shared serializer options over the source-generated <see cref="SetupJsonContext"/>.</summary>
public static class SetupJsonOptions
{
    /// <summary>Indented output for the files Setup writes (markers, install manifests).</summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        TypeInfoResolver = SetupJsonContext.Default,
    };

    /// <summary>For files and answers whose property names may come in any case (manifests, federation JSON).</summary>
    internal static readonly JsonSerializerOptions CaseInsensitive = new()
    {
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = SetupJsonContext.Default,
    };
}
