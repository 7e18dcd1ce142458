/*
 * Outcomes an authentication call can report. Success is pinned to zero, so a default-initialized
 * value reads as success.
 */
namespace VelteDor.Auth.Services;

public enum AuthResultType
{
    Success = 0,
    InvalidUsername,
    InvalidEmail,
    InvalidPassword,
    UsernameTaken,
    EmailTaken,
    InvalidCredentials,
    AccountDisabled,
    AccountBanned,
    RateLimited,
    SessionExpired,
    SessionRevoked,
    EmailNotVerified,
    PendingVerification,
    InternalError,
}
