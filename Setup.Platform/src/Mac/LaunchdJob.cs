namespace Setup.Platform.Mac;

/// <summary>
/// One launchd daemon as <see cref="LaunchdRegistrar.BuildJob"/> describes it and
/// <see cref="LaunchdPlistWriter"/> writes it. Null or empty optional values are left out of the plist.
/// </summary>
public sealed record LaunchdJob(
    string Label,
    string[] ProgramArguments,
    string? WorkingDirectory,
    string? UserName,
    string? GroupName,
    IReadOnlyList<KeyValuePair<string, string>> EnvironmentVariables,
    string StdoutPath,
    string StderrPath,
    int ExitTimeOut,
    bool RunAtLoad,
    bool KeepAliveOnFailure);
