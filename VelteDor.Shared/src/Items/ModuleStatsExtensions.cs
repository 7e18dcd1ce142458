namespace VelteDor.Shared.Items.Extensions;

/// <summary>Questions asked of a module's stats by the weapon, magazine and mining code.</summary>
public static class ModuleStatsExtensions
{
    /// <summary>The subtypes that make a module a weapon.</summary>
    internal static readonly ItemSubtype[] WeaponSubtypes =
    {
        ItemSubtype.DirectionalWeapon, ItemSubtype.RocketLauncher, ItemSubtype.Ballistic,
        ItemSubtype.BeamWeapon, ItemSubtype.PrecisionWeapon,
    };

    public static bool IsWeapon(this ModuleStats stats) =>
        stats.Subtypes.Any(s => Array.IndexOf(WeaponSubtypes, s) >= 0) || stats.BaseDamage > 0f;

    public static bool IsMiningTool(this ModuleStats stats) =>
        Array.IndexOf(stats.Subtypes, ItemSubtype.Miner) >= 0 || stats.HarvestSpeed > 0f;

    public static bool HasMagazine(this ModuleStats stats) => stats.MagazineSize > 0;

    public static int MagazineRounds(this ModuleStats stats) => Math.Max(0, stats.MagazineSize);

    public static float FullReloadSeconds(this ModuleStats stats) => Math.Max(0f, stats.ReloadSeconds);

    /// <summary>True when the ammunition's name is one this weapon lists, or when it lists none.</summary>
    public static bool AcceptsAmmunitionName(this ModuleStats stats, string? ammunitionName)
    {
        if (string.IsNullOrWhiteSpace(ammunitionName)) return false;
        if (string.IsNullOrWhiteSpace(stats.AmmunitionNames)) return true;
        return stats.AmmunitionNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(n => n.Equals(ammunitionName.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
