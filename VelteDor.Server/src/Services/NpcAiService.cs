/*
 * Each Tick copies the state table under the lock and skips NPCs in sectors with no active
 * players. For the rest, it re-decides through the behaviour's strategy once the decision time has
 * come, drops back to patrol when the target becomes invalid, moves the NPC and, while attacking,
 * fires. NotifyDamaged records attackers and pulls the next decision forward. BindCombat supplies
 * the attack notices, shot broadcasts and death handling. Until it is called, Fire still applies
 * damage but skips those three calls.
 */
using VelteDor.Server.Net;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Runs the behaviour of GM-spawned NPCs: picks a target from the players in the NPC's sector,
/// steers toward or away from it and fires its weapon groups. While an NPC is not patrolling it
/// owns its position, and <see cref="SpawnTriggerService"/> leaves it alone. The only writer of
/// the NPC fire fields the snapshot reads. Tick runs on the game loop; the state table is locked
/// because behaviours are attached and damage is reported from other threads.
/// </summary>
public sealed class NpcAiService
{
    /// <summary>How often an NPC re-evaluates its target.</summary>
    private static readonly TimeSpan DecisionInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>Speed and thrust of an NPC whose hull gives none.</summary>
    private const float DefaultMaxSpeedMps = 40f;
    /// <summary>
    /// These defaults serve both as the starting values in AttachBehavior and as the fallback when
    /// the state holds null.
    /// </summary>
    private const float DefaultAccelerationMps2 = 15f;
    /// <summary>An attacking NPC closes to this share of its weapon range and holds there.</summary>
    private const float AttackStandoffFraction = 0.6f;
    /// <summary>
    /// Caps the NPC's queued fire events. A volley fired while the queue is full still deals damage
    /// and is still broadcast, but it is not queued.
    /// </summary>
    private const int MaxPendingFireEvents = 8;

    /// <summary>
    /// One instance of each strategy is shared by every NPC; each decision receives that NPC's own
    /// state.
    /// </summary>
    private static readonly INpcBehaviorStrategy Aggressive = new AggressiveBehaviorStrategy();
    private static readonly INpcBehaviorStrategy Defensive = new DefensiveBehaviorStrategy();
    private static readonly INpcBehaviorStrategy Passive = new PassiveBehaviorStrategy();

    private readonly GmSpawnedEntityRegistry _entities;
    private readonly SessionRegistry _sessions;
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by entity id. Every read and write of the table, and of the decision fields inside it,
    /// takes _lock.
    /// </summary>
    private readonly Dictionary<int, NpcAiRuntimeState> _states = new();
    /// <summary>
    /// These stay null until BindCombat runs. Every use goes through ?., so an unbound service
    /// simply skips those effects.
    /// </summary>
    private CombatNotifyService? _notify;
    private WeaponShotBroadcastService? _shots;
    private DestructionHandler? _destruction;

    public NpcAiService(GmSpawnedEntityRegistry entities, SessionRegistry sessions)
    {
        _entities = entities;
        _sessions = sessions;
    }

    public void BindCombat(CombatNotifyService notify, WeaponShotBroadcastService shots, DestructionHandler? destruction)
    {
        _notify = notify;
        _shots = shots;
        _destruction = destruction;
    }

    /// <summary>Creates or replaces the AI state of a live NPC; it starts patrolling.</summary>
    public void AttachBehavior(int entityId, NpcBehaviorType behavior, NpcCombatStyle style)
    {
        // An id with no live record gets no state, so it is never ticked.
        if (!_entities.TryGet(entityId, out var record))
            return;

        // Setting the decision time to now makes the first Tick decide at once. Weapon groups are
        // built once, here, from the hull DNA.
        var state = new NpcAiRuntimeState
        {
            Behavior = behavior,
            CombatStyle = style,
            State = NpcAiState.Patrol,
            NextDecisionUtc = DateTime.UtcNow,
            WeaponGroups = BuildWeaponGroups(record.ShipDna),
            MaxSpeed = DefaultMaxSpeedMps,
            Acceleration = DefaultAccelerationMps2,
        };
        // Replacing an existing state also drops its remembered attackers and target.
        lock (_lock)
            _states[entityId] = state;
    }

    /// <summary>Records the attacker; a defensive NPC answers it at its next decision.</summary>
    public void NotifyDamaged(int entityId, int attackerPlayerId)
    {
        lock (_lock)
        {
            if (!_states.TryGetValue(entityId, out var state))
                return;
            // A non-positive attacker id still wakes the NPC but leaves the attackers unchanged.
            // EngagerPlayerId keeps the first attacker, and LastAttackerPlayerId the latest.
            if (attackerPlayerId > 0)
            {
                state.LastAttackerPlayerId = attackerPlayerId;
                state.EngagerPlayerId ??= attackerPlayerId;
            }
            state.LastAttackedUtc = DateTime.UtcNow;
            // Moving the decision time to now makes the next Tick re-decide instead of waiting out
            // the rest of the 250 ms.
            state.NextDecisionUtc = DateTime.UtcNow;
        }
    }

    /// <summary>True while the AI, not the patrol, moves the NPC.</summary>
    public bool IsInControl(int entityId)
    {
        lock (_lock)
            return _states.TryGetValue(entityId, out var state) && state.State != NpcAiState.Patrol;
    }

    public (int? TargetPlayerId, int? CreditedAttackerId, DateTime LastDamageUtc) GetEngagementInfo(int entityId)
    {
        lock (_lock)
        {
            if (!_states.TryGetValue(entityId, out var state))
                return default;
            // The credited attacker is the latest one, falling back to the first. An unknown id
            // returns nulls with DateTime.MinValue.
            return (state.TargetPlayerId, state.LastAttackerPlayerId ?? state.EngagerPlayerId, state.LastAttackedUtc);
        }
    }

    public void Tick(float deltaSeconds)
    {
        // A zero or negative step would move and fire nothing meaningful, so the tick is skipped.
        if (deltaSeconds <= 0f)
            return;

        List<KeyValuePair<int, NpcAiRuntimeState>> states;
        lock (_lock)
            states = _states.ToList();
        if (states.Count == 0)
            return;

        // Read once per tick. NPCs outside these sectors keep their state but neither decide, move
        // nor fire.
        var activeSectors = NpcHibernation.GetActiveSectors(_sessions);
        var now = DateTime.UtcNow;

        foreach (var (entityId, state) in states)
        {
            if (!_entities.TryGet(entityId, out var npc))
            {
                // Despawned or destroyed: the state goes with it.
                lock (_lock)
                    _states.Remove(entityId);
                continue;
            }

            if (!activeSectors.Contains(npc.SectorId))
                continue;

            // The longest weapon range, or 0 for an NPC with no weapon groups.
            float engageRange = EngageRange(state);
            if (now >= state.NextDecisionUtc)
            {
                // With no targetable player in the sector, nearest is null and the distance is
                // float.MaxValue. The strategy receives both as they are.
                var (nearest, distance) = FindNearestPlayer(npc);
                var next = StrategyFor(state.Behavior).Decide(state, nearest!, distance, engageRange, out int? targetId);
                lock (_lock)
                {
                    state.State = next;
                    state.TargetPlayerId = targetId;
                    // The next decision is due 250 ms later, unless NotifyDamaged brings it
                    // forward.
                    state.NextDecisionUtc = now + DecisionInterval;
                }
            }

            if (state.State == NpcAiState.Patrol || !state.TargetPlayerId.HasValue)
                continue;

            var target = _sessions.GetSessionByPlayerId(state.TargetPlayerId.Value);
            // The target is checked again on every tick, not only at decisions. A player who dies,
            // leaves the sector or disconnects returns the NPC to patrol at once.
            if (target is null || !IsTargetable(target) || target.CurrentSectorId != npc.SectorId)
            {
                lock (_lock)
                {
                    state.State = NpcAiState.Patrol;
                    state.TargetPlayerId = null;
                }
                continue;
            }

            Steer(npc, state, target, engageRange, deltaSeconds, now);
            if (state.State == NpcAiState.Attacking)
                Fire(npc, state, target, now);
        }
    }

    private static INpcBehaviorStrategy StrategyFor(NpcBehaviorType behavior) => behavior switch
    {
        NpcBehaviorType.Aggressive => Aggressive,
        NpcBehaviorType.Passive => Passive,
        _ => Defensive,
    };

    private static bool IsTargetable(PlayerSession s)
        => s.IsReady && s.CurrentStructure > 0f && !s.AwaitingReconstruction && !s.IsDestroyed;

    private (PlayerSession? Player, float Distance) FindNearestPlayer(GmSpawnedEntityRecord npc)
    {
        PlayerSession? best = null;
        double bestDistance = double.MaxValue;
        foreach (var (_, session) in _sessions.GetAll())
        {
            if (session.CurrentSectorId != npc.SectorId || !IsTargetable(session))
                continue;
            double d = npc.Position.DistanceTo(session.WorldPosition);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = session;
            }
        }
        // The distance is computed in double and narrowed to float only when returned.
        return (best, best is null ? float.MaxValue : (float)bestDistance);
    }

    /// <summary>The longest reach among the NPC's weapon groups.</summary>
    private static float EngageRange(NpcAiRuntimeState state)
    {
        float range = 0f;
        foreach (var group in state.WeaponGroups)
            range = Math.Max(range, WeaponGateEvaluator.RangeMeters(group.Stats));
        return range;
    }

    private void Steer(GmSpawnedEntityRecord npc, NpcAiRuntimeState state, PlayerSession target,
        float engageRange, float dt, DateTime now)
    {
        var delta = npc.Position.DeltaTo(target.WorldPosition);
        float distance = (float)delta.Length;
        // The direction to the target is normalized; within a millimetre it falls back to +Z so as
        // not to divide by zero.
        var toTarget = distance > 1e-3f
            ? new Vec3f((float)(delta.X / distance), (float)(delta.Y / distance), (float)(delta.Z / distance))
            : new Vec3f(0f, 0f, 1f);

        float maxSpeed = state.MaxSpeed ?? DefaultMaxSpeedMps;
        Vec3f desiredDir = toTarget;
        float desiredSpeed = maxSpeed;
        // Fleeing reverses the direction. An attacker inside 60 % of its range, for example 600 m
        // with a 1000 m weapon, aims for zero speed. Every other case closes at full speed.
        if (state.State == NpcAiState.Fleeing)
        {
            desiredDir = new Vec3f(-toTarget.X, -toTarget.Y, -toTarget.Z);
        }
        else if (state.State == NpcAiState.Attacking && distance <= engageRange * AttackStandoffFraction)
        {
            // In firing position: keep facing the target and bleed off speed.
            desiredSpeed = 0f;
        }

        // The new heading turns from the current one toward the desired direction, limited by the
        // combat turn rate times dt. The forward vector of the current rotation is passed in
        // alongside the velocity.
        var heading = NpcSteering.SteerDirection(
            NpcSteering.HeadingFromVelocity(npc.Velocity, VelteDor.Shared.Tutorial.TutorialAsteroidPlacement.ForwardFromRotation(npc.Rotation)),
            desiredDir,
            NpcSteering.CombatMaxTurnRateDegPerSec,
            dt);
        var desiredVelocity = new Vec3f(heading.X * desiredSpeed, heading.Y * desiredSpeed, heading.Z * desiredSpeed);
        // Acceleration times dt is the step passed in; at 15 m/s² and a 0.05 s tick, that is 0.75
        // m/s.
        var velocity = NpcSteering.MoveVelocityToward(npc.Velocity, desiredVelocity, (state.Acceleration ?? DefaultAccelerationMps2) * dt);

        npc.Velocity = velocity;
        npc.Position = npc.Position.Offset(new Vec3d(velocity.X * dt, velocity.Y * dt, velocity.Z * dt));
        // While holding position it faces the target directly rather than along the turn-limited
        // heading.
        npc.Rotation = LookRotation(desiredSpeed > 0f ? heading : desiredDir);
        npc.LastMovementUtc = now;
        // The NPC is marked dirty so that its new position, velocity and rotation are picked up.
        _entities.MarkDirty(npc.EntityId);
    }

    private void Fire(GmSpawnedEntityRecord npc, NpcAiRuntimeState state, PlayerSession target, DateTime now)
    {
        // No weapon fires in a safe zone, an NPC's no more than a player's.
        if (CombatSafeZone.BlocksCombat(npc.Position, target.WorldPosition))
            return;
        var delta = npc.Position.DeltaTo(target.WorldPosition);
        float distance = (float)delta.Length;
        // Only the first ammo entry is used. With none, ammoId is 0 and ammo stays null.
        int ammoId = npc.AmmoInventory.Count > 0 ? npc.AmmoInventory[0] : 0;
        ModuleStats? ammo = ammoId > 0 ? ItemDatabase.GetItem(ammoId)?.ModuleStats : null;

        foreach (var group in state.WeaponGroups)
        {
            // Each group has its own cooldown and its own range, so a short-range group can wait
            // while a long-range one fires.
            if (now < group.NextFireReadyUtc || distance > WeaponGateEvaluator.RangeMeters(group.Stats))
                continue;

            // The interval is the inverse of the fire rate, with a floor of 0.01 shots per second.
            // For example, a rate of 2 gives 0.5 s, and a rate of 0 gives 100 s.
            float interval = 1f / Math.Max(group.Stats.FireRate, 0.01f);
            group.NextFireReadyUtc = now.AddSeconds(interval);

            // The miss chance comes from the offset to the target and its velocity relative to the
            // NPC, taken over one fire interval.
            float missChance = WeaponTracking.MissChance(
                (float)delta.X, (float)delta.Y, (float)delta.Z,
                target.Velocity.X - npc.Velocity.X,
                target.Velocity.Y - npc.Velocity.Y,
                target.Velocity.Z - npc.Velocity.Z,
                interval);
            // The volley is rolled once per weapon in the group, giving a mask of which weapons
            // hit and the number of hits.
            var (hitMask, hits) = WeaponAccuracy.RollVolley(group.Count, missChance);

            if (hits > 0)
            {
                float resistance = WeaponDamageCalculator.ResistanceForAmmo(
                    ammo, group.Stats, target.ResistanceKinetic, target.ResistancePem, target.ResistanceHeat);
                float damage = WeaponDamageCalculator.MitigatedDamage(group.Stats, ammo, hits, resistance);
                if (damage > 0f)
                {
                    var hit = ShipActionService.ApplyDamageToTarget(target, target.PlayerId, damage);
                    _notify?.NotifyUnderAttack(target, npc.EntityId, npc.DisplayName);
                    if (hit.TargetDestroyed)
                        _destruction?.OnPlayerDeath(target, null);
                }
            }

            // The volley is broadcast even when every shot missed, so clients still see the fire.
            _shots?.BroadcastNpcShot(npc.EntityId, npc.SectorId, npc.Position, group.Count,
                target.PlayerId, ammoId, target.WorldPosition);

            if (npc.PendingFireEvents.Count < MaxPendingFireEvents)
            {
                npc.PendingFireEvents.Add(new PendingFireEvent(
                    target.PlayerId, ammoId, hitMask, group.ModuleIndices.ToArray(),
                    group.BurstIndex, group.BurstShotsFired));
            }
            // The burst counters advance per volley; BurstShotsFired adds one shot for each weapon
            // in the group.
            group.BurstIndex++;
            group.BurstShotsFired += group.Count;
            npc.WeaponFireSeq++;
            npc.LastFireTargetEntityId = target.PlayerId;
            npc.LastFireAmmoDefId = ammoId;
            npc.LastFireHitMask = hitMask;
            // This requests a snapshot right away rather than on the normal schedule.
            npc.ForceImmediateSnapshot = true;

            // Once the target's structure is gone, the remaining groups hold their fire.
            if (target.CurrentStructure <= 0f)
                break;
        }
    }

    /// <summary>One group per weapon module name in the hull DNA, with the DNA indices it holds.</summary>
    private static List<NpcWeaponGroup> BuildWeaponGroups(string shipDna)
    {
        var groups = new List<NpcWeaponGroup>();
        if (string.IsNullOrWhiteSpace(shipDna))
            return groups;

        var modules = ShipVisualDNA.DecodeModules(shipDna);
        for (int i = 0; i < modules.Count; i++)
        {
            string name = modules[i].PrefabName;
            if (string.IsNullOrWhiteSpace(name))
                continue;
            // Modules are grouped by exact prefab name, compared as ordinal strings.
            var group = groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.Ordinal));
            if (group is null)
            {
                var stats = ItemDatabase.GetItemByName(name)?.ModuleStats;
                // Names with no item or with non-weapon stats are skipped, so their indices belong
                // to no group. Such a name is looked up again each time it appears.
                if (stats is null || !stats.IsWeapon())
                    continue;
                group = new NpcWeaponGroup { Name = name, Stats = stats };
                groups.Add(group);
            }
            // For example, modules [LaserA, Hull, LaserA], where LaserA is a weapon, give one
            // group with indices {0, 2} and a Count of 2.
            group.ModuleIndices.Add(i);
            group.Count++;
        }
        return groups;
    }

    /// <summary>Shortest-arc rotation turning the +Z forward onto <paramref name="dir"/>.</summary>
    private static Quatf LookRotation(Vec3f dir)
    {
        float len = MathF.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
        if (len < 1e-5f)
            return new Quatf(0f, 0f, 0f, 1f);
        float x = dir.X / len, y = dir.Y / len, z = dir.Z / len;
        if (z < -0.9999f)
            return new Quatf(0f, 1f, 0f, 0f);
        // The quaternion is (cross(+Z, d), 1 + dot(+Z, d)), normalized, and the cross product
        // reduces to (-y, x, 0). For d = +X this gives (0, 1, 0, 1), normalized to a 90° turn
        // about Y. When d points almost straight back, the cross product vanishes, so the branch
        // above returns a 180° turn about Y instead.
        float qx = -y, qy = x, qw = 1f + z;
        float n = MathF.Sqrt(qx * qx + qy * qy + qw * qw);
        return new Quatf(qx / n, qy / n, 0f, qw / n);
    }
}
