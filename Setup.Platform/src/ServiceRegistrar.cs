using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Setup.Platform
{
	/// <summary>
	/// Registers and controls services through sc.exe and reg.exe on Windows, systemd on Linux and
	/// the Mac registrar on macOS. Any platform that is neither Windows nor macOS is treated as
	/// systemd.
	/// </summary>
	public sealed class ServiceRegistrar
	{
			/// <summary>
			/// Sizes use systemd's suffix form: MemoryHigh throttles the unit above 3G, while
			/// MemoryMax is the hard cap at 4G.
			/// </summary>
			public const string DefaultHostMemoryHigh = "3G";
		public const string DefaultHostMemoryMax = "4G";
	public const int DefaultStopTimeoutSeconds = 90;
		public const int DefaultStartTimeoutSeconds = 90;
		public const int DefaultHostStopTimeoutSeconds = 150;
	private readonly IProgress<string>? _log;

	/// <summary>
	/// Blank values emit no line, so the unit keeps systemd's default of no limit. A value of " 3G
	/// " becomes MemoryHigh=3G.
	/// </summary>
	public static string BuildSystemdMemoryLines(ServiceSpec spec)
	{
		var block = string.Empty;
		if (!string.IsNullOrWhiteSpace(spec.MemoryHigh))
		{
			block += $"MemoryHigh={spec.MemoryHigh.Trim()}\n";
		}

		if (!string.IsNullOrWhiteSpace(spec.MemoryMax))
		{
			block += $"MemoryMax={spec.MemoryMax.Trim()}\n";
		}

		return block;
	}

	/// <summary>
	/// A stop budget of 150 becomes TimeoutStopSec=150, so SIGTERM goes to every process in the
	/// unit's control group and SIGKILL follows after 150 seconds.
	/// </summary>
	public static string BuildSystemdKillLines(ServiceSpec spec) =>
		"KillMode=control-group\n" +
		"KillSignal=SIGTERM\n" +
		"FinalKillSignal=SIGKILL\n" +
		$"TimeoutStopSec={spec.StopTimeoutSeconds}\n" +
		$"TimeoutStartSec={spec.StartTimeoutSeconds}\n";

	public ServiceRegistrar(IProgress<string>? log = null)
		{
			_log = log;
		}

		private void Log(string message)
		{
			_log?.Report(message);
		}

	public void Install(ServiceSpec spec)
		{
			if (string.IsNullOrWhiteSpace(spec.Name))
			{
				throw new ArgumentException("Service name is required.", nameof(spec));
			}
			if (string.IsNullOrWhiteSpace(spec.BinaryPath))
			{
				throw new ArgumentException("Binary path is required.", nameof(spec));
			}

			if (OperatingSystem.IsWindows())
			{
				InstallWindows(spec);
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Install(spec);
			}
			else
			{
				InstallSystemd(spec);
			}
		}

	public void Start(string serviceName)
		{
			Log($"[host] start: {serviceName}");
			if (OperatingSystem.IsWindows())
			{
				// 1056 is accepted as success, so starting a service that already runs does not
				// throw.
				RunOrThrowLogged("sc.exe", $"start \"{serviceName}\"", allowAlreadyRunning: true);
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Start(serviceName);
			}
			else
			{
				RequireShellSafe(serviceName);
				RunOrThrowLogged("/bin/sh", $"-c \"systemctl start {serviceName}\"");
			}
		}

	public void Stop(string serviceName)
		{
			Log($"[host] stop: {serviceName}");
			if (OperatingSystem.IsWindows())
			{
				// 1062 is accepted, so stopping a service that is not running does not throw.
				RunOrThrowLogged("sc.exe", $"stop \"{serviceName}\"", allowAlreadyStopped: true);
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Stop(serviceName);
			}
			else
			{
				RequireShellSafe(serviceName);
				RunOrThrowLogged("/bin/sh", $"-c \"systemctl stop {serviceName}\"");
			}
		}

	public void Delete(string serviceName)
		{
			Log($"[host] delete: {serviceName}");
			if (OperatingSystem.IsWindows())
			{
				RunOrThrowLogged("sc.exe", $"stop \"{serviceName}\"", allowAlreadyStopped: true);
				RunOrThrowLogged("sc.exe", $"delete \"{serviceName}\"");
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Remove(serviceName);
			}
			else
			{
				RequireShellSafe(serviceName);
				// The steps are joined with ';', so each one runs even when an earlier one fails
				// (a unit already stopped or disabled). The exit code checked is that of
				// daemon-reload.
				RunOrThrowLogged("/bin/sh", $"-c \"systemctl stop {serviceName}; systemctl disable {serviceName}; " +
					$"rm -f /etc/systemd/system/{serviceName}.service; systemctl daemon-reload\"");
			}
		}

	public void Disable(string serviceName)
		{
			if (OperatingSystem.IsWindows())
			{
				// Only a timeout reaches the log here, and any other failure surfaces as the
				// thrown exception.
				RunOrThrow("sc.exe", $"config \"{serviceName}\" start= disabled", log: _log);
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Disable(serviceName);
			}
			else
			{
				RequireShellSafe(serviceName);
				RunOrThrow("/bin/sh", $"-c \"systemctl disable {serviceName}\"", log: _log);
			}
		}

	public void Restart(string serviceName)
		{
			Log($"[host] restart: {serviceName}");
			if (OperatingSystem.IsWindows())
			{
				Stop(serviceName);
				// sc.exe stop returns once the stop is requested rather than once the service has
				// stopped, so start is sent only when the service reports Stopped (a start while the
				// stop is pending would answer 1056 and pass as success).
				using (var controller = new ServiceController(serviceName))
				{
					controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(DefaultHostStopTimeoutSeconds));
				}
				Start(serviceName);
			}
			else if (OperatingSystem.IsMacOS())
			{
				new Mac.LaunchdRegistrar(_log).Restart(serviceName);
			}
			else
			{
				RequireShellSafe(serviceName);
				RunOrThrow("/bin/sh", $"-c \"systemctl restart {serviceName}\"", log: _log);
			}
		}

	/// <summary>
	/// Produces "\"path\"" so sc.exe stores the path itself wrapped in quotes, which keeps a path
	/// with spaces from being split. C:\Svc\host.exe is passed as "\"C:\Svc\host.exe\"".
	/// </summary>
	private static string WindowsBinaryPathArgument(string binaryPath) =>
		$"\"\\\"{binaryPath}\\\"\"";

	private void InstallWindows(ServiceSpec spec)
		{
			var binPathArg = WindowsBinaryPathArgument(spec.BinaryPath);
			var startMode = spec.AutoStart ? "auto" : "demand";
			Log($"[host] create: name={spec.Name} binPath={spec.BinaryPath} " +
				$"workingDir={spec.WorkingDirectory ?? "(none)"} start={startMode}");
			var args =
				$"create \"{spec.Name}\" binPath= {binPathArg} start= {startMode} DisplayName= \"{spec.DisplayName}\"";
			var (exitCode, _, error) = Run("sc.exe", args);
			Log($"[exec] sc.exe {args} -> exit={exitCode}{(string.IsNullOrWhiteSpace(error) ? "" : " stderr=" + error.Trim())}");
			// 1073 is the existing-service result, so the registration is rewritten with config.
			// The description, environment and start steps below run after either path.
			if (exitCode == 1073)
			{
				// Service already exists (re-install): refresh its registration to THIS instance.
				Log($"[host] note: service '{spec.Name}' already existed (1073) — refreshing its registration to point at THIS instance.");
				var configArgs =
					$"config \"{spec.Name}\" binPath= {binPathArg} start= {startMode} DisplayName= \"{spec.DisplayName}\"";
				var (configExit, _, configError) = Run("sc.exe", configArgs);
				Log($"[exec] sc.exe {configArgs} -> exit={configExit}{(string.IsNullOrWhiteSpace(configError) ? "" : " stderr=" + configError.Trim())}");
				if (configExit != 0)
				{
					throw new InvalidOperationException(
						$"sc.exe config failed ({configExit}) for existing service '{spec.Name}': {configError.Trim()} " +
						$"| the registration still points at its previous binPath, not '{spec.BinaryPath}'. " +
						"Remove the service (sc delete) and re-run the install.");
				}
			}
			else if (exitCode != 0 && exitCode != 1073)
			{
				throw new InvalidOperationException($"sc.exe create failed ({exitCode}): {error}");
			}

			if (!string.IsNullOrWhiteSpace(spec.Description))
			{
				RunOrThrowLogged("sc.exe",
					$"description \"{spec.Name}\" \"{spec.Description}\"");
			}

			// Failures writing the environment are logged as warnings and never stop the install.
			ApplyWindowsEnvironment(spec);

			if (spec.AutoStart)
			{
				RunOrThrowLogged("sc.exe", $"start \"{spec.Name}\"", allowAlreadyRunning: true);
			}
		}

	/// <summary>Apply a Windows registration's environment assignments to the service's own <c>Environment</c> value.</summary>
	private void ApplyWindowsEnvironment(ServiceSpec spec)
	{
		// The registry write only applies on Windows, and elsewhere this returns with nothing
		// written.
		if (!OperatingSystem.IsWindows())
		{
			return;
		}

		if (string.IsNullOrWhiteSpace(spec.Environment))
		{
			return;
		}

		var assignments = ParseEnvironmentAssignments(spec.Environment);
		var serviceKey = $@"HKLM\SYSTEM\CurrentControlSet\Services\{spec.Name}";
		if (assignments.Count == 0)
		{
			// The spec carried an environment block but nothing parsed out of it — say so rather than staying silent.
			Log($"[host] WARNING: service '{spec.Name}' was given an environment spec that contains no KEY=VALUE assignment — nothing " +
				$"was written to {serviceKey}\\Environment. Expected the systemd form: \"K=V\" \"K2=V2\".");
			return;
		}

		// In a verbatim string this is the two characters backslash and zero, which reg.exe takes
		// as the REG_MULTI_SZ item separator. For example, A=1 and B=2 become A=1\0B=2, one item
		// per assignment.
		var value = string.Join(@"\0", assignments);
		var args = $"add \"{serviceKey}\" /v Environment /t REG_MULTI_SZ /d \"{value}\" /f";
		var describedKeys = DescribeAssignmentKeys(assignments);
		try
		{
			var (exitCode, _, error) = Run("reg.exe", args, _log);
			// The logged command replaces the values with a count, so only key names reach the
			// log.
			Log($"[exec] reg.exe add \"{serviceKey}\" /v Environment /t REG_MULTI_SZ /d <{assignments.Count} assignment(s)> /f " +
				$"-> exit={exitCode}{(string.IsNullOrWhiteSpace(error) ? "" : " stderr=" + error.Trim())}");
			if (exitCode != 0)
			{
				Log($"[host] WARNING: could not write the per-service environment for '{spec.Name}' " +
					$"({serviceKey}\\Environment, exit={exitCode}{(string.IsNullOrWhiteSpace(error) ? "" : ": " + error.Trim())}) " +
					"— the service is registered but starts WITHOUT " +
					describedKeys + ". This write needs an " +
					"elevated install; set the value by hand, or re-run the installer as Administrator, if the host depends on those overrides.");
				return;
			}

			Log($"[host] env: {assignments.Count} assignment(s) applied to {serviceKey}\\Environment ({describedKeys})");
		}
		catch (Exception ex)
		{
			Log($"[host] WARNING: the per-service environment for '{spec.Name}' could not be " +
				$"written ({ex.Message}) — the service starts WITHOUT {describedKeys}. " +
				$"Set {serviceKey}\\Environment (REG_MULTI_SZ) manually to apply them.");
		}
	}

	/// <summary>
	/// Split an <c>Environment</c> block (systemd form, <c>KEY=VALUE</c> pairs) into its assignments. A double-quoted span keeps
	/// its spaces (a path), runs of whitespace separate assignments, and a token without a key before its <c>=</c> is dropped.
	/// </summary>
	internal static List<string> ParseEnvironmentAssignments(string environment)
	{
		// Example: A=1 "B=C:\Program Files\x" =bad C yields A=1 and B=C:\Program Files\x. The
		// quote marks are removed, =bad has no key and C has no '='. Empty or all-whitespace input
		// yields an empty list.
		var assignments = new List<string>();
		var token = new StringBuilder();
		void Flush()
		{
			if (token.Length == 0) { return; }
			var assignment = token.ToString();
			token.Clear();
			if (assignment.IndexOf('=') > 0) { assignments.Add(assignment); }
		}

		var quoted = false;
		foreach (var character in environment)
		{
			// Quotes only switch whether whitespace splits tokens, and an unclosed quote keeps the
			// rest of the input in one token.
			if (character == '"') { quoted = !quoted; continue; }
			if (!quoted && char.IsWhiteSpace(character)) { Flush(); continue; }
			token.Append(character);
		}
		Flush();
		return assignments;
	}

	private static string DescribeAssignmentKeys(List<string> assignments)
	{
		var keys = new List<string>(assignments.Count);
		foreach (var assignment in assignments)
		{
			var equals = assignment.IndexOf('=');
			keys.Add(equals > 0 ? assignment[..equals] : assignment);
		}

		return string.Join(", ", keys);
	}

	private void InstallSystemd(ServiceSpec spec)
		{
			// The name is spliced into shell commands and the unit path, so it is checked before
			// anything is changed.
			RequireShellSafe(spec.Name);
			if (!string.IsNullOrWhiteSpace(spec.User))
			{
				EnsureSystemUserExists(spec.User);

				// `useradd --create-home` only chowns the brand-new HOME; the actual binary
				// and working directory may have been extracted earlier (owned by root). Chown
				// both to the service account so the process can read its binary on load and
				// write its data files. Two discrete chowns (one for working dir, one for
				// binary dir) so a binary outside the working dir is still covered.
				if (!string.IsNullOrWhiteSpace(spec.WorkingDirectory) && Directory.Exists(spec.WorkingDirectory))
				{
					Log($"[owner] chown -R {spec.User}:{spec.User} → {spec.WorkingDirectory} (service working dir)");
					ChownRecursive(spec.User, spec.WorkingDirectory);
				}
				var binaryDir = Path.GetDirectoryName(spec.BinaryPath);
				if (!string.IsNullOrWhiteSpace(binaryDir) && Directory.Exists(binaryDir))
				{
					// Trailing slashes are ignored, so /opt/app/ and /opt/app count as one
					// directory and are chowned once. The comparison is case-sensitive, and a
					// missing working directory compares as empty.
					if (!string.Equals(binaryDir.TrimEnd('/'), (spec.WorkingDirectory ?? string.Empty).TrimEnd('/'), StringComparison.Ordinal))
					{
						Log($"[owner] chown -R {spec.User}:{spec.User} → {binaryDir} (service binary dir)");
						ChownRecursive(spec.User, binaryDir);
					}
				}
			}

			var environmentLine = string.IsNullOrWhiteSpace(spec.Environment) ? string.Empty : $"Environment={spec.Environment}\n";
			var userLine = string.IsNullOrWhiteSpace(spec.User) ? string.Empty : $"User={spec.User}\n";
			var workingDirectoryLine = string.IsNullOrWhiteSpace(spec.WorkingDirectory) ? string.Empty : $"WorkingDirectory={spec.WorkingDirectory}\n";
			// ExecStart is built before the unit is written, so when it throws no unit file is
			// written and any earlier unit stays as it was. The chown steps above have already run
			// by then.
			var execStart = BuildSystemdExecStart(spec);
			var killLines = BuildSystemdKillLines(spec);
			var memoryLines = BuildSystemdMemoryLines(spec);
			// Per-unit evidence that every role runs with its own graceful-stop budget, NOT a baked systemd value.
			Log($"[systemd] role={spec.Name} TimeoutStopSec={spec.StopTimeoutSeconds} " +
				$"MemoryHigh={(string.IsNullOrWhiteSpace(spec.MemoryHigh) ? "infinity" : spec.MemoryHigh)} " +
				$"MemoryMax={(string.IsNullOrWhiteSpace(spec.MemoryMax) ? "infinity" : spec.MemoryMax)} " +
				$"TimeoutStartSec={spec.StartTimeoutSeconds} KillMode=control-group " +
				$"KillSignal=SIGTERM FinalKillSignal=SIGKILL unit=/etc/systemd/system/{spec.Name}.service " +
				$"writtenBy={Lorsalin.Common.HostRuntime.HostLaunchCore.CurrentUserName()}");
			var unit =
				"[Unit]\n" +
				$"Description={spec.Description}\n" +
				"After=network.target\n" +
				// Allow up to 30 starts over a five-minute window so a host that dies a few times shortly after boot is not
				// given up on by the start-rate limit, while a unit that is truly broken still ends up rate-limited.
				"StartLimitIntervalSec=300\n" +
				"StartLimitBurst=30\n\n" +
				"[Service]\n" +
				"Type=simple\n" +
				userLine +
				workingDirectoryLine +
				environmentLine +
				// systemd-spawned processes keep only systemd's compiled PATH; spell out the common admin/service locations.
				"Environment=PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin\n" +
				$"ExecStart={execStart}\n" +
				killLines +
				memoryLines +
				"Restart=on-failure\n" +
				"RestartSec=5\n\n" +
				"[Install]\n" +
				"WantedBy=multi-user.target\n";

			var unitPath = $"/etc/systemd/system/{spec.Name}.service";
			// The unit file is overwritten in full on every install, and a polkit failure below
			// only logs without undoing it.
			File.WriteAllText(unitPath, unit);

			// Provision polkit so the service account can drive its own Lorsalin.* units via systemctl from the management console.
			if (!string.IsNullOrWhiteSpace(spec.User))
			{
				var polkitResult = Platform.Linux.LorsalinPolkitRule.Provision(spec.User);
				if (!polkitResult.Success)
				{
					Log($"[host] WARNING: could not provision polkit rule for service account '{spec.User}' " +
						$"({polkitResult.FailureReason}) — service start/stop/restart from the management " +
						$"console will be denied by polkit until a polkit rule or sudoers entry grants " +
						$"'{spec.User}' org.freedesktop.systemd1.manage-units for Lorsalin units. Add " +
						$"/etc/polkit-1/rules.d/49-lorsalin.rules manually to fix this.");
				}
			}

			// daemon-reload must follow the write so systemd reads the new or changed unit before
			// enable and start.
			RunOrThrow("/bin/sh", "-c \"systemctl daemon-reload\"", log: _log);
			if (spec.AutoStart)
			{
				Log($"[svc] enable {spec.Name} (unit={unitPath})");
				RunOrThrow("/bin/sh", $"-c \"systemctl enable {spec.Name}\"", log: _log);
				Log($"[svc] start {spec.Name} — exec={execStart} " +
					$"user={spec.User ?? "(root)"} workingDir={spec.WorkingDirectory ?? "(none)"} " +
					$"stopBudget={spec.StopTimeoutSeconds}s startBudget={spec.StartTimeoutSeconds}s");
				RunOrThrow("/bin/sh", $"-c \"systemctl start {spec.Name}\"", log: _log);

				Log($"[svc] started {spec.Name}");
			}
			else
			{
				// Registered but left stopped.
				Log($"[svc] registered {spec.Name} (unit={unitPath}) — NOT started (AutoStart=false)");
			}
		}

		/// <summary>
		/// Build the unit's <c>ExecStart</c> exactly two ways — an executable apphost, or the managed assembly launched through an
		/// absolute <c>dotnet</c> host — and <b>never anything else.</b>
		/// A candidate that is neither an executable apphost nor a present <c>.dll</c> is refused outright rather than being written as-is:
		/// a unit pointing at a non-startable path would fail at every boot while the install reported success.
		/// </summary>
		private string BuildSystemdExecStart(ServiceSpec spec)
		{
			var role = spec.Name;
			var binaryPath = spec.BinaryPath;
			var by = Lorsalin.Common.HostRuntime.HostLaunchCore.CurrentUserName();
		// An explicit managed assembly is launched through the shared dotnet host.
		if (binaryPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
		{
			var dotnetHost = ResolveDotnetHostOrThrow(role, binaryPath, "explicit-dll", by);
			Log($"[execstart] role={role} shape=dotnet-dll path={binaryPath} reason=explicit-dll " +
				$"host={dotnetHost} by={by}");
			return $"\"{dotnetHost}\" \"{binaryPath}\"";
		}

		// An executable apphost is launched directly.
		if (Lorsalin.Common.HostRuntime.HostLaunchCore.IsExecutable(binaryPath))
		{
			Log($"[execstart] role={role} shape=apphost path={binaryPath} reason=executable by={by}");
			return $"\"{binaryPath}\"";
		}

		// A binary path that is not an executable is probed as its managed assembly by appending
		// .dll, so /opt/app/host is tried as /opt/app/host.dll.
		var dllCandidate = binaryPath + ".dll";
			if (File.Exists(dllCandidate))
			{
				// The reason only records why the apphost was passed over, and the launch goes
				// through the dotnet host either way.
				var reason = File.Exists(binaryPath) ? "not-executable" : "missing";
				var dotnetHost = ResolveDotnetHostOrThrow(role, dllCandidate, reason, by);
				Log($"[execstart] role={role} shape=dotnet-dll path={dllCandidate} reason={reason} " +
					$"host={dotnetHost} by={by}");
				return $"\"{dotnetHost}\" \"{dllCandidate}\"";
			}

			// Neither shape is startable at the path(s) we know about. Say so loudly and DO NOT write the unit.
			var appHostState = File.Exists(binaryPath) ? "present but not executable" : "absent";
			Log($"[execstart] role={role} shape=none path={binaryPath} reason=no-runnable-shape" +
				$" by={by} — apphost {appHostState}, managed assembly '{dllCandidate}' absent");
			throw new InvalidOperationException(
				$"Cannot build ExecStart for service '{role}': neither a runnable apphost nor a managed " +
				$"assembly was found. Probed '{binaryPath}' ({appHostState}) and '{dllCandidate}' (absent), " +
				$"as '{by}'. The unit is NOT written — a unit pointing at a non-startable path would " +
				$"fail 203/EXEC at every boot while this install reported success. Re-extract the framework " +
				$"category that owns this host, then re-run the registration.");
		}

		/// <summary>
		/// The shared dotnet host for a managed-assembly launch, or a hard refusal. There is no fallback to a bare <c>dotnet</c> name,
		/// because systemd does not inherit the installer's PATH. It says so and refuses to write the unit.
		/// </summary>
		private string ResolveDotnetHostOrThrow(string role, string managedPath, string reason, string by)
		{
			// A blank result counts as not found, and only a resolved host is written into
			// ExecStart.
			var dotnetHost = Lorsalin.Common.HostRuntime.HostLaunchCore.ResolveDotnetHost();
			if (!string.IsNullOrWhiteSpace(dotnetHost))
			{
				return dotnetHost;
			}

			Log($"[execstart] role={role} shape=dotnet-dll path={managedPath} reason={reason} " +
				$"host=<none> by={by} — DOTNET_ROOT, PATH and the well-known install directories " +
				"were all searched and none holds a dotnet host; the unit is NOT written");
			throw new InvalidOperationException(
				$"Cannot build ExecStart for service '{role}': '{managedPath}' has to be launched through " +
				$"the shared .NET host (apphost {reason}), but no dotnet host could be resolved from " +
				$"DOTNET_ROOT, PATH or the well-known install directories while running as '{by}'. " +
				"Writing the bare name 'dotnet' is refused on purpose: a systemd unit does not inherit the " +
				"installer's PATH, so the failure would resurface as 203/EXEC at boot with no trace of this " +
				"cause. Install the .NET runtime, or set DOTNET_ROOT, and re-run the install.");
		}

		/// <summary>
		/// Recursively chown a directory to a single owner. Non-Windows only.
		/// macOS: the owner's group is the account's primary group, which need not share the account's name.
		/// Linux keeps the single <c>user:user</c> form.
		/// </summary>
		public static void ChownRecursive(string userName, string path)
		{
			if (OperatingSystem.IsWindows())
			{
				return;
			}
			if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(path))
			{
				return;
			}
			if (OperatingSystem.IsMacOS())
			{
				var primaryGroup = Mac.MacServiceAccount.ReadPrimaryGroupName(userName);
				// This path passes its arguments as an array with no shell, so it needs no
				// shell-character check.
				var (exitCode, _, chownStderr) = Mac.MacCommand.Run("/usr/sbin/chown", ["-R", $"{userName}:{primaryGroup}", path], CommandTimeoutMs);
				if (exitCode != 0)
				{
					throw new InvalidOperationException($"chown -R {userName}:{primaryGroup} '{path}' failed ({exitCode}): {chownStderr.Trim()}");
				}
				return;
			}
			// The install user is used as both owner and group: every supported service account's group name equals its account name.
			RequireShellSafe(userName);
			RequireShellSafe(path);
			// The path sits in single quotes in the shell line, which is why it must contain no
			// quote character.
			var (exit, _, chownErr) = Run("/bin/sh", $"-c \"chown -R {userName}:{userName} '{path}'\"");
			if (exit != 0)
			{
				throw new InvalidOperationException($"chown -R {userName} '{path}' failed ({exit}): {chownErr.Trim()}");
			}
		}

		public static void EnsureSystemUserExistsAsync(string userName)
		{
			EnsureSystemUserExists(userName);
		}

	private static void EnsureSystemUserExists(string userName)
		{
			if (OperatingSystem.IsWindows())
			{
				// SCM services on Windows use LocalSystem by default — no dedicated account needed.
				return;
			}

			if (string.IsNullOrWhiteSpace(userName))
			{
				return;
			}

			if (OperatingSystem.IsMacOS())
			{
				// Ensure is called only when the account is missing, so a rerun leaves an existing
				// account as it is.
				if (!Mac.MacServiceAccount.Exists(userName))
				{
					Mac.MacServiceAccount.Ensure(userName);
				}
				return;
			}

			// Idempotent: 'getent passwd' exits 0 when the account already exists.
			RequireShellSafe(userName);
			var (exit, _, _) = Run("/bin/sh", "-c \"getent passwd " + userName + "\"");
			if (exit == 0)
			{
				return;
			}

			// useradd: --system + --shell /usr/sbin/nologin (no interactive login) + --home-dir /var/lib/<name> + --create-home.
			var args = $"useradd --system --shell /usr/sbin/nologin " +
				$"--home-dir /var/lib/{userName} --create-home {userName}";
			var (code, _, err) = Run("/bin/sh", "-c \"" + args + "\"");
			if (code != 0)
			{
				throw new InvalidOperationException($"Failed to create system user '{userName}' ({code}): {err.Trim()}");
			}
		}

	private static readonly char[] ShellMetacharacters = ['"', '\'', '`', '$', '\\', ';', '&', '|', '<', '>', '\n', '\r'];

	private static void RequireShellSafe(string? value)
	{
		// Values reach /bin/sh -c inside double or single quotes, so quotes, escapes,
		// substitution, separators, redirection and line breaks are refused. A null value passes
		// unchecked.
		if (value != null && value.IndexOfAny(ShellMetacharacters) >= 0)
		{
			throw new ArgumentException($"'{value}' contains characters that are not allowed in a shell command.");
		}
	}

	private static (int Exit, string Stdout, string Stderr) Run(
		string file,
		string args,
		IProgress<string>? log = null)
		{
			var psi = new ProcessStartInfo(file, args)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
			};
			// Process.Start returns null only when no process was started, and that case is turned
			// into an exception.
			using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Failed to start {file}.");
			var stdout = new StringBuilder();
			var stderr = new StringBuilder();
			process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
			process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// 360000 ms is a 360-second budget per command. On timeout the result carries exit -1
			// unless the killed process has exited, and stderr ends with a [timeout] line, so
			// callers see a failed exit rather than an exception.
			if (!process.WaitForExit(CommandTimeoutMs))
			{
				var account = Lorsalin.Common.HostRuntime.HostLaunchCore.CurrentUserName();
				var diagnostic = $"timed out after {CommandTimeoutMs / 1000}s and was killed (process tree). " +
					$"Awaited: '{file} {args}' to exit, run as '{account}'. " +
					$"Collected so far: stdout={stdout.Length} char(s), stderr={stderr.Length} char(s).";
				log?.Report($"[exec] TIMEOUT {file} {args} -> {diagnostic}");
				try
				{
					// Kill the whole tree so a grandchild cannot be left behind holding the pipe open.
					process.Kill(entireProcessTree: true);
					// Cleanup after the kill is bounded at five seconds, and a failed kill is
					// logged without throwing.
					process.WaitForExit(5000);
				}
				catch (Exception cleanupException)
				{
					log?.Report($"[exec] TIMEOUT kill of '{file}' did not complete cleanly: {cleanupException.GetType().Name}: {cleanupException.Message}");
				}
				stderr.AppendLine($"[timeout] {diagnostic}");
				return (process.HasExited ? process.ExitCode : -1, stdout.ToString(), stderr.ToString());
			}
			// The untimed wait after the timed one returns only once the redirected streams reach
			// end of file, so stdout and stderr hold every line before they are read.
			process.WaitForExit();
			return (process.ExitCode, stdout.ToString(), stderr.ToString());
		}

	// A per-invocation wall-clock budget, so a single wedged child cannot hang the install forever.
	internal const int CommandTimeoutMs = 360000;

	private static void RunOrThrow(
		string file,
		string args,
		bool allowAlreadyRunning = false,
		bool allowAlreadyStopped = false,
		IProgress<string>? log = null)
		{
			var (exitCode, _, error) = Run(file, args, log);
			if (exitCode == 0)
			{
				return;
			}
			// 1056 and 1062 pass only when the caller opts in. Any other nonzero exit, including
			// the -1 of a timeout, throws.
			if (allowAlreadyRunning && exitCode == 1056)
			{
				return;
			}
			if (allowAlreadyStopped && exitCode == 1062)
			{
				return;
			}
			throw new InvalidOperationException($"Command failed ({exitCode}): {file} {args} -> {error}");
		}

	/// <summary>
	/// Works like RunOrThrow, but every outcome is logged and a 1053 failure gets a hint appended
	/// to the message.
	/// </summary>
	private void RunOrThrowLogged(
		string file,
		string args,
		bool allowAlreadyRunning = false,
		bool allowAlreadyStopped = false)
		{
			var (exitCode, _, error) = Run(file, args, _log);
			Log($"[exec] {file} {args} -> exit={exitCode}{(string.IsNullOrWhiteSpace(error) ? "" : " stderr=" + error.Trim())}");
			if (exitCode == 0)
			{
				return;
			}
			if (allowAlreadyRunning && exitCode == 1056)
			{
				return;
			}
			if (allowAlreadyStopped && exitCode == 1062)
			{
				return;
			}
			var suffix = exitCode == 1053
				? " | 1053: host process started but did not respond to SCM — inspect the host's diag log under its service directory (common cause: missing runtimes/ RID-specific assemblies such as System.ServiceProcess.ServiceController.dll)."
				: string.Empty;
			throw new InvalidOperationException($"Command failed ({exitCode}): {file} {args} -> {error}{suffix}");
		}

		/// <summary>
		/// Name and BinaryPath must be non-blank or Install throws. A null User writes no User=
		/// line and skips account creation, chown and polkit.
		/// </summary>
		public sealed record ServiceSpec(
			string Name,
			string DisplayName,
			string Description,
			string BinaryPath,
			string? WorkingDirectory = null,
			string? User = null,
			string? Environment = null,
			bool AutoStart = true)
		{
			/// <summary>
			/// Graceful-stop budget in seconds. Default is systemd's (90 s). SIGTERM gets this long to unwind, then SIGKILL.
			/// </summary>
			public int StopTimeoutSeconds { get; init; } = Setup.Platform.ServiceRegistrar.DefaultStopTimeoutSeconds;

			/// <summary>
			/// Start budget in seconds: the longest the init system waits for the unit to report started before declaring a failure.
			/// </summary>
			public int StartTimeoutSeconds { get; init; } = Setup.Platform.ServiceRegistrar.DefaultStartTimeoutSeconds;

			/// <summary>
			/// Optional systemd <c>MemoryHigh=</c> value for this unit, or <c>null</c> to leave it unset
			/// (see <see cref="DefaultHostMemoryHigh"/> for a host's value).
			/// </summary>
			public string? MemoryHigh { get; init; }

			/// <summary>
			/// Optional systemd <c>MemoryMax=</c> value for this unit, or <c>null</c> to leave it unset
			/// (see <see cref="DefaultHostMemoryMax"/> for a host's value).
			/// </summary>
			public string? MemoryMax { get; init; }
		}
	}
}
