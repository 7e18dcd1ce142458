/*
 * Builds a city's power picture and keeps its stored energy. LayoutOf reads device placements and
 * the anchor from the DNA text, then Group joins towers whose reaches overlap into networks. Group
 * then attaches banks, generators, consumers and the anchor to the network of the first tower
 * whose reach covers them, and fills the key-to-network map behind NetworkOf. Together builds a
 * single network for counts without positions instead. Sync, Drawable, Draw and Summarize all read
 * the banks text through CityWater.Parse, and Sync settles it against the layout's banks before
 * Draw takes energy out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VelteDor.Shared.World;

/// <summary>A device that projects power within its reach.</summary>
public sealed class CityPowerTower
{
    public string Key = string.Empty;
    public string Name = string.Empty;
    public float X, Y, Z;
    /// <summary>
    /// A point is reached by this tower when its distance is at most RangeM plus a 0.001 tolerance.
    /// </summary>
    public float RangeM;
}

public sealed class CityPowerBank
{
    public string Key = string.Empty;
    public float X, Y, Z;
    /// <summary>
    /// Stored units in a bank are clamped to this value whenever they are summed or synced.
    /// </summary>
    public double Capacity;
}

public sealed class CityPowerUnit
{
    public string Name = string.Empty;
    public string Key = string.Empty;
    public float X, Y, Z;
}

/// <summary>One powered network: the towers whose reaches overlap, and the banks, generators and consumers they reach.</summary>
public sealed class CityPowerNetwork
{
    public int Id;
    /// <summary>
    /// Set when the layout's anchor falls inside one of this network's towers, or always in the
    /// network built by Together; Summarize adds the dome draw only when this is set.
    /// </summary>
    public bool HasAnchor;
    public readonly List<CityPowerTower> Towers = new();
    public readonly List<CityPowerBank> Banks = new();
    public readonly List<CityPowerUnit> Generators = new();
    public readonly List<CityPowerUnit> Consumers = new();
}

/// <summary>Every power device of a city, the networks they form and which network each device key belongs to.</summary>
public sealed class CityPowerLayout
{
    /// <summary>
    /// Null when the DNA names no anchor with three parsable coordinates; Group then skips anchor
    /// attachment.
    /// </summary>
    public CityPowerUnit? Anchor;
    public readonly List<CityPowerTower> Towers = new();
    public readonly List<CityPowerBank> Banks = new();
    public readonly List<CityPowerUnit> Generators = new();
    public readonly List<CityPowerUnit> Consumers = new();
    public readonly List<CityPowerNetwork> Networks = new();
    /// <summary>
    /// Ordinal, so keys differing only in case map separately; keys of unreached devices are never
    /// added.
    /// </summary>
    private readonly Dictionary<string, int> _networkOf = new(StringComparer.Ordinal);

    /// <summary>The network a device key belongs to (-1 when it belongs to none).</summary>
    public int NetworkOf(string? key)
    {
        if (key == null || !_networkOf.TryGetValue(key, out var network)) { return -1; }
        return network;
    }

    /// <summary>
    /// A later call for the same key overwrites the earlier one, which Group relies on when it
    /// assigns tower keys last.
    /// </summary>
    internal void Assign(string key, int network) { _networkOf[key] = network; }

    public List<CityPowerUnit> GeneratorsOf(string device) => Of(Generators, device);

    public List<CityPowerUnit> ConsumersOf(string device) => Of(Consumers, device);

    /// <summary>
    /// Matches the device name ignoring case and sorts the matches by ordinal key, so callers get a
    /// stable order regardless of placement order.
    /// </summary>
    private static List<CityPowerUnit> Of(List<CityPowerUnit> all, string device)
    {
        var found = new List<CityPowerUnit>();
        for (int d = 0; d < all.Count; d++)
        {
            if (string.Equals(all[d].Name, device, StringComparison.OrdinalIgnoreCase)) { found.Add(all[d]); }
        }
        found.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return found;
    }
}

/// <summary>Reads a city's power devices into networks, keeps the energy stored in their banks and draws on it.</summary>
public static class CityPower
{
    /// <summary>The anchor's device name.</summary>
    public const string AnchorName = "Gravitational Anchor";

    public static float Distance(float ax, float ay, float az, float bx, float by, float bz)
    {
        var dx = ax - bx; var dy = ay - by; var dz = az - bz;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>Reads the power devices placed in a city's DNA and groups them into networks.</summary>
    public static CityPowerLayout LayoutOf(string? dna)
    {
        var layout = new CityPowerLayout();
        foreach (var device in CityDevices.All)
        {
            // A device type can play several roles at once; its placement then appears in each
            // matching list under the same key.
            bool hasPower = device.PowerRangeM > 0f, hasBank = device.EnergyCapacity > 0f;
            bool hasGenerator = device.EnergyProductionPerHour > 0f;
            bool hasConsumer = device.EnergyDemandPerHour > 0f;
            if (!(hasPower || hasBank || hasGenerator || hasConsumer)) { continue; }

            foreach (var key in CityTurrets.KeysOfDeviceInDna(dna ?? string.Empty, device.Name))
            {
                // Placements whose position cannot be resolved from the key are dropped entirely
                // and belong to no list or network.
                if (!CityTurrets.TryGetPosition(key, out var x, out var y, out var z)) { continue; }
                if (hasPower) { layout.Towers.Add(new CityPowerTower { Key = key, Name = device.Name, X = x, Y = y, Z = z, RangeM = device.PowerRangeM }); }
                if (hasBank) { layout.Banks.Add(new CityPowerBank { Key = key, X = x, Y = y, Z = z, Capacity = device.EnergyCapacity }); }
                if (hasGenerator) { layout.Generators.Add(new CityPowerUnit { Name = device.Name, Key = key, X = x, Y = y, Z = z }); }
                if (hasConsumer) { layout.Consumers.Add(new CityPowerUnit { Name = device.Name, Key = key, X = x, Y = y, Z = z }); }
            }
        }

        // The anchor is read straight from the DNA as '|'-separated parts of comma-separated
        // cells: name first, then x, y, z with invariant culture, and at least seven cells in all.
        var statusText = dna ?? string.Empty;
        foreach (var part in statusText.Split('|'))
        {
            var cells = part.Split(',');
            float ax, ay, az;
            if (cells.Length >= 7 && string.Equals(cells[0].Trim(), AnchorName, StringComparison.OrdinalIgnoreCase)
                && float.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ax)
                && float.TryParse(cells[2], NumberStyles.Float, CultureInfo.InvariantCulture, out ay)
                && float.TryParse(cells[3], NumberStyles.Float, CultureInfo.InvariantCulture, out az))
            {
                layout.Anchor = new CityPowerUnit { Name = AnchorName, Key = CityTurrets.KeyFor(AnchorName, ax, ay, az), X = ax, Y = ay, Z = az };
                // Only the first matching part is used; later anchor entries are ignored.
                break;
            }
        }

        Group(layout);
        return layout;
    }

    /// <summary>One network holding every counted device and the anchor, for a place without positions: every unit
    /// is keyed by its device name and index.</summary>
    public static CityPowerLayout Together(IReadOnlyDictionary<string, int>? counts)
    {
        var layout = new CityPowerLayout();
        // Id 0 and HasAnchor true are fixed because every counted unit is assigned to this one
        // network; no towers are created, and all positions stay at zero.
        var network = new CityPowerNetwork { Id = 0, HasAnchor = true };
        layout.Networks.Add(network);

        layout.Anchor = new CityPowerUnit
        {
            Name = AnchorName,
            Key = AnchorName + "#0"
        };
        layout.Assign(layout.Anchor.Key, 0);
        // With null counts the layout holds only the anchor, still assigned to network 0.
        if (counts == null) return layout;

        foreach (var device in CityDevices.All)
        {
            if (!counts.TryGetValue(device.Name, out int count) || count <= 0) { continue; }
            for (int index = 0; index < count; index++)
            {
                // Keys are the device name plus '#' and a zero-based index, e.g. two counted banks
                // give "Name#0" and "Name#1", matching the anchor's "#0" form.
                var key = device.Name + "#" + index.ToString(CultureInfo.InvariantCulture);
                if (device.EnergyCapacity > 0f) { var bank = new CityPowerBank { Key = key, Capacity = device.EnergyCapacity }; layout.Banks.Add(bank); network.Banks.Add(bank); layout.Assign(key, 0); }
                if (device.EnergyProductionPerHour > 0f) { var gen = new CityPowerUnit { Name = device.Name, Key = key }; layout.Generators.Add(gen); network.Generators.Add(gen); layout.Assign(key, 0); }
                if (device.EnergyDemandPerHour > 0f) { var con = new CityPowerUnit { Name = device.Name, Key = key }; layout.Consumers.Add(con); network.Consumers.Add(con); layout.Assign(key, 0); }
            }
        }
        return layout;
    }

    /// <summary>Joins towers whose reaches overlap into networks, then attaches each bank, generator, consumer and the
    /// anchor to the network of the first tower that reaches it.</summary>
    private static void Group(CityPowerLayout layout)
    {
        // Union-find over tower indices; parent[i] == i marks a root.
        int count = layout.Towers.Count;
        var parent = new int[count];
        for (int shared = 0; shared < count; shared++) { parent[shared] = shared; }
        for (int a = 0; a < count; a++)
        {
            for (int b = a + 1; b < count; b++)
            {
                var ta = layout.Towers[a]; var tb = layout.Towers[b];
                // Two towers join when the gap is at most the sum of their ranges, e.g. ranges 10
                // and 15 at 25.001 m apart still join; joining is transitive, so a chain of
                // overlaps forms one network.
                if (Distance(ta.X, ta.Y, ta.Z, tb.X, tb.Y, tb.Z) <= ta.RangeM + tb.RangeM + 0.001f)
                { Union(parent, a, b); }
            }
        }

        var rootToNetwork = new Dictionary<int, int>();
        var towerNetwork = new List<int>();
        for (int a = 0; a < count; a++)
        {
            var root = Find(parent, a);
            if (!rootToNetwork.TryGetValue(root, out var id))
            {
                // Network ids are numbered 0, 1, … in the order the first tower of each group
                // appears in the tower list.
                id = layout.Networks.Count;
                rootToNetwork[root] = id;
                layout.Networks.Add(new CityPowerNetwork { Id = id });
            }
            layout.Networks[id].Towers.Add(layout.Towers[a]);
            // towerNetwork[i] is the network id of layout.Towers[i], which Reaching uses to
            // translate a tower hit into a network.
            towerNetwork.Add(id);
        }
        for (int b = 0; b < layout.Banks.Count; b++)
        {
            var bank = layout.Banks[b];
            int target = Reaching(layout, towerNetwork, bank.X, bank.Y, bank.Z);
            // A bank no tower reaches gets no map entry, so NetworkOf returns -1 for it.
            if (target < 0) { continue; }
            layout.Networks[target].Banks.Add(bank);
            layout.Assign(bank.Key, target);
        }
        foreach (var unit in layout.Generators)
        {
            int target = Reaching(layout, towerNetwork, unit.X, unit.Y, unit.Z);
            if (target < 0) { continue; }
            layout.Networks[target].Generators.Add(unit);
            layout.Assign(unit.Key, target);
        }
        foreach (var unit in layout.Consumers)
        {
            int target = Reaching(layout, towerNetwork, unit.X, unit.Y, unit.Z);
            if (target < 0) { continue; }
            layout.Networks[target].Consumers.Add(unit);
            layout.Assign(unit.Key, target);
        }
        if (layout.Anchor != null)
        {
            int target = Reaching(layout, towerNetwork, layout.Anchor.X, layout.Anchor.Y, layout.Anchor.Z);
            // An anchor outside every reach leaves HasAnchor false everywhere and its key
            // unmapped.
            if (target >= 0) { layout.Networks[target].HasAnchor = true; layout.Assign(layout.Anchor.Key, target); }
        }

        // Assigned last, so a key shared by a tower and another role of the same placement ends up
        // mapped to the tower's own network.
        for (int t = 0; t < count; t++)
        {
            layout.Assign(layout.Towers[t].Key, towerNetwork[t]);
        }
    }

    /// <summary>The network of the first tower reaching a point (-1 when none reaches it).</summary>
    private static int Reaching(CityPowerLayout layout, IReadOnlyList<int> towerNetwork, float x, float y, float z)
    {
        for (int t = 0; t < layout.Towers.Count; t++)
        {
            var tower = layout.Towers[t];
            // Checks only the tower's own range, in tower list order; the first hit wins even if
            // later towers also reach the point.
            if (Distance(x, y, z, tower.X, tower.Y, tower.Z) <= tower.RangeM + 0.001f) { return towerNetwork[t]; }
        }
        return -1;
    }

    /// <summary>
    /// Path halving: each step points a node at its grandparent, shortening later lookups.
    /// </summary>
    private static int Find(int[] parent, int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
    /// <summary>
    /// The root of b is hung under the root of a; ranks are not tracked.
    /// </summary>
    private static void Union(int[] parent, int a, int b) { var ra = Find(parent, a); var rb = Find(parent, b); if (ra != rb) { parent[rb] = ra; } }

    /// <summary>Brings <see cref="CityGridState.Banks"/> in line with the layout's banks: each is held to its capacity, banks
    /// no longer placed are dropped, and a plain energy total without bank data is spread over the banks in key order.</summary>
    public static void Sync(ref CityGridState state, CityPowerLayout layout)
    {
        var stored = CityWater.Parse(state.Banks);
        var kept = new Dictionary<string, double>(StringComparer.Ordinal);
        // A plain Energy total is spread only when there is no per-bank text at all; otherwise
        // Energy is ignored and recomputed from the banks.
        double unspread = string.IsNullOrEmpty(state.Banks) && state.Energy > 0d ? state.Energy : 0d;
        var banks = new List<CityPowerBank>(layout.Banks);
        // Ordinal key order decides which banks fill first, e.g. 150 energy over banks A and B of
        // capacity 100 gives A 100 and B 50; any excess beyond total capacity is lost.
        banks.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        double total = 0d;
        foreach (var bank in banks)
        {
            stored.TryGetValue(bank.Key, out double units);
            if (unspread > 0d)
            {
                var add = Math.Min(Math.Max(0d, bank.Capacity - units), unspread);
                units += add;
                unspread -= add;
            }
            // Clamps negative or over-capacity stored values, including values left from a bank
            // whose capacity shrank.
            units = Math.Max(0d, Math.Min(units, bank.Capacity));
            // Empty banks and banks missing from the layout are left out of the text, so they read
            // as absent afterwards.
            if (units > 0d) { kept[bank.Key] = units; }
            total += units;
        }
        state.Banks = CityWater.Format(kept);
        state.Energy = total;
    }

    /// <summary>The demand a device can draw from its network's banks: twice the energy they hold.</summary>
    public static double Drawable(CityPowerLayout layout, string banksText, string deviceKey)
    {
        // Devices outside every network can draw nothing.
        int network = layout.NetworkOf(deviceKey); if (network < 0) { return 0; }
        var stored = CityWater.Parse(banksText);
        double total = 0d;
        foreach (var bank in layout.Networks[network].Banks)
        {
            if (stored.TryGetValue(bank.Key, out var units)) { total += Math.Min(units, bank.Capacity); }
        }
        // Doubled because Draw removes only half the demand, e.g. 30 stored units allow a demand
        // of 60.
        return total * 2d;
    }

    /// <summary>Takes half the demand in energy from the device's network's banks, in descending key order.</summary>
    public static void Draw(ref CityGridState state, CityPowerLayout layout, string deviceKey, double demand)
    {
        // Syncing first means zero and unplaced banks are gone and stored values are within
        // capacity before anything is taken.
        Sync(ref state, layout);
        int network = layout.NetworkOf(deviceKey);
        // Sync has already rewritten the state even when nothing is drawn.
        if (network < 0 || demand <= 0d) { return; }
        var stored = CityWater.Parse(state.Banks);
        var banks = new List<CityPowerBank>(layout.Networks[network].Banks);
        // Descending ordinal key order, the reverse of the order Sync fills banks in.
        banks.Sort((a, b) => string.CompareOrdinal(b.Key, a.Key));

        // For example, demand 80 takes 40: banks B holding 25 and A holding 50 end at 0 and 35;
        // any part the banks cannot cover is dropped without an error.
        double half = demand / 2d;
        foreach (var bank in banks)
        {
            if (half <= 0d) { break; }
            // Banks Sync dropped as empty have no entry and are passed over.
            if (!stored.TryGetValue(bank.Key, out double have)) { continue; }

            var take = Math.Min(half, have);
            stored[bank.Key] = have - take;
            half -= take;
        }

        // Banks drawn down to zero stay in the text with a zero value until the next Sync removes
        // them.
        state.Banks = CityWater.Format(stored);
        double total = 0d;
        foreach (var v in CityWater.Parse(state.Banks).Values) { total += v; }
        state.Energy = total;
    }

    /// <summary>A network's figures: how full its banks are, what its generators make (a burner's output scaled by how many
    /// of its kind the status lists as running) and what its consumers and a running anchor's dome draw per hour.
    /// Empty for a network that is not there.</summary>
    public static CityPowerSummary Summarize(CityPowerLayout layout, int network, string banksText, string status, bool anchorOnline, float radiusM)
    {
        var summary = default(CityPowerSummary);
        // Leaves Connected false and every figure zero for an id outside the layout.
        if (network < 0 || network >= layout.Networks.Count) { return summary; }
        var self = layout.Networks[network];
        summary.Connected = true;
        summary.Towers = self.Towers.Count;
        summary.Banks = self.Banks.Count;

        var stored = CityWater.Parse(banksText);
        foreach (var bank in self.Banks)
        {
            if (stored.TryGetValue(bank.Key, out var units)) { summary.Stored += Math.Min(units, bank.Capacity); }
            summary.Capacity += bank.Capacity;
        }

        // The status gives, per device name, how many of that kind are running.
        var running = CityEconomy.ParseStatus(status ?? string.Empty);
        foreach (var unit in self.Generators)
        {
            CityDeviceDef device;
            if (!CityDevices.TryGet(unit.Name, out device)) { continue; }
            double factor = 1d;
            int placed = 0;
            // Counts placements of this name across the whole layout, not just this network.
            foreach (var other in layout.Generators)
            {
                if (string.Equals(other.Name, unit.Name, StringComparison.OrdinalIgnoreCase)) { placed++; }
            }
            // Only burners listed in the status are scaled, e.g. one running of three placed gives
            // each a third of its output; an unlisted burner, or any non-burner, counts at full
            // output.
            if (CityEconomy.IsBurner(device) && running.TryGetValue(unit.Name, out int burning) && placed > 0)
            {
                factor = Math.Min(1d, (double)burning / placed);
            }
            summary.Incoming += device.EnergyProductionPerHour * factor;
        }
        foreach (var unit in self.Consumers)
        {
            CityDeviceDef device;
            if (!CityDevices.TryGet(unit.Name, out device)) { continue; }
            summary.Pull += device.EnergyDemandPerHour;
        }
        // Dome demand depends on the given radius and is counted both on its own and inside Pull.
        if (self.HasAnchor && anchorOnline) { summary.Dome = CityEconomy.AnchorDemandPerHour(radiusM); summary.Pull += summary.Dome; }

        return summary;
    }
}
