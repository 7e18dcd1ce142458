/*
 * Handles account sign-up and sign-in for the game: email-code registration, password and Steam
 * sign-in, refresh-token rotation, access-token checks, password and login-credential changes, and
 * email verification. A registration exists only in the in-memory PendingRegistrationStore until
 * ConfirmRegistrationAsync matches the emailed code. At that point AddAccountWithStarterKit writes
 * the account row, starter player state, storage containers and inventory stacks in one save.
 * Confirmation, password login and Steam login each add a LoginAttempt, add an AuthSession that
 * holds only the refresh-token hash, save, and then call IssueAccessTokenForAccountAsync. The
 * resend throttle is static and shared by every instance; the pending store and the address
 * limiters belong to each instance.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Auth.Security;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;

namespace VelteDor.Auth.Services;

public class AuthService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly PasswordHasher _passwordHasher;
    private readonly TokenService _tokenService;
    private readonly TransactionalEmailService? _emailService;
    private readonly EmailVerificationTokenService? _verificationTokenService;
    private readonly string _verifyBaseUrl;
    private readonly string _verifyRedirectUrl;

    /// <summary>
    /// Maps a normalized email to the UTC time of its last code send. StartRegistrationAsync and
    /// ResendVerificationAsync both read and write it, so the two flows share one 90-second wait
    /// per address.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> ResendThrottle = new();
    /// <summary>
    /// Keyed by normalized email. StartRegistrationAsync and ResendVerificationAsync put entries,
    /// ConfirmRegistrationAsync reads and removes them, and ResendVerificationAsync refreshes their
    /// codes.
    /// </summary>
    private readonly PendingRegistrationStore _pendingRegs = new();
    /// <summary>
    /// Allows at most 10 registration code sends per address key per hour, on top of the per-email
    /// throttle.
    /// </summary>
    private readonly AddressRateLimiter _registrationCodesPerAddress = new(maxAttempts: 10, window: TimeSpan.FromHours(1));
    /// <summary>
    /// Used only when a Steam id has no linked account. Signing in to an already linked account
    /// never counts against it.
    /// </summary>
    private readonly AddressRateLimiter _steamCreationsPerAddress = new(maxAttempts: 10, window: TimeSpan.FromHours(1));
    /// <summary>
    /// Keyed by account id in "N" format (32 hex digits, no hyphens). SetDisplayNameAsync and
    /// SetLoginCredentialsAsync draw from this same budget of 20 changes per hour.
    /// </summary>
    private readonly AddressRateLimiter _accountEditsPerAccount = new(maxAttempts: 20, window: TimeSpan.FromHours(1));

    /// <summary>
    /// Failures allowed per normalized username inside AttemptWindow before IsRateLimitedAsync
    /// blocks. The per-address limit of 10 is written directly in that method.
    /// </summary>
    private const int MaxFailedAttempts = 5;
    /// <summary>
    /// Upper bound LoginAsync applies before any query. It is wider than MaxUsernameLength, so
    /// Steam placeholder names still pass: "steam_" (6) plus a long of up to 19 digits, "_" and a
    /// 4-digit suffix is 30 characters at most.
    /// </summary>
    private const int MaxStoredUsernameLength = 32;
    private static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(15);
    private const int MinUsernameLength = 3;
    private const int MaxUsernameLength = 24;
    private const int MinPasswordLength = 8;
    /// <summary>
    /// Measured in UTF-16 code units by SanitizeDisplayName, so a character outside the basic plane
    /// counts as 2.
    /// </summary>
    private const int MaxDisplayNameLength = 24;

    /// <summary>Usernames starting with this prefix are reserved for Steam-created placeholder accounts.</summary>
    public const string SteamPlaceholderPrefix = "steam_";

    /// <summary>
    /// The email and verification-token services are optional. Without them,
    /// StartRegistrationAsync, ResendVerificationAsync and VerifyEmailAsync return InternalError
    /// and never throw.
    /// </summary>
    public AuthService(
        IDbContextFactory<GameAuthDbContext> dbFactory, 
        PasswordHasher passwordHasher, 
        TokenService tokenService,
        TransactionalEmailService? emailService = null,
        EmailVerificationTokenService? verificationTokenService = null,
        string? verifyBaseUrl = null,
        string? verifyRedirectUrl = null)
    {
        _dbFactory = dbFactory;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
        _emailService = emailService;
        _verificationTokenService = verificationTokenService;
        // The trailing slash is trimmed so SendVerificationEmailAsync can append
        // "/api/verify-email" without doubling the slash.
        _verifyBaseUrl = (verifyBaseUrl ?? "https://adventure.game.example").Trim().TrimEnd('/');
        _verifyRedirectUrl = (verifyRedirectUrl ?? "https://www.game.example/account.html?verified=1").Trim();
    }

    /// <summary>
    /// The raw input is checked for format before any query. Names are then matched in trimmed
    /// lowercase form, so "Alice " and "alice" are the same name.
    /// </summary>
    public async Task<CheckUsernameResult> CheckUsernameAsync(string username)
    {
        var normalized = NormalizeUsername(username);
        
        if (!IsValidUsername(username))
        {
            return new CheckUsernameResult
            {
                Exists = false,
                CanRegister = false,
                Message = $"Username must be {MinUsernameLength}-{MaxUsernameLength} characters, alphanumeric and underscores only"
            };
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Matches any account row, verified or not. StartRegistrationAsync may still accept a name
        // reported as taken here if that row is an unverified account it deletes.
        var exists = await db.Accounts.AnyAsync(a => a.NormalizedUsername == normalized);

        return new CheckUsernameResult
        {
            Exists = exists,
            CanRegister = !exists,
            Message = exists ? "Username exists" : "Username available"
        };
    }

    /// <summary>Stores a pending registration and emails a 4-digit code. No account row until the code is verified.</summary>
    public async Task<AuthResult> StartRegistrationAsync(
        string username,
        string email,
        string password,
        string? ipAddress = null)
    {
        // Validation also deletes and saves unverified accounts that hold this username or email.
        // This runs before the email-configuration and throttle checks, so those rows are removed
        // even when the request is rejected later.
        var validation = await ValidateRegistrationInputsAsync(username, email, password);
        if (validation != null)
        {
            return validation;
        }

        var normalizedUsername = NormalizeUsername(username);
        var normalizedEmail = NormalizeEmail(email);

        if (_emailService == null || !_emailService.IsConfigured)
        {
            return AuthResult.Failure(AuthResultType.InternalError, "Email verification is not configured");
        }

        // Example: a code sent at t=0 blocks a second request at t=60s (60 < 90) and allows one at
        // t=91s.
        if (IsResendThrottled(normalizedEmail))
        {
            return AuthResult.Failure(AuthResultType.RateLimited, "Please wait a minute before requesting another code.");
        }

        // A fresh registration code is mailed per attempt — bound the rate per source network.
        var ipKey = ClientAddressResolver.LimitKey(ipAddress);
        // When LimitKey gives null, the per-address limit is skipped and only the per-email
        // throttle applies.
        if (ipKey != null && !_registrationCodesPerAddress.Allow(ipKey))
        {
            return AuthResult.Failure(AuthResultType.RateLimited, "Too many sign-up attempts from your network. Please try again later.");
        }

        // Marked before the send so two concurrent requests for one email can't both pass the
        // throttle. It is undone below when the send fails.
        MarkResendSent(normalizedEmail);

        var code = PendingRegistrationStore.GenerateCode();
        // Only the hash goes into the pending entry. The same hash becomes the account's
        // PasswordHash on confirmation.
        var passwordHash = _passwordHasher.HashPassword(password);
        _pendingRegs.Put(username.Trim(), normalizedUsername, email.Trim(), normalizedEmail, passwordHash, code);

        try
        {
            await _emailService.SendRegistrationCodeEmailAsync(email.Trim(), code, username.Trim());
            Console.WriteLine($"[AuthService] Sent registration code email to {email.Trim()} for {username.Trim()}");
        }
        catch (Exception ex)
        {
            // Undoes the pending entry and the throttle mark so the user can retry at once. The
            // per-address limiter slot spent above is not returned.
            _pendingRegs.Remove(normalizedEmail);
            ResendThrottle.TryRemove(normalizedEmail, out _);
            Console.WriteLine($"[AuthService] Failed to send registration code for {username}: {ex.Message}");
            return AuthResult.Failure(AuthResultType.InternalError, "We could not send the verification email. Try again in a moment.");
        }

        // No tokens are issued yet. The client must call ConfirmRegistrationAsync with the emailed
        // code to get a session.
        return new AuthResult
        {
            ResultType = AuthResultType.PendingVerification,
            Message = "We sent a verification code to your email. Enter it to finish creating your account."
        };
    }

    public async Task<AuthResult> ConfirmRegistrationAsync(string email, string code, string? ipAddress = null)
    {
        var normalizedEmail = NormalizeEmail(email);
        // The format check comes first, so an invalid email never reaches the pending store.
        if (!IsValidEmail(email))
        {
            return AuthResult.Failure(AuthResultType.InvalidEmail, "Enter a valid email address.");
        }

        var pending = _pendingRegs.TryGet(normalizedEmail);
        if (pending == null)
        {
            // The same message as a wrong code, so the reply doesn't show whether a registration
            // is pending for this email.
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid or expired verification code.");
        }

        // Reserve one attempt before comparing. Sequential requests are throttled too; a
        // 4-digit code stops resisting guessing once an attacker can fire unlimited requests.
        if (!_pendingRegs.TryReserveAttempt(normalizedEmail))
        {
            return AuthResult.Failure(AuthResultType.RateLimited, "Too many incorrect codes. Start registration again to get a new code.");
        }

        // The comparison trims the input and ignores case. A mismatch leaves the pending entry in
        // place, so the user can try again until TryReserveAttempt refuses.
        if (!string.Equals(pending.Code, code.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid or expired verification code.");
        }

        // The database is opened only after the code matches, so wrong guesses cost no queries.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Defensive: an older build may have left an unverified row blocking this email/username.
        var existingUnverified = await db.Accounts.FirstOrDefaultAsync(a => a.NormalizedEmail == normalizedEmail && !a.EmailVerified);
        // An unverified row with this email is verified in place instead of creating a new
        // account. It keeps its own stored password hash and player data. ResendVerificationAsync
        // creates pending entries of exactly this shape.
        if (existingUnverified != null)
        {
            // Returns with the pending entry kept; nothing has been written yet.
            if (!string.Equals(existingUnverified.NormalizedUsername, pending.NormalizedUsername, StringComparison.Ordinal))
            {
                return AuthResult.Failure(AuthResultType.UsernameTaken, "This email has a pending account under a different username. Register again with the same username.");
            }

            existingUnverified.EmailVerified = true;
            existingUnverified.UpdatedAt = DateTime.UtcNow;
            if (!existingUnverified.PasswordChangedAt.HasValue)
            {
                existingUnverified.PasswordChangedAt = existingUnverified.CreatedAt;
            }

            // RecordLoginAttemptAsync saves immediately, which also commits the EmailVerified and
            // UpdatedAt changes above. LastLoginAt is set afterwards and saved together with the
            // new session.
            await RecordLoginAttemptAsync(db, existingUnverified.NormalizedUsername, ipAddress, success: true);
            existingUnverified.LastLoginAt = DateTime.UtcNow;

            var (legacyRefreshRaw, legacyRefreshHash, legacyRefreshExpiresAt) = _tokenService.GenerateRefreshToken();
            var legacySession = new AuthSession
            {
                SessionId = Guid.NewGuid(),
                AccountId = existingUnverified.AccountId,
                RefreshTokenHash = legacyRefreshHash,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = legacyRefreshExpiresAt,
                IpAddress = ipAddress
            };

            db.AuthSessions.Add(legacySession);
            await db.SaveChangesAsync();

            // Issued after the save so the token reflects the stored state of the account.
            var legacyAccessToken = await IssueAccessTokenForAccountAsync(db, existingUnverified);
            var legacyResult = AuthResult.Success(existingUnverified.AccountId, legacyAccessToken, legacyRefreshRaw, _tokenService.GetAccessTokenExpirySeconds());
            legacyResult.Message = "Email verified. Welcome back!";
            _pendingRegs.Remove(normalizedEmail);
            Console.WriteLine($"[AuthService] Verified legacy account via code: {existingUnverified.Username}");
            return legacyResult;
        }

        // Checked again because time has passed since StartRegistrationAsync. A race between this
        // check and the save is caught by the unique-index handling below.
        if (await db.Accounts.AnyAsync(a => a.NormalizedUsername == pending.NormalizedUsername))
        {
            return AuthResult.Failure(AuthResultType.UsernameTaken, "Username already taken");
        }

        if (await db.Accounts.AnyAsync(a => a.NormalizedEmail == pending.NormalizedEmail))
        {
            return AuthResult.Failure(AuthResultType.EmailTaken, "Email already registered");
        }

        // The PlayerId is taken before saving. If it collides, the save fails on
        // IX_Accounts_PlayerId and the caller gets a retryable InternalError.
        var playerId = await PlayerIdAllocator.AllocateNextAsync(db);

        var account = new Account
        {
            AccountId = Guid.NewGuid(),
            PlayerId = playerId,
            Username = pending.Username,
            NormalizedUsername = pending.NormalizedUsername,
            Email = pending.Email,
            NormalizedEmail = pending.NormalizedEmail,
            EmailVerified = true,
            PasswordHash = pending.PasswordHash,
            PasswordAlgo = "argon2id-v1",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            PasswordChangedAt = DateTime.UtcNow,
            Status = AccountStatus.Active
        };

        // Adds the account, its player state, two storage containers and the starter stacks to
        // this context. With the login attempt and session below, they all commit in the single
        // SaveChanges call.
        AddAccountWithStarterKit(db, account);

        // Added directly, not through RecordLoginAttemptAsync, which would save at once. If the
        // account save fails, no attempt row is left behind.
        db.LoginAttempts.Add(new LoginAttempt
        {
            Username = account.NormalizedUsername,
            IpAddress = ipAddress,
            AttemptedAt = DateTime.UtcNow,
            Success = true
        });

        account.LastLoginAt = DateTime.UtcNow;

        var (refreshTokenRaw, refreshTokenHash, refreshExpiresAt) = _tokenService.GenerateRefreshToken();
        var session = new AuthSession
        {
            SessionId = Guid.NewGuid(),
            AccountId = account.AccountId,
            RefreshTokenHash = refreshTokenHash,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = refreshExpiresAt,
            IpAddress = ipAddress
        };

        db.AuthSessions.Add(session);

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException dbEx)
        {
            // Username/email race → deterministic conflict responses instead of a generic 500.
            var pg = FindPostgresException(dbEx);
            // 23505 is the Postgres unique-violation state. It is mapped by index name, and a
            // unique violation on any other constraint falls through to the rethrow.
            if (pg?.SqlState == "23505")
            {
                if (pg.ConstraintName == "IX_Accounts_NormalizedUsername")
                {
                    return AuthResult.Failure(AuthResultType.UsernameTaken, "Username already taken");
                }

                if (pg.ConstraintName == "IX_Accounts_NormalizedEmail")
                {
                    return AuthResult.Failure(AuthResultType.EmailTaken, "Email already registered");
                }

                if (pg.ConstraintName == "IX_Accounts_PlayerId")
                {
                    return AuthResult.Failure(AuthResultType.InternalError, "Account setup failed. Please try again.");
                }
            }

            // 23503 is the foreign-key-violation state. One way to get it is a starter stack whose
            // DefinitionId has no matching item definition, because AddStarterStack writes
            // definition 3 without checking that it exists.
            if (pg?.SqlState == "23503")
            {
                Console.WriteLine($"[AuthService] Registration starter inventory FK failure: {pg.MessageText}");
                return AuthResult.Failure(AuthResultType.InternalError, "Account setup failed due to a server configuration issue. Please try again in a few minutes.");
            }

            Console.WriteLine($"[AuthService] Registration SaveChanges failed: {dbEx}");
            // The pending entry is left in place on any save failure, so the same code can be
            // retried while attempt reservations remain.
            throw;
        }

        // Removed only after the commit succeeded, so every earlier failure can be retried.
        _pendingRegs.Remove(normalizedEmail);

        Console.WriteLine($"[AuthService] Registered new account: {account.Username} (AccountId: {account.AccountId}, PlayerId: {account.PlayerId})");

        // The token is minted after the save because IssueAccessTokenForAccountAsync queries
        // access-pass and level data through the same context.
        var accessToken = await IssueAccessTokenForAccountAsync(db, account);
        var okResult = AuthResult.Success(account.AccountId, accessToken, refreshTokenRaw, _tokenService.GetAccessTokenExpirySeconds());
        okResult.Message = "Account created. Welcome aboard!";
        return okResult;
    }

    /// <summary>Deprecated alias: starts email registration (PendingVerification). Prefer <see cref="StartRegistrationAsync"/>.</summary>
    public Task<AuthResult> RegisterAsync(
        string username,
        string email,
        string password,
        string? ipAddress = null)
    {
        return StartRegistrationAsync(username, email, password, ipAddress);
    }

    /// <summary>
    /// Returns null when every check passes; otherwise returns the first failure. The order is
    /// username format, reserved prefix, email, password, then database uniqueness.
    /// </summary>
    private async Task<AuthResult?> ValidateRegistrationInputsAsync(string username, string email, string password)
    {
        if (!IsValidUsername(username))
        {
            return AuthResult.Failure(AuthResultType.InvalidUsername, $"Username must be {MinUsernameLength}-{MaxUsernameLength} characters, alphanumeric and underscores only");
        }
        // Case-insensitive, so "Steam_bob" is rejected as well.
        if (username.Trim().StartsWith(SteamPlaceholderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AuthResult.Failure(AuthResultType.InvalidUsername, "That username is reserved. Choose another.");
        }

        if (!IsValidEmail(email))
        {
            return AuthResult.Failure(AuthResultType.InvalidEmail, "Invalid email format");
        }

        if (!IsValidPassword(password))
        {
            return AuthResult.Failure(AuthResultType.InvalidPassword, $"Password must be at least {MinPasswordLength} characters");
        }

        var normalizedUsername = NormalizeUsername(username);
        var normalizedEmail = NormalizeEmail(email);

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The matching unverified rows are deleted and saved first, so the two uniqueness checks
        // below can only find verified accounts.
        await RemoveUnverifiedAccountsBlockingRegistrationAsync(db, normalizedUsername, normalizedEmail);

        if (await db.Accounts.AnyAsync(a => a.NormalizedUsername == normalizedUsername))
        {
            return AuthResult.Failure(AuthResultType.UsernameTaken, "Username already taken");
        }

        if (await db.Accounts.AnyAsync(a => a.NormalizedEmail == normalizedEmail))
        {
            return AuthResult.Failure(AuthResultType.EmailTaken, "Email already registered");
        }

        return null;
    }

    public async Task<AuthResult> LoginAsync(string username, string password, string? ipAddress = null)
    {
        var normalizedUsername = NormalizeUsername(username);
        // For example, a 40-character name gets the generic failure without a query and without a
        // logged attempt.
        if (normalizedUsername.Length > MaxStoredUsernameLength)
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid username or password");

        // Attempts are logged and counted under the limiter key. Sessions still store the raw
        // ipAddress.
        var attemptAddress = ClientAddressResolver.LimitKey(ipAddress);

        // Create db for rate-limit check and login attempt logging
        await using var db = await _dbFactory.CreateDbContextAsync();
        
        // Check rate limiting: 5 failures per username in 15 min OR 10 failures per IP in 15 min
        if (await IsRateLimitedAsync(db, normalizedUsername, attemptAddress))
        {
            // A blocked request is logged as another failure, so repeated tries keep the window
            // full. Example: after five failures in 15 minutes, each further request is refused
            // and adds a row, until the older rows age past the cutoff.
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(AuthResultType.RateLimited, $"Too many failed attempts. Try again in {AttemptWindow.TotalMinutes} minutes");
        }

        var account = await db.Accounts.FirstOrDefaultAsync(a => a.NormalizedUsername == normalizedUsername);

        if (account == null)
        {
            // Unknown names are logged under the typed name, so guessing names that don't exist
            // still counts toward both limits.
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid username or password");
        }

        // Check account status
        if (account.Status == AccountStatus.Disabled)
        {
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(AuthResultType.AccountDisabled, "Account is disabled");
        }

        // May change Banned to Active when every active ban has expired, so the check below sees
        // the updated status.
        await LiftExpiredBanIfNeededAsync(db, account);

        if (account.Status == AccountStatus.Banned)
        {
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(AuthResultType.AccountBanned, "Account is banned");
        }

        // Verify password
        if (!_passwordHasher.VerifyPassword(password, account.PasswordHash))
        {
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid username or password");
        }

        // Checked after the password, so the unverified state is revealed only to a caller with
        // the right password. It is logged as a failure and counts toward lockout.
        if (!account.EmailVerified)
        {
            await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: false);
            return AuthResult.Failure(
                AuthResultType.EmailNotVerified,
                "Please verify your email before signing in. Check your inbox for the link we sent, or use resend verification.");
        }

        // Saved immediately and separately from the session below.
        await RecordLoginAttemptAsync(db, normalizedUsername, attemptAddress, success: true);

        account.LastLoginAt = DateTime.UtcNow;
        // When the helper reports that it changed the account's role data, UpdatedAt is stamped.
        // The change is saved together with the session.
        if (AccountRoleHelper.ApplyExpiryIfNeeded(account))
        {
            account.UpdatedAt = DateTime.UtcNow;
        }

        // Create new session
        var (refreshTokenRaw, refreshTokenHash, refreshExpiresAt) = _tokenService.GenerateRefreshToken();
        var session = new AuthSession
        {
            SessionId = Guid.NewGuid(),
            AccountId = account.AccountId,
            RefreshTokenHash = refreshTokenHash,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = refreshExpiresAt,
            IpAddress = ipAddress
        };

        db.AuthSessions.Add(session);
        // One save persists LastLoginAt, any role expiry and the new session.
        await db.SaveChangesAsync();

        var accessToken = await IssueAccessTokenForAccountAsync(db, account);

        Console.WriteLine($"[AuthService] Login successful: {username} (ID: {account.AccountId}, Role: {account.Role}, Status: {account.Status})");

        return AuthResult.Success(account.AccountId, accessToken, refreshTokenRaw, _tokenService.GetAccessTokenExpirySeconds());
    }


    public async Task<AuthResult> RefreshAsync(string refreshToken, string? ipAddress = null)
    {
        // Sessions store only the hash, so the raw token is hashed and looked up by that value.
        var tokenHash = _tokenService.HashRefreshToken(refreshToken);
        await using var db = await _dbFactory.CreateDbContextAsync();

        var session = await db.AuthSessions
            .Include(s => s.Account)
            .FirstOrDefaultAsync(s => s.RefreshTokenHash == tokenHash);

        if (session == null)
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Invalid refresh token");
        }

        // The checks run in a fixed order: revoked, expired, disabled, banned, unverified. A token
        // that is both revoked and expired reports SessionRevoked.
        if (session.RevokedAt.HasValue)
        {
            return AuthResult.Failure(AuthResultType.SessionRevoked, "Session has been revoked");
        }

        if (session.ExpiresAt <= DateTime.UtcNow)
        {
            return AuthResult.Failure(AuthResultType.SessionExpired, "Refresh token has expired");
        }

        if (session.Account.Status == AccountStatus.Disabled)
        {
            return AuthResult.Failure(AuthResultType.AccountDisabled, "Account is disabled");
        }

        // As in LoginAsync, an expired ban may be lifted before the banned check.
        await LiftExpiredBanIfNeededAsync(db, session.Account);

        if (session.Account.Status == AccountStatus.Banned)
        {
            return AuthResult.Failure(AuthResultType.AccountBanned, "Account is banned");
        }

        if (!session.Account.EmailVerified)
        {
            return AuthResult.Failure(AuthResultType.EmailNotVerified, "Please verify your email before continuing.");
        }

        if (AccountRoleHelper.ApplyExpiryIfNeeded(session.Account))
        {
            session.Account.UpdatedAt = DateTime.UtcNow;
        }

        // Rotate refresh token
        session.RevokedAt = DateTime.UtcNow;

        var (newRefreshTokenRaw, newRefreshTokenHash, newRefreshExpiresAt) = _tokenService.GenerateRefreshToken();
        // The replacement gets a fresh expiry from GenerateRefreshToken, so every refresh pushes
        // the session's end date forward.
        var newSession = new AuthSession
        {
            SessionId = Guid.NewGuid(),
            AccountId = session.AccountId,
            RefreshTokenHash = newRefreshTokenHash,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = newRefreshExpiresAt,
            IpAddress = ipAddress
        };

        db.AuthSessions.Add(newSession);
        await db.SaveChangesAsync();

        // The access token is re-minted from current account data, so role or access-pass changes
        // show up at the next refresh.
        var accessToken = await IssueAccessTokenForAccountAsync(db, session.Account);

        return AuthResult.Success(session.AccountId, accessToken, newRefreshTokenRaw, _tokenService.GetAccessTokenExpirySeconds());
    }

    /// <summary>
    /// Steam sign-in. Resolves the account linked to the verified Steam 64-bit id, or
    /// transparently creates a new one (passwordless) and links it. Never requires a
    /// GaltaRio password. Returns a normal <see cref="AuthResult"/> session.
    /// </summary>
    public async Task<AuthResult> LoginWithSteamAsync(long steamId, string personaName, string? ipAddress = null)
    {
        // Caps how many placeholder usernames are tried before creation gives up.
        const int maxCreateAttempts = 5;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // A linked Steam id skips both the creation path and the per-address limit.
        var existingId = await SteamLinkStore.FindAccountIdAsync(db, steamId);
        Account? account = null;
        var created = false;

        if (existingId.HasValue)
        {
            // If the link points to an account row that no longer exists, account stays null and
            // the caller gets InternalError below.
            account = await db.Accounts.FirstOrDefaultAsync(a => a.AccountId == existingId.Value);
        }
        else
        {
            // Throttle fresh accounts per source network.
            var ipKey = ClientAddressResolver.LimitKey(ipAddress);
            if (ipKey != null && !_steamCreationsPerAddress.Allow(ipKey))
            {
                return AuthResult.Failure(AuthResultType.RateLimited, "Too many new accounts from your network. Please try again later.");
            }

            // Create a passwordless account, retrying on the (unlikely) placeholder name collision.
            await using var tx = await db.Database.BeginTransactionAsync();
            for (var attempt = 0; attempt < maxCreateAttempts && account == null; attempt++)
            {
                // Attempt 0 uses "steam_" plus the id, for example steam_123. Later attempts add a
                // random suffix from 1000 to 9999, such as steam_123_4821.
                var username = SteamInternalUsername(steamId, attempt);
                var normalized = NormalizeUsername(username);

                if (await db.Accounts.AnyAsync(a => a.NormalizedUsername == normalized))
                {
                    // A name that is already taken still uses up one of the five attempts.
                    continue;
                }

                // The same synthetic email is used on every attempt, so a unique-email conflict is
                // not cleared by retrying with another username.
                var email = $"steam-{steamId}@steam.invalid";
                // 48 random bytes are hashed and then discarded, so password login can't succeed
                // until SetLoginCredentialsAsync sets a real password.
                var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));

                var candidate = new Account
                {
                    AccountId = Guid.NewGuid(),
                    PlayerId = await PlayerIdAllocator.AllocateNextAsync(db),
                    Username = username,
                    DisplayName = SanitizeDisplayName(personaName) ?? "Pilot",
                    NormalizedUsername = normalized,
                    Email = email,
                    NormalizedEmail = NormalizeEmail(email),
                    EmailVerified = true,
                    PasswordHash = _passwordHasher.HashPassword(password),
                    PasswordAlgo = "argon2id-v1",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    PasswordChangedAt = DateTime.UtcNow,
                    Status = AccountStatus.Active
                };

                AddAccountWithStarterKit(db, candidate);

                try
                {
                    await db.SaveChangesAsync();
                    account = candidate;
                }
                catch (DbUpdateException ex) when (FindPostgresException(ex)?.SqlState == "23505")
                {
                    // Clearing the tracker drops the failed account and its starter kit. The new
                    // transaction is not stored in tx; later code reaches it through
                    // CurrentTransaction.
                    db.ChangeTracker.Clear();
                    await tx.RollbackAsync();
                    await db.Database.BeginTransactionAsync();
                }
            }

            if (account == null)
            {
                return AuthResult.Failure(AuthResultType.InternalError, "Account setup failed. Please try again.");
            }

            // Any result other than Ok is treated as another login having linked this Steam id
            // first.
            var link = await SteamLinkStore.LinkAsync(db, account.AccountId, steamId);
            if (link != SteamLinkResult.Ok)
            {
                // Lost the race against a concurrent login for the same Steam id — adopt the winner.
                var raceRollback = db.Database.CurrentTransaction;
                if (raceRollback != null)
                {
                    await raceRollback.RollbackAsync();
                }
                db.ChangeTracker.Clear();
                existingId = await SteamLinkStore.FindAccountIdAsync(db, steamId);
                account = existingId.HasValue
                    ? await db.Accounts.FirstOrDefaultAsync(a => a.AccountId == existingId.Value)
                    : null;
            }
            else
            {
                // Passwordless → no password-login credentials yet (LoginCredentialsSet = false).
                await SteamLinkStore.SetLoginCredentialsSetAsync(db, account.AccountId, false);
                var transaction = db.Database.CurrentTransaction;
                if (transaction != null)
                {
                    await transaction.CommitAsync();
                }
                // True only when this call created and linked the account. Adopting another
                // login's account leaves it false.
                created = true;
            }
        }

        if (account == null)
        {
            return AuthResult.Failure(AuthResultType.InternalError, "Account setup failed. Please try again.");
        }

        // These checks run for both new and linked accounts. A just-created account is Active, so
        // it passes.
        if (account.Status == AccountStatus.Disabled)
        {
            return AuthResult.Failure(AuthResultType.AccountDisabled, "Account is disabled");
        }

        await LiftExpiredBanIfNeededAsync(db, account);
        if (account.Status == AccountStatus.Banned)
        {
            return AuthResult.Failure(AuthResultType.AccountBanned, "Account is banned");
        }

        account.LastLoginAt = DateTime.UtcNow;
        if (AccountRoleHelper.ApplyExpiryIfNeeded(account))
        {
            account.UpdatedAt = DateTime.UtcNow;
        }

        // Key the audit row to the normalized account name, matching every password login.
        db.LoginAttempts.Add(new LoginAttempt
        {
            Username = account.NormalizedUsername,
            IpAddress = ClientAddressResolver.LimitKey(ipAddress),
            AttemptedAt = DateTime.UtcNow,
            Success = true
        });

        var (refreshTokenRaw, refreshTokenHash, refreshExpiresAt) = _tokenService.GenerateRefreshToken();
        db.AuthSessions.Add(new AuthSession
        {
            SessionId = Guid.NewGuid(),
            AccountId = account.AccountId,
            RefreshTokenHash = refreshTokenHash,
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = refreshExpiresAt,
            IpAddress = ipAddress
        });

        // One save persists LastLoginAt, role expiry, the login attempt and the session. On the
        // creation path this save runs after the transaction commit.
        await db.SaveChangesAsync();

        var accessToken = await IssueAccessTokenForAccountAsync(db, account);

        Console.WriteLine($"[AuthService] Steam login {(created ? "CREATED" : "ok")}: {account.Username} (AccountId: {account.AccountId}, SteamId: {steamId})");

        var result = AuthResult.Success(account.AccountId, accessToken, refreshTokenRaw, _tokenService.GetAccessTokenExpirySeconds());
        // Falls back to the login username when no display name is set, the same rule used in
        // token issuing and AccountInfo.
        result.DisplayName = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Username : account.DisplayName;
        result.Created = created;
        return result;
    }

    /// <summary>Loads an account and whether it has password-login credentials, for the UI.</summary>
    public async Task<AccountInfo?> GetAccountInfoAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Read-only lookup; AsNoTracking means nothing loaded here is saved back.
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.AccountId == accountId);
        if (account == null)
        {
            return null;
        }

        var credentialsSet = await SteamLinkStore.GetLoginCredentialsSetAsync(db, accountId);
        // A null result leaves SteamId null in the returned info.
        var avatar = await SteamLinkStore.GetAsync(db, accountId);

        return new AccountInfo
        {
            AccountId = account.AccountId,
            DisplayName = string.IsNullOrWhiteSpace(account.DisplayName) ? account.Username : account.DisplayName,
            SteamId = avatar?.SteamId,
            LoginCredentialsSet = credentialsSet,
            LoginUsername = credentialsSet ? account.Username : null
        };
    }

    /// <summary>Sets the in-game/profile display name. The login username is never changed.</summary>
    public async Task<AuthResult> SetDisplayNameAsync(Guid accountId, string? requested)
    {
        // The budget is spent before validation, so a rejected name still counts toward the 20
        // changes per hour.
        if (!_accountEditsPerAccount.Allow(accountId.ToString("N")))
        {
            return AuthResult.Failure(AuthResultType.RateLimited, "You are changing your account too quickly. Try again later.");
        }

        // Null when nothing printable is left, for example input made only of spaces or control
        // characters.
        var name = SanitizeDisplayName(requested);
        if (name == null)
        {
            return AuthResult.Failure(AuthResultType.InvalidUsername, "Display name cannot be empty.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.Accounts.FindAsync(accountId);
        if (account == null)
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Account not found");
        }

        account.DisplayName = name;
        account.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();

        Console.WriteLine($"[AuthService] Display name set: {accountId} -> '{name}'");
        // Success carries the cleaned name, which can differ from the request after trimming,
        // collapsing and truncating.
        return new AuthResult { ResultType = AuthResultType.Success, DisplayName = name };
    }

    /// <summary>
    /// Gives a Steam account a password-login username + password. Forced, separate flow —
    /// never part of normal sign-in. The chosen username becomes the account's login name and
    /// the password is stored exactly like a normal account's. The username follows the usual
    /// username rules and the password the usual minimum length.
    /// </summary>
    public async Task<AuthResult> SetLoginCredentialsAsync(Guid accountId, string? username, string? password)
    {
        if (!_accountEditsPerAccount.Allow(accountId.ToString("N")))
        {
            return AuthResult.Failure(AuthResultType.RateLimited, "You are changing your account too quickly. Try again later.");
        }

        // Null is treated as empty, so it fails the format check, and the later null-forgiving
        // operators are safe.
        if (!IsValidUsername(username ?? string.Empty))
        {
            return AuthResult.Failure(AuthResultType.InvalidUsername, $"Username must be {MinUsernameLength}-{MaxUsernameLength} characters, alphanumeric and underscores only");
        }

        var trimmed = username!.Trim();
        if (trimmed.StartsWith(SteamPlaceholderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return AuthResult.Failure(AuthResultType.InvalidUsername, "That username is reserved. Choose another.");
        }

        if (!IsValidPassword(password ?? string.Empty))
        {
            return AuthResult.Failure(AuthResultType.InvalidPassword, $"Password must be at least {MinPasswordLength} characters");
        }

        var normalized = NormalizeUsername(trimmed);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.AccountId == accountId);
        if (account == null)
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Account not found");
        }

        // A one-time setup. Once the flag is true, password changes go through ChangePasswordAsync
        // instead.
        if (await SteamLinkStore.GetLoginCredentialsSetAsync(db, accountId))
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "This account already has a login. Use change password instead.");
        }

        // Leaves out this account, so re-entering the account's current name is not reported as
        // taken.
        if (await db.Accounts.AnyAsync(a => a.NormalizedUsername == normalized && a.AccountId != accountId))
        {
            return AuthResult.Failure(AuthResultType.UsernameTaken, "Username already taken");
        }

        // The username and password update and the flag change commit together. Returning early on
        // the unique violation disposes the transaction without committing, which rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync();
        account.Username = trimmed;
        account.NormalizedUsername = normalized;
        account.PasswordHash = _passwordHasher.HashPassword(password!);
        account.PasswordAlgo = "argon2id-v1";
        account.UpdatedAt = DateTime.UtcNow;

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (FindPostgresException(ex)?.SqlState == "23505")
        {
            return AuthResult.Failure(AuthResultType.UsernameTaken, "Username already taken");
        }

        await SteamLinkStore.SetLoginCredentialsSetAsync(db, accountId, true);
        await tx.CommitAsync();

        Console.WriteLine($"[AuthService] Login set up for account {accountId} (username '{trimmed}').");
        return new AuthResult { ResultType = AuthResultType.Success, Message = "Login created." };
    }

    /// <summary>
    /// Normalizes a requested display name: trims, collapses internal whitespace, removes non-print
    /// characters, and caps length. Returns null when nothing usable remains.
    /// </summary>
    internal static string? SanitizeDisplayName(string? raw)
    {
        // Null, empty and whitespace-only input return null at once.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var sb = new StringBuilder();
        var previousSpace = false;
        // Enumerating runes keeps surrogate pairs together, so an emoji is kept or dropped as a
        // whole.
        foreach (var rune in raw.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);

            // Drop line/paragraph separators and control / format / private-use / unassigned characters entirely.
            if (category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
            {
                continue;
            }

            if (category is UnicodeCategory.SpaceSeparator)
            {
                // Collapse runs of whitespace into a single space; never lead with one.
                if (!previousSpace && sb.Length > 0)
                {
                    // No space is added before the first kept character, and a run such as "a   b"
                    // becomes "a b".
                    sb.Append(' ');
                }
                previousSpace = true;
                continue;
            }

            previousSpace = false;
            // Example: with 23 code units already kept, a 2-unit emoji makes 25 > 24, so
            // processing stops there, even if later characters would fit.
            if (sb.Length + rune.Utf16SequenceLength > MaxDisplayNameLength)
            {
                break;
            }
            sb.Append(rune.ToString());
        }

        // Trim removes a single trailing space left when the input ends in whitespace or stops
        // right after a space.
        var result = sb.ToString().Trim();
        return result.Length == 0 ? null : result;
    }

    private static string SteamInternalUsername(long steamId, int attempt)
    {
        if (attempt == 0)
        {
            // The first attempt has no suffix, so the name can be predicted from the Steam id.
            return $"{SteamPlaceholderPrefix}{steamId}";
        }

        // Collision fallback: widen the name with a bounded random suffix.
        return $"{SteamPlaceholderPrefix}{steamId}_{Random.Shared.Next(1000, 10_000)}";
    }

    /// <summary>
    /// Synchronous, and it queries the database on every call. Any failed check returns null
    /// instead of throwing.
    /// </summary>
    public Guid? ValidateAccessToken(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        var claims = _tokenService.ValidateAccessToken(accessToken);
        if (claims == null)
        {
            return null;
        }

        var (accountId, _, tokenVersion, tokenTimestamp, _) = claims.Value;
        using var db = _dbFactory.CreateDbContext();
        var account = db.Accounts.AsNoTracking().FirstOrDefault(a => a.AccountId == accountId);
        if (account == null)
        {
            return null;
        }

        // Any status other than Active, such as Banned or Disabled, rejects tokens that would
        // otherwise still be valid.
        if (account.Status != AccountStatus.Active)
        {
            return null;
        }

        // Compares the token's version and timestamp claims with the account's current state
        // through AccountPasswordVersion.
        if (!AccountPasswordVersion.IsTokenValidForAccount(tokenVersion, tokenTimestamp, account))
        {
            return null;
        }

        return accountId;
    }

    public async Task<AuthResult> ChangePasswordAsync(Guid accountId, string currentPassword, string newPassword)
    {
        // The new password is checked before any database work. The current password is verified
        // only after the account is found.
        if (!IsValidPassword(newPassword))
        {
            return AuthResult.Failure(AuthResultType.InvalidPassword, $"Password must be at least {MinPasswordLength} characters");
        }

        await using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.Accounts.FindAsync(accountId);
        
        if (account == null)
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Account not found");
        }

        if (!_passwordHasher.VerifyPassword(currentPassword, account.PasswordHash))
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "Current password is incorrect");
        }

        account.PasswordHash = _passwordHasher.HashPassword(newPassword);
        account.PasswordChangedAt = DateTime.UtcNow;
        account.UpdatedAt = DateTime.UtcNow;

        // Only sessions that are not revoked and not expired are loaded. All of them are revoked
        // in the same save as the new hash.
        var activeSessions = await db.AuthSessions
            .Where(s => s.AccountId == accountId && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
            .ToListAsync();

        foreach (var session in activeSessions)
        {
            session.RevokedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync();

        Console.WriteLine($"[AuthService] Password changed for account: {account.Username} (ID: {accountId}). Revoked {activeSessions.Count} active sessions.");
        // ForceLogout tells the caller that every refresh token it holds has just been revoked.
        return new AuthResult
        {
            ResultType = AuthResultType.Success,
            Message = "Password updated successfully. Please sign in again.",
            ForceLogout = true
        };
    }

    /// <summary>Verifies a link-confirmation token minted by the gateway. No session is issued.</summary>
    public async Task<AuthResult> VerifyEmailAsync(string token)
    {
        // Link verification needs the token service but not the email service, unlike the code
        // flows.
        if (_verificationTokenService == null)
            return AuthResult.Failure(AuthResultType.InternalError, "Email verification is not configured");

        var parsed = _verificationTokenService.ParseToken(token);
        if (parsed == null)
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "That verification link is invalid or has expired.");

        var (accountId, normalizedEmail) = parsed.Value;

        await using var db = await _dbFactory.CreateDbContextAsync();
        var account = await db.Accounts.FindAsync(accountId);
        // The token's email must equal the account's current normalized email, so a link issued
        // for an earlier address fails.
        if (account == null ||
            !string.Equals(account.NormalizedEmail, normalizedEmail, StringComparison.Ordinal))
        {
            return AuthResult.Failure(AuthResultType.InvalidCredentials, "That verification link is invalid or has expired.");
        }

        // Already verified accounts return success with no write, so opening a link twice is
        // harmless.
        if (!account.EmailVerified)
        {
            account.EmailVerified = true;
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        return new AuthResult
        {
            ResultType = AuthResultType.Success,
            Message = "Your email is verified. You can sign in now."
        };
    }

    public async Task<AuthResult> ResendVerificationAsync(string email)
    {
        if (_emailService == null || !_emailService.IsConfigured)
            return AuthResult.Failure(AuthResultType.InternalError, "Email verification is not configured");

        var normalizedEmail = NormalizeEmail(email);
        if (!IsValidEmail(email))
            return AuthResult.Failure(AuthResultType.InvalidEmail, "Enter a valid email address.");

        if (IsResendThrottled(normalizedEmail))
            return AuthResult.Failure(AuthResultType.RateLimited, "Please wait a minute before requesting another email.");

        var sent = false;
        try
        {
            // A pending registration gets a new code and is emailed again. Otherwise an Active,
            // unverified account row gets a fresh pending entry built from its own data.
            var pending = _pendingRegs.TryGet(normalizedEmail);
            if (pending != null)
            {
                pending = _pendingRegs.RefreshCode(normalizedEmail)!;
                await _emailService.SendRegistrationCodeEmailAsync(pending.Email, pending.Code, pending.Username);
                Console.WriteLine($"[AuthService] Resent registration code to {pending.Email}");
                sent = true;
            }
            else
            {
                await using var db = await _dbFactory.CreateDbContextAsync();
                var account = await db.Accounts.FirstOrDefaultAsync(a => a.NormalizedEmail == normalizedEmail);

                if (account != null && account.Status == AccountStatus.Active && !account.EmailVerified)
                {
                    var code = PendingRegistrationStore.GenerateCode();
                    // This entry's username and email match the account, so
                    // ConfirmRegistrationAsync takes its existing-unverified branch and verifies
                    // that row.
                    _pendingRegs.Put(account.Username, account.NormalizedUsername, account.Email, account.NormalizedEmail, account.PasswordHash, code);
                    await _emailService.SendRegistrationCodeEmailAsync(account.Email, code, account.Username);
                    Console.WriteLine($"[AuthService] Sent registration code (legacy unverified) to {account.Email}");
                    sent = true;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AuthService] Resend verification failed for {normalizedEmail}: {ex.Message}");
        }

        // Marked whether or not anything was sent, so even unknown emails wait 90 seconds between
        // requests.
        MarkResendSent(normalizedEmail);

        return new AuthResult
        {
            ResultType = AuthResultType.Success,
            Message = sent
                ? "Check your inbox for a new verification code."
                : "If an account with this email still needs verification, check your inbox."
        };
    }

    private async Task RemoveUnverifiedAccountsBlockingRegistrationAsync(
        GameAuthDbContext db,
        string normalizedUsername,
        string normalizedEmail)
    {
        // Matches unverified rows by username or by email, so one registration can remove up to
        // two different accounts.
        var blockers = await db.Accounts
            .Where(a => !a.EmailVerified &&
                        (a.NormalizedUsername == normalizedUsername || a.NormalizedEmail == normalizedEmail))
            .ToListAsync();

        foreach (var account in blockers)
        {
            await RemoveUnverifiedAccountAsync(db, account);
        }
    }

    private async Task RemoveUnverifiedAccountAsync(GameAuthDbContext db, Account account)
    {
        // Children are removed before the account: sessions, stacks in owned storages, the
        // storages, then the player state. All are deleted in one save.
        var accountId = account.AccountId;

        var sessions = await db.AuthSessions
            .Where(s => s.AccountId == accountId)
            .ToListAsync();
        if (sessions.Count > 0)
        {
            db.AuthSessions.RemoveRange(sessions);
        }

        // Storage ids are collected first so stacks can be found by storage; stacks carry no
        // account id.
        var storageIds = await db.StorageContainers
            .Where(s => s.OwnerAccountId == accountId)
            .Select(s => s.StorageId)
            .ToListAsync();

        if (storageIds.Count > 0)
        {
            var stacks = await db.InventoryStacks
                .Where(s => storageIds.Contains(s.StorageId))
                .ToListAsync();
            if (stacks.Count > 0)
            {
                db.InventoryStacks.RemoveRange(stacks);
            }
        }

        var storages = await db.StorageContainers
            .Where(s => s.OwnerAccountId == accountId)
            .ToListAsync();
        if (storages.Count > 0)
        {
            db.StorageContainers.RemoveRange(storages);
        }

        var playerState = await db.PlayerStates.FirstOrDefaultAsync(p => p.AccountId == accountId);
        if (playerState != null)
        {
            db.PlayerStates.Remove(playerState);
        }

        db.Accounts.Remove(account);
        // Saves once per removed account, not once per batch.
        await db.SaveChangesAsync();
        Console.WriteLine($"[AuthService] Removed stale unverified account {account.Username} ({account.Email})");
    }

    private async Task SendVerificationEmailAsync(Account account)
    {
        if (_emailService == null || _verificationTokenService == null)
            throw new InvalidOperationException("Email verification is not configured");

        var token = _verificationTokenService.CreateToken(account.AccountId, account.NormalizedEmail);
        // The token is URL-escaped so characters such as "+" or "/" survive in the query string.
        var verifyLink = $"{_verifyBaseUrl}/api/verify-email?token={Uri.EscapeDataString(token)}";
        await _emailService.SendVerificationEmailAsync(account.Email, verifyLink, account.Username);
    }

    private static bool IsResendThrottled(string normalizedEmail)
    {
        // True only when a send was marked less than 90 seconds ago. An email never marked is
        // never throttled.
        return ResendThrottle.TryGetValue(normalizedEmail, out var last) &&
               DateTime.UtcNow - last < TimeSpan.FromSeconds(90);
    }

    private static void MarkResendSent(string normalizedEmail)
    {
        ResendThrottle[normalizedEmail] = DateTime.UtcNow;
    }

    private static string NormalizeUsername(string username)
    {
        // Trimmed and lowercased with invariant culture, giving the stored normalized form that
        // the queries in this class compare against.
        return username.Trim().ToLowerInvariant();
    }

    private static string NormalizeEmail(string email)
    {
        return email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits, so "émile" passes. Length is
    /// checked after trimming: 3 to 24.
    /// </summary>
    private static bool IsValidUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
            return false;

        username = username.Trim();

        if (username.Length < MinUsernameLength || username.Length > MaxUsernameLength)
            return false;

        // Alphanumeric and underscores only
        return username.All(c => char.IsLetterOrDigit(c) || c == '_');
    }

    private static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        email = email.Trim();

        if (email.Length > 254)
            return false;

        // Reject whitespace/control characters and the specials/delimiters that never
        // belong to a usable address (RFC-legal but they break our link/push plumbing).
        if (email.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "<>\"()[]\\,;:".Contains(c)))
            return false;

        var parts = email.Split('@');
        if (parts.Length != 2)
            return false;

        var local = parts[0];
        var domain = parts[1];

        if (local.Length == 0 || local.Length > 64)
            return false;

        if (!domain.Contains('.') || domain.StartsWith('.') || domain.EndsWith('.'))
            return false;

        return true;
    }

    private static bool IsValidPassword(string password)
    {
        // Users choose their own password — we only enforce a length floor, never rules.
        return !string.IsNullOrEmpty(password) && password.Length >= MinPasswordLength;
    }

    private async Task<bool> IsRateLimitedAsync(GameAuthDbContext db, string normalizedUsername, string? ipAddress)
    {
        // Only failures strictly newer than the cutoff count, so a failure becomes irrelevant 15
        // minutes after it happened.
        var cutoff = DateTime.UtcNow - AttemptWindow;

        // Check username-based rate limit
        var failuresForUsername = await db.LoginAttempts
            .CountAsync(a => a.Username == normalizedUsername 
                          && a.AttemptedAt > cutoff 
                          && !a.Success);

        if (failuresForUsername >= MaxFailedAttempts)
            return true;

        // Check IP-based rate limit (10 failures)
        if (!string.IsNullOrEmpty(ipAddress))
        {
            var failuresForIp = await db.LoginAttempts
                .CountAsync(a => a.IpAddress == ipAddress 
                              && a.AttemptedAt > cutoff 
                              && !a.Success);

            if (failuresForIp >= 10)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Saves immediately, which also flushes any other pending changes tracked by the same context.
    /// </summary>
    private async Task RecordLoginAttemptAsync(GameAuthDbContext db, string normalizedUsername, string? ipAddress, bool success)
    {
        db.LoginAttempts.Add(new LoginAttempt
        {
            Username = normalizedUsername,
            IpAddress = ipAddress,
            AttemptedAt = DateTime.UtcNow,
            Success = success
        });
        await db.SaveChangesAsync();
    }

    private async Task LiftExpiredBanIfNeededAsync(GameAuthDbContext db, Account account)
    {
        // Accounts that are not banned return at once with no queries.
        if (account.Status != AccountStatus.Banned)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Only timed bans that have ended are deactivated. Bans with a null ExpiresAt stay active
        // and keep the account banned.
        var expiredBans = await db.BanRecords
            .Where(b => b.TargetAccountId == account.AccountId && b.IsActive && b.ExpiresAt != null && b.ExpiresAt <= now)
            .ToListAsync();

        if (expiredBans.Count == 0)
        {
            return;
        }

        foreach (var ban in expiredBans)
        {
            ban.IsActive = false;
        }
        // Saved before the query below so that AnyAsync, which reads the database, no longer
        // counts the bans just deactivated.
        await db.SaveChangesAsync();

        var stillHasActiveBan = await db.BanRecords
            .AnyAsync(b => b.TargetAccountId == account.AccountId && b.IsActive);

        if (!stillHasActiveBan)
        {
            account.Status = AccountStatus.Active;
            account.UpdatedAt = DateTime.UtcNow;
        }

        // Persists the status change. When a ban is still active this save has nothing new to
        // write.
        await db.SaveChangesAsync();
    }

    /// <summary>Unwraps EF/DbUpdate wrappers to find the underlying Postgres exception.</summary>
    private static PostgresException? FindPostgresException(Exception ex)
    {
        // Follows InnerException links until it finds a PostgresException, because EF wraps the
        // provider exception inside DbUpdateException.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is PostgresException pg)
            {
                return pg;
            }
        }

        return null;
    }

    /// <summary>
    /// Developer accounts get an access pass and level 2 without lookups. Other accounts are
    /// queried. Every caller runs this after its SaveChanges.
    /// </summary>
    private async Task<string> IssueAccessTokenForAccountAsync(GameAuthDbContext db, Account account)
    {
        var hasAccessPass = account.Role == UserRole.Developer
            || await AccessPassLookup.HasAccessPassAsync(db, account.AccountId);
        var accountLevel = account.Role == UserRole.Developer
            ? 2
            : await AccountLevelLookup.GetLevelAsync(db, account.AccountId);
        return _tokenService.IssueAccessToken(
            account.AccountId,
            string.IsNullOrWhiteSpace(account.DisplayName) ? account.Username : account.DisplayName,
            account.Role,
            AccountPasswordVersion.GetUnixSeconds(account),
            hasAccessPass,
            accountLevel);
    }

    /// <summary>
    /// Stages starter data without saving: a player state at sector 1, position zero and identity
    /// rotation (RotW 1); a default storage of capacity 500 holding 100 units of definition 1; and
    /// a ship storage of capacity 40 named from the ship visual data.
    /// </summary>
    private static void AddAccountWithStarterKit(GameAuthDbContext db, Account account)
    {
        var playerState = new PlayerState
        {
            AccountId = account.AccountId,
            SectorId = 1,
            PosX = 0,
            PosY = 0,
            PosZ = 0,
            RotX = 0,
            RotY = 0,
            RotZ = 0,
            RotW = 1,
            VelX = 0,
            VelY = 0,
            VelZ = 0,
            LastSavedAt = DateTime.UtcNow,
            StarterPackageClaimed = true,
            DataJson = "{\"StarterPackageClaimed\": true}",
            ShipVisualDNA =
                "~n:Flamingo|Shuttle One,0,0,0,0,0,0|Landing Gear,3.259629E-08,-0.5444396,-6.519255E-09,0,0,0|Kestrel Engine,7.693574E-09,-0.1,-0.9553498,0,0,0|Micro Arc Ionizer,0,0,0,0,0,0|Constriction Stator Ring,0,0,0,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0|Basic Blaster,0,-0.5,1.6,0,0,180|Kestrel Storage Box,-1.670179E-08,0.1429686,0.3614956,0,0,0|Basic Miner,-2.675114E-09,0.560995,0.8242548,0,0,0|Kestrel Phoenix Wing,-1.65,-0.4,-1,0,0,0|Kestrel Phoenix Wing,1.65,-0.4,-1,0,0,180|~f:3>2;4>2|~o:3=1;4=0"
        };

        var defaultStorage = new StorageContainer
        {
            StorageId = Guid.NewGuid(),
            OwnerAccountId = account.AccountId,
            DisplayName = "Storage",
            Capacity = 500,
            UsedVolume = 0,
            Version = 1,
            CreatedAt = DateTime.UtcNow,
            IsDefault = true
        };

        var shipStorage = new StorageContainer
        {
            StorageId = Guid.NewGuid(),
            OwnerAccountId = account.AccountId,
            DisplayName = ShipVisualDNA.GetDisplayName(playerState.ShipVisualDNA),
            Capacity = 40,
            UsedVolume = 0,
            Version = 1,
            CreatedAt = DateTime.UtcNow,
            IsDefault = false,
            ServiceProviderId = "SHIP",
            ShipSlotId = 1
        };

        var minerOre = new InventoryStack
        {
            StackId = Guid.NewGuid(),
            StorageId = defaultStorage.StorageId,
            DefinitionId = 1,
            Units = 100,
            CustomData = null,
            MetaTag = string.Empty
        };

        // Nothing is saved here. The caller's SaveChanges commits all of these rows, or none when
        // it fails.
        db.Accounts.Add(account);
        db.PlayerStates.Add(playerState);
        db.StorageContainers.Add(defaultStorage);
        db.StorageContainers.Add(shipStorage);
        db.InventoryStacks.Add(minerOre);

        // Each starter item gets its own unique meta tag built from a new Guid.
        AddStarterStackByName(db, shipStorage, "M.O.D ER-1", 1, $"DR-{Guid.NewGuid():N}");
        AddStarterStackByName(db, shipStorage, "Water", 10);

        // A synchronous lookup for the volume only. If the definition is missing, the stack is
        // still added with volume 0, and the foreign key then fails at save.
        var starterFuel = db.ItemDefinitions.AsNoTracking()
            .Where(d => d.DefinitionId == 3)
            .Select(d => new { d.VolumePerUnit })
            .FirstOrDefault();
        AddStarterStack(db, shipStorage, 3, starterFuel?.VolumePerUnit ?? 0, 1000);
    }

    private static void AddStarterStackByName(GameAuthDbContext db, StorageContainer storage, string itemName, int units, string metaTag = "")
    {
        // Unlike definition 3, items looked up by name are skipped when no matching definition
        // exists, and any exception during the lookup is swallowed.
        try
        {
            var definition = db.ItemDefinitions.AsNoTracking()
                .Where(d => d.Name == itemName)
                .Select(d => new { d.DefinitionId, d.VolumePerUnit })
                .FirstOrDefault();

            if (definition != null && definition.DefinitionId > 0)
            {
                AddStarterStack(db, storage, definition.DefinitionId, definition.VolumePerUnit, units, metaTag);
            }
        }
        catch (Exception)
        {
            // Item database not ready yet, skip starter item
        }
    }

    private static void AddStarterStack(GameAuthDbContext db, StorageContainer storage, int definitionId, double volumePerUnit, int units, string metaTag = "")
    {
        // Adds the stack's volume to the container's running total, rounded by VolumeMath. For
        // example, 0.5 per unit times 10 units adds 5.
        storage.UsedVolume = VolumeMath.Round(storage.UsedVolume + (volumePerUnit * units));
        db.InventoryStacks.Add(new InventoryStack
        {
            StackId = Guid.NewGuid(),
            StorageId = storage.StorageId,
            DefinitionId = definitionId,
            Units = units,
            CustomData = null,
            MetaTag = metaTag
        });
    }

    /// <summary>
    /// Returned by GetAccountInfoAsync. LoginUsername is null unless login credentials are set.
    /// </summary>
    public sealed class AccountInfo
    {
        public Guid AccountId { get; set; }

        public string DisplayName { get; set; } = string.Empty;

        public long? SteamId { get; set; }

        public bool LoginCredentialsSet { get; set; }

        public string? LoginUsername { get; set; }
    }
}
