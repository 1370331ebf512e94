/*
 * Tests FrameworkDownloader against a StubServer in "store" mode, whose root holds one release
 * file for each of two categories and a store-key.txt. The tests cover fetching the newest release
 * of each category into a staging folder, aborting with a specific SetupErrorCode on a digest
 * mismatch or a missing category, and reading the store's public keys. FixedAnswer stands in for
 * the network when a test needs a response body the stub server does not give.
 */
using System.Net;
using System.Security.Cryptography;
using Setup.Core.Errors;
using Setup.Core.Install;

namespace Setup.Tests.Core;

public class FrameworkDownloaderTests : IDisposable
{
    private readonly string _root = TestSupport.TempDir();
    private readonly StubServer _store;

    public FrameworkDownloaderTests()
    {
        foreach (var (category, version) in new[] { ("Framework", "v1.0.0"), ("Web", "v2.0.0") })
        {
            Directory.CreateDirectory(Path.Combine(_root, category));
            File.WriteAllText(Path.Combine(_root, category, version + ".crpck"), $"{category} {version}");
        }
        // The trailing newline is not part of the key: the first call of the last test expects the
        // value without it.
        File.WriteAllText(Path.Combine(_root, "store-key.txt"), "U1RPUkVLRVk=\n");
        _store = new StubServer(new[] { "store", "--root", _root });
    }

    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task TheNewestReleaseOfEachCategoryLandsVerified()
    {
        var staging = Path.Combine(_root, "staging");
        using var http = new HttpClient();
        // The second constructor argument is given only here; the other tests build the downloader
        // with the HttpClient alone.
        var result = await new FrameworkDownloader(http, "token").DownloadAllAsync(
            _store.BaseUrl, "/api/store", new[] { FrameworkCategoryKind.Framework, FrameworkCategoryKind.Web }, staging, default);

        Assert.Equal("v1.0.0", result[FrameworkCategoryKind.Framework].Dto.Version);
        Assert.Equal("Framework v1.0.0", File.ReadAllText(result[FrameworkCategoryKind.Framework].Path));
        // Staged files are named "{version}-{category}.crpck", so v2.0.0 of Web lands at
        // "v2.0.0-Web.crpck".
        Assert.Equal(Path.Combine(staging, "v2.0.0-Web.crpck"), result[FrameworkCategoryKind.Web].Path);
        Assert.Equal("Web v2.0.0", File.ReadAllText(result[FrameworkCategoryKind.Web].Path));
        // Exactly two files means nothing else, such as a partial download, remains in staging.
        Assert.Equal(2, Directory.GetFiles(staging).Length);
    }

    [Fact]
    public async Task ADigestMismatchOrAMissingReleaseAbortsWithItsCode()
    {
        using var http = new HttpClient();
        var downloader = new FrameworkDownloader(http);
        var dest = Path.Combine(_root, "web.crpck");
        var dto = new FrameworkReleaseDto { Version = "v2.0.0", Category = "Web", ManifestSha256 = new string('0', 64) };
        var mismatch = await Assert.ThrowsAsync<InstallationAbortedException>(
            () => downloader.DownloadPackageAsync(_store.BaseUrl, "/api/store", dto, dest, default));
        Assert.Equal(SetupErrorCode.Sha256Mismatch, mismatch.Code);
        Assert.False(File.Exists(dest));
        // After the abort, neither the destination nor any file whose name starts with a dot and
        // ends in "part" may remain under the root.
        Assert.Empty(Directory.GetFiles(_root, ".*part"));

        var missing = await Assert.ThrowsAsync<InstallationAbortedException>(
            () => downloader.GetLatestAsync(_store.BaseUrl, "/api/store", FrameworkCategoryKind.WorkflowService, default));
        Assert.Equal(SetupErrorCode.ManifestInvalid, missing.Code);
        Assert.Contains("HTTP 404", missing.Message);
    }

    [Fact]
    public async Task TheStoreKeyIsReadBareOrEnvelopedAndARefusedLicenceKeyIsNullWithAWarning()
    {
        using var http = new HttpClient();
        var lines = new Lines();
        var downloader = new FrameworkDownloader(http);
        Assert.Equal("U1RPUkVLRVk=", await downloader.TryGetStorePackagePublicKeyAsync(_store.BaseUrl, lines, default));

        // The key is wrapped in a success/data envelope and padded with spaces, and the downloader
        // returns it trimmed to "K2".
        using var enveloped = new HttpClient(new FixedAnswer("{\"success\":true,\"data\":{\"StorePackagePublicKeyBase64\":\" K2 \"}}"));
        Assert.Equal("K2", await new FrameworkDownloader(enveloped).TryGetStorePackagePublicKeyAsync("http://store.test/", lines, default));

        // The stub server refuses the licence key with 403; the method returns null instead of
        // throwing and writes a "[warn]" line that names the status.
        Assert.Null(await downloader.TryGetStoreLicensePublicKeyPemAsync(_store.BaseUrl, lines, default));
        Assert.Contains(lines.All, l => l.StartsWith("[warn]") && l.Contains("HTTP 403"));
    }

    /// <summary>
    /// Answers every request with 200 and the same body, whatever the URL or method.
    /// </summary>
    private sealed class FixedAnswer(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
