namespace Setup.Core.Install;

/// <summary>Folder moves and clean-ups of the install and its staging areas.</summary>
internal static class InstallSwapHelper
{
    /// <summary>Deletes the folder and everything in it; a missing folder or an error is ignored.</summary>
    public static void TryDeleteDirectory(string? dir)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch
        {
            // A leftover folder is only clutter; the install's outcome does not depend on it.
        }
    }

    /// <summary>Copies the tree under <paramref name="source"/> into <paramref name="target"/>, overwriting files.</summary>
    public static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            File.Copy(file, destination, overwrite: true);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(destination, File.GetUnixFileMode(file));
        }
    }
}
