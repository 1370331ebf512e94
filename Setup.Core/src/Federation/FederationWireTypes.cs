namespace Setup.Core.Federation;

/// <summary>
/// GET /api/federation/identity, answered by an instance's ApplicationService and its management UI.
/// </summary>
public sealed class FederationIdentityResponse
{
    /// <summary>"Lorsalin" for any instance of the product.</summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>"Main" or "Secondary".</summary>
    public string Role { get; set; } = string.Empty;

    public string InstanceName { get; set; } = string.Empty;

    public string InstanceId { get; set; } = string.Empty;

    public string FrameworkVersion { get; set; } = string.Empty;

    public int ApiVersion { get; set; }

    public int ManagementUiPort { get; set; }
}

/// <summary>One entry of GET /api/federation/services: a service role and its URL.</summary>
public sealed class FederationServiceInfo
{
    public string Role { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}

public sealed class FederationRegisterRequest
{
}

public sealed class FederationRegisterResponse
{
}
