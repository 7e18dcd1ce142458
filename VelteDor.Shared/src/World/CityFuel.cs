using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace VelteDor.Shared.World;

/// <summary>
/// One device that burns a fuel to run: each burns <see cref="PerHour"/> of it per hour, and every unit
/// of it burnt leaves <see cref="WastePerFuel"/> units of <see cref="CityFuel.WasteItem"/> to be carried
/// away.
/// </summary>
public sealed class CityFuelDef
{
    /// <summary>The burning device.</summary>
    public readonly string Device;

    /// <summary>The fuel item it burns.</summary>
    public readonly string Item;

    /// <summary>Units of <see cref="Item"/> burnt per device per hour.</summary>
    public readonly int PerHour;

    /// <summary>Units of <see cref="CityFuel.WasteItem"/> each unit burnt leaves behind.</summary>
    public readonly int WastePerFuel;

    public CityFuelDef(string device, string item, int perHour, int wastePerFuel)
    {
        Device = device;
        Item = item;
        PerHour = perHour;
        WastePerFuel = wastePerFuel;
    }

    /// <summary>Units of waste one device leaves behind per hour.</summary>
    public int WastePerHour => PerHour * WastePerFuel;
}

/// <summary>
/// The fuel and waste book a city keeps: which device burns what, and the two pools the city carries
/// them in ('Fuel' and 'Waste', as <c>Name=amount</c> pairs).
/// </summary>
public static class CityFuel
{
    /// <summary>The item a burned fuel leaves behind.</summary>
    public const string WasteItem = "Radioactive Waste";

    /// <summary>The units of fuel one running device can hold.</summary>
    public const int FuelCapacityPerUnit = 100;

    /// <summary>The units of waste one running device can hold.</summary>
    public const int WasteCapacityPerUnit = 50;

    /// <summary>Every device that burns fuel.</summary>
    public static IReadOnlyList<CityFuelDef> All => AllFuels;

    /// <summary>The burn rule for a device, or null when it burns no fuel.</summary>
    public static CityFuelDef? For(string? device)
    {
        // This is a linear, case-insensitive scan of a two-entry table. A null device never
        // matches and gives null.
        for (int i = 0; i < AllFuels.Length; i++)
        {
            if (string.Equals(AllFuels[i].Device, device, StringComparison.OrdinalIgnoreCase)) return AllFuels[i];
        }
        return null;
    }

    /// <summary>Reads a pool: semicolon separated <c>Name=amount</c> pairs, keeping positive amounts.
    /// Empty text is an empty pool.</summary>
    public static Dictionary<string, double> Parse(string? text)
    {
        var pools = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return pools;
        foreach (string part in text.Split(';'))
        {
            // The last '=' is used, so a name containing '=' keeps it. A part with no name, or no
            // '=', is skipped.
            int at = part.LastIndexOf('=');
            if (at <= 0) continue;
            // Zero, negative and unparseable amounts are dropped. A repeated name keeps its last
            // amount.
            if (double.TryParse(part.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double amount) && amount > 0d)
            {
                pools[part.Substring(0, at)] = amount;
            }
        }
        return pools;
    }

    /// <summary>Writes a pool back out, dropping empties.</summary>
    public static string Format(IReadOnlyDictionary<string, double>? fuel)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < AllFuels.Length; i++)
        {
            // Only devices listed in AllFuels are written, in table order. Any other name in the
            // dictionary is silently lost on a Parse/Format round trip.
            if (fuel == null || !fuel.TryGetValue(AllFuels[i].Device, out double amount) || amount <= 0d) continue;
            if (sb.Length > 0) sb.Append(';');
            // This uses the same three-decimal invariant format that Parse reads back. Amounts
            // below 0.0005 therefore print as "0" and are then skipped on the next Parse.
            sb.Append(AllFuels[i].Device).Append('=').Append(amount.ToString("0.###", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>One device's stored amount of a pool ('Fuel' or 'Waste'), or zero when it is empty.</summary>
    public static double Stored(string? fuelText, string device)
        => Parse(fuelText).TryGetValue(device, out double amount) ? amount : 0d;

    /// <summary>The most units of a fuel a city can hold: 100 per running unit of it.</summary>
    public static double FuelCapacity(IReadOnlyDictionary<string, int>? counts, string device)
    {
        // The capacity is per running unit. For example, three reactors hold 3 × 100 = 300 units
        // of fuel, while zero, negative or missing counts give 0.
        if (counts == null || !counts.TryGetValue(device, out int n) || n <= 0) return 0d;
        return n * (double)FuelCapacityPerUnit;
    }

    /// <summary>The most units of waste a city can hold: 50 per running unit of its burner.</summary>
    public static double WasteCapacity(IReadOnlyDictionary<string, int>? counts, string device)
    {
        // For example, three generators hold 3 × 50 = 150 units of waste.
        if (counts == null || !counts.TryGetValue(device, out int n) || n <= 0) return 0d;
        return n * (double)WasteCapacityPerUnit;
    }

    /// <summary>
    /// Device names must match the CityDevices catalogue entries. Both burn 1 unit per hour with 1
    /// waste per unit, so WastePerHour is 1.
    /// </summary>
    private static readonly CityFuelDef[] AllFuels =
    {
        new("Fusion Reactor Core", "Fuel Rod", perHour: 1, wastePerFuel: 1),
        new("Power Generator", "Uraninite", perHour: 1, wastePerFuel: 1),
    };
}
