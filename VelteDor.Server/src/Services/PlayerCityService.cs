using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Player cities (gravitational-anchor model): deploys the anchor, keeps the city grid settled with
/// the Shared city rules (CityEconomy, CityPower, CityWater, CityDevices), charges and refunds the
/// building materials of placed devices from the active ship's cargo, and serves the city list the
/// visitor and presence ticks read.
/// </summary>
public sealed class PlayerCityService
{
    /// <summary>What deploying a Gravitational Anchor takes from the ship's cargo, by item name.</summary>
    public static readonly KeyValuePair<string, int>[] AnchorCost =
    {
        new("Iron", 100),
        new("Titanium", 40),
        new("Silicon", 20),
    };

    /// <summary>A new city's DNA: the anchor alone, at the city origin.</summary>
    public static readonly string FoundingDna = CityPower.AnchorName + ",0,0,0,0,0,0";

    private readonly IDbContextFactory<GameAuthDbContext>? _dbFactory;
    private readonly IInventoryService? _inventory;

    // GetAllCitiesAsync runs every 2 s (visitors) and every 5 s (presence); every write clears it.
    private readonly object _cacheLock = new();
    private IReadOnlyList<PlayerCity>? _allCities;

    public PlayerCityService(IDbContextFactory<GameAuthDbContext>? dbFactory, IInventoryService? inventory)
    {
        _dbFactory = dbFactory;
        _inventory = inventory;
    }

    /// <summary>
    /// Founds the account's city at the pilot's position, its gravity "up" taken from the ship's
    /// rotation. Idempotent on <paramref name="deployKey"/> (the material charges carry ids made from
    /// it), and an account that already has a city gets it back without a charge.
    /// </summary>
    public async Task<CityStateResponse> DeployAnchorAsync(Guid accountId, int sectorId, WorldPos origin,
        Quatf rotation, Guid deployKey)
    {
        if (_dbFactory == null || _inventory == null)
            return Fail("City service unavailable.");

        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            if (await db.PlayerCities.AnyAsync(c => c.AccountId == accountId))
                return await GetCityStateAsync(accountId);
        }

        var charge = await ChargeAsync(accountId, AnchorCost, deployKey, "anchor", "CityAnchor");
        if (charge != null)
            return Fail(charge);

        var up = CityGravity.UpFromRotation(rotation.X, rotation.Y, rotation.Z, rotation.W);
        var now = DateTime.UtcNow;
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // A retry with the same key finds the charge already applied; it must not found a second city.
            if (!await db.PlayerCities.AnyAsync(c => c.AccountId == accountId))
            {
                var city = new PlayerCity
                {
                    AccountId = accountId,
                    SectorId = sectorId,
                    CityDna = FoundingDna,
                    OriginCellX = origin.Cx, OriginCellY = origin.Cy, OriginCellZ = origin.Cz,
                    OriginX = origin.Ox, OriginY = origin.Oy, OriginZ = origin.Oz,
                    GravityUpX = up.X, GravityUpY = up.Y, GravityUpZ = up.Z,
                    GravityRadiusM = CityGravity.DefaultRadiusM,
                    CycleStartUtc = now,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                };
                WriteGrid(city, CityEconomy.Founded(ToMs(now)));
                db.PlayerCities.Add(city);
                await db.SaveChangesAsync();
            }
        }

        InvalidateCache();
        return await GetCityStateAsync(accountId);
    }

    /// <summary>The owner's full city state, its grid settled up to now; HasCity=false when there is none.</summary>
    public async Task<CityStateResponse> GetCityStateAsync(Guid accountId)
    {
        if (_dbFactory == null)
            return Fail("City service unavailable.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var city = await db.PlayerCities.Include(c => c.Account).FirstOrDefaultAsync(c => c.AccountId == accountId);
        if (city == null)
            return new CityStateResponse { Success = true, HasCity = false };

        var state = Settle(city, DateTime.UtcNow);
        await db.SaveChangesAsync();
        return ToOwnerResponse(city, state);
    }

    /// <summary>Renames the city under the ship-name rules (length, characters, profanity).</summary>
    public async Task<CityStateResponse> RenameCityAsync(Guid accountId, string newName)
    {
        if (_dbFactory == null)
            return Fail("City service unavailable.");
        if (!ShipNameRules.TryNormalize(newName ?? string.Empty, out var normalized, out var error))
            return Fail(error);

        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var city = await db.PlayerCities.FirstOrDefaultAsync(c => c.AccountId == accountId);
            if (city == null)
                return Fail("You have no city.");
            city.CityName = normalized;
            city.UpdatedAtUtc = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }

        InvalidateCache();
        return await GetCityStateAsync(accountId);
    }

    /// <summary>
    /// Saves the city's layout. Devices added since the stored DNA cost their building materials
    /// (from the active ship's cargo); devices removed hand back <see cref="CityDevices.RefundFor"/>.
    /// Idempotent on <paramref name="requestId"/>: the charges carry ids made from it, and a DNA
    /// already saved differs by nothing.
    /// </summary>
    public async Task<CityStateResponse> SaveCityDnaAsync(Guid accountId, string cityDna, Guid requestId)
    {
        if (_dbFactory == null || _inventory == null)
            return Fail("City service unavailable.");
        cityDna ??= string.Empty;
        if (!TryCountDevices(cityDna, out var newCounts, out var error))
            return Fail(error);

        string oldDna;
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var city = await db.PlayerCities.AsNoTracking().FirstOrDefaultAsync(c => c.AccountId == accountId);
            if (city == null)
                return Fail("You have no city.");
            oldDna = city.CityDna;
        }

        TryCountDevices(oldDna, out var oldCounts, out _);
        var cost = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var refund = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in CityDevices.All)
        {
            newCounts.TryGetValue(def.Name, out var now);
            oldCounts.TryGetValue(def.Name, out var before);
            if (now > before)
                foreach (var line in def.Cost)
                    Add(cost, line.Key, line.Value * (now - before));
            else if (before > now)
                foreach (var line in CityDevices.RefundFor(def.Name, before - now))
                    Add(refund, line.Key, line.Value);
        }

        var charge = await ChargeAsync(accountId, cost.ToArray(), requestId, "build", "CityBuild");
        if (charge != null)
            return Fail(charge);
        await RefundAsync(accountId, refund.ToArray(), requestId);

        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            var city = await db.PlayerCities.FirstAsync(c => c.AccountId == accountId);
            var now = DateTime.UtcNow;
            // Settled under the old layout first, so time already run is billed to the devices that ran.
            var state = Settle(city, now);
            city.CityDna = cityDna;
            state = CityEconomy.Settle(state, newCounts, city.GravityRadiusM, ToMs(now),
                CityWater.LayoutOf(cityDna), CityPower.LayoutOf(cityDna));
            WriteGrid(city, state);
            city.UpdatedAtUtc = now;
            await db.SaveChangesAsync();
        }

        InvalidateCache();
        return await GetCityStateAsync(accountId);
    }

    /// <summary>Every city with its owner, cached until the next write.</summary>
    public async Task<IReadOnlyList<PlayerCity>> GetAllCitiesAsync()
    {
        lock (_cacheLock)
        {
            if (_allCities != null) return _allCities;
        }
        if (_dbFactory == null)
            return Array.Empty<PlayerCity>();

        await using var db = await _dbFactory.CreateDbContextAsync();
        var cities = await db.PlayerCities.AsNoTracking().Include(c => c.Account).OrderBy(c => c.Id).ToListAsync();
        lock (_cacheLock) _allCities = cities;
        return cities;
    }

    /// <summary>What a visitor is shown of someone else's city: placement, form and names, no stores or economy.</summary>
    public static CityStateResponse ToVisitorResponse(PlayerCity city)
    {
        return new CityStateResponse
        {
            Success = true,
            HasCity = true,
            CityId = city.Id,
            Origin = OriginOf(city),
            CityDna = city.CityDna ?? string.Empty,
            OwnerName = OwnerNameOf(city),
            CityName = city.CityName ?? string.Empty,
            GravityRadiusM = city.GravityRadiusM,
            GravityUpX = city.GravityUpX,
            GravityUpY = city.GravityUpY,
            GravityUpZ = city.GravityUpZ,
            RockId = city.RockId,
            IsStation = city.StationEntityId > 0,
        };
    }

    /// <summary>
    /// After a seed swap the surviving cities keep their place but no longer stand on a rock of the
    /// old universe: their rock binding is cleared, and the cache with it.
    /// </summary>
    public async Task ReseedCitiesAsync()
    {
        if (_dbFactory != null)
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            foreach (var city in await db.PlayerCities.ToListAsync())
            {
                city.RockId = 0;
                city.RockSectorSeed = 0;
                city.UpdatedAtUtc = DateTime.UtcNow;
            }
            await db.SaveChangesAsync();
        }
        InvalidateCache();
    }

    // ----- grid ----------------------------------------------------------------------------

    private static CityGridState ReadGrid(PlayerCity city) => new CityGridState
    {
        Energy = city.EnergyStored,
        Water = city.WaterStored,
        Banks = city.BankEnergy ?? string.Empty,
        Tanks = city.TankWater ?? string.Empty,
        AnchorOnline = city.AnchorOnline,
        CycleStartMs = ToMs(city.CycleStartUtc),
        Status = city.GridStatus ?? string.Empty,
        Fuel = city.FuelStored ?? string.Empty,
        Waste = city.WasteKinds ?? string.Empty,
    };

    private static void WriteGrid(PlayerCity city, CityGridState state)
    {
        city.EnergyStored = state.Energy;
        city.WaterStored = state.Water;
        city.BankEnergy = state.Banks ?? string.Empty;
        city.TankWater = state.Tanks ?? string.Empty;
        city.AnchorOnline = state.AnchorOnline;
        city.CycleStartUtc = DateTimeOffset.FromUnixTimeMilliseconds(state.CycleStartMs).UtcDateTime;
        city.GridStatus = state.Status ?? string.Empty;
        city.FuelStored = state.Fuel ?? string.Empty;
        city.WasteKinds = state.Waste ?? string.Empty;
    }

    /// <summary>Runs the hourly settlement up to <paramref name="now"/> under the city's current layout and stores it.</summary>
    private static CityGridState Settle(PlayerCity city, DateTime now)
    {
        TryCountDevices(city.CityDna, out var counts, out _);
        var state = CityEconomy.Settle(ReadGrid(city), counts, city.GravityRadiusM, ToMs(now),
            CityWater.LayoutOf(city.CityDna ?? string.Empty), CityPower.LayoutOf(city.CityDna));
        WriteGrid(city, state);
        return state;
    }

    private static CityStateResponse ToOwnerResponse(PlayerCity city, CityGridState state)
    {
        TryCountDevices(city.CityDna, out var counts, out _);
        var report = CityEconomy.Describe(state, counts, city.GravityRadiusM);
        var response = ToVisitorResponse(city);
        response.EnergyStored = (float)state.Energy;
        response.EnergyCapacity = report.EnergyCapacity;
        response.EnergyProduction = report.EnergyProduction;
        response.EnergyDemand = report.EnergyDemand;
        response.WaterStored = (float)state.Water;
        response.WaterCapacity = report.WaterCapacity;
        response.WaterProduction = report.WaterProduction;
        response.WaterDemand = report.WaterDemand;
        response.Housing = report.Housing;
        response.HousingCapacity = report.HousingCapacity;
        response.AnchorOnline = state.AnchorOnline;
        response.AnchorDemand = report.AnchorDemand;
        response.CycleEndUtcMs = report.NextCycleMs;
        response.DeviceStatus = state.Status ?? string.Empty;
        response.RepairPricePerPoint = city.RepairPricePerPoint;
        response.DefenceMode = city.DefenceMode;
        // Defences are run from the Computing Module, so they are online only while one runs.
        response.DefenceOnline = city.DefenceMode > 0 && CityDevices.TryGet("Computing Module", out var brain)
            && CityEconomy.RunningUnits(state, counts, brain) > 0;
        return response;
    }

    /// <summary>
    /// Counts the catalogue devices in a city DNA ("Name,x,y,z,rx,ry,rz[,…]" chunks joined by '|',
    /// "S:" chunks carry no device). Chunks of other pieces (floor blocks, the anchor) are allowed
    /// but not counted; false for a chunk that is not a placed piece.
    /// </summary>
    private static bool TryCountDevices(string? dna, out Dictionary<string, int> counts, out string error)
    {
        counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        error = string.Empty;
        foreach (var chunk in (dna ?? string.Empty).Split('|'))
        {
            if (chunk.Length == 0 || chunk.StartsWith("S:", StringComparison.Ordinal)) continue;
            var cells = chunk.Split(',');
            bool placed = cells.Length >= 7 && cells[0].Trim().Length > 0;
            for (int i = 1; placed && i < 7; i++)
                placed = float.TryParse(cells[i], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
            if (!placed)
            {
                error = "Invalid city layout.";
                return false;
            }
            if (CityDevices.TryGet(cells[0], out var def))
                Add(counts, def.Name, 1);
        }
        return true;
    }

    // ----- materials -----------------------------------------------------------------------

    /// <summary>
    /// Takes the materials from the active ship's cargo, each line under a request id made from
    /// <paramref name="key"/>, so a retry is charged nothing. Everything is checked before anything
    /// is taken. Returns the error, or null when paid.
    /// </summary>
    private async Task<string?> ChargeAsync(Guid accountId, KeyValuePair<string, int>[] materials, Guid key,
        string purpose, string actionSource)
    {
        if (materials.Length == 0) return null;
        var cargoId = await ActiveCargoIdAsync(accountId);
        if (cargoId == null)
            return "No ship cargo to take the materials from.";

        var lines = new List<(int DefinitionId, string Name, int Units, Guid RequestId)>();
        for (int i = 0; i < materials.Length; i++)
        {
            var def = ItemDatabase.GetItemByName(materials[i].Key);
            if (def == null)
                return $"Unknown material: {materials[i].Key}.";
            lines.Add((def.Id, def.Name, materials[i].Value, DeriveId(key, purpose, materials[i].Key)));
        }

        // Lines already applied under this key (a retry) are not asked for again.
        var inventory = await _inventory!.GetInventoryAsync(accountId);
        foreach (var line in lines)
        {
            var have = inventory.Where(s => s.StorageId == cargoId && s.DefinitionId == line.DefinitionId).Sum(s => s.Units);
            if (have < line.Units && !await IsAppliedAsync(accountId, line.RequestId))
                return $"Not enough {line.Name}: need {line.Units}, have {have} in ship cargo.";
        }

        foreach (var line in lines)
        {
            var result = await _inventory.ConsumeItemAsync(accountId, cargoId.Value, line.DefinitionId, line.Units,
                line.RequestId, actionSource);
            if (!result.Success && !result.WasAlreadyApplied)
                return result.Error ?? $"Could not take {line.Name}.";
        }
        return null;
    }

    /// <summary>Hands materials back into the ship's cargo, or the account's station storage when it is full.</summary>
    private async Task RefundAsync(Guid accountId, KeyValuePair<string, int>[] materials, Guid key)
    {
        if (materials.Length == 0) return;
        var cargoId = await ActiveCargoIdAsync(accountId);
        string? home;
        await using (var db = await _dbFactory!.CreateDbContextAsync())
            home = (await db.PlayerStates.AsNoTracking().FirstOrDefaultAsync(s => s.AccountId == accountId))?.HomeServiceProviderId;

        foreach (var line in materials)
        {
            var def = ItemDatabase.GetItemByName(line.Key);
            if (def == null || line.Value <= 0) continue;
            var requestId = DeriveId(key, "refund", line.Key);
            var added = cargoId != null
                && (await _inventory!.AddItemAsync(accountId, cargoId.Value, def.Id, line.Value, requestId, "CityDemolish")).Success;
            if (!added && !await _inventory!.TryGrantItemToStationStoragesAsync(accountId,
                    home ?? HomeStationConstants.DefaultServiceProviderId, def.Id, line.Value, requestId, "CityDemolish"))
                Console.WriteLine($"[CityBuilder] Refund of {line.Value}x {line.Key} for {accountId} found no room.");
        }
    }

    /// <summary>True when the inventory already recorded an action under this request id.</summary>
    private async Task<bool> IsAppliedAsync(Guid accountId, Guid requestId)
    {
        await using var db = await _dbFactory!.CreateDbContextAsync();
        return await db.InventoryActions.AnyAsync(a => a.AccountId == accountId && a.RequestId == requestId);
    }

    private async Task<Guid?> ActiveCargoIdAsync(Guid accountId)
    {
        int slot;
        await using (var db = await _dbFactory!.CreateDbContextAsync())
        {
            var state = await db.PlayerStates.AsNoTracking().FirstOrDefaultAsync(s => s.AccountId == accountId);
            slot = state != null && state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        }
        return await _inventory!.GetShipCargoStorageIdAsync(accountId, slot);
    }

    // ----- helpers -------------------------------------------------------------------------

    private void InvalidateCache()
    {
        lock (_cacheLock) _allCities = null;
    }

    private static CityStateResponse Fail(string error) => new CityStateResponse { Success = false, Error = error };

    private static WorldPos OriginOf(PlayerCity city) => WorldPos.FromCell(
        city.OriginCellX, city.OriginCellY, city.OriginCellZ, city.OriginX, city.OriginY, city.OriginZ);

    private static string OwnerNameOf(PlayerCity city)
    {
        var account = city.Account;
        if (account == null) return string.Empty;
        return string.IsNullOrWhiteSpace(account.DisplayName) ? account.Username : account.DisplayName;
    }

    private static long ToMs(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static void Add(Dictionary<string, int> into, string name, int units)
    {
        into.TryGetValue(name, out var have);
        into[name] = have + units;
    }

    /// <summary>A stable request id for one material line of one client request.</summary>
    private static Guid DeriveId(Guid key, string purpose, string material)
    {
        using var md5 = MD5.Create();
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes($"{key}:{purpose}:{material}")));
    }
}
