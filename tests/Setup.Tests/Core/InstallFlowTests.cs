/*
 * Runs the whole installer against the live machine and checks what it leaves behind. Each test
 * builds options from the install directory and title that InstallCleanup provides, plus a release
 * folder made by Payloads.Make, and then calls InstallerOrchestrator.RunAsync. The tests then read
 * the systemd unit files, ask systemctl for service state and parse the install manifest JSON. The
 * detection test goes further: it uninstalls while keeping files, uninstalls again deleting them,
 * and finally probes a corrupt manifest. Dispose releases the machine state and deletes the
 * release folder recursively.
 */
using System.Text.Json;
using Setup.Core.Install;
using Setup.Core.Services;
using Setup.Platform.Services;

namespace Setup.Tests.Core;

public class InstallFlowTests : IDisposable
{
    private readonly InstallCleanup _machine = new();
    /// <summary>
    /// The release folder holds payload.zip, which the first and third tests use, and a "store"
    /// subfolder that the second test serves over HTTP.
    /// </summary>
    private readonly string _release = Payloads.Make("v1.0.0");

    public void Dispose()
    {
        _machine.Dispose();
        Directory.Delete(_release, true);
    }

    /// <summary>
    /// Three free ports in a fixed order: index 0 is the app port, 1 the workflow port and 2 the
    /// management port, as Options maps them.
    /// </summary>
    private readonly int[] _ports = TestSupport.FreePorts(3);

    /// <summary>
    /// Builds options for a main instance with fixed regional values. The payload path goes into
    /// Framework.OfflinePayloadPath, so a path that does not exist pushes the install away from the
    /// offline route.
    /// </summary>
    private InstallationOptions Options(string payload) => new()
    {
        InstallDir = _machine.InstallDir,
        InstanceName = _machine.Title,
        IsMainInstance = true,
        AppPort = _ports[0],
        WorkflowPort = _ports[1],
        MgmtPort = _ports[2],
        Environment = "Production",
        TimeZoneId = "Europe/Istanbul",
        Locale = "tr-TR",
        CountryCode = "TR",
        TemporalStorageMode = "Utc",
        Framework = { OfflinePayloadPath = payload },
    };

    /// <summary>
    /// Unit files are named by title and role, so the role argument selects one of the instance's
    /// services.
    /// </summary>
    private string Unit(string role) => File.ReadAllText($"/etc/systemd/system/Lorsalin.{_machine.Title}.{role}.service");

    [Fact]
    public async Task AnOfflineInstallRegistersTheServicesAndWaitsForTheConsole()
    {
        var options = Options(Path.Combine(_release, "payload.zip"));
        Assert.True(await new InstallerOrchestrator().RunAsync(options, new Lines(), default));

        // The title has exactly three units: the application, Web and workflow services that the
        // checks below read or query.
        Assert.Equal(3, InstallCleanup.Units(_machine.Title).Length);
        var app = Unit("ApplicationService");
        // Environment entries are written as quoted KEY=value pairs. The application service binds
        // AppPort on all interfaces.
        Assert.Contains($"\"ASPNETCORE_URLS=http://0.0.0.0:{options.AppPort}\"", app);
        Assert.Contains("\"Lorsalin__TimeZoneId=Europe/Istanbul\"", app);
        Assert.Contains($"\"Lorsalin__MgmtPort={options.MgmtPort}\"", app);
        Assert.Contains("User=lorsalin\n", app);
        Assert.Contains("TimeoutStopSec=150\n", app);
        // The Web role serves the management console on MgmtPort, not on AppPort.
        Assert.Contains($"\"ASPNETCORE_URLS=http://0.0.0.0:{options.MgmtPort}\"", Unit("Web"));
        // An exit code of 0 from is-active means the unit is running.
        Assert.Equal(0, TestSupport.Sh($"systemctl is-active Lorsalin.{_machine.Title}.WorkflowService").Exit);

        // The manifest sits in the per-instance folder Apps/Instance/{title}, beside the Version
        // folder that the loader tests use.
        var manifestPath = Path.Combine(_machine.InstallDir, "Apps", "Instance", _machine.Title, "install-manifest.json");
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        Assert.Equal("Installed", manifest.RootElement.GetProperty("status").GetString());
        Assert.Equal("Community", manifest.RootElement.GetProperty("edition").GetString());
        Assert.Equal(options.MgmtPort, manifest.RootElement.GetProperty("ports").GetProperty("mgmtPort").GetInt32());
    }

    [Fact]
    public async Task WithoutAPayloadTheStoreAndTheFeedDeliverTheFramework()
    {
        // The stub runs in store mode, rooted at the release's store folder, and its single base
        // URL serves both the store API and the package feed.
        using var store = new StubServer(new[] { "store", "--root", Path.Combine(_release, "store") });
        // absent.zip does not exist, so the framework has to come from the store.
        var options = Options(Path.Combine(_release, "absent.zip"));
        options.StoreBaseUrl = store.BaseUrl;
        options.StoreApiPath = "/api/store/framework";
        options.AnonymousFeedBaseUrl = store.BaseUrl + "/v3-flatcontainer";
        options.UserAccessToken = "signed-in-token";
        var lines = new Lines();

        Assert.True(await new InstallerOrchestrator().RunAsync(options, lines, default));
        Assert.Contains("Framework installed (store): v1.0.0", lines.All);
        // The framework names one package that is not in the download itself and has to be pulled
        // from the feed.
        Assert.Contains(lines.All, l => l.Contains("1 will be fetched from the NuGet feed"));
        var versionRoot = Path.Combine(_machine.InstallDir, "Apps", "Instance", _machine.Title, "Version");
        Assert.True(Directory.Exists(Path.Combine(versionRoot, "Current", "Nugets", "NugetLibs", "Lorsalin.Sample", "1.0.0")));
        // The version marker records its source as "store-installed"; an offline install records
        // "offline-installed" instead.
        Assert.Contains("\"store-installed\"", File.ReadAllText(Path.Combine(versionRoot, "framework.version")));
    }

    [Fact]
    public async Task TheInstalledInstanceIsDetectedAndUninstalled()
    {
        var options = Options(Path.Combine(_release, "payload.zip"));
        // A null line sink runs the install without collecting output.
        Assert.True(await new InstallerOrchestrator().RunAsync(options, null, default));
        // A dotted neighbour's service ("{title}.Two") is not this instance's.
        var neighbour = $"Lorsalin.{_machine.Title}.Two.ApplicationService.service";
        // The neighbour's name shares the "{title}." prefix, so detection and uninstall must match
        // whole name segments and not just the prefix.
        File.WriteAllText(Path.Combine("/etc/systemd/system", neighbour), "[Service]\nExecStart=/bin/true\n");

        var found = ExistingInstallProbe.Detect(_machine.InstallDir, _machine.Title);
        Assert.NotNull(found);
        Assert.Equal("v1.0.0", found.FrameworkVersion);
        // The found names are sorted before the comparison, so ResolveServiceNames is expected to
        // give them in sorted order.
        Assert.Equal(InstanceUninstaller.ResolveServiceNames(_machine.Title), found.ServiceNames.Order());
        // Another title in the same install directory is not detected.
        Assert.Null(ExistingInstallProbe.Detect(_machine.InstallDir, "Other"));
        Assert.True(InstanceUninstaller.IsInstalled(_machine.Title));

        // Keep files: only the services go.
        await new InstanceUninstaller().UninstallAsync(_machine.Title, _machine.InstallDir, false, null, default);
        // Only the neighbour's unit remains, which shows that the uninstall skipped it.
        Assert.Equal(new[] { neighbour }, InstallCleanup.Units(_machine.Title));
        Assert.False(InstanceUninstaller.IsInstalled(_machine.Title));
        // The neighbour is removed here so it cannot outlive the test.
        File.Delete(Path.Combine("/etc/systemd/system", neighbour));
        // Nothing listens on the management port any more, so the services were stopped as well as
        // deregistered.
        Assert.False(StubServer.IsListening(options.MgmtPort));
        // With files kept, the single instance directory is still there to be resolved.
        var instanceDirs = InstanceUninstaller.ResolveInstanceDirs(_machine.InstallDir, _machine.Title);
        Assert.Single(instanceDirs);

        // Passing true deletes the instance's files as well.
        await new InstanceUninstaller().UninstallAsync(_machine.Title, _machine.InstallDir, true, null, default);
        Assert.False(Directory.Exists(instanceDirs[0]));

        Directory.CreateDirectory(instanceDirs[0]);
        File.WriteAllText(Path.Combine(instanceDirs[0], "install-manifest.json"), "{ not json");
        // A manifest that cannot be parsed makes Detect throw instead of returning null.
        Assert.ThrowsAny<JsonException>(() => ExistingInstallProbe.Detect(_machine.InstallDir, _machine.Title));
    }
}
