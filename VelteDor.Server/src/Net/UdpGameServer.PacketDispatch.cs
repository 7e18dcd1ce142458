/*
 * Takes one received UDP datagram, decodes it and hands the result to the handler that owns that
 * message id, passing the sender's endpoint with it. PacketCodec.TryDecode turns the bytes into a
 * NetMsgId and a message object. The switch then casts that object to the type its case expects
 * and calls the handler, awaiting some handlers and calling others directly. Packets that fail to
 * decode or have no case are passed to LogUnknownMessage and dropped. Exceptions are caught and
 * written to the console, so the returned task does not fault because of a bad packet or a failing
 * handler.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteDor.Server.Net;

/// <summary>
/// Simple UDP-based server that keeps track of connected clients and their last known
/// positions.  Intended to be extended to handle more message types over time.
/// </summary>
public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// Works on the datagram bytes in data, and uses remoteEndPoint as the only client identity
    /// given to handlers. Every handler and the RequestInventory lookup gets that endpoint, and the
    /// lookup finds the session through it. Awaited handlers finish before the returned task
    /// completes, so a caller that awaits this method processes packets one after another.
    /// </summary>
    private async Task ProcessPacketAsync(byte[] data, int bytesRead, IPEndPoint remoteEndPoint)
    {
        // One try spans decode and dispatch. Any exception from the codec, from a cast in a case,
        // or from an awaited handler lands in the single catch at the end, and nothing is sent
        // back to the client.
        try
        {
            // Debug: log raw packet before full decode
            if (data.Length >= 3)
            {
                // Reads bytes 1 and 2 as a little-endian 16-bit id, skipping byte 0. For example,
                // bytes 0x10 and 0x01 give 0x10 | (0x01 << 8) = 0x0110 = 272. The Length >= 3
                // guard keeps both indexes in range, and this peek happens before and apart from
                // the real decode.
                ushort rawMsgId = (ushort)(data[1] | (data[2] << 8));
                // Compares against raw numeric literals rather than NetMsgId members, so these log
                // lines follow the numbers and not the enum names.
                if (rawMsgId == 207) // ConsumeItem
                {
                    Console.WriteLine($"[DEBUG] Received ConsumeItem raw packet, length={data.Length}, from {remoteEndPoint}");
                }
                else if (rawMsgId == 222 || rawMsgId == 223) // GmCheatsGet or GmCheatsSet
                {
                    // Casting the raw id to NetMsgId makes the interpolation print the enum member
                    // name when the value is defined, and the bare number otherwise.
                    Console.WriteLine($"[DEBUG] Received {(NetMsgId)rawMsgId} length={data.Length} from {remoteEndPoint}");
                }
            }

            // When TryDecode returns false, msgId and message are not read. When it succeeds, the
            // runtime type of message has to match the cast in the matching case below, or that
            // cast throws InvalidCastException into the catch.
            if (!PacketCodec.TryDecode(data, out NetMsgId msgId, out object message))
            {
                // Additional debug for failed decode
                if (data.Length >= 3)
                {
                    // Computed again because the earlier rawMsgId exists only inside the first if
                    // block. For an id the enum does not define, the log shows the number.
                    ushort rawMsgId = (ushort)(data[1] | (data[2] << 8));
                    Console.WriteLine($"[DEBUG] Failed to decode packet: rawMsgId={(NetMsgId)rawMsgId}, length={data.Length}");
                }
                // A packet that fails to decode gets no reply. It is logged here, and the method
                // returns before any handler runs.
                LogUnknownMessage("Failed to decode packet");
                return;
            }

            // Each case casts message to the type its id should decode to and forwards it with the
            // sender's endpoint. To add a new message type, the codec has to decode it and a case
            // has to be added here, otherwise it falls to default.
            switch (msgId)
            {
                case NetMsgId.Ping:
                    // Called without await, so HandlePing's work is done, or at least started,
                    // before the switch exits.
                    HandlePing((Ping)message, remoteEndPoint);
                    break;

                case NetMsgId.ConnectHello:
                    // This handler, HandleConsumeItem and HandleSwitchActiveShipAsync take the
                    // endpoint first and the message second, unlike most handlers here.
                    await HandleConnect(remoteEndPoint, (ConnectHello)message);
                    break;

                case NetMsgId.InputCmd:
                    // Input, sector jump, disconnect, activity state and storage id requests all
                    // go to handlers that are called without await.
                    HandleInputCmd((InputCmd)message, remoteEndPoint);
                    break;

                case NetMsgId.SectorJumpRequest:
                    HandleSectorJumpRequest((SectorJumpRequest)message, remoteEndPoint);
                    break;

                case NetMsgId.DisconnectNotify:
                    HandleDisconnectNotify((DisconnectNotify)message, remoteEndPoint);
                    break;

                case NetMsgId.ActivityStateRequest:
                    HandleActivityStateRequest((ActivityStateRequest)message, remoteEndPoint);
                    break;

                case NetMsgId.RequestStorageId:
                    HandleRequestStorageId((RequestStorageId)message, remoteEndPoint);
                    break;
                
                case NetMsgId.InventoryMove:
                    // The inventory move and storage purchase handlers are invoked synchronously,
                    // while the store handlers that follow are awaited.
                    HandleInventoryMove((InventoryMovePacket)message, remoteEndPoint);
                    break;
                case NetMsgId.PurchaseStorage:
                    HandlePurchaseStorage((PurchaseStoragePacket)message, remoteEndPoint);
                    break;

                case NetMsgId.StoreCatalogRequest:
                    await HandleStoreCatalogRequest((StoreCatalogRequest)message, remoteEndPoint);
                    break;

                case NetMsgId.PurchaseStoreItem:
                    await HandlePurchaseStoreItem((PurchaseStoreItemPacket)message, remoteEndPoint);
                    break;

                case NetMsgId.SellStoreItem:
                    await HandleSellStoreItem((SellStoreItemPacket)message, remoteEndPoint);
                    break;

                case NetMsgId.SellStoreItemsBatch:
                    await HandleSellStoreItemsBatch((SellStoreItemsBatchPacket)message, remoteEndPoint);
                    break;

                case NetMsgId.RepairRequest:
                    await HandleRepairRequest((RepairRequestPacket)message, remoteEndPoint);
                    break;

                case NetMsgId.RequestRocketMagazines:
                    await HandleRequestRocketMagazines((RequestRocketMagazines)message, remoteEndPoint);
                    break;

                case NetMsgId.DeployCityAnchorRequest:
                    await HandleDeployCityAnchor((DeployCityAnchorRequest)message, remoteEndPoint);
                    break;
                // The city requests each get an awaited handler of their own: state read, rename
                // and DNA save.
                case NetMsgId.GetCityStateRequest:
                    await HandleGetCityState((GetCityStateRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.RenameCityRequest:
                    await HandleRenameCity((RenameCityRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.SaveCityDnaRequest:
                    await HandleSaveCityDna((SaveCityDnaRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.LoadModuleAmmoRequest:
                    await HandleLoadModuleAmmoRequest((LoadModuleAmmoRequest)message, remoteEndPoint);
                    break;

                case NetMsgId.CraftingStateRequest:
                    await HandleCraftingStateRequest((CraftingStateRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.ResearchStartRequest:
                    await HandleResearchStartRequest((ResearchStartRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.CraftModuleRequest:
                    await HandleCraftModuleRequest((CraftModuleRequest)message, remoteEndPoint);
                    break;
                // The GM catalog, creative, structure and cheat requests from here on are all
                // awaited before the method continues.
                case NetMsgId.GmStoreCatalogGetRequest:
                    await HandleGmStoreCatalogGet((GmStoreCatalogGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmStoreCatalogAddRequest:
                    await HandleGmStoreCatalogAdd((GmStoreCatalogAddRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmStoreCatalogRemoveRequest:
                    await HandleGmStoreCatalogRemove((GmStoreCatalogRemoveRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmCreativeGiveItemRequest:
                    await HandleGmCreativeGiveItem((GmCreativeGiveItemRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmStructureSpawnRequest:
                    await HandleGmStructureSpawn((GmStructureSpawnRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmStructureDespawnRequest:
                    await HandleGmStructureDespawn((GmStructureDespawnRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmCheatsGetRequest:
                    await HandleGmCheatsGet((GmCheatsGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmCheatsSetRequest:
                    await HandleGmCheatsSet((GmCheatsSetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmUpdateStatusRequest:
                    // The update-status and reset-world handlers receive only the endpoint. The
                    // decoded message object is not passed on for these two ids.
                    await HandleGmUpdateStatus(remoteEndPoint);
                    break;
                case NetMsgId.GmResetWorldRequest:
                    await HandleGmResetWorld(remoteEndPoint);
                    break;
                case NetMsgId.GmSetSeedRequest:
                    await HandleGmSetSeed((GmSetSeedRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmServerSettingsRequest:
                    await HandleGmServerSettings((GmServerSettingsRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmServerModsRequest:
                    await HandleGmServerMods((GmServerModsRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmUserSearchRequest:
                    await HandleGmUserSearch((GmUserSearchRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmUserActionRequest:
                    await HandleGmUserAction((GmUserActionRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.WorldCellSubscribe:
                    // Subscribe and resync are awaited, but unsubscribe is called directly.
                    await HandleWorldCellSubscribe((WorldCellSubscribe)message, remoteEndPoint);
                    break;
                case NetMsgId.WorldCellUnsubscribe:
                    HandleWorldCellUnsubscribe((WorldCellUnsubscribe)message, remoteEndPoint);
                    break;
                case NetMsgId.WorldCellResyncRequest:
                    await HandleWorldCellResync((WorldCellResyncRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.ServiceProviderRequest:
                    await HandleServiceProviderRequest((ServiceProviderRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.SectorServiceAreasRequest:
                    await HandleSectorServiceAreasRequest((SectorServiceAreasRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.StorageRenameRequest:
                    await HandleStorageRenameRequest((StorageRenameRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.RequestInventory:
                    // The request itself is logged only when _verbose is set, but the "unknown
                    // session" case below is logged every time.
                    if (_verbose) Console.WriteLine($"[Inventory] Explicit Refresh Requested by {remoteEndPoint}");
                    // All switch sections share one scope, so the name rSession must not be
                    // declared again in any other case.
                    PlayerSession? rSession = _sessions.GetSession(remoteEndPoint);
                    // Only an endpoint that already has a session gets an inventory update. Any
                    // other endpoint gets no reply.
                    if (rSession != null)
                    {
                        await SendInventoryUpdateNew(rSession, remoteEndPoint);
                    }
                    else
                    {
                        Console.WriteLine($"[Inventory] Refresh ignored - unknown session {remoteEndPoint}");
                    }
                    break;
                case NetMsgId.ConsoleCommand:
                    // Only the Command string from the packet is passed on, and the packet object
                    // itself is dropped.
                    await ProcessConsoleCommand(((ConsoleCommandPacket)message).Command, remoteEndPoint);
                    break;
                case NetMsgId.UpdateShipVisuals:
                    await HandleUpdateShipVisuals((UpdateShipVisualsPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.ConsumeItem:
                    // As with ConnectHello, the endpoint comes before the message in this call.
                    await HandleConsumeItem(remoteEndPoint, (ConsumeItemPacket)message);
                    break;
                case NetMsgId.RequestItemDefinitions:
                    // Item definitions, uninstall, ship action, reconstruct and barrel-exit
                    // requests are mixed: some are awaited and some are called directly.
                    HandleRequestItemDefinitions((RequestItemDefinitions)message, remoteEndPoint);
                    break;
                case NetMsgId.UninstallModule:
                    await HandleUninstall((UninstallModulePacket)message, remoteEndPoint);
                    break;
                case NetMsgId.ShipActionRequest:
                    HandleShipActionRequest((ShipActionRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.PlayerReconstructRequest:
                    HandlePlayerReconstructRequest((PlayerReconstructRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.BarrelExitSyncRequest:
                    // The object decoded for BarrelExitSyncRequest must be a BarrelExitSync. Any
                    // other runtime type throws here, and the packet ends up in the catch.
                    HandleBarrelExitSyncRequest((BarrelExitSync)message, remoteEndPoint);
                    break;
                case NetMsgId.SaveBlueprintRequest:
                    // The blueprint, manufacture-session and account-ship requests below are all
                    // awaited, one after another, within this packet's processing.
                    await HandleSaveBlueprintRequest((SaveBlueprintRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.BuildShipFromBlueprintRequest:
                    await HandleBuildShipFromBlueprintRequest((BuildShipFromBlueprintRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.BlueprintDnaRequest:
                    await HandleBlueprintDnaRequest((BlueprintDnaRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.GetManufactureSessionRequest:
                    await HandleGetManufactureSessionRequest((GetManufactureSessionRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.AccountShipListRequest:
                    await HandleAccountShipListRequest((AccountShipListRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.CreateAccountShipRequest:
                    await HandleCreateAccountShipRequest((CreateAccountShipRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.SwitchActiveShipRequest:
                    // The endpoint again comes first here, matching the argument order of
                    // HandleConnect.
                    await HandleSwitchActiveShipAsync(remoteEndPoint, (SwitchActiveShipRequestPacket)message);
                    break;
                case NetMsgId.RecycleAccountShipRequest:
                    await HandleRecycleAccountShipRequest((RecycleAccountShipRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.ApplyShipModuleEditRequest:
                    await HandleApplyShipModuleEditRequest((ApplyShipModuleEditRequestPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeNearbyPlayersRequest:
                    // The trade messages each have their own case, covering the nearby list,
                    // invite, reply, offer, lock, confirm and cancel. Each is awaited, so one
                    // trade packet's handler finishes before this method's task completes.
                    await HandleTradeNearbyPlayersRequest((TradeNearbyPlayersRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeInviteRequest:
                    await HandleTradeInviteRequest((TradeInviteRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeInviteReply:
                    await HandleTradeInviteReply((TradeInviteReply)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeOfferUpdate:
                    await HandleTradeOfferUpdate((TradeOfferUpdatePacket)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeLockToggle:
                    await HandleTradeLockToggle((TradeLockTogglePacket)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeConfirm:
                    await HandleTradeConfirm((TradeConfirmPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.TradeCancel:
                    await HandleTradeCancel((TradeCancelPacket)message, remoteEndPoint);
                    break;
                case NetMsgId.LootBoxInteractRequest:
                    // The loot box interact handler is awaited, while the contents request is
                    // called directly.
                    await HandleLootBoxInteractRequest((LootBoxInteractRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.LootBoxContentsGetRequest:
                    HandleLootBoxContentsGetRequest((LootBoxContentsGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.DropTablesReloadRequest:
                    // The drop table and entity template GM requests, entity spawn and
                    // spawn-trigger messages are all awaited handlers.
                    await HandleDropTablesReloadRequest((DropTablesReloadRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmDropTablesGetRequest:
                    await HandleGmDropTablesGet((GmDropTablesGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmDropTableSaveRequest:
                    await HandleGmDropTableSave((GmDropTableSaveRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmDropTableDeleteRequest:
                    await HandleGmDropTableDelete((GmDropTableDeleteRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmEntityTemplatesGetRequest:
                    await HandleGmEntityTemplatesGet((GmEntityTemplatesGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmEntityTemplateSaveRequest:
                    await HandleGmEntityTemplateSave((GmEntityTemplateSaveRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmEntityTemplateDeleteRequest:
                    await HandleGmEntityTemplateDelete((GmEntityTemplateDeleteRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.GmEntitySpawnRequest:
                    await HandleGmEntitySpawn((GmEntitySpawnRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.SpawnTriggerFiredRequest:
                    await HandleSpawnTriggerFired((SpawnTriggerFiredRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.SpawnTriggerCatalogGetRequest:
                    await HandleSpawnTriggerCatalogGet((SpawnTriggerCatalogGetRequest)message, remoteEndPoint);
                    break;
                case NetMsgId.RequestAction:
                    // HandleRequestAction is called without await, like the other synchronous
                    // cases.
                    HandleRequestAction((RequestAction)message, remoteEndPoint);
                    break;


                // Ids that decode successfully but have no case reach this branch. They are logged
                // with their enum name and dropped without a reply.
                default:
                    LogUnknownMessage($"Unhandled message type: {msgId}");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only ex.Message is written, without the stack trace or exception type. Because the
            // exception is not rethrown, processing for this packet stops and the returned task
            // still completes normally.
            Console.WriteLine($"Error handling packet: {ex.Message}");
        }
    }
}
