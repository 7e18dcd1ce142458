/*
 * Validates and applies a pilot's ship actions on the server: fixed fire modes, skills, scan
 * pulses, module weapon volleys, asteroid harvesting and the spawning of tutorial targets, plus
 * incoming damage to the pilot. ProcessRequest rejects pilots that are not ready or are wrecked,
 * then dispatches by action type. Module handlers check a per-module cooldown in ticks, validate
 * the module against the ship's DNA string and run a gate evaluator before they spend energy,
 * ammunition, heat or magazine rounds and record the tick. Collaborating services arrive through
 * the Bind methods after construction and stay null until bound, and the state the handlers change
 * lives on the PlayerSession. Database and inventory calls are completed synchronously, so a
 * handler blocks its caller until they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Items.Extensions;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Tutorial;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// Validates and applies server-authoritative ship actions (weapons, energy, cooldowns).
    /// </summary>
    public partial class ShipActionService
    {
        /// <summary>
        /// Energy costs in megajoules for the fixed fire modes and skills. DefaultSkillEnergyMj
        /// also stands in wherever a module's active cost resolves to zero or less: module skills,
        /// weapon fire and harvesting.
        /// </summary>
        public const float PrimaryFireEnergyMj = 2.5f;
        public const float SecondaryFireEnergyMj = 5f;
        public const float ScanPulseEnergyMj = 8f;
        public const float DefaultSkillEnergyMj = 10f;

        /// <summary>
        /// Cooldowns in seconds, converted to whole ticks by CanFire. At 20 Hz, 0.12 s becomes
        /// ceil(2.4) = 3 ticks and 0.35 s becomes ceil(7.0) = 7 ticks.
        /// </summary>
        public const float PrimaryFireCooldownSec = 0.12f;
        public const float SecondaryFireCooldownSec = 0.35f;
        public const float SkillCooldownSec = 1f;

        /// <summary>
        /// Caps how many visual fire events can wait on a session's PendingFireEvents list. Once
        /// eight are queued, further shots still resolve and deal damage but add no event.
        /// </summary>
        private const int MaxPendingFireEventsPerTick = 8;
        /// <summary>
        /// Ship id used to find the cargo storage when the session's ActiveShipId is zero or
        /// negative.
        /// </summary>
        private const int DefaultShipNetId = 1;
        /// <summary>
        /// Asteroid id reserved for the per-pilot tutorial asteroid. TryHarvest routes this id to
        /// the tutorial path, which counts stones on the session instead of draining an asteroid's
        /// volume.
        /// </summary>
        private const int TutorialAsteroidId = 501;
        /// <summary>
        /// Total stones one tutorial asteroid can give; the session's TutorialAsteroidStonesGranted
        /// counts against this allowance.
        /// </summary>
        private const int TutorialAsteroidCapacityStones = 10;
        /// <summary>
        /// Seconds from spawn until a tutorial asteroid expires and is cleared on the next check.
        /// </summary>
        private const float TutorialAsteroidLifetimeSeconds = 600f;
        /// <summary>
        /// Item definition whose volume is used when fitting tutorial stones into cargo.
        /// </summary>
        private const int StoneDefinitionId = 18;
        /// <summary>
        /// Fixed cycle length for mining modules. It is both the cooldown between harvests of one
        /// module key and the time window used to add heat.
        /// </summary>
        private const float HarvestCycleSeconds = 5f;
        /// <summary>
        /// Heat may rise past thermal capacity by half. With capacity 100, the clamp in
        /// AddWeaponHeat stops at 150.
        /// </summary>
        private const float HeatAbsoluteMaxMultiplier = 1.5f;
        /// <summary>
        /// May be null. Lookups then fall back to defaults (default skill cost, volume 1,
        /// placeholder names, cargo capacity 40), and weapon and ammo resolution return null, which
        /// makes weapon fire fail.
        /// </summary>
        private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
        /// <summary>
        /// Caches for names and unit volumes, keyed by definition id and filled on first lookup.
        /// Failed lookups are not stored, so they are tried again on the next call.
        /// </summary>
        private readonly Dictionary<int, string> _materialNameByDefinitionId = new();
        private readonly Dictionary<int, int> _volumePerUnitByDefinitionId = new();
        /// <summary>
        /// Collaborators supplied by the Bind methods. Each stays null until bound, and where the
        /// handlers in this class use one they test it for null first.
        /// </summary>
        private IInventoryService _inventory;
        private SessionRegistry _sessions;
        private GmStructureRegistry _gmStructures;
        private GmSpawnedEntityRegistry _gmSpawnedEntities;
        private PlayerDestructionService _destruction;
        private DestructionHandler _destructionHandler;
        private CombatNotifyService _combatNotify;
        private CombatDamageService _combatDamage;
        private RocketProjectileService _rockets;
        private WeaponShotBroadcastService _shotBroadcast;
        private ProjectileCongestionTracker _congestion;
        private AsteroidHarvestService _asteroidHarvest;
        private RocketMagazineService _magazines;

        /// <summary>
        /// Only stores the factory. Combat and harvesting need the Bind methods to supply their
        /// services before they can succeed.
        /// </summary>
        public ShipActionService(IDbContextFactory<GameAuthDbContext> dbFactory)
        {
            _dbFactory = dbFactory;
        }

        /// <summary>
        /// Also builds the rocket magazine service on the same inventory service, so Magazines is
        /// null until this runs and is replaced on every call.
        /// </summary>
        public void BindInventory(IInventoryService inventory)
        {
            _inventory = inventory;
            _magazines = new RocketMagazineService(inventory);
        }

        public RocketMagazineService Magazines => _magazines;

        /// <summary>
        /// gmSpawnedEntities is optional. Weapon fire needs the session registry plus at least one
        /// of the two GM registries, and target lookups skip any registry that is null.
        /// </summary>
        public void BindCombatRegistries(
            SessionRegistry sessions,
            GmStructureRegistry gmStructures,
            GmSpawnedEntityRegistry gmSpawnedEntities = null)
        {
            _sessions = sessions;
            _gmStructures = gmStructures;
            _gmSpawnedEntities = gmSpawnedEntities;
        }

        public void BindDestruction(PlayerDestructionService destruction)
        {
            _destruction = destruction;
        }

        /// <summary>
        /// When bound, this handler takes precedence over the destruction service when ApplyDamage
        /// empties the pilot's hull.
        /// </summary>
        public void BindDestructionHandler(DestructionHandler destructionHandler)
        {
            _destructionHandler = destructionHandler;
        }

        public void BindCombatNotify(CombatNotifyService combatNotify)
        {
            _combatNotify = combatNotify;
        }

        public void BindCombatDamage(CombatDamageService combatDamage)
        {
            _combatDamage = combatDamage;
        }

        public void BindRockets(RocketProjectileService rockets)
        {
            _rockets = rockets;
        }

        public void BindShotBroadcast(WeaponShotBroadcastService shotBroadcast)
        {
            _shotBroadcast = shotBroadcast;
        }

        /// <summary>
        /// Optional. When bound and lite mode is active for the sector, visual fire events are
        /// thinned to one per LiteFireInterval.
        /// </summary>
        public void BindCongestion(ProjectileCongestionTracker congestion)
        {
            _congestion = congestion;
        }

        public void BindAsteroidHarvest(AsteroidHarvestService asteroidHarvest)
        {
            _asteroidHarvest = asteroidHarvest;
        }

        /// <summary>
        /// Entry point for client requests. Pilots that are not ready, not authenticated or wrecked
        /// are rejected before the action type is read, and unknown action types fail with
        /// InvalidAction. Every branch runs synchronously, including those that reach the database
        /// or inventory.
        /// </summary>
        public ShipActionResult ProcessRequest(PlayerSession session, ShipActionRequest request, int serverTick, int tickRateHz)
        {
            if (!session.IsReady || !session.IsAuthenticated)
                return Fail(request.RequestId, session, ShipActionError.NotReady);

            // Wrecked pilot: no weapons or skills until reconstruction.
            if (session.AwaitingReconstruction || session.CurrentStructure <= 0f)
                return Fail(request.RequestId, session, ShipActionError.NotReady);

            switch (request.Action)
            {
                case ShipActionType.PrimaryFire:
                    return TryPrimaryFire(session, request.RequestId, serverTick, tickRateHz);
                case ShipActionType.SecondaryFire:
                    return TrySecondaryFire(session, request.RequestId, serverTick, tickRateHz);
                case ShipActionType.UseSkill:
                    return TryUseSkill(session, request, serverTick, tickRateHz);
                case ShipActionType.ScanPulse:
                    return TryScanPulse(session, request.RequestId, serverTick, tickRateHz);
                case ShipActionType.WeaponFire:
                    return TryWeaponFire(session, request, serverTick, tickRateHz);
                case ShipActionType.Harvest:
                    return TryHarvest(session, request, serverTick, tickRateHz);
                case ShipActionType.SpawnTutorialAsteroid:
                    return TrySpawnTutorialAsteroid(session, request);
                case ShipActionType.SpawnTutorialPracticeTarget:
                    return TrySpawnTutorialPracticeTarget(session, request);
                default:
                    return Fail(request.RequestId, session, ShipActionError.InvalidAction);
            }
        }

        /// <summary>
        /// Input-driven primary fire without a client request. It uses request id 0 and discards
        /// the result, so cooldown and energy refusals go unreported. Of the checks in
        /// ProcessRequest, only the wreck check is repeated here.
        /// </summary>
        public void TryPrimaryFireFromInput(PlayerSession session, int serverTick, int tickRateHz)
        {
            if (session.AwaitingReconstruction || session.CurrentStructure <= 0f)
                return;
            TryPrimaryFire(session, 0u, serverTick, tickRateHz);
        }

        /// <summary>
        /// Secondary-fire counterpart of TryPrimaryFireFromInput, with the same request id 0 and
        /// the same discarded result.
        /// </summary>
        public void TrySecondaryFireFromInput(PlayerSession session, int serverTick, int tickRateHz)
        {
            if (session.AwaitingReconstruction || session.CurrentStructure <= 0f)
                return;
            TrySecondaryFire(session, 0u, serverTick, tickRateHz);
        }

        /// <summary>Applies damage to energy/hull; returns updated result for the pilot.</summary>
        public ShipActionResult ApplyDamage(PlayerSession session, float amount)
        {
            // Zero or negative damage changes nothing but still returns the pilot's current pools.
            if (amount <= 0f)
                return Success(0, session);

            // GM indestructible: no damage reaches the hull.
            if (SessionHasIndestructible(session))
                return Success(0, session);

            // Shield absorbs first.
            float remaining = amount;
            // Example: with shield 30, hull 100 and damage 50, the shield absorbs 30 and drops to
            // 0, and the remaining 20 takes the hull to 80.
            if (session.CurrentShield > 0f)
            {
                float absorbed = Math.Min(session.CurrentShield, remaining);
                session.CurrentShield -= absorbed;
                remaining -= absorbed;
            }

            // The hull is clamped at 0, so overkill damage cannot make it negative.
            if (remaining > 0f)
                session.CurrentStructure = Math.Max(0f, session.CurrentStructure - remaining);

            // Runs whenever the hull is at or below zero after the hit. The destruction handler is
            // preferred, and the destruction service is used only when no handler is bound.
            if (session.CurrentStructure <= 0f)
            {
                if (_destructionHandler != null)
                    _destructionHandler.OnPlayerDeath(session, null);
                else
                    _destruction?.TryHandleDestruction(session);
            }

            return Success(0, session);
        }

        /// <summary>
        /// Shared order for the fixed fire modes: cooldown first, then energy. The tick is recorded
        /// only after both pass, so a shot refused for lack of energy does not restart the
        /// cooldown.
        /// </summary>
        private ShipActionResult TryPrimaryFire(PlayerSession session, uint requestId, int serverTick, int tickRateHz)
        {
            if (!CanFire(session, session.LastPrimaryFireTick, PrimaryFireCooldownSec, serverTick, tickRateHz))
                return Fail(requestId, session, ShipActionError.Cooldown);

            if (!TrySpendEnergy(session, PrimaryFireEnergyMj))
                return Fail(requestId, session, ShipActionError.InsufficientEnergy);

            session.LastPrimaryFireTick = serverTick;
            return Success(requestId, session);
        }

        /// <summary>
        /// Same order as primary fire, with its own tick field, cost and cooldown, so the two fire
        /// modes cool down independently.
        /// </summary>
        private ShipActionResult TrySecondaryFire(PlayerSession session, uint requestId, int serverTick, int tickRateHz)
        {
            if (!CanFire(session, session.LastSecondaryFireTick, SecondaryFireCooldownSec, serverTick, tickRateHz))
                return Fail(requestId, session, ShipActionError.Cooldown);

            if (!TrySpendEnergy(session, SecondaryFireEnergyMj))
                return Fail(requestId, session, ShipActionError.InsufficientEnergy);

            session.LastSecondaryFireTick = serverTick;
            return Success(requestId, session);
        }

        /// <summary>
        /// Uses the one-second skill cooldown but its own LastScanPulseTick, so a scan pulse and a
        /// skill do not block each other.
        /// </summary>
        private ShipActionResult TryScanPulse(PlayerSession session, uint requestId, int serverTick, int tickRateHz)
        {
            if (!CanFire(session, session.LastScanPulseTick, SkillCooldownSec, serverTick, tickRateHz))
                return Fail(requestId, session, ShipActionError.Cooldown);

            if (!TrySpendEnergy(session, ScanPulseEnergyMj))
                return Fail(requestId, session, ShipActionError.InsufficientEnergy);

            session.LastScanPulseTick = serverTick;
            return Success(requestId, session);
        }

        /// <summary>
        /// Skill path used when a database is configured. An empty module name uses the default 10
        /// MJ. A named module must resolve to an active-skill item, or the request fails with
        /// UnknownModule before any energy is spent.
        /// </summary>
        private async Task<ShipActionResult> TryUseSkillAsync(PlayerSession session, ShipActionRequest request, int serverTick, int tickRateHz)
        {
            if (!CanFire(session, session.LastSkillTick, SkillCooldownSec, serverTick, tickRateHz))
                return Fail(request.RequestId, session, ShipActionError.Cooldown);

            float cost = DefaultSkillEnergyMj;
            if (!string.IsNullOrEmpty(request.ModuleName))
            {
                float? moduleCost = await ResolveModuleSkillCostAsync(request.ModuleName);
                if (!moduleCost.HasValue)
                    return Fail(request.RequestId, session, ShipActionError.UnknownModule);
                cost = moduleCost.Value;
            }

            if (!TrySpendEnergy(session, cost))
                return Fail(request.RequestId, session, ShipActionError.InsufficientEnergy);

            session.LastSkillTick = serverTick;
            return Success(request.RequestId, session);
        }

        /// <summary>
        /// Without a database, the module name is ignored and the default cost applies. Otherwise
        /// the async path is awaited synchronously on the caller's thread.
        /// </summary>
        private ShipActionResult TryUseSkill(PlayerSession session, ShipActionRequest request, int serverTick, int tickRateHz)
        {
            if (_dbFactory == null)
                return TryUseSkillSync(session, request, serverTick, tickRateHz, DefaultSkillEnergyMj);
            return TryUseSkillAsync(session, request, serverTick, tickRateHz).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same cooldown-then-energy order as TryUseSkillAsync, with the cost supplied by the
        /// caller.
        /// </summary>
        private ShipActionResult TryUseSkillSync(
            PlayerSession session,
            ShipActionRequest request,
            int serverTick,
            int tickRateHz,
            float costMj)
        {
            if (!CanFire(session, session.LastSkillTick, SkillCooldownSec, serverTick, tickRateHz))
                return Fail(request.RequestId, session, ShipActionError.Cooldown);

            if (!TrySpendEnergy(session, costMj))
                return Fail(request.RequestId, session, ShipActionError.InsufficientEnergy);

            session.LastSkillTick = serverTick;
            return Success(request.RequestId, session);
        }

        /// <summary>
        /// Looks the module up by exact name. Items without module stats, or not flagged as an
        /// active skill, give null. A flagged skill whose active cost is zero or less falls back to
        /// 10 MJ rather than being free.
        /// </summary>
        private async Task<float?> ResolveModuleSkillCostAsync(string moduleName)
        {
            if (_dbFactory == null)
                return null;

            await using GameAuthDbContext db = await _dbFactory.CreateDbContextAsync();
            var item = await db.ItemDefinitions.FirstOrDefaultAsync(d => d.Name == moduleName);
            if (item?.ModuleStats == null || !item.ModuleStats.IsActiveSkill)
                return null;

            float cost = ModuleStatsEnergy.ActiveCostMj(item.ModuleStats);
            return cost > 0f ? cost : DefaultSkillEnergyMj;
        }

        /// <summary>
        /// Resolves one module weapon volley. Checks run in order: registries bound, target id,
        /// module installed and index set valid in the DNA, weapon stats, per-key cooldown, thermal
        /// lockout, target, gate, magazine and ammunition. Only after these pass are energy,
        /// ammunition, heat and magazine rounds spent. The fire tick and a visual fire event are
        /// recorded last.
        /// </summary>
        private ShipActionResult TryWeaponFire(
            PlayerSession session,
            ShipActionRequest request,
            int serverTick,
            int tickRateHz)
        {
            // Weapon fire needs the session registry and at least one GM registry.
            if (_sessions == null || (_gmStructures == null && _gmSpawnedEntities == null))
                return Fail(request.RequestId, session, ShipActionError.InvalidAction);

            if (request.TargetEntityId <= 0)
                return Fail(request.RequestId, session, ShipActionError.InSafeZone);
            // A pilot cannot target its own player id.
            if (request.TargetEntityId == session.PlayerId)
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            if (session.CurrentStructure <= 0f)
                return Fail(request.RequestId, session, ShipActionError.NotReady);
            if (string.IsNullOrWhiteSpace(request.ModuleName))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            // The trimmed name is what the DNA and database lookups see. Slot matching in
            // ResolveFiringIndices is ordinal and case-sensitive.
            string moduleName = request.ModuleName.Trim();
            int installedCount = ShipVisualDNA.CountInstalledModules(session.ShipVisualDNA, moduleName);
            if (installedCount <= 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            // Indices sent by the client are taken as given and then validated against the DNA.
            // Without them, the first ClusterCount matching slots are chosen.
            List<int> firingIndices = ResolveFiringIndices(request, session.ShipVisualDNA, moduleName, installedCount);
            if (firingIndices.Count == 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);
            if (!ShipVisualDNA.TryValidateModuleIndices(session.ShipVisualDNA, moduleName, firingIndices))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            ModuleStats weapon = ResolveWeaponModule(moduleName);
            if (weapon == null)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            // Cooldowns are tracked per module name plus index set, so two groups of the same
            // weapon in different slots cool down separately.
            string moduleKey = BuildModuleFireKey(moduleName, firingIndices);
            int lastFireTick = session.LastWeaponFireTickByModule.GetValueOrDefault(moduleKey);
            // The cooldown is one fire window scaled by the thermal multiplier. Example: FireRate
            // 2 gives 0.5 s, which is 10 ticks at 20 Hz with multiplier 1. A fire rate of zero is
            // floored at 0.01, which gives 100 s.
            float cooldownSec = (1f / Math.Max(weapon.FireRate, 0.01f)) *
                                ThermalSimulation.WeaponCooldownMultiplier(session.ThermalState);
            if (!CanFire(session, lastFireTick, cooldownSec, serverTick, tickRateHz))
                return Fail(request.RequestId, session, ShipActionError.Cooldown);

            // Overheating locks out one module by name until a set time. Only that module, matched
            // case-insensitively, is refused until the time passes.
            if (string.Equals(session.ThermalDisabledModuleName, moduleName, StringComparison.OrdinalIgnoreCase) &&
                session.ThermalModuleDisabledUntilUtc > DateTime.UtcNow)
            {
                return Fail(request.RequestId, session, ShipActionError.Overheated);
            }

            // The out values armor, shield and resistance carry the target's kinetic, PEM and heat
            // resistances, which feed the damage calculation below.
            if (!TryResolveTarget(session, request.TargetEntityId,
                out WorldPos targetWorld,
                out float armor,
                out float shield,
                out float resistance,
                out ShipActionError targetError))
                return Fail(request.RequestId, session, targetError);

            // Geometry is evaluated in a frame centred on the ship: the ship sits at zero, and the
            // aim origin and target are world deltas from it. The safe-zone check still uses world
            // positions.
            WorldPos shipWorld = session.WorldPosition;
            WorldPos aimOriginWorld = ResolveAimOriginWorld(request, session);
            CombatVec3 aimOrigin = ToShipLocal(in shipWorld, in aimOriginWorld);
            CombatVec3 aimForward = ResolveAimForward(request, session);
            WeaponGateResult gate = WeaponGateEvaluator.Evaluate(
                weapon,
                CombatVec3.Zero,
                aimOrigin,
                aimForward,
                ToShipLocal(in shipWorld, in targetWorld),
                session.CurrentEnergy,
                safeZoneBlocks: SafeZoneBlocks(in shipWorld, in targetWorld));
            if (!gate.CanFire)
                return Fail(request.RequestId, session, MapGateFailure(gate.Failure));

            // Volley size is the number of requested indices, clamped to 1..min(99, installed).
            // Example: three indices with two modules installed gives 2.
            int requestedClusterCount = Math.Clamp(firingIndices.Count, 1, Math.Min(99, installedCount));
            // A magazine weapon must be past any pending reload tick and hold at least one round.
            // The volley is then cut to the rounds loaded, so 2 requested with 1 loaded fires 1.
            if (!MagazineReady(session, weapon, moduleKey, serverTick))
                return Fail(request.RequestId, session, ShipActionError.Reloading);
            if (weapon.HasMagazine())
            {
                int loaded = RocketMagazineService.GetRounds(session, moduleKey);
                requestedClusterCount = Math.Clamp(loaded, 1, requestedClusterCount);
            }
            // GM Saitama: every round hits and the target's whole pool is dealt as damage.
            uint hitMask;
            int actualHits;
            if (SessionHasSaitama(session))
            {
                hitMask = WeaponAccuracy.AllHitsMask(requestedClusterCount);
                actualHits = requestedClusterCount;
            }
            else
            {
                // Normal shots roll each round against a miss chance derived from range and
                // relative velocity. hitMask marks which rounds hit and actualHits counts them.
                float missChance = ComputeMissChance(session, in targetWorld, request.TargetEntityId);
                (hitMask, actualHits) = WeaponAccuracy.RollVolley(requestedClusterCount, missChance);
            }
            bool usesMagazine = weapon.HasMagazine();
            // The ammunition is the module's loaded ammo, not the id in the request. It must be an
            // ammo definition, resolve to stats and a name, and be accepted by the weapon, or the
            // shot fails with NoAmmo before any cost is paid.
            int ammoId = RocketMagazineService.GetLoadedAmmo(session, moduleKey);
            if (!ItemDatabase.IsAmmoDefinition(ammoId))
                return Fail(request.RequestId, session, ShipActionError.NoAmmo);
            ModuleStats ammoProjectile = ResolveAmmoModule(ammoId);
            if (ammoProjectile == null)
                return Fail(request.RequestId, session, ShipActionError.NoAmmo);
            string ammoName = ResolveAmmoName(ammoId);
            if (!weapon.AcceptsAmmunitionName(ammoName))
                return Fail(request.RequestId, session, ShipActionError.NoAmmo);
            // Projectile ammunition with a bound rocket service launches missiles; any other
            // ammunition deals hitscan damage immediately.
            bool useMissile = _rockets != null && RocketProjectileService.IsProjectileAmmo(ammoProjectile);
            // Snapshot of the target's pools before the shot. The result reports this snapshot for
            // missiles and full misses, and a hitscan hit replaces it with the damage service's
            // report.
            CombatHitReport hit = SnapshotCombatTarget(request.TargetEntityId);
            float damage;
            if (useMissile)
            {
                damage = 0f; // Missile impacts apply damage when the projectile tick reaches the target.
            }
            else if (SessionHasSaitama(session))
            {
                // Saitama damage is the target's full structure plus shield pool, so a single hit
                // empties it. Zero means no target could be sized.
                damage = ResolveTargetTotalHp(request.TargetEntityId);
                if (damage <= 0f)
                    return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            }
            else if (actualHits <= 0)
            {
                // All rounds missed. No damage is applied, but the costs below are still paid and
                // the shot is recorded.
                damage = 0f;
            }
            else
            {
                // The resistance is chosen for the ammo's damage type, and mitigated damage scales
                // with the number of hits. A result of zero or less is refused as InvalidAction.
                float resistanceValue = WeaponDamageCalculator.ResistanceForAmmo(
                    ammoProjectile, weapon, armor, shield, resistance);
                damage = WeaponDamageCalculator.MitigatedDamage(weapon, ammoProjectile, actualHits, resistanceValue);
                if (damage <= 0f)
                    return Fail(request.RequestId, session, ShipActionError.InvalidAction);
            }

            // Energy, ammunition, heat and rounds are spent only once the shot is known to land or fly.
            float energyCost = ModuleStatsEnergy.ActiveCostMj(weapon);
            // Weapons with no active cost still pay the 10 MJ default.
            if (energyCost <= 0f)
                energyCost = DefaultSkillEnergyMj;
            if (!TrySpendEnergy(session, energyCost))
                return Fail(request.RequestId, session, ShipActionError.InsufficientEnergy);

            // Magazine weapons draw from loaded rounds instead of cargo; other weapons consume one
            // cargo unit per round. If consumption fails, the energy just spent is added back
            // before the request fails.
            if (!usesMagazine && !TryConsumeAmmo(session, ammoId, requestedClusterCount, request.RequestId))
            {
                session.CurrentEnergy += energyCost;
                return Fail(request.RequestId, session, ShipActionError.NoAmmo);
            }
            // Heat uses one fire window per round. Example: Heat_Generation_Active 4, FireRate 2
            // and two rounds add 4 × 0.5 × 2 = 4 heat.
            float fireWindow = 1f / Math.Max(weapon.FireRate, 0.01f);
            AddWeaponHeat(session, weapon, fireWindow, requestedClusterCount);
            // Rounds left after this volley, reported to the client. Reaching zero starts an
            // automatic reload.
            byte roundsLoaded = SpendMagazineRounds(
                session,
                weapon,
                moduleKey,
                requestedClusterCount,
                serverTick,
                tickRateHz);

            if (useMissile)
            {
                // Launches one missile per round. Each missile leaves from the barrel exit of its
                // DNA index in firingIndices and flies along the aim direction toward the target.
                Vec3f aimNetForward = ToVec3f(aimForward);
                for (int shot = 0; shot < requestedClusterCount; shot++)
                {
                    byte dnaIndex = shot < firingIndices.Count
                        ? (byte)firingIndices[shot]
                        : (byte)0;
                    WorldPos origin = ResolveBarrelExitWorldPosition(session, dnaIndex);
                    _rockets.Launch(
                        session,
                        ammoProjectile,
                        ammoName ?? string.Empty,
                        ammoId,
                        request.TargetEntityId,
                        origin,
                        aimNetForward);
                }
            }
            else if (SessionHasSaitama(session) || actualHits > 0)
            {
                // Hitscan damage goes through the combat damage service, which replaces hit with
                // the target report taken after the damage.
                if (_combatDamage == null)
                    return Fail(request.RequestId, session, ShipActionError.InvalidAction);

                if (!_combatDamage.TryApplyDamage(
                        session,
                        moduleName,
                        request.TargetEntityId,
                        damage,
                        out hit))
                    return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            }

            // Recorded only after a successful shot. The stored ammo id is the one the request
            // named, while the hit mask and shot count describe this volley.
            session.LastWeaponFireTickByModule[moduleKey] = serverTick;
            DateTime firedAt = DateTime.UtcNow;
            session.LastWeaponFireUtc = firedAt;
            session.LastFireTargetEntityId = request.TargetEntityId;
            session.LastFireAmmoDefId = request.AmmoDefinitionId;
            session.LastFireHitMask = hitMask;
            session.LastFireShotCount = (byte)requestedClusterCount;

            // Under projectile congestion in the sector, fire events are thinned to at most one
            // per LiteFireInterval. Without congestion, each shot passes.
            bool liteFire = _congestion?.IsLiteActive(session.CurrentSectorId) == true;
            TimeSpan liteInterval = _congestion?.LiteFireInterval ?? TimeSpan.Zero;
            if (!liteFire || firedAt - session.LastVisualFireUtc >= liteInterval)
            {
                // The sequence counter advances for every shot that passes the throttle, even when
                // the pending list is full and no event is added.
                session.WeaponFireSeq++;
                session.LastVisualFireUtc = firedAt;
                if (session.PendingFireEvents.Count < MaxPendingFireEventsPerTick)
                {
                    session.PendingFireEvents.Add(new PendingFireEvent(
                        request.TargetEntityId,
                        request.AmmoDefinitionId,
                        hitMask,
                        firingIndices.ToArray()));
                }
            }

            // The pilot's result carries the target report, which rounds hit, how many rounds were
            // fired and the rounds still loaded.
            return WeaponHitSuccess(
                request.RequestId,
                session,
                hit,
                hitMask,
                (byte)requestedClusterCount,
                roundsLoaded);
        }

        /// <summary>
        /// Mines one cycle from a sector asteroid. It runs the same module checks as weapon fire
        /// (DNA slots, mining stats, per-key cooldown of HarvestCycleSeconds, thermal lockout,
        /// gate), then checks cargo space and spends energy. It then drains the asteroid and grants
        /// the material, and only after that commits depletion, adds heat and records the tick.
        /// </summary>
        private ShipActionResult TryHarvest(
            PlayerSession session,
            ShipActionRequest request,
            int serverTick,
            int tickRateHz)
        {
            if (_asteroidHarvest == null)
                return Fail(request.RequestId, session, ShipActionError.InvalidAction);

            // Entity ids encode asteroid ids. The tutorial asteroid leaves here for its own path
            // before the usual module checks.
            if (!AsteroidEntityIds.TryParseEntityId(request.TargetEntityId, out int asteroidId))
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            if (asteroidId == TutorialAsteroidId)
                return TryHarvestTutorialAsteroid(session, request, serverTick, tickRateHz);
            if (session.CurrentStructure <= 0f)
                return Fail(request.RequestId, session, ShipActionError.NotReady);
            if (string.IsNullOrWhiteSpace(request.ModuleName))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            string moduleName = request.ModuleName.Trim();
            int installedCount = ShipVisualDNA.CountInstalledModules(session.ShipVisualDNA, moduleName);
            if (installedCount <= 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            List<int> firingIndices = ResolveFiringIndices(request, session.ShipVisualDNA, moduleName, installedCount);
            if (firingIndices.Count == 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);
            if (!ShipVisualDNA.TryValidateModuleIndices(session.ShipVisualDNA, moduleName, firingIndices))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            ModuleStats harvester = ResolveMiningModule(moduleName);
            if (harvester == null)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            string moduleKey = BuildModuleFireKey(moduleName, firingIndices);
            int lastHarvestTick = session.LastHarvestTickByModule.GetValueOrDefault(moduleKey);
            // Example: at 20 Hz, a 5 s cycle is 100 ticks between harvests for the same module
            // key.
            if (!CanFire(session, lastHarvestTick, HarvestCycleSeconds, serverTick, tickRateHz))
                return Fail(request.RequestId, session, ShipActionError.Cooldown);

            if (string.Equals(session.ThermalDisabledModuleName, moduleName, StringComparison.OrdinalIgnoreCase) &&
                session.ThermalModuleDisabledUntilUtc > DateTime.UtcNow)
            {
                return Fail(request.RequestId, session, ShipActionError.Overheated);
            }

            int sectorSeed = session.SectorSeed;
            if (!_asteroidHarvest.TryGetAsteroidWorldPosition(sectorSeed, asteroidId, out WorldPos targetWorld))
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            WorldPos shipWorld = session.WorldPosition;
            WorldPos aimOriginWorld = ResolveAimOriginWorld(request, session);
            CombatVec3 aimOrigin = ToShipLocal(in shipWorld, in aimOriginWorld);
            CombatVec3 aimForward = ResolveAimForward(request, session);
            WeaponGateResult gate = HarvestGateEvaluator.Evaluate(
                harvester,
                CombatVec3.Zero,
                aimOrigin,
                aimForward,
                ToShipLocal(in shipWorld, in targetWorld),
                session.CurrentEnergy);
            if (!gate.CanFire)
                return Fail(request.RequestId, session, MapGateFailure(gate.Failure));

            int requestedClusterCount = Math.Clamp(firingIndices.Count, 1, Math.Min(99, installedCount));
            // Cycle yield in cubic metres for the whole group, rounded and floored at 1. Example:
            // 0.4 per module with two modules gives 0.8, which rounds to 1.
            float cycleYield = Math.Max(1, (int)Math.Round(HarvestConstants.ComputeCycleYieldM3(harvester.HarvestSpeed) * requestedClusterCount));
            // Checked before energy is spent, so a full hold costs the pilot nothing.
            if (!CanFitHarvestInShipCargo(session, cycleYield, sectorSeed, asteroidId))
                return Fail(request.RequestId, session, ShipActionError.CargoFull);
            float energyCost = ModuleStatsEnergy.ActiveCostMj(harvester);
            if (energyCost <= 0f)
                energyCost = DefaultSkillEnergyMj;
            if (!TrySpendEnergy(session, energyCost))
                return Fail(request.RequestId, session, ShipActionError.InsufficientEnergy);

            // The grant below uses the amount this call reports as harvested, not the requested
            // yield.
            if (!_asteroidHarvest.TryHarvest(sectorSeed, asteroidId, cycleYield, out HarvestTickResult harvest))
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            // Grant before committing depletion so a failed grant can revert the harvest.
            if (!TryGrantHarvestLoot(
                    session,
                    harvest.MaterialDefinitionId,
                    harvest.HarvestedM3,
                    request.RequestId,
                    out ShipActionError grantError))
            {
                // The asteroid's volume is handed back, so a grant that fails does not use up the
                // rock.
                _asteroidHarvest.TryRevertHarvest(sectorSeed, asteroidId, harvest.HarvestedM3);
                return Fail(request.RequestId, session, grantError);
            }

            // Depletion is committed only after the material is in cargo.
            if (harvest.Depleted)
                _asteroidHarvest.CommitDepletion(sectorSeed, asteroidId);

            AddWeaponHeat(session, harvester, HarvestCycleSeconds, requestedClusterCount);
            session.LastHarvestTickByModule[moduleKey] = serverTick;

            // The resolved name is put into the result so the client can show the material.
            string materialName = ResolveMaterialName(harvest.MaterialDefinitionId);
            harvest.MaterialName = materialName;
            Console.WriteLine(
                $"[Harvest] {session.PlayerName} mined {materialName} (#{harvest.MaterialDefinitionId}) from asteroid #{asteroidId} with {moduleName} — +{harvest.HarvestedM3:F2} m³ " +
                $"({harvest.RemainingM3:F2} m³ left{(harvest.Depleted ? ", depleted" : string.Empty)})");

            return HarvestSuccess(request.RequestId, session, request.TargetEntityId, harvest);
        }

        /// <summary>
        /// Spawns or reuses the pilot's tutorial asteroid; this needs a harvest service and a
        /// non-zero sector seed. An asteroid found expired here is cleared and the request fails,
        /// so the client must ask again to get a fresh one.
        /// </summary>
        private ShipActionResult TrySpawnTutorialAsteroid(PlayerSession session, ShipActionRequest request)
        {
            if (_asteroidHarvest == null || session.SectorSeed == 0)
                return Fail(request.RequestId, session, ShipActionError.NotReady);

            session.TutorialInProgress = true;
            if (TryExpireTutorialAsteroid(session))
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            // Reuses the live asteroid while the session marks it active and unexpired and the
            // harvest service still holds it in this sector.
            if (session.TutorialAsteroidActive
                && session.TutorialAsteroidExpiresUtc.HasValue
                && DateTime.UtcNow < session.TutorialAsteroidExpiresUtc.Value
                && _asteroidHarvest.TryGetAsteroidPosition(session.SectorSeed, TutorialAsteroidId, out _)
                && _asteroidHarvest.TryGetSectorAsteroid(session.SectorSeed, TutorialAsteroidId, out AsteroidData existing))
            {
                return TutorialAsteroidSpawnSuccess(
                    request.RequestId,
                    session,
                    existing);
            }

            WorldPos aimOrigin = ResolveAimOriginWorld(request, session);
            Vec3f aimNetForward = ToVec3f(ResolveAimForward(request, session));
            // The seed varies with player, time and sector. HashCode.Combine is also randomized
            // per process, so placements cannot be reproduced across runs.
            int seed = HashCode.Combine(session.PlayerId, DateTime.UtcNow.Ticks, session.SectorSeed);
            AsteroidData spawn = TutorialAsteroidPlacement.Create(aimOrigin, aimNetForward, seed);
            _asteroidHarvest.UpsertAsteroid(session.SectorSeed, spawn);

            _asteroidHarvest.PrepareTutorialAsteroidHarvest(session.SectorSeed, TutorialAsteroidId);

            // The stone count resets with each new asteroid, and the lifetime clock starts now.
            session.TutorialAsteroidActive = true;
            session.TutorialAsteroidStonesGranted = 0;
            session.TutorialAsteroidExpiresUtc = DateTime.UtcNow.AddSeconds(TutorialAsteroidLifetimeSeconds);

            Console.WriteLine(
                $"[Tutorial] Spawned asteroid #{TutorialAsteroidId} for {session.PlayerName} at {spawn.Position} " +
                $"({TutorialAsteroidCapacityStones} stones, {TutorialAsteroidLifetimeSeconds}s lifetime)");

            return TutorialAsteroidSpawnSuccess(request.RequestId, session, spawn);
        }

        /// <summary>
        /// Spawns or reuses the pilot's practice target among the GM structures. An existing
        /// structure is returned as it is. If the recorded structure is gone but its despawn time
        /// has not passed, the request fails rather than spawning another.
        /// </summary>
        private ShipActionResult TrySpawnTutorialPracticeTarget(PlayerSession session, ShipActionRequest request)
        {
            if (_gmStructures == null)
                return Fail(request.RequestId, session, ShipActionError.NotReady);

            session.TutorialInProgress = true;

            if (session.TutorialPracticeTargetEntityId != 0 &&
                _gmStructures.TryGet(session.TutorialPracticeTargetEntityId, out GmStructureRecord existingTarget) &&
                existingTarget != null)
            {
                return TutorialPracticeTargetSpawnSuccess(request.RequestId, session, existingTarget);
            }

            if (session.TutorialPracticeTargetEntityId != 0 &&
                session.TutorialPracticeTargetExpiresUtc.HasValue &&
                DateTime.UtcNow < session.TutorialPracticeTargetExpiresUtc.Value)
            {
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            }

            // Fixed spawn: 2000 m on each axis, 100 structure HP and a 1800 s despawn, owned by
            // the pilot in the current sector.
            var spawnRequest = new GmStructureSpawnRequest
            {
                PrefabName = "Practice Target Red",
                Position = WorldPos.FromMeters(2000d, 2000d, 2000d),
                StructureHp = 100f,
                DespawnTimeSeconds = 1800f
            };

            GmStructureRecord record = _gmStructures.Spawn(
                spawnRequest,
                session.PlayerId,
                session.CurrentSectorId);
            if (record == null)
                return Fail(request.RequestId, session, ShipActionError.InvalidAction);

            // The session keeps the id and despawn time that the reuse and refusal checks above
            // read.
            session.TutorialPracticeTargetEntityId = record.EntityId;
            session.TutorialPracticeTargetExpiresUtc = record.DespawnAtUtc;

            Console.WriteLine(
                $"[Tutorial] Spawned practice target '{record.PrefabName}' id={record.EntityId} " +
                $"for {session.PlayerName} in sector {session.CurrentSectorId}");

            return TutorialPracticeTargetSpawnSuccess(request.RequestId, session, record);
        }

        /// <summary>
        /// Success result naming the practice target's id, prefab name and structure so the client
        /// can track it.
        /// </summary>
        private ShipActionResult TutorialPracticeTargetSpawnSuccess(
            uint requestId,
            PlayerSession session,
            GmStructureRecord record)
        {
            return new ShipActionResult
            {
                RequestId = requestId,
                Success = true,
                Error = ShipActionError.None,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                Current_Heat = session.Current_Heat,
                Thermal_Capacity = session.Thermal_Capacity,
                Net_Heat_Rate = session.Net_Heat_Rate,
                ThermalState = session.ThermalState,
                TargetEntityId = record.EntityId,
                TargetDisplayName = record.PrefabName,
                TargetStructureCurrent = record.StructureCurrent,
                TargetStructureMax = record.StructureMax
            };
        }

        /// <summary>
        /// Tutorial mining. It runs the same checks as TryHarvest, but the yield is counted in
        /// stones against the session's allowance, stone is granted every time, and no asteroid
        /// volume is drained.
        /// </summary>
        private ShipActionResult TryHarvestTutorialAsteroid(
            PlayerSession session,
            ShipActionRequest request,
            int serverTick,
            int tickRateHz)
        {
            // A tutorial harvest needs an active asteroid. Expiry is checked next, and an expired
            // asteroid is cleared before the request fails.
            if (!session.TutorialAsteroidActive)
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            if (TryExpireTutorialAsteroid(session))
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            if (session.CurrentStructure <= 0f)
                return Fail(request.RequestId, session, ShipActionError.NotReady);
            if (string.IsNullOrWhiteSpace(request.ModuleName))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            string moduleName = request.ModuleName.Trim();
            int installedCount = ShipVisualDNA.CountInstalledModules(session.ShipVisualDNA, moduleName);
            if (installedCount <= 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            List<int> firingIndices = ResolveFiringIndices(request, session.ShipVisualDNA, moduleName, installedCount);
            if (firingIndices.Count == 0)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);
            if (!ShipVisualDNA.TryValidateModuleIndices(session.ShipVisualDNA, moduleName, firingIndices))
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            ModuleStats harvester = ResolveMiningModule(moduleName);
            if (harvester == null)
                return Fail(request.RequestId, session, ShipActionError.UnknownModule);

            string moduleKey = BuildModuleFireKey(moduleName, firingIndices);
            int lastHarvestTick = session.LastHarvestTickByModule.GetValueOrDefault(moduleKey);
            if (!CanFire(session, lastHarvestTick, HarvestCycleSeconds, serverTick, tickRateHz))
                return Fail(request.RequestId, session, ShipActionError.Cooldown);

            if (string.Equals(session.ThermalDisabledModuleName, moduleName, StringComparison.OrdinalIgnoreCase) &&
                session.ThermalModuleDisabledUntilUtc > DateTime.UtcNow)
            {
                return Fail(request.RequestId, session, ShipActionError.Overheated);
            }

            int sectorSeed = session.SectorSeed;
            if (_asteroidHarvest == null ||
                !_asteroidHarvest.TryGetAsteroidWorldPosition(sectorSeed, TutorialAsteroidId, out WorldPos targetWorld))
            {
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);
            }

            WorldPos shipWorld = session.WorldPosition;
            WorldPos aimOriginWorld = ResolveAimOriginWorld(request, session);
            CombatVec3 aimOrigin = ToShipLocal(in shipWorld, in aimOriginWorld);
            CombatVec3 aimForward = ResolveAimForward(request, session);
            WeaponGateResult gate = HarvestGateEvaluator.Evaluate(
                harvester,
                CombatVec3.Zero,
                aimOrigin,
                aimForward,
                ToShipLocal(in shipWorld, in targetWorld),
                session.CurrentEnergy);
            if (!gate.CanFire)
                return Fail(request.RequestId, session, MapGateFailure(gate.Failure));

            int requestedClusterCount = Math.Clamp(firingIndices.Count, 1, Math.Min(99, installedCount));
            // Unlike the sector path, the yield here is rounded only when it is turned into whole
            // stones below.
            float cycleYield = HarvestConstants.ComputeCycleYieldM3(harvester.HarvestSpeed) * requestedClusterCount;
            int remainingStones = TutorialAsteroidCapacityStones - session.TutorialAsteroidStonesGranted;
            if (remainingStones <= 0)
                return Fail(request.RequestId, session, ShipActionError.TargetInvalid);

            // Example: with 8 of 10 stones granted and a yield of 3.6, the yield rounds to 4, is
            // capped at the 2 left, and 2 stones are granted.
            int grantedUnits = Math.Min(Math.Max(1, (int)Math.Round(cycleYield)), remainingStones);
            if (!CanFitTutorialHarvestInShipCargo(session, grantedUnits))
                return Fail(request.RequestId, session, ShipActionError.CargoFull);

            float energyCost = ModuleStatsEnergy.ActiveCostMj(harvester);
            if (energyCost <= 0f)
                energyCost = DefaultSkillEnergyMj;
            if (!TrySpendEnergy(session, energyCost))
                return Fail(request.RequestId, session, ShipActionError.InsufficientEnergy);

            const int materialDefinitionId = 18; // Stone
            // Here allowWelcomeSuppressed only switches the inventory reason to TutorialHarvest.
            if (!TryGrantHarvestLoot(
                    session,
                    materialDefinitionId,
                    grantedUnits,
                    request.RequestId,
                    out ShipActionError grantError,
                    allowWelcomeSuppressed: true))
            {
                return Fail(request.RequestId, session, grantError);
            }

            // The counter advances only after a successful grant. Reaching the capacity clears the
            // asteroid.
            session.TutorialAsteroidStonesGranted += grantedUnits;
            int remainingCapacity = TutorialAsteroidCapacityStones - session.TutorialAsteroidStonesGranted;
            bool depleted = remainingCapacity <= 0;
            if (depleted)
                ClearTutorialAsteroid(session);

            AddWeaponHeat(session, harvester, HarvestCycleSeconds, requestedClusterCount);
            session.LastHarvestTickByModule[moduleKey] = serverTick;

            string materialName = ResolveMaterialName(materialDefinitionId);
            // Builds the same result shape as a sector harvest, with stones as the unit and no
            // respawn time.
            var harvest = new HarvestTickResult
            {
                HarvestedM3 = grantedUnits,
                RemainingM3 = remainingCapacity,
                CapacityM3 = TutorialAsteroidCapacityStones,
                Depleted = depleted,
                RespawnUtcMs = 0,
                MaterialDefinitionId = materialDefinitionId,
                MaterialName = materialName
            };

            Console.WriteLine(
                $"[Harvest] {session.PlayerName} mined tutorial {materialName} (#{materialDefinitionId}) " +
                $"from asteroid #{TutorialAsteroidId} with {moduleName} — +{grantedUnits} stone " +
                $"({remainingCapacity} left{(depleted ? ", depleted" : string.Empty)})");

            return HarvestSuccess(request.RequestId, session, request.TargetEntityId, harvest);
        }

        /// <summary>
        /// Clears the tutorial asteroid once its expiry has passed, and returns true only when it
        /// did so. An inactive asteroid, or one with no expiry, returns false.
        /// </summary>
        public bool TryExpireTutorialAsteroid(PlayerSession session)
        {
            if (!session.TutorialAsteroidActive)
                return false;
            if (!session.TutorialAsteroidExpiresUtc.HasValue ||
                DateTime.UtcNow < session.TutorialAsteroidExpiresUtc.Value)
            {
                return false;
            }

            ClearTutorialAsteroid(session);
            return true;
        }

        /// <summary>
        /// Unsolicited notice with request id 0. It tells the client the tutorial asteroid is gone
        /// by setting TargetDestroyed on that asteroid's entity id.
        /// </summary>
        public ShipActionResult BuildTutorialAsteroidExpiredNotice(PlayerSession session)
        {
            return new ShipActionResult
            {
                RequestId = 0,
                Success = true,
                Error = ShipActionError.None,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                TargetEntityId = AsteroidEntityIds.ToEntityId(TutorialAsteroidId),
                TargetDestroyed = true,
                HarvestRespawnUtcMs = 0
            };
        }

        /// <summary>
        /// Clears the session flags first, then removes the asteroid from the sector when a sector
        /// seed and a harvest service exist.
        /// </summary>
        private void ClearTutorialAsteroid(PlayerSession session)
        {
            session.TutorialAsteroidActive = false;
            session.TutorialAsteroidExpiresUtc = null;
            if (session.SectorSeed != 0 && _asteroidHarvest != null)
                _asteroidHarvest.RemoveAsteroid(session.SectorSeed, TutorialAsteroidId);
        }

        /// <summary>
        /// Refuses the success and logs why when the service or sector is missing or the asteroid
        /// is not the tutorial id. The expiry is sent as Unix milliseconds, or 0 when unset.
        /// </summary>
        private ShipActionResult TutorialAsteroidSpawnSuccess(
            uint requestId,
            PlayerSession session,
            AsteroidData data)
        {
            if (_asteroidHarvest == null || session.SectorSeed == 0 ||
                data.Id != TutorialAsteroidId)
            {
                Console.WriteLine(
                    $"[Tutorial] Spawn success rejected for {session.PlayerName}: harvest={_asteroidHarvest != null}, " +
                    $"sector={session.SectorSeed}, asteroidId={data.Id}");
                return Fail(requestId, session, ShipActionError.InvalidAction);
            }

            long expiresMs = session.TutorialAsteroidExpiresUtc.HasValue
                ? new DateTimeOffset(session.TutorialAsteroidExpiresUtc.Value).ToUnixTimeMilliseconds()
                : 0L;

            return new ShipActionResult
            {
                RequestId = requestId,
                Success = true,
                Error = ShipActionError.None,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                Current_Heat = session.Current_Heat,
                Thermal_Capacity = session.Thermal_Capacity,
                Net_Heat_Rate = session.Net_Heat_Rate,
                ThermalState = session.ThermalState,
                TutorialAsteroidSpawn = data,
                TutorialAsteroidExpiresUtcMs = expiresMs
            };
        }

        /// <summary>
        /// Checks cargo space before a sector harvest. It finds the ship's cargo storage, creating
        /// one with the ship's display name and capacity if absent, then compares free volume with
        /// units times the material's unit volume. Example: capacity 100 and used 90 leave 10, so 4
        /// units of 3 need 12 and fail.
        /// </summary>
        private bool CanFitHarvestInShipCargo(
            PlayerSession session,
            float cycleYieldM3,
            int sectorSeed,
            int asteroidId)
        {
            if (_inventory == null || cycleYieldM3 <= 0f)
                return false;

            int shipNetId = session.ActiveShipId > 0 ? session.ActiveShipId : DefaultShipNetId;
            Guid? shipCargoId = _inventory.GetShipCargoStorageIdAsync(session.AccountId, shipNetId).GetAwaiter().GetResult();
            if (!shipCargoId.HasValue || shipCargoId.Value == Guid.Empty)
            {
                string shipName = ShipVisualDNA.GetDisplayName(session.ShipVisualDNA);
                Guid created = _inventory.EnsureShipCargoAsync(session.AccountId, shipNetId, shipName, ResolveShipCargoCapacity(session)).GetAwaiter().GetResult();
                shipCargoId = created != Guid.Empty ? created : (Guid?)null;
            }

            if (!shipCargoId.HasValue || shipCargoId.Value == Guid.Empty)
                return false;

            StorageContainerDto ship = _inventory.GetStoragesAsync(session.AccountId).GetAwaiter().GetResult()
                .FirstOrDefault(s => s.StorageId == shipCargoId.Value);
            if (ship == null)
                return false;

            // Free space in volume units; a full or overfilled hold fails at once.
            int shipFree = ship.Capacity - ship.UsedVolume;
            if (shipFree <= 0)
                return false;

            // The material volume is known only once the asteroid has a locked material. Until
            // then, each unit counts as volume 1.
            int requestedUnits = Math.Max(1, (int)Math.Round(cycleYieldM3));
            int volumePerUnit = 1;
            if (_asteroidHarvest != null &&
                _asteroidHarvest.TryGetLockedMaterialDefinitionId(sectorSeed, asteroidId, out int lockedDef) &&
                lockedDef > 0)
            {
                volumePerUnit = ResolveVolumePerUnit(lockedDef);
            }

            return shipFree >= requestedUnits * volumePerUnit;
        }

        /// <summary>
        /// Tutorial counterpart of CanFitHarvestInShipCargo. It uses the same storage lookup and
        /// creation, but units are whole stones and the volume comes from the stone definition.
        /// </summary>
        private bool CanFitTutorialHarvestInShipCargo(PlayerSession session, int units)
        {
            if (_inventory == null || units <= 0)
                return false;

            int shipNetId = session.ActiveShipId > 0 ? session.ActiveShipId : DefaultShipNetId;
            Guid? shipCargoId = _inventory.GetShipCargoStorageIdAsync(session.AccountId, shipNetId).GetAwaiter().GetResult();
            if (!shipCargoId.HasValue || shipCargoId.Value == Guid.Empty)
            {
                string shipName = ShipVisualDNA.GetDisplayName(session.ShipVisualDNA);
                Guid created = _inventory.EnsureShipCargoAsync(session.AccountId, shipNetId, shipName, ResolveShipCargoCapacity(session)).GetAwaiter().GetResult();
                shipCargoId = created != Guid.Empty ? created : (Guid?)null;
            }

            if (!shipCargoId.HasValue || shipCargoId.Value == Guid.Empty)
                return false;

            StorageContainerDto ship = _inventory.GetStoragesAsync(session.AccountId).GetAwaiter().GetResult()
                .FirstOrDefault(s => s.StorageId == shipCargoId.Value);
            if (ship == null)
                return false;

            int shipFree = ship.Capacity - ship.UsedVolume;
            if (shipFree <= 0)
                return false;

            int requestedUnits = Math.Max(1, units);
            int volumePerUnit = ResolveVolumePerUnit(StoneDefinitionId);
            return shipFree >= requestedUnits * volumePerUnit;
        }

        /// <summary>
        /// Volume per unit from the item definition, rounded up and at least 1: 0.3 gives 1 and 2.5
        /// gives 3. Ids of zero or less, a missing database or a failed query give 1, and only
        /// successful lookups are cached.
        /// </summary>
        private int ResolveVolumePerUnit(int definitionId)
        {
            if (definitionId <= 0)
                return 1;
            if (_volumePerUnitByDefinitionId.TryGetValue(definitionId, out int cached))
                return cached;

            if (_dbFactory == null)
                return 1;
            try
            {
                using GameAuthDbContext db = _dbFactory.CreateDbContext();
                var def = db.ItemDefinitions.Find(definitionId);
                int volume = Math.Max(1, (int)Math.Ceiling(def?.VolumePerUnit ?? 1));
                _volumePerUnitByDefinitionId[definitionId] = volume;
                return volume;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Display name of a material, cached after one lookup. A missing row or a failed query
        /// gives a placeholder built from the id, and ids of zero or less give an empty string.
        /// </summary>
        private string ResolveMaterialName(int definitionId)
        {
            if (definitionId <= 0)
                return string.Empty;
            if (_materialNameByDefinitionId.TryGetValue(definitionId, out string cached))
                return cached;
            if (_dbFactory == null)
                return $"item #{definitionId}";
            try
            {
                using GameAuthDbContext db = _dbFactory.CreateDbContext();
                string resolved = db.ItemDefinitions.Find(definitionId)?.Name?.Trim() ?? $"item #{definitionId}";
                _materialNameByDefinitionId[definitionId] = resolved;
                return resolved;
            }
            catch
            {
                return $"item #{definitionId}";
            }
        }

        /// <summary>
        /// Cargo capacity of the pilot's ship from its stats row: 40 without a database or a row,
        /// otherwise the stored capacity rounded up, at least 1.
        /// </summary>
        private int ResolveShipCargoCapacity(PlayerSession session)
        {
            if (_dbFactory == null)
                return 40;
            using GameAuthDbContext db = _dbFactory.CreateDbContext();
            var stats = db.ShipStats.AsNoTracking().FirstOrDefault(s => s.AccountId == session.AccountId);
            return stats != null ? Math.Max(1, (int)Math.Ceiling(stats.StorageCapacity)) : 40;
        }

        /// <summary>
        /// Finds a weapon target as <see cref="SnapshotCombatTarget"/> does (GM structures, GM spawns,
        /// then players) and reports its position and its kinetic, PEM and heat resistances.
        /// </summary>
        private bool TryResolveTarget(
            PlayerSession session,
            int targetEntityId,
            out WorldPos position,
            out float armor,
            out float shield,
            out float resistance,
            out ShipActionError error)
        {
            position = default;
            armor = shield = resistance = 0f;
            error = ShipActionError.None;

            if (_gmStructures != null && _gmStructures.TryGet(targetEntityId, out GmStructureRecord structure) && structure != null)
            {
                if (!structure.IsActive || structure.StructureCurrent <= 0f)
                {
                    error = ShipActionError.TargetInvalid;
                    return false;
                }
                position = structure.Position;
                armor = structure.ResistanceKinetic;
                shield = structure.ResistancePem;
                resistance = structure.ResistanceHeat;
                return true;
            }

            // GM spawned entities report no resistances, so armor, shield and resistance stay at
            // zero.
            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(targetEntityId, out GmSpawnedEntityRecord spawned) && spawned != null)
            {
                if (spawned.StructureCurrent <= 0f)
                {
                    error = ShipActionError.TargetInvalid;
                    return false;
                }
                position = spawned.Position;
                return true;
            }

            PlayerSession target = _sessions?.GetSessionByPlayerId(targetEntityId);
            // Players must be alive and in the shooter's sector. An unknown id gives NoTarget; a
            // dead player or one in another sector gives TargetInvalid.
            if (target == null || target.CurrentStructure <= 0f || target.CurrentSectorId != session.CurrentSectorId)
            {
                error = target == null ? ShipActionError.NoTarget : ShipActionError.TargetInvalid;
                return false;
            }
            position = target.WorldPosition;
            armor = target.ResistanceKinetic;
            shield = target.ResistancePem;
            resistance = target.ResistanceHeat;
            return true;
        }

        /// <summary>
        /// Puts mined material into the pilot's ship cargo, idempotent per harvest request. Fractional
        /// yields round to whole units, at least one.
        /// </summary>
        private bool TryGrantHarvestLoot(
            PlayerSession session,
            int materialDefinitionId,
            float units,
            uint requestId,
            out ShipActionError error,
            bool allowWelcomeSuppressed = false)
        {
            error = ShipActionError.None;
            Guid? shipCargoId = ResolveShipCargoId(session);
            if (_inventory == null || shipCargoId == null || shipCargoId.Value == Guid.Empty || materialDefinitionId <= 0)
            {
                error = ShipActionError.CargoFull;
                return false;
            }

            // Math.Round uses banker's rounding: 2.5 gives 2 and 3.5 gives 4, while 0.4 gives 0
            // and is then raised to 1.
            int whole = Math.Max(1, (int)Math.Round(units));
            // The inventory request id is derived from the account and the harvest request, so a
            // repeated grant for the same request carries the same id.
            InventoryResult result = _inventory.AddItemAsync(
                    session.AccountId,
                    shipCargoId.Value,
                    materialDefinitionId,
                    whole,
                    BuildHarvestGrantRequestId(session.AccountId, requestId),
                    allowWelcomeSuppressed ? "TutorialHarvest" : "Harvest")
                .GetAwaiter().GetResult();
            if (!result.Success)
            {
                error = ShipActionError.CargoFull;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Derives a fixed id from the account and request id. The header bytes, the account's 16
        /// bytes and the request id's 4 bytes are hashed with SHA-256, and the first 16 bytes
        /// become a GUID. The same pair always yields the same GUID.
        /// </summary>
        private static Guid BuildHarvestGrantRequestId(Guid accountId, uint harvestRequestId)
        {
            ReadOnlySpan<byte> header = "OGNA-Harvest-Grant-V2"u8;
            Span<byte> payload = stackalloc byte[header.Length + 16 + 4];
            header.CopyTo(payload);
            accountId.TryWriteBytes(payload[header.Length..]);
            BitConverter.TryWriteBytes(payload[(header.Length + 16)..], harvestRequestId);
            Span<byte> hash = stackalloc byte[32];
            SHA256.HashData(payload, hash);
            // Set UUID version 5 and RFC 4122 variant bits.
            byte[] bytes = hash[..16].ToArray();
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            return new Guid(bytes);
        }

        /// <summary>
        /// Harvest outcomes reuse the combat fields: DamageDealt carries the mined amount, the
        /// target structure fields carry the remaining and total capacity, and TargetDestroyed
        /// carries depletion.
        /// </summary>
        private static ShipActionResult HarvestSuccess(
            uint requestId,
            PlayerSession session,
            int targetEntityId,
            HarvestTickResult harvest)
        {
            return new ShipActionResult
            {
                RequestId = requestId,
                Success = true,
                Error = ShipActionError.None,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                Current_Heat = session.Current_Heat,
                Thermal_Capacity = session.Thermal_Capacity,
                Net_Heat_Rate = session.Net_Heat_Rate,
                ThermalState = session.ThermalState,
                TargetEntityId = targetEntityId,
                DamageDealt = harvest.HarvestedM3,
                TargetStructureCurrent = harvest.RemainingM3,
                TargetStructureMax = harvest.CapacityM3,
                TargetDisplayName = harvest.MaterialName,
                TargetDestroyed = harvest.Depleted,
                HarvestRespawnUtcMs = harvest.RespawnUtcMs
            };
        }

        /// <summary>
        /// Indices sent by the client win and are validated by the caller. Otherwise the first
        /// ClusterCount slots whose prefab name matches exactly are taken, after clamping to
        /// 1..min(99, installed). Example: DNA slots A, B, A, A with name A and ClusterCount 2 give
        /// [0, 2].
        /// </summary>
        private static List<int> ResolveFiringIndices(
            ShipActionRequest request,
            string dna,
            string moduleName,
            int installedCount)
        {
            if (request.DnaModuleIndices is { Length: > 0 })
                return request.DnaModuleIndices.Select(b => (int)b).ToList();

            int requestedClusterCount = Math.Clamp(request.ClusterCount, 1, Math.Min(99, installedCount));
            (_, List<ShipModuleData> modules) = ShipVisualDNA.Decode(dna ?? string.Empty);
            var indices = new List<int>(requestedClusterCount);
            for (int i = 0; i < modules.Count && indices.Count < requestedClusterCount; i++)
            {
                if (string.Equals(modules[i].PrefabName, moduleName, StringComparison.Ordinal))
                    indices.Add(i);
            }
            return indices;
        }

        /// <summary>
        /// Prefers the in-memory item catalog and falls back to a blocking database query by name.
        /// Either source must describe a mining tool, or the result is null.
        /// </summary>
        private ModuleStats ResolveMiningModule(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
                return null;
            if (ItemDatabase.IsInitialized)
            {
                var catalogItem = ItemDatabase.GetItemByName(moduleName);
                ModuleStats fromCatalog = catalogItem?.ModuleStats;
                if (fromCatalog != null && fromCatalog.IsMiningTool())
                    return fromCatalog;
            }
            if (_dbFactory == null)
                return null;
            return ResolveMiningModuleAsync(moduleName).GetAwaiter().GetResult();
        }

        private async Task<ModuleStats> ResolveMiningModuleAsync(string moduleName)
        {
            if (_dbFactory == null)
                return null;
            await using GameAuthDbContext db = await _dbFactory.CreateDbContextAsync();
            var item = await db.ItemDefinitions.FirstOrDefaultAsync(d => d.Name == moduleName);
            if (item?.ModuleStats == null || !item.ModuleStats.IsMiningTool())
                return null;
            return item.ModuleStats;
        }

        /// <summary>
        /// Key for per-group cooldown, magazine and reload state. Example: Cannon with indices [0,
        /// 2] gives Cannon|0,2, and no indices gives the bare name.
        /// </summary>
        private static string BuildModuleFireKey(string moduleName, IReadOnlyList<int> indices)
        {
            if (indices == null || indices.Count == 0)
                return moduleName;
            return moduleName + "|" + string.Join(",", indices);
        }

        /// <summary>
        /// GM cheats count only for sessions with the GameMaster role or higher; the flag alone is
        /// not enough.
        /// </summary>
        private static bool SessionHasIndestructible(PlayerSession session)
        {
            return session.Role >= UserRole.GameMaster &&
                   (session.GmCheats & GmCheatFlags.Indestructible) != 0;
        }

        /// <summary>
        /// Same role check as the indestructible flag, applied to the Saitama flag.
        /// </summary>
        private static bool SessionHasSaitama(PlayerSession session)
        {
            return session.Role >= UserRole.GameMaster &&
                   (session.GmCheats & GmCheatFlags.Saitama) != 0;
        }

        /// <summary>Total HP used for Saitama instant-destroy damage (structure + shield pool).</summary>
        private float ResolveTargetTotalHp(int targetEntityId)
        {
            if (_gmStructures != null && _gmStructures.TryGet(targetEntityId, out GmStructureRecord structure) && structure != null)
            {
                // Maximum pools are preferred, and current pools are used only when both maxima
                // sum to zero. Example: structure max 500 and shield max 200 give 700.
                float poolMax = structure.StructureMax + structure.ShieldMax;
                if (poolMax > 0f)
                    return poolMax;
                return Math.Max(0f, structure.StructureCurrent + structure.ShieldCurrent);
            }

            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(targetEntityId, out GmSpawnedEntityRecord spawned) && spawned != null)
            {
                float poolMax = spawned.StructureMax + spawned.ShieldMax;
                if (poolMax > 0f)
                    return poolMax;
                return Math.Max(0f, spawned.StructureCurrent + spawned.ShieldCurrent);
            }

            PlayerSession target = _sessions?.GetSessionByPlayerId(targetEntityId);
            if (target == null)
                return 0f;
            float playerPool = target.MaxStructure + target.MaxShield;
            return playerPool > 0f ? playerPool : Math.Max(0f, target.CurrentStructure + target.CurrentShield);
        }

        /// <summary>
        /// Read-only snapshot of the target's pools, searched in the same registry order as
        /// TryResolveTarget. An unknown id gives a report with only the id set.
        /// </summary>
        private CombatHitReport SnapshotCombatTarget(int targetEntityId)
        {
            if (_gmStructures != null && _gmStructures.TryGet(targetEntityId, out GmStructureRecord structure) && structure != null)
            {
                return new CombatHitReport
                {
                    TargetEntityId = targetEntityId,
                    TargetStructureCurrent = structure.StructureCurrent,
                    TargetStructureMax = structure.StructureMax,
                    TargetShieldCurrent = structure.ShieldCurrent,
                    TargetShieldMax = structure.ShieldMax
                };
            }

            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(targetEntityId, out GmSpawnedEntityRecord spawned) && spawned != null)
            {
                return new CombatHitReport
                {
                    TargetEntityId = targetEntityId,
                    TargetStructureCurrent = spawned.StructureCurrent,
                    TargetStructureMax = spawned.StructureMax,
                    TargetShieldCurrent = spawned.ShieldCurrent,
                    TargetShieldMax = spawned.ShieldMax
                };
            }

            PlayerSession target = _sessions?.GetSessionByPlayerId(targetEntityId);
            if (target != null)
            {
                return new CombatHitReport
                {
                    TargetEntityId = targetEntityId,
                    TargetStructureCurrent = target.CurrentStructure,
                    TargetStructureMax = target.MaxStructure,
                    TargetShieldCurrent = target.CurrentShield,
                    TargetShieldMax = target.MaxShield,
                    TargetName = target.PlayerName
                };
            }

            return new CombatHitReport { TargetEntityId = targetEntityId };
        }

        /// <summary>
        /// Shield-then-hull damage for a player target. Zero damage returns an empty report. An
        /// indestructible GM absorbs the hit, and the report still lists the damage but shows
        /// unchanged pools.
        /// </summary>
        internal static CombatHitReport ApplyDamageToTarget(PlayerSession target, int entityId, float damage)
        {
            if (damage <= 0f)
                return default;

            // GM Indestructible: absorb hits without losing hull or shield.
            if (SessionHasIndestructible(target))
            {
                return new CombatHitReport
                {
                    TargetEntityId = entityId,
                    DamageDealt = damage,
                    TargetStructureCurrent = target.CurrentStructure,
                    TargetStructureMax = target.MaxStructure,
                    TargetShieldCurrent = target.CurrentShield,
                    TargetShieldMax = target.MaxShield,
                    TargetDestroyed = false,
                    TargetName = target.PlayerName
                };
            }

            float remaining = damage;
            if (target.CurrentShield > 0f)
            {
                float absorbed = Math.Min(target.CurrentShield, remaining);
                target.CurrentShield -= absorbed;
                remaining -= absorbed;
            }

            if (remaining > 0f)
                target.CurrentStructure = Math.Max(0f, target.CurrentStructure - remaining);

            return new CombatHitReport
            {
                TargetEntityId = entityId,
                DamageDealt = damage,
                TargetStructureCurrent = target.CurrentStructure,
                TargetStructureMax = target.MaxStructure,
                TargetShieldCurrent = target.CurrentShield,
                TargetShieldMax = target.MaxShield,
                TargetDestroyed = target.CurrentStructure <= 0f,
                TargetName = target.PlayerName
            };
        }

        /// <summary>
        /// Takes ammunition from the ship's cargo, using a request id derived from the account and
        /// the fire request. The unlimited-ammunition cheat skips consumption but still requires at
        /// least one matching unit in the session's inventory copy of that storage.
        /// </summary>
        private bool TryConsumeAmmo(PlayerSession session, int ammoDefinitionId, int units, uint fireRequestId)
        {
            if (_inventory == null || units <= 0)
                return false;

            int shipNetId = session.ActiveShipId > 0 ? session.ActiveShipId : DefaultShipNetId;
            Guid? shipCargoId = _inventory.GetShipCargoStorageIdAsync(session.AccountId, shipNetId).GetAwaiter().GetResult();
            if (!shipCargoId.HasValue)
                return false;

            // GM ammunition cheat: fire without consuming while any ammunition is in cargo.
            if (session.Role >= UserRole.GameMaster && (session.GmCheats & GmCheatFlags.UnlimitedAmmunition) != 0)
                return CountAmmoInShipCargo(session, shipCargoId.Value, ammoDefinitionId) >= 1;

            Guid consumeId = BuildAmmoConsumeRequestId(session.AccountId, fireRequestId);
            InventoryResult result = _inventory.ConsumeItemAsync(
                    session.AccountId,
                    shipCargoId.Value,
                    ammoDefinitionId,
                    units,
                    consumeId,
                    "WeaponFire")
                .GetAwaiter().GetResult();
            return result.Success;
        }

        /// <summary>
        /// Sums the quantities in the session's inventory list whose storage id matches the cargo
        /// GUID's text, compared case-insensitively, and whose definition matches.
        /// </summary>
        private static int CountAmmoInShipCargo(PlayerSession session, Guid shipCargoId, int ammoDefinitionId)
        {
            string storageId = shipCargoId.ToString();
            int total = 0;
            if (session.Inventory == null) return 0;
            foreach (ItemInstance item in session.Inventory)
            {
                if (item == null) continue;
                if (string.Equals(item.StorageId, storageId, StringComparison.OrdinalIgnoreCase) &&
                    item.DefinitionId == ammoDefinitionId)
                {
                    total += item.Quantity;
                }
            }
            return total;
        }

        /// <summary>
        /// Uses the account's bytes with the first four replaced by the fire request id and the
        /// last byte set to a marker. The same account and request id give the same id.
        /// </summary>
        private static Guid BuildAmmoConsumeRequestId(Guid accountId, uint fireRequestId)
        {
            byte[] bytes = accountId.ToByteArray();
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), fireRequestId);
            bytes[15] = 0xA1; // marker: ammo consume request
            return new Guid(bytes);
        }

        /// <summary>
        /// Weapon stats, ammo stats and ammo name are each fetched by their own query on a fresh
        /// context, awaited synchronously. Without a database the result is null, which the caller
        /// turns into UnknownModule or NoAmmo.
        /// </summary>
        private ModuleStats ResolveWeaponModule(string moduleName)
        {
            if (_dbFactory == null || string.IsNullOrWhiteSpace(moduleName))
                return null;

            return ResolveWeaponModuleAsync(moduleName).GetAwaiter().GetResult();
        }

        private ModuleStats ResolveAmmoModule(int definitionId)
        {
            if (_dbFactory == null || !ItemDatabase.IsAmmoDefinition(definitionId))
                return null;

            return ResolveAmmoModuleAsync(definitionId).GetAwaiter().GetResult();
        }

        private string ResolveAmmoName(int definitionId)
        {
            if (_dbFactory == null || !ItemDatabase.IsAmmoDefinition(definitionId))
                return null;
            return ResolveAmmoNameAsync(definitionId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Any stored definition resolves, and rows without module stats get empty stats.
        /// </summary>
        private async Task<ModuleStats> ResolveAmmoModuleAsync(int definitionId)
        {
            if (_dbFactory == null)
                return null;

            await using GameAuthDbContext db = await _dbFactory.CreateDbContextAsync();
            var item = await db.ItemDefinitions.FindAsync(definitionId);
            if (item == null)
                return null;
            // Ammunition without module stats falls back to empty stats.
            return item.ModuleStats ?? new ModuleStats();
        }

        private async Task<string> ResolveAmmoNameAsync(int definitionId)
        {
            if (_dbFactory == null)
                return null;
            await using GameAuthDbContext db = await _dbFactory.CreateDbContextAsync();
            var item = await db.ItemDefinitions.FindAsync(definitionId);
            return item?.Name;
        }

        /// <summary>
        /// Only items whose stats mark them as a weapon qualify.
        /// </summary>
        private async Task<ModuleStats> ResolveWeaponModuleAsync(string moduleName)
        {
            if (_dbFactory == null)
                return null;

            await using GameAuthDbContext db = await _dbFactory.CreateDbContextAsync();
            var item = await db.ItemDefinitions.FirstOrDefaultAsync(d => d.Name == moduleName);
            if (item?.ModuleStats == null || !item.ModuleStats.IsWeapon())
                return null;
            return item.ModuleStats;
        }

        /// <summary>
        /// Miss chance from the shooter-to-target delta and the target's velocity relative to the
        /// shooter, with SecondaryFireCooldownSec passed as the time argument.
        /// </summary>
        private float ComputeMissChance(PlayerSession shooter, in WorldPos targetWorld, int targetEntityId)
        {
            Vec3d deltaVec = shooter.WorldPosition.DeltaTo(targetWorld);
            Vec3f targetVelocity = ResolveTargetVelocity(targetEntityId);
            Vec3f shooterVelocity = shooter.Velocity;
            return WeaponTracking.MissChance(
                (float)deltaVec.X, (float)deltaVec.Y, (float)deltaVec.Z,
                targetVelocity.X - shooterVelocity.X,
                targetVelocity.Y - shooterVelocity.Y,
                targetVelocity.Z - shooterVelocity.Z,
                SecondaryFireCooldownSec);
        }

        /// <summary>
        /// Only GM spawns and players have velocities here, so GM structures and unknown ids count
        /// as stationary.
        /// </summary>
        private Vec3f ResolveTargetVelocity(int targetEntityId)
        {
            if (_gmSpawnedEntities != null && _gmSpawnedEntities.TryGet(targetEntityId, out GmSpawnedEntityRecord spawned) && spawned != null)
                return spawned.Velocity;

            PlayerSession target = _sessions?.GetSessionByPlayerId(targetEntityId);
            return target != null ? target.Velocity : default;
        }

        /// <summary>
        /// World delta from the ship to a point, narrowed to single precision for the combat math.
        /// </summary>
        private static CombatVec3 ToShipLocal(in WorldPos ship, in WorldPos target)
        {
            Vec3d delta = ship.DeltaTo(target);
            return new CombatVec3((float)delta.X, (float)delta.Y, (float)delta.Z);
        }

        private static bool SafeZoneBlocks(in WorldPos attacker, in WorldPos target)
        {
            return CombatSafeZone.BlocksCombat(attacker, target);
        }

        /// <summary>
        /// A default aim origin means the client sent none, so the ship's own position is used.
        /// </summary>
        private static WorldPos ResolveAimOriginWorld(ShipActionRequest request, PlayerSession session)
        {
            bool originUnset = request.AimOrigin.Equals(default(WorldPos));
            return originUnset ? session.WorldPosition : request.AimOrigin;
        }

        private static Vec3f ToVec3f(CombatVec3 value)
        {
            return new Vec3f(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// A client direction longer than 0.001 is normalized and used. Shorter ones fall back to
        /// the ship's forward, taken from its rotation.
        /// </summary>
        private static CombatVec3 ResolveAimForward(ShipActionRequest request, PlayerSession session)
        {
            var forward = new CombatVec3(request.AimForwardX, request.AimForwardY, request.AimForwardZ);
            if (forward.Magnitude > 0.001f)
                return forward.Normalized();

            return ForwardFromQuat(session.Rotation);
        }

        /// <summary>
        /// Rotates the +Z axis by the quaternion, giving the third column of its rotation matrix.
        /// The identity quaternion gives (0, 0, 1).
        /// </summary>
        private static CombatVec3 ForwardFromQuat(Quatf q)
        {
            float fx = 2f * (q.X * q.Z + q.W * q.Y);
            float fy = 2f * (q.Y * q.Z - q.W * q.X);
            float fz = 1f - 2f * (q.X * q.X + q.Y * q.Y);
            return new CombatVec3(fx, fy, fz).Normalized();
        }

        /// <summary>
        /// The gate's NoTarget is reported as TargetInvalid, and any unlisted failure as
        /// InvalidAction.
        /// </summary>
        private static ShipActionError MapGateFailure(WeaponGateFailure failure)
        {
            return failure switch
            {
                WeaponGateFailure.InSafeZone => ShipActionError.InSafeZone,
                WeaponGateFailure.OutOfRange => ShipActionError.OutOfRange,
                WeaponGateFailure.NotAligned => ShipActionError.NotAligned,
                WeaponGateFailure.NoTarget => ShipActionError.TargetInvalid,
                WeaponGateFailure.InsufficientEnergy => ShipActionError.InsufficientEnergy,
                WeaponGateFailure.CargoFull => ShipActionError.CargoFull,
                WeaponGateFailure.InvalidWeapon => ShipActionError.UnknownModule,
                _ => ShipActionError.InvalidAction
            };
        }

        /// <summary>
        /// Non-magazine weapons are always ready. A pending reload blocks until its tick, and its
        /// entry is removed once that tick has passed; readiness then depends on at least one round
        /// being loaded.
        /// </summary>
        private static bool MagazineReady(
            PlayerSession session,
            ModuleStats weapon,
            string moduleKey,
            int serverTick)
        {
            if (!weapon.HasMagazine())
                return true;
            if (session.ReloadReadyTickByModule.TryGetValue(moduleKey, out int readyTick))
            {
                if (serverTick < readyTick)
                    return false;
                session.ReloadReadyTickByModule.Remove(moduleKey);
            }

            return RocketMagazineService.GetRounds(session, moduleKey) > 0;
        }

        /// <summary>
        /// Subtracts the volley from the loaded rounds, floored at zero. Example: 3 loaded and 2
        /// fired leave 1, which is returned. When none remain, an automatic reload from cargo runs
        /// and 0 is returned; counts above 255 are capped to fit the byte field.
        /// </summary>
        private byte SpendMagazineRounds(
            PlayerSession session,
            ModuleStats weapon,
            string moduleKey,
            int requestedClusterCount,
            int serverTick,
            int tickRateHz)
        {
            if (!weapon.HasMagazine())
                return 0;
            int remaining = Math.Max(0, RocketMagazineService.GetRounds(session, moduleKey) - requestedClusterCount);
            session.RocketsLoadedByModule[moduleKey] = remaining;
            if (remaining > 0)
                return (byte)Math.Min(255, remaining);

            Guid? shipCargoId = ResolveShipCargoId(session);
            if (shipCargoId != null && _magazines != null)
                _magazines.AutoReloadAsync(session, weapon, moduleKey, shipCargoId.Value, serverTick, tickRateHz).GetAwaiter().GetResult();
            return 0;
        }

        /// <summary>
        /// Barrel offsets are stored per DNA index in ship space; they are rotated into world space
        /// and added to the ship position. Without an offset, the shot starts at the ship's centre.
        /// </summary>
        private static WorldPos ResolveBarrelExitWorldPosition(PlayerSession session, byte dnaIndex)
        {
            if (!session.BarrelExitOffsetsFromShip.TryGetValue(dnaIndex, out Vec3f ship))
                return session.WorldPosition;

            Vec3f world = RotateByQuaternion(ship, session.Rotation);
            return session.WorldPosition.Offset(new Vec3d(world.X, world.Y, world.Z));
        }

        /// <summary>
        /// Rotates v by the unit quaternion q as v + w·t + q×t, where t = 2(q×v). The identity
        /// quaternion returns v unchanged.
        /// </summary>
        private static Vec3f RotateByQuaternion(Vec3f v, Quatf q)
        {
            float x = q.X, y = q.Y, z = q.Z, w = q.W;
            float tx = 2f * (y * v.Z - z * v.Y);
            float ty = 2f * (z * v.X - x * v.Z);
            float tz = 2f * (x * v.Y - y * v.X);
            return new Vec3f(
                v.X + w * tx + (y * tz - z * ty),
                v.Y + w * ty + (z * tx - x * tz),
                v.Z + w * tz + (x * ty - y * tx));
        }

        /// <summary>
        /// Cargo storage id for the active ship, or for the default ship id when none is set.
        /// Returns null without an inventory service.
        /// </summary>
        private Guid? ResolveShipCargoId(PlayerSession session)
        {
            if (_inventory == null)
                return null;
            int shipNetId = session.ActiveShipId > 0 ? session.ActiveShipId : DefaultShipNetId;
            return _inventory.GetShipCargoStorageIdAsync(session.AccountId, shipNetId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A last tick of zero or less counts as no previous shot. Otherwise the cooldown is
        /// rounded up to whole ticks, at least one. Example: 0.12 s at 20 Hz is 3 ticks, so after a
        /// shot at tick 100 the next is allowed at tick 103.
        /// </summary>
        private static bool CanFire(PlayerSession session, int lastFireTick, float cooldownSec, int serverTick, int tickRateHz)
        {
            if (lastFireTick <= 0)
                return true;

            int cooldownTicks = Math.Max(1, (int)Math.Ceiling(cooldownSec * tickRateHz));
            return serverTick - lastFireTick >= cooldownTicks;
        }

        /// <summary>
        /// A small tolerance absorbs rounding error: 2.49995 MJ covers a 2.5 MJ cost and leaves 0.
        /// Costs of zero or less always succeed without touching energy.
        /// </summary>
        private static bool TrySpendEnergy(PlayerSession session, float costMj)
        {
            if (costMj <= 0f)
                return true;
            if (session.CurrentEnergy + 0.0001f < costMj)
                return false;

            session.CurrentEnergy = Math.Max(0f, session.CurrentEnergy - costMj);
            return true;
        }

        /// <summary>
        /// Adds heat for one activation as active generation × window × rounds, clamped to 0..1.5 ×
        /// capacity. It then refreshes the net rate from passive generation and cooling and
        /// recomputes the thermal state. Modules with no active heat change nothing.
        /// </summary>
        private static void AddWeaponHeat(
            PlayerSession session,
            ModuleStats weapon,
            float fireWindowSeconds,
            int clusterCount)
        {
            if (weapon == null || weapon.Heat_Generation_Active <= 0f || fireWindowSeconds <= 0f)
                return;

            float heatDelta = weapon.Heat_Generation_Active * fireWindowSeconds * Math.Max(1, clusterCount);
            float maxHeat = session.Thermal_Capacity * HeatAbsoluteMaxMultiplier;
            session.Current_Heat = Math.Clamp(session.Current_Heat + heatDelta, 0f, maxHeat);
            session.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(
                session.Heat_Generation_Passive,
                session.Cooling_Capacity_Rate);
            session.ThermalState = ThermalSimulation.GetState(session.Current_Heat, session.Thermal_Capacity);
        }

        /// <summary>
        /// Plain success with no target data, used by the fixed fire modes, skills and ApplyDamage.
        /// </summary>
        private static ShipActionResult Success(uint requestId, PlayerSession session)
        {
            return WeaponHitSuccess(requestId, session, default, 0, 0, 0);
        }

        /// <summary>
        /// Success result with the pilot's pools and heat, the target fields from the hit report
        /// and the volley data. A null target name becomes an empty string.
        /// </summary>
        private static ShipActionResult WeaponHitSuccess(
            uint requestId,
            PlayerSession session,
            CombatHitReport hit,
            uint weaponHitMask = 0,
            byte weaponFiredCount = 0,
            byte roundsLoaded = 0)
        {
            return new ShipActionResult
            {
                RequestId = requestId,
                Success = true,
                Error = ShipActionError.None,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                Current_Heat = session.Current_Heat,
                Thermal_Capacity = session.Thermal_Capacity,
                Net_Heat_Rate = session.Net_Heat_Rate,
                ThermalState = session.ThermalState,
                TargetEntityId = hit.TargetEntityId,
                DamageDealt = hit.DamageDealt,
                TargetStructureCurrent = hit.TargetStructureCurrent,
                TargetStructureMax = hit.TargetStructureMax,
                TargetShieldCurrent = hit.TargetShieldCurrent,
                TargetShieldMax = hit.TargetShieldMax,
                TargetDestroyed = hit.TargetDestroyed,
                TargetDisplayName = hit.TargetName ?? string.Empty,
                WeaponHitMask = weaponHitMask,
                WeaponFiredCount = weaponFiredCount,
                RoundsLoaded = roundsLoaded
            };
        }

        /// <summary>
        /// Failure result carrying only the pilot's pools and heat so the client can resync. The
        /// target fields stay at their defaults.
        /// </summary>
        private static ShipActionResult Fail(uint requestId, PlayerSession session, ShipActionError error)
        {
            return new ShipActionResult
            {
                RequestId = requestId,
                Success = false,
                Error = error,
                EnergyCurrentMj = session.CurrentEnergy,
                EnergyCapacityMj = session.EnergyCapacity,
                StructureCurrent = session.CurrentStructure,
                StructureMax = session.MaxStructure,
                ShieldCurrent = session.CurrentShield,
                ShieldMax = session.MaxShield,
                Current_Heat = session.Current_Heat,
                Thermal_Capacity = session.Thermal_Capacity,
                Net_Heat_Rate = session.Net_Heat_Rate,
                ThermalState = session.ThermalState
            };
        }
    }
}
