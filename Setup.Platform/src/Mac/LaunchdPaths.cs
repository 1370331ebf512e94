namespace Setup.Platform.Mac;

/// <summary>Where a launchd daemon's plist lives and how launchctl names it.</summary>
public static class LaunchdPaths
{
    public static string PlistPath(string label) => $"/Library/LaunchDaemons/{label}.plist";

    public static string SystemTarget(string label) => $"system/{label}";
}
