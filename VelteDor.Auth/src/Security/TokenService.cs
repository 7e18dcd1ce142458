/*
 * Issues and checks signed JWT access tokens and produces opaque refresh tokens. Signing runs in
 * one of two modes: HMAC-SHA256 with a shared secret (the public constructor), or RSA-SHA256
 * through ForKeyPair. In RSA mode a missing private key leaves a verify-only instance, and an
 * optional shared secret is kept as a second, legacy validation key. FromConfiguration picks the
 * mode from deployment settings read through ReadPem. ValidateAccessToken is the core check;
 * ValidateAccessPass, ValidateAccountLevel and ValidateAccessTokenLegacy call it first.
 * IsExpiredButAuthentic repeats its primary-then-legacy attempt with the lifetime check off.
 * Refresh tokens are random bytes, and their SHA-256 hash is the value meant for storage.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using VelteDor.Shared.Protocol;

namespace VelteDor.Auth.Security;
 
public class TokenService
{
    /// <summary>
    /// Null when the instance came from ForKeyPair without a private key. The RSA constructor
    /// assigns it with the null-forgiving operator, so the non-nullable type does not guarantee a
    /// value. CanIssueTokens and IssueAccessToken both test it.
    /// </summary>
    private readonly SecurityKey _signingKey;
    /// <summary>
    /// In HMAC mode this is the same SymmetricSecurityKey object as _signingKey; in RSA mode it is
    /// the public key.
    /// </summary>
    private readonly SecurityKey _validationKey;
    private readonly string _algorithm;
 
    /// <summary>
    /// Both legacy fields are set together or not at all. Only the RSA constructor sets them, and
    /// validation tries them only after the primary key has failed.
    /// </summary>
    private readonly SecurityKey? _legacyValidationKey;
    private readonly string? _legacyAlgorithm;

    private readonly string _issuer;
    private readonly string _audience;
    private readonly int _accessTokenExpiryMinutes;
    private readonly int _refreshTokenExpiryDays;

    public const string DefaultIssuer = "VelteDor";
    public const string DefaultAudience = "VelteDor";
 
    public TokenService(string jwtSecret, string issuer = DefaultIssuer, string audience = DefaultAudience,
                        int accessTokenExpiryMinutes = 15, int refreshTokenExpiryDays = 365)
    {
        // Length counts UTF-16 chars, not bytes: 32 ASCII chars give a 256-bit HMAC key after
        // UTF-8 encoding, and non-ASCII chars add more bytes. A null secret throws
        // NullReferenceException here rather than ArgumentException.
        if (jwtSecret.Length < 32)
            throw new ArgumentException("JWT secret must be at least 32 characters", nameof(jwtSecret));
 
        // One shared secret, used to both sign and check tokens. Anyone holding it can also issue them;
        // putting a public key in the service instead removes that.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSecret));
        _signingKey              = key;
        _validationKey           = key;
        _algorithm               = SecurityAlgorithms.HmacSha256;
        _legacyValidationKey     = null;
        _legacyAlgorithm         = null;
        _issuer                  = issuer;
        _audience                = audience;
        _accessTokenExpiryMinutes   = accessTokenExpiryMinutes;
        _refreshTokenExpiryDays     = refreshTokenExpiryDays;
    }

    private TokenService(RsaSecurityKey? privateKey, RsaSecurityKey publicKey, string? keyId,
                         string issuer, string audience, int accessTokenExpiryMinutes,
                         int refreshTokenExpiryDays, string? legacySecret = null)
    {
        // A non-blank key id is written onto both RSA keys, so tokens signed with the private key
        // carry it as their kid header value.
        if (!string.IsNullOrWhiteSpace(keyId))
        {
            publicKey.KeyId = keyId;
            if (privateKey != null) privateKey.KeyId = keyId;
        }
 
        _signingKey              = privateKey!;
        _validationKey           = publicKey;
        _algorithm               = SecurityAlgorithms.RsaSha256;

        // Unlike the public constructor, this path ignores a legacy secret shorter than 32 chars
        // without raising an error. A 20-char secret leaves both legacy fields null, and
        // HMAC-signed tokens then fail validation.
        if (!string.IsNullOrWhiteSpace(legacySecret) && legacySecret.Length >= 32)
        {
            _legacyValidationKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(legacySecret));
            _legacyAlgorithm     = SecurityAlgorithms.HmacSha256;
        }

        _issuer                  = issuer;
        _audience                = audience;
        _accessTokenExpiryMinutes   = accessTokenExpiryMinutes;
        _refreshTokenExpiryDays     = refreshTokenExpiryDays;
    }

    public bool CanIssueTokens => _signingKey != null;
    public bool IsAsymmetric    => _algorithm == SecurityAlgorithms.RsaSha256;

    public static TokenService FromConfiguration(string issuer = DefaultIssuer,
                                                 string audience = DefaultAudience,
                                                 int accessTokenExpiryMinutes = 15,
                                                 int refreshTokenExpiryDays   = 365)
    {
        // A public key takes precedence: it is the signal that this project is
        // moving to digital signatures, with JWT_SECRET kept around only as the
        // legacy key that tokens issued before the switch can still be checked
        // against until they expire.
        var publicPem = ReadPem("JWT_PUBLIC_KEY_PEM", "JWT_PUBLIC_KEY_FILE");
        // An unset or whitespace-only PEM falls through to the shared-secret path. In the key-pair
        // path the private key and JWT_SECRET are read with Get, so either may be absent. No
        // private key gives a verify-only service, and no secret gives no legacy key.
        if (!string.IsNullOrWhiteSpace(publicPem))
        {
            return ForKeyPair(
                publicPem:            publicPem,
                privatePem:           ReadPem("JWT_PRIVATE_KEY_PEM", "JWT_PRIVATE_KEY_FILE"),
                keyId:                Configuration.DeploymentConfig.Get("JWT_KEY_ID"),
                issuer:               issuer,
                audience:             audience,
                accessTokenExpiryMinutes: accessTokenExpiryMinutes,
                refreshTokenExpiryDays:   refreshTokenExpiryDays,
                legacySecret:         Configuration.DeploymentConfig.Get("JWT_SECRET"));
        }
 
        // Every service gets the same string, so any one of them can check a token
        return new TokenService(
            Configuration.DeploymentConfig.Require(
                "JWT_SECRET",
                "the key used to sign and verify login tokens (at least 32 characters). "
              + "To move to key-pair signing instead, set JWT_PUBLIC_KEY_FILE"),
            issuer, audience, accessTokenExpiryMinutes, refreshTokenExpiryDays);
    }
 
    /// <summary>
    /// ImportFromPem throws on malformed or non-RSA PEM text, so a bad key fails here rather than
    /// at the first validation. The RSA objects stay held by their security keys for the life of
    /// the service.
    /// </summary>
    public static TokenService ForKeyPair(string publicPem, string? privatePem = null,
                                          string? keyId = null,
                                          string issuer = DefaultIssuer, string audience = DefaultAudience,
                                          int accessTokenExpiryMinutes = 15, int refreshTokenExpiryDays = 365,
                                          string? legacySecret = null)
    {
        var publicKey = System.Security.Cryptography.RSA.Create();
        publicKey.ImportFromPem(publicPem);

        RsaSecurityKey? privateKey = null;
        if (!string.IsNullOrWhiteSpace(privatePem))
        {
            var rsaPrivate = System.Security.Cryptography.RSA.Create();
            rsaPrivate.ImportFromPem(privatePem);
            privateKey = new RsaSecurityKey(rsaPrivate);
        }
        return new TokenService(privateKey, new RsaSecurityKey(publicKey), keyId,
                                issuer, audience, accessTokenExpiryMinutes, refreshTokenExpiryDays,
                                legacySecret);
    }
    /// <summary>
    /// The inline setting wins over the file setting. In inline values the two-character sequence
    /// backslash-n becomes a real newline, so a multi-line PEM can be stored as one line; file
    /// contents are returned untouched. An unset file setting yields null, and a set path that does
    /// not exist throws ConfigurationMissingException.
    /// </summary>
    private static string? ReadPem(string inlineKey, string fileKey)
    {
        var inline = Configuration.DeploymentConfig.Get(inlineKey);
        if (!string.IsNullOrWhiteSpace(inline)) return inline.Replace("\\n", "\n");
 
        var path = Configuration.DeploymentConfig.Get(fileKey);
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!System.IO.File.Exists(path))
            throw new Configuration.ConfigurationMissingException(
                $"{fileKey} points at '{path}', which does not exist.");
        return System.IO.File.ReadAllText(path);
    }

    /// <summary>Issue a short-lived JWT access token</summary>
    public string IssueAccessToken(Guid accountId, string username,
                                    UserRole role, long passwordVersionUnix,
                                    bool hasAccessPass = false, int accountLevel = 1)
    {
        if (_signingKey == null)
            throw new InvalidOperationException(
                "This process is configured to verify tokens only and holds no signing key. "
              + "Issuing tokens requires JWT_PRIVATE_KEY_PEM or JWT_PRIVATE_KEY_FILE.");

        var key = new SigningCredentials(_signingKey, _algorithm);
        // role is the enum's integer value as text, and pwd_at is the caller's password-version
        // number. jti is new on every call, so two tokens issued in the same second still differ.
        // iat is whole Unix seconds.
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub,  accountId.ToString()),
            new(JwtRegisteredClaimNames.Name, username),
            new("role",                        ((int)role).ToString()),
            new("pwd_at",                      passwordVersionUnix.ToString(),
                ClaimValueTypes.Integer64),
            new(JwtRegisteredClaimNames.Jti,  Guid.NewGuid().ToString()),
            new(JwtRegisteredClaimNames.Iat,  DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ClaimValueTypes.Integer64)
        };
        // The ap claim is added only when true; ValidateAccessPass reads its absence as no pass.
        if (hasAccessPass) claims.Add(new Claim("ap", "1"));
        claims.Add(new Claim("lvl", Identity.AccountLevels.Normalize(accountLevel)
                                        .ToString(), ClaimValueTypes.Integer32));

        // Expiry is now plus _accessTokenExpiryMinutes. With the default 15, a token issued at
        // minute 0 is accepted until minute 16, because validation allows one minute of clock
        // skew.
        var token = new JwtSecurityToken(
            issuer: _issuer,
            audience: _audience,
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(_accessTokenExpiryMinutes),
            signingCredentials: key);
 
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
 
    /// <summary>Validate a JWT and extract claims. Returns null if invalid.</summary>
    public (Guid AccountId, UserRole Role, long PasswordVersionUnix,
            DateTime? IssuedAtUtc, string Username)? ValidateAccessToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
 
        try
        {
            var handler = new JwtSecurityTokenHandler();
            // Without clearing the map, the handler would rename sub, name and role to the long
            // ClaimTypes URIs. The lookups below still fall back to those URI names.
            handler.InboundClaimTypeMap.Clear(); // keep original claim names
            System.Security.Claims.ClaimsPrincipal principal;
            try
            {
                principal = handler.ValidateToken(token,
                    BuildValidationParameters(_validationKey, _algorithm), out _);
            }
            catch when (_legacyValidationKey != null && _legacyAlgorithm != null)
            {
                principal = handler.ValidateToken(token,
                    BuildValidationParameters(_legacyValidationKey, _legacyAlgorithm), out _);
            }

            var subClaim  = principal.FindFirst(JwtRegisteredClaimNames.Sub)
                         ?? principal.FindFirst(ClaimTypes.NameIdentifier);
            var roleClaim = principal.FindFirst("role")
                         ?? principal.FindFirst(ClaimTypes.Role);
            var nameClaim = principal.FindFirst(JwtRegisteredClaimNames.Name)
                         ?? principal.FindFirst(ClaimTypes.Name);
 
            // A missing or non-numeric role falls back to Player. A parsed integer is cast as-is,
            // even when no UserRole member has that value.
            var role = UserRole.Player;
            if (roleClaim != null && int.TryParse(roleClaim.Value, out var roleInt))
                role = (UserRole)roleInt;
 
            // Gives -1 when pwd_at is missing or not a valid long.
            var pwdVersion = TryReadLongClaim(principal, "pwd_at");

            // When the token was issued, read from the token itself
            DateTime? issuedAt = null;
            var iatClaim = principal.FindFirst(JwtRegisteredClaimNames.Iat);
            // A missing or unparseable iat gives a null IssuedAtUtc rather than failing the token.
            if (iatClaim != null && long.TryParse(iatClaim.Value, out var iatUnix))
                issuedAt = DateTimeOffset.FromUnixTimeSeconds(iatUnix).UtcDateTime;

            var username = nameClaim?.Value ?? string.Empty;
 
            // A token that passed the signature check still returns null when sub is absent or is
            // not a GUID.
            return subClaim != null && Guid.TryParse(subClaim.Value, out var accountId)
                ? (accountId, role, pwdVersion, issuedAt, username)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the token checks out as one we issued but its expiry has passed.
    /// A token that is forged still fails.
    /// </summary>
    public bool IsExpiredButAuthentic(string token)
    {
        // Makes the same primary-then-legacy attempt as ValidateAccessToken, but with the lifetime
        // check off, so signature, issuer, audience and algorithm still have to pass. The expiry
        // comparison afterwards uses no clock skew. A token that expired 30 seconds ago therefore
        // returns true here, while ValidateAccessToken, allowing one minute, still accepts it.
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            var handler = new JwtSecurityTokenHandler();
            handler.InboundClaimTypeMap.Clear();
            SecurityToken validated;
            try
            {
                handler.ValidateToken(token,
                    IgnoringLifetime(BuildValidationParameters(_validationKey, _algorithm)), out validated);
            }
            catch when (_legacyValidationKey != null && _legacyAlgorithm != null)
            {
                handler.ValidateToken(token,
                    IgnoringLifetime(BuildValidationParameters(_legacyValidationKey, _legacyAlgorithm)),
                    out validated);
            }

            // A token without an expiry does not count as "expired"
            return validated.ValidTo != DateTime.MinValue && validated.ValidTo < DateTime.UtcNow;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Changes and returns its argument. That change does not reach other checks only because
    /// BuildValidationParameters returns a new object on every call.
    /// </summary>
    private static TokenValidationParameters IgnoringLifetime(TokenValidationParameters parameters)
    {
        parameters.ValidateLifetime = false;
        return parameters;
    }

    /// <summary>
    /// Validate an access token and report whether it carries a live access pass.
    /// The entitlement is part of the token itself, so there is no database
    /// lookup here.
    /// </summary>
    public (Guid AccountId, string Username, bool HasAccessPass)? ValidateAccessPass(string token)
    {
        // The access-pass flag is not in ValidateAccessToken's result. So after that full check,
        // the token is parsed again without validation just to read ap, and only the exact value 1
        // counts.
        var base_ = ValidateAccessToken(token);
        if (base_ is null) return null;

        var hasPass = false;
        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (handler.CanReadToken(token))
            {
                var claim = handler.ReadJwtToken(token).Claims
                                   .FirstOrDefault(c => c.Type == "ap");
                hasPass = claim?.Value == "1";
            }
        }
        catch { /* unreadable claims: treat as no pass */ }

        return (base_.Value.AccountId, base_.Value.Username, hasPass);
    }

    /// <summary>
    /// The account level the token was issued with; null when the token is
    /// invalid, 1 when it carries none.
    /// </summary>
    public int? ValidateAccountLevel(string token)
    {
        // Returns null for a token ValidateAccessToken rejects, and the normalized lvl when it
        // parses as an int. It returns 1 when the claim is missing or unparseable, or when the
        // re-read throws.
        if (ValidateAccessToken(token) is null) return null;
        try
        {
            var handler = new JwtSecurityTokenHandler();
            if (handler.CanReadToken(token))
            {
                var claim = handler.ReadJwtToken(token).Claims
                                   .FirstOrDefault(c => c.Type == "lvl");
                if (claim != null && int.TryParse(claim.Value, out var lvl))
                    return Identity.AccountLevels.Normalize(lvl);
            }
        }
        catch { }
        return 1;
    }
    
    /// <summary>
    /// Builds a new parameter set on each call. ValidAlgorithms holds only the algorithm paired
    /// with the key, so an HMAC token never verifies against the RSA parameters and needs the
    /// legacy attempt.
    /// </summary>
    private TokenValidationParameters BuildValidationParameters(SecurityKey key, string algorithm)
        => new()
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey         = key,
            ValidAlgorithms          = new[] { algorithm },
            ValidateIssuer           = true,
            ValidIssuer              = _issuer,
            ValidateAudience         = true,
            ValidAudience            = _audience,
            ValidateLifetime         = true,
            ClockSkew                = TimeSpan.FromMinutes(1)
        };
    
    private static long TryReadLongClaim(ClaimsPrincipal principal, string claimType)
    {
        var raw = principal.FindFirst(claimType)?.Value;
        return long.TryParse(raw, out var v) ? v : -1L;
    }
 
    /// <summary>Validate a JWT and extract claims. Returns null if invalid.</summary>
    public (Guid AccountId, UserRole Role)? ValidateAccessTokenLegacy(string token)
    {
        var result = ValidateAccessToken(token);
        return result == null ? null : (result.Value.AccountId, result.Value.Role);
    }
 
    /// <summary>Generate a new opaque refresh token with its expiry.</summary>
    public (string RawToken, string HashToken, DateTime ExpiresAt) GenerateRefreshToken()
    {
        // 32 random bytes encode to a 44-character Base64 string: 11 groups of 4 chars, ending in
        // one padding char. The hash is taken over that string's UTF-8 text. HashRefreshToken gets
        // the same input when a client later presents the raw token, so the two hashes match.
        var rawBytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var rawToken = Convert.ToBase64String(rawBytes);
        var hashToken = HashRefreshToken(rawToken);
        var expiresAt = DateTime.UtcNow.AddDays(_refreshTokenExpiryDays);
        return (rawToken, hashToken, expiresAt);
    }
 
    /// <summary>SHA-256 hash a raw refresh token for safe DB storage.</summary>
    public string HashRefreshToken(string rawToken)
    {
        // Unsalted and deterministic, so the same raw token always maps to the same 44-character
        // Base64 hash and can be found by an equality lookup.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(rawToken));
        return Convert.ToBase64String(bytes);
    }
 
    /// <summary>Expiry in seconds (for response payload).</summary>
    public int GetAccessTokenExpirySeconds() => _accessTokenExpiryMinutes * 60;
}
