using System;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Reads a module's slot type from its catalogue stats.
/// </summary>
public static class ShipSlotTypes
{
    /// <summary>Every slot type, in index order.</summary>
    public static readonly ShipSlotType[] All = { ShipSlotType.Engine, ShipSlotType.Energy, ShipSlotType.General, ShipSlotType.Computing };

    /// <summary>The slot type named by the module's ShipSlot field, compared case-insensitively.
    /// False when the field is missing or names no slot type.</summary>
    public static bool TryGet(ModuleStats stats, out ShipSlotType type)
    {
        type = ShipSlotType.General;
        // Whitespace around the name is ignored; a missing field becomes an empty string, which
        // matches no slot type.
        string slot = stats?.ShipSlot?.Trim() ?? string.Empty;
        foreach (ShipSlotType candidate in All)
        {
            if (string.Equals(slot, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                type = candidate;
                return true;
            }
        }
        return false;
    }
}
