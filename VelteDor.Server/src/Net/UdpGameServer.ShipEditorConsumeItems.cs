/*
 * Consumes an item from a player's storage for the ship editor and, when the item is a module,
 * installs it into the ship's encoded visual DNA. The handler checks the session and packet, picks
 * a source storage, enforces the module subtype limit, and consumes through the inventory service.
 * For a module it then decodes, extends, re-encodes and saves the DNA, pushes recalculated stats
 * and sends the new DNA out. If the install fails before the save finishes, the session DNA is
 * restored and the item is given back. Without an inventory service it falls back to a repository
 * that only consumes.
 */
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Protocol;
using VelteDor.Server.Services;
using System.Net;
using System.Text.Json;

namespace VelteDor.Server.Net;

public partial class UdpGameServer
{
    /// <summary>
    /// Unknown or unauthenticated senders are dropped with no reply. Most rejections below only
    /// log. The subtype rejection and the failed-install path are the only ones that send a command
    /// response, and a successful consume is the only path that sends an inventory update.
    /// </summary>
    private async Task HandleConsumeItem(IPEndPoint remoteEndPoint, ConsumeItemPacket packet)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsAuthenticated)
            return;

        // Validate RequestId is a valid non-empty GUID
        if (!Guid.TryParse(packet.RequestId, out var requestId) || requestId == Guid.Empty)
        {
            Console.WriteLine($"[ConsumeItem] REJECTED: {session.PlayerName} sent empty or invalid RequestId");
            return;
        }

        // Validate quantity
        if (packet.Quantity <= 0)
        {
            Console.WriteLine($"[ConsumeItem] REJECTED: {session.PlayerName} invalid quantity {packet.Quantity}");
            return;
        }

        Console.WriteLine($"[ConsumeItem] {session.PlayerName} consuming {packet.Quantity}x DefId={packet.DefinitionId}");

        try
        {
            if (_inventoryService != null)
            {
                var inventory = await _inventoryService.GetInventoryAsync(session.AccountId);
                var storages = await _inventoryService.GetStoragesAsync(session.AccountId);

                if (storages == null || storages.Count == 0)
                {
                    Console.WriteLine($"[ConsumeItem] FAIL: {session.PlayerName} has no storage containers");
                    return;
                }

                var requestIdStr = packet.RequestId;
                if (!Guid.TryParse(requestIdStr, out var reqId))
                {
                    reqId = Guid.NewGuid();
                }

                // Source storage precedence: a parsable SourceStorageId in the packet wins over
                // the session's ActiveStorageId, which wins over the first storage in the list.
                // For example, session A and packet B give B, while an unparsable packet value
                // with session A gives A.
                var storageId = Guid.Empty;
                if (Guid.TryParse(session.ActiveStorageId, out var sessionStorageId))
                {
                    storageId = sessionStorageId;
                }

                if (!string.IsNullOrEmpty(packet.SourceStorageId) &&
                    Guid.TryParse(packet.SourceStorageId, out var packetSourceStorageId))
                {
                    storageId = packetSourceStorageId;
                }

                if (storageId == Guid.Empty)
                {
                    storageId = storages.FirstOrDefault()?.StorageId ?? Guid.Empty;
                }

                // Reached when no candidate parsed and the first listed storage has no usable
                // StorageId.
                if (storageId == Guid.Empty)
                {
                    Console.WriteLine($"[ConsumeItem] FAIL: Could not determine a valid source storage for {session.PlayerName}");
                    return;
                }

                // Validate ModulePart subtype limit before consuming
                var consumedItemDef = ItemDatabase.GetItem(packet.DefinitionId);
                // The limit is checked against modules decoded from the current session DNA before
                // anything is consumed, so a rejected module costs the player nothing, and the
                // reason text goes back to the client.
                if (consumedItemDef != null && consumedItemDef.Type == ItemType.Module)
                {
                    var mods = ShipVisualDNA.DecodeModules(session.ShipVisualDNA);
                    if (!ShipModuleSubtypeRules.CanAddModule(mods, consumedItemDef.Name, out string reason))
                    {
                        Console.WriteLine($"[ConsumeItem] REJECTED: {session.PlayerName} - {reason}");
                        SendCommandResponse(remoteEndPoint, false, reason);
                        return;
                    }
                }

                // The parsed request id and the "ShipEditor" tag go with the consume. A result
                // with WasAlreadyApplied is treated as a repeat of the same request rather than as
                // an error.
                var result = await _inventoryService.ConsumeItemAsync(
                    session.AccountId,
                    storageId,
                    packet.DefinitionId,
                    packet.Quantity,
                    reqId,
                    "ShipEditor");

                if (!result.Success)
                {
                    if (result.WasAlreadyApplied)
                    {
                        Console.WriteLine($"[ConsumeItem] DUPLICATE REQUEST: {session.PlayerName} RequestId={packet.RequestId}");
                        return; // Silently drop duplicate, client should already have updated
                    }
                    
                    Console.WriteLine($"[ConsumeItem] FAIL: {session.PlayerName} - {result.Error}");
                    // Don't send inventory update - let client keep prediction until reconciliation
                    // or client can request fresh inventory if needed
                    return;
                }

                // Send updated inventory only on success
                await SendInventoryUpdateNew(session, remoteEndPoint);
                Console.WriteLine($"[ConsumeItem] SUCCESS: {session.PlayerName} consumed {packet.Quantity}x DefId={packet.DefinitionId}");

                // Persist ship part as a module in the player's DNA (for Ship Editor purchases)
                // ConsumeItem with a TargetPosition means this comes from the Ship Editor
                var itemDef = ItemDatabase.GetItem(packet.DefinitionId);
                Console.WriteLine($"[ConsumeItem] DEBUG: itemDef for {packet.DefinitionId} = {(itemDef != null ? $"'{itemDef.Name}' Type={itemDef.Type}" : "NULL")}");
                
                // Items that are not modules stop here: they are consumed and the inventory is
                // updated, but the DNA is left alone.
                if (itemDef != null && itemDef.Type == ItemType.Module)
                {
                    var currentDna = session.ShipVisualDNA;
                    // Set to true only once the database writes finish, or once the no-database
                    // branch has logged. The catch uses it to decide whether the consume must be
                    // undone.
                    var installSaved = false;
                    try
                    {
                        var modules = ShipVisualDNA.DecodeModules(currentDna);
                        // A ModuleSize of zero or less becomes 1, and a size that TryNormalize
                        // rejects also falls back to 1. For example, ModuleSize -3 gives 1 before
                        // normalizing.
                        var visualSize = packet.ModuleSize > 0 ? packet.ModuleSize : 1;
                        if (!ModuleVisualSizeUtility.TryNormalize(visualSize, out visualSize))
                            visualSize = 1;
                        var newModule = new ShipModuleData
                        {
                            PrefabName = itemDef.Name,
                            PosX = packet.TargetPosition.X,
                            PosY = packet.TargetPosition.Y,
                            PosZ = packet.TargetPosition.Z,
                            RotX = packet.TargetRotation.X,
                            RotY = packet.TargetRotation.Y,
                            RotZ = packet.TargetRotation.Z,
                            Size = visualSize
                        };
                        modules.Add(newModule);
                        
                        var shipName = ShipVisualDNA.GetShipName(currentDna);
                        // Re-encoding keeps the ship name from the current DNA (the scale entry is
                        // retired). Only the module list changes.
                        var updatedDna = ShipVisualDNA.Encode(modules, shipName);
                        // The session DNA is updated before the database writes; if saving throws,
                        // the catch below puts it back.
                        session.ShipVisualDNA = updatedDna;

                        // Save DNA to PostgreSQL for persistence
                        if (_dbFactory != null)
                        {
                            var playerRepo = new PlayerStateRepository(_dbFactory);
                            await playerRepo.SaveShipVisualsAsync(session.AccountId, updatedDna);

                            if (_accountShipService != null)
                            {
                                // An ActiveShipId of 0 or less writes the DNA to ship slot 1.
                                var targetShipId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
                                await _accountShipService.UpdateActiveSlotDnaAsync(session.AccountId, targetShipId, updatedDna);
                            }

                            Console.WriteLine($"[ServerInstall] DEBUG: Saved DNA to DB for {session.AccountId}");
                        }
                        else
                        {
                            // In this branch installSaved still becomes true, so a later failure
                            // does not refund. The new DNA then lives only in the session.
                            Console.WriteLine("[ServerInstall] WARNING: _dbFactory is null, DNA NOT SAVED!");
                        }
                        installSaved = true;

                        // Recalculate stats and push to client (Install module → stats up)
                        await RecalcAndPushShipStatsAsync(session, updatedDna, remoteEndPoint);

                        // Broadcast DNA update to nearby players
                        var dnaPacket = new UpdateShipVisualsPacket
                        {
                            EntityId = session.PlayerId,
                            DnaString = updatedDna,
                            Timestamp = DateTime.UtcNow.Ticks
                        };
                        var dnaData = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, dnaPacket);
                        // The requester gets the DNA packet directly, as well as through the zone
                        // broadcast that follows.
                        _udpClient.Send(dnaData, dnaData.Length, remoteEndPoint);
                        await BroadcastToZone(session, dnaData);

                        Console.WriteLine($"[ServerInstall] Installed {itemDef.Name} at {packet.TargetPosition.X},{packet.TargetPosition.Y},{packet.TargetPosition.Z}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ServerInstall] Error: {ex.Message}");
                        // A module that did not reach the database is not installed: the session
                        // DNA goes back and the consumed item is given back. A failure after the
                        // save (stats push, broadcast) leaves the install standing.
                        if (!installSaved)
                        {
                            session.ShipVisualDNA = currentDna;
                            // The refund puts the same quantity back into the same storage it was
                            // taken from. It uses a fresh request id and its own source tag, so it
                            // is not matched against the original consume's id.
                            await _inventoryService.AddItemAsync(session.AccountId, storageId, packet.DefinitionId, packet.Quantity, Guid.NewGuid(), "ShipEditor_Refund");
                            await SendInventoryUpdateNew(session, remoteEndPoint);
                            SendCommandResponse(remoteEndPoint, false, "Module install failed.");
                        }
                    }
                }
            }
            else
            {
                // Fallback to legacy repository (not persistent)
                Console.WriteLine($"[ConsumeItem] WARNING: Using legacy in-memory repository (no persistence)");
                // The legacy path works by account id string alone. It chooses no storage,
                // installs no module and sends nothing to the client, whether the consume succeeds
                // or not.
                var consumed = _storageRepository.ConsumeItemByDefinition(
                    session.AccountId.ToString(),
                    packet.DefinitionId,
                    packet.Quantity);

                if (consumed)
                {
                    Console.WriteLine($"[ConsumeItem] Legacy consume succeeded");
                }
                else
                {
                    Console.WriteLine($"[ConsumeItem] Legacy consume failed - item not found or insufficient quantity");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions that reach this point are only logged. The client receives no response,
            // even when the failure happened inside the refund steps of the inner catch.
            Console.WriteLine($"[ConsumeItem] ERROR: {ex.Message}");
        }
    }

}
