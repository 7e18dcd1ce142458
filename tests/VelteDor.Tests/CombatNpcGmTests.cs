/*
 * Exercises combat, harvesting, NPC behaviour, event triggers and GM administration by wiring real
 * server services together in-process, without the UDP server. Tests that use item definitions
 * first call SeedCatalogue to put the test modules into the shared ItemDatabase, then
 * AddItemRowsAsync to add matching database rows, so both the in-memory catalogue and the database
 * know the test items. Pilot and SpawnNpc build a ready player session and a spawned NPC with
 * known stats, so each test's expected numbers can be traced from those values. Each test builds
 * its own registries and binds them to one another before calling the service under test.
 * Safe-zone centres are set through static calls, so every test that adds one clears it again
 * before going on.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Server.Services.Events;
using VelteDor.Server.Services.Events.Triggers;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using Xunit;
using DbItem = VelteDor.Data.Entities.ItemDefinition;

namespace VelteDor.Tests;

public class CombatNpcGmTests
{
    /// <summary>
    /// Item ids 900 to 903 are used for the test items; SeedCatalogue removes any catalogue entries
    /// that already use these ids before adding its own.
    /// </summary>
    private const int LaserId = 900;
    private const int CellId = 901;
    private const int DrillId = 902;
    private const int PulseId = 903;
    /// <summary>
    /// The sector that every session, NPC, structure and death report in these tests is placed in.
    /// </summary>
    private const int Sector = 1;

    /// <summary>Adds the test weapon, ammunition and drill to the process-wide item catalogue.</summary>
    private static void SeedCatalogue()
    {
        // Only the laser carries combat stats, at 40 damage per hit; the cell is plain ammunition,
        // and the drill is a module with harvest speed 5. The pulse weapon gets a database row in
        // AddItemRowsAsync but no catalogue entry here.
        var mine = new[]
        {
            new VelteDor.Shared.Items.ItemDefinition { Id = LaserId, Name = "Test Laser", Type = ItemType.Module,
                ModuleStats = new ModuleStats { BaseDamage = 40f, FireRate = 10f, ProjectileSpeed = 50f, ProjectileLifetime = 1f } },
            new VelteDor.Shared.Items.ItemDefinition { Id = CellId, Name = "Test Cell", Type = ItemType.Ammunition },
            new VelteDor.Shared.Items.ItemDefinition { Id = DrillId, Name = "Test Drill", Type = ItemType.Module,
                ModuleStats = new ModuleStats { HarvestSpeed = 5f } },
        };
        // Rebuilds the shared catalogue from every existing entry whose id is not one of these
        // three, plus the three test items. Calling this from several tests, or more than once,
        // therefore still leaves exactly one entry per id.
        var ids = mine.Select(i => i.Id).ToHashSet();
        ItemDatabase.Initialize(ItemDatabase.GetAll().Where(i => !ids.Contains(i.Id)).Concat(mine).ToList());
    }

    /// <summary>
    /// Adds database rows for the four test items and for ids 17 through 65 inclusive, which is 49
    /// rows named only by their number.
    /// </summary>
    private static async Task AddItemRowsAsync(TestDatabase tdb)
    {
        await using var db = tdb.CreateContext();
        // The pulse row lists a fire rate but no BaseDamage, which is what makes its hit deal
        // nothing in the first test.
        db.ItemDefinitions.AddRange(
            new DbItem { DefinitionId = LaserId, Name = "Test Laser", ModuleStatsJson = "{\"BaseDamage\":40,\"FireRate\":10}" },
            new DbItem { DefinitionId = CellId, Name = "Test Cell", Type = "Ammunition" },
            new DbItem { DefinitionId = DrillId, Name = "Test Drill", ModuleStatsJson = "{\"HarvestSpeed\":5}" },
            new DbItem { DefinitionId = PulseId, Name = "Test Pulse", Subtype = "BeamWeapon", ModuleStatsJson = "{\"FireRate\":10}" });
        for (int ore = 17; ore <= 65; ore++)
            db.ItemDefinitions.Add(new DbItem { DefinitionId = ore, Name = $"Element {ore}" });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Binds or creates a session on a loopback endpoint; each test passes a different port so each
    /// pilot gets its own session. The session is marked ready, given structure 100 of 100 and the
    /// given ship DNA.
    /// </summary>
    private static PlayerSession Pilot(SessionRegistry sessions, int playerId, Guid accountId, string dna, int port)
    {
        var s = sessions.BindOrCreate(new IPEndPoint(IPAddress.Loopback, port), $"Pilot{playerId}", Sector, accountId, playerId);
        s.IsReady = true;
        s.MaxStructure = s.CurrentStructure = 100f;
        s.ShipVisualDNA = dna;
        return s;
    }

    /// <summary>
    /// Spawns a "Raider" from template ENT9 with its structure maximum overridden to 50 and its
    /// shield maximum to 30, carrying the test cell as ammunition. Spawn's result is nullable; the
    /// tests expect a record every time.
    /// </summary>
    private static GmSpawnedEntityRecord SpawnNpc(GmSpawnedEntityRegistry entities, WorldPos at, string behavior = "Defensive", string dna = "")
    {
        var template = new EntityTemplateDto
        {
            EntityId = "ENT9", Name = "Raider", OverriddenStatsJson = "{\"structureMax\":50,\"shieldMax\":30}",
            Behavior = behavior, DnaTemplateJson = dna, AmmoInventory = [CellId],
        };
        return entities.Spawn(new GmEntitySpawnRequest { TemplateId = "ENT9", Position = at }, template, 0, Sector)!;
    }

    /// <summary>
    /// Traces the damage split of the 40-point laser against shield 30 and structure 50. The first
    /// hit empties the shield (30) and puts the remaining 10 into structure, leaving 40. The second
    /// hit takes structure from 40 to 0, which destroys the NPC.
    /// </summary>
    [Fact]
    public async Task WeaponFireTakesShieldThenStructureAndDestroysTheTargetOnce()
    {
        using var tdb = TestDatabase.Create();
        SeedCatalogue();
        await AddItemRowsAsync(tdb);
        var accountId = await tdb.AddAccountAsync(7, "gunner");
        // Puts 10 cells into the pilot's ship cargo. After two accepted shots, 8 must remain,
        // which shows that each accepted shot spends one unit and refused shots spend none.
        var inventory = new DbInventoryService(tdb.Factory);
        var cargo = await inventory.EnsureShipCargoAsync(accountId, 1, "Ship", 100);
        Assert.True((await inventory.AddItemAsync(accountId, cargo, CellId, 10, Guid.NewGuid(), "Test")).Success);

        var sessions = new SessionRegistry();
        var entities = new GmSpawnedEntityRegistry();
        var structures = new GmStructureRegistry();
        var feed = new EntityDeathFeed();
        var deaths = feed.Subscribe();
        // Destruction is wired in both directions. The entity registry reports NPC deaths to the
        // destruction handler, and the handler publishes them to the feed whose subscription the
        // test drains at the end.
        var destruction = new DestructionHandler(tdb.Factory, new DropTableManager(tdb.Factory), new SpawnManagerService(entities, structures));
        destruction.BindSpawnedEntities(entities);
        destruction.BindStructures(structures);
        destruction.BindDeathFeed(feed);
        entities.BindDestructionHandler((e, k, s) => destruction.OnGmSpawnedEntityDeath(e, k, s));
        var combat = new CombatDamageService();
        combat.BindCombatRegistries(sessions, structures, entities);
        combat.BindDestructionHandler(destruction);
        var actions = new ShipActionService(tdb.Factory);
        actions.BindInventory(inventory);
        actions.BindCombatRegistries(sessions, structures, entities);
        actions.BindCombatDamage(combat);

        // The laser's slot is first loaded with the drill, which is not ammunition, so the first
        // shot is refused with NoAmmo. The pulse slot holds a real cell, so its refusal comes from
        // the hit dealing nothing.
        var pilot = Pilot(sessions, 7, accountId, "Test Laser,0,0,0,0,0,0|Test Pulse,0,0,1,0,0,0", 5001);
        pilot.LoadedAmmoByModule["Test Laser|0"] = DrillId;
        pilot.LoadedAmmoByModule["Test Pulse|1"] = CellId;
        var npc = SpawnNpc(entities, WorldPos.FromMeters(0, 0, 100));
        // This local helper fires the named module at the NPC, always naming the cell as the
        // ammunition and passing the given tick number.
        ShipActionResult Fire(uint id, int tick, string module = "Test Laser") => actions.ProcessRequest(pilot, new ShipActionRequest
        {
            RequestId = id, Action = ShipActionType.WeaponFire, ModuleName = module,
            TargetEntityId = npc.EntityId, AmmoDefinitionId = CellId,
        }, tick, 30);

        // A refused shot spends nothing: with no accepted ammunition loaded, or with a hit that deals no damage.
        Assert.Equal(ShipActionError.NoAmmo, Fire(101, 5).Error);
        Assert.Equal(ShipActionError.InvalidAction, Fire(102, 5, "Test Pulse").Error);
        // This is checked before any accepted shot, so the starting energy of 1000 must still be
        // untouched after the two refusals.
        Assert.Equal(1000f, pilot.CurrentEnergy);
        pilot.LoadedAmmoByModule["Test Laser|0"] = CellId;

        // A 10 m safe zone centred on the NPC makes the shot fail with InSafeZone. The centre is
        // cleared at once, because it is static and would otherwise block the shots that follow.
        CombatSafeZone.AddCenter(npc.Position, 10.0);
        Assert.Equal(ShipActionError.InSafeZone, Fire(100, 5).Error);
        CombatSafeZone.ClearCenters();

        var first = Fire(1, 10);
        Assert.True(first.Success, first.Error.ToString());
        Assert.Equal(0f, first.TargetShieldCurrent);
        Assert.Equal(40f, first.TargetStructureCurrent);

        var second = Fire(2, 20);
        Assert.True(second.TargetDestroyed);
        Assert.Equal(0f, second.TargetStructureCurrent);
        // Once destroyed, the NPC is gone from the registry, so a third shot fails and the death
        // feed holds exactly one report.
        Assert.False(entities.TryGet(npc.EntityId, out _));
        Assert.False(Fire(3, 30).Success);
        Assert.Single(deaths.Drain());

        await using var db = tdb.CreateContext();
        // The sum covers every cell stack in the cargo: 10 added minus the 2 accepted shots gives
        // 8.
        Assert.Equal(8, await db.InventoryStacks.Where(s => s.StorageId == cargo && s.DefinitionId == CellId).SumAsync(s => s.Units));
    }

    [Fact]
    public void AShotAtAnNpcIsDrawnToTheNpc()
    {
        var sessions = new SessionRegistry();
        var entities = new GmSpawnedEntityRegistry();
        var shots = new WeaponShotBroadcastService();
        byte[]? sent = null;
        shots.BindSessions(sessions);
        // The broadcast delegate keeps the last encoded packet and completes at once; nothing goes
        // over a socket.
        shots.BindBroadcast((_, bytes) => { sent = bytes; return Task.CompletedTask; });
        shots.BindTargets(new GmStructureRegistry(), entities);
        var pilot = Pilot(sessions, 11, Guid.NewGuid(), "Test Laser,0,0,0,0,0,0", 5005);
        var npc = SpawnNpc(entities, WorldPos.FromMeters(0, 0, 120));

        shots.BroadcastShots(pilot, npc.EntityId, CellId, [0], []);

        Assert.True(PacketCodec.TryDecode(sent!, out _, out object message));
        Assert.True(((WeaponShotBroadcast)message).TargetPosition.DistanceTo(npc.Position) < 1e-3);
    }

    [Fact]
    public void RocketHomesOnItsTargetAndDetonatesThere()
    {
        var sessions = new SessionRegistry();
        var entities = new GmSpawnedEntityRegistry();
        var structures = new GmStructureRegistry();
        var combat = new CombatDamageService();
        combat.BindCombatRegistries(sessions, structures, entities);
        var rockets = new RocketProjectileService();
        rockets.BindCombatRegistries(sessions, structures, entities);
        rockets.BindCombatDamage(combat);

        var pilot = Pilot(sessions, 8, Guid.NewGuid(), string.Empty, 5002);
        // Launched sideways: the rocket has to turn onto a target 150 m ahead.
        var npc = SpawnNpc(entities, WorldPos.FromMeters(0, 0, 150));
        var ammo = new ModuleStats { ProjectileSpeed = 200f, ProjectileLifetime = 5f, BaseDamage = 60f, EffectRadius = 10f };
        // Launched from the pilot's own position heading along +X, while the NPC lies 150 m along
        // +Z.
        rockets.Launch(pilot, ammo, "Test Rocket", CellId, npc.EntityId, pilot.WorldPosition, new Vec3f(1f, 0f, 0f));

        int ticks = 0;
        // Stops as soon as no rocket is live, so the tick count records how long the flight took.
        while (rockets.LiveCount > 0 && ticks < 30 * 5)
        {
            rockets.Tick(1f / 30f);
            ticks++;
        }

        Assert.Equal(0, rockets.LiveCount);
        Assert.True(ticks < 30 * 4, $"rocket flew {ticks} ticks");
        Assert.Equal(0f, npc.ShieldCurrent);
        Assert.True(npc.StructureCurrent < 50f);
        Assert.True(pilot.CurrentStructure == 100f);
    }

    [Fact]
    public async Task HarvestingAnAsteroidPutsOreIntoShipCargo()
    {
        using var tdb = TestDatabase.Create();
        SeedCatalogue();
        await AddItemRowsAsync(tdb);
        var accountId = await tdb.AddAccountAsync(9, "miner");
        var inventory = new DbInventoryService(tdb.Factory);
        var harvest = new AsteroidHarvestService();
        var actions = new ShipActionService(tdb.Factory);
        actions.BindInventory(inventory);
        actions.BindAsteroidHarvest(harvest);

        var sessions = new SessionRegistry();
        var pilot = Pilot(sessions, 9, accountId, "Test Drill,0,0,0,0,0,0", 5003);
        // The asteroid is registered under the same seed the pilot's session carries, 4242, and
        // sits 60 m from the origin.
        pilot.SectorSeed = 4242;
        harvest.UpsertAsteroid(4242, new AsteroidData { Id = 42, Position = WorldPos.FromMeters(0, 0, 60), Scale = 1f });

        var result = actions.ProcessRequest(pilot, new ShipActionRequest
        {
            RequestId = 1, Action = ShipActionType.Harvest, ModuleName = "Test Drill",
            TargetEntityId = AsteroidEntityIds.ToEntityId(42),
        }, 10, 30);

        Assert.True(result.Success, result.Error.ToString());
        Assert.Equal(5f, result.DamageDealt);
        var cargo = await inventory.GetShipCargoStorageIdAsync(accountId, 1);
        await using var db = tdb.CreateContext();
        var ore = await db.InventoryStacks.SingleAsync(s => s.StorageId == cargo);
        Assert.True(HarvestConstants.IsBetaAsteroidMaterialId(ore.DefinitionId));
        Assert.Equal(5, ore.Units);
    }

    [Fact]
    public void AggressiveNpcClosesOnAndFiresAtAPlayerThenStandsDownWhenNoneIsNear()
    {
        SeedCatalogue();
        var sessions = new SessionRegistry();
        var entities = new GmSpawnedEntityRegistry();
        var notify = new CombatNotifyService();
        var shots = new WeaponShotBroadcastService();
        var ai = new NpcAiService(entities, sessions);
        ai.BindCombat(notify, shots, null);

        var player = Pilot(sessions, 10, Guid.NewGuid(), string.Empty, 5004);
        player.WorldPosition = WorldPos.FromMeters(0, 0, 100);
        var npc = SpawnNpc(entities, WorldPos.FromMeters(0, 0, 0), "Aggressive", "Test Laser,0,0,0,0,0,0");
        ai.AttachBehavior(npc.EntityId, npc.Behavior, npc.CombatStyle);

        // Ticks at the game loop's rate: decisions are paced by the wall clock. Inside a safe zone it holds its fire.
        CombatSafeZone.AddCenter(player.WorldPosition, 500.0);
        // Each pass ticks once and then sleeps 33 ms, until three seconds of real time have
        // passed.
        for (var calm = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < calm; Thread.Sleep(33))
            ai.Tick(1f / 30f);
        CombatSafeZone.ClearCenters();
        Assert.Equal((0, 100f), (npc.WeaponFireSeq, player.CurrentStructure));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (npc.WeaponFireSeq == 0 && DateTime.UtcNow < deadline)
        {
            ai.Tick(1f / 30f);
            Thread.Sleep(33);
        }

        Assert.True(npc.WeaponFireSeq > 0);
        Assert.True(npc.Position.DistanceTo(player.WorldPosition) <= 50.0 + 1e-3);
        Assert.True(player.CurrentStructure < 100f);
        Assert.Equal(player.PlayerId, ai.GetEngagementInfo(npc.EntityId).TargetPlayerId);

        // The player is moved 5000 m away, and the 300 ms wait lets the next paced decision see no
        // player nearby. The shot counter is read after that one tick; 30 further ticks must leave
        // it unchanged, and the AI must no longer be in control of the NPC.
        player.WorldPosition = WorldPos.FromMeters(0, 0, 5000);
        Thread.Sleep(300);
        ai.Tick(1f / 30f);
        byte seq = npc.WeaponFireSeq;
        for (int i = 0; i < 30; i++)
            ai.Tick(1f / 30f);
        Assert.False(ai.IsInControl(npc.EntityId));
        Assert.Equal(seq, npc.WeaponFireSeq);
    }

    [Fact]
    public async Task ShootingTriggerSpawnsAPatrollingNpc()
    {
        using var tdb = TestDatabase.Create();
        var admin = new GmDropDestructionAdminService(tdb.Factory);
        Assert.True((await admin.SaveEntityTemplateAsync(new EntityTemplateDto { EntityId = "ENT000001", Name = "Pirate" })).Success);
        var sessions = new SessionRegistry();
        var entities = new GmSpawnedEntityRegistry();
        var spawn = new SpawnManagerService(entities, new GmStructureRegistry());
        var patrols = new SpawnTriggerService(entities, sessions, null, spawn);
        // GameEventRegistry.Build is given nulls and delegates that do nothing for the
        // dependencies this test does not exercise.
        var events = new GameEventService(GameEventRegistry.Build(sessions, entities, admin, spawn, patrols, null, null,
            new EntityDeathFeed(), (_, _, _) => Task.CompletedTask, _ => Task.CompletedTask));

        var pilot = Pilot(sessions, 11, Guid.NewGuid(), string.Empty, 5005);
        pilot.WorldPosition = WorldPos.FromMeters(1000, 0, 0);
        var response = await events.HandleClientTriggerAsync(pilot, new SpawnTriggerFiredRequest { TriggerId = "Shooting" });

        Assert.True(response.Success);
        Assert.True(entities.TryGet(response.SpawnedEntityId, out var npc));
        Assert.InRange(npc.Position.DistanceTo(pilot.WorldPosition), 100.0, 260.0);
        var start = npc.Position;
        for (int i = 0; i < 30; i++)
            patrols.Tick(1f / 30f);
        Assert.True(npc.Position.DistanceTo(start) > 0.1);
        Assert.Equal("Trigger on cooldown.", (await events.HandleClientTriggerAsync(pilot, new SpawnTriggerFiredRequest { TriggerId = "Shooting" })).Error);
    }

    /// <summary>
    /// A test effect that records each context it is run with and always reports success.
    /// </summary>
    private sealed class RecordingEffect : IGameEventEffect
    {
        public List<GameEventContext> Fired { get; } = new();

        public Task<GameEventEffectResult> ExecuteAsync(GameEventContext context)
        {
            Fired.Add(context);
            return Task.FromResult(GameEventEffectResult.Ok());
        }
    }

    [Fact]
    public async Task EntityDeathEventFiresItsEffectForTheKillerOfTheWatchedTemplate()
    {
        var sessions = new SessionRegistry();
        var killer = Pilot(sessions, 12, Guid.NewGuid(), string.Empty, 5006);
        var feed = new EntityDeathFeed();
        var effect = new RecordingEffect();
        var events = new GameEventService(new List<GameEventDefinition>
        {
            new() { EventId = "EntityDeath.Test", Trigger = new EntityDeathTrigger(feed, sessions, "ENT000001"), Effect = effect },
        });

        feed.Publish(new EntityDeathReport("ENT000002", 2_000_001, WorldPos.FromMeters(0, 0, 0), Sector, killer.PlayerId));
        feed.Publish(new EntityDeathReport("ENT000001", 2_000_002, WorldPos.FromMeters(5, 0, 0), Sector, killer.PlayerId));
        await events.TickAsync(DateTime.UtcNow);
        await events.TickAsync(DateTime.UtcNow);

        var fired = Assert.Single(effect.Fired);
        Assert.Same(killer, fired.Session);
        Assert.Equal(5.0, fired.Anchor.DistanceTo(WorldPos.FromMeters(0, 0, 0)), 3);
    }

    [Fact]
    public async Task GmFindsAnAccountByPartOfItsNameAndBanRevokesItsSessions()
    {
        using var tdb = TestDatabase.Create();
        var target = await tdb.AddAccountAsync(21, "CaptainNemo");
        await tdb.AddAccountAsync(22, "Ishmael");
        await using (var db = tdb.CreateContext())
        {
            db.AuthSessions.Add(new AuthSession { SessionId = Guid.NewGuid(), AccountId = target, RefreshTokenHash = "h",
                CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddDays(1) });
            await db.SaveChangesAsync();
        }
        var sessions = new SessionRegistry();
        var online = Pilot(sessions, 21, target, string.Empty, 5007);
        var kicked = new List<PlayerSession>();
        // The kick callback only records which session it was asked to disconnect.
        var admin = new GmUserAdminService(tdb.Factory, sessions, (s, _, _) => kicked.Add(s));
        // The GM session is built directly, not bound in the registry; it carries the GameMaster
        // role and its own account.
        var gm = new PlayerSession { AccountId = await tdb.AddAccountAsync(23, "Warden"), PlayerId = 23, Role = UserRole.GameMaster };

        var found = await admin.SearchAsync(gm, "nem");
        var hit = Assert.Single(found.Results);
        Assert.Equal(target, hit.AccountId);
        Assert.True(hit.IsOnline);
        Assert.True((await admin.SearchAsync(new PlayerSession { Role = UserRole.Player }, "nem")).Denied);

        var ban = await admin.ExecuteActionAsync(gm, new GmUserActionRequest { Action = GmUserActionType.Ban, TargetAccountId = target, Reason = "griefing" });
        Assert.True(ban.Success, ban.Error);
        await using var check = tdb.CreateContext();
        Assert.Equal(AccountStatus.Banned, (await check.Accounts.SingleAsync(a => a.AccountId == target)).Status);
        Assert.All(await check.AuthSessions.Where(s => s.AccountId == target).ToListAsync(), s => Assert.NotNull(s.RevokedAt));
        Assert.Single(await check.BanRecords.Where(b => b.TargetAccountId == target).ToListAsync());
        Assert.Same(online, Assert.Single(kicked));
    }

    [Fact]
    public async Task GmStructureSpawnedPersistsAndReloads()
    {
        using var tdb = TestDatabase.Create();
        var registry = new GmStructureRegistry(new WorldStructureRepository(tdb.Factory));
        var record = registry.Spawn(new GmStructureSpawnRequest
        {
            PrefabName = "Practice Target Red", Position = WorldPos.FromMeters(12, 34, 56), StructureHp = 250f, ShieldHp = 20f,
        }, 5, Sector)!;

        // The write to storage is not awaited by Spawn, so the test polls every 50 ms, for up to
        // 10 s, until a structure row appears.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            await using var db = tdb.CreateContext();
            if (await db.WorldStructures.AnyAsync())
                break;
            await Task.Delay(50);
        }

        // A second registry on the same database shows that the record came from storage, not from
        // the first registry's memory.
        var reloaded = new GmStructureRegistry(new WorldStructureRepository(tdb.Factory));
        await reloaded.LoadFromDatabaseAsync();
        Assert.True(reloaded.TryGet(record.EntityId, out var back));
        Assert.Equal("Practice Target Red", back!.PrefabName);
        Assert.Equal(250f, back.StructureMax);
        Assert.True(back.Position.DistanceTo(WorldPos.FromMeters(12, 34, 56)) < 0.01);
    }

    [Fact]
    public async Task GmDropTableIsSavedAndReadBack()
    {
        using var tdb = TestDatabase.Create();
        await using (var db = tdb.CreateContext())
        {
            db.ItemDefinitions.Add(new DbItem { DefinitionId = 17, Name = "Iron" });
            await db.SaveChangesAsync();
        }
        var admin = new GmDropDestructionAdminService(tdb.Factory);

        var saved = await admin.SaveDropTableAsync(new DropTableDto
        {
            DropTableId = "DT0001", Description = "Pirate loot", RollCount = 2,
            Entries = [new DropTableEntryDto { ItemId = 17, DropChance = 50f, MinQuantity = 1, MaxQuantity = 3 }],
        });
        Assert.True(saved.Success, saved.Error);
        Assert.False((await admin.SaveDropTableAsync(new DropTableDto { DropTableId = "DT0002", Description = "x",
            Entries = [new DropTableEntryDto { ItemId = 999, DropChance = 1f }] })).Success);

        var table = Assert.Single((await admin.GetDropTablesAsync()).Tables);
        Assert.Equal("Pirate loot", table.Description);
        Assert.Equal(2, table.RollCount);
        var entry = Assert.Single(table.Entries);
        Assert.Equal((17, 50f, 1, 3), (entry.ItemId, entry.DropChance, entry.MinQuantity, entry.MaxQuantity));
    }
}
