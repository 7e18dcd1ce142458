/*
 * Handles the aftermath of a player ship, GM structure or GM-spawned entity being destroyed. Each
 * public death entry point sets a per-object flag under that object's lock so the pipeline starts
 * only once, then starts an async pipeline without awaiting it. The pipeline rolls loot through
 * DropTableManager and drops it via SpawnManagerService, then finalizes the object. Most
 * collaborators are attached after construction through the Bind* methods and are null-checked
 * wherever used. Loot boxes are later removed by TryDestroyEmptyLootBox once emptied, or by
 * TickCleanup once expired.
 */
using VelteDor.Data;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Server.Services.Events;
using VelteDor.Server.World;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Server.Services;

/// <summary>
/// State of a destroyed player's ship taken at death. Modules is the list later consumed by module
/// survival rolls.
/// </summary>
public sealed class PlayerDestructionSnapshot
{
    public string ShipVisualDna { get; init; } = string.Empty;
    public long CapturedAtUtcMs { get; init; }
    public Vec3f Position { get; init; }
    public List<ShipModuleData> Modules { get; } = [];
}

public sealed class DestructionHandler
{
    /// <summary>
    /// Shared RNG used for the cargo and module survival rolls.
    /// </summary>
    private readonly System.Random _rng = System.Random.Shared;
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly DropTableManager _dropTables;
    private readonly SpawnManagerService _spawnManager;

    /// <summary>
    /// Optional collaborators, set through the Bind* methods. Each use is null-checked, so an
    /// unbound service just skips its step.
    /// </summary>
    private IInventoryService? _inventory;
    private GmStructureRegistry? _structures;
    private GmSpawnedEntityRegistry? _spawnedEntities;
    private PlayerStateRepository? _playerState;
    private PlayerDestructionService? _playerDestruction;
    private SessionRegistry? _sessions;
    private AccountShipService? _accountShipService;
    private ShipStatsService? _shipStats;
    private EntityDeathFeed? _deathFeed;

    public DestructionHandler(
        IDbContextFactory<GameAuthDbContext> dbFactory,
        DropTableManager dropTables,
        SpawnManagerService spawnManager)
    {
        _dbFactory = dbFactory;
        _dropTables = dropTables;
        _spawnManager = spawnManager;

        // The player-state repository is built here rather than bound, and stays null when no
        // factory is given.
        if (dbFactory is not null)
            _playerState = new PlayerStateRepository(dbFactory);
    }

    /// <summary>World loot container registry — owned by <see cref="SpawnManagerService"/>.</summary>
    public ActiveLootBoxRegistry LootBoxes => _spawnManager.LootBoxes;

    public void BindInventory(IInventoryService inventory) => _inventory = inventory;
    public void BindStructures(GmStructureRegistry structures) => _structures = structures;
    public void BindSpawnedEntities(GmSpawnedEntityRegistry spawnedEntities) => _spawnedEntities = spawnedEntities;
    public void BindPlayerDestruction(PlayerDestructionService playerDestruction) => _playerDestruction = playerDestruction;
    public void BindSessions(SessionRegistry sessions) => _sessions = sessions;
    public void BindAccountShipService(AccountShipService accountShipService) => _accountShipService = accountShipService;
    public void BindShipStats(ShipStatsService shipStats) => _shipStats = shipStats;
    public void BindDeathFeed(EntityDeathFeed deathFeed) => _deathFeed = deathFeed;

    /// <summary>
    /// Check-and-set of IsDestroyed under DeathLock makes concurrent or repeated death reports run
    /// the pipeline at most once. The flag is not reset here. The returned task is discarded, so
    /// callers never wait on database work; the pipeline catches its own exceptions.
    /// </summary>
    public void OnPlayerDeath(PlayerSession victim, PlayerSession? killer)
    {
        if (victim is null) return;

        lock (victim.DeathLock)
        {
            if (victim.IsDestroyed) return;
            victim.IsDestroyed = true;
        }

        _ = ExecutePlayerDestructionAsync(victim, killer);
    }

    /// <summary>
    /// Same once-only guard as OnPlayerDeath, using the structure's own lock and flag.
    /// </summary>
    public void OnStructureDeath(GmStructureRecord structure, int killerPlayerId, int sectorId)
    {
        if (structure is null) return;

        lock (structure.DestructionLock)
        {
            if (structure.IsDestructionProcessed) return;
            structure.IsDestructionProcessed = true;
        }

        _ = ExecuteStructureDestructionAsync(structure, killerPlayerId, sectorId);
    }

    /// <summary>
    /// Same once-only guard, for GM-spawned entities.
    /// </summary>
    public void OnGmSpawnedEntityDeath(GmSpawnedEntityRecord entity, int killerPlayerId, int sectorId)
    {
        if (entity is null) return;

        lock (entity.DestructionLock)
        {
            if (entity.IsDestructionProcessed) return;
            entity.IsDestructionProcessed = true;
        }

        _ = ExecuteGmSpawnedEntityDestructionAsync(entity, killerPlayerId, sectorId);
    }

    /// <summary>
    /// Order matters: the snapshot and loot roll read the ship before the ship is replaced or
    /// stripped. TryHandleDestruction runs on both the success and error paths, so the player's
    /// destruction is handled even when loot or ship work throws.
    /// </summary>
    private async Task ExecutePlayerDestructionAsync(PlayerSession victim, PlayerSession? killer)
    {
        try
        {
            var snapshot = BuildPlayerSnapshot(victim);
            var loot = await RollPlayerScavengeLootAsync(victim, snapshot);
            // A loot box is spawned only when loot survived and the structure registry is bound,
            // even though the spawn itself goes through the spawn manager.
            if (loot.Count > 0 && _structures is not null)
            {
                SpawnLootBox(victim.WorldPosition, victim.CurrentSectorId,
                    killerPlayerId: killer?.PlayerId ?? 0, contents: loot);
            }

            // Accounts with a ship service lose the active ship and get a replacement. Otherwise
            // the current ship keeps its name but is stripped of modules.
            if (_accountShipService is not null && victim.AccountId != Guid.Empty)
            {
                // A non-positive active ship id falls back to ship 1.
                var shipId = victim.ActiveShipId > 0 ? victim.ActiveShipId : 1;
                var (ok, replacementId, replacementDna) =
                    await _accountShipService.DestroyActiveShipOnDeathAsync(victim.AccountId, shipId);
                if (ok)
                {
                    victim.ActiveShipId = replacementId;
                    victim.ShipVisualDNA = replacementDna;
                    await ApplyReplacementShipStatsAsync(victim, replacementDna);
                    _playerDestruction?.PushShipVisualsToPlayer(victim);
                }
            }
            else
            {
                await ApplyPostScavengePlayerStateAsync(victim, snapshot.Modules);
            }

            _playerDestruction?.TryHandleDestruction(victim);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DestructionHandler] Player pipeline error for {victim.PlayerName}: {ex.Message}");
            _playerDestruction?.TryHandleDestruction(victim);
        }
    }

    /// <summary>
    /// The drop table is found by the structure's prefab name. A structure with no binding drops
    /// nothing but is still finalized, on both the normal and error paths.
    /// </summary>
    private async Task ExecuteStructureDestructionAsync(
        GmStructureRecord structure, int killerPlayerId, int sectorId)
    {
        try
        {
            var loot = new List<LootItemStack>();
            if (_dropTables is not null && _dropTables.TryResolveDropTableForEntityName(
                    structure.PrefabName, out var dtId))
            {
                loot = _dropTables.RollDropTable(dtId, DropExecutionMode.Loot);
            }

            if (loot.Count > 0 && _structures is not null)
            {
                SpawnLootBox(structure.Position, sectorId, killerPlayerId, loot);
            }

            _structures?.FinalizeDestroyedStructure(structure.EntityId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DestructionHandler] Structure pipeline error id={structure.EntityId}: {ex.Message}");
            _structures?.FinalizeDestroyedStructure(structure.EntityId);
        }
    }

    /// <summary>
    /// Unlike structures, the drop table id is carried on the entity record itself.
    /// </summary>
    private async Task ExecuteGmSpawnedEntityDestructionAsync(
        GmSpawnedEntityRecord entity, int killerPlayerId, int sectorId)
    {
        try
        {
            var loot = new List<LootItemStack>();
            if (_dropTables is not null && !string.IsNullOrWhiteSpace(entity.DropTableId))
            {
                loot = _dropTables.RollDropTable(entity.DropTableId, DropExecutionMode.Loot);
            }

            if (loot.Count > 0 && _structures is not null)
            {
                SpawnLootBox(entity.Position, sectorId, killerPlayerId, loot);
            }

            _spawnedEntities?.FinalizeDestroyedEntity(entity.EntityId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DestructionHandler] GM entity pipeline error id={entity.EntityId}: {ex.Message}");
            _spawnedEntities?.FinalizeDestroyedEntity(entity.EntityId);
        }

        // Published after the try/catch, so the death report goes out even when the loot step
        // failed. A null TemplateId is sent as an empty string.
        _deathFeed?.Publish(new EntityDeathReport(
            entity.TemplateId ?? string.Empty,
            entity.EntityId,
            entity.Position,
            sectorId,
            killerPlayerId));

        await Task.CompletedTask;
    }

    /// <summary>
    /// Modules are decoded from the ship's visual DNA string. A null DNA is treated as empty, and a
    /// null decode result leaves Modules empty.
    /// </summary>
    private PlayerDestructionSnapshot BuildPlayerSnapshot(PlayerSession victim)
    {
        var modules = ShipVisualDNA.DecodeModules(victim.ShipVisualDNA ?? string.Empty);
        var snapshot = new PlayerDestructionSnapshot
        {
            ShipVisualDna = victim.ShipVisualDNA ?? string.Empty,
            CapturedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Position = victim.Position
        };
        if (modules is not null)
            snapshot.Modules.AddRange(modules);
        return snapshot;
    }

    /// <summary>
    /// Returns nothing unless drop tables, inventory and a real account are all present. Otherwise
    /// it combines cargo survivors with module survivors and merges them, so identical items become
    /// shared, stack-limited stacks.
    /// </summary>
    private async Task<List<LootItemStack>> RollPlayerScavengeLootAsync(
        PlayerSession victim, PlayerDestructionSnapshot snapshot)
    {
        var loot = new List<LootItemStack>();
        if (_dropTables is null || _inventory is null || victim.AccountId == Guid.Empty)
            return loot;

        var cargoStorageId = await _inventory.GetShipCargoStorageIdAsync(victim.AccountId, victim.ActiveShipId);
        if (cargoStorageId.HasValue)
        {
            loot.AddRange(await RollCargoStacksAsync(victim.AccountId, cargoStorageId.Value));
        }

        loot.AddRange(RollModuleSurvival(snapshot.Modules));
        return _dropTables.MergeStacks(loot);
    }

    /// <summary>
    /// Every positive-unit stack in the ship's cargo storage is removed from the inventory, whether
    /// it survives or not. Survivors are copied into the returned list before their removal.
    /// </summary>
    private async Task<List<LootItemStack>> RollCargoStacksAsync(Guid accountId, Guid cargoStorageId)
    {
        var surviving = new List<LootItemStack>();
        if (_inventory is null || _dropTables is null) return surviving;

        var inventory = await _inventory.GetInventoryAsync(accountId);
        var cargoStacks = inventory
            .Where(s => s.StorageId == cargoStorageId && s.Units > 0)
            .ToList();
        if (cargoStacks.Count == 0) return surviving;

        // One survival chance is shared by all cargo stacks. It comes from total combustible power
        // and total volume, for example 10 units with power 3 and volume 2 give 30 and 20. Stacks
        // without metadata add nothing to these totals but are still rolled.
        var totalCombustiblePower = 0;
        float totalVolumeMass = 0;
        foreach (var stack in cargoStacks)
        {
            if (!_dropTables.TryGetItemMetadata(stack.DefinitionId, out var meta)) continue;
            totalCombustiblePower += meta.CombustiblePower * stack.Units;
            totalVolumeMass += meta.VolumePerUnit * stack.Units;
        }

        float survivalChance = CargoSurvivalCalculator.CalculateCargoSurvivalChance(totalCombustiblePower, totalVolumeMass);
        foreach (var stack in cargoStacks)
        {
            // Each stack is rolled on its own and survives whole or not at all.
            if (!CargoSurvivalCalculator.RollSurvives(survivalChance, _rng))
            {
                await _inventory.ConsumeStackByIdAsync(
                    accountId, stack.StackId, stack.Units,
                    Guid.NewGuid(), "DestructionSystem");
                continue;
            }

            surviving.Add(new LootItemStack
            {
                DefinitionId = stack.DefinitionId,
                Units = stack.Units,
                MetaTag = stack.MetaTag ?? string.Empty,
                CustomData = stack.CustomData ?? string.Empty
            });

            await _inventory.ConsumeStackByIdAsync(
                accountId, stack.StackId, stack.Units,
                Guid.NewGuid(), "DestructionSystem");
        }

        return surviving;
    }

    /// <summary>
    /// Metadata looked up by prefab name supplies both the survival chance and the item id. Without
    /// it, the id comes from ItemDatabase and the chance stays 0. A module whose id can't be
    /// resolved gives nothing even if its roll succeeds.
    /// </summary>
    private List<LootItemStack> RollModuleSurvival(List<ShipModuleData> modules)
    {
        var surviving = new List<LootItemStack>();
        foreach (var module in modules)
        {
            if (string.IsNullOrWhiteSpace(module.PrefabName)) continue;

            byte survivalChance = 0;
            int definitionId = 0;

            if (_dropTables is not null && _dropTables.TryGetItemMetadataByName(module.PrefabName, out var meta))
            {
                survivalChance = meta.SurvivalChance;
                definitionId = meta.DefinitionId;
            }
            else
            {
                var def = ItemDatabase.GetItemByName(module.PrefabName);
                if (def is not null)
                    definitionId = def.Id;
            }

            if (!CargoSurvivalCalculator.RollSurvives(survivalChance, _rng)) continue;
            if (definitionId <= 0) continue;

            // EnforceStackLimits with one unit yields a single stack. The inline stack is used
            // only when drop tables are unbound.
            surviving.AddRange(_dropTables?.EnforceStackLimits(definitionId, 1)
                ?? [new LootItemStack { DefinitionId = definitionId, Units = 1 }]);
        }

        // Empties the caller's list, which is the snapshot's Modules. That is why
        // ApplyPostScavengePlayerStateAsync later receives an empty module list.
        modules.Clear();
        return surviving;
    }

    /// <summary>
    /// Updates the session first, saves the new DNA only for a real account, then pushes the
    /// visuals to the player.
    /// </summary>
    private async Task ApplyPostScavengePlayerStateAsync(
        PlayerSession victim, List<ShipModuleData> strippedModules)
    {
        _ = ShipVisualDNA.DecodeModules(victim.ShipVisualDNA ?? string.Empty);
        var shipName = ShipVisualDNA.GetShipName(victim.ShipVisualDNA);
        // The ship is re-encoded with its name but without the modules cleared earlier.
        var stripped = ShipVisualDNA.Encode(strippedModules, shipName);

        victim.ShipVisualDNA = stripped;
        if (_playerState is not null && victim.AccountId != Guid.Empty)
            await _playerState.SaveShipVisualsAsync(victim.AccountId, stripped);
        _playerDestruction?.PushShipVisualsToPlayer(victim);
    }

    /// <summary>
    /// Stats are recomputed for the replacement ship without persisting them. Maximums are copied
    /// onto the session, while current structure, shield and energy are set to zero.
    /// </summary>
    private async Task ApplyReplacementShipStatsAsync(PlayerSession victim, string dna)
    {
        if (_shipStats is null || victim.AccountId == Guid.Empty) return;
        var stats = await _shipStats.UpdateStatsAsync(victim.AccountId, dna, persist: false);
        if (stats is null) return;

        victim.MaxStructure = stats.MaxStructure;
        victim.MaxShield = stats.MaxShield;
        victim.EnergyCapacity = stats.EnergyCapacity;
        victim.Thermal_Capacity = stats.Thermal_Capacity;
        victim.CurrentStructure = 0f;
        victim.CurrentShield = 0f;
        victim.CurrentEnergy = 0f;
    }

    private void SpawnLootBox(WorldPos destroyedPosition, int sectorId, int killerPlayerId, List<LootItemStack> contents)
    {
        _spawnManager.SpawnLootBox(destroyedPosition, sectorId, killerPlayerId, contents);
    }

    /// <summary>
    /// Returns false if the box is already marked destroyed or any content still has units.
    /// Otherwise the flag is set under the lock so a concurrent caller can't also destroy it. It
    /// also returns false when the registry no longer holds the box, and in that case the structure
    /// is not finalized here.
    /// </summary>
    public bool TryDestroyEmptyLootBox(ActiveLootBoxRecord box)
    {
        lock (box.LockObject)
        {
            if (box.IsDestroyed) return false;
            if (box.Contents.Any(c => c.Units > 0)) return false;
            box.IsDestroyed = true;
        }

        if (!_spawnManager.LootBoxes.Remove(box.LootBoxId, out _)) return false;
        _structures?.FinalizeDestroyedStructure(box.StructureEntityId);
        Console.WriteLine($"[DestructionHandler] LootBox destroyed (empty) id={box.StructureEntityId}");
        return true;
    }

    /// <summary>
    /// A box expires once the current Unix time in milliseconds reaches its ExpirationTimestampMs.
    /// Interaction-locked boxes are skipped even when expired.
    /// </summary>
    public void TickCleanup(DateTime utcNow)
    {
        var nowMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
        // Iterating a copied list allows removal from the registry during the loop. A successful
        // Remove gates finalization, so a box already taken by TryDestroyEmptyLootBox is not
        // finalized twice.
        foreach (var box in _spawnManager.LootBoxes.GetAll().ToList())
        {
            if (box.InteractionLocked) continue;
            if (nowMs < box.ExpirationTimestampMs) continue;
            if (_spawnManager.LootBoxes.Remove(box.LootBoxId, out _))
                _structures?.FinalizeDestroyedStructure(box.StructureEntityId);
        }
    }
}
