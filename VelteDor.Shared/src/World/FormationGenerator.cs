/*
 * Deterministically derives the rock formations of a star system from the universe seed.
 * ListForSystem walks the system's bodies with one shared RNG. Asteroids always get an open
 * formation 8–30 km away, and other bodies get a hidden sphere 35–55 km away on a 60% roll. The
 * system that holds the station also gets one extra station field. Each record's seed comes from
 * its address, and the list ends sorted by address key. TryGet rebuilds the whole list to find one
 * record, so it agrees with ListForSystem only while the sequence of RNG draws stays the same.
 */
using System;
using System.Collections.Generic;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.World;

public static class FormationGenerator
{
    /// <summary>
    /// The galaxy at the origin and its system 0; IsHomeSystem tests a system against this pair
    /// with Equals.
    /// </summary>
    public static readonly GalaxyAddress HomeGalaxy = new GalaxyAddress(0, 0, 0);
    public static readonly SystemAddress HomeSystem = new SystemAddress(HomeGalaxy, 0);

    public static bool IsHomeSystem(in SystemAddress system)
    {
        return system.Equals(HomeSystem);
    }

    public static void ListForSystem(ulong universeSeed, in SystemAddress system, List<FormationRecord> into)
    {
        // Records are appended to whatever the list already holds, and the final sort orders the
        // whole list, earlier entries included.
        if (into == null)
        {
            throw new ArgumentNullException(nameof(into));
        }

        var bodies = new List<PlanetRecord>();
        UniverseGenerator.ListBodies(universeSeed, system, bodies);

        // A single RNG drives every roll in the loop, so each draw depends on all earlier ones:
        // adding, removing or reordering a draw shifts every later formation in the system.
        ulong systemSeed = SystemSeed(universeSeed, system);
        var chance = new DeterministicRng(Hash64.Mix(systemSeed, 7799806420442639493L, 42366L));
        // Index counts only kept records, so addresses run 0..n-1 without gaps and the station
        // field takes n.
        int index = 0;
        for (int bodyIndex = 0; bodyIndex < bodies.Count; bodyIndex++)
        {
            var body = bodies[bodyIndex];
            // Asteroids skip the presence roll and always get a formation; any other body keeps
            // one only when NextInt(0, 100) lands in 0..59, a 60% chance.
            bool airfield = body.Kind == BodyKind.Asteroid;
            if (!airfield && chance.NextInt(0, 100) >= 60)
            {
                continue;
            }

            var record = new FormationRecord
            {
                Address = new FormationAddress(system, index),
                Orientation = RandomOrientation(ref chance),
                AnchorBodyIndex = bodyIndex
            };
            if (airfield)
            {
                var direction = RandomUnitVector(ref chance);
                // The upper bound is exclusive, so the offset is 8,000..30,000 m from the body
                // center along a random direction.
                int distance = chance.NextInt(8000, 30001);
                record.Center = body.Center.Offset(new Vec3d(
                    direction.X * distance,
                    direction.Y * distance,
                    direction.Z * distance));
                // The kind split by roll is 0..34 Field (35%), 35..59 Cluster (25%), 60..79 Debris
                // (20%), 80..89 Belt (10%) and 90..99 Ring (10%).
                int roll = chance.NextInt(0, 100);
                if (roll < 35)
                {
                    RollField(ref chance, record);
                }
                else if (roll < 60)
                {
                    RollCluster(ref chance, record);
                }
                else if (roll < 80)
                {
                    RollDebris(ref chance, record);
                }
                else if (roll < 90)
                {
                    RollBelt(ref chance, record);
                }
                else
                {
                    RollRing(ref chance, record);
                }
            }
            else
            {
                var direction = RandomUnitVector(ref chance);
                // Hidden formations sit 35,000..55,000 m from the body, with a fixed 1,200 m
                // sphere, density 1.08 and tiers 0..4.
                int distanceM = chance.NextInt(35000, 55001);
                record.Center = body.Center.Offset(new Vec3d(
                    direction.X * distanceM,
                    direction.Y * distanceM,
                    direction.Z * distanceM));
                record.Kind = FormationKind.Hidden;
                SetSphere(record, 1200);
                record.Density = 1.08f;
                SetTiers(record, 0, 4);
            }
            // The seed hashes the address alone, not the rolling RNG, so it depends only on the
            // universe seed and the record's index.
            record.Seed = FormationSeed(universeSeed, record.Address);
            record.OreProfileId = OreProfileFromSeed(record.Seed);
            if (record.Kind == FormationKind.Hidden)
            {
                // This runs after SetSphere has filled OuterRadiusM, because BaseSiteGenerator is
                // given that radius to derive the hollow.
                record.InnerRadiusM = BaseSiteGenerator.FormationBaseHollowRadiusM(
                    universeSeed,
                    record.Address,
                    record.OuterRadiusM);
            }
            into.Add(record);
            index++;
        }
        AddStationField(universeSeed, system, into, index);

        // Ordinal comparison of the address keys gives the same order on every culture and
        // platform.
        into.Sort((a, b) => string.CompareOrdinal(a.Address.ToKey(), b.Address.ToKey()));
    }

    /// <summary>
    /// Adds the synthetic station field record to the system holding the
    /// station: centered on the station location, with the index continuing
    /// after the scatter indices and the outer radius taken from the
    /// station field's rolled extent (<see cref="RockGenerator.GetStationField"/>).
    /// </summary>
    private static void AddStationField(ulong universeSeed, in SystemAddress system,
        List<FormationRecord> into, int index)
    {
        if (!UniverseGenerator.TryGetStationSystem(universeSeed, out var stationSystem) ||
            !stationSystem.Equals(system))
        {
            return;
        }

        var record = new FormationRecord
        {
            Address = new FormationAddress(system, index),
            Kind = FormationKind.StationField,
            Center = UniverseGenerator.GetStationLocation(universeSeed),
            AnchorBodyIndex = -1
        };
        record.Seed = FormationSeed(universeSeed, record.Address);
        record.OreProfileId = OreProfileFromSeed(record.Seed);
        // The station field draws its orientation from its own RNG seeded by its record seed, so
        // the result does not depend on how many scatter draws came before.
        var rng = new DeterministicRng(Hash64.Mix(record.Seed, 7799806420442639493L, 22439L));
        record.Orientation = RandomOrientation(ref rng);
        var layout = RockGenerator.GetStationField(record.Seed);
        int extentM = layout.ExtentM;
        record.OuterRadiusM = extentM;
        record.InnerRadiusM = 0;
        // As in SetSphere, thickness is the full diameter, and the field gets density 0.
        record.ThicknessM = 2 * extentM;
        record.Density = 0f;
        SetTiers(record, 0, 4);
        into.Add(record);
    }

    /// <summary>
    /// Regenerates the whole system and returns the first record whose index matches; when no index
    /// matches, record is null and the result is false.
    /// </summary>
    public static bool TryGet(ulong universeSeed, in FormationAddress address, out FormationRecord record)
    {
        var list = new List<FormationRecord>();
        ListForSystem(universeSeed, address.System, list);
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Address.Index == address.Index)
            {
                record = list[i];
                return true;
            }
        }
        record = null!;
        return false;
    }

    /// <summary>
    /// SystemSeed and FormationSeed hash the galaxy coordinates with different constants, so the
    /// system-level rolls and the per-formation seeds come from separate streams.
    /// </summary>
    public static ulong SystemSeed(ulong universeSeed, in SystemAddress system)
    {
        var galaxy = system.Galaxy;
        ulong galaxySeed = Hash64.Mix(universeSeed, 6570030079265102707L, galaxy.Gx, galaxy.Gy, galaxy.Gz);
        return Hash64.Mix(galaxySeed, (long)system.Index);
    }

    public static ulong FormationSeed(ulong universeSeed, in FormationAddress address)
    {
        var galaxy = address.System.Galaxy;
        ulong galaxySeed = Hash64.Mix(universeSeed, 7799806420442639493L, galaxy.Gx, galaxy.Gy, galaxy.Gz);
        return Hash64.Mix(galaxySeed, (long)address.System.Index, (long)address.Index);
    }

    private static void RollField(ref DeterministicRng rng, FormationRecord r)
    {
        r.Kind = FormationKind.Field;
        SetSphere(r, rng.NextInt(2000, 5001));
        // Density comes from an integer draw in thousandths, which gives 0.150..0.350.
        r.Density = rng.NextInt(150, 351) / 1000.0f;
        SetTiers(r, 0, 4);
    }

    private static void RollCluster(ref DeterministicRng rng, FormationRecord r)
    {
        r.Kind = FormationKind.Cluster;
        SetSphere(r, rng.NextInt(500, 1501));
        r.Density = rng.NextInt(1000, 2001) / 1000.0f;
        SetTiers(r, 1, 4);
    }

    private static void RollDebris(ref DeterministicRng rng, FormationRecord r)
    {
        r.Kind = FormationKind.Debris;
        SetSphere(r, rng.NextInt(1000, 3001));
        r.Density = rng.NextInt(50, 151) / 1000.0f;
        SetTiers(r, 0, 1);
    }

    private static void RollBelt(ref DeterministicRng rng, FormationRecord r)
    {
        r.Kind = FormationKind.Belt;
        int outerM = rng.NextInt(8000, 25001);
        int tenthsPercent = rng.NextInt(700, 901);
        r.OuterRadiusM = outerM;
        // Inner radius is 70.0–90.0% of the outer radius, truncated. For example, outer 20,000
        // with 800 gives 20,000 × 800 / 1000 = 16,000 m.
        r.InnerRadiusM = (int)((long)outerM * tenthsPercent / 1000);
        r.ThicknessM = rng.NextInt(1000, 3001);
        r.Density = rng.NextInt(200, 501) / 1000.0f;
        SetTiers(r, 0, 3);
    }

    private static void RollRing(ref DeterministicRng rng, FormationRecord r)
    {
        r.Kind = FormationKind.Ring;
        int outerM = rng.NextInt(3000, 10001);
        int tenthsPercent = rng.NextInt(850, 951);
        r.OuterRadiusM = outerM;
        // Same scheme at 85.0–95.0%. For example, outer 6,000 with 900 gives an inner radius of
        // 5,400 m.
        r.InnerRadiusM = (int)((long)outerM * tenthsPercent / 1000);
        r.ThicknessM = rng.NextInt(100, 301);
        r.Density = rng.NextInt(500, 1501) / 1000.0f;
        SetTiers(r, 0, 2);
    }

    private static void SetSphere(FormationRecord r, int outer)
    {
        r.OuterRadiusM = outer;
        r.InnerRadiusM = 0;
        // A sphere's thickness is its diameter, so an outer radius of 1,200 gives 2,400.
        r.ThicknessM = 2 * outer;
    }

    private static void SetTiers(FormationRecord r, int minTier, int maxTier)
    {
        // Tier numbers map through WorldConstants.RockSizeMultiplier to the smallest and largest
        // rock scale in the formation.
        r.RockScaleMin = WorldConstants.RockSizeMultiplier(minTier);
        r.RockScaleMax = WorldConstants.RockSizeMultiplier(maxTier);
    }

    private static int OreProfileFromSeed(ulong seed)
    {
        // Keeps the low 16 bits of the seed, giving a profile id in 0..65535.
        return unchecked((int)(seed & 0xFFFFUL));
    }

    internal static Vec3d RandomUnitVector(ref DeterministicRng rng)
    {
        // Draws integer points in the cube of ±1,048,576 and keeps only those inside the ball of
        // that radius (1,048,576² = 1,099,511,627,776) and off the origin. Normalizing such points
        // spreads directions evenly instead of bunching them toward the cube's corners.
        while (true)
        {
            long a = rng.NextInt(-1048576, 1048577);
            long b = rng.NextInt(-1048576, 1048577);
            long c = rng.NextInt(-1048576, 1048577);
            long magnitudeSquared = a * a + b * b + c * c;
            if (magnitudeSquared != 0 && magnitudeSquared <= 1099511627776L)
            {
                double magnitude = Math.Sqrt(magnitudeSquared);
                return new Vec3d(a / magnitude, b / magnitude, c / magnitude);
            }
        }
    }

    internal static Quatf RandomOrientation(ref DeterministicRng rng)
    {
        // The same rejection inside the 4-ball of radius 32,768 (squared: 1,073,741,824) yields a
        // uniformly random unit quaternion after normalizing.
        while (true)
        {
            long a = rng.NextInt(-32768, 32769);
            long b = rng.NextInt(-32768, 32769);
            long c = rng.NextInt(-32768, 32769);
            long d = rng.NextInt(-32768, 32769);
            long magnitudeSquared = a * a + b * b + c * c + d * d;
            if (magnitudeSquared == 0 || magnitudeSquared > 1073741824L)
            {
                continue;
            }
            // A quaternion and its negation encode the same rotation, so making the fourth
            // component non-negative picks one form without changing the orientation.
            if (d < 0)
            {
                a = -a;
                b = -b;
                c = -c;
                d = -d;
            }
            double magnitude = Math.Sqrt(magnitudeSquared);
            return new Quatf(
                (float)(a / magnitude),
                (float)(b / magnitude),
                (float)(c / magnitude),
                (float)(d / magnitude));
        }
    }
}
