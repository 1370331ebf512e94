namespace Setup.Core.Input;

/// <summary>Where the install's inputs come from, and the defaults that source fills in.</summary>
public interface IInstallInputSource
{
    string DefaultInstallDir { get; }
}

/// <summary>The wizard: its install directory default is the platform's.</summary>
public sealed class WizardInputSource : IInstallInputSource
{
    public string DefaultInstallDir => OperatingSystem.IsWindows() ? @"C:\Lorsalin" : "/opt/lorsalin";
}
