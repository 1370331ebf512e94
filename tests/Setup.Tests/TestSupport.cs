using System.Diagnostics;

// The tests share machine state (systemd units, ports, /etc files), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests;

/// <summary>Locates the repository and puts the stand-ins in stubs/ first on PATH.</summary>
internal static class TestSupport
{
    public static readonly string RepoRoot = FindRepoRoot();

    static TestSupport()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var stubs = Path.Combine(RepoRoot, "stubs", "systemd");
        if (!path.StartsWith(stubs, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
    }

    /// <summary>Touching this runs the static constructor, so stubs/systemd is on PATH.</summary>
    public static void UseStubs() { }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Setup.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Setup.slnx not found above " + AppContext.BaseDirectory);
    }

    /// <summary>A fresh directory that other accounts can traverse (services run as their own user).</summary>
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorsalin-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        foreach (var d in new[] { Path.GetDirectoryName(dir)!, dir })
            File.SetUnixFileMode(d, (UnixFileMode)0b111_101_101);
        return dir;
    }

    public static (int Exit, string Output) Sh(string command)
    {
        var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Distinct free ports, all held at once while they are picked.</summary>
    public static int[] FreePorts(int count)
    {
        var listeners = Enumerable.Range(0, count).Select(_ => new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)).ToList();
        listeners.ForEach(l => l.Start());
        var ports = listeners.Select(l => ((System.Net.IPEndPoint)l.LocalEndpoint).Port).ToArray();
        listeners.ForEach(l => l.Stop());
        return ports;
    }

    public static void WriteExecutable(string path, string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, script);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }
}

/// <summary>Sample releases from stubs/make-payload.sh, and altered copies of them.</summary>
internal static class Payloads
{
    /// <summary>Runs make-payload.sh into a fresh folder: {dir}/payload.zip and {dir}/store/.</summary>
    public static string Make(string version = "v1.0.0")
    {
        var dir = TestSupport.TempDir();
        var (exit, output) = TestSupport.Sh(
            $"STUBS_BIN='{StubServer.StubsBin}' '{Path.Combine(TestSupport.RepoRoot, "stubs", "make-payload.sh")}' '{dir}' {version}");
        Assert.True(exit == 0, output);
        return dir;
    }

    /// <summary>Unpacks the zip, lets <paramref name="change"/> alter the tree and packs it again.</summary>
    public static void Rewrite(string zipPath, Action<string> change)
    {
        var tree = zipPath + ".tree";
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tree);
        change(tree);
        File.Delete(zipPath);
        System.IO.Compression.ZipFile.CreateFromDirectory(tree, zipPath);
        Directory.Delete(tree, true);
    }
}

/// <summary>
/// Undoes what an install leaves on the machine: the instance's units and their processes, and the
/// service account and polkit rule when the test created them.
/// </summary>
internal sealed class InstallCleanup : IDisposable
{
    private const string PolkitRule = "/etc/polkit-1/rules.d/49-lorsalin.rules";
    private readonly bool _userExisted = TestSupport.Sh("getent passwd lorsalin").Exit == 0;
    private readonly bool _ruleExisted = File.Exists(PolkitRule);

    public InstallCleanup()
    {
        TestSupport.UseStubs();
        InstallDir = TestSupport.TempDir();
    }

    public string Title { get; } = "T" + Guid.NewGuid().ToString("N")[..8];

    public string InstallDir { get; }

    public static string[] Units(string title) =>
        Directory.GetFiles("/etc/systemd/system", $"Lorsalin.{title}.*.service").Select(Path.GetFileName).OfType<string>().ToArray();

    public void Dispose()
    {
        foreach (var unit in Units(Title))
            TestSupport.Sh($"systemctl disable --now {unit}; rm -f /etc/systemd/system/{unit}");
        TestSupport.Sh($"rm -f /run/lorsalin-systemctl/Lorsalin.{Title}.*");
        if (!_userExisted) TestSupport.Sh("userdel -r lorsalin");
        if (!_ruleExisted && File.Exists(PolkitRule)) File.Delete(PolkitRule);
        Directory.Delete(InstallDir, true);
    }
}
