using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VelteDor.Shared.World;

/// <summary>
/// One storage tank in the water network: position, capacity and its
/// instance key.
/// </summary>
public sealed class CityWaterTank
{
    public float X;
    public float Y;
    public float Z;
    public double Capacity;
    public string Key = string.Empty;
}

/// <summary>
/// One water consumer in the network: device name, position and instance key.
/// </summary>
public sealed class CityWaterConsumer
{
    public float X;
    public float Y;
    public float Z;
    public string Name = string.Empty;
    public string Key = string.Empty;
}

/// <summary>
/// The parsed water network of one placement: storage tanks and consumers.
/// </summary>
public sealed class CityWaterLayout
{
    public readonly List<CityWaterTank> Tanks = new List<CityWaterTank>();
    public readonly List<CityWaterConsumer> Consumers = new List<CityWaterConsumer>();

    /// <summary>The consumers of one device kind, ordered by key.</summary>
    public List<CityWaterConsumer> ConsumersOf(string device)
    {
        var found = new List<CityWaterConsumer>();
        for (int i = 0; i < Consumers.Count; i++)
        {
            if (string.Equals(Consumers[i].Name, device, StringComparison.OrdinalIgnoreCase))
            {
                found.Add(Consumers[i]);
            }
        }

        // Ordinal key order keeps the consumer sequence the same on server and client, whatever
        // the DNA order.
        found.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return found;
    }
}

/// <summary>
/// Pure helpers of the city water network: layouts of tanks and consumers,
/// the supply range test and the per-tank balance ledger.
/// </summary>
public static class CityWater
{
    /// <summary>
    /// Supply range (m) between a consumer and a tank.
    /// </summary>
    public const float RangeM = 15f;

    /// <summary>Parses one placement's tanks and consumers (city DNA positions).</summary>
    public static CityWaterLayout LayoutOf(string dna)
    {
        var layout = new CityWaterLayout();
        // A device that both stores and drinks water is added to both lists under the same key.
        foreach (var def in CityDevices.All)
        {
            var isTank = def.WaterCapacity > 0f;
            var isDrink = def.WaterDemandPerHour > 0f;
            if (!isTank && !isDrink)
            {
                continue;
            }

            foreach (var key in CityTurrets.KeysOfDeviceInDna(dna ?? string.Empty, def.Name))
            {
                // Keys without a readable position are skipped, so a device can be missing from
                // the layout.
                if (!CityTurrets.TryGetPosition(key, out var x, out var y, out var z))
                {
                    continue;
                }

                if (isTank)
                {
                    layout.Tanks.Add(new CityWaterTank { Key = key, X = x, Y = y, Z = z, Capacity = def.WaterCapacity });
                }

                if (isDrink)
                {
                    layout.Consumers.Add(new CityWaterConsumer { Name = def.Name, Key = key, X = x, Y = y, Z = z });
                }
            }
        }

        return layout;
    }

    /// <summary>
    /// Builds a synthetic layout from device counts: one "Kind#index" tank
    /// per storage device and one consumer per consuming device, with
    /// positions at zero.
    /// </summary>
    public static CityWaterLayout Together(IReadOnlyDictionary<string, int>? counts)
    {
        var layout = new CityWaterLayout();
        if (counts == null)
        {
            return layout;
        }

        foreach (var def in CityDevices.All)
        {
            if (!counts.TryGetValue(def.Name, out var count) || count <= 0)
            {
                continue;
            }

            for (int i = 0; i < count; i++)
            {
                // Synthetic keys such as "Well#0" keep tank balances addressable without
                // positions, but every position is zero, so all devices are within range of each
                // other.
                var key = def.Name + "#" + i.ToString(CultureInfo.InvariantCulture);
                if (def.WaterCapacity > 0f)
                {
                    layout.Tanks.Add(new CityWaterTank { Key = key, Capacity = def.WaterCapacity });
                }

                if (def.WaterDemandPerHour > 0f)
                {
                    layout.Consumers.Add(new CityWaterConsumer { Name = def.Name, Key = key });
                }
            }
        }

        return layout;
    }

    /// <summary>Euclidean distance between a consumer and a tank.</summary>
    public static float Distance(CityWaterConsumer consumer, CityWaterTank tank)
    {
        var dx = consumer.X - tank.X;
        var dy = consumer.Y - tank.Y;
        var dz = consumer.Z - tank.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>The tanks in range of one consumer, nearest first.</summary>
    public static List<CityWaterTank> InRange(CityWaterLayout layout, CityWaterConsumer consumer)
    {
        var found = new List<CityWaterTank>();
        for (int i = 0; i < layout.Tanks.Count; i++)
        {
            // The 1 mm tolerance keeps a consumer placed exactly 15 m away from falling out of
            // range through float error.
            if (Distance(consumer, layout.Tanks[i]) <= RangeM + 0.001f)
            {
                found.Add(layout.Tanks[i]);
            }
        }

        found.Sort((a, b) =>
        {
            var cmp = Distance(consumer, a).CompareTo(Distance(consumer, b));
            // Ties on distance are broken by key, so the tank order is deterministic.
            return cmp != 0 ? cmp : string.CompareOrdinal(a.Key, b.Key);
        });
        return found;
    }

    /// <summary>
    /// Parses the per-tank balance ledger ("Key=litres;KeyB=litres" with
    /// positive amounts; malformed fields drop silently).
    /// </summary>
    public static Dictionary<string, double> Parse(string? text)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        var fields = text!.Split(';');
        for (int i = 0; i < fields.Length; i++)
        {
            var field = fields[i];
            // LastIndexOf lets a key contain '='; sep <= 0 drops empty keys and fields without
            // '='.
            var sep = field.LastIndexOf('=');
            if (sep <= 0)
            {
                continue;
            }

            if (!double.TryParse(
                    field.Substring(sep + 1),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value) || value <= 0d)
            {
                continue;
            }

            // A duplicate key overwrites the earlier one, so the last occurrence wins.
            result[field.Substring(0, sep)] = value;
        }

        return result;
    }

    /// <summary>Formats a tank balance back into the ledger string (drained rows omitted).</summary>
    public static string Format(IReadOnlyDictionary<string, double>? tanks)
    {
        if (tanks == null)
        {
            return string.Empty;
        }

        var keys = new List<string>(tanks.Keys);
        keys.Sort(StringComparer.Ordinal);
        var builder = new StringBuilder();
        for (int i = 0; i < keys.Count; i++)
        {
            var value = tanks[keys[i]];
            // Zero, negative and NaN-free drained tanks are left out, matching Parse, which drops
            // them on read.
            if (value <= 0d)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(';');
            }

            // "0.###" rounds to millilitres, so a round trip through the text can lose precision
            // below 0.001.
            builder.Append(keys[i]).Append('=').Append(value.ToString("0.###", CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    /// <summary>The stored water of ONE tank (0 when unknown).</summary>
    public static double Stored(string? tanksText, string key)
    {
        return Parse(tanksText).TryGetValue(key, out var value) ? value : 0d;
    }

    /// <summary>
    /// The total water over the layout's tanks, each capped at its capacity.
    /// </summary>
    public static double Total(string? tanksText, CityWaterLayout layout)
    {
        var balances = Parse(tanksText);
        double total = 0;
        for (int i = 0; i < layout.Tanks.Count; i++)
        {
            if (balances.TryGetValue(layout.Tanks[i].Key, out var value))
            {
                // The stored text can exceed capacity, for example after a tank type shrinks; the
                // cap keeps the total within the layout.
                total += Math.Min(value, layout.Tanks[i].Capacity);
            }
        }

        return total;
    }

    /// <summary>
    /// Rebuilds the per-tank balances for the layout: a legacy shared
    /// <see cref="CityGridState.Water"/> balance (empty ledger with positive
    /// water) is poured into the tanks in stable key order up to each
    /// capacity, every balance is clamped to its tank's capacity, and the
    /// shared balance becomes the new total. Mutates the grid state in place.
    /// </summary>
    public static void Sync(ref CityGridState state, CityWaterLayout layout)
    {
        var tanks = Parse(state.Tanks);
        var assigned = new Dictionary<string, double>(StringComparer.Ordinal);
        // The shared balance is poured in only when no ledger exists yet; once a ledger exists,
        // Water is recomputed and never granted again.
        var grant = string.IsNullOrEmpty(state.Tanks) && state.Water > 0 ? state.Water : 0d;

        var ordered = new List<CityWaterTank>(layout.Tanks);
        // Filling in ordinal key order makes the pour deterministic. Example: 250 L into tanks
        // A(100) and B(200) gives A=100, B=150.
        ordered.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        double total = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            var tank = ordered[i];
            tanks.TryGetValue(tank.Key, out var value);
            if (grant > 0d)
            {
                var add = Math.Min(Math.Max(0d, tank.Capacity - value), grant);
                value += add;
                grant -= add;
            }

            // Clamping also drops balances of tanks no longer in the layout, because only layout
            // tanks are carried into assigned.
            value = Math.Max(0d, Math.Min(value, tank.Capacity));
            if (value > 0d)
            {
                assigned[tank.Key] = value;
            }

            total += value;
        }

        state.Tanks = Format(assigned);
        // Grant left over once every tank is full is discarded; Water becomes only what fits.
        state.Water = total;
    }
}
