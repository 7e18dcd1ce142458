/*
 * Checks PlayerTokenValidator against RS256 tokens signed in memory with fresh 2048-bit keys. A
 * token from the matching key yields the account id and name. A token with an edited payload, or
 * one signed by another key, is rejected. ValidateIssuedWithin also rejects a token that has
 * expired, even when it was issued inside the allowed window.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using VelteDor.Identity;
using Xunit;

namespace VelteDor.Tests;

public class IdentityTests
{
    /// <summary>
    /// Valid from one minute ago to ten minutes ahead, with role "0". The test expects this token
    /// to yield no access pass.
    /// </summary>
    private static string Sign(RSA key, Guid accountId)
    {
        var token = new JwtSecurityToken(PlayerTokenValidator.DefaultIssuer, PlayerTokenValidator.DefaultAudience,
            new[] { new Claim("sub", accountId.ToString()), new Claim("name", "pilot"), new Claim("role", "0") },
            DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(10),
            new SigningCredentials(new RsaSecurityKey(key), SecurityAlgorithms.RsaSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    [Fact]
    public void Validator_accepts_its_key_and_refuses_tampered_or_foreign_tokens()
    {
        using RSA key = RSA.Create(2048);
        using RSA foreign = RSA.Create(2048);
        var validator = PlayerTokenValidator.FromPublicKeyPem(key.ExportSubjectPublicKeyInfoPem());
        Guid accountId = Guid.NewGuid();
        string token = Sign(key, accountId);

        PlayerIdentity? identity = validator.Validate(token);
        Assert.NotNull(identity);
        Assert.Equal(accountId, identity.Value.AccountId);
        Assert.Equal("pilot", identity.Value.Username);
        Assert.False(identity.Value.HasAccessPass);

        string[] parts = token.Split('.');
        // Replaces "pilot" in the decoded payload but keeps the original signature, so the
        // signature no longer matches the content.
        string tamperedPayload = Base64UrlEncoder.Encode(Base64UrlEncoder.Decode(parts[1]).Replace("pilot", "admin"));
        Assert.Null(validator.Validate($"{parts[0]}.{tamperedPayload}.{parts[2]}"));
        Assert.Null(validator.Validate(Sign(foreign, accountId)));
    }

    [Fact]
    public void IssuedWithin_refuses_a_recently_issued_token_that_has_expired()
    {
        using RSA key = RSA.Create(2048);
        var validator = PlayerTokenValidator.FromPublicKeyPem(key.ExportSubjectPublicKeyInfoPem());
        var handler = new JwtSecurityTokenHandler();
        // The third DateTime given to the handler is the issue time, so each token is issued at
        // the start of its validity.
        string Token(DateTime from, DateTime to) => handler.WriteToken(handler.CreateJwtSecurityToken(
            PlayerTokenValidator.DefaultIssuer, PlayerTokenValidator.DefaultAudience,
            new ClaimsIdentity(new[] { new Claim("sub", Guid.NewGuid().ToString()) }), from, to, from,
            new SigningCredentials(new RsaSecurityKey(key), SecurityAlgorithms.RsaSha256)));

        Assert.NotNull(validator.ValidateIssuedWithin(Token(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(10)), TimeSpan.FromHours(1)));
        // Issued 10 minutes ago, well inside the one-hour window, but it expired 5 minutes ago, so
        // it must still be refused.
        Assert.Null(validator.ValidateIssuedWithin(Token(DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(-5)), TimeSpan.FromHours(1)));
    }
}
