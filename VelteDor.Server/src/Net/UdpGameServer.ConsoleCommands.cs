/*
 * Runs slash commands that a client sends as text, on behalf of the session bound to the sender's
 * endpoint. The text is trimmed and split on spaces, and the lower-cased first token picks a
 * branch: /give writes items into a target's storage through the inventory service, /tp moves the
 * caller and sends a sector jump acknowledgement, /ban stores a ban record, revokes auth sessions
 * and kicks the player, /stat_full refills vitals and saves them, /liteproj tunes the projectile
 * congestion tracker, and /help lists commands. Each outcome reaches the caller through
 * SendCommandResponse, and an outer catch turns any thrown exception into an error reply.
 * ApplyStatFullCommand is the helper /stat_full uses to write the same values to the stats row and
 * the live session.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// Gates every command twice: senders without an authenticated session get no reply at all,
    /// while authenticated sessions below Moderator get a rejection that shows their numeric role.
    /// Only after both checks is the text parsed.
    /// </summary>
    private async Task ProcessConsoleCommand(string command, IPEndPoint sender)
    {
        // Sessions are looked up by endpoint, so the command always acts as whoever is bound to
        // this address and port.
        var session = _sessions.GetSession(sender);
        if (session == null || !session.IsAuthenticated)
        {
            // Silent ignore for security
            return;
        }

        // Authorization check: Moderator or higher required
        if (session.Role < UserRole.Moderator)
        {
            // Role checks compare enum values, so the order in which UserRole members are
            // declared decides who may run what.
            Console.WriteLine($"[Command] REJECTED: {session.PlayerName} (Role={session.Role}, Int={(int)session.Role}) tried to run: {command}");
            SendCommandResponse(sender, false, $"Insufficient permissions. You are Role={(int)session.Role}");
            return;
        }

        // Trimming happens after the role checks, so a blank or whitespace-only command from a
        // Moderator returns silently with no reply.
        command = command?.Trim();
        if (string.IsNullOrEmpty(command))
            return;

        Console.WriteLine($"[Command] Received from {session.PlayerName} (Role={session.Role}, AccountId={session.AccountId}): {command}");

        try
        {
            // Only the space character separates tokens; RemoveEmptyEntries collapses runs of
            // spaces, so "/tp  1 2 3" still yields four tokens, but a tab stays inside a token.
            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 1)
                return;

            // Lower-casing the verb makes "/GIVE" and "/give" the same command; arguments keep
            // their case.
            var verb = parts[0].ToLower();

            if (verb == "/give")
            {
                // Role permissions check: Admin or higher required for give
                if (session.Role < UserRole.Admin)
                {
                    SendCommandResponse(sender, false, "Insufficient permissions for /give.");
                    return;
                }

                // Four tokens are required, so the amount is always present; an optional fifth
                // token names a storage box and any further tokens are ignored.
                if (parts.Length < 4)
                {
                    Console.WriteLine("[Command] Usage: /give <player> <item> <amount>");
                    SendCommandResponse(sender, false, "Usage: /give <player> <item> <amount>");
                    return;
                }

                var targetName = parts[1];
                var itemArg = parts[2];
                int amount = 1;
                string boxArg = null; // Will be resolved to BoxId via DB lookup

                if (parts.Length > 3)
                {
                    var amtStr = parts[3];
                    // Any value int.TryParse accepts, including zero or a negative number, passes
                    // on to the inventory service unchanged.
                    if (!int.TryParse(amtStr, out amount))
                    {
                        Console.WriteLine($"[Command] Invalid amount: {amtStr}");
                        SendCommandResponse(sender, false, $"Invalid amount: {amtStr}");
                        return;
                    }

                    if (parts.Length > 4)
                    {
                        boxArg = parts[4];
                    }
                }

                // Find target session first
                var targetEntry = _sessions.GetAll().FirstOrDefault(kvp => kvp.Item2.PlayerName == targetName);
                // The target must be online: PlayerName is compared exactly and case-sensitively,
                // and the first matching session is used.
                if (targetEntry.Item2 == null)
                {
                    Console.WriteLine($"[Command] Target player '{targetName}' not found online.");
                    SendCommandResponse(sender, false, $"Target player '{targetName}' not found online.");
                    return;
                }
                var targetSession = targetEntry.Item2;

                // Resolve item
                int itemId = -1;
                // A numeric argument is taken as an item id only if that id exists; otherwise it
                // falls through to the name lookup, so "42" with no item 42 is tried as a name.
                if (int.TryParse(itemArg, out var parsedId))
                {
                    if (ItemDatabase.GetItem(parsedId) != null)
                        itemId = parsedId;
                }
                if (itemId == -1)
                {
                    var def = ItemDatabase.GetItemByName(itemArg);
                    if (def != null)
                        itemId = def.Id;
                }

                if (itemId == -1)
                {
                    Console.WriteLine($"[Command] Item '{itemArg}' not found.");
                    SendCommandResponse(sender, false, $"Item '{itemArg}' not found.");
                    return;
                }

                var itemDef = ItemDatabase.GetItem(itemId);
                // The reply uses the catalogue name, or "Item {id}" when that name is null.
                var itemName = itemDef?.Name ?? $"Item {itemId}";

                // Resolve target storage (BoxId): explicit 5th arg or default storage box via DB
                Guid targetBoxGuid = Guid.Empty;
                // Three outcomes: an explicit fifth token must parse as a GUID, otherwise the
                // target's default box is read from the database, and with no database factory the
                // command is refused.
                if (!string.IsNullOrEmpty(boxArg))
                {
                    if (!Guid.TryParse(boxArg, out targetBoxGuid))
                    {
                        Console.WriteLine($"[Command] Invalid Box ID format: {boxArg}");
                        SendCommandResponse(sender, false, $"Invalid Box ID format: {boxArg}");
                        return;
                    }
                }
                else if (_dbFactory != null)
                {
                    // Lookup the target player's default storage box (IsDefault=true)
                    await using var lookupDb = await _dbFactory.CreateDbContextAsync();
                    // Picks a container owned by the target account and flagged IsDefault; with
                    // more than one flagged, FirstOrDefault applies no ordering.
                    var defaultBox = await lookupDb.StorageContainers
                        .Where(sc => sc.OwnerAccountId == targetSession.AccountId && sc.IsDefault)
                        .FirstOrDefaultAsync();
                    if (defaultBox != null)
                    {
                        targetBoxGuid = defaultBox.StorageId;
                        Console.WriteLine($"[Command] Using default storage box: {defaultBox.DisplayName ?? targetBoxGuid.ToString()}");
                    }
                    else
                    {
                        // No default box found — reject to prevent orphaned items
                        Console.WriteLine("[Command] Target player has no default storage box (IsDefault=true).");
                        SendCommandResponse(sender, false, "Target player has no default storage box.");
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("[Command] Database not available for storage lookup.");
                    SendCommandResponse(sender, false, "Database not available.");
                    return;
                }

                // Add item via InventoryService
                if (_inventoryService != null)
                {
                    // volumeDelta is computed before the grant so a refused grant can be
                    // routed to the overflow path with the same figures.
                    var deliveryId = Guid.NewGuid();
                    // A second context is opened here so the item definition and, on failure, the
                    // target's containers are read in the same unit.
                    await using var itemDb = await _dbFactory.CreateDbContextAsync();
                    var givenDef = await itemDb.ItemDefinitions.FindAsync(itemId);
                    // Volume is rounded up to a whole number: 6 units at 0.25 per unit give 1.5,
                    // stored as 2; without a definition each unit counts as 1, so 6 units give 6.
                    var volumeDelta = (int)Math.Ceiling(amount * (givenDef?.VolumePerUnit ?? 1));
                    // One deliveryId per command ties the grant and any overflow record together,
                    // and "AdminCommand" tags the source of both.
                    var result = await _inventoryService.AddItemAsync(
                        targetSession.AccountId, targetBoxGuid,
                        itemId, amount, deliveryId, "AdminCommand");
                    if (result.Success)
                    {
                        var msg = $"Given {amount}x {itemName} to {targetName}";
                        Console.WriteLine($"[Command] {msg}");
                        SendCommandResponse(sender, true, msg);

                        // Push inventory update to target using the session's stored endpoint
                        var targetEndpoint = _sessions.GetAll()
                            .FirstOrDefault(kvp => kvp.Item2.PlayerName == targetName).Item1;
                        if (targetEndpoint != null)
                        {
                            await SendInventoryUpdateNew(targetSession, targetEndpoint);
                        }
                    }
                    else
                    {
                        // Hand the refused grant to the overflow route, sized against the
                        // target's free store volume.
                        var storeContainers = await itemDb.StorageContainers
                            .Where(c => c.OwnerAccountId == targetSession.AccountId)
                            .ToListAsync();
                        // The free volume passed here is summed over every container the target
                        // owns, not only the chosen box; the caller is told of the failure
                        // afterwards either way.
                        InventoryGrantOverflowPlaceholder.RaiseIfAddItemFailed(
                            result, targetSession.AccountId, itemId, amount, volumeDelta,
                            "AdminCommand", targetBoxGuid, deliveryId,
                            null, null,
                            InventoryGrantOverflowPlaceholder.SumFreeVolumeM3(storeContainers));
                        Console.WriteLine($"[Command] Failed to give item: {result.Error}");
                        SendCommandResponse(sender, false, $"Failed to give item: {result.Error}");
                    }
                }
                else
                {
                    // With no inventory service the caller gets a reply but nothing is logged.
                    SendCommandResponse(sender, false, "Inventory service not available.");
                }
            }
            else if (verb == "/tp")
            {
                // Needs three coordinates after the verb; extra tokens are ignored.
                if (parts.Length < 4)
                {
                    SendCommandResponse(sender, false, "Usage: /tp <x> <y> <z>");
                    return;
                }

                // InvariantCulture makes "1.5" parse the same on any server locale, and
                // NumberStyles.Float also accepts a sign and an exponent such as "1e3"; if any one
                // coordinate fails, nothing is moved.
                if (float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
                {
                    // Only the caller's own session is moved; position is written first, then
                    // velocity is zeroed and the movement state and baseline are reset.
                    session.WorldPosition = WorldPos.FromMeters(x, y, z);
                    session.Velocity = new Vec3f(0f, 0f, 0f);
                    _movement.ResetToManoeuvre(session);
                    ResetMovementBaseline(session);
                    // Any pending permitted teleport and its target are cleared so they do not
                    // apply on top of this move.
                    session.AllowedTeleport = false;
                    session.TeleportTargetWorld = null;
                    Console.WriteLine($"[Command] Teleporting {session.PlayerName} to ({x}, {y}, {z})");

                    // The acknowledgement carries the current sector id and seed, so the client is
                    // repositioned within the sector it is already in, stamped with server time in
                    // milliseconds and the current tick.
                    var jumpBox = new SectorJumpAck
                    {
                        PlayerId = session.PlayerId,
                        NewSectorId = session.CurrentSectorId,
                        NewSectorSeed = _sectorSeed,
                        SpawnPosition = session.WorldPosition,
                        SpawnRotation = session.Rotation,
                        ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        ServerTick = _serverTick
                    };
                    var jumpPacket = PacketCodec.Encode(NetMsgId.SectorJumpAck, jumpBox);
                    // The jump packet goes straight to the sender over UDP before the text reply.
                    _udpClient.Send(jumpPacket, jumpPacket.Length, sender);
                    SendCommandResponse(sender, true, $"Teleported to {x}, {y}, {z}");
                }
                else
                {
                    SendCommandResponse(sender, false, "Invalid coordinates.");
                }
            }
            else if (verb == "/ban")
            {
                // Needs a username and at least one word of reason; the reason is rebuilt from
                // tokens two onward joined by single spaces, so repeated spaces collapse.
                if (parts.Length < 3)
                {
                    SendCommandResponse(sender, false, "Usage: /ban <username> <reason>");
                    return;
                }
                var targetUsername = parts[1];
                var reason = string.Join(" ", parts.Skip(2));

                if (_dbFactory != null)
                {
                    try
                    {
                        await using var db = await _dbFactory.CreateDbContextAsync();
                        Account? targetAccount = null;
                        // Both sides are lower-cased so the username match ignores case; the
                        // Include loads auth sessions so they can be revoked in the same context.
                        var usernameLower = targetUsername.ToLower();
                        targetAccount = await db.Accounts
                            .Include(a => a.AuthSessions)
                            .FirstOrDefaultAsync(a => a.Username.ToLower() == usernameLower);

                        if (targetAccount == null)
                        {
                            SendCommandResponse(sender, false, $"User '{targetUsername}' not found.");
                        }
                        else if (targetAccount.Role >= session.Role)
                        {
                            // Only accounts ranked strictly below the caller can be banned; an
                            // equal role is refused too.
                            SendCommandResponse(sender, false, $"Cannot ban user with equal or higher role ({targetAccount.Role}).");
                        }
                        else
                        {
                            var dateStr = DateTime.UtcNow.ToString("yyyyMMdd");
                            var randomHex = Guid.NewGuid().ToString().Substring(0, 4).ToUpper();
                            // The case number is "BAN-", the UTC date as yyyyMMdd, and the first
                            // four hex characters of a new GUID in upper case.
                            var caseNumber = $"BAN-{dateStr}-{randomHex}";

                            var banRecord = new BanRecord
                            {
                                CaseNumber = caseNumber,
                                TargetAccountId = targetAccount.AccountId,
                                ModeratorAccountId = session.AccountId,
                                Reason = reason,
                                BannedAt = DateTime.UtcNow,
                                IsActive = true
                            };

                            // The ban record, the Banned status and every revocation are tracked
                            // in one context and written by the single SaveChangesAsync below.
                            db.BanRecords.Add(banRecord);
                            targetAccount.Status = AccountStatus.Banned;

                            int revokedCount = 0;
                            if (targetAccount.AuthSessions != null)
                            {
                                // Only sessions not yet revoked are stamped, so earlier revocation
                                // times are kept.
                                foreach (var authSess in targetAccount.AuthSessions.Where(s => s.RevokedAt == null))
                                {
                                    authSess.RevokedAt = DateTime.UtcNow;
                                    revokedCount++;
                                }
                            }

                            await db.SaveChangesAsync();

                            // The kick runs only after the save succeeded; if saving throws, the
                            // catch below replies with the error and the player stays connected.
                            var activeSession = _sessions.GetAll().FirstOrDefault(kvp => kvp.Item2.AccountId == targetAccount.AccountId);
                            if (activeSession.Item2 != null)
                            {
                                KickPlayer(activeSession.Item2, activeSession.Item1, $"Banned. Case #{caseNumber}: {reason}");
                            }

                            var msg = $"Banned {targetAccount.Username}. Case #{caseNumber}";
                            Console.WriteLine($"[Ban] {msg} by {session.PlayerName}");
                            SendCommandResponse(sender, true, msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Ban] Error: {ex}");
                        // GetBaseException gives the innermost exception, so the caller sees the
                        // underlying database error rather than an outer wrapper such as EF Core's
                        // DbUpdateException.
                        var inner = ex.GetBaseException();
                        SendCommandResponse(sender, false, $"DB Error ({inner.GetType().Name}): {inner.Message}");
                    }
                }
                else
                {
                    SendCommandResponse(sender, false, "Database unavailable.");
                }
            }
            else if (verb == "/stat_full")
            {
                // /stat_full — applies the chosen stat(s), persists the current vitals and
                // pushes the fresh ShipStats back over UDP so the client's display updates.
                if (parts.Length < 2)
                {
                    SendCommandResponse(sender, false, "Usage: /stat_full energy|radiation|structure|shield|heat|all");
                    return;
                }

                // "hull" is accepted as an alias for structure, though the usage text does not
                // list it.
                var statArg = parts[1].ToLowerInvariant();
                if (statArg is not ("energy" or "shield" or "radiation" or "structure" or "hull" or "heat" or "all"))
                {
                    SendCommandResponse(sender, false, "Unknown stat. Usage: /stat_full energy|radiation|structure|shield|heat|all");
                    return;
                }

                if (_shipStatsService is null || _dbFactory is null)
                {
                    SendCommandResponse(sender, false, "Stats service unavailable.");
                    return;
                }

                // The starting hull is resolved from the session's visual DNA and passed to the
                // recalculation; a null result means no stats exist yet for this ship.
                var startingHull = ShipVisualDNA.ResolveStartingDna(session.ShipVisualDNA);
                var stats = await RecalcSessionStatsAsync(session, startingHull, false);
                if (stats is null)
                {
                    SendCommandResponse(sender, false, "No ship stats found. Reconnect to initialize.");
                    return;
                }

                // The helper changes the stats row and the session together; all five current
                // vitals are then saved, whichever one was filled.
                var chatMsg = ApplyStatFullCommand(statArg, stats, session);

                await _shipStatsService.SaveCurrentVitalsAsync(session.AccountId, stats.CurrentEnergy,
                    stats.CurrentStructure, stats.CurrentShield, stats.Current_Heat, stats.CurrentRadiation);

                // Push fresh stats to the client so the in-game display updates immediately.
                SendShipStatsUpdate(sender, stats, session);
                SendCommandResponse(sender, true, chatMsg);
            }
            else if (verb == "/liteproj")
            {
                // Every /liteproj form needs the tracker, including the bare report.
                if (_projectileCongestionTracker == null)
                {
                    SendCommandResponse(sender, false, "Projectile congestion tracker unavailable.");
                    return;
                }

                // /liteproj on|off|auto sets the control mode; /liteproj <maxShots> <interval> [<visibleCap>]
                // tunes the salvo; bare /liteproj only reports.
                if (parts.Length == 2)
                {
                    // A single argument sets the control mode; bare /liteproj skips both branches
                    // and only reports the current settings.
                    var mode = parts[1].ToLowerInvariant();
                    if (mode == "on")
                        _projectileCongestionTracker.Control = LiteProjectileControl.ManualOn;
                    else if (mode == "off")
                        _projectileCongestionTracker.Control = LiteProjectileControl.ManualOff;
                    else if (mode == "auto")
                        _projectileCongestionTracker.Control = LiteProjectileControl.Automatic;
                    else
                    {
                        SendCommandResponse(sender, false, "Usage: /liteproj on|off|auto");
                        return;
                    }
                    Console.WriteLine($"[LiteProj] {session.PlayerName} set control={_projectileCongestionTracker.ControlToken}");
                }
                else if (parts.Length >= 3)
                {
                    // Checks run in order maxShots (1–255), interval (0.1–60 s), visibleCap
                    // (1–65535), and all come before any assignment, so a rejected value leaves
                    // the tracker unchanged.
                    if (!int.TryParse(parts[1], out int maxShots) || maxShots < 1 || maxShots > 255)
                    {
                        SendCommandResponse(sender, false, "maxShots must be 1-255.");
                        return;
                    }
                    if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float intervalSec)
                        || intervalSec < 0.1f || intervalSec > 60f)
                    {
                        SendCommandResponse(sender, false, "interval must be 0.1-60 seconds.");
                        return;
                    }
                    if (parts.Length >= 4)
                    {
                        if (!int.TryParse(parts[3], out int visibleCap) || visibleCap < 1 || visibleCap > ushort.MaxValue)
                        {
                            SendCommandResponse(sender, false, "visibleCap must be 1-65535.");
                            return;
                        }
                        // The cap is assigned only when a fourth token was given; otherwise the
                        // existing cap is kept.
                        _projectileCongestionTracker.VisibleBoltCap = visibleCap;
                    }
                    _projectileCongestionTracker.LiteMaxShots = maxShots;
                    _projectileCongestionTracker.LiteFireInterval = TimeSpan.FromSeconds(intervalSec);
                    Console.WriteLine($"[LiteProj] {session.PlayerName} set maxShots={maxShots} interval={intervalSec}s visibleCap={_projectileCongestionTracker.VisibleBoltCap}");
                }
                // The reply reads back every setting after any change, including the shooter
                // threshold, which this command cannot set.
                SendCommandResponse(sender, true,
                    $"LiteProjectile: control={_projectileCongestionTracker.ControlToken} " +
                    $"maxShots={_projectileCongestionTracker.LiteMaxShots} " +
                    $"interval={_projectileCongestionTracker.LiteFireInterval.TotalSeconds:0.##}s " +
                    $"visibleCap={_projectileCongestionTracker.VisibleBoltCap} " +
                    $"threshold={_projectileCongestionTracker.ShooterThreshold} " +
                    $"shooters (visual only — damage unaffected)");
            }
            else if (verb == "/help")
            {
                // The help line lists the Moderator commands and the Admin-only /give.
                SendCommandResponse(sender, true, "Commands (Moderator+): /tp <x> <y> <z> | /ban <user> <reason> | /stat_full energy|radiation|structure|shield|heat|all | /liteproj [<maxShots> <interval>]\nAdmin+: /give <player> <item> <amount>");
            }
            else
            {
                // Unmatched verbs still get a reply, unlike blank input above.
                SendCommandResponse(sender, false, "Unknown command. Type /help for list.");
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged here, while the /ban catch logs the full exception.
            Console.WriteLine($"[Command] Error: {ex.Message}");
            SendCommandResponse(sender, false, $"Command error: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills the vital named by <paramref name="stat"/> ("all" fills every one) to its maximum on
    /// both the stats row and the live session, and returns the chat reply.
    /// </summary>
    private static string ApplyStatFullCommand(string stat, VelteDor.Data.Entities.ShipStats stats, PlayerSession session)
    {
        // "all" makes every branch below run; otherwise exactly one branch matches the validated
        // stat.
        bool all = stat == "all";
        if (all || stat == "energy")
            session.CurrentEnergy = stats.CurrentEnergy = stats.EnergyCapacity;
        if (all || stat == "shield")
            session.CurrentShield = stats.CurrentShield = stats.MaxShield;
        // "structure" and its alias "hull" both fill structure.
        if (all || stat is "structure" or "hull")
            session.CurrentStructure = stats.CurrentStructure = stats.MaxStructure;
        if (all || stat == "radiation")
            session.CurrentRadiation = stats.CurrentRadiation = stats.RadiationCapacity;
        if (all || stat == "heat")
        {
            session.Current_Heat = stats.Current_Heat = stats.Thermal_Capacity;
            // The thermal state is recomputed from the session's heat and its own
            // Thermal_Capacity, so it matches the heat just set.
            session.ThermalState = ThermalSimulation.GetState(session.Current_Heat, session.Thermal_Capacity);
        }
        // The reply lists all five vitals even when only one was filled, each rounded to a whole
        // number by F0, so a 1200-capacity tank shows "energy 1200/1200".
        return $"{(all ? "All stats" : stat)} set to full: energy {stats.CurrentEnergy:F0}/{stats.EnergyCapacity:F0}, " +
               $"shield {stats.CurrentShield:F0}/{stats.MaxShield:F0}, structure {stats.CurrentStructure:F0}/{stats.MaxStructure:F0}, " +
               $"radiation {stats.CurrentRadiation:F0}/{stats.RadiationCapacity:F0}, heat {stats.Current_Heat:F0}/{stats.Thermal_Capacity:F0}.";
    }
}
