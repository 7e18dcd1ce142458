/*
 * Gathers a star system's gravitating bodies into one ordered list and samples them at the ship's
 * position. BuildBodies fixes the order, and Sample walks that list once. It sums planet pull into
 * a vector, sets a mass lock, and picks the nearest planet whose lock radius holds the ship, then
 * reports that planet's altitude, air density and well state. Indices in the sample point into the
 * list given to Sample. EnvironmentFor passes the sample's gravity and density to the flight
 * model.
 */
using System;
using System.Collections.Generic;
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public static class GravityField
    {
        // For a companion, the star template applies to that companion’s mass.
        public static float StarMassLockRadiusM(StarSystemRecord system)
            => (float)Math.Min(OrbitSafety.StarSafeApproachDistanceM(system), 3_000_000_000.0);
        /// <summary>
        /// Each star's lock radius is capped at 3,000,000,000 m, so a huge star's safe-approach
        /// distance never sets a larger lock zone.
        /// </summary>
        public static float StarMassLockRadiusM(StarCompanion companion)
            => (float)Math.Min(OrbitSafety.StarSafeApproachDistanceM(companion.Anchor, companion.MassThousandthsSolar), 3_000_000_000.0);

        // Every body that pulls on the ship, in a fixed order: the primary star, the
        // planets in orbit order, then any companion stars.
        public static List<GravityBody> BuildBodies(StarSystemRecord system, IReadOnlyList<PlanetRecord> planets)
        {
            var bodies = new List<GravityBody>(planets.Count + 3);
            // A rogue-planet system gets no star body; a null system skips both the star and the
            // companions, leaving only planets.
            if (system != null && system.Anchor != AnchorKind.RoguePlanet)
                bodies.Add(GravityBody.ForStar(system.Address.ToKey() + "/star",
                    in system.Center, StarMassLockRadiusM(system)));
            for (int i = 0; i < planets.Count; i++)
            {
                var p = planets[i];
                // Asteroids add no body, so they never pull or mass-lock.
                if (p.Kind == BodyKind.Asteroid) continue;
                bodies.Add(new GravityBody(p.ToKey(), in p.Center, PlanetGameplay.From(p)));
            }
            if (system != null)
                for (int i = 0; i < system.Companions.Length; i++)
                {
                    var c = system.Companions[i];
                    // Companion keys follow the primary's, so Index 0 becomes "/star1" and Index 1
                    // becomes "/star2".
                    bodies.Add(GravityBody.ForStar(system.Address.ToKey() + "/star" + (c.Index + 1),
                        in c.Center, StarMassLockRadiusM(c)));
                }
            return bodies;
        }

        public static FieldSample Sample(in WorldPos shipPosition, IReadOnlyList<GravityBody> bodies)
        {
            var s = new FieldSample { BodyIndex = -1, MassLockBodyIndex = -1, DistanceM = float.MaxValue, AltitudeM = float.MaxValue };
            if (bodies == null) return s;

            double gx = 0, gy = 0, gz = 0;
            double best = double.MaxValue;

            for (int i = 0; i < bodies.Count; i++)
            {
                var b = bodies[i];
                Vec3d to = shipPosition.DeltaTo(in b.Center);
                double dist = to.Length;

                // The first body in list order that holds the ship sets the lock, so the primary
                // star, listed first, outranks every planet.
                if (dist < b.MassLockRadiusM && !s.MassLocked)
                {
                    s.MassLocked = true;
                    s.MassLockBodyIndex = i;
                }

                // Stars stop here: they can lock but add no pull and never become the reported
                // body, and a ship exactly at a centre is skipped before any division by dist.
                if (b.IsStar || dist <= 0.0) continue;

                float g = b.Gameplay.PullAt((float)dist);
                if (g > 0f)
                {
                    // Dividing g by dist rescales the ship-to-centre vector to length g, pointed
                    // at the body.
                    double scale = g / dist;
                    gx += to.X * scale; gy += to.Y * scale; gz += to.Z * scale;
                }

                // The atmosphere and the landing state belong to the nearest body whose
                // mass-lock radius holds the ship, not to the strongest puller.
                if (dist < b.Gameplay.MassLockRadiusM && dist < best)
                {
                    best = dist;
                    s.BodyIndex = i;
                    s.TowardBody = new FVec3((float)(to.X / dist), (float)(to.Y / dist), (float)(to.Z / dist));
                }
            }

            s.Gravity = new FVec3((float)gx, (float)gy, (float)gz);

            if (s.BodyIndex >= 0)
            {
                var g = bodies[s.BodyIndex].Gameplay;
                s.DistanceM = (float)best;
                s.AltitudeM = g.AltitudeAt((float)best);
                s.Density = g.DensityAtAltitude(s.AltitudeM);
                s.InWell = best < g.WellRadiusM;
                s.InAtmosphere = s.Density > 0f;
            }
            return s;
        }

        public static FlightEnvironment EnvironmentFor(in FieldSample s, float massKg)
            => FlybyModel.EnvironmentFor(s.Gravity, s.Density, massKg);
    }
}
