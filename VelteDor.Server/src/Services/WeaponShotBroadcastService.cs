using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using System;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelteDor.Server.Services
{
    public class WeaponShotBroadcastService
    {
        private SessionRegistry? _sessions;
        private Func<PlayerSession, byte[], Task>? _broadcastToZone;
        private Func<int, byte[], Task>? _broadcastToSector;
        private GmStructureRegistry? _gmStructures;
        private GmSpawnedEntityRegistry? _gmSpawnedEntities;

        public void BindSessions(SessionRegistry sessions) => _sessions = sessions;

        /// <summary>Wires the NPC and structure registries, where a shot at a non-player target finds its impact point.</summary>
        public void BindTargets(GmStructureRegistry structures, GmSpawnedEntityRegistry spawnedEntities)
        {
            _gmStructures = structures;
            _gmSpawnedEntities = spawnedEntities;
        }
        
        public void BindBroadcast(Func<PlayerSession, byte[], Task> broadcastToZone)
            => _broadcastToZone = broadcastToZone;

        /// <summary>
        /// Wires the secteur-wide broadcast used to deliver a shot of an
        /// <b>NPC</b> (NpcRuntime) to <b>every</b> player of the sector.
        ///
        /// Weapon impacts used to be arbitrated by the attacker's client only:
        /// the victim's client saw the hull crumble on the wire well before any
        /// shot was drawn. The server-authoritative damage is unchanged — this
        /// only adds a visual relay, at sector scope since a hostile NPC often
        /// targets a player in another zone.
        /// </summary>
        public void BindSectorBroadcast(
            Func<int, byte[], Task>? broadcastToSector)
            => _broadcastToSector = broadcastToSector;

        /// <summary>
        /// Diffuse un tir d'arme à tous les clients de la zone de l'attaquant.
        /// Appelé depuis GameServer après chaque attaque arme réussie.
        ///
        /// Each shot carries the world position of ITS OWN barrel module
        /// (indexed like the DNA modules — see
        /// <see cref="BarrelExitSyncService.ResolveBarrelWorldPosition"/>).
        /// The old per-ship constant offset left the bolt swimming along the
        /// nose, parallel to the hull, whenever the muzzle wasn't straight
        /// ahead; the observer client also sweeps the segment from this
        /// origin to the target and aims at this muzzle.
        /// </summary>
        public void BroadcastShots(
            PlayerSession attacker,
            int targetEntityId,
            int ammoDefinitionId,
            byte[] dnaModuleIndices,
            float[] _unusedMuzzleOrigins)
        {
            // Nothing is sent until both the registry and the zone broadcast have been bound, so
            // calls made earlier drop the shot without any error.
            if (_sessions == null || _broadcastToZone == null || attacker == null)
                return;
            // A volley with no module indices produces no message, which also keeps the
            // barrelOrigins[0] reads below in range.
            if (dnaModuleIndices == null || dnaModuleIndices.Length == 0)
                return;

            int shotCount = dnaModuleIndices.Length;

            // Resolve each shot's own barrel from its DNA module — a ship's
            // turrets sit at different positions on the hull.
            var barrelOrigins = new WorldPos[shotCount];
            for (int i = 0; i < shotCount; i++)
            {
                // There is one origin per DNA module index, in the same order, so Origins[i]
                // belongs to the i-th shot of the volley.
                barrelOrigins[i] = BarrelExitSyncService.ResolveBarrelWorldPosition(
                    attacker, dnaModuleIndices[i]);
            }

            // Position de la cible (pour chaque tir — la cible est fixe pour
            // tous les tirs d'un même volley). Le client reconstitue les gerbes
            // d'étincelles à partir de cette position.
            var targetSession = _sessions.GetSessionByPlayerId(targetEntityId);
            // A target that is no player is looked up among the structures, then the NPCs, in the
            // order the combat code uses; only an unknown target leaves the impact point at the
            // first barrel.
            var impactPos = targetSession?.WorldPosition ?? ResolveEntityPosition(targetEntityId) ?? barrelOrigins[0];

            var msg = new WeaponShotBroadcast
            {
                AttackerPlayerId = attacker.PlayerId,
                TargetEntityId   = targetEntityId,
                AmmoDefinitionId = ammoDefinitionId,
                Origin           = barrelOrigins[0],     // backward compat
                Origins          = barrelOrigins,        // one per barrel
                TargetPosition   = impactPos
            };

            var bytes = PacketCodec.Encode(NetMsgId.WeaponShotBroadcast, msg);
            // Fire-and-forget: the send task is discarded and never awaited, so a failure inside
            // the zone broadcast never reaches this caller.
            _ = _broadcastToZone(attacker, bytes);
        }

        private WorldPos? ResolveEntityPosition(int entityId)
        {
            if (_gmStructures != null && _gmStructures.TryGet(entityId, out var structure) && structure != null)
                return structure.Position;
            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(entityId, out var npc) && npc != null)
                return npc.Position;
            return null;
        }

        /// <summary>
        /// Broadcasts a shot fired by an NPC (NpcRuntime). The NPC has no
        /// PlayerSession, so it is addressed by its world entity id and relayed
        /// sector-wide — every player of the sector sees it, whatever zone they
        /// are in. Without this a player in another zone of the same
        /// sector gets hit by a shot they never saw (damage is applied
        /// server-side regardless of the broadcast).
        /// </summary>
        public void BroadcastNpcShot(
            int attackerEntityId,
            int sectorId,
            WorldPos origin,
            int shotCount,
            int targetEntityId,
            int ammoDefinitionId,
            WorldPos targetPosition)
        {
            // This diagnostic line is written before the guard, so every call is logged, including
            // calls that send nothing.
            Console.WriteLine($"[BulletDiag] BroadcastNpcShot: attacker={attackerEntityId} sector={sectorId} shotCount={shotCount} " +
                $"targetEntityId={targetEntityId} targetPos={targetPosition} hasBroadcastFn={_broadcastToSector != null}");

            // The NPC path does not depend on the registry or the zone broadcast, only on the
            // sector delegate. With zero or negative shots nothing is sent.
            if (_broadcastToSector == null || shotCount <= 0)
                return;

            // An NPC has only a single muzzle position, so every shot repeats it; for example,
            // shotCount 3 gives three identical origins.
            var origins = new WorldPos[shotCount];
            for (int i = 0; i < shotCount; i++)
                origins[i] = origin;

            var msg = new WeaponShotBroadcast
            {
                AttackerPlayerId = attackerEntityId,
                TargetEntityId   = targetEntityId,
                AmmoDefinitionId = ammoDefinitionId,
                Origin           = origin,
                Origins          = origins,
                TargetPosition   = targetPosition
            };

            var bytes = PacketCodec.Encode(NetMsgId.WeaponShotBroadcast, msg);
            // The send task is discarded here as well, so this method returns before any client
            // has received the shot.
            _ = _broadcastToSector(sectorId, bytes);
        }
    }
}
