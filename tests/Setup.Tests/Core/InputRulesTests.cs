/*
 * Tests installer input checks. InstallInputResolver is tested for default values and per-field
 * error codes, PortPlanner and PortUtil for port rules, and ServiceNameHelper for Windows service
 * names. AcceptAll stands in for the main-instance probe, so URL checks open no socket and record
 * which URLs were probed. Errors are turned into "Field:Code" strings so that each test can
 * compare their full list, in order.
 */
using System.Net;
using System.Net.Sockets;
using Setup.Core.Input;
using Setup.Core.Services;
using Setup.Platform.Net;
using Setup.Platform.Services;

namespace Setup.Tests.Core;

public class InputRulesTests
{
    /// <summary>
    /// Accepts every URL, reports it back unchanged as the resolved URL, and records it so tests
    /// can see whether the probe was asked at all.
    /// </summary>
    private sealed class AcceptAll : IMainInstanceProbe
    {
        public List<string> Urls { get; } = new();

        public MainProbeResult Probe(string url)
        {
            Urls.Add(url);
            return new MainProbeResult { Ok = true, ResolvedServiceUrl = url };
        }
    }

    /// <summary>
    /// By default this describes a valid main instance, so each test changes only the field it is
    /// checking.
    /// </summary>
    private static InstallationOptions Options(bool main = true, string dir = "/opt/x", string title = "Acme", string url = "") => new()
    {
        InstallDir = dir, InstanceName = title, IsMainInstance = main, MainInstanceUrl = url,
        AppPort = 15005, WorkflowPort = 15006, MgmtPort = 15007,
    };

    private static string[] Codes(InstallationOptions options, IMainInstanceProbe? probe = null, bool offline = false)
    {
        // The resolver's result is ignored here; the error list alone decides the test.
        InstallInputResolver.Resolve(options, new WizardInputSource(), out var errors, null, offline, probe ?? new AcceptAll());
        return errors.Select(e => $"{e.Field}:{e.Code}").ToArray();
    }

    [Fact]
    public void AMainWithBlankTitleAndDirResolvesToTheDefaults()
    {
        var options = Options(dir: " ", title: "");
        var log = new List<string>();
        // A whitespace-only directory and an empty title are replaced by the default directory and
        // "Default", with one log line for each value filled in.
        Assert.True(InstallInputResolver.Resolve(options, new WizardInputSource(), out var errors, log.Add));
        Assert.Empty(errors);
        Assert.Equal("/opt/lorsalin", options.InstallDir);
        Assert.Equal("Default", options.InstanceName);
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void EachBadFieldGetsItsOwnError()
    {
        Assert.Equal(new[] { "InstallDir:INSTALL_DIR_INVALID" }, Codes(Options(dir: "relative/dir")));
        // A non-main instance with an empty title gets two errors, the name error before the URL
        // error.
        Assert.Equal(new[] { "InstanceName:INSTANCE_NAME_REQUIRED", "MainInstanceUrl:MAIN_URL_REQUIRED" }, Codes(Options(main: false, title: "")));
        Assert.Equal(new[] { "InstanceName:INSTANCE_NAME_INVALID" }, Codes(Options(title: "!!!")));
        Assert.Equal(new[] { "MainInstanceUrl:MAIN_URL_INVALID" }, Codes(Options(main: false, url: "ftp://main:15005")));
        // A URL with the ftp scheme is rejected, and so is a host and port with no scheme.
        Assert.Equal(new[] { "MainInstanceUrl:MAIN_URL_INVALID" }, Codes(Options(main: false, url: "main-host:15005")));
    }

    [Fact]
    public void TheAcceptAllProbeOpensNoSocketAndOfflineSkipsTheProbe()
    {
        // Nothing listens on this port, so any real connection attempt would fail the check.
        var url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        var probe = new AcceptAll();
        Assert.Empty(Codes(Options(main: false, url: url), probe));
        Assert.Equal(new[] { url }, probe.Urls);

        var unused = new AcceptAll();
        // With offline set, the probe is never called and the URL still passes.
        Assert.Empty(Codes(Options(main: false, url: url), unused, offline: true));
        Assert.Empty(unused.Urls);
    }

    [Fact]
    public void PortsAreNumbersInRangeDistinctAndFree()
    {
        // Port 0 makes the OS pick a free port; keeping the listener open guarantees one port that
        // is really in use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var held = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            string[] Check(int app, int workflow, int mgmt)
            {
                PortPlanner.Resolve(new InstallationOptions { AppPort = app, WorkflowPort = workflow, MgmtPort = mgmt },
                    new WizardInputSource(), out var errors);
                return errors.Select(e => $"{e.Field}:{e.Code}").ToArray();
            }

            var free = TestSupport.FreePort();
            // The workflow port steps over the held port, for example to free+2 when free+1 is
            // held. Port 1024 is accepted, while 1023 fails below.
            Assert.Empty(Check(free, free + 1 == held ? free + 2 : free + 1, 1024));
            // -1 gives PORT_INVALID, while 80 and 70000 give PORT_OUT_OF_RANGE.
            Assert.Equal(new[] { "AppPort:PORT_INVALID", "WorkflowPort:PORT_OUT_OF_RANGE", "MgmtPort:PORT_OUT_OF_RANGE" }, Check(-1, 80, 70000));
            // The duplicate is reported on the later field, MgmtPort, not on AppPort.
            Assert.Equal(new[] { "MgmtPort:PORT_DUPLICATE" }, Check(free, 1024, free));
            var inUse = Check(free, held, 1024);
            Assert.Equal(new[] { "WorkflowPort:PORT_IN_USE" }, inUse);

            Assert.False(PortUtil.ValidateSinglePort(held, out var error));
            Assert.Contains("in use", error);
            Assert.False(PortUtil.ValidateSinglePort(1023, out _));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void APortHeldFromUnderTheInstallDirCountsAsOwned()
    {
        var installDir = TestSupport.TempDir();
        var port = TestSupport.FreePort();
        // The listener script sits under the install directory, so the process holding the port
        // runs from there.
        var script = Path.Combine(installDir, "Services", "listen.py");
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, "import socket, sys, time\ns = socket.socket()\ns.bind(('127.0.0.1', int(sys.argv[1])))\ns.listen()\ntime.sleep(60)\n");
        using var process = System.Diagnostics.Process.Start("python3", new[] { script, port.ToString() });
        try
        {
            // Wait until the Python listener has bound the port before checking who owns it.
            Assert.True(TestSupport.WaitUntil(() => PortUtil.IsPortInUse(port)));
            Assert.True(PortUtil.IsPortFreeOrOwnedByInstall(port, installDir));
            // Another directory does not own the port, and a free port passes whatever directory
            // is given.
            Assert.False(PortUtil.IsPortFreeOrOwnedByInstall(port, installDir + "-other"));
            Assert.True(PortUtil.IsPortFreeOrOwnedByInstall(TestSupport.FreePort(), "/nowhere"));
        }
        finally
        {
            // Kill and wait so that the port is released and the script is no longer running
            // before its directory is deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(installDir, true);
        }
    }

    [Fact]
    public void ServiceNamesKeepSafeCharactersAndFoldTheRest()
    {
        // Letters, digits, '.', '-' and '_' are kept. A run of other characters becomes one
        // underscore and is dropped at either end, so " (" becomes "_" and ")" disappears. Input
        // made only of such characters gives "".
        Assert.Equal("My_App_test", ServiceNameHelper.SanitizeWindowsServiceName("My App (test)"));
        Assert.Equal("acme.eu-1_x", ServiceNameHelper.SanitizeWindowsServiceName("  acme.eu-1_x!! "));
        Assert.Equal("", ServiceNameHelper.SanitizeWindowsServiceName("!!! ???"));
    }
}
