namespace Setup.Core.Net;

/// <summary>A downloaded file's SHA-256 is not the one the store announced.</summary>
public sealed class PayloadCorruptException : Exception
{
    public PayloadCorruptException(string message) : base(message)
    {
    }
}
