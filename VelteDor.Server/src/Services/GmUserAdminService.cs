/*
 * Handles staff account administration: case-insensitive account search with online flags, plus
 * kick, ban, delete and role changes routed through ExecuteActionAsync. Each action checks the
 * actor's role first, loads the target account, and applies CanActOnTarget before changing
 * anything. Writes go through a short-lived context from the factory, and ban and role changes
 * reload the account in that context so it is tracked. The live session list is consulted for
 * online state, for disconnecting players through the injected kick callback, and for copying a
 * changed role onto a connected player. Expired temporary roles are settled before each search.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

/// <summary>
/// GM user management: search, kick, ban, delete, and account level changes.
/// </summary>
public sealed class GmUserAdminService
{
    /// <summary>
    /// Upper bound on rows returned by a single search, applied in the database query before
    /// projection.
    /// </summary>
    private const int MaxSearchResults = 40;
    /// <summary>
    /// Queries shorter than this after trimming are rejected without touching the database.
    /// </summary>
    private const int MinQueryLength = 2;

    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly SessionRegistry _sessions;
    /// <summary>
    /// Callback that disconnects a connected player, given that player's session, its remote
    /// endpoint and the reason text shown to them.
    /// </summary>
    private readonly Action<PlayerSession, System.Net.IPEndPoint, string> _kickPlayer;

    public GmUserAdminService(
        IDbContextFactory<GameAuthDbContext> dbFactory,
        SessionRegistry sessions,
        Action<PlayerSession, System.Net.IPEndPoint, string> kickPlayer)
    {
        _dbFactory = dbFactory;
        _sessions = sessions;
        _kickPlayer = kickPlayer;
    }

    /// <summary>
    /// Lists up to MaxSearchResults accounts whose username, normalized username or display name
    /// contains the query. Results are ordered by username, and each is marked online when an
    /// authenticated live session has that account id.
    /// </summary>
    public async Task<GmUserSearchResponse> SearchAsync(PlayerSession actor, string query)
    {
        // Role checks compare UserRole values by their numeric order, so any role at or above
        // GameMaster passes.
        if (actor.Role < UserRole.GameMaster)
            return new GmUserSearchResponse { Denied = true, Error = "Game Master role required." };

        // A null query becomes empty and fails the length check. For example, " ab " trims to
        // "ab", which has length 2 and is searched as "%ab%".
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length < MinQueryLength)
        {
            return new GmUserSearchResponse
            {
                Error = $"Enter at least {MinQueryLength} characters.",
            };
        }

        // Surrounding the text with % turns the LIKE into a substring match.
        var pattern = $"%{trimmed}%";

        // Settles lapsed temporary roles first so the Role and expiry values read below are
        // current.
        await ProcessExpiredRolesAsync();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // ILike is PostgreSQL's case-insensitive LIKE. The display name is tested only when it is
        // non-null.
        var rows = await db.Accounts.AsNoTracking()
            .Where(a => EF.Functions.ILike(a.Username, pattern) ||
                        EF.Functions.ILike(a.NormalizedUsername, pattern) ||
                        (a.DisplayName != null && EF.Functions.ILike(a.DisplayName, pattern)))
            .OrderBy(a => a.Username)
            .Take(MaxSearchResults)
            .Select(a => new
            {
                a.AccountId,
                a.Username,
                a.DisplayName,
                a.Role,
                a.Status,
                a.RoleExpiresAt,
            })
            .ToListAsync();

        // Only authenticated sessions count as online, so a connection that has not logged in
        // never marks an account online.
        var onlineIds = new HashSet<Guid>(
            _sessions.GetAll()
                .Where(s => s.Item2 != null && s.Item2.IsAuthenticated)
                .Select(s => s.Item2.AccountId));

        var results = rows.Select(r => new GmUserSearchResultDto
        {
            AccountId = r.AccountId,
            Username = r.Username,
            DisplayName = r.DisplayName ?? string.Empty,
            Role = (int)r.Role,
            Status = (int)r.Status,
            IsOnline = onlineIds.Contains(r.AccountId),
            RoleExpiresAtUnixMs = r.RoleExpiresAt.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(r.RoleExpiresAt.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()
                : 0L,
        }).ToList();

        return new GmUserSearchResponse { Results = results };
    }

    /// <summary>
    /// Revert expired GM-granted roles to Player. Runs before each staff user search.
    /// </summary>
    public async Task ProcessExpiredRolesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var expired = await db.Accounts
            .Where(a => a.RoleExpiresAt != null && a.RoleExpiresAt <= now)
            .ToListAsync();

        // Returns early when nothing has expired, so no save happens.
        if (expired.Count == 0)
            return;

        foreach (var account in expired)
        {
            AccountRoleHelper.ApplyExpiryIfNeeded(account);
            // Copies the account's resulting role onto the player's live session, if they are
            // connected, so the change takes effect without a reconnect.
            SyncOnlineSessionRole(account);
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Routes a request to its handler. Each handler enforces its own minimum role, so this method
    /// checks only that a target id is present.
    /// </summary>
    public async Task<GmUserActionResponse> ExecuteActionAsync(PlayerSession actor, GmUserActionRequest request)
    {
        if (request == null || request.TargetAccountId == Guid.Empty)
            return new GmUserActionResponse { Error = "Invalid target account." };

        switch (request.Action)
        {
            case GmUserActionType.Kick:
                return await KickAsync(actor, request);
            case GmUserActionType.Ban:
                return await BanAsync(actor, request);
            case GmUserActionType.DeleteAccount:
                return await DeleteAccountAsync(actor, request);
            case GmUserActionType.SetAccountLevel:
                return await SetAccountLevelAsync(actor, request);
            default:
                return new GmUserActionResponse { Error = "Unknown action." };
        }
    }

    /// <summary>
    /// Requires GameMaster. A target that is not connected still counts as success, with a message
    /// saying so.
    /// </summary>
    private async Task<GmUserActionResponse> KickAsync(PlayerSession actor, GmUserActionRequest request)
    {
        if (actor.Role < UserRole.GameMaster)
            return new GmUserActionResponse { Denied = true, Error = "Game Master role required." };

        var target = await LoadTargetAccountAsync(request.TargetAccountId);
        if (target == null)
            return new GmUserActionResponse { Error = "Account not found." };

        if (!CanActOnTarget(actor, target, out var err))
            return new GmUserActionResponse { Error = err };

        // A lookup that finds no session is recognised by a null Item2.
        var onlineSession = _sessions.GetAll()
            .FirstOrDefault(s => s.Item2 != null && s.Item2.AccountId == target.AccountId);

        if (onlineSession.Item2 == null)
            return new GmUserActionResponse { Success = true, Message = $"{target.Username} is not online." };

        // A blank or whitespace-only reason falls back to the default text. Any other reason is
        // trimmed.
        var reason = string.IsNullOrWhiteSpace(request.Reason)
            ? "Kicked by Game Master."
            : request.Reason.Trim();
        _kickPlayer(onlineSession.Item2, onlineSession.Item1, reason);

        return new GmUserActionResponse { Success = true, Message = $"Kicked {target.Username}." };
    }

    /// <summary>
    /// Requires only Moderator. Writes a BanRecord, marks the account Banned, revokes its open auth
    /// sessions and then disconnects the player if they are online.
    /// </summary>
    private async Task<GmUserActionResponse> BanAsync(PlayerSession actor, GmUserActionRequest request)
    {
        if (actor.Role < UserRole.Moderator)
            return new GmUserActionResponse { Denied = true, Error = "Moderator role required." };

        // This copy is used only for the permission checks. Its context is gone by the time the
        // update runs.
        var target = await LoadTargetAccountWithSessionsAsync(request.TargetAccountId);
        if (target == null)
            return new GmUserActionResponse { Error = "Account not found." };

        if (!CanActOnTarget(actor, target, out var err))
            return new GmUserActionResponse { Error = err };

        var reason = string.IsNullOrWhiteSpace(request.Reason)
            ? "Banned by Game Master."
            : request.Reason.Trim();

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            // Reloads the account, with its auth sessions, in the context that will be saved, so
            // the status and revocation changes are tracked.
            target = await db.Accounts
                .Include(a => a.AuthSessions)
                .FirstOrDefaultAsync(a => a.AccountId == target.AccountId);
            if (target == null)
                return new GmUserActionResponse { Error = "Account not found." };

            // The case number is the current UTC date in yyyyMMdd form followed by the first four
            // characters of a new GUID in upper case, giving the form BAN-yyyyMMdd-XXXX.
            var date = DateTime.UtcNow.ToString("yyyyMMdd");
            var rand = Guid.NewGuid().ToString().Substring(0, 4).ToUpper();
            var caseNumber = $"BAN-{date}-{rand}";

            var banRecord = new BanRecord
            {
                CaseNumber = caseNumber,
                TargetAccountId = target.AccountId,
                ModeratorAccountId = actor.AccountId,
                Reason = reason,
                BannedAt = DateTime.UtcNow,
                IsActive = true
            };
            db.BanRecords.Add(banRecord);

            target.Status = AccountStatus.Banned;
            if (target.AuthSessions != null)
            {
                // Sessions that already have a RevokedAt keep their original time.
                foreach (var session in target.AuthSessions.Where(s => !s.RevokedAt.HasValue))
                    session.RevokedAt = DateTime.UtcNow;
            }
            // The ban is saved before the kick, so a save failure leaves the player connected and
            // returns an error instead.
            await db.SaveChangesAsync();

            var onlineSession = _sessions.GetAll()
                .FirstOrDefault(s => s.Item2 != null && s.Item2.AccountId == target.AccountId);
            if (onlineSession.Item2 != null)
                _kickPlayer(onlineSession.Item2, onlineSession.Item1, $"Banned. Case #{caseNumber}: {reason}");

            return new GmUserActionResponse { Success = true, Message = $"Banned {target.Username}. Case #{caseNumber}." };
        }
        catch (Exception ex)
        {
            // Reports the innermost exception's type and message, which shows the database error
            // rather than a wrapper.
            var baseEx = ex.GetBaseException();
            return new GmUserActionResponse { Error = $"Ban failed ({baseEx.GetType().Name}): {baseEx.Message}" };
        }
    }

    /// <summary>
    /// Checks run in this order: role, defined enum value, staff tiers for Admin only, non-negative
    /// duration, no Developer or higher, no level above the actor, and no level equal to the actor
    /// unless the actor is Admin. A DurationDays of 0 makes the role permanent, while a positive
    /// value sets an expiry.
    /// </summary>
    private async Task<GmUserActionResponse> SetAccountLevelAsync(PlayerSession actor, GmUserActionRequest request)
    {
        if (actor.Role < UserRole.GameMaster)
            return new GmUserActionResponse { Denied = true, Error = "Game Master role required." };

        if (!Enum.IsDefined(typeof(UserRole), request.TargetRole))
            return new GmUserActionResponse { Error = "Invalid account level." };

        var newRole = (UserRole)request.TargetRole;

        // Staff tiers require Admin to assign manually; temporary grants are GM+.
        if (newRole >= UserRole.Moderator && actor.Role < UserRole.Admin)
            return new GmUserActionResponse { Denied = true, Error = "Admin role required to assign staff levels." };

        if (request.DurationDays < 0)
            return new GmUserActionResponse { Error = "Duration days cannot be negative." };

        // Developer is granted by the account service, not from the GM UI.
        if (newRole >= UserRole.Developer)
            return new GmUserActionResponse { Error = "Developer is granted by the account service, not from here." };

        if (newRole > actor.Role)
            return new GmUserActionResponse { Error = $"Cannot assign a level higher than your role ({actor.Role})." };

        // An Admin can assign Admin, because this check applies only below Admin. A GameMaster
        // cannot grant GameMaster.
        if (newRole == actor.Role && actor.Role < UserRole.Admin)
            return new GmUserActionResponse { Error = $"Cannot assign a level equal to your own role ({actor.Role})." };

        var target = await LoadTargetAccountAsync(request.TargetAccountId);
        if (target == null)
            return new GmUserActionResponse { Error = "Account not found." };

        // allowSelf lets an actor change their own level. The self case skips the rule that the
        // target's role must be lower than the actor's.
        if (!CanActOnTarget(actor, target, out var err, allowSelf: true))
            return new GmUserActionResponse { Error = err };

        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.AccountId == target.AccountId);
            if (account == null)
                return new GmUserActionResponse { Error = "Account not found." };

            // Resolve any stale expiry before evaluating admin count or demotion rules.
            AccountRoleHelper.ApplyExpiryIfNeeded(account);

            // Refuse to demote the last Admin below Admin,
            // including when that one is the actor themselves.
            if (account.Role >= UserRole.Admin && newRole < UserRole.Admin)
            {
                // Looks for any other account at Admin or above. For example, with Admins A and B,
                // A can demote B, but a sole Admin cannot be demoted, even by themselves.
                var otherAdmins = await db.Accounts
                    .AnyAsync(a => a.AccountId != account.AccountId &&
                                   (int)a.Role >= (int)UserRole.Admin);
                if (!otherAdmins)
                {
                    return new GmUserActionResponse
                    {
                        Error = account.AccountId == actor.AccountId
                            ? "You are the only Admin on this server. Promote someone else to Admin before stepping down."
                            : $"{account.Username} is the only Admin on this server. Promote someone else to Admin first.",
                    };
                }
            }

            account.Role = newRole;
            // Setting the role always replaces the expiry, so a permanent assignment clears any
            // earlier temporary one.
            account.RoleExpiresAt = request.DurationDays > 0
                ? AccountRoleHelper.ComputeExpiryUtc(request.DurationDays)
                : null;
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();

            SyncOnlineSessionRole(account);

            // The message shows the expiry date, or says the role is permanent.
            var expiryNote = account.RoleExpiresAt.HasValue
                ? $" until {account.RoleExpiresAt:yyyy-MM-dd} UTC (then reverts to {UserRole.Player})"
                : " permanently";

            return new GmUserActionResponse
            {
                Success = true,
                Message = $"Set {account.Username} to {newRole}{expiryNote}.",
            };
        }
        catch (Exception ex)
        {
            var baseEx = ex.GetBaseException();
            return new GmUserActionResponse { Error = $"Set level failed ({baseEx.GetType().Name}): {baseEx.Message}" };
        }
    }

    /// <summary>
    /// Updates only the first live session found for the account, and changes nothing when the
    /// player is offline.
    /// </summary>
    private void SyncOnlineSessionRole(Account account)
    {
        var onlineSession = _sessions.GetAll()
            .FirstOrDefault(s => s.Item2 != null && s.Item2.AccountId == account.AccountId);
        if (onlineSession.Item2 != null)
            onlineSession.Item2.Role = account.Role;
    }

    /// <summary>
    /// Requires Admin and refuses self-deletion. It disconnects the player, then deletes the
    /// account along with its ban records and inventory actions.
    /// </summary>
    private async Task<GmUserActionResponse> DeleteAccountAsync(PlayerSession actor, GmUserActionRequest request)
    {
        if (actor.Role < UserRole.Admin)
            return new GmUserActionResponse { Denied = true, Error = "Admin role required to delete accounts." };

        if (request.TargetAccountId == actor.AccountId)
            return new GmUserActionResponse { Error = "You cannot delete your own account." };

        var target = await LoadTargetAccountAsync(request.TargetAccountId);
        if (target == null)
            return new GmUserActionResponse { Error = "Account not found." };

        if (!CanActOnTarget(actor, target, out var err))
            return new GmUserActionResponse { Error = err };

        try
        {
            var onlineSession = _sessions.GetAll()
                .FirstOrDefault(s => s.Item2 != null && s.Item2.AccountId == target.AccountId);
            // The player is disconnected before any database work begins.
            if (onlineSession.Item2 != null)
                _kickPlayer(onlineSession.Item2, onlineSession.Item1, "Account deleted by administrator.");

            await using var db = await _dbFactory.CreateDbContextAsync();
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.AccountId == target.AccountId);
            if (account == null)
                return new GmUserActionResponse { Error = "Account not found." };

            // Removes bans both against this account and issued by it, so no ban record still
            // refers to the deleted account id. All the removals commit in one SaveChanges.
            db.BanRecords.RemoveRange(
                db.BanRecords.Where(b => b.TargetAccountId == target.AccountId ||
                                         b.ModeratorAccountId == target.AccountId));
            db.InventoryActions.RemoveRange(
                db.InventoryActions.Where(a => a.AccountId == target.AccountId));

            db.Accounts.Remove(account);
            await db.SaveChangesAsync();

            return new GmUserActionResponse { Success = true, Message = $"Deleted account {target.Username}." };
        }
        catch (Exception ex)
        {
            var baseEx = ex.GetBaseException();
            return new GmUserActionResponse { Error = $"Delete failed ({baseEx.GetType().Name}): {baseEx.Message}" };
        }
    }

    /// <summary>
    /// Acting on yourself is allowed only when allowSelf is set. Any other target must have a
    /// strictly lower role than the actor, so a GameMaster cannot act on another GameMaster.
    /// </summary>
    private static bool CanActOnTarget(PlayerSession actor, Account target, out string error, bool allowSelf = false)
    {
        if (target.AccountId == actor.AccountId)
        {
            if (!allowSelf)
            {
                error = "You cannot perform this action on your own account.";
                return false;
            }
            error = string.Empty;
            return true;
        }

        if (target.Role >= actor.Role)
        {
            error = $"Cannot act on user with equal or higher role ({target.Role}).";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns an untracked snapshot from a context that is disposed on return. It is used only for
    /// checks, and any writes reload the account.
    /// </summary>
    private async Task<Account?> LoadTargetAccountAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.AccountId == accountId);
    }

    /// <summary>
    /// Includes AuthSessions, but the entity leaves with its disposed context, so BanAsync reloads
    /// the account before changing it.
    /// </summary>
    private async Task<Account?> LoadTargetAccountWithSessionsAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Accounts.Include(a => a.AuthSessions).FirstOrDefaultAsync(a => a.AccountId == accountId);
    }
}
