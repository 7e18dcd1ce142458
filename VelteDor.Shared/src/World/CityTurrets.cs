using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace VelteDor.Shared.World;

/// <summary>
/// The city's automated turrets: their structure and repair figures, their states and the reasons
/// they hold fire, the keys that name them and the ids their weapons shoot under.
/// </summary>
public static class CityTurrets
{
    /// <summary>What a turret's structure begins at, in points.</summary>
    public const float StructurePoints = 100f;

    /// <summary>How long a droid must stand working on a knocked-out turret to bring it back to full.</summary>
    public const float RepairSeconds = 30f;

    /// <summary>How close to complete that time must run before the credit counts.</summary>
    public const float RepairToleranceSeconds = 3f;

    /// <summary>What one laser shot draws from the city's Energy Cell Banks, in city energy units.</summary>
    public const float LaserShotEnergy = 0.5f;

    /// <summary>How far a turret detects a target.</summary>
    public const float DefaultRangeM = 250f;

    /// <summary>The first id given to a turret's weapon, 1.5 billion.</summary>
    public const int ShooterIdBase = 1_500_000_000;

    /// <summary>How many weapons one emplacement carries: the Automated Turret's Left and Right mounts.</summary>
    public const int MaxMounts = 2;

    /// <summary>How far a droid can take a knocked-out turret from it.</summary>
    public const float AccessReachM = 600f;

    // --- Turret states and reasons -----------------------------------------------------------------

    /// <summary>State: inactive, held back by a reason below, and running again the moment it clears.</summary>
    public const int StateInactive = 0;

    /// <summary>State: a weapon is mounted, fed and firing.</summary>
    public const int StateActive = 1;

    /// <summary>State: inactive and held so until a droid repairs it.</summary>
    public const int StateLocked = 2;

    /// <summary>Reason: nothing is wrong.</summary>
    public const int ReasonNone = 0;

    /// <summary>Reason: the defences are switched off.</summary>
    public const int ReasonDefenceOff = 1;

    /// <summary>Reason: no running Computing Module at this city.</summary>
    public const int ReasonNoComputer = 2;

    /// <summary>Reason: no power from the grid.</summary>
    public const int ReasonNoPower = 3;

    /// <summary>Reason: no weapon is mounted, check the turret.</summary>
    public const int ReasonNoWeapon = 4;

    /// <summary>Reason: its weapon's ammunition bin is empty, check the ammo.</summary>
    public const int ReasonNoAmmo = 5;

    /// <summary>Reason: the city has not the energy banked to fire more at the moment.</summary>
    public const int ReasonNoEnergy = 6;

    /// <summary>Reason: something is standing in its line of fire.</summary>
    public const int ReasonObstructed = 7;

    /// <summary>Reason: destroyed, it needs a droid to repair it.</summary>
    public const int ReasonDestroyed = 8;

    /// <summary>Reason: no automation tells it to fire.</summary>
    public const int ReasonNoOrders = 9;

    /// <summary>How long a blocked line of fire holds a turret off, in seconds.</summary>
    public const float ObstructionUnlockSeconds = 30f;

    /// <summary>True once a droid has been working on a turret long enough, allowing
    /// <see cref="RepairToleranceSeconds"/> of slack.</summary>
    public static bool RepairTimeServed(double workedSeconds)
        => workedSeconds >= RepairSeconds - (double)RepairToleranceSeconds;

    /// <summary>The materials a droid fits to make a knocked-out turret whole again: the cost of its
    /// missing structure, <see cref="CityRepair.MaterialsFor"/> applied to the missing points.</summary>
    public static List<KeyValuePair<string, int>> RepairMaterialsAt(int percent)
    {
        // The percent is clamped to 0..100, so out-of-range input costs at most a full repair (100
        // missing points) and never a negative amount.
        int pct = percent < 0 ? 0 : (percent > 100 ? 100 : percent);
        // This works out to 100 − pct missing points, because StructurePoints cancels out. For
        // example, a turret at 40% asks MaterialsFor(60).
        return CityRepair.MaterialsFor(StructurePoints * (100 - pct) / StructurePoints);
    }

    private static string Num(float value)
    {
        // Values within 0.0005 of zero snap to 0, so a tiny negative like −0.0001 prints "0" and
        // not "-0". The same spot must always give the same key.
        if (Math.Abs(value) < 0.0005f) value = 0f;
        // At most three decimals and the invariant culture are used, so 1.23456 becomes "1.235" on
        // every machine. Positions closer together than that rounding share one key.
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Where a device is: <c>[prefab]@x,y,z</c> in city metres.</summary>
    public static string KeyFor(string prefabName, float x, float y, float z)
        => (prefabName ?? string.Empty).Trim() + "@" + Num(x) + "," + Num(y) + "," + Num(z);

    /// <summary>The device name out of such a key, or false for a key with no device.</summary>
    public static bool TryGetDeviceName(string key, out string name)
    {
        name = string.Empty;
        string text = key ?? string.Empty;
        int at = text.IndexOf('@');
        // This rejects both a key with no '@' (at = −1) and one starting with '@', which has an
        // empty device name.
        if (at <= 0) return false;
        name = text.Substring(0, at);
        return true;
    }

    /// <summary>The [x, y, z] of such a key, or false for a key that carries no position.</summary>
    public static bool TryGetPosition(string key, out float x, out float y, out float z)
    {
        x = y = z = 0f;
        string text = key ?? string.Empty;
        int at = text.IndexOf('@');
        if (at <= 0) return false;
        // Everything after the first '@' must be exactly three comma-separated numbers. The
        // invariant culture is needed because a comma-decimal culture would misread them.
        string[] parts = text.Substring(at + 1).Split(',');
        var invariant = CultureInfo.InvariantCulture;
        return parts.Length == 3
            && float.TryParse(parts[0], NumberStyles.Float, invariant, out x)
            && float.TryParse(parts[1], NumberStyles.Float, invariant, out y)
            && float.TryParse(parts[2], NumberStyles.Float, invariant, out z);
    }

    /// <summary>The keys of the turrets within a city's DNA: every column whose device carries weapon slots.</summary>
    public static List<string> KeysInDna(string? dna)
        => KeysInDna(dna, false);

    /// <summary>Every column of one named device inside a DNA, as device keys.</summary>
    public static List<string> KeysOfDeviceInDna(string? dna, string deviceName)
    {
        var keys = new List<string>();
        var invariant = CultureInfo.InvariantCulture;
        string text = dna ?? string.Empty;
        foreach (var column in text.Split('|'))
        {
            // DNA is '|'-separated columns. Empty columns and "S:" columns carry no device and are
            // skipped.
            if (column.Length == 0) continue;
            if (column.StartsWith("S:", StringComparison.Ordinal)) continue;
            var pieces = column.Split(',');
            // A device column must have at least seven comma fields. Field 0 is the name and
            // fields 1–3 are x, y, z. A short or malformed column is dropped, not reported.
            if (pieces.Length < 7) continue;
            var name = pieces[0].Trim();
            if (!string.Equals(name, deviceName, StringComparison.OrdinalIgnoreCase)) continue;
            if (!CityDevices.TryGet(name, out var def)) continue;
            if (!float.TryParse(pieces[1], NumberStyles.Float, invariant, out float x)) continue;
            if (!float.TryParse(pieces[2], NumberStyles.Float, invariant, out float y)) continue;
            if (!float.TryParse(pieces[3], NumberStyles.Float, invariant, out float z)) continue;
            // The key uses the catalogue's spelling (def.Name), not the DNA's, so a key is the
            // same whatever case the DNA used.
            keys.Add(KeyFor(def.Name, x, y, z));
        }
        return keys;
    }

    /// <summary>
    /// This is the wider set: turrets plus devices with robot slots and refining machines.
    /// </summary>
    public static List<string> BoxKeysInDna(string? dna)
        => KeysInDna(dna, true);

    /// <summary>The weapon-carrying columns within a city's DNA: turrets, and while
    /// <paramref name="withRobots"/> is on also the devices with robot slots and the refining machines.</summary>
    private static List<string> KeysInDna(string? dna, bool withRobots)
    {
        var keys = new List<string>();
        var invariant = CultureInfo.InvariantCulture;
        string text = dna ?? string.Empty;
        foreach (var column in text.Split('|'))
        {
            if (column.Length == 0) continue;
            if (column.StartsWith("S:", StringComparison.Ordinal)) continue;
            var pieces = column.Split(',');
            if (pieces.Length < 7) continue;
            var name = pieces[0].Trim();
            if (!CityDevices.TryGet(name, out var def)) continue;
            // Weapon-slot devices are always kept. The others are kept only when withRobots is set
            // and they either garage robots or are refining machines.
            if (def.WeaponSlots <= 0 && !(withRobots && (def.RobotSlots > 0
                || CityRefining.IsMachine(def.Name))))
            {
                continue;
            }
            if (!float.TryParse(pieces[1], NumberStyles.Float, invariant, out float x)) continue;
            if (!float.TryParse(pieces[2], NumberStyles.Float, invariant, out float y)) continue;
            if (!float.TryParse(pieces[3], NumberStyles.Float, invariant, out float z)) continue;
            keys.Add(KeyFor(def.Name, x, y, z));
        }
        return keys;
    }

    /// <summary>The volume a unit of ammunition is charged as, never less than 0.001.</summary>
    public static double AmmoSpaceM3(double volumePerUnit)
        => volumePerUnit >= 0.001 ? volumePerUnit : 0.001;

    /// <summary>A stable per-city id for a turret weapon.</summary>
    public static int ShooterIdFor(int cityId, string key)
    {
        unchecked
        {
            // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime. The hash is
            // fixed by the city id and key, so the same turret gets the same id every run.
            uint h = 2166136261u;
            // The "|" separator keeps, for example, city 1 with key "2…" from hashing the same as
            // city 12 with key "…".
            string text = cityId.ToString(CultureInfo.InvariantCulture) + "|" + (key ?? string.Empty);
            for (int i = 0; i < text.Length; i++)
            {
                h ^= text[i];
                h *= 16777619u;
            }
            // Only the low 26 bits are kept, so ids run from ShooterIdBase to ShooterIdBase +
            // 67,108,863. That stays below int.MaxValue and matches the range IsShooterId accepts.
            // Different keys can still collide.
            return ShooterIdBase + (int)(h & 0x3FFFFFF);
        }
    }

    /// <summary>True for a turret weapon's id rather than a ship's or a player's.</summary>
    public static bool IsShooterId(int id) => id >= ShooterIdBase && id < ShooterIdBase + 0x4000000;

    /// <summary>Where each mount sits on an Automated Turret, in metres: slot 0 on the left, 1 on
    /// the right, 3 apart and 1 above the turret floor.</summary>
    public static void MountOffset(int slot, out float x, out float y, out float z)
    {
        // Any slot other than 0, including negative ones, gets the right-hand mount.
        switch (slot)
        {
            case 0: x = -1.5f; y = 1f; z = -0.022f; break;
            default: x = 1.5f; y = 1f; z = -0.022f; break;
        }
    }

    /// <summary>The mount-point names a turret emplacement uses, slot 0 then 1.</summary>
    public static readonly string[] MountPointNames = { "GunMounts L", "GunMounts R" };

    /// <summary>
    /// ReasonNone and any unknown code give an empty string.
    /// </summary>
    public static string ReasonText(int reason) => reason switch
    {
        ReasonDefenceOff => "defence switched off",
        ReasonNoComputer => "no Computing Module running",
        ReasonNoPower => "no power from the grid",
        ReasonNoWeapon => "no weapon mounted",
        ReasonNoAmmo => "no ammunition",
        ReasonNoEnergy => "not enough city energy",
        ReasonObstructed => "line of fire blocked",
        ReasonDestroyed => "destroyed, needs a droid to repair it",
        ReasonNoOrders => "no automation tells it to fire",
        _ => string.Empty,
    };

    /// <summary>Squared metres between the positions of two keys, or <see cref="float.MaxValue"/> when
    /// either carries no position.</summary>
    public static float DistanceSqr(string a, string b)
    {
        if (!TryGetPosition(a, out float ax, out float ay, out float az)
            || !TryGetPosition(b, out float bx, out float by, out float bz))
        {
            // A key without a position counts as infinitely far away, so it loses every
            // nearest-first comparison.
            return float.MaxValue;
        }
        float dx = ax - bx, dy = ay - by, dz = az - bz;
        return dx * dx + dy * dy + dz * dz;
    }
}
