using System;
using System.Numerics;

namespace VelteDor.Shared.World;

/// <summary>
/// A system is addressed by its galaxy plus an index. Its key must survive a ToKey/TryParse round
/// trip, because both peers and storage use the key as the identity.
/// </summary>
public readonly struct SystemAddress
{
    public readonly GalaxyAddress Galaxy;
    public readonly int Index;

    public SystemAddress(GalaxyAddress galaxy, int index)
    {
        Galaxy = galaxy;
        Index = index;
    }

    /// <summary>
    /// Compares the cheap int first and only then the nested galaxy. The result is the same as
    /// comparing in the other order.
    /// </summary>
    public bool Equals(in SystemAddress other) => Index == other.Index && Galaxy.Equals(in other.Galaxy);
    public override bool Equals(object? obj) => obj is SystemAddress a && Equals(in a);
    /// <summary>
    /// Equal addresses fold the same 64-bit mix, so this hash agrees with Equals.
    /// </summary>
    public override int GetHashCode() => AddressKey.Fold(Hash64Of());

    internal ulong Hash64Of() => Hash64.Mix(Galaxy.Hash64Of(), Index);
    public override string ToString() => ToKey();

    /// <summary>
    /// The galaxy key must contain no '/'. TryParse splits on '/' and expects exactly two parts.
    /// </summary>
    public string ToKey() => Galaxy.ToKey() + "/s" + AddressKey.I(Index);

    public static bool TryParse(string key, out SystemAddress address)
    {
        address = default;
        // A key with any other number of '/'-separated parts is rejected here, before either half
        // is parsed.
        var parts = AddressKey.Split(key, 2);
        if (parts == null) return false;
        if (!GalaxyAddress.TryParse(parts[0], out var g)) return false;
        // Accepts only the canonical spelling, such as "s0" or "s-3". "s007", "s-0", "s+1" and "s"
        // all fail, so two different keys never parse to the same address.
        if (!AddressKey.TryPrefixedInt(parts[1], 's', out var i)) return false;
        address = new SystemAddress(g, i);
        return true;
    }
}

/// <summary>
/// A formation is addressed by its owning system plus an index. Its key is the system key with
/// "/f&lt;index&gt;" appended.
/// </summary>
public readonly struct FormationAddress
{
    public readonly SystemAddress System;
    public readonly int Index;

    public FormationAddress(SystemAddress system, int index)
    {
        System = system;
        Index = index;
    }

    public bool Equals(in FormationAddress other) => Index == other.Index && System.Equals(in other.System);
    public override bool Equals(object? obj) => obj is FormationAddress a && Equals(in a);
    public override int GetHashCode() => AddressKey.Fold(Hash64Of());

    internal ulong Hash64Of() => Hash64.Mix(System.Hash64Of(), Index);
    public override string ToString() => ToKey();

    public string ToKey() => System.ToKey() + "/f" + AddressKey.I(Index);

    public static bool TryParse(string key, out FormationAddress address)
    {
        address = default;
        // Three parts are the galaxy, the system and the formation. The first two are re-joined
        // with '/' so the system parser sees exactly its own key shape.
        var parts = AddressKey.Split(key, 3);
        if (parts == null) return false;
        if (!SystemAddress.TryParse(parts[0] + "/" + parts[1], out var s)) return false;
        if (!AddressKey.TryPrefixedInt(parts[2], 'f', out var i)) return false;
        address = new FormationAddress(s, i);
        return true;
    }
}

/// <summary>
/// The address of a buildable BaseRegion — a volumetric asteroid-junk site a player can
/// establish a permanent base in. A base is a PLACEMENT (a system-generation concept),
/// distinct from a <see cref="FormationAddress"/> field (stable generated content) and
/// from an entity IDENTIFIER: its generator salt <see cref="World.WorldConstants.SALT_BASE_SITE"/>
/// is unique (no collision with the field/entity/station/cell salts), and its address space
/// disjoint from every other system-owned address type — see the substrate governance §8.4.
/// </summary>
public readonly struct BaseSiteAddress
{
    /// <summary>
    /// This shares the field layout of FormationAddress. It is a separate type with its own "n"
    /// prefix, so a base-site key never parses as a formation key and the reverse also fails.
    /// </summary>
    public readonly SystemAddress System;
    public readonly int Index;

    public BaseSiteAddress(SystemAddress system, int index)
    {
        System = system;
        Index = index;
    }

    public bool Equals(in BaseSiteAddress other) => Index == other.Index && System.Equals(in other.System);
    public override bool Equals(object? obj) => obj is BaseSiteAddress a && Equals(in a);
    public override int GetHashCode() => AddressKey.Fold(Hash64Of());

    internal ulong Hash64Of() => Hash64.Mix(System.Hash64Of(), Index);
    public override string ToString() => ToKey();

    public string ToKey() => System.ToKey() + "/n" + AddressKey.I(Index);

    public static bool TryParse(string key, out BaseSiteAddress address)
    {
        address = default;
        // Needs the same three-part shape as a formation key. Only the prefix of the last part
        // tells the two apart.
        var parts = AddressKey.Split(key, 3);
        if (parts == null) return false;
        if (!SystemAddress.TryParse(parts[0] + "/" + parts[1], out var s)) return false;
        if (!AddressKey.TryPrefixedInt(parts[2], 'n', out var i)) return false;
        address = new BaseSiteAddress(s, i);
        return true;
    }
}

/// <summary>
/// A rock is addressed by its formation, a band, a cell index and an index within that cell. All
/// four take part in equality, the hash and the key.
/// </summary>
public readonly struct RockAddress
{
    public readonly FormationAddress Formation;
    public readonly int Band;
    public readonly int CellIndex;
    public readonly int Index;

    public RockAddress(FormationAddress formation, int band, int cellIndex, int index)
    {
        Formation = formation;
        Band = band;
        CellIndex = cellIndex;
        Index = index;
    }

    public bool Equals(in RockAddress other) =>
        Band == other.Band && CellIndex == other.CellIndex && Index == other.Index &&
        Formation.Equals(in other.Formation);
    public override bool Equals(object? obj) => obj is RockAddress a && Equals(in a);
    public override int GetHashCode() => AddressKey.Fold(Hash64Of());

    /// <summary>
    /// Band, CellIndex and Index are mixed in this fixed order. Reordering them changes every rock
    /// hash.
    /// </summary>
    internal ulong Hash64Of() => Hash64.Mix(Formation.Hash64Of(), Band, CellIndex, Index);
    public override string ToString() => ToKey();

    public string ToKey() =>
        Formation.ToKey() + "/b" + AddressKey.I(Band) + "/c" + AddressKey.I(CellIndex) + "/i" + AddressKey.I(Index);

    public static bool TryParse(string key, out RockAddress address)
    {
        address = default;
        // Six parts are galaxy, system, formation, band, cell and index. The first three are
        // re-joined and handed to the formation parser.
        var parts = AddressKey.Split(key, 6);
        if (parts == null) return false;
        if (!FormationAddress.TryParse(parts[0] + "/" + parts[1] + "/" + parts[2], out var f)) return false;
        if (!AddressKey.TryPrefixedInt(parts[3], 'b', out var b)) return false;
        if (!AddressKey.TryPrefixedInt(parts[4], 'c', out var c)) return false;
        if (!AddressKey.TryPrefixedInt(parts[5], 'i', out var i)) return false;
        address = new RockAddress(f, b, c, i);
        return true;
    }
}

internal static class AddressKey
{
    /// <summary>
    /// The invariant culture keeps keys byte-identical on every machine, whatever its locale.
    /// </summary>
    internal static string L(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal static string I(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // XOR-fold the 64-bit Hash64 address hash to the 32-bit GetHashCode.
    internal static int Fold(ulong h) => (int)(h ^ (h >> 32));

    /// <summary>
    /// Returns null, not an empty array, for a null key or a wrong part count. Callers test only
    /// for null.
    /// </summary>
    internal static string[] Split(string key, int parts)
    {
        if (key == null) return null;
        var p = key.Split('/');
        return p.Length != parts ? null : p;
    }

    internal static bool TryPrefixedInt(string part, char prefix, out int value)
    {
        value = 0;
        // A part must hold the prefix plus at least one character. This test runs before
        // Substring, so Substring never throws.
        if (part.Length < 2 || part[0] != prefix) return false;
        var body = part.Substring(1);
        if (!IsCanonicalInteger(body)) return false;
        // The canonical check cannot catch overflow. "s2147483648" passes that check but fails
        // here, so the parse returns false.
        return int.TryParse(body, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    internal static bool TryLong(string s, out long value)
    {
        value = 0;
        if (!IsCanonicalInteger(s)) return false;
        return long.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // InvariantCulture only ACCEPTS the canonical invariant decimal form; it does not
    // reject equivalent non-canonical spellings ("-0", "+1", "007"). A persisted world
    // identity must be byte-exact, so require exactly the string() of the parsed value:
    // optional minus, no leading zeros, no signed zero. Callers reject any other form by
    // returning false, so a non-canonical key falls through and cannot alias a record.
    private static bool IsCanonicalInteger(string s)
    {
        // "0" is accepted. "-0", "", "-", "007" and any non-digit are rejected.
        if (string.IsNullOrEmpty(s)) return false;
        int i = s[0] == '-' ? 1 : 0;
        if (i == s.Length) return false; // sign with no digits
        for (int j = i; j < s.Length; j++)
        {
            if (s[j] < '0' || s[j] > '9') return false;
        }
        if (s[i] == '0') // no leading zeros / no signed zero ("007", "-0")
        {
            // A leading '0' is allowed only when it is the whole, unsigned string.
            if (s.Length - i > 1 || i == 1) return false;
        }
        return true;
    }
}
