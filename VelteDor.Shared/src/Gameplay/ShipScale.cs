/*
 * Turns a module layout into a hull volume and a per-type slot report. Measure keeps modules that
 * have shape data and are not weapons or slot-typed, builds a canonical text key for each part,
 * and then either returns a cached (volume, loose module count) pair or has ShipVolume measure the
 * placed shapes. Evaluate calls Measure, counts slot-typed modules and engines, and pairs each
 * slot type's count with its limit. Engine limits come from the engine count and the other limits
 * from the measured volume. The shape table and the layout cache are shared static state, touched
 * only while Gate is held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>Used and allowed slots of one slot type.</summary>
public sealed class SlotCount
{
    public SlotCount(ShipSlotType type, int used, int limit)
    {
        Type = type;
        Used = used;
        Limit = limit;
    }

    public ShipSlotType Type { get; }
    public int Used { get; }
    public int Limit { get; }
    /// <summary>
    /// A count equal to the limit still fits; only a count above the limit makes this slot type
    /// over.
    /// </summary>
    public bool IsOver => Used > Limit;
}

/// <summary>A ship design's measured scale and its slot usage per slot type.</summary>
public sealed class ShipDesignReport
{
    public ShipDesignReport(double scaleM3, int looseModules, int engines, List<SlotCount> slots)
    {
        ScaleM3 = scaleM3;
        LooseModules = looseModules;
        Engines = engines;
        Slots = slots;
    }

    public double ScaleM3 { get; }
    public int LooseModules { get; }
    public int Engines { get; }
    public List<SlotCount> Slots { get; }

    /// <summary>
    /// Also true when Slots is empty.
    /// </summary>
    public bool Fits => Slots.All(s => !s.IsOver);

    /// <summary>
    /// Throws when no entry has the type; reports built by Evaluate hold one entry for every
    /// ShipSlotType value.
    /// </summary>
    public SlotCount Of(ShipSlotType type) => Slots.First(s => s.Type == type);

    /// <summary>
    /// Example: General at 7 of 6 with the other types in limit gives "General slots 7/6"; the text
    /// is empty when the design fits.
    /// </summary>
    public string OverText => string.Join(", ", Slots.Where(s => s.IsOver).Select(s => $"{s.Type} slots {s.Used}/{s.Limit}"));
}

/// <summary>
/// Measures a ship's hull volume from its hull parts (modules that are neither weapons nor slot-typed and
/// that have shape data), and evaluates a design against the slot limits. Results are cached per layout.
/// </summary>
public static class ShipScale
{
    /// <summary>
    /// When this many layouts are cached, the oldest is dropped before a new one is added.
    /// </summary>
    const int CacheLimit = 512;

    static readonly object Gate = new object();
    static readonly Dictionary<string, (double, int)> Cache = new Dictionary<string, (double, int)>(StringComparer.Ordinal);
    /// <summary>
    /// Layout keys in insertion order, so eviction is first in, first out.
    /// </summary>
    static readonly Queue<string> CacheOrder = new Queue<string>();
    /// <summary>
    /// Loaded on first use and kept from then on, so replacing ShapeSource after the first load has
    /// no effect.
    /// </summary>
    static Dictionary<string, ModuleShape> _shapes;

    /// <summary>Where the module shape data is read from.</summary>
    public static Func<Stream> ShapeSource { get; set; } = () => typeof(ShipScale).Assembly.GetManifestResourceStream("module_shapes.bin");

    static Dictionary<string, ModuleShape> Shapes
    {
        get
        {
            // Not locked here; HasShape and Measure reach it only while holding Gate. A null
            // stream throws and leaves the field null, so the next access tries the load again.
            if (_shapes == null)
            {
                using (Stream stream = ShapeSource())
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("The module shape data is missing: ship scale cannot be worked out.");
                    }
                    _shapes = ModuleShape.Load(stream);
                }
            }
            return _shapes;
        }
    }

    public static bool HasShape(string prefabName)
    {
        lock (Gate)
        {
            return Shapes.ContainsKey(prefabName);
        }
    }

    public static bool IsHullPart(string prefabName, ItemDefinition item)
    {
        // An unknown item counts as a hull part whenever its shape is known; a known item is
        // excluded if it is a weapon or names a slot type.
        return HasShape(prefabName)
            && (item == null || !ShipBuildCost.IsWeapon(item) && !ShipSlotTypes.TryGet(item.ModuleStats, out _));
    }

    /// <summary>The ship's hull volume in m³ (rounded to two places) and the number of loose modules.</summary>
    public static (double, int) Measure(IReadOnlyList<ShipModuleData> modules, Func<string, ItemDefinition> itemOf)
    {
        lock (Gate)
        {
            var parts = new List<(string Key, ModuleShape Shape, ShipModuleData Module, bool IsCockpit)>();
            foreach (ShipModuleData module in modules)
            {
                ItemDefinition item = itemOf(module.PrefabName);
                // Same filter as IsHullPart: unknown items are kept, while weapons and slot-typed
                // modules are skipped.
                if (item != null && (ShipBuildCost.IsWeapon(item) || ShipSlotTypes.TryGet(item.ModuleStats, out _)))
                    continue;
                if (!Shapes.TryGetValue(module.PrefabName, out ModuleShape shape))
                    continue;

                // An out-of-range size step is keyed and measured as step 1, as
                // ModuleSizeSteps.Multiplier also treats it.
                int size = ModuleSizeSteps.IsValid(module.Size) ? module.Size : 1;
                // Invariant culture keeps the key the same under every locale; positions are kept
                // to three decimals and rotations to two, so layouts that differ only below that
                // precision share one cache entry.
                string key = string.Format(CultureInfo.InvariantCulture, "{0},{1:0.###},{2:0.###},{3:0.###},{4:0.##},{5:0.##},{6:0.##},{7}",
                    module.PrefabName, module.PosX, module.PosY, module.PosZ, module.RotX, module.RotY, module.RotZ, size);
                parts.Add((key, shape, module, item != null && item.HasSubtype(ItemSubtype.Cockpit)));
            }

            // A layout with no hull parts has zero volume and zero loose modules, and it is not
            // cached.
            if (parts.Count == 0)
                return (0d, 0);

            // Sorting makes the key independent of module order, so the same parts listed in
            // another order hit the same entry.
            parts.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            var cacheKey = new StringBuilder();
            foreach (var part in parts)
            {
                // The cockpit flag is in the key because it is passed to ShipVolume for each part.
                cacheKey.Append(part.Key).Append(part.IsCockpit ? "!|" : "|");
            }
            string layout = cacheKey.ToString();

            if (Cache.TryGetValue(layout, out (double, int) cached))
                return cached;

            ScaleResult result = ShipVolume.Measure(
                parts.Select(p => new Placed(p.Shape, p.Module.PosX, p.Module.PosY, p.Module.PosZ, p.Module.RotX, p.Module.RotY, p.Module.RotZ,
                    ModuleSizeSteps.Multiplier(ModuleSizeSteps.IsValid(p.Module.Size) ? p.Module.Size : 1), p.IsCockpit)).ToList(),
                new ShipVolume.Settings());
            (double, int) measured = (Math.Round(result.ScaleM3, 2), result.LooseModules);

            // Entries are evicted by age alone, so a cache hit does not keep a layout from being
            // dropped.
            if (CacheOrder.Count >= CacheLimit)
            {
                Cache.Remove(CacheOrder.Dequeue());
            }
            Cache[layout] = measured;
            CacheOrder.Enqueue(layout);
            return measured;
        }
    }

    /// <summary>Measures the design and counts its slot usage against the limits for its scale.</summary>
    public static ShipDesignReport Evaluate(IReadOnlyList<ShipModuleData> modules, Func<string, ItemDefinition> itemOf)
    {
        (double scaleM3, int looseModules) = Measure(modules, itemOf);
        var used = new Dictionary<ShipSlotType, int>();
        int engines = 0;
        foreach (ShipModuleData module in modules)
        {
            // A module whose item is unknown gets null stats and counts toward neither slots nor
            // engines.
            ModuleStats stats = itemOf(module.PrefabName)?.ModuleStats;
            if (ShipSlotTypes.TryGet(stats, out ShipSlotType type))
            {
                used[type] = used.TryGetValue(type, out int count) ? count + 1 : 1;
            }
            else if (ShipSlotLimits.IsEngine(stats))
            {
                engines++;
            }
        }

        var slots = new List<SlotCount>();
        // Every ShipSlotType value gets an entry, even with zero used.
        foreach (ShipSlotType type in Enum.GetValues<ShipSlotType>())
        {
            // Example: three engines give 6 Engine slots; at 20.12 m³, four times the reference,
            // General gets 12, Energy 4 and Computing 2.
            int limit = type == ShipSlotType.Engine
                ? ShipSlotLimits.EngineSlots(engines)
                : ShipSlotLimits.FromScale(type, scaleM3);
            slots.Add(new SlotCount(type, used.TryGetValue(type, out int count) ? count : 0, limit));
        }
        return new ShipDesignReport(scaleM3, looseModules, engines, slots);
    }
}
