/*
 * Tests ServiceRegistrar against systemd. Install writes /etc/systemd/system/{name}.service and,
 * unless AutoStart is false, starts the unit. Stop, Restart, Disable and Delete drive the unit
 * afterwards. Install refuses a binary that cannot run, and launches a managed assembly through
 * the absolute dotnet path. Unit names embed the temp folder's name, so each run gets its own
 * unit.
 */
using Setup.Platform;

namespace Setup.Tests.Platform;

public class ServiceRegistrarTests
{
    public ServiceRegistrarTests() => TestSupport.UseStubs();

    /// <summary>
    /// An exit code of 0 from is-active means the unit is running.
    /// </summary>
    private static bool IsActive(string name) => TestSupport.Sh($"systemctl is-active {name}").Exit == 0;

    [Fact]
    public void InstallWritesTheUnitAndTheVerbsDriveIt()
    {
        var dir = TestSupport.TempDir();
        var name = "Lorsalin.Test" + Path.GetFileName(dir) + ".Probe";
        var binary = Path.Combine(dir, "host");
        // The script writes GREETING next to itself, which proves the unit's environment reaches
        // the process, and then sleeps so the service stays active.
        TestSupport.WriteExecutable(binary, "#!/bin/sh\necho \"$GREETING\" > \"$(dirname \"$0\")/env.out\"\nexec sleep 300\n");
        var registrar = new ServiceRegistrar();
        try
        {
            registrar.Install(new ServiceRegistrar.ServiceSpec(name, name, "test unit", binary, dir,
                Environment: "\"GREETING=hello world\" \"OTHER=1\"")
            {
                StopTimeoutSeconds = 7,
                MemoryHigh = " 3G ",
                MemoryMax = "4G",
            });

            var unit = File.ReadAllText($"/etc/systemd/system/{name}.service");
            Assert.Contains("KillMode=control-group\n", unit);
            Assert.Contains("TimeoutStopSec=7\n", unit);
            Assert.Contains("MemoryHigh=3G\nMemoryMax=4G\n", unit);
            // The environment string is written exactly as given after Environment=.
            Assert.Contains("Environment=\"GREETING=hello world\" \"OTHER=1\"\n", unit);
            // The binary path is quoted in ExecStart.
            Assert.Contains($"ExecStart=\"{binary}\"\n", unit);
            Assert.True(IsActive(name));
            // The script runs after systemctl returns, so the test waits for its output file.
            Assert.True(TestSupport.WaitUntil(() => File.Exists(Path.Combine(dir, "env.out"))));
            Assert.Equal("hello world\n", File.ReadAllText(Path.Combine(dir, "env.out")));

            registrar.Stop(name);
            Assert.False(IsActive(name));
            registrar.Restart(name);
            Assert.True(IsActive(name));
            registrar.Disable(name);
            registrar.Delete(name);
            Assert.False(File.Exists($"/etc/systemd/system/{name}.service"));
            Assert.False(IsActive(name));
        }
        finally
        {
            // Stops the unit and removes its file and leftover run-state files, even if an
            // assertion failed.
            TestSupport.Sh($"systemctl stop {name}; rm -f /etc/systemd/system/{name}.service /run/lorsalin-systemctl/{name}.service.*");
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ASpecWithNothingRunnableIsRefusedAndNoUnitIsWritten()
    {
        var dir = TestSupport.TempDir();
        var name = "Lorsalin.Test" + Path.GetFileName(dir) + ".Missing";
        var binary = Path.Combine(dir, "host");
        // Present but not executable, and no host.dll beside it.
        File.WriteAllText(binary, "not a program");
        try
        {
            var ex = Assert.Throws<InvalidOperationException>(() => new ServiceRegistrar().Install(
                new ServiceRegistrar.ServiceSpec(name, name, "test", binary, dir)));
            Assert.Contains("present but not executable", ex.Message);
            // The refusal comes before any unit file is written.
            Assert.False(File.Exists($"/etc/systemd/system/{name}.service"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AManagedAssemblyIsLaunchedThroughTheAbsoluteDotnetHost()
    {
        var dir = TestSupport.TempDir();
        var name = "Lorsalin.Test" + Path.GetFileName(dir) + ".Dll";
        var binary = Path.Combine(dir, "host");
        // Only host.dll exists, so the registrar has to launch it as a managed assembly. AutoStart
        // is false, so this file is never started.
        File.WriteAllText(binary + ".dll", "placeholder");
        try
        {
            new ServiceRegistrar().Install(new ServiceRegistrar.ServiceSpec(name, name, "test", binary, dir, AutoStart: false));
            var unit = File.ReadAllText($"/etc/systemd/system/{name}.service");
            // ExecStart holds an absolute, quoted path to dotnet followed by the quoted .dll path.
            Assert.Matches("ExecStart=\"/[^\"]+/dotnet\" \"" + System.Text.RegularExpressions.Regex.Escape(binary + ".dll") + "\"", unit);
        }
        finally
        {
            File.Delete($"/etc/systemd/system/{name}.service");
            Directory.Delete(dir, true);
        }
    }
}
