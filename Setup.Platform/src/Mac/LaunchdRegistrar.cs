using System.Text;
using Lorsalin.Common.HostRuntime;
using Setup.Platform;

namespace Setup.Platform.Mac;

/// <summary>
/// Registers and controls a Lorsalin component as a launchd daemon in the <c>system</c> domain.
/// Each job is described by a generated plist that is linted, handed to root:wheel with mode 0644
/// and only then moved into place. Lifecycle goes through <c>/bin/launchctl</c>.
/// </summary>
public sealed class LaunchdRegistrar
{
    /// <summary>
    /// The role of the update service daemon: the last dot-separated segment of its label. That
    /// daemon is neither started at load nor kept alive by launchd.
    /// </summary>
    public const string UpdateServiceRole = "UpdateService";

    /// <summary>
    /// Returns a label's role — the last dot-separated segment of it
    /// (<c>UpdateService</c> out of <c>Lorsalin.apache.UpdateService</c>), or the label itself
    /// when it has no dot or ends in one.
    /// </summary>
    public static string RoleOf(string label)
    {
        // A trailing dot counts as no role, so "Lorsalin." returns "Lorsalin." whole, while
        // "Lorsalin.apache.UpdateService" returns "UpdateService".
        int dot = label.LastIndexOf('.');
        return dot < 0 || dot >= label.Length - 1
            ? label
            : label.Substring(dot + 1);
    }

    /// <summary>
    /// Whether <paramref name="label"/> is the update service daemon. See <see cref="RoleOf"/>.
    /// </summary>
    public static bool IsUpdateService(string label) =>
        string.Equals(RoleOf(label), UpdateServiceRole, StringComparison.Ordinal);

    /// <summary>
    /// The tools are named by absolute path so that running them does not depend on the installer's
    /// PATH.
    /// </summary>
    private const string Plutil = "/usr/bin/plutil";
    private const string Chown = "/usr/sbin/chown";

    private readonly IProgress<string>? _log;

    /// <param name="log">
    /// Receives one line per decision: the job's shape, which command ran, and its exit.
    /// Failures are not reported here: <see cref="Install"/> and the control verbs throw an
    /// <see cref="InvalidOperationException"/> carrying the command and its stderr.
    /// </param>
    public LaunchdRegistrar(IProgress<string>? log = null)
    {
        _log = log;
    }

    private void Log(string message) => _log?.Report(message);

    /*
     * ---------------------------------------------------------------------------------------------
     * Registration
     * ---------------------------------------------------------------------------------------------
     */

    /// <summary>
    /// Generates the job's plist and writes it root-owned.
    ///
    /// <para>
    /// If a job with the same label is already loaded it is booted out first, so Install is
    /// idempotent. A job registered with <c>AutoStart=false</c> (other than the update service) is
    /// not loaded here; <see cref="Start"/> bootstraps it later. Every other job is bootstrapped
    /// into the <c>system</c> domain: a <c>RunAtLoad=true</c> job starts at that load, while the
    /// update service is loaded but left stopped until it is kickstarted.
    /// </para>
    /// </summary>
    public void Install(ServiceRegistrar.ServiceSpec spec)
    {
        // The full label also names the plist and the system target; RoleOf reduces it to the
        // last segment only where the role matters.
        var label = spec.Name;
        // Logs live under the working directory; without one this falls back to the binary's
        // own directory.
        string workingDir = string.IsNullOrWhiteSpace(spec.WorkingDirectory)
            ? Path.GetDirectoryName(spec.BinaryPath) ?? "/"
            : spec.WorkingDirectory!;
        string logsDir = Path.Combine(workingDir, "Logs");

        // The account has to exist before its primary group can be read and before any chown names
        // it. ReadPrimaryGroupName throws when id -gn fails or prints nothing.
        string? groupName = null;
        if (!string.IsNullOrWhiteSpace(spec.User))
        {
            MacServiceAccount.Ensure(spec.User!, Log);
            groupName = MacServiceAccount.ReadPrimaryGroupName(spec.User!);
        }

        // Creating Logs also creates a missing working directory, so the Directory.Exists check
        // below passes, and the recursive chown then covers Logs too.
        Directory.CreateDirectory(logsDir);

        // The service account must own the working tree and the binary's directory before
        // launchd starts the job.
        if (!string.IsNullOrWhiteSpace(spec.User))
        {
            if (!string.IsNullOrWhiteSpace(spec.WorkingDirectory)
                && Directory.Exists(spec.WorkingDirectory))
            {
                Log($"[owner] chown -R {spec.User}:{groupName} → {spec.WorkingDirectory} (service working dir)");
                ServiceRegistrar.ChownRecursive(spec.User!, spec.WorkingDirectory!);
            }

            string? binaryDir = Path.GetDirectoryName(spec.BinaryPath);
            // Trailing slashes are trimmed before an ordinal comparison, so "/opt/x/" and "/opt/x"
            // count as the same directory and are chowned once. Paths that differ only in case or
            // in relative form are chowned twice.
            if (!string.IsNullOrWhiteSpace(binaryDir) && Directory.Exists(binaryDir)
                && !string.Equals(
                       binaryDir.TrimEnd('/'),
                       (spec.WorkingDirectory ?? string.Empty).TrimEnd('/'),
                       StringComparison.Ordinal))
            {
                Log($"[owner] chown -R {spec.User}:{groupName} → {binaryDir} (service binary dir)");
                ServiceRegistrar.ChownRecursive(spec.User!, binaryDir);
            }
        }

        // A missing assembly or dotnet host throws here, after the chown but before an existing
        // job is booted out or its plist replaced.
        var (dotnetHost, dllPath) = BuildProgramArguments(spec);
        var job = BuildJob(spec, dotnetHost, dllPath, groupName, logsDir);
        Log($"[launchd] role={RoleOf(label)} label={label} ExitTimeOut={job.ExitTimeOut} " +
            $"RunAtLoad={(job.RunAtLoad ? "true" : "false")} KeepAlive={LaunchdPlistWriter.DescribeKeepAlive(job.KeepAliveOnFailure)}");

        var content = LaunchdPlistWriter.BuildPlist(job);
        var plistPath = LaunchdPaths.PlistPath(label);

        // A loaded job is booted out first, so that the bootstrap below loads the new definition
        // instead of running into the old one still loaded.
        if (IsLoaded(label))
        {
            Log($"[launchd] {label} is loaded — bootout before replacing its plist");
            RunOrThrow("/bin/launchctl", new[] { "bootout", LaunchdPaths.SystemTarget(label) });
        }

        // If this write throws after the bootout above, the previous job stays unloaded.
        WritePlistAtomically(plistPath, content);

        // A component registered AutoStart=false must not start at install; since a
        // RunAtLoad=true job starts as soon as it is loaded, it is not loaded at all here.
        if (!IsUpdateService(label) && !spec.AutoStart)
        {
            Log($"[svc] registered {label} (plist={plistPath}) — NOT loaded (AutoStart=false); Start() bootstraps it");
            return;
        }

        Log($"[svc] bootstrap {label} — exec={dotnetHost} {dllPath} user={spec.User ?? "(root)"} " +
            $"workingDir={spec.WorkingDirectory ?? "(none)"} ExitTimeOut={job.ExitTimeOut}s");
        RunOrThrow("/bin/launchctl", new[] { "bootstrap", "system", plistPath });
        if (IsUpdateService(label))
        {
            Log($"[svc] registered {label} (plist={plistPath}) — loaded, NOT started " +
                $"(RunAtLoad=false; started on demand with kickstart -k)");
            return;
        }

        Log($"[svc] started {label} (RunAtLoad=true)");
    }

    /// <summary>
    /// The launchd job for a service entry. A pure function of its inputs: it creates nothing and
    /// runs nothing. <c>groupName</c> is the account's primary group and is only used when the
    /// service has an account.
    /// </summary>
    public static LaunchdJob BuildJob(
        ServiceRegistrar.ServiceSpec spec,
        string dotnetHost,
        string dllPath,
        string? groupName,
        string logsDir)
    {
        bool updateService = IsUpdateService(spec.Name);

        var environment = new List<KeyValuePair<string, string>>();
        // The first assignment of a name wins: "A=1 A=2" yields A=1. A PATH or DOTNET_ROOT given
        // in spec.Environment also suppresses the generated one below.
        var declared = new HashSet<string>(StringComparer.Ordinal);

        if (!string.IsNullOrWhiteSpace(spec.Environment))
        {
            foreach (string variable in
                     ServiceRegistrar.ParseEnvironmentAssignments(spec.Environment))
            {
                // This relies on every parsed assignment containing '='; with eq at -1, Substring
                // would throw.
                int eq = variable.IndexOf('=');
                string name = variable.Substring(0, eq);
                if (!declared.Add(name))
                {
                    continue;
                }
                environment.Add(new KeyValuePair<string, string>(name, variable.Substring(eq + 1)));
            }
        }

        string dotnetRoot = ResolveDotnetRoot(dotnetHost);
        string? hostDir = Path.GetDirectoryName(dotnetHost);
        if (declared.Add("PATH"))
        {
            // A launchd job inherits no PATH, so one is declared: the host's directory first,
            // then the usual system locations.
            var searchPath = new List<string>();
            // The host's directory comes first so its dotnet is found before any other. Duplicates
            // are dropped: for host /usr/local/bin/dotnet, PATH becomes
            // "/usr/local/bin:/opt/homebrew/bin:/usr/bin:/bin:/usr/sbin:/sbin".
            foreach (string candidate in new[]
                     { hostDir ?? string.Empty,
                       "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin", "/bin", "/usr/sbin", "/sbin" })
            {
                if (candidate.Length > 0 && !searchPath.Contains(candidate))
                {
                    searchPath.Add(candidate);
                }
            }
            environment.Add(new KeyValuePair<string, string>(
                "PATH",
                string.Join(":", searchPath)));
        }
        // An empty root leaves DOTNET_ROOT out of the job entirely.
        if (declared.Add("DOTNET_ROOT") && dotnetRoot.Length > 0)
        {
            environment.Add(new KeyValuePair<string, string>("DOTNET_ROOT", dotnetRoot));
        }

        return new LaunchdJob(
            Label: spec.Name,
            ProgramArguments: new[] { dotnetHost, dllPath },
            WorkingDirectory: spec.WorkingDirectory,
            UserName: spec.User,
            GroupName: string.IsNullOrWhiteSpace(spec.User) ? null : groupName,
            EnvironmentVariables: environment,
            StdoutPath: Path.Combine(logsDir, "launchd-out.log"),
            StderrPath: Path.Combine(logsDir, "launchd-err.log"),
            ExitTimeOut: spec.StopTimeoutSeconds,
            // The update service is neither started at load nor kept alive; every other role is.
            RunAtLoad: !updateService,
            KeepAliveOnFailure: !updateService);
    }

    /// <summary>
    /// The two ProgramArguments: the dotnet host and the service's managed entry assembly. An
    /// explicit <c>.dll</c> is used as is; any other path is paired with its same-named
    /// <c>.dll</c>. Throws when the assembly or a dotnet host cannot be found, before any plist
    /// is written.
    /// </summary>
    private (string DotnetHost, string DllPath) BuildProgramArguments(ServiceRegistrar.ServiceSpec spec)
    {
        string role = spec.Name;
        string executable = spec.BinaryPath;
        string by = Lorsalin.Common.HostRuntime.HostLaunchCore.CurrentUserName();

        string dllPath;
        string reason;
        // The match ignores case, so "App.DLL" is also used as is.
        if (executable.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            dllPath = executable;
            reason = "explicit-dll";
        }
        else
        {
            // For "/opt/x/App" the assembly is "/opt/x/App.dll". The apphost itself is never run;
            // reason only labels the log line.
            dllPath = executable + ".dll";
            reason = File.Exists(executable)
                ? "apphost-not-used-on-macos"
                : "missing";
        }

        if (!File.Exists(dllPath))
        {
            Log($"[execstart] role={role} shape=none path={executable} reason=no-managed-assembly by={by} " +
                $"— managed assembly '{dllPath}' absent");
            throw new InvalidOperationException(
                $"Cannot build ProgramArguments for launchd job '{role}': managed assembly '{dllPath}' was not found " +
                $"(probed as '{by}'). " +
                $"The plist is NOT written. Re-extract the framework category that owns " +
                $"this host, then re-run the registration.");
        }

        // The assembly is checked before the host, so a missing assembly is the error reported
        // when both are absent.
        string hostPath = ResolveDotnetHost();
        if (hostPath.Length == 0)
        {
            Log($"[execstart] role={role} shape=dotnet-dll path={dllPath} reason={reason} host=<none> by={by} " +
                $"— DOTNET_ROOT, the well-known macOS locations and PATH hold no dotnet host; the plist is NOT written");
            throw new InvalidOperationException(
                $"Cannot build ProgramArguments for launchd job '{role}': no dotnet host found in DOTNET_ROOT, " +
                $"{string.Join(", ", WellKnownDotnetHosts)} or PATH (running as '{by}'). A launchd job does not " +
                $"inherit the installer's PATH, so a bare 'dotnet' is refused. Install the .NET 10 runtime " +
                $"(Microsoft pkg or Homebrew), or set DOTNET_ROOT, and re-run the install.");
        }

        Log($"[execstart] role={role} shape=dotnet-dll path={dllPath} reason={reason} host={hostPath} by={by}");
        return (hostPath, dllPath);
    }

    /// <summary>
    /// The dotnet host a launchd job must name explicitly, or <c>string.Empty</c> when none can be
    /// found: <c>DOTNET_ROOT</c>, then <see cref="WellKnownDotnetHosts"/>, then the rooted entries
    /// of <c>PATH</c>.
    /// </summary>
    public static string ResolveDotnetHost()
    {
        // This reads the installer process's own environment, not the environment the job will
        // get.
        string? root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrWhiteSpace(root))
        {
            string candidate = Path.Combine(root, "dotnet");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        foreach (string candidate in WellKnownDotnetHosts)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        string? path = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
        {
            foreach (string dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Path.IsPathRooted(dir))
                {
                    continue; // a relative PATH entry resolves against the launching directory
                }
                string candidate = Path.Combine(dir, "dotnet");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// DOTNET_ROOT for the job: the inherited variable when its <c>dotnet</c> is the chosen host,
    /// otherwise the directory of the host's resolved link target.
    /// </summary>
    private static string ResolveDotnetRoot(string dotnetHost)
    {
        string? inherited = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        // The comparison is ordinal and exact. DOTNET_ROOT "/usr/local/share/dotnet/" matches host
        // "/usr/local/share/dotnet/dotnet" and is returned as "/usr/local/share/dotnet".
        if (!string.IsNullOrWhiteSpace(inherited)
            && File.Exists(Path.Combine(inherited, "dotnet"))
            && string.Equals(Path.Combine(inherited, "dotnet"), dotnetHost, StringComparison.Ordinal))
        {
            return inherited.TrimEnd('/');
        }

        try
        {
            // A host that is a symlink (for example in a bin directory) yields the directory of
            // its final target. A host that is not a link yields null here, and its own directory
            // is used.
            string? resolved = File.ResolveLinkTarget(dotnetHost, returnFinalTarget: true)?.FullName;
            return Path.GetDirectoryName(string.IsNullOrEmpty(resolved) ? dotnetHost : resolved)
                   ?? string.Empty;
        }
        catch
        {
            // If the link cannot be resolved, the host's own directory is used instead of failing
            // the install.
            return Path.GetDirectoryName(dotnetHost) ?? string.Empty;
        }
    }

    /*
     * ---------------------------------------------------------------------------------------------
     * Atomic, root-owned plist placement
     * ---------------------------------------------------------------------------------------------
     */

    private void WritePlistAtomically(string plistPath, string content)
    {
        // The temporary file sits beside the target, so the Move below is a rename within one
        // directory.
        string tempPath = plistPath + ".tmp";
        // The plist is written as UTF-8 without a byte order mark.
        File.WriteAllText(tempPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        try
        {
            // The plist is linted before chown and Move, so a rejected plist never replaces the
            // one in place.
            var (lintExit, lintOut, lintErr) = MacCommand.Run(Plutil, new[] { "-lint", tempPath }, 30000);
            Log($"[launchd] {Plutil} -lint {tempPath} -> exit={lintExit} {(lintOut + lintErr).Trim()}");
            if (lintExit != 0)
            {
                throw new InvalidOperationException(
                    $"plutil -lint rejected the generated plist for '{plistPath}' " +
                    $"(exit={lintExit}): {(lintOut + lintErr).Trim()}");
            }

            // launchd refuses a LaunchDaemon plist that is not root-owned or is writable by others.
            RunOrThrow(Chown, new[] { "root:wheel", tempPath });
            // SetUnixFileMode is not supported on Windows.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(
                    tempPath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            }

            // Owner and mode are set on the temporary file, so the plist never appears in place
            // with other ownership or mode.
            File.Move(tempPath, plistPath, overwrite: true);
            Log($"[launchd] wrote {plistPath} (root:wheel 0644)");
        }
        finally
        {
            // This cleanup only matters after a failure; on success the Move has already consumed
            // the temporary file.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // A leftover .tmp is harmless: launchd only ever loads *.plist.
            }
        }
    }

    /*
     * ---------------------------------------------------------------------------------------------
     * Control verbs
     * ---------------------------------------------------------------------------------------------
     */

    /// <summary>Whether the job is loaded into the system launchd domain right now.</summary>
    public bool IsLoaded(string label)
    {
        var (exitCode, _, _) = MacCommand.Run("/bin/launchctl", new[] { "print", LaunchdPaths.SystemTarget(label) }, 15000);
        // Any non-zero exit counts as not loaded, including a failure of launchctl itself.
        return exitCode == 0;
    }

    /// <summary>
    /// This is true both for a registered but unloaded AutoStart=false job and for a loaded job
    /// whose plist is gone.
    /// </summary>
    public bool Exists(string label) =>
        File.Exists(LaunchdPaths.PlistPath(label)) || IsLoaded(label);

    /// <summary>
    /// Starts the job. A job that is not loaded is bootstrapped from its plist first; for a
    /// <c>RunAtLoad=true</c> job that load is the start. Otherwise the job is kickstarted — the
    /// update service with <c>-k</c>, so a running instance is replaced.
    /// </summary>
    public void Start(string label)
    {
        string plistPath = LaunchdPaths.PlistPath(label);
        if (!IsLoaded(label))
        {
            if (!File.Exists(plistPath))
            {
                throw new InvalidOperationException(
                    $"Cannot start '{label}': {plistPath} does not exist.");
            }
            RunOrThrow("/bin/launchctl", new[] { "bootstrap", "system", plistPath });

            if (!IsUpdateService(label))
            {
                return; // RunAtLoad=true: the bootstrap started it
            }
        }

        // Without -k, kickstart leaves an already running instance alone. With -k, a running
        // update service is killed and started again.
        string[] kickstartArgs = IsUpdateService(label)
            ? new[] { "kickstart", "-k", LaunchdPaths.SystemTarget(label) }
            : new[] { "kickstart", LaunchdPaths.SystemTarget(label) };
        RunOrThrow("/bin/launchctl", kickstartArgs);
    }

    /// <summary>
    /// Boots the job out of the system domain. A job that is not loaded counts as stopped.
    /// </summary>
    public void Stop(string label)
    {
        if (!IsLoaded(label))
        {
            Log($"[launchd] {label} is not loaded — already stopped");
            return;
        }

        // Bootout unloads the job, so KeepAlive cannot restart it. The next Start has to bootstrap
        // it again from its plist.
        RunOrThrow("/bin/launchctl", new[] { "bootout", LaunchdPaths.SystemTarget(label) });
    }

    /// <summary>
    /// Restarts a loaded job with <c>kickstart -k</c>; a job that is not loaded is started.
    /// </summary>
    public void Restart(string label)
    {
        if (!IsLoaded(label))
        {
            Start(label);
            return;
        }

        RunOrThrow("/bin/launchctl", new[] { "kickstart", "-k", LaunchdPaths.SystemTarget(label) });
    }

    /// <summary>Stops the job and deletes its plist.</summary>
    public void Remove(string label)
    {
        // If bootout throws, the plist is left in place.
        Stop(label);

        string plistPath = LaunchdPaths.PlistPath(label);
        if (File.Exists(plistPath))
        {
            File.Delete(plistPath);
            Log($"[launchd] removed {plistPath}");
            return;
        }

        Log($"[launchd] {plistPath} not present — nothing to remove");
    }

    /// <summary>Marks the job disabled in the system domain.</summary>
    public void Disable(string label)
    {
        // Nothing in this class re-enables a job.
        RunOrThrow("/bin/launchctl", new[] { "disable", LaunchdPaths.SystemTarget(label) });
    }

    private void RunOrThrow(string file, string[] args)
    {
        var (exitCode, _, stdErr) = MacCommand.Run(file, args, ServiceRegistrar.CommandTimeoutMs);
        Log($"[exec] {MacCommand.Describe(file, args)} -> exit={exitCode}" +
            $"{(string.IsNullOrWhiteSpace(stdErr) ? "" : " stderr=" + stdErr.Trim())}");
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"Command failed ({exitCode}): {MacCommand.Describe(file, args)} -> {stdErr.Trim()}");
        }
    }

    /// <summary>Version-independent macOS locations of the dotnet host.</summary>
    public static readonly string[] WellKnownDotnetHosts =
    {
        "/usr/local/share/dotnet/dotnet",
        "/opt/homebrew/bin/dotnet",
        "/usr/local/bin/dotnet"
    };
}
