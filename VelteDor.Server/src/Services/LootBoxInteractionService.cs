/*
 * Serves two requests for loot boxes held in the active registry: reading their contents and
 * moving stacks into the player's ship cargo. Both requests first pass the same validation under
 * the box's lock. That validation checks session readiness, box existence, expiry, a proximity
 * limit of 75 and ownership. Looting additionally claims a per-box interaction flag, so only one
 * transfer runs on a box at a time. Stacks are granted one by one through the inventory service,
 * and each is removed from the box only after its grant succeeds. The loop stops at the first
 * failed grant. A box left with no units is handed to the optional destruction handler. Locks are
 * held only for short sections and never across an await.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelteDor.Server.Net;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Server-authoritative loot box read + per-stack transfer into the active ship cargo hold.
/// </summary>
public sealed class LootBoxInteractionService
{
    private readonly ActiveLootBoxRegistry _lootBoxes;
    private readonly IInventoryService _inventory;
    /// <summary>
    /// When this is null, emptied boxes are never destroyed by this service.
    /// </summary>
    private readonly DestructionHandler? _destruction;

    public LootBoxInteractionService(
        ActiveLootBoxRegistry lootBoxes,
        IInventoryService inventory,
        DestructionHandler? destruction = null)
    {
        _lootBoxes = lootBoxes;
        _inventory = inventory;
        _destruction = destruction;
    }

    public LootBoxContentsGetResponse GetContents(PlayerSession session, LootBoxContentsGetRequest request)
    {
        var response = new LootBoxContentsGetResponse
        {
            RequestId = request.RequestId,
            LootBoxEntityId = request.LootBoxEntityId,
        };

        if (!TryValidateSessionAndBox(session, request.LootBoxEntityId, out var box, out var error))
        {
            response.Success = false;
            response.Error = error ?? "Unavailable.";
            return response;
        }

        response.Success = true;
        // Validation succeeded, so box is non-null here, and the caller gets copies rather than
        // the live stacks.
        response.Contents = SnapshotContents(box!);
        return response;
    }

    public async Task<LootBoxInteractResponse> TryLootAsync(
        PlayerSession session,
        LootBoxInteractRequest request)
    {
        var response = new LootBoxInteractResponse
        {
            RequestId = request.RequestId,
            LootBoxEntityId = request.LootBoxEntityId,
        };

        if (!TryValidateSessionAndBox(session, request.LootBoxEntityId, out var box, out var error))
        {
            response.Success = false;
            response.Error = error ?? "Unavailable.";
            return response;
        }

        bool acquired;
        // A test-and-set flag is used instead of holding the lock because the transfer awaits, and
        // a C# lock cannot span an await.
        lock (box!.LockObject)
        {
            acquired = !box.InteractionLocked;
            if (acquired)
                box.InteractionLocked = true;
        }

        // A second concurrent loot on the same box fails at once with "busy" instead of waiting.
        if (!acquired)
        {
            response.Success = false;
            response.Error = "Loot box is busy.";
            return response;
        }

        try
        {
            return await TransferLootAsync(session, box, request, response);
        }
        finally
        {
            // Clearing the flag in finally means an exception during the transfer cannot leave the
            // box busy forever.
            lock (box.LockObject)
                box.InteractionLocked = false;
        }
    }

    private bool TryValidateSessionAndBox(
        PlayerSession session,
        int lootBoxEntityId,
        out ActiveLootBoxRecord? box,
        out string? error)
    {
        box = null;
        error = null;

        // Rejects a null session, a session that is not ready, or an empty account id.
        if (session is null || !session.IsReady || session.AccountId == Guid.Empty)
        {
            error = "Not ready.";
            return false;
        }

        var record = _lootBoxes.TryGetByStructureEntityId(lootBoxEntityId);
        if (record is null)
        {
            error = "Loot box not found.";
            return false;
        }

        box = record;
        lock (box.LockObject)
        {
            if (box.IsDestroyed)
            {
                error = "Loot box expired.";
                return false;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Expiry compares Unix milliseconds, and a box counts as expired from the exact
            // timestamp onward.
            if (now >= box.ExpirationTimestampMs)
            {
                error = "Loot box expired.";
                return false;
            }

            var playerPosition = session.WorldPosition;
            var boxPosition = box.Position;
            // The limit is a distance of 75 as measured by WorldPos.DistanceTo, and exactly 75
            // still passes.
            if (!IsWithinProximity(in playerPosition, in boxPosition, 75f))
            {
                error = "Too far from loot box.";
                return false;
            }

            // Another pilot is blocked only while an owner is set and the ownership window is
            // still open. Example: with an owner set but the ownership time already passed, anyone
            // may loot.
            if (now < box.OwnershipExpirationTimestampMs &&
                box.CurrentOwnerPlayerId.HasValue &&
                box.CurrentOwnerPlayerId.Value != session.PlayerId)
            {
                error = "Loot box is locked by another pilot.";
                return false;
            }
        }

        return true;
    }

    private async Task<LootBoxInteractResponse> TransferLootAsync(
        PlayerSession session,
        ActiveLootBoxRecord box,
        LootBoxInteractRequest request,
        LootBoxInteractResponse response)
    {
        if (_inventory is null)
        {
            response.Success = false;
            response.Error = "Inventory unavailable.";
            return response;
        }

        // The cargo hold is looked up, or created if absent, before the box contents are checked,
        // so even an empty box can lead to a new cargo hold.
        var cargoId = await _inventory.GetShipCargoStorageIdAsync(session.AccountId, session.ActiveShipId)
            ?? await _inventory.EnsureShipCargoAsync(session.AccountId, session.ActiveShipId, "Ship Cargo", 100);

        List<LootItemStack> toTransfer;
        lock (box.LockObject)
        {
            // An empty box counts as success with empty lists, and it is offered for destruction.
            if (box.Contents.Count == 0)
            {
                response.Success = true;
                response.LootedStacks = Array.Empty<LootItemStack>();
                response.RemainingStacks = Array.Empty<LootItemStack>();
                DestroyIfEmpty(box);
                return response;
            }

            // The returned list holds the live stack objects rather than copies, which is what
            // lets RemoveStackFromBox find them by reference later.
            toTransfer = ResolveTransferStacks(box, request);
            if (toTransfer.Count == 0)
            {
                response.Success = false;
                response.Error = "Requested items are not in this loot box.";
                response.RemainingStacks = SnapshotContents(box);
                return response;
            }
        }

        var looted = new List<LootItemStack>();
        string? lastError = null;

        foreach (var stack in toTransfer)
        {
            var customData = string.IsNullOrWhiteSpace(stack.CustomData)
                ? null
                : stack.CustomData;

            // Each stack gets a fresh Guid for that argument, so two grants never share one.
            var result = await _inventory.AddItemAsync(
                session.AccountId,
                cargoId,
                stack.DefinitionId,
                stack.Units,
                Guid.NewGuid(),
                "LootBox",
                customData,
                stack.MetaTag);

            // The first failed grant stops the loop, and every later stack stays in the box.
            // Example: in a LootAll of three stacks where the second does not fit, the first is
            // looted and the other two remain.
            if (!result.Success)
            {
                lastError = result.Error ?? "Cargo full.";
                break;
            }

            // A copy is reported, since the removal below takes the units off the live stack.
            looted.Add(CopyOf(stack));
            lock (box.LockObject)
                RemoveStackFromBox(box, stack);
        }

        response.LootedStacks = looted.ToArray();
        // The remaining snapshot leaves out stacks that have dropped to zero units.
        response.RemainingStacks = SnapshotContents(box);

        if (looted.Count == 0)
        {
            response.Success = false;
            response.Error = lastError ?? "Cargo full.";
            return response;
        }

        response.Success = true;
        // A partial transfer still reports success, but with error text. A complete one clears the
        // error to an empty string.
        if (looted.Count < toTransfer.Count)
            response.Error = lastError ?? "Some items did not fit in cargo.";
        else
            response.Error = string.Empty;

        DestroyIfEmpty(box);
        return response;
    }

    private void DestroyIfEmpty(ActiveLootBoxRecord box)
    {
        if (HasRemainingLoot(box))
            return;

        _destruction?.TryDestroyEmptyLootBox(box);
    }

    private static bool HasRemainingLoot(ActiveLootBoxRecord box)
    {
        lock (box.LockObject)
            return box.Contents.Any(c => c.Units > 0);
    }

    private static List<LootItemStack> ResolveTransferStacks(
        ActiveLootBoxRecord box,
        LootBoxInteractRequest request)
    {
        // ToList makes a new list over the same stack objects. Later removals from box.Contents
        // therefore do not disturb the loop over this list.
        if (request.LootAll)
            return box.Contents.ToList();

        // Selection priority is LootAll, then a valid index, then the first stack of the requested
        // definition that still has units. An index outside the range falls through to the
        // definition match.
        if (request.StackIndex >= 0 && request.StackIndex < box.Contents.Count)
            return new List<LootItemStack> { box.Contents[request.StackIndex] };

        if (request.DefinitionId > 0)
        {
            var match = box.Contents.FirstOrDefault(
                s => s.DefinitionId == request.DefinitionId && s.Units > 0);
            if (match is not null)
                return new List<LootItemStack> { match };
        }

        return new List<LootItemStack>();
    }

    private static void RemoveStackFromBox(ActiveLootBoxRecord box, LootItemStack stack)
    {
        // The granted stack itself loses the units, so of two identical stacks the one looted
        // leaves the box.
        var existing = box.Contents.FirstOrDefault(c => ReferenceEquals(c, stack));
        if (existing is null)
            return;

        // existing and stack are the same object, so this always reaches zero and removes the
        // stack. That is why the looted entry is copied first.
        existing.Units -= stack.Units;
        if (existing.Units <= 0)
            box.Contents.Remove(existing);
    }

    /// <summary>
    /// Returns detached copies, so callers never hold the live stacks that later transfers modify.
    /// </summary>
    private static LootItemStack[] SnapshotContents(ActiveLootBoxRecord box)
    {
        lock (box.LockObject)
        {
            return box.Contents
                .Where(s => s.Units > 0)
                .Select(CopyOf)
                .ToArray();
        }
    }

    /// <summary>
    /// Null MetaTag and CustomData become empty strings in the copy.
    /// </summary>
    private static LootItemStack CopyOf(LootItemStack s) => new()
    {
        DefinitionId = s.DefinitionId,
        Units = s.Units,
        MetaTag = s.MetaTag ?? string.Empty,
        CustomData = s.CustomData ?? string.Empty,
    };

    private static bool IsWithinProximity(in WorldPos a, in WorldPos b, float maxDistance)
        => a.DistanceTo(in b) <= maxDistance;
}
