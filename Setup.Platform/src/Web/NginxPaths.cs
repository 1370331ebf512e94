namespace Setup.Platform.Web;

/// <summary>
/// Where this machine's nginx keeps its binary, site configs and logs. Debian's layout uses
/// sites-available with links in sites-enabled, a plain one conf.d, and Homebrew's
/// {prefix}/etc/nginx/servers, none of which needs an enabled directory.
/// </summary>
public sealed record NginxPaths(
    bool Available,
    string? UnavailableReason,
    string Binary,
    string ConfDirectory,
    string? EnabledDirectory,
    string LogDirectory,
    string TestArgs,
    string ReloadArgs)
{
    private static readonly string[] BinaryCandidates =
    {
        "/usr/sbin/nginx",
        "/usr/local/sbin/nginx",
        "/opt/homebrew/bin/nginx",
        "/usr/local/bin/nginx",
    };

    private static readonly string[] HomebrewPrefixes = { "/opt/homebrew", "/usr/local" };

    public static NginxPaths Resolve()
    {
        var binary = BinaryCandidates.FirstOrDefault(File.Exists) ?? FindOnPath("nginx");
        if (binary == null)
            return new NginxPaths(false, "no nginx binary in " + string.Join(", ", BinaryCandidates) + " or PATH",
                "nginx", "/etc/nginx/conf.d", null, "/var/log/nginx", "nginx -t", "nginx -s reload");

        var testArgs = binary + " -t";
        var reloadArgs = binary + " -s reload";
        var homebrewPrefix = HomebrewPrefixes.FirstOrDefault(p => Directory.Exists(Path.Combine(p, "etc", "nginx")));
        if (OperatingSystem.IsMacOS() && homebrewPrefix != null)
            return new NginxPaths(true, null, binary,
                Path.Combine(homebrewPrefix, "etc", "nginx", "servers"), null,
                Path.Combine(homebrewPrefix, "var", "log", "nginx"), testArgs, reloadArgs);

        if (Directory.Exists("/etc/nginx/sites-available") || Directory.Exists("/etc/nginx/sites-enabled"))
            return new NginxPaths(true, null, binary, "/etc/nginx/sites-available", "/etc/nginx/sites-enabled",
                "/var/log/nginx", testArgs, reloadArgs);

        return new NginxPaths(true, null, binary, "/etc/nginx/conf.d", null, "/var/log/nginx", testArgs, reloadArgs);
    }

    private static string? FindOnPath(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
}
