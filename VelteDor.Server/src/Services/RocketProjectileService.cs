/*
 * Simulates rocket flight on the server and tells each sector's players about it. Launch creates a
 * Rocket in the shared live list and broadcasts its launch to the shooter's sector. Tick is called
 * repeatedly with elapsed time: it steers each rocket toward its target's current position and
 * removes any rocket that hits, loses its target or runs out of life. Those rockets are detonated
 * after the lock is released: a detonate message is broadcast and blast damage is applied through
 * CombatDamageService. The Bind methods must run first, because a missing broadcaster skips
 * messages, missing damage skips blasts, and a missing session registry makes every player target
 * count as lost.
 */
using System;
using System.Collections.Generic;
using VelteDor.Server.Net;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// Server-authoritative rocket projectiles. Live rockets/missiles are simulated
    /// here and broadcast to every player in the shooter's sector; their clients
    /// only interpolate, never decide where a rocket really is.
    ///
    /// A rocket detonates on reaching its target, on losing it, or on running its
    /// fuel out, and its blast damages everything alive within its radius.
    /// </summary>
    public class RocketProjectileService
    {
        /// <summary>
        /// Guards the live list and the id counter; LiveCount, Launch and Tick all take it before
        /// touching either.
        /// </summary>
        private readonly object _lock = new object();

        private readonly List<Rocket> _live = new List<Rocket>();
        /// <summary>
        /// Starts at 1 and is only incremented under the lock, so rocket ids handed to clients do
        /// not repeat within one run.
        /// </summary>
        private int _nextRocketId = 1;
        private SessionRegistry _sessions;
        private GmStructureRegistry _gmStructures;
        private GmSpawnedEntityRegistry _gmSpawnedEntities;
        private CombatDamageService _combatDamage;
        private Func<int, byte[], System.Threading.Tasks.Task> _broadcastToSector;

        /// Called once at startup.
        public void BindSectorBroadcast(Func<int, byte[], System.Threading.Tasks.Task> broadcastToSector)
        {
            _broadcastToSector = broadcastToSector;
        }

        /// Wires the two things detonation needs beyond the fire path: the session
        /// registry (shooter lookups at blast time) and the structure registries
        /// (blast reaches GM structures and spawned entities, not just players).
        /// Called once at startup, mirroring BindSectorBroadcast.
        public void BindCombatRegistries(SessionRegistry sessions, GmStructureRegistry gmStructures, GmSpawnedEntityRegistry gmSpawnedEntities = null)
        {
            // Assigned as given; a null registry is simply skipped both in target lookup and in
            // blast collection.
            _sessions = sessions;
            _gmStructures = gmStructures;
            _gmSpawnedEntities = gmSpawnedEntities;
        }

        public void BindCombatDamage(CombatDamageService combatDamage)
        {
            _combatDamage = combatDamage;
        }

        public int LiveCount
        {
            get
            {
                lock (_lock)
                {
                    return _live.Count;
                }
            }
        }

        /// <summary>
        /// Both speed and lifetime must be positive; ammunition with either at zero is a
        /// direct-fire type and Launch ignores it.
        /// </summary>
        public static bool IsProjectileAmmo(ModuleStats ammo)
        {
            return ammo != null && ammo.ProjectileSpeed > 0f && ammo.ProjectileLifetime > 0f;
        }

        /// Launches a rocket toward an explicit enemy target entity. Must already
        /// have been fully validated (fire range, operational state, magazine) by
        /// the caller — this method only refuses non-projectile ammunition.
        public void Launch(PlayerSession shooter, ModuleStats ammo, string ammoName, int ammoDefinitionId, int targetEntityId, WorldPos origin, Vec3f launchForward)
        {
            // Rejected launches leave no trace: nothing is added to the live list and nothing is
            // broadcast.
            if (shooter == null || ammo == null || !IsProjectileAmmo(ammo))
            {
                return;
            }

            // A near-zero forward becomes +Z in Normalize, so the kick below always has a
            // direction.
            Vec3f unit = Normalize(launchForward);

            // A rocket inherits the shooter's velocity on top of its launch kick
            // along the launcher's forward.
            var inherited = new Vec3f
            {
                X = shooter.Velocity.X + unit.X * 40f,
                Y = shooter.Velocity.Y + unit.Y * 40f,
                Z = shooter.Velocity.Z + unit.Z * 40f
            };
            // Example: a shooter at (0,0,100) m/s firing along (0,0,1) gives (0,0,140), so mag is
            // 140 and dir stays +Z; a shooter at (-40,0,0) firing along +X cancels the kick to
            // zero, so mag is 0 and dir falls back to the launcher's forward.
            float mag = Length(inherited);
            Vec3f dir = mag > 1e-5f ? Normalize(inherited) : unit;

            Rocket r;
            lock (_lock)
            {
                // The inherited speed seeds both BoostSpeed and the starting CurrentSpeed, while
                // CruiseSpeed, lifetime, damage and radius come from the ammunition; a blank name
                // becomes "ammo #id" for logs and damage attribution.
                r = new Rocket
                {
                    RocketId = _nextRocketId++,
                    ShooterPlayerId = shooter.PlayerId,
                    Shooter = shooter,
                    TargetEntityId = targetEntityId,
                    AmmoDefinitionId = ammoDefinitionId,
                    AmmoName = string.IsNullOrWhiteSpace(ammoName) ? $"ammo #{ammoDefinitionId}" : ammoName,
                    SectorId = shooter.CurrentSectorId,
                    Position = origin,
                    Direction = dir,
                    BoostRemainingSeconds = 1.5f,
                    BoostSpeed = mag,
                    CurrentSpeed = mag,
                    CruiseSpeed = ammo.ProjectileSpeed,
                    RemainingLifeSeconds = ammo.ProjectileLifetime,
                    Damage = ammo.BaseDamage,
                    BlastRadius = ammo.EffectRadius
                };
                _live.Add(r);
            }

            // Broadcast happens outside the lock using the values just stored, so clients start
            // from the same origin, heading and speeds as the simulation.
            if (_broadcastToSector != null)
            {
                var msg = new RocketLaunch
                {
                    RocketId = r.RocketId,
                    ShooterEntityId = r.ShooterPlayerId,
                    TargetEntityId = r.TargetEntityId,
                    AmmoDefinitionId = r.AmmoDefinitionId,
                    Origin = r.Position,
                    Forward = r.Direction,
                    CruiseSpeed = r.CruiseSpeed,
                    LifetimeSeconds = r.RemainingLifeSeconds,
                    BoostSpeed = r.BoostSpeed
                };
                _broadcastToSector(r.SectorId, PacketCodec.Encode(NetMsgId.RocketLaunch, msg));
            }
        }

        /// Advances every live rocket on track toward its target; detonates it once
        /// it reaches one, loses it, or its fuel runs out.
        public void Tick(float deltaSeconds)
        {
            // A zero or negative step does nothing at all, so no fuel is spent and no rocket
            // moves.
            if (deltaSeconds <= 0f)
            {
                return;
            }

            // Created only when the first rocket detonates, so a quiet tick allocates nothing.
            List<(Rocket rocket, RocketDetonateReason reason)> detonations = null;

            lock (_lock)
            {
                // Walks backwards so RemoveAt(i) cannot shift an unvisited rocket into the slot
                // just passed.
                for (int i = _live.Count - 1; i >= 0; i--)
                {
                    var r = _live[i];
                    // Life only drains once RocketFlight says the boost phase is over, so a
                    // rocket's total flight time is its boost plus its ammunition lifetime.
                    if (!RocketFlight.IsBoosting(r.BoostRemainingSeconds))
                    {
                        r.RemainingLifeSeconds -= deltaSeconds;
                    }

                    // Checked before moving, so a rocket whose target vanished detonates where it
                    // was at the end of the previous tick.
                    if (!TryResolveTargetPosition(r.TargetEntityId, out WorldPos targetPos))
                    {
                        // Target is gone (destroyed or logged out) before the rocket reached
                        // it — no replacement target is chosen.
                        _live.RemoveAt(i);
                        (detonations ?? (detonations = new List<(Rocket, RocketDetonateReason)>()))
                            .Add((r, RocketDetonateReason.TargetLost));
                        continue;
                    }

                    Advance(r, targetPos, deltaSeconds);

                    // Impact is tested after moving and before fuel, so a rocket that reaches its
                    // target on its last tick counts as a hit rather than as fuel expiry.
                    if (r.Position.DistanceTo(targetPos) <= BlastDamageCalculator.ImpactRadiusMeters)
                    {
                        _live.RemoveAt(i);
                        (detonations ?? (detonations = new List<(Rocket, RocketDetonateReason)>()))
                            .Add((r, RocketDetonateReason.ReachedTarget));
                    }
                    else if (r.RemainingLifeSeconds <= 0f)
                    {
                        // Fuel ran out short of the target. Detonates where the rocket
                        // actually is.
                        _live.RemoveAt(i);
                        (detonations ?? (detonations = new List<(Rocket, RocketDetonateReason)>()))
                            .Add((r, RocketDetonateReason.FuelExpired));
                    }
                }
            }

            if (detonations == null)
            {
                return;
            }

            // Detonation runs after the lock is released, so damage application and broadcasts
            // never hold up Launch or LiveCount.
            foreach (var (rocketRef, reason) in detonations)
            {
                Detonate(rocketRef, reason);
            }
        }

        /// <summary>
        /// RocketFlight sees a frame where the rocket sits at the origin and the target is a float
        /// offset in metres; the returned position is this tick's displacement, which is added back
        /// onto the WorldPos.
        /// </summary>
        private static void Advance(Rocket rocket, WorldPos targetPos, float deltaSeconds)
        {
            // RocketFlight works in plain metres relative to the rocket; the
            // WorldPos bookkeeping stays on this side.
            var position = CombatVec3.Zero;
            var direction = ToCombat(rocket.Direction);
            float boostRemaining = rocket.BoostRemainingSeconds;
            float currentSpeed = rocket.CurrentSpeed;

            // Taking the delta in double before narrowing to float keeps precision relative to the
            // rocket, however far from the world origin both are.
            Vec3d toTarget = rocket.Position.DeltaTo(targetPos);
            var toTargetMeters = new CombatVec3((float)toTarget.X, (float)toTarget.Y, (float)toTarget.Z);

            RocketFlight.Step(
                ref position,
                ref direction,
                ref boostRemaining,
                ref currentSpeed,
                toTargetMeters,
                rocket.CruiseSpeed,
                rocket.BoostSpeed,
                deltaSeconds);

            rocket.Position = rocket.Position.Offset(new Vec3d(position.X, position.Y, position.Z));
            rocket.Direction = ToVec3f(direction);
            rocket.BoostRemainingSeconds = boostRemaining;
            rocket.CurrentSpeed = currentSpeed;
        }

        private static CombatVec3 ToCombat(Vec3f v) => new CombatVec3(v.X, v.Y, v.Z);

        private static Vec3f ToVec3f(CombatVec3 v) => new Vec3f { X = v.X, Y = v.Y, Z = v.Z };

        private void Detonate(Rocket rocket, RocketDetonateReason reason)
        {
            // Clients are told about every detonation, including those that cannot deal damage
            // below.
            if (_broadcastToSector != null)
            {
                var detonate = new RocketDetonate
                {
                    RocketId = rocket.RocketId,
                    Position = rocket.Position,
                    BlastRadius = rocket.BlastRadius,
                    Reason = (byte)reason
                };
                _broadcastToSector(rocket.SectorId, PacketCodec.Encode(NetMsgId.RocketDetonate, detonate));
            }

            // Without the damage service or a shooter to credit, the blast stays visual only.
            if (_combatDamage == null || rocket.Shooter == null)
            {
                return;
            }

            // A rocket whose ammunition has no positive blast radius still gets a 5 m blast.
            float radius = rocket.BlastRadius > 0f ? rocket.BlastRadius : 5f;

            int appliedCount = 0;
            foreach (var (entityId, position) in CollectBlastCandidates(rocket.SectorId, rocket.Position, radius))
            {
                float distance = (float)rocket.Position.DistanceTo(position);
                // Damage falls with distance from the blast centre; anything the calculator scores
                // at zero or below is skipped before CombatDamageService is asked.
                float damage = BlastDamageCalculator.DamageAtDistance(rocket.Damage, radius, distance);
                if (damage <= 0f)
                {
                    continue;
                }

                // Only hits the damage service accepts are counted for the log line below.
                if (_combatDamage.TryApplyDamage(rocket.Shooter, rocket.AmmoName, entityId, damage, out _))
                {
                    appliedCount++;
                }
            }

            Console.WriteLine($"[Rocket] #{rocket.RocketId} ({rocket.AmmoName}) detonated — {reason}, radius {radius:F0}m, {appliedCount} hit");
        }

        /// Every live ship, GM-spawned entity and GM structure in the sector within
        /// blast radius — including the shooter themselves. Excludes anything
        /// already destroyed.
        private List<(int EntityId, WorldPos Position)> CollectBlastCandidates(int sectorId, WorldPos center, float radius)
        {
            // Entries are gathered from players, then GM-spawned entities, then GM structures; the
            // shooter's own ship is not excluded, so a close detonation can damage it.
            var candidates = new List<(int EntityId, WorldPos Position)>();

            if (_sessions != null)
            {
                // Ships in another sector or already at zero structure are left out before any
                // distance is computed.
                foreach (var (_, session) in _sessions.GetAll())
                {
                    // Destroyed ships take no blast damage.
                    if (session.CurrentSectorId != sectorId || session.CurrentStructure <= 0f)
                    {
                        continue;
                    }

                    if (center.DistanceTo(session.WorldPosition) <= radius)
                    {
                        candidates.Add((session.PlayerId, session.WorldPosition));
                    }
                }
            }

            // GM-spawned entities and structures take blast damage like any ship.
            if (_gmSpawnedEntities != null)
            {
                foreach (var record in _gmSpawnedEntities.GetActiveInSector(sectorId))
                {
                    if (record.StructureCurrent <= 0f)
                    {
                        continue;
                    }

                    if (center.DistanceTo(record.Position) <= radius)
                    {
                        candidates.Add((record.EntityId, record.Position));
                    }
                }
            }

            if (_gmStructures != null)
            {
                foreach (var record in _gmStructures.GetActiveInSector(sectorId))
                {
                    if (record.StructureCurrent <= 0f)
                    {
                        continue;
                    }

                    if (center.DistanceTo(record.Position) <= radius)
                    {
                        candidates.Add((record.EntityId, record.Position));
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Registries are checked in a fixed order: GM structures, then spawned entities, then
        /// players. The first registry that knows the id decides, so an inactive or destroyed match
        /// returns false without trying the later registries.
        /// </summary>
        private bool TryResolveTargetPosition(int targetEntityId, out WorldPos position)
        {
            // Placeholder only; callers must ignore position whenever this returns false.
            position = WorldPos.FromMeters(0, 0, 0);

            if (_gmStructures != null && _gmStructures.TryGet(targetEntityId, out var gmStructure) && gmStructure != null)
            {
                if (!gmStructure.IsActive || gmStructure.StructureCurrent <= 0f)
                {
                    return false;
                }

                position = gmStructure.Position;
                return true;
            }

            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(targetEntityId, out var gmEntity) && gmEntity != null)
            {
                if (!gmEntity.IsActive || gmEntity.StructureCurrent <= 0f)
                {
                    return false;
                }

                position = gmEntity.Position;
                return true;
            }

            // With no session registry bound this is null, so player targets resolve as lost.
            var session = _sessions?.GetSessionByPlayerId(targetEntityId);
            if (session == null || session.CurrentStructure <= 0f)
            {
                return false;
            }

            position = session.WorldPosition;
            return true;
        }

        private static float Length(Vec3f v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

        /// <summary>
        /// Vectors shorter than 1e-5 return +Z instead of dividing by a near-zero length.
        /// </summary>
        private static Vec3f Normalize(Vec3f v)
        {
            float len = Length(v);
            if (len < 1e-5f)
            {
                return new Vec3f { X = 0f, Y = 0f, Z = 1f };
            }

            return new Vec3f { X = v.X / len, Y = v.Y / len, Z = v.Z / len };
        }

        /// <summary>
        /// Mutable flight state for one rocket; Launch and Tick change it only under the lock, and
        /// Detonate reads it after it has left the live list.
        /// </summary>
        private sealed class Rocket
        {
            public int RocketId;
            public string AmmoName = string.Empty;
            /// <summary>
            /// Sent to clients as the shooter's entity id in the launch message.
            /// </summary>
            public int ShooterPlayerId;
            /// The player who fired, credited with the blast damage.
            public PlayerSession Shooter;
            public int TargetEntityId;
            public int AmmoDefinitionId;
            public int SectorId;
            public WorldPos Position;
            public Vec3f Direction;
            /// <summary>
            /// Counted down by RocketFlight.Step; while boosting, RemainingLifeSeconds is not
            /// reduced.
            /// </summary>
            public float BoostRemainingSeconds;
            public float BoostSpeed;
            /// <summary>
            /// Updated each step by RocketFlight, starting from BoostSpeed.
            /// </summary>
            public float CurrentSpeed;
            public float CruiseSpeed;
            /// <summary>
            /// Remaining flight time after the boost; reaching zero short of the target detonates
            /// the rocket where it is.
            /// </summary>
            public float RemainingLifeSeconds;
            public float Damage;
            public float BlastRadius;
        }
    }
}
