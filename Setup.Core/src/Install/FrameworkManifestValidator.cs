/*
 * Loads a framework manifest.json and, when an expected value is given, checks its digest against
 * it. It then parses the manifest and enforces a minimum version and complete package entries.
 * Every rejection is an InstallationAbortedException, so a caller gets either a manifest with a
 * non-null Packages list or an abort.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Setup.Core.Errors;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>Reads a framework manifest.json and refuses one that cannot be trusted to install from.</summary>
internal static class FrameworkManifestValidator
{
    /// <summary>
    /// ManifestInvalid for unreadable JSON, a version below <paramref name="minimumVersion"/>, or a
    /// package without Id, Version or Sha256; Sha256Mismatch when <paramref name="expectedSha256"/>
    /// is given and the file's digest differs.
    /// </summary>
    public static FrameworkPackageManifest LoadAndValidate(
        string path,
        string minimumVersion,
        string? expectedSha256,
        Action<string>? log)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            // Any read failure, not only a missing file, becomes ManifestInvalid, with the cause
            // kept as the inner exception.
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid, $"Framework manifest {path} cannot be read: {ex.Message}", ex);
        }

        // The digest is taken over the raw bytes before parsing, so it covers the file exactly as
        // stored.
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            var actual = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InstallationAbortedException(SetupErrorCode.Sha256Mismatch,
                    $"Framework manifest {path} has SHA-256 {actual}, expected {expectedSha256}.");
        }

        FrameworkPackageManifest? manifest;
        try
        {
            // Deserializing from the byte array reads the file as UTF-8.
            manifest = JsonSerializer.Deserialize<FrameworkPackageManifest>(bytes, SetupJsonOptions.CaseInsensitive);
        }
        catch (JsonException ex)
        {
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid, $"Framework manifest {path} is not valid JSON: {ex.Message}", ex);
        }
        // A document that is the JSON literal null deserializes to null rather than throwing.
        if (manifest is null)
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid, $"Framework manifest {path} is empty.");
        // An explicit null for packages in the JSON overrides the property initializer, so the
        // list is restored here before Count is read.
        manifest.Packages ??= new List<FrameworkManifestNuGetPackage>();

        if (CompareVersions(manifest.Version, minimumVersion) < 0)
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                $"Framework manifest version '{manifest.Version}' is below the minimum {minimumVersion}.");

        // Trim drops the trailing space when Version is blank; for example, Id A with no version
        // is listed as 'A'.
        var incomplete = manifest.Packages
            .Where(p => string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Version) || string.IsNullOrWhiteSpace(p.Sha256))
            .Select(p => $"'{p.Id}' {p.Version}".Trim())
            .ToList();
        if (incomplete.Count > 0)
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                $"Framework manifest {path} declares package(s) without Id, Version or Sha256: {string.Join(", ", incomplete)}.");

        log?.Invoke($"Framework manifest {manifest.Version}: {manifest.Packages.Count} package(s) declared.");
        return manifest;
    }

    /// <summary>Compares "v1.2.3"-style versions numerically; an unreadable version sorts lowest.</summary>
    internal static int CompareVersions(string? left, string? right)
    {
        // Version.TryParse needs at least two components, so a bare major such as v2 is read as
        // 2.0. A suffix such as 1.2.3-beta fails to parse and yields null.
        static Version? Parse(string? value)
        {
            var text = (value ?? string.Empty).Trim().TrimStart('v', 'V');
            if (!text.Contains('.')) text += ".0";
            return Version.TryParse(text, out var parsed) ? parsed : null;
        }

        var l = Parse(left);
        var r = Parse(right);
        // Unreadable versions compare equal to each other and below any readable one. A manifest
        // version of abc against a minimum of 1.0 gives -1 and is rejected, while an unreadable
        // minimum lets any readable manifest version pass.
        if (l is null || r is null)
            return (l is null ? 0 : 1) - (r is null ? 0 : 1);
        // System.Version treats a missing component as lower than zero, so 1.0 sorts below 1.0.0.
        return l.CompareTo(r);
    }
}
