/*
 * Turns a signed login token into a PlayerIdentity, or null when the token does not pass. The two
 * factories build one fixed set of validation parameters from an RSA public key in PEM form, given
 * directly or found through environment variables, and each instance holds only those parameters.
 * Validate checks the signature, issuer, audience and lifetime, then reads the subject, name,
 * access-pass, role and level claims. ValidateIssuedWithin also requires a recent issuance time,
 * and ValidateAuthorizationHeader strips an optional Bearer prefix before calling Validate.
 */
using System;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Cryptography;

namespace VelteDor.Identity;

public sealed class PlayerTokenValidator
{
    /// <summary>
    /// Shared by every validation call; ValidateIssuedWithin works on a clone so this copy keeps
    /// its lifetime check.
    /// </summary>
    private readonly TokenValidationParameters _parameters;
    public const string DefaultIssuer = "VelteDor";
    public const string DefaultAudience = "VelteDor";

    /// <summary>
    /// Private, so instances come only from the two factories below.
    /// </summary>
    private PlayerTokenValidator(TokenValidationParameters parameters) => _parameters = parameters;

    public static PlayerTokenValidator FromPublicKeyPem(string publicPem, string issuer = DefaultIssuer, string audience = DefaultAudience)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(publicPem);
        // Only RS256 signatures are accepted, so a token signed another way fails even with the
        // right key. The one-minute skew lets a token that expired 30 seconds ago still pass.
        var parameters = new TokenValidationParameters()
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new RsaSecurityKey(rsa),
            ValidAlgorithms = new[] { SecurityAlgorithms.RsaSha256 },
            ValidateIssuer = true,
            ValidIssuer = issuer,
            ValidateAudience = true,
            ValidAudience = audience,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(1),
        };
        return new PlayerTokenValidator(parameters);
    }

    public static PlayerTokenValidator FromEnvironment(string issuer = DefaultIssuer, string audience = DefaultAudience)
    {
        // PEM text in this variable wins; the file path is read only when it is empty or
        // whitespace, and a path to a missing file falls through to the throw.
        string? publicPem = Environment.GetEnvironmentVariable("JWT_PUBLIC_KEY_PEM");
        if (string.IsNullOrWhiteSpace(publicPem))
        {
            string? publicKeyFile = Environment.GetEnvironmentVariable("JWT_PUBLIC_KEY_FILE");
            if (!string.IsNullOrWhiteSpace(publicKeyFile) && File.Exists(publicKeyFile))
            {
                publicPem = File.ReadAllText(publicKeyFile);
            }
        }
        if (string.IsNullOrWhiteSpace(publicPem))
        {
            throw new InvalidOperationException(
                "Missing required setting 'JWT_PUBLIC_KEY_FILE' (or 'JWT_PUBLIC_KEY_PEM'): the public half of the key that signs login tokens. Without it this service cannot tell who a request is from. It is safe to ship - it cannot sign anything.");
        }
        return FromPublicKeyPem(publicPem, issuer, audience);
    }

    public PlayerIdentity? Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        try
        {
            var handler = new JwtSecurityTokenHandler();
            // Clearing the map keeps claim names as the token spells them, so the short names such
            // as "sub" and "role" are found; the ClaimTypes lookups cover mapped names.
            handler.InboundClaimTypeMap.Clear();
            var principal = handler.ValidateToken(token, _parameters, out _);
            var subject = principal.FindFirst("sub") ?? principal.FindFirst(ClaimTypes.NameIdentifier);
            // A valid token whose subject is missing or not a Guid still yields null.
            if (subject is null || !Guid.TryParse(subject.Value, out var accountId))
            {
                return null;
            }
            var nameClaim = principal.FindFirst("name") ?? principal.FindFirst(ClaimTypes.Name);
            // Only the exact value "1" grants the pass; "true" or "01" give false.
            var accessPass = principal.FindFirst("ap")?.Value == "1";
            int roleValue = 0;
            var roleClaim = principal.FindFirst("role") ?? principal.FindFirst(ClaimTypes.Role);
            // A missing or non-numeric role stays 0.
            if (roleClaim is not null && int.TryParse(roleClaim.Value, out var parsedRole))
            {
                roleValue = parsedRole;
            }
            return new PlayerIdentity(accountId, nameClaim?.Value ?? string.Empty, accessPass, roleValue, LevelOf(principal));
        }
        catch
        {
            // Any validation failure, such as a bad signature, expiry, wrong issuer or malformed
            // text, returns null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Validates a token and requires it to have been issued within <paramref name="maxAge"/>,
    /// regardless of the token's own lifetime.
    /// </summary>
    public PlayerIdentity? ValidateIssuedWithin(string? token, TimeSpan maxAge)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }
        try
        {
            var handler = new JwtSecurityTokenHandler();
            handler.InboundClaimTypeMap.Clear();

            // Verify signature, issuer and audience, but defer the lifetime check so we can
            // apply the stricter issuance window below.
            var without = _parameters.Clone();
            without.ValidateLifetime = false;
            var principal = handler.ValidateToken(token, without, out var validated);

            DateTime issuedAtUtc;
            var iatClaim = principal.FindFirst("iat");
            // "iat" is read as Unix seconds; without it the not-before time is used, and a token
            // with neither is rejected.
            if (iatClaim is not null && long.TryParse(iatClaim.Value, out var iat))
            {
                issuedAtUtc = DateTimeOffset.FromUnixTimeSeconds(iat).UtcDateTime;
            }
            else if (validated.ValidFrom > DateTime.MinValue)
            {
                issuedAtUtc = validated.ValidFrom.ToUniversalTime();
            }
            else
            {
                return null;
            }
            var age = DateTime.UtcNow - issuedAtUtc;
            // With maxAge of 5 minutes, a token issued 6 minutes ago is rejected; one stamped 30
            // seconds in the future passes under the one-minute skew, but 2 minutes ahead is
            // rejected.
            if (age > maxAge || age < -TimeSpan.FromMinutes(1))
            {
                return null;
            }
            // The deferred expiry check now runs with the shared parameters; a failure throws and
            // is returned as null by the catch.
            Validators.ValidateLifetime(validated.ValidFrom, validated.ValidTo, validated, _parameters);
            return ReadIdentity(principal);
        }
        catch { return null; }
    }

    /// <summary>
    /// The account's access level off a verified token's claims. A token without one is the
    /// unlicensed tier.
    /// </summary>
    private static int LevelOf(ClaimsPrincipal principal)
    {
        var raw = principal.FindFirst(AccountLevels.ClaimType)?.Value;
        // "2" gives 2, "0" or "-5" normalize to 1, and an absent or non-numeric claim gives 1.
        return raw is not null && int.TryParse(raw, out var level) ? AccountLevels.Normalize(level) : AccountLevels.Unlicensed;
    }

    /// <summary>
    /// Reads the same claims, with the same fallbacks and defaults, as the body of Validate.
    /// </summary>
    private static PlayerIdentity? ReadIdentity(ClaimsPrincipal principal)
    {
        var subject = principal.FindFirst("sub") ?? principal.FindFirst(ClaimTypes.NameIdentifier);
        if (subject is null || !Guid.TryParse(subject.Value, out var accountId))
        {
            return null;
        }
        var nameClaim = principal.FindFirst("name") ?? principal.FindFirst(ClaimTypes.Name);
        var roleClaim = principal.FindFirst("role") ?? principal.FindFirst(ClaimTypes.Role);
        int role = roleClaim is not null && int.TryParse(roleClaim.Value, out var parsed) ? parsed : 0;
        var accessPass = principal.FindFirst("ap")?.Value == "1";
        return new PlayerIdentity(accountId, nameClaim?.Value ?? string.Empty, accessPass, role, LevelOf(principal));
    }
    public PlayerIdentity? ValidateAuthorizationHeader(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
        {
            return null;
        }
        // The prefix is matched ignoring case, so "bearer abc" yields "abc"; a value without it is
        // used whole, and Trim drops spaces left after the prefix.
        var candidate = headerValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? headerValue["Bearer ".Length..]
            : headerValue;
        return Validate(candidate.Trim());
    }
}
