/*
 * Defines the authentication wire messages: login, username check, registration, confirmation by
 * email and code, token refresh, and the success or failure replies. Request strings default to
 * empty, while the success replies return tokens with a lifetime in seconds, plus an account Guid
 * on login. Every class uses integer Key attributes, so MessagePack writes fields by position and
 * renumbering a key breaks compatibility with peers.
 */
using MessagePack;
using System;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>불변 (APPEND ONLY) — 키 중복 방지</summary>
[MessagePackObject]
public class LoginRequest
{
    [Key(0)] public string Username { get; set; } = string.Empty;
    [Key(1)] public string Password { get; set; } = string.Empty;
}

[MessagePackObject]
public class CheckUsernameRequest
{
    [Key(0)] public string Username { get; set; } = string.Empty;
}

[MessagePackObject]
public class CheckUsernameResponse
{
    [Key(0)] public bool Exists { get; set; }
    [Key(1)] public bool CanRegister { get; set; }
    /// <summary>
    /// Message has no initializer, so unlike the other strings here it can arrive as null.
    /// </summary>
    [Key(2)] public string Message { get; set; }
}

[MessagePackObject]
public class RegisterRequest
{
    [Key(0)] public string Username { get; set; } = string.Empty;
    [Key(1)] public string Email { get; set; } = string.Empty;
    [Key(2)] public string Password { get; set; } = string.Empty;
}

[MessagePackObject]
public class RegisterConfirmRequest
{
    [Key(0)] public string Email { get; set; } = string.Empty;
    [Key(1)] public string Code { get; set; } = string.Empty;
}

[MessagePackObject]
public class AuthSuccess
{
    [Key(0)] public Guid AccountId { get; set; }
    [Key(1)] public string AccessToken { get; set; } = string.Empty;
    [Key(2)] public string RefreshToken { get; set; } = string.Empty;
    /// <summary>
    /// ExpiresInSeconds is a duration, not a timestamp; 3600 means one hour.
    /// </summary>
    [Key(3)] public int ExpiresInSeconds { get; set; }
}

[MessagePackObject]
public class AuthFailure
{
    [Key(0)] public string ReasonCode { get; set; } = string.Empty;
    [Key(1)] public string Message { get; set; } = string.Empty;
}

[MessagePackObject]
public class RefreshRequest
{
    [Key(0)] public string RefreshToken { get; set; } = string.Empty;
}

[MessagePackObject]
public class RefreshSuccess
{
    [Key(0)] public string AccessToken { get; set; } = string.Empty;
    [Key(1)] public string RefreshToken { get; set; } = string.Empty;
    [Key(2)] public int ExpiresInSeconds { get; set; }
}
