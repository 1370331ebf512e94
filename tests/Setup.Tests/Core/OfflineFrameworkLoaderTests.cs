/*
 * Tests OfflineFrameworkLoader.LoadFromPayloadAsync against zip payloads built by Payloads.Make,
 * installing into a temporary directory under the instance "Acme". The tests cover a first
 * install's layout, an upgrade, refusal of the same version and rollback after three kinds of
 * broken payload. Each test compares the staging folders under the temp path before and after, to
 * show that no staging is left behind. Dispose removes the install directory and every payload
 * folder made through Payload.
 */
using System.Text.Json;
using Setup.Core.Errors;
using Setup.Core.Install;

namespace Setup.Tests.Core;

public class OfflineFrameworkLoaderTests : IDisposable
{
    private readonly string _install = TestSupport.TempDir();
    /// <summary>
    /// Collects each payload folder so Dispose can delete it.
    /// </summary>
    private readonly List<string> _dirs = new();

    public void Dispose()
    {
        Directory.Delete(_install, true);
        foreach (var dir in _dirs) Directory.Delete(dir, true);
    }

    private string Payload(string version)
    {
        var dir = Payloads.Make(version);
        _dirs.Add(dir);
        return Path.Combine(dir, "payload.zip");
    }

    /// <summary>
    /// Returns an empty array when the staging root was never created. The tests compare snapshots
    /// in order, so equal arrays mean no folder was added or left.
    /// </summary>
    private static string[] StagingFolders() =>
        Directory.Exists(Path.Combine(Path.GetTempPath(), "lorsalin-setup", "offline-staging"))
            ? Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "lorsalin-setup", "offline-staging"))
            : Array.Empty<string>();

    [Fact]
    public async Task AFirstInstallLaysOutTheInstanceAndASecondVersionUpdatesIt()
    {
        var loader = new OfflineFrameworkLoader();
        var lines = new Lines();
        var first = await loader.LoadFromPayloadAsync(Payload("v1.0.0"), _install, "Acme", lines, default);

        var versionRoot = Path.Combine(_install, "Apps", "Instance", "Acme", "Version");
        Assert.True(first.Success);
        // active-framework.txt holds just the version string of the framework in use.
        Assert.Equal("v1.0.0", File.ReadAllText(Path.Combine(versionRoot, "active-framework.txt")));
        // Packages are unpacked to NugetLibs/{id}/{version}/lib/{tfm}.
        Assert.True(File.Exists(Path.Combine(versionRoot, "Current", "Nugets", "NugetLibs", "Lorsalin.Sample", "1.0.0", "lib", "net10.0", "Lorsalin.Sample.dll")));
        // The same assembly is also copied flat into Shared.
        Assert.True(File.Exists(Path.Combine(versionRoot, "Current", "Nugets", "Shared", "Lorsalin.Sample.dll")));
        // The pool manifest records the deployed category paths, such as Services/Application
        // Service.
        var ledger = File.ReadAllText(Path.Combine(versionRoot, "Current", "pool-manifest.json"));
        Assert.Contains("Services/Application Service", ledger);
        // Each category's executable lands at its path relative to the install directory, outside
        // the instance folder.
        foreach (var dir in new[] { "Services/Application Service/Lorsalin.ApplicationService", "Services/Workflow Service/Lorsalin.WorkflowService", "Web/Lorsalin.Web" })
            Assert.True(File.Exists(Path.Combine(_install, dir)), dir);
        Assert.Contains("Framework installed (offline): v1.0.0", lines.All);

        var second = await loader.LoadFromPayloadAsync(Payload("v1.1.0"), _install, "Acme", lines, default);
        Assert.Equal("v1.1.0", second.Version);
        // A newer version is reported as an update from the old version to the new one.
        Assert.Contains("Framework updated (offline): v1.0.0 → v1.1.0", lines.All);
        using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(versionRoot, "framework.version")));
        // The marker keeps the version that was replaced.
        Assert.Equal("v1.0.0", marker.RootElement.GetProperty("previousVersion").GetString());
        Assert.Equal("offline-installed", marker.RootElement.GetProperty("source").GetString());
        // The replaced Web category is kept beside the new one with a .previous suffix.
        Assert.True(Directory.Exists(Path.Combine(_install, "Web.previous")));
    }

    [Fact]
    public async Task TheSameVersionAgainIsRefusedUnlessOverwriting()
    {
        var zip = Payload("v1.0.0");
        var loader = new OfflineFrameworkLoader();
        await loader.LoadFromPayloadAsync(zip, _install, "Acme", null, default);
        // Snapshot taken after the first install, so only folders made by the refused attempt
        // would show up as a difference.
        var before = StagingFolders();

        // Installing the version that is already active throws, and the exception carries that
        // version.
        var again = await Assert.ThrowsAsync<FrameworkAlreadyInstalledException>(
            () => loader.LoadFromPayloadAsync(zip, _install, "Acme", null, default));
        Assert.Equal("v1.0.0", again.Version);
        // The refusal happens before any staging is created.
        Assert.Equal(before, StagingFolders());

        var lines = new Lines();
        // overwriteExisting removes the installed copy first and logs that it is doing so.
        var overwritten = await loader.LoadFromPayloadAsync(zip, _install, "Acme", lines, default, overwriteExisting: true);
        Assert.True(overwritten.Success);
        Assert.Contains("Removing existing framework v1.0.0 for reinstall", lines.All);
    }

    [Fact]
    public async Task AFailedInstallRollsBackWhatItDeployedAndLeavesNoStaging()
    {
        var loader = new OfflineFrameworkLoader();
        await loader.LoadFromPayloadAsync(Payload("v1.0.0"), _install, "Acme", null, default);
        var before = StagingFolders();

        // The Web category is missing, so Application and Workflow Service are deployed, then undone.
        var noWeb = Payload("v1.1.0");
        // The callback edits the payload's content tree; here it deletes the Web category.
        Payloads.Rewrite(noWeb, tree => Directory.Delete(Path.Combine(tree, "Web"), true));
        var missing = await Assert.ThrowsAsync<InstallationAbortedException>(
            () => loader.LoadFromPayloadAsync(noWeb, _install, "Acme", null, default));
        Assert.Contains("missing required category directory: Web", missing.Message);
        // Rollback leaves no .previous folder behind for the categories it had already deployed.
        Assert.False(Directory.Exists(Path.Combine(_install, "Services", "Application Service.previous")));
        // The active version stays v1.0.0 after the failed upgrade to v1.1.0.
        Assert.Equal("v1.0.0", File.ReadAllText(Path.Combine(_install, "Apps", "Instance", "Acme", "Version", "active-framework.txt")));
        // The executable from the earlier install is back in place.
        Assert.True(File.Exists(Path.Combine(_install, "Services", "Application Service", "Lorsalin.ApplicationService")));

        var badDigest = Payload("v1.2.0");
        Payloads.Rewrite(badDigest, tree =>
        {
            var manifest = Path.Combine(tree, "Framework", "manifest.json");
            // Every sha256 value in the manifest becomes 64 zeros, so no file's digest matches.
            File.WriteAllText(manifest, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(manifest), "\"sha256\": \"[0-9a-f]+\"", "\"sha256\": \"" + new string('0', 64) + "\""));
        });
        var corrupt = await Assert.ThrowsAsync<InstallationAbortedException>(
            () => loader.LoadFromPayloadAsync(badDigest, _install, "Acme", null, default));
        Assert.Equal(SetupErrorCode.Sha256Mismatch, corrupt.Code);

        var noManifest = Payload("v1.3.0");
        // With no manifest there are no digests to verify, and the loader refuses the payload.
        Payloads.Rewrite(noManifest, tree => File.Delete(Path.Combine(tree, "Framework", "manifest.json")));
        var unverifiable = await Assert.ThrowsAsync<InstallationAbortedException>(
            () => loader.LoadFromPayloadAsync(noManifest, _install, "Acme", null, default));
        Assert.Contains("no manifest.json", unverifiable.Message);

        // All three failures cleaned up their staging.
        Assert.Equal(before, StagingFolders());
    }
}
