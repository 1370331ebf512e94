namespace Setup.Core.Errors;

/// <summary>Why an install was aborted.</summary>
public enum SetupErrorCode
{
    /// <summary>A payload, manifest or store answer could not be used.</summary>
    ManifestInvalid,

    /// <summary>A downloaded or shipped file does not match its declared SHA-256.</summary>
    Sha256Mismatch,
}
