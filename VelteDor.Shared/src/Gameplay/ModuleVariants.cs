using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Groups the inventory-style module names that look identical unless you compare them mirrored and outline to outline.
/// </summary>
public static class ModuleVariants
{
    // Inventory names, not scene names. The first member of each group is the one stock is counted under.
    private static readonly string[][] Groups =
    {
        new[] { "Aquilon Wing 1", "Aquilon Wing Mirrored", "Aquilon Wing 2", "Aquilon Wing 3", "Aquilon Wing 4", "Aquilon Wing 5" },
        new[] { "Caliburn Armor 01", "Caliburn Armor 01 Mirrored" },
        new[] { "Caliburn Armor 02", "Caliburn Armor 02 Mirrored" },
        new[] { "Caliburn Vent", "Caliburn Vent Mirrored" },
        new[] { "Caliburn Wing 01", "Caliburn Wing 01 Mirrored" },
        new[] { "Caliburn Wing 02", "Caliburn Wing 02 Mirrored" },
        new[] { "Caliburn Wing 03", "Caliburn Wing 03 Mirrored" },
        new[] { "Okamura Engine", "Okamura Engine Mirrored" },
        new[] { "Okamura Nozzle", "Okamura Nozzle Mirrored" },
        new[] { "Protonyx Wing", "Protonyx Wing Mirrored" },
        new[] { "Talonworks Acc", "Talonworks Acc Mirrored" },
        new[] { "Vulpine Engine2", "Vulpine Engine2 Mirrored" },
        new[] { "Kestrel Body 2 L", "Kestrel Body 2 R" },
    };

    private static readonly Dictionary<string, string[]> ByName = BuildIndex();

    private static Dictionary<string, string[]> BuildIndex()
    {
        // Case-insensitive, so ItemNameOf, HasVariants and Next accept any casing of a member
        // name.
        var index = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in Groups)
        {
            foreach (var member in group)
            {
                // Add throws on a repeated name, and the comparer ignores case, so a name listed
                // in two groups, even differing only in case, stops this type from initialising at
                // all.
                index.Add(member, group);
            }
        }

        return index;
    }

    public static IReadOnlyList<string[]> All => Groups;

    /// <summary>
    /// The group member whose item stands for the configuration when stock is counted. Every
    /// member of a group lands on one combined stock line under the group's first member.
    /// Returns the name unchanged when it belongs to no group.
    /// </summary>
    public static string ItemNameOf(string moduleName)
    {
        if (string.IsNullOrWhiteSpace(moduleName))
        {
            // Null becomes an empty string, while blank or whitespace-only input is returned as it
            // is.
            return moduleName ?? string.Empty;
        }

        // Lookup trims, but a name that matches no group comes back untrimmed, exactly as passed
        // in.
        return ByName.TryGetValue(moduleName.Trim(), out var group) ? group[0] : moduleName;
    }

    public static bool HasVariants(string moduleName)
    {
        return !string.IsNullOrWhiteSpace(moduleName) && ByName.ContainsKey(moduleName.Trim());
    }

    /// <summary>
    /// One-based position within the variant group, for the label, e.g. 2 of 2. A module without
    /// variants is its own group of one, so the list line can show "1 of 1" uniformly.
    /// </summary>
    public static (int Index, int Total) PositionOf(string moduleName)
    {
        if (!HasVariants(moduleName))
        {
            return (1, 1);
        }

        // HasVariants has just confirmed the trimmed key, so this indexer cannot miss.
        var group = ByName[moduleName.Trim()];
        return (IndexIn(group, moduleName.Trim()) + 1, group.Length);
    }

    /// <summary>
    /// The member that follows within the group, wrapping. A module without variants is returned
    /// unchanged, so the cycle key quietly does nothing on anything that has no twin.
    /// </summary>
    public static string Next(string moduleName)
    {
        if (!HasVariants(moduleName))
        {
            return moduleName;
        }

        var group = ByName[moduleName.Trim()];
        // Wraps round: the last member leads back to the first. For the six-member Aquilon group,
        // "Aquilon Wing 5" leads to "Aquilon Wing 1".
        return group[(IndexIn(group, moduleName.Trim()) + 1) % group.Length];
    }

    private static int IndexIn(string[] group, string name)
    {
        for (int i = 0; i < group.Length; i++)
        {
            if (string.Equals(group[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // Only reached if the name is absent from the group. Callers look the group up by that
        // same name first, so they never hit this.
        return 0;
    }
}
