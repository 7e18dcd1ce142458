using System;
using System.Collections.Generic;
using VelteDor.Shared;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// How much a "Recolour" commit has to pay.
///
/// This is the pure counting half of the rule. It decides *how many modules* the player painted, and it
/// decides that by comparing two module lists rather than by trusting the client to say how many it
/// repainted — a tampered count would otherwise let a player repaint their whole hull for 1 GC.
///
/// Everything here is plain data in, numbers out, so it is unit-tested directly.
/// </summary>
public static class ShipPaintPricing
{
    /// <summary>The item definition id of the Galactic Credit, the currency a repaint is paid in.</summary>
    public const int GalacticCreditDefinitionId = 1;

    /// <summary>Credits per repainted module. The price does not depend on a module's size.</summary>
    public const int CreditsPerPaintedModule = 1;

    const float PositionEpsilon = 0.01f;
    const float RotationEpsilon = 0.01f;

    /// <summary>
    /// Counts the modules whose paint differs between a ship's current layout and the one being committed.
    ///
    /// Returns false when the layouts are not the same ship — a different module count, or a module moved
    /// or turned. A "Recolour" commit cannot have done any of those things, so an unmatched pair is evidence
    /// of a tampered request rather than of a colour change, and the caller refuses it.
    ///
    /// Position and rotation are matched with a small epsilon rather than exact equality to absorb wire
    /// precision drift.
    ///
    /// All five colour channels count as paint. The item name is compared ModuleVariants.ItemNameOf-folded,
    /// so a module whose variant was picked differently still matches the module it stands for.
    /// </summary>
    public static bool TryCountPaintedModules(IReadOnlyList<ShipModuleData> oldModules, IReadOnlyList<ShipModuleData> newModules, out int paintedModuleCount)
    {
        paintedModuleCount = 0;

        if (oldModules == null || newModules == null || oldModules.Count != newModules.Count)
            return false;

        var next = new bool[newModules.Count];
        for (int i = 0; i < oldModules.Count; i++)
        {
            ShipModuleData before = oldModules[i];
            if (before == null)
                return false;

            // Matching is by folded name and position only; rotation is checked after the pair is
            // chosen, so a turned module fails the commit rather than being matched with another.
            int match = FindMatchingModuleIndex(newModules, before, next);
            if (match < 0)
                return false;
            // Each new module can be claimed by only one old module, so two identical modules at
            // one spot pair off one-to-one instead of both matching the first.
            next[match] = true;

            ShipModuleData after = newModules[match];
            // A module that matched by name and position but turned is not a repaint, so the whole
            // commit is refused.
            if (!SameRotation(before, after))
                return false;

            // One module counts once however many of its five channels changed, e.g. primary and
            // accent both changed → 1 credit.
            if (ColorsDiffer(before, after))
                paintedModuleCount++;
        }

        return true;
    }

    static int FindMatchingModuleIndex(IReadOnlyList<ShipModuleData> modules, ShipModuleData key, bool[] used)
    {
        for (int i = 0; i < modules.Count; i++)
        {
            // Skipping claimed entries is what stops one new module from being paired with several
            // old ones.
            if (used[i])
                continue;

            ShipModuleData module = modules[i];
            // Null entries in the new list are never matched, so any null there leaves an old
            // module unmatched and the count fails.
            if (module == null)
                continue;

            // Names are folded through ModuleVariants.ItemNameOf on both sides, so a different
            // variant of the same item still matches.
            if (!string.Equals(ModuleVariants.ItemNameOf(module.PrefabName), ModuleVariants.ItemNameOf(key.PrefabName), StringComparison.Ordinal))
                continue;

            // Each axis is checked on its own, so the tolerance is a box of ±0.01 per axis, not a
            // sphere.
            if (Math.Abs(module.PosX - key.PosX) > PositionEpsilon
                || Math.Abs(module.PosY - key.PosY) > PositionEpsilon
                || Math.Abs(module.PosZ - key.PosZ) > PositionEpsilon)
                continue;

            return i;
        }

        return -1;
    }

    static bool SameRotation(ShipModuleData a, ShipModuleData b)
    {
        return Math.Abs(a.RotX - b.RotX) <= RotationEpsilon
            && Math.Abs(a.RotY - b.RotY) <= RotationEpsilon
            && Math.Abs(a.RotZ - b.RotZ) <= RotationEpsilon;
    }

    static bool ColorsDiffer(ShipModuleData a, ShipModuleData b)
    {
        return a.ColorPrimary != b.ColorPrimary
            || a.ColorSecondary != b.ColorSecondary
            || a.ColorAccent != b.ColorAccent
            || a.ColorFourth != b.ColorFourth
            || a.ColorFifth != b.ColorFifth;
    }
}
