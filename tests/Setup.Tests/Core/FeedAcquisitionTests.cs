/*
 * Tests FrameworkFeedAcquisition.EnsurePackagesPresentAsync against a StubServer started in
 * "store" mode over a temporary root. The constructor writes a feed folder holding an apikey file
 * and two small .nupkg files, and records each file's SHA-256 in _packages. The first test checks
 * that a package already in the target folder is counted and that a missing one is fetched from
 * the keyed feed. The second test checks that a missing key, a digest mismatch and a 404 each
 * abort with their own message.
 */
using System.Security.Cryptography;
using Setup.Core.Errors;
using Setup.Core.Install;

namespace Setup.Tests.Core;

public class FeedAcquisitionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own root, and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string _root = TestSupport.TempDir();
    private readonly StubServer _store;
    private readonly List<FrameworkManifestNuGetPackage> _packages = new();

    public FeedAcquisitionTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "feed"));
        // The same key is passed as "read-key" in the calls that are expected to succeed.
        File.WriteAllText(Path.Combine(_root, "feed", "apikey"), "read-key");
        foreach (var id in new[] { "Present.Pkg", "Feed.Pkg" })
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("package " + id);
            // Names are lower-cased, for example "Feed.Pkg" gives "feed.pkg.1.0.0.nupkg", which is
            // the name the first test reads back.
            File.WriteAllBytes(Path.Combine(_root, "feed", $"{id}.1.0.0.nupkg".ToLowerInvariant()), bytes);
            _packages.Add(new FrameworkManifestNuGetPackage { Id = id, Version = "1.0.0", Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        _store = new StubServer(new[] { "store", "--root", _root });
    }

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_root, true);
    }

    private string Feed => _store.BaseUrl + "/v3-flatcontainer/";

    [Fact]
    public async Task PresentPackagesAreCountedAndMissingOnesComeFromTheKeyedFeed()
    {
        var dir = Path.Combine(_root, "pkgs");
        Directory.CreateDirectory(dir);
        // This file does not match Present.Pkg's recorded digest, yet the result still counts it
        // as present.
        File.WriteAllText(Path.Combine(dir, "present.pkg.1.0.0.nupkg"), "already here");
        using var http = new HttpClient();

        var result = await FrameworkFeedAcquisition.EnsurePackagesPresentAsync(http, dir, _packages, Feed, "", "read-key", null, default);

        // The result is one package present and one fetched, and the last value equals the fetched
        // body's length: "package Feed.Pkg" is 16 bytes.
        Assert.Equal(new FeedAcquisitionResult(1, 1, "package Feed.Pkg".Length), result);
        Assert.Equal("package Feed.Pkg", File.ReadAllText(Path.Combine(dir, "feed.pkg.1.0.0.nupkg")));
    }

    [Fact]
    public async Task NoKeyForAKeyedFeedAndAMissingPackageAbortWithTheirMessages()
    {
        using var http = new HttpClient();
        var noKey = await Assert.ThrowsAsync<InstallationAbortedException>(() => FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
            http, Path.Combine(_root, "a"), _packages, Feed, Feed, "", null, default));
        Assert.Contains("holds no read-scope feed key", noKey.Message);

        // This entry has a valid-length hex digest that is not the digest of the served bytes, so
        // the fetch completes, verification fails, and no file may be left at the destination.
        var wrongDigest = new FrameworkManifestNuGetPackage { Id = "Feed.Pkg", Version = "1.0.0", Sha256 = new string('A', 64) };
        var corrupt = await Assert.ThrowsAsync<InstallationAbortedException>(() => FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
            http, Path.Combine(_root, "b"), new[] { wrongDigest }, Feed, "", "read-key", null, default));
        Assert.Contains("could not be downloaded", corrupt.Message);
        Assert.False(File.Exists(Path.Combine(_root, "b", "feed.pkg.1.0.0.nupkg")));

        // The feed folder has no file for Absent.Pkg, so the stub answers 404 and the message
        // carries that status.
        var absent = new FrameworkManifestNuGetPackage { Id = "Absent.Pkg", Version = "2.0.0", Sha256 = new string('A', 64) };
        var notFound = await Assert.ThrowsAsync<InstallationAbortedException>(() => FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
            http, Path.Combine(_root, "c"), new[] { absent }, Feed, "", "read-key", null, default));
        Assert.Contains("the feed answered 404", notFound.Message);
    }
}
