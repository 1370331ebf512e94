using System.Net.Http;
using System.Security.Cryptography;
using Setup.Core.Errors;

namespace Setup.Core.Net;

/// <summary>
/// Downloads one file to a temporary name beside its destination, checks its SHA-256 and only
/// then moves it into place, so a failed or corrupt download never stands at the final path.
/// </summary>
public sealed class Downloader
{
    private const string InstallerUserAgent = "Lorsalin-Setup/1.0";

    private readonly HttpClient _http;
    private readonly string _bearerToken;

    public Downloader(HttpClient http, string bearerToken = "")
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Null becomes empty, and an empty or whitespace token sends no Authorization header.
        _bearerToken = bearerToken ?? string.Empty;
    }

    /// <summary>
    /// Throws <see cref="PayloadCorruptException"/> on a digest mismatch and
    /// <see cref="InstallationAbortedException"/> when the server does not answer with success.
    /// </summary>
    public async Task DownloadAndVerifyAsync(
        Uri uri,
        string destPath,
        string expectedSha256,
        string? fileNameHint = null,
        CancellationToken ct = default)
    {
        var name = string.IsNullOrWhiteSpace(fileNameHint) ? Path.GetFileName(destPath) : fileNameHint;
        var directory = Path.GetDirectoryName(Path.GetFullPath(destPath))!;
        Directory.CreateDirectory(directory);
        // The temp file sits in the destination's own directory, so the final move stays on one
        // volume, and the GUID keeps parallel downloads of the same file apart.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(destPath)}.{Guid.NewGuid():N}.part");

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation("User-Agent", InstallerUserAgent);
        if (!string.IsNullOrWhiteSpace(_bearerToken))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _bearerToken);

        try
        {
            string actual;
            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory.
            using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                {
                    throw new InstallationAbortedException(
                        SetupErrorCode.ManifestInvalid,
                        $"Download of {name} failed: HTTP {(int)resp.StatusCode} at {uri}");
                }

                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var file = File.Create(tempPath);
                // The hash covers exactly the bytes written, so the file never has to be read
                // back.
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                actual = Convert.ToHexString(sha.GetHashAndReset());
            }

            // The using block above has closed the temp file by now, so the move below sees a
            // complete, released file. The hex from ToHexString is uppercase, hence the
            // case-insensitive compare.
            if (!string.Equals(actual, (expectedSha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                throw new PayloadCorruptException($"{name}: expected SHA-256 {expectedSha256}, got {actual}.");

            File.Move(tempPath, destPath, overwrite: true);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is wrapped here; cancellation and HttpClient timeouts
            // propagate as they are.
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid, $"Download of {name} failed: {ex.Message}", ex);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes partial
            // or rejected downloads.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
