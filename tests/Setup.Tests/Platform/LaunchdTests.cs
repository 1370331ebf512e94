/*
 * Tests how a ServiceSpec becomes a launchd job and how that job is written as a property list.
 * PlistDict loads the XML and returns its top-level dict. ValueOf reads a value by key, relying on
 * the plist layout in which each key element is followed directly by its value element.
 */
using System.Xml.Linq;
using Setup.Platform;
using Setup.Platform.Mac;

namespace Setup.Tests.Platform;

public class LaunchdTests
{
    /// <summary>
    /// DTD processing is set to Ignore because plists carry a DOCTYPE, which the reader's default
    /// setting, Prohibit, would reject with an exception.
    /// </summary>
    private static XElement PlistDict(string plist)
    {
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore };
        using var reader = System.Xml.XmlReader.Create(new StringReader(plist), settings);
        return XDocument.Load(reader).Root!.Element("dict")!;
    }

    /// <summary>
    /// Returns null when the key is missing, so tests can assert that an entry is absent.
    /// </summary>
    private static XElement? ValueOf(XElement dict, string key) =>
        dict.Elements("key").FirstOrDefault(k => k.Value == key)?.ElementsAfterSelf().First();

    [Fact]
    public void ANormalRoleRunsAtLoadStaysAliveAndKeepsTheFirstAssignment()
    {
        // The environment string sets PATH, sets A to a value containing '&', and then assigns A a
        // second time. The checks below show that the first assignment wins and that '&' survives
        // the XML encoding.
        var spec = new ServiceRegistrar.ServiceSpec("Lorsalin.Acme.ApplicationService", "d", "d", "/opt/x/App",
            "/opt/x", "lorsalin", "\"PATH=/custom/bin\" \"A=1&2\" \"A=second\"") { StopTimeoutSeconds = 150 };
        // BuildJob takes the dotnet host path, the assembly path, the group name and the logs
        // directory separately from the spec.
        var job = LaunchdRegistrar.BuildJob(spec, "/usr/local/share/dotnet/dotnet", "/opt/x/App.dll", "staff", "/opt/x/Logs");
        var dict = PlistDict(LaunchdPlistWriter.BuildPlist(job));

        Assert.Equal("Lorsalin.Acme.ApplicationService", ValueOf(dict, "Label")!.Value);
        Assert.Equal(new[] { "/usr/local/share/dotnet/dotnet", "/opt/x/App.dll" },
            ValueOf(dict, "ProgramArguments")!.Elements("string").Select(s => s.Value));
        Assert.Equal("staff", ValueOf(dict, "GroupName")!.Value);
        // ExitTimeOut carries StopTimeoutSeconds.
        Assert.Equal("150", ValueOf(dict, "ExitTimeOut")!.Value);
        // Plist booleans are empty <true/> and <false/> elements, so the element name is the
        // value.
        Assert.Equal("true", ValueOf(dict, "RunAtLoad")!.Name.LocalName);
        // KeepAlive is a dict whose SuccessfulExit is false, so the job is restarted only after an
        // unsuccessful exit.
        Assert.Equal("false", ValueOf(ValueOf(dict, "KeepAlive")!, "SuccessfulExit")!.Name.LocalName);
        var env = ValueOf(dict, "EnvironmentVariables")!;
        Assert.Equal("/custom/bin", ValueOf(env, "PATH")!.Value);
        Assert.Equal("1&2", ValueOf(env, "A")!.Value);
        // DOTNET_ROOT is the directory of the dotnet host passed to BuildJob.
        Assert.Equal("/usr/local/share/dotnet", ValueOf(env, "DOTNET_ROOT")!.Value);
        // Standard error goes to launchd-err.log in the logs directory.
        Assert.Equal("/opt/x/Logs/launchd-err.log", ValueOf(dict, "StandardErrorPath")!.Value);
    }

    [Fact]
    public void TheUpdateServiceIsNeitherStartedAtLoadNorKeptAliveAndGetsAGeneratedPath()
    {
        // This spec is named as the update service and gives no account, working directory or
        // environment.
        var spec = new ServiceRegistrar.ServiceSpec("Lorsalin.Acme.UpdateService", "d", "d", "/opt/u/Upd.dll");
        var job = LaunchdRegistrar.BuildJob(spec, "/usr/local/bin/dotnet", "/opt/u/Upd.dll", "staff", "/opt/u/Logs");
        var plist = LaunchdPlistWriter.BuildPlist(job);
        var dict = PlistDict(plist);

        Assert.Equal("false", ValueOf(dict, "RunAtLoad")!.Name.LocalName);
        Assert.Null(ValueOf(dict, "KeepAlive"));
        // Without an account there is no user or group, and no working directory was given.
        Assert.Null(ValueOf(dict, "UserName"));
        Assert.Null(ValueOf(dict, "GroupName"));
        Assert.Null(ValueOf(dict, "WorkingDirectory"));
        var env = ValueOf(dict, "EnvironmentVariables")!;
        // With no PATH in the environment, a fixed search path is written.
        Assert.Equal("/usr/local/bin:/opt/homebrew/bin:/usr/bin:/bin:/usr/sbin:/sbin", ValueOf(env, "PATH")!.Value);
        // DescribeKeepAlive renders the keep-alive setting as text; for this job it gives "false".
        Assert.Equal("false", LaunchdPlistWriter.DescribeKeepAlive(job.KeepAliveOnFailure));
    }
}
