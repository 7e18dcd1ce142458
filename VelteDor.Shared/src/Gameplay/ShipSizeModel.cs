using System;
using System.Collections.Concurrent;
using System.Linq;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Computes a ship's size from its DNA — the module layout itself: the bounding sphere of its module
/// volumes, clamped between MinRadiusM and MaxRadiusM. Deterministic in the DNA; results are cached per
/// DNA.
/// </summary>
public static class ShipSizeModel
{
    /// <summary>Floor for a ship that places no module with a known radius.</summary>
    public const float MinRadiusM = 1.5f;

    /// <summary>Ceiling on a computed ship radius.</summary>
    public const float MaxRadiusM = 400f;

    const int MaxCachedDnas = 4096;
    static readonly ConcurrentDictionary<string, float> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Radius of a ship's module volumes, from its DNA.
    /// </summary>
    public static float RadiusMeters(string dna)
    {
        // Blank DNA is not cached and always gives the minimum radius.
        if (string.IsNullOrWhiteSpace(dna)) return MinRadiusM;
        if (Cache.TryGetValue(dna, out float known)) return known;

        float radius = Compute(dna);
        // When the cache is full it is cleared completely rather than trimmed; results are
        // deterministic, so they are simply computed again.
        if (Cache.Count >= MaxCachedDnas) Cache.Clear();
        Cache[dna] = radius;
        return radius;
    }

    /// <summary>
    /// Measured hull radii by module name. When present for a module it is used instead of that module's
    /// bounds-table radius.
    /// </summary>
    public static readonly ConcurrentDictionary<string, float> NpcHullRadiusM = new(StringComparer.Ordinal);

    public static float Compute(string dna)
    {
        float radius = 0;
        foreach (ShipModuleData module in ShipVisualDNA.DecodeModules(dna))
        {
            string name = ItemDatabase.ResolveLegacyModuleName(module.PrefabName);

            float bounds;
            // A radius in NpcHullRadiusM replaces the table radius and is not scaled by the
            // module's size.
            if (NpcHullRadiusM.TryGetValue(name, out float npcRadius))
            {
                bounds = npcRadius;
            }
            else
            {
                // A module with no known radius adds nothing to the ship size.
                if (!ModuleBoundsTable.RadiusMm.TryGetValue(name, out int mm)) continue;

                bounds = (mm / 1000f) * ModuleVisualSizeUtility.GetVisualMultiplier(module.Size);
            }

            float distance = (float)Math.Sqrt(module.PosX * module.PosX + module.PosY * module.PosY + module.PosZ * module.PosZ);
            // Distance is measured from the ship origin, so the sphere is centred there and not on
            // the modules' centroid.
            radius = Math.Max(radius, distance + bounds);
        }
        float radiusScale = 1f;
        return Math.Min(MaxRadiusM, Math.Max(MinRadiusM, radius * radiusScale));
    }
}
