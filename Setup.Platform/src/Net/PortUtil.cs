using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;

namespace Setup.Platform.Net;

/// <summary>Whether TCP ports are free, and who holds one that is not.</summary>
public static class PortUtil
{
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    /// <summary>True when some process listens on the port, on any address.</summary>
    public static bool IsPortInUse(int port) =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);

    /// <summary>False, with the reason, for a port outside 1024-65535 or one that is in use.</summary>
    public static bool ValidateSinglePort(int port, out string? error)
    {
        if (port is < MinPort or > MaxPort)
        {
            error = $"Port must be in {MinPort}-{MaxPort}.";
            return false;
        }
        if (IsPortInUse(port))
        {
            error = $"Port {port} is in use.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// True when the port is free, or when the process listening on it was started from under
    /// <paramref name="installDir"/> (its executable or an argument lies there), so a reinstall frees it.
    /// </summary>
    public static bool IsPortFreeOrOwnedByInstall(int port, string installDir)
    {
        if (!IsPortInUse(port))
            return true;
        if (string.IsNullOrWhiteSpace(installDir))
            return false;

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)) + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var owner in ListenerCommandLines(port))
        {
            if (owner.Any(part => part.StartsWith(root, comparison)))
                return true;
        }
        return false;
    }

    /// <summary>For each process listening on the port: its executable followed by its arguments.</summary>
    private static IEnumerable<string[]> ListenerCommandLines(int port)
    {
        if (OperatingSystem.IsLinux())
            return LinuxListenerPids(port).Select(LinuxCommandLine);
        if (OperatingSystem.IsWindows())
            return WindowsListenerPids(port).Select(pid => new[] { SafeMainModule(pid) });
        return MacListenerPids(port).Select(pid => new[] { Run("/bin/ps", "-o", "command=", "-p", pid.ToString(CultureInfo.InvariantCulture)).Trim() });
    }

    private static IEnumerable<int> LinuxListenerPids(int port)
    {
        // /proc/net/tcp{,6}: "sl local_address rem_address st ... inode"; st 0A is LISTEN.
        var inodes = new HashSet<string>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 10 || fields[3] != "0A") continue;
                var local = fields[1];
                if (int.Parse(local[(local.LastIndexOf(':') + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture) == port)
                    inodes.Add(fields[9]);
            }
        }
        if (inodes.Count == 0) yield break;

        foreach (var procDir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(procDir), out var pid)) continue;
            string[] fds;
            try { fds = Directory.GetFiles(Path.Combine(procDir, "fd")); }
            catch (Exception) { continue; }
            foreach (var fd in fds)
            {
                string? target;
                try { target = new FileInfo(fd).LinkTarget; }
                catch (Exception) { continue; }
                if (target != null && target.StartsWith("socket:[", StringComparison.Ordinal) && inodes.Contains(target[8..^1]))
                {
                    yield return pid;
                    break;
                }
            }
        }
    }

    private static string[] LinuxCommandLine(int pid)
    {
        var parts = new List<string>();
        try { parts.Add(new FileInfo($"/proc/{pid}/exe").LinkTarget ?? string.Empty); } catch (Exception) { }
        try { parts.AddRange(File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries)); } catch (Exception) { }
        return parts.ToArray();
    }

    private static IEnumerable<int> WindowsListenerPids(int port)
    {
        // "  TCP    0.0.0.0:5005    0.0.0.0:0    LISTENING    1234"
        foreach (var line in Run("netstat", "-ano", "-p", "TCP").Split('\n'))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 5 && fields[3] == "LISTENING" && fields[1].EndsWith(":" + port, StringComparison.Ordinal)
                && int.TryParse(fields[4], out var pid))
                yield return pid;
        }
    }

    private static IEnumerable<int> MacListenerPids(int port)
    {
        // lsof -F p prints one "p<pid>" line per process.
        foreach (var line in Run("/usr/sbin/lsof", "-nP", $"-iTCP:{port}", "-sTCP:LISTEN", "-Fp").Split('\n'))
        {
            if (line.StartsWith('p') && int.TryParse(line[1..], out var pid))
                yield return pid;
        }
    }

    private static string SafeMainModule(int pid)
    {
        try { return Process.GetProcessById(pid).MainModule?.FileName ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    private static string Run(string file, params string[] args)
    {
        try
        {
            return Mac.MacCommand.Run(file, args, 10000).StdOut;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
