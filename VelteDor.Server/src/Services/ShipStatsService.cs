/*
 * Derives a ship's totals from the modules encoded in its DNA string and keeps them in one
 * ShipStats row per account. UpdateStatsAsync looks up the item definitions for the decoded
 * modules and sums their module stats. It then merges the result into the existing row, keeping
 * current vitals clamped to the new maxima, or adds a fresh full row. SaveCurrentVitalsAsync
 * writes live values back onto that row without touching the totals. ApplyToSession copies a row
 * onto a PlayerSession, and ToSnapshot builds the client message, preferring a session's live
 * values over the row's. Each database method opens its own context from the factory and logs
 * failures to the console instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

public class ShipStatsService
{
    /// <summary>
    /// Each database method creates and disposes its own context from this factory, so the service
    /// holds no tracked entities between calls.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public ShipStatsService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Static pass-through of the hull default energy capacity, independent of any account or
    /// module list.
    /// </summary>
    public static float BaseHullEnergyCapacityMj => ShuttleOneHullDefaults.BaseEnergyCapacityMj;

    /// <summary>
    /// Recomputes every total from scratch and returns the saved row, or null if anything throws;
    /// refillEnergy also resets structure, shield, heat and radiation, not only energy; persist=false
    /// computes the row without saving it.
    /// </summary>
    public async Task<ShipStats?> UpdateStatsAsync(Guid accountId, string dna, bool refillEnergy = false, bool persist = true)
    {
        try
        {
            var modules = ShipVisualDNA.DecodeModules(dna);
            var stats = new ShipStats
            {
                AccountId = accountId,
                LastCalculatedAt = DateTime.UtcNow
            };

            // Names are de-duplicated so several copies of one module need a single lookup per
            // name; if two definitions share a Name, ToDictionary throws and the catch below
            // returns null.
            var distinctNames = modules.Select(m => m.PrefabName).Distinct().ToList();
            await using var db = await _dbFactory.CreateDbContextAsync();
            var defs = (await db.ItemDefinitions
                    .Where(d => distinctNames.Contains(d.Name))
                    .ToListAsync())
                .ToDictionary(d => d.Name, d => d);

            var passiveDrainMjPerSec = 0f;
            var engineDrainMjPerSec = 0f;
            foreach (var inst in modules)
            {
                // A module whose name has no definition, or whose definition has no ModuleStats,
                // adds nothing to any total instead of failing the rebuild.
                if (!defs.TryGetValue(inst.PrefabName, out var def) || def.ModuleStats == null)
                    continue;
                var ms = def.ModuleStats;
                var subtypes = ItemSubtypeParser.ParseAll(def.Subtype);
                // The size multiplier scales only the mass of storage and structural modules, the
                // structure of structural modules and the storage capacity of storage modules;
                // with multiplier 2, a structural module with mass 10 and structure 50 adds 20 and
                // 100, while an engine with the same values adds 10 and 50.
                var structuralSizeMultiplier = ModuleVisualSizeUtility.GetCapacityMultiplier(inst.Size);
                // A definition may carry several subtypes, so one module can count as storage,
                // structural and engine at once and get each treatment.
                var isCargo = Array.IndexOf(subtypes, ItemSubtype.StorageModule) >= 0;
                var isFramework = Array.IndexOf(subtypes, ItemSubtype.Structural) >= 0;
                var isEngine = Array.IndexOf(subtypes, ItemSubtype.Engine) >= 0;
                stats.Mass += ms.Mass * ((isCargo || isFramework) ? structuralSizeMultiplier : 1f);
                stats.Thrust += ms.Thrust;
                stats.MaxSpeed += ms.MaxSpeedContribution;
                stats.MaxStructure += ms.StructureValue * (isFramework ? structuralSizeMultiplier : 1f);
                stats.MaxShield += ms.ShieldValue;
                stats.EnergyCapacity += ms.EnergyCapacity;
                stats.EnergyGen += ms.EnergyProduction;
                stats.Thermal_Capacity += ms.Thermal_Capacity;
                stats.Heat_Generation_Passive += ms.Heat_Generation_Passive;
                // Only engine modules add active heat; passive heat, cooling and every other total
                // are summed for all modules.
                if (isEngine)
                    stats.Active_Heat_Generation_Rate += ms.Heat_Generation_Active;
                stats.Cooling_Capacity_Rate += ms.Cooling_Capacity_Rate;
                stats.RadiationCapacity += ms.RadiationCapacity;
                // Each module's drain goes into exactly one bucket: the engine bucket if it has
                // the Engine subtype, otherwise the passive bucket.
                var drain = ModuleStatsEnergy.PassiveMjPerSec(ms);
                if (isEngine)
                    engineDrainMjPerSec += drain;
                else
                    passiveDrainMjPerSec += drain;
                stats.ResistancePem += ms.ResistancePem;
                stats.ResistanceKinetic += ms.ResistanceKinetic;
                stats.ResistanceHeat += ms.ResistanceHeat;
                stats.StorageCapacity += ms.StorageCapacity * (isCargo ? structuralSizeMultiplier : 1f);
                stats.HarvestSpeed += ms.HarvestSpeed;
            }

            // EnergyDrain and PassiveEnergyDrain both hold only the non-engine drain, and engine
            // drain is kept apart; a non-engine module draining 0.5 MJ/s plus an engine draining 2
            // MJ/s give 0.5 passive and 2 engine.
            stats.EnergyDrain = passiveDrainMjPerSec;
            stats.PassiveEnergyDrain = passiveDrainMjPerSec;
            stats.EngineEnergyDrain = engineDrainMjPerSec;
            stats.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(stats.Heat_Generation_Passive, stats.Cooling_Capacity_Rate);

            // The row is keyed by account ID, so each account has at most one stats row, updated
            // in place on later calls.
            var existing = await db.ShipStats.FindAsync(accountId);
            if (existing != null)
            {
                // Current vitals survive the rebuild while only the totals are replaced, then each
                // current value is clamped to its new maximum; 150 MJ stored with a new capacity
                // of 120 leaves 120 MJ.
                var prevEnergy = existing.CurrentEnergy;
                var prevStructure = existing.CurrentStructure;
                var prevShield = existing.CurrentShield;
                var prevHeat = existing.Current_Heat;
                var prevRadiation = existing.CurrentRadiation;
                CopyTotals(existing, stats);
                existing.PassiveEnergyDrain = passiveDrainMjPerSec;
                existing.CurrentEnergy = refillEnergy
                    ? stats.EnergyCapacity
                    : Math.Clamp(prevEnergy, 0f, stats.EnergyCapacity);
                // A stored structure or shield of zero or less is read as unset and becomes the
                // new maximum, so without a refill a zero value comes back full, not empty.
                existing.CurrentStructure = refillEnergy
                    ? stats.MaxStructure
                    : Math.Clamp(prevStructure > 0 ? prevStructure : stats.MaxStructure, 0f, stats.MaxStructure);
                existing.CurrentShield = refillEnergy
                    ? stats.MaxShield
                    : Math.Clamp(prevShield > 0 ? prevShield : stats.MaxShield, 0f, stats.MaxShield);
                // Heat may sit up to 50 percent above thermal capacity; with a capacity of 1000
                // BTU the stored heat is clamped to 0 to 1500.
                existing.Current_Heat = refillEnergy
                    ? 0f
                    : Math.Clamp(prevHeat, 0f, existing.Thermal_Capacity * 1.5f);
                existing.CurrentRadiation = refillEnergy
                    ? 0f
                    : Math.Clamp(prevRadiation, 0f, existing.RadiationCapacity);
                existing.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(existing.Heat_Generation_Passive, existing.Cooling_Capacity_Rate);
                existing.LastCalculatedAt = DateTime.UtcNow;
                // Returning the tracked entity means the caller sees exactly the values that were
                // saved, or that would be saved with persist true.
                stats = existing;
            }
            else
            {
                // A first-time ship starts with full energy, structure and shield and no heat or
                // radiation, whatever refillEnergy says.
                stats.CurrentEnergy = stats.EnergyCapacity;
                stats.CurrentStructure = stats.MaxStructure;
                stats.CurrentShield = stats.MaxShield;
                stats.Current_Heat = 0f;
                stats.CurrentRadiation = 0f;
                stats.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(stats.Heat_Generation_Passive, stats.Cooling_Capacity_Rate);
                stats.PassiveEnergyDrain = passiveDrainMjPerSec;
                db.ShipStats.Add(stats);
            }

            // With persist false the context is disposed unsaved, so neither an added row nor
            // changes to the existing entity reach the database, though the returned object
            // carries them.
            if (persist)
                await db.SaveChangesAsync();
            Console.WriteLine($"[ShipStats] {accountId} Modules={modules.Count} Cap={stats.EnergyCapacity:F1}MJ Now={stats.CurrentEnergy:F1}MJ Gen={stats.EnergyGen:F2}MJ/s Passive={passiveDrainMjPerSec:F2}MJ/s Thermal={stats.Current_Heat:F0}/{stats.Thermal_Capacity:F0} BTU Net={stats.Net_Heat_Rate:F1} BTU/s");
            return stats;
        }
        catch (Exception ex)
        {
            // Any exception thrown by decoding, lookup or saving is logged and becomes null, so
            // callers must check for null instead of expecting an exception.
            Console.WriteLine($"[ShipStats] ERROR updating stats for {accountId}: {ex.Message}");
            return null;
        }
    }

    public async Task SaveCurrentEnergyAsync(Guid accountId, float currentEnergyMj)
    {
        // Writes only energy; structure, shield, heat and radiation are passed as null and left
        // untouched.
        await SaveCurrentVitalsAsync(accountId, currentEnergyMj, null, null);
    }

    public async Task SaveCurrentVitalsAsync(
        Guid accountId,
        float currentEnergyMj,
        float? currentStructure,
        float? currentShield,
        float? Current_Heat = null,
        float? currentRadiation = null)
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync();
            var stats = await db.ShipStats.FindAsync(accountId);
            // With no row yet nothing is created and the call just logs and returns, so vitals can
            // only be stored once UpdateStatsAsync has added the row.
            if (stats == null)
            {
                Console.WriteLine($"[ShipStats] SaveCurrentVitals skipped — no ship_stats row for {accountId}");
                return;
            }

            // Energy is always written, clamped to the stored capacity; the other vitals change
            // only when a value is given, each clamped to the maximum already on the row, with
            // heat allowed up to 1.5 times thermal capacity.
            stats.CurrentEnergy = Math.Clamp(currentEnergyMj, 0f, stats.EnergyCapacity);
            if (currentStructure.HasValue)
                stats.CurrentStructure = Math.Clamp(currentStructure.Value, 0f, stats.MaxStructure);
            if (currentShield.HasValue)
                stats.CurrentShield = Math.Clamp(currentShield.Value, 0f, stats.MaxShield);
            if (Current_Heat.HasValue)
                stats.Current_Heat = Math.Clamp(Current_Heat.Value, 0f, stats.Thermal_Capacity * 1.5f);
            if (currentRadiation.HasValue)
                stats.CurrentRadiation = Math.Clamp(currentRadiation.Value, 0f, stats.RadiationCapacity);
            stats.LastCalculatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the caller gets no signal that the save failed.
            Console.WriteLine($"[ShipStats] ERROR saving current vitals for {accountId}: {ex.Message}");
        }
    }

    /// <summary>Copy DB totals onto a live session.</summary>
    public static void ApplyToSession(PlayerSession session, ShipStats stats)
    {
        // Totals and maxima come straight from the row, while each current value is clamped to its
        // maximum so the session never starts above capacity.
        session.EnergyCapacity = stats.EnergyCapacity;
        session.EnergyGen = stats.EnergyGen;
        // A row whose PassiveEnergyDrain is zero falls back to EnergyDrain; rows written by
        // UpdateStatsAsync hold the same value in both.
        session.EnergyDrain = stats.PassiveEnergyDrain > 0f
            ? stats.PassiveEnergyDrain
            : stats.EnergyDrain;
        session.EngineEnergyDrain = stats.EngineEnergyDrain;
        session.CurrentEnergy = System.Math.Clamp(stats.CurrentEnergy, 0f, stats.EnergyCapacity);
        session.Thermal_Capacity = stats.Thermal_Capacity;
        session.Heat_Generation_Passive = stats.Heat_Generation_Passive;
        session.Active_Heat_Generation_Rate = stats.Active_Heat_Generation_Rate;
        session.Cooling_Capacity_Rate = stats.Cooling_Capacity_Rate;
        // Net heat rate is recomputed from the copied passive heat and cooling instead of being
        // copied from the row.
        session.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(session.Heat_Generation_Passive, session.Cooling_Capacity_Rate);
        session.Current_Heat = System.Math.Clamp(stats.Current_Heat, 0f, session.Thermal_Capacity * 1.5f);
        // Thermal state is derived after the heat has been clamped, so it reflects the session
        // value rather than an out-of-range stored one.
        session.ThermalState = ThermalSimulation.GetState(session.Current_Heat, session.Thermal_Capacity);
        session.MaxStructure = stats.MaxStructure;
        session.MaxShield = stats.MaxShield;
        // The same zero-means-unset rule as in UpdateStatsAsync applies: a stored structure or
        // shield of 0 gives a full session value.
        session.CurrentStructure = System.Math.Clamp(stats.CurrentStructure > 0 ? stats.CurrentStructure : stats.MaxStructure, 0f, stats.MaxStructure);
        session.CurrentShield = System.Math.Clamp(stats.CurrentShield > 0 ? stats.CurrentShield : stats.MaxShield, 0f, stats.MaxShield);
        session.Mass = stats.Mass;
        session.Thrust = stats.Thrust;
        session.ResistancePem = stats.ResistancePem;
        session.ResistanceKinetic = stats.ResistanceKinetic;
        session.ResistanceHeat = stats.ResistanceHeat;
        session.RadiationCapacity = stats.RadiationCapacity;
        session.CurrentRadiation = System.Math.Clamp(stats.CurrentRadiation, 0f, stats.RadiationCapacity);
        // The old max speed is read before it is overwritten so the change can be measured; a
        // shift above 0.5, such as 40 to 41 but not 40 to 40.3, clears the session's last world
        // position and speed-violation strikes.
        var previousMaxSpeed = session.MaxSpeed;
        session.MaxSpeed = stats.MaxSpeed;
        if (MathF.Abs(previousMaxSpeed - stats.MaxSpeed) > 0.5f)
        {
            session.LastWorldPosition = null;
            session.SpeedViolationStrikes = 0;
        }
    }

    /// <summary>Full stats snapshot for the client.</summary>
    public static ShipStatsSnapshot ToSnapshot(ShipStats stats, PlayerSession? session = null)
    {
        // The same zero fallback for passive drain as in ApplyToSession.
        var passive = stats.PassiveEnergyDrain > 0f
            ? stats.PassiveEnergyDrain
            : stats.EnergyDrain;
        // Maxima and totals always come from the row, while current vitals and heat rates come
        // from the session when one is given, so its live values take priority over what was last
        // saved; thermal state is computed from the row only when no session is passed.
        return new ShipStatsSnapshot
        {
            Mass = stats.Mass,
            Thrust = stats.Thrust,
            MaxSpeed = stats.MaxSpeed,
            MaxStructure = stats.MaxStructure,
            MaxShield = stats.MaxShield,
            EnergyCapacity = stats.EnergyCapacity,
            CurrentEnergy = session?.CurrentEnergy ?? stats.CurrentEnergy,
            EnergyGen = stats.EnergyGen,
            EnergyDrain = stats.EnergyDrain,
            PassiveEnergyDrain = passive,
            ResistancePem = stats.ResistancePem,
            ResistanceKinetic = stats.ResistanceKinetic,
            ResistanceHeat = stats.ResistanceHeat,
            StorageCapacity = stats.StorageCapacity,
            HarvestSpeed = stats.HarvestSpeed,
            CurrentStructure = session?.CurrentStructure ?? stats.CurrentStructure,
            CurrentShield = session?.CurrentShield ?? stats.CurrentShield,
            Thermal_Capacity = stats.Thermal_Capacity,
            Current_Heat = session?.Current_Heat ?? stats.Current_Heat,
            Heat_Generation_Passive = session?.Heat_Generation_Passive ?? stats.Heat_Generation_Passive,
            Active_Heat_Generation_Rate = session?.Active_Heat_Generation_Rate ?? stats.Active_Heat_Generation_Rate,
            Cooling_Capacity_Rate = session?.Cooling_Capacity_Rate ?? stats.Cooling_Capacity_Rate,
            Net_Heat_Rate = session?.Net_Heat_Rate ?? stats.Net_Heat_Rate,
            ThermalState = session?.ThermalState ?? ThermalSimulation.GetState(stats.Current_Heat, stats.Thermal_Capacity),
            RadiationCapacity = stats.RadiationCapacity,
            CurrentRadiation = session?.CurrentRadiation ?? stats.CurrentRadiation
        };
    }

    /// <summary>
    /// Copies only totals and maxima, leaving current vitals, AccountId and LastCalculatedAt on the
    /// target alone, which lets UpdateStatsAsync keep the previous vitals.
    /// </summary>
    private static void CopyTotals(ShipStats target, ShipStats source)
    {
        target.Mass = source.Mass;
        target.Thrust = source.Thrust;
        target.MaxSpeed = source.MaxSpeed;
        target.MaxStructure = source.MaxStructure;
        target.MaxShield = source.MaxShield;
        target.EnergyCapacity = source.EnergyCapacity;
        target.EnergyGen = source.EnergyGen;
        target.EnergyDrain = source.EnergyDrain;
        target.PassiveEnergyDrain = source.PassiveEnergyDrain;
        target.EngineEnergyDrain = source.EngineEnergyDrain;
        target.Thermal_Capacity = source.Thermal_Capacity;
        target.Heat_Generation_Passive = source.Heat_Generation_Passive;
        target.Active_Heat_Generation_Rate = source.Active_Heat_Generation_Rate;
        target.Cooling_Capacity_Rate = source.Cooling_Capacity_Rate;
        // Net heat rate is recomputed from the values just copied rather than taken from source.
        target.Net_Heat_Rate = ThermalSimulation.CalculateNet_Heat_Rate(target.Heat_Generation_Passive, target.Cooling_Capacity_Rate);
        target.RadiationCapacity = source.RadiationCapacity;
        target.ResistancePem = source.ResistancePem;
        target.ResistanceKinetic = source.ResistanceKinetic;
        target.ResistanceHeat = source.ResistanceHeat;
        target.StorageCapacity = source.StorageCapacity;
        target.HarvestSpeed = source.HarvestSpeed;
    }
}
