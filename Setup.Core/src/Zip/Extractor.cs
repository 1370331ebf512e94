using System.IO.Compression;

namespace Setup.Core.Install.Zip;

/// <summary>Unpacks zip archives (payload.zip, .crpck and .nupkg files alike).</summary>
internal static class Extractor
{
    /// <summary>Extracts every entry of <paramref name="zipPath"/> under <paramref name="destination"/>.</summary>
    public static void ExtractZip(string zipPath, string destination, bool overwrite) =>
        ZipFile.ExtractToDirectory(zipPath, destination, overwrite);
}
