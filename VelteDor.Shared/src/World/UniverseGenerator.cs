/*
 * Builds a procedural universe deterministically: every galaxy, star system and body is recomputed
 * from the universe seed and an address through seeded DeterministicRng streams, and the shown
 * code keeps no cache. A galaxy lookup (presence hash, then rolled properties) feeds the system
 * lookup, which places every system centre of that galaxy and then builds one system. Body listing
 * rebuilds that system and rolls rings on its disk plane. The station helpers walk the same chain
 * in the home galaxy (0,0,0) and must repeat the same draws to agree with each other. Each result
 * depends on the exact order of draws and on the hash salts, so reordering a draw or changing a
 * salt changes the whole generated universe.
 */
namespace VelteDor.Shared.World;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Immutable double-precision 3D vector used for offsets and directions relative to a WorldPos.
/// </summary>
public readonly struct Vec3d
{
    public readonly double X;
    public readonly double Y;
    public readonly double Z;
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double LengthSquared { get { return X * X + Y * Y + Z * Z; } }
    public double Length { get { return Math.Sqrt(LengthSquared); } }
    public Vec3d Normalized
    {
        get
        {
            double length = Length;
            // The negated test also catches a NaN length, so a zero or broken vector normalizes to
            // Zero instead of dividing by zero.
            if (!(length > 0.0)) return Zero;
            return new Vec3d(X / length, Y / length, Z / length);
        }
    }
    public static Vec3d operator +(Vec3d a, Vec3d b) { return new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static Vec3d operator -(Vec3d a, Vec3d b) { return new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static Vec3d operator -(Vec3d a) { return new Vec3d(-a.X, -a.Y, -a.Z); }
    public static Vec3d operator *(Vec3d a, double s) { return new Vec3d(a.X * s, a.Y * s, a.Z * s); }
    public static Vec3d operator *(double s, Vec3d a) { return new Vec3d(a.X * s, a.Y * s, a.Z * s); }
    public static readonly Vec3d Zero = new Vec3d(0.0, 0.0, 0.0);
    /// <summary>
    /// Round-trip "R" format with the invariant culture keeps the text identical across machine
    /// locales.
    /// </summary>
    public override string ToString() { CultureInfo i = CultureInfo.InvariantCulture; return "(" + X.ToString("R", i) + "," + Y.ToString("R", i) + "," + Z.ToString("R", i) + ")"; }
}

/// <summary>Where a galaxy lives: a cell of the 1e14 m galaxy lattice.</summary>
public readonly struct GalaxyAddress
{
    public readonly long Gx;
    public readonly long Gy;
    public readonly long Gz;
    public GalaxyAddress(long gx, long gy, long gz) { Gx = gx; Gy = gy; Gz = gz; }
    public bool Equals(in GalaxyAddress other) { return Gx == other.Gx && Gy == other.Gy && Gz == other.Gz; }
    public override bool Equals(object obj) { return obj is GalaxyAddress && Equals((GalaxyAddress)obj); }
    /// <summary>
    /// Hashes the three coordinates through Hash64 and folds the 64-bit result to an int, so equal
    /// addresses always share a hash code.
    /// </summary>
    public override int GetHashCode() { return AddressKey.Fold(Hash64Of()); }
    internal ulong Hash64Of() { return Hash64.Mix(0UL, Gx, Gy, Gz); }
    public override string ToString() { return ToKey(); }

    /// <summary>Canonical storage key: "g{gx}.{gy}.{gz}". First segment of every world record key.</summary>
    public string ToKey() { return "g" + AddressKey.L(Gx) + "." + AddressKey.L(Gy) + "." + AddressKey.L(Gz); }
    public static bool TryParse(string key, out GalaxyAddress address)
    {
        address = default(GalaxyAddress);
        // Rejects null, text too short to hold more than the prefix, a missing 'g' prefix, and any
        // '/' before splitting on dots.
        if (key == null || key.Length < 2 || key[0] != 'g' || key.IndexOf('/') >= 0) return false;
        string[] parts = key.Substring(1).Split('.');
        if (parts.Length != 3) return false;
        long gx, gy, gz;
        if (!AddressKey.TryLong(parts[0], out gx) || !AddressKey.TryLong(parts[1], out gy) || !AddressKey.TryLong(parts[2], out gz)) return false;
        address = new GalaxyAddress(gx, gy, gz);
        return true;
    }
}

/// <summary>
/// THE infinite universe. Everything here is a PURE FUNCTION of (universeSeed, address): generate any
/// galaxy, star or planet for any X/Y/Z, at any time, identically on any machine — nothing is stored by
/// this class. Persistence overlays (player state, claims, records) are keyed by these addresses.
/// </summary>
public static class UniverseGenerator
{
    // ── station ───────────────────────────────────────────────────────────

    public static StationRecord GetCenterStation(ulong universeSeed)
    {
        // The centre station's position comes from WorldReserve, not from the galaxy/system chain
        // below.
        WorldPos c = WorldReserve.GetCenter(universeSeed);
        return new StationRecord(in c, 100f);
    }

    /// <summary>
    /// Resolves the station's world position: pick the station system in the home galaxy, then a
    /// non-asteroid body in it, then a seeded direction and a low orbit around that body.
    /// </summary>
    public static WorldPos GetStationLocation(ulong universeSeed)
    {
        GalaxyAddress origin = new GalaxyAddress(0L, 0L, 0L);
        GalaxyRecord galaxy;
        if (!TryGetGalaxy(universeSeed, in origin, out galaxy)) return WorldPos.FromMeters(0.0, 0.0, 0.0);
        int index = StationSystemIndex(universeSeed, galaxy);
        SystemAddress system = new SystemAddress(origin, index);
        StarSystemRecord star;
        if (!TryGetSystem(universeSeed, in system, out star)) return galaxy.Center;
        List<PlanetRecord> bodies = new List<PlanetRecord>();
        ListBodies(universeSeed, in system, bodies);
        List<PlanetRecord> candidates = FilterStationCandidates(bodies);
        if (candidates.Count == 0)
        {
            // The trailing -1 stands in the body-index slot, so this stream never equals a real
            // body's orbit stream (those use Index 0 and up).
            DeterministicRng fallbackRng = new DeterministicRng(Hash64.Mix(universeSeed, 7831724656203781118L, index, -1L));
            Vec3d fallbackDir = FormationGenerator.RandomUnitVector(ref fallbackRng);
            // With no eligible body, the station sits just outside the star: its radius in metres
            // plus the approach distance from OrbitSafety.
            double fallbackDistance = OrbitSafety.StarRadiusKm(star) * 1000.0 + OrbitSafety.StarSafeApproachDistanceM(star);
            return star.Center.Offset(fallbackDir * fallbackDistance);
        }

        // Same salt and index as TryGetStationPlanet, so both methods choose the same candidate;
        // change one and they disagree.
        DeterministicRng rng = new DeterministicRng(Hash64.Mix(universeSeed, 6601959310159299309L, index));
        PlanetRecord body = candidates[rng.NextInt(0, candidates.Count)];
        DeterministicRng orbitRng = new DeterministicRng(Hash64.Mix(universeSeed, 7831724656203781118L, index, body.Index));
        Vec3d dir = FormationGenerator.RandomUnitVector(ref orbitRng);
        // Altitude in metres above the body surface; with the exclusive upper bound used
        // throughout this file this is 500 to 2000 m.
        int orbitAltitudeM = orbitRng.NextInt(500, 2001);
        // Example: a 6371 km body with a 1200 m roll gives 6,371,000 + 1200 = 6,372,200 m from the
        // body centre.
        double distance = body.RadiusKm * 1000.0 + orbitAltitudeM;
        return body.Center.Offset(dir * distance);
        }

    /// <summary>
    /// Returns the body the station orbits, repeating GetStationLocation's selection exactly; false
    /// when the system or any non-asteroid body is missing.
    /// </summary>
    public static bool TryGetStationPlanet(ulong universeSeed, out SystemAddress systemAddress, out PlanetRecord planet)
    {
        GalaxyAddress origin = new GalaxyAddress(0L, 0L, 0L);
        GalaxyRecord galaxy;
        if (!TryGetGalaxy(universeSeed, in origin, out galaxy))
        {
            systemAddress = default(SystemAddress);
            planet = null;
            return false;
        }

        int index = StationSystemIndex(universeSeed, galaxy);
        systemAddress = new SystemAddress(origin, index);
        StarSystemRecord star;
        if (!TryGetSystem(universeSeed, in systemAddress, out star))
        {
            planet = null;
            return false;
        }

        List<PlanetRecord> bodies = new List<PlanetRecord>();
        ListBodies(universeSeed, in systemAddress, bodies);
        List<PlanetRecord> candidates = FilterStationCandidates(bodies);
        if (candidates.Count == 0)
        {
            planet = null;
            return false;
        }

        DeterministicRng rng = new DeterministicRng(Hash64.Mix(universeSeed, 6601959310159299309L, index));
        planet = candidates[rng.NextInt(0, candidates.Count)];
        return true;
    }

    /// <summary>
    /// Only resolves which system index hosts the station, without building bodies, so it is
    /// cheaper than the two methods above.
    /// </summary>
    public static bool TryGetStationSystem(ulong universeSeed, out SystemAddress systemAddress)
    {
        GalaxyAddress origin = new GalaxyAddress(0L, 0L, 0L);
        GalaxyRecord galaxy;
        if (!TryGetGalaxy(universeSeed, in origin, out galaxy))
        {
            systemAddress = default(SystemAddress);
            return false;
        }
        int index = StationSystemIndex(universeSeed, galaxy);
        systemAddress = new SystemAddress(origin, index);
        return true;
    }

    /// <summary>
    /// Keeps body order unchanged, because the station pick indexes into this filtered list by
    /// position.
    /// </summary>
    private static List<PlanetRecord> FilterStationCandidates(List<PlanetRecord> bodies)
    {
        List<PlanetRecord> filtered = new List<PlanetRecord>(bodies.Count);
        for (int i = 0; i < bodies.Count; i++)
        {
            if (bodies[i].Kind == BodyKind.Asteroid) continue; // asteroids are too small for stations
            filtered.Add(bodies[i]);
        }
        return filtered;
    }

    /// <summary>
    /// Picks the design with the highest seeded score; ties go to the ordinally smaller name, and a
    /// repeated name keeps its first position. Returns -1 for a null or empty list.
    /// </summary>
    public static int PickStationDesign(ulong universeSeed, IReadOnlyList<string> designNames)
    {
        if (designNames == null || designNames.Count == 0) return -1;
        int best = -1;
        ulong bestScore = 0UL;
        for (int i = 0; i < designNames.Count; i++)
        {
            ulong score = StationDesignScore(universeSeed, designNames[i]);
            if (best < 0 || score > bestScore || (score == bestScore && string.CompareOrdinal(designNames[i], designNames[best]) < 0))
            {
                best = i;
                bestScore = score;
            }
        }
        return best;
    }

    public static ulong StationDesignScore(ulong universeSeed, string designName)
    {
        // The score depends only on the seed and the name, not on list position, so adding or
        // removing other names never changes how two names rank against each other.
        return Hash64.Mix(Hash64.Mix(universeSeed, 3417015784256217018L), (long)Hash64.OfString(designName)); // deterministic spawn roll
    }

    /// <summary>
    /// A non-home galaxy exists when its cell hash mod 1000 is below 12, about 12 cells per
    /// thousand.
    /// </summary>
    public static bool HasGalaxy(ulong universeSeed, in GalaxyAddress address)
    {
        if (IsHomeGalaxy(in address)) return true; // the home galaxy always exists
        if (WorldConstants.GALAXY_COUNT <= 1) return false; // single-galaxy modes stay home-only
        return Hash64.Mix(universeSeed, 4187325636411345505L, address.Gx, address.Gy, address.Gz) % 1000UL < 12UL; // ~1.2%
    }

    public static bool IsHomeGalaxy(in GalaxyAddress address)
    {
        return address.Gx == 0L && address.Gy == 0L && address.Gz == 0L;
    }

    /// <summary>
    /// Rolls a galaxy's properties from its own seed; returns false with a null record for an empty
    /// cell.
    /// </summary>
    public static bool TryGetGalaxy(ulong universeSeed, in GalaxyAddress address, out GalaxyRecord galaxy)
    {
        galaxy = null;
        if (!HasGalaxy(universeSeed, in address)) return false;
        DeterministicRng rng = new DeterministicRng(GalaxySeed(universeSeed, in address));
        // Size wins: mass and radius are rolled first and the kind follows from them — so a galaxy can't be e.g. "small spiral".
        int massBillionSolar = rng.NextInt(2, 1500);
        // The second argument to ClassifyGalaxy below is this radiusKly value, passed in its
        // ageMyr slot.
        int radiusKly = rng.NextInt(1000, 13500);
        int diameterKly = rng.NextInt(2000, 60001);
        // Example: radiusKly 5000 gives 1400 - 450 = 950, then ±120 jitter, so metallicity falls
        // as radiusKly grows.
        int metallicityThousandths = 1400 - radiusKly * 90 / 1000 + rng.NextInt(-120, 121); // Zsolar*1000, grows inward
        if (metallicityThousandths < 20) metallicityThousandths = 20;
        GalaxyKind kind = ClassifyGalaxy(massBillionSolar, radiusKly, metallicityThousandths);
        // Example: mass 750 gives 20 + 80*750/1500 = 60, then ±10, clamped to 20..100.
        int ageMyr = 20 + (int)(80L * massBillionSolar / 1500L) + rng.NextInt(-10, 11); // light galaxies skew young
        if (ageMyr < 20) ageMyr = 20;
        if (ageMyr > 100) ageMyr = 100;
        WorldPos center = GalaxyCenter(in address);
        // radiusM is diameterKly times this factor; a diameter of 2000 gives about 1.89e19 m.
        double radiusM = diameterKly * 9.4607304725808e15; // the galaxy's SIZE (2000-60000 kly), not emptiness
        // Drawn last from the same stream, so inserting a roll above would change every galaxy's
        // themed anchor.
        AnchorKind themedAnchor = AnchorCatalog.RollGalaxyCoreAnchor(ref rng);
        galaxy = new GalaxyRecord(in address, in center, radiusM, diameterKly, massBillionSolar, radiusKly, metallicityThousandths, kind, ageMyr, themedAnchor);
        return true;
    }

    /// <summary>Every populated galaxy cell whose galaxy centre lies within radiusM of the center ("what's near here"). Only cells
    /// within radius+one-cell of the center are even probed — constant cost in the address space.</summary>
    public static void ListGalaxiesNear(ulong universeSeed, in WorldPos center, double radiusM, List<GalaxyRecord> into)
    {
        if (into == null) throw new ArgumentNullException("into");
        long cell = 100000000000000L;
        // Probes every cell within reach of the centre cell on each axis, (2*reach+1)^3 cells;
        // radiusM 0 still probes the 27 surrounding cells.
        long reach = (long)(radiusM / cell) + 1;
        // Floor division keeps negative coordinates in the correct cell rather than rounding
        // toward zero.
        long cx = DivFloor(center.Cx * 4096L, cell);
        long cy = DivFloor(center.Cy * 4096L, cell);
        long cz = DivFloor(center.Cz * 4096L, cell);
        int before = into.Count;
        for (long gx = cx - reach; gx <= cx + reach; gx++)
            for (long gy = cy - reach; gy <= cy + reach; gy++)
                for (long gz = cz - reach; gz <= cz + reach; gz++)
                {
                    GalaxyAddress address = new GalaxyAddress(gx, gy, gz);
                    GalaxyRecord galaxy;
                    if (!HasGalaxy(universeSeed, in address) || !TryGetGalaxy(universeSeed, in address, out galaxy)) continue;
                    // Distance is measured to the galaxy centre, so a galaxy whose disc overlaps
                    // the sphere but whose centre lies outside is left out.
                    if (center.DistanceTo(in galaxy.Center) <= radiusM) into.Add(galaxy);
                }
        // Sorts only the items appended by this call, by address key, so earlier list contents
        // keep their order.
        if (into.Count - before > 1) into.Sort(before, into.Count - before, GalaxyKeyComparer.Instance);
    }

    // ── systems ───────────────────────────────────────────────────────────

    public static bool TryGetSystem(ulong universeSeed, in SystemAddress address, out StarSystemRecord system)
    {
        system = null;
        GalaxyRecord galaxy;
        if (!TryGetGalaxy(universeSeed, in address.Galaxy, out galaxy)) return false;
        if (address.Index < 0 || address.Index >= galaxy.SystemCount) return false;
        // Every centre is placed even for one lookup, because each centre is re-rolled away from
        // those placed before it.
        WorldPos[] centers = PlaceSystemCenters(universeSeed, galaxy);
        return BuildSystem(universeSeed, galaxy, address.Index, in centers[address.Index], out system);
    }

    /// <summary>
    /// Draw order on rng is anchor, mass, age, metallicity, body count; the variant and companions
    /// use separate hashes so they do not shift this stream.
    /// </summary>
    private static bool BuildSystem(ulong universeSeed, GalaxyRecord galaxy, int index, in WorldPos center, out StarSystemRecord system)
    {
        SystemAddress address = new SystemAddress(galaxy.Address, index);
        DeterministicRng rng = new DeterministicRng(SystemSeed(universeSeed, in address));
        AnchorKind primary = AnchorCatalog.RollSystemAnchor(ref rng);
        int variantVal = (int)(Hash64.Mix(SystemSeed(universeSeed, in address), 3284468769736588890L) % 100UL);
        // The last argument tells ApplyVariant whether this is the station system.
        primary = AnchorCatalog.ApplyVariant(primary, variantVal, index == StationSystemIndex(universeSeed, galaxy));
        AnchorKind guaranteedAnchor;
        // A guaranteed anchor overrides the rolled and varied anchor, but the anchor draw above
        // still happens, keeping later draws aligned.
        if (TryGetGuaranteedAnchor(universeSeed, galaxy, index, out guaranteedAnchor)) primary = guaranteedAnchor;
        int primaryMass = (int)AnchorCatalog.RollMassThousandths(ref rng, primary);
        // System age is at most the galaxy's age, so at most 100 Myr given the galaxy clamp.
        int ageMyr = rng.NextInt(1, galaxy.AgeMyr + 1);
        int metallicityThousandths = galaxy.MetallicityThousandths + rng.NextInt(-150, 151);
        if (metallicityThousandths < 10) metallicityThousandths = 10;
        // Rogue planets get no stellar class; all other anchors are classified from mass and age.
        StarClass star = primary == AnchorKind.RoguePlanet ? StarClass.Substellar : ClassifyStar(primaryMass, ageMyr);
        int bodyCount = RollBodyCount(ref rng);
        StarCompanion[] companions = RollCompanions(universeSeed, in address, in center, primary, primaryMass, ageMyr, bodyCount);
        system = new StarSystemRecord(in address, in center, primaryMass, ageMyr, metallicityThousandths, star, bodyCount, primary, companions);
        return true;
    }

    /// <summary>Companions orbit at AU scale, outside the system's outermost ring.</summary>
    private static StarCompanion[] RollCompanions(ulong universeSeed, in SystemAddress address, in WorldPos center, AnchorKind primary, int primaryMassThousandths, int ageMyr, int bodyCount)
    {
        if (!AnchorCatalog.CanHaveCompanions(primary)) return StarSystemRecord.NoCompanions;
        DeterministicRng rng = new DeterministicRng(Hash64.Mix(SystemSeed(universeSeed, in address), 5516112941350342710L));
        int roll = rng.NextInt(0, 100);
        // A 0..99 roll: below 45 gives none (45%), 45..79 gives one (35%), 80..99 gives two (20%).
        int count = roll < 45 ? 0 : roll < 80 ? 1 : 2;
        if (count == 0) return StarSystemRecord.NoCompanions;
        // Six rings past the body count, bounded as in OuterRingBoundM, keeps the companions
        // beyond any ring the system can place.
        long frostLineM = OuterRingBoundM(bodyCount + 6); // companions orbit at AU scale — far outside the disk
        StarCompanion[] companions = new StarCompanion[count];
        double prevOrbit = 0.0;
        for (int i = 0; i < count; i++)
        {
            AnchorKind kind = AnchorCatalog.RollCompanionKind(ref rng, primaryMassThousandths);
            long massThousandths = AnchorCatalog.RollMassThousandths(ref rng, kind);
            // A companion never outweighs its primary.
            if (massThousandths > primaryMassThousandths) massThousandths = primaryMassThousandths;
            // First companion at 1.5 to 3 times the bound, each later one at 2 to 4 times the
            // previous orbit.
            double orbit = i == 0 ? (double)frostLineM * rng.NextInt(1500, 3001) / 1000.0 : prevOrbit * rng.NextInt(2000, 4001) / 1000.0;
            prevOrbit = orbit;
            Vec3d dir = FormationGenerator.RandomUnitVector(ref rng);
            WorldPos companionCenter = center.Offset(dir * orbit);
            // Companion numbers start at 1.
            companions[i] = new StarCompanion(i + 1, kind, (int)massThousandths, ClassifyStar((int)massThousandths, ageMyr), in companionCenter);
        }
        return companions;
    }

    /// <summary>
    /// Upper bound of the ring radius after ringCount rings: ListBodies grows a non-rogue orbit by
    /// half itself plus at most 59*1495978707 = 88262743713 m per ring, and this applies that
    /// largest step each time.
    /// </summary>
    private static long OuterRingBoundM(int ringCount)
    {
        long r = 44879361210L;
        // Example: 0 rings gives 44,879,361,210; 1 ring gives 44,879,361,210 + 22,439,680,605 +
        // 88,262,743,713 = 155,581,785,528 m.
        for (int i = 0; i < ringCount; i++) r = r + r / 2 + 88262743713L;
        return r;
    }

    /// <summary>Inner system body count (rings extend beyond): 10%/45%/35%/8%/1%/1%.</summary>
    private static int RollBodyCount(ref DeterministicRng rng)
    {
        // r is 1..100; the bands below give 0, 1-2, 3-5, 6-7, 8-9 and 10-15 bodies.
        int r = rng.NextInt(1, 101);
        if (r <= 10) return 0;
        if (r <= 55) return rng.NextInt(1, 3);
        if (r <= 90) return rng.NextInt(3, 6);
        if (r <= 98) return rng.NextInt(6, 8);
        if (r <= 99) return rng.NextInt(8, 10);
        return rng.NextInt(10, 16);
    }

    /// <summary>
    /// Appends every system of the galaxy in index order; an empty cell appends nothing.
    /// </summary>
    public static void ListSystems(ulong universeSeed, in GalaxyAddress address, List<StarSystemRecord> into)
    {
        if (into == null) throw new ArgumentNullException("into");
        GalaxyRecord galaxy;
        if (!TryGetGalaxy(universeSeed, in address, out galaxy)) return;
        WorldPos[] centers = PlaceSystemCenters(universeSeed, galaxy);
        for (int i = 0; i < galaxy.SystemCount; i++)
        {
            StarSystemRecord system;
            if (BuildSystem(universeSeed, galaxy, i, in centers[i], out system)) into.Add(system);
        }
    }

    // ── bodies ────────────────────────────────────────────────────────────

    public static void ListBodies(ulong universeSeed, in SystemAddress address, List<PlanetRecord> into)
    {
        if (into == null) throw new ArgumentNullException("into");
        StarSystemRecord star;
        if (!TryGetSystem(universeSeed, in address, out star)) return;
        // The first draw from this stream is the disk basis, matching GetSystemDiskBasis so
        // displays use the same plane.
        DeterministicRng rng = BodyRng(universeSeed, in address);
        Vec3d diskU;
        Vec3d diskV;
        RollDiskBasis(ref rng, out diskU, out diskV);
        List<ValueTuple<double, double>> placedDirs = new List<ValueTuple<double, double>>(star.BodyCount);
        // Example: a Solar-mass primary (1000) puts the frost line at 448,793,612,100 m; Max keeps
        // it positive for a zero mass.
        long frostLine = 448793612100L * Math.Max(1, star.MassThousandthsSolar) / 1000L; // ~3 AU, Solar
        long orbit = 44879361210L; // ~0.3 AU, start of the first ring
        bool roguePlanet = star.Anchor == AnchorKind.RoguePlanet;
        long ringStepDenominator = 2L;
        long innerBandStepM = 1495978707L;
        int roguePlanetRadiusKm = 0;
        // Rogue planets pack rings tighter: a quarter-orbit step, a much smaller band step, a
        // fixed frost line, and a first ring six planet radii out.
        if (roguePlanet)
        {
            roguePlanetRadiusKm = OrbitSafety.RoguePlanetRadiusKm(star.MassThousandthsSolar);
            ringStepDenominator = 4L;
            innerBandStepM = 20000000L;
            frostLine = 1500000000L;
            orbit = roguePlanetRadiusKm * 1000L * 6L;
        }
        int jitter;
        for (int i = 0; i < star.BodyCount; i++)
        {
            // Each ring is the previous orbit plus orbit/denominator plus a 5..59-step band; the
            // first non-rogue ring is at least 44,879,361,210 + 22,439,680,605 + 5*1,495,978,707
            // m.
            orbit += orbit / ringStepDenominator + rng.NextInt(5, RockyMaxMassHundredths) * innerBandStepM;
            int massHd = roguePlanet ? rng.NextInt(5, 31) : RollBodyMass(ref rng, orbit, frostLine);
            // The ocean roll comes from a hash keyed by body index, not from rng, so it does not
            // shift the body stream.
            jitter = (int)(Hash64.Mix(SystemSeed(universeSeed, in address), 6570030079265102707L, 3306L, (long)i) % 100UL);
            BodyKind kind = ClassifyBody(massHd, orbit, frostLine, star.MetallicityThousandths, jitter);
            int radiusKm = RadiusFromMass(massHd, kind);
            WorldPos where = PlaceOnRing(ref rng, in star.Center, orbit, in diskU, in diskV, placedDirs);
            float phase = rng.NextInt(0, 2001) / 1000.0f; // the body's angle around its host
            into.Add(new PlanetRecord(in address, i, in where, orbit, radiusKm, massHd, kind, phase));
        }
        int made = star.BodyCount;
        if (made >= 5)
        {
            int icyRings = 0;
            // Each of the first made bodies gets a mirrored asteroid with 30% chance, up to six;
            // the index into[i] pairs with body i only when into started empty.
            for (int i = 0; i < made && icyRings < 6; i++)
            {
                if (rng.NextInt(0, 100) >= 30) continue;
                into.Add(BuildSharedOrbitField(ref rng, in address, in star.Center, into[i], star.BodyCount + icyRings));
                icyRings++;
            }
            // Guarantees at least one shared-orbit asteroid in a system of five or more bodies,
            // mirrored from body 0.
            if (icyRings == 0) into.Add(BuildSharedOrbitField(ref rng, in address, in star.Center, into[0], star.BodyCount));
        }
        else
        {
        // sparse systems get extra asteroid belts: 6 minus the body count for 0-2 bodies, one for 3-4
        int extraBelts = made <= 2 ? 6 - made : 1;
        extraBelts = Math.Min(extraBelts, 6);
        for (int i = 0; i < extraBelts; i++)
        {
            // Belts continue the same ring sequence outward from the last ringed body.
            orbit += orbit / ringStepDenominator + rng.NextInt(5, RockyMaxMassHundredths) * innerBandStepM;
            int massHd = rng.NextInt(1, 5);
            int radiusKm = RadiusFromMass(massHd, BodyKind.Asteroid);
            WorldPos where = PlaceOnRing(ref rng, in star.Center, orbit, in diskU, in diskV, placedDirs);
            float phase = rng.NextInt(0, 2001) / 1000.0f;
            // Belt indices follow the ringed bodies, starting at BodyCount.
            into.Add(new PlanetRecord(in address, star.BodyCount + i, in where, orbit, radiusKm, massHd, BodyKind.Asteroid, phase));
        }
        }
        // a rogue planet's own gas-giant body sits at the system centre
        if (roguePlanet)
        {
            float phase = rng.NextInt(0, 2001) / 1000.0f;
            // The central body has orbit 0 and takes the next free index, after every ring and
            // asteroid.
            into.Add(new PlanetRecord(in address, into.Count, in star.Center, 0.0, roguePlanetRadiusKm, 32000, BodyKind.GasGiant, phase));
        }
    }

    /// <summary>An asteroid on <paramref name="sharedWith"/>'s orbital radius, placed on the opposite side of the star.</summary>
    private static PlanetRecord BuildSharedOrbitField(
        ref DeterministicRng rng, in SystemAddress address, in WorldPos star, PlanetRecord sharedWith, int index)
    {
        Vec3d hostOffset = star.DeltaTo(in sharedWith.Center);
        WorldPos where = star.Offset(-hostOffset); // same |star→body| = the shared orbit
        int massHd = rng.NextInt(1, 5);
        int radiusKm = RadiusFromMass(massHd, BodyKind.Asteroid);
        float phase = rng.NextInt(0, 2001) / 1000.0f;
        return new PlanetRecord(in address, index, in where, sharedWith.OrbitRadiusM, radiusKm, massHd, BodyKind.Asteroid, phase);
    }

    // ── classification ────────────────────────────────────────────────────

    private static GalaxyKind ClassifyGalaxy(int massBillionSolar, int ageMyr, int metallicityThousandths)
    {
        if (massBillionSolar < 20) return GalaxyKind.Irregular;
        if (ageMyr > 10000 && massBillionSolar > 300 && metallicityThousandths < 600) return GalaxyKind.Elliptical;
        return GalaxyKind.Spiral;
    }

    /// <summary>
    /// Lifetime falls with the cube of mass; the age tests run before the spectral bands, so an old
    /// star is a Giant or Remnant regardless of mass.
    /// </summary>
    private static StarClass ClassifyStar(int massThousandthsSolar, int ageMyr)
    {
        long mass = Math.Max(1, massThousandthsSolar); // a companion star can be rolled down near the brown-dwarf line
        // Example: mass 1000 gives 1e13/1e9 = 10000 Myr; mass 5000 gives 80 Myr, so a 90 Myr
        // system makes it a Giant.
        long lifetimeMyr = 10000000000000L / (mass * mass * mass); // ~10 Gyr at Solar mass, inverse-cube
        if (ageMyr > lifetimeMyr * 5) return StarClass.Remnant;
        if (ageMyr > lifetimeMyr) return StarClass.Giant;
        if (massThousandthsSolar < 450) return StarClass.M;
        if (massThousandthsSolar < 800) return StarClass.K;
        if (massThousandthsSolar < 1040) return StarClass.G;
        if (massThousandthsSolar < 1400) return StarClass.F;
        if (massThousandthsSolar < 2100) return StarClass.A;
        if (massThousandthsSolar < 16000) return StarClass.B;
        return StarClass.O;
    }

    /// <summary>Kind decides the real size later; mass just rolls a number in its kind's range.</summary>
    private static int RollBodyMass(ref DeterministicRng rng, long distanceM, long frostLineM)
    {
        if (distanceM <= frostLineM) return rng.NextInt(1, 400); // rocky: 0.01-3.99 M⊕
        // Outside the frost line: 45% giants (10 to 320 Earth masses), otherwise 0.02 to 5.99.
        return rng.NextInt(0, 100) < 45 ? rng.NextInt(1000, 32000) : rng.NextInt(2, 600); // outer: gas giants / icy bodies
    }

    private const int RockyMaxMassHundredths = 60; // < 0.6 M⊕ is rocky; above it ocean or desert

    /// <summary>
    /// Cold side of the frost line = icy; giants split further by distance (gas inside the giant zone,
    /// ice giant beyond). Inner side: rocky bodies mix Rocky/Ocean/Desert — ocean
    /// chance rises in the warm band and with metallicity.
    /// </summary>
    private const int OceanChanceMinPercent = 8; // ocean chance is clamped to 8-40%
    private const int OceanChanceMaxPercent = 40;

    /// <summary>cos of the minimum angle between placed bodies (20°) — no body sits closer than this seen from the star.</summary>
    private const double MinBodyAngleCosine = 0.9396926; // ≈ cos(20°)

    /// <summary>
    /// Checks run in order: asteroid mass, then giant (ice giant from three frost lines out), then
    /// cold ice, then small rocky, then ocean or desert.
    /// </summary>
    private static BodyKind ClassifyBody(int massHundredthsEarth, long distanceM, long frostLineM, int metallicityThousandths, int oceanRoll)
    {
        if (massHundredthsEarth < 5) return BodyKind.Asteroid; // < 0.05 Earth masses is an asteroid — fixed, nothing re-rolls this
        bool cold = distanceM > frostLineM;
        if (massHundredthsEarth >= 1000) return distanceM >= frostLineM * 3L ? BodyKind.IceGiant : BodyKind.GasGiant;
        if (cold) return BodyKind.Ice;
        if (massHundredthsEarth < RockyMaxMassHundredths) return BodyKind.Rocky;
        // Warm band (beyond half the frost line): ocean chance rises with metallicity.
        if (distanceM * 2L > frostLineM)
        {
            // Example: metallicity 1000 gives (1000-200)/15 = 53, clamped to 40; an ocean roll of
            // 0..39 then makes an Ocean body.
            int oceanChance = (metallicityThousandths - 200) / 15;
            if (oceanChance < OceanChanceMinPercent) oceanChance = OceanChanceMinPercent;
            if (oceanChance > OceanChanceMaxPercent) oceanChance = OceanChanceMaxPercent;
            if (oceanRoll < oceanChance) return BodyKind.Ocean;
        }
        return BodyKind.Desert; // warm: hot but still solid, thin dusty atmosphere
    }

    /// <summary>Radius follows mass: Earth-mass rocky = 6371 km, cube-root scaling, giants use eight times their mass (twice the radius), clamped to a 1 km floor. Fully deterministic integer math.</summary>
    private static int RadiusFromMass(int massHundredthsEarth, BodyKind kind)
    {
        // Giants use eight times their mass; the cube root of 8 doubles the radius.
        int effectiveMasses = kind == BodyKind.GasGiant || kind == BodyKind.IceGiant ? massHundredthsEarth * 8 : massHundredthsEarth;
        int cubeRootThousand = IntegerCubeRoot(Math.Max(1, effectiveMasses) * 1000);
        // IntegerCubeRoot(100000) is 46, so mass 100 gives 6371; mass 1000 as a giant gives cube
        // root 200 and 6371*200/46 = 27700 km; mass 1 gives 1385 km.
        int radiusKm = 6371 * cubeRootThousand / IntegerCubeRoot(100000); // cube root of one Earth mass (100 hundredths) × 1000
        return Math.Max(1, radiusKm);
    }

    /// <summary>
    /// Largest root with root cubed not above value, by linear search; zero or negative input
    /// returns 0.
    /// </summary>
    private static int IntegerCubeRoot(int value)
    {
        int root = 0;
        while ((root + 1) * (root + 1) * (root + 1) <= value) root++;
        return root;
    }

    // ── placement ─────────────────────────────────────────────────────────

    private static WorldPos GalaxyCenter(in GalaxyAddress address)
    {
        // Example: address (-1,0,0) gives x = -1e14 + 5e13 = -5e13 m.
        long halfCell = 50000000000000L; // galaxies sit at the middle of their 1e14 m cell
        return WorldPos.FromMeters(
            address.Gx * 1e14 + halfCell,
            address.Gy * 1e14 + halfCell,
            address.Gz * 1e14 + halfCell);
    }

    /// <summary>
    /// Places every system of a galaxy on its disc, re-rolling a point (up to 23 times) while it sits within 3 % of the
    /// galaxy's radius from its core or within 50 light-years of a system already placed.
    /// </summary>
    private static WorldPos[] PlaceSystemCenters(ulong universeSeed, GalaxyRecord galaxy)
    {
        // Each system has its own stream seeded by its index, so a re-roll for one system never
        // shifts another system's draws.
        WorldPos[] points = new WorldPos[galaxy.SystemCount];
        for (int i = 0; i < galaxy.SystemCount; i++)
        {
            DeterministicRng rng = new DeterministicRng(Hash64.Mix(GalaxySeed(universeSeed, in galaxy.Address), 6570030079265102707L, i));
            WorldPos center = RollDiscPoint(ref rng, galaxy);
            // One initial point plus up to 23 re-rolls; the last re-roll is kept unchecked, so the
            // keep-out rules can be broken in crowded galaxies.
            for (int attempt = 1; attempt < 24; attempt++)
            {
                bool clear = center.DistanceTo(in galaxy.Center) >= galaxy.RadiusM * 30.0 / 1000.0; // 3 % of its own radius
                for (int j = 0; clear && j < i; j++)
                {
                    if (center.DistanceTo(in points[j]) < 4.7303652362904e17) clear = false; // 50 ly keep-out
                }
                if (clear) break;
                center = RollDiscPoint(ref rng, galaxy);
            }
            points[i] = center;
        }
        return points;
    }

    /// <summary>
    /// The system that hosts the station: one index per universe seed, the same in every galaxy.
    /// </summary>
    internal static int StationSystemIndex(ulong universeSeed, GalaxyRecord galaxy)
    {
        // The draw depends only on the seed; the galaxy only bounds it by SystemCount, so galaxies
        // with equal counts share the index.
        DeterministicRng rng = new DeterministicRng(Hash64.Mix(universeSeed, 5372177471424672220L)); // galaxyless on purpose:
        return rng.NextInt(0, galaxy.SystemCount);                                         // ONE system for the universe
    }

    private static bool TryGetGuaranteedAnchor(ulong universeSeed, GalaxyRecord galaxy, int index, out AnchorKind kind)
    {
        // The out value on a false return is only a placeholder and means nothing.
        kind = AnchorKind.SupermassiveBlackHole;
        int stationIndex = StationSystemIndex(universeSeed, galaxy);
        // With eight anchors, a galaxy needs at least nine systems.
        if (galaxy.SystemCount <= GuaranteedAnchors.Length) return false; // too few systems to host every guaranteed anchor
        // The whole reservation is replayed from one galaxy-level stream on every call, so each
        // index sees the same assignment.
        DeterministicRng rng = new DeterministicRng(Hash64.Mix(GalaxySeed(universeSeed, in galaxy.Address), 4499564165494181670L));
        int[] reserved = new int[GuaranteedAnchors.Length];
        for (int i = 0; i < GuaranteedAnchors.Length; i++)
        {
            int chosen;
            bool duplicate;
            int guard = 0; // bounded retries for a distinct, non-station system
            do
            {
                chosen = rng.NextInt(0, galaxy.SystemCount);
                duplicate = chosen == stationIndex;
                // A pick clashes if it is the station system or a system already reserved for an
                // earlier anchor.
                for (int j = 0; j < i && !duplicate; j++) duplicate = reserved[j] == chosen;
                guard++;
            } while (duplicate && guard < 256);
            reserved[i] = chosen;
            // A slot still clashing after 256 tries stays unassigned, and that anchor is skipped
            // in this galaxy.
            if (chosen == index && !duplicate) { kind = GuaranteedAnchors[i]; return true; }
        }
        return false;
    }

    /// <summary>One random point in the galaxy's disc: a flat cylinder around its centre.</summary>
    internal static WorldPos RollDiscPoint(ref DeterministicRng rng, GalaxyRecord galaxy)
    {
        double gx, gy, gz;
        int attempt = 0;
        do
        {
            gx = rng.NextInt(-1000, 1001) / 1000.0;
            gy = rng.NextInt(-100, 101) / 1000.0; // disc thickness: a tenth of the radius
            gz = rng.NextInt(-1000, 1001) / 1000.0;
            attempt++;
        }
        while (gx * gx + gz * gz > 1.0 && attempt < 16);
        // The ±0.1 y draw sets thickness relative to radius, and every axis is scaled by RadiusM.
        return galaxy.Center.Offset(new Vec3d(gx * galaxy.RadiusM, gy * galaxy.RadiusM, gz * galaxy.RadiusM));
    }

    /// <summary>
    /// Rolls one orbit's star-relative position on the system's disk plane, retrying until it is ≥ ~20° from
    /// every body already placed. Bounded: a crowded plane keeps the last valid roll.
    /// </summary>
    private static WorldPos PlaceOnRing(
        ref DeterministicRng rng, in WorldPos star, long distanceM, in Vec3d diskU, in Vec3d diskV,
        List<ValueTuple<double, double>> placedDirs)
    {
        double ux, uz, uMagSq = 0.0;
        int attempt = 0;
        double bestUx = 1.0, bestUz = 0.0;
        Vec3d where;
        do
        {
            ux = rng.NextInt(-1000, 1001) / 1000.0;
            uz = rng.NextInt(-1000, 1001) / 1000.0;
            uMagSq = ux * ux + uz * uz;
            attempt++;
            // The best direction updates on any magnitude-valid roll even if too close, so a
            // crowded plane keeps the last such roll.
            if (uMagSq >= 0.04 && uMagSq <= 1.0)
            {
                double invMag = 1.0 / Math.Sqrt(uMagSq);
                bestUx = ux * invMag;
                bestUz = uz * invMag;
            }
            if (uMagSq >= 0.04 && uMagSq <= 1.0 && !TooCloseToPlacedBody(bestUx, bestUz, placedDirs)) break;
        }
        while (attempt < 40);
        if (uMagSq <= 0.0) { bestUx = 1.0; bestUz = 0.0; } // degenerate last roll — axis fallback
        // The chosen direction is recorded even when it failed the spacing test, so later bodies
        // avoid it too.
        placedDirs.Add(new ValueTuple<double, double>(bestUx, bestUz));
        where = diskU * (bestUx * distanceM) + diskV * (bestUz * distanceM);
        return star.Offset(in where);
    }

    private static bool TooCloseToPlacedBody(double ux, double uz, List<ValueTuple<double, double>> placedDirs)
    {
        for (int i = 0; i < placedDirs.Count; i++)
        {
            // Both directions are unit length, so the dot product is the cosine of their angle;
            // above cos 20° means under 20° apart.
            if (ux * placedDirs[i].Item1 + uz * placedDirs[i].Item2 > MinBodyAngleCosine) return true;
        }
        return false;
    }

    /// <summary>
    /// A random orthonormal (u, v) basis of a system's ORBIT PLANE — u/v are star-relative offsets for displays.</summary>
    public static void GetSystemDiskBasis(ulong universeSeed, in SystemAddress address, out Vec3d diskU, out Vec3d diskV)
    {
        // Reproduces the first draw of ListBodies; changing either leaves bodies off the displayed
        // plane.
        DeterministicRng rng = BodyRng(universeSeed, in address); // the disk-plane roll leads every body generation
        RollDiskBasis(ref rng, out diskU, out diskV);
    }

    private static DeterministicRng BodyRng(ulong universeSeed, in SystemAddress address)
    {
        return new DeterministicRng(Hash64.Mix(SystemSeed(universeSeed, in address), 6570030079265102707L, 36126L));
    }

    private static void RollDiskBasis(ref DeterministicRng rng, out Vec3d diskU, out Vec3d diskV)
    {
        Vec3d normal = FormationGenerator.RandomUnitVector(ref rng);
        BuildOrthonormalBasis(in normal, out diskU, out diskV);
    }

    private static void BuildOrthonormalBasis(in Vec3d normal, out Vec3d u, out Vec3d v)
    {
        // Uses the x axis when the normal is within about 26° of y, so the cross product never
        // nears zero.
        Vec3d reference = Math.Abs(normal.Y) < 0.9 ? new Vec3d(0.0, 1.0, 0.0) : new Vec3d(1.0, 0.0, 0.0);
        u = Cross(in reference, in normal).Normalized;
        // normal and u are unit and perpendicular, so v is unit without normalizing.
        v = Cross(in normal, in u);
    }

    private static Vec3d Cross(in Vec3d a, in Vec3d b)
    {
        return new Vec3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    // ── hashing ───────────────────────────────────────────────────────────

    private static ulong GalaxySeed(ulong universeSeed, in GalaxyAddress address)
    {
        // Same hash as HasGalaxy's presence test.
        return Hash64.Mix(universeSeed, 4187325636411345505L, address.Gx, address.Gy, address.Gz);
    }

    private static ulong SystemSeed(ulong universeSeed, in SystemAddress address)
    {
        // The salt 6570030079265102707 also seeds PlaceSystemCenters and BodyRng, which add other
        // arguments after it to stay distinct.
        return Hash64.Mix(GalaxySeed(universeSeed, in address.Galaxy), 6570030079265102707L, address.Index);
    }

    /// <summary>Floor division: cell of a position. C# / truncates toward zero, which would mirror cells across 0.</summary>
    private static long DivFloor(long value, long divisor)
    {
        long quotient = value / divisor;
        // Example: -5 / 3 truncates to -1; remainder -2 and opposite signs step it to -2, the
        // floor.
        if (value % divisor != 0L && ((value < 0L) != (divisor < 0L))) quotient--;
        return quotient;
    }

    /// <summary>
    /// Eight anchors, in the order that assigns their reserved systems; reordering moves every
    /// guaranteed anchor.
    /// </summary>
    private static readonly AnchorKind[] GuaranteedAnchors = new AnchorKind[]
    {
        AnchorKind.StellarMassBlackHole, AnchorKind.IntermediateMassBlackHole, AnchorKind.NeutronStar,
        AnchorKind.SupergiantStar, AnchorKind.HypergiantStar, AnchorKind.Pulsar, AnchorKind.Magnetar, AnchorKind.RoguePlanet,
    };

    /// <summary>
    /// Singleton comparer ordering galaxies by the ordinal text of ToKey, matching key-ordered
    /// storage rather than numeric coordinate order.
    /// </summary>
    private sealed class GalaxyKeyComparer : IComparer<GalaxyRecord>
    {
        private GalaxyKeyComparer() { }
        public int Compare(GalaxyRecord a, GalaxyRecord b) { return string.CompareOrdinal(a.Address.ToKey(), b.Address.ToKey()); }
        public static readonly GalaxyKeyComparer Instance = new GalaxyKeyComparer();
    }
}
