namespace VelteDor.Shared.Items;

/// <summary>
/// Energy use of a module: a constant-drain module draws <see cref="ModuleStats.EnergyDrain"/> MJ
/// every second while powered, an active one spends it once per use.
/// </summary>
public static class ModuleStatsEnergy
{
    public static float PassiveMjPerSec(ModuleStats stats) =>
        stats.EnergyDrainKind == ModuleEnergyDrainKind.Constant ? Math.Max(0f, stats.EnergyDrain) : 0f;

    public static float ActiveCostMj(ModuleStats stats) =>
        stats.EnergyDrainKind == ModuleEnergyDrainKind.Active ? Math.Max(0f, stats.EnergyDrain) : 0f;
}
