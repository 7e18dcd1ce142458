using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VelteDor.Shared.World;

/// <summary>One thing a machine can make, and what it takes to make it: a batch uses up <see cref="Inputs"/>, takes
/// <see cref="SecondsPerBatch"/> of work and yields <see cref="OutputUnits"/> of <see cref="Output"/>.</summary>
public sealed class RefineRecipe
{
    public readonly string Machine;
    public readonly string Output;
    public readonly int OutputUnits;
    public readonly KeyValuePair<string, int>[] Inputs;
    public readonly int SecondsPerBatch;
    public readonly RefineTier Tier;

    public RefineRecipe(string machine, string output, int outputUnits, int secondsPerBatch, RefineTier tier,
        params KeyValuePair<string, int>[] inputs)
    {
        Machine = machine;
        Output = output;
        OutputUnits = outputUnits;
        SecondsPerBatch = secondsPerBatch;
        Tier = tier;
        // A null inputs array becomes empty, so Inputs is never null.
        Inputs = inputs ?? Array.Empty<KeyValuePair<string, int>>();
    }
}

/// <summary>The refining line: what a powered machine does with what is on the ship — crush ore into aggregate, smelt that into steel.</summary>
public static class CityRefining
{
    public const string Crusher = "Crusher";
    public const string Furnace = "Furnace";
    public const string Electrolyser = "Electrolyser";
    public const string HydrogenCompressor = "Hydrogen Compressor";
    public const string WaterProcessor = "Water Processor";

    public const int MaxBatchesPerOrder = 100;
    public const int MaxOrdersPerKind = 10;
    public const int RunCargoM3 = 100;
    public const int HopperCapacityM3 = 100;
    public const int OutputCapacityM3 = 200;

    public const float HandlingSeconds = 5f;

    /// <summary>Appended to a machine's key to name the store its output goes into.</summary>
    public const string OutputKeySuffix = "|out";

    /// <summary>
    /// The run stage values and the other code groups below are numbers shared across the protocol,
    /// so changing one alters what stored or sent values mean.
    /// </summary>
    public const int RunOrdered = 0, RunAssigned = 1, RunCollecting = 2, RunDelivering = 3, RunWorking = 4, RunDone = 5, RunPickingUp = 6, RunStoring = 7, RunStored = 8;
    public const int RunLegacy = 100;

    public const int MachineActionOpen = 0, MachineActionLoad = 1, MachineActionUnload = 2, MachineActionCollect = 3, MachineActionStart = 4;

    public const int OrderWaitingMachine = 0, OrderWaitingDroid = 1, OrderDroidOnIt = 2, OrderMachineWorking = 3, OrderMachineOff = 4, OrderWaitingPickup = 5, OrderDone = 6;

    /// <summary>One command, three things to do with the queue it names.</summary>
    public const int ActionState = 0, ActionEnqueue = 1, ActionCancel = 2;

    public const string WaterTank = "Water Tank";
    public const string EnergyBank = "Energy Cell Bank";

    public static string OutputKeyOf(string? machineKey) => (machineKey ?? string.Empty) + OutputKeySuffix;

    public static bool IsOutputKey(string? key) => key != null && key.EndsWith(OutputKeySuffix, StringComparison.Ordinal);

    /// <summary>
    /// Strips the output suffix: "abc|out" becomes "abc". Keys without the suffix, including null,
    /// come back unchanged.
    /// </summary>
    public static string? MachineKeyOf(string? key) => !IsOutputKey(key) ? key : key!.Substring(0, key.Length - OutputKeySuffix.Length);

    private static KeyValuePair<string, int> I(string item, int units) => new(item, units);

    public static IReadOnlyList<RefineRecipe> All => AllRecipes;

    public static bool IsWaterTank(string? name) => string.Equals(name, WaterTank, StringComparison.OrdinalIgnoreCase);
    public static bool IsEnergyBank(string? name) => string.Equals(name, EnergyBank, StringComparison.OrdinalIgnoreCase);

    /// <summary>A device that projects power over a reach</summary>
    public static bool IsTeslaTower(string? name) => !string.IsNullOrEmpty(name) && CityDevices.TryGet(name, out var device) && device.PowerRangeM > 0f;

    /// <summary>A device that burns fuel to make power</summary>
    public static bool IsReactor(string? name) => !string.IsNullOrEmpty(name) && CityDevices.TryGet(name, out var device) && CityEconomy.IsBurner(device);

    public static bool IsWaterWindow(string? name) => IsWaterTank(name) || IsReactor(name);

    public static bool IsMachine(string? name)
    {
        if (string.IsNullOrEmpty(name)) { return false; }
        for (int i = 0; i < Machines.Length; i++)
            if (string.Equals(Machines[i], name, StringComparison.OrdinalIgnoreCase)) { return true; }
        return false;
    }

    /// <summary>The machine's own spelling of <paramref name="name"/>, or null for anything that is not one.</summary>
    public static string? Canonical(string? name)
    {
        if (string.IsNullOrEmpty(name)) { return null; }
        for (int i = 0; i < Machines.Length; i++)
            if (string.Equals(Machines[i], name.Trim(), StringComparison.OrdinalIgnoreCase)) { return Machines[i]; }
        return null;
    }

    /// <summary>What one machine can make, in the order the protocol refers to it by</summary>
    public static List<RefineRecipe> RecipesFor(string machine)
    {
        var found = new List<RefineRecipe>();
        for (int i = 0; i < AllRecipes.Length; i++)
            if (string.Equals(AllRecipes[i].Machine, machine, StringComparison.OrdinalIgnoreCase)) { found.Add(AllRecipes[i]); }
        return found;
    }

    public static bool TryGet(string machine, string? output, [NotNullWhen(true)] out RefineRecipe? recipe)
    {
        for (int i = 0; i < AllRecipes.Length; i++)
            if (string.Equals(AllRecipes[i].Machine, machine, StringComparison.OrdinalIgnoreCase)
                && string.Equals(AllRecipes[i].Output, output?.Trim(), StringComparison.OrdinalIgnoreCase))
            { recipe = AllRecipes[i]; return true; }
        recipe = null; return false;
    }

    /// <summary>Every material any of <paramref name="machines"/> uses, each once.</summary>
    public static List<string> InputNamesOf(IEnumerable<string> machines)
    {
        var names = new List<string>();
        foreach (var machine in machines)
            foreach (var recipe in RecipesFor(machine))
                foreach (var input in recipe.Inputs)
                    if (!names.Contains(input.Key)) { names.Add(input.Key); }
        return names;
    }

    /// <summary>How many batches one request will cover: the most the hopper holds of the inputs and the most the output room holds</summary>
    public static int RunBatches(RefineRecipe recipe, Func<string, double> volumeOf)
    {
        double inputs = 0d;
        // Negative input counts count as 0, and every volume is at least 0.001 m³, so an unknown
        // item still takes room.
        foreach (var input in recipe.Inputs) { inputs += Math.Max(0, input.Value) * Math.Max(0.001, volumeOf(input.Key)); }
        double output = Math.Max(1, recipe.OutputUnits) * Math.Max(0.001, volumeOf(recipe.Output));
        // A recipe with no inputs gives 0 batches rather than an unbounded count.
        if (inputs <= 0d) { return 0; }
        // The batch count is bounded by hopper room, by output room (the lesser of a run's cargo
        // and the output store, which is 100 m³) and by MaxBatchesPerOrder. For 10 stone at 1 m³
        // each, 100/10 gives 10 batches. The 0.0005 keeps exact fits from flooring down through
        // rounding.
        double batches = Math.Min(MaxBatchesPerOrder, Math.Min(Math.Floor((HopperCapacityM3 + 0.0005) / inputs), Math.Floor((Math.Min(RunCargoM3, OutputCapacityM3) + 0.0005) / output)));
        return (int)Math.Max(0d, batches);
    }

    public static List<int> SplitIntoRuns(int batches, int perRun)
    {
        var runs = new List<int>();
        if (batches <= 0 || perRun <= 0) { return runs; }
        // The last run takes the remainder: 25 batches at 10 per run gives 10, 10, 5.
        for (int space = batches; space > 0; space -= perRun) { runs.Add(Math.Min(perRun, space)); }
        return runs;
    }

    /// <summary>Whether <paramref name="item"/> is something <paramref name="machine"/> can use</summary>
    public static bool IsInputOf(string machine, string item)
    {
        foreach (var recipe in RecipesFor(machine))
            foreach (var input in recipe.Inputs)
                if (string.Equals(input.Key, item, StringComparison.OrdinalIgnoreCase)) { return true; }
        return false;
    }

    /// <summary>The work a queue of <paramref name="batches"/> takes to finish.</summary>
    public static double WorkSeconds(RefineRecipe recipe, int batches) => (double)recipe.SecondsPerBatch * Math.Max(0, batches);

    /// <summary>Seconds until the job is done with <paramref name="running"/> machines on it (<see cref="double.MaxValue"/> with none).</summary>
    public static double SecondsLeft(RefineRecipe recipe, int batches, double progress, int running)
    {
        double left = Math.Max(0d, WorkSeconds(recipe, batches) - progress);
        // With no machines running the time is reported as double.MaxValue, not infinity, so
        // callers can compare it without special cases.
        return running > 0 ? left / running : double.MaxValue;
    }

    /// <summary>The input units given back for the unfinished share of a job.</summary>
    public static int RefundUnits(int inputUnitsPerBatch, int batches, double progress, double work)
    {
        // Nothing comes back for a job with no work or one already finished.
        if (work <= 0d || progress >= work) { return 0; }
        double total = (double)inputUnitsPerBatch * batches;
        double unfinished = 1d - Math.Max(0d, progress) / work;
        // The refund is in proportion to unfinished work, rounded half away from zero. 10 units
        // per batch over 3 batches, a third done, gives back 20.
        int refund = (int)Math.Round(total * unfinished, MidpointRounding.AwayFromZero);
        return Math.Min((int)total, Math.Max(0, refund));
    }

    /// <summary>Moves a job forward by the elapsed time; when it finishes, the time left over is handed back.</summary>
    public static bool AdvanceJob(ref double progress, double work, int running, ref double elapsedSeconds)
    {
        if (progress >= work) { return true; }
        if (running <= 0 || elapsedSeconds <= 0d) { return false; }
        // Running machines add their work together, so with 2 running, 60 seconds of work left
        // takes 30 real seconds.
        double needed = (work - progress) / running;
        if (needed <= elapsedSeconds)
        {
            // The leftover time stays in elapsedSeconds so the caller can move on to the next job.
            elapsedSeconds -= needed;
            progress = work;
            return true;
        }
        progress += elapsedSeconds * running;
        elapsedSeconds = 0d;
        return false;
    }

    /// <summary>How many batches the stock on hand pays for</summary>
    public static int AffordableBatches(RefineRecipe recipe, Func<string, int> stock)
    {
        int afford = MaxBatchesPerOrder;
        foreach (var input in recipe.Inputs)
            if (input.Value > 0) { afford = Math.Min(afford, Math.Max(0, stock(input.Key)) / input.Value); }
        return afford;
    }

    public static readonly string[] Machines = { Crusher, Furnace, Electrolyser, HydrogenCompressor, WaterProcessor };

    private static readonly RefineRecipe[] AllRecipes =
    {
        new(Crusher, "Crushed Aggregate", 8, 15, RefineTier.Refined, I("Stone", 10)),
        new(Crusher, "Clay", 4, 20, RefineTier.Refined, I("Dirt", 10)),
        new(Furnace, "Calcium Oxide", 5, 30, RefineTier.Refined, I("Limestone", 10)),
        new(Furnace, "Carbon", 6, 30, RefineTier.Refined, I("Carbonaceous Rock", 10)),
        new(Furnace, "Glass", 6, 40, RefineTier.Refined, I("Sand", 8), I("Calcium Oxide", 2)),
        new(Furnace, "Industrial Ceramic", 5, 60, RefineTier.Refined, I("Clay", 6), I("Feldspar", 4)),
        new(Furnace, "Fuel Rod", 1, 60, RefineTier.Refined, I("Uraninite", 5), I("Industrial Ceramic", 1)),
        new(Furnace, "Iron", 6, 45, RefineTier.Refined, I("Iron Ore", 10), I("Carbon", 2)),
        new(Furnace, "Copper", 4, 45, RefineTier.Refined, I("Copper Ore", 10), I("Carbon", 2)),
        new(Furnace, "Nickel", 4, 50, RefineTier.Refined, I("Nickel Ore", 10), I("Carbon", 2)),
        new(Furnace, "Chromium", 5, 50, RefineTier.Refined, I("Chromium Ore", 10), I("Carbon", 2)),
        new(Furnace, "Manganese", 5, 50, RefineTier.Refined, I("Manganese Ore", 10), I("Carbon", 2)),
        new(Furnace, "Silicon", 5, 60, RefineTier.Refined, I("Quartz", 10), I("Carbon", 3)),
        new(Furnace, "Steel", 10, 60, RefineTier.Alloy, I("Iron", 8), I("Carbon", 1), I("Manganese", 1)),
        new(Furnace, "Stainless Steel", 10, 75, RefineTier.Alloy, I("Iron", 7), I("Chromium", 2), I("Nickel", 1)),
        new(Furnace, "Duralumin", 20, 75, RefineTier.Alloy, I("Aluminum", 17), I("Copper", 2), I("Manganese", 1)),
        new(Furnace, "Titanium Alloy", 10, 90, RefineTier.Alloy, I("Titanium", 9), I("Aluminum", 1)),
        new(Furnace, "Nichrome", 10, 60, RefineTier.Alloy, I("Nickel", 8), I("Chromium", 2)),
        new(Furnace, "Electrum", 10, 60, RefineTier.Alloy, I("Gold", 7), I("Silver", 3)),
        new(Electrolyser, "Aluminum", 3, 90, RefineTier.Refined, I("Bauxite", 10)),
        new(Electrolyser, "Titanium", 3, 120, RefineTier.Refined, I("Ilmenite Ore", 10), I("Carbon", 2)),
        new(Electrolyser, "Gold", 2, 90, RefineTier.Refined, I("Gold Ore", 10)),
        new(Electrolyser, "Silver", 3, 90, RefineTier.Refined, I("Silver Ore", 10)),
        new(Electrolyser, "Hydrogen", 5, 60, RefineTier.Refined, I("Water", 10)),
        new(HydrogenCompressor, "Hytherium", 1, 120, RefineTier.Refined, I("Hydrogen", 50)),
        new(WaterProcessor, "Water", 40, 30, RefineTier.Refined, I("Ice Chunk", 10)),
    };
}
