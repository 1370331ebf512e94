/*
 * Checks the app, workflow and management ports in that fixed order and records at most one error
 * per port. Resolve returns true when no port was rejected.
 */
using Setup.Core.Services;
using Setup.Platform.Net;

namespace Setup.Core.Input;

/// <summary>Checks the three service ports: numbers, in 1024-65535, distinct and free.</summary>
public static class PortPlanner
{
    public static bool Resolve(InstallationOptions options, IInstallInputSource source, out IReadOnlyList<InstallInputError> errors)
    {
        var found = new List<InstallInputError>();
        errors = found;
        var seen = new Dictionary<int, string>();
        foreach (var (field, port) in new[]
                 {
                     (nameof(options.AppPort), options.AppPort),
                     (nameof(options.WorkflowPort), options.WorkflowPort),
                     (nameof(options.MgmtPort), options.MgmtPort),
                 })
        {
            // A negative value is reported as not a number. The checks run in order and stop at
            // the first one that fails for this port.
            if (port < 0)
                found.Add(new InstallInputError(field, "PORT_INVALID", "The port must be a number."));
            else if (port is < PortUtil.MinPort or > PortUtil.MaxPort)
                found.Add(new InstallInputError(field, "PORT_OUT_OF_RANGE", $"Port {port} is outside {PortUtil.MinPort}-{PortUtil.MaxPort}."));
            else if (seen.TryGetValue(port, out var other))
                found.Add(new InstallInputError(field, "PORT_DUPLICATE", $"Port {port} is already used for {other}."));
            else if (PortUtil.IsPortInUse(port))
                found.Add(new InstallInputError(field, "PORT_IN_USE", $"Port {port} is in use by another process."));
            // The port is recorded even when it was rejected as in use, so a later field with the
            // same port reports PORT_DUPLICATE.
            seen.TryAdd(port, field);
        }
        return found.Count == 0;
    }
}
