namespace Setup.Core.Install;

/// <summary>
/// Outcome of the post-service readiness probe.
///
/// Ready=true means the management port answered with the console page rather than
/// the service-pending stub. Ready=false carries <see cref="LastError"/>: the last
/// connection error or stub answer seen while waiting.
/// </summary>
public sealed record ReadinessResult(
    bool Ready,
    string? LastError,
    int Attempts,
    TimeSpan Elapsed);
