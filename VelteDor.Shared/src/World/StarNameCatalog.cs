namespace VelteDor.Shared.World;

/// <summary>
/// Star proper-name seam: 100 evocative, space-faring names keyed by proximity to each
/// galaxy's centre. The names are the repeatable "always the same star" hook (the galaxy centre's
/// closest system always gets the same name for the same seed). The catalog + the pure
/// <see cref="NameFor"/> mapping live here.
///
/// Keep this list byte-for-byte stable across releases: the names are handed out in sorted order,
/// so any change here can re-key every system that was already named.
/// </summary>
public static class StarNameCatalog
{
    // Unsorted source list; BuildSorted orders it ordinally.
    private static readonly string[] RawNames =
    {
        "Astraea",             "Ignis Major",         "Hyperion",            "Vaelor",              "Aethelgard",
        "Zenith",              "Kronos Prime",        "Elysium Deep",        "Malakor",             "Apex",
        "Valerius",            "Aurelia",             "Titanus",             "Solstice Deep",       "Vanguard",
        "Borealis",            "Imperia",             "Archon",              "Helios Reach",        "Aegis",

        "Obsidian",            "Nadir",               "Umbra",               "Nocturne",            "Eventide",
        "Kaelus",              "Zephyr",              "Abyssal",             "Vespera",             "Nyx",
        "Erebus",              "Aethel",              "Syndicate",           "Vorax",               "Phantom",
        "Eclipse",             "Tenebris",            "Void Reach",          "Nether",              "Lucent",

        "Phaeton",             "Orion Peak",          "Perseus",             "Calypso",             "Tharos",
        "Asteria",             "Siren",               "Argus",               "Draconis",            "Pyre",
        "Styx",                "Daedalus",            "Castor",              "Pollux",              "Hermes Gate",
        "Valhalla",            "Prometheus",          "Odysseus",            "Tartarus",            "Nirvana",

        "Foundry",             "Ironclad",            "Rust Reach",          "Anvil",               "Forge",
        "Crucible",            "Quarry",              "Cobalt",              "Titan Point",         "Cinder",
        "Slag",                "Brimstone",           "Vanguard East",       "Echo Gate",           "Bastion",
        "Rift",                "Frontier Prime",      "Keystone",            "Waypoint",            "Terminal",
        "Halo Edge",           "Frost Reach",         "Astra",               "Nebula Drift",        "Solitude",
        "Verdant Edge",        "Cryo",                "Whisper",             "Shatter",             "Glacier",
        "Isolation",           "Outbound",            "Endless",             "Horizon",             "Rift's End",
        "Cascade",             "Exile",               "Dust Veil",           "Zero Point",          "Singularity Outpost"
    };

    private static string[] BuildSorted()
    {
        // Sort a clone so RawNames keeps its authored order.
        var copy = (string[])RawNames.Clone();
        // An ordinal sort ignores culture, so every machine gives each name the same index. A
        // culture-aware comparer could order names like "Rift" and "Rift's End" differently and
        // re-key systems.
        System.Array.Sort(copy, System.StringComparer.Ordinal);
        return copy;
    }

    /// <summary>
    /// The repeatable name for a system: its proximity rank within its galaxy (via
    /// <see cref="UniverseGenerator.ListSystems"/>) used as an index into the sorted catalog.
    /// Systems ranked beyond the catalog fall back to a numbered "Uncharted System" label.
    /// </summary>
    public static string NameFor(ulong universeSeed, in GalaxyRecord galaxy, in SystemAddress address)
    {
        // The rank is -1 when the address is not among its galaxy's listed systems.
        int rank = ProximityRank(universeSeed, in galaxy, in address);
        // With 100 names, ranks 0..99 get a catalog name. Rank 100 and beyond, or -1, yields e.g.
        // "Uncharted System #7" for address index 7.
        return rank >= 0 && rank < SortedNames.Length
            ? SortedNames[rank]
            : $"Uncharted System #{address.Index}";
    }

    /// <summary>Planets read as <c>"{star name} {planet.Index + 1}"</c>; no separate
    /// per-planet name table needed.</summary>
    public static string PlanetNameFor(ulong universeSeed, in GalaxyRecord galaxy, PlanetRecord planet)
        => NameFor(universeSeed, in galaxy, in planet.System) + " " + (planet.Index + 1);

    private static int ProximityRank(ulong universeSeed, in GalaxyRecord galaxy, in SystemAddress address)
    {
        // Sort by (distance, index) ourselves: tied distances are possible, and the ranking must
        // not depend on the enumeration order of ListSystems.
        var systems = new System.Collections.Generic.List<StarSystemRecord>();
        // Each call lists and sorts the whole galaxy again, so naming every system in a galaxy
        // repeats this work once per system.
        UniverseGenerator.ListSystems(universeSeed, in address.Galaxy, systems);
        // Each entry pairs the distance from the galaxy centre with the system's own address
        // index, which is the tie-breaker.
        var distIndex = new (double Distance, int Index)[systems.Count];
        for (int i = 0; i < systems.Count; i++)
            distIndex[i] = (galaxy.Center.DistanceTo(systems[i].Center), systems[i].Address.Index);
        System.Array.Sort(distIndex, static (a, b) =>
        {
            // Nearer systems rank first.
            int c = a.Distance.CompareTo(b.Distance);
            // Equal distances fall back to the lower address index, so the result does not depend
            // on the list order.
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        });
        // The rank is the position in the sorted order. For example, the closest system gets 0,
        // which is the first name in ordinal order.
        for (int i = 0; i < distIndex.Length; i++)
            if (distIndex[i].Index == address.Index) return i;
        return -1; // not found
    }

    /// <summary>
    /// This field must stay declared after RawNames, because static initializers run in textual
    /// order. Moved above it, BuildSorted would read RawNames as null.
    /// </summary>
    private static readonly string[] SortedNames = BuildSorted();
}
