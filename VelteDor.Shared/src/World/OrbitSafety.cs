using System;

namespace VelteDor.Shared.World
{
    public static class OrbitSafety
    {
        public const double SolarRadiusKm = 695_700.0;
        public const double SchwarzschildKmPerSolarMass = 2.953;
        public const double NeutronStarRadiusKm = 12.0;

        // The body’s rendered radius: solar-radius power law for real stars, 2.953 km per solar mass
        // for any of the three black-hole classes (the Schwarzschild radius of a non-rotating
        // hole), a fixed 12 km for the three neutron-star forms, and 55,000 km plus 1,500 km per
        // Earth mass for a rogue planet (56,500–73,000 km across the 1–12 Earth-mass spread).
        public static double StarRadiusKm(StarSystemRecord system)
            => StarRadiusKm(system.Anchor, system.MassThousandthsSolar);
        public static double StarRadiusKm(AnchorKind anchor, int massThousandthsSolar)
        {
            // Masses are floored at 0.01 solar so the power law and the log terms stay finite for
            // zero or negative input.
            double m = Math.Max(0.01, massThousandthsSolar / 1000.0);
            switch (anchor)
            {
                case AnchorKind.SupermassiveBlackHole:
                case AnchorKind.IntermediateMassBlackHole:
                case AnchorKind.StellarMassBlackHole:
                    return SchwarzschildKmPerSolarMass * m;
                case AnchorKind.NeutronStar:
                case AnchorKind.Pulsar:
                case AnchorKind.Magnetar:
                    return NeutronStarRadiusKm;
                case AnchorKind.RoguePlanet:
                    return RoguePlanetRadiusKm(massThousandthsSolar);
                default:
                    return SolarRadiusKm * Math.Pow(m, 0.8);
            }
        }

        public static int RoguePlanetRadiusKm(int massThousandthsSolar)
        {
            // For rogue planets the mass field is read directly as Earth masses and clamped to
            // 1–12.
            int earthMasses = Math.Min(12, Math.Max(1, massThousandthsSolar));
            return 55_000 + 1_500 * earthMasses;
        }

        // Not a constant distance — safety scales with the planet: r·(2.5 + 0.5·log₁₀(M+1)), where r is the
        // body’s radius in metres and M its mass in Earth masses (at least 0.01).
        public static double PlanetSafeApproachDistanceM(PlanetRecord planet)
        {
            double radiusM = planet.RadiusKm * 1000.0;
            double earthMasses = Math.Max(0.01, planet.MassHundredthsEarth / 100.0);
            double multiplier = 2.5 + 0.5 * Math.Log10(earthMasses + 1.0);
            return radiusM * multiplier;
        }

        public static double StarSafeApproachDistanceM(StarSystemRecord system)
            => StarSafeApproachDistanceM(system.Anchor, system.MassThousandthsSolar);
        // Not a constant distance: safety scales with the star. Units are metres; r·(4 + 0.5·log₁₀(M+1)),
        // where r is the star's rendered radius and M its mass in solar masses, so heavier, larger stars
        // get a wider berth. A rogue planet uses the planet multiplier with a fixed log₁₀(321) term
        // against its rogue-planet radius.
        public static double StarSafeApproachDistanceM(AnchorKind anchor, int massThousandthsSolar)
        {
            // The rendered radius is in km and is turned into metres before the multiplier is
            // applied.
            double radiusM = StarRadiusKm(anchor, massThousandthsSolar) * 1000.0;
            if (anchor == AnchorKind.RoguePlanet)
                return radiusM * (2.5 + 0.5 * Math.Log10(321.0));
            double m = Math.Max(0.01, massThousandthsSolar / 1000.0);
            // Example: one solar mass gives r ≈ 6.957e8 m and a multiplier of 4 + 0.5·log₁₀2 ≈
            // 4.15, about 2.89e9 m, just under the 3e9 m mass-lock cap.
            double multiplier = 4.0 + 0.5 * Math.Log10(m + 1.0);
            return radiusM * multiplier;
        }
    }
}
