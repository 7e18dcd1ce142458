/*
 * Keeps the asteroid formations of seeded star systems stocked with world-owned pirate NPCs.
 * SeedSystemAsync lists a system's formations, adopts pirates already nearby into per-formation
 * rosters and records how many are missing. TickAsync, called repeatedly with the current time,
 * first retries systems whose template lookup failed. It then reconciles each roster against the
 * live entity registry, spawns whatever is due at positions from that formation's OrbitPlacer,
 * registers their patrols and broadcasts ship visuals. Every placer draws from the seeder's single
 * Random.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelteDor.Server.World;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
namespace VelteDor.Server.Services;
public sealed class FormationPirateSeeder
{
    /// <summary>
    /// Passed to every Reconcile call as the wait for lost recruits; the loss log reports the
    /// return after this many minutes.
    /// </summary>
    public static readonly TimeSpan ReturnDelay = TimeSpan.FromMinutes(10.0);
    /// <summary>
    /// The range PirateCountFor yields: 2 plus a remainder modulo 4.
    /// </summary>
    public const int MinPirates = 2;
    public const int MaxPirates = 5;
    public const bool SkipStationField = false;
    public const string PirateTemplateId = "ENT000001";
    private const int WorldSectorId = 1;
    /// <summary>
    /// Salt that PirateCountFor mixes with the formation seed, so a given formation always wants
    /// the same count.
    /// </summary>
    private const long SaltPirateCount = 3133965577624697933L;
    /// <summary>
    /// Orbit radius around a base site is the site radius plus 150 m plus up to 80 m more.
    /// </summary>
    private const double BaseOrbitOffsetMinM = 150.0;
    private const double BaseOrbitOffsetSpreadM = 80.0;
    /// <summary>
    /// Open-space orbits get a radius of 60 m up to 150 m.
    /// </summary>
    private const double OpenOrbitRadiusMinM = 60.0;
    private const double OpenOrbitRadiusSpreadM = 90.0;
    /// <summary>
    /// A candidate orbit is accepted at once when its closest rock surface is at least this far
    /// outside the orbit.
    /// </summary>
    private const double OrbitRockMarginM = 40.0;
    private const int OpenOrbitAttempts = 24;
    /// <summary>
    /// Reach is outer radius plus 600 m, used both for adopting recruits and for gathering nearby
    /// rocks.
    /// </summary>
    private const double InsideFormationMarginM = 600.0;
    private const double SphereCentreShare = 0.6;
    private readonly GmSpawnedEntityRegistry _entities;
    private readonly SpawnManagerService _spawnManager;
    private readonly SpawnTriggerService _patrolHost;
    private readonly GmDropDestructionAdminService _entityAdmin;
    private readonly Func<int, int, string, Task> _broadcastShipVisuals;
    /// <summary>
    /// Not seeded, so placements differ from run to run even though formations and counts are
    /// deterministic.
    /// </summary>
    private readonly Random _rng = new Random();
    private readonly Dictionary<string, FormationState> _formations = new Dictionary<string, FormationState>();
    /// <summary>
    /// Systems deferred because the pirate template could not be read, each with its next attempt
    /// time.
    /// </summary>
    private readonly List<PendingSystem> _retry = new List<PendingSystem>();
    private static readonly TimeSpan SpawnRetryDelay = TimeSpan.FromSeconds(30.0);
    private static readonly TimeSpan SeedRetryDelay = TimeSpan.FromSeconds(60.0);
    public FormationPirateSeeder(GmSpawnedEntityRegistry entities, SpawnManagerService spawnManager, SpawnTriggerService patrolHost, GmDropDestructionAdminService entityAdmin, Func<int, int, string, Task> broadcastShipVisuals)
    {
        _entities = entities;
        _spawnManager = spawnManager;
        _patrolHost = patrolHost;
        _entityAdmin = entityAdmin;
        _broadcastShipVisuals = broadcastShipVisuals;
    }
    public static int PirateCountFor(FormationRecord formation)
    {
        // A remainder of 0 gives MinPirates and 3 gives MaxPirates.
        return 2 + (int)(Hash64.Mix(formation.Seed, 3133965577624697933L) % 4);
    }
    public async Task SeedSystemAsync(ulong universeSeed, SystemAddress system, WorldService world)
    {
        List<FormationRecord> formations = new List<FormationRecord>();
        FormationGenerator.ListForSystem(universeSeed, ref system, formations);
        if (formations.Count == 0)
        {
            return;
        }
        EntityTemplateDto template;
        string templateError;
        // A thrown lookup is handled like a missing template, with the exception message used in
        // the log.
        try
        {
            (template, templateError) = await _entityAdmin.TryGetEntityTemplateAsync("ENT000001");
        }
        catch (Exception ex)
        {
            template = null;
            templateError = ex.Message;
        }
        // Nothing is registered for the system, so the retry later rebuilds every formation from
        // scratch.
        if (template == null)
        {
            Console.WriteLine($"[FormationPirates] {system.ToKey()}: no pirates seeded yet ({templateError ?? "template missing"}); " + $"trying again in {FormationPirateSeeder.SeedRetryDelay.TotalSeconds:0}s.");
            _retry.Add(new PendingSystem(universeSeed, system, world, DateTime.UtcNow + FormationPirateSeeder.SeedRetryDelay));
        }
        else
        {
            // Rocks are read once and shared by all placers built in this call.
            IReadOnlyList<RockRecord> rocks = world.GetSystemRocks(in system);
            DateTime now = DateTime.UtcNow;
            List<FormationState> states = new List<FormationState>();
            foreach (FormationRecord formation in formations)
            {
                string key = formation.Address.ToKey();
                // Formations already tracked are skipped, so seeding a system again keeps their
                // rosters and only adds new formations.
                if (!_formations.ContainsKey(key))
                {
                    states.Add(new FormationState
                    {
                        Formation = formation,
                        Roster = new FormationRoster(key, PirateCountFor(formation)),
                        Placer = new OrbitPlacer(this, universeSeed, formation, rocks)
                    });
                }
            }
            int adopted = 0;
            // Only formations built in this call are candidates; each world recruit joins the one
            // whose reach it sits deepest inside.
            foreach (GmSpawnedEntityRecord record in GetWorldRecruits())
            {
                FormationState home = null;
                double bestShare = double.MaxValue;
                foreach (FormationState state in states)
                {
                    double share = ShareOfReach(state.Formation, record.Position);
                    // Strict less-than means a tie keeps the earlier formation, and a share above
                    // 1 means the recruit is outside that formation's reach.
                    if (share <= 1.0 && share < bestShare)
                    {
                        bestShare = share;
                        home = state;
                    }
                }
                if (home != null)
                {
                    home.Roster.Adopt(record.EntityId);
                    adopted++;
                }
            }
            int owed = 0;
            foreach (FormationState state2 in states)
            {
                // Runs only after adoption has finished, so each roster already holds its adopted
                // members; its OwedCount feeds the spawn total in the summary log.
                state2.Roster.OweMissingNow(now);
                owed += state2.Roster.OwedCount;
                // Registered last, so a formation only becomes visible to TickAsync once its
                // roster and placer are complete.
                _formations[state2.Roster.Key] = state2;
                Console.WriteLine($"[FormationPirates]   {state2.Roster.Key} {state2.Formation.Kind} r={state2.Formation.OuterRadiusM:0}m: " + $"wants {state2.Roster.Want}, has {state2.Roster.MemberCount}");
            }
            Console.WriteLine($"[FormationPirates] {system.ToKey()}: {states.Count} formation(s) kept populated " + $"({adopted} recruit(s) already present, {owed} to spawn).");
        }
    }
    public async Task TickAsync(DateTime nowUtc)
    {
        // Retries run before the snapshot below is taken, so formations seeded now can receive
        // spawns in this same tick.
        await RetryUnseededSystemsAsync(nowUtc);
        if (_formations.Count == 0)
        {
            return;
        }
        EntityTemplateDto template = null;
        bool templateRead = false;
        // Iterates a snapshot because the loop awaits, and seeding may add formations while it is
        // suspended.
        foreach (FormationState state in _formations.Values.ToList())
        {
            FormationRoster roster = state.Roster;
            try
            {
                int lost;
                // IsAlive lets Reconcile drop members that have left the registry; lost counts
                // those, and due is how many spawns are owed right now.
                int due = roster.Reconcile(IsAlive, nowUtc, FormationPirateSeeder.ReturnDelay, out lost);
                if (lost > 0)
                {
                    Console.WriteLine($"[FormationPirates] {roster.Key}: lost {lost} recruit(s), {roster.MemberCount}/{roster.Want} left; " + $"back in {FormationPirateSeeder.ReturnDelay.TotalMinutes:0} min.");
                }
                if (due == 0)
                {
                    continue;
                }
                // The template is fetched at most once per tick and only if some roster has spawns
                // due; a failure is remembered so later rosters postpone without refetching.
                if (!templateRead)
                {
                    templateRead = true;
                    string templateError;
                    (template, templateError) = await _entityAdmin.TryGetEntityTemplateAsync("ENT000001");
                    if (template == null)
                    {
                        Console.WriteLine("[FormationPirates] cannot spawn recruits (" + (templateError ?? "template missing") + "); trying again later.");
                    }
                }
                if (template == null)
                {
                    // Without a template, owed spawns are pushed back 30 seconds rather than
                    // dropped.
                    roster.PostponeDue(nowUtc, FormationPirateSeeder.SpawnRetryDelay);
                    continue;
                }
                int added = 0;
                for (int i = 0; i < due; i++)
                {
                    // Each spawn takes its own position and orbit radius, which is null for no
                    // formation kind here.
                    var (wpos, rot) = state.Placer.Next();
                    TriggeredNpcSpawn spawned = _spawnManager.SpawnOrbitingNpc(template, 1, wpos, rot);
                    if (spawned == null)
                    {
                        Console.WriteLine("[FormationPirates] " + roster.Key + ": the spawn was refused; trying again later.");
                        // Recruits spawned earlier in this loop stay settled; only the remaining
                        // due spawns are postponed.
                        roster.PostponeDue(nowUtc, FormationPirateSeeder.SpawnRetryDelay);
                        break;
                    }
                    // The patrol is registered before the entity is settled into the roster.
                    _patrolHost.RegisterPatrol(spawned.Entity.EntityId, spawned.Patrol);
                    roster.Settle(spawned.Entity.EntityId);
                    added++;
                    // Visuals go out only when the spawned ship has DNA and a broadcast callback
                    // was supplied.
                    if (!string.IsNullOrEmpty(spawned.Entity.ShipDna) && _broadcastShipVisuals != null)
                    {
                        await _broadcastShipVisuals(1, spawned.Entity.EntityId, spawned.Entity.ShipDna);
                    }
                }
                if (added > 0)
                {
                    Console.WriteLine($"[FormationPirates] {roster.Key}: {added} recruit(s) added, now {roster.MemberCount}/{roster.Want}.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FormationPirates] " + roster.Key + ": tick failed: " + ex.Message);
                // Any failure, including the template read, postpones this roster and lets the
                // tick continue with the next one.
                roster.PostponeDue(nowUtc, FormationPirateSeeder.SpawnRetryDelay);
            }
        }
    }
    private bool IsAlive(int entityId)
    {
        GmSpawnedEntityRecord _;
        // An entity counts as alive exactly while the registry still holds it.
        return _entities.TryGet(entityId, out _);
    }
    private async Task RetryUnseededSystemsAsync(DateTime nowUtc)
    {
        if (_retry.Count == 0)
        {
            return;
        }
        List<PendingSystem> due = _retry.FindAll((PendingSystem p) => p.NextTryUtc <= nowUtc);
        if (due.Count == 0)
        {
            return;
        }
        // Due entries leave the list before seeding, so entries that SeedSystemAsync re-queues for
        // a later time are kept.
        _retry.RemoveAll((PendingSystem p) => p.NextTryUtc <= nowUtc);
        foreach (PendingSystem item in due)
        {
            try
            {
                await SeedSystemAsync(item.UniverseSeed, item.System, item.World);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FormationPirates] Seeding " + item.System.ToKey() + " failed: " + ex.Message);
                // A thrown seed is re-queued 60 seconds after this tick's time.
                PendingSystem next = item with { NextTryUtc = nowUtc + FormationPirateSeeder.SeedRetryDelay };
                _retry.Add(next);
            }
        }
    }
    private List<GmSpawnedEntityRecord> GetWorldRecruits()
    {
        // Recruits are non-player spawns in sector 1 whose template id matches regardless of
        // letter case.
        return _entities.GetActiveInSector(1).FindAll((GmSpawnedEntityRecord e) => e.SpawnedByPlayerId == 0 && string.Equals(e.TemplateId, "ENT000001", StringComparison.OrdinalIgnoreCase));
    }
    private static double ShareOfReach(FormationRecord formation, WorldPos position)
    {
        double reach = formation.OuterRadiusM + 600.0;
        // Distance divided by reach: with an outer radius of 1400 m the reach is 2000 m, so a
        // pirate 1500 m from the centre scores 0.75.
        return formation.Center.DeltaTo(ref position).Length / reach;
    }
    private sealed class FormationState
    {
        public required FormationRecord Formation { get; init; }
        public required FormationRoster Roster { get; init; }
        public required OrbitPlacer Placer { get; init; }
    }
    private readonly record struct PendingSystem(ulong UniverseSeed, SystemAddress System, WorldService World, DateTime NextTryUtc);
    /// <summary>
    /// Chooses a spawn position and orbit radius for one formation, holding nearby obstacles as
    /// centre-relative offsets with a radius.
    /// </summary>
    private sealed class OrbitPlacer
    {
        private readonly FormationRecord _formation;
        private readonly Random _rng;
        private readonly List<(double, double, double, double)> _rocks;
        private readonly BaseSiteRecord _baseSite;
        public OrbitPlacer(FormationPirateSeeder owner, ulong universeSeed, FormationRecord formation, IReadOnlyList<RockRecord> systemRocks)
        {
            _rocks = new List<(double, double, double, double)>();
            _formation = formation;
            _rng = owner._rng;
            _baseSite = BaseSiteGenerator.BuildForFormation(universeSeed, formation);
            // A base site overrides everything else: no obstacles are collected and every recruit
            // orbits the site.
            if (_baseSite != null)
            {
                return;
            }
            if (formation.Kind == FormationKind.Cluster)
            {
                // Clusters get a 400 m solid core at the formation centre to keep orbits away from
                // it.
                _rocks.Add((0.0, 0.0, 0.0, 400.0));
            }
            double reach = formation.OuterRadiusM + 600.0;
            double reachSq = reach * reach;
            // Only rocks whose centres lie within reach of the formation centre are kept as
            // obstacles.
            for (int i = 0; i < systemRocks.Count; i++)
            {
                RockRecord rock = systemRocks[i];
                Vec3d offset = formation.Center.DeltaTo(in rock.Position);
                if (offset.LengthSquared <= reachSq)
                {
                    _rocks.Add((offset.X, offset.Y, offset.Z, systemRocks[i].RadiusM));
                }
            }
        }
        public (WorldPos Position, float? OrbitRadius) Next()
        {
            if (_baseSite != null)
            {
                // For a 200 m site the orbit radius falls between 350 m and 430 m.
                double orbitM = _baseSite.RadiusM + 150.0 + _rng.NextDouble() * 80.0;
                return (_baseSite.Position, (float)orbitM);
            }
            Vec3d best = default(Vec3d);
            double bestRadius = 0.0;
            double bestClearance = double.NegativeInfinity;
            // Keeps the candidate with the largest clearance; if every attempt stays under 40 m,
            // the best of the 24 is used anyway.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                Vec3d offset = RandomOffset();
                double radius = 60.0 + _rng.NextDouble() * 90.0;
                // With no obstacles the clearance is positive infinity, so the first candidate is
                // accepted.
                double clearance = Clearance(offset, radius);
                if (clearance > bestClearance)
                {
                    bestClearance = clearance;
                    best = offset;
                    bestRadius = radius;
                }
                if (clearance >= 40.0)
                {
                    break;
                }
            }
            // The chosen offset is relative to the formation centre and is turned into a world
            // position here.
            return (_formation.Center.Offset(ref best), (float)bestRadius);
        }
        private double Clearance(Vec3d centre, double orbitRadius)
        {
            double worst = double.PositiveInfinity;
            foreach (var rock in _rocks)
            {
                double dx = rock.Item1 - centre.X;
                double dy = rock.Item2 - centre.Y;
                double dz = rock.Item3 - centre.Z;
                // Gap between rock surface and orbit: a rock 500 m away with a 200 m radius and a
                // 100 m orbit leaves 200 m.
                double separation = Math.Sqrt(dx * dx + dy * dy + dz * dz) - rock.Item4 - orbitRadius;
                if (separation < worst)
                {
                    worst = separation;
                }
            }
            return worst;
        }
        private Vec3d RandomOffset()
        {
            double outer = _formation.OuterRadiusM;
            if (_formation.Kind == FormationKind.Belt || _formation.Kind == FormationKind.Ring)
            {
                // Belts and rings sample the radius uniformly between inner and outer radius.
                double radius = _formation.InnerRadiusM + _rng.NextDouble() * (outer - (double)_formation.InnerRadiusM);
                double angle = _rng.NextDouble() * 2.0 * Math.PI;
                // Height spans a quarter of the thickness either side of the plane, so a 400 m
                // thick ring gives heights within 100 m.
                double height = (_rng.NextDouble() - 0.5) * (double)_formation.ThicknessM * 0.5;
                return FormationPirateSeeder.OrbitPlacer.Rotate(in _formation.Orientation, new Vec3d(Math.Cos(angle) * radius, height, Math.Sin(angle) * radius));
            }
            double x;
            double y;
            double z;
            do
            {
                x = _rng.NextDouble() * 2.0 - 1.0;
                y = _rng.NextDouble() * 2.0 - 1.0;
                z = _rng.NextDouble() * 2.0 - 1.0;
            }
            while (x * x + y * y + z * z > 1.0);
            // The point is scaled to 60 % of the outer radius, so an outer radius of 1000 m keeps
            // spawns within 600 m of the centre.
            double scale = outer * SphereCentreShare;
            return new Vec3d(x * scale, y * scale, z * scale);
        }
        private static Vec3d Rotate(in Quatf q, Vec3d v)
        {
            // Rotates v by q as v + w·t + q×t with t = 2(q×v); the quaternion must be unit length
            // for this to preserve distances.
            double kx = 2.0 * ((double)q.Y * v.Z - (double)q.Z * v.Y);
            double ky = 2.0 * ((double)q.Z * v.X - (double)q.X * v.Z);
            double kz = 2.0 * ((double)q.X * v.Y - (double)q.Y * v.X);
            return new Vec3d(v.X + (double)q.W * kx + ((double)q.Y * kz - (double)q.Z * ky), v.Y + (double)q.W * ky + ((double)q.Z * kx - (double)q.X * kz), v.Z + (double)q.W * kz + ((double)q.X * ky - (double)q.Y * kx));
        }
    }
}
