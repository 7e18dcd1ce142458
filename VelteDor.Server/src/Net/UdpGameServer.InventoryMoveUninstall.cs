/*
 * Handles two client requests on a UDP game server: moving an inventory item between storages, and
 * uninstalling a ship module in exchange for a refunded item. A move must pass session, rate-limit
 * and packet checks. It then goes to the persistent inventory service, which may shrink a
 * whole-stack move to what fits, or to the in-memory storage repository when no service is set. An
 * uninstall removes one module from the session's encoded ship string and refunds one unit of the
 * matching item into the player's storages. Only after the refund succeeds does it save and
 * broadcast the new string; if the refund fails, the session is restored and the old string is
 * re-sent. The broadcast helpers send to ready sessions in a sector, and the inventory helper
 * sends a snapshot of items, storage names and a default storage ID.
 */
using System.Net;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;

namespace VelteDor.Server.Net
{
    using System.Net.Sockets;
    using VelteDor.Data;
    using VelteDor.Server.Services;
    using VelteDor.Shared.Gameplay;
    using Microsoft.EntityFrameworkCore;
    using global::VelteDor.Shared.Protocol.Serialization;
    using VelteDor.Shared.Protocol;

    using global::VelteDor.Shared.Protocol.Messages;
    using System;



    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Runs as async void, so the caller cannot await it or observe its exceptions. The outer
        /// try/catch is what keeps a thrown exception from escaping. Failures are logged, and some
        /// of them also send the client a move result packet with a reason.
        /// </summary>
        private async void HandleInventoryMove(InventoryMovePacket packet, IPEndPoint remoteEndPoint)
        {
            try
            {
                var session = _sessions.GetSession(remoteEndPoint);
                // Drop delayed non-auth moves after logout/disconnect. Without this, a queued
                // Inventory Move could hit the account container ACL after the UDP session was cleared.
                if (session == null || !session.IsAuthenticated) return;

                // TryConsume decides per session whether this move may go ahead. A rejected move
                // changes nothing except the session's rejection counter, and the client gets no
                // reply.
                if (!InventoryMoveLimits.TryConsume(session))
                {
                    session.MovesRejected++;
                    // Logs the first rejection and then only every hundredth one (100, 200, ...),
                    // so rejections 2 through 99 and 101 through 199 are silent.
                    if (session.MovesRejected == 1 || session.MovesRejected % 100 == 0)
                        Console.WriteLine($"[Move] RATE LIMITED: {session.PlayerName} exceeded 5/s " +
                                          $"(burst 20); {session.MovesRejected} move(s) dropped.");
                    return;
                }

                // Anti-spam: Validate packet contents
                if (string.IsNullOrEmpty(packet.ItemInstanceId) || string.IsNullOrEmpty(packet.TargetStorageId))
                {
                    if (_verbose) Console.WriteLine($"[Move] Invalid request from {session.PlayerName}");
                    return;
                }

                // Check if RequestId is valid (non-empty)
                if (packet.RequestId == Guid.Empty)
                {
                    // The RequestId is later passed to TransferAsync, whose result can report a
                    // request as already applied. Moves without an ID are dropped here, and the
                    // client gets no reply.
                    Console.WriteLine($"[Move] REJECTED: {session.PlayerName} sent empty RequestId");
                    return;
                }

                if (_verbose) Console.WriteLine($"[Move] {session.PlayerName} moving Item {packet.ItemInstanceId} to {packet.TargetStorageId}");
                
                // Use persistent inventory service if available
                if (_inventoryService != null)
                {
                    // Get the item to find its StorageId (source container)
                    var inventory = await _inventoryService.GetInventoryAsync(session.AccountId);
                    // The client's item ID is matched against the text form of each StackId, and
                    // the first match wins. Items in every storage of the account are searched, so
                    // the source container comes from the found item, not from the packet.
                    var item = inventory.FirstOrDefault(x => x.StackId.ToString() == packet.ItemInstanceId);
                    
                    if (item == null)
                    {
                        Console.WriteLine($"[Move] FAIL: Item {packet.ItemInstanceId} not found for {session.PlayerName}");
                        // Unlike the earlier checks, failures from here on send the client a
                        // reason string via SendMoveResultAsync.
                        await SendMoveResultAsync(remoteEndPoint, packet, attempted: 0, transferred: packet.Units,
                            reason: "That item is no longer there.");
                        return;
                    }

                    // Parse destination storage ID
                    if (!Guid.TryParse(packet.TargetStorageId, out Guid destStorageGuid))
                    {
                        Console.WriteLine($"[Move] FAIL: Invalid target storage ID format");
                        await SendMoveResultAsync(remoteEndPoint, packet, attempted: 0, transferred: item.Units,
                            reason: "That storage can't be used.");
                        return;
                    }

                    // Partial move: 0 (or >= stack) = whole stack; positive = split off N units.
                    int transferUnits = packet.Units > 0 ? Math.Min(packet.Units, item.Units) : item.Units;

                    // Whole-stack drag onto a storage with less free room than the stack: move what
                    // fits (leaving the remainder in the source container) instead of failing — one
                    // partial transfer is still ONE journal action, hence one undo.
                    if (packet.Units <= 0)
                    {
                        // transferUnits is already set here. For a 10-unit stack, Units 3 gives 3,
                        // Units 15 gives 10, and Units 0 or negative gives 10. This block only
                        // runs for the whole-stack case.
                        var moveDef = ItemDatabase.GetItem(item.DefinitionId);
                        var dstContainer = (await _inventoryService.GetStoragesAsync(session.AccountId))
                            .FirstOrDefault(s => s.StorageId == destStorageGuid);
                        if (moveDef != null && moveDef.VolumePerUnit > 0 && dstContainer != null)
                        {
                            // Integer division floors the free room into whole units. For example,
                            // capacity 100, used 70 and 4 per unit gives 7, so a 10-unit stack
                            // moves 7. If fits is 0, or the stack already fits, transferUnits is
                            // left as is and TransferAsync decides the outcome. A missing
                            // definition, zero volume or unknown destination skips the check.
                            int fits = (dstContainer.Capacity - dstContainer.UsedVolume) / moveDef.VolumePerUnit;
                            if (fits > 0 && fits < transferUnits)
                            {
                                if (_verbose) Console.WriteLine($"[Move] Partial: {fits} of {transferUnits} fit in {packet.TargetStorageId}");
                                transferUnits = fits;
                            }
                        }
                    }

                    // The source storage, definition ID and meta tag all come from the server's
                    // copy of the item. From the packet, only the destination and the request ID
                    // are used.
                    var result = await _inventoryService.TransferAsync(
                        session.AccountId,
                        item.StorageId, 
                        destStorageGuid,
                        item.DefinitionId,
                        transferUnits,
                        packet.RequestId,
                        item.MetaTag);
                    
                    if (!result.Success)
                    {
                        // A request reported as already applied ends quietly, with no result
                        // packet and no inventory resend.
                        if (result.WasAlreadyApplied)
                        {
                            // This is expected - client may retransmit during packet loss spikes
                            // But should NOT consume server resources repeatedly
                            Console.WriteLine($"[Move] DUPLICATE REQUEST: {session.PlayerName} RequestId={packet.RequestId}");
                            return;
                        }
                        
                        Console.WriteLine($"[Move] FAIL: {session.PlayerName} - {result.Error}");
                        await SendMoveResultAsync(remoteEndPoint, packet, attempted: 0, transferred: item.Units,
                            reason: "Couldn't move it: " + result.Error);
                        return;
                    }

                    // Only a successful transfer reaches this point, so the inventory refresh is
                    // sent before any partial-fit note.
                    await SendInventoryUpdateNew(session, remoteEndPoint);

                    // Partial fit wasn't an error — tell them what happened (undo hint included).
                    if (transferUnits < item.Units && packet.Units <= 0)
                    {
                        // This can only be true when the fit check above shrank a whole-stack
                        // move. For example, 7 of a 10-unit stack moved gives "Only 7 of 10 fit",
                        // and the other 3 units stay in the source storage.
                        await SendMoveResultAsync(remoteEndPoint, packet, attempted: transferUnits,
                            transferred: item.Units,
                            reason: $"Only {transferUnits} of {item.Units} fit; the rest stayed where it was.");
                    }

                    if (_verbose) Console.WriteLine($"[Move] SUCCESS: {item.DefinitionId} x{item.Units} → {packet.TargetStorageId}");
                    return;
                }

                // Fallback: Old in-memory repository (DEPRECATED)
                Console.WriteLine($"[Move] WARNING: Using legacy in-memory repository (no persistence)");
                // Ownership in the repository is keyed by the account ID as a string. An item is
                // only found if its InstanceId matches the packet exactly, among that owner's
                // items.
                var itemOld = _storageRepository.GetItemsForOwner(session.AccountId.ToString()).Find(x => x.InstanceId == packet.ItemInstanceId);
                
                if (itemOld == null) 
                {
                    Console.WriteLine($"[Move] FAIL: Item {packet.ItemInstanceId} not owned by {session.PlayerName}");
                    return;
                }
                
                string sourceStorageId = itemOld.StorageId;

                // Execute Move
                bool success = _storageRepository.MoveItem(sourceStorageId, packet.TargetStorageId, packet.ItemInstanceId);
                
                // The legacy outcome is only logged; the client gets no result packet or inventory
                // update on either branch.
                if (success)
                {
                    if (_verbose) Console.WriteLine($"[Move] Legacy move succeeded");
                }
                else
                {
                     Console.WriteLine($"[Move] Legacy move failed");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. No reply reaches the client, so a thrown service
                // call leaves the client waiting for a result.
                Console.WriteLine($"[Move] ERROR: {ex.Message}");
            }
        }

        /// <summary>
        /// Requires IsReady rather than IsAuthenticated. The work is ordered so that the session
        /// change can be undone: edit the ship string, refund, and then either roll back or persist
        /// and broadcast.
        /// </summary>
        private async Task HandleUninstall(UninstallModulePacket packet, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsReady) return;
            
            if (_verbose)
                Console.WriteLine($"[Uninstall] Request from {session.PlayerName} for {packet.PrefabName} at Station {packet.ServiceProviderId}");
            
            Console.WriteLine($"[Uninstall] DEBUG: HandleUninstall Executing (Version 2.0 with Fallback)");


            // 1. Unmanufacture Logic (Modify DNA)
            // Decode
            string currentDna = session.ShipVisualDNA;
            Console.WriteLine($"[Uninstall] Raw DNA: '{currentDna}'");

            if (string.IsNullOrEmpty(currentDna)) 
            {
                Console.WriteLine($"[Uninstall] DNA is empty/null. Cannot uninstall.");
                return;
            }
            
            // Decodes the session's ship string into a mutable module list. The first module with
            // the same prefab name and every axis within 0.1 of the requested position is chosen.
            var modules = ShipVisualDNA.DecodeModules(currentDna);
            
            ShipModuleData targetModule = null;
            // Robust check with float types and epsilon
            foreach(var m in modules) 
            {
                // For example, a module stored at (1.00, 2.00, 3.05) matches a request for (1.0,
                // 2.0, 3.0). One at (1.0, 2.0, 3.2) does not, because its Z differs by 0.2.
                if (m.PrefabName == packet.PrefabName && 
                    Math.Abs(m.PosX - packet.TargetPosition.X) < 0.1f &&
                    Math.Abs(m.PosY - packet.TargetPosition.Y) < 0.1f &&
                    Math.Abs(m.PosZ - packet.TargetPosition.Z) < 0.1f)
                {
                    targetModule = m; 
                    break;
                }
            }

            if (targetModule == null)
            {
                 Console.WriteLine($"[Uninstall] Module not found: {packet.PrefabName} at ({packet.TargetPosition.X}, {packet.TargetPosition.Y}, {packet.TargetPosition.Z})");
                 // Debug: list all modules
                 Console.WriteLine($"[Uninstall] Available Modules in DNA:");
                 // Printing every decoded module lets a mismatch in name or position be compared
                 // against the request by hand.
                 foreach(var m in modules) Console.WriteLine($"   - {m.PrefabName} at ({m.PosX}, {m.PosY}, {m.PosZ})");
                 return;
            }

            // Remove
            modules.Remove(targetModule);
            
            // Re-encode
            string baseDna = ShipVisualDNA.GetShipName(currentDna);
            // The name is read from the old DNA so the re-encoded string keeps it and differs only
            // in the module list (the scale entry is retired).
            
            // We can re-encode the whole thing
            string newDna = ShipVisualDNA.Encode(modules, baseDna);
             
            // Update Session (Tentative)
            var originalDna = session.ShipVisualDNA;
            // The session takes the new string before the refund is tried. originalDna keeps the
            // old value, so the failure branch can restore it exactly.
            session.ShipVisualDNA = newDna;
            
            // 2. Refund Item (Transactional)
            bool refundSuccess = false;
            try
            {
                if (_dbFactory != null && _inventoryService != null)
                {
                     using var db = await _dbFactory.CreateDbContextAsync();
                     // The refund definition is found by matching its Name to the prefab name. If
                     // no definition matches, no refund is attempted, refundSuccess stays false,
                     // and the uninstall rolls back.
                     var itemDef = await db.ItemDefinitions.FirstOrDefaultAsync(d => d.Name == packet.PrefabName);
                 
                 
                     if (itemDef != null)
                     {
                         // Retry loop to handle transient DB/Lock issues
                         int retries = 3;
                         // Allows up to three refund attempts 50 ms apart. An exception thrown
                         // inside the loop jumps straight to the catch, with refundSuccess still
                         // false, so it also leads to the rollback.
                         while (retries > 0)
                         {
                             if (await RefundItemToStationAsync(session.AccountId, packet.ServiceProviderId, itemDef.DefinitionId, 1))
                             {
                                 refundSuccess = true;
                                 break;
                             }
                             retries--;
                             await Task.Delay(50); // Brief delay before retry
                         }
                     }
                }
            }
            catch (Exception ex)
            {
                 Console.WriteLine($"[Uninstall] ERROR during refund: {ex.Message}");
            }

            if (!refundSuccess)
            {
                 Console.WriteLine($"[Uninstall] Refund FAILED for {packet.PrefabName}. Rolling back.");
                 // Restoring the session field undoes the tentative edit. Nothing has been
                 // persisted at this point, so no database change needs reversing.
                 session.ShipVisualDNA = originalDna; // Rollback memory
                 modules.Add(targetModule); // Rollback list conceptually (mostly for debug)
                 
                 // FORCE RE-SYNC TO FIX STALE GHOST
                 // Client thought it was deleted, but server failed. We must tell client "It exists".
                 var syncPacket = new UpdateShipVisualsPacket 
                 { 
                     EntityId = session.PlayerId, 
                     DnaString = originalDna, 
                     Timestamp = DateTime.UtcNow.Ticks 
                 };
                 var syncBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, syncPacket);
                 // The unchanged string goes both to the requester and to other ready players in
                 // the same sector, so every view returns to the pre-uninstall ship.
                 _udpClient.Send(syncBytes, syncBytes.Length, remoteEndPoint);
                 await BroadcastToZone(session, syncBytes);
                 
                 // No explicit "UninstallResult" needed if we just Force Sync.
                 // The absence of the item (if client removed it) vs presence (if rollback) handles it.
                 // Actually, simply sending the 900 packet back triggers "RefreshShip" on client.
                 return; 
            }
            
            // 3. DB Operations (Persist Visuals)
            if (_dbFactory != null) 
            {
                // A successful refund already needed _dbFactory, so on this path the save to the
                // player state and the slot update both run.
                var repo = new PlayerStateRepository(_dbFactory);
                // Use AccountId for persistence
                await repo.SaveShipVisualsAsync(session.AccountId, newDna);
                
                 // SYNC TO SLOT 0 (Hangar Requirement)
                 if (_accountShipService != null) {
                      // A non-positive ActiveShipId falls back to slot 1. For example,
                      // ActiveShipId 0 updates slot 1, and ActiveShipId 4 updates slot 4.
                      int sId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
                      await _accountShipService.UpdateActiveSlotDnaAsync(session.AccountId, sId, newDna);
                 }
            }
            
            // 4. Update & Notify
            await RecalcAndPushShipStatsAsync(session, newDna, remoteEndPoint, push: false);

            // Broadcast Visuals
            var updatePacket = new UpdateShipVisualsPacket 
            { 
                EntityId = session.PlayerId, 
                DnaString = newDna, 
                Timestamp = DateTime.UtcNow.Ticks 
            };
            // Sent directly to the requester, because the BroadcastToZone overload taking a
            // session skips the session whose PlayerId matches the origin.
            var bytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, updatePacket);
            _udpClient.Send(bytes, bytes.Length, remoteEndPoint);
            await BroadcastToZone(session, bytes);

            Console.WriteLine($"[Uninstall] Success: Removed {packet.PrefabName}");
        }

         /// <summary>
         /// Returns true as soon as any candidate storage accepts the item. Candidates are first
         /// the account's storages at the given service provider, ordered by StorageId. If there
         /// are none, all of the account's storages are used, default ones first. If every add
         /// fails, an overflow event is raised before returning false.
         /// </summary>
         private async Task<bool> RefundItemToStationAsync(Guid accountId, string serviceProviderId, int defId, int quantity)
        {
            if (_dbFactory == null || _inventoryService == null) return false;
            
             using var db = await _dbFactory.CreateDbContextAsync();
                 
                 // 1. Find Storage at Station (Outpost/Cantina)
                 var containers = await db.StorageContainers
                     .Where(s => s.OwnerAccountId == accountId && s.ServiceProviderId == serviceProviderId)
                     .OrderBy(s => s.StorageId)
                     .Select(s => s.StorageId)
                     .ToListAsync();

                 if (containers.Count == 0)
                 {
                     Console.WriteLine($"[Uninstall] No containers found at {serviceProviderId} for {accountId}. checking all storage...");
                     
                     // FIX: Fallback to ANY storage (Default/Cargo) to allow refunding at non-station ports
                     containers = await db.StorageContainers
                         .Where(s => s.OwnerAccountId == accountId)
                         .OrderBy(s => s.IsDefault ? 0 : 1) // Prefer Default if exists, else random/ordered
                         .ThenBy(s => s.StorageId)
                         .Select(s => s.StorageId)
                         .ToListAsync();
                 }

                 if (containers.Count == 0)
                 {
                     Console.WriteLine($"[Uninstall] FAIL: Player {accountId} has NO storage containers anywhere.");
                     return false;
                 }

                 // 2. Attempt to Add to ANY available container
                 var reqId = Guid.NewGuid();
                 Console.WriteLine($"[Uninstall] Trace: Found {containers.Count} containers. Attempting refund...");
                 foreach (var storageId in containers)
                 {
                     Console.WriteLine($"[Uninstall] Trace: Trying Storage {storageId}...");
                     // One request ID is shared by all container attempts within a call. Each
                     // retry from HandleUninstall calls this method again, so each retry gets a
                     // new ID.
                     var addRes = await _inventoryService.AddItemAsync(accountId, storageId, defId, quantity, reqId, "Uninstall", null, null);
                     if (addRes.Success)
                     {
                         Console.WriteLine($"[Uninstall] Refunded DefId {defId} to {storageId} (Success)");
                         return true;
                     }
                     else
                     {
                         Console.WriteLine($"[Uninstall] Trace: Failed to add to {storageId}. Error: {addRes.Error}");
                     }
                 }

                 Console.WriteLine($"[Uninstall] Trace: All containers failed.");
                 // Surface the failed grant to audit/admin/client — do not swallow a DB/auth failure as "jammed".
                 var allContainers = await db.StorageContainers
                     .Where(s => s.OwnerAccountId == accountId)
                     .ToListAsync();
                 var defForVolume = await db.ItemDefinitions.FindAsync(defId);
                 // The needed volume is rounded up to a whole number. A missing definition counts
                 // as 1 per unit, so a single refunded unit with no definition needs 1.
                 int volumeNeededM3 = (int)Math.Ceiling((defForVolume?.VolumePerUnit ?? 1) * quantity);
                 InventoryGrantOverflowPlaceholder.Raise(new InventoryGrantOverflowEvent
                 {
                     AccountId = accountId,
                     DefinitionId = defId,
                     Units = quantity,
                     VolumeNeededM3 = volumeNeededM3,
                     FreeVolumeM3 = InventoryGrantOverflowPlaceholder.SumFreeVolumeM3(allContainers),
                     Source = "Uninstall",
                     Reason = InventoryGrantOverflowReason.NoSpaceAnywhere,
                     RequestId = reqId
                 });
                 // Returning false sends HandleUninstall into another retry. Up to three failed
                 // calls can each raise their own overflow event for the same uninstall.
                 Console.WriteLine($"[Uninstall] FAIL: Could not fit item in any of {containers.Count} containers.");
                 return false;
        }

        private Task BroadcastToZone(PlayerSession originInfo, byte[] data)
        {
            // Sends synchronously to each ready session in the origin's sector except the origin
            // player itself, then returns an already-completed task.
            foreach(var kvp in _sessions.GetAll())
            {
                var session = kvp.Item2;
                if(session.IsReady && session.CurrentSectorId == originInfo.CurrentSectorId && session.PlayerId != originInfo.PlayerId)
                {
                    _udpClient.Send(data, data.Length, kvp.Item1);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike the overload that takes a session, this one excludes no one. Every ready session
        /// whose sector equals sectorId receives the data.
        /// </summary>
        private Task BroadcastToZone(int sectorId, byte[] data)
        {
            foreach(var kvp in _sessions.GetAll())
            {
                var session = kvp.Item2;
                if(session.IsReady && session.CurrentSectorId == sectorId)
                {
                    _udpClient.Send(data, data.Length, kvp.Item1);
                }
            }
            return Task.CompletedTask;
        }

        // --- HELPER METHODS ---

        private async Task SendInventoryUpdate(PlayerSession session, IPEndPoint remoteEndPoint)
        {
            // Builds the snapshot from the in-memory repository, not from the persistent inventory
            // service. Each call only adds to session.KnownStorageIds, so storage IDs seen earlier
            // keep their names in later packets.
            if (session == null) return;
            
            // Use unified repository (replaces _worldPersistence)
            var items = _storageRepository.GetItemsForOwner(session.AccountId.ToString());
            
            // Sync storage IDs from items to session for tracking
            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.StorageId))
                    session.KnownStorageIds.Add(item.StorageId);
            }
            
            // Also ensure names are synced for these storage IDs
            var namesToSend = new Dictionary<string, string>();
            foreach (var storageId in session.KnownStorageIds)
            {
                 // Only IDs the repository has a name for are sent, so unnamed storages are simply
                 // absent from StorageNames.
                 if (_storageRepository.StorageNames.TryGetValue(storageId, out var name))
                 {
                     namesToSend[storageId] = name;
                 }
            }
            
            // Get default storage from database
            string defaultStorageId = string.Empty;
            if (_inventoryService != null)
            {
                var dbStorages = await _inventoryService.GetStoragesAsync(session.AccountId);
                // Picks a storage marked IsDefault, or else the first storage returned. With no
                // service or no storages, DefaultStorageId stays the empty string.
                var defaultStorage = dbStorages.FirstOrDefault(s => s.IsDefault) ?? dbStorages.FirstOrDefault();
                if (defaultStorage != null)
                {
                    defaultStorageId = defaultStorage.StorageId.ToString();
                }
            }
            
            var packet = new InventoryPacket
            {
                Items = items,
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                StorageNames = namesToSend,
                DefaultStorageId = defaultStorageId
            };
    
            var bytes = PacketCodec.Encode(NetMsgId.Inventory, packet);
            _udpClient.Send(bytes, bytes.Length, remoteEndPoint);
            if (_verbose) Console.WriteLine($"[Inventory] Sent {items.Count} items to {session.PlayerName}, default={defaultStorageId}");
            
            // Only the storage lookup above actually suspends. Without an inventory service the
            // method runs fully synchronously, and this await returns immediately.
            await Task.CompletedTask;
        }
    }
}
