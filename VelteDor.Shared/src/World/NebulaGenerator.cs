/*
 * Decides, from the universe seed and a system's address alone, whether that system owns a nebula,
 * and if it does, builds the record. TryGetSystemNebula seeds one generator per system and draws
 * each property in a fixed sequence. ListNebulae runs it over every system that UniverseGenerator
 * lists for a galaxy cell.
 */
using System;
using System.Collections.Generic;

namespace VelteDor.Shared.World
{
    public sealed class NebulaRecord
    {
        public readonly SystemAddress System;
        public readonly WorldPos Center;
        public readonly double RadiusM;
        public readonly int HueDegrees;
        public readonly int SecondHueDegrees;
        public readonly int DensityPermille;
        public readonly int FlatteningPermille;
        public readonly uint ShapeSeed;
        public readonly IReadOnlyList<NebulaModifier> Modifiers;

        public NebulaRecord(in SystemAddress system, in WorldPos center, double radiusM,
            int hueDegrees, int secondHueDegrees, int densityPermille, int flatteningPermille,
            uint shapeSeed, IReadOnlyList<NebulaModifier> modifiers)
        {
            System = system;
            Center = center;
            RadiusM = radiusM;
            HueDegrees = hueDegrees;
            SecondHueDegrees = secondHueDegrees;
            DensityPermille = densityPermille;
            FlatteningPermille = flatteningPermille;
            ShapeSeed = shapeSeed;
            // A null modifier list becomes an empty array, so readers can iterate without a null
            // check.
            Modifiers = modifiers ?? Array.Empty<NebulaModifier>();
        }

        public string ToKey() => "nebula/" + System.ToKey();
    }

    public static class NebulaGenerator
    {
        // A system holds a nebula when its own derived randomness says so. Every
        // value below is redrawn from the system's own address on every visit, so
        // nothing about the cloud is stored and nothing drifts.
        public static bool TryGetSystemNebula(ulong universeSeed, StarSystemRecord system, out NebulaRecord nebula)
        {
            nebula = null;
            if (system == null) return false;

            var galaxy = system.Address.Galaxy;
            var rng = new DeterministicRng(Hash64.Mix(
                Hash64.Mix(universeSeed, 8873728338368548755L,
                    galaxy.Gx, galaxy.Gy, galaxy.Gz), system.Address.Index));

            // Only draws under 25 continue; any other system returns false with nebula left null.
            if (rng.NextInt(0, 100) >= 25) return false;

            // All draws come from one shared generator, so reordering or inserting a draw changes
            // every later value for every system.
            int radiusSystems = rng.NextInt(30, 121);
            // A radiusSystems value from 30 to 120 becomes a 3.0 to 12.0 multiple of the constant;
            // 30, for example, gives about 2.84e16 m.
            double radiusM = 9.4607304725808e15 * (radiusSystems / 10.0);

            Vec3d direction = FormationGenerator.RandomUnitVector(ref rng);
            // The centre sits 0 to 30% of the radius away from the star in a random direction, so
            // the star lies well inside its own cloud.
            double distance = radiusM * rng.NextInt(0, 300 + 1) / 1000.0;
            WorldPos center = system.Center.Offset(new Vec3d(direction.X * distance, direction.Y * distance, direction.Z * distance));

            int hue = rng.NextInt(0, 360);
            // The second hue sits 30 to 150 degrees past the first and wraps, so 300 plus 100
            // gives 40.
            int secondHue = (hue + rng.NextInt(30, 151)) % 360;
            int density = rng.NextInt(300, 1000 + 1);
            int flatten = rng.NextInt(0, 600 + 1);
            uint shapeSeed = unchecked((uint)(rng.NextUInt64() >> 32));

            nebula = new NebulaRecord(system.Address, center, radiusM, hue, secondHue, density,
                flatten, shapeSeed, Array.Empty<NebulaModifier>());
            return true;
        }

        // Appends the nebulae of every system in the galaxy cell to `into`.
        public static void ListNebulae(ulong universeSeed, in GalaxyAddress address, List<NebulaRecord> into)
        {
            // Results are appended to into, which is not cleared first.
            if (into == null) throw new ArgumentNullException(nameof(into));

            var systems = new List<StarSystemRecord>();
            UniverseGenerator.ListSystems(universeSeed, address, systems);
            for (int i = 0; i < systems.Count; i++)
            {
                if (TryGetSystemNebula(universeSeed, systems[i], out NebulaRecord nebula))
                    into.Add(nebula);
            }
        }
    }
}
