namespace Setup.Core.Errors;

/// <summary>The install stopped; <see cref="Code"/> says why and the message what to do.</summary>
public sealed class InstallationAbortedException : Exception
{
    public InstallationAbortedException(SetupErrorCode code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public SetupErrorCode Code { get; }
}
