namespace Setup.Core.Input;

/// <summary>What probing a MAIN instance's URL found.</summary>
public sealed class MainProbeResult
{
    public bool Ok { get; set; }

    /// <summary>MAIN_URL_INVALID, MAIN_URL_UNREACHABLE, MAIN_URL_NOT_LORSALIN or MAIN_URL_NOT_MAIN; empty when Ok.</summary>
    public string FailureCode { get; set; } = string.Empty;

    public string FailureDetail { get; set; } = string.Empty;

    /// <summary>The MAIN's ApplicationService URL, which a secondary talks to.</summary>
    public string ResolvedServiceUrl { get; set; } = string.Empty;

    public string InstanceName { get; set; } = string.Empty;

    public string FrameworkVersion { get; set; } = string.Empty;
}

/// <summary>Checks that a URL is a MAIN instance of the product.</summary>
public interface IMainInstanceProbe
{
    MainProbeResult Probe(string url);
}
