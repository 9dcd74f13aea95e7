/*
 * Carries the outcome of an authentication attempt; the two factories set Session on success, or
 * ErrorCode on failure, leaving the other null.
 */
namespace RenriDex.Core.Models;

public sealed record AuthenticationResult(
    bool Succeeded,
    AuthSession? Session,
    string? ErrorCode,
    string? Message)
{
    public static AuthenticationResult Success(AuthSession session, string? message = null)
        => new(true, session, null, message);

    public static AuthenticationResult Failure(string code, string message)
        => new(false, null, code, message);
}
