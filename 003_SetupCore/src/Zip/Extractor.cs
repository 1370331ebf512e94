using System.IO.Compression;

namespace Setup.Core.Install.Zip;

/// <summary>Unpacks zip archives (payload.zip, .crpck and .nupkg files alike).</summary>
internal static class Extractor
{
    /// <summary>
    /// Extracts every entry of <paramref name="zipPath"/> under <paramref name="destination"/>.
    /// An entry whose path would land outside it ("../x", an absolute name) is refused before
    /// anything is written for it.
    /// </summary>
    public static void ExtractZip(string zipPath, string destination, bool overwrite)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var target = ResolveInside(destination, entry.FullName);
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite);
        }
    }

    /// <summary>The full path of <paramref name="relative"/> under <paramref name="root"/>; throws when it leaves root.</summary>
    public static string ResolveInside(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('\\', '/')));
        var prefix = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.Ordinal) && full != fullRoot)
            throw new IOException($"Refusing '{relative}': it would land outside {fullRoot}.");
        return full;
    }
}
