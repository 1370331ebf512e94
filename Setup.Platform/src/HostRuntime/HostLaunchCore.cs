namespace Lorsalin.Common.HostRuntime;

/// <summary>
/// What the service registrars need to know about the machine before they write a launch line:
/// who Setup runs as, whether a binary can be started directly, and where the dotnet host is.
/// </summary>
public static class HostLaunchCore
{
    /// <summary>Well-known install folders of the shared dotnet host, tried after DOTNET_ROOT and PATH.</summary>
    private static readonly string[] WellKnownDotnetHosts =
    {
        "/usr/share/dotnet/dotnet",
        "/usr/lib/dotnet/dotnet",
        "/usr/local/share/dotnet/dotnet",
        "/opt/dotnet/dotnet",
        @"C:\Program Files\dotnet\dotnet.exe",
    };

    /// <summary>The account Setup runs as.</summary>
    public static string CurrentUserName() => Environment.UserName;

    /// <summary>
    /// True when the file exists and can be started directly: an .exe on Windows, a file with an
    /// execute bit elsewhere.
    /// </summary>
    public static bool IsExecutable(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        if (OperatingSystem.IsWindows())
            return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        const UnixFileMode anyExecute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        return (File.GetUnixFileMode(path) & anyExecute) != 0;
    }

    /// <summary>
    /// An absolute dotnet host from DOTNET_ROOT, then the rooted PATH entries, then the usual
    /// install folders; "" when none holds one.
    /// </summary>
    public static string ResolveDotnetHost()
    {
        var hostName = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";
        var candidates = new List<string>();
        var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrWhiteSpace(root))
            candidates.Add(Path.Combine(root, hostName));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // A relative entry would resolve against Setup's working directory, not the service's.
            if (Path.IsPathRooted(dir))
                candidates.Add(Path.Combine(dir, hostName));
        }
        candidates.AddRange(WellKnownDotnetHosts);

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }
        return string.Empty;
    }
}
