/*
 * Handles a player ship's destruction and its later reconstruction at a home station. Dependencies
 * are supplied through the Bind methods after construction, and the flows return early while any
 * they need is still null. TryHandleDestruction starts a background task that finds the home
 * station, marks the session as awaiting reconstruction, clears loaded weapons and sends a
 * destruction event to the player and to ready players in its sector. TryCompleteReconstruction
 * later refills vitals, moves the ship next to the station, saves state for sessions with an
 * account, and sends an ack and ship visuals. Both flows share the session's
 * DestructionRespawnInProgress flag so that only one of them runs for a session at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services
{
    public class PlayerDestructionService
    {
        /// <summary>
        /// Fallback provider id. It is used when the session has no home id, when the session's
        /// home id is not found, and to decide whether the bound live location replaces the stored
        /// coordinates.
        /// </summary>
        private const string DefaultHomeStationId = "SP0000001";

        private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

        /// <summary>
        /// These stay null until the matching Bind call. Each method that uses one of them checks
        /// for null first and returns without acting.
        /// </summary>
        private SessionRegistry? _sessions;
        private ShipStatsService? _shipStats;
        private PlayerStateRepository? _playerState;
        private Action<System.Net.IPEndPoint, byte[]>? _send;
        private Func<WorldPos>? _homeStationLocation;

        public PlayerDestructionService(IDbContextFactory<GameAuthDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
            // The repository is only created when a factory is given. It stores sector, position,
            // rotation, velocity and home id for a player account.
            _playerState = dbFactory is null ? null : new PlayerStateRepository(dbFactory);
        }

        public void BindSessions(SessionRegistry sessions)
        {
            _sessions = sessions;
        }

        public void BindShipStats(ShipStatsService shipStats)
        {
            _shipStats = shipStats;
        }

        public void BindSend(Action<System.Net.IPEndPoint, byte[]> send)
        {
            _send = send;
        }

        public void BindHomeStationLocation(Func<WorldPos> location)
        {
            _homeStationLocation = location;
        }

        /// <summary>
        /// Sends the session's visual DNA only to that player's own endpoint. Nothing is sent when
        /// the DNA is empty or no endpoint is registered for the player id.
        /// </summary>
        public void PushShipVisualsToPlayer(PlayerSession session)
        {
            if (session is null || _sessions is null || _send is null) return;
            if (string.IsNullOrEmpty(session.ShipVisualDNA)) return;

            var endpoint = _sessions.GetEndpointByPlayerId(session.PlayerId);
            if (endpoint is null) return;

            var packet = new UpdateShipVisualsPacket
            {
                EntityId = session.PlayerId,
                DnaString = session.ShipVisualDNA,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            var data = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, packet);
            _send(endpoint, data);
        }

        /// <summary>
        /// Starts the destruction flow only when structure has dropped to zero or below and the
        /// ship is not already wrecked. The task is discarded so the caller never waits; its errors
        /// are caught and logged inside.
        /// </summary>
        public void TryHandleDestruction(PlayerSession? session)
        {
            if (session is null) return;
            if (session.CurrentStructure > 0) return;
            if (session.AwaitingReconstruction) return;

            _ = NotifyDestructionAsync(session);
        }

        /// <summary>
        /// The request must name the same player as the session it arrived on, and the session must
        /// still be waiting for reconstruction.
        /// </summary>
        public void TryCompleteReconstruction(PlayerSession? session, PlayerReconstructRequest? request)
        {
            if (session is null || request is null) return;
            if (request.PlayerId != session.PlayerId) return;
            if (!session.AwaitingReconstruction) return;

            _ = CompleteReconstructionAsync(session, request.RequestId);
        }

        private async Task NotifyDestructionAsync(PlayerSession session)
        {
            if (_dbFactory is null || _sessions is null || _send is null) return;
            if (session.AwaitingReconstruction || session.DestructionRespawnInProgress) return;

            // The flag is set before the first await. A second call made while the database lookup
            // is pending therefore returns at the check above, and the finally block clears the
            // flag on every exit, including the early returns.
            session.DestructionRespawnInProgress = true;
            try
            {
                // Structure is checked again inside the try block so that this exit still passes
                // through the finally block.
                if (session.CurrentStructure > 0) return;

                var endpoint = _sessions.GetEndpointByPlayerId(session.PlayerId);
                if (endpoint is null) return;

                ServiceProvider? home = await ResolveHomeStationAsync(session);
                // When no provider exists at all, AwaitingReconstruction stays false, so a later
                // damage call can try the whole flow again.
                if (home is null)
                {
                    Console.WriteLine($"[Destruction] No home station for {session.PlayerName}; event skipped.");
                    return;
                }

                // Set only once a station is known. Clearing the three per-module dictionaries
                // means the ship comes back with no rockets, no ammo and no reload timers pending.
                session.AwaitingReconstruction = true;
                session.Velocity = new Vec3f(0f, 0f, 0f);
                session.RocketsLoadedByModule.Clear();
                session.LoadedAmmoByModule.Clear();
                session.ReloadReadyTickByModule.Clear();

                var evt = new PlayerDestructionEvent
                {
                    PlayerId = session.PlayerId,
                    StationName = home.DisplayName,
                    ServiceProviderId = home.ServiceProviderId,
                };
                var data = PacketCodec.Encode(NetMsgId.PlayerDestructionEvent, evt);
                _send(endpoint, data);
                // Peers receive the same encoded bytes. The destroyed player is excluded because
                // the packet was already sent to them on the line above.
                BroadcastPlayerDestructionToSector(session, data);

                Console.WriteLine($"[Destruction] {session.PlayerName} destroyed — awaiting Reconstruct at {home.DisplayName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Destruction] Error notifying {session.PlayerName}: {ex.Message}");
            }
            finally
            {
                session.DestructionRespawnInProgress = false;
            }
        }

        private async Task CompleteReconstructionAsync(PlayerSession session, uint requestId)
        {
            if (_dbFactory is null || _sessions is null || _send is null) return;
            // Reconstruction refuses to start while a destruction notice for the same session is
            // still being processed.
            if (!session.AwaitingReconstruction || session.DestructionRespawnInProgress) return;

            session.DestructionRespawnInProgress = true;
            try
            {
                var endpoint = _sessions.GetEndpointByPlayerId(session.PlayerId);
                if (endpoint is null) return;

                ServiceProvider? home = await ResolveHomeStationAsync(session);
                if (home is null)
                {
                    Console.WriteLine($"[Destruction] No home station for {session.PlayerName}; reconstruct failed.");
                    return;
                }

                // For the default station, the position comes from the bound delegate when one is
                // bound. Any other station is placed from its stored cell and position columns.
                WorldPos stationWorld = home.ServiceProviderId == DefaultHomeStationId && _homeStationLocation is not null
                    ? _homeStationLocation()
                    : WorldPos.FromCell(home.CellX, home.CellY, home.CellZ, home.PosX, home.PosY, home.PosZ);

                // The spawn point is computed relative to the station, which is treated as the
                // origin. If the helper's result falls outside the service radius, a fixed offset
                // of 10 units up the Y axis is used instead.
                Vec3f spawnLocal = StationSpawnHelper.ComputeRespawnPosition(0, 0, 0, home.ServiceRadius);
                if (!StationSpawnHelper.IsWithinServiceArea(spawnLocal, 0, 0, 0, home.ServiceRadius))
                {
                    spawnLocal = new Vec3f(0f, 10f, 0f);
                }

                WorldPos spawnWorld = stationWorld.Offset(new Vec3d(spawnLocal.X, spawnLocal.Y, spawnLocal.Z));
                RefillVitals(session);

                // Position, last position and teleport target all point at the same spawn point.
                // The teleport allowance expires 10 seconds from now.
                session.WorldPosition = spawnWorld;
                session.Rotation = new Quatf(0f, 0f, 0f, 1f);
                session.Velocity = new Vec3f(0f, 0f, 0f);
                // A provider whose SectorId is zero or negative sends the player to sector 1.
                session.CurrentSectorId = home.SectorId > 0 ? home.SectorId : 1;
                session.LastWorldPosition = spawnWorld;
                session.LastMoveTime = DateTime.UtcNow;
                session.AwaitingReconstruction = false;
                session.IsDestroyed = false;
                session.AllowedTeleport = true;
                session.TeleportExpiry = DateTime.UtcNow.AddSeconds(10);
                session.TeleportTargetWorld = spawnWorld;

                // Vitals and position are saved only for sessions with an account. The in-memory
                // session is already updated either way, so a failed save is only logged and the
                // ack is still sent.
                try
                {
                    if (_shipStats is not null && session.AccountId != Guid.Empty)
                    {
                        // The saved values are the ones after RefillVitals has run, so energy and
                        // heat are stored as zero.
                        await _shipStats.SaveCurrentVitalsAsync(
                            session.AccountId,
                            session.CurrentEnergy,
                            session.CurrentStructure,
                            session.CurrentShield,
                            session.Current_Heat);
                    }

                    if (_playerState is not null && session.AccountId != Guid.Empty)
                    {
                        await _playerState.SaveAsync(
                            session.AccountId,
                            session.CurrentSectorId,
                            session.WorldPosition,
                            session.Rotation,
                            session.Velocity,
                            session.HomeServiceProviderId);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Destruction] Error saving state for {session.PlayerName}: {ex.Message}");
                }

                // The ack carries the refilled vitals and their maximums along with the spawn
                // pose, so the client receives the new state in a single packet.
                var ack = new PlayerReconstructAck
                {
                    PlayerId = session.PlayerId,
                    RequestId = requestId,
                    SectorId = session.CurrentSectorId,
                    SpawnPosition = spawnWorld,
                    SpawnRotation = session.Rotation,
                    StationName = home.DisplayName,
                    ServiceProviderId = home.ServiceProviderId,
                    StructureCurrent = session.CurrentStructure,
                    StructureMax = session.MaxStructure,
                    ShieldCurrent = session.CurrentShield,
                    ShieldMax = session.MaxShield,
                    EnergyCurrentMj = session.CurrentEnergy,
                    EnergyCapacityMj = session.EnergyCapacity,
                };

                var data = PacketCodec.Encode(NetMsgId.PlayerReconstructAck, ack);
                _send(endpoint, data);
                // CurrentSectorId has already been changed to the station's sector. This broadcast
                // and the visuals broadcast below therefore reach players at the station, not
                // those in the sector where the ship was destroyed.
                BroadcastPlayerReconstructToSector(session, data);
                // Sends the visual DNA to the player. The block that follows builds a separate
                // packet with its own timestamp for the sector peers.
                PushShipVisualsToPlayer(session);

                if (!string.IsNullOrEmpty(session.ShipVisualDNA))
                {
                    var visualPacket = new UpdateShipVisualsPacket
                    {
                        EntityId = session.PlayerId,
                        DnaString = session.ShipVisualDNA,
                        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    var visualData = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, visualPacket);
                    BroadcastToSector(session, visualData, session.PlayerId);
                }

                Console.WriteLine($"[Destruction] {session.PlayerName} reconstructed at {home.DisplayName} pos={spawnWorld}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Destruction] Error reconstructing {session.PlayerName}: {ex.Message}");
            }
            finally
            {
                session.DestructionRespawnInProgress = false;
            }
        }

        /// <summary>
        /// Structure is set to its maximum, or to 100 when the maximum is not positive. Shield is
        /// filled only when its maximum is positive and is otherwise left unchanged. Energy and
        /// heat are set to zero, and every thermal penalty is reset.
        /// </summary>
        private static void RefillVitals(PlayerSession session)
        {
            if (session.MaxStructure > 0f)
            {
                session.CurrentStructure = session.MaxStructure;
            }
            else
            {
                session.CurrentStructure = 100f;
            }

            if (session.MaxShield > 0f)
            {
                session.CurrentShield = session.MaxShield;
            }

            session.CurrentEnergy = 0f;
            session.Current_Heat = 0f;
            session.ThermalState = Shared.Gameplay.ThermalState.Nominal;
            session.SupercriticalFailureAtUtc = DateTime.MinValue;
            session.ThermalDisabledModuleName = string.Empty;
            session.ThermalModuleDisabledUntilUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Tries, in order, the session's trimmed home id, the default id, and then the provider
        /// with the lowest id. For example, a home id of only spaces resolves straight to the
        /// default id. The result is null only when the ServiceProviders table is empty.
        /// </summary>
        private async Task<ServiceProvider?> ResolveHomeStationAsync(PlayerSession session)
        {
            if (_dbFactory is null) return null;

            var homeId = string.IsNullOrWhiteSpace(session.HomeServiceProviderId)
                ? DefaultHomeStationId
                : session.HomeServiceProviderId.Trim();

            await using var db = await _dbFactory.CreateDbContextAsync();
            var home = await db.ServiceProviders.FirstOrDefaultAsync(p => p.ServiceProviderId == homeId);
            if (home is null && homeId != DefaultHomeStationId)
            {
                home = await db.ServiceProviders.FirstOrDefaultAsync(p => p.ServiceProviderId == DefaultHomeStationId);
            }

            home ??= await db.ServiceProviders.OrderBy(p => p.ServiceProviderId).FirstOrDefaultAsync();
            return home;
        }

        private void BroadcastPlayerDestructionToSector(PlayerSession destroyed, byte[] data)
        {
            BroadcastToSector(destroyed, data, destroyed.PlayerId);
        }

        private void BroadcastPlayerReconstructToSector(PlayerSession reconstructed, byte[] data)
        {
            BroadcastToSector(reconstructed, data, reconstructed.PlayerId);
        }

        /// <summary>
        /// Sends to every session that is ready and in the same sector as the origin, skipping the
        /// excluded player id. Sessions that are not ready receive nothing from this method.
        /// </summary>
        private void BroadcastToSector(PlayerSession origin, byte[] data, int excludePlayerId)
        {
            if (_sessions is null || _send is null || origin is null) return;

            foreach (var (endpoint, other) in _sessions.GetAll())
            {
                if (other.PlayerId == excludePlayerId) continue;
                if (other.CurrentSectorId != origin.CurrentSectorId) continue;
                if (!other.IsReady) continue;
                _send(endpoint, data);
            }
        }
    }
}
