using System;
using System.Collections.Generic;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// The maximum number of module slots of each kind a ship may mount; installing past any of them is
/// refused.
///
/// Engine slots come from the installed engines: each engine carries <see cref="EngineSlotsPerEngine"/>
/// slots with it. Every other slot type grows with the square root of the ship's volume relative to the
/// reference hull, and never drops below its floor:
///
///     slots = max(floor, floor(base * sqrt(V / 5.03)))
///
/// The square root keeps the growth gentle: a ship with four times the volume gets twice the slots.
/// </summary>
public static class ShipSlotLimits
{
    /// <summary>The reference hull volume at which each slot type has exactly its base count.</summary>
    public const double ReferenceScaleM3 = 5.03;

    /// <summary>Slots per engine on the hull.</summary>
    public const int EngineSlotsPerEngine = 2;

    /// <summary>Whether a module is an engine: it has the Engine subtype and is not itself a slot-typed
    /// module.</summary>
    public static bool IsEngine(ModuleStats stats)
    {
        // A module that names a slot type is counted as that slot, never as an engine, even if it
        // also has the Engine subtype.
        return stats?.Subtypes != null
            && Array.IndexOf(stats.Subtypes, ItemSubtype.Engine) >= 0
            && !ShipSlotTypes.TryGet(stats, out _);
    }

    /// <summary>Engine slots for a ship carrying the given number of engines.
    /// 0 engines → 0 slots, 1 → 2, 2 → 4.</summary>
    public static int EngineSlots(int installedEngines) => Math.Max(0, installedEngines) * EngineSlotsPerEngine;

    /// <summary>The base count at the reference scale and the floor for one slot type.</summary>
    static System.ValueTuple<int, int> Row(ShipSlotType type)
    {
        switch (type)
        {
            // The tuple is (base at 5.03 m³, floor). Energy: at 20.12 m³ the ratio is 4, so
            // floor(2 × 2) = 4 slots.
            case ShipSlotType.Energy: return (2, 2);
            case ShipSlotType.General: return (6, 4);
            // Every other slot type, Computing included, gets base 1 and floor 1.
            default: return (1, 1);
        }
    }

    /// <summary>The slot limit for one slot type at the given ship scale (cubic meters).</summary>
    public static int FromScale(ShipSlotType type, double scaleM3)
    {
        if (type == ShipSlotType.Engine)
        {
            // Engine limits depend only on the engine count, so asking for them by scale is a
            // caller error.
            throw new ArgumentException("Engine slots come from the installed engines, not from the scale value.", nameof(type));
        }
        (int beyond, int floor) = Row(type);
        // A zero or negative scale gives ratio 0, so the result falls back to the floor.
        double ratio = scaleM3 > 0 ? scaleM3 / ReferenceScaleM3 : 0;
        // The 1e-9 stops a product such as 2 × sqrt(4) from landing just under 4 and flooring to
        // 3.
        return Math.Max(floor, (int)Math.Floor(beyond * Math.Sqrt(ratio) + 1e-9));
    }

    /// <summary>Which slot types the given modules exceed at the given ship scale — empty when the
    /// modules fit. <paramref name="statsOf"/> resolves a placed module name to its item-definition stats
    /// (null when unknown, which never counts).</summary>
    public static List<(ShipSlotType type, int used, int limit)> Over(IEnumerable<string> moduleNames, double scaleM3, Func<string, ModuleStats> statsOf)
    {
        // Indexing by (int)type assumes the enum values match positions in ShipSlotTypes.All.
        var used = new int[ShipSlotTypes.All.Length];
        int engines = 0;
        foreach (string name in moduleNames)
        {
            ModuleStats stats = statsOf(name);
            // A slot-typed module uses a slot; an engine only raises the engine limit. A module is
            // never both.
            if (ShipSlotTypes.TryGet(stats, out ShipSlotType type))
            {
                used[(int)type]++;
            }
            else if (IsEngine(stats))
            {
                engines++;
            }
        }
        var over = new List<(ShipSlotType, int, int)>();
        foreach (ShipSlotType type in ShipSlotTypes.All)
        {
            // Engines add to the limit and never use engine slots themselves, so engine slots are
            // filled only by modules whose ShipSlot names Engine.
            int limit = type == ShipSlotType.Engine
                ? EngineSlots(engines)
                : FromScale(type, scaleM3);
            if (used[(int)type] > limit)
            {
                over.Add((type, used[(int)type], limit));
            }
        }
        return over;
    }
}
