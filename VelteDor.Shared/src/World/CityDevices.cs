/*
 * Holds the fixed catalogue of city devices as one array of CityDeviceDef entries, each built by
 * the constructor and sometimes extended by a chained call, and answers name lookups and
 * demolition refunds from it. When the type initialises, the array is copied into a
 * case-insensitive name index, which TryGet and IsDevice read. The shown code adds nothing to that
 * index or the array afterwards. RefundFor finds a device through TryGet and scales its Cost lines
 * by the demolished count and DemolishRefundFraction. CityTurrets also goes through TryGet when it
 * scans a city's DNA columns. It builds its keys from the returned definition's Name, so those
 * keys carry the catalogue's spelling whatever the casing in the DNA.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VelteDor.Shared.World;

/// <summary>
/// The city device catalogue: the structures the city grid service brings online.
/// </summary>
public static class CityDevices
{
    /// <summary>What a demolition hands back: this fraction of the build cost of every device removed.</summary>
    public const float DemolishRefundFraction = 0.5f;

    /// <summary>A building-materials line for <see cref="CityDeviceDef.Cost"/>.</summary>
    private static KeyValuePair<string, int> C(string resource, int units) => new KeyValuePair<string, int>(resource, units);

    /// <summary>The catalogue. Cost lines reference resources by their item names.</summary>
    private static readonly CityDeviceDef[] AllDevices =
    {
        // Energy: generation and storage.
        new CityDeviceDef("Power Generator", CityDeviceCategory.Energy,
            "A compact fission cell in a ribbed housing. Burns one Uraninite an hour (deposit it in the generator's window) and leaves radioactive waste for a droid to carry away.",
            5, CityDeviceService.None, powerProduced: 80f,
            cost: new[] { C("Iron", 60), C("Copper", 30), C("Silicon", 10) }),
        new CityDeviceDef("Fusion Reactor Core", CityDeviceCategory.Energy,
            "A magnetically confined plasma ring behind armoured glass. A lot of power from one device, but it burns water from the city's tanks and one Fuel Rod an hour to keep running, and leaves radioactive waste: with no water or no rod it makes nothing.",
            5, CityDeviceService.None, powerProduced: 600f, fuelPerHour: 20,
            cost: new[] { C("Titanium", 80), C("Nickel", 60), C("Silicon", 40), C("Gold", 10) }),
        new CityDeviceDef("Energy Cell Bank", CityDeviceCategory.Energy,
            "A rack of charged cells. Holds the power the generators make until something needs it.",
            5, CityDeviceService.None, storageCapacity: 500f,
            cost: new[] { C("Iron", 40), C("Aluminum", 30), C("Carbon", 20), C("Copper", 20) }),

        // Water.
        new CityDeviceDef("Water Processor", CityDeviceCategory.Water,
            "Melts and cleans mined Ice Chunks into Water, which waits in its output for a droid to carry to the Water Tank. Needs power to run.",
            2, CityDeviceService.Refinery, powerDemand: 15f,
            cost: new[] { C("Aluminum", 40), C("Copper", 20), C("Industrial Ceramic", 20) }),
        new CityDeviceDef("Water Tank", CityDeviceCategory.Water,
            "A vertical pressure tank with a level window. Holds the city's water.",
            5, CityDeviceService.None, waterStorage: 400f,
            cost: new[] { C("Iron", 50), C("Calcium Oxide", 20) }),

        // Processing: refining and crafting / construction.
        new CityDeviceDef("Crusher", CityDeviceCategory.Processing,
            "A jaw crusher over a screening deck. Breaks rock down to aggregate and washes clay out of dirt. Little power, no fuel.",
            4, CityDeviceService.Refinery, powerDemand: 8f,
            cost: new[] { C("Iron", 40), C("Aluminum", 20), C("Copper", 10) }),
        new CityDeviceDef("Furnace", CityDeviceCategory.Processing,
            "A heat furnace. Smelts ore into metal (burning Carbon), fires lime, glass and ceramic, and fuses refined metals into alloys. You choose what to make and it asks for the inputs. Draws power while it is on.",
            4, CityDeviceService.Refinery, powerDemand: 20f,
            cost: new[] { C("Iron", 80), C("Chromium", 20), C("Industrial Ceramic", 30), C("Copper", 20) }),
        new CityDeviceDef("Electrolyser", CityDeviceCategory.Processing,
            "A bank of electrolytic cells behind a ceramic shield. Wins aluminum from bauxite and titanium, gold and silver from their ores, and splits Water into Hydrogen, with electricity and chemistry. A great deal of power.",
            4, CityDeviceService.Refinery, powerDemand: 60f,
            cost: new[] { C("Titanium", 40), C("Copper", 60), C("Industrial Ceramic", 20), C("Silicon", 20) }),
        new CityDeviceDef("Hydrogen Compressor", CityDeviceCategory.Processing,
            "A horizontal pressure vessel behind a piston block. Squeezes Hydrogen (made from Water in an Electrolyser) into tiny, enormously powerful Hytherium crystals. Needs a great deal of power.",
            4, CityDeviceService.Refinery, powerDemand: 80f,
            cost: new[] { C("Titanium", 50), C("Aluminum", 80), C("Silicon", 30), C("Gold", 5) }),

        // Storage.
        new CityDeviceDef("Storage Locker", CityDeviceCategory.Storage,
            "A heavy secured locker with a powered lock. Gives the city a place to keep materials.",
            5, CityDeviceService.Storage, powerDemand: 2f,
            cost: new[] { C("Iron", 30), C("Aluminum", 20) }).Storing(200, false),
        new CityDeviceDef("General Purpose Container", CityDeviceCategory.Storage,
            "A bulk freight container on a powered rack. Keeps anything: materials, modules, ships' spares.",
            5, CityDeviceService.Storage, powerDemand: 4f,
            cost: new[] { C("Iron", 120), C("Aluminum", 80), C("Titanium", 20) }).Storing(500, false),
        new CityDeviceDef("Mineral Deposit", CityDeviceCategory.Storage,
            "A tall bulk silo that takes every mineral and mined resource.",
            5, CityDeviceService.Storage, powerDemand: 6f,
            cost: new[] { C("Iron", 220), C("Aluminum", 120), C("Industrial Ceramic", 40), C("Titanium", 30) }).Storing(1000, true),

        // Hangar: ships.
        new CityDeviceDef("Ship Storage", CityDeviceCategory.Hangar,
            "A hangar shed with a roll-up door: where your ships are kept, boarded and recycled. Needs no power.",
            4, CityDeviceService.Hangar,
            cost: new[] { C("Titanium", 120), C("Iron", 160), C("Aluminum", 80), C("Silicon", 40), C("Copper", 30) }),

        // Computing: the brain. Defences and automation are built here.
        new CityDeviceDef("Computing Module", CityDeviceCategory.Computing,
            "A server rack behind smoked glass. The city's brain: defences and automations are set up here. Needs power.",
            3, CityDeviceService.Automation, powerDemand: 30f,
            cost: new[] { C("Silicon", 80), C("Copper", 60), C("Titanium", 30), C("Gold", 8) }),

        // Crafting, research and repair.
        new CityDeviceDef("Workbench", CityDeviceCategory.Crafting,
            "A heavy bench with a fabricator arm. Switches on the city's crafting service. Needs power.",
            4, CityDeviceService.Crafting, powerDemand: 12f,
            cost: new[] { C("Iron", 70), C("Aluminum", 40), C("Copper", 30), C("Silicon", 15) }),
        new CityDeviceDef("Research Workbench", CityDeviceCategory.Crafting,
            "A lab table with a scanner frame. Mount a ship module on it to learn how to make it. Needs power.",
            4, CityDeviceService.None, powerDemand: 12f,
            cost: new[] { C("Iron", 60), C("Aluminum", 40), C("Copper", 30), C("Silicon", 40), C("Gold", 3) }),
        new CityDeviceDef("Service Dock", CityDeviceCategory.Repair,
            "A flat landing platform ringed with robotic repair arms. A ship parks on it in one fixed pose to be repaired from the city's materials, or built and modified. Needs power.",
            3, CityDeviceService.Repair, powerDemand: 40f,
            cost: new[] { C("Titanium", 90), C("Aluminum", 80), C("Silicon", 40), C("Copper", 40), C("Chromium", 20) }),

        // Defence.
        new CityDeviceDef("Automated Turret", CityDeviceCategory.Defence,
            "A heavy gun on a slow-turning mount, ready for the city's automated defences. Needs power.",
            4, CityDeviceService.None, powerDemand: 10f,
            cost: new[] { C("Titanium", 50), C("Iron", 80), C("Silicon", 20), C("Copper", 25) }).Mounting(2, 120),

        // Robotics.
        new CityDeviceDef("Drone Bay", CityDeviceCategory.Robotics,
            "A big armoured hangar box with a roll-up garage door. The city's drones and droids are kept in it and sent out through the door. Needs power.",
            4, CityDeviceService.None, powerDemand: 25f,
            cost: new[] { C("Titanium", 70), C("Iron", 120), C("Aluminum", 60), C("Silicon", 40), C("Copper", 40) }).Garaging(12),
        new CityDeviceDef("Delivery Platform", CityDeviceCategory.Robotics,
            "A floor tile with a loading stack. Droids bring the loot boxes that appear near your city's core and set each one on a numbered crate here. Replaces the floor tile it is placed on.",
            4, CityDeviceService.None,
            cost: new[] { C("Iron", 40), C("Aluminum", 20), C("Silicon", 10) }).Platform(8, "FloatCity_Block002"),

        // Hangar: a pad where a ship parks for service.
        new CityDeviceDef("Docking Platform", CityDeviceCategory.Hangar,
            "A round pedestal with a lit ring: fly close and dock, and your ship settles on it in one fixed, perfectly aligned pose. Any ship, however big, is shown resized to stand correctly on it. A droid next to the ship can load and unload it, board it or move it to the hangar. Draws a little power while a ship stands on it.",
            5, CityDeviceService.None, powerDemand: 1f,
            cost: new[] { C("Titanium", 60), C("Iron", 100), C("Silicon", 20), C("Chromium", 10) }),

        // Power distribution: a tower makes a service area around itself. Inside the area the
        // Energy Cell Banks and power generators deliver their power to every device that needs it.
        new CityDeviceDef("Small Tesla Tower", CityDeviceCategory.Energy,
            "A coil on a lattice mast. Makes a power service area of 30 m around itself: the Energy Cell Banks and generators inside it deliver their power to every device inside it. Towers whose areas overlap combine into one.",
            5, CityDeviceService.None,
            cost: new[] { C("Iron", 40), C("Copper", 60), C("Silicon", 10) }).Reaching(30f),
        new CityDeviceDef("Medium Tesla Tower", CityDeviceCategory.Energy,
            "A taller coil on a braced mast. Makes a power service area of 60 m around itself: the Energy Cell Banks and generators inside it deliver their power to every device inside it. Towers whose areas overlap combine into one.",
            5, CityDeviceService.None,
            cost: new[] { C("Iron", 90), C("Copper", 140), C("Silicon", 30), C("Titanium", 10) }).Reaching(60f),
        new CityDeviceDef("Large Tesla Tower", CityDeviceCategory.Energy,
            "A great coil crowned with a ring. Makes a power service area of 120 m around itself: the Energy Cell Banks and generators inside it deliver their power to every device inside it. Towers whose areas overlap combine into one.",
            5, CityDeviceService.None,
            cost: new[] { C("Iron", 180), C("Copper", 260), C("Silicon", 70), C("Titanium", 40), C("Gold", 5) }).Reaching(120f),
    };

    /// <summary>
    /// Maps each name to its definition in AllDevices. Static fields initialise in textual order,
    /// so this field must stay below AllDevices: moved above it, BuildIndex would read a null array
    /// and the type initialiser would throw.
    /// </summary>
    private static readonly Dictionary<string, CityDeviceDef> ByName = BuildIndex();

    /// <summary>
    /// Runs once, from the ByName initialiser. It copies every catalogue entry into the index,
    /// keyed by its Name exactly as written, with no trimming.
    /// </summary>
    private static Dictionary<string, CityDeviceDef> BuildIndex()
    {
        // OrdinalIgnoreCase makes "furnace" and "FURNACE" land on the same entry as "Furnace",
        // which is what lets TryGet match names case-insensitively.
        var index = new Dictionary<string, CityDeviceDef>(System.StringComparer.OrdinalIgnoreCase);
        // Unlike Add, the indexer assignment does not throw on a repeated key. If two entries
        // shared a name under case-insensitive comparison, the later one in the array would
        // replace the earlier in lookups, while All would still list both.
        for (int i = 0; i < AllDevices.Length; i++) index[AllDevices[i].Name] = AllDevices[i];
        // Only TryGet reads the index and the shown code never writes to it again, so lookups
        // always see the catalogue as declared.
        return index;
    }

    /// <summary>Every device the game offers.</summary>
    public static IReadOnlyList<CityDeviceDef> All => AllDevices;

    /// <summary>Finds a device by name, case-insensitively.</summary>
    public static bool TryGet(string? name, [NotNullWhen(true)] out CityDeviceDef? def)
    {
        // Null and empty names fail here, before the dictionary is touched, because Trim on null
        // would throw and TryGetValue rejects a null key. Setting def to null keeps the out value
        // defined on this failing path.
        if (string.IsNullOrEmpty(name)) { def = null; return false; }
        // Surrounding whitespace is ignored, so " Water Tank " finds the Water Tank. A name of
        // only spaces trims to empty and finds nothing, since no catalogue name is empty. On a
        // miss, TryGetValue leaves def null.
        return ByName.TryGetValue(name.Trim(), out def);
    }

    /// <summary>True when the name is one of the city's devices.</summary>
    public static bool IsDevice(string? name) => TryGet(name, out _);

    /// <summary>What demolishing <paramref name="count"/> of this device hands back, as per-resource units: half the build cost.</summary>
    public static List<System.Collections.Generic.KeyValuePair<string, int>> RefundFor(string name, int count)
    {
        // A fresh list on every call, owned by the caller, so callers may change it without
        // touching the catalogue. It stays empty for the early-return cases below.
        var refund = new List<System.Collections.Generic.KeyValuePair<string, int>>();
        // A zero or negative count and an unknown, null or empty name all give an empty refund
        // rather than an error. On success, the NotNullWhen contract lets def be used below
        // without a null check.
        if (count <= 0 || !TryGet(name, out var def)) return refund;
        // Refund lines come out in the same order as the device's Cost lines, each keeping its
        // resource name.
        foreach (var item in def.Cost)
        {
            // item.Value * count is an int product formed first, then multiplied by the float
            // fraction, and the cast truncates toward zero. Furnace Iron 80 with count 3 gives 80
            // * 3 * 0.5 = 120. Hydrogen Compressor Gold 5 with count 1 gives 2.5, cut to 2.
            // Research Workbench Gold 3 with count 1 gives 1.5, cut to 1.
            int back = (int)(item.Value * count * DemolishRefundFraction);
            // A line whose share truncates to zero is left out, such as a cost of 1 demolished
            // once, where 0.5 becomes 0. The list therefore holds only positive amounts and can be
            // shorter than Cost.
            if (back > 0) refund.Add(new System.Collections.Generic.KeyValuePair<string, int>(item.Key, back));
        }
        // Two Storage Lockers (Iron 30, Aluminum 20 each) return Iron 30 and Aluminum 20, which is
        // exactly one locker's build cost.
        return refund;
    }
}
