using System.Text.Json.Serialization;

namespace Setup.Core.Install;

/// <summary>
/// Apps/Instance/{title}/install-manifest.json: what an install registered and where, read back
/// by <see cref="ExistingInstallProbe"/>.
/// </summary>
public sealed class InstallManifest
{
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("failureCode")] public string? FailureCode { get; set; }
    [JsonPropertyName("instanceName")] public string? InstanceName { get; set; }
    [JsonPropertyName("installDir")] public string InstallDir { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
    /// <summary>
    /// The orchestrator writes IIS on Windows and leaves this null elsewhere.
    /// </summary>
    [JsonPropertyName("webServer")] public string? WebServer { get; set; }
    [JsonPropertyName("privilegeRulePath")] public string? PrivilegeRulePath { get; set; }
    [JsonPropertyName("isMainInstance")] public bool IsMainInstance { get; set; }
    /// <summary>
    /// Null for a main instance; only a secondary instance records the main instance's address.
    /// </summary>
    [JsonPropertyName("mainInstanceUrl")] public string? MainInstanceUrl { get; set; }
    /// <summary>
    /// A UTC round-trip ("O") string, kept as text rather than a typed date.
    /// </summary>
    [JsonPropertyName("installedAtUtc")] public string InstalledAtUtc { get; set; } = string.Empty;
    /// <summary>
    /// The manifest is written only after every service registration has returned, so the
    /// orchestrator always writes true.
    /// </summary>
    [JsonPropertyName("servicesRegistered")] public bool ServicesRegistered { get; set; }
    [JsonPropertyName("serviceUser")] public string? ServiceUser { get; set; }
    [JsonPropertyName("serviceGroup")] public string? ServiceGroup { get; set; }
    /// <summary>
    /// One entry per role, in the order ApplicationService, WorkflowService, Web.
    /// </summary>
    [JsonPropertyName("services")] public InstallManifestService[] Services { get; set; } = Array.Empty<InstallManifestService>();
    [JsonPropertyName("nginx")] public InstallManifestNginx? Nginx { get; set; }
    [JsonPropertyName("iis")] public InstallManifestIis? Iis { get; set; }
    [JsonPropertyName("polkitRulePath")] public string? PolkitRulePath { get; set; }
    [JsonPropertyName("polkitRuleProvisioned")] public bool? PolkitRuleProvisioned { get; set; }
    [JsonPropertyName("serviceUserProvisioned")] public bool? ServiceUserProvisioned { get; set; }
    [JsonPropertyName("ports")] public InstallManifestPorts? Ports { get; set; }
    [JsonPropertyName("paths")] public InstallManifestPaths Paths { get; set; } = new();
    [JsonPropertyName("environment")] public string Environment { get; set; } = string.Empty;
    /// <summary>
    /// The orchestrator writes Community when no license key was given, otherwise an empty string.
    /// </summary>
    [JsonPropertyName("edition")] public string Edition { get; set; } = string.Empty;
    [JsonPropertyName("organizationKey")] public string OrganizationKey { get; set; } = string.Empty;
    [JsonPropertyName("ownerAccount")] public string? OwnerAccount { get; set; }
    [JsonPropertyName("registration")] public InstallManifestRegistration? Registration { get; set; }
}

/// <summary>One registered service: its role, its service name and the port it serves.</summary>
public sealed class InstallManifestService
{
    [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The port passed to the service's ASPNETCORE_URLS, or to the IIS site for the Windows web
    /// role.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; }
}

public sealed class InstallManifestPorts
{
    [JsonPropertyName("appPort")] public int AppPort { get; set; }
    [JsonPropertyName("workflowPort")] public int WorkflowPort { get; set; }
    [JsonPropertyName("mgmtPort")] public int MgmtPort { get; set; }
}

/// <summary>Where the framework and each deployed category live.</summary>
public sealed class InstallManifestPaths
{
    /// <summary>
    /// Apps/Instance/{title}/Version, the folder that holds framework.version and
    /// active-framework.txt.
    /// </summary>
    [JsonPropertyName("versionRoot")] public string VersionRoot { get; set; } = string.Empty;
    [JsonPropertyName("applicationService")] public string ApplicationService { get; set; } = string.Empty;
    [JsonPropertyName("workflowService")] public string WorkflowService { get; set; } = string.Empty;
    [JsonPropertyName("web")] public string Web { get; set; } = string.Empty;
}

public sealed class InstallManifestNginx
{
}

public sealed class InstallManifestIis
{
}

public sealed class InstallManifestRegistration
{
}
