using System.Text.Json;

namespace Lorsalin.Common.InstanceLayout;

/// <summary>Keeps the ledger of what an instance's current framework deployed where.</summary>
public static class InstancePoolRouter
{
    public const string LedgerFileName = "pool-manifest.json";

    /// <summary>Writes {currentRoot}/pool-manifest.json listing the placements.</summary>
    public static void WriteLedger(string currentRoot, IReadOnlyList<PoolPlacement> placements, Action<string>? log)
    {
        // Creating the directory first lets the ledger be written into a root that does not exist
        // yet.
        Directory.CreateDirectory(currentRoot);
        var path = Path.Combine(currentRoot, LedgerFileName);
        // File.Create truncates an existing ledger, so each call replaces the previous placements
        // instead of appending.
        using (var stream = File.Create(path))
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("writtenAtUtc", DateTimeOffset.UtcNow);
            writer.WriteStartArray("placements");
            foreach (var placement in placements)
            {
                writer.WriteStartObject();
                writer.WriteString("category", placement.Category);
                writer.WriteString("version", placement.Version);
                writer.WriteString("path", placement.Path);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // This runs after both using blocks, so the ledger is already flushed and closed when it
        // is logged.
        log?.Invoke($"Pool ledger written: {path} ({placements.Count} placement(s))");
    }
}
