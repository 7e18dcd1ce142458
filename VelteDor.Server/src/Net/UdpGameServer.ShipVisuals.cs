/*
 * Applies a player's ship-edit request. It validates the new visual DNA string and diffs module
 * counts per prefab against the session's current DNA. It then charges for painted modules, takes
 * newly added modules from storages the player may reach, and returns removed ones to a storage.
 * Each charge before the refund phase registers a compensating grant, so a rejected edit can give
 * back what was taken. All of this runs under a semaphore obtained for the session's account, so
 * one edit's inventory changes and DNA save finish before another starts. On success the DNA is
 * stored on the session and persisted, stats are recalculated, and the DNA is echoed to the sender
 * and broadcast to the zone; ToItemInstance rebuilds the session's item list from stored stacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Server.Services;
using VelteDor.Auth;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>A stored stack as the session's inventory item (the wire form the client reads).</summary>
        private static ItemInstance ToItemInstance(InventoryStackDto s) => new ItemInstance
        {
            InstanceId = s.StackId.ToString(),
            DefinitionId = s.DefinitionId,
            Quantity = s.Units,
            StorageId = s.StorageId.ToString(),
            MetaTag = s.MetaTag ?? string.Empty,
            CustomData = !string.IsNullOrEmpty(s.CustomData)
                        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(s.CustomData) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>()
        };

        /// <summary>Serialise install → update packet → response so cargo shrink and the next equip can't interleave.</summary>
        private async Task HandleUpdateShipVisuals(UpdateShipVisualsPacket packet, IPEndPoint remoteEndPoint)
        {
            // Unknown or unauthenticated endpoints are dropped silently, with no response packet.
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return;

            // Drop stale visual-DNA updates that arrive after an ActivateShipSlot for this session.
            // The client can still be running its local ship-switch apply (FX bursts, per-module animations,
            // tank recentering) when the comm-channel picks up a queued UpdateShipVisuals packet that
            // pre-dates the switch. Accepting it would overwrite the just-applied slot DNA with the OLD
            // ship's modules, which manifests as "slot 2 looks right for ~5s, then snaps back to slot 1's
            // ship". Dropping by timestamp is the locked fix — the client never has a request in flight for
            // the old ship after switching, so legitimate editor saves on the new ship are unaffected.
            if (packet.Timestamp > 0 && session.LastShipSwitchUtcMs > 0 && packet.Timestamp < session.LastShipSwitchUtcMs)
            {
                // Example: a packet stamped 1000 after a switch at 1500 is dropped. A packet
                // timestamp of 0, or a session with no recorded switch (0), skips the check, so
                // such packets are always processed.
                if (_verbose)
                    Console.WriteLine($"[ShipEditor] Ignoring stale visual update for {session.PlayerName} (packet={packet.Timestamp}, switch={session.LastShipSwitchUtcMs}).");
                return;
            }

            // The lock is taken after the stale check, so stale packets never queue behind an
            // in-progress edit. The finally below releases it on every return path, including the
            // early returns inside the try.
            SemaphoreSlim shipSaveLock = GetShipDnaSaveLock(session.AccountId);
            await shipSaveLock.WaitAsync();
            try
            {
                // beforeDna is read under the lock, so it reflects any edit that finished just
                // before this one.
                var beforeDna = session.ShipVisualDNA;
                var afterDna = packet.DnaString;
                // Validation yields the normalized string used for the diff, the session,
                // persistence and the broadcast; the raw packet string is not used after this. An
                // empty validation error falls back to a generic message.
                if (!ShipVisualDNA.TryValidateDnaString(afterDna, out var normalizedAfterDna, out var dnaError))
                {
                    SendCommandResponse(remoteEndPoint, false, string.IsNullOrWhiteSpace(dnaError) ? "Invalid ship configuration." : dnaError);
                    return;
                }
                // The current DNA is resolved through ResolveStartingDna before decoding, so the
                // diff and the revert packets both use the same resolved prior configuration.
                var beforeModules = ShipVisualDNA.Decode(ShipVisualDNA.ResolveStartingDna(beforeDna)).modules;
                var afterModules = ShipVisualDNA.Decode(normalizedAfterDna).modules;

                // Counting per prefab makes the diff independent of module order: rearranging
                // modules of the same prefab yields no install and no refund.
                var beforeCountByPrefab = new Dictionary<string, int>();
                foreach (var mod in beforeModules)
                {
                    if (!beforeCountByPrefab.ContainsKey(mod.PrefabName)) beforeCountByPrefab[mod.PrefabName] = 0;
                    beforeCountByPrefab[mod.PrefabName]++;
                }

                var afterCountByPrefab = new Dictionary<string, int>();
                foreach (var mod in afterModules)
                {
                    if (!afterCountByPrefab.ContainsKey(mod.PrefabName)) afterCountByPrefab[mod.PrefabName] = 0;
                    afterCountByPrefab[mod.PrefabName]++;
                }

                // Modules to add: more present in after than before
                var toInstall = new Dictionary<string, int>();
                // Example: before {A:2, B:1} and after {A:3, C:1} gives toInstall {A:1, C:1}; the
                // next loop gives toRefund {B:1}.
                foreach (var kvp in afterCountByPrefab)
                {
                    int beforeCount = beforeCountByPrefab.ContainsKey(kvp.Key) ? beforeCountByPrefab[kvp.Key] : 0;
                    if (kvp.Value > beforeCount)
                        toInstall[kvp.Key] = kvp.Value - beforeCount;
                }

                // Modules to refund: more present in before than after
                var toRefund = new Dictionary<string, int>();
                foreach (var kvp in beforeCountByPrefab)
                {
                    int afterCount = afterCountByPrefab.ContainsKey(kvp.Key) ? afterCountByPrefab[kvp.Key] : 0;
                    if (kvp.Value > afterCount)
                        toRefund[kvp.Key] = kvp.Value - afterCount;
                }

                // The paint cost is one unit per painted module counted by TryCountPaintedModules,
                // so 3 painted modules cost 3. A failed count or a non-positive count means no
                // paint charge.
                bool paintCalcOk = ShipPaintPricing.TryCountPaintedModules(beforeModules, afterModules, out int paintedCount);
                int paintCost = (!paintCalcOk || paintedCount <= 0) ? 0 : paintedCount;

                // The inner try holds all inventory and save work; its catch reverts the client,
                // while the outer finally still releases the lock.
                try
                {
                    // Grants that give back what this edit has taken so far if it is rejected.
                    var undoCharges = new List<Func<Task>>();
                    // Undo runs the registered grants in the order they were added, each with a
                    // fresh request id. It pushes an inventory update only when at least one grant
                    // was registered.
                    async Task UndoChargesAsync()
                    {
                        foreach (var undo in undoCharges) await undo();
                        if (undoCharges.Count > 0) await SendInventoryUpdateNew(session, remoteEndPoint);
                    }

                    // Charge the paint payment before install deltas
                    if (paintCost > 0 && _inventoryService != null)
                    {
                        // Paint is taken from the default storage, or the first storage if none is
                        // default; with no storages the edit is rejected before anything is
                        // charged.
                        var paintCandidates = await _inventoryService.GetStoragesAsync(session.AccountId);
                        var paintStorage = paintCandidates.FirstOrDefault(s => s.IsDefault) ?? paintCandidates.FirstOrDefault();
                        if (paintStorage == null)
                        {
                            SendCommandResponse(remoteEndPoint, false, "No storage available for paint payment.");
                            return;
                        }

                        var paintConsumeReqId = Guid.NewGuid();
                        var paintResult = await _inventoryService.ConsumeItemAsync(
                            session.AccountId,
                            paintStorage.StorageId,
                            1, // Credits stack id
                            paintCost,
                            paintConsumeReqId,
                            "ShipPaint");
                        // A failed paint charge rejects the whole edit before any module is
                        // touched. The message tells a reported replay apart from other failures
                        // and falls back to an insufficient-credits text when the service gives no
                        // error.
                        if (!paintResult.Success)
                        {
                            string err = !paintResult.WasAlreadyApplied
                                ? paintResult.Error ?? $"Insufficient credits ({paintCost} Cr required)."
                                : "Paint payment already processed.";
                            SendCommandResponse(remoteEndPoint, false, err);

                            // Revert client to the prior DNA so it doesn't show an unpaid paint job.
                            var revertPacket = new UpdateShipVisualsPacket
                            {
                                EntityId = session.PlayerId,
                                DnaString = ShipVisualDNA.ResolveStartingDna(beforeDna),
                                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                            };
                            // The revert goes only to the requester, since the zone is only sent
                            // DNA on success.
                            var revertBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, revertPacket);
                            _udpClient!.Send(revertBytes, revertBytes.Length, remoteEndPoint);
                            return;
                        }

                        // The undo is registered only after the charge succeeded, so it grants
                        // back exactly paintCost to the same storage.
                        undoCharges.Add(() => _inventoryService.AddItemAsync(session.AccountId, paintStorage.StorageId, 1, paintCost, Guid.NewGuid(), "ShipEditor_Refund"));
                        await SendInventoryUpdateNew(session, remoteEndPoint);
                    }

                    // Storages this player may pull modules from: the active storage, plus default,
                    // unanchored and in-range service provider containers in the current sector.
                    var allowedStorageIds = new HashSet<string>();
                    // The active storage id is added as-is, whether or not it appears in the
                    // account's storage list below.
                    if (!string.IsNullOrEmpty(session.ActiveStorageId))
                        allowedStorageIds.Add(session.ActiveStorageId);

                    // Without both services only the active storage is allowed, so installs can
                    // draw only from it.
                    if (_inventoryService != null && _dbFactory != null)
                    {
                        var allStorages = await _inventoryService.GetStoragesAsync(session.AccountId);

                        await using var preflightDb = await _dbFactory.CreateDbContextAsync();
                        var myProviders = await preflightDb.ServiceProviders
                            .Where(p => p.SectorId == session.CurrentSectorId)
                            .ToListAsync();
                        // A provider is in range when its dock XZ point lies within
                        // DockAsteroidMaxCenterDistanceMeters of the player's 2D position.
                        // Providers whose dock point can't be computed are excluded.
                        float maxDist = DockAsteroidMaxCenterDistanceMeters;
                        var matchingIds = myProviders
                            .Where(p =>
                            {
                                var xz = SectorTransitionService.ProviderDockXZForStatic(p);
                                return xz.HasValue
                                    && Vector2.Distance(session.Position2D, xz.Value) <= maxDist;
                            })
                            .Select(p => p.ServiceProviderId)
                            .ToHashSet();
                        // A storage qualifies if it is the default, has no service provider, or
                        // belongs to an in-range provider. Ids are kept as strings so they compare
                        // with session.ActiveStorageId.
                        foreach (var s in allStorages)
                        {
                            if (s.IsDefault || string.IsNullOrEmpty(s.ServiceProviderId) ||
                                matchingIds.Contains(s.ServiceProviderId))
                            {
                                allowedStorageIds.Add(s.StorageId.ToString());
                            }
                        }
                    }

                    if (toInstall.Count > 0 && _inventoryService != null)
                    {
                        // One inventory snapshot serves both the availability check and the
                        // consume plan, so every module is checked before any is consumed.
                        var freshInventory = await _inventoryService.GetInventoryAsync(session.AccountId);

                        // Check that enough of each module is available in the allowed storages
                        foreach (var kvp in toInstall)
                        {
                            // Prefab names are mapped to item definitions by name; an unknown
                            // prefab in the new DNA rejects the edit and gives back the paint
                            // payment.
                            var itemDef = ItemDatabase.GetItemByName(kvp.Key);
                            if (itemDef == null)
                            {
                                Console.WriteLine($"[ShipEditor] Unknown module item '{kvp.Key}' in DNA diff — rejecting install.");
                                SendCommandResponse(remoteEndPoint, false, $"Unknown module '{kvp.Key}'.");
                                await UndoChargesAsync();
                                return;
                            }

                            // Units are summed across every allowed stack of the definition.
                            // Example: needing 3 with stacks of 2 and 2 gives 4 available, which
                            // passes; stacks in other storages are ignored.
                            int available = freshInventory
                                .Where(s => allowedStorageIds.Contains(s.StorageId.ToString()) && s.DefinitionId == itemDef.Id)
                                .Sum(s => s.Units);
                            if (available < kvp.Value)
                            {
                                SendCommandResponse(remoteEndPoint, false, $"Not enough {kvp.Key} in inventory. Have {available}, need {kvp.Value}.");
                                await UndoChargesAsync();
                                return;
                            }
                        }

                        // --- EXECUTE INSTALL PHASE ---
                        foreach (var kvp in toInstall)
                        {
                            var def = ItemDatabase.GetItemByName(kvp.Key);
                            if (def == null) continue;

                            int remainingNeeded = kvp.Value;

                            // The largest stacks are drawn first. Example: needing 3 from stacks
                            // of 2 and 5 takes all 3 from the 5-unit stack in one consume call.
                            var sources = freshInventory.Where(s => allowedStorageIds.Contains(s.StorageId.ToString()) && s.DefinitionId == def.Id).OrderByDescending(s => s.Units).ToList();
                            foreach (var src in sources)
                            {
                                if (remainingNeeded <= 0) break;
                                int toConsume = Math.Min(remainingNeeded, src.Units);
                                var reqId = Guid.NewGuid();

                                var consumeResult = await _inventoryService.ConsumeItemAsync(session.AccountId, src.StorageId, def.Id, toConsume, reqId, "ShipEditor_Install");
                                // A result marked WasAlreadyApplied is treated like a success and
                                // also gets an undo grant.
                                if (!consumeResult.Success && !consumeResult.WasAlreadyApplied)
                                {
                                    SendCommandResponse(remoteEndPoint, false, consumeResult.Error ?? $"Failed to consume {kvp.Key}.");
                                    // Units already taken by earlier calls in this loop, and the
                                    // paint payment, are given back on this path.
                                    await UndoChargesAsync();
                                    return; // Abort mid-flight - earlier charges were given back
                                }

                                // toConsume is a per-iteration local, so each undo grants back
                                // exactly what that call took from that storage.
                                undoCharges.Add(() => _inventoryService.AddItemAsync(session.AccountId, src.StorageId, def.Id, toConsume, Guid.NewGuid(), "ShipEditor_Refund"));
                                remainingNeeded -= toConsume;
                            }
                            // This is reached when the snapshot's stacks ran out before the needed
                            // count was consumed.
                            if (remainingNeeded > 0)
                            {
                                SendCommandResponse(remoteEndPoint, false, $"Not enough {kvp.Key} in inventory.");
                                return;
                            }
                        }
                    }

                    // --- EXECUTE REFUND PHASE ---
                    if (_inventoryService != null)
                    {
                        // Refunds run only after every install has succeeded, and they are not
                        // added to the undo list.
                        foreach (var kvp in toRefund)
                        {
                            string prefabName = kvp.Key;
                            int toRefundUnits = kvp.Value;

                            var def = ItemDatabase.GetItemByName(prefabName);
                            if (def == null) continue;

                            Guid? sourceStorageForGrant = null;
                            // Removed modules go to the active storage when its id parses as a
                            // Guid. Otherwise they go to the default storage, or the first storage
                            // if none is default.
                            if (Guid.TryParse(session.ActiveStorageId, out var slotGuid))
                                sourceStorageForGrant = slotGuid;
                            else
                            {
                                var allStorages = await _inventoryService.GetStoragesAsync(session.AccountId);
                                sourceStorageForGrant = (allStorages.FirstOrDefault(s => s.IsDefault) ?? allStorages.FirstOrDefault())?.StorageId;
                            }

                            // If no storage resolves, the removed modules are not granted anywhere
                            // and the edit still proceeds.
                            if (sourceStorageForGrant != null && sourceStorageForGrant != Guid.Empty)
                            {
                                var grantReqId = Guid.NewGuid();
                                await using var db = await _dbFactory!.CreateDbContextAsync();
                                var defRow = await db.ItemDefinitions.FindAsync(def.Id);
                                // Volume per unit is rounded up and defaults to 1 when the
                                // definition row is missing. Example: 0.4 per unit rounds to 1, so
                                // 3 units need 3. This total is used only for the overflow report.
                                int volPerUnit = (int)Math.Ceiling(defRow?.VolumePerUnit ?? 1);
                                int totalVolumeRequired = toRefundUnits * volPerUnit;
                                var addRes = await _inventoryService.AddItemAsync(
                                    session.AccountId, sourceStorageForGrant.Value, def.Id, toRefundUnits, grantReqId, "ShipEditor_Refund");
                                // A failed grant does not stop the edit. The overflow helper
                                // receives the amount, the required volume and the free volume
                                // summed over all of the account's containers.
                                if (!addRes.Success && !addRes.WasAlreadyApplied)
                                {
                                    var storages = await db.StorageContainers.Where(c => c.OwnerAccountId == session.AccountId).ToListAsync();
                                    InventoryGrantOverflowPlaceholder.RaiseIfAddItemFailed(
                                        addRes,
                                        session.AccountId,
                                        def.Id,
                                        toRefundUnits,
                                        totalVolumeRequired,
                                        "ShipEditor_Refund",
                                        sourceStorageForGrant,
                                        grantReqId,
                                        freeVolumeM3: InventoryGrantOverflowPlaceholder.SumFreeVolumeM3(storages));
                                }
                            }
                        }

                        // Refresh the session inventory from the storage snapshot.
                        var freshInventoryForDna = await _inventoryService.GetInventoryAsync(session.AccountId);
                        // The session's item list is rebuilt from storage after installs and
                        // refunds, so it matches what the inventory service now holds.
                        session.Inventory = freshInventoryForDna.Select(ToItemInstance).ToList();
                    }

                    // The session DNA changes only here, after every inventory step has passed;
                    // the early returns above leave it unchanged.
                    session.ShipVisualDNA = normalizedAfterDna;

                    if (_dbFactory != null)
                    {
                        var repo = new PlayerStateRepository(_dbFactory);
                        // A false result from the save is only logged; the session and clients
                        // still receive the new DNA.
                        bool ok = await repo.SaveShipVisualsAsync(session.AccountId, normalizedAfterDna);
                        if (!ok)
                            Console.WriteLine($"[ShipEditor] WARNING: SaveShipVisualsAsync returned false for {session.PlayerName}");

                        if (_accountShipService != null)
                        {
                            // A non-positive ActiveShipId falls back to ship 1 for the slot DNA
                            // update.
                            int editorShipId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
                            await _accountShipService.UpdateActiveSlotDnaAsync(session.AccountId, editorShipId, normalizedAfterDna);
                        }
                    }

                    // Stats are recalculated from the normalized DNA before the visual echo and
                    // the success response are sent.
                    await RecalcAndPushShipStatsAsync(session, normalizedAfterDna, remoteEndPoint);

                    // Broadcast visual update — echo the client's timestamp so the
                    // local player can drop this broadcast if it arrives after their own
                    // subsequent install (prevents stuck bundle=glass/glass from lag).
                    UpdateShipVisualsPacket vPkt = new UpdateShipVisualsPacket { EntityId = session.PlayerId, DnaString = normalizedAfterDna, Timestamp = packet.Timestamp };
                    byte[] vBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, vPkt);
                    // The sender gets the echo directly, and the zone gets the same bytes through
                    // BroadcastToZone.
                    _udpClient!.Send(vBytes, vBytes.Length, remoteEndPoint);
                    await BroadcastToZone(session, vBytes);

                    SendCommandResponse(remoteEndPoint, true, "Ship configuration saved.");
                    if (_verbose)
                        Console.WriteLine($"[ShipEditor] Success for {session.PlayerName}");
                }
                catch (Exception ex)
                {
                    // Any exception in the inner try ends here, including ones raised while saving
                    // or broadcasting. The response carries the exception message, and the client
                    // is sent its prior resolved DNA with a fresh timestamp.
                    Console.WriteLine($"[ShipEditor] Failed for {session.PlayerName}: {ex.Message}");
                    SendCommandResponse(remoteEndPoint, false, $"Failed: {ex.Message}");

                    // Revert client to the prior DNA.
                    var revertPacket = new UpdateShipVisualsPacket
                    {
                        EntityId = session.PlayerId,
                        DnaString = ShipVisualDNA.ResolveStartingDna(beforeDna),
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    var revertBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, revertPacket);
                    _udpClient!.Send(revertBytes, revertBytes.Length, remoteEndPoint);
                }
            }
            finally
            {
                shipSaveLock.Release();
            }
        }
    }
}
