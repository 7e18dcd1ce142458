using VelteDor.Shared.Items;

namespace VelteDor.Shared.Combat;

/// <summary>
/// Damage of a volley after the target's resistance. A round's damage class follows its launcher:
/// ballistic, rocket and precision weapons hit armour (kinetic resistance), beam weapons deal heat,
/// every other weapon deals PEM, which shields resist.
/// </summary>
public static class WeaponDamageCalculator
{
    /// <summary>No resistance stops more than this share of a hit.</summary>
    public const float MaxResistance = 0.9f;

    /// <summary>
    /// Picks the target resistance that applies to this weapon and ammunition; resistances are
    /// fractions of damage stopped.
    /// </summary>
    /// <param name="armor">Target kinetic resistance.</param>
    /// <param name="shield">Target PEM resistance.</param>
    /// <param name="resistance">Target heat resistance.</param>
    public static float ResistanceForAmmo(ModuleStats? ammo, ModuleStats? weapon, float armor, float shield, float resistance)
    {
        float value = DamageClass(ammo, weapon) switch
        {
            AmmunitionTypes.Kinetic => armor,
            AmmunitionTypes.Heat => resistance,
            _ => shield,
        };
        return Math.Clamp(value, 0f, MaxResistance);
    }

    /// <summary>Base damage of weapon and round per hit, times hits, less the resistance share.</summary>
    public static float MitigatedDamage(ModuleStats? weapon, ModuleStats? ammo, int hits, float resistance)
    {
        if (hits <= 0)
            return 0f;
        float perHit = Math.Max(0f, weapon?.BaseDamage ?? 0f) + Math.Max(0f, ammo?.BaseDamage ?? 0f);
        return perHit * hits * (1f - Math.Clamp(resistance, 0f, MaxResistance));
    }

    private static string DamageClass(ModuleStats? ammo, ModuleStats? weapon)
    {
        foreach (var stats in new[] { ammo, weapon })
        {
            if (stats is null)
                continue;
            if (Has(stats, ItemSubtype.BeamWeapon))
                return AmmunitionTypes.Heat;
            if (Has(stats, ItemSubtype.Ballistic) || Has(stats, ItemSubtype.RocketLauncher) || Has(stats, ItemSubtype.PrecisionWeapon))
                return AmmunitionTypes.Kinetic;
        }
        return AmmunitionTypes.Pem;
    }

    private static bool Has(ModuleStats stats, ItemSubtype subtype) => Array.IndexOf(stats.Subtypes, subtype) >= 0;
}
