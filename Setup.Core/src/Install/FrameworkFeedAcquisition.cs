/*
 * Makes sure every NuGet package a framework manifest declares exists as a .nupkg file in a
 * package source directory. A first pass sorts the declared packages into those already on disk,
 * judged by the file name NupkgFeedFetcher builds, and those missing. A second pass fetches the
 * missing ones one at a time through NupkgFeedFetcher, passing each package's declared SHA-256.
 * Any status other than Ok ends the install with an InstallationAbortedException. The counts and
 * the downloaded byte total go to the progress sink and are returned in a FeedAcquisitionResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lorsalin.Common.FeedAcquisition;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>What <see cref="FrameworkFeedAcquisition.EnsurePackagesPresentAsync"/> did, for the install log and the test suite.</summary>
internal sealed record FeedAcquisitionResult(int AlreadyPresent, int Downloaded, long DownloadedBytes);

/// <summary>
/// Stateless: counters and the missing list are locals of each call, so concurrent calls share
/// nothing here beyond the HttpClient and the target directory.
/// </summary>
internal static class FrameworkFeedAcquisition
{
    /// <summary>
    /// Makes every <paramref name="expectedPackages"/> entry physically present in
    /// <paramref name="packageSourceDir"/>, fetching whatever the payload did not carry from the
    /// NuGet feed and verifying it against the declared digest.
    ///
    /// <para>A missing package aborts the install when the feed cannot supply it — no read-scope
    /// key, a 404, or an unreachable feed — with the feed's own diagnostic and an actionable
    /// operator message.</para>
    /// </summary>
    public static async Task<FeedAcquisitionResult> EnsurePackagesPresentAsync(
        HttpClient http,
        string packageSourceDir,
        IReadOnlyList<FrameworkManifestNuGetPackage> expectedPackages,
        string feedBaseUrl,
        string anonymousFeedBaseUrl,
        string feedApiKey,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (http == null)
        {
            throw new System.ArgumentNullException(nameof(http));
        }

        if (expectedPackages == null)
        {
            throw new System.ArgumentNullException(nameof(expectedPackages));
        }

        // The directory must exist before the File.Exists checks and before the fetcher writes
        // into it; an existing directory is left as it is.
        Directory.CreateDirectory(packageSourceDir);

        int alreadyPresent = 0;
        int downloaded = 0;
        long downloadedBytes = 0;
        var missing = new List<FrameworkManifestNuGetPackage>();
        // Presence is decided by file name alone; a file already at that name counts as present
        // and its contents are not checked in this method.
        for (var i = 0; i < expectedPackages.Count; i++)
        {
            var pkg = expectedPackages[i];
            var fileName = NupkgFeedFetcher.NupkgFileName(pkg.Id, pkg.Version);
            if (File.Exists(Path.Combine(packageSourceDir, fileName)))
            {
                alreadyPresent++;
                continue;
            }

            missing.Add(pkg);
        }

        // An empty expectedPackages list also lands here, reporting "all 0" and returning a result
        // of all zeros without touching the feed.
        if (missing.Count == 0)
        {
            progress?.Report(
                $"Framework dependencies: all {alreadyPresent} declared package(s) travelled inside the " +
                "payload; nothing to download.");
            return new FeedAcquisitionResult(alreadyPresent, Downloaded: 0, DownloadedBytes: 0);
        }

        progress?.Report(
            $"Framework dependencies: {alreadyPresent} package(s) came with the payload, {missing.Count} " +
            $"will be fetched from the NuGet feed{DescribeFeed(feedBaseUrl, anonymousFeedBaseUrl, feedApiKey)}.");

        // Fetches run one after another, not in parallel. The cancellation check runs before each
        // package, so a cancel stops before the next fetch starts, and files fetched earlier stay
        // in the directory.
        for (var i = 0; i < missing.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var pkg = missing[i];
            var fileName = NupkgFeedFetcher.NupkgFileName(pkg.Id, pkg.Version);
            var destination = Path.Combine(packageSourceDir, fileName);
            // The destination is the final path in the source directory, the same name the first
            // pass looked for, so a rerun counts this package as already present.
            var fetched = await NupkgFeedFetcher
                .FetchAsync(http, pkg.Id, pkg.Version, destination, feedBaseUrl, anonymousFeedBaseUrl, feedApiKey, pkg.Sha256,
                    onLine: null, ct)
                .ConfigureAwait(false);
            switch (fetched.Status)
            {
                case NupkgFetchStatus.Ok:
                    downloaded++;
                    // Bytes are measured from the file on disk after the fetch; SafeLength gives 0
                    // when it cannot read the file, so the total can undercount but never throws.
                    downloadedBytes += SafeLength(destination);
                    // Throttles progress to every tenth package plus the last one; with 23 missing
                    // packages, lines appear at 10, 20 and 23.
                    if ((downloaded % 10) == 0 || downloaded == missing.Count)
                    {
                        progress?.Report($"  fetched {downloaded}/{missing.Count} package(s) " +
                                         $"({downloadedBytes:N0} bytes)");
                    }

                    break;

                case NupkgFetchStatus.NoCredential:
                    // The private feed is the only remaining source and this installer holds no
                    // read-scope key for it: continuing would produce a clean-looking install that
                    // fails at assembly resolution the first time a service starts.
                    throw new InstallationAbortedException(
                        SetupErrorCode.ManifestInvalid,
                        $"Framework dependency '{pkg.Id}' {pkg.Version} is served only by the private feed " +
                        "and this installer holds no read-scope feed key, so it cannot be downloaded. The " +
                        "framework payload declares its dependencies by identity and carries no bytes for " +
                        $"them, so the install cannot continue: every host resolves its assemblies from " +
                        $"Version/Current/Nugets, and proceeding would produce a clean install that fails " +
                        $"at assembly resolution the first time a service starts. {fetched.Detail}");

                case NupkgFetchStatus.NotFound:
                    throw new InstallationAbortedException(
                        SetupErrorCode.ManifestInvalid,
                        $"Framework dependency '{pkg.Id}' {pkg.Version} is DECLARED by this release's " +
                        "manifest.packages[] but the feed answered 404. The release and the feed disagree — " +
                        "the framework was published without pushing this package — so retrying the install " +
                        $"cannot help; the framework has to be re-published. {fetched.Detail}");

                // Every status other than Ok, NoCredential and NotFound ends up here. All three
                // failure branches throw, so the summary below runs only when every missing
                // package came back Ok.
                default:
                    throw new InstallationAbortedException(
                        SetupErrorCode.ManifestInvalid,
                        $"Framework dependency '{pkg.Id}' {pkg.Version} could not be downloaded: the feed was " +
                        "unreachable or answered a status this installer cannot use. Unlike the two failures " +
                        "above this one is transient — check connectivity to the feed and run the install " +
                        $"again. {fetched.Detail}");
            }
        }

        progress?.Report(
            $"Framework dependencies: {downloaded} package(s) downloaded ({downloadedBytes:N0} bytes), " +
            $"{alreadyPresent} already present. Digests verified against manifest.packages[].");
        return new FeedAcquisitionResult(alreadyPresent, downloaded, downloadedBytes);
    }

    /// <summary>
    /// Size of a downloaded file for the progress line; 0 when the file is missing or unreadable.
    /// </summary>
    private static long SafeLength(string path)
    {
        // Only IO and access errors are turned into 0; any other exception from FileInfo still
        // propagates.
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0L;
        }
        catch (System.IO.IOException)
        {
            return 0L;
        }
        catch (System.UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Builds the parenthesised feed suffix for the "will be fetched" progress line, picking the
    /// anonymous base when no key is set and the keyed base otherwise.
    /// </summary>
    private static string DescribeFeed(string feedBaseUrl, string anonymousFeedBaseUrl, string apiKey)
    {
        // IsNullOrEmpty, not IsNullOrWhiteSpace, so a key of only spaces still selects the keyed
        // feed base.
        var anonymous = string.IsNullOrEmpty(apiKey);
        var explicitBase = NupkgFeedFetcher.ResolvePrivateFeedBase(
            anonymous ? anonymousFeedBaseUrl : feedBaseUrl);
        // When the resolver yields an empty base, the suffix is empty and the progress line simply
        // ends with "from the NuGet feed.".
        if (explicitBase.Length == 0)
        {
            return string.Empty;
        }

        return anonymous
            ? $" (anonymous mount {explicitBase})"
            : $" ({explicitBase})";
    }
}
