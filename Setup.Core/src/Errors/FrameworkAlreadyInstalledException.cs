namespace Setup.Core.Errors;

/// <summary>
/// The framework version being installed is already in place; the window asks whether to
/// overwrite it, pick another directory or cancel.
/// </summary>
public sealed class FrameworkAlreadyInstalledException : Exception
{
    public FrameworkAlreadyInstalledException(string version, string installPath)
        : base($"Framework {version} is already installed at {installPath}.")
    {
        Version = version;
        InstallPath = installPath;
    }

    public string Version { get; }

    public string InstallPath { get; }
}
