namespace Setup.Core.Services;

/// <summary>Everything one install needs: the wizard's fields and the settings from appsettings.json.</summary>
public sealed class InstallationOptions
{
    public string BaseUrl { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>The signed-in user's IDM access token, sent to the store; empty when not signed in.</summary>
    public string UserAccessToken { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string InstallDir { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;
    public int AppPort { get; set; }
    public int WorkflowPort { get; set; }
    public int MgmtPort { get; set; }
    public bool IsMainInstance { get; set; } = true;
    public string MainInstanceUrl { get; set; } = string.Empty;

    /// <summary>Production, Development or Test.</summary>
    public string Environment { get; set; } = "Production";

    public string TimeZoneId { get; set; } = string.Empty;
    public string Locale { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;

    /// <summary>Utc or ServerLocal.</summary>
    public string TemporalStorageMode { get; set; } = "Utc";

    public string IdmTokenBaseUrl { get; set; } = string.Empty;
    public string StoreBaseUrl { get; set; } = string.Empty;
    public string StoreApiPath { get; set; } = string.Empty;
    public string FeedBaseUrl { get; set; } = string.Empty;
    public string AnonymousFeedBaseUrl { get; set; } = string.Empty;
    public string FeedApiKey { get; set; } = string.Empty;

    public FrameworkOptions Framework { get; set; } = new();
}

public sealed class FrameworkOptions
{
    /// <summary>Reinstall a framework version that is already in place instead of refusing.</summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>The offline payload; blank means payload.zip beside the program.</summary>
    public string OfflinePayloadPath { get; set; } = string.Empty;
}
