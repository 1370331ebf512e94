/*
 * Checks that a URL given for the main instance is classified by probing it. The Host helper
 * starts a StubServer in host mode with instance settings passed as environment pairs and listens
 * on the app port. Each probe outcome maps to its own failure code. The second test shows that the
 * input resolver replaces a management UI URL with the address of the application service.
 */
using Setup.Core.Input;
using Setup.Core.Services;

namespace Setup.Tests.Core;

public class MainInstanceProbeTests
{
    /// <summary>
    /// Picks fresh app and management ports and makes the stub listen on the app port, so BaseUrl
    /// reaches the application role.
    /// </summary>
    private static StubServer Host(string role, bool main, string name)
    {
        var appPort = TestSupport.FreePort();
        var mgmtPort = TestSupport.FreePort();
        return new StubServer(new[] { "host", role }, new Dictionary<string, string>
        {
            ["Lorsalin__InstanceName"] = name,
            ["Lorsalin__IsMainInstance"] = main ? "True" : "False",
            ["Lorsalin__AppPort"] = appPort.ToString(),
            ["Lorsalin__WorkflowPort"] = "1",
            ["Lorsalin__MgmtPort"] = mgmtPort.ToString(),
        }, appPort);
    }

    [Fact]
    public void AMainIsVerifiedAndOtherAnswersFailWithTheirCodes()
    {
        using var main = Host("ApplicationService", true, "HQ");
        // The URL is given with a trailing slash, but ResolvedServiceUrl equals BaseUrl, which
        // shows the slash is dropped.
        var ok = new MainInstanceProbe().Probe(main.BaseUrl + "/");
        Assert.True(ok.Ok, ok.FailureDetail);
        Assert.Equal("HQ", ok.InstanceName);
        Assert.Equal(main.BaseUrl, ok.ResolvedServiceUrl);

        using var secondary = Host("ApplicationService", false, "Branch");
        Assert.Equal("MAIN_URL_NOT_MAIN", new MainInstanceProbe().Probe(secondary.BaseUrl).FailureCode);

        using var store = new StubServer(new[] { "store", "--root", Path.GetTempPath() });
        // A server that answers HTTP but is not a host of this kind gets its own code, separate
        // from "not main".
        Assert.Equal("MAIN_URL_NOT_LORSALIN", new MainInstanceProbe().Probe(store.BaseUrl).FailureCode);

        // A free port has no listener, so the connection fails.
        Assert.Equal("MAIN_URL_UNREACHABLE", new MainInstanceProbe().Probe($"http://127.0.0.1:{TestSupport.FreePort()}").FailureCode);
        // Text that does not parse as a URL fails before any request is made.
        Assert.Equal("MAIN_URL_INVALID", new MainInstanceProbe().Probe("not a url").FailureCode);
    }

    [Fact]
    public void TheManagementUiUrlResolvesToTheApplicationServiceThroughTheResolver()
    {
        var mgmtPort = TestSupport.FreePort();
        var appPort = TestSupport.FreePort();
        // This stub plays the Web role on the management port and advertises a separate app port
        // in its settings.
        using var web = new StubServer(new[] { "host", "Web" }, new Dictionary<string, string>
        {
            ["Lorsalin__InstanceName"] = "HQ",
            ["Lorsalin__IsMainInstance"] = "true",
            ["Lorsalin__AppPort"] = appPort.ToString(),
            ["Lorsalin__WorkflowPort"] = "1",
            ["Lorsalin__MgmtPort"] = mgmtPort.ToString(),
        }, mgmtPort);

        var options = new InstallationOptions { InstallDir = "/opt/x", InstanceName = "Branch", IsMainInstance = false, MainInstanceUrl = web.BaseUrl };
        Assert.True(InstallInputResolver.Resolve(options, new WizardInputSource(), out var errors), string.Join(", ", errors));
        Assert.Equal($"http://127.0.0.1:{appPort}", options.MainInstanceUrl);
    }
}
