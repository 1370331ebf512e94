namespace Setup.Core.Services.Idm;

/// <summary>
/// Outcome of an IDM sign-in: the tokens and the email (or subject) claim on success,
/// or an error message on failure.
/// </summary>
public sealed record IdmLoginResult(bool Success, string AccessToken, string? RefreshToken, string? Email, string? Error);
