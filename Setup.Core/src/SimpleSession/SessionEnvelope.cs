namespace Setup.Core.Session.SimpleSession;

/// <summary>Registered in SetupJsonContext; nothing in Setup reads or writes its fields yet.</summary>
public sealed class SessionEnvelope
{
}
