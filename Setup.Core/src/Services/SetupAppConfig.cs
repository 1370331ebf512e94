using System.Text.Json;

namespace Setup.Core.Services;

/// <summary>Reads Setup's appsettings.json onto the install options.</summary>
public static class SetupAppConfig
{
    /// <summary>
    /// Sets the IDM, store and feed settings and the Framework options that the file names; a
    /// missing file changes nothing.
    /// </summary>
    public static void Apply(InstallationOptions options, string path)
    {
        if (!File.Exists(path))
            return;

        // Comments and trailing commas are tolerated. Malformed JSON throws JsonException out of
        // Apply.
        using var doc = JsonDocument.Parse(File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        // Only a string value replaces a setting. A missing key, null, or a number keeps the
        // current value.
        options.IdmTokenBaseUrl = Text(root, "IdmTokenBaseUrl") ?? options.IdmTokenBaseUrl;
        options.StoreBaseUrl = Text(root, "StoreBaseUrl") ?? options.StoreBaseUrl;
        options.StoreApiPath = Text(root, "StoreApiPath") ?? options.StoreApiPath;
        options.FeedBaseUrl = Text(root, "FeedBaseUrl") ?? options.FeedBaseUrl;
        options.AnonymousFeedBaseUrl = Text(root, "AnonymousFeedBaseUrl") ?? options.AnonymousFeedBaseUrl;
        options.FeedApiKey = Text(root, "FeedApiKey") ?? options.FeedApiKey;

        if (root.TryGetProperty("Framework", out var framework) && framework.ValueKind == JsonValueKind.Object)
        {
            options.Framework.OfflinePayloadPath = Text(framework, "OfflinePayloadPath") ?? options.Framework.OfflinePayloadPath;
            // Only a JSON true or false counts. A string such as "true" is ignored.
            if (framework.TryGetProperty("OverwriteExisting", out var overwrite) && overwrite.ValueKind is JsonValueKind.True or JsonValueKind.False)
                options.Framework.OverwriteExisting = overwrite.GetBoolean();
        }
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
