/*
 * Handles a group of client requests on the UDP game server: GM user administration, server mod
 * switches, per-session GM cheat flags, store buying and selling, rocket magazine loading and
 * snapshots, dock repair, player city building, nearest-star-system tracking with queued pirate
 * seeding, and world cell subscriptions. Most handlers first look up the session for the sender's
 * endpoint and stop, either silently or with a denial reply, when it is missing or
 * unauthenticated. Work is handed to injected services, and their results are encoded with
 * PacketCodec under a fixed message id and sent back as one datagram to the same endpoint. A
 * successful change that touches items is followed by an inventory resync, and city edits are also
 * pushed to other sessions that already hold that city. TickNearestSystems runs synchronously and
 * only fills a queue, which SeedPendingSystemsAsync drains later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Encodes the result under the GmUserSearchResponse id and sends it as one datagram to the
        /// requesting endpoint; the other Send helpers in this class follow the same
        /// encode-then-send pattern with their own ids.
        /// </summary>
        private async Task SendGmUserSearchResponse(IPEndPoint ep, GmUserSearchResponse response)
        {
            byte[] responseData = PacketCodec.Encode(NetMsgId.GmUserSearchResponse, response);
            await _udpClient.SendAsync(responseData, responseData.Length, ep);
        }

        private async Task SendGmUserActionResponse(IPEndPoint ep, GmUserActionResponse response)
        {
            byte[] responseData = PacketCodec.Encode(NetMsgId.GmUserActionResponse, response);
            await _udpClient.SendAsync(responseData, responseData.Length, ep);
        }

        /// <summary>
        /// Unknown or unauthenticated senders get no reply at all. No role check is made here; the
        /// session is passed to SearchAsync. A null packet is searched as an empty query string
        /// rather than rejected.
        /// </summary>
        private async Task HandleGmUserSearch(GmUserSearchRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }

            if (_gmUserAdminService == null)
            {
                await SendGmUserSearchResponse(remoteEndPoint, new GmUserSearchResponse { Error = "User admin service unavailable." });
                return;
            }

            GmUserSearchResponse response = await _gmUserAdminService.SearchAsync(session, packet?.Query ?? string.Empty);
            await SendGmUserSearchResponse(remoteEndPoint, response);
        }

        /// <summary>
        /// Like the search handler, except that a null packet gets the same "service unavailable"
        /// error as a missing service, because ExecuteActionAsync receives the whole request.
        /// </summary>
        private async Task HandleGmUserAction(GmUserActionRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }

            if (_gmUserAdminService == null || packet == null)
            {
                await SendGmUserActionResponse(remoteEndPoint, new GmUserActionResponse { Error = "User admin service unavailable." });
                return;
            }

            GmUserActionResponse response = await _gmUserAdminService.ExecuteActionAsync(session, packet);
            await SendGmUserActionResponse(remoteEndPoint, response);
        }

        // --- GM server settings ---

        private async Task SendGmServerSettingsResponse(IPEndPoint ep, GmServerSettingsResponse response)
        {
            byte[] responseData = PacketCodec.Encode(NetMsgId.GmServerSettingsResponse, response);
            await _udpClient.SendAsync(responseData, responseData.Length, ep);
        }

        /// <summary>
        /// Serves both reads and writes of the server mod switches. A null or empty ModId only
        /// returns the current snapshot. A set ModId is applied first, so the snapshot in the reply
        /// reflects the state after the change.
        /// </summary>
        private async Task HandleGmServerMods(GmServerModsRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                await SendGmServerModsResponse(remoteEndPoint, new GmServerModsResponse
                {
                    Denied = true,
                    Error = "Not connected to game session."
                });
                return;
            }

            // Relies on the numeric ordering of UserRole: any role whose value is below Admin is
            // refused, and Admin or any higher value passes.
            if (session.Role < UserRole.Admin)
            {
                await SendGmServerModsResponse(remoteEndPoint, new GmServerModsResponse
                {
                    Denied = true,
                    Error = "Admin role required."
                });
                return;
            }

            string error = string.Empty;
            if (!string.IsNullOrEmpty(packet.ModId))
            {
                // When TrySet fails, its error text goes back in the reply with Denied still
                // false, alongside the snapshot. This lets the client tell an unknown mod apart
                // from a permission denial.
                if (_mods.TrySet(packet.ModId, packet.Enabled, out error))
                {
                    Console.WriteLine($"[Mods] {session.PlayerName} turned the {ServerMods.NameOf(packet.ModId)} mod {(packet.Enabled ? "ON" : "OFF")}.");
                }
                else
                {
                    Console.WriteLine($"[Mods] {session.PlayerName} asked for the unknown mod '{packet.ModId}'.");
                }
            }

            await SendGmServerModsResponse(remoteEndPoint, new GmServerModsResponse { Denied = false, Error = error, Mods = _mods.Snapshot() });
        }

        private async Task SendGmServerModsResponse(IPEndPoint ep, GmServerModsResponse response)
        {
            byte[] responseData = PacketCodec.Encode(NetMsgId.GmServerModsResponse, response);
            await _udpClient.SendAsync(responseData, responseData.Length, ep);
        }

        // --- GM personal cheat flags (admin panel per-player toggles) ---
        // The flags live on the authenticated game session. A packet is accepted only from an authenticated
        // session whose account role is GM or above, so nobody can grant themselves these flags.

        private async Task HandleGmCheatsGet(GmCheatsGetRequest packet, IPEndPoint remoteEndPoint)
        {
            // Unlike the user admin handlers, a missing or unauthenticated session gets an
            // explicit Denied reply here, plus a console line naming the endpoint.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                Console.WriteLine($"[GmCheats] Get rejected — no authenticated session from {remoteEndPoint}");
                await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { Denied = true, Error = "Not connected to game session." });
                return;
            }

            if (!IsGameMasterOrAbove(session))
            {
                await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { Denied = true, Error = "Game Master role required." });
                return;
            }

            // Read-only: the reply carries just the flags stored on this session, with Denied left
            // at its default and no Error set.
            await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { EnabledFlags = session.GmCheats });
        }

        private async Task HandleGmCheatsSet(GmCheatsSetRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                Console.WriteLine($"[GmCheats] Set rejected — no authenticated session from {remoteEndPoint}");
                await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { Denied = true, Error = "Not connected to game session." });
                return;
            }

            if (!IsGameMasterOrAbove(session))
            {
                await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { Denied = true, Error = "Game Master role required." });
                return;
            }

            // The request replaces the whole flag set rather than adding to it. A client turning
            // on one flag must therefore send every flag it wants to keep, and sending None clears
            // all of them.
            session.GmCheats = packet.EnabledFlags;
            Console.WriteLine($"[GmCheats] {session.PlayerName} (Role={session.Role}) flags={session.GmCheats}");
            // The reply echoes the stored value, so the panel shows what the server now holds.
            await SendGmCheatsResponse(remoteEndPoint, new GmCheatsResponse { EnabledFlags = session.GmCheats });
        }

        // Player-commerce cheat flags live on the session and are respected by the purchase handlers. The role
        // gate keeps ordinary players out even if a flag is set on their session.
        private static bool SessionHasGmCheat(PlayerSession session, GmCheatFlags flag)
        {
            // Every bit of the requested flag must be set. If GmCheats holds CreditsExempt plus
            // another flag, asking for CreditsExempt returns true, but a combined flag needs all
            // of its bits. The role is checked on each call, so flags left on a session whose role
            // is below GM have no effect.
            return IsGameMasterOrAbove(session)
                && (session.GmCheats & flag) == flag;
        }

        private async Task HandlePurchaseStoreItem(PurchaseStoreItemPacket packet, IPEndPoint remoteEndPoint)
        {
            // Unknown or unauthenticated senders get no reply; every other path ends with a
            // PurchaseStoreItemResult being sent.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }
            PurchaseStoreItemResult result;
            if (_storePurchaseService == null)
            {
                // The failure result copies RequestId, DefinitionId and Units from the request.
                result = new PurchaseStoreItemResult
                {
                    Success = false,
                    Error = "Store unavailable.",
                    RequestId = packet.RequestId,
                    DefinitionId = packet.DefinitionId,
                    Units = packet.Units
                };
            }
            else
            {
                // The GM credits-free toggle rides on the player's session.
                bool noCharge = SessionHasGmCheat(session, GmCheatFlags.CreditsExempt);
                if (noCharge)
                {
                    Console.WriteLine($"[GmCheats] Credits-exempt purchase for {session.PlayerName} item={packet.DefinitionId}");
                }
                else if (session.GmCheats != GmCheatFlags.None)
                {
                    // Reached when some flags are set but the purchase is still charged. This
                    // happens for a session below GM role that holds flags, or for a GM without
                    // CreditsExempt; the log shows both values.
                    Console.WriteLine($"[GmCheats] Purchase charged for {session.PlayerName} — GmCheats={session.GmCheats} Role={session.Role}");
                }
                // The buyer is identified to the service by account id, and noCharge is the only
                // GM input the service receives.
                result = await _storePurchaseService.PurchaseAsync(session.AccountId, packet.ServiceProviderId, packet.DefinitionId, packet.Units, packet.RequestId, noCharge);
            }
            // The result is sent before the resync, and a failed purchase triggers no inventory
            // update.
            byte[] data = PacketCodec.Encode(NetMsgId.PurchaseStoreItemResult, result);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
            // Resync the player's Items pane so the newly-bought item shows up right away.
            if (result.Success && _inventoryService != null)
            {
                await SendInventoryUpdateNew(session, remoteEndPoint);
            }
        }

        private async Task HandleSellStoreItem(SellStoreItemPacket packet, IPEndPoint remoteEndPoint)
        {
            // Mirrors the purchase handler but has no GM flag. The item to sell is named by its
            // source storage and stack instance, and the failure result copies RequestId and
            // Units.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return;
            SellStoreItemResult result;
            if (_storePurchaseService == null)
            {
                result = new SellStoreItemResult { Success = false, Error = "Store unavailable.", RequestId = packet.RequestId, Units = packet.Units };
            }
            else
            {
                result = await _storePurchaseService.SellAsync(session.AccountId, packet.ServiceProviderId,
                    packet.SourceStorageId, packet.StackInstanceId, packet.Units, packet.RequestId);
            }
            byte[] data = PacketCodec.Encode(NetMsgId.SellStoreItemResult, result);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
            if (result.Success && _inventoryService != null)
            {
                await SendInventoryUpdateNew(session, remoteEndPoint);
            }
        }

        /// <summary>
        /// The whole batch packet goes to SellBatchAsync. A single inventory resync follows only
        /// when the batch as a whole reports Success.
        /// </summary>
        private async Task HandleSellStoreItemsBatch(SellStoreItemsBatchPacket packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return;
            SellStoreItemsBatchResult result;
            if (_storePurchaseService == null)
            {
                result = new SellStoreItemsBatchResult { Success = false, Error = "Store unavailable.", RequestId = packet.RequestId };
            }
            else
            {
                result = await _storePurchaseService.SellBatchAsync(session.AccountId, packet);
            }
            byte[] data = PacketCodec.Encode(NetMsgId.SellStoreItemsBatchResult, result);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
            // Resync the player's Items pane so the sold stacks disappear.
            if (result.Success && _inventoryService != null)
            {
                await SendInventoryUpdateNew(session, remoteEndPoint);
            }
        }

        // Snapshot every module's loaded-rocket count so the panel shows right away, even before the player
        // fires one. Only authenticated sessions get a reply.
        private Task HandleRequestRocketMagazines(RequestRocketMagazines packet, IPEndPoint remoteEndPoint)
        {
            // Returns the send task directly instead of awaiting it, so an early exit costs only a
            // completed task.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return Task.CompletedTask;
            return SendRocketMagazinesAsync(session, remoteEndPoint);
        }

        private async Task SendRocketMagazinesAsync(PlayerSession session, IPEndPoint remoteEndPoint)
        {
            // Union the two per-module dictionaries so an unloaded magazine still gets a row (rounds 0).
            var snapshot = new RocketMagazinesState();
            // Ordinal comparison keeps keys exact, so module keys that differ only in case stay as
            // separate rows.
            var keys = new HashSet<string>(session.RocketsLoadedByModule.Keys, StringComparer.Ordinal);
            keys.UnionWith(session.LoadedAmmoByModule.Keys);
            // Read once before the loop, so every entry's end time shares the same reference
            // point.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (string key in keys)
            {
                // A reload still in progress reports the wall-clock time at which it completes.
                long reloadEndsUtcMs = 0;
                // Only a ready tick still ahead of the server tick counts; a past or equal tick
                // leaves 0. For example, with a tick rate of 20, readyTick 130 and _serverTick 100
                // give 30 × 1000 / 20 = 1500 ms, which is added to now.
                if (session.ReloadReadyTickByModule.TryGetValue(key, out int readyTick) && readyTick > _serverTick)
                {
                    long remainingMs = (long)((readyTick - _serverTick) * 1000.0 / TickRateHz);
                    reloadEndsUtcMs = nowMs + remainingMs;
                }
                // Rounds are clamped to fit a byte, so a count of 300 is reported as 255 and a
                // negative count as 0.
                snapshot.Magazines.Add(new RocketMagazineEntry
                {
                    ModuleKey = key,
                    RoundsLoaded = (byte)Math.Clamp(RocketMagazineService.GetRounds(session, key), 0, 255),
                    AmmoDefinitionId = RocketMagazineService.GetLoadedAmmo(session, key),
                    ReloadEndsUtcMs = reloadEndsUtcMs,
                });
            }
            byte[] data = PacketCodec.Encode(NetMsgId.RocketMagazinesState, snapshot);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
        }

        // Loads a rocket magazine for an equipped launcher from the ship's cargo, then always replies with the
        // current magazine snapshot.
        private async Task HandleLoadModuleAmmoRequest(LoadModuleAmmoRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);

            // When the magazine service is missing, the request is dropped and no snapshot is
            // sent.
            if (session == null || !session.IsAuthenticated || _shipActionService?.Magazines == null) return;
            // A key that names no equipped weapon skips loading but still gets the snapshot at the
            // end.
            ModuleStats weapon = ResolveMagazineWeapon(session, packet.ModuleKey);
            if (weapon != null && _inventoryService != null)
            {
                // Falls back to ship 1 when the session has no positive active ship id. Loading is
                // skipped when that ship has no cargo storage.
                int shipForMags = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
                Guid? shipCargoStorageId = await _inventoryService.GetShipCargoStorageIdAsync(session.AccountId, shipForMags);
                if (shipCargoStorageId.HasValue)
                {
                    // Cargo is resynced right after the load, because loading draws ammo from that
                    // storage.
                    await _shipActionService.Magazines.LoadAsync(session, weapon, packet.ModuleKey, packet.AmmoDefinitionId, shipCargoStorageId.Value, _serverTick, TickRateHz);
                    await SendInventoryUpdateNew(session, remoteEndPoint);
                }
            }
            await SendRocketMagazinesAsync(session, remoteEndPoint);   // ReloadReady tick reflects remaining reload time
        }

        // Resolve the weapon ModuleStats for a `moduleKey` ("PrefabName|index") against the player's ship DNA.
        // Null if the module isn't equipped or isn't a weapon.
        private ModuleStats ResolveMagazineWeapon(PlayerSession session, string moduleKey)
        {
            // For "Launcher|2" the prefab is "Launcher". A key with no '|' is used whole, and "|2"
            // leaves an empty prefab and returns null. The index part is ignored here.
            if (string.IsNullOrWhiteSpace(moduleKey)) return null;
            int sep = moduleKey.IndexOf('|');
            string prefab = sep >= 0 ? moduleKey.Substring(0, sep) : moduleKey;
            if (string.IsNullOrWhiteSpace(prefab)) return null;
            bool equipped = false;
            // The prefab must appear among the modules decoded from the session's ship DNA,
            // compared without regard to case; the first match ends the scan.
            foreach (ShipModuleData md in ShipVisualDNA.DecodeModules(session.ShipVisualDNA))
            {
                if (string.Equals(md.PrefabName, prefab, StringComparison.OrdinalIgnoreCase)) { equipped = true; break; }
            }
            if (!equipped) return null;
            // The item is looked up by the prefab text from the key, not from the DNA entry. The
            // method returns null if the item has no ModuleStats or they are not a weapon.
            ModuleStats weapon = ItemDatabase.GetItemByName(prefab)?.ModuleStats;
            return weapon != null && weapon.IsWeapon() ? weapon : null;
        }

        private async Task HandleRepairRequest(RepairRequestPacket packet, IPEndPoint remoteEndPoint)
        {
            // Unknown or unauthenticated senders get no reply.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }
            RepairResponsePacket response;
            if (_repairService == null)
            {
                response = new RepairResponsePacket { Success = false, Error = "Repair service unavailable." };
            }
            else
            {
                // Only the service decides success. The session changes below run after the reply
                // is sent, and only when the repair succeeded.
                response = await _repairService.RepairAsync(session.AccountId, packet.ServiceProviderId);
            }
            byte[] data = PacketCodec.Encode(NetMsgId.RepairResponse, response);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
            if (response.Success)
            {
                // Dock repair: full hull, full energy, heat & radiation cleared,
                // supercritical failure suppressed.
                session.CurrentStructure = session.MaxStructure;
                session.CurrentEnergy = session.EnergyCapacity;
                session.Current_Heat = 0f;
                session.CurrentRadiation = 0f;
                // Computed after heat is zeroed, using the session's thermal capacity, so the
                // state matches an empty heat gauge.
                session.ThermalState = ThermalSimulation.GetState(0f, session.Thermal_Capacity);
                session.SupercriticalFailureAtUtc = DateTime.MinValue;
                // Recompute the session stats from the current modules and push them so the client matches.
                string repairDna = ShipVisualDNA.ResolveStartingDna(session.ShipVisualDNA);
                ShipStats resyncStats = await RecalcSessionStatsAsync(session, repairDna, true);
                if (resyncStats != null)
                {
                    SendShipStatsUpdate(remoteEndPoint, resyncStats, session);
                }
                if (_inventoryService != null)
                {
                    await SendInventoryUpdateNew(session, remoteEndPoint);
                }
                Console.WriteLine($"[Repair] {session.PlayerName} repaired ship for 1 Cr");
            }
        }

        // ---- City builder (gravitational-anchor model) --------------------------------------------------
        // Deploy an anchor at the pilot's position. Validation and persistence are handled by PlayerCityService.

        private async Task HandleDeployCityAnchor(DeployCityAnchorRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }

            CityStateResponse response;
            if (_playerCityService == null)
            {
                response = new CityStateResponse { Success = false, Error = "City service unavailable." };
            }
            else
            {
                // The deploy key: the client's idempotency UUID, or a fresh one when it doesn't parse.
                Guid deployKey;
                if (!Guid.TryParse(packet.RequestId, out deployKey))
                {
                    deployKey = Guid.NewGuid();
                }

                // The anchor is placed at the session's current sector and position.
                response = await _playerCityService.DeployAnchorAsync(
                    session.AccountId, session.CurrentSectorId, session.WorldPosition, session.Rotation, deployKey);
            }

            byte[] data = PacketCodec.Encode(NetMsgId.CityStateResponse, response);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);

            // Success alone is not enough for the resync: the response must also report a city.
            if (response.Success && response.HasCity && _inventoryService != null)
            {
                // The player's ship materials were consumed - resync their inventory.
                await SendInventoryUpdateNew(session, remoteEndPoint);
                Console.WriteLine($"[CityBuilder] {session.PlayerName} deployed a Gravitational Anchor (city {response.CityId})");
            }
        }

        private async Task HandleGetCityState(GetCityStateRequest packet, IPEndPoint remoteEndPoint)
        {
            // Unlike deploy, a missing city service gets no reply at all. A service exception is
            // logged with its message and answered with a generic error.
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated)
            {
                return;
            }

            if (_playerCityService == null)
            {
                return;
            }

            CityStateResponse response;
            try
            {
                response = await _playerCityService.GetCityStateAsync(session.AccountId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CityBuilder] GetCityState failed for {session.AccountId}: {ex.Message}");
                response = new CityStateResponse { Success = false, Error = "City service error — contact an admin." };
            }

            byte[] data = PacketCodec.Encode(NetMsgId.CityStateResponse, response);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
        }

        /// <summary>
        /// On success, the new state is pushed to sessions that already hold this city; no
        /// inventory resync follows a rename.
        /// </summary>
        private async Task HandleRenameCity(RenameCityRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated || _playerCityService == null)
            {
                return;
            }

            CityStateResponse response;
            try
            {
                response = await _playerCityService.RenameCityAsync(session.AccountId, packet.NewName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CityBuilder] RenameCity failed for {session.AccountId}: {ex.Message}");
                response = new CityStateResponse { Success = false, Error = "City service error — contact an admin." };
            }
            byte[] data = PacketCodec.Encode(NetMsgId.CityStateResponse, response);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
            if (response.Success && response.HasCity)
            {
                await PushCityUpdateToVisitors(response);
            }
        }

        private async Task HandleSaveCityDna(SaveCityDnaRequest packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated || _playerCityService == null)
            {
                return;
            }

            Guid requestId;
            // An unparseable RequestId gets a fresh id, so each such request is handled under its
            // own key.
            if (!Guid.TryParse(packet.RequestId, out requestId))
            {
                requestId = Guid.NewGuid();
            }

            CityStateResponse response;
            try
            {
                response = await _playerCityService.SaveCityDnaAsync(session.AccountId, packet.CityDna, requestId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CityBuilder] SaveCityDna failed for {session.AccountId}: {ex.Message}");
                response = new CityStateResponse { Success = false, Error = "City service error — contact an admin." };
            }

            byte[] data = PacketCodec.Encode(NetMsgId.CityStateResponse, response);
            await _udpClient.SendAsync(data, data.Length, remoteEndPoint);

            // The saving player's reply is sent first, then their inventory, then the broadcast to
            // visitors.
            if (response.Success && response.HasCity)
            {
                if (_inventoryService != null)
                {
                    await SendInventoryUpdateNew(session, remoteEndPoint);
                }
                await PushCityUpdateToVisitors(response);
            }
        }

        // Push an updated city state to every player who already received it.
        private async Task PushCityUpdateToVisitors(CityStateResponse city)
        {
            // Encoded once under NearbyCityState and reused for every recipient. A session gets it
            // only if its NearbyCitiesSent set already holds this city id, which can include the
            // player who made the change.
            byte[] data = PacketCodec.Encode(NetMsgId.NearbyCityState, city);
            foreach (var kv in _sessions.GetAll())
            {
                IPEndPoint ep = kv.Item1;
                PlayerSession s = kv.Item2;
                if (s.IsAuthenticated && s.NearbyCitiesSent.Contains(city.CityId))
                {
                    await _udpClient.SendAsync(data, data.Length, ep);
                }
            }
        }

        // For each authenticated session with a known position, find the nearest star system, make sure it is
        // generated, and queue it for pirate seeding the first time it is seen.
        private void TickNearestSystems()
        {
            // With a zero sector seed the tick does nothing.
            if (_sectorSeed == 0)
            {
                return;
            }
            ulong universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed);

            // Rebuild the candidate pool only when the universe seed changes.
            if (_nearestSystemCandidates == null || _nearestSystemCandidatesForSeed != universeSeed)
            {
                // ListSystems fills the list relative to the origin address; the list is stored
                // along with the seed it was built for.
                var mapOrigin = new GalaxyAddress(0, 0, 0);
                var candidates = new List<StarSystemRecord>();
                UniverseGenerator.ListSystems(universeSeed, ref mapOrigin, candidates);
                _nearestSystemCandidates = candidates;
                _nearestSystemCandidatesForSeed = universeSeed;
            }
            // With no systems listed, every session keeps its previous CurrentSystem.
            if (_nearestSystemCandidates.Count == 0)
            {
                return;
            }

            var world = VelteDor.Server.World.WorldService.For(universeSeed);
            foreach (var kv in _sessions.GetAll())
            {
                PlayerSession session = kv.Item2;
                if (!session.IsAuthenticated || !session.HasKnownPosition)
                {
                    continue;
                }
                WorldPos pos = session.WorldPosition;
                // A linear scan over all candidates. On equal distance the earlier candidate is
                // kept, because only a strictly smaller distance replaces the current best.
                SystemAddress nearest = _nearestSystemCandidates[0].Address;
                double bestDist = pos.DistanceTo(_nearestSystemCandidates[0].Center);
                for (int i = 1; i < _nearestSystemCandidates.Count; i++)
                {
                    double d = pos.DistanceTo(_nearestSystemCandidates[i].Center);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        nearest = _nearestSystemCandidates[i].Address;
                    }
                }
                // Generation is ensured on every tick for each tracked session, before
                // CurrentSystem is updated.
                world.EnsureSystemGenerated(in nearest);
                session.CurrentSystem = nearest;

                // Each system is queued for seeding once; the async seeder drains the queue so the tick never blocks.
                if (_seededSystemKeys.Add(universeSeed.ToString() + "/" + nearest.ToKey()))
                {
                    // HashSet.Add returns false for a key seen before, so a system is queued only
                    // the first time any session is nearest to it. The key joins the universe seed
                    // and the system key with '/', so the same address under another seed counts
                    // as new.
                    _pendingSystemSeeds.Enqueue((universeSeed, nearest));
                }
            }
        }

        private async Task SeedPendingSystemsAsync()
        {
            // Drains the queue until it is empty, handling one item at a time. A failure in one
            // system is logged and does not stop the rest.
            while (_pendingSystemSeeds.Count > 0)
            {
                (ulong seed, SystemAddress system) = _pendingSystemSeeds.Dequeue();
                try
                {
                    // Base sites are recorded before pirates are seeded, and this step runs even
                    // when no pirate seeder is configured.
                    RecordBaseSitesAsPlaced(system);
                    if (_formationPirateSeeder != null)
                    {
                        await _formationPirateSeeder.SeedSystemAsync(seed, system, VelteDor.Server.World.WorldService.For(seed));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FormationPirates] Seeding {system.ToKey()} failed: {ex.Message}");
                }
            }
        }

        private async Task HandleWorldCellSubscribe(WorldCellSubscribe packet, IPEndPoint remoteEndPoint)
        {
            PlayerSession session = _sessions.GetSession(remoteEndPoint);
            // Needs only a session for the endpoint, a change store and a key array; if any is
            // missing, nothing is sent.
            if (session == null || _worldChangeStore == null || packet.CellKeys == null)
            {
                return;
            }

            for (int i = 0; i < packet.CellKeys.Length; i++)
            {
                string key = packet.CellKeys[i];
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }
                // The lock covers only the check and the add. C# forbids await inside a lock, so
                // the send further down runs outside it.
                lock (session.SubscribedCells)
                {
                    // The subscription set per session is bounded.
                    if (session.SubscribedCells.Count >= MaxSubscribedCellsPerSession && !session.SubscribedCells.Contains(key))
                    {
                        // A key already in the set passes even at the cap, since adding it again
                        // changes nothing; only new keys are refused.
                        Console.WriteLine($"[WorldChange] {session.PlayerName} is at the {MaxSubscribedCellsPerSession}-cell " +
                            $"subscription cap; ignoring {key}");
                        continue;
                    }
                    session.SubscribedCells.Add(key);
                }
                // Cheap version check: the client ships the revision it already holds,
                // so only cells that actually changed (or were never downloaded) cost
                // the server an encode + send.
                long known = packet.KnownRevisions != null && i < packet.KnownRevisions.Length
                    ? packet.KnownRevisions[i]
                    : 0L;
                // KnownRevisions is matched to CellKeys by index. A missing or short array counts
                // as revision 0, so a cell whose current revision is also 0 is not sent.
                long current = _worldChangeStore.GetRevision(key);
                // Any difference, higher or lower, triggers a full cell state send.
                if (known != current)
                {
                    await SendWorldCellState(remoteEndPoint, key);
                }
            }
        }

    }
}
