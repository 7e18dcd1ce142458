using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth.Security;
using VelteDor.Auth.Services;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Data.Services;
using VelteDor.Server.Services;
using VelteDor.Shared.Protocol;
using VelteDor.Stubs;
using Xunit;

namespace VelteDor.Tests;

/// <summary>
/// Auth (001) as the account service calls it: each test on its own PostgreSQL database, mail through
/// the SMTP stand-in, Steam through its HttpMessageHandler stand-in.
/// </summary>
public sealed class AuthTests : IAsyncLifetime
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// One key pair for the whole run. The expired-token test signs with it so that `_tokens`,
    /// built from the same pair, finds the signature genuine.
    /// </summary>
    private static readonly RSA Keys = RSA.Create(2048);
    private static readonly byte[] BuiltInPng = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    private TestDatabase _database = null!;
    private GameAuthDbContextFactory _factory = null!;
    private SmtpReceiver _smtp = null!;
    private TokenService _tokens = null!;
    private AuthService _auth = null!;

    public async Task InitializeAsync()
    {
        // Each test gets its own database, so accounts, throttles and sessions never carry over
        // between tests.
        _database = TestDatabase.Create();
        _factory = _database.Factory;
        // Seeding runs before any registration, so the starter kit a confirmed account receives
        // has its item definitions in place.
        await ItemDefinitionSeeder.SeedEssentialsAsync(_factory);
        _smtp = SmtpReceiver.Start();
        // The tests read claims through this same instance, so it must be the one handed to
        // `AuthService`.
        _tokens = TokenService.ForKeyPair(Keys.ExportSubjectPublicKeyInfoPem(), Keys.ExportPkcs8PrivateKeyPem());
        _auth = new AuthService(_factory, new PasswordHasher(), _tokens,
            new TransactionalEmailService(_smtp.Host, _smtp.Port, "accounts@veltedor.test"),
            new EmailVerificationTokenService("email-link-secret"));
    }

    public async Task DisposeAsync()
    {
        await _smtp.DisposeAsync();
        _database.Dispose();
    }

    [Fact]
    public async Task Registration_by_emailed_code_creates_the_account_and_its_starter_kit()
    {
        var (name, confirmed) = await RegisterAsync();

        Assert.Equal(AuthResultType.Success, confirmed.ResultType);
        Assert.Equal(confirmed.AccountId, _auth.ValidateAccessToken(confirmed.AccessToken));
        await using var db = _factory.CreateDbContext();
        var account = await db.Accounts.SingleAsync(a => a.NormalizedUsername == name);
        Assert.True(account.EmailVerified);
        // Only a floor is asserted: allocated player ids start at 101 or above, not at a fixed
        // value.
        Assert.True(account.PlayerId >= 101);
        Assert.True(await db.PlayerStates.AnyAsync(p => p.AccountId == account.AccountId));
        var storages = await db.StorageContainers.Where(s => s.OwnerAccountId == account.AccountId).Select(s => s.StorageId).ToListAsync();
        // A confirmed account owns exactly two storage containers; one of them holds the 100 units
        // of definition 1.
        Assert.Equal(2, storages.Count);
        Assert.True(await db.InventoryStacks.AnyAsync(s => storages.Contains(s.StorageId) && s.DefinitionId == 1 && s.Units == 100));
    }

    [Fact]
    public async Task CheckUsername_tells_taken_names_from_free_ones()
    {
        var (name, _) = await RegisterAsync();

        // `NewName` yields lowercase names, so the upper-cased query is refused only if the check
        // compares normalized names.
        Assert.False((await _auth.CheckUsernameAsync(name.ToUpperInvariant())).CanRegister);
        Assert.True((await _auth.CheckUsernameAsync(NewName())).CanRegister);
    }

    [Fact]
    public async Task Wrong_codes_fail_and_the_attempt_cap_locks_the_right_one()
    {
        var name = NewName();
        var address = name + "@example.test";
        await _auth.StartRegistrationAsync(name, address, Password);
        var code = await CodeAsync(address);
        // Codes are four digits, so whichever of the two is chosen always differs from the real
        // code.
        var wrong = code == "0000" ? "0001" : "0000";

        // Each wrong guess counts toward `MaxCodeAttempts`. Once the cap is reached, even the
        // correct code gets `RateLimited`.
        for (var i = 0; i < PendingRegistrationStore.MaxCodeAttempts; i++)
            Assert.Equal(AuthResultType.InvalidCredentials, (await _auth.ConfirmRegistrationAsync(address, wrong)).ResultType);
        Assert.Equal(AuthResultType.RateLimited, (await _auth.ConfirmRegistrationAsync(address, code)).ResultType);
    }

    [Fact]
    public async Task Login_issues_tokens_the_game_accepts_without_an_access_pass()
    {
        var (name, confirmed) = await RegisterAsync();

        // The same address is used throughout the throttle test, so it holds whether the limit
        // keys on the name, the address or both.
        var login = await _auth.LoginAsync(name, Password, "127.0.0.1");

        Assert.Equal(AuthResultType.Success, login.ResultType);
        Assert.Equal(confirmed.AccountId, _auth.ValidateAccessToken(login.AccessToken));
        // A plain login token also reads as an access pass, carrying the login name and no pass.
        var pass = _tokens.ValidateAccessPass(login.AccessToken);
        // `pass?` turns a null result into a failed assertion instead of an exception.
        Assert.Equal(name, pass?.Username);
        Assert.False(pass?.HasAccessPass);
        // A freshly registered account is at level 1.
        Assert.Equal(1, _tokens.ValidateAccountLevel(login.AccessToken));
    }

    [Fact]
    public async Task Login_is_throttled_after_five_failures()
    {
        var (name, _) = await RegisterAsync();

        for (var i = 0; i < 5; i++)
            Assert.Equal(AuthResultType.InvalidCredentials, (await _auth.LoginAsync(name, "wrong password", "127.0.0.1")).ResultType);
        // After five failures the correct password is also refused, so the throttle is checked
        // before the password.
        Assert.Equal(AuthResultType.RateLimited, (await _auth.LoginAsync(name, Password, "127.0.0.1")).ResultType);
    }

    [Fact]
    public async Task Unverified_email_is_refused_until_the_resent_code_confirms_it()
    {
        var name = NewName();
        var address = name + "@example.test";
        // The row is written directly with `EmailVerified` unset, and login must see it as
        // unverified.
        await AddUnverifiedAccountAsync(name, address);

        Assert.Equal(AuthResultType.EmailNotVerified, (await _auth.LoginAsync(name, Password)).ResultType);
        // The resend mails a new code to the address; `CodeAsync` waits for that mail.
        await _auth.ResendVerificationAsync(address);
        Assert.Equal(AuthResultType.Success, (await _auth.ConfirmRegistrationAsync(address, await CodeAsync(address))).ResultType);
        Assert.Equal(AuthResultType.Success, (await _auth.LoginAsync(name, Password)).ResultType);
    }

    [Fact]
    public async Task Verification_link_verifies_the_email_it_names()
    {
        var name = NewName();
        var address = name + "@example.test";
        var accountId = await AddUnverifiedAccountAsync(name, address);
        // Same secret as the one given to `AuthService`, so these links are signed as the service
        // expects.
        var links = new EmailVerificationTokenService("email-link-secret");

        // The link binds the address as well as the account id. A matching account with another
        // address is refused.
        Assert.Equal(AuthResultType.InvalidCredentials, (await _auth.VerifyEmailAsync(links.CreateToken(accountId, "other@example.test"))).ResultType);
        Assert.Equal(AuthResultType.Success, (await _auth.VerifyEmailAsync(links.CreateToken(accountId, address))).ResultType);
        Assert.Equal(AuthResultType.Success, (await _auth.LoginAsync(name, Password)).ResultType);
    }

    [Fact]
    public async Task Refresh_rotates_the_token_and_the_old_one_stops_working()
    {
        var (_, confirmed) = await RegisterAsync();

        var next = await _auth.RefreshAsync(confirmed.RefreshToken);

        Assert.Equal(AuthResultType.Success, next.ResultType);
        // Reusing a rotated-out token is refused with `SessionRevoked`.
        Assert.Equal(AuthResultType.SessionRevoked, (await _auth.RefreshAsync(confirmed.RefreshToken)).ResultType);
        // That reuse does not revoke the token that replaced it.
        Assert.Equal(AuthResultType.Success, (await _auth.RefreshAsync(next.RefreshToken)).ResultType);
    }

    [Fact]
    public async Task Password_change_revokes_sessions_and_older_access_tokens()
    {
        var (name, confirmed) = await RegisterAsync();
        var accountId = confirmed.AccountId!.Value;
        // Without the wait, the registration token and the password change could share a second,
        // and the old token would still validate.
        await Task.Delay(1100); // the token's password version has whole-second resolution

        // A password change reports `ForceLogout`.
        Assert.True((await _auth.ChangePasswordAsync(accountId, Password, "a new passphrase")).ForceLogout);

        // After the change, the earlier access token, the earlier refresh token and the old
        // password all fail.
        Assert.Null(_auth.ValidateAccessToken(confirmed.AccessToken));
        Assert.Equal(AuthResultType.SessionRevoked, (await _auth.RefreshAsync(confirmed.RefreshToken)).ResultType);
        Assert.Equal(AuthResultType.InvalidCredentials, (await _auth.LoginAsync(name, Password)).ResultType);
        var login = await _auth.LoginAsync(name, "a new passphrase");
        Assert.Equal(accountId, _auth.ValidateAccessToken(login.AccessToken));
    }

    [Fact]
    public async Task Display_name_is_sanitised_and_shown_in_account_info_and_tokens()
    {
        var (name, confirmed) = await RegisterAsync();
        var accountId = confirmed.AccountId!.Value;

        // The bell character and the zero-width space are dropped and whitespace runs collapse to
        // one space. The result is then trimmed and cut off after "very". "Ace of Spades, the
        // very" is 23 characters; a cut at 24 would also give it, since the trailing space is
        // trimmed.
        var set = await _auth.SetDisplayNameAsync(accountId, "  Ace\u0007   of \u200B Spades, the very best pilot ");

        Assert.Equal("Ace of Spades, the very", set.DisplayName);
        // A name made only of removed characters ends up empty and is rejected as
        // `InvalidUsername`.
        Assert.Equal(AuthResultType.InvalidUsername, (await _auth.SetDisplayNameAsync(accountId, "\u0007 \u200B")).ResultType);
        Assert.Equal(set.DisplayName, (await _auth.GetAccountInfoAsync(accountId))!.DisplayName);
        var login = await _auth.LoginAsync(name, Password);
        // After a display name is set, the token's username claim carries it instead of the login
        // name.
        Assert.Equal(set.DisplayName, _tokens.ValidateAccessToken(login.AccessToken)?.Username);
    }

    [Fact]
    public async Task Steam_login_finds_the_same_account_again_and_sets_a_login_once()
    {
        const long steamId = 76561197960287930;

        var first = await _auth.LoginWithSteamAsync(steamId, "Space Cowboy", "127.0.0.1");
        // The second login with the same Steam id finds the account the first created; `Created`
        // tells the two apart.
        var again = await _auth.LoginWithSteamAsync(steamId, "Space Cowboy", "127.0.0.1");

        Assert.True(first.Created);
        Assert.False(again.Created);
        Assert.Equal(first.AccountId, again.AccountId);
        var accountId = first.AccountId!.Value;
        var info = await _auth.GetAccountInfoAsync(accountId);
        Assert.Equal(steamId, info!.SteamId);
        // A Steam-created account starts without a login name and password.
        Assert.False(info.LoginCredentialsSet);

        var name = NewName();
        Assert.Equal(AuthResultType.Success, (await _auth.SetLoginCredentialsAsync(accountId, name, Password)).ResultType);
        Assert.Equal(accountId, (await _auth.LoginAsync(name, Password)).AccountId);
        // Login credentials can be set once; a second attempt with a different name is refused.
        Assert.NotEqual(AuthResultType.Success, (await _auth.SetLoginCredentialsAsync(accountId, NewName(), Password)).ResultType);
    }

    [Fact]
    public async Task Avatar_comes_from_Steam_and_falls_back_to_the_built_in_image_when_Steam_fails()
    {
        var steam = new SteamWebStub(apiKey: "web-api-key");
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46 };
        steam.AddProfile(76561197960287930, "Space Cowboy", jpeg);
        var avatars = new AvatarService(_factory, new HttpClient(steam), "web-api-key", "", BuiltInPng);
        var linked = await _auth.LoginWithSteamAsync(76561197960287930, "Space Cowboy");
        var other = await _auth.LoginWithSteamAsync(76561197960287931, "Other");

        // The linked account resolves while Steam is reachable. Only after that is Steam made
        // unavailable for the other account, so the order of these steps matters.
        var image = await avatars.ResolveAsync(linked.AccountId!.Value, CancellationToken.None);
        steam.Available = false;
        var fallback = await avatars.ResolveAsync(other.AccountId!.Value, CancellationToken.None);

        Assert.Equal("steam", image.Source);
        Assert.Equal(jpeg, image.Bytes);
        Assert.Equal("default", fallback.Source);
        // The fallback returns exactly the bytes passed to the service.
        Assert.Equal(BuiltInPng, fallback.Bytes);
    }

    [Fact]
    public async Task Account_level_is_only_raised_and_goes_into_the_token()
    {
        var (name, confirmed) = await RegisterAsync();

        await using (var db = _factory.CreateDbContext())
        {
            // The first call raises the account from 1 to 2 by account id.
            Assert.Equal(2, await AccountLevelLookup.RaiseAsync(db, confirmed.AccountId!.Value, "", 2));
            // The second call finds the same account by email and asks for level 1. The result of
            // 2 shows a level is never lowered.
            Assert.Equal(2, await AccountLevelLookup.RaiseAsync(db, Guid.Empty, name + "@example.test", 1));
        }

        var login = await _auth.LoginAsync(name, Password);
        // The level is read into the token at login, so the raised value shows up without any
        // other step.
        Assert.Equal(2, _tokens.ValidateAccountLevel(login.AccessToken));
    }

    [Fact]
    public void Expired_tokens_are_told_apart_from_forged_ones()
    {
        using var otherKeys = RSA.Create(2048);
        // A negative expiry issues tokens that are already expired when created.
        var expired = TokenService.ForKeyPair(Keys.ExportSubjectPublicKeyInfoPem(), Keys.ExportPkcs8PrivateKeyPem(), accessTokenExpiryMinutes: -5)
            .IssueAccessToken(Guid.NewGuid(), "pilot", UserRole.Player, 0);
        // This token is signed with a different key and is also expired, so both fail
        // `ValidateAccessToken`. Only the signature tells them apart.
        var forged = TokenService.ForKeyPair(otherKeys.ExportSubjectPublicKeyInfoPem(), otherKeys.ExportPkcs8PrivateKeyPem(), accessTokenExpiryMinutes: -5)
            .IssueAccessToken(Guid.NewGuid(), "pilot", UserRole.Player, 0);

        Assert.Null(_tokens.ValidateAccessToken(expired));
        // The expired token is signed with `Keys`, which `_tokens` verifies with.
        Assert.True(_tokens.IsExpiredButAuthentic(expired));
        Assert.False(_tokens.IsExpiredButAuthentic(forged));
    }

    [Fact]
    public async Task A_ban_that_has_run_out_is_lifted_at_the_next_login()
    {
        var (name, confirmed) = await RegisterAsync();
        var accountId = confirmed.AccountId!.Value;
        await using (var db = _factory.CreateDbContext())
        {
            (await db.Accounts.SingleAsync(a => a.AccountId == accountId)).Status = AccountStatus.Banned;
            db.BanRecords.Add(new BanRecord
            {
                TargetAccountId = accountId, ModeratorAccountId = accountId, CaseNumber = "C1", Reason = "test",
                BannedAt = DateTime.UtcNow.AddDays(-2), ExpiresAt = DateTime.UtcNow.AddDays(-1), IsActive = true,
            });
            await db.SaveChangesAsync();
        }

        // Login succeeds and sets the status back to `Active`, so an expired ban is settled at
        // login rather than refused.
        Assert.Equal(AuthResultType.Success, (await _auth.LoginAsync(name, Password)).ResultType);
        await using var check = _factory.CreateDbContext();
        Assert.Equal(AccountStatus.Active, (await check.Accounts.SingleAsync(a => a.AccountId == accountId)).Status);
    }

    /// <summary>
    /// "p" plus 12 lowercase hex digits gives 13 characters that equal their normalized form.
    /// Lookups and the direct inserts below depend on that.
    /// </summary>
    private static string NewName() => "p" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Registers a new account through the emailed code, as a player would.</summary>
    private async Task<(string Name, AuthResult Confirmed)> RegisterAsync()
    {
        var name = NewName();
        var address = name + "@example.test";
        // Registration waits for the emailed code, reporting `PendingVerification` until it is
        // confirmed.
        Assert.Equal(AuthResultType.PendingVerification, (await _auth.StartRegistrationAsync(name, address, Password, "127.0.0.1")).ResultType);
        return (name, await _auth.ConfirmRegistrationAsync(address, await CodeAsync(address), "127.0.0.1"));
    }

    private async Task<string> CodeAsync(string address)
    {
        // Waits up to ten seconds for mail to this address.
        var mail = await _smtp.WaitForMessageAsync(address, TimeSpan.FromSeconds(10));
        // A body without the phrase yields an empty group value, not an exception, so a missing
        // code fails at the confirm assertion.
        return Regex.Match(mail.TextBody, @"verification code is: (\d{4})").Groups[1].Value;
    }

    /// <summary>An account row left unverified, as an older build of the sign-up wrote them.</summary>
    private async Task<Guid> AddUnverifiedAccountAsync(string name, string address)
    {
        await using var db = _factory.CreateDbContext();
        // The normalized fields hold the raw values, which matches only because `NewName` and its
        // address are already lowercase.
        var account = new Account
        {
            AccountId = Guid.NewGuid(),
            PlayerId = await PlayerIdAllocator.AllocateNextAsync(db),
            Username = name,
            NormalizedUsername = name,
            Email = address,
            NormalizedEmail = address,
            PasswordHash = new PasswordHasher().HashPassword(Password),
            PasswordAlgo = "argon2id-v1",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Status = AccountStatus.Active,
        };
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        return account.AccountId;
    }
}
