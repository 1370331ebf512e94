namespace Setup.Core.Input;

/// <summary>One rejected field: its InstallationOptions property name, a code and a message.</summary>
public sealed record InstallInputError(string Field, string Code, string Message);
