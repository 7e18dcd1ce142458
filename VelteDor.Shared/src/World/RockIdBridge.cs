using System;
using System.Collections.Generic;
using System.Globalization;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.World;

/// <summary>
///     The shared edge of the generated-rock world: which rocks a system holds and one rock's wire stamp. NOTHING
///     here holds a list -- every member is computed on demand from the universe seed, so the server and the client
///     build the same list from the same seed.
/// </summary>
public static class RockIdBridge
{
    // The asteroid id band the generated rocks' ids live in.
    public const int ID_BASE = 1000000;

    /// <summary>
    /// Ids per system: a system with more rocks than this runs its ids into the next system's band.
    /// </summary>
    private const int IdsPerSystem = 200000;
    /// <summary>
    /// Must equal the generator's cell size, or the cell boxes built here miss or overshoot the
    /// formation.
    /// </summary>
    private const double CellSizeM = 512.0;

    /// <summary>
    ///     The universe seed every generated rock derives from: the sector seed's low 32 bits, widened.
    /// </summary>
    public static ulong UniverseSeedFromSectorSeed(int sectorSeed) => (uint)sectorSeed;

    public static bool IsGeneratedRockId(int asteroidId) => asteroidId >= ID_BASE;

    /// <summary>First generated-rock id of a system's own field band.</summary>
    public static int IdBaseForSystem(in SystemAddress system) => ID_BASE + system.Index * IdsPerSystem;

    /// <summary>
    ///     The system the spawn snapshot is generated for: the station's system, or
    ///     <see cref="FormationGenerator.HomeSystem" /> when no station system resolves.
    /// </summary>
    public static SystemAddress ResolveHomeSystem(ulong universeSeed) =>
        UniverseGenerator.TryGetStationSystem(universeSeed, out var resolved) ? resolved : FormationGenerator.HomeSystem;

    /// <summary>
    ///     Every field rock of the addressed system, across every formation in that system
    ///     (<see cref="FormationGenerator.ListForSystem" />), as address-ordered records -- which is what makes
    ///     <see cref="BuildHomeField(ulong)" />'s ids deterministic.
    /// </summary>
    public static List<RockRecord> ListRocksForSystem(ulong universeSeed, in SystemAddress system)
    {
        var formations = new List<FormationRecord>();
        FormationGenerator.ListForSystem(universeSeed, in system, formations);

        var rocks = new List<RockRecord>();
        double cellM = CellSizeM;
        for (int f = 0; f < formations.Count; f++)
        {
            var formation = formations[f];
            // Cells -xz..xz-1 cover -xz*512..xz*512 m, which holds the outer radius on each side.
            int xz = (int)Math.Ceiling(formation.OuterRadiusM / cellM);
            // Belts and rings span only their thickness on y; every other kind is a ball and spans
            // its radius.
            int y = formation.Kind == FormationKind.Belt || formation.Kind == FormationKind.Ring
                ? (int)Math.Ceiling(formation.ThicknessM / 2.0 / cellM)
                : xz;
            // All formations add into one list; each ListCells sorts only its own part, hence the
            // sort below.
            RockGenerator.ListCells(universeSeed, formation, -xz, xz - 1, -y, y - 1, -xz, xz - 1, rocks);
        }

        // Ids come from position in this list, so this order is the id order on server and client
        // alike.
        rocks.Sort(RockGenerator.CompareByKey);
        return rocks;
    }

    /// <summary>The rocks of the home system.</summary>
    public static List<RockRecord> ListHomeRocks(ulong universeSeed)
    {
        var home = ResolveHomeSystem(universeSeed);
        return ListRocksForSystem(universeSeed, in home);
    }

    /// <summary>
    ///     One rock's wire stamp: the given id and the derived pose, scale and mesh verbatim.
    /// </summary>
    public static AsteroidData ToAsteroidData(int id, in RockRecord rock) => new()
    {
        Id = id,
        Position = rock.Position,
        Rotation = rock.Rotation,
        Scale = rock.Scale,
        TypeId = rock.MeshIndex
    };

    /// <summary>
    ///     A system's rocks as spawn records, ids counted up from <paramref name="idBase" /> in address order; each
    ///     rock's address key is collected into <paramref name="addressKeysInto" /> when it is given.
    /// </summary>
    public static List<AsteroidData> BuildFieldForSystem(ulong universeSeed, in SystemAddress system, int idBase,
        List<string> addressKeysInto)
    {
        var rocks = ListRocksForSystem(universeSeed, in system);
        var field = new List<AsteroidData>(rocks.Count);
        for (int i = 0; i < rocks.Count; i++)
        {
            var rock = rocks[i];
            // Keys are added in the same order as ids, so index i of the key list names the rock
            // with id idBase + i.
            addressKeysInto?.Add(rock.Address.ToKey());
            field.Add(ToAsteroidData(idBase + i, in rock));
        }

        return field;
    }

    /// <summary>
    ///     The home system as spawn records -- every formation's rocks, address-ordered. Deterministic: spawn
    ///     snapshots are pinned off it.
    /// </summary>
    public static List<AsteroidData> BuildHomeField(ulong universeSeed)
        => BuildHomeField(universeSeed, null);

    public static List<AsteroidData> BuildHomeField(ulong universeSeed, List<string> addressKeysInto)
    {
        var home = ResolveHomeSystem(universeSeed);
        // The home field takes ids from ID_BASE itself, not from IdBaseForSystem for its index.
        return BuildFieldForSystem(universeSeed, in home, ID_BASE, addressKeysInto);
    }
}

/// <summary>
///     One generated rock: its address and the derived pose, scale, mesh, size and radius.
/// </summary>
public readonly struct RockRecord(
    RockAddress address,
    WorldPos position,
    Quatf rotation,
    float scale,
    byte meshIndex,
    byte size,
    float radiusM)
{
    public readonly RockAddress Address = address;
    public readonly WorldPos Position = position;
    public readonly Quatf Rotation = rotation;
    public readonly float Scale = scale;
    public readonly byte MeshIndex = meshIndex;
    public readonly byte Size = size;
    public readonly float RadiusM = radiusM;
}

/// <summary>
///     Singularity Drive: its tuning, the spin and warp curves, and the destination payload.
/// </summary>
public static class SingularityDrive
{
    public const string ItemName = "Singularity Drive";
    public const string PrefabName = "Singularity Drive";

    public const float DeployForwardOffsetM = 30f;
    public const float ReachM = 1500f;
    public const double MinDestinationDistanceM = 10000d;
    public const int MaxPerOwner = 3;
    public const float StructureHp = 5000f;
    public const float ShieldHp = 2000f;

    public const float RingRadiusM = 100f;

    public const float SpinStartSecondsPerLap = 10f;                       // The start of the spin.
    public const float SpinMaxSecondsPerLap = 0.8f;                        // The cap.
    public const float SpinReachesMaxAtFraction = 0.85f;                   // Of the run: the cap is reached at 17.85 seconds.

    public const float RingRideHeightM = 4.5f;
    public const float RingRideRadiusM = 104.5f;
    public const float RingApproachStopM = 25f;
    public const float RingJoinDistanceM = 40f;
    public const float RingApproachTimeoutSeconds = 180f;
    public const float RingBlendSeconds = 2f;
    public const float SoundSeconds = 30.86f;
    public const float TeleportAtSoundSeconds = 21f;
    public const float RunSeconds = 21f;
    public const float WarpSeconds = 3f;
    public const float WarpDistanceM = 800000f;

    public const float ServerSlackSeconds = 6f;
    public const float ArrivalSpeedMps = 40f;

    private const float SpinFullAtSeconds = RunSeconds * SpinReachesMaxAtFraction;
    private const double SpinStartRadPerSeconds = 2.0 * Math.PI / SpinStartSecondsPerLap;
    private const double SpinMaxRadPerSeconds = 2.0 * Math.PI / SpinMaxSecondsPerLap;

    private static double SpinGrowth =>
        Math.Log(SpinMaxRadPerSeconds / SpinStartRadPerSeconds) / SpinFullAtSeconds;

    /// <summary>
    ///     The spin is exponential: omega(t) = start*exp(k*t), k the log of max/start over the time the cap is
    ///     reached. Capped at max.
    /// </summary>
    public static double SpinRate(double seconds)
    {
        const double start = SpinStartRadPerSeconds;
        const double max = SpinMaxRadPerSeconds;
        double t = Math.Max(0.0, seconds);
        return Math.Min(max, start * Math.Exp(SpinGrowth * t));
    }

    /// <summary>The spin's angle from cast, radians -- the integral of <see cref="SpinRate" />, clamped to the run.</summary>
    public static double SpinAngle(double seconds)
    {
        const double start = SpinStartRadPerSeconds;
        const double max = SpinMaxRadPerSeconds;
        double k = SpinGrowth;
        double t = Math.Max(0.0, Math.Min(RunSeconds, seconds));
        const double full = SpinFullAtSeconds;
        if (t <= full)
        {
            return start / k * (Math.Exp(k * t) - 1.0);
        }

        double atFull = start / k * (Math.Exp(k * full) - 1.0);
        return atFull + max * (t - full);
    }

    /// <summary>
    ///     The distance flown over the warp's progress u: one cubic that ends flat, never negative and increasing.
    /// </summary>
    public static double WarpFlown(double u)
    {
        double clamped = Math.Max(0.0, Math.Min(1.0, u));
        double r = 1.0 - clamped;
        return WarpDistanceM * (1.0 - r * r * r);
    }

    /// <summary>The flying speed over u -- the derivative of <see cref="WarpFlown" /> over the warp's duration.</summary>
    public static double WarpSpeed(double u)
    {
        double clamped = Math.Max(0.0, Math.Min(1.0, u));
        double r = 1.0 - clamped;
        return 3.0 * WarpDistanceM * r * r / WarpSeconds;
    }

    /// <summary>"x y z ox oy oz" -- integer cells then round-trip floats.</summary>
    public static string ToPayload(in WorldPos destination) =>
        destination.Cx.ToString(CultureInfo.InvariantCulture) + " " +
        destination.Cy.ToString(CultureInfo.InvariantCulture) + " " +
        destination.Cz.ToString(CultureInfo.InvariantCulture) + " " +
        destination.Ox.ToString("R", CultureInfo.InvariantCulture) + " " +
        destination.Oy.ToString("R", CultureInfo.InvariantCulture) + " " +
        destination.Oz.ToString("R", CultureInfo.InvariantCulture);

    public static bool TryParsePayload(string payload, out WorldPos destination)
    {
        destination = default;
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        string[] parts = payload.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 6 ||
            !long.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long cx) ||
            !long.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long cy) ||
            !long.TryParse(parts[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long cz) ||
            !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ox) ||
            !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float oy) ||
            !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float oz))
        {
            return false;
        }

        if (float.IsNaN(ox) || float.IsInfinity(ox) ||
            float.IsNaN(oy) || float.IsInfinity(oy) ||
            float.IsNaN(oz) || float.IsInfinity(oz))
        {
            return false;
        }

        destination = WorldPos.FromCell(cx, cy, cz, ox, oy, oz);
        return true;
    }
}
